/*
 * Lets a user pick groups of pending sales stockouts in one warehouse, turn them into waves (pick
 * lists) through database calls, and optionally print pick lists, logistics labels and delivery
 * notes for each new wave. OnLoad seeds the filters and reads the print settings, OnClickSearch
 * fills the group list, and the two create handlers validate the wave sizes before calling
 * createMultiPickOrdersByGroup. OnBatchPick sends one request for all selected groups, while
 * OnBatchPickMultiPickGroup sends one request per group. When printing is asked for,
 * checkPrintTemplateAndPrinter runs before any wave exists. Each created wave then goes through
 * PrintOrders or PrintOrdersSynchronous, which both reach PrintPicklist and GetPicklistData. The
 * shared printContext caches templates and printers until the settings dialog clears it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control {

    /// <summary>
    /// 销售出库-波次精灵
    /// </summary>
    [Window(View = "stock/stock_sales/stock_sales_print_pick_list_smurfs.html", Title = "波次精灵", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX, Width = 1200, Height = 600)]
    class StockoutPickListSmurfsWindow : BaseWindow<int> {
        /// <summary>
        /// Group id passed to getPickGroupInfo in OnLoad to fetch the row bound to #mixed_info; it
        /// is a mutable static, so changing it affects every open window.
        /// </summary>
        public static int GROUP_ID_MIXED = -1;

        /// <summary>
        /// Each data row is one pick group: RecId is the group id sent as pick_group, and the rows
        /// carry the editable pick_list_size, min_order_count and pick_list_count fields.
        /// </summary>
        [Bind("#group_list")]
        Element groupList;
        //打印模板缓存
        SalesPrintTemplateCache templates = new SalesPrintTemplateCache();
        /// <summary>
        /// Obtained under the same "stockout_print_smurfs" key that OnClickSetting passes to the
        /// settings dialog, so the printers and templates chosen there are the ones used here.
        /// </summary>
        BatchPrintUtils.BatchPrintContext printContext;
        /// <summary>
        /// May be null; ShowSuccess and ShowError test for that before playing.
        /// </summary>
        WaveOut audio;
        /// <summary>
        /// The initializer is overwritten in OnLoad by pick_smurfs_print_async, which defaults to
        /// false. When true, OnBatchPick routes each wave through PrintOrdersSynchronous.
        /// </summary>
        bool asyncPrint = true;
        /// <summary>
        /// Milliseconds PrintOrdersSynchronous sleeps after each wave; 0 or less skips the pause.
        /// </summary>
        int intervalMills = 1000;//批量间隔时间
        /// <summary>
        /// Only routes pick lists through NorviToPickListPrint when
        /// PrintSetting.UseNorvitoPrintHelpPrint is also true.
        /// </summary>
        bool norvitoPrintPickList = false;//回测打印打印回测云打印机

        //初始
        protected override void OnLoad() {
            // The window argument is the warehouse id, so the filter starts on the warehouse the
            // caller opened it for.
            Q("#warehouse_id").SetValue(this.args, true);
            // Registers the grouping query with the list before any search; OnClickSearch later
            // binds the same query with the filter parameters.
            groupList.Xcall("attach", "wms.stockout.Sales.collectOrderByPickGroup");

            audio = ControlUtils.LoadStdWave(this, "sfn", false);

            // The print settings below are read once per window; changing them in configuration
            // takes effect only after the window is reopened.
            printContext = BatchPrintUtils.BatchPrintContext.getRef("stockout_print_smurfs");

            asyncPrint = DB.Cfg.Get("pick_smurfs_print_async", false);
            norvitoPrintPickList = DB.Cfg.Get("norvito_print_pick_list", false);
            intervalMills = DB.Cfg.Get("pick_smurfs_print_async_time", 1000);

            // Uses the same zone type list as OnWarehouseChange; keep the two in step, or the zone
            // choices will differ between opening the window and switching warehouses.
            Q("#zone_id").DbBindSelect("setting.WarehousePosition.getZoneListByTypes", new object[] { this.args, new List<int> { 2, 3, 6 } });
            // Loads the mixed-group summary once at load; a search does not refresh it.
            var mixed_info = DB.Row("wms.stockout.Sales.getPickGroupInfo", GROUP_ID_MIXED);
            Q("#mixed_info").Bind(mixed_info);
        }

        /// <summary>
        /// 查询订单
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch() {
            // Both checks rely on ToInteger of the filter value, so an empty or non-numeric value
            // counts as 0 and is rejected.
            var param = Q(".flat_bar").ToQueryParam();
            var warehouseId = param.GetValue("warehouse_id", 0);
            if (warehouseId.ToInteger() == 0) {
                Alert("请指定仓库");
                return;
            }
            var status = param.GetValue("status", 0);
            if (status.ToInteger() == 0) {
                Alert("请指定状态");
                return;
            }
            // After rebinding, every data row (the header is excluded by the selector) gets an
            // empty edit attribute on its three sizing fields so they can be typed into.
            groupList.DbBind("wms.stockout.Sales.collectOrderByPickGroup", param);
            groupList.ForEach(e => {
                e.Field("pick_list_size").SetAttr("edit", string.Empty);
                e.Field("min_order_count").SetAttr("edit", string.Empty);
                e.Field("pick_list_count").SetAttr("edit", string.Empty);
            }, "tr:not(.header)");
            // Recomputes #mixed_order_count for the new rows; it becomes 0 unless more than one
            // row is checked.
            OnClickMiedOrderCount();
        }

        [SelectChanged("#warehouse_id")]
        void OnWarehouseChange(Element e) {
            // Reloads the zone dropdown for the new warehouse, so any earlier zone choice has to
            // be made again.
            var warehouseId = Q("#warehouse_id").IntegerValue;
            Q("#zone_id").DbBindSelect("setting.WarehousePosition.getZoneListByTypes", new object[] { warehouseId, new List<int> { 2, 3, 6 } });
        }

        /// <summary>
        /// 批量生成波次
        /// </summary>
        [Click("#btn_batch_create_pick_list,#btn_batch_create_pick_list_print")]
        void OnBatchPick(Element e) {
            // -1 means no zone is chosen. The zone is only checked here; it is not added to the
            // request separately.
            var zoneId = Q("#zone_id").IntegerValue;
            if (zoneId == -1) {
                Alert("请指定货区！");
                return;
            }
            if (e.Test("#btn_batch_create_pick_list_print")) {
                // These checks run before anything is created. A missing delivery-note or
                // pick-list setting, or a missing pick-list permission, throws, which aborts the
                // whole click.
                checkPrintTemplateAndPrinter();
            }
            // Selected group ids. Their number decides where the sizing values come from: one
            // group uses its own row, several groups share the #mixed_* fields.
            var groups = groupList.SelectedLongRowsId();
            // Upper bound on a single wave's size, 800 unless configured.
            int pickListMaxSize = DB.Cfg.Get("picklist_size_create_behaviour_wait_pick", 800);
            var pickListSize = 0;
            var pickListCount = 0;
            var minOrderCount = 0;
            if (groups.Count == 1) {
                var groupRow = groupList.SelectedRow();
                // The null checks come before ToInteger, so a blank field gives a specific message
                // instead of being read as 0.
                if (groupRow.Field("pick_list_size").GetValue() == null) {
                    Alert("请指定波次大小");
                    return;
                }
                if (groupRow.Field("pick_list_count").GetValue() == null) {
                    Alert("波次个数至少为1");
                    return;
                }
                if (groupRow.Field("min_order_count").GetValue() == null) {
                    Alert("波次最小订单数至少为0");
                    return;
                }
                pickListSize = groupRow.Field("pick_list_size").GetValue().ToInteger();
                pickListCount = groupRow.Field("pick_list_count").GetValue().ToInteger();
                minOrderCount = groupRow.Field("min_order_count").GetValue().ToInteger();
            } else if (groups.Count > 1) {
                // With several groups, one set of values applies to the combined request for all
                // of them.
                pickListSize = Q("#mixed_pick_list_size").GetValue().ToInteger();
                pickListCount = Q("#mixed_pick_list_count").GetValue().ToInteger();
                minOrderCount = Q("#mixed_min_order_count").GetValue().ToInteger();
            } else {
                Alert("请选择分组！");
                return;
            }
            // Examples of the checks below: size 0 fails the first; with the default cap, size 900
            // fails; min 60 with size 50 fails; 51 waves fails the cap of 50.
            if (pickListSize <= 0 ) {
                Alert("波次大小至少为1");
                return;
            }
            if (pickListCount <= 0) {
                Alert("波次个数至少为1");
                return;
            }
            if (pickListSize > pickListMaxSize) {
                Alert("单个波次大小不能超过" + pickListMaxSize);
                return;
            }
            if (minOrderCount > pickListSize) {
                Alert("最小波次订单数不能超过波次大小");
                return;
            }
            if (pickListCount > 50) {
                Alert("波次个数不能超过50个");
                return;
            }
           
            int pickerId = Q("#picker_id").IntegerValue;
            // The request merges the filter bar and #pick_condition with the sizing values. The
            // group ids are comma-joined, so groups 3 and 7 become "3,7".
            var p = Q(".flat_bar").ToQueryParam();
            p.Append(Q("#pick_condition").ToQueryParam());
            p.Add("pick_list_size", pickListSize);
            p.Add("pick_list_count", pickListCount);
            p.Add("min_order_count", minOrderCount);
            p.Add("pick_group", string.Join(",", groups.ToArray()));

            // Requests fetch_pick_type 1 from the print button and 0 from the create-only button.
            if (e.Test("#btn_batch_create_pick_list_print")) {
                p.Add("fetch_pick_type", 1);
            } else {
                p.Add("fetch_pick_type", 0);
            }
            // If the result has no succeed_pick_order_list key, that is treated as no orders left
            // (the else branch at the end).
            var ret = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.createMultiPickOrdersByGroup", p);
            if (ret.ContainsKey("succeed_pick_order_list")) {
                IList succeedPickOrderList = (IList)ret["succeed_pick_order_list"];
                // An empty list means nothing was created. The server's error_msg is shown when it
                // is non-empty, otherwise a generic message.
                if (succeedPickOrderList.Count <= 0) {
                    string err = (string)ret["error_msg"];
                    if (err.Length > 0) {
                        ShowError(err);
                    } else {
                        ShowError("单据用完或不满足波次条件,请搜索刷新");
                    }
                    return;
                }
                // The checkboxes are re-read here. The create-only button, or printing with every
                // box unchecked, just shows the list of created waves.
                bool isPrintPickList = Q("#print_picklist").BoolValue;
                bool isPrintLogistics = Q("#print_logistics").BoolValue;
                bool isPrintSendbill = Q("#print_sendbill").BoolValue;
                if (e.Test("#btn_batch_create_pick_list")) {
                    ShowSuccess(succeedPickOrderList);
                    return;
                }
                if (!isPrintPickList && !isPrintLogistics && !isPrintSendbill) {
                    ShowSuccess(succeedPickOrderList);
                    return;
                }
                // Waves print one by one in the order returned. With asyncPrint set, each wave
                // goes through PrintOrdersSynchronous, otherwise through PrintOrders. An
                // AlertException thrown while printing one wave leaves the later waves unprinted,
                // although they were already created.
                foreach (IDictionary pickOrder in succeedPickOrderList) {
                    var pickId = pickOrder["rec_id"].ToInteger();
                    if (e.Test("#btn_batch_create_pick_list_print")) {
                        if (asyncPrint) {
                            PrintOrdersSynchronous(pickId);
                        } else {
                            PrintOrders(pickId);
                        }
                    }
                }
            } else {
                ShowError("单据用完,请搜索刷新");
            }
        }

        //打印分拣单/物流/发货
        void PrintOrders(int pickId) {
            // Each detail row is one stockout, with stockout_id, logistics_id and warehouse_id.
            // The warehouse is taken from the first row.
            RowSet pickDetails = DB.Rows("wms.stockout.Sales.getPickOrderDetail", pickId);
            if (pickDetails.Count == 0) {
                Alert("分拣单无明细");
                return;
            }
            var isPrintPickList = Q("#print_picklist").BoolValue;
            var isPrintLogistics = Q("#print_logistics").BoolValue;
            var isPrintSendbill = Q("#print_sendbill").BoolValue;
            var warehouseId = pickDetails[0].GetValue("warehouse_id", 0).ToInteger();
            // Groups stockouts by logistics id and keeps the order. For example, rows (11,5),
            // (12,5), (13,8) give map {5:[11,12], 8:[13]} and list [11,12,13].
            Dictionary<int, List<int>> logistics2Stockout2Map = new Dictionary<int, List<int>>();
            List<int> selectedStockoutIdList = new List<int>();
            pickDetails.ForEach(trade => {
                var id = (int)trade.GetValue("stockout_id", 0);
                var logisticsId = (int)trade.GetValue("logistics_id", 0) ;
                List<int> stockoutIdList;
                if (!logistics2Stockout2Map.ContainsKey(logisticsId)) {
                    stockoutIdList = new List<int>();
                    logistics2Stockout2Map.Add(logisticsId, stockoutIdList);
                } else {
                    stockoutIdList = logistics2Stockout2Map[logisticsId];
                }
                stockoutIdList.Add(id);
                selectedStockoutIdList.Add(id);
            });
            // The template check runs before the timer is set. A missing logistics template throws
            // out to the click handler before anything for this wave is printed.
            if (isPrintLogistics) {
                foreach (var item in logistics2Stockout2Map) {
                    var logiticstsId = item.Key;
                    string error;
                    var template = printContext.GetLogisticsTemplate(this, logiticstsId, true, out error);
                    if (template == null) {
                        throw new AlertException("单据中，存在物流公司未设置打印模板");
                    }
                }
            }
            // Defers the printing on a 1 ms window timer, so the click handler returns and
            // schedules every wave first. Exceptions from PrintPicklist are caught inside the
            // callback.
            Window.SetTimeout(delegate () {
                // Logistics printing takes precedence. When logistics and delivery notes are both
                // checked, only PrintAllLogisticSendbills runs, and !isPrintSendbill is passed as
                // its write-back flag.
                if (isPrintLogistics) {
                    var printErrors = BatchPrintUtils.PrintAllLogisticSendbills(
                        this,
                        printContext,
                        false,//是否无货自动创建预售物流
                        0, //门店自提门店ID
                        logistics2Stockout2Map,//物流公司=》平台订单ID列表
                        selectedStockoutIdList, //全部平台订单ID列表
                        null,//备货单ID=》备货单明细
                        !isPrintSendbill,//是否回写订单物流
                        null,//分拣员
                        true,//是否更新状态
                        string.Empty,//合并编号
                        0,//FBA仓打印的仓库
                        null,//FBA打印的模板
                        0, //FBA类型 1后置单0前置单
                        null//FBA取货截止日期
                        );
                    // A null result means no print errors.
                    if (printErrors != null) {
                        ShowError(printErrors);
                    }
                } else if (isPrintSendbill) {
                    var printErrors = BatchPrintUtils.PrintAllSendBillOnSequence(
                        this,
                        printContext,
                        logistics2Stockout2Map,//物流公司=》平台订单ID列表
                        selectedStockoutIdList, //全部平台订单ID列表
                        false,//是否更新状态
                        0,//合并编号
                        0,//店铺编号
                        null,//回写的物流信息
                        false//是否更新物流
                    );
                    if (printErrors != null) {
                        ShowError("打印失败:" + printErrors);
                    }
                }
                // In this deferred path the pick list prints after logistics or delivery notes. A
                // PrintException shows only its message; any other exception shows its full text.
                if (isPrintPickList) {
                    var pickOrderIds = new List<int>();
                    pickOrderIds.Add(pickId);
                    try {
                        PrintPicklist(warehouseId, pickOrderIds);
                        this.ShowSuccess();
                    } catch (PrintException e) {
                        ShowError(e.Message);
                    } catch (Exception e) {
                        this.ShowError(e.ToString());
                    }
                }
            }, 1, true);
        }

        //同步打印分拣单/物流/发货
        void PrintOrdersSynchronous(int pickId) {
            // Same grouping as PrintOrders, but it runs inline in the click handler instead of on
            // a timer.
            RowSet pickDetails = DB.Rows("wms.stockout.Sales.getPickOrderDetail", pickId);
            if (pickDetails.Count == 0) {
                Alert("分拣单无明细");
                return;
            }
            var isPrintPickList = Q("#print_picklist").BoolValue;
            var isPrintLogistics = Q("#print_logistics").BoolValue;
            var isPrintSendbill = Q("#print_sendbill").BoolValue;
            var warehouseId = pickDetails[0].GetValue("warehouse_id", 0).ToInteger();
            Dictionary<int, List<int>> logistics2Stockout2Map = new Dictionary<int, List<int>>();
            List<int> selectedStockoutIdList = new List<int>();
            pickDetails.ForEach(trade => {
                var id = (int)trade.GetValue("stockout_id", 0);
                var logisticsId = (int)trade.GetValue("logistics_id", 0);
                List<int> stockoutIdList;
                if (!logistics2Stockout2Map.ContainsKey(logisticsId)) {
                    stockoutIdList = new List<int>();
                    logistics2Stockout2Map.Add(logisticsId, stockoutIdList);
                } else {
                    stockoutIdList = logistics2Stockout2Map[logisticsId];
                }
                stockoutIdList.Add(id);
                selectedStockoutIdList.Add(id);
            });
            // Here the pick list prints first, before the logistics template check below. A
            // missing logistics template therefore throws after this wave's pick list has already
            // printed and been marked.
            if (isPrintPickList) {
                var pickOrderIds = new List<int>();
                pickOrderIds.Add(pickId);
                try {
                    PrintPicklist(warehouseId, pickOrderIds);
                    this.ShowSuccess();
                } catch (PrintException e) {
                    ShowError(e.Message);
                } catch (Exception e) {
                    this.ShowError(e.ToString());
                }
            }

            // Throws an AlertException out of the batch loop, so no logistics or delivery notes
            // print for this wave or any later ones.
            if (isPrintLogistics) {
                foreach (var item in logistics2Stockout2Map) {
                    var logiticstsId = item.Key;
                    string error;
                    var template = printContext.GetLogisticsTemplate(this, logiticstsId, true, out error);
                    if (template == null) {
                        throw new AlertException("单据中，存在物流公司未设置打印模板");
                    }
                }
            }

            //同步物流/发货
            if (isPrintLogistics) {
                var printErrors = BatchPrintUtils.PrintAllLogisticSendbills(
                    this,
                    printContext,
                    false,//是否无货自动创建预售物流
                    0, //门店自提门店ID
                    logistics2Stockout2Map,//物流公司=》平台订单ID列表
                    selectedStockoutIdList, //全部平台订单ID列表
                    null,//备货单ID=》备货单明细
                    !isPrintSendbill,//是否回写订单物流
                    null,//分拣员
                    true,//是否更新状态
                    string.Empty,//合并编号
                    0,//FBA仓打印的仓库
                    null,//FBA打印的模板
                    0, //FBA类型 1后置单0前置单
                    null//FBA取货截止日期
                    );
                if (printErrors != null) {
                    ShowError(printErrors);
                }
            } else if (isPrintSendbill) {
                var printErrors = BatchPrintUtils.PrintAllSendBillOnSequence(
                    this,
                    printContext,
                    logistics2Stockout2Map,//物流公司=》平台订单ID列表
                    selectedStockoutIdList, //全部平台订单ID列表
                    false,//是否更新状态
                    0,//合并编号
                    0,//店铺编号
                    null,//回写的物流信息
                    false//是否更新物流
                );
                if (printErrors != null) {
                    ShowError("打印失败:" + printErrors);
                }
            }

            // Blocks the calling thread after every wave, including the last; 5 waves at 1000 ms
            // add about 5 s.
            if (intervalMills > 0) {
                System.Threading.Thread.Sleep(intervalMills);
            }
        }

        //打印分拣单
        public void PrintPicklist(int warehouseId, List<int> pickOrderIdList) {
            // Reads from the local configuration (LDB), the same keys that
            // checkPrintTemplateAndPrinter validates before creating waves.
            var templateId = LDB.Cfg.Get("stockout_print_smurfs_template_picklist", 0);
            var printerName = LDB.Cfg.Get("stockout_print_smurfs_printer_picklist", string.Empty);
            var template = (PrintTemplate)templates.Get(PrintTemplateType.LOCAL, templateId.ToString(), printerName);
            // Data is built once for all ids in the list, before choosing how to print.
            List<PrintData> pickOrderDataList = GetPicklistData(warehouseId, pickOrderIdList, template);
            if (PrintSetting.UseNorvitoPrintHelpPrint.GetValue(false) && norvitoPrintPickList) {
                //使用回测快递云打印
                BatchPrintUtils.NorviToPickListPrint(pickOrderDataList, template, pickOrderIdList[0], printerName, 0);
            } else {
                // One print job, named with the current session time, prints the pages of every
                // wave's data in turn.
                template.StartJob("分拣波次-" + Session.Now.ToString("yyyy-MM-dd HH:mm:ss"), delegate () {
                    foreach (PrintData data in pickOrderDataList) {
                        template.PrintPages(data.Order, data.Tables);
                    }
                });
            }
            // Looks up each wave's details again to collect its stockout ids. They are then marked
            // printed only after the print call returns, so an exception while printing skips the
            // marking.
            var stockoutIdList = new List<int>();
            for (int i = 0; i < pickOrderIdList.Count; i++) {
                var pickId = pickOrderIdList[i];
                RowSet pickDetails = DB.Rows("wms.stockout.Sales.getPickOrderDetail", pickId);
                pickDetails.ForEach(trade => {
                    var stockoutId = (int)trade.GetValue("stockout_id", 0);
                    stockoutIdList.Add(stockoutId);
                });
            }
            DB.Exec("wms.stockout.Sales.markPrinted", stockoutIdList, 4, 0, 0); // 标记已打印
        }


        List<PrintData> GetPicklistData(int warehouseId, List<int> pickOrderIdList, PrintTemplate template) {
            // The template's field mask limits which fields getPickOrderPrintData fills in.
            int mask = SalesPrintTemplateCache.GetFieldsMask(template);
            IList<object> pickOrderDataList;
            pickOrderDataList = (IList<object>)DB.Call("wms.stockout.Sales.getPickOrderPrintData", warehouseId, pickOrderIdList, mask);
            // Each returned dictionary becomes one PrintData, with "details" as its table.
            var picklistData = pickOrderDataList.Select((object p) => PrintTemplate.DictionaryToPrintData((IDictionary<string, object>)p, "details", "details")).ToList();
            //使用分开的表格数据，解决开放式表格更换排序的问题
            foreach (PrintData d in picklistData) {
                // Moves the two summary lists out of the order header and into Tables, so the
                // template prints them as separate tables; the inline comment gives the reason. A
                // list not already typed as a list of dictionaries is copied item by item, and
                // each item must be a dictionary or the cast throws.
                string objKey = "summary_details";
                string objKey2 = "summary_details_line_feed";
                IList objValue = (IList)d.Order[objKey];
                IList saLineFeedDetail = (IList)d.Order[objKey2];
                IList<IDictionary<string, object>> saDetail = null;
                IList<IDictionary<string, object>> saLineFeedDetailNew = null;
                if (objValue is IList<IDictionary<string, object>>) {
                    saDetail = (IList<IDictionary<string, object>>)objValue;
                } else {
                    saDetail = new List<IDictionary<string, object>>();
                    foreach (IDictionary<string, object> product in objValue) {
                        saDetail.Add(product);
                    }
                }

                if (saLineFeedDetail is IList<IDictionary<string, object>>) {
                    saLineFeedDetailNew = (IList<IDictionary<string, object>>)saLineFeedDetail;
                } else {
                    saLineFeedDetailNew = new List<IDictionary<string, object>>();
                    foreach (IDictionary<string, object> product in saLineFeedDetail) {
                        saLineFeedDetailNew.Add(product);
                    }
                }
                d.Order.Remove(objKey);
                d.Order.Remove(objKey2);
                d.Tables.Add("summary_details", saDetail);
                d.Tables.Add("summary_details_line_feed", saLineFeedDetailNew);
            }
            return picklistData;
        }

        /// <summary>
        /// Plays the "s" sound when audio loaded and #play_audio is checked. The result window,
        /// showing wave number and order count, opens only for a non-empty list; a call with no
        /// argument, as after a pick-list print, only plays the sound.
        /// </summary>
        void ShowSuccess(IList succeedPickOrderList = null) {
            if (audio != null && Q("#play_audio").BoolValue) {
                audio.Play("s");
            }
            if (succeedPickOrderList != null && succeedPickOrderList.Count > 0) {
                ErrorListWindow.Show(this, new ErrorListParams() {
                    Title = "成功创建波次列表",
                    Key = "rec_id",
                    Head = new TupleList {
                            {"pick_no","波次号"},
                            {"order_num","订单数量"},
                    },
                    RowTemplate = "#pick_temp",
                    Rows = succeedPickOrderList
                });
            }
        }

        /// <summary>
        /// Plays the "f" sound under the same conditions as ShowSuccess, then shows the message.
        /// </summary>
        void ShowError(string errorMessage) {
            if (audio != null && Q("#play_audio").BoolValue) {
                audio.Play("f");
            }
            Alert(errorMessage);
        }

        [Click("#btn_setting")]
        private void OnClickSetting() {
            // Both keys match the printContext key, so the dialog edits the settings this window
            // prints with.
            StockoutSalesPostPrintSettingParams p = new StockoutSalesPostPrintSettingParams();
            p.picklist = "stockout_print_smurfs";
            p.sendbill = "stockout_print_smurfs";
            DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, p);
            // Runs after the modal closes, dropping cached templates and printers so the next
            // print reads the new settings.
            printContext.Clear();
        }

        [MouseClick("#group_list > tr")]
        private void OnClickMiedOrderCount() {
            // Sums order_count over checked data rows, and only when more than one row is
            // selected; otherwise it shows 0. For example, checked rows with 120 and 35 orders
            // give 155.
            var mixedOrderCount = 0;
            if (Q("#group_list").SelectedLongRowsId().Count > 1) {
                Q("#group_list").ForEach(e => {
                    mixedOrderCount = mixedOrderCount + e.Field("order_count").GetValue().ToInteger();
                }, "tr:not(.header):checked");
            }
            Q("#mixed_order_count").SetValue(mixedOrderCount);
        }

        [KeyDown("#group_list")]
        bool OnKeyDown(Element e, KeyArguments evt) {
            // Alt+A checks every data row and refreshes the mixed count. Returning true consumes
            // the key; other keys fall through.
            if ((evt.AltState & 1) != 0) {//alt
                if (evt.KeyCode == (uint)KeyCode.VK_A) {
                    Q("#group_list").ForEach(el => {
                        el.SetState(ElementState.STATE_CHECKED);
                    }, "tr:not(.header)");
                    OnClickMiedOrderCount();
                    return true;
                }
            }
            return false;
        }

        [Click("#btn_batch_create_pick_list_multi_pick_group,#btn_batch_create_pick_list_multi_pick_group_print")]
        void OnBatchPickMultiPickGroup(Element e) {
            var zoneId = Q("#zone_id").IntegerValue;
            if (zoneId == -1) {
                Alert("请指定货区！");
                return;
            }
            if (e.Test("#btn_batch_create_pick_list_multi_pick_group_print")) {
                checkPrintTemplateAndPrinter();
            }
            // Unlike OnBatchPick, every selected group is sent as its own request with its own
            // row's values, and the 50-wave cap applies to their sum.
            var groups = groupList.SelectedLongRowsId();
            if (groups.Count == 0) {
                Alert("请选择分组！");
                return;
            }
            int pickListMaxSize = DB.Cfg.Get("picklist_size_create_behaviour_wait_pick", 800);
            var totalPickCount = 0;
            var parms = new List<Dictionary<string, object>>();
            // All rows are validated before any database call, so one bad row creates no waves at
            // all.
            foreach (Element el in groupList.SelectedRows()) {
                if (el.Field("pick_list_size").GetValue() == null) {
                    Alert("请指定波次大小");
                    return ;
                }
                if (el.Field("pick_list_count").GetValue() == null) {
                    Alert("波次个数至少为1");
                    return ;
                }
                if (el.Field("min_order_count").GetValue() == null) {
                    Alert("波次最小订单数至少为0");
                    return ;
                }

                var pickListSizeInt = el.Field("pick_list_size").GetValue().ToInteger();
                var minOrderCountInt = el.Field("min_order_count").GetValue().ToInteger();
                var pickListCount = el.Field("pick_list_count").GetValue().ToInteger();
                var group = el.RecId();
                if (pickListSizeInt <= 0) {
                    Alert("波次大小至少为1");
                    return ;
                }
                if (pickListCount <= 0) {
                    Alert("波次个数至少为1");
                    return ;
                }
                if (pickListSizeInt > pickListMaxSize) {
                    Alert("单个波次大小不能超过" + pickListMaxSize);
                    return ;
                }
                if (minOrderCountInt > pickListSizeInt) {
                    Alert("最小波次订单数不能超过波次大小");
                    return ;
                }
                // Running total of waves across rows. For example, counts 30 then 25 fail on the
                // second row because 55 exceeds 50.
                if (totalPickCount + pickListCount > 50) {
                    Alert("总波次数不能超过50");
                    return ;
                }
                totalPickCount = totalPickCount + pickListCount;
                var pickerId = Q("#picker_id").IntegerValue;
                var param = Q(".flat_bar").ToQueryParam();
                param.Append(Q("#pick_condition").ToQueryParam());
                param.Add("pick_list_size", pickListSizeInt);
                param.Add("pick_list_count", pickListCount);
                param.Add("min_order_count", minOrderCountInt);
                // Each request carries a single group id rather than a comma-joined list.
                param.Add("pick_group", group);

                if (e.Test("#btn_batch_create_pick_list_multi_pick_group_print")) {
                    param.Add("fetch_pick_type", 1);
                } else {
                    param.Add("fetch_pick_type", 0);
                }
                parms.Add(param);
            }
            if (totalPickCount > 50) {
                Alert("总波次数不能超过50");
                return;
            }
            // The first non-empty result list becomes the accumulator, and items from later groups
            // are appended to it.
            IList succeedPickOrderList = null;
            var isPrintPickList = Q("#print_picklist").BoolValue;
            var isPrintLogistics = Q("#print_logistics").BoolValue;
            var isPrintSendbill = Q("#print_sendbill").BoolValue;
            // Requests run in selection order. A group whose result is empty or lacks the key adds
            // nothing, and the other groups continue.
            foreach (var param in parms) {
                var ret = (IDictionary<string, object>)DB.Call("wms.stockout.Sales.createMultiPickOrdersByGroup", param);
                if (ret.ContainsKey("succeed_pick_order_list")) {
                    IList g = (IList)ret["succeed_pick_order_list"];
                    if (g.Count > 0) {
                        if (succeedPickOrderList == null) {
                            succeedPickOrderList = g;
                        } else {
                            foreach (var item in g) {
                                succeedPickOrderList.Add(item);
                            }
                        }
                    }
                }
            }
            if (succeedPickOrderList == null) {
                ShowError("单据用完,请搜索刷新");
                return;
            }
            // This handler always prints through the deferred PrintOrders, whatever asyncPrint is
            // set to.
            foreach (IDictionary pickOrder in succeedPickOrderList) {
                var pickId = pickOrder["rec_id"].ToInteger();
                if (e.Test("#btn_batch_create_pick_list_multi_pick_group_print")) {
                    PrintOrders(pickId);
                }
            }
            // Shows the merged list of created waves even on the print path, after the prints have
            // been scheduled.
            if (succeedPickOrderList.Count > 0) {
                ShowSuccess(succeedPickOrderList);
            } else {
                ShowError("单据用完,请搜索刷新");
            }
        }

        /// <summary>
        /// Validates only the outputs whose checkboxes are checked, and throws an AlertException on
        /// the first failing kind, in this order: delivery note, pick list, logistics.
        /// </summary>
        void checkPrintTemplateAndPrinter() {
            var isPrintPickList = Q("#print_picklist").BoolValue;
            var isPrintSendbill = Q("#print_sendbill").BoolValue;
            var isPrintLogistics = Q("#print_logistics").BoolValue;

            if (isPrintSendbill) {
                // The delivery-note printer and template both come from printContext, as set
                // through OnClickSetting.
                BatchPrintUtils.TemplatePrinter sendbillTemplatePrinter = printContext.SendbillTemplatePrinter;//发货单打印机
                if (sendbillTemplatePrinter == null) {
                    throw new AlertException("请设置发货单打印机");
                }
                var template = (PrintTemplate)printContext.SendbillTemplateCache.Get(PrintTemplateType.LOCAL, sendbillTemplatePrinter.TemplateId, sendbillTemplatePrinter.PrinterName);
                if (template == null) {
                    throw new AlertException("未设置发货单打印模板");
                }
            }
            if (isPrintPickList) {
                // A missing permission throws, so the caller stops before creating waves.
                if (!ModelUtils.HasRight("stock_salesout_print_picklist")) {
                    throw new AlertException("无分拣单打印权限");
                }
                // The template id must be positive and the printer name non-empty. These are the
                // same local keys PrintPicklist reads.
                int templateId = LDB.Cfg.Get("stockout_print_smurfs_template_picklist", 0);
                if (templateId <= 0) {
                    throw new AlertException("未设置分拣单打印模板");
                }
                string printName = LDB.Cfg.Get("stockout_print_smurfs_printer_picklist", string.Empty);
                if (printName == string.Empty) {
                    throw new AlertException("请设置分拣单打印机");
                }
            }
            if (isPrintLogistics) {
                var allHasLogisticsAreaPrinter = true;
                var msg = "物流公司：";
                // Checks every logistics company the database returns for the selected warehouse,
                // not only those in the orders about to be picked. It collects all missing names
                // into one message, such as "物流公司：A B ，未设置物流打印模板".
                var ret = (IList)DB.Call("wms.stockout.Sales.findQueueLogistIdList", Q("#warehouse_id").IntegerValue);
                for (int i = 0; i < ret.Count; i++) {
                    IDictionary<string, object> item = (IDictionary<string, object>)ret[i];
                    var logisticsId = item["logistics_id"].ToInteger();
                    var logisticsName = item["logistics_name"].ToString();
                    string error;
                    var template = printContext.GetLogisticsTemplate(this, logisticsId, true, out error);
                    if (template == null) {
                        allHasLogisticsAreaPrinter = false;
                        msg = msg + logisticsName + " ";
                    }
                }
                if (!allHasLogisticsAreaPrinter) {
                    throw new AlertException(msg + "，未设置物流打印模板");
                }
            }
        }
    }
}
