/*
 * Main serial-number list. It searches by the filter bar or by an imported list of serial numbers,
 * shows details of the checked row in bottom tabs, and starts single edit, batch edit, batch
 * unbind and import. Row clicks and tab switches both pass the checked row's record id, warehouse,
 * spec and defect flag to OnBindTab, which loads only the tab named. Edits and unbinds reload the
 * list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using System.Collections;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sn/stock_sn.html", Title = "序列号管理",
        Style = (Style)0x52000000, Width = 700, Height = 350)]
    class StockSnWindow : BaseWindow<object>
    {
        [Bind("#stock_goods_sn_list")]
        private Element stockGoodsSnList;

        /// <summary>
        /// Labels for the custom property, price and count columns, handed to the list when it is
        /// attached.
        /// </summary>
        private Dictionary<string, string> specCustHeaders;
        /// <summary>
        /// Holds the error list opened when a batch unbind has failures.
        /// </summary>
        ErrorListWindow errorWin = null;

        #region 构造函数

        public StockSnWindow()
        {
            
        }

        #endregion

        #region Load

        protected override void OnLoad()
        {
            // Maps each detail list to the query that fills it.
            this.BindAttach(new Dictionary<String, String>
            {
                {"#stock_goods_sn_log_list", "wms.GoodsSN.getLog"},
                {"#stockin_order_list", "wms.GoodsSN.findStockinOrder"},
                {"#stockout_order_list", "wms.GoodsSN.findStockoutOrder"},
                {"#goods_position_stock_list", "wms.StockSpec.detailStockGetPositionAdapter"}
            });

            Q("#warehouse_list > popup").Append(new Element("option", "全部").SetAttr("value", 0));

            //加载自定义属性列
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_GOODS_SN, "prop", "#prop");
            // The price columns take the labels of prop5 and prop6, or empty labels when those are
            // missing.
            specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop5", string.Empty));
            specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop6", string.Empty));

            Dictionary<String, String> custCountCol = ControlUtils.LoadCustomCountName(this);
            Dictionary<String, String> settingCountCol = ControlUtils.GetSettingPropCache(CustomAttrType.USER_DEFINE_STOCK);
            // Count-column labels from the custom names and from the settings cache are merged
            // into the same header map before the list is attached.
            specCustHeaders.Append(custCountCol);
            specCustHeaders.Append(settingCountCol);
            stockGoodsSnList.Xcall("attach2", "wms.GoodsSN.query", specCustHeaders);

            // The first search runs on load unless sys_not_show_bigdata_onload is true. In that
            // case the list stays empty until Search is pressed.
            if (!DB.Cfg.Get("sys_not_show_bigdata_onload", false))
            {
                OnClickSearch();
            }
        }

        #endregion

        #region 查询按钮

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Filter values come from the inputs in the .flat_bar toolbar, and the list is bound
            // page by page.
            var filter = this.ToQueryParam(".flat_bar");
            
            Q("#stock_goods_sn_list").DbPageBind("wms.GoodsSN.query", filter);
        }

        [MouseClick("#btn_search_by_sns")]
        private void OnClickSearchByTid(Element e)
        {
            //根据序列号查询
            ExcelColumnImportParams args = new ExcelColumnImportParams
            {
                Title = "导入序列号编码",
                ColumnName = "序列号编码",
                MaxCharCount = 39
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args) == IDOK)
            {
                var filter = this.ToQueryParam(".flat_bar");
                // The imported numbers are added on top of the toolbar filters, and no_list_type
                // tells the query that no_list holds serial numbers.
                filter["no_list_type"] = "sn_no";
                filter["no_list"] = args.ColumnData;
                Q("#stock_goods_sn_list").DbPageBind("wms.GoodsSN.query", filter);
            }
        }

        #endregion
        #region 库存序列号事件

        #region OnClickStockGoodsSnList
        [ClickTR("#stock_goods_sn_list>tr")]
        private void OnClickStockGoodsSnList()
        {
            // Nothing happens when no row is checked.
            Element selected = Q("#stock_goods_sn_list>tr:checked");
            if (selected == null)
            {
                return;
            }
            var recId = selected.RecId();
            int warehouseId = selected.GetData("warehouse_id", 0);
            int specId = selected.GetData("spec_id", 0);
            // A defect value above 0 is passed on as true.
            int defect = selected.GetData("defect", 0);
            this.BindTab("#bottom_tabs", OnBindTab, recId, warehouseId, specId, defect > 0);
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Switching tabs loads the newly opened tab for the row that is currently checked.
            OnClickStockGoodsSnList();
        }
        #endregion

        private void OnBindTab(string name, Element el, int recId, int warehouseId, int specId, bool defect)
        {
            // Each tab loads its own list, and a tab name not listed here loads nothing.
            switch (name)
            {
                case "stock_goods_sn_log":
                    el.Q("#stock_goods_sn_log_list").DbBind("wms.GoodsSN.getLog", recId);
                    break;
                case "stockin_order":
                    el.Q("#stockin_order_list").DbBind("wms.GoodsSN.findStockinOrder", recId);
                    break;
                case "stockout_order":
                    el.Q("#stockout_order_list").DbBind("wms.GoodsSN.findStockoutOrder", recId);
                    break;
                case "goods_position_stock":
                    // The position-stock query takes the spec, the warehouse id as a string and
                    // the defect flag, in place of the record id.
                    el.Q("#goods_position_stock_list").DbBind("wms.StockSpec.detailStockGetPositionAdapter", specId, warehouseId.ToString(), defect);
                    break;
            }
        }  

        #endregion

        #region 编辑序列号

        /// <summary>
        /// Opens the single edit dialog for the checked row in non-batch mode, passing its status
        /// so the dialog can lock the serial number. The list is reloaded on IDOK.
        /// </summary>
        private void OnClickEditSn()
        {
            Element selected = Q("#stock_goods_sn_list >tr:checked");
            if (selected == null)
            {
                Alert("请选择要修改的序列号编码！", false, "仓储管理系统");
                return;
            }
            int recId = selected.RecId();
            int status = selected.GetData("status", 0);
            var args = new Dictionary<string, object>
            {
                { "recId", recId },
                { "status", status },
                { "isBatch", false },
            };
            if (DoModal<StockSnEditWindow, Dictionary<string, object>>(null, args) == IDOK)
            {   
                Q("#stock_goods_sn_list").DbRefresh();
            }
        }

        #endregion

        #region 批量编辑序列号

        [Command("#btn_edit_sncode")]
        [Click("#btn_edit_sncode")]
        private void OnClickBatchEditSn()
        {
            // Ids of the selected rows; an empty list stops with a message.
            List<long> recIds = stockGoodsSnList.SelectedLongRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择要修改的序列号", false, "仓储管理系统");
                return;
            }
            if (recIds.Count > 0 &&
                !Confirm("确定修改选中序列号的属性吗？", "仓储管理系统"))
            {
                return;
            }
            var args = new Dictionary<string, object>
            {
                { "recIds", recIds },
            };
            // The batch editor receives only the ids and loads the rows itself. The list is
            // refreshed only when the editor closes with IDOK.
            if (DoModal<StockSnBatchEditWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                Q("#stock_goods_sn_list").DbRefresh();
            }
        }

        #endregion

        #region 批量解绑序列号

        [Command("#btn_unbind")]
        [Click("#btn_unbind")]
        private void OnClickBatchUnbind()
        {
            //判断是否选中记录
            List<long> recIds = stockGoodsSnList.SelectedLongRowsId(false);
            if (recIds.Count == 0)
            {
                Alert("请选择要解绑的序列号", false, "仓储管理系统");
                return;
            }
            if (recIds.Count > 0 &&
                !Confirm("确定解绑选中的序列号吗？", "仓储管理系统"))
            {
                return;
            }
            
            // The server returns the rows it could not unbind, so an empty list means every
            // selected record was unbound.
            IList errorData = (IList)DB.Call("wms.GoodsSN.snUnbind", recIds);

            //解绑失败的序列号列表
            if (errorData.Count == 0)
            {
                Alert("解绑成功！", false, "仓储管理系统");
            }
            else
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "解绑失败原因列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no","序列号"},
                        {"error", "失败原因"},
                    },
                    Rows = errorData,
                });
            }
            // The list is refreshed whether or not any row failed.
            stockGoodsSnList.DbRefresh();
        }

        #endregion
        #region 通用导入
        [Click("[import_code='stock_sn_value_import'] button")]
        private void OnImportNew(Element e)
        {
            // Runs the import bound to the element with import_code stock_sn_value_import. The
            // handler responds to any button inside that element.
            Q("[import_code='stock_sn_value_import']").Import();
        }

        #endregion

    }
}
