/*
 * Records goods weights taken from an electronic scale against scanned barcodes. On load the
 * window subscribes to scale readings, which keep the weight box updated, and it unsubscribes on
 * unload. Scanning a new barcode looks up and shows the goods. Scanning the same barcode again
 * saves the current weight to that spec or suite, and the form is then cleared for the next item.
 * Status text shows blue for success and red for failure.
 */
using LorreZo.Service;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;
namespace LorreZo.Control {
    [Window(View = "goods/goods_weighing/goods_weighing.html", Title = "货品称重", Width = 700, Height = 450)]
    class GoodsWeighingWindow : BaseWindow<object> {
        string oldBarcode;
        protected override void OnLoad() {
            if(!ElectronicScale.Advise(Hwnd(true), WeightChanged)) OnShowError("电子称链接失败", false);
            else OnShowError("电子称链接成功", true);
            Window.SetTimeout(() => {
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
            }, 10);
        }

        protected override void OnUnload() {
            ElectronicScale.Unadvise(Hwnd(true), true);
        }

        void WeightChanged(int weight) {
            // Readings arrive as integers and are shown divided by 1000, e.g. 1250 becomes 1.25.
            Q("#edt_weight").SetValue((decimal)weight / 1000);
        }

        [Htmlayout.Click("#btn_input_barcode")]
        void OnClickInputBarcode() {
            string barcode = Q("#edt_barcode").StringValue;
            if(string.IsNullOrEmpty(barcode)) {
                OnShowError("请扫描条码", false);
                return;
            }
            // oldBarcode holds the last barcode that was looked up, so scanning it a second time
            // acts as the save confirmation.
            if(barcode == oldBarcode) {  //条码相同直接保存
                OnClickSave();
                return;
            }
            GoodsBriefInfo Info = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, false);
            if(null == Info) {                                                            //获取条码不存在则为退出
                OnShowError("该输入码: " + barcode + " 不存在!", false);
                return;
            }
            // The lookup passes 2 for a suite and 1 for a single spec.
            Q("#goods_spec_info").Bind("goods.Goods.getByTarget", Info.IsSuite ? 2 : 1, Info.TargetId);
            oldBarcode = barcode;
            Q("#edt_barcode").SetValue("").SetState(ElementState.STATE_FOCUS);
        }

        [Htmlayout.Click("#btn_set_electronic")]
        private void OnClickSetElectronic() {
            if(IDOK == this.DoModal<EScaleSettingWindow, bool>(null, false)) {
                // After the settings are saved, the window advises the scale again and reports the
                // result.
                if(!ElectronicScale.Advise(Hwnd(true), WeightChanged)) OnShowError("电子称链接失败", false);
                else OnShowError("电子称链接成功", true);
            }
        }
        [Htmlayout.Click("#btn_save")]
        void OnClickSave() {
            string weight = Q("#edt_weight").StringValue;
            if(weight == string.Empty || weight.ToDecimal() <= 0M) {
                OnShowError("重量异常!", false);
                return;
            }
            if(Q("[field='merchant_no']").StringValue == string.Empty) {
                Alert("请扫描货品条码");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                return;
            }
            int targetId = Q("[field='target_id']").IntegerValue;
            try {
                // The suite flag is read back as its displayed text, so only 是 selects the suite
                // update.
                if(Q("[field='is_suite']").StringValue == "是") {
                    DB.Exec("goods.Weighing.updateSuite", targetId, weight);
                } else {
                    DB.Exec("goods.Weighing.updateSpec", targetId, weight);
                }
            } catch(DbException ex) {
                ShowException(ex);
                return;
            }
            // Clearing every [field] element and oldBarcode means the next scan, even of the same
            // barcode, starts with a fresh lookup.
            ForEach(e => e.SetValue(string.Empty), "[field]");
            oldBarcode = string.Empty;
            Q("#edt_weight").SetValue("0");
            OnShowError("保存成功", true);
            Q("#edt_barcode").SetValue("").SetState(ElementState.STATE_FOCUS);
        }

        void OnShowError(string showMsg, bool succeed) {
            Element txtErr = Q("#txt_error");
            txtErr.SetValue(showMsg);
            if(succeed) {
                txtErr.SetStyleAttr("color", "blue");
            } else {
                txtErr.SetStyleAttr("color", "red");
                // Failures also return focus to the barcode box so that the next scan lands there.
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
            }
        }
    }
}
