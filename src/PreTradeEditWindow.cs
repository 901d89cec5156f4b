/*
 * Edits one pre-trade order in a modal dialog. OnLoad either loads an existing order's header and
 * goods rows, or prepares a new order with a fresh number, and locks everything when the status is
 * not 20. The user then changes the header and the goods table through customer, goods and suite
 * pickers, price and discount edits and row deletion, and CalcGoodsTotal recomputes row amounts
 * and the total after each change. phoneFrom and the customer, address and pre-trade ids record
 * where the masked contact values came from, so OnShowPhone and OnClickSave know which source to
 * query or report. OnClickSave gathers the header inputs, live rows and deleted saved rows into
 * one insert or update call.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
	[Window(View = "sales/pretrade/pre_trade_detail.html", Title = "预约单详细", Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Width = 950, Height = 600)]
	class PreTradeEditWindow: BaseWindow<PreTradeParams>
	{
		[Bind("#pre_trade_baseinfo")]
		private Element baseInfoElement;

		[Bind("#spec_select_list")]
		private Element goodsList;

		/// <summary>
		/// Id of the order being edited; a value of 0 or less sends OnLoad down the branch that
		/// creates a new order.
		/// </summary>
		private int preTradeId;
        private int customerId;
        private int addressId;
        /// <summary>
        /// Source of the shown contact values: "preTrade" after loading an existing order,
        /// "customer" or "address" after a customer pick, and null for a new order until a customer
        /// is picked. OnShowPhone and OnClickSave both switch on it.
        /// </summary>
        private string phoneFrom;

		public PreTradeEditWindow()
		{
		}

		protected override void OnLoad()
		{
			this.preTradeId = args.PreTradeId;
			if (this.preTradeId > 0)
			{
				Row baseInfo = DB.Row("sales.PreTrade.get", this.preTradeId);
				baseInfoElement.Bind(baseInfo);
				
				// Fills the goods table with the saved rows of this order, each carrying its
				// rec_id.
				Q("#spec_select_list").DbBind("sales.PreTrade.getTradeOrder", this.preTradeId);

				this.phoneFrom = "preTrade";
                this.UpdatePhoneFuzzy();
                this.CalcGoodsTotal();
                // The shop's warehouse options are loaded first, and then the stored warehouse is
                // selected from that freshly bound list.
                this.OnSelectChange();
				this.Q("#warehouse_id").SetValue(baseInfo["warehouse_id"].ToInteger());

				int status = baseInfo["pre_trade_status"].ToInteger();
				// Any status other than 20 makes the dialog read-only: the command bar and buttons
				// are hidden, and the goods table and header are disabled. OnClickSave checks the
				// status passed in args on its own.
				if (status != 20)
				{
                    this.Q(".cmdbar").SetStyleAttr("display", "none");
					this.Q("#div_buttons").SetStyleAttr("display", "none");
					ForEach((o) => { o.SetState(ElementState.STATE_DISABLED); }, "#spec_select_list,#pre_trade_baseinfo");
				}
			}
			else
			{
				Element baseInfo = this.Q("#pre_trade_baseinfo");

				// A new order takes its number from the system numbering setting, called with the
				// key "pretrade".
				object temp = DB.Call("setting.SysNoCfg.getSysNO", "pretrade");
				baseInfo.Q("[field=pre_trade_no]").SetValue(temp);
				// Loads warehouses for a shop that is already selected; with no shop this returns
				// at once.
				OnSelectChange();
			}
		}

		[SelectChanged("#shop_id")]
		void OnSelectChange()
		{
			int shopId = Q("#shop_id").IntegerValue;
			if (shopId == 0) { return; }
			Q("#warehouse_id").DbBindSelect("setting.strategy.ShopWarehouse.get", shopId);
		}

		[Click("#btn_select_customer")]
		void OnSelectCustomer()
		{
            // The input filters are taken off while values from the picked customer are written.
            // They are put back at the end whether or not the pick was confirmed.
            this.Q("#mobile").RemoveAttr("filter");
            this.Q("#telno").RemoveAttr("filter");

            CustomerSelectParams args = new CustomerSelectParams();
            // The modal fills args.CustomerId and, when an address was chosen, args.AddressID.
            var rs = this.DoModal<CustomerSelectWindow, CustomerSelectParams>(null, args);

            if (rs == IDOK)
            {
                this.customerId = args.CustomerId;
                IDictionary<string, object> customer = null;
                // A chosen address wins over the customer record: the field values come from the
                // address, phoneFrom becomes "address", and addressId is kept for later reveal
                // calls.
                if (args.AddressID > 0)
                {
                    this.addressId = args.AddressID;
                    this.phoneFrom = "address";
                    customer = (IDictionary<string, object>)DB.Call("crm.Customer.getAddressAdapter", args.AddressID);
                }
                else
                {
                    this.phoneFrom = "customer";
                    customer = (IDictionary<string, object>)DB.Call("crm.Customer.get", args.CustomerId);
                }

				this.baseInfoElement.Field("buyer_nick").SetValue(customer["nickname"]);
				this.baseInfoElement.Field("receiver_mobile").SetValue(customer["mobile"]);
				this.baseInfoElement.Field("receiver_telno").SetValue(customer["telno"]);
				this.baseInfoElement.Field("receiver_province").SetValue(customer["province"]);
				this.baseInfoElement.Field("receiver_city").SetValue(customer["city"]);
				this.baseInfoElement.Field("receiver_district").SetValue(customer["district"]);
				this.baseInfoElement.Field("receiver_address").SetValue(customer["address"]);

                // Flags any newly filled value that contains '*' as masked.
                this.UpdatePhoneFuzzy();
            }

            this.Q("#mobile").SetAttr("filter", "*0~9");
            this.Q("#telno").SetAttr("filter", "*0~9-+");
		}

		/// <summary>
		/// Marks each of the mobile, telno, buyer nick and address fields whose value contains '*'
		/// as fuzzy and read-only, so a masked value cannot be edited until OnShowPhone replaces
		/// it. Fields without '*' are not touched, so flags set earlier are never cleared here.
		/// </summary>
		private void UpdatePhoneFuzzy()
		{
			Element field = this.baseInfoElement.Field("receiver_mobile");
			string str = field.StringValue;
			if (str.Contains("*"))
			{
				field.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY);
			}

            field = this.baseInfoElement.Field("receiver_telno");
			str = field.StringValue;
			if (str.Contains("*"))
			{
				field.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY);
			}

            field = this.baseInfoElement.Field("buyer_nick");
			str = field.StringValue;
			if (str.Contains("*"))
			{
				field.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY);
			}

            field = this.baseInfoElement.Field("receiver_address");
			 str = field.StringValue;
			if (str.Contains("*"))
			{
				field.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY);
			}
		}

		[MouseEvent("#mobile,#telno,#buyer_nick,#receiver_address", (uint)MouseEvents.UP | (uint)PHASE_MASK.SINKING)]
		void OnShowPhone(Element e, MouseArguments evt)
		{
			// Reacts only to clicks on the field's icon; a click in the text does nothing.
			if (!evt.IsOnIcon) { return; }
            this.Q("#mobile").RemoveAttr("filter");
            this.Q("#telno").RemoveAttr("filter");

            string res;
			string dbField = e.Attr("field");
			// Maps the field to the source's column. For "customer" and "address", buyer_nick
			// becomes nickname and the receiver_ prefix is dropped (receiver_mobile becomes
			// mobile). For "preTrade" the field name is sent unchanged, and with any other source
			// nothing is fetched.
			switch (this.phoneFrom)
			{
				case "customer":
                    if (dbField.Equals("buyer_nick")) { dbField = "nickname"; }
					else { dbField = dbField.Replace("receiver_", string.Empty); }
					res = (string)DB.Call("crm.Customer.getUnFuzzyInfo", this.customerId, dbField, 0, 0, string.Empty);
					break;
				case "address":
                    if (dbField.Equals("buyer_nick")) { dbField = "nickname"; }
					else { dbField = dbField.Replace("receiver_", string.Empty); }
					res = (string)DB.Call("crm.Customer.getAddressUnFuzzyInfo", this.addressId, dbField, 0, 0, string.Empty);
					break;
				case "preTrade":
					res = (string)DB.Call("sales.PreTrade.getUnFuzzyInfo", this.preTradeId, dbField, 0, 0, string.Empty);
					break;
				default:
					return;
			}

			// Clearing readonly, "changed" and "fuzzy" makes the revealed value editable and keeps
			// it out of OnClickSave's check for edited values that contain '*'.
			e.SetState(0, ElementState.STATE_READONLY).SetValue(res).RemoveAttr("changed").RemoveAttr("fuzzy");

			this.Q("#mobile").SetAttr("filter", "*0~9");
            this.Q("#telno").SetAttr("filter", "*0~9-+");
		}

		[Click("#btn_save")]
		void OnClickSave()
		{
			if (!this.Validate(null)) { return; }
            // The status check uses the value passed in args, not the loaded record.
            if (args.PreTradeStatus != 20)
			{
				this.Alert("预约单处于非编辑状态，不能保存！");
				return;
			}

            // phoneFrom_id tells the server which record supplied the contact values: the customer
            // id, the address id, or 0 for a pre-trade source or no source.
            int addressOrCustomerId;
			switch (this.phoneFrom)
			{
				case "customer":
					addressOrCustomerId = this.customerId;
					break;
				case "address":
					addressOrCustomerId = this.addressId;
					break;
				default:
					addressOrCustomerId = 0;
					break;
			}

            // Collects every header field except those marked not_update or not_insert, then adds
            // the customer and contact-source keys.
            Dictionary<string, object> baseInfo = this.Q("#pre_trade_baseinfo").Inputs("[field]:not([not_update]):not([not_insert])");
            baseInfo["customer_id"] = this.customerId;
            baseInfo["phoneFrom"] = this.phoneFrom;
            baseInfo["phoneFrom_id"] = addressOrCustomerId;

            var specList = new List<Dictionary<string, object>>();
            // Sends only rows that are neither deleted nor the header; rec_id is 0 for rows added
            // in this session. spec_type is 1 for a single spec and 2 for a suite, and the row's
            // share_price is sent as the price.
            goodsList.ForEach((element) =>
            {
                var one = new Dictionary<string, object>()
                {
                    { "rec_id", element.RecId() },
                    { "spec_no", element.Field("spec_no").StringValue },
                    { "goods_name", element.Field("goods_name").StringValue },
                    { "spec_name", element.Field("spec_name").StringValue },
                    { "spec_id", element.GetData("target_id", 0) },
                    { "spec_type", element.GetData("is_suite", 0) == 0 ? 1 : 2 },
                    { "num", element.Field("num").DecimalValue },
                    { "price", element.Field("share_price").DecimalValue },
                    { "gift_type", element.GetData("gift_type", 0) },
                    { "remark", element.Field("remark").StringValue },
                };

                specList.Add(one);
            }, "tr:not([deleted]):not(.header)");

            // An id of 0 in args means the dialog was opened to create an order.
            if (args.PreTradeId == 0)//insert
            {
                DB.Call("sales.PreTrade.insert", baseInfo, specList);
            }
            else//update
            {
                var deleteIDs = new List<int>();
                // Sends the ids of saved rows that OnClickDelSpec marked as deleted; unsaved rows
                // were already destroyed and have no id to send.
                goodsList.ForEach((element) =>
                {
                    if (element.RecId() != 0) { deleteIDs.Add(element.RecId()); }
                }, "tr[deleted]");

                var telField = this.baseInfoElement.Field("receiver_mobile");
                // A mobile number the user edited that still contains '*' needs confirmation.
                // Declining aborts the whole save; accepting goes on to the update with the values
                // already collected.
                if (telField.AttrExists("changed") && telField.StringValue.Contains("*") &&
                    !this.Confirm("手机号不能包含*,是否忽略对手机号码修改?"))
                {
                    return;
                }

                telField = this.baseInfoElement.Field("receiver_telno");
                if (telField.AttrExists("changed") && telField.StringValue.Contains("*") &&
                    !this.Confirm("电话号码不能包含*,是否忽略对电话号码的修改?"))
                {
                    return;
                }

                DB.Call("sales.PreTrade.update", args.PreTradeId, baseInfo, specList, deleteIDs);
            }

            this.Alert("保存成功！");
			// Closing with IDOK makes PreTradeWindow refresh its list.
			this.EndDialog(IDOK);
		}

        [Click("#btn_add_spec")]
        void OnClickAddSpec()
        {
            AddGoodsSpec(false);
        }

        /// <summary>
        /// Gift specs can be added from two controls, and both reach the same path.
        /// </summary>
        [Click("#btn_add_gift")]
        [MouseClick("#btn_add_gift_spec")]
        void OnClickAddGiftSpec()
        {
            AddGoodsSpec(true);
        }

        /// <summary>
        /// Needs a warehouse first, then opens the multi-select spec picker with quantities for
        /// that warehouse. It adds each picked spec and recomputes the total once at the end.
        /// </summary>
        void AddGoodsSpec(bool isGift)
        {
            Element warehouseElement = this.Q("#warehouse_id");
            int warehouseId = warehouseElement.IntegerValue;
            if (warehouseId == 0) { this.Alert("仓库不能为空"); return; }

            OmsGoodsSpecSelectParams args = new OmsGoodsSpecSelectParams();
            {
                args.Multiple = true;
                args.WithNumber = true;
                args.WarehouseId = warehouseId;
            }

            int rs = this.DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, args);
            if (rs != IDOK) { return; }

            // SpecIds and Numbers are read at the same index, which pairs each spec with its
            // quantity.
            for (int i = 0; i < args.SpecIds.Count; i++)
            {
                this.AddGoodsSpecToList(args.SpecIds[i], args.Numbers[i], isGift);
            }

            this.CalcGoodsTotal();
        }

        void AddGoodsSpecToList(int specId, decimal incNum, bool isGift)
        {
            // Looks for an existing single-spec row (is_suite=0) with the same target and gift
            // type, where gift_type is 2 for gifts and 0 otherwise. The same spec can therefore
            // appear once as a normal row and once as a gift row.
            Element el = this.goodsList.Q(string.Format(":root > tr[data-target_id={0}][data-is_suite=0][data-gift_type={1}]", specId, isGift ? 2 : 0));
            if (el != null)
            {
                // A matching row whose share_price is flagged invalid is left alone, and the added
                // quantity is dropped with no message.
                if (el.Exists("td[field=share_price][invalid]")) { return; }

                string specNo = el.Field("spec_no").StringValue;
                string goodsName = el.Field("goods_name").StringValue;
                string specName = el.Field("spec_name").StringValue;
                if (!this.Confirm("该货品已被添加过，选择【是】叠加货品数量，选择【否】取消添加！\r\n" +
                    "货品名称[" + goodsName + "],商家编码[" + specNo + "]" + "\r\n规格名称[" + specName + "]"))
                {
                    return;
                }

                // Merging adds to the existing quantity: 2 already present plus 3 picked gives 5,
                // and at a share_price of 10 the share_amount becomes 50.
                var numElement = el.Field("num");
                decimal num = numElement.DecimalValue;
                num += incNum;
                numElement.SetValue(ModelUtils.ToGoodsNum(num));

                decimal price = el.Field("share_price").DecimalValue;

                decimal shareAmount = num * price;
                el.Field("share_amount").SetValue(ModelUtils.ToAmount(shareAmount));
                return;
            }

            int warehouseId = this.Field("warehouse_id").IntegerValue;
            // A new row is cloned from the template row and appended. It is then filled from the
            // server for this spec, gift flag and warehouse, and gets rec_id 0 to mark it as
            // unsaved.
            Element newEl = this.Q("#spec_select_temp > tr").Clone().AppendTo(this.goodsList);
            newEl.Bind("sales.TradeManual.getGoodsSpecAdapter", specId, isGift, warehouseId)
                .SetAttr("rec_id", 0);
            newEl.Field("num").SetValue(ModelUtils.ToGoodsNum(incNum));

            // Row amount is the quantity times the share_price just bound from the server.
            decimal curShareAmount = incNum * newEl.Field("share_price").DecimalValue;
            newEl.Field("share_amount").SetValue(ModelUtils.ToAmount(curShareAmount));
        }

        [Click("#btn_add_suite")]
        void OnClickAddSuite()
        {
            GoodsSuiteSelectParams args = new GoodsSuiteSelectParams();
            int rs = this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, args);

            if (rs != IDOK) { return; }
            // This path always adds the suite as a non-gift row; gift suites go through
            // OnClickAddGiftSuite.
            this.AddGoodsSuiteToList(args.SuiteInfo.SuiteId, false);
            CalcGoodsTotal();
        }

        [MouseClick("#btn_add_gift_suite")]
        void OnClickAddGiftSuite()
        {
            GoodsSuiteSelectParams args = new GoodsSuiteSelectParams();
            int rs = this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, args);

            if (rs != IDOK) { return; }
            this.AddGoodsSuiteToList(args.SuiteInfo.SuiteId, true);
            CalcGoodsTotal();
        }

        private void AddGoodsSuiteToList(int suiteId, bool isGift)
        {
            // Suite rows are matched with is_suite=1, and each add raises the quantity by exactly
            // 1.
            Element el = this.goodsList.Q(string.Format(":root > tr[data-target_id={0}][data-is_suite=1][data-gift_type={1}]", suiteId, isGift ? 2 : 0));
            if (el != null)
            {
                if (el.Exists("td[field=share_price][invalid]")) { return; }

                string specNo = el.Field("spec_no").StringValue;
                string goodsName = el.Field("goods_name").StringValue;
                string specName = el.Field("spec_name").StringValue;
                if (!this.Confirm("该组合装已被添加过，选择【是】叠加货品数量，选择【否】取消添加！\r\n" +
                    "货品名称[" + goodsName + "],商家编码[" + specNo + "]" + "\r\n规格名称[" + specName + "]"))
                {
                    return;
                }

                var numElement = el.Field("num");
                decimal num = numElement.DecimalValue;
                // A suite row holding 1 goes to 2, and its amount becomes 2 times its share_price.
                num += 1;
                numElement.SetValue(ModelUtils.ToGoodsNum(num));

                decimal price = el.Field("share_price").DecimalValue;

                decimal shareAmount = num * price;
                el.Field("share_amount").SetValue(ModelUtils.ToAmount(shareAmount));
                return;
            }

            int warehouseId = this.Field("warehouse_id").IntegerValue;
            Element newEl = this.Q("#spec_select_temp > tr").Clone().AppendTo(this.goodsList);
            // The quantity and amount of a new suite row are not set here; the caller's
            // CalcGoodsTotal recomputes share_amount from whatever the row holds.
            newEl.Bind("sales.TradeManual.getGoodsSuiteAdapter", suiteId, isGift, warehouseId)
                .SetAttr("rec_id", 0);
        }

		[Click("#btn_del_spec")]
		[DblClickTR("#spec_select_list")]
		void OnClickDelSpec()
		{
			// Needs at least one checked row in the goods table.
			if (!this.Exists("#spec_select_list > tr:checked"))
			{
				this.Alert("请选择要删除的货品");
				return;
			}

            var deletingList = new List<Element>();
            // Saved rows (non-zero rec_id) are only marked deleted and unchecked, so the save can
            // send their ids. Unsaved rows are collected and destroyed after the walk has
            // finished.
            goodsList.ForEach((element) =>
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");

            deletingList.ForEach((e) => { e.Destroy(true, true); });
			CalcGoodsTotal();
		}

		[EditValueChanged("[field=share_price]")]
		void OnRealPriceChange(Element e)
		{
			// Recomputes discount_ratio as share_price divided by the row's price: a price of 100
			// and a share_price of 80 give 0.80. With a price of 0 the ratio is left as it is, and
			// a negative price sets it to 1.
			Element rec = e.SelectParent("tr", 0);
			decimal price = e.Value.ToDecimal(0);
			decimal shareTotal = rec.Field("price").Value.ToDecimal(0);

			if (!shareTotal.Equals(0))
			{
				decimal dis = 1m;
				if (shareTotal > 0)
				{
					dis = price / shareTotal;
				}
				rec.Field("discount_ratio").SetValue(ModelUtils.ToAmount(dis));
			}

			CalcGoodsTotal();
		}

		[EditValueChanged("[field=discount_ratio]")]
		void OnDiscountChange(Element e)
		{
			Element rec = e.SelectParent("tr", 0);
			decimal dis = e.Value.ToDecimal(0);
			decimal shareTotal = rec.Field("price").Value.ToDecimal(0);

			// The reverse of OnRealPriceChange: a ratio of 0.8 and a price of 100 set share_price
			// to 80.
			decimal price = dis * shareTotal;
			rec.Field("share_price").SetValue(ModelUtils.ToAmount(price));

			CalcGoodsTotal();
		}

		[EditValueChanged("[field=num]")]
		void OnNumChange(Element e)
		{
			CalcGoodsTotal();
		}

		/// <summary>
		/// Rewrites every row's share_amount as num times share_price. It sums the unrounded
		/// products into #total_price and rounds only the total, so rows of 2 × 10.5 and 1 × 3 give
		/// 24.
		/// </summary>
		void CalcGoodsTotal()
		{
            decimal totalPrice = 0m;
			goodsList.Rows().ForEach((element) =>
			{
                decimal num = element.Field("num").DecimalValue;
                decimal price = element.Field("share_price").DecimalValue;
                element.Field("share_amount").SetValue(ModelUtils.ToAmount(price * num));
                totalPrice += (num * price);
			});
			this.Q("#total_price").SetValue(ModelUtils.ToAmount(totalPrice));
		}
	}
}
