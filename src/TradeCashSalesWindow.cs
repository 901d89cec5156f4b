/*
 * Runs the cash-sale entry window: the user picks shop and warehouse, optionally a customer or a
 * pre-trade, and fills a goods grid by picker, barcode, import or serial-number scan. Each goods
 * row holds price, quantity, discount ratio, share price and share amount; the edit handlers keep
 * these consistent within the row and then call CalcGoodsTotal to refresh the totals and the
 * left-to-collect amount. customerId, phoneFrom, preTradeId and lastPriceType are shared state
 * that decides which prices are offered, where unmasked contact data is read from, and what OnSave
 * sends. OnSave validates, collects the grid and serial list, and calls ProcessCreate. A
 * successful save locks the form until OnClickNew unlocks and resets it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "sales/trade_new/trade_cashsales.html", Title = "现款销售", Width = 1024, Height = 768, Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_TABSTOP)]
    class TradeCashSalesWindow : BaseWindow<object>
    {
        //决定第一列手工输入字段
        private string[] priceField = new string[]{
            "retail_price",//零售价
            "wholesale_price",//批发价
            "member_price",//会员价          
            "market_price",//吊牌价(市场价)
            "",//执行价
            "",//上次购买价
            "custom_price1",//自定义价1
            "custom_price2"//自定义价2
        };

        private string preTradeNo = string.Empty;
        private string buyerNick = string.Empty;
        /// <summary>
        /// Source of the shown customer contact data: "customer", "address", "preTrade", or empty.
        /// OnShowPhone uses it to choose the query for unmasked values, and OnSave uses it to
        /// choose which id goes with the new trade.
        /// </summary>
        private string phoneFrom = string.Empty;
        /// <summary>
        /// Error list window opened by an import or by a failed create; OnUnload closes it if it is
        /// still open.
        /// </summary>
        private ErrorListWindow errorWin;

        [Htmlayout.Bind("#spec_select_list")]
        private Htmlayout.Element goodsList;
        [Htmlayout.Bind("#trade_info")]
        private Htmlayout.Element tradeInfoElement;
        [Htmlayout.Bind("#customer_info")]
        private Htmlayout.Element customerInfoElement;
        [Htmlayout.Bind("#charge_info")]
        private Htmlayout.Element chargeInfoElement;
        [Htmlayout.Bind("#div_buttons")]
        private Htmlayout.Element divButtonsElement;
        [Htmlayout.Bind("#stockout_sn_list")]
        private Htmlayout.Element stockoutSnList;

        /// <summary>
        /// Set for the span of the create call in OnSave, so a second save click during that call
        /// returns at once.
        /// </summary>
        bool isCreating = false;
        bool isRelatePreTrade = false;
        int preTradeId = 0;
        int lastTradeId = 0;
        /// <summary>
        /// -1 when customer recording is switched off, 0 when it is on but no archived customer is
        /// matched, and the archive id when one is picked or found by nickname. Price type 5 needs
        /// a value above 0, and OnSave asks for confirmation only on 0.
        /// </summary>
        int customerId = 0;
        /// <summary>
        /// UID of the last grid cell with the "appl" marker. OnClickApplyToAll reads it to find the
        /// field and value to copy to every row.
        /// </summary>
        uint lastChangeUid = 0;
        int addressId = 0;
        /// <summary>
        /// When the config flag is set, OnLoad makes the template row's price cell read-only and
        /// grey, so every row cloned from the template later inherits that.
        /// </summary>
        bool salesOriginalIsModify = false;
        protected CommonUtil.WaveOut audio;

        /// <summary>
        /// Sets the starting customer mode, per-shop defaults and visibility from config. The shop
        /// must be set before OnShopChange runs, because that call reads the shop to load its price
        /// type and warehouse list.
        /// </summary>
        protected override void OnLoad()
        {
            audio = ControlUtils.LoadStdWave(this, "sfn", true);

            // customerId follows the record-customer checkbox, in the same way
            // OnClickRecordCustomerInfo and OnClickReset set it.
            if ((Q("#record_customer_info").BoolValue))
            {
                customerId = 0;
            }
            else
            {
                customerId = -1;
            }
            salesOriginalIsModify = DB.Cfg.Get("trade_cash_sales_original_not_modify", false);
            ControlUtils.LoadCustomPropName(this, LorreZo.Model.CustomAttrType.SPEC_PROP, "prop", "#spec_prop_price");
            // The change is made on the "#spec_select_temp" template rows, which
            // AddGoodsSpecToList, AddGoodsSuiteToList and AddTradeGoodsList clone for new grid
            // rows.
            if (salesOriginalIsModify)
            {
                ForEach(e =>
                {
                    e.SetAttr("readonly", string.Empty);
                }, "#spec_select_temp > tr > td[field=price]");

                ForEach(e => { e.SetStyleAttr("background", "gray"); }, "#spec_select_temp > tr > td[field=price]");
            }
            //加载默认销售员
            Q("#salesman_id").SetValue(LorreZo.Service.Session.UID());

            // The local config keys are written by OnSave, OnWarehouseChange and OnClickAutoPrint,
            // so the window reopens with the last shop, that shop's warehouse, and the auto-print
            // choice. A value of 0 means nothing was stored, and the control keeps its default.
            var globalShopId = LDB.Cfg.Get("cashsale_shop_id", 0);
            var globalWarehouseId = LDB.Cfg.Get("cashsale_shop_warehouse_" + globalShopId, 0);
            var globalAutoPrint = LDB.Cfg.Get("cashsale_auto_print_bill", 0);
            if (globalShopId != 0)
            {
                Q("#shop_id").SetValue(globalShopId);
            }
            if (globalWarehouseId != 0)
            {
                Q("#warehouse_id").SetValue(globalWarehouseId);
            }
            if (globalAutoPrint != 0)
            {
                Q("#auto_print").SetValue(globalAutoPrint);
            }

            //OnShopChange会更新销售价
            OnShopChange();

            isRelatePreTrade = DB.Cfg.Get("trade_cash_sales_relate_pre_trade", false);

            // Without the pre-trade relation, the page is switched to the "choice" show mode.
            if (!isRelatePreTrade)
            {
                Q("body").SetAttr("show_mode", "choice");
            }
            // Registers the backend method "sales.TradeManual.getTradeOrders" on the goods list
            // through the element's "attach" call.
            Q("#spec_select_list").Xcall("attach", "sales.TradeManual.getTradeOrders");
            // The customer's on-account amount is shown only when the on-account view is enabled.
            // OnSelectCustomer and OnSave check the same flag.
            if (!DB.Cfg.Get("trade_cash_sales_view_on_account", false))
            {
                Q("#receiver_amount").SetStyleAttr("display", "none");
            }

        }

        /// <summary>
        /// Closes the import or create error window so it does not outlive this window.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
                errorWin = null;
            }
        }

        /// <summary>
        /// Last price type that was accepted. It is used to restore the selector when type 5 is
        /// chosen without a customer, and getSharePrice and the add-row methods read it. A value of
        /// 0 counts as "no type configured" when rows are added.
        /// </summary>
        int lastPriceType;
        /// <summary>
        /// Shop id used to build the per-shop price type config key, for example shop 3 reads and
        /// writes "3cashsale_price_type".
        /// </summary>
        int globalShopId = 0;
        /// <summary>
        /// 切换店铺时更新价格
        /// </summary>
        [Htmlayout.SelectChanged("#shop_id")]
        void OnShopChange()
        {

            // Shop 0 means nothing is selected, so prices and the warehouse list are left as they
            // are.
            var shopId = Q("#shop_id").IntegerValue;
            if (shopId == 0)
            {
                return;
            }
            globalShopId = shopId;
            //按店铺读取价格类型,影响到设置sharePrice
            var priceType = LDB.Cfg.Get(globalShopId + "cashsale_price_type", 0);
            //为执行价且客户不存在
            if (priceType == 5 && customerId <= 0)
            {
                //显示价格请选择客户
                Q("#price_type").SetValue(lastPriceType);
                // Type 5 (last purchase price) needs a customer id above 0. Without one, the
                // previous type is restored both on the selector and in the stored config, and
                // prices are recomputed with it.
                LDB.Cfg[globalShopId + "cashsale_price_type"] = lastPriceType;
                priceType = lastPriceType;
            }
            else
            {
                Q("#price_type").SetValue(priceType);
            }

            // The warehouse list is rebound for the new shop, and then the warehouse stored for
            // that shop by OnWarehouseChange is selected.
            Q("#warehouse_id").DbBindSelect("setting.strategy.ShopWarehouse.get", shopId);
            //切换店铺时用配置的仓库
            tradeInfoElement.Field("warehouse_id").SetValue(LDB.Cfg.Get("cashsale_shop_warehouse_" + shopId, 0));
            // lastPriceType must be updated before the loop below, because getSharePrice picks the
            // price column from it.
            lastPriceType = priceType;

            //判断是否在是在价格类型改变时调用该方法,刷新最近购买价
            var isRefreshLastPrice = new StackTrace().GetFrame(1).GetMethod().ToString();
            // Only non-gift rows (gift_type 0) are repriced. OnRealPriceChange is called directly
            // on each row so the ratio, amount and totals follow the new share price. The name of
            // the caller's stack frame becomes the flag, and a non-empty string makes
            // getSharePrice query the last purchase price again.
            goodsList.ForEach(element =>
            {
                element.Field("share_price").SetValue(ModelUtils.ToAmount(getSharePrice(element, (string.IsNullOrEmpty(isRefreshLastPrice) ? false : true))));
                OnRealPriceChange(element.Field("share_price"));
            }, "tr[data-gift_type=0]:not(.header)");
        }

        /// <summary>
        /// 记录
        /// </summary>
        [Htmlayout.Click("#record_customer_info")]
        void OnClickRecordCustomerInfo(Htmlayout.Element e)
        {
            // Unchecking clears every bound customer field and sets customerId to -1, so OnSave
            // will not ask about a missing customer.
            if (e.BoolValue)
            {
                customerInfoElement.SetStyleAttr("display", "block");
                customerId = 0;
            }
            else
            {
                Q("#customer_info").SetStyleAttr("display", "none");
                customerInfoElement.ForEach(el => el.SetValue(string.Empty), "[field]");
                customerId = -1;
            }
        }

        /// <summary>
        /// 自动打印
        /// </summary>
        [Htmlayout.Click("#auto_print")]
        private void OnClickAutoPrint(Htmlayout.Element e)
        {
            // The choice is saved as soon as it is clicked, not only after a successful save.
            LDB.Cfg["cashsale_auto_print_bill"] = e.Value;
        }

        /// <summary>
        /// 一键应收分摊
        /// </summary>
        [Htmlayout.Click("#btn_share_discount")]
        void OnShareDiscount()
        {
            // Spreads the difference between goods amount and cash paid over the non-gift rows as
            // one common discount ratio. For example, goods 100 (non-gift 90, gift 10) with 80
            // paid gives a discount of 20. The gifts' 10 counts as part of it, so 10 is left for
            // the non-gift rows, giving a ratio of (90 - 10) / 90.
            var goodsAmount = Q("#goods_amount").DecimalValue;
            var discountedAmount = Q("#direct_paid").DecimalValue;
            var discountAmount = goodsAmount - discountedAmount;
            decimal giftTotalAmount = 0;
            decimal noneGiftTotalAmount = 0;
            // First pass: sums price × quantity separately for gift rows (gift_type above 0) and
            // non-gift rows.
            goodsList.Rows().ForEach(tr =>
            {
                if (tr.GetData("gift_type", 0) > 0)
                {
                    giftTotalAmount += tr.Field("price").DecimalValue * tr.Field("num").DecimalValue;
                }
                else
                {
                    noneGiftTotalAmount += tr.Field("price").DecimalValue * tr.Field("num").DecimalValue;
                }
            });
            // With no non-gift value the ratio below would divide by zero, so the method stops
            // before any total is changed.
            if (noneGiftTotalAmount == 0)
            {
                //没有非赠品
                Alert("无货品可分摊");
                return;
            }

            // The totals are set directly to the target: receivable equals the paid amount, and
            // nothing is left to collect.
            Q("#discount").SetValue(ModelUtils.ToAmount(discountAmount));
            Q("#receivable").SetValue(ModelUtils.ToAmount(discountedAmount));
            Q("#left_amount").SetValue(0m);

            // The gift rows' value is already a discount in CalcGoodsTotal, so it is taken out of
            // the amount that still has to be shared.
            discountAmount -= giftTotalAmount;
            decimal discountRatioForAll = (noneGiftTotalAmount - discountAmount) / noneGiftTotalAmount;

            // lastRow is the last non-gift row with a non-zero price. leftDiscount tracks what is
            // left of the discount after each row's rounded share is taken.
            Htmlayout.Element lastRow = null;
            decimal leftDiscount = discountAmount;
            goodsList.Rows().ForEach(tr =>
                {
                    if (tr.GetData("gift_type", 0) > 0)
                    {
                        return;
                    }
                    // Rows with price 0 are excluded from lastRow because changing their share
                    // amount could not change a discount.
                    if (tr.Field("price").DecimalValue != 0)
                    {
                        lastRow = tr;
                    }
                    tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount(discountRatioForAll));
                    RefreshRow(tr, "discount_ratio");
                    // The discount this row actually took after RefreshRow rounded its share price
                    // and amount: price × quantity minus the new share amount.
                    decimal shareAmount = tr.Field("price").DecimalValue * tr.Field("num").DecimalValue - tr.Field("share_amount").DecimalValue;
                    leftDiscount -= shareAmount;
                });

            // Any rounding remainder is taken off the last priced row's share amount, so the
            // shared discounts add up exactly to the target. RefreshRow then rederives that row's
            // share price and ratio from the new amount.
            if (leftDiscount != 0)
            {
                //将优惠按照精度问题分摊掉
                var lastRowShareAmountEdit = lastRow.Field("share_amount");
                lastRowShareAmountEdit.SetValue(ModelUtils.ToAmount(lastRowShareAmountEdit.DecimalValue - leftDiscount));
                RefreshRow(lastRow, "share_amount");
            }
        }

        /// <summary>
        /// Reprints the receipt of the trade saved last. lastTradeId is 0 until a save succeeds and
        /// again after OnClickNew.
        /// </summary>
        [Htmlayout.Click("#btn_print_bill")]
        void OnClickPrintBill()
        {
            if (lastTradeId.ToInteger() <= 0)
            {
                Alert("无效的订单,无法打印小票!");
                return;
            }
            Print(lastTradeId);
        }

        /// <summary>
        /// Prints the receipt for one trade through PrintHelper, with a callback that loads the
        /// print data for the given ids. A print log is recorded only when PrintHelper reports
        /// success.
        /// </summary>
        void Print(int tradeId)
        {
            var orderIds = new List<int> { tradeId };

            Func<PrintTemplate, List<int>, dynamic, IList> getPrintData
                = (template, orderIds1, ext) => { return (IList)DB.Call("sales.TradeQuery.getPrintData", orderIds1); };

            var ok = PrintHelper.Print(this, "小票", "cashsales", orderIds, getPrintData, false);

            if (ok)
            {
                DB.Exec("sales.TradeQuery.printTicketLog", orderIds);
            }
        }

        /// <summary>
        /// 选择客户档案
        /// </summary>
        [Htmlayout.Click("#btn_select_customer")]
        void OnSelectCustomer()
        {
            // The input filters on the phone fields are removed while the picked customer is bound
            // and restored at the end, after both the accepted and the cancelled path.
            Q("#receiver_mobile").RemoveAttr("filter");
            Q("#receiver_telno").RemoveAttr("filter");
            CustomerSelectParams param = new CustomerSelectParams();

            if (DoModal<CustomerSelectWindow, CustomerSelectParams>(null, param) == IDOK)
            {
                customerId = param.CustomerId;
                //编辑框都绑定
                IDictionary<string, object> row = null;
                // A picked address takes priority: its data and id become the source for later
                // unmasking. Otherwise the customer record itself is the source.
                if (param.AddressID > 0)
                {
                    addressId = param.AddressID;
                    phoneFrom = "address";
                    row = (IDictionary<string, object>)DB.Call("crm.Customer.getAddressAdapter", param.AddressID);

                }
                else
                {
                    phoneFrom = "customer";
                    row = (IDictionary<string, object>)DB.Call("crm.Customer.get", param.CustomerId);
                }
                // Archive column names are copied under the form's field names, so one Bind fills
                // the customer section.
                row["buyer_nick"] = row["nickname"];
                row["receiver_name"] = row["name"];
                row["receiver_mobile"] = row["mobile"];
                row["receiver_telno"] = row["telno"];
                row["receiver_province"] = row["province"];
                row["receiver_city"] = row["city"];
                row["receiver_district"] = row["district"];
                row["receiver_address"] = row["address"];
                row["receiver_zip"] = row["zip"];
                // The on-account amount is bound only when it is allowed to be shown.
                if (DB.Cfg.Get("trade_cash_sales_view_on_account", false))
                {
                    row["receiver_amount"] = row["amount"];//用户挂账金额
                }
                // The loaded nickname is also kept as element data. OnNicknameLostfocus compares
                // against it so that only a real edit starts a new lookup.
                Q("#customer_info").Bind(row);
                //存储绑定字段到单子,平文转密文时需要对比绑定值做判断
                Q("#customer_info").SetData("buyer_nick", row["nickname"]);
                UpdatePhoneFuzzy();

                // A customer of type 2 brings its own price type.
                if (row["type"].ToInteger() == 2)//经销商
                {
                    Q("#price_type").SetValue(row["price_type"]);
                }

                // Prices are recomputed when the price type is 5, which depends on the customer,
                // or when a type-2 customer has just set the type. OnPriceTypeChange also reverts
                // type 5 if no customer id is set.
                if (Q("#price_type").IntegerValue == 5 || row["type"].ToInteger() == 2)
                {
                    OnPriceTypeChange();
                }
            }
            Q("#receiver_mobile").SetAttr("filter", "*0~9");
            Q("#receiver_telno").SetAttr("filter", "*0~9-+");
        }


        /// <summary>
        /// 编辑预约单号
        /// </summary>
        [Htmlayout.Click("#choice_pre_trade")]
        void OnClickChoicePreTradeNo()
        {
            // Loads a waiting pre-trade: clears the grid, adopts its number and id, aligns shop
            // and warehouse if the user agrees, fills the customer section, then adds its order
            // rows.
            PreTradeParams param = new PreTradeParams();
            param.PreTradeType = 0;
            if (DoModal<PreTradeWaitListWindow, PreTradeParams>(null, param) != IDOK)
            {
                return;
            }

            // The grid is emptied first, so the pre-trade's orders replace the current goods
            // instead of merging into them.
            Q("#spec_select_list").ListViewClear();

            preTradeNo = param.PreTradeNo;
            preTradeId = param.PreTradeId;
            this.Q("[field=pre_trade_no]").SetValue(preTradeNo);
            int shopId = Q("#shop_id").IntegerValue;
            int warehouseId = Q("#warehouse_id").IntegerValue;

            int preTradeShopId = param.ShopId;
            int preTradeWarehouseId = param.WarehouseId;
            // A pre-trade shop or warehouse of 0 does not count as a mismatch. Only a differing
            // non-zero value triggers the question.
            if ((shopId != preTradeShopId && preTradeShopId != 0) || (warehouseId != preTradeWarehouseId && preTradeWarehouseId != 0))
            {
                string currentShopName = Q("#shop_id > caption").GetText();
                string currentWarehouseName = Q("#warehouse_id > caption").GetText();
                if (Confirm("该预约单店铺、仓库与当前选择不同，是否以预约单为准？\r\n" +
                    "  当前店铺：" + currentShopName + "\t 预约单店铺：" + param.ShopName + "\r\n" +
                    "  当前仓库：" + currentWarehouseName + "\t 预约单仓库：" + param.WarehouseName + "\r\n" +
                    "选择【是】将当前店铺与仓库设为与预约单一致，选择【否】保持当前选择！\r\n"))
                {
                    // The shop is set and OnShopChange is called first because it rebinds the
                    // warehouse list and selects the shop's stored warehouse. The pre-trade
                    // warehouse is set after that so it is not overwritten.
                    Q("#shop_id").SetValue(preTradeShopId);
                    OnShopChange();
                    // Only the warehouse select's value is set here. OnWarehouseChange is not
                    // called, so the stored warehouse per shop and the rows' orderable stock stay
                    // as they were.
                    Q("#warehouse_id").SetValue(preTradeWarehouseId);
                }
            }

            buyerNick = param.BuyerNick;
            // A pre-trade without a buyer nickname unlocks and blanks every customer field,
            // unchecks and hides the section, and sets customerId to 0.
            if (buyerNick == string.Empty)
            {
                this.A("#customer_info [field]").ForEach(o => { o.SetValue(string.Empty).SetState(0, Htmlayout.ElementState.STATE_READONLY).RemoveAttr("fuzzy"); });
                this.Q("#record_customer_info").SetValue("0");
                this.Q("#customer_info").SetStyleAttr("display", "none");
                customerId = 0;
            }
            else
            {
                this.Q("#customer_info").SetStyleAttr("display", "block");
                this.Q("#record_customer_info").SetValue("1");
                this.Q("#customer_info [field=receiver_name]").SetValue(string.Empty);
                this.Q("#customer_info [field=receiver_zip]").SetValue(string.Empty);
                customerId = param.CustomerId;
                // Contact data comes from the pre-trade itself, and phoneFrom is set to "preTrade"
                // so OnShowPhone unmasks values through the pre-trade id.
                IDictionary<string, object> row = (IDictionary<string, object>)DB.Call("sales.PreTrade.getByPreTradeNo", preTradeNo);
                Q("#customer_info").Bind(row);

                phoneFrom = "preTrade";
                UpdatePhoneFuzzy();
            }

            // Each order row is added with its stored price, share price and ratio. Rows with the
            // same target, suite flag and gift flag merge into one grid row.
            RowSet rows = DB.Rows("sales.PreTrade.getTradeOrder", preTradeId);
            foreach (Row row in rows)
            {
                AddTradeGoodsList(row["target_id"].ToInteger(),
                    row["is_suite"].ToBool(),
                    row["gift_type"].ToBool(),
                    row["num"].ToDecimal(0),
                    row["price"].ToDecimal(0),
                    row["share_price"].ToDecimal(0),
                    row["discount_ratio"].ToDecimal(0)
                    );
            }
            CalcGoodsTotal();
        }

        /// <summary>
        /// Adds one pre-trade order to the grid. Rows are matched on target id, suite flag and
        /// gift_type, where a gift is 2 and a non-gift is 0.
        /// </summary>
        void AddTradeGoodsList(int targetId, bool isSuite, bool isGift, decimal num, decimal price, decimal sharePrice, decimal discountRatio)
        {
            // An existing match is only increased in quantity. Rows with an invalid share price
            // are left as they are, and serial-number goods cannot be increased here because their
            // quantity comes from scanned serial numbers.
            Htmlayout.Element row = goodsList.Q(string.Format(":root > tr[data-target_id={0}][data-is_suite={1}][data-gift_type={2}]",
    targetId, (isSuite ? 1 : 0), (isGift ? 2 : 0)));
            if (row != null)
            {
                //有属性称价改变的行就不再修改数量
                if (row.Exists("td[field=share_price][invalid]"))
                {
                    return;
                }
                Htmlayout.Element numField = row.Field("num");
                decimal numValue = numField.DecimalValue;
                // sn_type 0 means the goods have no serial numbers. Any other value blocks the
                // increase with an alert.
                int snType = row.GetData("sn_type", 0);
                if (snType == 0)
                {
                    numValue += num;
                }
                else
                {
                    Alert("货品开启了序列号，请扫描序列号");
                    return;
                }
                numField.SetValue(ModelUtils.ToGoodsNum(numValue));
                // The row keeps its own share price, and the incoming sharePrice is dropped. For
                // example, 2 in the row plus 3 at 12.5 gives 5 × 12.5 = 62.5.
                sharePrice = row.Field("share_price").DecimalValue;

                decimal currentAmount = numValue * sharePrice;
                row.Field("share_amount").SetValue(ModelUtils.ToAmount(currentAmount));
            }
            else
            {
                var warehouseId = this.Field("warehouse_id").IntegerValue;
                // A new row is cloned from the template and bound to the suite or spec adapter for
                // the current warehouse. The passed prices then overwrite what the bind set.
                row = Q("#spec_select_temp > tr").Clone().AppendTo(goodsList);
                if (isSuite)
                {
                    row.Bind("sales.TradeManual.getGoodsSuiteAdapter", targetId, isGift, warehouseId);
                }
                else
                {
                    row.Bind("sales.TradeManual.getGoodsSpecAdapter", targetId, isGift, warehouseId);
                }
                // A new serial-number row starts at quantity 0 and amount 0, and grows only as
                // serial numbers are scanned or imported.
                var snType = row.GetData("sn_type", 0);
                if (snType == 0)
                {
                    row.Field("num").SetValue(ModelUtils.ToGoodsNum(num));
                }
                else
                {
                    row.Field("num").SetValue(ModelUtils.ToGoodsNum(ModelUtils.ZeroNum));
                    num = 0;
                }
                row.Field("price").SetValue(ModelUtils.ToAmount(price));
                row.Field("share_price").SetValue(ModelUtils.ToAmount(sharePrice));
                row.Field("discount_ratio").SetValue(ModelUtils.ToAmount(discountRatio));
                row.Field("share_amount").SetValue(ModelUtils.ToAmount(num * sharePrice));
            }
        }



        /// <summary>
        /// 更新模糊字段
        /// </summary>
        void UpdatePhoneFuzzy()
        {
            {
                // A '*' in a value marks it as masked. Masked fields become read-only and get the
                // "fuzzy" attribute until OnShowPhone writes the full value.
                Htmlayout.Element rcvMobileElement = customerInfoElement.Field("receiver_mobile");
                string rcvMobileValue = rcvMobileElement.StringValue;
                if (rcvMobileValue.Contains('*'))
                {
                    rcvMobileElement.SetAttr("fuzzy", true)
                        .SetState(Htmlayout.ElementState.STATE_READONLY);
                }
            }

            {
                Htmlayout.Element rcvTelnoElement = customerInfoElement.Field("receiver_telno");
                string rcvTelnoValue = rcvTelnoElement.StringValue;
                if (rcvTelnoValue.Contains('*'))
                {
                    rcvTelnoElement.SetAttr("fuzzy", true)
                        .SetState(Htmlayout.ElementState.STATE_READONLY);
                }
            }

            {
                // For the nickname, name and address, the "show plain" button with the matching
                // plainType (0, 1 or 2) is flagged as well, and OnClickPlain maps that number back
                // to the field.
                Htmlayout.Element nickControl = customerInfoElement.Field("buyer_nick");
                var nickValue = nickControl.StringValue;
                if (nickValue.Contains('*'))
                {
                    Q(".show_plain[plainType=0]").SetAttr("fuzzy", true);
                    nickControl.SetAttr("fuzzy", string.Empty)
                        .SetState(Htmlayout.ElementState.STATE_READONLY);
                }
            }

            {
                Htmlayout.Element nameControl = customerInfoElement.Field("receiver_name");
                var nameValue = nameControl.StringValue;
                if (nameValue.Contains('*'))
                {
                    Q(".show_plain[plainType=1]").SetAttr("fuzzy", true);
                    nameControl.SetAttr("fuzzy", string.Empty)
                        .SetState(Htmlayout.ElementState.STATE_READONLY);
                }
            }


            {
                Htmlayout.Element addrControl = customerInfoElement.Field("receiver_address");
                var addrValue = addrControl.StringValue;
                if (addrValue.Contains('*'))
                {
                    addrControl.SetAttr("fuzzy", string.Empty)
                        .SetState(Htmlayout.ElementState.STATE_READONLY);
                    Q(".show_plain[plainType=2]").SetAttr("fuzzy", true);
                }
            }
        }

        /// <summary>
        /// 显示平文
        /// </summary>
        [Htmlayout.Click(".show_plain")]
        void OnClickPlain(Htmlayout.Element e)
        {
            // plainType values other than 0, 1 and 2 do nothing.
            var vType = e.AttrInt("plainType", 0);
            string bindStr;
            if (vType == 0)
            {
                bindStr = "edit[field=buyer_nick]";
            }
            else if (vType == 1)
            {
                bindStr = "edit[field=receiver_name]";
            }
            else if (vType == 2)
            {
                bindStr = "edit[field=receiver_address]";
            }
            else
            {
                return;
            }
            //暂时 走界面流程
            OnShowPhone(Q(bindStr), new Htmlayout.MouseArguments() { IsOnIcon = true });
            // The button's flag is cleared right after the call, even if OnShowPhone returned
            // early without writing a value.
            e.RemoveAttr("fuzzy");
        }


        /// <summary>
        /// 查看手机号码、固定电话等完整信息的事件
        /// </summary>
        [Htmlayout.MouseEvent("[field=receiver_mobile],[field=receiver_telno]", 0x8003u)]
        void OnShowPhone(Htmlayout.Element e, Htmlayout.MouseArguments evt)
        {
            // Handles clicks on the field's icon only, unless the event object says otherwise.
            // OnClickPlain builds the event with IsOnIcon set so that its call is accepted.
            if (!evt.IsOnIcon)
            {
                return;
            }
            // The input filters are removed while the unmasked value is written and restored
            // afterwards.
            Q("#receiver_mobile").RemoveAttr("filter");
            Q("#receiver_telno").RemoveAttr("filter");
            string plainStr = string.Empty;
            string kind = e.Attr("field");
            // The query follows where the shown data came from. If phoneFrom is empty or unknown,
            // the method returns before the filters are restored.
            switch (phoneFrom)
            {
                case "customer":
                    if (kind.Equals("buyer_nick"))
                    {
                        kind = "nickname";
                    }
                    else
                    {
                        // Customer and address sources use archive column names: "buyer_nick"
                        // becomes "nickname", and other fields drop the "receiver_" prefix, so
                        // "receiver_mobile" becomes "mobile".
                        kind = kind.Replace("receiver_", string.Empty);
                    }
                    plainStr = (string)DB.Call("crm.Customer.getUnFuzzyInfo", customerId, kind, 0, 0, string.Empty);
                    break;
                case "address":
                    if (kind.Equals("buyer_nick"))
                    {
                        kind = "nickname";
                    }
                    else
                    {
                        kind = kind.Replace("receiver_", string.Empty);
                    }
                    plainStr = (string)DB.Call("crm.Customer.getAddressUnFuzzyInfo", addressId, kind, 0, 0, string.Empty);
                    break;
                // The pre-trade source receives the form field name unchanged.
                case "preTrade":
                    plainStr = (string)DB.Call("sales.PreTrade.getUnFuzzyInfo", preTradeId, kind, 0, 0, string.Empty);
                    break;
                default:
                    return;
            }
            // The full value is written, the field is unlocked, and the "changed" and "fuzzy"
            // marks are removed.
            e.SetState(0, Htmlayout.ElementState.STATE_READONLY)
                .SetValue(plainStr)
                .RemoveAttr("changed")
                .RemoveAttr("fuzzy");
            // Restores the filters that were removed at the top.
            Q("#receiver_mobile").SetAttr("filter", "*0~9");
            Q("#receiver_telno").SetAttr("filter", "*0~9-+");
        }




        /// <summary>
        /// 客户昵称失去焦点的事件
        /// </summary>
        [Htmlayout.LostFocus("[field=buyer_nick]")]
        void OnNicknameLostfocus(Htmlayout.Element e)
        {
            // Looks up an archived customer by the edited nickname and binds it. The comparison
            // with the stored nickname keeps a focus change without an edit from starting a new
            // lookup.
            var nicknameValue = e.Value;
            if (nicknameValue == null)
            {
                return;
            }
            // The stored value comes from OnSelectCustomer or from the previous pass of this
            // handler. OnClickReset sets it back to empty.
            var originalNickname = Q("#customer_info").GetData("buyer_nick", string.Empty).ToString();
            if (nicknameValue.ToString().Equals(originalNickname))
            {
                return;
            }
            Q("#customer_info").SetData("buyer_nick", nicknameValue);
            bool isRecordCustomer = false;
            string mobile = Q("[field=receiver_mobile]").StringValue;
            string tel = Q("[field=receiver_telno]").StringValue;
            // When a customer mode is active and a phone field is masked, the phone values belong
            // to an earlier customer. They are cleared below if the nickname is emptied or not
            // found.
            if (customerId != 0)
            {
                if (mobile.Contains('*') || tel.Contains('*'))
                {
                    isRecordCustomer = true;
                }
            }
            if (nicknameValue.ToString().Trim().Length == 0)
            {
                //不为0之前为记录客户,此时清空时把手机固话清空
                if (isRecordCustomer)
                {
                    Q("[field=receiver_mobile]").SetState(0, Htmlayout.ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");
                    Q("[field=receiver_telno]").SetState(0, Htmlayout.ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");
                }
                customerId = 0;
                nicknameValue = string.Empty;
                return;
            }
            // A match fills the whole section, including the on-account amount, and makes the
            // customer the unmask source. With no match, customerId goes back to 0 and the other
            // fields keep what the user typed.
            Row row = DB.Row("crm.Customer.getByNickName", nicknameValue);
            Dictionary<string, object> bindRow = new Dictionary<string, object>();
            if (row != null)
            {
                bindRow.Add("buyer_nick", row["nickname"]);
                bindRow.Add("receiver_name", row["name"]);
                bindRow.Add("receiver_mobile", row["mobile"]);
                bindRow.Add("receiver_telno", row["telno"]);
                bindRow.Add("receiver_province", row["province"]);
                bindRow.Add("receiver_city", row["city"]);
                bindRow.Add("receiver_district", row["district"]);
                bindRow.Add("receiver_address", row["address"]);
                bindRow.Add("receiver_zip", row["zip"]);
                bindRow.Add("receiver_amount", row["amount"]);//用户挂账金额
                Q("#customer_info").Bind(bindRow);
                // The cast assumes the query returns "customer_id" as a boxed int.
                customerId = (Int32)row["customer_id"];
                phoneFrom = "customer";
                UpdatePhoneFuzzy();
            }
            else
            {
                //收件人昵称匹配不到则清空值
                if (isRecordCustomer)
                {
                    Q("[field=receiver_mobile]").SetState(0, Htmlayout.ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");
                    Q("[field=receiver_telno]").SetState(0, Htmlayout.ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");
                }
                customerId = 0;
            }
        }

        /// <summary>
        /// Stores the chosen warehouse for the current shop, then refreshes the orderable stock of
        /// every spec row and then every suite row, each kind with one query.
        /// </summary>
        [Htmlayout.SelectChanged("#warehouse_id")]
        void OnWarehouseChange(Htmlayout.Element e)
        {
            var warehouseId = e.IntegerValue;
            var shopId = tradeInfoElement.Field("shop_id").IntegerValue;
            // This per-shop key is what OnLoad and OnShopChange read back.
            LDB.Cfg["cashsale_shop_warehouse_" + shopId] = warehouseId;

            // Ids are collected in grid order. The result rows are matched to grid rows by
            // position, not by id, so each query's rows must follow the same order as its id list.
            var specIdList = new List<int>();
            ForEach(element =>
                {
                    specIdList.Add(element.GetData("target_id", 0));
                }, "#spec_select_list > tr[data-is_suite=0]:not(.header)");
            if (specIdList.Count > 0)
            {
                var rs = DB.Rows("sales.TradeManual.queryOrderableStockAdapter", warehouseId, 1, specIdList);
                // When the result set has no row left, the callback returns true, the same way
                // CheckInput returns true on its first invalid row.
                goodsList.ForEach(element =>
                {
                    if (!rs.Next()) { return true; }
                    var r = rs.CurrentRow;
                    element.Field("orderable_num").SetValue(ModelUtils.ToGoodsNum(r["orderable_num"]));
                    return false;
                }, "tr[data-is_suite=0]:not(.header)");
            }

            // Same pass for suite rows; the kind argument is 2 here, 1 for specs.
            var suiteIdList = new List<int>();
            ForEach(element =>
            {
                suiteIdList.Add(element.GetData("target_id", 0));
            }, "#spec_select_list > tr[data-is_suite=1]:not(.header)");
            if (suiteIdList.Count > 0)
            {
                var rs = DB.Rows("sales.TradeManual.queryOrderableStockAdapter", warehouseId, 2, suiteIdList);
                goodsList.ForEach(element =>
                {
                    if (!rs.Next()) { return true; }
                    var r = rs.CurrentRow;
                    element.Field("orderable_num").SetValue(ModelUtils.ToGoodsNum(r["orderable_num"]));
                    return false;
                }, "tr[data-is_suite=1]:not(.header)");
            }
        }

        /// <summary>
        /// Opens the spec picker for normal, non-gift goods.
        /// </summary>
        [Htmlayout.Click("#btn_add_spec")]
        void OnClickAddSpec()
        {

            AddGoodsSpec(false);
        }

        /// <summary>
        /// Requires a warehouse because the picker and the row bind need it for stock. Each picked
        /// spec is added with its picked quantity and no explicit price, and totals are refreshed
        /// once at the end.
        /// </summary>
        void AddGoodsSpec(bool isGift)
        {
            var warehouseId = Q("#warehouse_id").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("仓库不能为空");
                return;
            }
            OmsGoodsSpecSelectParams param = new OmsGoodsSpecSelectParams();
            // Multiple selection with quantities: SpecIds and Numbers are parallel lists read by
            // the same index.
            param.Multiple = true;
            param.WarehouseId = warehouseId;
            param.WithNumber = true;

            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param) != IDOK)
            {
                return;
            }
            for (int i = 0; i < param.SpecIds.Count; i++)
            {
                AddGoodsSpecToList(param.SpecIds[i], param.Numbers[i], isGift, false, 0m);
            }
            CalcGoodsTotal();
        }

        /// <summary>
        /// Adds or increases one spec row. isLoud plays the success sound for barcode scans, and a
        /// non-zero price (from import) becomes the share price of a new row.
        /// </summary>
        void AddGoodsSpecToList(int specId, decimal incNum, bool isGift, bool isLoud, decimal price = 0m, string remark = "")
        {
            // Matches on spec id, non-suite, and gift_type 2 for gifts or 0 otherwise. A gift and
            // a normal line of the same spec stay separate rows.
            Htmlayout.Element row = goodsList.Q(string.Format(":root > tr[data-target_id={0}][data-is_suite=0][data-gift_type={1}]",
                specId, (isGift ? 2 : 0)));
            if (row != null)
            {
                //有属性称价改变的行就不再修改数量
                if (row.Exists("td[field=share_price][invalid]"))
                {
                    return;
                }
                string spec_no = row.Field("spec_no").StringValue;
                string goods_name = row.Field("goods_name").StringValue;
                string spec_name = row.Field("spec_name").StringValue;
                string spec_code = row.Field("spec_code").StringValue;

                Htmlayout.Element numField = row.Field("num");
                decimal numValue = numField.DecimalValue;
                int snType = row.GetData("sn_type", 0);
                if (snType == 0)
                {
                    numValue += incNum;
                }
                else
                {
                    Alert("货品开启了序列号，请扫描序列号");
                    return;
                }
                // The duplicate prompt appears only when the product-warning option is checked.
                // Otherwise the quantity is increased silently.
                if (Q("#product_warn").BoolValue && (!Confirm("该货品已被添加过，选择【是】叠加货品数量，选择【否】取消添加！\r\n" +
                    "货品名称[" + goods_name + "],商家编码[" + spec_no + "]\r\n" +
                    "规格名称[" + spec_name + "],规格码[" + spec_code + "]")))
                {
                    return;
                }

                numField.SetValue(ModelUtils.ToGoodsNum(numValue));
                var currentSharePrice = row.Field("share_price").DecimalValue;
                var currentAmount = numValue * currentSharePrice;
                var shareAmountField = row.Field("share_amount");
                shareAmountField.SetValue(ModelUtils.ToAmount(currentAmount));
                if (isLoud && audio != null) { audio.Play("s"); }
            }
            else
            {
                var warehouseId = this.Field("warehouse_id").IntegerValue;
                row = Q("#spec_select_temp > tr").Clone().AppendTo(goodsList);
                row.Bind("sales.TradeManual.getGoodsSpecAdapter", specId, isGift, warehouseId);
                var snType = row.GetData("sn_type", 0);
                if (snType == 0)
                {
                    row.Field("num").SetValue(ModelUtils.ToGoodsNum(incNum));
                }
                else
                {
                    row.Field("num").SetValue(ModelUtils.ToGoodsNum(ModelUtils.ZeroNum));
                    incNum = 0;
                }
                // A new row's share price is set only when an explicit price is passed or a price
                // type is configured, and never for gifts. Otherwise the values from the bind
                // stay.
                if (price != 0 || lastPriceType != 0)
                {
                    if (!isGift)
                    {
                        if (price != 0)
                        {
                            #region //配置了价格类型
                            row.Field("share_price").SetValue(ModelUtils.ToAmount(price));
                        }
                        else
                        {
                            row.Field("share_price").SetValue(ModelUtils.ToAmount(getSharePrice(row)));
                        }
                        #endregion
                        var currentPrice = row.Field("price").DecimalValue;
                        var currentRatio = 1m;
                        // The ratio is share price divided by the row's list price, and 0 when the
                        // list price is 0. For example, list 100 with share 85 gives 0.85.
                        if (currentPrice == 0)
                        {
                            currentRatio = 0m;
                        }
                        else
                        {
                            currentRatio = (row.Field("share_price").DecimalValue / currentPrice);
                        }
                        row.Field("discount_ratio").SetValue(ModelUtils.ToAmount(currentRatio));
                    }
                }
                if (!string.IsNullOrEmpty(remark))
                {
                    row.Field("remark").SetValue(remark);
                }
                // The amount is computed with the final share price and quantity, and a
                // serial-number row gives 0 because incNum was reset.
                row.Field("share_amount").SetValue(ModelUtils.ToAmount(incNum * row.Field("share_price").DecimalValue));
                if (isLoud && audio != null) { audio.Play("s"); }
            }
        }

        /// <summary>
        /// Suite counterpart of AddGoodsSpecToList, with incNum defaulting to 1. A new row's
        /// quantity and amount are written only when they differ from 1, and are zeroed for
        /// serial-number suites.
        /// </summary>
        void AddGoodsSuiteToList(int suiteId, bool isGift, bool isLoud, decimal incNum = 1m, decimal price = 0m, string remark = "")
        {
            Htmlayout.Element row = goodsList.Q(string.Format(":root > tr[data-target_id={0}][data-is_suite=1][data-gift_type={1}]",
    suiteId, (isGift ? 2 : 0)));
            if (row != null)
            {
                //有属性称价改变的行就不再修改数量
                if (row.Exists("td[field=share_price][invalid]"))
                {
                    return;
                }
                string spec_no = row.Field("spec_no").StringValue;
                string goods_name = row.Field("goods_name").StringValue;
                string spec_name = row.Field("spec_name").StringValue;
                string spec_code = row.Field("spec_code").StringValue;

                Htmlayout.Element numField = row.Field("num");
                decimal numValue = numField.DecimalValue;
                int snType = row.GetData("sn_type", 0);
                if (snType == 0)
                {
                    numValue += incNum;
                }
                else
                {
                    Alert("货品开启了序列号，请扫描序列号");
                    return;
                }
                // Unlike specs, an already added suite asks for confirmation every time, whatever
                // the product-warning option says.
                if (!Confirm("该组合装已被添加过，选择【是】叠加货品数量，选择【否】取消添加！\r\n" +
                    "货品名称[" + goods_name + "],商家编码[" + spec_no + "]\r\n" +
                    "规格名称[" + spec_name + "],规格码[" + spec_code + "]"))
                {
                    return;
                }
                numField.SetValue(ModelUtils.ToGoodsNum(numValue));
                var currentSharePrice = row.Field("share_price").DecimalValue;
                var currentAmount = numValue * currentSharePrice;
                var shareAmountField = row.Field("share_amount");
                shareAmountField.SetValue(ModelUtils.ToAmount(currentAmount));
                if (isLoud && audio != null) { audio.Play("s"); }
            }
            else
            {
                var warehouseId = this.Field("warehouse_id").IntegerValue;
                row = Q("#spec_select_temp > tr").Clone().AppendTo(goodsList);
                row.Bind("sales.TradeManual.getGoodsSuiteAdapter", suiteId, isGift, warehouseId);
                var snType = row.GetData("sn_type", 0);
                // With the default quantity of 1, the bound quantity and amount are kept.
                if (incNum != 1)
                {
                    row.Field("num").SetValue(ModelUtils.ToGoodsNum(incNum));
                    row.Field("share_amount").SetValue(ModelUtils.ToAmount(incNum * row.Field("share_price").DecimalValue));
                }
                // Serial-number suites start at quantity 0 and amount 0, overriding the quantity
                // written just above.
                if (snType != 0)
                {
                    row.Field("num").SetValue(ModelUtils.ToGoodsNum(ModelUtils.ZeroNum));
                    row.Field("share_amount").SetValue(ModelUtils.ToAmount(0));
                }

                // Same share price and ratio rule as for a new spec row: explicit price first,
                // then the configured price type, and gifts are left unchanged.
                if (price != 0 || lastPriceType != 0)
                {
                    if (!isGift)
                    {
                        if (price != 0)
                        {
                            #region //配置了价格类型
                            row.Field("share_price").SetValue(ModelUtils.ToAmount(price));
                        }
                        else
                        {
                            row.Field("share_price").SetValue(ModelUtils.ToAmount(getSharePrice(row)));
                        }
                        #endregion

                        var currentPrice = row.Field("price").DecimalValue;
                        var currentRatio = 1m;
                        if (currentPrice == 0)
                        {
                            currentRatio = 0m;
                        }
                        else
                        {
                            currentRatio = (row.Field("share_price").DecimalValue / currentPrice);
                        }
                        row.Field("discount_ratio").SetValue(ModelUtils.ToAmount(currentRatio));
                    }
                }
                if (!string.IsNullOrEmpty(remark))
                {
                    row.Field("remark").SetValue(remark);
                }

                // The amount is recalculated only when the quantity or the non-gift share price
                // differs from what the bind set, using the row's current quantity.
                if (incNum != 1 || ((price != 0 || lastPriceType != 0) && !isGift))
                {
                    row.Field("share_amount").SetValue(ModelUtils.ToAmount(row.Field("num").DecimalValue * row.Field("share_price").DecimalValue));
                }
                if (isLoud && audio != null) { audio.Play("s"); }
            }
        }

        /// <summary>
        /// Picks one suite and adds it as a non-gift with quantity 1.
        /// </summary>
        [Htmlayout.Click("#btn_add_suite")]
        void OnClickAddSuite()
        {
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams();
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) != IDOK)
            {
                return;
            }
            AddGoodsSuiteToList(param.SuiteInfo.SuiteId, false, false);
            CalcGoodsTotal();
        }

        /// <summary>
        /// Both the button click and the mouse click on the gift-spec element open the spec picker
        /// in gift mode.
        /// </summary>
        [Htmlayout.Click("#btn_add_gift")]
        [Htmlayout.MouseClick("#btn_add_gift_spec")]
        void OnClickAddGiftSpec()
        {
            AddGoodsSpec(true);
        }

        /// <summary>
        /// Picks one suite and adds it as a gift with quantity 1.
        /// </summary>
        [Htmlayout.MouseClick("#btn_add_gift_suite")]
        void OnClickAddGiftSuite()
        {
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams();
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) != IDOK)
            {
                return;
            }
            AddGoodsSuiteToList(param.SuiteInfo.SuiteId, true, false);
            CalcGoodsTotal();
        }

        /// <summary>
        /// Deletes the checked goods rows. A serial-number row is removed only once its quantity is
        /// 0, so its scanned serial numbers have to be deleted first. One alert at the end reports
        /// the rows that were kept.
        /// </summary>
        [Htmlayout.Click("#btn_del_spec")]
        [Htmlayout.DblClickTR("#spec_select_list")]
        void OnClickDelSpec()
        {
            if (!Exists("#spec_select_list > tr:checked"))
            {
                Alert("请选择要删除的货品");
                return;
            }
            bool haveSn = false;
            Q("#spec_select_list").A(":root > tr:checked").ForEach(element =>
            {
                // sn_type 0 rows are removed without any check.
                var snType = element.GetData("sn_type", 0);
                if (snType != 0)
                {
                    var num = element.Field("num").DecimalValue;
                    if (num == 0)
                    {
                        element.Destroy();
                    }
                    else
                    {
                        haveSn = true;
                    }
                }
                else
                {
                    element.Destroy();
                }
            });
            CalcGoodsTotal();
            if (haveSn)
            {
                Alert("货品数量不为0的序列号货品不可删除！！！");
            }
        }

        /// <summary>
        /// Moves the "appl" marker to the cell that just lost focus and remembers its UID for
        /// OnClickApplyToAll.
        /// </summary>
        [Htmlayout.LostFocus("#spec_select_list .appl")]
        void OnApplyElementLostFocus(Htmlayout.Element e)
        {
            // The previously marked cell is looked up by UID. If it no longer exists, for example
            // because its row was deleted, nothing is removed.
            var lastChangeElm = Htmlayout.Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (lastChangeElm != null)
            {
                lastChangeElm.RemoveAttr("appl");
            }
            lastChangeUid = e.UID;
            e.SetAttr("appl", string.Empty);
        }

        /// <summary>
        /// Copies the last marked cell's field value to the same field in every row and lets
        /// RefreshRow rederive the dependent fields. Gift rows take quantity and other fields but
        /// not discount ratio or share price.
        /// </summary>
        [Htmlayout.Click("#btn_apply_to_all")]
        void OnClickApplyToAll()
        {
            var lastChangeElm = Htmlayout.Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (lastChangeElm == null)
            {
                return;
            }
            var changeAttr = lastChangeElm.Attr("field");
            var changeValue = lastChangeElm.Value;
            goodsList.Rows().ForEach(element =>
            {
                //赠品只需修改数量
                if (element.GetData("gift_type", 0) != 0)
                {
                    // Gift prices stay as the gift bind set them.
                    if (changeAttr == "discount_ratio" || changeAttr == "share_price")
                    {
                        return;
                    }
                }
                element.Field(changeAttr).SetValue(changeValue);
                RefreshRow(element, changeAttr);
            });
            CalcGoodsTotal();
        }

        /// <summary>
        /// Recomputes a row's dependent fields from the one that changed. For example, price 100,
        /// ratio 0.9 and quantity 3 give share price 90 and amount 270 for a price or ratio change.
        /// </summary>
        void RefreshRow(Htmlayout.Element tr, string changeAttr)
        {
            var num = tr.Field("num").DecimalValue;
            var price = tr.Field("price").DecimalValue;
            var discountRatio = tr.Field("discount_ratio").DecimalValue;
            var sharePrice = tr.Field("share_price").DecimalValue;
            switch (changeAttr)
            {
                case "num":
                    tr.Field("share_amount").SetValue(ModelUtils.ToAmount(sharePrice * num));
                    break;
                case "price":
                    // Price and ratio changes share one rule: share price = price × ratio, then
                    // amount = share price × quantity.
                    sharePrice = (price * discountRatio);
                    tr.Field("share_price").SetValue(ModelUtils.ToAmount(sharePrice));
                    tr.Field("share_amount").SetValue(ModelUtils.ToAmount(sharePrice * num));
                    break;
                case "discount_ratio":
                    sharePrice = (price * discountRatio);
                    tr.Field("share_price").SetValue(ModelUtils.ToAmount(sharePrice));
                    tr.Field("share_amount").SetValue(ModelUtils.ToAmount(sharePrice * num));
                    break;
                case "share_price":
                    // A share price change keeps the list price and derives the ratio from the
                    // share price.
                    discountRatio = (price == 0) ? decimal.MaxValue : (sharePrice / price);
                    tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount(discountRatio));
                    tr.Field("share_amount").SetValue(ModelUtils.ToAmount(sharePrice * num));
                    break;
                case "share_amount":
                    var shareAmount = tr.Field("share_amount").DecimalValue;
                    // An amount change derives the share price as amount divided by quantity and
                    // the ratio as share price divided by list price. OnShareDiscount relies on
                    // this to absorb its rounding remainder in one row.
                    sharePrice = shareAmount / tr.Field("num").DecimalValue;
                    tr.Field("share_price").SetValue(ModelUtils.ToAmount(sharePrice));
                    tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount(sharePrice / price));
                    break;
            }
        }

        /// <summary>
        /// Adds one unit of the goods behind the scanned barcode, as a suite or a spec row. The "f"
        /// sound marks an empty or unknown code and the "s" sound a successful add.
        /// </summary>
        [Htmlayout.Click("#btn_barcode")]
        void OnClickBarcode()
        {
            string code = Q("#edt_barcode").StringValue;
            if (code == string.Empty)
            {
                if (audio != null) { audio.Play("f"); }
                return;
            }
            // Both flags are passed as false; their meaning depends on GoodsFacade.
            var goodsbrief = GoodsFacade.GetGoodsBriefInfoByBarcode(this, code, false, false);
            if (goodsbrief == null)
            {
                if (audio != null) { audio.Play("f"); }
                Alert("没找到该条码对应的货品");
                return;
            }
            if (goodsbrief.IsSuite)
            {
                AddGoodsSuiteToList(goodsbrief.TargetId, false, true);
            }
            else
            {
                AddGoodsSpecToList(goodsbrief.TargetId, 1, false, true);
            }
            CalcGoodsTotal();
            // The barcode field is cleared and focused again for the next scan.
            Q("#edt_barcode").SetValue(string.Empty).SetState(Htmlayout.ElementState.STATE_FOCUS, 0);
        }

        /// <summary>
        /// 实际零售价改变的事件
        /// </summary>
        [Htmlayout.EditValueChanged("[field=share_price]")]
        void OnRealPriceChange(Htmlayout.Element e)
        {
            // The row's other fields are derived from the new share price. OnShopChange and
            // OnPriceTypeChange also call this directly after repricing.
            var tr = e.SelectParent("tr", 0);
            var newSharePrice = e.DecimalValue;
            var price = tr.Field("price").DecimalValue;
            // The ratio is written with 4 decimals, only when the list price is positive. With
            // price 0 the old ratio stays.
            if (price > 0)
            {
                decimal newDiscount = newSharePrice / price;
                tr.Field("discount_ratio").SetValue(newDiscount.ToString(4));
            }
            decimal num = tr.Field("num").DecimalValue;
            decimal shareAmount = newSharePrice * num;
            // Amount = new share price × quantity, for example 8.5 × 4 = 34.
            tr.Field("share_amount").SetValue(ModelUtils.ToAmount(shareAmount));
            CalcGoodsTotal();
        }

        /// <summary>
        /// 原价改变的事件
        /// </summary>
        [Htmlayout.EditValueChanged("[field=price]")]
        void OnRriginalPrice(Htmlayout.Element e)
        {
            var tr = e.SelectParent("tr", 0);
            // If any price or quantity cell is invalid, nothing is recomputed.
            if (tr.Exists("td[field=share_price][invalid],td[field=price][invalid],td[field=num][invalid]"))
            {
                return;
            }
            var price = tr.Field("price").Value;
            // A new list price resets the row to no discount: ratio 1 and share price equal to the
            // new price.
            tr.Field("discount_ratio").SetValue(1);
            tr.Field("share_price").SetValue(price);
            decimal num = tr.Field("num").Value.ToDecimal(0);
            decimal sharePrice = tr.Field("share_price").DecimalValue;
            decimal shareAmount = sharePrice * num;
            tr.Field("share_amount").SetValue(ModelUtils.ToAmount(shareAmount));
            CalcGoodsTotal();
        }

        /// <summary>
        /// 折扣发生变化
        /// </summary>
        [Htmlayout.EditValueChanged("[field=discount_ratio]")]
        void OnDiscountChange(Htmlayout.Element e)
        {
            var tr = e.SelectParent("tr", 0);
            decimal discount = e.Value.ToDecimal(0);//int可能会溢出
            decimal price = tr.Field("price").Value.ToDecimal(0);
            decimal sharePrice = discount * price;
            // The share price is rounded to 2 decimals before it is written and read back, so the
            // amount uses the rounded value. For example, ratio 0.333 × price 10 gives 3.33, and 3
            // units give 9.99.
            tr.Field("share_price").SetValue(sharePrice.ToString(2));
            // 同步实付

            decimal num = tr.Field("num").Value.ToDecimal(0);
            // The value read back here is the rounded one written above.
            sharePrice = tr.Field("share_price").DecimalValue;
            decimal shareAmount = sharePrice * num;
            tr.Field("share_amount").SetValue(ModelUtils.ToAmount(shareAmount));
            CalcGoodsTotal();
        }

        /// <summary>
        /// 数量发生变化
        /// </summary>
        [Htmlayout.EditValueChanged("[field=num]")]
        void OnNumChange(Htmlayout.Element e)
        {
            var tr = e.SelectParent("tr", 0);
            decimal num = e.Value.ToDecimal(0);
            // A quantity change keeps the share price and recomputes only the amount.
            decimal price = tr.Field("share_price").DecimalValue;
            decimal amount = price * num;
            tr.Field("share_amount").SetValue(ModelUtils.ToAmount(amount));
            CalcGoodsTotal();
        }

        /// <summary>
        /// 实付发生变化（价格=》实付/原价格）
        /// </summary>
        [Htmlayout.EditValueChanged("[field=share_amount]")]
        void OnShareAmountChange(Htmlayout.Element e)
        {
            //实付发生变化，实际零售价发生变化，最终都以，实际零售价为准，并不跟随原零售价，但折扣价会跟随原零售价
            var tr = e.SelectParent("tr", 0);
            decimal newAmount = e.Value.ToDecimal(0);
            decimal num = tr.Field("num").DecimalValue;
            // With quantity 0 no unit price can be derived, so the amount is forced back to 0.
            if (num == 0)
            {
                e.SetValue(ModelUtils.ToAmount(0));
                CalcGoodsTotal();
                return;
            }
            // The share price is amount divided by quantity, rounded by ToAmount. For example, 100
            // over 3 units gives about 33.33, so the stored amount and share price × quantity can
            // differ by a rounding step.
            var newSharePrice = ModelUtils.ToAmount(newAmount / num).ToDecimal(0);

            tr.Field("share_price").SetValue(newSharePrice);
            decimal price = tr.Field("price").Value.ToDecimal(0);
            decimal ratio = 0;
            if (price != 0)
            {
                ratio = newSharePrice / price;
            }
            tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount(ratio));
            CalcGoodsTotal();
        }

        void CalcRowTotal(Htmlayout.Element tr)
        {
            var num = tr.Field("num").DecimalValue;
            var price = tr.Field("price").DecimalValue;
            var discountRatio = tr.Field("discount_ratio").DecimalValue;
            var sharePrice = price * discountRatio;
            tr.Field("share_price").SetValue(ModelUtils.ToAmount(sharePrice));
            sharePrice = tr.Field("share_price").DecimalValue;
            var shareAmount = sharePrice * num;
            tr.Field("share_amount").SetValue(ModelUtils.ToAmount(shareAmount));
        }

        /// <summary>
        /// Rebuilds the totals from every row. For example, one row with price 50, quantity 2 and
        /// amount 90 gives goods 100, discount 10 and receivable 90. With 60 paid, 30 is left.
        /// </summary>
        void CalcGoodsTotal()
        {
            decimal goodsAmount = 0;
            decimal discountAmount = 0;
            decimal goodsCount = 0;
            goodsList.Rows().ForEach(element =>
            {
                decimal num = element.Field("num").DecimalValue;
                decimal price = element.Field("price").DecimalValue;
                decimal discountRatio = element.Field("discount_ratio").DecimalValue;
                decimal shareAmount = element.Field("share_amount").DecimalValue;
                // Gift rows count at full price in the goods amount, and their discount is price ×
                // quantity minus their share amount.
                decimal amount = price * num;
                goodsAmount += amount;
                discountAmount += amount - shareAmount;
                goodsCount += num;
            });
            Q("#goods_amount").SetValue(ModelUtils.ToAmount(goodsAmount));
            Q("#discount").SetValue(ModelUtils.ToAmount(discountAmount));
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
            // The left amount can go negative when more is paid than is receivable; OnSave rejects
            // that case.
            decimal receivableAmount = goodsAmount - discountAmount;
            Q("#receivable").SetValue(ModelUtils.ToAmount(receivableAmount));
            decimal discountedValue = Q("#direct_paid").DecimalValue;
            decimal leftAmount = receivableAmount - discountedValue;
            Q("#left_amount").SetValue(ModelUtils.ToAmount(leftAmount));
        }

        /// <summary>
        /// Only the left amount follows a change to the paid amount. Receivable comes from
        /// CalcGoodsTotal or OnShareDiscount.
        /// </summary>
        [Htmlayout.EditValueChanged("#direct_paid")]
        void OnCashChange(Htmlayout.Element e)
        {
            decimal direct_paid = e.DecimalValue;
            decimal receivableAmount = Q("#receivable").DecimalValue;
            decimal leftAmount = receivableAmount - direct_paid;
            Q("#left_amount").SetValue(ModelUtils.ToAmount(leftAmount));
        }

        void ChangeColor(Htmlayout.Element tr)
        {
            goodsList.ForEach(e =>
            {
                e.SetStyleAttr("background", "white");
            }, ":root > tr:not(.header)");
            tr.SetStyleAttr("background", "green");
        }

        /// <summary>
        /// 保存的事件
        /// </summary>
        [Htmlayout.Click("#btn_save")]
        void OnSave(Htmlayout.Element e)
        {
            // The checks run in order and each can stop the save: form validation, a
            // missing-customer confirmation, the on-account confirmation, completeness (shop,
            // warehouse, goods, invalid cells), the payment account, and the invoice title when an
            // invoice type is chosen.
            if (!Validate())
            {
                return;
            }
            var buyerNickname = Q("[field='buyer_nick']").StringValue;
            // Only customerId 0 triggers this question. With -1 (recording off) it is skipped.
            if (customerId == 0)
            {
                string confirmMessage = string.Empty;
                if (buyerNickname.Length == 0)
                {
                    confirmMessage = "未填写客户信息是否继续?";
                }
                else 
                {
                    confirmMessage = "该客户信息未存在于客户档案，是否继续？";
                }
                if (!Confirm(confirmMessage))
                {
                  
                    return;
                }
            }
            // Warns before selling to an archived customer who already has an on-account balance
            // above 0.
            if (DB.Cfg.Get("trade_cash_sales_view_on_account", false))
            {
                var receiverAmount = Q("[field=receiver_amount]").DecimalValue;

                if (customerId > 0 && receiverAmount > 0 && !Confirm("该客户挂账金额大于零是否继续?"))
                {
                    return;
                }
            }

            // ChkInfoComplete runs Validate again, besides its own checks.
            if (!ChkInfoComplete())
            {
                return;
            }
            if (chargeInfoElement.Field("account_id").IntegerValue == 0)
            {
                Alert("请选择收款帐户");
                return;
            }
            if (chargeInfoElement.Field("invoice_type").IntegerValue != 0 && string.IsNullOrEmpty(chargeInfoElement.Field("invoice_title").StringValue.Trim()))
            {
                Alert("请填写发票抬头");
                return;
            }
            // Header fields are read from the main section. The customer id and a fixed status are
            // added, and the pay account is sent as empty whatever the form holds.
            Dictionary<string, object> trade = Q("#main_info").Fields(false, new string[] 
            {
                "shop_id",
                "warehouse_id",
                "trade_type",
                "pay_account",
                "salesman_id",
                "remark",
                "discount",
                "buyer_nick",
                "receiver_province",
                "receiver_city",
                "receiver_district",
                "receiver_address",
                "receiver_name",
                "delivery_term",
                "receiver_mobile",
                "receiver_telno",
                "receiver_zip",
                "buyer_message",
                "goods_amount",
                "invoice_type",
                "invoice_title",
                "invoice_content",
                "receivable",
                "account_id",
                "direct_paid"
            });
            trade["customer_id"] = customerId;
            trade["trade_status"] = 30;
            trade["pay_account"] = string.Empty;
            int deliveryTerm = Q("#main_info").Field("delivery_term").IntegerValue;
            //計算合計剩余未收款
            decimal leftAmount = Q("#main_info").Field("left_amount").DecimalValue;
            // A negative left amount means more was paid than is receivable. A positive one needs
            // some customer information and then the user's agreement to collect the rest later.
            if (leftAmount < 0)
            {
                Alert("实收金额不能超过合计应收金额");
                return;
            }
            else if (leftAmount > 0)
            {
                // Any one of nickname, mobile, phone or receiver name is enough to allow an open
                // balance.
                if (Q("#main_info").Field("buyer_nick").StringValue.Trim() == string.Empty &&
                    Q("#main_info").Field("receiver_mobile").StringValue.Trim() == string.Empty &&
                    Q("#main_info").Field("receiver_telno").StringValue.Trim() == string.Empty &&
                    Q("#main_info").Field("receiver_name").StringValue.Trim() == string.Empty
                    )
                {
                    Alert("应收金额与实收金额不一致,请选择记录客户信息");
                    return;
                }
                else if (!Confirm("还有" + ModelUtils.ToAmount(leftAmount) + "元未收款,是否后续收款?"))
                {
                    return;
                }
            }

            List<object> orderDetailList = new List<object>();
            // Each grid row becomes one order line, including header-less gift rows. The spec
            // number identifies the goods and the share amount carries the row's price after
            // discount.
            goodsList.Rows().ForEach(element =>
            {
                Dictionary<string, object> orderItem = element.Fields(true, new string[]{
                    "spec_no",
                    "price",
                    "num",
                    "share_amount",
                    "gift_type",
                    "remark"
                });
                orderDetailList.Add(orderItem);
            });

            List<object> snList = new List<object>();
            // Serial numbers from rows that are not marked deleted or filtered are sent with their
            // spec id and type, and with defect set to 0 by the add methods.
            stockoutSnList.ForEach(element =>
            {
                Dictionary<string, object> orderSn = element.Fields(true, new string[]{
                    "spec_id",
                    "sn_type",
                    "sn",
                    "defect"
                });
                snList.Add(orderSn);
            }, "tr:not(.header):not(.lv_filter):not([deleted])");
            int phoneFromId = 0;
            // The source id matches phoneFrom: the customer id or the address id. For "preTrade"
            // or empty it stays 0, and the pre-trade id is passed separately.
            switch (phoneFrom)
            {
                case "customer":
                    phoneFromId = customerId;
                    break;
                case "address":
                    phoneFromId = addressId;
                    break;
            }
            // Returns without an alert if a create is already running. isCreating is cleared in
            // finally, so a thrown error still releases it.
            if (isCreating) { return; }
            isCreating = true;
            try
            {
                // A result of 0 or less means ProcessCreate has already shown the error list, so
                // the form stays editable for another attempt.
                lastTradeId = ProcessCreate("sales.TradeManual.newCash", trade, orderDetailList, snList, phoneFrom, phoneFromId, preTradeId, "现款销售建单失败");
                if (lastTradeId <= 0)
                {
                    return;
                }

                phoneFrom = string.Empty;
                // After success the print button is enabled, phoneFrom is cleared, shop, warehouse
                // and auto-print are stored in local config, and the form is locked until
                // OnClickNew.
                Q("#btn_print_bill").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                if (Q("#auto_print").BoolValue)
                {
                    Print(lastTradeId);
                }
                // These keys are read by OnLoad, except the warehouse, which OnLoad reads through
                // the per-shop key.
                LDB.Cfg["cashsale_shop_id"] = Q("#shop_id").Value;
                LDB.Cfg["cashsale_warehouse_id"] = Q("#warehouse_id").Value;
                LDB.Cfg["cashsale_auto_print_bill"] = Q("#auto_print").Value;
                // With false, ToggleAllState disables every input section and sets the page's show
                // mode to "new".
                ToggleAllState(false);
                Alert("新建成功");
            }
            catch (Exception ex)
            {
                ShowException(ex);
                // On an exception the save button is enabled again so the user can retry.
                Q("#btn_save").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
            }
            finally
            {
                isCreating = false;
            }
        }

        /// <summary>
        /// Empties both grids and every edit box, returns the customer state, pre-trade id and
        /// masked fields to their starting state, and disables printing. Edit boxes with a "reset"
        /// attribute then get that value back.
        /// </summary>
        [Htmlayout.Click("#btn_reset")]
        void OnClickReset()
        {
            goodsList.ListViewClear();

            stockoutSnList.ListViewClear();

            ForEach(element =>
            {
                element.SetValue(string.Empty);
            }, "edit");
            // customerId follows the checkbox, as in OnLoad: 0 when recording, -1 when not.
            if (Q("#record_customer_info").BoolValue)
            {
                customerId = 0;
            }
            else
            {
                customerId = -1;
            }

            preTradeId = 0;
            Q("[field=receiver_province]").SetValue(0);
            Q("[field=receiver_city]").SetValue(0);
            Q("[field=receiver_district]").SetValue(0);
            // Masked fields are unlocked and lose their "fuzzy" mark, along with the cleared
            // values.
            Q("[field=receiver_mobile]").SetState(0, Htmlayout.ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");
            Q("[field=receiver_telno]").SetState(0, Htmlayout.ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");
            Q("[field=receiver_name]").SetState(0, Htmlayout.ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");
            Q("[field=receiver_address]").SetState(0, Htmlayout.ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");
            Q("[field=buyer_nick]").SetState(0, Htmlayout.ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");

            Q("#invoice_type").SetValue(0);
            Q("#invoice_title").SetState(Htmlayout.ElementState.STATE_READONLY, 0);
            Q("#invoice_content").SetState(Htmlayout.ElementState.STATE_READONLY, 0);
            // 销售数量默认为1
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(1));
            Q("#customer_info").SetData("buyer_nick", string.Empty);
            A(".show_plain").ForEach(e => { e.RemoveAttr("fuzzy"); });
            Q("#btn_print_bill").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);

            Q("#goods_count").SetValue(0);

            //不重置快捷设置
            ForEach(element =>
            {
                // This runs after every edit box was blanked, so only boxes with a "reset"
                // attribute get a default back.
                element.SetValue(element.Attr("reset"));
            }, "edit[reset]");
        }

        /// <summary>
        /// Starts a new sale after a save: forgets the last trade, disables its reprint, unlocks
        /// the form, and resets all fields.
        /// </summary>
        [Htmlayout.Click("#btn_new")]
        void OnClickNew()
        {
            lastTradeId = 0;
            Q("#btn_print_bill").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
            ToggleAllState(true);
            OnClickReset();
        }

        /// <summary>
        /// Enables or disables all input sections, both grids, the barcode and serial inputs and
        /// the serial delete button together. The body's show mode becomes "save" while editing and
        /// "new" once locked.
        /// </summary>
        void ToggleAllState(bool enable)
        {
            if (enable)
            {
                tradeInfoElement.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                customerInfoElement.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                chargeInfoElement.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                divButtonsElement.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                goodsList.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                stockoutSnList.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                Q("#edt_barcode").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                Q("#serial_number").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                Q("#btn_sn_delete").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                Q("body").SetAttr("show_mode", "save");
            }
            else
            {
                tradeInfoElement.SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                customerInfoElement.SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                chargeInfoElement.SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                divButtonsElement.SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                goodsList.SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                stockoutSnList.SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("#edt_barcode").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("#serial_number").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("#btn_sn_delete").SetState(Htmlayout.ElementState.STATE_DISABLED, 0);
                Q("body").SetAttr("show_mode", "new");
            }
        }

        /// <summary>
        /// Checks completeness before saving: shop and warehouse must have values, there must be at
        /// least one goods row, form validation must pass, and no cell may be invalid.
        /// </summary>
        bool ChkInfoComplete()
        {
            var shopId = Q("#shop_id").Value;
            if (shopId == null)
            {
                Alert("店铺不能为空");
                return false;
            }
            var warehouseId = Q("#warehouse_id").Value;
            if (warehouseId == null)
            {
                Alert("仓库不能为空");
                return false;
            }
            // The grid's children include its header row, so a count of 1 or less means no goods
            // rows.
            int count = goodsList.ChildrenCount.ToInteger();
            if (count <= 1)
            {
                Alert("请添加订单货品");
                return false;
            }
            if (!Validate())
            {
                return false;
            }
            if (!CheckInput())
            {
                Alert("输入无效数据");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Returns false when a marked charge field is invalid, or at the first goods row with an
        /// invalid ratio, price, share price or quantity.
        /// </summary>
        bool CheckInput()
        {
            if (chargeInfoElement.Exists("edit[field=post_amount][invalid],div>div>edit[field=receivable][invalid],div>div>edit[field=direct_paid][invalid]"))
            {
                return false;
            }
            bool isValid = true;
            // The callback returns true on the first invalid row; returning false continues the
            // walk.
            goodsList.ForEach(element =>
            {
                if (element.Exists("td[field=discount_ratio][invalid],td[field=share_price][invalid],td[field=price][invalid],td[field=num][invalid]"))
                {
                    isValid = false;
                    return true;
                }
                return false;
            }, "tr:not(.header)");
            return isValid;
        }

        /// <summary>
        /// Second handler on the shop select: it only rebinds the warehouse list for the selected
        /// shop and skips shop 0.
        /// </summary>
        [Htmlayout.SelectChanged("#shop_id")]
        void OnSelectChange()
        {
            int shopId = Q("#shop_id").IntegerValue;
            if (shopId == 0)
            {
                return;
            }

            Q("#warehouse_id").DbBindSelect("setting.strategy.ShopWarehouse.get", shopId);
        }

        /// <summary>
        /// Invoice type 0 (no invoice) clears and locks the title and content. Any other type
        /// unlocks them, and OnSave then requires a non-blank title.
        /// </summary>
        [Htmlayout.SelectChanged("#invoice_type")]
        void OnInvoiceTypeChange(Htmlayout.Element e)
        {
            var type = e.IntegerValue;
            if (type == 0)
            {
                Q("#invoice_title").SetState(Htmlayout.ElementState.STATE_READONLY, 0);
                Q("#invoice_content").SetState(Htmlayout.ElementState.STATE_READONLY, 0);
                Q("#invoice_title").SetValue(string.Empty);
                Q("#invoice_content").SetValue(string.Empty);
            }
            else
            {
                Q("#invoice_title").SetState(0, Htmlayout.ElementState.STATE_READONLY);
                Q("#invoice_content").SetState(0, Htmlayout.ElementState.STATE_READONLY);
            }
        }

        /// <summary>
        /// 导入货品单据
        /// </summary>
        [Htmlayout.Click("[import_code=trade_goods] button")]
        void OnImportGoods(Htmlayout.Element btn, Htmlayout.BehaviorArguments evt)
        {

            // Imports goods lines from a file through the import control. Rows with an error
            // message are collected for the error window, and the others are added as suite or
            // spec rows.
            var warehouseId = Q("#warehouse_id").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("仓库不能为空");
                return;
            }
            // A null result means the import returned no rows, and nothing is changed.
            RowSet rowset = this.Q("[import_code=trade_goods]").importQuery("sales.TradeManual.queryImport");
            if (rowset == null)
            {
                return;
            }
            List<Row> errorResult = new List<Row>();
            foreach (Row row in rowset)
            {
                // An empty or null error message means the row can be added.
                if (row["error_message"] != null && !row["error_message"].ToString().Equals(string.Empty))
                {
                    errorResult.Add(row);
                }
                else
                {
                    if (row["is_suite"].ToBool())
                    {
                        // The imported share price is passed as the explicit price, so it becomes
                        // the row's share price unless the row is a gift or already exists.
                        AddGoodsSuiteToList(row["target_id"].ToInteger(),
                            row["is_gift"].ToBool(),
                            false,
                            row["num"].ToDecimal(0),
                            row["share_price"].ToDecimal(0),
                            (string)row["remark"]);
                    }
                    else
                    {
                        AddGoodsSpecToList(row["target_id"].ToInteger(),
                            row["num"].ToDecimal(0),
                            row["is_gift"].ToBool(),
                            false,
                            row["share_price"].ToDecimal(0),
                            (string)row["remark"]);
                    }
                }
            }
            CalcGoodsTotal();
            if (errorResult.Count > 0)
            {
                // The window is kept in errorWin so that OnUnload can close it.
                this.errorWin = ErrorListWindow.Show(this,
                    new ErrorListParams()
                    {
                        Title = "货品导入失败原因",
                        Head = new CommonUtil.TupleList() {
                        { "spec_no", "商家编码" },
                        { "error_message", "失败原因" }
                    },
                        Rows = errorResult
                    });
            }
        }


        /// <summary>
        /// 导入序列号单据
        /// </summary>
        [Htmlayout.Click("[import_code=trade_cashsales_sn] button")]
        void OnImportGoodsSN(Htmlayout.Element btn, Htmlayout.BehaviorArguments evt)
        {

            // Imports serial numbers for goods already in the grid. The current spec numbers and
            // already listed serial numbers go to the query, and good rows are added through
            // addGoodsSNToList.
            var warehouseId = Q("#warehouse_id").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("仓库不能为空");
                return;
            }
            // At least one goods row is required, because serial numbers attach to existing rows.
            List<string> specNos = new List<string>();
            goodsList.ForEach(element =>
            {
                specNos.Add(element.Field("spec_no").StringValue);
            }, "tr:not(.header):not([deleted])");
            if (specNos.Count == 0)
            {
                Alert("请添加货品");
                return;
            }
            // Serial numbers already in the list are sent along with the query.
            List<string> sns = new List<string>();
            stockoutSnList.ForEach(element =>
            {
                sns.Add(element.Field("sn").StringValue);
            }, "tr:not(.header):not(.lv_filter):not([deleted])");

            // Failed rows are shown with spec number and serial number; successful rows were added
            // one by one in the loop.
            RowSet rowset = this.Q("[import_code=trade_cashsales_sn]").importQuery("wms.stockout.Base.getSNForImport", warehouseId, specNos, sns);
            if (rowset == null)
            {
                return;
            }
            List<Row> errorResult = new List<Row>();
            foreach (Row row in rowset)
            {
                if (row["error_message"] != null && !row["error_message"].ToString().Equals(string.Empty))
                {
                    errorResult.Add(row);
                }
                else
                {
                    addGoodsSNToList(row);
                }
            }
            CalcGoodsTotal();
            if (errorResult.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this,
                    new ErrorListParams()
                    {
                        Title = "序列号导入失败原因",
                        Head = new CommonUtil.TupleList() {
                        { "spec_no", "商家编码" },
                        { "sn", "序列号" },
                        { "error_message", "失败原因" }
                    },
                        Rows = errorResult
                    });
            }
        }

        //给出库序列号列表添加数据，并增加该序列号对应的商品数量
        void addGoodsSNToList(Row row)
        {
            // The goods row is found by spec id and the imported gift type, so a serial number for
            // a gift attaches only to the gift row.
            int specId = row["spec_id"].ToInteger();
            int giftType = row["gift_type"].ToInteger();
            string specNo = row["spec_no"].ToString();
            // With no matching row the serial number is skipped with an alert. The import loop
            // then goes on with the next row.
            Htmlayout.Element goodTr = goodsList.Q(string.Format(":root > tr[data-target_id={0}][data-is_suite=0][data-gift_type={1}]", specId, giftType));
            if (goodTr == null)
            {
                this.Alert(string.Format("未添加该货品，商家编码：{0}，赠品类型：{1}", specNo, giftType == 0 ? "非赠品" : "手工赠送"));
                return;
            }
            Htmlayout.Element snTr = Q("#stockout_sn_list_temp > tr").Clone().AppendTo(stockoutSnList);
            snTr.Field("spec_no").SetValue(specNo);
            snTr.Field("sn").SetValue(row["sn"]);
            snTr.Field("type").SetValue(Session.Transform("goods_sn_type", row["sn_type"]));
            snTr.Field("sn_type").SetValue(row["sn_type"]);
            snTr.Field("spec_id").SetValue(specId);
            snTr.Field("defect").SetValue(0);
            var numField = goodTr.Field("num");
            // Each serial number adds one unit: quantity + 1, and amount = new quantity × share
            // price.
            var num = numField.DecimalValue + 1;
            numField.SetValue(num);
            decimal currentSharePrice = goodTr.Field("share_price").DecimalValue;
            decimal currentAmount = num * currentSharePrice;
            goodTr.Field("share_amount").SetValue(ModelUtils.ToAmount(currentAmount));
        }


        /// <summary>
        /// Sends the typed address to the address parser and fills province, city, district,
        /// address and zip from the result. Name and phone are overwritten only when the parser
        /// found them.
        /// </summary>
        [Htmlayout.Click("#btn_extract_addr")]
        void OnClickExtractAddr()
        {
            string addr = Q("[field=receiver_address]").StringValue;
            if (addr.Length == 0)
            {
                Alert("请先填写地址");
                return;
            }
            IDictionary<string, object> extracted = (IDictionary<string, object>)DB.Call("system.Service.parseAddress", addr);
            // A province id of 0 means the parse failed, and nothing is filled in.
            if ((int)extracted["province_id"] == 0)
            {
                Alert("地址解析失败,请确认地址省市区名称与系统内名称一致！");
                return;
            }

            // A warning is shown but the parsed values are still applied.
            string warningmsg = extracted["warning_message"].ToString();
            if (!string.IsNullOrEmpty(warningmsg))
            {
                Alert(warningmsg);
            }

            Q("[field='receiver_province']").SetValue(extracted["province_id"]);
            Q("[field='receiver_city']").SetValue(extracted["city_id"]);
            Q("[field='receiver_district']").SetValue(extracted["district_id"]);
            Q("[field='receiver_address']").SetValue(extracted["address"]);
            // Non-empty parsed values replace the field, so a typed receiver name survives when
            // none was parsed.
            if (extracted["name"] != null && extracted["name"].ToString() != string.Empty)
            {
                Q("[field='receiver_name']").SetValue(extracted["name"]);
            }
            // Mobile and telno are written together, unlocked and unmarked, only when a mobile
            // number was parsed.
            if (extracted["mobile"] != null && extracted["mobile"].ToString() != string.Empty)
            {
                Q("[field='receiver_mobile']").SetValue(extracted["mobile"]).RemoveAttr("fuzzy").SetState(0, Htmlayout.ElementState.STATE_READONLY);
                Q("[field='receiver_telno']").SetValue(extracted["telno"]).RemoveAttr("fuzzy").SetState(0, Htmlayout.ElementState.STATE_READONLY);
            }
            Q("[field='receiver_zip']").SetValue(extracted["zip"]);
        }

        /// <summary>
        /// Calls the create method and reads its result list. A single row with a non-null order_id
        /// is the new trade's id. Any other non-empty list is shown as errors and gives 0.
        /// </summary>
        int ProcessCreate(string sql, IDictionary<string, object> trade, IList orderDetailList, IList snList, string phoneFrom, int phoneFromId, int preTradeId, string tip)
        {
            IList warningList = (IList)DB.Call(sql, trade, orderDetailList, snList, phoneFrom, phoneFromId, preTradeId);
            // Casting order_id to int assumes the backend returns it as a boxed int.
            if (warningList.Count == 1)
            {
                IDictionary<string, object> row = (IDictionary<string, object>)warningList[0];
                if (row["order_id"] != null)
                {
                    return (int)row["order_id"];
                }
            }
            // A single row without order_id also reaches this branch, so it is shown as an error.
            if (warningList.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this,
                new ErrorListParams()
                {
                    Title = tip,
                    Key = "order_id",
                    Head = new CommonUtil.TupleList() {
                        { "error", "错误原因" }
                    },
                    Rows = warningList
                });
            }
            return 0;
        }


        /// <summary>
        /// Applies a newly selected price type: it rejects type 5 without a customer, reprices
        /// non-gift rows, and stores the type for the current shop.
        /// </summary>
        [Htmlayout.SelectChanged("#price_type")]
        void OnPriceTypeChange()
        {
            // Type 5 is the last-purchase-price case in getSharePrice, which needs a customer id
            // above 0. Without one, the selector goes back to lastPriceType and nothing is stored.
            var pricetypeVal = Q("#price_type").IntegerValue;
            //为执行价且客户不存在
            if (pricetypeVal == 5 && customerId <= 0)
            {
                Alert("客户不存在，执行价格无法使用上次购买价格");
                Q("#price_type").SetValue(lastPriceType);
                return;
            }
            // lastPriceType is set before the loop because getSharePrice reads it.
            lastPriceType = pricetypeVal;
            //判断是否在是在价格类型改变时调用该方法,刷新最近购买价
            var isRefreshLastPrice = new StackTrace().GetFrame(1).GetMethod().ToString();
            // Each non-gift row gets its new share price, and OnRealPriceChange then updates the
            // ratio, amount and totals.
            goodsList.ForEach(element =>
            {
                element.Field("share_price").SetValue(ModelUtils.ToAmount(getSharePrice(element, (string.IsNullOrEmpty(isRefreshLastPrice) ? false : true))));
                OnRealPriceChange(element.Field("share_price"));
            }, "tr[data-gift_type=0]:not(.header)");
            // The key uses globalShopId, which OnShopChange keeps in line with the selected shop.
            LDB.Cfg[globalShopId + "cashsale_price_type"] = pricetypeVal;
        }

        /// <summary>
        /// Returns the share price for a row under lastPriceType. Types 0 to 3, 6 and 7 read a
        /// bound column through priceField. Type 4 uses retail price for suites and lowest price
        /// for specs. Every other type uses the customer's last purchase price.
        /// </summary>
        decimal getSharePrice(Htmlayout.Element tr, bool isRefreshLastPrice = false)
        {
            // For example, type 1 reads the row's "wholesale_price" data and type 6 reads
            // "custom_price1". A missing value gives 0.
            if (lastPriceType < 4 || lastPriceType == 6 || lastPriceType == 7)
            {
                return tr.GetData(priceField[lastPriceType], 0.0m);
            }
            else if (lastPriceType == 4)
            {
                //执行价
                if (tr.GetData("is_suite", false))
                {
                    // For type 4, suites have no lowest price here and use their retail price.
                    return tr.GetData("retail_price", 0.0m);
                }
                else
                {
                    return tr.GetData("lowest_price", 0.0m);
                }
            }
            else
            {
                //上次购买价,一般计算一次就不再重复计算,修改数量不会重新计算
                decimal lastPrice = tr.GetData("last_price", -1.0m);
                // -1 marks "not fetched yet", so the last price is queried once per row and cached
                // in "last_price". The refresh flag forces another query. When the customer has no
                // earlier purchase, the retail price is used and cached too.
                if (lastPrice == -1.0m || isRefreshLastPrice)
                {
                    var lp = DB.Call("sales.TradeManual.getLastPrice", customerId, this.Field("shop_id").IntegerValue, tr.GetData("is_suite", false) ? GoodsType.SUITE : GoodsType.SPEC, tr.GetData("target_id", 0));
                    lastPrice = lp == null ? tr.GetData("retail_price", 0.0m) : lp.ToDecimal(0);
                    tr.SetData("last_price", lastPrice);
                }
                return lastPrice;
            }
        }

        /// <summary>
        /// 扫描序列号
        /// </summary>
        [Htmlayout.Click("#btn_serial")]
        void OnScanSerial()
        {
            // Attaches one scanned serial number to the checked goods row after checking the row's
            // serial type. The input is cleared before validation, so the user re-enters the
            // number after any failure.
            var warehouseId = Q("#warehouse_id").IntegerValue;
            if (warehouseId <= 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            Htmlayout.Element snEle = Q("#serial_number");
            // Q returns one checked row; with several rows checked, the scan goes to that one
            // element.
            Htmlayout.Element selectedTradeElement = Q("#spec_select_list > tr:checked");
            if (selectedTradeElement == null)
            {
                Alert("请选择对应货品");
                snEle.SetState(Htmlayout.ElementState.STATE_FOCUS, 0);
                return;
            }
            string serialNumber = snEle.StringValue.Trim();
            if (serialNumber == string.Empty)
            {
                Alert("序列号编码不能为空");
                snEle.SetState(Htmlayout.ElementState.STATE_FOCUS, 0);
                return;
            }
            // The input is cleared before the checks below.
            snEle.SetValue(string.Empty);
            int sn_spec_Id = selectedTradeElement.GetData("target_id", 0);
            int snType = selectedTradeElement.GetData("sn_type", 0);
            if (snType == 1)//强序列号
            {
                //检查序列号是否存在
                IDictionary<string, object> row = (IDictionary<string, object>)DB.Call("wms.stockout.Base.getSN", serialNumber);
                // Type 1 requires the serial number to exist, to belong to the checked spec, and
                // to pass the warehouse stock-out scan with a non-zero SnId.
                if (row == null)
                {
                    Alert("序列号不存在!");
                    return;
                }

                int snSpecId = row["spec_id"].ToInteger();
                if (snSpecId != sn_spec_Id)
                {
                    Alert("序列号不属于该货品!");
                    return;
                }

                StockGoodsBriefInfo ret;
                try
                {
                    // A database error from the scan is shown as text and ends the handler.
                    ret = StockGoodsFacade.stockoutScanNo(this, warehouseId, serialNumber, null, false, false);
                }
                catch (DbException e)
                {
                    this.Alert(e.ToString());
                    return;
                }
                if (ret == null || ret.SnId == 0)
                {
                    Alert("未找到满足条件的序列号");
                    snEle.SetState(Htmlayout.ElementState.STATE_FOCUS, 0);
                    return;
                }
            }
            else if (snType == 2)//弱序列号
            {
                // Type 2 is checked against the spec only; an empty or null result means the
                // number was rejected.
                var chkret= DB.Call("wms.stockout.Base.checkWeakSnValid", serialNumber, sn_spec_Id);
                if (string.IsNullOrEmpty((string)chkret))
                {
                    Alert("序列号状态/类型/货品不正确或者和条码冲突");
                    snEle.SetState(Htmlayout.ElementState.STATE_FOCUS, 0);
                    return;
                }
            }
            else
            {
                Alert("货品未开启序列号");
                snEle.SetState(Htmlayout.ElementState.STATE_FOCUS, 0);
                return;
            }

            // The same number cannot be listed twice among rows that are not deleted or filtered.
            bool isHave = false;
            stockoutSnList.ForEach(element =>
            {
                string value = element.Field("sn").StringValue;
                if (value == serialNumber)
                {
                    isHave = true;
                    return;
                }
            }, "tr:not(.header):not(.lv_filter):not([deleted])");

            if (isHave)
            {
                Alert("序列号已扫描！");
                snEle.SetState(Htmlayout.ElementState.STATE_FOCUS, 0);
                return;
            }

            // The new serial row copies spec number, type and spec id from the goods row, with
            // defect 0, as OnSave sends it.
            Htmlayout.Element snTr = Q("#stockout_sn_list_temp > tr").Clone().AppendTo(stockoutSnList);
            var specNo = selectedTradeElement.Field("spec_no").StringValue;
            var type = selectedTradeElement.Field("sn_type").StringValue;
            snTr.Field("spec_no").SetValue(specNo);
            snTr.Field("sn").SetValue(serialNumber);
            snTr.Field("type").SetValue(type);
            snTr.Field("sn_type").SetValue(snType);
            snTr.Field("spec_id").SetValue(sn_spec_Id);
            snTr.Field("defect").SetValue(0);

            var numField = selectedTradeElement.Field("num");
            // One scan adds one unit; the amount and totals follow the unchanged share price.
            var num = numField.DecimalValue + 1;
            numField.SetValue(num);
            decimal currentSharePrice = selectedTradeElement.Field("share_price").DecimalValue;
            decimal currentAmount = num * currentSharePrice;
            selectedTradeElement.Field("share_amount").SetValue(ModelUtils.ToAmount(currentAmount));
            CalcGoodsTotal();
            snEle.SetState(Htmlayout.ElementState.STATE_FOCUS, 0);
        }

        /// <summary>
        /// 删除序列号
        /// </summary>
        [Htmlayout.Click("#btn_sn_delete")]
        [Htmlayout.DblClickTR("#stockout_sn_list")]
        void OnClickDelSn()
        {
            // Removes the checked serial number and takes one unit off the checked goods row. Both
            // must be checked and must belong to the same spec.
            Htmlayout.Element selectedTradeElement = Q("#spec_select_list > tr:checked");
            if (selectedTradeElement == null)
            {
                Alert("请选择对应货品");
                return;
            }
            Htmlayout.Element checkedSnElement = Q("#stockout_sn_list > tr:checked");
            if (checkedSnElement == null)
            {
                Alert("请选择要删除的序列号");
                return;
            }
            // The goods row's target id is compared with the serial row's spec id, so a serial
            // number cannot be removed from another spec's quantity.
            int tradeSpecId = selectedTradeElement.GetData("target_id", 0);
            int snSpecId = checkedSnElement.Field("spec_id").IntegerValue;
            if (tradeSpecId != snSpecId)
            {
                Alert("货品和序列号不对应");
                return;
            }
            var numField = selectedTradeElement.Field("num");
            // A quantity below 1 blocks the removal so the row cannot go negative.
            if (numField.DecimalValue < 1)
            {
                Alert("货品数量为0,不能删除序列号");
                return;
            }
            // The amount is recomputed with the lowered quantity, for example from 3 to 2 units at
            // 10 gives 20, and the totals follow.
            var num = numField.DecimalValue - 1;
            numField.SetValue(num);
            checkedSnElement.Destroy();
            Htmlayout.Element shareyPrice = selectedTradeElement.Field("share_price");
            decimal currentSharePrice = shareyPrice.DecimalValue;
            decimal currentAmount = num * currentSharePrice;
            selectedTradeElement.Field("share_amount").SetValue(ModelUtils.ToAmount(currentAmount));

            CalcGoodsTotal();
        }
    }
}
