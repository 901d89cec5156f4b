/*
 * Shows a goods summary for stockout orders chosen by the caller, and lets the user act on checked
 * rows of the #tradegoods_gather grid. LackStockGatherParams carries the trade IDs, warehouse,
 * type code and optional query filters. OnLoad uses the type to set the title, toolbars and zone
 * selector, and then either runs the first search or waits for a zone to be chosen. Subclasses
 * supply OnSearch, which pages the summary into the grid. The menu handlers read spec IDs and
 * quantities from the checked rows and pass them to purchase, purchase-apply, supply-level and
 * supply-pre-edit flows; showlist is the only state kept between calls.
 */
using CommonUtil;
using Htmlayout;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Arguments handed to the window by its caller; type holds one of the TYPE_ constants, and
    /// queryParams being non-null switches several titles from "selected" to "all" stockout orders.
    /// </summary>
    class LackStockGatherParams
    {
        /// <summary>
        /// 出库单货品汇总
        /// </summary>
        public const int TYPE_STOCKOUT_GATHER = 0;
        /// <summary>
        /// 缺货汇总
        /// </summary>
        public const int TYPE_LACK_STOCKOUT_GATHER = 1;
        /// <summary>
        ///  出库单拣货区缺货货品汇总
        /// </summary>
        public const int TYPE_PICKZONE_LACK_STOCKOUT_GATHER = 2;
        /// <summary>
        ///  选中爆款出库单待补货品汇总
        /// </summary>
        public const int TYPE_IDENTICAL_LACK_STOCKOUT_GATHER = 5;
        /// <summary>
        ///  选中爆款出库单货品汇总
        /// </summary>
        public const int TYPE_IDENTICAL_STOCKOUT_GATHER = 6;
        /// <summary>
        /// 所有出库单待补货品汇总
        /// </summary>
        public const int TYPE_SUPPLY_STOCKOUT_GATHER = 7;
        /// <summary>
        /// 待查询的订单ID
        /// </summary>
        public List<int> tradeIds;
        /// <summary>
        /// 上层已经选择的货品
        /// </summary>
        public SelectGoods selectGoods;
        /// <summary>
        /// 仓库ID
        /// </summary>
        public string warehouseId;
        /// <summary>
        /// 类型：有多种类型：0 货品汇总 1 缺货汇总
        /// </summary>
        public short type;
        /// <summary>
        /// 查询参数
        /// </summary>
        public IDictionary<string, object> queryParams;
        /// <summary>
        /// 爆款订单ID
        /// </summary>
        public List<int> identicalIds;
    }

    abstract class LackStockGatherWindow : BaseWindow<LackStockGatherParams>
    {
        /// <summary>
        /// Holds the result list opened by the batch purchase or purchase-apply handlers, so that
        /// OnUnload can close it; each new batch result replaces the reference.
        /// </summary>
        private ErrorListWindow showlist;
        protected override void OnLoad()
        {
            // The setting is read with a default of false; when zone-based supply is on, the
            // pick-zone lack summary is refused with an alert and the dialog is ended.
            bool supplyBaseZone = DB.Cfg.Get("sales_stock_supply_goods_by_zone", false);

            if (supplyBaseZone && this.args.type == LackStockGatherParams.TYPE_PICKZONE_LACK_STOCKOUT_GATHER)
            {
                this.Alert("按货区补货暂不支持拣货区出库单缺货汇总");
                EndDialog(1);
            }

            // The command bar itself is shown, while its direct btn children are hidden.
            this.Q(".cmdbar").SetStyleAttr("display", "block");
            this.Q(".cmdbar > btn").SetStyleAttr("display", "none");

            //图片贴士添加预加载防止重复加载
            this.Q(".show_pic").RemoveAttr("pretrade");

            // Hides the collapsible query area.
            this.Q(".query_collapse").SetStyleAttr("display", "none");

            // Loads the custom goods property names into the #prop element.
            ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "prop", "#prop", string.Empty, true);

            // With no trade IDs and a type other than the two identical types, the grid is only
            // attached to queryGatherForSpec and the method returns, so no title, toolbar or
            // search is set up; the identical types fall through even without IDs.
            if (this.args.tradeIds == null || this.args.tradeIds.Count == 0)
            {
                if (this.args.type != LackStockGatherParams.TYPE_IDENTICAL_LACK_STOCKOUT_GATHER && this.args.type != LackStockGatherParams.TYPE_IDENTICAL_STOCKOUT_GATHER)
                {
                    this.Q("#tradegoods_gather").Xcall("attach", "sales.PreTrade.queryGatherForSpec");
                    return;
                }
            }

            // The title follows the type; for types 0, 2 and 7, a non-null queryParams gives the
            // "all stockout orders" wording and null gives the "selected" wording; other values
            // leave the title unchanged.
            switch (args.type)
            {
                case LackStockGatherParams.TYPE_STOCKOUT_GATHER:
                    if (this.args.queryParams != null)
                    {
                        this.SetTitle("所有出库单货品汇总");
                    }
                    else
                    {
                        this.SetTitle("选中出库单货品汇总");
                    }
                    break;
                case LackStockGatherParams.TYPE_LACK_STOCKOUT_GATHER:
                    this.SetTitle("选中出库单缺货货品汇总");
                    break;
                case LackStockGatherParams.TYPE_PICKZONE_LACK_STOCKOUT_GATHER:
                    if (this.args.queryParams != null)
                    {
                        this.SetTitle("所有出库单拣货区缺货货品汇总");

                    }
                    else
                    {
                        this.SetTitle("选中出库单拣货区缺货货品汇总");
                    }
                    break;
                case LackStockGatherParams.TYPE_IDENTICAL_LACK_STOCKOUT_GATHER:
                    this.SetTitle("选中爆款出库单缺货汇总");
                    break;
                case LackStockGatherParams.TYPE_IDENTICAL_STOCKOUT_GATHER:
                    this.SetTitle("选中爆款出库单货品汇总");
                    break;
                case LackStockGatherParams.TYPE_SUPPLY_STOCKOUT_GATHER:
                    if (this.args.queryParams != null)
                    {
                        this.SetTitle("所有出库单待补货品汇总");
                    }
                    else
                    {
                        this.SetTitle("选中出库单待补货品汇总");
                    }
                    break;
            }
            // flat_bar2 starts hidden and is shown again only for the identical types below.
            Q("#flat_bar2").SetStyleAttr("display", "none");
            // The pick-zone and supply types show flat_bar1, the supply-level menu and the
            // total-number type, and bind the zone selector to the SUPPLY zones of the warehouse;
            // no search runs here, because OnSearch refuses to run until a zone is picked.
            if (args.type == LackStockGatherParams.TYPE_PICKZONE_LACK_STOCKOUT_GATHER
            || args.type == LackStockGatherParams.TYPE_SUPPLY_STOCKOUT_GATHER)
            {
                Q("#flat_bar1").SetStyleAttr("display", "block");
                Q("#mnu_manual_set_supply_level").SetStyleAttr("display", "block");
                Q("#total_num_type").SetStyleAttr("display", "block");
                Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", this.args.warehouseId, (int)WarehouseZoneType.SUPPLY);
            }
            else if (args.type == LackStockGatherParams.TYPE_IDENTICAL_LACK_STOCKOUT_GATHER || args.type == LackStockGatherParams.TYPE_IDENTICAL_STOCKOUT_GATHER)
            {
                // The identical types preset the warehouse filter and bind zones with the negated
                // PICK zone type; they do not search on load either.
                Q("[qp=warehouse_id]").SetValue(this.args.warehouseId);
                Q("#flat_bar2").SetStyleAttr("display", "block");
                Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", this.args.warehouseId, -(int)WarehouseZoneType.PICK);
            }
            else
            {
                // Every other type searches at once with the default filters.
                this.OnSearch();
            }
        }

        protected override void OnUnload()
        {
            // Closes a result list that is still open, so it does not outlive this window.
            if (this.showlist != null)
            {
                showlist.EndDialog(1);
                showlist = null;
            }
        }

        /// <summary>
        /// Bound to the search button; each subclass builds its own query.
        /// </summary>
        [Click("#btn_search")]
        protected abstract void OnSearch();

        /// <summary>
        /// 采购选中的货品
        /// </summary>
        [Htmlayout.Command("#mnu_purchase_select")]
        private void OnClickPurchase()
        {
            // SelectedRow returning null means nothing is selected, so the purchase is not
            // started.
            if (this.Q("#tradegoods_gather").SelectedRow() == null)
            {
                this.Alert("请选择要采购的货品");
                return;
            }
            // The warehouse starts at 0 and is passed to the provider window, which may fill it
            // in.
            int selectWarehouseID = 0; //优先按订单下单选择的仓库ID选择
            var rows = this.A("#tradegoods_gather > tr:checked");
            int providerID = 0;
            // The provider is taken from the first checked row whose provider_id is above 0, and
            // stays 0 if there is none.
            foreach (var row in rows)
            {
                providerID = row.GetData("provider_id", 0);
                if (providerID > 0)
                    break;
            }

            var purchaseParam = new PurchaseAlarmParams() { providerID = providerID, warehouseID = selectWarehouseID, warehouseIDs = string.Empty };
            // The provider window works on purchaseParam, so the provider and warehouse read
            // afterwards are whatever the user confirmed; the order is built only on IDOK.
            if (this.DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>(null, purchaseParam) == IDOK)
            {
                //构建采购单货品列表
                Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
                // Sums lack_count per spec ID across the checked rows; for example, two checked
                // rows for spec 12 with 3 and 5 give specInfo[12] = 8.
                ForEach(element =>
                {
                    int specId = element.RecId();
                    decimal currlackNum = element.Field("lack_count").DecimalValue;//缺货量
                    decimal oldlackNum = specInfo.GetValue(specId, 0);
                    specInfo[specId] = currlackNum + oldlackNum;
                }, "#tradegoods_gather > tr:checked");

                var purchase = new PurchaseOrderParam() { providerID = purchaseParam.providerID, warehouseID = purchaseParam.warehouseID, specInfo = specInfo };
                // Opens a new purchase order, prefilled with the confirmed provider and warehouse
                // and the summed quantities.
                this.DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>(null, purchase);

            }
        }

        /// <summary>
        /// 快捷采购按钮
        /// </summary>
        [Htmlayout.Command("#mnu_quick_purchase_select")]
        private void OnClickQuickPurchase()
        {
            // Follows the same selection, provider and summing steps as OnClickPurchase, but ends
            // in the quick purchase stock-in window.
            if (this.Q("#tradegoods_gather").SelectedRow() == null)
            {
                this.Alert("请选择要采购的货品");
                return;
            }

            int selectWarehouseID = 0; //优先按订单下单选择的仓库ID选择
            var rows = A("#tradegoods_gather > tr:checked");
            int providerID = 0;
            foreach (var row in rows)
            {
                providerID = row.GetData("provider_id", 0);
                if (providerID > 0)
                    break;
            }

            var purchaseParam = new PurchaseAlarmParams() { providerID = providerID, warehouseID = selectWarehouseID, warehouseIDs = string.Empty };
            if (this.DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>(null, purchaseParam) == IDOK)
            {
                //构建采购单货品列表
                Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
                ForEach(element =>
                {
                    int specId = element.RecId();
                    decimal currlackNum = element.Field("lack_count").DecimalValue;//缺货量
                    decimal oldlackNum = specInfo.GetValue(specId, 0);
                    specInfo[specId] = currlackNum + oldlackNum;
                }, "#tradegoods_gather > tr:checked");

                // Both lists are filled in one pass over specInfo, so index i of specIds and index
                // i of numArr describe the same spec.
                var specIds = new List<int>();
                var numArr = new List<decimal>();
                foreach (var pair in specInfo)
                {
                    specIds.Add(pair.Key);
                    numArr.Add(pair.Value);
                }

                var quickPurchase = new QuickPurchaseStockinParam() { ProviderId = purchaseParam.providerID, WarehouseId = purchaseParam.warehouseID, SpecIds = specIds, NumArr = numArr };

                var param = new StockinOrderParams() { QuickPurchase = quickPurchase };
                this.DoModal<QuickPurchaseStockinWindow, StockinOrderParams>(null, param);
            }
        }

        /// <summary>
        /// 批量采购按钮
        /// </summary>
        [Htmlayout.Command("#mnu_purchase_batch")]
        private void OnBtnBulkPurchase()
        {
            if (this.Q("#tradegoods_gather").SelectedRow() == null)
            {
                this.Alert("请选择要采购的货品");
                return;
            }
            //有选择筛选条件的，选择的货品不随条件筛选变化影响，完全按照当初选择的进行采购
            if (!this.Confirm("本操作将根据选中的货品批量生成一个或多个采购单，是否继续？"))
            {
                return;
            }
            int warehouseID = 0;
            // The warehouse picker is bound to wareHouseExceptWW with argument false and starts at
            // 0; the value is read only after IDOK.
            var whField = new SelectInput() { Title = "选择仓库:", BindSQL = "setting.Warehouse.wareHouseExceptWW", BindArgs = new object[] { false }, Value = 0 };

            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { whField }) != IDOK)
            {
                return;
            }
            warehouseID = whField.Value;
            List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();
            // Adds one entry per checked row that has a nonzero provider_id; unlike
            // OnClickPurchase, rows for the same spec are not merged, and rows with no provider
            // are skipped.
            ForEach(element =>
            {
                int specId = element.RecId();
                decimal lackNum = element.Field("lack_count").DecimalValue;//缺货量
                int purchase_provider = element.GetData("provider_id", 0);
                if (purchase_provider != 0)
                {
                    specInfo.Add(new Dictionary<string, object>() {
                       { "provider_id",purchase_provider},
                       { "spec_id",specId},
                       { "num",lackNum},
                       { "purchase_page","PreOrderGather"}
                    });
                }
            }, "#tradegoods_gather > tr:checked");
            // If no checked row had a provider, nothing is sent to the server.
            if (specInfo.Count == 0)
            {
                Alert("请选择有供应商信息的单品进行采购单生成");
                return;
            }
            // The server returns one row per created purchase order; a non-empty result is shown
            // in a list window, which is kept in showlist.
            var ret = (IList)DB.Call("purchase.PurchaseAlarm.insertPurchase", warehouseID, specInfo);
            if (ret.Count > 0)
            {
                showlist = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "批量生成采购单明细——结果展示",
                    Head = new TupleList() { { "purchase_no", "采购单编号" }, { "provider_name", "供应商名称" }, { "provider_no", "供应商编号" }, { "goods_type_count", "货品种类" }, { "goods_count", "货品总数" }, { "goods_fee", "货品总额" } },
                    RowTemplate = "#purchase_alarm_temp",
                    Rows = ret
                });
            }
        }

        /// <summary>
        /// 批量生成采购申请按钮
        /// </summary>
        [Htmlayout.Command("#mnu_purchase_apply")]
        private void OnBtnBulkPurchaseApply()
        {
            if (this.Q("#tradegoods_gather").SelectedRow() == null)
            {
                this.Alert("请选择要采购的货品");
                return;
            }
            if (!this.Confirm("本操作将根据选中的货品成采购申请单，是否继续？"))
            {
                return;
            }
            int warehouseID = 0;
            var whField = new SelectInput() { Title = "选择仓库:", BindSQL = "setting.Warehouse.wareHouseExceptWW", BindArgs = new object[] { false }, Value = 0 };

            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { whField }) != IDOK)
            {
                return;
            }
            warehouseID = whField.Value;
            List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();
            // Every checked row is sent with its lack_count, with no provider filter and no
            // merging of rows for the same spec.
            ForEach(element =>
            {
                int specId = element.RecId();
                decimal lackNum = element.Field("lack_count").DecimalValue;//缺货量
                specInfo.Add(new Dictionary<string, object>() { { "spec_id", specId }, { "num", lackNum } });
            }, "#tradegoods_gather > tr:checked");

            // A non-empty result lists the created apply orders in a window kept in showlist.
            var ret = (IList)DB.Call("purchase.PurchaseAlarm.insertPurchaseApply", warehouseID, specInfo);
            if (ret.Count > 0)
            {
                showlist = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "生成采申请购单明细——结果展示",
                    Head = new TupleList() { { "purchase_apply_no", "采购申请单编号" }, { "goods_type_count", "货品种类" }, { "goods_count", "货品总数" }},
                    RowTemplate = "#purchase_alarm_apply_temp",
                    Rows = ret
                });
            }
        }

        /// <summary>
        /// 设置补货级别
        /// </summary>
        [Htmlayout.Command("#mnu_manual_set_supply_level")]
        private void OnBtnBulkAddSupplyLevel()
        {
            // Sends the IDs of the selected rows, the window's warehouse, and the zone currently
            // chosen in the zone selector.
            var rows = this.Q("#tradegoods_gather").SelectedRowsId();
            if (rows.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            DB.Call("wms.StockShelve.modifiedManualSupplyLevel", rows, args.warehouseId, Q("[qp=zone_id]").IntegerValue);
            Alert("设置成功");
        }

        /// <summary>
        /// 显示图片
        /// </summary>
        [Htmlayout.SelectChanged("#show_goods_pic")]
        protected void OnClickTarget(Element e)
        {
            // When checked, the current size is applied first, the goods_pic attribute is set, and
            // the size selector and every picture are shown; when unchecked, the attribute is
            // removed, the selector is hidden, and each picture's size is cleared and the picture
            // hidden.
            Element ele = this.Q("#change_pic_size");
            bool isCheck = e.BoolValue;
            if (isCheck)
            {
                changePixel(Q("#change_pic_size"));
                SetAttr("goods_pic", true);
                ele.SetStyleAttr("display", "block");
                ForEach(td => { td.SetStyleAttr("display", "block"); }, "picture[field='img_url']");
            }
            else
            {

                RemoveAttr("goods_pic");
                ele.SetStyleAttr("display", "none");
                ForEach(td => { td.SetStyleAttr("size", null); td.SetStyleAttr("display", "none"); }, "picture[field='img_url']");
            }

        }

        /// <summary>
        /// 修改尺寸
        /// </summary>
        [Htmlayout.SelectChanged("#change_pic_size")]
        private void changePixel(Element e)
        {
            // The selected value is used as both width and height; for example, 80 gives "80px
            // 80px".
            string pixelSize = e.GetValue().ToInteger() + "px";
            ForEach(td => { td.SetStyleAttr("size", pixelSize + " " + pixelSize); }, "picture[field='img_url']");
        }

        /// <summary>
        ///货区补货预备单
        /// </summary>
        [Htmlayout.Command("#mnu_supply_pre_edit")]
        private void OnBtnSupplyPreEdit()
        {
            // Two pickers run in sequence: a warehouse from setting.Warehouse.list, then a SUPPLY
            // zone of that warehouse, so the zone list depends on the first answer; cancelling
            // either one aborts.
            if (this.Q("#tradegoods_gather").SelectedRow() == null)
            {
                this.Alert("请选择要补货的货品");
                return;
            }
            int warehouseID = 0;
            var whField = new SelectInput() { Title = "选择仓库:", BindSQL = "setting.Warehouse.list", Value = 0 };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { whField }) != IDOK)
            {
                return;
            }
            warehouseID = whField.Value;

            int zoneId = 0;
            var zoneField = new SelectInput() { Title = "选择货区:", BindSQL = "setting.WarehousePosition.getZoneList", BindArgs = new object[] { warehouseID, (int)WarehouseZoneType.SUPPLY }, Value = 0 };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { zoneField }) != IDOK)
            {
                return;
            }
            zoneId = zoneField.Value;

            List<SpecIdNumPair> specNum = new List<SpecIdNumPair>();
            // Uses the num field, not lack_count, and adds one pair per checked row with no
            // merging.
            ForEach(element =>
            {
                int specId = element.RecId();
                decimal goodsNum = element.Field("num").DecimalValue;

                SpecIdNumPair specIdNumPair = new SpecIdNumPair()
                {
                    SpecId = specId,
                    Num = goodsNum
                };
                specNum.Add(specIdNumPair);
            }, "#tradegoods_gather > tr:checked");


            var param = new StockSupplyPreEditParams() { warehouseId = warehouseID, toZoneId = zoneId, specNum = specNum };
            this.DoModal<StockSupplyPreEditWindow, StockSupplyPreEditParams>(null, param);
        }


    }

    /// <summary>
    /// 出货——拣货出库——缺货汇总窗口
    /// </summary>
    [Window(View = "sales/pretrade/pre_trade_gather.html", Title = "缺货汇总", Width = 1024, Height = 700)]
    class SalesPrintLackStockWindow : LackStockGatherWindow
    {
        protected override void OnSearch()
        {
            // Collects every [qp] input inside .flat_bar as query parameters.
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            // When explicit trade IDs are given and the type is not pick-zone or supply, the
            // on-screen filters are dropped, so only the IDs decide the result.
            if (args.tradeIds != null && args.tradeIds.Count > 0 && args.type != LackStockGatherParams.TYPE_PICKZONE_LACK_STOCKOUT_GATHER
            && args.type != LackStockGatherParams.TYPE_SUPPLY_STOCKOUT_GATHER)
            {
                qp.Clear();
            }
            // The pick-zone and supply types need a zone, always query the window's warehouse, and
            // add total_num_type from local config, defaulting to 0.
            if (args.type == LackStockGatherParams.TYPE_PICKZONE_LACK_STOCKOUT_GATHER
            || args.type == LackStockGatherParams.TYPE_SUPPLY_STOCKOUT_GATHER
             )
            {
                if (this.Q("[qp=zone_id]").IntegerValue == 0)
                {
                    Alert("请选择货区！");
                    return;
                }
                qp["warehouse_id"] = args.warehouseId;
                qp.Add("total_num_type", LDB.Cfg.Get("total_num_type", 0));
                string html = this.Q("#tradegoods_gather").Html;
                // For the supply type over all orders, the caller's status filter must equal the
                // string "63"; otherwise the search is refused.
                if (args.type == LackStockGatherParams.TYPE_SUPPLY_STOCKOUT_GATHER
                && args.queryParams != null && !"63".Equals(args.queryParams["status"]))
                {
                    Alert("请选择待补货状态的出库单！");
                    return;
                }

            }
            // The caller's query parameters are nested under query_params, and the trade IDs and
            // type travel as separate arguments to the paged query.
            qp.Add("query_params", args.queryParams);
            this.Q("#tradegoods_gather").DbPageBind("wms.stockout.Sales.queryGather", qp, args.tradeIds, args.type);
        }
    }
}
