/*
 * Runs the pre-order queue screen and its smart transfer-to-check settings dialog.
 * PreOrderQueueWindow extends PreOrderWindow and fixes the handled trade status to 27 on load. It
 * binds the list filters and sends toolbar and menu actions to server procedures through DB.Call,
 * either for the selected row ids or for the current query parameters from getTradeQueryParams.
 * Before opening a dialog, the batch actions ask sales.TradeCheck.getTradeCount how many orders
 * match and stop when the count is zero. IntelligentTransferSettingWindow gets both the selected
 * ids and the query parameters through IntelligentTransferSettingParam, restores its radio choices
 * from LDB.Cfg, and writes them back after some submissions.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "预订单", Style = Style.WS_MAXIMIZEBOX, View = "sales/preorder/preorder_queue.html", Width = 1024, Height = 768)]
    internal class PreOrderQueueWindow : PreOrderWindow
    {
        /// <summary>
        /// Holds the gather window opened by any of the three gather buttons. Each open overwrites
        /// the reference, so OnUnload can end only the one opened most recently.
        /// </summary>
        private Window exportWin;
        private static Dictionary<string, int> eln;

        protected override void OnLoad()
        {
            // This is set before base.OnLoad so the value is already 27 while the base load runs.
            // OnCheckByQuery later passes the same field to queryToCheck.
            tradeStatusToHandle = 27;
            base.OnLoad();
            InitRemarkMask();
            // The config defaults to 0, so the fenxiao raw number field stays hidden unless
            // sys_open_fenxiao_module has been set to a non-zero value.
            if (DB.Cfg.Get("sys_open_fenxiao_module", 0) == 0)
                Q("#fenxiao_raw_no").SetStyleAttr("display", "none", true);
            Q("#reserve_list").Xcall("attach", "sales.TradeQuery.getAvailableReserve");
            Q("#unmerge_list").Xcall("attach", "sales.TradeQuery.queryUnmerge");
            Q("#virtual_trade_list").Xcall("attach", "setting.strategy.VirtualWarehouse.queryVirTradeByTradeId");
            // This runs only when the window was opened with a type argument. The warehouse filter
            // is filled late and loses auto_bind, so the value set below is not overwritten by
            // automatic binding. args["warehouse_id"] is cast with (string), so it must hold a
            // string or null, or the cast throws.
            if (args != null && args.ContainsKey("type"))
            {
                string warehouseId = (string)args["warehouse_id"];
                Q("[qp=warehouse_id]").FillDelay();
                Q("[qp=warehouse_id]").RemoveAttr("auto_bind", true);
                // When no warehouse is given, the ids of all rows from setting.Warehouse.mine are
                // joined with commas. For example, rows 3 and 7 build "3,7,", and the trailing
                // comma is then trimmed to give "3,7".
                if (warehouseId == null || warehouseId == string.Empty)
                {
                    warehouseId = string.Empty;
                    RowSet myWare = DB.Rows("setting.Warehouse.mine");
                    for (int i = 0; i < myWare.Count; i++)
                    {
                        warehouseId = warehouseId + myWare[i]["warehouse_id"] + ",";
                    }
                    // The count guard keeps an empty result as "" instead of calling Substring
                    // with length -1, which would throw.
                    if (myWare.Count != 0)
                    {
                        warehouseId = warehouseId.Substring(0, warehouseId.Length - 1);
                    }
                }
                Q("[qp=warehouse_id]").SetValue(warehouseId, true);
            }
            // The first search runs only after the warehouse filter value has been set, so it
            // already uses that filter.
            OnClickSearch();
            // The notice is deferred by 100 ms so it appears after the screen has loaded. The flag
            // is cleared only when the notice returns IDOK, so closing it any other way shows it
            // again on the next open.
            Window.SetTimeout(() =>
            {
                // 是否第一次打开预订单链接执行显示菜单栏更新提示弹窗
                bool isFirstOpenChangedMenuBar = LDB.Cfg.Get("trade_preorder_queue_first_open_changed_menu_bar", true);
                if (isFirstOpenChangedMenuBar && DoModal<MenubarUpdateNoticeWindow, string>(null, string.Empty) == IDOK)
                {
                    LDB.Cfg["trade_preorder_queue_first_open_changed_menu_bar"] = false;
                }
            }, 100);
        }

        protected override void OnUnload()
        {
            base.OnUnload();
            // A gather window that is still open is ended with code 2 so it does not stay open
            // after this screen unloads.
            if (exportWin != null)
            {
                exportWin.EndDialog(2);
            }
        }

        [DblClickTR("#trade_list>tr")]
        [Command("#mnu_modify")]
        [Click("#btn_modify,#mnu_modify")]
        public void OnNewModifyTrade(Element e)
        {
            // Double-click, menu and button all set giftRightType to 5 before delegating to the
            // shared OnModifyTrade.
            giftRightType = 5;
            OnModifyTrade(e);
        }

        /// <summary>
        /// 退回处理
        /// </summary>
        [Command("#mnu_to_handing")]
        [Click("#mnu_to_handing")]
        private void OnRevertToHanding()
        {
            // BatchProcess passes the chosen trade ids to the lambda, and cancelQueue returns
            // whatever list the server procedure hands back.
            BatchProcess((List<int> tradeIds) =>
            {
                return this.cancelQueue(tradeIds);
            }
            , "确定驳回到处理?", "驳回处理失败", false, true, true);
        }

        /// <summary>
        /// 转审核，步骤1
        /// </summary>
        [MouseClick("#btn_auto_allocate")]
        private void OnAutoAllocate()
        {
            if (!Confirm("确定忽略计划发货时间，自动占用库存并转审核?"))
            {
                return;
            }
            // The true argument here and the false argument in OnAllocateQueuing are the only
            // difference between the two buttons, matching their confirm texts about ignoring or
            // following the planned ship time. The alert only reports that the task was submitted;
            // the list is not refreshed.
            DB.Call("sales.TradePreorder.allocateQueuingStock", true);
            Alert("自动分配库存任务已提交,请稍后查看");
        }

        /// <summary>
        /// 转审核，步骤1（普通订单确认）
        /// </summary>
        [Click("#btn_queue_allocate")]
        private void OnAllocateQueuing()
        {
            if (!Confirm("确定按计划发货时间顺序占用库存并转审核(未到计划发货时间的不会占用)?"))
            {
                return;
            }
            DB.Call("sales.TradePreorder.allocateQueuingStock", false);
            Alert("自动分配库存任务已提交,请稍后查看");
        }

        /// <summary>
        /// Shows the loading indicator sized to the id count and makes the server call inside a
        /// DB.Protect scope. The scope timeout comes from message_pump_delay_exec_time, defaulting
        /// to 300000.
        /// </summary>
        protected IList cancelQueue(List<int> tradeIds)
        {
            onLoading(tradeIds.Count);
            using (DB.Protect(true, DB.Cfg.Get("message_pump_delay_exec_time", 300000)))
            {
                try
                {
                    return (IList)DB.Call("sales.TradePreorder.cancelQueue", tradeIds);
                }
                finally
                {
                    // Because this sits in finally, the loading indicator is cleared even when the
                    // server call throws. The using block then disposes the protect scope.
                    unLoading();
                }
            }
        }

        /// <summary>
        /// 根据筛选条件批量转审核
        /// </summary>
        [Click("#btn_query_to_check")]
        private void OnCheckByQuery()
        {
            if (!Confirm("确定根据筛选条件进行批量转审核(库存不足不会转审核)?"))
                return;
            // Filter-based transfer always uses split type 0 with extract set to true.
            OnCheckByQuery(0, true);
            Alert("筛选转审核任务已提交，请稍后查看");
        }

        [MouseClick("#btn_query_split_to_check")]
        private void OnSplitCheckByQuery()
        {
            // splitNeedExtract gives three outcomes: -1 aborts, 1 means extract, and any other
            // value runs the split transfer without extraction.
            int needExtract = splitNeedExtract(6);
            if (needExtract == -1)
                return;
            bool extract = needExtract == 1;
            OnCheckByQuery(1, extract);
            Alert("筛选拆分转审核任务已提交，请稍后查看");
        }

        /// <summary>
        /// 转入物流等待确认提交事件
        /// </summary>
        [Command("#mnu_turnto_retry_logistics_queue")]
        private void OnTurntoRetryLogisticsQueue()
        {
            // Uses the same BatchProcess pattern as OnRevertToHanding, here with the first flag
            // set to true.
            BatchProcess((List<int> tradeIds) =>
            {
                return this.TurntoRetryLogisticsQueue(tradeIds);
            }
            , "确定将订单转入自动重选物流队列吗?", "自动转入重选物流队列失败原因", true, true, true);
        }

        /// <summary>
        /// 根据条件转审核
        /// </summary>
        /// <param name="splitType">转移方式：0-正常转移,1-拆分转移</param>
        /// <param name="extract">是否按配货品提取</param>
        private void OnCheckByQuery(int splitType, bool extract = false)
        {
            Dictionary<string, object> queryParams = getTradeQueryParams();
            // Sends tradeStatusToHandle (27 from OnLoad), the current filters, a null slot, the
            // split type, a fixed false and the extract flag in that order.
            DB.Call("sales.TradePreorder.queryToCheck", tradeStatusToHandle, queryParams, null, splitType, false, extract);
        }

        [Click("#btn_trade_gather")]
        private void OnClickTradeGather()
        {
            // A null id list opens the gather window with no selection. ShowSelectedGoods is
            // passed as the callback that rebinds this screen's list.
            exportWin = PreOrderGatherWindow.Show(this, null, ShowSelectedGoods);
        }

        [MouseClick("#btn_trade_gather_allocate")]
        private void OnClickTradeGatherAlloc()
        {
            // Allocation runs synchronously inside a DB.Protect scope of 180000, so the gather
            // window opens only after the call returns.
            using (DB.Protect(false, 180000))
            {
                DB.Call("sales.TradePreorder.allocateQueuingStock", false, false);
            }
            exportWin = PreOrderGatherWindow.Show(this, null, ShowSelectedGoods);
        }

        [MouseClick("#btn_select_gather")]
        private void OnClickSelectGather()
        {
            List<int> tradeIds = Q("#trade_list").SelectedRowsId();
            // Selected-gather needs at least one checked row, or it stops with an alert.
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单！");
                return;
            }
            exportWin = PreOrderGatherWindow.Show(this, tradeIds, ShowSelectedGoods);
        }

        /// <summary>
        /// 仓库可见行为
        /// </summary>
        private void ShowSelectedGoods(List<int> ids, int type, object warehouseId)
        {
            Dictionary<string, dynamic> para = new Dictionary<string, dynamic>(); ;
            para.Add("warehouse_id", warehouseId);
            // The gather window calls this with ids, a type and a warehouse id. The list is
            // rebound through bacthQueryLockByIds, with the warehouse id passed as the only named
            // parameter.
            this.Q("#trade_list").DbPageBind("sales.TradePreorder.bacthQueryLockByIds", para, ids, type);
        }

        /// <summary>
        /// 智能转审核按钮
        /// </summary>
        [Click("#btn_intelligent_transfer")]
        private void OnIntelligentTransfer()
        {
            // Both the selected ids and the filter parameters are captured at click time. The
            // dialog later decides which of them to use based on its range choice.
            IntelligentTransferSettingParam param = new IntelligentTransferSettingParam()
            {
                tradeIds = Q("#trade_list").SelectedRowsId(),
                param = getTradeQueryParams(),
            };

            // The list is refreshed only when the dialog ends with IDOK.
            if (this.DoModal<IntelligentTransferSettingWindow, IntelligentTransferSettingParam>(null, param) == IDOK)
            {
                Q("#trade_list").DbRefresh();
            }
        }

        /// <summary>
        /// 批量操作格换仓库/物流/刷新物流仓库/刷新物流/换旗帜、批量去赠品、批量重新比对赠品按钮
        /// </summary>
        [MouseClick("#btn_batch_operate_change_warehouse,#btn_batch_operate_change_logistics,#btn_batch_operate_remove_gift,#btn_batch_operate_refresh_warehouse,#btn_batch_operate_refresh_logistics,#btn_batch_operate_recompute_gift_process,#btn_batch_operate_change_flag")]
        private void OnClickBatchOperateProcess(Element e)
        {
            // The clicked button id chooses the operation code sent to getTradeCount. For example,
            // btn_batch_operate_change_flag gives 11. An unknown id alerts and returns before any
            // server call.
            string type = e.Attr("id");
            int opType = 0;
            switch (type)
            {
                case "btn_batch_operate_change_warehouse":
                    opType = 4;
                    break;
                case "btn_batch_operate_change_logistics":
                    opType = 5;
                    break;
                case "btn_batch_operate_remove_gift":
                    opType = 1;
                    break;
                case "btn_batch_operate_refresh_warehouse":
                    opType = 8;
                    break;
                case "btn_batch_operate_refresh_logistics":
                    opType = 9;
                    break;
                case "btn_batch_operate_recompute_gift_process":
                    opType = 2;
                    break;
                case "btn_batch_operate_change_flag":
                    opType = 11;
                    break;
                default:
                    Alert("操作类型有误");
                    return;
            }
            // 订单状态-排队中
            Dictionary<string, dynamic> queryParams = getTradeQueryParams();
            // Dictionary.Add throws on a duplicate key, so getTradeQueryParams must not already
            // contain trade_status. The value 27 matches tradeStatusToHandle set in OnLoad.
            queryParams.Add("trade_status", 27);
            // 计算总的订单数量
            IDictionary field = (IDictionary)DB.Call("sales.TradeCheck.getTradeCount", queryParams, opType);
            // The count decides whether to continue, and isAsync is passed unchanged into the
            // dialog parameters.
            int tradeCount = field["count"].ToInteger();
            bool isAsync = field["isAsync"].ToBool();
            if (tradeCount == 0)
            {
                Alert("当前查询条件无可操作订单");
                return;
            }

            TradeBatchOperateMainParams param = new TradeBatchOperateMainParams()
            {
                Type = type,
                TradeCount = tradeCount,
                QueryParams = queryParams,
                IsAsync = isAsync
            };
            // The dialog's result is not checked; the list is not refreshed afterwards.
            this.DoModal<TradeBatchOperateMainWindow, TradeBatchOperateMainParams>(null, param);
        }

        /// <summary>
        /// 批量操作添加/替换赠品
        /// </summary>
        [MouseClick("#btn_batch_operate_add_spec_gift,#btn_batch_operate_add_suite_gift")]
        private void OnClickBatchOperateAddGiftProcess(Element e)
        {
            // 订单状态-排队中
            Dictionary<string, dynamic> queryParams = getTradeQueryParams();

            queryParams.Add("trade_status", 27);
            // 计算总的订单数量
            IDictionary field = (IDictionary)DB.Call("sales.TradeCheck.getTradeCount", queryParams, 6);
            int tradeCount = field["count"].ToInteger();
            bool isAsync = field["isAsync"].ToBool();
            if (tradeCount == 0)
            {
                Alert("当前查询条件无可操作订单");
                return;
            }
            string type = e.Attr("id");
            if (type == "btn_batch_operate_add_spec_gift")
            {
                // The spec picker is opened with WarehouseId 0 and the order count. Only after the
                // user confirms a choice does the add-gift dialog open.
                OmsGoodsSpecSelectParams param = new OmsGoodsSpecSelectParams { WarehouseId = 0, isBatchOperate = true, CountNum = tradeCount };
                // 先选择赠品
                if (this.DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param) != IDOK)
                    return;

                int targetId = param.SpecInfo.SpecId;
                // A zero SpecId is treated as no gift chosen, and nothing more happens.
                if (targetId == 0)
                    return;
                TradeAddOrDelGoodsParams addGiftParam = new TradeAddOrDelGoodsParams()
                {
                    targetId = targetId,
                    isGift = true,
                    isSuite = false,
                    queryParams = queryParams,
                    isBatchOperate = true,
                    countNum = tradeCount,
                    isAsync = isAsync
                };
                this.DoModal<TradeAddOrDelGoodsWindow, TradeAddOrDelGoodsParams>(null, addGiftParam);
            }
            else
            {
                // The suite branch mirrors the spec branch but sets isSuite true and reads
                // SuiteInfo.SuiteId, again stopping on 0.
                GoodsSuiteSelectParams param = new GoodsSuiteSelectParams { isBatchOperate = true, CountNum = tradeCount };
                // 先选择赠品
                if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) != IDOK)
                    return;

                int targetId = param.SuiteInfo.SuiteId;
                if (targetId == 0)
                    return;
                TradeAddOrDelGoodsParams addGiftParam = new TradeAddOrDelGoodsParams()
                {
                    targetId = targetId,
                    isGift = true,
                    isSuite = true,
                    isBatchOperate = true,
                    queryParams = queryParams,
                    countNum = tradeCount,
                    isAsync = isAsync
                };
                this.DoModal<TradeAddOrDelGoodsWindow, TradeAddOrDelGoodsParams>(null, addGiftParam);
            }
        }

        /// <summary>
        /// 批量操作-批量换货按钮/智能换仓库
        /// </summary>
        [MouseClick("#btn_batch_operate_replace_goods")]
        private void OnClickBatchOperateReplaceGoods(Element e)
        {
            // 订单状态-排队中
            Dictionary<string, dynamic> queryParams = getTradeQueryParams();
            queryParams.Add("trade_status", 27);
            // 计算总的订单数量
            IDictionary field = (IDictionary)DB.Call("sales.TradeCheck.getTradeCount", queryParams, 7);
            int tradeCount = field["count"].ToInteger();
            bool isAsync = field["isAsync"].ToBool();
            if (tradeCount == 0)
            {
                Alert("当前查询条件无可操作订单");
                return;
            }

            TradeReplaceGoodsParams param = new TradeReplaceGoodsParams()
            {
                WarehouseId = 0,
                isBatchOperate = true,
                isAsync = isAsync,
                Count = tradeCount,
                queryParams = queryParams
            };
            // Failures are shown only when the dialog ends with IDOK and returns a non-empty
            // ErrorList. Double-clicking a row in that list goes to OnDblClickErrorList.
            if (this.DoModal<TradeBatchReplaceGoodsWindow, TradeReplaceGoodsParams>(null, param) == IDOK)
            {
                IList errorList = param.ErrorList;
                if (errorList != null && errorList.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "批量换货失败原因",
                        Key = "order_id",
                        Head = new TupleList { { "order_no", "订单编号" }, { "error", "失败原因" } },
                        DblClick = OnDblClickErrorList,
                        Rows = errorList
                    });
                }
            }
        }

        /// <summary>
        /// 批量修改客服备注
        /// </summary>
        [MouseClick("#btn_batch_operate_change_cs_remark")]
        private void OnClickBatchOperateChangeCsRemark(Element e)
        {
            // 不可操作已导入订单，通过查询筛选条件订单总数
            // 订单状态-排队中
            Dictionary<string, dynamic> queryParams = getTradeQueryParams();
            queryParams.Add("trade_status", 27);
            // 计算总的订单数量
            IDictionary field = (IDictionary)DB.Call("sales.TradeCheck.getTradeCount", queryParams, 10);
            int tradeCount = field["count"].ToInteger();
            bool isAsync = field["isAsync"].ToBool();
            if (tradeCount == 0)
            {
                Alert("当前查询条件无可操作订单");
                return;
            }

            TradeRemarkParams param = new TradeRemarkParams()
            {
                CountNum = tradeCount,
                QueryParams = queryParams,
                isSuperAdd = true,
                isBatchOperate = true,
                isAsync = isAsync
            };
            this.DoModal<TradeCsRemarkWindow, TradeRemarkParams>(null, param);
        }

        /// <summary>
        /// 批量修改打印备注
        /// </summary>
        [MouseClick("#btn_batch_operate_change_print_remark")]
        private void OnClickBatchOperateChangePrintRemark(Element e)
        {
            // 不可操作已导入订单，通过查询筛选条件订单总数
            // 订单状态-排队中
            Dictionary<string, dynamic> queryParams = getTradeQueryParams();
            queryParams.Add("trade_status", 27);
            // 计算总的订单数量
            IDictionary field = (IDictionary)DB.Call("sales.TradeCheck.getTradeCount", queryParams, 10);
            int tradeCount = field["count"].ToInteger();
            bool isAsync = field["isAsync"].ToBool();
            if (tradeCount == 0)
            {
                Alert("当前查询条件无可操作订单");
                return;
            }

            TradeRemarkParams param = new TradeRemarkParams()
            {
                CountNum = tradeCount,
                QueryParams = queryParams,
                isSuperAdd = true,
                isBatchOperate = true,
                isAsync = isAsync
            };
            this.DoModal<TradePrintRemarkWindow, TradeRemarkParams>(null, param);
        }

        /// <summary>
        /// 批量操作处理结果
        /// </summary>
        [MouseClick("#btn_batch_operate_process")]
        private void OnClickBatchOperate_process()
        {
            // Opens the batch result viewer with an empty parameter object and ignores its result.
            TradeIntelProcessResultParams param = new TradeIntelProcessResultParams();
            this.DoModal<TradeIntelProcessResultWindow, TradeIntelProcessResultParams>(null, param);
        }

        [UpdatePopupUI("#mnu_chg_warehouse_logistics")]
        private void OnInitLogisticsMnu(Element e)
        {
            // Rebuilds the warehouse and logistics submenu from the current trade list each time
            // the popup menu is about to show.
            TradeUtils.AppendWarehouseBindLogisticsList(Q("#trade_list"), Q("#mnu_warehouse_logistics_list"));
        }

        public override void webExcMethod(Dictionary<string, object> param = null)
        {
            // Parameters passed from outside are first applied to the filters by fillParams, then
            // the same dictionary drives BindTradeQuery.
            fillParams(param);
            BindTradeQuery(param, null);
        }
    }

    /// <summary>
    /// Carries both possible targets into the settings dialog: the checked trade ids and the filter
    /// parameters.
    /// </summary>
    internal class IntelligentTransferSettingParam
    {
        public List<int> tradeIds;
        public Dictionary<string, object> param;
    }

    [Window(Title = "智能转审核规则", Style = Style.WS_OVERLAPPED, View = "sales/preorder/intelligent_transfer_setting.html", Width = 860, Height = 520)]
    internal class IntelligentTransferSettingWindow : BaseWindow<IntelligentTransferSettingParam>
    {
        protected bool? forceCheckPwdOpen;
        /// <summary>
        /// Holds the failure list opened by the selected-order path. OnUnload ends it and clears
        /// the reference, while HideErrorList only hides it.
        /// </summary>
        protected ErrorListWindow errorWin;

        /// <summary>
        /// These four fields and notImproveExtractMode mirror the local config keys read in OnLoad.
        /// The defaults are 0, 0, 0, 1 and false.
        /// </summary>
        private int opearteArea;
        private int operateIgnoreTime;
        private int operateSplit;
        private int operaeSpliteType = 1;
        private bool notImproveExtractMode;
        protected override void OnLoad()
        {
            // 智能转审核本地配置项
            opearteArea = LDB.Cfg.Get("intelligent_transfer_setting_area_config", 0);
            operateIgnoreTime = LDB.Cfg.Get("intelligent_transfer_setting_ignore_config", 0);
            operateSplit = LDB.Cfg.Get("intelligent_transfer_setting_split_config", 0);
            operaeSpliteType = LDB.Cfg.Get("intelligent_transfer_setting_split_type_config", 1);
            notImproveExtractMode = LDB.Cfg.Get("intelligent_transfer_setting_not_improve_extract_mode_config", false);

            // 执行范围
            this.Q("[name=transfer_area][value=" + opearteArea + "]").SetState(ElementState.STATE_CHECKED, 0, true);
            // 是否忽略发货时间
            this.Q("[name=ignore_time][value=" + operateIgnoreTime + "]").SetState(ElementState.STATE_CHECKED, 0, true);
            // 按货品拆分&拆分方式
            this.Q("[name=split_transfer][value=" + operateSplit + "]").SetState(ElementState.STATE_CHECKED, 0, true);
            // Each stored value picks the radio whose value attribute matches. For example, a
            // stored split type of 2 checks [name=split_type][value=2].
            this.Q("[name=split_type][value=" + operaeSpliteType + "]").SetState(ElementState.STATE_CHECKED, 0, true);
            // 不提升成套发货单概率
            this.Q("#not_improve_extract_mode").SetValue(this.notImproveExtractMode, true);

            // Runs after the radios are restored so the enabled and disabled states match the
            // restored range.
            OnTransferAreaChange();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                // The error window is ended with code 1 and the reference is cleared, so it does
                // not outlive this dialog.
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }

        [ButtonStateChanged("[name='transfer_area']")]
        private void OnTransferAreaChange()
        {
            // Range 0 disables split type and the extract option. It also forces split_transfer to
            // 0: value 1 is disabled and unchecked, then value 0 is checked.
            int areaType = Q("[name=transfer_area]:checked").AttrInt("value", 0);
            if (areaType ==0)
            {
                // 选中预订单对生效范围
                // 拆分转移方式为不按货品拆分，拆分类型为禁用状态
                Q("#split_type").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("[name=split_transfer][value=1]").SetState(ElementState.STATE_DISABLED, 0, true).SetState(0, ElementState.STATE_CHECKED, true);
                Q("[name=split_transfer][value=0]").SetState(ElementState.STATE_CHECKED, 0, true);
                // 不提升成套发货单概率:禁用
                Q("#not_improve_extract_mode").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            else
            {
                // 选中勾选订单:所有拆分转移方式为可点击状态
                Q("[name=split_transfer][value=1]").SetState(0, ElementState.STATE_DISABLED, true);
                // Any other range re-enables split option 1, then lets OnSplitTypeChange set the
                // split type and extract controls from the current split choice.
                this.OnSplitTypeChange();
            }
        }

        [ButtonStateChanged("[name='split_transfer']")]
        private void OnSplitTypeChange()
        {
            // Despite its name, this local reads the split_transfer radio. A value of 0 disables
            // both dependent controls; any other value enables them.
            int areaType = Q("[name=split_transfer]:checked").AttrInt("value", 0);
            if (areaType == 0)
            {
                // 选中不按货品拆分对情况下
                // 拆分类型禁用
                Q("#split_type").SetState(ElementState.STATE_DISABLED, 0, true);
                // 不提升成套发货单概率:禁用
                Q("#not_improve_extract_mode").SetState(ElementState.STATE_DISABLED, 0, true);
                return;
            }
            else
            {
                // 选中拆分类型情况下
                // 拆分类型为可点击状态
                Q("#split_type").SetState(0, ElementState.STATE_DISABLED, true);
                // 不提升成套发货单概率:为可点击状态
                Q("#not_improve_extract_mode").SetState(0, ElementState.STATE_DISABLED, true);
            }
        }

        [Click("#cancel")]
        private void OnCancel()
        {
            // Ends the dialog with code 7 and makes no server call, so the caller's IDOK check
            // does not refresh the list.
            EndDialog(7);
        }

        /// <summary>
        /// 参数设置执行判断逻辑：
        /// 1.执行范围：①预订单对订单生效②勾选订单生效     2.忽略计划发货时间    3.是否按货品拆分    4.拆分种类：①按货品拆分②按数量拆分  
        /// </summary>
        [Click("#confirm")]
        private void OnConfirm()
        {
            int areaType = Q("[name=transfer_area]:checked").AttrInt("value", 0);
            int ignoreTime = Q("[name=ignore_time]:checked").AttrInt("value", 0);
            int splitType = Q("[name=split_transfer]:checked").AttrInt("value", 0);
            int splitVal = Q("[name=split_type]:checked").AttrInt("value", 0);

            // Range 0 ignores the split settings and sends allocateQueuingStock, with true when
            // ignoreTime is 1 and false otherwise. In both cases the settings are saved as split
            // 0, split type 1 and false.
            if (areaType == 0)
            {
                // 预订单配货
                // 意义不大，走原有逻辑执行
                if (ignoreTime == 0)
                {
                    // 按计划发货时间配货
                    if (!Confirm("确定要将所有订单按排队时间占用库存并转审核(未到排队时间的不会占用)?"))
                    {
                        return;
                    }
                    DB.Call("sales.TradePreorder.allocateQueuingStock", false);
                    this.localConfigSet(areaType, ignoreTime, 0, 1, false);
                    Alert("自动分配库存任务已提交,请稍后查看");
                    EndDialog(IDOK);
                    return;
                }
                else
                {
                    // 不按计划发货时间配货
                    if (!Confirm("确定要将所有订单忽略计划发货时间,自动占用库存?"))
                    {
                        return;
                    }
                    DB.Call("sales.TradePreorder.allocateQueuingStock", true);
                    this.localConfigSet(areaType, ignoreTime, 0, 1, false);
                    Alert("自动分配库存任务已提交,请稍后查看");
                    EndDialog(IDOK);
                    return;
                }
            }
            else
            {
                // With no split chosen, splitVal is forced to 0 whatever the split_type radio
                // shows. This keeps the text empty and sends 0 to the server.
                if (splitType == 0)
                {
                    // 选中拆分的情况，配货方式1、2，但是拆分方式为0，不按货品拆分，拆分方式置位空
                    splitVal = 0;
                }

                string typeDesc = string.Empty;
                string ignoreTimeDesc = string.Empty;
                if (ignoreTime == 1)
                {
                    ignoreTimeDesc = "忽略计划发货时间";
                }

                // The confirm text is built from these parts. For example, split 1, split_type 2
                // and ignoreTime 1 give "按数量拆分忽略计划发货时间".
                if (splitVal == 1)
                {
                    typeDesc = "按货品拆分";
                }
                else if (splitVal == 2)
                {
                    typeDesc = "按数量拆分";
                }

                bool notImproveExtractMode = this.Q("#not_improve_extract_mode").BoolValue;
                // Range 1 runs queryToChecks on the filter parameters captured when the dialog
                // opened. This path does not call localConfigSet.
                if (areaType == 1)
                {
                    // 按当前表单查询的订单
                    if (!this.Confirm("确定要根据筛选条件将订单" + typeDesc + ignoreTimeDesc + ",自动占用库存?"))
                        return;
                    DB.Call("sales.TradePreorder.queryToChecks", 27, args.param, null, splitVal, ignoreTime != 0, notImproveExtractMode);
                    Alert("智能转审核任务已提交，请稍后查看");
                    EndDialog(IDOK);
                }
                else
                {
                    // Any other range works on the checked orders and needs at least one of them.
                    if (args.tradeIds == null || args.tradeIds.Count == 0)
                    {
                        Alert("请选择要操作转审核的订单");
                        return;
                    }

                    // 按已勾选的订单进行转移
                    if (!this.Confirm("确定要将所选订单" + typeDesc + ignoreTimeDesc + ",自动占用库存?"))
                        return;
                    // Up to 300 orders run synchronously so failures can be listed here. For
                    // example, 300 ids use moveToCheck, while 301 use asyncMoveToCheck and return
                    // at once.
                    if (args.tradeIds.Count <= 300)
                    {
                        var failResult = DB.Call("sales.TradePreorder.moveToCheck", 27, args.tradeIds, string.Empty, splitVal, ignoreTime != 0, notImproveExtractMode, 1) as IList;
                        // Settings are saved after the call, whether or not any order failed.
                        this.localConfigSet(areaType, ignoreTime, splitType, splitVal, notImproveExtractMode);
                        if (failResult.Count > 0)
                        {
                            // When orders fail, the dialog stays open behind the error list. Its
                            // buttons are routed to ErrorListHandle with the same ignore-time
                            // flag.
                            errorWin = ErrorListWindow.Show(this, new ErrorListParams
                            {
                                Title = "转审核失败",
                                Key = "order_id",
                                Head = new TupleList { { "order_no", "订单编号" }, { "error", "错误原因" } },
                                Buttons = new TupleList { { "btn_check_force", "强制转审核" }, { "btn_split_goods", "按货品拆分转审核" }, { "btn_split_num", "按数量拆分转审核" } },
                                Click = new Action<Window, string>((self, btn) =>
                                {
                                    this.ErrorListHandle(self, btn, ignoreTime != 0);
                                }),
                                Rows = failResult
                            });
                        }
                        else
                        {
                            Alert("转审核成功");
                            EndDialog(IDOK);
                            return;
                        }
                    }
                    else
                    {
                        DB.Call("sales.TradePreorder.asyncMoveToCheck", 27, args.tradeIds, string.Empty, splitVal, ignoreTime != 0, notImproveExtractMode);
                        Alert("转审核任务已提交，请稍后查看");
                        EndDialog(IDOK);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Writes the chosen options back to local config for the next open. The split type is
        /// stored only when it is greater than 0, so a submission with split 0 keeps the earlier
        /// split type choice.
        /// </summary>
        private void localConfigSet(int area, int ignore, int split, int splitType, bool notImproveExtractMode)
        {
            // 保存智能转审核设置结果
            LDB.Cfg["intelligent_transfer_setting_area_config"] = area;
            LDB.Cfg["intelligent_transfer_setting_ignore_config"] = ignore;
            LDB.Cfg["intelligent_transfer_setting_split_config"] = split;
            if (splitType > 0)
            {
                LDB.Cfg["intelligent_transfer_setting_split_type_config"] = splitType;
            }
            LDB.Cfg["intelligent_transfer_setting_not_improve_extract_mode_config"] = notImproveExtractMode;
        }

        /// <summary>
        /// 强制转审核错误列表操作
        /// </summary>
        /// <param name="ignore">是否忽略发货时间</param>
        private void ErrorListHandle(Window self, string btnId, bool ignore)
        {
            // With no rows selected, force transfer applies to every row in the error list after a
            // separate confirm.
            if (btnId == "btn_check_force")
            {
                List<int> ids = self.Q("#error_list").SelectedRowsId(true);
                if (ids.Count == 0)
                {
                    // 没选中就强制转所有的订单
                    ids = self.Q("#error_list").AllRowsId();
                    if (!Confirm("确认要将所有订单强制转审核？"))
                        return;
                }
                else if (!Confirm("确认要将选中订单强制转审核？"))
                    return;
                // A password is requested. Cancelling the prompt returns before any server call.
                string passwd = string.Empty;
                TextInput input = new TextInput()
                {
                    Title = "请输入强制审核密码:",
                    Password = true
                };
                if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) == IDOK)
                {
                    passwd = input.Value;
                }
                else
                {
                    return;
                }
                // The number reported is the id count minus the rows returned. For example, 10 ids
                // with 3 rows returned shows "成功7单".
                IList rows = DB.Call("sales.TradePreorder.moveToCheck", 27, ids, passwd, 0, ignore) as IList;
                Alert("成功" + (ids.Count - rows.Count) + "单");
                EndDialog(IDOK);
                this.HideErrorList();
            }
            else if (btnId == "btn_split_goods" || btnId == "btn_split_num")
            {
                // The goods button maps to split type 1 and the number button to 2. Both are sent
                // with an empty password.
                int splitType = 1;
                if (btnId != "btn_split_goods")
                {
                    splitType = 2;
                }

                List<int> ids = self.Q("#error_list").SelectedRowsId(true);
                if (ids.Count == 0)
                {
                    // 没选中就转所有的订单
                    ids = self.Q("#error_list").AllRowsId();
                    if (!Confirm("确认要将所有订单拆分转审核？"))
                        return;
                }
                else if (!Confirm("确认要将选中订单拆分转审核？"))
                    return;
                IList rows = DB.Call("sales.TradePreorder.moveToCheck", 27, ids, string.Empty, splitType, ignore) as IList;
                Alert("成功" + (ids.Count - rows.Count) + "单");
                // After a split retry the settings dialog ends with IDOK and the error list is
                // hidden.
                EndDialog(IDOK);
                this.HideErrorList();
            }
        }

        /// <summary>
        /// Only hides the window and keeps errorWin set, so OnUnload can still end it later.
        /// </summary>
        private void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }
    }
}
