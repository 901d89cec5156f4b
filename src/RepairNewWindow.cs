/*
 * Runs a dialog that either creates a repair order (args.repairId is 0) or loads, shows and edits
 * an existing one, optionally locking fields by args.status. The user fills sender, goods and
 * return fields by hand or from modal pickers for trades, customers, goods specs and reasons, and
 * can have an address string parsed. Two fields carry state across handlers: repairId, and
 * oldNickname, which OnSave compares with the nickname box to tell a typed-in buyer from a
 * selected one. Trade, customer and spec ids ride as element data and are merged into the form
 * values sent by one save call. Four remember toggles keep the last shop, warehouse, reason and
 * logistics choice in LDB.Cfg and prefill them for new orders.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using fastJSON;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "aftersales/repair/repair_new.html", Title = "新建保修单", Style = Style.WS_OVERLAPPED, Width = 1000, Height = 810)]
    public class RepairNewWindow : BaseWindow<RepairModifyParams>
    {
        /// <summary>
        /// Copied from args on load; 0 means a new order. OnSave sends it as repair_id, uses it for
        /// the duplicate check and picks the new or edit message prefix by it.
        /// </summary>
        private int repairId;
        /// <summary>
        /// Nickname last filled from the database or a picker. OnSave treats any other value in
        /// #nick_name as a buyer not picked from the system.
        /// </summary>
        private string oldNickname = string.Empty;       

        public RepairNewWindow()
            : base()
        {

        }

        /// <summary>
        /// Edit mode binds the stored order first. After that the remember settings run for both
        /// modes, and their prefills are applied only to new orders so an edited order keeps its
        /// stored values.
        /// </summary>
        protected override void OnLoad()
        {
            repairId = args.repairId;
            if (args.repairId != 0)
            {
                SetTitle( "修改保修单");
                Row row = DB.Row("aftersales.repair.TradeRepairQ.get",
                                 args.repairId);
                Q("#repair_new_info").Bind(row);

                // Stored in oldNickname as well, so an untouched nickname is not taken as a new
                // customer on save.
                string nickName = (string)DB.Call("aftersales.repair.TradeRepairQ.getUnFuzzyInfo", args.repairId, "nickname", 0, 0, string.Empty);
                Q("#nick_name").SetValue(nickName, true);
                oldNickname = nickName;

                // The ids are kept as data on #trade_info because OnSave reads them from there.
                // The goods list is bound only for a nonzero trade id.
                if (row.ContainsKey("trade_id") && row["trade_id"].ToInteger() != 0)
                {
                    Q("#trade_info").SetData("trade_id", row["trade_id"], true);
                    Q("#goods_list").DbBind("sales.TradeQuery.getTradeOrders", row["trade_id"]);
                }
                if (row.ContainsKey("customer_id") && row["customer_id"].ToInteger() != 0)
                {
                    Q("#trade_info").SetData("customer_id", row["customer_id"], true);
                }

                // Saved as from_spec_id in OnSave unless a goods pick replaces it.
                Q("#goods_info").SetData("from_spec_id", row["from_spec_id"], true);
               
                // Only edits are locked by status. New orders keep every field enabled.
                UpdateUI(args.status);
            }

            // A missing key counts as on here. Every key is written back by rememberProcsss or
            // closeProcsss, so OnSave's reads with a default of false always find a stored value.
            if (LDB.Cfg.Get("rememberInput_shop", true))
            {
                if (args.repairId == 0)
                {
                    Q("#shop_id").SetValue(LDB.Cfg.Get("rememberInput_shop_value", 0), true);
                }
                rememberProcsss ("shop");
            }
            else
                closeProcsss("shop");
            if (LDB.Cfg.Get("rememberInput_warehouse", true))
            {
                if (args.repairId == 0)
                {
                    Q("#rcv_warehouse_id").SetValue(LDB.Cfg.Get("rememberInput_warehouse_value", 0), true);
                }
                rememberProcsss("warehouse");
            }
            else
                closeProcsss("warehouse");
            if (LDB.Cfg.Get("rememberInput_reason", true))
            {
                if (args.repairId == 0)
                {
                    Q("#repair_type").SetValue(LDB.Cfg.Get("rememberInput_reason_value", 0), true);
                }
                rememberProcsss("reason");
            }
            else
                closeProcsss("reason");
            if (LDB.Cfg.Get("rememberInput_logistics", true))
            {
                if (args.repairId == 0)
                {
                    Q("#to_logistics_id").SetValue(LDB.Cfg.Get("rememberInput_logistics_value", 0), true);
                }
                rememberProcsss("logistics");
            }
            else
                closeProcsss("logistics");
        }

        protected override void OnUnload()
        {

        }

        /// <summary>
        /// Status 20 or below changes nothing. Above that, info widgets, buttons and #error_remark
        /// are disabled and #btn_check hidden. For 30, 35 or 40 the return section is enabled
        /// again, with #to_logistics_id disabled. Any other value, e.g. 50, also hides #btn_save,
        /// so the order cannot be saved.
        /// </summary>
        private void UpdateUI(int status)
        {
            if (status <= 20) return;

            FindAll("#repair_new_info widget").ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true));
            FindAll("#repair_new_info btn").ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true));
            ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true), "#error_remark");
            Q("#btn_check").SetStyleAttr("display", "none", true);

            if (status == 30 || status == 35 || status == 40)
            {
                // Here the disabled flag is passed as the second argument, which clears it, where
                // the calls above pass it first to set it.
                Q("#copy_address").SetState(0, ElementState.STATE_DISABLED, true);
                FindAll("#post_back_info widget").ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true));
                FindAll("#post_back_info btn").ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true));
                ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true), "#to_logistics_id");
            }
            else
            {
                Q("#btn_save").SetStyleAttr("display", "none", true);
            }
        }

        /// <summary>
        /// The dropdown is refreshed after the reason editor closes so reasons added there can be
        /// chosen at once.
        /// </summary>
        [Click("#btn_check_repair_type")]
        private void OnClickRepairType()
        {
            DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.REPAIR, null);
            Q("#repair_type").DbRefresh();
        }

        /// <summary>
        /// Same pattern for fault types, refreshing #error_type.
        /// </summary>
        [Click("#btn_check_error_type")]
        private void OnClickRepairErrorType()
        {
            DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.REPAIR_FAULT, null);
            Q("#error_type").DbRefresh();
        }

        [Click("#btn_select_trade")]
        void OnClickSelectTrade(Element e)
        {
            // Trades are limited to the listed status codes and to the warehouse and shop now
            // chosen in the form.
            TradeSelectParams a = new TradeSelectParams() { TradeStatus = new[] { 95, 99, 101, 110 }, windowType = 1, WarehouseId = Q("#rcv_warehouse_id").IntegerValue, ShopId = Q("#shop_id").IntegerValue };
            // Any result other than IDOK leaves the form as it was.
            if (DoModal<TradeSelectWindow, TradeSelectParams>(null, a, null) != IDOK) return;
            
            IDictionary<string, object> row = (IDictionary<string, object>)DB.Call("sales.TradeQuery.get", a.TradeId);
            IDictionary<string, object> unfuzzyInfoRow = null;
            string adrStr = string.Empty;
            // On a failed call the alert shows and unfuzzyInfoRow stays null, so the contact
            // fields keep their old values. adrStr stays empty, which still clears #from_adr
            // below.
            try
            {
                unfuzzyInfoRow = (IDictionary<string, object>)DB.Call("sales.TradeQuery.getAllUnFuzzyInfo", a.TradeId,"receiver_name",0,0,string.Empty);
                adrStr = (string)DB.Call("sales.TradeQuery.getUnFuzzyInfo", a.TradeId, "receiver_address", 0, 0, string.Empty);
            }
            catch (Exception ex)
            {
                Alert("解密信息失败：" + ex.Message);
            }
            if (unfuzzyInfoRow != null)
            {
                // The input filter is dropped while the value is set and then put back, so a
                // stored value with characters outside the filter is not rejected.
                Q("#from_mobile").RemoveAttr("filter", true);//移除输入限制
                Q("#from_tel").RemoveAttr("filter", true);//移除输入限制
                Q("#from_mobile").SetValue(unfuzzyInfoRow["receiver_mobile"], true);
                Q("#from_tel").SetValue(unfuzzyInfoRow["receiver_telno"], true);
                Q("#from_mobile").SetAttr("filter", "*0~9-[]", true);//限制手机输入
                Q("#from_tel").SetAttr("filter", "*0~9-+", true);//限制固话输入
                Q("#from_name").SetValue(unfuzzyInfoRow["receiver_name"], true);
                Q("#nick_name").SetValue(unfuzzyInfoRow["buyer_nick"], true);
            }
            Q("#trade_no").SetValue(row["trade_no"], true);
            Q("#from_province").SetValue(row["receiver_province"], true);
            Q("#from_city").SetValue(row["receiver_city"], true);
            Q("#from_district").SetValue(row["receiver_district"], true);
            Q("#from_adr").SetValue(adrStr, true);//收件地址
            Q("#pay_time").SetValue(row["pay_time"], true);
            Q("#shop_id").SetValue(row["shop_id"], true);
            // Both ids are stored for OnSave. A chosen trade replaces any earlier customer id.
            Q("#trade_info").SetData("trade_id", a.TradeId, true).SetData("customer_id", a.CustomerId, true);
            // Taking the filled nickname as the baseline keeps OnSave from treating this buyer as
            // new.
            oldNickname = Q("#nick_name").StringValue;
 
            Q("#goods_list").DbBind("sales.TradeQuery.getTradeOrders", a.TradeId);
            // Checking the child at index 1 lets the :checked query below find a row, so the first
            // goods line fills the spec fields.
            Q("#goods_list").Child(1).SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED, 0, true);
            Element tr = Q("#goods_list > tr:checked");
            GetFieldAddGoodsInfo(tr);
        }

        /// <summary>
        /// Runs only when args.status is exactly 20; any other value returns with no change.
        /// </summary>
        [Command("#add_goods_info")]
        [DblClickTR("#goods_list")]
        private void AddGoodsInf()
        {
            if (args.status != 20) return;
            Element tr = Q("#goods_list > tr:checked:not(.header)");
            GetFieldAddGoodsInfo(tr);
        }

        [Click("#btn_select_customer")]
        private void OnSelectCustomer()
        {
            CustomerSelectParams a = new CustomerSelectParams();
            if (DoModal<CustomerSelectWindow, CustomerSelectParams>(null, a, null) != IDOK) { return; }
            Row row;
            Row unfuzzyInfoRow = null;
            // A nonzero AddressID picks the address record for both the plain and the decrypted
            // query; otherwise the customer record is used.
            if (a.AddressID != 0)
            {
                row = DB.Row("crm.Customer.getAddressAdapter", a.AddressID);
            }
            else
            {
                row = DB.Row("crm.Customer.get", a.CustomerId);
            }                
            try
            {
                if (a.AddressID != 0)
                {
                    unfuzzyInfoRow = DB.Row("crm.Customer.getAddressAllUnFuzzyInfo", a.AddressID, string.Empty);
                }
                else
                {
                    unfuzzyInfoRow = DB.Row("crm.Customer.getAllUnFuzzyInfo", a.CustomerId, string.Empty);
                }
            }
            catch
            {
                Alert("解密客户信息失败，请手动输入客户信息！");
            }

            if (unfuzzyInfoRow != null)
            {
                Q("#from_mobile").RemoveAttr("filter", true);//移除输入限制
                Q("#from_tel").RemoveAttr("filter", true);//移除输入限制
                Q("#from_mobile").SetValue(unfuzzyInfoRow["receiver_mobile"], true);
                Q("#from_tel").SetValue(unfuzzyInfoRow["receiver_telno"], true);
                Q("#from_mobile").SetAttr("filter", "*0~9-[]", true);//限制手机输入
                Q("#from_tel").SetAttr("filter", "*0~9-+", true);//限制固话输入
                Q("#from_name").SetValue(unfuzzyInfoRow["receiver_name"], true);
                Q("#from_adr").SetValue(unfuzzyInfoRow["receiver_address"], true);
                Q("#nick_name").SetValue(unfuzzyInfoRow["buyer_nick"], true);
            }
            
            // Zip and region fields come from the plain row and are set even when decryption
            // failed.
            Q("#from_zip").SetValue(row["zip"], true);
            Q("#from_province").SetValue(row["province"], true);
            Q("#from_city").SetValue(row["city"], true);
            Q("#from_district").SetValue(row["district"], true);
            Q("#trade_info").SetData("customer_id", a.CustomerId, true);
            // As in trade selection, the filled nickname becomes the baseline for OnSave.
            oldNickname = Q("#nick_name").StringValue;
        }

        /// <summary>
        /// Copies spec number, goods number and names from the row's field cells. The row's spec_id
        /// data goes to #goods_info, where OnSave reads it as from_spec_id; a row without it stores
        /// 0.
        /// </summary>
        private void GetFieldAddGoodsInfo(Element tr)
        {
            Q("#spec_no").SetValue(tr.Q("[field=spec_no]").Value, true);
            Q("#goods_no").SetValue(tr.Q("[field=goods_no]").Value, true);
            Q("#goods_name").SetValue(tr.Q("[field=goods_name]").Value, true);
            Q("#spec_name").SetValue(tr.Q("[field=spec_name]").Value, true);
            Q("#goods_info").SetData("from_spec_id", tr.GetData("spec_id", 0), true);
        }

        [Click("#copy_address")]
        void OnBtnCopyAddress()
        {
            // Copies every sender field into the matching return field, wrapping the phone fields
            // in the same filter removal and restore as the pickers.
            Q("#to_mobile").RemoveAttr("filter", true);//移除输入限制
            Q("#to_tel").RemoveAttr("filter", true);//移除输入限制
            Q("#to_mobile").SetValue(Q("#from_mobile").Value, true);
            Q("#to_tel").SetValue(Q("#from_tel").Value, true);
            Q("#to_mobile").SetAttr("filter", "*0~9-[]", true);//限制手机输入
            Q("#to_tel").SetAttr("filter", "*0~9-+", true);//限制固话输入
            Q("#to_name").SetValue(Q("#from_name").Value, true);
            Q("#to_adr").SetValue(Q("#from_adr").Value, true);
            Q("#to_province").SetValue(Q("#from_province").Value, true);
            Q("#to_city").SetValue(Q("#from_city").Value, true);
            Q("#to_district").SetValue(Q("#from_district").Value, true);
            Q("#to_zip").SetValue(Q("#from_zip").Value, true);
            Q("#to_logistics_id").SetValue(Q("#from_logistics_id").Value, true);
            Q("#remark_back").SetValue(Q("#remark_from").Value, true);
        }

        [Click("#get_goods_spec_no")]
        void OnBtnGetGoodsInfo()
        {
            GoodsSpecSelectParams a = new GoodsSpecSelectParams();

            // Spec number and name come from the picker; goods name and number are looked up by
            // the spec id, which also replaces from_spec_id.
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, a, null) != IDOK) return;
            Q("#spec_no").SetValue(a.SpecInfo.SpecNO, true);
            Q("#spec_name").SetValue(a.SpecInfo.SpecName, true);
            Row goodsRow = DB.Row("goods.GoodsSpec.get", a.SpecInfo.SpecId);
            Q("#goods_name").SetValue(goodsRow["goods_name"], true);
            Q("#goods_no").SetValue(goodsRow["goods_no"], true);
            Q("#goods_info").SetData("from_spec_id", a.SpecInfo.SpecId, true);
        }

        /// <summary>
        /// One handler for both buttons; the clicked button's id decides whether the order is also
        /// checked. Each guard alerts, focuses the field where it has one, and returns, so only the
        /// first failing rule is reported.
        /// </summary>
        [Click("#btn_save,#btn_check")]
        private void OnSave(Element btn)
        {
            if (!Validate(null, true)) return;
            // The all-zero datetime string is what an empty purchase time holds, so it counts as
            // missing.
            if (Q("#pay_time").StringValue == "0000-00-00 00:00:00")
            {
                Alert("请输入购买时间");
                return;
            }
            if (Q("#nick_name").StringValue == string.Empty)
            {
                Alert("请选择客户网名");
                Q("#nick_name").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            if (Q("#repair_type").IntegerValue == 0)
            {
                Alert("请选择保修原因");
                Q("#repair_type").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            if (Q("#spec_no").StringValue == string.Empty)
            {
                Alert("请选择商家编码");
                Q("#spec_no").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            if (Q("#error_type").IntegerValue == 0)
            {
                Alert("请选择故障类型");
                Q("#error_type").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            // A '*' in a return field is allowed only while the element carries the fuzzy
            // attribute; typed text with '*' is refused.
            if (Q("#to_name").StringValue.Contains("*") && !Q("#to_name").AttrExists("fuzzy"))
            {
                Alert("寄出姓名不能带*");
                Q("#to_name").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            if (Q("#to_mobile").StringValue.Contains("*") && !Q("#to_mobile").AttrExists("fuzzy"))
            {
                Alert("寄出手机不能带*");
                Q("#to_mobile").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            if (Q("#to_tel").StringValue.Contains("*") && !Q("#to_tel").AttrExists("fuzzy"))
            {
                Alert("寄出固话不能带*");
                Q("#to_tel").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }
            if (Q("#to_adr").StringValue.Contains("*") && !Q("#to_adr").AttrExists("fuzzy"))
            {
                Alert("寄出地址不能带*");
                Q("#to_adr").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            Dictionary<string, string> customerInfo = new Dictionary<string, string>();

            // A changed nickname must be confirmed and then fills customerInfo with the sender's
            // details. A non-empty customerInfo is sent to the save call and also skips the
            // duplicate check below.
            if (!Q("#nick_name").StringValue.Equals(oldNickname))
            {
                if (!Confirm("未在系统里选客户，是否继续创建新订单？")) { return; }

                customerInfo["shop_id"] = Q("#shop_id").StringValue;
                customerInfo["buyer_nick"] = Q("#nick_name").StringValue;
                customerInfo["receiver_mobile"] = Q("#from_mobile").StringValue;
                customerInfo["receiver_telno"] = Q("#from_tel").StringValue;
                customerInfo["receiver_name"] = Q("#from_name").StringValue;
                // Region ids come from the selected option's value attribute rather than the
                // display text.
                customerInfo["province_id"] = Q("#from_province").SelectedOption().Attr("value");
                customerInfo["city_id"] = Q("#from_city").SelectedOption().Attr("value");
                customerInfo["district_id"] = Q("#from_district").SelectedOption().Attr("value");
                customerInfo["receiver_address"] = Q("#from_adr").StringValue;
                customerInfo["receiver_zip"] = Q("#from_zip").StringValue;
            }

            int customerId = Q("#trade_info").GetData("customer_id", 0).ToInteger();

            // Only new orders with a selected customer are checked for an unfinished order with
            // the same sender; continuing needs confirmation.
            if (repairId == 0 && customerInfo.Count == 0)
            {
                Row repairRow = DB.Row("aftersales.repair.TradeRepairQ.historyOrder", string.Empty, customerId, repairId);//判断是否已有保修单
                if(repairRow["customer_repeat"].ToBool() && !Confirm("存在有相同寄件人未完成的保修单，是否继续？"))   
                {
                    return;
                }
            }           

            // Inputs marked not_update or not_insert are left out. The id keys set next override
            // any input value of the same name.
            Dictionary<string, object> values = this.Inputs("[field]:not([not_update]):not([not_insert])");
            values["trade_id"] = Q("#trade_info").GetData("trade_id", 0);
            values["customer_id"] = customerId;
            values["from_spec_id"] = Q("#goods_info").GetData("from_spec_id", 0);
            values["repair_id"] = repairId;

            bool isCheck = btn.Attr("id") == "btn_check";
            // If this call throws, the steps below do not run, so no remembered value is saved and
            // the dialog stays open.
            DB.Call("aftersales.repair.TradeRepair.repairEdit", values, isCheck, customerInfo);
            string preStr = repairId == 0 ? "新建" : "修改";
            Alert(preStr+(isCheck ? "并审核成功" : "成功"));
            // Remembered values are stored only after a successful save, and only for toggles now
            // on.
            if (LDB.Cfg.Get("rememberInput_shop", false))
            {
                LDB.Cfg.Set("rememberInput_shop_value", Q("#shop_id").IntegerValue);
            }
            if (LDB.Cfg.Get("rememberInput_warehouse", false))
            {
                LDB.Cfg.Set("rememberInput_warehouse_value", Q("#rcv_warehouse_id").IntegerValue);
            }
            if (LDB.Cfg.Get("rememberInput_reason", false))
            {
                LDB.Cfg.Set("rememberInput_reason_value", Q("#repair_type").IntegerValue);
            }
            if (LDB.Cfg.Get("rememberInput_logistics", false))
            {
                LDB.Cfg.Set("rememberInput_logistics_value", Q("#to_logistics_id").IntegerValue);
            }
            EndDialog(1);
        }

        // 地址解析
        [Click("#btn_from_addr_extract, #btn_to_addr_extract")]
        private void OnClickExtractAddr(Element e)
        {
            string attrId = e.Attr("id");

            // The prefix follows the button id: btn_to_addr_extract gives "#to_",
            // btn_from_addr_extract gives "#from_", and every field below is addressed with it.
            string prefix = attrId.Contains("to_") ? "#to_" : "#from_";

            string address = Q(prefix + "adr").StringValue;

            if (address.Length == 0)
            {
                Alert("请先填写地址");
                return;
            }

            IDictionary<string, object> row = (IDictionary<string, object>)DB.Call("system.Service.parseAddress", address);

            // A province id of 0 is read as a failed parse and nothing in the form is changed.
            if ((int)row["province_id"] == 0)
            {
                Alert("地址解析失败,请确认地址省市区名称与系统内名称一致！");
                return;
            }

            // A warning is shown but the parsed values are still applied.
            var tip = row["warning_message"].ToString();
            if (!string.IsNullOrEmpty(tip))
            {
                Alert(tip);
            }

            {
                Q(prefix + "province").SetValue(row["province_id"], true);
                Q(prefix + "city").SetValue(row["city_id"], true);
                Q(prefix + "district").SetValue(row["district_id"], true);
                Q(prefix + "adr").SetValue(row["address"], true);
                // Name, mobile and phone overwrite the form only when the parse returned a
                // non-empty value. Mobile and phone also lose the fuzzy attribute and read-only
                // state, so OnSave's '*' check applies to them again.
                if (row["name"] != null && row["name"].ToString() != string.Empty)
                    Q(prefix + "name").SetValue(row["name"], true);
                if (row["mobile"] != null && row["mobile"].ToString() != string.Empty)
                    Q(prefix + "mobile").SetValue(row["mobile"], true).RemoveAttr("fuzzy", true).SetState(0, ElementState.STATE_READONLY, true);
                if (row["telno"] != null && row["telno"].ToString() != string.Empty)
                    Q(prefix + "tel").SetValue(row["telno"], true).RemoveAttr("fuzzy", true).SetState(0, ElementState.STATE_READONLY, true);
                Q(prefix + "zip").SetValue(row["zip"], true);
            }
        }

        /// <summary>
        /// The parent element's id matches a config key; its suffix picks which toggle to turn on.
        /// Unknown parent ids do nothing.
        /// </summary>
        [Command("#remember_input_shop,#remember_input_warehouse,#remember_input_reason,#remember_input_logistics")]
        void OnClickRememberInput(Element e)
        {
            string pid = e.Parent.Attr("id");

            if (pid.Equals("rememberInput_shop"))
            {
                rememberProcsss("shop");
            }
            else if (pid.Equals("rememberInput_warehouse"))
            {
                rememberProcsss("warehouse");
            }
            else if (pid.Equals("rememberInput_reason"))
            {
                rememberProcsss("reason");
            }
            else if (pid.Equals("rememberInput_logistics"))
            {
                rememberProcsss("logistics");
            }
        }
        /// <summary>
        /// Builds four names from the suffix, e.g. "shop" gives config key rememberInput_shop and
        /// elements #remember_input_shop, #close_shop and #underline_shop. Stores true, swaps the
        /// visible button to the close one and underlines the label's first text.
        /// </summary>
        private void rememberProcsss(string attr)
        {
            string rememberAttrName = "rememberInput_" + attr;
            string btnAttrName = "remember_input_" + attr;
            string closeAttrName = "close_" + attr;
            string underlineName = "underline_" + attr;
            LDB.Cfg.Set(rememberAttrName, true);
            Q("#" + btnAttrName).SetStyleAttr("display", "none", true);
            Q("#" + closeAttrName).SetStyleAttr("display", "block", true);
            Q("#" + underlineName + " > text:first-child").SetStyleAttr("text-decoration", "underline", true);
        }

        /// <summary>
        /// Mirrors OnClickRememberInput, routing the same parent ids to closeProcsss.
        /// </summary>
        [Command("#close_shop,#close_warehouse,#close_reason,#close_logistics")]
        void OnClickClose(Element e)
        {
            string pid = e.Parent.Attr("id");
            if (pid.Equals("rememberInput_shop"))
            {
                closeProcsss("shop");
            }
            else if (pid.Equals("rememberInput_warehouse"))
            {
                closeProcsss("warehouse");
            }
            else if (pid.Equals("rememberInput_reason"))
            {
                closeProcsss("reason");
            }
            else if (pid.Equals("rememberInput_logistics"))
            {
                closeProcsss("logistics");
            }
        }
        /// <summary>
        /// Inverse of rememberProcsss: stores false, shows the remember button again, hides the
        /// close one and removes the underline.
        /// </summary>
        private void closeProcsss(string attr)
        {
            string rememberAttrName = "rememberInput_" + attr;
            string btnAttrName = "remember_input_" + attr;
            string closeAttrName = "close_" + attr;
            string underlineName = "underline_" + attr;
            LDB.Cfg.Set(rememberAttrName, false);
            Q("#" + btnAttrName).SetStyleAttr("display", "block", true);
            Q("#" + closeAttrName).SetStyleAttr("display", "none", true);
            Q("#" + underlineName + " > text:first-child").SetStyleAttr("text-decoration", "none", true);
        }
    }
}
