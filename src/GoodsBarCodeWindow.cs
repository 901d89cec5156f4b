/*
 * Lists barcode records with search, create, edit and delete. On load the table is filled by the
 * same query as the search button, with parameters taken from the [qp] elements inside the
 * .flat_bar area. A new record reloads the whole table, while an edit rebinds only the changed
 * row.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System.Collections.Generic;
namespace LorreZo.Control {
    [Window(View = "goods/goods_barcode/goods_barcode.html"
        , Style = Style.WS_POPUPWINDOW | Style.WS_BORDER
        , Title = "货品条码", Width = 700, Height = 350)]
    class GoodsBarCodeWindow : BaseWindow<object> {
        protected override void OnLoad() {
            OnClickSearch();
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch() {
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_barcode_info").DbPageBind("goods.Barcode.query", qp);
        }

        [Htmlayout.Click("#btn_new_goods_barcode")]
        void OnClickNewGoodsBarCode() {
            if(this.DoModal<GoodsBarCodeNewWindow, int>(null, 0) == IDOK) {
                Q("#goods_barcode_info").DbRefresh();
            }
        }

        [Htmlayout.Click("#btn_chg_goods_barcode"), Htmlayout.DblClickTR("#goods_barcode_info")]
        void OnClickChgGoodsBarCode() {
            // Both the edit button and a double-click on a row open the editor for the checked
            // row. On OK only that row is rebound.
            Element sel = Q("#goods_barcode_info >tr:checked");
            if(null == sel) {
                Alert("请选择要修改的条码！");
                return;
            }
            int recId = sel.RecId();
            if(this.DoModal<GoodsBarCodeNewWindow, int>(null, recId) == IDOK) {
                sel.Bind("goods.Barcode.getByRecId", recId);
            }
        }

        [Htmlayout.Click("#btn_del_goods_barcode")]
        void OnClickDelete() {
            List<int> barcodeList = Q("#goods_barcode_info").SelectedRowsId();
            int barcodeCount = barcodeList.Count;
            if(barcodeCount == 0) {
                Alert("请选择要删除的条码");
                return;
            }
            if(!Confirm("确定要删除此条码？")) return;
            string psw = string.Empty;
            // Deleting more than one barcode also asks for a password, and cancelling that prompt
            // aborts. A single delete sends an empty password.
            if(barcodeCount > 1) {
                TextInput tp = new TextInput() { Title = "请输入批量删除条码密码", Password = true };
                if(IDOK == this.DoModal<TextInputWindow, InputField[]>(null, new[] { tp })) psw = tp.Value;
                else return;
            }
            DB.Call("goods.Barcode.delete", psw, barcodeList);
            // Checked rows are removed from the table locally instead of reloading it.
            A("#goods_barcode_info > tr:checked").ForEach(e => e.Destroy());
        }
    }
}
