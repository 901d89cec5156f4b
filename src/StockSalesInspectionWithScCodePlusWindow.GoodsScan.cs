/*
 * Turns scans and manual edits during sales stockout inspection into per-row check quantities in
 * #goods_list. ScanGoods validates a scanned code, resolves it to a goods spec from the order's
 * unique-code map, a database lookup or StockGoodsFacade, then raises check_num on the matching
 * row. Serial numbers go through AppendSN or ScanWeakSn, and combo goods go through ScanSuite.
 * Shared state includes curSpecId (the spec whose serial list is shown), snMap, barcode2numList,
 * scanScCodeList, and the once-only guards specIdArr and suiteIdArr. Each change runs
 * RefreshRowColor and RefreshGoodsCount and then CheckIfExamineComplete, which submits once every
 * row that needs inspection has check_num equal to num.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
namespace LorreZo.Control
{
    partial class StockSalesInspectionWithScCodePlusWindow : BaseWindow<object>
    {
        /// <summary>
        /// Every guard failure shows a message and returns false. A counted scan returns the result
        /// of CheckIfExamineComplete(true), or that of ScanSuite or ScanWeakSn, so true only comes
        /// from the completion path.
        /// </summary>
        private bool ScanGoods(string scanNo)
        {
            // The operator station is only required when operateTable is on.
            if (operateTable && operateTableName == null)
            {
                ShowErrorMsg("请先扫描操作台号", false, 3, true, false, false, string.Empty);
                return false;
            }
            if (string.IsNullOrEmpty(scanNo))
            {
                ShowErrorMsg("扫描码不能为空", false, 3, true, false, false, string.Empty);
                return false;
            }
            if (stockoutId == 0)
            {
                // The third argument comes from a nested conditional. In picklist mode it is 5
                // when lastPickOrderId is 0 and 3 otherwise; outside picklist mode it is 3 with
                // useScCode and 2 without.
                ShowErrorMsg("请先扫描订单", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2, true, false, false, string.Empty);
                return false;
            }
            // The universal barcode skips all matching. It submits with SubmitExamine(true),
            // paints every non-header row green and returns false whatever the submit gave.
            if (scanNo == universalBarcode)
            {
                SubmitExamine(true);
                Q("#goods_list").ForEach(e => e.SetStyleAttr("background", "green"), "tr:not(.header)");
                return false;
            }
            // In isScOpen mode, unique codes that are not on this order or were already counted
            // are rejected before any lookup. So are barcodes whose remaining count in
            // barcode2numList is zero or below. Every lookup key is upper-cased.
            if (isScOpen)
            {
                if (allScCodeList.Count > 0)
                {
                    // The length-12 and "SC" prefix test runs on the raw string, while the
                    // membership tests use the upper-cased form.
                    if (scanNo.Length == 12 && scanNo.StartsWith("SC"))
                    {
                        if (!allScCodeList.Contains(scanNo.ToUpper()))
                        {
                            ShowErrorMsg("扫描的条码不是当前订单的唯一码", false, 3, true, false, false, string.Empty);
                            return false;
                        }
                        if (scanScCodeList.Contains(scanNo.ToUpper()))
                        {
                            ShowErrorMsg("当前唯一码已扫描过", false, 3, true, false, false, string.Empty);
                            return false;
                        }
                    }
                }
                // Barcodes that are not keys in barcode2numList pass this check with no limit.
                if (barcode2numList.Count>0)
				{
					if(barcode2numList.ContainsKey(scanNo.ToUpper()))
					{
						int num=barcode2numList.GetValue(scanNo.ToUpper());
						if(num <=0)
						{
							ShowErrorMsg("该条码不可验！",false,0);
							return false;
						}
					}
				}
            }
            string scanBarcode = string.Empty;
            StockGoodsBriefInfo briefInfo = null;
            try
            {
                // Resolution order is fixed. A known unique code becomes a single non-suite piece
                // of the spec in allScCode2Spec. Otherwise the database query runs if
                // forbidAutoSelectGoods is off; if it is on, the facade is called directly.
                if (allScCodeList.Contains(scanNo.ToUpper()))
                {
                    briefInfo = new StockGoodsBriefInfo()
                    {
                        IsSuite = false,
                        TargetId = allScCode2Spec.GetValue(scanNo.ToUpper()),
                        SnType = GoodsSnType.NONE,
                        SnId = 0,
                        SnNo = string.Empty,
                        TargetNum = 1
                    };
                }
                else if (!forbidAutoSelectGoods)
                {
                    // Only an exact single-row result is used as-is. Zero rows or several rows
                    // fall through to the facade with a candidate list.
                    var rset = DB.Rows("wms.stockout.Base.scanGoods", stockoutId, scanNo);
                    if (rset.Count == 1)
                    {
                        var row = rset.CurrentRow;
                        var snType = (GoodsSnType)row["sn_type"].ToInteger();
                        briefInfo = new StockGoodsBriefInfo()
                        {
                            IsSuite = row["is_suite"].ToBool(),
                            TargetId = row["target_id"].ToInteger(),
                            SnType = snType,
                            SnId = row["sn_id"].ToInteger(),
                            SnNo = row["sn_no"].ToString(),
                            TargetNum = row["target_num"].ToInteger(),
                            Defect = row["defect"].ToBool()
                        };
                    }
                    else
                    {
                        // Candidates are rows still short of their quantity that need inspection.
                        // For example, a row with num 3 and check_num 1 is included, while 3/3 or
                        // a row with is_not_need_examine set is left out.
                        var targetSpecIds = new List<int>();
                        foreach (var element in Q("#goods_list").Rows())
                        {
                            if (element.Field("num").IntegerValue > element.Field("check_num").IntegerValue && !element.GetData("is_not_need_examine", 0).ToBool())
                            {
                                targetSpecIds.Add(element.GetData("spec_id", 0));
                            }
                        }
                        briefInfo = StockGoodsFacade.stockoutScanNo(this, warehouseId, scanNo, targetSpecIds, autoSelectOneGoods);
                    }
                }
                else
                {
                    // On this path the is_not_need_examine filter and the autoSelectOneGoods
                    // argument are not applied.
                    var targetSpecIds = new List<int>();
                    foreach (var element in Q("#goods_list").Rows())
                    {
                        if (element.Field("num").IntegerValue > element.Field("check_num").IntegerValue)
                        {
                            targetSpecIds.Add(element.GetData("spec_id", 0));
                        }
                    }
                    briefInfo = StockGoodsFacade.stockoutScanNo(this, warehouseId, scanNo, targetSpecIds);
                }
            }
            catch (DbException dbe)
            {
                // A database error shows its full text and abandons the scan without changing any
                // row.
                ShowErrorMsg(dbe.ToString(), false, 3, true, false, false, string.Empty);
                return false;
            }
            if (briefInfo == null)
            {
                // A null result means the code matched nothing. The message depends on
                // autoPickErr, and a pick error is then registered with the scanned code in its
                // text.
                ShowErrorMsg(autoPickErr ? "条码不存在，自动登记拣货出错!" : "该输入码: " + scanNo + " 不存在!", false, 3, autoPickErr, true, false, string.Empty);
                RegisterPickError(scanNo + " 不存在,");
                return false;
            }
            // The previous error tip is cleared only after the code has resolved to goods.
            Q("#error_tip").SetValue(string.Empty);
            if (briefInfo.IsSuite)
            {
                return ScanSuite(briefInfo, scanNo);
            }

            // A row outside any suite (suite_id 0) is preferred, so single goods do not count
            // against a combo's component row unless no such row exists.
            var tr = Q(string.Format("#goods_list>tr[data-spec_id={0}][data-suite_id=0]", briefInfo.TargetId));
            if (tr == null)
            {
                tr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", briefInfo.TargetId));
            }
            if (tr == null)
            {
                // 没有找到对应的货品条码， 有可能扫的是SN码，也有可能是输入用了正确的条码，但是不属于该单据
                MarkGoodsSpecPickError(briefInfo.TargetId, scanNo);
                return false;
            }
            // Scrolling and the spec switch happen before the serial checks, so a rejected
            // strong-serial scan still shows that spec's serial list.
            tr.ScrollToView(false, false);
            // Changing curSpecId reloads the serial panel. AppendSN keys its duplicate check on
            // curSpecId, so this must happen before AppendSN runs.
            if (briefInfo.TargetId != curSpecId)
            {
                curSpecId = briefInfo.TargetId;
                switchSnList();
            }
            // A strong-serial spec can only be counted by scanning a serial. A plain barcode
            // resolves with SnId 0 and is refused, as is a serial flagged as defective.
            if (briefInfo.SnType == GoodsSnType.STRONG)
            {
                if (briefInfo.SnId == 0)
                {
                    ShowErrorMsg("所选货品为强序列号货品，请扫描序列号", false, 3, true, false, false, string.Empty);
                    return false;
                }
                if (briefInfo.Defect)
                {
                    ShowErrorMsg("所选强序列号货品为残次品，不可出库", false, 3, true, false, false, string.Empty);
                    return false;
                }
            }
            // Any resolution carrying a serial records it. A serial already in snMap for this spec
            // stops the scan and registers a pick error once.
            if (briefInfo.SnId != 0)
            {
                string snNo = briefInfo.SnNo;
                if (!AppendSN(snNo))
                {
                    return false;
                }
            }
            else if (briefInfo.SnType == GoodsSnType.WEAK)
            {
                // For a weak-serial spec with no serial attached, a nonzero examineSnTrim sends
                // the same code through ScanWeakSn. Otherwise controlList is set to 4 and no
                // quantity is added here.
                if (examineSnTrim != 0)
                {
                    return ScanWeakSn(scanNo);
                }
                controlList.SetValue(4);
                return false;
            }

            // Rows marked as not needing inspection skip the count update but still get the
            // subtitle and RefreshRowColor, which shows the not-needed message.
            if (tr.GetData("is_not_need_examine", 0) == 0)
            {
                var element = tr.Q("td>edit[field='check_num']");
                var curNum = element.IntegerValue;
                var num = tr.Field("num").IntegerValue;
                var addNum = briefInfo.TargetNum;
                // The amount goes to this row when it fits. If it would overflow, chooseOtherSpec
                // tries another row of the same spec that has room, and this row takes the
                // overflow only when none does. Example: num 2, check_num 2, add 1; a second row
                // of that spec at 0/1 becomes 1/1 and this row stays 2/2.
                if (curNum + addNum <= num || curNum + addNum > num && !chooseOtherSpec(briefInfo.TargetId, addNum))
                {
                    element.SetValue(curNum + addNum);
                }
                if (autoEditable)
                {
                    element.SetState(0, ElementState.STATE_DISABLED, true);
                }
                // While the order has unique codes, the scanned code is recorded whatever its
                // form. That makes a repeat scan fail the already-scanned check above.
                if (allScCodeList.Count > 0)
                {
                    scanScCodeList.Add(scanNo.ToUpper());
                }
                if (isScOpen)
                {
                    // The remaining count is lowered under the barcode the facade extracted when
                    // there is one, otherwise under the scanned code if it is tracked. Example: a
                    // count of 1 drops to 0, and the next scan of that barcode is refused by the
                    // check above.
                    if (briefInfo.ExtractedBarcode!= null&&briefInfo.ExtractedBarcode!=string.Empty)
					{
						var leftNum=barcode2numList.GetValue(briefInfo.ExtractedBarcode.ToUpper());
						barcode2numList[briefInfo.ExtractedBarcode.ToUpper()]=--leftNum;
					}
					else
					{
						if(barcode2numList.ContainsKey(scanNo.ToUpper()))
						{
							var number=barcode2numList.GetValue(scanNo.ToUpper());
							barcode2numList[scanNo.ToUpper()]=number-1;
						}
					}
                }
            }

            // Subtitle parts are picked by the characters "0" to "3" in openSubtitleShowType and
            // joined with "&". With "13" the text is "&spec_no&serial", because the barcode part
            // starts the string only when "0" is present.
            if (openSubtitleShowType.Contains("0"))
            {
                scanBarcode = tr.Field("barcode").StringValue;
            }
            if (openSubtitleShowType.Contains("1"))
            {
                scanBarcode += "&" + tr.Field("spec_no").StringValue;
            }
            if (openSubtitleShowType.Contains("2"))
            {
                scanBarcode += "&" + tr.Field("goods_name").StringValue;
            }
            if (openSubtitleShowType.Contains("3") && !briefInfo.SnNo.Equals(string.Empty))
            {
                scanBarcode += "&" + briefInfo.SnNo;
            }
            SetSubtitleVideo(scanBarcode);

            RefreshRowColor(tr);
            RefreshGoodsCount();

            // In picklist mode this marks that inspection of the current order has begun.
            if (examineByPicklist)
            {
                isStartExamine = true;//标记正在验货
            }
            return CheckIfExamineComplete(true);
        }

        /// <summary>
        /// Works in two passes. The first pass checks that every component row exists before any
        /// quantity changes, so a combo is counted in full or not at all. A missing component
        /// registers a pick error once per suite id in suiteIdArr; later scans of that suite only
        /// show a message.
        /// </summary>
        private bool ScanSuite(StockGoodsBriefInfo briefInfo, string scanNo)
        {
            // Setting curSpecId to 0 empties the serial panel, because switchSnList returns right
            // after clearing it.
            curSpecId = 0;
            switchSnList();
            foreach (var item in briefInfo.SuiteDetailList)
            {
                var target = Q(string.Format("#goods_list>tr[data-spec_id={0}][data-suite_id={1}]", item.SpecId, item.SuiteId));
                if (target == null)
                {
                    target = Q(string.Format("#goods_list>tr[data-spec_id={0}]", item.SpecId));
                }
                if (target == null)
                {
                    // The database call only fetches the component's spec number for the message
                    // text.
                    var specNo = DB.Call("goods.Goods.getSpecNo", item.SpecId);
                    if (suiteIdArr.Contains(briefInfo.TargetId))
                    {
                        string msg = "组合装中单品在订单中不存在,已经登记过拣货出错! 商家编码：" + specNo + " 条码：" + scanNo;
                        ShowErrorMsg(msg, false, 3, false, false, false, string.Empty);
                        return false;
                    }
                    else
                    {
                        string msg = "组合装中单品在订单中不存在! 商家编码：" + specNo + " 条码：" + scanNo;
                        ShowErrorMsg(autoPickErr ? "组合装单品不存在，自动登记拣货出错!" : msg, false, 3, autoPickErr, true, false, string.Empty);
                        RegisterPickError(msg);
                        suiteIdArr.Add(briefInfo.TargetId);
                        return false;
                    }
                }
            }
            // Row lookups here mirror the first pass, which already proved each component row
            // exists. Each component adds its own quantity under the same overflow rule as single
            // goods.
            foreach (var item in briefInfo.SuiteDetailList)
            {
                var tr = Q(string.Format("#goods_list>tr[data-spec_id={0}][data-suite_id={1}]", item.SpecId, item.SuiteId));
                if (tr == null)
                {
                    tr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", item.SpecId));
                }
                // Components that need no inspection are left at their current check_num.
                if (tr.GetData("is_not_need_examine", 0) != 0)
                {
                    continue;
                }
                var curNum = tr.Field("check_num").IntegerValue;
                var num = tr.Field("num").IntegerValue;
                var addNum = item.Num.ToInteger();
                if (curNum + addNum <= num || curNum + addNum > num && !chooseOtherSpec(item.SpecId, addNum))
                {
                    tr.Q("td > edit[field='check_num']").SetValue(curNum + item.Num.ToInteger());
                }
                if (autoEditable)
                {
                    tr.Field("check_num").SetState(0, ElementState.STATE_DISABLED, true);
                }
                RefreshRowColor(tr);
            }
            RefreshGoodsCount();
            return CheckIfExamineComplete(true);
        }

        /// <summary>
        /// Walks the non-deleted, non-header rows of the given spec and puts the whole amount on
        /// the first row with room. Returning true from the callback stops the walk. The result
        /// tells the caller whether the amount was placed. Example: rows at 2/2 and 0/1 with num 1
        /// fill the second row to 1/1.
        /// </summary>
        private bool chooseOtherSpec(int specId, int num)
        {
            bool hasSpec = false;
            Q("#goods_list").ForEach(element =>
            {
                if (element.GetData("spec_id", 0) == specId)
                {
                    var rowNum = element.Field("num").IntegerValue;
                    var rowCheckNum = element.Field("check_num").IntegerValue;
                    if (rowCheckNum + num <= rowNum)
                    {
                        element.Q("td > edit[field='check_num']").SetValue(rowCheckNum + num);
                        RefreshRowColor(element);
                        hasSpec = true;
                        return true;
                    }
                }
                return false;
            }, ":root > tr:not([deleted]):not(.header)");
            return hasSpec;
        }

        /// <summary>
        /// Adds one piece for each valid weak serial on the row of curSpecId. That spec must
        /// already be chosen, by an earlier goods scan or a double-click on its row.
        /// </summary>
        private bool ScanWeakSn(string scanNo)
        {
            var scanBarcode = string.Empty;
            if (operateTable && operateTableName == null)
            {
                ShowErrorMsg("请先扫描操作台号", false, 4, true, false, false, string.Empty);
                return false;
            }
            Q("#error_tip").SetValue(string.Empty);
            var tr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", curSpecId));
            if (tr == null)
            {
                ShowErrorMsg("扫弱序列号前请先扫货品条码", false, 3, true, false, false, string.Empty);
                return false;
            }
            if (tr.GetData("sn_type", 0) != 2)
            {
                ShowErrorMsg("商家编码:" + tr.Field("spec_no").Value + "条码: " + tr.Field("barcode").Value + "没开启弱序列号管理货品禁止扫描弱序列号验货", false, 3, true, false, false, string.Empty);
                return false;
            }
            // The database call returns the serial to record. An empty or null result means the
            // code is not valid for this spec.
            var snNo = (string)DB.Call("wms.stockout.Base.checkWeakSnValid", scanNo, curSpecId);
            if (string.IsNullOrEmpty(snNo))
            {
                ShowErrorMsg(scanNo + " 序列号状态/类型/货品不正确或者和条码冲突", false, 4, true, false, false, string.Empty);
                return false;
            }
            if (!AppendSN(snNo))
            {
                return false;
            }

            if (openSubtitleShowType.Contains("0"))
            {
                scanBarcode = tr.Field("barcode").StringValue;
            }
            if (openSubtitleShowType.Contains("1"))
            {
                scanBarcode += "&" + tr.Field("spec_no").StringValue;
            }
            if (openSubtitleShowType.Contains("2"))
            {
                scanBarcode += "&" + tr.Field("goods_name").StringValue;
            }
            if (openSubtitleShowType.Contains("3"))
            {
                scanBarcode += "&" + snNo;
            }
            SetSubtitleVideo(scanBarcode);
            var curNumEdt = tr.Field("check_num");
            // The count rises by exactly one per serial; an overflow is flagged later by
            // RefreshRowColor.
            var curNum = curNumEdt.IntegerValue + 1;
            curNumEdt.SetValue(curNum);
            RefreshRowColor(tr);
            RefreshGoodsCount();
            var num = tr.Field("num").IntegerValue;
            // Until this row is exactly full, the result is false and focus handling is left as it
            // is. Once the row is full, completion is tried; if other rows are still short,
            // controlList is set to 3.
            if (num != curNum)
            {
                return false;
            }
            if (CheckIfExamineComplete(true))
            {
                return true;
            }
            controlList.SetValue(3);
            return false;
        }

        /// <summary>
        /// snMap keeps the serials entered per spec id, and each one is keyed on the current
        /// curSpecId, so callers set curSpecId first. A repeat serial registers a pick error
        /// through MarkGoodsSpecPickErrorBySn and returns false. A new serial is added both to the
        /// map and to the panel as a row tagged with spec_id, which the delete handler reads back.
        /// </summary>
        private bool AppendSN(string snNo)
        {
            List<string> snArr = null;
            if (snMap.ContainsKey(curSpecId))
            {
                snArr = snMap[curSpecId];
                if (snArr.Contains(snNo))
                {
                    MarkGoodsSpecPickErrorBySn(curSpecId, 4);
                    return false;
                }
            }
            else
            {
                snArr = new List<string>();
                snMap[curSpecId] = snArr;
            }
            snArr.Add(snNo);
            var list = Q("#stockout_sn_list");
            list.Append(new Element("tr").SetAttr("spec_id", curSpecId)
                .Append(new Element("td", snNo)));
            ShowSnList();
            return true;
        }

        /// <summary>
        /// Rebuilds the serial panel from snMap for curSpecId. A spec id of 0, or a spec with no
        /// serials yet, leaves the panel empty.
        /// </summary>
        private void switchSnList()
        {
            var list = Q("#stockout_sn_list");
            list.ListViewClear();
            if (curSpecId == 0 || !snMap.ContainsKey(curSpecId))
            {
                return;
            }
            var snArr = snMap[curSpecId];
            foreach (var sn in snArr)
            {
                list.Append(new Element("tr").SetAttr("spec_id", curSpecId)
                   .Append(new Element("td", sn)));
            }
        }

        private bool MarkGoodsSpecPickError(int specId, string scanNo)
        {
            // specIdArr makes the pick error for a spec register once. Later hits only show a
            // message, and the method returns false in every case.
            if (specIdArr.Contains(specId))
            {
                string msg = "订单不包含该货品,已经登记拣货出错! 条码：" + scanNo;
                ShowErrorMsg(msg, false, 3, true, false, false, string.Empty);
                return false;
            }
            ShowErrorMsg(autoPickErr ? "不包含该货品，自动登记拣货出错!" : "订单不包含该货品条码：" + scanNo + "!", false, 3, autoPickErr, true, false, string.Empty);
            RegisterPickError("订单不包含该货品,条码：" + scanNo);
            specIdArr.Add(specId);
            return false;
        }

        private bool MarkGoodsSpecPickErrorBySn(int specId, int type)
        {
            // This shares specIdArr with MarkGoodsSpecPickError, so once a spec is registered by
            // either method, neither registers it again. The type argument is passed straight into
            // the message call.
            if (specIdArr.Contains(specId))
            {
                ShowErrorMsg("订单不包含该货品,已经登记拣货出错!", false, type, true, false, false, string.Empty);
                return false;
            }
            var tr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", specId));
            ShowErrorMsg(autoPickErr ? "序列号已扫描，自动登记拣货出错!" : "商家编码:" + tr.Field("spec_no").StringValue + "条码: " + tr.Field("barcode").StringValue + "订单该货品序列号已经扫描!", false, type, autoPickErr, true, false, string.Empty);
            RegisterPickError("商家编码:" + tr.Field("spec_no").StringValue + "条码: " + tr.Field("barcode").StringValue + "订单该货品序列号已经扫描,");
            specIdArr.Add(specId);
            return false;
        }

        [DblClickTR("#goods_list > tr:not(.header)")]
        private void OnDclickGoodsSpec(Element e)
        {
            // A double-click on a goods row makes it the target for later weak-serial scans and
            // shows its serials.
            int specId = e.GetData("spec_id", 0);
            if (specId != curSpecId)
            {
                curSpecId = specId;
                switchSnList();
            }
        }

        [DblClickTR("#stockout_sn_list")]
        private void OnDeleteStockoutSnList()
        {
            // Deleting a serial undoes one counted piece. It removes the panel row and the map
            // entry and lowers that spec's check_num by 1. The snMap indexer relies on panel rows
            // only being created by AppendSN, which makes the entry first.
            var curTr = Q("#stockout_sn_list>tr:checked");
            if (curTr == null)
            {
                return;
            }
            if (!Confirm("确定从序列号录入列表中删除？"))
            {
                return;
            }
            var specId = curTr.AttrInt("spec_id", 0);
            var snNo = curTr.Q("td").Text;
            var tr = Q(string.Format("#goods_list>tr[data-spec_id={0}]", specId));
            var curNum = tr.Field("check_num").IntegerValue;
            tr.Field("check_num").SetValue(curNum - 1);
            RefreshRowColor(tr);
            var snArr = snMap[specId];
            snArr.Remove(snNo);
            curTr.Destroy();
        }

        private void RefreshGoodsCount()
        {
            var totalNum = 0;
            // The total sums check_num over every non-header row, including rows that need no
            // inspection.
            ForEach(element =>
            {
                var num = element.Field("check_num").IntegerValue;
                totalNum += num;
            }, "#goods_list>tr:not(.header)");
            Q("#txt_scan_goodscount").SetValue(totalNum.ToString());
        }

        private bool CheckIfExamineComplete(bool autoSubmit)
        {
            var isComplete = true;
            var goodsList = Q("#goods_list");
            // Only rows with is_not_need_examine equal to 0 are compared, and the walk stops at
            // the first mismatch. With no such rows the order counts as complete. When complete
            // and autoSubmit is set, the result is that of SubmitExamine(false).
            goodsList.ForEach(element =>
            {
                var num = element.Field("num").IntegerValue;
                var curNum = element.Field("check_num").IntegerValue;
                if (num != curNum)
                {
                    isComplete = false;
                    return true;
                }
                return false;
            }, "tr[data-is_not_need_examine=0]:not(.header)");
            if (isComplete && autoSubmit)
            {
                return SubmitExamine(false);
            }
            return isComplete;
        }

        private void RefreshRowColor(Element tr)
        {
            var num = tr.Field("num").IntegerValue;
            var curNum = tr.Field("check_num").IntegerValue;
            // A row is marked pass, examining or fail by comparing check_num with num. With
            // openGoodsSequence the row is also moved, and a voice cue plays when enabled.
            if (num == curNum)
            {
                tr.SetAttr("status", "pass");
                if (openGoodsSequence)
                {
                    // The row moves to the position of the first row already marked pass, or to
                    // the end when none is. The pass flag is set only after this search.
                    var count = 0;
                    var idx = 0;
                    foreach (var item in Q("#goods_list").Rows())
                    {
                        count++;
                        if (item.AttrInt("pass") == 1)
                        {
                            idx = count;
                            break;
                        }
                    }
                    Q("#goods_list").Insert(tr, idx == 0 ? Q("#goods_list").ChildrenCount : idx);
                }
                tr.SetAttr("pass", 1);
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("n");
                }
            }
            else if (num > curNum)
            {
                if (tr.GetData("is_not_need_examine", 0) != 0)
                {
                    ShowErrorMsg("商家编码：" + tr.Field("spec_no").Value + " 条码：" + tr.Field("barcode").Value + "该货品不需要验货", false, 3, true, false, false, string.Empty);
                }
                else
                {
                    tr.SetAttr("status", "examining");
                    if (openGoodsSequence)
                    {
                        // An unfinished row is moved to position 1.
                        Q("#goods_list").Insert(tr, 1);
                    }
                }
                if (openVoicePrompt && audio != null)
                {
                    audio.Play("n");
                }
            }
            else
            {
                tr.SetAttr("status", "fail");
                if (openGoodsSequence)
                {
                    Q("#goods_list").Insert(tr, 1);
                }
                tr.SetAttr("pass", 0);

                if (openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                }

                // The pick attribute makes the over-count pick error register only once per row.
                // Later overflows only show the already-registered message.
                if (tr.AttrInt("pick") == 0)
                {
                    ShowErrorMsg(autoPickErr ? "校验量超实际量，自动登记拣货出错!" : "商家编码：" + tr.Field("spec_no").StringValue + " 条码：" + tr.Field("barcode").StringValue + "校验量超过货品实际数量!", false, 3, true, false, false, string.Empty);
                    RegisterPickError("商家编码：" + tr.Field("spec_no").StringValue + " 条码：" + tr.Field("barcode").StringValue + "校验量超过货品实际数量,");
                    tr.SetAttr("pick", 1);
                }
                else
                {
                    ShowErrorMsg("商家编码：" + tr.Field("spec_no").StringValue + " 条码：" + tr.Field("barcode").StringValue + "校验量超过货品实际数量,已经登记过拣货出错 !", false, 3, true, false, false, string.Empty);
                }
            }
        }

        [EditValueChanged("[field='check_num']")]
        private void OnEditCheckNumChange(Element e)
        {
            // The oldval attribute drops repeat notifications carrying an unchanged value, so the
            // row is not refreshed twice for one value.
            string oldVal = e.Attr("oldval");
            string curVal = e.StringValue;
            if (oldVal != null && oldVal == curVal)
            {
                return;
            }
            e.SetAttr("oldval", curVal);
            var tr = e.SelectParent("tr");
			// scan_type 2 marks the row as changed by hand, the same mark the check box and
			// forced-edit handlers set.
			tr.SetData("scan_type",2);
			RefreshRowColor(tr);
			RefreshGoodsCount();
			e.SetState(ElementState.STATE_FOCUS,0);

        }

        [Command("#mnu_goods_modify")]
        private void OnForceModifyCheckNum(Element e)
        {
            // Forced edits are refused in isScOpen mode, for serial-managed goods and for rows
            // that need no inspection. Only a row without the is_checked attribute has its edit
            // state changed and is marked scan_type 2.
            if (isScOpen)
            {
                ShowErrorMsg("开启档口模式下的验货,禁止修改校验量", false, 3, true, false, false, string.Empty);
                return;
            }
            var curTr = Q("#goods_list>tr:checked");
            if (curTr == null)
            {
                return;
            }
            if (curTr.GetData("sn_type", 0) != 0)
            {
                Alert("开启序列号管理货品不可强制修改校验量");
                return;
            }
            if (curTr.GetData("is_not_need_examine", 0) != 0)
            {
                Alert("货品无需验货不可强制修改校验量");
                return;
            }
            if (!curTr.AttrExists("is_checked"))
            {
                curTr.Field("check_num").SetState(0, ElementState.STATE_DISABLED);
                curTr.SetData("scan_type", 2);
            }
        }

        //验货勾选
        [ButtonStateChanged("[field='is_checked']")]
        private void OnBtnStateChange(Element e)
        {
            // Every refusal resets the check box to false. Checking sets check_num to the full num
            // and unchecking sets it to 0, followed by a refresh and a completion attempt. Focus
            // then returns to the package field or the scan field.
            if (isScOpen)
            {
                ShowErrorMsg("开启档口模式下的验货,禁止勾选验货", false, 3, true, false, false, string.Empty);
                e.SetValue(false);
                return;
            }
            var isCheck = e.BoolValue;
            var curTr = e.SelectParent("tr");
            if (curTr.GetData("is_not_need_examine", 0) > 0)
            {
                ShowErrorMsg("商家编码：" + curTr.Field("spec_no").Value + " 条码：" + curTr.Field("barcode").Value + "该货品无需验货,禁止勾选验货", false, 3, true, false, false, string.Empty);
                e.SetValue(false);
                return;
            }
            if (curTr.GetData("sn_type", 0) > 0)
            {
                ShowErrorMsg("商家编码：" + curTr.Field("spec_no").Value + " 条码：" + curTr.Field("barcode").Value + "使用序列号,禁止勾选验货", false, 3, true, false, false, string.Empty);
                e.SetValue(false);
                return;
            }
            if (isCheck)
            {
                curTr.Field("check_num").SetValue(curTr.Field("num").Value);
            }
            else
            {
                curTr.Field("check_num").SetValue(0);
            }
            curTr.SetData("scan_type", 2);//设置验货类型
            RefreshRowColor(curTr);
            RefreshGoodsCount();
            isChecked = true;
            CheckIfExamineComplete(true);
            if (isScanPackage)
            {
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
            }
            else
            {
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0);
            }
        }

        /// <summary>
        /// 拣货员id
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#picker_list")]
        private void OnSelectChangePicker(Element e)
        {
            // A positive id that matches no picker clears the picker fields. A non-positive id
            // clears only the displayed number and leaves pickerId and pickerEmployeeNo as they
            // were.
            int employeeId = e.IntegerValue;
            if (employeeId > 0)
            {
                var item = EmployeeModel.GetEmployee(employeeId, EmployeeRole.PICKER);
                if (item != null)
                {
                    Q("#edt_user_no_picker").SetValue("工号:" + item.NO);
                    pickerId = item.Id;
                    pickerEmployeeNo = item.NO;
                }
                else
                {
                    Q("#edt_user_no_picker").SetValue(string.Empty);
                    pickerId = 0;
                    pickerEmployeeNo = string.Empty;
                }
            }
            else
            {
                Q("#edt_user_no_picker").SetValue(string.Empty);
            }
        }
        /// <summary>
        /// 显示序列号中列表
        /// </summary>
        /// <param name="e"></param>
        [ButtonStateChanged("#chk_show_sn")]
        private void OnShowSnListChange(Element e)
        {
            // The setting stores the opposite of the check box value.
            LDB.Cfg["stockout_sales_examine_sn"] = !e.BoolValue;
        }

        /// <summary>
        /// 保存按钮
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // checkPackageBeforeSubmit stays false while the completion check may submit. It is
            // set back to true only when the order is incomplete, and after a successful submit it
            // stays false.
            checkPackageBeforeSubmit = false;
            if (!CheckIfExamineComplete(true))
            {
                checkPackageBeforeSubmit = true;
                if (stockoutId != 0)
                {
                    Alert("请确认出库数量正确!");
                }
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
        }


        /// <summary>
        /// 登记拣货出错
        /// </summary>
        [Click("#btn_pick_error")]
        private void OnClickPickError()
        {
            // The manual path passes an empty message, so the confirm prompt shows only its fixed
            // question. In picklist mode a successful registration also clears the goods list and
            // moves controlList to 5 or 3 depending on lastPickOrderId.
            if (RegisterPickError(string.Empty))
            {
                ShowErrorMsg("人工登记拣货出错", false, examineByPicklist ? lastPickOrderId == 0 ? 5 : 3 : useScCode ? 3 : 2, autoPickErr, false, false, string.Empty);
                var regPicker = LDB.Cfg.Get("stockout_scan_picker", false);
                if (regPicker && examineRegPicker)
                {
                    controlList.SetValue(1);
                }
                if (examineByPicklist)
                {
                    Q("#goods_list").ListViewClear();
                    refreshStockoutListColor(5, false, true);
                    controlList.SetValue(lastPickOrderId == 0 ? 5 : 3);
                }
            }
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0);
        }

        private bool RegisterPickError(string msg)
        {
            // A selected order is required. The confirm prompt is skipped when autoPickErr is on.
            if (stockoutId == 0)
            {
                Alert("请选择订单");
                return false;
            }
            if (!autoPickErr && !Confirm(msg + " 确定该订单拣货出错吗？"))
            {
                return false;
            }
            try
            {
                // The registration runs for the whole stockoutIdList, while only the current
                // stockoutId is added to errorStockoutIdList. A database error shows the exception
                // and returns false.
                DB.Exec("wms.stockout.Sales.registerPickError", stockoutIdList, null);
                errorStockoutIdList.Add(stockoutId);
            }
            catch (DbException dbe)
            {
                ShowException(dbe);
                return false;
            }
            Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, 0);
            // In picklist mode the current order is dropped, so the next goods scan fails the
            // order check in ScanGoods until a new order is scanned.
            if (examineByPicklist)
            {
                stockoutId = 0;
            }
            return true;
        }
    }
}
