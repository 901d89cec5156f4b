/*
 * Holds two reseller dialogs. FenxiaoSelectWindow lets the user check resellers and returns their
 * nick numbers and a chosen rule id through the FenxiaoSelectParams it was given.
 * FenxiaoInviteWindow runs four checks in order: module switch, supplier account, supplier role
 * bit and the code viewing right. For a failed step 1 to 3 it shows ApproveFenxiaoProcessWindow
 * with that step number, and for the right it alerts; either way it then closes. Otherwise it
 * shows the merchant name and a service code, and copies an invitation text to the Windows
 * clipboard through User32 calls.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    class FenxiaoSelectParams
    {
        /// <summary>
        /// OnSave replaces this with the nick numbers of the checked options, discarding any
        /// earlier list.
        /// </summary>
        public IList Values;

        // 1表示规则可用分销商 ,  2表示规则禁用分销商 ,  3表示限定策略 4表示赠送策略,5表示派单策略,6表示特殊售价策略，7表示滞销商品，8表示异常收货奖罚.100表示不开通分销供应商时的提示
        public int Type;
        /// <summary>
        /// Set on save from the rule_list field, read as an integer.
        /// </summary>
        public int RuleId;
    }

    [Window(
        View = "fenxiao/provider/sync/fenxiao_select.html",
        Title = "选择分销商",
        Width = 470,
        Height = 250
    )]
    class FenxiaoSelectWindow : BaseWindow<FenxiaoSelectParams>
    {
        protected override void OnLoad()
        {
            // Only Type 1 shows the rule picker block.
            if (args.Type == 1)
            {
                Q("#rule_div").SetStyleAttr("display", "block");
            }
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            var options = A("[field='fenxiao_list'] option:checked");
            args.Values = new List<object>();
            options.ForEach(el => args.Values.Add(el.GetData("fenxiao_nick_no", string.Empty)));
            // An empty selection alerts and keeps the dialog open, with Values already replaced by
            // an empty list.
            if (args.Values.Count == 0)
            {
                Alert("请选择分销商", false);
                return;
            }

            args.RuleId = Q("[field='rule_list']").IntegerValue;
            EndDialog(1);
        }
    }

    [Window(
        View = "fenxiao/provider/account/fenxiao_invite.html",
        Title = "邀请分销商",
        Style = Style.WS_DLGFRAME,
        Width = 900,
        Height = 370
    )]
    public class FenxiaoInviteWindow : BaseWindow<int>
    {
        /// <summary>
        /// Service code fetched on load and shown in fx_service_code.
        /// </summary>
        private string  serviceCode = string.Empty;

        [System.Runtime.InteropServices.DllImport("User32")]
        internal static extern bool OpenClipboard(IntPtr hWndNewOwner);

        [System.Runtime.InteropServices.DllImport("User32")]
        internal static extern bool CloseClipboard();

        [System.Runtime.InteropServices.DllImport("User32")]
        internal static extern bool EmptyClipboard();

        [System.Runtime.InteropServices.DllImport("User32")]
        internal static extern bool IsClipboardFormatAvailable(int format);

        [System.Runtime.InteropServices.DllImport("User32")]
        internal static extern IntPtr GetClipboardData(int uFormat);

        [System.Runtime.InteropServices.DllImport("User32", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        internal static extern IntPtr SetClipboardData(int uFormat, IntPtr hMem);
        protected override void OnLoad()
        {
            //1.判断供销分销开关是否开启
            int selectCfg = LorreZo.Model.DB.Cfg.Get("sys_open_fenxiao_module", 0);
            // Each failed check opens ApproveFenxiaoProcessWindow with its step number, which that
            // window colors red, then closes this dialog.
            if (selectCfg == 0)
            {
                DoModal<ApproveFenxiaoProcessWindow, int>(null, 1);
                EndDialog(1);
                return;
            }
         
            //2.判断商家是否拥有供应商
            FxUtils.loadRole();
            if (FxUtils.nickNo.Length == 0)
            {
                DoModal<ApproveFenxiaoProcessWindow, int>(null, 2);
                EndDialog(1);
                return;
            }

            //3.判断商家是否是供应商
            if ((FxUtils.roleMask & 1) == 0)
            {
                DoModal<ApproveFenxiaoProcessWindow, int>(null, 3);
                EndDialog(1);
                return;
            }

            //4.判断没有合作码查看权限
            if (!ModelUtils.HasRight("fenxiao_provider_info_code_query",true))
            {
                Alert("无【分销-合作码查看】权限", false);
                EndDialog(1);
                return;
            }

            //5.将可变数据替换占位符
            var dy = DB.Call("fenxiao.account.Account.getMerchantInfo") as IDictionary<string, object>;
            
            Q("[field='nick_name']").SetValue(dy["nick_name"]);
            
            serviceCode= DB.Call("fenxiao.account.Account.getServiceCode").ToString();

            Q("[field='fx_service_code']").SetValue(serviceCode);
        }

        [Click("#btn_fenxiao_code")]
        private void btnFenxiaoCode()
        {
            // Generates a new code and shows it; only the displayed field is updated.
            var serviceCodeObj = DB.Call("fenxiao.account.Account.generateServiceCode");
            var serviceCodeStr = serviceCodeObj.ToString();

            Q("[field='fx_service_code']").SetValue(serviceCodeStr);
        }


        [Click("#btn_copy_send")]
        private void btnSave()
        {
            // Each part ends with CRLF except the tip and the code label. The tip is followed by a
            // comma, and the label runs straight into the code value.
            var selfInfo = Q(".self_info").GetText()+"\r\n";
            var ekbUrl= Q(".ekb_url").GetText()+"\r\n";

            var tip = Q("#tip").GetText();
            var serviceCode = Q(".input_info").GetText();
            var serviceCodeVal= Q("[field='fx_service_code']").GetText()+"\r\n";

            var elseInfo = Q(".else_info").GetText()+"\r\n";

            var all = selfInfo + ekbUrl + tip + "," + serviceCode + serviceCodeVal + elseInfo;
            //复制到粘贴板
            SetText(all);
            Alert("成功复制到粘贴板",false);
            EndDialog(1);
        }

        /// <summary>
        /// When the clipboard cannot be opened, the method calls itself again after a short wait,
        /// a bounded number of times; a clipboard that stays locked ends in an alert.
        /// </summary>
        internal static void SetText(string text, int tries = 10)
        {
            if (!OpenClipboard(IntPtr.Zero))
            {
                // With the default of 10 tries, up to 11 opens are attempted about 50 ms apart
                // before the alert is thrown.
                if (tries == 0) throw new AlertException("剪贴板被其他程序占用,复制失败");
                System.Threading.Thread.Sleep(50);
                SetText(text, tries - 1);
                return;
            }
         
            EmptyClipboard();
            // StringToHGlobalUni copies the text into a global memory block, and that handle is
            // passed to the clipboard.
            SetClipboardData(13/*CF_UNICODETEXT*/, System.Runtime.InteropServices.Marshal.StringToHGlobalUni(text));
            CloseClipboard();
        }

        /// <summary>
        /// Reads clipboard data in the given format as a UTF-16 string. It returns an empty string
        /// when the format is not available or the data handle is zero.
        /// </summary>
        internal static string GetText(int format)
        {
            string cliptext = string.Empty;
            OpenClipboard(IntPtr.Zero);
            if (IsClipboardFormatAvailable(format))
            {
                IntPtr hGlobal = GetClipboardData(format);
                if (hGlobal != IntPtr.Zero)
                {
                    cliptext = System.Runtime.InteropServices.Marshal.PtrToStringUni(hGlobal);
                }
            }
            CloseClipboard();
            return cliptext;
        }
        
       

    }
}
