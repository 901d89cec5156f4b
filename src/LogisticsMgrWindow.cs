/*
 * Searches logistics records page by page and shows their totals, and switches between normal
 * records and deleted records. The isDelete field drives every mode change. It decides which
 * filters a search sends and whether the totals link appears. Each search stores its filters in
 * queryParams. The totals link later runs its sum query with those same filters. An import search
 * does not update queryParams, so it hides that link. The recalculate button sends its own filters
 * plus a discount rate.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;


namespace LorreZo.Control
{
    [Window(View = "finance/settle/logistics_mgr.html", Title = "物流单管理", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 540, Height = 320)]
    class LogisticsMgrWindow : BaseWindow<Object>
    {
        /// <summary>
        /// The filters of the last filter-bar search, kept so OnClickTotal sums the same rows the
        /// grid shows.
        /// </summary>
        Dictionary<String, Object> queryParams;
        /// <summary>
        /// 0 lists normal logistics records and 1 lists deleted ones. Each search sends it as
        /// is_delete.
        /// </summary>
        int isDelete = 0;

        override protected void OnLoad()
        {
            // The switch back to normal records starts hidden, because the window opens in normal
            // mode.
            Q("#btn_logistics").SetAttr("style", "display:none");

            DateTime now = Session.Now;
            String end = now.ToString("yyyy-MM-dd");
            // Both date fields start at today's date. The defval attribute holds the same value.
            Q("#start_date").SetValue(end, true).SetAttr("defval", end);
            String start = now.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(start, true).SetAttr("defval", start);
            // Attaches the grid to the query without binding any rows, so the list stays empty
            // until the first search.
            Q("#logistics_list").Xcall("attach", "finance.settle.Logistics.queryLogistics");
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            // is_delete goes into the saved queryParams too, so later totals use the same mode.
            queryParams.Add("is_delete", this.isDelete);

            // Deleted records are searched without date, created-date or status filters, because
            // those filter rows are hidden in that mode.
            if (this.isDelete == 1)
            {
                queryParams.Remove("start_date");
                queryParams.Remove("end_date");
                queryParams.Remove("created_start_date");
                queryParams.Remove("created_end_date");
                queryParams.Remove("status");
            }
            else
            {
                // A date of "0000-00-00" stands for an empty field. Removing the key drops that
                // filter instead of sending that value.
                if (queryParams["start_date"].Equals("0000-00-00")) { queryParams.Remove("start_date"); }
                if (queryParams["end_date"].Equals("0000-00-00")) { queryParams.Remove("end_date"); }
                if (queryParams["created_start_date"].Equals("0000-00-00")) { queryParams.Remove("created_start_date"); }
                if (queryParams["created_end_date"].Equals("0000-00-00")) { queryParams.Remove("created_end_date"); }
            }
           

            Q("#logistics_list").DbPageBind("finance.settle.Logistics.queryLogistics", queryParams);
            // Clears any totals left from the previous search. They belong to other filters.
            RefTotal();
        }

        [MouseClick("#btn_search_by_tid,#btn_search_by_logistics,#btn_search_by_tradenos,#btn_search_by_stockout_nos")]
        private void OnClickSearchByTid(Element e)
        {
            String id = e.Attr("id");
            int importType = 0;
            // Maps the clicked button to a number type: 1 original ids, 2 logistics numbers, 3
            // order numbers, 4 stock-out numbers. Any other id keeps 0.
            if (id == "btn_search_by_tid") { importType = 1; }        //通过原始单号查询
            else if (id == "btn_search_by_logistics") { importType = 2; }   //通过物流单号查询
            else if (id == "btn_search_by_tradenos") { importType = 3; } //通过订单编号查询
            else if (id == "btn_search_by_stockout_nos") { importType = 4; } //通过出库单号查询

            ExcelColumnImportParams importPostagetParams = new ExcelColumnImportParams()
            {
                Title = importType == 1 ? "导入原始单号" : (importType == 2 ? "导入物流单号" : importType == 3 ? "导入订单编号" : "导入出库单号"),
                ColumnName = importType == 1 ? "原始单号" : (importType == 2 ? "物流单号" : importType == 3 ? "订单编号" : "出库单号"),
                MaxCharCount = 39
            };
            // The modal fills ColumnData on the shared params object. Nothing is searched unless
            // the user confirms with OK.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, importPostagetParams) == IDOK)
            {
                // An import search sends only the mode, the number type and the imported list. It
                // sends no filter-bar values.
                Dictionary<String, Object> qps = new Dictionary<String, Object>();
                qps.Add("is_delete", this.isDelete);
                qps.Add("import_no_type", importType);
                qps.Add("tid_logistics_List", importPostagetParams.ColumnData);
                BindTradeQuery(qps);
            }
        }

        private void BindTradeQuery(Dictionary<String, Object> qps)
        {
            Q("#logistics_list").DbPageBind("finance.settle.Logistics.queryLogistics", qps);
            RefTotal();
            // RefTotal would show the totals link. It is hidden here because the link sums
            // queryParams, and those still hold the last filter-bar search, not this import.
            Q("#total_click").SetStyleAttr("display", "none");
        }

        [MouseUp("#total_click")]
        void OnClickTotal()
        {
            // In deleted mode the totals area stays hidden. The zero check below still runs.
            if (this.isDelete == 0)
            {
                Q("#total_click").SetStyleAttr("display", "none");
                Q("#total_info").SetStyleAttr("display", "inline");
            }
            // An empty result set gets zero amounts without calling the database.
            if (Q("#total_count").IntegerValue == 0)
            {
                Q("#total_import_postage").SetValue(ModelUtils.ToAmount(0));
                Q("#total_postage").SetValue(ModelUtils.ToAmount(0));
                Q("#total_postage_diff").SetValue(ModelUtils.ToAmount(0));
                Q("#total_import_weight").SetValue(ModelUtils.ToAmount(0));
                Q("#total_weight").SetValue(ModelUtils.ToAmount(0));
                Q("#total_weight_diff").SetValue(ModelUtils.ToAmount(0));
                return;
            }

            // Sums with the filters saved by the last OnClickSearch, so the totals match that
            // search. They do not follow the current contents of the filter bar.
            IDictionary<String, Object> row = (IDictionary<String, Object>)DB.Call("finance.settle.Logistics.queryTotalLogistics", queryParams);
            Q("#total_import_postage").SetValue(ModelUtils.ToAmount(row["total_import_postage"]));
            Q("#total_postage").SetValue(ModelUtils.ToAmount(row["total_postage"]));
            Q("#total_postage_diff").SetValue(ModelUtils.ToAmount(row["total_postage_diff"]));
            Q("#total_import_weight").SetValue(ModelUtils.ToAmount(row["total_import_weight"]));
            Q("#total_weight").SetValue(ModelUtils.ToAmount(row["total_weight"]));
            Q("#total_weight_diff").SetValue(ModelUtils.ToAmount(row["total_weight_diff"]));

        }
        /// <summary>
        /// Resets the totals area after each new search. It blanks the six sums and hides the old
        /// figures. In normal mode it shows the link again, so the user can ask for totals of the
        /// new rows.
        /// </summary>
        private void RefTotal()
        {
            if (this.isDelete == 0)
            {
                Q("#total_click").SetStyleAttr("display", "inline");
            }
            Q("#total_info").SetStyleAttr("display", "none");
            Q("#total_import_postage").SetValue(String.Empty);
            Q("#total_postage").SetValue(String.Empty);
            Q("#total_postage_diff").SetValue(String.Empty);
            Q("#total_import_weight").SetValue(String.Empty);
            Q("#total_weight").SetValue(String.Empty);
            Q("#total_weight_diff").SetValue(String.Empty);
        }

        [Click("#btn_reset")]
        private void OnClickResetPostFee()
        {
            // The discount defaults to 1, which keeps the price from the fee rules unchanged.
            DecimalInput inputQp = new DecimalInput() { Title = "设置物流资费折扣：", Value = 1 };
            RemarkInput remark = new RemarkInput() { Title = "注意：", Value = "按照物流资费策略计算后，会乘以所设折扣得出最终物流资费", Color = "red" };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { inputQp, remark }, "重算快递运费") != IDOK) return;
            // After OK, Value holds the rate the user typed. Cancelling returns before this line.
            decimal post_fee_rate = inputQp.Value;
            // Its own raw filters, including any "0000-00-00" dates and no is_delete key; the
            // last search's queryParams, which the total link reads, stay as they were.
            Dictionary<String, Object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            // Example: a fee of 10.00 from the rules with a rate of 0.9 gives a final fee of 9.00,
            // by the rule the dialog's note states.
            queryParams["post_fee_rate"] = post_fee_rate;
            // The call only submits a task. The alert says the result comes later, so the grid is
            // not reloaded here.
            DB.Call("finance.settle.Logistics.recalPostFee", queryParams);
            Alert("重算任务已提交，请稍后", false);
        }

        [Click("#btn_delete_logistics")]
        private void OnClickDeleteLogistics()
        {
            // Enters deleted mode. It hides the totals link, delete and recalculate buttons, shows
            // the switch back, and hides the filter rows that search drops in this mode.
            this.isDelete = 1;
            Q("#total_click").SetStyleAttr("display", "none");
            Q("#btn_delete_logistics").SetAttr("style", "display:none");
            Q("#btn_reset").SetAttr("style", "display:none");
            Q("#btn_logistics").RemoveAttr("style");

            Q("[id=status]").SetAttr("style", "display:none");
            Q("[id=date]").SetAttr("style", "display:none");
            Q("[id=created_date]").SetAttr("style", "display:none");
            // Searches again right away, so the grid never shows rows from the other mode.
            OnClickSearch();
        }

        [Click("#btn_logistics")]
        private void OnClickLogistics()
        {
            // Returns to normal mode. It restores the buttons and filter rows that
            // OnClickDeleteLogistics hid, then searches again.
            this.isDelete = 0;

            Q("#btn_logistics").SetAttr("style", "display:none");
            Q("#btn_delete_logistics").RemoveAttr("style");
            Q("#btn_reset").RemoveAttr("style");

            Q("[id=status]").RemoveAttr("style");
            Q("[id=date]").RemoveAttr("style");
            Q("[id=created_date]").RemoveAttr("style");
            OnClickSearch();
        }
    }
}
