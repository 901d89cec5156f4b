/*
 * Shows a modal dropdown of four invoice red-flush reasons, valued 1 to 4. On save, it writes the
 * chosen value into the caller's ReasonSelectParams.ReasonID and closes with IDOK.
 */
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "common/reason_select.html", Title = "原因选择", Width = 400, Height = 150)]
    class FlushRedReasonSelectWindow : BaseWindow<ReasonSelectParams>
    {
        protected override void OnLoad()
        {
            SetTitle("发票冲红原因");
            Element option = Q("#sel_item > popup > optgroup");
            // The first option in the markup is cloned as a template and then removed, so the list
            // holds only the four reasons built below. Each later option is a fresh clone of that
            // template, so it does not share text or value with the others.
            Element optionTpl = option.Child(0).Clone();
            option.Child(0).Destroy();
            //销货退回\开票有误\服务中止\销售折让   1-4
            optionTpl.SetText("销货退回").SetAttr("value", 1).AppendToIndex(option, 0);
            optionTpl.Clone().SetText("开票有误").SetAttr("value", 2).AppendToIndex(option, 1);
            optionTpl.Clone().SetText("服务中止").SetAttr("value", 3).AppendToIndex(option, 2);
            optionTpl.Clone().SetText("销售折让").SetAttr("value", 4).AppendToIndex(option, 3);
            // The add button in the shared view is hidden here.
            Q("#btn_add").SetStyleAttr("display", "none");
            // 1 is preselected, so the dialog opens with a valid reason already chosen.
            Q("#sel_item").SetValue(1);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            int reasonID = Q("#sel_item").IntegerValue;
            // A value of 0 counts as no selection and is rejected, unless the caller set
            // AllowZero.
            if (reasonID == 0 && !args.AllowZero)
            {
                Alert("请选择原因", false, /*Alert_Caption*/ "示例ERP旗舰版");
                return;
            }
            args.ReasonID = reasonID;
            EndDialog(IDOK);
        }
    }
}
