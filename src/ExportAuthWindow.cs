/*
 * Puts a second check in front of a data export. In mode 0 the user scans a code with a phone; in
 * mode 1 the user types a six-digit SMS code. In code mode a server token is drawn as a barcode, a
 * repeating timer polls the server for its status, and a one-shot timer expires the code. These
 * paths share qrCodeTimerId, pullTimerId and qrCodeStatus. The SMS path keeps the sent code in
 * memory and compares it on confirm. The dialog ends with 1 when verified and 2 when cancelled,
 * and OnUnload clears any live timer.
 */
namespace LorreZo.Control
{
	using System;
	using System.Collections.Generic;
	using System.Security.Cryptography;
	using CommonUtil;
	using Htmlayout;
	using LorreZo.Model;
	using LorreZo.Service;

	[Window(Title="导出验证", Width=390, Height=260, View="setting/export_auth.html", Style=Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX)]
	internal class ExportAuthWindow : BaseWindow<Dictionary<string, object>>
	{
		private const int STATUS_SUCCESS_SCAN = 1;

		private const int STATUS_CANCEL = 2;

		private const int STATUS_COMPLETE = 3;

		private const string EXPORT_HEADER = "file_export://";

		/// <summary>
		/// Id of the one-second resend countdown, 0 when none is running.
		/// </summary>
		private int timerId;

		private string verificationCode = string.Empty;

		/// <summary>
		/// Maps each masked number shown in the dropdown to the full number it hides. If two
		/// numbers mask to the same text, the last one is kept.
		/// </summary>
		private Dictionary<string, string> phoneList = new Dictionary<string, string>();

		private int waitSeconds;

		/// <summary>
		/// 0 shows the scannable code and 1 the SMS form; page elements carry a matching mode
		/// attribute.
		/// </summary>
		private int mode;

		/// <summary>
		/// Id of the expiry timeout. While it is nonzero, refreshQrCode returns without making a
		/// new token.
		/// </summary>
		private int qrCodeTimerId;

		private int qrCodeExpireTime = 180;

		private int pullTimerId;

		private string secret = string.Empty;

		/// <summary>
		/// The enum's first member has value 0, so this field reads SCANED_SUCCESS until
		/// refreshQrCode sets UN_SCAN.
		/// </summary>
		private ExportAuthWindow.QrCodeStatus qrCodeStatus;

		/// <summary>
		/// Seconds between status polls, read from configuration; a value of 1 gives a 1000 ms
		/// interval.
		/// </summary>
		private int pullTimeRate = 1;

		public ExportAuthWindow()
		{
		}

