/*
 * Drives an order query window. Filter-bar input, imported number lists and external parameter
 * maps are all turned into a paged bind of #trade_list through sales.TradeQuery.query. The checked
 * row then feeds RefreshTradeInfo, which fills the middle info bar, and OnBindTabImpl, which loads
 * each detail tab from the row's trade id. Menu and button handlers take the selected row ids,
 * usually through the inherited BatchProcess helpers. They call a server procedure, show any
 * returned failure list, and refresh the list. Shared state is the usePageParam flag set during
 * load, plus inherited fields such as tradeId, doRevert and errorWin.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Numerics;
using LorreZo.Model;

namespace LorreZo.Control
{
    /*******************************************
     * 以交易编号，物流单号，旺旺昵称，主单人等查询条件查询交易
     *******************************************/
    [WindowAttribute(View = "sales/trade_query/trade_query.html", Title = "订单管理",
        Width = 1024, Height = 768, Style = Style.WS_THICKFRAME)]
    class TradeQueryWindow : TradeEditableWindow
    {
        /// <summary>
        /// Read from batch_search_use_page_param in OnLoad's deferred callback. Until that callback
        /// runs it stays false, so an import search then ignores the filter bar.
        /// </summary>
        bool usePageParam = false;

        /// <summary>
        /// Loads custom property names and shows config-gated controls, then defers the rest of the
        /// setup by 100 ms. The deferred part attaches the detail lists, reads four settings in one
        /// batch, and either runs the first search or only attaches the query.
        /// </summary>
        protected override void OnLoad()
        {
            // The inherited morePopupFlag is assigned ahead of base.OnLoad, so it already holds
            // this window's key while the base load runs.
            morePopupFlag = "trade_query";
            base.OnLoad();

            //加载选项卡页面状态
            loadPanelTab();

            // Property names are loaded twice with the same arguments: once for the window-level
            // #trade_type_prop, and once for the trade_type cells of the non-header list rows.
            ControlUtils.LoadCustomPropName(this, Model.CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", string.Empty, true);
            Element trade_type_el = Q("#trade_list > tr:not(.header) > [hf=trade_type]");
            ControlUtils.LoadCustomPropName(trade_type_el, Model.CustomAttrType.SALES_TRADE_TYPE_PROP, "prop", "#trade_type_prop", string.Empty, true);

            // Reads the setting with a default of false, so the batch operate block stays hidden
            // unless the setting is explicitly on.
            bool open_trade_query_batch_operate = DB.Cfg.Get("cfg_open_trade_query_batch_operate", false);
            if (open_trade_query_batch_operate)
            {
                Q("#batch_operate").SetStyleAttr("display", "block");
            }

            // Everything in this callback runs 100 ms after load, not inside OnLoad itself, so the
            // list is first bound only after the deferral.
            Window.SetTimeout(() =>
            {
                // Pairs each detail list selector with the query name it binds to. Several of
                // these names are bound again by OnBindTabImpl when a tab is opened.
                this.BindAttach(new Dictionary<string, string> {
                    { "#goods_list", "sales.TradeQuery.queryOrdersAdapter" },
                    { "#note_list", "setting.CommonNote.queryByOrder" },
                    { "#virtual_trade_list", "setting.strategy.VirtualWarehouse.queryVirTradeByTradeId" },
                    { "#log_list", "sales.TradeQuery.getLog" },
                    { "#stock_list", stockListApi },
                    { "#reserve_list", "sales.TradeQuery.getAvailableReserve" },
                    { "#apitrade_list", "sales.RawTrade.getByTradeId" },
                    { "#goods_stock_detail_list", "wms.StockSpec.detailStockGetPositionAdapterByTrade" },
                    { "#discount_list", "sales.RawTrade.getDiscountByTradeId" },
                    { "#refund_list", "aftersales.refund.Refund.getByTradeId" },
                    { "#refund_list_order", "sales.TradeQuery.getRefundDetailByTradeId" },
                    { "#logistics_list", "sales.TradeQuery.getLogisticsOrderList" },
                    { "#task_list", "oa.Task.getBySales" },
                    { "#remark_history", "sales.RawTrade.getRemarkHistoryByTradeId" },
                    { "#fx_provider_list", "sales.TradeQuery.queryProviderList" },
                    { "#fx_detail_list", "sales.RawTrade.getRawTradeOrderExtend" },
                    { "#daifa_list", "sales.TradeQuery.queryTradeDaiFaList"}                
                });

                // Resets the logistics selector to 0 before any row has been selected.
                Q("#trade_logistics").SetValue(0);

                InitRemarkMask();

                RefreshPreSalesSinkNum(); //预售下沉数

                // One batch read fetches all four settings. Each value is then taken with its own
                // default, so a missing key acts as off or 0.
                IDictionary<string, object> param = DB.Cfg.GetBatch(
                    new[] { "batch_search_use_page_param", "sys_open_fenxiao_module", "sys_not_show_bigdata_onload", "trade_query_import_update_print_remark" });
                usePageParam = param.GetValue("batch_search_use_page_param", false).ToBool();

                // When this value is 0, or the key is missing, the distribution raw-number filter
                // is hidden.
                int sys_open_fenxiao_module = param.GetValue("sys_open_fenxiao_module", 0).ToInteger();
                if (sys_open_fenxiao_module == 0)
                {
                    Q("#fenxiao_raw_no").SetStyleAttr("display", "none");
                }

                if (param.GetValue("trade_query_import_update_print_remark", false).ToBool())
                {
                    // The print-remark import control is shown only when this setting is on.
                    // OnImportUpdateTradePrintRemark handles its button.
                    Q("[import_code='print_remark_update']").SetStyleAttr("display", "block");
                }

                if (param.GetValue("sys_not_show_bigdata_onload", false).ToBool()) //不加载大数据
                {
                    // With large data suppressed, only a trade_no passed in the window args
                    // triggers a load. It uses the status string "0" and that single number as the
                    // query parameter, ignoring the rest of the filter bar.
                    if (args != null && args.ContainsKey("trade_no"))
                    {
                        var qps = new Dictionary<string, object> { { "trade_no", args.GetValue("trade_no", string.Empty) } };
                        Q("#trade_list").DbPageBind("sales.TradeQuery.query", "0", qps, null);
                        RefreshTradeInfo();
                    }
                    else
                    {
                        // Without a trade_no, the list is only attached to the query and no rows
                        // are fetched until the user searches.
                        Q("#trade_list").Xcall("attach", "sales.TradeQuery.query");
                    }
                }
                else
                {
                    // The default path runs a normal search with whatever the filter bar holds at
                    // this point.
                    OnClickSearch();
                }
            }, 100, false);
        }

        /*******************************************
         * 订单标签选择变化，记录是否选中了值为-1的标签
         *******************************************/
        [SelectChanged("[qp=trade_label]")]
        void changeTradeLable(Element e)
        {
            // Writes "1" into #temp_trade_label while the label option with value -1 is checked,
            // and "0" otherwise, including when that option does not exist. The hidden field then
            // carries that choice alongside the other [qp] inputs.
            Element option = Q("[qp='trade_label'] option[value='-1']");
            if (option != null && option.GetState(ElementState.STATE_CHECKED))
                Q("#temp_trade_label").SetValue("1");
            else
                Q("#temp_trade_label").SetValue("0");
        }

        /*******************************************
         * 查询按钮点击
         *******************************************/
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Builds the query from the filter bar, binds the first page and refreshes the info
            // bar for the resulting selection.
            var qps = getTradeQueryParams();
            // The status multi-select yields an int array. For example, {30, 55} becomes the
            // string "30,55", and no selection (null) becomes "0".
            int[] st = Q("[qp=trade_status]").Value as int[];
            string tradeStatus = st == null ? "0" : String.Join(",", st);
            // The paged bind runs inside a DB.Protect scope with the value 180000, which is
            // disposed as soon as the bind returns.
            using (DB.Protect(true, 180000))
            {
                Q("#trade_list").DbPageBind("sales.TradeQuery.query", tradeStatus, qps, null);
            }
            // Runs after the bind so the info bar matches the row that is checked in the new page,
            // or is cleared when nothing is checked.
            RefreshTradeInfo();
        }

        /*******************************************
         * 根据原始单号，物流单号。匹配订单
         *******************************************/
        [MouseClick("#btn_search_by_tid,#btn_search_by_logistics,#btn_search_by_tradenos,#btn_search_by_buyernick,#btn_search_by_telno,#btn_search_by_fenxiao_tid")]
        void OnClickSearchByTid(Element e)
        {
            // Maps the clicked button to an import type from 1 to 6, in the order of the selector
            // list. That number picks the dialog title and column name and is sent as
            // import_no_type.
            string id = e.Attr("id");
            int import_no_type = 0;
            if (id == "btn_search_by_tid")
                import_no_type = 1;
            else if (id == "btn_search_by_logistics")
                import_no_type = 2;
            else if (id == "btn_search_by_tradenos")
                import_no_type = 3;
            else if (id == "btn_search_by_buyernick")
                import_no_type = 4;
            else if (id == "btn_search_by_telno")
                import_no_type = 5;
            else if (id == "btn_search_by_fenxiao_tid")
                import_no_type = 6;

            // Each import allows at most 39 characters per cell and 500 rows by default.
            ExcelColumnImportParams param = new ExcelColumnImportParams()
            {
                Title = import_no_type == 1 ? "导入原始单号" : (import_no_type == 2 ? "导入物流单号" : import_no_type == 3 ? "导入订单编号" : import_no_type == 4 ? "导入客户网名" : import_no_type == 5 ? "导入电话号码" : "导入分销原始单号"),
                ColumnName = import_no_type == 1 ? "原始单号" : (import_no_type == 2 ? "物流单号" : import_no_type == 3 ? "订单编号" : import_no_type == 4 ? "客户网名" : import_no_type == 5 ? "电话号码" : "分销原始单号"),
                MaxCharCount = 39,
                MaxRowCount = 500
            };
            // Types 1 to 3 raise the row limit from 500 to 20000. Buyer nick, phone and
            // distribution number imports keep 500.
            if (import_no_type == 1 || import_no_type == 2 || import_no_type == 3)//原始单号、物流单号、订单编号2W条
                param.MaxRowCount = 20000;

            // Cancelling the import dialog ends the search with nothing bound.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) != IDOK)
                return;

            // When usePageParam is true, the filter-bar [qp] values are combined with the imported
            // list. Otherwise the list alone drives the query.
            var qps = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
            qps.Add("import_no_type", import_no_type);
            int[] st = Q("[qp=trade_status]").Value as int[];
            string tradeStatus = st == null ? "0" : String.Join(",", st);
            // The imported numbers go in as the fourth argument, separate from the query parameter
            // map.
            Q("#trade_list").DbPageBind("sales.TradeQuery.query", tradeStatus, qps, param.ColumnData);

            // Only types 1 to 3 are checked for numbers that did not match. The other types stop
            // after binding.
            int import_type = qps["import_no_type"].ToInteger();
            if (import_type != 1 && import_type != 2 && import_type != 3) 
            {
                return;
            }
            // The server returns a message listing the missing numbers, or an empty string when
            // every imported number matched.
            string errMsg = (string)DB.Call("sales.TradeQuery.checkBatchFindNo", param.ColumnData, import_type);
            if (errMsg != string.Empty)
            {
                ImportSelectLackParams param2 = new ImportSelectLackParams();
                param2.msg = errMsg;

                // Choosing OK re-runs this whole handler on the same button. That opens a fresh
                // import dialog and repeats the check, so the loop can continue for as long as the
                // user keeps confirming.
                if (DoModal<ImportSelectLackWindow, ImportSelectLackParams>(null, param2) == IDOK)
                {
                    Element btn = Q(String.Format("[id={0}]", id));
                    if (btn != null)
                        OnClickSearchByTid(btn);// 再次导入搜索
                }
            }
        }

        /*******************************************
        * 取消延时审核的订单
        *******************************************/
        [Click("#btn_cancel_delay")]
        void OnCancelDelayCheck()
        {
            // Needs at least one selected row and a confirmation. It then sends all selected ids
            // in one call and reloads the list, without checking a result.
            var ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            if (!Confirm("确定将所选延时审核订单转审核?"))
                return;

            DB.Call("sales.TradeEdit.cancelDelayCheck", ids);
            Q("#trade_list").DbRefresh();
        }

        /*******************************************
         * 全部取消延时审核的订单
         *******************************************/
        [MouseClick("#btn_cancel_all_delay")]
        void OnCancelAllDelayCheck()
        {
            // Unlike the selected-row version, this call sends no ids, so the server decides which
            // delayed orders are affected.
            if (!Confirm("确定将所有延时审核订单转审核?"))
                return;

            DB.Call("sales.TradeEdit.cancelAllDelayCheck");
            Q("#trade_list").DbRefresh();
        }

        /*******************************************
         * 取消等未付的订单
         *******************************************/
        [Click("#btn_cancel_wait_unpay")]
        void OnCancelUnpay()
        {
            // Same flow as cancelling the delayed check: a selection guard, a confirmation, one
            // call with all selected ids, then a refresh.
            var ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            if (!Confirm("确定将所选等未付订单转审核?"))
                return;

            DB.Call("sales.TradeEdit.cancelWaitUnpay", ids);
            Q("#trade_list").DbRefresh();
        }

        /*******************************************
         * 更新订单编辑菜单项
         * 更新订单编辑菜单项特殊处理
         *******************************************/
        [UpdatePopupUI("#trade_menu")]
        void OnInitPopupMenu(Element e)
        {
            // SetState takes the bits to set, then the bits to clear. This line enables every
            // item, and the next line disables the status-dependent items. The switch below then
            // re-enables only those the row's status allows.
            ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#trade_menu > li");
            ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true),
               "#mnu_freeze,#mnu_unfreeze,#mnu_chg_flag,#mnu_intercept_stockout,#mnu_sales_revert,#mnu_new_servicecase," +
               "#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_cancel," +
               "#mnu_sales_clear_refund,#mnu_restore,#mnu_restore_wms,#mnu_clear_badAndRevert,#mnu_auto_wms_chg_warehouse,#mnu_auto_wms_chg_warehouse_consign");

            // Only the first checked, visible row decides the menu. With no such row, the
            // status-dependent items stay disabled.
            Element tr = Q("#trade_list > tr:checked:not([hidden])");
            if (tr == null) return;
            int platform_id = tr.GetData("platform_id", 0);
            int status = tr.GetData("trade_status", 0);

            // && binds tighter than ||, so price adjustment is disabled for any platform other
            // than 125 and -125, and also for any status of 30 or less. This is the same rule
            // OnGxAdjustPrice enforces when the command runs.
            if (platform_id != 125 && platform_id != -125 || status <= 30)
            {
                ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true), "#mnu_batch_adjust_price");
            }

            string new_trade_label = tr.GetData("new_trade_label", string.Empty).ToString();
            // The label value is parsed as a BigInteger and ANDed with 2147483648, which is 2^31.
            // On distribution platforms, price adjustment is disabled when that single bit is set.
            BigInteger labelMask = BigInteger.Parse("2147483648");
            BigInteger curResult = BigInteger.Parse(new_trade_label);
            if (FxUtils.isFx(platform_id))
            {
                if ((curResult & labelMask).CompareTo(BigInteger.Zero) > 0)
                {
                    ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true), "#mnu_batch_adjust_price");
                }
            }

            // The freeze flag is non-zero when a freeze reason exists. In statuses 25, 30 and 35
            // it decides whether Unfreeze or Freeze is offered.
            bool freeze = tr.GetData("freeze_reason", 0).ToBool();

            switch (status)
            {
                case 4: //已取消
                case 5: //客审中
                    ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_restore");
                    break;
                case 21: //已回收
                    // A recovered order disables the entire menu, including items enabled earlier,
                    // then re-enables only refund, copy, reissue and the two warehouse change
                    // commands.
                    ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true), "#trade_menu > li");
                    ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_refund,#mnu_copy_sales,#mnu_reissue_sales,#mnu_auto_wms_chg_warehouse,#mnu_auto_wms_chg_warehouse_consign");
                    if (platform_id == 69 || platform_id == 3)
                        ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_upload_remark");// 1688订单没无法一次性设置发货备注，不允许操作回传补发发货备注
                    break;
                case 25: //待财审
                    if (freeze)//已冻结
                        ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_unfreeze,#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_cancel,#mnu_sales_refund,#mnu_clear_badAndRevert");
                    else
                        ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_freeze,#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_cancel,#mnu_sales_refund,#mnu_clear_badAndRevert");
                    break;
                // This is like status 25, but status 30 also offers clearing the refund.
                case 30:
                    if (freeze)//已冻结
                        ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_unfreeze,#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_cancel,#mnu_sales_refund,#mnu_sales_clear_refund,#mnu_clear_badAndRevert");
                    else
                        ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_freeze,#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_sales_cancel,#mnu_sales_refund,#mnu_sales_clear_refund,#mnu_clear_badAndRevert");
                    break;
                // Status 35 offers revert but not cancel or refund, and the freeze toggle again
                // follows the freeze flag.
                case 35:
                    if (freeze)//已冻结
                        ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_unfreeze,#mnu_chg_flag,#mnu_sales_revert,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_clear_badAndRevert");
                    else
                        ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_freeze,#mnu_chg_flag,#mnu_sales_revert,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_clear_badAndRevert");
                    break;
                case 55: //已审核
                case 95: //已发货
                    ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_chg_flag,#mnu_intercept_stockout,#mnu_sales_revert,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms,#mnu_clear_badAndRevert");
                    break;
                // Any status not listed, including 0, gets only the basic set of flag, service
                // case, sell-back and contact items.
                default://新建等状态
                    ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_chg_flag,#mnu_new_servicecase,#mnu_new_goods_servicecase,#mnu_new_sellback,#mnu_relate_wangwang,#mnu_relate_qq,#mnu_relate_sms");
                    break;
            }
        }

        /*******************************************
        * WQL辅助行为扩展 
        *******************************************/
        public override void webExcMethod(Dictionary<string, object> param)
        {
            // Copies each parameter into the matching [qp] element and skips keys that have no
            // element. A pay_time value D becomes the full-day range "D 00:00:00" to "D 23:59:59"
            // in pt_from and pt_to.
            foreach (var kv in param)
            {
                string key = kv.Key;
                if (key.Equals("pay_time"))
                {
                    Q("[qp=pt_from]").SetValue(kv.Value.ToString() + " 00:00:00");
                    Q("[qp=pt_to]").SetValue(kv.Value.ToString() + " 23:59:59");
                    continue;
                }

                Element el = Q(String.Format("[qp={0}]", key));
                if (el == null)
                    continue;

                el.SetValue(kv.Value);
            }

            int[] status = Q("[qp=trade_status]").Value as int[];
            string tradeStatus = status == null ? "0" : String.Join(",", status);
            // The bind uses the incoming param map itself, not values read back from the filter
            // bar, together with the status string currently selected.
            Q("#trade_list").DbPageBind("sales.TradeQuery.query", tradeStatus, param, null);
            RefreshTradeInfo();
        }

        /*******************************************
        * 批量改仓库菜单项
        *******************************************/
        [Command("#mnu_chg_warehouse li, #mnu_chg_shop_to_warehouse li")]
        void OnChgTradeWarehouse(Element e)
        {
            // A list item carries the warehouse id in its value attribute, and any other element
            // supplies its integer value. A missing attribute gives 0.
            int warehouseId;
            if (e.TagName == "li")
                warehouseId = e.AttrInt("value", 0);
            else
                warehouseId = e.IntegerValue;
            // The force argument comes from BoolArgument. Failures are listed under the given
            // title, and the force option is labelled 强制修改.
            BatchProcessWithForce<bool>((tradeIds, force) =>
            {
                return ChangeWarehouse(tradeIds, warehouseId, force);
            }, BoolArgument, "确定修改订单的仓库吗？", "订单仓库修改失败原因", true, "强制修改", null, false, true);
        }

        /// <summary>
        /// Shows a loading indicator sized to the number of trades, then sends the ids, warehouse
        /// and force flag with the fixed first argument 21. unLoading runs in finally, so the
        /// indicator clears even when the call throws.
        /// </summary>
        protected IList ChangeWarehouse(List<int> tradeIds, int warehouseId, bool force)
        {
            onLoading(tradeIds.Count);
            using (DB.Protect(true, 300000))
            {
                try
                {
                    return (IList)DB.Call("sales.TradeEdit.changeAutoWmsWarehouse", 21, tradeIds, warehouseId, force);
                }
                finally
                {
                    unLoading();
                }
            }
        }

        /// <summary>
        /// Calls the revert procedure only while the inherited doRevert flag is true. Otherwise it
        /// returns null to the batch helper without calling the server.
        /// </summary>
        private IList RevertStockOut(List<int> tradeIds, int reasonId, string forcePwd, int revertToType, bool isReleaseReserve)
        {
            if (doRevert)
                return (IList)DB.Call("sales.TradeEdit.revertStockout", tradeIds, reasonId, forcePwd, revertToType, isReleaseReserve);
            else
                return null;
        }

        /*******************************************
          *  驳回出库
          *******************************************/
        [Command("#mnu_revert_stockout")]
        void OnCommandRevertStockout()
        {
            // The reason dialog supplies the reason id, the revert target type and whether to
            // release reserved stock. Cancelling it stops before any batch runs.
            RejectedCheckParams data = new RejectedCheckParams
            {
                Type = OPER_REASON_TYPE.SALES_REVERT
            };
            if (DoModal<RejectedCheckWindow, RejectedCheckParams>(null, data) != IDOK)
                return;
            // The whole batch, including forced retries with the password from GetForceRevertPwd,
            // runs inside one DB.Protect scope.
            using (DB.Protect(true, 180000))
            {
                BatchProcessWithForce<string>((tradeIds, forcePwd) =>
                {
                    return RevertStockOut(tradeIds, data.ReasonID, forcePwd, data.RevertToType, data.IsReleaseReserve);
                }, GetForceRevertPwd, string.Empty, "订单驳回出库单失败", false, "强制驳回", string.Empty, false, true);
                doRevert = true;
            }
        }

        /*******************************************
         * 自动转入重选物流
         * 1、支持已发货、已审核、已取消的订单执行转入重选物流队列
         *******************************************/
        [Command("#mnu_turnto_retry_logistics_queue")]
        void OnTurntoRetryLogisticsQueue()
        {
            // Sends the selected ids to TurntoRetryLogisticsQueue after confirmation, and failures
            // are listed under the given title.
            BatchProcess((tradeIds) =>
            {
                return TurntoRetryLogisticsQueue(tradeIds);
            }, "确定将订单转入自动重选物流队列吗?", "自动转入重选物流队列失败原因", true, true, true, false);
        }

        /*******************************************
         * 拦截出库单
         *******************************************/
        [Command("#mnu_intercept_stockout")]
        void OnCommandBlockStockOut()
        {
            // The reason id comes from GetStockoutBlockReason and is passed to each BlockStockOut
            // call. The this argument gives that callback its owner window.
            BatchProcessWithForce<int>((tradeIds, reasonId) =>
            {
                return BlockStockOut(tradeIds, reasonId);
            }, GetStockoutBlockReason, string.Empty, "订单拦截出库单失败", true, string.Empty, string.Empty, false, this, true, true);
        }


        private IList BlockStockOut(List<int> tradeIds, int reasonId)
        {
            return (IList)DB.Call("sales.TradeEdit.blockStockOut", tradeIds, reasonId);
        }

        /// <summary>
        /// Returns the reason picked in the dialog. Cancelling throws a plain Exception instead of
        /// returning a value, so no reason id reaches BlockStockOut from this call.
        /// </summary>
        protected int GetStockoutBlockReason(Window owner)
        {
            ReasonSelectParams param = new ReasonSelectParams
            {
                Title = "拦截出库单",
                Type = OPER_REASON_TYPE.SALES_REVERT
            };

            if (DoModal<ReasonSelectWindow, ReasonSelectParams>(null, param) == IDOK)
                return param.ReasonID;

            throw new Exception();
        }

        /*******************************************
         * 还原已删除订单
         *******************************************/
        protected IList RestoreTrade(List<int> tradeIds, string forcePwd)
        {
            // Sends the ids and the force password to the restore procedure and returns its result
            // list.
            return (IList)DB.Call("sales.TradeEdit.restore", tradeIds, forcePwd);
        }

        /// <summary>
        /// BatchForce provides the force password, and BatchProcessSuccess runs the restore with it
        /// after confirmation. The list is refreshed after the whole sequence.
        /// </summary>
        [Command("#mnu_restore")]
        void OnRestoreTrade()
        {
            this.BatchForce<Dictionary<string, object>>(forcePwd => BatchProcessSuccess(tradeIds => RestoreTrade(tradeIds, forcePwd), "确定恢复所选中的订单？", "恢复失败订单列表", true, true, true, string.Empty));
            Q("#trade_list").DbRefresh();
        }

        /*******************************************
       * 取消售后单
       *******************************************/
        [Command("#mnu_refund_aftersale")]
        void OnTradeRefund()
        {
            // Cancels after-sale orders for the selected trades. Failures are shown under the
            // return-order cancel title.
            BatchProcess((tradeIds) =>
            {
                return CancelBatchRefund(tradeIds);
            }, "确定批量取消售后单？", "售后退货单取消失败原因", false, false, true, false);
        }

        /// <summary>
        /// Returns the list the batch cancel procedure produces for the given trade ids.
        /// </summary>
        protected IList CancelBatchRefund(List<int> tradeIds)
        {
            return (IList)DB.Call("aftersales.refund.Refund.batchCancelRefund", tradeIds);
        }

        /*******************************************
        * 待尾款转待审核 
        *******************************************/
        [Command("#mnu_part_paid_to_check")]
        void OnPartPaidToCheck()
        {
            // Moves selected orders that are waiting for final payment into the check queue,
            // through TradePartPaidToCheck.
            BatchProcess((tradeIds) =>
            {
                return TradePartPaidToCheck(tradeIds);
            }, "确定批量将待尾款订单转为待审核？", "待尾款转待审核失败原因", false, false, true, false);
        }

        protected IList TradePartPaidToCheck(List<int> tradeIds)
        {
            return (IList)DB.Call("sales.TradeEdit.batchTradePartPaidToCheck", tradeIds);
        }

        /**
        * 取消订单预售下沉
        */
        [Command("#mnu_cancel_sf_quick_consign")]
        void OnCancelSfQuickConsign()
        {
            // Cancels pre-sale sinking for the selected orders. The same server action is also
            // reachable through batch type 20 in OnMouseDownBatchMethod.
            BatchProcess((tradeIds) =>
            {
                return CancelSfQuickConsign(tradeIds);
            }, "确定批量取消订单预售下沉？", "取消订单预售下沉失败原因", false, false, true, false);
        }

        protected IList CancelSfQuickConsign(List<int> tradeIds) {
            return (IList)DB.Call("sales.TradeEdit.batchCancelSfQuickConsign", tradeIds);
        }

        /*******************************************
       * 打印小票
      *******************************************/
        [Command("#mnu_print_receipts")]
        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            // Three triggers share this handler. Only #btn_print_more turns off default printing,
            // so the menu command and #btn_print both print with the default template.
            var rowIds = Q("#trade_list").SelectedRowsId();
            if (rowIds.Count == 0)
            {
                Alert("请选择要打印小票的订单");
                return;
            }
            // The data callback ignores the template and extra argument. It fetches print data
            // only by the order ids it is given.
            Func<LorreZo.Service.PrintTemplate, List<int>, Object, IList> getData = (template, orderIds, ext) =>
            {
                return (IList)DB.Call("sales.TradeQuery.getPrintData", orderIds);    
            };
            bool isPrintDefault = true;
            if (btn.Test("#btn_print_more"))
            {
                isPrintDefault = false;
            }
            // A print log is written only when PrintHelper reports that printing happened, so
            // cancelled prints leave no log.
            bool is_printed = PrintHelper.Print(this, "小票", "cashsales", rowIds, getData, isPrintDefault, null, 1, true);
            if (is_printed) 
            {
                DB.Exec("sales.TradeQuery.printTicketLog", rowIds);
            }
        }

        /*******************************************
       * 订单快捷退货
      *******************************************/
        [Command("#mnu_sales_refund_new")]
        void OnQuickSalesRefund()
        {
            // Works on a single checked row. It re-reads the trade from the server so the checks
            // use current status and type, not the possibly stale list row.
            var tr = Q("#trade_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            int trade_id = tr.RecId();

            var trade = DB.Row("sales.TradeQuery.get", trade_id);
            int ref_source = 1;
            if (trade == null)
            {
                Alert("订单不存在");
                return;
            }

            int status = trade["trade_status"].ToInteger();
            // Statuses below 95, the shipped status, are rejected.
            if (status < 95)
            {
                Alert("订单未发货");
                return;
            }

            // Trade type 7 is sent to the cash refund command, OnCashRefund, which accepts only
            // type 7.
            if (trade["trade_type"].ToInteger() == 7)
            {
                Alert("现款销售单据请使用现款退货功能");
                return;
            }

            var platform_id = trade["platform_id"].ToInteger();
            if (FxUtils.isFx(platform_id))
            {
                // Refunds from distribution platforms use source 4. All others keep source 1.
                ref_source = 4;
            }

            RefundParams param = new RefundParams
            {
                TradeId = trade_id,
                Type = 2,
                FromType = ref_source
            };
            DoModal<RefundWindow, RefundParams>(null, param);
        }

        /*******************************************
       * 订单批量补发
      *******************************************/
        [Command("#mnu_batch_sales_refund_new")]
        void OnBatchSalesRefundNew()
        {
            // Accepts between 1 and 500 selected orders. For example, selecting 501 is refused
            // before any server call.
            var tradeIds = Q("#trade_list").SelectedRowsId();
            int tids_num = tradeIds.Count;

            if (tradeIds.Count == 0)
            {
                Alert("请选择要补发的订单");
                return;
            }

            if (tids_num > 500)
            {
                Alert("单次操作上限为500单，请重新选择");
                return;
            }

            // The server returns one row per failed order. A null or empty list counts as full
            // success.
            IList warn = (IList)DB.Call("aftersales.refund.Refund.batchCreateRefundGoods", tradeIds);
            if (warn != null&&warn.Count>0)
            {
                // Failures are shown in an error list keyed by order_id, with the order number and
                // reason columns. The window is kept in the inherited errorWin field.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "新建退货单失败原因",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no", "订单编号"},
                        {"error", "失败原因"}
                    },
                    Rows = warn
                });
            }
            else
            {
                Alert("新建成功");
            }
        }

        /*******************************************
        * 新建收付单-补款 
        *******************************************/
        [Command("#mnu_sales_extra_refund")]
        void OnCommandExtraRefund()
        {
            // Extra payment is refused for distribution-platform orders before any server call.
            var tr = Q("#trade_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }

            if(FxUtils.isFx(tr.GetData("platform_id", 0)))
            {
                Alert("系统供销订单不允许补款");
                return;
            }

            int tradeId = tr.RecId();
            // If a payment record already exists for the trade, the user must confirm before the
            // editor opens. Otherwise the editor opens directly.
            bool isCompensateCheck = (bool)DB.Call("sales.Payment.isCompensateCheck", tradeId);//是否已存在收付单

            if (isCompensateCheck && !Confirm("该订单下已存在收付单，是否继续？"))
            {
                return;
            }

            
            SalesPaymentParams param = new SalesPaymentParams
            {
                TradeId = tradeId
            };
            DoModal<SalesPaymentEditWindow, SalesPaymentParams>(null, param);
        }

        /*******************************************
         * 订单批量修改备注
         *******************************************/
        [MouseDown("#btn_batch_edit_label,#btn_batch_revert_stockout,#btn_batch_cancel_sf_quick_consign,#btn_batch_print_remark_set,#btn_batch_clear_bad")]
        void OnMouseDownBatchMethod(Element e, MouseArguments evt)
        {

            // Maps the pressed button to a batch type code. An unknown id alerts and stops.
            string id = e.Attr("id");
            int type = 0;
            switch (id)
            {
                case "btn_batch_edit_label": type = 18; break;
                case "btn_batch_revert_stockout": type = 19; break;
                case "btn_batch_cancel_sf_quick_consign": type = 20; break;
                case "btn_batch_print_remark_set": type = 12;break;
                case "btn_batch_clear_bad": type = 21; break;//批量清除问题单快照
                default: Alert("操作类型有误"); return;
            }
            TradeBatchOperateMainParams p;
            // Bit 2 of AltState sends the user to the import path, which selects orders from an
            // imported number list. Otherwise the current filter-bar conditions select the orders.
            if ((evt.AltState & 2) != 0)//通过导入线上单号操作
            {
                p = OnShiftClickBatchOperate(e, id, type);
            }
            else//通过查询条件
            {
                p = OnClickBatchOperate(e, id, type);
            }
            // Either helper returns null when the user cancels or no order matches, and then
            // nothing opens.
            if (p == null)
            {
                return;
            }


            // The print-remark type opens its own remark window with the count, query and id list,
            // in place of the generic batch window.
            if (type == 12)//打印备注
            {
                TradeRemarkParams pp = new TradeRemarkParams()
                {
                    isSuperAdd = true,
                    isBatchOperate = true,
                    isAsync = p.IsAsync,
                    CountNum = p.TradeCount,
                    QueryParams = p.QueryParams,
                    idList = p.idList
                };
                if (DoModal<TradePrintRemarkWindow, TradeRemarkParams>(null, pp) != IDOK)
                {
                    return;
                }
                return;
            }
            // Every other type opens the generic batch window, which receives the button id as its
            // Type.
            if (DoModal<TradeBatchOperateMainWindow, TradeBatchOperateMainParams>(null, p) != IDOK)
            {
                return;
            }
        }

        /**
        * 按住shift键，点击批量修改预售拦截、修改备注、修改标记、发货后退回
        */
        private TradeBatchOperateMainParams OnShiftClickBatchOperate(Element e, string type, int typeVal)
        {
            // The type parameter here is the button id and typeVal is the numeric batch code. The
            // user first picks which kind of number to import, 1 to 3.
            var import_no_type = new SelectInput
            {
                Title = "批量筛选订单条件",
                Center = true,
                Options = new List<KeyValuePair<int, string>>
                {
                     new KeyValuePair<int, string>(1, "原始单号"),
                     new KeyValuePair<int, string>(2, "物流单号"),
                     new KeyValuePair<int, string>(3, "订单编号")
                }
            };

            if (DoModal<Heigh2TextInputWindow, InputField[]>(null, new[] { import_no_type }) != IDOK)
                return null;

            var import_type = import_no_type.Value;

            int MaxRowCount = 20000;//导入条数
            // Any value outside 1 to 3 is rejected before the import dialog opens.
            if (import_type < 1 || import_type > 3)
            {
                Alert("选择类型错误");
                return null;
            }
            ExcelColumnImportParams param = new ExcelColumnImportParams()
            {
                Title = import_type == 1 ? "导入原始单号" : (import_type == 2 ? "导入物流单号" : "导入订单编号"),
                ColumnName = import_type == 1 ? "原始单号" : (import_type == 2 ? "物流单号" : "订单编号"),
                MaxCharCount = 39,
                MaxRowCount = MaxRowCount
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) != IDOK)
                return null;


            
            // The query holds only the import type, trade_status 0 and batch_query_exec 1.
            // Filter-bar conditions are not included on this path.
            Dictionary<string, object> qps = new Dictionary<string, object>();  
            qps.Add("import_no_type", import_type);
            qps.Add("trade_status", 0);//预售拦截的时候导入的单号可能在不同状态
            qps.Add("batch_query_exec", 1);//完整查询流程执行一遍
            // The server counts matching orders for this batch code and imported list, and reports
            // whether the operation should run asynchronously.
            var tidCounts = (IDictionary)DB.Call("sales.TradeCheck.getTradeCount", qps, typeVal, param.ColumnData);
            var totalCount = tidCounts["count"].ToInteger();
            var isAsync = tidCounts["isAsync"].ToBool();
            if (totalCount == 0)
            {
                Alert("当前查询条件无可操作订单!");
                return null;
            }
            // Unlike the filter path, the imported numbers are passed on as idList so the batch
            // window can target them.
            return new TradeBatchOperateMainParams
            {
                Type = type,
                TradeCount = totalCount,
                QueryParams = qps,
                IsAsync = isAsync,
                idList = param.ColumnData
            };
        }

        /*******************************************
         * 订单批量修改备注
         *******************************************/
        private TradeBatchOperateMainParams OnClickBatchOperate(Element e, string type, int typeVal)
        {
            // Uses the current filter-bar parameters and adds trade_status 0 only when the bar did
            // not already supply a status.
            var qps = getTradeQueryParams();
            if (!qps.ContainsKey("trade_status"))
            {
                qps.Add("trade_status", 0);
            }
            //取订单数量
            var tidCounts = (IDictionary)DB.Call("sales.TradeCheck.getTradeCount", qps, typeVal);
            var totalCount = tidCounts["count"].ToInteger();
            var isAsync = tidCounts["isAsync"].ToBool();
            if (totalCount == 0)
            {
                Alert("当前查询条件无可操作订单");
                return null;
            }
            return new TradeBatchOperateMainParams
            {
                Type = type,
                TradeCount = totalCount,
                QueryParams = qps,
                IsAsync = isAsync
            };
        }

        /*******************************************
         * 批量操作的结果，目前已有开放的有
         * 延期审核、待付款转待财审、预售下沉、批量修改订单仓库拆单
         *******************************************/
        [MouseClick("#btn_batch_operate_process")]
        void OnClickBatchOperate_process()
        {
            // Only opens the result window. The OK or cancel outcome triggers nothing here.
            TradeIntelProcessResultParams p = new TradeIntelProcessResultParams();
            if (DoModal<TradeIntelProcessResultWindow, TradeIntelProcessResultParams>(null, p) != IDOK)
            {
                return;
            }
        }

        /// <summary>
        /// Archives the given trades through the history batch procedure and returns its failure
        /// list.
        /// </summary>
        protected IList TradeFile(List<int> tradeIds)
        {
            return (IList)DB.Call("sales.HisTradeQuery.batchFile", tradeIds);
        }

        [Command("#mnu_file")]
        void OnUnFile(Element e)
        {
            // Archives the selected records after confirmation, then reloads the list whether or
            // not any archive failed.
            BatchProcess((tradeIds) =>
            {
                return TradeFile(tradeIds);
            }, "确定归档所选中的记录？", "归档失败订单列表", false, false, true);
            Q("#trade_list").DbRefresh();
        }

        /// <summary>
        /// Rebinds the list with status "0", the given parameters and an optional list of numbers.
        /// </summary>
        protected override void BindTradeQuery(Dictionary<string, object> qps, string[] tidOrLogisticsList)
        {
            Q("#trade_list").DbPageBind("sales.TradeQuery.query", "0", qps, tidOrLogisticsList);
        }

        /// <summary>
        /// Reloads only the given trade ids through batchQuery and matches them to rows by
        /// trade_id, so the rest of the page is left as it is.
        /// </summary>
        protected override void RefreshSelectedTrades(string tradeListSelector, List<int> tradeIds)
        {
            this.RebindSelected(tradeListSelector, "sales.TradeQuery.batchQuery", "trade_id", tradeIds, "sales.TradeQuery.query", true);
        }

        /// <summary>
        /// Fetches the trade, rebinds its row, located by rec_id, then refreshes the info bar from
        /// that row.
        /// </summary>
        protected override void RefreshTrade(int tradeId)
        {
            Row trade = DB.Row("sales.TradeQuery.get", tradeId);
            Element parent = Q($"#trade_list > tr[rec_id={tradeId}]");
            parent.Bind(trade, "trade_id", "sales.TradeQuery.query");
            RefreshTradeInfo(parent);
        }

        /// <summary>
        /// Falls back to the checked visible row. When there is none, every info widget resets to
        /// 0, every edit, remark and note count is emptied, the flag becomes 0, and the method
        /// returns null.
        /// </summary>
        protected override Element RefreshTradeInfo(Element tr = null)
        {
            if (tr == null) tr = Q("#trade_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Element info = Q("#mid_bar");

                info.ForEach(e => e.SetValue(0), ":root > div > widget[field]");
                info.ForEach(e => e.SetValue(string.Empty), ":root > div > edit[field]");
                Q("#note_count").SetValue(string.Empty);

                Q("#buyer_message").SetValue(string.Empty);
                Q("#cs_remark").SetValue(string.Empty);
                Q("#print_remark").SetValue(string.Empty);
                Q("#invoice_content").SetValue(string.Empty);

                Q("#trade_flag").SetValue(0);

                return null;
            }

            // Stores the row's id in the inherited tradeId so later actions work on this trade.
            tradeId = tr.RecId();

            // All text values come from the row's own inputs, so the info bar shows what the list
            // holds without a server call.
            var tradeInfo = tr.Inputs();

            LoadMidInfo(tradeInfo);

            Q("#buyer_message").SetValue(tradeInfo["buyer_message"]);
            Q("#cs_remark").SetValue(tradeInfo["cs_remark"]);
            Q("#print_remark").SetValue(tradeInfo["print_remark"]);
            Q("#invoice_content").SetValue(tradeInfo["invoice_content"]);

            Q("#trade_logistics").SetValue(tr.GetData("logistics_id", 0));
            Q("#trade_salesman").SetValue(tr.GetData("salesman_id", 0));

            int noteCount = tr.GetData("note_count", 0);
            // A note count of 0 shows an empty box instead of "0".
            Q("#note_count").SetValue(noteCount > 0 ? noteCount.ToString() : string.Empty);

            int flag = tr.GetData("flag_id", 0);
            Q("#trade_flag").SetValue(flag);

            return tr;
        }

        /*******************************************
          读取订单
         *******************************************/
        protected void LoadMidInfo(Dictionary<string, object> info)
        {
            // Sets the logistics number text in the middle bar, then hands the same info map to
            // the OnLoadMidInfo hook.
            Element info_el = Q("#mid_bar");
            info_el.Field("logistics_no").SetText(info["logistics_no"]);

            OnLoadMidInfo(info);
        }
        /// <summary>
        /// Each call first queries the logistics and refund counts, whichever tab is opened. A
        /// logistics count shows only when above 1, and a refund count only when above 0.
        /// </summary>
        protected override void OnBindTabImpl(string name, Element el, int tradeId, int warehouseId)
        {
            int logisticNum = (int)DB.Call("sales.TradeQuery.getLogisticsNum", tradeId);
            Q("#logistic_count").SetValue(logisticNum > 1 ? logisticNum.ToString() : string.Empty);
            int refundNum = (int)DB.Call("sales.TradeQuery.getRefundNum", tradeId);
            Q("#refund_list_count").SetValue(refundNum > 0 ? refundNum.ToString() : string.Empty);

            switch (name)
            {
                case "goods_list":
                    // The suite-display flag is passed to the goods query. When it is on, rows
                    // with a suite_id above 0 then have their quantity replaced with "--".
                    el.Q("#goods_list").DbBind("sales.TradeQuery.queryOrdersAdapter", tradeId, showTradeOrderBySuite);
                    if (showTradeOrderBySuite)
                    {
                        ForEach(element =>
                        {
                            if (element.GetData("suite_id", 0) > 0)
                            {
                                //套件子货品不展示订单数量
                                element.Field("num").SetValue("--");
                            }
                        }, "#goods_list:not(.header)>tr");
                    }

                    break;
                case "trade_detail":
                    // The detail tab binds from the list row's inputs rather than a server row. If
                    // the row is no longer in the list, the tab is left unbound.
                    var tradeTr = Q($"#trade_list > tr[rec_id={tradeId}]");
                    if (tradeTr == null) return;
                    var trade = tradeTr.Inputs();
                    el.Bind(trade);
                    el.SetData("trade_id", tradeId);
                    UpdatePhoneFuzzy();
                    break;
                case "apitrade_list":
                    el.Q("#apitrade_list").DbBind("sales.RawTrade.getByTradeId", tradeId);
                    break;
                case "goods_stock_detail":
                    el.Q("#goods_stock_detail_list").DbBind("wms.StockSpec.detailStockGetPositionAdapterByTrade", tradeId);
                    break;
                case "discount_list":
                    el.Q("#discount_list").DbBind("sales.RawTrade.getDiscountByTradeId", tradeId);
                    break;
                case "stock_list":
                    // The stock tab is bound only while the trade's row is still present in the
                    // list.
                    var srtTradeTr = Q($"#trade_list > tr[rec_id={tradeId}]");
                    if (srtTradeTr == null) return;
                    el.Q("#stock_list").DbBind(stockListApi, tradeId);
                    break;
                case "reserve_list":
                    el.Q("#reserve_list").DbBind("sales.TradeQuery.getAvailableReserve", tradeId);
                    break;
                case "refund_list":/*退货列表*/
                    el.Q("#refund_list").DbBind("aftersales.refund.Refund.getByTradeId", tradeId);
                    break;
                case "refund_list_order":/*退货列表*/
                    el.Q("#refund_list_order").DbBind("sales.TradeQuery.getRefundDetailByTradeId", tradeId);
                    break;
                case "remark_history":
                    el.Q("#remark_history").DbBind("sales.RawTrade.getRemarkHistoryByTradeId", tradeId);
                    break;
                case "virtual_trade_list":
                    el.Q("#virtual_trade_list").DbBind("setting.strategy.VirtualWarehouse.queryVirTradeByTradeId", tradeId);
                    break;
                case "note_list":
                    // The note query receives the leading argument 1 and the task query below
                    // receives 0, each placed before the trade id.
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 1, tradeId);
                    break;
                case "task_list":
                    el.Q("#task_list").DbBind("oa.Task.getBySales", 0, tradeId);
                    break;
                case "logistics_list":
                    el.Q("#logistics_list").DbBind("sales.TradeQuery.getLogisticsOrderList", tradeId);
                    break;
                case "trade_log":
                    el.Q("#log_list").DbBind("sales.TradeQuery.getLog", tradeId);
                    break;
                case "fx_provider":
                    el.Q("#fx_provider_list").DbBind("sales.TradeQuery.queryProviderList", tradeId);
                    break;
                case "fx_detail":
                    el.Q("#fx_detail_list").DbBind("sales.RawTrade.getRawTradeOrderExtend", tradeId);
                    break;
                case "daifa_list":
                    el.Q("#daifa_list").DbBind("sales.TradeQuery.queryTradeDaiFaList", tradeId);
                    break;
            }
        }

        /*******************************************
        * 订单关联客服新建菜单项
        *******************************************/
        [Command("#mnu_new_goods_servicecase")]
        void OnClickNewGoodsServicecase()
        {
            // A goods row must be checked. Shop, customer and warehouse then come from the checked
            // trade row.
            Element tradePar = Q("#trade_list > tr:checked:not([hidden])");

            Element goodsPar = Q("#goods_list > tr:checked:not([hidden])");
            if (goodsPar == null)
            {
                Alert("请选择订单货品");
                return;
            }

            TaskParams param = new TaskParams();

            param.orderType = 1;//订单类型   1.订单  2.出库单

            param.orderID = tradePar.RecId();
            param.orderNO = tradePar.Field("trade_no").StringValue;
            param.shopID = tradePar.GetData("shop_id", 0);
            param.shopName = tradePar.Field("shop_name").StringValue;
            param.objectId = tradePar.GetData("customer_id", 0);
            // The buyer nick is fetched from the server by getUnFuzzyInfo instead of being read
            // from the list row.
            param.objectName = (string)DB.Call("sales.TradeQuery.getUnFuzzyInfo", tradePar.RecId(), "buyer_nick", 0, 0, string.Empty);
            param.objectType = 3;
            param.warehouseID = tradePar.GetData("warehouse_id", 0);

            // The case text joins the goods row's merchant code, goods code, name, spec code, spec
            // name and quantity into one line.
            param.textarea = "商家编码:" + goodsPar.Field("spec_no").StringValue + "   货品编码:" + goodsPar.Field("goods_no").StringValue
                + "    货品名称:" + goodsPar.Field("goods_name").StringValue + "    规格码:" + goodsPar.Field("spec_code").StringValue + "    规格名:" + goodsPar.Field("spec_name").StringValue
                + "    数量:" + goodsPar.Field("num").StringValue;

            param.goodsAmount = tradePar.Field("goods_amount").DecimalValue;

            DoModal<NewServiceCaseWindow, TaskParams>(null, param);

        }

        /*******************************************
         * 现款退货子单明细
         *******************************************/
        [Command("#goods_mnu_cash_refund")]
        void OnCashRefund()
        {
            // Only trade type 7 with a status of 95 or above may open the cash refund. The goods
            // rows selected at that moment become the order id list, which may be empty.
            var tradePar = Q("#trade_list > tr:checked:not([hidden])");
            if (tradePar == null)
            {
                Alert("请选择订单");
                return;
            }

            var trade_type = tradePar.GetData("trade_type", 0);
            if (trade_type != 7)
            {
                Alert("非现款销售订单,不可进行现款退货");
                return;
            }

            var status = tradePar.GetData("trade_status", 0);
            if (status < 95)
            {
                Alert("现款销售单据状态错误");
                return;
            }

            int tradeId = tradePar.RecId();
            var orderIds = Q("#goods_list").SelectedRowsId();

            TradeCashRefundParams param = new TradeCashRefundParams
            {
                Type = 2,
                TradeId = tradeId,
                orderIdList = orderIds
            };
            DoModal<SalesTradeCashRefundWindow, TradeCashRefundParams>(null, param);
        }

        /*******************************************
         * 物流轨迹打开，键盘操作
         *******************************************/
        [KeyUp("#trade_list")]
        void OnKeyUp(Element e, KeyArguments evt)
        {
            // Acts only while the fast tracking window is open. Esc closes it, and only up or down
            // arrow keys go on to show the newly selected row's tracking.
            LogisticsTrackfastWindow track = (LogisticsTrackfastWindow)Window.FromName("LogisticsTrackfastWindow");
            if (track != null)
            {
                if (evt.KeyCode == 27)//Esc
                {
                    track.EndDialog(1);
                }
                if (evt.KeyCode != 38 && evt.KeyCode != 40)//上下方向键
                {
                    return;
                }
                // After an arrow key the selected row is the one the cursor moved to, so the
                // tracking follows the keyboard.
                Element first_tr = e.SelectedRow();
                int logistics_id = first_tr.GetData("logistics_id", 0);
                string logistics_no = first_tr.Field("logistics_no").StringValue;
                string phone = first_tr.Field("receiver_mobile").StringValue;//收件人电话取后四位
                // Only the last four digits of the receiver's phone are sent. For example,
                // "13812345678" becomes "5678", and any value of four characters or fewer becomes
                // empty.
                if (phone.Length > 4) phone = phone.Substring((phone.Length - 4), 4);
                else phone = string.Empty;

                LogisticsTrackParams param = new LogisticsTrackParams
                {
                    logisticsId = logistics_id,
                    logisticsNo = logistics_no,
                    phone = phone
                };

                // An empty logistics number alerts and closes the tracking window instead of
                // showing it.
                if (logistics_no == string.Empty)
                {
                    Alert("物流单号为空或对应出库单未出库");
                    track.EndDialog(1);
                    return;
                }
                track.Init(param);
                track.ShowWindow(1);//打开新窗口
            }
        }

        /*******************************************
         * 单击打开物流轨迹窗口
         *******************************************/
        [MouseClick("#trade_list > tr > td[field=logistics_no]")]
        void OnLogisticsTrace(Element e, MouseArguments evt)
        {
            // Responds only to clicks on the cell's icon. Clicks elsewhere in the logistics cell
            // do nothing.
            if (!evt.IsOnIcon) return;

            string logistics_no = e.StringValue;
            if (logistics_no == string.Empty)
            {
                Alert("物流单号为空或对应出库单未出库");
                LogisticsTrackfastWindow track = (LogisticsTrackfastWindow)Window.FromName("LogisticsTrackfastWindow");
                if (track != null)
                {
                    track.EndDialog(1);/*物流号为空时关闭快速轨迹窗口*/
                }
                return;
            }
            // Shop and logistics ids come from the parent row. The phone is cut to its last four
            // digits, as in OnKeyUp.
            int shop_id = e.Parent.GetData("shop_id", 0);
            int logistics_id = e.Parent.GetData("logistics_id", 0);
            string phone = e.Parent.Field("receiver_mobile").StringValue;//收件人电话取后四位
            if (phone.Length > 4) phone = phone.Substring((phone.Length - 4), 4);
            else phone = string.Empty;

            LogisticsTrackParams param = new LogisticsTrackParams
            {
                logisticsId = logistics_id,
                logisticsNo = logistics_no,
                phone = phone
            };
            var result = (IDictionary<string, object>)DB.Call("statistic.GoodsSendStatistic.queryLogisticsAppointByShop", shop_id, logistics_id);
            if (result != null)
            {
                // A missing trace_type counts as 3. Any other value switches the tracking request
                // to type 1.
                int delivery_type_cfg = (int)result.GetValue("trace_type", 3);
                if (delivery_type_cfg != 3) {
                    param.type = 1;
                }
            }
            OpenNewWindow.Show<Dictionary<string, object>>(this, param);
        }

        /*******************************************
          * 重新推送补发订单发货备注
          *******************************************/
        [Command("#mnu_reissue_trade_consigned_upload_remark")]
        [Click("#mnu_reissue_trade_consigned_upload_remark")]
        void OnCommandReissueTradeConsignedUpLoadRemark()
        {
            // Both the menu command and a click on the same id run this. At least one order must
            // be selected.
            var tradeIds = Q("#trade_list").SelectedRowsId();
            int tids_num = tradeIds.Count;

            if (tids_num == 0)
            {
                Alert("请选择订单");
                return;
            }

            // Any failures returned are shown keyed by order_id. The list is refreshed either way.
            IList err = (IList)DB.Call("sales.TradeQuery.batchReissueTradeConsignedUploadRemarkManual", tradeIds);
            if (err != null && err.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "回传补发订单发货备注失败原因",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no", "订单编号"},
                        {"error", "错误原因"}
                    },
                    Rows = err
                });
            }
            Q("#trade_list").DbRefresh();
        }

        /*******************************************
        * 取消分单
        *******************************************/
        [Command("#mnu_daifa_cancel_distribute")]
        void OnDaifaCancelDistribute()
        {
            // A cancel reason must be entered. Cancelling the text dialog stops before any server
            // call.
            var tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                Alert("请选择要取消分单的订单");
                return;
            }
            TextInput TxtInput = new TextInput
            {
                Title = "请输入取消分单的原因:"
            };
            if (DoModal<TextInputWindow, InputField[]>(null, new[] { TxtInput }) != IDOK)
                return;

            var errList = (IList)DB.Call("sales.TradeEdit.tbDaiFaCancelDistribute", tradeIds,TxtInput.Value);
            // The failure list and the ids go to the inherited DeleteTradeAndShowError before the
            // list is reloaded.
            DeleteTradeAndShowError(tradeIds, errList, "取消分单失败原因");
            Q("#trade_list").DbRefresh();
        }

        /*******************************************
        * 发货
        *******************************************/
        [Command("#mnu_daifa_consign")]
        void OnDaifaConsign()
        {
            var tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                Alert("请选择要发货的订单");
                return;
            }
            // Ships the selected dropship orders in one call, and failures go through
            // DeleteTradeAndShowError.
            var errList = (IList)DB.Call("sales.TradeEdit.tbDaiFaDistributeConsign", tradeIds);
            DeleteTradeAndShowError(tradeIds, errList, "代发订单发货失败原因");
            Q("#trade_list").DbRefresh();
        }

        /*******************************************
        * 自动转写改商家仓发货
        *******************************************/
        [Command("#mnu_auto_wms_chg_warehouse_consign")]
        void OnAutoWmsChgWarehouseConsign()
        {
            // Accepts between 1 and 3000 selected orders. For example, 3001 is refused before the
            // warehouse dialog opens.
            var tradeIds = Q("#trade_list").SelectedRowsId();

            if (tradeIds.Count == 0)
            {
                Alert("请选择要改商家仓发货的订单");
                return;
            }

            if (tradeIds.Count > 3000)
            {
                Alert("批量自流转订单改商家仓发货最多支持3000单");
                return;
            }

            AutoWmsChooseWarehouseParams param = new AutoWmsChooseWarehouseParams();
            // The warehouse chosen in the dialog is applied to the batch through
            // AutoWmsChgWarehouseConsign.
            if (DoModal<AutoWmsChooseWarehouseWindow, AutoWmsChooseWarehouseParams>(null, param) == IDOK)
            {
                BatchProcess(tradeIds =>
                {
                    return AutoWmsChgWarehouseConsign(tradeIds, param.WarehouseId);
                }, "确定修改订单的仓库吗？", "订单仓库修改失败原因", false, false, false);
                Alert("修改成功");
            }

        }

        /*******************************************
        * 分销订单调价菜单
        *******************************************/
        [Command("#mnu_batch_adjust_price")]
        void OnGxAdjustPrice()
        {
            var tr = Q("#trade_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }

            // Same gate as the popup menu: only platform 125 or -125, and only statuses above 30.
            int platform = tr.GetData("platform_id", 0);
            if (platform != 125 && platform != -125)
            {
                Alert("非分销订单不允许调整价格");
                return;
            }

            int trade_status = tr.GetData("trade_status", 0);
            if (trade_status <= 30)
            {
                Alert("未审核,未财审的订单不允许调整价格");
                return;
            }
            // The modal receives only the trade id. A success alert follows an OK result.
            if(DoModal<GxPriceAdjustWindow, int>(null, tr.RecId()) == IDOK)
            {
                Alert("价格调整成功");
            }
        }

        /*******************************************
        * 订单分销日志菜单
        *******************************************/
        [Command("#mnu_query_gx_trade_log")]
        void OnCommandQueryGxTradeLog()
        {
            var tr = Q("#trade_list > tr:checked:not([hidden])");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }

            // Statuses below 55, the checked status, are refused.
            var status = tr.GetData("trade_status", 0);
            if (status < 55)
            {
                Alert("订单未审核或者未推送到供销端，无法查看供销端日志");
                return;
            }

            // 倒计时
            string CountDownTime = tr.Field("consign_time_countdown").StringValue;

            // The countdown is passed as the displayed text from the row, not as a parsed time.
            GxTradeLogParams param = new GxTradeLogParams
            {
                TradeId = tr.RecId(),
                ConsignTimeCountdown = CountDownTime
            };

            if (DoModal<GxTradeLogWindow, GxTradeLogParams>(null, param) == IDOK)
            {

            }
        }


        /// <summary>
        /// Follows the same pattern as ChangeWarehouse, with the fixed argument 21 and no force
        /// flag. The loading indicator is cleared in finally.
        /// </summary>
        protected IList AutoWmsChgWarehouseConsign(List<int> tradeIds, int warehouseId) {
            onLoading(tradeIds.Count);
            using (DB.Protect(true, 300000))
            {
                try
                {
                    return (IList)DB.Call("sales.TradeEdit.changeAutoWmsWarehouseConsign", 21, tradeIds, warehouseId);
                }
                finally
                {
                    unLoading();
                }
            }
        }

        /*******************************************
        * 订单打印备注导入
        *******************************************/
        [Click("[import_code='print_remark_update'] button")]
        void OnImportUpdateTradePrintRemark()
        {
            // Runs the import on the control that OnLoad shows only when the import setting is on,
            // passes the result to ShowException, and reloads the list.
            var res = Q("[import_code=print_remark_update]").Xcall("import", 0);
            ShowException(res);
            Q("#trade_list").DbRefresh();
        }
    }
}
