/*
 * Handles incoming phone calls. A number arrives through args["telno"] or a manual search, and
 * HandleCall looks it up first as a trade and then as a customer, fills the panels and marks the
 * window busy. While busy, further numbers wait in callings. Saving a call record inserts it when
 * callId is 0, or updates it with a list of property changes otherwise, and then HandleNextCall
 * either takes the first waiting number or resets everything to idle. The fields customerId,
 * tradeId, callId and callProp carry the current call's context between handlers, and
 * double-clicking a history call loads it so the next save updates that record.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "crm/call_center/call_handle.html", Title = "呼叫处理", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
    class CallHandleWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// True when no call is on screen. While false, IncomingCall queues numbers instead of
        /// showing them, and only HandleNextCall with an empty queue sets it back to true.
        /// </summary>
        private bool idle = true;
        /// <summary>
        /// Record id of the past call being followed up. At 0, save inserts a new record. Only
        /// OnDbClickHisCall sets it to a record id; HandleCall resets it to 0.
        /// </summary>
        private int callId = 0;
        private int customerId = 0;
        private int tradeId = 0;

        /// <summary>
        /// Snapshot of the values of sel_prop1 to sel_prop20, taken when a history call is loaded
        /// and compared on save to describe edits. When empty, no change list is built; ClearInfo
        /// replaces it with an empty one.
        /// </summary>
        private Dictionary<string, string> callProp = new Dictionary<string, string>();
        /// <summary>
        /// Waiting numbers in arrival order, without duplicates; the first one is handled next.
        /// </summary>
        private List<string> callings;


        public CallHandleWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#call_reason").Xcall("bind_select", "setting.OperationReason.queryByClass", 5);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.CRM_CUSTOMER_PROP, string.Empty, "#crm_customer_prop", string.Empty, true);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.CALL_CENTER_PROP, string.Empty, "#call_center_prop", "：", true);
            ControlUtils.LoadCustomPropName(this, CustomAttrType.CALL_CENTER_PROP, string.Empty, "#his_call_prop", string.Empty, true);
            Q("#call_status").SetValue("空闲中",true).SetStyleAttr("color","blue",true);

            // With a telno argument the window opens straight onto that call. Otherwise the
            // listener is started or stopped to match the #startup checkbox.
            callings = new List<string>();
            if (args != null && args.ContainsKey("telno")) {
                IncomingCall((string)args["telno"]);
            } else {
                OnStartupChange();
            }
        }

        protected override void OnUnload()
        {
            // Sends port 0, the same value OnStartupChange sends when the checkbox is off.
            if (LDB.Cfg.Get("cfg_crm_callcenter_startup", false)) {
                Window.FromName("MainWindow").Xcall("RestartCallCenter",0);
            }
        }

        [GotFocus("#other_info [delay_fill]")]
        void OnLoadCallProp(Element e)
        {
            e.FillDelay(CustomAttrType.CALL_CENTER_PROP, e.AttrInt("src"));
        }


        private void IncomingCall(string telno)
        {
            // Strips a +86 or 0086 prefix so the number matches stored records and the queue, e.g.
            // +8612345678901 becomes 12345678901.
            if (telno.StartsWith("+86", StringComparison.Ordinal))
                telno = telno.Substring(3);
            else if (telno.StartsWith("0086", StringComparison.Ordinal)) {
                telno = telno.Substring(4);
            }
            // While busy, a new number is queued once. The indicator shows that number with the
            // queue length, e.g. a second waiting number appears as number(2).
            if (!idle) {
                if (!callings.Contains(telno)) {
                    callings.Add(telno);
                    Q("#call_callings").SetText(telno + "(" + callings.Count + ")",true).SetStyleAttr("display", "block", true);
                }
                return;
            }
            HandleCall(telno);
            Q("#edt_tel").SetValue(telno,true);
        }

        private void HandleCall(string telno)
        {
            // The trade lookup by phone comes first; its row carries trade_count and the customer
            // and trade ids.
            var row = DB.Row("crm.callcenter.CallHandle.salesTradeInfoGetByTel",telno);
            // Empties the handling notes and the extra-info widgets before the new call's data is
            // bound.
            ForEach(e => {
                e.SetValue(string.Empty,true);
            }, "#pt_handleinfo,#other_info>div>widget,#other_info>div>widget");
            Q("#trade_info").Xcall("clear_all");
            if (row != null) {
                Q("#trade_info").Bind(row, string.Empty, "crm.callcenter.CallHandle.salesTradeInfoGetByTel");
                Q("#trade_count").SetValue(row["trade_count"],true);
                // Ids are read back from the data bound to the trade panel, defaulting to 0 when
                // absent.
                customerId = Q("#trade_info").GetData("customer_id", 0);
                tradeId = Q("#trade_info").GetData("trade_id", 0);
                // BindTab hands telno and customerId to OnBindTab for the bottom tabs.
                this.BindTab("#bottom_tabs", OnBindTab, telno, customerId);
                Q("#btn_new_customer").SetStyleAttr("display", "none",true);
            } else {
                // Without a trade, the number is looked up as a customer. With neither, the
                // new-customer button is shown and both ids return to 0.
                row = DB.Row("crm_customer_telno_find",telno);
                Q("#trade_count").SetValue(0,true);
                if (row != null) {
                    customerId = (int)row["customer_id"];
                    this.BindTab("#bottom_tabs", OnBindTab, telno, customerId);
                    Q("#btn_new_customer").SetStyleAttr("display", "none",true);
                } else {
                    Q("#btn_new_customer").SetStyleAttr("display", "block",true);
                    this.BindTab("#bottom_tabs", OnBindTab, telno, 0);
                    customerId = 0;
                    tradeId = 0;
                }
            }
            Q("#call_status").SetValue("忙碌中",true).SetStyleAttr("color", "red",true);
            Q("#btn_save").SetText("保存来电记录",true); 
            Q("#tb_handle_history").ListViewClear();
            Q("#call_loadstatus").SetText(string.Empty,true);
            // Every newly handled call starts as a new record, so the next save inserts.
            callId = 0; 
            idle = false;
        }

        private void HandleNextCall()
        {
            // Empty queue: every panel, both ids and the indicators are reset and the window goes
            // back to idle.
            if (callings.Count == 0) {
                ClearInfo();
                this.UnbindTab("#bottom_tabs");
                Q("#call_status").SetValue("空闲中",true);
                Q("#call_status").SetStyleAttr("color", "blue",true);
                Q("#trade_count").SetValue("0",true);
                Q("#call_loadstatus").SetText(string.Empty,true);
                Q("#tb_handle_history").ListViewClear();
                Q("#btn_save").SetText("保存来电记录",true); 
                Q("#call_callings").SetStyleAttr("display", "none",true);
                Q("#btn_new_customer").SetStyleAttr("display", "none",true); 
                Q("#call_callings").SetStyleAttr("display", "none",true); 
                Q("#edt_tel").SetValue(string.Empty,true);
                customerId = 0;
                tradeId = 0;
                idle = true; 
                return;
            }
            // The head of the queue is handled and then removed. The indicator then shows the new
            // head with the remaining count, or hides when nothing is left.
            var telno = callings[0];
            HandleCall(telno);
            Q("#edt_tel").SetValue(telno,true);
            callings.RemoveAt(0);
            if (callings.Count == 0)
                Q("#call_callings").SetStyleAttr("display", "none",true);
            else
                Q("#call_callings").SetText(callings[0] + "(" + callings.Count + ")",true).SetStyleAttr("display", "block",true);
        }

        #region 修理单
        [Command("#btn_new_repair")]
        void OnClickRepairOrder()
        {
        }
        #endregion

        #region 事由

        [Click("#btn_reason")]
        void OnClickReason()
        {
            // The reason list is reloaded after the modal so reasons edited there appear in the
            // select.
            DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.INCOMING_CALL);
            Q("#call_reason").DbRefresh();
        }

        #endregion

        #region 查询

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Panels are cleared first. An empty number stops here, which leaves customerId,
            // tradeId and the busy state as they were.
            ClearInfo();
            var telno = Q("#edt_tel").StringValue.Trim();
            if (string.IsNullOrEmpty(telno))
            {
                return;
            }
            HandleCall(telno);
        }
        #endregion

        #region 底部标签

        /// <summary>
        /// Called by BindTab for the tab being shown. The customer and case tabs bind only when
        /// customerId is non-zero; the history tabs query by phone number, each under its own
        /// parameter key.
        /// </summary>
        void OnBindTab(string name, Element el, string telno, int customerId)
        {
            switch (name) {
                case "customer_info":
                    if (customerId != 0) {
                        el.Q("#customer_info").DbBind("crm.Customer.get", customerId);
                    } 
                    break;
                case "his_call":
                    var callQueryParam = new Dictionary<string, object>() { { "mobile", telno } };
                    el.Q("#his_call").DbBind("crm.callcenter.CallQuery.query", callQueryParam);
                    break;
                case "his_repair":
                    var repairQueryParam = new Dictionary<string, object>() { { "from_mobile", telno } };
                    el.Q("#his_repair").DbBind("sales_repair_query", repairQueryParam);
                    break;
                case "his_trade":
                    var tradeQueryParam = new Dictionary<string, object>() { { "phone_no", telno } };
                    Q("#his_trade").DbBind("sales.TradeQuery.query", 0, tradeQueryParam);
                    break;
                case "his_sellback":
                    var sellBackParam = new Dictionary<string, object>() { { "return_telno", telno } };
                    Q("#his_sellback").DbBind("aftersales.refund.Refund.query", 0, sellBackParam);
                    break;
                case "his_case":
                     if (customerId != 0) {
                        var caseQueryParams = new Dictionary<string, object>() { { "object_id", customerId } };
                        Q("#his_case").DbBind("oa.Task.query", caseQueryParams);
                    }
                     break;
                default:
                    return;
            }
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Rebinds the tabs with the number currently in the phone box and the current
            // customer.
            var telno = Q("#edt_tel").Value;
            this.BindTab("#bottom_tabs", OnBindTab, telno, this.customerId);
        }
        #endregion

        #region 保存
        [Click("#btn_save")]
        void OnSave()
        {
            var telno = Q("#edt_tel").StringValue;
            // Numbers shorter than 7 characters are rejected, e.g. a 6-digit entry.
            if (string.IsNullOrEmpty(telno) || telno.Length<7) {
                Alert("无效的电话号码");
                return;
            }
            var changes = new List<string>();
            //是否修改过？
            if (callProp.Count != 0) {
                for (var i = 1; i <= 20; i++) {
                    if (callProp["prop" + i] == Q("#sel_prop" + i).StringValue) {
                        continue;
                    }
                    var change = Q("#call_center_prop" + i).Value + "从" + callProp["prop" + i] + " 改为" + Q("#sel_prop" + i).Value;
                    changes.Add(change);
                }
            }
            // Editable fields from both panels are merged into one parameter set, together with
            // the current ids, trade number and handling text.
            var callInfo = Q("#call_info").Inputs("[field]:not([not_update]):not([not_insert])");
            var otherInfo = Q("#other_info").Inputs("[field]:not([not_update]):not([not_insert])");
            callInfo["customer_id"] = customerId;
            callInfo["trade_id"] = tradeId;
            callInfo["trade_no"] = Q("[field='trade_no']").Value;
            callInfo["handle_info"] = Q("[field='handle_info']").Value;
            callInfo.Append(otherInfo);
            // At callId 0 a new record is inserted; otherwise the loaded record is updated with
            // the change list. In both cases the window then moves on to the next waiting call.
            if (callId == 0) {
                DB.Exec("crm.callcenter.CallHandle.insertCallList", callInfo);
                Alert("新建成功");
            } else {
                DB.Exec("crm.callcenter.CallHandle.updateCallList", callId, callInfo, changes);
                Alert("修改成功");
            }
            this.HandleNextCall();
        }
        #endregion

        /// <summary>
        /// Empties the input widgets and data panels and drops the property snapshot. It leaves the
        /// ids and the idle flag untouched.
        /// </summary>
        private void ClearInfo()
        {
            ForEach(e => {
                e.SetValue(string.Empty,true);
            }, "#pt_handleinfo,#other_info>div>widget,#other_info>div>widget");
            ForEach(e => {
                e.Xcall("clear_all");
            }, "#trade_info,#customer_info,#his_trade,#his_call,#his_sellback");
            callProp = new Dictionary<string, string>();
        }

        [ClickTR("#his_call")]
        void OnClickHisCall()
        {
            var row = Q("#his_call > tr:checked");
            if (row == null) {
                return;
            }
            // Shows the notes of the clicked history call; 26 is the note type passed for call
            // records.
            var callId = row.GetData("rec_id", 0);
            Q("#tb_handle_history").DbBind("setting.CommonNote.queryByOrder", 26, callId);
        }


        [DblClickTR("#his_call")]
        void OnDbClickHisCall()
        {
            // Loads a past call for follow-up. It rebinds that call's trade, fills other info from
            // the call detail, and snapshots the 20 property selects for change detection on save.
            // It also sets callId so the next save updates this record instead of inserting.
            var row = Q("#his_call > tr:checked");
            if (row == null) {
                return;
            }
            var callId = row.GetData("rec_id", 0);
            var tradeId = row.GetData("trade_id", 0);
            var callNo = row.Field("call_no").StringValue;

            var el = Q("#trade_info");
            var tradeRow = DB.Row("sales.TradeQuery.get", tradeId);
            // The trade panel changes only when the trade exists, but tradeId is still taken from
            // the row, even when it is 0.
            if(tradeRow!=null)
                el.Bind(tradeRow, string.Empty, "crm.callcenter.CallHandle.salesTradeInfoGetByTel");

            Q("#other_info").Bind("crm.callcenter.CallQuery.detail", callId);

            for (var i = 1; i <= 20; i++) {
                callProp["prop" + i] = Q("#sel_prop" + i).StringValue;
            }
            this.tradeId = tradeId;
            this.callId = callId;
            // The button label marks that saving will append to the loaded record.
            Q("#btn_save").SetText("追加处理来电记录",true);
            Q("#call_loadstatus").SetText("已加载来电进度,编号：" + callNo,true);
        }

        [Click("#btn_select_trade")]
        void OnClickSelectTrade()
        {
            var telno = Q("#edt_tel").StringValue;
            var param = new Dictionary<string, object>();
            if (string.IsNullOrEmpty(telno)) {
                param = new Dictionary<string, object>() { { "phone_no", telno } };
            }
        }
        #region 后续操作

        /// <summary>
        /// 下一个
        /// </summary>
        [Click("#btn_next")]
        void OnClickNext()
        {
            this.HandleNextCall();
        }
        /// <summary>
        /// 打开订单详情
        /// </summary>
        [Click("#btn_show_trade_detail")]
        void OnClickShowTradeDetail()
        {
            // A linked trade is required; tradeId comes from HandleCall or from a double-clicked
            // history call.
            if (tradeId == 0) {
                Alert("尚未关联订单！");
                return;
            }
            DoModal<TradeInfoWindow, int>(null, tradeId);
        }

        /// <summary>
        /// 新建售后单
        /// </summary>
        [Command("#btn_new_case")]
        void OnCommandNewCase()
        {
            if (tradeId==0) {
                Alert("请选择关联订单");
                return;
            }
            // Task parameters are taken from the trade panel: ids from its row data (0 when
            // missing), names from its displayed fields, and the order id from tradeId.
            TaskParams paramss = new TaskParams();

            var el = Q("#trade_info");
            paramss.orderType = 1;
            paramss.orderID = tradeId;
            paramss.orderNO = el.Field("trade_no").StringValue;
            paramss.shopID = el.GetData("shop_id", 0);
            paramss.shopName = el.Field("shop_id").StringValue;
            paramss.objectId = el.GetData("customer_id", 0);
            paramss.objectName = el.Field("buyer_nick").StringValue;
            paramss.objectType = 3;
            paramss.warehouseID = el.GetData("warehouse_id", 0);
            DoModal<NewServiceCaseWindow, TaskParams>(null, paramss);
        }

        /// <summary>
        /// 新建销售换货单/退货单
        /// </summary>
        [Command("#btn_new_sellback")]
        void OnCommandSellback()
        {
            if (tradeId == 0) {
                Alert("请选择关联订单");
                return;
            }
            // The trade is read again from the database. Type 7 trades are refused with a message
            // that points to the cash-return function.
            Row row = DB.Row("sales.TradeQuery.get", tradeId);
            if (row==null) {
                Alert("订单不存在");
                return;
            }
            int tradeType = row["trade_type"].ToInteger();
            if (tradeType == 7) {
                Alert("现款销售单据请使用现款退货功能");
                return;
            }
            var refundParam = new RefundParams {
                TradeId = tradeId
            };
            DoModal<RefundWindow, RefundParams>(null, refundParam);
        }

        /// <summary>
        /// 新建登记单
        /// </summary>
        [Command("#btn_new_trade")]
        void OnCommandNewTrade()
        {
            var telno = Q("#edt_tel").StringValue;
            if (telno == string.Empty) {
                Alert("电话号码不能为空");
                return;
            }
            // customerId may be 0 for a caller not yet known as a customer.
            var tradeparam = new TradeManualParams {
                CustomerId = customerId,
                CustomerTelno = telno
            };
            DoModal<TradeManualWindow, TradeManualParams>(null, tradeparam);
        }

        /// <summary>
        /// 新建客户
        /// </summary>
        [Click("#btn_new_customer")]
        void OnClickNewCustomer()
        {
            if (customerId != 0) {
                Alert("客户已存在");
                return;
            }
            var telno = Q("#edt_tel").StringValue;
            if (telno==string.Empty) {
                Alert("电话号码不能为空");
                return;
            }
            var param = new Dictionary<string, object>();
            param.Add("mobile", telno);
            // Only when the customer dialog returns IDOK is the number looked up again. If a
            // customer is found, the id and tabs are updated and the button is hidden.
            if (DoModal<CustomerEditWindow, Dictionary<string, object>>(null, param) != IDOK) {
                return;
            }
			
			var row = DB.Row("crm_customer_telno_find",telno);
            if (row!=null) {
                customerId = (int)row["customer_id"];
                this.BindTab("#bottom_tabs",OnBindTab,telno,customerId);
                Q("#btn_new_customer").SetStyleAttr("display", "none",true); 
            }
        }
        /// <summary>
        /// 保存客户信息
        /// </summary>
        [Click("#btn_save_cusinfo")]
        void OnClickSaveCusInfo()
        {
            if (customerId == 0) {
                Alert("客户不存在");
                return;
            }
            // Writes the editable customer fields back to the customer shown for the current call.
            var param = Q("#customer_info").Inputs("[field]:not([not_update]):not([not_insert])");
            DB.Call("crm.Customer.update", customerId, param);
            Alert("保存成功");
        }

        #endregion

        #region 设置

        [Click("#btn_service_setting")]
        void OnClickSetService()
        {
            MakeWindow("CallCenterSettingWindow", null);
        }

        [SelectChanged("#startup")]
        void OnStartupChange()
        {
            // Unchecked sends port 0 instead of the configured port; checked sends the configured
            // port to RestartCallCenter.
            var startup = Q("#startup").BoolValue;
            var port = LDB.Cfg.Get("cfg_crm_callcenter_port", 0);
            if (!startup) {
                port = 0;
            }
            Window.FromName("MainWindow").Xcall("RestartCallCenter", port);
        }

        #endregion

    }
}
