/*
 * Runs the order commands of the trade-editing window. These cover opening a goods page, raising a
 * missing-goods service case, turning goods into a purchase application, editing goods, note,
 * customer-service and print remarks, merging orders by hand or in batch, and splitting orders in
 * several ways. Most handlers read the checked rows of #trade_list, #goods_list, #unmerge_list or
 * #note_list and stop with an Alert when a check fails. They then pass a params object to a modal
 * window and, on IDOK, read the results back from that same object to update cells, refresh lists
 * or fill an ErrorListWindow stored in errorWin. Class fields such as tradeId, tradeStatusToHandle
 * and the allow* merge switches steer these checks. Three merge entry points share mergeTrades,
 * which compares each row against the first values it saw before TradeMergeWindow picks the main
 * order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    internal abstract partial class TradeEditableWindow : BaseWindow<Dictionary<string, object>>
    {
        #region 订单处理
        ///<summary>
        ///<para>打开线上货品链接页面</para>
        ///<para>需配置链接：</para>
        /// <para>【生成系列编码的匹配链接】或者【生成单品编码的匹配链接】或者【部分赠品的匹配链接】</para>
        /// <para>例如：https://item.taobao.com/item.htm?id=[平台货品ID]</para>    
        ///</summary>
        [Htmlayout.Command("#mnu_open_api_goods_page")]
        void OnCommandOpenApiGoodsPage(Element e)
        {
            // Only the first checked goods row is used. A platform_id of 0 or below means the row
            // has no online goods behind it, so there is no page to open.
            Element goodsElement = Q("#goods_list > tr:checked");  //子订单
            if (goodsElement == null || goodsElement.GetData("platform_id", 0) <= 0)
            {
                Alert("请选择线上平台货品", false);
                return;
            }

            // The detail is looked up again by its rec_id rather than trusting the grid. A null
            // result means the row no longer matches the database, so the user is asked to refresh
            // instead of getting a wrong page.
            var apiGoodsData = DB.Call("sales.TradeQuery.queryApiGoodsByDetailId", goodsElement.RecId()) as IDictionary<string, object>;
            if (apiGoodsData == null)
            {
                Alert("订单信息发生变更，请刷新界面重新选择");
                return;
            }

            // Shop, goods and spec ids from the database row together pick the page that
            // GoodsFacade opens.
            var shopId = apiGoodsData["shop_id"].ToInteger();
            var apiGoodsId = apiGoodsData["goods_id"].ToString();
            var apiSpecId = apiGoodsData["spec_id"].ToString();

            GoodsFacade.LaunchGoodsPage(this, shopId, apiGoodsId, apiSpecId);
        }

        /**
         * 创建问题件，来源为商品少件
         */
        [Htmlayout.Command("#goods_mnu_lackgoods_case")]
        void OnCommandLackGoodsCase(Element e)
        {
            // A goods row must be checked before anything else, because the case text is built
            // from its fields.
            var goodsElsement = Q("#goods_list > tr:checked");  //子订单
            if (goodsElsement == null)
            {
                Alert("请选择货品");
                return;
            }

            var taskParams = new TaskParams();
 
            // 1.查询主订单
            var tradeElement = Q("#trade_list > tr:checked");
            // With no checked trade row the method stops at the else branch, so taskParams is only
            // filled when a trade is checked.
            if (tradeElement != null)
            {
                var tradeDbId = tradeElement.RecId();
                // The checked trade must be the order this window tracks in tradeId. Otherwise the
                // goods row may belong to another order and the case would point at the wrong one.
                if (tradeDbId != tradeId) // 不相等的情况就是不符合原来的逻辑了，先退出
                {
                    Alert("该货品对应的订单与界面选中的订单不一致");
                    return;
                }

                taskParams.orderType = 1;
                taskParams.orderID = tradeId;
                taskParams.orderNO = tradeElement.Field("trade_no").StringValue;
                taskParams.shopID = tradeElement.GetData("shop_id", 0);
                taskParams.shopName = tradeElement.Field("shop_name").StringValue;
                // The customer id becomes the case's object id, with objectType 3 set below to
                // match.
                taskParams.objectId = tradeElement.GetData("customer_id", 0);

                int recId = goodsElsement.RecId();
                // The buyer nick is fetched from the database by the goods detail rec_id rather
                // than read from the grid, and is cast straight to string.
                taskParams.objectName = (string)DB.Call("sales.TradeQuery.getUnFuzzyInfo", recId, "buyer_nick", 0, 0, string.Empty);
                taskParams.objectType = 3;  // 客户
                taskParams.warehouseID = tradeElement.GetData("warehouse_id", 0);
            }
            else
            {
                Alert("请选择订单");
                return;
            }
            
            // Builds the case text from the goods row. For example, spec_no A01, num 2,
            // share_price 10 and share_amount 20 give "商家编码： A01 … 数量：2价格:10 总价：20".
            string text = "商家编码： " + goodsElsement.Field("spec_no").Value + " 编号：" + goodsElsement.Field("goods_no").Value +
                " 品名：" + goodsElsement.Field("goods_name").Value + " 规格码：" + goodsElsement.Field("spec_code").Value +
                " 数量：" + goodsElsement.Field("num").Value + "价格:" + goodsElsement.Field("share_price").Value
                + " 总价：" + goodsElsement.Field("share_amount").Value;

            taskParams.textarea = text;

            // The dialog result only controls this early return, since nothing runs after it
            // either way.
            if (DoModal<NewServiceCaseWindow, TaskParams>(null, taskParams) != IDOK)
            {
                return;
            }
        }

        /// <summary>
        /// 货品转采购申请
        /// </summary>
        [Htmlayout.Command("#sales_check_mnu_to_apply")]
        void OnCommandToApply()
        {
            // The goods list's tab_key holds the rec_id of the trade whose goods are shown, and 0
            // means no trade. It is reused below to find that trade row.
            int selectedTab = Q("[name=goods_list]").AttrInt("tab_key", 0);
            if (selectedTab == 0)
            {
                Alert("请选择订单");
                return;
            }
            // 主订单
            Element tradeElement = Q(string.Format("#trade_list > tr[rec_id={0}]", selectedTab));
            if (tradeElement == null)
            {
                Alert("请先选择订单！");
                return;
            }

            // The purchase application uses the warehouse of the trade the goods belong to.
            int warehouseId = tradeElement.GetData("warehouse_id", 0);
            
            // 子订单
            Element goodsElsement = Q("#goods_list").SelectedRow();
            // SelectedRow only checks that the list has a row. The spec ids and quantities are
            // collected from every checked non-header row below.
            if (goodsElsement == null)
            {
                Alert("请先添加货品！");
                return;
            }
            List<int> specIds = new List<int>();
            List<decimal> numArr = new List<decimal>();
            // specIds and numArr are filled in the same pass, so index i of both lists describes
            // the same goods row. A num that cannot be read becomes 0.
            ForEach(element =>
                                {                                    
                                    specIds.Add(element.GetData("spec_id", 0));
                                    numArr.Add(element.GetData("num", string.Empty).ToDecimal(0));
                                }, "#goods_list>tr:checked:not(.header)");
            // The current session user is recorded as the applicant.
            PurchaseApplyParams args = new PurchaseApplyParams { SpecIds = specIds, Numbers = numArr, ApplicantId = Session.UID(), WarehouseId = warehouseId };
            if (DoModal<PurchaseApplyWindow, PurchaseApplyParams>(null, args) != IDOK)
            {
                return;
            }
        }
        
        /// <summary>
        /// 修改订单打印备注
        /// </summary>
        [Htmlayout.Command("#goods_mnu_update_remark")]
        void OnCommandUpdateRemark(Element e)
        {
            // The remark is edited for a single goods detail, the first checked row.
            Element goodsElement = Q("#goods_list > tr:checked");
            if (goodsElement == null)
            {
                Alert("请选择子订单。");
                return;
            }

            // The trade status being handled goes with the goods detail rec_id, so the dialog can
            // apply its own rules for that status.
            var parameters = new GoodsPrintRemarkParams
            {
                Status = tradeStatusToHandle,
                OrderId = goodsElement.RecId(),
                Remark = goodsElement.Field("remark").StringValue,
            };
            // On OK the dialog has written the saved remark back into parameters, and it is copied
            // into the cell without reloading the list.
            if (DoModal<TradeGoodsRemarkWindow, GoodsPrintRemarkParams>(null, parameters) == IDOK)
            {
                goodsElement.Field("remark").SetValue(parameters.Remark);
            }
        }

        [Htmlayout.Click("#btn_add_note")]
        void OnAddNote()
        {
            // The note list's tab_key holds the rec_id of the trade whose notes are shown, and 0
            // means none is shown.
            int selectedTab = Q("[name=note_list]").AttrInt("tab_key", 0);
            if (selectedTab == 0)
            {
                Alert("请选择订单");
                return;
            }

            // A new note carries only the order id and Type 1. NoteEditWindow reports the
            // resulting count in NoteCount.
            var parameters = new NoteEditParams() { Type = 1, OrderId = selectedTab };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, parameters) == IDOK)
            {
                // 更新订单行备注数量
                Q(string.Format("#trade_list > tr[rec_id={0}]", selectedTab)).SetData("note_count", parameters.NoteCount);
                // The new count goes both to the trade row's data and to the #note_count display,
                // and the note list is then reloaded to show the new note.
                Q("#note_count").SetValue(parameters.NoteCount);
                Q("#note_list").DbRefresh();
            }
        }

        /// <summary>
        /// Both the change button and a double-click on a note row open the editor for the checked
        /// visible row. With no such row the method returns without a message.
        /// </summary>
        [Htmlayout.Click("#btn_chg_note")]
        [Htmlayout.DblClickTR("#note_list > tr")]
        void OnModifyNote()
        {
            Element selectedRow = Q("#note_list > tr:checked:not([hidden])");
            if (selectedRow == null)
            {
                return;
            }

            // The existing message text and note type are passed so the dialog opens filled in for
            // editing, not as a new note.
            var parameters = new NoteEditParams() 
            {
                NoteRecId = selectedRow.RecId(),
                Message = selectedRow.Field("message").Text,
                Type = selectedRow.GetData("type", 0),
            };
            if (DoModal<NoteEditWindow, NoteEditParams>(null, parameters) == IDOK)
            {
                Q("#note_list").DbRefresh();
            }
        }

        /// <summary>
        /// Only clicks on the icon of the remark title open the editor. Other mouse events that
        /// match the mask are ignored.
        /// </summary>
        [Htmlayout.MouseEvent("#cs_remark_title", 65540u)]
        void OnModifyCsRemark(Element e, MouseArguments evt)
        {
            if(!evt.IsOnIcon)
            {
                return;
            }
            ModifyCsRemark();
        }

        /// <summary>
        /// Also public, so it can be called outside the title click handler.
        /// </summary>
        public void ModifyCsRemark()
        {
            Element selectedRow = Q("#trade_list").SelectedRow();
            if (selectedRow == null)
            {
                Alert("请选择订单");
                return;
            }
            // This local tradeId hides the class field of the same name, so the callback works on
            // the selected row's trade rather than on the tracked one.
            int tradeId = selectedRow.RecId();
            // The dialog runs inside BatchForce's callback, which receives a force password.
            this.BatchForce((forcePwd) => 
            {
                var parameters = new TradeRemarkParams
                {
                    Status = tradeStatusToHandle,
                    TradeIds = new List<int>() { tradeId }, 
                    Remark = Q("#cs_remark").StringValue
                };
                if (DoModal<TradeCsRemarkWindow, TradeRemarkParams>(null, parameters) == IDOK)
                {
                    // A non-empty Errorlist means the save failed for the listed orders. It is
                    // shown, and execution still goes on to update #cs_remark and refresh the
                    // trade.
                    if (parameters.Errorlist != null && parameters.Errorlist.Count > 0)
                    {
                        // The error window is kept in errorWin rather than shown modally, so the
                        // user can keep working while it is open.
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "客服备注修改失败原因",
                            Key = "order_id",
                            Head = new CommonUtil.TupleList
                    {
                        { "order_no", "订单编号" },
                        { "error", "错误原因" }
                    },
                            Rows = parameters.Errorlist
                        });
                    }
                    Q("#cs_remark").SetValue(parameters.Remark);
                    this.RefreshTrade(tradeId);
                }
            });
        }

        [Htmlayout.MouseEvent("#print_title", 65540u)]
        void OnModifyPrintRemark(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
            {
                return;
            }
            Element selectedRow = Q("#trade_list").SelectedRow();
            if (selectedRow == null)
            {
                Alert("请选择订单");
                return;
            }
            int tradeId = selectedRow.RecId();
            // Unlike the customer-service remark, the force password from BatchForce is passed on
            // to the dialog in BatchForcePwd.
            this.BatchForce((forcePwd) =>
            {
                var parameters = new TradeRemarkParams
                {
                    Status = tradeStatusToHandle,
                    TradeIds = new List<int>() { tradeId },
                    Remark = Q("#print_remark").StringValue,
                    BatchForcePwd = forcePwd
                };
                if (DoModal<TradePrintRemarkWindow, TradeRemarkParams>(null, parameters) == IDOK)
                {
                    if (parameters.Errorlist != null && parameters.Errorlist.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "打印备注修改失败原因",
                            Key = "order_id",
                            Head = new CommonUtil.TupleList
                    {
                        { "order_no", "订单编号" },
                        { "error", "错误原因" }
                    },
                            Rows = parameters.Errorlist
                        });
                        // When there are errors it returns here, so #print_remark keeps its old
                        // text and the trade is not refreshed.
                        return;
                    }
                    // The remark shown comes from the dialog's saved value, and RefreshTrade then
                    // reloads the row.
                    Q("#print_remark").SetValue(parameters.Remark);
                    this.RefreshTrade(tradeId);
                }
            });
        }

        [Htmlayout.Command("#rew_order_link")]
        void RawOrderLink()
        {
            // Works on the first checked trade row only.
            Element tradeElement = Q("#trade_list > tr:checked");
            if (tradeElement == null) // 未找到匹配的主订单
            {
                Alert("请选择订单");
                return;
            }
            // Only platform_id 1 is supported, and any other platform stops here.
            var platformId = tradeElement.GetData("platform_id", 0).ToInteger();
            var tradeId = tradeElement.RecId();
            if (platformId != 1)
            {
                Alert("该店铺类型暂时不支持直接查看原始单网页");
                return ;
            }
            // The server returns the source trade ids of the order as a list, since one system
            // order can come from several source orders.
            var srcTidList = (List<object>)DB.Call("sales.RawTrade.getSrcTids", tradeId);
            // At most 6 pages are opened. For example, 9 source ids open the first 6, and 3 ids
            // set loopLength to 3 and open all 3.
            int loopLength = 6;

            if (srcTidList.Count == 0)
            {
                Alert("原始单号不存在");
                return;
            }
            if (srcTidList.Count < 6)
            {
                loopLength = srcTidList.Count;
            }

            for (int i = 0; i < loopLength; i++)
            {
                var url = "https://trade.tmall.com/detail/orderDetail.htm?bizOrderId=" + srcTidList[i];
                // Each page is opened through a shell execute of the built URL, so it goes to the
                // system's default handler.
                Utils.ShellExec(url);
            }
        }
        #endregion

        [Htmlayout.Click("#btn_invalid_goods")]
        void OnQueryInvalidGoods()
        {
            // The dialog's result is ignored, and the invalid goods count is refreshed after it
            // closes either way.
            DoModal<TradeInvalidGoodsWindow, object>();
            RefreshInvalidGoodsNum();
        }

        #region 合并订单
        [Htmlayout.Click("#btn_merge")]
        [Htmlayout.Command("#mnu_merge")]
        void OnMergeTrade(Element e, BehaviorArguments evt)
        {
            // Hidden rows are excluded, so rows filtered out of view are never merged even if
            // checked.
            Element tradeList = Q("#trade_list");

            List<Element> tradeCheckList = tradeList.FindAll(":root > tr:checked:not([hidden])");
            // At least two visible checked rows are needed before any per-row checks run.
            if (tradeCheckList.Count <= 1)
            {
                Alert("合并的订单至少选两个以上");
                return;
            }

            // The rows come from #trade_list itself, so mergeTrades is told the main order is not
            // an unmerge-list row.
            mergeTrades(tradeCheckList, false);
        }

        [Htmlayout.Command("#mnu_merge_select")]
        void OnMergeSelectedUnmergeTrade(Element e, BehaviorArguments evt)
        {
            Element unmergeList = Q("#unmerge_list");
            // The rows come from the same-name unmerge list. The true flag lets mergeTrades rebind
            // the main row in place when the first row stays the main order.
            List<Element> tradeCheckList = unmergeList.FindAll(":root > tr:checked:not([hidden])");
            if (tradeCheckList.Count <= 1)
            {
                Alert("合并的订单至少选两个以上");
                return;
            }

            mergeTrades(tradeCheckList, true);
            // The trade list is reloaded after the merge attempt, whether or not the merge went
            // ahead.
            Q("#trade_list").DbRefresh();
        }

        [Htmlayout.Command("#mnu_merge_to_main")]
        void OnMergeUnmergeToMainTrade(Element e, BehaviorArguments evt)
        {
            // The trade selected in #trade_list is the fixed target order for the unmerged rows.
            Element tradeElement = Q("#trade_list").SelectedRow();
            if (tradeElement == null)
            {
                Alert("请选择主单");
                return;
            }

            Element unmergeList = Q("#unmerge_list");
            List<Element> tradeCheckList = unmergeList.FindAll(":root > tr:checked:not([hidden])");
            // One checked unmerge row is enough here, because the selected trade makes the second.
            if (tradeCheckList.Count == 0)
            {   
                Alert("请选择同名未合并订单");
                return;
            }
            // Putting the trade first makes it tradeList[0], and lockMainTrade = true asks
            // TradeMergeWindow to keep it as the main order.
            tradeCheckList.Insert(0, tradeElement);

            mergeTrades(tradeCheckList, false, true);
            Q("#trade_list").DbRefresh();
        }

        /// <summary>
        /// 合并订单
        /// </summary>
        /// <param name="mainTradeInUnmergeList">如果被合并到的主订单在其他未合并订单之中</param>
        void mergeTrades(List<Element> tradeList, bool mainTradeInUnmergeList, bool lockMainTrade = false)
        {
            // -1 marks that no delivery term has been seen yet, and the first row's delivery_term
            // then becomes the one every other row must match.
            int deliveryTerm = -1;

            // The null and 0 starting values of the fields below work the same way: the first row
            // fills them, and each later row is compared with that.
            string nickName = null;
            string senderTel = null;
            string receiverInfo = null;
            string encryptConfig = null;
            string encryptReceiverInfo = null;
            // These flags make each warning confirmation appear at most once per merge, so later
            // rows with the same kind of difference pass without asking again.
            bool tipNickAndPhone = true;
            bool tipNickPhoneReceiverInfo = true;
            bool requireConfirmDiffShop = true;
            bool requireConfirmDiffPlanTime = true;
            int shopId = 0;
            bool hasDiffNickName = false;
            string delayToTime = null;
            // Set as soon as a row carries an oaid_md5 and mixed-shop merging is off, or the row's
            // platform is not 173. Once set it stays set for later rows.
            bool hasTrade173 = false;
            List<int> tradeIdList = new List<int>();
            // Keyed by trade id in selection order, so TradeMergeWindow gets the rows in the order
            // they were checked.
            var tradeInfoList = new CommonUtil.OrderedDictionary<int, Dictionary<string, object>>();

            // Every check below returns from the whole method, so one bad row or one declined
            // Confirm cancels the merge and nothing reaches the dialog.
            foreach (Element tradeElement in tradeList)
            {
                int platformId = tradeElement.GetData("platform_id", 0);
                // Rows whose platform FxUtils.isFx accepts cannot be merged at all.
                if (FxUtils.isFx(platformId))
                {
                    Alert("系统供销订单" + tradeElement.Field("trade_no").StringValue + "不能合并");
                    return;
                }

                // A non-empty oaid_md5 is how the code marks an encrypted order.
                string md5Info = tradeElement.GetData("oaid_md5", string.Empty);
                if (md5Info != string.Empty)
                {
                    // For example, if row one is plain and row two has an md5 on platform 173
                    // while mixed-shop merging is allowed, hasTrade173 stays false. The same md5
                    // on any other platform sets it.
                    if (!allowDiffShopMerge)
                    {
                        hasTrade173 = true;
                    }
                    else if (platformId != 173) // 允许不同店铺合并但是存在加密订单时也不允许合并
                    {
                        hasTrade173 = true;
                    }
                }
                
                // 货到付款只允许一个订单存在
                int tDeliveryTerm = tradeElement.GetData("delivery_term", 0);
                // delivery_term 2 is rejected for every row, so no row with it can ever be merged
                // here.
                if (tDeliveryTerm == 2)
                {
                    Alert("订单" + tradeElement.Field("trade_no").StringValue + "货到付款不能合并");
                    return;
                }
                
                // 客户网名不同
                string tNickName = tradeElement.Field("buyer_nick").StringValue;
                // The first row's nick is the reference. A later mismatch either stops the merge
                // or sets hasDiffNickName, which makes any later phone or receiver difference
                // fatal.
                if (nickName == null)
                {
                    nickName = tNickName;
                }
                else if (!nickName.Equals(tNickName))
                {
                    if (!allowDiffCustomerMerge)
                    {
                        Alert("订单" + tradeElement.Field("trade_no").StringValue + "客户网名不同，不能合并");
                        return;
                    }
                    hasDiffNickName = true;
                }
                
                // 店铺不同
                int tShopId = tradeElement.GetData("shop_id", 0);
                // A differing shop is fatal once hasTrade173 is set. Otherwise the user confirms
                // once for the whole merge.
                if (shopId == 0)
                {
                    shopId = tShopId;
                }
                else if (shopId != tShopId)
                {
                    if (hasTrade173)
                    {
                        Alert("订单店铺不同，不允许合并");
                        return;
                    }
                    if (requireConfirmDiffShop && !Confirm("店铺名称不同，是否继续合并？"))
                    {
                        return;
                    }
                    requireConfirmDiffShop = false;
                }

                //计划发货时间不同
                string tDelayToTime = tradeElement.Field("delay_to_time").DateValue.ToString();
                if (delayToTime == null)
                {
                    delayToTime = tDelayToTime;
                }
                else if (delayToTime != tDelayToTime)
                {
                    if (requireConfirmDiffPlanTime && !Confirm("计划发货时间不同，合并后计划发货时间会取更早的时间，是否继续合并？"))
                    {
                        return;
                    }
                    requireConfirmDiffPlanTime = false;
                }

                // encryptConfig takes the first row's md5, which may be empty, so every later row
                // is compared against the first row's encryption.
                if (encryptConfig == null)
                {
                    encryptConfig = md5Info;
                }

                // This branch runs when either the current row or the first row is encrypted. An
                // empty md5 on one side and a non-empty one on the other is fatal: for example,
                // first "" and second non-empty gives the alert below.
                if (md5Info != string.Empty || encryptConfig != string.Empty)
                {
                    if ((md5Info == string.Empty && encryptConfig.Length > 0) || (encryptConfig == string.Empty && md5Info.Length > 0))
                    {
                        Alert("订单加密规则不同不允许合并");
                        return;
                    }
                    // Both rows are encrypted but with different md5 values, so receiver fields
                    // are compared as they are shown in the grid.
                    if (md5Info != encryptConfig)
                    {
                        string encryptReceiverInfoTmp = tradeElement.Field("receiver_name").StringValue + " " + tradeElement.Field("receiver_mobile").StringValue + " "
                           + tradeElement.Field("receiver_area").StringValue + " " + tradeElement.Field("receiver_address").StringValue;
                        // The first row whose md5 differs becomes the reference for this
                        // comparison. Its own comparison is always equal and goes to the else
                        // branch's confirmation.
                        if (encryptReceiverInfo == null)
                        {
                            encryptReceiverInfo = encryptReceiverInfoTmp;
                        }
                        if (!encryptReceiverInfo.Equals(encryptReceiverInfoTmp))
                        {
                            // Different displayed receiver details stop the merge unless
                            // allowDiffReceiverInfoMerge is on, and even then the user must
                            // confirm.
                            if (!allowDiffReceiverInfoMerge)
                            {
                                Alert("订单收件信息不同，不允许合并");
                                return;
                            }
                            else if (!Confirm("订单收件人信息不同，是否允许合并？"))
                            {
                                return;
                            }
                        }
                        else
                        {
                            if (!Confirm("订单收件人加密信息不同，是否允许合并？"))
                            {
                                return;
                            }
                        }
                    }
                }
                else
                {
                    // Both the row and the first row are plain, so the unmasked receiver data is
                    // loaded from the database by rec_id before comparing.
                    var rawData = (IDictionary<string, object>)DB.Call("sales.TradeQuery.getAllPlainInfoForInternalHandel", tradeElement.RecId());
                    // 电话跟姓名不同
                    string tReceiverTel = rawData["receiver_mobile"].ToString();
                    // An empty reference phone takes the current one, and an empty phone on a
                    // later row skips the comparison. A phone therefore only has to agree with the
                    // first non-empty one.
                    if (string.IsNullOrEmpty(senderTel))
                    {
                        senderTel = tReceiverTel;
                    }
                    else if (!string.IsNullOrEmpty(tReceiverTel) && !senderTel.Equals(tReceiverTel))
                    {
                        // A differing phone is fatal when an encrypted order is involved and
                        // differing receivers are not allowed, or when the nick already differed.
                        // Otherwise the user confirms once.
                        if (hasTrade173 && !allowDiffReceiverInfoMerge)
                        {
                            Alert("订单电话不同，不允许合并");
                            return;
                        }
                        if (hasDiffNickName)
                        {
                            Alert("客户网名及电话都不相同，不允许合并");
                            return;
                        }
                        if (tipNickAndPhone && !Confirm("客户电话不同，是否继续合并？"))
                        {
                            return;
                        }
                        tipNickAndPhone = false;
                    }
                    // 姓名、地址不同
                    string tReceiverInfo = rawData["receiver_name"].ToString() + " " + tradeElement.Field("receiver_area").StringValue + " "
                                   + rawData["receiver_address"].ToString();
                    // Receiver name and address come from the database and the area from the grid.
                    // All three must form the same string as the first row's, or the same rules as
                    // for the phone apply.
                    if (receiverInfo == null)
                    {
                        receiverInfo = tReceiverInfo;
                    }
                    else if (!receiverInfo.Equals(tReceiverInfo))
                    {
                        if (hasTrade173 && !allowDiffReceiverInfoMerge)
                        {
                            Alert("订单收件信息不同，不允许合并");
                            return;
                        }
                        if (hasDiffNickName)
                        {
                            Alert("客户网名及收件信息都不相同，不允许合并");
                            return;
                        }
                        if (tipNickPhoneReceiverInfo && !Confirm("收件人或收货地址不同，是否继续合并？"))
                        {
                            return;
                        }
                        tipNickPhoneReceiverInfo = false;
                    }
                }
                // 发货条件不同
                if (deliveryTerm == -1)
                {
                    // Every row must share the first row's delivery_term, and no confirmation can
                    // override this.
                    deliveryTerm = tDeliveryTerm;
                }
                else if (deliveryTerm != tDeliveryTerm)
                {
                    Alert("订单的发货条件不同，不允许合并");
                    return;
                }

                // Only field inputs not marked not_update or not_insert are collected, so
                // TradeMergeWindow gets just the editable order values.
                int tradeId = tradeElement.RecId();
                var tradeInfo = tradeElement.Inputs("[field]:not([not_update]):not([not_insert])");
                tradeIdList.Add(tradeId);
                tradeInfoList.Add(tradeId, tradeInfo);
            }

            // The count of rows that passed every check decides the outcome, with fewer than two
            // shown as an error.
            switch (tradeInfoList.Count)
            {
                case 0:
                    Alert("请选择订单");
                    return;
                case 1:
                    Alert("合并至少选择两个订单");
                    return;
                default:
                    // Stops when the server reports a commission or home-delivery conflict and the
                    // user declines to go on.
                    if (tradeMergeCheckIsCpsAndHome(tradeIdList))
                    {
                        return;
                    }
                    var trade = new TradeMergeParams
                    {
                        TradeList = tradeInfoList,
                        LockMainTrade = lockMainTrade
                    };
                    if (DoModal<TradeMergeWindow, TradeMergeParams>(null, trade) == IDOK)
                    {
                        // TradeMergeWindow reports the chosen main order. If it is not
                        // tradeList[0], the unmerge-row rebinding is skipped and the trade is
                        // refreshed instead.
                        int mainTradeId = trade.MainTradeId;
                        if (tradeList[0].RecId() != mainTradeId)
                        {
                            mainTradeInUnmergeList = false;
                        }
                        // Every merged order except the main one is removed both from the page and
                        // from tradeList. Single throws unless exactly one row has that id.
                        foreach (int id in tradeInfoList.Keys)
                        {
                            if (id != mainTradeId)
                            {
                                Element element = tradeList.Where(e => e.RecId() == id).Single();
                                element.Destroy(true, true);
                                tradeList.Remove(element);
                            }
                        }
                        if (mainTradeInUnmergeList)
                        {
                            // The main row stays in the unmerge list and is rebound from a fresh
                            // database row, so its values show the merged order.
                            Element mainTradeElement = tradeList.Where(e => e.RecId() == mainTradeId).SingleOrDefault();
                            mainTradeElement.Bind(DB.Row("sales.TradeQuery.get", mainTradeId), "trade_id", "sales.TradeCheck.queryUnmerge");
                        }
                        else
                        {
                            this.RefreshTrade(mainTradeId);
                        }
                        // The goods list is reloaded because the main order now holds the goods of
                        // every merged order.
                        Q("#goods_list").DbRefresh();
                    }
                    break;
        	}
        }
        /// <summary>
        /// 检查 是否cps和hp是否可以合并
        /// </summary>
        bool tradeMergeCheckIsCpsAndHome(List<int>tradeIdList)
        {
            // The server gets all merge ids and returns an empty message when there is no
            // conflict.
            var message = (string)DB.Call("sales.TradeQuery.checkIsCpsTradeWhenMerge", tradeIdList);
            if (!string.IsNullOrEmpty(message))
            {
                // Returns true, meaning abort, only when there is a message and the user declines
                // it.
                return !Confirm(message);
            }
            return false;
        }
        #endregion

        #region 批量合并订单
        [Htmlayout.MouseClick("#btn_batch_merge")]
        [Htmlayout.Command("#mnu_batch_merge")]
        [Htmlayout.Click("#mnu_batch_merge")]
        void OnBatchMergeTrade()
        {
            // BatchProcessSuccess handles the confirmation, the order ids and the error list
            // titled with the given text. Its callback merges by id through BatchMerge, and the
            // trade list is reloaded afterwards.
            BatchProcessSuccess((List<int> orderIds) =>
            {
                var result = BatchMerge(orderIds);
                return result;
            },
               "确认对选中订单执行自动合并吗?", "批量合并失败原因", true, true, isNeedRefreshSetting, "forceBatchCheck"
                );
            Q("#trade_list").DbRefresh();
        }

        [Htmlayout.MouseClick("#btn_batch_merge_select_trade")]
        [Htmlayout.Command("#mnu_batch_merge_select_trade")]
        [Htmlayout.Click("#mnu_batch_merge_select_trade")]
        void OnBatchMergeSelectTrade()
        {
            // Same flow as OnBatchMergeTrade, but each batch of ids goes through
            // BatchMergeSelectTrade.
            BatchProcessSuccess((List<int> orderIds) =>
            {
                var result = BatchMergeSelectTrade(orderIds);
                return result;
            },
             "确认对选中订单执行自动合并吗?", "批量合并失败原因", true, true, isNeedRefreshSetting, "forceBatchCheck"
             );
            Q("#trade_list").DbRefresh();
        }
        #endregion

        #region 拆分订单
        [Htmlayout.Click("#btn_split")]
        [Htmlayout.Command("#mnu_split")]
        void OnSplitTrade()
        {
            // Only the first visible checked order is split.
            Element tradeElement = Q("#trade_list > tr:checked:not([hidden])");
            if (tradeElement == null)
            {
                Alert("请选择要拆分的订单");
                return;
            }
            // Any non-zero is_sealed marks the order as not splittable.
            var isSealed = tradeElement.GetData("is_sealed", 0);
            if (isSealed != 0)
            {
                Alert("订单已标记为不可拆分订单");
                return;
            }
            // goods_count is read as a decimal. For example, 1 is rejected and 2 is allowed, since
            // a split needs at least two goods.
            var goodCount = tradeElement.GetData("goods_count", 0m);        // 货品数量
            if (goodCount <= 1)
            {
                Alert("订单中的货品数量小于2,不可拆分");
                return;
            }

            int tradeId = tradeElement.RecId();
            // The server check runs before the dialog opens, and its return value is not used.
            DB.Call("sales.TradeEdit.checkSplit", tradeStatusToHandle, tradeId);

            var parameters = new TradeSplitParams { TradeId = tradeId, tradeStatus = tradeStatusToHandle };
            // The list is refreshed only if the dialog returns OK and also reports splitOk, so a
            // dialog that closes with OK but without splitting leaves the list as it is.
            if (DoModal<TradeSplitWindow, TradeSplitParams>(null, parameters) == IDOK && parameters.splitOk)
            {
                Q("#trade_list").DbRefresh();
            }
        }

        /// <summary>
        /// 自动拆分订单
        /// </summary>
        [Htmlayout.Command("#mnu_auto_split")]
        void OnCommandAutoSplit()
        {
            Element tradeElement = Q("#trade_list");
            // All selected trade ids are passed, so the automatic split can handle several orders
            // at once.
            int[] selectedTab = tradeElement.SelectedRowsId(false).ToArray();
            if (selectedTab.Length == 0)
            {
                Alert("请选择要拆分的订单");
                return;
            }

            var parameters = new TradeAutoSplitParams { TradeIds = selectedTab.ToList() };
            if (DoModal<TradeAutoSplitWindow, TradeAutoSplitParams>(null, parameters) == IDOK)
            {
                // Failures open an ErrorListWindow, and double-clicking a row there calls
                // OnDblClickErrorList. The list is only refreshed when there were no errors and
                // refreshing is allowed for this split type.
                if (parameters.ErrorList != null && parameters.ErrorList.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "拆分失败原因",
                        Key = "order_id",
                        Head = new CommonUtil.TupleList
                        {
                            { "order_no", "订单编号" },
                            { "error", "错误原因" }
                        },
                        DblClick = OnDblClickErrorList,
                        Rows = parameters.ErrorList
                    });
                }
                else if (isRefreshAfterSplit(SalesSplitType.CUSTOM_SPEC_SPLIT))
                {
                    tradeElement.DbRefresh();
                }
            }
        }

        /// <summary>
        /// 自定义套件拆分
        /// </summary>
        [Htmlayout.Command("#mnu_auto_suite_split")]
        void OnCommandAutoSuiteSplit()
        {
            Element tradeElement = Q("#trade_list");
            // Same flow as OnCommandAutoSplit, using the suite split window and the
            // CUSTOM_SUIT_SPLIT type for the refresh check.
            int[] selectedTab = tradeElement.SelectedRowsId(false).ToArray();
            if (selectedTab.Length == 0)
            {
                Alert("请选择要拆分的订单");
                return;
            }

            var parameters = new TradeAutoSplitParams { TradeIds = selectedTab.ToList() };
            if (DoModal<TradeSuitSplitWindow, TradeAutoSplitParams>(null, parameters) == IDOK)
            {
                if (parameters.ErrorList != null && parameters.ErrorList.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "拆分失败原因",
                        Key = "order_id",
                        Head = new CommonUtil.TupleList
                        {
                            { "order_no", "订单编号" },
                            { "error", "错误原因" }
                        },
                        DblClick = OnDblClickErrorList,
                        Rows = parameters.ErrorList
                    });
                }
                else if (isRefreshAfterSplit(SalesSplitType.CUSTOM_SUIT_SPLIT))
                {
                    tradeElement.DbRefresh();
                }
            }
        }

        bool isRefreshAfterSplit(SalesSplitType enm)
        {
            // salesSplitForbidRefreshPage holds the integer values of split types after which the
            // page must not reload. A type missing from it returns true.
            return !salesSplitForbidRefreshPage.Contains(enm.ToInteger());
        }

        /// <summary>
        /// 按库存数拆分
        /// </summary>
        [Htmlayout.Command("#mnu_stock_split_custom")]
        void OnStockSplitCustom()
        {
            Element tradelist = Q("#trade_list");
            // The selected trade ids are captured before BatchForce so the callback uses the
            // selection from the moment of the command.
            int[] ids = tradelist.SelectedRowsId(false).ToArray();
            if (ids.Length == 0)
            {
                Alert("请选择要拆分的订单");
                return;
            }

            this.BatchForce(forcePwd => 
            {
                var parameters = new TradeAutoSplitParams
                {
                    TradeIds = ids.ToList(),
                    TradeStatusToHandle = tradeStatusToHandle,
                    BatchForcePwd = forcePwd
                };
                // Unlike the automatic splits, the list is refreshed after OK even when errors
                // were shown.
                if (DoModal<TradeStockSplitCustomWindow, TradeAutoSplitParams>(null, parameters) == IDOK)
                {
                    if (parameters.ErrorList != null && parameters.ErrorList.Count > 0)
                    {
                        errorWin = ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "拆分失败原因",
                            Key = "order_id",
                            Head = new CommonUtil.TupleList
                    {
                        { "order_no", "订单编号" },
                        { "error", "错误原因" }
                    },
                            DblClick = OnDblClickErrorList,
                            Rows = parameters.ErrorList
                        });
                    }
                    tradelist.DbRefresh();
                }
            });
        }

        /// <summary>
        /// 获取异步参数
        /// </summary>
        /// <param name="type">模式名</param>
        /// <returns>异步参数</returns>
        public static Dictionary<string, object> getAsyncOperateParams(string type)
        {
            // Maps a menu id to the distribution split type under key "type". An unknown id
            // returns an empty dictionary.
            Dictionary<string, object> ret = new Dictionary<string, object>();
            switch (type)
            {
                //按重量拆分供销订单
                case "mnu_split_gx_trade_by_weight":
                    ret["type"] = (int)SplitGxTradeType.WEIGHT;
                    break;
                //按体积拆分供销订单
                case "mnu_split_gx_trade_by_volume":
                    ret["type"] = (int)SplitGxTradeType.VOLUTE;
                    break;
                //按品规拆分供销订单
                case "mnu_split_gx_trade_by_spec":
                    ret["type"] = (int)SplitGxTradeType.SPEC;
                    break;
                //按品规最大库存数拆分供销订单
                case "mnu_split_gx_trade_by_goods_stock":
                    ret["type"] = (int)SplitGxTradeType.SPEC_MAX_STOCK;
                    break;
            }
            return ret;
        }
        //----------------------------------------供销端拆分分销单-------------------------------
        /// <summary>
        /// 拆分供销订单
        /// </summary>
        [Htmlayout.Click("#btn_split_gx_trade")]
        [Htmlayout.Command("#mnu_split_gx_trade")]
        void OnSplitGxTrade()
        {
            // Only the first visible checked order is split.
            Element tradeElement = Q("#trade_list > tr:checked:not([hidden])");
            if (tradeElement == null)
            {
                Alert("请选择要拆分的订单");
                return;
            }
            var isSealed = tradeElement.GetData("is_sealed", 0);
            var platformId = tradeElement.GetData("platform_id", 0);
            // The order must be unsealed and come from either the distribution platform id or the
            // offline distribution platform id in FxUtils, or the combined message is shown.
            if (isSealed != 0 || (platformId != FxUtils.platformId && platformId != FxUtils.offlinePlatformId))
            {
                Alert("订单已标记为不可拆分订单/不是供销端订单/不是线下分销订单");
                return;
            }

            // Tells the split window whether the order is an offline distribution order.
            bool isOfflineFx = platformId == FxUtils.offlinePlatformId;

            // As in OnSplitTrade, fewer than two goods cannot be split.
            var goodCount = tradeElement.GetData("goods_count", 0m);        // 货品数量
            if (goodCount <= 1)
            {
                Alert("订单中的货品数量小于2,不可拆分");
                return;
            }

            int tradeId = tradeElement.RecId();
            // The distribution split check runs on the server before the dialog opens.
            DB.Call("fenxiao.sales.TradeGxEdit.checkGxSplit", tradeStatusToHandle, tradeId);
            // version_id is passed along with the trade id and status so the split window has the
            // order's version.
            var parameters = new TradeGxSplitParams { TradeId = tradeId,   VersionId = tradeElement.GetData("version_id", 0)  ,tradeStatus = tradeStatusToHandle ,isOfflineFx = isOfflineFx};
            // The list is refreshed only when the dialog returns OK and reports splitOk.
            if (DoModal<TradeGxSplitWindow, TradeGxSplitParams>(null, parameters) == IDOK && parameters.splitOk)
            {
                Q("#trade_list").DbRefresh();
            }
        }
        #endregion
    }
}
