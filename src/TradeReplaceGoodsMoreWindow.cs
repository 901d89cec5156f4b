/*
 * Replaces several order lines of a trade with a user-built list of new specs and suites, and
 * spreads the old lines' shared amount over the new rows. OnLoad binds the old lines and groups
 * them by a key of src_oid plus platform_id. For each key it records the summed share amount, the
 * row ids and whether any row is a suite, and it also sets the overall oldAmount and the group
 * count oldCount. Every add or delete on the new list calls ComputeSharePrice, which deals
 * consecutive new rows to the old groups in order and fills their share_price. OnSave checks the
 * new total against oldAmount, and optionally checks for equal retail totals, before the server
 * call.
 */
namespace LorreZo.Control
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using CommonUtil;
    using Htmlayout;
    using LorreZo.Model;

    /// <summary>
    /// 订单换货-多个
    /// </summary>
    [Window(View = "sales/trade_check/trade_replace_more.html",
        Title = "订单换货", Style = Style.WS_POPUP, Width = 1024, Height = 768)]
    class TradeReplaceGoodsMoreWindow : BaseWindow<TradeReplaceParams>
    {
        protected Element oldGoodsList;
        protected Element newGoodsList;
        [Htmlayout.Bind("#spec_list")]
        public Element specList;

        /// <summary>
        /// Each key is src_oid + "##" + platform_id and maps to the rec ids of the old rows that
        /// share it.
        /// </summary>
        private Dictionary<string, List<int>> oidDict = new Dictionary<string, List<int>>();//订单号-源订单号-meal_子单row_id
        private decimal oldAmount;//旧货品分摊金额和
        private Dictionary<string, decimal> oidAmountDict = new Dictionary<string, decimal>();//src_oid-分摊金额
        private int oldCount;//子单总数 （src_oid数量 ）
        /// <summary>
        /// For a suite key the count stays 1; for a non-suite key it counts the rows with that key.
        /// </summary>
        private Dictionary<string, int> oidCountDict = new Dictionary<string, int>();//suite组合装 src_oid-组合装数量
        private Dictionary<string, bool> oidSuiteDict = new Dictionary<string, bool>();//通过组合装还是单品 src_oid-true 或 false
        protected override void OnLoad()
        {
            oldGoodsList = Q("#old_goods_list");
            newGoodsList = Q("#new_goods_list");
            // The window is maximized unless the local config trade_replace_window_min is true.
            if (!LDB.Cfg.Get("trade_replace_window_min", false))
            {
                this.Maximize();
            }
            oldGoodsList.DbBind("sales.TradeEdit.getOrderDetails", this.args.OrderIds);//获取待替换货品列表
            Q("#edt_confirm").SetState(ElementState.STATE_FOCUS);
            foreach (Element element in oldGoodsList.Rows())
            {
                string srcOid = element.Field("src_oid").StringValue + "##" + element.GetData("platform_id", string.Empty);
                decimal shareAmount = element.Field("share_amount").DecimalValue;//分摊总价
                if (oidAmountDict.ContainsKey(srcOid))//获取分摊金额的总和   sum（共享金额）
                {
                    decimal amount = oidAmountDict[srcOid] + shareAmount;
                    oidAmountDict[srcOid] = amount;
                }
                else
                {
                    oidAmountDict.Add(srcOid, shareAmount);
                }
                if (oidDict.ContainsKey(srcOid))
                {
                    List<int> idLists = oidDict[srcOid];
                    idLists.Add(element.RecId());
                }
                else
                {
                    List<int> idLists = new List<int>();
                    idLists.Add(element.RecId());
                    oidDict.Add(srcOid, idLists);
                }

                bool isSuite = element.GetData("print_suite_mode", 0) > 0;
                // A key is marked as a suite once any of its rows has print_suite_mode above 0; a
                // later non-suite row cannot clear the mark, because only a stored false is
                // overwritten.
                if (oidSuiteDict.ContainsKey(srcOid))
                {
                    bool is_Suite = oidSuiteDict[srcOid];//已经存在的value值
                    if (!is_Suite)
                    {
                        oidSuiteDict[srcOid] = isSuite;
                    }
                }
                else
                {
                    oidSuiteDict.Add(srcOid, isSuite);
                }
                oldAmount += shareAmount;
            }

            // This second pass runs after every key's suite flag is final. A suite key adds 1 to
            // oldCount once, and a non-suite key adds 1 per row. For example, rows A, A (suite)
            // and B, B, B (single) give oldCount 4.
            foreach (Element element in oldGoodsList.Rows())
            {
                string srcOid = element.Field("src_oid").StringValue + "##" + element.GetData("platform_id", string.Empty);
                bool isSuite = oidSuiteDict[srcOid];
                    if (isSuite && !oidCountDict.ContainsKey(srcOid))
                    {
                        oidCountDict.Add(srcOid, 1);
                        oldCount++;
                    }
                    else if (!isSuite)
                    {
                        oldCount++;
                        if (oidCountDict.ContainsKey(srcOid))
                        {
                            oidCountDict[srcOid] = oidCountDict[srcOid] + 1;
                        }
                        else
                        {
                            oidCountDict.Add(srcOid, 1);
                        }
                    }
            }
        }

        /// <summary>
        /// 添加单品
        /// </summary>
        [Htmlayout.Click("#btn_add_spec")]
        void OnAddSpec(Element e)
        {
            OmsGoodsSpecSelectParams selParam = new OmsGoodsSpecSelectParams { Multiple = true, WarehouseId = 0, WithNumber = true, LockWarehouse = false};            
            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, selParam) == IDOK)
            {
                var specIds = selParam.SpecIds;
                var numbers = selParam.Numbers;
                for (int i = 0; i < specIds.Count; i++)
                {
                    AddTradeGoods(specIds[i], numbers[i]);
                }
                ComputeSharePrice();
            }
        }

        /// <summary>
        /// 添加货品
        /// </summary>
        protected void AddTradeGoods(int specId, decimal selNum)
        {
            // An existing single-spec row with the same rec_id takes the added quantity instead of
            // a second row being created; suite rows are matched separately through
            // data-is_suite=1.
            Element row = newGoodsList.Q($":root > tr[rec_id={specId}][data-is_suite=0]");
            if (row != null)
            {
                decimal currentNum = row.Field("num").Value.ToDecimal();
                decimal addedNum = selNum.ToDecimal();
                row.Field("num").SetValue(ModelUtils.ToGoodsNum(currentNum + addedNum));
                SelectRow(newGoodsList, row);
                ComputeSharePrice();
                return;
            }
            Element trow = Q("#goods_spec_temp >tr").Clone();
            trow.AppendTo(newGoodsList);
            SelectRow(newGoodsList, trow);
            Row goodsRow = DB.Row("goods.GoodsSpec.get", specId);
            goodsRow["num"] = ModelUtils.ToGoodsNum(selNum);
            goodsRow["is_suite"] = "否";
            trow.Bind(goodsRow, "spec_id");//把goodsRow里面数据绑定到界面中
            // data-is_suite and retail_price are kept on the row for the duplicate lookup above,
            // for ComputeSharePrice and for OnSave.
            trow.SetData("is_suite", 0);
            trow.SetAttr("retail_price", goodsRow["retail_price"]);
            ComputeSharePrice();
        }

        protected void SelectRow(Element list, Element row)
        {
            // Only one row stays checked: the previously checked row loses its checked and current
            // state before the given row gains both.
            Element selRow = list.Q("tr:checked");
            if (selRow != null && selRow != row)
            {
                selRow.SetState(0, ElementState.STATE_CHECKED | ElementState.STATE_CURRENT);
            }
            row.SetState(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, 0);
        }

        private void ComputeSharePrice()
        {
            var rowCount = newGoodsList.RowCount();
            // Shares are recomputed only once the new list has at least as many rows as there are
            // old groups; until then, existing share_price values stay as they are.
            if (rowCount < oldCount)
                return;
            // New rows are dealt to old groups in order: each group gets div rows and the first
            // mod groups get one more. With 5 new rows and oldCount 2, div is 2 and mod is 1, so
            // the first group takes children 1 to 3 and the second takes children 4 and 5.
            int div = rowCount / oldCount;
            int mod = rowCount % oldCount;
            List<string> handledSrcOid = new List<string>();
            // Child indices start at 1, so child 0 of the new list is never given a share.
            int tStart = 1;
            foreach (Element oRow in oldGoodsList.Rows())
            {
                string key = oRow.Field("src_oid").StringValue + "##" + oRow.GetData("platform_id", string.Empty);
                // A suite key is handled once, with its summed amount; a non-suite key is handled
                // per old row, with that row's own share_amount.
                if (oidSuiteDict[key] && handledSrcOid.Contains(key)) continue;
                decimal oldLeftShareAmont = oRow.Field("share_amount").DecimalValue;
                if (oidSuiteDict[key])
                {
                    oldLeftShareAmont = oidAmountDict[key];
                }
                decimal leftShareAmonut = oldLeftShareAmont;
                int tNum = div;
                if (mod > 0)
                {
                    tNum++;
                    mod--;
                }
                decimal retailPriceSum = 0;//总零售价格
                decimal numberSum = 0;//总数量
                decimal newRetailSum = 0;//货品数量*货品零售价
                for (int i = 0; i < tNum; i++)
                {
                    var row = newGoodsList.Child(tStart + i );
                    
                    decimal gNum = row.Field("num").DecimalValue;
                    decimal retailPrice = row.Attr("retail_price").ToDecimal() * gNum;
                    retailPriceSum += retailPrice;
                    numberSum += gNum;
                }
                // Every row but the last gets a share rounded by ModelUtils.ToAmount, in
                // proportion to num times retail_price, or to num alone when the retail total is
                // not positive. The last row takes what is left, so the group's shares add up to
                // its amount exactly. Splitting 100 over rows with retail totals 30 and 70 gives
                // 30 and then the remaining 70.
                int lastIndex = tNum - 1;
                for (int i = 0; i < tNum; i++)
                {
                    decimal sharePrice = 0;
                    var row = newGoodsList.Child(tStart + i);
                    var gNum = row.Field("num").DecimalValue;
                    if (i == lastIndex)
                    {
                        sharePrice = leftShareAmonut;
                    }
                    else
                    {
                        if (retailPriceSum <= 0)
                        {
                            string sPrice = ModelUtils.ToAmount(gNum * oldLeftShareAmont / numberSum);
                            sharePrice = decimal.Parse(sPrice);

                        }
                        else
                        {
                            decimal retailPrice = row.Attr("retail_price").ToDecimal() * gNum;

                            string sPrice = ModelUtils.ToAmount(retailPrice * oldLeftShareAmont / retailPriceSum);
                            sharePrice = decimal.Parse(sPrice);
                        }

                        leftShareAmonut -= sharePrice;
                    }

                    // share_price is stored per unit, so the row's share is divided by its num.
                    row.Field("share_price").SetValue(ModelUtils.ToAmount(sharePrice / gNum));
                }
                tStart += tNum;
                handledSrcOid.Add(key);
            }
        }

        [Click("#btn_confirm")]
        protected void OnClickConfirm()
        {
            var inputElem = Q("#edt_confirm");
            string barcode = inputElem.StringValue;
            if (string.IsNullOrEmpty(barcode))
            {
                Alert("请输入内容");
                return;
            }
            // A barcode may resolve to one item or to a list; each resolved item is added with
            // quantity 1, as a suite or a spec according to its IsSuite flag.
            GoodsBriefInfo gInfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, true, 0, true);
            if (gInfo == null)
            {
                Alert("没有找到相应的货品");
                inputElem.SetState(ElementState.STATE_FOCUS, 0).SetValue(string.Empty);//清空
                return;
            }
            if (gInfo.isList)
            {
                gInfo.GoodsInfos.ForEach(o =>
                {
                    if (o.IsSuite)
                    {
                        AddTradeSuite(o.TargetId, 1);
                    }
                    else
                    {
                        AddTradeGoods(o.TargetId, 1);
                    }
                });
            }
            else if (gInfo.IsSuite)
            {
                AddTradeSuite(gInfo.TargetId, 1);
            }
            else
                AddTradeGoods(gInfo.TargetId, 1);

            // The input is cleared and refocused after a lookup so the next barcode can be scanned
            // straight away.
            inputElem.SetState(ElementState.STATE_FOCUS, 0).SetValue(string.Empty);
        }

        /** 添加套装 */
        [Htmlayout.Click("#btn_add_suite")]
        protected void OnAddSuite(Element e)
        {
            GoodsSuiteSelectParams selParam = new GoodsSuiteSelectParams { Multiple = true };
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, selParam) == IDOK)
            {
                var suiteList = selParam.SuiteInfoList;
                for (int i = 0; i < suiteList.Count; i++)
                    AddTradeSuite(suiteList[i].SuiteId, 1);
            }
        }

        /** 添加套装子货品 */
        private void AddTradeSuiteDetail(int suiteId)
        {
            // Each component of the suite is added as a single spec with its own num, merging with
            // any existing row for that spec.
            var rows = DB.Rows("goods.Suite.getDetail", suiteId);
            foreach (var row in rows)
            {
                AddTradeGoods((int)row["spec_id"], row["num"].ToDecimal());
            }
        }

        [Click("#btn_delete")]
        protected void OnDelSpec(Element e)
        {
            if (!Confirm("删除所选货品?")) return;
            newGoodsList.A(":root>tr:checked").ForEach(o => { o.Destroy();});
            ComputeSharePrice();
        }

        /** 双击删除*/
        [DblClickTR("#new_goods_list")]
        protected void OnDblClickSpecList(Element e)
        {
            // Unlike the delete button, double-click removes the checked rows without asking.
            newGoodsList.A(":root > tr:checked").ForEach(o => { o.Destroy(); });
            ComputeSharePrice();
        }

        protected void AddTradeSuite(int suiteId, decimal num)
        {
            // Suites merge the same way as specs, keyed by rec_id with data-is_suite=1, so a suite
            // and a spec with the same id stay on separate rows.
            Element row = newGoodsList.Q($":root > tr[rec_id={suiteId}][data-is_suite=1]");
            if (row != null)
            {
                row.Field("num").SetValue(ModelUtils.ToGoodsNum(row.Field("num").DecimalValue + num));//组合装数量累计
                row.SetState(ElementState.STATE_CHECKED);
                ComputeSharePrice();
                return;
            }

            Element trow = Q("#goods_spec_temp >tr").Clone();
            trow.AppendTo(newGoodsList);
            Row goodsRow = DB.Row("goods.Suite.get", suiteId);
            // Suite fields are copied onto the spec field names so the same row template and
            // binding serve both kinds of row.
            goodsRow["spec_id"] = suiteId;
            goodsRow["spec_no"] = goodsRow["suite_no"];
            goodsRow["goods_name"] = goodsRow["suite_name"];
            goodsRow["num"] = ModelUtils.ToGoodsNum(num);
            goodsRow["is_suite"] = "是";
            trow.Bind(goodsRow, "spec_id");
            trow.SetData("is_suite", 1);
            trow.SetAttr("retail_price", goodsRow["retail_price"]);
            ComputeSharePrice();
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            List<Dictionary<string, object>> toGoodsList = new List<Dictionary<string, object>>();
            newGoodsList.ForEach(element =>
            {
                var toGoodsInfo = new Dictionary<string, object>();
                toGoodsInfo["spec_id"] = element.RecId();
                var num = element.Field("num").DecimalValue;
                // Throwing inside the ForEach aborts the whole save as soon as any row has a zero
                // or negative quantity.
                if (num <= 0)
                    throw new AlertException("更换货品数量必须大于0");
                toGoodsInfo["num"] = num;
                toGoodsInfo["is_suite"] = element.GetData("is_suite", 0);
                decimal sharePrice = element.Field("share_price").DecimalValue;
                toGoodsInfo["share_price"] = sharePrice;
                toGoodsList.Add(toGoodsInfo);
            }, "tr:not(.header):not(.lv_filter)");

            if (toGoodsList.Count == 0)
            {
                Alert("更换货品不能为空");
                return;
            }

            decimal newAmount = 0;
            foreach (Element element in newGoodsList.Rows())
            {
                // The new total is share_price times num summed over the rows, which matches the
                // old total up to rounding; a gap above 0.1 blocks the save.
                newAmount += element.Field("share_price").Value.ToDecimal() * element.Field("num").Value.ToDecimal();
            }
            if (Math.Abs(newAmount - oldAmount) > 0.1m)
            {
                Alert("新货品的分摊总价之和:" + newAmount.ToString(4, false) + "与旧货品的分摊总价之和:" + oldAmount.ToString(4, false) + "的差值大于0.1");
                return;
            }

            bool equalReplace = DB.Cfg.Get("replace_goods_equal_price", false);//当前订单开启了定等价换货
            if (equalReplace)//开启等价换货 换出货品列表与换入货品列表的总零售价必须相等
            {
                decimal oldTotal = 0;
                decimal newTotal = 0;

                oldGoodsList.ForEach(element =>
                {
                    var num = element.Field("num").DecimalValue;
                    oldTotal += num * element.Field("retail_price").DecimalValue;
                }, "tr:not(.header):not(.lv_filter)");

                newGoodsList.ForEach(element =>
                {
                    var num = element.Field("num").DecimalValue;
                    newTotal += num * element.Field("retail_price").DecimalValue;
                }, "tr:not(.header):not(.lv_filter)");

                // With equal-price replacement on, the retail totals must match exactly, with no
                // rounding tolerance.
                if (newTotal != oldTotal)
                {
                    Alert("系统开启了等价换货，换出总价：" + oldTotal.ToString(4, false) + "   和换入货品总价：" + newTotal.ToString(4, false) + "   的总零售价不相等，不能进行换货。");
                    return;
                }
            }

            // The trade's version id is sent together with the replaced order ids and the new
            // rows.
            DB.Call("sales.TradeEdit.replaceMoreGoods", this.args.TradeId, this.args.VersionId, this.args.OrderIds, toGoodsList);
            Alert("保存成功");
            EndDialog(IDOK);
        }
    }
}
