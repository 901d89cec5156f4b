/*
 * Drives the window for creating, editing or viewing a stock transfer order between two
 * warehouses. The user picks a source warehouse, a target warehouse and a transfer mode, searches
 * stock in the source warehouse into #stock_goods_list, and fills the detail list
 * #select_goods_list by adding rows, scanning barcodes, importing files, expanding suites or
 * pulling in a stock-in order. The adding and editing handlers keep num and num2 linked through
 * unit_ratio, recolour rows with CheckStockAvalable and refresh #transfer_count with
 * UpdateTransferCount. OrderSave checks warehouses, per-row stock limits and in-prices, can stop
 * on an error list, and then creates or updates the order, storing the new id in transferId.
 * Instance fields carry state between handlers, such as the last edited field, cached per-spec
 * weights and the specs whose scan warnings were dismissed.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using System.Linq;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// The attribute binds the class to its HTML view and sets the caption, window styles and the
    /// 1200 by 640 size. BaseWindow&lt;int&gt; supplies args, which OnLoad reads as the id of the
    /// transfer to open. An args of 0 starts a new, empty order.
    /// </summary>
    [Window(View = "stock/stock_transfer/stock_transfer.html", Title = "调拨开单", Style = Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_MAXIMIZEBOX | Htmlayout.Style.WS_MINIMIZEBOX, Width = 1200, Height = 640)]
    class StockTransferWindow : BaseWindow<int>
    {
        /// <summary>
        /// Id of the order held in the window. At 0, OrderSave creates a new order; otherwise it
        /// updates this one. A successful create stores the returned id here, and OnReset sets it
        /// back to 0.
        /// </summary>
        private int transferId;
        /// <summary>
        /// Last confirmed source warehouse. OnFromWarehouseChange writes it back into the select
        /// when the user declines to clear the detail list, so it must hold the previous value
        /// until the change is accepted.
        /// </summary>
        private int fromWarehouseId;
        /// <summary>
        /// Last confirmed target warehouse. It is restored into the select when a target change is
        /// cancelled, and ToWarehouseChange saves it to local config as the default for the next
        /// new order.
        /// </summary>
        private int toWarehouseId;
        /// <summary>
        /// Cached value of #sel_transfer_mode. OnSearch and the spec-code search choose their query
        /// by it, and OnTransferModeChange writes it back into the select when the user cancels a
        /// mode change.
        /// </summary>
        private int transferMode;
        /// <summary>
        /// State of the group-by-position checkbox. It is loaded from local config in OnLoad, and
        /// OnSelectChangeGoodsLabels saves it again on every toggle.
        /// </summary>
        private bool position = true;
        /// <summary>
        /// True when the user holds the cost-price field right. When false, fieldRightJudge
        /// overwrites the price cells with a placeholder and OrderSave sends null prices, so that
        /// placeholder text never reaches the server.
        /// </summary>
        private bool fieldRight;                        
        /// <summary>
        /// Non-modal error list opened by the file imports. OnUnload closes it, and OrderSave calls
        /// OnUnload after a successful save.
        /// </summary>
        private ErrorListWindow errorWin;
        /// <summary>
        /// Pairs of spec_id and defect for which the user pressed continue in the scan warning.
        /// checkTransferNum skips its checks for these pairs. updateShowList removes an entry when
        /// its row is deleted, and clearing the list or a reset empties it.
        /// </summary>
        private List<Dictionary<string, object>> noShowList = new List<Dictionary<string, object>>();

        /// <summary>
        /// UID of the detail-list field that last lost focus. OnApply looks the element up again by
        /// this UID to find which column and value to copy to other rows.
        /// </summary>
        private uint lastChangeUid;
        /// <summary>
        /// Maps an error sequence number shown in OrderSave's error list to its detail row. The
        /// delete button in unblockErrorHandle uses it to destroy the row, and OrderSave clears it
        /// once the dialog closes.
        /// </summary>
        private Dictionary<int, Element> errorGoodsMap = new Dictionary<int, Element>();

        /// <summary>
        /// When this and allowOutSameGoods are both true, rows are matched by spec, batch, expiry,
        /// defect and source position. A new line then merges only into an identical row. Otherwise
        /// spec and defect alone decide the match, so different batches merge into one row.
        /// </summary>
        protected bool allowInSameGoods;
        /// <summary>
        /// Read from the stockout_same_goods config. It works only together with allowInSameGoods,
        /// as described above.
        /// </summary>
        protected bool allowOutSameGoods;

        /// <summary>
        /// Scan feedback sound. OnClickBarcode plays "s" after a successful scan and "f" on each
        /// rejection. The error-list paths also play "f". Each call is guarded by a null check.
        /// </summary>
        protected WaveOut audio;
        /// <summary>
        /// Spec of the last scanned barcode. OnClickBarcode sets it before calling
        /// checkTransferNum, which compares noShowList against it. handleErrorList stores it when
        /// the user chooses continue.
        /// </summary>
        private int specId;
        /// <summary>
        /// Defect flag paired with specId for the same noShowList lookup and store. OnReset sets
        /// both back to 0.
        /// </summary>
        private int defect;
        /// <summary>
        /// Per-unit weight for each spec_id, taken the first time CheckStockAvalable sees a row of
        /// that spec. The row's weight cell is then overwritten with num × unit weight. The cache
        /// keeps the unit value so later quantity changes do not multiply an already multiplied
        /// total.
        /// </summary>
        private Dictionary<int, decimal> weightMap = new Dictionary<int, decimal>();
        /// <summary>
        /// Per-unit volume for each spec_id, filled and used in the same way as weightMap.
        /// </summary>
        private Dictionary<int, decimal> volumeMap = new Dictionary<int, decimal>();

        /// <summary>
        /// True unless the config stockout_transfer_uncheck_avaliable_num is set. When true, both
        /// available stock and sendable stock cap the transfer quantity. When false, only
        /// available_send_num caps it.
        /// </summary>
        private bool checkAvaliableNum;
        /// <summary>
        /// Remembers that some target warehouse options were hidden by the source-type filter, so
        /// that a later source change can show all of them again.
        /// </summary>
        private bool isHiddenWarehouse;
        /// <summary>
        /// Set when the move_order_strong_reserve_open config contains "2". OrderSave then also
        /// checks position_available_num, but only in position transfer mode.
        /// </summary>
        private bool showPositionInput;
        public StockTransferWindow()
        {
        }
        /// <summary>
        /// Reads the configuration first, then sets up either an existing order (args not 0) or a
        /// new one. After that it attaches the stock query that matches the mode, sets the batch
        /// filter, totals, contact fields and price-cell states. The mode is read from the select
        /// only after the order is bound, so an edited order uses its saved mode.
        /// </summary>
        protected override void OnLoad()
        {
            this.audio = ControlUtils.LoadStdWave(this, "sfn", true);
            // A single batch read of the five configuration keys. The later reads use cfg instead
            // of querying each key on its own.
            var cfg = DB.Cfg.GetBatch("stock_transfer_to_warehouse_all",
                                      "stockin_same_goods",
                                      "stockout_same_goods",
                                      "stockout_transfer_uncheck_avaliable_num",
                                      "move_order_strong_reserve_open");
            // This is a substring test on the stored text. A value of "2" or "1,2" turns the
            // position input on; "1" does not.
            var reserve = cfg.GetValue("move_order_strong_reserve_open", string.Empty).ToString();
            if (reserve.Contains("2"))
            {
                this.showPositionInput = true;
            }
            // The config value is negated: when the "uncheck" option is set, the available-stock
            // check is turned off.
            this.checkAvaliableNum = !cfg.GetValue("stockout_transfer_uncheck_avaliable_num", false).ToBool();
            var showAll = cfg.GetValue("stock_transfer_to_warehouse_all", false).ToBool();
            if (showAll)
            {
                // Only when the config asks for all warehouses is the target select rebound to the
                // transferList source. Otherwise it keeps the options that come with the view.
                Q("#to_warehouse_id").DbBindSelect("setting.Warehouse.transferList");
            }
            // Defaults of 0 mean no warehouse was remembered. The later selects, saves and barcode
            // checks treat 0 as "none chosen".
            this.fromWarehouseId = LDB.Cfg.Get("stock_transfer_from_warehouse_id", 0);
            this.toWarehouseId = LDB.Cfg.Get("stock_transfer_to_warehouse_id", 0);
            this.position = LDB.Cfg.Get("stock_transfer_position", false);
            //单据编辑模式，还原单据数据
            if (this.args != 0)
            {
                // Binds the header and the detail rows of the existing order, which is why the
                // mode and warehouse selects are locked right after: the bound rows belong to
                // them.
                this.transferId = this.args;
                var basicData = DB.Row("wms.stocktransfer.Edit.getTransfer", this.transferId);
                Q("#basic_info").Bind(basicData, "transfer_id", "wms.stocktransfer.Edit.getTransfer");
                Q("#select_goods_list").DbBind("wms.stocktransfer.Edit.getTransferDetail", this.transferId);
                Q("#sel_transfer_mode").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                Q("#from_warehouse_id").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                Q("#to_warehouse_id").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                // A status of 20 keeps the order editable. Any other status switches the window to
                // read-only: fields, buttons, each detail row and the barcode edit are disabled,
                // and the view-only blocks are shown.
                var isEditable = basicData["status"].ToInteger(); //等于20是编辑模式，否则是查看模式
                if (isEditable != 20)
                {
                    this.SetTitle("查看调拨单");
                    ForEach(e => e.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true), "#basic_info,#btn_save,#btn_submit,#btn_reset,#select_goods_list > *, #edt_barcode");
                    ForEach(e => e.SetStyleAttr("display", "none", true), ".edit_show");
                    ForEach(e => e.SetStyleAttr("display", "block", true), ".edit_not_show,.div_not_show");
                }
                else
                {
                    this.SetTitle("编辑调拨单");
                    ForEach(e => e.SetStyleAttr("display", "none", true), ".edit_not_show");
                    // Rows whose unit name is "无" get a disabled unit select and a ratio of 1.00,
                    // so num2 always equals num. The same rule is applied to rows added later by
                    // OnClickAdd and OnClickBarcode.
                    foreach (var e in Q("#select_goods_list").Rows())
                    {
                        var unitName = e.Field("unit_name").StringValue;
                        if (unitName.Equals("无"))
                        {
                            e.Field("unit_id").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                            e.Field("unit_ratio").SetValue("1.00", true);
                        }
                    }
                }
                // Seeds #transfer_count from the goods count bound with the order header.
                this.Q("#transfer_count").SetValue(this.Q("#edt_goods_count").Value, true);
                // Colours each loaded row against the stock figures as they are now, since stock
                // may have changed since the order was saved.
                this.CheckStockAvalableByImport();
                // The reset button is hidden for an existing order because OnReset would set
                // transferId to 0 and detach the window from it.
                this.Q("#btn_reset").SetStyleAttr("display", "none", true);
                this.Maximize();
            }
            else
            {
                // New order: preselects the warehouses remembered in local config, or none when
                // they are 0.
                Q("#from_warehouse_id").SetValue(fromWarehouseId, true);
                Q("#to_warehouse_id").SetValue(toWarehouseId, true);

                // Attaches the detail query to the list without binding any rows, leaving it empty
                // for a new order.
                Q("#select_goods_list").Xcall("attach", "wms.stocktransfer.Edit.getTransferDetail");
            }
            Q("#group_by_position").SetValue(position, true);
            //调入单允许出现相同货品明细
            this.allowInSameGoods = cfg.GetValue("stockin_same_goods", false).ToBool();
            //允许相同的货品(相同的批次日期的情况下)合并在同一行
            this.allowOutSameGoods = cfg.GetValue("stockout_same_goods", false).ToBool();

            this.transferMode = Q("#sel_transfer_mode").IntegerValue;
            this.fieldRight = ModelUtils.HasFieldRight(FIELD_RIGHT.COST_PRICE, false);
            // Attaches the stock query for the current mode. A mode value outside the three cases
            // attaches nothing.
            switch (this.transferMode)
            {
                case (int)TRANSFER_MODE.TRANSFER_BY_SPEC: Q("#stock_goods_list").Xcall("attach", "wms.stocktransfer.Edit.queryBySpec"); break;
                case (int)TRANSFER_MODE.TRANSFER_BY_POSITION: Q("#stock_goods_list").Xcall("attach", "wms.stocktransfer.Edit.queryByPosition"); break;
                case (int)TRANSFER_MODE.TRANSFER_BY_BATCH: Q("#stock_goods_list").Xcall("attach", "wms.stocktransfer.Edit.queryByDetail"); break;
            }
            // Batch mode shows the batch number and expiry filters and removes the body's detail
            // attribute. Other modes hide them and set the attribute. In both branches the three
            // filter values are cleared so old criteria do not carry over.
            if (this.transferMode == (int)TRANSFER_MODE.TRANSFER_BY_BATCH)
            {
                Q("body").RemoveAttr("detail", true);
                Q("#show_batch_expire").SetStyleAttr("display", "block", true);
                Q("#batch_no").SetValue(string.Empty, true);
                Q("#expire_from").SetValue(string.Empty, true);
                Q("#expire_to").SetValue(string.Empty, true);
            }
            else
            {
                Q("body").SetAttr("detail", string.Empty, true);
                Q("#show_batch_expire").SetStyleAttr("display", "none", true);
                Q("#batch_no").SetValue(string.Empty, true);
                Q("#expire_from").SetValue(string.Empty, true);
                Q("#expire_to").SetValue(string.Empty, true);
            }
            // 查询按钮的快捷键和添加按钮的快捷键冲突，增加查询过滤条件
            Q("#btn_add").SetAttr("btn_add_not_show", string.Empty, true);
            // Sums num over every detail row.
            this.UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
            // Runs the target-warehouse setup without the confirm prompt: it fills contact fields
            // for a new order and saves the target to local config.
            this.ToWarehouseChange();
            // In-prices stay editable only when stock_transfer_diff_price is non-zero and the user
            // holds the cost-price right.
            if (DB.Cfg.Get("stock_transfer_diff_price", 0) == 0 || !this.fieldRight)
            {
                Q("#select_goods_list").Rows().ForEach(tr => tr.Field("in_price").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true));
            }
            this.fieldRightJudge();
        }
        /// <summary>
        /// Closes the import error list if one is open. OrderSave calls this directly after a
        /// successful save, so the list also closes then.
        /// </summary>
        protected override void OnUnload()
        {
            //当错误列表存在的时候，将错误列表关闭
            if (this.errorWin != null)
            {                
                this.errorWin.EndDialog(IDOK);
            }
        }
        #region 下拉事件处理
        /// <summary>
        /// ChildrenCount counts the header row too, so a count above 1 means at least one detail
        /// row exists and would be lost. If the user declines, the select gets the cached mode back
        /// and nothing else changes.
        /// </summary>
        [SelectChanged("#sel_transfer_mode")]
        void OnTransferModeChange()
        {
            if (Q("#select_goods_list").ChildrenCount > 1)
            {
                if (this.Confirm("更改调拨方案之后, 需要重新选择调拨的货品, 是否继续?", ControlUtils.StdCaption()))
                {
                    Q("#select_goods_list").ListViewClear();
                }
                else
                {
                    Q("#sel_transfer_mode").SetValue(this.transferMode, true);
                    return;
                }
            }
            // The new mode is stored only after the list was cleared or was already empty.
            this.transferMode = Q("#sel_transfer_mode").IntegerValue;
            if (this.transferMode == (int)TRANSFER_MODE.TRANSFER_BY_BATCH)
            {
                Q("body").RemoveAttr("detail", true);
                Q("#show_batch_expire").SetStyleAttr("display", "block", true);
                Q("#batch_no").SetValue(string.Empty, true);
                Q("#expire_from").SetValue(string.Empty, true);
                Q("#expire_to").SetValue(string.Empty, true);
            }
            else
            {
                Q("body").SetAttr("detail", string.Empty, true);
                Q("#show_batch_expire").SetStyleAttr("display", "none", true);
                Q("#batch_no").SetValue(string.Empty, true);
                Q("#expire_from").SetValue(string.Empty, true);
                Q("#expire_to").SetValue(string.Empty, true);
            }
            // Without a source warehouse there is nothing to search, so the filters are switched
            // but the stock list is not refreshed.
            var warehouseId = Q("#from_warehouse_id").IntegerValue;
            if (0 == warehouseId)
                return;
            this.OnSearch();
            this.UpdateTransferCount(string.Empty, "reset");
        }

        /// <summary>
        /// Same confirm-or-restore guard as a mode change. Once accepted, the new source is cached,
        /// the stock list is searched and the choice is saved to local config. It then filters the
        /// target options by the source option's data-type.
        /// </summary>
        [SelectChanged("#from_warehouse_id")]
        void OnFromWarehouseChange(Element e)
        {
            if (Q("#select_goods_list").ChildrenCount > 1)
            {
                if (this.Confirm("更改调出仓库之后, 需要重新选择调拨的货品, 是否继续?", ControlUtils.StdCaption()))
                {
                    Q("#select_goods_list").ListViewClear();
                }
                else
                {
                    Q("#from_warehouse_id").SetValue(fromWarehouseId, true);
                    return;
                }
            }
            this.fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
            this.OnSearch();
            var warehouseId = Q("#from_warehouse_id").IntegerValue;
            LDB.Cfg["stock_transfer_from_warehouse_id"] = warehouseId;
            UpdateTransferCount(string.Empty, "reset");

            //当调出方是门店时，调入方只能是门店
            if (null != e)
            {
                // Reads the data-type of the option now selected in the source select. The branch
                // is skipped when no option carries that value.
                var val = e.GetValue();
                if (e.Exists($"option[value={val}]"))
                {
                    var type = ElementExtension.GetData(e.Q($"option[value={val}]"), "type", 0).ToInteger();
                    // For data-type 4, every target option with a different type is hidden. If the
                    // current target is not among the visible ones, the target is set to 0 and
                    // handled like a user change.
                    if (type == 4)
                    {
                        var toWarehouseVal = Q("#to_warehouse_id").GetValue().ToInteger();
                        var isExist = false;
                        // Walks all target options. isExist becomes true only when the currently
                        // selected target has the same type and therefore stays visible.
                        ForEach(element =>
                        {
                            if (null == element) return;
                            var v = element.AttrInt("value", 0).ToInteger();
                            var t = ElementExtension.GetData(element, "type", 0);
                            if (t == type)
                            {
                                element.SetStyleAttr("display", "block", true);
                                if (toWarehouseVal == v)
                                    isExist = true;
                            }
                            else
                            {
                                element.SetStyleAttr("display", "none", true);
                                if (!isHiddenWarehouse)
                                    isHiddenWarehouse = true;
                            }
                        }, $"#to_warehouse_id option");

                        if (!isExist)
                        {
                            Q("#to_warehouse_id").SetValue(0, true);
                            OnToWarehouseChange();
                        }
                    }
                    else if (isHiddenWarehouse)
                    {
                        // A source of any other type undoes an earlier filter by showing all
                        // target options again.
                        Q("#to_warehouse_id").A("option").ForEach(o => o.SetStyleAttr("display", "block", true));
                        isHiddenWarehouse = false;
                    }
                }
            }
        }
        /// <summary>
        /// Called from OnLoad and after a confirmed target change. It caches the target id, fills
        /// contact and address fields from the warehouse row, and saves the id to local config. It
        /// also resets #transfer_count to 0.
        /// </summary>
        private void ToWarehouseChange()
        {
            this.toWarehouseId = Q("#to_warehouse_id").IntegerValue;
            if (this.toWarehouseId > 0)
            {
                var toWarehouseId = DB.Row("setting.Warehouse.getSimple", this.toWarehouseId);
                // A non-empty mobile number replaces telno in the fetched row before binding, so
                // the phone field shows the mobile when one exists.
                var mobile = (string)toWarehouseId["mobile"];
                if (!string.IsNullOrEmpty(mobile))
                {
                    toWarehouseId["telno"] = mobile;
                }
                // Contact fields are filled only for a new order. An edited order keeps the
                // contact data it was saved with.
                if (this.args == 0)
                {
                    Q("#basic_info").Bind(toWarehouseId, new[] { "contact", "telno", "province", "city", "district", "address" });
                }
            }
            else
            {
                // No target selected (0): the six contact and address fields are emptied.
                Q("#basic_info").Field("contact").SetValue(string.Empty, true);
                Q("#basic_info").Field("telno").SetValue(string.Empty, true);
                Q("#basic_info").Field("province").SetValue(string.Empty, true);
                Q("#basic_info").Field("city").SetValue(string.Empty, true);
                Q("#basic_info").Field("district").SetValue(string.Empty, true);
                Q("#basic_info").Field("address").SetValue(string.Empty, true);
            }
            LDB.Cfg["stock_transfer_to_warehouse_id"] = this.toWarehouseId;
            this.UpdateTransferCount(string.Empty, "reset");
        }
        /// <summary>
        /// Same confirm-or-restore guard as the other selects, using the cached toWarehouseId. Once
        /// accepted, it runs ToWarehouseChange.
        /// </summary>
        [SelectChanged("#to_warehouse_id")]
        void OnToWarehouseChange()
        {
            if (Q("#select_goods_list").ChildrenCount > 1)
            {
                if ((this.Confirm("更改调入仓库之后, 需要重新选择调拨的货品, 是否继续?", ControlUtils.StdCaption())))
                {
                    Q("#select_goods_list").ListViewClear();
                }
                else
                {
                    Q("#to_warehouse_id").SetValue(this.toWarehouseId, true);
                    return;
                }
            }
          this.ToWarehouseChange();
        }
        #endregion
        #region 工具栏事件处理
        /**
         * 综合查询
         */
        [Htmlayout.Click("#btn_search")]
        void OnSearch()
        {
            // Collects every [qp] input inside .flat_bar as query parameters. The source warehouse
            // id is passed as a separate argument.
            var search_param = this.ToQueryParam(".flat_bar", "[qp]");
            var warehouse_id = Q("#from_warehouse_id").Value;
            if (warehouse_id == null)
            {
                this.Alert("请选择仓库");
                return;
            }
            // The mode picks one of three paged queries, the same ones OnLoad attaches. An
            // unexpected mode leaves the list unchanged.
            switch (this.transferMode)
            {
                case (int)TRANSFER_MODE.TRANSFER_BY_SPEC:
                    Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryBySpec", search_param, warehouse_id);
                    break;
                case (int)TRANSFER_MODE.TRANSFER_BY_POSITION:
                    Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryByPosition", search_param, warehouse_id);
                    break;
                case (int)TRANSFER_MODE.TRANSFER_BY_BATCH:
                    Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryByDetail", search_param, warehouse_id);
                    break;
            }
            // Fresh rows show real prices again, so the placeholder is reapplied after each bind.
            this.fieldRightJudge();
            // 查询按钮的快捷键和添加按钮的快捷键冲突，增加查询过滤条件
            Q("#btn_add").SetAttr("btn_add_not_show", string.Empty, true);
        }
        //根据权限判断是否查看成本价
        void fieldRightJudge()
        {
            // Returns at once when the user holds the right. Otherwise source rows get the
            // placeholder in out_price and detail rows get it in in_price. OrderSave later sends
            // nulls instead of these texts.
            if (fieldRight == true) return;
            var source = Q("#stock_goods_list").Rows();
            var target = Q("#select_goods_list").Rows();
            if (source != null && source.Count() > 0)
                source.ForEach(e => e.Field("out_price").SetValue("无权限", true));
            if (target != null && target.Count() > 0)
                target.ForEach(e => e.Field("in_price").SetValue("无权限", true));
        }
        /**
         * 按商家编码查询
         */
        [Htmlayout.MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            // Asks for a single spreadsheet column of spec codes, each at most 39 characters.
            var importParams = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39
            };
            var result = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, importParams);
            if (IDOK == result)
            {
                var search_param = this.ToQueryParam(".flat_bar", "[qp]");
                // The imported codes go in as no_list, tagged as spec_no, on top of the usual
                // filter-bar parameters. The warehouse is checked only after the import dialog
                // closes.
                search_param.Add("no_list", importParams.ColumnData);
                search_param.Add("no_list_type", "spec_no");

                var warehouse_id = Q("#from_warehouse_id").Value;
                if (warehouse_id == null)
                {
                    this.Alert("请选择仓库");
                    return;
                }
                switch (this.transferMode)
                {
                    case (int)TRANSFER_MODE.TRANSFER_BY_SPEC:
                        Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryBySpec", search_param, warehouse_id);
                        break;
                    case (int)TRANSFER_MODE.TRANSFER_BY_POSITION:
                        Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryByPosition", search_param, warehouse_id);
                        break;
                    case (int)TRANSFER_MODE.TRANSFER_BY_BATCH:
                        Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryByDetail", search_param, warehouse_id);
                        break;
                }
                this.fieldRightJudge();
                // 查询按钮的快捷键和添加按钮的快捷键冲突，增加查询过滤条件
                Q("#btn_add").SetAttr("btn_add_not_show", string.Empty, true);
            }
        }
        #endregion
        #region 货品数量变化时数据交互处理
        /// <summary>
        /// Fires for any field in a detail row, including remark. It records only the element's UID
        /// for OnApply.
        /// </summary>
        [Htmlayout.LostFocus("#select_goods_list > tr  [field]")]
        void OnLostFocus(Element el)
        {
            this.lastChangeUid = el.UID;
        }
        /// <summary>
        /// Copies the last edited value to every detail row.
        /// </summary>
        [Htmlayout.Click("#btn_apply_all")]
        void OnApplyToAll()
        {
            var selector = "#select_goods_list>tr:not(.header)";
            this.OnApply(selector);
        }
        [Htmlayout.MouseClick("#btn_apply_selected")]
        void OnApplySelected()
        {
            // Copies the last edited value only to the checked rows. Q returns null when none are
            // checked, which triggers the prompt.
            var selector = "#select_goods_list>tr:checked:not(.header)";//获取选中行
            if (this.Q(selector) == null)
            {
                this.Alert("请先选中行！");
                return;
            }
            this.OnApply(selector);
        }

        /// <summary>
        /// Finds the last edited field by its UID and reads its field name. It returns silently
        /// unless the field is num, num2 or remark. The value is copied into the same field of each
        /// target row. For num and num2 the matching handler then recomputes the linked quantity
        /// and checks stock per row, so 5 in num gives each row its own num2 from its own ratio.
        /// </summary>
        private void OnApply(string selector)
        {
            // The element is gone, for example after the rows were rebound, so there is nothing to
            // copy.
            var goodsNumEl = Element.ElementByUID(Hwnd(true), this.lastChangeUid);
            if (goodsNumEl == null)
                return;
            var key = goodsNumEl.Attr("field");
            if (string.IsNullOrEmpty(key))
                return;
            string[] arr = new string[] { "num", "num2", "remark" };
            if (!arr.Contains(key))
            {
                return;
            }
            var val = goodsNumEl.Value;
            this.ForEach(e => e.SetValue(val, true), $"{selector} [field={key}]");
            //计算调拨数量
            NumChange change = null;
            // Remark has no linked quantity, so change stays null and only the copied text and the
            // total are updated.
            switch (key)
            {
                case "num": change = OnNumChange; break;
                case "num2": change = OnNum2Change; break;
            }
            if (change != null)
            {
                ForEach(element =>
                {
                    change(element);
                    var tr = element.SelectParent("tr");
                    CheckStockAvalable(tr);
                }, selector);
            }
            this.UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }

        /// <summary>
        /// Derives num2 = num / unit_ratio; for example num 24 with ratio 12 gives num2 2. The
        /// stock check reads only num and can run before num2 is written. The total of all rows is
        /// recomputed afterwards.
        /// </summary>
        [Htmlayout.EditValueChanged("[field=num]")]
        void OnNumChange(Element e)
        {
            var tr = e.SelectParent("tr");
            this.CheckStockAvalable(tr);
            var numEl = tr.Field("num");
            var num2El = tr.Field("num2");
            var unitRatioEl = tr.Field("unit_ratio");
            num2El.SetValue((numEl.Value.ToDecimal(0) / unitRatioEl.Value.ToDecimal(0)).ToGoodsTrimNum(), true);
            this.UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }
        /// <summary>
        /// Saves the group-by-position checkbox to local config as soon as it changes.
        /// </summary>
        [ButtonStateChanged("#group_by_position")]
        void OnSelectChangeGoodsLabels()
        {
            if (Q("#group_by_position").Value != null)
            {
                LDB.Cfg["stock_transfer_position"] = Q("#group_by_position").Value;
            }
        }

        /// <summary>
        /// An in-price edit is copied to each detail row with the same spec and defect. OrderSave
        /// rejects such groups when their prices differ. Only rows whose price differs are written,
        /// so when the handler runs again for those rows it finds nothing left to change.
        /// </summary>
        [Htmlayout.EditValueChanged("[field=in_price]")]
        void OnInPriceChange(Element e)
        {
            var tr = e.SelectParent("tr");
            var inPrice = tr.Field("in_price").DecimalValue;
            var specId = tr.GetData("spec_id", 0);
            var defect = tr.GetData("defect", 0);
            //同一orderId在调入价发生变化后, 都需要更新到一起
            foreach (var temp in Q("#select_goods_list").Rows())
            {
                if (temp.GetData("spec_id", 0).Equals(specId))
                {
                    if (temp.GetData("defect", 0).Equals(defect))
                    {
                        if (temp.Field("in_price").DecimalValue.CompareTo(inPrice) != 0)
                            temp.Field("in_price").SetValue(inPrice, true);
                    }
                }
            }
        }

        /// <summary>
        /// Derives num = num2 × unit_ratio, so num2 2 with ratio 12 gives num 24. The stock check
        /// runs after num is written because it reads num.
        /// </summary>
        [Htmlayout.EditValueChanged("[field=num2]")]
        void OnNum2Change(Htmlayout.Element e)
        {
            var tr = e.SelectParent("tr");
            var numEl = tr.Field("num");
            var num2El = tr.Field("num2");
            numEl.SetValue(((num2El.Value.ToDecimal(0)) * (tr.Field("unit_ratio").Value.ToDecimal(0))).ToGoodsNum(), true);
            this.CheckStockAvalable(tr);
            this.UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }
        /**
         * 检查库存是否足够[可用库存]
         * @param {Element} tr - 调拨单列表中的一行
         * @return {Boolean} - 是否满足调拨量(调拨数量<=可用库存)
         */
        bool CheckStockAvalable(Element tr)
        {
            // A missing row counts as passing, so callers may pass a failed lookup.
            if (tr == null)
                return true;
            var usedNum = tr.Field("num").Value.ToDecimal(0);//调拨数量
            var avaliableNum = tr.Field("avaliable_num").Value.ToDecimal(0);//可用库存
            var specId = tr.GetData("spec_id", 0);
            var itemWeight = tr.Field("weight").DecimalValue;
            var itemVolume = tr.Field("volume").DecimalValue;
            // The first call for a spec stores the row's weight and volume as unit values. Rows
            // are bound with per-unit figures, and this call then overwrites them with totals. For
            // example a unit weight of 0.5 and num 3 gives 1.5; a later num of 4 gives 2.0 from
            // the cache, not 4 × 1.5.
            if (!this.weightMap.ContainsKey(specId))
            {
                this.weightMap.Add(specId, itemWeight);
                this.volumeMap.Add(specId, itemVolume);
            }
            //明细已存在重量直接取记录，否则重新设置
            var weight = this.weightMap[tr.GetData("spec_id", 0)];
            var itemVolumeNew = this.volumeMap[tr.GetData("spec_id", 0)];
            tr.Field("weight").SetValue((tr.Field("num").Value.ToDecimal(0) * weight).Round(4), true);
            tr.Field("volume").SetValue((tr.Field("num").Value.ToDecimal(0) * itemVolumeNew).Round(4), true);
            var available_send_num = tr.Field("available_send_num").Value.ToDecimal(0);//考虑在途部分的可发库存

            // Sendable stock always caps num; available stock caps it only when checkAvaliableNum
            // is set. For example available 10, sendable 8 and num 9 fails on sendable stock. A
            // failing row turns red and gets the overload_stock_num marker, which OnClickUpdateNum
            // looks for.
            if ((checkAvaliableNum && usedNum > avaliableNum) || usedNum > available_send_num)
            {
                tr.SetStyleAttr("background", "red", true);
                tr.SetAttr("overload_stock_num", string.Empty, true);
                return false;
            }
            tr.SetStyleAttr("background", "white", true);
            return true;
        }
        /// <summary>
        /// 库存检查不通过的货品高亮显示，根据导入情况
        /// </summary>
        bool CheckStockAvalableByImport()
        {
            // Runs the check on every detail row instead of stopping at the first failure, so each
            // row gets its colour. Returns false when any row failed, and true for an empty list.
            bool checkedSuc = true;
            var list = A("#select_goods_list > tr:not(.header)");
            if (list == null)
                return true;
            list.ForEach(tr => { if (!CheckStockAvalable(tr)) checkedSuc = false; });
            return checkedSuc;
        }
        //单击查询结果的任意一行, 如果该行被选中, 激活添加按钮
        [Htmlayout.MouseClick("#stock_goods_list")]
        void OnClickStockGoodsList()
        {
            // The add button is enabled only when a search row is checked. Search, refresh and
            // OnLoad set the attribute that disables it again.
            var checkedTr = Q("#stock_goods_list > tr:checked");
            if (checkedTr != null)
            {
                Q("#btn_add").RemoveAttr("btn_add_not_show", true);
            }
        }
        #endregion

        #region 按钮事件处理
        /**
         * 刷新查询结果
         */
        [Htmlayout.Command("#mnu_refresh")]
        void OnClickRefresh()
        {
            // Re-runs the current stock query with its last parameters and then reapplies the
            // price placeholder.
            Q("#stock_goods_list").DbRefresh();
            this.fieldRightJudge();
            // 查询按钮的快捷键和添加按钮的快捷键冲突，增加查询过滤条件
            Q("#btn_add").SetAttr("btn_add_not_show", string.Empty, true);
        }
        /**
         * 添加制定仓库中可调拨的货品信息
         */
        [DblClickTR("#stock_goods_list")]
        [Htmlayout.Click("#btn_add")]
        [Htmlayout.Command("#mnu_add")]
        void OnClickAdd()
        {
            // Moves the checked search rows into the detail list, adding 1 to a matching row or
            // appending a new row with num 1. A target warehouse is required first, since the
            // transfer needs somewhere to go.
            if (Q("#stock_goods_list > tr:checked") == null) return;
            this.toWarehouseId = Q("#to_warehouse_id").Value.ToInteger();
            if (0 == this.toWarehouseId)
            {
                this.Alert("请选择目标仓库");
                return;
            }
            Element lastTr = null;
            // The return inside this lambda skips only the current row. A checked row without
            // stock raises an alert, and the other checked rows are still added.
            ForEach(element =>
            {
                if (element.Field("stock_num").Value.ToDecimal(0) <= 0)
                {
                    //该货品可用库存小于零
                    this.Alert("无库存，无法调拨");
                    return;
                }
                // Copies the named values of the search row, including prices and position data,
                // for binding into a new detail row.
                var goodsData = element.Fields(true, "spec_id", "batch_id", "batch_no", "weight", "volume", "expire_date", "brand_id",
                    "spec_no", "goods_no", "goods_name", "short_name", "goods_brand", "defect", "spec_code", "spec_name", "barcode", "stock_num", "avaliable_num",
                    "available_send_num", "base_unit_id",
                    "unit_id", "unit_name", "aux_unit_name", "unit_ratio", "from_position_id", "from_position_no",
                    "out_price", "in_price", "position_available_num");
                var specId = element.GetData("spec_id", 0);
                //特要添加是否残品添加逻辑 adapter需要用到该参数
                var defect = element.GetData("defect", 0);
                var batch_id = element.GetData("batch_id", 0);
                var expire_date = element.GetData("expire_date", string.Empty);
                var unit_ratio = element.Field("unit_ratio").Value.ToDecimal(0);
                var from_position_id = element.GetData("from_position_id", 0);
                Element tr = null;
                // Matching follows the allowInSameGoods/allowOutSameGoods rule: the full batch,
                // expiry, defect and position key, or spec and defect only.
                if (allowInSameGoods && allowOutSameGoods)
                {
                    tr = Q("#select_goods_list").Q($"tr[data-spec_id='{specId}'][data-batch_id='{batch_id}'][data-expire_date='{expire_date}'][data-defect='{defect}'][data-from_position_id='{from_position_id}']");
                }
                else
                {
                    tr = Q("#select_goods_list").Q($@"tr[data-spec_id='{specId}'][data-defect='{defect}']");
                }
                // A matching row gets num + 1 and a recomputed num2; num 3 with ratio 2 becomes
                // num 4 and num2 2. It is then checked against stock.
                if (tr != null)
                {
                    var numEl = tr.Q("edit[field='num']");
                    numEl.SetValue(numEl.DecimalValue + 1, true);
                    tr.Field("num2").SetValue(
                         (numEl.Value.ToDecimal(0) / tr.Field("unit_ratio").Value.ToDecimal(0)).ToGoodsTrimNum(),
                         true);
                    this.CheckStockAvalable(tr);
                    lastTr = tr;
                }
                else
                {
                    //新增
                    var newTr = Q("#select_goods_list_template > tr").Clone().AppendTo(Q("#select_goods_list"), true);
                    var goods = goodsData;
                    // A new row starts at num 1 and num2 = 1 / unit_ratio, and has no target
                    // position yet.
                    goods["num"] = 1;
                    goods["num2"] = (1 / unit_ratio.ToDecimal(0)).ToGoodsTrimNum();
                    goods["to_position_no"] = string.Empty;
                    // Binds with the spec-query adapter name whatever the current mode is.
                    newTr.Bind(goods, string.Empty, "wms.stocktransfer.Edit.queryBySpec");
                    newTr.SetData("to_position_id", 0, true);
                    var unitName = newTr.Field("unit_name").StringValue;
                    if (unitName.Equals("无"))
                    {
                        newTr.Field("unit_id").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                        newTr.Field("unit_ratio").SetValue("1.00", true);
                    }
                    lastTr = newTr;
                }
            }, "#stock_goods_list > tr:checked");
            // The last row touched becomes the only checked row and is scrolled into view.
            if (lastTr != null)
            {
                Q("#select_goods_list").UnselectAll();
                lastTr.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true).ScrollToView(false);
            }
            // The "part" update adds 1 for each checked search row with stock above 0, matching
            // the +1 each of them received. Three checked rows, one of them out of stock, raise
            // the total by 2.
            this.UpdateTransferCount("#stock_goods_list > tr:checked", "part");
        }
        //在选择调出货位后绑定事件
        [Htmlayout.Click(".btn_sel_pos")]
        protected void OnClickPositionSelect(Element e)
        {
            // Opens a position picker for the row's spec in the target warehouse. On OK it stores
            // the chosen position id on the row and shows its number.
            var tr = e.SelectParent("tr");
            var specId = tr.GetData("spec_id", 0);
            var warehouseId = Q("#to_warehouse_id").IntegerValue;
            var positionParams = new PositionSelectParams
            {
                WarehouseId = warehouseId,
                SpecId = specId
            };
            var result = this.DoModal<PositionSelectWindow, PositionSelectParams>(null, positionParams);
            if (IDOK == result)
            {
                tr.SetData("to_position_id", positionParams.PositionId, true);
                tr.Field("to_position_no").SetValue(positionParams.PositionNO, true/*fire event*/);
            }
            
        }
        //这个三种情况下都会激发
        //焦点上来时第三个参数为true
        //下列表后点即会因为获得焦点而加载,但success事件可以停止加载
        [Htmlayout.GotFocus("#select_goods_list [delay_fill]")]
        [Htmlayout.UpdatePopupUI("#select_goods_list [delay_fill]")]
        void OnLoadAuxUnit(Element e)
        {
            // Fills the row's delayed unit dropdown using its base_unit_id. Per the comments
            // above, it runs on focus and on popup.
            var baseUnitId = e.SelectParent("tr").GetData("base_unit_id", 0);
            e.FillDelay(baseUnitId);
        }
        /**
         * 根据条码选中货品
         */
        [Htmlayout.Click("#btn_barcode")]
        void OnClickBarcode()
        {
            // Barcode scanning works only in spec transfer mode and needs both warehouses set.
            // Each rejection refocuses the barcode edit so scanning can go on.
            var tranMode = Q("#sel_transfer_mode").IntegerValue;
            if (tranMode != (int)TRANSFER_MODE.TRANSFER_BY_SPEC)
            {
                this.Alert("条码扫描只支持单品调拨");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                return;
            }
            var fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
            if (0 == fromWarehouseId)
            {
                this.Alert("请选择源仓库");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                return;
            }
            var toWarehouseId = Q("#to_warehouse_id").IntegerValue;
            if (0 == toWarehouseId)
            {
                this.Alert("请选择目标仓库");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                return;
            }
            // An empty scan only plays the failure sound, without an alert.
            var barcode = Q("#edt_barcode").StringValue.Trim();
            if (barcode == string.Empty)
            {
                if (this.audio != null)
                    this.audio.Play("f");
                return;
            }
            // The edit is cleared and refocused before the lookup, so the next scan starts with an
            // empty field whatever the result of this one.
            Q("#edt_barcode").SetValue(string.Empty, true).SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
            // Resolves the barcode to a spec or a suite. Suites are rejected below because a scan
            // adds exactly one spec row.
            var briefInfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, false, 0, false);
            if (null == briefInfo)
            {
                if (this.audio != null)
                    this.audio.Play("f");
                this.Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                return;
            }
            if (briefInfo.IsSuite)
            {
                if (this.audio != null)
                    this.audio.Play("f");
                this.Alert("暂不支持组合装");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                return;
            }
            // Loads the spec's stock row in the source warehouse. A null result means the spec is
            // not stocked there.
            var row = DB.Row("wms.stocktransfer.Edit.getSpecForNewOrderAdapter", fromWarehouseId, briefInfo.TargetId);
            if (null == row)
            {
                if (this.audio != null)
                    this.audio.Play("f");
                this.Alert("选择货品不属于该仓库");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                return;
            }
            var stock_num = row["stock_num"].ToDecimal(0);
            var avaliable_num = row["avaliable_num"].ToDecimal(0);
            var avaliableSendNum = row["available_send_num"].ToDecimal(0);
            // Zero or negative stock_num rejects the scan before any limit check.
            if (stock_num <= 0)
            {
                //该货品可用库存小于零
                if (this.audio != null)
                    this.audio.Play("f");
                this.Alert("库存为空，无法调拨");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                return;
            }
            var specId = row["spec_id"].ToInteger();
            var defect = row["defect"].ToInteger();
            var batchId = row["batch_id"].ToInteger();
            var expireDate = row["expire_date"].ToString();
            var goodsName = row["goods_name"].ToString();
            Element tr = null;
            // Scans always match on spec, defect, batch and expiry, whatever the
            // allowInSameGoods/allowOutSameGoods settings.
            var existingTr = Q($@"#select_goods_list > tr[data-spec_id={specId}][data-defect={defect}][data-batch_id='{batchId}'][data-expire_date='{expireDate}']");
            // These fields must be set before checkTransferNum, which looks them up in noShowList
            // and saves them when the user picks continue.
            this.specId = specId;
            this.defect = defect;
            // A false result means the user chose to go back in the warning dialog, so nothing is
            // added and #transfer_count is not touched.
            var checkRes = checkTransferNum(existingTr, goodsName, avaliable_num, avaliableSendNum);
            if (!checkRes) return;
            if (existingTr == null)
            {
                //新增
                var newTr = Q("#select_goods_list_template > tr").Clone().AppendTo(Q("#select_goods_list"), true);
                // The new row is bound from the adapter row, then given num 1, num2 = 1 /
                // unit_ratio and no target position.
                newTr.Bind(row, string.Empty, "wms.stocktransfer.Edit.getSpecForNewOrderAdapter");
                newTr.Q("[field=num]").SetValue(1, true);
                newTr.Q("[field=num2]").SetValue(
                        (1 / row["unit_ratio"].ToDecimal(0)).ToGoodsTrimNum(),
                        true);
                newTr.SetData("to_position_id", 0, true);
                var unitName = newTr.Field("unit_name").StringValue;
                if (unitName.Equals("无"))
                {
                    newTr.Field("unit_id").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                    newTr.Field("unit_ratio").SetValue("1.00", true);
                }
                tr = newTr;
                //adapter已返回weight volume，不需要update
                this.CheckStockAvalable(newTr);
            }
            else
            {
                //更新数量
                var numEl = existingTr.Field("num");
                // Adds one unit to the existing row, so num 4 with ratio 2 becomes num 5 and num2
                // 2.5, as trimmed by ToGoodsTrimNum.
                numEl.SetValue((numEl.DecimalValue + 1).ToGoodsTrimNum(), true);
                existingTr.Field("num2").SetValue(
                    (numEl.Value.ToDecimal(0) / existingTr.Field("unit_ratio").Value.ToDecimal(0)).ToGoodsTrimNum(),
                    true);

                //adapter已返回weight volume，不需要update
                this.CheckStockAvalable(existingTr);
                tr = existingTr;
            }
            if (tr != null)
            {
                Q("#select_goods_list").UnselectAll();
                tr.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true).ScrollToView(false);
            }
            if (this.audio != null)
                this.audio.Play("s");
            // Each accepted scan adds exactly one to the running total.
            this.UpdateTransferCount(string.Empty, "scan");
        }

        /// <summary>
        /// Warns before a scan would go over stock. For a new row the next quantity is 1; for an
        /// existing row it is num + 1, so num 4 against available 4 is flagged. The available-stock
        /// test runs first and only when checkAvaliableNum is set; the sendable test runs
        /// otherwise. Returns true when nothing is flagged, when the pair is in noShowList, or when
        /// the dialog ends with IDOK.
        /// </summary>
        bool checkTransferNum(Element tr, string goodsName, decimal avaliableNum, decimal availableSendNum)
        {
            var errorList = new List<Row>();
            var userError = string.Empty;
            //是否需要匹配是否残品
            for (int i = 0; i < noShowList.Count; i++)
            {
                var map = noShowList[i];
                // Pairs the user already accepted skip both checks for all later scans, until the
                // row is deleted or the list is cleared.
                if ((map["spec_id"].Equals(specId)) && (map["defect"].Equals(defect)))
                    return true;
            }
            if (tr == null)
            {
                if (checkAvaliableNum && avaliableNum < 1)
                {
                    userError = "调拨量大于可出库量";
                }
                else if (availableSendNum < 1)
                {
                    userError = "调拨量大于可发库存量";
                }
            }
            else
            {
                var numEl = tr.Field("num");
                var tranNum = (numEl.Value.ToDecimal(0)) + 1;
                if (checkAvaliableNum && avaliableNum < tranNum)
                {
                    userError = "调拨量大于可出库量";
                }
                else if (availableSendNum < tranNum)
                {
                    userError = "调拨量大于可发库存量";
                }
            }
            if (userError != string.Empty)
            {
                var goods_name = goodsName.ToString();
                var row = new Row(new[] { "goods_name", "error" }, new[] { goods_name, userError });
                errorList.Add(row);

            }
            // At most one row is ever collected here. A non-empty list opens a modal warning whose
            // buttons are handled by handleErrorList.
            if (errorList.Count > 0)
            {
                if (this.audio != null)
                    this.audio.Play("f");
                var errorListArg = new ErrorListParams();
                errorListArg.Title = "列表";
                errorListArg.Buttons = new TupleList
                {
                    {
                        "stock_transfer_btn_break","返回"
                    },
                    {
                        "stock_transfer_btn_continue","继续"
                    }
                };
                errorListArg.Click = new Action<Window, string>((self, btn) => this.handleErrorList(self, btn));
                errorListArg.Head = new TupleList
                {
                    {
                        "goods_name","货品名称"
                    },
                    {
                        "error","错误原因"
                    }
                };
                errorListArg.Rows = errorList;
                var errorResult = this.DoModal<ErrorListWindow, ErrorListParams>(null, errorListArg);
                if (errorResult == IDOK)
                {
                    return true;
                }
                return false;
            }
            return true;
        }
        /// <summary>
        /// Continue records the current specId and defect in noShowList and closes with IDOK. Any
        /// other button closes with 7, which checkTransferNum treats as not OK.
        /// </summary>
        void handleErrorList(Window self, string btnId)
        {
            if (btnId.Equals("stock_transfer_btn_continue"))
            {
                noShowList.Add(new Dictionary<string, object>() { { "spec_id", specId }, { "defect", defect } });
                self.EndDialog(IDOK);
            }
            else
            {
                self.EndDialog(7);
            }
        }
        /**
         * 调出数量默认为最大量,[库存数量]
         */
        [Htmlayout.MouseClick("#opt_copy_stock")]
        void OnClickCopyStock()
        {
            // Sets num to stock_num for every detail row, recomputes num2, rechecks stock, then
            // totals all rows.
            foreach (var tr in Q("#select_goods_list").Rows())
            {
                tr.Field("num").SetValue(tr.Field("stock_num").Value, true);
                tr.Field("num2").SetValue(
                                            (tr.Field("num").Value.ToDecimal(0) / tr.Field("unit_ratio").Value.ToDecimal(0)).ToGoodsTrimNum(),
                                            true);
                this.CheckStockAvalable(tr);
            }
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }
        /**
         * 调出数量默认为最大量,[可用库存]
         */
        [Htmlayout.Click("#btn_copy_avaliable")]
        void OnClickCopyAvaliableStock()
        {
            // Same as the stock-number copy, but num is set to the available quantity.
            foreach (var tr in Q("#select_goods_list").Rows())
            {
                tr.Field("num").SetValue(tr.Field("avaliable_num").Value, true);
                tr.Field("num2").SetValue(
                    (tr.Field("num").Value.ToDecimal(0) / tr.Field("unit_ratio").Value.ToDecimal(0)).ToGoodsTrimNum(),
                    true);
                this.CheckStockAvalable(tr);
            }
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }
        /**
         * 删除选定的货品调拨信息
         */
        [Htmlayout.Click("#btn_delete")]
        [Htmlayout.DblClickTR("#select_goods_list")]
        void OnClickDelete()
        {
            // The total is lowered by the num of the checked rows before they are destroyed,
            // because this update reads their values. Their noShowList entries are also dropped.
            // The list then runs its fix_seq script.
            this.UpdateTransferCount("#select_goods_list > tr:checked", "delete");

            updateShowList(1);
            Q("#select_goods_list").A(":root > tr:checked").ForEach(e => e.Destroy(false));
            Q("#select_goods_list").Update(true).Xcall("fix_seq");
        }
        /**
         * 删除明细栏内的货品
         */
        [Htmlayout.Click("#btn_clear")]
        void OnClickClear()
        {
            // After confirmation, the noShowList is emptied along with the rows, and the total is
            // reset to 0.
            var result = this.Confirm("确定要清空调拨货品列表吗？");
            if (result)
            {
                updateShowList(2);
                Q("#select_goods_list").ListViewClear();
                this.UpdateTransferCount(string.Empty, "reset");
            }
        }

        /// <summary>
        /// Flag 1 removes the first noShowList entry matching each checked row's spec and defect.
        /// Flag 2 empties the list. Any other flag does nothing.
        /// </summary>
        void updateShowList(int flag)
        {
            var selector = "#select_goods_list>tr:checked:not(.header)";//获取选中行
            switch (flag)
            {
                case 1:
                    ForEach(element =>
                    {
                        var specId = element.GetData("spec_id", 0);
                        var defect = element.GetData("defect", 0);
                        var i = 0;
                        for (; i < noShowList.Count; i++)
                        {
                            var map = noShowList[i];
                            if ((map["spec_id"].Equals(specId)) && (map["defect"].Equals(defect)))
                                break;
                        }
                        if (i < noShowList.Count)
                            noShowList.RemoveAt(i);
                    }, selector);
                    break;
                case 2:
                    noShowList.Clear();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// 将库存不足的货品的调拨数量更改为库存数量，并取消高亮
        /// </summary>
        [Htmlayout.Click("#btn_chg_num")]
        void OnClickUpdateNum()
        {
            // Finds the rows CheckStockAvalable marked with overload_stock_num and returns when
            // there are none. After confirmation, each marked row with stock above 0 gets num =
            // stock_num and loses its red mark. OnNumChange then recomputes num2, the check and
            // the total for every marked row.
            var list = Q("#select_goods_list").A("[overload_stock_num]");
            if (list == null || list.Count == 0)
            {
                return;
            }
            var result = Confirm("确定要将所有库存不足的单品的调拨数量变为库存数量吗？");
            if (result)
            {
                list.ForEach(e =>
                {
                    var stockNum = e.Field("stock_num").DecimalValue;
                    if (stockNum > 0)
                    {
                        e.Field("num").SetValue(stockNum, true);
                        e.RemoveAttr("overload_stock_num", true);
                        e.SetStyleAttr("background", "white", true);
                    }
                    //重新激发数据流转
                    OnNumChange(e);
                });
            }
        }

        //释放单品库存[覆盖库存]
        [Htmlayout.Click("#btn_release_num")]
        public void OnReleaseNum()
        {
            // Saves the order as a draft and reloads it so the window shows the stored order. It
            // then opens the reserve window for this transferId. If the save fails, nothing else
            // happens.
            var isCreatedOrderSuccess = this.OrderSave(false);
            if (isCreatedOrderSuccess)
            {
                this.UpdateTransferCount(string.Empty, "reset");
                this.Alert("保存成功");
                this.LoadStockTransferOrder(this.transferId);

                //打开释放单品库存窗口
                var reserveParams = new AvailableNumExtractReserveParams
                {
                    orderId = this.transferId,
                    orderType = 2
                };
                var result = DoModal<AvailableNumExtractReserveWindow, AvailableNumExtractReserveParams>
                                (null, reserveParams);
            }
        }
        /// <summary>
        /// Checks run in order: both warehouses set and different, form validation, per-row stock
        /// limits, then equal in-prices per spec and defect. Problems found in the last two go into
        /// one error list, where the user can continue, go back or delete rows. Only after that are
        /// the header and rows sent to the create or update call. Returns true on success, and
        /// false on any stop or database error.
        /// </summary>
        bool OrderSave(bool isSubmit)
        {
            var source_warehouse = Q("#from_warehouse_id").IntegerValue;
            var dest_warehouse = Q("#to_warehouse_id").IntegerValue;
            if (source_warehouse == 0)
            {
                this.Alert("请选择调出仓库");
                return false;
            }
            if (dest_warehouse == 0)
            {
                this.Alert("请选择调入仓库");
                return false;
            }
            if (source_warehouse == dest_warehouse)
            {
                Alert("源仓库和目标仓库不能是同一个");
                return false;
            }
            // Runs the window's form validation. The order is not saved if it fails.
            if (!this.Validate())
            {
                return false;
            }
            //检查是否还有错误
            var errorList = new List<Row>();
            var transferMode = Q("#sel_transfer_mode").IntegerValue;
            //检查调拨数量是否大于库存量
            var seqNo = 1;
            // Each row gets at most one error, tested in order: available stock (when
            // checkAvaliableNum), sendable stock, then position stock (position mode with
            // showPositionInput only). The values are read with ToInteger before comparing.
            ForEach(element =>
            {
                var user_error = string.Empty;
                var avaliableNum = element.Field("avaliable_num").GetValue().ToInteger();
                var tranNum = element.Field("num").GetValue().ToInteger();
                var available_send_num = element.Field("available_send_num").GetValue().ToInteger();
                var posAvailableNum = element.Field("position_available_num").GetValue().ToInteger();
                //是否允许出现负库存[强制按可用量出库]
                if (checkAvaliableNum && avaliableNum < tranNum)
                {
                    user_error = "调拨量大于可用库存量";
                }
                else if (available_send_num < tranNum) // 考虑在途部分的可发库存
                {
                    user_error = "调拨量大于可发库存量";
                }
                else if (posAvailableNum < tranNum && transferMode == (int)TRANSFER_MODE.TRANSFER_BY_POSITION && showPositionInput)
                {
                    user_error = "调拨量大于货位库存可用量";
                }
                if (user_error != string.Empty)
                {
                    var row = new Row(new[] { "seq_no", "spec_no", "goods_name", "error" },
                        new[] { seqNo.ToString(), element.Field("spec_no").GetValue().ToString(), element.Field("goods_name").GetValue().ToString(), user_error });
                    errorList.Add(row);
                    // The sequence number shown in the error list is the key used later to delete
                    // the matching row.
                    this.errorGoodsMap.Add(seqNo, element);
                    seqNo++;
                }
            }, "#select_goods_list > tr:not(.header)");
            // 相同的商品明细调入单价不同时提示
            var errorGoods = Q("#select_goods_list").Rows().GroupBy(e => e.GetData("spec_id", 0) + "-" + e.GetData("defect", 0));
            // Rows are grouped by spec and defect, and count × first row's in_price is compared
            // with the sum of the group's in_prices. For example prices 5 and 6 give 10 against
            // 11, so the group is reported once under its first row.
            foreach (var ert in errorGoods)
            {
                decimal sameGoodsCount = ert.Count();
                var sumOneGoodsInPrice = sameGoodsCount * ert.First().Field("in_price").DecimalValue;
                var sumAllInPrice = ert.Sum(e => e.Field("in_price").DecimalValue);
                if (sumOneGoodsInPrice.CompareTo(sumAllInPrice) != 0)
                {
                    var first = ert.First();
                    var row = new Row(new[] { "seq_no", "spec_no", "goods_name", "error" },
                        new[] { seqNo.ToString(), first.Field("spec_no").GetValue().ToString(), first.Field("goods_name").GetValue().ToString(), "相同明细调入单价不同" });
                    errorList.Add(row);
                    this.errorGoodsMap.Add(seqNo, first);
                    seqNo++;
                }
            }
            // Continue closes with IDOK, delete removes the checked error rows together with their
            // detail rows and keeps the dialog open, and any other button closes with 7. Totals
            // and highlights are refreshed afterwards because rows may have been deleted.
            if (errorList.Count > 0)
            {
                var errorListArg = new ErrorListParams();
                errorListArg.Title = "列表";
                errorListArg.Buttons = new TupleList
                {
                    {
                        "stock_transfer_btn_continue","继续"
                    },
                    {
                        "stock_transfer_btn_break","返回"
                    },
                    {
                        "stock_transfer_btn_delete","删除"
                    }
                };
                errorListArg.Click = new Action<Window, string>((self, btn) => this.unblockErrorHandle(self, btn));
                errorListArg.Head = new TupleList
                {
                    {
                        "seq_no","错误编号"
                    },
                    {
                        "spec_no","商家编码"
                    },
                    {
                        "goods_name","货品名称"
                    },
                    {
                        "error","错误原因"
                    }
                };
                errorListArg.Rows = errorList;
                var errorResult = this.DoModal<ErrorListWindow, ErrorListParams>(null, errorListArg);
                // Cleared after the dialog so the next OrderSave can reuse the same sequence
                // numbers without key clashes.
                this.errorGoodsMap.Clear();
                this.UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
                this.CheckStockAvalableByImport();
                if (errorResult != IDOK)
                {
                    return false;
                }
            }

            // Header fields sent with the order. The flag comes from the flag select outside
            // #basic_info.
            var basicInfo = Q("#basic_info").Fields(false, "mode", "from_warehouse_id", "to_warehouse_id",
                "contact", "telno", "province", "city", "district", "address", "logistics_id", "remark");
            basicInfo["flag_id"] = Q("[field='flag_id']").IntegerValue;
            var goodsInfo = Q("#select_goods_list");
            // Per-row values sent for each detail row. The rec_id, spec_id, defect, batch and
            // position entries link the rows to stock records.
            var goodsArr = goodsInfo.Fields("tr:not(.header)", "rec_id", "spec_id", "defect", "expect_num", "num", "num2", "batch_id", "stock_num"
                                                                                                     , "base_unit_id", "unit_id"
                                                                                                     , "unit_ratio"
                                                                                                     , "expire_date"
                                                                                                     , "remark"
                                                                                                     , "to_position_id"
                                                                                                     , "from_position_id"
                                                                                                     , "out_price"
                                                                                                     , "in_price");
            // Without the cost-price right the cells hold placeholder text, so both prices are
            // sent as null.
            if (!this.fieldRight)
                 goodsArr.ForEach(map =>
                {
                    map["out_price"] = null;
                    map["in_price"] = null;
                });
            try
            {
                // Create returns the new id, which is kept so later saves update the same order.
                // The submit flag is sent as 1 or 0 on create and as a bool on update.
                if (0 == this.transferId)
                {
                    var transfer_id = DB.Call("wms.stocktransfer.Edit.create", basicInfo, goodsArr, isSubmit ? 1 : 0, string.Empty);
                    this.transferId = (int)transfer_id;
                }
                else
                {
                    basicInfo["transfer_id"] = this.transferId;
                    DB.Call("wms.stocktransfer.Edit.update", basicInfo, goodsArr, isSubmit);
                }
                // A successful save also closes any open import error list.
                this.OnUnload();
                return true;
            }
            catch (DbException e)
            {
                // Database errors are shown to the user. The order stays unsaved and the method
                // returns false.
                this.ShowException(e);
                return false;
            }
        }

        /// <summary>
        /// Shared button handler for the OrderSave and showErrorList dialogs. Only continue returns
        /// IDOK, and delete keeps the dialog open. showErrorList's btn_break falls to the last
        /// branch and closes with 7.
        /// </summary>
        void unblockErrorHandle(Window self, string btnId)
        {
            if (btnId.Equals("stock_transfer_btn_continue"))
            {
                self.EndDialog(IDOK);
            }
            else if (btnId.Equals("stock_transfer_btn_delete"))
            {
                var errorListEl = new List<Element>();
                errorListEl = self.A("#error_list > tr:checked");
                errorListEl.ForEach(el =>
                {
                    // The detail row comes from errorGoodsMap using the seq_no shown in the error
                    // row, so the map must still be filled while the dialog is open.
                    this.errorGoodsMap[el.Field("seq_no").GetValue().ToInteger()].Destroy(true, true);
                    el.Destroy(true, true);
                });
            }
            else
            {
                self.EndDialog(7);
            }
        }
        /// <summary>
        /// Re-enables the sections, buttons and the three selects, empties the detail list and
        /// flag, and sets transferId to 0 so the next save creates a new order. It also clears
        /// noShowList and the scan fields, leaving a blank new order.
        /// </summary>
        [Htmlayout.Click("#btn_reset")]
        void OnReset()
        {
            ForEach(e => e.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true), "body>div:not(#basic_info)");
            ForEach(e => e.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true), "#basic_info > div:not(.tool)");
            ForEach(e => e.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true), @"div.tool >div:not(.tool),btn:not(#btn_reset)");
            ForEach(e => e.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true), "#sel_transfer_mode,#from_warehouse_id,#to_warehouse_id");
            Q("#select_goods_list").ListViewClear();
            Q("#transfer_flag").SetValue(0, true);
            this.transferId = 0;//重置调拨单id
            this.UpdateTransferCount("#select_goods_list > tr:not(.header)", "reset");
            this.noShowList.Clear();
            specId = 0;//货品id
            defect = 0;//是否残品
        }

        /// <summary>
        /// Opens the transfer flag editor as a modal window and then reloads the flag select so
        /// edited flags show up.
        /// </summary>
        [Htmlayout.Click("#btn_flag")]
        void OnClickFlag()
        {
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.TRANSFER);
            Q("#transfer_flag").DbRefresh();
        }
        /// <summary>
        /// Checks both warehouses and the form, then sends the header to the import query. The
        /// server returns one row per imported line, each with an error_message, and importGoods
        /// merges those rows into the list.
        /// </summary>
        [Htmlayout.Click("[import_code='transfer_goods'] button")]
        void OnImportGoods(Element btn)
        {

            int fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
            int toWarehouseId = Q("#to_warehouse_id").IntegerValue;
            if (0 == fromWarehouseId)
            {
                this.Alert("请选择调出仓库");
                return;
            }
            if (0 == toWarehouseId)
            {
                this.Alert("请选择调入仓库");
                return;
            }
            if (fromWarehouseId == toWarehouseId)
            {
                Alert("源仓库和目标仓库不能是同一个");
                return;
            }
            if (!this.Validate())
            {
                return;
            }
            //主体信息
            var indexInfo = Q("#basic_info").Fields(false, "mode", "from_warehouse_id", "to_warehouse_id",
                "contact", "telno", "province", "city", "district", "address", "logistics_id", "remark");
            indexInfo["flag_id"] = Q("[field='flag_id']").IntegerValue;
            try
            {
                // Keeps the serialized header at most 255 characters by cutting the remark. For
                // example, a 300-character header that is 200 characters with an empty remark
                // keeps 255 - 200 - 2 = 53 remark characters. If Substring throws, the empty catch
                // leaves the remark empty.
                var remarkStr = JSON.Stringify(indexInfo);
                if (remarkStr.Length > 255)
                {
                    var remark = indexInfo.GetValue("remark", string.Empty).ToString();
                    indexInfo["remark"] = string.Empty;
                    var emptyRemarkStr = JSON.Stringify(indexInfo);
                    indexInfo["remark"] = remark.Substring(0, 255 - emptyRemarkStr.Length - 2);
                }
            }
            catch (Exception)
            { }
            // A null data set means nothing was imported, so the list is left alone.
            var dataSet = Q("[import_code=transfer_goods]").importQuery("wms.stocktransfer.Edit.importTransferGoodsNew", indexInfo);
            if (dataSet == null)
            {
                return;
            }
            importGoods(dataSet);
        }

        [Htmlayout.Click("[import_code='goods_suite_import'] button")]
        void OnImportGoodsSuite(Element btn)
        {
            // Same preparation as the goods import, allowed only in spec transfer mode. The header
            // carries is_suite = true for the same server import query.
            var sel_transfer_mode = Q("#sel_transfer_mode").IntegerValue;
            if (sel_transfer_mode != (int)TRANSFER_MODE.TRANSFER_BY_SPEC)
            {
                Alert("组合装导入只支持单品调拨");
                return;
            }

            int fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
            int toWarehouseId = Q("#to_warehouse_id").IntegerValue;
            if (0 == fromWarehouseId)
            {
                this.Alert("请选择调出仓库");
                return;
            }
            if (0 == toWarehouseId)
            {
                this.Alert("请选择调入仓库");
                return;
            }
            if (fromWarehouseId == toWarehouseId)
            {
                Alert("源仓库和目标仓库不能是同一个");
                return;
            }
            if (!this.Validate())
            {
                return;
            }
            //主体信息
            var indexInfo = Q("#basic_info").Fields(false, "mode", "from_warehouse_id", "to_warehouse_id",
                "contact", "telno", "province", "city", "district", "address", "logistics_id", "remark");
            indexInfo["flag_id"] = Q("[field='flag_id']").IntegerValue;
            try
            {
                var remarkStr = JSON.Stringify(indexInfo);
                if (remarkStr.Length > 255)
                {
                    var remark = indexInfo.GetValue("remark", string.Empty).ToString();
                    indexInfo["remark"] = string.Empty;
                    var emptyRemarkStr = JSON.Stringify(indexInfo);
                    indexInfo["remark"] = remark.Substring(0, 255 - emptyRemarkStr.Length - 2);
                }
            }
            catch (Exception)
            { }

            // 组合装导入
            indexInfo.Add("is_suite", true);
            var dataSet = Q("[import_code=goods_suite_import]").importQuery("wms.stocktransfer.Edit.importTransferGoodsNew", indexInfo);
            if (dataSet == null)
            {
                return;
            }
            importGoods(dataSet);
        }

        /// <summary>
        /// Lines with a non-empty error_message are listed in a non-modal error window. The user
        /// then decides whether to import the rest. Good lines update a matching row or are
        /// appended as new rows, with the same matching rule as OnClickAdd. Afterwards the mode and
        /// warehouse selects are locked, the total is recomputed and stock is rechecked.
        /// </summary>
        void importGoods(RowSet rows)
        {
            //获取错误列表
            var errList = new List<Row>();
            foreach (var e in rows)
            {
                var errorMessage = e["error_message"].ToString();
                if (!errorMessage.Equals(string.Empty))
                {
                    errList.Add(e);
                }
            }
            if (errList.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "货品导入失败原因"
                    ,
                    Head = new TupleList {
                            {
                                "spec_no","商家编码"
                            },
                            {
                                "error_message","失败原因"
                            },
                            {
                                "stock_num","库存量"
                            },
                            {
                                "avaliable_num","可用库存"
                            },
                            {
                                "num","调拨数量"
                            },
                            {
                                "defect_value","是否残品"
                            },
                            {
                                "from_position_no","出库货位"
                            },
                            {
                                "to_position_no","入库货位"
                            },
                            {
                                "batch_no","批次"
                            },
                            {
                                "expire_date","有效期"
                            },
                            {
                                "remark","备注"
                            },
                    },
                    RowTemplate = "#spec_error_num_temp",
                    Rows = errList
                });
                // Declining stops before any row changes, while the error window stays open.
                if (!Confirm("导入数据存在错误，是否继续导入正确的部分？")) return;
            }
            var tbody = Q("#select_goods_list");
            var newTrTemplate = Q("#select_goods_list_template > tr");
            foreach (var e in rows)
            {
                var error_message = e["error_message"].ToString();
                if (!error_message.Equals(string.Empty))
                {
                    continue;
                }
                var specId = e["spec_id"].ToInteger();
                var batch_id = e["batch_id"];
                // A null expiry becomes an empty string. Otherwise only the leading 10 characters
                // are kept, so the value matches the row's data-expire_date text.
                var expireDate = e["expire_date"] == null ? string.Empty : e["expire_date"].ToString().Substring(0, 10);
                var fromPositionId = e["from_position_id"];
                var defect = e["defect"];
                Element tr = null;
                if (this.allowInSameGoods && this.allowOutSameGoods)
                {
                    tr = Q("#select_goods_list").Q($"tr[data-spec_id='{specId}'][data-defect='{defect}'][data-batch_id='{batch_id}'][data-expire_date='{expireDate}'][data-from_position_id='{fromPositionId}']");
                }
                else
                {
                    tr = Q("#select_goods_list").Q($@"tr[data-spec_id='{specId}'][data-defect='{defect}']");
                }
                if (tr != null)
                {
                    var numEl = tr.Field("num");
                    var transferNum = e["num"].ToDecimal(0);
                    var ratio = tr.Field("unit_ratio").DecimalValue;
                    // The imported num replaces the row's quantity rather than adding to it; an
                    // existing 5 with an import of 3 becomes 3. num2 is 3 divided by the row's
                    // ratio.
                    numEl.SetValue(transferNum.ToGoodsNum(), true);
                    tr.Field("num2").SetValue((transferNum / ratio).ToGoodsTrimNum(), true);
                    tr.SetData("to_position_id", e["to_position_id"], true);
                    tr.Field("to_position_no").SetValue(e["to_position_no"], true);
                    tr.Field("remark").SetValue(e["remark"], true);
                    // When rows match on spec and defect only, the matched row's batch, expiry and
                    // source position are taken from the imported line.
                    if (!this.allowInSameGoods || !this.allowOutSameGoods)
                    {
                        tr.SetData("batch_id", batch_id, true);
                        tr.Field("expire_date").SetValue(expireDate, true);
                        tr.SetData("expire_date", expireDate, true);
                        tr.SetData("from_position_id", fromPositionId, true);
                        tr.Field("from_position_no").SetValue(e["from_position_no"], true);
                    }
                }
                else
                {
                    var newTr = newTrTemplate.Clone();
                    //批次、批次号、有效期、出/入货位四个属性新增导入
                    var newRow = newTr.AppendTo(tbody, true).Bind(e, "", "wms.stockin.Base.getStockSpecInfoAdapter")
                   .SetAttr("rec_id", 0)
                   .SetAttr("data-is_suite", 0)
                   .SetAttr("changed", "1")
                   .SetAttr("new", "1");
                    // New rows also carry rec_id 0 and the new and changed attributes. The
                    // positions are copied from the import. The defect cell shows the yes_no text
                    // while data-defect keeps the raw value used for matching.
                    newRow.SetData("to_position_id", e["to_position_id"], true);
                    newRow.SetData("from_position_id", e["from_position_id"], true);
                    newRow.Field("defect").SetValue(Session.Transform("yes_no", e["defect"]), true);
                    newRow.SetData("defect", e["defect"], true);
                    newRow.SetData("batch_id", batch_id, true);
                    newRow.SetData("expire_date", expireDate, true);
                    newRow.Field("expire_date").SetValue(expireDate, true);
                }
            }
            // Once imported rows exist, the mode and both warehouses are locked.
            this.ForEach(e => e.SetState((ElementState.STATE_DISABLED), (ElementState.STATE_NONE), true), "#sel_transfer_mode,#from_warehouse_id,#to_warehouse_id");
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
            CheckStockAvalableByImport();
        }
        [Htmlayout.Click("[import_code='transfer_goods_old'] button")]
        void OnImportGoodsOld(Element btn)
        {
           
            // Uses the older import query. The current rows are copied into plain dictionaries
            // first, the list is rebound from the order id returned by the import, and the copies
            // are added back through CalculateImportNum. Failed lines are listed afterwards in a
            // non-modal window.
            int fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
            int toWarehouseId = Q("#to_warehouse_id").IntegerValue;
            if (0 == fromWarehouseId)
            {
                this.Alert("请选择调出仓库");
                return;
            }
            if (0 == toWarehouseId)
            {
                this.Alert("请选择调入仓库");
                return;
            }
            if (fromWarehouseId == toWarehouseId)
            {
                Alert("源仓库和目标仓库不能是同一个");
                return;
            }
            if (!this.Validate())
            {
                return;
            }
            //主体信息
            var indexInfo = Q("#basic_info").Fields(false, "mode", "from_warehouse_id", "to_warehouse_id",
                "contact", "telno", "province", "city", "district", "address", "logistics_id", "remark");
            indexInfo["flag_id"] = Q("[field='flag_id']").IntegerValue;
            // Copy of the detail list before the import, in the shape AddGoodSpecInfoWithoutAlert
            // reads.
            var OldSpecMapList = new List<Dictionary<string, object>>();
            //导入把之前的货品加上
            ForEach(element =>
            {
                var newDic = new Dictionary<string, object>();
                newDic.Add("spec_id", element.GetData("spec_id", 0));
                newDic.Add("batch_id", element.GetData("batch_id", 0));
                newDic.Add("brand_id", element.GetData("brand_id", 0));
                newDic.Add("base_unit_id", element.GetData("base_unit_id", 0));
                newDic.Add("to_position_id", element.GetData("to_position_id", 0));
                newDic.Add("from_position_id", element.GetData("from_position_id", 0));
                newDic.Add("spec_no", element.Field("spec_no").StringValue);
                newDic.Add("goods_no", element.Field("goods_no").StringValue);
                newDic.Add("goods_name", element.Field("goods_name").StringValue);
                newDic.Add("short_name", element.Field("short_name").StringValue);
                newDic.Add("goods_brand", element.Field("goods_brand").StringValue);
                newDic.Add("spec_code", element.Field("spec_code").StringValue);
                newDic.Add("spec_name", element.Field("spec_name").StringValue);
                newDic.Add("from_position_no", element.Field("from_position_no").StringValue);
                newDic.Add("to_position_no", element.Field("to_position_no").StringValue);
                newDic.Add("barcode", element.Field("barcode").StringValue);
                // The defect cell's displayed "是" becomes 1, and anything else becomes 0.
                newDic.Add("defect", element.Field("defect").StringValue.Equals("是") ? 1 : 0);
                newDic.Add("expire_date", element.Field("expire_date").StringValue);
                newDic.Add("batch_no", element.Field("batch_no").StringValue);
                newDic.Add("stock_num", element.Field("stock_num").DecimalValue.ToGoodsNum());
                newDic.Add("avaliable_num", element.Field("avaliable_num").DecimalValue.ToGoodsNum());
                // The row's num is stored as stockin_num, the key AddGoodSpecInfoWithoutAlert adds
                // to a matching row.
                newDic.Add("stockin_num", element.Field("num").DecimalValue.ToGoodsNum());
                newDic.Add("unit_name", element.Field("unit_name").StringValue);
                newDic.Add("unit_ratio", element.Field("unit_ratio").DecimalValue);
                newDic.Add("unit_id", element.Field("unit_id").IntegerValue);
                newDic.Add("remark", element.Field("remark").StringValue);
                OldSpecMapList.Add(newDic);
            }, "#select_goods_list > tr:not(.header)");
            // The file input is taken from the transfer_goods import element.
            var dataSet = Q("[import_code=transfer_goods]").importQuery("wms.stocktransfer.Edit.importTransferGoods", indexInfo);
            if (dataSet == null)
            {
                return;
            }
            var errList = new List<Dictionary<string, object>>();
            foreach (var e in dataSet)
            {
                var error_message = e["error_message"].ToString();
                if (string.IsNullOrEmpty(error_message))
                {
                    continue;
                }
                var map = new Dictionary<string, object>();
                map.Add("spec_id", e.GetValue("spec_id", 0).ToInteger());
                map.Add("spec_no", e.GetValue("spec_no", string.Empty).ToString());
                map.Add("error", error_message);
                errList.Add(map);
            }
            //将会刷新货品列表
            this.transferId = dataSet.CurrentRow.GetValue("rec_id", 0).ToInteger();
            Q("#select_goods_list").DbBind("wms.stocktransfer.Edit.getTransferDetail", this.transferId);
            this.ForEach(e => e.SetState((ElementState.STATE_DISABLED), (ElementState.STATE_NONE), true), "#sel_transfer_mode,#from_warehouse_id,#to_warehouse_id");
            // Adds the saved rows back, so a spec that already existed gets the imported quantity
            // plus its previous num.
            CalculateImportNum("#select_goods_list tr:not(.header)", OldSpecMapList);
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
            CheckStockAvalableByImport();//检查库存，更新样式
            if (errList.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams { Title = "导入失败货品", Head = new TupleList { { "spec_no", "商家编码" }, { "error", "错误原因" } }, Rows = errList });
            }
            else
            {
                Alert("导入完成");
            }
        }
        /// <summary>
        /// 计算导入之后相同货品的数量
        /// </summary>
        /// <param name="selector">JQuery选择器</param>
        /// <param name="oldOrderModelList">新增之前的货品数据</param>
        void CalculateImportNum(string selector, List<Dictionary<string, object>> oldOrderModelList)
        {
            // An empty or null copy means there is nothing to add back. Otherwise rows are merged
            // through AddGoodSpecInfoWithoutAlert with notSuite left true, so copied rows without
            // stock are skipped with an alert.
            if (oldOrderModelList == null || oldOrderModelList.Count == 0)
            {
                return;
            }
            //定义处理出/入货位属性
            Action<Element, Dictionary<string, object>> extraOpe = (newTr, specInfo) =>
            {
                // Runs only for newly created rows, after they are given position 0, so their
                // saved target and source positions are put back.
                newTr.SetData("to_position_id", specInfo["to_position_id"], true);
                newTr.SetData("from_position_id", specInfo["from_position_id"], true);
            };
            AddGoodSpecInfoWithoutAlert(oldOrderModelList, extraOpe);
        }
        /**
         * 保存订单
         */
        [Htmlayout.Click("#btn_save")]
        void OnClickSave()
        {
            // Saves without submitting, resets the total, then reloads the stored order into the
            // window. When the window was opened for an existing order it closes with IDOK; for a
            // new order it stays open.
            var isCreatedOrderSuccess = this.OrderSave(false);
            if (isCreatedOrderSuccess)
            {
                this.UpdateTransferCount(string.Empty, "reset");
                this.Alert("保存成功");
                this.LoadStockTransferOrder(this.transferId);

            }
            else
            {
                return;
            }
            if (this.args != 0)
            {
                EndDialog(IDOK);
            }
        }
        /**
         * 提交订单
         */
        [Htmlayout.Click("#btn_submit")]
        void OnClickSubmit(Element e)
        {
            // Submits the order, then clears the window with OnReset for the next order. A window
            // opened for an existing order closes with IDOK.
            if (!OrderSave(true))
            {
                return;
            }
            this.UpdateTransferCount(string.Empty, "reset");
            this.Alert("提交成功");
            this.OnReset();
            if (this.args != 0)
            {
                EndDialog(IDOK);
            }
        }
        #endregion
        /// <summary>
        /// 打开指定transferId的调拨单
        /// </summary>
        /// <param name="transferId">调拨单Id</param>
        protected void LoadStockTransferOrder(int transferId)
        {
            // Rebinds the header and detail rows from the database, locks the mode and warehouse
            // selects, and reapplies the price placeholder.
            Q("#basic_info").DbBind("wms.stocktransfer.Edit.getTransfer", transferId);
            Q("#select_goods_list").DbBind("wms.stocktransfer.Edit.getTransferDetail", transferId);
            this.ForEach(e => e.SetState((ElementState.STATE_DISABLED), (ElementState.STATE_NONE), true), "#sel_transfer_mode,#from_warehouse_id,#to_warehouse_id");
            this.fieldRightJudge();
        }
        /// <summary>
        /// Keeps #transfer_count up to date. "reset" sets it to 0 and "all" sums num over the
        /// selector. "part" adds 1 per selected row with stock above 0, "scan" adds 1, and "delete"
        /// subtracts the selected rows' num. Any other type leaves it unchanged.
        /// </summary>
        private void UpdateTransferCount(string selector, string type)
        {
            if ("reset" == type)
            {
                this.Q("#transfer_count").SetValue(0, true);
            }
            else if ("all" == type)
            {
                // With selected nums of 2, 3.5 and 1, the "all" total is 6.5.
                var total = 0M;
                this.ForEach(element =>
                {
                    var tr = element.Q("[field=num]").DecimalValue;
                    total += tr;
                }, selector);
                this.Q("#transfer_count").SetValue(total, true);
            }
            else if ("part" == type)
            {
                // "part" starts from the current total, so it counts only rows added since.
                var total = this.Q("#transfer_count").DecimalValue;
                this.ForEach(element =>
                {
                    if (element.Field("stock_num").DecimalValue <= 0) return;
                    total += 1;
                }, selector);
                this.Q("#transfer_count").SetValue(total, true);
            }
            else if ("scan" == type)
            {
                // One scan adds exactly one unit, matching OnClickBarcode's +1.
                var total = this.Q("#transfer_count").DecimalValue + 1;
                this.Q("#transfer_count").SetValue(total, true);
            }
            else if ("delete" == type)
            {
                // With a total of 10 and checked rows holding 2 and 3, the new total is 5.
                var total = this.Q("#transfer_count").DecimalValue;
                var delCount = 0M;
                this.ForEach(element =>
                {
                    var tr = element.Q("[field=num]").DecimalValue;
                    delCount += tr;
                }, selector);
                this.Q("#transfer_count").SetValue(total - delCount, true);
            }

        }

        /// <summary>
        /// 当单位改变后计算基本数量和调拨数量
        /// </summary>
        /// <param name="e"></param>
        [Htmlayout.SelectChanged("[field=unit_id]")]
        void OnUnitSelectChanged(Element e)
        {
            // Stores the chosen unit id on the row and derives its ratio: 1 for unit 0, otherwise
            // base_ratio from the auxiliary unit row. num2 is then recomputed from num. This
            // handler compares num only with stock_num, not with available or sendable stock.
            var tr = e.SelectParent("tr");//当前行
            var unitId = e.IntegerValue;
            tr.SetData("unit_id", unitId, true);
            var unitRatio = tr.Field("unit_ratio");
            if (unitId == 0)
            {
                //被设置为“无”，ratio等于一
                unitRatio.SetValue(1, true);
                tr.SetStyleAttr("color", "black", true);
            }
            else
            {
                //获取multi_ratio
                var unit = DB.Row("setting.MeasureUnit.getAux", unitId);
                // The ratio comes from the database row for the chosen unit, so a base_ratio of 12
                // makes num 24 show num2 2.
                unitRatio.SetValue(unit["base_ratio"], true);
            }
            var transferNum = tr.Field("num").DecimalValue;
            // With num 0 the handler stops after setting the ratio: num2, the colour and the total
            // stay as they were.
            if (transferNum == 0)
                return;
            var num2El = tr.Field("num2");
            num2El.SetValue((transferNum / unitRatio.DecimalValue).ToGoodsNum(), true);
            var stockNum = tr.Field("stock_num").DecimalValue;
            if (transferNum > stockNum)
            {
                tr.SetStyleAttr("background", "red", true);
            }
            else
            {
                tr.SetStyleAttr("background", "white", true);
            }
            this.UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }
        /**
        * 选择调出入库单
        * 1.选择仓库之后，选择单据
        */
        [Htmlayout.Click("#btn_select_stockin_order")]
        void IntroduceStockinOrder()
        {
            // Imports the lines of a stock-in order picked in a dialog. Both warehouses must be
            // set. The stock-in details are sent with the source warehouse to getStockinInfo for
            // stock and price data. The results are merged into the list via AddGoodSpecInfo.
            fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
            if (fromWarehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            toWarehouseId = Q("#to_warehouse_id").Value.ToInteger();
            if (0 == toWarehouseId)
            {
                this.Alert("请选择目标仓库");
                return;
            }
            var selectParams = new StockInOrderSelectParams
            {
                WarehouseId = fromWarehouseId
            };
            var result = this.DoModal<StockInOrderSelectWindow, StockInOrderSelectParams>(null, selectParams);
            if (IDOK != result)
            {
                return;
            }
            var stockInId = selectParams.stockInId;
            // The dialog may return another warehouse, and the source select is then set to it.
            if (fromWarehouseId != selectParams.WarehouseId)
            {
                Q("#from_warehouse_id").SetValue(selectParams.WarehouseId, true);
            }
            //查询入库单的spec信息 
            var stockInInfos = DB.Rows("wms.stockin.Base.getDetail", stockInId);
            //整理封装数据
            var specArr = new List<Dictionary<string, object>>();
            // Builds the spec list sent to getStockinInfo from the stock-in detail rows. The casts
            // expect the database types to match exactly.
            foreach (var info in stockInInfos)
            {
                specArr.Add(new Dictionary<string, object>()
                {
                    {"spec_id", (int)info["spec_id"]},
                    {"defect", (int)info["defect"]},
                    {"stockin_num", (decimal)info["num"]},
                    {"estimated_weight",(decimal)info["estimated_weight"] },
                    {"volume",(decimal)info["volume"]}
                });
            }
            var newSpecInfoList = DB.Rows("wms.stocktransfer.Edit.getStockinInfo", specArr, fromWarehouseId);
            var transferSpecs = new List<Dictionary<string, object>>();
            foreach (var newInfo in newSpecInfoList)
            {
                //遍历新数据集，然后对每一条数据匹配计算入库数量并追加到列表上
                var size = 0M;
                // Finds the stock-in line with the same spec and defect and takes its num as the
                // quantity to transfer.
                foreach (var stockInInfo in stockInInfos)
                {
                    if (stockInInfo["spec_id"].Equals(newInfo["spec_id"]) && stockInInfo["defect"].Equals(newInfo["defect"]))
                        size = stockInInfo["num"].ToDecimal(0);
                }
                // The dictionary holds every key AddGoodSpecInfoWithoutAlert reads or binds.
                // Source position and position available quantity start at 0, and stockin_num is
                // the quantity to add.
                transferSpecs.Add(new Dictionary<string, object>()
                {
                    {"spec_id", (int)newInfo["spec_id"]},
                    {"batch_id",  Convert.ToInt32(newInfo["batch_id"])},
                    {"batch_no",  (string)newInfo["batch_no"]},
                    {"expire_date",  (string)newInfo["expire_date"]},
                    {"brand_id",  (int)newInfo["brand_id"]},
                    {"spec_no",  (string)newInfo["spec_no"]},
                    {"from_position_id",  0},
                    {"position_available_num",  0},
                    {"goods_no",  (string)newInfo["goods_no"]},
                    {"goods_name",  (string)newInfo["goods_name"]},
                    {"short_name",  (string)newInfo["short_name"]},
                    {"goods_brand",  (string)newInfo["goods_brand"]},
                    {"defect",  Convert.ToInt32(newInfo["defect"])},
                    {"spec_code",  (string)newInfo["spec_code"]},
                    {"spec_name",  (string)newInfo["spec_name"]},
                    {"barcode",  (string)newInfo["barcode"]},
                    {"stock_num",  newInfo["stock_num"].ToGoodsNum() },
                    {"avaliable_num",  newInfo["avaliable_num"].ToGoodsNum() },
                    {"available_send_num",  newInfo["available_send_num"].ToGoodsNum() },
                    {"unit_name", (string)newInfo["unit_name"]},
                    {"unit_id", (int)newInfo["unit_id"]},
                    {"aux_unit_name", (string)newInfo["aux_unit_name"]},
                    {"unit_ratio",  (decimal)newInfo["unit_ratio"]},
                    {"stockin_num", size.ToGoodsNum()},
                    {"base_unit_id",  (int)newInfo["base_unit_id"]},
                    {"weight", (decimal)newInfo["weight"]},
                    {"volume", (decimal)newInfo["volume"]},
                    {"out_price",  (decimal)newInfo["out_price"]},
                    {"in_price",  (decimal)newInfo["in_price"]}
                });
            }
            //直接传入大的数据集，交由AddGoodSpecInfo处理
            AddGoodSpecInfo(transferSpecs, true);
        }
        /// <summary>
        /// 添加货品到当前单据
        /// </summary>
        /// <param name="specArr">传入的数据的数据集</param>
        /// <param name="isClear">是否清空当前单据</param>
        private void AddGoodSpecInfo(List<Dictionary<string, object>> specArr, bool isClear)
        {
            // Q returns null when the list has no detail rows. With rows present and isClear set,
            // the user may empty the list first. Declining merges the new lines into the existing
            // rows.
            object data = null;
            data = Q("#select_goods_list > tr:not(.header)");
            if (data != null && isClear && Confirm("是否清空待调拨列表?", "提示"))
            {
                Q("#select_goods_list").ListViewClear();
            }
            // isClear is also passed as notSuite, so stock-in imports skip a spec that has no
            // stock, while suites (false) do not.
            AddGoodSpecInfoWithoutAlert(specArr, null, isClear);
        }
        /// <summary>
        /// 将数据集的每一行插入到最终需要显示的table中
        /// </summary>
        /// <param name="specArr">传入的数据的数据集</param>
        /// <param name="extraOpe">额外合并数量的时候需要处理的数据</param>
        private void AddGoodSpecInfoWithoutAlert(List<Dictionary<string, object>> specArr, Action<Element, Dictionary<string, object>> extraOpe = null, bool notSuite = true)
        {
            // Each entry is merged into a matching row or appended as a new one. Entries without
            // stock are skipped when notSuite is set. The last row touched is selected and the
            // total is recomputed at the end. Entries must carry stockin_num, spec_id, defect,
            // batch_id and the binding fields.
            Element newTr = null;
            foreach (var specInfo in specArr)
            {
                // When notSuite is set, a spec with no stock is skipped with an alert; the specs
                // after it are still added.
                if (notSuite && specInfo["stock_num"].ToDecimal(0) <= 0)
                {
                    //该货品可用库存小于零
                    Alert("无库存，无法调拨");
                    continue;
                }
                // goodsData refers to the caller's dictionary, so the num, num2 and defect values
                // written below change the caller's entry too.
                var goodsData = specInfo;
                var specId = specInfo["spec_id"];
                var defect = specInfo["defect"];
                var batchId = specInfo["batch_id"];
                var expireDate = specInfo.GetValue("expire_date", string.Empty);
                // A missing ratio defaults to 1, so num2 equals the quantity.
                var unitRatio = specInfo.GetValue("unit_ratio", "1");
                var fromPositionId = specInfo.GetValue("from_position_id", 0);
                var positionAvailableNum = specInfo.GetValue("position_available_num", 0);
                Element tr = null;
                if (this.allowInSameGoods && this.allowOutSameGoods)
                {
                    tr = Q("#select_goods_list").Q($"tr[data-spec_id='{specId}'][data-batch_id='{batchId}'][data-expire_date='{expireDate}'][data-defect='{defect}'][data-from_position_id = '{fromPositionId}']");
                }
                else
                {
                    tr = Q("#select_goods_list").Q($@"tr[data-spec_id='{specId}'][data-defect='{defect}']");
                }
                if (tr != null)
                {
                    // On a merge the row takes the entry's position available quantity, which is 0
                    // when the entry has none.
                    tr.Field("position_available_num").SetValue(positionAvailableNum, true);
                    var numEl = tr.Q("edit[field='num']");
                    // stockin_num is added to the current num, so 4 plus 6 gives 10. num2 is then
                    // recomputed from the row's own ratio.
                    numEl.SetValue(numEl.DecimalValue + specInfo["stockin_num"].ToDecimal(0), true);
                    tr.Field("num2").SetValue(
                         (numEl.Value.ToDecimal(0) / tr.Field("unit_ratio").Value.ToDecimal(0)).ToGoodsTrimNum(),
                         true);
                    this.CheckStockAvalable(tr);
                    newTr = tr;
                }
                else
                {
                    //新增
                    newTr = Q("#select_goods_list_template > tr").Clone().AppendTo(Q("#select_goods_list"), true);
                    // A new row starts with num = stockin_num and num2 = stockin_num / ratio, for
                    // example 12 with ratio 6 gives num2 2.
                    var goods = goodsData;
                    goods["num"] = specInfo["stockin_num"];
                    goods["num2"] = (Convert.ToDecimal(specInfo["stockin_num"]) / unitRatio.ToDecimal(0)).ToGoodsTrimNum();
                    newTr.SetData("to_position_id", 0, true);
                    // Both positions start at 0. extraOpe, when given, runs after these data
                    // values are set and can overwrite them.
                    newTr.SetData("from_position_id", 0, true);
                    newTr.SetData("base_unit_id", specInfo["base_unit_id"], true);
                    newTr.SetData("batch_id", specInfo["batch_id"], true);
                    newTr.SetData("batch_no", specInfo["batch_no"], true);
                    newTr.SetData("brand_id", specInfo["brand_id"], true);
                    newTr.SetData("defect", specInfo["defect"], true);
                    newTr.SetData("expire_date", Convert.ToString(specInfo["expire_date"]), true);
                    newTr.SetData("spec_id", specInfo["spec_id"], true);
                    newTr.SetData("unit_id", specInfo["unit_id"], true);
                    if (extraOpe != null)
                    {
                        extraOpe(newTr, specInfo);
                    }
                    // The defect shown in the cell becomes "否" or "是", while data-defect set above
                    // keeps the numeric value used for matching. The cast expects a boxed int.
                    goods["defect"] = (int)specInfo["defect"] == 0 ? "否" : "是";
                    newTr.Bind(goods, null, null);
                    // The new row is checked only after binding, so CheckStockAvalable reads the
                    // bound weight, volume and stock values.
                    this.CheckStockAvalable(newTr);
                }
            }
            if (newTr != null)
            {
                Q("#select_goods_list").UnselectAll();
                newTr.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true).ScrollToView(false);
            }
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }

        /// <summary>
        /// Adds one chosen suite, counted once, from either add-suite button. It requires spec mode
        /// and both warehouses.
        /// </summary>
        [Htmlayout.Click("#btn_add_suite")]
        [Htmlayout.MouseClick("#btn_add_suite_single")]
        void OnClickAddSuite()
        {
            var sel_transfer_mode = Q("#sel_transfer_mode").IntegerValue;
            if (sel_transfer_mode != (int)TRANSFER_MODE.TRANSFER_BY_SPEC)
            {
                Alert("组合装只支持单品调拨");
                return;
            }

            fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
            if (fromWarehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            toWarehouseId = Q("#to_warehouse_id").IntegerValue;
            if (0 == toWarehouseId)
            {
                this.Alert("请选择目标仓库");
                return;
            }
            var suiteParams = new GoodsSuiteSelectParams();
            var result = this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, suiteParams);
            if (IDOK == result)
            {
                var suiteInfoList = new List<GoodsSuiteBriefInfo>();
                var numberList = new List<decimal>();

                suiteInfoList.Add(suiteParams.SuiteInfo);
                numberList.Add(1);

                AddSuite(suiteInfoList, numberList);
            }
        }

        /// <summary>
        /// The multi-select dialog returns several suites with a count for each. The two lists are
        /// read by matching index in AddSuite.
        /// </summary>
        [Htmlayout.MouseClick("#btn_add_suite_multiple")]
        void OnClickAddSuiteMult()
        {
            var sel_transfer_mode = Q("#sel_transfer_mode").IntegerValue;
            if (sel_transfer_mode != (int)TRANSFER_MODE.TRANSFER_BY_SPEC)
            {
                Alert("组合装只支持单品调拨");
                return;
            }

            fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
            if (fromWarehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            toWarehouseId = Q("#to_warehouse_id").IntegerValue;
            if (0 == toWarehouseId)
            {
                this.Alert("请选择目标仓库");
                return;
            }
            var suiteParams = new GoodsSuiteSelectParams
            {
                Multiple = true,
                ShowSelectedSuite = true,
                WithNumber = true,
            };
            var result = this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, suiteParams);
            if (IDOK != result)
            {
                return;
            }
            var suiteInfoList = suiteParams.SuiteInfoList;
            var numberList = suiteParams.Numbers;

            AddSuite(suiteInfoList, numberList);
        }

        /// <summary>
        /// Each suite becomes its component specs with quantity = detail num × suite count; a
        /// component of 2 in 3 suites gives 6. Components not stocked in the source warehouse are
        /// recorded as errors. The rest go to getSuiteInfo in one call and are merged as
        /// non-defective rows through AddGoodSpecInfo without a clear prompt. Errors are shown at
        /// the end.
        /// </summary>
        void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList, List<decimal> numberList)
        {
            var errorList = new List<Row>();
            var specInfoMap = new Dictionary<int, GoodsSpecBriefInfo>();
            RowSet stockinInfos = null;
            var specList = new List<Dictionary<string, object>>();

            var n = suiteInfoList.Count;
            for (var i = 0; i < n; i++)
            {
                var suiteId = suiteInfoList[i].SuiteId;
                var suiteName = suiteInfoList[i].SuiteName;
                // A suite id of 0 or less stops the whole add when it is the only suite selected.
                // In a multiple selection it is skipped.
                if (suiteId > 0)
                {
                    var detailList = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);
                    // 遍历添加的组合装货品信息
                    foreach (var detail in detailList)
                    {
                        var specId = detail["spec_id"].ToInteger();
                        // Names are kept once per spec for building error text.
                        if (!specInfoMap.ContainsKey(specId))
                        {
                            specInfoMap.Add(specId, new GoodsSpecBriefInfo
                            {
                                SpecId = specId,
                                GoodsName = detail["goods_name"].ToString(),
                                SpecName = detail["spec_name"].ToString()
                            });
                        }

                        // 货品是否属于调出仓库
                        var fromSpec = DB.Row("wms.stockother.Out.getSpecForNewOrderAdapter", fromWarehouseId, specId, false);
                        // A null row means the component is not stocked in the source warehouse.
                        // It is recorded with the suite name and skipped.
                        if (fromSpec == null)
                        {
                            var goodsInfo = specInfoMap[specId];
                            var goodsStr = "组合装名称:" + suiteName + ",货品名称:" + goodsInfo.GoodsName + ",规格名称：" + goodsInfo.SpecName;
                            RecordError(errorList, goodsStr, "不是该仓库货品");
                            continue;
                        }

                        specList.Add(new Dictionary<string, object>
                        {
                            {"spec_id", specId},
                            {"defect", 0}, //适合添加组合装，是否残品，非残品
                            {"stockin_num", detail["num"].ToDecimal(0) * numberList[i]}
                        });
                    }
                }
                else if (n == 1)
                {
                    Alert("请选择组合装");
                    return;
                }
            }
            // 添加到待调拨
            if (specList != null && specList.Count != 0)
            {
                // One query returns stock and price data for all collected components.
                stockinInfos = DB.Rows("wms.stocktransfer.Edit.getSuiteInfo", specList, fromWarehouseId);
                var arr = new List<Dictionary<string, object>>();
                // 添加时，若货品列表中存在相同商品，则数量叠加
                if (stockinInfos != null && stockinInfos.Count != 0)
                {
                    foreach (var spec in stockinInfos)
                    {
                        // Quantities of the same spec and defect from different suites are summed;
                        // suites contributing 2 and 4 of one component give 6.
                        var size = 0M;
                        foreach (var info in specList)
                        {
                            if (info["spec_id"].Equals(spec["spec_id"]) && info["defect"].Equals(spec["defect"]))
                                size += info["stockin_num"].ToDecimal(0);
                        }

                        // Same dictionary shape as the stock-in import, so
                        // AddGoodSpecInfoWithoutAlert can merge or bind it. Source position starts
                        // at 0.
                        arr.Add(new Dictionary<string, object>()
                        {
                            {"spec_id", (int) spec["spec_id"]},
                            {"batch_id", Convert.ToInt32(spec["batch_id"])},
                            {"batch_no", (string) spec["batch_no"]},
                            {"expire_date", (string) spec["expire_date"]},
                            {"brand_id", (int) spec["brand_id"]},
                            {"spec_no", (string) spec["spec_no"]},
                            {"from_position_id", 0},
                            {"goods_no", (string) spec["goods_no"]},
                            {"goods_name", (string) spec["goods_name"]},
                            {"short_name", (string) spec["short_name"]},
                            {"goods_brand", (string) spec["goods_brand"]},
                            {"defect", Convert.ToInt32(spec["defect"])},
                            {"spec_code", (string) spec["spec_code"]},
                            {"spec_name", (string) spec["spec_name"]},
                            {"barcode", (string) spec["barcode"]},
                            {"stock_num", spec["stock_num"].ToGoodsNum()},
                            {"avaliable_num", spec["avaliable_num"].ToGoodsNum()},
                            {"available_send_num", spec["available_send_num"].ToGoodsNum()},
                            {"unit_name", (string) spec["unit_name"]},
                            {"unit_id", (int) spec["unit_id"]},
                            {"aux_unit_name", (string) spec["aux_unit_name"]},
                            {"unit_ratio", (decimal) spec["unit_ratio"]},
                            {"stockin_num", size.ToGoodsNum()},
                            {"base_unit_id", (int) spec["base_unit_id"]},
                            {"weight", (decimal) spec["weight"]},
                            {"volume", (decimal) spec["volume"]},
                            {"out_price", (decimal) spec["out_price"]},
                            {"in_price", (decimal) spec["in_price"]}
                        });
                    }

                    // 省略在调入单明细弹出框提示
                    AddGoodSpecInfo(arr, false);
                }
            }

            // 显示错误列表
            showErrorList(errorList);
        }

        // 添加失败的记录下来
        private void RecordError(List<Row> errorList, string goodsInfo, string errorMsg)
        {
            // Adds a two-column row of goods description and reason to the list that showErrorList
            // displays.
            var row = new Row(new[] { "goods_info", "error_info" }, new[] { goodsInfo, errorMsg });
            errorList.Add(row);
        }

        /// <summary>
        /// Shows collected errors in a modal list with one return button. An empty list shows
        /// nothing. The button goes to unblockErrorHandle, which closes the dialog, and the result
        /// is not used.
        /// </summary>
        private void showErrorList(List<Row> errorList)
        {
            if (errorList.Count > 0)
            {
                if (this.audio != null)
                    this.audio.Play("f");
                var errorListArg = new ErrorListParams();
                errorListArg.Title = "错误列表";
                errorListArg.Buttons = new TupleList
                {
                    { "btn_break", "返回"}
                };
                errorListArg.Click = new Action<Window, string>((self, btn) => unblockErrorHandle(self, btn));
                errorListArg.Head = new TupleList
                {
                    {"goods_info", "货品信息"},
                    {"error_info", "错误原因"}
                };
                errorListArg.Rows = errorList;
                var errorResult = DoModal<ErrorListWindow, ErrorListParams>(null, errorListArg);
            }
        }
        /// <summary>
        /// Signature shared by OnNumChange and OnNum2Change, so OnApply can pick the recompute step
        /// by field name.
        /// </summary>
        delegate void NumChange(Element el);
    }
}
