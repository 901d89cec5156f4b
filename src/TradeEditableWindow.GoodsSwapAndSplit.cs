/*
 * Goods-list and reserve-list menu commands for the trade editing window: swapping goods, batch
 * swaps, deleting, splitting, refunding, restoring refunds, reverting splits and changing suite
 * print mode. Most handlers read the checked row of #trade_list for the trade, and read the
 * checked rows of #goods_list or #reserve_list for the order ids. When goods are shown by suite,
 * queryBySuiteId turns those ids into server-side order ids. The handlers then call a DB procedure
 * or open a modal window. On success they refresh the trade row and the goods list. Several
 * handlers set the shared tradeId field, and later handlers in the class read it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using fastJSON;

namespace LorreZo.Control
{
    /// <summary>
    /// 用户界面编辑功能,添加订单货品,订单日志
    /// </summary>
    internal abstract partial class TradeEditableWindow:BaseWindow<Dictionary<string,object>>
    {
        /// <summary>
        /// 货品菜单换货
        /// </summary>
        private bool SwapGoodsFast()
        {
            // Uses the checked, visible trade row as the source trade, and stores its id in
            // tradeId so the modal and the refresh that follow use the same trade.
            Element srcRow = Q("#trade_list > tr:checked:not([hidden])");
            if (srcRow == null)
            {
                base.Alert("请选择订单");
                return false;
            }
            tradeId = srcRow.RecId();
            // The sentinel -1 marks that no row has been accepted yet, so the first unrefunded row
            // is never compared.
            int lastPlatform = -1;
            string lastOid = String.Empty;
            var orders = new List<int>();
            // Collects the checked data rows and skips rows whose refund_status is above 1. Every
            // row kept must share the platform and src_oid of the first row kept. For example,
            // rows (3,"A"), (3,"A") pass, but a third row (3,"B") throws and ends the handler
            // before any dialog opens.
            Q("#goods_list").ForEach((element) =>
            {
                int platformId = element.GetData("platform_id", 0);
                string oid = element.Field("src_oid").StringValue;
                if (element.GetData("refund_status", 0) > 1)
                {
                    return;
                }
                if (lastPlatform >= 0)
                {
                    if (platformId != lastPlatform || lastOid != oid)
                    {
                        throw new AlertException("一次选择多个货品，必须是属于同一子订单");
                    }
                }
                lastPlatform = platformId;
                lastOid = oid;
                orders.Add(element.RecId());
            }, "tr:not(.header):checked");
            // When goods are shown by suite, the row ids are suite rows and are turned into order
            // ids here; otherwise the list comes back unchanged.
            orders = this.queryBySuiteId(orders);
            // The overload opens the fast replace window. A false result (an empty list or a
            // cancelled dialog) skips the refresh.
            if (!SwapGoodsFast(srcRow, orders))
            {
                return false;
            }
            // The swap changes the trade on the server, so the trade row is reloaded first and
            // then the goods list.
            this.RefreshTrade(tradeId);
            Q("#goods_list").DbRefresh();
            return true;
        }

        /// <summary>
        /// 货品菜单换货
        /// </summary>
        private bool SwapGoodsFast(Element tr, List<int> tradeOrderIds)
        {
            // An empty list means every checked row was refunded, or none was checked.
            if (tradeOrderIds.Count == 0)
            {
                Alert("请选择有效货品(未退款)");
                return false;
            }
            // The version_id of the trade row goes with the request, together with the remark,
            // buyer message and warehouse, so the dialog works on the trade state the user saw.
            int versionId = tr.GetData("version_id", 0);
            string remark = tr.Field("cs_remark").StringValue;
            string buyerMessage = tr.Field("buyer_message").StringValue;
            var tradeIds = new List<int>();
            tradeIds.Add(this.tradeId);
            var param = new TradeReplaceGoodsParams()
            {
                TradeIds = tradeIds,
                OrderIds = tradeOrderIds,
                WarehouseId = tr.GetData("warehouse_id", 0),
                BuyerMessage = buyerMessage,
                CsRemark = remark,
                VersionId = versionId,
                Fast = false,
            };
            // Fast is always false here. This overload differs from SwapGoods only in opening
            // TradeSingleReplaceGoodsFastWindow, and it returns true only when that dialog closes
            // with IDOK.
            if (DoModal<TradeSingleReplaceGoodsFastWindow, TradeReplaceGoodsParams>(null, param) == IDOK)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Replace command on the reserve list. It finds order ids from the spec ids of the checked
        /// reserve rows, not from goods rows, and then runs the normal, non-fast swap dialog.
        /// </summary>
        [Htmlayout.Command("#reserve_mnu_replace")]
        private void OnCommandGoodsQuickReplace()
        {
            Element tr = Q("#trade_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择订单");
                return;
            }
            this.tradeId = tr.RecId();
            // Each checked reserve row adds its spec_id, with 0 when the row has none. The server
            // then maps spec ids to order ids of this trade.
            var specIds = new List<int>();
            ForEach(element =>
            {
                specIds.Add(element.GetData("spec_id", 0));
            }, "#reserve_list > tr:checked");
            if (specIds.Count == 0)
            {
                Alert("请选择要换货的货品");
                return;
            }
            // A false third argument is passed here. The quick split handler passes true to the
            // same procedure.
            var tradorderIds = DB.Call("sales.TradeQuery.getOrderIdsBySpecId", tradeId, specIds, false) as IList;
            var tradeOrderList = tradorderIds.Cast<int>().ToList();
            // SwapGoods alerts and returns false when the server finds no order ids, so no refresh
            // happens in that case.
            if (!SwapGoods(tr, tradeOrderList, false))
            {
                return;
            }
            this.RefreshTrade(tradeId);
            Q("#reserve_list").DbRefresh();
        }

        /// <summary>
        /// 货品菜单换货
        /// </summary>
        private bool SwapGoods(bool fast)
        {
            // Same selection and same-sub-order check as SwapGoodsFast. The only difference is
            // that the fast flag is passed through to the TradeSingleReplaceGoodsWindow dialog.
            Element srcRow = Q("#trade_list > tr:checked:not([hidden])");
            if (srcRow == null)
            {
                base.Alert("请选择订单");
                return false;
            }
            tradeId = srcRow.RecId();
            int lastPlatform = -1;
            string lastOid = String.Empty;
            var orders = new List<int>();
            Q("#goods_list").ForEach((element) =>
            {
                int platformId = element.GetData("platform_id", 0);
                string oid = element.Field("src_oid").StringValue;
                if (element.GetData("refund_status", 0) > 1)
                {
                    return;
                }
                if (lastPlatform >= 0)
                {
                    if (platformId != lastPlatform || lastOid != oid)
                    {
                        throw new AlertException("一次选择多个货品，必须是属于同一子订单");
                    }
                }
                lastPlatform = platformId;
                lastOid = oid;
                orders.Add(element.RecId());
            }, "tr:not(.header):checked");
            orders = this.queryBySuiteId(orders);
            if (!SwapGoods(srcRow, orders, fast))
            {
                return false;
            }
            this.RefreshTrade(tradeId);
            Q("#goods_list").DbRefresh();
            return true;
        }

        /// <summary>
        /// 货品菜单换货
        /// </summary>
        private bool SwapGoods(Element tr, List<int> tradeOrderIds, bool fast)
        {
            if (tradeOrderIds.Count == 0)
            {
                Alert("请选择有效货品(未退款)");
                return false;
            }
            int versionId = tr.GetData("version_id", 0);
            string remark = tr.Field("cs_remark").StringValue;
            string buyerMessage = tr.Field("buyer_message").StringValue;
            var tradeIds = new List<int>();
            tradeIds.Add(this.tradeId);
            // The fast flag from the caller is stored in the parameters. Double-click and the D
            // and F keys pass true, through SwapGoods(true).
            var param = new TradeReplaceGoodsParams()
            {
                TradeIds = tradeIds,
                OrderIds = tradeOrderIds,
                WarehouseId = tr.GetData("warehouse_id", 0),
                BuyerMessage = buyerMessage,
                CsRemark = remark,
                VersionId = versionId,
                Fast = fast,
            };
            if (DoModal<TradeSingleReplaceGoodsWindow, TradeReplaceGoodsParams>(null, param) == IDOK)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Checks every row of the goods list whose platform_id and src_oid equal the given pair,
        /// and makes the last of those rows current. Other rows keep their state, so rows checked
        /// before stay checked.
        /// </summary>
        private void SelectOidRows(Htmlayout.Element goodsList,int platformId, string oid)
        {
            Element last = null;
            foreach (Element tr in goodsList.Rows())
            {
                int _platformId = tr.GetData("platform_id", 0);
                string _oid = tr.Field("src_oid").StringValue;
                if (_platformId == platformId && _oid == oid)
                {
                    tr.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                    last = tr;
                }
            }
            last.SetState(ElementState.STATE_CURRENT, ElementState.STATE_NONE, true);
        }



        /// <summary>
        /// Double-click on a goods row of a list marked with the fast_swap_goods attribute. It
        /// swaps the whole sub-order through the non-fast window.
        /// </summary>
        [DblClickTR("#goods_list[fast_swap_goods]")]
        void OnDblClickGoodsListTr(Element ele)
        {
            FastSwapGoods(ele, true, false);
        }

        /// <summary>
        /// Runs a swap from the first checked row. When wholeOid is set, all rows of that row's
        /// platform and src_oid are checked first, so the swap covers the whole sub-order. fastSwap
        /// picks SwapGoodsFast or SwapGoods(true).
        /// </summary>
        void FastSwapGoods(Element goodsList, bool wholeOid, bool fastSwap)
        {
            // Platform and oid are read before the swap, because the swap reloads the list and the
            // row element may no longer show the same goods.
            Element tr = goodsList.Q("tr:checked");
            if (tr == null)
            {
                return;
            }
            int platformId = tr.GetData("platform_id", 0);
            string oid = tr.Field("src_oid").StringValue;
            if (wholeOid)
            {
                SelectOidRows(goodsList, platformId, oid);
            }
            if (fastSwap)
            {
                if (!this.SwapGoodsFast())
                {
                    return;
                }
            }
            else
            {
                if (!this.SwapGoods(true))
                {
                    return;
                }
            }
            
            // The swap path ends with DbRefresh of the goods list, so the same sub-order rows are
            // checked again for the next keystroke.
            if (wholeOid)
            {
                SelectOidRows(goodsList, platformId, oid);
            }
        }



        /// <summary>
        /// 快捷键
        /// 订单和货品都以订单需要处理的状态判断
        /// </summary>
        [KeyDown("#goods_list[fast_swap_goods]")]
        bool OnGoodsListKeyDown(Element list, KeyArguments evt)
        {
            // Goods-list keys work only for trades waiting for check or in one of the three
            // preorder states. The user also needs the matching modify right; in any other state
            // the key falls through to default handling.
            switch (tradeStatusToHandle)
            {
                case SalesTradeStatus.STATUS_WAIT_CHECK:
                    if (!ModelUtils.HasRight("sales_check_modify", true))
                    {
                        return false;
                    }
                    break;
                case SalesTradeStatus.STATUS_PREORDER_HANDLING:
                case SalesTradeStatus.STATUS_PREORDER_EXCHANGE:
                case SalesTradeStatus.STATUS_PREORDER_QUEUE:
                    if (!ModelUtils.HasRight("sales_preorder_modify", true))
                    {
                        return false;
                    }
                    break;
                default:
                    return false;
            }
            // With no modifier, D swaps the whole sub-order and F swaps only the checked row, both
            // through the normal window. E and R do the same through the fast window, but only for
            // trades waiting for check.
            switch (evt.KeyCode)
            {
                case (uint)KeyCode.VK_D:
                    if (evt.AltState == 0)
                    {
                        this.FastSwapGoods(list, true, false);
                        return true;
                    }
                    break;
                case (uint)KeyCode.VK_F:
                    if (evt.AltState == 0)
                    {
                        this.FastSwapGoods(list, false, false);
                        return true;
                    }
                    break;
                case (uint)KeyCode.VK_E:
                    if (evt.AltState == 0)
                    {
                        if (tradeStatusToHandle != SalesTradeStatus.STATUS_WAIT_CHECK)
                            return false;
                        this.FastSwapGoods(list, true, true);
                        return true;
                    }
                    break;
                case (uint)KeyCode.VK_R:
                    if (evt.AltState == 0)
                    {
                        if (tradeStatusToHandle != SalesTradeStatus.STATUS_WAIT_CHECK)
                            return false;
                        this.FastSwapGoods(list, false, true);
                        return true;
                    }
                    break;
                // Alt+C moves to the next trade. It checks and makes current the next trade row,
                // loads it through OnClickTradeList, and checks the first goods row. With no next
                // trade row, it moves in #history_list instead.
                case (uint)KeyCode.VK_C:
                    if (evt.AltState == (uint)KeyboardStates.ALT_KEY_PRESSED)
                    {
                        Element curRow = Q("#trade_list > tr:checked:not([hidden])");
                        if (curRow != null)
                        {
                            Element next = curRow.Next();
                            if (next != null)
                            {
                                next.SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                                curRow.SetState(ElementState.STATE_NONE, ElementState.STATE_CURRENT | ElementState.STATE_CHECKED, true);
                                next.ScrollToView();
                                OnClickTradeList(next);
                                curRow = list.Q("tr:not(.header)");
                                if (curRow != null)
                                {
                                    curRow.SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                                }
                            }
                            else
                            {
                                Element historyList = Q("#history_list");
                                if (historyList != null)
                                {
                                    // Starts from the history row that has the click_able
                                    // attribute and takes the one after it. If no row has that
                                    // attribute, it starts from the first data row.
                                    curRow = Q("#history_list > tr[click_able]");
                                    if (curRow != null)
                                    {
                                        next = curRow.Next();
                                    }
                                    else
                                    {
                                        next = Q("#history_list").FindFirst("tr:not(.header)");
                                    }
                                    if (next != null)
                                    {
                                        this.onClickHistoryList(next);
                                        curRow = Q("#goods_list").Q("tr:not(.header)");
                                        if (curRow != null)
                                        {
                                            curRow.SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Alt+C returns false even when it has moved, so the key event still goes on
                    // to other handlers.
                    break;
            }
            return false;
        }

        /// <summary>
        /// Hook with an empty body, called by Alt+C to move to a history entry. Subclasses override
        /// it to load that entry.
        /// </summary>
        public virtual void onClickHistoryList(Element e)
        {

        }


        [Htmlayout.Command("#mnu_goods_equal_swap")]
        void OnMnuEqualReplace(Element e, Htmlayout.BehaviorArguments evt)
        {
            if (!this.Exists("#trade_list>tr:checked:not([hidden])")) { Alert("请选择要换货的订单"); return; }

            // The limit is checked against all selected trade ids, not only the checked one that
            // the Exists test found.
            var tradeIds = Q("#trade_list").SelectedRowsId(false);
            if (tradeIds.Count > batchEqualSwapGoodsTradeNum)
            {
                base.Alert("批量对等换货选择单量不能超过" + batchEqualSwapGoodsTradeNum);
                return;
            }
            // The type attribute of the clicked menu item picks the equal-swap kind, and is 0 when
            // the attribute is missing.
            int equalType = evt.Target.AttrInt("type", 0);
            // The server returns rows keyed by order_id with order_no and error. A non-empty list
            // opens the error window and skips the refresh.
            var errorList = DB.Call("sales.TradeEqualSwap.batchEqualSwapGoods", tradeIds, equalType) as IList;
            if (errorList != null && errorList.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "批量对等换货失败原因",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "订单编号" }, { "error", "失败原因" } },
                    Rows = errorList,
                });
                return;
            }

            base.Alert("批量对等换货成功");
            // Only the selected trade rows are reloaded, not the whole trade list.
            this.RefreshSelectedTrades("#trade_list", tradeIds);
            var goodsList = Q("#goods_list");
            if (goodsList != null)
            {
                goodsList.DbRefresh();
            }


        }

        /// <summary>
        /// 单品换组合装
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [Htmlayout.Command("#mnu_goods_spec_suite_swap")]
        void OnMnuSpecSuiteReplace(Element e, Htmlayout.BehaviorArguments evt)
        {
            if (!this.Exists("#trade_list>tr:checked:not([hidden])")) { Alert("请选择要换货的订单"); return; }

            var tradeIds = Q("#trade_list").SelectedRowsId(false);
            if (tradeIds.Count > batchReplaceSpecBySuiteTradeNum)
            {
                base.Alert("批量对等换货选择单量不能超过" + batchReplaceSpecBySuiteTradeNum);
                return;
            }

            // Same flow as the equal swap, with its own trade limit and without a type argument.
            // The error rows have the same order_no and error columns.
            var errorList = DB.Call("sales.TradeEdit.batchReplaceSpecBySuite", tradeIds) as IList;
            if (errorList != null && errorList.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "批量单品换组合装失败原因",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "订单编号" }, { "error", "失败原因" } },
                    Rows = errorList,
                });
                return;
            }

            base.Alert("批量单品换组合装成功");
            this.RefreshSelectedTrades("#trade_list", tradeIds);
            var goodsList = Q("#goods_list");
            if (goodsList != null)
            {
                goodsList.DbRefresh();
            }


        }
        /// <summary>
        /// 重算盲盒货品
        /// </summary>
        /// <param name="e"></param>
        /// <param name="evt"></param>
        [Htmlayout.Command("#mnu_goods_blind_box_swap")]
        void OnMnuBlindBoxReplace(Element e, Htmlayout.BehaviorArguments evt)
        {
            if (!this.Exists("#trade_list>tr:checked:not([hidden])")) { Alert("请选择要换货的订单"); return; }

            var tradeIds = Q("#trade_list").SelectedRowsId(false);
            // The blind box recalculation has a fixed limit of 50 trades.
            if (tradeIds.Count > 50)
            {
                base.Alert("批量重算盲盒货品选择单量不能超过" + 50);
                return;
            }

            var p = new TradeReplacBlindBoxGoodsParams
            {
                TradeIds= tradeIds
            };
            // The dialog does the server work and puts any failed trades into p.Errorlist. Those
            // failures are shown only after the dialog closes with IDOK.
            if (DoModal<TradeReplaceBlindBoxGoodsWindow, TradeReplacBlindBoxGoodsParams>(null, p) == IDOK)
            {
                if (p.Errorlist!=null && p.Errorlist.Count>0)
                {
                    this.errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "重算盲盒策略失败原因",
                        Key = "order_id",
                        Head = new TupleList() { { "order_no", "订单编号" }, { "error", "错误原因" } },
                        Rows = p.Errorlist,
                    });
                    return;
                }

                base.Alert("批量重算盲盒货品成功");
                this.RefreshSelectedTrades("#trade_list", tradeIds);
                var goodsList = Q("#goods_list");
                if (goodsList != null)
                {
                    goodsList.DbRefresh();
                }

            }

        }


        /// <summary>
        /// 删除货品
        /// </summary>
        [Htmlayout.Command("#goods_mnu_delete")]
        void OnMnuDeleteGoods()
        {
            // Checks first that goods remain after the delete, then builds the delete list, asks
            // for confirmation, and only then checks that a trade is selected.
            Element goodsList = Q("#goods_list");
            //只有一行货品时不允许删除;删除时必须保证至少有一种有效货品(未退款)
            int validDetailNum = goodsList.A("tr:not(.header):not(:checked)").Count;
            // Subtracts rows refunded beyond partial. This walks only the unchecked data rows, so
            // the count is of unrefunded goods that remain after deletion.
            goodsList.A("tr:not(.header):not(:checked)").ForEach(ele =>
            {
                int refundStatus = ele.GetData("refund_status", 0);
                if (refundStatus > RefundStatus.RS_REFUNDED_PART)
                {
                    validDetailNum--;
                }
            });
            // Worked example: 5 rows with 3 checked leaves 2 unchecked. If one of those 2 is
            // refunded, validDetailNum is 1 and the delete goes ahead; if both are, it is 0 and
            // the delete is refused.
            if (validDetailNum <= 0)
            {
                Alert("订单至少要包含一件有效货品");
                return;
            }
            
            var deleteList = new List<object>();
            // Each checked visible row becomes a rec_id item with num 0. The update call treats
            // such an item as a line to remove.
            goodsList.ForEach((element) =>
            {
                int orderId = element.RecId();
                var item = new Dictionary<string, object>();
                item.Add("rec_id", orderId);
                item.Add("num", 0);
                deleteList.Add(item);
            }, ":root > tr:checked:not([hidden])");
            if (deleteList.Count == 0)
            {
                Alert("请选择货品");
                return;
            }

            //删除所选货品
            if (!Confirm("确定删除所选货品?"))
            {
                return;
            }
            var tr = Q("#trade_list > tr:checked");

            if (tr == null)
            {
                this.Alert("未选中订单");
                return;
            }
            // In suite display the checked rows are suites, so the delete list is rebuilt from the
            // order ids that queryBySuiteId returns for them.
            if (this.showTradeOrderBySuite)
            {
                var orderIds = Q("#goods_list").SelectedRowsId(false);
                orderIds = queryBySuiteId(orderIds);
                deleteList.Clear();
                orderIds.ForEach((orderId) =>
                {
                    var item = new Dictionary<string, object>();
                    item.Add("rec_id", orderId);
                    item.Add("num", 0);
                    deleteList.Add(item);
                });
            }
            try
            {
                // tradeId and versionId are the values the window holds, not values read from the
                // row found above. A failure shows the exception and leaves the list as it was,
                // without a refresh.
                DB.Call("sales.TradeEdit.update", tradeId, versionId, null, deleteList, false);
            }
            catch (Exception e)
            {
                ShowException(e);
                return;
            }

            this.RefreshTrade(tradeId);
            Q("#goods_list").DbRefresh();
        }

        /// <summary>
        /// Split command on the goods list. It finds whether the checked goods are the whole trade
        /// and opens the quick split dialog with that flag.
        /// </summary>
        [Htmlayout.Command("#goods_mnu_split")]
        private void OnCommandGoodsSplit()
        {
            Element srcRow = Q("#trade_list > tr:checked");
            if (srcRow == null)
            {
                base.Alert("请选择订单");
                return;
            }
            tradeId = srcRow.RecId();
            var orders = Q("#goods_list").SelectedRowsId(false);
            if (orders.Count == 0)
            {
                Alert("请选择要拆分的货品");
                return;
            }
            orders = queryBySuiteId(orders);
            // goods_count on the trade row is the total that the checked quantities are compared
            // with. A trade with a total of zero cannot be split.
            decimal totalGoodsCount = srcRow.GetData("goods_count", 0.0M);
            if (totalGoodsCount == 0M)
            {
                Alert("订单货品总量为0,不可拆分");
                return;
            }
            // The server checks the trade status and trade id before the dialog opens. Its return
            // value is not used.
            DB.Call("sales.TradeEdit.checkSplit", tradeStatusToHandle, tradeId);
            //选中的订单数量等于订单总数量时，说明是全部拆分
            bool isAllGoods=false;
            // In suite display, the split is whole-trade when the goods_number text of the checked
            // rows adds up to that of all rows. Text that does not parse counts as 0.
            if (this.showTradeOrderBySuite)
            {
                decimal checkOrderCount = 0;
                decimal allOrderCount = 0;
                ForEach(each =>
                {
                    checkOrderCount += each.Q("goods_number").Text.ToDecimal(0);
                }, "#goods_list > tr:checked");
                ForEach(each =>
                {
                    allOrderCount += each.Q("goods_number").Text.ToDecimal(0);
                }, "#goods_list > tr");
               isAllGoods= allOrderCount== checkOrderCount;
            }
            else
            {
                // Otherwise the num of checked unrefunded rows is added up. For example,
                // goods_count 5 with checked rows of num 2 and 3, both unrefunded, gives 5, a
                // whole split; if the 3 is refunded, the sum is 2 and the split is partial.
                decimal checkGoodsCount = 0;
                ForEach(element =>
                {
                    int refundStatus = element.GetData("refund_status", 0);
                    if (refundStatus > 1)
                        return;//已退款货品不计数
                    checkGoodsCount += element.Field("num").Value.ToDecimal(0);
                }, "#goods_list > tr:checked");
                if (checkGoodsCount == 0M)
                {
                    Alert("请选择有效货品(未退款)");
                    return;
                }
                isAllGoods= checkGoodsCount == totalGoodsCount;
            }
            
            var param = new TradeQuickSplitParams()
            {
                tradeId = tradeId,
                warehouseId = srcRow.GetData("warehouse_id", 0),
                versionId = srcRow.GetData("version_id", 0),
                ordersIds = orders,
                tradeStatus = this.tradeStatusToHandle,
                isAllGoods=isAllGoods
            };
            if (DoModal<TradeQuickSplitWindow, TradeQuickSplitParams>(null, param) == IDOK)
            {
                Q("#goods_list").DbRefresh();
                // After a confirmed split, the settings for the fast split type decide whether to
                // reload the whole trade list, which may now hold a new trade, or only this
                // trade's row.
                if (isRefreshAfterSplit(SalesSplitType.FAST_SPLIT))
                {
                    Q("#trade_list").DbRefresh();
                }
                else
                {
                    this.RefreshTrade(tradeId);
                }
            }
        }

        /// <summary>
        /// Same as OnCommandGoodsSplit, but sets supSuite and passes the suite display flag as
        /// bySuite.
        /// </summary>
        [Htmlayout.Command("#goods_mnu_split_all_goods")]
        private void OnCommandGoodsSplitAllGoods()
        {
            Element srcRow = Q("#trade_list > tr:checked");
            if (srcRow == null)
            {
                base.Alert("请选择订单");
                return;
            }
            tradeId = srcRow.RecId();
            var orders = Q("#goods_list").SelectedRowsId(false);
            if (orders.Count == 0)
            {
                Alert("请选择要拆分的货品");
                return;
            }
            orders = queryBySuiteId(orders);
            decimal totalGoodsCount = srcRow.GetData("goods_count", 0.0M);
            if (totalGoodsCount == 0M)
            {
                Alert("订单货品总量为0,不可拆分");
                return;
            }
            DB.Call("sales.TradeEdit.checkSplit", tradeStatusToHandle, tradeId);
            //选中的订单数量等于订单总数量时，说明是全部拆分
            bool isAllGoods=false;
            if (this.showTradeOrderBySuite)
            {
                decimal checkOrderCount = 0;
                decimal allOrderCount = 0;
                ForEach(each =>
                {
                    checkOrderCount += each.Q("goods_number").Text.ToDecimal(0);
                }, "#goods_list > tr:checked");
                ForEach(each =>
                {
                    allOrderCount += each.Q("goods_number").Text.ToDecimal(0);
                }, "#goods_list > tr");
                isAllGoods = allOrderCount == checkOrderCount;
            }
            else
            {
                decimal checkGoodsCount = 0;
                ForEach(element =>
                {
                    int refundStatus = element.GetData("refund_status", 0);
                    if (refundStatus > 1)
                        return;//已退款货品不计数
                    checkGoodsCount += element.Field("num").Value.ToDecimal(0);
                }, "#goods_list > tr:checked");
                if (checkGoodsCount == 0M)
                {
                    Alert("请选择有效货品(未退款)");
                    return;
                }
                isAllGoods = checkGoodsCount == totalGoodsCount;
            }
            var param = new TradeQuickSplitParams()
            {
                tradeId = tradeId,
                warehouseId = srcRow.GetData("warehouse_id", 0),
                versionId = srcRow.GetData("version_id", 0),
                ordersIds = orders,
                tradeStatus = tradeStatusToHandle,
                supSuite = true,//组合装货品打散再拆分子订单到拆分出来的新订单中
                bySuite = showTradeOrderBySuite,
                isAllGoods=isAllGoods
            };
            if (DoModal<TradeQuickSplitWindow, TradeQuickSplitParams>(null, param) == IDOK)
            {
                Q("#goods_list").DbRefresh();
                if (isRefreshAfterSplit(SalesSplitType.FAST_SPLIT))
                {
                    Q("#trade_list").DbRefresh();
                }
                else
                {
                    this.RefreshTrade(tradeId);
                }
            }
        }

        /// <summary>
        /// With suite display on, the server maps the given ids and trade to the order ids, and
        /// each result is converted to an integer. With suite display off, the same list object is
        /// returned.
        /// </summary>
        private List<int> queryBySuiteId(List<int> list)
        {
            if (this.showTradeOrderBySuite)
            {
                var param = DB.Call("sales.TradeQuery.querySuiteOrderId", list, tradeId) as IList;
                List<int> subList = new List<int>();
                for (int i = 0; i < param.Count; i++)
                {
                    subList.Add(CommonUtil.ExtensionMethods.ToInteger(param[i]));
                }
                return subList;
            }
            return list;
        }


        /// <summary>
        /// 快速全量拆分
        /// </summary>
        [Htmlayout.Command("#reserve_mnu_split")]
        private void OnCommandGoodsQuickSplit()
        {
            Element srcRow = Q("#trade_list > tr:checked");
            if (srcRow == null)
            {
                base.Alert("请选择订单");
                return;
            }
            tradeId = srcRow.RecId();
            decimal checkGoodsCount = 0;
            var goodsList = new List<int>();
            ForEach(element =>
            {
                goodsList.Add(element.GetData("spec_id", 0));
                checkGoodsCount += element.Field("num").Value.ToDecimal(0);
            }, "#reserve_list > tr:checked");
            if (goodsList.Count == 0)
            {
                Alert("请选择要拆分的货品");
                return;
            }
            decimal totalGoodsCount = srcRow.GetData("goods_count", 0.0M);
            if (totalGoodsCount == 0M)
            {
                Alert("订单货品总量为0,不可拆分");
                return;
            }
            DB.Call("sales.TradeEdit.checkSplit", tradeStatusToHandle, tradeId);
            // An empty result means the checked specs have no order usable for a split in this
            // trade.
            var orderIds = DB.Call("sales.TradeQuery.getOrderIdsBySpecId", tradeId, goodsList, true) as IList;
            if (orderIds.Count == 0)
            {
                Alert("请选择有效货品(未退款)");
                return;
            }
            var param = new TradeQuickSplitParams()
            {
                tradeId = tradeId,
                warehouseId = srcRow.GetData("warehouse_id", 0),
                versionId = srcRow.GetData("version_id", 0),
                ordersIds = orderIds.Cast<int>().ToList(),
                tradeStatus = tradeStatusToHandle,
                isAllGoods=checkGoodsCount== totalGoodsCount
            };
            // This path reloads the whole trade list and the reserve list, not a single trade row.
            if (DoModal<TradeQuickSplitWindow, TradeQuickSplitParams>(null, param) == IDOK)
            {
                Q("#trade_list").DbRefresh();
                Q("#reserve_list").DbRefresh();
            }
        }

        /// <summary>
        /// 退款菜单退款
        /// </summary>
        [Htmlayout.Command("#goods_mnu_refund")]
        private void OnCommandGoodsRefund(Element e)
        {
            var orders = new List<int>();
            var goodsList = Q("#goods_list");
            // A supply-distribution platform id, or platform_id -1, on any checked row throws and
            // ends the handler, so one such row blocks the whole refund.
            goodsList.ForEach(
                (element) =>
                {
                    int platformId = element.GetData("platform_id", 0);
                    if (FxUtils.isFx(platformId))
                    {
                        throw new AlertException("系统供销订单只能右键选中订单 退款/取消");
                    }
                    if (platformId == -1)
                    {
                        throw new AlertException("天猫换货不可直接取消子订单,请在退换管理取消退换单");
                    }
                    orders.Add(element.RecId());
                },
                "tr:not(.header):checked"
            );

            if (orders.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            // The refund dialog gets order ids expanded by suite. On IDOK, the trade held in
            // tradeId and the goods list are reloaded.
            orders = queryBySuiteId(orders);
            var param = new InsaleRefundParams()
            {
                orderList = orders
            };
            if (DoModal<InsaleRefundWindow, InsaleRefundParams>(null, param) == IDOK)
            {
                RefreshTrade(tradeId);
                goodsList.DbRefresh();
            }
        }

        /// <summary>
        /// 还原退款
        /// </summary>
        [Htmlayout.Command("#goods_mnu_restore")]
        void OnCommandGoodsRestoreRefund(Element e)
        {
            var orders = new List<int>();
            var goodsList = Q("#goods_list");
            goodsList.ForEach(
                (element) =>
                {
                    int refundStatus = element.GetData("refund_status", 0);
                    // Every checked row must be refunded at least to RS_REFUNDED. The first row
                    // below that throws, naming its goods, and nothing is restored.
                    if (refundStatus < RefundStatus.RS_REFUNDED)
                    {
                        throw new AlertException("货品“" + element.Field("goods_name").StringValue + "”未退款");
                    }
                    orders.Add(element.RecId());
                },
                "tr:not(.header):checked"
            );

            if (orders.Count == 0)
            {
                Alert("请选择货品");
                return;
            }

            // Restore ids are expanded by suite, as in the refund path.
            orders = queryBySuiteId(orders);
            var param = new InsaleRefundParams()
            {
                orderList = orders,
                Restore = true
            };
            if (DoModal<InsaleRefundWindow, InsaleRefundParams>(null, param) == IDOK)
            {
                RefreshTrade(tradeId);
                goodsList.DbRefresh();
            }
        }

        /// <summary>
        /// 拒绝退款处理的订单[普通模式]
        /// </summary>
        /// <param name="e"></param>
        [Htmlayout.Command("#mnu_reject_refund_one")]
        void OnRejuctRefundOne(Element e)
        {
            // The checked goods row ids go to the server as they are, without suite expansion. An
            // empty selection throws.
            var orders = Q("#goods_list").SelectedRowsId(false);
            if (orders.Count == 0)
            {
                throw new AlertException("请选择需要拒绝申请退款的货品");
            }
            DB.Call("aftersales.refund.Refund.rejectApplyRefund", orders);
            RefreshTrade(tradeId);
            Q("#goods_list").DbRefresh();
            Alert("拒绝退款申请成功！");
        }

        /// <summary>
        /// 打开取消拆分
        /// </summary>
        [Htmlayout.Command("#goods_mnu_split_revert")]
        void OnCommandGoodsSplitRevert(Element e)
        {
            Element srcRow = Q("#trade_list > tr:checked");
            if (srcRow == null)
            {
                base.Alert("请选择订单");
                return;
            }
            // Supply-distribution trades are refused before the dialog opens. The dialog gets the
            // id of the checked trade row.
            int platformId = srcRow.GetData("platform_id", 0);
            if (FxUtils.isFx(platformId))
            {
                Alert("系统供销不允许操作");
                return;
            }
            if (DoModal<TradeSplitRevertWindow, int>(null, srcRow.RecId()) == IDOK)
            {
                // After a revert, the trade held in tradeId is refreshed and then the whole trade
                // list is reloaded.
                RefreshTrade(tradeId);
                Q("#trade_list").DbRefresh();
            }
        }

        /// <summary>
        /// 组合装更改打印方式(处理对象，订单ID，打印方式)
        /// </summary>
        /// <param name="e"></param>
        [Htmlayout.Command("#mnu_goods_change_print li")]
        void OnCommandChgPrintSuite(Element e)
        {
            var orderIds = new List<long>();

            ForEach(element =>
            {
                // Only suite rows (suite_id above 0) that are unrefunded or partly refunded are
                // collected. Other checked rows are dropped without a message.
                if (element.GetData("suite_id", 0) > 0 
                    && element.GetData("refund_status", 0) <= RefundStatus.RS_REFUNDED_PART)//未退款和部分退款都可以修改
                {
                    orderIds.Add(element.RecId());
                }
            }, "#goods_list > tr:not(.header):checked");

            if (orderIds.Count == 0)
            {
                Alert("请选择要更改的未退款组合装货品");
                return;
            }

            if (!Confirm("确定更改所选组合装的打印方式?"))
            {
                return;
            }

            // The value attribute of the clicked menu item gives the print mode, with 0 when the
            // attribute is missing. It is sent with the status, trade and order ids.
            int printMode = e.AttrInt("value", 0);
            DB.Call("sales.TradeEdit.changeSuitePrintMode", tradeStatusToHandle, tradeId, orderIds, printMode);
            Q("#goods_list").DbRefresh();
        }
    }
}
