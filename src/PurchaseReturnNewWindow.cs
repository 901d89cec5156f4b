/*
 * Drives the purchase-return entry form. OnLoad reads settings and opens the form in one of three
 * ways: blank, as an existing return (editable when its status is 20, read-only otherwise), or
 * prefilled from a warehouse, a provider and a spec-to-quantity map. Rows enter the detail table
 * through AddSpec, fed by the goods, suite, distribution, purchase-order and import pickers, or
 * one at a time by barcode. Cell edits flow through CalcRowTotal, which derives a row's prices and
 * amounts, and CalcGoodsTotal, which sums the rows into the header fees. ReturnSave sends the
 * changed rows, the deleted ids and the referenced purchase orders to the server, and the save,
 * submit and reserve handlers all run through it. Fields such as lastChangeUid,
 * usePurchaseOrderIds and delReturnId carry state from one handler to the next.
 */
using System;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using System.Collections.Generic;

namespace LorreZo.Control
{
    /// <summary>
    /// 采购退货开单
    /// </summary>
    [Window(View = "purchase/purchase_return/purchase_return_new.html", Title = "采购退货开单", Style = Style.WS_OVERLAPPED, Width = 900, Height = 600)]
    public class PurchaseReturnNewWindow : BaseWindow<PurchaseOrderReturnParam>
    {
        /// <summary>
        /// Set by the value-change, lost-focus and batch-select handlers. OnApply looks the element
        /// up again by this UID and copies its value to other rows, so the last cell touched
        /// decides what Apply copies.
        /// </summary>
        private uint lastChangeUid;  //最后一次值改变的td控件的UID

        /// <summary>
        /// Zero means the return has not been saved yet. ReturnSave creates a return while this is
        /// zero and updates otherwise, and it stores the id of a created return here.
        /// </summary>
        private int returnId = 0;  //采购退货单ID

        /// <summary>
        /// Sent with every save as last_load_purchase_id.
        /// </summary>
        private int lastLoadPurchaseId = 0;  //上次引用的采购单ID

        private bool isProviderGoods = false;  //检查供应商商品是否可以退货

        /// <summary>
        /// Decides which price cells LoadPriceConfig locks and which unit price ReturnSave refuses
        /// to leave at zero. It also changes how a tax-rate edit propagates in CalcRowTotal.
        /// </summary>
        private int calculatePrice = 1;  //价格关系,1:税前<->税后,2:税前<->折后
        /// <summary>
        /// Read by disPriceChange when a discounted price is entered: 1 recomputes the discount
        /// from it, and any other value recomputes the list price.
        /// </summary>
        private int lockType = 1;        //锁定类型,1:折扣优先,2:总价优先

        /// <summary>
        /// Allows more than one row per spec. Row copy requires it, and together with
        /// purchaseOrderStrongControll it widens AddSpec's row matching to batch and expire date.
        /// </summary>
        protected bool allowSameGoods = false;  //相同商品允许多行
        /// <summary>
        /// When this is set and same-goods rows are not allowed, a referenced purchase order that
        /// repeats a spec is rejected as a whole.
        /// </summary>
        private bool purchaseOrderStrongControll = false; //平台对接强管控

        //不提示错误
        private int specId = 0;
        /// <summary>
        /// specId and defect are written by OnClickBarcode just before it calls CheckStockoutNum,
        /// which reads them to look up and record suppressed warnings.
        /// </summary>
        private int defect = 0;
        /// <summary>
        /// Spec/defect pairs for which the user chose to continue past the over-quantity warning.
        /// CheckStockoutNum returns early for these pairs, and OnReset clears the list.
        /// </summary>
        private List<Dictionary<string, Object>> noShowList = new List<Dictionary<string, object>>();

        /// <summary>
        /// Passed to the server on save. It is replaced with an empty list after a successful save,
        /// a cover, a reference removal or a reset.
        /// </summary>
        private List<int> usePurchaseOrderIds = new List<int>();  //引用的采购单ID集合

        /// <summary>
        /// Id of the saved return whose purchase-order references are to be dropped. It is set by
        /// coverOldDetails and OnClickDelMap, sent by updateOrder, and zeroed after a successful
        /// save.
        /// </summary>
        private int delReturnId;

        /// <summary>
        /// Memo for the tax-amount recalculation. It holds the non-positive quantity that last
        /// raised the alert, so the next recalculation with that same quantity skips once; -1 means
        /// no memo.
        /// </summary>
        private decimal lastTaxAmount = -1;

        /// <summary>
        /// Only switches the confirm text in OnClickDel while OnClickDelMap runs.
        /// </summary>
        private bool isDelMap = false;

        /// <summary>
        /// Keeps the non-modal window that lists the rows rejected by goods import.
        /// </summary>
        private ErrorListWindow errorWin;

        private bool notAllowZero = false;  //采购单价不允许为0
        /// <summary>
        /// Turns on the success and failure sounds while scanning barcodes.
        /// </summary>
        protected bool purchaseScanBarcodeVoice;

        /// <summary>
        /// Loaded in OnLoad. The barcode handler checks it for null before playing a sound.
        /// </summary>
        protected WaveOut audio;

        public PurchaseReturnNewWindow() { }

        /// <summary>
        /// Runs once when the window opens. Settings are read first because the branches below call
        /// LoadPriceConfig, which depends on calculatePrice. No args gives a blank new return, args
        /// with a returnId open an existing return, and any other args prefill a new return from
        /// args.specInfo. Afterwards, price cells are locked if the user lacks the purchase-price
        /// right, and the picture toggle is restored from its saved state.
        /// </summary>
        protected override void OnLoad()
        {
            // Custom property captions are loaded for the header and for the row property columns
            // before any data is bound.
            ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_RETURN_PROP, "", "#prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_RETURN_GOODS_PROP, "prop", ".purchaseReturnProp");
            usePurchaseOrderIds = new List<int>();
            // All settings come from one batch call. Each GetValue below supplies its own default
            // when a key is absent.
            IDictionary<string, object> cfgs = DB.Cfg.GetBatch("purchase_return_order_check_provider", "purchase_order_price_calculate_type", "purchase_order_price_lock_type", "purchase_price_not_allow_zero", "stockout_same_goods", "purchase_scan_barcode_voice", "purchase_order_new_strong_controll", "purchase_order_new_execute_price_opt");
            isProviderGoods = cfgs.GetValue("purchase_return_order_check_provider", false).ToBool();

            calculatePrice = cfgs.GetValue("purchase_order_price_calculate_type", 1).ToInteger();
            lockType = cfgs.GetValue("purchase_order_price_lock_type", 1).ToInteger();

            // The setting is a comma list, and notAllowZero is set only when one entry equals "2".
            // For example, "1,2" sets it and "1" does not.
            string[] priceNotAllowZero = cfgs.GetValue("purchase_price_not_allow_zero", "").ToString().Split(',');
            foreach (string item in priceNotAllowZero)
            {
                if (item.Equals("2"))
                {
                    notAllowZero = true;
                }
            }
            allowSameGoods = cfgs.GetValue("stockout_same_goods", false).ToBool();
            purchaseOrderStrongControll = cfgs.GetValue("purchase_order_new_strong_controll", false).ToBool();
            purchaseScanBarcodeVoice = cfgs.GetValue("purchase_scan_barcode_voice", false).ToBool();
            audio = ControlUtils.LoadStdWave(this, "sfn");

            string executePriceOpt = cfgs.GetValue("purchase_order_new_execute_price_opt", "").ToString();

            // Each comma-separated entry must parse as an int, because int.Parse throws on
            // anything else. An empty setting leaves the list empty, so every option without the
            // provider class is hidden.
            List<int> executePrice;
            if (executePriceOpt != string.Empty)
            {
                executePrice = new List<int>(Array.ConvertAll(executePriceOpt.Split(','), int.Parse));
            }
            else
            {
                executePrice = new List<int>();
            }
            // Hides each price-execution option whose value attribute is not in the configured
            // list. Options with the provider class are excluded by the selector and stay visible.
            this.ForEach(delegate(Element e)
            {
                if (!executePrice.Contains(e.AttrInt("value", 0)))
                {
                    e.SetStyleAttr("display", "none");
                }

            }, "#price_execute > option:not(.provider)");

            if (args == null)  //没有传参数
            {
                // Blank form: status 20 marks the return as editable for the delete handler, and
                // the last used warehouse is restored from local settings.
                this.Q("#purchase_return").SetAttr("data-status", 20);
                this.Q("#sel_ware").SetValue(LDB.Cfg.Get("purchase_return_warehouse_id", 0));


                // Attaches the detail table to the detail query without loading any return.
                this.Q("#purchase_return_detail").Xcall("attach", "purchase.PurchaseReturn.getDetail");
            }
            else if (args.returnId != 0)  //更新
            {
                // Editing an existing return: the header is bound from the server, and the
                // provider box and the total are set from it. Referencing another purchase order
                // is disabled in this mode.
                returnId = args.returnId;
                Element master = this.Q("#purchase_return");
                master.DbBind("purchase.PurchaseReturn.queryOne", returnId);
                this.Q("[qp=provider_id]").SetValue(master.GetData("provider_id", 0));
                // The grand total is the tax-inclusive goods fee plus the other and postage fees.
                // For example, 50.85 + 5 + 10 = 65.85, the same sum CalcGoodsTotal writes.
                this.Q("#edt_total").SetValue(ModelUtils.ToAmount(master.Field("tax_fee").DecimalValue + master.Field("other_fee").DecimalValue + master.Field("post_fee").DecimalValue));
                this.Q("#btn_add_purchase").SetState(ElementState.STATE_DISABLED, 0);

                int status = this.Q("#purchase_return").Attr("data-status").ToInteger();
                // Status 20 is the only status treated as editable. Any other status opens the
                // read-only detail view.
                if (status == 20)
                {
                    List<int> specIds = new List<int>();

                    int providerId = this.Q("[qp=provider_id]").IntegerValue;
                    int warehouseId = this.Q("#sel_ware").IntegerValue;
                    Element newDetail = this.Q("#purchase_return_detail");
                    newDetail.DbBind("purchase.PurchaseReturn.getDetail", returnId);
                    // Non-deleted rows get the edit attribute that the edit handlers' selectors
                    // require, and their widgets are enabled.
                    newDetail.ForEach(delegate(Element e)
                    {
                        e.SetAttr("edit", string.Empty);
                    }, ":root > tr:not(.header):not([deleted]) ");
                    newDetail.ForEach(delegate(Element e)
                    {
                        e.SetState(0, STATE_DISABLED);
                    }, ":root > tr > td > widget");
                    // Collects spec ids for the return-amount query and prepares each row. A base
                    // unit named "无" locks the unit selector at ratio 1.00, and price cells are
                    // locked according to calculatePrice.
                    foreach (Element tr in newDetail.Rows())
                    {
                        specIds.Add(tr.GetData("spec_id", 0).ToInteger());
                        string baseUnit = tr.Field("base_unit_name").StringValue;
                        if (baseUnit == "无")
                        {
                            tr.Field("unit_id").SetState(STATE_DISABLED, 0);
                            tr.Field("unit_ratio").SetValue("1.00");
                        }
                        LoadPriceConfig(tr);

                        //load pitcure
                        ImageService.SetElement(tr.Q("picture"), tr.GetData("img_url", string.Empty));
                    }
                    // One server call returns a map keyed by spec id as a string. Rows missing
                    // from the map show 0.
                    IDictionary<string, object> resultMap = calculateReturnAmount(warehouseId, providerId, specIds);
                    foreach (Element tr in newDetail.Rows())
                    {
                        tr.Field("purchase_return_num").SetValue(ModelUtils.ToAmount(resultMap.GetValue(tr.GetData("spec_id", 0).ToString(), new decimal(0))));
                    }
                    this.Q("#btn_reset").SetStyleAttr("display", "none");
                }
                else
                {
                    // Read-only view: header widgets are disabled, and the lines are shown in a
                    // separate view table with its own property captions.
                    SetTitle("采购退货单详情");
                    Element View = this.Q("#purchase_return_detail_view");
                    ControlUtils.LoadCustomPropName(View, CustomAttrType.PURCHASE_RETURN_GOODS_PROP, "prop", ".purchaseReturnProp");

                    this.Q("body").SetAttr("show_mode", "checked");
                    this.ForEach(delegate(Element e)
                    {
                        e.SetState(STATE_DISABLED, 0);
                    }, "#purchase_return > div");

                    View.DbBind("purchase.PurchaseReturn.getDetailByReturnID", returnId);
                    
                    //load pitcure
                    foreach (Element tr in this.Q("#purchase_return_detail_view").Rows())
                    {
                        ImageService.SetElement(tr.Q("picture"), tr.GetData("img_url", string.Empty));
                    }
                }
                // goods_count is taken from the bound header data, not summed from the rows.
                this.Q("#goods_count").SetValue(this.Q("#purchase_return").Attr("data-goods_count"));
            }
            else
            {
                //新建
                int warehouseID = args.warehouseID;
                // Prefilled new return: args.specInfo maps spec id to requested quantity, and its
                // keys drive the spec query for the given warehouse and provider.
                int providerID = args.providerID;
                List<int> specIdsAdapter = new List<int>(args.specInfo.Keys);
                Element detailTable = Q("#purchase_return_detail");
                detailTable.DbBind("purchase.PurchaseOrder.querySpecInfoListAdapter", warehouseID, providerID, specIdsAdapter);
                detailTable.ForEach(delegate(Element e)
                {
                    e.SetAttr("edit", string.Empty);
                }, ":root > tr:not([deleted]):not(.header)");
                detailTable.ForEach(delegate(Element e)
                {
                    e.SetState(0, STATE_DISABLED);
                }, ":root > tr > td > widget");
                foreach (Element tr in detailTable.Rows())
                {
                    // Every bound row's spec id must be a key of args.specInfo, because the
                    // indexer below throws otherwise.
                    int specId = tr.GetData("spec_id", 0);
                    decimal returnNum = args.specInfo[specId];
                    // Quantity rule: a negative request becomes 0, and then any non-negative
                    // available quantity replaces the request. For example, a request of 8 with 5
                    // available gives 5, while a request of 8 with -2 available keeps 8.
                    if (returnNum < 0)
                    {
                        returnNum = 0;
                    }
                    if (tr.Field("avaliable_num").DecimalValue >= 0)
                    {
                        returnNum = tr.Field("avaliable_num").DecimalValue;
                    }

                    tr.Field("num").SetValue(ModelUtils.ToGoodsNum(returnNum));
                    // rec_id 0 marks the row as unsaved, and changed makes ReturnSave send it.
                    tr.SetAttr("rec_id", 0).SetAttr("changed", string.Empty);
                    // num2 is the quantity in the selected unit, num divided by unit_ratio; for
                    // example, 24 / 12 = 2.
                    tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(tr.Field("num").DecimalValue / tr.Field("unit_ratio").DecimalValue));
                    string baseUnit = tr.Field("base_unit_name").StringValue;
                    if (baseUnit == "无")
                    {
                        tr.Field("unit_id").SetState(STATE_DISABLED, 0);
                        tr.Field("unit_ratio").SetValue(ModelUtils.ToGoodsNum(1));
                    }

                    LoadPriceConfig(tr);
                }
                IDictionary<string, object> result = calculateReturnAmount(warehouseID, providerID, specIdsAdapter);

                foreach (Element tr in detailTable.Rows())
                {
                    tr.Field("purchase_return_num").SetValue(ModelUtils.ToAmount(result.GetValue(tr.GetData("spec_id", 0).ToString(), new decimal(0))));
                }
                
                // Type 1 recomputes every row's prices and amounts from price and discount before
                // totalling.
                CalcGoodsTotal(1);
                Q("[qp=provider_id]").SetValue(providerID);
                Q("#sel_ware").SetValue(warehouseID);
            }

