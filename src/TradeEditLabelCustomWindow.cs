/*
 * Defines the parameters for a label-editing dialog and the dialog itself. The caller fills
 * TradeIds; on save the dialog reads the chosen labels and the is_delete value and sends them with
 * the ids to a server batch call. Any failed trades are handed back through ErrorList before the
 * dialog closes with result 1.
 */
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    class TradeEditParams
    {
        public List<int> TradeIds;
        public System.Collections.IList ErrorList;
    }

    [Window(View = "sales/trade_check/trade_edit_label_custom.html", Title = "编辑订单标签", Style = Htmlayout.Style.WS_POPUP | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU, Width = 300, Height = 200)]
    class TradeEditLabelCustomWindow : BaseWindow<TradeEditParams>
    {
        public TradeEditLabelCustomWindow() { }


        protected override void OnLoad()
        {

        }

        /*
         保存添加的自定义订单标记
         */
        [Click("#btn_save")]
        void OnSave()
        {
            object ids = this.Q("#labels").GetValue();
            // With no label chosen nothing is sent and the dialog stays open.
            if (ids == null)
            {
                this.Alert("未选中任何标签");
                return;
            }

            int isDelete = this.Q("#is_delete").IntegerValue;
            var errList = DB.Call("sales.TradeEdit.batchEditTradeLabel", args.TradeIds, ids, isDelete) as System.Collections.IList;
            //订单标记未成功的订单
            if (errList != null && errList.Count > 0)
            {
                // ErrorList keeps the value the caller left when the call returns null or an empty
                // list.
                args.ErrorList = errList;
            }
            EndDialog(1);
        }

    }
}
