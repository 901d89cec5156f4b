/*
 * Stock ledger report with a daily (0) or monthly (1) query mode and five groupings. OnLoad sets
 * both dates to today and restores the saved mode, which hides the flag filter and the four
 * monthly-only fields as needed. It then attaches the list to the spec query with the goods
 * custom-property headers, and hides the settle-amount column when running cost is off. A search
 * picks one query by mode and grouping: StockAccountCollect for daily, StockAccountCollectOld for
 * monthly. The stock-change command opens details only for single-item rows.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// WS_THICKFRAME makes this window resizable.
    /// </summary>
    [Window(
            View = "statistic/sta_stock/stock_account.html",
            Title = "库存台账",
            Style = Style.WS_BORDER | Style.WS_THICKFRAME,
            Width = 900,
            Height = 700
        )]
    class StockAccountWindow : BaseWindow<object>
    {
        /// <summary>
        /// Grouping from #zalnoza_type: 0 single item, 1 brand, 2 class, 3 warehouse, 4 goods.
        /// </summary>
        private int statisticType;
        /// <summary>
        /// Query mode: 0 daily, 1 monthly. OnLoad restores it from LDB.Cfg, and OnClickQueryMode
        /// changes and saves it.
        /// </summary>
        private int searchType;
        //att
        Dictionary<string, string> goodsCustHeaders;
        //att
        protected override void OnLoad()
        {       
            // Both ends of the range default to today's date with no time part. The same value is
            // also stored as each input's defval attribute.
            DateTime now = DateTime.Now;
            var from = now.ToString("yyyy-MM-dd");
            var to = now.ToString("yyyy-MM-dd");
            Q("#start_day").SetValue(from, true).SetAttr("defval", from, true);
            Q("#end_day").SetValue(to, true).SetAttr("defval", to, true);
            // The mode survives between openings because OnClickQueryMode writes it back under the
            // same key.
            searchType = LDB.Cfg.Get("stock_account_day_list", 0);//0:每天查询;1:每月查询
            if (searchType == 1)//按月查询时隐藏
            {
                Q("#qp_flag_id").SetAttr("style", "display:none;", true);
            }
            // The button label is copied from the option whose mode matches. For example, mode 1
            // takes the text of option[mode=1].
            Q("#btn_query_type").SetText(Q(string.Format("#opt_query_mode>option[mode={0}]", searchType)).GetText());
            showOrHide();
            //att start
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop");
            // Attaches the list to the spec query along with the custom header map. Rows are bound
            // later, when a search runs.
            Q("#account_list").Xcall("attach2", "statistic.StockAccountCollect.queryForSpec", goodsCustHeaders);
            // When fa_system_running_cost is 0, the header cell for stockin_settle_amount is
            // hidden.
            int systemRunningCost = DB.Cfg.Get("fa_system_running_cost", 0);
            if (systemRunningCost == 0)
            {
                Q("#account_list").ForEach(e =>
                {
                    e.SetStyleAttr("display", "none");
                }, ":root > tr.header>td[hf=stockin_settle_amount] ");
            }
            //att end
        }
        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // The search button and a grouping change run the same query path.
            OnTypeChange();
        }

        [SelectChanged("#zalnoza_type")]
        void OnTypeChange()
        {
            // The field is refreshed on every search. OnCommandStockChange reads the select
            // directly instead of using this field.
            statisticType = Q("#zalnoza_type").Value.ToInteger();
            Dictionary<string, object> QP = this.ToQueryParam(".flat_bar", "[qp]");


            // Any grouping other than single item (0) needs confirmation first. Cancelling returns
            // before any query runs.
            if (statisticType != 0)
            {
                if (!Confirm("统计方式建议按照单品统计，由于数据量过大，其他统计方式可能出现异常"))
                    return;
            }
            using (DB.Protect(true, 180000))
            {
                // Both modes cover the same five groupings, differing only in the query namespace.
                // A grouping outside 0–4 binds nothing.
                if (searchType == 0)
                {//按每天查询
                    switch (statisticType)
                    {
                        // Single item is the only daily grouping that shows the flag filter. Cases
                        // 0 and 4 use DbPageBind2 so the goods custom headers are passed along.
                        case 0:
                            Q("#qp_flag_id").RemoveAttr("style");
                            Q("#account_list").DbPageBind2("statistic.StockAccountCollect.queryForSpec", goodsCustHeaders,QP);
                            break;
                        case 1:
                            Q("#qp_flag_id").SetAttr("style", "display:none;", true);
                            Q("#account_list").DbPageBind("statistic.StockAccountCollect.queryForBrand",QP);
                            break;
                        case 2:
                            Q("#qp_flag_id").SetAttr("style", "display:none;", true);
                            Q("#account_list").DbPageBind("statistic.StockAccountCollect.queryForClass" ,QP);
                            break;
                        case 3:
                            Q("#qp_flag_id").SetAttr("style", "display:none;", true);
                            Q("#account_list").DbPageBind("statistic.StockAccountCollect.queryForWarehouse",QP);
                            break;
                        case 4:
                            Q("#qp_flag_id").SetAttr("style", "display:none;", true);
                            Q("#account_list").DbPageBind2("statistic.StockAccountCollect.queryForGoods", goodsCustHeaders, QP);
                            break;
                    }
                }
                else
                {//按每月查询
                    // The monthly branch leaves #qp_flag_id alone because monthly mode already hid
                    // it.
                    switch (statisticType)
                    {
                        case 0:
                            Q("#account_list").DbPageBind2("statistic.StockAccountCollectOld.queryForSpec", goodsCustHeaders,QP);
                            break;
                        case 1:
                            Q("#account_list").DbPageBind("statistic.StockAccountCollectOld.queryForBrand",QP);
                            break;
                        case 2:
                            Q("#account_list").DbPageBind("statistic.StockAccountCollectOld.queryForClass" ,QP);
                            break;
                        case 3:
                            Q("#account_list").DbPageBind("statistic.StockAccountCollectOld.queryForWarehouse",QP);
                            break;
                        case 4:
                            Q("#account_list").DbPageBind2("statistic.StockAccountCollectOld.queryForGoods", goodsCustHeaders,QP);
                            break;
                    }
                }
            }
        }
        [MouseClick("#opt_query_mode>option")]
        void OnClickQueryMode(Element e)
        {
            // The mode comes from the clicked option's mode attribute. The flag filter is visible
            // only in daily mode.
            searchType = e.AttrInt("mode");
            if (searchType == 1)
            {
                Q("#qp_flag_id").SetAttr("style", "display:none;", true);//去掉前面的按钮
            }
            else
            {
                Q("#qp_flag_id").RemoveAttr("style");
            }
            // Saved so the next opening of the window starts in the same mode.
            LDB.Cfg["stock_account_day_list"] = searchType;
            Q("#btn_query_type").SetText(e.GetText());
            showOrHide();
        }

        /// <summary>
        /// Shows average stock, turnover, begin stock and end stock only in monthly mode. Daily
        /// mode (0) hides all four.
        /// </summary>
        private void showOrHide()
        {
           if(searchType==0)
            {
                Q("#average_stock").SetStyleAttr("display", "none");
                Q("#stock_turnover").SetStyleAttr("display", "none");
                Q("#begin_stock").SetStyleAttr("display", "none");
                Q("#end_stock").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#average_stock").SetStyleAttr("display", "block");
                Q("#stock_turnover").SetStyleAttr("display", "block");
                Q("#begin_stock").SetStyleAttr("display", "block");
                Q("#end_stock").SetStyleAttr("display", "block");
            }
        }
        [Command("#mnu_stock_change")]
        private void OnCommandStockChange()
        {
            var rec = Q("#account_list > tr:checked");
            // A local variable shadows the field. It reads the select as it is now, so the check
            // follows the current choice even if no search has run since.
            var statisticType = Q("#zalnoza_type").IntegerValue;
            if (statisticType != 0)
            {
                Alert("只有在按单品统计时才可查看明细");
                return;
            }
            // The grouping check comes first, so its alert appears even when no row is checked.
            // With single item and no row, nothing happens.
            if (rec == null)
                return;
            // Spec, defect flag and warehouse come from the row's data, defaulting to 0, false and
            // 0. The dates come from the current range inputs.
            var r = new StockChangeParams
            {
                SpecId = rec.GetData("spec_id",0),
                Defect = rec.GetData("defect", false),
                WarehouseId = rec.GetData("warehouse_id",0),
                startDay = Q("#start_day").DateValue.Value,
                endDay = Q("#end_day").DateValue.Value
            };
            DoModal<StockChangeWindow, StockChangeParams>(null, r);
        }
    }

}
