/*
 * Lets the user pick a box for a barcode within a JIT refund and reports the outcome through the
 * shared params object. On load it fetches that refund's boxes for the barcode and adds a row for
 * each. If there are none, it sets a message and closes at once. A button, double-click or key
 * press on a row writes the box number and closes, while save only sets btnSave.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// The caller fills this object and the dialog writes back boxNo on select, btnSave on save,
    /// and msg when no box exists or none is checked.
    /// </summary>
    class SmartJitSelectBoxParams
    {
        public string barcode;
        public string boxNo;
        public string refundNo;
        public string msg;
        public bool btnSave;
    }

    [Window(Title = "箱号选择", Style = Style.WS_SYSMENU, View = "stock/stock_in/jit/smart_jit_select_box.html", Width = 860, Height = 460)]
    class SmartJitSelectBox : BaseWindow<SmartJitSelectBoxParams>
    {
        protected override void OnLoad()
        {
            var boxList = (System.Collections.IList)DB.Call("wms.stockin.JitRefund.findRefundBoxListByRefundNoAndBarcode", args.refundNo, args.barcode);
            if (boxList == null || boxList.Count == 0)
            {
                args.msg = "不存在该货品";
                EndDialog(1);
                return;
            }
            foreach (CommonUtil.OrderedDictionary<string, object> i in boxList)
            {
                var box = (string)i.GetValue("box_no", string.Empty);
                // The template row is cloned for each box and tagged with box_no.
                Element tr = Q("#box_no_list_temp > tr").Clone().AppendTo(Q("#box_no_list"), true).SetAttr("box_no", box);
                tr.Field("box_no").SetValue(box);
            }

        }

        [Click("#btn_select")]
        [DblClickTR("#box_no_list>tr")]
        void OnClickSelect()
        {
            
            var tr = Q("#box_no_list>tr:checked");
            if (tr == null)
            {
                args.msg = "请选择箱号";
                return;
            }
            args.boxNo = tr.Field("box_no").StringValue;
            EndDialog(1);            
        }
        [Click("#btn_save")]
        void OnClickSave()
        {
            args.btnSave = true;
            EndDialog(1);
        }
        [KeyDown("#box_no_list>tr")]
        void OnKeyDown(Element e)
        {
            OnClickSelect();
        }
    }

}
