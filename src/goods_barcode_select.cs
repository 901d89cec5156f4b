/*
 * Lets the user pick one goods row from those bound for a barcode. The caller passes the barcode
 * and options in GoodsBarcodeSelectParams. The chosen row is written back into BriefInfo, and the
 * dialog ends with 1. Package mode uses a separate query and a stricter serial-number check.
 */
using Htmlayout;
using LorreZo.Model;
using System.Collections.Generic;
using CommonUtil;
using System;
namespace LorreZo.Control {
    internal class GoodsBarcodeSelectParams {
        public bool ExcludeSN;
        public string Barcode = string.Empty;
        public GoodsBriefInfo BriefInfo;
        public bool IsPackage;
        public List<int> specIds;
    }

    [Window(View = "goods/goods_barcode/goods_barcode_select.html", Title = "条码选择货品", Width = 700, Height = 450)]
    class GoodsBarcodeSelectWindow : BaseWindow<GoodsBarcodeSelectParams> {

        protected override void OnLoad() {
            Element goodsList = Q("#goods_barcode_list");
            if(!args.IsPackage)
                goodsList.DbBind("goods.Barcode.get", args.Barcode);
            else
                goodsList.DbBind("goods.Barcode.getPackage", args.Barcode);
            // When specIds is given, matching rows are moved to the top, in table order, starting
            // at index 1 after the header. The remaining rows are shaded grey.
            if(args.specIds != null && args.specIds.Count > 0) {
                List<Element> rows = A("#goods_barcode_list>tr:not(.header)");
                var j = 1;
                foreach(Element o in rows) {
                    var va = o.GetData("target_id", 0);
                    if(args.specIds.Contains(va)) {
                        goodsList.Insert(o, j++);
                    } else {
                        o.SetStyleAttr("background-color", "#F0F0F0");
                    }
                }
            }
            Window.SetTimeout(() => {
                goodsList.SetState(ElementState.STATE_FOCUS);
                // Child 1 is the first data row, which is focused and checked as the default
                // choice.
                goodsList.Child(1).SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED);
            }, 10);
        }

        protected override void OnUnload() {

        }

        [DblClickTR("#goods_barcode_list>tr:not(.header)")]
        void OnDoubleClick() {
            Element sel = Q("#goods_barcode_list>tr:checked");
            if(null == sel) return;
            GoodsSnType snType = (GoodsSnType)sel.GetData("sn_type", 0);
            if(args.IsPackage) {
                // When ExcludeSN is set, package mode refuses any serial-number type above 0,
                // while normal mode refuses only strong serial numbers.
                if(args.ExcludeSN && (int)snType > 0) {
                    Alert("该货品使用序列号");
                    sel.SetState(ElementState.STATE_FOCUS);
                    return;
                }
            } else if(args.ExcludeSN && (GoodsSnType.STRONG == snType)) {
                Alert("该货品使用了强序列号");
                sel.SetState(ElementState.STATE_FOCUS);
                return;
            }
            // target_num defaults to 1 when the row carries none.
            args.BriefInfo = new GoodsBriefInfo() {
                TargetId = sel.GetData("target_id", 0),
                IsSuite = sel.GetData("is_suite", 0).ToBool(),
                SnType = snType,
                TargetNum = sel.GetData("target_num", 1)
            };
            EndDialog(1);
        }
        [KeyDown("#goods_barcode_list>tr")]
        bool OnKeyDown(Element e, KeyArguments evt) {
            // Enter (key code 13) chooses the row the same way a double-click does.
            if(evt.KeyCode == 13) OnDoubleClick();
            return false;
        }
    }
}
