/*
 * Drives a window that creates or edits one refund or exchange document, which the server saves
 * through the aftersales.refund.Refund calls. OnLoad picks a loader by the launch arguments:
 * LoadSalesRefund for a saved refund, or LoadRefundByTradeOrderList for a trade or a set of trade
 * orders. Both fill three grids: returned goods, swap-out goods and amount detail lines. Edits to
 * the goods grids go through RefreshByRefundGoods and RefreshBySwapGoods, which rebuild the
 * matching detail lines and then call RefreshByAmountDetail to recompute the summary totals.
 * SaveOrder reads the form and grids back into dictionaries and calls create or update. Fields
 * such as tradeId, refundId, isFx, payAccount and phoneFrom/plainFrom carry state between these
 * steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// The window is created with RefundParams as its launch arguments; args is null when the
    /// window is opened blank, and OnLoad and SaveOrder both check for that before reading it.
    /// </summary>
    [Window(View = "aftersales/refund/refund.html", Title = "新建退换单", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_MAXIMIZEBOX, Width = 1374, Height = 746)]
    class RefundWindow : BaseWindow<RefundParams>
    {
        /// <summary>
        /// swapInfo, refundInfo and logisticsInfo are form sections whose inputs are read with
        /// Field or Fields. returnList, swapoutList and detailList are the returned-goods,
        /// swap-out-goods and amount-detail grids.
        /// </summary>
        [Bind("#swap_info")]
        Element swapInfo;
        [Bind("#refund_info")]
        Element refundInfo;
        [Bind("#logistics_info")]
        Element logisticsInfo;
        [Bind("#return_list")]
        Element returnList;
        [Bind("#swapout_list")]
        Element swapoutList;
        [Bind("#detail_list")]
        Element detailList;
        /// <summary>
        /// payAccount is copied from the loaded trade and prefilled into new detail lines.
        /// tradeIdList holds the distinct trade_id values found on return rows.
        /// RefreshByRefundGoods rebuilds it, and when it holds more than one id for an exchange,
        /// the server check refundInfoCheck is run.
        /// </summary>
        string payAccount = string.Empty;
        /* 检查金额不一致的订单 */
        List<int> tradeIdList = new List<int>();

        /* 修改参数 */
        int status;
        /// <summary>
        /// versionId comes from the loaded refund and is sent back as version_id on update, so the
        /// server can tell which version of the document the user edited.
        /// </summary>
        int versionId;
        /// <summary>
        /// tradeId is the first trade found on the loaded refund's rows, or the trade passed to a
        /// loader. It keys the trade decrypt queries, and it is saved as phone_from_id when
        /// phoneFrom is "trade".
        /// </summary>
        int tradeId;
        /// <summary>
        /// refundId 0 makes SaveOrder call create, and the id it returns is stored here; a non-zero
        /// value makes SaveOrder call update. OnClickReset puts it back to 0.
        /// </summary>
        int refundId;
        /// <summary>
        /// customerId is taken from the refund or the trade, and it limits the goods and address
        /// pickers to that customer.
        /// </summary>
        int customerId;
        /// <summary>
        /// addressId is set only when an address is picked in OnApplyAdr. It keys the address
        /// decrypt queries and is saved as phone_from_id when phoneFrom is "address".
        /// </summary>
        int addressId;
        /// <summary>
        /// phoneFrom records where the receiver contact data came from: "refund", "trade",
        /// "address", or empty after a reset. SaveOrder sends it as phone_from together with the
        /// matching id.
        /// </summary>
        string phoneFrom;
        /// <summary>
        /// plainFrom chooses which query OnShowUnFuzzyInfo uses to reveal masked fields. It usually
        /// equals phoneFrom, but OnRefundTypeChange can switch it to "trade" for an exchange.
        /// </summary>
        string plainFrom;
        /// <summary>
        /// decodePlatformId is the current trade's shop_platform_id. OnShowUnFuzzyInfo checks it
        /// against ShopPlatformId.limitAllDecodePlatformList to choose between revealing all fields
        /// at once and revealing one field.
        /// </summary>
        int decodePlatformId;
        /// <summary>
        /// goodsIntCheck is overwritten in OnLoad from global config and passed to
        /// TradeUtils.checkGoodsNum when return quantities are edited and when the document is
        /// saved.
        /// </summary>
        bool goodsIntCheck = true; /*单据数字 货品大于0小于9999999 */
        /// <summary>
        /// tradeFile is set when LoadSalesRefund cannot load the refund's trade. OnLoad then closes
        /// the window with IDNO instead of maximizing it.
        /// </summary>
        bool tradeFile;
        /// <summary>
        /// isFx may be set from args.FromType, from the refund's from_type, or from the trade's
        /// platform, and LoadRefundByTradeOrderList also clears it. It hides the check button,
        /// blocks exchange type and gift adding, locks guarantee flags, and adds server-built
        /// rebate lines in RefreshByRefundGoods.
        /// </summary>
        bool isFx;
        /// <summary>
        /// The three update modes are passed to both create and update. After saving they choose
        /// the success message, the pre-stockin attach and the remark upload.
        /// </summary>
        const int UPDATE_MODE_SAVE = 0;
        const int UPDATE_MODE_CHECK = 1;
        const int UPDATE_MODE_SETTLE = 2;
        /// <summary>
        /// hasGoodsCostRight is read once in OnLoad. Without it, each loaded return row's
        /// checked_cost_price cell is made read-only text, and SaveOrder sends a stored data value
        /// in its place.
        /// </summary>
        bool hasGoodsCostRight;
        /// <summary>
        /// platformExchange is set when the saved swap order has a negative platform_id. It locks
        /// the swap shop and type lists, and new swap receive lines are then marked as guarantee.
        /// </summary>
        bool platformExchange;
        /// <summary>
        /// swapGoodsChange is set by each RefreshBySwapGoods call. SaveOrder asks for an extra
        /// confirmation when it is set and an agreed exchange is being saved.
        /// </summary>
        bool swapGoodsChange;
        /// <summary>
        /// returnWarehouseId is the loaded trade's warehouse. It stays 0 until a trade is loaded,
        /// and the from-trade checkbox copies it into the return warehouse field.
        /// </summary>
        int returnWarehouseId;
        /// <summary>
        /// refundType holds the last type that was accepted, so OnRefundTypeChange can put
        /// #type_list back to it when an isFx document is switched to exchange.
        /// </summary>
        int refundType = RefundType.REFUND_TYPE_RETURN_GOODS;
        /// <summary>
        /// errorWin is only ever closed and cleared in this class, through CloseErrorList on
        /// unload.
        /// </summary>
        ErrorListWindow errorWin;
        /// <summary>
        /// Setup runs in a fixed order: defaults from config first, then a single loader chosen by
        /// the first args branch that matches, then showing or hiding controls by the resulting
        /// type, cost right and isFx. At the end the window either closes (archived trade) or is
        /// maximized.
        /// </summary>
        protected override void OnLoad()
        {
            // Global settings come from DB.Cfg, while the warehouse and logistics preferences come
            // from LDB.Cfg, the store that this window's handlers write back to.
            goodsIntCheck = DB.Cfg.Get("gbl_goods_int_count", true);//单据 货品大于0小于9999999
            hasGoodsCostRight = ModelUtils.HasFieldRight(FIELD_RIGHT.GOODS_COST, true);
            // The checkbox only reflects the stored preference here. LoadRefundByTradeOrderList
            // applies that preference when a trade is loaded.
            bool refund_warehouse_from_trade = LDB.Cfg.Get("refund_warehouse_from_trade", false);/*默认退货仓库为订单仓库*/
            Q("#refund_warehouse_from_trade").SetValue(refund_warehouse_from_trade);

            // The remembered return warehouse is used only when the from-trade option is off.
            // Otherwise the warehouse is left empty so that the trade load can fill it.
            int sales_refund_default_return_warehouse = LDB.Cfg.Get("sales_refund_default_return_warehouse", 0);
            if (sales_refund_default_return_warehouse != 0 && !LDB.Cfg.Get("refund_warehouse_from_trade", false))
            {
                Q("[field=return_warehouse_id]").SetValue(sales_refund_default_return_warehouse);
            }
            // A non-zero stored choice restores the checkbox. SaveOrder writes the current value
            // back after each successful save.
            int choose_logistics_by_deliver = LDB.Cfg.Get("choose_logistics_by_deliver", 0);
            if (choose_logistics_by_deliver != 0)
            {
                Q("#choose_logistics_by_deliver").SetValue(choose_logistics_by_deliver);
            }

            // A window opened with no arguments starts blank. OnRefundTypeChange arranges tabs and
            // detail lines for whatever type #type_list shows by default.
            if (args == null)
            {
                OnRefundTypeChange();
                return;
            }

            // A launch from this source marks the window isFx before any load. A trade load can
            // still change that from the trade's platform.
            if (args.FromType == (int)SALE_FROM_TYPE.FX)
            {
                isFx = true;
            }
            // The branches are checked in priority order: saved refund, then platform order
            // number, then a single trade, then several trades, then a pre-stockin id alone. Only
            // the first match runs.
            if (args.RefundId > 0)
            {
                refundId = args.RefundId;
                LoadSalesRefund(refundId);
            }
            else if (!string.IsNullOrEmpty(args.SrcOid))
            {
                //平台号+外部订单号
                if (args.Type > 0)
                {
                    // The type is set before the goods are loaded so that ChangeRefundType can
                    // arrange the tabs. No amounts are refreshed here because the loader refreshes
                    // them afterwards.
                    Q("#type_list").SetValue(args.Type);
                    ChangeRefundType(args.Type, false/*refreshAmount*/);
                }

                // Return logistics passed by the caller fill the logistics section. The logistics
                // number is copied only together with a name.
                if (!string.IsNullOrEmpty(args.ReturnLogisitcsName))
                {
                    Q("[field=return_logistics_name]").SetValue(args.ReturnLogisitcsName);
                    Q("[field=return_logistics_no]").SetValue(args.ReturnLogisitcsNO);
                }

                // The server resolves the platform and its external order number into trade order
                // ids. Goods default to guarantee refunds unless the type is exchange, and
                // swapTips is off, so the multi-trade check is not shown at load.
                List<int> tradeOrderIdList = (List<int>)DB.Call("aftersales.refund.Refund.getTradeOrderIdList", args.PlatformId, args.SrcOid);
                LoadRefundByTradeOrderList(args.TradeId, tradeOrderIdList, args.Type != RefundType.REFUND_TYPE_SWAP_GOODS/*isGuarantee*/, false, 0);
            }
            else if (args.TradeId > 0)
            {
                if (args.Type > 0)
                {
                    Q("#type_list").SetValue(args.Type);
                    ChangeRefundType(args.Type, false/*refreshAmount*/);
                }

                // For a plain trade launch every order of the trade is loaded, except the orders
                // whose refund has already succeeded.
                LoadRefundByTradeOrderList(args.TradeId, null, args.Type != RefundType.REFUND_TYPE_SWAP_GOODS/*isGuarantee*/, false, 0, true/*excludeRefundSuccessOrder*/);
            }
            else if (args.TradeIdList.Count > 0)
            {
                /* 预退货入库 可以对多个订单的货品下退款单 */
                if (args.Type > 0)
                {
                    Q("#type_list").SetValue(args.Type);
                    ChangeRefundType(args.Type, false/*refreshAmount*/);
                }
                // Pre-stockin launches take their warehouse from the arguments. The first trade id
                // only decides the trade-level data, while the goods come from the listed trade
                // orders together with the pre-stockin id.
                Q("[field=return_warehouse_id]").SetValue(args.PreWarehouseID);
                int tid = args.TradeIdList.First(); /* 取一个订单 判断订单类型  */
                LoadRefundByTradeOrderList(tid, args.TradeOrderIdList, args.Type != RefundType.REFUND_TYPE_SWAP_GOODS/*isGuarantee*/, false, args.PreStockinID);
            }
            else if (args.PreStockinID > 0)
            {
                if (args.Type > 0)
                {
                    Q("#type_list").SetValue(args.Type);
                    ChangeRefundType(args.Type, false/*refreshAmount*/);
                }
                // With only a pre-stockin id the warehouse is preset and no goods are loaded. The
                // user adds them later through trade selection.
                Q("[field=return_warehouse_id]").SetValue(args.PreWarehouseID);
            }

            // The list value is read after any load, because a loader may have forced the type
            // away from exchange. The field is set to args.Type even when that is 0.
            int type = Q("#type_list").IntegerValue;
            refundType = args.Type;
            if (type == RefundType.REFUND_TYPE_RETURN_GOODS || type == RefundType.REFUND_TYPE_REFUND_NOT_RETURN)
            {
                // The button that spreads refund amounts is shown only for return-goods and
                // refund-without-return types. OnRefundTypeChange keeps the same rule.
                Q("#btn_share_main_refund_amount").SetStyleAttr("display","block");
            }
            if (!hasGoodsCostRight)
            {
                // Without the cost right, every checked_cost_price cell loses its editable marker
                // and shows a no-permission text. SaveOrder recognises that text and sends the
                // stored value instead.
                A("[field='checked_cost_price']").ForEach(el =>
                {
                    el.RemoveAttr("edit_td")
                        .SetText("无权限");
                });
            }

            // Run again because the loaders can change isFx after the first toggling of the check
            // button and flag controls.
            FxModifyAction();

            // An archived trade closes the window with IDNO, so the caller can tell it apart from
            // a completed save, which closes with IDOK.
            if (tradeFile)
            {
                EndDialog(Window.IDNO);
            }
            else
            {
                WindowExtension.Maximize(this);
            }
        }

        /// <summary>
        /// Any receiver or buyer field whose shown value contains an asterisk is treated as masked.
        /// It is flagged fuzzy and set read-only until OnShowUnFuzzyInfo reveals it. Fields without
        /// an asterisk keep the state they already had.
        /// </summary>
        private void UpdatePhoneFuzzy()
        {
            // 收货人信息脱敏
            Element be = refundInfo.Field("buyer_nick");
            // The buyer nick is read from the refund section, and the four receiver fields below
            // are read from the swap section.
            string buyerNick = be.StringValue;
            if (buyerNick.Contains("*"))
            {
                be.SetAttr("fuzzy", true)
                  .SetState(ElementState.STATE_READONLY, 0);
            }

            Element rem = swapInfo.Field("receiver_mobile");
            string mobile = rem.StringValue;
            if (mobile.Contains("*"))
            {
                rem.SetAttr("fuzzy", true)
                  .SetState(ElementState.STATE_READONLY, 0);
            }

            Element ret = swapInfo.Field("receiver_telno");
            string telno = ret.StringValue;
            if (telno.Contains("*"))
            {
                ret.SetAttr("fuzzy", true)
                  .SetState(ElementState.STATE_READONLY, 0);
            }

            Element rea = swapInfo.Field("receiver_address");
            string address = rea.StringValue;
            if (address.Contains("*"))
            {
                rea.SetAttr("fuzzy", true)
                  .SetState(ElementState.STATE_READONLY, 0);
            }

            Element rn = swapInfo.Field("receiver_name");
            string name = rn.StringValue;
            if (name.Contains("*"))
            {
                rn.SetAttr("fuzzy", true)
                  .SetState(ElementState.STATE_READONLY, 0);
            }
        }

        /// <summary>
        /// Fills the whole window from a saved refund. It binds the sections and grids, finds the
        /// first trade, and applies locks by refund type, status and from_type. It then recomputes
        /// goods counts and masking. If the trade is missing it returns early, and the caller
        /// closes the window.
        /// </summary>
        private void LoadSalesRefund(int refundId)
        {
            SetTitle("修改退款单");
            this.refundId = refundId;
            // Both sources are set to "refund" so that revealing and saving refer to the refund's
            // own stored contact data until another source replaces them.
            this.phoneFrom = "refund";
            this.plainFrom = "refund";
            Row refund = DB.Row("aftersales.refund.Refund.get", refundId);

            int fromType = refund["from_type"].ToInteger();
            // Only these two from_type values set isFx. This method does not clear the flag that
            // OnLoad may already have set.
            if (fromType == (int)SALE_FROM_TYPE.SHOP_OPEN_API || fromType == (int)SALE_FROM_TYPE.FX) isFx = true;
            // This local refundType hides the field of the same name, so the field keeps its
            // earlier value while this method runs.
            int refundType = refund["type"].ToInteger();
            int stockinStatus = refund["stockin_status"].ToInteger();
            status = refund["status"].ToInteger();
            customerId = refund["customer_id"].ToInteger();
            versionId = refund["version_id"].ToInteger();

            refundInfo.Bind(refund, string.Empty, "aftersales.refund.Refund.get");
            // platform_id and tid are reset as data without marking them changed. The exchange
            // branch below replaces them with the real swap order values.
            swapInfo.Bind(refund, string.Empty, "aftersales.refund.Refund.get")
                    .SetData("platform_id", 0, update: false)
                    .SetData("tid", string.Empty, update: false);
            // The phone inputs get the same input filter that the trade loader and the address
            // picker use.
            swapInfo.Field("receiver_mobile").SetAttr("filter", "+*0~9");
            swapInfo.Field("receiver_telno").SetAttr("filter", "+*0~9");
            logisticsInfo.Bind(refund, string.Empty, "aftersales.refund.Refund.get");
            // Return rows come from the refund's saved orders. The loop records the first trade id
            // as tradeId and collects every distinct trade id for the multi-trade check.
            returnList.DbBind("aftersales.refund.Refund.getOrderAdapterNoPage", refundId);
            returnList.Rows().ForEach(tr =>
            {
                int id = tr.GetData("trade_id", 0);
                if (id > 0 && tradeId == 0)
                {
                    tradeId = id;
                }

                if (id > 0 && !tradeIdList.Contains(id))
                {
                    tradeIdList.Add(id);
                }

                if (isFx)
                {
                    // For isFx documents each returned row's guarantee flag is locked, so the user
                    // cannot change its guarantee type.
                    tr.Field("is_guarantee").SetState(ElementState.STATE_DISABLED);
                }
            });

            // Everything after this point needs the trade. An empty result marks the trade
            // archived, alerts the user and skips the rest of the setup.
            Row trade = DB.Row("sales.TradeQuery.get", tradeId);
            if (trade == null || trade.Count == 0)
            {
                tradeFile = true;
                Alert("订单已归档");
                return;
            }
            decodePlatformId = trade["shop_platform_id"].ToInteger();

            // When stockin_status is above 1 the return warehouse is locked.
            if (stockinStatus > 1)
            {
                Q("[field=return_warehouse_id]").SetState(ElementState.STATE_DISABLED);
            }

            /* 售前退货 不允许再修改退货类型 */
            if (refundType == RefundType.REFUND_TYPE_REFUND)
            {
                Q("[field=type]").SetState(ElementState.STATE_DISABLED);
            }

            if (refundType == RefundType.REFUND_TYPE_SWAP_GOODS)
            {
                // An exchange shows both the swap-out and return sections. The saved swap order
                // then replaces the receiver data that came from the refund.
                Q("body").RemoveAttr("no_swap");
                Q("body").RemoveAttr("no_back");

                IDictionary<string, object> newExchgInfo = (IDictionary<string, object>)DB.Call("aftersales.refund.Refund.getSwapOrder", refundId);
                swapInfo.Bind(newExchgInfo);

                int platformId = newExchgInfo["platform_id"].ToInteger();
                // A negative platform_id on the swap order marks the exchange as platform-created.
                // This disables the shop and type selectors and changes how later receive lines
                // are flagged.
                if (platformId < 0)
                {
                    platformExchange = true;
                }

                if (platformExchange)
                {
                    Q("#swap_shop_list").SetState(ElementState.STATE_DISABLED);
                    Q("#type_list").SetState(ElementState.STATE_DISABLED);
                }

                // The swap order's real platform and tid are kept as data, because SaveOrder reads
                // them from there into swapRow.
                swapInfo.SetData("platform_id", newExchgInfo["platform_id"])
                        .SetData("tid", newExchgInfo["tid"]);
                // The goods and postage amounts are taken from the saved swap order rather than
                // recomputed, since no refresh runs in this method.
                refundInfo.Field("goods_amount").SetValue(ModelUtils.ToAmount(newExchgInfo["goods_amount"]));
                refundInfo.Field("post_amount").SetValue(ModelUtils.ToAmount(newExchgInfo["post_amount"]));

                swapoutList.DbBind("aftersales.refund.Refund.getSwapGoodsAdapter", refundId);

                Q("#swap_warehouse_list").SetValue(newExchgInfo["warehouse_id"]);
                Q("#swap_shop_list").SetValue(newExchgInfo["shop_id"]);

                // Print and service remarks can be edited only while the refund waits for
                // checking.
                if (status != RefundStatus.STATUS_WAIT_CHECK)
                {
                    Q("#swap_print_remark").SetState(ElementState.STATE_DISABLED);
                    Q("#swap_cs_remark").SetState(ElementState.STATE_DISABLED);
                }

                // This mode locks everything about the returned goods and opens the swap-out tab,
                // so only the exchange details can change.
                if (args.OnlyChangeSwapInfo)
                {
                    Q("div[name=return_goods]").SetState(ElementState.STATE_DISABLED);
                    Q("#return_list").SetState(ElementState.STATE_DISABLED);
                    Q("#btn_sel_trade").SetState(ElementState.STATE_DISABLED);
                    Q("#type_list").SetState(ElementState.STATE_DISABLED);
                    Element bottom_tabs = Q("#bottom_tabs");
                    bottom_tabs.Xcall("select", "swapout_goods");
                }
            }
            else
            {
                // 售后 退货 允许添加流水
                Q("body").SetAttr("no_swap", string.Empty);
                // Only the return-goods type keeps the return section visible. Other non-exchange
                // types hide it through the no_back attribute.
                if (refundType == RefundType.REFUND_TYPE_RETURN_GOODS)
                {
                    Q("body").RemoveAttr("no_back");
                }
                else
                {
                    Q("body").SetAttr("no_back", string.Empty);
                }
            }

            // Detail lines are bound by args.RefundId, which is the same id as refundId here
            // because OnLoad is the only caller.
            detailList.DbBind("aftersales.refund.Refund.getAmountDetailAdapter", args.RefundId);
            // Each detail line is either a refund (is_return) or a receipt, so the unused amount
            // column is blanked and locked to match the flag.
            foreach (Element tr in detailList.Rows())
            {
                bool isReturn = tr.Field("is_return").BoolValue;
                if (!isReturn)
                {
                    tr.Field("refund_amount").SetValue(string.Empty);
                }
                else
                {
                    tr.Field("receive_amount").SetValue(string.Empty);
                }
                // Guarantee lines have no bank account, so their account fields are cleared and
                // locked.
                if (tr.Field("is_guarantee").BoolValue)
                {
                    SetBankAccountState(tr, true);
                }
                tr.Field("refund_amount").ChangeState(!isReturn, ElementState.STATE_DISABLED);
                tr.Field("receive_amount").ChangeState(isReturn, ElementState.STATE_DISABLED);// 不需要判断是否是担保

                int itemType = tr.Field("refund_type").IntegerValue;
                if ((itemType == (int)REFUND_ITEM_TYPE.FX_ORDER_PIECEWORK_REBATE
                    || itemType == (int)REFUND_ITEM_TYPE.CUSTOMER_RETURN_STOCKIN)
                    && tr.GetData("is_auto", false))
                {
                    tr.SetState(ElementState.STATE_DISABLED);
                }
            }

            // Any status other than waiting for check, agreed or cancelled makes the document
            // read-only: sections and grids are disabled, and edit buttons and the command bar are
            // hidden.
            if (status != RefundStatus.STATUS_WAIT_CHECK && status != RefundStatus.STATUS_AGREE && status != RefundStatus.STATUS_CANCEL)
            {
                ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#refund_info,#swap_info,#logistics_info");
                ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#return_list,#swapout_list,#detail_list,#swap_shop_list,#swap_warehouse_list");
                ForEach(e => e.SetStyleAttr("display", "none"), "#btn_del_refund,#btn_add_spec,#btn_add_suite,#btn_del,#btn_copy_goods,#btn_add_detail,#btn_del_detail");
                Q(".cmdbar").SetStyleAttr("display", "none");
            }
            else if (status != RefundStatus.STATUS_WAIT_CHECK)
            {
                Q("#btn_check").SetStyleAttr("display", "none");
            }

            // For from_type 3 and 4 the type selector and the guarantee flags are locked. With 3,
            // row deletion and refund quantities are locked too.
            int fromTypeData = refundInfo.GetData("from_type", 0);
            if (fromTypeData == 3)
            {
                ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#type_list,#btn_del_refund,[field=refund_num],[field=is_guarantee]");
                ForEach(e => e.SetStyleAttr("display", "none"), string.Empty);
            }
            if (fromTypeData == 4)
            {
                ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#type_list,[field=is_guarantee]");
                ForEach(e => e.SetStyleAttr("display", "none"), string.Empty);
            }

            // Settle mode marks the body so that the view can adjust, and opens the refund detail
            // tab where settlement is done.
            if (args.IsSettle)
            {
                Q("body").SetAttr("settle", string.Empty);
                Element bottom_tabs = Q("#bottom_tabs");
                bottom_tabs.Xcall("select", "refund_detail");
            }

            /* 入库数量 */
            decimal goodsKindNum = new decimal(0);
            List<string> goodsKindList = new List<string>();
            foreach (Element item in returnList.Rows())
            {
                goodsKindNum += item.Field("refund_num").DecimalValue;
                var cur_tag = item.Field("spec_no").StringValue;
                if (!goodsKindList.Contains(cur_tag))
                {
                    goodsKindList.Add(cur_tag);
                }
            }
            refundInfo.Field("refund_goods_count").SetValue(ModelUtils.ToGoodsNum(goodsKindNum));
            refundInfo.Field("goods_kind_count").SetValue(ModelUtils.ToGoodsNum(goodsKindList.Count));
            // These run last because isFx and the bound receiver values were only settled by the
            // steps above.
            FxModifyAction();
            UpdatePhoneFuzzy();
        }

        /// <summary>
        /// 关闭错误列表窗口
        /// </summary>
        private void CloseErrorList()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(Window.IDOK);
                // The reference is cleared after closing, so a second call does nothing.
                errorWin = null;
            }
        }

        protected override void OnUnload()
        {
            // Closes the error list window when this window closes, so the error list does not
            // stay open after the window it belongs to is gone.
            CloseErrorList();
        }

        private void FxModifyAction()
        {
            // isFx documents hide the normal check button, lock the flag selector, and force the
            // duplicate-logistics-number option on. The else branch undoes each of these when isFx
            // is cleared.
            if (isFx)
            {
                Q("#btn_check").SetStyleAttr("display", "none");   // 供销审核逻辑跟原审核不同
                Q("#refund_flag").SetState(ElementState.STATE_DISABLED);   // 供销流水暂不支持标旗  
                Q("#no_duplicate_return_logistics_no").SetValue(true);//供销 则不允许 
                Q("#no_duplicate_return_logistics_no").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#btn_check").SetStyleAttr("display", "block");
                Q("#refund_flag").SetState(0, ElementState.STATE_DISABLED);
                Q("#no_duplicate_return_logistics_no").SetState(0, ElementState.STATE_DISABLED);
            }
        }

        [Event(Code = EventAttribute.MOUSE_DOWN_EVENT, Cmd = (uint)MouseEvents.DOWN,
            Target = "[field=receiver_mobile],[field=receiver_telno],[field=buyer_nick],[field=receiver_address],[field=receiver_name]")]
        void OnShowUnFuzzyInfo(Element e, MouseArguments evt)
        {
            // Only a click on the field's icon reveals data. A plain click inside the field is
            // ignored.
            if (!evt.IsOnIcon)
            {
                return;
            }

            // The short field name is used only by the address lookup in the single-field path.
            // The other queries receive the element's own field attribute.
            string field;
            if (e.Attr("field").Equals("receiver_mobile"))
            {
                field = "mobile";
            }
            else if (e.Attr("field").Equals("receiver_telno"))
            {
                field = "telno";
            }
            else if (e.Attr("field").Equals("buyer_nick"))
            {
                field = "nickname";
            }
            else if (e.Attr("field").Equals("receiver_name"))
            {
                field = "name";
            }
            else
            {
                field = "address";
            }

            // Platforms that are not in the limited list use one server call that returns all five
            // plain values, with an optional decrypt dialog. Platforms in the list reveal only the
            // clicked field.
            if (!ShopPlatformId.limitAllDecodePlatformList.Contains(decodePlatformId))
            {
                // The event id is fetched before the query and passed to the trade and refund
                // decrypt queries.
                string fxgEventId = Utils.CallFxgEventId();
                int reportType = 0;
                int decryptType = 0;
                int expireDate = 0;

                Row row = null;
                try
                {
                    switch (plainFrom)
                    {
                        case "trade":
                            // A positive report type means the user must choose a decrypt type and
                            // expiry in a dialog first. Cancelling it leaves every field
                            // unchanged.
                            reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "trade", tradeId);
                            if (reportType > 0)
                            {
                                DecryptSettingParam param = new DecryptSettingParam();
                                param.ReportType = reportType;
                                if (this.DoModal<DecryptSettingWindow, DecryptSettingParam>(null, param, null) == Window.IDOK)
                                {
                                    decryptType = param.DecryptType;
                                    expireDate = param.ExpireDate;
                                }
                                else
                                { return; }
                            }
                            row = DB.Row("sales.TradeQuery.getAllPlainInfo", tradeId, e.Attr("field"), decryptType, expireDate, fxgEventId);
                            break;
                        case "refund":
                            reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "refund", args.RefundId);
                            if (reportType > 0)
                            {
                                DecryptSettingParam param = new DecryptSettingParam();
                                param.ReportType = reportType;
                                if (this.DoModal<DecryptSettingWindow, DecryptSettingParam>(null, param, null) == Window.IDOK)
                                {
                                    decryptType = param.DecryptType;
                                    expireDate = param.ExpireDate;
                                }
                                else
                                { return; }
                            }
                            // The refund path works the same way as the trade path, but it is
                            // keyed by the launch refund id.
                            row = DB.Row("aftersales.refund.Refund.getAllUnFuzzyDetailInfo", args.RefundId, e.Attr("field"), decryptType, expireDate, fxgEventId);
                            break;
                        case "address":
                            // Picked addresses need no dialog. The address query is passed only
                            // the address id and the field attribute.
                            row = DB.Row("crm.Customer.getAddressAllUnFuzzyInfo", addressId, e.Attr("field"));
                            break;
                        // An empty source means no trade, refund or address has been loaded yet,
                        // so there is nothing to reveal.
                        default:
                            return;
                    }
                }
                catch (System.Exception exc)
                {
                    /* 异常则恢复显示未加密前的样子*/
                    Q("[field=buyer_nick]").RemoveAttr("changed").RemoveAttr("fuzzy");
                    Q("[field=receiver_name]").SetState(0, ElementState.STATE_READONLY).RemoveAttr("changed").RemoveAttr("fuzzy");
                    Q("[field=receiver_address]").SetState(0, ElementState.STATE_READONLY).RemoveAttr("changed").RemoveAttr("fuzzy");
                    Q("[field=receiver_mobile]").SetState(0, ElementState.STATE_READONLY).RemoveAttr("changed").RemoveAttr("fuzzy");
                    Q("[field=receiver_telno]").SetState(0, ElementState.STATE_READONLY).RemoveAttr("changed").RemoveAttr("fuzzy");
                    // On failure every receiver field becomes editable and loses its fuzzy mark,
                    // so the user can type new values instead of being stuck with masked text.
                    A(".show_plain").ForEach(o => o.RemoveAttr("fuzzy"));
                    Alert(exc.Message);
                    return;
                }

                // Success fills all five fields from the returned row, whichever icon was clicked.
                // The changed attribute is removed so the revealed values do not count as user
                // edits.
                Q("[field=buyer_nick]").SetValue(row["buyer_nick"]).RemoveAttr("changed").RemoveAttr("fuzzy");
                Q("[field=receiver_name]").SetState(0, ElementState.STATE_READONLY).SetValue(row["receiver_name"]).RemoveAttr("changed").RemoveAttr("fuzzy");
                Q("[field=receiver_address]").SetState(0, ElementState.STATE_READONLY).SetValue(row["receiver_address"]).RemoveAttr("changed").RemoveAttr("fuzzy");
                // The filter is removed before the value is set and applied again afterwards. The
                // mobile and telephone fields each get their own filter pattern back.
                Q("[field=receiver_mobile]").RemoveAttr("filter").SetState(0, ElementState.STATE_READONLY).SetValue(row["receiver_mobile"]).RemoveAttr("changed").RemoveAttr("fuzzy").SetAttr("filter", "*0~9");
                Q("[field=receiver_telno]").RemoveAttr("filter").SetState(0, ElementState.STATE_READONLY).SetValue(row["receiver_telno"]).RemoveAttr("changed").RemoveAttr("fuzzy").SetAttr("filter", "*0~9-+");
                A(".show_plain").ForEach(o => o.RemoveAttr("fuzzy"));
            }
            else
            {
                // In the single-field path, trade and refund values go through GetPlainText.
                // Address values come straight from the address query.
                string plainText = string.Empty;
                bool isDectype = true;
                switch (plainFrom)
                {
                    case "trade":
                        plainText = GetPlainText("sales.TradeQuery.getTradePlain", tradeId, e.Attr("field"));
                        break;
                    case "refund":
                        plainText = GetPlainText("aftersales.refund.Refund.getRefundPlain", args.RefundId, e.Attr("field"));
                        break;
                    case "address":
                        plainText = (string)DB.Call("crm.Customer.getAddressUnFuzzyInfo", addressId, field,0,0,string.Empty);
                        break;
                    default:
                        isDectype = false;
                        break;
                }
                // Phone fields get their filter back and are unlocked. The buyer nick only loses
                // its fuzzy mark and keeps its read-only state. Other fields are unlocked.
                if (isDectype)
                {
                    field = e.Attr("field");
                    if (field.Equals("receiver_mobile") || field.Equals("receiver_telno"))
                    {
                        e.RemoveAttr("filter").SetState(0, ElementState.STATE_READONLY).SetValue(plainText).RemoveAttr("fuzzy").SetAttr("filter", "+*0~9");
                    }
                    else if (field.Equals("buyer_nick"))
                    {
                        e.SetValue(plainText).RemoveAttr("fuzzy");
                    }
                    else
                    {
                        e.SetState(0, ElementState.STATE_READONLY).SetValue(plainText).RemoveAttr("fuzzy");
                    }
                }
            }
        }

        /// <summary>
        /// Asks the given query for one field's stored value. When the row's pdd_decode flag is
        /// false, pwd is already the shown text. Otherwise, shop_id, tid, pwd, field and account go
        /// to Utils.CallPddGetPlain, and its result is returned.
        /// </summary>
        private string GetPlainText(string methods, int sourceId, string field)
        {
            string plainText;
            IDictionary<string, object> row = (IDictionary<string, object>)DB.Call(methods, sourceId, field,0,0,string.Empty);
            if (!row["pdd_decode"].ToBool())
            {
                plainText = row["pwd"].ToString();
            }
            else
            {
                plainText = Utils.CallPddGetPlain(row["shop_id"].ToString(), row["tid"].ToString(), row["pwd"].ToString(), row["field"].ToString(), row["account"].ToString(), "0");
            }

            return plainText;
        }

        /** 规格替换 */
        [GotFocus("#swapout_list [delay_fill]"), UpdatePopupUI("#swapout_list [delay_fill]")]
        void OnLoadSpecName(Element e)
        {
            // The spec dropdown in a swap-out row is filled only once, on first focus or popup.
            // The loaded attribute marks a dropdown that is already filled.
            if (e.AttrExists("loaded"))
            {
                return;
            }

            int targetType = e.SelectParent("tr", 0).GetData("target_type", 0);
            // Only single-spec rows have a spec list to offer. The row's current spec is looked up
            // to find its goods, and FillDelay lists that goods' specs.
            if (targetType == (int)REFUND_GOODS_TYPE.GOODS_SPEC)
            {
                int specId = e.SelectParent("tr", 0).GetData("target_id", 0);
                Row row = DB.Row("goods.GoodsSpec.get", specId);
                int goodsId = row["goods_id"].ToInteger();
                e.FillDelay(goodsId);
            }
        }

        [SelectChanged("[field=return_warehouse_id]")]
        void OnChangeReturnWarehouse(Element e)
        {
            // The picked warehouse becomes the stored default. OnLoad and the from-trade checkbox
            // read it back.
            LDB.Cfg["sales_refund_default_return_warehouse"] = e.IntegerValue;
        }

        [Click("#refund_warehouse_from_trade")]
        void OnRefundWarehouseFromTrade(Element e)
        {
            // The option is saved at once. The warehouse field then switches between the trade's
            // warehouse (0 until a trade is loaded) and the stored default.
            LDB.Cfg["refund_warehouse_from_trade"] = e.BoolValue;
            if (e.BoolValue)
            {
                Q("[field=return_warehouse_id]").SetValue(returnWarehouseId);
            }
            else
            {
                int sales_refund_default_return_warehouse = LDB.Cfg.Get("sales_refund_default_return_warehouse", 0);
                Q("[field=return_warehouse_id]").SetValue(sales_refund_default_return_warehouse);
            }
        }

        /** 订单备注 */
        [MouseEvent("#remark_title", (uint)(MouseEvents.DOWN | MouseEvents.DCLICK))]
        void OnModifyRemark(Element e, MouseArguments evt)
        {
            // Only the icon part of the remark title opens the editor.
            if (!evt.IsOnIcon)
            {
                return;
            }

            ModifyRemark();
        }

        public void ModifyRemark()
        {
            /* 强制执行业务操作 */
            this.BatchForce(forcePwd =>
            {
                RefundRemarkParams param = new RefundRemarkParams();
                param.Remark = Q("#remark_title").StringValue;
                if (this.DoModal<RefundRemarkWindow, RefundRemarkParams>(null, param, null) == Window.IDOK)
                {
                    Q("#remark_title").SetValue(param.Remark);
                }
            });
        }

        /** 货品备注 */
        [MouseEvent("#remark_detail_title", (uint)(MouseEvents.DOWN | MouseEvents.DCLICK))]
        void OnModifyDetailRemark(Element e, MouseArguments evt)
        {
            // Same icon-only rule as the order remark.
            if (!evt.IsOnIcon)
            {
                return;
            }

            ModifyDetailRemark();
        }

        public void ModifyDetailRemark()
        {
            /* 强制执行业务操作 */
            this.BatchForce(forcePwd =>
            {
                RefundDetailRemarkParams param = new RefundDetailRemarkParams();
                param.Remark = Q("#remark_detail_title").StringValue;
                if (this.DoModal<RefundDetailRemarkWindow, RefundDetailRemarkParams>(null, param, null) == Window.IDOK)
                {
                    Q("#remark_detail_title").SetValue(param.Remark);
                }
            });
        }

        /** 指定目标 */
        [SelectChanged("[field=target_id]")]
        void OnTargetIDChanged(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            // The row's data copy of target_id is kept in step with the selector, because later
            // duplicate checks match rows by data-target_id.
            tr.SetData("target_id", e.IntegerValue);
        }

        /** 退换类型 */
        [SelectChanged("#type_list")]
        void OnRefundTypeChange()
        {
            // Applies a new refund type. It rejects exchange for isFx, records the accepted type,
            // clears guarantee flags on returns when switching to exchange and takes the receiver
            // from the trade, rearranges tabs, and then rebuilds the detail lines.
            int type = Q("#type_list").IntegerValue;

            //供销订单不可改为换货类型
            if (isFx && type == RefundType.REFUND_TYPE_SWAP_GOODS)
            {
                Alert("供销+订单不可创建换货类型退换单");
                // The list is put back to the last accepted type, and nothing else changes.
                Q("#type_list").SetValue(refundType);
                return;
            }

            refundType = type;
            if (type == RefundType.REFUND_TYPE_RETURN_GOODS || type == RefundType.REFUND_TYPE_REFUND_NOT_RETURN)
            {
                Q("#btn_share_main_refund_amount").SetStyleAttr("display","block");
            }
            else
            {
                Q("#btn_share_main_refund_amount").SetStyleAttr("display", "none");
            }

            // The decrypt source goes back to the data source. The exchange branch below moves it
            // to "trade" when it rebinds the receiver from the trade.
            plainFrom = phoneFrom;
            if (type == RefundType.REFUND_TYPE_SWAP_GOODS)
            {
                foreach (Element tr in returnList.Rows())
                {
                    tr.Field("is_guarantee").SetValue(false);/*担保所有退货 改换 强行去掉 担保 标志位*/
                }

                // Switching to exchange records the document as manually added. This from_type is
                // what SaveOrder sends, and it lifts the forced-guarantee rule for from_type 3 and
                // 4 in OnClickAddDetail.
                refundInfo.SetData("from_type", (int)SALE_FROM_TYPE.MANUAL_ADD);
                // With a known trade, the swap receiver, shop and warehouse come from that trade.
                // The service remark is cleared, and masking is checked again for the new values.
                if (tradeId > 0)
                {
                    Row trade = DB.Row("sales.TradeQuery.get", tradeId);
                    swapInfo.Bind(trade)
                            .SetData("platform_id", 0, update: false)
                            .SetData("tid", string.Empty, update: false);
                    swapInfo.Field("cs_remark").SetValue(string.Empty);
                    decodePlatformId = trade["shop_platform_id"].ToInteger();

                    Q("#swap_shop_list").SetValue(trade["shop_id"]);
                    Q("#swap_warehouse_list").SetValue(trade["warehouse_id"]);
                    UpdatePhoneFuzzy();
                    plainFrom = "trade";
                }

                // An exchange that covers goods from several trades is checked by the server, and
                // any message it returns is shown as a warning only.
                if (tradeIdList.Count > 1 && type == RefundType.REFUND_TYPE_SWAP_GOODS)
                {
                    //换出订单创建前的校验
                    object ret = DB.Call("aftersales.refund.Refund.refundInfoCheck", tradeIdList, null);
                    if (ret != null)
                    {
                        Alert(ret.ToString());
                    }
                }
            }

            // The layout changes first without refreshing. Refund lines are rebuilt without
            // totals, and the swap refresh then recomputes all totals once at the end.
            ChangeRefundType(type, false/*refreshAmount*/);
            RefreshByRefundGoods(false/*refreshAmount*/);
            RefreshBySwapGoods(true/*refreshAmount*/);
        }

        /// <summary>
        /// 改变退活类型引发 页面的UI改变
        /// </summary>
        /// <param name="type"></param>
        /// <param name="refreshAmount"></param>
        void ChangeRefundType(int type, bool refreshAmount)
        {
            // Exchange shows both goods sections. Any other type switches to the return tab, hides
            // the swap section, empties the swap-out list, zeroes postage and removes the
            // unguaranteed postage receive line.
            if (type == RefundType.REFUND_TYPE_SWAP_GOODS)
            {
                Q("body").RemoveAttr("no_swap");
                Q("body").RemoveAttr("no_back");
            }
            else
            {
                Element bottom_tabs = Q("#bottom_tabs");
                bottom_tabs.Xcall("select", "return_goods");

                Q("body").SetAttr("no_swap", string.Empty);
                // Only return-goods keeps the returned-goods section visible. Refund-only types
                // hide it too.
                if (type == RefundType.REFUND_TYPE_RETURN_GOODS)
                {
                    Q("body").RemoveAttr("no_back");
                }
                else
                {
                    Q("body").SetAttr("no_back", string.Empty);
                }
                swapoutList.ListViewClear();
                Element post_amount = refundInfo.Field("post_amount");
                post_amount.SetValue(ModelUtils.ZeroAmount);
                // With a postage of 0, UpdatePostage destroys the existing postage receive line
                // instead of setting it to zero.
                UpdatePostage(0);
            }
            // Callers that refresh the swap side themselves pass false to avoid a second
            // recompute.
            if (refreshAmount)
            {
                RefreshBySwapGoods(true);
            }
        }

        private void RefreshByRefundGoods(bool refreshAmount)
        {
            decimal sum_guarantee_amount = new decimal(0);
            decimal sum_direct_amount = new decimal(0);
            // tradeIdList is rebuilt here from the rows actually shown, so deletions and changes
            // of goods are reflected in the multi-trade check.
            tradeIdList.Clear();

            foreach (Element tr in returnList.Rows())
            {
                decimal amount = tr.Field("refund_amount").DecimalValue;
                if (tr.Field("is_guarantee").BoolValue)
                {
                    sum_guarantee_amount += amount;
                }
                else
                {
                    sum_direct_amount += amount;
                }

                int id = tr.GetData("trade_id", 0);
                if (id > 0 && !tradeIdList.Contains(id))
                {
                    tradeIdList.Add(id);
                }
            }


            /* 支付流水更新 */
            int count = detailList.ChildrenCount;
            /* 倒序遍历 */
            for (int i = (count - 1); i > 0; --i)
            { /* 货品流水 不能动邮费流水 和直接退款的流水 */
                Element tr = detailList.Child(i);
                if (tr.Field("refund_type").IntegerValue == (int)REFUND_ITEM_TYPE.GOODS && tr.Field("is_return").BoolValue && tr.Field("is_guarantee").BoolValue)
                {
                    decimal iamount = tr.Field("refund_amount").DecimalValue;
                    if (sum_guarantee_amount >= iamount)
                    {
                        sum_guarantee_amount -= iamount;
                    }
                    else
                    {
                        tr.Destroy(update: true); /* 由于退款金额不断的变化 导致清零的退款流水需要删除 而不是修改 */
                    }
                }
            }

            // A remainder is left when the kept lines total less than the goods sum. It goes onto
            // the last matching line, or onto a new one if every line was destroyed or none
            // existed.
            if (sum_guarantee_amount > new decimal(0))
            {
                bool bFeeItemExist = false;

                count = detailList.ChildrenCount;
                /* 倒序遍历 */
                for (int i = (count - 1); i > 0; --i)
                {
                    Element tr = detailList.Child(i);
                    if (tr.Field("refund_type").IntegerValue == (int)REFUND_ITEM_TYPE.GOODS && tr.Field("is_return").BoolValue && tr.Field("is_guarantee").BoolValue)
                    {
                        bFeeItemExist = true;
                        if (sum_guarantee_amount > new decimal(0))
                        {
                            decimal sum_amount = tr.Field("refund_amount").DecimalValue;
                            tr.Field("refund_amount").SetValue(ModelUtils.ToAmount(sum_amount + sum_guarantee_amount));
                            // 修改
                        }
                        else
                        {
                            tr.Destroy(update: true); /* 由于退款金额不断的变化 导致清零的退款流水需要删除 而不是修改 */
                        }
                        break;
                    }
                }

                if (!bFeeItemExist)
                {
                    if (sum_guarantee_amount > new decimal(0))
                    {
                        //添加
                        Element detail = Q("#detail_list_temp > tr").Clone();
                        detailList.Append(detail, true);
                        detail.Field("account_id").SetState(ElementState.STATE_DISABLED);
                        detail.Field("pay_account").SetState(ElementState.STATE_DISABLED);
                        detail.Field("account_bank").SetState(ElementState.STATE_DISABLED);
                        detail.Field("account_name").SetState(ElementState.STATE_DISABLED);
                        detail.Field("receive_amount").SetValue(string.Empty)
                                                    .SetState(ElementState.STATE_DISABLED);
                        detail.Field("is_guarantee").SetValue(true);
                        detail.Field("refund_type").SetValue((int)REFUND_ITEM_TYPE.GOODS);
                        detail.Field("refund_amount").SetValue(ModelUtils.ToAmount(sum_guarantee_amount));
                    }
                }
            }

            /* 支付流水更新 */
            count = detailList.ChildrenCount;
            /* 倒序遍历 */
            for (int i = (count - 1); i > 0; --i)
            { /* 货品流水 不能动邮费流水 和担保退款的流水 */
                Element tr = detailList.Child(i);
                if (tr.Field("refund_type").IntegerValue == (int)REFUND_ITEM_TYPE.GOODS && tr.Field("is_return").BoolValue && !tr.Field("is_guarantee").BoolValue)
                {
                    decimal iamount = tr.Field("refund_amount").DecimalValue;
                    if (sum_direct_amount >= iamount)
                    {
                        sum_direct_amount -= iamount;
                    }
                    else
                    {
                        tr.Destroy(update: true); /* 由于退款金额不断的变化 导致清零的退款流水需要删除 而不是修改 */
                    }
                }
            }

            // The direct (non-guarantee) rows go through the same keep, destroy and top-up pass,
            // using their own sum.
            if (sum_direct_amount > new decimal(0))
            {
                bool bFeeItemExist = false;

                count = detailList.ChildrenCount;
                /* 倒序遍历 */
                for (int i = (count - 1); i > 0; --i)
                {
                    Element tr = detailList.Child(i);
                    if (tr.Field("refund_type").IntegerValue == (int)REFUND_ITEM_TYPE.GOODS && tr.Field("is_return").BoolValue && !tr.Field("is_guarantee").BoolValue)
                    {
                        bFeeItemExist = true;
                        if (sum_direct_amount > new decimal(0))
                        {
                            decimal sum_amount = tr.Field("refund_amount").DecimalValue;
                            tr.Field("refund_amount").SetValue(ModelUtils.ToAmount(sum_amount + sum_direct_amount));
                            // 修改
                        }
                        else
                        {
                            tr.Destroy(update: true); /* 由于退款金额不断的变化 导致清零的退款流水需要删除 而不是修改 */
                        }
                        break;
                    }
                }

                if (!bFeeItemExist)
                {
                    if (sum_direct_amount > new decimal(0))
                    {
                        //添加
                        Element detail = Q("#detail_list_temp > tr").Clone();
                        detailList.Append(detail, true);

                        detail.Field("account_id").SetState(ElementState.STATE_DISABLED);
                        detail.Field("pay_account").SetState(ElementState.STATE_DISABLED);
                        detail.Field("account_bank").SetState(ElementState.STATE_DISABLED);
                        detail.Field("account_name").SetState(ElementState.STATE_DISABLED);
                        detail.Field("receive_amount").SetValue(string.Empty)
                                                    .SetState(ElementState.STATE_DISABLED);
                        // Direct lines are not flagged guarantee. Their bank fields are still
                        // locked until the user changes the guarantee flag, which lets
                        // SetBankAccountState unlock them.
                        detail.Field("is_guarantee").SetValue(false);
                        detail.Field("refund_type").SetValue((int)REFUND_ITEM_TYPE.GOODS);
                        detail.Field("refund_amount").SetValue(ModelUtils.ToAmount(sum_direct_amount));
                    }
                }
            }

            // For isFx documents the last rebate line found from the end is removed, and the
            // server builds the rebate lines again from the current return rows.
            if (isFx)//供销则创建结算款 其他订单不需要
            {
                count = detailList.ChildrenCount;
                //倒序遍历渠道结算金额
                for (int i = (count - 1); i > 0; --i)
                {
                    Element tr = detailList.Child(i);
                    if (tr.Field("refund_type").IntegerValue == (int)(REFUND_ITEM_TYPE.FX_ORDER_PIECEWORK_REBATE))
                    {
                        tr.Destroy(update: true);
                        break;
                    }
                }

                List<Dictionary<string, object>> returnGoodsList = new List<Dictionary<string, object>>();
                returnList.Rows().ForEach(element =>
                {
                    // The same fields that SaveOrder sends for returns are sent here, together
                    // with spec_id from row data, so the server can price the rebate.
                    Dictionary<string, object> row = element.Fields(true, "rec_id", "trade_order_id", "trade_id", "refund_num", "refund_amount", "is_guarantee", "remark", "platform_id", "oid", "num");
                    row.Add("spec_id", element.GetData("spec_id", 0));
                    row["spec_id"] = element.GetData("spec_id", 0);
                    returnGoodsList.Add(row);
                });
                //构建退款流水
                IList rowResult = (IList)DB.Call("aftersales.refund.Refund.buildFxAmountDetail", returnGoodsList);

                // Each rebate from the server becomes a locked, guarantee, receive-side line. Only
                // its receive_amount comes from the result, and a missing value becomes 0.
                foreach (IDictionary<string, object> row in rowResult)
                {
                    Element detail = Q("#detail_list_temp > tr").Clone();
                    detailList.Append(detail, true);
                    detail.Field("account_id").SetState(ElementState.STATE_DISABLED);
                    detail.Field("pay_account").SetState(ElementState.STATE_DISABLED);
                    detail.Field("account_bank").SetState(ElementState.STATE_DISABLED);
                    detail.Field("account_name").SetState(ElementState.STATE_DISABLED);
                    detail.Field("is_return").SetValue(0).SetState(ElementState.STATE_DISABLED);
                    detail.Field("refund_type").SetState(ElementState.STATE_DISABLED);
                    detail.Field("refund_amount").SetState(ElementState.STATE_DISABLED);
                    detail.Field("receive_amount").SetValue(ModelUtils.ToAmount(row["receive_amount"].ToDecimal(new decimal(0))));
                    detail.Field("is_guarantee").SetValue(true).SetState(ElementState.STATE_DISABLED);
                    detail.Field("refund_type").SetValue((int)(REFUND_ITEM_TYPE.FX_ORDER_PIECEWORK_REBATE));
                    detail.Field("refund_amount").SetValue(string.Empty).SetState(ElementState.STATE_DISABLED);

                }

            }
          
            // Totals are recomputed only on request. OnRefundTypeChange defers them to its final
            // swap refresh.
            if (refreshAmount)
            {
                RefreshByAmountDetail(true);
            }
        }

        /// <summary>
        /// Sums the swap-out totals and keeps a single goods receive line equal to that sum. The
        /// line is updated, destroyed at 0, or created when missing, and totals are recomputed
        /// afterwards if asked. For example, rows 2×30 and 1×40 give a receive line of 100.
        /// </summary>
        private void RefreshBySwapGoods(bool refreshAmount)
        {
            swapGoodsChange = true;
            decimal amount = new decimal(0);

            foreach (Element tr in swapoutList.Rows())
            {
                amount += tr.Field("total_amount").DecimalValue;
                int target_type = tr.GetData("target_type", 0);
                // Suite rows have no spec to pick, so their target selector is locked.
                if (target_type == (int)REFUND_GOODS_TYPE.GOODS_SUITE)
                {
                    tr.Field("target_id").SetState(ElementState.STATE_DISABLED);
                }
            }

            // The message shows the summed swap-out price, and it is cleared when the sum is 0.
            if (amount == new decimal(0))
            {
                Q("#txt_msg").SetValue(string.Empty);
            }
            else
            {
                string tip = "换出货品实际总售价为:  " + ModelUtils.ToAmount(amount);
                Q("#txt_msg").SetValue(tip);
            }

            bool bFeeItemExist = false;
            foreach (Element tr in detailList.Rows())
            {
                // Only the first non-return goods line is treated as the exchange receipt. Further
                // lines of the same kind are left as they are.
                if (tr.Field("refund_type").IntegerValue == (int)(REFUND_ITEM_TYPE.GOODS)
                    && !tr.Field("is_return").BoolValue)
                {
                    bFeeItemExist = true;
                    if (amount > new decimal(0))
                    {
                        tr.Field("receive_amount").SetValue(ModelUtils.ToAmount(amount));
                        // 修改
                    }
                    else
                    {
                        tr.Destroy(update: true); /* 由于退款金额不断的变化 导致清零的退款流水需要删除 而不是修改 */
                    }
                    break;
                }
            }

            if (!bFeeItemExist)
            {
                if (amount > new decimal(0))
                {
                    //添加
                    Element detail = Q("#detail_list_temp > tr").Clone();
                    detailList.Append(detail, true);

                    // The new receipt line takes the trade's pay account and a locked, empty
                    // refund column.
                    if (payAccount != null)
                    {
                        detail.Field("pay_account").SetValue(payAccount);
                    }

                    detail.Field("refund_amount").SetValue(string.Empty)
                                                 .SetState(ElementState.STATE_DISABLED);
                    // Platform-created exchanges record the exchange receipt as a guarantee line,
                    // and others as direct.
                    if (platformExchange)
                    {
                        detail.Field("is_guarantee").SetValue(true);
                    }
                    else
                    {
                        detail.Field("is_guarantee").SetValue(false);
                    }
                    detail.Field("is_return").SetValue(0);
                    detail.Field("refund_type").SetValue((int)(REFUND_ITEM_TYPE.GOODS));
                    detail.Field("receive_amount").SetValue(ModelUtils.ToAmount(amount));
                }
            }

            if (refreshAmount)
            {
                RefreshByAmountDetail(true);
            }
        }

        /// <summary>
        /// Recomputes the refund summary from the detail lines. Refund lines are summed by
        /// guarantee flag, and receipts are summed in total and by goods and postage type. The
        /// actual refund is refunds minus receipts. For example, guarantee 80 plus direct 20 minus
        /// receipts 100 (goods 90, postage 10) gives 0, which is shown without the red mark.
        /// </summary>
        private void RefreshByAmountDetail(bool updatePostage)
        {
            decimal sum_guarantee_refund_amount = new decimal(0);
            decimal sum_direct_refund_amount = new decimal(0);
            decimal sum_receive_amount = new decimal(0);
            decimal sum_exchange_receive_amount = new decimal(0);
            decimal sum_postage_receive_amount = new decimal(0);

            List<string> goodsKindList = new List<string>();
            foreach (Element tr in detailList.Rows())
            {
                if (tr.Field("is_return").BoolValue)
                {
                    if (tr.Field("is_guarantee").BoolValue)
                    {
                        sum_guarantee_refund_amount += tr.Field("refund_amount").DecimalValue;
                    }
                    else
                    {
                        sum_direct_refund_amount += tr.Field("refund_amount").DecimalValue;
                    }
                }
                else
                {
                    decimal amount = tr.Field("receive_amount").DecimalValue;
                    // Receipts of other item types count toward the receive total but not toward
                    // the goods or postage amounts.
                    switch (tr.Field("refund_type").IntegerValue)
                    {
                        case (int)REFUND_ITEM_TYPE.GOODS: sum_exchange_receive_amount += amount; break;
                        case (int)REFUND_ITEM_TYPE.POSTAGE: sum_postage_receive_amount += amount; break;
                    }
                    sum_receive_amount += amount;
                }
            }

            // Goods counts are taken from the return rows in the same way as at load: summed
            // refund_num and distinct spec_no.
            decimal sum_return_goods_num = new decimal(0);
            foreach (Element tr in returnList.Rows())
            {
                sum_return_goods_num += tr.Field("refund_num").DecimalValue;
                var cur_tag = tr.Field("spec_no").StringValue;
                if (!goodsKindList.Contains(cur_tag))
                {
                    goodsKindList.Add(cur_tag);
                }
            }
            refundInfo.Field("receive_amount").SetValue(ModelUtils.ToAmount(sum_receive_amount));
            refundInfo.Field("guarantee_refund_amount").SetValue(ModelUtils.ToAmount(sum_guarantee_refund_amount));
            refundInfo.Field("direct_refund_amount").SetValue(ModelUtils.ToAmount(sum_direct_refund_amount));
            refundInfo.Field("refund_goods_count").SetValue(ModelUtils.ToGoodsNum(sum_return_goods_num));
            refundInfo.Field("goods_kind_count").SetValue(ModelUtils.ToGoodsNum(goodsKindList.Count));

            decimal actual_refund_amount = sum_guarantee_refund_amount + sum_direct_refund_amount - sum_receive_amount;
            Element afield = refundInfo.Field("actual_refund_amount");
            afield.SetValue(ModelUtils.ToAmount(actual_refund_amount));
            // A non-zero difference marks the actual refund amount red, so that an unbalanced
            // document stands out.
            if (actual_refund_amount != new decimal(0))
            {
                afield.SetAttr("red", string.Empty);
            }
            else
            {
                afield.RemoveAttr("red");
            }

            refundInfo.Field("goods_amount").SetValue(ModelUtils.ToAmount(sum_exchange_receive_amount));
            // OnSwapPostAmountChange passes false, so the postage the user is typing is not
            // overwritten by the line totals.
            if (updatePostage)
            {
                refundInfo.Field("post_amount").SetValue(ModelUtils.ToAmount(sum_postage_receive_amount));
            }
        }

        /* 添加退款流水 */
        [Click("#btn_add_detail")]
        void OnClickAddDetail()
        {
            // The pay account is written into the template row itself, so this clone and later
            // clones of the template carry it.
            Element tr = Q("#detail_list_temp > tr");
            if (payAccount != null)
            {
                tr.Field("pay_account").SetValue(payAccount);
            }
            tr.Clone().AppendTo(detailList, true)
                      .Field("receive_amount").SetState(ElementState.STATE_DISABLED);

            // For from_type 3 and 4 and for isFx, every element matching the guarantee field is
            // set and locked, not only the new line's.
            if (refundInfo.GetData("from_type", 0) == 3 || refundInfo.GetData("from_type", 0) == 4 || isFx)
            {
                /* 售后全部是担保退款 */
                ForEach(e =>
                {
                    e.Field("is_guarantee").SetValue(true);
                    e.SetState(ElementState.STATE_DISABLED);
                }, "[field=is_guarantee]");
            }
        }

        /* 删除退款流水 */
        [Click("#btn_del_detail")]
        void OnClickDelDetail()
        {
            // Deletion needs at least one checked row and a confirmation.
            if (detailList.NoneSelectedRow())
            {
                Alert("请选择要删除的记录");
                return;
            }

            if (!Confirm("确定从列表中删除?"))
            {
                return;
            }

            detailList.FindAll(":root > tr:checked").ForEach(e =>
            {
                int type = e.Field("refund_type").IntegerValue;
                if (type == (int)(REFUND_ITEM_TYPE.FX_ORDER_PIECEWORK_REBATE) || type == (int)(REFUND_ITEM_TYPE.CUSTOMER_RETURN_STOCKIN))
                {
                    if (e.GetData("is_auto", false))
                    {
                        return;/*自动生成的不能删除*/
                    }
                }
                e.Destroy(update: true);
            });

            // Totals are recomputed with postage, because a deleted postage line changes
            // post_amount.
            RefreshByAmountDetail(true);
        }

        /* 退/收的输入 */
        [EditValueChanged("#detail_list td[field='refund_amount'],#detail_list td[field='receive_amount']")]
        void OnEditRefundDetailAmount(Element e)
        {
            // While any refund amount is marked invalid, focus goes back to the edited cell and
            // the totals are left as they were.
            if (detailList.Exists("td[field='refund_amount'][invalid]"))
            {
                e.SetState(ElementState.STATE_FOCUS);
                return;
            }

            RefreshByAmountDetail(true);
        }

        /* 是否退回的交换 */
        [SelectChanged("#detail_list [field='is_return']")]
        void OnAmountIsReturnChange(Element e)
        {
            // Switching between refund and receipt blanks the other amount column and locks it.
            Element tr = e.SelectParent("tr", 0);

            bool isReturn = e.BoolValue;
            if (isReturn)
            {
                tr.Field("receive_amount").SetValue(string.Empty);
            }
            else
            {
                // A receipt line is made non-guarantee, except when from_type is 3.
                if (refundInfo.GetData("from_type", 0) != 3)
                {
                    tr.Field("is_guarantee").SetValue(false);
                }
                tr.Field("refund_amount").SetValue(string.Empty);
            }

            tr.Field("refund_amount").ChangeState(!isReturn, ElementState.STATE_DISABLED);
            tr.Field("receive_amount").ChangeState(isReturn, ElementState.STATE_DISABLED); /* 不需要判断是否是担保 */

            RefreshByAmountDetail(true);
        }

        /* 担保的改变 */
        [ButtonStateChanged("#detail_list [field='is_guarantee']")]
        void OnAmountIsGuaranteeChange(Element e)
        {
            // Guarantee lines lose their bank account and direct lines get it back, and then the
            // totals follow the new split.
            Element tr = e.SelectParent("tr", 0);
            SetBankAccountState(tr, e.BoolValue);

            RefreshByAmountDetail(true);
        }

        /* 银行账户状态设置 */
        private void SetBankAccountState(Element tr, bool disable)
        {
            // Disabling clears and locks all four account fields. Enabling unlocks them and
            // restores only the pay account, taken from the trade (empty when there is none); the
            // bank and name are left for the user.
            if (disable)
            {
                /* 担保退款没有银行账户 */
                tr.Field("account_id").SetValue(0).SetState(ElementState.STATE_DISABLED);

                tr.Field("pay_account").SetValue(string.Empty).SetState(ElementState.STATE_DISABLED);
                tr.Field("account_bank").SetValue(string.Empty).SetState(ElementState.STATE_DISABLED);
                tr.Field("account_name").SetValue(string.Empty).SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                tr.Field("account_id").SetState(0, ElementState.STATE_DISABLED);

                tr.Field("pay_account").SetValue(payAccount ?? string.Empty).SetState(0, ElementState.STATE_DISABLED);
                tr.Field("account_bank").SetState(0, ElementState.STATE_DISABLED);
                tr.Field("account_name").SetState(0, ElementState.STATE_DISABLED);
            }
        }

        /* 添加换出货品 */
        [Click("#btn_add_spec")]
        void OnClickAddSpec()
        {
            // Two or fewer children in the returned-goods grid is treated as no returned goods,
            // and swap-out goods cannot be added before returns.
            if (returnList.ChildrenCount <= 2)
            {
                Alert("请选择退货货品");
                return;
            }

            int warehouseId = Q("#swap_warehouse_list").IntegerValue;
            OmsGoodsSpecSelectParams param = new OmsGoodsSpecSelectParams();
            param.Multiple = true;
            param.WarehouseId = warehouseId;
            param.WithNumber = true;
            param.LockWarehouse = true;
            // The picker is locked to the swap warehouse. For each chosen spec, a row that already
            // exists (matched by target_id and target_type 1) gets the new quantity added, and a
            // new row is built from the spec's goods info otherwise.
            if (this.DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param, null) == Window.IDOK)
            {
                Element m = Q("#swapout_list_temp > tr");
                for (int i = 0; i < param.SpecIds.Count; ++i)
                {
                    Element exist = swapoutList.Q(string.Format(":root > tr[data-target_id={0}][data-target_type=1]", param.SpecIds[i]));
                    if (exist == null)
                    {
                        /* 加载一次弱类型 */
                        Row row = DB.Row("aftersales.refund.Refund.getGoodsInfoAdapter", param.SpecIds[i]);
                        row["num"] = param.Numbers[i];
                        row["target_type"] = (int)REFUND_GOODS_TYPE.GOODS_SPEC;
                        // A new row's total is the spec price times the chosen quantity, with
                        // missing values read as 0. For example, price 15 and quantity 3 give
                        // 45.00.
                        row["total_amount"] = ModelUtils.ToAmount(row["price"].ToDecimal(new decimal(0)) * param.Numbers[i].ToDecimal(new decimal(0)));
                        m.Clone().AppendTo(swapoutList, true)
                            .Bind(row, string.Empty, "aftersales.refund.Refund.getSwapGoodsAdapter")
                            .SetAttr("rec_id", 0)
                            .SetData("oid", string.Empty);
                    }
                    else
                    {
                        // A row that already exists keeps its price. Adding 3 to a row of 2 at 15
                        // gives 5 and a total of 75.00.
                        Element unum = exist.Field("num");
                        Element amount = exist.Field("total_amount");
                        Element price = exist.Field("price");

                        decimal cur_num = unum.DecimalValue + param.Numbers[i];
                        unum.SetValue(ModelUtils.ToGoodsNum(cur_num));
                        amount.SetValue(ModelUtils.ToAmount(unum.DecimalValue * price.DecimalValue));
                    }
                }

                RefreshBySwapGoods(true);
            }
        }

        /* 添加换出组合装(只有货品下) */
        [Click("#btn_add_suite")]
        void OnClickAddSuite()
        {
            // The same rule as single specs applies: no swap-out suites before returned goods
            // exist.
            if (returnList.ChildrenCount <= 2)
            {
                Alert("请选择退货货品");
                return;
            }
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams();
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param, null) == Window.IDOK)
            {
                // Suites are matched by target_id with target_type 2. A new suite row starts at
                // quantity 1 and is priced at the suite's retail price, or 0 when the suite is not
                // found.
                Element exist = swapoutList.Q(string.Format(":root > tr[data-target_id={0}][data-target_type=2]", param.SuiteInfo.SuiteId));
                if (exist == null)
                {
                    /* 加载一次弱类型 */
                    Row row = DB.Row("goods.Suite.get", param.SuiteInfo.SuiteId);

                    decimal retailPrice = new decimal(0);
                    if (row != null)
                    {
                        retailPrice = row["retail_price"].ToDecimal(new decimal(0));
                    }

                    Dictionary<string, object> bindData = new Dictionary<string, object>
                    {
                        {"merchant_no",param.SuiteInfo.SuiteNO},
                        {"goods_no",string.Empty},
                        {"goods_name",param.SuiteInfo.SuiteName},
                        {"is_suite",1},
                        {"target_type",(int)REFUND_GOODS_TYPE.GOODS_SUITE},
                        {"target_id",param.SuiteInfo.SuiteId},
                        {"num",1},
                        {"price",retailPrice},
                        {"spec_code",string.Empty},
                        {"total_amount",retailPrice}
                    };

                    Element m = Q("#swapout_list_temp > tr");
                    m.Clone().AppendTo(swapoutList, true)
                      .Bind(bindData, string.Empty, "aftersales.refund.Refund.getSwapGoodsAdapter")
                      .SetAttr("rec_id", 0)
                      .SetData("oid", string.Empty);
                }
                else
                {
                    // Picking a suite again adds one unit, and the total is recomputed at the
                    // row's current price.
                    Element qi = exist.Field("num");
                    decimal cur_num = qi.DecimalValue + 1;/*加一个 */
                    qi.SetValue(ModelUtils.ToGoodsNum(cur_num));

                    Element ai = exist.Field("total_amount");
                    ai.SetValue(ModelUtils.ToAmount(exist.Field("price").DecimalValue * cur_num));
                }

                RefreshBySwapGoods(true);
            }
        }

        /* 删除退换货品 */
        [Click("#btn_del_refund")]
        void OnDeleteRefund()
        {
            if (returnList.NoneSelectedRow())
            {
                Alert("请选择要删除的记录");
                return;
            }

            if (!Confirm("确定从列表中删除?"))
            {
                return;
            }

            // Every checked returned row is destroyed, and the refund lines are then rebuilt from
            // what remains.
            returnList.A(":root > tr:checked").ForEach(e =>
            {
                e.Destroy(update: true);
            });

            RefreshByRefundGoods(true);
        }

        /* 将入库数量填充至退货数量 */
        [Click("#btn_use_stockin_num")]
        void OnClickUseStockinNum()
        {
            // The message is shown before any change is made. The copy then applies to the checked
            // rows, or to every row when none is checked.
            Alert("将入库数量填充至退款数量");

            List<int> selected_rows = Q("#return_list").SelectedRowsId();
            if (selected_rows.Count == 0)
            {
                Element tableBody = Q("#return_list");
                foreach (Element returnTr in tableBody.Rows())
                {
                    decimal stockinNum = returnTr.Field("stockin_num").DecimalValue;  //获取入库数量
                    decimal refundPrice = returnTr.Field("price").DecimalValue;
                    returnTr.Field("refund_num").SetValue(stockinNum);
                    // The refund quantity becomes the stock-in quantity, and the amount is that
                    // quantity times the price. For example, stock-in 3 at 12.5 gives 37.50.
                    returnTr.Field("refund_amount").SetValue(ModelUtils.ToAmount(stockinNum * refundPrice));
                }
            }
            else
            {
                foreach (int id in selected_rows)
                {
                    // Checked rows are found by their rec_id attribute, using the ids that
                    // SelectedRowsId returns.
                    Element returnTr = Q(string.Format("#return_list > tr[rec_id={0}]", id));
                    decimal stockinNum = returnTr.Field("stockin_num").DecimalValue;  //获取入库数量
                    decimal refundPrice = returnTr.Field("price").DecimalValue;
                    returnTr.Field("refund_num").SetValue(stockinNum);
                    returnTr.Field("refund_amount").SetValue(ModelUtils.ToAmount(stockinNum * refundPrice));
                }
            }

            // Both refreshes are run, although only the refund side changed here.
            RefreshByRefundGoods(true);
            RefreshBySwapGoods(true);

        }

        [Click("#btn_share_main_refund_amount")]
        void OnClickShareMainRefundAmount() {
            // Spreads the current goods refund lines back over the return rows, separately for
            // guarantee and direct rows. It first totals each kind's price×quantity and quantity,
            // and stops if any row has a quantity of 0 or less.
            decimal shareGuaranteeAmount = new decimal(0);
            decimal shareGuaranteeNum = new decimal(0);
            decimal shareDirectAmount = new decimal(0);
            decimal shareDirectNum = new decimal(0);

            foreach (Element returnTr in returnList.Rows()) {
                decimal refundNum = returnTr.Field("refund_num").DecimalValue;
                if (refundNum.CompareTo(new decimal(0)) <= 0) {
                    Alert("退款数量必须大于0");
                    return ;
                }
                decimal price = returnTr.Field("price").DecimalValue;
                decimal totalPrice = refundNum * price;
                //担保
                if (returnTr.Field("is_guarantee").BoolValue) {                
                    shareGuaranteeAmount += totalPrice;
                    shareGuaranteeNum += refundNum;
                }
                else {
                    shareDirectAmount += totalPrice;
                    shareDirectNum += refundNum;
                }
            }

            decimal guaranteeShareAmount = new decimal(0);
            decimal directShareAmount = new decimal(0);

            // Only goods refund lines count toward each kind's amount to share. Postage, receipts
            // and other item types are skipped.
            detailList.Rows().ForEach(tr =>
            {
                if (tr.Field("refund_type").IntegerValue != (int)(REFUND_ITEM_TYPE.GOODS) || !tr.Field("is_return").BoolValue) {
                    return;
                }
                    
                decimal amount = tr.Field("refund_amount").DecimalValue;
                if (tr.Field("is_guarantee").BoolValue) {
                    guaranteeShareAmount += amount;
                }
                else {
                    directShareAmount += amount;
                }
            });

            // A kind is shared by value when its price total is non-zero, and by quantity
            // otherwise, which covers kinds where every price is 0.
            shareByPrice(shareGuaranteeAmount,shareGuaranteeNum,guaranteeShareAmount,true,!(shareGuaranteeAmount.CompareTo(new decimal(0)) == 0));
            shareByPrice(shareDirectAmount,shareDirectNum,directShareAmount,false,!(shareDirectAmount.CompareTo(new decimal(0)) == 0));
        }
        /// <summary>
        /// Gives each row of one guarantee kind shareAmount × (its value or quantity ÷ the kind
        /// total), rounded to 4 decimals. The rounding remainder is added to the last row with a
        /// non-zero weight. For example, 100 over three equal rows gives 33.3333 each, 0.0001 is
        /// left, and the last row becomes 33.3334.
        /// </summary>
        void shareByPrice(decimal totalAmount,decimal totalRefundNum,decimal shareAmount,bool isGuarantee,bool shareByAmount) {
            decimal leftAmount = shareAmount;
            decimal preRefundAmount = new decimal(0);
            Element lastTr = null;

            returnList.ForEach(tr =>
            {
                if (tr.Field("is_guarantee").BoolValue != isGuarantee) {
                    return;
                }
                // After the running remainder drops below 0, the later rows keep their old
                // amounts.
                if (leftAmount.CompareTo(new decimal(0)) < 0) {
                    return;
                }

                decimal iRefundNum = tr.Field("refund_num").DecimalValue;
                decimal itemRatio = new decimal(0);
                if (shareByAmount) {
                    decimal price = tr.Field("price").DecimalValue;
                    decimal totalPrice = decimal.Multiply(iRefundNum,price);
                    // Only rows with a non-zero weight can take the remainder, so a row with zero
                    // value never ends up carrying it.
                    if (totalPrice.CompareTo(new decimal(0)) != 0) {
                        lastTr = tr;
                    }
                    itemRatio = decimal.Divide(totalPrice,totalAmount);
                } else {
                    if (iRefundNum.CompareTo(new decimal(0)) != 0) {
                        lastTr = tr;
                    }
                    itemRatio = decimal.Divide(iRefundNum,totalRefundNum);
                }

                decimal currentShareAmount = decimal.Multiply(shareAmount,itemRatio);
                currentShareAmount = decimal.Round(currentShareAmount,4);
                tr.Field("refund_amount").SetValue(currentShareAmount);
                if (tr == lastTr) {
                    preRefundAmount = currentShareAmount;
                }
                leftAmount = decimal.Subtract(leftAmount, currentShareAmount);
            },"tr:not(.header):not(.lv_filter)");

            if (leftAmount.CompareTo(new decimal(0)) != 0 && lastTr != null) {
                lastTr.Field("refund_amount").SetValue(decimal.Add(leftAmount,preRefundAmount));           
            }
        }

        /* 快速追加赠品 */
        [Click("#btn_quick_add_gift"), MouseClick("#btn_quick_add_goods")]
        void OnQuickAddGift(Element e)
        {
            // Adding gifts quickly is refused for isFx documents.
            if (isFx)
            {
                Alert("系统供销订单不可快速追加赠品");
                return;
            }
            // The button's type attribute decides between a gift and an ordinary goods pick, since
            // both buttons share this handler.
            bool bGift = e.Attr("type") != "goods";
            int type = refundInfo.Field("type").IntegerValue;

            /* 检查已经导入的订单 筛查状态的订单 */
            List<int> tradeIdList = new List<int>();
            // This local list hides the field. It lists every return row's trade, duplicates
            // included, so the picker can see which trades are already imported.
            foreach (Element tr in returnList.Rows())
            {
                tradeIdList.Add(tr.GetData("trade_id", 0));
            }

            RefundGoodsParams param = new RefundGoodsParams();
            param.CustomerId = customerId;
            param.isGift = bGift;
            param.TradeIdList = tradeIdList;
            if (this.DoModal<RefundGoodsWindow, RefundGoodsParams>(null, param, null) == Window.IDOK)
            {
                // Goods default to guarantee refunds unless the document is an exchange. The
                // customer id is taken from the picker after the rows are loaded.
                LoadRefundByTradeGiftOrderList(param.OneTradeId, param.TradeOrderIdList, type != RefundType.REFUND_TYPE_SWAP_GOODS /* isGuarantee*/);
                customerId = param.CustomerId;
            }
        }

        /// <summary>
        /// Adds gift or goods orders of one trade to the return list without clearing the existing
        /// rows, swap-out list or detail lines. Then it refreshes the order numbers, swap shop,
        /// warehouse, masking and refund lines. A null id list rebinds the whole trade instead of
        /// appending.
        /// </summary>
        private void LoadRefundByTradeGiftOrderList(int tradeId, List<int> tradeOrderIdList, bool isGuarantee)
        {
            this.tradeId = tradeId;
            // 订单信息
            Row trade = DB.Row("sales.TradeQuery.get", tradeId);

            if (tradeOrderIdList == null)
            {
                /* 退款全部订单货品 */
                returnList.DbBind("aftersales.refund.Refund.getSalesOrderById", tradeId, isGuarantee);
            }
            else
            {
                /* 退款指定订单货品 */
                RowSet rows = DB.Rows("aftersales.refund.Refund.getRefundGoodsByTradeOrders", tradeOrderIdList, isGuarantee);                
                // Trade orders already in the list (matched by data-trade_order_id) are skipped,
                // so picking the same gift twice does not add it twice.
                foreach (Row row in rows)
                {
                    int tradeOrderId = row["trade_order_id"].ToInteger();
                    Element tr = Q(string.Format("#return_list > tr[data-trade_order_id={0}]", tradeOrderId));
                    if (tr == null)
                    {
                        tr = Q("#return_list_temp > tr").Clone();
                        tr.AppendTo(returnList, true).Bind(row, string.Empty, "aftersales.refund.Refund.getRefundGoodsByTradeOrders").SetData("trade_order_id", tradeOrderId);
                        tr.SetData("trade_id", tradeId);
                        // rec_id, spec_id, platform and trade type are kept on the row because
                        // SaveOrder and the change-goods actions read them as data rather than
                        // from cells.
                        tr.SetAttr("rec_id", row["rec_id"].ToInteger());   /* 保留一个退货商品的sku记录id更新 */
                        tr.SetData("spec_id", row["spec_id"].ToInteger()); /* 保留一个退货商品的spec_id更新 */
                        tr.SetData("platform_id", row["platform_id"].ToInteger());/* 退货商品加下订单类型*/
                        tr.SetData("trade_type", row["trade_type"].ToInteger());


                        tr.Field("stockin_num").SetValue(ModelUtils.ToGoodsNum(row["stockin_num"]));
                        tr.Field("original_price").SetValue(ModelUtils.ToAmount(row["original_price"]));
                        tr.Field("price").SetValue(ModelUtils.ToAmount(row["price"]));
                        tr.Field("refund_amount").SetValue(ModelUtils.ToAmount(row["refund_amount"]));
                    }
                }
                // The decrypt platform is taken from the trade only in this branch. A whole-trade
                // rebind leaves the earlier value in place.
                decodePlatformId = trade["shop_platform_id"].ToInteger();
            }
            /* 更新订单号 退货数量 退货金额 和入库数量 */
            List<string> tidList = new List<string>();
            List<string> tradeNoList = new List<string>();
            foreach (Element tr in returnList.Rows())
            {
                tidList.Add(tr.Field("tid").StringValue);
                tradeNoList.Add(tr.Field("trade_no").StringValue);
                if (!hasGoodsCostRight)
                {
                    tr.Field("checked_cost_price")
                        .RemoveAttr("edit_td")
                        .SetText("无权限");
                }
            }
            // Order numbers are joined without blanks or repeats. For example, T1, an empty value,
            // T1 and T2 give "T1,T2".
            string tidString = string.Join(",", tidList.Where(t => !string.IsNullOrEmpty(t)).Distinct());
            refundInfo.Field("tid_list").SetValue(tidString);
            string tradeNoString = string.Join(",", tradeNoList.Where(t => !string.IsNullOrEmpty(t)).Distinct());
            refundInfo.Field("trade_no_list").SetValue(tradeNoString);
            Q("#swap_shop_list").SetValue(trade["shop_id"]);
            Q("#swap_warehouse_list").SetValue(trade["warehouse_id"]);

            UpdatePhoneFuzzy();
            RefreshByRefundGoods(true);
            // The contact source becomes the trade after the refresh, even though the receiver
            // fields were not rebound from this trade.
            phoneFrom = "trade";
            this.plainFrom = "trade";
        }

        /* 退款金额 */
        [LostFocus("#return_list [field='refund_amount']")]
        void OnRefundAmountChange(Element e)
        {
            // A new refund amount gives a new refund unit price, amount ÷ quantity. For example,
            // 90 over 3 gives 30.00. With a quantity of 0 or less the amount is reset to zero
            // instead.
            Element returnTr = e.SelectParent("tr", 0);
            decimal returnNum = returnTr.Field("refund_num").DecimalValue;
            decimal amount = returnTr.Field("refund_amount").DecimalValue;
            if (returnNum <= new decimal(0))
            {
                e.SetValue(ModelUtils.ZeroAmount);
            }
            else
            {
                returnTr.Field("refund_price").SetValue(ModelUtils.ToAmount(amount / returnNum));/*退款金额 */
            }
            RefreshByRefundGoods(true);
        }

        /* 退款价格 */
        [LostFocus("#return_list [field='refund_price']")]
        void OnRefundPriceChange(Element e)
        {
            Element returnTr = e.SelectParent("tr", 0);
            decimal returnNum = returnTr.Field("refund_num").DecimalValue;
            decimal refundPrice = returnTr.Field("refund_price").DecimalValue;
            // A new unit price gives the amount as price × quantity. The amount handler is then
            // called to recompute the unit price and the refund lines.
            returnTr.Field("refund_amount").SetValue(ModelUtils.ToAmount(refundPrice * returnNum));/*退款价格 */
            OnRefundAmountChange(returnTr.Field("refund_amount"));
        }

        /* 退款商品数量改变后也要改变退款金额 */
        [LostFocus("#return_list [field='refund_num']")]
        void OnRefundNumChange(Element e)
        {
            // Checks a new refund quantity. It may not exceed the purchased quantity while the row
            // still has its original spec, and it must pass the goods number check, whose message
            // takes precedence. A failing cell turns red, but the amount is still recomputed.
            Element tr = e.Parent;
            decimal returnNum = e.DecimalValue;
            string error = string.Empty;


            int rec_spec_id = tr.GetData("spec_id", 0);
            int hop_spec_id = tr.GetData("sto_spec_id", 0);
            // Rows whose spec was changed (spec_id no longer equals sto_spec_id) may return more
            // than was bought.
            if (returnNum > tr.Field("num").DecimalValue && rec_spec_id.Equals(hop_spec_id))
            {
                error = "货品退款数量不可大于购买数量";
            }
            string str = TradeUtils.checkGoodsNum(goodsIntCheck, returnNum, "货品退款");/*数字检查*/
            if (!string.IsNullOrEmpty(str))
            {
                error = str;
            }

            if (error != string.Empty)
            {
                Alert(error + "--商家编码：" + tr.Field("spec_no").StringValue);
                e.SetStyleAttr("color", "red");
            }
            else
            {
                e.SetStyleAttr("color", "black");/*重置为黑色*/
            }

            // The amount is recomputed from the row's price, and the refund unit price is reset to
            // that price, so any refund price typed earlier is replaced.
            decimal amount = tr.Field("price").DecimalValue * returnNum;
            tr.Field("refund_amount").Value = ModelUtils.ToAmount(amount);
            tr.Field("refund_amount").SetStyleAttr("color", "black");
            tr.Field("refund_price").SetValue(ModelUtils.ToAmount(tr.Field("price").DecimalValue));

            RefreshByRefundGoods(true);
        }

        [ButtonStateChanged("#return_list [field='is_guarantee']")]
        void OnGoodsIsGuaranteeChange(Element e)
        {
            // Changing a return row's guarantee flag moves its amount between the guarantee and
            // direct refund lines.
            RefreshByRefundGoods(true);
        }

        [Command("#mnu_refund_goods_change")]
        void OnClickChangeGoods()
        {
            // Changing the goods is blocked for pre-sale refunds and for any saved status other
            // than waiting or agreed (0 also passes). Only the first checked row is used, and rows
            // with stock already received cannot change.
            int type = refundInfo.Field("type").IntegerValue;
            if (type == RefundType.REFUND_TYPE_REFUND)
            {
                Alert("售前退款不允许更换货品");
                return;
            }
            else if (status != 0 && status != RefundStatus.STATUS_WAIT_CHECK && status != RefundStatus.STATUS_AGREE)
            {
                Alert("退换单不是待审核和已审核状态不允许更换货品");
                return;
            }
            Element selRow = Q("#return_list >tr:checked");
            if (selRow == null)
            {
                Alert("未选中货品");
                return;
            }

            decimal stockinNum = selRow.GetData("stockin_num", new decimal(0));
            if (stockinNum > new decimal(0))
            {
                Alert("已入库货品不允许更换");
                return;
            }
            RefundChangeGoodsParams param = new RefundChangeGoodsParams();
            param.warehouseId = Q("[field=return_warehouse_id]").IntegerValue;
            if (this.DoModal<RefundChangeGoodsWindow, RefundChangeGoodsParams>(null, param, null) == Window.IDOK)
            {
                Dictionary<string, object> specInfo = param.specInfo;
                if (specInfo != null)
                {
                    // Only the spec identity and its texts are replaced. The quantity, price and
                    // refund amount stay on the row.
                    selRow.SetData("spec_id", specInfo["spec_id"]);
                    selRow.SetData("goods_id", specInfo["goods_id"]);
                    selRow.Field("spec_no").SetValue(specInfo["spec_no"]);
                    selRow.Field("spec_code").SetValue(specInfo["spec_code"]);
                    selRow.Field("goods_no").SetValue(specInfo["goods_no"]);
                    selRow.Field("goods_name").SetValue(specInfo["goods_name"]);
                    selRow.Field("spec_name").SetValue(specInfo["spec_name"]);
                    selRow.Field("remark").SetValue(specInfo["remark"]); /* 更换规格时 依然添加remark新规格的val */
                }
                RefreshByRefundGoods(true);
            }
        }

        [Command("#mnu_refund_goods_change_by_num")]
        void OnClickChangeGoodsByNum()
        {
            // Moves part of a row's quantity to one or more other specs. The original row keeps
            // amount ÷ quantity × (quantity − moved), and the amount that leaves goes to the first
            // new row. For example, 3 for 90 with 1 moved keeps 2 for 60, and 30 goes to the first
            // new spec row.
            int type = refundInfo.Field("type").IntegerValue;
            if (type == RefundType.REFUND_TYPE_REFUND)
            {
                Alert("售前退款不允许更换货品");
                return;
            }
            else if (status != 0 && status != RefundStatus.STATUS_WAIT_CHECK && status != RefundStatus.STATUS_AGREE)
            {
                Alert("退换单不是待审核和已审核状态不允许更换货品");
                return;
            }
            Element selRow = Q("#return_list >tr:checked");
            if (selRow == null)
            {
                Alert("未选中货品");
                return;
            }

            decimal stockinNum = selRow.GetData("stockin_num", new decimal(0));
            if (stockinNum > new decimal(0))
            {
                Alert("已入库货品不允许更换");
                return;
            }

            // The refund quantity is read as an integer here, while other handlers read it as a
            // decimal.
            int refundNum = selRow.Field("refund_num").IntegerValue;
            decimal refundAmount = selRow.Field("refund_amount").DecimalValue;
            decimal newRefundAmount = new decimal(0) ;

            RefundChangeGoodsByNumParams numParam = new RefundChangeGoodsByNumParams();
            numParam.changeNum = refundNum;
            if (this.DoModal<RefundChangeGoodsByNumWindow, RefundChangeGoodsByNumParams>(null, numParam, null) == Window.IDOK)
            {
                RefundChangeGoodsParams param = new RefundChangeGoodsParams();
                param.warehouseId = Q("[field=return_warehouse_id]").IntegerValue;
                param.Multiple = true;
                param.WithNumber = true;
                param.changeNum = numParam.changeNum;
                if (this.DoModal<RefundChangeGoodsWindow, RefundChangeGoodsParams>(null, param, null) == Window.IDOK)
                {

                    bool firstChangeRefundAmount = true;
                    /* 可以修改但不改变退款金额 */
                    newRefundAmount = refundAmount / refundNum * (refundNum - numParam.changeNum);
                    
                    /* 全部更换不修改原行 */
                    bool likeDelete = false;

                    // Moving the whole quantity marks the row for deletion. Deletion waits until
                    // after the new rows are built, because they copy their fields from it.
                    if (numParam.changeNum < refundNum)
                    {
                        selRow.Field("refund_num").SetValue(refundNum-numParam.changeNum);
                        selRow.Field("refund_amount").SetValue(ModelUtils.ToAmount(newRefundAmount));
                        selRow.Field("refund_price").SetValue(ModelUtils.ToAmount(selRow.Field("refund_amount").DecimalValue/ selRow.Field("refund_num").DecimalValue));
                    }
                    else
                    {
                        likeDelete = true;
                    }
                    foreach (Dictionary<string, object> changedSpecRow in param.Details)
                    {
                        int specId = changedSpecRow["spec_id"].ToInteger();
                        string selRowTradeOrderId = selRow.GetData("trade_order_id",0).ToString();

                        // A target row with the same spec from the same trade order absorbs the
                        // moved quantity instead of adding a new row.
                        Element exist = Q("#return_list").Q(string.Format(":root > tr[data-spec_id={0}][data-trade_order_id={1}]", specId, selRowTradeOrderId));
                        if (exist == null)
                        {
                            exist = Q("#return_list_temp > tr").Clone();
                            // New rows copy the trade and price context from the original row, so
                            // the order link and the stock-in data stay intact.
                            Dictionary<string, object> row = selRow.Fields(true, "platform_name", "tid", "oid","trade_no", "original_price", "price", "num" ,"left_num","stockin_num","is_guarantee","api_goods_name","api_spec_name","checked_cost_price");
                            Q("#return_list").Append(exist, true);
                            exist.Bind(row)
                                 .SetData("spec_id", changedSpecRow["spec_id"])
                                 .SetData("goods_id", changedSpecRow["goods_id"])
                                 .SetData("trade_order_id", selRow.GetData("trade_order_id", 0))
                                 .SetData("trade_id", selRow.GetData("trade_id", 0))
                                 .Field("spec_no").SetValue(changedSpecRow["spec_no"]);
                            exist.Field("spec_code").SetValue(changedSpecRow["spec_code"]);
                            exist.Field("goods_no").SetValue(changedSpecRow["goods_no"]);
                            exist.Field("goods_name").SetValue(changedSpecRow["goods_name"]);
                            exist.Field("spec_name").SetValue(changedSpecRow["spec_name"]);
                            exist.Field("remark").SetValue(changedSpecRow["remark"]);

                            // Apart from the first, new rows start at refund amount 0, since the
                            // moved amount is given only once.
                            exist.Field("refund_num").SetValue(changedSpecRow["goods_num"]);
                            exist.Field("refund_amount").SetValue(0);
                            if (firstChangeRefundAmount)
                            {
                                exist.Field("refund_amount").SetValue(ModelUtils.ToAmount(refundAmount - newRefundAmount));
                                firstChangeRefundAmount = false;
                            }
                            exist.Field("refund_price").SetValue(ModelUtils.ToAmount(exist.Field("refund_amount").DecimalValue / changedSpecRow["goods_num"].ToDecimal(new decimal(0))));
                        }
                        else
                        {
                            // An existing row's quantity grows, and if it is the first target its
                            // amount grows by the moved share. Its unit price is then recomputed.
                            Element unum = exist.Field("refund_num");
                            unum.SetValue(unum.DecimalValue + changedSpecRow["goods_num"].ToDecimal(new decimal(0)));
                            if (firstChangeRefundAmount)
                            {
                                exist.Field("refund_amount").SetValue(ModelUtils.ToAmount(exist.Field("refund_amount").GetValue().ToDecimal(new decimal(0)) + refundAmount - newRefundAmount));
                                firstChangeRefundAmount = false;
                            }
                            exist.Field("refund_price").SetValue(ModelUtils.ToAmount(exist.Field("refund_amount").DecimalValue / exist.Field("refund_num").DecimalValue));

                        }
                        
                    }
                    if (likeDelete)
                    {
                        selRow.Destroy(update: true);
                    }
                    RefreshByRefundGoods(true);
                }
            }
        }

        [Click("#btn_copy_goods")]
        void OnClickCopyGoods()
        {
            // Copies every returned row into the swap-out list as a single-spec row with the same
            // quantity and price. Two or fewer children is treated as no returned rows.
            int rows = returnList.ChildrenCount;
            if (rows <= 2)
            {
                return;
            }

            /* 复制 退货商品全部信息到换出商品中 */
            List<Tuple<int, decimal, decimal>> specNumList = new List<Tuple<int, decimal, decimal>>();
            returnList.Rows().ForEach(element =>
            {
                specNumList.Add(new Tuple<int, decimal, decimal>(element.GetData("spec_id", 0),
                                                                 element.Field("refund_num").DecimalValue,
                                                                 element.Field("price").DecimalValue));
            });

            foreach (Tuple<int, decimal, decimal> item in specNumList)
            {
                Element exist = swapoutList.Q(string.Format(":root > tr[data-target_id={0}][data-target_type=1]", item.Item1));
                Element m = Q("#swapout_list_temp > tr");
                if (exist == null)
                {
                    /* 加载一次弱类型 */
                    Row row = DB.Row("aftersales.refund.Refund.getGoodsInfoAdapter", item.Item1);//这个方法会自动丢失refund_num和price，所以需要重新获取
                    // Specs whose goods info is missing are skipped without a message.
                    if (row != null)
                    {
                        row["num"] = item.Item2;
                        row["target_type"] = (int)REFUND_GOODS_TYPE.GOODS_SPEC;
                        row["price"] = item.Item3;
                        row["total_amount"] = ModelUtils.ToAmount(item.Item2 * item.Item3);
                        m.Clone().AppendTo(swapoutList, true)
                        .Bind(row, string.Empty, "aftersales.refund.Refund.getSwapGoodsAdapter")
                        .SetAttr("rec_id", 0)
                        .SetData("oid", string.Empty);
                    }
                }
                else
                {
                    // Merging into an existing row sums quantities and totals and sets a weighted
                    // average price. For example, 2 at 10 plus 3 at 15 gives 5 units, total 65.00
                    // and price 13.00.
                    Element unum = exist.Field("num");
                    decimal cur_num = unum.DecimalValue + item.Item2;  /* 累加之前的商品 */
                    unum.SetValue(ModelUtils.ToGoodsNum(cur_num));

                    Element tat = exist.Field("total_amount");
                    decimal iAmount = tat.DecimalValue + (item.Item2 * item.Item3);
                    tat.SetValue(ModelUtils.ToAmount(iAmount));

                    decimal iPrice = iAmount / cur_num;
                    exist.Field("price").SetValue(ModelUtils.ToAmount(iPrice));

                }
            }

            RefreshBySwapGoods(true);
        }

        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // The flag list is reloaded after the dialog, so flags that were edited there appear
            // at once.
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.SALES_REFUND, null);
            Q("#refund_flag").DbRefresh();
        }

        [Click("#btn_reason")]
        void OnClickReason()
        {
            // The reason list is reloaded after the dialog for the same reason.
            this.DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.SALES_REFUND, null);
            Q("#refund_reason").DbRefresh();
        }

        [Click("#btn_refund_type")]
        void OnClickRefundTypeReason()
        {
            // The refund-type reasons are bound again through the select widget's own binding call
            // instead of DbRefresh.
            this.DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.SALES_REFUND_TYPE, null);
            Element refundTypeList = Q("#refund_type");
            refundTypeList.Xcall("bind_select", "setting.OperationReason.queryByClassAdapter", "refund_type");
        }

        /* LoadRefundByOrder */
        void LoadRefundByTradeOrderList(int tradeId, List<int> tradeOrderIdList, bool isGuarantee, bool swapTips, int preStockinID = 0, bool excludeRefundSuccessOrder = false)
        {
            // Loads a trade (or chosen trade orders) as the source of returns. The swap and detail
            // lists are cleared first, so nothing from an earlier trade remains.
            swapoutList.ListViewClear();
            detailList.ListViewClear();
            Q("#txt_msg").Clear();

            this.tradeId = tradeId;
            // 订单信息
            Row trade = DB.Row("sales.TradeQuery.get", tradeId);

            int platformId = trade["platform_id"].ToInteger();
            // isFx follows the loaded trade's platform either way, and an isFx trade cannot stay
            // an exchange, so the type is switched to return goods through the normal change
            // handler.
            if (FxUtils.isFx(platformId))
            {
                isFx = true;
            }
            else
            {
                isFx = false;
            }
            if (isFx)
            {
                int tyList = Q("#type_list").IntegerValue;
                if (tyList == RefundType.REFUND_TYPE_SWAP_GOODS)
                {
                    Q("#type_list").SetValue(RefundType.REFUND_TYPE_RETURN_GOODS);
                    OnRefundTypeChange();
                }
            }

            /* 订单仓库带出 退货仓库 售后类型的退货仓库 */
            /* 默认退货仓库  脏数据则从订单 */
            returnWarehouseId = trade["warehouse_id"].ToInteger();
            if (Q("[field=return_warehouse_id]").IntegerValue == 0 && LDB.Cfg.Get("refund_warehouse_from_trade", false))
            {
                Q("[field=return_warehouse_id]").SetValue(returnWarehouseId);
            }

            // When the config option is on, a new refund takes the trade's logistics as the return
            // logistics. A saved refund keeps its own.
            bool sales_refund_default_in_logistics = DB.Cfg.Get("sales_refund_default_in_logistics", false);
            if (sales_refund_default_in_logistics)
            {
                if (args == null || args.RefundId == 0)
                {
                    Q("[field=return_logistics_no]").SetValue(trade["logistics_no"]);
                    Q("[field=return_logistics_name]").SetValue(trade["logistics_name"]);
                }
            }
            refundInfo.Field("buyer_nick").SetValue(trade["buyer_nick"]);/*退货买家昵称 从原订单导出*/
            // The receiver comes from the trade, but platform_id and tid are reset as unchanged
            // data, so a manual exchange does not inherit the trade's platform identity.
            swapInfo.Bind(trade)
                .SetData("platform_id", 0, update: false)
                .SetData("tid", string.Empty, update: false);
            swapInfo.Field("receiver_mobile").SetAttr("filter", "+*0~9");
            swapInfo.Field("receiver_telno").SetAttr("filter", "+*0~9");
            swapInfo.Field("cs_remark").SetValue(string.Empty);
            // The trade's pay account is remembered for new detail lines, and the customer limits
            // later pickers.
            payAccount = trade["pay_account"].ToString();
            customerId = trade["customer_id"].ToInteger();

            int type = refundInfo.Field("type").IntegerValue;
            // With no id list every order of the trade is loaded. A list is loaded through the
            // pre-stockin query, which receives 0 when there is no pre-stockin.
            if (tradeOrderIdList == null)
            {
                /* 退款全部订单货品 */
                returnList.DbBind("aftersales.refund.Refund.getSalesOrderById", tradeId, isGuarantee,excludeRefundSuccessOrder);
            }
            else
            {
                /* 退款指定订单货品 */
                returnList.ListViewClear();
                returnList.DbBind("aftersales.refund.Refund.getRefundGoodsByTradeOrdersAndPre", tradeOrderIdList, isGuarantee, preStockinID);
            }
            decodePlatformId = trade["shop_platform_id"].ToInteger();
            /* 更新订单号 退货数量 退货金额 和入库数量 */
            List<string> tidList = new List<string>();
            List<string> tradeNoList = new List<string>();
            foreach (Element tr in returnList.Rows())
            {
                tidList.Add(tr.Field("tid").StringValue);
                tradeNoList.Add(tr.Field("trade_no").StringValue);
                if (!hasGoodsCostRight)
                {
                    tr.Field("checked_cost_price")
                        .RemoveAttr("edit_td")
                        .SetText("无权限");
                }
            }
            string tidString = string.Join(",", tidList.Where(t => !string.IsNullOrEmpty(t)).Distinct());
            refundInfo.Field("tid_list").SetValue(tidString);
            string tradeNoString = string.Join(",", tradeNoList.Where(t => !string.IsNullOrEmpty(t)).Distinct());
            refundInfo.Field("trade_no_list").SetValue(tradeNoString);
            Q("#swap_shop_list").SetValue(trade["shop_id"]);
            Q("#swap_warehouse_list").SetValue(trade["warehouse_id"]);

            // The refund lines are rebuilt from the new rows, which also fills tradeIdList before
            // the multi-trade check below.
            UpdatePhoneFuzzy();
            RefreshByRefundGoods(true);
            phoneFrom = "trade";
            this.plainFrom = "trade";
            // The multi-trade warning appears only for manual trade selection and exchange
            // documents, never during OnLoad.
            if (swapTips && tradeIdList.Count > 1 && type == RefundType.REFUND_TYPE_SWAP_GOODS)
            {
                //换出订单创建前的校验
                object ret = DB.Call("aftersales.refund.Refund.refundInfoCheck", tradeIdList, null);
                if (ret != null)
                {
                    Alert(ret.ToString());
                }
            }

            if (isFx)
            {
                // isFx trades lock every guarantee flag once the rows exist.
                ForEach(e => e.SetState(ElementState.STATE_DISABLED), "[field=is_guarantee]");
            }

            FxModifyAction();
        }

        [Click("#btn_sel_trade")]
        void OnSelectReturnTrade()
        {
            /* 检查已经导入的订单 筛查状态的订单 */
            int type = refundInfo.Field("type").IntegerValue;

            RefundGoodsParams param = new RefundGoodsParams();
            param.CustomerId = customerId;
            if (this.DoModal<RefundGoodsWindow, RefundGoodsParams>(null, param, null) == Window.IDOK)
            {
                LoadRefundByTradeOrderList(param.OneTradeId, param.TradeOrderIdList, type != RefundType.REFUND_TYPE_SWAP_GOODS /* isGuarantee*/, true/*swapTips*/);
                customerId = param.CustomerId;
            }
        }

        /* 邮费改变后 相应的改变退美流水的邮费 */
        [EditValueChanged("[field='post_amount']")]
        void OnSwapPostAmountChange(Element e)
        {
            // A postage edit updates the first unguaranteed postage receipt, or destroys it at 0.
            // When no such line exists and the postage is positive, a direct receipt line is
            // added.
            decimal postage = e.DecimalValue;
            bool bFeeItemExist = UpdatePostage(postage);
            if (!bFeeItemExist && postage > new decimal(0))
            {
                Element detail = Q("#detail_list_temp > tr").Clone();
                detailList.Append(detail, true);
                if (payAccount != null)
                {
                    detail.Field("pay_account").SetValue(payAccount);
                }
                detail.Field("refund_amount").SetValue(string.Empty)
                                             .SetState(ElementState.STATE_DISABLED);
                detail.Field("is_guarantee").SetValue(false);
                detail.Field("is_return").SetValue(0);
                detail.Field("refund_type").SetValue((int)REFUND_ITEM_TYPE.POSTAGE);
                detail.Field("receive_amount").SetValue(ModelUtils.ToAmount(postage));
            }
            // false keeps the typed post_amount from being replaced by the postage line totals.
            RefreshByAmountDetail(false);
        }

        /// <summary>
        /// Finds the first postage receipt that is not guarantee and sets it to the given postage,
        /// or destroys it when the postage is 0 or less. Returns true whenever a line was found,
        /// including when it was destroyed.
        /// </summary>
        private bool UpdatePostage(decimal postage)
        {
            bool bFeeItemExist = false;
            foreach (Element tr in detailList.Rows())
            {
                if (tr.Field("refund_type").IntegerValue == (int)REFUND_ITEM_TYPE.POSTAGE && !tr.Field("is_return").BoolValue && !tr.Field("is_guarantee").BoolValue)
                {
                    bFeeItemExist = true;
                    if (postage > new decimal(0))
                    {
                        tr.Field("receive_amount").SetValue(ModelUtils.ToAmount(postage));
                    }
                    else
                    {
                        tr.Destroy(update: true);
                    }
                    break;
                }
            }
            return bFeeItemExist;
        }

        /* 换出货品单价 */
        [LostFocus("#swapout_list [field='price']")]
        void OnSwapGoodsPriceChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);

            decimal iNum = tr.Field("num").DecimalValue;
            // Total = unit price × quantity. For example, 12.5 × 4 gives 50.00, and the swap
            // receipt follows.
            tr.Field("total_amount").SetValue(ModelUtils.ToAmount(e.DecimalValue * iNum));

            RefreshBySwapGoods(true);
        }

        /* 换出货品总计 */
        [LostFocus("#swapout_list [field='total_amount']")]
        void OnSwapGoodsTotalAmountChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            decimal num = tr.Field("num").DecimalValue;
            // Price = total ÷ quantity. A quantity of 0 or less resets the total to zero instead
            // of dividing.
            if (num <= new decimal(0))
            {
                e.SetValue(ModelUtils.ZeroAmount);
            }
            else
            {
                tr.Field("price").SetValue(ModelUtils.ToAmount(e.DecimalValue / num));
            }

            RefreshBySwapGoods(true);
        }

        /* 换出商品数量 */
        [LostFocus("#swapout_list [field='num']")]
        void OnSwapGoodsNumChange(Element e)
        {
            Element tr = e.SelectParent("tr", 0);

            decimal iPrice = tr.Field("price").DecimalValue;
            // Total = quantity × price, with the price kept as it is.
            tr.Field("total_amount").SetValue(ModelUtils.ToAmount(e.DecimalValue * iPrice));

            RefreshBySwapGoods(true);
        }

        /* 删除换出货品 */
        [Click("#btn_del"), DblClickTR("#swapout_list")]
        void OnClickDeleteSwapGoods()
        {
            // Double-clicking a swap-out row goes through the same checked-row check and
            // confirmation as the delete button.
            if (swapoutList.NoneSelectedRow())
            {
                Alert("请选择要删除的记录");
                return;
            }

            if (!Confirm("确定从列表中删除?"))
            {
                return;
            }

            swapoutList.A(":root > tr:checked").ForEach(e =>
            {
                e.Destroy(update: true);
            });

            RefreshBySwapGoods(true);
        }

        /* 选择收件地址 */
        [Click("#btn_apply_adr")]
        void OnApplyAdr()
        {
            // Fills the swap receiver from a saved customer address. The address then becomes the
            // contact and decrypt source, so later reveals and the save refer to it.
            CustomerAddressParams Param = new CustomerAddressParams();
            Param.CustomerId = customerId;
            if (this.DoModal<CustomerAddressSelectWindow, CustomerAddressParams>(null, Param, null) == Window.IDOK)
            {
                swapInfo.Field("receiver_name").SetValue(Param.Name);
                swapInfo.RemoveAttr("filter").Field("receiver_mobile").SetValue(Param.Mobile).SetAttr("filter", "+*0~9");
                swapInfo.RemoveAttr("filter").Field("receiver_telno").SetValue(Param.Telno).SetAttr("filter", "+*0~9");
                swapInfo.Field("receiver_province").SetValue(Param.Province);
                swapInfo.Field("receiver_city").SetValue(Param.City);
                swapInfo.Field("receiver_district").SetValue(Param.District);
                swapInfo.Field("receiver_address").SetValue(Param.Address);
                addressId = Param.RecId;

                UpdatePhoneFuzzy();
                phoneFrom = "address";
                this.plainFrom = "address";
            }
        }

        /* 忽略差价 */
        [Click("#btn_ignore_difprice")]
        void OnIgnoreDifprice()
        {
            /* 仅仅退货换货类型 */
            int type = refundInfo.Field("type").IntegerValue;
            // Spreads the actual refund difference over the swap-out rows in proportion to their
            // totals, so the exchange receipt absorbs it. For example, difference 20 over rows of
            // 60 and 40 gives 72 and 48, after which the receipt rises by 20 and the actual refund
            // becomes 0.
            if (type != RefundType.REFUND_TYPE_SWAP_GOODS)
            {
                return;
            }

            if (swapoutList.RowCount() == 0)
            {
                Alert("请先添加换出货品！");
                return;
            }

            decimal refundAmount = refundInfo.Field("actual_refund_amount").DecimalValue;
            if (refundAmount == new decimal(0))
            {
                Alert("没有可忽略的差价！");
                return;
            }

            /* 维护换货商品 的总计金额  确保总计金额是所有的商品的总和 而不是退货金额的总和 */
            decimal swapGoodsAmount = new decimal(0);
            foreach (Element tr in swapoutList.Rows())
            {
                swapGoodsAmount += tr.Field("total_amount").DecimalValue;
            }

            Element lastRow = null;
            decimal tmpGoodsAmount = refundAmount;
            bool hasNumEmpty = false;
            // Each row's share is rounded through ToAmount. A zero quantity stops that row with an
            // alert, the later rows are still processed, and the remainder and refresh below are
            // skipped.
            swapoutList.Rows().ForEach(tr =>
            {
                decimal iAmount = tr.Field("total_amount").DecimalValue;
                decimal preAmount = new decimal(0);
                if (swapGoodsAmount != new decimal(0))
                {
                    preAmount = ModelUtils.ToAmount((iAmount / swapGoodsAmount) * refundAmount).ToDecimal(new decimal(0));
                }
                tr.Field("total_amount").SetValue(iAmount + preAmount);
                decimal itotalAmount = tr.Field("total_amount").DecimalValue;
                decimal inum = tr.Field("num").DecimalValue;
                if (inum == new decimal(0))
                {
                    Alert("换出货品数量不能为0---商家编码： " + tr.Field("merchant_no").StringValue);
                    hasNumEmpty = true;
                    return;
                }
                tr.Field("price").SetValue(ModelUtils.ToAmount(itotalAmount / inum));
                tmpGoodsAmount -= preAmount;
                lastRow = tr;
            });

            if (hasNumEmpty)
            {
                return;
            }

            // The rounding remainder goes to the last processed row, and that row's unit price is
            // recomputed.
            if (tmpGoodsAmount != new decimal(0))
            {
                decimal prevAmount = lastRow.Field("total_amount").DecimalValue;
                lastRow.Field("total_amount").SetValue(ModelUtils.ToAmount(prevAmount + tmpGoodsAmount));
                decimal itotalAmount = lastRow.Field("total_amount").DecimalValue;
                decimal inum = lastRow.Field("num").DecimalValue;
                lastRow.Field("price").SetValue(ModelUtils.ToAmount(itotalAmount / inum));
            }

            RefreshBySwapGoods(true);
        }

        /* 重置 */
        [Click("#btn_reset")]
        void OnClickReset()
        {
            // Clears the ids and contact sources, the refund summary, receiver fields, logistics
            // and all three grids. isFx is cleared too, so the controls go back to the normal
            // state.
            tradeId = 0;
            refundId = 0;
            addressId = 0;
            phoneFrom = string.Empty;
            this.plainFrom = string.Empty;
            customerId = 0;
            isFx = false;

            /* 重置退款信息 */
            refundInfo.ForEach(e => e.SetValue(string.Empty), "#txt_msg,[field='tid_list'],[field='trade_no_list'],[field='buyer_nick'],[field='pay_account'],[field='remark']");
            refundInfo.ForEach(e => e.SetValue(ModelUtils.ZeroAmount), "[field='goods_amount'],[field='post_amount'],[field='return_goods_amount'],[field='actual_refund_amount'],[field='guarantee_refund_amount'],[field='direct_refund_amount'],[field='receive_amount'],[field='refund_goods_count'],[field='goods_kind_count']");
            refundInfo.ForEach(e => e.SetValue(0), "#refund_reason,#refund_flag");

            /* 重置调换商品收货人信息 */
            swapInfo.ForEach(e => e.SetValue(string.Empty), "edit[field],widget");
            swapInfo.ForEach(e => e.SetValue(0), "[field='receiver_province'],[field='receiver_city'],[field='receiver_district']");

            logisticsInfo.Field("return_logistics_no").SetValue(string.Empty);
            logisticsInfo.Field("return_logistics_name").SetValue(string.Empty);

            returnList.ListViewClear();
            swapoutList.ListViewClear();
            detailList.ListViewClear();
            FxModifyAction();
        }

        /* 保存 */
        [Click("#btn_save")]
        void OnClickSave()
        {
            SaveOrder(UPDATE_MODE_SAVE, false);
        }

        /* 审核 */
        [Click("#btn_check")]
        void OnClickCheck()
        {
            SaveOrder(UPDATE_MODE_CHECK, false);
        }

        /* 结算 */
        [Click("#btn_settle")]
        void OnClickSettle()
        {
            SaveOrder(UPDATE_MODE_SETTLE, false);
        }

        /// <summary>
        /// Collects the form and grids, validates the returned rows, confirms an unequal exchange,
        /// then creates or updates the document. It shows the result, runs any follow-up server
        /// calls, and then closes or resets. Returns false when validation or a confirmation stops
        /// it.
        /// </summary>
        private bool SaveOrder(int updateMode, bool bForce)
        {
            /* 保存退款单 */
            Dictionary<string, object> refund = refundInfo.Fields(false, "type", "buyer_nick", "reason_id", "return_warehouse_id", "return_goods_amount",
                                                                  "guarantee_refund_amount", "direct_refund_amount","receive_amount", "actual_refund_amount",
                                                                  "flag_id", "remark");
            refund["return_logistics_no"] = logisticsInfo.Field("return_logistics_no").StringValue;
            refund["return_logistics_name"] = logisticsInfo.Field("return_logistics_name").StringValue;
            // from_type defaults to manual add when nothing has been stored on the section.
            refund["from_type"] = refundInfo.GetData("from_type", (int)SALE_FROM_TYPE.MANUAL_ADD);
            /* 拓展字段 */
            Dictionary<string, object> extendData = new Dictionary<string, object>();
            extendData["no_duplicate_return_logistics_no"] = Q("#no_duplicate_return_logistics_no").BoolValue;

            // The type cell is cast straight to int, so the type list must give an integer value.
            int refType = (int)refund["type"];
            bool isChange = refType == RefundType.REFUND_TYPE_SWAP_GOODS;

            IList tradeIds = new ArrayList();
            List<Dictionary<string, object>> returnGoodsList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> returnGoodsComList = new List<Dictionary<string, object>>();
            /* 保存退回商品    返回检查信息 */
            string checkMsg = string.Empty;
            returnList.Rows().ForEach(element =>
            {
                // After the first failed row, the rest of the rows are skipped, so only one
                // message is shown.
                if (!string.IsNullOrEmpty(checkMsg))
                {
                    return;
                }

                /* 增加退回商品等信息 */
                Dictionary<string, object> row = element.Fields(true, "rec_id", "trade_order_id", "trade_id", "refund_num", "refund_amount", "is_guarantee", "remark", "platform_id","oid","num");
                row.Add("spec_id", element.GetData("spec_id", 0));
                row.Add("checked_cost_price", element.Q("[field='checked_cost_price']").GetValue());
                row["spec_id"] = element.GetData("spec_id", 0);
                if (isFx)
                { /* 添加供销金额字段 */
                    row.Add("total_amount", element.GetData("total_amount", string.Empty));
                    row["total_amount"] = element.GetData("total_amount", string.Empty);
                }
                /* 参数对象校验 */
                decimal returnNum = row["refund_num"].ToDecimal(new decimal(0));

                int rec_spec_id = element.GetData("spec_id", 0); 
                int hop_spec_id = element.GetData("sto_spec_id", 0); 
                if (returnNum > row["num"].ToDecimal(new decimal(0)) && rec_spec_id.Equals(hop_spec_id))
                {
                    checkMsg = "货品退款数量不可大于购买数量";
                    return;
                }

                // A cell showing the no-permission text is replaced by the cost price kept in row
                // data.
                if (row["checked_cost_price"].ToString().Equals("无权限"))
                {
                    row["checked_cost_price"] = element.GetData("checked_cost_price_value", new decimal(0));
                }

                string str = TradeUtils.checkGoodsNum(goodsIntCheck, returnNum, "货品退款");/*数字检查*/
                if (!string.IsNullOrEmpty(str))
                {
                    checkMsg = str;
                    return;
                }

                // goods_no and num are kept separately for the same-goods comparison with the
                // swap-out list.
                Dictionary<string, object> fRow = element.Fields(true, "goods_no", "num");
                returnGoodsList.Add(row);
                returnGoodsComList.Add(fRow);
                tradeIds.Add(row["trade_id"]);
            });

            if (!string.IsNullOrEmpty(checkMsg))
            {
                Alert(checkMsg);
                return false;
            }

            List<Dictionary<string, object>> swapGoodsList = null;
            List<Dictionary<string, object>> swapGoodsComList = null;
            /* 退换商品换出商品列表 */
            if (isChange)
            {
                swapGoodsList = new List<Dictionary<string, object>>();
                swapGoodsComList = new List<Dictionary<string, object>>();

                swapoutList.Rows().ForEach(element =>
                {
                    // The swap spec name is taken from the target selector's shown caption, since
                    // the row has no spec name cell.
                    Dictionary<string, object> row = element.Fields(true, "rec_id", "target_type", "target_id", "num", "total_amount", "goods_name", "goods_no", "spec_code", "merchant_no", "remark", "num", "oid");
                    row["spec_name"] = element.Field("target_id").Q("caption").Text;
                    Dictionary<string, object> fRow = element.Fields(true, "goods_no", "num");

                    swapGoodsList.Add(row);
                    swapGoodsComList.Add(fRow);
                });
            }

            /*退换金额组成 包括退货金额 运费 其他流水等等 */
            List<Dictionary<string, object>> refundAmountList = new List<Dictionary<string, object>>();
            detailList.Rows().ForEach(element =>
            {
                Dictionary<string, object> row = element.Fields(true, "rec_id", "is_return", "refund_type", "refund_amount",
                                                                "receive_amount", "is_guarantee", "account_id", "pay_account",
                                                                "account_bank", "account_name", "remark");
                refundAmountList.Add(row);
            });

            Dictionary<string, object> swapRow = null;/* 换货订单*/
            if (isChange)
            {
                decimal changeAmount = refund["actual_refund_amount"].ToDecimal(new decimal(0));
                // A non-zero actual refund on an exchange needs confirmation. The wording differs
                // when the counts match and every returned row finds a swap row with the same
                // goods_no and num. For example, returns A×2 and swap A×2 at a different price
                // give the same-SPU message.
                if (changeAmount != new decimal(0))
                {
                    if (swapGoodsComList.Count() == returnGoodsComList.Count())
                    {
                        List<Dictionary<string, object>> equalGoodsList = new List<Dictionary<string, object>>();
                        for (int i = 0; i < returnGoodsComList.Count(); i++)
                        {
                            Dictionary<string, object> returnGoodsRow = returnGoodsComList[i];
                            object returnGoodsNo = returnGoodsRow["goods_no"];
                            object returnGoodsNum = returnGoodsRow["num"];
                            for (int j = 0; j < swapGoodsComList.Count(); j++)
                            {
                                Dictionary<string, object> swapGoodsRow = swapGoodsComList[j];
                                object swapGoodsNo = swapGoodsRow["goods_no"];
                                object swapGoodsNum = swapGoodsRow["num"];
                                if (returnGoodsNo.Equals(swapGoodsNo) && returnGoodsNum.ToDecimal(new decimal(0)) == swapGoodsNum.ToDecimal(new decimal(0)))
                                {
                                    equalGoodsList.Add(returnGoodsComList[i]);
                                }
                            }
                        }
                        if (equalGoodsList.Count() == returnGoodsComList.Count())
                        {
                            if (!Confirm("退回与换出货品相同（SPU相同）,但不等价,确定继续?"))
                            {
                                return false;
                            }
                        }
                        else
                        {
                            if (!Confirm("换出货品不等价,确定继续?"))
                            {
                                return false;
                            }
                        }
                    }
                    else
                    {
                        if (!Confirm("换出货品不等价,确定继续?"))
                        {
                            return false;
                        }
                    }
                }
                /* 物流信息 */
                swapRow = ElementExtension.Fields(this, false, "goods_amount", "post_amount", "logistics_id", "shop_id", "warehouse_id", "receiver_name", "receiver_mobile", "receiver_telno",
                                                "receiver_province", "receiver_city", "receiver_district", "receiver_address", "print_remark",
                                                "cs_remark");
                swapRow["platform_id"] = swapInfo.GetData("platform_id", 0);
                swapRow["tid"] = swapInfo.GetData("tid", string.Empty);

                int choose_logistics_by_deliver = Q("#choose_logistics_by_deliver").IntegerValue;
                // Choosing logistics by the delivering side sends logistics_id 0, which leaves the
                // choice to the server.
                if (choose_logistics_by_deliver == 1)
                {
                    swapRow["logistics_id"] = 0;
                }

                // The saved contact source is sent with the id that matches it, or 0 when no
                // source is set.
                int id;
                switch (this.phoneFrom)
                {
                    case "trade":  id = tradeId; break;
                    case "address": id = addressId; break;
                    case "refund": id = refundId; break;
                    default: id = 0; break;
                }
                extendData["phone_from"] = this.phoneFrom;
                extendData["phone_from_id"] = id;
            }

            /* 创建或者保存退换单 */
            if (refundId == 0)
            {
                // The returned id is kept at once, so the pre-stockin attach and the remark upload
                // below use the new document.
                refundId = (int)DB.Call("aftersales.refund.Refund.create", refund, extendData, returnGoodsList, swapRow, swapGoodsList, refundAmountList, updateMode);
            }
            else
            {
                /* 担保退款的金额 与 退款商品的退款金额之和相等 */
                decimal guaranteeRefundAmount = new decimal(0);
                // Before an update, the guarantee lines in the detail grid must add up to the
                // guarantee summary, or the save stops.
                foreach (Element tr in detailList.Rows())
                {
                    if (tr.Field("is_guarantee").BoolValue)
                    {
                        guaranteeRefundAmount += tr.Field("refund_amount").DecimalValue;
                    }
                }

                if (refundInfo.Field("guarantee_refund_amount").DecimalValue.CompareTo(guaranteeRefundAmount) != 0)
                {
                    Alert("担保退款金额与退款金额不一致");
                    return false;
                }

                refund["refund_id"] = refundId;
                refund["version_id"] = this.versionId;
                // An agreed exchange whose swap goods may have changed needs an explicit
                // confirmation.
                if (status == RefundStatus.STATUS_AGREE && swapGoodsChange && isChange && !Confirm("退换单已审核，是否继续保存?"))
                {
                    return false;
                }

                try
                {
                    DB.Call("aftersales.refund.Refund.update", refund, extendData, returnGoodsList, swapRow, swapGoodsList, refundAmountList, updateMode, bForce);
                }
                catch (DbException exc)
                {
                    // If the server refuses with a message asking to force the change, the user
                    // can confirm it, and SaveOrder then runs again with bForce set. Other
                    // database errors are thrown again.
                    if (exc.ToString().Contains("强制修改"))
                    {
                        if (!Confirm(exc.ToString()))
                        {
                            return false;
                        }

                        return SaveOrder(updateMode, true);
                    }
                    else
                    {
                        throw exc;
                    }
                }
            }

            if (updateMode == UPDATE_MODE_SAVE)
            {
                if (isFx)//供销锁定状态则显示备注
                {
                    Alert("供销系统创建售后单成功，请到退换管理查看");
                }
                else
                {
                    Alert("保存成功");
                }
            }
            else if (updateMode == UPDATE_MODE_CHECK)
            {
                Alert("审核成功");

                /* 如果是直接关联预入库单 */
                if (args != null && args.PreStockinID > 0)
                {
                    /* 审核结果发生在创建之后*/
                    DB.Call("aftersales.refund.Refund.attachPreStockin", refundId, args.PreStockinID, 0, false);
                    Alert("关联预入库单成功");
                }
            }
            else if (updateMode == UPDATE_MODE_SETTLE)
            {
                Alert("结算成功");
            }

            if (refType == RefundType.REFUND_TYPE_SWAP_GOODS && updateMode == UPDATE_MODE_CHECK)
            {
                // A checked exchange sends its remark and flag back to the source trades. A
                // non-empty result is shown as a partial failure.
                string ret = ((string)DB.Call("aftersales.refund.Refund.autoUploadRefundRemark", refundId, tradeIds));
                if (ret != null && ret != string.Empty)
                {
                    Alert("换出订单创建成功!自动回传备注和标旗失败," + ret);
                }
            }

            // Windows opened for a refund, trade or pre-stockin close with IDOK. Others reset for
            // the next document.
            if (args != null && (args.RefundId > 0 || args.TradeId > 0 || args.PreStockinID > 0))
            {
                this.EndDialog(Window.IDOK);
            }
            else
            {
                OnClickReset();
            }
            // The logistics choice is stored for the next window only after the save succeeded.
            LDB.Cfg["choose_logistics_by_deliver"] = Q("#choose_logistics_by_deliver").IntegerValue;
            return true;
        }

        /// <summary>
        /// 地址提取
        /// </summary>
        [Click("#btn_extract_addr")]
        void OnClickExtractAddr()
        {
            // Parses the typed address into region ids and text. It stops when no province is
            // found, shows any warning, fills the region and address, and fills the name and
            // phones only when the parser found them.
            string addr = Q("[field=receiver_address]").StringValue;
            if (addr.Length == 0)
            {
                Alert("请先填写地址");
                return;
            }

            IDictionary<string, object> address = (IDictionary<string, object>)DB.Call("system.Service.parseAddress", addr);
            if ((int)address["province_id"] == 0)
            {
                Alert("地址解析失败,请确认地址省市区名称与系统内名称一致！");
                return;
            }
            string warning_message = address["warning_message"].ToString();
            if (!string.IsNullOrEmpty(warning_message))
            {
                Alert(warning_message);
            }
            Q("[field='receiver_province']").SetValue(address["province_id"]);
            Q("[field='receiver_city']").SetValue(address["city_id"]);
            Q("[field='receiver_district']").SetValue(address["district_id"]);
            Q("[field='receiver_address']").SetValue(address["address"]);

            if (address["name"] != null && address["name"].ToString() != string.Empty)
            {
                Q("[field='receiver_name']").SetValue(address["name"]);
            }
            if (address["mobile"] != null && address["mobile"].ToString() != string.Empty)
            {
                // A parsed mobile also replaces the telephone number, and both fields are unmasked
                // and made editable.
                Q("[field='receiver_mobile']").SetValue(address["mobile"]).RemoveAttr("fuzzy").SetState(0, ElementState.STATE_READONLY);
                Q("[field='receiver_telno']").SetValue(address["telno"]).RemoveAttr("fuzzy").SetState(0, ElementState.STATE_READONLY);
            }
        }
    }
}
