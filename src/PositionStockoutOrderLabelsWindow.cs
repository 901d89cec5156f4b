/*
 * Edits which labels each warehouse position carries for stockout orders. Positions are listed per
 * warehouse and zone, and rows whose labels are edited get a "changed" attribute; CheckChangable
 * asks before a warehouse change, zone change or search can discard such rows. warehouseId and
 * zoneId keep the last accepted selections so a declined change puts the select back. Saving sends
 * every changed row's labels with its position id in one call and closes the dialog with 1.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control {
    [Window(
        View = @"setting/position_stockout_order_labels.html",
        Title = "货位出库单标签设置",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU,
        Width = 1200,
        Height = 600)]
    class PositionStockoutOrderLabelsWindow : BaseWindow<object> {
        int warehouseId;
        int zoneId;
        protected override void OnLoad() {
            var wCtl = Q("[qp=warehouse_id]");
            warehouseId = wCtl.IntegerValue;
            OnWarehouseChange(wCtl);
            TryShowLabelColumn();
        }

        [SelectChanged("[qp=warehouse_id]")]
        private void OnWarehouseChange(Element e) {
            if (!CheckChangable()) {
                e.Value = warehouseId;
                return;
            }
            warehouseId = e.IntegerValue;
            var zCtl = Q("[qp=zone_id]");
            zCtl.DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, (int)WAREHOUSE_POSITION_TYPE.WAREHOUSE_POSITION_TYPE_COMMON);
            // The zone is restored from a per-warehouse config key with default 0; warehouse 3
            // reads position_stockout_order_labels_zone_id_3. zoneId itself is only updated in
            // OnZoneChange.
            zCtl.SetValue(LDB.Cfg.Get("position_stockout_order_labels_zone_id_" + warehouseId, 0));
            OnSearch();
        }

        [SelectChanged("[qp=zone_id]")]
        private void OnZoneChange(Element e) {
            if (!CheckChangable()) {
                e.Value = zoneId;
                return;
            }
            zoneId = e.IntegerValue;
            OnSearch();
        }

        [SelectChanged("#stockout_labels")]
        void changedStockoutLabels(Element e)
        {
            // The select sits two levels below its row, so the grandparent is the row marked
            // changed.
            var tr = e.Parent.Parent;
            tr.SetAttr("changed","");           
        }

        [Click("#btn_search")]
        void OnSearch() {
            var list = Q("#position_list");
            if (!CheckChangable()) {
                return;
            }
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            param.Add("is_position_stockout_order_labels", true);
            list.DbPageBind("setting.CommonFlag.queryPositionStockoutOrderlabels", param);
            lableBind();
        }

        [Click("#btn_first_page,#btn_prev_page,#btn_next_page,#btn_last_page")]
        private void OnPageChanged() {
            lableBind();
        }

        void lableBind()
        {
            // Runs after each page bind and each paging button: a row's labels data is a
            // comma-separated string split into its labels field's values, so "2,5" becomes "2"
            // and "5", and an empty string becomes one empty value.
            this.ForEach(tr =>
            {
                var lablesElem = tr.Field("labels");
                var setLabels = tr.GetData("labels", string.Empty);
                string[] lables = setLabels.Split(',');
                lablesElem.SetValue(lables);
            }, "#position_list > tr:not(.header)");
        }

        private bool CheckChangable() {
            var list = Q("#position_list");
            // Confirming clears the list and returns true; declining returns false and leaves the
            // edits in place.
            if (list.Exists("tr[changed]")) {
                if (!Confirm("设置有修改,如果要放弃保存请点击“是”")) {
                    return false;
                }
                list.ListViewClear();
            }
            return true;
        }

        void TryShowLabelColumn()
        {
            // The labels column is shown only when the add-label menu has at least one item.
            int count = Q("#mnu_add_label").ChildrenCount;
            if (count == 0)
                return;
            Q("#position_list td[hf=labels]").SetStyleAttr("display", "block"); ;
        }

        [Command("#mnu_add_label > li")] 
        void OnAddLabel(Element li)
        {
            var labelId = li.Attr("value");
            var list = Q("#position_list");          
            list.ForEach(tr =>
            {
                var labelElem =tr.Field("labels");
                string labelString = labelElem.StringValue;
                // The chosen id is appended to the field's comma string on each checked row: empty
                // gives "7", "2,5" gives "2,5,7".
                if (string.IsNullOrEmpty(labelString)) {
                    labelString = labelId.ToString();
                }
                else
                {
                    labelString = labelString + ','+ labelId;
                }
                var lables = labelString.Split(',');
                labelElem.SetValue(lables);
                tr.SetAttr("changed", string.Empty);
            }, "tr:checked");
        }

        [Command("#mnu_clear_label")]
        void OnClearlabel()
        {
            var list = Q("#position_list");
            list.ForEach(tr =>
            {
                var labelElem = tr.Field("labels");
                labelElem.SetValue(string.Empty);
                tr.SetAttr("changed", string.Empty);
            }, "tr:checked");
        }

        [Click("#btn_save")]
        private void OnClickSave() {
            var plist = Q("#position_list");
            var positionList = new List<Dictionary<string, object>>();
            plist.ForEach(element =>
            {
                // Only changed rows are sent, each with its labels field and its rec id as
                // position_id; with none the user is told nothing changed and the dialog stays
                // open.
                var param = element.Fields(false, "labels");
                param["position_id"] = element.RecId();
                positionList.Add(param);
            }, "tr[changed]");
            if (positionList.Count == 0) {
                Alert("没有修改");
                return;
            }
            DB.Call("setting.CommonFlag.savePositionStockoutOrderlabels", positionList);
            Alert("保存成功！");
            EndDialog(1);
        }
        [Click("#open_custom_prop_name_window")]
        void OnClickOpenCustomPropNameWindow(Element e)
        {
            // The window needs the setting_prop_name right; the type comes from the clicked
            // element's args attribute.
            if (!ModelUtils.HasRight("setting_prop_name"))
            {
                Alert("无属性名称编辑条件权限");
                return;
            }
            int type = e.Attr("args").ToInteger();
            DoModal<CustomPropNameWindow, int>(null, type);
        }
    }
}
