/*
 * Lets the user pick goods from a paged, filterable query into a second list with quantities, and
 * returns the picks through the dialog arguments. OnLoad seeds the warehouse filter from the
 * arguments, loads the count-column headers and runs the first search. Double-click or the select
 * menu copies the selected result rows into the picked list, and a row that is already there gets
 * its quantity raised instead of being added again. The two import buttons rerun the same query
 * against codes taken from an Excel-column dialog. Saving fills ids and Numbers in row order and
 * ends the dialog with 1.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control {
    /// <summary>
    /// Carries data both ways: mode and WarehouseIds come in, and ids and Numbers are filled on
    /// save with matching indexes.
    /// </summary>
    class PurchaseTrySpreadsheetSelectParams {
        /// <summary>
        /// Mode 1 keys picked rows by spec_id, disables the warehouse filter and returns spec ids.
        /// Other modes key rows by ss_rec_id and return those, and mode 5 also stores each row's
        /// warehouse_id.
        /// </summary>
        public int mode;
        public List<int> ids;
        public List<decimal> Numbers;
        public string WarehouseIds = string.Empty;
    }


    [Window(View = "purchase/purchase_auto/purchase_alarm_try_spreadsheet_select.html", Title = "单品选择",
        Width = 1200, Height = 600)]
    class PurchaseTrySpreadsheetSelectWindow : BaseWindow<PurchaseTrySpreadsheetSelectParams> {

        /// <summary>
        /// Loaded once in OnLoad and used by every normal search bind; the code-list imports bind
        /// without them.
        /// </summary>
        Dictionary<string, string> sellCountHeaders;

        public PurchaseTrySpreadsheetSelectWindow() {

        }

        protected override void OnLoad() {
            Q("#warehouse_id").SetValue(args.WarehouseIds).SetAttr("defval", args.WarehouseIds);
            if (args.mode == 1)
            {
                Q("#warehouse_id").SetState(ElementState.STATE_DISABLED, 0);
            }
            // This must run before the first search, because OnClickSearch binds with these
            // headers.
            sellCountHeaders = ControlUtils.LoadCustomCountName(this, ".sell_count", true, true);
            OnClickSearch();
        }

        protected override void OnUnload() {}

        [Click("#btn_search")]
        private void OnClickSearch() {
            // Collects the [qp] inputs under .flat_bar into the query parameters, then adds the
            // dialog mode.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            param.Add("mode", args.mode);
            Q("#goods_list").DbPageBind2("purchase.PurchaseAlarm.queryTrySpec",
                sellCountHeaders, param
                );
        }

        [DblClickTR("#goods_list")]
        [Command("#mnu_select")]
        private void OnDbClickGoodsList() {
            addSpec();
        }

        /// <summary>
        /// For each selected result row, either appends a copy to #spec_select_list or adds one to
        /// the quantity of the matching picked row. Afterwards the last row touched is checked and
        /// scrolled into view.
        /// </summary>
        private void addSpec() {
            Element ele = null;
            foreach (Element row in Q("#goods_list").SelectedRows()) {
                int specId = row.GetData("spec_id", 0);
                int ssRecId = row.GetData("ss_rec_id", 0);
                Element find;
                // The duplicate lookup follows the same keying as the returned ids: the rec_id
                // attribute (spec id) in mode 1, data-ss_rec_id otherwise.
                if (args.mode == 1)
                {
                    find = Q("#spec_select_list > tr[rec_id=" + specId+"]");
                }
                else
                {
                    find = Q("#spec_select_list > tr[data-ss_rec_id=" + ssRecId + "]");
                }
                if (find == null) {
                    // New rows are cloned from the hidden template row, and only fields marked
                    // readonly get their text copied from the source row's matching field.
                    Element new_row = Q("#goods_spec_temp > tr").Clone();
                    new_row.AppendTo(Q("#spec_select_list"), true);
                    foreach (Element e in new_row.A("[field].readonly")) {
                        string fld = e.Attr("field");
                        e.SetText(row.Field(fld).GetText());
                    }
                    // A new pick starts at quantity 1.
                    new_row.Field("goods_num").SetValue("1");
                    new_row.SetData("spec_id", specId, false);
                    new_row.SetAttr("rec_id", specId, false);//这里主要用于查询的返回size之后过滤已添加的货品
                    new_row.SetData("ss_rec_id", ssRecId, false);
                    if (args.mode == 5) {
                        new_row.SetData("warehouse_id", row.GetData("warehouse_id", 0), false);
                    }
                    find = new_row;
                } else {
                    // An existing pick keeps its other values and only goods_num grows by one, so
                    // picking the same row three times gives 3.
                    Element decel = find.Field("goods_num");
                    decel.SetValue(decel.DecimalValue + 1);
                }
                ele = find;
            }
            // ele stays null only when no row was selected, and then the picked list's selection
            // is left as it was.
            if (ele != null) {
                Q("#spec_select_list").UnselectAll();
                ele.SetState(ElementState.STATE_CHECKED).ScrollToView();
            }
        }

        [Click("#btn_clear")]
        private void OnClickClear() {
            Q("#spec_select_list").ListViewClear();
        }

        [Htmlayout.MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo() {
            ExcelColumnImportParams param = new ExcelColumnImportParams() {
                Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
                Dictionary<string, object> cond = this.ToQueryParam(".flat_bar", "[qp]");
                // This is the same query as the normal search, plus no_list_type naming which code
                // column no_list holds. Unlike OnClickSearch, it passes neither mode nor the count
                // headers.
                cond["no_list_type"] = "spec_no";
                cond["no_list"] = param.ColumnData;
                Q("#goods_list").DbPageBind("purchase.PurchaseAlarm.queryTrySpec", cond);
            }
        }

        [Htmlayout.MouseClick("#btn_search_by_barcode")]
        private void OnClickSearchByBarcode() {
            ExcelColumnImportParams param = new ExcelColumnImportParams() {
                Title = "导入条码", ColumnName = "条码", MaxCharCount = 39
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK) {
                Dictionary<string, object> cond = this.ToQueryParam(".flat_bar", "[qp]");
                // Mirrors the spec-code import, except that the codes are read as barcodes.
                cond["no_list_type"] = "barcode";
                cond["no_list"] = param.ColumnData;
                Q("#goods_list").DbPageBind("purchase.PurchaseAlarm.queryTrySpec", cond);
            }
        }

        [Click("#btn_save")]
        private void OnClickSave() {
            int ItemCount = Q("#spec_select_list").ChildrenCount;
            // The list also holds a header row, so a count of one or less means nothing has been
            // picked.
            if (ItemCount <= 1) {
                Alert("请选择货品");
                return;
            }

            List<int> specIds = new List<int>();
            List<int> ssRecIds = new List<int>();
            List<decimal> numArr = new List<decimal>();
            // Data rows are walked in display order, which keeps both id lists and numArr
            // index-aligned.
            this.ForEach(delegate (Element element) {
                specIds.Add(element.GetData("spec_id", 0));
                ssRecIds.Add(element.GetData("ss_rec_id", 0));
                numArr.Add(element.Field("goods_num").DecimalValue);
            }, "#spec_select_list>tr:not(.header)");
            // Only one id list is returned, chosen by mode, and Numbers pairs with it by index.
            args.ids = args.mode == 1 ? specIds : ssRecIds;
            args.Numbers = numArr;
            EndDialog(1);
        }
    }
}
