/*
 * Lists bills of material in #bom_list, filtered by the [qp] inputs inside .flat_bar, and drives
 * creating, modifying, copying, disabling, importing, exporting and producing from it. New, modify
 * and copy open BomDetailEditWindow modally with a dictionary whose "type" entry picks the mode.
 * They refresh only when it returns SUCCESS. Clicking a row or expanding #bottom_tabs passes the
 * checked row's rec id through BindTab to OnBindTab, which binds the tab being shown.
 */
using System.Collections.Generic;
using System.Windows;
using LorreZo.Model;
using Htmlayout;
using static CommonUtil.ExtensionMethods;
using static LorreZo.Model.ModelUtils;

namespace LorreZo.Control {
    [Window(
        View = @"goods/bom_process/bom_process.html",
        Title = "物料清单",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 1024,
        Height = 768)]
    class BomProcessWindow : BaseWindow<object> {
        protected override void OnLoad() {
            // The four detail tables get their query names here but no bom id; they are bound per
            // row later in OnBindTab, while OnSearch fills the main list at load.
            Q("#material_list").Xcall("attach", "process.Bom.getDetail");
            Q("#product_list").Xcall("attach", "process.Bom.getDetail");
            Q("#bomcomp_list").Xcall("attach", "process.Bom.getCompare");
            Q("#bomlog_list").Xcall("attach", "process.Bom.getLog");
            OnSearch();
        }

        [Click("#btn_search")]
        private void OnSearch() {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#bom_list").DbPageBind("process.Bom.query", param);
            // Runs after the bind so the rows this search returns get the gray background for
            // disabled bills.
            changeDisabledColor();
        }

        [Click("#btn_new")]
        private void OnNew() {
            var param = new Dictionary<string, object>();
            param["type"] = (int)ADD_BOM_TYPE.ADD_TYPE_ADD;
            var r = DoModal<BomDetailEditWindow, Dictionary<string, object>>(null, param);
            if (r == (int)DialogReturn.SUCCESS) {
                Q("#bom_list").DbRefresh();
            }
        }

        [DblClickTR("#bom_list")]
        private void OnMidify() {
            // Q yields the checked row, or null when none is checked, which turns into an alert.
            var tr = Q("#bom_list > tr:checked");
            if (tr == null) {
                Alert("请选择您要修改的物料单！");
                return;
            }
            var cmpBomId = tr.RecId();
            // Field values come from the row's inputs, skipping ones marked not_update or
            // not_insert; bom_id, is_disabled (0 when the row has no such data) and bom_no are
            // added explicitly.
            var param = tr.Inputs("[field]:not([not_update]):not([not_insert])");
            param["type"] = (int)ADD_BOM_TYPE.ADD_TYPE_MIDIFY;
            param["bom_id"] = cmpBomId;
            param["is_disabled"] = tr.GetData("is_disabled", 0);
            param["bom_no"] = tr.Field("bom_no").StringValue;
            var r = DoModal<BomDetailEditWindow, Dictionary<string, object>>(null, param);
            if (r == (int)DialogReturn.SUCCESS) {
                // Only this row is rebound through queryOne by its id, then its background is
                // recomputed from the new is_disabled data: above 0 gives gray, anything else
                // white, so a row enabled in the dialog loses its gray.
                tr.Bind("process.Bom.queryOne", cmpBomId).SetAttr("rec_id", cmpBomId);
                if (tr.GetData("is_disabled", 0) > 0) {
                    tr.SetStyleAttr("background", "gray");
                }
                else {
                    tr.SetStyleAttr("background", "white");
                }
                Q("#material_list").DbRefresh();
                Q("#product_list").DbRefresh();
                Q("#bomlog_list").DbRefresh();
            }
        }

        [Command("#mnu_disabled")]
        private void OnDisable() {
            // Only checked rows still enabled (data-is_disabled=0) are picked, so checked disabled
            // rows are ignored and an all-disabled selection gets the alert; the ids go to
            // process.Bom.disable as one list.
            var ls = Q("#bom_list").A(":root > tr[data-is_disabled=0]:checked");
            if (ls.Count == 0) {
                Alert("请选择您要停用的未停用物料单！");
                return;
            }
            List<int> recIds = new List<int>();
            ls.ForEach(e => { recIds.Add(e.RecId()); });
            DB.Exec("process.Bom.disable", recIds);
            Q("#bom_list").DbRefresh();
            changeDisabledColor();
        }

