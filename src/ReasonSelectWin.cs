/*
 * Holds three dialogs that write their results back into their argument objects.
 * ReasonSelectWindow and RejectedCheckWindow bind the reason list for args.Type, preselect the
 * last used id stored in LDB.Cfg, and on save put the chosen id and text into args, store the id,
 * and end with OK. RejectedCheckWindow also returns a revert type and a release flag.
 * SelectPrinterWindow.Get runs its dialog modally and returns the chosen printer, or an empty
 * string. The choice is remembered as default_printer.
 */
using CommonUtil;
using Htmlayout;
using System.Windows.Forms;
using System;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    class ReasonSelectParams
    {
        public OPER_REASON_TYPE Type;
        public string Title;
        public bool AllowZero;
        public int ReasonID;
        public string ReasonStr;
    }

    [Window(View = "common/reason_select.html", Title = "原因选择", Width = 400, Height = 150)]
    class ReasonSelectWindow : BaseWindow<ReasonSelectParams>
    {
        protected override void OnLoad()
        {
            if (!String.IsNullOrEmpty(args.Title)) SetTitle(args.Title);
            // The list is bound and preselected only when Type is positive.
            if (args.Type > 0)
            {
                Q("#sel_item").Xcall("bind_select", "setting.OperationReason.queryByClass", (int)args.Type, false, false);
                // The config key is built from the type number, e.g. type 3 gives
                // "reason_select_use_id_3". The default is 0 when nothing is stored.
                // RejectedCheckWindow uses the same key, so a choice made in either dialog
                // preselects the other for the same type.
                Q("#sel_item").SetValue(LDB.Cfg.Get("reason_select_use_id_" + (int)args.Type, 0));
            }
        }

        [Click("#btn_add")]
        private void OnClickAdd()
        {
            // The add dialog's result is ignored, and the list is refreshed whatever it returned.
            this.DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, args.Type);
            Q("#sel_item").DbRefresh();
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            var ID = Q("#sel_item").IntegerValue;
            // An id of 0 means no reason was chosen. It passes only when AllowZero is set.
            if (ID == 0 && !args.AllowZero)
            {
                Alert("请选择原因");
                return;
            }
            args.ReasonID = ID;
            // ReasonStr is taken from the first child of the option that SelectFirstOption
            // returns.
            var opt = Q("#sel_item").SelectFirstOption();
            args.ReasonStr = opt.Child(0).GetText();
            // The id is stored only after validation passes, so a cancelled or rejected save
            // leaves the earlier preselection.
            LDB.Cfg.Set("reason_select_use_id_" + (int)args.Type, ID);
            EndDialog((int)DialogResult.OK);
        }
    }

    class RejectedCheckParams
    {
        public OPER_REASON_TYPE Type;
        public string Title;
        public bool AllowZero;
        public int ReasonID;
        public string ReasonStr;
        public int RevertToType;
        public bool IsReleaseReserve;
    }

    [Window(View = "common/rejected_reason_select.html", Title = "驳回审核", Width = 400, Height = 200)]
    class RejectedCheckWindow : BaseWindow<RejectedCheckParams>
    {
        protected override void OnLoad()
        {
            if (args.Type > 0)
            {
                Q("#sel_item").Xcall("bind_select", "setting.OperationReason.queryByClass", (int)args.Type, false, false);
                Q("#sel_item").SetValue(LDB.Cfg.Get("reason_select_use_id_" + (int)args.Type, 0));
            }
        }

        [Click("#btn_add")]
        private void OnClickAdd()
        {
            this.DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, args.Type);
            Q("#sel_item").DbRefresh();
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            var ID = Q("#sel_item").IntegerValue;
            if (ID == 0 && !args.AllowZero)
            {
                Alert("请选择原因");
                return;
            }
            args.ReasonID = ID;
            var opt = Q("#sel_item").SelectFirstOption();
            args.ReasonStr = opt.Child(0).GetText();
            // Besides the reason, this dialog also returns the release flag and the revert type.
            args.IsReleaseReserve = Q("#release_stock").BoolValue;
            args.RevertToType = Q("#revert_to_type").IntegerValue;
            LDB.Cfg.Set("reason_select_use_id_" + (int)args.Type, ID);
            EndDialog((int)DialogResult.OK);
        }

        [SelectChanged("#revert_to_type")]
        private void OnSelectChange()
        {
            // The release checkbox is shown only for revert type 30.
            if (Q("#revert_to_type").IntegerValue == 30)
            {
                Q("#release_stock").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#release_stock").SetStyleAttr("display", "none");
                // Hiding the checkbox also clears it, so a value chosen earlier cannot be returned
                // for another revert type.
                Q("#release_stock").SetValue(false);
            }
        }
    }

    [Window(View = "common/select_printer.html", Title = "选择打印机", Style = Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_OVERLAPPED, Width = 400, Height = 300)]
    class SelectPrinterWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// 弹出打印机选择对话框
        /// </summary>
        /// <typeparam name="T">调用窗体类型</typeparam>
        /// <param name="win">调用窗体</param>
        /// <returns>成功：打印机名称；失败：空字符串</returns>
        public static string Get<T>(BaseWindow<T> win)
        {
            // After an OK result, Get reads the "printer" entry from p, which OnContinue writes
            // into the dialog's args.
            var p = new Dictionary<string, object>();
            if (win.DoModal<SelectPrinterWindow, Dictionary<string, object>>(null, p) != (int)DialogResult.OK)
                return string.Empty;
            return (string)p["printer"];
        }
        protected override void OnLoad()
        {
            // The stored printer is preselected only when it is non-empty.
            var cache_printer = (string)LDB.Cfg["default_printer"];
            if (!string.IsNullOrEmpty(cache_printer))
            {
                Q("#printer_list").SetValue(cache_printer);
            }
        }
        protected override void OnUnload()
        {
        }

        [Click("#btn_print")]
        void OnContinue(Element e)
        {
            // A failed validation leaves the dialog open.
            if (!Validate(null, true))
                return;
            args["printer"] = Q("#printer_list").GetValue();
            // Storing the choice here makes it the preselected printer the next time the dialog
            // opens.
            LDB.Cfg["default_printer"] = args["printer"];
            EndDialog((int)DialogResult.OK);
        }
    }
}
