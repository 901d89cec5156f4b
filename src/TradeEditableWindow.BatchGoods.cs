/*
 * Menu handlers for the trade editing window that add, delete and replace goods, suites and gifts
 * on trades checked in #trade_list, and that recompute gifts. The add and delete handlers share a
 * path: find a checked visible row, block goods-only ids on platforms FxUtils.isFx accepts, pick
 * either that one trade or all selected rows, open a picker modal, apply the change, then refresh
 * the affected rows and #goods_list. Multi-select adds go through OnSave. When OnSave has
 * failures, its error list offers a force button that runs ErrorListHandle, which calls OnSave
 * again with isForce true. Replace and recompute handlers cap the selection size and pass the work
 * to BatchProcess or BatchProcessSuccess, sometimes inside BatchForce, which supplies a force
 * password. Handlers write the shared tradeId and rem* fields before the batch lambdas read them.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using System.Linq;
using System.Collections;

namespace LorreZo.Control
{
    internal abstract partial class TradeEditableWindow : BaseWindow<Dictionary<string, Object>>
    {
        /// <summary>
        /// 添加到组合装
        /// </summary>
        [Command("#mnu_gift_add_suite,#goods_mnu_gift_add_suite,#mnu_goods_add_suite,#goods_mnu_goods_add_suite")]
        private void OnCommandAddGoodsSuite(Element e, BehaviorArguments evt)
        {
            // The selector asks for a checked, non-hidden row of #trade_list; if the lookup yields
            // null, the command ends without any message.
            Element tradeItem = Q("#trade_list > tr:checked:not([hidden])");

            if (tradeItem == null) return;

            // The "multiple" attribute on the event target switches both the picker options and
            // which save path runs after the picker closes.
            bool multiple = evt.Target.AttrExists("multiple");
            string id = e.Attr("id");
            Int32 platformId = tradeItem.GetData("platform_id", 0);
            // For platforms that FxUtils.isFx accepts, only the goods ids (mnu_goods_add_suite and
            // goods_mnu_goods_add_suite) are refused; the gift ids still pass and add suites.
            if (FxUtils.isFx(platformId))//系统供销订单不允许操作货品
            {
                 if (id.Equals("mnu_goods_add_suite") || id.Equals("goods_mnu_goods_add_suite"))
                {
                    Alert("系统供销订单不允许操作货品");
                    return;
                }
            }

            // The shared tradeId field is overwritten with this row's id. A target carrying the
            // "goods" attribute limits the action to this single trade; otherwise every selected
            // row id of #trade_list is used.
            tradeId = tradeItem.RecId();
            List<int> tradeIds;
            if (evt.Target.AttrExists("goods"))
            {
                tradeIds = new List<int>() { tradeId };
            }
            else
            {
                tradeIds = Q("#trade_list").SelectedRowsId();
            }
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            // All five flags follow multiple. Single mode reads one SuiteInfo back from the
            // picker, while multi mode reads SuiteInfoList with a parallel Numbers list.
            GoodsSuiteSelectParams goodsSuiteInfo = new GoodsSuiteSelectParams()
            {
                Multiple = multiple,
                WithNumber = multiple,
                ShowSelectedSuite = multiple,
                ShowSuiteDetail = multiple,
                WithRemark = multiple,
            };
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, goodsSuiteInfo) != IDOK)
            {
                return;
            }

            // The gift flag comes only from the substring "gift" in the element id, so
            // "goods_mnu_gift_add_suite" gives true and "mnu_goods_add_suite" gives false.
            bool isGift = e.Attr("id").Contains("gift");
            if (multiple)
            {
                if (goodsSuiteInfo.SuiteInfoList.Count == 0) return;
                // One non-positive quantity aborts the whole batch before anything is saved; for
                // example, Numbers {2, 0} shows the alert and no trade changes.
                if (goodsSuiteInfo.Numbers.Any(x => x <= 0))
                {
                    Alert("商品数量必须大于0");
                    return;
                }

                // The picker result and the gift flag become the list of item dictionaries that
                // OnSave sends for all tradeIds in one call.
                List<Dictionary<string, object>> specInfoList = buildSpecInfoList(goodsSuiteInfo, isGift);

                // The first attempt is never forced; failed trades come back in an error list
                // where the user may retry them with force.
                OnSave(tradeIds, specInfoList, false);
                RefreshSelectedTrades("#trade_list", tradeIds);

                //刷新订单货品
                Q("#goods_list").DbRefresh();
                return;
            }

            //添加同样的
            int suiteId = goodsSuiteInfo.SuiteInfo.SuiteId;
            // In single mode, a SuiteId of 0 ends the command with no dialog and no refresh.
            if (suiteId == 0) return;
            //判断订单中是否存在组合装
            TradeAddOrDelGoodsParams param = new TradeAddOrDelGoodsParams()
            {
                tradeIds = tradeIds,
                targetId = suiteId, 
                isGift = isGift,
                isSuite = true
            };
            // The suite id, trade ids and gift flag go to TradeAddOrDelGoodsWindow with isSuite
            // true, and the trade rows and goods list are refreshed only when that window returns
            // IDOK.
            if (DoModal<TradeAddOrDelGoodsWindow, TradeAddOrDelGoodsParams>(null, param) != IDOK)
                return;
            RefreshSelectedTrades("#trade_list", tradeIds);
            //刷新订单货品
            Q("#goods_list").DbRefresh();
        }

        /// <summary>
        /// 添加到货品
        /// </summary>
        [Command("#goods_mnu_gift_add_spec,#goods_mnu_goods_add_spec")]
        private void OnCommandAddGoodsSpec(Element e, BehaviorArguments evt)
        {
            // Same flow as the suite version above, but for single specs; only the goods id
            // goods_mnu_goods_add_spec is refused for FxUtils.isFx platforms.
            Element tradeItem = Q("#trade_list > tr:checked:not([hidden])");

            if (tradeItem == null) return;

            bool multiple = evt.Target.AttrExists("multiple");
            string id = e.Attr("id");
            Int32 platformId = tradeItem.GetData("platform_id", 0);
            if (FxUtils.isFx(platformId) && id.Equals("goods_mnu_goods_add_spec"))//系统供销订单不允许操作货品
            {
                Alert("系统供销订单不允许操作货品");
                return;
            }

            tradeId = tradeItem.RecId();
            List<int> tradeIds;
            if (evt.Target.AttrExists("goods"))
            {
                tradeIds = new List<int>() { tradeId };
            }
            else
            {
                tradeIds = Q("#trade_list").SelectedRowsId();
            }
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            // The warehouse_id of the first checked row, default 0, goes to the picker. This
            // picker gets no selected-suite or detail flags.
            OmsGoodsSpecSelectParams goodsSpecInfo = new OmsGoodsSpecSelectParams()
            {
                WarehouseId = tradeItem.GetData("warehouse_id", 0).ToInteger(),
                Multiple = multiple,
                WithNumber = multiple,
                WithRemark = multiple,
            };
            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, goodsSpecInfo) != IDOK)
            {
                return;
            }

            bool isGift = e.Attr("id").Contains("gift");
            if (multiple)
            {
                // Multi mode checks SpecIds for an empty pick, then applies the same all-positive
                // quantity rule as the suite path.
                if (goodsSpecInfo.SpecIds.Count == 0) return;
                if (goodsSpecInfo.Numbers.Any(x => x <= 0))
                {
                    Alert("商品数量必须大于0");
                    return;
                }
                List<Dictionary<string, object>> specInfoList = buildSpecInfoList(goodsSpecInfo, isGift);

                OnSave(tradeIds, specInfoList, false);
                RefreshSelectedTrades("#trade_list", tradeIds);

                //刷新订单货品
                Q("#goods_list").DbRefresh();
                return;
            }

            //添加同样的
            int specId = goodsSpecInfo.SpecInfo.SpecId;
            // A SpecId of 0 ends the command; otherwise the same add window runs with isSuite
            // false.
            if (specId == 0) return;
            //判断订单中是否存在该货品
            TradeAddOrDelGoodsParams param = new TradeAddOrDelGoodsParams()
            {
                tradeIds = tradeIds, 
                targetId = specId, 
                isGift = isGift, 
                isSuite = false
            };
            if (DoModal<TradeAddOrDelGoodsWindow, TradeAddOrDelGoodsParams>(null, param) != IDOK) return;
            RefreshSelectedTrades("#trade_list", tradeIds);

            //刷新订单货品
            Q("#goods_list").DbRefresh();
        }
        /// <summary>
        /// 添加子单品，组合装
        /// </summary>
        /// <param name="tradeIds">订单的Id列表</param>
        /// <param name="specInfoList">规格Id的集合</param>
        /// <param name="isForce">是否强制添加</param>
        void OnSave(List<int> tradeIds, List<Dictionary<string, object>> specInfoList, bool isForce)
        {
            IList errList = null;
            // A single batchInsertTradeOrder call carries all trade ids, the item dictionaries and
            // the force flag. Its result is cast to IList and treated as failure rows, keyed by
            // order_id and shown by order_no and error.
            errList = (IList)DB.Call("sales.TradeEdit.batchInsertTradeOrder",
                    tradeIds, specInfoList, isForce);

            // The force button is added only when isForce is false. A forced retry therefore shows
            // its failures under the forced title with no button, which stops the retry chain
            // after one level.
            TupleList buttons = new TupleList();
            string title = "添加失败列表";
            //不是强制添加则添加强制按钮
            if (!isForce)
            {
                buttons.Add("btn_force_insert", "强制添加");
            }
            else
            {
                title = "强制添加失败列表";
            }
            //添加后错误列表
            if (errList != null && errList.Count > 0)
            {
                // The click handler captures specInfoList, so a forced retry sends exactly the
                // same items, but only for the trades the user selects in the error list.
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = title,
                    Key = "order_id",
                    Head = new TupleList { { "order_no", "订单编号" }
	                        , { "error", "错误原因" }},
                    Rows = errList,
                    Buttons = buttons,
                    Click = new Action<Htmlayout.Window, string>((self, btn) =>
                    {
                        ErrorListHandle(self, btn, specInfoList);
                    })
                });
            }
            else
            {
                // A null or empty failure list counts as full success.
                Alert("添加货品/赠品成功");
            }
        }
        /// <summary>
        /// 添加后强制添加按钮处理
        /// </summary>
        private void ErrorListHandle(Window self, string btnId, List<Dictionary<string, object>> specInfoList)
        {
            // The retry set is the selection in the error window's #error_list, whose rows are
            // keyed by order_id; an empty selection alerts on the error window itself.
            List<int> errTradeIds = self.Q("#error_list").SelectedRowsId();
            if (errTradeIds.Count == 0)
            {
                self.Alert("请选择订单");
                return;
            }
            // The confirmation is raised on this trade window. After a forced OnSave, only the
            // retried trades are refreshed, then the goods list.
            if (!Confirm("确定强制添加货品/赠品吗？")) return;
            OnSave(errTradeIds, specInfoList, true);
            //刷新被修改的订单
            RefreshSelectedTrades("#trade_list", errTradeIds);
            //刷新订单货品
            Q("#goods_list").DbRefresh();
        }
        /// <summary>
        /// 添加赠品
        /// </summary>
        [Command("#mnu_gift_add_spec,#mnu_goods_add_spec")]
        private void OnGiftAddGoodsSpec(Element e, BehaviorArguments evt)
        {
            // Handles mnu_gift_add_spec and mnu_goods_add_spec. Unlike the other add handlers, no
            // insert call is made here: the picker receives the trade ids and gift flag, and this
            // method only refreshes after IDOK.
            Element tradeItem = Q("#trade_list > tr:checked:not([hidden])");

            if (tradeItem == null) return;

            string id = e.Attr("id");
            Int32 platformId = tradeItem.GetData("platform_id", 0);
            if (FxUtils.isFx(platformId) && id.Equals("mnu_goods_add_spec"))//系统供销订单不允许操作货品
            {
                Alert("系统供销订单不允许操作货品");
                return;
            }

            tradeId = tradeItem.RecId();
            List<int> tradeIds;
            if (evt.Target.AttrExists("goods"))
            {
                tradeIds = new List<int>() { tradeId };
            }
            else
            {
                tradeIds = Q("#trade_list").SelectedRowsId();
            }
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

           // As in the other handlers, the gift flag comes from "gift" in the id, so
           // mnu_goods_add_spec adds ordinary goods.
           bool isGift = e.Attr("id").Contains("gift");

           GiftGoodsSpecSelectParams goodsSpecInfo = new GiftGoodsSpecSelectParams()
            {
                WarehouseId = tradeItem.GetData("warehouse_id", 0).ToInteger(),
                WithNumber = true,
                IDS = tradeIds,
                isGift = isGift
            };
            if (DoModal<GiftGoodsSpecSelectWindow, GiftGoodsSpecSelectParams>(null, goodsSpecInfo) != IDOK)
            {
                return;
            }
            RefreshSelectedTrades("#trade_list", tradeIds);

            //刷新订单货品
            Q("#goods_list").DbRefresh();
        }

        /// <summary>
        /// 菜单：批量修改淘宝组合装打印方式
        /// </summary>
        [Command("#mnu_goods_batch_change_print li")]
        void OnMnuBatchChangePrint(Element e)
        {
            // The check only tests that a checked visible row exists; the ids themselves are
            // chosen by BatchProcess.
            if (!Exists("#trade_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要进行修改组合装打印方式的的订单！");
                return;
            }
            // The "value" attribute of the clicked li is the target print type passed to every
            // batch.
            int toPrintType = e.AttrInt("value");
            // BatchForce supplies forcePwd, and the inner lambda passes the ids that BatchProcess
            // hands it, together with the chosen type and forcePwd, to ChangePrintType.
            this.BatchForce<Dictionary<string, Object>>((forcePwd) =>
            {
                BatchProcess((tradeIds) =>
                {
                    return ChangePrintType(tradeIds, toPrintType, forcePwd);
                },
                string.Empty, "修改打印方式失败列表", false, false, isNeedRefreshSetting, false);
                
            });
        }


        /// <summary>
        /// 菜单：删除赠品/货品 组合装/子单品
        /// </summary>
        [Command("#mnu_gift_del_spec,#mnu_goods_del_spec,#mnu_goods_del_suite,#mnu_gift_del_suite")]
        private void OnCommandDelGoods(Element e, BehaviorArguments evt)
        {
            Element tradeItem = Q("#trade_list > tr:checked:not([hidden])");
            if (tradeItem == null) return;
            // Here tradeId is set before the FxUtils.isFx check, so the field changes even when
            // the command is refused.
            tradeId = tradeItem.RecId();
            string id = e.Attr("id");
            Int32 platformId = tradeItem.GetData("platform_id", 0);
            if (FxUtils.isFx(platformId))//系统供销订单不允许操作货品
            {
                // Only the goods delete ids are refused for FxUtils.isFx platforms; gift deletes
                // still proceed.
                if (id.Equals("mnu_goods_del_suite") || id.Equals("mnu_goods_del_spec"))
                {
                    Alert("系统供销订单不允许操作货品");
                    return;
                }
            }

            List<int> tradeIds;
            if (evt.Target.AttrExists("goods"))
            {
                tradeIds = new List<int>() { tradeId };
            }
            else
            {
                tradeIds = Q("#trade_list").SelectedRowsId();
            }
            if (tradeIds.Count == 0)
            {
                Alert("请选择订单");
                return;
            }

            //0货品1组合装
            bool isSuite = evt.Target.AttrInt("type") != 0;
            int targetId = 0;
            if (isSuite)
            {
                // Default picker parameters are used, so only one suite or spec is chosen, and an
                // id of 0 ends the command.
                GoodsSuiteSelectParams sparam = new GoodsSuiteSelectParams();
                if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, sparam) != IDOK) return;

                targetId = sparam.SuiteInfo.SuiteId;
                if (targetId == 0) return;
            }
            else
            {
                GoodsSpecSelectParams sparam = new GoodsSpecSelectParams();
                if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, sparam) != IDOK) return;

                targetId = sparam.SpecInfo.SpecId;
                if (targetId == 0) return;
            }
            bool isGift = e.Attr("id").Contains("gift");

            // Deletion uses the same window as a single add, marked with isDel true; refresh
            // happens only on IDOK.
            TradeAddOrDelGoodsParams param = new TradeAddOrDelGoodsParams()
            {
                tradeIds = tradeIds,
                targetId = targetId,
                isSuite = isSuite,
                isGift = isGift,
                isDel = true
            };
            if (DoModal<TradeAddOrDelGoodsWindow, TradeAddOrDelGoodsParams>(null, param) != IDOK) return;

            RefreshSelectedTrades("#trade_list", tradeIds);

            //刷新订单货品
            Q("#goods_list").DbRefresh();
        }

        /// <summary>
        /// 菜单：批量换货
        /// </summary>
        [Command("#mnu_goods_batch_replace"), Click("#mnu_goods_batch_replace")]
        void OnMnuReplaceBatchGoods()
        {

            // Only the presence of a checked visible row is tested before the warehouse scan.
            if (!Exists("#trade_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要批量换货的订单");
                return;
            }

            //全选时第一行没有仓库，扫描所有选中的行，如果ID全部一样，且有值则direct_access_storage_data不变
            Element tradeItemsEl = Q("#trade_list");
            // The scan keeps a common warehouse only when all checked rows agree. The first
            // non-zero warehouse_id is kept, and the first different value resets it to 0 and
            // stops further comparison. Worked cases: 3,3,3 gives 3; 3,5,3 gives 0; 0,4,4 gives 4,
            // because a 0 read first leaves the slot empty; 4,0 gives 0.
            int warehouseId = 0;
            bool multipleWarehouse = false;
            tradeItemsEl.ForEach((element) =>
            {
                if (multipleWarehouse) return;
                if (warehouseId == 0)
                {
                    warehouseId = element.GetData("warehouse_id", 0);
                }
                else if (warehouseId != element.GetData("warehouse_id", 0))
                {
                    warehouseId = 0;
                    multipleWarehouse = true;
                    return;
                }
            }, "tr:checked:not([hidden])");
            List<int> tradeIds = Q("#trade_list").SelectedRowsId();
            // The cap scales with batchBaseNum; for example, batchBaseNum 2 allows at most 1000
            // trades.
            if (tradeIds.Count > 500 * batchBaseNum)
            {
                Alert("批量换货选择单量不能超过" + (500 * batchBaseNum));
                return;
            }

            TradeReplaceGoodsParams param = new TradeReplaceGoodsParams()
            {
                TradeIds = tradeIds,
                WarehouseId = warehouseId
            };

            // On IDOK the dialog leaves its failures in param.ErrorList. They are shown in
            // errorWin with OnDblClickErrorList, and the rows and goods list are refreshed whether
            // or not there were failures.
            if (DoModal<TradeBatchReplaceGoodsWindow, TradeReplaceGoodsParams>(null, param) == IDOK)
            {
                IList ret = param.ErrorList;
                if (ret != null && ret.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "批量换货失败原因",
                        Key = "order_id",
                        Head = new TupleList { { "order_no", "订单编号" }
	                        , { "error", "失败原因" }},
                        DblClick = OnDblClickErrorList,
                        Rows = ret,
                    });
                }
                RefreshSelectedTrades("#trade_list", tradeIds);
                Q("#goods_list").DbRefresh();
            }
        }

        /// <summary>
        /// 菜单：批量换货(组合装)
        /// </summary>
        [Command("#mnu_suite_batch_replace"), Click("#mnu_suite_batch_replace")]
        void OnMnuReplaceBatchSuite()
        {
            // Same warehouse scan, cap and error handling as the goods replacement above, but the
            // work is done by TradeBatchReplaceSuiteWindow.
            if (!Exists("#trade_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要批量换货(组合装)的订单");
                return;
            }


            //全选时第一行没有仓库，扫描所有选中的行，如果ID全部一样，且有值则direct_access_storage_data不变
            Element tradeItemsEl = Q("#trade_list");
            // The same agreement rule applies: a common non-zero warehouse_id is kept, and any
            // mismatch yields 0.
            int warehouseId = 0;
            bool multipleWarehouse = false;
            tradeItemsEl.ForEach((element) =>
            {
                if (multipleWarehouse) return;
                if (warehouseId == 0)
                {
                    warehouseId = element.GetData("warehouse_id", 0);
                }
                else if (warehouseId != element.GetData("warehouse_id", 0))
                {
                    warehouseId = 0;
                    multipleWarehouse = true;
                    return;
                }
            }, "tr:checked:not([hidden])");
            List<int> tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count > 500 * batchBaseNum )
            {
                Alert("批量换货()选择单量不能超过" + (500 * batchBaseNum));
                return;
            }

            TradeReplaceGoodsParams param = new TradeReplaceGoodsParams()
            {
                TradeIds = tradeIds,
                WarehouseId = warehouseId
            };

            if (DoModal<TradeBatchReplaceSuiteWindow, TradeReplaceGoodsParams>(null, param) == IDOK)
            {
                IList ret = param.ErrorList;
                if (ret != null && ret.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "批量换货失败原因",
                        Key = "order_id",
                        Head = new TupleList { { "order_no", "订单编号" }
	                        , { "error", "失败原因" }},
                        DblClick = OnDblClickErrorList,
                        Rows = ret,
                    });
                }
                RefreshSelectedTrades("#trade_list", tradeIds);
                Q("#goods_list").DbRefresh();
            }
        }
        /// <summary>
        /// 菜单：批量换一种
        /// </summary>
        [Command("#mnu_goods_batch_replace_onespec"), Click("#mnu_goods_batch_replace_onespec")]
        void OnMnuFreeReplaceBatchGoods()
        {
            if (!Exists("#trade_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要换货的订单");
                return;
            }
            // No warehouse scan is done here, so the dialog always receives warehouse 0.
            int warehouseId = 0;

            List<int> tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count > 500 * batchBaseNum)
            {
                Alert("批量换货选择单量不能超过" + (500 * batchBaseNum));
                return;
            }
            TradeReplaceGoodsParams param = new TradeReplaceGoodsParams()
            {
                TradeIds = tradeIds,
                WarehouseId = warehouseId
            };

            // The failure display and refresh follow the same pattern as the other replace
            // handlers and happen only on IDOK.
            if (DoModal<TradeBatchReplacOneSpecWindow, TradeReplaceGoodsParams>(null, param) == IDOK)
            {
                IList ret = param.ErrorList;
                if (ret != null && ret.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "批量换一种失败原因",
                        Key = "order_id",
                        Head = new TupleList { { "order_no", "订单编号" }
	                        , { "error", "失败原因" }},
                        DblClick = OnDblClickErrorList,
                        Rows = ret,
                    });
                }
                RefreshSelectedTrades("#trade_list", tradeIds);
                Q("#goods_list").DbRefresh();
            }
        }
        /// <summary>
        /// 菜单：换同款
        /// </summary>
        [Command("#mnu_goods_batch_replace_all_goods_to_onespec"), Click("#mnu_goods_batch_replace_all_goods_to_onespec")]
        void OnMnuReplaceBatchGoodsToOneSpec()
        {
            if (!Exists("#trade_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要换货的订单");
                return;
            }
            // Warehouse is fixed at 0, as in the replace-one handler.
            int warehouseId = 0;

            List<int> tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count > 500 * batchBaseNum)
            {
                Alert("批量换货选择单量不能超过" + (500 * batchBaseNum));
                return;
            }
            // Apart from the error title, BatchReplceAllGoodsToOneSpec set to true is the only
            // difference from the replace-one handler; both open TradeBatchReplacOneSpecWindow.
            TradeReplaceGoodsParams param = new TradeReplaceGoodsParams()
            {
                TradeIds = tradeIds,
                WarehouseId = warehouseId,
                BatchReplceAllGoodsToOneSpec = true
            };

            if (DoModal<TradeBatchReplacOneSpecWindow, TradeReplaceGoodsParams>(null, param) == IDOK)
            {
                IList ret = param.ErrorList;
                if (ret != null && ret.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "批量换货为整单数量为1失败原因",
                        Key = "order_id",
                        Head = new TupleList { { "order_no", "订单编号" }
	                        , { "error", "失败原因" }},
                        DblClick = OnDblClickErrorList,
                        Rows = ret,
                    });
                }
                RefreshSelectedTrades("#trade_list", tradeIds);
                Q("#goods_list").DbRefresh();
            }
        }
         /// <summary>
        /// 菜单：备注换货
        /// </summary>
        [Command("#mnu_goods_batch_replace_byremark"), Click("#mnu_goods_batch_replace_byremark")]
        void OnMnuRemarkChange()
        {
            if (!Exists("#trade_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要进行备注换货的订单！");
                return;
            }

            //后台参数设置中备注换货规则设置中，必须先填“要填写的内容”和“起始的标志”两个属性
            int whatToFill = DB.Cfg.Get("remark_exchange_affix", 0); //要填写的内容
            int startFlag = DB.Cfg.Get("remark_exchange_sign", 0);//起始的标志
            if(whatToFill==0 || startFlag==0)
            {
                Alert("备注换货规则不完善，请先进行配置");
                return;
            }
            List<int> selectedTradeIds = Q("#trade_list").SelectedRowsId();
            // The remark-based handlers share the batchReplaceGoodsByRemarkTradeNum cap.
            if (selectedTradeIds.Count > batchReplaceGoodsByRemarkTradeNum)
            {
                Alert("批量备注换货选择单量不能超过" + batchReplaceGoodsByRemarkTradeNum);
                return;
            }
            // BatchProcessSuccess shows the confirmation text and collects failures under the
            // given title. The goods list refresh after it runs unconditionally, even when the
            // user declines.
            BatchProcessSuccess((tradeIds) =>
                {
                   return ReplaceGoodsByCsRemark(tradeIds);
                },
                "确定将订单按备注批量换货吗", "备注换货失败原因", false, false, isNeedRefreshSetting);

            // 刷新订单货品框
            Q("#goods_list").DbRefresh();
        }
        /// <summary>
        /// 菜单：简易备注换货
        /// </summary>
        [Command("#mnu_goods_batch_simple_replace_byremark")]
        void OnMnuSimpleRemarkChange()
        {
            if (!Exists("#trade_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要进行简易备注换货的订单！");
                return;
            }

            //作用：简易备注换货：可以一次添加一种货品设置简易备注规则：
            //1）简易备注规则设置：可以设置要填写的内容：商品信息（规则：）和备注list匹配的数字；
            //后台参数设置中备注换货规则设置中，必须先填“要填写的内容”和“起始的标志”两个属性
            //简易备注换货规则设置窗口，点击“确定”时，保存备注换货设置参数和匹配列表备注到数据库
            int whatToFill = DB.Cfg.Get("simple_remark_exchange_affix", 0); //商家编码/商品名称
            int count = DB.Cfg.Get("simple_remark_exchange_sub_number", 0);//改成数字
            string scope = DB.Cfg.Get("simple_remark_exchange_extract_scope", string.Empty);//范围
            // Since && binds tighter than ||, the alert fires when both numbers are 0 or the scope
            // is empty. For example, affix 0, count 3 and scope "x" passes, while affix 2, count 0
            // and an empty scope is refused.
            if (whatToFill == 0 && count == 0 || scope.Length == 0)
            {
                Alert("简易备注换货规则不完善，请先进行配置");
                return;
            }
            List<int> selectedTradeIds = Q("#trade_list").SelectedRowsId();
            // The simple variant uses the same cap as the full remark exchange.
            if (selectedTradeIds.Count > batchReplaceGoodsByRemarkTradeNum)
            {
                Alert("批量备注换货选择单量不能超过" + batchReplaceGoodsByRemarkTradeNum);
                return;
            }
            BatchProcessSuccess((tradeIds) =>
            {
                return SimpleReplaceGoodsByCsRemark(tradeIds);
            },
            "确定将订单按备注批量换货吗", "简易备注换货失败原因", false, false, isNeedRefreshSetting);

            // 刷新订单货品框
            Q("#goods_list").DbRefresh();
        }
        /// <summary>
        /// 菜单：库存换货
        /// </summary>
        [Command("#mnu_goods_stock_replace")]
        void OnMnuRemarkChange(Element e, BehaviorArguments evt)
        {
            // This overload is told apart from the parameterless remark handler only by its
            // signature and the #mnu_goods_stock_replace command.
            if (!Exists("#trade_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要进行库存换货的订单！");
                return;
            }
            // The target's "type" attribute is passed unchanged to every ReplaceGoodsByStock
            // batch.
            int type = evt.Target.AttrInt("type");
            List<int> tradeIds = Q("#trade_list").SelectedRowsId();
            if (tradeIds.Count > batchReplaceGoodsByStockTradeNum)
            {
                Alert("批量库存换货选择单量不能超过" + batchReplaceGoodsByStockTradeNum);
                return;
            }

            // The batch runs inside the using scope opened with (true, 300000), and that scope is
            // disposed when BatchProcessSuccess returns, before the goods list refresh.
            using (DB.Protect(true, 300000))
            {
                BatchProcessSuccess((TradeIds) =>
                    {
                        return ReplaceGoodsByStock(TradeIds, type);
                    },
                   "确定将订单按库存换货吗", "库存换货失败原因", false, false, isNeedRefreshSetting);
            }
            // 刷新订单货品框
            Q("#goods_list").DbRefresh();
        }
        /// <summary>
        /// 定制加工按备注换货
        /// </summary>
        [Command("#mnu_ext_remark_exchange_goods"),
         Click("#btn_ext_remark_exchange_goods")]
        void OnReplaceGoodsByRemarkExt()
        {
            if (!Exists("#trade_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要进行定制加工提取的订单！");
                return;
            }
            // The extraction shares the remark cap batchReplaceGoodsByRemarkTradeNum.
            List<int> selectedTradeIds = Q("#trade_list").SelectedRowsId();
            if (selectedTradeIds.Count > batchReplaceGoodsByRemarkTradeNum)
            {
                Alert("定制加工提选择单量不能超过" + batchReplaceGoodsByRemarkTradeNum);
                return;
            }
            this.BatchProcessSuccess(
                (tradeIds) => { return ReplaceGoodsByRemarkExt(tradeIds); },
                "确定将订单定制加工提取吗", "定制加工提取失败原因", false, false, isNeedRefreshSetting);

            // 刷新订单货品框
            Q("#goods_list").DbRefresh();
        }
        /// <summary>
        /// One batchReplaceGoodsByRemarkSimpleExt call per id list; the result is cast to IList and
        /// returned to BatchProcessSuccess.
        /// </summary>
        protected IList ReplaceGoodsByRemarkExt(List<int> tradeIds)
        {
            return (IList)DB.Call("sales.TradeEdit.batchReplaceGoodsByRemarkSimpleExt", tradeIds);
        }

        /// <summary>
        /// 菜单：重新计算赠品
        /// </summary>
        [Command("#sales_check_mnu_recompute_gift,#sales_check_mnu_recompute_gift_by_raw_trade")]
        void OnMnuRecomputeGift(Element e, BehaviorArguments evt)
        {
            if (!Exists("#trade_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要重新计算赠品的订单！");
                return;
            }
            // Type 1 shows four fields, including the rule-set picker and the current-set
            // checkbox; any other type shows only the delete-manual-gift option.
            int type = evt.Target.AttrInt("type");
            String buttonName = e.Attr("id");
            SelectInput srcTradeRuleSet = new SelectInput()
            {
                Title = "赠品策略集:",
                BindSQL = "setting.strategy.GiftRule.getRuleSetList"
            };
            // Option 0 deletes manually added gifts and option 1 keeps them.
            SelectInput giftOption = new SelectInput()
            {
                Title = "删除手动赠送的赠品:",
                Options = new List<KeyValuePair<int, string>>()
                {
                    new KeyValuePair<int, string>(0, "是"),
                    new KeyValuePair<int, string>(1, "否")
                }
            };
            CheckInput onlyRemoveCurrentSet = new CheckInput()
            {
                Title = "仅删除本策略集赠品",
                Value = false,
            };
            RemarkInput hint = new RemarkInput()
            {
                 Title = "",
                 Value = "勾选仅删除本策略集赠品时，该订单下若有多个策略集发放的赠品，重算不会删除别的策略集",
                 Color = "red"
            };
            InputField[] fields = type == 1 ? new InputField[]{ srcTradeRuleSet, 
                                                                 giftOption,
                                                                 onlyRemoveCurrentSet,
                                                                 hint}: new InputField[]{ giftOption };
            if (DoModal<TextInputWindow, InputField[]>(null, fields) != IDOK) return;
            // The choices are copied into rem* fields that the batch lambda reads later. When type
            // is not 1, the rule set and checkbox were never shown, so onlyRemoveCurrentSet stays
            // false.
            this.remGiftType = giftOption.Value;
            this.remRuleSetId = srcTradeRuleSet.Value;
            this.remOnlyRemoveCurrentSet = onlyRemoveCurrentSet.Value;
            this.remType = type;

            this.BatchForce<Dictionary<string, Object>>((forcePwd) =>
            {
                // The force password is also stored in remForcePwd, the field the lambda passes
                // on.
                remForcePwd = forcePwd;
                this.BatchProcessSuccess((tradeIds) =>
                    {
                        // The sixth argument is 1 only when the command came from
                        // sales_check_mnu_recompute_gift_by_raw_trade and 0 otherwise.
                        return RemoveGift(tradeIds, remGiftType, remType, remRuleSetId, remForcePwd, buttonName.Equals("sales_check_mnu_recompute_gift_by_raw_trade") ? 1 : 0, remOnlyRemoveCurrentSet, false);
                    },
                    null, "删除赠品失败原因", false, false, isNeedRefreshSetting, "split_trade_force_recompute");
            });
        }

        /// <summary>
        /// 菜单：重算前N赠品
        /// </summary>
        [Command("#sales_check_mnu_recompute_gift_topn")]
        void OnMnuRecomputeGiftPreN(Element e, BehaviorArguments evt)
        {
            if (!Exists("#trade_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要重新计算赠品的订单！");
                return;
            }
            // No options dialog is shown; the force password from BatchForce goes straight to
            // RemoveGiftTopN for each id list.
            this.BatchForce<Dictionary<string, Object>>((forcePwd) =>
            {
                this.BatchProcessSuccess((tradeIds) =>
                    {
                        return RemoveGiftTopN(tradeIds, forcePwd);
                    },
                    null, "重算前N赠品失败原因", false, false, isNeedRefreshSetting);
            });
        }

        /// <summary>
        /// 菜单：按阶梯条件重算前N赠品
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [Command("#sales_check_mnu_recompute_ladder_gift")]
        void OnMnuRecomputeLadderGift(Element e, BehaviorArguments evt)
        {
            if (!Exists("#trade_list>tr:checked:not([hidden])"))
            {
                Alert("请选择要重新计算赠品的订单！");
                return;
            }
            // Same pattern as the top-N recompute, routed to RemoveLadderGift with its own failure
            // title.
            this.BatchForce<Dictionary<string, Object>>((forcePwd) =>
            {
                this.BatchProcessSuccess((tradeIds) =>
                {
                    return RemoveLadderGift(tradeIds, forcePwd);
                },
                null, "重算阶梯满赠赠品失败原因", false, false, isNeedRefreshSetting);
            });
        }

        /// <summary>
        /// #goods_mnu_replace hands off to SwapGoods with false, and #goods_mnu_replace_fast calls
        /// SwapGoodsFast with no arguments.
        /// </summary>
        [Command("#goods_mnu_replace")]
        void OnMnuReplaceGoods()
        {
            SwapGoods(false);
        }
        [Command("#goods_mnu_replace_fast")]
        void OnMnuReplaceGoodsFast()
        {
            SwapGoodsFast();
        }
    }
}