        [Command("#mnu_copy")]
        private void OnCopy() {
            // Copy needs exactly one checked row: none or more than one each end with an alert
            // before the row is fetched again as a single element.
            var ls = Q("#bom_list").A(":root > tr:checked");
            if (ls.Count == 0) {
                Alert("请选择您要复制的物料单！");
                return;
            }
            if (ls.Count > 1) {
                Alert("选择单个物料清单！");
                return;
            }
            var tr = Q("#bom_list > tr:checked");
            int cmpBomId = tr.RecId();
            var param = tr.Inputs("[field]:not([not_update]):not([not_insert])");
            // Same parameters as OnMidify apart from the ADD_TYPE_COPY mode; on SUCCESS the whole
            // list is refreshed instead of one row.
            param["type"] = (int)ADD_BOM_TYPE.ADD_TYPE_COPY;
            param["bom_id"] = cmpBomId;
            param["is_disabled"] = tr.GetData("is_disabled", 0);
            param["bom_no"] = tr.Field("bom_no").StringValue;
            var r = DoModal<BomDetailEditWindow, Dictionary<string, object>>(null, param);
            if (r == (int)DialogReturn.SUCCESS) {
                Q("#bom_list").DbRefresh();
            }
        }
        private void changeDisabledColor() {
            Q("#bom_list").ForEach(e => {
                e.SetStyleAttr("background", "gray");
            }, "tr[data-is_disabled=1]:not(.header):not(deleted)");
        }

        [Click("#btn_process")]
        private void OnProcess() {
            var tr = Q("#bom_list > tr:checked");
            if (tr == null) {
                Alert("请选择您要生产的物料单！");
                return;
            }
            var bomId = tr.RecId();
            var fee = tr.Field("fee").DecimalValue;
            var param = tr.Inputs("[field]:not([not_update]):not([not_insert])");
            // Rows whose is_disabled is exactly 1 are refused; otherwise the row's inputs plus
            // bomID, processID 0 and its fee go to ProcessNewWindow, whose result is not used.
            if (tr.GetData("is_disabled", 0) == 1) {
                Alert("物料单已停用！");
                return;
            }
            param["bomID"] = bomId;
            param["processID"] = 0;
            param["fee"] = fee;
            DoModal<ProcessNewWindow, Dictionary<string, object>>(null, param);
        }
        [ClickTR("#bom_list>tr:not(.header)")]
        private void OnClickView() {
            var tr = Q("#bom_list > tr:checked");
            // With no checked row nothing is bound, so the tabs keep their earlier contents.
            if (tr == null) {
                return;
            }
            var bomId = tr.RecId();
            this.BindTab("#bottom_tabs", OnBindTab, bomId);

        }
        [Expanded("#bottom_tabs")]
        private void OnChangeTabs() {
            OnClickView();
        }
        private void OnBindTab(string name, Element el, int bomId) {
            // Material and product share process.Bom.getDetail and differ only in the DETAIL_TYPE
            // passed with the bom id; any other tab name binds nothing.
            switch (name) {
                case "material":
                    Q("#material_list").DbBind("process.Bom.getDetail", ((int)DETAIL_TYPE.DETAIL_TYPE_MATERIAL), bomId);
                    break;
                case "product":
                    Q("#product_list").DbBind("process.Bom.getDetail", ((int)DETAIL_TYPE.DETAIL_TYPE_CMP), bomId);
                    break;
                case "bomcomp":
                    Q("#bomcomp_list").DbBind("process.Bom.getCompare", bomId);
                    break;
                case "bomlog":
                    Q("#bomlog_list").DbBind("process.Bom.getLog", bomId);
                    break;

            }
        }
        [Click("#btn_export")]
        void OnClickExport() {
            var retExport = DoModal("ExportbomdetailOutWindow");
            if (retExport == (int)DialogReturn.SUCCESS) {
                return;
            }
        }
        [Click("[import_code=goods_bom_process_import] button")]
        void OnClickImport() {
            var ret = Q("[import_code=goods_bom_process_import]").Import(0);
            // A Dictionary result is handled as an error and shown through ShowException without
            // refreshing; any other result refreshes #bom_list. OnClickUpdateImport follows the
            // same rule for its own import_code.
            if (ret is Dictionary<string, object>) {
                ShowException(ret);
                return;
            }
            Q("#bom_list").DbRefresh();
        }
        [Click("[import_code=goods_bom_process_update_import] button")]
        void OnClickUpdateImport() {
            var ret = Q("[import_code=goods_bom_process_update_import]").Import(0);
            if (ret is Dictionary<string, object>) {
                ShowException(ret);
                return;
            }
            Q("#bom_list").DbRefresh();
        }
    }
}
