/*
 * Runs a popup window for drafting, editing and submitting an "other" stock-in order, made of a
 * header form and a goods table. Goods enter the table from the spec picker, the suite picker,
 * barcode scans, copying a checked row or import. Each new row is cloned from a hidden template
 * row and bound to a database adapter. The base quantity num and the auxiliary quantity num2 are
 * kept linked through unit_ratio, and most edits end with totalGoodsCount refreshing the footer
 * sum. The fields warehouseId, stockInId and lastChangeUid are shared state: goods cannot be added
 * or saved without a warehouse, stockInId decides whether SaveOrder creates or updates, and
 * lastChangeUid lets the apply buttons copy the last edited cell into other rows.
 */
using System;
using System.Collections.Generic;
using System.Collections;

using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// The int argument of BaseWindow arrives as args. OnLoad treats a positive value as the id of
    /// an existing order to open, and any other value as a blank new order.
    /// </summary>
    [WindowAttribute(View = "stock/stock_other/stock_other_in.html", Title = "其它入库业务开单", Style = Style.WS_POPUP | Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX, Width = 1200, Height = 640)]
    public class StockOtherInWindow : BaseWindow<int>
    {
        /// <summary>
        /// It is only closed here, with EndDialog(1) in OnUnload, when it is not null.
        /// </summary>
        private ErrorListWindow errorWin = null;
        /// <summary>
        /// It is loaded in OnLoad. Scans play "s" on success and "f" on failure, and every use
        /// checks it for null first.
        /// </summary>
        private WaveOut audio;
        /// <summary>
        /// Zero means the order has not been saved yet. SaveOrder stores the id returned by create,
        /// so later saves call update instead, and OnReset sets it back to zero.
        /// </summary>
        private int stockInId = 0;                   //其它入库单Id
        /// <summary>
        /// It is read from #warehouse_list on load, on every selection change and on reset. While
        /// it is zero, adding goods, scanning and saving all stop with an alert.
        /// </summary>
        private int warehouseId = 0;                 //发货仓库
        /// <summary>
        /// OnApply resolves this UID back to an element and copies that element's value into the
        /// same field of other rows.
        /// </summary>
        private uint lastChangeUid = 0;              //最近修改属性的UID
        /// <summary>
        /// It comes from the "stockin_same_goods" setting. When false, AddSpec adds quantities to
        /// an existing row with the same spec instead of creating a second row, and row copying is
        /// refused.
        /// </summary>
        protected bool allowSameGoods = false;

        public StockOtherInWindow() { }

        protected override void OnLoad()
        {
            // Custom header property labels are loaded before any binding, so the #prop fields
            // show their configured names.
            ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_OTHER_IN_ORDER, string.Empty, "#prop", string.Empty);
            audio = ControlUtils.LoadStdWave(this, "sf");

            // The detail adapter is attached before any DbBind below, so the goods table knows its
            // column layout even for a new, empty order.
            Q("#goods_list").Xcall("attach", "wms.stockother.InQuery.getDetailAdapter");

            // Picture display is a local setting that defaults to false. When it is off, the nopic
            // attribute on body hides the pictures, and OnShowPic toggles and saves this choice
            // later.
            bool showPic = LDB.Cfg.Get("stockotherin_goodspic_show", false);
            if (!showPic)
            {
                Q("body").SetAttr("nopic", "true", true);
            }
            if (null != Q("#show_pic"))
            {
                Q("#show_pic").ChangeState(showPic, ElementState.STATE_CHECKED, true);
            }

            Q(".div_not_show").SetStyleAttr("display", "block", true);

            allowSameGoods = DB.Cfg.Get("stockin_same_goods", false);
            // This branch runs only when an existing order id was passed in. It shows and disables
            // the .edit_not_show fields, hides reset, and binds the header and detail rows from
            // the database.
            if (args > 0)
            {
                ForEach(it => it.SetStyleAttr("display", "block", true)
                    .SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true), ".edit_not_show");
                Q("#btn_reset").SetStyleAttr("display", "none", true);
                Q("#stock_other_in_info").DbBind("wms.stockother.InQuery.get", args);
                Q("#goods_list").DbBind("wms.stockother.InQuery.getDetailAdapter", args);

                // The header is fetched again here only to read its status, because the bound form
                // does not expose it directly.
                IDictionary<string, object> data = (IDictionary<string, object>)DB.Call("wms.stockother.InQuery.get", args);
                int stockInStatus = (int)data["status"];
                // Any status above 1 locks the whole form. Every edit, widget, row and button is
                // disabled and the .div_not_show area is hidden again.
                if (stockInStatus > 1)   //不是草稿状态的单据
                {
                    Q(".div_not_show").SetStyleAttr("display", "none", true);
                    ForEach(it => it.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true), "edit,widget,tr,btn");
                }
                if (stockInStatus == 1)  //草稿状态的单据
                {
                    // For drafts, rows whose base unit name is "无" get their unit picker disabled
                    // and a ratio of 1.00. This matches the setup of newly added rows, so num and
                    // num2 stay equal on those rows.
                    foreach (Element el in Q("#goods_list").Rows())
                    {
                        string unitName = el.Field("base_unit_name").StringValue;
                        if (unitName == "无")
                        {
                            el.Field("unit_id").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                            el.Field("unit_ratio").SetValue("1.00");
                        }
                    }
                }
                // The loaded id is stored so that Save sends an update instead of creating a
                // duplicate order.
                stockInId = args;
                totalGoodsCount();
                this.Maximize();
            }

            // The value is read after binding, so the warehouse of an existing order, or one
            // filled in by default, becomes the current warehouse.
            warehouseId = Q("#warehouse_list").IntegerValue; //可能默认仓库填充
        }

        /// <summary>
        /// Releases the sound player and closes the error list window if either one exists.
        /// </summary>
        protected override void OnUnload()
        {
            if (audio != null)
            {
                audio.Close();
            }
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        [Click("#sel_prop6")]
        private void OnClickGoodsProp6()
        {
            // The control's value is a comma-separated list of option texts. Each text is mapped
            // to its option value through a text-to-value dictionary, and that option is then
            // checked. For example, the value "A,B" with options A=1, B=2 and C=3 checks options 1
            // and 2. Texts that match no option are ignored. Two options with the same text would
            // make Dictionary.Add throw.
            string goodsProp = Q("#sel_prop6").StringValue;
            string[] goodsPropArr = goodsProp.Split(',');
            Dictionary<string, int> propDic = new Dictionary<string, int>();
            Q("#sel_prop6").ForEach(element =>
            {
                string optionText = element.GetText();
                int value = element.AttrInt("value");
                propDic.Add(optionText, value);
            }, "popup[type=select] option");
            foreach (string propText in goodsPropArr)
            {
                if (propDic.ContainsKey(propText))
                {
                    int value = propDic[propText];
                    Element elOption = Q(String.Format("#sel_prop6 popup[type=select] option[value='{0}']", value));
                    if (elOption != null)
                    {
                        elOption.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
                    }
                }
            }
        }

        [GotFocus("#stock_other_in_info widget[delay_fill]")]
        private void OnClickGetGoodsProp(Element e)
        {
            // Header widgets marked delay_fill fill their choices only when they first get focus,
            // using the order's custom attribute type and the element's src attribute.
            e.FillDelay(CustomAttrType.STOCK_OTHER_IN_ORDER, e.AttrInt("src"));
        }

        /// <summary>
        /// Sums num over all rows that are not the header and not marked deleted, and skips any row
        /// whose num cell is flagged invalid. For example, rows of 2 and 3.5 plus a deleted row of
        /// 10 give 5.5, which is written to #goods_count through ToGoodsNum.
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
            }, "#goods_list > tr:not(.header):not([deleted])");
            Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
        }

        [SelectChanged("#warehouse_list")]
        private void OnWarehouseChange(Element e)
        {
            warehouseId = Q("#warehouse_list").IntegerValue;
        }

        [ButtonStateChanged("#show_pic")]
        private void OnShowPic(Element e)
        {
            // Checked removes nopic from body so pictures show, and unchecked sets it again. The
            // choice is then saved to local config and read back on the next load.
            if (e.BoolValue)
            {
                Q("body").RemoveAttr("nopic");
            }
            else
            {
                Q("body").SetAttr("nopic", string.Empty);
            }

            LDB.Cfg["stockotherin_goodspic_show"] = e.BoolValue;
        }

        [Click("#btn_add_suite"), MouseClick("#btn_add_suite_single")]
        private void OnClickAddSuite()
        {
            // The single-suite picker always adds exactly one of the chosen suite, so a one-item
            // list and a quantity of 1 are passed to AddSuite.
            if (0 == warehouseId)
            {
                Alert("请选择入库仓库");
                return;
            }
            GoodsSuiteSelectParams goodsSuiteSelectParams = new GoodsSuiteSelectParams();
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, goodsSuiteSelectParams) == IDOK)
            {
                List<GoodsSuiteBriefInfo> suiteInfoList = new List<GoodsSuiteBriefInfo>();
                List<decimal> numberList = new List<decimal>();
                suiteInfoList.Add(goodsSuiteSelectParams.SuiteInfo);
                numberList.Add(1);
                AddSuite(suiteInfoList, numberList);
            }
        }

        [MouseClick("#btn_add_suite_multiple")]
        private void OnClickAddSuiteMult()
        {
            if (0 == warehouseId)
            {
                Alert("请选择入库仓库");
                return;
            }
            // The multi-select picker returns its suites in SuiteInfoList and the matching counts
            // in Numbers, one count for each suite at the same index.
            GoodsSuiteSelectParams goodsSuiteSelectParams = new GoodsSuiteSelectParams() { Multiple = true, WithNumber = true, ShowSelectedSuite = true };
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, goodsSuiteSelectParams) != IDOK)
            {
                return;
            }
            List<GoodsSuiteBriefInfo> suiteInfoList = goodsSuiteSelectParams.SuiteInfoList;
            List<decimal> numberList = goodsSuiteSelectParams.Numbers;
            AddSuite(suiteInfoList, numberList);
        }

        /**
         * 添加货品条目
         **/
        private void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList, List<decimal> numberList)
        {
            // For each suite, this loads the component specs and multiplies each component's
            // per-suite num by the chosen count. For example, a suite holding 2 of spec A picked 3
            // times adds 6 of A. The results go through AddSpec, so merging and row creation
            // follow its rules. A suite id of 0 or less is skipped silently, unless it is the only
            // suite in the list, in which case the method alerts and stops before updating the
            // total.
            int count = suiteInfoList.Count;
            for (int k = 0; k < count; k++)
            {
                int suiteId = suiteInfoList[k].SuiteId;
                List<int> specIds = new List<int>();	// 货品id列表
                List<decimal> numArr = new List<decimal>();	// 货品数量列表
                List<bool> addFlags = new List<bool>();	// 添加标识
                if (suiteId > 0)
                {
                    RowSet specs = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);
                    foreach (Row row in specs)
                    {
                        specIds.Add((int)row["spec_id"]);
                        numArr.Add(row["num"].ToDecimal(0) * numberList[k]);
                        addFlags.Add(false);
                    }
                    AddSpec(specIds, numArr);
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
            totalGoodsCount();
        }

        [Click("#btn_add_goods")]
        private void OnClickAddSpec()
        {
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                return;
            }
            // The picker is opened in multi-select mode with quantities. SpecIds and Numbers come
            // back as parallel lists with matching indexes.
            GoodsSpecSelectParams goodsSpecSelectParams = new GoodsSpecSelectParams() { Multiple = true, WithNumber = true };
            if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, goodsSpecSelectParams) != IDOK)
            {
                return;
            }
            List<int> specIds = goodsSpecSelectParams.SpecIds;
            List<decimal> numArr = goodsSpecSelectParams.Numbers;
            AddSpec(specIds, numArr);
        }

        /**
         * 添加货品条目
         **/
        private void AddSpec(List<int> specIds, List<decimal> numArr)
        {
            // For each spec, this either creates a row from the #goods_list_temp template or adds
            // the quantity to an existing row. An existing row is looked up only when
            // allowSameGoods is false.
            Element eleGoodsList = Q("#goods_list");
            Element eleGoodsTemp = Q("#goods_list_temp > tr");
            Element ele = null;
            for (int i = 0; i < specIds.Count; i++)
            {
                int specId = specIds[i];
                Element eleExisting = null;

                if (!allowSameGoods)
                {
                    // This lookup also matches rows marked deleted. Such a row is brought back by
                    // removing the attribute, and the new quantity is added to the num it already
                    // held.
                    eleExisting = eleGoodsList.Q(String.Format("tr[data-spec_id={0}]", specId));
                }

                if (eleExisting == null)
                {
                    // New rows are bound to spec data for the current warehouse and marked changed
                    // and new, so SaveOrder includes them as rows to insert.
                    Row row = DB.Row("wms.stockother.InQuery.getSpecForNewOrderAdapter", warehouseId, specIds[i]);
                    Element newTr = eleGoodsTemp.Clone();
                    newTr.AppendTo(eleGoodsList).Bind(row, string.Empty, "wms.stockother.InQuery.getSpecForNewOrderAdapter", (string[])null).SetAttr("changed", "1").SetAttr("new", "1");
                    string baseUnitName = newTr.Field("base_unit_name").StringValue;
                    // A base unit named "无" means the spec has no auxiliary unit. The unit picker
                    // is disabled and the ratio is fixed at 1.00 so that num2 equals num.
                    if (baseUnitName == "无")
                    {
                        newTr.Field("unit_id").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                        newTr.Field("unit_ratio").SetValue("1.00");
                    }
                    newTr.Field("num").SetValue(ModelUtils.ToGoodsNum(numArr[i]));
                    // num2 is the base quantity divided by the ratio. For example, 12 pieces with
                    // a ratio of 6 gives a num2 of 2.
                    newTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(numArr[i] / newTr.Field("unit_ratio").DecimalValue));
                    ele = newTr;
                    SelectTableRow(newTr);
                }
                else
                {
                    eleExisting.RemoveAttr("deleted");
                    Element eleNum = eleExisting.Field("num");
                    decimal newNum = eleNum.DecimalValue + numArr[i];
                    decimal ratio = eleExisting.Field("unit_ratio").DecimalValue;
                    eleNum.SetValue(ModelUtils.ToGoodsNum(newNum));
                    eleExisting.Field("num2").SetValue((newNum / ratio));
                    ele = eleExisting;
                    SelectTableRow(eleExisting);
                }
            }

            // Only the last row touched stays checked and scrolled into view. The total is
            // refreshed only if at least one spec was processed.
            if (ele != null)
            {
                eleGoodsList.UnselectAll();
                ele.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true).ScrollToView(false, false);
                totalGoodsCount();
            }
        }

        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            if (warehouseId == 0)
            {
                Alert("请选择入库仓库");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                return;
            }

            // The input is cleared right away, so the next scan starts empty whether this one
            // succeeds or fails.
            string barcode = Q("#edt_barcode").StringValue.Trim();
            Q("#edt_barcode").SetValue(string.Empty);

            if (string.IsNullOrEmpty(barcode))
            {
                // An empty scan only plays the failure sound, and only if voice alerts are
                // enabled.
                if (Q("#use_alert_voice").BoolValue)
                {
                    if (audio != null)
                    {
                        audio.Play("f");
                    }
                }
                return;
            }

            // Both unknown barcodes and suite barcodes are rejected with an alert, the focus
            // returns to the barcode box, and the failure sound plays.
            GoodsBriefInfo briefInfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, true, false, 0, false);
            if (briefInfo == null)
            {
                Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                if (Q("#use_alert_voice").BoolValue)
                {
                    if (audio != null)
                    {
                        audio.Play("f");
                    }
                }
                return;
            }
            if (briefInfo.IsSuite)
            {
                Alert("暂不支持组合装");
                Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                if (Q("#use_alert_voice").BoolValue)
                {
                    if (audio != null)
                    {
                        audio.Play("f");
                    }
                }
                return;
            }

            int specId = briefInfo.TargetId;
            // TargetNum is the quantity this barcode adds per scan.
            int targetNum = briefInfo.TargetNum;

            Element ele = null;
            // Row choice works as follows. Exactly one live row with this spec is used directly.
            // Several live rows require exactly one of them to be checked. If there is no live
            // row, the first deleted row with this spec is revived. Scanning ignores
            // allowSameGoods, so it always merges when a row can be chosen.
            List<Element> eles = FindAll(string.Format("#goods_list>tr:not([deleted])[data-spec_id={0}]", specId));
            if (eles.Count == 1)
            {
                ele = eles[0];
            }
            else if (eles.Count > 1)
            {
                eles = eles.FindAll(e => e.GetState(ElementState.STATE_CHECKED));
                if (eles.Count == 0)
                {
                    Alert("该货品在页面中存在多条，请选中要添加数量的行");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                    // In the two ambiguous-row cases the failure sound plays even when voice
                    // alerts are switched off.
                    if (audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                else if (eles.Count > 1)
                {
                    Alert("请不要同时选中多行货品");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS, ElementState.STATE_NONE, true);
                    if (audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                // Count == 1
                ele = eles[0];
            }
            else if (eles.Count == 0)
            {
                eles = FindAll(string.Format("#goods_list>tr[deleted][data-spec_id={0}]", specId));
                if (eles.Count >= 1)
                {
                    ele = eles[0];     // 存在记录将删除恢复
                }
            }
            if (ele == null)
            {
                Element eleTemp = Q("#goods_list_temp > tr");
                Element newTr = eleTemp.Clone();
                // The new row is bound straight from the adapter with the warehouse and spec.
                // rec_id 0 marks it as unsaved, and data-spec_id lets later scans find it.
                newTr
                    .AppendTo(Q("#goods_list"))
                    .Bind("wms.stockother.InQuery.getSpecForNewOrderAdapter", warehouseId, specId)
                    .SetAttr("rec_id", 0)
                    .SetAttr("data-spec_id", specId)
                    .SetAttr("changed", "1");

                //辅助单位自动填写
                int baseUnitId = newTr.GetData<int>("base_unit_id", 0);
                // A base_unit_id of 0 means there is no auxiliary unit, so the unit is locked and
                // the ratio is set to 1.00 before num2 is worked out.
                if (0 == baseUnitId)
                {
                    newTr.Field("unit_id").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
                    newTr.Field("unit_ratio").SetValue("1.00");
                }

                decimal ratio = newTr.Field("unit_ratio").DecimalValue;
                newTr.Q("[field=num]").SetValue(targetNum);
                // num2 is shown to 4 decimal places. For example, 1 piece with a ratio of 12 gives
                // 0.0833.
                newTr.Q("[field=num2]").SetValue((targetNum / ratio).ToString(4, false)); // 扩展显示

                newTr.ScrollToView(false, false);
                SelectTableRow(newTr);
            }
            else
            {
                Element eleNum = ele.Field("num");
                decimal newNum = eleNum.DecimalValue + targetNum;
                // A revived deleted row starts from the scanned quantity instead of adding to its
                // old num. The row is then marked changed so it is saved again.
                if (ele.AttrExists("deleted"))
                {
                    newNum = targetNum;
                    ele.RemoveAttr("deleted");
                }
                eleNum.SetValue(ModelUtils.ToGoodsNum(newNum));
                decimal ratio = ele.Field("unit_ratio").DecimalValue;
                ele.Field("num2").SetValue(newNum / ratio);

                ele.ScrollToView(false, false);
                SelectTableRow(ele);
                ele.SetAttr("changed", "1");
            }

            if (Q("#use_alert_voice").BoolValue)
            {
                if (audio != null)
                {
                    audio.Play("s");
                }
            }
            totalGoodsCount();
        }

        [Click(".btn_sel_pos")]
        protected void OnClickPositionSelect(Element e)
        {
            // The button's td and tr are found by walking up the tree. Clicks outside a table cell
            // or row are ignored.
            Element ele = e.SelectParent("td");
            if (ele == null)//没有上一级
            {
                return;
            }
            Element eleRow = ele.SelectParent("tr");
            if (eleRow == null)
            {
                return;
            }
            int specId = eleRow.GetData<int>("spec_id");
            // The position picker is limited to the current warehouse and this row's spec.
            PositionSelectParams positionSelectParams = new PositionSelectParams() { WarehouseId = warehouseId, SpecId = specId };
            if (this.DoModal<PositionSelectWindow, PositionSelectParams>(null, positionSelectParams) == IDOK)
            {
                Element eleField = ele.Q("[field]");
                // The picked position number is written into whatever field sits in this cell.
                // Only a position_no field also stores the hidden position_id and becomes the
                // field that the apply buttons copy.
                string field = eleField.Attr("field");     //判断当前行以哪个字段搜索需要自动填写
                if ("position_no" == field)
                {
                    eleRow.SetData("position_id", positionSelectParams.PositionId);
                    lastChangeUid = eleRow.Field("position_no").UID;
                }
                eleField.SetValue(positionSelectParams.PositionNO);
                eleRow.SetAttr("changed", "1");
            }
        }

        [Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            // This assumes the button sits directly in a cell whose parent is the row. The
            // warehouse is read fresh from the list into a local variable instead of using the
            // field.
            Element eleOut = e.Parent;
            if (eleOut == null)
            {
                return;
            }
            Element eleRow = eleOut.Parent;
            if (eleRow == null)
            {
                return;
            }
            int warehouseId = Q("#warehouse_list").IntegerValue;
            string specNo = eleRow.Field("spec_no").StringValue;
            bool defect = eleRow.Field("defect").BoolValue;
            StockBatchSelectParams stockBatchSelectParams = new StockBatchSelectParams() { WarehouseId = warehouseId, OtherBatch = false, SpecNo = specNo, Defect = defect };
            // After picking, batch_no and batch_id are set, along with position_no and position_id
            // when the batch has a position. lastChangeUid ends on position_no if a position came
            // back, otherwise on batch_no. The expire date is always copied.
            if (this.DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, stockBatchSelectParams) == IDOK)
            {
                eleOut.Q("[field='batch_no']").SetValue(stockBatchSelectParams.BatchNO);
                eleRow.SetData("batch_id", stockBatchSelectParams.BatchId).SetAttr("changed", "1");
                lastChangeUid = eleRow.Field("batch_no").UID;

                if (stockBatchSelectParams.PositionId != 0 && stockBatchSelectParams.PositionNo != null)
                {
                    eleRow.Field("position_no").SetValue(stockBatchSelectParams.PositionNo);
                    eleRow.SetData("position_id", stockBatchSelectParams.PositionId);
                    lastChangeUid = eleRow.Field("position_no").UID;
                }

                eleRow.Field("expire_date").SetValue(stockBatchSelectParams.ExpireDate);
            }
        }

        [Click("#btn_apply_all")]
        private void OnClickAppyall()
        {
            // Apply-all targets every live detail row, skipping deleted rows and the header.
            string selector = "#goods_list>tr:not([deleted]):not(.header)";
            OnApply(selector);
        }

        [MouseClick("#btn_apply_selected")]
        private void OnApplySelected()
        {
            // Apply-selected needs at least one checked row and alerts otherwise.
            string selector = "#goods_list>tr:checked:not(.header)";
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }

            OnApply(selector);
        }

        private void OnApply(string selector)
        {
            // The last edited cell is found again by UID within this window. Nothing happens if it
            // no longer exists or has no field attribute.
            Element el = Element.ElementByUID(Hwnd(true), this.lastChangeUid);
            if (el == null)
            {
                return;
            }
            string field = el.Attr("field");
            if (field == null)
            {
                return;
            }

            //统一赋值
            ForEach(o => o.SetValue(el.Value), String.Format("{0} [field={1}]", selector, field));
            ForEach(o => o.SetAttr("changed", "1"), selector);
            // Position and batch cells also carry hidden ids on their row, so those ids are copied
            // from the source row as well. Copying only the visible text would leave the rows
            // saving the old ids.
            if (field == "position_no")
            {
                int positionID = el.SelectParent("tr").GetData<int>("position_id");
                ForEach(o => o.SetData("position_id", positionID), selector);
                ForEach(o => o.SetAttr("changed", "1"), selector);
            }
            if (field == "batch_no")
            {
                int batchId = el.SelectParent("tr").GetData<int>("batch_id");
                ForEach(e => e.SetData("batch_id", batchId), selector);
            }
            RowChangeNotify proc = null;
            // num and num2 need their linked quantity recalculated, so the matching handler runs
            // for each matched row and the total is refreshed afterwards. Other fields need no
            // follow-up.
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
                ForEach(element => proc(element), selector);
                totalGoodsCount();
            }
        }

        /**
         * 选中行
         */
        protected void SelectTableRow(Element tr)
        {
            // Makes the given row the only checked row in its table and scrolls it into view. A
            // null row is ignored.
            if (tr == null)
            {
                return;
            }
            Element table = tr.SelectParent("table");
            table.UnselectAll();
            tr.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true).ScrollToView(false, false);
        }

        /**
         * 记录最近修改属性的UID
         **/
        [LostFocus("#goods_list > tr [field]")]
        protected void OnLostFocus(Element el)
        {
            // Every detail cell that loses focus becomes the source for the apply buttons.
            lastChangeUid = el.UID;
        }

        [DblClickTR("#goods_list"), Click("#btn_delete")]
        private void OnClickDelete()
        {
            Element eleGoodsList = Q("#goods_list");
            Element eleSel = eleGoodsList.Q("tr:checked");
            if (eleSel == null)
            {
                Alert("请选择要删除的记录");
                return;
            }
            if (!this.Confirm("确定从列表中删除?"))
            {
                return;
            }

            eleGoodsList.ForEach(element =>
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty, false).SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED, true);
                }
                else
                {
                    element.SetAttr("delayDeleted", 1, false);
                }
            }, "tr:not(.header):checked");
            eleGoodsList.A(":root>tr[delayDeleted]").ForEach(o => o.Destroy(false, false));
            eleGoodsList.Update(true).Xcall("fix_seq");
            totalGoodsCount();
        }

        /**
         * 货品行每行的辅助单位
         **/
        [GotFocus("#goods_list [delay_fill]"), UpdatePopupUI("#goods_list [delay_fill]")]
        protected void OnLoadAuxUnit(Element e)
        {
            // The unit list of each row is filled lazily from that row's base_unit_id, when it
            // gets focus or its popup opens.
            int baseUnitId = 0;
            baseUnitId = e.SelectParent("tr").GetData<int>("base_unit_id");
            e.FillDelay(baseUnitId);
        }

        /**
         * 选择辅助单位之后，重新计算一下数量值
         **/
        [SelectChanged("[field='unit_id']")]
        protected void OnChangeUnit(Element e)
        {
            // Picking a unit keeps the base quantity and recomputes num2 from the unit's ratio,
            // fetched from the database. For example, a num of 24 with a ratio of 12 gives a num2
            // of 2. The new ratio is also stored in unit_ratio for later edits and saves.
            Element eleTr = e.SelectParent("tr");
            object ratio = DB.Call("setting.MeasureUnit.getBaseRatio", eleTr.Field("unit_id").IntegerValue);
            decimal baseNum = eleTr.Field("num").DecimalValue;
            decimal auxNum = baseNum / ratio.ToDecimal(0);//基础数量与比率的商
            eleTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(auxNum));
            eleTr.Field("unit_ratio").SetValue(ratio);
        }

        /**
         * 处理过期日期变化和备注
         **/
        [EditValueChanged("[field='expire_date'],#goods_list edit[field='remark']"), SelectChanged("[field='expire_date']")]
        protected void OnEditExpireDateChange(Element e)
        {
            // Expiry and remark edits only record the edited cell, so the apply buttons can spread
            // its value.
            lastChangeUid = e.UID;
        }

        /**
         * 数量修改的处理函数
         ***/
        [EditValueChanged("[field='num']")]
        protected void OnEditNumChange(Element e)
        {
            // Quantity edits update num2 first, then the total.
            OnEditNumChangeInfo(e);
            totalGoodsCount();
        }

        /*修改辅助数量信息*/
        private void OnEditNumChangeInfo(Element e)
        {
            // Invalid quantities are skipped. A ratio of 0 is treated as 1 to avoid division by
            // zero. num2 is written untrimmed: for example, a num of 10 with a ratio of 4 gives
            // 2.5.
            Element eleTr = e.SelectParent("tr");
            if (eleTr.Exists("td[field='num'][invalid]"))
            {
                return;
            }
            decimal baseNum = eleTr.Field("num").DecimalValue;
            decimal ratio = eleTr.Field("unit_ratio").DecimalValue;
            //如果辅单位对应的基础比率为0的话，自动修正为1
            if (ratio == 0)
            {
                ratio = 1;
            }
            eleTr.Field("num2").SetValue(baseNum / ratio);
            lastChangeUid = e.UID;
        }

        /**
         * 辅助数量修改的处理函数
         **/
        [EditValueChanged("[field='num2']")]
        protected void OnEditAuxNumChange(Element e)
        {
            // Auxiliary quantity edits update num first, then the total.
            OnEditAuxNumChangeInfo(e);
            totalGoodsCount();
        }

        /*根据辅助数量修改数量信息*/
        private void OnEditAuxNumChangeInfo(Element e)
        {
            // This is the inverse of OnEditNumChangeInfo: num is num2 times the ratio, formatted
            // with ToGoodsNum. For example, a num2 of 3 with a ratio of 12 gives 36. Invalid num2
            // cells are skipped and a ratio of 0 becomes 1.
            Element eleTr = e.SelectParent("tr");
            if (eleTr.Exists("td[field='num2'][invalid]"))
            {
                return;
            }
            decimal auxNum = 0;

            decimal ratio = eleTr.Field("unit_ratio").DecimalValue;
            //如果辅单位对应的基础比率为0的话，自动修正为1
            if (ratio == 0)
            {
                ratio = 1;
            }
            auxNum = eleTr.Field("num2").DecimalValue;
            decimal baseNum = auxNum * ratio;
            eleTr.Field("num").SetValue(ModelUtils.ToGoodsNum(baseNum));

            lastChangeUid = e.UID;
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Saves as a draft. An order opened by id closes with result 1. The form is then
            // reloaded from stockInId, so rows pick up their saved rec_ids.
            if (!SaveOrder(false))
            {
                return;
            }
            if (args > 0)
            {
                this.EndDialog(1);
            }
            LoadStockOtherinOrder();
        }

        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            // Saves with the submit flag. An order opened by id closes with result 1, otherwise
            // the form is reset for a new order.
            if (!SaveOrder(true))
            {
                return;
            }
            if (args > 0)
            {
                this.EndDialog(1);
            }
            OnReset();
        }

        /**
         * 保存订单信息
         **/
        private bool SaveOrder(bool submit)
        {
            // Checks that a warehouse is set and that no num cell is flagged invalid. Nothing is
            // sent to the database if either check fails.
            if (warehouseId == 0)
            {
                Alert("请指定仓库");
                return false;
            }

            Element goodsList = Q("#goods_list");
            if (goodsList.Exists("td[field='num'][invalid]"))
            {
                Alert("入库货品相关数据录入不是有效数字");
                return false;
            }

            Element orderInfo = Q("#stock_other_in_info");
            // Only the listed header fields are sent. The true flag on the row Fields call below
            // differs from the false used here.
            Dictionary<string, object> head = orderInfo.Fields(false, new string[] { "warehouse_id", "reason_id", "flag_id", "logistics_id", "logistics_no", "prop1", "prop2", "prop3", "prop4", "prop5", "prop6", "remark" });

            List<Dictionary<string, object>> goodsData = new List<Dictionary<string, object>>(); // 货品信息
            List<int> delIds = new List<int>();
            IEnumerable<Element> trEles = goodsList.Rows();
            // Live rows are sent in full as detail data. Rows marked deleted send only their
            // rec_id, which goes to the update call for removal.
            foreach (Element tr in trEles)
            {
                if (!tr.AttrExists("deleted"))
                {
                    Dictionary<string, object> dic = tr.Fields(true, new string[] { "rec_id", "spec_id", "defect", "num", "num2", "base_unit_id", "unit_id", "unit_ratio", "price", "position_id", "batch_id", "expire_date", "remark" });
                    goodsData.Add(dic);
                }
                else
                {
                    delIds.Add(tr.RecId());
                }
            }

            int paramSubmit = submit ? 1 : 0;
            // The first save creates the order and keeps the returned id. Later saves add rec_id
            // to the header and call update with the list of deleted ids. Submit is passed as 1 or
            // 0.
            if (stockInId == 0)
            {
                stockInId = (int)DB.Call("wms.stockother.In.create", head, goodsData, paramSubmit);
            }
            else
            {
                head["rec_id"] = stockInId;
                DB.Call("wms.stockother.In.update", head, goodsData, delIds, paramSubmit);
            }

            Alert(submit ? "提交成功" : "保存成功");
            return true;
        }

        [Click("#btn_reset")]
        protected void OnReset()
        {
            // Returns the window to a blank new order. It clears the id, re-enables the toolbar
            // and buttons, empties the header inputs and restores the default warehouse from local
            // config "stock_other_in_warehouse_id", defaulting to 0.
            stockInId = 0;
            ForEach(e => e.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED), "div.tool >div:not(.tool),btn:not(#btn_reset)");
            ForEach(e => e.SetValue(string.Empty), "#stock_other_in_info widget");
            ForEach(e => e.SetValue(string.Empty), "#stock_other_out_info edit");
            Q("#warehouse_list").SetValue(LDB.Cfg.Get("stock_other_in_warehouse_id", 0));
            warehouseId = Q("#warehouse_list").IntegerValue;
            Q("#warehouse_list").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
            // The :not(.temp) filter keeps the hidden template table, which new rows are cloned
            // from.
            Q("table:not(.temp)").ListViewClear();
            Q("#logistics_no").SetValue(string.Empty);
            Q("[field=remark]").SetValue(string.Empty);
            totalGoodsCount();
        }

        [Click("#btn_add_reason_type")]
        private void OnClickAddReasonType()
        {
            // The reason list is refreshed after the dialog closes, whatever its result, so new
            // reasons appear.
            this.DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.OTHER_STOCKIN);
            Q("#stockin_reason").DbRefresh();
        }

        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // The flag list is refreshed after the dialog closes, whatever its result.
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.STOCK_OTHER_IN);
            Q("#stock_other_flag").DbRefresh();
        }

        /**
         * 刷新其它入库单数据
         **/
        protected void LoadStockOtherinOrder()
        {
            // Rebinds the header and rows from stockInId and locks the warehouse list, because a
            // saved order's rows are tied to its warehouse.
            Q("#stock_other_in_info").DbBind("wms.stockother.InQuery.get", this.stockInId);
            Q("#goods_list").DbBind("wms.stockother.InQuery.getDetailAdapter", this.stockInId);
            Q("#warehouse_list").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
            totalGoodsCount();
        }

        /**
         * 货品导入
         **/
        [Click("[import_code='stock_other_in_goods'] button")]
        private void OnImportGoods(Element btn)
        {
            // Import needs a saved order id, so the order is saved as a draft first. Declining the
            // prompt does nothing. After import the form is reloaded whether or not the import
            // succeeded.
            if (this.Confirm("需要先保存业务单才可导入，是否立即保存？"))
            {
                if (!SaveOrder(false))
                {
                    return;
                }
                bool result = Q("[import_code=stock_other_in_goods]").DirectImport("wms.stockother.In.importStockOtherGoods", stockInId);
                LoadStockOtherinOrder();
                if (!result)
                {
                    return;
                }
            }
        }

        /**
         * 复制货品
         **/
        [Command("#menu_copy_goods")]
        protected void OnCopyAddSpec()
        {
            // Copying creates a second row with the same spec, so it is allowed only when
            // allowSameGoods is on.
            if (!allowSameGoods)
            {
                Alert("同一货品不允许多行");
                return;
            }

            Element eleCheck = Q("#goods_list>tr:checked");
            if (eleCheck == null)
            {
                Alert("请选择复制的货品");
                return;
            }
            Element newTr = eleCheck.Clone();

            Q("#goods_list").Insert(newTr, eleCheck.Index + 1);
            // A rec_id of 0 makes SaveOrder send the copy as a new detail row. Its quantities
            // start at zero, and the row is inserted right after the source.
            newTr.SetAttr("rec_id", 0).SetAttr("changed", 1);
            newTr.Field("num").SetValue(ModelUtils.ToGoodsNum(0));
            newTr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(0));
            //解决直接复制表格行后辅助单位公式取不到的问题
            newTr.Field("unit_id").SetValue(eleCheck.Field("unit_id").IntegerValue);
            SelectTableRow(newTr);
            totalGoodsCount();
        }

        /**
       * 残次品标记背景色
       **/
        [ButtonStateChanged("widget[field='defect']")]
        protected void ChangeAvaliableNum(Element e)
        {
            // A checked defect flag turns the cell red, and unchecking clears the background.
            bool defect = e.BoolValue;
            Element eleOut = e.SelectParent("td");
            eleOut.SetStyleAttr("background", defect ? "#ff0000" : "none");
        }

        /// <summary>
        /// The signature shared by the per-row handlers that OnApply chooses between by field name.
        /// </summary>
        protected delegate void RowChangeNotify(Element el);
    }
}
