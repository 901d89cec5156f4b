/*
 * Creates or edits one barcode record that maps a barcode and quantity to either a single spec or
 * a suite. The int argument is the record id: 0 opens an empty form, and a positive id loads that
 * record. The target is held as is_suite and target_id data on the detail element, set either by
 * the record binding or by the spec and suite pickers. Saving sends those values with the barcode,
 * quantity and id to insert or update.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System.Collections.Generic;
namespace LorreZo.Control {
    [Window(View = "goods/goods_barcode/goods_barcode_modify.html", Title = "新建条码", Width = 460, Height = 335)]
    class GoodsBarCodeNewWindow : BaseWindow<int> {
        string barcodeOld = string.Empty;
        int targetNumOld = 0;
        protected override void OnLoad() {
            // In edit mode the loaded barcode and quantity are kept so that save can tell whether
            // anything changed.
            if(args > 0) {
                SetTitle("编辑条码");
                Q("#goods_barcode_detail_info").DbBind("goods.Barcode.getByRecId", args);
                barcodeOld = this.Field("barcode").StringValue;
                targetNumOld = this.Field("target_num").IntegerValue;
            } else {
                Q("body").SetAttr("addbtn", true);
            }
        }
        protected override void OnUnload() { }

        [Click("#btn_save")]
        void OnClickSave() {
            Element detail = Q("#goods_barcode_detail_info");
            // With no change the dialog ends with 2 instead of 1, so callers that check for IDOK
            // skip their refresh.
            if(args > 0 && barcodeOld == this.Field("barcode").StringValue && targetNumOld == this.Field("target_num").IntegerValue) {      //无修改
                EndDialog(2);
                return;
            }
            // Barcodes longer than 50 characters are refused before any database call is made.
            if(this.Field("barcode").StringValue.Length > 50) {
                Alert("条码超长!");
                return;
            }
            Dictionary<string, string> info = new Dictionary<string, string>();
            info.Add("is_suite", detail.GetData("is_suite", 0).ToString());
            info.Add("target_id", detail.GetData("target_id", 0).ToString());
            info.Add("barcode", this.Field("barcode").StringValue);
            info.Add("target_num", this.Field("target_num").IntegerValue.ToString());
            info.Add("rec_id", args + "");
            // A record id of 0 inserts a new record; any other id updates that record.
            if(args == 0) DB.Call("goods.Barcode.insert", info);
            else DB.Call("goods.Barcode.update", info);
            EndDialog(1);
        }

        [Click("#btn_auto_barcode")]
        void OnClickAutoBarcode() {
            Element detail = Q("#goods_barcode_detail_info");
            int isSuite = detail.GetData("is_suite", 0);
            int targetId = detail.GetData("target_id", 0);
            // Generating a barcode needs a target first, and target_id stays 0 until a spec or
            // suite has been bound.
            if(targetId == 0) {
                Alert("请先选择单品/组合装");
                return;
            }
            object rtn = DB.Call("goods.Barcode.auto", isSuite, targetId);

            detail.Field("barcode").SetValue(rtn);
        }

        [Click("#btn_add_spec")]
        void OnClickAddSpec() {
            GoodsSpecSelectParams specSelParam = new GoodsSpecSelectParams();
            if(this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, specSelParam) == IDOK) {
                // Marks the target as a spec (is_suite 0) with the chosen spec id before binding
                // that spec's details; the suite handler below does the same with 1.
                Q("#goods_barcode_detail_info").SetData("is_suite", 0).SetData("target_id", specSelParam.SpecInfo.SpecId).DbBind("goods.Barcode.getSpecToAddAdapter", specSelParam.SpecInfo.SpecId);
            }
        }

        [Click("#btn_add_suite")]
        void OnClickAddSuite() {
            GoodsSuiteSelectParams suiteSelParam = new GoodsSuiteSelectParams();
            if(this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, suiteSelParam) == IDOK) {
                int suiteId = suiteSelParam.SuiteInfo.SuiteId;
                Q("#goods_barcode_detail_info").SetData("is_suite", 1).SetData("target_id", suiteId).DbBind("goods.Barcode.getSuiteToAddAdapter", suiteId);
            }
        }
    }
}
