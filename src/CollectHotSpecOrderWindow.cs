/*
 * Lets the user gather stockout orders through a backend call, turn them into one pick wave, and
 * optionally print that wave's sendbills and picklist. OnCollect checks the spec-type count,
 * stores the returned stockout ids in a field, and on confirmation hands off to OnCollectCreate,
 * which its own button can also trigger later. OnCollectCreate creates the pick order, and when
 * printing is on, PrintOrders groups the pick order's detail rows by logistics id and prints on a
 * timer. The print flag starts from a stored setting and is updated by a checkbox click. The
 * settings button opens a modal and then clears the cached print context.
 */
using System;
namespace LorreZo.Control
{
    using System.Collections;
    using System.Linq;
    using System.Collections.Generic;
    using CommonUtil;
    using Htmlayout;
    using LorreZo.Service;
    using LorreZo.Model;

    [Window(View = "stock/stock_sales/stock_sales_collect_hot_spec_order.html", Title = "热品集单", Width = 380, Height = 200)]
    class CollectHotSpecOrderWindow : BaseWindow<int>
    {
        /// <summary>
        /// Shared between OnCollect and OnCollectCreate. It is null before the first collect and
        /// keeps the last result, so the create button can reuse it after the confirm dialog is
        /// declined.
        /// </summary>
        private IList stockoutIdList;//集单成功的单号
        private SalesPrintTemplateCache templates = new SalesPrintTemplateCache();
        private BatchPrintUtils.BatchPrintContext printContext;
        /// <summary>
        /// Decides whether OnCollectCreate prints after creating the wave. It is read from config
        /// on load and updated by OnClickTarget.
        /// </summary>
        private bool print = false;

        public CollectHotSpecOrderWindow()
        {

        }

        override protected void OnLoad()
        {
            Q("#zone_id").DbBindSelect("setting.WarehousePosition.getZoneListAllTypes",args);
            // The same context object is passed to every sendbill print and is cleared by
            // OnClickSetting.
            printContext = BatchPrintUtils.BatchPrintContext.getRef("stockout_print_hot_spec");
            print = LDB.Cfg.Get("stock_sales_collect_print", false);
        }
        //集单
        [Click("#btn_collect_order")]
        void OnCollect()
        {
            int specTypeCount = Q("#spec_type_count").Value.ToInteger();
            // Only counts from 1 to 20 pass, so 0 and 21 are both rejected before any backend
            // call.
            if(specTypeCount>20 || specTypeCount <= 0)
            {
                Alert("货品种类数超限", false, "仓储管理系统");
                return;
            }
            // The call may return null, which is treated the same as an empty result below.
            stockoutIdList = (IList)DB.Call("wms.stockout.Sales.collectHotSpecOrder", args,specTypeCount);
            int ctn = 0;
            if(stockoutIdList != null)
            {
                ctn = stockoutIdList.Count;
            }
            if(ctn == 0)
            {
                Alert("聚集单数0", false, "仓储管理系统");
                return;
            }
            // Declining leaves stockoutIdList set, so the collected orders can still be turned
            // into a wave with the create button.
            if(Confirm("聚集单数：" + ctn + "，是否创建波次?", "仓储管理系统"))
            {
                OnCollectCreate();
            }
        }

        //根据集到的单号创建波次,并且打印
        [Click("#btn_collect_create")]
        void OnCollectCreate()
        {
            // Guards against pressing create before a collect has produced any ids.
            if (stockoutIdList == null || stockoutIdList.Count == 0)
            {
                Alert("无聚集单据", false, "仓储管理系统");
                return;
            }
            int zoneId = Q("#zone_id").Value.ToInteger();
            int picker_id = Q("#picker_id").Value.ToInteger();
            try
            {
                // Only the rec_id of the first returned record is used, as the pick order to
                // print.
                IList recList = (IList)DB.Call("wms.stockout.Sales.batchCreatePickOrder", stockoutIdList, args, 1, picker_id, zoneId,true);
                if (print)
                {
                    int pickOrderId = (int)((IDictionary<string, object>)recList[0])["rec_id"];
                    PrintOrders(pickOrderId, false);
                }
                Alert("波次创建成功", false, "仓储管理系统");
            }
            catch(DbException de)
            {
                // A DbException with sub-code "stock_num" gets a fixed zone-stock message. Any
                // other DbException shows its own message. Other exception types are not caught
                // here.
                if(de.SubCode == "stock_num")
                {
                    Alert("货区库存不足，波次创建失败", false, "仓储管理系统");
                }else
                {
                    Alert(de.Message, false, "仓储管理系统");
                }
            }
        }

        [Click("[lp_key]")]
        void OnClickTarget(Element e)
        {
            string key = e.Attr("lp_key");
            // Only this key changes the print flag. Other elements with lp_key are ignored.
            if (key == "stock_sales_collect_print")
            {
                print = Q("#stock_sales_collect_print").BoolValue;
            }
        }

