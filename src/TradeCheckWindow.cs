/*
 * Drives the order review window, which lists trades awaiting review. It binds that list to server
 * queries and keeps the middle info bar and the bottom detail tabs in step with the checked row.
 * Startup arguments, the search button, external parameters and the analysis callback all end in
 * BindTradeQuery or a direct bind, and most go through SearchImpl, which also refreshes the
 * details. Review, quick-operate and batch handlers gather either the selected trade ids or the
 * current query parameters, call server procedures through DB, and show failures in error windows.
 * Two caches are shared between refresh and menu code: warehouse rows per shop, and raw
 * customer-service remarks, which every search and F5 refresh clears.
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
    #region 订单审核窗口

    /// <summary>
    /// The attribute ties the class to its HTML view and fixes an overlapped 1024 by 768 frame.
    /// Every selector used in this class, such as #trade_list or [qp=warehouse_id], resolves
    /// against that view.
    /// </summary>
    [Window(View = "sales/trade_check/trade_check.html", Title = "订单审核", Style = Style.WS_OVERLAPPED,
        Width = 1024, Height = 768)]
    class TradeCheckWindow : TradeEditableWindow
    {
        /// <summary>
        /// These fields hold the modeless child windows so that OnUnload can end them. exportWin
        /// holds the hot-goods analysis window and gatherWin holds the goods summary window. Each
        /// field is overwritten whenever its window is opened again.
        /// </summary>
        private Window exportWin=null;
        private Window gatherWin=null;              //订单评估
        //优化速度，缓存查询结果
        private Dictionary<int, RowSet> shopToWarehouses = new Dictionary<int, RowSet>();
        /// <summary>
        /// Maps a trade id to its customer-service remark with line breaks intact, as RefreshTrade
        /// fetched it. RefreshTradeInfo shows this text in preference to the flattened list cell.
        /// SearchImpl and the F5 handler clear the map so the cached text does not outlive the rows
        /// it came from.
        /// </summary>
        private Dictionary<int, string> csRemarks = new Dictionary<int, string>();

        public TradeCheckWindow() { }

        /// <summary>
        /// The review status, popup flag, edit flag and auto-fill start-time options are assigned
        /// before base.OnLoad() runs, so the base load already sees these values. After that,
        /// optional controls are hidden according to system config, and the first search is
        /// deferred so the view exists before anything binds to it.
        /// </summary>
        protected override void OnLoad()
        {
            //如果需要修改状态值，在这里修改值
            this.tradeStatusToHandle = SalesTradeStatus.STATUS_WAIT_CHECK;

            //这里加载数据库有这个数据
            this.morePopupFlag = "trade_check";
            this.bTradeEdit = true;

            // Reads four config keys in one round trip. Each later GetValue passes its own
            // fallback as the second argument: false for both switches, 0 for the fenxiao module
            // and 3 for the day count.
            var cffcs = DB.Cfg.GetBatch(new string[] { "tradecheck_auto_fill_start_time", "tradecheck_auto_fill_start_time_day", "sys_open_fenxiao_module", "sys_split_remark_to_suborder" });
            //设置自动填充开始时间选项
            this.autoFillStartTime = cffcs.GetValue("tradecheck_auto_fill_start_time", false).ToBool();
            this.autoFillStartTimeDay = cffcs.GetValue("tradecheck_auto_fill_start_time_day", 3).ToInteger();

            base.OnLoad();
            InitRemarkMask();


            loadPanelTab();

            int sofm = cffcs.GetValue("sys_open_fenxiao_module", 0).ToInteger();
            // A module value of exactly 0 hides the fenxiao raw-number field. Any other value
            // leaves the field visible.
            if (sofm == 0)
            {
                Q("#fenxiao_raw_no").SetStyleAttr("display", "none", true);
            }
            //客服备注解析至子订单备注通用控制项
            bool openSplitRemarkToSuborder = cffcs.GetValue("sys_split_remark_to_suborder", false).ToBool();
            // The button and the menu entry for parsing remarks into suborders are hidden together
            // when the option is off, so neither way into OnCommandSplitCsRemarkToSuborder is
            // visible.
            if (!openSplitRemarkToSuborder)
            {
                Q("#btn_split_remark_to_suborder").SetStyleAttr("display", "none", false);
                Q("#mun_split_remark_to_suborder").SetStyleAttr("display", "none", false);
            }
            // Paints the assistant button with the icon of the last quick-operate type stored in
            // local config, before any search runs.
            changeCheckAssistImage();
            // Resets the logistics selector to 0, so it holds no stale value before the first row
            // is bound and RefreshTradeInfo sets it.
            this.Q("#trade_logistics").SetValue(0, true);

            //订单列表绑定
            Q("#trade_list").Xcall("attach", "sales.TradeCheck.query");

            // Runs after a 100 ms delay. The startup arguments are tested in a fixed priority:
            // explicit tradeIds, then a single trade_no, then a comma-separated trade_no_list,
            // then a type request with a warehouse filter. Only when none of these is present does
            // the default full search run.
            Window.SetTimeout(() =>
            {
                if (args != null && args.ContainsKey("tradeIds"))
                {
                    // Binds exactly the passed ids through batchQuery. This bypasses the filter
                    // panel and the auto-fill start time that SearchImpl would otherwise apply,
                    // then refreshes the details for the first checked row.
                    Q("#trade_list").DbBind("sales.TradeCheck.batchQuery", new object[] { args.GetValue("tradeIds", null) });
                    RefreshTradeInfo();
                }
                else if (args != null && args.ContainsKey("trade_no"))
                {
                    Dictionary<string, object> qps = new Dictionary<string, object>();
                    qps.Add("trade_no", args.GetValue("trade_no", string.Empty));
                    SearchImpl(qps);
                }
                else if (args != null && args.ContainsKey("trade_no_list"))
                {
                    Dictionary<string, object> qps = new Dictionary<string, object>();
                    qps.Add("import_no_type", 3);
                    // The list is split on commas, so "A,B" becomes the two entries A and B. They
                    // are passed to SearchImpl together with import_no_type 3 as the extra filter
                    // list.
                    string tid_list = (string)args.GetValue("trade_no_list", string.Empty);
                    SearchImpl(qps, tid_list.Split(','));
                }
                else if (args != null && args.ContainsKey("type"))
                {
                    // The warehouse filter argument is read as a string. A null or empty value is
                    // replaced with every warehouse returned by setting.Warehouse.mine.
                    string warehouse_id = (string)args["warehouse_id"];
                    // The warehouse control is filled now and its auto_bind attribute is removed,
                    // both before the filter value is written to it further down.
                    this.Q("[qp=warehouse_id]").FillDelay();
                    this.Q("[qp=warehouse_id]").RemoveAttr("auto_bind");
                    if (warehouse_id == null || warehouse_id == string.Empty)
                    {
                        warehouse_id = string.Empty;

                        RowSet rows = DB.Rows("setting.Warehouse.mine");

                        // Builds a comma list of warehouse ids. For example, ids 3 and 7 give
                        // "3,7," and the trailing comma is then cut to give "3,7". The cut runs
                        // only when rows exist, so with no warehouses the filter stays an empty
                        // string.
                        for (int i = 0; i < rows.Count; i++)
                        {
                            warehouse_id += (rows[i]["warehouse_id"] + ",");
                        }

                        if (rows.Count != 0)
                        {
                            warehouse_id = warehouse_id.Substring(0, warehouse_id.Length - 1);
                        }
                    }
                    // The value is written with the same flag used elsewhere for filter controls,
                    // and OnClickSearch then reads it back through getTradeQueryParams.
                    this.Q("[qp=warehouse_id]").SetValue(warehouse_id, true);
                    OnClickSearch();
                }
                else
                {
                    //默认搜索所有数据,提升用户体验
                    OnClickSearch();
                }


                //显示无效商家编码数量
                RefreshInvalidGoodsNum();
                // 刷新是否有可转延时发货时间的订单数量
                RefreshDelayToTimeTaskNum();

                // Registers the data source of each bottom list. OnBindTabImpl uses the same
                // procedure names when it binds a tab for a specific trade, so the two places must
                // stay in agreement.
                this.BindAttach(new Dictionary<string, string>()
                {
                    { "#goods_list",  this.orderAdapterApi },
                    { "#note_list", "setting.CommonNote.queryByOrder" },

                    { "#virtual_trade_list", "setting.strategy.VirtualWarehouse.queryVirTradeByTradeId" }, // 虚拟订单
                    { "#virtual_stock_list", "setting.strategy.VirtualWarehouse.stockQueryByTradeId" }, // 虚拟仓库库存查询
                    { "#log_list", "sales.TradeQuery.getLog" },
                    { "#apitrade_list", "sales.RawTrade.getByTradeId" },
                    { "#discount_list", "sales.RawTrade.getDiscountByTradeId" },
                    { "#stock_list", this.stockListApi },
                    { "#reserve_list", "sales.TradeQuery.getAvailableReserve" },
                    { "#refund_list", "aftersales.refund.Refund.getByTradeId" },
                    { "#unmerge_list", "sales.TradeQuery.queryUnmerge" },
                    { "#remark_history", "sales.RawTrade.getRemarkHistoryByTradeId" },
                    { "#payment_list", "sales.Payment.getPaymentListByTradeId" },
                    { "#fx_provider_list", "sales.TradeQuery.queryProviderList" },
                    { "#fx_detail_list", "sales.RawTrade.getRawTradeOrderExtend" },
                });

                // The menu-bar notice appears on each open while the local flag is true. The flag
                // is cleared only when the notice window closes with OK.
                bool notice = LDB.Cfg.Get("trade_check_first_open_changed_menu_bar", true);
                if (notice && DoModal<MenubarUpdateNoticeWindow, string>(null, string.Empty) == IDOK)
                {
                    LDB.Cfg["trade_check_first_open_changed_menu_bar"] = false;
                };

            }, 100);
        }

        /// <summary>
        /// Ends the analysis and summary windows if they are still referenced, so they do not stay
        /// open after the review window unloads.
        /// </summary>
        protected override void OnUnload()
        {
            if (exportWin != null)
            {
                exportWin.EndDialog(IDOK);
            }
            if (gatherWin != null)
            {
                gatherWin.EndDialog(IDOK);
            }
        }

        #region 系统操作
        //等待通知发货
        [Htmlayout.Click("#wait_to_consign")]
        private void OnClickWaitToConsign()
        {
            // The import dialog accepts at most 100 rows of at most 39 characters each. Only when
            // it returns OK is the collected column data sent to waitToConsign.
            ExcelColumnImportParams codeImport = new ExcelColumnImportParams() { Title = "导入原始单号", ColumnName = "原始单号", MaxCharCount = 39, MaxRowCount = 100 };

            if (IDOK == DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, codeImport))
            {
                DB.Call("sales.TradeEdit.waitToConsign", codeImport.ColumnData);
            }
        }

        //申请采购
        [Htmlayout.Command("#sales_check_mnu_to_apply")]
        private void OnCommandToApply()
        {
            // The goods list's tab_key holds the trade id its rows were bound for. A value of 0
            // means no trade has been bound yet.
            int rec_id = Q("[name=goods_list]").AttrInt("tab_key");
            if (rec_id == 0)
            {
                Alert("请选择订单", false, "订单管理系统");
                return;
            }
            Element tr = Q(string.Format("#trade_list > tr[rec_id={0}]", rec_id));
            if (tr == null)
            {
                Alert("请先选择订单！", false, "订单管理系统");
                return;
            }

            // The warehouse is taken from the trade row's data, so the purchase request targets
            // the warehouse of the order being reviewed.
            int warehouseId = tr.GetData("warehouse_id", 0);
            // The selected goods row only acts as a gate here. The request itself is built from
            // every checked non-header row below.
            Element ele = Q("#goods_list").SelectedRow();
            if (ele == null)
            {
                Alert("请先添加货品！", false, "订单管理系统");
                return;
            }

            // The three lists stay index-aligned, with one entry per checked row: spec id,
            // quantity parsed to decimal, and remark.
            List<int> specIds = new List<int>();
            List<decimal> numArr = new List<decimal>();
            List<string> remarkArr = new List<string>();
            this.ForEach(element =>
            {
                specIds.Add(element.GetData("spec_id", 0));
                numArr.Add(element.GetData("num", string.Empty).ToDecimal());
                remarkArr.Add(element.GetData("remark", string.Empty));
            }, "#goods_list>tr:checked:not(.header)");
            // The current session user is the applicant. Whatever the dialog returns, nothing more
            // happens here.
            PurchaseApplyParams pap = new PurchaseApplyParams { SpecIds = specIds, Numbers = numArr, ApplicantId = Session.UID(), WarehouseId = warehouseId, Remarks = remarkArr };
            if (IDOK == DoModal<PurchaseApplyWindow, PurchaseApplyParams>(null, pap))
            {
                return;
            }
        }
        #endregion

        #region 智能审单操作
        #region 菜单帮助
        //帮帮我选择合并规则
        [Htmlayout.Click("#btn_quick_operate_merge_rule")]
        private void HelpQuickMerge()
        {
            // Every rule helper passes the same pair to its dialog: the current query parameters,
            // with the auto-fill start time applied, and the selected trade ids.
            var call = getTradeQueryParams();
            this.autoFillQueryStartTime(call);
            TradeQuickOpearteParams param = new TradeQuickOpearteParams();
            param.tradeIdList = Q("#trade_list").SelectedRowsId();
            param.queryParams = call;
            this.DoModal<TradeQuickMergeRuleWindow, TradeQuickOpearteParams>(null, param);
            // Re-reads the stored last operate type and repaints the assistant icon after the
            // dialog has closed.
            changeCheckAssistImage();
        }
        //帮帮我选择替换规则
        [Htmlayout.Click("#btn_quick_operate_replace_rule")]
        private void HelpQuickReplace()
        {
            // Follows the same flow as the merge helper, but opens the replace-rule dialog.
            var call = getTradeQueryParams();
            this.autoFillQueryStartTime(call);
            TradeQuickOpearteParams param = new TradeQuickOpearteParams();
            param.tradeIdList = Q("#trade_list").SelectedRowsId();
            param.queryParams = call;
            this.DoModal<TradeQuickReplaceRuleWindow, TradeQuickOpearteParams>(null, param);
            changeCheckAssistImage();
        }
        //帮帮我选择审核规则
        [Htmlayout.Click("#btn_quick_operate_check_rule")]
        private void OnClickCheckRule()
        {
            // Follows the same flow as the merge helper, but opens the check-rule dialog.
            var call = getTradeQueryParams();
            this.autoFillQueryStartTime(call);
            TradeQuickOpearteParams param = new TradeQuickOpearteParams();
            param.tradeIdList = Q("#trade_list").SelectedRowsId();
            param.queryParams = call;
            this.DoModal<TradeCheckQuickRuleWindow, TradeQuickOpearteParams>(null, param);
            changeCheckAssistImage();
        }
        //帮帮我选择拆分规则
        [Htmlayout.Click("#btn_quick_operate_split_rule")]
        private void OnClickSplitRule()
        {
            // Follows the same flow as the merge helper, but opens the split-rule dialog.
            var call = getTradeQueryParams();
            this.autoFillQueryStartTime(call);
            TradeQuickOpearteParams param = new TradeQuickOpearteParams();
            param.tradeIdList = Q("#trade_list").SelectedRowsId();
            param.queryParams = call;
            this.DoModal<TradeSplitQuickRuleWindow, TradeQuickOpearteParams>(null, param);
            changeCheckAssistImage();
        }

        /// <summary>
        /// One handler serves four buttons. The clicked element's operate_type attribute picks the
        /// operation, and a confirm prompt guards all four.
        /// </summary>
        [Htmlayout.Click("#btn_quick_operate_check,#btn_quick_operate_merge,#btn_quick_operate_split,#btn_quick_operate_replace")]
        private void OnQuickOperate(Element e)
        {
            if (!Confirm("即将进行快捷操作，是否继续?", "订单管理系统"))
            {
                return;
            }
            int operateType = e.AttrInt("operate_type");
            var call = getTradeQueryParams();
            this.autoFillQueryStartTime(call);
            // Creates the quick operation on the server from both the query parameters and the
            // selected ids. The result is not waited for here, so the message sends the user to
            // the history view.
            DB.Call("sales.TradeQuickOperate.createQuickOperate", operateType, call, Q("#trade_list").SelectedRowsId());

            // The type is stored locally so the last-assist button and its icon follow this choice
            // from now on.
            LDB.Cfg["last_check_assist_operator_type"] = operateType;
            changeCheckAssistImage();

            Alert("执行成功,稍后请在历史处理结果界面查看", false, "订单管理系统");
        }

        [Htmlayout.Click("#last_check_assist")]
        private void OnQuickOperat1e(Element e)
        {
            //合并规则
            int lastOperateType = LDB.Cfg.Get("last_check_assist_operator_type", (int)TradeQuickCheckType.CheckRule);
            switch (lastOperateType)
            {

                case (int)TradeQuickCheckType.CheckRule:
                    OnClickCheckRule();
                    break;
                case (int)TradeQuickCheckType.MergeRule:
                    HelpQuickMerge();
                    break;
                case (int)TradeQuickCheckType.SplitRule:
                    OnClickSplitRule();
                    break;
                case (int)TradeQuickCheckType.ReplaceRule:
                    HelpQuickReplace();
                    break;
            }
        }
        private void changeCheckAssistImage()
        {
            //图标显示逻辑
            int lastOperateType = LDB.Cfg.Get("last_check_assist_operator_type", (int)TradeQuickCheckType.CheckRule);
            // Starts from the check-rule icon. An unrecognised type returns before the style is
            // written, so the button keeps its current background.
            string strImageUrl = "url(/theme/icon/trade/intel_check_plus.png)";
            switch (lastOperateType)
            {

                case (int)TradeQuickCheckType.CheckRule:
                    strImageUrl = "url(/theme/icon/trade/intel_check_plus.png)";
                    break;
                case (int)TradeQuickCheckType.MergeRule:
                    strImageUrl = "url(/theme/icon/trade/intel_merge_plus.png)";
                    break;
                case (int)TradeQuickCheckType.SplitRule:
                    strImageUrl = "url(/theme/icon/trade/intel_split_plus.png)";
                    break;
                case (int)TradeQuickCheckType.ReplaceRule:
                    strImageUrl = "url(/theme/icon/trade/intel_replace.png)";
                    break;
                default:
                    return;
            }
            Q("#last_check_assist").SetStyleAttr("background-image", strImageUrl);
        }

        //快捷操作历史
        [Htmlayout.Click("#btn_quick_operate_result")]
        private void OnClickQucikResult()
        {
            this.DoModal<TradeQuickOperateResultWindow, object>(null, new object());
        }

        //快捷处理
        [Htmlayout.Click("#btn_quick_operate")]
        private void OnClickQuickOperate()
        {
            // Works like the rule helpers but opens the general quick-operate dialog. It does not
            // repaint the assistant icon afterwards.
            var call = getTradeQueryParams();
            this.autoFillQueryStartTime(call);
            TradeQuickOpearteParams param = new TradeQuickOpearteParams();
            param.tradeIdList = Q("#trade_list").SelectedRowsId();
            param.queryParams = call;
            this.DoModal<TradeQuickOperateWindow, TradeQuickOpearteParams>(null, param);
        }
        #endregion

        #region 客户端智能审单操作
        /// <summary>
        /// Writes each incoming parameter into its matching [qp=key] search control so the filter
        /// panel shows what is being searched. Keys with no control are skipped, and lack_stock is
        /// never written to the panel. The whole dictionary, lack_stock included, still drives the
        /// search.
        /// </summary>
        public override void webExcMethod(Dictionary<string, object> param)
        {
            if (param == null)
            {
                return;
            }
            foreach (var x in param)
            {
                string key = x.Key;
                Element e = Q(string.Format("[qp={0}]", key));
                if (e == null)
                {
                    continue;
                }
                if (key.Equals("lack_stock"))
                {
                    continue;
                }
                e.SetValue(x.Value, true);
            }
            SearchImpl(param);
        }
        #endregion
        #endregion

        #region 搜索
        //原始单搜索
        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> call = this.getTradeQueryParams();
            SearchImpl(call);
        }

        /// <summary>
        /// This is the shared search path. It applies the auto-fill start time to the parameters,
        /// rebinds the paged list, and refreshes the details for the new first checked row. It then
        /// drops the cached remarks, since they belong to rows that may no longer be listed.
        /// </summary>
        private void SearchImpl(Dictionary<string, object> call, string[] tidOrLogisticsList = null)
        {
            this.autoFillQueryStartTime(call);
            BindTradeQuery(call, tidOrLogisticsList);
            RefreshTradeInfo();
            csRemarks.Clear();
        }

        [Htmlayout.SelectChanged("[qp=trade_label]")]
        private void changeTradeLable(Element e)
        {
            // Mirrors whether the label filter's option with value -1 is checked into the
            // temp_trade_label field, as "1" when checked and "0" otherwise.
            var option_temp = Q("[qp='trade_label'] option[value='-1']");
            if (option_temp != null && option_temp.GetState(ElementState.STATE_CHECKED))
            {
                Q("#temp_trade_label").SetValue("1", true);
            }
            else
            {
                Q("#temp_trade_label").SetValue("0", true);
            }
        }

        #endregion

        #region 订单列表
        //代码填充对数据源进行的特殊处理(例如修改查询条件)也做用于订单列表窗口中
        //编辑新订单
        [Htmlayout.DblClickTR("#trade_list>tr")]
        [Htmlayout.Command("#mnu_modify")]
        [Htmlayout.Click("#btn_modify,#mnu_modify")]
        public void OnNewModifyTrade(Element e)
        {
            // Sets the gift rights type to 1 before the shared edit flow runs, so edits opened
            // from this window carry that value.
            this.giftRightType = 1;
            OnModifyTrade(e);
        }

        //快捷键处理
        [Htmlayout.KeyDown("#trade_list")]
        private bool KeyDownTradeList(Element e, KeyArguments evt)
        {
            // 客服备注 Alt+R
            if (evt.KeyCode == (uint)KeyCode.VK_R && evt.AltState == (uint)KeyboardStates.CONTROL_KEY_PRESSED)
            {
                // Reached only when the key is R and the modifier state equals the control-key
                // flag exactly. Returning true marks the key as handled, and any other key returns
                // false.
                this.ModifyCsRemark();
                return true;
            }
            return false;
        }

        //审核
        [Htmlayout.Click("#btn_check")]
        [Htmlayout.Command("#mnu_check")]
        private void OnCommandTradeCheck()
        {
            // Runs the review through the forced-retry batch helper. checkTradeList does each
            // pass, and GetForceCheckPwd is handed over as the source of the force password.
            this.BatchProcessWithForce<string>(
                (tradeIds, forcePwd) =>
                {
                    return this.checkTradeList(tradeIds, forcePwd);
                }, GetForceCheckPwd, string.Empty, "订单审核失败", true, (string)null, null, true);
        }

        //连续审核
        [Htmlayout.KeyDown("#trade_list")]
        private bool OnTradeCheckKey(Element e, KeyArguments evt)
        {
            // F5 re-queries the list, refreshes the details and drops the remark cache, the same
            // cleanup SearchImpl does.
            if (evt.KeyCode == (uint)KeyCode.VK_F5)
            {
                Q("#trade_list").DbRefresh();
                RefreshTradeInfo();
                csRemarks.Clear();
            }
            // Ctrl+D, tested as a bit in the modifier mask, reviews the selection and moves on.
            // The next row is captured before the review so it is known whatever the review does
            // to the list.
            if (evt.KeyCode == (uint)KeyCode.VK_D && (evt.AltState & (uint)KeyboardStates.CONTROL_KEY_PRESSED) != 0)
            {
                var ids = Q("#trade_list").SelectedRowsId();
                if (ids.Count == 0)
                {
                    Alert("请选择订单", false, "订单管理系统");
                    return false;
                }
                // The last id in the selection is the anchor. For example, with ids 11 and 15
                // selected, the row after 15 becomes the candidate.
                int tid = ids[ids.Count - 1];
                Element selRow = Q(string.Format("#trade_list > tr[rec_id={0}]", tid));
                Element nextRow = selRow.Next();

                OnCommandTradeCheck();
                // Only when no row remains selected after the review is the next row checked, made
                // current and scrolled into view. Its bottom tabs are then bound with its own
                // trade and warehouse ids.
                if (Q("#trade_list").SelectedRow() == null && nextRow != null)
                {
                    nextRow.SetState(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, 0);
                    nextRow.ScrollToView();
                    int tradeId = nextRow.RecId().ToInteger();
                    int warehouseId = nextRow.GetData("warehouse_id", 0).ToInteger();
                    this.BindTab("#bottom_tabs", OnBindTabImpl, tradeId, warehouseId);
                }
                return true;
            }
            return false;
        }
        //强制审核
        [Htmlayout.MouseClick("#btn_force_check")]
        [Htmlayout.Command("#mnu_forcecheck")]
        private void OnCommandTradeForceCheck()
        {
            // The password is asked for first, and cancelling skips the batch entirely. The
            // entered password goes to every check in the batch, through plain BatchProcess
            // instead of the forced-retry helper.
            TextInput ti = new TextInput() { Title = "请输入强制审核的密码:", Password = true };

            if (IDOK != DoModal<TextInputWindow, InputField[]>(null, new InputField[] { ti }))
            {
                return;
            }

            string forceCheckPwd = ti.Value;

            this.BatchProcess(
                (tradeIds) =>
                {
                    return this.checkTradeList(tradeIds, forceCheckPwd);
                }, string.Empty, "订单审核失败", true, true, true);
        }

        //快速审核按钮
        [Htmlayout.Click("#btn_quick_check")]
        [Htmlayout.MouseClick("#btn_all_quick_check")]
        [Htmlayout.Command("#mnu_quickcheck")]
        private void OnCommandQuickCheck(Element e)
        {
            // The all-button switches to condition mode. No ids are sent, and the server picks
            // trades by the saved quick-check conditions, so the empty-selection alert applies
            // only to the row-based button.
            bool isAllCheck = e.Attr("id") == "btn_all_quick_check";
            List<int> tradeIds;
            if (!isAllCheck)
            {
                tradeIds = this.Q("#trade_list").SelectedRowsId();
                if (tradeIds.Count == 0)
                {
                    Alert("请选择订单", false, "订单管理系统");
                    return;
                }
            }
            else
            {
                tradeIds = new List<int>();
            }

            // The config dialog saves the quick-check conditions locally. They are read back from
            // local config only after it returns OK.
            if (IDOK == DoModal<TradeFastCheckConfigWindow, bool>(null, false))
            {

                Dictionary<string, object> param = new Dictionary<string, object>();
                // Each entry reads a locally saved condition. A condition never saved falls back
                // to 0, an empty string or false as written.
                param["nobuyermessage"] = LDB.Cfg.Get("autocheck_nobuyermessage", 0);               //无买家留言
                param["nocsremark"] = LDB.Cfg.Get("autocheck_nocsremark", 0);                       //无客服备注
                param["nodiscount"] = LDB.Cfg.Get("autocheck_nodiscount", 0);                       //无优惠满足审核
                param["noinvoice"] = LDB.Cfg.Get("autocheck_noinvoice", 0);                         //无发票满足审核
                param["nogift"] = LDB.Cfg.Get("autocheck_nogift", 0);                               //无赠品满足审核
                param["stockenough"] = LDB.Cfg.Get("autocheck_stockenough", 0);                     //库存充足才审核
                param["flagred"] = LDB.Cfg.Get("autocheck_flagred", 0);                             //红旗
                param["flagyellow"] = LDB.Cfg.Get("autocheck_flagyellow", 0);                       //黄旗
                param["flaggreen"] = LDB.Cfg.Get("autocheck_flaggreen", 0);                         //绿旗
                param["flagblue"] = LDB.Cfg.Get("autocheck_flagblue", 0);                           //蓝旗  
                param["flagpurple"] = LDB.Cfg.Get("autocheck_flagpurple", 0);                       //紫旗
                param["noflag"] = LDB.Cfg.Get("autocheck_noremarkflag", 0);                         //无客服备注旗帜
                param["noaddr"] = LDB.Cfg.Get("autocheck_noaddr", 0);                               //无收货地址
                param["nounmerged"] = LDB.Cfg.Get("autocheck_nounmerged", 0);                       //独立订单不满足审核
                param["start"] = LDB.Cfg.Get("autocheck_start", string.Empty);                      //开始时间
                param["end"] = LDB.Cfg.Get("autocheck_end", string.Empty);                          //结束时间
                param["btradeflag"] = LDB.Cfg.Get("autocheck_btradeflag", false);                   //系统旗帜
                param["tradeflags"] = LDB.Cfg.Get("autocheck_tradeflags", string.Empty);            //系统旗帜选中值

                IList errorList = null;
                // Progress is sized by the selected count, which is 0 in condition mode. The
                // protect timeout comes from message_pump_delay_exec_time, or 300000 when unset.
                // unLoading sits in finally, so the bar is cleared even if the call throws.
                this.onLoading(tradeIds.Count);
                using (DB.Protect(true, DB.Cfg.Get("message_pump_delay_exec_time", 300000)))
                {
                    try
                    {
                        if (isAllCheck)
                        {
                            errorList = DB.Call("sales.TradeCheck.quickCheck", ERPDefine.QUICK_CHECK_BY_CONDITION, null, param) as IList;
                        }
                        else
                        {
                            errorList = DB.Call("sales.TradeCheck.quickCheck", ERPDefine.QUICK_CHECK_BY_CHK_ROW, tradeIds, param) as IList;
                        }
                        this.DeleteTradeAndShowError(tradeIds, errorList, "订单快速审核失败原因");
                    }
                    finally
                    {
                        this.unLoading();
                    }
                }
            }
        }


        [Htmlayout.Click("#btn_auto_wms_check")]
        [Htmlayout.MouseClick("#btn_auto_wms_check")]
        [Htmlayout.Command("#mnu_auto_wms_check")]
        private void OnCommandAutoWmsCheck(Element e)
        {
            // Follows the same forced-retry flow as a normal review, but confirms first and calls
            // the autoWmsCheck procedure.
            this.BatchProcessWithForce<string>(
                (tradeIds, forcePwd) =>
                {
                    return this.checkAutoWmsTradeList(tradeIds, forcePwd);
                }, GetForceCheckPwd, "确定审核所选订单吗？", "自流转订单审核失败原因", true, (string)null, null, true);
        }
        #endregion

        #region 客服备注解析至子订单备注
        //客服备注解析至子订单备注
        [Htmlayout.Click("#btn_split_remark_to_suborder")]
        [Htmlayout.Command("#mun_split_remark_to_suborder")]
        private void OnCommandSplitCsRemarkToSuborder()
        {
            List<int> ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单", false, "订单管理系统");
                return;
            }

            if (!Confirm("确定解析所选订单的客服备注至子单备注吗？", "订单管理系统")) 
            {
                return;
            }

            // The procedure returns one row per failed trade. A null or empty result means every
            // selected trade was parsed.
            RowSet errors = DB.Rows("sales.TradeCheck.splitRemarkToSuborder", ids);
            //解析失败的订单id
            if (errors != null && errors.Count > 0)
            {
                // Failures are removed from ids, so ids becomes the set of successful trades. For
                // example, ids 1, 2 and 3 with a failure on 2 leave 1 and 3 for the review button.
                errors.ForEach(o => ids.Remove(o["order_id"].ToInteger()));
                TupleList Buttons = new TupleList();
                Buttons.Add("btn_trade_check", "审核执行成功的订单", "sales_check_check");
                // The error window's button callback captures ids, so a review started from it
                // covers only the trades that parsed.
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "执行结果",
                    Key = "order_id",
                    Head = new TupleList() 
                    {
                        {"order_no", "订单编号"},
                        {"error", "失败原因"} 
                    },
                    Buttons = Buttons,
                    Click = new Action<Window, string>((self, btn) => this.SplitCsRemarkHandle(self, btn, ids)),
                    DblClick = OnDblClickErrorList,
                    Rows = errors
                });
            }
            else
            {
                // With no failures, the user may review every parsed trade at once. Declining
                // returns before the goods list is reloaded.
                if (!Confirm("成功解析" + ids.Count + "条订单，是否立即审核?", "订单管理系统"))
                {
                    return;
                }
                // The lambda ignores the helper's tradeIds argument and always reviews the
                // captured ids.
                this.BatchProcessWithForce<string>(
                (tradeIds, forcePwd) =>
                {
                    return this.checkTradeList(ids, forcePwd);
                }, GetForceCheckPwd, string.Empty, "订单审核失败", true, (string)null, null, true);
            }
            //客服备注解析至子订单备注成功后刷新商品列表
            Q("#goods_list").DbRefresh();
        }


        /// <summary>
        /// Callback from the parse error window. Any button other than btn_trade_check is ignored,
        /// and an empty success list only shows an alert.
        /// </summary>
        private void SplitCsRemarkHandle(Window self, string btnId, List<int> ids)
        {
            if (btnId.Equals("btn_trade_check"))
            {
                if (ids.Count == 0)
                {
                    Alert("无可审核订单", false, "订单管理系统");
                    return;
                }

                this.BatchProcessWithForce<string>(
                (tradeIds, forcePwd) =>
                {
                    return this.checkTradeList(ids, forcePwd);
                }, GetForceCheckPwd, string.Empty, "订单审核失败", true, (string)null, null, true);
            }
        }
        #endregion
        #region 爆款货品分析
        [Htmlayout.Click("#btn_identical_goods_analyse")]
        private void OnClickAnalyse()
        {
            if (!Confirm("爆款货品分析效率较低,尽量避免高峰期使用,确定继续分析?", "订单管理系统"))
            {
                return;
            }
            // The warehouse filter must hold exactly one id. No id or several ids give an alert
            // instead.
            int[] warehouseIds = (int[])this.Q("[qp=warehouse_id]").Value;
            if (warehouseIds == null || warehouseIds.Length != 1)
            {
                this.Alert("请选择一个仓库", false, "订单管理系统");
                return;
            }
            // ShowSelectedTrades is handed over as a callback so the analysis window can filter
            // this list. The window is kept in exportWin so OnUnload can end it.
            SelectTrades showTrades = new SelectTrades(this.ShowSelectedTrades);
            exportWin = TradeIdenticalGoodsAnalyseWindow.Show(this, warehouseIds[0], showTrades);
        }
        #endregion

        #region 智能审单相关操作
        //智能审单主界面
        [Htmlayout.Click("#btn_intel_process")]
        private void OnClickIntelProcess()
        {
            if (IDOK != DoModal<TradeIntelProcessWindow, string>(null, string.Empty))
            {
                return;
            }
        }

        //打开智能审单处理结果主界面
        [Htmlayout.MouseClick("#btn_intel_result")]
        private void OnClickIntelProcessResult()
        {
            TradeIntelProcessResultParams param = new TradeIntelProcessResultParams();
            if (IDOK != DoModal<TradeIntelProcessResultWindow, TradeIntelProcessResultParams>(null, param))
            {
                return;
            }
        }

        //智能审单历史
        [Htmlayout.MouseClick("#btn_batch_operate_process")]
        private void OnClickBatchOperate_process()
        {
            TradeIntelProcessResultParams param = new TradeIntelProcessResultParams();
            if (IDOK != DoModal<TradeIntelProcessResultWindow, TradeIntelProcessResultParams>(null, param))
            {
                return;
            }
        }


        //智能审单 同步异步操作 历史
        [Htmlayout.Click("#btn_async_batch_operate_record")]
        private void OnClickSysAsyncOperateProcess()
        {
            if (IDOK != DoModal<SysAsyncProcessResultWindow, string>(null, string.Empty))
            {
                return;
            }
        }
        #endregion 智能审单相关操作

        #region 批量操作相关
        //通过查询条件强制审核
        [Htmlayout.Click("#btn_query_force_check")]
        private void OnCheckByQuery()
        {
            if (!Confirm("确定根据筛选条件进行批量审核?", "订单管理系统"))
            {
                return;
            }

            var call = getTradeQueryParams();
            int count = 0;
            // The progress bar gets a fixed size of 600, and the call gets a 600000 ms protect
            // window. The server reviews every trade matching the query in the handled status and
            // returns a count, and the list is then refreshed.
            this.onLoading(600);               //状态栏进度条
            using (DB.Protect(true, 600000))
            {
                try
                {
                    count = (int)DB.Call("sales.TradeCheck.queryToCheck", this.tradeStatusToHandle, call, null);
                    this.Alert("成功审核" + count + "个单据", false, "订单管理系统");
                    this.Q("#trade_list").Xcall("refresh");
                }
                finally
                {
                    this.unLoading();
                }
            }
        }

        [Htmlayout.MouseClick("#btn_batch_operate_change_warehouse,#btn_batch_operate_change_logistics,#btn_batch_operate_remove_gift,#btn_batch_operate_refresh_warehouse,#btn_batch_operate_refresh_logistics,#btn_batch_operate_recompute_gift_process,#btn_batch_operate_change_flag,#btn_batch_operate_weight_split,#btn_batch_operate_volume_split,#btn_batch_operate_remove_gift_by_raw_trade,#btn_batch_operate_change_print,#btn_batch_clear_bad")]
        private void OnClickBatchOperateProcess(Element e)
        {
            // Maps the clicked button to an intel process type. An id not listed here gives an
            // alert and stops.
            string id = e.Attr("id");

            int operateType = 0;
            switch (id)
            {
                case "btn_batch_operate_change_warehouse": //批量修改仓库
                    operateType = (int)IntelProcessType.ChangeWarehouse;
                    break;
                case "btn_batch_operate_change_logistics":  //批量修改物流方式
                    operateType = (int)IntelProcessType.ChangeLogisticsType;
                    break;
                case "btn_batch_operate_remove_gift":       //批量清除赠品
                    operateType = (int)IntelProcessType.RemoveGift;
                    break;
                case "btn_batch_operate_refresh_warehouse":  //批量刷新仓库
                    operateType = (int)IntelProcessType.RefreshWarehouse;
                    break;
                case "btn_batch_operate_refresh_logistics": //批量刷新物流方式
                    operateType = (int)IntelProcessType.RefreshLogistics;
                    break;
                case "btn_batch_operate_recompute_gift_process":     //批量重新重新匹配赠品
                    operateType = (int)IntelProcessType.RemoveAndMatchGift;
                    break;
                case "btn_batch_operate_change_flag":     //批量修改旗帜
                    operateType = (int)IntelProcessType.ChangeFlag;
                    break;
                case "btn_batch_operate_weight_split":            //批量按重量拆分订单
                    operateType = (int)IntelProcessType.WeightSplit;
                    break;
                case "btn_batch_operate_remove_gift_by_raw_trade":   //清除赠品(参考原始订单)
                    operateType = (int)IntelProcessType.RemoveGiftByRawTrade;
                    break;
                case "btn_batch_operate_volume_split":              //批量按体积拆分订单
                    operateType = (int)IntelProcessType.VolumSplit;
                    break;
                case "btn_batch_operate_change_print":              //批量修改打印模版
                    operateType = (int)IntelProcessType.ChangePrint;
                    break;
                case "btn_batch_clear_bad":
                    operateType = (int)IntelProcessType.ClearBad;
                    break;

                default:
                    Alert("操作类型有误", false, "订单管理系统");
                    return;
            }
            var call = getTradeQueryParams();

            //弹框确认满足条件的订单数量
            IDictionary records = DB.Call("sales.TradeCheck.getTradeCount", call, operateType) as IDictionary;
            // getTradeCount returns a count and an isAsync flag for this operation type. A count
            // of 0 stops before any dialog opens, and the flag is passed on to the batch dialog.
            int tradeCoutn = records["count"].ToInteger();
            bool isAsync = records["isAsync"].ToBool();
            if (tradeCoutn == 0)
            {
                Alert("当前查询条件无可操作订单", false, "订单管理系统");
                return;
            }

            TradeBatchOperateMainParams param = new TradeBatchOperateMainParams();
            param.Type = id;
            param.TradeCount = tradeCoutn;
            param.QueryParams = call;
            param.IsAsync = isAsync;
            if (IDOK != DoModal<TradeBatchOperateMainWindow, TradeBatchOperateMainParams>(null, param))
            {
                return;
            }
        }

        //批量操作添加指定赠品 或 批量操作添加指定组合装  此方法覆盖了基类中的方法
        [Htmlayout.MouseClick("#btn_batch_operate_add_spec_gift,#btn_batch_operate_add_suite_gift")]
        private new void OnClickBatchOperateAddGiftProcess(Element e)
        {
            // This handler hides the base handler of the same name. Both buttons count trades with
            // the add-goods process type before the picker opens.
            string id = e.Attr("id");
            var call = getTradeQueryParams();
            //弹框确认满足条件的订单数量
            IDictionary records = DB.Call("sales.TradeCheck.getTradeCount", call, (int)IntelProcessType.AddGoods) as IDictionary;
            int tradeCount = records["count"].ToInteger();
            bool isAsync = records["isAsync"].ToBool();
            if (tradeCount == 0)
            {
                Alert("当前查询条件无可操作订单", false, "订单管理系统");
                return;
            }

            if (id == "btn_batch_operate_add_spec_gift")
            {
                // A returned spec id of 0 ends the flow without opening the add dialog.
                OmsGoodsSpecSelectParams param = new OmsGoodsSpecSelectParams() { WarehouseId = 0, isBatchOperate = true, CountNum = tradeCount }; //不指定仓库
                if (IDOK != DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param))
                {
                    return;
                }
                int badgeId = param.SpecInfo.SpecId;
                if (badgeId == 0)
                {
                    return;
                }
                TradeAddOrDelGoodsParams addGiftParams = new TradeAddOrDelGoodsParams()
                {
                    targetId = badgeId,
                    isGift = true,
                    isSuite = false,
                    queryParams = call,
                    isBatchOperate = true,
                    countNum = tradeCount,
                    isAsync = isAsync
                };

                if (IDOK != DoModal<TradeAddOrDelGoodsWindow, TradeAddOrDelGoodsParams>(null, addGiftParams))
                {
                    return;
                }
            }
            else
            {
                // The suite path mirrors the spec path, with isSuite set and the suite id as the
                // target. A suite id of 0 also ends the flow.
                GoodsSuiteSelectParams param = new GoodsSuiteSelectParams() { isBatchOperate = true, CountNum = tradeCount };
                if (IDOK != DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param))
                {
                    return;
                }
                int suiteId = param.SuiteInfo.SuiteId;
                if (suiteId == 0)
                {
                    return;
                }
                TradeAddOrDelGoodsParams addGiftParams = new TradeAddOrDelGoodsParams()
                {
                    targetId = suiteId,
                    isGift = true,
                    isSuite = true,
                    isBatchOperate = true,
                    queryParams = call,
                    countNum = tradeCount,
                    isAsync = isAsync
                };
                if (IDOK != DoModal<TradeAddOrDelGoodsWindow, TradeAddOrDelGoodsParams>(null, addGiftParams))
                {
                    return;
                }
            }
        }

        //批量换货
        [Htmlayout.MouseClick("#btn_batch_operate_replace_goods")]
        private void OnClickBatchOperateReplaceGoods(Element e)
        {

            var call = getTradeQueryParams();
            //弹框确认满足条件的订单数量
            IDictionary records = DB.Call("sales.TradeCheck.getTradeCount", call, (int)IntelProcessType.ReplaceGoods) as IDictionary;
            int tradeCount = records["count"].ToInteger();
            bool isAsync = records["isAsync"].ToBool();
            if (tradeCount == 0)
            {
                Alert("当前查询条件无可操作订单", false, "订单管理系统");
                return;
            }
            // The replacement runs over the whole query. Failures come back on param.ErrorList and
            // are shown only when the dialog returns OK.
            TradeReplaceGoodsParams param = new TradeReplaceGoodsParams()
            {
                WarehouseId = 0,
                isBatchOperate = true,
                isAsync = isAsync,
                Count = tradeCount,
                queryParams = call
            };

            if (IDOK == DoModal<TradeBatchReplaceGoodsWindow, TradeReplaceGoodsParams>(null, param))
            {
                IList errorList = param.ErrorList;
                if (errorList != null && errorList.Count > 0)
                {
                    this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "批量换货失败原因",
                        Key = "order_id",
                        Head = new TupleList() 
                        {
                            {"order_no", "订单编号"},
                            {"error", "失败原因"} 
                        },
                        DblClick = OnDblClickErrorList,
                        Rows = errorList
                    });
                }
            }
        }

        //批量修改客服备注
        [Htmlayout.MouseClick("#btn_batch_operate_change_cs_remark")]
        private void OnClickBatchOperateChangeCsRemark(Element e)
        {
            //弹框确认满足条件的订单数量
            var call = getTradeQueryParams();
            IDictionary records = DB.Call("sales.TradeCheck.getTradeCount", call, (int)IntelProcessType.ChangeCsRemark) as IDictionary;
            int tradeCount = records["count"].ToInteger();
            bool isAsync = records["isAsync"].ToBool();
            if (tradeCount == 0)
            {
                Alert("当前查询条件无可操作订单", false, "订单管理系统");
                return;
            }
            // The remark dialog receives the query, the count and the async flag instead of trade
            // ids.
            TradeRemarkParams param = new TradeRemarkParams()
            {
                isSuperAdd = true,
                isBatchOperate = true,
                isAsync = isAsync,
                CountNum = tradeCount,
                QueryParams = call
            };

            if (IDOK == DoModal<TradeCsRemarkWindow, TradeRemarkParams>(null, param))
            {
                return;
            }
        }

        //批量打印备注
        [Htmlayout.MouseClick("#btn_batch_operate_change_print_remark")]
        private void OnClickBatchOperateChangePrintRemark(Element e)
        {
            //弹框确认满足条件的订单数量
            var call = getTradeQueryParams();
            // Counts trades with the ChangeCsRemark process type, the same one the
            // customer-service remark batch uses, before the print-remark dialog opens.
            IDictionary records = DB.Call("sales.TradeCheck.getTradeCount", call, (int)IntelProcessType.ChangeCsRemark) as IDictionary;
            int tradeCount = records["count"].ToInteger();
            bool isAsync = records["isAsync"].ToBool();
            if (tradeCount == 0)
            {
                Alert("当前查询条件无可操作订单", false, "订单管理系统");
                return;
            }
            TradeRemarkParams param = new TradeRemarkParams()
            {
                isSuperAdd = true,
                isBatchOperate = true,
                isAsync = isAsync,
                CountNum = tradeCount,
                QueryParams = call
            };

            if (IDOK == DoModal<TradePrintRemarkWindow, TradeRemarkParams>(null, param))
            {
                return;
            }
        }
        #endregion 批量操作相关
        //订单转预订单
        [Htmlayout.Command("#mnu_to_preorder")]
        private void OnTradeToPreorder()
        {
            var tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单", false, "订单管理系统");
                return;
            }
            if (!Confirm("确定所选订单转预订单吗？", "订单管理系统"))
            {
                return;
            }
            // The ids and the server's failure list both go to DeleteTradeAndShowError under the
            // preorder title.
            IList errorList = DB.Call("sales.TradeCheck.toPreorder", tradeIds) as IList;
            this.DeleteTradeAndShowError(tradeIds, errorList, "订单转预订单失败原因");
        }

        //虚拟订单刷新
        [Htmlayout.Command("#mnu_refresh_virtual_order")]
        [Htmlayout.Click("#mnu_refresh_virtual_order")]
        private void OnRefreshVirtualOrder()
        {
            var tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单", false, "订单管理系统");
                return;
            }


            // The refresh call gets a 180000 ms protect window. Nothing is shown or refreshed
            // afterwards.
            using (DB.Protect(true, 180000))
            {
                DB.Call("setting.strategy.VirtualWarehouse.refreshVirtualOrder", tradeIds);
            }

        }


        //订单转预订单(指定时间)
        [Htmlayout.Command("#mnu_to_preorder_to_check_by_time")]
        private void OnTradeToPreorderToCheckByTime()
        {
            var tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单", false, "订单管理系统");
                return;
            }
            DateTimeInput dti = new DateTimeInput() { Title = "请输入定时激活时间:" };
            if (IDOK != DoModal<TextInputWindow, InputField[]>(null, new InputField[] { dti }))
            {
                return;
            }
            // The entered activation time is passed to toPreorder as an extra argument. Otherwise
            // this matches the plain conversion.
            IList errorList = DB.Call("sales.TradeCheck.toPreorder", tradeIds, dti.Value) as IList;
            this.DeleteTradeAndShowError(tradeIds, errorList, "订单转预订单失败原因");
        }

        #region 货品汇总
        //货品汇总
        [Htmlayout.Click("#btn_goods_sum")]
        private void OnTradeGoodsSum()
        {
            //以这种方式打开的窗口不要保存窗体句柄
            if (DoModal("TradeGatherWindow") == IDOK)
            {
                // The list is re-queried only when the summary window closes with OK.
                Q("#trade_list").DbRefresh();
            }
        }
        #endregion

        #region 拆分缺货订单并审核
        [Htmlayout.Command("#mnu_stock_split_add_check")]
        private void OnCommandStockSplitAddCheck(Element e)
        {
            // splitNeedExtract(3) returns -1 to cancel and 1 to extract. Any other value means no
            // extraction, so 0, for example, gives extradeValue false.
            int result = this.splitNeedExtract(3);
            if (result == -1) return;
            bool extradeValue = (result == 1) ? true : false;

            // The ids are captured before the split so that the same trades are reviewed once
            // splitting is done.
            var ids = Q("#trade_list").SelectedRowsId();
            this.BatchProcess(
                (tradeIds) =>
                {
                    return this.SplitStockLack(tradeIds, false, extradeValue);
                }, string.Empty, "拆分库存不足货品的失败原因", false, false, true, false);
            OnTradeCheck(ids);
        }

        private void OnTradeCheck(List<int> tradeIds)
        {
            // Reviews without a force password. Any failures go to the default error handler,
            // which can retry them with a password from GetForceCheckPwd.
            IList errorList = this.checkTradeList(tradeIds, string.Empty);
            Action<IList, List<int>> processErrorList = (errors, ids) =>
            {
                this.DefaultBatchErrorHander<string>(errorList, "订单审核失败", null, null, ids,
                    (trades, forcePwd) =>
                    {
                        return this.checkTradeList(trades, forcePwd);
                    }, GetForceCheckPwd, true, false);
            };

            if (errorList != null && errorList.Count > 0)
            {
                processErrorList(errorList, tradeIds);
            }
        }
        #endregion

        #region 配货相关
        //自动占用库存
        [Htmlayout.MouseClick("#btn_auto_allocate")]
        private void OnAutoAllocate()
        {
            if (!Confirm("确定忽略计划发货时间,自动占用库存?", "订单管理系统"))
            {
                return;
            }
            // Passing true ignores the planned ship time. OnAllocateQueuing sends false, which
            // keeps to it.
            DB.Call("sales.TradePreorder.allocateQueuingStock", true);
            Alert("自动分配库存任务已提交,请稍后查看", false, "订单管理系统");
        }

        //按发货时间顺序占用库存
        [Htmlayout.Click("#btn_queue_allocate")]
        private void OnAllocateQueuing()
        {
            if (!Confirm("确定按计划发货时间顺序占用库存(未到计划发货时间的不会占用)?", "订单管理系统"))
            {
                return;
            }
            DB.Call("sales.TradePreorder.allocateQueuingStock", false);
            Alert("自动分配库存任务已提交,请稍后查看", false, "订单管理系统");
        }
        //按货品及地址重选仓库
        [Htmlayout.Click("#sales_loop_choose_warehouse")]
        private void OnLoopChooseWarehouse()
        {
            if (!Confirm("确定按货品及地址重选仓库?", "订单管理系统"))
            {
                return;
            }
            DB.Call("sales.TradeCheck.loopChooseWarehouse");
            Alert("按货品及地址重选仓库任务已提交", false, "订单管理系统");
        }
        #endregion
        #region 操作菜单相关
        //订单菜单事件
        //需求 #1155 【审核页面的界面设置调整】中列表菜单的改变
        //仓库物流菜单动态绑定
        [Htmlayout.UpdatePopupUI("#mnu_chg_warehouse_logistics")]
        private void OnInitLogisticsMnu()
        {
            TradeUtils.AppendWarehouseBindLogisticsList(Q("#trade_list"), Q("#mnu_warehouse_logistics_list"));
        }
        //#2097【通用】旗帜样式拓展及替换
        //绑定菜单
        [Htmlayout.UpdatePopupUI("#trade_menu")]
        private void OnInitPopupMenu(Element e)
        {
            // Modify and split need exactly one checked row, and merge needs at least two.
            int count = Q("#trade_list").SelectMultipleCheck();
            e.ForEach(el =>
            {
                el.ChangeState(!(count == 1), ElementState.STATE_DISABLED);
            }, "#mnu_modify,#mnu_split");

            e.Q("#mnu_merge").ChangeState((count < 2), ElementState.STATE_DISABLED);

            //非同一店铺的订单是否可以修改仓库
            int tempShopId = -1;
            // Walks the checked visible rows. The first shop id seeds tempShopId, and any
            // different shop marks the selection as mixed and stops the walk. For example, shops
            // 5, 5 and 8 are flagged at the third row, and the warehouse submenu is then disabled.
            bool changeWarehouse = false;
            if (count > 1)
            {
                List<Element> trs = Q("#trade_list").FindAll(":root > tr:checked:not([hidden])");
                foreach (var tr in trs)
                {
                    int shopid = tr.GetData("shop_id", 0);
                    if (tempShopId == -1)
                    {
                        tempShopId = shopid;
                    }
                    else if (tempShopId != shopid)
                    {
                        changeWarehouse = true;
                        break;
                    }
                }
            }

            e.Q("#shop_to_warehouse").ChangeState(changeWarehouse, ElementState.STATE_DISABLED);
            if (changeWarehouse)
            {
                return;
            }
            // For a single shop, the submenu is rebuilt from that shop's warehouses using the
            // first checked row. A shop id of 0 or a failed lookup leaves the submenu empty.
            Q("#shop_to_warehouse_list").Clear();
            Element tr1 = Q("#trade_list > tr:checked");
            if (tr1 == null)
            {
                return;
            }
            int shopId = tr1.GetData("shop_id", 0);
            if (shopId == 0)
            {
                return;
            }
            // Warehouse rows are fetched once per shop and kept. Nothing in this class removes
            // entries, so they stay as first read while the window is open.
            RowSet ws = shopToWarehouses.ContainsKey(shopId) ? shopToWarehouses[shopId] : null;
            if (ws == null)
            {
                ws = DB.Rows("setting.strategy.ShopWarehouse.get", shopId);
                if (ws == null)
                {
                    return;
                }
                shopToWarehouses.Add(shopId, ws);
            }
            foreach (Row wr in ws)
            {
                // Each menu item carries the warehouse id as its value and the name as data, which
                // the selection handler can read back.
                Q("#shop_to_warehouse_list").Append(new Element("li", wr["name"]).SetAttr("value", wr["warehouse_id"]).SetData("name", wr["name"]));
            }
        }
        #endregion
        #region 拆分页相关操作
        //绑定菜单
        [Htmlayout.UpdatePopupUI("#unmerge_menu")]
        private void OnInitPopupUnmergeMenu(Element e)
        {
            int count = Q("#unmerge_list").SelectMultipleCheck();

            e.Q("#mnu_merge_select").ChangeState((count < 2), ElementState.STATE_DISABLED);
        }
        #endregion

        #region 刷新状态功能
        protected override void RefreshSelectedTrades(string tradeList, List<int> tradeIds)
        {
            // Up to DEFAULT_REFRESH_TRADE_MAX_COUNT ids are rebound row by row. Above that, the
            // list is rebound through batchQuery with all the ids at once. If the list has no rows
            // at all, nothing is refreshed, not even the details.
            if (tradeIds.Count <= DEFAULT_REFRESH_TRADE_MAX_COUNT)
            {
                this.RebindSelected(tradeList, "sales.TradeQuery.batchQuery", "trade_id", tradeIds, "sales.TradeCheck.query");
            }
            else
            {
                Element el = Q(tradeList);
                List<int> allRowIds = el.AllRowsId();
                if (allRowIds.Count == 0)
                {
                    return;
                }
                el.DbBindIds("sales.TradeCheck.batchQuery", tradeIds);
            }
            this.RefreshTradeInfo();
        }

        protected override void RefreshTrade(int tradeId)
        {
            Row row = DB.Row("sales.TradeQuery.get", tradeId);
            // The raw remark is cached before CRLF pairs are replaced by spaces for the one-line
            // list cell. For example, "a\r\nb" shows as "a b" in the row but in full in the remark
            // box.
            csRemarks[tradeId] = row["cs_remark"].ToString();
            row["cs_remark"] = row["cs_remark"].ToString().Replace("\r\n", " ");
            Element trEle = Q(string.Format("#trade_list > tr[rec_id={0}]", tradeId));
            // A trade that is no longer awaiting review has its row hidden rather than removed.
            // Otherwise the row is rebound with the fresh data.
            if ((int)row["trade_status"] != SalesTradeStatus.STATUS_WAIT_CHECK)
            {
                trEle.SetAttr("hidden", string.Empty);
            }
            else
            {
                trEle.Bind(row, "trade_id", "sales.TradeCheck.query");
            }
            this.RefreshTradeInfo(trEle);
        }

        //根据选中行刷新底部显示信息
        protected override Element RefreshTradeInfo(Element tr = null)
        {
            if (tr == null)
            {
                tr = Q("#trade_list > tr:checked:not([hidden])");
            }
            if (tr == null)
            {
                // With no visible checked row, widget fields reset to 0, edit fields and the side
                // fields are cleared, and the method returns null.
                Element midEle = Q("#mid_bar");
                midEle.ForEach(e => { e.SetValue(0, true); }, ":root>div>widget[field]");
                midEle.ForEach(e => { e.SetValue(string.Empty, true); }, ":root>div>edit[field]");

                Q("#note_count").SetValue(string.Empty, true);
                Q("#virtual_count").SetValue(string.Empty, true);
                Q("#buyer_message").SetValue(string.Empty, true);
                Q("#cs_remark").SetValue(string.Empty, true);
                Q("#print_remark").SetValue(string.Empty, true);
                Q("#invoice_content").SetValue(string.Empty, true);
                Q("#trade_flag").SetValue(0, true);
                return null;
            }

            //更新tradeId和versionId
            this.tradeId = tr.RecId();
            this.versionId = tr.GetData("version_id", 0);

            // Collects the row's field inputs, leaving out fields marked not_update or not_insert.
            Dictionary<string, object> info = tr.Inputs("[field]:not([not_update]):not([not_insert])");
            this.LoadMidInfo(info);

            Q("#buyer_message").SetValue(info["buyer_message"], true);
            // A cached raw remark wins over the flattened list cell, so line breaks survive in the
            // remark box.
            if (csRemarks.ContainsKey(tradeId))
            {
                Q("#cs_remark").SetValue(csRemarks[tradeId], true);
            }
            else
            {
                Q("#cs_remark").SetValue(info["cs_remark"], true);
            }
            Q("#print_remark").SetValue(info["print_remark"], true);
            Q("#invoice_content").SetValue(info["invoice_content"], true);
            Q("#trade_logistics").SetValue(tr.GetData("logistics_id", 0), true);
            Q("#trade_salesman").SetValue(tr.GetData("salesman_id", 0), true);

            // Counts are shown only when positive: 4 shows "4", and 0 shows a blank.
            int note_count = tr.GetData("note_count", 0);
            Q("#note_count").SetValue(note_count > 0 ? note_count.ToString() : string.Empty, true);

            int flag_id = tr.GetData("flag_id", 0);
            Q("#trade_flag").SetValue(flag_id, true);
            int virtual_count = tr.GetData("virtual_count", 0);
            Q("#virtual_count").SetValue(virtual_count > 0 ? virtual_count.ToString() : string.Empty, true);
            return tr;
        }

        protected void LoadMidInfo(Dictionary<string, object> info)
        {
            Element midEle = Q("#mid_bar");
            midEle.Field("pay_account").SetText(info["pay_account"], true);
            this.OnLoadMidInfo(info);
        }
        #endregion

        #region 底部绑定
        protected override void OnBindTabImpl(string name, Element el, int tradeId, int warehouseId)
        {
            switch (name)
            {
                case "goods_list":
                    // In suite display, every row with a suite_id above 0 has its quantity
                    // replaced with "--" after binding.
                    el.Q("#goods_list").DbBind(this.orderAdapterApi, tradeId, this.showTradeOrderBySuite);
                    if (this.showTradeOrderBySuite)
                    {
                        this.ForEach((element) =>
                        {
                            if (element.GetData("suite_id", 0) > 0)
                            {
                                element.Field("num").SetValue("--", true);
                            }
                        }, "#goods_list:not(.header)>tr");
                    }
                    break;
                case "trade_detail":
                    // Copies the list row's fields into the detail tab. A trade that is no longer
                    // in the list leaves the tab unbound.
                    Element parentEle = Q(string.Format("#trade_list > tr[rec_id={0}]", tradeId));
                    if (parentEle == null)
                    {
                        return;
                    }
                    var info = parentEle.Inputs("[field]:not([not_update]):not([not_insert])");
                    el.Bind(info);
                    el.SetData("trade_id", tradeId);
                    UpdatePhoneFuzzy();
                    break;
                case "apitrade_list":
                    el.Q("#apitrade_list").DbBind("sales.RawTrade.getByTradeId", tradeId);
                    break;
                case "discount_list":
                    el.Q("#discount_list").DbBind("sales.RawTrade.getDiscountByTradeId", tradeId);
                    break;
                case "stock_list":
                    el.Q("#stock_list").DbBind(this.stockListApi, tradeId);
                    break;
                case "reserve_list":
                    el.Q("#reserve_list").DbBind("sales.TradeQuery.getAvailableReserve", tradeId);
                    break;
                case "refund_list":
                    el.Q("#refund_list").DbBind("aftersales.refund.Refund.getByTradeId", tradeId);
                    break;
                case "unmerge_list":
                    el.Q("#unmerge_list").DbBind("sales.TradeQuery.queryUnmerge", tradeId);
                    break;
                case "remark_history":
                    el.Q("#remark_history").DbBind("sales.RawTrade.getRemarkHistoryByTradeId", tradeId);
                    break;
                case "note_list":
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", ERPDefine.NOTE_TYPE_TRADE, tradeId);
                    break;
                case "virtual_trade_list":
                    el.Q("#virtual_trade_list").DbBind("setting.strategy.VirtualWarehouse.queryVirTradeByTradeId", tradeId);
                    break;
                case "virtual_stock_list":
                    // Whether only positive virtual stock is shown is a local setting keyed by
                    // morePopupFlag, which OnLoad sets to trade_check.
                    bool isExistsStock = LDB.Cfg.Get(morePopupFlag + "_sales_trade_show_greater_than_zero_virtual_stock", false);
                    el.Q("#virtual_stock_list").DbBind("setting.strategy.VirtualWarehouse.stockQueryByTradeId", tradeId, isExistsStock);
                    break;
                case "customer_list":
                    // The customer is looked up through the customer_id stored on the list row. A
                    // missing row skips the bind.
                    Element tr = Q(string.Format("#trade_list > tr[rec_id={0}]", tradeId));
                    if (tr == null)
                    {
                        return;
                    }
                    el.Q("#customer_list").DbBind("crm.Customer.get", tr.GetData("customer_id", 0));
                    break;
                case "trade_log":
                    el.Q("#log_list").DbBind("sales.TradeQuery.getLog", tradeId);
                    break;
                case "sales_payment_list":
                    el.Q("#payment_list").DbBind("sales.Payment.getPaymentListByTradeId", tradeId);
                    break;
                case "fx_provider":
                    el.Q("#fx_provider_list").DbBind("sales.TradeQuery.queryProviderList", tradeId);
                    break;
                case "fx_detail":
                    el.Q("#fx_detail_list").DbBind("sales.RawTrade.getRawTradeOrderExtend", tradeId);
                    break;
            }
            //如果没有选择任何订单，要选中第一个订单，绑定第一个订单的信息
            if (Q("edit[field='trade_no']").GetValue().Equals(string.Empty))
            {
                // This runs for every tab name. When the trade_no field is still empty because no
                // trade has been shown yet, RefreshTrade reloads the bound trade so the details
                // fill in.
                RefreshTrade(tradeId);
            }
        }
        #endregion

        #region 主表搜索
        protected override void BindTradeQuery(Dictionary<string, object> qps, string[] tidOrLogisticsList)
        {
            // Paged binding against TradeCheck.query. The extra list goes along with whatever
            // import filter the parameters select.
            Q("#trade_list").DbPageBind("sales.TradeCheck.query", qps, tidOrLogisticsList);
        }

        private IList checkTradeList(List<int> tradeIds, string forceCheckPwd)
        {
            IList errorList = null;
            // The progress bar is sized by the id count, and the protect timeout falls back to
            // 300000. The result is null when the call does not return an IList.
            this.onLoading(tradeIds.Count);
            using (DB.Protect(true, DB.Cfg.Get("message_pump_delay_exec_time", 300000)))
            {
                try
                {
                    errorList = DB.Call("sales.TradeCheck.check", tradeIds, forceCheckPwd) as IList;
                }
                finally
                {
                    this.unLoading();
                }
            }
            return errorList;
        }

        private IList checkAutoWmsTradeList(List<int> tradeIds, string forceCheckPwd)
        {
            IList errorList = null;
            // Unlike checkTradeList, no progress bar or protect window wraps this call.
            errorList = DB.Call("sales.TradeCheck.autoWmsCheck", tradeIds, forceCheckPwd) as IList;
            return errorList;
        }
        #endregion
        #region 爆款货品分析
        //显示指定的订单
        private void ShowSelectedTrades(List<object> md5StrList)
        {
            var call = getTradeQueryParams();
            // Each callback item is turned into a string and sent as the filter list, together
            // with import_no_type "9" added to the current query.
            string[] temp = md5StrList.ConvertAll(c => c.ToString()).ToArray();
            //按订单号筛选
            call.Add("import_no_type", "9");

            BindTradeQuery(call, temp);
        }
        #endregion

        #region 货品汇总
        //按照当前查询条件进行货品汇总
        [Htmlayout.Click("#btn_all_collection")]
        private void OnClickLackStockGather()
        {
            if (!Confirm("确定根据筛选条件进行货品汇总?", "订单管理系统"))
            {
                return;
            }
            Dictionary<string, object> callParam = this.getTradeQueryParams();
            // The query-based summary passes null ids, while the selection-based handler below
            // passes ids and a null query. Both windows are kept in gatherWin so OnUnload can end
            // them.
            gatherWin = TradeGoodsCollecteWindow.Show(this, null, callParam, this.tradeStatusToHandle);
        }

        //勾选订单进行货品汇总
        [Htmlayout.MouseClick("#btn_select_collection")]
        private void OnClickSelectGather()
        {
            List<int> tradeIds = this.Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单！", false, "订单管理系统");
                return;
            }
            gatherWin = TradeGoodsCollecteWindow.Show(this, tradeIds, null, this.tradeStatusToHandle);
        }
        #endregion
    }
    #endregion
}
