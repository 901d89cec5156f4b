/*
 * Lets a caller choose one or more pre-stock-in orders. PreStockinSelectParams brings the refund
 * id and logistics number in and carries the chosen ids back out. OnLoad pre-fills the search bar
 * from those arguments and runs the first search. Every search goes through getQueryParams, which
 * adds refund_id and trims the logistics number with the configured keywords. Clicking a row shows
 * its detail lines, and confirming stores the selected ids and ends the dialog with 1.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using System;
using LorreZo.Model;

namespace LorreZo.Control
{
    class PreStockinSelectParams
    {
        /// <summary>
        /// 预入库单Id
        /// </summary>
        public List<int> PreStockinIdList;

        /// <summary>
        /// 退换单ID
        /// </summary>
        public int RefundId;

        /// <summary>
        /// 退换单物流单号
        /// </summary>
        public string RefundLogisticsNo = string.Empty;
    }

    [Window(Title = "预入库单选择", View = "stock/stock_in/pre_stockin/stockin_pre_select.html", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 640)]
    class PreStockinSelectWindow : BaseWindow<PreStockinSelectParams>
    {
        private string[] keyWordList;
        /// <summary>
        /// Copied from args in OnSearchFillParams. A value of 0 or less adds no refund_id filter.
        /// </summary>
        private int refundId;
        public PreStockinSelectWindow()
        {

        }

        protected override void OnLoad()
        {
            Q("#stockin_order_detail_list").Xcall("attach", "wms.stockin.Base.getDetail");

            //获取配置的关键字
            string keyword = DB.Cfg.Get("smart_stockin_filter_logistics_keywords");
            if (!string.IsNullOrEmpty(keyword))
            {
                keyWordList = keyword.Split(',');
            }
            // The fields must be filled before the first search so that refundId and the logistics
            // number are already part of its query.
            OnSearchFillParams();
            OnClickSearch();
        }

        protected override void OnUnload()
        {
            
        }

        /// <summary>
        /// 搜索
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> dictionary = getQueryParams();
            Q("#stockin_order_list").DbPageBind("wms.stockin.PreStockin.query", dictionary);
        }

        /// <summary>
        /// 按物流单搜
        /// </summary>
        /// <param name="e"></param>
        [MouseClick("#btn_search_by_logistics")]
        void OnClickSearchByLogistics(Element e)
        {
            ExcelColumnImportParams param = new ExcelColumnImportParams
            {
                Title = "导入物流单号",
                ColumnName = "物流单号",
                MaxRowCount = 500
            };

            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                Dictionary<string, object> filter = getQueryParams();
                // Unlike the query window, the imported numbers are combined with the current
                // search bar filter.
                Q("#stockin_order_list").DbPageBind("wms.stockin.PreStockin.query", filter, param.ColumnData);
            }
        }

        private Dictionary<string, object> getQueryParams()
        {
            Dictionary<string, object> dictionary = this.ToQueryParam(".flat_bar", "[qp]");
            if (refundId > 0)
            {
                dictionary["refund_id"] = refundId;
            }
            // Same trimming as the query window: it is applied only when a logistics number was
            // entered and keywords are configured.
            if (dictionary.ContainsKey("logistics_no") && keyWordList != null)
            {
                string logisticsNo = dictionary["logistics_no"].ToString();
                dictionary["logistics_no"] = RefundUtils.subStrByKey(logisticsNo, keyWordList);
            }
            return dictionary;
        }

        private void OnSearchFillParams()
        {
            Q("[qp='is_contain_refund_goods']").SetValue(1);//只查询没有关联售后的
            if (!string.IsNullOrEmpty(args.RefundLogisticsNo))
            {
                Q("[qp='logistics_no']").SetValue(args.RefundLogisticsNo);
            }
            refundId = args.RefundId;
        }

        [ClickTR("#stockin_order_list")]
        private void OnClickOrderList()
        {
            Element el = Q("#stockin_order_list>tr:checked");
            if (el == null) return;
            Q("#stockin_order_detail_list").DbBind("wms.stockin.Base.getDetail", el.RecId());
        }

        [Click("#btn_ok")]
        [DblClickTR("#stockin_order_list>tr:not(.header)")]
        private void OnClickConfirm()
        {
            List<int> ids = Q("#stockin_order_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("选择预入库单");
                return;
            }
            // The chosen ids go back to the caller through args, which is read after EndDialog(1).
            args.PreStockinIdList = ids;

            EndDialog(1);
        }
    }
}
