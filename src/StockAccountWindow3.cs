/*
 * Stock ledger report whose flow depends on a configuration flag read when the window is
 * constructed. With the flag at 1, searches bind the chosen grouping directly. With it at 0, a
 * search disables the search controls and binds with this window's random code, then relies on
 * push messages to re-enable the controls and possibly search again; a message carrying a
 * different code stops this window's run. All searches pass through Search, which admits one at a
 * time through static state shared by every instance and retries on a timer. BindData maps the
 * grouping type to a backend query.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using Htmlayout;
using fastJSON;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control{
    [Window(View = "statistic/sta_stock/stock_account3.html", Title = "库存台账", Width = 900, Height = 700, Style = Style.WS_OVERLAPPED )]
    class StockAccountWindow3 : BaseWindow<object>{
        private int statisticType;
        /// <summary>
        /// Read once per window with a default of 1. A value of 1 selects the StockAccountCollect3
        /// queries and direct searching; 0 selects StockAccountCollect with the push-message flow.
        /// </summary>
        private int multipleWarehouse = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse", 1).ToInteger();
        /// <summary>
        /// Mode picked from the query-mode menu; 1 hides the flag filter.
        /// </summary>
        private int searchType;

        private Dictionary<string, string> goodsCustHeaders;

        private  int messageHandlerId;

        /// <summary>
        /// 16-digit code for this window, sent as now_code and compared with the part after ';' in
        /// push messages.
        /// </summary>
        private string nowCode;
        /// <summary>
        /// Set true on each single-warehouse binding and cleared by the first message with another
        /// code, so the interruption alert appears once per search.
        /// </summary>
        private bool isFirstAlert;

        /// <summary>
        /// Id of the pending retry timer set by Search, 0 when none; OnUnload clears it so no retry
        /// fires after the window closes.
        /// </summary>
        private int timerId = 0;

        /// <summary>
        /// Static, so the lock and busy flag are shared by every open ledger window in the process;
        /// lockBool is volatile so the early check in Search reads its latest value.
        /// </summary>
        private static Object lockProtect = new Object();
        private static volatile bool lockBool = false;

        public StockAccountWindow3(){
        }

        protected override void OnLoad(){
            // Both dates default to today and are also stored as defval.
            var now = DateTime.Now;
            var startDay = now.ToString("yyyy-MM-dd");

            var endDay = now.ToString("yyyy-MM-dd");
            Q("#start_day").SetValue(startDay).SetAttr("defval", startDay);
            Q("#end_day").SetValue(endDay).SetAttr("defval", endDay);

            nowCode = getCode();

            // Custom goods property names, passed to the initial attach and to the DbPageBind2
            // spec and goods queries.
            goodsCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop");

            // Multi-warehouse mode hides the active-days field and command bar and labels the
            // button as a plain search; the other mode shows them and uses the start-query label.
            if (multipleWarehouse == 1) {
                Q("#account_list").Xcall("attach2", "statistic.StockAccountCollect3.queryForSpec", goodsCustHeaders);
                Q("#active_days").SetAttr("style", "display:none;");
                Q(".cmdbar").SetAttr("style", "display:none;");
                Q("#btn_search").SetText("搜索");
            } else {
                Q("#account_list").Xcall("attach2", "statistic.StockAccountCollect.queryForSpec", goodsCustHeaders);
                Q("#active_days").RemoveAttr("style");
                Q(".cmdbar").RemoveAttr("style");
                Q("#btn_search").SetText("开始查询");
            }

            // 系统运行成本
            var fa_system_running_cost = DB.Cfg.Get("fa_system_running_cost",0);
            // When the running-cost setting is 0, the stockin_settle_amount header cell is hidden.
            if(fa_system_running_cost == 0){
                Q("#account_list").ForEach(e => {
                    e.SetStyleAttr("display", "none");
                }, ":root > tr.header>td[hf=stockin_settle_amount] ");
            }
            // The handler id is kept so that OnUnload can unsubscribe.
            messageHandlerId = PushMessage.Advise(37, this.OnSearchCompleted);
        }

        /// <summary>
        /// Handles push messages for the single-warehouse run. A message of the form status;code is
        /// acted on only when code equals nowCode; for another code it alerts at most once and
        /// returns. The statuses complete, cancel and done all re-enable the search controls, and
        /// done also searches again when the list has at most one child.
        /// </summary>
        private void OnSearchCompleted(Dictionary<string, object> message) {
            try{
                var msg = message["msg"].ToString();
                string code = string.Empty;

                if(msg.Contains(";")){
                    var index = msg.IndexOf(";");
                    code = msg.Substring(index + 1);
                    if (!code.Equals(nowCode)){
                        if (isFirstAlert) {
                            Alert("有其他客户端正在操作台账，当前操作已中断");
                        }

                        isFirstAlert = false;
                        return;
                    }

                    // Strips the code so that only the status word is compared below.
                    msg = msg.Substring(0, index);
                }

                if (msg.Equals("complete")) {

                    // The (0, DISABLED) form reverses the (DISABLED, 0) calls made in
                    // OnClickSearch, re-enabling the controls.
                    Q(".search_bar").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                    Q(".more_search").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                    Q("#btn_search").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                    Q("#btn_search").SetText("开始查询");

                } else if (msg.Equals("cancel")) {

                    Q(".search_bar").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                    Q(".more_search").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                    Q("#btn_search").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                    Q("#btn_search").SetText("开始查询");

                } else if (msg.Equals("done")){

                    Q(".search_bar").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                    Q(".more_search").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                    Q("#btn_search").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                    Q("#btn_search").SetText("开始查询");

                    if (Q("#account_list").ChildrenCount <= 1) {
                        Search(2);
                    }
                }
            } catch(Exception ex){
                string error = ex.Message;
                // If handling throws, for example because the message has no msg key, a type 0
                // search is scheduled after a delay of 10, provided the list still has at most one
                // child.
                Window.SetTimeout(() => {
                    if (Q("#account_list").ChildrenCount <= 1) {
                        Search(0);
                    }
                }, 10);
            }
        }

        protected override void OnUnload(){
            if (timerId != 0) {
                Window.ClearTimer(timerId);
            }
            PushMessage.Unadvise(messageHandlerId);
        }

        [Click("#btn_search")]
        void OnClickSearch() {
            // Single-warehouse mode locks the controls and shows an in-progress label before a
            // type 2 search; push messages or the error path in Search unlock them.
            if (multipleWarehouse == 0) {
                Q(".search_bar").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q(".more_search").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("#btn_search").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);

                var btnText = Q("#btn_search").GetText();
                Q("#btn_search").SetText("查询中");

                Search(2);
            }else{
                Search(0);
            }
        }

        [SelectChanged("#zalnoza_type")]
        void OnTypeChange(){
            // Changing the grouping triggers a search only in multi-warehouse mode.
            if (multipleWarehouse == 1) {
                Search(0);
            }
        }

        /// <summary>
        /// Lets one binding run at a time across all windows. While another holds the flag, this
        /// call reschedules itself after a delay of 10 and replaces any pending retry of this
        /// window, so only the latest request runs. Type 1 binds with behavior 1 and re-enables the
        /// controls, types 0 and 2 both bind with behavior 0, and any other value binds nothing.
        /// </summary>
        private void Search(int type = 0) {
            if (lockBool) {
                if (timerId != 0) {
                    Window.ClearTimer(timerId);
                }

                timerId = Window.SetTimeout(delegate {
                    Search(type);
                },10);
                return;
            }

            lock(lockProtect){
                try{
                    lockBool = true;
                    // The protect scope is disposed by using when binding ends, including when it
                    // throws.
                    using(DB.Protect(true, 180000)){
                        if (type == 1){
                            BindData(1);
                            Q("#btn_search").SetText("开始查询");
                            Q(".search_bar").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                            Q(".more_search").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                        }else if (type == 2 || type == 0) {
                            BindData(0);
                        }
                    }
                    // Clearing the flag on both paths lets queued retries go ahead.
                    lockBool = false;
                }catch(Exception e){
                    // On failure the controls are re-enabled with the mode's button label and the
                    // message is shown.
                    lockBool = false;
                    Q(".search_bar").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                    Q(".more_search").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                    Q("#btn_search").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                    Q("#btn_search").SetText(multipleWarehouse == 1 ? "搜索" : "开始查询");

                    Alert(e.Message);
                }
            }
        }

        /// <summary>
        /// zalnoza_type picks the grouping: 0 spec, 1 brand, 2 category, 3 warehouse, 4 goods. Only 0
        /// shows the flag filter; unknown values leave the list unchanged.
        /// </summary>
        private void BindData(int type = 0){
            statisticType = Q("#zalnoza_type").Value.ToInteger();
            var queryParam = this.ToQueryParam(".flat_bar");
            // behavior_type carries the type from Search, which passes only 0 or 1 here.
            queryParam.Add("behavior_type", type);

            if (multipleWarehouse == 1) {
                switch (statisticType) {
                    case 0:
                        Q("#qp_flag_id").RemoveAttr("style");
                        Q("#account_list").DbPageBind2("statistic.StockAccountCollect3.queryForSpec", goodsCustHeaders, queryParam);
                        break;
                    case 1:
                        Q("#qp_flag_id").SetAttr("style", "display:none;");
                        Q("#account_list").DbPageBind("statistic.StockAccountCollect3.queryForBrand", queryParam);
                        break;
                    case 2:
                        Q("#qp_flag_id").SetAttr("style", "display:none;");
                        Q("#account_list").DbPageBind("statistic.StockAccountCollect3.queryForClass", queryParam);
                        break;
                    case 3:
                        Q("#qp_flag_id").SetAttr("style", "display:none;");
                        Q("#account_list").DbPageBind("statistic.StockAccountCollect3.queryForWarehouse", queryParam);
                        break;
                    case 4:
                        Q("#qp_flag_id").SetAttr("style", "display:none;");
                        Q("#account_list").DbPageBind2("statistic.StockAccountCollect3.queryForGoods", goodsCustHeaders, queryParam);
                        break;
                    default:
                        break;
                }
            } else {
                // Only single-warehouse mode sends now_code and re-arms the interruption alert,
                // which pairs with the code check in OnSearchCompleted.
                queryParam["now_code"] = nowCode;
                isFirstAlert = true;
                switch (statisticType) {
                    case 0:
                        Q("#qp_flag_id").RemoveAttr("style");
                        Q("#account_list").DbPageBind2("statistic.StockAccountCollect.queryForSpec", goodsCustHeaders, queryParam);
                        break;
                    case 1:
                        Q("#qp_flag_id").SetAttr("style", "display:none;");
                        Q("#account_list").DbPageBind("statistic.StockAccountCollect.queryForBrand", queryParam);
                        break;
                    case 2:
                        Q("#qp_flag_id").SetAttr("style", "display:none;");
                        Q("#account_list").DbPageBind("statistic.StockAccountCollect.queryForClass", queryParam);
                        break;
                    case 3:
                        Q("#qp_flag_id").SetAttr("style", "display:none;");
                        Q("#account_list").DbPageBind("statistic.StockAccountCollect.queryForWarehouse", queryParam);
                        break;
                    case 4:
                        Q("#qp_flag_id").SetAttr("style", "display:none;");
                        Q("#account_list").DbPageBind2("statistic.StockAccountCollect.queryForGoods", goodsCustHeaders, queryParam);
                        break;
                    default:
                        break;
                }
            }
        }

        [MouseClick("#opt_query_mode>option")]
        void OnClickQueryMode(Element e) {
            // The mode comes from the option's mode attribute, 0 when missing; 1 hides the flag
            // filter and any other value shows it.
            searchType = e.AttrInt("mode", 0);
            if (searchType == 1) {
                Q("#qp_flag_id").SetAttr("style", "display:none;");
            } else {
                Q("#qp_flag_id").RemoveAttr("style");
            }
            LDB.Cfg["stock_account_day_list"] = searchType;

            Q("#btn_query_type").SetText(e.GetText());
        }

        [Command("#mnu_stock_change")]
        void OnCommandStockChange() {
            var currRow = Q("#account_list > tr:checked");
            var currType = Q("#zalnoza_type").IntegerValue;
            // Stock change detail needs a spec row, so only grouping 0 is allowed; with no checked
            // row nothing opens.
            if (currType != 0) {
                Alert("只有在按单品统计时才可查看明细"); return;
            }
            if(currRow == null) {return;}

            var wp = new StockChangeParams() {
                SpecId = currRow.GetData("spec_id", 0),
                Defect = currRow.GetData("defect", false),
                WarehouseId = currRow.GetData("warehouse_id", 0),
                startDay = Q("#start_day").DateValue.Value,
                endDay = Q("#end_day").DateValue.Value
            };
            DoModal<StockChangeWindow, StockChangeParams>(null, wp);
        }

        /// <summary>
        /// Each of the 16 positions takes one of the ten digits from a new Random, so the code is
        /// always 16 digits and may begin with 0.
        /// </summary>
        private string getCode(){
            string keyValue = string.Empty;
            string chars = "0123456789";
            Random rd = new Random();
            for (int i = 0; i < 16; i++) {
                keyValue += chars[rd.Next(10)];
            }

            return keyValue;
        }
    }
}