		protected override void OnLoad()
		{
			// This runs before the expiry timeout is set, so qrCodeTimerId is still 0 and the
			// first token is generated here.
			this.switchView(false);
			IDictionary<string, object> config = DB.Cfg.GetBatch(new string[] { "sys_show_sms_auth", "sys_export_auth_pull_times_rate" });
			bool showSmsAuth = config.GetValue<string, object>("sys_show_sms_auth", true).ToBool();
			this.pullTimeRate = config.GetValue<string, object>("sys_export_auth_pull_times_rate", 1).ToInteger();
			if (!showSmsAuth)
			{
				base.Q("#switch_view").SetStyleAttr("visibility", "hidden", true);
			}
			base.Q("#qr_code_tips").SetStyleAttr("display", "inline-block", true);
			base.Q("#qr_code_success_tips").SetStyleAttr("visibility", "hidden", true);
			base.Q("#phone caption").SetAttr("readonly", "true", true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
			Row row = DB.Row("setting.Employee.getAdapter", new object[] { Session.UID() });
			string mobileNo = row["mobile_no"].ToString();
			// A comma-separated field gives one dropdown option per number, in stored order.
			string[] mobileNos = mobileNo.Split(new char[] { ',' });
			string firstMobileNo = (mobileNos.Length > 0 ? mobileNos[0] : string.Empty);
			int index = 0;
			foreach (string mobile in mobileNos)
			{
				string fuzzyMobile = FuzzyTel(mobile);
				this.phoneList[fuzzyMobile] = mobile;
				base.Q("#phone > popup").Insert(new Element("option", fuzzyMobile), index++, true);
			}
			base.Q("#phone").SetValue(FuzzyTel(firstMobileNo), true);
			base.Q("#authcode").SetState(ElementState.STATE_READONLY, ElementState.STATE_FOCUS, true);
			// The expiry starts only after the code is shown. From here on, switching back to code
			// mode keeps the current token, because refreshQrCode returns early while
			// qrCodeTimerId is set.
			this.refreshQRCodeExpireTime(this.qrCodeExpireTime);
			this.SetTitle(base.args["title"].ToString());
		}

		protected override void OnUnload()
		{
			if (this.timerId != 0)
			{
				Window.ClearTimer(this.timerId);
			}
			if (this.qrCodeTimerId != 0)
			{
				Window.ClearTimer(this.qrCodeTimerId);
			}
			if (this.pullTimerId != 0)
			{
				Window.ClearTimer(this.pullTimerId);
			}
		}

		[Click("#btn_send")]
		private void OnClickSend()
		{
			this.verificationCode = string.Empty;
			string digits = "0123456789";
			using (RandomNumberGenerator random = RandomNumberGenerator.Create())
			{
				// Builds six digits; each one comes from a fresh 4-byte random value taken modulo
				// 10.
				byte[] buffer = new byte[4];
				for (int i = 0; i < 6; i++)
				{
					random.GetBytes(buffer);
					this.verificationCode = this.verificationCode + digits[(int)(BitConverter.ToUInt32(buffer, 0) % 10u)];
				}
			}
			string phone = base.Q("#phone").StringValue;
			// The dropdown holds masked numbers, so the full number is looked up in phoneList
			// before the code is sent.
			DB.Call("crm.Sms.sendVerificationCodeByMobile", new object[] { this.phoneList[phone], this.verificationCode });
			base.Q("#btn_send").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
			base.Q("#authcode").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true);
			// The countdown starts at 299 and drops by one each second. The button stays disabled
			// and shows the remaining seconds until the count reaches 0.
			this.waitSeconds = 299;
			this.timerId = Window.SetInterval(() => {
				this.waitSeconds--;
				Element element = base.Q("#btn_send");
				if (this.waitSeconds != 0)
				{
					element.SetText(string.Concat(string.Empty, this.waitSeconds, "s之后获取"), true);
					return;
				}
				element.SetText("获取验证码", true);
				base.Q("#btn_send").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
				Window.ClearTimer(this.timerId);
				this.timerId = 0;
				// Replacing the stored code when the countdown ends stops the code already sent
				// from matching in OnClickConfirm.
				this.verificationCode = "！@#￥%&";
			}, 1000);
		}

		[Click("#btn_confirm")]
		private void OnClickConfirm()
		{
			string authCode = base.Q("#authcode").StringValue;
			if (string.IsNullOrEmpty(authCode))
			{
				base.Q("#tips").SetText("请输入验证码！", true);
				return;
			}
			if (authCode != this.verificationCode)
			{
				base.Alert("安全验证失败！", false, "旺店通ERP旗舰版");
				return;
			}
			// This is reached only when the typed text equals the code last sent.
			DB.Call("system.Core.updateUserLastExportAuthTime", new object[0]);
			base.EndDialog(1);
		}

		[Click("#btn_cancel")]
		private void OnClickCancle()
		{
			base.EndDialog(2);
		}

		[EditValueChanged("#authcode")]
		private void OnEditCheckTipsChange(Element e)
		{
			base.Q("#tips").SetValue(string.Empty, true);
		}

		/// <summary>
		/// Masks a number but keeps its ends. Over 8 characters, "12345678901" gives "123****8901".
		/// From 5 to 8 characters, "123456" gives "1***56". Four or fewer characters come back
		/// unchanged.
		/// </summary>
		private string FuzzyTel(string telno)
		{
			if (telno != null || telno != string.Empty)
			{
				int length = telno.Length;
				if (length > 8)
				{
					return string.Concat(telno.Substring(0, length - 8), "****", telno.Substring(length - 4));
				}
				if (length <= 4)
				{
					return telno;
				}
				return string.Concat(telno.Substring(0, length - 5), "***", telno.Substring(length - 2));
			}
			return string.Empty;
		}

