/*
 * Defines the open parameters and the window for browsing platform exchange orders.
 * RawExchangeWindow binds #exchange_list through aftersales.refund.RawExchange.query, using record
 * ids passed in by the opener, the filter bar, or a column of imported tids. Clicking a row
 * rebinds the bottom tabs with related refunds, trades and extended order lines, keyed by platform
 * id, tid and oid. Menu commands submit or mark the selected exchanges as handled, and submit
 * errors appear in an error list window that is closed when this window unloads. In exception mode
 * the filter is fixed to process status 30.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Arguments from the opener: a flag for exception-exchange mode, and record ids to show
    /// directly instead of running the filter search.
    /// </summary>
    class RawExchangeParams
    {
        public bool queryExceptionExchange;
        public int[] selectData;
    }

    [Window(View = "aftersales/refund/raw_exchange.html", Title = "平台换货单",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 960,
        Height = 640)]
    class RawExchangeWindow : BaseWindow<RawExchangeParams>
    {
        /// <summary>
        /// Error window from the last submit, kept so that OnUnload can close it with result 1.
        /// </summary>
        ErrorListWindow errorWin;
        /// <summary>
        /// Read from batch_search_use_page_param; when true, tid imports also send the current
        /// filter values.
        /// </summary>
        private bool usePageParam;

        protected override void OnLoad()
        {
            // Registers the query behind each bottom-tab list by element id; OnBindTab later binds
            // these lists with arguments taken from the selected row.
            this.BindAttach(new Dictionary<string, string>
            {
                {"#sales_refund_list", "aftersales.refund.RawRefund.getRefundListByOid"},
                {"#sales_trade_list", "sales.RawTrade.queryTradeByTid"},
                {"#fx_detail_list", "sales.RawTrade.getRawTradeOrderExtendByPlaformAndOid"}
            });
            // In exception mode the process status filter is hidden, because getQueryParam fixes
            // it to 30. Otherwise the set-handled menu item is hidden.
            if (args != null && args.queryExceptionExchange)
            {
                this.QP("process_status").Parent.SetStyleAttr("display", "none");
            }
            else
            {
                Q("#mnu_set_handled").SetStyleAttr("display", "none");
            }
            //获取配置参数 batch_search_use_page_param 参数传递过去
            usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
            // Record ids passed by the opener take priority, so the normal filter search runs only
            // when there are none.
            if (!searchFromWeb()) OnClickSearch();
        }

        protected override void OnUnload()
        {
            errorWin?.EndDialog(1);
        }

        /// <summary>
        /// Returns true after binding the list to the passed rec_id array. Returns false when args
        /// is null or the array is null or empty.
        /// </summary>
        public bool searchFromWeb()
        {
            if (args != null && args.selectData != null && args.selectData.Length > 0)
            {
                var param = new Dictionary<string, object>();
                param["rec_id"] = args.selectData;
                Q("#exchange_list").DbPageBind("aftersales.refund.RawExchange.query", param, null);
                return true;
            }
            return false;
        }

        [MouseClick("#btn_search_by_tid")]
        void OnClickBatchSearch(Element e)
        {
            // The tid button gets import type 1 and a limit of 20000 rows; any other id would keep
            // type 0 and a limit of 2000.
            var searchType = e.Attr("id");
            var maxCount = 2000;
            var type = 0;
            if (searchType == "btn_search_by_tid")
            {
                type = 1;
                maxCount = 20000;
            }
            var param = new ExcelColumnImportParams
            {Title = "导入原始单号", ColumnName = "原始单号", MaxCharCount = 39, MaxRowCount = maxCount};
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                // The imported tids go in as the third bind argument. Filter values are added only
                // when usePageParam is set, and import_no_type carries the type chosen above.
                var p = usePageParam ? this.getQueryParam()  : new Dictionary<string, object>();
                p.Add("import_no_type", type);
                Q("#exchange_list").DbPageBind("aftersales.refund.RawExchange.query", p, param.ColumnData);
            }
        }


        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.getQueryParam();
            Q("#exchange_list").DbPageBind("aftersales.refund.RawExchange.query", param, null);
        }

        /// <summary>
        /// Builds the filter from the [qp] inputs. In exception mode it sets process_status to 30,
        /// overriding whatever the hidden filter held.
        /// </summary>
        private Dictionary<string, object> getQueryParam()
        {
            var param = this.ToQueryParam();

            if (args != null && args.queryExceptionExchange)
            {
                param["process_status"] = 30;
            }
            return param;
        }


        [Command("#mnu_deliver")]
        void OnClickDeliver()
        {
            var selIds = Q("#exchange_list").SelectedLongRowsId();
            if (selIds.Count == 0)
            {
                Alert("请选择换货单");
                return;
            }
            // Any rows returned are shown as errors under the order_no and error columns; the list
            // is refreshed whether or not errors came back.
            var result = (IList) DB.Call("aftersales.refund.RawExchange.deliverSome", new object[] {selIds});
            if (result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "递交原始换货单错误",
                    Head = new TupleList {{"order_no", "换货单号"}, {"error", "错误信息"}},
                    Rows = result
                });
            }
            Q("#exchange_list").DbRefresh();
        }

        [Command("#mnu_set_handled")]
        void OnClickConfirm()
        {
            var selIds = Q("#exchange_list").SelectedRowsId();
            if (selIds.Count == 0)
            {
                Alert("请选择换货单");
                return;
            }
            // The user must confirm first, because the prompt warns that handled exchanges cannot
            // be submitted again.
            if (!Confirm("标记已处理后将无法再次递交，是否继续？")) return;
            DB.Call("aftersales.refund.RawExchange.setHandled", new object[] {selIds});
            Q("#exchange_list").DbRefresh();
        }

        /// <summary>
        /// Runs on a click on a data row and when the bottom tabs expand. It reads the selected
        /// row's rec id, platform_id (default 0), tid and oid for the tabs.
        /// </summary>
        [Expanded("#bottom_tabs")]
        [ClickTR("#exchange_list>tr:not(.header)")]
        void OnClickExchangeList()
        {
            var sel = Q("#exchange_list").SelectedRow();
            if (sel == null) return;
            var recId = sel.RecId();
            var platformId = sel.GetData("platform_id", 0);
            var tid = sel.Field("tid").StringValue;
            var oid = sel.Field("oid").StringValue;
            this.BindTab("#bottom_tabs", new Action<string, Element, int, int, string, string>(OnBindTab), recId, platformId, tid, oid);
        }

        void OnBindTab(string name, Element el, int recId, int platformId, string tid, string oid)
        {
            // The tab name picks the list. Refunds match on platform, oid and tid, trades on
            // platform and tid, and the fx_detail tab binds fx_detail_list on platform and oid.
            switch (name)
            {
                case "sales_refund_list":
                    el.Q("#sales_refund_list").DbBind("aftersales.refund.RawRefund.getRefundListByOid",
                        new object[] {platformId, oid, tid});
                    break;
                case "sales_trade_list":
                    Q("#sales_trade_list").DbBind("sales.RawTrade.queryTradeByTid", new object[] {platformId, tid});
                    break;
                case "fx_detail":
                    el.Q("#fx_detail_list").DbBind("sales.RawTrade.getRawTradeOrderExtendByPlaformAndOid",
                        new object[] {platformId, oid});
                    break;
            }

        }
    }
}
