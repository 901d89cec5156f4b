/*
 * Lists raw refund records in a paged grid and runs actions on the checked rows: searching, batch
 * lookup by imported id lists, delivering into the system, agreeing to or refusing refunds, and
 * marking failed deliveries as handled. Selecting a row passes its record id, platform id, tid,
 * oid and refund number to the bottom tabs, and each tab binds its own query. Most actions make
 * one DB.Call and then refresh either the affected rows or the whole list. Returned failure rows
 * are shown in an ErrorListWindow kept in errorWin, which OnUnload closes. Search parameters come
 * from the [qp] inputs inside .flat_bar, and a default 30-day refund time window may be added to
 * them.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using System.Linq;
using LorreZo.Model;
namespace LorreZo.Control {
    [Window(View = "aftersales/refund/raw_refund.html", Title = "原始退款单", Style = Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 960, Height = 640)]
    class RawRefundWindow : BaseWindow<object> {
        /// <summary>
        /// Read once in OnLoad. When true, batch searches send the current filter bar values along
        /// with id_type; when false, they send id_type alone.
        /// </summary>
        bool usePageParam=false;
        /// <summary>
        /// A row needs exactly this process_status to be marked handled in GetCheckedRowIds. In
        /// OnClickDeliver, a single reviewed return at or above this value asks for confirmation
        /// before it is delivered again.
        /// </summary>
        public const int PROCESS_STATUS_DELIVER_FAIL = 20;
        public RawRefundWindow() {
        }
        /// <summary>
        /// Holds the failure-list window opened most recently. Every action that shows errors
        /// overwrites it, and OnUnload ends it if it is set.
        /// </summary>
        ErrorListWindow errorWin;
        protected override void OnLoad() {
 
            // All three settings default to false when they are absent from the configuration.
            usePageParam = DB.Cfg.Get("batch_search_use_page_param",false);

            bool isShow = DB.Cfg.Get("refund_rel_trade_send_status",false);
            bool show_api_refund_type = DB.Cfg.Get("show_api_refund_type", false);

            // The trade send status filter is shown only when the setting is on. Setting an empty
            // hidden attribute hides it otherwise.
            if (isShow) {
                Q("#refund_rel_trade_send_status").RemoveAttr("hidden");
            } else {
                Q("#refund_rel_trade_send_status").SetAttr("hidden", string.Empty);
            }
            // The API refund type element is hidden by style unless show_api_refund_type is
            // enabled.
            if (!show_api_refund_type) {
                Q("#api_refund_type").SetStyleAttr("display", "none");
            }
            // Pairs each bottom-tab list element with the same query name that OnBindTab later
            // passes to DbBind for it.
            this.BindAttach(new Dictionary<string, string> {
                { "#sales_refund_list", "aftersales.refund.RawRefund.getRefundListByOid" }
                , { "#sales_trade_list", "sales.RawTrade.queryTradeByTid" }
                ,{"#fx_detail_list","sales.RawTrade.getRawTradeOrderExtendByPlaformAndOid" }
                ,{"#raw_refund_order_list","aftersales.refund.RawRefund.getRawRefundOrderList" }
            });
            // Runs an initial search so the list is filled on open, including the default date
            // window logic in FileRefundTime.
            OnClickSearch();
        }

        protected override void OnUnload() {
            // Only the window last stored in errorWin is ended. A null check covers the case where
            // no failure list was ever shown.
            if (errorWin != null) {
                errorWin.EndDialog(1);
            }
        }

        /// <summary>
        /// Bound to clicks on data rows; header rows are excluded. OnSwitchBottomTabs also calls it
        /// with null, and then the checked row is used instead. If no row is checked, nothing is
        /// bound.
        /// </summary>
        [ClickTR("#refund_list>tr:not(.header)")]
        void  OnClickTradeList(Element tr) {
            if (tr == null) {
                tr = Q("#refund_list > tr:checked");
            }
            if (tr == null) {
                return;
            }
            int  refundId = tr.RecId();
            // platform_id can be negative. OnBindTab uses its absolute value for trade lookups but
            // passes it unchanged to the refund order list.
            int platformId = tr.GetData<int>("platform_id", 0);
            string tid = tr.Field("tid").StringValue;
            string oid = tr.Field("oid").StringValue;
            string refundNo = tr.Field("refund_no").StringValue;
            // BindTab calls OnBindTab with the tab name and element, followed by these five row
            // values in this order. The order must match OnBindTab's parameters.
            this.BindTab("#bottom_tabs", new Action<string, Element, int, int, string, string, string>(OnBindTab), refundId, platformId,tid, oid, refundNo);
        }

        /// <summary>
        /// Rebinds when the tab strip is expanded, so the tab that becomes visible loads data for
        /// the checked row.
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs() {
            OnClickTradeList(null);
        }


        /// <summary>
        /// Loads only the tab named by name. Example: refundPlatformId -3 gives platformId 3 for
        /// the refund, trade and fx lookups, while raw_refund_order_list still receives -3 together
        /// with the refund number.
        /// </summary>
        void OnBindTab(string name, Element el, int recId,int refundPlatformId, string tid, string oid, string refundNo) {
            int platformId = refundPlatformId;
            if (refundPlatformId < 0) {
                platformId = -refundPlatformId;
            }
            switch (name) {
                case "sales_refund_list":
     
                    el.Q("#sales_refund_list").DbBind("aftersales.refund.RawRefund.getRefundListByOid", platformId, oid,tid);
                    break;
                case "sales_trade_list":
                    Q("#sales_trade_list").DbBind("sales.RawTrade.queryTradeByTid",platformId,tid);
                    break;
                case "fx_detail":
                    el.Q("#fx_detail_list").DbBind("sales.RawTrade.getRawTradeOrderExtendByPlaformAndOid",platformId, oid);
                    break;
                case "raw_refund_order_list":
                    el.Q("#raw_refund_order_list").DbBind("aftersales.refund.RawRefund.getRawRefundOrderList",refundPlatformId,refundNo);
                    break;
            }
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            // Collects the values of the [qp] inputs inside the .flat_bar container, keyed by
            // their qp names.
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            // Must run before the query because it may add refund_from and refund_to to
            // queryParams.
            FileRefundTime(queryParams);
            Q("#refund_list").DbPageBind("aftersales.refund.RawRefund.query", queryParams);
        }

        /// <summary>
        /// Acts only when none of the four refund time bounds is given and at least one of status,
        /// process_status or order_status is filtered. It then adds a range from 30 days ago at
        /// 00:00:00 to today at 23:59:59 and writes that range back into the two date inputs.
        /// Example: if today is day D, the range is D-30 00:00:00 to D 23:59:59.
        /// </summary>
        private void FileRefundTime(Dictionary<string, object> queryParams) {
            if (!queryParams.ContainsKey("refund_from") && !queryParams.ContainsKey("refund_to") && !queryParams.ContainsKey("refund_success_from") && !queryParams.ContainsKey("refund_success_to")) {
                foreach (string item in new string[] { "status", "process_status", "order_status" }) {
                    if (queryParams.ContainsKey(item)) {
                        string to = DateTime.Now.ToString("yyyy-MM-dd") + " 23:59:59";
                        string from = DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd") + " 00:00:00";
                        queryParams.Add("refund_from", from);
                        queryParams.Add("refund_to", to);

                        Q("[qp='refund_from']").SetValue(DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd") + " 00:00:00", true);
                        Q("[qp='refund_to']").SetValue(DateTime.Now.ToString("yyyy-MM-dd") + " 23:59:59", true);
                        // Stops after the first matching filter. A second Add of the same key
                        // would throw because Dictionary.Add rejects duplicate keys.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// 批量查询
        /// </summary>
        [MouseClick("#btn_search_tid,#btn_search_buyer_nick,#btn_search_logistics_no")]
        void OnClickBatchSearch(Element e) {
            // idType 1, 2 or 3 follows the clicked button and is sent as id_type. It stays 0 if
            // the element matches none of the three ids.
            string idType = "0";
            string msg = string.Empty;
            string refundFrom = Q("[qp='refund_from']").StringValue;
            string refundTo = Q("[qp='refund_to']").StringValue;
            string shopId = Q("[qp='shop_id']").StringValue;
            string id = e.Attr("id");
            if (id == "btn_search_tid") {
                msg = "原始单号";
                idType = "1";
            } else if (id == "btn_search_buyer_nick") {
                msg = "网名";
                idType = "2";
            } else if (id == "btn_search_logistics_no") {
                msg = "物流单号";
                idType = "3";
            }

            // The import dialog fills ColumnData. MaxRowCount caps it at 3000 rows, and the count
            // is checked again after the dialog returns.
            ExcelColumnImportParams searchParams = new ExcelColumnImportParams();
            searchParams.Title = "导入" + msg;
            searchParams.ColumnName = msg;
            int maxCount = 3000;
            searchParams.MaxRowCount = maxCount;
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, searchParams) == IDOK) {
                if (searchParams.ColumnData.Length > maxCount) {
                    Alert("查询数量不能大于" + maxCount);
                    return;
                }
                foreach (var item in searchParams.ColumnData) {
                    // Any value longer than 40 characters aborts the whole search, and the alert
                    // asks the user to check the separator.
                    if (item.Length > 40) {
                        Alert(msg + "过长，请检查分隔符是否正确。");
                        return;
                    }
                }
                Dictionary<string, object> condition = new Dictionary<string, object>();
                // Without the page-parameter setting, the condition holds only id_type, so the
                // filter bar values are not sent.
                if (usePageParam) {
                    condition = this.ToQueryParam(".flat_bar", "[qp]");
                }
                condition.Add("id_type", idType);
                // The imported values go to the query as a separate argument next to the condition
                // dictionary.
                Q("#refund_list").DbPageBind("aftersales.refund.RawRefund.query",condition, searchParams.ColumnData);
            }
        }

        /// <summary>
        /// Collects the checked data rows whose process_status equals PROCESS_STATUS_DELIVER_FAIL.
        /// It returns their long record ids as Key and their positive raw_bridge_id values as
        /// Value; checked rows in other states are skipped without notice. It throws AlertException
        /// when no checked row qualifies, which stops the caller before any confirmation or DB
        /// call.
        /// </summary>
        private KeyValuePair<List<long>, List<int>> GetCheckedRowIds(Element refundListEl) {
            //获取选中行记录
            List<long> rawRefundIds = new List<long>();
            List<int> rawBridgeIds = new List<int>();
            refundListEl.ForEach((tr) => {
                if (tr.GetData("process_status", 0) != PROCESS_STATUS_DELIVER_FAIL) {
                    return;
                }

                rawRefundIds.Add(tr.LongRecId());
                int rawbridgeId = tr.GetData("raw_bridge_id", 0);
                // A raw_bridge_id of 0 or a missing one is left out, so Value can be shorter than
                // Key and the two lists do not line up by position.
                if (rawbridgeId > 0) {
                    rawBridgeIds.Add(rawbridgeId);
                }
            },"tr:not(.header):checked");
            if (rawRefundIds.Count == 0) {
                throw new AlertException("请选择递交失败的原始退款单");
            }
            return new KeyValuePair<List<long>, List<int>>(rawRefundIds, rawBridgeIds);
        }

        /// <summary>
        /// 重新递交
        /// </summary>
        [Command("#mnu_resubmit")]
        void OnClickReSubmit() {
            // Uses long row ids. The bulk path in OnClickDeliver sends int ids to the same
            // deliverSome query.
            List<long> rawRefundIds = Q("#refund_list").SelectedLongRowsId();
            if (rawRefundIds.Count == 0) {
                Alert("请选择要递交的退换单");
                return;
            }
            
            IList list = (IList)DB.Call("aftersales.refund.RawRefund.deliverSome", new object[] { rawRefundIds});
            // deliverSome returns the failed rows. A null or empty result counts as success: the
            // user is told, and the whole list is rebound.
            if (list !=null&& list.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "同意退款失败列表",
                    Head = new TupleList{
                        {"order_no","退款单号"},
                        {"error","错误原因"}
                    },
                    Rows =list
                });
            } else {
                Alert("递交完成");
                Q("#refund_list").DbRefresh();
            }
            
        }
        /// <summary>
        /// 标记已处理
        /// </summary>
        [Command("#mnu_set_handled")]
        void OnClickSetHandled() {
        
            Element refundListEl = Q("#refund_list");
            var keyValue = GetCheckedRowIds(refundListEl);

            // Asked only after GetCheckedRowIds has found qualifying rows. The prompt warns that
            // handled records cannot be delivered again.
            if (!Confirm("标记已处理后将无法再次递交，是否继续？")) {
                return;
            }

            // Refund ids and raw bridge ids are sent as two separate lists.
            DB.Call("aftersales.refund.RawRefund.refundSetHandled", new object[] { keyValue.Key, keyValue.Value });
            Alert("处理完成");
            Q("#refund_list").DbRefresh();
        }

        /// <summary>
        /// 递交
        /// </summary>
        [Click("#btn_deliver")]
        [Command("#mnu_deliver")]
        void OnClickDeliver() {
            //批量递交,单个递交
            List<int> rawRefundIds = Q("#refund_list").SelectedRowsId();
            if (rawRefundIds.Count == 0) {
                Alert("请选择订单");
                return;
            }
            Element refundEl;
            // A single checked row with type of at least 2 and status above 1 goes through the
            // interactive return dialog. Any other selection, including several rows, is delivered
            // in bulk through BatchProcess.
            if (rawRefundIds.Count == 1 && Q("#refund_list > tr:checked").GetData("type", 0).ToInteger() >= 2 && Q("#refund_list > tr:checked").GetData("status", 0).ToInteger() > 1) {
                //已审核的退货单
                refundEl = Q("#refund_list > tr:checked");
                // A row whose process_status is at least PROCESS_STATUS_DELIVER_FAIL asks for
                // confirmation first.
                if (refundEl.GetData("process_status", 0).ToInteger() >= PROCESS_STATUS_DELIVER_FAIL) {

                    if (!Confirm("该退货单已递交，是否继续？")) {
                        return;
                    }
                }
                //检查单据是否已经回传
                RowSet rows =  DB.Rows("aftersales.refund.RawRefund.getRawRefundForDeliverCheck", refundEl.RecId());
                int tradeId = 0;
                if (rows == null || rows.Count == 0) {
                    Alert("该退款单对应的系统订单未发货或者未找到，不能递交到系统中");
                    return;
                }
                // Every returned row must have a trade_status of at least 95. The first row below
                // that aborts delivery.
                foreach (var item in rows) {
                    if (item["trade_status"].ToInteger() < 95) {
                        Alert("该对款单对应的系统订单未发货,不能递交到系统中");
                        return;
                    }
                    if (tradeId == 0) {
                        tradeId = item["trade_id"].ToInteger();
                    }
                }
        
                // The return dialog is prefilled from the first row only: type, platform, source
                // oid and return logistics.
                Row row = rows[0];

                RefundParams refundParams = new RefundParams {
                     Type =  row["type"].ToInteger(),
                     PlatformId = row["platform_id"].ToInteger(),
                     SrcOid = row["src_oid"].ToString(),
                     ReturnLogisitcsName = (String)row["logistics_name"],
                     ReturnLogisitcsNO = (String)row["logistics_no"]
                };
                // On OK, only this row is reloaded and selected again rather than the whole list.
                if (DoModal<RefundWindow, RefundParams>(null, refundParams) == IDOK) {
                    RefreshApiRefund(refundEl.RecId());
                }
            } else {
                // An empty tip means no confirmation is asked, and failures are listed under an
                // empty title.
                BatchProcess((List<int> ids) => {
                    return DeliverSome(ids);
                }, string.Empty
                , string.Empty, false);
            }

       
        }

        /// <summary>
        /// Returns the failed rows from deliverSome as an IList. It serves as the handler for
        /// BatchProcess.
        /// </summary>
        protected IList DeliverSome(List<int> rawRefundIds) {
            return (IList)DB.Call("aftersales.refund.RawRefund.deliverSome", new object[] { rawRefundIds });
        }

        /// <summary>
        /// 同意退款
        /// </summary>
        [Command("#mnu_agree")]
        void OnCommandAgree() {
            // Uses the same path as force agree. They differ only in the isForce flag and in the
            // label used for prompts and the error list title.
            MakeAgreeRefund("同意退款", false);
        }
        /// <summary>
        /// 强制退款
        /// </summary>
        [Command("#mmu_force_agree")]
        void OnCommandForceAgree() {
            MakeAgreeRefund("强制退款", true);
        }
        /// <summary>
        /// 短信退款
        /// </summary>
        [Command("#mnu_agree_sms")]
        void OnCommandSmsAgree() {
            // Collects a code from a modal text prompt, then calls refundAgree with isForce true
            // and the code as a third argument. Unlike MakeAgreeRefund, it asks for no
            // confirmation.
            List<int> ids = Q("#refund_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择需要退款的记录");
                return;
            }
            TextInput smsCode = new TextInput();
            smsCode.Title = "请输入短信验证码：";

            // Cancelling the code prompt ends the action without any DB call.
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { smsCode}) != IDOK) {
                return;
            }
            string code = smsCode.Value;
            IList ret = (IList)DB.Call("aftersales.refund.RawRefund.refundAgree",ids,true,code);
            
            if (ret!=null&& ret.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "同意退款失败列表",
                    Head = new TupleList{
                        {"order_no","退款单号"},
                        {"error","错误原因"}
                    },
                    Rows =ret
                });
            }
        }

        /// <summary>
        /// Shared body of agree and force agree. It checks the selection, asks for confirmation
        /// with str inserted into the text, calls refundAgree with isForce, and shows any failures
        /// under a title that starts with str.
        /// </summary>
        private void MakeAgreeRefund(string str, bool isForce) {
            List<int> ids = Q("#refund_list").SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择需要" + str + "的记录");
                return;
            }
            if (!Confirm("确定将选中的记录" + str + "？")) {
                return;
            }
            int errorCount = 0;
            IList ret = (IList)DB.Call("aftersales.refund.RawRefund.refundAgree", ids,isForce);
            if (ret != null && ret.Count > 0) {
                errorCount = ret.Count;
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title =  str+"失败列表",
                    Head = new TupleList{
                        {"order_no","退款单号"},
                        {"error","错误原因"}
                    },
                    Rows = ret
                });
            }
        }

        /// <summary>
        /// 拒绝退款
        /// </summary>
        [Command("#mnu_unagree")]
        void OnCommandUnAgree() {
           
            List<int> refundIds = Q("#refund_list ").SelectedRowsId();
            if (refundIds.Count == 0) {
                Alert("请选择需要拒绝退款的记录");
                return;
            }
            TextInput remark = new TextInput();
            remark.Title = "请输入拒绝退款原因:";
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { remark}) != IDOK) {
                return;
            }
            string str = remark.Value;
            // Reasons shorter than two characters are rejected, so an empty or one-character input
            // never reaches refundRefuse.
            if (str.Length < 2) {
                Alert("退款内容不能少于两个字符");
                return;
            }
            IList ret = (IList)DB.Call("aftersales.refund.RawRefund.refundRefuse",refundIds,str);
            
            if (ret!=null&& ret.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "拒绝退款失败列表",
                    Head = new TupleList{
                        {"order_no","退款单号"},
                        {"error","错误原因"}
                    },
                    Rows =ret
                });
            }
        }


        [Command("#mnu_relate_wangwang")]
        void OnCommandWangWang() {
            // Takes the first checked row that is not hidden. Its buyer_nick and platform_id are
            // used to look up the customer.
            Element el = Q("#refund_list > tr:checked:not([hidden])");
            if (el == null) {
                Alert("请选择原始退款单");
                return;
            }
            string buyerNick = el.GetData("buyer_nick", string.Empty);
            int shopId = el.GetData("platform_id", 0);
            Row customerRow = DB.Row("crm.Customer.getByNickNamePlatform",buyerNick, shopId);
            if (customerRow == null) {
                Alert("系统中不存在该用户");
                return;
            }
            // The customer must have a non-empty wangwang value before it is passed to
            // Utils.LaunchWangWang.
            if (string.IsNullOrEmpty((string)customerRow["wangwang"])) {
                Alert("此用户\"旺旺\"号码不存在！");
                return;
            }
            Utils.LaunchWangWang((string)customerRow["wangwang"]);
        }

        private void RefreshSelectedApiRefunds(List<int> ids) {
           // Reloads only the rows for ids in #refund_list from batchQuery, matching them on
           // refund_id.
           this.RebindSelected("#refund_list", "aftersales.refund.RawRefund.batchQuery", "refund_id", ids,"aftersales.refund.RawRefund.query",true);
        }

        private void RefreshApiRefund(int refundId) {
            // Reloads one record by id and rebinds its row, found through rec_id. It then makes
            // that row the current and checked row again.
            Row refund = DB.Row("aftersales.refund.RawRefund.get", refundId);
            Element tr = Q(string.Format("#refund_list > tr[rec_id={0}]", refundId));
            tr.Bind(refund, "refund_id", "aftersales.refund.RawRefund.query");
            tr.SetState(0, ElementState.STATE_CURRENT | ElementState.STATE_CHECKED);
        }

        /// <summary>
        /// Adapts a handler that takes only ids to BatchProcessImpl. The extra argument is ignored,
        /// the list selector is fixed to #refund_list, and failures go to DefaultBatchErrorHander
        /// with errorTitle.
        /// </summary>
        protected void BatchProcess(Func<List<int>, IList> handler, string tip, string errorTitle, bool showTip) {
            this.BatchProcessImpl<bool>((rawRefundIds, args) => {
                return handler(rawRefundIds);
            }, tip, showTip
            , "#refund_list"
            , (errorList, ids) => {
                DefaultBatchErrorHander<bool>(errorList, errorTitle, true);
            });
        }

        /// <summary>
        /// Runs handler on the selected ids of the list named by rawRefundList. A non-empty tip is
        /// confirmed when showTip is set or more than one row is selected, so a single row with
        /// showTip false skips the prompt. The handler receives default(T) as its second argument.
        /// errorHandler is called only when the returned list is non-empty.
        /// </summary>
        protected void BatchProcessImpl<T>(Func<List<int>,T, IList> handler
            , string tip, bool showTip, string rawRefundList
            , Action<IList, List<int>> errorHandler) {
            List<int> ids = Q(rawRefundList).SelectedRowsId();
            if (ids.Count == 0) {
                Alert("请选择原始退款单");
                return;
            }
            if (!String.IsNullOrEmpty(tip)) {
                if (showTip || ids.Count > 1) {
                    if (!Confirm(tip)) {
                        return;
                    }
                }
            }
            T t = default(T);
            IList errorList = handler(ids,t);
            // Small selections are rebound in place and larger ones reload the whole list.
            // Example: 100 ids are rebound row by row, while 101 ids trigger DbRefresh.
            if (ids.Count <= 100) {
                RefreshSelectedApiRefunds(ids);
            } else {
                Q(rawRefundList).DbRefresh();
            }
            if (errorList != null && errorList.Count > 0) {
                errorHandler(errorList, ids);
            }
        }

        private void DefaultBatchErrorHander<T>(IList errorList, string errorTitle, T t) {
            // The failure list is keyed by order_id and shows order number and error columns.
            errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                Title = errorTitle,
                Key = "order_id",
                Head = new TupleList{
                    {"order_no","订单编号"},
                    {"error","错误原因"}
                },
                Rows = errorList
            });
        }
    }
}