		[MouseClick("#switch_view")]
		private void OnClickSwitchView(Element e)
		{
			this.switchView(true);
		}

		[Click("#btn_refresh_qr_code,#btn_rescan_code")]
		private void OnClickRefreshQRCode()
		{
			// The old timeout is cleared and its id reset so refreshQrCode does not exit early.
			if (this.qrCodeTimerId != 0)
			{
				Window.ClearTimer(this.qrCodeTimerId);
			}
			this.qrCodeTimerId = 0;
			// Asks the server to renew the token tied to the current secret. If the server returns
			// an empty value, refreshQrCode generates a new token instead.
			string token = (string)DB.Call("system.Core.refreshExportAuthToken", new object[] { this.secret });
			this.refreshQrCode(token);
			this.refreshQRCodeExpireTime(this.qrCodeExpireTime);
			base.Q("#expire_tips").SetStyleAttr("visibility", "hidden", true);
			base.Q("#qr_code").SetStyleAttr("opacity", "1", true);
			base.Q("#qr_code_tips").SetStyleAttr("display", "inline-block", true);
			base.Q("#qr_code_success_tips").SetStyleAttr("visibility", "hidden", true);
			base.Q("#qr_code_tips").SetText("打开旺店助手App扫一扫验证", true);
			base.Q("#switch_view").SetStyleAttr("visibility", "visible", true);
		}

		private void refreshQrCode(string refreshToken = "")
		{
			if (this.qrCodeTimerId != 0)
			{
				return;
			}
			// A non-empty argument is used as it is; otherwise a new token is requested.
			string token = (string.IsNullOrEmpty(refreshToken) ? (string)DB.Call("system.Core.generateExportAuthToken", new object[0]) : refreshToken);
			if (string.IsNullOrEmpty(token))
			{
				base.Alert("生成二维码失败", false, "旺店通ERP旗舰版");
				return;
			}
			// Polling stops before the secret changes and restarts at the end, so every poll uses
			// the new secret.
			this.cancelPullTimer();
			this.secret = token;
			token = string.Concat("file_export://", token);
			Element element = base.Q("#qr_code");
			// The token, with the export header in front, is drawn by the view's barcode renderer
			// as the background of the code element.
			element.SetStyleAttr("background-image", string.Concat("url(barcode:encoding=58;notext=0;smalltext=0;rotate=0;scale=2;value=", token), true);
			this.qrCodeStatus = ExportAuthWindow.QrCodeStatus.UN_SCAN;
			base.Q("#qr_code_tips").SetStyleAttr("display", "inline-block", true);
			base.Q("#qr_code_success_tips").SetStyleAttr("visibility", "hidden", true);
			this.startPullTimer();
		}

		private void switchView(bool switchView = true)
		{
			// Every mode panel is hidden first; only the panel matching mode is shown at the end.
			this.ForEach((Element element) => element.SetStyleAttr("display", "none", true), "[mode]");
			bool isQrMode = this.mode == 0;
			if (switchView)
			{
				// With true, the mode flips between 0 and 1 and the link text names the other
				// mode. With false, the current mode is shown again.
				this.mode = (isQrMode ? 1 : 0);
				base.Q("#switch_view").SetText((isQrMode ? "扫一扫验证>" : "其他方式>"), true);
			}
			if (this.mode == 0)
			{
				this.refreshQrCode(string.Empty);
			}
			base.Q(string.Format("[mode={0}]", this.mode)).SetStyleAttr("display", "block", true);
		}