        //打印指定波次的所有快递包裹单
        //@param ignoreSendbill 是否忽略快递包裹单
        private void PrintOrders(int pickId, bool ignoreSendbill)
        {
            RowSet rec = DB.Rows("wms.stockout.Sales.getPickOrderDetail", pickId);
            if (rec.Count == 0)
            {
                Alert("分拣单无明细", false, "仓储管理系统");
                return;
            }

            // The warehouse is read from the first detail row only and later passed to the
            // picklist data query.
            int warehouseId = rec[0].GetValue("warehouse_id", 0).ToInteger();

            // Rows (stockout 1, logistics 7), (2, 7), (3, 9) give the map {7: [1, 2], 9: [3]} and
            // the list [1, 2, 3]. Repeated stockout ids are kept as they are.
            Dictionary<int, List<int>> logistics2Stockout2Map = new Dictionary<int, List<int>>();
            List<int> selectedStockoutIdList = new List<int>();
            rec.ForEach(delegate (Row trade)
            {
                int stockoutId = (int)trade.GetValue("stockout_id", 0);
                int logisticsId = (int)trade.GetValue("logistics_id", 0);
                List<int> stockoutIdList;
                if (!logistics2Stockout2Map.ContainsKey(logisticsId))
                {
                    stockoutIdList = new List<int>();
                    logistics2Stockout2Map.Add(logisticsId, stockoutIdList);
                }
                else
                {
                    stockoutIdList = logistics2Stockout2Map[logisticsId];
                }
                stockoutIdList.Add(stockoutId);
                selectedStockoutIdList.Add(stockoutId);
            }
            );

            // Printing runs in a timer callback with a delay of 1, after the wave-created alert
            // has been raised.
            Window.SetTimeout(() =>
            {
                string msg = BatchPrintUtils.PrintAllLogisticSendbills(this, printContext, false, 0, logistics2Stockout2Map, selectedStockoutIdList, null, ignoreSendbill);
                if (msg != null)
                {
                    Alert(msg, false, "仓储管理系统");
                }

                //打印分拣单
                int pickNoteId = LDB.Cfg.Get("stockout_print_hot_spec_template_picklist", 0);
                // The picklist is printed only when a picklist template id is configured.
                // PrintPicklist rechecks that setting, the user's right and the printer.
                if (pickNoteId > 0)
                {
                    List<int> pickOrderIdList = new List<int>();
                    pickOrderIdList.Add(pickId);
                    try
                    {
                        PrintPicklist(warehouseId, pickOrderIdList);
                    }
                    catch (PrintException e)
                    {
                        Alert(e.Message, false, "仓储管理系统");
                    }
                    catch (Exception e)
                    {
                        Alert(e.ToString(), false, "仓储管理系统");
                    }
                }

            }, 1, true);
        }

        //分拣单打印
        public void PrintPicklist(int warehouseId, List<int> pickOrderIdList)
        {
            // Checks run in order: right, then template, then printer. The first one that fails
            // shows an alert and stops.
            if (!ModelUtils.HasRight("stock_salesout_print_picklist", true))
            {
                Alert("无分拣单打印权限", false, "仓储管理系统");
                return;
            }
            int template_id = LDB.Cfg.Get("stockout_print_hot_spec_template_picklist", 0);
            if (template_id <= 0)
            {
                Alert("请设置分拣单模板", false, "仓储管理系统");
                return;
            }
            string process = LDB.Cfg.Get("stockout_print_hot_spec_printer_picklist", string.Empty);
            if (process == string.Empty)
            {
                Alert("请设置分拣单打印机", false, "仓储管理系统");
                return;
            }
            // The template comes from the window's cache, keyed by local type, template id and
            // printer.
            PrintTemplate template = (PrintTemplate)templates.Get(PrintTemplateType.LOCAL, template_id.ToString(), process);

            List<PrintData> pickOrderDataList = GetPicklistData(warehouseId, pickOrderIdList, template);
            // All pick orders print as pages within a single job whose name carries the current
            // session time.
            template.StartJob("分拣波次-" + Session.Now.ToString("yyyy-MM-dd HH:mm:ss"), delegate ()
            {
                foreach (PrintData data in pickOrderDataList)
                {
                    template.PrintPages(data.Order, data.Tables);
                }
            });
        }

        private List<PrintData> GetPicklistData(int warehouseId, List<int> pickOrderIdList, PrintTemplate template)
        {
            // The mask is derived from the template and sent with the query, so the request is
            // tailored to that template.
            int fieldsMask = SalesPrintTemplateCache.GetFieldsMask(template);
            IList<object> records = (IList<object>)DB.Call("wms.stockout.Sales.getPickOrderPrintData", warehouseId, pickOrderIdList, fieldsMask);
            // Each record becomes one PrintData whose table is taken from its "details" entry.
            return (from p in records select PrintTemplate.DictionaryToPrintData((IDictionary<string, object>)p, "details", "details")).ToList();
        }

        [Click("#btn_setting")]
        void OnClickSetting()
        {
            StockoutSalesPostPrintSettingParams setting = new StockoutSalesPostPrintSettingParams();
            // Both settings use the same "stockout_print_hot_spec" prefix as the print context and
            // config keys read elsewhere in this window.
            setting.picklist = "stockout_print_hot_spec";
            setting.sendbill = "stockout_print_hot_spec";
            DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, setting);
            // The shared print context is cleared after the dialog because later PrintOrders calls
            // reuse the same object.
            printContext.Clear();
        }
    }
}
