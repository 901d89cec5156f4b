/*
 * Shows a copy of an existing pre-stock-in order as a new editable order and saves it under its
 * own id. OnLoad loads the source, clears its stock-in number, forces the status to 20 and flags
 * every row as changed, so that the first save sends all rows to copyCreate. The first save
 * creates the order. A save without submit then reloads and sets isCreate to false, so later saves
 * go through update, while submit closes the dialog. phoneFrom and phoneFromId record where the
 * sender contact data came from (the source order, a customer or an address). They are used to
 * fetch unmasked values and are sent with both create and update.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_in/pre_stockin/stockin_pre_order_copy.html", Title = "预入库单复制", Style = Style.WS_SYSMENU | Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    class StockinPreOrderCopyWindow : StockInEditableWindow
    {
        Window errorWin;
        /// <summary>
        /// True until the first save without submit succeeds. After that, saves update rather than
        /// create another copy.
        /// </summary>
        private bool isCreate = true;
        protected override void OnLoad()
        {
            base.OnLoad();
            // Type 22 also makes SaveOrder send the selected customer_id.
            srcOrderType = 22;
            // Serial numbers are off here, which matches insertSnDetail returning null.
            haveSN = false;
            bool goodspic = LDB.Cfg.Get("stockin_pre_goodspic_show",false);
            if (!goodspic)
            {
                this["body"].SetAttr("nopic", "true");
            }
            if (null != this["#show_pic"])
            {
                this["#show_pic"].ChangeState(goodspic, ElementState.STATE_CHECKED, true);
            }
            if (args != null && args.StockinOrderId > 0)
            {
                LoadStockinOrder(args.StockinOrderId);
                // A source carrying flag value 47 is copied with flag 0 instead.
                if (this["#stockin_flag"].GetValue().ToInteger() == 47)
                {
                    this["#stockin_flag"].SetValue(0);
                }
            }
            // Overrides the status just read from the source, so the copy is editable whatever
            // state the source is in.
            orderStatus = 20;
            // 对于新创建的订单，都需要计算
            this["#goods_list"].ForEach(element => { element.SetAttr("changed", true); }, "tr:not([deleted]):not(.header):not(.tfoot)");
            ////生成预入库单号
            this["#stockin_order_info"].Field("stockin_no").SetValue(String.Empty);
            // Zones are refreshed for the warehouse bound from the source order.
            warehouseId = this["#warehouse_list"].IntegerValue;
            refZone(warehouseId);
            this["#goods_list"].Xcall("attach", "wms.stockin.PreStockin.getStockInSpecAdapter");
            
            this.Maximize();
            //预入库单新单是否显示扩展属性
            if(DB.Cfg.Get("custom_attr_pre_stockin_open", false))
            {
                this["#pre_stockin_prop1"].SetStyleAttr("display", "block");
                this["#pre_stockin_prop2"].SetStyleAttr("display", "block");
                ControlUtils.LoadCustomPropName(this, CustomAttrType.PRE_STOCKIN_PROP, "prop", "#prop");
            }
        }

        protected override void OnUnload()
        {
            // Closes any error dialog still open and clears the contact-data source.
            if (errorWin != null)
                errorWin.EndDialog(1);
            phoneFrom = String.Empty;
            phoneFromId = 0;
        }

        [GotFocus("widget[delay_fill]")]
        private void OnLoadGoodsProp(Element e)
        {
            // Property options are filled only when the widget gains focus; the src attribute
            // defaults to 0.
            e.FillDelay(CustomAttrType.PRE_STOCKIN_PROP, e.AttrInt("src", 0));
        }

        /// <summary>
        /// Either "pre_stockin_order", "customer" or "address". Any other value, including empty,
        /// makes OnShowUnFuzzyInfo return without fetching.
        /// </summary>
        private string phoneFrom = String.Empty;
        private int phoneFromId = 0;

        /// <summary>
        /// A field whose text contains '*' is treated as masked, e.g. "138****5678", and becomes
        /// read-only with a fuzzy attribute. Fields without '*' are left in whatever state they
        /// already have.
        /// </summary>
        private void UpdatePhoneFuzzy()
        {
            Element infoEle = this["#stockin_order_info"];
            Element eleSendPhone = infoEle.Field("sender_mobile");
            string senderMobile = eleSendPhone.StringValue;
            if (senderMobile.Contains("*"))
            {   // 模糊了
                eleSendPhone.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY);
            }
            Element eleSendName = infoEle.Field("sender_name");
            string senderName = eleSendName.StringValue;
            if (senderName.Contains("*"))
            {   // 模糊了
                eleSendName.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY);
            }
            Element eleNick = infoEle.Field("buyer_nick");
            string senderNick = eleNick.StringValue;
            if (senderNick.Contains("*"))
            {   // 模糊了
                eleNick.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY);
            }
        }

        protected override void LoadStockinOrder(int id)
        {
            stockinId = id;
            // A loaded order becomes the contact-data source until a customer is picked.
            phoneFromId = stockinId;
            phoneFrom = "pre_stockin_order";
            
            Row info = DB.Row("wms.stockin.PreStockin.get", stockinId);
            
            // A missing status reads as 0. OnLoad later overrides it with 20.
            orderStatus = (int)info.GetValue("status", 0);
            this["#stockin_order_info"].Bind(info, "stockin_id", "wms.stockin.PreStockin.get");

            this["#goods_count"].SetValue(ModelUtils.ToGoodsNum(info["goods_count"].ToDecimal()), true);
            this["#warehouse_list"].SetStyleAttr("display","block");
            this["#goods_list"].DbBind("wms.stockin.PreStockin.getDetail", stockinId);

            UpdatePhoneFuzzy();           
        }


        [Event(Code = EventAttribute.MOUSE_DOWN_EVENT, Cmd = (uint)MouseEvents.CLICK, Target = "[field=sender_mobile],[field=buyer_nick],[field=sender_name]")]
        private void OnShowUnFuzzyInfo(Element e, MouseArguments evt)
        {
            // Only clicks on the field's icon fetch the unmasked value.
            if (!evt.IsOnIcon)
                return;
            // Maps sender_mobile to mobile and buyer_nick to nickname; any other target field maps
            // to name.
            string bindDataType = e.Attr("field").Equals("sender_mobile") ? "mobile" : e.Attr("field").Equals("buyer_nick") ? "nickname" : "name";   
            string val;        
            switch (phoneFrom)
            {
                case "pre_stockin_order":   // 获取预入库单脱密后的数据
                    // Looks up the source order by args.StockinOrderId and the raw field name, not
                    // the mapped type.
                    val = (string)DB.Call("wms.stockin.PreStockin.getUnFuzzyInfo",args.StockinOrderId,e.Attr("field"), 0, 0, String.Empty);
                    break;
                case "customer":            // 根据客户ID获取脱密后的数据
                    val = (string)DB.Call("crm.Customer.getUnFuzzyInfo", phoneFromId, bindDataType, 0, 0, String.Empty);
                    break;
                case "address":             // 根据客户地址ID获取脱密后数据
                    val = (string)DB.Call("crm.Customer.getAddressUnFuzzyInfo", phoneFromId, bindDataType, 0, 0, String.Empty);
                    break;
                default:
                    return;
            }
            // Makes the field editable, writes the unmasked value and drops the changed and fuzzy
            // markers.
            e.SetState(0, ElementState.STATE_READONLY).SetValue(val).RemoveAttr("changed").RemoveAttr("fuzzy");
        }

        [Click("#show_pic")]
        void OnClickTarget(Element e)
        {
            OnPicShow("stockin_pre_goodspic_show", e.BoolValue);
        }

        //选择客户
        [Click("#btn_select_customer")]
        void OnSelectCustomer()
        {
            CustomerSelectParams p = new CustomerSelectParams();
            if (DoModal<CustomerSelectWindow, CustomerSelectParams>(null, p) != IDOK)
                return;
            Row customerRow; 
            //选择用户地址时用户的基本信息及对订单的影响
            if (p.AddressID != 0)
            {
               customerRow = DB.Row("crm.Customer.getAddressAdapter", p.AddressID);
               phoneFrom = "address";
               phoneFromId = p.AddressID;
               this["#stockin_order_info"].SetData("customer_id", customerRow.GetValue("customer_id","0"));
            }
            else
            {
                customerRow = DB.Row("crm.Customer.get", p.CustomerId);
                phoneFrom = "customer";
                phoneFromId = p.CustomerId;
                this["#stockin_order_info"].SetData("customer_id", p.CustomerId);
            }
            this["[field=buyer_nick]"].SetValue(customerRow["nickname"], true);
            this["[field=sender_name]"].SetValue(customerRow["name"], true);
            this["[field=sender_mobile]"].SetValue(customerRow["mobile"], true);      
            // The new values are checked again so masked ones become read-only.
            UpdatePhoneFuzzy();
        }

        [Click("#btn_save")]
        void OnSave()
        {
            // The check runs with the submit flag false; OnSubmit runs it with true.
            if (!OrderCheck(false))
                return;
            SaveOrder(false);
        }

        [Click("#btn_submit")]
        void OnSubmit()
        {
            if (!OrderCheck(true))
                return;
            SaveOrder(true);
        }

        bool SaveOrder(bool bSubmit)
        {
            // Fields marked not_update or not_insert are excluded from the header parameters.
            var orderParams = this["#stockin_order_info"].Inputs("[field]:not([not_update]):not([not_insert])");

            orderParams["src_order_id"] = srcOrderId;
            orderParams["src_order_type"] = srcOrderType;
            orderParams["version_id"] = versionId;
            orderParams["stockin_id"] = stockinId;

            // Without a source order id the header is sent with mask 1.
            if (0 == srcOrderId)
                orderParams["mask"] = 1;
            if (srcOrderType == 22)
                orderParams["customer_id"] = this["#stockin_order_info"].GetData("customer_id", 0);
           

            batchCheck();

            // Only rows marked changed and not deleted, header or filter rows are sent, keyed by
            // rec_id with the listed columns.
            var goodsList = this["#goods_list"].Fields("tr[changed]:not([deleted]):not(.header):not(.lv_filter)", "rec_id", new string[] {"src_order_detail_id", "spec_id", "defect", "expect_num", "num", "num2", "base_unit_id", "volume", "unit_id", "unit_ratio", "position_id", "batch_id",
                        "production_date", "validity_days", "validity_type", "expire_date", "sn_type",
                        "remark","checked_cost_price","prop1","prop2","prop3","prop4"});
            // 将html界面上被删除的记录加到数组里
            List<Int32> deleteGoodsList = new List<Int32>();
            this.ForEach(delegate(Element element)
            {
                int recId = element.RecId();
                // Deleted rows with rec id 0 are skipped, so only rows carrying a record id go
                // into the delete list.
                if (recId == 0)
                {
                    return;
                }
                deleteGoodsList.Add(recId);
            }, "#goods_list >tr[deleted]");
            // 判断是创建复制订单，还是对本订单进行更新
            if (isCreate)
            {
                // createMode is 1 for submit and 0 for save. The delete list is used only on the
                // update path.
                CreateProcess(OrderCreate, orderParams, goodsList, bSubmit ? 1 : 0);
            }
            else
            {
                UpdateProcess(OrderUpdate, orderParams, goodsList, deleteGoodsList, bSubmit);
            }
            Alert(bSubmit ? "提交成功" : "保存成功");
            // Submit closes the dialog with 1. A plain save reloads stockinId and switches to
            // update mode.
            if (bSubmit)
            {
                EndDialog(1);
            }
            else
            {
                LoadStockinOrder(stockinId);
                isCreate = false;
            }
            return true;
        }


        #region 实现父类方法
        protected override int OrderCreate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, int createMode)
        {
            // Attaches the contact-data source to the header before the copy is created.
            orderParams.Add("phone_from", this.phoneFrom);
            orderParams.Add("phone_from_id", this.phoneFromId);
            //创建新的订单 返回"新建订单ID"
            int newOrderId = (int)DB.Call("wms.stockin.PreStockin.copyCreate", orderParams, goodsList, createMode);
            return newOrderId;
        }

        protected override bool OrderUpdate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            // The update carries the same contact-data source as create and returns true after the
            // call.
            orderParams.Add("phone_from", this.phoneFrom);
            orderParams.Add("phone_from_id", this.phoneFromId);
            DB.Call("wms.stockin.PreStockin.update", orderParams, goodsList, deleteList, bSubmit);
            return true;
        }

        /// <summary>
        /// Nothing needs resetting from a source order in this window.
        /// </summary>
        protected override void srcReset()
        {
        }

        protected override void OnChangeWarehouse()
        {
            refZone(warehouseId);
        }

        protected override IDictionary<string, Object>  insertSnDetail(int stockinDetailId, string serialNumber)
        {
            // Serial numbers are disabled for this window, so no detail is inserted.
            return null;
        }

        #endregion
    }
}
