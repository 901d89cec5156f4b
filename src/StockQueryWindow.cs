/*
 * Drives a warehouse stock window: the top grid lists item-level stock for the chosen warehouse,
 * and the bottom tabs show detail for whichever row is checked. OnLoad reads the custom column
 * headers, caches the grid element, wires the tab lists to their adapters and then reads the
 * warehouse, which runs the first search. Each search rebinds the grid, keeps its filter in
 * totalParams for the on-demand totals, rebuilds the zone menus and collapses the totals panel.
 * Menu and button handlers act on checked rows through named database calls, then refresh only the
 * affected rows where they can. warehouseId, tabZoneQueryMode and errorWin are shared across
 * handlers, and errorWin is ended when the window unloads.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// The view named here holds the elements that the selectors used throughout this class query.
    /// </summary>
    [Window(View = "stock/stock_query/stock_query.html", Title = "库存管理", Style = Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    class StockQueryWindow : BaseWindow<object>
    {
        /// <summary>
        /// Set from #warehouse_list when the warehouse changes and read by most handlers.
        /// DelZeroNum also rewrites it, while the batch-move and WMS query handlers read the list
        /// into locals of their own.
        /// </summary>
        int warehouseId = 0;
        /// <summary>
        /// Cached in OnLoad before the first search runs, because OnClickSearch binds through it
        /// straight away.
        /// </summary>
        Element stockSpecList;
        /// <summary>
        /// Holds only the most recent error-list window; each new one replaces the reference, so
        /// CloseErrorList ends only the latest.
        /// </summary>
        Window errorWin;
        /// <summary>
        /// A second copy of the search filter, taken together with the grid bind so the totals
        /// match the listed rows. The import-code searches leave it unchanged, so after one of them
        /// the totals reflect the last plain search.
        /// </summary>
        Dictionary<String, Object> totalParams;//总成本总零售价总库存参数
        /// <summary>
        /// Picks between the two zone-stock procedures: 1 selects the GBE variant, any other value
        /// the default. It is set from the mode menu and read each time the zone tab binds.
        /// </summary>
        int tabZoneQueryMode = 0;//库区库位查询模式（库区带库区，GBE不带库区）
        /// <summary>
        /// Loaded once in OnLoad and passed to every DbPageBind2 of the main grid.
        /// </summary>
        Dictionary<String, String> userDefineHeaders;

        public StockQueryWindow()
        {
            
        }

        /// <summary>
        /// The order matters: the headers and stockSpecList must be ready before OnWarehouseChange,
        /// because that call triggers OnClickSearch, which binds the grid with both.
        /// </summary>
        protected override void OnLoad()
        {
            //加载自定义标题列
            userDefineHeaders = ControlUtils.GetSettingPropCache(CustomAttrType.USER_DEFINE_STOCK, true);

            // Shows the label of the mode-0 option on the zone mode button, matching
            // tabZoneQueryMode's starting value of 0.
            Q("#btn_zone_query_type").SetText(Q("#opt_zone_query_mode>option[mode=0]").GetText());
            stockSpecList = Q("#stock_spec_list");
            //库位库存
            this.BindAttach(new Dictionary<string, string>()
            {
                {"#goods_position_stock_list", "wms.StockSpec.getPositionStockAdapter"},
                {"#goods_stock_detail_list", "wms.StockSpec.getStockDetailAdapter"},
                {"#alarm_stock_spec_list", "wms.StockSpec.getRealAlarmAdapter"},
                {"#move_order_detail_list","wms.StockSpec.getMoveOrderDetailAdapter"},
                {"#stock_spec_log_list","wms.StockSpec.getLogAdapter"},
                {"#goods_zone_stock_list","wms.StockSpec.getZoneStockDetail"}
            });
            // Reads the preselected warehouse and runs the first search.
            OnWarehouseChange();
            RefTotal();
        }

        /// <summary>
        /// Collapses the totals panel back to its clickable link and blanks the three headline
        /// values, so totals from an earlier filter are not left on screen. OnClickTotal fills them
        /// again when asked.
        /// </summary>
        private void RefTotal()
        {
            Q("#total_click").SetStyleAttr("display", "inline");
            Q("#total_info").SetStyleAttr("display", "none");
            Q("#more").SetStyleAttr("display", "none");
            Q("#total_stock").SetValue("");
            Q("#total_price_cost").SetValue("");
            Q("#total_retail_price").SetValue("");
        }

        /// <summary>
        /// Fetches totals only on demand. When no rows are listed (#total_count is 0), it shows
        /// zeros without any database call. Otherwise it queries with totalParams; a null stock
        /// total also yields zeros, and a null cost or retail total is shown as fixed text instead
        /// of an amount. After the headline values, it fills a detailed in-transit breakdown.
        /// </summary>
        [MouseUp("#total_click")]
        void OnClickTotal()
        {
            Q("#total_click").SetStyleAttr("display", "none");
            Q("#total_info").SetStyleAttr("display", "inline");
            Q("#more").SetStyleAttr("display", "inline");
            if (Q("#total_count").IntegerValue == 0)
            {
                Q("#total_stock").SetValue(ModelUtils.ToGoodsNum(0));
                Q("#total_price_cost").SetValue(ModelUtils.ToAmount(0));
                Q("#total_retail_price").SetValue(ModelUtils.ToAmount(0));
                return;
            }
            // Uses the filter captured at the last search, not whatever is currently typed in the
            // bar.
            var total = DB.Call("wms.StockSpec.queryTotalStockInfo", totalParams) as IDictionary<String, Object>;
            // A null stock total is treated as no stock at all, so the cost fields are zeroed
            // without checking them one by one.
            if (total["total_stock_num"] == null)
            {
                Q("#total_stock").SetValue(ModelUtils.ToGoodsNum(0));
                Q("#total_price_cost").SetValue(ModelUtils.ToAmount(0));
                Q("#total_retail_price").SetValue(ModelUtils.ToAmount(0));
                return;
            }
            // The stock count is formatted with ToAmount here, while the zero paths and the
            // in-transit counts use ToGoodsNum.
            Q("#total_stock").SetValue(ModelUtils.ToAmount(total["total_stock_num"]));
            if (total["total_stock_cost"] != null)
            {
                Q("#total_price_cost").SetValue(ModelUtils.ToAmount(total["total_stock_cost"]));
            }
            else
            {
                Q("#total_price_cost").SetValue("无权限");
            }
            if (total["total_stock_retail_price"] != null)
            {
                Q("#total_retail_price").SetValue(ModelUtils.ToAmount(total["total_stock_retail_price"]));
            }
            else
            {
                Q("#total_retail_price").SetValue("无权限");
            }
            // Each in-transit cost that comes back null is replaced by fixed text. The matching
            // retail totals go to ToAmount as they are.
            string totalPurchaseCost = total["total_purchase_cost"] != null ? ModelUtils.ToAmount(total["total_purchase_cost"]) : "无权限";
            string totalTransferCost = total["total_transfer_cost"] != null ? ModelUtils.ToAmount(total["total_transfer_cost"]) : "无权限";
            string totalRefundOnwayCost = total["total_refund_onway_cost"] != null ? ModelUtils.ToAmount(total["total_refund_onway_cost"]) : "无权限";
            // Fills twelve slots: count, cost and retail for purchase, transfer and refund in
            // transit, then volume and two weight totals. The volume is divided by 1,000,000
            // before formatting, so a stored 2,500,000 reaches ToAmount as 2.5.
            Q("#more_total_info").SetValue(string.Format("采购在途:{0} 采购在途总成本:{1} 采购在途总零售价:{2} \r\r" +
                "调拨在途:{3} 调拨在途总成本:{4} 调拨在途总零售价:{5} \r\r" +
                "退货在途:{6} 退货在途总成本:{7} 退货在途总零售价:{8} \r\r" +
                "总体积:{9} \r\r" +
                "剩余预估总重量（合计）:{10}\r\r" +
                "剩余实际总重量（合计）:{11}",
                ModelUtils.ToGoodsNum(total["total_purchase_num"]), totalPurchaseCost, ModelUtils.ToAmount(total["total_purchase_retail_price"]),
                ModelUtils.ToGoodsNum(total["total_transfer_num"]), totalTransferCost, ModelUtils.ToAmount(total["total_transfer_retail_price"]),
                ModelUtils.ToGoodsNum(total["total_refund_onway_num"]), totalRefundOnwayCost, ModelUtils.ToAmount(total["total_refund_onway_retail_price"]),
                ModelUtils.ToAmount(total["total_volume"].ToDecimal()/1000000), ModelUtils.ToAmount(total["total_weight"]), ModelUtils.ToAmount(total["total_actual_weight"])));
        }

        /// <summary>
        /// Ends the most recent error-list window opened from here, if there is one.
        /// </summary>
        void CloseErrorList()
        {
            if (errorWin != null) errorWin.EndDialog(ModalResult.OK);
        }

        /// <summary>
        /// Ends any open error list together with this window.
        /// </summary>
        protected override void OnUnload()
        {
            CloseErrorList();
        }

        /// <summary>
        /// Caches the newly selected warehouse and reruns the search, which also rebuilds the zone
        /// menus for that warehouse.
        /// </summary>
        [SelectChanged("#warehouse_list")]
        void OnWarehouseChange()
        {
            warehouseId = Q("#warehouse_list").IntegerValue;
            OnClickSearch();
        }

        #region 导入

        /// <summary>
        /// Each import button calls Import(true) on its enclosing element. The two buttons differ
        /// only in the import code, stock_spec or stock_spec_detail.
        /// </summary>
        [Click("[import_code='stock_spec'] button")]
        void OnImportNew()
        {
            Q("[import_code='stock_spec']").Import(true);
        }

        [Click("[import_code='stock_spec_detail'] button")]
        void OnImportDetailNew()
        {
            Q("[import_code='stock_spec_detail']").Import(true);
        }
        #endregion

        #region 库存列表

        /// <summary>
        /// Passes the cached warehouseId rather than reading the list again.
        /// </summary>
        [Click("#btn_special_stock")]
        void OnSpecialStock()
        {
            DoModal<StockSpecialPositionQueryWindow, int>(null, warehouseId);
        }

        /// <summary>
        /// Runs on a row click and again whenever the bottom tabs switch. It mirrors the row's flag
        /// into #stock_flag, then hands the row's record id and spec id to BindTab together with
        /// OnBindTab, so the tab shown is bound for the checked row.
        /// </summary>
        [ClickTR("#stock_spec_list")]
        void OnClickGoodsList()
        {
            var el = Q("#stock_spec_list>tr:checked");
            // With no row checked, the flag box and the tabs keep their current contents.
            if (el == null) return;

            // A row without flag_id shows flag 0.
            int flagId = el.GetData("flag_id", 0);
            Q("#stock_flag").SetValue(flagId);

            long id = el.LongRecId();
            int specId = el.GetData("spec_id", 0);

            this.BindTab("#bottom_tabs", OnBindTab, id, specId);

        }

        /// <summary>
        /// Reuses the row-click handler, so a newly expanded tab is loaded for the row that is
        /// already checked.
        /// </summary>
        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickGoodsList();
        }

        //标签绑定数据
        void OnBindTab(string name, Element el, long stockSpecId, int specId)
        {
            // Binds only the list inside the tab whose name matches; an unknown name binds
            // nothing. The first three lists load in full, the last three are paged, and each is
            // keyed by the stock record id.
            switch (name)
            {
                case "goods_position_stock":
                    el.Q("#goods_position_stock_list").DbBind("wms.StockSpec.getPositionStockAdapter", stockSpecId);
                    break;
                case "goods_stock_detail":
                    el.Q("#goods_stock_detail_list").DbBind("wms.StockSpec.getStockDetailAdapter",stockSpecId);
                    break;
                case "alarm_stock_spec":
                    el.Q("#alarm_stock_spec_list").DbBind("wms.StockSpec.getRealAlarmAdapter",stockSpecId);
                    break;
                case "move_order_detail":
                    el.Q("#move_order_detail_list").DbPageBind("wms.StockSpec.getMoveOrderDetailAdapter", stockSpecId);
                    break;
                case "stock_spec_log":
                    el.Q("#stock_spec_log_list").DbPageBind("wms.StockSpec.getLogAdapter", stockSpecId);
                    break;
                case "goods_zone_stock":
                    // The zone tab re-reads tabZoneQueryMode on every bind, so its button label
                    // and procedure follow the last mode picked, even after switching rows.
                    Q("#btn_zone_query_type").SetText(Q(string.Format("#opt_zone_query_mode>option[mode={0}]", tabZoneQueryMode)).GetText());
                    string callSql = "wms.StockSpec.getZoneStockDetail";
                    if (tabZoneQueryMode == 1)
                    {
                        callSql = "wms.StockSpec.getZoneStockDetailGBE";
                    }
                    el.Q("#goods_zone_stock_list").DbPageBind(callSql, stockSpecId);
                    break;
            }
        }

        /// <summary>
        /// Reads the mode attribute from the clicked option; any value other than 1 falls back to
        /// the default procedure.
        /// </summary>
        [MouseClick("#opt_zone_query_mode>option")]
        void OnClickZoneQueryMode(Element e)
        {
            Q("#btn_zone_query_type").SetText(e.GetText());
            // Remembers the mode so later row selections bind the same variant. If no stock row is
            // checked, only the mode is remembered.
            tabZoneQueryMode = e.AttrInt("mode");
            string callSql = "wms.StockSpec.getZoneStockDetail";
            if (tabZoneQueryMode == 1)
            {
                callSql = "wms.StockSpec.getZoneStockDetailGBE";
            }
            // Binds the zone list directly by the checked row's record id rather than through
            // BindTab, so it rebinds even when the zone tab is not the one shown.
            var checkedEl = Q("#stock_spec_list>tr:checked");
            if (checkedEl == null) return;
            Q("#goods_zone_stock_list").DbPageBind(callSql, checkedEl.LongRecId());
        }

        //货位管理-设为默认货位
        [Command("#mnu_set_default_position")]
        void OnClickSetDefaultPosition()
        {
            // Needs both a stock row and a position row. The position row supplies the spec id,
            // the defect flag and the position id; the stock row is only checked for presence.
            var el = Q("#stock_spec_list > tr:checked");
            var positionEl = Q("#goods_position_stock_list > tr:checked");
            if (el == null)
            {
                Alert("请选择单品");
                return;
            }
            if (positionEl == null)
            {
                Alert("请选择货位");
                return;
            }
            if (!Confirm("是否要将该货位设置成默认货位？"))
            {
                return;
            }
            int specId = positionEl.GetData("spec_id", 0);
            bool defect = positionEl.GetData("defect", false);
            int positionId = positionEl.GetData("position_id", 0);

            // Afterwards only the position list is refreshed; the main grid keeps its rows.
            DB.Call("wms.PositionCapacity.setDefaultPosition", specId, defect, positionId);
            Q("#goods_position_stock_list").DbRefresh();
        }

        /// <summary>
        /// Calls the same procedure twice: with true it only counts the zero-stock items in the
        /// warehouse, and with false it deletes them. The count drives the confirmation, so 37
        /// items gives a prompt naming 37. The final alert reports the number returned by the
        /// delete call, not the earlier count.
        /// </summary>
        [Click("#btn_del")]
        private void DelZeroNum()
        {
            // Re-reads the warehouse first, so both the count and the delete target the warehouse
            // currently shown.
            warehouseId = Q("#warehouse_list").IntegerValue;
            //要先查库存为0的总数
            int totalNum = (int)DB.Call("wms.StockSpec.queryOrDelZero", warehouseId, true);
            if (totalNum == 0)
            {
                Alert("当前仓库没有库存为0的货品");
                return;
            }
            if (!Confirm("当前仓库共有" + totalNum + "个库存为0的货品，是否确认全部删除"))
            {
                return;
            }
            int res = 0;
            // The using block scopes DB.Protect(true, 180000) to the delete call alone; the
            // counting call above runs outside it.
            using (DB.Protect(true, 180000))
                res = (int)DB.Call("wms.StockSpec.queryOrDelZero", warehouseId, false);
            Alert("最高删除500条数据,删除了" + res + "个库存为0的货品");
            // Reruns the search so the deleted rows leave the grid and the totals panel resets.
            OnClickSearch();
        }

        /// <summary>
        /// Stops before querying if either low-number widget is marked invalid. Otherwise it reads
        /// every [qp] field in .flat_bar twice: one copy binds the grid and the other is kept in
        /// totalParams for OnClickTotal. Then it rebuilds the zone menus for warehouseId and
        /// collapses the totals.
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            if (Q("#search_info").Exists("widget[qp='available_low_num'][invalid],widget[qp='low_num'][invalid]"))
            {
                Alert("录入数字不是有效数字");
                return; 
            }
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            totalParams = this.ToQueryParam(".flat_bar", "[qp]");
            stockSpecList.DbPageBind2("wms.StockSpec.query", userDefineHeaders, param);
            GetZoneMenu();
            RefTotal();
        }

        /// <summary>
        /// Resets the filters and searches again straight away.
        /// </summary>
        [MouseClick("[class=clear_search]")]
        void OnClickClearSearch()
        {
            ClearConditions();

            OnClickSearch();
        }

        //清除当前可见的[qp]下的条件 && 清除当前隐藏的[qp]下的条件
        void ClearConditions()
        {
            // Works upward from the clear button to its .flat_bar; if either is missing, nothing
            // is cleared.
            var clearButton = Q(".clear_search");
            if (clearButton == null)
            {
                return;
            }
            var parent = clearButton.SelectParent(".flat_bar");
            if (parent == null)
            {
                return;
            }
            // Fields marked keep_qp are skipped. Every other field goes back to its defval
            // attribute, or to an empty string when it has none, and loses not_empty.
            var elements = parent.FindAll("[qp]:not([keep_qp])");
            foreach (var element in elements)
            {
                string defval = string.Empty;
                var defAttr = element.Attr("defval");
                if (defAttr != null) defval = defAttr;
                element.SetValue(defval, true);
                element.RemoveAttr("not_empty", true);
            }

            //把更多查询条件也清空
            var moreSearchEl = parent.FindFirst(".more_search");
            if (moreSearchEl != null)
            {
                // Removing hq from .more_search clears the extra filters kept there.
                moreSearchEl.RemoveAttr("hq", true);
            }
        }

        /// <summary>
        /// Asks for up to 3000 codes of at most 39 characters each, then queries with the current
        /// bar filters plus that list tagged spec_no. Cancelling the import leaves the grid as it
        /// was. Unlike OnClickSearch, it does not update totalParams, the zone menus or the totals.
        /// </summary>
        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            var args = new ExcelColumnImportParams { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39, MaxRowCount = 3000 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args) != ModalResult.OK)
                return;

            var param = Q(".flat_bar").ToQueryParam("[qp]");
            param.Add("no_list", args.ColumnData);
            param.Add("no_list_type", "spec_no");
            this.stockSpecList.DbPageBind2("wms.StockSpec.query", userDefineHeaders, param);

        }

        /// <summary>
        /// Works the same way as the spec-code search, but the list is tagged goods_no.
        /// </summary>
        [MouseClick("#btn_search_by_goods_no")]
        void OnClickSearchByGoodsNo()
        {
            var args = new ExcelColumnImportParams { Title = "导入货品编码", ColumnName = "货品编码", MaxCharCount = 39, MaxRowCount = 3000 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args) != ModalResult.OK)
                return;

            var param = Q(".flat_bar").ToQueryParam("[qp]");
            param.Add("no_list", args.ColumnData);
            param.Add("no_list_type", "goods_no");
            this.stockSpecList.DbPageBind2("wms.StockSpec.query", userDefineHeaders, param);
        }
        //双击打开货品档案
        [DblClickTR("#stock_spec_list")]
        void OnClickGoodsDetail()
        {
            // Opens the goods record with view set to true; a row without goods_id passes 0.
            var el = Q("#stock_spec_list > tr:checked");
            if (el == null)
            {
                Alert("选择货品无效，请重新选择!");
                return;
            }
            int goodsId = el.GetData("goods_id", 0);

            GoodsEditParams goodsParams = new GoodsEditParams();
            goodsParams.goodsId = goodsId;
            goodsParams.view = true;
            DoModal<GoodsEditWindow, GoodsEditParams>(null, goodsParams);
        }


        #endregion

        #region 库存管理

        /// <summary>
        /// Opens the quick-count dialog for the checked row in the cached warehouse. Only an OK
        /// result refreshes that one row, through RefreshSelectedRows.
        /// </summary>
        [Command("#mnu_stock_pd")]
        void OnCommandStockPd()
        {
            var el = Q("#stock_spec_list > tr:checked");
            if (el == null) return;

            int specId = el.GetData("spec_id", 0);
            bool defect = el.GetData("defect", false);

            var param = new FastPdParams() { WarehouseId = warehouseId, SpecId = specId, Defect = defect };
            if (DoModal<StockFastPdWindow, FastPdParams>(null, param) == ModalResult.OK)
            {
                var id = el.LongRecId();
                RefreshSelectedRows(new List<long> { id });
            }
        }

        /// <summary>
        /// Opens the stock change dialog for the checked row; the grid is not refreshed afterwards,
        /// whatever the result.
        /// </summary>
        [Command("#mnu_stock_change")]
        void OnCommandStockChange()
        {
            var el = Q("#stock_spec_list > tr:checked");
            if (el == null) return;

            int specId = el.GetData("spec_id", 0);
            bool defect = el.GetData("defect", false);


            var param = new StockChangeParams() { SpecId = specId, Defect = defect, WarehouseId = warehouseId };
            DoModal<StockChangeWindow, StockChangeParams>(null, param);
        }

        //创建虚拟仓调拨单
        [Command("#mnu_virtual_order")]
        void OnMnuCreateVirtualOrder()
        {
            // The permission is checked before the selection, so without the right nothing else is
            // read.
            if (!ModelUtils.HasRight("stock_info_query_create_virtual_order"))
            {
                Alert("无该功能权限");
                return;
            }
            // Collects every checked row with A. Between 1 and 1000 rows are accepted.
            var els = A("#stock_spec_list > tr:checked");
            if (els == null || els.Count == 0)
            {
                Alert("请选择行!");
                return;
            }
            if (els.Count > 1000)
            {
                Alert("选择的行数不能大于1000");
                return;
            }
            // Lists only the virtual warehouses returned for the current main warehouseId; a value
            // of 0 after OK means none was picked.
            var selectInput = new SelectInput { Title = "选择虚拟仓:", BindSQL = "setting.strategy.VirtualWarehouse.getVirtualWarehouseByMain", BindArgs = new object[] { warehouseId } };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { selectInput }) == ModalResult.OK)
            {
                int virWarehouseId = selectInput.Value;
                if (virWarehouseId == 0)
                {
                    Alert("请选择虚拟仓");
                    return;
                }
                List<int> specIds = new List<int>();
                List<decimal> numArrs = new List<decimal>();

                // Builds two parallel lists in which index i holds the spec id and the
                // available_num of the i-th checked row. For example, rows with specs 5 and 8 give
                // specIds [5, 8] and numArrs holding their two available amounts.
                foreach (var el in els)
                {
                    int specId = el.GetData("spec_id", 0);
                    var numEl = el.Field("available_num");
                    decimal availableNum = numEl.DecimalValue;

                    specIds.Add(specId);
                    numArrs.Add(availableNum);
                }
                VirtualWarehouseOrderObj args = new VirtualWarehouseOrderObj();
                args.specIds = specIds;
                args.numArrs = numArrs;
                args.virWarehouseId = virWarehouseId;
                args.sysWarehouseId = warehouseId;
                args.orderId = -2;

                // The edit window is opened by class name. Only an OK result goes on to offer
                // opening the order list through MainWindow.
                if (DoModal(className: "VirtualWarehouseOrderEditWindow", initParams: args) != ModalResult.OK)
                    return;

                if (Confirm("是否去虚拟仓单据界面进行审核操作?"))
                {
                    Window.FromName("MainWindow").Xcall("Open", "VirtualWarehouseOrderWindow");
                }
                
            }                 
            

        }

        [Command("#mnu_stock_modify_remark")]
        void OnCommandModifyRemark()
        {
            // Applies one remark to up to 100 checked rows. The dialog is prefilled from the row
            // that Q returns for the checked selector.
            var ids = stockSpecList.SelectedLongRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要修改的货品");
                return;
            }
            if (ids.Count > 100)
            {
                Alert("一次性修改库存货品备注不得超过100条!");
                return;
            }

            var el = Q("#stock_spec_list > tr:checked");
            string remark = el.Field("remark").StringValue;

            var param = new TextInput { Title = "备注:", Value = remark, Wide = true };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { param }) == ModalResult.OK)
            {
                // Writes the same text to every id, then rebinds only those rows.
                DB.Exec("wms.StockSpec.updateRemark", ids, param.Value);
                RefreshSelectedRows(ids);
            }
        }

        //批量移位
        [Command("#mnu_stock_batch_move")]
        void OnCommandBatchMovePosition()
        {
            // Accepts 1 to 500 rows. It reads the warehouse afresh from the list into a local that
            // shadows the field.
            var ids = stockSpecList.SelectedLongRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要批量移位的货品");
                return;
            }
            if (ids.Count > 500)
            {
                Alert("一次性批量移位货品不得超过500条!");
                return;
            }
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId <= 0)
            {
                Alert("请选择仓库");
                return;
            }
            var positionParam = new PositionSelectParams { WarehouseId = warehouseId };
            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, positionParam) != ModalResult.OK)
                return;
            // A move order is created only when a position above 0 was picked. If the move window
            // then ends with anything but OK, the order created here is deleted again.
            if (positionParam.PositionId > 0)
            {
                int mvOrderId = (int)DB.Call("wms.MoveOrder.batchMoveCreate", warehouseId, ids, positionParam.PositionId, false);
                if (DoModal<StockMoveWindow, int>(null, mvOrderId) != ModalResult.OK)
                {
                    DB.Call("wms.MoveOrder.batchMoveDelete", mvOrderId);//删除未处理数据
                }
                
            }
        }

        /// <summary>
        /// Shared by the menu and the button. The selector is limited to the current warehouse and
        /// allows several specs; after OK, the chosen specs are added there and the search reruns.
        /// </summary>
        [Command("#mnu_addspec")]
        [Click("#btn_addspec")]
        void OnAddSpec()
        {
            var param = new StockGoodsSpecSelectParams();
            param.Multiple = true;
            param.WarehouseIdList = new int[] { warehouseId };

            if (this.DoModal<StockGoodsSpecSelectWindow, StockGoodsSpecSelectParams>(null, param) == ModalResult.OK)
            {
                DB.Call("wms.StockSpec.addGoods", param.WarehouseIdList, param.SpecIds);

                OnClickSearch();
            }
        }

        /// <summary>
        /// Deletes the checked rows in one call. Any rows returned are items that could not be
        /// deleted and are listed keyed by spec_id. The search reruns either way, so the deleted
        /// rows drop out.
        /// </summary>
        [Command("#mnu_delspec")]
        void OnDelSpec()
        {
            var ids = stockSpecList.SelectedLongRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要删除的库存货品");
                return;
            }
            if (!Confirm("确定要删除货品吗?"))
            {
                return;
            }

            RowSet rows = DB.Rows("wms.StockSpec.deleteGoods", ids);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "不可删除货品列表",
                    Key = "spec_id",
                    Head = new TupleList() { { "goods_name", "货品名称" },{"error","错误原因"} },
                    Rows =  rows
                });
            }
            OnClickSearch();
        }

        //上传WMS+货品档案
        [Command("#mnu_push_wms")]
        void OnUploadWms()
        {
            // An empty result counts as success. Any returned rows are failures: they are shown in
            // the error list and the success alert is skipped.
            var ids = stockSpecList.SelectedLongRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要上传的货品");
                return;
            }
            if (!Confirm("确定将所选货品推送到WMS?"))
            {
                return;
            }
            RowSet rows = DB.Rows("wms.StockSpec.uploadGoodsToWms", ids);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "上传失败货品列表",
                    Key = "spec_id",
                    Head = new TupleList() { { "goods_name", "货品名称" }, { "error", "错误原因" } },
                    Rows = rows
                });
                return;
            }
            Alert("上传成功");

        }

        //查询WMS商品
        [Command("#mnu_query_spec")]
        void stockQueryWmsSpec()
        {
            // Caps the batch at 50 ids, then calls queryAndInsert. As with the upload, returned
            // rows are treated as failures and an empty set as success.
            var ids = stockSpecList.SelectedLongRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要查询库存的货品");
                return;
            }
            //一次性请求wms容易请求超时，限制在50条
            if (ids.Count > 50)
            {
                Alert("查询数量不能超过50条");
                return;
            }
            int warehouseId = Q("#warehouse_list").IntegerValue;

            RowSet rows = DB.Rows("wms.StockSpec.queryAndInsert", ids);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "上传失败货品列表",
                    Key = "spec_id",
                    Head = new TupleList() { { "goods_name", "货品名称" }, { "error", "错误原因" } },
                    Rows = rows
                });
                return;
            }
            Alert("上传成功");
        }

        //库存查询
        [Command("#mnu_query_stock")]
        void stockQueryByWms()
        {
            // Expects a dictionary with flag, items and message. When flag is success and items
            // are present, the checked rows are rebound and the items shown in a list without a
            // Key. Success with no items ends any open error list and reports failure. Any other
            // flag reports failure with message appended, which may be null.
            var ids = stockSpecList.SelectedLongRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要查询库存的货品");
                return;
            }
            //一次性请求wms容易请求超时，限制在50条
            if (ids.Count > 50)
            {
                Alert("查询数量不能超过50条");
                return;
            }
            int warehouseId = Q("#warehouse_list").IntegerValue;
            IDictionary result = (IDictionary)DB.Call("wms.StockSpec.queryStockByWms", warehouseId, ids, false);
            // The cast requires flag to be a string or null; a null flag takes the failure branch.
            string flag = (string)result["flag"];
            IList items = (IList)result["items"];
            //旧版本wms可能不返回message字段
            object message = result["message"];
            if("success" == flag){
                if (items == null || items.Count == 0)
                {
                    CloseErrorList();
                    Alert("库存查询失败");
                    return;
                }
                // Rows are rebound before the list opens, so the grid already reflects the query
                // that the list reports.
                RefreshSelectedRows(ids);
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "货品库存查询列表",
                    Head = new TupleList() { { "item_code", "商家编码" }, { "inventory_type", "库存类型" }, { "quantity", "外部库存" } },
                    Rows = items
                });
            }else{
                Alert("库存查询失败，原因：" + message);
            }
        }
        #endregion

        #region 标记
        /// <summary>
        /// When the flag editor closes, both the flag dropdown and the flag menu reload, whatever
        /// the result, so edits appear in both.
        /// </summary>
        [Click("#btn_flag")]
        void OnClickFlag()
        {
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCK);
            Q("#stock_flag").DbRefresh();
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }

        /// <summary>
        /// Handles both the dropdown and the menu items. In the dropdown, picking an option marked
        /// unuse only resets it to 0 and changes nothing. The new flag comes from the li's value
        /// attribute (0 if missing) or from the dropdown's value.
        /// </summary>
        [SelectChanged("#stock_flag")]
        [Command("#mnu_chg_flag > li")]
        void OnChgFlag(Element e)
        {
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }

            var ids = stockSpecList.SelectedLongRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择要修改的行");
                return;
            }
            if (!Confirm("确定要修改标记吗?"))
            {
                return;
            }

            object flag = e.TagName == "li" ? e.AttrInt("value", 0) : e.Value;
            // Sets the flag on all checked rows in one call, then rebinds just those rows.
            DB.Call("wms.StockSpec.chgFlag", ids, flag);

            RefreshSelectedRows(ids);

        }

        #endregion

        #region 库存与货位管理
        /// <summary>
        /// Above 100 ids the whole grid reloads; up to 100, only those rows are rebound through
        /// batchQuery, matched on rec_id, with wms.StockSpec.query also passed. So 101 ids reloads
        /// the list, while 100 ids rebinds rows. force is passed through unchanged.
        /// </summary>
        private void RefreshSelectedRows(List<long> ids, bool force = false)
        {
            if (ids.Count > 100)
            {
                //一次性刷新过多行性能有问题
                this.stockSpecList.DbRefresh();
            }
            else
            {
                this.RebindSelected("#stock_spec_list", "wms.StockSpec.batchQuery", "rec_id", ids, "wms.StockSpec.query", force);
            }
        }

        //上移
        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            // Exactly one row must be selected. The row above it becomes the swap partner.
            if (Q("#goods_stock_detail_list").SelectedLongRowsId(true).Count != 1)
            {
                Alert("请选择一行");
                return;
            }

            Element firstRow = Q("#goods_stock_detail_list").SelectedRow();
            if (firstRow == null)
                return;
            // Prev of the first data row is the header, which is tested for so the move stops
            // there.
            Element secondRow = firstRow.Prev();
            if (secondRow == null || secondRow.Test(".header"))
                return;
            SwapStockoutSeq(firstRow, secondRow);
        }

        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            if (Q("#goods_stock_detail_list").SelectedLongRowsId(true).Count != 1)
            {
                Alert("请选择一行");
                return;
            }

            Element firstRow = Q("#goods_stock_detail_list").SelectedRow();
            if (firstRow == null)
                return;
            // The last row has no next row, so the move stops there.
            Element secondRow = firstRow.Next();
            if (secondRow == null)
                return;
            SwapStockoutSeq(firstRow, secondRow);
        }

        [Click("#btn_swap")]
        void OnClickSwap()
        {
            // Exactly two checked rows are swapped. Unlike the move buttons, the list is then
            // reloaded from the database.
            var checkedRows = Q("#goods_stock_detail_list").FindAll("tr:checked");
            if (checkedRows.Count != 2)
            {
                Alert("请选择要交换的两行");
                return;
            }
            SwapStockoutSeq(checkedRows[0], checkedRows[1]);
            Q("#goods_stock_detail_list").DbRefresh();
        }

        /// <summary>
        /// Swaps the stockout sequence of the two detail records in the database first, then swaps
        /// the rows on screen and updates the list, so the display matches without a reload. If
        /// DB.Exec throws, the on-screen swap does not happen.
        /// </summary>
        private void SwapStockoutSeq(Element first, Element second)
        {
            DB.Exec("wms.StockSpec.exchangeStockoutSeq", first.LongRecId(), second.LongRecId());
            first.Swap(second);
            Q("#goods_stock_detail_list").Update(true);
        }

        //双击打开修改预警库存窗口
        [DblClickTR("#alarm_stock_spec_list")]
        void OnDClickChgAlarmStock(Element e)
        {
            // Uses the checked alarm row's record id rather than the element passed in. Only an OK
            // result reloads the alarm list.
            var el = Q("#alarm_stock_spec_list > tr:checked");
            if (el == null)
            {
                Alert("请选择要修改警戒库存的单品");
                return;
            }
            long id = el.LongRecId();

            if (DoModal<SpecChgAlarmStockWindow, long>(null, id) == ModalResult.OK)
            {
                Q("#alarm_stock_spec_list").DbRefresh();
            }

        }
        //右键菜单-设置为默认货位
        [Command("#mnu_set_default_position")]
        void OnCommandSetDefaultPosition(Element e)
        {
            // Reads the spec and position from the checked position row. Position 0 is refused, so
            // only a known position is set as the default for the cached warehouse.
            var positionEl = Q("#goods_position_stock_list > tr:checked");
            if (positionEl == null)
            {
                Alert("请选择单品");
                return;
            }
            int specId = positionEl.GetData("spec_id", 0);
            int positionId = positionEl.GetData("position_id", 0);
            if (positionId == 0)
            {
                Alert("未知货位不可设置成默认货位");
                return;
            }
            DB.Call("wms.StockSpec.setDefaultPoisition", warehouseId, specId, positionId);
            Q("#goods_position_stock_list").DbRefresh();
        }

        //货位管理-设置默认货位
        [Command("#mnu_default_position")]
        void OnCommandSetPosition(Element e)
        {
            // The spec and current position come from the checked row of the default-position
            // list, and the current position preselects the picker. After OK and confirmation,
            // position 0 is refused.
            var specId = Q("#goods_default_position_list > tr:checked").GetData("spec_id", 0);
            var oldPositionId = Q("#goods_default_position_list > tr:checked").GetData("position_id", 0);
            var param = new PositionSelectParams { WarehouseId = warehouseId, PositionId = oldPositionId };
            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, param) == ModalResult.OK)
            {
                if (!Confirm("确定更改默认货位?"))
                {
                    return;
                }
                if (param.PositionId == 0)
                {
                    Alert("未知货位不可设置成默认货位");
                    return;
                }
                DB.Call("wms.StockSpec.setDefaultPoisition", warehouseId, specId, param.PositionId);
                Q("#goods_default_position_list").DbRefresh();
            }
        }

        //货位管理-删除货位
        [Click("#btn_delete")]
        void OnClickDelete()
        {
            // Only a position row whose stock_num is exactly 0 can be deleted. It is removed by
            // its int record id (RecId, not LongRecId), and then the list reloads.
            var el = Q("#goods_position_stock_list>tr:checked");
            if (el == null)
            {
                Alert("请选择要删除的行！");
                return;
            }
            decimal stockNum = el.Field("stock_num").DecimalValue;
            if (stockNum != 0)
            {
                Alert("库存量不为0，不能删除");
                return;
            }
            if (!Confirm("确定要删除此货品在仓库中的货位吗？"))
            {
                return;
            }
            int id = el.RecId();
            DB.Exec("wms.StockSpec.deleteEmptyPosition", id);
            Q("#goods_position_stock_list").DbRefresh();
        }

        [Command("#mnu_delete_empty_position_all > li")]
        void OnClickDeleteEmptyPositionAll(Element e)
        {
            // The item's zone_id sets the scope. The value -1, from the first entry that
            // GetZoneMenuImpl builds, passes null as the zone to cover the whole warehouse; any
            // other value limits the delete to that zone. The confirmation names the zone by the
            // item's text.
            int zoneId = e.GetData("zone_id", 0);
            if (zoneId == -1)
            {
                if (!Confirm("确定删除整仓无库存货位？"))
                {
                    return;
                }
                DB.Call("wms.StockSpec.deleteEmptySpecPositionOfWarehouse", warehouseId, null);
            }
            else
            {
                if (!Confirm("确定删除【" + e.GetText() + "】无库存货位？"))
                {
                    return;
                }
                DB.Call("wms.StockSpec.deleteEmptySpecPositionOfWarehouse", warehouseId, zoneId);
            }
            Q("#goods_position_stock_list").DbRefresh();
            Alert("完成");
        }

        [Command("#mnu_delete_empty_position_selected > li")]
        void OnClickDeleteEmptyPositionSelected(Element e)
        {
            // Applies the same zone rule as the whole-warehouse variant, but only to the checked
            // stock rows, and at least one must be checked.
            int zoneId = e.GetData("zone_id", 0);
            var ids = stockSpecList.SelectedLongRowsId(false);
            if (ids.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            if (zoneId == -1)
            {
                if (!Confirm("确定删除所选货品所有无库存货位？"))
                {
                    return;
                }
                DB.Call("wms.StockSpec.deleteEmptySpecPosition", ids, null);
            }
            else
            {
                if (!Confirm("确定删除所选货品在【" + e.GetText() + "】无库存货位？"))
                {
                    return;
                }
                DB.Call("wms.StockSpec.deleteEmptySpecPosition", ids, zoneId);
            }  
            Q("#goods_position_stock_list").DbRefresh();
            Alert("完成");
        }

        /// <summary>
        /// Loads the zones of the cached warehouse once and fills both delete menus from the same
        /// rows, so the two menus offer the same scopes.
        /// </summary>
        void GetZoneMenu()
        {
            RowSet rows = DB.Rows("setting.WarehousePosition.getZoneList", warehouseId);
            GetZoneMenuImpl(Q("#mnu_delete_empty_position_selected"), rows);
            GetZoneMenuImpl(Q("#mnu_delete_empty_position_all"), rows);
        }

        /// <summary>
        /// Clears the menu, adds the -1 entry first, then one li per zone carrying its zone_id and
        /// name. With no zones, only the -1 entry remains. zone_id is cast to int, so the column
        /// must hold an int.
        /// </summary>
        void GetZoneMenuImpl(Element zoneMnu, RowSet rows)
        {
            zoneMnu.Clear(true);
            Element element = new Element("li").SetData("zone_id", -1).SetText("全部货区", true);
            zoneMnu.Append(element);
            foreach (Row row in rows)
            {
                Element el = new Element("li").SetData("zone_id", (int)row["zone_id"]).SetText(row["name"], true);
                zoneMnu.Append(el);
            }
        }

        //货位移位
        [Command("#mnu_stock_move_position")]
        void OnClickMovePosition()
        {
            // The spec and defect flag come from the stock row. The position, batch, expiry, stock
            // and reserve amounts come from the checked detail row.
            var el = Q("#stock_spec_list > tr:checked");
            // Both the item row and the location row are required.
            var locationEl = Q("#goods_stock_detail_list > tr:checked");
            if (el == null)
            {
                Alert("请选择单品");
                return;
            }
            if (locationEl == null)
            {
                Alert("请选择货位");
                return;
            }

            var param = new StockMoveParams
            {
                WarehouseId = warehouseId,
                SpecId = el.GetData("spec_id", 0),
                Defect = el.GetData("defect", false),
                PositionId = locationEl.GetData("position_id", 0),
                BatchId = locationEl.GetData("batch_id", 0),
                ExpireDate = locationEl.Field("expire_date").StringValue,
                StockNum = locationEl.Field("stock_num").DecimalValue,
                ReserveNum = locationEl.Field("reserve_num").DecimalValue
            };
            // On OK, both the edited stock row and the detail list are reloaded.
            if (DoModal<StockMovePosition, StockMoveParams>(null, param) == ModalResult.OK)
            {
                var id = el.LongRecId();
                RefreshSelectedRows(new List<long> { id });

                Q("#goods_stock_detail_list").DbRefresh();
            }
        }
        #endregion

        [Command("#mnu_stocksyn")]
        void OnClickStockSyn()
        {
            List<int> specIds = new List<int>(); ;
            // Walks the checked non-header rows of the grid to collect their spec ids. An empty
            // selection stops before the sync call.
            stockSpecList.ForEach(delegate(Element element)
            {
                specIds.Add(element.GetData("spec_id", 0));
            }, "tr:not(.header):checked");
            if (specIds.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            // Returned rows are failures keyed by order_id. Either way, the checked rows are
            // rebound afterwards.
            RowSet rows = DB.Rows("fenxiao.sync.FenxiaoStockSyncRule.fxManualSyncStock", warehouseId, specIds);
            if (rows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "查询库存失败列表",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "商家编码" }, { "error", "错误原因" } },
                    Rows = rows
                });
            }
            else
            {
                Alert("查询成功");
            }
            RefreshSelectedRows(stockSpecList.SelectedLongRowsId(false));

        }

        //外部进销存管理
        [Click("#btn_adjust")]
        void OuterStockAdjust()
        {
            DoModal<OuterWarehouseStockAdjustWindow, int>(null, 1);
        }

        //实际占用库存设置
        [Click("#btn_actual_custom_stock_setting")]
        void OnActualCustomStockSetting()
        {
            DoModal<ActualCustomStockSettingWindow, int>(null,0);
        }

    }
}
