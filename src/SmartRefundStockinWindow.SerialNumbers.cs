/*
 * Keeps a refund stock-in window's goods rows, totals and serial-number (SN) rows in step as
 * counts are edited and SNs are scanned. A scanned SN is first matched in the SN list by
 * AddSnGoods or AddAutoWmsSnGoods. AddOneSnGoods then either raises the count of an existing goods
 * row through AddExistsSnGoods or adds a new goods row, and marks the SN row as checked. Every
 * count change is followed by OnInNumChange, which sets the row status, drops outdated scan-code
 * records, refreshes the weight and re-sums the totals. Unchecking or deleting SNs walks the same
 * link in reverse; goods rows and SN rows are paired only by matching spec_id and trade_order_id
 * data attributes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LorreZo;
using LorreZo.Control;
using LorreZo.Model;
using CommonUtil;
using System.Drawing.Imaging;
using Htmlayout;
#pragma warning disable 436

namespace LorreZo.Control
{
    partial class SmartRefundStockinWindow : BaseWindow<object>
    {
        protected static int imgTimeId = 0;

        /// <summary>
        /// Runs on both focus and click of any widget with a delay_fill attribute, filling it by
        /// the PRE_STOCKIN_PROP attribute type and the widget's src attribute read as an integer.
        /// </summary>
        [GotFocus("widget[delay_fill]")]
        [Click("widget[delay_fill]")]
        void OnDelayFillWidget(Element e)
        {
            e.FillDelay(CustomAttrType.PRE_STOCKIN_PROP, e.AttrInt("src"));            
        }



        [SelectChanged("#search_type")]
        void OnSearchTypeChange(Element e)
        {
            // The noime attribute is removed (null) only for nickname search and set to an empty
            // string for every other search type.
            int type = e.IntegerValue;
            searchValueElement.SetAttr("noime", type == SEARCH_BY_NICK_NAME ? null : string.Empty);
        }

        /// <summary>
        /// Sets the search type from code and applies the same noime rule as OnSearchTypeChange, so
        /// both paths leave the search box in the same state.
        /// </summary>
        void ChangeSearchType(int type)
        {
            Element el = Q("#search_type");
            el.SetValue(type);
            searchValueElement.SetAttr("noime", type == SEARCH_BY_NICK_NAME ? null : string.Empty);

            // The selector gets focus first and the search value box last, so the box ends up
            // focused and ready for the next scan.
            el.SetState(ElementState.STATE_FOCUS, 0);
            searchValueElement.SetState(ElementState.STATE_FOCUS, 0);
        }

        [EditValueChanged("[field='stockin_num']")]
        void OnInNumChange(Element e)
        {
            // The edited stockin_num field's parent is taken as the goods row, so this handler
            // only works on fields placed directly in a row.
            Element tr = e.Parent;
            decimal refundNum = tr.Field("refund_num").DecimalValue;
            decimal stockInNum = e.DecimalValue;
            if (stockInNum == refundNum)
            {
                // Equal counts mark the row "ok" unless both are zero: 2 of 2 gives ok, 0 of 0
                // clears the status.
                tr.SetAttr("status", refundNum == 0 ? null : "ok");
            }
            else
            {
                // More stocked in than refunded marks "over" (3 against 2); fewer clears the
                // status (1 against 2).
                tr.SetAttr("status", stockInNum > refundNum ? "over" : null);
            }

            int specId = tr.GetData("spec_id", 0);
            // Scan-code records are keyed only by spec_id, so lowering the count below the number
            // of recorded codes drops all of them: 3 codes with the count lowered to 2 removes the
            // whole entry.
            if (scanScCodeList.ContainsKey(specId) && scanScCodeList[specId].Count > stockInNum)
            {
                //扫入库数量比扫码数量要少 清除扫码信息
                scanScCodeList.Remove(specId);
            }

            refreshSeletrActualWeight(tr);

            SumExpectNumAndStockinNum();
        }


        /// <summary>
        /// Sums refund_num and stockin_num over every non-header goods row and writes the two
        /// totals to the counters. It is rerun after each count or stock change.
        /// </summary>
        private void SumExpectNumAndStockinNum()
        {
            decimal refundNum = 0;
            decimal stockInNum = 0;
            Q("#stock_refund_goods_detail").ForEach((Element element) =>
            {
                refundNum += element.Field("refund_num").DecimalValue;
                stockInNum += element.Field("stockin_num").DecimalValue;
            },"tr:not(.header)");

            Q("#refund_count").SetValue(refundNum);
            Q("#stockin_count").SetValue(stockInNum);
        }

        /// <summary>
        /// Joins the swap_refund_id of each goods row into a comma-separated list, for example
        /// "12,15". Rows without one are skipped, and duplicates are kept.
        /// </summary>
        void OnLoadRefundSwapGoodsInfo()
        {
            string refundIds = string.Empty;
            foreach (Element el in goodsDetailList.Rows())
            {
                string swapRefundId = el.GetData("swap_refund_id", string.Empty);
                if (string.IsNullOrEmpty(swapRefundId))
                {
                    continue;
                }

                if (string.IsNullOrEmpty(refundIds))
                {
                    refundIds = swapRefundId;
                }
                else
                {
                    refundIds = refundIds + "," + swapRefundId;
                }
            }

            // With no swap refund ids the swap list is cleared instead of being bound with an
            // empty id list.
            if (string.IsNullOrEmpty(refundIds))
            {
                swapGoodsInfoList.ListViewClear();
                return;
            }

            swapGoodsInfoList.DbBind("wms.stockin.SmartRefund.querySmartSwapGoodsInfo", refundIds);
        }

        [DblClickTR("#swap_goods_list>tr")]
        void OnDbClickSwapGoodsList()
        {
            // The double-click acts on the checked row of the swap list, not on the event target;
            // with no checked row the user is asked to choose again.
            Element currentTr = Q("#swap_goods_list > tr:checked");
            if (currentTr == null)
            {
                Alert("选择退换单无效，请重新选择!");
                return;
            }
            int refundId = currentTr.GetData("refund_id", 0);
            RefundParams inParams = new RefundParams
            {
                RefundId = refundId,
                OnlyChangeSwapInfo = true,
            };
            // The refund window opens in swap-only mode, and the swap list reloads only when it
            // closes with OK.
            if (DoModal<RefundWindow, RefundParams>(null, inParams) == ModalResult.OK)
            {
                OnLoadRefundSwapGoodsInfo();
            }
        }

        /// <summary>
        /// Fills stock_num for goods rows that have not been filled yet, then re-sums the totals.
        /// It does nothing without a selected warehouse or without goods rows.
        /// </summary>
        void OnRefreshStockNum()
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0 || goodsDetailList.RowCount() == 0)
            {
                return;
            }

            //用工作站配置执行快速退货入库指定的仓库id 
            //工作站配置中改过仓库的优先
            int cfgWarehouseId = LorreZo.Model.LDB.Cfg.Get("smart_refund_stock_calc_warehouse", -1);
            // A positive warehouse id in the workstation config replaces the selected warehouse.
            // The default of -1 leaves the selection in use.
            if (cfgWarehouseId > 0)
            {
                warehouseId = cfgWarehouseId;
            }

            List<int> specIds = new List<int>();
            // Only rows without the stock_flag attribute are queried. Each row gets that flag once
            // it is filled, so later calls skip it and fetch stock only for newly added rows.
            List<Element> stockGoodsDetailList = goodsDetailList.A("tr:not(.header):not([stock_flag])");
            foreach (Element tr in stockGoodsDetailList)
            {
                specIds.Add(tr.GetData("spec_id", 0));
            }
            var numList = (IDictionary<string, object>)DB.Call("wms.stockin.SmartRefund.getStockNumList", warehouseId, tradeId, specIds);
            foreach (Element tr in stockGoodsDetailList)
            {
                // spec_id is read as a string because the returned stock map is keyed by strings.
                // A spec missing from the map gets a stock of 0 and is still flagged.
                string specId = tr.GetData("spec_id", string.Empty);
                if (numList.ContainsKey(specId))
                {
                    tr.Field("stock_num").SetValue(numList[specId]).SetAttr("stock_flag",string.Empty);
                }
                else
                {
                    tr.Field("stock_num").SetValue(0).SetAttr("stock_flag", string.Empty);
                }
            }

            SumExpectNumAndStockinNum();
        }

        /// <summary>
        /// When actual-weight management is on, appends each weight entry returned for the trade to
        /// tradeActualWeightCacheList. A null or empty result leaves the cache unchanged.
        /// </summary>
        private void OnInitRefundGoodsWeightInfo()
        {
            if (!openActualWeightMange)
            {
                // 货品实际称重未开启
                return;
            }

            System.Collections.IList weightInfoList = (System.Collections.IList)LorreZo.Model.DB.Call("wms.stockin.SmartRefund.getTradeActualWeightInfo", tradeId);
            if (weightInfoList == null || weightInfoList.Count == 0)
            {
                return;
            }
            foreach (IDictionary<string, object> weightInfo in weightInfoList)
            {
                tradeActualWeightCacheList.Add(weightInfo);
            }
        }

        /// <summary>
        /// Returns false only when no SN row carries this SN in data-sn, so the caller can try
        /// another lookup. True means the scan was handled, including the rejection of an SN
        /// already checked or one whose status is not the shipped-out value.
        /// </summary>
        private bool AddSnGoods(string scanNo)
        {
            Element snTr = FindFirst("#stockin_detail_sn_list > tr[data-sn='" + scanNo + "']");
            if (snTr == null)
            {
                return false;
            }
            string snCheckStatus = snTr.Field("check_status").StringValue;
            if (snCheckStatus.Equals("是"))
            {
                //序列号已经扫描过了
                ShowErrMsg("SN码:" + scanNo + " 已扫描",false,errAttention);
                return true;
            }

            string snStatus = snTr.Field("status").StringValue;
            if (!snStatus.Equals("已出库"))
            {
                ShowErrMsg("SN码:" + scanNo + " 不是已出库状态",false,errAttention);
                return true;
            }
            
            // The SN row's own spec_id and trade_order_id pick the goods row, and null is passed
            // for specTr so AddExistsSnGoods uses its normal row selection.
            int specId = snTr.GetData("spec_id", 0);
            int tradeOrderId = snTr.GetData("trade_order_id", 0);
            AddOneSnGoods(null,snTr, specId, tradeOrderId, true, true);

            searchValueElement.SetState(ElementState.STATE_FOCUS);//重新获取搜索框的焦点
            return true;
        }

        /// <summary>
        /// Returns an empty string on success or the exception message on any failure, so the
        /// caller can show the error text.
        /// </summary>
        private string AddAutoWmsSnGoods(string scanNo,Element specTr)
        {
            try
            {
                var scInfo = (IDictionary<string, object>) DB.Call("wms.stockin.Base.autoWmsGetSN", scanNo,
                    specTr.GetData("spec_id", 0), specTr.GetData("defect", true));
               

                string statusStr = "已入库";
                // A null lookup result marks the new SN as initial entry; any result marks it as
                // already in stock.
                if (scInfo == null)
                {
                    statusStr = "初始录入";
                }
                
                // Builds a new SN row by cloning the template row into the SN list. It is marked
                // checked and strong-typed and takes the trade number of the given goods row.
                Element snTr = Q("#stockin_detail_sn_list_temp > tr").Clone().AppendTo(Q("#stockin_detail_sn_list"),
                    true);

                snTr.Q("[field=sn]").SetValue(scanNo.Trim(), true);
                snTr.Q("[field=status]").SetValue(statusStr, true);
                snTr.Q("[field=check_status]").SetValue("是", true);
                snTr.Q("[field=trade_no]").SetValue(specTr.Field("trade_no").StringValue, true);
                snTr.Q("[field=sn_type]").SetValue("强序列号", true);

                int specId = specTr.GetData("spec_id", 0);
                int tradeOrderId = specTr.GetData("trade_order_id", 0);
                // Passing specTr makes AddExistsSnGoods count this exact goods row when several
                // rows share the spec.
                AddOneSnGoods(specTr, snTr, specId, tradeOrderId, true, true);

                searchValueElement.SetState(ElementState.STATE_FOCUS); //重新获取搜索框的焦点
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            return string.Empty;
        }

        /// <summary>
        /// Links the SN row to a goods row and counts one unit. An existing goods row is used when
        /// one matches; otherwise a new goods row is added with refund_num 0 and stockin_num 1.
        /// </summary>
        private void AddOneSnGoods(Element specTr,Element tr, int specId, int tradeOrderId, bool print, bool add)
        {
            // The pairing is written onto the SN row first, because findSnTrList, checkIsScanSn
            // and deleteCheckStatus find SN rows only by these two data attributes.
            tr.SetData("spec_id", specId);
            tr.SetData("trade_order_id", tradeOrderId);


            if (AddExistsSnGoods(specTr,tr, specId, tradeOrderId, print, add))
            {
                return;
            }

            var specIn = (IDictionary<string, object>)DB.Call("goods.GoodsSpec.get", specId);
            if (specIn == null)
            {
                string showMsg = "货品不存在";
                // A spec_id of 0 means the SN has no goods bound, so a more specific message
                // replaces "goods not found".
                if (specId == 0)
                {
                    showMsg = "序列号已和货品解绑，无法销退入库，请先手动绑定";
                }
                ShowErrMsg(showMsg,false,errAttention);
                return;
            }

            specIn["refund_num"] = 0M; 
            specIn["stockin_num"] = 1M;
            specIn["trade_order_id"] = tradeOrderId;

            var newTr =AddGoods(specIn, false, null, print, true, true);
            // The new row has no stock_flag yet, so the refresh fetches its stock and re-sums the
            // totals.
            OnRefreshStockNum();

            // The SN row takes the new goods row's defect value, which is later sent with the SN
            // list on save.
            tr.SetData("defect", newTr.GetData("defect", 0),true);
            tr.Field("check_status").SetValue("是", true);
            tr.SetAttr("status", "ok", true);
        }

        /// <summary>
        /// Returns false only when no goods row has this spec_id and trade_order_id. True covers
        /// both success and refusal: addScCode is set true on success and false on refusal, except
        /// that the strict-mode notice leaves it unchanged.
        /// </summary>
        private bool AddExistsSnGoods(Element specTr, Element snTr, int specId, int tradeOrderId, bool print, bool add)
        {
            Element tr = null;
            List<Element> items =this.FindAll(string.Format("#stock_refund_goods_detail > tr[data-spec_id={0}][data-trade_order_id={1}]", specId, tradeOrderId));
            if (items.Count == 0)
            {
                return false;
            }
            if (items.Count == 1)
            {
                tr = items[0];
            }
            if (items.Count > 1)
            {
                // With several matching rows, the rows the user has checked decide where the unit
                // goes.
                List<Element> checkList = items.FindAll((Element e) =>
                {
                    return e.GetState(ElementState.STATE_CHECKED);
                });

                if (autoWmsAndDaifaStrongSNStockin && specTr != null)
                {
                    //需要查询强SN码时，不用根据选中标记来处理
                    checkList.Clear();
                    checkList.Add(specTr);
                }

                // Two or more checked rows is ambiguous, so the scan is refused.
                if (checkList.Count > 1)
                {
                    Alert("请不要同时选中多行货品");
                    addScCode = false;
                    return true;
                }
                else if(checkList.Count==0)
                {
                    // giveScanTips is on for the first scan of a duplicated spec with nothing
                    // checked. Strict mode turns it off and only shows a notice without counting
                    // the scan, so the next scan is distributed automatically.
                    if (giveScanTips)
                    {
                        if (scanStrict)
                        {
                            //严格模式 如果用户没选中的话会自动分配入库数量
                            giveScanTips = false; //界面窗口取消积极模式
                            Alert("该货品在页面中存在多条，未选中则自动分配入库数量");
                            return true;
                        }
                        else
                        {
                            //非严格模式走积极模式 用户不选中则提示自选定位
                            SelectThisRow(items[0]);
                            Alert("该货品在页面中存在多条，请选中要添加数量的行");
                            addScCode = false;
                            return true;
                        }
                    }
                    else
                    {
                        // Automatic distribution adds to the first row still below its refund
                        // count, else to the last row. Rows at 2/2 and 0/1 give the second row;
                        // rows at 2/2 and 1/1 give the last row.
                        foreach (Element item in items)
                        {
                            Element stockInNumEl = item.Field("stockin_num");
                            decimal stockInNum = stockInNumEl.DecimalValue;
                            decimal refundNum = item.Field("refund_num").DecimalValue;
                            if (stockInNum < refundNum || items.IndexOf(item) == items.Count - 1)
                            {
                                if (add)
                                {
                                    stockInNumEl.SetValue((stockInNum + 1).ToGoodsNum());
                                    // Running OnInNumChange after the new value is set keeps the
                                    // row status, scan codes and totals in line, and the weight
                                    // refresh comes after it so the average uses the new count.
                                    OnInNumChange(stockInNumEl);
                                    refreshSNtrWeight(item, snTr);
                                }
                                SelectThisRow(item);
                                if (print)
                                {
                                    PrintOnce(item);
                                }
                                addScCode = true;//成功扫码
                                snTr.SetData("defect", item.GetData("defect", 0),true);
                                snTr.Field("check_status").SetValue("是", true);
                                snTr.SetAttr("status", "ok", true);
                                return true;
                            }
                        }
                    }
                }
                // Reached with exactly one row, either the single checked row or the row forced
                // from specTr.
                tr = checkList[0];
            }

            // A checked row of another spec is refused instead of being counted.
            int selectedSpecId = tr.GetData("spec_id", 0);
            if (selectedSpecId != specId)
            {
                Alert("选择货品和扫描货品不一致");
                addScCode = false;
                return true;
            }

            
            if (add)
            {
                Element stockInNumEl = tr.Field("stockin_num");
                decimal stockInNum = stockInNumEl.DecimalValue;
                stockInNumEl.SetValue((stockInNum + 1).ToGoodsNum());
                OnInNumChange(stockInNumEl);
                refreshSNtrWeight(tr, snTr);
            }

            SelectThisRow(tr);
            if (print)
            {
                PrintOnce(tr);
            }
            addScCode = true;//成功扫码
            // The existing comment notes the defect value is used by the save check, so it must be
            // copied on every successful path.
            snTr.SetData("defect", tr.GetData("defect", 0),true); // sn表中defect用于save中的强验证
            snTr.Field("check_status").SetValue("是", true);
            snTr.SetAttr("status", "ok", true);
            return true;

        }

        /// <summary>
        /// Adds an SN's weight to its goods row. This applies only when weight management is on,
        /// the goods row has sn_type 1 and bit 10 (value 1024) of the SN row's wms_process_mask is
        /// set.
        /// </summary>
        private void refreshSNtrWeight(Element tr, Element snTr)
        {
            if (tr==null)
            {
                return;
            }
            if (snTr==null)
            {
                return;
            }
            if (!openActualWeightMange)
            {
                return;
            }
            if (tr.GetData("sn_type", 0).ToInteger() != 1)
            {
                //不是强SN不做实际称重处理
                return;
            }
            if ((snTr.GetData("wms_process_mask", 0).ToInteger() & (1 << 10)) != (1 << 10))
            {
                //若非称重商品也不用处理
                return;
            }

            // It must run after stockin_num has been increased, since the average divides by the
            // new count. For a count of 2, actual weight 1.5 plus SN weight 0.7 gives 2.2 and an
            // average of 1.1.
            decimal stockInNum = tr.Field("stockin_num").DecimalValue;
            decimal actualWeight = tr.Field("actual_weight").DecimalValue;
            decimal snWeight = snTr.Field("weight").DecimalValue;
            actualWeight += snWeight;
            tr.Field("actual_weight").SetValue(actualWeight);
            tr.Field("actual_avg_weight").SetValue((actualWeight / stockInNum).ToAmount());
        }

        /// <summary>
        /// Loads the SN rows for the trade order ids of the goods rows. The ids are collected only
        /// while tradeOrderIds is null, ids of 0 are skipped, and the list is then reused on later
        /// binds.
        /// </summary>
        private void bindSnList()
        {
            if (tradeOrderIds==null)
            {
                tradeOrderIds = new List<int>();
                Q("#stock_refund_goods_detail").ForEach((Element element) =>
                {
                    int tradeOrderId = element.GetData("trade_order_id", 0);
                    if (tradeOrderId > 0)
                    {
                        tradeOrderIds.Add(tradeOrderId);
                    }
                }, "tr:not(.header)");
            }

            stockinDetailSnList.DbBind("wms.stockin.SmartRefund.querySnByTradeOrderIdList", tradeOrderIds);
            //非已出库的数据标记为错误
            stockinDetailSnList.ForEach((Element element) =>
            {
                string statusStr = element.Field("status").StringValue;
                if (!statusStr.Equals("已出库"))
                {
                    element.SetAttr("status", "status_error");
                }
            }, "tr:not(.header)");

            // Runs after binding because the lock decision depends on the SN rows just loaded.
            setALLStockinNumDisable();
        }

        private void setALLStockinNumDisable()
        {
            foreach (Element tr in goodsDetailList.Rows())
            {
                setOneStockinNumDisable(tr);
            }
        }

        /// <summary>
        /// Disables manual editing of stockin_num for rows whose count is driven by SN scans. A row
        /// that fails the check keeps its current state.
        /// </summary>
        private void setOneStockinNumDisable(Element tr)
        {
            if (checkIsScanSn( tr))
            {
                tr.Field("stockin_num").SetState(ElementState.STATE_DISABLED);
            }
        }
        
        /// <summary>
        /// When a matching SN row exists, only the first one found decides: true if it is
        /// strong-typed, or for any type when weak SN scanning is on. When none exists, true only
        /// in auto-WMS strong-SN mode with a nonzero sn_type on the goods row.
        /// </summary>
        private bool checkIsScanSn(Element tr)
        {
            int specId = tr.GetData("spec_id", 0).ToInteger();
            int tradeOrderId = tr.GetData("trade_order_id", 0).ToInteger();
            Element snTr = FindFirst(string.Format("#stockin_detail_sn_list > tr[data-spec_id={0}][data-trade_order_id={1}]", specId, tradeOrderId));
            if (snTr!=null)
            {
                string snType = snTr.Field("sn_type").StringValue;
                if (snType.Equals("强序列号") || weakSnScan)
                {
                    return true;
                }
            }
            else if(autoWmsAndDaifaStrongSNStockin)
            {
                if (tr.GetData("sn_type", 0) != 0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// For each checked SN row that is marked yes, takes one unit off the first goods row with
        /// the same pairing and a count above zero, subtracts the SN weight, then unmarks the SN
        /// row. SN rows not marked yes are left alone.
        /// </summary>
        [Command("#delete_check_status")]
        protected void deleteCheckStatus()
        {
            List<Element> items = stockinDetailSnList.A(":root>tr:checked");
            if (items==null)
            {
                return;
            }
            //删除序列号时同步扣减库存商品明细的入库数量
            foreach (Element item in items)
            {
                string snCheckStatus = item.Field("check_status").StringValue;
                if (snCheckStatus.Equals("是"))
                {
                    int specId = item.GetData("spec_id", 0).ToInteger();
                    int tradeOrderId = item.GetData("trade_order_id", 0).ToInteger();
                    List<Element> stockGoodsDetailItems =
                        FindAll(
                            string.Format(
                                "#stock_refund_goods_detail > tr[data-spec_id={0}][data-trade_order_id={1}]", specId,
                                tradeOrderId));
                    foreach (Element gItem in stockGoodsDetailItems)
                    {
                        int stockInNum = gItem.Field("stockin_num").IntegerValue;
                        if (stockInNum > 0)
                        {
                            stockInNum--;
                            gItem.Field("stockin_num").SetValue(stockInNum);
                            OnInNumChange(gItem.Field("stockin_num"));
                            if (stockInNum > 0)
                            {
                                //重新刷新实际称重信息
                                decimal snWeight = item.Field("weight").DecimalValue;
                                // The average is recomputed with the reduced count. Actual weight
                                // 2.2 at count 2 with an SN weight of 0.7 gives count 1, weight
                                // 1.5 and average 1.5.
                                decimal actualWeight = gItem.Field("actual_weight").DecimalValue;
                                gItem.Field("actual_weight").SetValue(actualWeight-snWeight);
                                gItem.Field("actual_avg_weight").SetValue(((actualWeight - snWeight) / stockInNum).ToAmount());
                            }
                            else
                            {
                                //数量归0内 实际重量 实际均重 归0
                                gItem.Field("actual_weight").SetValue(0M);
                                gItem.Field("actual_avg_weight").SetValue(0M);
                            }
                            // Only one goods row is reduced for each SN, even when several rows
                            // share the pairing.
                            break;
                        }
                    }
                    item.Field("check_status").SetValue("否",true);
                    item.SetAttr("status", null, true);
                }
            }
        }

        /// <summary>
        /// Collects the SN rows marked yes for saving, with their pairing, defect, SN text and
        /// weight. The strong type is sent as 1 and any other type as 2.
        /// </summary>
        List<Dictionary<string, object>> getStockGoodsSnList()
        {
            List<Dictionary<string, object>> snList = new List<Dictionary<string, object>>();
            foreach (Element tr in stockinDetailSnList.Rows())
            {
                string snCheckStatus = tr.Field("check_status").StringValue;
                if (snCheckStatus.Equals("是"))
                {
                    Dictionary<string, object> snInfo = new Dictionary<string, object>();
                    snInfo["rec_id"] = tr.RecId();
                    snInfo["spec_id"] = tr.GetData("spec_id", 0);
                    snInfo["trade_order_id"] = tr.GetData("trade_order_id", 0);

                    string snTypeStr = tr.Field("sn_type").StringValue;
                    if (snTypeStr.Equals("强序列号"))
                    {
                        snInfo["sn_type"] = 1;
                    }
                    else
                    {
                        snInfo["sn_type"] = 2;
                    }
                    snInfo["defect"] = tr.GetData("defect", 0);
                    snInfo["sn"] = tr.Field("sn").StringValue;
                    snInfo["weight"] = tr.Field("weight").DecimalValue;

                    snList.Add(snInfo);
                }
            }
            return snList;
        }

        private void deleteGoodsSn(List<Element> goodsDetailList)
        {
            foreach (Element tr in goodsDetailList)
            {
                deleteGoodsSn(tr);
            }
        }

        /// <summary>
        /// Unmarks checked SN rows of a goods row in list order, up to its current stockin_num, and
        /// leaves the goods count itself unchanged. For a count of 2 with three checked SN rows,
        /// only the first two are unmarked.
        /// </summary>
        private void deleteGoodsSn(Element goodsDetail)
        {
            List<Element> snTrList = findSnTrList(goodsDetail);
            if (snTrList != null)
            {
                int stockInNum = goodsDetail.Field("stockin_num").IntegerValue;
              
                foreach (Element snTr in snTrList)
                {
                    if (stockInNum<=0)
                    {
                        break;
                    }
                    string snCheckStatus = snTr.Field("check_status").StringValue;
                    if (snCheckStatus.Equals("是"))
                    {
                        stockInNum--;
                        snTr.Field("check_status").SetValue("否");
                        snTr.SetAttr("status", null, true);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null only for a null goods row; otherwise returns the matching SN rows, which
        /// may be an empty list.
        /// </summary>
        private List<Element> findSnTrList(Element goodsTr)
        {
            if (goodsTr == null)
            {
                return null;
            }
            int specId = goodsTr.GetData("spec_id", 0);
            int tradeOrderId = goodsTr.GetData("trade_order_id", 0);
            return FindAll(string.Format("#stockin_detail_sn_list > tr[data-spec_id={0}][data-trade_order_id={1}]",
                specId,
                tradeOrderId));

        }

        /// <summary>
        /// When a goods row's defect changes, any checked SN on that row clears all of its SNs and
        /// sets its count to 0. A strong-SN row also has its weight fields reset whether or not it
        /// had SNs.
        /// </summary>
        private void changeDefectDeleteSn(Element tr)
        {
            List<Element> snTrList = findSnTrList(tr);
            if (snTrList != null)
            {
                foreach (Element snTr in snTrList)
                {
                    string snCheckStatus = snTr.Field("check_status").StringValue;
                    //有SN码则强制删除
                    if (snCheckStatus.Equals("是"))
                    {
                        // deleteGoodsSn reads stockin_num as its limit, so it has to run before
                        // the count is set to 0, or it would unmark nothing.
                        deleteGoodsSn(tr);
                        tr.Field("stockin_num").SetValue(0);
                        OnInNumChange(tr.Field("stockin_num"));
                        break;
                    }
                }
            }

            if (tr.GetData("sn_type", 0).ToInteger() == 1)
            {
                //强序列号 重新设置实际重量/均重
                tr.Field("actual_weight").SetValue(0M);
                tr.Field("actual_avg_weight").SetValue(0M);
            }
        }

        /// <summary>
        /// Copies the shop name into #sotckin_prop1 and the tid into #sotckin_prop2 when the
        /// matching fill flag is on. An empty source value leaves its target unchanged.
        /// </summary>
        private void fillPropByTidShop()
        {
            string shopName = Q("#shop_name").StringValue;
            if (fillProp1ByShop && !shopName.Equals(string.Empty))
            {
                Q("#sotckin_prop1").SetValue(shopName);
            }
            string tid = Q("#tid").StringValue;
            if (fillProp2ByTid && !Q("#tid").StringValue.Equals(string.Empty))
            {
                Q("#sotckin_prop2").SetValue(tid);
            }
        }
    }
}
