/*
 * Runs a quick purchase stock-in screen. The user picks a warehouse and a provider, fills the
 * goods list from selectors, suites, barcode scans, imports or the args passed on open, then edits
 * rows whose linked fields are kept in step by the change handlers. Each row is a clone of the
 * template row under #goods_list_temp, and its fields follow three rules: num2 = num / unit_ratio,
 * unit_price = purchase_price × unit_ratio, purchase_amount = purchase_price × num. Shared state
 * is carried in providerID, warehouseId, requestId, stockinId and fieldRightPurchasePrice, and
 * OnLoad must fill it before any handler runs. Submission goes through one of two OrderSave
 * overloads, and barcode or tag labels print either from client templates or through BarTender.
 */
using Htmlayout;
using System;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LorreZo.Control
{
    /// <summary>
    /// The attribute ties the class to its HTML view and makes it a visible, tab-stoppable child
    /// window of 900 by 600. The fields below start at neutral defaults and take their real values
    /// in OnLoad.
    /// </summary>
    [Htmlayout.Window(View = "stock/stock_in/purchase/quick_purchase_stockin.html", Title = "快速采购入库", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_TABSTOP, Width = 900, Height = 600)]
    internal class QuickPurchaseStockinWindow : StockInEditableWindow
    {
        /// <summary>
        /// 供应商选择
        /// </summary>
        private int providerID = 0;

        /// <summary>
        /// Sent with every create and update call. OrderSave(bool) renews it after success and
        /// after a DbException alike. OnSubmit renews it after a successful save, and Reset2 renews
        /// it too, so no two submissions reuse the same token.
        /// </summary>
        private string requestId;

        /// <summary>
        /// 货品列表
        /// </summary>
        [Htmlayout.Bind("#goods_list")]
        private Htmlayout.Element goodsDetailList;

        //打印商品参数
        private int goodsPrintType = 0;

        /// <summary>
        /// These hold the label print settings for each kind. The "bar" fields serve barcode labels
        /// and the "tag" fields serve tag labels. In PrintTradeAll a print type of 1 selects client
        /// template printing, and any other value selects BarTender.
        /// </summary>
        private int barGoodsPrintType = 0;
        private int tagGoodsPrintType = 0;
        private int barPrintTemplate = 0;
        private int tagPrintTemplate = 0;
        /// <summary>
        /// Scratch values written by OnParentClickPrintTradeAll after its dialog closes. They are
        /// then copied into the bar or the tag set, depending on the label kind.
        /// </summary>
        private int selectedPrintTemplate = 0;

        /// <summary>
        /// Filled in OnLoad from the PURCHASE_PRICE field right. When it is false, each newly added
        /// or repriced row has purchase_price, unit_price and purchase_amount cleared and disabled,
        /// and the price cases of OnValueChanged change nothing.
        /// </summary>
        private bool fieldRightPurchasePrice = false;
        //采购入库价格不允许零
        private bool purchasePriceNotAllowZero = false;

        /// <summary>
        /// An empty printer name makes OnLocalPrint and GetComFormat refuse to print for that label
        /// kind.
        /// </summary>
        private string selectedPrinter = string.Empty;
        private string barSelectedPrinter = string.Empty;
        private string tagSelectedPrinter = string.Empty;

        /// <summary>
        /// Created anew by PrintTradeAll and by OnParentClickPrintTradeAll. OnLocalPrint,
        /// OnLocalPrintRow and GetComFormat read its OrderType, so they depend on one of those two
        /// having run first.
        /// </summary>
        private CommonPrintSettingParams pars;
        //采购价格类型
        private int purchasePriceType = 2;

        /// <summary>
        /// All setup is done in OnLoad, not here.
        /// </summary>
        public QuickPurchaseStockinWindow()
        {
        }

        /// <summary>
        /// Loads the configuration, field rights, list adapters and print settings, then restores
        /// the warehouse used last time. If args carries a quick-purchase request, its goods are
        /// preloaded. The order matters: the price type and the price right are set before
        /// AddSpecsToSpecList and changeSpecPrice read them.
        /// </summary>
        protected override void OnLoad()
        {
            base.OnLoad();
            //混合码规则载入
            loadMixedCodeCheck(10);
            //载入单据地址信息
            SetWarehouseAddr(Q("#warehouse_list").IntegerValue);
            // Preselects the current session user as the creator.
            Q("#sel_creator").SetValue(Session.UID(), true);

            // Binds the serial-number list to its adapter so that OnScanSerial and OnClickMultiSn
            // can later page-bind serial details into it.
            Q("#stockin_sn_list").Xcall("attach", "wms.stockin.Base.getSNDetail");

            // Fetches all the stock-in options in one batch call. Missing keys fall back to the
            // defaults passed to GetValue below.
            var cfgValueMap = DB.Cfg.GetBatch("purchase_order_exec_price", "purchase_order_price_type", "stockin_date_type", "expire_production_date_type"
                , "stockinout_scan_barcode_voice", "stockin_same_goods", "purchase_price_not_allow_zero");
            // The zero-price rule is stored as a comma-separated list. The flag turns on if any
            // element is exactly "1", so "0,1" enables it while "" or "0" leaves it off.
            var purchasePriceNotAllowZeroStr = cfgValueMap.GetValue("purchase_price_not_allow_zero", string.Empty).ToString().Split(',');
            foreach (string items in purchasePriceNotAllowZeroStr)
            {
                if (items.Equals("1"))
                {
                    purchasePriceNotAllowZero = true;
                }
            }
            // The configured price type is used only when executing the purchase-order price is
            // enabled. Otherwise purchasePriceType keeps its default of 2, which changeSpecPrice
            // sends with each price lookup.
            if (cfgValueMap.GetValue("purchase_order_exec_price", false).ToBool())
            {
                purchasePriceType = cfgValueMap.GetValue("purchase_order_price_type", 2).ToInteger();
            }
            // dateType decides which date the date handlers derive. 0 derives the expiry from the
            // production date, 1 derives the production date from the expiry, and 2 derives the
            // validity days from both dates.
            dateType = cfgValueMap.GetValue("stockin_date_type", 0).ToInteger();
            // When this is 1, the day-based date arithmetic adds or removes one extra day, and a
            // zero validity still triggers a recalculation instead of a plain recolour.
            expireProductionDateType = cfgValueMap.GetValue("expire_production_date_type", 0).ToInteger();
            // When same goods are not allowed, AddSpecsToSpecList and OnImportGoods add quantity
            // to an existing row of the same spec instead of appending a new row.
            allowSameGoods = cfgValueMap.GetValue("stockin_same_goods", false).ToBool();
            stockinoutScanBarcodeVoice = cfgValueMap.GetValue("stockinout_scan_barcode_voice", false).ToBool();

            //是否允许查看采购价
            fieldRightPurchasePrice = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE, false);
            //绑定采购入库单 货品列表模板
            Q("#goods_list").Xcall("attach", "wms.stockin.Purchase.getSpecForNewOrderQuickAdapter");

            // The loaded sound is played as "f" on every scan failure and as "s" on a successful
            // barcode scan, but only when scan voice is on.
            audio = ControlUtils.LoadStdWave(this, "sf", false);

            //初始化打印选项
            //条码设置
            barSelectedPrinter = LDB.Cfg.Get("cfg_print_tags_printerbarcode", string.Empty);
            // Printer names and print types are read from local configuration. Keys are built as
            // prefix plus label kind; for example, "cfg_print_tags_printer" plus "tag" gives the
            // tag printer key.
            tagSelectedPrinter = LDB.Cfg.Get("cfg_print_tags_printertag", string.Empty);

            // The template key joins the print type and the kind. A print type of 1 for barcodes
            // reads "cfg_goods_barcode_template_1barcode". These are the same keys
            // OnParentClickPrintTradeAll reads again after its dialog.
            barGoodsPrintType = LDB.Cfg.Get("stock_barcode_print_typebarcode").ToInteger();
            barPrintTemplate = LDB.Cfg.Get("cfg_goods_barcode_template_" + barGoodsPrintType + "barcode").ToInteger();

            tagGoodsPrintType = LDB.Cfg.Get("stock_barcode_print_typebartag").ToInteger();
            tagPrintTemplate = LDB.Cfg.Get("cfg_goods_barcode_template_" + tagGoodsPrintType + "tag").ToInteger();

            // This order type 10 matches the value given to loadMixedCodeCheck and the value
            // looked up in CheckProductionDateOrderTypes when saving.
            srcOrderType = 10;

            // Restores the warehouse that OnSelecWarehouse saved to local configuration. Passing
            // true fires the control's change notification.
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("quick_purchase_stockin_warehouse_id", 0), true);
            // warehouseId is read back from the control, so a stored id the list cannot select
            // does not end up in the field.
            warehouseId = Q("#warehouse_list").IntegerValue;
            // Gets a fresh request token before the first save.
            requestId = (string)DB.Call("system.Data.getRequestId");
            //初始化特殊处理
            if (args != null)
            {
                // The caller's warehouse and provider override the restored ones. Both controls
                // are updated so the screen matches the fields.
                warehouseId = args.QuickPurchase.WarehouseId;
                Q("#warehouse_list").SetValue(warehouseId, true);
                providerID = args.QuickPurchase.ProviderId;
                Q("[qp=provider_id]").SetValue(providerID, true);

                // SpecIds and NumArr are parallel lists: element i of NumArr is the quantity for
                // element i of SpecIds.
                AddSpecsToSpecList(warehouseId, providerID, args.QuickPurchase.SpecIds, args.QuickPurchase.NumArr);
                //添加了货品,单据窗口最大化
                this.Maximize();
            }
            // The address and zone are refreshed again for the final warehouse, because args may
            // have replaced the one restored above.
            if (warehouseId > 0)
            {
                SetWarehouseAddr(warehouseId);
                refZone(warehouseId);
            }
        }

        /// <summary>
        /// Sums purchase_amount over every row that is neither deleted nor a header and writes the
        /// total to purchase_sum_price. For example, rows with amounts 7.00 and 5.00 give 12.00.
        /// Handlers call it after any change that can alter an amount.
        /// </summary>
        private void calPurcahseSumPrice()
        {
            decimal purchaseSumPrice = 0;
            var tbl = Q("#goods_list");
            ForEach(element =>
            {
                purchaseSumPrice += element.Field("purchase_amount").DecimalValue;
            }, "#goods_list > tr:not([deleted]):not(.header)");
            Q("[field='purchase_sum_price']").SetValue(purchaseSumPrice, true);
        }

        [Htmlayout.SelectChanged("[qp=provider_id]")]
        private void OnSelectProviderClick(Htmlayout.Element el)
        {
            // A new provider can mean new prices, so every row is repriced for it.
            providerID = el.IntegerValue;

            changeSpecPrice();
        }

        /// <summary>
        /// Collects the spec ids of the live rows and fetches their prices for the current provider
        /// and price type in a single call. It then rewrites the price fields of every row with a
        /// matching spec id and redraws the list.
        /// </summary>
        private void changeSpecPrice()
        {
            var specIDs = new List<int>();
            ForEach(element =>
            {
                specIDs.Add(element.GetData("spec_id", 0));
            }, "#goods_list > tr:not([deleted]):not(.header)");
            // With no live rows there is nothing to price, so no call is made.
            if (specIDs.Count == 0) return;
            var rs = DB.Rows("purchase.PurchaseOrder.getPriceBySpec", specIDs, purchasePriceType, providerID);
            // An empty result is treated as a failure and raised as an AlertException, which
            // leaves every row unchanged.
            if (rs == null || rs.Count == 0) throw new AlertException("刷新价格失败!");
            while (rs.Next())
            {
                var r = rs.CurrentRow;
                var specID = r["spec_id"].ToInteger();
                var price = r["price"].ToDecimal();//获取采购单价
                // The selector matches every live row of that spec, so duplicate rows of the same
                // goods all take the new price.
                A(string.Format("#goods_list > tr:not([deleted]):not(.header)[data-spec_id={0}]", specID))
                .ForEach(e =>
                {
                    var priceEle = e.Field("purchase_price");
                    var unitPrice = e.Field("unit_price");
                    var amount = e.Field("purchase_amount");
                    // The price is compared before it is overwritten, so only rows whose price
                    // really changes are flagged for the page update.
                    if (priceEle.DecimalValue != price)
                    {
                        e.SetAttr("changed", "1", true);//dbPage用来更新的标志
                    }
                    if (fieldRightPurchasePrice)
                    {
                        // Derived fields follow the new price. For example, price 2.50 with
                        // unit_ratio 12 and num 24 gives unit_price 30.00 and purchase_amount
                        // 60.00.
                        priceEle.SetValue(price.ToAmount(), false);
                        priceEle.RemoveAttr("disabled", true);

                        var unitRatio = e.Field("unit_ratio").DecimalValue;
                        unitPrice.SetValue((price * unitRatio).ToAmount(), false);
                        unitPrice.RemoveAttr("disabled", true);

                        var qty = e.Field("num").DecimalValue;
                        amount.SetValue((price * qty).ToAmount(), false); //价格列等于数量列成本金额
                        amount.RemoveAttr("disabled", true);
                    }
                    else
                    {
                        // Without the price right, all three price fields are blanked and disabled
                        // instead.
                        priceEle.SetValue(null, true).SetAttr("disabled", string.Empty, true);
                        unitPrice.SetValue(null, true).SetAttr("disabled", string.Empty, true);
                        amount.SetValue(null, true).SetAttr("disabled", string.Empty, true);
                    }
                });//价格列等于采购价
            }
            // Redraws the list after all the row changes are done.
            Q("#goods_list").Update(true);
        }

        /// 批量应用
        [Htmlayout.Click("#btn_apply_all")]
        protected void ApplyAll()
        {
            // Targets all live rows. After copying, it recomputes the quantity and weight totals
            // and then the purchase sum.
            var selector = "#goods_list>tr:not([deleted]):not(.header)";
            OnApplyDatails(selector);
            CalcGoodsTotal();
            calPurcahseSumPrice();
        }

        /// 批量应用
        [Htmlayout.MouseClick("#btn_apply_selected")]
        protected void ApplySelected()
        {
            // Targets only the checked rows. After copying, only the quantity and weight totals
            // are recomputed here.
            var selector = "#goods_list>tr:checked:not(.header)";
            // If no row is checked, the user is alerted and nothing is copied.
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApplyDatails(selector);
            CalcGoodsTotal();
        }

        /// <summary>
        /// Copies the value of the last edited cell, found through lastChangeUid, into the same
        /// field of every row the selector matches, and marks those rows changed. It then fixes the
        /// hidden ids and colours that go with that field. Last, it runs that field's change
        /// handler on each row so the derived columns follow.
        /// </summary>
        private void OnApplyDatails(string selector)
        {
            var lastChangeEle = Element.ElementByUID(this.Hwnd(), lastChangeUid);
            // If no element matches the recorded uid, there is nothing to copy.
            if (lastChangeEle == null)
                return;
            // A missing field attribute, or the unit column, stops the copy. Units are never
            // copied in bulk.
            var field = lastChangeEle.Attr("field");
            //商品编号和单位不同步
            if (field == null || field == "unit_id")
                return;
            // Quantities are copied only to rows with sn_type 0. Serial-numbered rows keep the
            // counts built up from their scanned serials.
            if (field == "num" || field == "num2" || field == "actual_weight")
            {
                selector += "[data-sn_type=0]";
            }
            // The selector is narrowed to the cells of this field, for example
            // "#goods_list>tr:checked:not(.header) [field=num]".
            ForEach(o => o.SetValue(lastChangeEle.Value, true), string.Format("{0} [field={1}]", selector, field));
            this.ForEach(o => o.SetAttr("changed", "1", true), selector);
            //计算一次重量
            if (field == "actual_weight")
            {
                // After a bulk weight change, the weight check runs again on every visible live
                // row, not only on the rows that were targeted.
                ForEach(o => checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            }
            //特殊处理：批量更新货位行的背景色
            if (field == "position_no")
            {
                // position_no is shown text only. The position_id on the source row is what gets
                // uploaded, so it is copied along with the text.
                var pid = lastChangeEle.SelectParent("tr", 0).GetData("position_id", 0);//用于上传服务器的id
                ForEach(o => o.SetData("position_id", pid, true), selector);
                this.ForEach(o => o.SetAttr("changed", "1", true), selector);
                // An empty position while flag is set turns the copied position cells pink;
                // otherwise their background is cleared.
                if (lastChangeEle.GetValue().Equals(string.Empty) && flag)
                {
                    this.ForEach(o => o.Q("#position_no").SetStyleAttr("background-color", "#FFB5C5", true), selector);
                }
                else
                {
                    this.ForEach(o => o.Q("#position_no").SetStyleAttr("background-color", "transparent", true), selector);
                }
            }
            //特殊处理：批量更新批次时，更新批次对应的batch_id
            if (field == "batch_no")
            {
                // As with positions, the source row's batch_id goes with the batch_no text.
                var batchId = lastChangeEle.SelectParent("tr", 0).GetData("batch_id", 0);//用于上传服务器的id
                ForEach(e => e.SetData("batch_id", batchId, true), selector);
            }

            //当数量发生变化时，增减
            StockInEditableWindow.RowChangeNotify rowChangeNotify = null;

            // Picks the handler that recomputes fields derived from the copied one. Fields not
            // listed, such as remark, are only copied.
            switch (field)
            {
                case "num":
                    rowChangeNotify = OnEditNumChange;
                    break;
                case "num2":
                    rowChangeNotify = OnEditAuxNumChange;
                    break;
                case "validity_days":
                    rowChangeNotify = OnEditValidityDaysChange;
                    break;
                case "production_date":
                    rowChangeNotify = OnProductDaysChange;
                    break;
                case "expire_date":
                    rowChangeNotify = OnExpireDaysChange;
                    break;
                case "purchase_price":
                    rowChangeNotify = OnEditPurchasePriceChange;
                    break;
                case "unit_price":
                    rowChangeNotify = OnEditUnitPriceChange;
                    break;
                case "purchase_amount":
                    rowChangeNotify = OnEditPurchaseAmountChange;
                    break;
            }
            if (rowChangeNotify != null)
            {
                // Each row the selector matches is passed to the chosen handler in turn.
                ForEach(element => rowChangeNotify(element), selector);
            }
        }

        //判断关键字段是否是有效数
        private bool judgePutField(Element selectTr)
        {
            // True if any of the key numeric cells in the row is flagged invalid. Callers then
            // skip the recalculation instead of computing from bad input.
            return selectTr.Exists("td[field='purchase_price'][invalid],td[field='num'][invalid],td[field='unit_id'][invalid],td[field='num2'][invalid],td[field='unit_price'][invalid],td[field='unit_ratio'][invalid]");
        }

        //数量变化时
        [Htmlayout.EditValueChanged("[field='num']")]
        protected void OnEditNumChange(Element e)
        {
            // Recomputes num2 = num / unit_ratio and purchase_amount = num × purchase_price. For
            // example, num 24, ratio 12 and price 2.50 give num2 2 and amount 60. It then
            // refreshes the weights and the purchase sum. OnScanSerial and OnClickMultiSn also
            // call it directly after changing num.
            var selectTr = e.SelectParent("tr", 0);
            // A missing row, or any invalid key cell, stops it before any division or product is
            // taken.
            if (null == selectTr || judgePutField(selectTr))
            {
                return;
            }

            var purchasePrice = selectTr.Field("purchase_price").DecimalValue;
            var qty = selectTr.Field("num").DecimalValue;
            //单位变化，辅助数量也会变化
            selectTr.Field("num2").SetValue((qty / selectTr.Field("unit_ratio").DecimalValue).ToGoodsTrimNum(), true);
            selectTr.Field("purchase_amount").SetValue((qty * purchasePrice).ToGoodsTrimNum(), true);//价格列等于数量列成本金额

            // The average actual weight and the row weight are refreshed after the quantity
            // change, and the purchase sum last, because it reads the amount written above.
            refreshActualAvgWeight(e);
            CalcGoodWeight(e);
            calPurcahseSumPrice();
        }

        /// 只在平均实重单品修改时刷新使用
        [Htmlayout.EditValueChanged("[field='actual_weight']")]
        protected void OnChangeActualWeight(Element e)
        {
            // Refreshes the average actual weight of the row and flags it changed for the page
            // update.
            var selectTr = e.SelectParent("tr", 0);
            refreshActualAvgWeight(e);
            selectTr.SetAttr("changed", 1, true);
        }

        //辅助数量改变时
        [Htmlayout.EditValueChanged("[field='num2']")]
        protected void OnEditAuxNumChange(Element e)
        {
            // Works out num = num2 × unit_ratio, then purchase_amount = num × purchase_price. For
            // example, num2 3 with ratio 12 gives num 36. A zero ratio is taken as 1, so the
            // quantity never collapses to zero.
            var tr = e.SelectParent("tr", 0);
            if (tr.Exists("td[field='num2'][invalid]"))
            {
                return;
            }
            var ratio = tr.Field("unit_ratio").DecimalValue;
            if (ratio == 0)
            {
                ratio = 1;
            }
            var auxQty = tr.Field("num2").DecimalValue;
            var _qty = auxQty * ratio;//根据换算比率倒算数量
            tr.Field("num").SetValue(_qty.ToGoodsNum(), true);
            // The amount is built from the num just written, so it uses the rounded quantity.
            tr.Field("purchase_amount").SetValue((tr.Field("num").DecimalValue * tr.Field("purchase_price").DecimalValue).ToGoodsTrimNum(), true);//价格列等于数量列成本金额

            refreshActualAvgWeight(e);
            CalcGoodWeight(e);
        }

        //采购价格变化时
        protected void OnEditPurchasePriceChange(Element e)
        {
            // Recomputes unit_price = price × ratio and amount = price × num. It has no event
            // binding: in this class it is reached only through OnApplyDatails, while direct edits
            // of the cell go through OnValueChanged.
            var selectTr = e.SelectParent("tr", 0);
            if (selectTr.Exists("td[field='purchase_price'][invalid]"))
            {
                return;
            }
            var ratio = selectTr.Field("unit_ratio").DecimalValue;
            // A zero ratio is taken as 1, so unit_price equals the price.
            if (ratio == 0)
            {
                ratio = 1;
            }
            var purchasePrice = selectTr.Field("purchase_price").DecimalValue;
            var qty = selectTr.Field("num").DecimalValue;
            //单位变化，辅助数量也会变化
            selectTr.Field("unit_price").SetValue((purchasePrice * ratio).ToAmount(), true);
            selectTr.Field("purchase_amount").SetValue((purchasePrice * qty).ToAmount(), true);
        }

        //采购价格变化时
        protected void OnEditUnitPriceChange(Element e)
        {
            // Works the price back from the unit price. For example, unit_price 30 with ratio 12
            // gives purchase_price 2.50. The amount then becomes num × price. Like the price
            // handler, it is reached only through OnApplyDatails.
            var selectTr = e.SelectParent("tr", 0);
            if (selectTr.Exists("td[field='unit_price'][invalid]"))
            {
                return;
            }
            var ratio = selectTr.Field("unit_ratio").DecimalValue;
            if (ratio == 0)
            {
                // Taking a zero ratio as 1 keeps the division below from dividing by zero.
                ratio = 1;
            }
            var unitPrice = selectTr.Field("unit_price").DecimalValue;
            var purchasePrice = unitPrice / ratio;
            var qty = selectTr.Field("num").DecimalValue;
            //单位变化，辅助数量也会变化
            selectTr.Field("purchase_price").SetValue(purchasePrice.ToAmount(), true);
            selectTr.Field("purchase_amount").SetValue((qty * purchasePrice).ToGoodsTrimNum(), true);
        }

        //采购成本金额变化时
        protected void OnEditPurchaseAmountChange(Element e)
        {
            // Works the price back from the amount: price = amount / num. For example, amount 60
            // over num 24 gives 2.50, and with ratio 12 the unit_price becomes 30.00.
            var selectTr = e.SelectParent("tr", 0);
            if (selectTr.Exists("td[field='purchase_amount'][invalid]"))
            {
                return;
            }
            var ratio = selectTr.Field("unit_ratio").DecimalValue;
            if (ratio == 0)
            {
                ratio = 1;
            }
            var amount = selectTr.Field("purchase_amount").DecimalValue;
            var qty = selectTr.Field("num").DecimalValue;
            // A zero quantity leaves the prices as they are, because the price would need a
            // division by zero.
            if (qty.Equals(0))
            {
                return;
            }
            //单位变化，辅助数量也会变化
            var purchasePrice = amount / qty;
            selectTr.Field("purchase_price").SetValue(purchasePrice.ToAmount(), true);
            selectTr.Field("unit_price").SetValue((purchasePrice * ratio).ToAmount(), true);
        }

        //打印事件

        #region 打印注册点击事件

        ///选择打印模板
        [Htmlayout.Click("#btn_print")]
        [Htmlayout.MouseClick("#btn_print_more")]
        private void OnPrintTemplate(Htmlayout.Element btn)//选择打印模板
        {
            // Pressing #btn_print prints at once with the saved settings. The #btn_print_more
            // click opens the settings dialog instead and does not print.
            bool mySwitch = true;
            if (btn.Test("#btn_print_more"))
            {
                mySwitch = false;
            }
            if (mySwitch)
            {
                // "num" names the column whose value gives the number of copies for each row.
                PrintTradeAll(goodsDetailList, "num", "barcode");
            }
            else
            {
                OnParentClickPrintTradeAll(goodsDetailList, "num", "barcode");//批量
            }
        }

        ///选择打印模板
        [Htmlayout.Click("#btn_print_tag")]
        [Htmlayout.MouseClick("#btn_print_tag_more")]
        private void OnPrintTagsTemplate(Htmlayout.Element btn)
        {
            // Works like OnPrintTemplate, but for tag labels: #btn_print_tag prints and
            // #btn_print_tag_more opens the settings.
            bool mySwitch = true;
            if (btn.Test("#btn_print_tag_more"))
            {
                mySwitch = false;
            }
            if (mySwitch)
            {
                PrintTradeAll(goodsDetailList, "num", "tag");
            }
            else
            {
                OnParentClickPrintTradeAll(goodsDetailList, "num", "tag");//批量
            }
        }

        #endregion 打印注册点击事件

        [Htmlayout.Click("#btn_add_suite"), Htmlayout.MouseClick("#btn_add_suite_single")]
        private void OnClickAddSuite()
        {
            // A warehouse is required because the component rows are looked up per warehouse.
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return;
            }

            // The single-suite picker fills SuiteInfo, and exactly one set of that suite is added.
            var reqParams = new GoodsSuiteSelectParams();
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, reqParams) == IDOK)
            {
                var suiteInfoList = new List<GoodsSuiteBriefInfo>();
                var numberList = new List<decimal>();
                suiteInfoList.Add(reqParams.SuiteInfo);
                numberList.Add(1);
                AddSuite(suiteInfoList, numberList, warehouseId);
                // The purchase sum is recomputed after the component rows are added.
                calPurcahseSumPrice();
            }
        }

        /// <summary>
        /// 校对黄红标（不支持按预入仓推导有效期、不支持按月计算）
        /// </summary>
        /// <param name="e"></param>
        public void OnEditCheckYellowRedChange(Element e)
        {
            // Colours the row's check cell by comparing its expiry date with now plus a threshold
            // for each colour. The threshold in days is round(validity × ratio / 100 + days);
            // month-based validity counts each month as 30 days. Red is tested first, then blue,
            // then yellow, and green is used when none applies. For example, validity 100 days,
            // red ratio 20 and red days 0 give a threshold of 20, so an expiry less than 20 days
            // away is coloured red.
            var tr = e.SelectParent("tr", 0);
            var shelfLife = tr.Q("[field='expire_date']").StringValue;
            // The placeholder "0000-00-00" means no expiry date, so the cell is left as it is.
            if (shelfLife == "0000-00-00")
                return;
            // The validity type comes from the row's data attribute here, while the date handlers
            // read the validity_type widget.
            var validityType = tr.GetData("validity_type", 0);
            var DateShelfLife = DateTime.Parse(shelfLife);
            var expireDays = tr.Q("td[field='validity_days']").IntegerValue;
            // The thresholds are fetched on every call. Missing keys count as 0, which leaves a
            // threshold of just now.
            var cfgMap = DB.Cfg.GetBatch("stock_expire_query_yellow_ratio", "stock_expire_query_yellow_days", "stock_expire_query_blue_ratio", "stock_expire_query_blue_days", "stock_expire_query_red_ratio", "stock_expire_query_red_days");
            var cfg_stock_expire_query_yellow_ratio = cfgMap.GetValue("stock_expire_query_yellow_ratio", 0).ToInteger();
            var cfg_stock_expire_query_yellow_days = cfgMap.GetValue("stock_expire_query_yellow_days", 0).ToInteger();
            var cfg_stock_expire_query_blue_ratio = cfgMap.GetValue("stock_expire_query_blue_ratio", 0).ToInteger();
            var cfg_stock_expire_query_blue_days = cfgMap.GetValue("stock_expire_query_blue_days", 0).ToInteger();
            var cfg_stock_expire_query_red_ratio = cfgMap.GetValue("stock_expire_query_red_ratio", 0).ToInteger();
            var cfg_stock_expire_query_red_days = cfgMap.GetValue("stock_expire_query_red_days", 0).ToInteger();
            var compare1 = 0;
            var compare2 = 0;
            var compare3 = 0;
            // Type 0 counts validity_days as days. Any other type counts them as months of 30
            // days, as in the else branch.
            if (validityType == 0)
            {
                // DateTime.Compare returns 1 when now plus the threshold falls after the expiry,
                // which means the goods expire inside that window.
                compare1 = DateTime.Compare(
                    DateTime.Now.Add(
                        TimeSpan.FromDays(Math.Round((double)expireDays * cfg_stock_expire_query_yellow_ratio / 100.0
                            + cfg_stock_expire_query_yellow_days)))
                    , DateShelfLife);
                compare2 = DateTime.Compare(
                    DateTime.Now.Add(
                        TimeSpan.FromDays(Math.Round((double)expireDays * cfg_stock_expire_query_blue_ratio / 100.0
                            + cfg_stock_expire_query_blue_days)))
                    , DateShelfLife);
                compare3 = DateTime.Compare(
                    DateTime.Now.Add(
                        TimeSpan.FromDays(Math.Round((double)expireDays * cfg_stock_expire_query_red_ratio / 100.0
                            + cfg_stock_expire_query_red_days)))
                    , DateShelfLife);
            }
            else
            {
                compare1 = DateTime.Compare(
                    DateTime.Now.Add(
                        TimeSpan.FromDays(Math.Round(expireDays * 30.0 * cfg_stock_expire_query_yellow_ratio / 100.0
                            + cfg_stock_expire_query_yellow_days)))
                    , DateShelfLife);
                compare2 = DateTime.Compare(
                    DateTime.Now.Add(
                        TimeSpan.FromDays(Math.Round(expireDays * 30.0 * cfg_stock_expire_query_blue_ratio / 100.0
                            + cfg_stock_expire_query_blue_days)))
                    , DateShelfLife);
                compare3 = DateTime.Compare(
                    DateTime.Now.Add(
                        TimeSpan.FromDays(Math.Round(expireDays * 30.0 * cfg_stock_expire_query_red_ratio / 100.0
                            + cfg_stock_expire_query_red_days)))
                    , DateShelfLife);
            }
            // The first match wins, so a row inside both the red and the yellow window shows red.
            if (compare3 == 1)
            {
                tr.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "pink", true);
                tr.Q("[field='check_yellow_red']").SetValue("红标", true);
            }
            else if (compare2 == 1)
            {
                tr.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "lightblue", true);
                tr.Q("[field='check_yellow_red']").SetValue("蓝标", true);
            }
            else if (compare1 == 1)
            {
                tr.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "yellow", true);
                tr.Q("[field='check_yellow_red']").SetValue("黄标", true);
            }
            else
            {
                tr.Q("[field='check_yellow_red']").SetStyleAttr("background-color", "lightgreen", true);
                tr.Q("[field='check_yellow_red']").SetValue("绿标", true);
            }
        }

        //生产日期变化时
        [Htmlayout.SelectChanged("[field='production_date']")]
        protected void OnProductDaysChange(Element e)
        {
            // Records this cell as the last edited one, so ApplyAll and ApplySelected can copy the
            // production date in bulk.
            lastChangeUid = e.UID;
            var selectTr = e.SelectParent("tr", 0);//最后一次变化的行
            DateTime productDate;
            // An unparsable production date leaves every other field unchanged.
            if (!DateTime.TryParse(e.Field("production_date").StringValue, out productDate))
            {
                return;
            }
            var validityType = selectTr.Q("widget[field='validity_type']").IntegerValue;
            // In mode 0, expiry = production + validity. For example, 30 days gives production day
            // + 30, or + 31 when expireProductionDateType is 1. Month validity adds calendar
            // months instead.
            if (dateType == 0)//有效期时效
            {
                var expireDays = selectTr.Q("td[field='validity_days']").IntegerValue;
                // Zero validity without the extra-day rule gives nothing to derive, so only the
                // colour is refreshed.
                if (expireDays == 0 && expireProductionDateType == 0)
                {
                    OnEditCheckYellowRedChange(e);
                    return;
                }
                DateTime expireDate = new DateTime(); ;
                if (validityType == 0)
                {
                    expireDate = productDate.Add(TimeSpan.FromDays(expireDays));
                    if (expireProductionDateType == 1)
                    {
                        expireDate = expireDate.Add(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    expireDate = productDate.AddMonths(expireDays);
                    // Month results go through a local-time conversion before they are written;
                    // day results do not.
                    expireDate = TimeZone.CurrentTimeZone.ToLocalTime(expireDate);
                }
                selectTr.Q("[field='expire_date']").SetValue(expireDate, true);
            }
            else if (dateType == 2)//已知有效期和生产日期，计算有效期类型
            {
                // In mode 2 both dates are known and the validity days are derived. A placeholder
                // expiry stops the work without recolouring.
                var expireDateStr = selectTr.Q("[field='expire_date']").StringValue;
                if (expireDateStr == "0000-00-00")
                    return;
                var validityType_days = 0;
                if (validityType == 0)
                {
                    // days = expiry − production, minus 1 under the extra-day rule. The stored
                    // value is days + 1, and any negative difference gives 0. For example, an
                    // expiry 30 days after production stores 31.
                    var subDay = DateTime.Parse(expireDateStr).Subtract(productDate).Days;
                    if (expireProductionDateType == 1)
                    {
                        subDay -= 1;
                    }
                    validityType_days = subDay < 0 ? 0 : subDay + 1;
                }
                else
                {
                    // Month-based validity cannot be derived from two dates, so this case is
                    // rejected with an alert.
                    throw new AlertException("有效期、生产日期已知，只能选择按天计算");
                }
                selectTr.Q("td[field='validity_days']").SetValue(validityType_days, true);
            }
            // Every path that changes a date ends by recolouring the row.
            OnEditCheckYellowRedChange(e);
        }

        //有效日期变化时
        [Htmlayout.SelectChanged("[field='expire_date']")]
        protected void OnExpireDaysChange(Element e)
        {
            // Records the expiry cell for bulk copying, as OnProductDaysChange does for the
            // production date.
            lastChangeUid = e.UID;//记录变化的入口控件
            var selectTr = e.SelectParent("tr", 0);
            var validityType = selectTr.Q("widget[field='validity_type']").IntegerValue;
            DateTime expireDate;
            // An unparsable expiry date changes nothing.
            if (!DateTime.TryParse(e.Field("expire_date").StringValue, out expireDate))
            {
                return;
            }
            if (dateType == 1)//生产日期时效
            {
                // In mode 1 the production date is derived from the expiry. Zero validity without
                // the extra-day rule only recolours.
                var expireDays = selectTr.Q("td[field='validity_days']").IntegerValue;
                if (expireDays == 0 && expireProductionDateType == 0)
                {
                    OnEditCheckYellowRedChange(e);
                    return;
                }
                DateTime productDate = new DateTime();
                if (validityType == 0)
                {
                    // The production date is the expiry date minus the days. This is the inverse
                    // of the forward calculation above, which adds days, or days + 1.
                    productDate = expireDate.Subtract(TimeSpan.FromDays(expireDays));
                    if (expireProductionDateType == 1)
                    {
                        productDate = productDate.Subtract(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    // Month validity subtracts calendar months, then applies the same local-time
                    // conversion as the forward calculation.
                    productDate = expireDate.AddMonths(-expireDays);
                    productDate = TimeZone.CurrentTimeZone.ToLocalTime(productDate);
                }
                selectTr.Q("[field='production_date']").SetValue(productDate, true);
            }
            else if (dateType == 2)//已知有效期和生产日期，计算有效期天数
            {
                // Mode 2 needs a known production date. If it is the placeholder, only the colour
                // is refreshed.
                var productDateStr = selectTr.Q("[field='production_date']").StringValue;
                if (productDateStr == "0000-00-00")
                {
                    OnEditCheckYellowRedChange(e);
                    return;
                }
                var validityType_days = 0;
                if (validityType == 0)
                {
                    // Computes the whole-day gap, minus 1 under the extra-day rule.
                    validityType_days = expireDate.Subtract(DateTime.Parse(productDateStr)).Days;
                    if (expireProductionDateType == 1)
                    {
                        validityType_days -= 1;
                    }
                }
                else
                {
                    throw new AlertException("有效期、生产日期已知，只能选择按天计算");
                }
                // The month case has already thrown above, so validityType is 0 here. The stored
                // value is therefore gap + 1, or 0 when the gap is negative; for example, a 30-day
                // gap stores 31.
                selectTr.Q("td[field='validity_days']").SetValue(validityType
                    .Equals(0) ? validityType_days < 0 ? 0 : validityType_days + 1 : validityType_days, true);
            }
            OnEditCheckYellowRedChange(e);
        }

        //保质期变化时
        [Htmlayout.EditValueChanged("[field='validity_days']")]
        protected void OnEditValidityDaysChange(Element e)
        {
            // Handles a change of validity days. It derives the expiry in mode 0 or the production
            // date in mode 1; mode 2 only recolours.
            var selectTr = e.SelectParent("tr", 0);
            var validityType = selectTr.Q("widget[field='validity_type']").IntegerValue;
            // Zero validity without the extra-day rule has nothing to apply, so only the colour is
            // refreshed.
            var expireDays = e.Field("validity_days").IntegerValue;
            //以保质期、生产日期算有效期
            if (expireDays == 0 && expireProductionDateType == 0)
            {
                OnEditCheckYellowRedChange(e);
                return;
            }
            // Values above 30000 are rejected before any date arithmetic, which keeps AddDays and
            // AddMonths well inside DateTime's range.
            if (expireDays > 30000)
            {
                Alert("保质期太长，请调整！");
                return;
            }
            // Mode 0 needs a known production date. The placeholder only recolours.
            if (dateType == 0)//生产日期时效
            {
                var productDate = selectTr.Q("[field='production_date']").StringValue;
                if (productDate == "0000-00-00")
                {
                    OnEditCheckYellowRedChange(e);
                    return;
                }
                DateTime expireDate = new DateTime(); ;
                if (validityType == 0)
                {
                    // Adds the validity to the production date, plus one day under the extra-day
                    // rule. This matches OnProductDaysChange.
                    expireDate = DateTime.Parse(productDate).Add(TimeSpan.FromDays(expireDays));
                    if (expireProductionDateType == 1)
                    {
                        expireDate = expireDate.Add(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    expireDate = DateTime.Parse(productDate).AddMonths(expireDays);
                    expireDate = TimeZone.CurrentTimeZone.ToLocalTime(expireDate);
                }
                selectTr.Q("[field='expire_date']").SetValue(expireDate, true);
            }
            else if (dateType == 1)//通过有效期算生产日期
            {
                // Mode 1 works back from a known expiry. A placeholder expiry stops without
                // recolouring.
                var shelfLife = selectTr.Q("[field='expire_date']").StringValue;
                if (shelfLife == "0000-00-00")
                    return;
                DateTime productDate = new DateTime(); ;
                if (validityType == 0)
                {
                    // Subtracts the validity from the expiry, minus one more day under the
                    // extra-day rule. This matches OnExpireDaysChange.
                    productDate = DateTime.Parse(shelfLife).Subtract(TimeSpan.FromDays(expireDays));
                    if (expireProductionDateType == 1)
                    {
                        productDate = productDate.Subtract(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    productDate = DateTime.Parse(shelfLife).AddMonths(-expireDays);
                    productDate = TimeZone.CurrentTimeZone.ToLocalTime(productDate);
                }
                selectTr.Q("[field='production_date']").SetValue(productDate, true);
            }
            OnEditCheckYellowRedChange(e);
        }

        /// 添加组合装,开启选择多个
        [Htmlayout.MouseClick("#btn_add_suite_multiple")]
        private void OnClickAddSuiteMult()
        {
            // The multi-select suite picker returns parallel lists of suites and set counts. They
            // are handed to AddSuite as they are.
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return;
            }
            var reqParams = new GoodsSuiteSelectParams();
            // Multiple selection, a shown selection and count entry let one dialog add several
            // suites with their own counts.
            reqParams.Multiple = true;
            reqParams.ShowSelectedSuite = true;
            reqParams.WithNumber = true;

            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, reqParams) != IDOK)
            {
                return;
            }

            var suiteInfoList = reqParams.SuiteInfoList;
            var numberList = reqParams.Numbers;

            AddSuite(suiteInfoList, numberList, warehouseId);
        }

        /// <summary>
        /// For each selected suite it loads the component specs and multiplies each component
        /// quantity by the suite count. For example, a component of 2 per suite with a count of 3
        /// gives 6. The components are then added as ordinary rows. numberList must have one entry
        /// per suite.
        /// </summary>
        private void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList, List<decimal> numberList, int warehouseId)
        {
            var cnt = suiteInfoList.Count;
            for (int i = 0; i < cnt; i++)
            {
                var suiteId = suiteInfoList[i].SuiteId;
                var specIdList = new List<int>();
                var goodsNumList = new List<decimal>();
                var isDefectList = new List<bool>();
                // A suite id of 0 or less is skipped when several suites are chosen. Only a single
                // such choice raises the alert below.
                if (suiteId > 0)
                {
                    var suiteSimpleDetailRowSet = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);
                    foreach (var suiteSimpleDetailRow in suiteSimpleDetailRowSet)
                    {
                        // The spec id is cast straight to int, so the detail rows must carry an
                        // integer spec_id.
                        specIdList.Add((int)suiteSimpleDetailRow["spec_id"]);
                        goodsNumList.Add(suiteSimpleDetailRow["num"].ToDecimal() * numberList[i]);
                        isDefectList.Add(false);
                    }
                    //空则补充供应商
                    if (providerID == 0)
                    {
                        // With no provider chosen yet, the provider is looked up from the
                        // component specs and written to both the control and the field.
                        var providerId = DB.Call("wms.stockin.Purchase.getProviderBySpecIds", specIdList);
                        Q("[qp='provider_id']").SetValue(providerId, true);
                        providerID = providerId.ToInteger();
                    }
                    // Component rows go through the same add-or-merge logic as goods picked one by
                    // one.
                    AddSpecsToSpecList(warehouseId, providerID, specIdList, goodsNumList);
                }
                //判断是否为组合装
                else if (cnt == 1)
                {
                    Alert("请选择组合装");
                    return;
                }
            }
        }

        /// 快速添加货品
        [Htmlayout.Click("#btn_add_goods_quick")]
        private void OnClickAddSpecQuick()
        {
            // A warehouse is required because the spec rows and prices are fetched per warehouse
            // and provider.
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return;
            }
            var reqParams = new ProviderSpecSelectParams();
            reqParams.Multiple = true;
            // The picker is scoped to the current provider and warehouse. A provider of 0 leaves
            // it unscoped by provider.
            reqParams.ProviderId = providerID;
            reqParams.originTarget = 1;
            reqParams.WarehouseId = warehouseId;
            if (this.DoModal<ProviderSpecSelectWindow, ProviderSpecSelectParams>(null, reqParams) == IDOK)
            {
                var specIds = reqParams.SpecIds;
                var numberList = reqParams.Numbers;

                //空则补充供应商
                if (providerID == 0)
                {
                    // As with suites, an empty provider is filled from the chosen specs before the
                    // rows are priced.
                    var providerId = DB.Call("wms.stockin.Purchase.getProviderBySpecIds", specIds);
                    Q("[qp='provider_id']").SetValue(providerId, true);
                    providerID = providerId.ToInteger();
                }
                AddSpecsToSpecList(warehouseId, providerID, specIds, numberList);
                CalcGoodsTotal();
                calPurcahseSumPrice();
            }
        }

        //添加货品到列表中
        private void AddSpecsToSpecList(int warehouseId, int providerId, List<int> specIds, List<decimal> numArr)
        {
            // For each spec id it either merges the quantity into an existing row or clones the
            // template row, binds the spec data and fills the quantities, prices and weight. The
            // last row handled is checked and scrolled into view. specIds and numArr are read by
            // the same index.
            var tempChild = Q("#goods_list_temp >tr");
            Element firstItem = null;
            var isFirstAdd = false;

            for (int i = 0; i < specIds.Count; i++)
            {
                var specId = specIds[i];
                Element selectTr = null;
                //在页面上查询是否存在重复添加入列表的商品
                if (openActualWeightMange ||  !this.allowSameGoods)
                {
                    // A matching row is searched for only when actual-weight management is on or
                    // same goods are not allowed. Otherwise every spec is given a new row.
                    selectTr = Q(string.Format("#goods_list > tr[data-spec_id={0}]", specId));
                }

                if (selectTr == null)
                {
                    // Fetches the spec row used for binding, with its price for this warehouse and
                    // provider.
                    var specRow = DB.Row("wms.stockin.Purchase.getSpecForNewOrderQuickAdapter", warehouseId, providerId, specId);
                    // Binding and setting num are chained. Serial-numbered goods (a true sn_type)
                    // start at 0.
                    var addTr = tempChild.Clone();
                    //绑定数据，并返回tr节点对象
                    addTr.AppendTo(Q("#goods_list"), true).Bind(specRow, string.Empty, "wms.stockin.Purchase.getSpecForNewOrderQuickAdapter").Field("num").SetValue(specRow["sn_type"].ToBool() ? 0 : numArr[i], true);//强序识别货品->数量置为0

                    // Sets the row's auxiliary unit before num2 is computed from unit_ratio.
                    changedAuxUnit(addTr);
                    //计算总重量
                    var specWeight = addTr.Field("spec_weight");
                    specWeight.SetValue(specWeight.DecimalValue.ToAmount(), true);
                    var totalWeight = addTr.Field("weight");
                    // Row weight = unit weight × quantity. For example, 0.25 × 8 gives 2.00.
                    totalWeight.SetValue((totalWeight.DecimalValue * numArr[i]).ToAmount(), true);
                    addTr.Field("num").SetValue(numArr[i].ToGoodsNum(), true);
                    var unitRatio = addTr.Field("unit_ratio").DecimalValue;
                    // num2 = num / unit_ratio. For example, 24 / 12 gives 2.
                    addTr.Field("num2").SetValue((numArr[i] / unitRatio).ToGoodsTrimNum(), true);
                    //采购价
                    var purchasePrice = specRow.GetValue("purchase_price", 0.0m);
                    if (fieldRightPurchasePrice)
                    {
                        purchasePrice = purchasePrice == null ? 0.0m : purchasePrice;
                        addTr.Field("purchase_price").SetValue(purchasePrice.ToAmount(), true);
                        addTr.Field("purchase_price").RemoveAttr("disabled", true);

                        // Unit price and amount follow the price. For example, price 2.50, ratio
                        // 12 and quantity 24 give 30.00 and 60.00.
                        addTr.Field("unit_price").SetValue((purchasePrice.ToDecimal() * unitRatio).ToAmount(), true);
                        addTr.Field("unit_price").RemoveAttr("disabled", true);

                        addTr.Field("purchase_amount").SetValue((purchasePrice.ToDecimal() * numArr[i]).ToAmount(), true);
                        addTr.Field("purchase_amount").RemoveAttr("disabled", true);
                    }
                    else
                    {
                        // Without the price right, the prices are cleared and disabled, as
                        // changeSpecPrice does.
                        addTr.Field("purchase_price").SetValue(null, true).SetAttr("disabled", string.Empty, true);
                        addTr.Field("unit_price").SetValue(null, true).SetAttr("disabled", string.Empty, true);
                        addTr.Field("purchase_amount").SetValue(null, true).SetAttr("disabled", string.Empty, true);
                    }
                    // Rows with sn_type 1 end at zero quantity. Their count then rises by one per
                    // serial in OnScanSerial, or by the batch size in OnClickMultiSn.
                    if (specRow["sn_type"].ToInteger() == 1)
                    {
                        addTr.Field("num").SetValue(ModelUtils.ZeroNum, true);
                    }
                    else
                    {
                        addTr.Field("num").SetValue(numArr[i].ToGoodsNum(), true);
                    }
                    // The variable is overwritten on every pass, so after the loop it holds the
                    // last row handled.
                    firstItem = addTr;
                    SelectTableRow(addTr);
                    //编辑时刷新背景色(inited 在selectTableRow后设置）
                    checkGoodsWeight(addTr);
                }
                else
                {
                    // In an existing row, only goods without serial numbers add quantity. For
                    // example, 5 + 3 gives 8, and with ratio 4, num2 becomes 2.
                    var snType = selectTr.GetData("sn_type", 0);
                    if (snType != 1)
                    {
                        var qtyEle = selectTr.Field("num");
                        var qty = qtyEle.DecimalValue + numArr[i];
                        var ratio = selectTr.Field("unit_ratio").DecimalValue;
                        qtyEle.SetValue(qty.ToGoodsNum(), true);
                        selectTr.Field("num2").SetValue(qty / ratio, true);

                        //重新计算一次实际重量
                        CalcGoodWeight(selectTr);
                    }
                    firstItem = selectTr;
                    SelectTableRow(selectTr);
                    OnRefreshBgColor(selectTr);
                }
            }

            //光标自动跳到最后添加的货品上
            if (firstItem != null)
            {
                // Unchecks every row first, so only the last row handled ends up checked and
                // visible.
                Q("#goods_list").UnselectAll();
                firstItem.SetState(Htmlayout.ElementState.STATE_CHECKED, 0, true).ScrollToView();
                CalcGoodsTotal();
            }
            CalcGoodsTotal();
        }

        [Htmlayout.Command("#history_purchase_price")]
        private void showHistroyPurchasePrice()
        {
            // Opens the price history for the spec of the selected row. An id of 0 or less is
            // alerted instead.
            var tr = Q("#goods_list").SelectedRow();
            var specId = tr.GetData("spec_id", 0);
            if (specId <= 0)
            {
                Alert("选择单品异常");
                return;
            }
            this.DoModal<HistoryPurchasePriceWindow, int>(null, specId);
        }

        // 删除商品
        [Htmlayout.DblClickTR("#goods_list"), Htmlayout.Click("#btn_delete")]
        private void OnClickDelete()
        {
            // Deletes the checked rows after a confirmation.
            var view = Q("#goods_list");

            if (view.NoneSelectedRow())
            {
                Alert("请选择要删除的记录");
                return;
            }

            if (!Confirm("确定从列表中删除?"))
            {
                return;
            }
            //删除选定的行
            view.ForEach(element =>
            {
                // Rows never saved (RecId 0) are marked for removal. Saved rows stay in place,
                // marked deleted and unchecked. The totals and the field collection used for
                // saving exclude [deleted] rows.
                if (element.RecId() == 0)
                {
                    element.SetAttr("delayDeleted", string.Empty, true);
                }
                else
                {
                    //用于批量保存
                    element.SetAttr("deleted", string.Empty, true)
                        .SetState(Htmlayout.ElementState.STATE_NONE, Htmlayout.ElementState.STATE_CHECKED, true);
                }
            }, "tr:not(.header):checked");
            // Unsaved rows are destroyed in a second pass, after the loop over the checked rows
            // has finished.
            view.A(":root>tr[delayDeleted]").ForEach(o => o.Destroy(true, true));
            CalcGoodsTotal();
            calPurcahseSumPrice();
        }

        /// 选择辅助单位
        [Htmlayout.SelectChanged("[field='unit_id']")]
        protected void ChangeUnit(Element e)
        {
            // Fetches the base ratio of the chosen unit and keeps num fixed. It then recomputes
            // num2 = num / ratio; for example, num 24 with ratio 6 gives 4.
            var tr = e.SelectParent("tr", 0);
            var ratio = DB.Call("setting.MeasureUnit.getBaseRatio", tr.Field("unit_id").IntegerValue);
            var qty = tr.Field("num").DecimalValue;
            var auxQty = qty / ratio.ToDecimal();

            tr.Field("num2").SetValue(auxQty.ToGoodsTrimNum(), true);
            tr.Field("unit_ratio").SetValue(ratio, true);

            // Volume = aux_volume × num2, and only where the row has an aux_volume field.
            if (tr.Field("aux_volume") != null)
            {
                tr.Field("volume").SetValue((tr.Field("aux_volume").DecimalValue * auxQty).ToAmount(), true);
            }

            //价格列等于数量列成本金额
            if (fieldRightPurchasePrice)
            {
                tr.Field("unit_price").SetValue((tr.Field("purchase_price").DecimalValue * ratio.ToDecimal()).ToAmount(), true);
            }
            CalcGoodsTotal();
        }

        /// 条码录入
        [Htmlayout.Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            //检测入库条件
            var barcode = Q("#edt_barcode").StringValue;

            // operType is fixed at 1, so this check only rejects an empty barcode box.
            var operType = 1;
            if (operType < 4 && string.IsNullOrEmpty(barcode))
            {
                Alert("选择要入库的单据");
                return;
            }
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return;
            }

            //取货品数据
            var scanNo = Q("#edt_barcode").StringValue;//查询货品数据
            // The scan is trimmed and the box emptied at once, so the next scan starts clean even
            // if this one fails.
            scanNo = scanNo.Trim();
            Q("#edt_barcode").SetValue(string.Empty, true);
            // A scan that is blank after trimming plays the failure sound and stops.
            if (scanNo == string.Empty)
            {
                //处理扫空播报
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }

            // Clears any earlier message from the scan-switch check.
            Q("#maxied_msg").SetValue(string.Empty, true);//清空最大范围提示

            //切换单品扫描码
            if (scanSwitchNo != null && scanSwitchNo.Equals(scanNo))//特殊码(切换各种单品）
            {
                //重置最后扫描的货品ID
                lastScanSpecId = -1;
                //播报
                if (stockinoutScanBarcodeVoice)
                {
                    // A failure to load the speech engine is caught and shown as an alert, so a
                    // scan never fails because of voice output.
                    try
                    {
                        if (tts == null)
                        {
                            // The speech object is created only once and then reused.
                            tts = new TTS();
                        }
                        tts.Speak("切换单品");
                    }
                    catch
                    {
                        Alert("TTS引擎加载失败\n请检查或安装“微软TTS语音引擎”后重新配置声音播报");
                    }
                }
                return;
            }

            // Turns the scan into goods data. targetNum is the quantity this barcode stands for.
            var goods = GoodsFacade.GetGoodsBriefInfoByBarcode(this, scanNo, false, false, 0, false);

            if (goods == null)
            {
                Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }

            // Suite barcodes are rejected here. Suites are added only through the suite buttons.
            if (goods.IsSuite)
            {
                Alert("暂不支持组合装");
                Q("#edt_barcode").SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
                if (stockinoutScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }
            var targetId = goods.TargetId;
            //切换单品扫描码的生效处理
            if (scanSwitchNo != null)
            {
                // lastScanSpecId -1 means no goods are locked yet. The first scan locks them, and
                // a later scan of different goods is refused until the switch code is scanned
                // again.
                if (lastScanSpecId == -1)//初始货品扫描
                {
                    lastScanSpecId = targetId;
                }
                else if (!lastScanSpecId.Equals(targetId))//切换货品后选择数量变更
                {
                    //播报
                    if (stockinoutScanBarcodeVoice && audio != null)
                    {
                        audio.Play("f");
                    }
                    Q("#maxied_msg").SetValue("货品与上次扫描不同，请先扫描切换条码", true);
                    return;
                }
            }

            var targetNum = goods.TargetNum;

            // Only live rows are merged into; a deleted row of the same spec does not count.
            var listRow = Q(string.Format("#goods_list > tr:not([deleted])[data-spec_id={0}]", targetId));

            if (listRow == null)
            {
                // The first scan of goods with strong serial numbers adds them at zero quantity
                // and moves focus to the serial box, so each unit is counted by its serial.
                if (goods.SnType == (GoodsSnType.STRONG))
                {
                    //强序列号时，第一次扫描货品数量改为0
                    targetNum = 0;
                    Q("#serial_number").SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
                }

                //空则补充供应商
                if (providerID == 0)
                {
                    var specIds = new List<int>();
                    specIds.Add(targetId);
                    // With no provider chosen, the provider is looked up from this single spec.
                    var providerId = DB.Call("wms.stockin.Purchase.getProviderBySpecIds", specIds);
                    Q("[qp='provider_id']").SetValue(providerId, true);
                    providerID = providerId.ToInteger();
                }

                //根据仓库、供应商、单品id查出单品信息
                var specRow = DB.Row("wms.stockin.Purchase.getSpecForNewOrderQuickAdapter", warehouseId, providerID, targetId);
                var tempChild = Q("#goods_list_temp > tr").Clone();
                // spec_id is set on the row explicitly, so later lookups by data-spec_id find it.
                tempChild.AppendTo(Q("#goods_list"), true).Bind(specRow, string.Empty, "wms.stockin.Purchase.getSpecForNewOrderQuickAdapter").SetData("spec_id", targetId, true);//dbwdith下绑定的数据
                //数量设置为查出来的单品的数量
                tempChild.Field("num").SetValue(targetNum.ToGoodsNum(), true);

                //计算总重量
                checkGoodsWeight(tempChild);
                // A base unit shown as "无" disables the unit picker and forces the ratio to 1.00,
                // so num2 equals num.
                var base_unit_name = tempChild.Field("base_unit_name").StringValue;
                if (base_unit_name == "无")
                {
                    tempChild.Field("unit_id").SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true);
                    tempChild.Field("unit_ratio").SetValue("1.00", true);
                }

                var qty = tempChild.Field("num").DecimalValue;
                var unitRatio = tempChild.Field("unit_ratio").DecimalValue;
                // num2 = num / unit_ratio, computed after any forced ratio above.
                tempChild.Field("num2").SetValue((qty / unitRatio).ToGoodsTrimNum(), true);
                //采购价
                var purchasePrice = specRow.GetValue("purchase_price", 0.0m);
                if (fieldRightPurchasePrice)
                {
                    purchasePrice = purchasePrice == null ? 0.0m : purchasePrice;
                    // The price, unit price and amount are filled in the same way as in
                    // AddSpecsToSpecList.
                    tempChild.Field("purchase_price").SetValue(purchasePrice.ToAmount(), true);
                    tempChild.Field("purchase_price").RemoveAttr("disabled", true);

                    tempChild.Field("unit_price").SetValue((purchasePrice.ToDecimal() * unitRatio).ToAmount(), true);
                    tempChild.Field("unit_price").RemoveAttr("disabled", true);

                    tempChild.Field("purchase_amount").SetValue((purchasePrice.ToDecimal() * qty).ToAmount(), true);
                    tempChild.Field("purchase_amount").RemoveAttr("disabled", true);
                }
                else
                {
                    tempChild.Field("purchase_price").SetValue(null, true).SetAttr("disabled", string.Empty, true);
                    tempChild.Field("unit_price").SetValue(null, true).SetAttr("disabled", string.Empty, true);
                    tempChild.Field("purchase_amount").SetValue(null, true).SetAttr("disabled", string.Empty, true);
                }

                // The new row is checked and scrolled into view so the scanned goods are visible.
                tempChild.SetState(Htmlayout.ElementState.STATE_CHECKED, 0, true).ScrollToView();
                CalcGoodWeight(listRow);
                OnRefreshBgColor(tempChild);
                listViewItemSetChecked(tempChild);
            }
            else
            {
                if (goods.SnType == (GoodsSnType.STRONG))
                {
                    Q("#serial_number").SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
                }
                //判断强序列号
                var snType = listRow.GetData("sn_type", 0);
                var qtyEle = listRow.Field("num");
                // Rows with sn_type 1 do not grow on a barcode scan. Their count comes only from
                // serial scans.
                var qty = qtyEle.Value.ToDecimal() + (snType == 1 ? 0 : targetNum);
                qtyEle.SetValue(qty.ToGoodsNum(), true);
                //计算辅助数量
                listRow.Field("num2").SetValue((qty / listRow.Field("unit_ratio").DecimalValue).ToGoodsTrimNum(), true);
                // The amount is recomputed only when prices are visible. The price itself is kept.
                if (fieldRightPurchasePrice)
                {
                    listRow.Field("purchase_amount").SetValue((listRow.Field("purchase_price").DecimalValue * qty).ToAmount(), true);
                }

                listRow.SetState(Htmlayout.ElementState.STATE_CHECKED, 0, true).ScrollToView();
                CalcGoodWeight(listRow);
                OnRefreshBgColor(listRow);
                listViewItemSetChecked(listRow);
            }
            //处理扫描播报
            if (stockinoutScanBarcodeVoice && audio != null)
            {
                // The success sound plays only for a scan that changed the list.
                audio.Play("s");
            }
            CalcGoodsTotal();
            calPurcahseSumPrice();
        }

        //仓库变更
        [Htmlayout.SelectChanged("#warehouse_list")]
        private void OnSelecWarehouse(Element e)
        {
            // Remembers the choice in local configuration, so OnLoad restores it next time.
            warehouseId = e.IntegerValue;
            LDB.Cfg["quick_purchase_stockin_warehouse_id"] = warehouseId;
            //载入单据地址信息
            if (warehouseId > 0)
            {
                SetWarehouseAddr(warehouseId);
                refZone(warehouseId);
            }
            // If the list shows any position or stock columns, those values are reset on every
            // non-header row. They belonged to the old warehouse.
            if (Exists("#goods_list [field='position_no']") || Exists("#goods_list [field='available_stock_num']") || Exists("#goods_list [field='stock_num']"))
            {
                ForEach(element =>
                    {
                        // position_id is cleared on each row, so a position from the old warehouse
                        // cannot be uploaded.
                        element.SetData("position_id", 0, true);
                        if (Exists("#goods_list [field='position_no']"))
                        {
                            element.Field("position_no").SetValue(string.Empty, true);
                        }
                        if (Exists("#goods_list [field='available_stock_num']"))
                        {
                            element.Field("available_stock_num").SetValue(0, true);
                        }
                        if (Exists("#goods_list [field='stock_num']"))
                        {
                            element.Field("stock_num").SetValue(0, true);
                        }
                    }, "#goods_list tr:not(.header)");
                // Tells the user that positions and stock were reset and must be reloaded by
                // selecting the goods again.
                Alert("注意:\n入库货位和可发库存已重置,如需载入默认入库货位和可发库存请重新选择一下货品");
            }
        }

        /// 载入单据地址信息
        private void SetWarehouseAddr(int warehouseId)
        {
            // Copies the warehouse's purchase contact, phone and receiving address into the order.
            // If the warehouse row is missing, the fields are left as they are.
            var rw = DB.Row("setting.Warehouse.getDetail", warehouseId);
            if (rw == null) return;
            //载入单据地址信息
            Q("[field=contact]").SetValue(rw["purchase_contact"], true);
            Q("[field=telno]").SetValue(rw["purchase_telno"], true);
            Q("[field=receive_address]").SetValue(rw["receive_pur_address"], true);
        }

        //统计商品重量、体积、总数
        [Htmlayout.EditValueChanged("#goods_list > tr[edit] > td:not(.readonly)")]
        private void OnValueChanged(Element e)
        {
            // Handles edits in the editable cells of rows in edit mode. Each case recomputes the
            // fields derived from the edited one and returns. Any other field falls through to the
            // weight and total recalculation at the end.
            var tr = e.SelectParent("tr", 0);
            //判断是否编辑达到最大范围
            var fieldName = e.Attr("field");
            // An invalid value keeps focus on the cell and skips every recalculation.
            if (tr.Exists(string.Format("td[field={0}][invalid]", fieldName)))
            {
                e.SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);//聚焦到当前控件
                return;
            }
            switch (fieldName)
            {
                case "num"://数量
                    var purchasePrice = tr.Field("purchase_price").DecimalValue;
                    // amount = price × new quantity. For example, 2.50 × 4 gives 10.00.
                    tr.Field("purchase_amount").SetValue((purchasePrice * e.DecimalValue).ToAmount(), true);//入库价格即为采购价格*入库数量

                    CalcGoodWeight(tr);
                    CalcGoodsTotal();
                    calPurcahseSumPrice();
                    return;

                case "num2"://辅助数量
                    // num = num2 × ratio. Here a zero ratio is not replaced, so num becomes 0.
                    var newQty = tr.Field("num2").DecimalValue * tr.Field("unit_ratio").DecimalValue;
                    var newPrice = tr.Field("purchase_price").DecimalValue;
                    tr.Field("num").SetValue(newQty.ToGoodsNum(), true);
                    tr.Field("purchase_amount").SetValue((newPrice * newQty).ToAmount(), true);//入库价格即为采购价格*入库数量
                    CalcGoodWeight(tr);
                    // Type 1 sums the num2 values as typed. This keeps the value just entered from
                    // being rewritten from num / ratio.
                    CalcGoodsTotal(1);
                    calPurcahseSumPrice();
                    return;

                case "purchase_price":
                    // The price cases do nothing without the price right, and they do not
                    // recompute weight or totals.
                    if (fieldRightPurchasePrice)
                    {
                        var qty = tr.Field("num").DecimalValue;
                        var unitRatio = tr.Field("unit_ratio").DecimalValue;
                        tr.Field("unit_price").SetValue((e.DecimalValue * unitRatio).ToAmount(), true);
                        tr.Field("purchase_amount").SetValue((e.DecimalValue * qty).ToAmount(), true);
                        calPurcahseSumPrice();
                    }
                    return;

                case "unit_price":
                    if (fieldRightPurchasePrice)
                    {
                        var ratio = tr.Field("unit_ratio").DecimalValue;
                        if (ratio == 0)
                        {
                            ratio = 1;
                        }
                        var qty = tr.Field("num").DecimalValue;
                        //单位变化，辅助数量也会变化
                        tr.Field("purchase_price").SetValue((e.DecimalValue / ratio).ToAmount(), true);
                        tr.Field("purchase_amount").SetValue(((e.DecimalValue / ratio) * qty).ToAmount(), true);
                        calPurcahseSumPrice();
                    }
                    return;

                case "purchase_amount":
                    if (fieldRightPurchasePrice)
                    {
                        var qty = tr.Field("num").DecimalValue;
                        var ratio = tr.Field("unit_ratio").DecimalValue;
                        if (ratio == 0)
                        {
                            ratio = 1;
                        }
                        // A zero quantity cannot yield a price from the amount, so the edit is
                        // left as it is.
                        if (qty == 0)
                        {
                            return;
                        }
                        // For example, amount 60 over num 24 gives price 2.50, and with ratio 12
                        // the unit_price becomes 30.00.
                        var price = e.DecimalValue / qty;
                        tr.Field("purchase_price").SetValue(price.ToAmount(), true);
                        tr.Field("unit_price").SetValue((price * ratio).ToAmount(), true);
                        calPurcahseSumPrice();
                    }
                    return;
            }
            // Reached by fields without a case, such as dates, positions or remarks.
            CalcGoodWeight(tr);
            CalcGoodsTotal();
        }

        //计算单品总重量
        private void CalcGoodWeight(Element e)
        {
            // Sets the row's weight field to num × unit weight, and accepts either a cell or its
            // row.
            if (null == e)
            {
                return;
            }
            // A cell has no rec_id attribute, so the code climbs to its row.
            e = e.AttrExists("rec_id") ? e : e.SelectParent("tr", 0);

            //优先单品设置的重量
            decimal weight = 0 == e.GetData("specWeight", 0.0m) ? e.GetData("weight", 0.0m) : e.GetData("specWeight", 0.0m);
            // The unit weight prefers the row's specWeight data and falls back to its weight data.
            // If that is still 0 or less, it is fetched from the spec and cached on the row. For
            // example, num 12 × 0.25 gives 3.00.
            if (weight <= 0)
            {
                // The result is cast to a dictionary; a missing weight key gives 0.
                IDictionary<string, object> goodsItem = (IDictionary<string, object>)DB.Call("goods.GoodsSpec.queryBySpecId", e.GetData("spec_id", 0).ToInteger());
                weight = goodsItem.GetValue("weight", 0).ToDecimal();
                e.SetData("weight", weight, true);
            }
            e.Field("weight").SetValue((e.Field("num").DecimalValue * weight).ToAmount(), true);
        }

        //计算商品总数量
        private void CalcGoodsTotal(int type = 0)
        {
            // Sums weight, num and num2 over the live rows into three summary fields. Type 0 skips
            // the quantities of rows with an invalid num and rewrites each num2 as num / ratio
            // first. Type 1 sums the values as they stand. Any other type writes zeros.
            decimal totalWeight = 0;
            decimal totalNum = 0;
            decimal totalAuxNum = 0;
            //商品总数量
            ForEach(element =>
            {
                if (type == 0)
                {
                    totalWeight += element.Field("weight").DecimalValue;
                    //num存在异常时，num2数据也应该同步，避免计算汇总数量没有加上
                    if (!element.Exists("td[field='num'][invalid]"))
                    {
                        var qty = element.Field("num").DecimalValue;
                        totalNum += qty;
                        element.Field("num2").SetValue((qty / element.Field("unit_ratio").DecimalValue).ToGoodsTrimNum(), true);
                        totalAuxNum += element.Field("num2").DecimalValue;
                    }
                }
                if (type == 1)
                {
                    totalAuxNum += element.Field("num2").DecimalValue;
                    totalNum += element.Field("num").DecimalValue;
                    totalWeight += element.Field("weight").DecimalValue;
                }
            }, "#goods_list > tr:not([deleted]):not(.header)");
            Q("#estimated_weight").SetValue(totalWeight.ToAmount(), true);
            Q("#goods_count").SetValue(totalNum.ToGoodsNum(), true);
            // The auxiliary total is rounded to two places before trimming.
            Q("#goods_aux_count").SetValue(Math.Round(totalAuxNum, 2).ToGoodsTrimNum(), true);
        }

        /// 提交
        [Htmlayout.Click("#btn_submit")]
        private void OnClickSubmit(Element e)
        {
            //判断是否选择供应商
            if (providerID == 0)
            {
                // A provider must be chosen before anything is saved.
                Alert("请选择供货商");
                return;
            }

            // A nonzero stockinId means a serial-number action has already created the order. It
            // is then submitted through the update path and the screen is reset.
            if (stockinId != 0)
            {
                if (OrderSave(true))
                {
                    Alert("提交成功!");
                    // Reset2 also zeroes stockinId, so the next order starts as a new one.
                    Reset2();
                }
                return;
            }
            OnSubmit(e);
        }

        /// 提交并审核
        [Htmlayout.Click("#btn_submit_check")]
        private void OnClickSubmitCheck(Element e)
        {
            //判断是否选择供应商
            if (providerID == 0)
            {
                Alert("请选择供货商");
                return;
            }

            if (stockinId != 0)
            {
                // The third argument asks the update to approve the order as well.
                if (OrderSave(true, false, true))
                {
                    Alert("提交并审核成功!");
                    Reset2();
                }
                return;
            }
            // Without a saved order, the full checks and the create path in OnSubmit are used,
            // with approval on.
            OnSubmit(e, true);
        }

        /// 提交
        /// <param name="e"></param>
        private void OnSubmit(Element e, bool type = false)
        {
            // Runs the form validation first, then checks the warehouse, the provider, the fees
            // and every row. Only then is the order created in one call. On success it clears the
            // rows and totals but keeps the provider and warehouse.
            if (!Validate()) return;

            //入库仓库
            var warehouseId = Q("#warehouse_list").IntegerValue;
            // This local warehouseId, read from the control, hides the field of the same name
            // inside this method.
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return;
            }

            //判断是否选择供应商
            if (providerID == 0)
            {
                Alert("请选择供货商");
                return;
            }

            // Invalid freight or other fees stop the submission before any row is checked.
            if (Q("#stockin_order_info").Exists("widget[field='post_fee'][invalid],widget[field='other_fee'][invalid]"))
            {
                Alert("入库单相关数据录入不是有效数字");
                return;
            }

            Element lvgoods = Q("#goods_list");
            bool allNumsValid = true;
            bool allNumsNonZero = true;

            // Maps each spec id to the first price seen, to catch rows of the same goods that have
            // different prices.
            Dictionary<int, decimal> purchasePriceMap = new Dictionary<int, decimal>();
            lvgoods.ForEach(element =>
            {
                // Any row with strong serial numbers stops the whole submission. Such rows go
                // through the serial-number save paths instead.
                if (element.GetData("sn_type", 0) == 1)
                {
                    throw new AlertException("启用强序列号货品不可快速采购入库");
                }

                if (element.Exists("td[field='num2'][invalid],td[field='num'][invalid]"))
                {
                    allNumsValid = false;
                    return true;//此处为 continue
                }

                var checkNum = element.Field("num").DecimalValue;
                if (checkNum == 0)
                {
                    allNumsNonZero = false;
                    return true;//此处为 continue
                }
                // Without strong price control, two rows of the same spec must share one price.
                // For example, rows priced 2.50 and 2.60 for the same spec raise an alert.
                if (!purchaseOrderStrongControll)    //非强进价控制，校验同一个货品进价必须一样
                {
                    int specId = element.GetData("spec_id", 0).ToInteger();
                    decimal purchasePrice = element.Field("purchase_price").DecimalValue;
                    if (purchasePriceMap.ContainsKey(specId) && purchasePriceMap[specId].ToDecimal() != purchasePrice)
                    {
                        throw new AlertException("同一个货品采购价必须一致");
                    }
                    purchasePriceMap[specId] = purchasePrice;
                }

                // The production-date check runs only when order type 10 is listed for it.
                if (CheckProductionDateOrderTypes.Contains(10))
                {
                    CheckProductionDate(element.Field("spec_no").StringValue, element.Field("production_date").StringValue);
                }
                return false;
            }, "tr:not([deleted]):not(.header)");

            // Invalid numbers are reported before zero quantities, even when both were found.
            if (!allNumsValid)
            {
                Alert("入库货品相关数据录入不是有效数字");
                return;
            }
            if (!allNumsNonZero)
            {
                Alert("入库数量不能为0");
                return;
            }
            //操作类型：提交or提交审核
            var operType = type ? 2 : 1;

            //获取订单数据，订单主数据
            if (OrderSave(operType))
            {
                // The message reflects whether approval was requested.
                Alert(!type ? "提交成功!" : "提交并审核成功!");
                // A new token is fetched only after success, so a failed create keeps the same
                // token.
                requestId = (string)DB.Call("system.Data.getRequestId");
            }
            else
            {
                return;
            }

            //清空所属数据(保留供应商，方便下次单据填写)
            Q("#goods_list").ListViewClear();
            // The fees and sum fields are reset to their text zero values and the counters to 0.
            Q("#stockin_order_info").Field("post_fee").SetValue("0.0", true);
            Q("#stockin_order_info").Field("other_fee").SetValue("0.0", true);

            Q("#stockin_order_info").Field("remark").SetValue(string.Empty, true);
            Q("#stockin_order_info").Field("purchase_sum_price").SetValue("0.0", true);

            Q("#goods_count").SetValue(0, true);
            Q("#goods_aux_count").SetValue(0, true);
            Q("#estimated_weight").SetValue(0, true);
            Q("#maxied_msg").SetValue(string.Empty, true);
            //重置最后扫描的货品ID
            lastScanSpecId = -1;
        }

        /// <summary>
        /// Builds the order header from the info fields plus the provider and assigns batch ids. If
        /// the zero-price rule applies, it rejects zero prices. It then collects the live rows and
        /// creates the order with operType in one call. It returns false after showing a
        /// DbException.
        /// </summary>
        private bool OrderSave(int operType)
        {
            //整理订单数据;
            var orderMap = stockinOrderInfo.Fields(false,
                    "warehouse_id",
                    "contact",
                    "telno",
                    "receive_address",
                    "purchaser_id",
                    "logistics_id",
                    "logistics_no",
                    "flag_id",
                    "remark",
                    "other_fee",
                    "post_fee",
                    "postfee_pay_type");
            // The provider comes from the field, not from the info panel.
            orderMap["provider_id"] = providerID;
            //条码载入时录入即检查
            batchCheck();
            //循环处理单据货品部分
            var lvgoods = Q("#goods_list");
            // The rule is enforced only when the user can see prices. The first zero-price row is
            // painted red, and the exception stops the save.
            if (purchasePriceNotAllowZero && fieldRightPurchasePrice)
            {
                lvgoods.ForEach(element =>
                    {
                        var price = element.Field("purchase_price").DecimalValue;
                        if (price == 0)
                        {
                            element.SetStyleAttr("color", "red", true);
                            throw new AlertException("采购价不能为0");
                        }
                    }
                    , "tr:not([deleted]):not(.header)");
            }
            // Only rows that are neither deleted nor headers are sent, each with these fields.
            var goodsMapList = lvgoods.Fields("tr:not([deleted]):not(.header)", "rec_id",
                   "spec_id",
                   "defect",
                   "sn_type",
                   "expect_num",
                   "num",
                   "num2",
                   "base_unit_id",
                   "unit_id",
                   "unit_ratio",
                   "position_id",
                   "batch_id",
                   "production_date",
                   "actual_weight",
                   "validity_days",
                   "validity_type",
                   "expire_date",
                   "remark",
                   "purchase_price",
                   "purchase_amount"
            );

            var deleteGoodsList = new List<int>();
            //被删除的货品处理: 删除货品明细
            ForEach(element =>
            {
                var recId = element.RecId();
                if (recId == 0) return;
                deleteGoodsList.Add(recId);
            }, "#goods_list >tr[deleted]");
            try
            {
                // quickCreate receives the header, the rows, null, the operation type and the
                // request token, and returns the new id.
                stockinId = (int)DB.Call("wms.stockin.Purchase.quickCreate", orderMap, goodsMapList, null, operType, requestId);
            }
            catch (DbException e)
            {
                ShowException(e);
                return false;
            }
            //如果是提交审核功能，由于审核功能不允许继续编辑。所以需要取消累计计数stockin_id
            if (operType != 0)
            {
                // For operType 1 or 2, the only values OnSubmit passes, the id is cleared because
                // the saved order cannot be edited further here.
                stockinId = 0;
            }
            return true;
        }

        #region 扫描录入SN

        /// 扫描SN码
        [Htmlayout.Click("#btn_serial")]
        protected void OnScanSerial()
        {
            // Binds a scanned serial number to a saved detail row, adds 1 to that row's quantity
            // and refreshes the serial list and weights.
            var whId = Q("#warehouse_list").IntegerValue;
            if (whId <= 0)
            {
                Alert("请选择入库仓库");
                return;
            }

            var serialNumber = Q("#serial_number");
            // The serial is trimmed before its length is checked.
            var sn = serialNumber.StringValue.Trim();
            if (string.IsNullOrEmpty(sn))
            {
                Alert("序列号编码不能为空");
                serialNumber.SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);//聚焦到当前控件
                return;
            }
            //判断SN长度
            if (serialLimit)
            {
                // With the length limit on, lengths outside begin to end inclusive are rejected.
                // For example, with a range of 8 to 20, a 6-character serial is refused.
                if (sn.Length < serialLimitBegin || sn.Length > serialLimitEnd)
                {
                    Alert("序列号长度不满足系统设置区间范围");
                    serialNumber.SetValue(string.Empty, true).SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);//聚焦到当前控件
                    return;
                }
            }

            //清空
            serialNumber.SetValue(string.Empty, true);

            //找出选中行的货品
            var item = Q("#goods_list>tr:checked");

            // A checked row is required even when the serial turns out to belong to other goods.
            if (item == null)
            {
                Alert("请选择需要绑定的货品");
                serialNumber.SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);//聚焦到当前控件
                return;
            }
            //如果列表有新添加尚未保存到数据库的单据，则保存一次
            bool saveOrder = false;
            // Serials bind to saved detail rows, so if any live row has no rec id the order is
            // saved first. Footer rows are skipped. If that save fails, the scan stops.
            Q("#goods_list").ForEach(element =>
            {
                if (element.Parent.Test("tfoot")) return;
                if (element.RecId() <= 0)
                {
                    saveOrder = true;
                }
            }, "tr:not([deleted]):not(.header):not(.lv_filter)");
            //保存前检查，不能保存再查SN
            if (saveOrder && !OrderSave(false))
            {
                return;
            }

            //查询该SN是否已存在，指定货品是否选中
            Element found = null;
            // Looks up the serial. A null result means it is not known yet.
            IDictionary<string, object> snItem = (IDictionary<string, object>)DB.Call("wms.stockin.Base.getSN", sn);

            //弱序列号货品、新增强序列号货品时不需要根据SN查实际的货品，跳过该段代码
            if (snItem == null)
            {
                // For an unknown serial, the intercept rule parses the spec from the serial and
                // checks its row, clearing status on every other row. Without the rule, the
                // checked row's spec is used.
                if (isStrongSNInterceptRule)
                {
                    //自动拦截模式：强序列号货品通过扫描SN不存在时根据SN规则拦截解析货品信息
                    IDictionary<string, object> interceptStrongSNInfo = (IDictionary<string, object>)DB.Call("wms.stockin.Base.getInterceptStrongSNInfo", sn);
                    //清除之前不需要处理的单据数据
                    Q("#goods_list").ForEach(e => e.SetAttr("status", string.Empty, true), "tr:not(.header):not(.lv_filter)");
                    int specId = interceptStrongSNInfo["spec_id"].ToInteger();
                    Element foundTr = this.Q(String.Format("#goods_list>tr[data-spec_id={0}]", specId));
                    if (foundTr != null)
                    {
                        foundTr.SetAttr("status", "checked", true);
                        //更新前端界面
                        listViewItemSetChecked(foundTr);
                    }
                    else
                    {
                        // Under the intercept rule, a serial whose goods are not in this order is
                        // refused.
                        Alert("当前入库单无扫描的货品");//直接拦截
                        return;
                    }
                }
                else
                {
                    int specId = item.GetData("spec_id", 0).ToInteger();
                    Element foundTr = this.Q(String.Format("#goods_list>tr[data-spec_id={0}]", specId));
                    if (foundTr != null)
                    {
                        foundTr.SetAttr("status", "checked", true);
                        //更新前端界面
                        listViewItemSetChecked(foundTr);
                    }
                }
                // The row to bind is whichever row is now checked.
                found = Q("#goods_list>tr:checked");
            }
            else
            {
                //按序列号编码查到商品信息，targetId为0代表未查到商品信息
                var targetId = snItem["spec_id"].ToInteger();
                // A known serial names its spec. One live row is used directly. Several need
                // exactly one checked. With none live, a deleted row of that spec is restored.
                if (targetId != 0)
                {
                    //根据SpecId查货品行
                    var specRows = FindAll(string.Format("#goods_list>tr:not([deleted])[data-spec_id={0}]", targetId));

                    if (specRows.Count == 1)
                    {
                        found = specRows[0];
                    }
                    else if (specRows.Count > 1)
                    {
                        // Among several rows of the same spec, only the checked ones remain as
                        // candidates.
                        specRows = specRows.FindAll(e => e.GetState(Htmlayout.ElementState.STATE_CHECKED));
                        if (specRows.Count == 0)
                        {
                            Alert("该货品在页面中存在多条，请选中要添加数量的行"); //直接拦截
                            Q("#edt_barcode").SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
                            if (stockinoutScanBarcodeVoice && audio != null)
                            {
                                audio.Play("f");
                            }
                            return;
                        }
                        else if (specRows.Count > 1)
                        {
                            Alert("请不要同时选中多行货品");
                            Q("#edt_barcode").SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
                            if (stockinoutScanBarcodeVoice && audio != null)
                            {
                                audio.Play("f");
                            }
                            return;
                        }
                        found = specRows[0];
                    }
                    else if (specRows.Count == 0)
                    {
                        specRows = FindAll(string.Format("#goods_list>tr[deleted][data-spec_id={0}]", targetId));
                        if (specRows.Count >= 1)
                        {
                            found = specRows[0];
                            // Removing the deleted mark brings the row back into totals and
                            // saving.
                            found.RemoveAttr("deleted", true);
                        }
                    }
                }
                else
                {
                    // A known serial without goods falls back to the single selected row. Two or
                    // more selected rows are refused.
                    var lst = Q("#goods_list").SelectedRows();
                    if (lst.Count == 1)
                    {
                        found = lst[0];
                    }
                    if (lst.Count > 1)
                    {
                        Alert("请不要同时选中多行货品");
                        Q("#edt_barcode").SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);
                        if (stockinoutScanBarcodeVoice && audio != null)
                        {
                            audio.Play("f");
                        }
                        return;
                    }
                }
            }

            //检查选择对应商品
            if (found == null)
            {
                Alert("请选择对应货品");
                serialNumber.SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);//聚焦到当前控件
                return;
            }

            // An invalid quantity stops the scan without a message.
            if (found.Exists("td[field='num'][invalid]"))
            {
                return;
            }

            // The row must already be saved, since the serial detail is keyed by its rec id.
            var rec_id = found.RecId();
            if (rec_id <= 0)
            {
                Alert("货品不存在");
                serialNumber.SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);//聚焦到当前控件
                return;
            }

            //尝试绑定此sn
            try
            {
                // A DbException, such as a rejected serial, is shown and focus returns to the
                // serial box. The quantity is left unchanged.
                insertSnDetail(rec_id, sn);
            }
            catch (DbException e)
            {
                ShowException(e);
                serialNumber.SetState(Htmlayout.ElementState.STATE_FOCUS, 0, true);//聚焦到当前控件
                return;
            }

            //刷新绑定的sn明细
            Q("#stockin_sn_list").DbPageBind("wms.stockin.Base.getSNDetail", rec_id, string.Empty);

            //货品行的数量加一
            var qty = found.Field("num").DecimalValue + 1;
            // Each bound serial adds exactly one unit. num2 is then num / ratio.
            found.Field("num").SetValue(qty.ToGoodsNum(), true);
            found.Field("num2").SetValue((qty / found.Field("unit_ratio").DecimalValue).ToGoodsTrimNum(), true);//计算辅助数量

            if (found.Field("aux_volume") != null)
            {
                // volume = aux_volume × num / ratio, that is aux_volume × num2.
                found.Field("volume").SetValue((found.Field("aux_volume").DecimalValue * qty / found.Field("unit_ratio").DecimalValue).ToAmount(), true);
            }

            // The row is flagged changed, then the shared quantity handler recomputes the amount,
            // weights and purchase sum.
            found.SetAttr("changed", "1", true);//dbPage用来更新的标志
            //计算单品总数量、重量、体积
            OnEditNumChange(found.Field("num"));
            //单品重量计算
            checkSnListWeight(found);
            //强序列号平均重量
            calcStrongSnActualWeight(found, snItem);
            //更新界面的选中的行
            listViewItemSetChecked(found);
        }

        #endregion 扫描录入SN

        /// 导入序列号
        [Htmlayout.Click("[import_code='stockin_sn'] button")]
        protected void OnImportSn(Htmlayout.Element btn)
        {
            //单据保存
            if (!OrderSave(false))
            {
                // The order is saved first so that the import can attach serials to a saved order
                // id.
                return;
            }

            //调用导入信息
            var err = Q("[import_code=stockin_sn]").Import(stockinId);
            // An error dictionary from the import is shown, but the list is still reloaded so it
            // reflects whatever was imported.
            if (err is Dictionary<string, object>)
            {
                ShowException(err);
            }

            // Reloads the rows, clears the cached serial list and recomputes the actual weights.
            LoadStockinOrder(stockinId);
            //清理SN列表，下次重新从服务器获取
            Q("#stockin_sn_list").ListViewClear();
            CalcWeight(null);
            InitActualWeight(stockinId, false);
            refreshStockinDetailActualWeight();
        }

        /// 库存业务订单保存
        /// <param name="bSubmit"> 是否提交 </param>
        /// <param name="bEndDialog"> 是否关闭当前对话框 </param>
        protected bool OrderSave(bool bSubmit, bool bEndDialog = false, bool isCheck = false)
        {
            //采购入库订单
            var orderMap = stockinOrderInfo.Fields(false,
                    "warehouse_id",
                    "contact",
                    "telno",
                    "receive_address",
                    "purchaser_id",
                    "logistics_id",
                    "logistics_no",
                    "flag_id",
                    "remark",
                    "other_fee",
                    "post_fee",
                    "postfee_pay_type");
            // Builds the same header and rows as OrderSave(int) but does not clear stockinId. The
            // first call creates the order through the serial-number path, and later calls update
            // it with the submit and approve flags. After success the list is reloaded from the
            // server.
            orderMap["provider_id"] = providerID;
            //条码载入时录入即检查
            batchCheck();
            //循环处理单据货品部分
            ForEach(e =>
            {
                // The production-date check for order type 10 runs on each live, non-filter row
                // before the rows are collected.
                if (CheckProductionDateOrderTypes.Contains(10))
                {
                    CheckProductionDate(e.Field("spec_no").StringValue, e.Field("production_date").StringValue);
                }
            }, "#goods_list> tr:not([deleted]):not(.lv_filter):not(.header)");

            var lvgoods = Q("#goods_list");
            var goodsMapList = lvgoods.Fields("tr:not([deleted]):not(.header)", "rec_id", "spec_id",
                    "defect",
                    "sn_type",
                    "expect_num",
                    "num",
                    "num2",
                    "base_unit_id",
                    "unit_id",
                    "unit_ratio",
                    "position_id",
                    "batch_id",
                    "production_date",
                    "actual_weight",
                    "validity_days",
                    "validity_type",
                    "expire_date",
                    "remark",
                    "purchase_price",
                    "purchase_amount"
            );
            var deleteGoodsList = new List<int>();

            //被删除的货品处理: 删除货品明细
            ForEach(element =>
            {
                var recId = element.RecId();
                if (recId == 0) return;
                deleteGoodsList.Add(recId);
            }, "#goods_list >tr[deleted]");
            try
            {
                // The id of the first save is kept in stockinId, so later serial actions and
                // submits update that order.
                if (stockinId == 0)
                {
                    //此方法不会产生旧单据的，也就不存在单据已被执行的问题
                    stockinId = (int)DB.Call("wms.stockin.Purchase.quickCreateSN", orderMap, goodsMapList, requestId);
                }
                else
                {
                    // The update identifies the order by stockin_id added to the header.
                    orderMap.Add("stockin_id", stockinId);
                    DB.Call("wms.stockin.Purchase.quickUpdateSN", orderMap, goodsMapList, bSubmit, isCheck, requestId);
                }
                // The token is renewed after success here and in the catch block below after
                // failure, so a retry never reuses it.
                requestId = (string)DB.Call("system.Data.getRequestId");
            }
            catch (DbException e)
            {
                //出错需要重新初始化；解决多个采购入库单同时提交相互影响
                requestId = (string)DB.Call("system.Data.getRequestId");
                ShowException(e);
                return false;
            }

            // Reloading gives the new rows their server rec ids, which serial binding needs.
            LoadStockinOrder(stockinId);
            return true;
        }

        /// 批量生成序列号
        [Htmlayout.Click("#btn_multi_sn")]
        protected void OnClickMultiSn()
        {
            // Creates a batch of generated serial numbers for the checked row and adds that many
            // units to it.
            var whId = Q("#warehouse_list").IntegerValue;
            if (whId <= 0)
            {
                Alert("请选择入库仓库");
                return;
            }

            var selectTr = Q("#goods_list>tr:checked");

            if (selectTr == null)
            {
                Alert("请选择对应货品");
                return;
            }

            // Only goods with strong serial numbers (sn_type 1) can have serials generated.
            if (selectTr.GetData("sn_type", 0) != 1)
            {
                Alert("所选货品没有启用强序列号管理");
                return;
            }

            var qty = Q("#edt_sn_num").IntegerValue;
            // The count must be from 1 to 99. For example, 100 is refused with a hint to adjust
            // it.
            if (qty < 1)
            {
                Alert("生成数量不能小于1");
                return;
            }
            if (qty >= 100)
            {
                Alert("不建议序列号生成数量大于100,请手动修改!");
                return;
            }
            var recId = selectTr.RecId();
            // An unsaved order or row is saved first. The save reloads the list, so the row is
            // found again by its index to read its new rec id.
            if (stockinId <= 0 || recId <= 0)
            {
                if (!OrderSave(false))
                {
                    return;
                }
                //重新查找活动行的recId
                var index = selectTr.Index;
                ForEach(element =>
                {
                    if (element.Index == index)
                    {
                        selectTr = element;
                    }
                }, "#goods_list > tr");
                recId = selectTr.RecId();
            }

            //生成
            var sn_list_ctr = Q("#stockin_sn_list");
            // The server creates qty serials for the detail row, and the result is bound into the
            // serial list.
            sn_list_ctr.DbPageBind("wms.stockin.Base.createSNDetailBatch", recId, qty);//创建随机生成的序列号

            //货品行的数量设置为SN明细行的数量
            var cur_qty = selectTr.Field("num").DecimalValue + qty;
            // Quantity grows by the generated count. For example, 3 + 5 gives 8, and num2 = 8 /
            // ratio.
            selectTr.Field("num").SetValue(cur_qty.ToGoodsNum(), true);
            selectTr.Field("num2").SetValue((cur_qty / selectTr.Field("unit_ratio").DecimalValue).ToGoodsTrimNum(), true);
            if (selectTr.Field("aux_volume") != null)
            {
                selectTr.Field("volume").SetValue((selectTr.Field("aux_volume").DecimalValue * cur_qty / selectTr.Field("unit_ratio").DecimalValue).ToAmount(), true);
            }

            // The row is flagged changed, then the shared quantity handler updates the amount,
            // weights and purchase sum.
            selectTr.SetAttr("changed", "1", true);//dbPage用来更新的标志

            //计算单品总数量、重量、体积
            OnEditNumChange(selectTr.Field("num"));

            //更新界面的选中的行
            selectTr.SetState(Htmlayout.ElementState.STATE_CHECKED, 0, true);
            OnSerialQuery();
            //单品重量计算
            checkSnListWeight(selectTr);
        }

        /// 入库商品录入批次号即检查批次对应的有效日期
        /// 特殊逻辑：
        ///     入库单级别的入库批次都是默认值，
        ///     要在该方法保持，或者都加过滤
        ///         .Field("batch_no").StringValue.Equals(string.Empty)
        public void batchCheck()
        {
            // Rows with a blank batch number get batch_id 0. Every non-blank number, duplicates
            // included, is sent in one call that returns a batch_no and batch_id for each. Each
            // returned id is then written to every row carrying that number. The row selector
            // excludes only headers, so deleted rows are updated too.
            var batchNoList = new List<string>();
            Q("#goods_list").ForEach(e =>
            {
                var goodsBatchNo = e.Field("batch_no").StringValue;
                if (string.IsNullOrWhiteSpace(goodsBatchNo))
                {
                    e.SetData("batch_id", 0, true);//dbpage上传的数据
                    return;
                }
                batchNoList.Add(goodsBatchNo);
            }, "tr:not(.header)");

            // The result is cast to IList and each element is read as a dictionary with batch_no
            // and batch_id.
            IList batchIdDictList = (IList)DB.Call("wms.stockin.Base.batchNoCheckAndCreate", batchNoList);

            foreach (IDictionary<string, object> batchIdDict in batchIdDictList)
            {
                string goodsBatchNo = batchIdDict["batch_no"].ToString();
                int batchId = batchIdDict["batch_id"].ToInteger();

                //通过batch_numb，给所有的该批次号的行赋值batch_id
                Q("#goods_list").ForEach(e =>
                {
                    // Batch numbers are compared exactly, so case and spacing must match.
                    var batchNumb = e.Field("batch_no").StringValue;
                    if (batchNumb.Equals(goodsBatchNo))
                    {
                        e.SetData("batch_id", batchId, true);//dbpage上传的数据
                    }
                }, "tr:not(.header)");
            }
        }

        /// 导入采购订单，预计到货新增商品
        [Htmlayout.Click("[import_code='quick_purchase'] button")]
        private void OnImportGoods(Htmlayout.Element btn)
        {
            //仓库
            var warehouseId = Q("#warehouse_list").Value;
            // A null control value means no warehouse is chosen.
            if (warehouseId == null)
            {
                Alert("请选择入库仓库");
                return;
            }

            // Imports rows for this warehouse and provider. A null result stops the import with no
            // changes.
            var rowSet = Q("[import_code=quick_purchase]").importQuery("wms.stockin.Purchase.importQuickPurchaseGoods", warehouseId, providerID);
            if (rowSet == null)
            {
                return;
            }
            var tempChild = Q("#goods_list_temp >tr");
            //导入供应商
            if (providerID == 0 && rowSet.Count > 0)
            {
                // With no provider chosen, the rowset's current row supplies it, if it names a
                // provider id greater than 0.
                var currentRow = rowSet.CurrentRow;
                if (currentRow["provider_id"].ToInteger() > 0)
                {
                    providerID = currentRow["provider_id"].ToInteger();
                    Q("[qp='provider_id']").SetValue(providerID, true);
                }
            }
            //将导入的货品数据保存到货品列表中

            foreach (var items in rowSet)
            {
                //判断是否已经存在
                var specId = items["spec_id"].ToInteger();
                //以判断<spec_id>属性的方式，返回所有符合条件的tr集合列表
                var tr = A(string.Format("#goods_list > tr:not([deleted])[data-spec_id={0}]", specId));
                Element srcTr = null;
                // Finds a row to merge into. Without same goods allowed, the first live row of the
                // spec is used. Otherwise a row must match defect, position id, batch id and the
                // first ten characters of the expiry; a null imported expiry matches any row that
                // passed the earlier checks.
                if (tr.Count != 0)
                {
                    foreach (var et in tr)
                    {
                        if (!allowSameGoods)
                        {
                            srcTr = et;
                            break;
                        }
                        //data为空时,Value为"False"
                        if (et.Field("defect").BoolValue != items["defect"].ToBool())
                        {
                            continue;
                        }
                        if (et.GetData("position_id", 0) != items["position_id"].ToInteger())
                        {
                            continue;
                        }
                        if (et.GetData("batch_id", 0) != items["batch_id"].ToInteger())
                        {
                            continue;
                        }

                        if (items["expire_date"] == null)
                        {
                            srcTr = et;
                            break;
                        }

                        // Only the date part, the first ten characters, is compared. The imported
                        // value therefore needs at least ten characters.
                        var csxq_centerItem = items["expire_date"].ToString().Substring(0, 10);
                        var csxqElement = et.Field("expire_date").StringValue;
                        var csxq = string.Empty;
                        if (!string.IsNullOrEmpty(csxqElement))
                        {
                            csxq = csxqElement.Substring(0, 10);
                        }

                        if (csxq_centerItem.Equals(csxq))
                        {
                            srcTr = et;
                            break;
                        }
                    }
                }
                //改为找可以替换的行
                if (srcTr != null)
                {
                    // Merging adds the imported quantity and then replaces the price with the
                    // imported one. For example, 5 in the row plus 3 at 2.00 with ratio 1 gives
                    // num 8 and amount 16.00.
                    var qtyEle = srcTr.Field("num");
                    //数量累加
                    var qty = qtyEle.DecimalValue + items["num"].ToDecimal(0);
                    var ratio = srcTr.Field("unit_ratio").DecimalValue;
                    qtyEle.SetValue(qty.ToGoodsNum(), true);
                    srcTr.Field("num2").SetValue((qty / ratio).ToGoodsTrimNum(), true);
                    if (fieldRightPurchasePrice)
                    {
                        var price = items.GetValue("purchase_price", 0.0m).ToDecimal(0);
                        srcTr.Field("purchase_price").SetValue(price.ToAmount(), true);
                        srcTr.Field("unit_price").SetValue((price * ratio).ToAmount(), true);
                        srcTr.Field("purchase_amount").SetValue((price * qty).ToAmount(), true);
                    }
                    else
                    {
                        srcTr.Field("purchase_price").SetValue(null, true).SetAttr("disabled", string.Empty, true);
                        srcTr.Field("unit_price").SetValue(null, true).SetAttr("disabled", string.Empty, true);
                        srcTr.Field("purchase_amount").SetValue(null, true).SetAttr("disabled", string.Empty, true);
                    }
                    SelectTableRow(srcTr);
                    OnRefreshBgColor(srcTr);
                    continue;
                }
                // Rows with no match are appended from the template and bound with the import
                // data.
                var addTr = tempChild.Clone();
                //绑定数据，并返回tr节点对象
                addTr.AppendTo(Q("#goods_list"), true).Bind(items, string.Empty, "wms.stockin.Purchase.getSpecForNewOrderQuickAdapter").Field("num").SetValue(items["num"].ToDecimal(0).ToGoodsNum(), true);
                addTr.Field("num2").SetValue((items["num"].ToDecimal(0) / addTr.Field("unit_ratio").DecimalValue).ToGoodsTrimNum(), true);
                if (fieldRightPurchasePrice)
                {
                    var ratio = addTr.Field("unit_ratio").DecimalValue;
                    var price = items.GetValue("purchase_price", 0.0m).ToDecimal(0);
                    addTr.Field("purchase_price").SetValue(price.ToAmount(), true);
                    addTr.Field("unit_price").SetValue((price * ratio).ToAmount(), true);
                    addTr.Field("purchase_amount").SetValue((price * items["num"].ToDecimal(0)).ToAmount(), true);
                }
                else
                {
                    addTr.Field("purchase_price").SetValue(null, true).SetAttr("disabled", string.Empty, true);
                    addTr.Field("unit_price").SetValue(null, true).SetAttr("disabled", string.Empty, true);
                    addTr.Field("purchase_amount").SetValue(null, true).SetAttr("disabled", string.Empty, true);
                }
                SelectTableRow(addTr);
            }

            // This branch checks the STOCKIN_PRICE right, not the purchase price right. Without
            // it, the cost columns are disabled and the summary price widgets are set to 0.
            if (ModelUtils.HasFieldRight(FIELD_RIGHT.STOCKIN_PRICE, true))
            {
                CalcGoodsTotal();
            }
            else//隐藏价格信息
            {
                this.ForEach(o => o.SetState(Htmlayout.ElementState.STATE_DISABLED, 0, true)
                               , "#goods_list >tr [field=cost_price],#goods_list >tr [field=src_price],#goods_list >tr [field=tax_amount],#goods_list >tr [field=tax_price],#goods_list >tr [field=cost_price2],#goods_list >tr [field=total_cost]");
                this.ForEach(o => o.SetValue(0, true), "widget[field=goods_amount],widget[field=total_price],widget[field=tax_amount]");
            }

            //计算总重量
            ForEach(o =>
                checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            // The weight check runs on every visible live row, and then the purchase sum is
            // recomputed.
            calPurcahseSumPrice();
        }

        #region ResetAll重置各个控件为初始状态

        /// 重置
        [Htmlayout.Click("#btn_reset2")]
        private void Reset2()
        {
            // Clears the rows, fees, totals and serial list but keeps the provider and warehouse.
            // It also zeroes the saved order id and source ids, clears the actual-weight maps and
            // fetches a new request token, so the next save creates a new order.
            Q("#goods_list").ListViewClear();

            //清空所属数据(保留供应商，方便下次单据填写)
            Q("#stockin_order_info").Field("post_fee").SetValue("0.0", true);
            Q("#stockin_order_info").Field("other_fee").SetValue("0.0", true);
            Q("#stockin_order_info").Field("estimated_weight").SetValue(0, true);

            Q("#stockin_order_info").Field("remark").SetValue(string.Empty, true);
            Q("#stockin_order_info").Field("purchase_sum_price").SetValue("0.0", true);

            //序列号
            Q("#stockin_sn_list").ListViewClear();

            Q("#goods_count").SetValue(0, true);
            Q("#goods_aux_count").SetValue(0, true);
            Q("#maxied_msg").SetValue(string.Empty, true);
            //重置最后扫描的货品ID
            lastScanSpecId = -1;
            //已保存的入库单
            stockinId = 0;
            srcOrderType = 0;
            srcOrderId = 0;
            // The actual-weight maps are cleared so no weight from the old order carries into the
            // next one.
            actualWeightMap.Clear();
            actualSNWeightMap.Clear();
            requestId = (string)DB.Call("system.Data.getRequestId");
        }

        /// <summary>
        /// Binds the detail rows of the order in the stockinId field; every call in this class
        /// passes that same field. It then refreshes the weights and, without the price right,
        /// disables the price cells.
        /// </summary>
        protected override void LoadStockinOrder(int id)
        {
            Q("#goods_list").DbBind("wms.stockin.Purchase.getOrderDetailAdapter", stockinId);
            ForEach(o =>
               checkGoodsWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            ForEach(o =>
                refreshActualAvgWeight(o), "#goods_list>tr:not([deleted]):not(.header):not(.lv_filter)");
            if (!fieldRightPurchasePrice)
            {
                Q("#goods_list").A("tr:not(.header)>[field=purchase_price],tr:not(.header)>[field=unit_price],tr:not(.header)>[field=purchase_amount]").ForEach(e =>
                {
                    e.SetAttr("disabled", string.Empty, true);
                });
            }
        }

        /// <summary>
        /// Saving goes through the two OrderSave overloads, so this override only returns 0.
        /// </summary>
        protected override int OrderCreate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, int createMode)
        {
            return 0;
        }

        /// <summary>
        /// This override only returns true; updates go through OrderSave(bool).
        /// </summary>
        protected override bool OrderUpdate(Dictionary<string, object> orderParams, List<Dictionary<string, object>> goodsList, List<int> deleteList, bool bSubmit)
        {
            return true;
        }

        protected override void srcReset()
        {
            srcOrderId = 0;
        }

        protected override void OnChangeWarehouse()
        {
        }

        /// <summary>
        /// Binds one serial to a detail row. A DbException here is caught and shown by
        /// OnScanSerial.
        /// </summary>
        protected override IDictionary<string, object> insertSnDetail(int stockinDetailId, string serialNumber)
        {
            return (IDictionary<string, object>)DB.Call("wms.stockin.Purchase.insertSNDetail", stockinDetailId, serialNumber);
        }

        /// 每次键盘修改数量时的检查（本窗口不做处理）
        protected override void checkStockinNum(Element tr, bool isAlert, bool isUpdate)
        {
        }

        #endregion ResetAll重置各个控件为初始状态

        #region 打印方法

        /// <summary>
        /// 打印参数设置
        /// </summary>
        /// <param name="goodsDetailList"></param>
        /// <param name="numStr"></param>
        /// <param name="type"></param>
        public void OnParentClickPrintTradeAll(Element goodsDetailList, string numStr, string type)
        {
            // Opens the print settings dialog for the label kind, then reads back the type,
            // printer and template it saved in local configuration. For example, kind "tag" with
            // type 2 reads "cfg_goods_barcode_template_2tag". The values are copied into the bar
            // or the tag set. Nothing is printed.
            pars = new CommonPrintSettingParams();
            pars.OrderType = type;
            this.DoModal<CommonPrintSettingTagWindow, CommonPrintSettingParams>(null, pars);
            goodsPrintType = LDB.Cfg.Get("stock_barcode_print_type" + type).ToInteger();
            selectedPrinter = LDB.Cfg.Get("cfg_print_tags_printer" + type, string.Empty);
            selectedPrintTemplate = LDB.Cfg.Get("cfg_goods_barcode_template_" + goodsPrintType + type).ToInteger();
            if ((type).Equals("barcode"))
            {
                barPrintTemplate = selectedPrintTemplate;
                barSelectedPrinter = selectedPrinter;
                barGoodsPrintType = goodsPrintType;
            }
            else if ((type).Equals("tag"))
            {
                tagPrintTemplate = selectedPrintTemplate;
                tagSelectedPrinter = selectedPrinter;
                tagGoodsPrintType = goodsPrintType;
            }
        }

        /// <summary>
        /// 打印表格中的所有
        /// </summary>
        private void PrintTradeAll(Element goodsDetailList, string numStr, string type)
        {
            // pars is recreated before any check, so the later print methods read this kind.
            pars = new CommonPrintSettingParams();
            pars.OrderType = type;

            //验证表格中是否存在打印数据
            if (goodsDetailList.RowCount() < 1)
            {
                Alert("没有需要打印的数据，请添加！");
                return;
            }
            //判断bartender模式和客户端模式
            if (((type).Equals("barcode") && barGoodsPrintType == 1)
                    || (type).Equals("tag") && tagGoodsPrintType == 1)
            {
                // Type 1 for the matching kind prints with client templates; the && tests bind
                // before ||, so each kind checks its own type.
                OnLocalPrint(goodsDetailList, numStr);//使用客户端打印
            }
            else
            {
                OnBarTenderPrint(goodsDetailList, numStr);//使用BarTender打印，如果未安装此软件，则会报出异常
            }
        }

        /// <summary>
        /// BarTender打印
        /// </summary>
        private void OnBarTenderPrint(Element goodsDetailList, string numStr)
        {
            // GetComFormat checks the settings and opens the template. A null result means it has
            // already shown the reason.
            dynamic comFormat = GetComFormat(goodsDetailList);
            if (comFormat == null)
                return;

            // The header row's cell texts become the label field names. PrintRow pairs them with
            // each row's cells by position.
            var thTr = goodsDetailList.Child(0);//表头
            var headerFields = new List<string>();//列字段
            for (int i = 0; i < thTr.ChildrenCount; i++)
            {
                headerFields.Add(thTr.Child(i).Text);//获取当前索引下的值（表头）
            }

            //遍历表格中每一行数据进行操作
            foreach (var tr in goodsDetailList.Rows())
            {
                // Rows with fewer than one copy are skipped. The first failing row stops the rest,
                // and no completion message is shown.
                var printCount = tr.Field(numStr).IntegerValue;
                if (printCount < 1)
                {
                    continue;//数量小于1时，则跳过此次循环
                }

                if (!PrintRow(tr, comFormat, headerFields, numStr))
                    return;
            };
            Alert("打印完成！");
        }

        /// <summary>
        /// 客户端插件打印
        /// </summary>
        /// <param name="goodsDetailList"></param>
        /// <param name="numStr"></param>
        private void OnLocalPrint(Element goodsDetailList, string numStr)
        {
            // Checks the printer and template of the current kind, loads the template once, then
            // prints each row with a copy count of at least 1.
            var isBarcode = (pars.OrderType).Equals("barcode");
            var isTags = (pars.OrderType).Equals("tag");

            if ((isBarcode && barSelectedPrinter == string.Empty)
                || ((isTags && tagSelectedPrinter == string.Empty)))
            {
                ShowErrMsg("请选择打印机！");
                return;
            }
            if ((isBarcode && barPrintTemplate == 0) || (isTags && tagPrintTemplate == 0))
            {
                ShowErrMsg("请选择打印模板！");
                return;
            }

            // Exactly one of the two flags is true when the kind is "barcode" or "tag".
            PrintTemplate printTemplate = null;
            if (isBarcode)
            {
                printTemplate = PrintTemplate.Load(barPrintTemplate, barSelectedPrinter);
            }
            if (isTags)
            {
                printTemplate = PrintTemplate.Load(tagPrintTemplate, tagSelectedPrinter);
            }

            //遍历表格中每一行数据进行操作
            foreach (var tr in goodsDetailList.Rows())
            {
                var printCount = tr.Field(numStr).IntegerValue;
                if (printCount < 1)
                {
                    continue;//数量小于1时，则跳过此次循环
                }
                OnLocalPrintRow(tr, printTemplate, numStr);
            };
            Alert("打印完成！");
        }

        private void ShowErrMsg(string messge)
        {
            Alert(messge);
        }

        /// <summary>
        /// 弹出根客户端的打印模板选择框后的打印操作
        /// </summary>
        private void OnLocalPrintRow(Element tr, PrintTemplate printTemplate, string numStr)
        {
            // Builds the label data for the row and prints each item printCount times. Any kind
            // other than "barcode" takes the tag branch.
            var printCount = tr.Field(numStr).IntegerValue;
            if (pars.OrderType == "barcode")//条码
            {
                List<Dictionary<string, object>> cdataDict = getPrintDataForBarcode(tr);
                var printList = PrintHelper.ListMapToPrintData(cdataDict);
                foreach (var data in printList)
                {
                    PrintTemplate.SimplePrint(printTemplate, "条码", data, printCount);//客户端直接打印
                }
            }
            else//吊牌
            {
                List<Dictionary<string, object>> cdataDict = getPrintDataForTags(tr);
                var printList = PrintHelper.ListMapToPrintData(cdataDict);
                foreach (var data in printList)
                {
                    PrintTemplate.SimplePrint(printTemplate, "吊牌", data, printCount);//客户端直接打印
                }
            }
        }

        /// <summary>
        /// 获取商品条码数据
        /// </summary>
        /// <returns></returns>
        public List<Dictionary<string, object>> getPrintDataForBarcode(Element tempChild)
        {
            // Returns a one-item list with the row's values under the barcode template's key
            // names. Some keys differ from the fields: prop_goods1 to prop_goods6 come from prop1
            // to prop6, prop1 to prop6 come from p1 to p6, and base_unit_id carries the unit name.
            List<Dictionary<string, object>> datas = new List<Dictionary<string, object>>();
            Dictionary<string, object> cdataDict = new Dictionary<string, object>();
            cdataDict.Add("barcode", tempChild.Field("barcode").StringValue);
            cdataDict.Add("spec_no", tempChild.Field("spec_no").StringValue);
            cdataDict.Add("provider_goods_no", tempChild.Field("provider_goods_no").StringValue);

            cdataDict.Add("provider_name", tempChild.Field("provider_name").StringValue);
            cdataDict.Add("address", tempChild.Field("address").StringValue);

            cdataDict.Add("provider_no", tempChild.Field("provider_no").StringValue);

            cdataDict.Add("goods_name", tempChild.Field("goods_name").StringValue);
            cdataDict.Add("short_name", tempChild.Field("short_name").StringValue);
            cdataDict.Add("goods_no", tempChild.Field("goods_no").StringValue);
            cdataDict.Add("spec_name", tempChild.Field("spec_name").StringValue);
            cdataDict.Add("spec_code", tempChild.Field("spec_code").StringValue);
            cdataDict.Add("weight", tempChild.Field("weight").StringValue);
            cdataDict.Add("defect", tempChild.Field("defect").StringValue);

            cdataDict.Add("brand_id", tempChild.Field("brand_id").StringValue);
            cdataDict.Add("class_id", tempChild.Field("class_id").StringValue);
            cdataDict.Add("base_unit_name", tempChild.Field("base_unit_name").StringValue);

            cdataDict.Add("position_no", tempChild.Field("position_no").StringValue);
            cdataDict.Add("remark", tempChild.Field("remark").StringValue);

            cdataDict.Add("num", tempChild.Field("num").StringValue);
            cdataDict.Add("batch_no", tempChild.Field("batch_no").StringValue);
            cdataDict.Add("production_date", tempChild.Field("production_date").StringValue);
            cdataDict.Add("validity_days", tempChild.Field("validity_days").StringValue);
            cdataDict.Add("validity_type", tempChild.Field("validity_type").StringValue);
            cdataDict.Add("expire_date", tempChild.Field("expire_date").StringValue);
            cdataDict.Add("receive_days", tempChild.Field("receive_days").StringValue);
            cdataDict.Add("retail_price", tempChild.Field("retail_price").StringValue);
            cdataDict.Add("market_price", tempChild.Field("market_price").StringValue);
            cdataDict.Add("base_unit_id", tempChild.Field("base_unit_name").StringValue);
            cdataDict.Add("stock_num", tempChild.Field("stock_num").StringValue);

            cdataDict.Add("cat_string", tempChild.Field("cat_string").StringValue);
            cdataDict.Add("washing_label", tempChild.Field("washing_label").StringValue);
            cdataDict.Add("prop_goods1", tempChild.Field("prop1").StringValue);
            cdataDict.Add("prop_goods2", tempChild.Field("prop2").StringValue);
            cdataDict.Add("prop_goods3", tempChild.Field("prop3").StringValue);
            cdataDict.Add("prop_goods4", tempChild.Field("prop4").StringValue);
            cdataDict.Add("prop_goods5", tempChild.Field("prop5").StringValue);
            cdataDict.Add("prop_goods6", tempChild.Field("prop6").StringValue);
            cdataDict.Add("prop1", tempChild.Field("p1").StringValue);
            cdataDict.Add("prop2", tempChild.Field("p2").StringValue);
            cdataDict.Add("prop3", tempChild.Field("p3").StringValue);
            cdataDict.Add("prop4", tempChild.Field("p4").StringValue);
            cdataDict.Add("prop5", tempChild.Field("p5").StringValue);
            cdataDict.Add("prop6", tempChild.Field("p6").StringValue);
            datas.Add(cdataDict);
            return datas;
        }

        /// <summary>
        /// 获取吊牌数据
        /// </summary>
        /// <returns></returns>
        public List<Dictionary<string, object>> getPrintDataForTags(Element tempChild)
        {
            // Returns a one-item list for tag templates. Unlike the barcode data, prop1 to prop6
            // and p1 to p6 keep their field names.
            List<Dictionary<string, object>> datas = new List<Dictionary<string, object>>();
            Dictionary<string, object> cdataDict = new Dictionary<string, object>();

            cdataDict.Add("goods_name", tempChild.Field("goods_name").StringValue);
            cdataDict.Add("short_name", tempChild.Field("short_name").StringValue);
            cdataDict.Add("spec_name", tempChild.Field("spec_name").StringValue);
            cdataDict.Add("goods_no", tempChild.Field("goods_no").StringValue);
            cdataDict.Add("spec_code", tempChild.Field("spec_code").StringValue);
            cdataDict.Add("spec_no", tempChild.Field("spec_no").StringValue);
            cdataDict.Add("num", tempChild.Field("num").StringValue);

            cdataDict.Add("provider_name", tempChild.Field("provider_name").StringValue);//入库详单没有供应商
            cdataDict.Add("address", tempChild.Field("address").StringValue);

            cdataDict.Add("provider_no", tempChild.Field("provider_no").StringValue);

            cdataDict.Add("class_id", tempChild.Field("class_id").StringValue);
            cdataDict.Add("brand_id", tempChild.Field("brand_id").StringValue);
            cdataDict.Add("retail_price", tempChild.Field("retail_price").StringValue);
            cdataDict.Add("market_price", tempChild.Field("market_price").StringValue);
            cdataDict.Add("barcode", tempChild.Field("barcode").StringValue);
            cdataDict.Add("cat_string", tempChild.Field("cat_string").StringValue);
            cdataDict.Add("washing_label", tempChild.Field("washing_label").StringValue);

            cdataDict.Add("prop1", tempChild.Field("prop1").StringValue);
            cdataDict.Add("prop2", tempChild.Field("prop2").StringValue);
            cdataDict.Add("prop3", tempChild.Field("prop3").StringValue);
            cdataDict.Add("prop4", tempChild.Field("prop4").StringValue);
            cdataDict.Add("prop5", tempChild.Field("prop5").StringValue);
            cdataDict.Add("prop6", tempChild.Field("prop6").StringValue);

            cdataDict.Add("p1", tempChild.Field("p1").StringValue);
            cdataDict.Add("p2", tempChild.Field("p2").StringValue);
            cdataDict.Add("p3", tempChild.Field("p3").StringValue);
            cdataDict.Add("p4", tempChild.Field("p4").StringValue);
            cdataDict.Add("p5", tempChild.Field("p5").StringValue);
            cdataDict.Add("p6", tempChild.Field("p6").StringValue);

            cdataDict.Add("position_no", tempChild.Field("position_no").StringValue);
            datas.Add(cdataDict);
            return datas;
        }

        /// <summary>
        /// 实例化 BarTender 对象
        /// </summary>
        private dynamic GetComFormat(Element goodsList)
        {
            // Checks the printer, the template and that the list has rows beyond the header. It
            // then opens the running BarTender application, loads the template for the kind and
            // sets its printer. It returns null after showing a message on any failure.
            var isBarcode = (pars.OrderType).Equals("barcode");
            var isTags = (pars.OrderType).Equals("tag");

            if ((isBarcode && barSelectedPrinter == string.Empty)
                || ((isTags && tagSelectedPrinter == string.Empty)))
            {
                ShowErrMsg("请选择打印机");
                return null;
            }
            if ((isBarcode && barPrintTemplate == 0) || (isTags && tagPrintTemplate == 0))
            {
                ShowErrMsg("请选择打印模板！");
                return null;
            }
            //判断表格中是否存在打印数据
            if (goodsList.ChildrenCount == 1)
            {
                ShowErrMsg("没有需要打印的数据，请添加！");
                return null;
            }

            //通过工厂方法，获取Bartender的实例
            dynamic comApplication = null;
            // An exception here is reported, and the null check below then stops the print.
            try
            {
                comApplication = DynamicScriptObject.GetObject("BarTender.Application");
            }
            catch
            {
                ShowErrMsg("bartender软件异常，请重新启动或检查");
            }

            if (comApplication == null)
            {
                ShowErrMsg("请打开BarTender条码打印软件！");
                return null;
            }

            // Any COM failure while opening the template or setting the printer is shown as one
            // message and returns null.
            dynamic comFormat, comPrintSetup;
            try
            {
                comFormat = comApplication.Formats;
                if (isBarcode)
                {
                    comFormat = comFormat.GetFormat(barPrintTemplate);  //打开条码模板
                }
                else
                {
                    comFormat = comFormat.GetFormat(tagPrintTemplate);  //打开吊牌模板
                }
                comPrintSetup = comFormat.PrintSetup;
                if (isBarcode)
                {
                    comPrintSetup.Printer = barSelectedPrinter;//选择打印机
                }
                else
                {
                    comPrintSetup.Printer = tagSelectedPrinter;//选择打印机
                }

                // UseDatabase is turned off so the label takes its data from the values PrintRow
                // passes for each row.
                comFormat.UseDatabase = false;
            }
            catch (Exception)
            {
                ShowErrMsg("BarTender调用失败！");
                return null;
            }
            return comFormat;
        }

        private bool PrintRow(Element tr, dynamic comFormat, List<string> headerFields, string numStr)
        {
            // Passes every cell of the row to the template under its header text, then prints as
            // many copies as the row's num. It returns false after showing any print failure.
            for (int i = 0; i < tr.ChildrenCount; i++)
            {
                var td = tr.Child(i).Text;
                var headerText = headerFields[i];
                switch (headerText)
                {
                    // For these two headers the cell text loses its last three characters. For
                    // example, "ABC123" becomes "ABC".
                    case "推荐货位": case "批次":
                        td = td.Substring(0, td.Length - 3);
                        break;
                }
                // The date headers use the field values instead of the displayed cell text.
                if (headerText != null && headerText.Equals("有效期"))
                {
                    td = tr.Q("[field='expire_date']").StringValue;
                }

                if (headerText != null && headerText.Equals("生产日期"))
                {
                    td = tr.Q("[field='production_date']").StringValue;
                }
                //将表头列名和数据传递给打印机
                ControlUtils.AddPrintInfo(comFormat, headerText, td);
            }
            try
            {
                // The copy count is the row's num as an integer. For example, 2.5 units would be
                // read from the field's integer value.
                comFormat.IdenticalCopiesOfLabel = tr.Field(numStr).IntegerValue;//打印份数

                comFormat.PrintOut(0, 0);
            }
            catch (Exception)
            {
                ShowErrMsg("BarTender调用失败！");
                return false;
            }
            return true;
        }

        #endregion 打印方法
    }
}
