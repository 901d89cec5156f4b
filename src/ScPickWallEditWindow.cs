/*
 * Dialog that creates or edits a sorting wall and previews its basket numbering. The argument -1
 * means create; any other value is the id of the wall to edit, whose data is loaded with warehouse
 * and wall number locked. A successful save ends the dialog with 1, which the wall list window
 * checks before refreshing.
 */
using CommonUtil;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {
    [Window(View = "stock/sc/sc_pick_wall_edit.html", Title = "编辑分拣墙", Width = 900, Height = 500, Style = Style.WS_DLGFRAME)]
    public class ScPickWallEditWindow : BaseWindow<int> {
        public ScPickWallEditWindow() { }

        protected override void OnLoad() {
            ShowWindow(1);
            if (args != -1) {
                var wallData = (IDictionary<string, object>)DB.Call("wms.sc.StockoutScPickWall.getWarehouseIdAnWallNo", args);
                var warehouseId = wallData["warehouse_id"];
                // Warehouse and wall number are disabled in edit mode, and save then reads the
                // warehouse back from the field next to rec_id.
                Q("#warehouse_id").SetValue(warehouseId).SetAttr("defval", warehouseId).SetState(Htmlayout.ElementState.STATE_DISABLED);
                Q("#wall_no").SetValue(wallData["wall_no"]).SetState(Htmlayout.ElementState.STATE_DISABLED);
                Q("#row_count").SetValue(wallData["row_count"]);
                Q("#col_count").SetValue(wallData["column_count"]);
                Q("#max_order_count").SetValue(wallData["basket_order_size"]);
                Q("#max_goods_count").SetValue(wallData["basket_goods_size"]);

                
            }
        }

        protected override void OnUnload() {
        }

        [Click("#btn_save_wall")]
        void OnClickSave() {
            try {
                var queryParam = this.ToQueryParam(".flat_bar");
                // The checked basket_no_type radio becomes a bool: a value of 0, or none, gives
                // false, and anything else gives true.
                queryParam["basket_no_type"] = Q("input[name=basket_no_type]:checked").AttrInt("value", 0) == 0 ? false : true;

                if (args == -1) {
                    DB.Call("wms.sc.StockoutScPickWall.create", queryParam);
                } else {
                    queryParam["rec_id"] = args;
                    queryParam["warehouse_id"] = Q("#warehouse_id").GetValue();
                    DB.Call("wms.sc.StockoutScPickWall.update", queryParam);
                }
            } catch (DbException e) {
                ShowException(e);
                return;
            }
            Alert("保存成功！");
            EndDialog(1);
        }

        [Click("#btn_search")]
        private void OnClickPreview() {
            var queryParam = this.ToQueryParam(".flat_bar");
            // Missing fields count as 0 rows, 0 columns and an empty wall number.
            var rowCount = !queryParam.ContainsKey("row_count") ? 0 : queryParam["row_count"].ToInteger();
            var colCount = !queryParam.ContainsKey("col_count") ? 0 : queryParam["col_count"].ToInteger();
            var wallNo = !queryParam.ContainsKey("wall_no") ? string.Empty : queryParam["wall_no"].ToString();

            // Caps the preview at 10 rows by 30 columns; zero or negative counts pass the check
            // but produce no cells.
            if (rowCount > 10 || colCount > 30) {
                throw new AlertException("行数不能大于10，列数不能大于30");
            }

            var basketNoType = Q("input[name=basket_no_type]:checked").AttrInt("value", 0) == 0 ? false : true;

            var html = string.Empty;
            // With basket_no_type false, a cell reads wall number, row, dash, column, e.g. A1-2.
            // When it is true, a cell reads the wall number plus the running index
            // (i-1)*colCount+j, so with 2 columns, row 2 column 1 gives A3.
            for (var i = 1; i <= rowCount; i++) {
                html += "<tr>";
                for (var j = 1; j <= colCount; j++) {
                    if (!basketNoType) {
                        html += "<td>" + wallNo + i + "-" + j + "</td>";
                    } else {
                        html += "<td>" + wallNo + ((i - 1) * colCount + j) + "</td>";
                    }
                   
                }
                html += "</tr>";
            }
            // With no rows, nothing is written, so the previous preview stays on screen.
            if(html != string.Empty){
                Q("#sc_wall_review").SetHtml(html);
            }
            

        }
    }
}