            // Runs after every branch so that price cells are locked when the user lacks the
            // purchase-price right.
            PurchasePriceRight();

            //弹出后最大化
            if (args != null)
            {
                this.Maximize();
            }

            // Passing null tells OnClickTarget to read the saved picture setting instead of a
            // click state.
            OnClickTarget(null);
        }

        /// <summary>
        /// Warns when a barcode scan would push a spec past what may be shipped. tr is null for a
        /// new row, and then any available quantity under 1 warns. Otherwise the total of rows with
        /// the same spec and defect, plus the scanned 1, must not exceed avaliableNum; rows
        /// totalling 3 with 3 available warn because 4 &gt; 3. Returns false only when the user
        /// picks the return button. Choosing continue records the pair so later scans skip the
        /// warning.
        /// </summary>
        private bool CheckStockoutNum(Element tr, string goodsName, decimal avaliableNum)
        {
            List<Row> errorList = new List<Row>();

            Row error = new Row(new string[] { "goods_name", "error" }, new object[] { goodsName, "出库量大于可出库量" });

            //错误提示
            for (int i = 0; i < noShowList.Count; i++)
            {
                Dictionary<string, Object> noShow = noShowList[i];
                // The specId and defect fields identify the warning, not the row, so the caller
                // must set them first. Equals compares boxed ints here.
                if (noShow["spec_id"].Equals(specId) && noShow["defect"].Equals(defect))
                {
                    return true;
                }
            }

            if (tr == null)
            {
                if (avaliableNum < 1)
                {
                    errorList.Add(error);
                }
            }
            else
            {
                decimal sumNum = getSumNum(tr.GetData("spec_id", 0), tr.GetData("defect", 0));
                decimal numAfterAdd = sumNum.ToDecimal() + 1;
                if (avaliableNum < numAfterAdd)
                {
                    errorList.Add(error);
                }
            }

            if (errorList.Count > 0)
            {
                ErrorListParams param = new ErrorListParams();
                param.Title = "列表";
                param.Buttons = new TupleList { { "btn_break", "返回" }, { "purchase_return_new_btn_continue", "继续" } };
                param.Click = delegate(Window self, string btn)
                {
                    unblockErrorHandle(self, btn);
                };
                param.Head = new TupleList { { "goods_name", "货品名称" }, { "error", "错误原因" } };
                param.Rows = errorList;
                // unblockErrorHandle maps the continue button to IDOK and every other button to
                // IDCANCEL.
                int result = DoModal<ErrorListWindow, ErrorListParams>(null, param);

                if (result == IDCANCEL)
                {
                    return false;
                }

                noShowList.Add(new Dictionary<string, Object>() { { "spec_id", specId }, { "defect", defect } });
            }

            // Refreshes the row's red or white background; the result is not used here.
            CheckStockAvalable(tr);

            return true;
        }

        /// <summary>
        /// Shared by both error dialogs. Only the continue button id yields IDOK.
        /// </summary>
        private void unblockErrorHandle(Window self, string btnId)
        {
            if (btnId.Equals("purchase_return_new_btn_continue"))
            {
                self.EndDialog(IDOK);
                return;
            }
            self.EndDialog(IDCANCEL);
            return;
        }

        //检查可用库存
        private bool CheckStockAvalable(Element tr)
        {
            // Paints a row red when the total quantity of non-deleted rows with the same spec and
            // defect exceeds this row's available quantity, and white otherwise. A null row counts
            // as fine. For example, two rows of one spec holding 2 and 3 against 4 available give
            // 5 > 4, so the row turns red.
            if (tr == null)
            {
                return true;
            }

            decimal sumNum = getSumNum(tr.GetData("spec_id", 0), tr.GetData("defect", 0));
            decimal availableNum = tr.Field("avaliable_num").DecimalValue;

            if (sumNum > availableNum)
            {
                tr.SetStyleAttr("background", "red");
                return false;
            }
            tr.SetStyleAttr("background", "white");
            return true;

        }

        /// <summary>
        /// Sums num over every non-deleted detail row with this spec id whose defect data equals
        /// the given value. Copies of one spec are therefore counted together.
        /// </summary>
        private decimal getSumNum(int specId, int defect)
        {
            decimal sumNum = new decimal(0);
            this.ForEach(delegate(Element element)
            {
                if (element.GetData("defect", 0) == defect)
                {
                    sumNum += element.Field("num").DecimalValue;
                }
            }, "#purchase_return_detail > tr:not([deleted])[data-spec_id=" + specId + "]");
            return sumNum;
        }


        [GotFocus("#purchase_return_detail [field='unit_id']")]
        [UpdatePopupUI("#purchase_return_detail [field='unit_id']")]
        private void OnLoadAuxUnit(Element e)
        {
            // Fills the unit selector lazily when it gets focus or its popup opens, using the
            // row's base unit id.
            int is_pack = e.SelectParent("tr", 0).GetData("base_unit_id", 0);
            e.FillDelay(is_pack);
        }


        [GotFocus("#purchase_return_detail .purchase_return_goods_prop")]
        private void OnLoadPurchaseGoodsProp(Element e)
        {
            // Property choice lists are filled on focus from the cell's src attribute.
            e.FillDelay(CustomAttrType.PURCHASE_RETURN_GOODS_PROP, e.AttrInt("src", 0));
        }


        [Click("#btn_flag")]
        void OnClickFlag()
        {
            // After the flag editor closes, the flag dropdown is queried again so new flags
            // appear.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.PURCHASE_RETURN);
            this.Q("#return_flag").DbRefresh();
        }

        [GotFocus("#sel_prop1,#sel_prop2")]
        private void OnLoadGoodsProp(Element e)
        {
            e.FillDelay(CustomAttrType.PURCHASE_RETURN_PROP, e.AttrInt("src", 0));
        }

