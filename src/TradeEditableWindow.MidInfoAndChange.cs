/*
 * Handles menu commands and mouse clicks for the trade editing window, covering the trade list and
 * the middle info bar. Most batch commands take a value from the clicked menu item or select
 * element. They hand a lambda to BatchProcess or BatchProcessWithForce, which supply the checked
 * trade ids and report failures. OnLoadMidInfo fills the mid bar and marks masked values with a
 * "fuzzy" attribute; OnShowPlain and MidBarClick later replace them with plaintext through
 * GetTradePlain, which may open decrypt-setting and picture-verification dialogs before asking the
 * server. The error list opened for failed delay-card sends is kept in errorWin, which
 * CloseErrorList and HideErrorList also use.
 */
#pragma warning disable 0219
#pragma warning disable 0618
#pragma warning disable 0649
#pragma warning disable 0659
#pragma warning disable 1591
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
namespace LorreZo.Control
{
	internal abstract partial class TradeEditableWindow : BaseWindow<Dictionary<string,object>>
	{
		/// <summary>
		/// Sends a delay-shipping message card for the checked trades. The checks run in order: at
		/// least one row, the "delay_message_card_notice_open" setting equal to "1" (a missing key
		/// reads as "0", so the feature counts as off), and at most 50 ids. Only then is the user
		/// asked for a description of up to 30 characters, which may be left empty.
		/// </summary>
		[Command("#mnu_delay_card_notice"), MouseClick("#mnu_delay_card_notice")]
		private void OnCommandDelayCardNotice()
		{
			IList<int> tradeIds = new List<int>();
			// Collects the record id of every checked row that is not a header row.
			Q("#trade_list").ForEach(delegate(Element element)
			{
				int recId = element.RecId();
				tradeIds.Add(recId);
			}
			, "tr:not(.header):checked");
			if (tradeIds.Count == 0)
			{
				this.Alert("请选择订单（已发货之前的订单）", false, "旺店通ERP旗舰版");
				return;
			}
			else
			{
				string config = DB.Cfg.Get("delay_message_card_notice_open", "0");
				if (config != "1")
				{
					this.Alert("请去设置—消息卡片通知开启延迟发货通知", false, "旺店通ERP旗舰版");
					return;
				}
				else
				{
					if (tradeIds.Count > 50)
					{
						this.Alert("一次最多选择50个订单发送延迟发货小卡片", false, "旺店通ERP旗舰版");
						return;
					}
					else
					{
						TextInput logisticsInput = new TextInput
						{
							heighTitle = "发送延迟发货小卡片", 
							Title = "描述/原因字数不能超过30：", 
							Wide = true, 
							AllowEmpty = true, 
							MaxLength = 30, 
							RedTitle = true
						};
						// A result of 1 means the user confirmed; any other result aborts before
						// anything is sent.
						if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] {
							logisticsInput
						}, null) != 1)
						{
							return;
						}
						else
						{
							// The server returns one row per trade that failed; null or an empty
							// list means every card was sent and nothing is shown.
							IList errorList = (IList) DB.Call("sales.TradeQuery.sendDelayTradeCardNotice", new object[] {
								tradeIds, 
								logisticsInput.Value
							});
							if (errorList != null && errorList.Count > 0)
							{
								// The window is stored in errorWin so CloseErrorList and
								// HideErrorList can reach it, and OnDblClickErrorList reads the
								// order_no column of its rows.
								this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
								{
									Title = "延迟发货消息卡片发送失败", 
									Key = "order_id", 
									Head = new CommonUtil.TupleList
									{
										{
											"order_no", 
											"订单编号"
										}, 
										{
											"error", 
											"错误原因"
										}
									}, 
									Rows = errorList
								});
							}
						}
					}
				}
			}
		}
		/// <summary>
		/// Clicking the search icon inside a grid cell copies that row's value into a query box and
		/// runs the search; a click anywhere else on the element is ignored.
		/// </summary>
		[MouseClick("#search")]
		private void OnCommandSearch(Element e, MouseArguments evt)
		{
			if (!evt.IsOnIcon)
			{
				return;
			}
			else
			{
				Element td = e.SelectParent("td", 0);
				if (td == null)
				{
					return;
				}
				else
				{
					// The cell's [field] child decides which query box is filled; any field other
					// than the two handled returns before the search is triggered.
					Element validationElement = td.Q("[field]");
					if (validationElement == null)
					{
						return;
					}
					else
					{
						switch (validationElement.Attr("field"))
						{
						case "buyer_nick":
							Element tr = td.SelectParent("tr", 0);
							if (tr == null)
							{
								return;
							}
							else
							{
								// The buyer nick is fetched from the server by row id instead of
								// being read from the cell text.
								string buyerNick = (string) DB.Call("sales.TradeQuery.getNick", new object[] {
									tr.RecId()
								});
								Q("edit[qp=buyer_nick]").SetText(buyerNick, true);
								break;
							}

						case "src_tids":
							string srcTid = validationElement.GetText();
							// src_tids can hold several ids separated by commas, and only the
							// first is used, so "A1,B2" becomes "A1". Text with no comma, or with
							// a comma at index 0, is used whole.
							int index = srcTid.IndexOf(",");
							if (index > 0)
							{
								srcTid = srcTid.Substring(0, index);
							}
							Q("edit[qp=src_tid]").SetText(srcTid, true);
							break;

						default:
							return;
						}
						// A simulated click on the search button runs the query with the box that
						// was just filled.
						Q("#btn_search").SendEvent(BehaviorEvents.BUTTON_CLICK, default(System.IntPtr), 0u);
					}
				}
			}
		}
		/// <summary>
		/// Only a click on the icon forwards to the menu command below.
		/// </summary>
		[MouseClick("#wang")]
		private void OnCommandWangWang(Element e, MouseArguments evt)
		{
			if (!evt.IsOnIcon)
			{
				return;
			}
			else
			{
				this.OnCommandWangWang();
				return;
			}
		}
		
		/// <summary>
		/// Opens the chat client for the buyer of the first checked visible row. Rows that
		/// FxUtils.isFx flags by platform_id, and rows with customer_id 0, are rejected before the
		/// server lookup.
		/// </summary>
		[Command("#mnu_relate_wangwang")]
		private void OnCommandWangWang()
		{
			Element tr = Q("#trade_list > tr:checked:not([hidden])");
			if (tr == null)
			{
				this.Alert("请选择订单", false, "旺店通ERP旗舰版");
				return;
			}
			else
			{
				if (FxUtils.isFx(tr.GetData("platform_id", 0)))
				{
					this.Alert("系统供销单不能联系", false, "旺店通ERP旗舰版");
					return;
				}
				else
				{
					int customerId = tr.GetData("customer_id", 0);
					if (customerId == 0)
					{
						this.Alert("系统中不存在该用户", false, "旺店通ERP旗舰版");
						return;
					}
					else
					{
						Row customer = DB.Row("sales.TradeEdit.getWangWang", new object[] {
							tr.RecId()
						});
						if (customer == null)
						{
							this.Alert("系统中不存在该用户", false, "旺店通ERP旗舰版");
							return;
						}
						else
						{
							string buyerNick = customer["wangwang"].ToString();
							int platform_id = customer ["platform_id"].ToInteger ();
							// The platform_id read from the server row, not the grid row, picks
							// the launcher: 9 calls LaunchAliBaBaWangWang, and any other value
							// calls LaunchTaoBaoWangWang with the row's encrypt flag.
							if (platform_id == 9) {
								CommonUtil.Utils.LaunchAliBaBaWangWang (buyerNick);
							} else {
								CommonUtil.Utils.LaunchTaoBaoWangWang (buyerNick, customer ["encrypt"].ToBool ());
							}
							return;
						}
					}
				}
			}
		}
		/// <summary>
		/// Fills the mid bar from the dictionary, whose indexer throws if any of the read keys is
		/// missing. A value containing "*" is treated as masked: the field and the matching
		/// .show_plain button get an empty "fuzzy" attribute, with plainType 0 for the buyer nick,
		/// 1 for the receiver name and 2 for the address.
		/// </summary>
		protected void OnLoadMidInfo(Dictionary<string,object> info)
		{
			Element midBar = Q("#mid_bar");
			midBar.Field("trade_no").SetText(info["trade_no"], true);
			midBar.Field("src_tids").SetText(info["src_tids"], true);
			Element elem;
			elem = midBar.Field("buyer_nick");
			elem.SetText(info["buyer_nick"], true);
			string val = elem.StringValue;
			if (val.Contains("*"))
			{
				elem.SetAttr("fuzzy", string.Empty, true);
				Q(".show_plain[plainType=0]").SetAttr("fuzzy", string.Empty, true);
			}
			elem = midBar.Field("receiver_name");
			elem.SetText(info["receiver_name"], true);
			val = elem.StringValue;
			if (val.Contains("*"))
			{
				elem.SetAttr("fuzzy", string.Empty, true);
				Q(".show_plain[plainType=1]").SetAttr("fuzzy", string.Empty, true);
			}
			// The area and address are shown joined by a space, so area "X" and address "Y"
			// display as "X Y". The area is also stored as tmp_area data so a later plaintext
			// reveal can rebuild the full text from the address part alone.
			string receiverAddr = info["receiver_area"] + " " + info["receiver_address"];
			elem = midBar.Field("receiver_address");
			elem.SetText(receiverAddr, true);
			val = elem.StringValue;
			// For the address, only the reveal button is marked, not the edit field.
			if (val.Contains("*"))
			{
				Q(".show_plain[plainType=2]").SetAttr("fuzzy", string.Empty, true);
			}
			Q("edit[field=receiver_address]").SetData("tmp_area", info["receiver_area"], true);
		}
		/// <summary>
		/// Replaces a masked value with plaintext for this.tradeId. A STOP_CODE result means the
		/// user cancelled a dialog, and the field is left unchanged. Every path returns false.
		/// </summary>
		[Click(".show_plain")]
		private bool OnShowPlain(Element e)
		{
			int plainType = e.AttrInt("plainType", 0);
			string plain = string.Empty;
			if (plainType == 0)
			{
				plain = this.GetTradePlain(this.tradeId, "buyer_nick");
				if (plain == STOP_CODE)
				{
					return false;
				}
				Q("edit[field=buyer_nick]").SetValue(plain, true).RemoveAttr("fuzzy", true);
			}
			else if (plainType == 1)
			{
				plain = this.GetTradePlain(this.tradeId, "receiver_name");
				if (plain == STOP_CODE)
				{
					return false;
				}
				Q("edit[field=receiver_name]").SetValue(plain, true).RemoveAttr("fuzzy", true);
			}
			else if (plainType == 2)
			{
				// The plaintext covers only the address part, so the stored tmp_area is put in
				// front of it with a space.
				string area = Q("edit[field=receiver_address]").GetData("tmp_area", string.Empty);
				plain = this.GetTradePlain(this.tradeId, "receiver_address");
				if (plain == STOP_CODE)
				{
					return false;
				}
				Q("edit[field=receiver_address]").SetValue(area + " " + plain, true);
			}
			else
			{
				return false;
			}
			// The button loses its fuzzy mark only after a successful reveal.
			e.RemoveAttr("fuzzy", true);
			return false;
		}
		/// <summary>
		/// Clicking a label copies its field's value to the clipboard, with copy_type on the parent
		/// choosing the field. Types 3 to 5 fetch plaintext first, so the plaintext is what gets
		/// copied, and the edit field and its reveal button are unmasked. Nothing happens while no
		/// trade is loaded (tradeId 0).
		/// </summary>
		[MouseClick("#mid_bar .with_label:has-child-of-type(edit) > text:first-child")]
		private void MidBarClick(Element e)
		{
			if (this.tradeId == 0)
			{
				return;
			}
			else
			{
				Element copyEle;
				string plainText;
				switch (e.Parent.AttrInt("copy_type", 0))
				{
				case 1:
					copyEle = Q("edit[field=trade_no]");
					break;
				case 2:
					copyEle = Q("edit[field=src_tids]");
					break;
				case 3:
					plainText = this.GetTradePlain(this.tradeId, "buyer_nick");
					if (plainText == STOP_CODE)
					{
						return;
					}
					copyEle = Q("edit[field=buyer_nick]");
					copyEle.SetValue(plainText, true).RemoveAttr("fuzzy", true);
					Q(".show_plain[plaintype=0]").RemoveAttr("fuzzy", true);
					break;
				case 4:
					plainText = this.GetTradePlain(this.tradeId, "receiver_name");
					if (plainText == STOP_CODE)
					{
						return;
					}
					copyEle = Q("edit[field=receiver_name]");
					copyEle.SetValue(plainText, true).RemoveAttr("fuzzy", true);
					Q(".show_plain[plaintype=1]").RemoveAttr("fuzzy", true);
					break;
				case 5:
					string area = Q("edit[field=receiver_address]").GetData("tmp_area", string.Empty);
					plainText = this.GetTradePlain(this.tradeId, "receiver_address");
					if (plainText == STOP_CODE)
					{
						return;
					}
					copyEle = Q("edit[field=receiver_address]");
					copyEle.SetValue(area + " " + plainText, true);
					Q(".show_plain[plaintype=2]").RemoveAttr("fuzzy", true);
					break;
				case 6:
					copyEle = Q("edit[field=logistics_no]");
					break;
				case 7:
					copyEle = Q("edit[field=pay_account]");
					break;
				default:
					return;
				}
				// The clipboard is set even when the value is empty, but only a non-empty field is
				// focused and has its text selected.
				string cText = copyEle.StringValue;
				CommonUtil.Utils.SetClipboardText(cText);
				if (cText != string.Empty)
				{
					copyEle.SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true).Xcall("selectAll", new object[] {
						true
					});
				}
			}
		}
		/// <summary>
		/// Returns the plaintext of one field, or STOP_CODE if the user cancels a dialog. A
		/// positive auditType means a decrypt report must be filled in first, and its DecryptType
		/// and ExpireDate are sent to the server; otherwise both are sent as 0.
		/// </summary>
		protected string GetTradePlain(int tradeId, string field)
		{
			int auditType = (int) DB.Call("sales.Decrypt.getDecryptReportInfo", new object[] {
				"trade", 
				tradeId
			});
			int decryptType = 0;
			int expireDate = 0;
			if (auditType > 0)
			{
				DecryptSettingParam decryptSetting = new DecryptSettingParam
				{
					ReportType = auditType
				};
				if (this.DoModal<DecryptSettingWindow, DecryptSettingParam>(null, decryptSetting, null) != IDOK)
				{
					return STOP_CODE;
				}
				decryptType = decryptSetting.DecryptType;
				expireDate = decryptSetting.ExpireDate;
			}
			string plainText = "";
			IDictionary<string,object> row = null;
			try
			{
				// Each server call gets a fresh event id from CallFxgEventId.
				string fxgEventId = CommonUtil.Utils.CallFxgEventId();
				row = (IDictionary<string,object>)DB.Call("sales.TradeQuery.getTradePlainAndCheckWholeNm", new object[] {
					tradeId,
					field,
					decryptType,
					expireDate,
					fxgEventId
				});
			}
			catch (DbException e)
			{
				// Only a DbException whose SubCode is verification_type_0 or verification_type_1
				// (case-insensitive) can be recovered. After the picture verification dialog
				// succeeds, the call is retried once through getTradePlain. An empty or other
				// code, or a cancelled verification, rethrows, and an exception from the retry
				// propagates.
				string code = e.SubCode;
				if (string.IsNullOrEmpty(code))
				{
					throw e;
				}
				else if (!code.Equals("verification_type_0", StringComparison.OrdinalIgnoreCase) && !code.Equals("verification_type_1", StringComparison.OrdinalIgnoreCase))
				{
					throw e;
				}
				if (this.DoModal("PicVerificationCodeWindow", null, null) != IDOK)
				{
					throw e;
				}
				else
				{
					string fxgEventId = CommonUtil.Utils.CallFxgEventId();
					row = (IDictionary<string,object>)DB.Call("sales.TradeQuery.getTradePlain", new object[] {
						tradeId,
						field,
						decryptType,
						expireDate,
						fxgEventId
					});
				}
			}
			// When pdd_decode is false, the pwd column already holds the plaintext. Otherwise
			// CallPddGetPlain is given the row's shop_id, tid, pwd, field and account.
			if (!row["pdd_decode"].ToBool())
			{
				plainText = row["pwd"].ToString();
			}
			else
			{
				plainText = CommonUtil.Utils.CallPddGetPlain(row["shop_id"].ToString(), row["tid"].ToString(), row["pwd"].ToString(), row["field"].ToString(), row["account"].ToString(), "0");
			}
			return plainText;
		}
		/// <summary>
		/// Double-clicking an error row reloads the query filtered by that row's order number; an
		/// empty number does nothing.
		/// </summary>
		protected void OnDblClickErrorList(Window self, Element tr)
		{
			string tid = tr.Field("order_no").Text;
			if (string.IsNullOrEmpty(tid))
			{
				return;
			}
			else
			{
				this.BindTradeQuery(new Dictionary<string,object>
				{
					{
						"trade_no", 
						tid
					}
				}, null);
				return;
			}
		}
		/// <summary>
		/// EndDialog closes the window and the reference is cleared, so later calls do nothing;
		/// HideErrorList only hides it and keeps the reference.
		/// </summary>
		protected void CloseErrorList()
		{
			if (this.errorWin != null)
			{
				this.errorWin.EndDialog(1);
				this.errorWin = null;
			}
		}
		protected void HideErrorList()
		{
			if (this.errorWin != null)
			{
				this.errorWin.Hide();
			}
		}
		/// <summary>
		/// After the flag editor closes, the flag select and the flag menu are reloaded so they
		/// show the edited flag list.
		/// </summary>
		[Click("#btn_flag")]
		private void OnClickFlag()
		{
			this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.SALES_TRADE, null);
			Q("#trade_flag").DbRefresh();
			Q("#mnu_chg_flag").Xcall("refresh", new object[] {
				-2
			});
		}
		/// <summary>
		/// Serves both the select element and the menu items: an li reads its value attribute, and
		/// the select reads IntegerValue. Picking an option marked "unuse" resets the select to 0
		/// and changes nothing.
		/// </summary>
		[SelectChanged("#trade_flag"), Command("#mnu_chg_flag li")]
		private void OnChgTradeFlag(Element e, BehaviorArguments evt)
		{
			if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
			{
				e.SetValue(0, true);
				return;
			}
			else
			{
				int flagID = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
				this.BatchProcess((List<int> tradeIds) => {
					return this.ChangeFlag(tradeIds, flagID);
				}
				, "确定修改订单标记吗？", "修改订单标记失败原因", false, false, this.isNeedRefreshSetting, false);
				return;
			}
		}
		/// <summary>
		/// Any id other than mnu_manual_sealed_open clears the mark instead of setting it.
		/// </summary>
		[Command("#mnu_manual_sealed_open,#mnu_manual_sealed_close")]
		private void OnChgTradeManualSealed(Element e, BehaviorArguments evt)
		{
			if (e.Attr("id").Equals("mnu_manual_sealed_open"))
			{
				this.BatchProcess((List<int> tradeIds) => {
					return this.ChangeManualSealed(tradeIds, true);
				}
				, "确定标记为不可拆分合并订单？", "标记订单为不可拆分合并失败原因", false, false, this.isNeedRefreshSetting, false);
				return;
			}
			else
			{
				this.BatchProcess((List<int> tradeIds) => {
					return this.ChangeManualSealed(tradeIds, false);
				}
				, "确定取消不可拆分合并订单标记？", "取消订单不可拆分合并标记失败原因", false, false, this.isNeedRefreshSetting, false);
			}
		}
		/// <summary>
		/// BoolArgument supplies the force flag given to the lambda, so a failed change can be
		/// retried with force through the offered option.
		/// </summary>
		[Command("#mnu_chg_personal_logistics li")]
		private void OnChgPersonalLogistics(Element e, BehaviorArguments evt)
		{
			int logisticsId = e.AttrInt("value", 0);
			this.BatchProcessWithForce<bool>((List<int> tradeIds, bool force) => {
				return this.ChangeToMyLogistics(tradeIds, logisticsId, force);
			}
			, this.BoolArgument, "确定修改订单物流方式吗？", "订单物流方式修改失败原因", true, "强制修改", null, false, this.isNeedRefreshSetting);
		}
		[Click("#my_logistics_setting")]
		private void OnClickMyLogisticsSetting()
		{
			if (this.DoModal<PersonalLogisticsWindow, object>(null, null, null) == IDOK)
			{
				Q("#mnu_chg_personal_logistics").DbRefresh();
			}
		}
		/// <summary>
		/// tradeStatusToHandle chooses the right to check: 30, 23, 24 to 27, 35 and 0 each map to a
		/// right code. Any other status leaves the code empty and skips the check.
		/// </summary>
		[Command("#mnu_chg_logistics li,#mnu_warehouse_logistics_list > li"), SelectChanged("#trade_logistics")]
		private void OnChgLogistics(Element e, BehaviorArguments evt)
		{
			string rightCode = string.Empty;
			switch (this.tradeStatusToHandle)
			{
			case 30:
				rightCode = "sales_check_chg_trade_logistics";
				break;
			case 23:
				rightCode = "sales_mgr_exception_chg_trade_logistics";
				break;
			case 24:
			case 25:
			case 26:
			case 27:
				rightCode = "sales_perorder_chg_trade_logistics";
				break;	
			case 35:
				rightCode = "sales_fincheck_chg_logistics";
				break;
			case 0:
				rightCode = "client_assistant_chg_logistics";
				break;
			}
			if (!string.Equals(rightCode, string.Empty) && !ModelUtils.HasRight(rightCode, true))
			{
				this.Alert("权限不足", false, "旺店通ERP旗舰版");
				return;
			}
			else
			{
				// An li reads its value attribute, and the #trade_logistics select reads
				// IntegerValue.
				int logisticsId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
				this.BatchProcessWithForce<bool>((List<int> tradeIds, bool force) => {
					return this.ChangeLogistics(tradeIds, logisticsId, force);
				}
				, this.BoolArgument, "确定修改订单物流方式吗？", "订单物流方式修改失败原因", true, "强制修改", null, false, this.isNeedRefreshSetting);
				return;
			}
		}
		/// <summary>
		/// Only status 30 requires a right here; every other status goes straight to the batch
		/// change.
		/// </summary>
		[Command("#mnu_chg_logistics_by_platform li")]
		private void OnChgLogisticsByPlatform(Element e, BehaviorArguments evt)
		{
			string rightCode = string.Empty;
			switch (this.tradeStatusToHandle)
			{
				case 30:
					rightCode = "sales_check_chg_trade_logistics";
					break;
			}
			if (!string.Equals(rightCode, string.Empty) && !ModelUtils.HasRight(rightCode, true))
			{
				this.Alert("权限不足", false, "旺店通ERP旗舰版");
				return;
			}
			else
			{
				int mainLogisticsId = e.AttrInt("value", 0);
				this.BatchProcess((List<int> tradeIds) => {
					return this.ChangeLogisticsByPlatform(tradeIds, mainLogisticsId);
				}
				, "确定按平台批量修改物流吗？", "按平台批量修改物流失败原因", false, false, this.isNeedRefreshSetting, false);
			}
		}
		[Command("#mnu_postage_calc_method"), Click("#mnu_postage_calc_method")]
		private void OnCommandPostageCalcMethod(Element e, BehaviorArguments evt)
		{
			// The selected row ids are passed as they are, even when the list is empty.
			List<int> tradeIds = Q("#trade_list").SelectedRowsId(false);
			this.DoModal<PostageCalcMethodWindow, List<int>>(null, tradeIds, null);
		}
		/// <summary>
		/// Works on the first checked row. The trial is blocked only when both weight and volume
		/// are 0, and a cell that cannot be parsed also counts as 0.
		/// </summary>
		[Command("#mnu_postage_trial"), Click("#mnu_postage_trial")]
		private void OnCommandPostageTrial(Element e, BehaviorArguments evt)
		{
			Element tr = Q("#trade_list > tr:checked");
			if (tr == null)
			{
				this.Alert("请选择订单", false, "旺店通ERP旗舰版");
				return;
			}
			else
			{
				Dictionary<string,object> param = new Dictionary<string,object>();
				param["trade_id"] = tr.RecId();
				param["shop_id"] = tr.GetData("shop_id", 0);
				param["warehouse_id"] = tr.GetData("warehouse_id", 0);
				decimal weight = tr.Q("td[field='weight']").Value.ToDecimal(0m);
				decimal volume = tr.Q("td[field='volume']").Value.ToDecimal(0m);
				if (weight.Equals(0m))
				{
					if (volume.Equals(0m))
					{
						this.Alert("预估重量和体积为0，无法进行试算", false, "旺店通ERP旗舰版");
						return;
					}
				}
				// After IDOK, the trial window must have stored an int under "logisticsId" in
				// param. That id is then applied to the selected trades the same way as
				// OnChgLogistics, but without the right check.
				if (this.DoModal<PostageTrialWindow, Dictionary<string,object>>(null, param, null) == IDOK)
				{
					int logisticsId = (int) param["logisticsId"];
					this.BatchProcessWithForce<bool>((List<int> tradeIds, bool force) => {
						return this.ChangeLogistics(tradeIds, logisticsId, force);
					}
					, this.BoolArgument, "确定修改订单物流方式吗？", "订单物流方式修改失败原因", true, "强制修改", null, false, this.isNeedRefreshSetting);
				}
				return;
			}
		}
		/// <summary>
		/// Three menus share this handler, and each li carries the warehouse id in its value
		/// attribute.
		/// </summary>
		[Command("#mnu_chg_warehouse li, #mnu_chg_shop_to_warehouse li,#mnu_chg_personal_warehouse li")]
		private void OnChgTradeWarehouse(Element e)
		{
			int warehouseId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
			this.BatchProcessWithForce<bool>((List<int> tradeIds, bool force) => {
				return this.ChangeWarehouse(tradeIds, warehouseId, force);
			}
			, this.BoolArgument, "确定修改订单的仓库吗？", "订单仓库修改失败原因", true, "强制修改", null, false, this.isNeedRefreshSetting);
		}
		[Click("#my_warehouse_setting")]
		private void OnClickMyWarehouseSetting()
		{
			if (this.DoModal<PersonalWarehouseWindow, object>(null, null, null) == IDOK)
			{
				Q("#mnu_chg_personal_warehouse").DbRefresh();
			}
		}
		[Command("#mnu_chg_salesman li"), SelectChanged("#trade_salesman")]
		private void OnChgTradeSalesman(Element e, BehaviorArguments evt)
		{
			int salesmanId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
			this.BatchProcess((List<int> tradeIds) => {
				return this.ChangeSalesman(tradeIds, salesmanId);
			}
			, "确定修改订单的业务员吗？", "订单业务员修改失败原因", false, false, this.isNeedRefreshSetting, false);
		}
		[Command("#mnu_chg_trade_sender li")]
		private void OnChgTradeSender(Element e, BehaviorArguments evt)
		{
			int senderInfoId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
			this.BatchProcess((List<int> tradeIds) => {
				return this.ChangeTradeSender(tradeIds, senderInfoId);
			}
			, "确认修改订单的寄件人信息吗？", "订单寄件人信息修改失败原因", false, false, this.isNeedRefreshSetting, false);
		}
		[Command("#mnu_chg_trade_package li")]
		private void OnChgTradePackage(Element e, BehaviorArguments evt)
		{
			int packageId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
			this.BatchProcess((List<int> tradeIds) => {
				return this.ChangeTradePackage(tradeIds, packageId);
			}
			, "确认修改订单的包装信息吗？", "订单包装信息修改失败原因", false, false, this.isNeedRefreshSetting, false);
		}
		[Command("#mnu_gift_del_batch_auto,#mnu_gift_del_batch_manual")]
		private void OnCommandChgBatchDelGift(Element e)
		{
			// BatchForce gives the callback a force password, which is passed on to RemoveGift.
			// The auto menu id selects gift type 1, and the manual one selects type 2.
			WindowExtension.BatchForce<Dictionary<string,object>>(this, (string forcePwd) => {
				bool removeAuto = e.Attr("id") == "mnu_gift_del_batch_auto";
				string actionDesc = removeAuto ? "确定批量删除自动添加的赠品吗？" : "确定批量删除手动添加的赠品吗？";
				int giftType = removeAuto ? 1 : 2;
				this.BatchProcess((List<int> tradeIds) => {
					return this.RemoveGift(tradeIds, giftType, 0, 0, forcePwd, 0, false, false);
				}
				, actionDesc, "删除赠品失败原因", true, false, this.isNeedRefreshSetting, false);
			}
			);
		}
		[Command("#mnu_freeze,#mnu_unfreeze"), Click("#mnu_freeze,#mnu_unfreeze")]
		private void OnCommandChgTradeFreeze(Element e, BehaviorArguments evt)
		{
			bool isFreeze = e.Attr("id") == "mnu_freeze";
			int reasonID = 0;
			// Freezing requires a reason; cancelling the dialog or leaving the reason at 0 aborts.
			// Unfreezing passes reason 0 to FreezeTrades.
			if (isFreeze)
			{
				ReasonSelectParams reasonSel = new ReasonSelectParams
				{
					Title = "冻结原因", 
					Type = OPER_REASON_TYPE.SALES_FREEZE
				};
				if (this.DoModal<ReasonSelectWindow, ReasonSelectParams>(null, reasonSel, null) != IDOK)
				{
					return;
				}
				reasonID = reasonSel.ReasonID;
				if (reasonID == 0)
				{
					this.Alert("请选择或者添加冻结原因", false, "旺店通ERP旗舰版");
					return;
				}
			}
			// No confirmation is shown when freezing, because the reason dialog already served as
			// one; unfreezing asks for confirmation.
			this.BatchProcess((List<int> tradeIds) => {
				return this.FreezeTrades(tradeIds, reasonID);
			}
			, reasonID > 0 ? string.Empty : "确定解冻订单吗？", "冻结/解冻失败原因", false, false, this.isNeedRefreshSetting, false);
		}
		[Command("#mnu_refresh_virtual_order")]
		private void OnRefreshVirtualOrder()
		{
			List<int> tradeIds = Q("#trade_list").SelectedRowsId(false);
			if (tradeIds.Count == 0)
			{
				this.Alert("请选择订单", false, "旺店通ERP旗舰版");
				return;
			}
			else
			{
				// Holds DB.Protect for up to 180000 ms (180 s) around the server call. No
				// confirmation or result is shown.
				using (DB.Protect(true, 180000))
				{
					DB.Call("setting.strategy.VirtualWarehouse.refreshVirtualOrder", new object[] {
						tradeIds
					});
				}
				return;
			}
		}
		[Click("#btn_checkout,#btn_force_checkout,#mnu_force_checkout"), Command("#mnu_checkout,#mnu_force_checkout")]
		private void OnChgTradeCheckOut(Element e)
		{
			// Both force ids use the overload that also takes this and true and has an empty force
			// label. A plain checkout instead offers a labelled force retry, and both paths get
			// the password from GetForceCheckoutPwd.
			if (Equals(e.Attr("id"), "btn_force_checkout") || Equals(e.Attr("id"), "mnu_force_checkout"))
			{
				this.BatchProcessWithForce<string>((List<int> tradeIds, string forcePwd) => {
					return this.Checkout(tradeIds, forcePwd);
				}
				, this.GetForceCheckoutPwd, string.Empty, "签出失败", false, string.Empty, string.Empty, false, this, true, this.isNeedRefreshSetting);
			}
			else
			{
				this.BatchProcessWithForce<string>((List<int> tradeIds, string forcePwd) => {
					return this.Checkout(tradeIds, forcePwd);
				}
				, this.GetForceCheckoutPwd, string.Empty, "签出失败", false, "强制签出", string.Empty, false, this.isNeedRefreshSetting);
			}
		}
		[Command("#mnu_prior_consign"), Click("#mnu_prior_consign")]
		private void OnSetPriorConsign(Element e)
		{
			// A single checkbox dialog; both the checked and unchecked states are applied to the
			// selected trades once the user confirms.
			CheckInput isPriorConsignTrade = new CheckInput
			{
				Title = "优先发货"
			};
			if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] {
				isPriorConsignTrade
			}, null) != 1)
			{
				return;
			}
			else
			{
				bool isPriorConsign = isPriorConsignTrade.Value;
				this.BatchProcess((List<int> tradeIds) => {
					return this.SetPriorConsign(tradeIds, isPriorConsign);
				}
				, string.Empty, "设置优先发货失败", false, false, this.isNeedRefreshSetting, false);
			}
		}
		[Command("#mnu_refresh_deposit_supplement_trade"), Click("#mnu_refresh_deposit_supplement_trade")]
		private void OnRefreshTradeDeposit(Element e)
		{
			// Runs with no confirmation text and reports failures under its own heading.
			this.BatchProcess((List<int> tradeIds) => {
				return this.RefreshDepositSupplement(tradeIds);
			}
			, string.Empty, "刷新定金-补款策略失败", false, false, this.isNeedRefreshSetting, false);
		}
	}
}
