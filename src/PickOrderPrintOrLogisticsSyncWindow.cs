/*
 * Window for reprinting the sales orders of one picklist, syncing their logistics and printing the
 * picklist itself, all driven by the picklist number passed in as args. FillData binds the order
 * rows for that number and greys out rows that cannot be handled. The reprint button leads to
 * PrintOrders, which groups the checked printable rows by logistics id and hands each group to the
 * batch printer. PrintPicklist prints through a locally configured template and printer, then
 * records the print on the server, and OnUnload releases the audio and any open error list.
 */
using fastJSON;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Management;
using System.Timers;
using System.Windows.Forms;
using Htmlayout;

using LorreZo.Service;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "stock/stock_sales/identical_goods_reprint.html", Title = "重打/物流同步", Style = Style.WS_MAXIMIZE | Style.WS_THICKFRAME, Width = 800, Height = 600)]
    class PickOrderPrintOrLogisticsSyncWindow : BaseWindow<string>
    {
        SalesPrintTemplateCache templates = new SalesPrintTemplateCache();

        BatchPrintUtils.BatchPrintContext printContext;
        CommonUtil.WaveOut audio;

        [Htmlayout.Bind("#trade_list")]
        Htmlayout.Element tradeList;
        /// <summary>
        /// Held so OnUnload can close an error list that is still open when this window goes away.
        /// </summary>
        ErrorListWindow errorWin;
        /// <summary>
        /// Loaded in OnLoad from server config; PrintOrders skips canceled rows when it is above 0,
        /// and also blocked rows when it is exactly 2.
        /// </summary>
        int notPrintExcepOrderMask;

        public PickOrderPrintOrLogisticsSyncWindow()
        {
            
        }

        protected override void OnLoad()
        {
            notPrintExcepOrderMask = DB.Cfg.Get("stockout_sort_not_print_excep", 0);
            printContext = BatchPrintUtils.BatchPrintContext.getRef("identical_goods_print");

            audio = ControlUtils.LoadStdWave(this, "sf");
            FillData();
            this.Maximize();
        }

        private void FillData()
        {
            tradeList.DbBind("wms.stockout.Sales.fetchByPicklistNo", args);
            tradeList.ForEach(trade =>
            {
                int status = trade.GetData("status", 0).ToInteger();
                var blockReson = trade.GetData("block_reason", 0).ToInteger();
                // Grey marks rows not yet accepted by the warehouse, rows whose tracking is
                // already uploaded, and rows with any block reason; rows are only coloured, not
                // removed or unchecked.
                if (status < (int)StockoutStatus.WMS_ACCEPTED || status == (int)StockoutStatus.TRACKING_UPLOADED || blockReson != (int)BlockReason.NONE)
                {
                    trade.SetStyleAttr("background", "gray");
                }
            }, "tr:not(.header)");
        }

        /// <summary>
        /// Ends an open error list with result 2 so it does not stay open after this window.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null) audio.Dispose();
            if(errorWin!=null) errorWin.EndDialog(2);
        }


        void PrintOrders(bool rePaint)
        {
            // Checked row ids are captured before FillData rebinds the table, then used to check
            // the matching rows again so the filter below works on the same selection.
            var recIdList = new ArrayList();
            (A("#trade_list > tr:checked")).ForEach(element =>
            {
                recIdList.Add(element.RecId());
            });
            if (recIdList.Count == 0)
            {
                Alert("请选中需重打单据");
                return;
            }

            FillData();

            try
            {
                var logistics2Stockout2Map = new Dictionary<int, List<int>>();
                tradeList.ForEach(element =>
                {
                    if (recIdList.Contains(element.RecId()))
                    {
                        element.SetState(ElementState.STATE_CHECKED);
                    }
                }, "tr:not(.header)");
                tradeList.ForEach(trade =>
                {
                    int orderid = trade.RecId();
                    int logisticsId = trade.GetData("logistics_id", 0);
                    // Example: with mask 1 a canceled row is skipped but a blocked one still
                    // prints; with mask 2 both are skipped; rows with uploaded tracking are
                    // skipped whatever the mask.
                    if (trade.GetData("canceled", 0).ToBool() && notPrintExcepOrderMask > 0)
                    {
                        return;
                    }
                    if (trade.GetData("block_reason", 0).ToInteger() != 0 && notPrintExcepOrderMask == 2)
                    {
                        return;
                    }
                    if (trade.GetData("status", 0).ToInteger() == (int)StockoutStatus.TRACKING_UPLOADED)
                    {
                        return;
                    }
                    // Groups order ids by logistics id, e.g. rows 11 and 13 on logistics 3 and row
                    // 12 on logistics 5 give {3: [11, 13], 5: [12]}, so each group is printed by
                    // its own call.
                    List<int> stockoutIdlist;
                    if (!logistics2Stockout2Map.ContainsKey(logisticsId))
                    {
                        stockoutIdlist = new List<int>();
                        logistics2Stockout2Map.Add(logisticsId,stockoutIdlist);
                    }
                    else
                    {
                        stockoutIdlist = logistics2Stockout2Map[logisticsId];
                    }
                    stockoutIdlist.Add(orderid);
                }, "tr:not(.header):checked");
                if (logistics2Stockout2Map.Count == 0)
                {
                    Alert("所选单据已取消/已拦截/已发货,不可打印");
                    return;
                }
                // Printing runs in a callback passed to Window.SetTimeout; each logistics group
                // gets its own PrintAllOrders call, and a non-null result is shown as an error
                // without stopping the remaining groups.
                Window.SetTimeout(() =>
                {
                    foreach (var entry in logistics2Stockout2Map)
                    {
                        int key = entry.Key;
                        List<int> orderIdList = entry.Value;
                        var result = BatchPrintUtils.PrintAllOrders(this, printContext, rePaint, 1, new BatchPrintUtils.SomeStockoutAdapter(orderIdList, key, tradeList), null, false, true, string.Empty, 0, 0, 0);
                        if (result != null)
                        {
                            ShowError(result);
                        }
                    }
                }, 1, false);
                ShowSuccess();
            }
            catch (Exception e)
            {
                ShowError(e.ToString());
            }
        }

        [Htmlayout.Click("#btn_logistics_sync_pick_order")]
        public void OnLogisticsSync()
        {
            // The selected row ids go to the server in one call; each returned row describes one
            // failed order, and an empty result is reported as success.
            var pickOrerIdList = tradeList.SelectedRowsId(false);
            if (pickOrerIdList.Count == 0)
            {
                Alert("请选择订单");
                return;
            }
            var errors = DB.Rows("wms.stockout.Sales.logisticsSync", pickOrerIdList);
            if (errors.Count > 0)
            {
                // The error list is keyed by order_id, shows order number and error columns, and
                // is kept in errorWin for OnUnload.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "预同步物流失败原因",
                    Key = "order_id",
                    Head = new TupleList()
                    {
                        {"order_no" , "出库单"},
                        {"error" , "错误原因"}
                    },
                    Rows = errors
                });
                return;
            }
            Alert("预同步物流成功");
        }

        [Htmlayout.Click("#btn_print_pick_order")]
        public void PrintPicklist()
        {
            // Guards run in order: print right, a positive template id and a non-empty printer
            // from local config; the first failing check alerts and returns.
            if (!ModelUtils.HasRight("stock_salesout_print_picklist", true))
            {
                Alert("无分拣单打印权限");
                return;
            }

            int templatePicklistId = LDB.Cfg.Get("identical_goods_print_template_picklist", 0);
            if (templatePicklistId <= 0)
            {
                Alert("请设置分拣单模板");
                return;
            }

            string printerPicklist = LDB.Cfg.Get("identical_goods_print_printer_picklist", string.Empty);
            if (printerPicklist == string.Empty)
            {
                Alert("请设置分拣单打印机");
                return;
            }
            // args is the picklist number; its row supplies the warehouse id and the pick order
            // rec_id, which is printed as a one-item list.
            var picklistInfo = DB.Row("wms.stockout.Sales.fetchPicklistInfoByNo", args);
            int warehouseId = picklistInfo.GetValue("warehouse_id", 0).ToInteger();  
            int pickOrderId = picklistInfo.GetValue("rec_id", 0).ToInteger();
            var pickOrderIdList = new List<int> { pickOrderId };
            var template = (PrintTemplate)templates.Get(PrintTemplateType.LOCAL, templatePicklistId.ToString(), printerPicklist);
            var pickOrderDataList = GetPicklistData(warehouseId, pickOrderIdList, template);

            // The job title carries the current session time; every PrintData adds its pages
            // within this one job.
            template.StartJob("分拣波次-"+Session.Now.ToString("yyyy-MM-dd HH:mm:ss"), () =>
            {
                foreach (PrintData print_data in pickOrderDataList)
                {
                    template.PrintPages(print_data.Order, print_data.Tables);
                }
            });
            // If the server rejects the print status update, the error is shown and the order is
            // not marked printed.
            try
            {
                DB.Call("wms.stockout.Sales.setPickOrderPrintStatus", pickOrderIdList);
            }
            catch (DbException e)
            {
                ShowError(e.ToString());
                return;
            }
            SetOrdersPrinted(pickOrderIdList);
        }

        /// <summary>
        /// Tries once more on any exception; if the second attempt throws too, the exception
        /// reaches the caller.
        /// </summary>
        void SetOrdersPrinted(List<int> pickOrderIdList)
        {
            try
            {
                DB.Exec("wms.stockout.Sales.markPickOrderPrinted", pickOrderIdList);
            }
            catch
            {
                DB.Exec("wms.stockout.Sales.markPickOrderPrinted", pickOrderIdList);//retry
            }
        }

        List<PrintData> GetPicklistData(int warehouseId, List<int> pickOrderIdList, PrintTemplate template)
        {
            // The template's field mask is passed to the server query with the warehouse and ids;
            // each returned dictionary becomes a PrintData whose table rows come from its details
            // key.
            int fields = SalesPrintTemplateCache.GetFieldsMask(template);
            IList res = (IList)DB.Call("wms.stockout.Sales.getPickOrderPrintData", warehouseId, pickOrderIdList, fields);
            return res.Cast<dynamic>().Select(p =>
            {
                return (PrintData)PrintTemplate.DictionaryToPrintData(p, "details", "details");
            }).ToList();
        }

        /// <summary>
        /// Looks up ids for a single picklist number; returns an empty list when the server finds
        /// none, otherwise each result converted to int.
        /// </summary>
        public List<int> getPickIdlist(string pickNo)
        {
            List<string> pickNolist = new List<string>() { pickNo };
            List<int> resultList = new List<int>();
            IList res = (IList)DB.Call("wms.stockout.Sales.fetchPicklistIdByNo", pickNolist);
            if (res.Count == 0)
                return resultList;
            else
                foreach (var i in res)
                    resultList.Add(i.ToInteger());
            return resultList;
        }

        /// <summary>
        /// Both feedback helpers play no sound when no audio was loaded; ShowError also alerts with
        /// the message.
        /// </summary>
        void ShowSuccess()
        {
            if (audio != null)
                audio.Play("s");
        }

        void ShowError(string errorMessage)
        {
            if (audio != null)
                audio.Play("f");
            Alert(errorMessage);
        }

        [Htmlayout.Click("#btn_reprint")]
        void OnClickReprint()
        {
            // The reprint path calls PrintOrders with rePaint true only after the user confirms.
            if (!Confirm("要强制打印所选订单吗,请确保不要重复打印?"))
            {
                return;
            }
            PrintOrders(true);
        }
    }
}
