/*
 * Shows pre-package strategies and turns them into pick waves that it then prints. The strategy
 * list in #identical_goods_list is loaded with the .flat_bar toolbar filters. Clicking a row binds
 * the bottom detail tabs, and the create, modify and delete buttons work through modal windows and
 * refresh the lists. The pick buttons send each strategy's rec_id plus the toolbar filters to
 * wms.PrePackage.createPrePackageGoodsPickList, then refresh #pick_order_list and print the new
 * wave's orders and picklist. Shared state includes batchSize (clamped from #batch_size),
 * warehouseId (set by loadZone), printContext, and forceCreatePwd, which is filled by the
 * stock-shortage password dialog and cleared after each create attempt.
 */
using Htmlayout;
using LorreZo.Model;
using System.Collections.Generic;
using System.Collections;
using CommonUtil;
using System.Linq;
using LorreZo.Service;
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace LorreZo.Control
{
    /// <summary>
    /// Binds this class to its HTML view and opens it as a visible child window with a default size
    /// of 1024 by 768.
    /// </summary>
    [Window(View = "stock/stock_sales/pre_package_goods_query.html", Title = "预打包订单", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
    class PreGoodsGoodsQueryWindow : BaseWindow<object>
    {
        /// <summary>
        /// Maximum orders per wave, read from the DB config with a default of 3000. It is the upper
        /// clamp for batchSize, the size sent by merge and batch picking, and the per-row order
        /// limit checked in OnBatchPick.
        /// </summary>
        private int createBehaviourFinish = DB.Cfg.Get("picklist_size_create_behaviour_finish", 3000);
        private int createBehaviourWaitPick = DB.Cfg.Get("picklist_size_create_behaviour_wait_pick", 3000);
        private int batchPickSize = 500;
        /// <summary>
        /// Element holding the strategy rows; it is assigned in OnLoad and must be set before
        /// OnClickSearch binds into it.
        /// </summary>
        private Element identicalGoodsList;//爆款列表
        private SalesPrintTemplateCache templates = new SalesPrintTemplateCache();
        /// <summary>
        /// Print context shared under the name identical_goods_print; OnClickSearch does not touch
        /// it, but OnClickSetting empties it after the settings dialog closes.
        /// </summary>
        private BatchPrintUtils.BatchPrintContext printContext;
        /// <summary>
        /// When true, printing records each order's waybill data and calls
        /// saveMissingValidationData for the wave.
        /// </summary>
        private bool openMissingValidation = false;
        /// <summary>
        /// Orders per wave for the split actions; after CheckBatchSize it lies between 1 and
        /// createBehaviourFinish.
        /// </summary>
        private int batchSize;
        private int defaultGroupPick = -100;
        private CommonUtil.WaveOut audio;
        private int mask = 0;
        /// <summary>
        /// A nonzero value makes each pick action play the failure sound (when enabled) and ask for
        /// confirmation before taking the next batch; both print paths reset it to 0 at the end.
        /// </summary>
        private int state = 0;
        /// <summary>
        /// Warehouse whose zones were last loaded; OnClickSearch compares the toolbar value against
        /// it to decide whether to reload zones.
        /// </summary>
        private int warehouseId;
        /// <summary>
        /// Password for forcing wave creation despite a stock shortage. It is empty except between
        /// the dialog in showCreatePickErrorList and the next create call.
        /// </summary>
        private String forceCreatePwd = string.Empty;
        private ErrorListWindow errorWin;
        /// <summary>
        /// Timer handle; OnUnload clears the timer only when this is nonzero and then resets it so
        /// it is not cleared twice.
        /// </summary>
        protected int timeId = 0;
        private DateTime lastScanTime = DateTime.MinValue;
        /// <summary>
        /// Pause in milliseconds after printing when the picklist was printed first; a value of 0
        /// or less skips the pause.
        /// </summary>
        private int intervalMills = 1000;
        private bool PrintWithSeqence;
        private List<ScanProvider> scanProviders = new List<ScanProvider>();
        static List<string> deleteUnScanOrderList = new List<string>();
        /// <summary>
        /// The queue is seeded with the items the static list holds when this window is built;
        /// after that, deleteUnScanOrder appends waybill numbers to the queue only.
        /// </summary>
        private ConcurrentQueue<string> queue = new ConcurrentQueue<string>(deleteUnScanOrderList);
        /// <summary>
        /// Attaches each bottom tab to its query name, binds the pick record list, and hides edit
        /// buttons when the user lacks the edit right. It then runs a first search and clamps the
        /// batch size, so batchSize is valid before any pick button is used.
        /// </summary>
        protected override void OnLoad()
        {

            Q("#goods_list").Xcall("attach", "wms.PrePackage.getPrePackageGoodsDetail");  // 预打包货品明细
            Q("#logistics_num").Xcall("attach", "wms.PrePackage.getPrePackAgeLogisticsNum");  // 预打包物流数量
            Q("#pick_group_num").Xcall("attach", "wms.PrePackage.getPrePackagePickGroupNum");  // 预打包拣货组数量
            Q("#goods_position_stock").Xcall("attach", "wms.PrePackage.queryPrePackagePosition");// 预打包可用库存汇总
            Q("#stockout_order_detail").Xcall("attach", "wms.PrePackage.getPrePackageStockoutOrderDetail");// 预打包策略命中订单明细
            Q("#pre_package_log").Xcall("attach", "wms.PrePackage.getPrePackageLog");  // 预打包策略日志

            // OnClickSearch runs at the end of OnLoad and rebinds this list through
            // loadPrintRecord to the pre-package print records query.
            Q("#pick_order_list").DbBind("wms.stockout.Sales.queryBKPrintRecords");

            if (!ModelUtils.HasRight("stock_salesout_pre_package_edit", true))
            {
                Q("#btn_new").SetStyleAttr("display", "none");
                Q("#btn_modify").SetStyleAttr("display", "none");
                Q("#btn_delete").SetStyleAttr("display", "none");
            }

            this.identicalGoodsList = Q("#identical_goods_list");
            // Takes the shared print context by name, so printing here uses the settings saved
            // under identical_goods_print.
            this.printContext = BatchPrintUtils.BatchPrintContext.getRef("identical_goods_print");

            // warehouseId starts at 0, so this first search calls loadZone whenever the toolbar
            // holds a different warehouse.
            this.OnClickSearch();
            this.CheckBatchSize();
        }

        /// <summary>
        /// Disposes every non-null scan provider, stops the timer if one is running, and closes the
        /// error list dialog if it is open.
        /// </summary>
        protected override void OnUnload()
        {
            foreach (ScanProvider provider in scanProviders)
            {
                if (provider == null) continue;
                provider.Dispose();
            }
            if (timeId != 0)
            {
                Htmlayout.Window.ClearTimer(timeId);
                timeId = 0;
            }
            if (errorWin != null)
                errorWin.EndDialog(1);
        }

        /// <summary>
        /// 加载打印记录
        /// </summary>
        private void loadPrintRecord()
        {
            //打印记录
            Q("#pick_order_list").DbBind("wms.PrePackage.queryPrePackagePrintRecords");
            // 设置纯颜色 色块
            foreach (Element tr in Q("#pick_order_list").Rows())
            {
                // Bit 1 marks a fully printed wave and gets a green background on the second cell;
                // otherwise bit 4 gives green text. For example, mask 5 takes only the background
                // branch, because bit 1 is tested first.
                int mask = tr.GetData("mask", 0);
                if ((mask & 1) != 0)//波次已打印
                    tr.Child(1).SetStyleAttr("background", "green");
                else if ((mask & 4) != 0)//波次部分单据打印差异
                    tr.Child(1).SetStyleAttr("color", "green");
            }
        }

        /// <summary>
        /// Reloads the zone dropdown for the warehouse chosen in the toolbar and restores the zone
        /// last saved for it. For warehouse 12, the saved value is read from the local config key
        /// pre_package_zone_id_12, which OnZoneChange writes.
        /// </summary>
        private void loadZone()
        {
            this.warehouseId = Q("#warehouse_id").IntegerValue;
            int zoneId = LDB.Cfg.Get("pre_package_zone_id_" + this.warehouseId, 0);
            Element select = Q("#zone_id");
            select.DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, -8);
            // A stored zone of 0 or below leaves the dropdown on whatever the bind selected.
            if (zoneId > 0)
                select.Value = zoneId;
        }

        [Click("#btn_search")]

        private void OnClickSearch()
        {
            // Collects every filter in the toolbar as name/value pairs. The same dictionary shape
            // is merged into each strategy sent to the create call.
            Dictionary<string, object> qp = Q(".flat_bar").ToQueryParam();
            // Zones are reloaded only when the warehouse filter changed, so repeated searches keep
            // the selected zone.
            if (qp.ContainsKey("warehouse_id") && qp["warehouse_id"].ToInteger() != warehouseId)
            {
                loadZone();
            }
            this.identicalGoodsList.DbPageBind("wms.PrePackage.queryPrePackage", qp);
            loadPrintRecord();

        }

        /// <summary>
        /// Reloads zones before searching, so the search sees the new warehouse and does not reload
        /// zones a second time.
        /// </summary>
        [SelectChanged("#warehouse_id")]
        private void OnWarehouseChanged()
        {
            this.loadZone();
            this.OnClickSearch();
        }

        /// <summary>
        /// Rebinds the bottom tabs for the clicked strategy; BindTab calls OnBindTab with the tab
        /// name and the row. Nothing happens when no row is selected.
        /// </summary>
        [ClickTR("#identical_goods_list")]
        private void OnClickRow()
        {
            Element tr = this.identicalGoodsList.SelectedRow();
            if (tr == null) return;
            this.BindTab("#bottom_tabs", this.OnBindTab, tr);
        }

        /// <summary>
        /// Switching tabs re-runs the row binding so that the newly expanded tab loads data for the
        /// current row.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            this.OnClickRow();
        }

        /// <summary>
        /// Loads one bottom tab for the strategy id held in the row. The logistics, pick group and
        /// hit-order tabs also pass the toolbar filters, so they follow the same filters as the
        /// list, while the other tabs use the id alone.
        /// </summary>
        private void OnBindTab(string name, Element el, Element tr)
        {
            int id = tr.RecId();
            switch (name)
            {
                case "goods_list": //预打包货品明细
                    Q("#goods_list").DbBind("wms.PrePackage.getPrePackageGoodsDetail", id);
                    break;
                case "logistics_num":
                    Dictionary<string, object> logisticsNumQp = Q(".flat_bar").ToQueryParam();
                    Q("#logistics_num").DbBind("wms.PrePackage.getPrePackAgeLogisticsNum", id, logisticsNumQp);
                    break;
                case "pick_group_num":
                    Dictionary<string, object> pickGroupNumQp = Q(".flat_bar").ToQueryParam();
                    Q("#pick_group_num").DbBind("wms.PrePackage.getPrePackagePickGroupNum", id, pickGroupNumQp);
                    break;
                case "goods_position_stock": //预打包可用库存汇总
                    Q("#goods_position_stock").DbPageBind("wms.PrePackage.queryPrePackagePosition", id);
                    break;
                case "stockout_order_detail": // 预打包策略命中订单明细  
                    Dictionary<string, object> orderDetailQp = Q(".flat_bar").ToQueryParam();
                    Q("#stockout_order_detail").DbPageBind("wms.PrePackage.getPrePackageStockoutOrderDetail", id, orderDetailQp);
                    break;
                case "pre_package_log":
                    Q("#pre_package_log").DbBind("wms.PrePackage.getPrePackageLog", id);
                    break;
            }
        }
        /// <summary>
        /// 点击分析
        /// </summary>
        [Click("#btn_analyse")]
        private void OnClickAnalyse()
        {
            // The dialog result is only compared; both outcomes leave this window unchanged.
            if (this.DoModal<PrePackageAnalyseWindow, int>(null, 0, null) != IDOK)
            {
                return;
            }
        }

        /// <summary>
        /// 点击新建
        /// </summary>
        [Click("#btn_new")]
        private void OnClickNew()
        {
            onAddGoodsByGroupPick();
        }

        /// <summary>
        /// 点击删除
        /// </summary>
        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            // A null selection stops with an alert. Otherwise, after confirmation, all selected
            // ids go to the delete call as one list and the strategy list is refreshed.
            List<int> identicalIds = this.identicalGoodsList.SelectedRowsId(false);
            if (identicalIds == null)
            {
                this.Alert("请单选要删除的预打包策略");
                return;
            }
            if (!this.Confirm("确定删除选中预打包策略？"))
            {
                return;
            }
            DB.Call("wms.PrePackage.delete", identicalIds);
            this.identicalGoodsList.Xcall("refresh");

           
        }

        /// <summary>
        /// 点击编辑
        /// </summary>
        [Click("#btn_modify")]
        private void OnClickModify()
        {
            // Editing requires exactly one selected row; the id is then read from the selected row
            // itself.
            List<int> identicalGoodsList = this.identicalGoodsList.SelectedRowsId(false);
            if (identicalGoodsList == null || identicalGoodsList.Count != 1)
            {
                this.Alert("请单选要修改的预打包策略");
                return;
            }
            Element tr = this.identicalGoodsList.SelectedRow();
            int id = tr.RecId();
            // The strategy window receives the existing id. Only an OK result leads to the refresh
            // of the list and every bottom tab, because the edit may change any of their data.
            if (this.DoModal<PrePackageAddStrategyWindow, int>(null, id, null) != IDOK)
            {
                return;
            }
            this.Alert("保存成功");
            this.identicalGoodsList.Xcall("refresh");
            Q("#goods_list").Xcall("refresh");
            Q("#logistics_num").Xcall("refresh");
            Q("#pick_group_num").Xcall("refresh");
            Q("#goods_position_stock").Xcall("refresh");
            Q("#stockout_order_detail").Xcall("refresh");
            Q("#pre_package_log").Xcall("refresh");
         
        }

        /// <summary>
        /// 新建按组拣打包波次
        /// </summary>
        private void onAddGoodsByGroupPick()
        {
            // An id of 0 opens the strategy window for a new strategy; cancelling leaves the list
            // as it was.
            if (this.DoModal<PrePackageAddStrategyWindow, int>(null, 0, null) != IDOK)
            {
                return;
            }
            this.Alert("新建成功");
            this.identicalGoodsList.Xcall("refresh");
        }

        [SelectChanged("#zone_id")]
        private void OnZoneChange(Element e)
        {
            // Saves the chosen zone under a key per warehouse, so each warehouse remembers its own
            // zone for loadZone.
            LDB.Cfg["pre_package_zone_id_" + this.warehouseId] = e.IntegerValue;
        }

        /// <summary>
        /// Clamps the typed batch size to the range from 1 to createBehaviourFinish and writes it
        /// back. For example, 0 becomes 1, and 5000 becomes 3000 with the default limit. The caret
        /// is then put after the last digit, so "3000" gets selection 4,4 and typing can continue.
        /// </summary>
        [EditValueChanged("#batch_size")]
        private void CheckBatchSize()
        {
            Element size = Q("#batch_size");
            this.batchSize = size.IntegerValue;
            if (this.batchSize < 1)
            {
                this.batchSize = 1;
            }
            else if (this.batchSize > this.createBehaviourFinish)
            {
                this.batchSize = this.createBehaviourFinish;
            }
            size.Value = this.batchSize;
            int selectPos = size.StringValue.Length;
            size.Xcall("setSelection", selectPos, selectPos);
        }

        [Click("#btn_setting")]
        private void OnClickSetting()
        {
            // Both the picklist and send-bill settings are edited under the same
            // identical_goods_print name that the print context uses.
            StockoutSalesPostPrintSettingParams p = new StockoutSalesPostPrintSettingParams();
            p.picklist = "identical_goods_print";
            p.sendbill = "identical_goods_print";
            this.DoModal<StockoutSalesPostPrintSettingWindow, StockoutSalesPostPrintSettingParams>(null, p, null);
            this.printContext.Clear();
        }

        /// <summary>
        /// On mouse move, adds up order_count over the checked data rows and shows the total; for
        /// example, checked rows with 12 and 30 orders give 42.
        /// </summary>
        [MouseMove("#identical_goods_list")]
        private void OnShowOrderCount()
        {
            int orderSum = 0;
            this.identicalGoodsList.ForEach(element =>
            {
                int count = element.Field("order_count").IntegerValue;
                orderSum += count;
            }, "tr:not(.header):checked");
            Q("#order_sum").SetValue(orderSum);
        }

        /// <summary>
        /// Handles a failed wave creation. For subcode stock_num, the message is a JSON list of
        /// shortages shown in a password dialog. On OK, the password is stored and the action named
        /// by btnId runs again, so the repeated create call sends it. Cancelling leaves the
        /// password empty. Any other subcode is rethrown as an AlertException with the server
        /// message.
        /// </summary>
        private void showCreatePickErrorList(DbException ex, string btnId)
        {
            forceCreatePwd = string.Empty;
            if (ex.SubCode == "stock_num")
            {

                List<Object> subList = (List<Object>)JSON.Decode(ex.Message);
                TextInput inputField = new TextInput
                {
                    heighTitle = " 请输入强制创建波次密码 ",
                    Title = "货区库存不足，波次创建失败",
                    Password = true,
                    ErrorList = subList
                };

                if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { inputField }, null) != IDOK)
                    return;
                forceCreatePwd = inputField.Value;
                // Ids with no case here, such as batch_pick, only get the password stored; the
                // caller decides whether to retry.
                switch (btnId)
                {
                    case "split_pick":
                        OnSplitPick();
                        break;
                    case "batch_split_pick":
                        OnBatchSplitPick();
                        break;
                    case "merge_pick":
                        OnMergePick();
                        break;
                }
            }
            else
            {
                throw new AlertException(ex.Message);
            }
        }

        /// <summary>
        /// 【爆款拣货】
        /// </summary>
        [Click("#btn_split_pick")]
        private void OnSplitPick()
        {
            // Creates one wave of batchSize orders from exactly one selected strategy, then
            // refreshes the pick records and prints the wave.
            List<int> identicalGoodsList = this.identicalGoodsList.SelectedRowsId(false);
            if (identicalGoodsList == null || identicalGoodsList.Count != 1)
            {
                this.Alert("请单选要拣货的预打包策略");
                return;
            }
            if (this.state != 0)
            {
                if (this.audio != null && Q("#play_audio").BoolValue)
                {
                    this.audio.Play("f");
                }
                if (!this.Confirm("当前订单未打印完成,确定取下一批?!!"))
                {
                    return;
                }
            }
            int zoneId = Q("#zone_id").IntegerValue;
            int pickerId = Q("#picker_id").IntegerValue;

            Element tr = this.identicalGoodsList.SelectedRow();
            int id = tr.RecId();
            // 构造爆款信息列表
            Dictionary<string, object> prePackageInfo = new Dictionary<string, object>();
            prePackageInfo["rec_id"] = id;
            Dictionary<string, object> qp = Q(".flat_bar").ToQueryParam();
            // Toolbar filters are added after rec_id and only for keys not already present, so a
            // toolbar field named rec_id cannot replace the strategy id.
            foreach (var kv in qp)
            {
                if (!prePackageInfo.ContainsKey(kv.Key))
                {
                    prePackageInfo[kv.Key] = kv.Value;
                }
            }
            List<Dictionary<string, object>> prePackageInfoList = new List<Dictionary<string, object>>();
            prePackageInfoList.Add(prePackageInfo);

            Row row = null;
            try
            {
                // On a stock_num failure, the handler may re-enter this method with the password.
                // That inner call creates and prints the wave itself, and this outer call finds
                // row still null and stops.
                row = DB.Row("wms.PrePackage.createPrePackageGoodsPickList", prePackageInfoList, this.batchSize, zoneId, pickerId,forceCreatePwd);
            }
            catch (DbException ex)
            {
                showCreatePickErrorList(ex, "split_pick");
            }
            // Cleared after the attempt so that a password covers only one create call.
            forceCreatePwd = string.Empty;

            if (row == null) return;
            int pickId = row["rec_id"].ToInteger();
            this.pickOrderListRefresh();
            this.PrintOrders(pickId);
        }

        /// <summary>
        /// 按照下拣数量生成拣货单:【按10分拣】
        /// </summary>
        [Click("#btn_batch_split_pick")]
        private void OnBatchSplitPick()
        {
            // Creates several waves from one strategy, each of batchSize orders, as long as the
            // remaining order count exceeds half a batch.
            List<int> identicalGoodsList = this.identicalGoodsList.SelectedRowsId(false);
            if (identicalGoodsList == null || identicalGoodsList.Count != 1)
            {
                this.Alert("请单选要拣货的预打包策略");
                return;
            }
            Element tr = this.identicalGoodsList.SelectedRow();
            int orderCount = tr.Field("order_count").IntegerValue; //根据爆款明细获取爆款数量，用于控制按组拣货单量
            // Counts below half a batch are sent to the single split action instead; for example,
            // with batchSize 10, a strategy with 4 orders is refused (4 < 5).
            if (orderCount < this.batchSize / 2)
            {
                this.Alert("请使用切分单批");
                return;
            }

            if (this.state != 0)
            {
                if (this.audio != null && Q("#play_audio").BoolValue)
                {
                    this.audio.Play("f");
                }
                if (!this.Confirm("当前订单未打印完成,确定取下一批?!!"))
                    return;
            }
            int zoneId = Q("#zone_id").IntegerValue;
            int pickerId = Q("#picker_id").IntegerValue;
            int id = tr.RecId();

            try
            {
                Dictionary<string, object> prePackageInfo = new Dictionary<string, object>();
                prePackageInfo["rec_id"] = id;
                Dictionary<string, object> qp = Q(".flat_bar").ToQueryParam();
                foreach (var kv in qp)
                {
                    if (!prePackageInfo.ContainsKey(kv.Key))
                    {
                        prePackageInfo[kv.Key] = kv.Value;
                    }
                }
                List<Dictionary<string, object>> prePackageInfoList = new List<Dictionary<string, object>>();
                prePackageInfoList.Add(prePackageInfo);

                Row row = null;
                // Uses the row's displayed order count as the remainder. With batchSize 10 and 27
                // orders, waves are created at 27, 17 and 7 (all above 5), then the count drops to
                // -3 and the loop stops, giving three waves. A remainder of half a batch or less
                // gets no wave of its own.
                for (; orderCount > this.batchSize / 2; orderCount -= this.batchSize)
                {
                    // A DbException here leaves the loop; waves already created and printed in
                    // earlier rounds are kept.
                    row = DB.Row("wms.PrePackage.createPrePackageGoodsPickList", prePackageInfoList, this.batchSize, zoneId, pickerId, forceCreatePwd);
                    if (row == null) continue;
                    int pickId = row["rec_id"].ToInteger();
                    this.pickOrderListRefresh();
                    this.PrintOrders(pickId);
                }
            }
            catch (DbException ex)
            {
                showCreatePickErrorList(ex, "batch_split_pick");
            }
            forceCreatePwd = string.Empty;

        }

        /// <summary>
        /// 聚合 ：【聚合拣货】
        /// </summary>
        [Click("#btn_merge_pick")]
        private void OnMergePick()
        {
            // Sends all checked strategies in one create call, so they are picked together in a
            // single wave of up to createBehaviourFinish orders.
            List<int> identicalGoodsList = this.identicalGoodsList.SelectedRowsId(false);
            if (identicalGoodsList == null || identicalGoodsList.Count == 0)
            {
                this.Alert("请选择要拣货的预打包策略");
                return;
            }
            if (this.state != 0)
            {
                if (this.audio != null && Q("#play_audio").BoolValue)
                {
                    this.audio.Play("f");
                }
                if (!this.Confirm("当前订单未打印完成,确定取下一批?!!"))
                    return;
            }

            //货品信息列表
            List<Dictionary<string, object>> prePackageInfoList = new List<Dictionary<string, object>>();
            // Builds one entry per checked data row, each with its own rec_id and the shared
            // toolbar filters, in the order the rows appear.
            this.identicalGoodsList.ForEach(element =>
            {
                Dictionary<string, object> prePackageInfo = new Dictionary<string, object>();
                prePackageInfo["rec_id"] = element.RecId();
                Dictionary<string, object> qp = Q(".flat_bar").ToQueryParam();
                foreach (var kv in qp)
                {
                    if (!prePackageInfo.ContainsKey(kv.Key))
                    {
                        prePackageInfo[kv.Key] = kv.Value;
                    }
                }
                prePackageInfoList.Add(prePackageInfo);
            }, "tr:not(.header):checked");

            int zoneId = Q("#zone_id").IntegerValue;
            int pickerId = Q("#picker_id").IntegerValue;
            int size = this.createBehaviourFinish;

            Row row = null;
            try
            {
                row = DB.Row("wms.PrePackage.createPrePackageGoodsPickList", prePackageInfoList, size, zoneId, pickerId,forceCreatePwd);
            }
            catch (DbException ex)
            {
                showCreatePickErrorList(ex, "merge_pick");
            }
            forceCreatePwd = string.Empty;

            if (row == null) return;
            int pickId = row["rec_id"].ToInteger();
            this.pickOrderListRefresh();
            this.PrintOrders(pickId);
            // Reloads the strategy list so that order counts reflect the orders just taken into
            // the wave.
            this.identicalGoodsList.DbRefresh();
        }

        /// <summary>
        /// 【批量拣货】
        /// </summary>
        [Click("#btn_batch_pick")]
        private void OnBatchPick()
        {
            // Creates one wave per checked strategy, each sized by createBehaviourFinish, and
            // prints the picklist before each wave's orders.
            List<int> identicalGoodsList = this.identicalGoodsList.SelectedRowsId(false);
            if (identicalGoodsList == null || identicalGoodsList.Count == 0)
            {
                this.Alert("请选择要拣货的预打包策略");
                return;
            }
            bool isOverFlow = false;
            // Returning from the lambda ends only the current row's callback; the flag is what
            // stops the action. For example, with the default limit, rows of 100 and 3500 orders
            // raise the alert and nothing is created.
            this.identicalGoodsList.ForEach(element =>
            {
                int count = element.Field("order_count").IntegerValue;
                if (count > this.createBehaviourFinish)
                {
                    isOverFlow = true;
                    return;
                }
            }, "tr:not(.header):checked");
            if (isOverFlow)
            {
                this.Alert("单条单量超最大限度" + this.createBehaviourFinish);
                return;
            }
            if (this.state != 0)
            {
                if (this.audio != null && Q("#play_audio").BoolValue)
                {
                    this.audio.Play("f");
                }
                if (!this.Confirm("当前订单未打印完成,确定取下一批?!!"))
                    return;
            }

            //货品信息列表
            List<Dictionary<string, object>> prePackageInfoList = new List<Dictionary<string, object>>();
            this.identicalGoodsList.ForEach(element =>
            {
                Dictionary<string, object> prePackageInfo = new Dictionary<string, object>();
                prePackageInfo["rec_id"] = element.RecId();
                Dictionary<string, object> qp = Q(".flat_bar").ToQueryParam();
                foreach (var kv in qp)
                {
                    if (!prePackageInfo.ContainsKey(kv.Key))
                    {
                        prePackageInfo[kv.Key] = kv.Value;
                    }
                }
                prePackageInfoList.Add(prePackageInfo);
            }, "tr:not(.header):checked");

            int zoneId = Q("#zone_id").IntegerValue;
            int pickerId = Q("#picker_id").IntegerValue;
            int size = this.createBehaviourFinish;

            int index = 0;
            while (index < identicalGoodsList.Count)
            {
                Row row = null;
                bool retry;
                do
                {
                    retry = false;
                    try
                    {
                        // GetRange(index, 1) sends the strategy at this position alone, so each
                        // strategy gets its own wave.
                        row = DB.Row("wms.PrePackage.createPrePackageGoodsPickList", prePackageInfoList.GetRange(index, 1), size, zoneId, pickerId, forceCreatePwd);
                    }
                    catch (DbException ex)
                    {
                        // A stock_num failure opens the password dialog. A password entered there
                        // retries the same strategy, and cancelling ends the retries for it. Other
                        // errors are rethrown as alerts, which ends the whole loop.
                        showCreatePickErrorList(ex, "batch_pick");
                        retry = !forceCreatePwd.Equals(string.Empty);
                    }
                } while (retry);
                // Cleared per strategy so that a forcing password entered for one row is not sent
                // for the next.
                forceCreatePwd = string.Empty;

                if (row != null)
                {
                    int pickId = row["rec_id"].ToInteger();
                    this.pickOrderListRefresh();
                    // The true flag makes PrintOrders print the picklist first and pause between
                    // waves.
                    this.PrintOrders(pickId, true);
                }
                index++;
            }
            forceCreatePwd = string.Empty;

            this.identicalGoodsList.DbRefresh();
        }

        /// <summary>
        /// 查看所有爆款落货缺货聚合情况
        /// </summary>
        [MouseClick("#btn_select_identical_lack_stock_gather")]
        private void OnClickSelectIdenticalLackStockGather()
        {
            // Opens the shortage view with the fixed type 5 for the selected strategies.
            ViewIdenticalLackStockWindow(5);
        }

        /// <summary>
        /// Requires at least one selected strategy and passes the ids with the current warehouse,
        /// as a string, to the shortage window.
        /// </summary>
        private void ViewIdenticalLackStockWindow(short type)
        {
            List<int> identicalIds = this.identicalGoodsList.SelectedRowsId(false);
            if (identicalIds == null || identicalIds.Count == 0)
            {
                this.Alert("请选择爆款货品");
                return;
            }
            LackStockGatherParams param = new LackStockGatherParams();
            param.identicalIds = identicalIds;
            param.warehouseId = this.warehouseId.ToString();
            param.type = type;
            this.DoModal<IdenticalLackStockWindow, LackStockGatherParams>(null, param, null);
        }

        /// <summary>
        /// Queues one waybill number and stamps the time of the call.
        /// </summary>
        private void deleteUnScanOrder(string barcode)
        {
            queue.Enqueue(barcode);
            lastScanTime = DateTime.Now;
        }

        /// <summary>
        /// Prints every order of the wave, either by delegating to the sequence printer or by
        /// grouping orders per logistics id. With pickOrderLogicSeq set, the picklist prints first,
        /// followed by an optional pause; otherwise it prints after the orders. The state is reset
        /// to 0 at the end, whichever path was taken.
        /// </summary>
        private void PrintOrders(int pickId, bool pickOrderLogicSeq = false)
        {
            if(PrintWithSeqence)
            {
                PrintOrdersForSequence(pickId,pickOrderLogicSeq);
                return;
            }
            RowSet orders = DB.Rows("wms.stockout.Sales.getPickOrderDetail", pickId);
            int count = orders.Count;
            if (count == 0)
            {
                this.Alert("分拣单无明细");
                return;
            }
            // Warehouse and picklist number come from the first detail row, so every row is
            // assumed to belong to the same wave.
            int warehouseId = orders[0].GetValue("warehouse_id", 0).ToInteger();
            bool picklistPrinted = false;
            //有拣货单打印的话根据配置先打印拣货单再打单
            if (pickOrderLogicSeq)
            {
                picklistPrinted = this.PrintPickOrderByPickId(warehouseId, pickId, false);
            }

            string picklist_no = orders[0].GetValue("picklist_no", String.Empty).ToString();

            Dictionary<String, Dictionary<String, String>> unScanOrderTmp = new Dictionary<string, Dictionary<String, String>>();
            Dictionary<int, List<int>> logistics2Stockout2Map = new Dictionary<int, List<int>>();
            // Groups the stockout ids by logistics id. For example, rows (s1, L3), (s2, L5) and
            // (s3, L3) give {3: [s1, s3], 5: [s2]}, which means two print calls.
            orders.ForEach(trade =>
            {
                int stockoutId = (int)trade.GetValue("stockout_id", 0);
                int _logisticsId = (int)trade.GetValue("logistics_id", 0);
                List<int> st = null;
                if (!logistics2Stockout2Map.ContainsKey(_logisticsId))
                {
                    st = new List<int>();
                    logistics2Stockout2Map.Add(_logisticsId, st);
                }
                else
                {
                    st = logistics2Stockout2Map[_logisticsId];
                }
                st.Add(stockoutId);
                if (this.openMissingValidation)
                {
                    Dictionary<String, String> unScanOrder = new Dictionary<string, string>();
                    unScanOrder["picklist_no"] =
                    trade.GetValue("picklist_no", String.Empty).ToString();
                    unScanOrder["logistics_name"] =
                    trade.GetValue("logistics_name", String.Empty).ToString();
                    unScanOrder["logistics_no"] =
                    trade.GetValue("logistics_no", String.Empty).ToString();
                    unScanOrder["stockout_id"] = stockoutId.ToString();
                    unScanOrder["logistics_id"] = _logisticsId.ToString();
                    // Keyed by waybill number; Dictionary.Add throws if two orders in the wave
                    // share one.
                    unScanOrderTmp.Add(unScanOrder["logistics_no"], unScanOrder);//运单号处理
                }
            });
            //设置订单打印提醒
            int printCount = 1;
            if (this.openMissingValidation)
            {
                DB.Call("wms.stockout.Sales.saveMissingValidationData", pickId);
            }
            //串行打印多个物流的订单
            foreach (KeyValuePair<int, List<int>> rs in logistics2Stockout2Map)
            {
                int _logisticsId = rs.Key;
                List<int> stockoutIdsTmp = rs.Value;
                LocalLog.InfoLog("爆款打印----分拣波次编号： " + picklist_no + " 打印单据数量： " + stockoutIdsTmp.Count);
                // Prints one copy of the orders of one logistics group.
                String errorMessage = BatchPrintUtils.PrintAllOrders(
                    this, printContext, false, printCount, new BatchPrintUtils.SomeStockoutAdapter(stockoutIdsTmp, _logisticsId, null));

                if (errorMessage != null)
                {
                    // 如果目标服务的打印方式不为预览
                    if (this.openMissingValidation && !this.printContext.templatePrinterCfg.Action.Equals("preview"))
                    {
                        foreach (KeyValuePair<String, Dictionary<String, String>> pair in unScanOrderTmp)
                        {
                            this.deleteUnScanOrder(pair.Key);
                        }
                    }
                    this.ShowError(errorMessage);
                    LocalLog.ErrorLog("分拣波次打印异常 编号： " + picklist_no + " 单据数量： " + stockoutIdsTmp.Count + "errorMessage: " + errorMessage);
                    continue;
                }
                LocalLog.InfoLog("打印结束----分拣波次编号： " + picklist_no + " 打印单据数量： " + stockoutIdsTmp.Count);
            }

            if (pickOrderLogicSeq)
            {
                try
                {
                    if (picklistPrinted)
                        this.ShowSuccess();
                    // With the picklist printed first, plays the success sound only if it actually
                    // printed, then waits intervalMills before the next wave can start.
                    if (this.intervalMills > 0)
                    {
                        Thread.Sleep(this.intervalMills);
                    }
                }
                catch (Exception ex)
                {
                    this.ShowError(ex.ToString());
                }
            }
            else
            {
                //拣货单最后打印
                PrintPickOrderByPickId(warehouseId, pickId, true);
            }

            state = 0;
        }

        /// <summary>
        /// Works like PrintOrders but prints all orders of the wave in one sequence call, in
        /// detail-row order, with the set of logistics ids involved. It then prints send bills in
        /// the same order when a send-bill printer is set. A failed order print is reported and
        /// logged, and the send bills and the picklist are still attempted afterwards.
        /// </summary>
        private void PrintOrdersForSequence(int pickId, bool pickOrderLogicSeq = false)
        {
            RowSet orders = DB.Rows("wms.stockout.Sales.getPickOrderDetail", pickId);
            int count = orders.Count;
            if (count == 0)
            {
                this.Alert("分拣单无明细");
                return;
            }
            int warehouseId = orders[0].GetValue("warehouse_id", 0).ToInteger();
            bool picklistPrinted = false;
            //有拣货单打印的话根据配置先打印拣货单再打单
            if (pickOrderLogicSeq)
            {
                picklistPrinted = this.PrintPickOrderByPickId(warehouseId, pickId, false);
            }

            string picklist_no = orders[0].GetValue("picklist_no", String.Empty).ToString();

            Dictionary<String, Dictionary<String, String>> unScanOrderTmp = new Dictionary<string, Dictionary<String, String>>();
            HashSet<int> logisticsIdSet = new HashSet<int>();
            List<int> stockoutIdListTemp = new List<int>();
            orders.ForEach(trade =>
            {
                int stockoutId = (int)trade.GetValue("stockout_id", 0);
                int _logisticsId = (int)trade.GetValue("logistics_id", 0);
                logisticsIdSet.Add(_logisticsId);
                // Ids keep the detail-row order, because the sequence printers receive this list
                // as the print order.
                stockoutIdListTemp.Add(stockoutId);
                if (this.openMissingValidation)
                {
                    Dictionary<String, String> unScanOrder = new Dictionary<string, string>();
                    unScanOrder["picklist_no"] =
                    trade.GetValue("picklist_no", String.Empty).ToString();
                    unScanOrder["logistics_name"] =
                    trade.GetValue("logistics_name", String.Empty).ToString();
                    unScanOrder["logistics_no"] =
                    trade.GetValue("logistics_no", String.Empty).ToString();
                    unScanOrder["stockout_id"] = stockoutId.ToString();
                    unScanOrder["logistics_id"] = _logisticsId.ToString();
                    unScanOrderTmp.Add(unScanOrder["logistics_no"], unScanOrder);//运单号处理
                }
            });
            //设置订单打印提醒
            int printCount = 1;
            if (this.openMissingValidation)
            {
                DB.Call("wms.stockout.Sales.saveMissingValidationData", pickId);
            }
            string errorMessage = BatchPrintUtils.PrintLogisticsOrdersOnSequence(this, stockoutIdListTemp, logisticsIdSet,
                printContext, printCount, 0, 1, stockoutIdListTemp.Count, false, 0);
            if (errorMessage != null)
            {
                // 如果目标服务的打印方式不为预览
                if (this.openMissingValidation && !this.printContext.templatePrinterCfg.Action.Equals("preview"))
                {
                    foreach (KeyValuePair<String, Dictionary<String, String>> pair in unScanOrderTmp)
                    {
                        this.deleteUnScanOrder(pair.Key);
                    }
                }
                this.ShowError(errorMessage);
                LocalLog.ErrorLog("分拣波次打印异常 编号： " + picklist_no + " 单据数量： " + stockoutIdListTemp.Count + "errorMessage: " + errorMessage);

            }
            else
            {
                LocalLog.InfoLog("打印结束----分拣波次编号： " + picklist_no + " 打印单据数量： " + stockoutIdListTemp.Count);

            }
            //打印发货单
            if (printContext.SendbillTemplatePrinter != null)
            {
                errorMessage = BatchPrintUtils.PrintSendBillOnSequence(this, printContext, false, stockoutIdListTemp, logisticsIdSet, stockoutIdListTemp, null, null);
                if (errorMessage != null)
                {
                    this.ShowError(errorMessage);
                    LocalLog.ErrorLog("分拣波次打印发货单异常 编号： " + picklist_no + " 单据数量： " + stockoutIdListTemp.Count + "errorMessage: " + errorMessage);

                }
                else
                {
                    LocalLog.InfoLog("打印结束----分拣波次编号： " + picklist_no + " 打印发货单单据数量： " + stockoutIdListTemp.Count);
                }
            }
            if (pickOrderLogicSeq)
            {
                try
                {
                    if (picklistPrinted)
                        this.ShowSuccess();
                    if (this.intervalMills > 0)
                    {
                        Thread.Sleep(this.intervalMills);
                    }
                }
                catch (Exception ex)
                {
                    this.ShowError(ex.ToString());
                }
            }
            else
            {
                //拣货单最后打印
                PrintPickOrderByPickId(warehouseId, pickId, true);
            }

            state = 0;
        }

        /// <summary>
        /// Prints the wave's picklist only when a picklist template is configured. Print errors are
        /// caught and shown with the failure sound. True means PrintPicklist returned without
        /// throwing.
        /// </summary>
        public bool PrintPickOrderByPickId(int warehouseId, int pickId, bool playSuccessAudio)
        {
            bool printed = false;
            int picklistTemplateId = LDB.Cfg.Get("identical_goods_print_template_picklist", 0);
            if (picklistTemplateId > 0)
            {
                List<int> pickOrderIdList = new List<int>();
                pickOrderIdList.Add(pickId);
                try
                {
                    this.PrintPicklist(warehouseId, pickOrderIdList);
                    if (playSuccessAudio)
                        this.ShowSuccess();
                    printed = true;

                }
                catch (PrintException ex)
                {
                    this.ShowError(ex.Message);
                }
                catch (Exception ex)
                {
                    this.ShowError(ex.ToString());
                }
            }
            return printed;
        }

        /// <summary>
        /// 直接打印分拣单
        /// </summary>
        /// <param name="pickOrderIdList"></param>
        public void PrintPicklist(int warehouseId, List<int> pickOrderIdList)
        {
            // Checks the print right, the template and the printer in that order, alerting and
            // returning on the first that is missing. It then loads the template, builds the data,
            // prints one set of pages per pick order in a single job named with the current time,
            // and finally marks the waves printed.
            if (!ModelUtils.HasRight("stock_salesout_print_picklist", true))
            {
                this.Alert("无分拣单打印权限");
                return;
            }
            int templateId = LDB.Cfg.Get("identical_goods_print_template_picklist", 0);
            if (templateId <= 0)
            {
                this.Alert("请设置分拣单模板");
                return;
            }
            string printerName = LDB.Cfg.Get("identical_goods_print_printer_picklist", String.Empty);
            if (printerName == String.Empty)
            {
                this.Alert("请设置分拣单打印机");
                return;
            }
            PrintTemplate template = (PrintTemplate)this.templates.Get(PrintTemplateType.LOCAL, templateId.ToString(), printerName);
            var pickOrderDataList = this.GetPicklistData(warehouseId, pickOrderIdList, template);
            template.StartJob("分拣波次-" + Session.Now.ToString("yyyy-MM-dd HH:mm:ss"), () =>
            {
                foreach (PrintData pickOrderInfo in pickOrderDataList)
                {
                    template.PrintPages(pickOrderInfo.Order, pickOrderInfo.Tables);
                }
            });
            // Marking runs after StartJob returns, so the waves are flagged only once the job code
            // finished without throwing.
            this.SetOrdersPrinted(pickOrderIdList);
        }

        /// <summary>
        /// Makes one retry on any exception; a second failure is not caught and reaches the caller,
        /// where PrintPickOrderByPickId reports it.
        /// </summary>
        private void SetOrdersPrinted(List<int> pickOrderIdList)
        {
            try
            {
                // mysql deadlock when update many `zalnoza_print`
                DB.Exec("wms.stockout.Sales.markPickOrderPrinted", pickOrderIdList);
            }
            catch
            {
                DB.Exec("wms.stockout.Sales.markPickOrderPrinted", pickOrderIdList);
            }
        }

        /// <summary>
        /// Loads the print data for the given waves with a field mask taken from the template, and
        /// turns each row into print data with its details table. The two summary lists are then
        /// moved from the order fields into named tables so that the template can print them as
        /// tables.
        /// </summary>
        private List<PrintData> GetPicklistData(int warehouseId, List<int> pickOrderIdList, PrintTemplate template)
        {
            int fieldsMask = SalesPrintTemplateCache.GetFieldsMask(template);
            IList<Object> pickOrderRows = (IList<Object>)DB.Call("wms.stockout.Sales.getPickOrderPrintData", warehouseId, pickOrderIdList, fieldsMask);
            List<PrintData> pickOrderDetailList = pickOrderRows.Select(p => PrintTemplate.DictionaryToPrintData((IDictionary<string, object>)p, "details", "details")).ToList();
            //处理汇总商品
            foreach (PrintData pickOrderInfo in pickOrderDetailList)
            {
                string summaryDetails = "summary_details";
                string lineFeedDetails = "summary_details_line_feed";
                IList summaryRows = (IList)pickOrderInfo.Order[summaryDetails];
                IList lineFeedRows = (IList)pickOrderInfo.Order[lineFeedDetails];
                IList<IDictionary<string, object>> summaryDetailsList = null;
                IList<IDictionary<string, object>> lineFeedDetailsList = null;
                // Lists that are already typed are reused as they are. Other lists are copied
                // element by element, and the foreach cast fails if an element is not a
                // string-to-object dictionary.
                if (summaryRows is IList<IDictionary<string, object>>)
                {
                    summaryDetailsList = (IList<IDictionary<string, object>>)summaryRows;
                }
                else
                {
                    summaryDetailsList = new List<IDictionary<string, object>>();
                    foreach (IDictionary<string, object> dict in summaryRows)
                    {
                        summaryDetailsList.Add(dict);
                    }
                }
                if (lineFeedRows is IList<IDictionary<string, object>>)
                {
                    lineFeedDetailsList = (IList<IDictionary<string, object>>)lineFeedRows;
                }
                else
                {
                    lineFeedDetailsList = new List<IDictionary<string, object>>();
                    foreach (IDictionary<string, object> dict in lineFeedRows)
                    {
                        lineFeedDetailsList.Add(dict);
                    }
                }
                // Removed from the order fields so that each list is stored only as a table.
                pickOrderInfo.Order.Remove(summaryDetails);
                pickOrderInfo.Order.Remove(lineFeedDetails);

                pickOrderInfo.Tables.Add("summary_details", summaryDetailsList);
                pickOrderInfo.Tables.Add("summary_details_line_feed", lineFeedDetailsList);
            }
            return pickOrderDetailList;
        }

        /// <summary>
        /// Plays the s sound only when an audio player is set and the play-audio checkbox is on.
        /// </summary>
        private void ShowSuccess()
        {
            if (this.audio != null && Q("#play_audio").BoolValue)
            {
                this.audio.Play("s");
            }
        }

        /// <summary>
        /// Plays the f sound under the same conditions, then always shows the message as an alert.
        /// </summary>
        private void ShowError(string errorMessage)
        {
            if (this.audio != null && Q("#play_audio").BoolValue)
            {
                this.audio.Play("f");
            }
            this.Alert(errorMessage);
        }


        /// <summary>
        /// Refreshes the print records with the current query and reapplies the same mask colouring
        /// as loadPrintRecord, because a refresh redraws the rows.
        /// </summary>
        private void pickOrderListRefresh()
        {
            Q("#pick_order_list").DbRefresh();
            foreach (Element e in Q("#pick_order_list").Rows())
            {
                int mask = e.GetData("mask", 0);
                if ((mask & 1) != 0)
                    e.Child(1).SetStyleAttr("background", "green");
                else if ((mask & 4) != 0)
                    e.Child(1).SetStyleAttr("color", "green");
            }
        }

        [Command("#select_zone_assistant")]
        private void OnlClickSelectZoneAssistant()
        {

            // At least one row must be selected, but only the id of the row returned by
            // SelectedRow is reassigned.
            List<int> identicalGoodsListID = this.identicalGoodsList.SelectedRowsId(false);
            if (identicalGoodsListID == null || identicalGoodsListID.Count() == 0)
            {
                this.Alert("请选择要重新分配的策略");
                return;
            }
            Element tr = this.identicalGoodsList.SelectedRow();
            int id = tr.RecId();
            ZoneSelectParams zoneSelectParams = new ZoneSelectParams
            {
                WarehouseId = Q("#warehouse_id").IntegerValue
            };
            // The zone dialog gets the toolbar warehouse. On OK it fills ZoneId, which is then
            // saved as the strategy's manual zone, and the list is reloaded.
            if (this.DoModal<ZoneSelectWindow, ZoneSelectParams>(null, zoneSelectParams, null) != IDOK)
            {
                return;
            }
            int zoneId = zoneSelectParams.ZoneId;
            DB.Call("wms.PrePackage.chooseZoneManual", id, zoneId);
            this.identicalGoodsList.DbRefresh();
        }
    }
}
