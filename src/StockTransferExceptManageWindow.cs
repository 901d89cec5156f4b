/*
 * Two windows for transfer exceptions: a statistics list filtered from its toolbar, and a detail
 * dialog for one transfer. The statistics window defaults both date inputs to today and searches
 * at once. Double-clicking a row opens the detail window with the row's transfer_id as its int
 * argument. The detail window uses that id to bind the transfer header and its paged detail lines.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Control;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 查看调拨单明细的窗口
    /// </summary>
    [WindowAttribute(Title = "调拨单明细", View = "stock/stock_transfer/stock_transfer_except_detail.html", Style = Style.WS_OVERLAPPED, Width = 1000, Height = 600)]
    class StockTransferExceptDetailWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            //调拨单信息
            Q("#transfer_info").Bind("wms.stocktransfer.Manage.getTransferInfo", args);
            //单据明细
            Q("#transfer_detail_list").DbPageBind("wms.stocktransfer.Manage.getDetail", args);
        }
    }

    [WindowAttribute(View = "stock/stock_transfer/stock_transfer_except_statistics.html", Title = "调拨异常统计", Style = Style.WS_OVERLAPPED, Width = 1060, Height = 670)]
    class StockTransferExceptStatisticsWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            //设置当天日期作为单据时间的默认选项
            string dateString = Session.Now.ToString("yyyy-MM-dd");
            // Value and defval both receive today's date in yyyy-MM-dd form, so the first search
            // runs with from and to equal.
            Q("#transfer_from").SetValue(dateString, true).SetAttr("defval", dateString, true);
            Q("#transfer_to").SetValue(dateString, true).SetAttr("defval", dateString, true);
            OnClickSearch();
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#transfer_count_list").DbPageBind("wms.stocktransfer.Manage.statisticsExcept", param);
        }

        /// <summary>
        /// 双击调拨单列表的行以显示明细
        /// </summary>
        [DblClickTR("#transfer_count_list")]
        void OnDbTransferList()
        {
            Element selected = Q("#transfer_count_list > tr:checked");
            // The id comes from the row's transfer_id data value; a row without one yields 0, and
            // the detail window binds with that 0.
            int selectedId = selected.GetData("transfer_id", 0);
            this.DoModal<StockTransferExceptDetailWindow, int>(null, selectedId);
        }

        /// <summary>
        /// 刷新选中项
        /// </summary>
        private void RefreshSelectedStockTransferExceptStatistics(bool force = true)
        {
            // Re-queries only the selected rows by rec_id through curSelectOnStatistics, passing
            // the list's own statisticsExcept query and the force flag along.
            List<int> ids = Q("#transfer_count_list").SelectedRowsId(false);
            //更新指定行
            this.RebindSelected("#transfer_count_list", "wms.stocktransfer.Manage.curSelectOnStatistics", "rec_id", ids,
                "wms.stocktransfer.Manage.statisticsExcept", force);
        }
        
    }

}
