/*
 * Drives the dialog that creates, edits or copies a suite made of several specs, where each row
 * holds a quantity, a price and a share (ratio) of the suite's amount. OnLoad fills the header
 * from the stored suite, from a single product passed in args, or leaves it empty, and reads
 * priceField, amountPrecision and allowCreateSameSuite from configuration. Adding or deleting
 * rows, changing a quantity, price or fixed-price switch, or clicking the ratio button reruns
 * CalculateRation and marks every row changed; row edits also refresh the totals, and adds,
 * deletes and quantity changes refresh the weight. OnClickSave checks ratios and fixed prices,
 * builds header and detail parameters from the changed and deleted rows, calls the database insert
 * or update, and closes with IDOK only when that succeeds. imageUrl and remarkPopWindow are window
 * state shared between handlers.
 */
using System;
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// args is a dictionary: suiteId above 0 selects edit mode, isCopyNew equal to 1 turns that
    /// edit into a copy, and goods_id with the product's own fields prefills a new suite from one
    /// product.
    /// </summary>
    [Window(View = "goods/goods_suite/goods_suite_edit.html", Title = "修改组合装", Width = 1035, Height = 600)]
    public class GoodsSuiteEditWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Image address sent as img_url; taken from the stored suite on edit, replaced by
        /// OnAddImage or OnUploadImage, and added to the header parameters at save.
        /// </summary>
        private string imageUrl = string.Empty;
        /// <summary>
        /// Row field used as the unit price when CalculateRation splits ratios; OnLoad replaces
        /// this default with getPriceField's result, and cost_price makes the prices come from the
        /// database instead of the grid.
        /// </summary>
        private string priceField = "retail_price";
        /// <summary>
        /// Decimal places for the four suite prices when they are loaded; the configuration value
        /// overrides this default of 4.
        /// </summary>
        private int amountPrecision = 4;
        /// <summary>
        /// When false, a suite whose details match an existing suite is refused at save instead of
        /// asking the user.
        /// </summary>
        private bool allowCreateSameSuite = true;

        protected override void OnLoad()
        {
            ControlUtils.LoadCustomPropName(this,CustomAttrType.SUITE_PROP, string.Empty, "#prop",string.Empty,true);

            //精度
            amountPrecision = DB.Cfg.Get("gbl_amount_precision", 4);
            allowCreateSameSuite = DB.Cfg.Get("goods_suite_allow_create_same_suite", true);//是否允许创建相同组合装明细的组合

            priceField = this.getPriceField();

            Q("#spec_select_list").Xcall("attach", "goods.Suite.getDetail");

            //修改
            if ((int)args["suiteId"] > 0)
            {
                // Reached only when suiteId is above 0; this branch ends with a return, so the
                // new-suite title further down is not set in edit mode.
                var row = DB.Row("goods.Suite.get", args["suiteId"]);
                // Each price goes decimal to string and back through ToString(amountPrecision,
                // false), so the bound value follows the configured precision rather than the
                // stored one.
                row["retail_price"] = row["retail_price"].ToDecimal(0).ToString(amountPrecision, false).ToDecimal(0);
                row["wholesale_price"] = row["wholesale_price"].ToDecimal(0).ToString(amountPrecision, false).ToDecimal(0);
                row["member_price"] = row["member_price"].ToDecimal(0).ToString(amountPrecision, false).ToDecimal(0);
                row["market_price"] = row["market_price"].ToDecimal(0).ToString(amountPrecision, false).ToDecimal(0);

                //组合装信息
                Q("#goods_suite_info").Bind(row);
                // Kept in the field because save adds img_url from imageUrl rather than reading it
                // from the form.
                imageUrl = row["img_url"].ToString();

                //明细
                Q("#spec_select_list").DbBind("goods.Suite.getDetail", args["suiteId"]);
                // Restores each detail row's editing state from its stored flag, using the same
                // rule as OnBtnStateChange: a fixed-price row gets ratio 0.0 and an editable
                // retail price, any other row a disabled retail price.
                this.ForEach(el => {
                    var tr = el.Field("is_fixed_price").SelectParent("tr");
                    if (el.Field("is_fixed_price").BoolValue)
                    {
                        tr.Field("ratio").SetValue("0.0", true);
                        tr.Field("retail_price").SetState(0, ElementState.STATE_DISABLED, true);
                    }
                    else 
                    {
                        tr.Field("retail_price").SetState(ElementState.STATE_DISABLED,0, true);
                    }
                }, "#spec_select_list>tr:not(.header)");

                // The stored unit ids are parsed from text; SetAuxUnit reloads the auxiliary
                // choices for the base unit before selecting the stored one.
                SetAuxUnit(int.Parse(row["unit"].ToString()), int.Parse(row["aux_unit"].ToString()));

                //复制新增
                if (args.ContainsKey("isCopyNew") && (int)args["isCopyNew"] == 1)
                {
                    // Copy-and-new reuses the loaded suite as a template; OnClickSave turns
                    // suiteId into 0 for this case, so an insert follows.
                    SetTitle("复制并新建组合装");

                    // Every row gets rec_id 0 and changed, so OnClickSave gathers them all and
                    // sends each with suite_id as a new detail instead of updating the source
                    // suite's rows.
                    this.ForEach(el =>
                    {
                        el.SetAttr("changed", "1", true);
                        el.SetAttr("rec_id", "0", true);
                    }, "#spec_select_list>tr:not(.header)");
                }


                //密级为1时，不可编辑
                var Info = Q("#goods_suite_info");
                // Header widgets flagged no_right are disabled here, in edit mode only;
                // OnClickSave also refuses a changed no_right widget and drops these fields from
                // an update.
                var noRightElems = Info.A("widget[no_right]");
                foreach (var el in noRightElems)
                {
                    el.SetState(ElementState.STATE_DISABLED, 0, true);
                }

                //计算总金额
                CalcGoodsTotal();

                // Applies the loaded print mode's effect on #goods_label_list.
                OnSelectPrintSuiteMode();
                return;
            }

            //复制为组合装
            if (args.ContainsKey("goods_id"))
            {
                // Copy-to-suite: the product's fields from args are mapped onto the suite header,
                // goods_name to suite_name and goods_no to suite_no, with the same price rounding
                // as edit mode; the suite still saves as new and goods_id is passed to the insert.
                Dictionary<string, object> suiteInfo = new Dictionary<string, object>();
                suiteInfo["suite_name"] = args["goods_name"];
                suiteInfo["short_name"] = args["short_name"];
                suiteInfo["class_id"] = args["class_id"];
                suiteInfo["brand_id"] = args["brand_id"];
                suiteInfo["barcode"] = args["barcode"];
                suiteInfo["retail_price"] = args["retail_price"].ToDecimal(0).ToString(amountPrecision, false).ToDecimal(0);
                suiteInfo["wholesale_price"] = args["wholesale_price"].ToDecimal(0).ToString(amountPrecision, false).ToDecimal(0);
                suiteInfo["member_price"] = args["member_price"].ToDecimal(0).ToString(amountPrecision, false).ToDecimal(0);
                suiteInfo["market_price"] = args["market_price"].ToDecimal(0).ToString(amountPrecision, false).ToDecimal(0);
                suiteInfo["unit"] = args["unit"];
                suiteInfo["aux_unit"] = args["aux_unit"];
                suiteInfo["weight"] = args["weight"];
                suiteInfo["length"] = args["length"];
                suiteInfo["width"] = args["width"];
                suiteInfo["height"] = args["height"];
                suiteInfo["goods_type"] = args["goods_type"];
                suiteInfo["suite_no"] = args["goods_no"];

                Q("#goods_suite_info").Bind(suiteInfo);
                // unit and aux_unit are unboxed straight from args, so the caller must pass them
                // as int.
                SetAuxUnit((int)suiteInfo["unit"], (int)suiteInfo["aux_unit"]);
            }

            // Reached both for an empty new suite and for a copy from a product.
            SetTitle("新建组合装");

            OnSelectPrintSuiteMode();
        }
        /// <summary>
        /// 去掉商家编码和条形码左右的空格
        /// </summary>
        [LostFocus("[field='suite_no'],[field='barcode']")]
        void trimSpace()
        {
            // Runs when either code field loses focus and trims both, so a value typed or pasted
            // with spaces is kept without them; a null value is left as it is.
            Element table = Q("#goods_suite_info");
            Element ele1 = table.Field("suite_no");
            Element ele2 = table.Field("barcode");
            if (ele1.Value != null)
            {
                ele1.SetValue(ele1.Value.ToString().Trim(), true);
            }
            if (ele2.Value != null)
            {
                ele2.SetValue(ele2.Value.ToString().Trim(), true);
            }
        }

        /// <summary>
        /// 设置辅助单位
        /// </summary>
        /// <param name="unitId"></param>
        /// <param name="auxUnitId"></param>
        private void SetAuxUnit(int unitId, int auxUnitId)
        {
            // The options are bound for unitId before the value is set, so the value is chosen
            // from the list for that base unit.
            Element elAuxUnit = Q("#suite_aux_unit");
            elAuxUnit.Xcall("bind_select", "setting.MeasureUnit.getAuxByBaseId", unitId);
            elAuxUnit.SetValue(auxUnitId, true);
        }
        /// <summary>
        /// 滚动条滚到时加载属性数据
        /// </summary>
        /// <param name="e"></param>
        [GotFocus("#goods_suite_info [delay_fill]")]
        void OnLoadSuiteProp(Element e)
        {
            // Fills a delayed property widget when it first gets focus, passing its src attribute,
            // or 0 when absent.
            e.FillDelay(CustomAttrType.SUITE_PROP, e.AttrInt("src", 0));
        }



        [Click("#btn_add_spec")]
        void OnClickAddSpec()
        {
            // goods_id exists only when the suite is being copied from a product; it is passed to
            // the selector, otherwise 0.
            int goodsId = 0;
            if (args.ContainsKey("goods_id")) goodsId = (int)args["goods_id"];
            var inputs = new GoodsSpecSelectParams()
            {
                GoodsId = goodsId,
                WithNumber = true,
                Multiple = true,
                DisableAddPeriod = true,
            };

            // The modal writes the chosen spec ids and their numbers back into inputs; the two
            // lists are read by index, so SpecIds[i] pairs with Numbers[i].
            if (DoModal<SuiteGoodsSpecSelectWindow, GoodsSpecSelectParams>(null, inputs) == IDOK)
            {
                var specIds = inputs.SpecIds;
                var numbers = inputs.Numbers;

                for (int i = 0; i < specIds.Count; ++i)
                {
                    int specId = specIds[i];
                    // Looks for a live row of the same spec; deleted rows are excluded, so a spec
                    // removed earlier comes back as a new row rather than reviving the flagged
                    // one.
                    Element tr = Q(string.Format("#spec_select_list > tr:not([deleted])[data-spec_id={0}]", specId));
                    if (tr == null)
                    {
                        // New spec: the hidden template row is cloned into the list, filled from
                        // the database by spec id, marked unsaved (rec_id 0) and changed, and
                        // given the picked number.
                        Q("#suite_detail_temp > tr").Clone().AppendTo(Q("#spec_select_list")).Bind("goods.Suite.getGoodsInfoAdapter", specId).SetAttr(
                            "rec_id", 0).SetAttr("data-spec_id", specId).SetAttr("changed", "1").Field("num").SetValue(numbers[i]);
                    }
                    else
                    {
                        // An already listed spec is merged by adding the picked number to its
                        // quantity, e.g. 2 in the grid plus 3 picked gives 5, formatted by
                        // ModelUtils.ToGoodsNum.
                        Element num = tr.Field("num");
                        num.SetValue(ModelUtils.ToGoodsNum(num.DecimalValue + numbers[i]));
                    }
                }
                // Ratios are redistributed over all non-fixed rows with bAuto false, which
                // replaces any ratio typed by hand; every row is then marked changed.
                CalculateRation(false, 1);
                this.ForEach(el =>
                {
                    el.SetAttr("changed", "1");
                }, "#spec_select_list>tr:not(.header)");
            }

            // Weight and totals are recomputed even when the selector was cancelled.
            GetTotalWight();
            CalcGoodsTotal();
        }


        [Click("#btn_del_spec")]
        [DblClickTR("#spec_select_list")]
        void OnClickDelSpec()
        {
            var specList = Q("#spec_select_list");

            // Stops when no row is checked; double-clicking a row also calls this handler, which
            // still works on the checked rows.
            if (null == specList.Q("tr:checked"))
            {
                Alert("请选择单品");
                return;
            }

            if (!Confirm("确定要删除所选单品吗?"))
            {
                return;
            }

            var deletingList = new List<Element>();

            specList.ForEach((Element element) =>
            {
                // Stored rows (rec_id not 0) stay in the grid with a deleted attribute so
                // OnClickSave can send them with is_deleted 1, and are unchecked so a later delete
                // does not pick them again; rows never saved are removed outright.
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty, true).SetState(0, ElementState.STATE_CHECKED, true);
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");

            deletingList.ForEach((e) =>
            {
                e.Destroy(true, true);
            });
            // CalculateRation walks only rows without [deleted], so the removed and flagged rows
            // no longer take part in the split.
            CalculateRation(false, 1);
            specList.ForEach((Element e) =>
            {
                e.SetAttr("changed", "1", true);
            }, ":root > tr:not(.header)");
            GetTotalWight();
            CalcGoodsTotal();
        }


        /// <summary>
        /// 改变基本单位时，联动辅助单位
        /// </summary>
        [SelectChanged("#suite_unit")]
        void OnSelectChange()
        {
            // Only the auxiliary choices are rebound; no aux value is selected here.
            int unitId = Q("#suite_unit").Value.ToInteger();
            Q("#suite_aux_unit").Xcall("bind_select", "setting.MeasureUnit.getAuxByBaseId", unitId);
        }


        /// <summary>
        /// 组合装打印方式
        ///  0：按单个商品打印,1：按组合装打印
        /// </summary>
        [SelectChanged("#print_suite_mode")]
        void OnSelectPrintSuiteMode()
        {
            // Whether the mode is 0 is passed to ChangeState for the disabled state of
            // #goods_label_list; OnLoad calls this too, so the loaded mode takes effect.
            int printSuiteMode = Q("#print_suite_mode").IntegerValue;
            Q("#goods_label_list").ChangeState(printSuiteMode == 0, ElementState.STATE_DISABLED);
        }

        /// <summary>
        /// 按钮状态改变时触发的事件
        /// </summary>
        /// <param name="e"></param>
        [ButtonStateChanged("[field='is_fixed_price']")]
        void OnBtnStateChange(Element e)
        {
            // Same rule as the row setup in OnLoad, applied when the switch is toggled; the ratio
            // is reset to 0.0 so the row drops out of the split, then every row is recalculated
            // and marked changed.
            var tr = e.SelectParent("tr");
            if (e.BoolValue)
            {
                //被选中，将金额占比设置为0，并设置为可编辑
                tr.Field("ratio").SetValue("0.0", true);
                tr.Field("retail_price").SetState(0, ElementState.STATE_DISABLED, true);
            }
            else
            {
                //未选中，设置为不可编辑
                tr.Field("retail_price").SetState(ElementState.STATE_DISABLED,0, true);
            }
            this.CalculateRation(false, 1);
            this.ForEach(el => {
                el.SetAttr("changed", "1");
            }, "#spec_select_list>tr:not(.header)");
            
        }
        /// <summary>
        /// 单品数量 输入框value改变，计算总价和占比
        /// </summary>
        [EditValueChanged("[field='num']")]
        void OnEditValueChange(Element e)
        {
            //计算非固定价格商品金额
            CalculateRation(false, 1);
            // Quantity feeds the weight, so weight is recomputed here but not in
            // OnEditPriceChange.
            GetTotalWight();
            CalcGoodsTotal();
            // All rows are marked changed because the ratio split can alter any of them.
            this.Q("#spec_select_list").ForEach(el =>
            {
                el.SetAttr("changed", "1");
            }, ":root>tr:not(.header)");
        }
        /// <summary>
        /// 单品零售价输入框改变，计算总价和占比
        /// </summary>
        /// <param name="e"></param>
        [EditValueChanged("[field='retail_price']")]
        void OnEditPriceChange(Element e)
        {
            // The split reads the field named by priceField, so when that is not retail_price this
            // edit changes the totals but not the shares.
            CalculateRation(false, 1);
            CalcGoodsTotal();
            this.Q("#spec_select_list").ForEach(el =>
            {
                el.SetAttr("changed", "1");
            }, ":root>tr:not(.header)");
        }
        /// <summary>
        /// 当金额比例：值修改
        /// </summary>
        /// <param name="e"></param>
        [EditValueChanged("[field='ratio']")]
        void OnRatioChange(Element e)
        {
            // A hand-typed ratio is only flagged, not redistributed: changedRatio lets
            // OnClickRatioChange count it, auto_distribution makes CalculateRation keep it when
            // bAuto is true, and red marks the edited cell; nothing here clears either attribute.
            var tr = e.SelectParent("tr");
            tr.SetAttr("changedRatio", 1); //被修改
            tr.SetAttr("auto_distribution", 1);//自动分摊占比
            e.SetStyleAttr("color", "red");
        }

        /// <summary>
        /// Splits a total ratio of 1 over non-fixed rows in proportion to price times quantity, or
        /// to quantity when that amount is 0 or less. With bAuto false every non-fixed row is
        /// recomputed and ratioTotal is ignored; with bAuto true rows carrying auto_distribution
        /// keep their ratio and the others share 1 minus ratioTotal.
        /// </summary>
        private void CalculateRation(bool bAuto = false, decimal ratioTotal = 0.0M)
        {
            var tempArrTr = new List<Element>();
            bool quit = false;
            decimal tmpRatioTotal = 0;

            // 成本价为0 时；采取数目计算
            // 成本价为负数 继续采取金额占比
            if (priceField == "cost_price")
            {
                // With cost pricing each live row's cost is fetched from the database by spec id
                // and kept in row data for the steps below.
                this.ForEach(element =>
                {
                    int spec_id = element.GetData("spec_id",0);
                    object specCost = DB.Call("finance.StockCost.getCostPrice", spec_id);
                    element.SetData("cost_price", specCost.ToString());
                }, "#spec_select_list >tr:not(.header):not([deleted])");
            }
            this.ForEach(element =>
            {
                // Once the kept ratios pass 1 the remaining rows are ignored; rows already visited
                // may have had their ratio set to 0.
                if (quit) return;
                // && binds tighter than ||, so a row qualifies either by having valid price and
                // ratio cells (non-cost pricing) or by a cost of 0 or more (cost pricing); a row
                // that fails is neither split nor counted.
                if (priceField != "cost_price" && element.Q(string.Format("td[field='{0}'][invalid],td[field='ratio'][invalid]", priceField)) == null || 
                    (priceField == "cost_price" && element.GetData("cost_price", 0M) >= 0M))
                {
                    // A non-fixed row joins the split and its ratio is cleared now; in auto mode a
                    // row flagged auto_distribution instead falls through and keeps its ratio.
                    if (!element.Field("is_fixed_price").BoolValue)
                    {
                        if (element.AttrInt("auto_distribution") == 0 || !bAuto)//如果这条数据不是自动分摊的，那么就自动算
                        {
                            tempArrTr.Add(element);
                            element.Field("ratio").SetValue(0M, true);
                            return;
                        }
                    }

                    //不参与自动计算的商品的金额占比总和
                    tmpRatioTotal += element.Field("ratio").Value.ToDecimal(0);
                    // Fixed-price rows and kept manual rows add their ratio; e.g. kept ratios 0.6
                    // and 0.5 give 1.1, which stops the split with an alert.
                    if (tmpRatioTotal > 1)
                    {
                        quit = true;
                    }
                }
            }, ("#spec_select_list >tr:not(.header):not([deleted])"));

            if (quit)
            {
                // Returns before distributing, so rows cleared above stay at 0 until the ratios
                // are corrected.
                Alert("填写的占比金额总和不能大于1");
                return;
            }

            var tempArrTrLen = tempArrTr.Count;
            if (tempArrTrLen > 0)//如果数组里有数据，说明有非固定价格的商品
            {
                decimal ContentAmount = 0;//单价*数量 总和
                decimal ContentSum = 0;//数量总和
                for (int i = 0; i < tempArrTrLen; ++i)
                {
                    var tr = tempArrTr[i];
                    if (priceField == "cost_price")
                    {
                        ContentAmount += tr.GetData("cost_price", 0M) * tr.Field("num").DecimalValue;//计算每条数据的金额*数量的总和
                    }
                    else
                    {
                      ContentAmount += tr.Field(priceField).DecimalValue * tr.Field("num").DecimalValue;//计算每条数据的金额*数量的总和
                    }
                    ContentSum += tr.Field("num").DecimalValue;//数量总和
                }
                // An amount of 0 or less falls back to quantity shares; e.g. quantities 1 and 3
                // with bAuto false give the first row 1/4 = 0.25 and the last row 1 - 0.25 = 0.75.
                if (ContentAmount <= 0)//当金额为0时，采取数量来分摊
                {
                    decimal sum = 0;//已分摊的占比之和
                    for (int i = 0; i < tempArrTrLen - 1; ++i)//除了最后一个数据
                    {
                        var tr = tempArrTr[i];
                        var num = tr.Field("num").Value.ToDecimal(0);
                        decimal ret = 0;
                        // A ContentSum of 0 leaves ret at 0 instead of dividing by zero.
                        if (ContentSum > 0)
                        {
                            ret = num / ContentSum * (1 - (bAuto ? ratioTotal : 0));
                        }
                        string ratio = ModelUtils.ToAmount(ret);
                        // A rounded share that would push the sum over 1 is skipped, leaving that
                        // row at the 0 set earlier.
                        if (( sum) + Convert.ToDecimal(ratio) > 1)
                        {
                            continue;
                        }
                        tr.Field("ratio").SetValue(ratio);
                        sum += ratio.ToDecimal(0);
                    }

                    // When the earlier rows already use the whole 1, the last row keeps its 0.
                    if (sum >= 1)
                        return;
                    // The last row takes whatever remains, so the shares add up to exactly 1 (or 1
                    // minus ratioTotal) despite ToAmount rounding; a last row with quantity 0 or
                    // less gets 0.
                    decimal lastRet = (1 - (bAuto ? ratioTotal : 0) - sum);
                    decimal lastnum = tempArrTr[tempArrTrLen - 1].Field("num").Value.ToDecimal(0);
                    string lastRatio = ModelUtils.ToAmount(lastnum <= 0 ? 0 : lastRet);
                    tempArrTr[tempArrTrLen - 1].Field("ratio").SetValue(lastRatio);
                }
                else
                {
                    // Amount shares: prices 10 and 20 with quantity 1 each give ContentAmount 30,
                    // so the first row gets ToAmount(10/30) and the last row 1 minus that rounded
                    // value.
                    decimal sum = 0;
                    for (int i = 0; i < tempArrTrLen - 1; ++i)//除了最后一个数据
                    {
                        var tr = tempArrTr[i];
                        var num = tr.Field("num").Value.ToDecimal(0);
                        // With cost pricing the price comes from the row data stored above,
                        // otherwise from the grid field named by priceField.
                        decimal price = priceField == "cost_price" ? tr.GetData("cost_price", 0M) : tr.Field(priceField).Value.ToDecimal(0);
                        decimal ret = price * num / ContentAmount * (1 - (bAuto ? ratioTotal : 0));
                        string ratio = ModelUtils.ToAmount(ret);
                        if (sum + Convert.ToDecimal(ratio) > 1)
                        {
                            continue;
                        }
                        tr.Field("ratio").SetValue(ratio);
                        sum += ratio.ToDecimal(0);
                    }

                    if (sum >= 1)
                        return;
                    decimal lastRet = (1 - (bAuto ? ratioTotal : 0) - sum);
                    decimal lastnum = tempArrTr[tempArrTrLen - 1].Field("num").Value.ToDecimal(0);
                    string lastRatio = ModelUtils.ToAmount(lastnum <= 0 ? 0 : lastRet);
                    tempArrTr[tempArrTrLen - 1].Field("ratio").SetValue(lastRatio);
                }
            }
        }


        #region "自动分摊占比"
        /// <summary>
        /// 自动分摊金额占比点击更改
        /// </summary>
        [Click("#btn_ratio_change")]
        void OnClickRatioChange()
        {
            // Adds up the ratios of hand-edited rows into ratiototal, lets CalculateRation split
            // the rest over the other non-fixed rows, then resets the field; e.g. one row typed at
            // 0.4 leaves 0.6 for the others.
            this.ForEach(element =>
            {
                ratiototal += element.Field("ratio").DecimalValue;
            }, "#spec_select_list>tr[changedRatio]:not(.header)");
            this.CalculateRation(true, ratiototal);
            ratiototal = 0;

            this.ForEach(el =>
            {
                el.SetAttr("changed", "1");
            }, "#spec_select_list>tr:not(.header)");
        }
        #endregion

        /// <summary>
        /// Accumulator used only by OnClickRatioChange; it is 0 between calls.
        /// </summary>
        decimal ratiototal = 0;
        #region "根据组合装明细计算零售价"
        /// <summary>
        /// 根据组合装明细计算零售价
        /// </summary>
        void OnCalcRetailPrice()
        {
            // Sums retail_price times quantity over rows whose price, ratio and quantity cells are
            // all valid, and writes the result to the header retail price with 4 decimals.
            decimal retailPrice = 0;
            this.ForEach(element =>
            {
                if (element.Q("td[field='retail_price'][invalid],td[field='ratio'][invalid],td[field='num'][invalid]") == null)
                {
                    var num = element.Field("num").DecimalValue;
                    retailPrice += element.Field("retail_price").DecimalValue * num;
                }
            }, "#spec_select_list>tr:not(.header)");
            Q("#goods_suite_info widget[field='retail_price']").SetValue(retailPrice.ToString(4, false));
        }

        #endregion
        [Click("#btn_save")]
        void OnClickSave()
        {
            // Each check below ends the save with an alert or a declined prompt and leaves the
            // dialog open.
            if (!this.Validate())
            {
                return;
            }

            var specList = Q("#spec_select_list");
            var Info = Q("#goods_suite_info");
            int spec_count = 0;
            bool bResult = true;
            string noInputSuiteNo = Info.Field("suite_no").StringValue;
            // A suite_no longer than 40 characters is refused before any row is checked.
            if (noInputSuiteNo.Length > 40)
            {
                Alert("商家编码超长：不能超过40个字符【" + noInputSuiteNo + "】");
                return;
            }

            #region "明细数据检查"
            //无字段权限
            Element changedNoRightElem = Info.Q("widget[no_right][changed]");
            // Collected now for the update step, where these fields are removed from the header
            // parameters.
            var noRightElems = Info.A("widget[no_right]");
            if (changedNoRightElem != null)
            {
                // The message names the field by its label, taken from the parent's text with
                // colons removed.
                string noRightLabel = changedNoRightElem.Parent.GetText();
                Alert("无" + noRightLabel.Replace(":", string.Empty) + "字段权限");
                return;
            }
            //单品的数量金额数据确认
            specList.ForEach((element) =>
            {
                // Counts live rows and fails on any row with an invalid price or ratio cell.
                if (element.Q("td[field='retail_price'][invalid],td[field='ratio'][invalid]") != null)
                {
                    bResult = false;
                    return;
                }
                ++spec_count;
            }, "tr:not([deleted]):not(.header)");

            if (!bResult)
            {
                Alert("录入数据不是有效数字");
                return;
            }

            if (spec_count == 0)
            {
                Alert("请选择单品");
                return;
            }

            decimal retailPrice = Info.Field("retail_price").DecimalValue;
            decimal ratio = 0; //非固定价格商品的金额占比之和
            decimal tmpRetailPrice = 0;// 组合装固定价格商品的价格总和
            int fixedprice_count = 0;
            // Non-fixed rows add up their ratio; fixed rows add their unit retail_price (not times
            // quantity) and the running total must stay within the suite retail price, e.g. suite
            // price 100 with fixed rows 60 and 50 fails at the second row, which is checked and
            // its price focused.
            foreach (var element in specList.Rows())
            {
                if (element.AttrExists("deleted"))
                {
                    continue;
                }

                if (!element.Field("is_fixed_price").BoolValue)
                {
                    //非固定价格的商品金额占比求和
                    ratio += element.Field("ratio").Value.ToDecimal(0);
                }
                else
                {
                    //固定价格的商品金额求和
                    ++fixedprice_count;
                    tmpRetailPrice += element.Field("retail_price").Value.ToDecimal(0);
                    if (tmpRetailPrice > retailPrice)
                    {
                        Alert("固定价格的单品价格总和不能高于组合装的零售价");
                        element.SetState(ElementState.STATE_CHECKED, 0, true).Field("retail_price").SetState(ElementState.STATE_FOCUS, 0, true);
                        return;
                    }
                }
            }

            // One spec cannot be fixed price; otherwise the non-fixed ratios must equal 1 exactly,
            // so a sum of 0.9999, or 0 when every row is fixed, is refused.
            if (spec_count == 1 && fixedprice_count > 0)
            {
                Alert("单个商品不能固定价格");
                return;
            }
            else
            {
                if (!ratio.Equals(1))
                {
                    Alert("非固定价格商品金额占比总和不为1");
                    return;
                }
            }

            //组合装打印方式 为组合装明细的组合装不可有组合装大件属性
            if (Info.Field("print_suite_mode").IntegerValue == 0 && Info.Field("large_type").IntegerValue > 0 && !Confirm("打印方式为【组合装明细】的组合装无法按组合装大件属性拆分，是否继续保存？"))
            {
                return;
            }

            #endregion

            // Copy-and-new saves with suiteId 0 so the insert path runs; otherwise suiteId from
            // args picks insert (0) or update.
            int suiteId = args.ContainsKey("isCopyNew") && (int)args["isCopyNew"] == 1 ? 0 : (int)args["suiteId"];

            //收集信息
            var eps = Info.Inputs("[field]:not([not_update]):not([not_insert])");
            // On update the no_right fields are removed from the header parameters, so their
            // values are not sent.
            if (suiteId > 0)
            {
                foreach (var le in noRightElems)
                {
                    eps.Remove(le.Attr("field"));
                }
            }

            //明细
            List<object> specParams = new List<object>();
            // Only rows marked changed are sent; new rows (rec_id 0) carry suite_id, stored rows
            // carry rec_id, and both send their retail price as fixed_price.
            specList.ForEach((element) =>
            {
                var detail = element.Inputs("[field]:not([not_used])");
                var recId = element.RecId();
                if (recId == 0)
                {
                    detail["suite_id"] = suiteId;
                    //固定价格 = 计算后的单品零售价
                    detail["fixed_price"] = element.Field("retail_price").Value;
                }
                else
                {
                    detail["rec_id"] = recId;
                    //固定价格 = 计算后的单品零售价
                    detail["fixed_price"] = element.Field("retail_price").Value;
                }
                specParams.Add(detail);
            }, "tr[changed]:not([deleted])");
            // Rows flagged deleted are sent as rec_id plus is_deleted 1; OnClickDelSpec gives this
            // flag only to stored rows.
            specList.ForEach((element) =>
            {
                var detail = new Dictionary<string, object> { { "rec_id", element.RecId() }, { "is_deleted", 1 } };
                specParams.Add(detail);
            }, "tr[deleted]");

            //数据库操作
            try
            {
                // The database returns the numbers of suites with the same details, empty when
                // there are none; with allowCreateSameSuite false the save stops, optionally
                // copying those numbers to the clipboard.
                string concatedSuiteNo = (string)DB.Call("goods.Suite.queryRepeatSuite", specParams, suiteId);
                if (!String.IsNullOrEmpty(concatedSuiteNo))
                {
                    if (!allowCreateSameSuite)
                    {
                        if (ConfirmTwoBtn(string.Format("创建失败，存在相同组合装明细的组合装【{0}】", concatedSuiteNo), "示例ERP旗舰版", "复制商家编码"))
                        {
                            CommonUtil.Utils.SetClipboardText(concatedSuiteNo);
                        }
                        return;
                    }
                    // A return of 2 cancels the save, 6 copies the numbers and continues, and any
                    // other value continues.
                    int ret = ConfirmTriBtn(string.Format("存在包含单品相同的组合装【{0}】，是否保存", concatedSuiteNo), "示例ERP旗舰版", "是并复制编码", "是(Y)", "否(N)");
                    if (ret == 2)
                    {
                        return;
                    }

                    if (ret == 6)
                    {
                        CommonUtil.Utils.SetClipboardText(concatedSuiteNo);
                    }
                }

                // The image address is not a form field, so it is added here from imageUrl.
                eps["img_url"] = imageUrl;

                //检测商品备注中是否有换行符
                string lineBreakMemo = string.Empty;
                // Only a CRLF in the remark triggers the prompt, and the message names the
                // suite_no.
                if (eps.ContainsKey("remark") && eps["remark"].ToString().Contains("\r\n"))
                {
                    lineBreakMemo += eps["suite_no"].ToString();
                }
                if (lineBreakMemo != string.Empty)
                {
                    // The prompt shows when no snooze time is stored or the stored time has
                    // passed; that time is kept in LDB.Cfg, apart from DB.Cfg.
                    if (String.IsNullOrEmpty(LDB.Cfg.Get("suite_remark_today_will_notice", string.Empty)) ||
                    DateTime.Compare(DateTime.Parse(LDB.Cfg.Get("suite_remark_today_will_notice", string.Empty)), DateTime.Now) <= 0)
                    {
                        var remarkInput = new RemarkInput()
                        {
                            Title = string.Empty,
                            Value = "商家编码" + lineBreakMemo + "商品备注中存在换行符，可能造成订单、货品库存页面的行高度变大，是否继续保存？"
                        };
                        //今日不再提醒
                        var isRemindAfterClose = new CheckInput() { Title = "今日不再提醒", Value = false };

                        if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { remarkInput, isRemindAfterClose }) == IDOK)
                        {
                            //选中，今日不再提醒
                            if (isRemindAfterClose.Value)
                            {
                                // Snoozing stores the next day's midnight, so a save at any hour
                                // hides the prompt until 00:00 after it.
                                string remindTime = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd") + " 00:00:00";
                                LDB.Cfg["suite_remark_today_will_notice"] = remindTime;
                            }
                        }
                        else
                        {
                            // Closing the prompt without OK cancels the save.
                            return;
                        }
                    }
                }
                if (suiteId > 0)//修改
                {
                    // The first call passes 1; when it reports a non-empty dup_no, a code shared
                    // with a deleted item, the user must confirm and the same call is repeated
                    // with 0, while declining returns without closing.
                    var ret = (IDictionary<string, object>)DB.Call("goods.Suite.update", suiteId, eps, specParams,1);
                    if (!String.IsNullOrEmpty((string)ret["dup_no"]))
                    {
                        if (!Confirm("商家编码:  " + ret["dup_no"] + "\r\n与已删除的货品重复，继续使用该商家编码请确认！！"))
                            return;
                        DB.Call("goods.Suite.update", suiteId, eps, specParams, 0);
                    }
                }
                else//新增
                {
                    // Insert follows the same two-step pattern, passing goods_id when the suite
                    // was copied from a product, else 0.
                    var ret = (IDictionary<string, object>)DB.Call("goods.Suite.insert", eps, specParams, args.ContainsKey("goods_id") ? args["goods_id"] : 0,1);
                    if (!String.IsNullOrEmpty((string)ret["dup_no"]))
                    {
                        if (!Confirm("商家编码:  " + ret["dup_no"] + "\r\n与已删除的货品重复，继续使用该商家编码请确认！！"))
                            return;
                        DB.Call("goods.Suite.insert", eps, specParams, args.ContainsKey("goods_id") ? args["goods_id"] : 0, 0);
                    }
                }

            }
            catch (DbException e)
            {
                // Known constraint names are mapped to readable messages, and the dialog stays
                // open.
                ShowException(e, new Dictionary<string, string>
				                 {
									{"UX_goods_suite_no", "商家编码不能重复" },
                                    {"UK_goods_barcode", "条形码不能重复" },
                                    {"UK_goods_barcode_target", "条形码不能重复"},
                                    {"UK_goods_merchant_no", "商家编码不能重复"},
                                    {"UK_goods_merchant_no_target", "商家编码不能重复"},
                                    {"fk_goods_suite_detail_goods_spec1_idx", "商家编码不能重复"},
                });
                return;
            }

            // Reached only when every step above succeeded.
            EndDialog(IDOK);
        }
        #region"获取单品总重量"
        /// <summary>
        ///  获取单品总重量
        /// </summary>
        void GetTotalWight()
        {
            // Weight is quantity times the spec_weight kept in row data, summed over live rows;
            // e.g. 2 × 0.5 plus 1 × 1.2 gives 2.2 in the weight field.
            decimal tWeight = 0;
            this.ForEach(element =>
            {
                decimal specWeight = element.GetData("spec_weight", 0.0M);
                tWeight += element.Field("num").DecimalValue * specWeight;
            }, "#spec_select_list>tr:not(.header):not([deleted])");
            this.Field("weight").SetValue(tWeight);
        }
        #endregion

        #region "使用单品的价格"
        /// <summary>
        ///使用单品的价格
        /// </summary>
        [Click("#btn_use_spec_price")]
        void OnClickUseSpecPrice()
        {
            // Each suite price becomes the sum of quantity times the matching spec price over live
            // rows; a column flagged no_right is left out, and a header field flagged no_right is
            // not overwritten. The retail total reads spec_retail_price, the others fields of the
            // same name.
            decimal totalRetailPrice = 0;
            decimal totalWholesalePrice = 0;
            decimal totalMemberPrice = 0;
            decimal totalMarketPrice = 0;

            this.ForEach(element =>
            {
                decimal num = element.Field("num").DecimalValue;
                if (!element.Field("spec_retail_price").AttrExists("no_right"))
                {
                    decimal spec_retail_price = element.Field("spec_retail_price").DecimalValue;
                    totalRetailPrice += num * spec_retail_price;
                }
                if (!element.Field("wholesale_price").AttrExists("no_right"))
                {
                    decimal wholesale_price = element.Field("wholesale_price").DecimalValue;
                    totalWholesalePrice += num * wholesale_price;
                }
                if (!element.Field("member_price").AttrExists("no_right"))
                {
                    decimal member_price = element.Field("member_price").DecimalValue;
                    totalMemberPrice += num * member_price;
                }
                if (!element.Field("market_price").AttrExists("no_right"))
                {
                    decimal market_price = element.Field("market_price").DecimalValue;
                    totalMarketPrice += num * market_price;
                }
            }, "#spec_select_list>tr:not(.header):not([deleted])");
            if (!this.Field("retail_price").AttrExists("no_right"))
            {
                this.Field("retail_price").SetValue(ModelUtils.ToAmount(totalRetailPrice)).SetAttr("changed", "1");
            }
            if (!this.Field("wholesale_price").AttrExists("no_right"))
            {
                this.Field("wholesale_price").SetValue(ModelUtils.ToAmount(totalWholesalePrice)).SetAttr("changed", "1");
            }
            if (!this.Field("member_price").AttrExists("no_right"))
            {
                this.Field("member_price").SetValue(ModelUtils.ToAmount(totalMemberPrice)).SetAttr("changed", "1");
            }
            if (!this.Field("market_price").AttrExists("no_right"))
            {
                this.Field("market_price").SetValue(ModelUtils.ToAmount(totalMarketPrice)).SetAttr("changed", "1");
            }
        }
        #endregion

        #region "添加图片地址"
        /// <summary>
        /// 添加图片地址
        /// </summary>
        [Click("#btn_add_image")]
        void OnAddImage()
        {
            // The typed address replaces imageUrl only when the dialog returns OK.
            var imgUrl = new TextInput() { Title = "请输入图片URL：" };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { imgUrl }) == IDOK)
            {
                imageUrl = imgUrl.Value;
            }
        }
        #endregion

        #region "上传图片"
        /// <summary>
        /// 上传图片
        /// </summary>
        [Click("#btn_upload_image")]
        void OnUploadImage()
        { 
            // Cancelling the file dialog, or a null upload result, leaves imageUrl unchanged.
            var fileName = CommonUtil.Utils.GetOpenFile(this.Hwnd(true), "PNG,JPG,GIF|PNG;*.png;JPG;*.jpg;GIF;*.gif;|");

            if (string.IsNullOrEmpty(fileName))
            {
                return;
            }

            var remoteUrl = Service.ImageService.UploadToCOS(Hwnd(true), fileName);
            if(remoteUrl == null)
            {
                return;
            }

            imageUrl = remoteUrl;
        }
        #endregion

        #region"单品汇总总数量&总金额"
        /// <summary>
        /// 单品汇总总数量&总金额
        /// </summary>
        void CalcGoodsTotal()
        {
            // Totals are skipped while any live row has an invalid quantity or price, so the last
            // computed totals stay shown.
            if (!this.OnCheckDecimal())
            {
                return;
            }
            decimal goodsCount = 0;
            decimal goodsAmount = 0;
            this.ForEach(element =>
            {
                // The amount uses retail_price whatever priceField is; e.g. 2 at 15 and 1 at 30
                // give count 3 and amount 60.
                goodsAmount += element.Field("num").DecimalValue * element.Field("retail_price").DecimalValue;
                goodsCount += element.Field("num").DecimalValue;
            }, "#spec_select_list > tr:not([deleted]):not(.header)");
            Q("#goods_all_count").SetValue(ModelUtils.ToGoodsNum(goodsCount), true);
            Q("#goods_all_amount").SetValue(ModelUtils.ToAmount(goodsAmount), true);
        }
        bool OnCheckDecimal()
        {
            var el = Q("#spec_select_list");
            bool result = true;
            // The callback returns true once it meets an invalid row and false otherwise; result
            // only ever goes from true to false.
            el.ForEach((element) =>
            {
                if (element.Exists("td[field='num'][invalid]") || element.Exists("td[field='retail_price'][invalid]"))
                {
                    result = false;
                    return true;
                }
                return false;
            }, "tr:not([deleted]):not(.header)");

            return result;
        }
        #endregion

        #region
        string getPriceField()
        {
            // Maps the configured code to a row price field; 4 selects cost_price, which
            // CalculateRation fetches from the database, and any other unknown code falls back to
            // retail_price.
            var compute_rate = DB.Cfg.Get("goods_suite_price_compute_rate",0);
            switch (compute_rate)
            {
                case 0:
                    return "retail_price";
                case 1:
                    return "wholesale_price";
                case 2:
                    return "member_price";
                case 3:
                    return "market_price";
                case 4:
                    return "cost_price";
                default:
                    return "retail_price";
            }
        }
        #endregion

        #region "备注展开编辑"
        /// <summary>
        /// 鼠标点击时，弹出框展开填写明细备注
        /// </summary>
        /// <param name="el"></param>
        /// <param name="evt"></param>
        /// <returns></returns>
        [MouseEvent("plaintext.single", 0x10004u)]
        bool OnMouseClickOnMemo(Element el, MouseArguments evt)
        {
            // Only a click within 28 pixels of the cell's right edge opens the editor; the event
            // is reported as handled either way.
            if (el.GetLocation(ElementAreas.VIEW_RELATIVE).Right - evt.X < 28)
            {

                // Read-only cells open the editor with no callback, so nothing can be written
                // back.
                bool readonlyCell = el.GetState(ElementState.STATE_READONLY);
                string tmpStr = el.StringValue;

                Action<string> valueAssignCb = null;
                if (!readonlyCell)
                {
                    // Writing back sets the value, marks the row (or the cell when it has no row)
                    // changed, and posts EDIT_VALUE_CHANGED so the usual value-change handlers
                    // run.
                    valueAssignCb = (string msg) =>
                    {
                        el.SetValue(msg);
                        if (el.SelectParent("tr") == null)
                        {
                            el.SetAttr("changed", string.Empty, true);
                        }
                        else
                        {
                            el.SelectParent("tr").SetAttr("changed", string.Empty, true);
                        }
                        el.PostEvent(BehaviorEvents.EDIT_VALUE_CHANGED, IntPtr.Zero, 0);
                    };
                }
                var param = new ExpandEditDisplayParams
                {
                    Text = tmpStr,
                    Readonly = readonlyCell,
                    PersistPosition = true,
                    Callback = valueAssignCb,
                };
                // One popup is reused: while it is visible it is reloaded with the new cell's text
                // and callback instead of opening another.
                if (remarkPopWindow != null && remarkPopWindow.IsVisible())
                {
                    remarkPopWindow.Load(param);
                    return true;
                }

                remarkPopWindow = MakeWindow<ExpandEditDisplayWindow, ExpandEditDisplayParams>(null, param);
            }
            return true;
        }

        //记住弹出edit框的实例
        private ExpandEditDisplayWindow remarkPopWindow = null;

        [MouseEvent("plaintext.single", 0x10002u)]
        bool OnMouseMoveOnMemo(Element el, MouseArguments evt)
        {
            // Uses the same 28-pixel zone as the click handler, setting cursor type 13 inside it
            // and type 1 elsewhere.
            if (el.GetLocation(ElementAreas.VIEW_RELATIVE).Right - evt.X < 28)
            {
                evt.CursorType = 13;
            }
            else
            {
                evt.CursorType = 1;
            }
            return true;
        }
        #endregion
    }
}
