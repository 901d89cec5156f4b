/*
 * Builds a new pick wave from scanned stock-out orders. A scanned logistics or order number loads
 * the matching orders for the current warehouse, and each one is appended as a row unless it is
 * already listed. When forced reuse is configured, a check runs first, and any rows it returns
 * open an error list whose selection rescans an order. Confirm sends every listed id with the
 * warehouse, zone, picker and label flag to create a pick order, then prints and clears the list.
 * Printing is deferred through a timer: documents are printed grouped by logistics id, then the
 * picklist is printed when a template is set. Select handlers keep warehouseId, zoneId and
 * pickerId current.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "stock/stock_sales/stock_sales_repicking.html", Title = "重组波次", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    public class StockSalesRePickingWindow : BaseWindow<Object>
    {   
        [Bind("#stockout_order_list")]
        private Element stockoutOrderList;
        [Bind("#edt_scan_no")]
        private Element edtScanNo;
        #region 绑定后的变量
        /// <summary>
        /// Template cache that PrintPicklist reads by template id and printer name.
        /// </summary>
        private SalesPrintTemplateCache templates = new SalesPrintTemplateCache();   // 打印模板
        /// <summary>
        /// Set only by OnPickerChange, so it stays 0 until a picker is chosen.
        /// </summary>
        private int pickerId;   //拣货员ID
        private int warehouseId; //仓库ID
        private int zoneId; //分区Id
        private WaveOut audio;
        /// <summary>
        /// Print context looked up under "stock_sales_repick_print"; it is cleared after the
        /// settings dialog closes.
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext;
        private ErrorListWindow errorWin;
        /// <summary>
        /// When true, every scan first goes through checkPrintStockoutList.
        /// </summary>
        private bool reuseLogisticsNo;      //强制重用单号提示
        #endregion

        protected override void OnLoad()
        {   // 初始化出库单列表
            stockoutOrderList.Xcall("attach", "wms.stockout.Sales.getTradeForRePick");
            //重新算一些变量  
            //SelectChanged 方法的触发是SendEvent和MoveEvent 方法都是同步的，因此下面的调用是同步的  
            //故先放个默认的仓库
            OnWarehouseChange(Q("[qp=warehouse_id]"));

            // 打印上下文
            printContext = BatchPrintUtils.BatchPrintContext.getRef("stock_sales_repick_print");
            // 焦点
            edtScanNo.SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
            // 声音
            audio = ControlUtils.LoadStdWave(this, "sfn", false);
            //强制重用单号提示
            reuseLogisticsNo = DB.Cfg.Get("stockout_reuse_logistics_no",false);
        }

        protected override void OnUnload()
        {
            // Closes the error list window opened from this window, if there is one.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }

            if(audio!=null)
                audio.Close();
        }

        [Click("#btn_print_setting")]
        private void OnClickSetting()
        {
            var param = new StockoutSalesPostPrintSettingParams();
            param.picklist = "stock_sales_repick_print";
            param.sendbill = "stock_sales_repick_print";
            DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(initParams: param);
            printContext.Clear();
        }

        [SelectChanged("[qp=warehouse_id]")]
        private void OnWarehouseChange(Element e)
        {
            // Listed rows were loaded for the old warehouseId, so changing the warehouse empties
            // the list.
            stockoutOrderList.ListViewClear();

            warehouseId = e.IntegerValue;
            var status = 2;
            ElementExtension.DbBindSelect(Q("[qp=zone_id]"),"setting.WarehousePosition.getZoneList", warehouseId, status);
            // Reads whatever the refilled zone selector now holds; OnZoneChange then reads the
            // same value again.
            zoneId = Q("[qp=zone_id]").IntegerValue;
            OnZoneChange(Q("[qp=zone_id]"));
        }

        [SelectChanged("[qp=zone_id]")]
        private void OnZoneChange(Element e)
        {
            zoneId = Q("[qp=zone_id]").IntegerValue;
        }

        [SelectChanged("[qp=picker_id]")]
        private void OnPickerChange(Element e)
        {
            pickerId = e.IntegerValue;
        }

        private bool ShowErrorList(Htmlayout.Window owner,IList errorList)
        {
            // An empty list hides any open error window and returns false, so the scan continues.
            if (errorList.Count == 0)
            {
                HideErrorList();
                return false;
            }
            TupleList btns = new TupleList() { { String.Empty, "选择出库单" } };

            // Kept in errorWin so later calls can hide it and OnUnload can close it; the button
            // handler uses the selected row, while a double click uses the clicked row.
            errorWin = ErrorListWindow.Show(owner, new ErrorListParams()
            {
                Title = "出库单信息列表",
                Head = new TupleList() { { "order_no", "出库单单号" }, { "error", "备注信息" }, { "name", "状态" } },
                Rows = errorList,
                Key = "order_no",
                Buttons = btns,
                Click = new Action<Window, string>((self, btn) =>
                {
                    ErrorListHandle(self, btn);
                }),
                DblClick = OnDblClickErrorList
            });

            return true;
        }

        private void OnDblClickErrorList(Htmlayout.Window self, Element tr)
        {
            // Both handlers put the order number back in the scan box and rescan it, so with reuse
            // on, the check runs again.
            string orderNo = tr.Field("order_no").Text;

            if (string.IsNullOrEmpty(orderNo))
                return;

            edtScanNo.SetValue(orderNo,true);  
            OnInputScanNO();
        }

        private void ErrorListHandle(Htmlayout.Window self, string btnId)
        {
            Element e = self.Q("#error_list").SelectedRow();
            if (e == null)
                return;

            string orderNo = e.Field("order_no").Text;

            edtScanNo.SetValue(orderNo,true);
            OnInputScanNO();
        }

        private void HideErrorList()
        {
            if (errorWin != null)
            {
                errorWin.Hide();
            }
        }

        [Click("#btn_input_scan_no")]
        private void OnInputScanNO()
        {
            
            string scan_no = edtScanNo.StringValue.Trim();

            if (scan_no == String.Empty)
            {
                Alert("物流单号或出库单号不能为空！");
                Q("#edt_scan_no").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                return;
            }

            // The box is cleared and refocused before the lookup, so it is ready for the next scan
            // even if the lookup adds nothing.
            edtScanNo.SetValue(String.Empty, true);
            edtScanNo.SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);

            if (reuseLogisticsNo)
            {
                // A non-empty result shows the list and stops this scan; an empty result lets the
                // lookup run.
                IList errorList = (IList)DB.Call("wms.stockout.Sales.checkPrintStockoutList", scan_no);
                bool inErrorWin = ShowErrorList(this, errorList);
                if (inErrorWin)
                    return;
            }


            // One scan can return several orders, and each is checked and added on its own.
            RowSet tradeList = DB.Rows("wms.stockout.Sales.getTradeForRePick", warehouseId, scan_no);
            foreach (Row trade in tradeList)
            {
                int stockoutId = (int)trade["stockout_id"];
                int logisticsId = (int)trade["logistics_id"];
                // Counts existing rows with the same stockout_id; any match alerts once for that
                // order and skips it, so scanning a number twice alerts for each of its orders.
                int countFlag = 0;

                stockoutOrderList.ForEach(element =>
                {
                    if (stockoutId == element.GetData("stockout_id", 0))
                    {
                        countFlag++;
                    }
                }, "tr:not(.header)");

                if (countFlag > 0)
                {
                    Alert("出库单" + (string)trade["stockout_no"] + "已在列表中！");
                    continue;
                }

                // A new row is cloned from the .template row and appended before binding.
                Element e = Q(".template >tr").Clone();
                e.AppendTo(stockoutOrderList, true);
                // data-stockout_id is what the duplicate check and OnClickConfirm read back
                // through GetData("stockout_id").
                e.Bind(trade).SetAttr("data-stockout_id", stockoutId, true);
                e.Field("receiver_name").SetAttr("fuzzy", String.Empty, true);//收件人模糊化
                e.Field("receiver_address").SetAttr("fuzzy", String.Empty, true);//收件人模糊化
                e.Field("buyer_nick").SetAttr("fuzzy", String.Empty, true);//收件人模糊化
                e.SetData("data-logistics_id", logisticsId, true);
                e.SetAttr("rec_id",stockoutId, true);
            }
        }

        [Click("#btn_delete")]
        private void OnClickDel()
        {   // 删除按钮动作
            Element trSelected = stockoutOrderList.Q("tr:not(.header):checked");
            if (trSelected == null)
            {
                Alert("请选择要删除的出库单");
                return;
            }
            if (!Confirm("确定删除选定出库单？"))
                return;
            // Destroys every checked row, not only the first one found by the check above.
            stockoutOrderList.A(":root > tr:not(.header):checked").ForEach(o => o.Destroy());
        }

        [Click("#btn_confirm")]
        private void OnClickConfirm()
        {   // 确认出库
            List<int> stockoutIdList = new List<int>();
            // Ids are collected in list order, including any row whose stockout_id reads as 0.
            stockoutOrderList.ForEach(element =>
            {
                int stockoutId = element.GetData("stockout_id", 0);
                stockoutIdList.Add(stockoutId);
            }, "tr:not(.header)");
            if (stockoutIdList.Count == 0)
            {
                Alert("请扫描出库单");
                return;
            }
            // The value of the checked radio widget is passed as the print-logistics-label flag.
            int printLogisticsLabel = Q("widget[type=radio]:checked").AttrInt("value");
            try
            {
                var call_result = (IDictionary)DB.Call("wms.stockout.Sales.createdPickOrderForRePick", warehouseId, stockoutIdList, pickerId, zoneId, printLogisticsLabel); //创建分拣单

                // Any error shows the failure list and returns early: the rows stay, nothing is
                // printed and no success sound plays.
                IList error_list = (IList)call_result["error_list"];

                if (error_list.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "失败列表",
                        Head = new TupleList() { { "no", "出库单" }, { "error", "错误原因" } },
                        Rows = error_list
                    });
                    return;
                }
               
                // The new pick order id drives both detail loading and picklist printing.
                int pickId = (int)call_result["pick_id"];  //分拣单ID
                PrintOrders(pickId);
                // Plays right away because PrintOrders only schedules the printing; it also plays
                // after the "no detail" alert.
                ShowSuccess();
                stockoutOrderList.ListViewClear();
                
            }
            catch (Exception e)
            {
                // The full exception text is shown with the failure sound, and the list is kept.
                ShowError(e.ToString());
            }
        }

        [Click("#btn_cleanup")]
        private void OnClickCleanUp()  
        {
            if (!Confirm("确定清空？"))
                return;
            stockoutOrderList.ListViewClear();
        }

        private void ShowError(string errorMessage)
        {
            if (this.audio != null)
                this.audio.Play("f");
            Alert(errorMessage);
        }

        private void ShowSuccess()
        {
            if (this.audio != null)
                this.audio.Play("s");
        }

        private void PrintOrders(int pickId)
        {
            var trades = DB.Rows("wms.stockout.Sales.getPickOrderDetail", pickId); // 订单信息
            if (trades.Count == 0)
            {
                Alert("分拣单无明细");
                return;
            }
            // A local warehouseId taken from the first detail row; it shadows the field inside
            // this method.
            int warehouseId = trades[0].GetValue("warehouse_id", 0).ToInteger(); //订作仓库
            // Groups stock-out ids by logistics id, so rows (s1,L1),(s2,L2),(s3,L1) give
            // {L1:[s1,s3], L2:[s2]}, which leads to one print call per logistics id.
            Dictionary<int, List<int>> logistics2Stockout2Map = new Dictionary<int, List<int>>();
            trades.ForEach(trade =>
            {
                int stockoutId = (int)trade.GetValue("stockout_id", 0);
                int logisticsId = (int)trade.GetValue("logistics_id", 0);

                List<int> tmp;
                if (!logistics2Stockout2Map.ContainsKey(logisticsId))
                {
                    tmp = new List<int>();
                    logistics2Stockout2Map.Add(logisticsId, tmp);
                }
                else
                    tmp = logistics2Stockout2Map[logisticsId];
                tmp.Add(stockoutId);

            });
            //界面提示“出库成功”，异步打印出库单和物流单
            Window.SetTimeout(delegate
            {
                // When the only-picklist box is checked, order and logistics printing is skipped;
                // otherwise a failed group is reported and the loop moves on to the next one.
                if (!Q("#only_print_pick_list").BoolValue)
                {
                    foreach (var kv in logistics2Stockout2Map)
                    {
                        int logisticsId = kv.Key;
                        List<int> stockoutIdList = kv.Value;
                        var exception = BatchPrintUtils.PrintAllOrders(this, printContext, true, 1,
                            new BatchPrintUtils.SomeStockoutAdapter(stockoutIdList, logisticsId), null, false);
                        if (exception != null)
                        {
                            ShowError(exception);
                        }
                    }
                }
                

                
                // The picklist is printed only when a template id above 0 is set; PrintPicklist
                // checks it again along with the right and the printer.
                int printTemplateIdPicking = LDB.Cfg.Get("stock_sales_repick_print_template_picklist", 0); //分拣单模板ID
                if (printTemplateIdPicking > 0)
                {
                    List<int> pickOrderIdList = new List<int>();
                    pickOrderIdList.Add(pickId);
                    try
                    {
                        //打印分拣单
                        PrintPicklist(warehouseId, pickOrderIdList);
                        // Plays even when PrintPicklist returned early on a missing right or
                        // printer, because those paths only alert and throw nothing.
                        ShowSuccess();
                    }
                    catch (PrintException pe)
                    {
                        ShowError(pe.Message);
                    }
                    catch (Exception pe)
                    {
                        ShowError(pe.ToString());
                    }
                }

            }, 1, false);

        }

        //打印分拣单
        public void PrintPicklist(int warehouseId, List<int> pickOrderIdList)
        {
            if (!ModelUtils.HasRight("stock_salesout_print_picklist", true))
            {
                Alert("无分拣单打印权限");
                return;
            }

            int templateId = LDB.Cfg.Get("stock_sales_repick_print_template_picklist", 0);
            if (templateId <= 0)
            {
                Alert("请设置分拣单模板");
                return;
            }

            string printerName = LDB.Cfg.Get("stock_sales_repick_print_printer_picklist", string.Empty);
            if (printerName == string.Empty)
            {
                Alert("请设置分拣单打印机");
                return;

            }

            // Looked up in the cache by local template id and printer name.
            var template = (PrintTemplate)(templates.Get(PrintTemplateType.LOCAL, templateId.ToString(), printerName));
            var pickOrderDataList = GetPicklistData(warehouseId, pickOrderIdList, template);
            // All pick orders are printed in one job named with the current session time.
            template.StartJob("分拣波次-" + Session.Now.ToString("yyyy-MM-dd HH:mm:ss"),
                delegate
                {
                    foreach (var pickOrderData in pickOrderDataList)
                        template.PrintPages(pickOrderData.Order, pickOrderData.Tables);
                });
        }

        private List<PrintData> GetPicklistData(int warehouseId, List<int> pickOrderIdList, PrintTemplate template)
        {
            // The mask computed from the template is sent with the query for the print data.
            int fieldsMask = SalesPrintTemplateCache.GetFieldsMask(template);
            var datasDictList = (IList<object>)DB.Call("wms.stockout.Sales.getPickOrderPrintData", warehouseId,
                pickOrderIdList, fieldsMask); // 分拣单数据

            // Each returned dictionary is converted into one PrintData, keeping the order of the
            // results.
            return datasDictList.Select(p => PrintTemplate.DictionaryToPrintData((IDictionary<string, object>)p)).ToList();

        }
    }
}
