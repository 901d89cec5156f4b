/*
 * Runs the editor for an other-stock-out order: a header form (warehouse, reason, receiver, custom
 * props) and a goods table `#goods_list` whose rows carry spec_id, defect, position_id, batch_id
 * and expire_date as data attributes. Rows arrive from the spec and suite pickers, barcode scans,
 * file import or row copy, and merge into an existing spec/defect row unless `allowSameGoods` is
 * set. Every quantity edit keeps `num` and `num2` linked through `unit_ratio`, and
 * `totalGoodsCount` re-totals and re-colors the rows. `SaveOrder` collects the header and rows,
 * lets the user confirm over-quantity errors, then inserts when `stockOutId` is 0 or updates
 * otherwise. `warehouseId`, `stockOutId` and `lastChangeUid` are shared by most handlers;
 * `lastChangeUid` feeds the apply-to-rows buttons.
 */
using System;
using Htmlayout;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
namespace LorreZo.Control
{
    [Window(View="stock/stock_other/stock_other_out.html", Title="其它出库业务开单", Style=Style.WS_THICKFRAME,Width=1200,Height=640)]
    public class StockOtherOutWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Non-modal error list opened by the goods import; it is kept here so `OnUnload` can close
        /// it together with the window.
        /// </summary>
        private ErrorListWindow errorWin = null;
        /// <summary>
        /// Sound set loaded in `OnLoad`; the handlers play "f" on failures and "s" after a
        /// successful scan, and every use checks it for null first.
        /// </summary>
        private WaveOut audio;
        /// <summary>
        /// Defect flag of the goods being scanned, paired with `specId` as the key stored in
        /// `noShowList`. The barcode path sets it from the spec lookup.
        /// </summary>
        private string defect = "否";
        protected bool allowSameGoods;
        /// <summary>
        /// Zero means the order has not been saved yet, so `SaveOrder` inserts it and keeps the
        /// returned id; any other value makes `SaveOrder` call update.
        /// </summary>
        private int stockOutId;  //编辑的其它出库业务单的Id
        /// <summary>
        /// Spec id of the last scanned barcode, set just before `CheckStockoutNum` so that the
        /// check and `noShowList` use the same key.
        /// </summary>
        private int specId = 0;
        private int warehouseId;  //选中的出库仓库Id
        /// <summary>
        /// Turned on in `OnLoad` when the reserve config contains "21". While it is on, the code
        /// queries and checks position-level available quantities.
        /// </summary>
        private bool showPositionInput = false;
        /// <summary>
        /// Spec/defect pairs whose over-quantity warning the user has already chosen to continue
        /// past. `CheckStockoutNum` skips these pairs, and the list is cleared on reset or when the
        /// check is switched back on.
        /// </summary>
        private List<Dictionary<string,object>> noShowList =new List<Dictionary<string, object>>();
        /// <summary>
        /// UID of the last edited or picked cell. `OnApply` copies that cell's value into the same
        /// field of the target rows.
        /// </summary>
        private uint lastChangeUid;
        /// <summary>
        /// When true, `CheckStockoutNum` returns at once without any quantity check; the value is
        /// persisted in `LDB.Cfg`.
        /// </summary>
        private bool ignoreCheckStockoutNum=false;//不检查库存
        protected override void OnLoad()
        {
            // Loads custom property names for this order type before any binding, so the header
            // labels are in place when data arrives.
            ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_OTHER_OUT_ORDER, string.Empty, "#prop",string.Empty, true);
            audio = ControlUtils.LoadStdWave(this, "sf",false);
            // Only a substring test is made, so any config value that contains "21" turns on the
            // position input.
            string orderReserve = DB.Cfg.Get("move_order_strong_reserve_open", string.Empty).ToString();
            if (orderReserve.Contains("21"))
            {
                showPositionInput = true;
            }
            // Attaches the detail adapter to the goods table so that later `DbBind` calls know its
            // columns.
            this.Q("#goods_list").Xcall("attach", "wms.stockother.Out.getDetailAdapter");
            bool showPic = LDB.Cfg.Get("stockotherout_goodspic_show", false);
            if (!showPic)
            {
                this.Q("body").SetAttr("nopic", "true");
            }
            if (this.Q("#show_pic") != null)
            {
                this.Q("#show_pic").ChangeState(showPic, ElementState.STATE_CHECKED);
            }
            // The `.div_not_show` blocks start visible; the edit path below hides them again when
            // the loaded order is past status 1.
            Q(".div_not_show").SetStyleAttr("display","block");
            ignoreCheckStockoutNum = LDB.Cfg.Get("ignore_check_stockout_num",false);
            if (ignoreCheckStockoutNum)
            {
                Q("#ignore_check_stockout_num").SetState(ElementState.STATE_CHECKED, 0);
            }
            // Read before any row is added, because `AddSpec`, `OnImportGoodsNew` and
            // `OnCopyAddSpec` branch on it.
            allowSameGoods = DB.Cfg.Get("stockout_same_goods", false);
            // `warehouseId` still has its default value of 0 here. `refZone` therefore only trims
            // the zone menus to their fixed entries and adds none.
            refZone(warehouseId);
            // With "popup_type" the window edits an existing order whose id is that value. The
            // header and rows are bound from the DB, and the order status decides what stays
            // editable.
            if (args != null && args.ContainsKey("popup_type"))
            {
                ForEach(it => it.SetStyleAttr("display", "block").SetState(ElementState.STATE_DISABLED, 0), ".edit_not_show");
                Q("#btn_reset").SetStyleAttr("display", "none");
                Q("#stock_other_out_info").Bind("wms.stockother.Out.get", args["popup_type"].ToInteger());
                Q("#goods_list").DbBind("wms.stockother.Out.getDetailAdapter", args["popup_type"].ToInteger());
                IDictionary<string, object> stockOtherOut = (IDictionary<string, object>)DB.Call("wms.stockother.Out.get", args["popup_type"].ToInteger());
                int status = (int)stockOtherOut["status"];
                // Past status 1 the order is read only: every edit, widget, row and button is
                // disabled, and the action blocks are hidden.
                if (status > 1)
                {
                    ForEach(it =>
                    {
                        it.SetState(ElementState.STATE_DISABLED, 0);
                    }, "edit,widget,tr,btn,.btn_dd");
                    Q(".div_not_show").SetStyleAttr("display", "none");
                }
                // At status 1 rows stay editable. Rows whose base unit is "无" get a fixed ratio of
                // 1.00 and a locked unit, the same treatment new rows receive in `AddSpec`.
                if (status == 1)
                {
                    foreach (Element ele in Q("#goods_list").Rows())
                    {
                        string baseUnitName = ele.Field("base_unit_name").StringValue;
                        if (baseUnitName == "无")
                        {
                            ele.Field("unit_id").SetState(ElementState.STATE_DISABLED, 0);
                            ele.Field("unit_ratio").SetValue("1.00");
                        }
                    }
                }
                // Recording the id makes the next save an update of this order rather than a new
                // insert.
                stockOutId = args["popup_type"].ToInteger();
                totalGoodsCount();
                this.Maximize();
            }

            // "reopen_type" binds an existing order's data, with the extra `true` flag on the
            // detail bind, but leaves `stockOutId` at 0. Saving from here therefore inserts a new
            // order.
            if (args != null && args.ContainsKey("reopen_type"))
            {
                Q("#stock_other_out_info").Bind("wms.stockother.Out.get", args["reopen_type"].ToInteger());
                Q("#goods_list").DbBind("wms.stockother.Out.getDetailAdapter", args["reopen_type"].ToInteger(),true);
                totalGoodsCount();
                this.Maximize();
            }