		private void expireQrCode()
		{
			// Returns early when the code has already expired, so a second call does not rewrite
			// the tips.
			if (this.qrCodeStatus == ExportAuthWindow.QrCodeStatus.EXPIRED)
			{
				return;
			}
			// Polling stops here, and only OnClickRefreshQRCode starts it again.
			this.cancelPullTimer();
			this.qrCodeStatus = ExportAuthWindow.QrCodeStatus.EXPIRED;
			Element expireTips = base.Q("#expire_tips");
			if (expireTips != null)
			{
				base.Q("#expire_tips").SetStyleAttr("visibility", "visible", true);
			}
			Element qrCodeEl = base.Q("#qr_code");
			if (qrCodeEl != null)
			{
				qrCodeEl.SetStyleAttr("opacity", "0.2", true);
			}
			Element qrCodeTips = base.Q("#qr_code_tips");
			if (qrCodeTips != null)
			{
				qrCodeTips.SetStyleAttr("display", "inline-block", true);
				qrCodeTips.SetText("二维码已失效, 点击刷新", true);
			}
			Element successTips = base.Q("#qr_code_success_tips");
			if (successTips != null)
			{
				successTips.SetStyleAttr("visibility", "hidden", true);
			}
			Element switchViewEl = base.Q("#switch_view");
			if (switchViewEl != null)
			{
				switchViewEl.SetStyleAttr("visibility", "visible", true);
			}
		}

		private void refreshQRCodeExpireTime(int time = 180)
		{
			if (this.qrCodeTimerId != 0)
			{
				Window.ClearTimer(this.qrCodeTimerId);
			}
			// One-shot timeout: expireQrCode runs after time seconds, 180 by default.
			this.qrCodeTimerId = Window.SetTimeout(() => this.expireQrCode(), time * 1000, false);
		}

		private void successScanned()
		{
			// Only the first success report for an unscanned code changes the view; later polls
			// that return 1 do nothing.
			if (this.qrCodeStatus != ExportAuthWindow.QrCodeStatus.UN_SCAN)
			{
				return;
			}
			this.qrCodeStatus = ExportAuthWindow.QrCodeStatus.SCANED_SUCCESS;
			base.Q("#qr_code_tips").SetStyleAttr("display", "none", true);
			base.Q("#qr_code_success_tips").SetStyleAttr("visibility", "visible", true);
			base.Q("#qr_code").SetStyleAttr("opacity", "0.0", true);
			base.Q("#switch_view").SetStyleAttr("visibility", "hidden", true);
			// The check time is recorded as soon as the scan is reported, before the completion
			// status arrives.
			DB.Call("system.Core.updateUserLastExportAuthTime", new object[0]);
		}

		private void pullLatestStatus()
		{
			// Polls are ignored while the SMS form is shown, but the timer keeps running.
			if (this.mode != 0)
			{
				return;
			}
			int status = -1;
			// A failed call is skipped, and the next tick tries again.
			try
			{
				status = (int)DB.Call("system.Core.pullLatestStatus", new object[] { this.secret });
			}
			catch (Exception)
			{
				return;
			}
			// The status values match the STATUS_ constants: 1 is scanned, 2 is cancelled, 3 is
			// completed.
			switch (status)
			{
				case 1:
				{
					this.successScanned();
					break;
				}
				case 2:
				{
					// A cancel after a scan expires the code and issues a fresh one at once; a
					// cancel before any scan is ignored.
					if (this.qrCodeStatus == ExportAuthWindow.QrCodeStatus.SCANED_SUCCESS)
					{
						if (this.qrCodeTimerId != 0)
						{
							Window.ClearTimer(this.qrCodeTimerId);
						}
						this.expireQrCode();
						this.OnClickRefreshQRCode();
						break;
					}
					break;
				}
				case 3:
				{
					// Completion ends the dialog with 1 only if a scan was seen first; otherwise
					// it is ignored.
					if (this.qrCodeStatus == ExportAuthWindow.QrCodeStatus.SCANED_SUCCESS)
					{
						base.EndDialog(1);
						break;
					}
					break;
				}
			}
		}

		private void cancelPullTimer()
		{
			if (this.pullTimerId == 0)
			{
				return;
			}
			Window.ClearTimer(this.pullTimerId);
			this.pullTimerId = 0;
		}

		private void startPullTimer()
		{
			if (this.pullTimerId != 0)
			{
				Window.ClearTimer(this.pullTimerId);
			}
			// Repeats every pullTimeRate seconds until cancelPullTimer or OnUnload clears it.
			this.pullTimerId = Window.SetInterval(() => this.pullLatestStatus(), this.pullTimeRate * 1000);
		}

		private enum QrCodeStatus
		{
			SCANED_SUCCESS,
			EXPIRED,
			UN_SCAN
		}
	}
}
