/*
 * A dialog that collects a distribution cooperation code and a remark for adding a top-speed
 * supplier. When the code is not empty, both values are written into the caller's args dictionary.
 * On load it shows the merchant's nick name and starts with the invite panel collapsed, and a link
 * toggles that panel. The copy button puts the invite text on the Windows clipboard through direct
 * User32 calls.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Htmlayout;
using static CommonUtil.ExtensionMethods;
using LorreZo.Model;


namespace LorreZo.Control
{
    [Window(
        View = "fenxiao/fenxiao/account/fenxiao_apply_top_speed_order.html",
        Title = "添加极速供销商",
        Style = Style.WS_POPUP | Style.WS_SYSMENU | Style.WS_CAPTION,
        Width = 500,
        Height = 460
    )]
    public class FenxiaoApplyTopSpeedGxOrder : BaseWindow<Dictionary<string, object>>
    {
        protected override void OnLoad()
        {
            // Seeded as 1 so that the OnClickChoice call at the end of OnLoad flips it to 0, which
            // opens the dialog with the invite panel hidden.
            Q("#choice").SetData("value", 1);
            var info = (IDictionary<string, object>)DB.Call("fenxiao.account.Account.getMerchantInfo");
            Q("[field='nick_name']").SetValue(info["nick_name"]);
            this.OnClickChoice();
        }

        [Click("#btn_submit")]
        void OnSubmit()
        {
            var parameters = Q("#apply_info").Fields(true, "service_code", "remark");
            var service_code = parameters["service_code"].ToString();
            if (string.IsNullOrEmpty(service_code)) {
                this.Alert("分销合作码不能为空");
                return;
            }
            // The results go back through args, so the caller must pass a non-null dictionary and
            // read these keys after EndDialog returns 1.
            this.args["service_code"] = parameters["service_code"];
            this.args["remark"] = parameters["remark"];
            EndDialog(1);
        }



        //点击邀请供应商
        [Click("#choice")]
        void OnClickChoice() {
            // The element's data "value" records the panel state: 1 means expanded and 0 means
            // collapsed, and each click inverts it.
            int value = Q("#choice").GetData("value", 0).ToInteger();
            if (value == 1) {
                value = 0;
                Q("#choice").SetText("邀请供应商>");
                this.Q("#invite_gx").SetStyleAttr("display", "none");
            }
            else {
                value = 1;
                Q("#choice").SetText("收起>");
                this.Q("#invite_gx").SetStyleAttr("display", "block");
            }
            Q("#choice").SetData("value", value);
        }

        [DllImport("User32")]
        internal extern static bool OpenClipboard(IntPtr hWndNewOwner);
        [DllImport("User32", CharSet = CharSet.Unicode)]
        internal static extern IntPtr SetClipboardData(int uFormat, IntPtr hMem);
        [DllImport("User32")]
        internal extern static bool CloseClipboard();
        [DllImport("User32")]
        internal extern static bool EmptyClipboard();
        [DllImport("User32")]
        internal extern static bool IsClipboardFormatAvailable(int format);
        [DllImport("User32")]
        internal extern static IntPtr GetClipboardData(int uFormat);

        [Click("#btn_copy_send")]
        void OnBtnClickCopySend() {
            var add_gx_info = Q("#invite_info").GetText();
            SetText(add_gx_info);
            this.Alert("成功复制到粘贴板");
        }

        /// <summary>
        /// Retries, a short wait apart, while another process holds the clipboard; a clipboard that
        /// stays locked through the tries ends in an alert instead of the copy.
        /// </summary>
        internal static void SetText(string text, int tries = 10) {
            // Each failed open waits 50 ms and recurses with one try fewer. With the default of 10
            // that gives up to 11 attempts and about 500 ms of waiting before an AlertException is
            // thrown at tries 0.
            if (!OpenClipboard(IntPtr.Zero))
            {
                if (tries == 0) throw new AlertException("剪贴板被其他程序占用,复制失败");
                System.Threading.Thread.Sleep(50);
                SetText(text, tries - 1);
                return;
            };
            EmptyClipboard();
            // Format 13 is CF_UNICODETEXT, so the text is marshalled as UTF-16 into global memory
            // before being handed over. EmptyClipboard must run first, while the clipboard is
            // open.
            SetClipboardData(13, Marshal.StringToHGlobalUni(text));
            CloseClipboard();
        }

        /// <summary>
        /// Returns an empty string when the format is not available or the handle is zero.
        /// Otherwise the handle's memory is read as a UTF-16 string.
        /// </summary>
        internal static string GetText(int format)
        {
            string result = string.Empty;
            OpenClipboard(IntPtr.Zero);
            if (IsClipboardFormatAvailable(format))
            {
                IntPtr hMem = GetClipboardData(format);
                if (hMem != IntPtr.Zero)
                {
                    result = Marshal.PtrToStringUni(hMem);
                }
            }
            CloseClipboard();
            return result;
        }
    }
}
