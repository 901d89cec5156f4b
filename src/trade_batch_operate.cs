/*
 * Runs one batch operation over a set of orders described by query parameters and an optional id
 * list; a button name in args.Type chooses the operation. OnLoad shows the order count, reveals
 * that operation's panel of controls and prepares the reversal-reason dropdown. On confirm,
 * OnClickBtnOperate applies size limits and an optional password, and getRequireParams turns the
 * panel into a parameter dictionary with a numeric type code. The dictionary goes with the query
 * to one database procedure, directly when IsAsync is set, otherwise under DB.Protect behind a
 * progress window.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Filled by the caller. TradeCount drives the limits in OnClickBtnOperate, and Type must equal
    /// one of the button names in the switches. QueryParams and idList are forwarded unchanged to
    /// the database call.
    /// </summary>
    class TradeBatchOperateMainParams {
        public int TradeCount;
        public string Type;
        public string Info;
        //是否异步处理
        public bool IsAsync = true;
        //查询参数
        public Dictionary<string, object> QueryParams;
        public string[] idList;
     }
    [Window(View = "sales/trade_query/trade_batch_operate.html", Title = "订单批量处理", Style = Style.WS_CHILD | Style.WS_CAPTION | Style.WS_SYSMENU, Width = 500, Height = 300, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class TradeBatchOperateMainWindow : BaseWindow<TradeBatchOperateMainParams>
    {

        protected ErrorListWindow errorWin;
        
        private static Dictionary<string, int> typeCache;
        private static Dictionary<string, int> propertyCache;
        public TradeBatchOperateMainWindow()
        {
        }
        protected override void OnLoad()
        {
            int count = args.TradeCount;
            string type = args.Type;
            Q("#count_num").SetText(count);
            // Only types named in OnDisplayDiv reveal a panel. The refresh_warehouse,
            // refresh_logistics, cancel_sf_quick_consign and clear_bad types show none, and
            // getRequireParams reads no control for them.
            OnDisplayDiv(type);
            
            //绑定原因下拉列表
            Q("#sel_item").Xcall("bind_select", "setting.OperationReason.queryByClass",(int)OPER_REASON_TYPE.SALES_REVERT,false,false);
            // Preselects the reason id kept in LDB.Cfg under "reason_select_use_id_" plus the
            // SALES_REVERT number, or 0 when that key has no value.
            Q("#sel_item").SetValue(LDB.Cfg.Get("reason_select_use_id_" + (int)OPER_REASON_TYPE.SALES_REVERT, 0));
        }

        /// <summary>
        /// Unknown types match no case and leave every panel hidden. The two gift-removal types
        /// share the #recompute_gift panel and so read the same controls.
        /// </summary>
        void OnDisplayDiv(string type){
             switch (type)
            {
                case "btn_batch_operate_change_warehouse":
                   Q("#change_warehouse").SetStyleAttr("display", "block");
                    break;
                case "btn_batch_operate_change_logistics":
                    Q("#change_logistics").SetStyleAttr("display", "block");
                    break;
                case "btn_batch_operate_remove_gift":
                    Q("#recompute_gift").SetStyleAttr("display", "block");
                    break;
                case "btn_batch_operate_recompute_gift_process":
                    Q("#recompute_gift_process").SetStyleAttr("display", "block");
                    break;
                case "btn_batch_operate_change_flag":
                    Q("#change_flag").SetStyleAttr("display", "block");
                    break;
                case "btn_batch_operate_weight_split":
                    Q("#weight_split_div").SetStyleAttr("display", "block");
                    break;
                case "btn_batch_operate_remove_gift_by_raw_trade":
                    Q("#recompute_gift").SetStyleAttr("display", "block");
                    break;
                case "btn_batch_operate_volume_split":
                    Q("#volume_split_div").SetStyleAttr("display", "block");
                    break;
                case "btn_batch_operate_change_print":
                    Q("#print_div").SetStyleAttr("display", "block");
                    break;
                case "btn_batch_edit_label":
                    Q("#edit_label_div").SetStyleAttr("display", "block");
                    break;
                case "btn_batch_revert_stockout":
                    Q("#revert_stockout_div").SetStyleAttr("display", "block");
                    break;
            }
        }
        
        [Click("#btn_add")]
        void OnClickAdd()
        {
            // The dropdown is refreshed after the reason editor closes, whatever its result, so
            // changes made there show up.
            DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.SALES_REVERT);
            
            //重新绑定原因下拉列表
            Q("#sel_item").DbRefresh();
        }

        [SelectChanged("#revert_to_type")]
        void OnSelectChange()
        {
            // Only revert target 30 offers the release-stock option. Any other target hides it and
            // resets it to false, so getRequireParams sends is_release_reserve as false even if it
            // was ticked before switching.
            if (Q("#revert_to_type").IntegerValue == 30)
            {
                Q("#release_stock").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#release_stock").SetStyleAttr("display", "none");
                Q("#release_stock").SetValue(false);
            }
        }
        
        [Click("#btn_operate")]
        void OnClickBtnOperate()
        {
            int count = args.TradeCount;
            string type = args.Type;
            Dictionary<string, object> queryParams = args.QueryParams;
            if(!Confirm("确定要批量操作当前订单？")){
                return;
            }
            // Raw-trade gift removal has its own cap, checked after the confirm prompt: 3000
            // orders proceed and 3001 are refused before any input is read.
            if("btn_batch_operate_remove_gift_by_raw_trade".Equals(type) && count>3000){
                Alert("订单数量过多,修改风险较大,请缩小时间范围后分批执行");
                return;
            }
            
            //订单量大于一万，需要密码
            string pwdStr = null;
            // At 10000 orders or more a password prompt appears and its text is forwarded as
            // pwdStr; at 9999 pwdStr stays null. Cancelling the prompt aborts before any call.
            if (count >= 10000)
            {
                TextInput pwdText = new TextInput { Title = "请输入筛选批量处理密码:", Password = true };
                if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { pwdText }) != IDOK)
                {
                    return;
                }
                pwdStr = pwdText.Value;
            }
            
            bool isAsync = args.IsAsync;
            Dictionary<string,object> paramsDict = getRequireParams(type);
            // Null means getRequireParams has already shown a message for missing input, so
            // nothing is sent and the window stays open.
            if(paramsDict == null){
                return;
            }
            if(isAsync){
                // Both paths send the same arguments; isAsync itself is forwarded, so the
                // procedure receives the chosen mode.
                DB.Call("sales.TradeEdit.batchOperateTrade", paramsDict, queryParams, count, isAsync, pwdStr, args.idList);
                Alert("开始批量操作订单");
            }else{
                //同步批量修改进度推送
                SyncBatchOperateTaskWindow.Show(this, "0", "处理中...");
                try
                {
                    // DB.Protect wraps the blocking call using the message_pump_delay_exec_time
                    // setting, or 300000 when it is unset. The using block disposes it even if the
                    // call throws.
                    using (DB.Protect(true, DB.Cfg.Get("message_pump_delay_exec_time", 300000)))
                    {
                        DB.Call("sales.TradeEdit.batchOperateTrade", paramsDict, queryParams, count, isAsync, pwdStr, args.idList);
                    }
                    Alert("操作成功");
                    SyncBatchOperateTaskWindow.setValue("100");
                }
                finally
                {
                    // The progress window closes on both success and failure. An exception still
                    // propagates, so EndDialog(1) below runs only when the call returned.
                    SyncBatchOperateTaskWindow.close();
                }
                
            }
            // Both modes end with result 1 once the call is issued; the cancel and validation
            // paths above return without closing.
            EndDialog(1);
        }
        
        private Dictionary<string,object> getRequireParams(string type)
        {
            // Each case copies the current values of its panel's controls into named keys and adds
            // a fixed type code. A type with no case returns an empty dictionary, which the caller
            // still sends.
            Dictionary<string,object> paramsDict = new Dictionary<string, object>();
            switch (type)
            {
                case "btn_batch_operate_change_warehouse":
                    object warehouse = Q("#warehouse_id").GetValue();
                    paramsDict["warehouse_id"] = warehouse;
                    paramsDict["type"] = 4;
                    break;
                case "btn_batch_operate_change_logistics":
                    object logistics = Q("#logistics_id").GetValue();
                    paramsDict["logistics_id"] = logistics;
                    paramsDict["type"] = 5;
                    break;
                case "btn_batch_operate_remove_gift":
                    object giftType = Q("#gift_type").GetValue();
                    // recompute_type is fixed at 1 here and in the raw-trade case. The two cases
                    // read the same controls and differ only in the type code, 1 versus 14.
                    int recomputeType = 1;
                    object ruleSet = Q("#rule_set").GetValue();
                    object onlyGiftAutoRemove = Q("#only_remove_current_set").GetValue();
                    paramsDict["gift_type"] = giftType;
                    paramsDict["recompute_type"] = recomputeType;
                    paramsDict["rule_set_id"] = ruleSet;
                    paramsDict["only_remove_current_set"] = onlyGiftAutoRemove;
                    paramsDict["type"] = 1;
                    break;
                case "btn_batch_operate_recompute_gift_process":
                    object processGiftType = Q("#process_gift_type").GetValue();
                    paramsDict["process_gift_type"] = processGiftType;
                    paramsDict["type"] = 2;
                    break;
                case "btn_batch_operate_refresh_warehouse":
                    paramsDict["type"] = 8;
                    break;
                case "btn_batch_operate_refresh_logistics":
                    paramsDict["type"] = 9;
                    break;
                case "btn_batch_operate_change_flag":
                    object flagId = Q("#trade_flag").GetValue();
                    paramsDict["trade_flag"] = flagId;
                    paramsDict["type"] = 11;
                    break;
                case "btn_batch_operate_weight_split":
                    object weightSplit = Q("#weight_split").GetValue();
                    paramsDict["weight_split"] = weightSplit;
                    paramsDict["type"] = 13;
                    break;
                case "btn_batch_operate_remove_gift_by_raw_trade":
                    object giftTypeRaw = Q("#gift_type").GetValue();
                    int recomputeTypeRaw = 1;
                    object ruleSetRaw = Q("#rule_set").GetValue();
                    object onlyGiftAutoRemoveRaw = Q("#only_remove_current_set").GetValue();
                    paramsDict["gift_type"] = giftTypeRaw;
                    paramsDict["recompute_type"] = recomputeTypeRaw;
                    paramsDict["rule_set_id"] = ruleSetRaw;
                    paramsDict["only_remove_current_set"] = onlyGiftAutoRemoveRaw;
                    paramsDict["type"] = 14;
                    break;
                case "btn_batch_operate_volume_split":
                    object maxVolume = Q("#sales_split_max_volume").GetValue();
                    object minVolume = Q("#sales_split_min_volume").GetValue();
                    paramsDict["max_volume"] = maxVolume;
                    paramsDict["min_volume"] = minVolume;
                    paramsDict["type"] = 15;
                    break;
                case "btn_batch_operate_change_print":
                    object toPrintType = Q("#print_type").GetValue();
                    paramsDict["to_print_type"] = toPrintType;
                    paramsDict["type"] = 17;
                    break;
                case "btn_batch_edit_label":
                    object labels = Q("#labels").GetValue();
                    // Only a null labels value is refused; any non-null selection is sent as is,
                    // together with is_delete read as an integer.
                    if(labels == null)
                    {
                        Alert("未选中任何标签");
                        return null;
                    }
                    int isDelete = Q("#is_delete").IntegerValue;
                    paramsDict["labels"] = labels;
                    paramsDict["is_delete"] = isDelete;
                    paramsDict["type"] = 18;
                    break;
                case "btn_batch_revert_stockout":
                    int resonId = Q("#sel_item").IntegerValue;
                    // Reason id 0 means no reason was picked. The release flag comes from
                    // #release_stock, which OnSelectChange forces to false unless the target is
                    // 30.
                    if (resonId == 0)
                    {
                        Alert("请选择原因");
                        return null;
                    }
                    Element selOption = Q("#sel_item").SelectFirstOption();
                    bool isReleaseReserve = Q("#release_stock").BoolValue;
                    int revertToType = Q("#revert_to_type").IntegerValue;
                    paramsDict["reason_id"] = resonId;
                    paramsDict["revert_to_type"] = revertToType;
                    paramsDict["is_release_reserve"] = isReleaseReserve;
                    paramsDict["type"] = 19;
                    break;
                case "btn_batch_cancel_sf_quick_consign":
                    paramsDict["type"] = 20;
                    break;
                case "btn_batch_clear_bad":
                    paramsDict["type"] = 21;
                    break;
            }
            return paramsDict;
        }
    }
}
