/*
 * Shows archived orders in a list and fills a detail pane for the clicked row. It also loads
 * tabbed side data for that row, such as goods, raw trades, refunds, remarks, notes, tasks and
 * logs. Setup runs in a timer callback that attaches the tab queries, sets a default date range,
 * then either searches or only attaches the list query. A row click stores tradeId, which drives
 * both tab binding and the reveal of masked buyer and receiver values through GetTradePlain. Batch
 * import search and un-archiving of selected rows rebind or refresh the same list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {

    [Window(
        View = "sales/trade_history/trade_history.html",
        Title = "历史订单",
        Style = Style.WS_OVERLAPPED,
        Width = 1024,
        Height = 768
    )]
    class TradeHistoryWindow : BaseWindow<Object> {

        /// <summary>
        /// Kept so OnUnload can close the error list opened by OnUnFile when this window goes away.
        /// </summary>
        ErrorListWindow errorWin;

        /// <summary>
        /// Id of the last clicked row; OnShowPalin uses it to fetch plain values, so it stays 0
        /// until a row is clicked.
        /// </summary>
        int tradeId;

        static Dictionary<String, int> dbh;

        public TradeHistoryWindow() {
        }

        protected override void OnLoad() {
            ControlUtils.LoadCustomPropName(this,
                 CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", String.Empty, true
            );
            // Setup runs in a callback handed to Window.SetTimeout with 100, not inline in OnLoad.
            Window.SetTimeout(() => {
                // Pairs each list selector with its query name, so the lists know their query
                // before OnBindTab fills them for a given trade.
                this.BindAttach(new Dictionary<String, String>(){
                    { "#goods_list", "sales.HisTradeQuery.getHisTradeOrders" },
                    { "#apitrade_list", "sales.HisTradeQuery.getHisRawTrade" },
                    { "#discount_list", "sales.HisTradeQuery.getHisRawTradeDiscount" },
                    { "#note_list", "setting.CommonNote.queryByOrder" },
                    { "#task_list", "oa.Task.getBySales" },
                    { "#remark_history", "sales.HisTradeQuery.getHisRemark" },
                    { "#log_list", "sales.HisTradeQuery.getHisLog" },
                    { "#refund_list", "sales.HisTradeQuery.getRefundByHisTradeId" },
                    { "#refund_list_order", "sales.HisTradeQuery.getRefundDetailByHisTradeId" },
                    { "#fx_detail_list", "sales.RawTrade.getRawTradeOrderExtend" }, // 分销商订单明细
                });

                // set default query pt_time
                int dbCacheDay = DB.Cfg.Get("order_file_interval", 90);
                // The start date reaches back at least 90 days plus 31 more: a setting of 30
                // becomes 90 and then 121 days, a setting of 180 becomes 211 days before
                // Session.Now.
                if (dbCacheDay < 90)
                    dbCacheDay = 90;
                dbCacheDay = dbCacheDay + 31; // 多加一个月
                DateTime nowTime = Session.Now;
                String ptFrom = nowTime.Subtract(TimeSpan.FromDays(dbCacheDay)).ToString("yyyy-MM-dd"); //默认显示开始时间
                Q("[qp=pt_from]").SetValue(ptFrom, true);
                String ptTo = nowTime.ToString("yyyy-MM-dd");
                Q("[qp=pt_to]").SetValue(ptTo, true);  //默认显示结束时间
                // Resets the logistics selector to 0 before the first search.
                Q("#trade_logistics").SetValue(0, true);
                // load data
                if (DB.Cfg.Get("sys_not_show_bigdata_onload", false)) {
                    Q("#trade_list").Xcall("attach", "sales.HisTradeQuery.hisQuery");
                } else {
                    OnClickSearch();
                }
            }, 100);
        }

        /// <summary>
        /// Closes the error list window, if one was opened, ending it with result 1.
        /// </summary>
        protected override void OnUnload() {
            if (errorWin != null)
                errorWin.EndDialog(1);
        }

        [ClickTR("#trade_list > tr:not(.header)")]
        void OnClickTradeList() {
            // Takes the checked row that is not hidden; with none, the pane keeps its previous
            // content.
            Element el = Q("#trade_list > tr:checked:not([hidden])");
            if (el == null)
                return;
            tradeId = el.RecId();
            // Collects the row's field values, leaving out fields marked not_update or not_insert.
            Dictionary<string, object> vars = el.Inputs("[field]:not([not_update]):not([not_insert])");

            // handle fuzzy
            vars["receiver_address"] = vars["receiver_area"] + " " + vars["receiver_address"];
            Element trade = Q("#mid_bar");
            trade.Bind(vars);
            Element tmpBuyerNick = trade.Field("buyer_nick");
            String buyerNick = tmpBuyerNick.StringValue;
            // A "*" in a value marks it as masked. The field gets a fuzzy attribute, and so does
            // the reveal button with the matching plainType (0 buyer nick, 1 receiver name, 2
            // address); for the address only the button is marked.
            if (buyerNick.Contains("*")) {
                tmpBuyerNick.SetAttr("fuzzy", string.Empty, true);
                Q(".show_plain[plainType=0]").SetAttr("fuzzy", string.Empty, true);
            }
            Element tmpReceiverName = trade.Field("receiver_name");
            String receiverName = tmpReceiverName.StringValue;
            if (receiverName.Contains("*")) {
                tmpReceiverName.SetAttr("fuzzy", string.Empty, true);
                Q(".show_plain[plainType=1]").SetAttr("fuzzy", string.Empty, true);
            }
            Element tmpReceiverAddress = trade.Field("receiver_address");
            String receiverAddress = tmpReceiverAddress.StringValue;
            if (receiverAddress.Contains("*")) {
                Q(".show_plain[plainType=2]").SetAttr("fuzzy", string.Empty, true);
            }
            // Keeps the bare area on the address editor so OnShowPalin can put it in front of the
            // revealed address again.
            Q("edit[field=receiver_address]").SetData("tmp_area", vars["receiver_area"], true);

            Q("#buyer_message").SetValue(vars["buyer_message"], true);
            Q("#cs_remark").SetValue(vars["cs_remark"], true);
            Q("#print_remark").SetValue(vars["print_remark"], true);
            Q("#remark").SetData("trade_id", tradeId, true);
            Q("#trade_logistics").SetValue(el.GetData("logistics_id", 0), true);
            Q("#trade_salesman").SetValue(el.GetData("salesman_id", 0), true);
            int note = el.GetData("note_count", 0);
            // A note count of 0 or less shows as empty text rather than "0".
            Q("#note_count").SetValue(note > 0 ? note.ToString() : String.Empty, true);

            // Binds the bottom tabs for this trade, routing each tab through OnBindTab.
            this.BindTab("#bottom_tabs", OnBindTab, tradeId);
        }

        [Click(".show_plain")]
        bool OnShowPalin(Element e) {
            int plainType = e.AttrInt("plainType", 0);
            string res = string.Empty;
            if (plainType == 0) {
                res = GetTradePlain(tradeId, "buyer_nick");
                Q("edit[field=buyer_nick]").SetValue(res, true).RemoveAttr("fuzzy", true);
            } else if (plainType == 1) {
                res = GetTradePlain(tradeId, "receiver_name");
                Q("edit[field=receiver_name]").SetValue(res, true).RemoveAttr("fuzzy", true);
            } else if (plainType == 2) {
                string tempArea = Q("edit[field=receiver_address]").GetData("tmp_area", string.Empty);
                res = (GetTradePlain(tradeId, "receiver_address"));
                Q("edit[field=receiver_address]").SetValue(tempArea + " " + res, true);
            } else {
                return false;
            }
            e.RemoveAttr("fuzzy", true);
            return false;
        }

        /// <summary>
        /// Asks getHisTradePlain for the field. When pdd_decode is false, its pwd value is the
        /// plain text; otherwise shop_id, tid, pwd, field and account from the same reply go to
        /// Utils.CallPddGetPlain. The reply must be a dictionary holding these keys, or the cast or
        /// a lookup throws.
        /// </summary>
        protected string GetTradePlain(int tradeId, string field) {
            string fx_event_id = Utils.CallFxgEventId();
            string infoPlain = string.Empty;
            IDictionary<string, object> queryInfo = (IDictionary<string, object>)DB.Call("sales.HisTradeQuery.getHisTradePlain", tradeId, field, 0, 0, fx_event_id);
            if (!queryInfo["pdd_decode"].ToBool()) {
                infoPlain = queryInfo["pwd"].ToString();
            } else {
                infoPlain = Utils.CallPddGetPlain(queryInfo["shop_id"].ToString(), queryInfo["tid"].ToString(), queryInfo["pwd"].ToString(), 
                    queryInfo["field"].ToString(), queryInfo["account"].ToString(), "0");
            }
            return infoPlain;
        }

        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs() {
            OnClickTradeList();
        }

        /// <summary>
        /// Fills only the tab whose name matches; unknown names do nothing. Most tabs run one query
        /// with tradeId, while the note and task queries pass 1 before it.
        /// </summary>
        void OnBindTab(string name, Element el, int tradeId) {
            switch (name) {
                case "goods_list":
                    el.Q("#goods_list").DbBind("sales.HisTradeQuery.getHisTradeOrders", tradeId);
                    break;
                case "trade_detail":
                    // The trade_detail tab copies inputs from the list row with this rec_id
                    // instead of querying; if that row is gone, the tab stays as it was.
                    Element orderOri = Q(String.Format("#trade_list > tr[rec_id={0}]", tradeId));
                    if (orderOri == null)
                        return;
                    Dictionary<string, object> vars = orderOri.Inputs("[field]:not([not_update]):not([not_insert])");
                    el.Bind(vars);
                    // Stores the trade id on the tab element; OnShowFuzzlyInfo reads trade_id from
                    // [name=trade_detail].
                    el.SetData("trade_id", tradeId, true);
                    UpdatePhoneFuzzy();
                    break;
                case "apitrade_list":
                    el.Q("#apitrade_list").DbBind("sales.HisTradeQuery.getHisRawTrade", tradeId);
                    break;
                case "discount_list":
                    el.Q("#discount_list").DbBind("sales.HisTradeQuery.getHisRawTradeDiscount", tradeId);
                    break;
                case "refund_list":
                    el.Q("#refund_list").DbBind("sales.HisTradeQuery.getRefundByHisTradeId", tradeId);
                    break;
                case "refund_list_order":
                    el.Q("#refund_list_order").DbBind("sales.HisTradeQuery.getRefundDetailByHisTradeId", tradeId);
                    break;
                case "remark_history":
                    el.Q("#remark_history").DbBind("sales.HisTradeQuery.getHisRemark", tradeId);
                    break;
                case "note_list":
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 1, tradeId);
                    break;
                case "task_list":
                    el.Q("#task_list").DbBind("oa.Task.getBySales", 1, tradeId);
                    break;
                // This tab's name differs from the list it fills, #log_list.
                case "trade_log":
                    el.Q("#log_list").DbBind("sales.HisTradeQuery.getHisLog", tradeId);
                    break;
                case "fx_detail":
                    el.Q("#fx_detail_list").DbBind("sales.RawTrade.getRawTradeOrderExtend", tradeId);
                    break;
            }
        }

        /// <summary>
        /// Marks each of the five fields in #trade_detail fuzzy when its value contains "*", so
        /// those fields must exist in that tab.
        /// </summary>
        protected void UpdatePhoneFuzzy() {
            Element tmpReceiverMobile = Q("#trade_detail").Field("receiver_mobile");
            String receiverMobile = tmpReceiverMobile.StringValue;
            if (receiverMobile.Contains("*")) {
                tmpReceiverMobile.SetAttr("fuzzy", string.Empty, true);
            }
            Element tmpReceiverTelno = Q("#trade_detail").Field("receiver_telno");
            String receiverTelno = tmpReceiverTelno.StringValue;
            if (receiverTelno.Contains("*")) {
                tmpReceiverTelno.SetAttr("fuzzy", string.Empty, true);
            }
            Element tmpBuyerNick = Q("#trade_detail").Field("buyer_nick");
            String buyerNick = tmpBuyerNick.StringValue;
            if (buyerNick.Contains("*")) {
                tmpBuyerNick.SetAttr("fuzzy", string.Empty, true);
            }
            Element tmpReceiverName = Q("#trade_detail").Field("receiver_name");
            String receiverName = tmpReceiverName.StringValue;
            if (receiverName.Contains("*")) {
                tmpReceiverName.SetAttr("fuzzy", string.Empty, true);
            }
            Element tmpReceiverAddress = Q("#trade_detail").Field("receiver_address");
            String receiverAddress = tmpReceiverAddress.StringValue;
            if (receiverAddress.Contains("*")) {
                tmpReceiverAddress.SetAttr("fuzzy", string.Empty, true);
            }
        }

        [MouseUp("#receiver_name,#receiver_telno,#receiver_mobile,#buyer_nick,#receiver_address")]
        protected void OnShowFuzzlyInfo(Element e, MouseArguments evt) {
            // Acts only when the mouse up lands on the field's icon; other clicks are ignored.
            if (!evt.IsOnIcon)
                return;
            // The trade id comes from data stored on the detail tab, defaulting to 0, not from the
            // tradeId field.
            int tradeId = Q("[name=trade_detail]").GetData("trade_id", 0);
            PddViewCheckWindow winViewCheck = new PddViewCheckWindow();
            // Hands the clicked element, its field attribute and the trade id to a new
            // PddViewCheckWindow, with arguments 2 and false.
            winViewCheck.setPddVirtualFields(e, 2, tradeId, e.Attr("field"), false);
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch() {
            // Reads every [qp] input in .flat_bar as a query parameter, including the default
            // dates set in OnLoad.
            Dictionary<string, object> vars = Q(".flat_bar").ToQueryParam("[qp]");
            using (DB.Protect(true, 5 * 60 * 1000)) {
                Q("#trade_list").DbPageBind("sales.HisTradeQuery.hisQuery", vars);
            }
            // After a new search the note count and note list are reset, so notes of the
            // previously shown trade do not stay on screen.
            Q("#note_count").SetValue(String.Empty, true);
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
        }

        // 批量查询
        [Htmlayout.MouseClick("#btn_search_by_tid,#btn_search_by_logistics,#btn_search_by_tradenos")]
        void OnClickSearchByTid(Element e) {
            String eleId = e.Attr("id");
            // An unknown button id leaves type 0, whose title and column name fall through to the
            // third choice.
            int type = 0; // 0:错误,1:线上订单号，2:物流单号，3:订单编号
            if (eleId == "btn_search_by_tid") type = 1;
            else if (eleId == "btn_search_by_logistics") type = 2;
            else if (eleId == "btn_search_by_tradenos") type = 3;
            ExcelColumnImportParams importParams = new ExcelColumnImportParams() {
                Title = type == 1 ? "导入原始单号" : 
                        (type == 2 ? "导入物流单号" : "导入订单编号"),
                ColumnName = type == 1 ? "原始单号" : 
                        (type == 2 ? "物流单号" : "订单编号"),
                MaxCharCount = 39,
                MaxRowCount = 3000
            };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, importParams, null) == IDOK) {
                Dictionary<String, Object>  cond = new Dictionary<String, Object>();
                // The query gets the type and the imported number list instead of the [qp]
                // filters, so the date range is not sent.
                cond.Add("import_no_type", type);
                cond.Add("import_no_list", importParams.ColumnData); // 订单数组
                using (DB.Protect(true, 5 * 60 * 1000)) {
                    Q("#trade_list").DbPageBind("sales.HisTradeQuery.hisQuery", cond);
                }
                Q("#note_count").SetValue(String.Empty, true);
                Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            }
        }

        // 反归档
        [Htmlayout.Command("#mnu_unfile")]
        void OnUnFile() {
            // Nothing is sent without a selection and a confirmation.
            List<int> ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择需要反归档的记录");
                return;
            }
            if (!Confirm("确定反归档所选中的记录？"))
                return;
            using (DB.Protect(true, 300 * 1000)) {
                // The call returns the rows that failed, each with order_id, order_no and error;
                // null or empty means no failures came back.
                IList err = (IList)DB.Call("sales.HisTradeQuery.batchUnFile", ids);
                HashSet<int> succ = new HashSet<int>();
                if (err != null && err.Count > 0) {
                    foreach (IDictionary<String, object> item in err) {
                        int oid = (int)item["order_id"];
                        succ.Add(oid);
                    }
                }
                // The list is refreshed whatever the outcome, so the un-archived rows show their
                // new state.
                Q("#trade_list").DbRefresh();
                if (err != null && err.Count > 0) {
                    // Failures open an error list keyed by order_id, with order number and reason
                    // columns; it is kept in errorWin so OnUnload can close it.
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
                        Title = "反归档失败订单列表",
                        Key = "order_id",
                        Rows = err,
                        Head = new TupleList() {
                            { "order_no", "订单编号" },
                            { "error", "错误原因" }
                        }
                    });
                }
            }
        }
    }
}
