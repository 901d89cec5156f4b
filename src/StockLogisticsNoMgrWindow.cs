/*
 * Manages e-bill logistics numbers: a paged search over a filter bar, a search by an imported list
 * of numbers, and recover and void commands on the selected rows. Recover and void both send the
 * selected record ids, and the returned list of failures, when not empty, opens an error list
 * window. Both then re-query only the selected rows in place. The last error window opened is kept
 * so it can be closed when this window unloads.
 */
using Htmlayout;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;
using static LorreZo.Model.DB;

namespace LorreZo.Control
{
    /// <summary>
    /// 电子面单号管理
    /// </summary>
    [Window(Title = "电子面单号管理", View = "stock/stock_syn_record/stock_logistics_no_mgr.html", Width = 900, Height = 700,
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    class StockLogisticsNoMgrWindow : BaseWindow<object>
    {
        /// <summary>
        /// Only the most recently opened error window is held here; opening another one replaces
        /// the reference.
        /// </summary>
        Window errorWin;
        protected override void OnLoad()
        {
            // 进入界面自动搜索
            this.OnClickSearch();
        }

        /// <summary>
        /// Closes the open error list window along with this one, so it does not outlive its
        /// parent.
        /// </summary>
        protected override void OnUnload()
        {
            if(errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        /// <summary>
        /// 搜索
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#logistics_no_list").DbPageBind("wms.EbillSync.query", param);
        }

        /// <summary>
        /// 回收单号
        /// </summary>
        [Command("#mnu_li_logistics_recyle")]
        void OnCmdLogisticsNoRecyle()
        {
            List<int> ids = Q("#logistics_no_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要回收的单号");
                return;
            }
            // The call's result is treated as a list of failed rows; each failure row supplies
            // `order_no` and error columns for the error list.
            IList failedList = (IList)DB.Call("wms.EbillSync.recoverBill", ids);
            if (failedList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "单号回收失败",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList
                    {
                        {Fields.ORDER_NO, "物流单号"},
                        {"error","错误原因"}
                    },
                    Rows = failedList
                });
            }

            // Successes and failures alike are rebound from a batch query of the selected ids, so
            // each row shows its current state.
            RefreshSelectedTrades(ids);
        }

        /// <summary>
        /// 导入物流单号/仓储编号按钮
        /// </summary>
        [MouseClick("#btn_search_by_logistics")]
        void OnClickSearchByTid(Element e)
        {
            // 0:仓储编号，1:物流单号
            int typeIndex = 0;

            string buttonId = e.Attr("id");
            switch (buttonId)
            {
                case "btn_search_by_logistics":
                    typeIndex = 1;
                    break;
            }

            ExcelColumnImportParams param = new ExcelColumnImportParams()
            {
                Title = "导入物流单号",
                ColumnName = "物流单号",
            };
            // Only an OK from the import dialog runs the search. Any entry longer than 40
            // characters aborts it, since that usually means the numbers were not split on the
            // right separator.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                foreach (string one in param.ColumnData)
                {
                    if (one.Length > 40)
                    {
                        Alert("物流单号过长，请检查分隔符是否正确。");
                        return;
                    }
                }

                // Runs the paged query with the number type and the imported numbers, instead of
                // the filter bar's fields.
                Q("#logistics_no_list").DbPageBind("wms.EbillSync.query", new Dictionary<string, object>() { { Fields.IMPORT_NO_TYPE, typeIndex } }, param.ColumnData);
            }
        }

        /// <summary>
        /// 作废
        /// </summary>
        [Command("#mnu_li_logistics_Invalid")]
        void OnCmdSetInvalid()
        {
            List<int> ids = Q("#logistics_no_list").SelectedRowsId();
            if (ids.Count <= 0)
            {
                Alert("请选择要作废的单号");
                return;
            }

            IList failedList = (IList)DB.Call("wms.EbillSync.invalidBill", ids);
            if (failedList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "单号作废错误列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList
                    {
                        {Fields.ORDER_NO, "物流单号"},
                        {"error","错误原因"}
                    },
                    Rows = failedList
                });
            }

            RefreshSelectedTrades(ids);
        }

        /// <summary>
        /// Re-queries only the given ids and rebinds those rows by `rec_id`.
        /// </summary>
        private void RefreshSelectedTrades(List<int> ids)
        {
            this.RebindSelected("#logistics_no_list", "wms.EbillSync.batchQuery", Fields.REC_ID, ids, "wms.EbillSync.query");
        }
    }
}
