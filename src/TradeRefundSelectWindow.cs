/*
 * Lets the caller pick one refund record from a searchable paged list and returns it by writing
 * the row's fields into the TradeRefundSelectParams the caller passed in. The caller's Status,
 * StockinStatus and Type filters and the NotAllowWms flag are merged into each search, and
 * PreStockinId turns on the pre-stockin goods filter. Clicking a row binds the bottom tabs with
 * its record id. OK or a double-click copies the row's values, looks up customer details and ends
 * the dialog with 1.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control {
    /// <summary>
    /// Holds both the caller's search restrictions (the arrays that default to null, NotAllowWms,
    /// PreStockinId, LogisticsNo, fuzzy) and, after OK, the chosen row's fields. LogisticsNo does
    /// both jobs: it prefills the filter and is then overwritten.
    /// </summary>
    class TradeRefundSelectParams {
        public int[] Status = null;
        public int[] StockinStatus = null;
        public int[] Type = null;
        public int RefundId;
        public int PreStockinId;
        public string RefundNo;
        public int WarehouseId;
        public int ShopId;
        public string ShopName;
        public int LogisticsId;
        public string LogisticsNo;
        public int CustomerId;
        public string CustomerNo;
        public string CustomerName;
        public decimal ActualRefundAmount;
        public string Remark;
        public int VersionId;
        public bool NotAllowWms = false;

        /// <summary>
        /// When false, CustomerName is fetched through getUnFuzzyInfo instead of being read from
        /// the customer record.
        /// </summary>
        public bool fuzzy = true;
    }

    [Window(View = "aftersales/refund/refund_select.html", Title = "选择退换单", Style = Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 900, Height = 700)]
    class TradeRefundSelectWindow : BaseWindow<TradeRefundSelectParams> {

        /// <summary>
        /// Copied from args in OnLoad. It is sent as pre_stockin_id only when the pre-stockin
        /// filter value is present.
        /// </summary>
        int preStockinId;
        public TradeRefundSelectWindow() {
        }
        protected override void OnLoad() {
            // When the caller fixes the statuses, the status filter's parent element is hidden,
            // because OnClickSearch replaces that value anyway.
            if (args.Status != null) {
                this.QP("status").Parent.SetStyleAttr("display", "none");
            }
            this.BindAttach(new Dictionary<string, string> {
                {"#goods_list","aftersales.refund.Refund.getOrderAdapterNoPage"},
                {"#trade_list","aftersales.refund.Refund.getSalesTradeAdapter" },
                {"#refund_log","aftersales.refund.Refund.getLog"},
                {"#apitrade_detail", "aftersales.refund.Refund.getRawTradeAdapter"}
            });
            Q("#refund_list").Xcall("attach", "aftersales.refund.Refund.query");
            // With a pre-stockin id, the pre-stockin filter is shown and set to 1, so searches
            // include pre_stockin_id by default.
            if (args.PreStockinId > 0) {
                Q("[qp='is_contain_pre_stockin_goods']").SetStyleAttr("display", "block");
                Q("[qp='is_contain_pre_stockin_goods']").SetValue(1);
            }
            if (!string.IsNullOrEmpty(args.LogisticsNo)) {
                Q("[qp='return_logistics_no']").SetValue(args.LogisticsNo);
            }
            preStockinId = args.PreStockinId;
        }

        [ClickTR("#refund_list")]
        void OnClickRefundList() {
            // Reads the checked row rather than an event argument, so the same method can serve
            // the tab-expanded callback.
            Element tr = Q("#refund_list > tr:checked");
            if (tr == null) {
                return;
            }
            this.BindTab("#bottom_tabs", new Action<string, Element, int>(OnBindTab), tr.RecId());
        }
        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs() {
            OnClickRefundList();
        }
        /// <summary>
        /// The apigoods_list tab binds the #apitrade_detail element; each other tab binds the
        /// element that shares its name.
        /// </summary>
        void OnBindTab(string name, Element el, int refundId) {
            switch (name) {
                case "goods_list":
                    el.Q("#goods_list").DbBind("aftersales.refund.Refund.getOrderAdapterNoPage", refundId);
                    break;
                case "apigoods_list":
                    el.Q("#apitrade_detail").DbBind("aftersales.refund.Refund.getRawTradeAdapter", refundId);
                    break;
                case "trade_list":
                    el.Q("#trade_list").DbBind("aftersales.refund.Refund.getSalesTradeAdapter", refundId);
                    break;
                case "refund_log":
                    el.Q("#refund_log").DbBind("aftersales.refund.Refund.getLog", refundId);
                    break;
            }
        }
        [Click("#btn_search")]
        void OnClickSearch() {
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            // Caller-fixed values overwrite what the form supplied, joined with commas; for
            // example {10,20} becomes "10,20". Type is the exception: a type chosen in the form
            // takes precedence.
            if (args.Status != null) {
                queryParams["status"] = string.Join(",", args.Status);
            }
            if (args.StockinStatus != null) {
                queryParams["stockin_status"] = string.Join(",", args.StockinStatus);
            }
            if (args.Type != null&&!queryParams.ContainsKey("type")) {
                queryParams["type"] = string.Join(",", args.Type);
            }
            if (args.NotAllowWms) {
                queryParams["not_allow_wms"] = 1;
            }
            if (queryParams.ContainsKey("fenxiao_nick_name")) {
                // The fenxiao_nick_name value is replaced by the fenxiao_nick_name data held on
                // the input's caption child.
                string fenxiaoName = Q("[qp=fenxiao_nick_name] > caption").GetData("fenxiao_nick_name", string.Empty);
                queryParams["fenxiao_nick_name"] = fenxiaoName;
            }
            if (queryParams.ContainsKey("is_contain_pre_stockin_goods")&&preStockinId>0) {
                queryParams["pre_stockin_id"] = preStockinId;
            }
            Q("#refund_list").DbPageBind("aftersales.refund.Refund.query", queryParams);
        }
        [Click("#btn_ok")]
        [DblClickTR("#refund_list")]
        void OnClickOK() {
            Element tr = Q("#refund_list > tr:checked");
            if (tr == null) {
                Alert("请选择退款单");
                return;
            }
            // The result goes back through args, the same object the caller supplied, before
            // EndDialog(1).
            args.RefundId = tr.RecId();
            args.RefundNo = tr.Field("refund_no").StringValue;
            args.WarehouseId = tr.GetData("return_warehouse_id", 0);
            args.ShopId = tr.GetData("shop_id", 0);
            args.ShopName = tr.Field("shop_name").StringValue;
            args.LogisticsId = tr.GetData("return_logistics_id", 0);
            args.LogisticsNo = tr.GetData("return_logistics_no", string.Empty);
            args.Remark = tr.GetData("remark", string.Empty);
            args.CustomerId = tr.GetData("customer_id", 0);
            if (args.CustomerId >0) {
                Row info = DB.Row("crm.Customer.get", args.CustomerId);
                // Missing customer_no or nickname keys give empty strings.
                args.CustomerNo = info.ContainsKey("customer_no") ? (string)info["customer_no"] : string.Empty;
                if (!args.fuzzy) {
                    args.CustomerName = (string)DB.Call("aftersales.refund.Refund.getUnFuzzyInfo",args.RefundId,"buyer_nick",0,0,string.Empty);
                } else {
                    args.CustomerName = info.ContainsKey("nickname") ? (string)info["nickname"] : string.Empty;
                }
            } else {
                // Without a customer id, both customer fields are reset so that no earlier values
                // remain.
                args.CustomerNo = string.Empty;
                args.CustomerName = string.Empty;
            }
            args.VersionId = tr.GetData("version_id", 0);
            args.ActualRefundAmount = tr.Field("actual_refund_amount").DecimalValue;
            EndDialog(1);
        }
    }
}
