/*
 * Shows a paged after-sales return stock-in detail report in one of two modes, filtered either by
 * a date range or by a column of numbers imported from a spreadsheet. The type field holds the
 * mode (1 static, 0 dynamic). OnClickQueryMode sets it and saves it to the local config,
 * OnDisplayStatisticsTime and changeType reflect it in the page, and OnClickSearch uses it to
 * choose the static or the dynamic query. The three import buttons share queryList, which always
 * binds the static query.
 */
using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;
using System;
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{
    /**
	 * 售后退货入库明细账
     */
	[Window(View = "statistic/sta_advance/sellback_order_stockin_detail.html",
        Title = "售后退货入库明细账",
        Style = Style.WS_OVERLAPPED,
        Width = 960,
        Height = 640)]
    class SellBackOrderStockinDetailWindow : BaseWindow<object>
    {
        //1 静态报表,0 动态报表
        private int type = 1;

        public SellBackOrderStockinDetailWindow() { }

        protected override void OnLoad()
        {
            DateTime todate = Session.Now;
            // The default range runs from 00:00:00 thirty-two days before Session.Now to 23:59:59
            // today.
            string fromDate = todate.AddDays(-32).ToString("yyyy-MM-dd") + " 00:00:00";
            string toDate = todate.ToString("yyyy-MM-dd") + " 23:59:59";
            Q("#statistic_from").SetValue(fromDate, true).SetAttr("defval", fromDate, true);
            Q("#statistic_to").SetValue(toDate, true).SetAttr("defval", toDate, true);
            OnDisplayStatisticsTime();
            Q("#sales_refund_order_detail_list").Xcall("attach", "statistic.SellBackOrderStockinDetail.staSellbackOrderStockInDetail");
        }

        [MouseClick("#btn_search_by_tid")]
        void OnClickSearchByTid(Element e)
        {
            var param = new ExcelColumnImportParams
            {
                Title = "导入原始单号",
                ColumnName = "原始单号",
                MaxCharCount = 36,
                MaxRowCount = 20000
            };
            this.queryList(param, 1);
        }
        [MouseClick("#btn_search_by_refund_id")]
        void OnClickSearchByRefundId(Element e)
        {
            var param = new ExcelColumnImportParams
            {
                Title = "导入退换单号",
                ColumnName = "退换单号",
                MaxCharCount = 36,
                MaxRowCount = 20000
            };
            this.queryList(param, 2);
        }
        [MouseClick("#btn_search_by_logistics_no")]
        void OnClickSearchByLogisticsNo(Element e)
        {
            var param = new ExcelColumnImportParams
            {
                Title = "导入物流单号",
                ColumnName = "物流单号",
                MaxCharCount = 40,
                MaxRowCount = 20000
            };
            this.queryList(param, 3);
        }

        /// <summary>
        /// This type parameter is the import kind (1 original order numbers, 2 refund numbers, 3
        /// logistics numbers) and hides the mode field of the same name. Only the two dates from
        /// the page are sent with it and the imported column, and a cancelled dialog runs no query.
        /// </summary>
        void queryList(ExcelColumnImportParams arg, int type)
        {
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, arg) == IDOK)
            {
                var queryParam = new Dictionary<string, object>();
                queryParam["statistic_from"] = Q("#statistic_from").GetValue();
                queryParam["statistic_to"] = Q("#statistic_to").GetValue();
                Q("#sales_refund_order_detail_list").DbPageBind("statistic.SellBackOrderStockinDetail.staSellbackOrderStockInDetail", queryParam, type, arg.ColumnData);
            }
        }


        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var queryParams = this.ToQueryParam(".flat_bar");
            //动态报表查询
            if (this.type == 0)
            {
                Q("#sales_refund_order_detail_list").DbPageBind("statistic.SellBackOrderStockinDetail.dynSellbackOrderStockInDetail", queryParams);
            }
            else
            {
                Q("#sales_refund_order_detail_list").DbPageBind("statistic.SellBackOrderStockinDetail.staSellbackOrderStockInDetail", queryParams);
            }
            // Each search resets the statistic_time header cell to an icon plus label and gives it
            // a tooltip.
            string toottpText = @"正常退货入库单据的入库审核时间或预入库单关联的时间";
            var el = Q("#sales_refund_order_detail_list> tr[class='header'] > td[hf='statistic_time']");
            el.SetAttr("title", toottpText);
            el.SetHtml("<img src=\"/theme/question_mask.png\" style=\"width: 1.05em\"/>统计时间");
        }

        [MouseClick("#opt_query_mode>option")]
        void OnClickQueryMode(Element e)
        {
            // The clicked option's mode attribute becomes the new type and is stored under a local
            // config key before the page is updated.
            this.type = e.AttrInt("mode");
            LDB.Cfg["sellback_order_stockin_detail_type"] = type;
            this.OnDisplayStatisticsTime();
        }

        /// <summary>
        /// 展示类型不同的统计时间
        /// </summary>
        private void OnDisplayStatisticsTime()
        {
            // The last-refresh time block is shown only in static mode.
            if (type == 1)
            {
                Q("#last_statistics_time").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#last_statistics_time").SetStyleAttr("display", "none");
            }
            changeType();
            // The refresh time is read from the shared config as a timestamp, defaulting to 0 when
            // unset, then converted with ModelUtils.FromZalnozaTimestamp and written to the page
            // in both modes.
            DateTime date = ModelUtils.FromZalnozaTimestamp(DB.Cfg.Get("refresh_sell_back_stockin_datetime", 0));
            Q("#span_time").SetValue(date.ToString("yyyy-MM-dd HH:mm:ss"));
        }
        private void changeType()
        {
            var btn = Q("#btn_query_type");
            switch (type)
            {
                case 1:
                    btn.SetText("静态报表");
                    // The body's mode attribute mirrors type as text, with 1 for static and 0 for
                    // every other value.
                    Q("body").SetAttr("mode", "1");
                    break;
                default:
                    btn.SetText("动态报表");
                    Q("body").SetAttr("mode", "0");
                    break;
            }
        }
    }
}
