/*
 * Handles the order-list menu commands for batch numbers, planned and periodic delivery times,
 * print and service remarks, service cases, and refunds. Each handler reads the checked rows of
 * #trade_list and checks the selection. It then opens a modal editor or calls a server method
 * through DB.Call. Failures are shown in an ErrorListWindow kept in errorWin, and either the
 * affected rows or the whole list is refreshed. Distribution-order cancellation goes through
 * MakeSalesTradeUnCheck; its error window can call it again through unCancelErrorHandle with the
 * force flag and a password from GetForceCheckoutPwd. The two buildSpecInfoList overloads turn
 * selector results into per-line dictionaries through buildSpecInfo.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    abstract partial class TradeEditableWindow : BaseWindow<Dictionary<string, object>>
    {
        /**
        * 订单-批次号修改
        */
        [Htmlayout.Command("#mnu_to_batch_no")]
        private void OnSetBatchNo(Htmlayout.Element e)
        {
            // Takes the first checked row that is not hidden, and its warehouse_id becomes the
            // reference warehouse for the whole batch. With nothing checked, the command returns
            // without any message.
            Htmlayout.Element selected = Q("#trade_list > tr:checked:not([hidden])");
            if (selected == null)
            {
                return;
            }
            // The id list from SelectedRowsId is what the editors receive. The count check covers
            // the case where a checked row element exists but no ids come back.
            List<int> tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            int warehouseId = selected.GetData("warehouse_id", 0).ToInteger();
            //检验是否所选中的订单归属同一仓库
            bool multipleWarehouse = false;
            // Visits every checked visible row and sets the flag on the first warehouse that
            // differs from the reference. ForEach has no break, so the early return skips the rest
            // cheaply. Example: rows in warehouses 5, 5, 7 set the flag at the third row, and the
            // command stops before any server call.
            Q("#trade_list").ForEach((element) =>
            {
                if (multipleWarehouse)
                {
                    return;
                }
                if (warehouseId != element.GetData("warehouse_id", 0))
                {
                    multipleWarehouse = true;
                    return;
                }
            }, "tr:checked:not([hidden])");
            if (multipleWarehouse)
            {
                Alert("有多个仓库的订单，请按照单一仓库进行指定", false, "旺店通ERP旗舰版");
                return;
            }
            // The warehouse record's type picks the path: type 1 uses the inner-warehouse batch
            // editor, and every other type asks the server which editor applies.
            IDictionary warehouseInfo = (IDictionary)DB.Call("setting.Warehouse.getWarehouseById", warehouseId);
            int warehouseType = warehouseInfo["type"].ToInteger();
            if(warehouseType==1)
            {
                // stockoutOpenBatch is a window-level setting; without it, inner-warehouse batch
                // assignment is refused before any dialog opens.
                if(!stockoutOpenBatch)
                {
                    Alert("未开启内仓销售出库允许批次指定配置，请在系统设置-仓库设置开启", false, "旺店通ERP旗舰版");
                    return;
                }
                TradeAddBatchExpireParams param = new TradeAddBatchExpireParams() { TradeIdList = tradeIds, WarehouseId = warehouseId };
                // Unless the local config flag is_alert_batch_tips is true, a tips dialog is shown
                // first. Its result is ignored, so the inner-warehouse editor still opens
                // afterwards.
                bool isAlert = LDB.Cfg.Get("is_alert_batch_tips", false);
                if (!isAlert)
                {
                    DoModal<NotTipsWindow, TradeAddBatchExpireParams>(null, param);
                }
                if (DoModal<TradeAddBatchExpireInnerWindow, TradeAddBatchExpireParams>(null, param) == IDOK)
                {
                    Alert("保存成功", false, "旺店通ERP旗舰版");
                }
            }
            else
            {
                // 判断订单列表中是否存在开启库位管理或批次效期管理的订单
                bool batchExpCheck = (bool)DB.Call("sales.TradeCheck.checkWarehouse", warehouseId);
                // The batch/expiry editor is used only when the server reports such management for
                // the warehouse and useOldBatchNo is off. Otherwise the plain batch-number window
                // opens with just the id list, and no warehouse id is passed.
                if (batchExpCheck && !useOldBatchNo)
                {
                    TradeAddBatchExpireParams param = new TradeAddBatchExpireParams() { TradeIdList = tradeIds, WarehouseId = warehouseId };
                    if (DoModal<TradeAddBatchExpireWindow, TradeAddBatchExpireParams>(null, param) == IDOK)
                    {
                        Alert("保存成功", false, "旺店通ERP旗舰版");
                    }                    
                }
                else
                {
                    if (DoModal<TradeAddBatchNoWindow, List<int>>(null, tradeIds) == IDOK)
                    {
                        Alert("保存成功", false, "旺店通ERP旗舰版");
                    }
                }
            }
        }


        /**
         * 订单-删除批次
         */
        [Htmlayout.Command("#mnu_delete_batch_no")]
        private void OnDeleteBatchNo(Htmlayout.Element e)
        {
            Htmlayout.Element selected = Q("#trade_list > tr:checked:not([hidden])");
            if (selected == null)
            {
                return;
            }
            List<int> tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            // At most 100 orders per deletion; selecting 101 is rejected before any warehouse
            // lookup or server call.
            if (tradeIds.Count > 100)
            {
                Alert("订单数量不能超过100单", false, "旺店通ERP旗舰版");
                return;
            }

            //批量删除订单批次接口
            ArrayList errorList = new ArrayList();
            // Each order's own warehouse type picks the server method. Unlike batch
            // assignment, mixed warehouses are not checked here.
            int warehouseId = selected.GetData("warehouse_id", 0).ToInteger();
            // The first row's warehouse is looked up once here and pre-seeded into the cache
            // below, so the scan does not fetch it again.
            IDictionary warehouseInfo = (IDictionary)DB.Call("setting.Warehouse.getWarehouseById", warehouseId);
            int warehouseType = warehouseInfo["type"].ToInteger();
            Dictionary<int, int> warehouseTypes = new Dictionary<int, int> { [warehouseId] = warehouseType };
            Dictionary<int, int> tradeTypes = new Dictionary<int, int>();
            // Builds a trade id to warehouse type map, caching by warehouse id, so each distinct
            // warehouse costs one server call. Example: 30 checked rows across 2 warehouses make 2
            // lookups in total.
            Q("#trade_list").ForEach((element) =>
            {
                int rowWarehouseId = element.GetData("warehouse_id", 0).ToInteger();
                int rowType;
                if (!warehouseTypes.TryGetValue(rowWarehouseId, out rowType))
                {
                    rowType = ((IDictionary)DB.Call("setting.Warehouse.getWarehouseById", rowWarehouseId))["type"].ToInteger();
                    warehouseTypes[rowWarehouseId] = rowType;
                }
                tradeTypes[element.RecId()] = rowType;
            }, "tr:checked:not([hidden])");
            // Ids with no mapped type fall back to the first row's warehouse type. Type 1 orders
            // go to clearTradeBatch and all others to deleteBatchNo, so one command can call both
            // methods.
            List<int> innerTradeIds = tradeIds.Where(id => (tradeTypes.ContainsKey(id) ? tradeTypes[id] : warehouseType) == 1).ToList();
            List<int> otherTradeIds = tradeIds.Where(id => !innerTradeIds.Contains(id)).ToList();
            if (innerTradeIds.Count > 0)
            {
                // A null result from either call counts as no errors; rows from both calls are
                // merged into one error list.
                errorList.AddRange((IList)DB.Call("sales.TradeCheck.clearTradeBatch", innerTradeIds) ?? new ArrayList());
            }
            if (otherTradeIds.Count > 0)
            {
                errorList.AddRange((IList)DB.Call("sales.TradeCheck.deleteBatchNo", otherTradeIds) ?? new ArrayList());
            }
            
            // Any error row, even with other orders deleted, shows the error window instead of the
            // success alert, and the list is not refreshed on either outcome.
            if (errorList != null && errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "删除批次失败原因",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList(){
                        {"order_no", "订单编号"},
                        {"error", "错误原因"}
                    },
                    Rows = errorList,
                });
                return;
            }

            Alert("删除成功", false, "旺店通ERP旗舰版");
        }

        /**
         * 订单-签入
         */
        [Htmlayout.Click("#btn_checkin")][Htmlayout.Command("#mnu_checkin")]
        private void OnChgTradeCheckIn(Htmlayout.Element e, Htmlayout.BehaviorArguments evt)
        {
            // BatchProcess hands the selected ids to Checkin; an empty string is passed where the
            // refund commands pass their confirmation text.
            BatchProcess((List<int> tradeIds) =>
            {
                return Checkin(tradeIds);
            },string.Empty, "订单签入失败原因", false, false, isNeedRefreshSetting);
        }

        /**
         * 订单-延迟发货时间
         */
        [Htmlayout.Command("#mnu_set_delay_to_time")]
        protected void SetDelayTime(Htmlayout.Element e, Htmlayout.BehaviorArguments evt)
        {
            List<int> ids = Q("#trade_list").SelectedRowsId();
            int cnt = ids.Count;
            if (cnt == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            // The clicked item's type attribute chooses the input: 0 asks for an absolute
            // date-time, and any other value asks for a number of days from now.
            int type = evt.Target.AttrInt("type", 0);
            string delayToTime = string.Empty;
            if (type == 0)
            {
                DateTimeInput input = new DateTimeInput { Title = "请输入预计发货时间:" };
                if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) != IDOK)
                {
                    return;
                }
                delayToTime = input.Value.ToString();
                string nowDate = (DateTime.Now.ToString("yyyy-MM-dd 00:00:00"));
                // The date is checked by plain string comparison against today's midnight text.
                // Any time today passes, and earlier values are rejected. This holds only while
                // the entered value's text sorts as year-month-day.
                if (delayToTime.CompareTo(nowDate) < 0)
                {
                    Alert("设置计划发货时间不能早于今天", false, "旺店通ERP旗舰版");
                    return;
                }
            }
            else
            {
                DecimalInput input = new DecimalInput()
                {
                    Title = "请输入按当前时间延时发货天数:"
                };
                if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }) != IDOK)
                {
                    return;
                }
                // Zero or negative day counts are rejected. Fractions are allowed and go through
                // AddDays: 1.5 days from now adds 36 hours.
                if(input.Value <= 0)
                {
                    Alert("延时发货天数必须大于0", false, "旺店通ERP旗舰版");
                    return;
                }
                DateTime currentTime = DateTime.Now;
                // This path writes fractional seconds after a colon, while the absolute-date path
                // sends the input's own ToString text.
                delayToTime = currentTime.AddDays((double)input.Value).ToString("yyyy-MM-dd HH:mm:ss:ffff");
            }

            // The stock question only sets a flag: declining still sets the delay, with
            // releaseStock false.
            bool releaseStock = false;
            if (Confirm("是否释放订单的占用库存?", "旺店通ERP旗舰版"))
            {
                releaseStock = true;
            }
            // autoUpdate is true only when the window handles status 30; it is passed on to
            // BatchProcessSuccess.
            bool autoUpdate = tradeStatusToHandle == 30;
            BatchProcessSuccess((List<int> tradeIds) =>
            {
                // The lambda ignores its tradeIds argument and sends the ids captured when the
                // command started.
                return setDelayToTime(ids, tradeStatusToHandle, delayToTime, releaseStock);
            }, null, "设置预计发货时间失败原因", false, autoUpdate, isNeedRefreshSetting);
        }
        /**
         * 订单-取消延迟发货时间
         */
        [Htmlayout.Command("#mnu_cancel_set_delay_to_time")]
        void cancelDelayTime()
        {
            List<int> ids = Q("#trade_list").SelectedRowsId();
            int cnt = ids.Count;
            if (cnt == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            // This fixed text is sent as the delay time to clear the planned time. releaseStock
            // stays false, so cancelling never releases stock.
            string delayToTime = "0000-00-00";

            bool releaseStock = false;
            if (!Confirm("确定取消计划发货时间?", "旺店通ERP旗舰版"))
            {
                return;
            }
            
            BatchProcessSuccess((List<int> tradeIds) =>
            {
                return setDelayToTime(ids, tradeStatusToHandle, delayToTime, releaseStock);
            }, null, "设置预计发货时间失败原因", false, false, isNeedRefreshSetting);
        }

        /// <summary>
        /// Passes the order status and flags straight to the server method. The returned list is
        /// what BatchProcessSuccess receives from the set and cancel commands, which title it as a
        /// failure list.
        /// </summary>
        protected IList setDelayToTime(List<int> tradeIds, int tradeStatus, string delayToTime, bool releaseStock)
        {
            return (IList)DB.Call("sales.TradePreorder.setDelayTime", tradeIds, tradeStatus, delayToTime, releaseStock);
        }

        /**
         * 订单-修改周期发货时间
         */
        [Htmlayout.Command("#mun_chg_period_deliver_time")][Htmlayout.MouseClick("#mun_chg_period_deliver_time")]
        protected void SetDelayTime()
        {
            List<int> ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            // AutoToPreOrder follows the same status-30 rule as SetDelayTime. The edit itself
            // happens inside the modal, and only an OK close refreshes the selected rows.
            TradePeriodModifyParams editParam = new TradePeriodModifyParams { TradeIds = ids, AutoToPreOrder = tradeStatusToHandle == 30 };
            if (DoModal<TradeModifyDeliverTimeWindow, TradePeriodModifyParams>(null, editParam) == IDOK)
            {
                RefreshSelectedTrades("#trade_list", ids);
            }
        }

        /**
         * 订单-按昵称修改周期发货时间
         */
        [Htmlayout.Command("#mun_chg_period_deliver_time_by_buyer_nick")][Htmlayout.MouseClick("#mun_chg_period_deliver_time_by_buyer_nick")]
        protected void SetDelayTimeByBuyerNick()
        {
            List<int> ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            // Same window as SetDelayTime, with Type = 1 selecting the buyer-nick variant.
            TradePeriodModifyParams editParam = new TradePeriodModifyParams { TradeIds = ids, Type = 1, AutoToPreOrder = tradeStatusToHandle == 30 };
            if (DoModal<TradeModifyDeliverTimeWindow, TradePeriodModifyParams>(null, editParam) == IDOK)
            {
                RefreshSelectedTrades("#trade_list", ids);
            }
        }

        /**
         * 订单-修改周期收件人信息
         */
        [Htmlayout.Command("#mnu_chg_period_receiver")][Htmlayout.MouseClick("#mnu_chg_period_receiver")]
        void OnChangePeriodReceiver()
        {
            List<int> ids = Q("#trade_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            var editParam = new TradePeriodModifyParams { TradeIds = ids };
            if (DoModal<TradeModifyPeriodReceiverWindow, TradePeriodModifyParams>(null, editParam) == IDOK)
            {
                // The modal fills ErrorList on the shared params object. Errors are shown, and the
                // selected rows are refreshed in both cases.
                if (editParam.ErrorList != null && editParam.ErrorList.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "修改周期订单收件信息",
                        Key = "order_id",
                        Head = new CommonUtil.TupleList{
                            {"order_no", "订单编号"},
                            {"error","失败原因"}
                        },
                        DblClick = OnDblClickErrorList,
                        Rows = editParam.ErrorList
                    });
                }
                RefreshSelectedTrades("#trade_list", ids);
            }
        }

        /**
         * 订单-新建客服事务
         */
        [Htmlayout.Command("#mnu_new_servicecase")][Htmlayout.Click("#mnu_new_servicecase")]
        void OnCommandNewServiceCase()
        {
            // Only the first checked visible row is used, even when several are checked.
            Htmlayout.Element td = Q("#trade_list > tr:checked:not([hidden])");
            if (td == null)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            TaskParams arg = new TaskParams();
            arg.orderType = 1;
            arg.orderID = td.RecId();
            arg.orderNO = td.Field("trade_no").StringValue;
            arg.shopID = td.GetData("shop_id", 0);
            arg.shopName = td.Field("shop_name").StringValue;
            arg.objectId = td.GetData("customer_id", 0);
            arg.goodsAmount = td.Field("goods_amount").DecimalValue;
            // The buyer nick is fetched from the server for this order instead of being read from
            // the row.
            arg.objectName = (string)DB.Call("sales.TradeQuery.getUnFuzzyInfoExtra", td.RecId(), "buyer_nick", 0, 0, string.Empty);
            arg.objectType = (int)LorreZo.KefuTask.TASK_TYPE.TASK_OBJECT_TYPE_SHOP;
            arg.warehouseID = td.GetData("warehouse_id", 0);
            DoModal<NewServiceCaseWindow, TaskParams>(null, arg); // 客服事项
        }

        /**
         * 订单-查看客服事物
         */
        [Htmlayout.Command("#mnu_show_servicecase")]
        void OnCommandLookServiceCase()
        {
            Htmlayout.Element td = Q("#trade_list > tr:checked:not([hidden])");
            if (td == null)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            // A null result means the order has no task; the window then stays closed.
            var taskInfo = (IDictionary<string, object>)LorreZo.Model.DB.Call("oa.Task.queryByTradeId", td.RecId(), 1);
            if (taskInfo == null)
            {
                Alert("当前订单不存在事务", false, "旺店通ERP旗舰版");
                return;
            }
            TaskParams arg = new TaskParams();
            // Only the image urls and the order id are copied from the task. isNewServiceCase =
            // false makes the same window open an existing case.
            arg.imageUrls = taskInfo["image_urls"].ToString();
            arg.orderID = taskInfo["order_id"].ToInteger();
            arg.orderType = 1;
            arg.isNewServiceCase = false;
            DoModal<NewServiceCaseWindow, TaskParams>(null, arg); // 客服事项
        }

        /**
         * 订单-添加打印备注
         */
        [Htmlayout.Command("#mnu_print_remark_set")][Htmlayout.MouseClick("#mnu_print_remark_set")]
        void OnSetPrintRemark()
        {
            List<int> tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            // BatchForce runs the delegate with a force password, which travels to the remark
            // window in the params together with the handled status.
            this.BatchForce(delegate (string forcePwd)
            {
                var input = new TradeRemarkParams
                {
                    Status = tradeStatusToHandle,
                    TradeIds = tradeIds,
                    BatchForcePwd = forcePwd,
                    isSuperAdd = true,
                };
                if (DoModal<TradePrintRemarkWindow, TradeRemarkParams>(null, input) == IDOK)
                {
                    if(input.Errorlist!=null&&input.Errorlist.Count>0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "打印备注修改失败原因",
                            Key = "order_id",
                            Head = new CommonUtil.TupleList{
                                {"order_no", "订单编号"},
                                {"error","错误原因"}
                            },
                            Rows = input.Errorlist
                        });
                    }
                    // Rows are refreshed one by one when the refresh setting is off or the batch
                    // is within DEFAULT_REFRESH_TRADE_MAX_COUNT. Larger batches reload the whole
                    // list.
                    if (!isNeedRefreshSetting || tradeIds.Count <= DEFAULT_REFRESH_TRADE_MAX_COUNT)
                    {
                        RefreshSelectedTrades("#trade_list", tradeIds);
                    } else
                    {
                        Q("#trade_list").DbRefresh();
                    }
                }
            });
        }

        /**
         * 订单-添加客服备注
         */
        [Htmlayout.Command("#mnu_cs_remark_set")][Htmlayout.MouseClick("#mnu_cs_remark_set")]
        void OnSetCSRemark()
        {
            List<int> tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            this.BatchForce(delegate (string forcePwd)
            {
                var input = new TradeRemarkParams
                {
                    Status = tradeStatusToHandle,
                    TradeIds = tradeIds,
                    BatchForcePwd = forcePwd,
                    isSuperAdd = true,
                };
                if (DoModal<TradeCsRemarkWindow, TradeRemarkParams>(null, input) == IDOK)
                {
                    if (input.Errorlist != null && input.Errorlist.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "客服备注修改失败原因",
                            Key = "order_id",
                            Head = new CommonUtil.TupleList{
                                {"order_no", "订单编号"},
                                {"error","错误原因"}
                            },
                            Rows = input.Errorlist
                        });
                    }
                    // Same refresh rule as the print remark command.
                    if (!isNeedRefreshSetting || tradeIds.Count <= DEFAULT_REFRESH_TRADE_MAX_COUNT)
                    {
                        RefreshSelectedTrades("#trade_list", tradeIds);
                    }
                    else
                    {
                        Q("#trade_list").DbRefresh();
                    }
                }
            });
        }

        /**
         * 订单-同意退款
         */
        [Htmlayout.Command("#mnu_agree_refund")][Htmlayout.Click("#mnu_agree_refund")]
        void OnTradeAgreeRefund()
        {
            // Unlike check-in, this asks for confirmation first and passes true as the fourth
            // flag.
            BatchProcess((List<int> tradeIds) =>
            {
                return AgreeRefund(tradeIds);
            }, "确定同意已申请的退款吗?", "同意退款失败列表", true, false, isNeedRefreshSetting);
        }


        /**
         * 订单-拒绝退款
         */
        [Htmlayout.Command("#mnu_reject_refund")][Htmlayout.Click("#mnu_reject_refund")]
        void OnTradeRejectRefund()
        {
            BatchProcess((List<int> tradeIds) =>
            {
                return RejectRefund(tradeIds);
            }, "确定拒绝已申请的退款吗?", "拒绝退款失败列表", true, false, isNeedRefreshSetting);
        }

        /// <summary>
        /// 退款
        /// </summary>
        [Htmlayout.Command("#mnu_refund")][Htmlayout.Click("#mnu_refund")]
        void OnTradeRefund()
        {
            // Collects checked non-header rows along with their distinct platform ids. Hidden
            // checked rows are included here, unlike in the batch-number commands.
            List<int> tradeIds = new List<int>();
            List<Htmlayout.Element> trs = new List<Htmlayout.Element>();
            HashSet<int> platformIds = new HashSet<int>();
            Q("#trade_list").ForEach(element =>
            {
                int id = element.RecId();
                tradeIds.Add(id);
                platformIds.Add(element.GetData("platform_id", 0));
                trs.Add(element);
            }, "tr:not(.header):checked");

            if (tradeIds.Count() == 0)
            {
                Alert("请选择订单", false, "旺店通ERP旗舰版");
                return;
            }
            //当订单中含有分销单或线下分销单时，需要弹出取消订单原因选择弹窗。
            bool isFx = platformIds.Contains(FxUtils.platformId);
            bool isOfflineFx = platformIds.Contains(FxUtils.offlinePlatformId);
            bool isContainFx = isFx || isOfflineFx;
            // A batch holding a distribution platform id must contain only that one platform id.
            // Example: ids {fx} pass; {fx, 3} are rejected; fx and offline fx together also count
            // as two and are rejected.
            if (isContainFx && platformIds.Count > 1)
            {
                Alert("分销订单只能单独一批取消", false, "旺店通ERP旗舰版");
                return;
            }
            this.BatchForce(delegate (string forcePwd)
            {
                if (isContainFx)
                {
                    ReasonSelectParams arg = new ReasonSelectParams
                    {
                        Title = "取消订单原因",
                        Type = OPER_REASON_TYPE.CANCEL_FX_TRADE,
                        AllowZero = true
                    };
                    // The reason dialog accepts a zero reason (AllowZero); closing it any other
                    // way than OK aborts without a server call.
                    if (DoModal<ReasonSelectWindow, ReasonSelectParams>(null, arg) != IDOK)
                    {
                        return;
                    }
                    int reasonId = arg.ReasonID;
                    // Distribution orders skip the confirm prompt and go through
                    // MakeSalesTradeUnCheck, whose error window offers a force-cancel button.
                    this.MakeSalesTradeUnCheck(tradeIds, trs, forcePwd, reasonId, false, string.Empty);
                    return;
                }
                if (!Confirm("确定进行退款/取消操作?", "旺店通ERP旗舰版"))
                {
                    return;

                }

                IList result = null;
                // The ordinary path sends reason 0, no force and an empty cancel password.
                result = (IList)DB.Call("aftersales.refund.Refund.batchCreateInsaleRefund", tradeIds, forcePwd, false, 0, false, string.Empty);
                
                // tradeIdsResult is the same list object as tradeIds, so removing failed ids also
                // shrinks tradeIds.
                List<int> tradeIdsResult = tradeIds;
                // Under 10 orders, the successful rows are destroyed in place; 10 or more reload
                // the list from the database. Example: 3 orders with 1 error row destroys 2 rows
                // and leaves the failed one.
                if (tradeIds.Count < 10)
                {
                    if (result.Count > 0)
                    {
                        List<CommonUtil.OrderedDictionary<string, object>> errors = result.Cast<CommonUtil.OrderedDictionary<string, object>>().ToList();
                        errors.ForEach(o =>
                        {
                            tradeIdsResult.Remove(o.GetValue("id").ToInteger());
                        });
                    }

                    trs.ForEach(o =>
                    {
                        if (tradeIdsResult.Contains(o.RecId()))
                        {
                            o.Destroy(true, true);
                        }
                    });
                } else
                {
                    Q("#trade_list").DbRefresh();
                }
               
                // Failures show an error window keyed by id with no force button; success gives no
                // message.
                if (result != null && result.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "退款失败原因列表",
                        Key = "id",
                        Head = new CommonUtil.TupleList{
                                    { "no", "订单编号" },
                                    { "error", "错误原因" }
                        },
                        Rows = result
                    });
                }
            });
        }

        private void MakeSalesTradeUnCheck(List<int> tradeIds, List<Htmlayout.Element> trs, string forcePwd, int reasonId, bool isForce, string cancelPwd)
        {
            IList result = null;
            // The server call runs inside DB.Protect(false, 180000); the using block disposes it
            // as soon as the call returns.
            using (DB.Protect(false, 180000))
            {
                result = (IList)DB.Call("aftersales.refund.Refund.batchCreateInsaleRefund", tradeIds, forcePwd, false, reasonId, isForce, cancelPwd);
            }
            // Same list as tradeIds, so on a force retry the failed ids are removed from the
            // selectedIds list built by unCancelErrorHandle.
            List<int> tradeIdsResult = tradeIds;
            // Same removal rule as the ordinary refund: fewer than 10 ids destroys successful rows
            // in place; otherwise the list reloads.
            if (tradeIds.Count < 10)
            {
                if (result.Count > 0)
                {
                    List<CommonUtil.OrderedDictionary<string, object>> errors = result.Cast<CommonUtil.OrderedDictionary<string, object>>().ToList();
                    errors.ForEach(o =>
                    {
                        tradeIdsResult.Remove(o.GetValue("id").ToInteger());
                    });
                }

                trs.ForEach(o =>
                {
                    if (tradeIdsResult.Contains(o.RecId()))
                    {
                        o.Destroy(true, true);
                    }
                });
            }
            else
            {
                Q("#trade_list").DbRefresh();
            }
            // The window adds a force-cancel button. Its click handler calls unCancelErrorHandle
            // with the same row elements, batch password and reason, so a retry can destroy rows
            // from the first attempt.
            if (result != null && result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "退款失败原因列表",
                    Buttons = new CommonUtil.TupleList{
                        {"btn_force_uncancel",   "强制取消"}
                    },
                    Key = "id",
                    Head = new CommonUtil.TupleList{
                                { "no", "订单编号" },
                                { "error", "错误原因" }
                    },
                    Click = new Action<Htmlayout.Window, string>((self, btn) =>
                    {
                        unCancelErrorHandle(self, btn, trs, forcePwd, reasonId);
                    }),
                    Rows = result
                });
                return;
            }
            else
            {
                // When everything succeeds, any error window still open, such as the one a force
                // retry came from, is hidden.
                if(errorWin!=null)
                {
                    errorWin.Hide();
                }
            }
        }

        // 处理退款失败弹窗
        private void unCancelErrorHandle(Htmlayout.Window self, string btnId, List<Htmlayout.Element> trs, string forcePwd,int reasonId)
        {
            switch (btnId)
            {
                case "btn_force_uncancel":
                    {
                        // Only error rows checked in the error window are retried, not the whole
                        // original batch.
                        List<int> selectedIds = self.Q("#error_list").SelectedRowsId(true);
                        if (selectedIds.Count == 0)
                        {
                            self.Alert("请选择订单", false, "旺店通ERP旗舰版");
                            return;
                        }
                        string alertContent = "确定强制取消？强制取消奇门来源供销订单时，请务必确认奇门分销端已同意取消订单";
                        if (!Confirm(alertContent, "旺店通ERP旗舰版"))
                        {
                            return;
                        }
                        // An empty result means the force-cancel password setting is off, and the
                        // retry stops. Cancelling the password dialog throws from
                        // GetForceCheckoutPwd, and nothing here catches it.
                        string forceCancelPwd = GetForceCheckoutPwd();
                        if (forceCancelPwd.CompareTo(string.Empty) == 0)
                        {
                            Alert("请先在设置中维护强制取消密码", false, "旺店通ERP旗舰版");
                            return;
                        }
                        // Calls back into MakeSalesTradeUnCheck with isForce true; its new error
                        // window replaces errorWin, and full success hides the current one.
                        MakeSalesTradeUnCheck(selectedIds,trs,forcePwd, reasonId, true, forceCancelPwd);
                        break;
                    }
            }
        }


        protected string GetForceCheckoutPwd()
        {
            // The server setting is read once and cached in the nullable field, so later calls
            // skip the query while the field stays set.
            if (forceCancelPwdOpen == null)
            {
                forceCancelPwdOpen = (bool)DB.Call("setting.SysSetting.isSet", "order_force_cancel_pwd");
            }
            if (!forceCancelPwdOpen.Value)
            {
                return string.Empty;
            }
            TextInput pwd = new TextInput { Title = "请输入强制取消密码:", Password = true };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { pwd }) == IDOK)
            {
                return pwd.Value;
            }
            // Cancelling the password dialog throws a plain Exception instead of returning a
            // value.
            throw new Exception();
        }


        /**
        * 线下退款
        */
        [Htmlayout.Command("#mnu_offline_refund")]
        [Htmlayout.Click("#mnu_offline_refund")]
        void OnTradeNonGuaranteeRefund()
        {
            List<int> tradeIds = new List<int>();
            List<Htmlayout.Element> trs = new List<Htmlayout.Element>();
            Q("#trade_list").ForEach(element =>
            {
                // Distribution orders are skipped without a message; if only those are checked,
                // the alert below asks for non-distribution orders.
                bool isFx = FxUtils.isFx(element.GetData("platform_id", 0));
                if (!isFx)
                {
                    int id = element.RecId();
                    tradeIds.Add(id);
                    trs.Add(element);
                }
            }, "tr:not(.header):checked");

            if (tradeIds.Count() == 0)
            {
                Alert("请选择订单(非系统供销单)", false, "旺店通ERP旗舰版");
                return;
            }
            if (!Confirm("确定进行线下退款操作?", "旺店通ERP旗舰版"))
            {
                return;
            }

            IList result = null;
            using (DB.Protect(false, 180000))
            {
                // The handled status goes to the server with the ids, inside the same DB.Protect
                // scope used for refund cancellation.
                result = (IList)DB.Call("sales.TradeEdit.offlineRefund", tradeStatusToHandle, tradeIds);
            }
            // On any failure the list is not refreshed; double-clicking an error row is handled by
            // OnDblClickErrorList.
            if (result != null && result.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "线下退款失败原因",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList{
                                { "order_no", "订单编号" },
                                { "error", "错误原因" }
                    },
                    DblClick = OnDblClickErrorList,
                    Rows = result
                });
                return;
            }
            //刷新订单列表
            Q("#trade_list").DbRefresh();
        }

        /// <summary>
        /// Builds one line entry; share_amount stays an object so both a server value and a literal
        /// 0 fit.
        /// </summary>
        private Dictionary<string, object> buildSpecInfo(decimal num, bool isGift
            , object share_amount, int new_target_id, int new_target_type, string remark)
        {
            return new Dictionary<string, object>
            {
                ["num"] = num,
                ["remark"] = remark,
                ["amount"] = share_amount,
                ["new_target_id"] = new_target_id,
                ["is_gift"] = isGift,  //is_gift:0表示商品，1表示赠品
                ["new_target_type"] = new_target_type, //：1:表示商品，2：表示组合装，3：表示赠品
            };
        }

        private List<Dictionary<string, object>> buildSpecInfoList(GoodsSuiteSelectParams arg, bool isGift)
        {
            List<Dictionary<string, object>> goodsSpecList = new List<Dictionary<string, object>>();
            // Reads SuiteInfoList, Numbers and Remarks in parallel by index, so Numbers and
            // Remarks need at least as many entries. Each suite costs one server row, and gift
            // lines get amount 0 instead of the server share_amount.
            for(int i = 0; i< arg.SuiteInfoList.Count; i ++)
            {
                Row ret = DB.Row("sales.TradeEdit.getSuiteForSales", arg.SuiteInfoList[i].SuiteId, isGift, arg.Numbers[i], 0);
                // Target type 2 marks a suite line; the suite id becomes new_target_id.
                Dictionary<string, object> info = buildSpecInfo(arg.Numbers[i], isGift, isGift ? 0 : ret["share_amount"], arg.SuiteInfoList[i].SuiteId, 2, arg.Remarks[i]);
                goodsSpecList.Add(info);
            }
            return goodsSpecList;
        }

        private List<Dictionary<string, object>> buildSpecInfoList(OmsGoodsSpecSelectParams arg, bool isGift)
        {
            List<Dictionary<string, object>> goodsSpecList = new List<Dictionary<string, object>>();
            // Same as the suite overload but walks SpecIds, asks the server per spec and marks
            // lines with target type 1.
            for (int i = 0; i < arg.SpecIds.Count; i++)
            {
                Row ret = DB.Row("sales.TradeEdit.getSpecForSales", arg.SpecIds[i], isGift, arg.Numbers[i], 0);
                Dictionary<string, object> info = buildSpecInfo(arg.Numbers[i], isGift, isGift?0 : ret["share_amount"], arg.SpecIds[i], 1, arg.Remarks[i]);
                goodsSpecList.Add(info);
            }
            return goodsSpecList;
        }
    }
}
