/*
 * Edits one trade in a single window. OnLoad applies the caller's flags and rights from args, then
 * LoadTrade binds the trade header and its order rows and records masked receiver values, platform
 * ids and the online goods total in fields. Row edit handlers recompute each row's share price,
 * share amount and discount, and CalcTradeTotal then rolls the rows up into the header and marks
 * it changed. The add, scan, import and delete handlers go through AddTradeGoods or the delete
 * attribute, and the refund and replace dialogs save first when edits are pending and reload the
 * trade on success. OnSave sends only the parts marked changed, after putting back unchanged
 * masked values and the remark, and plain receiver data is fetched per field or all at once
 * depending on the shop platform.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// Binds this class to the trade_modify.html view; every element id and field name queried
    /// below must exist in that view.
    /// </summary>
    [Window(
        View = "sales/trade_check/trade_modify.html",
        Title = "修改订单",
        Style = Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX,
        Width = 1050,
        Height = 768
    )]
    class TradeModifyWindow : BaseWindow<TradeModifyParams>
    {
        /// <summary>The list a trade is modified from (args.TradeType), which picks the rights it needs.</summary>
        public enum TradeType
        {
            PREORDER = 1,
            CHECK = 2,
            EXCEPTION = 3,
            LOGISTICS_RETRY_QUEUE = 4,
        }

        /// <summary>
        /// One remark popup shared by the two remark click handlers and Alt+R. While it is visible
        /// it is reloaded with Load, otherwise a new window replaces it, and OnUnload ends it with
        /// IDCANCEL.
        /// </summary>
        private ExpandEditDisplayWindow remarkPopWindow;

        //可刷新且不影响数据
        private int shopPlatformId = 0;
        /// <summary>
        /// shopPlatformId and shopSubPlatformId are read from the bound header in LoadTrade. The
        /// decrypt gate checks the first against limitAllDecodePlatformList, and OnSave treats 39
        /// together with sub platform 4 as isPddCrossBorderTrade.
        /// </summary>
        private int shopSubPlatformId = 0;
        /// <summary>
        /// Loaded from oaid_md5 in LoadTrade, which runs before any save because OnSave reads its
        /// Length. OnSave sends it in modifyInfo and sets it to empty when receiver fields are
        /// rewritten on a non-39, non-Fx trade.
        /// </summary>
        private string oaidMd5 = null;
        /// <summary>
        /// Sum of share_amount over the order rows with a nonzero platform_id, rebuilt on each
        /// LoadTrade; OnBlanceValue uses it as the fixed total that the online rows must keep.
        /// </summary>
        private decimal onlineGoodsAmount = 0;
        //备注，详细地址脱密备份，保存前恢复
        private string oldReceiverName;
        private string oldReceiverMobile;
        private string oldReceiverTelno;
        private string oldReceiverAddress;
        /// <summary>
        /// oldCsRemark comes from the raw trade row, while the receiver values come from the bound
        /// fields. All of them therefore hold what was shown before any plain-text reveal.
        /// </summary>
        private string oldCsRemark;

        /// <summary>
        /// Import error list kept so that OnUnload can end it with IDOK when this window closes.
        /// </summary>
        private ErrorListWindow errorWin;
        public TradeModifyWindow()
        {
        }


        /// <summary>
        /// Sets visibility and rights before LoadTrade binds data, then adjusts the elements
        /// LoadTrade filled. Order matters: LoadTrade shows or hides #add_goods and
        /// #btn_share_favourable again by platform, and the tax-rate and refund settings below are
        /// applied only here, once.
        /// </summary>
        override protected void OnLoad()
        {
            // gitfRightType picks the one gift-add right that gates #gift_div and the gift menu;
            // see checkGiftRight.
            checkGiftRight(args.gitfRightType);
            // #btn_check is shown only when the window is editable and NotCheck is not set. Both
            // it and #btn_save route to OnSave, where this button's id turns on isAddCheck.
            if (!args.IsReadonly && !args.NotCheck)
            {
                this.Q("#btn_check").RemoveAttr("view");
            }
            if (args.GoodsModify)//换货特殊权限，可以添加删除审核订单货品
            {
                // With GoodsModify, every item of the goods menu and the scan controls lose their
                // view attribute, so both menu adds and scan adds are offered.
                this.Q("#goods_menu").RemoveAttr("view");
                this.A("#goods_menu>li").ForEach(e => e.RemoveAttr("view"));
                this.Q("#goods_type").RemoveAttr("view");
                this.Q("#edit_scanno").RemoveAttr("view");
                this.Q("#btn_add_scan").RemoveAttr("view");
            }
            else
            {
                // Without GoodsModify, the menu loses its view attribute while add, import,
                // refund, replace and share entries get view set to empty, and the gift-add menu
                // has it removed.
                this.Q("#goods_menu").RemoveAttr("view");
                this.Q("#add_goods").SetAttr("view", string.Empty);//审核时可添加货品
                this.Q("#import_trade_goods").SetAttr("view", string.Empty);//除换货外都可以导入
                this.Q("#btn_refund").SetAttr("view", string.Empty);//除换货外都可以退款
                this.Q("#btn_replace").SetAttr("view", string.Empty);
                this.Q("#btn_share_favourable").SetAttr("view", string.Empty);//审核时可以分摊
                this.Q("#mnu_gift_add").RemoveAttr("view");
            }
            // The picture setting defaults to false when nothing is stored. OnClickTarget writes
            // it, so the choice carries over to the next window opened.
            if (!LDB.Cfg.Get("trademodify_goodspic_show", false))
            {
                this.Q("body").SetAttr("nopic", string.Empty);
            }

            // Loads the custom trade-type property names into #trade_type_prop before LoadTrade
            // binds the values.
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", string.Empty, true);
            // Readonly mode marks body with show_mode=view and disables the header and the rows
            // present at this point.
            if (args.IsReadonly)
            {
                this.Q("body").SetAttr("show_mode", "view");
                this.Q("#trade_baseinfo").SetState(ElementState.STATE_DISABLED);
                this.Q("#order_list").Rows().ForEach(tr => tr.SetState(ElementState.STATE_DISABLED));
            }
            // LoadTrade also runs after every successful refund, replace or OnSave(null), so what
            // it sets is reapplied each time; the steps below are not.
            LoadTrade(args.TradeId);

            // Without GoodsModify, tax-rate cells are disabled and the refund button is hidden by
            // style, on top of the view attribute set above.
            if (!args.GoodsModify)
            {
                this.A("[field='tax_rate']").ForEach(o => o.SetState(ElementState.STATE_DISABLED));
                this.Q("#btn_refund").SetStyleAttr("display", "none");
            }

            // Copies the bound cs_remark into the separate #cs_remark element. ChangedCsRemark,
            // the remark popups and the save-failure path keep the two in step afterwards.
            this.Q("#cs_remark").SetValue(this.Q("#trade_baseinfo").Field("cs_remark").StringValue);
            // Both rights start true, so a TradeType outside 1 to 4 leaves the warehouse and
            // logistics selects enabled.
            bool ware_right = true;
            bool logis_right = true;
            // The numbers match TradeType's PREORDER, CHECK, EXCEPTION and LOGISTICS_RETRY_QUEUE,
            // and each list checks its own pair of right names.
            if (args.TradeType == 1)
            {
                ware_right = ModelUtils.HasRight("sales_perorder_chg_trade_warehouse", true);
                logis_right = ModelUtils.HasRight("sales_perorder_chg_trade_logistics", true);
            }
            else if (args.TradeType == 2)
            {
                ware_right = ModelUtils.HasRight("sales_check_chg_trade_warehouse", true);
                logis_right = ModelUtils.HasRight("sales_check_chg_trade_logistics", true);
            }
            else if (args.TradeType == 3)
            {
                ware_right = ModelUtils.HasRight("sales_mgr_exception_chg_trade_warehouse", true);
                logis_right = ModelUtils.HasRight("sales_mgr_exception_chg_trade_logistics", true);
            }
            else if (args.TradeType == 4)
            {
                ware_right = ModelUtils.HasRight("client_assistant_chg_warehouse", true);
                logis_right = ModelUtils.HasRight("client_assistant_chg_logistics", true);
            }
            if (!logis_right)
            {
                this.Q("#sel_logi").SetState(ElementState.STATE_DISABLED);
            }
            if (!ware_right)
            {
                this.Q("#sel_ware").SetState(ElementState.STATE_DISABLED);
            }
            // Totals are shown once from the loaded rows. Later edits update the header through
            // CalcTradeTotal instead.
            ShowTotalCount();
            this.Maximize();
        }

        /// <summary>
        /// Ends the remark popup and the import error list if they were opened, so neither stays
        /// open after this window closes.
        /// </summary>
        override protected void OnUnload()
        {
            if (remarkPopWindow != null)
            {
                remarkPopWindow.EndDialog(IDCANCEL);
            }

            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
                errorWin = null;
            }
        }

        /// <summary>
        /// Sums num and share_amount over every row, with no refund or delete filter, and writes
        /// both through ModelUtils formatting. For example, rows with num 2 and 1 and share amounts
        /// 24 and 5.50 show 3 and 29.50.
        /// </summary>
        void ShowTotalCount()
        {
            decimal total_num = 0;
            decimal total_amount = 0;
            var orderlist = this.Q("#order_list");
            foreach (var line in orderlist.Rows())
            {
                total_num += line.Field("num").DecimalValue;
                total_amount += line.Field("share_amount").DecimalValue;
            }
            this.Q("[field=total_num]").SetValue(ModelUtils.ToGoodsNum(total_num));
            this.Q("[field=total_price]").SetValue(ModelUtils.ToAmount(total_amount));
        }

        /// <summary>
        /// Rebinds the window from the trade id. It clears changed marks, binds the header row and
        /// the order rows, records platform ids, masked values and the online total, and sets what
        /// is editable by whether the trade is online. It runs on load and after each refund,
        /// replace or save, so any unsaved edit is discarded.
        /// </summary>
        private void LoadTrade(int tradeId)
        {
            // Reset before the rows are summed again below; otherwise each reload would add onto
            // the previous total.
            onlineGoodsAmount = 0;
            // Removes every changed attribute, so after a reload OnSave sends nothing until the
            // user edits again.
            this.ForEach(tr => tr.RemoveAttr("changed"), "[changed]");
            var baseinfo = this.Q("#trade_baseinfo");
            baseinfo.Field("receiver_mobile").RemoveAttr("filter");//所有者端无需输入过滤
            baseinfo.Field("receiver_telno").RemoveAttr("filter");
            // DB.Row is given sales.TradeQuery.get and the id. Its row feeds both oldCsRemark and
            // the header binding.
            Row trade = DB.Row("sales.TradeQuery.get", tradeId);
            oldCsRemark = trade["cs_remark"].ToString();
            baseinfo.Bind(trade);
            // These ids are kept as element data rather than fields. OnSave reads version_id, the
            // decrypt handlers read platform_id, and the lack-goods case reads shop, customer and
            // warehouse.
            baseinfo.SetData("platform_id", trade["platform_id"]);
            baseinfo.SetData("version_id", trade["version_id"]);
            baseinfo.SetData("warehouse_id", trade["warehouse_id"]);
            baseinfo.SetData("customer_id", trade["customer_id"]);
            baseinfo.SetData("shop_id", trade["shop_id"]);
            baseinfo.SetData("logistics_no", trade["logistics_no"]);
            // Filters are restored only after Bind, so bound values containing characters outside
            // them, such as *, were written as they are. virtual_mobile is removed from the mobile
            // field at the same step.
            baseinfo.Field("receiver_mobile").SetAttr("filter", "0~9*").RemoveAttr("virtual_mobile");
            baseinfo.Field("receiver_telno").SetAttr("filter", "-0~9*");
            // Read from the bound header; the decrypt gate and OnSave use these instead of the
            // fields.
            shopPlatformId = baseinfo.Field("shop_platform_id").IntegerValue;
            shopSubPlatformId = baseinfo.Field("shop_sub_platform_id").IntegerValue;
            oaidMd5 = baseinfo.Field("oaid_md5").StringValue;
            // Applies the invoice readonly rule to the invoice type just bound.
            OnInvoiceTypeChanged();
            //设置可修改范围
            checkSpecDelRight();

            // platform_id 0 marks an offline trade, as the code's own comment says. It decides
            // header editing here and, in the row loop below, row editing.
            int platformId = baseinfo.GetData("platform_id", 0);
            if (platformId == 0)//非在线订单
            {
                // Even offline, #add_goods is hidden without the add-goods right. Online trades
                // hide it in every case in the else branch.
                if (!ModelUtils.HasRight("sales_check_goods_handle_add_goods", true))
                {
                    this.Q("#add_goods").SetStyleAttr("display", "none");
                }
                //可修改店铺类型
                this.Q("#sel_shop").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                this.Q("#sel_delivery_term").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                this.Q("#btn_share_favourable").SetStyleAttr("display", "block");
                // Discount, receivable and post amount become editable so that OnEditTradeAmount
                // can balance them against each other.
                baseinfo.Field("discount").RemoveAttr("readonly");
                baseinfo.Field("receivable").RemoveAttr("readonly");
                baseinfo.Field("post_amount").RemoveAttr("readonly");
                //设置订单类型可修改
                this.Q("#sel_trade_type").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
                // The checked option of the trade_type popup is enabled too, so the current type
                // stays selectable.
                this.Q("widget[field='trade_type'] > popup > option:checked").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
            }
            else//在线订单
            {
                // Only discount and receivable are made readonly here; post_amount keeps whatever
                // readonly state it had.
                baseinfo.Field("discount").SetAttr("readonly", string.Empty);
                baseinfo.Field("receivable").SetAttr("readonly", string.Empty);
                this.Q("#btn_share_favourable").SetStyleAttr("display", "none");
                this.Q("#add_goods").SetStyleAttr("display", "none");
                //不可修改店铺类型
                this.Q("#sel_shop").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
                this.Q("#sel_delivery_term").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);

                //线上订单只能扫码添加赠品
                this.Q("#goods_type option[value=1]").SetStyleAttr("display", "none");
                this.Q("#goods_type option[value=2]").SetStyleAttr("display", "none");
                // Scan type 3 is preselected, which OnClickAddGoodsByScan reads as a barcode
                // lookup added as a gift.
                this.Q("#goods_type").SetValue(3);
            }

            // A * marks a masked value. Each such field gets fuzzy and readonly, so it changes
            // only through a reveal or address extraction. The value shown is stored for OnSave to
            // restore.
            string receiverMobile = baseinfo.Field("receiver_mobile").StringValue;
            oldReceiverMobile = receiverMobile;
            if (receiverMobile.Contains("*"))
            {
                baseinfo.Field("receiver_mobile").SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY, ElementState.STATE_NONE, true);
            }
            string receiverTelno = baseinfo.Field("receiver_telno").StringValue;
            oldReceiverTelno = receiverTelno;
            if (receiverTelno.Contains("*"))
            {
                baseinfo.Field("receiver_telno").SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY, ElementState.STATE_NONE, true);
            }
            string receiverName = baseinfo.Field("receiver_name").StringValue;
            oldReceiverName = receiverName;
            if (receiverName.Contains("*"))
            {
                baseinfo.Field("receiver_name").SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY, ElementState.STATE_NONE, true);
            }
            string buyer_nick = baseinfo.Field("buyer_nick").StringValue;//平台订单昵称有可能脱密
            // buyer_nick is locked the same way but has no backup, and OnSave does not restore it.
            if (buyer_nick.Contains("*"))
            {
                baseinfo.Field("buyer_nick").SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY, ElementState.STATE_NONE, true);
            }
            string receiverAddress = baseinfo.Field("receiver_address").StringValue;
            oldReceiverAddress = receiverAddress;
            if (receiverAddress.Contains("*"))
            {
                baseinfo.Field("receiver_address").SetAttr("fuzzy", true).SetState(ElementState.STATE_READONLY, ElementState.STATE_NONE, true);
                // #show_addr is marked fuzzy too; OnShowAddr clears that mark after revealing.
                this.Q("#show_addr").SetAttr("fuzzy", true);
            }
            var orderlist = this.Q("#order_list");
            // Rows come from the modify adapter query. Each tr carries data such as edit,
            // spec_count, platform_id and goods_id, which this loop and later handlers read.
            orderlist.DbBind("sales.TradeQuery.queryOrdersModifyAdapter", tradeId);

            foreach (var tr in orderlist.Rows())
            {
                // Rows whose edit data is 1 get a discount ratio of 0 and a disabled ratio cell.
                if (tr.GetData("edit", 0) == 1)
                {
                    tr.Field("discount_ratio").SetValue(0).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                }

                if (platformId != 0)
                {
                    //在线订单无法修改折扣
                    tr.Field("discount_ratio").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                }
                // The spec is locked when fewer than two specs exist or the trade is Fx. Otherwise
                // OnLoadGoodsSpec fills its choices on focus.
                if (tr.GetData("spec_count", 0) < 2 || FxUtils.isFx(platformId))
                {
                    tr.Field("spec_id").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);//无其余可选规格，锁定规格编号
                }
                // Only online rows count. For example, online rows of 40 and 60 give 100, which
                // OnBlanceValue later splits.
                if (tr.GetData("platform_id", 0) != 0)
                {
                    //平台在线订单统计优惠金额
                    onlineGoodsAmount += tr.Field("share_amount").DecimalValue;
                }
            }
        }

        /// <summary>
        /// Shows #btn_spec_del when the trade's list grants a delete right: any of three for
        /// TradeType 1, either of two for 2, or the one for 3. TradeType 4 and any other value hide
        /// it; #mnu_del still routes to OnClickDelSpec.
        /// </summary>
        private void checkSpecDelRight()
        {
            bool specDelRight = false;
            if (args.TradeType == 1)
            {
                if (ModelUtils.HasRight("sales_preorder_allocating_gift_deal_delete", true) ||
                    ModelUtils.HasRight("sales_preorder_exchange_gift_deal_delete", true) ||
                    ModelUtils.HasRight("sales_preorder_handling_gift_deal_delete", true))
                {
                    specDelRight = true;
                }
            }
            else if (args.TradeType == 2)
            {
                if (ModelUtils.HasRight("sales_check_goods_handle_delete_goods", true) ||
                    ModelUtils.HasRight("sales_check_goods_handle_delete_gift", true))
                {
                    specDelRight = true;
                }
            }
            else if (args.TradeType == 3)
            {
                if (ModelUtils.HasRight("sales_mgr_exception_gift_deal_delete", true))
                {
                    specDelRight = true;
                }
            }

            if (specDelRight)
            {
                this.Q("#btn_spec_del").SetStyleAttr("display", "block");
            }
            else
            {
                this.Q("#btn_spec_del").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// Reveals the receiver address. Shops outside limitAllDecodePlatformList that are not Fx
        /// reveal every masked field at once through showAllPlainInfo. Otherwise only the address
        /// is fetched with getTradePlain.
        /// </summary>
        [Click("#show_addr")]
        private void OnShowAddr(Element e)
        {
            var baseinfo = this.Q("#trade_baseinfo");
            int platform_id = baseinfo.GetData("platform_id", 0);
            if (!ShopPlatformId.limitAllDecodePlatformList.Contains(shopPlatformId) && !FxUtils.isFx(platform_id))
            {
                showAllPlainInfo();
                // The button's fuzzy mark is cleared even when showAllPlainInfo stopped at the
                // decrypt dialog or failed.
                e.RemoveAttr("fuzzy");
                return;
            }

            var infoMap = DB.Call("sales.TradeQuery.getTradePlain", args.TradeId, "receiver_address", 0, 0, string.Empty) as IDictionary<string, object>;
            string plainVal = string.Empty;
            // The map must hold pdd_decode and pwd. When pdd_decode is true, shop_id, tid, field
            // and account are also needed for CallPddGetPlain.
            if (!infoMap["pdd_decode"].ToBool())
            {
                plainVal = infoMap["pwd"].ToString();
            }
            else
            {
                //pdd_decode 0:本地解密 1：调接口解密
                plainVal = Utils.CallPddGetPlain(infoMap["shop_id"].ToString(), infoMap["tid"].ToString(), infoMap["pwd"].ToString(), infoMap["field"].ToString(), infoMap["account"].ToString(), "0");
            }
            // The address becomes editable and is written with its changed mark removed, so the
            // revealed text counts as unchanged. OnSave then puts oldReceiverAddress back unless
            // the user edits the field.
            this.Q("#receiver_address").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true).
               SetValue(plainVal, true).RemoveAttr("changed").RemoveAttr("fuzzy");

            e.RemoveAttr("fuzzy");
        }

        /// <summary>
        /// Handles a mouse-up in the sinking phase on the telno, name and nick elements, acting
        /// only when the press is on the element's icon. Every path returns false.
        /// </summary>
        [Event(Code = (uint)EventGroups.HANDLE_MOUSE, Cmd = (uint)MouseEvents.UP | (uint)PHASE_MASK.SINKING,
            Target = "#telno,#receiver_name,#buyer_nick")]
        private bool OnShowPlainInfo(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
            {
                return false;
            }

            var baseinfo = this.Q("#trade_baseinfo");
            int platform_id = baseinfo.GetData("platform_id", 0);
            if (!ShopPlatformId.limitAllDecodePlatformList.Contains(shopPlatformId) && !FxUtils.isFx(platform_id))
            {
                showAllPlainInfo();
                return false;
            }

            // The clicked element's field attribute names both the value fetched and the switch
            // case below. Any other field fetches a value but writes nothing.
            string field = e.Attr("field");
            var infoMap = DB.Call("sales.TradeQuery.getTradePlain", args.TradeId, field, 0, 0, string.Empty) as IDictionary<string, object>;
            string plainVal = string.Empty;
            if (!infoMap["pdd_decode"].ToBool())
            {
                plainVal = infoMap["pwd"].ToString();
            }
            else
            {
                //pdd_decode 0:本地解密 1：调接口解密
                plainVal = Utils.CallPddGetPlain(infoMap["shop_id"].ToString(), infoMap["tid"].ToString(), infoMap["pwd"].ToString(), infoMap["field"].ToString(), infoMap["account"].ToString(), "0");
            }
            switch (field)
            {
                case "receiver_mobile":
                    // The filter is lifted before SetValue and put back after, the same order
                    // LoadTrade uses around Bind, so the fetched text is written as returned.
                    e.RemoveAttr("filter").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true).SetValue(plainVal, true).RemoveAttr("changed").RemoveAttr("fuzzy").SetAttr("filter", "0~9*");
                    break;
                case "receiver_telno":
                    e.RemoveAttr("filter").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true).SetValue(plainVal, true).RemoveAttr("changed").RemoveAttr("fuzzy").SetAttr("filter", "-0~9*");
                    break;
                case "receiver_name":
                    e.SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true).SetValue(plainVal, true).RemoveAttr("changed").RemoveAttr("fuzzy");
                    break;
                case "buyer_nick":
                    // buyer_nick keeps its readonly state; only its value and fuzzy mark change.
                    e.SetValue(plainVal, true).RemoveAttr("fuzzy");
                    break;
            }

            return false;
        }

        /// <summary>
        /// Mouse-up on #mobile's icon. Outside the gated platforms it reveals all fields; otherwise
        /// it hands the element, trade id and receiver_mobile to
        /// PddViewCheckWindow.setPddVirtualFields.
        /// </summary>
        [Event(Code = (uint)EventGroups.HANDLE_MOUSE, Cmd = (uint)MouseEvents.UP | (uint)PHASE_MASK.SINKING, Target = "#mobile")]
        private bool OnShowPhone(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
            {
                return false;
            }

            var baseinfo = this.Q("#trade_baseinfo");
            int platform_id = baseinfo.GetData("platform_id", 0);
            if (!ShopPlatformId.limitAllDecodePlatformList.Contains(shopPlatformId) && !FxUtils.isFx(platform_id))
            {
                showAllPlainInfo();
                return false;
            }

            PddViewCheckWindow pddWindow = new PddViewCheckWindow();
            pddWindow.setPddVirtualFields(e, 0, args.TradeId, "receiver_mobile", true);
            return false;
        }

        /// <summary>
        /// Fetches every plain receiver field in one call. When getDecryptReportInfo returns a
        /// positive report type, DecryptSettingWindow must be confirmed first and its DecryptType
        /// and ExpireDate are passed on. Cancelling returns with nothing changed; otherwise both
        /// stay 0.
        /// </summary>
        private void showAllPlainInfo()
        {
            int reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "trade", args.TradeId);
            int decryptType = 0, expireDate = 0;
            if (reportType > 0)
            {
                DecryptSettingParam p = new DecryptSettingParam();
                p.ReportType = reportType;
                if (this.DoModal<DecryptSettingWindow, DecryptSettingParam>(null, p) == IDOK)
                {
                    decryptType = p.DecryptType;
                    expireDate = p.ExpireDate;
                }
                else
                {
                    return;
                }
            }
            // An event id from Utils.CallFxgEventId is fetched before the call and passed as its
            // last argument.
            string fxgEventId = Utils.CallFxgEventId();
            try
            {
                var result = DB.Call("sales.TradeQuery.getAllPlainInfo", args.TradeId, string.Empty, decryptType, expireDate, fxgEventId) as IDictionary<string, object>;
                Element baseinfo = this.Q("#trade_baseinfo");
                // Each field is written with changed removed, so OnSave treats the revealed values
                // as unchanged and sends the stored originals unless they are edited afterwards.
                baseinfo.Field("buyer_nick").SetValue(result["buyer_nick"].ToString(), true).RemoveAttr("fuzzy");
                baseinfo.Field("receiver_mobile").RemoveAttr("filter").SetValue(result["receiver_mobile"].ToString(), true).SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true).RemoveAttr("changed").RemoveAttr("fuzzy").SetAttr("filter", "0~9*");
                baseinfo.Field("receiver_telno").RemoveAttr("filter").SetValue(result["receiver_telno"].ToString(), true).SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true).RemoveAttr("changed").RemoveAttr("fuzzy").SetAttr("filter", "-0~9*");
                baseinfo.Field("receiver_name").SetValue(result["receiver_name"].ToString(), true).SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true).RemoveAttr("changed").RemoveAttr("fuzzy");
                baseinfo.Field("receiver_address").SetValue(result["receiver_address"].ToString(), true).SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true).RemoveAttr("changed").RemoveAttr("fuzzy");
                // #phone_tips is shown and #mobile narrowed to 52% only when the fetch succeeded.
                this.Q("#phone_tips").SetStyleAttr("display", "block");
                this.Q("#mobile").SetStyleAttr("width", "52%");
            }
            catch (Exception ex)
            {
                // On failure the fields keep their masked text but lose fuzzy and readonly, so
                // they become editable; then the error message is shown.
                Element baseinfo = this.Q("#trade_baseinfo");
                baseinfo.Field("buyer_nick").RemoveAttr("fuzzy");
                baseinfo.Field("receiver_mobile").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true).RemoveAttr("changed").RemoveAttr("fuzzy");
                baseinfo.Field("receiver_telno").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true).RemoveAttr("changed").RemoveAttr("fuzzy");
                baseinfo.Field("receiver_name").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true).RemoveAttr("changed").RemoveAttr("fuzzy");
                baseinfo.Field("receiver_address").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true).RemoveAttr("changed").RemoveAttr("fuzzy");
                Alert(ex.Message);
            }
        }

        /// <summary>
        /// Stores the checkbox state under trademodify_goodspic_show and toggles body's nopic
        /// attribute to match, the same attribute OnLoad sets from that setting.
        /// </summary>
        [Click("#show_pic")]
        private void OnClickTarget(Element e)
        {
            bool ischecked = e.BoolValue;
            LDB.Cfg["trademodify_goodspic_show"] = ischecked;
            if (!ischecked)
            {
                this.Q("body").SetAttr("nopic", string.Empty);
                return;
            }
            this.Q("body").RemoveAttr("nopic");
        }

        /// <summary>
        /// On focus or popup update of a delay_fill cell, fills its choices using the row's
        /// goods_id, or 0 when the row has no goods_id data.
        /// </summary>
        [GotFocus("#order_list [delay_fill]"), UpdatePopupUI("#order_list [delay_fill]")]
        private void OnLoadGoodsSpec(Element e)
        {
            var orderTr = e.SelectParent("tr");
            int goodsId = orderTr.GetData("goods_id", 0);
            e.FillDelay(goodsId);
        }
        //发票类型下拉菜单里有选择change时的回调处理
        [SelectChanged("[field=invoice_type]")]
        private void OnInvoiceTypeChanged()
        {
            // Type 0 makes title and content readonly, and any other value makes them editable.
            // LoadTrade also calls this after binding.
            int invoiceType = this.Q("[field=invoice_type]").IntegerValue;
            if (invoiceType == 0)//不开发票
            {
                this.Q("[field=invoice_title]").SetState(ElementState.STATE_READONLY, ElementState.STATE_NONE);
                this.Q("[field=invoice_content]").SetState(ElementState.STATE_READONLY, ElementState.STATE_NONE);
            }
            else//开发票
            {
                this.Q("[field=invoice_title]").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY);
                this.Q("[field=invoice_content]").SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY);
            }
        }
        /// <summary>
        /// Looks up the area alias for the current logistics id, province, city and district and
        /// writes it to receiver_dtb; the same lookup ends OnClickExtractAddr.
        /// </summary>
        private void OnDistrictChanged()
        {
            int logisticsId = this.Q("[field=logistics_id]").IntegerValue;
            string province = this.Q("[field=province]").StringValue;
            string city = this.Q("[field=city]").StringValue;
            string district = this.Q("[field=district]").StringValue;

            string alias = DB.Call("setting.strategy.LogisticsAreaAlias.getAliasName", logisticsId, province, city, district) as string;
            this.Q("[field=receiver_dtb]").SetValue(alias);
        }

        #region msg command

        /// <summary>
        /// Refunds the checked rows through InsaleRefundWindow and reloads on OK. A checked row
        /// with an Fx platform_id raises AlertException, which stops before the dialog opens.
        /// </summary>
        [Click("#btn_refund")]
        private void OnNewRefund()
        {
            // SelectedRowsId supplies the ids for the dialog, and the ForEach below checks the
            // same checked rows.
            List<int> orderList = this.Q("#order_list").SelectedRowsId();
            if (orderList.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            this.Q("#order_list").ForEach(element =>
            {
                if (FxUtils.isFx(element.GetData("platform_id", 0)))
                {
                    throw new AlertException("系统供销订单只能整单右键 退款/取消");
                }
            }, "tr:not(.header):checked");

            InsaleRefundParams p = new InsaleRefundParams();
            p.orderList = orderList;
            if (this.DoModal<InsaleRefundWindow, InsaleRefundParams>(null, p) == IDOK)
            {
                LoadTrade(args.TradeId);
            }
        }

        /// <summary>
        /// Undoes refunds. Every checked row must have refund_status 3 or more, or the whole
        /// command stops at the first row that does not. The same dialog then opens with Restore
        /// set.
        /// </summary>
        [Command("#mnu_restore")]
        private void OnRestoreRefund()
        {
            List<int> orders = new List<int>();
            var orderList = this.Q("#order_list");
            orderList.ForEach(element =>
            {
                if (element.GetData("refund_status", 0) < 3)
                {
                    throw new AlertException("货品“" + element.Field("goods_name").Value + "”未退款");
                }
                // Ids are collected while checking, so an empty list means nothing was checked.
                orders.Add(element.RecId());
            }, "tr:not(.header):checked");
            if (orders.Count == 0)
            {
                Alert("请选择货品");
                return;
            }

            InsaleRefundParams p = new InsaleRefundParams();
            p.orderList = orders;
            p.Restore = true;
            if (this.DoModal<InsaleRefundWindow, InsaleRefundParams>(null, p) == IDOK)
            {
                LoadTrade(args.TradeId);
            }
        }

        /// <summary>
        /// Replaces goods in the checked rows through TradeSingleReplaceGoodsWindow. All checked
        /// rows must share one platform_id and one src_oid. For example, rows (platform 1, oid A)
        /// and (1, B) stop at the second with an alert.
        /// </summary>
        [Click("#btn_replace")]
        [Command("#mnu_chg")]
        private void OnReplaceGoods()//单个货品换
        {
            Element tradeInfo = this.Q("#trade_baseinfo");
            Element orderlist = this.Q("#order_list");
            List<int> orders = new List<int>();
            // -1 means no row has been seen yet, so the first checked row only sets the reference
            // values.
            int lastPlatformId = -1;
            string lastOid = string.Empty;

            int oldWarehouse = this.Q("#sel_ware").IntegerValue;
            orderlist.ForEach(
                element =>
                {
                    int platform = element.GetData("platform_id", 0);
                    string oid = element.Field("src_oid").StringValue;
                    if (lastPlatformId >= 0)//分销订单有跨平台订单，只需判断oid
                    {
                        if (platform != lastPlatformId || lastOid != oid)
                        {
                            throw new AlertException("一次选择多个货品，必须是属于同一子订单");
                        }
                    }
                    lastPlatformId = platform;
                    lastOid = oid;
                    orders.Add(element.RecId());
                },
                "tr:not(.header):checked");

            // Pending edits on the header or rows must be saved first. OnSave(null) saves and
            // reloads without closing, and a false result or a declined confirm cancels the
            // replace.
            if (tradeInfo.AttrExists("changed") || orderlist.AttrExists("changed"))
            {
                if (!Confirm("已修改订单，换货前需要先保存，请确定？"))
                {
                    return;
                }
                if (!OnSave(null))
                {
                    return;
                }
            }

            if (orders.Count == 0)
            {
                Alert("请选择货品");
                return;
            }

            List<int> tids = new List<int>();
            tids.Add(args.TradeId);
            // version_id is read after the possible save, so it is the one LoadTrade just bound;
            // the warehouse was read from the select before it.
            TradeReplaceGoodsParams p = new TradeReplaceGoodsParams()
            {
                TradeIds = tids,
                OrderIds = orders,
                WarehouseId = oldWarehouse,
                CsRemark = tradeInfo.Field("cs_remark").StringValue,
                BuyerMessage = tradeInfo.Field("buyer_message").StringValue,
                VersionId = tradeInfo.GetData("version_id", 0)
            };
            if (this.DoModal<TradeSingleReplaceGoodsWindow, TradeReplaceGoodsParams>(null, p) == IDOK)
            {
                LoadTrade(args.TradeId);
            }
        }

        /// <summary>
        /// Uses the same selection rule and save step as OnReplaceGoods. It checks the selection
        /// before offering to save and opens the dialog with HeaderType 2 and no remark or buyer
        /// message.
        /// </summary>
        [Command("#mnu_chg_more")]
        private void OnReplaceGoodsMore()//单订单换多个货品入口
        {
            List<int> orders = new List<int>();
            var orderlist = this.Q("#order_list");
            int lastPlatform = -1;
            string lastOid = string.Empty;
            int oldWarehouse = this.Q("#sel_ware").IntegerValue;
            orderlist.ForEach(element =>
                {
                    int platform = element.GetData("platform_id", 0);
                    string oid = element.Field("src_oid").StringValue;
                    if (lastPlatform >= 0)
                    {
                        if (platform != lastPlatform || lastOid != oid)
                        {
                            throw new AlertException("一次选择多个货品，必须是属于同一子订单");
                        }
                    }
                    lastPlatform = platform;
                    lastOid = oid;
                    orders.Add(element.RecId());
                }, "tr:not(.header):checked");
            if (orders.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            var tradeInfo = this.Q("#trade_baseinfo");
            if (tradeInfo.AttrExists("changed") || orderlist.AttrExists("changed"))
            {
                if (!Confirm("已修改订单，换货前需要先保存，请确定？"))
                {
                    return;
                }
                if (!OnSave(null))
                {
                    return;
                }
            }

            List<int> tids = new List<int>()
            {
                args.TradeId
            };
            TradeReplaceGoodsParams p = new TradeReplaceGoodsParams()
            {
                TradeIds = tids,
                VersionId = tradeInfo.GetData("version_id", 0),
                WarehouseId = oldWarehouse,
                OrderIds = orders,
                HeaderType = 2
            };
            if (this.DoModal<TradeSingleReplaceGoodsWindow, TradeReplaceGoodsParams>(null, p) == IDOK)
            {
                LoadTrade(args.TradeId);
            }
        }

        /// <summary>
        /// Opens TradeReplaceGoodsMoreWindow for the checked rows without the same-suborder rule.
        /// An id of 0 means a row added since the last save, so the user must save first.
        /// </summary>
        [Command("#mnu_chg_more_plus")]
        private void OnReplaceGoodsMorePlus()//单订单换多个货品入口，可以批量换商家编码
        {
            Element orderlist = this.Q("#order_list");
            List<int> o_ids = orderlist.SelectedRowsId();
            if (o_ids.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            if (o_ids.Contains(0))
            {
                Alert("添加或删除货品后清先保存在进行换货");
                return;
            }

            //餐饮的单不允许换超过上限个货品
            DB.Call("sales.TradeEdit.replaceMoreGoodsCheck", args.TradeId, o_ids);
            
            var tradeInfo = this.Q("#trade_baseinfo");
            if (tradeInfo.AttrExists("changed") || orderlist.AttrExists("changed"))
            {
                if (!Confirm("已修改订单，换货前需要先保存，请确定？"))
                {
                    return;
                }
                if (!OnSave(null))
                {
                    return;
                }
            }

            // Only the trade id, version and row ids are passed; on OK the trade is reloaded.
            TradeReplaceParams p = new TradeReplaceParams()
            {
                TradeId = args.TradeId,
                VersionId = tradeInfo.GetData("version_id", 0),
                OrderIds = o_ids
            };
            if (this.DoModal<TradeReplaceGoodsMoreWindow, TradeReplaceParams>(null, p) == IDOK)
            {
                LoadTrade(args.TradeId);
            }
        }


        /// <summary>
        /// 组合装换组合装
        /// </summary>
        [Command("#mnu_suite_chg_suite")]
        private void OnSuiteReplaceSuite()
        {
            // Every checked row must have a suite_no, and all must share platform and src_oid as
            // in OnReplaceGoods.
            List<int> orders = new List<int>();
            var orderlist = this.Q("#order_list");
            int lastPlatform = -1;
            string lastOid = string.Empty;
            int oldWarehouse = this.Q("#sel_ware").IntegerValue;
            orderlist.ForEach(
                element =>
                {
                    int platform = element.GetData("platform_id", 0);
                    string oid = element.Field("src_oid").StringValue;
                    string suiteno = element.Field("suite_no").StringValue;
                    
                    if (string.IsNullOrEmpty(suiteno))
                    {
                        throw new AlertException("所选货品必须是组合装");
                    }
                    if (lastPlatform >= 0)
                    {
                        if (platform != lastPlatform || lastOid != oid)
                        {
                            throw new AlertException("一次选择多个货品，必须是属于同一子订单。");
                        }
                    }
                    lastPlatform = platform;
                    lastOid = oid;
                    orders.Add(element.RecId());
                },
                "tr:not(.header):checked");
            // Second pass over unchecked, unfiltered rows: one still sharing the chosen src_oid
            // means part of the suite is left out, and the command stops. For example, a suite
            // spread over three rows with two checked fails here.
            orderlist.ForEach(
                element =>
                {
                    string oid = element.Field("src_oid").StringValue;
                    if (lastOid == oid)
                    {
                        throw new AlertException("组合装（同一子订单）货品未全部选中。");
                    }
                },
                "tr:not(.header):not(:checked):not(.lv_filter)");

            if (orders.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            var tradeInfo = this.Q("#trade_baseinfo");
            if (tradeInfo.AttrExists("changed") || orderlist.AttrExists("changed"))
            {
                if (!Confirm("已修改订单，换货前需要先保存，请确定？"))
                {
                    return;
                }
                if (!OnSave(null))
                {
                    return;
                }
            }

            // TradeReplaceSuiteChgSuiteWindow gets no warehouse; on OK the trade is reloaded.
            TradeReplaceParams p = new TradeReplaceParams()
            {
                VersionId = tradeInfo.GetData("version_id", 0),
                OrderIds = orders,
                TradeId = args.TradeId
            };
            if (this.DoModal<TradeReplaceSuiteChgSuiteWindow, TradeReplaceParams>(null, p) == IDOK)
            {
                LoadTrade(args.TradeId);
            }
        }
        #endregion

        #region add goods

        /// <summary>
        /// Picks specs in the current warehouse, locked to it, with a count per spec, and adds each
        /// as a gift; p.Numbers[i] is the count for p.SpecIds[i]. A warehouse of 0 stops first.
        /// </summary>
        [Click("#btn_add_gift"), MouseClick("#btn_add_gift_spec"), Command("#mnu_gift_add_spec")]
        private void OnClickAddGiftSpec()
        {
            int oldWareId = this.Q("#sel_ware").IntegerValue;
            if (oldWareId == 0)
            {
                Alert("仓库不能为空");
                return;
            }
            OmsGoodsSpecSelectParams p = new OmsGoodsSpecSelectParams();
            p.Multiple = true;
            p.WarehouseId = oldWareId;
            p.WithNumber = true;
            p.LockWarehouse = true;

            if (this.DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, p) == IDOK)
            {
                for (int i = 0; i < p.SpecIds.Count; i++)
                {
                    // AddTradeGoods skips a zero count and merges into a matching row, and totals
                    // are recomputed once after the loop.
                    AddTradeGoods(p.SpecIds[i], p.Numbers[i], false, true, 0, null, null);
                }
                CalcTradeTotal();//统计金额
            }
        }

        /// <summary>
        /// Adds each picked suite as a gift with count 1; no warehouse check is made for suites.
        /// </summary>
        [MouseClick("#btn_add_gift_suite"), Command("#mnu_gift_add_suite")]
        private void OnClickAddGiftSuite()
        {
            GoodsSuiteSelectParams p = new GoodsSuiteSelectParams();
            p.Multiple = true;
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, p) == IDOK)
            {
                for (int i = 0; i < p.SuiteInfoList.Count; i++)
                {
                    AddTradeGoods(p.SuiteInfoList[i].SuiteId, 1, true, true, 0, null, null);
                }
                CalcTradeTotal();//统计金额
            }
        }

        /// <summary>
        /// Same flow as the gift version, but the specs are added as normal goods.
        /// </summary>
        [Click("#btn_add_goods"), MouseClick("#btn_add_spec"), Command("#mnu_goods_add_spec")]
        private void OnClickAddSpec()
        {
            int oldWareId = this.Q("#sel_ware").IntegerValue;
            if (oldWareId == 0)
            {
                Alert("仓库不能为空");
                return;
            }
            OmsGoodsSpecSelectParams p = new OmsGoodsSpecSelectParams();
            p.Multiple = true;
            p.WarehouseId = oldWareId;
            p.WithNumber = true;
            p.LockWarehouse = true;
            if (this.DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, p) == IDOK)
            {
                for (int i = 0; i < p.SpecIds.Count; i++)
                {
                    AddTradeGoods(p.SpecIds[i], p.Numbers[i], false, false, 0, null, null);
                }
                CalcTradeTotal();//统计金额
            }
        }

        /// <summary>
        /// Single suite pick, added as one normal item.
        /// </summary>
        [MouseClick("#btn_add_suite"), Command("#mnu_goods_add_suite")]
        private void OnClickAddSuite()
        {
            GoodsSuiteSelectParams p = new GoodsSuiteSelectParams();
            p.Multiple = false;
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, p) == IDOK)
            {
                AddTradeGoods(p.SuiteInfo.SuiteId, 1, true, false, 0, null, null);
                CalcTradeTotal();//统计金额
            }
        }
        #endregion

        #region calc amount

        /// <summary>
        /// Editing the share price derives the row amounts: share_amount = share_price × num and
        /// discount = (price − share_price) × num, the discount through ToAmount. For example,
        /// price 10, share 8 and num 3 give 24 and 6. order_price follows the share price.
        /// </summary>
        [EditValueChanged("#order_list > tr[data-edit] > td[field=share_price]")]
        private void OnSharePriceChange(Element el)
        {
            var tr = el.SelectParent("tr");
            var price = tr.Field("price").DecimalValue;
            var sharePrice = el.DecimalValue;
            var num = tr.Field("num").DecimalValue;
            var shareAmount = sharePrice * num;
            var discount_new = ModelUtils.ToAmount((price - sharePrice) * num);

            tr.Field("share_amount").SetValue(shareAmount);
            tr.Field("discount").SetValue(discount_new);
            tr.Field("order_price").SetValue(sharePrice);
            CalcTradeTotal();
        }

        /// <summary>
        /// Editing the share amount works backwards: discount = num × price − amount, and with num
        /// above 0, share_price = amount ÷ num. For example, price 10, num 4 and amount 30 give
        /// discount 10 and share price 7.50. With num 0 the prices stay and the discount becomes
        /// minus the amount.
        /// </summary>
        [EditValueChanged("#order_list > tr[data-edit] > td[field=share_amount]")]
        private void OnShareAmountChange(Element el)
        {
            var tr = el.SelectParent("tr");
            var price = tr.Field("price").DecimalValue;
            var shareAmount = el.DecimalValue;
            var num = tr.Field("num").DecimalValue;
            var discount_new = num * price - shareAmount;
            if (num > 0)
            {
                decimal sharePrice = shareAmount / num;
                tr.Field("share_price").SetValue(ModelUtils.ToAmount(sharePrice));
                tr.Field("order_price").SetValue(ModelUtils.ToAmount(sharePrice));
            }
            tr.Field("discount").SetValue(discount_new);

            CalcTradeTotal();
        }

        /// <summary>
        /// Ratio edits set share_price to price × ratio, such as 20 × 0.8 = 16, then run
        /// OnSharePriceChange for the amounts and totals.
        /// </summary>
        [EditValueChanged("#order_list > tr[data-edit] > td[field=discount_ratio]")]
        private void OnDiscountRatioChange(Element el)
        {
            var tr = el.SelectParent("tr");
            var price = tr.Field("price").DecimalValue;
            var discountRatio = tr.Field("discount_ratio").DecimalValue;
            tr.Field("share_price").SetValue(ModelUtils.ToAmount(price * discountRatio));
            OnSharePriceChange(tr.Field("share_price"));
        }

        /// <summary>
        /// Online rows return at once, so their amounts stay as bound. Offline rows keep
        /// share_price fixed and rescale amount and discount to the new count. For example, share
        /// 8, price 10 and num 5 give 40 and 10.
        /// </summary>
        [EditValueChanged("#order_list > tr[data-edit] > [field=num]")]
        private void OnGoodsNumChange(Element el)
        {
            var tr = el.SelectParent("tr");
            if (tr.GetData("platform_id", 0) != 0)
            {
                return;
            }
            var price = tr.Field("price").DecimalValue;
            var sharePrice = tr.Field("share_price").DecimalValue;
            var num = el.DecimalValue;
            var shareAmount = sharePrice * num;
            var discount_new = (price - sharePrice) * num;
            tr.Field("share_amount").SetValue(shareAmount.ToString(4));
            tr.Field("discount").SetValue(discount_new.ToString(4));

            //点击货品数量改为的0后，货品显示删除线
            if (num == 0)
            {
                // The delete attribute drops the row from CalcTradeTotal and from AddTradeGoods
                // matching. OnSave sends the row with num 0, or skips it if it was never saved.
                tr.SetAttr("delete", string.Empty);
            }
            else
            {
                tr.RemoveAttr("delete");
            }

            CalcTradeTotal();
        }

        //编辑商品优惠，重新计算商品分摊
        [EditValueChanged("#order_list > tr[data-edit] > td[field=discount]")]
        private void OnGoodsDiscountChange(Element el)
        {
            // Editing the discount sets share_amount = price × num − discount and, when num is
            // above 0, share_price = that ÷ num. For example, price 10, num 4 and discount 6 give
            // 34 and 8.50. OnShareFavourable calls this for each row it spreads to.
            var tr = el.SelectParent("tr");
            var price = tr.Field("price").DecimalValue;
            var num = tr.Field("num").DecimalValue;
            var discount_new = el.DecimalValue;
            var share_amount_new = price * num - discount_new;
            if (num > 0)
            {
                decimal share_price_new = share_amount_new / num;

                tr.Field("share_price").SetValue(ModelUtils.ToAmount(share_price_new));
                tr.Field("order_price").SetValue(ModelUtils.ToAmount(share_price_new));
            }

            tr.Field("share_amount").SetValue(share_amount_new);
            CalcTradeTotal();
        }

        //货品信息或订单收款信息发生改变，重新计算订单信息
        private void CalcTradeTotal()
        {
            // Rolls up rows that are not header, filtered or deleted and whose refund_status is 2
            // or less. Discounts and share amounts are summed, and the goods amount is the sum of
            // price × num. Post amount is added to receivable; for example, shares 24 and 30,
            // discounts 6 and 10 and post 5 give receivable 59 and discount 16.
            decimal totalGoodsAmount = 0;
            decimal totalDiscount = 0;
            decimal receivable = 0;
            var orderlist = this.Q("#order_list");
            orderlist.ForEach(element =>
            {
                if (element.GetData("refund_status", 0) > 2)
                {
                    return;
                }
                totalDiscount += element.Field("discount").DecimalValue;
                receivable += element.Field("share_amount").DecimalValue;
                totalGoodsAmount += element.Field("price").DecimalValue * element.Field("num").DecimalValue;
            }, ":root > tr:not(.header):not(.lv_filter):not([delete])");

            var baseinfo = this.Q("#trade_baseinfo");
            receivable += baseinfo.Field("post_amount").DecimalValue;
            baseinfo.Field("discount").SetValue(totalDiscount);
            baseinfo.Field("receivable").SetValue(receivable);
            // goods_amount is written with four decimals; discount and receivable are written as
            // summed.
            baseinfo.Field("goods_amount").SetValue(totalGoodsAmount.ToString(4));
            //标志主订单被更改
            baseinfo.SetAttr("changed", true);
        }

        /// <summary>
        /// A press with button state PROP_MOUSE_BUTTON on an editable cell of an online row makes
        /// that row absorb the difference. Its share amount becomes onlineGoodsAmount minus the
        /// other online rows' share amounts. For example, total 100 and others 70 give 30, and with
        /// num 2 and price 20 the share price is 15 and the discount 40 − 30 = 10.
        /// </summary>
        [MouseDown("#order_list td[edit]")]
        void OnBlanceValue(Element e, MouseArguments evt)
        {
            if (evt.ButtonState != (int)MouseButtons.PROP_MOUSE_BUTTON)
            {
                return;
            }

            string balanceField = e.Attr("field");
            // Share price and discount cells are treated as the share amount cell, and any other
            // field ends here.
            if (balanceField == "share_price" || balanceField == "discount")
            {
                balanceField = "share_amount";
            }

            //当前仅处理单切单开放订单的分摊金额的计算
            if (balanceField != "share_amount")
            {
                return;
            }

            var tr = e.Parent;
            int platformId = tr.GetData("platform_id", 0);
            if (platformId == 0)
            {
                return;
            }

            var orderlist = this.Q("#order_list");
            decimal num = tr.Field("num").DecimalValue;
            // A count of 0 returns before the divisions below.
            if (num == 0)
            {
                return;
            }
            decimal total = 0;

            orderlist.ForEach(element =>
            {
                if (element == tr || element.GetData("platform_id", 0) == 0)
                {
                    return;
                }

                total += element.Field(balanceField).DecimalValue;
            }, "tr:not(.header):not(.lv_filter)");

            if (balanceField == "share_amount")
            {
                decimal share_amount_new = onlineGoodsAmount - total;
                // discount_new holds num × price, the row's full value; the discount written is
                // that minus the new share amount.
                decimal discount_new = tr.Field("num").DecimalValue * tr.Field("price").DecimalValue;
                // These values are written with ToString and are not passed through ToAmount.
                tr.Field("share_amount").SetValue(share_amount_new.ToString());
                tr.Field("share_price").SetValue((share_amount_new / num).ToString());
                tr.Field("order_price").SetValue((share_amount_new / num).ToString());
                tr.Field("discount").SetValue((discount_new - share_amount_new).ToString());
            }

            CalcTradeTotal();
        }

        //修改优惠的直接进行处理
        [EditValueChanged("[field='discount'],[field='receivable'],[field='post_amount']")]
        private void OnEditTradeAmount(Element e)
        {
            // Keeps receivable = goods_amount + post_amount − discount. Editing discount or post
            // recalculates receivable, and editing receivable recalculates discount; for example,
            // goods 100, post 5 and receivable 90 give discount 15.
            switch (e.Attr("field"))
            {
                case "discount":
                case "post_amount":
                    this.Field("receivable").SetValue(this.Field("goods_amount").DecimalValue + this.Field("post_amount").DecimalValue - this.Field("discount").DecimalValue);
                    break;
                case "receivable":
                    this.Field("discount").SetValue(this.Field("goods_amount").DecimalValue + this.Field("post_amount").DecimalValue - this.Field("receivable").DecimalValue);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Spreads the header discount over active rows, meaning refund_status 2 or less and not
        /// deleted. With a positive total price, each row's share is weighted by price × num,
        /// otherwise by num. The last row gets what is left, so the row shares add up to receivable
        /// minus post.
        /// </summary>
        [Click("#btn_share_favourable")]
        private void OnShareFavourable()
        {
            var orderlist = this.Q("#order_list");
            int lineCount = orderlist.RowCount();
            if (lineCount <= 0)
            {
                Alert("请添加订单货品");
                return;
            }
            // Receivable must cover postage, since only receivable minus post is spread.
            decimal receivable = this.Q("#receivable").DecimalValue;
            decimal postAmount = this.Q("#post_amount").DecimalValue;
            if (receivable < postAmount)
            {
                Alert("收款金额不能小于邮费,否则无法分摊");
                return;
            }

            int priceLineCount = 0;
            decimal goodsAllNum = 0, totalPrice = 0;
            orderlist.Rows().ForEach(element =>
            {
                if (element.GetData("refund_status", 0) > 2
                || element.AttrExists("delete"))
                {
                    return;
                }
                // The rows that the share by price takes (a gift of zero order price too), so
                // that the last of them gets the remainder.
                if (element.Field("price").DecimalValue != 0 && element.Field("num").DecimalValue != 0)
                {
                    priceLineCount++;
                }
                goodsAllNum += element.Field("num").DecimalValue;
                totalPrice += element.Field("price").DecimalValue * element.Field("num").DecimalValue;
            });
            if (goodsAllNum == 0)
            {
                Alert("请添加订单货品");
                return;
            }

            decimal totalAmount = this.Q("[field=receivable]").DecimalValue;
            // A zero discount returns with no row changed.
            decimal discount = this.Field("discount").DecimalValue;
            if (discount == 0)
            {
                return;
            }
            int lines = 0;//已分摊行数
            decimal totalShareAmount = 0;//已分摊总金额
            decimal totalGoodsDiscount = 0;//已分摊优惠
            decimal leftDiscount = discount;//渐减优惠
            //按货品总价分摊
            if (totalPrice > 0)
            {
                // For example, discount 10 over rows 30×1 and 70×1: the first gets 3 and share 27.
                // The last gets the remaining 7, and with receivable 90 and post 0 its share is 90
                // − 27 = 63.
                orderlist.Rows().ForEach(element =>
                {
                    if (element.GetData("refund_status", 0) > 2
                    || element.AttrExists("delete"))
                    {
                        return;
                    }
                    decimal price = element.Field("price").DecimalValue;
                    decimal num = element.Field("num").DecimalValue;
                    if (price == 0 || num == 0)
                    {
                        return;
                    }
                    lines++;
                    if (lines != priceLineCount)
                    {
                        decimal lineDiscount = price * num * discount / totalPrice;
                        decimal shareAmount = price * num - lineDiscount;
                        element.Field("discount").SetValue(ModelUtils.ToAmount(lineDiscount));
                        element.Field("share_amount").SetValue(ModelUtils.ToAmount(shareAmount));
                        element.Field("share_price").SetValue(ModelUtils.ToAmount(shareAmount / num));
                        element.Field("order_price").SetValue(ModelUtils.ToAmount(shareAmount / num));

                        // The values read back from the fields are what is accumulated, so the
                        // last row absorbs any rounding.
                        decimal goodsDiscount = element.Field("discount").DecimalValue;
                        totalGoodsDiscount += goodsDiscount;
                        leftDiscount -= goodsDiscount;
                        totalShareAmount += element.Field("share_amount").DecimalValue;
                    }
                    else//最后一行把零头加上
                    {
                        decimal shareAmount = (totalAmount - postAmount) - totalShareAmount;
                        element.Field("discount").SetValue(ModelUtils.ToAmount(leftDiscount));
                        element.Field("share_amount").SetValue(ModelUtils.ToAmount(shareAmount));
                        element.Field("share_price").SetValue(ModelUtils.ToAmount(shareAmount / num));
                        element.Field("order_price").SetValue(ModelUtils.ToAmount(shareAmount / num));
                    }
                    // OnGoodsDiscountChange recomputes share price and share amount from the
                    // discount just written, as price × num − discount, and runs CalcTradeTotal
                    // after each row.
                    OnGoodsDiscountChange(element.Field("discount"));
                });
            }
            else//按货品数量分摊
            {
                // By-count branch: each row's part is num × discount ÷ total num. The remainder
                // case is taken when the running count reaches lineCount, the RowCount read at the
                // start.
                orderlist.Rows().ForEach(element =>
                {
                    if (element.GetData("refund_status", 0) > 2
                    || element.AttrExists("delete"))
                    {
                        return;
                    }
                    decimal num = element.Field("num").DecimalValue;
                    if (num == 0)
                    {
                        return;
                    }
                    lines++;
                    if (lines != lineCount)
                    {
                        decimal lineDiscount = num * discount / goodsAllNum;
                        decimal price = element.Field("price").DecimalValue;
                        decimal shareAmount = price * num - lineDiscount;
                        leftDiscount -= lineDiscount;
                        element.Field("discount").SetValue(ModelUtils.ToAmount(lineDiscount));
                        element.Field("share_amount").SetValue(ModelUtils.ToAmount(shareAmount));
                        element.Field("share_price").SetValue(ModelUtils.ToAmount(shareAmount / num));
                        element.Field("order_price").SetValue(ModelUtils.ToAmount(shareAmount / num));

                        totalGoodsDiscount += element.Field("discount").DecimalValue;
                        totalShareAmount += element.Field("share_amount").DecimalValue;
                    }
                    else//最后一行把零头加上
                    {
                        decimal shareAmount = (totalAmount - postAmount) - totalShareAmount;
                        element.Field("discount").SetValue(ModelUtils.ToAmount(leftDiscount));
                        element.Field("share_amount").SetValue(ModelUtils.ToAmount(shareAmount));
                        element.Field("share_price").SetValue(ModelUtils.ToAmount(shareAmount / num));
                        element.Field("order_price").SetValue(ModelUtils.ToAmount(shareAmount / num));
                    }
                    OnGoodsDiscountChange(element.Field("discount"));
                });
            }
        }
        #endregion
        
        /// <summary>
        /// Deletes the checked rows. Without GoodsModify, the row returned for tr:checked must have
        /// a gift_type. At least one active row must remain: the count starts at the child count
        /// less two and drops for each row already deleted, refunded or checked.
        /// </summary>
        [Click("#btn_spec_del"), Command("#mnu_del")]
        private void OnClickDelSpec()
        {

            Element orderlist = this.Q("#order_list");
            Element selectedTr = orderlist.Q("tr:checked");
            if (selectedTr == null)
            {
                Alert("请先选择单品!");
                return;
            }
            if (!args.GoodsModify)
            {
                string gift_type = selectedTr.Field("gift_type").StringValue;
                if (string.IsNullOrEmpty(gift_type))
                {
                    Alert("分销订单只能删除赠品");
                    return;
                }
            }

            int validDetailNum = orderlist.ChildrenCount - 2;
            orderlist.Children.ForEach(
                ele =>
                {
                    if (ele.AttrExists("delete") || ele.GetData("refund_status", 0) > 2 || ele.GetState(ElementState.STATE_CHECKED))
                    {
                        validDetailNum--;
                    }
                });
            if (validDetailNum <= 0)
            {
                Alert("订单至少要包含一件有效货品");
                return;
            }

            if (!Confirm("确定删除所选单品吗？"))
            {
                return;
            }

            // Online rows alert and are skipped one by one. Saved rows keep a delete mark so
            // OnSave sends num 0, while unsaved rows with rec id 0 are removed.
            orderlist.ForEach(
                element =>
                {
                    if (element.GetData("platform_id",0) != 0)
                    {
                        Alert("在线订单不可删除");
                        return;
                    }
                    if (element.RecId() != 0)
                    {
                        element.SetAttr("delete", string.Empty);
                    }
                    else
                    {
                        element.Destroy();
                    }
                    orderlist.SetAttr("changed", string.Empty);
                }, "tr:not(.header):checked");
            // Totals are rebuilt, and fix_seq is sent to the list through Xcall after the rows
            // change.
            CalcTradeTotal();
            orderlist.Xcall("fix_seq"); 
        }

        /// <summary>
        /// Copies the chosen spec into the row's spec_id data and marks the row and list changed.
        /// OnSave reads the field for to_spec_id and the data for new_target_id, which now agree.
        /// </summary>
        [SelectChanged("[field=spec_id]")]
        private void OnSpecNameChanged(Element e)
        {
            var tr = e.SelectParent("tr");
            tr.SetData("spec_id", e.IntegerValue);
            tr.SetAttr("changed", string.Empty);
            this.Q("#order_list").SetAttr("changed", string.Empty);
        }

        //直接用规格添加货品，realPrice为实际成交价，addPrice为导入的原价
        private void AddTradeGoods(int specId, decimal selNum, bool isSuite, bool isGift, decimal realPrice = 0, string remark = "", decimal? addPrice = null)
        {
            // A count of 0 adds nothing.
            if (selNum == 0)
            {
                return;
            }
            Element orderlist = this.Q("#order_list");
            // A match is an offline row with the same spec id, suite flag and gift type (2 for a
            // gift, 0 otherwise) that is not deleted and not refund_status 5 or 6. The user
            // confirms merging into it.
            Element existTr = orderlist.Q(string.Format(":root > tr[data-platform_id=0][data-spec_id={0}][data-is_suite={1}][data-gift_type={2}]:not([delete]):not([data-refund_status=5]):not([data-refund_status=6])", specId, isSuite ? 1 : 0, isGift ? 2 : 0));
            if (existTr != null)
            {
                int giftType = existTr.GetData("gift_type", 0);
                string goodsInfo = "货品名称:" + existTr.Field("goods_name").StringValue + "\n货品编号:" + existTr.Field("goods_no").StringValue + "\n商家编码:" + existTr.Field("spec_no").StringValue + "\n";
                if (isGift && giftType > 0)
                {
                    if (!Confirm(goodsInfo + "\n已经存在此赠品,是否继续添加?"))
                    {
                        return;
                    }
                }
                else if (!isGift && giftType == 0)
                {
                    if (!Confirm(goodsInfo + "\n已经存在此货品,是否继续添加?"))
                    {
                        return;
                    }
                }

                // Merging adds the count. With addPrice, the price becomes the weighted average;
                // for example, 2 at 10 plus 3 at 15 gives (20 + 45) ÷ 5 = 13.
                decimal num_old = existTr.Field("num").DecimalValue;
                decimal num_new = num_old + selNum;
                existTr.Field("num").SetValue(num_new);
                decimal price_old = existTr.Field("price").DecimalValue;
                if (addPrice.HasValue)
                {
                    decimal price_new_sum = (addPrice ?? 0) * selNum + price_old * num_old;
                    decimal price_new = price_new_sum / num_new;
                    existTr.Field("price").SetValue(ModelUtils.ToAmount(price_new));
                    existTr.Field("order_price").SetValue(ModelUtils.ToAmount(price_new));
                    if (!isGift)
                    {
                        existTr.Field("share_price").SetValue(ModelUtils.ToAmount(price_new));
                        existTr.Field("share_amount").SetValue(ModelUtils.ToAmount(price_new * num_old));
                    }
                }
                // The share amount then grows by share_price × the added count, and the discount
                // is the new full value minus that. For example, price 10, share price 8, share 16
                // for 2 plus 3 more gives share 40 and discount 50 − 40 = 10.
                price_old = existTr.Field("price").DecimalValue;
                decimal total_price = price_old * num_new;
                decimal share_amount = existTr.Field("share_amount").DecimalValue;
                decimal share_price = existTr.Field("share_price").DecimalValue;
                decimal share_amount_new = share_amount + share_price * selNum;
                decimal discount_new = total_price - share_amount_new;
                existTr.Field("share_amount").SetValue(share_amount_new);
                existTr.Field("discount").SetValue(discount_new);

                // Weight is scaled from the old count to the new one; for example, 1.5 for 2
                // becomes 3.75 for 5.
                decimal weight = existTr.Field("weight").Value.ToDecimal(0);
                decimal totalWeight = weight / num_old * num_new;
                existTr.Field("weight").SetValue(ModelUtils.ToAmount(totalWeight.ToString()));

                // The merged row is left checked, and only the list is marked changed.
                existTr.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE);
                orderlist.SetAttr("changed", string.Empty);
                return;
            }
            int oldWareId = this.Q("#sel_ware").IntegerValue;
            string sql_adapter;
            // Specs and suites are read through different adapter queries with the count,
            // warehouse and gift flag.
            if (!isSuite)
            {
                sql_adapter = "sales.TradeQuery.getSpecModifyAdapter";
            }
            else
            {
                sql_adapter = "sales.TradeQuery.getSuiteModifyAdapter";
            }

            Row goods = DB.Row(sql_adapter, specId, selNum, oldWareId, isGift);

            // New rows are cloned from #order_template, appended and bound to the adapter row.
            // They have rec id 0 until saved.
            Element orderTr = this.Q("#order_template > tr").Clone().AppendTo(this.Q("#order_list"));
            orderTr.Bind(goods, string.Empty, sql_adapter);
            // An imported price overrides price and order price. A gift keeps its bound share and
            // takes the whole value addPrice × count as discount, while normal goods take it as
            // share price and share amount.
            if (addPrice.HasValue)
            {
                orderTr.Field("price").SetValue(addPrice);
                orderTr.Field("order_price").SetValue(addPrice);
                if (isGift)
                {
                    orderTr.Field("discount").SetValue((addPrice ?? 0) * selNum);
                }
                else
                {
                    orderTr.Field("share_price").SetValue(addPrice);
                    orderTr.Field("share_amount").SetValue((addPrice ?? 0) * selNum);
                }
            }
            // A nonzero realPrice on normal goods sets the share price directly; for example,
            // price 10, real 7 and count 3 give share 21 and discount 9.
            if (realPrice != 0 && !isGift)//单切单订单取实际成交价
            {
                var sharePrice = realPrice;
                var shareAmount = sharePrice * selNum;
                var totalPrice = orderTr.Field("price").DecimalValue * selNum;
                orderTr.Field("share_price").SetValue(ModelUtils.ToAmount(realPrice));
                orderTr.Field("discount").SetValue(ModelUtils.ToAmount(totalPrice - shareAmount));
                orderTr.Field("share_amount").SetValue(ModelUtils.ToAmount(shareAmount));
            }
            if(!string.IsNullOrEmpty(remark))
            {
                orderTr.Field("remark").SetValue(remark);
            }
            // Only the list is marked changed here; callers run CalcTradeTotal, which marks the
            // header.
            orderlist.SetAttr("changed", string.Empty);
        }

        /// <summary>
        /// Scan type 1 or 3 looks up by barcode and 2 or 4 by spec number, and 3 or 4 add as a
        /// gift; any other type finds nothing. One unit is added, totals are rebuilt, and the box
        /// is cleared and refocused.
        /// </summary>
        [Click("#btn_add_scan")]
        private void OnClickAddGoodsByScan()
        {
            int goodsType = this.Q("#goods_type").IntegerValue;
            string scannoArg = this.Q("#edit_scanno").StringValue;

            GoodsBriefInfo goods = null;
            if (goodsType == 1 || goodsType == 3)
            {
                goods = GoodsFacade.GetGoodsBriefInfoByBarcode(this, scannoArg, false);
            }
            else if (goodsType == 2 || goodsType == 4)
            {
                goods = GoodsFacade.GetGoodsBriefInfoBySpecNO(scannoArg);
            }

            if (goods == null)
            {
                Alert("该类型的此编码不存在");
                this.Q("#edit_scanno").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
                return;
            }

            int goodsId = goods.TargetId;
            bool isSuite = goods.IsSuite;

            AddTradeGoods(goodsId, 1, isSuite, goodsType == 3 || goodsType == 4, 0, null, null);
            CalcTradeTotal();
            this.Q("#edit_scanno").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE);
        }

        /// <summary>
        /// Opens a service case for the checked, visible row found for the selector, with trade,
        /// shop, customer and warehouse ids from the header data and the buyer nick from
        /// getUnFuzzyInfo. The text lists that row's codes, name, count and prices; the dialog
        /// result is not used further.
        /// </summary>
        [Command("#mnu_lackgoods_case")]
        private void OnCommandLackGoodsCase(Element e)
        {
            Element orderlist = this.Q("#order_list > tr:checked:not([hidden])");
            if (orderlist == null)
            {
                Alert("请选择货品");
                return;
            }

            TaskParams p = new TaskParams();
            Element tradeInfo = this.Q("#trade_baseinfo");
            p.orderType = 1;
            p.orderID = tradeInfo.RecId();
            p.orderNO = tradeInfo.Field("trade_no").StringValue;
            p.shopID = tradeInfo.GetData("shop_id", 0);
            p.shopName = tradeInfo.Field("shop_id").Q("option:checked").GetText();
            p.objectId = tradeInfo.GetData("customer_id", 0);
            p.objectName = DB.Call("sales.TradeQuery.getUnFuzzyInfo", tradeInfo.RecId(), "buyer_nick", 0, 0, string.Empty) as string;
            p.objectType = 3;
            p.warehouseID = tradeInfo.GetData("warehouse_id", 0);
            p.textarea = "商家编码：" + orderlist.Field("spec_no").Value + " 编号："
                + orderlist.Field("goods_no").Value + " 品名："
                + orderlist.Field("goods_name").Value + " 规格码："
                + orderlist.Field("spec_code").Value + " 数量："
                + orderlist.Field("num").Value  + "价格:"
                + orderlist.Field("share_price").Value + " 总价："
                + orderlist.Field("share_amount").Value;
            if (this.DoModal<NewServiceCaseWindow, TaskParams>(null, p) != IDOK)
            {
                return;
            }
        }

        /// <summary>
        /// Saves the header and rows and returns whether it worked. A clicked button closes the
        /// window with IDOK on success, while the replace handlers pass null so the trade reloads
        /// instead. A failure shows the error, reloads and returns false, so unsaved edits are
        /// lost.
        /// </summary>
        [Click("#btn_save,#btn_check")]
        private bool OnSave(Element button)
        {
            if (!Validate(null, true))
            {
                return false;
            }
            var baseinfo = this.Q("#trade_baseinfo");
            Element receiverMobileElement = baseinfo.Field("receiver_mobile");
            // A changed mobile or telno that still contains * goes ahead only if the user agrees;
            // declining ends the save.
            if (receiverMobileElement.AttrExists("changed") && receiverMobileElement.StringValue.Contains("*"))
            {
                if (!Confirm("手机号不能包含*,是否忽略对手机号码修改?"))
                {
                    return false;
                }
            }
            receiverMobileElement = baseinfo.Field("receiver_telno");
            if (receiverMobileElement.AttrExists("changed") && receiverMobileElement.StringValue.Contains("*"))
            {
                if (!Confirm("电话号码不能包含*,是否忽略对电话号码的修改?"))
                {
                    return false;
                }
            }
            var isPddTrade = shopPlatformId == 39;
            var isPddCrossBorderTrade = shopSubPlatformId == 4;
            // isAddressModify is true for any changed province, city, district, mobile, telno,
            // name or address.
            var isAddressModify = fieldHaschange(baseinfo.Field("province")) || fieldHaschange(baseinfo.Field("city"))
                || fieldHaschange(baseinfo.Field("district")) || fieldHaschange(baseinfo.Field("receiver_mobile"))
                || fieldHaschange(baseinfo.Field("receiver_telno")) || fieldHaschange(baseinfo.Field("receiver_name"))
                || fieldHaschange(baseinfo.Field("receiver_address"));
            // 拼多多跨境，修改地址时，提示一次跨境全托管地址无法修改
            if (isPddTrade && isPddCrossBorderTrade && isAddressModify)
            {
                if (!Confirm("此订单为拼多多跨境全托管业务，默认收货地址为官方托管仓，修改后可能无法按时送达，确认修改吗?"))
                {
                    return false;
                }
            }
            // The casts need both values to be integers. Delivery term 2 requires a logistics
            // company.
            int deliveryTerm = (int)baseinfo.Field("delivery_term").Value;
            int logisticsId = (int)baseinfo.Field("logistics_id").Value;
            if (deliveryTerm == 2 &&
                logisticsId == 0)
            {
                Alert("请选择物流公司");
                return false;
            }

            Dictionary<string, object> modifyInfo = null;
            List<Dictionary<string, object>> goodsList = null;
            var orderlist = this.Q("#order_list");
            // Rows are sent only when the list is marked changed; otherwise goodsList stays null.
            if (orderlist.AttrExists("changed"))
            {
                goodsList = new List<Dictionary<string, object>>();
                orderlist.ForEach(element =>
                {
                    // Refunded rows with refund_status above 2 are left out. Deleted rows go with
                    // num 0, unless they were never saved.
                    if (element.GetData("refund_status", 0) > 2)
                    {
                        return;
                    }
                    int orderId = element.RecId();
                    decimal goods_num = element.Field("num").DecimalValue;
                    if (element.AttrExists("delete"))
                    {
                        if (orderId == 0)
                        {
                            return;
                        }

                        goods_num = 0;
                    }
                    // new_target_type is 1 for a spec and 2 for a suite, and is_gift is true for
                    // any nonzero gift_type.
                    Dictionary<string, object> goods = new Dictionary<string, object>()
                    {
                        { "rec_id", orderId },
                        { "to_spec_id", element.Field("spec_id").IntegerValue },
                        { "new_target_type", element.GetData("is_suite", 0) == 0 ? 1 : 2 },
                        { "new_target_id", element.GetData("spec_id", 0) },
                        { "num", goods_num },
                        { "amount", element.Field("share_amount").DecimalValue },
                        { "tax_rate", element.Field("tax_rate").DecimalValue },
                        { "is_gift", element.GetData("gift_type", 0) != 0 ? true : false },
                        { "batch_id", element.GetData("batch_id", 0) },
                        { "expire_date", element.Field("expire_date").StringValue },
                        { "price", element.Field("price").DecimalValue },
                        { "remark", element.Field("remark").StringValue }
                    };
                    goodsList.Add(goods);
                }, "tr:not(.header):not(.lv_filter)");
            }

            // Taken from the header data bound in LoadTrade and passed with the update.
            int version_id = baseinfo.GetData("version_id", 0);
            // 非拼多多订单，如果包含oaid修改地址为*，则弹窗提示
            if (shopPlatformId != 39 && oaidMd5.Length > 0
                && baseinfo.GetData("platform_id", 0) != FxUtils.platformId)
            {
                // For a non-39, non-Fx trade with an oaid hash, a changed receiver field forces
                // all four to be sent as changed and clears oaidMd5 in this window. A * in mobile,
                // telno or name blocks the save.
                Element receiverMobileEle = baseinfo.Field("receiver_mobile");
                Element receiverTelnoEle = baseinfo.Field("receiver_telno");
                Element receiverNameEle = baseinfo.Field("receiver_name");
                Element receiverAddressEle = baseinfo.Field("receiver_address");
                bool modifyReceiverInfo = fieldHaschange(receiverMobileEle)
                    || fieldHaschange(receiverTelnoEle)
                    || fieldHaschange(receiverNameEle)
                    || fieldHaschange(receiverAddressEle);
                if (modifyReceiverInfo)
                {
                    if (receiverMobileEle.StringValue.Contains("*") || receiverTelnoEle.StringValue.Contains("*") ||
                        receiverNameEle.Field("receiver_name").StringValue.Contains("*"))
                    {
                        Alert("修改收件信息不合法，不能包含*");
                        return false;
                    }
                    //需要添加changed属性，修改脱密地址才能生效
                    receiverMobileEle.SetAttr("changed", string.Empty);
                    receiverTelnoEle.SetAttr("changed", string.Empty);
                    receiverNameEle.SetAttr("changed", string.Empty);
                    receiverAddressEle.SetAttr("changed", string.Empty);
                    oaidMd5 = string.Empty;
                }
            }

            //将脱密数据设置为成原来值
            if (!fieldHaschange(baseinfo.Field("receiver_mobile")))
            {
                // Unchanged receiver fields get back the values shown at load, so text revealed by
                // the decrypt handlers is not saved as an edit.
                baseinfo.Field("receiver_mobile").Value = oldReceiverMobile;
            }
            if (!fieldHaschange(baseinfo.Field("receiver_telno")))
            {
                baseinfo.Field("receiver_telno").Value = oldReceiverTelno;
            }
            if (!fieldHaschange(baseinfo.Field("receiver_name")))
            {
                baseinfo.Field("receiver_name").Value = oldReceiverName;
            }
            if (!fieldHaschange(baseinfo.Field("receiver_address")))
            {
                baseinfo.Field("receiver_address").Value = oldReceiverAddress;
            }

            // Header data goes only when the header is marked changed, which CalcTradeTotal,
            // remark edits and address extraction set.
            modifyInfo = baseinfo.AttrExists("changed") ? baseinfo.Inputs() : null;
            if (modifyInfo != null)
            {
                modifyInfo["oaid_md5"] = oaidMd5;
                    
            }

            // An untouched cs_remark is replaced by the value from the loaded trade row.
            if (modifyInfo != null && !fieldHaschange(baseinfo.Field("cs_remark")))
            {
                modifyInfo["cs_remark"] = oldCsRemark;
            }

            //查询是否要检查CPS订单
            List<int> tids = new List<int>();
            tids.Add(args.TradeId);
            // sales.TradeQuery.checkIsCpsTradeWhenModify may return a message, and a non-empty one
            // must be confirmed.
            string retMsg = DB.Call("sales.TradeQuery.checkIsCpsTradeWhenModify", tids) as string;
            if (!string.IsNullOrEmpty(retMsg))
            {
                if (!Confirm(retMsg))
                {
                    return false;
                }
            }

            //不回传收件人信息给平台
            if (modifyInfo != null)
            {
                modifyInfo["no_upload_receiver"] = this.Q("#no_upload_receiver_info").GetValue().ToBool();
            }
            // Only the #btn_check button turns on isAddCheck; #btn_save and null do not.
            bool isAddCheck = (button != null && button.Attr("id") == "btn_check");
            try
            {
                DB.Call("sales.TradeEdit.update", args.TradeId, version_id, modifyInfo, goodsList, isAddCheck);
                if (button != null)
                {
                    EndDialog(IDOK);
                }
                else
                {
                    LoadTrade(args.TradeId);
                }
                return true;
            }
            catch (Exception ex)
            {
                ShowException(ex);
                LoadTrade(args.TradeId);
                // After the reload, the separate #cs_remark element is refreshed from the bound
                // header.
                this.Q("#cs_remark").SetValue(this.Q("#trade_baseinfo").Field("cs_remark").StringValue);
                return false;
            }
        }

        private bool fieldHaschange(Element e)
        {
            return e.AttrExists("changed");
        }

        /// <summary>
        /// When the plaintext remark field changes, #cs_remark is refreshed from it and every
        /// cs_remark field is marked changed, so OnSave keeps the edit.
        /// </summary>
        [EditValueChanged("plaintext[field=cs_remark]")]
        private void ChangedCsRemark()
        {
            this.Q("#cs_remark").SetValue(
                this.Q("#trade_baseinfo").Field("cs_remark").StringValue);
            this.Q("[field='cs_remark']").SetAttr("changed", true);
        }

        /// <summary>
        /// Unticks the box again if the user declines the warning.
        /// </summary>
        [Click("#no_upload_receiver_info")]
        private void OnUploadReceiverChanged()
        {
            if (this.Q("#no_upload_receiver_info").GetValue().ToBool() && !Confirm("勾选后，当对淘宝订单修改地址回传平台失败时，允许仅修改ERP内的地址，不再回传给平台。ERP内收件人信息与平台后台的地址信息不一致可能导致发货回传失败。确认开启？（建议引导消费者从平台申请修改地址）"))
            {
                this.Q("#no_upload_receiver_info").SetValue(false);
            }
        }

        /// <summary>
        /// Within 28 pixels of a single-line plaintext's right edge the cursor is a hand, over the
        /// spot that opens the remark popup; elsewhere it is an I-beam.
        /// </summary>
        [MouseEvent("plaintext.single", 0x10002)]
        private bool OnMouseMoveOnMemo(Element el, MouseArguments evt)
        {
            if (el.GetLocation(ElementAreas.VIEW_RELATIVE).Right - evt.X < 28)
            {
                evt.CursorType = (int)CursorType.HAND;
            }
            else
            {
                evt.CursorType = (int)CursorType.IBEAM;
            }
            return true;
        }

        /// <summary>
        /// A click in that zone opens the popup with the element's text. When the element is not
        /// readonly, the callback writes the result back, marks it changed and posts
        /// EDIT_VALUE_CHANGED. A visible popup is reloaded instead of a second one opening.
        /// </summary>
        [MouseEvent("plaintext.single", 0x10004)]
        private bool OnMouseClickOnMemo(Element el, MouseArguments evt)
        {
            if (el.GetLocation(ElementAreas.VIEW_RELATIVE).Right - evt.X < 28)
            {
                bool isReadOnly = el.GetState(ElementState.STATE_READONLY);
                string remarkText = el.StringValue;
                Action<string> callback = null;
                if (!isReadOnly)
                {
                    callback = delegate(string msg)
                    {
                        el.SetValue(msg);
                        el.SetAttr("changed", string.Empty);
                        el.PostEvent(BehaviorEvents.EDIT_VALUE_CHANGED);
                    };
                }
                ExpandEditDisplayParams p = new ExpandEditDisplayParams()
                {
                    Text = remarkText,
                    Readonly = isReadOnly,
                    PersistPosition = true,
                    Callback = callback
                };
                if (remarkPopWindow != null && remarkPopWindow.IsVisible())
                {
                    remarkPopWindow.Load(p);
                    return true;
                }
                remarkPopWindow = this.MakeWindow<ExpandEditDisplayWindow, ExpandEditDisplayParams>(null, p);
            }
            return true;
        }

        /// <summary>
        /// Imports rows through the import query after checking for a warehouse. Rows with an error
        /// message are collected and listed in an error window. The rest go to AddTradeGoods with
        /// share_price as the real price and price as the imported original price.
        /// </summary>
        [Click("[import_code=trade_goods] button")]
        private void OnImportGoods(Element btn, BehaviorArguments evt)
        {
            int oldWareId = this.Q("#sel_ware").IntegerValue;
            if (oldWareId == 0)
            {
                Alert("仓库不能为空");
                return;
            }
            RowSet records = this.Q("[import_code=trade_goods]").importQuery("sales.TradeManual.queryImport");
            if (records == null)
            {
                return;
            }

            List<Row> err_records = new List<Row>();
            foreach (Row record in records)
            {
                if (record["error_message"] != null && !record["error_message"].ToString().Equals(string.Empty))
                {
                    err_records.Add(record);
                    continue;
                }
                string remark = (string)record["remark"];
                decimal? price = record["price"].ToDecimal(0);// 原价
                AddTradeGoods(record["target_id"].ToInteger(),
                          record["num"].ToDecimal(0),
                          record["is_suite"].ToBool(),
                          record["is_gift"].ToBool(),
                          record["share_price"].ToDecimal(0),
                          remark,
                          price
                          );
            }

            //统计金额
            CalcTradeTotal();

            if (err_records.Count > 0)//弹出错误窗口
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "货品导入失败原因",
                    Head =
                    new TupleList 
                    { 
                        { "spec_no", "商家编码"},
                        { "error_message", "失败原因" }
                    },
                    Rows = err_records
                });
            }
        }

        /// <summary>  
        /// 点击提取地址按钮  
        /// </summary>  
        [Click("#btn_extract_addr")]
        private void OnClickExtractAddr()
        {
            // Parses the address text with system.Service.parseAddress. A province_id of 0 stops,
            // while a warning is shown and the fill goes on.
            string address = this.Q("[field=receiver_address]").StringValue;
            if (address.Length == 0)
            {
                Alert("请先填写地址");
                return;
            }
            IDictionary<string, object> parsed_info = DB.Call("system.Service.parseAddress", address) as IDictionary<string, object>;
            if ((int)parsed_info["province_id"] == 0)
            {
                Alert("地址解析失败,请确认地址省市区名称与系统内名称一致！");
                return;
            }
            string warning_msg = parsed_info["warning_message"].ToString();
            if (!string.IsNullOrEmpty(warning_msg))
            {
                Alert(warning_msg);
            }

            string province = (string)parsed_info["province"];
            string city = (string)parsed_info["city"];
            string district = (string)parsed_info["district"];

            //填充省市区
            this.Q("[field='province']").SetValue(province);
            this.Q("[field='city']").SetValue(city);
            this.Q("[field='district']").SetValue(district);
            this.Q("[field='receiver_address']").SetValue(parsed_info["address"]).SetAttr("changed", true);
            //模拟带出
            if (parsed_info["name"] != null && parsed_info["name"].ToString() != string.Empty)
            {
                this.Q("[field='receiver_name']").SetValue(parsed_info["name"]).SetAttr("changed", true);
            }
            // Mobile and telno are filled only together, when a mobile was parsed, and both are
            // unlocked and marked changed.
            if (parsed_info["mobile"] != null && parsed_info["mobile"].ToString() != string.Empty)
            {
                this.Q("[field='receiver_mobile']").SetValue(parsed_info["mobile"]).RemoveAttr("fuzzy")
                    .SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true)
                    .SetAttr("changed", true);
                this.Q("[field='receiver_telno']").SetValue(parsed_info["telno"]).RemoveAttr("fuzzy")
                    .SetState(ElementState.STATE_NONE, ElementState.STATE_READONLY, true)
                    .SetAttr("changed", true);
            }
            this.Q("[field='receiver_zip']").SetValue(parsed_info["zip"]);

            // The area alias is refreshed for the new district, and the header is marked changed
            // so OnSave sends it.
            int logisticsId = this.Q("[field=logistics_id]").IntegerValue;
            string alias = DB.Call("setting.strategy.LogisticsAreaAlias.getAliasName", logisticsId, province, city, district) as string;
            this.Q("[field=receiver_dtb]").SetValue(alias);
            this.Q("#trade_baseinfo").SetAttr("changed", true);
        }

        /// <summary>
        /// Clicking the right 28 pixels of the remark title opens the popup on #cs_remark's text.
        /// The callback ignores unchanged text. Otherwise it writes the text to #cs_remark and the
        /// header field and marks both changed, which stops OnSave from restoring oldCsRemark.
        /// </summary>
        [MouseEvent("#cs_remark_title", 0x10004)]
        private bool OnModifyCsRemark(Element el, MouseArguments evt)
        {
            RECT memo_location = el.GetLocation(ElementAreas.VIEW_RELATIVE);
            var cs_remark = this.Q("#cs_remark");
            string oldCSRemark = cs_remark.StringValue;
            if (memo_location.Right - evt.X < 28)
            {
                // Readonly is taken from the title element, not from #cs_remark.
                bool isReadOnly = el.GetState(ElementState.STATE_READONLY);
                string remarkText = cs_remark.StringValue;
                Action<string> callback = null;
                if (!isReadOnly)
                {
                    callback = delegate(string msg)
                    {
                        if (oldCSRemark.Equals(msg))
                        {
                            return;
                        }
                        cs_remark.SetValue(msg);
                        this.Q("#trade_baseinfo").SetAttr("changed", true);
                        el.PostEvent(BehaviorEvents.EDIT_VALUE_CHANGED);
                        this.Q("#trade_baseinfo").Field("cs_remark").SetValue(this.Q("#cs_remark").StringValue);
                        this.Q("[field='cs_remark']").SetAttr("changed", true);
                    };
                }
                ExpandEditDisplayParams p = new ExpandEditDisplayParams()
                {
                    Text = remarkText,
                    Readonly = isReadOnly,
                    PersistPosition = true,
                    Callback = callback
                };
                if (remarkPopWindow != null && remarkPopWindow.IsVisible())
                {
                    remarkPopWindow.Load(p);
                    return true;
                }
                remarkPopWindow = this.MakeWindow<ExpandEditDisplayWindow, ExpandEditDisplayParams>(null, p);
            }
            return true;
        }

        /// <summary>
        /// Alt+R anywhere opens the same remark popup, and other keys return false. PersistPosition
        /// is false here, unlike the click handlers.
        /// </summary>
        [KeyDown("body")]
        private bool KeyDownCsRemark(Element el, KeyArguments evt)
        {
            const int VK_alt = 4; //Alt键
            const int VK_key = 82; // r
            
            if (evt.KeyCode != VK_key || evt.AltState != VK_alt)
            {
                return false;
            }
            var cs_remark = this.Q("#cs_remark");
            string oldCSRemark = cs_remark.StringValue;
            // Readonly comes from body, the element this key event is bound to.
            bool isReadOnly = el.GetState(ElementState.STATE_READONLY);
            string remarkText = cs_remark.StringValue;
            Action<string> callback = null;
            if (!isReadOnly)
            {
                callback = delegate(string msg)
                {
                    if (oldCSRemark.Equals(msg))
                    {
                        return;
                    }
                    cs_remark.SetValue(msg);
                    this.Q("#trade_baseinfo").SetAttr("changed", true);
                    el.PostEvent(BehaviorEvents.EDIT_VALUE_CHANGED);
                    this.Q("#trade_baseinfo").Field("cs_remark").SetValue(this.Q("#cs_remark").StringValue);
                    this.Q("[field='cs_remark']").SetAttr("changed", true);
                };
            }

            ExpandEditDisplayParams p = new ExpandEditDisplayParams()
            {
                Text = remarkText,
                Readonly = isReadOnly,
                PersistPosition = false,
                Callback = callback
            };
            if (remarkPopWindow != null && remarkPopWindow.IsVisible())
            {
                remarkPopWindow.Load(p);
                return true;
            }
            remarkPopWindow = this.MakeWindow<ExpandEditDisplayWindow, ExpandEditDisplayParams>(null, p);

            return true;
        }

        /// <summary>
        /// Maps the caller's gift right type to one right name. 0 and any value not listed, such as
        /// 2, leave the gift controls shown.
        /// </summary>
        private void checkGiftRight(int giftRightType)
        {
            var gift_div = this.Q("#gift_div");
            var mnu_gift_add_div = this.Q("#mnu_gift_add");
            var gift_right = true;
            switch (giftRightType)
            {
                case 0:
                    break;
                case 1:
                    gift_right = ModelUtils.HasRight("sales_check_goods_handle_add_gift", true);
                    break;
                case 3:
                    gift_right = ModelUtils.HasRight("sales_preorder_handling_gift_deal_add", true);
                    break;
                case 4:
                    gift_right = ModelUtils.HasRight("sales_preorder_exchange_gift_deal_add", true);
                    break;
                case 5:
                    gift_right = ModelUtils.HasRight("sales_preorder_allocating_gift_deal_add", true);
                    break;
                case 6:
                    gift_right = ModelUtils.HasRight("sales_mgr_exception_edit_add_gift", true);
                    break;
            }
            if (gift_right)
            {
                gift_div.SetStyleAttr("display", "block");
                mnu_gift_add_div.SetStyleAttr("display", "block");
            }
            else
            {
                gift_div.SetStyleAttr("display", "none");
                mnu_gift_add_div.SetStyleAttr("display", "none");
            }
        }
    }
}
