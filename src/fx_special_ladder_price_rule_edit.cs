/*
 * Lets a user create or edit a special price rule: its header fields, the distributors it applies
 * to, and a table of goods rows, each with a special price and an optional ladder of quantity
 * tiers. A nonzero rule id loads the stored rule into the table. Add, import, delete, batch-adjust
 * and ladder edits mark rows with the attributes added, deleted or changed. Save reads those
 * markers to build separate lists for the create or update database call. A child dialog edits one
 * row's ladder and returns it as TieredPrice objects, which the row keeps as a JSON string in a
 * hidden cell.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using CommonUtil;
using fastJSON;
using JSON = fastJSON.JSON;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Dialog whose int argument is the id of the rule to edit, where 0 means a new rule.
    /// EndDialog(1) is reached only after a successful save.
    /// </summary>
    [Window(View = "fenxiao/provider/goods/special_price_rule_edit.html", Title = "编辑特殊价格策略", Width = 950, Height = 570)]
    public class SpecialPriceRuleEditWindow : BaseWindow<int>
    {
        /// <summary>
        /// Rule record as loaded in OnLoad, passed unchanged to the update call beside the edited
        /// values; it stays null for a new rule.
        /// </summary>
        private IDictionary<string, object> originRuleInfo;
        /// <summary>
        /// Kept so that OnUnload can close an import error list that is still open.
        /// </summary>
        private ErrorListWindow errorWin;
        /// <summary>
        /// Row limit enforced by the add and import handlers: they stop taking new item ids once
        /// the table's row count reaches it.
        /// </summary>
        private int maxSize = 2000;
        /// <summary>
        /// Whether an item-number filter is active; OnBtnSearchByItemNo mirrors it onto the search
        /// button.
        /// </summary>
        private bool isSearch;

        public SpecialPriceRuleEditWindow() : base()
        {
        }

        /// <summary>
        /// For an existing rule, binds the header, ticks the matching distributor options and then
        /// fills the goods table. For a new rule, only the placeholder is removed.
        /// </summary>
        protected override void OnLoad()
        {
            if (args != 0)
            {
                IDictionary<string, object> data = (IDictionary<string, object>)DB.Call("fenxiao.goods.InProviderGoods.getSpecialPriceRule", args);
                originRuleInfo = data;
                // The rule id is stored as rec_id on the header element; btnSave reads it back
                // with RecId() to choose between create and update.
                Q("#rule_info").Bind(data, "rule_id").SetAttr("rec_id", args);
                object fenxiaoList = data["fenxiao_list"];
                List<string> fenxiaoNickNames = new List<string>();
                foreach (IDictionary<string, object> fenxiaoObj in (IList<object>)fenxiaoList)
                {
                    object fenxiaoNo = fenxiaoObj["nick_no"];
                    // A stored distributor is ticked only when the popup has an option with the
                    // same nick_no. Names without a matching option are left out of the caption
                    // too.
                    Element op = Q($"#fenxiao_list > popup > widget > option[data-fenxiao_nick_no=\"{fenxiaoNo}\"]");
                    if (op != null)
                    {
                        op.SetState(ElementState.STATE_CHECKED);
                        fenxiaoNickNames.Add((string)fenxiaoObj["nick_name"]);
                    }
                }
                // If no stored distributor matched an option, the caption shows a fixed word
                // instead of an empty string.
                Q("#fenxiao_list>caption").SetText(fenxiaoNickNames.Count == 0 ? "全部" : string.Join(",", fenxiaoNickNames));
                // The goods rows are built in a 1 ms timer callback rather than directly in
                // OnLoad. The placeholder is destroyed only after the rows are appended.
                Window.SetTimeout(() =>
                {
                    IList<object> goodsObjList = (IList<object>)data["goods_list"];
                    renderGoodsList(goodsObjList);
                    Q("#render_placeholder").Destroy(true, false);
                }, 1, false);
            }
            else
            {
                Q("#render_placeholder").Destroy(true, false);
            }
        }

        /// <summary>
        /// Appends one table row per stored goods record as a single HTML string. Loaded rows carry
        /// no added or changed attribute, so save treats them as stored unless a later edit marks
        /// them.
        /// </summary>
        private void renderGoodsList(IList<object> goodsObjList)
        {
            // An empty list appends nothing, leaving only whatever rows the view already has.
            if (goodsObjList.Count == 0)
            {
                return;
            }
            StringBuilder sb = new StringBuilder();
            // Visible row numbers start at 1 and follow list order.
            int i = 1;
            foreach (IDictionary<string, object> goodsObj in goodsObjList)
            {
                // Both data-item_id and rec_id hold the item id. Add and import look rows up by
                // data-item_id, while delete and save read the id through RecId().
                sb.Append("<tr data-item_id=\"").Append(goodsObj["item_id"]).Append("\"")
                    .Append(" rec_id=\"").Append(goodsObj["item_id"]).Append("\">")
                    .Append("<td first=\"\">").Append(i++).Append("</td>")
                    .Append("<td>").Append(goodsObj["item_no"]).Append("</td>")
                    .Append("<td>").Append(goodsObj["spec_name"]).Append("</td>")
                    .Append("<td field=\"goods_no\">").Append(goodsObj["goods_no"]).Append("</td>")
                    .Append("<td>").Append(goodsObj["goods_name"]).Append("</td>")
                    .Append("<td>").Append(goodsObj["goods_type"]).Append("</td>")
                    .Append("<td field=\"market_price\">").Append(goodsObj["market_price"]).Append("</td>")
                    .Append("<td field=\"base_price\">").Append(goodsObj["base_price"]).Append("</td>")
                    .Append("<td field=\"fixed_price\">").Append(goodsObj["fixed_price"]).Append("</td>")
                    .Append("<td>")
                    .Append("<edit field=\"special_price\" filter=\"0~9.\" v_require=\"\" v_tip=\"分销价不能为空\" novalue=\"请填写分销价\">")
                    .Append(goodsObj["special_price"]).Append("</edit>")
                    .Append("</td>")
                    .Append("<td style=\"width:70px;\" .hori .td_more>")
                    .Append("<div field=\"ladder_price\">").Append(goodsObj["ladder_price"]).Append("</div>")
                    .Append("<widget style=\"width: 10px;\" type=\"button\" .btn_set_labber_price>").Append("...").Append("</widget>")
                    .Append(" </td>")
                    .Append("<td style=\"display:none\" field=\"origin_special_price\">").Append(goodsObj["special_price"]).Append("</td>")
                    .Append("<td field=\"tiered_price_list\" style=\"display:none;\" readonly>")
                    .Append(goodsObj["tiered_price_list"]).Append("</td>")
                    .Append("</tr>");
            }
            // The loaded special price is also copied into the hidden origin_special_price cell,
            // so update can compare the old and new price of a changed row. tiered_price_list
            // holds the ladder as JSON text for jsonToPrice.
            Q("#goods_list").SetHtml(sb.ToString(), Element.SIH_APPEND_AFTER_LAST);
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        /// <summary>
        /// Checks the table and header, then gathers the distributors and goods lists. It calls
        /// create when the rule id is 0 and update otherwise, and closes the dialog only on
        /// success.
        /// </summary>
        [Click("#btn_save")]
        private void btnSave()
        {
            Element goodsList = Q("#goods_list");
            // The count includes a header row, so 1 or fewer children means there are no goods
            // rows.
            if (goodsList.ChildrenCount <= 1)
            {
                Alert("请选择货品");
                return;
            }
            if (!Validate(null, true))
            {
                return;
            }

            Element ruleInfo = Q("#rule_info");
            int ruleId = ruleInfo.RecId();
            Dictionary<string, object> ruleInfoMap = ruleInfo.Inputs("[field]:not([not_update]):not([not_insert])");
            // The distributors are sent as a separate list built from the ticked options, so this
            // entry is dropped from the header map.
            ruleInfoMap.Remove("fenxiao_list");
            //有效时间开始时间不得大于结束时间
            string startTime = ruleInfoMap["start_time"].ToString();
            string endTime = ruleInfoMap["end_time"].ToString();
            // An ordinal string comparison: it orders times correctly only when both use the same
            // fixed-width format, such as "2020-01-02 00:00" against "2020-01-10 00:00".
            if (startTime.CompareTo(endTime) > 0)
            {
                Alert("策略有效期开始时间不得晚于结束时间");
                return;
            }

            //分销商
            List<Dictionary<string, string>> fenxiaoList = new List<Dictionary<string, string>>();
            // Every ticked option becomes one nick_no/nick_name pair. Missing data attributes
            // become empty strings.
            ForEach((element) =>
            {
                string nickNo = element.GetData("fenxiao_nick_no", string.Empty);
                string nickName = element.GetData("fenxiao_nick_name", string.Empty);
                fenxiaoList.Add(new Dictionary<string, string>
                {
                    {"nick_no",nickNo },{ "nick_name",nickName }
                });
            }, "#fenxiao_list > popup > widget > option:checked");

            List<Dictionary<string, object>> addGoods = new List<Dictionary<string, object>>();
            //添加规格列表
            ForEach((element) =>
            {
                string priceList = element.Field("tiered_price_list").GetValue().ToString();
                // The ladder is sent as TieredPrice objects rather than as the JSON text held in
                // the row.
                List<TieredPrice> oldPriceList = jsonToPrice(priceList);
                Dictionary<string, object> goodsInfo = new Dictionary<string, object>()
                    {
                    { "item_id",  element.RecId() },
                    {"goods_no",element.Field("goods_no").GetValue() },
                    {"special_price",element.Field("special_price").GetValue() },
                    {"tiered_price_list",oldPriceList }
                    };
                addGoods.Add(goodsInfo);
            }, "#goods_list>tr[added]");
            try
            {
                if (ruleId == 0)
                {
                    ruleId = (int)DB.Call("fenxiao.goods.InProviderGoods.createSpecialPriceRule", ruleInfoMap, fenxiaoList, addGoods);
                }
                else
                {
                    // delSpecIds holds the bare ids for the update, and delSpedIdLog pairs each id
                    // with its goods number.
                    List<object> delSpecIds = new List<object>();

                    List<Dictionary<string, object>> delSpedIdLog = new List<Dictionary<string, object>>();
                    ForEach((element) =>
                    {
                        delSpecIds.Add(element.RecId());
                        delSpedIdLog.Add(new Dictionary<string, object>
                        {
                            { "item_id", element.RecId() },
                            { "goods_no",element.Field("goods_no").GetValue()}
                        });
                    }, "#goods_list>tr[deleted]");

                    ////检查
                    if (delSpecIds.Count > 0)
                    {
                        // Deleting is refused when every non-header row is marked deleted. This
                        // returns before any database call, and the dialog stays open.
                        if (Q("#goods_list>tr:not(.header):not([deleted])") == null)
                        {
                            Alert("货品列表不能为空");
                            return;
                        }
                    }

                    List<Dictionary<string, object>> changedGoods = new List<Dictionary<string, object>>();
                    // A row that is both changed and added is left out here, because it is already
                    // in addGoods. A changed row that was later deleted is left out as well.
                    ForEach((element) =>
                    {
                        string priceList = element.Field("tiered_price_list").GetValue().ToString();
                        List<TieredPrice> oldPriceList = jsonToPrice(priceList);
                        Dictionary<string, object> goodsInfo = new Dictionary<string, object>()
                        {
                                { "item_id", element.RecId() },
                                {"goods_no",element.Field("goods_no").GetValue() },
                                {"special_price",element.Field("special_price").GetValue() },
                                {"origin_special_price",element.Field("origin_special_price").GetValue() },
                                {"tiered_price_list",oldPriceList }
                        };
                        changedGoods.Add(goodsInfo);
                    }, "#goods_list>tr[changed]:not([deleted]):not([added])");
                    // The update receives the loaded originRuleInfo next to the edited header,
                    // along with the added, changed and deleted lists.
                    DB.Call("fenxiao.goods.InProviderGoods.updateSpecialPriceRule", ruleId, ruleInfoMap, originRuleInfo, delSpedIdLog, fenxiaoList, addGoods, changedGoods, delSpecIds);
                }
                Alert("保存成功！");
            }
            catch (DbException e)
            {
                // On a database error the exception is shown and the dialog stays open with the
                // row markers intact, so the user can retry.
                ShowException(e);
                return;
            }
            EndDialog(1);
        }

        /// <summary>
        /// Opens the goods picker with multiple selection and passes each chosen detail to
        /// AddGoods. It stops once the row count reaches maxSize.
        /// </summary>
        [Click("#btn_add"), MouseClick("#btn_add_spec")]
        private void OnNewGoodsSpec(Element e)
        {
            Element el = Q("#goods_list");
            int ruleRowCount = el.RowCount();
            ProviderGoodsSpecSelectParams paramsObj = new ProviderGoodsSpecSelectParams() { Multiple = true };
            if (this.DoModal<ProviderGoodsSpecSelectWindow, ProviderGoodsSpecSelectParams>(null, paramsObj) == IDOK)
            {
                for (int i = 0; i < paramsObj.Details.Count; i++)
                {
                    // Example: with 1999 rows and three new picks, the first pick raises the count
                    // to 2000 and the loop breaks before the second.
                    if (ruleRowCount >= maxSize)
                    {
                        break;
                    }
                    Dictionary<string, object> detail = paramsObj.Details[i];
                    //检查是否重复
                    object itemId = detail["item_id"];
                    Element exsitGoods = el.Q($"tr[data-item_id={itemId}]");
                    // Only ids not already in the table raise the count. A pick that matches an
                    // existing row still goes to AddGoods, which revives it if it was deleted.
                    if (exsitGoods == null)
                    {
                        ruleRowCount++;
                    }

                    AddGoods(el, paramsObj.Details[i]);
                }
                // Clears any item-number filter so that newly added rows are not left hidden.
                OnClickBtnRefresh();
            }
        }

        /// <summary>
        /// Same flow as OnNewGoodsSpec, with the picker set to select suites.
        /// </summary>
        [MouseClick("#btn_add_suite")]
        private void OnNewGoodsSuite(Element e)
        {
            Element el = Q("#goods_list");
            int ruleRowCount = el.RowCount();
            ProviderGoodsSpecSelectParams paramsObj = new ProviderGoodsSpecSelectParams() { Multiple = true, SelectSuite = true };
            if (this.DoModal<ProviderGoodsSpecSelectWindow, ProviderGoodsSpecSelectParams>(null, paramsObj) == IDOK)
            {
                for (int i = 0; i < paramsObj.Details.Count; i++)
                {
                    if (ruleRowCount >= maxSize)
                    {
                        break;
                    }
                    Dictionary<string, object> detail = paramsObj.Details[i];
                    //检查是否重复
                    object itemId = detail["item_id"];
                    Element exsitGoods = el.Q($"tr[data-item_id={itemId}]");
                    if (exsitGoods == null)
                    {
                        ruleRowCount++;
                    }

                    AddGoods(el, paramsObj.Details[i], false);
                }
                OnClickBtnRefresh();
            }
        }

        /// <summary>
        /// Reuses an existing row for the same item id. Otherwise it clones the template row, binds
        /// the detail to it and marks it added.
        /// </summary>
        private void AddGoods(Element el, Dictionary<string, object> detail, bool isSuite = false)
        {
            object itemId = detail["item_id"];
            Element oldTrElement = el.Q($"tr[data-item_id={itemId}]");
            if (oldTrElement != null)
            {
                // A row the user had marked deleted becomes a normal row again. Its earlier added
                // or changed markers are kept.
                oldTrElement.RemoveAttr("deleted");
                return;
            }
            Element trElement = Q("#goods_template > tr").Clone();
            trElement.AppendTo(el).Bind(detail, "item_id")
                .SetAttr("added", string.Empty)
                .SetData("item_id", itemId);
        }

        /// <summary>
        /// Handles the checked non-header rows in two ways. Stored rows are only marked deleted and
        /// unchecked, so save can send their ids. Rows added in this session are removed from the
        /// table outright.
        /// </summary>
        [Click("#btn_delete")]
        private void OnDelGoods(Element e)
        {
            Element el = Q("#goods_list");
            Element trSelect = el.Q("tr:checked");
            if (trSelect == null)
            {
                Alert("请选择要删除的单品!");
                return;
            }
            //删除已经添加行
            List<Element> deletingList = new List<Element>();
            el.ForEach((element) =>
            {
                // A row counts as stored when it has a nonzero RecId and no added attribute; every
                // other checked row is destroyed.
                if (element.RecId() != 0 && !element.AttrExists("added"))
                {
                    element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");
            // Rows are destroyed after the ForEach pass ends, so the pass never walks over rows it
            // has already removed.
            deletingList.ForEach(row => row.Destroy(true, true));
        }

        /// <summary>
        /// Sets a new special price on each checked row from the formula chosen in a dialog.
        /// </summary>
        [Click("#btn_batch_adjust")]
        private void OnBatchAdjust(Element e)
        {
            List<Element> selectTr = Q("#goods_list").A(":root>tr:checked");
            if (selectTr.Count == 0)
            {
                Alert("请选择行！");
                return;
            }
            FenxiaoPriceFormula paramsObj = new FenxiaoPriceFormula();
            if (this.DoModal<SpecialPriceBatchChangePriceByFormula, FenxiaoPriceFormula>(null, paramsObj) == IDOK)
            {
                foreach (Element tr in selectTr)
                {
                    decimal basePrice = tr.Field("base_price").GetValue().ToDecimal(0);
                    decimal fixedPrice = tr.Field("fixed_price").GetValue().ToDecimal(0);
                    // The price is AddPrice plus each enabled discount times its price. Example:
                    // AddPrice 1, base discount 0.9 on base price 10, fixed price disabled, gives
                    // 1 + 9 = 10.
                    decimal newPrice = paramsObj.AddPrice;
                    if (paramsObj.IsBasePrice)
                    {
                        newPrice += paramsObj.BasePriceDis * basePrice;
                    }
                    if (paramsObj.IsFixedPrice)
                    {
                        newPrice += paramsObj.FixedPriceDis * fixedPrice;
                    }

                    // The row is marked changed so that save sends the new price of a stored row.
                    tr.Field("special_price").SetValue(newPrice);
                    tr.SetAttr("changed", string.Empty);
                }
            }
        }

        #region 从Excel中导入规格
        //导入货品
        [Click("[import_code=special_price_rule_goods_spec] button")]
        private void OnImportData(Element btn)
        {
            // Uploads a file through the import element; a null result means nothing was imported.
            // Each returned row carries an error_message that decides whether it is usable.
            RowSet rows = Q("[import_code=special_price_rule_goods_spec]").importQuery("fenxiao.goods.InProviderGoods.importFxSpecialPriceRuleGoods", 138);
            if (rows == null)
            {
                return;
            }
            List<Row> availableRows = new List<Row>();
            List<Dictionary<string, object>> errorRows = new List<Dictionary<string, object>>();
            // Rows with an error go only to the error list, with their item id, item number and
            // message. Rows without one are merged into the table.
            foreach (Row row in rows)
            {
                string error = row["error_message"].ToString();
                if (string.IsNullOrEmpty(error))
                {
                    availableRows.Add(row);
                }
                else
                {
                    Dictionary<string, object> errMap = new Dictionary<string, object>();
                    errMap.Add("item_id", row.GetValue("item_id", 0).ToInteger());
                    errMap.Add("item_no", row.GetValue("item_no", string.Empty).ToString());
                    errMap.Add("error", error);
                    errorRows.Add(errMap);
                }
            }
            int ruleRowCount = Q("#goods_list").RowCount();

            foreach (Row row in availableRows)
            {
                // Only rows that add a new item id count toward maxSize. Updates to rows already
                // in the table do not raise the count.
                if (ruleRowCount >= maxSize)
                {
                    break;
                }
                int itemId = row["item_id"].ToInteger();
                string itemNo = row["item_no"].ToString();
                string specName = row["spec_name"].ToString();
                string goodsNo = row["goods_no"].ToString();
                string goodsName = row["goods_name"].ToString();
                string goodsType = row["goods_type"].ToString();
                decimal marketPrice = row["market_price"].ToDecimal(0);
                decimal basePrice = row["base_price"].ToDecimal(0);
                decimal fixedPrice = row["fixed_price"].ToDecimal(0);
                decimal specialPrice = row["special_price"].ToDecimal(0);
                string ladderPrice = row["tiered_price_list"].ToString();
                // The ladder text must parse to a JSON array; its length sets the label to one of
                // two fixed words.
                List<object> ladder = (List<object>)JSON.Parse(ladderPrice);
                string setLadder = "未设置";
                if (ladder.Count > 0)
                {
                    setLadder = "已设置";
                }

                // Rows marked deleted are not matched here, so importing an item whose row was
                // deleted appends a new added row with the same item id.
                Element exsitRow = Q($"#goods_list > tr:not([deleted])[data-item_id={itemId}]");
                if (exsitRow == null)
                {
                    Element trElement = Q("#goods_template > tr").Clone();
                    trElement.AppendTo(Q("#goods_list"));
                    // Binding the whole import row is followed by explicit SetValue calls for each
                    // visible cell and the hidden ladder cell.
                    trElement.Bind(row, "item_id")
                        .SetAttr("added", string.Empty)
                        .SetData("item_id", itemId);
                    trElement.Field("item_no").SetValue(itemNo);
                    trElement.Field("spec_name").SetValue(specName);
                    trElement.Field("goods_no").SetValue(goodsNo);
                    trElement.Field("goods_name").SetValue(goodsName);
                    trElement.Field("goods_type").SetValue(goodsType);
                    trElement.Field("market_price").SetValue(marketPrice);
                    trElement.Field("base_price").SetValue(basePrice);
                    trElement.Field("fixed_price").SetValue(fixedPrice);
                    trElement.Field("special_price").SetValue(specialPrice);
                    trElement.Field("tiered_price_list").SetValue(ladderPrice);
                    trElement.Field("ladder_price").SetValue(setLadder);
                    ruleRowCount++;
                }
                else
                {
                    // An existing row is marked changed only if the imported special price or
                    // ladder text differs from what the row holds.
                    decimal oldVal = exsitRow.Field("special_price").GetValue().ToDecimal(0);
                    if (decimal.Compare(oldVal, specialPrice) != 0)
                    {
                        exsitRow.SetAttr("changed", string.Empty);
                        // The row's price just before this import is written into
                        // origin_special_price, replacing the value loaded from the database.
                        exsitRow.Field("origin_special_price").SetValue(oldVal);
                        exsitRow.Field("special_price").SetValue(specialPrice);
                    }
                    string oldLadderPrice = exsitRow.Field("tiered_price_list").GetValue().ToString();
                    // The ladders are compared as raw text, so the same tiers written with
                    // different JSON spacing or key order still count as a change.
                    if (!oldLadderPrice.Equals(ladderPrice))
                    {
                        exsitRow.SetAttr("changed", string.Empty);
                        exsitRow.Field("tiered_price_list").SetValue(ladderPrice);
                        exsitRow.Field("ladder_price").SetValue(setLadder);
                    }
                }
            }
            OnClickBtnRefresh();
            // Errors open a separate list window, kept in errorWin. The confirmation alert appears
            // only when every row was accepted.
            if (errorRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "导入失败货品",
                    Head = new CommonUtil.TupleList
                    {
                        {"item_no","商家编码" },
                        { "error","错误原因"}
                    },
                    RowTemplate = "#item_temp",
                    Rows = errorRows
                });
            }
            else
            {
                Alert("导入完成");
            }
        }
        #endregion

        #region 按单品编码检索
        /// <summary>
        /// Asks for a column of item numbers and marks every visible row whose item number is not
        /// in that column with unsearch. The row's second cell is the one read.
        /// </summary>
        [Click("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            ExcelColumnImportParams paramsObj = new ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 50,
                MaxRowCount = 500,
            };
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, paramsObj) == IDOK)
            {
                // Clears the previous filter before applying the new one, so filters replace each
                // other rather than stack.
                A("#goods_list>tr:not(.header):not([deleted])").ForEach(r =>
                {
                    if (r.AttrExists("unsearch"))
                    {
                        r.RemoveAttr("unsearch");
                    }
                });
                string[] spedNoArray = paramsObj.ColumnData;
                IList spedNoList = new List<string>();
                spedNoArray.ForEach(n =>
                {
                    spedNoList.Add(n);
                });
                List<Element> goodsTrElements = A("#goods_list>tr:not(.header):not([deleted])");
                goodsTrElements.ForEach(r =>
                {
                    string itemNo = r.Child(1).StringValue;
                    // Matching is exact and case-sensitive. Example: "A01" does not match "a01" or
                    // "A01 ".
                    if (!spedNoList.Contains(itemNo))
                    {
                        r.SetAttr("unsearch", string.Empty);
                    }
                });
                isSearch = true;
            }
            // Runs even when the dialog is cancelled, so the button's search state is re-synced
            // with isSearch, which a cancel leaves unchanged.
            OnBtnSearchByItemNo();
        }
        #endregion

        #region 刷新
        /// <summary>
        /// Removes the unsearch marker from every non-deleted row and turns the filter flag off.
        /// Add and import call it after changing the table.
        /// </summary>
        [Click("#btn_refresh")]
        private void OnClickBtnRefresh()
        {
            List<Element> goodsTrElements = A("#goods_list>tr:not(.header):not([deleted])");
            goodsTrElements.ForEach(r =>
            {
                if (r.AttrExists("unsearch"))
                {
                    r.RemoveAttr("unsearch");
                }
            });
            isSearch = false;
            OnBtnSearchByItemNo();
        }

        #endregion

        #region 设置阶梯价
        /// <summary>
        /// The ladder button sits in a cell inside the row, so the row is two levels up. Either
        /// missing parent ends the handler without effect.
        /// </summary>
        [Click(".btn_set_labber_price")]
        private void OnClickSetLadderPrice(Element e)
        {
            Element parentEle = e.Parent;
            if (parentEle == null)
            {
                return;
            }
            Element tr = parentEle.Parent;
            if (tr == null)
            {
                return;
            }
            string details = tr.Field("tiered_price_list").Value.ToString();
            // The stored JSON is turned into TieredPrice objects and passed to the editor dialog
            // as its starting tiers.
            List<TieredPrice> oldPriceList = jsonToPrice(details);

            SetFxLadderPriceParams paramsObj = new SetFxLadderPriceParams()
            {
                OldPriceList = oldPriceList
            };
            if (this.DoModal<fenxiaoLadderPriceEdit, SetFxLadderPriceParams>(null, paramsObj) == IDOK)
            {
                List<TieredPrice> priceList = paramsObj.PriceList;
                // The edited tiers are stored back as JSON text in the hidden cell, then parsed
                // again only to count them for the label.
                string strJson = JSON.ToJSON(priceList);
                tr.Field("tiered_price_list").SetValue(strJson);
                //阶梯价格
                List<object> ladder = (List<object>)JSON.Parse(strJson);
                if (ladder.Count <= 0)
                {
                    tr.Field("ladder_price").SetValue("未设置");
                }
                else
                {
                    tr.Field("ladder_price").SetValue("已设置");
                }
                // Marks the row changed, so a stored row sends its new ladder on save; an added
                // row already sends it through addGoods.
                tr.SetAttr("changed", true);
            }
        }
        #endregion

        /// <summary>
        /// 阶梯价转换
        /// </summary>
        private List<TieredPrice> jsonToPrice(string details)
        {
            List<object> objList = new List<object>();
            if (!string.IsNullOrEmpty(details))
            {
                objList = (List<object>)JSON.Parse(details);
            }
            List<TieredPrice> oldPriceList = new List<TieredPrice>();
            objList.ForEach((o) =>
            {
                // Each element must be an object with min, max and value keys; min and max go
                // through Convert.ToInt32.
                IDictionary<string, object> tier = (IDictionary<string, object>)o;
                TieredPrice price = new TieredPrice();
                price.min = Convert.ToInt32(tier["min"]);
                price.max = Convert.ToInt32(tier["max"]);
                price.value = tier["value"].ToDecimal(0);
                oldPriceList.Add(price);
            });
            return oldPriceList;
        }

        /// <summary>
        /// Syncs the search button's search attribute with isSearch, so the view can show whether a
        /// filter is active.
        /// </summary>
        private void OnBtnSearchByItemNo()
        {
            if (isSearch)
            {
                Q("#btn_search_by_spec_no").SetAttr("search", string.Empty);
            }
            else
            {
                Q("#btn_search_by_spec_no").RemoveAttr("search");
            }
        }
    }


    /// <summary>
    /// Carries data into and out of the ladder editor. The caller fills OldPriceList, and PriceList
    /// is set only when the editor saves.
    /// </summary>
    public class SetFxLadderPriceParams
    {
        public List<TieredPrice> OldPriceList;
        public List<TieredPrice> PriceList;
    }

    /// <summary>
    /// One quantity tier of a ladder price. The field names match the keys jsonToPrice reads, so
    /// JSON written by JSON.ToJSON can be read back by it.
    /// </summary>
    public class TieredPrice
    {
        public int min;
        public int max;
        public decimal value;
    }

    /// <summary>
    /// Child dialog listing ladder tiers as rows built from a template. It validates their order
    /// and format on save and returns them through args.PriceList.
    /// </summary>
    [Window(View = "fenxiao/provider/goods/ladder_price_edit.html", Style = Style.WS_CHILD | Style.WS_VISIBLE, Title = "分销阶梯价格设置", Width = 500, Height = 470)]
    public class fenxiaoLadderPriceEdit : BaseWindow<SetFxLadderPriceParams>
    {
        /// <summary>
        /// Upper limit on tiers that can be added with the add button; OnLoad replaces it with a
        /// configured value.
        /// </summary>
        private int maxCount = 20;
        /// <summary>
        /// Number of tier rows currently in the list. Append and add raise it, delete lowers it,
        /// and add compares it with maxCount.
        /// </summary>
        private int currentCount;

        public fenxiaoLadderPriceEdit() : base()
        {
        }

        protected override void OnLoad()
        {
            // The configuration can override the tier limit, with 20 used as the default.
            maxCount = DB.Cfg.Get("fenxiao_ladder_price_max_count", 20);
            List<TieredPrice> oldPriceList = args.OldPriceList;
            // A stored ladder is shown as it is; otherwise one empty row is added to start from.
            if (oldPriceList.Count > 0)
            {
                OnAppendPriceList(oldPriceList);
            }
            else
            {
                OnClickBtnNew();
            }
        }

        [Click("#btn_save")]
        private void OnClickBtnSave()
        {
            // Edits the view already flagged invalid block the save before the per-row checks run.
            List<Element> failEls = A(".rule_item edit[invalid]");
            if (failEls.Count != 0)
            {
                Alert("数据不合法，请检查！");
                return;
            }
            // Accepts 0 or a whole number of one to eight digits with no leading zero, which gives
            // the range 0 to 99999999.
            const string INTEGE_EGULAR_EXPS = @"^(?:[1-9]\d{0,7}|0)$";
            // Starts at -1 so that the first tier may begin at 0.
            int lastMax = -1;
            List<Element> ladderPriceEls = A("#ladder_price_list > .content-rule");

            List<TieredPrice> priceList = new List<TieredPrice>();
            foreach (Element ladderPriceEl in ladderPriceEls)
            {
                TieredPrice price = new TieredPrice();
                string minNum = ladderPriceEl.Field("min").Value.ToString();
                Regex regExp = new Regex(INTEGE_EGULAR_EXPS);
                if (!regExp.IsMatch(minNum))
                {
                    Alert("阶梯数量必须在0~99999999范围内");
                    return;
                }
                string maxNum = ladderPriceEl.Field("max").Value.ToString();
                if (!regExp.IsMatch(maxNum))
                {
                    Alert("阶梯数量必须在0~99999999范围内");
                    return;
                }
                int maxInt = ladderPriceEl.Field("max").Value.ToInteger();
                int minInt = ladderPriceEl.Field("min").Value.ToInteger();
                // A tier may start exactly at the previous tier's end. Example: tiers 1-10 then
                // 10-20 pass, while 1-10 then 5-20 is rejected.
                if (minInt < lastMax)
                {
                    Alert("每一级阶梯的起始数必须大于上一级的终止数");
                    return;
                }
                // Each tier must end above its start, so a tier such as 5-5 is rejected.
                if (maxInt <= minInt)
                {
                    Alert("每一级阶梯的终止数必须大于的起始数");
                    return;
                }

                string subPrice = ladderPriceEl.Field("value").Value.ToString();
                // Allows an optional sign, digits, and at most four decimal places. "5." and
                // "-3.1234" pass, while "1.23456" and ".5" fail.
                if (!Regex.IsMatch(subPrice, @"^(\-|\+)?\d+(\.\d{0,4})?$"))
                {
                    Alert("阶梯价格需要保留小数点后4位");
                    return;
                }
                decimal priceDecimal = ladderPriceEl.Field("value").Value.ToDecimal(0);

                price.min = minInt;
                price.max = maxInt;
                price.value = priceDecimal;
                // Tiers are returned in the order their rows appear in the list.
                priceList.Add(price);
                lastMax = maxInt;
            }
            args.PriceList = priceList;
            this.EndDialog(1);
        }


        [Click("#btn_add")]
        private void OnClickBtnNew()
        {
            // Only the add button enforces the limit.
            if (currentCount >= maxCount)
            {
                Alert("最多支持" + maxCount + "级阶梯");
                return;
            }
            Element el = Q("#content_rule_template>div").Clone();
            Q("#ladder_price_list").Append(el);
            currentCount++;
        }

        /// <summary>
        /// Adds one row per stored tier without checking maxCount. A stored ladder longer than the
        /// configured limit is shown in full, and the add button then refuses new rows.
        /// </summary>
        private void OnAppendPriceList(List<TieredPrice> priceList)
        {
            foreach (TieredPrice priceObj in priceList)
            {
                Element el = Q("#content_rule_template>div").Clone();
                Q("#ladder_price_list").Append(el);
                el.Field("min").SetValue(priceObj.min);
                el.Field("max").SetValue(priceObj.max);
                el.Field("value").SetValue(priceObj.value);
                currentCount++;
            }
        }

        [Click(".delete")]
        private void OnClickBtnDel(Element e)
        {
            // Removes the whole tier row that contains the clicked delete control and lowers the
            // count, so a later add passes the limit check again.
            Element trElement = e.SelectParent(".content-rule", 0);
            trElement.Destroy(true, true);
            currentCount--;
        }
    }
}
