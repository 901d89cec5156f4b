/*
 * Runs the manual sales-order entry window. OnLoad reads configuration and then starts one of
 * three ways: a blank order, a copy, reissue or supplement of an existing trade (args.TradeId), or
 * an order for a given customer (args.CustomerId). Each goods row in #goods_list holds price,
 * discount_ratio, share_price, share_amount, num and num2, and the edit handlers keep these
 * consistent before calling RefreshTotalAmount to rebuild the trade totals. The customerInfoFrom
 * and customerId fields record where the receiver data came from; the plaintext viewers and OnSave
 * both read them. OnSave validates, builds trade and detail dictionaries, creates through
 * ProcessCreate and locks the form until New or Reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Binds the window to its HTML view, with a maximize box and a 1024x768 starting size; OnLoad
    /// maximizes it once setup is done.
    /// </summary>
    [Window(View = "sales/trade_new/trade_manual.html", Title = "手工建单", Style = Style.WS_MAXIMIZEBOX,
        Width = 1024, Height = 768)]
    class TradeManualWindow : BaseWindow<TradeManualParams>
    {
        /// <summary>
        /// UID of the goods-list cell that last lost focus with the "appl" class, so it carries the
        /// "appl" marker. OnClickApplyToAll reads that cell's field name and value. While it is 0
        /// no element resolves and apply-to-all does nothing.
        /// </summary>
        private uint lastChangeUid = 0;
        /// <summary>
        /// Id returned by the last successful save. The print button and the auto-print step read
        /// it, and it is at most 0 until a save succeeds or after a reset.
        /// </summary>
        private int lastTradeId = 0;
        /// <summary>
        /// Gates the keyboard save shortcut in OnSearchKeyDown. A save with no follow-up errors
        /// clears it, so repeating the key cannot create the same order twice. OnClickReset sets it
        /// back to true.
        /// </summary>
        bool alertEnter = true;
        /// <summary>
        /// System customer bound to the order; 0 means none. OnSave asks for confirmation, or
        /// refuses when newCumster is set. Every goods-adding path refuses the USER_BIND price type
        /// while it is 0.
        /// </summary>
        private int customerId = 0;
        /// <summary>
        /// Address record picked in the customer selector. It is used only when customerInfoFrom is
        /// "address", both for the plaintext lookup and as the from id on save.
        /// </summary>
        private int addressId = 0;
        /// <summary>
        /// Tag for where the receiver fields were filled from: "trade", "rawTrade",
        /// "raw_supplement", "customer", "address", "preTrade" or empty. It selects the decrypt
        /// query in OnShowReceiverInfo and the from string and id passed to ProcessCreate.
        /// </summary>
        private string customerInfoFrom;
        /// <summary>
        /// Trade id of the raw trade matched by OnClickMapCustomer. It is read only when
        /// customerInfoFrom is "rawTrade".
        /// </summary>
        private int customerInfoFromId;
        /// <summary>
        /// Mirrors the #auto_finish_customer_info checkbox. While it is false, leaving the nickname
        /// field does not look up or clear the customer.
        /// </summary>
        private bool isAutoFill = false;
        /// <summary>
        /// Guards OnSave against running twice. It is set just before the server create call and
        /// cleared in the finally block, so a failed call cannot leave it stuck.
        /// </summary>
        private bool isCreating = false;
        /// <summary>
        /// When false, OnLoad and OnClickReset force the delivery term to paid and disable the
        /// selector, which keeps the cash-on-delivery branch of OnSave out of reach.
        /// </summary>
        private bool allowCreateCod = false;
        /// <summary>
        /// Sent as trade_from on save and compared with TradeFromType to choose the create path and
        /// the copy or reissue fix-ups. OnLoad replaces this initial value with args.Type when an
        /// existing trade is loaded.
        /// </summary>
        private int srcType = 2;
        //gbl_goods_int_count
        private bool goodsIntCheck = true;
        /// <summary>
        /// Largest number of decimal places OnPostChange accepts in the postage before rounding it
        /// with ModelUtils.ToAmount. It is loaded from gbl_amount_precision and defaults to 4.
        /// </summary>
        private int amountPrecision = 4;
        //gbl_goods_int_count
        private bool gblIntCheck = true;
        /// <summary>
        /// The Bind attribute resolves the #goods_list and #trade_info elements into these fields
        /// before OnLoad runs.
        /// </summary>
        [Bind("#goods_list")]
        private Element goodsList;
        [Bind("#trade_info")]
        private Element tradeInfoElement;
        /// <summary>
        /// Server-issued request id, sent as request_id on save. OnLoad fetches it, and
        /// OnClickReset fetches a fresh one so each new order carries its own.
        /// </summary>
        private string requestId;
        /// <summary>
        /// Maps a price-type index to the row data key that getSharePrice reads. For example, index
        /// 1 reads "wholesale_price" and index 6 reads "custom_price1". The entries at indices 4
        /// and 5 are empty strings.
        /// </summary>
        private string[] priceField = new string[] { "retail_price", "wholesale_price", "member_price", "market_price", string.Empty, string.Empty, "custom_price1", "custom_price2" };
        /// <summary>
        /// Last error list window opened by import or create. OnUnload closes it with IDOK.
        /// </summary>
        private ErrorListWindow errorWin;
        private string preTradeNo = string.Empty;
        /// <summary>
        /// When true, OnSave refuses to save without a system customer instead of asking; loaded
        /// from trade_manual_forbid_new_customer.
        /// </summary>
        private bool newCumster;
        /// <summary>
        /// Last accepted price type. OnPriceTypeChange restores it when USER_BIND is rejected.
        /// getSharePrice and the add-to-list helpers use it to decide whether to recompute the
        /// share price.
        /// </summary>
        private int lastPriceType = 0;
        //是否已经选过合法客户填入，是为true，为了解决添加货品重新计算昵称是否正规填客户
        //未选择时，昵称不算做客户校验规则之内。选择客户后，昵称离焦，匹配改昵称的客户，出现昵称与客户不匹配时，冲掉所有客户选择。
        private bool beforeState = false;
        /// <summary>
        /// Bit flags from trade_manual_not_load_remark. Bit 1 drops the buyer message on reissue
        /// and bit 2 drops it on copy, so the value 3 drops it for both.
        /// </summary>
        private int notLoadRemark = 0;
        /// <summary>
        /// Platform of the loaded source trade or mapped raw trade. It decides the limited-decode
        /// path for plaintext viewing and whether editing is locked. It is reset to 0 whenever
        /// receiver data is taken from a customer or a pre-trade.
        /// </summary>
        private int shopPlatformId = 0;
        /// <summary>
        /// Shop of the loaded source trade. OnSave asks for confirmation when the chosen shop
        /// differs from it, and it is passed to PddVirtualUtil.isSecondEncryptShop after
        /// decryption.
        /// </summary>
        private int originalShopId = 0;
        /// <summary>
        /// Pre-trade chosen in OnClickChoicePreTradeNo. The CreateOrder path passes it to the
        /// server and it selects the "preTrade" plaintext query.
        /// </summary>
        private int preTradeId = 0;
        /// <summary>
        /// From trade_manual_sales_relate_pre_trade. When false, the #div_pre block gets the
        /// "choice" attribute on load and on New; when true, New removes it.
        /// </summary>
        private bool isRelatePreTrade = false;
        private bool limitModify = false; //是否禁用编辑客户信息(外源订单、经销订单、跨境订单)
        /// <summary>
        /// Hash carried from the source trade or supplement. It is sent only on the copy or reissue
        /// create path. It is cleared whenever the receiver data is replaced, and after a decrypt
        /// unless the original shop is a second-encrypt shop.
        /// </summary>
        private string oaidMd5 = string.Empty;

        /// <summary>
        /// Platform ids for which a loaded trade locks the shop, the customer selector, the tid
        /// field and the map-customer button, and sets limitModify. The list also holds the two
        /// distribution platform ids from FxUtils.
        /// </summary>
        private int[] forbidUpdateTidPlatforms = new int[] { 1, 2, 3, 7, 9, 13, 17, 39, 64, 65, 69, 75, 82, 87, 94, 103, 119,
        FxUtils.platformId,
        FxUtils.offlinePlatformId //经销分销平台
        };

        /// <summary>
        /// Does no work; all setup runs in OnLoad, after the bound elements and args are available.
        /// </summary>
        public TradeManualWindow()
        {
        }

        /// <summary>
        /// Runs in order: configuration, control states and defaults, then the start mode chosen
        /// from args. The start modes are no args (blank order), supplement (resolve the trade from
        /// the aftersale number), TradeId (copy or reissue fill) or CustomerId (customer fill). It
        /// finishes with the invoice field state and maximizing the window.
        /// </summary>
        protected override void OnLoad()
        {
            // Loads the custom property captions for the trade-type and spec-property placeholders
            // before any data is bound.
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "#spec_prop_price");
            //建单连带带出订单主题信息
            isRelatePreTrade = DB.Cfg.Get("trade_manual_sales_relate_pre_trade", false);

            // Without pre-trade linking, the "choice" attribute is set on #div_pre. The
            // existing-trade and customer start paths set it as well.
            if (!isRelatePreTrade)
            {
                this.Q("#div_pre").SetAttr("choice");
            }            
            //订单中的货品数量是否需要整数校验
            goodsIntCheck = DB.Cfg.Get("gbl_goods_int_count", true);
            // Reads several settings in one batch call. Each key is then converted with its own
            // default when it is missing.
            IDictionary<string, object> dic = DB.Cfg.GetBatch("trade_manual_allow_cod",
                 "trade_manual_diable_modify_old_price", "gbl_amount_precision", "trade_manual_not_load_remark", "gbl_goods_int_count",
                 "trade_manual_forbid_new_customer");
            bool isDisableModifyOrderPrice = dic.GetValue("trade_manual_diable_modify_old_price", false).ToBool();
            allowCreateCod = dic.GetValue("trade_manual_allow_cod", false).ToBool();
            this.amountPrecision = dic.GetValue("gbl_amount_precision", 4).ToInteger();
            this.notLoadRemark = dic.GetValue("trade_manual_not_load_remark", 0).ToInteger();
            this.gblIntCheck = dic.GetValue("gbl_goods_int_count", true).ToBool();
            newCumster = dic.GetValue("trade_manual_forbid_new_customer", false).ToBool();
            // With integer quantity checking, the copy and template num cells accept digits only,
            // so new rows cannot take a decimal point.
            if (this.gblIntCheck)
            {
                this.Q("#copy_num").SetAttr("filter", "0~9");
                this.Q("#temp_num").SetAttr("filter", "0~9");
            }
            // Locking the price cells in both row templates makes every cloned goods row inherit a
            // read-only original price.
            if (isDisableModifyOrderPrice) //禁止修改旧价格：外部订单&跨境订单
            {
                this.ForEach(e => e.SetAttr("disabled"), "#spec_select_copy > tr > td[field=price]");
                this.ForEach(e => e.SetAttr("disabled"), "#spec_select_temp > tr > td[field=price]");
                this.ForEach(e => e.SetStyleAttr("background", "gray"), "#spec_select_temp > tr > td[field=price]");
            }
            // Cash on delivery is not allowed, so the delivery term is fixed to paid and disabled.
            if (!allowCreateCod)
            {
                this.Q("#delivery_term").SetValue(DeliveryTerm.DERLIVERY_TERM_PAID);
                this.Q("#delivery_term").SetState(ElementState.STATE_DISABLED);
            }

            // The salesman defaults to the logged-in user. The existing-trade path sets it again
            // after binding, because binding the source trade may overwrite it.
            this.Q("#salesman_id").SetValue(Session.UID());

            //由销售订单查询界面复制
            goodsList.Xcall("attach", "sales.TradeManual.getTradeOrders");

            /**
             * 请求ID,用于页面关闭后删除未被使用的临时数据
             */
            this.requestId = (string)DB.Call("system.Data.getRequestId");

            //上次建单默认选中订单类型
            this.Q("#trade_type").SetValue(LDB.Cfg.Get("sales_manual_trade_type", (int)TradeType.TRADE));
            // The checkbox and the isAutoFill flag both come from the locally stored choice that
            // changeAutoFill saves.
            this.Q("#auto_finish_customer_info").SetValue(LDB.Cfg.Get("auto_finish_customer_info", false));
            isAutoFill = LDB.Cfg.Get("auto_finish_customer_info", false);

            // Last delivery term saved locally after a clean successful save; 0 is used when none
            // was stored. The COD lock above has already run, so this value can still replace the
            // forced paid term in the selector.
            int defaultDt = LDB.Cfg.Get("delivery_term", 0);
            this.Q("#delivery_term").SetValue(defaultDt);

            // Without args the window starts blank; OnShopChange loads the warehouses allowed for
            // the default shop.
            if (args == null)
            {
                OnShopChange();
                return;
            }
            // A supplement arrives with an aftersale number and platform instead of a trade id,
            // and the server resolves it. A 0 result alerts and closes the dialog with code 1;
            // otherwise the resolved id continues through the normal TradeId path.
            if (args.supplement)
            {
                int tradeId = (int)DB.Call("sales.TradeQuery.getBySupplementNo", args.AftersaleNo, args.PlatformId);
                if (tradeId == 0)
                {
                    this.Alert("找不到对应系统订单");
                    this.EndDialog(1);
                    return;
                }
                else
                {
                    args.TradeId = tradeId;
                }
            }

            // Copy, reissue or supplement: the source trade row is loaded, adjusted in memory and
            // bound into #trade_info. The goods are then loaded and recalculated.
            if (args.TradeId > 0)
            {
                this.Q("#div_pre").SetAttr("choice");
                int tradeId = args.TradeId;
                //创建页重置
                Row trade = DB.Row("sales.TradeQuery.get", tradeId);
                // A trade deleted after the caller opened this window ends the dialog with code 7.
                if (trade == null)
                {
                    this.Alert("订单已不存在");
                    this.EndDialog(7);
                    return;
                }

                oaidMd5 = trade["oaid_md5"].ToString();                

                // Both values must be captured here. The shop id feeds the shop-change
                // confirmation in OnSave and the second-encrypt check, and the platform id feeds
                // the limited-decode and forbid-edit checks.
                shopPlatformId = trade["shop_platform_id"].ToInteger();
                originalShopId = trade["shop_id"].ToInteger();
                customerId = (int)trade["customer_id"];
                // Trade and pay times are reset to the current session time, so the new order is
                // not dated like its source.
                trade["trade_time"] = Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
                
                trade["pay_time"] = Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
                this.srcType = args.Type;
                // A reissue clears the paid amount and the postage, and shows the preorder=2 save
                // button that runs a check after creation. A tid passed in args replaces the
                // source tid.
                if (this.srcType == (int)TradeFromType.ReissueOrder)
                {
                    this.Q(".btn_save_handle[preorder=2]").RemoveAttr("view");
                    trade["direct_paid"] = (decimal)0;
                    trade["post_amount"] = (decimal)0;
                    if (args.Tid != null)
                    {
                        //补发单
                        string tid = args.Tid;
                        trade["tid"] = tid;
                    }                    
                }
                else if (this.srcType == (int)TradeFromType.CopyOrder)
                {
                    trade["tid"] = args.Tid;
                    
                }
                // An aftersale number, when present, becomes the tid for every source type. It
                // overrides the copy or reissue tid set above.
                if(args.AftersaleNo != null)
                    {
                        trade["tid"] = args.AftersaleNo;                   
                    }
                

                //创建页重置默认账户Id
                int accountId = tradeInfoElement.Field("account_id").IntegerValue;
                trade["account_id"] = accountId;
                //复制带出订单
                if (((this.srcType == (int)TradeFromType.ReissueOrder && (notLoadRemark & 1) != 0)
                    || (this.srcType == (int)TradeFromType.CopyOrder && (notLoadRemark & 2) != 0))
                    && shopPlatformId != FxUtils.platformId)
                {
                    trade["buyer_message"] = string.Empty;
                }
                else
                {
                    trade["remark"] = trade["cs_remark"];
                    trade["print_remark"] = trade["print_remark"];
                }
                // For a supplement the tid is locked. Unless the platform is PlatformSoftWare,
                // receiver data and the hash are taken from the aftersale record and the source is
                // tagged "raw_supplement", which has no plaintext query in OnShowReceiverInfo.
                if (args.supplement)
                {
                    this.Q("edit[field=tid]").SetState(ElementState.STATE_DISABLED);
                    if (args.PlatformId != (int)TradeShopPlatform.PlatformSoftWare)
                    {
                        Row supplementOrder = DB.Row("sales.TradeQuery.queryByAftersaleId", args.AftersaleNo, args.PlatformId);
                        trade["buyer_nick"] = supplementOrder["buyer_nick"];
                        trade["receiver_province"] = supplementOrder["receiver_province"];
                        trade["receiver_city"] = supplementOrder["receiver_city"];
                        trade["receiver_district"] = supplementOrder["receiver_district"];
                        trade["receiver_name"] = supplementOrder["receiver_name"];                        
                        trade["receiver_mobile"] = supplementOrder["receiver_mobile"];
                        trade["receiver_telno"] = supplementOrder["receiver_telno"];
                        trade["receiver_address"] = supplementOrder["receiver_address"];
                        oaidMd5 = supplementOrder["oaid_md5"].ToString();
                        trade["oaid_md5"] = oaidMd5;
                        customerInfoFrom = "raw_supplement";
                    }
                    else
                    {
                        customerInfoFrom = "trade";
                    }
                }
                else
                {
                    customerInfoFrom = "trade";
                }
                // The input filters on mobile, telephone and tid are removed during Bind and put
                // back afterwards, so Bind can write the source values whatever characters they
                // contain.
                this.tradeInfoElement.Field("receiver_mobile").RemoveAttr("filter");
                this.tradeInfoElement.Field("receiver_telno").RemoveAttr("filter");
                this.tradeInfoElement.Field("tid").RemoveAttr("filter");
                tradeInfoElement.Bind(trade);
                this.tradeInfoElement.Field("tid").SetAttr("filter", "-_,*0~9 A~Z a~z");
                this.tradeInfoElement.Field("receiver_mobile").SetAttr("filter", "*0~9-[]");
                this.tradeInfoElement.Field("receiver_telno").SetAttr("filter", "*0~9-+");
                // Keeps the bound nickname as element data on #trade_info as well as in the field.
                // FillCustomerInfo updates the same data.
                this.tradeInfoElement.SetData("buyer_nick", trade["buyer_nick"]);
                // A disabled customer on the source trade turns the nickname red and shows
                // #disable_warning.
                this.EnableWarningByCustomerState(trade["is_disabled"].ToInteger());
                // When the district id equals the city id, the district caption shows the city
                // caption and value and is marked checked, so the district selector does not
                // appear empty.
                bool isSameCity = trade["receiver_city"].ToInteger() == trade["receiver_district"].ToInteger();
                if (isSameCity)
                {
                    this.Q("[field='receiver_district'] >caption").SetText(this.Q("[field='receiver_city'] >caption").GetValue().ToString());
                    this.Q("[field='receiver_district'] >caption").SetAttr("value", this.Q("[field='receiver_city'] >caption").Attr("value")).SetState(ElementState.STATE_CHECKED);
                }
                // For copy and reissue, the warehouse list is built from the shop's warehouse
                // strategy. When the source warehouse is not among them, it is appended from its
                // own record so the source value can still be selected. Without a strategy, every
                // warehouse is listed.
                if (this.srcType == (int)TradeFromType.CopyOrder || this.srcType == (int)TradeFromType.ReissueOrder)
                {
                    RowSet ShopWarehouse = DB.Rows("setting.strategy.ShopWarehouse.get", trade["shop_id"]);
                    if (ShopWarehouse != null && ShopWarehouse.Count > 0)
                    {
                        int warehouse_id = trade["warehouse_id"].ToInteger();
                        bool findWarehouse = false;
                        Element target = this.Q("#warehouse_id > popup > optgroup");
                        foreach (Row row in ShopWarehouse)
                        {
                            object id = row["warehouse_id"];
                            if (id.Equals(warehouse_id))
                            {
                                findWarehouse = true;
                            }
                            target.Append(new Element("option", row["name"])
                                .SetAttr("value", id));
                        }
                        if (!findWarehouse)
                        {
                            //如果复制、补发带出的仓库不在当前店铺仓库授权里，仍加进去显示
                            IDictionary wareInfo = (IDictionary)DB.Call("setting.Warehouse.getWarehouseById", warehouse_id);
                            if (wareInfo != null)
                            {
                                target.Append(new Element("option", wareInfo["name"])
                                .SetAttr("value", wareInfo["warehouse_id"]));
                            }
                        }
                    }
                    else
                    {
                        this.Q("#warehouse_id").DbBindSelect("setting.Warehouse.list");
                    }
                }
                else
                {
                    // Other source types, such as a supplement, load the warehouse list through
                    // the normal shop-change path.
                    this.OnShopChange();
                }
                // The source warehouse is selected only after the list is filled, because
                // selecting a value missing from the list would have no option to match.
                this.tradeInfoElement.Field("warehouse_id").SetValue(trade["warehouse_id"]);

                // Supplement goods come from the aftersale lines, looked up by aftersale number
                // and platform. Other sources copy the order lines of the source trade. Both pass
                // the warehouse so orderable stock is filled in.
                if (args.supplement)
                {
                    this.goodsList.DbBind("sales.TradeManual.getTradeOrdersByOid", args.AftersaleNo, args.PlatformId, trade["warehouse_id"]);
                }
                else
                {
                    this.goodsList.DbBind("sales.TradeManual.getTradeOrders", tradeId, trade["warehouse_id"]);
                }
                // Any masked value bound from the source is marked fuzzy and made read-only, and
                // its plaintext icon is enabled.
                UpdateReceiverInfoFuzzy();

                // Fixes each loaded row. Gift rows get 0 in their discount and share fields and
                // those cells are locked. Rows without a base unit cannot switch to an auxiliary
                // unit. num2 is set to num / unit_ratio, for example 24 / 12 = 2. On a reissue the
                // discount is set to 0 and RefreshRow recomputes share_price 0 and share_amount 0.
                this.goodsList.Rows().ForEach(element =>
                {
                    int isGift = element.GetData("gift_type", 0).ToInteger();
                    if (isGift != 0)
                    {
                        element.Field("discount_ratio").SetValue(0).SetState(ElementState.STATE_DISABLED);
                        element.Field("share_price").SetValue(0).SetState(ElementState.STATE_DISABLED);
                        element.Field("share_amount").SetValue(0).SetState(ElementState.STATE_DISABLED);
                    }
                    int baseUnitId = element.GetData("base_unit_id", 0);
                    if (baseUnitId == 0) //没有对应辅助单位,则不允许切换
                    {
                        element.Field("aux_unit_id").SetState(ElementState.STATE_DISABLED);
                    }
                    decimal unitRatio = element.Field("unit_ratio").DecimalValue;
                    decimal goodsNum = element.Field("num").DecimalValue;
                    element.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(goodsNum / unitRatio));
                    if (srcType == (int)TradeFromType.ReissueOrder)
                    {
                        element.Field("discount_ratio").SetValue(0);
                        this.RefreshRow(element, "discount_ratio");
                    }
                });
                // Rebuilds goods_amount, discount and receivable from the rows before the copy
                // discount is compared against them.
                this.RefreshTotalAmount();

                // A copy spreads the source's whole-order discount over its rows so that the row
                // shares match the copied receivable.
                if (this.srcType == (int)TradeFromType.CopyOrder)
                {
                    this.OnCopyTradeShareDiscount();
                }
                this.Q("#salesman_id").SetValue(Session.UID());
                //禁止修改客户信息
                if (forbidUpdateTidPlatforms.Contains(shopPlatformId))
                {
                    limitModify = true;
                    this.Q("#shop_id").SetState(ElementState.STATE_DISABLED);
                    this.Q("#btn_select_customer").SetState(ElementState.STATE_DISABLED);
                    this.Q("edit[field=tid]").SetState(ElementState.STATE_DISABLED);
                    this.Q("#btn_map_customer").SetState(ElementState.STATE_DISABLED);
                }
            }
            else if (args.CustomerId > 0)
            {
                //新建页重置店铺  起初默认值设为第一个，客户带出时不符应清空
                this.OnShopChange();
                // OnShopChange has already reset the warehouse list for the default shop. The
                // customer's linked shop, when the server returns one, replaces that shop.
                customerId = args.CustomerId;
                this.Q("#customer_info").DbBind("crm.Customer.get", customerId);

                this.Q("#div_pre").SetAttr("choice");
                //带入订单客户关联的店铺
                int shopId = (int)DB.Call("sales.TradeManual.getShopByCustomer", customerId);
                if (shopId > 0)
                {
                    this.Field("shop_id").SetValue(shopId);
                }
                // A telephone number passed by the caller pre-fills the mobile field.
                if (!String.IsNullOrEmpty(args.CustomerTelno))
                {
                    this.Q("edit[field='mobile']").SetValue(args.CustomerTelno);
                }
            }
            // If the loaded or default invoice type is anything but none, the title and content
            // fields become editable, matching what OnInvoiceTypeChange does on a later change.
            if (this.Q("[field=invoice_type]").GetValue().ToInteger() != (int)TradeInvoiceType.INVOICE_TYPE_NONE)
            {
                this.tradeInfoElement.Field("invoice_title").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY);
                this.tradeInfoElement.Field("invoice_content").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY);
            }
            this.Maximize();
        }

        /// <summary>
        /// Closes the error list window this window opened, so it does not outlive its owner.
        /// </summary>
        protected override void OnUnload()
        {
            if (this.errorWin != null)
            {
                this.errorWin.EndDialog(IDOK);
                this.errorWin = null;
            }
        }

        /// <summary>
        /// Binds each detail dictionary into the copy template row and appends a clone to the goods
        /// list, copying ids, units and the price set onto the clone as attributes. With integer
        /// checking, num is cut at the decimal point rather than rounded, so "2.9" becomes "2".
        /// </summary>
        private void loadDetail(Object tmpGoodsList)
        {
            foreach (IDictionary<string, object> tempGoods in (IList<Row>)tmpGoodsList)
            {
                Element target = this.Q("#spec_select_copy > tr");
                if (gblIntCheck)
                {
                    //处理带出货品数量为小数的情况:此处"num";"1."必须用双引号,表示字符串;
                    string numText = tempGoods["num"].ToString();
                    int index = numText.IndexOf('.');
                    if (index != -1)
                    {
                        tempGoods["num"] = numText.Substring(0, index);
                    }
                }
                target.Bind(tempGoods);
                target.Clone().AppendTo(goodsList)
                        .SetAttr("is_suite", tempGoods["is_suite"].ToInteger())
                        .SetAttr("spec_id", tempGoods["spec_id"].ToInteger())
                        .SetAttr("base_unit_id", tempGoods["base_unit_id"].ToInteger())
                        .SetAttr("aux_unit_id", tempGoods["aux_unit_id"].ToInteger())
                        .SetAttr("retail_price", tempGoods["retail_price"].ToDecimal(0))
                        .SetAttr("wholesale_price", tempGoods["wholesale_price"].ToDecimal(0))
                        .SetAttr("member_price", tempGoods["member_price"].ToDecimal(0))
                        .SetAttr("market_price", tempGoods["market_price"].ToDecimal(0))
                        .SetAttr("lowest_price", tempGoods["lowest_price"].ToDecimal(0))
                        .SetAttr("gift_type", tempGoods["gift_type"].ToInteger());
            }
        }

        //打印
        [Click("#btn_print_bill")]
        private void OnClickPrintBill()
        {
            // Only an order created in this window can be printed; lastTradeId stays at 0 until
            // the first successful save.
            if (lastTradeId <= 0)
            {
                this.Alert("无订单可打印");
                return;
            }
            Print(lastTradeId);
        }

        /// <summary>
        /// Prints a single ticket with the "cashsales" template; the data callback fetches print
        /// rows for the given ids. The print log is written only when PrintHelper.Print reports
        /// success.
        /// </summary>
        private void Print(int tradeId)
        {
            List<int> tradeIds = new List<int>();
            tradeIds.Add(tradeId);
            Func<PrintTemplate, List<int>, object, IList> getDataHandler =
                (PrintTemplate template, List<int> orderIds, object ext) =>
                {
                    return (IList)DB.Call("sales.TradeQuery.getPrintData", orderIds);
                };
            bool ret = PrintHelper.Print(this, "小票", "cashsales", tradeIds, getDataHandler, false, null, 1);
            if (ret)
            {
                DB.Exec("sales.TradeQuery.printTicketLog", tradeIds);
            }
        }

        //数据准备
        [SelectChanged("#shop_id")]
        private void OnShopChange()
        {
            // Batches belong to the previous warehouse, so they are cleared first. Shop 0 leaves
            // the warehouse list untouched. Otherwise the list is reloaded from the shop's
            // warehouse strategy, and the warehouse last used for that shop (saved by
            // OnWarehouseChange) is selected; 0 is used when none was stored.
            this.clearBatch();
            int shopId = this.Field("shop_id").IntegerValue;
            if (shopId == 0)
            {
                return;
            }
            this.Q("#warehouse_id").DbBindSelect("setting.strategy.ShopWarehouse.get", shopId);
            this.tradeInfoElement.Field("warehouse_id").SetValue(LDB.Cfg.Get("sales_manual_shop_warehouse_" + shopId, 0));
        }

        /// <summary>
        /// Fills a row's auxiliary unit dropdown lazily, on focus or popup, using the row's
        /// base_unit_id, so units are not loaded for rows nobody edits.
        /// </summary>
        [GotFocus("#goods_list [delay_fill]")]
        [Htmlayout.UpdatePopupUI("#goods_list [delay_fill]")]
        private void OnLoadAuxUnit(Element e)
        {
            int baseUnitId = e.SelectParent("tr", 0).GetData("base_unit_id", 0);
            e.FillDelay(baseUnitId);
        }

        /// <summary>
        /// "No auxiliary unit" (id 0) means ratio 1; otherwise the ratio is the unit's base_ratio.
        /// num2 becomes num / ratio and price2 becomes price * ratio. Example: num 24, price 2.5,
        /// ratio 12 gives num2 2 and price2 30.
        /// </summary>
        [SelectChanged("[field=aux_unit_id]")]
        private void OnUnitSelectChanged(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            int auxUnitId = e.IntegerValue;
            Element unitRatio = tr.Field("unit_ratio");
            decimal unitRatioValue;
            if (auxUnitId == 0)
            {
                unitRatio.SetValue(1);
                unitRatioValue = 1;
            }
            else
            {
                Row auxUnit = DB.Row("setting.MeasureUnit.getAux", auxUnitId);
                unitRatioValue = (decimal)auxUnit["base_ratio"];
                unitRatio.SetValue(unitRatioValue);
            }
            Element num2 = tr.Field("num2");
            num2.SetValue(ModelUtils.ToGoodsTrimNum(tr.Field("num").DecimalValue / unitRatioValue));

            //辅助单位 = 基础单位 * 单位换算比率; 
            string auxPrice = ModelUtils.ToAmount(tr.Field("price").DecimalValue * unitRatioValue);
            Element price2 = tr.Field("price2");
            // Some rows have no price2 cell; the quantity has already been updated, so only the
            // price step is skipped.
            if (price2 == null)
            {
                return;
            }
            price2.SetValue(auxPrice);
        }

        /// <summary>
        /// Converts an auxiliary-unit quantity back to base units, num = num2 * unit_ratio,
        /// treating a ratio of 0 as 1. share_amount is then share_price * num; for example num2 3,
        /// ratio 6 and share_price 4 give num 18 and amount 72. Nothing changes while num2,
        /// discount or share price is invalid.
        /// </summary>
        [EditValueChanged("[field='num2']")]
        private void OnEditAuxNumChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            if (tr.Exists("td[field='num2'][invalid],td[field=discount_ratio][invalid],td[field=share_price][invalid]"))
            {
                return;
            }
            decimal unitRatioValue = tr.Field("unit_ratio").DecimalValue;
            if (unitRatioValue == 0)
            {
                unitRatioValue = 1;
            }
            decimal num2Value = tr.Field("num2").DecimalValue;
            decimal numValue = num2Value * unitRatioValue;
            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(numValue));

            decimal realPrice = tr.Field("share_price").DecimalValue;
            decimal amount = realPrice * numValue;
            tr.Field("share_amount").SetValue(ModelUtils.ToAmount(amount));
            this.RefreshTotalAmount();
        }
        //自动补全默认订单信息
        [ButtonStateChanged("#auto_finish_customer_info")]
        private void changeAutoFill()
        {
            // Saves the checkbox state locally and clears beforeState, so the re-run lookup cannot
            // wipe a customer picked earlier. It also hides the disabled-customer warning and
            // re-runs the nickname lookup at once with the new setting.
            isAutoFill = Q("#auto_finish_customer_info").BoolValue;

            //是否自动补全订单状态缓存
            LDB.Cfg["auto_finish_customer_info"] = isAutoFill;
            beforeState = false;

            //隐藏停用客户警示
            EnableWarningByCustomerState(0);
            OnNicknameLostfocus(this.Q("[field=buyer_nick]"));
        }

        /// <summary>
        /// Clears the receiver data but keeps the typed nickname. Regions are set to "无", which the
        /// save checks treat as no selection. The platform id and hash tied to the old data are
        /// dropped, the mobile and telephone fields are unmasked and made editable, and the
        /// customer is unbound.
        /// </summary>
        private void resetCustomerInfoNoBuyerNick()
        {
            Dictionary<string, object> bindData = new Dictionary<string, object>();
            bindData.Add("buyer_nick", this.Q("[field = 'buyer_nick']").StringValue);
            bindData.Add("receiver_name", string.Empty);
            bindData.Add("receiver_province", "无");
            bindData.Add("receiver_city", "无");
            bindData.Add("receiver_district", "无");
            bindData.Add("receiver_address", string.Empty);
            bindData.Add("receiver_zip", string.Empty);
            this.oaidMd5 = string.Empty;
            this.shopPlatformId = 0;
            Q("#receiver_mobile").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).SetValue(
                string.Empty).RemoveAttr("fuzzy");
            Q("#receiver_telno").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).SetValue(
                string.Empty).RemoveAttr("fuzzy");
            this.Q("#customer_info").Bind(bindData);
            this.customerId = 0;
        }

        [LostFocus("[field=buyer_nick]")]
        private void OnNicknameLostfocus(Element e)
        {
            // Skipped with auto-fill off or on locked platforms. A blank nickname clears the
            // receiver data. A matching customer fills it and sets beforeState. An unknown
            // nickname clears it only when a matched customer had filled it before, so hand-typed
            // receiver data survives.
            if (!this.isAutoFill || limitModify)
            {
                return;
            }
            object bNick = e.Value;
            if (bNick == null)
            {
                return;
            }
            else if (bNick.ToString().Trim().Length == 0)
            {
                this.resetCustomerInfoNoBuyerNick();
                this.beforeState = false;
                return;
            }

            Row customerInfo = DB.Row("crm.Customer.getByNickName", bNick);
            Dictionary<string, object> bindData = new Dictionary<string, object>();
            if (customerInfo != null)
            {

                // The filters are lifted during Bind so masked customer values can be written,
                // then restored after the fuzzy marking.
                this.Q("#receiver_mobile").RemoveAttr("filter");
                this.Q("#receiver_telno").RemoveAttr("filter");
                bindData.Add("buyer_nick", customerInfo["nickname"]);
                bindData.Add("receiver_name", customerInfo["name"]);
                bindData.Add("receiver_mobile", customerInfo["mobile"]);
                bindData.Add("receiver_telno", customerInfo["telno"]);
                bindData.Add("receiver_province", customerInfo["province"]);
                bindData.Add("receiver_city", customerInfo["city"]);
                bindData.Add("receiver_district", customerInfo["district"]);
                bindData.Add("receiver_address", customerInfo["address"]);
                bindData.Add("receiver_zip", customerInfo["zip"]);
                this.EnableWarningByCustomerState(customerInfo["is_disabled"].ToInteger());
                this.Q("#customer_info").Bind(bindData);
                this.customerId = (int)customerInfo["customer_id"];
                this.customerInfoFrom = "customer";
                this.oaidMd5 = string.Empty;
                this.shopPlatformId = 0;
                this.beforeState = true;
                UpdateReceiverInfoFuzzy();
                this.Q("#receiver_mobile").SetAttr("filter", "*0~9-[]");
                this.Q("#receiver_telno").SetAttr("filter", "*0~9-+");
            }
            else
            {
                if (this.beforeState)
                {
                    this.resetCustomerInfoNoBuyerNick();
                    this.beforeState = false;
                }
            }
        }

        /// <summary>
        /// A chosen address is read through getAddressAdapter and tagged "address"; otherwise the
        /// customer record is read and tagged "customer". A customer of type OFF_INFOMATION sets
        /// the price type from its own record before FillCustomerInfo, which then reprices the
        /// rows.
        /// </summary>
        [Click("#btn_select_customer")]
        private void OnSelectCustomer()
        {
            CustomerSelectParams p = new CustomerSelectParams();
            if (this.DoModal<CustomerSelectWindow, CustomerSelectParams>(null, p) == IDOK)
            {
                this.customerId = p.CustomerId;
                IDictionary<string, object> customerInfo;
                if (p.AddressID > 0)
                {
                    this.addressId = p.AddressID;
                    this.customerInfoFrom = "address";
                    customerInfo = (IDictionary<string, object>)DB.Call("crm.Customer.getAddressAdapter", p.AddressID);
                }
                else
                {
                    this.customerInfoFrom = "customer";
                    customerInfo = (IDictionary<string, object>)DB.Call("crm.Customer.get", p.CustomerId);
                }
                if (customerInfo["type"].ToInteger() == (int)CustomerType.OFF_INFOMATION)
                {
                    this.Q("#price_type").SetValue(customerInfo["price_type"]);
                }
                this.oaidMd5 = string.Empty;
                this.shopPlatformId = 0;
                this.FillCustomerInfo(customerInfo);
                this.beforeState = true;
            }
        }

        /// <summary>
        /// Copies the customer record's field names onto the order's names, such as nickname to
        /// buyer_nick and mobile to receiver_mobile, in place in the given dictionary, then binds
        /// it. A logistics id of 0 keeps the current carrier. The salesman changes only when the
        /// key exists, and a null salesman means the current user.
        /// </summary>
        private void FillCustomerInfo(IDictionary<string, object> customerInfo)
        {
            this.Q("#receiver_mobile").RemoveAttr("filter");
            this.Q("#receiver_telno").RemoveAttr("filter");
            //客户表字段名与订单字段不一致,手动转换
            customerInfo["buyer_nick"] = customerInfo["nickname"];
            customerInfo["receiver_name"] = customerInfo["name"];
            customerInfo["receiver_mobile"] = customerInfo["mobile"];
            customerInfo["receiver_telno"] = customerInfo["telno"];
            customerInfo["receiver_province"] = customerInfo["province"];
            customerInfo["receiver_city"] = customerInfo["city"];
            customerInfo["receiver_district"] = customerInfo["district"];
            customerInfo["receiver_address"] = customerInfo["address"];
            customerInfo["receiver_zip"] = customerInfo["zip"];
            this.EnableWarningByCustomerState(customerInfo["is_disabled"].ToInteger());
            if (customerInfo.ContainsKey("logistics_id"))
            {
                int logisticsId = (int)customerInfo["logistics_id"];
                if (logisticsId != 0) //兼容有些客户还没有配置default的选项 
                {
                    this.Q("#trade_info").Field("logistics_id").SetValue(logisticsId);
                }
            }
            if (customerInfo.ContainsKey("salesman_id"))
            {
                if (customerInfo["salesman_id"] == null)
                {
                    this.Q("#salesman_id").SetValue(Session.UID());
                }
                else
                {
                    this.Q("#salesman_id").SetValue(customerInfo["salesman_id"]);
                }
            }
            this.Q("#customer_info").Bind(customerInfo);
            this.tradeInfoElement.SetData("buyer_nick", customerInfo["nickname"]);

            //服务端有脱敏则设置输入框状态 
            UpdateReceiverInfoFuzzy();


            this.Q("#receiver_mobile").SetAttr("filter", "*0~9-[]");
            this.Q("#receiver_telno").SetAttr("filter", "*0~9-+");
            //建单页面保存客户绑定的价格类型
            if (this.Q("#price_type").IntegerValue == (int)TradePriceType.USER_BIND
                || customerInfo["type"].ToInteger() == (int)CustomerType.OFF_INFOMATION)
            {
                OnPriceTypeChange();
            }
        }

        //input控件上注入状态
        private void UpdateReceiverInfoFuzzy()
        {
            // A '*' anywhere in a value marks it as server-masked: the field gets "fuzzy" and
            // becomes read-only. For nickname, name and address, the .show_plain icon with
            // plainType 0, 1 or 2 is also enabled. Mobile and telephone have no such icon and use
            // the field-icon mouse handler instead.
            Element mobile = this.tradeInfoElement.Field("receiver_mobile");
            string mobileStr = mobile.StringValue;
            if (mobileStr.Contains("*"))
            {
                mobile.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY);
            }
            Element telno = this.tradeInfoElement.Field("receiver_telno");
            string telnoStr = telno.StringValue;
            if (telnoStr.Contains("*"))
            {
                telno.SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY);
            }
            Element buyerNick = this.tradeInfoElement.Field("buyer_nick");
            string nickStr = buyerNick.StringValue;
            if (nickStr.Contains("*"))
            {
                buyerNick.SetAttr("fuzzy").SetState(ElementState.STATE_READONLY);
                this.Q(".show_plain[plainType=0]").SetAttr("fuzzy", true);
            }
            Element receiverName = this.tradeInfoElement.Field("receiver_name");
            string nameStr = receiverName.StringValue;
            if (nameStr.Contains("*"))
            {
                receiverName.SetAttr("fuzzy").SetState(ElementState.STATE_READONLY);
                this.Q(".show_plain[plainType=1]").SetAttr("fuzzy", true);
            }
            Element receiverAddress = this.tradeInfoElement.Field("receiver_address");
            string addressStr = receiverAddress.StringValue;
            if (addressStr.Contains("*"))
            {
                receiverAddress.SetAttr("fuzzy").SetState(ElementState.STATE_READONLY);
                this.Q(".show_plain[plainType=2]").SetAttr("fuzzy", true);
            }
        }

        #region 信息明文查看
        /// <summary>
        /// Maps the icon's plainType (0 nickname, 1 name, 2 address) to its field; other values do
        /// nothing. On platforms in limitAllDecodePlatformList with a trade or raw-trade source,
        /// one field is decoded through OnShowOneReceiverInfo. Every other case opens the full
        /// decrypt as if the field icon had been clicked.
        /// </summary>
        [Click(".show_plain")]
        private void OnClickPlain(Element e)
        {
            int plainType = e.AttrInt("plainType");
            string field;
            if (plainType == 0)
            {
                field = "edit[field=buyer_nick]";
            }
            else if (plainType == 1)
            {
                field = "edit[field=receiver_name]";
            }
            else if (plainType == 2)
            {
                field = "edit[field=receiver_address]";
            }
            else
            {
                return;
            }

            //根据配置来判断
            if (ShopPlatformId.limitAllDecodePlatformList.Contains(shopPlatformId)){
                if("trade".Equals(this.customerInfoFrom) ||
                    "rawTrade".Equals(this.customerInfoFrom))
                {
                    //撤销脱敏状态
                    if (!this.OnShowOneReceiverInfo(this.Q(field)))
                    {
                        e.RemoveAttr("fuzzy");
                    }

                    return;
                }
            }

            //调用水印弹窗
            this.OnShowReceiverInfo(this.Q(field), new MouseArguments()
            {
                IsOnIcon = true
            });

        }

        /// <summary>
        /// Runs only for clicks on the field icon. It fetches plaintext for all five receiver
        /// fields at once from the current source and writes them as editable, unmasked values. The
        /// default branch covers "raw_supplement", an empty tag and any unknown tag, and returns
        /// without changes.
        /// </summary>
        [Htmlayout.MouseEvent("[field=receiver_mobile],[field=receiver_telno]", 32771u)]
        private bool OnShowReceiverInfo(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
            {
                return false;
            }

            //根据配置来判断
            if (ShopPlatformId.limitAllDecodePlatformList.Contains(shopPlatformId))
            {
                if ("trade".Equals(this.customerInfoFrom) ||
                    "rawTrade".Equals(this.customerInfoFrom))
                {
                    return this.OnShowOneReceiverInfo(e);
                }
            }

            Row fieldPlain;
            string field = e.Attr("field");
            switch (customerInfoFrom)
            {
                //查询明文
                case "trade":
                case "rawTrade":
                    // A "trade" source uses the window's source trade id; "rawTrade" uses the
                    // trade id found by OnClickMapCustomer.
                    int orderId = customerInfoFrom == "trade" ? args.TradeId : this.customerInfoFromId;
                    // A positive report type means the user must choose a decrypt type and expiry
                    // in DecryptSettingWindow first; cancelling leaves every field masked. With
                    // type 0, both settings are sent as 0.
                    int pwdType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "trade", orderId);                    
                    int decryptType = 0;
                    int expireDate = 0;
                    if (pwdType > 0)
                    {                        
                        DecryptSettingParam decryptSettingP = new DecryptSettingParam();
                        decryptSettingP.ReportType =  pwdType;
                        if (this.DoModal<DecryptSettingWindow, DecryptSettingParam>(null, decryptSettingP) != IDOK)
                        {
                            return false;
                        }
                        decryptType = decryptSettingP.DecryptType;
                        expireDate = decryptSettingP.ExpireDate;
                    }
                    string eventId = CommonUtil.Utils.CallFxgEventId();
                    try
                    {
                        // If the server rejects the decrypt, all five fields are unmasked and made
                        // editable so the user can type the data. The hash is dropped unless the
                        // original shop is a second-encrypt shop, and the server's message is
                        // shown.
                        fieldPlain = DB.Row("sales.TradeQuery.getAllPlainInfo", orderId, field, decryptType, expireDate, eventId);
                    }
                    catch (Exception ex)
                    {
                        //报错文字开放时再启用脱敏
                        this.Q("edit[field=buyer_nick]").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).RemoveAttr("fuzzy");
                        this.Q("edit[field=receiver_name]").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).RemoveAttr("fuzzy");
                        this.Q("edit[field=receiver_address]").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).RemoveAttr("fuzzy");
                        this.Q("#receiver_mobile").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).RemoveAttr("fuzzy");
                        this.Q("#receiver_telno").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).RemoveAttr("fuzzy");

                        this.A(".show_plain").ForEach(o =>
                        {
                            o.RemoveAttr("fuzzy");
                        });
                        //非二次解密
                        if (!PddVirtualUtil.isSecondEncryptShop(originalShopId))
                        {
                            oaidMd5 = string.Empty;
                        }
                        this.Alert(ex.Message);
                        return false;
                    }
                    break;
                // Customer and address records name their columns without the "receiver_" prefix
                // and use "nickname", so the field name is mapped before the lookup; for example,
                // receiver_address becomes address.
                case "customer":
                    //客户表name命名与订单不一致，此处做下转换
                    if (field.Equals("buyer_nick"))
                    {
                        field = "nickname";
                    }
                    else
                    {
                        field = field.Replace("receiver_", string.Empty);
                    }
                    fieldPlain = DB.Row("crm.Customer.getAllUnFuzzyInfo", this.customerId, field);
                    break;
                case "address":
                    //客户表name命名与订单不一致，此处做下转换
                    if (field.Equals("buyer_nick"))
                    {
                        field = "nickname";
                    }
                    else
                    {
                        field = field.Replace("receiver_", string.Empty);
                    }
                    fieldPlain = DB.Row("crm.Customer.getAddressAllUnFuzzyInfo", this.addressId, field);
                    break;
                case "preTrade":
                    fieldPlain = DB.Row("sales.PreTrade.getAllUnFuzzyInfo", this.preTradeId, field);
                    break;
                default:
                    return false;
            }
            // The "changed" attribute is removed so the decrypted values do not count as user
            // edits. The mobile and telephone filters are lifted while setting and then restored.
            this.Q("edit[field=buyer_nick]").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).SetValue(fieldPlain["buyer_nick"]).RemoveAttr("changed").RemoveAttr("fuzzy");
            this.Q("edit[field=receiver_name]").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).SetValue(fieldPlain["receiver_name"]).RemoveAttr("changed").RemoveAttr("fuzzy");
            this.Q("edit[field=receiver_address]").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).SetValue(fieldPlain["receiver_address"]).RemoveAttr("changed").RemoveAttr("fuzzy");
            this.Q("#receiver_mobile").RemoveAttr("filter").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).SetValue(fieldPlain["receiver_mobile"]).RemoveAttr("changed").RemoveAttr("fuzzy").SetAttr("filter", "*0~9-[]");
            this.Q("#receiver_telno").RemoveAttr("filter").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).SetValue(fieldPlain["receiver_telno"]).RemoveAttr("changed").RemoveAttr("fuzzy").SetAttr("filter", "*0~9-+");
            this.A(".show_plain").ForEach(o =>
            {
                o.RemoveAttr("fuzzy");
            });
            //非二次解密
            if (!PddVirtualUtil.isSecondEncryptShop(originalShopId))
            {
                oaidMd5 = string.Empty;
            }
            return false;
        }
        
        //1688明文查看
        private bool OnShowOneReceiverInfo(Element e)
        {
            // Decodes a single field on limit-decode platforms, reading the order id from the
            // "trade" or "rawTrade" source. The only path that returns true is a source that is
            // neither of these, and in that case nothing changes.
            string field = e.Attr("field");
            int orderId = 0;
            if ("trade".Equals(this.customerInfoFrom))
            {
                orderId = args.TradeId;
            }
            else if ("rawTrade".Equals(this.customerInfoFrom))
            {
                orderId = this.customerInfoFromId;
            }
            else
            {
                return true;
            }

            //这里只处理1688和拼多多的明文
            if (("receiver_mobile".Equals(field) || ("receiver_telno".Equals(field))))
            {
                // Mobile and telephone on any platform except PlatformPddLittleSamll open the
                // virtual-number check for receiver_mobile on the source trade, and nothing is
                // decoded here. PlatformPddLittleSamll continues to the normal decrypt below.
                if (shopPlatformId != (int)TradeShopPlatform.PlatformPddLittleSamll)
                {

                    PddViewCheckWindow virtualNumber = new PddViewCheckWindow();
                    virtualNumber.setPddVirtualFields(e, 0, args.TradeId, "receiver_mobile", true);
                    return false;
                }
            }
            // The nickname is only unlocked for editing; no plaintext is fetched for it.
            if ("buyer_nick".Equals(field))
            {
                e.SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).RemoveAttr("changed").RemoveAttr("fuzzy");
                return false;
            }
            //统一调用查看订单不解密的方法（需要脱敏弹窗）
            int pwdType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "trade", orderId);
            int decryptType = 0;
            int expireDate = 0;
            if (pwdType > 0)
            {
                DecryptSettingParam decryptSettingP = new DecryptSettingParam();
                decryptSettingP.ReportType = pwdType;
                if (this.DoModal<DecryptSettingWindow, DecryptSettingParam>(null, decryptSettingP) != IDOK)
                {
                    return false;
                }
                decryptType = decryptSettingP.DecryptType;
                expireDate = decryptSettingP.ExpireDate;
            }
            string eventId = CommonUtil.Utils.CallFxgEventId();

            IDictionary<string, object> tradePlain = (IDictionary<string, object>)DB.Call("sales.TradeQuery.getTradePlain", orderId, field, decryptType, expireDate, eventId);
            string value = string.Empty;            

            //pdd_decode true需要调用方法
            if (!tradePlain["pdd_decode"].ToBool())
            {
                value = tradePlain["pwd"].ToString();
            }
            else
            {
                value = CommonUtil.Utils.CallPddGetPlain(tradePlain["shop_id"].ToString(), tradePlain["tid"].ToString(), tradePlain["pwd"].ToString(), tradePlain["field"].ToString(), tradePlain["account"].ToString(), "0");
            }
            e.SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).SetValue(value).RemoveAttr("changed").RemoveAttr("fuzzy");
            return false;
        }
        #endregion

        /// <summary>
        /// Remembers the warehouse per shop for OnShopChange and clears batches. It then refreshes
        /// orderable stock separately for spec rows (query type 1) and suite rows (type 2). Results
        /// are matched by position, the nth result row to the nth goods row of that kind, and the
        /// loop stops once the results run out.
        /// </summary>
        [SelectChanged("#warehouse_id")]
        private void OnWarehouseChange(Element e)
        {
            int warehouse_id = e.IntegerValue;
            int shop_id = this.tradeInfoElement.Field("shop_id").IntegerValue;
            LDB.Cfg["sales_manual_shop_warehouse_" + shop_id] = warehouse_id;
            this.clearBatch();
            List<int> specIdList = new List<int>();
            this.ForEach(element => specIdList.Add(element.GetData("target_id", 0)), "#goods_list > tr[data-is_suite=0]:not(.header)");
            if (specIdList.Count > 0)
            {
                RowSet rs = DB.Rows("sales.TradeManual.queryOrderableStockAdapter", warehouse_id, 1, specIdList);
                this.goodsList.ForEach(element =>
                {
                    if (!rs.Next())
                    {
                        return true;
                    }
                    Row row = rs.CurrentRow;
                    element.Field("orderable_num").SetValue(ModelUtils.ToGoodsNum(row["orderable_num"]));
                    return false;
                }, "tr[data-is_suite=0]:not(.header)");
            }

            List<int> suiteIdList = new List<int>();
            this.ForEach(element => suiteIdList.Add(element.GetData("target_id", 0)), "#goods_list > tr[data-is_suite=1]:not(.header)");
            if (suiteIdList.Count > 0)
            {
                RowSet rs = DB.Rows("sales.TradeManual.queryOrderableStockAdapter", warehouse_id, 2, suiteIdList);
                this.goodsList.ForEach(element =>
                {
                    if (!rs.Next())
                    {
                        return true;
                    }
                    Row row = rs.CurrentRow;
                    element.Field("orderable_num").SetValue(ModelUtils.ToGoodsNum(row["orderable_num"]));
                    return false;
                }, "tr[data-is_suite=1]:not(.header)");
            }

        }

        //选择货品
        [Click("#btn_add_spec")]
        private void OnClickAddSpec()
        {
            // Adds sold specs through the spec selector; the gift variant shares the same path.
            AddGoodsSpec(false);
        }

        [Click("#btn_add_gift")]
        [Htmlayout.MouseClick("#btn_add_gift_spec")]
        private void OnClickAddGiftSpec()
        {
            AddGoodsSpec(true);
        }

        /// <summary>
        /// Refuses USER_BIND pricing without a customer and a missing warehouse, because the
        /// selector shows stock for that warehouse. The dialog returns SpecIds, Numbers and Details
        /// as parallel lists, and entry i of each describes one pick. Gift picks hide the discount
        /// column.
        /// </summary>
        private void AddGoodsSpec(bool isGift)
        {
            if (this.Q("#price_type").IntegerValue == (int)TradePriceType.USER_BIND && customerId == 0)
            {
                this.Alert("客户不存在，执行价格无法使用上次购买价格");
                return;
            }
            int warehouse_id = this.Q("#warehouse_id").IntegerValue;
            if (warehouse_id == 0)
            {
                this.Alert("仓库不能为空");
                return;
            }
            OmsGoodsSpecSelectParams op = new OmsGoodsSpecSelectParams();
            op.Multiple = true;
            op.WarehouseId = warehouse_id;
            op.WithNumber = true;
            op.IsShowDiscount = !isGift;
            if (this.DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, op) != IDOK)
            {
                return;
            }
            for (int i = 0; i < op.SpecIds.Count; i++)
            {
                AddGoodsSpecToList(op.SpecIds[i], op.Numbers[i], isGift, op.Details[i]);
            }
            this.RefreshTotalAmount();
        }


        /// <summary>
        /// Adds one suite at quantity 1 from a single-select dialog.
        /// </summary>
        [Click("#btn_add_suite")]
        [Htmlayout.MouseClick("#btn_add_suite_single")]
        private void OnClickAddSuite()
        {
            if (this.Q("#price_type").IntegerValue == (int)TradePriceType.USER_BIND && customerId == 0)
            {
                this.Alert("客户不存在，执行价格无法使用上次购买价格");
                return;
            }
            GoodsSuiteSelectParams op = new GoodsSuiteSelectParams();
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, op) != IDOK)
            {
                return;
            }
            AddGoodsSuiteToList(op.SuiteInfo.SuiteId, false);
            this.RefreshTotalAmount();
        }


        /// <summary>
        /// Multi-select suite add; Numbers is parallel to SuiteInfoList and supplies each suite's
        /// quantity.
        /// </summary>
        [MouseClick("#btn_add_suite_multiple")]
        private void OnClickAddSuiteMult()
        {
            if (this.Q("#price_type").IntegerValue == (int)TradePriceType.USER_BIND && customerId == 0)
            {
                this.Alert("客户不存在，执行价格无法使用上次购买价格");
                return;
            }
            GoodsSuiteSelectParams op = new GoodsSuiteSelectParams();
            op.Multiple = true;
            op.ShowSelectedSuite = true;
            op.ShowSuiteDetail = true;
            op.WithNumber = true;
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, op) != IDOK)
            {
                return;
            }
            for (int i = 0; i < op.SuiteInfoList.Count; i++)
            {
                int suiteId = op.SuiteInfoList[i].SuiteId;
                AddGoodsSuiteToList(suiteId, false, op.Numbers[i]);
            }
            this.RefreshTotalAmount();
        }


        /// <summary>
        /// Same as the multi-select suite add, but every chosen suite goes in as a gift row, which
        /// is kept apart from sold rows of the same suite.
        /// </summary>
        [MouseClick("#btn_add_gift_suite")]
        private void OnClickAddGiftSuite()
        {
            if (this.Q("#price_type").IntegerValue == (int)TradePriceType.USER_BIND && customerId == 0)
            {
                this.Alert("客户不存在，执行价格无法使用上次购买价格");
                return;
            }
            GoodsSuiteSelectParams op = new GoodsSuiteSelectParams();
            op.Multiple = true;
            op.ShowSelectedSuite = true;
            op.ShowSuiteDetail = true;
            op.WithNumber = true;
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, op) != IDOK)
            {
                return;
            }
            for (int i = 0; i < op.SuiteInfoList.Count; i++)
            {
                AddGoodsSuiteToList(op.SuiteInfoList[i].SuiteId, true, op.Numbers[i]);
            }
            this.RefreshTotalAmount();
        }

        //删除选择的货品
        [Htmlayout.Click("#btn_del_spec")]
        [DblClickTR("#goods_list")]
        private void OnClickDelSpec()
        {
            // Also runs on a row double-click. Only checked rows are deleted, and totals are
            // rebuilt afterwards.
            if (goodsList.NoneSelectedRow())
            {
                this.Alert("请选择要删除的货品");
                return;
            }
            this.goodsList.A(":root > tr:checked")
                .ForEach(e => e.Destroy());
            this.RefreshTotalAmount();
        }

        //条码解析
        [Htmlayout.Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            // Resolves a scanned code to a spec or a suite. Strong-serial goods are refused,
            // because this field does not take serial numbers. A suite adds one unit. A spec adds
            // the scanned quantity when #fill_number is checked, otherwise 1. The field is then
            // cleared and focused for the next scan.
            const bool showSnUniqueCode = false;
            string uniqueCode = this.Q("#edt_barcode").StringValue.Trim();
            if (uniqueCode == string.Empty)
            {
                return;
            }
            GoodsBriefInfo info = GoodsFacade.GetGoodsBriefInfoByBarcode(this, uniqueCode, false, showSnUniqueCode);
            if (info == null)
            {
                this.Alert("没找到该条码对应的货品");
                return;
            }
            if (info.SnType == GoodsSnType.STRONG)
            {
                Alert("请扫描强序列号");
                return;
            }
            if (info.IsSuite)
            {
                AddGoodsSuiteToList(info.TargetId, false);
            }
            else
            {
                if (this.Q("#fill_number").BoolValue)
                {
                    AddGoodsSpecToList(info.TargetId, info.TargetNum, false, null);
                }
                else
                {
                    AddGoodsSpecToList(info.TargetId, 1, false, null);
                }
            }
            this.RefreshTotalAmount();
            this.Q("#edt_barcode").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
        }

        //  金额相关

        [EditValueChanged("[field=share_price]")]
        private void OnRealPriceChange(Element e)
        {
            // A new share price sets discount_ratio = share / price, left at 1 when either is 0.
            // For example, price 50 and share 40 give 0.8, and with num 3 the amount is 120.
            // Nothing changes while share price, price or quantity is invalid.
            Element tr = e.SelectParent("tr", 0);
            if (tr.Exists("td[field=share_price][invalid],td[field=price][invalid],td[field=num][invalid]"))
            {
                return;
            }
            //实际价格修改则修改实际折扣
            decimal realPrice = e.DecimalValue;
            decimal oldPrice = tr.Field("price").DecimalValue;
            decimal discountRatio = 1;
            if (oldPrice != 0 && realPrice != 0)
            {
                discountRatio = realPrice / oldPrice;
            }
            tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount(discountRatio));

            decimal goodsNum = tr.Field("num").DecimalValue;
            decimal share_amount = goodsNum * realPrice;
            tr.Field("share_amount").SetValue(ModelUtils.ToAmount(share_amount));
            this.RefreshTotalAmount();
        }


        /// <summary>
        /// Updates price2 = price * unit_ratio when the row has that cell. A gift row is forced to
        /// discount 0 and so to share_price 0. A sold row keeps its discount: for example, price
        /// 80, discount 0.9 and num 3 give share_price 72 and amount 216.
        /// </summary>
        [EditValueChanged("[field=price]")]
        private void OnOriginalPrice(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            decimal price = tr.Field("price").DecimalValue;
            decimal goodsNum = tr.Field("num").DecimalValue;
            decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
            tr.Field("price2")?.SetValue(price * unitRatio);
            decimal discount = 0;
            if (tr.GetData("gift_type", 0) != 0)
            {
                if (tr.Exists("td[field=share_price][invalid],td[field=price][invalid],td[field=num][invalid]"))
                {
                    return;
                }
                tr.Field("discount_ratio").SetValue(0);
            }
            else
            {
                discount = tr.Field("discount_ratio").DecimalValue;
            }
            tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount(discount));
            decimal share_price = ModelUtils.ToAmount(price * discount).ToDecimal(0);

            tr.Field("share_price").SetValue(share_price);
            tr.Field("share_amount").SetValue(ModelUtils.ToAmount(goodsNum * share_price));
            this.RefreshTotalAmount();
        }

        /// <summary>
        /// Derives the base price as price2 / unit_ratio, for example 120 / 12 = 10. share_amount =
        /// num2 * price2 * discount, which equals num * price * discount because num2 = num /
        /// unit_ratio. With num2 2 and discount 0.5 the amount is 120. Gift rows get discount 0.
        /// </summary>
        [EditValueChanged("[field=price2]")]
        private void OnOriginalPrice2(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            decimal auxPrice = tr.Field("price2").DecimalValue;
            decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
            decimal price = ModelUtils.ToAmount(auxPrice / unitRatio).ToDecimal(0);
            tr.Field("price").SetValue(price);
            decimal auxNum = tr.Field("num2").DecimalValue;
            decimal discount = 0;
            if (tr.GetData("gift_type", 0) != 0)
            {
                if (tr.Exists("td[field=share_price][invalid],td[field=price][invalid],td[field=num][invalid]"))
                {
                    return;
                }
                tr.Field("discount_ratio").SetValue(0);
            }
            else
            {
                discount = tr.Field("discount_ratio").DecimalValue;
            }
            tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount(discount));

            tr.Field("share_price").SetValue(auxPrice / unitRatio * discount);
            tr.Field("share_amount").SetValue(ModelUtils.ToAmount(auxNum * auxPrice * discount));
            this.RefreshTotalAmount();
        }

        /// <summary>
        /// share_price = discount * price, rounded with ToAmount before the amount is computed. For
        /// example, 0.85 * 40 = 34, and with num 5 the amount is 170.
        /// </summary>
        [EditValueChanged("[field=discount_ratio]")]
        private void OnDiscountRatioChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            if (tr.Exists("td[field=share_price][invalid],td[field=price][invalid],td[field=num][invalid],td[field=discount_ratio][invalid]"))
            {
                return;
            }
            decimal discount_ratio = e.DecimalValue;
            decimal price = tr.Field("price").DecimalValue;
            decimal share_price = ModelUtils.ToAmount(discount_ratio * price).ToDecimal(0);
            tr.Field("share_price").SetValue(share_price);

            decimal goodsNum = tr.Field("num").DecimalValue;
            decimal share_amount = goodsNum * share_price;
            tr.Field("share_amount").SetValue(ModelUtils.ToAmount(share_amount));
            this.RefreshTotalAmount();
        }


        /// <summary>
        /// Colours the row red when the quantity exceeds orderable stock, otherwise black. It
        /// recomputes share_amount = num * share_price and num2 = num / unit_ratio, then the
        /// totals.
        /// </summary>
        [EditValueChanged("[field=num]")]
        private void OnNumChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            if (tr.Exists("td[field=num][invalid],td[field=share_price][invalid],td[field=price][invalid]"))
            {
                return;
            }
            decimal goodsNum = e.DecimalValue;
            decimal orderable_num = tr.Field("orderable_num").DecimalValue;
            if (goodsNum.CompareTo(orderable_num) > 0)
            {
                tr.SetStyleAttr("color", "red");
            }
            else
            {
                tr.SetStyleAttr("color", "black");
            }
            decimal realPrice = tr.Field("share_price").DecimalValue;
            decimal share_amount = goodsNum * realPrice;
            tr.Field("share_amount").SetValue(ModelUtils.ToAmount(share_amount));

            decimal unitRatioValue = tr.Field("unit_ratio").DecimalValue;

            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(goodsNum / unitRatioValue));

            this.RefreshTotalAmount();
        }


        /// <summary>
        /// Works back from an entered amount: share_price = amount / num and discount = share_price
        /// / price, with 0 when the price is 0. For example, amount 90, num 3 and price 40 give 30
        /// and 0.75. A quantity of 0 leaves the row untouched, because no unit price can be
        /// derived.
        /// </summary>
        [EditValueChanged("[field=share_amount]")]
        private void OnShareAmountChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            if (tr.Exists("td[field=num][invalid],td[field=share_price][invalid],td[field=price][invalid],td[field=share_amount][invalid]"))
            {
                return;
            }
            decimal goodsNum = tr.Field("num").Value.ToDecimal(0);
            if (goodsNum == 0)
            {
                return;
            }
            decimal amount = e.DecimalValue;
            decimal real_price = ModelUtils.ToAmount(amount / goodsNum).ToDecimal(0);
            tr.Field("share_price").SetValue(real_price);
            decimal orig_price = tr.Field("price").Value.ToDecimal(0);
            decimal rate = 0;
            if (orig_price != 0)
            {
                rate = real_price / orig_price;
            }
            tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount(rate));
            
            this.RefreshTotalAmount();
        }

        //保存&&新建
        [EditValueChanged("#trade_info [field=post_amount]")]
        private void OnPostChange(Element e)
        {
            // Postage with more decimal places than amountPrecision is rounded and written back.
            // For example, with precision 2, "5.125" has 3 places and is rounded. Then receivable
            // = goods + postage - discount and left_amount = receivable - paid.
            if (e.AttrExists("invalid"))
            {
                return;
            }
            decimal post_amount = e.DecimalValue;
            decimal goods_amount = tradeInfoElement.Field("goods_amount").DecimalValue;
            decimal discount = tradeInfoElement.Field("discount").DecimalValue;
            decimal direct_paid = tradeInfoElement.Field("direct_paid").DecimalValue;

            //拦截不符合金额小数位的数字
            string valueString = post_amount.ToString();
            int index = valueString.IndexOf(".");
            if(index >=0)
            {
                int valueLength = valueString.Length;
                int diff = valueLength - index - 1;
                if (diff > this.amountPrecision)
                {
                    post_amount = ModelUtils.ToAmount(post_amount).ToDecimal(0);

                    tradeInfoElement.Field("post_amount").SetValue(post_amount);
                }
            }
            decimal receivable = ModelUtils.ToAmount(goods_amount + post_amount - discount).ToDecimal(0);
            tradeInfoElement.Field("receivable").SetValue(receivable);
            tradeInfoElement.Field("left_amount").SetValue(ModelUtils.ToAmount(receivable - direct_paid));
        }
        /// <summary>
        /// Recomputes receivable and left amount from a hand-edited order discount. The goods rows
        /// are not changed; OnShareDiscount is what spreads a discount over them.
        /// </summary>
        [EditValueChanged("#trade_info [field=discount]")]
        private void OnDiscountChange(Element e)
        {
            if (e.AttrExists("invalid"))
            {
                return;
            }
            decimal discount = e.DecimalValue;
            decimal goods_amount = tradeInfoElement.Field("goods_amount").DecimalValue;
            decimal post_amount = tradeInfoElement.Field("post_amount").DecimalValue;
            decimal direct_paid = tradeInfoElement.Field("direct_paid").DecimalValue;

            decimal receivable = ModelUtils.ToAmount(goods_amount + post_amount - discount).ToDecimal(0);
            tradeInfoElement.Field("receivable").SetValue(receivable);
            tradeInfoElement.Field("left_amount").SetValue(ModelUtils.ToAmount(receivable - direct_paid));
        }

        /// <summary>
        /// Only the balance changes: left_amount = receivable - paid.
        /// </summary>
        [EditValueChanged("#trade_info [field=direct_paid]")]
        private void OnDirectPaidChange(Element e)
        {
            if (e.AttrExists("invalid"))
            {
                return;
            }
            decimal directPaid = e.DecimalValue;
            decimal receivable = tradeInfoElement.Field("receivable").DecimalValue;

            tradeInfoElement.Field("left_amount").SetValue(ModelUtils.ToAmount(receivable - directPaid));
        }

        /// <summary>
        /// Recomputes a row after one field was set programmatically, by apply-to-all, discount
        /// sharing or the reissue fix-up. Each case updates its dependent fields and then falls
        /// through to share_amount = share_price * num. For example, "price" resets the discount to
        /// 1 and the share to the price. The "share_amount" case returns early so the entered
        /// amount is kept.
        /// </summary>
        private void RefreshRow(Element tr, string changedAttr)
        {
            decimal goodsNum = tr.Field("num").DecimalValue;
            decimal shared_price = tr.Field("share_price").DecimalValue;
            decimal discountRatio = 0;
            decimal origial_price = tr.Field("price").DecimalValue;
            switch (changedAttr)
            {
                case "num":
                    tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(goodsNum / tr.Field("unit_ratio").DecimalValue));
                    break;
                case "num2":
                    tr.Field("num").SetValue(ModelUtils.ToGoodsNum(tr.Field("num2").DecimalValue * tr.Field("unit_ratio").DecimalValue));
                    break;
                case "share_price":
                    discountRatio = (origial_price == 0) ? 0 : shared_price / origial_price;
                    tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount(discountRatio));
                    break;
                case "discount_ratio":
                    discountRatio = tr.Field("discount_ratio").DecimalValue;
                    shared_price = origial_price * discountRatio;
                    tr.Field("share_price").SetValue(ModelUtils.ToAmount(shared_price));
                    break;
                case "price":
                    discountRatio = 1;
                    shared_price = origial_price;
                    tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount(discountRatio));
                    tr.Field("share_price").SetValue(ModelUtils.ToAmount(shared_price));
                    break;
                case "share_amount":
                    decimal share_amount = tr.Field("share_amount").DecimalValue;
                    // The unit price comes from the amount. Returning here skips the common amount
                    // recalculation below, which would otherwise overwrite the amount that was
                    // just entered. With zero quantity a unit price cannot be derived, so the row
                    // is left as is, as OnShareAmountChange leaves it.
                    if (goodsNum == 0)
                    {
                        return;
                    }
                    shared_price = share_amount / tr.Field("num").DecimalValue;
                    tr.Field("share_price").SetValue(ModelUtils.ToAmount(shared_price));
                    tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount((origial_price == 0) ? 0 : shared_price / origial_price));
                    return;
                default:
                    break;
            }
            // Uses the share price as changed by the case above, which is still the cell's value
            // for cases that do not touch it, such as "num".
            decimal share_amount2 = shared_price * tr.Field("num").DecimalValue;
            tr.Field("share_amount").SetValue(ModelUtils.ToAmount(share_amount2));
        }

        /// <summary>
        /// Alerts and stops if any charge or row cell is invalid. goods_amount = Σ price*num and
        /// discount = Σ(price*num - share_amount). receivable = Σ share_amount + postage, since
        /// shares are already net of discount. Example: rows (10, 2, share 16) and (5, 1, share 5)
        /// with postage 6 give goods 25, discount 4 and receivable 27.
        /// </summary>
        private void RefreshTotalAmount()
        {
            if (!this.CheckInput())
            {
                this.Alert("输入无效数据");
                return;
            }
            decimal totalGoodsAmount = 0;
            decimal totalShareAmount = 0;
            decimal totalDiscount = 0;
            decimal goodsCount = 0;
            decimal totalWeight = 0;
            this.goodsList.Rows().ForEach(element =>
            {
                decimal goodsNum = (element.Field("num").DecimalValue);
                decimal price = (element.Field("price").DecimalValue);
                decimal real_price = (element.Field("share_price").DecimalValue);
                // A row with quantity 0 contributes no share amount, whatever its cell shows.
                decimal share_amount = ((goodsNum == 0) ? 0 : element.Field("share_amount").DecimalValue);
                decimal good_discount = (price * goodsNum) - share_amount;
                decimal weight = (element.Field("weight").DecimalValue);

                totalGoodsAmount += (price * goodsNum);
                totalShareAmount += share_amount;
                goodsCount += goodsNum;
                totalDiscount += good_discount;
                totalWeight += weight * goodsNum;
            });
            tradeInfoElement.Field("goods_amount").SetValue(ModelUtils.ToAmount(totalGoodsAmount));
            tradeInfoElement.Field("discount").SetValue(ModelUtils.ToAmount(totalDiscount));
            this.Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
            this.Q("#total_weight").SetValue(ModelUtils.ToAmount(totalWeight));
            decimal post_amount = tradeInfoElement.Field("post_amount").DecimalValue;
            decimal direct_paid = tradeInfoElement.Field("direct_paid").DecimalValue;
            decimal receivable = ModelUtils.ToAmount(totalShareAmount + post_amount).ToDecimal(0);

            tradeInfoElement.Field("receivable").SetValue(receivable);
            tradeInfoElement.Field("left_amount").SetValue(ModelUtils.ToAmount(receivable - direct_paid));
        }

        #region  应用到全部
        /// <summary>
        /// Moves the "appl" marker to the cell that just lost focus, so only one cell at a time is
        /// the apply-to-all source.
        /// </summary>
        [LostFocus("#goods_list .appl")]
        private void OnApplyElementLostFocus(Element e)
        {
            Element lastElement = Element.ElementByUID(this.Hwnd(), lastChangeUid);
            lastElement?.RemoveAttr("appl");
            lastChangeUid = e.UID;
            e.SetAttr("appl");
        }

        /// <summary>
        /// Copies the marked cell's value into the same field of every row and recomputes each row
        /// through RefreshRow. Gift rows skip price, discount, share price and share amount, so
        /// their zero pricing survives.
        /// </summary>
        [Click("#btn_apply_to_all")]
        private void OnClickApplyToAll()
        {
            Element lastElement = Element.ElementByUID(this.Hwnd(), lastChangeUid);
            if (lastElement == null)
            {
                return;
            }
            string changeAttr = lastElement.Attr("field");
            object val = lastElement.Value;
            this.goodsList.Rows().ForEach(element =>
            {
                if (element.GetData("gift_type", 0) != 0)
                {
                    if (changeAttr == "discount_ratio" || changeAttr == "share_price" || changeAttr == "share_amount" || changeAttr == "price")
                    {
                        return;
                    }
                }
                element.Field(changeAttr).SetValue(val);
                this.RefreshRow(element, changeAttr);
            });
            this.RefreshTotalAmount();
        }
        #endregion

        /// <summary>
        /// Treats the amount actually received as the order total: discount = goods + postage -
        /// paid, for example 100 + 10 - 90 = 20. Paid below postage is refused, because it would
        /// need a discount larger than the goods. On success, receivable becomes the paid amount
        /// and the balance 0.
        /// </summary>
        [Click("#btn_share_discount")]
        private void OnShareDiscount()
        {
            decimal goodsAmount = tradeInfoElement.Field("goods_amount").DecimalValue;
            decimal post = tradeInfoElement.Field("post_amount").DecimalValue;
            decimal directPaid = tradeInfoElement.Field("direct_paid").DecimalValue;
            if (directPaid < post)
            {
                this.Alert("本次收款金额不能小于邮费,否则无法分摊");
                return;
            }
            decimal discount = goodsAmount + post - directPaid;
            if (!OnGoodsListShareDiscount(discount, false))
            {
                return;
            }
            tradeInfoElement.Field("discount").SetValue(ModelUtils.ToAmount(discount));
            tradeInfoElement.Field("receivable").SetValue(ModelUtils.ToAmount(directPaid));
            tradeInfoElement.Field("left_amount").SetValue(0);
        }

        /// <summary>
        /// Spreads an order discount over non-gift rows with one ratio, (non-gift total - discount)
        /// / non-gift total; for example, 300 with discount 30 gives 0.9. Rounding leftovers go to
        /// the last row with a nonzero price and quantity. With no non-gift value it returns false,
        /// and auto suppresses the alert.
        /// </summary>
        protected bool OnGoodsListShareDiscount(decimal discount, bool auto)
        {
            decimal giftTotalAmount = 0;//赠品商品合计金额（单价*数量）
            decimal noneGiftTotalAmount = 0;//非赠品商品合计金额（单价*数量）
            this.goodsList.Rows().ForEach(tr =>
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
            if (noneGiftTotalAmount == 0)
            {
                if (!auto)
                {
                    this.Alert("无货品可分摊");
                }
                return false;
            }
            discount -= giftTotalAmount;//实际分摊钱数为输入值-赠品商品总价
            decimal discountRatio = (noneGiftTotalAmount - discount) / noneGiftTotalAmount;
            Element lastRow = null;
            decimal leftDiscount = discount;
            this.goodsList.Rows().ForEach(tr =>
            {
                if (tr.GetData("gift_type", 0) > 0)
                {
                    return;
                }
                if (tr.Field("price").DecimalValue != 0 && tr.Field("num").DecimalValue != 0)
                {
                    lastRow = tr;
                }
                tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount(discountRatio));
                RefreshRow(tr, "discount_ratio");
                decimal share_amount1 = tr.Field("price").DecimalValue * tr.Field("num").DecimalValue - tr.Field("share_amount").DecimalValue;
                leftDiscount -= share_amount1;
            });
            // Example: three rows of 100 each at a rounded ratio can leave a few cents of the
            // discount unshared. Those cents are taken off the last row's amount, and its share
            // price and discount are derived back from it.
            if (leftDiscount != 0)
            {
                Element ele = lastRow.Field("share_amount");
                ele.SetValue(ModelUtils.ToAmount(ele.DecimalValue - leftDiscount));
                this.RefreshRow(lastRow, "share_amount");
            }
            return true;
            
        }

        //填充表格


        private void AddGoodsSpecToList(int specId, decimal incNum, bool isGift, Dictionary<string, object> detail, decimal price = 0, string remark = "", decimal? addPrice = null)
        {

            // Merges into an existing row of the same spec and kind (gift_type 2 for gifts, 0
            // otherwise), or clones the template row and binds the spec from the server. price
            // overrides the share price, addPrice overrides the original price, and remark fills
            // the row remark.
            Element existedTr = goodsList.Q(String.Format(":root > tr[data-target_id={0}][data-is_suite=0][data-gift_type={1}]", specId, isGift ? 2 : 0));
            if (existedTr != null)
            {
                if (existedTr.Exists("td[field=share_price][invalid]"))
                {
                    return;
                }
                string specNo = existedTr.Field("spec_no").StringValue;
                string goodsName = existedTr.Field("goods_name").StringValue;
                string specName = existedTr.Field("spec_name").StringValue;
                string specCode = existedTr.Field("spec_code").StringValue;
                // The duplicate warning is asked only when #product_warn is checked; otherwise the
                // quantity is added without asking.
                if (this.Q("#product_warn").BoolValue
                    && !this.Confirm(String.Format(
                    "该货品已被添加过，选择【是】叠加货品数量，选择【否】取消添加！\r\n货品名称[{0}],商家编码[{1}]\r\n规格名称[{2}],规格码[{3}]",
                    goodsName, specNo, specName, specCode)))
                {
                    return;
                }
                Element numEl = existedTr.Field("num");
                decimal existedPrice = existedTr.Field("price").DecimalValue;//货品原价
                decimal old_num = numEl.DecimalValue;
                // With an override price, the row price becomes the weighted average. For example,
                // 3 at 10 plus 2 at 15 gives (30 + 30) / 5 = 12. Without one, the row is repriced
                // by the current price type.
                if (addPrice != null)
                {
                    decimal amount = addPrice.ToDecimal(0) * incNum + existedPrice * old_num;
                    existedPrice = amount / (old_num + incNum);
                    //新的价格
                    existedTr.Field("price").SetValue(existedPrice);
                    if (isGift)
                    {

                    }
                    else
                    {
                        existedTr.Field("share_price").SetValue(existedPrice);
                        existedTr.Field("share_amount").SetValue(addPrice.ToDecimal(0) * old_num);
                    }

                }
                else
                {
                    OnPriceTypeRefreshPrice(existedTr);
                }
                // The merged quantity is compared with orderable stock, and the amount and num2
                // are rebuilt from it.
                old_num += incNum;
                numEl.SetValue(ModelUtils.ToGoodsNum(old_num));
                decimal orderable_num = existedTr.Field("orderable_num").DecimalValue;
                if (old_num.CompareTo(orderable_num) > 0)
                {
                    existedTr.SetStyleAttr("color", "red");
                }
                decimal realPrice = existedTr.Field("share_price").DecimalValue;//货品折扣价   
                decimal share_amount = old_num * realPrice;
                existedTr.Field("share_amount").SetValue(ModelUtils.ToAmount(share_amount));
                decimal unit_ratio = existedTr.Field("unit_ratio").DecimalValue;
                existedTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(old_num / unit_ratio));
                return;
            }
            int warehouse_id = this.Field("warehouse_id").IntegerValue;
            Element tr = this.Q("#spec_select_temp > tr").Clone().AppendTo(goodsList);

            // Binds the new row with the spec data, gift flag and warehouse so its prices, units
            // and orderable stock come from the server.
            tr.Bind("sales.TradeManual.getGoodsSpecAdapter", specId, isGift, warehouse_id);
            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(incNum));
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(incNum / tr.Field("unit_ratio").DecimalValue));
            decimal i_orderable_num = tr.Field("orderable_num").DecimalValue;
            if (incNum.CompareTo(i_orderable_num) > 0)
            {
                tr.SetStyleAttr("color", "red");
            }
            if (addPrice != null)
            {
                tr.Field("price").SetValue(addPrice);
                if (isGift)
                {

                }
                else
                {
                    tr.Field("share_price").SetValue(addPrice);
                    tr.Field("share_amount").SetValue(addPrice.ToDecimal(0) * incNum);
                }
            }
            else
            {
                OnPriceTypeRefreshPrice(tr);
            }
            // An explicit share price, or any nonzero price type, sets the share price, and the
            // discount is derived as share / original. It stays 1 when either is 0. Otherwise the
            // row is repriced by OnPriceTypeRefreshPrice.
            if ((price != 0 || lastPriceType != 0) && !isGift)
            {
                if (price != 0)
                {
                    tr.Field("share_price").SetValue(ModelUtils.ToAmount(price));
                }
                else
                {
                    tr.Field("share_price").SetValue(ModelUtils.ToAmount(this.getSharePrice(tr)));
                }
                decimal nowOriPrice;
                if (addPrice == null)
                {
                    nowOriPrice = tr.Field("price").DecimalValue;
                }
                else
                {
                    nowOriPrice = addPrice.ToDecimal(0);
                }
                decimal discount = 1;
                decimal nowRealPrice = tr.Field("share_price").DecimalValue;
                if (nowOriPrice != 0 && nowRealPrice != 0)
                {
                    discount = tr.Field("share_price").DecimalValue / nowOriPrice;
                }
                tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount(discount));
            }
            else
            {
                OnPriceTypeRefreshPrice(tr);
            }
            // Selector details override share price and discount. Their manual_change flag keeps
            // OnPriceTypeRefreshPrice from replacing that share price while it recomputes discount
            // and amount.
            if (detail != null && !isGift)
            {
                tr.Field("share_price").SetValue(detail.GetValue("share_price", 0));
                tr.Field("discount_ratio").SetValue(detail.GetValue("discount_ratio", 0));
                tr.SetData("manual_change", detail.GetValue("manual_change", false));
                OnPriceTypeRefreshPrice(tr);
            }
            if (!string.IsNullOrEmpty(remark))
            {
                tr.Field("remark").SetValue(remark);
            }
            // The final amount always comes from the quantity added and the share price that is
            // left after the steps above.
            tr.Field("share_amount").SetValue(ModelUtils.ToAmount(incNum * tr.Field("share_price").DecimalValue));
            int baseUnitId = tr.GetData("base_unit_id", 0);
            if (baseUnitId == 0) //没有对应辅助单位,则不允许切换
            {
                tr.Field("aux_unit_id").SetState(ElementState.STATE_DISABLED);
            }
        }

        /// <summary>
        /// Same flow as AddGoodsSpecToList, for suites. A duplicate always asks for confirmation,
        /// whatever #product_warn says. A new row keeps its bound quantity unless incNum differs
        /// from 1. The amount is recomputed only for a changed quantity or a sold row with a
        /// share-price override.
        /// </summary>
        private void AddGoodsSuiteToList(int suiteId, bool isGift, decimal incNum = 1, decimal addSharePrice = 0, string remark = "", decimal? addPrice = null)
        {
            Element existedTr = goodsList.Q(String.Format(":root > tr[data-target_id={0}][data-is_suite=1][data-gift_type={1}]", suiteId, isGift ? 2 : 0));
            if (existedTr != null)
            {
                if (existedTr.Exists("td[field=share_price][invalid]"))
                {
                    return;
                }
                string specNo = existedTr.Field("spec_no").StringValue;
                string goodsName = existedTr.Field("goods_name").StringValue;
                string specName = existedTr.Field("spec_name").StringValue;
                string specCode = existedTr.Field("spec_code").StringValue;
                if (!this.Confirm(String.Format(
                    "该组合装已被添加过，选择【是】叠加货品数量，选择【否】取消添加！\r\n货品名称[{0}],商家编码[{1}]\r\n规格名称[{2}],规格码[{3}]",
                    goodsName, specNo, specName, specCode)))
                {
                    return;
                }
                Element numEl = existedTr.Field("num");
                decimal old_num = numEl.DecimalValue;
                decimal existedPrice = existedTr.Field("price").DecimalValue;
                if (addPrice != null)
                {
                    decimal amount = addPrice.ToDecimal(0) * incNum + existedPrice * old_num;
                    existedPrice = amount / (old_num + incNum);
                    //新的价格
                    existedTr.Field("price").SetValue(existedPrice);
                    if (isGift)
                    {

                    }
                    else
                    {
                        existedTr.Field("share_price").SetValue(existedPrice);
                        existedTr.Field("share_amount").SetValue(addPrice.ToDecimal(0) * old_num);
                    }
                }
                else
                {
                    OnPriceTypeRefreshPrice(existedTr);
                }
                old_num += incNum;
                decimal orderable_num = existedTr.Field("orderable_num").DecimalValue;
                if (old_num.CompareTo(orderable_num) > 0)
                {
                    existedTr.SetStyleAttr("color", "red");
                }
                numEl.SetValue(ModelUtils.ToGoodsNum(old_num));

                decimal realPrice = existedTr.Field("share_price").DecimalValue;
                decimal share_amount = old_num * realPrice;

                existedTr.Field("share_amount").SetValue(ModelUtils.ToAmount(share_amount));
                decimal unit_ratio = existedTr.Field("unit_ratio").DecimalValue;
                existedTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(old_num / unit_ratio));
                return;
            }
            int warehouse_id = this.Field("warehouse_id").IntegerValue;
            Element tr = this.Q("#spec_select_temp > tr").Clone().AppendTo(goodsList);
            tr.Bind("sales.TradeManual.getGoodsSuiteAdapter", suiteId, isGift, warehouse_id);
            if (incNum != 1)
            {
                tr.Field("num").SetValue(ModelUtils.ToGoodsNum(incNum));
                tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(incNum / tr.Field("unit_ratio").DecimalValue));
            }
            decimal i_orderable_num = tr.Field("orderable_num").DecimalValue;
            if (incNum.CompareTo(i_orderable_num) > 0)
            {
                tr.SetStyleAttr("color", "red");
            }
            if (addPrice != null)
            {
                tr.Field("price").SetValue(addPrice);
                if (isGift)
                {

                }
                else
                {
                    tr.Field("share_price").SetValue(addPrice);
                    tr.Field("share_amount").SetValue(addPrice.ToDecimal(0) * incNum);
                }
            }
            else
            {
                OnPriceTypeRefreshPrice(tr);
            }
            if ((addSharePrice != 0 || lastPriceType != 0) && !isGift)
            {
                if (addSharePrice != 0)
                {
                    tr.Field("share_price").SetValue(ModelUtils.ToAmount(addSharePrice));
                }
                else
                {
                    tr.Field("share_price").SetValue(ModelUtils.ToAmount(this.getSharePrice(tr)));
                }
                decimal nowOriPrice;
                if (addPrice == null)
                {
                    nowOriPrice = tr.Field("price").DecimalValue;
                }
                else
                {
                    nowOriPrice = addPrice.ToDecimal(0);
                }
                decimal discount = 1;
                // Unlike the spec path, a zero share price gives discount 0 here, because only the
                // original price is checked.
                if (nowOriPrice != 0)
                {
                    discount = tr.Field("share_price").DecimalValue / nowOriPrice;
                }

                tr.Field("discount_ratio").SetValue(ModelUtils.ToAmount(discount));
            }
            else
            {
                OnPriceTypeRefreshPrice(tr);
            }
            if (!string.IsNullOrEmpty(remark))
            {
                tr.Field("remark").SetValue(remark);
            }
            if (incNum != 1 || (addSharePrice != 0 && !isGift))
            {
                tr.Field("share_amount").SetValue(ModelUtils.ToAmount(incNum * tr.Field("share_price").DecimalValue));
            }
        }

        //  保存处理

        [Click(".btn_save_handle")]
        private void OnSave(Element e)
        {
            // The preorder attribute on the clicked button picks the mode. The value 1 creates a
            // preorder with the preorder-handling status. The value 2 on a reissue runs the trade
            // check after creation. Any other value creates a normal order waiting for check.
            if (!this.Validate())
            {
                return;
            }
            if (!this.CheckTradeValid())
            {
                return;
            }

            int preOrder = e.AttrInt("preorder");
            // 新建订单参数 
            if (tradeInfoElement.Field("receiver_province").IntegerValue == 0)
            {
                this.Alert("请选择收件人省份");
                return;
            }
            if (tradeInfoElement.Field("receiver_city").IntegerValue == 0)
            {
                this.Alert("请选择收件人城市");
                return;

            }
            if (tradeInfoElement.Field("receiver_address").StringValue.Trim() == String.Empty)
            {
                this.Alert("请选择收件人详细地址");
                return;
            }
            // Without a system customer the user is asked to continue, unless newCumster forbids
            // creating one.
            if (customerId == 0 && !newCumster)
            {
                if (!this.Confirm("未在系统里选客户, 是否继续创建新订单?"))
                {
                    return;
                }
            }
            if (customerId == 0 && newCumster)
            {
                this.Alert("无新建客户权限，请重新选择系统内已有客户再保存订单");
                return;
            }
            // A nonzero receivable needs an account to post the money to; a free order can be
            // saved without one.
            if (tradeInfoElement.Field("account_id").IntegerValue == 0 && tradeInfoElement.Field("receivable").DecimalValue != 0)
            {
                this.Alert("请选择收款帐户");
                return;
            }
            if (tradeInfoElement.Field("invoice_type").IntegerValue != (int)TradeInvoiceType.INVOICE_TYPE_NONE
                && string.IsNullOrEmpty(tradeInfoElement.Field("invoice_title").StringValue.Trim()))
            {
                this.Alert("请填写发票抬头");
                return;
            }
            // The all-zero date string is the editor's empty value; only a real planned ship time
            // must lie in the future.
            string deffer = tradeInfoElement.Field("delay_to_time").StringValue.Trim();
            if (deffer != "0000-00-00 00:00:00")
            {
                DateTime dt = DateTime.Parse(deffer);
                DateTime now = DateTime.Now;
                if (DateTime.Compare(dt, now) <= 0)
                {
                    this.Alert("计划发货时间不能早于当前时间");
                    return;
                }
            }
            string tradeTime = tradeInfoElement.Field("trade_time").StringValue.Trim();
            if (tradeTime != "0000-00-00 00:00:00")
            {
                DateTime dt = DateTime.Parse(tradeTime);
                DateTime now = DateTime.Now;
                if (DateTime.Compare(dt, now) > 0 && !this.Confirm("'成交时间'晚于当前时间，请确认是否输入有误"))
                {
                    return;
                }
            }
            // With #receive_full_when_saving checked, the paid amount is set to the receivable and
            // the balance to 0 before the fields are collected.
            if (this.Q("#receive_full_when_saving").BoolValue)
            {
                tradeInfoElement.Field("direct_paid").SetValue(tradeInfoElement.Field("receivable").DecimalValue);
                tradeInfoElement.Field("left_amount").SetValue(0);
            }
            // Collects the order header from #trade_info; Fields(false, ...) returns the named
            // fields, and the remaining keys are added below.
            Dictionary<string, object> trade = tradeInfoElement.Fields(false, "shop_id", "warehouse_id", "logistics_id",
                "trade_time", "delay_to_time", "tid", "remark", "print_remark", "id_card",
                "receiver_province", "receiver_city", "receiver_district", "receiver_address", "receiver_name",
                "receiver_mobile", "receiver_telno", "receiver_zip", "buyer_message", "direct_paid",
                "goods_amount", "post_amount", "discount", "receivable", "delivery_term", "pay_account",
                "pay_id", "invoice_type", "invoice_title", "invoice_content", "buyer_nick", "trade_type",
                "salesman_id", "flag_id", "new_trade_label2", "account_id", "account_bank", "pay_account", "account_name",
                "pay_order_no", "receiver_area");
            // Supplements are flagged and saved with the note lock set.
            if (args != null && args.supplement)
            {
                trade["is_supplement"] = true;
                trade["is_sealed"] = (int)TradeNoteLockType.LOCK;
            }
            trade["customer_id"] = customerId;
            trade["trade_status"] = preOrder == 1 ?
                SalesTradeStatus.STATUS_PREORDER_HANDLING : SalesTradeStatus.STATUS_WAIT_CHECK;
            LDB.Cfg.Set("sales_manual_trade_type", trade["trade_type"].ToInteger());
            trade["source_trade_id"] = args != null ? args.TradeId : 0;
            // With args present, receiver_area is rebuilt from the three region captions joined by
            // spaces, replacing the collected field value.
            if (args != null)
            {
                //落地地址
                string receivableArea =
                    this.Q("[field='receiver_province'] > caption").GetValue().ToString()
                    + " " + this.Q("[field='receiver_city'] > caption").GetValue().ToString()
                    + " " + this.Q("[field='receiver_district'] > caption").GetValue().ToString();
                trade["receiver_area"] = receivableArea;
            }
            decimal receivable = tradeInfoElement.Field("receivable").DecimalValue;
            decimal leftAmount = tradeInfoElement.Field("left_amount").DecimalValue;

            // Cash on delivery needs a carrier and collects the balance as cod_amount.
            // Precollected and paid both collect 0 on delivery; paid first asks whether to collect
            // an open balance later. Any other term is rejected.
            int deliveryTerm = tradeInfoElement.Field("delivery_term").IntegerValue;
            if (deliveryTerm == DeliveryTerm.DELIVERY_TERM_COD)
            {
                int logisticsId = (int)trade["logistics_id"];
                if (logisticsId == 0)
                {
                    this.Alert("请选择物流公司");
                    return;
                }
                trade["cod_amount"] = leftAmount;
            }
            else if (deliveryTerm == DeliveryTerm.DELIVERY_TERM_PRECOLLECTED)
            {
                trade["cod_amount"] = 0;
            }
            else if (deliveryTerm == DeliveryTerm.DERLIVERY_TERM_PAID)
            {
                if (leftAmount > 0 && !this.Confirm("还有" + ModelUtils.ToAmount(leftAmount) + "元未收款,是否后续收款?"))
                {
                    return;
                }
                trade["cod_amount"] = 0;
            }
            else
            {
                this.Alert("无效余款处理方式");
                return;
            }
            // Only the part before the first comma is kept; for example, "ABC12345,XYZ" becomes
            // "ABC12345". A nonempty tid must be 8 to 40 characters, and an empty one is allowed.
            string tid = trade["tid"].ToString();
            //外部单号不能有,
            if (tid.Contains(","))
            {
                string[] tidArr = tid.Split(',');
                tid = tidArr[0];
                trade["tid"] = tid;
            }
            if (tid.Length > 0)
            {
                if (tid.Length < 8 || tid.Length > 40)
                {
                    this.Alert("原始单号长度要在8到40位之间");
                    return;
                }
            }
            trade["request_id"] = requestId;
            string checkMsg = string.Empty;
            List<object> orderDetailList = new List<object>();
            // Collects each row's fields plus the source line id and batch. After the first
            // quantity-check failure, later rows are skipped, and that one message stops the save.
            goodsList.Rows().ForEach(element =>
            {
                if (!string.IsNullOrEmpty(checkMsg))
                {
                    return;
                }
                Dictionary<string, object> goods = element.Fields(true, "spec_no", "goods_name", "spec_name",
                    "price", "num", "share_amount", "gift_type", "remark", "expire_date");
                goods["source_oid"] = element.GetData("src_oid", string.Empty);
                goods["batch_id"] = element.GetData("batch_id", 0);
                string checkNumRet = TradeUtils.checkGoodsNum(this.goodsIntCheck, goods["num"].ToDecimal(0),
                    string.Empty);
                if (!String.IsNullOrEmpty(checkNumRet))
                {
                    checkMsg = checkNumRet;
                }
                else
                {
                    orderDetailList.Add(goods);
                }
            });
            if (!string.IsNullOrEmpty(checkMsg))
            {
                this.Alert(checkMsg);
                return;
            }
            // Sits after every dialog prompt and just before the flag is set, so a second click
            // while a create is running is ignored.
            if (this.isCreating)
            {
                return;
            }
            if (originalShopId != 0 && trade["shop_id"].ToInteger() != originalShopId
                && !this.Confirm("店铺与原订单不一致，可能由于您手动修改过或原店铺已停用，请确认是否继续保存！ "))
            {
                return;
            }
            this.isCreating = true;
            // Maps the source tag to the from id sent to the server. "trade" uses the source trade
            // and "customer" or "address" use their ids. "rawTrade" is sent as "trade" with the
            // mapped raw trade id. Any other tag is sent as is with id 0.
            string fromStr = this.customerInfoFrom;
            int fromId = 0;
            switch (customerInfoFrom)
            {
                case "trade":
                    fromId = args.TradeId;
                    break;
                case "customer":
                    fromId = customerId;
                    break;
                case "address":
                    fromId = addressId;
                    break;
                case "rawTrade":
                    fromStr = "trade";
                    fromId = this.customerInfoFromId;
                    break;
                default:
                    fromId = 0;
                    break;
            }
            trade["choose_warehouse_logistics_by_new_trade_delivery"] = Q("#choose_warehouse_logistics_by_new_trade_delivery").BoolValue;
            try
            {
                trade["trade_from"] = this.srcType;
                string reissueErrMsg = string.Empty;
                IList tradeCheckRets = null;
                // New orders use the create or preorder call. Copy, reissue and supplement use
                // copyOrReissueCreate with the hash. A reissue then uploads the remark back to the
                // source trade, and with preorder=2 the new order is checked at once.
                if (this.srcType == (int)TradeFromType.CreateOrder)
                {
                    if (preOrder == 1)
                    {
                        this.lastTradeId = this.ProcessCreate("sales.TradeManual.createPreorder", trade, orderDetailList, fromStr, fromId, "手工建单失败");
                    }
                    else
                    {
                        this.lastTradeId = this.ProcessCreate("sales.TradeManual.create", trade, orderDetailList, fromStr, fromId, "手工建单失败");
                    }
                }
                else
                {
                    trade["oaid_md5"] = this.oaidMd5;                    
                    this.lastTradeId = this.ProcessCreate("sales.TradeManual.copyOrReissueCreate", trade, orderDetailList, fromStr, fromId, "手工建单失败");
                    if (this.lastTradeId <= 0)
                    {
                        return;
                    }
                    if (args.Type == (int)TradeFromType.ReissueOrder)
                    {
                        reissueErrMsg = (string)DB.Call("sales.TradeQuery.autoUploadRemark", this.lastTradeId, this.args.TradeId);
                    }
                    if (args.Type == (int)TradeFromType.ReissueOrder && preOrder == 2)
                    {
                        List<int> tradeIds = new List<int>();
                        tradeIds.Add(this.lastTradeId);
                        tradeCheckRets = (IList)DB.Call("sales.TradeCheck.check", tradeIds, string.Empty);
                    }
                }
                if (lastTradeId <= 0)
                {
                    return;
                }
                // After success the source tag is cleared, the print button is enabled, auto-print
                // runs and the form is locked until New or Reset.
                this.customerInfoFrom = string.Empty;
                this.customerInfoFromId = 0;
                this.Q("#btn_print_bill").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                //打印
                if (Q("#auto_print").BoolValue)
                {
                    this.Print(lastTradeId);
                }
                ToggleAllState(false);
                string errorMsg = string.Empty;
                if (reissueErrMsg != null && reissueErrMsg != string.Empty)
                {
                    errorMsg = "--补发订单创建成功!自动回传备注和标旗失败," + reissueErrMsg;
                }
                if (tradeCheckRets != null && tradeCheckRets.Count != 0)
                {
                    IDictionary<string, object> item = (IDictionary<string, object>)tradeCheckRets[0];
                    errorMsg = errorMsg + "--订单审核失败," + item["error"];
                }
                // A fully clean save clears alertEnter and stores the delivery term as the next
                // default. Remark upload or check failures are shown together instead, and the
                // order is still created.
                if (errorMsg.Equals(string.Empty))
                {
                    this.Alert("新建成功");
                    this.alertEnter = false;
                    LDB.Cfg["delivery_term"] = Q("#delivery_term").IntegerValue;
                }
                else
                {
                    this.Alert(errorMsg);
                }
                // Windows opened with args close with IDOK after saving. With auto-print they stay
                // open for printing, and the New button is hidden.
                if (args != null)
                {
                    //打开窗口后设置打印为勾选状态
                    if (Q("#auto_print").BoolValue)
                    {
                        Q("#btn_new").SetStyleAttr("display", "none");
                    }
                    else
                    {
                        this.EndDialog(IDOK);
                    }
                }
            }
            finally
            {
                this.isCreating = false;
            }

        }
        //响应回车快捷键
        [Htmlayout.KeyDown("html")]
        private bool OnSearchKeyDown(Element e, KeyArguments evt)
        {
            // Key codes 13 or 108 with AltState 4 save as a normal order (preorder 0), and only
            // while alertEnter allows it. Returning true consumes the key.
            if (evt.KeyCode == 13 || evt.KeyCode == 108)
            {
                if (evt.AltState == 4 && this.alertEnter)
                {
                    e.SetAttr("preorder", 0);
                    this.OnSave(e);
                    return true;
                }
            }
            return false;
        }

        //重置
        [Click("#btn_reset")]
        private void OnClickReset()
        {
            // Clears all source and customer state, including args.TradeId, so a later save is not
            // linked to the earlier source. Edits are emptied and then set to their reset
            // attribute. Masks are removed, and defaults such as salesman, delivery term, trade
            // time and a new request id are restored.
            this.lastTradeId = 0;
            this.customerId = 0;
            this.preTradeId = 0;
            this.alertEnter = true;
            preTradeNo = string.Empty;
            this.customerInfoFrom = string.Empty;
            this.customerInfoFromId = 0;
            if (args != null)
            {
                args.TradeId = 0;
            }
            this.goodsList.ListViewClear();
            this.ForEach(element => element.SetValue(string.Empty), "edit");
            this.ForEach(element => element.SetValue(string.Empty), "plaintext");
            this.ForEach(element => element.SetValue(element.Attr("reset")), "edit[reset]");
            this.ForEach(element => element.SetValue(element.Attr("reset")), "plaintext[reset]");

            this.tradeInfoElement.Field("receiver_province").SetValue(0);
            this.tradeInfoElement.Field("receiver_city").SetValue(0);
            this.tradeInfoElement.Field("receiver_district").SetValue(0);

            this.tradeInfoElement.Field("invoice_type").SetValue(0);
            this.tradeInfoElement.Field("flag_id").SetValue(0);
            this.tradeInfoElement.Field("receiver_mobile").SetState(ElementState.STATE_NONE,
                ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");
            this.tradeInfoElement.Field("receiver_telno").SetState(ElementState.STATE_NONE,
                ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");
            this.tradeInfoElement.Field("receiver_name").SetState(ElementState.STATE_NONE,
               ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");
            this.tradeInfoElement.Field("receiver_address").SetState(ElementState.STATE_NONE,
            ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");
            this.tradeInfoElement.Field("buyer_nick").SetState(ElementState.STATE_NONE,
            ElementState.STATE_READONLY).SetValue(string.Empty).RemoveAttr("fuzzy");
            EnableWarningByCustomerState(0);
            this.tradeInfoElement.Field("tid").SetState(ElementState.STATE_NONE,
                          ElementState.STATE_DISABLED);
            this.oaidMd5 = string.Empty;
            this.Q("#btn_map_customer").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
            this.Q("#salesman_id").SetValue(Session.UID());

            this.Q("#goods_count").SetValue(0);
            this.Q("#total_weight").SetValue(0);
            if (!allowCreateCod)
            {
                this.Q("#delivery_term").SetValue(DeliveryTerm.DERLIVERY_TERM_PAID);
                this.Q("#delivery_term").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                this.Q("#delivery_term").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
            }
            String now = Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
            this.tradeInfoElement.Field("trade_time").SetValue(now);
            this.tradeInfoElement.Field("delay_to_time").SetValue(null);
            this.requestId = (string)DB.Call("system.Data.getRequestId");
        }

        /// <summary>
        /// Hides the preorder=2 button again, unlocks the form before resetting, and sets the
        /// pre-trade block from isRelatePreTrade.
        /// </summary>
        [Click("#btn_new")]
        private void OnClickNew()
        {
            this.Q(".btn_save_handle[preorder=2]").SetAttr("view", String.Empty);
            this.ToggleAllState(true);
            this.OnClickReset();
            if (!isRelatePreTrade)
            {
                this.Q("#div_pre").SetAttr("choice");
            }
            else
            {
                this.Q("#div_pre").RemoveAttr("choice");
            }
        }

        #region 预约单
        /// <summary>
        /// Replaces the goods list with a waiting pre-trade's lines. If its shop or warehouse
        /// differs, the user may switch to them. The shop is changed first so the pre-trade's
        /// warehouse exists in the reloaded list. Customer data comes from the pre-trade, or is
        /// cleared when it has no nickname.
        /// </summary>
        [Click("#choice_pre_trade")]
        private void OnClickChoicePreTradeNo()
        {
            PreTradeParams p = new PreTradeParams();
            p.PreTradeType = (int)PreTradeType.PRETRADEORDERING;
            if (this.DoModal<PreTradeWaitListWindow, PreTradeParams>(null, p) != IDOK)
            {
                return;
            }
            this.Q("#goods_list").ListViewClear();

            preTradeNo = p.PreTradeNo;
            preTradeId = p.PreTradeId;
            this.Q("[field=pre_trade_no]").SetValue(preTradeNo);
            int shopId = this.Q("#shop_id").IntegerValue;
            int warehouseId = this.Q("#warehouse_id").IntegerValue;
            int pShopId = p.ShopId;
            int pWarehouseId = p.WarehouseId;

            if ((shopId != pShopId && pShopId != 0) || (warehouseId != pWarehouseId && pWarehouseId != 0))
            {
                String shopText = this.Q("#shop_id > caption").GetText();
                String warehouseText = this.Q("#warehouse_id > caption").GetText();
                if (this.Confirm("该预约单店铺、仓库与当前选择不同，是否以预约单为准？\r\n  当前店铺："
                    + shopText + "\t 预约单店铺：" + p.ShopName + "\r\n  当前仓库：" + warehouseText + "\t 预约单仓库：" + p.WarehouseName + "\r\n"
                    + "选择【是】将当前店铺与仓库设为与预约单一致，选择【否】保持当前选择！\r\n"))
                {
                    this.Q("#shop_id").SetValue(pShopId);
                    this.OnShopChange();
                    this.Q("#warehouse_id").SetValue(pWarehouseId);
                }
            }

            String preTradeBuyerNick = p.BuyerNick;
            if (preTradeBuyerNick == String.Empty)
            {
                this.A("#customer_info [field]").ForEach(o =>
                {
                    o.SetValue(string.Empty).SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY).RemoveAttr("fuzzy");
                });
                this.customerInfoFrom = string.Empty;
                this.customerId = 0;
            }
            else
            {
                this.Q("#customer_info [field=receiver_name]").SetValue(string.Empty);
                this.Q("#customer_info [field=receiver_zip]").SetValue(string.Empty);
                this.customerId = p.CustomerId;
                IDictionary<string, object> customerInfo = (IDictionary<string, object>)DB.Call("sales.PreTrade.getByPreTradeNo", preTradeNo);
                this.Q("#customer_info").Bind(customerInfo);
                this.customerInfoFrom = "preTrade";
                //服务端有脱敏则设置输入框状态
                UpdateReceiverInfoFuzzy();
            }
            this.oaidMd5 = string.Empty;
            this.shopPlatformId = 0;
            // Each pre-trade line is added with its quantity and share price; a nonzero gift_type
            // makes it a gift row.
            RowSet preTradeData = DB.Rows("sales.PreTrade.getTradeOrder", preTradeId);
            foreach (Row row in preTradeData)
            {
                if (row["is_suite"].ToBool())
                {
                    AddGoodsSuiteToList(row["target_id"].ToInteger(), row["gift_type"].ToBool(), row["num"].ToDecimal(0),
                        row["share_price"].ToDecimal(0));
                }
                else
                {
                    AddGoodsSpecToList(row["target_id"].ToInteger(), row["num"].ToDecimal(0), row["gift_type"].ToBool(),
                        null, row["share_price"].ToDecimal(0));
                }
            }
            this.RefreshTotalAmount();
        }
        #endregion

        /// <summary>
        /// Enabling clears the disabled state on the form sections and disables the print button.
        /// Disabling locks the sections but leaves printing available. The body's show_mode
        /// attribute moves between "save" and "new" to match.
        /// </summary>
        private void ToggleAllState(bool enable)
        {
            if (enable)
            {
                this.tradeInfoElement.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                this.Q("#customer_info").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                this.Q("#charge_info").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                this.Q("#div_buttons").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                this.goodsList.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                this.Q("#btn_print_bill").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
                this.Q("body").SetAttr("show_mode", "save");
            }
            else
            {
                this.tradeInfoElement.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
                this.Q("#customer_info").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
                this.Q("#charge_info").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
                this.Q("#div_buttons").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
                this.goodsList.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
                this.Q("body").SetAttr("show_mode", "new");
            }
        } 

        /// <summary>
        /// The copied discount is goods + postage - receivable. When it already equals the discount
        /// field, nothing moves. Otherwise it is spread over the rows quietly, and the field is
        /// updated only if spreading succeeded.
        /// </summary>
        private void OnCopyTradeShareDiscount()
        {
            decimal goodsAmount = tradeInfoElement.Field("goods_amount").DecimalValue;
            decimal post = tradeInfoElement.Field("post_amount").DecimalValue;
            decimal receivable = tradeInfoElement.Field("receivable").DecimalValue;

            decimal discount = goodsAmount + post - receivable;
            if (tradeInfoElement.Field("discount").DecimalValue.CompareTo(discount) == 0)
            {
                return;
            }
            if (!OnGoodsListShareDiscount(discount, true))
            {
                return;
            }
            tradeInfoElement.Field("discount").SetValue(ModelUtils.ToAmount(discount));
        }

        /// <summary>
        /// Shop, warehouse and at least one goods row are required; a count of 1 or less means only
        /// the header row is left. Both the form validation and the cell validity check must then
        /// pass.
        /// </summary>
        private bool CheckTradeValid()
        {
            int shopId = this.Field("shop_id").IntegerValue;
            if (shopId == 0)
            {
                this.Alert("店铺不能为空");
                return false;
            }
            int warehouseId = this.Q("#warehouse_id").IntegerValue;
            if (warehouseId == 0)
            {
                this.Alert("仓库不能为空");
                return false;
            }
            int childrenCount = goodsList.ChildrenCount;
            if (childrenCount <= 1)
            {
                this.Alert("请添加订单货品");
                return false;
            }
            if (!this.Validate())
            {
                return false;
            }
            if (!CheckInput())
            {
                this.Alert("输入无效数据");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Choosing no invoice clears the title and content and makes them read-only; any other
        /// type makes them editable.
        /// </summary>
        [SelectChanged("#trade_info [field=invoice_type]")]
        private void OnInvoiceTypeChange(Element e)
        {
            int invoice = e.IntegerValue;
            if (invoice == (int)TradeInvoiceType.INVOICE_TYPE_NONE)
            {
                tradeInfoElement.Field("invoice_title").SetState(ElementState.STATE_READONLY);
                tradeInfoElement.Field("invoice_content").SetState(ElementState.STATE_READONLY);
                tradeInfoElement.Field("invoice_title").SetValue(string.Empty);
                tradeInfoElement.Field("invoice_content").SetValue(string.Empty);
            }
            else
            {
                tradeInfoElement.Field("invoice_title").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY);
                tradeInfoElement.Field("invoice_content").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY);
            }
        }

        /// <summary>
        /// Returns false if a charge field or any goods cell is flagged invalid. The row scan stops
        /// at the first invalid row.
        /// </summary>
        private bool CheckInput()
        {
            Element charge = this.Q("#charge_info");
            if (charge.Exists("edit[field=post_amount][invalid],div>div>edit[field=receivable][invalid],div>div>edit[field=direct_paid][invalid]"))
            {
                return false;
            }
            bool ret = true;
            Element goodsList = this.goodsList;
            goodsList.ForEach(element =>
            {
                if (element.Exists("td[field=discount][invalid],td[field=share_price][invalid],td[field=price][invalid],td[field=num][invalid],td[field=num2][invalid],td[field=discount][invalid],td[field=share_amount][invalid]"))
                {
                    ret = false;
                    return true;
                }
                return false;
            }, "tr:not(.header)");
            return ret;
        }
        //  订单高级导入

        [Click("[import_code=trade_goods] button")]
        private void OnImportGoods(Element btn, BehaviorArguments evt)
        {
            // Imports goods through the server query. Rows with an error message are listed in an
            // error window instead of being added. The others are added with their share price and
            // remark. Their price is passed as a decimal, never null, so it always replaces the
            // bound original price, even when it is 0.
            if (this.Q("#price_type").IntegerValue == (int)TradePriceType.USER_BIND && customerId == 0)
            {
                this.Alert("客户不存在，执行价格无法使用上次购买价格");
                return;
            }
            int warehouse_id = this.Q("#warehouse_id").IntegerValue;
            if (warehouse_id == 0)
            {
                this.Alert("仓库不能为空");
                return;
            }

            RowSet rs = this.Q("[import_code=trade_goods]").importQuery("sales.TradeManual.queryImport");
            if (rs == null)
            {
                return;
            }

            List<Row> errorRows = new List<Row>();
            foreach (Row row in rs)
            {
                if (row["error_message"] != null
                    && !row["error_message"].ToString().Equals(string.Empty))
                {
                    errorRows.Add(row);
                }
                else if (row["is_suite"].ToBool())
                {
                    AddGoodsSuiteToList(row["target_id"].ToInteger(),
                        row["is_gift"].ToBool(), row["num"].ToDecimal(0), row["share_price"].ToDecimal(0),
                        (string)row["remark"], row["price"].ToDecimal(0));
                }
                else
                {
                    AddGoodsSpecToList(row["target_id"].ToInteger(), row["num"].ToDecimal(0),
                        row["is_gift"].ToBool(), null, row["share_price"].ToDecimal(0), (string)row["remark"], row["price"].ToDecimal(0));
                }
            }
            this.RefreshTotalAmount();
            if (errorRows.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "货品导入失败原因",
                    Head = new TupleList()
                    {
                        {"spec_no", "商家编码"},
                        {"error_message", "失败原因"}
                    },
                    Rows = errorRows
                });
            }
        }

        //切换价格类型
        [Htmlayout.SelectChanged("#price_type")]
        private void OnPriceTypeChange()
        {
            // USER_BIND without a customer is refused, and the selector goes back to
            // lastPriceType. Otherwise every non-gift row gets a new share price from
            // getSharePrice, and OnRealPriceChange derives its discount and amount.
            int priceType = this.Q("#price_type").IntegerValue;
            if (priceType == (int)TradePriceType.USER_BIND && customerId == 0)
            {
                this.Alert("客户不存在，执行价格无法使用上次购买价格");
                this.Q("#price_type").SetValue(this.lastPriceType);
                return;
            }
            else
            {
                lastPriceType = priceType;
            }

            // The caller's method is read from the stack; when its string form is non-empty,
            // getSharePrice is asked to query last-buy prices again.
            var method = (new System.Diagnostics.StackTrace()).GetFrame(1).GetMethod();
            this.goodsList.ForEach(element => {
                element.Field("share_price").SetValue(ModelUtils.ToAmount(this.getSharePrice(element, !string.IsNullOrEmpty(method.ToString()))));
                this.OnRealPriceChange(element.Field("share_price"));
            }, "tr[data-gift_type=0]:not(.header)");
        }
        
        
        /// <summary>
        /// Returns a row's share price for the current price type. Types below LAST_BUY_PRICE_TYPE,
        /// plus cost and corporate custom, read the row data named in priceField. Wholesale reads
        /// retail for suites and lowest_price for specs. Otherwise it uses the customer's last buy
        /// price, cached in last_price with -1 meaning not cached, and falls back to retail when
        /// the server returns null.
        /// </summary>
        private decimal getSharePrice(Element tr, bool isRefreshLastPrice = false)
        {
            if (this.lastPriceType < (int)TradePriceType.LAST_BUY_PRICE_TYPE
                || this.lastPriceType == (int)TradePriceType.OMS_COST_TYPE
                || this.lastPriceType == (int)TradePriceType.OMS_CORPORATE_CUSTOM_TYPE)
            {
                return tr.GetData(this.priceField[lastPriceType], 0m);
            }
            if (this.lastPriceType == (int)TradePriceType.OMS_WHOLESALE_TYPE)
            {
                if (tr.GetData("is_suite", false))
                {
                    return tr.GetData("retail_price", 0m);
                }
                return tr.GetData("lowest_price", 0m);
            }
            decimal result = tr.GetData("last_price", -1m);
            if (result != -1 && !isRefreshLastPrice)
            {
                return result;
            }
            GoodsType type = tr.GetData("is_suite", false) ? GoodsType.SUITE : GoodsType.SPEC;
            object retailPrice = DB.Call("sales.TradeManual.getLastPrice", this.customerId,
                this.Field("shop_id").IntegerValue, type, tr.GetData("target_id", 0));
            result = (retailPrice == null) ? tr.GetData("retail_price", 0m) : retailPrice.ToDecimal(0);
            tr.SetData("last_price", result);
            return result;
        }
        /// <summary>
        /// Gift rows and USER_BIND without a customer are left unchanged. Rows marked manual_change
        /// keep their share price. The discount and amount are then derived as in
        /// OnRealPriceChange, and the totals are rebuilt on every call.
        /// </summary>
        private void OnPriceTypeRefreshPrice(Element element)
        {
            if (element.Field("gift_type").IntegerValue > (int)TradeGiftType.NOT_GIFT)
            {
                return;
            }
            int priceType = this.Q("#price_type").IntegerValue;
            if (priceType == (int)TradePriceType.USER_BIND && customerId == 0)
            {
                this.Alert("客户不存在，执行价格无法使用上次购买价格");
                return;
            }
            if (!element.GetData("manual_change", false))
            {
                element.Field("share_price").SetValue(ModelUtils.ToAmount(this.getSharePrice(element, true)));
            }

            if (element.Exists("td[field=share_price][invalid],td[field=price][invalid],td[field=num][invalid]"))
            {
                return;
            }
            decimal share_price = element.Field("share_price").DecimalValue;
            decimal origial_price = element.Field("price").DecimalValue;
            decimal discountRatio = 1;
            if (origial_price != 0 && share_price != 0)
            {
                discountRatio = share_price / origial_price;
            }
            element.Field("discount_ratio").SetValue(ModelUtils.ToAmount(discountRatio));

            decimal goodsNum = element.Field("num").DecimalValue;
            decimal share_amount = goodsNum * share_price;
            element.Field("share_amount").SetValue(ModelUtils.ToAmount(share_amount));
            this.RefreshTotalAmount();
        }

        //解析地址
        [Click("#btn_extract_addr")]
        private void OnClickExtractAddr()
        {
            // Sends the address text to the server parser. Province 0 means failure, and nothing
            // changes. A warning is shown but the parsed regions, address and zip are still
            // applied. Name and mobile apply only when parsed, and a parsed mobile also sets the
            // telephone and unmasks both.
            string address = this.Q("[field=receiver_address]").StringValue;
            if (address.Length == 0)
            {
                this.Alert("请先填写地址");
                return;
            }
            IDictionary<string, object> addr = (IDictionary<string, object>)DB.Call("system.Service.parseAddress", address);
            if ((int)addr["province_id"] == 0)
            {
                this.Alert("地址解析失败,请确认地址省市区名称与系统内名称一致！");
                return;
            }
            string warningMessage = addr["warning_message"].ToString();
            if (!string.IsNullOrEmpty(warningMessage))
            {
                this.Alert(warningMessage);
            }
            this.Q("[field='receiver_province']").SetValue(addr["province_id"]);
            this.Q("[field='receiver_city']").SetValue(addr["city_id"]);
            this.Q("[field='receiver_district']").SetValue(addr["district_id"]);
            this.Q("[field='receiver_address']").SetValue(addr["address"]);
            if (addr["name"] != null && addr["name"].ToString() != string.Empty)
            {
                this.Q("[field='receiver_name']").SetValue(addr["name"]);
            }
            if (addr["mobile"] != null && addr["mobile"].ToString() != string.Empty)
            {
                this.Q("[field='receiver_mobile']").SetValue(addr["mobile"]).RemoveAttr("fuzzy").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY);
                this.Q("[field='receiver_telno']").SetValue(addr["telno"]).RemoveAttr("fuzzy").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY);
            }
            this.Q("[field='receiver_zip']").SetValue(addr["zip"]);
            this.oaidMd5 = string.Empty;
        }

        /// <summary>
        /// Parses free customer text from the address field into nickname, name, mobile and zip,
        /// and a matched customer id. A match tags the source "customer"; no match clears the tag.
        /// Province 0 with a match fills everything from the customer record; without one it
        /// alerts.
        /// </summary>
        [Click("#btn_extract_customer_info")]
        private void OnClickExtractCustomerInfo()
        {
            string address = this.Q("[field=receiver_address]").StringValue;
            if (address.Length == 0)
            {
                this.Alert("请先填写客户信息");
                return;
            }
            IDictionary<string, object> adapter = (IDictionary<string, object>)DB.Call("sales.TradeManual.parseCustomerInfo", address);
            this.Q("[field='buyer_nick']").SetValue(adapter["buyer_nick"]);
            this.customerId = adapter["customer_id"].ToInteger();
            this.Q("[field='receiver_name']").SetValue(adapter["receiver_name"]);
            this.Q("[field='receiver_mobile']").SetValue(adapter["receiver_mobile"]);
            this.Q("[field='receiver_zip']").SetValue(adapter["receiver_zip"]);
            if (this.customerId > 0)
            {
                this.customerInfoFrom = "customer";
            }
            else
            {
                this.customerInfoFrom = string.Empty;
            }
            this.oaidMd5 = string.Empty;
            if ((int)adapter["province_id"] == 0)
            {
                if (this.customerId > 0)
                {
                    IDictionary<string, object> customerInfo = (IDictionary<string, object>)DB.Call("crm.Customer.get", this.customerId);
                    if (customerInfo["type"].ToInteger() == (int)CustomerType.OFF_INFOMATION)
                    {
                        this.Q("#price_type").SetValue(customerInfo["price_type"]);
                    }
                    this.FillCustomerInfo(customerInfo);
                    return;
                }
                this.Alert("地址解析失败,请确认地址省市区名称与系统内名称一致！");
                return;
            }
            this.Q("[field='receiver_province']").SetValue(adapter["province_id"]);
            this.Q("[field='receiver_city']").SetValue(adapter["city_id"]);
            this.Q("[field='receiver_district']").SetValue(adapter["district_id"]);
            this.Q("[field='receiver_address']").SetValue(adapter["address"]);
        }

        /// <summary>
        /// Finds the receiver data of a raw trade by tid and shop. Masked raw trades are refused.
        /// Otherwise the source becomes "rawTrade" with that trade's id, platform and customer, and
        /// its data is filled in.
        /// </summary>
        [Click("#btn_map_customer")]
        private void OnClickMapCustomer()
        {
            Dictionary<string, object> trade = tradeInfoElement.Fields(false, "shop_id", "tid");
            string tid = trade["tid"].ToString();
            if (string.IsNullOrEmpty(tid))
            {
                this.Alert("请先填写原始单号！");
                return;
            }
            IDictionary<string, object> adapter = (IDictionary<string, object>)DB.Call("sales.TradeManual.getCustomerByRawTrade", tid, trade["shop_id"]);
            if (adapter == null)
            {
                this.Alert("没有关联的收件人信息，请检查店铺和原始单号是否匹配？");
                return;
            }
            if (!(adapter["oaid_md5"].Equals(string.Empty)))
            {
                this.Alert("不可选择脱敏订单");
                return;
            }
            this.oaidMd5 = string.Empty;
            this.shopPlatformId = (int)adapter["shop_platform_id"];
            this.customerId = (int)adapter["customer_id"];
            this.customerInfoFrom = "rawTrade";
            this.customerInfoFromId = (int)adapter["trade_id"];
            this.FillCustomerInfo(adapter);
        }

        /// <summary>
        /// Create trades also send the pre-trade id. The server returns one row per result: a
        /// single row with order_id gives the new id. Anything else, including a single row without
        /// order_id, is shown as an error list titled tip, and 0 is returned.
        /// </summary>
        private int ProcessCreate(string sql, IDictionary<string, object> trade, IList orderDetailList, string phoneFrom, int phoneFromId, string tip)
        {
            IList tcms = null;
            if (this.srcType == (int)TradeFromType.CreateOrder)
            {
                tcms = (IList)DB.Call(sql, trade, orderDetailList, phoneFrom, phoneFromId, this.preTradeId);
            }
            else
            {
                tcms = (IList)DB.Call(sql, trade, orderDetailList, phoneFrom, phoneFromId);
            }
            if (tcms.Count == 1)
            {
                IDictionary<string, object> item = (IDictionary<string, object>)tcms[0];
                if (item["order_id"] != null)
                {
                    return (int)item["order_id"];
                }
            }
            if (tcms.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = tip,
                    Key = "order_id",
                    Head = new TupleList()
                    {
                        {"error", "错误原因"}
                    },
                    Rows = tcms
                });
            }
            return 0;
        }

        /// <summary>
        /// Clicking the icon of the customer-service remark title opens the remark editor with the
        /// current text and writes the edited text back on IDOK.
        /// </summary>
        [Htmlayout.MouseEvent("#cs_remark_title", 65540u)]
        private void OnModifyCsRemark(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
            {
                return;
            }
            TradeRemarkParams param = new TradeRemarkParams()
            {
                Status = 0,
                TradeIds = null,
                Remark = this.Q("#cs_remark_title").StringValue
            };
            if (this.DoModal<TradeCsRemarkWindow, TradeRemarkParams>(null, param) == IDOK)
            {
                this.Q("#cs_remark_title").SetValue(param.Remark);
            }
        }

        /// <summary>
        /// Same flow as the customer-service remark, for the print remark.
        /// </summary>
        [Htmlayout.MouseEvent("#print_remark_title", 65540u)]
        private void OnModifyPrintRemark(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
            {
                return;
            }
            TradeRemarkParams param = new TradeRemarkParams()
            {
                Status = 0,
                TradeIds = null,
                Remark = this.Q("#print_remark_title").StringValue
            };
            if (this.DoModal<TradePrintRemarkWindow, TradeRemarkParams>(null, param) == IDOK)
            {
                this.Q("#print_remark_title").SetValue(param.Remark);
            }
        }

        /// <summary>
        /// A class ending in "up" hides every .collapse_item and switches the icon to
        /// "collapse_icon_down"; any other class shows them and switches back.
        /// </summary>
        [Htmlayout.MouseEvent("#collapse_icon", 255u)]
        private void OnCollapseTradeInfo(Element e)
        {
            String attribute = e.Attr("class");
            if (attribute.EndsWith("up"))
            {
                this.A(".collapse_item").ForEach(i =>
                {
                    i.SetStyleAttr("display", "none", false);
                });
                e.SetAttr("class", "collapse_icon_down");
            }
            else
            {
                this.A(".collapse_item").ForEach(i =>
                {
                    i.SetStyleAttr("display", "block", false);
                });
                e.SetAttr("class", "collapse_icon_up");
            }
        }

        /// <summary>
        /// Only the Disabled state turns the nickname red and shows #disable_warning; any other
        /// value restores black and hides it.
        /// </summary>
        private void EnableWarningByCustomerState(int isDisable)
        {
            if (isDisable == CustomerIsDisableState.Disabled)
            {
                this.Q("#customer_info").Field("buyer_nick").SetStyleAttr("color", "red");
                this.Q("#disable_warning").SetStyleAttr("display", "block");
            }
            else
            {
                this.Q("#customer_info").Field("buyer_nick").SetStyleAttr("color", "black");
                this.Q("#disable_warning").SetStyleAttr("display", "none");
            }
        }

        #region 新增选择批次效期

        /// <summary>
        /// 选择批次
        /// </summary>
        [Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            // The row is found by walking up from the button to its cell and then its row. Suites
            // are refused, and the warehouse must have stock detail or batch circulation enabled.
            // The chosen batch number, id and expiry are written to the row. A chosen batch with
            // less sellable stock than the row quantity gets a warning but stays selected.
            Element td = e.Parent;
            if (td == null)
            {
                return;
            }
            Element selectedRow = td.Parent;
            if (selectedRow == null)
            {
                return;
            }

            int isSuite = selectedRow.GetData("is_suite", 0);
            if (isSuite == 1)
            {
                this.Alert("组合装不支持选择批次有效期");
                return;
            }

            int warehouseId = this.Q("#warehouse_id").IntegerValue;
            if (warehouseId == 0)
            {
                this.Alert("未指定仓库");
                return;
            }

            bool isOpen = (bool)DB.Call("sales.TradeCheck.checkWarehouse", warehouseId);
            if (!isOpen)
            {
                this.Alert("仓库未开启外仓库存明细或OMS批次内循环");
                return;
            }

            string specNoR = selectedRow.Field("spec_no").StringValue;
            StockBatchSelectParams param = new StockBatchSelectParams()
            {
                WarehouseId = warehouseId,
                OtherBatch = false,
                SpecNo = specNoR
            };
            if (this.DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, param) == IDOK)
            {
                td.Q("[field='batch_no']").SetValue(param.BatchNO);
                selectedRow.SetData("batch_id", param.BatchId);
                selectedRow.Field("expire_date").SetValue(param.ExpireDate);
                if (param.BatchId > 0)
                {
                    //校验可售
                    string expireDateStr = param.ExpireDate != null ? param.ExpireDate.ToString() : String.Empty;
                    object orderableStock = DB.Call("sales.TradeManual.checkBatchStock", warehouseId, selectedRow.GetData("target_id", 0), param.BatchId, expireDateStr);
                    decimal orderableNum = Convert.ToDecimal(orderableStock);
                    decimal goodsNum = selectedRow.Field("num").DecimalValue;
                    if (orderableNum < goodsNum)
                    {
                        this.Alert("所选批次可用库存不足");
                    }
                }
            }
        }

        /// <summary>
        /// Empties the batch number and expiry and sets batch_id to 0 on every goods row. The shop
        /// and warehouse change handlers call it because batches belong to a warehouse.
        /// </summary>
        protected void clearBatch()
        {
            this.ForEach(element =>
            {
                element.Field("expire_date").SetValue(string.Empty);
                element.Q("[field='batch_no']").SetValue(string.Empty);
                element.SetData("batch_id", 0);
            }, "#goods_list > tr:not(.header)");
        }
        #endregion
    }
}
