/*
 * Edits a pre-stockin order. OnLoad sets srcOrderType to 22, loads an existing order when args
 * carry a positive id, and attaches the pre-stockin spec adapter to the goods list. Sender fields
 * can be filled from a chosen customer or address. phoneFrom and phoneFromId record where those
 * values came from, are added to create and update parameters, and choose which procedure reveals
 * a masked value when its field icon is clicked. Submitting saves through the base OnBtnSubmit,
 * clears the form and closes the window.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
namespace LorreZo.Control
{
    [Htmlayout.Window(View = "stock/stock_in/pre_stockin/stockin_pre_order_add.html", Title = "预入库单新建", Style = Style.WS_CHILD, Width = 1024, Height = 768)]
    internal class StockinPreOrderWindow : StockInEditableWindow
    {
        /// <summary>
        /// Source of the sender details: "pre_stockin_order", "customer", "address", or empty when
        /// none is known. An empty value makes OnShowUnFuzzyInfo do nothing.
        /// </summary>
        string phoneFrom = string.Empty;
        /// <summary>
        /// Id matching phoneFrom: the order id, customer id or address id.
        /// </summary>
        int phoneFromId;
        Window errorWin;

        public StockinPreOrderWindow()
        {

        }
        // 重写load方法，在load方法中初始化属性值
        protected override void OnLoad()
        {
            base.OnLoad();

            srcOrderType = 22;

            //关闭改单不允许新建sn开关
            haveSN = false;
            // A nopic attribute on body marks the page as having goods pictures turned off. The
            // checkbox is then synced to the same setting.
            bool showPic = LDB.Cfg.Get("stockin_pre_goodspic_show", false);
            if (!showPic)
            {
                Q("body").SetAttr("nopic", "true");
            }
            if (null != Q("#show_pic"))
            {
                Q("#show_pic").ChangeState(showPic, ElementState.STATE_CHECKED);
            }
            //查询明细
            if (args != null && args.StockinOrderId > 0)
            {
                LoadStockinOrder(args.StockinOrderId);
            }
            // The warehouse is read back from the list after any load, so zones follow the loaded
            // order's warehouse or the default selection.
            warehouseId = Q("#warehouse_list").IntegerValue;
            refZone(warehouseId);

            Q("#goods_list").Xcall("attach", "wms.stockin.PreStockin.getStockInSpecAdapter");
            this.Maximize();
            // When custom attributes are enabled, the two property fields are shown and their
            // names are loaded for the "prop" fields.
            if (DB.Cfg.Get("custom_attr_pre_stockin_open", false))
            {
                Q("#pre_stockin_prop1").SetStyleAttr("display", "block");
                Q("#pre_stockin_prop2").SetStyleAttr("display", "block");
                ControlUtils.LoadCustomPropName(this, CustomAttrType.PRE_STOCKIN_PROP, "prop", "#prop");
            }
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
            // The phone source is reset so that a later load starts with no source recorded.
            phoneFrom = string.Empty;
            phoneFromId = 0;
        }

        [Htmlayout.GotFocus("widget[delay_fill]")]
        private void OnLoadGoodsProp(Element e)
        {
            // Fills the widget's options only when it first gets focus, using its src attribute (0
            // when absent).
            e.FillDelay(CustomAttrType.PRE_STOCKIN_PROP, e.AttrInt("src", 0));
        }

        /// <summary>
        /// Any sender mobile, name or buyer nick containing "*" is treated as masked. It is flagged
        /// fuzzy and made read-only, so it is not edited as if it were the real value.
        /// </summary>
        private void UpdatePhoneFuzzy()
        {
            Element phone = Q("#stockin_order_info").Field("sender_mobile");
            string phoneNum = phone.StringValue;
            if (phoneNum.Contains("*"))
                phone.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY);

            Element senderName = Q("#stockin_order_info").Field("sender_name");
            string name = senderName.StringValue;
            if (name.Contains("*"))
                senderName.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY);

            Element buyerNick = Q("#stockin_order_info").Field("buyer_nick");
            string buyerN = buyerNick.StringValue;
            if (buyerN.Contains("*"))
                buyerNick.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY);
        }


        protected override void LoadStockinOrder(int id)
        {
            stockinId = id;
            // A loaded order becomes its own phone source, so unmasking goes through the
            // pre-stockin procedure.
            phoneFromId = stockinId;
            phoneFrom = "pre_stockin_order";
            SetTitle("修改预入库单");
            Row row = DB.Row("wms.stockin.PreStockin.get", stockinId);
            // A missing status reads as 0, which is not 20, so the form is locked below.
            orderStatus = (int)row.GetValue("status", 0);
            Q("#stockin_order_info").Bind(row, "stockin_id", "wms.stockin.PreStockin.get");
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(row["goods_count"].ToDecimal()));
            //初始化编辑模式的界面
            if (orderStatus == 20)
            {
                Q("#warehouse_list").SetStyleAttr("display", "block");
            }
            Q("#goods_list").DbBind("wms.stockin.PreStockin.getDetail", stockinId);
            // Any status other than 20 locks the form: the info block, command bar, add, delete,
            // apply-all and barcode controls, row widgets and the position buttons.
            if (orderStatus != 20)
            {
                Q("#stockin_order_info").SetState(ElementState.STATE_DISABLED);
                Q("body .cmdbar").SetStyleAttr("display", "none");
                Q("#btn_add_goods").SetState(ElementState.STATE_DISABLED);
                Q("#btn_add_suite").SetState(ElementState.STATE_DISABLED);
                Q("#btn_add_suite_single").SetState(ElementState.STATE_DISABLED);
                Q("#btn_add_suite_multiple").SetState(ElementState.STATE_DISABLED);
                Q("#btn_delete").SetState(ElementState.STATE_DISABLED);
                Q("#btn_apply_all").SetState(ElementState.STATE_DISABLED);
                Q("#edt_barcode").SetState(ElementState.STATE_DISABLED);


                ForEach(o => o.SetState(ElementState.STATE_DISABLED), "#goods_list widget,#goods_list input,#goods_list button");
                ForEach(o => o.SetState(ElementState.STATE_READONLY), "#goods_list >tr[edit]>td");

                ForEach(o => o.SetState(ElementState.STATE_DISABLED), "#goods_list >tr .btn_sel_pos");
            }
            // Masking is checked after binding, so masked values from the server are marked fuzzy.
            UpdatePhoneFuzzy();
        }

        [Htmlayout.Event(Code = 1, Target = "[field=sender_mobile],[field=buyer_nick],[field=sender_name]", Cmd = 0x8003)]
        void OnShowUnFuzzyInfo(Element e, Htmlayout.MouseArguments evt)
        {
            // Only a click on the field's icon reveals the value; clicks elsewhere in the field
            // are ignored.
            if (!evt.IsOnIcon)
            {
                return;
            }
            // Maps the field to the customer key, for example sender_mobile gives "mobile",
            // buyer_nick gives "nickname", and anything else gives "name".
            string phoneKey = e.Attr("field").Equals("sender_mobile") ? "mobile" : (e.Attr("field").Equals("buyer_nick") ? "nickname" : "name");
            string dst;
            switch (this.phoneFrom)
            {
                case "pre_stockin_order":
                    // For a loaded order, the procedure gets the order id from args and the field
                    // name itself, not the mapped key.
                    dst = (string)DB.Call("wms.stockin.PreStockin.getUnFuzzyInfo", args.StockinOrderId, e.Attr("field"), 0, 0, string.Empty);
                    break;
                case "customer":
                    dst = (string)DB.Call("crm.Customer.getUnFuzzyInfo", this.phoneFromId, phoneKey, 0, 0, string.Empty);
                    break;
                case "address":
                    dst = (string)DB.Call("crm.Customer.getAddressUnFuzzyInfo", this.phoneFromId, phoneKey, 0, 0, string.Empty);
                    break;
                // An unknown or empty phoneFrom returns early, leaving the field masked and
                // read-only.
                default:
                    return;
            }
            // The revealed value becomes editable. The changed and fuzzy markers are removed, so
            // the reveal itself does not count as an edit.
            e.SetState(0, ElementState.STATE_READONLY).SetValue(dst).RemoveAttr("changed").RemoveAttr("fuzzy");
        }

        [Htmlayout.Click("#show_pic")]
        void OnClickTarget(Element e)
        {
            OnPicShow("stockin_pre_goodspic_show", e.BoolValue);
        }

        [Htmlayout.Click("#btn_reset")]
        void OnClickReset()
        {
            OnClearInfo();
        }

        /// <summary>
        /// Clears the order id, goods rows and every header field, resets the goods count and
        /// zones, and forgets the phone source.
        /// </summary>
        void OnClearInfo()
        {
            stockinId = 0;
            Q("#goods_list").ListViewClear();
            Q("#stockin_order_info").Field("stockin_no").SetValue(string.Empty);
            Q("#stockin_order_info").Field("warehouse_id").SetValue(0);
            Q("#stockin_order_info").Field("remark").SetValue(string.Empty);
            Q("#stockin_order_info").Field("logistics_no").SetValue(string.Empty);
            Q("#stockin_order_info").Field("buyer_nick").SetValue(string.Empty);
            Q("#stockin_order_info").Field("sender_name").SetValue(string.Empty);
            Q("#stockin_order_info").Field("sender_mobile").SetValue(string.Empty);
            Q("#stockin_order_info").Field("logistics_id").SetValue(0);
            Q("#stockin_order_info").Field("flag_id").SetValue(0);
            Q("#stockin_order_info").Field("prop1").SetValue(string.Empty);
            Q("#stockin_order_info").Field("prop2").SetValue(string.Empty);
            Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED);
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(0));
            refZone(0);
            phoneFrom = string.Empty;
            phoneFromId = 0;
        }

        [Htmlayout.Click("#btn_select_customer")]
        void OnSelectCustomer()
        {
            CustomerSelectParams param = new CustomerSelectParams();
            var opt = this.DoModal<CustomerSelectWindow, CustomerSelectParams>(null, param);

            // Only a result of 1 from the customer dialog applies a selection.
            if (opt == 1)
            {
                Row customerRow;
                // A chosen address takes priority over the customer. The customer_id is then read
                // from the address row, defaulting to "0".
                if (param.AddressID != 0)
                {
                    customerRow = DB.Row("crm.Customer.getAddressAdapter", param.AddressID);
                    this.phoneFrom = "address";
                    this.phoneFromId = param.AddressID;
                    Q("#stockin_order_info").SetData("customer_id", customerRow.GetValue("customer_id", "0"));
                }
                else
                {
                    customerRow = DB.Row("crm.Customer.get", param.CustomerId);
                    this.phoneFrom = "customer";
                    this.phoneFromId = param.CustomerId;
                    Q("#stockin_order_info").SetData("customer_id", param.CustomerId);
                }
                Q("[field=buyer_nick]").SetValue(customerRow["nickname"]);
                Q("[field=sender_name]").SetValue(customerRow["name"]);
                Q("[field=sender_mobile]").SetValue(customerRow["mobile"]);
                // Values from the customer or address may be masked, so the fuzzy check runs
                // again.
                UpdatePhoneFuzzy();
            }
        }

        [Htmlayout.Click("#btn_submit")]
        protected void submit()
        {
            // After saving, the form is cleared and the window closes with result 1.
            OnBtnSubmit();
            OnClickReset();
            this.EndDialog(1);
        }

        protected override int OrderCreate(Dictionary<string, Object> orderParams, List<Dictionary<string, Object>> goodsList, int createMode)
        {
            // Dictionary.Add throws if orderParams already holds phone_from or phone_from_id, and
            // the same applies in OrderUpdate.
            orderParams.Add("phone_from", this.phoneFrom);
            orderParams.Add("phone_from_id", this.phoneFromId);
            return (int)DB.Call("wms.stockin.PreStockin.create", orderParams, goodsList, createMode);
        }

        protected override bool OrderUpdate(Dictionary<string, Object> orderParams, List<Dictionary<string, Object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            orderParams.Add("phone_from", this.phoneFrom);
            orderParams.Add("phone_from_id", this.phoneFromId);
            // Returns true whenever the call completes; an exception from DB.Call is not caught
            // here.
            DB.Call("wms.stockin.PreStockin.update", orderParams, goodsList, deleteList, bSubmit);
            return true;
        }

        protected override void srcReset()
        {
            // Resetting the source only clears srcOrderId; other fields are left as they are.
            srcOrderId = 0;
        }

        protected override void OnChangeWarehouse()
        {
            // Changing warehouse refreshes zones only. Row positions are not cleared here.
            refZone(warehouseId);
        }


        protected override IDictionary<string, Object> insertSnDetail(int stockinDetailId, string serialNumber)
        {
            return (IDictionary<string, Object>)DB.Call("wms.stockin.Transfer.insertSNDetail", stockinDetailId, serialNumber);
        }

        /// <summary>
        /// Has an empty body, so any call to it on this window performs no quantity check or alert.
        /// </summary>
        protected override void checkStockinNum(Element tr, bool isAlert = true, bool isUpdate = false)//检测入库数量
        {

        }
    }
}
