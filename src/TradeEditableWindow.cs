/*
 * Shared base for windows that list trades and edit the selected one. On load it restores
 * per-window display toggles from local settings, then reads batch sizes, merge permissions and
 * refresh limits from database settings into fields. Checkbox toggles in the more popup write
 * those local keys back, hide or show bottom tabs, and swap the API names stockListApi and
 * orderAdapterApi that tab bindings use. Clicking a trade row goes through the abstract
 * RefreshTradeInfo, then binds the bottom tabs through OnBindTabImpl. Both are supplied by
 * subclasses. Local keys carry morePopupFlag as a prefix, so its value when OnLoad and
 * loadPanelTab run decides which stored settings a window sees.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    // 可编辑订单界面基类
    abstract partial class TradeEditableWindow : BaseWindow<Dictionary<string, object>>
    {
        public bool doRevert = true;


        protected int tradeStatusToHandle;  // 当前正在处理的订单状态
        protected bool bTradeEdit; // 是否正在编辑客户订单
        protected int goodsRelation = 1;
        protected int unGoodsRelation = 1;

        /// <summary>
        /// Overwritten in OnLoad from refresh_trade_modify_max_count, so 100 only holds until the
        /// window has loaded.
        /// </summary>
        protected int DEFAULT_REFRESH_TRADE_MAX_COUNT = 100;    //最大刷新订单数量
        protected int LOADING_MIN_TRADE_NUM = 500;          //至少开启loading效果的订单数量
        protected int DEFAULT_SPLIT_TRADE_MAX_COUNT = 100;  //最大拆分订单数量
        protected bool notCheck;

        protected ErrorListWindow errorWin;
        /// <summary>
        /// Zero means no trade is shown. In that case the summary-stock and reserve-flag toggles
        /// skip their immediate rebind.
        /// </summary>
        protected int tradeId;// 当前查看的订单ID
        protected int versionId;
        protected bool? forceCheckPwdOpen;  // 审核时是否强制验证密码
        protected bool? forceFaCheckPwdOpen;// 反审时是否强制验证密码
        protected bool? forceCheckOutPwdOpen;   // 订单发货时是否强制验证密码
        protected bool? forceCancelPwdOpen; // 作废是是否强制验证密码
        protected bool? forceRevertPwdOpen; // 恢复时是否强制验证密码
        protected bool? forceInvoicePwdOpen; //开票是否强制验证密码

        private bool isOnLoading;   // 当前窗口是否处于加载状态

        /// <summary>
        /// This flag and the two below are read in OnLoad from database settings, with false as the
        /// fallback passed to GetValue.
        /// </summary>
        private bool allowDiffCustomerMerge; // 是否允许不同客户订单进行合并

        private bool allowDiffReceiverInfoMerge; // 是否允许不同收货地址订单进行合并

        private bool allowDiffShopMerge; //允许不同外部平台订单合并

        protected bool showTradeOrderBySuite; // 按组合装显示货品

        private bool usePageParam;

        /// <summary>
        /// Prefix of every local setting key read or written here. For example, a flag of trade
        /// makes the goods-ext key trade_sales_trade_show_goods_ext.
        /// </summary>
        protected string morePopupFlag;
        protected int giftRightType;    // 赠品权限
        protected bool autoFillStartTime;// 开启时自动填充查询起始时间
        private bool allArea = false;  // 查询全国
        private bool useOldBatchNo = false; // 使用原始批次号
        private bool stockoutOpenBatch = false;// 使用批次
        /// <summary>
        /// Remark mask values accepted after the last change. OnRemarkMaskChanged compares the
        /// control's new value against this list to find the one value added or removed.
        /// </summary>
        private List<int> lastedRemarkMask = new List<int>();
        /// <summary>
        /// True after load or reset. The next change is then only stored as the baseline, with no
        /// exclusion rules applied.
        /// </summary>
        private bool firstClickRemarkMask = true;

        // 加星标
        private int remGiftType;
        private int remRuleSetId;
        private bool remOnlyRemoveCurrentSet;
        private string remForcePwd;

        // 打星标
        private int remType;
        /// <summary>
        /// These batch sizes start at 100 and are replaced in OnLoad from database settings.
        /// </summary>
        private int batchReplaceGoodsByRemarkTradeNum = 100;
        private int batchEqualSwapGoodsTradeNum = 100;
        private int batchReplaceGoodsByStockTradeNum = 100;
        private int batchReplaceSpecBySuiteTradeNum = 100; //替换单品库存每批次笔数
        /// <summary>
        /// Replaced in OnLoad from message_pump_delay_exec_time, with the same 300 * 1000 as
        /// fallback.
        /// </summary>
        private int messagePumpDelayExecTime = 300 * 1000;
        private int batchBaseNum = 1;   // 批量操作底数，拆分，合并等
        private bool isNeedRefreshSetting = true; // 是否需要刷新，默认开启，取数据库
        /// <summary>
        /// Filled in OnLoad by splitting sales_split_forbid_refresh_page on commas and converting
        /// each part with ToInteger.
        /// </summary>
        private List<int> salesSplitForbidRefreshPage = new List<int>();  // 首页拆分禁止刷新页面
        /// <summary>
        /// Call name DbBind uses for the stock_list tab. The summary toggle switches it to
        /// getDetailSummaryStock and back.
        /// </summary>
        protected string stockListApi = "sales.TradeQuery.getDetailStock";
        /// <summary>
        /// Call name DbBind uses for the goods_list tab. The reserve-flag toggle switches it to
        /// queryOrdersAdapterWithFlag and back.
        /// </summary>
        protected string orderAdapterApi = "sales.TradeQuery.queryOrdersAdapter";

        /// <summary>
        /// Number of days subtracted from a to time when fillQueryStartTime fills the missing from
        /// time of the same pair.
        /// </summary>
        protected int autoFillStartTimeDay = 3;
        private List<AddressNewItem> receiverArea = new List<AddressNewItem>();

        protected TradeEditableWindow()
        {
        }

        /// <summary>
        /// Local display toggles are restored first, then custom property names are loaded, then
        /// one batch read of database settings fills the fields. Each GetValue call carries a
        /// fallback for its key, and the result goes through ToInteger or ToBool.
        /// </summary>
        protected override void OnLoad()
        {
            LoadLocalConfiguration();

            // 订单标记名称
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "", "#specprop");

            // 但前订单类型名称
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SALES_TRADE_TYPE_PROP, "", "#trade_type_prop");

            // 订单类型名称
            Element trade_list_tyep = Q("#trade_list > tr:not(.header) > [hf=trade_type]");
            ControlUtils.LoadCustomPropName(trade_list_tyep, CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop");

            // 初始化一些权限控制
            var batch = DB.Cfg.GetBatch("batch_replace_goods_by_remark_trade_num",
                "batch_equal_swap_goods_trade_num",
                "batch_replace_goods_by_stock_trade_num",
                "sales_allow_diff_customer_merge",
                "sales_allow_diff_receiver_info_merge",
                "sales_oaid_trade_allow_diff_shop_merge",
                "message_pump_delay_exec_time",
                "batch_base_num",
                "sales_query_operation_refresh",
                "batch_replace_spec_by_suite_trade_num",
                "sales_split_forbid_refresh_page",
                "batch_search_use_page_param",
                "use_old_batch_no",
                "sales_split_forbid_refresh_page",
                "stockout_open_batch",
                "refresh_trade_modify_max_count");

            batchReplaceGoodsByRemarkTradeNum = batch.GetValue("batch_replace_goods_by_remark_trade_num", 100).ToInteger();
            // The fallback here is 2000, while the field itself starts at 100.
            batchEqualSwapGoodsTradeNum = batch.GetValue("batch_equal_swap_goods_trade_num", 2000).ToInteger();
            batchReplaceGoodsByStockTradeNum = batch.GetValue("batch_replace_goods_by_stock_trade_num", 100).ToInteger();
            useOldBatchNo = batch.GetValue("use_old_batch_no", false).ToBool();
            stockoutOpenBatch = batch.GetValue("stockout_open_batch", false).ToBool();

            allowDiffCustomerMerge = batch.GetValue("sales_allow_diff_customer_merge", false).ToBool();
            allowDiffReceiverInfoMerge = batch.GetValue("sales_allow_diff_receiver_info_merge", false).ToBool();
            allowDiffShopMerge = batch.GetValue("sales_oaid_trade_allow_diff_shop_merge", false).ToBool();
            messagePumpDelayExecTime = batch.GetValue("message_pump_delay_exec_time", 300 * 1000).ToInteger();
            // The fallback here is 20, while the field itself starts at 1.
            batchBaseNum = batch.GetValue("batch_base_num", 20).ToInteger();
            isNeedRefreshSetting = batch.GetValue("sales_query_operation_refresh", true).ToBool();
            DEFAULT_REFRESH_TRADE_MAX_COUNT = batch.GetValue("refresh_trade_modify_max_count", 100).ToInteger();
            batchReplaceSpecBySuiteTradeNum = batch.GetValue("batch_replace_spec_by_suite_trade_num", 100).ToInteger();

            // Example: a stored value of 3,7 gives the list [3, 7]. The fallback string 0 gives
            // [0].
            string forbidRefreshPages = batch.GetValue("sales_split_forbid_refresh_page", "0").ToString();
            forbidRefreshPages.Split(',').ForEach(code =>
            {
                salesSplitForbidRefreshPage.Add(code.ToInteger());
            });

            usePageParam = batch.GetValue("batch_search_use_page_param", false).ToBool();
        }

        /// <summary>
        /// Closes the error list window together with this window.
        /// </summary>
        protected override void OnUnload()
        {
            CloseErrorList();
        }

        /// <summary>
        /// Runs only when autoFillStartTime is on and queryParams has entries. The pairs come from
        /// timePaire, which subclasses can override, and an empty pair table also skips the work.
        /// </summary>
        protected void autoFillQueryStartTime(Dictionary<string, object> queryParams)
        {
            if (!autoFillStartTime)
            {
                return;
            }

            if (queryParams == null || queryParams.Count <= 0)
            {
                return;
            }

            string[,] tmp = timePaire();
            // Length of a two-dimensional array counts every cell, so zero means the table has no
            // pairs at all.
            if (tmp == null || tmp.Length <= 0)
            {
                return;
            }

            fillQueryStartTime(queryParams, tmp);

        }

        /// <summary>
        /// Each row holds a from key and its to key among the query parameters. Column 0 is the key
        /// that gets filled, from the value under column 1.
        /// </summary>
        protected virtual string[,] timePaire()
        {
            return new[,]{
                {"tt_from","tt_to"},
                {"pt_from","pt_to"},
                {"ct_from","ct_to"}, 
                {"dtt_from","dtt_to"},
                {"ect_from","ect_to"}
            };
        }

        /// <summary>
        /// Only a pair whose to value is set and whose from value is absent gets filled. A pair
        /// that already has from, or lacks to, is left as it is.
        /// </summary>
        private void fillQueryStartTime(Dictionary<string, object> queryParams, string[,] tmp)
        {
            for (int i = 0; i < tmp.GetLength(0); i++)
            {
                string from = tmp[i, 0];
                string to = tmp[i, 1];

                if (!queryParams.ContainsKey(from) && queryParams.ContainsKey(to))
                {
                    string toString = queryParams[to].ToString();
                    // DateTime.Parse throws FormatException if the to value isn't a date the
                    // current culture can read.
                    DateTime toTime = DateTime.Parse(toString);
                    // Example: a to value of 12:00 on some day, with autoFillStartTimeDay 3, gives
                    // a from value of 12:00 three days earlier, written as yyyy-MM-dd HH:mm:ss.
                    DateTime newTime = toTime.AddDays(-autoFillStartTimeDay);
                    string fromString = newTime.ToString("yyyy-MM-dd HH:mm:ss");
                    queryParams[from] = fromString;

                    // The matching [qp=...] input is updated as well, so the form shows the filled
                    // start time and not only the parameter dictionary.
                    Q("[qp=" + from + "]").SetValue(fromString, true);
                }
            }
        }

        /// <summary>
        /// Restores five display toggles from local settings keyed by morePopupFlag, each read with
        /// false as fallback. Two of them also choose which API name the tabs bind with.
        /// </summary>
        private void LoadLocalConfiguration()
        {
            // 恢复商品展开标志
            var showGoodsExt = LDB.Cfg.Get(string.Format("{0}_sales_trade_show_goods_ext", morePopupFlag), false);
            if (showGoodsExt)
            {
                SetAttr("goods_ext", true, true);
                var e = Q("#show_goods_ext");
                if (e != null)
                {
                    e.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                }
            }
            // 显示汇总货品
            var showSummaryStockList = LDB.Cfg.Get(string.Format("{0}_sales_trade_show_summary_stock_list", morePopupFlag), false);
            if (showSummaryStockList)
            {
                var stockList = Q("#show_summary_stock_list");
                if (stockList != null)
                {
                    stockList.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                    stockListApi = "sales.TradeQuery.getDetailSummaryStock";
                }
            }

            // 显示占用标识
            var showOrderReserveFlag = LDB.Cfg.Get(string.Format("{0}_sales_trade_show_order_reserve_flag", morePopupFlag), false);
            if (showOrderReserveFlag)
            {
                var orderReserveFlag = Q("#show_order_reserve_flag");
                if (orderReserveFlag != null)
                {
                    orderReserveFlag.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                    orderAdapterApi = "sales.TradeQuery.queryOrdersAdapterWithFlag";
                }
            }

            //  显示大于0的虚拟库存
            var showGreaterThanZeroVirtualStock = LDB.Cfg.Get(string.Format("{0}_sales_trade_show_greater_than_zero_virtual_stock", morePopupFlag), false);
            if (showGreaterThanZeroVirtualStock)
            {
                var showStock = Q("#show_greater_than_zero_virtual_stock");
                if (showStock != null)
                {
                    showStock.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                }
            }

            //  按组合装显示订单货品

            showTradeOrderBySuite = LDB.Cfg.Get(string.Format("{0}_sales_trade_show_trade_order_by_suite", morePopupFlag), false);

            // The field is kept, not just the checkbox, because the reserve-flag toggle passes it
            // to the goods_list binding.
            if (showTradeOrderBySuite)
            {
                var showSuite = Q("#show_trade_order_by_suite");
                if (showSuite != null)
                {
                    showSuite.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                }
                //禁用按组合装显示订单货品会引起的控件
                A(".not_show_trade_order_by_suite").ForEach(o =>
                {
                    o.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                });

            }

        }

        /// <summary>
        /// Hides the pre-sales sink button unless at least one of the two quick-consign options is
        /// on. The count is fetched from the database only in the visible case.
        /// </summary>
        protected void RefreshPreSalesSinkNum()
        {
            bool sf_quick_consign = DB.Cfg.Get("open_sf_quick_consign", false);
            bool system_quick_consign = DB.Cfg.Get("open_system_quick_consign", false);
            if (!sf_quick_consign && !system_quick_consign)
            {
                Q("#btn_pre_sales_sink").SetStyleAttr("display", "none", true);
            }
            else
            {
                Q("#btn_pre_sales_sink").SetStyleAttr("display", null, true);
                object preSalesCount = DB.Call("sales.RawTrade.getPreSalesSinkCount");
                Q("#pre_sales_sink_num").SetValue(preSalesCount.ToString(), true);
            }
        }

        /// <summary>
        /// After the modal dialog closes, the count and button visibility are read again, so the
        /// badge reflects the state at that point.
        /// </summary>
        [Click("#btn_pre_sales_sink")]
        protected void PreSalesSink()
        {
            base.DoModal<TradePreSalesSinkWindow, object>();
            RefreshPreSalesSinkNum();
        }

        protected void RefreshInvalidGoodsNum()
        {
            // The call's result is unboxed directly to int, so anything other than a boxed int
            // throws InvalidCastException. A result of -1 is shown as * instead of a number.
            int invalidGoodsCount = (int)DB.Call("sales.RawTrade.getInvalidGoodsCount");

            Q("#invalid_goods_num").SetValue(invalidGoodsCount == -1 ? "*" : invalidGoodsCount.ToString(), true);
        }

        /// <summary>
        /// Hides and disables the first two buttons of the remark mask control. It gives the third
        /// button the id reset_remark_mask, which is the selector ResetRemarkMask listens on.
        /// </summary>
        protected void InitRemarkMask()
        {
            Element selectAllButton = Q("#remark_mask div button:nth-child(1)");
            selectAllButton.SetAttr("disabled", "disabled");
            selectAllButton.SetStyleAttr("display", "none", true);
            Element selectNoneButton = Q("#remark_mask div button:nth-child(2)");
            selectNoneButton.SetAttr("disabled", "disabled");
            selectNoneButton.SetStyleAttr("display", "none", true);
            Element resetButton = Q("#remark_mask div button:nth-child(3)");
            resetButton.SetAttr("id", "reset_remark_mask", true);
        }

        [Click("#reset_remark_mask")]
        void ResetRemarkMask()
        {
            // Makes the next change act as a fresh baseline instead of being compared with the old
            // selection.
            firstClickRemarkMask = true;
            lastedRemarkMask.Clear();
        }

        [SelectChanged("#remark_mask")]
        void OnRemarkMaskChanged(Element e)
        {
            // A null value ends the handler without touching the stored selection.
            if (e.Value == null)
            {
                return;
            }

            Q("#remark_mask").SetAttr("novalue", "全部", true);

            // The control's value is cast to an int array of selected mask values, and the cast
            // throws if it is anything else.
            List<int> cur = new List<int>((int[])e.Value);

            // First change after load or reset: the selection is stored as it is and written
            // nowhere else.
            if (firstClickRemarkMask)
            {
                cur.ForEach((i) =>
                {
                    lastedRemarkMask.Add(i);
                });
                firstClickRemarkMask = false;
                return;
            }

            bool isClick = false;
            // A selection longer than before means one value was added. An equal or shorter one is
            // handled as a removal.
            if (lastedRemarkMask.Count < cur.Count)
            {
                isClick = true;
            }
            else
            {
                isClick = false;
            }
            int index = 0;
            // index becomes the first value present in one list and absent from the other. It
            // stays 0 if no value differs.
            if (isClick)
            {
                for (int i = 0; i < cur.Count; i++)
                {
                    if (!lastedRemarkMask.Contains(cur[i]))
                    {
                        index = cur[i];
                        break;
                    }
                }
            }
            else
            {
                for (int i = 0; i < lastedRemarkMask.Count; i++)
                {
                    if (!cur.Contains(lastedRemarkMask[i]))
                    {
                        index = lastedRemarkMask[i];
                        break;
                    }
                }
            }

            List<int> choose = new List<int>();

            Q("#remark_mask").SetAttr("novalue", "全部", true);

            // Adding 1 or 5 keeps only that value. Among 2, 3, 4, 6, 7 and 8, the pairs 2 and 6, 3
            // and 7, and 4 and 8 exclude each other. Adding one of them keeps the earlier values
            // except its partner, 1 and 5. Example: earlier [2, 3], add 6, and choose becomes [3,
            // 6]. Any other added value leaves choose empty, which clears the selection.
            if (isClick)
            {
                switch (index)
                {
                    case 1:
                        choose.Add(1);
                        break;
                    case 5:
                        choose.Add(5);
                        break;
                    case 2:
                        //菱1
                        if (lastedRemarkMask.Contains(3))
                        {
                            choose.Add(3);
                        }
                        if (lastedRemarkMask.Contains(4))
                        {
                            choose.Add(4);
                        }
                        if (lastedRemarkMask.Contains(7))
                        {
                            choose.Add(7);
                        }
                        if (lastedRemarkMask.Contains(8))
                        {
                            choose.Add(8);
                        }
                        choose.Add(2);
                        break;
                    case 3:
                        //菱2
                        if (lastedRemarkMask.Contains(2))
                        {
                            choose.Add(2);
                        }
                        if (lastedRemarkMask.Contains(4))
                        {
                            choose.Add(4);
                        }
                        if (lastedRemarkMask.Contains(6))
                        {
                            choose.Add(6);
                        }
                        if (lastedRemarkMask.Contains(8))
                        {
                            choose.Add(8);
                        }
                        choose.Add(3);
                        break;
                    case 4:
                        //菱3
                        if (lastedRemarkMask.Contains(2))
                        {
                            choose.Add(2);
                        }
                        if (lastedRemarkMask.Contains(3))
                        {
                            choose.Add(3);
                        }
                        if (lastedRemarkMask.Contains(6))
                        {
                            choose.Add(6);
                        }
                        if (lastedRemarkMask.Contains(7))
                        {
                            choose.Add(7);
                        }
                        choose.Add(4);
                        break;
                    case 6:
                        //菱4
                        if (lastedRemarkMask.Contains(3))
                        {
                            choose.Add(3);
                        }
                        if (lastedRemarkMask.Contains(4))
                        {
                            choose.Add(4);
                        }
                        if (lastedRemarkMask.Contains(7))
                        {
                            choose.Add(7);
                        }
                        if (lastedRemarkMask.Contains(8))
                        {
                            choose.Add(8);
                        }
                        choose.Add(6);
                        break;
                    case 7:
                        //菱5
                        if (lastedRemarkMask.Contains(2))
                        {
                            choose.Add(2);
                        }
                        if (lastedRemarkMask.Contains(4))
                        {
                            choose.Add(4);
                        }
                        if (lastedRemarkMask.Contains(6))
                        {
                            choose.Add(6);
                        }
                        if (lastedRemarkMask.Contains(8))
                        {
                            choose.Add(8);
                        }
                        choose.Add(7);
                        break;
                    case 8:
                        //菱6
                        if (lastedRemarkMask.Contains(2))
                        {
                            choose.Add(2);
                        }
                        if (lastedRemarkMask.Contains(3))
                        {
                            choose.Add(3);
                        }
                        if (lastedRemarkMask.Contains(6))
                        {
                            choose.Add(6);
                        }
                        if (lastedRemarkMask.Contains(7))
                        {
                            choose.Add(7);
                        }
                        choose.Add(8);
                        break;
                }

                // The stored baseline becomes the resolved list, so the next change is compared
                // against what the control will show.
                lastedRemarkMask.Clear();
                choose.ForEach((i) =>
                {
                    lastedRemarkMask.Add(i);
                });
            }
            else
            {
                // Removal drops the value and shows the rest unchanged. If index is 0 and not
                // stored, List.Remove finds nothing and the list stays as it was.
                lastedRemarkMask.Remove(index);
                lastedRemarkMask.ForEach((i) =>
                {
                    choose.Add(i);
                });
            }

            // Writes the resolved selection back to the control, replacing what the user clicked.
            Q("#remark_mask").SetValue(choose, true);
        }

        /**
         * tab 界面加载后需要调用该方法
         */
        public void loadPanelTab()
        {
            // 获取面板打开状态，默认打开
            // 所有前缀为panel的都记录在本地
            ForEach(e =>
            {
                // Example: checkbox panel_stock_list maps to tab panel stock_list and to the local
                // key {morePopupFlag}_panel_stock_list, and a missing key counts as shown. Replace
                // removes every occurrence of panel_, not only the leading one.
                var id = e.Attr("id");
                if (id != null && id.StartsWith("panel_"))
                {
                    var name = id.Replace("panel_", string.Empty);

                    bool isChecked = LDB.Cfg.Get(string.Format("{0}_{1}", morePopupFlag, id), true);
                    // 从缓存中加载菜单显示状态
                    Q(string.Format("#bottom_tabs div[panel={0}]", name)).SetAttr("hidden", isChecked ? null : "", true);
                    // The checkbox state comes from the same stored flag, so tab and checkbox
                    // agree with what onClickMorePopup last saved.
                    e.ChangeState(isChecked, ElementState.STATE_CHECKED, true);
                }
            }, ".more_popup > popup > widget[type='checkbox']");
        }

        [Click(".more_popup > popup > widget[type='checkbox']")]
        public void onClickMorePopup(Element e)
        {
            // Ids starting with panel_ show or hide a bottom tab and save that choice under the
            // key loadPanelTab reads. Other ids are dispatched to the toggle handlers below, and
            // an id matching none of them does nothing.
            var id = e.Attr("id");
            if (id != null && id.StartsWith("panel_"))
            // 可视化的tab设置项
            {
                var name = id.Replace("panel_", string.Empty);
                Q(string.Format("#bottom_tabs div[panel={0}]", name)).SetAttr("hidden", e.BoolValue ? null : "", true);

                LDB.Cfg[string.Format("{0}_{1}", morePopupFlag, id)] = e.BoolValue;

                // When the toggled tab is the selected one, selection moves to goods_list, whether
                // the tab was just hidden or just shown.
                if (Q(string.Format("#bottom_tabs div[panel={0}]", name)).AttrExists("selected"))
                {
                    Q("#bottom_tabs").Xcall("select", "goods_list");
                }
            }
            else
            //其他选项开关
            {
                if ("show_goods_ext".Equals(id))
                //商品展开标志
                {
                    OnClickTarget(e);
                }
                else if ("show_summary_stock_list".Equals(id))
                //汇总显示库存信息
                {
                    OnClickSummaryStockList(e);
                }
                else if ("show_order_reserve_flag".Equals(id))
                //显示订单占用标识
                {
                    OnClickShowOrderReserveFlag(e);
                }
                else if ("show_greater_than_zero_virtual_stock".Equals(id))
                //显示大于0的虚拟库存
                {
                    OnClickShowGreaterThanZeroVirtualStock(e);
                }
                else if ("show_trade_order_by_suite".Equals(id))
                //按组合装显示订单货品
                {
                    OnClickShowTradeOrderBySuite(e);
                }
            }
        }

        /// <summary>
        /// Saves the goods-ext toggle and adds or removes the goods_ext attribute on the window.
        /// LoadLocalConfiguration sets the same attribute at load.
        /// </summary>
        private void OnClickTarget(Element e)
        {
            var isChecked = e.BoolValue;

            // 改变状态标记
            LDB.Cfg[string.Format("{0}_sales_trade_show_goods_ext", morePopupFlag)] = isChecked;

            if (isChecked)
            {
                SetAttr("goods_ext", true, true);
            }
            else
            {
                RemoveAttr("goods_ext", true);
            }
        }

        /// <summary>
        /// Saves the flag and switches stockListApi. It rebinds stock_list at once only when that
        /// tab is current and a trade is shown; otherwise only the field changes, for the next
        /// bind.
        /// </summary>
        private void OnClickSummaryStockList(Element e)
        {
            var isChecked = e.BoolValue;

            // 改变状态标记
            LDB.Cfg[string.Format("{0}_sales_trade_show_summary_stock_list", morePopupFlag)] = isChecked;
            if (isChecked)
            {
                stockListApi = "sales.TradeQuery.getDetailSummaryStock";
            }
            else
            {
                stockListApi = "sales.TradeQuery.getDetailStock";
            }

            Element bottomTabs = Q("#bottom_tabs");
            if (bottomTabs == null)
            {
                return;
            }
            Element selectTab = bottomTabs.Q(".strip > [panel]:current");
            if (selectTab == null)
            {
                return;
            }
            var tabName = selectTab.Attr("panel");

            //如果当前tab是汇总页签则直接刷新
            if (tabName == "stock_list" && tradeId != 0)
            {
                Q("#stock_list").DbBind(stockListApi, tradeId);
            }
        }

        /// <summary>
        /// Same pattern for the reserve flag. goods_list is rebound at once only when it is the
        /// current tab and tradeId is nonzero, with showTradeOrderBySuite as the extra argument.
        /// </summary>
        private void OnClickShowOrderReserveFlag(Element e)
        {
            var isChecked = e.BoolValue;

            // 改变状态标记
            LDB.Cfg[string.Format("{0}_sales_trade_show_order_reserve_flag", morePopupFlag)] = isChecked;
            if (!isChecked)
            {
                orderAdapterApi = "sales.TradeQuery.queryOrdersAdapter";
            }
            else
            {
                orderAdapterApi = "sales.TradeQuery.queryOrdersAdapterWithFlag";
            }

            Element bottomTabs = Q("#bottom_tabs");
            if (bottomTabs == null)
            {
                return;
            }
            Element selectTab = bottomTabs.Q(".strip > [panel]:current");
            if (selectTab == null)
            {
                return;
            }
            var tabName = selectTab.Attr("panel");

            //如果当前tab是订单信息页签则直接刷新
            if (tabName == "goods_list" && tradeId != 0)
            {
                // params tradeId, show_trade_order_by_suite
                Q("#goods_list").DbBind(orderAdapterApi, tradeId, showTradeOrderBySuite);
            }
        }

        /// <summary>
        /// Only the setting is saved. LoadLocalConfiguration reads it back to check the box on the
        /// next load.
        /// </summary>
        private void OnClickShowGreaterThanZeroVirtualStock(Element e)
        {
            var isChecked = e.BoolValue;

            // 改变状态标记
            LDB.Cfg[string.Format("{0}_sales_trade_show_greater_than_zero_virtual_stock", morePopupFlag)] = isChecked;

        }

        /// <summary>
        /// Unlike the two handlers above, this one refreshes trade info and rebinds goods_list
        /// without checking the current tab or tradeId.
        /// </summary>
        private void OnClickShowTradeOrderBySuite(Element e)
        {
            var isChecked = e.BoolValue;

            // 改变状态标记
            LDB.Cfg[string.Format("{0}_sales_trade_show_trade_order_by_suite", morePopupFlag)] = isChecked;
            showTradeOrderBySuite = isChecked;

            if (isChecked)
            {
                //禁用按组合装显示订单货品会引起的控件
                A(".not_show_trade_order_by_suite").ForEach(o =>
                {
                    o.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                });
            }
            else
            {
                //启用按组合装显示订单货品会引起的控件
                A(".not_show_trade_order_by_suite").ForEach(o =>
                {
                    o.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
                });
            }
            // Called with no row argument, leaving the subclass to decide which row it refreshes
            // from.
            RefreshTradeInfo();

            Q("#goods_list").DbBind(orderAdapterApi, tradeId, isChecked); // params tradeId, show_suite

            if (isChecked)
            {

                this.ForEach((element) =>
                {
                    // Elements carrying a positive suite_id get -- as their num value while goods
                    // are grouped by suite.
                    if (element.GetData<int>("suite_id", 0).ToInteger() > 0)
                    {
                        element.Field("num").SetValue("--", true);
                    }

                }, "#goods_list:not(.header)");
            }
        }

        /// <summary>
        /// A null from RefreshTradeInfo means there is no row to show, so the tabs aren't bound.
        /// Otherwise the row's record id and warehouse_id (0 if absent) go to BindTab, with
        /// OnBindTab as the callback.
        /// </summary>
        [ClickTR("#trade_list > tr:not(.header)")]
        void OnClickTradeList(Element tr)
        {
            //单击订单列表, 刷新订单基本信息显示
            tr = RefreshTradeInfo(tr);

            if (tr == null)
            {
                return;
            }

            WindowExtension.BindTab(this, "#bottom_tabs", OnBindTab, tr.RecId(), tr.GetData<int>("warehouse_id", 0));
        }

        /// <summary>
        /// Switching bottom tabs reuses the row-click path with a null row, leaving the choice of
        /// row to RefreshTradeInfo.
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            OnClickTradeList(null);
        }

        /// <summary>
        /// Forwards to the subclass, which binds the named tab for the given trade and warehouse.
        /// </summary>
        void OnBindTab(string name, Element el, int tradeId, int warehouseId)
        {
            OnBindTabImpl(name, el, tradeId, warehouseId);
        }

        /// <summary>
        /// Hooks that subclasses implement. RefreshTradeInfo takes an optional row and returns the
        /// row whose data the tabs bind, or null.
        /// </summary>
        protected abstract void BindTradeQuery(Dictionary<string, object> qps, string[] tidOrLogisticsList);

        protected abstract void RefreshSelectedTrades(string tradeListSelector, List<int> tradeIds);

        protected abstract void RefreshTrade(int tradeId);

        protected abstract Element RefreshTradeInfo(Element tr = null);
        protected abstract void OnBindTabImpl(string name, Element el, int tradeId, int warehouseId);

        /// <summary>
        /// Acts only when the click lands on the field's icon. It clears the selected ids, the
        /// display text and the count, and sets goods_relation back to 0.
        /// </summary>
        [MouseClick("#spec_txt")]
        void OnMouseClearGoodsInfo(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon) return;
            this.Q("#contain_spec").SetValue(string.Empty, true);
            this.Q("#spec_txt").SetValue(string.Empty, true);
            this.Q("[qp=contain_goods_count]").SetValue(string.Empty, true);
            this.Q("[qp=goods_relation]").SetValue(0, true);
        }

        /// <summary>
        /// The newer field also clears the suite ids, the suite count and contain_mode.
        /// </summary>
        [MouseClick("#spec_txt_new")]
        void OnMouseClearGoodsInfoNew(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon) return;
            this.Q("#contain_spec").SetValue(string.Empty, true);
            this.Q("#contain_suite").SetValue(string.Empty, true);
            this.Q("#spec_txt_new").SetValue(string.Empty, true);
            this.Q("[qp=contain_mode]").SetValue(string.Empty, true);
            this.Q("[qp=contain_goods_count]").SetValue(string.Empty, true);
            this.Q("[qp=contain_suite_count]").SetValue(string.Empty, true);
            this.Q("[qp=goods_relation]").SetValue(0, true);
        }

        /// <summary>
        /// Clears only the excluded-goods text and ids; no count or relation field is touched.
        /// </summary>
        [MouseClick("#not_spec_txt")]
        void OnMouseClearUnGoodsInfo(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon) return;
            this.Q("#not_spec_txt").SetValue(string.Empty, true);
            this.Q("#not_contain_spec").SetValue(string.Empty, true);
        }

        /// <summary>
        /// Also clears the excluded suite ids.
        /// </summary>
        [MouseClick("#not_spec_txt_new")]
        void OnMouseClearUnGoodsInfoNew(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon) return;
            this.Q("#not_spec_txt_new").SetValue(string.Empty, true);
            this.Q("#not_contain_spec").SetValue(string.Empty, true);
            this.Q("#not_contain_suite").SetValue(string.Empty, true);
        }




        /// <summary>
        /// Same reset for the goods-by-quantity filter fields, which carry the _num suffix.
        /// </summary>
        [MouseClick("#spec_txt_num")]
        void OnMouseClearGoodsNumInfo(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon) return;
            this.Q("#contain_spec_num").SetValue(string.Empty, true);
            this.Q("#spec_txt_num").SetValue(string.Empty, true);
            this.Q("[qp=contain_goods_count_num]").SetValue(string.Empty, true);
            this.Q("[qp=goods_relation_num]").SetValue(0, true);
        }

        /// <summary>
        /// Opens the goods selection dialog prefilled with the ids in #contain_spec and the current
        /// relation and mode. On confirm it writes the dialog's result back into the filter fields.
        /// </summary>
        [Htmlayout.Click("#btn_contain_spec")]
        void OnClickContainSpec()
        {
            string tids = this.Q("#contain_spec").Value.ToString();

            List<int> curTargetIds = new List<int>();
            int containCount = this.Q("[qp=contain_goods_count]").IntegerValue;
            int relevation = this.Q("[qp=goods_relation]").IntegerValue;
            int mode = this.Q("[qp=contain_mode]").IntegerValue;
            if (tids != string.Empty)
            {
                tids = tids.ToString();
                // int.Parse throws on any entry that isn't a whole number. Empty entries from
                // doubled or trailing commas are dropped first.
                string[] tmp = tids == null ? null : tids.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                if (tmp != null)
                {
                    foreach (string tid in tmp)
                    {
                        curTargetIds.Add(int.Parse(tid));
                    }
                }
                else
                {
                    curTargetIds = null;
                }
            }

            TradeSelectGoodsParams prm = new TradeSelectGoodsParams()
            {
                curTargetIds = curTargetIds,
                goodsRelevation = relevation,
                showOnly = false,
                onlySpec = false,
                mode = mode,
            };

            // A return value of IDOK means the dialog was confirmed. prm is filled in by the dialog,
            // so its fields are read back here.
            if (DoModal<TradeSelectGoodsWindow, TradeSelectGoodsParams>(null, prm) == IDOK)
            {
                //更新默认属性
                string idStr = string.Join(",", prm.curTargetIds);

                // Example: ids [12, 40, 7] give contain_spec 12,40,7 and display text 3种. With no
                // ids the text is empty.
                string showTips = string.Empty;
                if (prm.curTargetIds.Count > 0)
                {
                    showTips = prm.curTargetIds.Count.ToString() + "种";
                }
                Q("#spec_txt").SetValue(showTips, true);
                Q("#contain_spec").SetValue(idStr, true);
                Q("[qp=contain_mode]").SetValue(prm.mode, true);
                // A positive relation also stores the number of picked ids as contain_goods_count.
                // Zero or less clears the count and sets the relation to 0.
                if (prm.goodsRelevation > 0)
                {
                    containCount = prm.curTargetIds.Count;
                    Q("[qp=contain_goods_count]").SetValue(containCount, true);
                    Q("[qp=goods_relation]").SetValue(prm.goodsRelevation, true);
                }
                else
                {
                    Q("[qp=contain_goods_count]").SetValue(string.Empty, true);
                    Q("[qp=goods_relation]").SetValue(0, true);
                }
            }
            else
            {
                // On cancel the fields are cleared only when no ids are stored, so an earlier
                // selection survives a cancelled dialog.
                if (Q("#contain_spec").GetValue().ToString() == string.Empty)
                {
                    Q("#spec_txt").SetValue(string.Empty, true);
                    Q("[qp=contain_goods_count]").SetValue(string.Empty, true);
                    Q("[qp=goods_relation]").SetValue(0, true);
                    Q("[qp=contain_mode]").SetValue(0, true);
                }
            }
        }

    }
}
