/*
 * Manages a provider's listed goods prices in one grid. OnLoad loads the role mask, throws when
 * bit 1 is clear, and pages the list with cursors taken from the first and last rows. Most toolbar
 * handlers collect the item ids of checked rows and pass the price rule check. They then call a
 * server procedure or open a child dialog, and refresh either the touched rows or the whole grid.
 * Row lists returned as failures open an ErrorListWindow held in errorWin. Selecting a row rebinds
 * the price log tab.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;
namespace LorreZo.Control
{
    [WindowAttribute(View = "fenxiao/provider/goods/provider_goods_price.html",
    Style = Style.WS_DLGFRAME, Title = "供销商品价格", Width = 900, Height = 600)]
    public class ProviderGoodsPriceMgrWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the error list window most recently opened by any batch handler; each new failure
        /// replaces the reference.
        /// </summary>
        protected ErrorListWindow errorWin;
        /// <summary>
        /// Bound to the same element that several handlers also reach through Q; DbRefresh on it
        /// reloads the current query.
        /// </summary>
        [Bind("#goods_price_list")]
        private Element goodsPriceList = null;

        protected override void OnLoad()
        {
            // The mask must be loaded before this bit test and before OnClickSearch, which repeats
            // the test and returns silently when bit 1 is off.
            FxUtils.loadRoleMask();
            if ((FxUtils.roleMask & 1) == 0)
            {
                throw new AlertException("未开通供销商模块");
            }

            // When no mobile is set and the alert time has arrived, the base info dialog runs
            // modally before the list is bound, and its result is ignored.
            if (!FxUtils.hasMobile() && FxUtils.hasArriveTimeToAlert())
            {
                FxUtils.firstLoadGxMarketingClass();
                this.DoModal<FenxiaoSetBaseInfoWindow, int>();
            }
            // Links the log list element to its getLog procedure before the first search runs.
            this.BindAttach(new Dictionary<string, string>
            {
                {"#provider_goods_price_log_list", "fenxiao.goods.InProviderGoods.getLog"}
            });
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The guard is repeated because the search button can also call this handler.
            if ((FxUtils.roleMask & 1) == 0) { return; }

            // Gathers every [qp] input inside .flat_bar into the parameters; null is passed as the
            // second query argument.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Element goodsList = Q("#goods_price_list");
            goodsList.DbPageBind(
                "fenxiao.goods.InProviderGoods.queryMyListingGoodsItem",
                new object[] { param, null });
            // Every path that rebinds the grid recomputes the paging cursors from the rows now
            // shown, so prev and next start from this page.
            setSearchIndex();
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            // Limits the import to 200 rows of at most 39 characters each. After IDOK, ColumnData
            // is read from this same object.
            var goodsRow = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxRowCount = 200,
                MaxCharCount = 39,
            };

            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, goodsRow) != IDOK)
            {
                return;
            }
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // The imported codes go under item_no_list, next to the toolbar filter fields, in the
            // same query the search button uses.
            param.Add("item_no_list", goodsRow.ColumnData);

            Element goodsList = Q("#goods_price_list");
            goodsList.DbPageBind(
                "fenxiao.goods.InProviderGoods.queryMyListingGoodsItem",
                new object[] { param, null });
            setSearchIndex();
        }

        [ClickTR("#goods_price_list"), Expanded("#bottom_tabs")]
        private void OnSelectOrder()
        {
            // Only the first checked row is used; with none checked, the tab is left unchanged.
            Element e = Q("#goods_price_list > tr:checked");
            if (e == null) { return; }

            // BindTab passes OnBindTab the tab name, its element and this row's id.
            this.BindTab("#bottom_tabs", OnBindTab, e.RecId());
        }

        private void OnBindTab(string name, Element el, int itemId)
        {
            switch (name)
            {
                case "provider_goods_price_log":
                    // Binds the log for the given item id, with 0 as the second argument; other
                    // tab names bind nothing.
                    Q("#provider_goods_price_log_list")
                        .DbBind("fenxiao.goods.InProviderGoods.getLog", new object[] { itemId, 0 });
                    break;
            }
        }

        [DblClickTR("#goods_price_list")]
        private void OnDbProviderGoods()
        {
            // Marks the checked row with an edit attribute and sets a state on each td. The save
            // and reset handlers remove the attribute and call SetState with the two states
            // swapped, undoing this.
            Q("#goods_price_list > tr:checked").SetAttr("edit", string.Empty).ForEach(o =>
            {
                o.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);
            }, "td");
            
        }


        //新增关联的sku和spu
        [Click("#btn_add_goods"), MouseClick("#btn_add_spec")]
        private void OnAddSpec()
        {
            //没有设置通用价格设置规则，先设置规则
            if (!operateBeforeCheckPriceRule() || this.DoModal<RelatedGoodsSelectWindow, int>() != IDOK)
            {
                // The rule check and the selector are chained with ||, so the selector opens only
                // if the check passed; the grid reloads only after IDOK.
                return;
            }
            goodsPriceList.DbRefresh();
        }
        //新增关联的套件
        [MouseClick("#btn_add_suite")]
        private void OnAddSuite()
        {
            if (!operateBeforeCheckPriceRule())
            {
                return;
            }
            // Opens the suite picker for multiple selection in relation mode, with selected suites
            // and a tip shown; the grid reloads only on IDOK.
            var suiteParams = new GoodsSuiteSelectParams
            {
                Multiple = true,
                ShowSelectedSuite = true,
                isFxRelation = true,
                ShowTip = true
            };
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, suiteParams) != IDOK)
            {
                return;
            }
            goodsPriceList.DbRefresh();
        }

        //取消关联
        [Click("#btn_del_goods")]
        private void OnRemoveGoods()
        {
            var itemIds = new List<int>();
            // Each checked non-header row contributes its item_id, defaulting to 0 when the row
            // lacks it.
            goodsPriceList.A(":root>tr:not(.header):checked")
               .ForEach(e => { itemIds.Add((e.GetData("item_id", 0)).ToInteger()); });
            if (itemIds.Count == 0)
            {
                this.Alert("请选择取消关联的货品");
                return;
            }
            // Confirmation follows the empty check, so no question is asked when nothing is
            // checked.
            if (!this.Confirm("确认取消供销货品？如果当前有分销商在售卖这些货品，可能会导致部分订单无法推送！"))
            {
                return;
            }
            // All ids go in one call, followed by a full grid reload.
            DB.Call("fenxiao.goods.InProviderGoods.gxDelistingProviderGoods", new object[] { itemIds });
            goodsPriceList.DbRefresh();
        }


        //修改货品状态，上架或者下架
        [Command("#btn_set_onshelf_status_up,#btn_set_onshelf_status_down")]
        private void OnSetOnshelfStatus(Element e)
        {
            // Up maps to 0 and down to 1; the button id picks both the value and the word used in
            // later alerts and the error window title.
            int onShelfStatus = 0;//货品状态
            string tip = string.Empty;
            switch (e.Attr("id"))
            {
                case "btn_set_onshelf_status_up"://上架
                    onShelfStatus = 0;
                    tip = "上架";
                    if (!this.Confirm("确定上架所选中的货品?"))
                    {
                        return;
                    }
                    break;
                case "btn_set_onshelf_status_down"://下架
                    onShelfStatus = 1;
                    tip = "下架";
                    if (!this.Confirm("确定下架所选中的货品? 如果当前有分销在售卖这些货品,可能会导致部分订单无法推送"))
                    {
                        return;
                    }
                    break;
            }
            //构造 batchItemParam
            var items = new List<Dictionary<string, object>>();
            goodsPriceList.A(":root>tr:not(.header):checked")
                .ForEach(row =>
                {
                    var itemDict = new Dictionary<string, object>
                    {
                        {"item_id", row.GetData("item_id", 0).ToLong()},
                        {"goods_name", row.Field("goods_name").StringValue},
                        {"item_no", row.Field("item_no").StringValue}
                    };
                    items.Add(itemDict);
                });
            if (items.Count == 0)
            {
                this.Alert("请选择要" + tip + "的货品");
                return;
            }
            // Any returned rows open an error list keyed by item_id; the grid reloads whether or
            // not errors came back.
            var errors = (IList)DB.Call("fenxiao.goods.InProviderGoods.batchSetOnshelfStatus", new object[] { items, onShelfStatus });
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = tip + "操作失败",
                    Key = "item_id",
                    Head = new TupleList { 
                        {"goods_name","货品名称"}, 
                        {"item_no","商家编码"}, 
                        {"error","错误原因"}
                    },
                    RowTemplate = "#goods_spec_temp",
                    Rows = errors
                });
            }
            goodsPriceList.DbRefresh();
        }

        [Click("#btn_chg_price")]
        private void OnChgGoodsPrice()
        {
            //没有设置通用价格设置规则，先设置规则
            if (!operateBeforeCheckPriceRule())
            {
                return;
            }
            var itemIds = new List<long>();
            goodsPriceList.A(":root>tr:not(.header):checked")
                .ForEach(e => { itemIds.Add((e.GetData("item_id", 0)).ToLong()); });
            if (itemIds.Count == 0)
            {
                this.Alert("请选择货品！");
                return;
            }
            // The limit is checked before the dialog opens: 500 checked rows proceed, 501 alert
            // and stop.
            if (itemIds.Count > 500)
            {
                this.Alert("单次调整数量不能超过500条");
                return;
            }
            // The child dialog closes with 1 after a successful save and 2 when given an empty
            // list, so only a save triggers the partial refresh.
            if (this.DoModal<GoodBatchChangePriceWindow, List<long>>(null, itemIds) == IDOK)
            {
                refreshGoodsList(itemIds);
            }
        }

        #region 按固定价格公式还原

        [Click("#btn_reset_add_price"), MouseClick("#btn_reset_add_price")]
        private void OnResetGoodsAddPrice()
        {
            //没有设置通用价格设置规则，先设置规则
            if (!operateBeforeCheckPriceRule())
            {
                return;
            }
            var itemIds = new List<long>();
            goodsPriceList.A(":root>tr:not(.header):checked")
                .ForEach(e => { itemIds.Add((e.GetData("item_id", 0)).ToLong()); });
            if (itemIds.Count == 0)
            {
                this.Alert("请选择还原固定加价的货品");
                return;
            }
            // Confirmation comes after both the rule check and the empty-selection check.
            if (!this.Confirm("确认还原固定加价？\n还原后，固定加价将取自通用价格设置中，每个级别的分销商的固定价固定加价"))
            {
                return;
            }
            // A server error is shown but not rethrown, so the rows still leave edit mode and are
            // refreshed afterwards.
            try
            {
                DB.Call("fenxiao.goods.InProviderGoods.resetGoodsAddPrice", new object[] { itemIds });
            }
            catch (Exception ex)
            {
                this.Alert(ex.Message);
            }
            // Clears the edit mark set by double-click and swaps the td states back.
            Q("#goods_price_list > tr:checked").RemoveAttr("edit").ForEach(o =>
            {
                o.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
            }, "td");
            refreshGoodsList(itemIds);
        }
        #endregion

        #region 按通用价格公式还原

        [Click("#btn_reset_fenxiao_lv"), MouseClick("#btn_reset_fenxiao_lv")]
        private void OnResetGoodsLvPrice()
        {
            // Unlike the fixed-price reset, this path does not run the price rule check first.
            var itemIds = new List<long>();
            goodsPriceList.A(":root>tr:not(.header):checked")
                .ForEach(e => { itemIds.Add((e.GetData("item_id", 0)).ToLong()); });
            if (itemIds.Count == 0)
            {
                this.Alert("请选择按通用价格公式还原的货品");
                return;
            }
            if (!this.Confirm("确认还原通用价格设置？还原后，分销价将取自通用价格设置中，每个级别的分销商的分销价"))
            {
                return;
            }
            try
            {
                DB.Call("fenxiao.goods.InProviderGoods.resetGoodsFenxiaoLvPrice", new object[] { itemIds });
            }
            catch (Exception ex)
            {
                this.Alert(ex.Message);
            }
            // Restores the checked rows the same way the fixed-price reset does, even after an
            // error alert.
            Q("#goods_price_list > tr:checked").RemoveAttr("edit").ForEach(o =>
            {
                o.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
            }, "td");
            refreshGoodsList(itemIds);
        }
        #endregion

        //批量设置通用价格
        [Click("#btn_all_rule")]
        private void OnSetAllGoodsPriceRules()
        {
            // Opens the default rule editor with rule id 0, the same value used by
            // operateBeforeCheckPriceRule.
            var ruleId = 0;
            if (this.DoModal<DefaultPriceRuleEditWindow, int>(null, ruleId) == IDOK)
            {
                goodsPriceList.DbRefresh();
            }
        }

        [Click("#btn_save")]
        private void OnSaveGoodsPrice()
        {
            // Validation covers only rows marked changed, with the second argument passed as true.
            if (!this.Validate("#goods_price_list > tr[changed]",true))
            {
                return;
            }
            //没有设置通用价格设置规则，先设置规则
            if (!operateBeforeCheckPriceRule())
            {
                return;
            }
            //验证通过，数据无效的注入错误提示
            var invalidEle = Q("#goods_price_list > tr[changed] > td[invalid]");
            if (invalidEle != null && invalidEle.GetValue().ToString() != string.Empty)
            {
                var header = Q("#goods_price_list").Child(0).Child(invalidEle.Index).GetText();
                this.Alert(header + "数据无效");
                return;
            }
            var goodsList = new List<Dictionary<string, object>>();
            var itemIds = new List<long>();
            // For each changed row, only its changed cells enter the dictionary, keyed by their
            // field attribute. item_id and item_no are then set from the row itself, replacing any
            // same-named field.
            this.ForEach(element =>
            {
                var pars = new Dictionary<string, object>();
                element.ForEach(changedTd =>
                {
                    pars.Add(changedTd.Attr("field"), changedTd.GetValue());
                    changedTd.RemoveAttr("changed");
                }, "td[changed]");
                itemIds.Add(element.LongRecId());
                pars["item_id"] = element.LongRecId();
                pars["item_no"] = element.Field("item_no").StringValue;
                goodsList.Add(pars);

                // Removes the row-level changed and edit marks and switches widgets and buttons
                // inside cells back using the swapped state pair.
                element.RemoveAttr("changed").RemoveAttr("edit").ForEach(o =>
                {
                    o.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
                }, "td > widget,td button");
            }, "#goods_price_list > tr[changed]");

            // Failures are listed by item_no. Only an error-free result refreshes the saved rows
            // and shows the success alert.
            var errors = (IList)DB.Call("fenxiao.goods.InProviderGoods.batchUpdateGoodsPrice", new object[] { goodsList });
            if (errors.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "保存失败原因列表",
                    Key = "item_id",
                    RowTemplate = "#item_temp",
                    Head = new TupleList { {"item_no","商家编码"}, {"error","错误原因"} },
                    Rows = errors
                });
            }
            else
            {
                refreshTrs(itemIds);
                this.Alert("保存成功");
            }
        }

        /// <summary>
        /// 刷新列表,若选中大于100条，整个刷新页面，否则则选中刷新
        /// </summary>
        /// <param name="itemIds"></param>
        private void refreshGoodsList(List<long> itemIds)
        {
            // For example, 100 ids rebind only those rows through getGoodsPriceByIds, while 101
            // reload the whole page; the log list reloads either way.
            if (itemIds.Count <= 100)
            {
                this.RebindSelected("#goods_price_list", "fenxiao.goods.InProviderGoods.getGoodsPriceByIds", "item_id", itemIds,
                    "fenxiao.goods.InProviderGoods.queryMyListingGoodsItem");
            }
            else
            {
                goodsPriceList.DbRefresh();
            }
            Q("#provider_goods_price_log_list").DbRefresh();
        }

        /// <summary>
        /// 刷新tr
        /// </summary>
        /// <param name="itemIds"></param>
        private void refreshTrs(List<long> itemIds)
        {
            // Uses the same 100-id threshold as refreshGoodsList, but rows are rebound through
            // rebindTr instead of RebindSelected.
            if (itemIds.Count <= 100)
            {
                rebindTr("#goods_price_list", "fenxiao.goods.InProviderGoods.getGoodsPriceByIds",
                    "item_id", itemIds, "fenxiao.goods.InProviderGoods.queryMyListingGoodsItem");
            }
            else
            {
                goodsPriceList.DbRefresh();
            }
            Q("#provider_goods_price_log_list").DbRefresh();
        }

        private void rebindTr(string selector, string sql, string keyName, List<long> ids, string refSQL = "", bool force = true)
        {
            // Fetches all requested rows in one query, then rebinds each matching grid row from
            // its fetched data.
            RowSet rSet = DB.Rows(sql, ids);
            foreach (Row row in rSet)
            {
                // The key becomes an int inside an attribute selector; for example, 42 gives :root
                // > tr:not([hidden])[rec_id='42'], so hidden rows are not matched.
                int rec_id = row[keyName].ToInteger();
                Element dEle = Q(selector).Q(":root > tr:not([hidden])[rec_id='" + rec_id + "']");
                dEle.Bind(row, keyName, refSQL);
            }
        }

        #region  导入数据同步
        [Click("[import_code='batch_update_fxprice'] button")]
        private void OnImportData(Element btn)
        {
            //没有设置通用价格设置规则，先设置规则
            if (!operateBeforeCheckPriceRule())
            {
                return;
            }
            // Runs the import for this panel through gxBatchUpdateFxPrice; a null result ends the
            // handler with nothing refreshed.
            var data = this.Q("[import_code='batch_update_fxprice']").importQuery("fenxiao.goods.InProviderGoods.gxBatchUpdateFxPrice");
            if (data == null) { return; }
            //构造错误提示的数据列表
            var rowsList = new List<Dictionary<string, object>>();
            // Only rows with an error_message enter the failure list, paired with their spec_no;
            // with none, the import is reported as successful.
            foreach (Row row in data)
            {
                var mssage = row["error_message"];
                if (mssage != null)
                {
                    var tempList = new Dictionary<string, object>();
                    tempList.Add("spec_no", row.GetValue("spec_no", string.Empty).ToString());
                    tempList.Add("error", mssage);
                    rowsList.Add(tempList);
                }
            }
            if (rowsList.Count != 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "导入失败列表",
                    Head = new TupleList { {"spec_no","商家编码"}, {"error","错误原因"} },
                    RowTemplate = "#spec_error_temp",
                    Rows = rowsList
                });
            }
            else
            {
                this.Alert("导入成功");
            }
            // The grid and the log reload whether or not failures were shown.
            goodsPriceList.DbRefresh();
            Q("#provider_goods_price_log_list").DbRefresh();
        }
        #endregion

        #region 查看商品对应的分销商品策略限定
        [Command("#btn_query_allow_fenxiao")]
        private void OnClickQueryAllowFenxiao(Element e)
        {
            // Only the first checked row is looked up. Its id is wrapped in a one-element list
            // because the allow dialog takes a list.
            var selectEle = Q("#goods_price_list > tr:checked");
            if (selectEle == null)
            {
                this.Alert("请选择要查看的货品");
                return;
            }
            //弹出供销-分销商品策略限定窗口,放入供销货品item_id
            var itemId = (selectEle.GetData("item_id", 0)).ToLong();
            var itemIds = new List<long> { itemId };
            this.DoModal<ProviderGoodsAllowFenxiaoWindow, List<long>>(null, itemIds);
        }
        #endregion

        [Click("#btn_set_leftover_goods"), MouseClick("#btn_set_leftover_goods"), Command("#mun_set_leftover_goods_by_sku,#mun_set_leftover_goods_by_spu")]
        private void OnCommandSetLeftOverGoods(Element element)
        {
            // Unlike cancelling, setting leftover goods requires the price rule check.
            if (!operateBeforeCheckPriceRule()) { return; }
            List<long> itemIds = new List<long>();
            goodsPriceList.A(":root>tr:not(.header):checked").ForEach(e =>
            {
                itemIds.Add((e.GetData("item_id", 0)).ToLong());
            });
            if (itemIds.Count <= 0)
            {
                this.Alert("请选中供销商品后再操作设置尾货");
                return;
            }
            // The limit comes from configuration, defaulting to 500 when the key is unset. With
            // the default, 501 checked rows stop here.
            int maxcount = DB.Cfg.Get("gx_set_left_over_goods_max_count", 500);//最多设置多少
            if (itemIds.Count > maxcount)
            {
                this.Alert("一次最多操作" + maxcount + "个货品");
                return;
            }
            //尾货数据设置
            string id = element.Attr("id");

            int goods_type = 0;//0-sku 1-spu
            // The plain button and the by-sku menu entry map to 0; any other trigger, here the
            // by-spu entry, maps to 1.
            if (id.Equals("btn_set_leftover_goods") || id.Equals("mun_set_leftover_goods_by_sku"))
            {
                goods_type = 0;
            }
            else
            {
                goods_type = 1;
            }
            FxSetLeftOverGoodsParams addfenxiaogoodsParams = new FxSetLeftOverGoodsParams();
            // The dialog receives the ids, the goods type and TransformFx set to false.
            addfenxiaogoodsParams.TransformFx = false;
            addfenxiaogoodsParams.ItemidList = itemIds;
            addfenxiaogoodsParams.GoodsType = goods_type;
            int dialogResult = this.DoModal<LeftOverGoodsSetWindow, FxSetLeftOverGoodsParams>(null, addfenxiaogoodsParams);
            // Only a result of exactly 1 reloads the grid.
            if (dialogResult == 1)
            {
                goodsPriceList.DbRefresh();
            }
        }

        /// <summary>
        /// 供销取消尾货标识
        /// </summary>
        /// <param name="element"></param>
        [MouseClick("#btn_cancel_leftover_goods"), Command("#mun_cancel_leftover_goods_by_sku,#mun_cancel_leftover_goods_by_spu")]
        private void OnCommandCancelLeftOverGoods(Element element)
        {
            // Cancelling skips the price rule check but applies the same configured size limit.
            List<long> itemIds = new List<long>();
            goodsPriceList.A(":root>tr:not(.header):checked").ForEach(e =>
            {
                itemIds.Add((e.GetData("item_id", 0)).ToLong());
            });
            if (itemIds.Count <= 0)
            {
                this.Alert("请选中供销商品后再操作取消尾货");
                return;
            }

            int maxcount = DB.Cfg.Get("gx_set_left_over_goods_max_count", 500);//最多设置多少
            if (itemIds.Count > maxcount)
            {
                this.Alert("一次最多操作" + maxcount + "个货品");
                return;
            }
            if (!this.Confirm("确认取消这些供销商品的尾货标识?"))
            {
                return;
            }

            string id = element.Attr("id");
            int goods_type = 0;//0-sku 1-spu
            // Uses the same sku/spu mapping as setting: the plain cancel button and the by-sku
            // entry give 0, and the by-spu entry gives 1.
            if (id.Equals("btn_cancel_leftover_goods") || id.Equals("mun_cancel_leftover_goods_by_sku"))
            {
                goods_type = 0;
            }
            else
            {
                goods_type = 1;
            }
            var errors = (IList)DB.Call("fenxiao.leftOverGoods.FxLeftOverGoods.cancelLeftOverGoods", new object[] { itemIds, goods_type });
            IList resultList = new List<object>();
            // Returned rows are filtered to those whose error field is non-empty; with none, the
            // cancel is reported as successful.
            foreach (Row row in errors)
            {
                if (!string.IsNullOrEmpty(row.GetValue("error", string.Empty).ToString()))
                {
                    resultList.Add(row);
                }
            }
            if (resultList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "失败列表",
                    Key = "order_id",
                    Head = new TupleList { {"order_no","商家编码"}, {"error","错误原因"} },
                    Rows = resultList
                });
            }
            else
            {
                this.Alert("取消成功");
            }
            // The grid reloads whether or not failures were listed.
            goodsPriceList.DbRefresh();
        }

        /// <summary>
        /// 验证是否设置了通用价格规则
        /// </summary>
        /// <returns></returns>
        private bool operateBeforeCheckPriceRule()
        {
            //没有设置通用价格设置规则，先设置规则
            if (!FxUtils.hasSetPriceRule())
            {
                // Returns true at once when a rule exists. Otherwise the user must confirm and
                // then save a rule in the editor, which returns IDOK and reloads the grid.
                // Declining either step returns false, and every caller aborts.
                if (!this.Confirm("如进行此操作，需要先进行通用价格设置便于后续分销业务正常进行"))
                {
                    return false;
                }
                else
                {
                    var ruleId = 0;
                    if (this.DoModal<DefaultPriceRuleEditWindow, int>(null, ruleId) == IDOK)
                    {
                        goodsPriceList.DbRefresh();
                        return true;
                    }
                    else { return false; }
                }
            }
            return true;
        }

        [Click("#btn_next_page")]
        private void OnClickNextPage(Element e)
        {
            // Sends the cursor that setSearchIndex stored on this button, then recomputes both
            // cursors from the new page.
            goodsPriceList.Xcall("next_page", new object[] { e.GetData("search_after", string.Empty) });
            setSearchIndex();
        }

        [Click("#btn_prev_page")]
        private void OnClickPrevPage(Element e)
        {
            // Mirrors next-page paging, using the cursor built from the first row.
            goodsPriceList.Xcall("prev_page", new object[] { e.GetData("search_previous", string.Empty) });
            setSearchIndex();
        }

        private void setSearchIndex()
        {
            string beforeId = string.Empty;
            string afterId = string.Empty;

            // An empty grid returns early and leaves the previous cursors on the buttons.
            var modifiedArr = Q("#goods_price_list").FindAll(":root > tr:not(.header)");
            if (modifiedArr == null || modifiedArr.Count == 0) { return; }

            var firstTrEle = modifiedArr[0];
            var lastTrEle = modifiedArr[modifiedArr.Count - 1];

            // Each cursor is the row's rec id and modified data joined by a comma; for example,
            // rec id 17 with modified 900 gives "17,900".
            beforeId = firstTrEle.RecId() + "," + firstTrEle.GetData("modified", string.Empty);
            afterId = lastTrEle.RecId() + "," + lastTrEle.GetData("modified", string.Empty);

            Q("#btn_prev_page").SetData("search_previous", beforeId);
            Q("#btn_next_page").SetData("search_after", afterId);
        }

        private PageInfo getPageInfo()
        {
            // Reads the current and total page numbers from the two page labels as integers.
            return new PageInfo
            {
                pageNo = Q("#current_page2").GetText().ToInteger(),
                totalPage = Q("#total_page2").GetText().ToInteger()
            };
        }
    }
}