        /// <summary>
        /// Adding a suite needs a warehouse and a provider first, because the spec queries in
        /// AddSpec use both. The single picker adds one set of the chosen suite.
        /// </summary>
        [Click("#btn_add_suite")]
        [MouseClick("#btn_add_suite_single")]
        private void OnClickAddSuite()
        {
            //需要判断是否选择了出库仓库
            int warehouseId = Q("#sel_ware").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            //供应商有没有选择
            int providerID = this.Q("[qp=provider_id]").IntegerValue;
            if (providerID == 0)
            {
                Alert("请选择供应商");
                return;
            }

            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams();

            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK)
            {
                List<GoodsSuiteBriefInfo> suiteInfoList = new List<GoodsSuiteBriefInfo>();
                List<decimal> numberList = new List<decimal>();

                suiteInfoList.Add(param.SuiteInfo);
                numberList.Add(1);
                // A count of 1 means each component's quantity is taken once from the suite.
                AddSuite(suiteInfoList, numberList, warehouseId, providerID);
            }
        }

        /// <summary>
        /// The multiple picker returns parallel lists of suites and set counts.
        /// </summary>
        [MouseClick("#btn_add_suite_multiple")]
        private void OnClickAddSuiteMult()
        {
            //需要判断是否选择了出库仓库
            int warehouseId = Q("#sel_ware").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            //供应商有没有选择
            int providerID = this.Q("[qp=provider_id]").IntegerValue;
            if (providerID == 0)
            {
                Alert("请选择供应商");
                return;
            }

            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams();

            param.Multiple = true;
            param.ShowSelectedSuite = true;
            param.WithNumber = true;
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) != IDOK)
            {
                return;
            }

            List<GoodsSuiteBriefInfo> suiteInfoList = param.SuiteInfoList;
            List<decimal> numberList = param.Numbers;
            AddSuite(suiteInfoList, numberList, warehouseId, providerID);
        }

        /// <summary>
        /// Expands each suite into its component specs, each with its component count times the
        /// number of sets; a suite holding 2 of a spec, added 3 times, gives 6. Components are
        /// always added as non-defective. A suite id of 0 is skipped, with an alert only when it is
        /// the only selection.
        /// </summary>
        private void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList, List<decimal> numberList, int warehouseId, int providerID)
        {
            int count = suiteInfoList.Count;
            for (int i = 0; i < count; i++)
            {
                int suiteId = suiteInfoList[i].SuiteId;
                if (suiteId > 0)
                {
                    List<Dictionary<string, Object>> argList = new List<Dictionary<string, Object>>();
                    List<int> specIdList = new List<int>();
                    RowSet goods = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);
                    foreach (Row good in goods)
                    {
                        specIdList.Add(good["spec_id"].ToInteger());
                        // numberList must be at least as long as suiteInfoList, because the two
                        // are indexed in step.
                        argList.Add(new Dictionary<string, Object>() { { "spec_id", (int)good["spec_id"] }, { "num", good["num"].ToDecimal(new decimal(0)) * numberList[i] }, { "defect", false } });
                    }

                    // Return amounts are queried per suite and attached to each component entry
                    // before AddSpec runs.
                    IDictionary<string, object> specInfo = calculateReturnAmount(warehouseId, providerID, specIdList);
                    for (int j = 0; j < argList.Count; j++)
                    {
                        argList[j].Add("purchase_return_num", specInfo.GetValue(argList[j].GetValue("spec_id", 0).ToString(), new decimal(0)));
                    }

                    AddSpec(argList, warehouseId, providerID);
                }
                else
                {
                    if (count == 1)
                    {
                        Alert("请选择组合装");
                        return;
                    }
                }
            }
        }

        [Click("#btn_add_goods")]
        private void OnClickAddSpec()
        {
            int warehouseId = Q("#sel_ware").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            int providerID = this.Q("[qp=provider_id]").IntegerValue;
            if (providerID == 0)
            {
                Alert("请选择供应商");
                return;
            }

            // The picker is scoped to the provider and warehouse, and it also returns a defective
            // flag for each spec.
            ProviderSpecSelectParams param = new ProviderSpecSelectParams();
            param.Multiple = true;
            param.getDefect = true;
            param.ProviderId = providerID;
            param.WarehouseId = warehouseId;
            if (this.DoModal<ProviderSpecSelectWindow, ProviderSpecSelectParams>(null, param) == IDOK)
            {
                List<Dictionary<string, Object>> argList = new List<Dictionary<string, Object>>();
                List<int> commonSpecs = param.SpecIds;
                List<decimal> commonSpecsNum = param.Numbers;
                List<bool> commonSpecsDefect = param.defectList;

                IDictionary<string, object> resultMap = calculateReturnAmount(warehouseId, providerID, commonSpecs);

                // SpecIds, Numbers and defectList are parallel lists read by the same index.
                for (int i = 0; i < commonSpecs.Count; i++)
                {
                    argList.Add(new Dictionary<string, Object>() { { "spec_id", commonSpecs[i] }, { "num", commonSpecsNum[i] }, { "defect", commonSpecsDefect[i] }, { "purchase_return_num", resultMap.GetValue(commonSpecs[i].ToString(), new decimal(0)) } });
                }
                AddSpec(argList, warehouseId, providerID);
            }
        }

        [MouseClick("#btn_add_drp")]
        private void OnClickAddDrp()
        {
            int warehouseId = Q("#sel_ware").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            int providerID = this.Q("[qp=provider_id]").IntegerValue;
            if (providerID == 0)
            {
                Alert("请选择供应商");
                return;
            }

            // Distribution picker: the server expands the chosen ids and counts into parallel
            // lists of spec ids and quantities. The spec ids are converted to ints, and both lists
            // are read by one index.
            ProviderDrpSelectParams param = new ProviderDrpSelectParams();
            param.Multiple = true;
            param.ProviderId = providerID;
            param.WarehouseId = warehouseId;
            if (this.DoModal<ProviderDrpSelectWindow, ProviderDrpSelectParams>(null, param) == IDOK)
            {
                List<Dictionary<string, Object>> argList = new List<Dictionary<string, Object>>();
                List<int> drpIds = param.DrpIds;
                List<decimal> drpNums = param.Numbers;
                List<Object> specIdList = (List<Object>)DB.Call("goods.GoodsDrp.getSpecIdsInfoAdapter", drpIds, drpNums);
                List<int> specIdLists = specIdToInt(specIdList);

                List<Object> numList = (List<Object>)DB.Call("goods.GoodsDrp.getSpecNumsInfoAdapter", drpIds, drpNums);

                IDictionary<string, object> resultMap = calculateReturnAmount(warehouseId, providerID, specIdLists);
                for (int i = 0; i < specIdLists.Count; i++)
                {
                    // (decimal)numList[i] is an unboxing cast, so each quantity must come back as
                    // a decimal.
                    argList.Add(new Dictionary<string, Object>() { { "spec_id", specIdLists[i] }, { "num", (decimal)numList[i] }, { "defect", false }, { "purchase_return_num", resultMap.GetValue(specIdLists[i].ToString(), new decimal(0)) } });
                }
                AddSpec(argList, warehouseId, providerID);
            }
        }

        /// <summary>
        /// Replaces the current lines before a purchase order is referenced. Saved rows are marked
        /// deleted and unchecked so ReturnSave sends their ids for deletion, and unsaved rows are
        /// removed from the table. The provider and warehouse switch to the order's, and previously
        /// referenced orders are forgotten.
        /// </summary>
        private void coverOldDetails(int returnId, int providerID, int selectedWarehouseId)
        {
            Q("[qp=provider_id]").SetValue(providerID);
            Q("#sel_ware").SetValue(selectedWarehouseId);
            this.ForEach(delegate(Element element)
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, STATE_CHECKED);
                }
                else
                {

                    element.SetAttr("bDeleted", 1);
                }
            }, "#purchase_return_detail > tr:not(.header)");
            this.Q("#purchase_return_detail").A(":root > tr[bDeleted]").ForEach(delegate(Element e)
            {
                e.Destroy();
            });
            usePurchaseOrderIds = new List<int>();

            //删除旧单的引用关系
            if (returnId != 0)
            {
                // For a saved return, the id is kept so the next update also drops its old
                // purchase-order references.
                delReturnId = returnId;
            }
        }

        [Click("#btn_add_purchase")]
        void OnClickBtnAddPurchase()
        {
            // When the setting to restock into the original purchase order is on, the picker is
            // also limited to warehouse type 1, and existing lines are always replaced.
            bool coverOld = DB.Cfg.Get("purchase_return_stockin_to_old_purchase", false);
            PurchaseOrderSelectParams param = coverOld ?
                new PurchaseOrderSelectParams()
                {
                    Multiple = false,
                    WarehouseType = 1,
                    Status = new int[] { 40, 90 },
                    StockinStatus = new int[] { 1, 2, 3, 4, 5 },
                } :
                new PurchaseOrderSelectParams()
                {
                    Multiple = false,
                    Status = new int[] { 40, 90 },
                    StockinStatus = new int[] { 1, 2, 3, 4, 5 },
                };

            if (this.DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, param) != IDOK)
            {
                return;
            }



            int providerId = param.SinglePurchaseOrder.ProviderId;
            int warehouseId = param.SinglePurchaseOrder.WarehouseId;

            bool opFlag = false;
            // ChildrenCount minus one leaves out the header row.
            int detailRowCount = this.Q("#purchase_return_detail").ChildrenCount - 1;
            if (coverOld)
            {
                // In this mode covering is forced, with an alert. The manual goods, suite and
                // import entry points are disabled, so lines come only from the order.
                if (detailRowCount > 0)
                {
                    Alert("因开启了【采购退货后二次入库可直接入到原采购单中】，引用采购单后会覆盖当前添加的货品");
                    opFlag = true;
                    coverOldDetails(returnId, providerId, warehouseId);
                    detailRowCount = 0;
                }
                Q("#btn_add_goods_div").SetState(ElementState.STATE_DISABLED, 0);
                Q("#btn_add_suite_div").SetState(ElementState.STATE_DISABLED, 0);
                Q("#import_purchase_return_goods").SetState(ElementState.STATE_DISABLED, 0);
                Q("#import_purchase_return_drp_goods").SetState(ElementState.STATE_DISABLED, 0);
            }

            // Without that setting the user chooses. If the user declines, existing rows stay and
            // the order's lines merge into them through AddSpec.
            if (detailRowCount > 0 && Confirm("是否覆盖当前添加的货品?"))
            {
                opFlag = true;
                coverOldDetails(returnId, providerId, warehouseId);
                detailRowCount = 0;
            }

            // The order's header supplies the return header, with its receive address mapped to
            // address and the flag cleared. It is bound only when the table is empty, so a merge
            // keeps the current header.
            Row master = DB.Row("purchase.PurchaseOrder.queryOneOrderInfo", param.SinglePurchaseOrder.PurchaseId);
            master["address"] = master["receive_address"];
            master["flag_id"] = 0;
            if (detailRowCount == 0)
            {
                this.Q("#purchase_return").Bind(master);
            }
            List<int> specIds = new List<int>();

            RowSet rows = DB.Rows("purchase.PurchaseOrder.queryOrderDetail", param.SinglePurchaseOrder.PurchaseId);
            List<Dictionary<string, Object>> purchaseReturnArgs = new List<Dictionary<string, Object>>();
            HashSet<int> tempHashSet = new HashSet<int>();
            foreach (Row row in rows)
            {
                int specId = row["spec_id"].ToInteger();
                // Under strong control without same-goods rows, a spec repeated in the order
                // aborts the whole reference; HashSet.Add returns false on the repeat.
                if (purchaseOrderStrongControll && !allowSameGoods && !tempHashSet.Add(specId))
                {
                    throw new AlertException("同一商品不允许多行");
                }
                specIds.Add(row["spec_id"].ToInteger());
                purchaseReturnArgs.Add(new Dictionary<string, Object> { { "spec_id", row["spec_id"].ToInteger() },
                    { "num", row["num"].ToDecimal(new decimal(0)) },
                    { "actual_stockin_num", row["actual_stockin_num"].ToDecimal(new decimal(0)) },
                    { "stockin_num", row["stockin_num"].ToDecimal(new decimal(0)) },
                    { "price", row["price"].ToDecimal(new decimal(0)) },
                    { "discount", row["discount"].ToDecimal(new decimal(0)) },
                    { "amount", row["amount"].ToDecimal(new decimal(0)) },
                    { "dis_price", row["dis_price"].ToDecimal(new decimal(0)) },
                    { "tax_rate", row["tax_rate"].ToDecimal(new decimal(0)) },
                    { "tax_price", row["tax_price"].ToDecimal(new decimal(0)) },
                    { "tax_amount", row["tax_amount"].ToDecimal(new decimal(0)) },
                    { "defect", false },
                    { "batch_id", row["batch_id"].ToInteger() },
                    { "batch_no", row["batch_no"].ToString() },
                    { "expire_date", row["expire_date"].ToString() }
                });
            }
            tempHashSet.Clear();
            tempHashSet = null;

            // A single entry with spec id 0 and quantity 0 is the server's sign that the order
            // holds items the user has no purchase rights for, so nothing is added.
            if (purchaseReturnArgs.Count == 1 &&
                ((int)(purchaseReturnArgs[0]["spec_id"]) == 0) &&
                (((decimal)(purchaseReturnArgs[0]["num"])) == 0))
            {
                Alert("该采购单包含无采购权限的单品，不可引用");
                return;
            }
            Q("[qp=provider_id]").SetValue(providerId);
            Q("#sel_ware").SetValue(warehouseId);

            // Both branches add the order's lines in the same way. The first one also re-checks
            // the warehouse and provider, which were just set from the order.
            if (isProviderGoods && !opFlag)
            {
                int stockWid = this.Q("#sel_ware").IntegerValue;
                if (stockWid == 0)
                {
                    Alert("请选择出库仓库");
                    return;
                }

                //供应商有没有选择
                int sellerId = providerId;
                if (sellerId == 0)
                {
                    Alert("请选择供应商");
                    return;
                }

                IDictionary<string, object> resultMap = calculateReturnAmount(stockWid, sellerId, specIds);

                for (int i = 0; i < purchaseReturnArgs.Count; i++)
                {
                    purchaseReturnArgs[i].Add("purchase_return_num", resultMap.GetValue(purchaseReturnArgs[i].GetValue("spec_id", 0).ToString(), new decimal(0)));
                }


                AddSpec(purchaseReturnArgs, stockWid, sellerId, param.SinglePurchaseOrder.PurchaseId);
            }
            else
            {
                IDictionary<string, object> resultMap = calculateReturnAmount(warehouseId, providerId, specIds);

                for (int i = 0; i < purchaseReturnArgs.Count; i++)
                {
                    purchaseReturnArgs[i].Add("purchase_return_num", resultMap.GetValue(purchaseReturnArgs[i].GetValue("spec_id", 0).ToString(), new decimal(0)));
                }

                AddSpec(purchaseReturnArgs, param.SinglePurchaseOrder.WarehouseId, param.SinglePurchaseOrder.ProviderId, param.SinglePurchaseOrder.PurchaseId);
            }
            // Recorded after adding, so that the next save carries the reference.
            lastLoadPurchaseId = param.SinglePurchaseOrder.PurchaseId;
            usePurchaseOrderIds.Add(lastLoadPurchaseId);
        }

        /// <summary>
        /// Merges entries into the detail table. Each entry holds spec_id, num, defect and
        /// purchase_return_num, plus optional price fields, batch, expire date and remark. A row
        /// matches when it is not deleted, has the spec id and has the same defect flag; under
        /// strong control with same goods allowed, batch and expire date must match too. A matched
        /// row gets the added quantity, otherwise a template row is cloned and filled. With a
        /// purchaseId, the quantity comes from the order's stock-in figures instead of num.
        /// </summary>
        private void AddSpec(List<Dictionary<string, Object>> arg, int warehouseId, int providerID, int purchaseId = 0)
        {
            bool allProviderGoods = true;

            bool isFlag = (purchaseId == 0) ? false : true;
            // 开启二次入库反填到原采购单
            bool over = DB.Cfg.Get("purchase_return_stockin_to_old_purchase", false);
            foreach (Dictionary<string, Object> a in arg)
            {
                int specId = a["spec_id"].ToInteger();
                bool isDefect = a["defect"].ToBool();
                int batchId = a.GetValue("batch_id", 0).ToInteger();
                string batchNo = a.GetValue("batch_no", string.Empty).ToString();
                string expireDate = a.GetValue("expire_date", string.Empty).ToString();
                string remark = a.GetValue("remark", string.Empty).ToString();

                decimal currNum = 0;
                if (isFlag)
                {
                    // When an order is referenced, actual_stockin_num is used if restocking into
                    // the original order is on, and stockin_num otherwise.
                    currNum = a["actual_stockin_num"].ToDecimal(0);
                    if (!over)
                    {
                        currNum = a["stockin_num"].ToDecimal(0);
                    }
                }

                List<Element> checkList;
                if (purchaseOrderStrongControll && allowSameGoods)
                {
                    checkList = this.A(string.Format("#purchase_return_detail > tr:not([deleted])[data-spec_id={0}][data-batch_id={1}][data-expire_date='{2}']", specId, batchId, expireDate));
                }
                else
                {
                    checkList = this.A(string.Format("#purchase_return_detail > tr:not([deleted])[data-spec_id={0}]", specId));
                }

                Element trTrue = null;
                // Only the first row with the same defect flag is used.
                foreach (Element e in checkList)
                {
                    bool currentIsDefect = e.Field("defect").BoolValue;
                    if (isDefect != currentIsDefect)
                    {
                        continue;
                    }
                    trTrue = e;
                    break;
                }


                if (trTrue == null)
                {
                    Element newSpec = this.Q("#purchase_return_detail_new > tr").Clone();
                    //查询货品数据
                    Row specRow = DB.Row("purchase.PurchaseOrder.querySpecInfoAdapter", warehouseId, providerID, specId, isDefect);
                    // With provider checking on, specs the provider does not supply are skipped.
                    // allProviderGoods records the skip for one alert after the loop.
                    if (isProviderGoods)
                    {
                        if (specRow == null || specRow["rec_id"] == null)
                        {
                            allProviderGoods = false;
                            continue;
                        }
                    }

                    // The clone is appended, bound to the queried spec info, and given rec_id 0 so
                    // it is saved as a new line. Spec, defect, batch and expire date go into data
                    // attributes that selectors and saving read.
                    newSpec.AppendTo(Q("#purchase_return_detail"), true).Bind(specRow, string.Empty, "purchase.PurchaseOrder.querySpecInfoAdapter")
                        .SetData("spec_id", specId)
                        .SetData("is_suite", 0)
                        .SetAttr("rec_id", 0)
                        .SetData("status", 0)
                        .SetData("defect", isDefect.ToInteger())
                        .SetData("batch_id", batchId)
                        .SetData("expire_date", expireDate)
                        .Field("expire_date")
                        .SetValue(expireDate);
                    newSpec.Field("batch_no").SetValue(batchNo);
                    newSpec.Field("remark").SetValue(remark);

                    // A referenced order sets num to the stock-in figure; every other source uses
                    // the entry's num.
                    if (isFlag)
                    {
                        newSpec.Field("num").SetValue(currNum.ToDecimal(0));
                    }
                    else
                    {
                        newSpec.Field("num").SetValue(a["num"].ToDecimal(new decimal(0)));
                    }
                    newSpec.Field("defect").SetValue(isDefect);
                    newSpec.Field("purchase_return_num").SetValue(ModelUtils.ToAmount(a["purchase_return_num"].ToDecimal(new decimal(0))));

                    //load 图片
                    ImageService.SetElement(newSpec.Q("picture"), newSpec.GetData("img_url", string.Empty));

                    string baseUnit = newSpec.Field("base_unit_name").StringValue;
                    if (baseUnit == "无")
                    {
                        newSpec.Field("unit_id").SetState(STATE_DISABLED, 0);
                        newSpec.Field("unit_ratio").SetValue("1.00");
                    }
                    newSpec.Field("num2").SetValue(ModelUtils.ToGoodsNum(newSpec.Field("num").DecimalValue / newSpec.Field("unit_ratio").DecimalValue));
                    // Price fields are copied only when non-zero, so a zero from the source keeps
                    // the value bound from the spec query. A discount of 1 is skipped as well.
                    if (a.ContainsKey("price") && a["price"].ToDecimal(new decimal(0)) != new decimal(0))
                    {
                        newSpec.Field("price").SetValue(ModelUtils.ToAmount(a["price"].ToDecimal(new decimal(0))));
                    }

                    if (a.ContainsKey("discount") && a["discount"].ToDecimal(new decimal(0)) != new decimal(0) && a["discount"].ToDecimal(new decimal(0)) != new decimal(1))
                    {
                        newSpec.Field("discount").SetValue(ModelUtils.ToAmount(a["discount"].ToDecimal(new decimal(0))));
                    }

                    if (a.ContainsKey("amount") && a["amount"].ToDecimal(new decimal(0)) != new decimal(0))
                    {
                        newSpec.Field("amount").SetValue(ModelUtils.ToAmount(a["amount"].ToDecimal(new decimal(0))));
                    }

                    if (a.ContainsKey("dis_price") && a["dis_price"].ToDecimal(new decimal(0)) != new decimal(0))
                    {
                        newSpec.Field("dis_price").SetValue(ModelUtils.ToAmount(a["dis_price"].ToDecimal(new decimal(0))));
                    }

                    if (a.ContainsKey("tax_rate") && a["tax_rate"].ToDecimal(new decimal(0)) != new decimal(0))
                    {
                        newSpec.Field("tax_rate").SetValue(ModelUtils.ToAmount(a["tax_rate"].ToDecimal(new decimal(0))));
                    }

                    if (a.ContainsKey("tax_price") && a["tax_price"].ToDecimal(new decimal(0)) != new decimal(0))
                    {
                        newSpec.Field("tax_price").SetValue(ModelUtils.ToAmount(a["tax_price"].ToDecimal(new decimal(0))));
                    }

                    if (a.ContainsKey("tax_amount") && a["tax_amount"].ToDecimal(new decimal(0)) != new decimal(0))
                    {
                        newSpec.Field("tax_amount").SetValue(ModelUtils.ToAmount(a["tax_amount"].ToDecimal(new decimal(0))));
                    }

                    // Type 1 derives the discounted and tax prices and the amounts from price and
                    // discount. The row is then selected, checked against stock, and price-locked.
                    CalcRowTotal(newSpec, 1);
                    listViewItemSetChecked(newSpec);
                    CheckStockAvalable(newSpec);
                    LoadPriceConfig(newSpec);
                    continue;
                }

                // For an existing row, the row is marked changed and the incoming quantity is
                // added; 4 present plus 3 gives 7.
                trTrue.SelectParent("tr", 0).SetAttr("changed", string.Empty);
                Element numField = trTrue.Field("num");

                if (isFlag)
                {
                    numField.SetValue(ModelUtils.ToGoodsNum(numField.Value.ToDecimal(0) + currNum));
                }
                else
                {
                    numField.SetValue(ModelUtils.ToGoodsNum(numField.Value.ToDecimal(0) + a["num"].ToDecimal(new decimal(0))));
                }
                trTrue.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(trTrue.Field("num").DecimalValue / trTrue.Field("unit_ratio").DecimalValue));
                string baseUnit2 = trTrue.Field("base_unit_name").StringValue;
                if (baseUnit2 == "无")
                {
                    trTrue.Field("unit_id").SetState(STATE_DISABLED, 0);
                    trTrue.Field("unit_ratio").SetValue("1.00");
                }
                if (a.ContainsKey("price") && a["price"].ToDecimal(new decimal(0)) != new decimal(0))
                {
                    trTrue.Field("price").SetValue(ModelUtils.ToAmount(a["price"].ToDecimal(new decimal(0))));
                }
                if (a.ContainsKey("discount") && a["discount"].ToDecimal(new decimal(0)) != new decimal(0) && a["discount"].ToDecimal(new decimal(0)) != new decimal(1))
                {
                    trTrue.Field("discount").SetValue(ModelUtils.ToAmount(a["discount"].ToDecimal(new decimal(0))));
                }
                if (a.ContainsKey("amount") && a["amount"].ToDecimal(new decimal(0)) != new decimal(0))
                {
                    trTrue.Field("amount").SetValue(ModelUtils.ToAmount(a["amount"].ToDecimal(new decimal(0))));
                }
                if (a.ContainsKey("dis_price") && a["dis_price"].ToDecimal(new decimal(0)) != new decimal(0))
                {
                    trTrue.Field("dis_price").SetValue(ModelUtils.ToAmount(a["dis_price"].ToDecimal(new decimal(0))));
                }
                if (a.ContainsKey("tax_rate") && a["tax_rate"].ToDecimal(new decimal(0)) != new decimal(0))
                {
                    trTrue.Field("tax_rate").SetValue(ModelUtils.ToAmount(a["tax_rate"].ToDecimal(new decimal(0))));
                }
                if (a.ContainsKey("tax_price") && a["tax_price"].ToDecimal(new decimal(0)) != new decimal(0))
                {
                    trTrue.Field("tax_price").SetValue(ModelUtils.ToAmount(a["tax_price"].ToDecimal(new decimal(0))));
                }
                if (a.ContainsKey("tax_amount") && a["tax_amount"].ToDecimal(new decimal(0)) != new decimal(0))
                {
                    trTrue.Field("tax_amount").SetValue(ModelUtils.ToAmount(a["tax_amount"].ToDecimal(new decimal(0))));
                }

                // The remark is overwritten only when the entry carries one.
                if (a.ContainsKey("remark"))
                {
                    trTrue.Field("remark").SetValue(a["remark"]);
                }

                CalcRowTotal(trTrue, 1);
                listViewItemSetChecked(trTrue);
            }

            if (!allProviderGoods)
            {
                Alert("跳过了不是该供应商提供的货品");
            }
            // -1 totals without recomputing rows, because every touched row has already run
            // CalcRowTotal.
            CalcGoodsTotal(-1);
            PurchasePriceRight();
        }

        /// <summary>
        /// Disables every .price element when the user lacks the purchase-price right. It is rerun
        /// after rows are added, because fresh rows arrive enabled.
        /// </summary>
        private void PurchasePriceRight()
        {
            if (!ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE))
            {
                this.ForEach(delegate(Element element)
                {
                    element.SetState(ElementState.STATE_DISABLED, 0);
                }, ".price");
            }
        }


        /// <summary>
        /// Removes the checked rows; it is reached by button, menu or double-click. Statuses above
        /// 20 are not editable, so nothing happens for them.
        /// </summary>
        [Click("#btn_del")]
        [MouseClick("#btn_del_goods")]
        [DblClickTR("#purchase_return_detail")]
        private void OnClickDel()
        {
            //已撤销,已取消
            int status = this.Q("#purchase_return").Attr("data-status").ToInteger();
            if (status > 20)
            {
                return;
            }

            Element listView = this.Q("#purchase_return_detail");
            if (listView.NoneSelectedRow())
            {
                Alert("请选择单品");
                return;
            }

            if (!Confirm(isDelMap ? "确定要删除所选单品，以及采购单的引用关系吗?" : "确定要删除所选单品吗?"))
            {
                return;
            }

            // Saved rows are only flagged deleted and unchecked, so that ReturnSave can send their
            // rec ids. Unsaved rows are flagged here and destroyed below.
            listView.ForEach(delegate(Element element)
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty, false).SetState(0, STATE_CHECKED);
                }
                else
                {
                    element.SetAttr("bDeleted", 1, false);
                }
            }, "tr:not(.header):checked");

            listView.A(":root>tr[bDeleted]").ForEach(delegate(Element e)
            {
                e.Destroy(false, false);
            });

            // The table is updated once, then the script function fix_seq is called, and totals
            // are summed without recomputing rows.
            listView.Update().Xcall("fix_seq");
            CalcGoodsTotal(-1);


        }

        /// <summary>
        /// Deletes the selected rows using the reference-removal wording. It then sets delReturnId
        /// to the current return id and forgets the referenced orders, so the next save asks the
        /// server to drop those references.
        /// </summary>
        [MouseClick("#btn_del_goods_map")]
        private void OnClickDelMap()
        {
            isDelMap = true;
            OnClickDel();
            isDelMap = false;
            delReturnId = returnId;
            usePurchaseOrderIds = new List<int>();
        }


        /// <summary>
        /// Saves the return, reloads it, then opens the reserve window for it. The checks before
        /// saving mirror OnClickSave.
        /// </summary>
        [Click("#virtual_ware_release_strategy")]
        private void OnClickVirtualWareStrategy()
        {
            bool hasRight = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE);
            //检查异常数据
            if (this.Exists("[invalid]") && hasRight)
            {
                throw new AlertException("数据不合法，请检查！");
            }
            if (!this.Validate(null, true))
            {
                return;
            }

            if (!OnCheckDecimal(true))
            {
                Alert("输入无效数据");
                return;
            }

            if (!this.Exists("#purchase_return_detail > tr:not(.header):not([deleted])"))
            {
                Alert("请添加采购退货明细");
                return;
            }

            if (ReturnSave(false))
            {
                Alert("保存成功!");
            }
            else
            {
                Alert("保存失败");
                return;
            }

            LoadPurchaseReturnOrder(returnId);
            AvailableNumExtractReserveParams param = new AvailableNumExtractReserveParams()
            {
                orderId = returnId,
                orderType = 14   //采退虚拟仓库单
            };
            DoModal<AvailableNumExtractReserveWindow, AvailableNumExtractReserveParams>(null, param);
        }


        /// <summary>
        /// Discount is checked when the cell loses focus rather than on each edit, since
        /// OnValueChanged returns early for it. Zero is refused and reset to 1, and the row is then
        /// recomputed from price and discount.
        /// </summary>
        [LostFocus("#purchase_return_detail > tr[edit] > td[field='discount']")]
        private void onLostDiscountFocus(Element e)
        {
            lastChangeUid = e.UID;
            Element tr = e.SelectParent("tr", 0);
            string key = "discount";
            if (tr.Exists("td[field=" + key + "][invalid]"))
            {
                e.SetState(STATE_FOCUS, 0);
                return;
            }
            decimal discount = e.DecimalValue;
            if (discount == 0)
            {
                Alert("折扣列需要>0");
                e.Value = ModelUtils.ToAmount(1);
            }
            CalcRowTotal(tr, 1);
            CalcGoodsTotal(-1);
        }


        /// <summary>
        /// Recomputes after a numeric cell in an editable row changes. A value that now parses
        /// loses its invalid mark, while a value still invalid keeps focus and stops the handler.
        /// The type passed to CalcRowTotal names the edited field: 2 dis_price, 3 tax_rate, 4
        /// tax_price, 6 tax_amount, and 1 for price or quantity.
        /// </summary>
        [EditValueChanged("#purchase_return_detail > tr[edit] > td:not(.readonly)")]
        private void OnValueChanged(Element e)
        {
            lastChangeUid = e.UID;
            Element tr = e.SelectParent("tr", 0);
            string key = e.Attr("field");
            try
            {
                // Only a parse failure is swallowed, and the invalid mark then stays.
                e.GetValue().ToDecimal();
                e.RemoveAttr("invalid");
            }
            catch (Exception)
            {

            }

            if (tr.Exists("td[field=" + key + "][invalid]"))
            {
                e.SetState(STATE_FOCUS, 0);
                return;
            }

            if ("discount".Equals(key))
            {
                return;
            }

            switch (key)
            {
                case "num":

                    // A quantity edit re-derives the other unit quantity and fully recomputes this
                    // row. Every row's amounts are then recomputed with type 5, and the stock
                    // colour is refreshed.
                    tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(tr.Field("num").DecimalValue / tr.Field("unit_ratio").DecimalValue));
                    CalcRowTotal(tr, 1);
                    CalcGoodsTotal(5);
                    CheckStockAvalable(tr);
                    break;
                case "num2":
                    // num = num2 × unit_ratio; for example, 2 × 12 = 24.
                    tr.Field("num").SetValue(ModelUtils.ToGoodsNum(tr.Field("num2").DecimalValue * tr.Field("unit_ratio").DecimalValue));
                    CalcRowTotal(tr, 1);
                    CalcGoodsTotal(5);
                    CheckStockAvalable(tr);
                    break;
                case "price":
                    CalcRowTotal(tr, 1);
                    CalcGoodsTotal(-1);
                    break;
                case "dis_price":
                    CalcRowTotal(tr, 2);
                    CalcGoodsTotal(-1);
                    break;
                case "tax_rate":
                    CalcRowTotal(tr, 3);
                    CalcGoodsTotal(-1);
                    break;
                case "tax_price":
                    CalcRowTotal(tr, 4);
                    CalcGoodsTotal(-1);
                    break;
                case "tax_amount":
                    CalcRowTotal(tr, 6);
                    CalcGoodsTotal(-1);
                    break;
                default:
                    return;
            }

        }


        [LostFocus("#purchase_return_detail > tr [field]")]
        protected void OnLostFocus(Element el)
        {
            // Leaving any detail cell makes it the source for Apply.
            lastChangeUid = el.UID;
        }


        /// <summary>
        /// Editing the other or postage fee refreshes totals. If either fee is invalid, focus stays
        /// on the field instead.
        /// </summary>
        [EditValueChanged("#purchase_return > div > widget[field=other_fee],[field=post_fee]")]
        private void OnLostFocusTotalChange(Element e)
        {
            Element master = this.Q("#purchase_return");
            if (master.Exists("div>widget[field=other_fee][invalid],div>widget[field=post_fee][invalid]"))
            {
                e.SetState(STATE_FOCUS, 0);
                return;
            }

            CalcGoodsTotal(1);
        }


        /// <summary>
        /// Changing the unit sets unit_ratio from the unit's base_ratio, or 1 when none is found.
        /// num2 is then re-derived from the unchanged num; num 24 with ratio 6 gives 4.
        /// </summary>
        [SelectChanged("[field=unit_id]")]
        private void OnUnitSelectChanged(Element e)
        {

            Element tr = e.SelectParent("tr", 0);
            object unit_id = e.Value;
            // e.Parent.Parent is the row, and the ratio cell is found through it.
            Element unit_ratio = e.Parent.Parent.Field("unit_ratio");
            Row res = DB.Row("setting.MeasureUnit.getAux", unit_id);
            if (res == null || res["base_ratio"] == null)
            {
                unit_ratio.SetValue(1);
            }
            else
            {
                unit_ratio.SetValue(res["base_ratio"]);
            }

            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(tr.Field("num").DecimalValue / unit_ratio.Value.ToDecimal(new decimal(0))));
            CalcGoodsTotal(1);
        }


        /// <summary>
        /// Stores the warehouse locally for the next blank form and for batch selection, then
        /// reloads the stock columns for all rows. Data-defect is synced from the checkbox first,
        /// because the selector below matches rows by it. Every row is zeroed before results are
        /// written, so a spec with no stock row shows 0.
        /// </summary>
        [SelectChanged("#sel_ware")]
        private void OnSelectWarehouseChange(Element e)
        {
            LDB.Cfg["purchase_return_warehouse_id"] = e.Value;
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            this.ForEach(delegate(Element element)
            {
                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("spec_id", element.GetData("spec_id", 0));
                dict.Add("defect", element.Field("defect").BoolValue);
                element.SetData("defect", element.Field("defect").BoolValue.ToInteger());
                rows.Add(dict);
            }, "#purchase_return_detail > tr:not([deleted]):not(.header)");
            if (rows.Count == 0)
            {
                return;
            }

            int warehouseID = e.IntegerValue;
            RowSet rs = DB.Rows("wms.StockSpec.purchaseGetNumAdapter", rows, warehouseID);
            this.ForEach(delegate(Element element)
            {
                element.Field("stock_num").SetValue(0);
                element.Field("purchase_arrive_num").SetValue(0);
                element.Field("avaliable_send_num").SetValue(0);
                element.Field("avaliable_num").SetValue(0);

                CheckStockAvalable(element);
                // Returning false lets ForEach go on to the next row.
                return false;
            }, "#purchase_return_detail > tr:not([deleted]):not(.header)");
            if (rs.Count <= 0)
            {
                return;
            }

            foreach (Row row in rs)
            {
                int specId = row["spec_id"].ToInteger();
                int defect = row["defect"].ToInteger();
                // Each result is written to every row with that spec and defect.
                this.ForEach(delegate(Element element)
                {
                    element.Field("stock_num").SetValue(ModelUtils.ToGoodsNum(row["stock_num"]));
                    element.Field("purchase_arrive_num").SetValue(ModelUtils.ToGoodsNum(row["purchase_arrive_num"]));
                    element.Field("avaliable_send_num").SetValue(ModelUtils.ToGoodsNum(row["avaliable_send_num"]));
                    element.Field("avaliable_num").SetValue(ModelUtils.ToGoodsNum(row["avaliable_num"]));

                    CheckStockAvalable(element);
                    return false;
                }, "#purchase_return_detail > tr[data-spec_id=" + specId + "][data-defect=" + defect + "]:not([deleted]):not(.header)");
            }
        }
        
        /// <summary>
        /// Toggling defective switches the row to the other stock pool. Data-defect is updated and
        /// the four stock columns are reloaded, or zeroed when nothing comes back. Nothing happens
        /// without a warehouse or a spec.
        /// </summary>
        [Htmlayout.ButtonStateChanged("[field='defect']")]
        protected void ChangeAvaliableNum(Element e)
        {
            Element tr = e.SelectParent("tr", 0);
            bool isCheck = e.BoolValue;
            tr.SetData("defect", isCheck.ToInteger());
            int specId = tr.GetData("spec_id", 0);
            int warehouseID = this.Q("#sel_ware").IntegerValue;
            if (warehouseID <= 0 || specId <= 0)
            {
                return;
            }
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("spec_id", tr.GetData("spec_id", 0));
            dict.Add("defect", tr.Field("defect").BoolValue);
            rows.Add(dict);
            RowSet rs = DB.Rows("wms.StockSpec.purchaseGetNumAdapter", rows, warehouseID);
            if (rs.Count <= 0)
            {
                tr.Field("stock_num").SetValue(ModelUtils.ToGoodsNum(0));
                tr.Field("purchase_arrive_num").SetValue(ModelUtils.ToGoodsNum(0));
                tr.Field("avaliable_send_num").SetValue(ModelUtils.ToGoodsNum(0));
                tr.Field("avaliable_num").SetValue(ModelUtils.ToGoodsNum(0));
                CheckStockAvalable(tr);
                return;
            }
            // Only the current row of the result is used, since one spec was asked for.
            Row row = rs.CurrentRow;

            tr.Field("stock_num").SetValue(ModelUtils.ToGoodsNum(row["stock_num"]));
            tr.Field("purchase_arrive_num").SetValue(ModelUtils.ToGoodsNum(row["purchase_arrive_num"]));
            tr.Field("avaliable_send_num").SetValue(ModelUtils.ToGoodsNum(row["avaliable_send_num"]));
            tr.Field("avaliable_num").SetValue(ModelUtils.ToGoodsNum(row["avaliable_num"]));
            CheckStockAvalable(tr);
        }

        /// <summary>
        /// A new provider fills contact and address from the provider record, then refreshes prices
        /// for the existing rows with price option 1.
        /// </summary>
        [SelectChanged("[qp=provider_id]")]
        private void OnSelectProviderChange(Element e)
        {
            int providerId = e.IntegerValue;
            if (providerId == 0)
            {
                return;
            }

            IDictionary<string, object> provider = (IDictionary<string, object>)DB.Call("setting.PurchaseProvider.get", providerId);
            this.Q("#purchase_return").Bind(provider, "contact", "address", "province", "city", "district");

            object telno = provider["mobile"];
            // Mobile is preferred. A null or empty mobile falls back to telno.
            if (telno == null || provider["mobile"].Equals(""))
            {
                telno = provider["telno"];
            }
            this.Q("#purchase_return").Field("telno").SetValue(telno);

            //update price
            List<int> specIds = new List<int>();
            this.ForEach(delegate(Element element)
            {
                specIds.Add(element.GetData("spec_id", 0));
            }, "#purchase_return_detail > tr:not([deleted]):not(.header)");
            if (specIds.Count == 0)
            {
                return;
            }
            RowSet priceSet = DB.Rows("purchase.PurchaseOrder.getPriceBySpec", specIds, 1, providerId);
            if (priceSet.Count <= 0)
            {
                Alert("刷新价格失败!");
                return;
            }

            bool hasRight = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE);
            // Price rows are consumed in order, one per detail row, so each row takes the result
            // at its position. When the results run out the delegate returns true, which ends the
            // walk as in OnCheckDecimal. Without the price right, prices are left as they are.
            this.ForEach(delegate(Element element)
            {
                if (!priceSet.Next())
                {
                    return true;
                }
 
                Row priceRow = priceSet.CurrentRow;
                if (hasRight)
                {
                    if (element.Field("price").DecimalValue != priceRow["price"].ToDecimal(new decimal(0)))
                    {
                        element.SetAttr("changed", false);
                    }

                    element.Field("price").SetValue(priceRow["price"], false);
                }
                else
                {
                    element.SetAttr("changed", false);
                }

                // With provider checking on, a price row without rec_id marks the row red and adds
                // a tooltip; otherwise the mark is cleared.
                if (isProviderGoods)
                {
                    if (priceRow == null || priceRow["rec_id"] == null)
                    {
                        element.SetStyleAttr("background", "red", false);
                        element.SetAttr("title", "该商品不是供应商提供的商品", false);
                    }
                    else
                    {
                        element.SetStyleAttr("background", "white", false);
                        element.RemoveAttr("title", false);
                    }
                }
                return false;
            }, "#purchase_return_detail > tr:not([deleted]):not(.header)");
            // The table is updated once after the row loop, before totals are refreshed.
            this.Q("#purchase_return_detail").Update();
            CalcGoodsTotal(1);
        }

        // isSubmit =false 保存参数 =true 递交参数
        private bool ReturnSave(bool isSubmit)
        {
            // Validates the return and sends it; isSubmit is passed through to the server. Returns
            // false on a missing provider or warehouse, a declined over-quantity warning, or a
            // database error, while a broken row rule throws AlertException instead. Only rows
            // marked changed are sent, together with deleted rows' rec ids and the referenced
            // orders. Updates also send the version id and delReturnId.
            bool hasRights = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE);
            //检查异常数据
            if (this.Exists("[invalid]") && hasRights)
            {
                throw new AlertException("数据不合法，请检查！");
            }

            int providerId = this.Q("[qp=provider_id]").IntegerValue;
            int stockWid = this.Q("#sel_ware").IntegerValue;
            if (providerId == 0)
            {
                Alert("请选择供应商");
                return false;
            }
            if (stockWid == 0)
            {
                Alert("请选择仓库");
                return false;
            }
            Element detailView = this.Q("#purchase_return_detail");
            bool exceedFlag = DB.Cfg.Get("purchase_is_exceed_return_amount", false);

            // Totals are refreshed without recomputing rows, so goods_fee and tax_fee in the
            // header are current.
            CalcGoodsTotal(-1);

            Element master = this.Q("#purchase_return");
            Dictionary<string, object> purchaseReturnArgs = master.Fields(false,
                "warehouse_id", "purchaser_id", "flag_id", "remark",
                "provider_id", "contact", "telno", "province", "city", "district",
                "logistics_id", "goods_fee", "tax_fee", "other_fee", "post_fee", "remark"
                , "prop1", "prop2"
                );
            // The address field is sent as receive_address, and provider_id is taken from the
            // selector.
            purchaseReturnArgs["receive_address"] = master.Field("address").StringValue;
            purchaseReturnArgs["provider_id"] = providerId;
            purchaseReturnArgs["last_load_purchase_id"] = lastLoadPurchaseId;

            if (purchaseReturnArgs.GetValue("remark", string.Empty).ToString().Length > 255)
            {
                throw new AlertException("备注长度不能超过255");
            }
            // RightFields collects the listed fields from non-deleted rows marked changed.
            List<Dictionary<string, Object>> changedDetails = detailView.RightFields("tr[changed]:not([deleted])", "rec_id",
                "spec_id",
                "provider_goods_no",
                "num",
                "num2",
                "base_unit_id",
                "unit_id",
                "unit_ratio",
                "remark",
                "prop1", "prop2",
                "price",
                "discount",
                "amount",
                "dis_price",
                "tax_rate",
                "tax_price",
                "tax_amount",
                "defect", "batch_id",
                "expire_date");

            List<int> deleteIDs = new List<int>();
            detailView.ForEach(delegate(Element element)
            {
                deleteIDs.Add(element.RecId());
            }, "tr[deleted]");

            List<Row> errorList = new List<Row>();

            // Per-row rules: the discount must be above 0 when prices are visible, and the remark
            // may hold at most 255 characters. Under notAllowZero, price must be non-zero for
            // calculatePrice 1 and tax price for calculatePrice 2. Over-quantity rows are gathered
            // for one dialog instead of throwing.
            detailView.ForEach(delegate(Element element)
            {
                if (hasRights && element.Field("discount").DecimalValue <= 0)
                {
                    throw new AlertException(element.Field("spec_no").StringValue + "折扣需要大于0");
                }

                if (element.Field("remark").StringValue.Length > 255)
                {
                    throw new AlertException(element.Field("spec_no").StringValue + " 备注长度不能超过255");
                }

                // The sum covers the whole table, so every copy of an over-quantity spec is
                // listed.
                decimal sumNum = getSumNum(element.GetData("spec_id", 0), element.GetData("defect", 0));
                decimal availableNum = element.Q("td[field='avaliable_num']").DecimalValue;

                if (availableNum < sumNum)
                {
                    Row error = new Row(new string[] { "goods_name", "error" }, new object[] { element.Q("td[field='goods_name']").StringValue, "出库量大于可出库量" });
                    errorList.Add(error);
                }
                if (notAllowZero)
                {
                    decimal price = element.Field("price").DecimalValue;
                    decimal taxPrice = element.Field("tax_price").DecimalValue;
                    if (calculatePrice == 1 && price == 0)
                    {
                        element.SetStyleAttr("color", "red");
                        throw new AlertException("税前单价不能为0");
                    }

                    if (calculatePrice == 2 && taxPrice == 0)
                    {
                        element.SetStyleAttr("color", "red");
                        throw new AlertException("税后单价不能为0");
                    }
                }
            }, "tr:not([deleted]):not(.header)");


            if (errorList.Count > 0)
            {
                ErrorListParams param = new ErrorListParams();
                param.Title = "列表";
                param.Buttons = new TupleList { { "purchase_return_new_btn_continue", "继续" }, { "btn_break", "返回" } };
                param.Click = delegate(Window self, string btn)
                {
                    unblockErrorHandle(self, btn);
                };
                param.Head = new TupleList { { "goods_name", "货品名称" }, { "error", "错误原因" } };
                param.Rows = errorList;
                int result = DoModal<ErrorListWindow, ErrorListParams>(null, param);
                if (result != IDOK)
                {
                    return false;
                }
            }


            try
            {
                // returnId 0 creates the return and stores its id. Otherwise updateOrder uses
                // version_id, and the version it returns is kept for the next update.
                if (returnId == 0)
                {
                    returnId = (int)DB.Call("purchase.PurchaseReturn.create", purchaseReturnArgs, changedDetails, isSubmit, usePurchaseOrderIds);
                    Q("#purchase_return").SetAttr("rec_id", returnId);

                }
                else
                {
                    purchaseReturnArgs["return_id"] = returnId;
                    purchaseReturnArgs["version_id"] = master.GetData("version_id", 0);
                    int new_version_id = (int)DB.Call("purchase.PurchaseReturn.updateOrder", purchaseReturnArgs, changedDetails, deleteIDs, isSubmit, usePurchaseOrderIds, delReturnId);
                    this.Q("#purchase_return").SetData("version_id", new_version_id);
                }
                // After success the reference state is cleared, so it is not sent again.
                usePurchaseOrderIds = new List<int>();
                delReturnId = 0;
            }
            catch (DbException e)
            {
                ShowException(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Saves or submits the return, then opens a new purchase order with the same warehouse,
        /// provider and spec quantities. In specInfo, a later row with the same spec overwrites
        /// earlier ones.
        /// </summary>
        private void ReturnAndOrderSave(bool isSubmit)
        {
            if (ReturnSave(isSubmit))
            {
                Alert("保存成功!");
            }
            else
            {
                Alert("保存失败");
                return;
            }

            int providerId = this.Q("[qp=provider_id]").IntegerValue;
            int warehouseId = this.Q("#sel_ware").IntegerValue;
            Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
            this.ForEach(delegate(Element element)
            {
                specInfo[element.GetData("spec_id", 0)] = element.Field("num").DecimalValue;
            }, "#purchase_return_detail > tr:not([deleted]):not(.header)");

            PurchaseOrderParam param = new PurchaseOrderParam()
            {
                warehouseID = warehouseId,
                providerID = providerId,
                specInfo = specInfo,
                isFromReturn = true
            };
            DoModal<LorreZo.Control.PurchaseOrderNewWindow, PurchaseOrderParam>(null, param);
        }

        /// <summary>
        /// Imports lines from a file through the import widget. Rows with an error message go to
        /// the failure list, and the rest become AddSpec entries. Their spec ids are collected in
        /// the same order, so one index ties the two lists together.
        /// </summary>
        [Click("[import_code='purchase_return_goods'] button")]
        private void OnImportGoods(Element btn)
        {
            int warehouseId = this.Q("#sel_ware").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }
            int providerID = this.Q("[qp=provider_id]").IntegerValue;
            if (providerID == 0)
            {
                Alert("请选择供应商");
                return;
            }
            string selector = "[import_code=purchase_return_goods]";
            int isPurchase = 1;
            RowSet rs = this.Q(selector).importQuery("purchase.PurchaseReturn.importPurchaseReturnGoods", warehouseId, providerID, isPurchase);

            if (rs == null)
            {
                return;
            }

            List<int> specIdList = new List<int>();
            List<Row> goodsList = new List<Row>();
            List<Dictionary<string, object>> errorList = new List<Dictionary<string, object>>();
            foreach (Row r in rs)
            {
                string error = r["error_message"].ToString();
                if (string.IsNullOrEmpty(error))
                {
                    goodsList.Add(r);
                    specIdList.Add(r["spec_id"].ToInteger());
                }
                else
                {
                    Dictionary<string, object> e = new Dictionary<string, object> { 
                        { "spec_id", r.GetValue("spec_id", 0).ToInteger()} ,
                        {"spec_no",r.GetValue("spec_no",string.Empty).ToString()},
                        {"error",error}};
                    errorList.Add(e);
                }
            }

            List<Dictionary<string, object>> argList = new List<Dictionary<string, object>>();
            IDictionary<string, object> resultMap = calculateReturnAmount(warehouseId, providerID, specIdList);

            int index = 0;
            foreach (Row row in goodsList)
            {
                argList.Add(new Dictionary<string, object> { { "spec_id", specIdList[index] },
                { "num", row["num"] }, { "defect", row["defect"]},{ "tax_rate", row["tax_rate"]}, { "remark", row["remark"]},
                { "purchase_return_num", resultMap.GetValue(specIdList[index].ToString(), new decimal(0)) },
                { "price", row["price"]},{ "discount", row["discount"]},{ "amount", row["amount"]}});
                index++;
            }
            AddSpec(argList, warehouseId, providerID);


            if (specIdList.Count > 0)
            {
                // Compares imported prices with the option 2 prices by position, and colours
                // differing price cells red.
                RowSet priceSet = DB.Rows("purchase.PurchaseOrder.getPriceBySpec", specIdList, 2, providerID);
                Q("#purchase_return_detail").ForEach(delegate(Element element)
                {
                    if (!priceSet.Next())
                    {
                        return true;
                    }
                    if (ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE))
                    {
                        Row priceRow = priceSet.CurrentRow;
                        decimal newPrice = element.Field("price").DecimalValue;
                        decimal oldPrice = priceRow["price"].ToDecimal(new decimal(0));
                        if (newPrice != oldPrice)
                        {
                            element.Field("price").SetStyleAttr("color", "red");
                        }

                    }
                    return false;
                }, "tr:not([deleted]):not(.header)");
            }
            PurchasePriceRight();
            this.ForEach(delegate(Element e)
            {
                e.SetAttr("edit", string.Empty);
            }, "#purchase_return_detail > tr:not([deleted]):not(.header)");
            this.ForEach(delegate(Element e)
            {
                e.SetState(0, STATE_DISABLED);
            }, "#purchase_return_detail > tr > td > widget");
            // Failures are shown in a non-modal list kept in errorWin; otherwise completion is
            // announced.
            if (errorList.Count > 0)
            {

                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "导入失败货品",
                    Head = new TupleList { { "spec_no", "商家编码" }, { "error", "错误原因" } },
                    RowTemplate = "#spec_error_temp",
                    Rows = errorList
                });
            }
            else
            {
                Alert("导入完成");
            }

        }

        [Click("[import_code='purchase_return_drp_goods'] button")]
        private void OnImportDrpGoods(Element btn)
        {
            // The server import works on a saved return, so the return is saved first. The detail
            // table is rebound from the server in finally, whether the import returns true,
            // returns false or throws. The refresh after it runs only when the import succeeded.
            if (!ReturnSave(false))
            {
                return;
            }
            List<int> specIds = new List<int>();

            try
            {
                bool result = this.Q("[import_code=purchase_return_drp_goods]").DirectImport("purchase.PurchaseReturn.importPurchaseReturnDrpGoods", returnId);
                if (!result)
                {
                    return;
                }
            }
            finally
            {
                this.Q("#purchase_return_detail").DbBind("purchase.PurchaseReturn.getDetail", returnId);

                foreach (Element tr in this.Q("#purchase_return_detail").Rows())
                {
                    specIds.Add(tr.GetData("spec_id", 0).ToInteger());
                    ImageService.SetElement(tr.Q("picture"), tr.GetData("img_url", string.Empty));
                }
            }
            int providerId = this.Q("[qp=provider_id]").IntegerValue;
            int warehouseId = this.Q("#sel_ware").IntegerValue;
            IDictionary<string, object> resultMap = calculateReturnAmount(warehouseId, providerId, specIds);
            CalcGoodsTotal(1);
            Element newDetail = this.Q("#purchase_return_detail");
            newDetail.ForEach(delegate(Element e)
            {
                e.SetAttr("edit", string.Empty);
                CheckStockAvalable(e);
                e.Field("purchase_return_num").SetValue(ModelUtils.ToAmount(resultMap.GetValue(e.GetData("spec_id", 0).ToString(), new decimal(0))));
            }, ":root > tr:not(.header):not([deleted])");
            newDetail.ForEach(delegate(Element e)
            {
                e.SetState(0, STATE_DISABLED);
            }, ":root > tr > td > widget");
            PurchasePriceRight();
        }

        /// <summary>
        /// Before saving, checks for invalid cells, form validation, the numeric fields and at
        /// least one line. A window opened with args closes with IDOK; otherwise the saved return
        /// is reloaded and its header selectors locked.
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            bool hasRight = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE);
            //检查异常数据
            if (this.Exists("[invalid]") && hasRight)
            {
                throw new AlertException("数据不合法，请检查！");
            }
            if (!this.Validate(null, true))
            {
                return;
            }

            if (!OnCheckDecimal(true))
            {
                Alert("输入无效数据");
                return;
            }

            if (!this.Exists("#purchase_return_detail > tr:not(.header):not([deleted])"))
            {
                Alert("请添加采购退货明细");
                return;
            }

            if (ReturnSave(false))
            {
                Alert("保存成功!");
            }
            else
            {
                Alert("保存失败");
                return;
            }

            if (args != null)
            {
                this.EndDialog(IDOK);
            }
            else
            {
                this.LoadPurchaseReturnOrder(returnId);
            }
        }


        /// <summary>
        /// Runs the same checks as save, then submits. Afterwards the window closes if it was
        /// opened with args, or resets for a new return.
        /// </summary>
        [Click("#btn_submit")]
        private void OnClickSubmit()
        {

            bool hasRight = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE);
            //检查异常数据
            if (this.Exists("[invalid]") && hasRight)
            {
                throw new AlertException("数据不合法，请检查！");
            }
            if (!this.Validate(null, true))
            {
                return;
            }


            if (!this.Exists("#purchase_return_detail > tr:not(.header):not([deleted])"))
            {
                Alert("请添加采购退货明细");
                return;
            }

            if (!OnCheckDecimal(true))
            {
                Alert("输入无效数据");
                return;
            }

            if (ReturnSave(true))
            {
                Alert("递交成功！");
            }
            else
            {
                Alert("递交失败！");
                return;
            }

            if (args != null)
            {
                this.EndDialog(IDOK);
            }
            else
            {
                OnReset(); ;
            }


        }


        /// <summary>
        /// Runs the same checks, then ReturnAndOrderSave, which reports its own outcome. Closing or
        /// resetting follows it.
        /// </summary>
        [Click("#btn_submit_purchase")]
        private void OnClickSubmitPurchase()
        {

            bool hasRight = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE);
            //检查异常数据
            if (this.Exists("[invalid]") && hasRight)
            {
                throw new AlertException("数据不合法，请检查！");
            }
            if (!this.Validate(null, true))
            {
                return;
            }


            if (!this.Exists("#purchase_return_detail > tr:not(.header):not([deleted])"))
            {
                Alert("请添加采购退货明细");
                return;
            }

            if (!OnCheckDecimal(true))
            {
                Alert("输入无效数据");
                return;
            }

            ReturnAndOrderSave(true);
            if (args != null)
            {
                this.EndDialog(IDOK);
            }
            else
            {
                OnReset(); ;
            }


        }


        /// <summary>
        /// Returns the form to a blank new return: returnId goes to 0 so the next save creates, the
        /// header selectors are re-enabled and the fees zeroed. Lines are cleared, the header rec
        /// id and version are removed, and suppressed warnings and reference state are dropped.
        /// </summary>
        [Click("#btn_reset")]
        protected void OnReset()
        {
            returnId = 0;
            this.ForEach(delegate(Element e)
            {
                e.SetState(0, STATE_DISABLED);
            }, "[qp=provider_id],#sel_ware,#sel_purchaser,#logistics_type");

            this.ForEach(delegate(Element e)
            {
                e.SetValue("0.0");
            }, "[field=goods_fee],[field=tax_fee],[field=other_fee],[field=post_fee],#edt_total");


            this.Q("#purchase_return").Field("remark").SetValue(string.Empty);
            this.Q("#purchase_return_detail").ListViewClear();
            this.Q("#purchase_return").RemoveAttr("rec_id");
            this.Q("#purchase_return").RemoveAttr("data-version_id");
            this.Q("#goods_count").SetValue("0.00");
            noShowList.Clear();
            usePurchaseOrderIds = new List<int>();
            delReturnId = 0;
        }

        /// <summary>
        /// Rebinds the header and lines of a saved return. Provider, warehouse, purchaser and
        /// logistics are locked, so they cannot change after saving.
        /// </summary>
        protected void LoadPurchaseReturnOrder(int returnId)
        {
            this.Q("#purchase_return").DbBind("purchase.PurchaseReturn.queryOne", returnId);
            this.Q("#purchase_return_detail").DbBind("purchase.PurchaseReturn.getDetail", returnId);
            this.ForEach(delegate(Element e)
            {
                e.SetState(STATE_DISABLED, 0);
            }, "[qp=provider_id],#sel_ware,#sel_purchaser,#logistics_type");
            foreach (Element tr in this.Q("#purchase_return_detail").Rows())
            {
                ImageService.SetElement(tr.Q("picture"), tr.GetData("img_url", string.Empty));

                LoadPriceConfig(tr);
            }
        }

        /// <summary>
        /// Adds one unit of the spec behind the scanned barcode. Suites and unknown barcodes are
        /// refused, with the failure sound when it is enabled. An existing non-deleted row of the
        /// spec gets +1; otherwise a new row is bound from the spec info. CheckStockoutNum runs
        /// before either change and may cancel it.
        /// </summary>
        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            object stockWid = this.Q("#sel_ware").Value;
            if (stockWid == null)
            {
                Alert("请选择出库仓库");
                return;
            }

            //供应商有没有选择
            object sellerId = this.Q("[qp=provider_id]").Value;
            if (sellerId == null)
            {
                Alert("请选择供应商");
                return;
            }

            string barcode = this.Q("#edt_barcode").StringValue.Trim();
            if (barcode == string.Empty)
            {
                return;
            }

            GoodsBriefInfo good = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false);
            if (good == null)
            {
                if (purchaseScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                Alert("没找到该条码对应的货品");
                return;
            }
            if (good.IsSuite)
            {
                if (purchaseScanBarcodeVoice && audio != null)
                {
                    audio.Play("f");
                }
                Alert("暂不支持组合装");
                return;
            }
            int specId = good.TargetId;

            // Only the first matching row is found, whatever its defect flag.
            Element existTr = this.Q(string.Format("#purchase_return_detail > tr:not([deleted])[data-spec_id={0}]", specId));
            if (existTr == null)
            {
                Element trNew = this.Q("#purchase_return_detail_new > tr").Clone();
                Row specRow = DB.Row("purchase.PurchaseOrder.querySpecInfoAdapter", stockWid, sellerId, specId);
                if (isProviderGoods)
                {
                    if (specRow == null || specRow["rec_id"] == null)
                    {
                        if (purchaseScanBarcodeVoice && audio != null)
                        {
                            audio.Play("f");
                        }
                        Alert("该货品不是供应商提供的货品");
                        return;
                    }
                }

                // The fields are set before CheckStockoutNum, which reads them. Here defect comes
                // from the spec info row.
                this.specId = specId;
                defect = specRow["defect"].ToInteger();
                if (!CheckStockoutNum(existTr, specRow["goods_name"].ToString(), specRow["avaliable_num"].ToDecimal(new decimal(0))))
                {
                    return;
                }

                // Newly scanned rows always get defect 0 and batch 0 in their data, and are marked
                // changed.
                trNew.AppendTo(Q("#purchase_return_detail"), true).Bind(specRow, string.Empty, "purchase.PurchaseOrder.querySpecInfoAdapter")
                    .SetData("spec_id", specId).SetData("is_suite", 0).SetAttr("rec_id", 0).SetData("defect", 0).SetData("batch_id", 0).SetAttr("changed", string.Empty);
                //load图片
                ImageService.SetElement(trNew.Q("picture"), trNew.GetData("img_url", string.Empty));
                string baseUnit = trNew.Field("base_unit_name").StringValue;
                if (baseUnit == "无")
                {
                    trNew.Field("unit_id").SetState(STATE_DISABLED, 0);
                    trNew.Field("unit_ratio").SetValue("1.00");
                }

                LoadPriceConfig(trNew);

                trNew.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(trNew.Field("num").DecimalValue / trNew.Field("unit_ratio").DecimalValue));

                trNew.ScrollToView();
                listViewItemSetChecked(trNew);
            }
            else
            {
                this.specId = specId;
                defect = existTr.Field("defect").IntegerValue;
                if (!CheckStockoutNum(existTr, existTr.Field("goods_name").StringValue, existTr.Field("avaliable_num").DecimalValue))
                {
                    return;
                }
                Element numField = existTr.Field("num");
                // Adds 1 in base units, and num2 follows.
                numField.SetValue(ModelUtils.ToGoodsNum(numField.Value.ToDecimal(new decimal(0)) + 1));
                existTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(existTr.Field("num").DecimalValue / existTr.Field("unit_ratio").DecimalValue));

                existTr.SetAttr("changed", string.Empty).ScrollToView();
                listViewItemSetChecked(existTr);
            }

            if (purchaseScanBarcodeVoice && audio != null)
            {
                audio.Play("s");
            }
            CalcGoodsTotal(1);
            PurchasePriceRight();
            Q("#edt_barcode").SetValue(string.Empty);
        }

        /// <summary>
        /// Makes the given row the only checked row of its table.
        /// </summary>
        private void listViewItemSetChecked(Element tr)
        {
            if (tr != null)
            {
                Element table = tr.SelectParent("table", 0);
                if (table != null)
                {
                    table.UnselectAll();
                    tr.SetState(ElementState.STATE_CHECKED, 0);
                }
            }
        }

        /// <summary>
        /// Applies a price source to all rows. Rows are marked changed, prices are fetched for the
        /// option's value and the provider, and amount is set to price × discount × num, for
        /// example 10 × 0.9 × 5 = 45. Totals are then recomputed with type 1.
        /// </summary>
        [MouseClick("#price_execute>option")]
        private void OnClickPrice(Element e)
        {
            List<int> specIds = new List<int>();
            Q("#purchase_return_detail").ForEach(delegate(Element element)
            {
                specIds.Add(element.GetData("spec_id", 0));
                element.SetAttr("changed", string.Empty);
            }, "tr:not([deleted]):not(.header)");

            if (specIds.Count == 0)
            {
                return;
            }

            int option = e.AttrInt("value", 0);
            object providerID = this.Q("[qp=provider_id]").Value;
            RowSet rs = DB.Rows("purchase.PurchaseOrder.getPriceBySpec", specIds, option, providerID);
            if (rs.Count <= 0)
            {
                Alert("刷新价格失败!");
                return;
            }

            Dictionary<int, string> dict = new Dictionary<int, string>();
            foreach (Row r in rs)
            {
                dict.Add(((int)r["spec_id"]), ModelUtils.ToAmount(r["price"]));
            }

            Q("#purchase_return_detail").ForEach(delegate(Element element)
            {
                // Every row's spec must appear in the result, because the dictionary indexer
                // throws otherwise.
                element.Field("price").SetValue(dict[element.GetData("spec_id", 0)]);
                element.Field("amount").SetValue(ModelUtils.ToAmount(element.Field("price").DecimalValue * element.Field("discount").DecimalValue * element.Field("num").DecimalValue));
            }, "tr:not([deleted]):not(.header)");

            CalcGoodsTotal(1);
        }

        /// <summary>
        /// Fills every row's quantity from the chosen stock column and marks the rows changed.
        /// </summary>
        [MouseClick("#opt_stock_num,#opt_avaliable_send_num,#opt_avaliable_num,#opt_avaliable_num_sub_safe_num")]
        private void OnClickStockoutNum(Element e)
        {
            Q("#purchase_return_detail").ForEach(delegate(Element element)
            {
                element.SetAttr("changed", string.Empty);

                string fieldName = e.Attr("id");
                decimal value = 0;
                switch (fieldName)
                {
                    case "opt_stock_num": value = element.Field("stock_num").DecimalValue;
                        break;
                    case "opt_avaliable_send_num": value = element.Field("avaliable_send_num").DecimalValue;
                        break;
                    case "opt_avaliable_num": value = element.Field("avaliable_num").DecimalValue;
                        break;
                    case "opt_avaliable_num_sub_safe_num":
                        // Available minus safe stock, floored at 0: 10 available with a safe stock
                        // of 3 gives 7, and 2 available gives 0. A negative safe stock yields the
                        // full available quantity whenever that exceeds it.
                        if (element.GetData("safe_stock", new decimal(0)) >= 0)
                        {
                            if (element.Field("avaliable_num").DecimalValue > element.GetData("safe_stock", new decimal(0)))
                            {
                                value = element.Field("avaliable_num").DecimalValue - element.GetData("safe_stock", new decimal(0));
                            }
                            else
                            {
                                value = 0;
                            }
                        }
                        else
                        {
                            if (element.Field("avaliable_num").DecimalValue > element.GetData("safe_stock", new decimal(0)))
                            {
                                value = element.Field("avaliable_num").DecimalValue;
                            }
                            else
                            {
                                value = 0;
                            }
                        }
                        break;
                    default:
                        break;
                }

                element.Field("num").SetValue(ModelUtils.ToGoodsNum(value));
                element.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(value.ToDecimal(new decimal(0)) / element.Field("unit_ratio").DecimalValue));

            }, "tr:not([deleted]):not(.header)");

            CalcGoodsTotal(1);
        }


        [Click("#btn_apply_all")]
        private void OnClickAppyall()
        {
            string selector = "#purchase_return_detail>tr:not([deleted]):not(.header)";
            OnApply(selector);
        }


        /// <summary>
        /// Applying to the selection requires at least one checked row.
        /// </summary>
        [MouseClick("#btn_apply_selected")]
        private void OnApplySelected()
        {
            string selector = "#purchase_return_detail>tr:checked:not(.header)";
            if (this.Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApply(selector);
        }

        /// <summary>
        /// Copies the last edited cell's value to the same field in every row the selector matches.
        /// For num or num2 the other quantity is re-derived. For batch or expire date, the source
        /// row's batch id or date data is copied as well. Rows are marked changed and totals
        /// recomputed with the CalcRowTotal type for that field, or 1 for any other field.
        /// </summary>
        private void OnApply(string selector)
        {
            // The UID may point to a cell that no longer exists, and then nothing is applied.
            Element e = Element.ElementByUID(Hwnd(), lastChangeUid);
            if (e == null)
            {
                return;
            }
            string key = e.Attr("field");
            Element goods = this.Q("#purchase_return_detail");
            Object data = e.Value;
            goods.ForEach(delegate(Element cell)
            {
                cell.SetValue(data);
            }, string.Format("{0} [field={1}]", selector, key));
            if (key == "num")
            {
                goods.ForEach(delegate(Element element)
                {
                    element.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(element.Field("num").DecimalValue / element.Field("unit_ratio").DecimalValue));
                }, selector);
            }
            else if (key == "num2")
            {
                goods.ForEach(delegate(Element element)
                {
                    element.Field("num").SetValue(ModelUtils.ToGoodsNum(element.Field("num2").DecimalValue * element.Field("unit_ratio").DecimalValue));
                }, selector);
            }
            else if ("batch_no".Equals(key))
            {
                Element editedTr = e.SelectParent("tr", 0);
                int batchId = editedTr.GetData("batch_id", 0);
                goods.ForEach(delegate(Element element)
                {
                    element.SetData("batch_id", batchId);
                }, selector);
            }
            else if ("expire_date".Equals(key))
            {
                Element editedTr = e.SelectParent("tr", 0);
                string expireDate = editedTr.GetData("expire_date", string.Empty);
                goods.ForEach(delegate(Element element){
                    element.SetData("expire_date", expireDate);
                }, selector);
            }
            goods.ForEach(delegate(Element tr)
            {
                tr.SetAttr("changed", string.Empty);
            }, selector);

            switch (key)
            {
                case "num":
                case "num2":
                    CalcGoodsTotal(5);
                    break;
                case "price":
                    CalcGoodsTotal(1);
                    break;
                case "dis_price":
                    CalcGoodsTotal(2);
                    break;
                case "tax_rate":
                    CalcGoodsTotal(3);
                    break;
                case "tax_price":
                    CalcGoodsTotal(4);
                    break;
                case "tax_amount":
                    CalcGoodsTotal(6);
                    break;
                default:
                    CalcGoodsTotal(1);
                    break;
            }
        }

        /// <summary>
        /// Locks the derived price cells: calculatePrice 1 makes tax price and tax amount readonly,
        /// and 2 makes the discounted price readonly. Other values lock nothing.
        /// </summary>
        private void LoadPriceConfig(Element tr)
        {
            switch (calculatePrice)
            {
                case 1: //税前<->税后
                    tr.Field("tax_price")
                        .SetAttr("class", "readonly")
                        .SetState(STATE_DISABLED, 0);
                    tr.Field("tax_amount")
                        .SetAttr("class", "readonly")
                        .SetState(STATE_DISABLED, 0);
                    break;
                case 2:  //税前<->折后
                    tr.Field("dis_price")
                        .SetAttr("class", "readonly")
                        .SetState(STATE_DISABLED, 0);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// True when none of the row's quantity and price cells is invalid. With right set,
        /// RightAndExists is used over the same field names instead.
        /// </summary>
        private bool OnCheckOneTrDecimal(Element tr, bool right = false)
        {
            if (right)
            {
                if (tr.RightAndExists("num,num2,price,discount,amount,dis_price,tax_price"))
                {
                    return false;
                }
            }
            else
            {
                if (tr.Exists("td[field='num'][invalid],td[field='num2'][invalid],td[field='price'][invalid],td[field='discount'][invalid],td[field='amount'][invalid],td[field='dis_price'][invalid],td[field='tax_price'][invalid]"))
                {
                    return false;
                }
            }
            
            return true;
        }

        //当行的税0数量，计算
        private void CalcRowTotal(Element tr, int type)
        {
            // Derives a row's prices and amounts from the edited field named by type: 1 price or
            // discount, 2 dis_price, 3 tax_rate, 4 tax_price, 5 quantity, 6 tax_amount. Skipped
            // when a cell is invalid or the user lacks the price right. All values are read first,
            // so each case works from the values as they were before its own writes, apart from
            // those it reassigns.
            if (!OnCheckOneTrDecimal(tr))
            {
                return;
            }
            if (!ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE))
            {
                return;
            }

            decimal goodsNum = tr.Field("num").DecimalValue;
            decimal price = tr.Field("price").DecimalValue;
            decimal discount = tr.Field("discount").DecimalValue;
            decimal disPrice = tr.Field("dis_price").DecimalValue;
            decimal taxRate = tr.Field("tax_rate").DecimalValue;
            decimal taxPrice = tr.Field("tax_price").DecimalValue;
            decimal amount = tr.Field("amount").DecimalValue;
            decimal taxAmount = tr.Field("tax_amount").DecimalValue;
            decimal unitRatio = tr.Field("unit_ratio").DecimalValue;

            switch (type)
            {
                case 1:
                    // : dis_price = price * discount
                    // : tax_price = dis_price * (1 + tax_rate)
                    // : amount = dis_price * num
                    // : tax_amount = tax_price * num
                    disPrice = (price * discount).ToAmount().ToDecimal(new decimal(0));
                    // Example: price 10, discount 0.9, tax rate 0.13 and quantity 5 give dis_price
                    // 9, tax_price 10.17, amount 45 and tax_amount 50.85.
                    tr.Field("dis_price").SetValue(disPrice);
                    taxPrice = (disPrice * (1 + taxRate)).ToAmount().ToDecimal(new decimal(0));
                    tr.Field("tax_price").SetValue(taxPrice);
                    tr.Field("amount").SetValue((disPrice * goodsNum).ToAmount());
                    tr.Field("tax_amount").SetValue((taxPrice * goodsNum).ToAmount());
                    break;
                case 2:
                    // A typed dis_price back-solves the discount or the price through
                    // disPriceChange, and then tax price and amounts follow.
                    disPriceChange(tr, price, discount, disPrice);
                    taxPrice = (disPrice * (1 + taxRate)).ToAmount().ToDecimal(new decimal(0));
                    tr.Field("tax_price").SetValue(taxPrice);
                    tr.Field("amount").SetValue((disPrice * goodsNum).ToAmount());
                    tr.Field("tax_amount").SetValue((taxPrice * goodsNum).ToAmount());
                    break;
                case 3:
                    // Under calculatePrice 1, a tax-rate change keeps dis_price and recomputes
                    // tax_price. Otherwise tax_price is kept and dis_price is derived back from
                    // it, as in 10.17 / 1.13 = 9.
                    if (calculatePrice == 1)
                    {
                        taxPrice = (disPrice * (1 + taxRate)).ToAmount().ToDecimal(new decimal(0));
                        tr.Field("tax_price").SetValue(taxPrice);
                        tr.Field("tax_amount").SetValue((taxPrice * goodsNum).ToAmount());
                    }
                    else
                    {
                        disPrice = (taxPrice / (1 + taxRate)).ToAmount().ToDecimal(new decimal(0));
                        tr.Field("dis_price").SetValue(disPrice);
                        disPriceChange(tr, price, discount, disPrice);
                        tr.Field("amount").SetValue((disPrice * goodsNum).ToAmount());
                    }
                    break;
                case 4:
                    // A typed tax price gives dis_price = tax_price / (1 + rate), and then the
                    // discount or the price is back-solved.
                    disPrice = (taxPrice / (1 + taxRate)).ToAmount().ToDecimal(new decimal(0));
                    tr.Field("dis_price").SetValue(disPrice);
                    disPriceChange(tr, price, discount, disPrice);
                    tr.Field("amount").SetValue((disPrice * goodsNum).ToAmount());
                    tr.Field("tax_amount").SetValue((taxPrice * goodsNum).ToAmount());
                    break;
                case 5:  //数量
                    tr.Field("amount").SetValue((disPrice * goodsNum).ToAmount());
                    tr.Field("tax_amount").SetValue((taxPrice * goodsNum).ToAmount());
                    break;
                case 6:  //税后金额
                    // A non-positive quantity raises the alert once and is remembered. The next
                    // case-6 pass with the same quantity clears the memo and skips, so the alert
                    // does not repeat back to back.
                    if (goodsNum == lastTaxAmount)
                    {
                        lastTaxAmount = -1;
                        break;
                    }
                    if (goodsNum <= 0)
                    {
                        lastTaxAmount = goodsNum;
                        Alert("数量必须大于0");
                        break;
                    }
                    // taxPrice = taxAmount / num
                    // disPrice = taxPrice / (1 + taxRate)
                    // amount = disPrice * num
                    taxPrice = taxAmount / goodsNum;
                    tr.Field("tax_price").SetValue(taxPrice.ToAmount());
                    disPrice = taxPrice / (1 + taxRate);
                    tr.Field("dis_price").SetValue(disPrice.ToAmount());
                    disPriceChange(tr, price, discount, disPrice);
                    amount = disPrice * goodsNum;
                    tr.Field("amount").SetValue(amount.ToAmount());
                    break;
            }
        }

        /// <summary>
        /// Totals the non-deleted rows into goods_fee, tax_fee, the grand total and goods_count.
        /// Any type other than -1 first reruns CalcRowTotal with that type on each row, while -1
        /// only sums. Any invalid quantity, price, discount or fee cell skips everything. Fees are
        /// summed only with the price right, so without it they show 0.
        /// </summary>
        private void CalcGoodsTotal(int type = 1)
        {
            if (!OnCheckDecimal())
            {
                return;
            }

            decimal goodsFee = 0;
            decimal goodsCount = 0;
            decimal taxFee = 0;
            this.ForEach(delegate(Element element)
            {
                if (type != -1)
                {
                    CalcRowTotal(element, type);
                }
                CheckStockAvalable(element);
                if (ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE))
                {
                    goodsFee += element.Field("amount").DecimalValue;
                    taxFee += element.Field("tax_amount").DecimalValue;
                }
                goodsCount += element.Field("num").DecimalValue;
            }, "#purchase_return_detail > tr:not([deleted]):not(.header)");

            this.Field("goods_fee").SetValue(ModelUtils.ToAmount(goodsFee));
            this.Field("tax_fee").SetValue(ModelUtils.ToAmount(taxFee));
            // The grand total uses the tax-inclusive fee; for example, 50.85 + 5 + 10 = 65.85.
            Q("#edt_total").SetValue(ModelUtils.ToAmount(this.Field("tax_fee").DecimalValue + this.Field("other_fee").DecimalValue + this.Field("post_fee").DecimalValue));
            this.Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
        }

        //检查，输入表格数据是否正确
        private bool OnCheckDecimal(bool right = false)
        {
            // False when the other or postage fee is invalid, or when any non-deleted row has an
            // invalid quantity, price or discount. right switches the row test to RightAndExists,
            // and the walk stops at the first bad row.
            Element master = this.Q("#purchase_return");
            if (master.Exists("div>widget[field=other_fee][invalid],div>widget[field=post_fee][invalid]"))
            {
                return false;
            }
            bool isValid = true;
            Element detailView = this.Q("#purchase_return_detail");
            detailView.ForEach(delegate(Element element)
            {
                //无权限看采购价的时候不用校验折扣大于0
                if (right)
                {
                    if (element.RightAndExists("num,num2,price,discount"))
                    {
                        isValid = false;
                        return true;
                    }
                }
                else
                {
                    if (element.Exists("td[field='num'][invalid],td[field='num2'][invalid],td[field='price'][invalid],td[field='discount'][invalid]"))
                    {
                        isValid = false;
                        return true;
                    }
                }
                return false;
            }, "tr:not([deleted]):not(.header)");
            return isValid;
        }


        /// <summary>
        /// Picture column toggle: the state is saved in local settings under the element's key
        /// attribute and read back when called with null at load. The body gets the nopic attribute
        /// while pictures are hidden.
        /// </summary>
        [Click("#show_pic")]
        protected void OnClickTarget(Element e)
        {
            Element el = this.Q("#show_pic");
            if (null != el)
            {
                string key = el.Attr("key");
                bool isChecked = (null == e) ? isChecked = LDB.Cfg.Get(key, false) : e.BoolValue;

                LDB.Cfg[key] = isChecked;
                this.Q("body").SetAttr("nopic", isChecked ? null : "true");
                el.ChangeState(isChecked, ElementState.STATE_CHECKED);
            }
        }
        
        /// <summary>
        /// Batch picker for one row; the button sits in a cell whose parent is the row. The
        /// warehouse comes from the locally saved choice and the defect flag from row data. A
        /// picked batch fills batch_no and the batch id, marks the row changed and copies any
        /// expire date. The batch cell then becomes the Apply source.
        /// </summary>
        [Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            Element btnParent = e.Parent;
            if (btnParent == null)
            {
                return;
            }
            Element parent = btnParent.Parent;
            if (parent == null)
            {
                return;
            }
            string specNo = parent.Field("spec_no").StringValue;
            int warehouseId = LDB.Cfg.Get("purchase_return_warehouse_id", 0);

            bool defect = parent.GetData("defect", 0).ToBool();

            StockBatchSelectParams param = new StockBatchSelectParams()
            {
                WarehouseId = warehouseId,
                OtherBatch = false,
                SpecNo = specNo,
                Defect = defect
            };
            if (this.DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, param) == IDOK)
            {

                btnParent.Q("[field='batch_no']").SetValue(param.BatchNO);
                parent.SetData("batch_id", param.BatchId).SetAttr("changed", "1");

                if (param.ExpireDate != null)
                {
                    parent.Field("expire_date").SetValue(param.ExpireDate);
                    parent.SetData("expire_date", param.ExpireDate);
                }
                lastChangeUid = parent.Field("batch_no").UID;
            }
        }

        /// <summary>
        /// Duplicates the checked row just below itself, and only when same-goods rows are allowed.
        /// The copy is a new, unsaved, changed row with zero quantity. Unit and return amount are
        /// copied explicitly, and its expire date data is cleared.
        /// </summary>
        [Command("#menu_copy_goods")]
        protected void OnCopyAddSpec()
        {
            if (!allowSameGoods)
            {
                Alert("同一货品不允许多行");
                return;
            }
            Element copyElement = this.Q("#purchase_return_detail>tr:checked");
            if (copyElement == null)
            {
                Alert("请选择复制的货品");
                return;
            }
            Element tr = copyElement.Clone();
            this.Q("#purchase_return_detail").Insert(tr, copyElement.Index + 1, true);
            tr.SetAttr("rec_id", 0).SetAttr("changed", 1);

            tr.Field("num").SetValue(ModelUtils.ToGoodsNum(0));
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(0));
            tr.Field("unit_id").SetValue(copyElement.Field("unit_id").IntegerValue);
            tr.Field("purchase_return_num").SetValue(copyElement.Field("purchase_return_num").DecimalValue);

            tr.SetData("expire_date", string.Empty);
            listViewItemSetChecked(tr);
        }


        /// <summary>
        /// Back-solves after dis_price changes. A zero dis_price zeroes the discount under lockType
        /// 1, and the price otherwise. Under lockType 1 with a non-zero price, discount = dis_price
        /// / price, as in 9 / 10 = 0.9. Otherwise price = dis_price / discount, with a zero
        /// discount first set to 1, as in 9 / 0.9 = 10.
        /// </summary>
        private void disPriceChange(Element tr, decimal price, decimal discount, decimal disPrice)
        {
            //折扣优先
            if (disPrice == 0)
            {
                if (lockType == 1)
                {
                    tr.Field("discount").Value = ModelUtils.ToAmount(0);
                }
                else
                {
                    tr.Field("price").Value = ModelUtils.ToAmount(0);
                }
                return;
            }

            if (lockType == 1 && price != 0)
            {
                discount = (disPrice / price).ToAmount().ToDecimal(new decimal(0));
                tr.Field("discount").Value = discount;
            }
            else
            {
                if (discount == 0)
                {
                    discount = 1;
                    tr.Field("discount").Value = ModelUtils.ToAmount(discount);
                }
                price = (disPrice / discount).ToAmount().ToDecimal(new decimal(0));
                tr.Field("price").Value = price;
            }

        }

        /// <summary>
        /// Returns the server map of returnable amounts keyed by spec id as a string. Callers look
        /// entries up with ToString and default to 0.
        /// </summary>
        private IDictionary<string, object> calculateReturnAmount(int warehouseId, int providerId, List<int> specIds)
        {
            IDictionary<string, object> resultMap = (IDictionary<string, object>)DB.Call("purchase.PurchaseReturn.getPurchaseReturnAmount",
                warehouseId, providerId, specIds);

            return resultMap;
        }

        /// <summary>
        /// 将Object数据转成int
        /// </summary>
        /// <returns></returns>
        private List<int> specIdToInt(List<Object> obgSpecIds)
        {
            // Converts each element with ToInteger and keeps the order, so indexes still line up
            // with the quantity list.
            List<int> specIds = new List<int>();
            foreach (Object specId in obgSpecIds)
            {
                specIds.Add(specId.ToInteger());
            }
            return specIds;
        }

        [SelectChanged("input[field='expire_date']")]
        private void OnExpireDateChanged(Element e)
        {
            // Mirrors the picked date into the row's data attribute, which AddSpec's row matching
            // and Apply read, and marks the row changed.
            Element tr = e.SelectParent("tr", 0);
            tr.SetData("expire_date", e.GetValue());
            tr.SetAttr("changed", string.Empty);
        }
    }
}
