/*
 * A label picker dialog. On save it requires a chosen label, puts the value of #labels into
 * labelList for the caller, and closes with result 1. With nothing chosen it alerts and stays
 * open.
 */
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    class TradeLabelParams
    {
        public object labelList;
    }

    [Window(View = "sales/trade_check/trade_label_select.html", Title = "选择订单标签", Style = Htmlayout.Style.WS_POPUP | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU, Width = 300, Height = 200)]
    class TradeLabelSelectWindow : BaseWindow<TradeLabelParams>
    {
        public TradeLabelSelectWindow() { }


        protected override void OnLoad()
        {

        }

        [Click("#btn_save")]
        void OnSave()
        {
            object ids = this.Q("#labels").GetValue();
            if (ids == null)
            {
                this.Alert("未选中任何标签");
                return;
            }

            // The raw value from #labels is passed on without conversion.
            args.labelList = ids;
            EndDialog(1);
        }

    }
}