            // Read after any binding so that it reflects the loaded order's warehouse. The
            // receiver fields are filled from the warehouse only for a fresh order (args null).
            warehouseId = Q("#warehouse_list").IntegerValue;
            if (args == null)
            {
                refWarehouseInfo(warehouseId);
            }
        }
        [Click("#sel_prop6")]
        private void OnClickGoodsProp6()
        {
            // The widget's value is a comma-separated list of option texts. Each text is mapped
            // back to its option value so the matching popup options can be re-checked.
            string propVal = Q("#sel_prop6").StringValue;
            string[] propArr = propVal.Split(',');
            Dictionary<string, int> propDic = new Dictionary<string, int>();
            Q("#sel_prop6").ForEach(element =>
            {
                string optionText = element.GetText();
                int value = element.AttrInt("value");
                // `Dictionary.Add` throws on a duplicate key, so the option texts of this select
                // must be unique.
                propDic.Add(optionText, value);
            }, "popup[type=select] option");
            foreach (var item in propArr)
            {
                if (propDic.ContainsKey(item))
                {
                    int value = propDic[item];
                    Element el = Q(string.Format("#sel_prop6 popup[type=select] option[value='{0}']", value));
                    if (el != null)
                    {
                        el.SetState(ElementState.STATE_CHECKED);
                    }
                    
                }
            }
        }
        [GotFocus("#stock_other_out_info widget[delay_fill]")]
        private void OnClickGetGoodsProp(Element e)
        {
            // Fills the header widget's options lazily on first focus, using the custom-attribute
            // list whose id is in its `src` attribute.
            e.FillDelay(CustomAttrType.STOCK_OTHER_OUT_ORDER, e.AttrInt("src"));
        }

        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
            if (errorWin !=null)
            {
                errorWin.EndDialog(1);
            }
        }
        /// <summary>
        /// Called by the barcode scan before a quantity is added. It returns false only when the
        /// user backs out of the over-quantity dialog; a pair the user continues past is stored in
        /// `noShowList` and not asked about again. With `tr` null (a new row) it only tests whether
        /// anything is available at all. With a row, it tests whether one more unit on top of the
        /// spec/defect total would exceed that row's available quantity.
        /// </summary>
        private bool CheckStockoutNum(Element tr,string goodsName,decimal avaliableNum)
        {
            if(ignoreCheckStockoutNum)
            {
                return true;
            }
            List<Row> errorList = new List<Row>();
            string[] head = { "goods_name", "error" };
            string[] row = { goodsName, "出库量大于可出库量" };
            Row errorInfo = new Row(head,row);
            // Compares against the fields `specId` and `defect`, not the arguments, so callers
            // must set those fields first.
            foreach (var item in noShowList)
            {
                if (item["spec_id"].Equals(specId)&&item["defect"].Equals(defect))
                {
                   return true;
                }
            }
            if (tr == null)
            {
                if (avaliableNum < 1)
                {
                    errorList.Add(errorInfo); 
                }
            }
            else
            {
                decimal sumNum = getSumNum(tr.GetData("spec_id", 0), tr.GetData("defect", 0));
                // One unit is added to the current group total. Example: available 5 with rows
                // summing 5 gives 6, which is over 5, so the warning appears.
                decimal sumNew = sumNum.ToDecimal()+ 1;
                if (avaliableNum < sumNew)
                {
                    errorList.Add(errorInfo);
                }
            }
            if (errorList.Count > 0)
            {
                ErrorListParams parms = new ErrorListParams();
                parms.Title = "列表";
                parms.Buttons = new CommonUtil.TupleList{
                    {"btn_break","返回"},
                    {"stock_other_out_btn_continue","继续"}
                };
                parms.Click = new Action<Window, string>((self, btn) =>
                {
                    unblockErrorHandle(self, btn);
                });
                parms.Head = new TupleList{  { "goods_name", "货品名称" },
                                                       { "error", "错误原因" }};

                parms.Rows = errorList;
                // `unblockErrorHandle` ends the dialog with 1 for "继续" and with 7 for anything
                // else, so only continue lets the scan go on.
                int status = this.DoModal<ErrorListWindow, ErrorListParams>(null, parms);
                if (status != 1)
                {
                    return false;
                }
                noShowList.Add(new Dictionary<string, object> { { "spec_id", specId }, { "defect", defect } });
            }
            // Re-colors the row to match its current total; its result is not used here.
            CheckStockAvalable(tr);

            return true;
        }

        /// <summary>
        /// Shared click handler for the error-list dialogs. The continue button returns 1, which
        /// equals IDOK, and every other button returns 7; callers test for 1 or IDOK.
        /// </summary>
        private void unblockErrorHandle(Htmlayout.Window self, string btnId)
        {
            if (btnId.Equals("stock_other_out_btn_continue"))
                self.EndDialog(1);
            else
                self.EndDialog(7);

        }
        /// <summary>
        /// Paints a row red when the summed `num` of all live rows with its spec and defect exceeds
        /// this row's `avaliable_num`, and white otherwise. Example: two rows of spec 7, defect 0,
        /// with num 3 and 4 against an available 6 give 7 &gt; 6, so the row turns red. A null row
        /// counts as fine.
        /// </summary>
        private bool CheckStockAvalable(Element tr)
        {
            if (tr == null)
                return true;
            decimal sumNum = getSumNum(tr.GetData("spec_id", 0), tr.GetData("defect", 0));
            decimal avaliableNum = tr.Field("avaliable_num").Value.ToDecimal();
            if (sumNum > avaliableNum)
            {
                tr.SetStyleAttr("background", "red");
                return false;
            }
            tr.SetStyleAttr("background", "white");
            return true;
        }
        /// <summary>
        /// Recomputes the total in `#goods_count` from all live non-header rows and re-colors each
        /// row. Rows whose num cell is marked invalid are left out of the total but still colored.
        /// </summary>
        private void totalGoodsCount()
        {
            decimal goodsCount = 0;
            ForEach(element =>
            {
                if (!element.Exists("td[field='num'][invalid]"))
                {
                    goodsCount += element.Field("num").DecimalValue;
                }

                CheckStockAvalable(element);
            }, "#goods_list > tr:not(.header):not([deleted])");
            Q("#goods_count").SetValue(LorreZo.Model.ModelUtils.ToGoodsNum(goodsCount));
        }
        /// <summary>
        /// The parameter hides the field of the same name. Rows are chosen by the data-spec_id
        /// selector and filtered by defect here, and rows marked deleted are excluded, so they
        /// never count toward availability.
        /// </summary>
        private decimal getSumNum(int specId, int defect)
        {
            decimal sumNum = 0;
            ForEach(element =>
            {
                if (element.GetData("defect", 0)== defect)
                {
                    sumNum += element.Field("num").DecimalValue;
                }
            }, "#goods_list > tr:not([deleted])[data-spec_id="+specId+"]");
            return sumNum;
        }
        [SelectChanged("#warehouse_list")]
        void OnWarehouseChange(Element e)
        {
            // The order matters: the id is read first, then the zone menus and receiver fields are
            // rebuilt for the new warehouse, and finally the stock figures of the existing rows
            // are refreshed for it.
            warehouseId = Q("#warehouse_list").IntegerValue;
            refZone(warehouseId);
            refWarehouseInfo(warehouseId);
            OnSelectWarehouseChange();
        }
        private void  refWarehouseInfo(int warehouseId)
        {
            // The warehouse's contact and address fill the receiver fields. A missing row is
            // replaced by an empty `Row`, so every `GetValue` falls back to its default ("无" for
            // the region parts, empty for the rest).
            Row getWarehouseInfo = DB.Row("setting.Warehouse.infoByWarehouseSelected", new object[] { warehouseId });
            if (getWarehouseInfo == null)
            {
                getWarehouseInfo = new Row(new string[0], new object[0]);
            }

            this.Q("[field='receiver_name']").SetValue(getWarehouseInfo.GetValue("contact", string.Empty));
            this.Q("[field='receiver_mobile']").SetValue(getWarehouseInfo.GetValue("mobile", string.Empty));
            this.Q("[field='receiver_province']").SetValue(getWarehouseInfo.GetValue("province", "无"));
            this.Q("[field='receiver_city']").SetValue(getWarehouseInfo.GetValue("city", "无"));
            this.Q("[field='receiver_district']").SetValue(getWarehouseInfo.GetValue("district", "无"));
            this.Q("[field='receiver_address']").SetValue(getWarehouseInfo.GetValue("address", string.Empty));

        }
        /// <summary>
        /// 仓库切换时，获取库存数量，可用数量 并且清零在单量
        /// </summary>
        private void OnSelectWarehouseChange()
        {

            // Defect is sent as a bool worked out from the displayed text ("是" gives true), while
            // the result rows are later matched on the data-defect attribute.
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>();
            this.ForEach(element =>
            {
                Dictionary<string, object> dic = new Dictionary<string, object>();
                dic.Add("spec_id", element.GetData("spec_id", 0));
                dic.Add("defect", element.Field("defect").StringValue.Equals("是") ? true : false);
                rows.Add(dic);
            }, "#goods_list > tr:not([deleted]):not(.header)");
            // An empty table returns before the DB call, so the stock columns are left as they
            // were.
            if (rows.Count == 0)
            {
                return;
            }

            RowSet purchGetNum = DB.Rows("wms.StockSpec.purchaseGetNumAdapter", rows, warehouseId);

            // Every row is zeroed before the results are applied. A spec/defect pair missing from
            // the result keeps 0 available and turns red if it has any quantity.
            this.ForEach(element =>
            {
                element.Field("stock_num").SetValue(0);
                element.Field("available_send_num").SetValue(0);
                element.Field("avaliable_num").SetValue(0);

                CheckStockAvalable(element);
            }, "#goods_list > tr:not([deleted]):not(.header)");

            if (purchGetNum.Count <= 0)
            {
                return;
            }
            foreach(Row row in purchGetNum)
            {
                int specId = row["spec_id"].ToInteger();
                int defect = row["defect"].ToInteger();
                // Each result row updates every live row with the same spec and defect, including
                // duplicate rows when same-goods rows are allowed.
                this.ForEach(element =>
                {
                    element.Field("stock_num").SetValue(LorreZo.Model.ModelUtils.ToGoodsNum(row["stock_num"]));
                    element.Field("available_send_num").SetValue(LorreZo.Model.ModelUtils.ToGoodsNum(row["avaliable_send_num"]));
                    element.Field("avaliable_num").SetValue(LorreZo.Model.ModelUtils.ToGoodsNum(row["avaliable_num"]));

                    CheckStockAvalable(element);
                }, "#goods_list > tr[data-spec_id=" + specId + "][data-defect=" + defect + "]" + ":not([deleted]):not(.header)");
            }
        }


        /// <summary>
        /// 显示或隐藏图片
        /// </summary>
        /// <param name="e"></param>
        [ButtonStateChanged("#show_pic")]
        void OnShowPic(Element e)
        {
            // The `nopic` attribute on body hides the picture column. The choice is stored in
            // `LDB.Cfg` and read again in `OnLoad`.
            if (e.BoolValue)
            {
                this.Q("body").RemoveAttr("nopic");
            }
            else
            {
                this.Q("body").SetAttr("nopic", string.Empty);
            }

            LDB.Cfg["stockotherout_goodspic_show"] = e.BoolValue;
        }

        /// <summary>
        /// 点击添加组合装按钮,单个货品
        /// </summary>
        [Click("#btn_add_suite")]
        [MouseClick("#btn_add_suite_single")]
        private void OnClickAddSuite()
        {
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return;
            }
            // A single pick is added as one suite; `AddSuite` multiplies its component quantities
            // by that 1.
            GoodsSuiteSelectParams p = new GoodsSuiteSelectParams();
            int rev = this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, p);
            if (rev == IDOK)
            {
                //打开选择组合装页面 返回所选组合装信息suiteId
                List<GoodsSuiteBriefInfo> suiteInfoList = new List<GoodsSuiteBriefInfo>();
                List<decimal> numberList = new List<decimal>();
                suiteInfoList.Add(p.SuiteInfo);
                numberList.Add(1);
                AddSuite(suiteInfoList, numberList);
            }
        }

        
        /// <summary>
        /// 点击添加组合装按钮,多个货品
        /// </summary>
        [MouseClick("#btn_add_suite_multiple")]
        private void OnClickAddSuiteMult()
        {
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return;
            }

            //打开选择组合装页面 返回所选组合装信息suiteId
            GoodsSuiteSelectParams parms = new GoodsSuiteSelectParams();
            // In multiple mode the dialog returns parallel lists of suites and quantities.
            // `AddSuite` indexes the two lists together, so they must be the same length.
            parms.Multiple = true;
            parms.ShowSelectedSuite = true;
            parms.WithNumber = true;

            int rev = this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, parms);
            if (rev != IDOK)
            {
                return;
            }

            List<GoodsSuiteBriefInfo> suiteInfoList = parms.SuiteInfoList;
            List<decimal> numberList = parms.Numbers;
            AddSuite(suiteInfoList, numberList);
        }

        /// <summary>
        /// 添加组合装
        /// </summary>
        private void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList, List<decimal> numberList)
        {
            List<Row> errorList = new List<Row>();
            // Shared across all suites so that `AddSpec` can name any component that fails the
            // warehouse check.
            Dictionary<int, GoodsSpecBriefInfo> goodsSpecMap = new Dictionary<int, GoodsSpecBriefInfo>();
            int count = suiteInfoList.Count;
            for (int i = 0; i < count; i++)
            {
                int suiteId = suiteInfoList[i].SuiteId;
                string suiteName = suiteInfoList[i].SuiteName;
                List<int> specIds = new List<int>();
                List<decimal> specNums = new List<decimal>();
                List<bool> allowDefect = new List<bool>();
               
                if (suiteId > 0)
                {
                    //先查询选中的组合装详情
                    RowSet suiteDetailRows = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);
                    foreach (var row in suiteDetailRows)
                    {
                        int specId = row["spec_id"].ToInteger();
                        specIds.Add(specId);
                        specNums.Add(row["num"].ToDecimal() * numberList[i]); //组合装明细中货品数量是一个组合装中使用的货品数量,需要乘以组合装数量 
                        allowDefect.Add(false);
                        if (!goodsSpecMap.ContainsKey(specId))
                        {
                            goodsSpecMap.Add(specId, new GoodsSpecBriefInfo()
                            {
                                SpecId = specId,
                                GoodsName = row["goods_name"].ToString(),
                                SpecName = row["spec_name"].ToString()
                            });
                        }
                    }
                    List<Row> t = AddSpec(specIds, specNums, allowDefect, goodsSpecMap);
                    if (t.Count  > 0)
                    {
                        t.ForEach(o =>
                        {
                            // Treats the row values as the `string[]` that `RecordError` builds
                            // and prefixes the first cell in place; this relies on `AddSpec`
                            // creating its rows only through `RecordError`.
                            string[] v = (string[])(object)o.Values;
                            v[0] = "组合装名称：" + suiteName
                                   + "," + v[0];
                            errorList.Add(o);
                        });
                    }
                }
                else if (count == 1)
                {
                    Alert("请选择组合装");
                    return;
                }
            }
            totalGoodsCount();
            showErrorList(errorList);
        }

        /// <summary>
        /// 点击添加按钮
        /// </summary>
        [Click("#btn_add_goods")]
        private void OnClickAddSpec()
        {
            // Re-reads the warehouse from the select rather than trusting the field, then blocks
            // adding until a warehouse is chosen.
            warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                return;
            }

            StockSpecSelectParams param = new StockSpecSelectParams();
            param.Multiple = true;
            param.WarehouseId = warehouseId;
            param.WithNumber = true;

            int rev = this.DoModal<StockSpecSelectWindow, StockSpecSelectParams>(null, param);
            if (rev != IDOK)
            {
                return;
            }
            List<int> specIds = param.SpecIds;   //获取所添加的货品SpecId
            List<decimal> numArr = param.Numbers; //根据specId获得相应所选数量
            List<bool> defects = param.Defects;   //是否残次
            Dictionary<int, GoodsSpecBriefInfo> goodsSpecMap = new Dictionary<int, GoodsSpecBriefInfo>();
            // Maps spec ids to names so that `AddSpec` can word its "not in this warehouse"
            // errors. Every spec id passed to `AddSpec` must have an entry, because the indexer
            // throws otherwise.
            param.Details.ForEach(o =>
            {
                int specId = o["spec_id"].ToInteger();
                if (!goodsSpecMap.ContainsKey(specId))
                {
                    goodsSpecMap.Add(specId, new GoodsSpecBriefInfo()
                    {
                        SpecId = specId,
                        GoodsName = o["goods_name"].ToString(),
                        SpecName = o["spec_name"].ToString()
                    });
                }
            });
            List<Row> errorList = AddSpec(specIds, numArr, defects, goodsSpecMap);
            showErrorList(errorList);
        }
        /// <summary>
        /// Adds or merges one row per entry of the three parallel lists and returns the errors
        /// without showing them. Unless `allowSameGoods` is set, a row with the same spec and
        /// defect, including one marked deleted, is revived and gets the quantity added. Example: 4
        /// plus 2 gives 6, with num2 = 6 / unit_ratio. Otherwise a row is built from the template
        /// using warehouse-specific spec data. The last row touched is selected and the totals are
        /// refreshed only if any row changed.
        /// </summary>
        private List<Row> AddSpec(List<int> specIds, List<decimal> numArr, List<bool> defects, Dictionary<int, GoodsSpecBriefInfo> goodsSpecMap)
        {
            Element goodsList = Q("#goods_list");
            Element goodsTempTr = Q("#goods_list_temp > tr");
            List<Row> errorList = new List<Row>();
            Element selectTr = null;
            for (int i = 0; i < specIds.Count; i++)
            {
                int specId = specIds[i];
                int defect = defects[i].ToInteger();
                Element goodsExistsTr = null;
                if (!allowSameGoods)
                {
                    goodsExistsTr = goodsList.Q(string.Format("tr[data-spec_id={0}][data-defect={1}]", specId, defect));
                }
                
                if (goodsExistsTr == null)
                {
                    // 根据specId和warehouseId 获取货品信息,包含货品的成本数据
                    Row specInfo = DB.Row("wms.stockother.Out.getSpecForNewOrderAdapter", new object[] { warehouseId, specIds[i], defects[i] });
                    // No spec data for this warehouse means the goods do not belong to it; the
                    // entry is recorded as an error and skipped.
                    if (specInfo == null)
                    {
                        GoodsSpecBriefInfo specBriefInfo = goodsSpecMap[specId];
                        string goodsInfo = "货品名称:" + specBriefInfo.GoodsName + ",规格名称：" + specBriefInfo.SpecName;
                        RecordError(errorList, goodsInfo, "不是该仓库货品");
                        continue;
                    }
                    Element tr = goodsTempTr.Clone();
                    // Marks the row as changed and new so that the save treats it as a new detail
                    // line.
                    tr.AppendTo(goodsList, true).Bind(specInfo, string.Empty, "wms.stockother.Out.getSpecForNewOrderAdapter").SetAttr("changed", "1").SetAttr("new", 1);
                
                    string baseUnitName = tr.Field("base_unit_name").StringValue;
                    // Goods without an auxiliary unit get their ratio forced to 1.00 before num2
                    // is worked out from it.
                    if (baseUnitName == "无")
                    {
                        tr.Field("unit_id").SetState(ElementState.STATE_DISABLED, 0);
                        tr.Field("unit_ratio").SetValue("1.00");
                    }
                    tr.Field("num").SetValue(numArr[i].ToGoodsNum());
                    Element curTr = tr;
                    // num2 is num divided by the ratio. Example: 24 with a ratio of 12 gives 2.
                    tr.Field("num2").SetValue((numArr[i] / curTr.Field("unit_ratio").DecimalValue).ToGoodsTrimNum());
                    selectTr = tr;
                    SelectTableRow(tr);
                }
                else
                {
                    goodsExistsTr.RemoveAttr("deleted");
                    Element numEl = goodsExistsTr.Field("num");
                    decimal qty = numEl.DecimalValue + numArr[i];
                    decimal unitRatio = goodsExistsTr.Field("unit_ratio").DecimalValue;
                    numEl.SetValue(qty.ToGoodsNum());
                    goodsExistsTr.Field("num2").SetValue(qty / unitRatio);
                    selectTr = goodsExistsTr;
                    SelectTableRow(goodsExistsTr);
                }
            }
            if (selectTr != null)
            {
                goodsList.UnselectAll();
                selectTr.SetState(ElementState.STATE_CHECKED).ScrollToView();
                totalGoodsCount();
            }
            return errorList;
        }

        /// <summary>
        /// Shows the collected errors in a modal list with only a back button and plays the failure
        /// sound first. Nothing happens for an empty list, and the dialog result is ignored.
        /// </summary>
        private void showErrorList(List<Row> errorList)
        {
            if (errorList.Count > 0)
            {
                if (audio != null)
                {
                    audio.Play("f");
                }

                ErrorListParams errorListParms = new ErrorListParams();
                errorListParms.Title = "错误列表";
                errorListParms.Buttons = new CommonUtil.TupleList{
                    {"btn_break","返回"}
                    };
                errorListParms.Click = new Action<Window, string>((self, btn) =>
                {
                    unblockErrorHandle(self, btn);
                });
                errorListParms.Head = new TupleList{  { "goods_info", "货品信息" },
                                                       { "error_info", "错误原因" }};

                errorListParms.Rows = errorList;
                int rev = this.DoModal<ErrorListWindow, ErrorListParams>(null, errorListParms);
            }
        }

        /// <summary>
        /// Builds an error row with the goods_info and error_info columns that `showErrorList` uses
        /// as its head.
        /// </summary>
        private void RecordError(List<Row> errorList, string goodsInfo, string errorMsg)
        {
            string[] head = { "goods_info", "error_info" };
            string[] row = { goodsInfo, errorMsg };
            errorList.Add(new Row(head, row));
        }

        /// <summary>
        /// 条码扫描
        /// </summary>
        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            if (warehouseId == 0)
            {
                Alert("请选择出库仓库");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                return;
            }
            // The edit is cleared before the lookup so that the next scan starts empty whatever
            // the result.
            string barcode = Q("#edt_barcode").StringValue.Trim().ToString();
            Q("#edt_barcode").SetValue(string.Empty);
            if (string.IsNullOrEmpty(barcode))
            {
                if (Q("#use_alert_voice").BoolValue && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }
            // The lookup resolves the barcode to a spec id and a unit count; a barcode can stand
            // for more than one unit through `TargetNum`.
            GoodsBriefInfo infoBrief = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode);
            if (infoBrief == null)
            {
                Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                if (Q("#use_alert_voice").BoolValue && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }
            if (infoBrief.IsSuite)
            {
                Alert("暂不支持组合装");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                if (Q("#use_alert_voice").BoolValue && audio != null)
                {
                    audio.Play("f");
                }
                return;
            }
            int specId = infoBrief.TargetId;
            int scanNum = infoBrief.TargetNum;
            Element tr = null;
            // Row choice: a single live row with this spec is used as is. With several live rows
            // exactly one of them must be checked. With no live row, a deleted row with this spec
            // is revived. Only when none exists is a new row fetched from the DB.
            List<Element> trList = FindAll("#goods_list>tr:not([deleted])[data-spec_id=" + specId + "]");
            if (trList.Count == 1)
            {
                tr = trList[0];
            }
            else if (trList.Count > 1)  // 在列表里面 根据spce_id 和以往的数据查询
            {
                trList = trList.FindAll((e) => e.GetState(ElementState.STATE_CHECKED));

                if (trList.Count == 0)
                {
                    Alert("该货品在页面中存在多条，请选中要添加数量的行");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                    if (audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                if (trList.Count > 1)
                {
                    Alert("请不要同时选中多行货品");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                    if (audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                tr = trList[0];
            }
            else if (trList.Count == 0)
            {
                trList = FindAll("#goods_list>tr[deleted][data-spec_id=" + specId + "]");
                if (trList.Count >= 1)
                {
                    tr = trList[0];
                }
            }
            // New rows are fetched as non-defect goods. The quantity check runs with a null row,
            // so it only requires some available quantity.
            if (tr == null)
            {
                // 在表格里面没有找到该条码 则到数据库去查找
                Element goodsTempTr = Q("#goods_list_temp > tr").Clone();
                Row specInfo = DB.Row("wms.stockother.Out.getSpecForNewOrderAdapter", new object[] { warehouseId, specId, false });
                if (specInfo == null)
                {
                    Alert("选择货品不属于该仓库");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, 0);
                    return;
                }
                Element appendEle = goodsTempTr.AppendTo(Q("#goods_list"), true);
                appendEle.Bind(specInfo, string.Empty, "wms.stockother.Out.getSpecForNewOrderAdapter").SetAttr("rec_id", 0).SetAttr("data-spec_id", specId).SetAttr("changed", "1");
                this.specId = specId;
                // Takes the defect flag from the fetched spec so that the `noShowList` key in
                // `CheckStockoutNum` matches this goods.
                defect = specInfo["defect"].ToString();
                if (!CheckStockoutNum(tr,specInfo["goods_name"].ToString(),specInfo["avaliable_num"].ToDecimal()))
                {
                    return;
                }
                string baseUnitName = goodsTempTr.Field("base_unit_name").StringValue;
                if (baseUnitName == "无")
                {
                    goodsTempTr.Field("unit_id").SetState(ElementState.STATE_DISABLED, 0);
                    goodsTempTr.Field("unit_ratio").SetValue("1.00");
                }
                decimal unitRatio = goodsTempTr.Field("unit_ratio").DecimalValue;
                goodsTempTr.Q("[field=num]").SetValue(scanNum);
                goodsTempTr.Q("[field=num2]").SetValue(CommonUtil.ExtensionMethods.ToString(scanNum / unitRatio, 4));
                goodsTempTr.ScrollToView();
                SelectTableRow(goodsTempTr);
            }
            else
            {
                // The existing row is passed, so the check compares the row's available quantity
                // against the group total plus one.
                this.specId = specId;
                if (!CheckStockoutNum(tr,tr.Field("goods_name").StringValue, tr.Field("avaliable_num").DecimalValue))
                {
                    return;
                }
                Element numEl = tr.Field("num");
                decimal goodsNum = numEl.DecimalValue + scanNum;
                // A revived deleted row starts from the scanned count instead of its old quantity.
                // Example: an old 5 with a scan of 1 gives 1; a live row at 2 with a scan of 1
                // gives 3.
                if (tr.AttrExists("deleted"))
                {
                    goodsNum = scanNum;
                    tr.RemoveAttr("deleted");
                }
                numEl.SetValue(goodsNum.ToGoodsNum());
                decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
                tr.Field("num2").SetValue(goodsNum / unitRatio);
                tr.ScrollToView();
                SelectTableRow(tr);
                tr.SetAttr("changed", "1");
            }

            if (Q("#use_alert_voice").BoolValue && audio != null)
            {
                audio.Play("s");
            }
            totalGoodsCount();
        }

        /// <summary>
        /// Opens the position picker for the row that holds the clicked button and writes the
        /// chosen position number into that cell. For the position_no column it also stores
        /// position_id on the row and records the cell for apply-to-rows. The position's available
        /// quantity is fetched only when a real position was chosen and position input is on;
        /// otherwise it is set to 0.
        /// </summary>
        [Click(".btn_sel_pos")]
        protected void OnClickPositionSelect(Element e)
        {
            Element tp = e.SelectParent("td");
            if (tp == null)
            {
                return;
            }
            Element tr = tp.SelectParent("tr");
            if (tr == null)
            {
                return;
            }
            int specId = tr.GetData("spec_id", 0);
            bool defect = tr.GetData("defect", false);
            PositionSelectParams parms = new PositionSelectParams();
            parms.WarehouseId = warehouseId;
            parms.SpecId = specId;

            int rev = this.DoModal<PositionSelectWindow, PositionSelectParams>(null, parms);
            if (rev == IDOK)
            {
                Element edit = tp.Q("[field]");
                string field = edit.Attr("field");

                if (field == "position_no")
                {
                    tr.SetData("position_id", parms.PositionId);
                    lastChangeUid = tr.Field("position_no").UID;
                }
                edit.SetValue(parms.PositionNO);
                tr.SetAttr("changed", "1");

                if (parms.PositionId != 0 && showPositionInput)
                {
                    object avaliableNum = DB.Call("wms.StockSpec.queryPositionReserveNum", new object[] { warehouseId, specId, defect, parms.PositionId });
                    tr.Field("position_available_num").SetValue(avaliableNum);
                }
                else
                {
                    tr.Field("position_available_num").SetValue(0);
                }

            }
        }

        /// <summary>
        /// Assumes the button sits directly in a td inside the row, since it walks `Parent` twice.
        /// A batch that comes with a position also sets the row's position. A null expire date is
        /// stored as an empty data value.
        /// </summary>
        [Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            Element tp = e.Parent;
            if (tp == null)
            {
                return;
            }
            Element tr = tp.Parent;
            if (tr == null)
            {
                return;
            }
            // This local shadows the field and is re-read from the select, so the batch picker
            // always uses the warehouse currently shown.
            int warehouseId = Q("#warehouse_list").IntegerValue;
            string specNo = tr.Field("spec_no").StringValue;
            bool defect = tr.GetData("defect", 0).ToBool();
            StockBatchSelectParams parms = new StockBatchSelectParams()
            {
                WarehouseId = warehouseId,
                OtherBatch = false,
                SpecNo = specNo,
                Defect = defect
            };
            int rev = this.DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, parms);
            if (rev == IDOK)
            {
                tp.Q("[field='batch_no']").SetValue(parms.BatchNO);
                tr.SetData("batch_id", parms.BatchId).SetAttr("changed", "1");
                lastChangeUid = tr.Field("batch_no").UID;
                if (parms.PositionId != 0 && parms.PositionNo != null)
                {
                    tr.Field("position_no").SetValue(parms.PositionNo);
                    tr.SetData("position_id", parms.PositionId);
                    lastChangeUid = tr.Field("position_no").UID;
                }

                tr.Field("expire_date").SetValue(parms.ExpireDate);

                if (parms.ExpireDate == null)
                {
                    tr.SetData("expire_date", string.Empty);
                }
                else
                {
                    tr.SetData("expire_date", parms.ExpireDate);
                }
            }
        }

        [Click("#btn_apply_all")]
        void OnClickAppyall()
        {
            // Applies to every live data row; `OnApplySelected` limits the same work to checked
            // rows.
            string selector = "#goods_list>tr:not([deleted]):not(.header)";
            OnApply(selector);
        }

        /// <summary>
        /// 选中应用
        /// </summary>
        [MouseClick("#btn_apply_selected")]
        private void OnApplySelected()
        {
            string selector = "#goods_list>tr:checked:not(.header)";
            // `Q` returns null when no data row is checked.
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApply(selector);
        }

        /// <summary>
        /// Copies the value of the last edited cell (`lastChangeUid`) into the same field of every
        /// row the selector matches and marks those rows changed. Position and batch copies also
        /// carry over the hidden ids. For num, num2 and position_no the matching recompute handler
        /// then runs on each row, followed by the totals. A stale UID or a cell without a field
        /// attribute makes it return without doing anything.
        /// </summary>
        private void OnApply(string selector)
        {
            Element el = Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (el == null)
            {
                return;
            }
            string field = el.Attr("field");
            if (field == null)
            {
                return;
            }
            ForEach(o =>
            {
                o.SetValue(el.Value);
            }, string.Format("{0} [field={1}]", selector, field));
            ForEach(o => { o.SetAttr("changed", "1"); }, selector);
            if (field == "position_no")
            {
                int positionID = el.SelectParent("tr").GetData("position_id", 0);
                ForEach(o =>
                {
                    o.SetData("position_id", positionID);
                }, selector);
                ForEach(o => { o.SetAttr("changed", "1"); }, selector);
                ForEach(o =>
                {
                    // Each row gets its own reserve quantity for the shared position, because
                    // availability depends on each row's spec and defect.
                    if (positionID != 0 && showPositionInput)
                    {
                        object avaliableNum = DB.Call("wms.StockSpec.queryPositionReserveNum", new object[] { warehouseId, o.GetData("spec_id", 0).ToInteger(), o.GetData("defect", 0).ToBool(), positionID });
                        o.Field("position_available_num").SetValue(avaliableNum);
                    }
                    else
                    {
                        o.Field("position_available_num").SetValue(0);
                    }

                }, selector);
            }
            if (field == "batch_no")
            {
                int batchId = el.SelectParent("tr").GetData("batch_id", 0);
                ForEach(e =>
                {
                    e.SetData("batch_id", batchId);
                },selector);
            }
            // Picks the per-row follow-up for the copied field; other fields need no recompute.
            RowChangeNotify proc = null;
            switch (field)
            {
                case "num":
                    proc = OnEditNumChangeInfo;
                    break;
                case "num2":
                    proc = OnEditAuxNumChangeInfo;
                    break;
                case "position_no":
                    proc = OnClickPositionSelect;
                    break;
            }

            if (proc != null)
            {
                ForEach(element =>
                {
                    proc(element);
                }, selector);
                totalGoodsCount();
            }
        }

        /// <summary>
        /// Keeps exactly one checked row in the table and scrolls it into view. Several handlers
        /// rely on the checked state to decide which rows to act on.
        /// </summary>
        protected void SelectTableRow(Element tr)
        {
            if (tr == null)
                return;
            Element table = tr.SelectParent("table");
            table.UnselectAll();
            tr.SetState(ElementState.STATE_CHECKED);
            tr.ScrollToView();
        }

        [LostFocus("#goods_list td[field]")]
        protected void OnLostFocus(Element el)
        {
            // Any goods cell that loses focus becomes the source for the apply-to-rows buttons.
            lastChangeUid = el.UID;
        }

        /// <summary>
        /// 从货品列表中删除一条数据
        /// </summary>
        [DblClickTR("#goods_list")]
        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            Element goodsList = Q("#goods_list");
            Element tr = goodsList.Q("tr:checked");
            if (tr == null)
            {
                Alert("请选择要删除的记录");
                return;
            }

            if (!this.Confirm("确定从列表中删除?"))
            {
                return;
            }

            // Saved rows (a non-zero rec id) are only marked deleted and unchecked, so `SaveOrder`
            // later sends their ids as deletions and a rescan can revive them. Unsaved rows are
            // flagged and destroyed right away, after which the sequence numbers are rebuilt.
            goodsList.ForEach(element =>
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty, false).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    element.SetAttr("delayDeleted", 1, false);
                }

            }, "tr:not(.header):checked");
            Element root = goodsList;
            root.A(":root>tr[delayDeleted]").ForEach(o => o.Destroy(false, false));
            root.Update(true).Xcall("fix_seq");
            totalGoodsCount();
        }

        [GotFocus("#goods_list [delay_fill]")]
        [UpdatePopupUI("#goods_list [delay_fill]")]
        protected void OnLoadAuxUnit(Element e)
        {

            // Fills the unit dropdown lazily with the units that belong to this row's base unit.
            int rowBaseUnitId = e.SelectParent("tr").GetData("base_unit_id", 0);
            e.FillDelay(rowBaseUnitId);
        }
        /// <summary>
        /// 辅单位下拉列表改变时，重新计算数量
        /// </summary>
        [SelectChanged("[field='unit_id']")]
        protected void OnChangeUnit(Element e)
        {
            Element curTr = e.SelectParent("tr");
            // Asks the DB for the new unit's ratio to the base unit, then recomputes num2 from the
            // unchanged base quantity. Example: num 24 with ratio 12 gives num2 2.
            Object unitRatio = DB.Call("setting.MeasureUnit.getBaseRatio", curTr.Field("unit_id").IntegerValue);
            decimal qty = curTr.Field("num").DecimalValue;
            decimal auxQty = qty / unitRatio.ToDecimal();
            curTr.Field("num2").SetValue(auxQty.ToGoodsTrimNum());
            curTr.Field("unit_ratio").SetValue(unitRatio);
        }

        [EditValueChanged("[field='expire_date'],#goods_list edit[field='remark']")]
        [SelectChanged("[field='expire_date']")]
        protected void OnEditChange(Element e)
        {
            // Records the cell for apply-to-rows and mirrors the edited value into the parent's
            // expire_date data, which the import matching and the save read.
            lastChangeUid = e.UID;
            e.Parent.SetData("expire_date", e.Value);
        }


        [EditValueChanged("[field='num']")]
        protected void OnEditNumChange(Element e)
        {
            OnEditNumChangeInfo(e);
            totalGoodsCount();
        }

        /// <summary>
        /// Keeps num2 equal to num divided by unit_ratio. Cells marked invalid are skipped so a
        /// half-typed value does not spread. `OnApply` also calls this for each row it updates.
        /// </summary>
        private void OnEditNumChangeInfo(Element e)
        {
            Element curTr = e.SelectParent("tr");
            if (curTr.Exists("td[field='num'][invalid]"))
            {
                return;
            }
            decimal qty = curTr.Field("num").DecimalValue;
            curTr.Field("num2").SetValue(qty / curTr.Field("unit_ratio").DecimalValue);
            lastChangeUid = e.UID;
        }

        [EditValueChanged("[field='num2']")]
        protected void OnEditAuxNumChange(Element e)
        {
            OnEditAuxNumChangeInfo(e);
            totalGoodsCount();
        }
        private void OnEditAuxNumChangeInfo(Element e)
        {
            Element curTr = e.SelectParent("tr");
            if (curTr.Exists("td[field='num2'][invalid]"))
            {
                return;
            }
            // A zero ratio is treated as 1 so the quantity never collapses to 0. Example: num2 2
            // with ratio 12 gives num 24.
            decimal unitRatio = curTr.Field("unit_ratio").DecimalValue;
            if (unitRatio == 0)
            {
                unitRatio = 1;
            }
            decimal auxQty = curTr.Field("num2").DecimalValue;
            decimal qty = auxQty * unitRatio;
            curTr.Field("num").SetValue(qty.ToGoodsNum());
            lastChangeUid = e.UID;
        }
        /// <summary>
        /// 点击保存按钮
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Saves without submitting. When the window was opened with args it also closes with
            // IDOK; the reload then shows the stored order, including the id assigned by an
            // insert.
            if (!SaveOrder(false))
            {
                return;
            }
            if (args != null)
            {
                EndDialog(IDOK);
            }
            LoadStockOtherOutOrder();
        }
        [Click("#btn_release_num")]
        public void OnReleaseNum()
        {
            // The reservation dialog opens only after the order has been saved.
            if (!SaveOrder(false,false))
            {
                return;
            }
            LoadStockOtherOutOrder();

            AvailableNumExtractReserveParams param = new AvailableNumExtractReserveParams();
            param.orderId = stockOutId;
            param.orderType = 21;
            // Passes the saved order id with order type 21, the same code `OnLoad` looks for in
            // the reserve config.
            this.DoModal<AvailableNumExtractReserveWindow, AvailableNumExtractReserveParams>(null, param, null);
        }

        /// <summary>
        /// 点击提交按钮
        /// </summary>
        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            // After a successful submit the form is reset, so the next save starts a new order.
            if (!SaveOrder(true))
            {
                return;
            }
            if (args != null)
            {
                EndDialog(IDOK);
            }
            OnReset();
        }

        /// <summary>
        /// Returns false on any validation failure or when the user backs out of the error list.
        /// Order of checks: a warehouse is set, no num cell is invalid, every live row's num
        /// converts to a positive integer. Then header and rows are collected, availability errors
        /// are gathered, and only after all that is the insert or update called. `alertMessage`
        /// false suppresses the success message for callers that go straight into another dialog.
        /// </summary>
        private bool SaveOrder(bool submit, bool alertMessage=true)
        {
            if (warehouseId == 0)
            {
                Alert("请指定仓库");
                return false;
            }

            Element goodsList = Q("#goods_list");
            if (goodsList.Exists("td[field='num'][invalid]"))
            {
                Alert("出库货品相关数据录入不是有效数字");
                 return false;
            }
            List<Element> nums = goodsList.A("#goods_list > tr:not([deleted]) > td[field='num']");
            foreach (var tr in nums)
            {
                if (tr.GetValue().ToInteger() <= 0)
                {
                    Alert("请输入有效的数量!");
                    return false;
                }
            }
            Element infoForm = Q("#stock_other_out_info");
            Dictionary<string, object> stockOtherOut = infoForm.Fields(false, "warehouse_id", "reason_id", "flag_id",
                                                                       "logistics_id", "logistics_no", "receiver_name",
                                                                       "receiver_mobile", "receiver_province", "receiver_city",
                                                                       "receiver_district", "receiver_address", "prop1",
                                                                       "prop2", "prop3", "prop4", "prop5","prop6","remark");



            List<Row> errorList = new List<Row>();
            List<Dictionary<string, object>> newSpecList = new List<Dictionary<string, object>>();
            List<int> deletedIdList = new List<int>();
            // Every row, deleted ones included, is checked against its spec/defect group total, so
            // a group of two over-quantity rows reports the same goods twice.
            foreach (Element ele in Q("#goods_list").Rows())
            {
                decimal sumNum =  getSumNum(ele.GetData("spec_id", 0), ele.GetData("defect", 0));
                decimal avaliableNum = ele.Q("td[field='avaliable_num']").DecimalValue;
                if (avaliableNum < sumNum)
                {
                    string[] head = { "goods_name", "error" };
                    string[] row = { ele.Q("td[field='goods_name']").StringValue, "出库量大于可出库量" };
                    Row errorInfo = new Row(head, row);
                    errorList.Add(errorInfo);
                }
                decimal positionAvaliableNum = ele.Q("td[field='position_available_num']").DecimalValue;
                int positionID = (ele.GetData("position_id", 0)).ToInteger();
                // The position check runs only when position input is on and the row has a
                // position.
                if (positionAvaliableNum < sumNum && showPositionInput && positionID !=0)
                {
                    string[] head = { "goods_name", "error" };
                    string[] row = { ele.Q("td[field='goods_name']").StringValue, "出库量大于货位库存可用量" };
                    Row errorInfo = new Row(head, row);
                    errorList.Add(errorInfo);
                }
                // Live rows are sent in full. Deleted rows send only their rec id, and unsaved
                // rows were already destroyed when they were deleted.
                if (!ele.AttrExists("deleted"))
                {
                    ele.RemoveAttr("data-expire_date");
                    Dictionary<string, object> spec = ele.Fields(true, "rec_id", "spec_id", "defect", "num", "price", "num2", "base_unit_id","unit_id", "unit_ratio","position_id","batch_id","expire_date", "remark");
                    newSpecList.Add(spec);
                    
                }
                else
                {
                    deletedIdList.Add(ele.RecId());
                }
            }
            if (errorList.Count > 0)
            {
                ErrorListParams parms = new ErrorListParams()
                {
                    Title = "列表",
                    Buttons = new CommonUtil.TupleList{
                    {"stock_other_out_btn_continue","继续"},
                    {"btn_break","返回"}
                    },
                    Click = new Action<Window, string>((self, btn) =>
                    {
                        unblockErrorHandle(self, btn);
                    }),
                    Head = new TupleList{  { "goods_name", "货品名称" },
                                                       { "error", "错误原因" }},
                    Rows = errorList
                };
                int rev = this.DoModal<ErrorListWindow, ErrorListParams>(null, parms);
                // Only the continue button returns IDOK; any other way out of the dialog stops the
                // save.
                if (rev != IDOK)
                {
                    return false;
                }
            }
            if (stockOutId == 0)
            {
                // The insert returns the new order id; keeping it turns later saves into updates.
                stockOutId = DB.Call("wms.stockother.Out.insert", new object[] { stockOtherOut, newSpecList, submit }).ToInteger();
            }
            else
            {
                stockOtherOut["rec_id"] = stockOutId;
                DB.Call("wms.stockother.Out.update", new object[] { stockOtherOut, newSpecList, deletedIdList, submit });
            }
            if (alertMessage)
            {
                Alert(submit ? "提交成功" : "保存成功");
            }

            return true;
        }

        /// <summary>
        /// 点击重置按钮
        /// </summary>
        [Click("#btn_reset")]
        protected void OnReset()
        {
            // A zero id makes the next save insert a new order.
            stockOutId = 0;

            ForEach(e =>
            {
                e.SetState(0, ElementState.STATE_DISABLED);
            }, "div.tool >div:not(.tool),btn:not(#btn_reset)");

            ForEach(e =>
            {
                e.SetValue(string.Empty);
            },"#stock_other_out_info widget");

            ForEach(e =>
            {
                e.SetValue(string.Empty);
            }, "#stock_other_out_info edit");

            
            // Restores the default warehouse from local config and unlocks the select, which stays
            // locked while an order is loaded.
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("stock_other_out_warehouse_id", 0));
            warehouseId = Q("#warehouse_list").IntegerValue;
            Q("#warehouse_list").SetState(0, ElementState.STATE_DISABLED);
            // Clears every table except the `.temp` template, which the add paths clone rows from.
            Q("table:not(.temp)").ListViewClear();
            noShowList.Clear();
            totalGoodsCount();
        }

        /// <summary>
        /// 弹出添加原因类型窗口
        /// </summary>
        [Click("#btn_add_reason_type")]
        private void OnClickAddReasonType()
        {
            this.DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.OTHER_STOCKOUT);
            // Reloads the reason list so a type added in the dialog can be picked at once.
            Q("#stockout_reason").DbRefresh();
        }

        /// <summary>
        /// 添加旗标按钮
        /// </summary>
        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCK_OTHER_OUT);
            Q("#stock_other_flag").DbRefresh();
        }

        /// <summary>
        /// 加载其它出库单数据
        /// </summary>
        protected void LoadStockOtherOutOrder()
        {
            // Rebinds the header and rows from the DB using `stockOutId`, then locks the warehouse
            // select because a saved order keeps its warehouse.
            Q("#stock_other_out_info").DbBind("wms.stockother.Out.get", stockOutId);
            Q("#goods_list").DbBind("wms.stockother.Out.getDetailAdapter", stockOutId);
            Q("#warehouse_list").SetState(ElementState.STATE_DISABLED, 0);
            totalGoodsCount();
        }

        private void OnImportGoods(Element btn)
        {
            // The import writes straight into the saved order by `stockOutId`, so the order is
            // saved first. It is reloaded whatever the import result, to show the rows now on the
            // server.
            if (Confirm("需要先保存业务单才可导入，是否立即保存？"))
            {
                if (!SaveOrder(false, true))  //保存出错，立刻跳转
                {
                    return;
                }

                bool rev = Q("[import_code=stock_other_out_goods]").DirectImport("wms.stockother.Out.importStockOtherGoods", stockOutId);
                LoadStockOtherOutOrder();  //导入成功后，重新加载当前数据
                if (!rev)
                {
                    return;
                }
            }
        }

        /// <summary>
        /// 导入货品
        /// </summary>
        [Click("[import_code='stock_other_out_goods'] button")]
        private void OnImportGoodsNew(Element btn)
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            if (warehouseId == 0)
            {
                Alert("请选择仓库");
                return;
            }
            // The import is checked against the chosen warehouse. A null result means nothing was
            // imported, so the method returns.
            RowSet specRows = Q("[import_code=stock_other_out_goods]").importQuery("wms.stockother.Out.importOtherOutGoodsNew", new object[] { warehouseId });
            if (specRows == null)
            {
                return;
            }
            List<Row> errorRows = new List<Row>();
            List<Row> resultRows = new List<Row>();
            foreach (Row row in specRows)
            {
                // A row with a non-empty error_message failed to import; the others are applied.
                if (!row["error_message"].ToString().Equals(string.Empty))
                {
                    errorRows.Add(row);
                }
                else
                {
                    resultRows.Add(row);
                }
            }
            if (errorRows.Count > 0)
            {
                // The failures are shown in a non-modal window kept in `errorWin`, so they stay
                // visible while the user decides whether to import the valid rows.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "货品导入失败原因",
                    Head = new TupleList{  { "spec_no", "商家编码" },
                                                       { "error_message", "失败原因" }},
                    Rows = errorRows
                });
                if (!Confirm("导入数据存在错误，是否继续导入正确的部分？"))
                {
                    return;
                }
            }

            if (resultRows.Count == 0)
            {
                return;
            }

            Element goodsTempTr = Q("#goods_list_temp > tr");
            Element goodsList = Q("#goods_list");
            foreach (Row rRow in resultRows)
            {
                int specId = rRow["spec_id"].ToInteger();
                object batchId = rRow["batch_id"];
                object expireDate = rRow["expire_date_str"];
                object positionId = rRow["position_id"];
                object defect=rRow["defect"];
                Element tr = null;
                // With same-goods rows allowed, a row matches only on spec, defect, batch,
                // position and expire date. Otherwise spec and defect alone select the row to
                // overwrite.
                if (allowSameGoods)
                {
                    tr = goodsList.Q(string.Format("tr[data-spec_id='{0}'][data-defect='{1}'][data-batch_id='{2}'][data-position_id='{3}'][data-expire_date='{4}']", specId, defect, batchId, positionId, expireDate));
                }
                else
                {
                    tr = goodsList.Q(string.Format("tr[data-spec_id='{0}'][data-defect='{1}']", specId,defect));
                }
                    
                if (tr != null)
                {
                    Element numEl = tr.Field("num");
                    // An imported quantity replaces the row's quantity instead of adding to it;
                    // num2 is then worked out from the row's current ratio.
                    decimal qty = rRow["num"].ToDecimal();
                    decimal unitRatio = tr.Field("unit_ratio").DecimalValue;
                    numEl.SetValue(qty.ToGoodsNum());
                    decimal price = rRow["price"].ToDecimal();
                    tr.Field("price").SetValue(price);
                    tr.Field("num2").SetValue((qty / unitRatio).ToGoodsTrimNum());
                    tr.SetData("position_id", rRow["position_id"]);
                    tr.Field("position_no").SetValue(rRow["position_no"]);
                    tr.Field("remark").SetValue(rRow["remark"]);
                    tr.SetData("batch_id", batchId);
                    tr.Field("expire_date").SetValue(expireDate);
                    tr.SetData("expire_date", expireDate);
                }
                else
                {
                    Element newTr = goodsTempTr.Clone();
                    newTr.AppendTo(goodsList, true).Bind(rRow, string.Empty, "wms.stockother.Out.getSpecForNewOrderAdapter").SetAttr("rec_id", 0).SetAttr("data-spec_id", specId).SetAttr("changed", "1");
                    newTr.SetData("position_id", positionId);
                    // The defect column shows the yes/no text from `Session.Transform`, while
                    // data-defect keeps the raw value used by the matching selectors.
                    newTr.Field("defect").SetValue(Session.Transform("yes_no", defect));
                    newTr.SetData("defect", defect);
                    //若存在相同的SpceId，批次号不同，传入相应批次号
                    newTr.SetData("batch_id", batchId);
                    newTr.SetData("expire_date", expireDate);
                }
            }
            totalGoodsCount();
        }

        /// <summary>
        /// 复制一行
        /// </summary>
        [Command("#menu_copy_goods")]
        protected void OnCopyAddSpec()
        {
            // Copying makes a second row for the same goods, so it is refused unless same-goods
            // rows are allowed.
            if(!allowSameGoods)
            {
                Alert("同一货品不允许多行");
                return;
            }
            Element goodsCopyTr = Q("#goods_list>tr:checked");
            if (goodsCopyTr == null)
            {
                Alert("请选择复制的货品");
                return;
            }
            Element goodsList = Q("#goods_list");
            Element newGoodsTr = goodsCopyTr.Clone();
            goodsList.Insert(newGoodsTr, goodsCopyTr.Index + 1,true);
            // A rec id of 0 makes the copy save as a new line. Its quantities start at 0 and its
            // unit matches the source row.
            newGoodsTr.SetAttr("rec_id", 0).SetAttr("changed",1);
            newGoodsTr.Field("num").SetValue(0.ToGoodsNum());
            newGoodsTr.Field("num2").SetValue(0.ToGoodsTrimNum());
            newGoodsTr.Field("unit_id").SetValue(goodsCopyTr.Field("unit_id").IntegerValue);
            SelectTableRow(newGoodsTr);
            totalGoodsCount();
        }

        /// <summary>
        /// 复制库存数量
        /// </summary>
        [Click("#btn_copy_stock")]
        private void OnClickCopyStock()
        {
            foreach (Element ele in Q("#goods_list").Rows())
            {
                // Sets every row's quantity to its stock quantity and recomputes num2 through the
                // row's ratio. The two buttons that follow do the same with available and
                // available-to-send quantities.
                ele.Field("num").SetValue(ele.Field("stock_num").Value);
                ele.Field("num2").SetValue((ele.Field("num").Value.ToDecimal() / ele.Field("unit_ratio").Value.ToDecimal()).ToGoodsTrimNum());
            }
            totalGoodsCount();
        }

        [MouseClick("#opt_copy_avaliable")]
        private void OnClickCopyAvaliableStock()
        {
            foreach (Element ele in Q("#goods_list").Rows())
            {
                ele.Field("num").SetValue(ele.Field("avaliable_num").Value);
                ele.Field("num2").SetValue((ele.Field("num").Value.ToDecimal() / ele.Field("unit_ratio").Value.ToDecimal()).ToGoodsTrimNum());
            }
            totalGoodsCount();
        }
        [MouseClick("#opt_available_send")]
        private void onClickCopyAvailableSend()
        {
            foreach (Element ele in Q("#goods_list").Rows())
            {
                ele.Field("num").SetValue(ele.Field("available_send_num").Value);
                ele.Field("num2").SetValue((ele.Field("num").Value.ToDecimal() / ele.Field("unit_ratio").Value.ToDecimal()).ToGoodsTrimNum());
            }
            totalGoodsCount();
        }

        [MouseClick("#zone_popup > option[data-zone_id]")]
        void OnClickUseDefaultPosition(Element btn)
        {
            // Each zone entry carries its zone id as data. A 0 means the entry was built without
            // an id, so the user is asked to reload.
            int zoneId = btn.GetData("zone_id", 0);
            if (zoneId == 0)
            {
                Alert("货区信息异常，请重新加载单据");
                return;
            }
            if (!this.Confirm("确定将所有出库货位都设置成默认货位吗?"))
            {
                return;
            }
            List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();
            // Clears every row's position first, so rows that get no default from the DB end up
            // empty and are then painted pink.
            foreach (Element element in Q("#goods_list").Rows())
            {
                Dictionary<string, object> goods = element.Fields(true, "spec_id", "defect");
                specList.Add(goods);
                element.SetData("position_id", 0).SetAttr("changed", string.Empty);
                element.Field("position_no").SetValue(string.Empty);

            }
            // The DB returns one default position per spec/defect in the zone. Each result is
            // applied to every row with that spec and matching defect.
            RowSet defaultPosList = DB.Rows("wms.PositionCapacity.getDefaultPosition", warehouseId, zoneId, specList);
            foreach (Row defaultRow in defaultPosList)
            {
                int defaultSpecId = (int)defaultRow["spec_id"];
                bool defect = defaultRow["defect"].ToBool();
                int defaultPositionId = (int)defaultRow["position_id"];
                string defaultPositionNo = (string)defaultRow["position_no"];
                Q("#goods_list").ForEach(
                    tr =>
                    {
                        if (tr.GetData("defect",false) == defect)
                        {
                            tr.SetData("position_id", defaultPositionId);
                            tr.Field("position_no").SetValue(defaultPositionNo);
                            tr.SetAttr("changed", "1");
                        }
                    }, string.Format("[data-spec_id={0}]", defaultSpecId));
            }
            // 没查询到默认货位的标红
            foreach (Element element in Q("#goods_list").Rows())
            {
                string position_no = element.Field("position_no").StringValue;
                if (string.IsNullOrEmpty(position_no))
                {
                    element.Q(".position_no").SetStyleAttr("background-color", "#FFB5C5");
                }
                else
                {
                    element.Q(".position_no").SetStyleAttr("background-color", "transparent");
                }
            }
        }

        [Command("#zone_mnu>li[data-zone_id]")]
        void OnUseDefaultPositionMnu(Element e)
        {
            int zoneId = e.GetData("zone_id", 0);
            if (zoneId == 0)
            {
                Alert("货区信息异常，请重新加载单据");
                return;
            }
            if (!this.Confirm("确定将所选择的出库货位都设置成默认货位吗?"))
            {
                return;
            }
            List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();

            // Unlike the popup version, this works only on checked rows, although the highlighting
            // pass afterwards still goes over all rows.
            Element checkRows = Q("#goods_list > tr:checked");
            if (checkRows == null)
            {
                Alert("请选择货品!");
                return;
            }
            ForEach(element =>
            {
                Dictionary<string, object> goods = element.Fields(true, "spec_id", "defect");
                specList.Add(goods);
                element.SetData("position_id", 0).SetAttr("changed", "1");
                element.Field("position_no").SetValue(string.Empty);

            }, "#goods_list > tr:checked:not(.header)");
            RowSet defaultPosList = DB.Rows("wms.PositionCapacity.getDefaultPosition", warehouseId, zoneId, specList);
            foreach (Row defaultRow in defaultPosList)
            {
                int defaultSpecId = (int)defaultRow["spec_id"];
                bool defect = defaultRow["defect"].ToBool();
                int defaultPositionId = (int)defaultRow["position_id"];
                string defaultPositionNo = (string)defaultRow["position_no"];
                Q("#goods_list").ForEach(
                    tr =>
                    {
                        if (tr.GetData("defect",false)==defect)
                        {
                            tr.SetData("position_id", defaultPositionId);
                            tr.Field("position_no").SetValue(defaultPositionNo);
                            tr.SetAttr("changed", "1");
                        }
                    }, string.Format("[data-spec_id={0}]", defaultSpecId));
            }
            // 没查询到默认货位的标红
            foreach (Element element in Q("#goods_list").Rows())
            {
                string position_no = element.Field("position_no").StringValue;
                if (string.IsNullOrEmpty(position_no))
                {
                    element.Q(".position_no").SetStyleAttr("background-color", "#FFB5C5");
                }
                else
                {
                    element.Q(".position_no").SetStyleAttr("background-color", "transparent");
                }
            }
        }
        [MouseClick("#btn_clear_position")]
        void OnClickNoShelveUp()
        {
            if (!this.Confirm("确定清除所有出库货位吗?"))
            {
                return;
            }
            // Clears the position of every row and its highlight and marks each row changed, so
            // the removal is saved.
            foreach (Element element in Q("#goods_list").Rows())
            {
                element.SetData("position_id", 0);
                element.Field("position_no").SetValue(string.Empty);
                element.Q(".position_no").SetStyleAttr("background-color", "transparent");
                element.SetAttr("changed", "1");
            }
        }

        [MouseClick("#btn_clear_color")]
        void OnClickClearColorFlag()
        {
            if (!this.Confirm("确定清空所有货位的颜色标记？"))
            {
                return;
            }
            foreach (Element element in Q("#goods_list").Rows())
            {
                element.Q(".position_no").SetStyleAttr("background-color","transparent");
            }
        }

        [Command("#mnu_clear_position")]
        void OnClickMnuNoShelveUp()
        {
            if (!this.Confirm("确定清除所选入库货位吗？"))
            {
                return;
            }
            // Clears only the checked rows' positions and highlights.
            ForEach(element =>
            {
                element.SetData("position_id", 0);
                element.Field("position_no").SetValue(string.Empty);
                element.Q(".position_no").SetStyleAttr("background-color", "transparent");
                element.SetAttr("changed", string.Empty);
            }, "#goods_list > tr:checked:not(.header)");
        }

        [Command("#mnu_clear_color")]
        void OnClickMnuClearColorFlag()
        {
            if (!this.Confirm("确定清除所选货位的颜色标记？"))
            {
                return;
            }
            ForEach(element =>
            {
                element.Q(".position_no").SetStyleAttr("background-color","transparent");
            }, "#goods_list > tr:checked:not(.header)");
        }
        /// <summary>
        /// Rebuilds the zone entries of the default-position popup and context menu. The first
        /// `fixedrows` entries of each are static and kept; the rest are destroyed. Example:
        /// fixedrows 1 with three options keeps the first and removes two. A warehouse of 0 leaves
        /// only the static entries; otherwise one entry per zone is added to both.
        /// </summary>
        protected void refZone(int warehouseId)
        {
            Element popup = Q("#zone_popup");
            Element mnu = Q("#zone_mnu");
            if (popup == null || mnu == null)
            {
                return;
            }
            int fixedrows = popup.AttrInt("fixedrows");
            popup.A("option").ForEach(
                element=>
                {
                    if (fixedrows > 0)
                    {
                        fixedrows--;
                        return;
                    }
                    element.Destroy(true, true);
                });

            int fixedrowsMnu = mnu.AttrInt("fixedrows");
            mnu.A("li").ForEach(
                element =>
                {
                    if (fixedrowsMnu > 0)
                    {
                        fixedrowsMnu--;
                        return;
                    }
                    element.Destroy(true, true);
                });

            if (warehouseId == 0)
            {
                return;
            }
            RowSet warehousePositions = DB.Rows("setting.WarehousePosition.getZoneList", new object[] { warehouseId });
            foreach (Row warehousePos in warehousePositions)
            {
                Element opt = new Element("option").SetData("zone_id", (int)warehousePos["zone_id"]).SetText("使用 "+warehousePos["zone_no"]+" 的默认货位");
                popup.Append(opt);
                Element liOpt = new Element("li").SetData("zone_id", (int)warehousePos["zone_id"]).SetText("使用 " + warehousePos["zone_no"] + " 的默认货位");
                mnu.Append(liOpt);
            }
        }

        [ButtonStateChanged("#ignore_check_stockout_num")]
         void OnChangeCheckStockoutNumCfg(Element e)
         {
             // Turning the check back on clears the skipped pairs so that warnings dismissed
             // earlier show again. The setting is persisted for the next window.
             ignoreCheckStockoutNum=e.BoolValue;
             if(!ignoreCheckStockoutNum)
             {
                 noShowList.Clear();
             }
             LDB.Cfg["ignore_check_stockout_num"] = ignoreCheckStockoutNum;
         }

        /// <summary>
        /// Signature shared by the per-row recompute handlers that `OnApply` picks by field name.
        /// </summary>
        protected delegate void RowChangeNotify(Element el);
    }
}
