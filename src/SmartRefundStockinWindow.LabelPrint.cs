/*
 * Prints barcode labels for the goods rows of the smart refund stock-in window. It goes through a
 * BarTender COM object when goodsPrintType is 0 and through a local PrintTemplate otherwise. Bulk
 * printing, scan-and-print and the per-row print button all take rows from goodsDetailList, skip
 * rows with a stock-in count below 1, and skip rows flagged off shelves unless the user confirms.
 * The shared tradeSpecCount map, keyed by trade number joined to spec number, holds quantities
 * that are deducted from what gets printed, and the local path uses them up as it prints. Row
 * deletion by double click, reloading settings after the settings dialog, error messages with
 * optional voice, and the remark-flag radio buttons are handled here too.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Service;
using static LorreZo.Model.LDB;

namespace LorreZo.Control
{
    partial class SmartRefundStockinWindow : BaseWindow<object>
    {
        /// <summary>
        /// 供电脑小票打印使用
        /// </summary>
        private bool OnBarTenderPrint()
        {
            //拿到列名
            dynamic comFormat = GetComFormat(goodsDetailList);
            // A null format means GetComFormat has already shown an error, so bulk printing stops
            // before any row is printed.
            if (comFormat == null)
            {
                return false;
            }
            //拿到表头信息
            Element headerRow = goodsDetailList.Child(0);
            // Child 0 of the list is the header row. Its cell texts become BarTender field names,
            // which PrintRow matches to data cells by column position.
            List<string> headerList = new List<string>();
            for (int i = 0; i < headerRow.ChildrenCount; i++)
            {
                headerList.Add(headerRow.Child(i).Text);
            }
            //得到数据
            foreach (Element row in goodsDetailList.Rows())
            {
                int stockInNum = row.Field("stockin_num").IntegerValue;
                if (tradeSpecCount.Count > 0)
                {
                    // The key is the trade number string joined directly to the spec number
                    // string. A row with 3 stocked in and 3 reminded is judged as 0 and skipped.
                    String tradeSpecKey = row.Field("trade_no").StringValue + row.Field("spec_no").StringValue;
                    if (tradeSpecCount.ContainsKey(tradeSpecKey))
                    {
                        stockInNum -= tradeSpecCount[tradeSpecKey];
                    }
                }
                if (stockInNum < 1)
                {
                    continue;
                }
                // Copies 0 makes PrintRow print the row's full stock-in count. The first BarTender
                // failure aborts the remaining rows and returns false.
                if (!PrintRow(row, comFormat, headerList, 0, false, false))
                {
                    return false;
                }
            }


            return true;
        }

        /// <summary>边扫边打：扫描加入货品后打印该行的一张条码（入库数量为0的行不打印）</summary>
        private void PrintOnce(Element tr)
        {
            // Scan-and-print acts only in immediate print mode, and only on a row that already
            // holds at least one unit to stock in.
            if (printType != PRINT_TYPE_IMMEDIATE || tr.Field("stockin_num").IntegerValue < 1)
            {
                return;
            }
            // The BarTender path builds the header name list inline and prints exactly one copy of
            // the scanned row.
            if (goodsPrintType == 0)
            {
                dynamic comFormat = GetComFormat(goodsDetailList);
                Element headerRow = goodsDetailList.Child(0);
                if (comFormat != null)
                {
                    PrintRow(tr, comFormat, Enumerable.Range(0, headerRow.ChildrenCount).Select(i => headerRow.Child(i).Text).ToList(), 1, true, false);
                }
            }
            else if (this.selectedPrinter == string.Empty)
            {
                this.ShowErrMsg("请选择打印机！", false, true);
            }
            else if (this.selectedPrintTemplate == 0)
            {
                this.ShowErrMsg("请选择打印模板！", false, true);
            }
            else
            {
                // The template is loaded on every scan. Count 1 prints a single label, and
                // once=true leaves the reminder quantities in tradeSpecCount untouched.
                PrintTemplate pt = PrintTemplate.Load(this.selectedPrintTemplate, this.selectedPrinter, false, false);
                OnLocalPrintRow(tr, pt, 1, true, false, true);
            }
        }

        /// <summary>打开BarTender中所选的模板并设好打印机；不能打印时提示并返回null</summary>
        private dynamic GetComFormat(Element goodsList)
        {
            // Printer, then template, then data are checked in that order, and only the first
            // problem found is shown.
            if (this.selectedPrinter == string.Empty)
            {
                this.ShowErrMsg("请选择打印机！", false, true);
                return null;
            }
            if (this.selectedPrintTemplate == 0)
            {
                this.ShowErrMsg("请选择打印模板！", false, true);
                return null;
            }
            // A child count of 1 means the list holds only its header row.
            if (goodsList.ChildrenCount == 1)
            {
                this.ShowErrMsg("没有需要打印的数据，请添加！", false, true);
                return null;
            }
            // BarTender is reached by late-bound COM lookup, so every member used below is
            // resolved only at run time.
            dynamic bartender = CommonUtil.DynamicScriptObject.GetObject("BarTender.Application");
            if (bartender == null)
            {
                this.ShowErrMsg("无法连接到BarTender！", false, true);
                return null;
            }
            try
            {
                // Any exception while opening the format or assigning the printer is reported as a
                // BarTender call failure and yields null.
                dynamic comFormat = bartender.Formats.GetFormat(this.selectedPrintTemplate);
                comFormat.PrintSetup.Printer = this.selectedPrinter;
                comFormat.UseDatabase = false;
                return comFormat;
            }
            catch (Exception)
            {
                this.ShowErrMsg("BarTender调用失败！", false, true);
                return null;
            }
        }

        /// <summary>用表头列名填好BarTender模板并打印一行；copies为0时打印入库数量张，未允许时跳过已下架货品</summary>
        private bool PrintRow(Element tr, dynamic comFormat, List<string> headerFields, int copies, bool isAdd, bool printOffShelves)
        {
            // An off-shelves row (bit 0x8000 of goods_label, read as 0 when absent) returns true
            // without printing, so bulk loops carry on to the next row.
            if (!printOffShelves && (tr.GetData("goods_label", (long)0) & 0x8000) == 0x8000)
            {
                return true;
            }
            // A copies value of 0 means "one label per unit": for example, stockin_num 4 prints 4
            // copies.
            if (copies == 0)
            {
                copies = tr.Field("stockin_num").IntegerValue;
            }
            // Header i is paired with cell i, and the loop stops at the shorter of the two, so
            // extra cells or headers are ignored.
            for (int i = 0; i < tr.ChildrenCount && i < headerFields.Count; i++)
            {
                ControlUtils.AddPrintInfo(comFormat, headerFields[i], tr.Child(i).Text);
            }
            try
            {
                // All copies go out as one print job with identical labels.
                comFormat.IdenticalCopiesOfLabel = copies;
                comFormat.PrintOut(0, 0);
            }
            catch (Exception)
            {
                this.ShowErrMsg("BarTender调用失败！", false, true);
                return false;
            }
            return true;
        }

        /// <summary>点击行内打印此条按钮时处理</summary>
        [Click("#btn_print_this")]
        private void OnClickPrintThis(Element e)
        {
            // The button sits inside a table row; a click with no enclosing tr does nothing.
            Element goodsTr = e.SelectParent("tr");
            if (goodsTr == null)
            {
                return;
            }
            // Mode 0 prints through BarTender. Any other value uses the locally loaded print
            // template.
            if (goodsPrintType == 0)
            {
                //从后台告诉我怎么打印
                //拿到列名
                dynamic comFormat = GetComFormat(goodsDetailList);
                if (comFormat == null)
                {
                    return;
                }
                //拿到表头信息
                Element headerRow = goodsDetailList.Child(0);
                List<string> headerList = new List<string>();
                for (int i = 0; i < headerRow.ChildrenCount; i++)
                {
                    headerList.Add(headerRow.Child(i).Text);
                }

                // In this path the count is not reduced by tradeSpecCount, so a row with at least
                // one unit prints its full stock-in count.
                int stockInNum = goodsTr.Field("stockin_num").IntegerValue;
                if (stockInNum < 1)
                {
                    return;
                }
                // An off-shelves row prints only after the user confirms; printOffShelves=true
                // then lets PrintRow pass it through.
                if ((goodsTr.GetData("goods_label", (long)0) & 0x8000) == 0x8000)
                {
                    if (!Confirm("当前货品标签标记为已下架，是否继续打印?", "旺店通ERP旗舰版"))
                    {
                        return;
                    }
                }

                if (!PrintRow(goodsTr, comFormat, headerList, 0, false, true))
                {
                    return;
                }
            }
            else
            {
                //自己算之后告诉后台这样打印
                if (this.selectedPrinter == string.Empty)
                {
                    this.ShowErrMsg("请选择打印机！", false, true);
                    return;
                }
                // A missing template only shows a message, and nothing is printed.
                if (this.selectedPrintTemplate == 0)
                {
                    this.ShowErrMsg("请选择打印模板！", false, true);
                }
                else
                {

                    int stockInNum = goodsTr.Field("stockin_num").IntegerValue;
                    if (stockInNum < 1)
                    {
                        return;
                    }
                    if ((goodsTr.GetData("goods_label", (long)0) & 0x8000) == 0x8000)
                    {
                        if (!Confirm("当前货品标签标记为已下架，是否继续打印?", "旺店通ERP旗舰版"))
                        {
                            return;
                        }
                    }

                    PrintTemplate pt = PrintTemplate.Load(this.selectedPrintTemplate, this.selectedPrinter, false, false);
                    // Count 0 makes OnLocalPrintRow take the stock-in count minus any reminder
                    // quantity, consuming that quantity from tradeSpecCount.
                    OnLocalPrintRow(goodsTr, pt, 0, false, true);
                }


            }
        }

        /// <summary>本地点击入库按钮直接打印</summary>
        private void OnLocalPrint()
        {
            // Local bulk printing shares the same printer and template checks as the BarTender
            // path, but has no data-count check.
            if (this.selectedPrinter == string.Empty)
            {
                this.ShowErrMsg("请选择打印机！", false, true);
                return;
            }
            if (this.selectedPrintTemplate == 0)
            {
                this.ShowErrMsg("请选择打印模板！", false, true);
            }
            else
            {
                // The template is loaded once and reused for every row.
                PrintTemplate pt = PrintTemplate.Load(this.selectedPrintTemplate, this.selectedPrinter, false, false);
                foreach (Element row in goodsDetailList.Rows())
                {
                    // This pre-check applies the same deduction without changing the map, only to
                    // decide whether to skip the row. OnLocalPrintRow then recomputes the count
                    // and consumes the map.
                    int stockInNum = row.Field("stockin_num").IntegerValue;
                    if (tradeSpecCount.Count > 0)
                    {
                        String tradeSpecKey = row.Field("trade_no").StringValue + row.Field("spec_no").StringValue;
                        if (tradeSpecCount.ContainsKey(tradeSpecKey))
                        {
                            stockInNum -= tradeSpecCount[tradeSpecKey];
                        }
                    }
                    if (stockInNum < 1)
                    {
                        continue;
                    }
                    // Off-shelves rows are skipped inside OnLocalPrintRow because printOffShelves
                    // is false.
                    OnLocalPrintRow(row, pt, 0, false, false);
                }

            }

        }

        /// <summary>本地按行直接打印</summary>
        private void OnLocalPrintRow(Element tr, PrintTemplate template, int count, bool isAdd, bool printOffShelves, bool once = false)
        {
            // Rows whose goods_label has bit 0x8000 set are dropped unless the caller allows
            // off-shelves printing.
            if (!printOffShelves &&
                (tr.GetData("goods_label", (long)0) & 0x8000) == 0x8000)//需要打印快递单本身是没有这个字段的，所以需要筛选，只打印非快递单，并且没有被标记下架的货品
            {
                //下架的，忽略
                return;
            }

            // Count 0 means print one label per unit stocked in.
            if (count == 0)
            {
                count = tr.Field("stockin_num").IntegerValue;
            }
            //退货数量减去退货提醒数量后，处理行内打印按钮打印数量
            if (!once && tradeSpecCount.Count > 0)
            {
                String tradeSpecKey = tr.Field("trade_no").StringValue + tr.Field("spec_no").StringValue;
                if (tradeSpecCount.ContainsKey(tradeSpecKey))
                {
                    if (count < tradeSpecCount[tradeSpecKey])
                    {
                        tradeSpecCount[tradeSpecKey] = tradeSpecCount[tradeSpecKey] - count;
                        count = 0;
                    }
                    else
                    {
                        count -= tradeSpecCount[tradeSpecKey];
                        tradeSpecCount[tradeSpecKey] = 0;
                    }
                }
            }

            // A null barcode makes getPrintData use the row's own barcode field. The result is a
            // list holding one map.
            IList dataList = getPrintData(tr, null);
            List<PrintData> printDataList = PrintHelper.ListMapToPrintData(dataList, null);
            foreach (PrintData data in printDataList)
            {
                // Each converted record is printed under the "条码" key with the computed count,
                // which may be 0 after the deduction.
                PrintTemplate.SimplePrint(template, "条码", data, count, string.Empty);
            }
        }

        /// <summary>
        /// Flattens one goods row into a single-entry list of field-name-to-string maps, the shape
        /// that PrintHelper.ListMapToPrintData takes. An optional barcode replaces the row's own
        /// barcode when it is not null or empty.
        /// </summary>
        private IList getPrintData(Element tempChild, string barcode)
        {
            List<Dictionary<string, object>> data = new List<Dictionary<string, object>>();
            Dictionary<string, object> row = new Dictionary<string, object>();
            row.Add("img_url", tempChild.Field("img_url").StringValue);
            row.Add("trade_no", tempChild.Field("trade_no").StringValue);
            // The logistics number comes from the window's input box, not from the row, so every
            // label printed at the same time carries the same value.
            row.Add("logistics_no", Q("#logistics_no").StringValue);
            if (string.IsNullOrEmpty(barcode))
            {
                row.Add("barcode", tempChild.Field("barcode").StringValue);
            }
            else
            {
                row.Add("barcode", barcode);
            }
            row.Add("spec_no", tempChild.Field("spec_no").StringValue);
            row.Add("warehouse_name", tempChild.Field("warehouse_name").StringValue);
            row.Add("spec_name", tempChild.Field("spec_name").StringValue);
            row.Add("spec_code", tempChild.Field("spec_code").StringValue);
            row.Add("refund_num", tempChild.Field("refund_num").StringValue);
            row.Add("stockin_num", tempChild.Field("stockin_num").StringValue);
            row.Add("refund_type_info", tempChild.Field("refund_type_info").StringValue);
            row.Add("shop_name", tempChild.Field("shop_name").StringValue);
            // The defect flag is turned into "否" for 0 and "是" for any other integer.
            if (tempChild.Field("defect").IntegerValue == 0)
            {
                row.Add("defect", "否");
            }
            else
            {
                row.Add("defect", "是");
            }
            row.Add("position_no", tempChild.Field("position_no").StringValue);
            row.Add("remark", tempChild.Field("remark").StringValue);
            row.Add("prop1", tempChild.Field("prop1").StringValue);
            row.Add("prop2", tempChild.Field("prop2").StringValue);
            row.Add("prop3", tempChild.Field("prop3").StringValue);
            row.Add("prop4", tempChild.Field("prop4").StringValue);
            row.Add("prop5", tempChild.Field("prop5").StringValue);
            row.Add("prop6", tempChild.Field("prop6").StringValue);
            row.Add("goods_name", tempChild.Field("goods_name").StringValue);   //货品名称
            row.Add("short_name", tempChild.Field("short_name").StringValue); //货品简称
            row.Add("goods_no", tempChild.Field("goods_no").StringValue);   //商家编码
            row.Add("off_shelves", tempChild.Field("off_shelves").StringValue);//标记下架-已下架为1，正常为0
            row.Add("stock_num", tempChild.Field("stock_num").StringValue);//库存数量
            row.Add("origin", tempChild.Field("origin").StringValue);       //产地 
            row.Add("flag_name", tempChild.Field("flag_name").StringValue); // 商品标记
            row.Add("washing_label", tempChild.Field("washing_label").StringValue); // 洗水唛
            row.Add("provider_no", tempChild.Field("provider_no").StringValue); // 供应商编号
            row.Add("prop_goods1", tempChild.Field("prop_goods1").StringValue); // 货品自定义扩展1
            row.Add("prop_goods2", tempChild.Field("prop_goods2").StringValue); // 货品自定义扩展2 
            row.Add("prop_goods3", tempChild.Field("prop_goods3").StringValue); // 货品自定义扩展3
            row.Add("prop_goods4", tempChild.Field("prop_goods4").StringValue); // 货品自定义扩展4
            row.Add("prop_goods5", tempChild.Field("prop_goods5").StringValue); // 货品自定义扩展5
            row.Add("prop_goods6", tempChild.Field("prop_goods6").StringValue);  // 货品自定义扩展6
            row.Add("retail_price", tempChild.Field("retail_price").StringValue);  // 零售价
            data.Add(row);

            return data;
        }

        #region 处理行内双击窗口
        /// <summary>双击行表示需要删除行,删除后会重新计算合计数列</summary>
        [DblClickTR("#stock_refund_goods_detail")]
        private void OnClickDetailDelete(Element e)
        {
            // Orders holding stall goods (any entry in allRows) refuse deletion with an
            // AlertException before the user is even asked.
            if (allRows != null && allRows.Count > 0)
            {
                throw new AlertException("包含档口货品的订单不允许删除行信息");
            }
            if (!Confirm("是否删除该行信息?", "旺店通ERP旗舰版"))
            {
                return;
            }
            // All checked rows are deleted, not just the row that was double-clicked. Their serial
            // numbers are removed before the elements are destroyed, so deleteGoodsSn can still
            // read them.
            List<Element> checkedRows = goodsDetailList.A(":root>tr:checked");
            this.deleteGoodsSn(checkedRows);
            checkedRows.ForEach(o => o.Destroy());
            // Totals are recalculated only after the rows are gone, so they exclude the deleted
            // lines.
            this.SumExpectNumAndStockinNum();
        }
        #endregion

        /// <summary>设置属性</summary>
        [Click("#btn_setting")]
        private void OnClickSetting()
        {

            //退货明细，当有货品明细时，不允许设置并弹出提示
            if (this.goodsDetailList.RowCount() > 0)
            {
                // Settings are locked while any detail row exists, so rows already scanned are
                // never judged under changed rules.
                this.ShowErrMsg("请先将退货明细处理完毕并清空之后再修改配置!", false, this.errAttention);
                return;
            }
            // Cancelling the dialog keeps every current field unchanged.
            if (this.DoModal<SmartRefundSetWindow, bool>(null) != IDOK)
            {
                return;
            }
            // Every setting is reread from Cfg after the dialog returns OK, each with the default
            // shown if the key is absent.
            warehouseId = Cfg.Get("smart_refund_warehouse_id", 0);
            printType = Cfg.Get("smart_refund_print_type", PRINT_TYPE_MANUAL);
            searchType = Cfg.Get("smart_refund_search_type", SEARCH_BY_LOGISTICS);
            logisticsNoMustHave = Cfg.Get("smart_logistics_no_is_mask", true);
            errAttention = Cfg.Get("smart_err_attention", true);
            copyLogisticsNo = Cfg.Get("smart_copy_logistics_no", true);
            copyLogisticsName = Cfg.Get("smart_copy_logistics_name", true);
            logisticsNoEnlarge = Cfg.Get("logistics_no_enlarge", true);
            remarkKeyAttention = Cfg.Get("smart_remark_key_attention", false);
            noDupLogisticsNo = Cfg.Get("no_dup_logistics_no", false);
            openVoicePrompt = Cfg.Get("open_voice_prompt", 0);
            lockCustomerMessage = Cfg.Get("lock_customer_message", false);
            bombBoxHints = Cfg.Get("bomb_box_hints", false);
            needCaseNo = Cfg.Get("stockin_scan_case_no", false);
            scanStrict = Cfg.Get("stockin_scan_strict", false);
            useConsignWarehouse = Cfg.Get("use_consign_warehouse", false);
            skipbarcode = Cfg.Get("smart_refund_skip_barcode", false);
            weakSnScan = Cfg.Get("smart_refund_weak_sn_scan", false);
            fillStockinNum = Cfg.Get("smart_refund_fill_stockin_num", true);
            defaultDefect = Cfg.Get("smart_refund_default_defect", false);
            loadCustomerBuyNum = Cfg.Get("smart_refund_load_customer_buy_num", false);
            //返回配置是否开启，控制JS是否弹出入库数量为0的警告
            enableStockInZeroWarning = Cfg.Get("smart_refund_stockin_zero_warning", false);
            forceStockinNumCiteExpectNum = Cfg.Get("force_stockin_num_cite_expect_num", false);
            fillProp1ByShop = Cfg.Get("fill_prop1_by_shop", false);
            fillProp2ByTid = Cfg.Get("fill_prop2_by_tid", false);
            fillRefundRemark = Cfg.Get("fill_refund_remark", false);
            carriageReturnsNoReturn = Cfg.Get("carriage_returns_no_return", false);
            smartStockinCalcStockNum = Cfg.Get("smart_stockin_calc_stock_num", false);
            // Shows or hides the customer buy-number control to match the reloaded flag.
            this.setChange();
            // When lockCustomerMessage is on, the buyer nick and return name inputs become
            // read-only; otherwise the read-only state is cleared.
            this.ForEach(e => e.ChangeState(this.lockCustomerMessage, ElementState.STATE_READONLY, true), "#buyer_nick, #return_name");
            // Removing def_btn means Enter in the logistics number box no longer triggers the save
            // button.
            if (this.carriageReturnsNoReturn)
            {
                this.Q("#logistics_no").RemoveAttr("def_btn");
            }
            else
            {
                this.Q("#logistics_no").SetAttr("def_btn", "#btn_save_refund_goods");
            }
        }

        private void setChange()
        {
            // The element is shown as a block or hidden entirely; layout elsewhere does not
            // reserve space for it.
            if (loadCustomerBuyNum == true)
            {
                this.Q("#load_customer_buy_num").SetStyleAttr("display", "block");
            }
            else
            {
                this.Q("#load_customer_buy_num").SetStyleAttr("display", "none");
            }
        }

        /// <summary>清空输入框将焦点切换至货品条码输入</summary>
        /// <param name="messge">消息内容</param>
        /// <param name="status">true表示成功，false表示失败</param>
        /// <param name="alertStatus">是否弹出提示框</param>
        private void ShowErrMsg(string messge, bool status = false, bool alertStatus = true)
        {
            // The message is always written to the attention line first, whatever happens after.
            bool success = true;
            Q("#attention_message").SetValue(messge);
            // Sound plays only when an audio player exists and voice prompts are enabled
            // (openVoicePrompt not 0).
            if (audio != null)
            {
                if (this.openVoicePrompt != 0)
                {
                    // A failure plays "f" and falls through to the alert and input reset. A
                    // success plays "s" and returns at once, leaving the search box as it is.
                    if (!status)
                    {
                        audio.Play("f");
                    }
                    else if (status == success)
                    {
                        audio.Play("s");
                        return;
                    }
                }
            }
            // With voice off, success messages also reach this point and pop up when alertStatus
            // is true.
            if (alertStatus)
            {
                Alert(messge, false, "旺店通ERP旗舰版");
            }
            // Clearing and refocusing the search box readies it for the next scan.
            searchValueElement.SetValue(string.Empty);
            searchValueElement.SetState(ElementState.STATE_FOCUS, 0);
        }
        /// <summary>点击预期数量图标时复制到入库数量</summary>
        [MouseDown("[field=refund_num]")]
        private void OnCopyInNum(Element e, MouseArguments evt)
        {
            // Only a press on the field's icon copies; a press elsewhere in the cell does nothing.
            if (!evt.IsOnIcon)
            {
                return;
            }

            // The refund_num field's parent is taken as its row, the place where stockin_num is
            // looked up.
            Element tr = e.Parent;
            //查询该行商品是否为sn管理，不允许弱扫码复制
            if (!this.checkIsScanSn(tr))
            {
                // After the value is set, OnInNumChange runs the same handling as a manual edit of
                // the stock-in count.
                Element fieldInNum = tr.Field("stockin_num");
                fieldInNum.SetValue(e.Value);
                this.OnInNumChange(fieldInNum);
            }
            else
            {
                // Rows under SN management must be scanned unit by unit, so copying the expected
                // count is refused with a message.
                this.ShowErrMsg("SN码不可直接复制预期数量", false, this.errAttention);
            }
        }

        /// <summary>标记标签</summary>
        private int GetRemarkFlag()
        {
            // Returns the v attribute of whichever remark_flag radio button is checked.
            return Q("#api_remark_flag input[name=remark_flag]:checked").AttrInt("v");
        }

        /// <summary>标记标签</summary>
        private void SetRemarkFlag(int flag)
        {
            // Checks the remark_flag radio button whose v attribute equals the given flag.
            Q(String.Format("#api_remark_flag input[name=remark_flag][v={0}]", flag)).SetValue(true);
        }
    }
}
