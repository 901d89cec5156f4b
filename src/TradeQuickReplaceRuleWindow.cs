/*
 * Edits a quick goods-replacement rule, using one list of source goods to be replaced and one list
 * of replacement goods or bundles. Rows reach both lists from the stored rule's JSON, from the
 * spec and bundle pickers, from barcode entry, from strategy import and from file import, and they
 * are written back into the rule dictionary on save. AddTradeGoods and AddTradeSuite are the
 * shared entry points: each adds the quantity to an existing row with the same rec_id, or appends
 * a template row bound to a database record. The lists are read and written only when replace_type
 * 0 is checked, in both LoadRuleInfo and FillExtraRuleInfo.
 */
using System.Collections.Generic;
using System.Linq;

using Htmlayout;

using CommonUtil;

using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "sales/trade_check/trade_replace_rule.html",
        Title = "快速换货规则",
        Width = 1174,
        Height = 768,
        Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN | Htmlayout.Style.WS_TABSTOP)]
    internal class TradeQuickReplaceRuleWindow : TradeQuickRuleBaseWindow
    {
        /// <summary>
        /// Picks the numbered header and row templates, such as #new_goods_list_header1 and
        /// #goods_spec_temp1. CreateHeader, AddTradeGoods and AddTradeSuite all build from this
        /// value, so the header columns and row columns stay matched.
        /// </summary>
        private int HeaderType = 1;
        protected Element oldGoodsList;
        protected Element newGoodsList;

        protected override void OnLoad()
        {
            // Assigned before base.OnLoad runs, together with the cached list elements below.
            this.type = 4;
            this.oldGoodsList = this.Q("#old_goods_list");
            this.newGoodsList = this.Q("#new_goods_list");
            // Must run after newGoodsList is assigned, because CreateHeader rebuilds that element.
            this.CreateHeader();
            this.LoadCommonByKey("trade_check");
            base.OnLoad();
        }

        protected override void LoadRuleInfo()
        {
            // Both lists are emptied first because AddTradeGoods adds to any existing row with the
            // same rec_id. Rows left from a previous rule would otherwise inflate the loaded
            // quantities.
            this.Q("#old_goods_list").ListViewClear();
            this.Q("#new_goods_list").ListViewClear();
            var data = DB.Row("sales.TradeQuickOperate.getRuleInfo", this.ruleId);
            this.Q("#base_info").Bind(data);
            var replaceType = data["replace_type"].ToInteger();
            var orderRange = data["order_range"].ToInteger();
            var signType = data["sign_type"].ToInteger();

            if (data.ContainsKey("user_data_id"))
            {
                this.Q("#query_type").SetValue(data["user_data_id"]);
            }
            // Each radio is checked through a selector built from the stored value. For example,
            // replace_type 1 checks widget[name=replace_type][value=1].
            this.Q(string.Format("widget[name=replace_type][value={0}]", replaceType)).SetValue(true, true);
            this.Q(string.Format("widget[name=order_range][value={0}]", orderRange)).SetValue(true, true);
            this.Q(string.Format("widget[name=sign_type][value={0}]", signType)).SetValue(true, true);

            // Goods are restored only for replace_type 0, which is the same condition
            // FillExtraRuleInfo uses to save them.
            if (replaceType == 0)
            {
                // 原货品
                var fromGoodsList = data["from_goods_list"].ToString();
                if (!string.IsNullOrEmpty(fromGoodsList))
                {
                    // The stored JSON decodes to a list of ordered dictionaries, and each entry
                    // must carry spec_id and num.
                    var fromList = (List<object>)JSON.Decode(fromGoodsList);
                    foreach (OrderedDictionary<string, object> goodsItem in fromList)
                    {
                        // Quantities go through ToDecimal, so a stored fractional amount such as
                        // 1.5 is kept.
                        this.AddTradeGoods(goodsItem["spec_id"].ToInteger(), goodsItem["num"].ToDecimal(), true);
                    }
                }
                // 更换货品
                var toGoodsList = data["to_goods_list"].ToString();
                if (!string.IsNullOrEmpty(toGoodsList))
                {
                    var toList = (List<object>)JSON.Decode(toGoodsList);
                    foreach (OrderedDictionary<string, object> goodsItem in toList)
                    {
                        // is_suite decides between a bundle row and a plain spec row.
                        // FillGoodsList writes the same flag from the row data, so a saved rule
                        // loads back with the same row kinds.
                        if (goodsItem["is_suite"].ToBool())
                        {
                            this.AddTradeSuite(goodsItem["spec_id"].ToInteger(), goodsItem["num"].ToDecimal());
                        }
                        else
                        {
                            this.AddTradeGoods(goodsItem["spec_id"].ToInteger(), goodsItem["num"].ToDecimal(), false);
                        }
                    }
                }
            }
            // The handlers are called directly so the panel visibility and query type follow the
            // radios set above. OnOrderRangeChange sets #query_type to -1 unless order_range is 3,
            // so the user_data_id applied earlier survives only for range 3.
            this.OnAfterOperateTypeChange();
            this.OnChangeReplaceType();
            this.OnOrderRangeChange();
        }

        protected override void OnResetRuleInfo()
        {
            // Restores the defaults: order range 0, sign type 0, flag 0, an empty label, replace
            // type 0, ratio type 0 and two empty lists.
            this.Q("widget[name=order_range][value=0]").SetValue(true, true);
            this.Q("widget[name=sign_type][value=0]").SetValue(true, true);
            this.Q("#flag").SetValue(0, true);
            this.Q("#label").SetValue(string.Empty, true);
            this.Q("widget[name=replace_type][value=0]").SetValue(true, true);
            this.Q("widget[field=ratio_type]").SetValue(0, true);
            this.Q("#old_goods_list").ListViewClear();
            this.Q("#new_goods_list").ListViewClear();
            // With replace type 0 now checked, this shows the goods panel, and the next call sets
            // #query_type to -1.
            this.OnChangeReplaceType();
            this.OnOrderRangeChange();
        }

        [ButtonStateChanged("widget[name='replace_type']")]
        protected void OnChangeReplaceType()
        {
            // If the checked radio has no value attribute, this falls back to 0 and the
            // replacement panel is shown.
            var value = this.Q("widget[name=replace_type]:checked").AttrInt("value", 0);
            if (value == 0)
            {
                // 展开替换规则
                this.Q("#replace_goods_info").SetStyleAttr("display", "block", true);
            }
            else
            {
                this.Q("#replace_goods_info").SetStyleAttr("display", "none", true);
            }
        }

        protected override void FillExtraRuleInfo(Dictionary<string, object> ruleInfo)
        {
            var replaceType = this.Q("widget[name=replace_type]:checked").AttrInt("value", 0);
            if (replaceType == 0)
            {
                // FillGoodsList throws AlertException when either list has no data rows, which
                // stops the save before any key below is added.
                FillGoodsList(ruleInfo);
            }
            ruleInfo.Add("replace_type", replaceType);
            ruleInfo.Add("order_range", this.Q("widget[name=order_range]:checked").AttrInt("value", 0));
            // These keys match the fields bound into the list rows. Removing them leaves the goods
            // in the saved rule only through from_goods_list and to_goods_list.
            ruleInfo.Remove("spec_no");
            ruleInfo.Remove("goods_name");
            ruleInfo.Remove("spec_name");
            ruleInfo.Remove("retail_price");
            ruleInfo.Remove("num");
            ruleInfo.Remove("is_suite");
        }

        private void FillGoodsList(Dictionary<string, object> ruleInfo)
        {
            // A data row is any direct child tr without the header class. An empty source list
            // shows an alert and then throws, while an empty replacement list only throws.
            if (!this.oldGoodsList.Exists(":root > tr:not(.header)"))
            {
                this.Alert("原货品不能为空");
                throw new AlertException("原货品不能为空");
            }
            if (!this.newGoodsList.Exists(":root > tr:not(.header)"))
            {
                throw new AlertException("更换货品不能为空");
            }
            // 原货品
            var fromGoodsList = new List<Dictionary<string, object>>();
            // Each source row becomes spec_id (from rec_id), a decimal num, type 1 and is_suite 0.
            // Bundles added to this list are expanded into component specs by AddTradeSuiteDetail,
            // so no bundle row reaches this list through the shown handlers.
            this.oldGoodsList.ForEach((Element element) =>
            {
                var item = new Dictionary<string, object>();
                item["spec_id"] = element.RecId();
                item["num"] = element.Field("num").DecimalValue;
                item["type"] = 1;
                item["is_suite"] = 0;
                fromGoodsList.Add(item);
            }, "tr:not(.header)");
            // 更换货品
            var toGoodsList = new List<Dictionary<string, object>>();
            // Replacement rows get type 2, and is_suite comes from the row data: 1 for rows made
            // by AddTradeSuite, 0 for plain specs.
            this.newGoodsList.ForEach((Element element) =>
            {
                var item = new Dictionary<string, object>();
                item["spec_id"] = element.RecId();
                item["num"] = element.Field("num").DecimalValue;
                item["type"] = 2;
                item["is_suite"] = element.GetData("is_suite", 0);
                toGoodsList.Add(item);
            }, "tr:not(.header)");
            ruleInfo.Add("from_goods_list", fromGoodsList);
            ruleInfo.Add("to_goods_list", toGoodsList);
        }

        /// <summary>
        /// 创建表头
        /// </summary>
        private void CreateHeader()
        {
            // fixedrows is removed before clearing and set to 1 after the header is appended, so
            // the cloned header is the single fixed row. row_template then points at the matching
            // HeaderType template.
            this.newGoodsList.RemoveAttr("fixedrows");
            this.newGoodsList.Clear();
            var header = this.Q("#new_goods_list_header" + HeaderType + " >tr").Clone();
            this.newGoodsList.Append(header);
            this.newGoodsList.SetAttr("fixedrows", "1");
            this.newGoodsList.SetAttr("row_template", "#goods_spec_temp" + HeaderType + " >tr");
        }

        [Htmlayout.Click("#btn_add_spec,#btn_add_spec_old")]
        protected void OnAddSpec(Element e)
        {
            // Lets the user select several specs at once, each with a quantity. SpecIds and
            // Numbers are paired by index.
            var args = new OmsGoodsSpecSelectParams()
            {
                Multiple = true,
                WithNumber = true,
                LockWarehouse = false
            };
            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(initParams: args) == IDOK)
            {
                var selSpecIds = args.SpecIds;
                var selNums = args.Numbers;
                // Only btn_add_spec targets the replacement list; btn_add_spec_old targets the
                // source list.
                var isSrc = e.Attr("id") == "btn_add_spec" ? false : true;
                for (int i = 0; i < selSpecIds.Count; i++)
                {
                    this.AddTradeGoods(selSpecIds[i], selNums[i], isSrc);
                }
            }
        }

        /// <summary>
        /// 选择组合装
        /// </summary>
        [Click("#btn_add_suite,#btn_add_suite_old")]
        protected void OnAddSuite(Element e)
        {
            GoodsSuiteSelectParams args = new GoodsSuiteSelectParams() { Multiple = true };
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(initParams: args) == IDOK)
            {
                var suiteInfoList = args.SuiteInfoList;
                // In the replacement list each bundle becomes one row with quantity 1. In the
                // source list each bundle is expanded into its component specs instead.
                switch (e.Attr("id"))
                {
                    case "btn_add_suite":
                        for (int i = 0; i < suiteInfoList.Count; i++)
                        {
                            this.AddTradeSuite(suiteInfoList[i].SuiteId, 1);
                        }
                        break;
                    case "btn_add_suite_old":
                        for (int i = 0; i < suiteInfoList.Count; i++)
                        {
                            this.AddTradeSuiteDetail(suiteInfoList[i].SuiteId, true);
                        }
                        break;
                }
            }
        }

        private void AddTradeSuiteDetail(int suiteId, bool isSrc)
        {
            // Each component is added with its own detail quantity, not multiplied. For example, a
            // bundle holding 2 of spec 10 and 1 of spec 11 adds 2 and 1, merging into any existing
            // rows for those specs.
            var detailList = DB.Rows("goods.Suite.getDetail", suiteId);
            foreach (Row info in detailList)
            {
                this.AddTradeGoods((int)info["spec_id"], info["num"].ToDecimal(), isSrc);
            }
        }

        /// <summary>
        /// 删除订单货品
        /// </summary>
        [Click("#btn_delete,#btn_del_old")]
        protected void OnDelSpec(Element e)
        {
            // Deletion needs confirmation, and only the checked direct child rows of the list tied
            // to the clicked button are destroyed.
            if (!this.Confirm("删除所选货品?"))
            {
                return;
            }
            switch (e.Attr("id"))
            {
                case "btn_delete":
                    this.newGoodsList.A(":root>tr:checked").ForEach(o => { o.Destroy(); });
                    break;
                case "btn_del_old":
                    this.oldGoodsList.A(":root>tr:checked").ForEach(o => { o.Destroy(); });
                    break;
            }

        }

        [Htmlayout.DblClickTR("#new_goods_list")]
        protected void OnDblClickSpecList(Element e)
        {
            // A double-click destroys the checked rows of the replacement list without asking for
            // confirmation.
            this.newGoodsList.A(":root > tr:checked").ForEach(o => { o.Destroy(); });
        }

        /// <summary>
        /// 添加货品
        /// </summary>
        /// <param name="specId"></param>
        /// <param name="selNum"></param>
        /// <param name="isSrc">是否原货品</param>
        protected void AddTradeGoods(int specId, decimal selNum, bool isSrc)
        {
            // 先查找是否已经有存在的行
            Element cur = null;
            if (isSrc)
            {
                // Source rows are matched by rec_id alone. Replacement rows must also have
                // data-is_suite=0, so a bundle row with the same id is never merged with a spec.
                cur = oldGoodsList.Q(string.Format(":root > tr[rec_id={0}]", specId));
            }
            else
            {
                cur = newGoodsList.Q(string.Format(":root > tr[rec_id={0}][data-is_suite=0]", specId));
            }
            if (cur != null)
            {
                // Both quantities default to 0 when they cannot be read. For example, an existing
                // 2 plus a selected 1.5 is passed to ModelUtils.ToGoodsNum as 3.5.
                var goodsNum = cur.Field("num").Value.ToDecimal(0);
                var num = selNum.ToDecimal(0);
                cur.Field("num").SetValue(ModelUtils.ToGoodsNum(goodsNum + num));
                // The merged row becomes the checked and current row of its list.
                this.SelectRow(isSrc ? oldGoodsList : newGoodsList, cur);
            }
            else
            {
                Element elementRow = null;
                if (isSrc)
                {
                    elementRow = this.Q("#old_goods_spec_temp > tr").Clone();
                    // New source rows get an empty edit attribute and are not selected. New
                    // replacement rows are selected instead.
                    elementRow.AppendTo(this.oldGoodsList).SetAttr("edit", string.Empty);
                }
                else
                {
                    elementRow = this.Q("#goods_spec_temp" + HeaderType + " >tr").Clone();
                    elementRow.AppendTo(this.newGoodsList);
                    this.SelectRow(newGoodsList, elementRow);
                }
                // The spec record supplies the display columns, with num and the is_suite text
                // overwritten first. The data-is_suite value set afterwards is what the duplicate
                // lookups and FillGoodsList read.
                var info = DB.Row("goods.GoodsSpec.get", specId);
                info["num"] = ModelUtils.ToGoodsNum(selNum);
                info["is_suite"] = "否";
                elementRow.Bind(info, "spec_id");
                elementRow.SetData("is_suite", 0);
            }
        }

        /// <summary>
        /// 选择指定行
        /// </summary>
        protected void SelectRow(Element list, Element row)
        {
            // Only the first checked row found loses its checked and current state before the
            // target row gains both.
            var curSel = list.Q("tr:checked");
            if (curSel != null && curSel != row)
            {
                curSel.SetState(0, ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, true);
            }
            row.SetState(ElementState.STATE_CHECKED | ElementState.STATE_CURRENT, 0, true);
        }

        /// <summary>
        /// 添加组合装
        /// </summary>
        /// <param name="suiteId"></param>
        /// <param name="num"></param>
        protected void AddTradeSuite(int suiteId, decimal num)
        {
            // Bundle IDs and spec IDs share rec_id in the replacement list, so only a row marked
            // as a bundle is merged with this bundle.
            var cur = newGoodsList.Q(string.Format(":root > tr[rec_id={0}][data-is_suite=1]", suiteId));
            if (cur != null)
            {
                cur.Field("num").SetValue(ModelUtils.ToGoodsNum(cur.Field("num").DecimalValue + num));
                // A merged bundle row only gains the checked state. Unlike SelectRow, this leaves
                // other checked rows as they are and does not set the current state.
                cur.SetState(ElementState.STATE_CHECKED, 0);
            }
            else
            {
                Element elementRow = this.Q("#goods_spec_temp" + HeaderType + " >tr").Clone();
                elementRow.AppendTo(this.newGoodsList);
                // The bundle record is mapped onto the spec row's columns: spec_id becomes the
                // bundle id, suite_no becomes spec_no and suite_name becomes goods_name.
                var info = DB.Row("goods.Suite.get", suiteId);
                info["spec_id"] = suiteId;
                info["spec_no"] = info["suite_no"];
                info["goods_name"] = info["suite_name"];
                info["num"] = ModelUtils.ToGoodsNum(num);
                info["is_suite"] = "是";
                elementRow.Bind(info, "spec_id");
                elementRow.SetData("is_suite", 1);
            }
        }

        /// <summary>
        /// 导入换货策略
        /// </summary>
        [Click("#btn_import_strategy")]
        private void ImportReplaceStrategy()
        {
            TradeRepalceStrategyParams tradeRepalceStrategyParams = new TradeRepalceStrategyParams();
            if (DoModal<TradeReplaceStrategyWindow, TradeRepalceStrategyParams>(initParams: tradeRepalceStrategyParams) == IDOK)
            {
                // Strategy source goods are always added as plain specs to the source list, while
                // replacement goods are split by IsSuite.
                foreach (GoodsBriefInfo goodsInfo in tradeRepalceStrategyParams.fromGoodsList)
                {
                    this.AddTradeGoods(goodsInfo.TargetId, goodsInfo.TargetNum, true);
                }
                foreach (GoodsBriefInfo goodsInfo in tradeRepalceStrategyParams.toGoodsList)
                {
                    if (goodsInfo.IsSuite)
                    {
                        this.AddTradeSuite(goodsInfo.TargetId, goodsInfo.TargetNum);
                    }
                    else
                    {
                        this.AddTradeGoods(goodsInfo.TargetId, goodsInfo.TargetNum, false);
                    }
                }
            }
        }

        [Htmlayout.Click("[import_code=import_goods1] button")]
        private void OnImportGoods(Element btn, BehaviorArguments evt)
        {
            // A null result ends the handler with no change. Rows of type 1 are added as specs,
            // and any other type is added as a bundle, all in the replacement list.
            var rowSet = this.Q("[import_code=import_goods1]").importQuery("sales.TradeEdit.queryImport", false);
            if (rowSet == null)
            {
                return;
            }
            foreach (var row in rowSet)
            {
                if (row["type"].ToInteger() == 1)
                {
                    this.AddTradeGoods(row["target_id"].ToInteger(), row["num"].ToDecimal(), false);
                }
                else
                {
                    this.AddTradeSuite(row["target_id"].ToInteger(), row["num"].ToDecimal());
                }
            }
        }

        [Htmlayout.ButtonStateChanged("widget[name='order_range']")]
        private void OnOrderRangeChange()
        {
            var value = this.Q("widget[name=order_range]:checked").AttrInt("value", 0);
            // Only order range 3 keeps the chosen query type; every other range sets it to -1.
            if (value != 3)
            {
                this.Q("#query_type").SetValue(-1);
            }
        }

        [Htmlayout.Click("#btn_confirm1")]
        protected void OnClickConfirm1()
        {
            // Barcode entry for the source list: bundles are expanded through AddTradeSuiteDetail
            // and specs are added with quantity 1. Empty input only shows an alert, while an
            // unmatched or completed barcode also clears the box and refocuses it.
            var edt = this.Q("#edt_confirm1");
            var barcode = edt.StringValue;
            if (string.IsNullOrEmpty(barcode))
            {
                this.Alert("请输入内容");
                return;
            }
            // isList means the barcode matched several goods, and each of them is added in turn.
            var result = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, true);
            if (result == null)
            {
                this.Alert("没有找到相应的货品");
                edt.SetState(ElementState.STATE_FOCUS, 0, true).SetValue(string.Empty, true);
                return;
            }
            if (result.isList)
            {
                result.GoodsInfos.ForEach(o =>
                {
                    if (o.IsSuite)
                    {
                        this.AddTradeSuiteDetail(o.TargetId, true);
                    }
                    else
                    {
                        this.AddTradeGoods(o.TargetId, 1, true);
                    }
                });
            }
            else if (result.IsSuite)
            {
                this.AddTradeSuiteDetail(result.TargetId, true);
            }
            else
            {
                this.AddTradeGoods(result.TargetId, 1, true);
            }
            edt.SetState(ElementState.STATE_FOCUS, 0, true).SetValue(string.Empty, true);
        }

        [Htmlayout.Click("#btn_confirm")]
        protected void OnClickConfirm()
        {
            // Barcode entry for the replacement list: unlike the source-list handler, bundles are
            // kept as single rows with quantity 1.
            var edt = this.Q("#edt_confirm");
            var barcode = edt.StringValue;
            if (string.IsNullOrEmpty(barcode))
            {
                this.Alert("请输入内容");
                return;
            }
            var result = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, true);
            if (result == null)
            {
                this.Alert("没有找到相应的货品");
                edt.SetState(ElementState.STATE_FOCUS, 0, true).SetValue(string.Empty, true);
                return;
            }
            if (result.isList)
            {
                result.GoodsInfos.ForEach(o =>
                {
                    if (o.IsSuite)
                    {
                        this.AddTradeSuite(o.TargetId, 1);
                    }
                    else
                    {
                        this.AddTradeGoods(o.TargetId, 1, false);
                    }
                });
            }
            else if (result.IsSuite)
            {
                this.AddTradeSuite(result.TargetId, 1);
            }
            else
            {
                this.AddTradeGoods(result.TargetId, 1, false);
            }
            edt.SetState(ElementState.STATE_FOCUS, 0, true).SetValue(string.Empty, true);
        }
    }
}
