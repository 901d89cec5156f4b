/*
 * Runs a modal dialog for picking combination packs (suites), with a left search list
 * #goodssuite_list and, in selected-list mode, a right list #suite_select_list of chosen suites.
 * OnLoad reads the whole-number setting, shapes the page from the GoodsSuiteSelectParams flags,
 * optionally preloads the right list from SelectedSuiteIdList and Numbers, and then runs the first
 * search. Every search page-binds the left list through goods.Suite.query and then marks left rows
 * whose rec_id already appears in the right list, so the two lists are kept in step by rec_id.
 * Confirming either writes the checked left rows into args and closes with 1, or, in selected-list
 * mode, moves them into the right list, which Save, Clear, Delete and SaveRelation then read or
 * edit. The caller reads its results back from the same args object after the dialog ends.
 */
using System.Collections.Generic;
using System.Collections;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "goods/goods_select/goods_suite_select.html", Title = "组合装选择"
        , Width = 1000, Height = 800)]
    public class GoodsSuiteSelectWindow : BaseWindow<GoodsSuiteSelectParams>
    {
        /// <summary>
        /// Holds the gbl_goods_int_count setting read in OnLoad, with true passed as the fallback;
        /// true means quantities must be whole numbers.
        /// </summary>
        private bool gblIntCheck = true;

        protected override void OnLoad()
        {
            //是否允许小数数量
            gblIntCheck = DB.Cfg.Get("gbl_goods_int_count", true);
            if (gblIntCheck)
            {
                // Limits the quantity template field to digits, so rows cloned from the template
                // accept only whole numbers; when decimals are allowed, the template keeps no
                // filter.
                Q("#num_temp").SetAttr("filter", "0~9", true);
            }

            // Deferred through Queue: flags the body with hidden_num or hidden_remark when the
            // caller did not ask for quantities or remarks.
            Queue(delegate()
            {
                if (!args.WithNumber)
                {
                    Q("body").SetAttr("hidden_num", true, true);
                }
                if (!args.WithRemark)
                {
                    Q("body").SetAttr("hidden_remark", true, true);
                }
            }); 

            // Selected-list mode hides the command bar and shows the right list. With
            // ShowSuiteDetail, the detail field set and the right list each take half the height;
            // otherwise the detail field set is hidden.
            if (args.ShowSelectedSuite)
            {
                Q("#cmd_bar").SetStyleAttr("display", "none", true);
                if (!args.ShowSuiteDetail)
                {
                    Q("#field_set").SetStyleAttr("display", "none", true);
                }
                else
                {
                    Q("#field_set").SetStyleAttr("height", "50%", true);
                    Q("#select_suite_div").SetStyleAttr("height", "50%", true);
                }
                Q("#select_suite_div").SetStyleAttr("display", "block", true);
                // Attaches the right list to goods.Suite.queryNull and gives its goods_num cells
                // the number class.
                Q("#suite_select_list").Xcall("attach", "goods.Suite.queryNull");
                Q("#suite_select_list  td[hf='goods_num']").SetAttr("class", "number", true);

                // Preloads the suites the caller already chose. Numbers is matched by position, so
                // Numbers[0] goes to the first row returned by goods.Suite.batchQuery, and rows
                // past the end of Numbers get no quantity. This pairing assumes batchQuery returns
                // rows in the order of SelectedSuiteIdList.
                if (args.SelectedSuiteIdList != null && args.SelectedSuiteIdList.Count > 0)
                {
                    IList<object> suite = (IList<object>)DB.Call("goods.Suite.batchQuery", args.SelectedSuiteIdList);
                    int count = 0;
                    foreach (Row s in suite)
                    {
                        // Each row is a fresh clone of the hidden template row, bound with
                        // suite_id as its key.
                        Element temp = Q("#suite_select_temp > tr").Clone();
                        Element e = temp.AppendTo(Q("#suite_select_list"), true);
                        e.Bind(s, "suite_id", "goods.GoodsSuite.batchQuery");
                        if (args.WithNumber && args.Numbers != null && args.Numbers.Count > count)
                        {
                            e.Field("goods_num").SetValue(ModelUtils.ToGoodsNum(args.Numbers[count]), true);
                        }
                        count++;
                    }
                }
            }
            // Single-select mode disables the suite list's context menu.
            if (!args.Multiple)
            {
                Q("#goodssuite_menu").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            // Distribution-relation mode swaps Save for Save Relation, which writes the relation
            // through the server instead of handing the list back to the caller.
            if (args.isFxRelation)
            {
                Q("#btn_save").SetStyleAttr("display", "none", true);
                Q("#btn_save_relation").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#btn_save").SetStyleAttr("display", "block", true);
                Q("#btn_save_relation").SetStyleAttr("display", "none", true);
            }
            if (!args.ShowTip)
            {
                Q("#search_tip").SetStyleAttr("display", "none", true);
            }
            // Batch mode shows the message block with CountNum filled in.
            if (args.isBatchOperate)//多线条批量面单的时候显示
            {
                Q("#message").SetStyleAttr("display","block",true);
                Q("#count_num").SetText(args.CountNum, true);
            }
            //执行搜索
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// Confirms the checked left rows; it fires on a row double-click, the select menu command
        /// or the OK button. The first checked row is used to test that anything is checked at all,
        /// and it is the result in single mode.
        /// </summary>
        [DblClickTR("#goodssuite_list")]
        [Command("#mnu_select")]
        [Click("#btn_ok")]
        private void OnDbClickSuiteList()
        {
            Element suiteListSelectedElement = Q("#goodssuite_list >tr:checked");
            if (suiteListSelectedElement == null)//未选货品
            {
                Alert("请选择组合装", false, "云仓管家");
                return;
            }
            // In selected-list mode the dialog stays open. Each checked left row is marked
            // selected, and then either the matching right row's quantity goes up by one, or the
            // left row is copied into a new right row with quantity 1. So choosing the same suite
            // twice gives quantity 2 rather than a second row.
            if (args.ShowSelectedSuite)
            {
                int anim = 0;
                ForEach(delegate(Element element)
                {
                    int recid = element.RecId();
                    Element selectedSuiteElement = Q(string.Format("#suite_select_list > tr[rec_id={0}]", recid));
                    Element goodsSuiteElement = Q(string.Format("#goodssuite_list > tr:not(.header)[rec_id={0}]", recid));
                    goodsSuiteElement.SetAttr("selected", string.Empty, true);
                    if (selectedSuiteElement != null)
                    {
                        if (args.WithNumber)
                        {
                            Element numEle = selectedSuiteElement.Field("goods_num");
                            numEle.SetValue(numEle.DecimalValue + 1, true);
                        }
                    }
                    else
                    {
                        // Copies the row's field inputs, leaving out fields flagged not_update or
                        // not_insert. The new right row takes the left row's rec_id, so later
                        // lookups by rec_id find it.
                        Dictionary<string, object> data = element.Inputs("[field]:not([not_update]):not([not_insert])");
                        Element sSuiteElement = Q("#suite_select_temp >tr").Clone();
                        Element newSuiteElement = sSuiteElement.Clone().AppendTo(Q("#suite_select_list"),true);

                        newSuiteElement.Bind(data)
                        .SetAttr("rec_id", recid, true);
                        if (args.WithNumber)
                        {
                            newSuiteElement.Field("goods_num").SetValue(1m, true);
                        }

                    }
                }, "#goodssuite_list > tr:checked");
                // 选中
                if (anim != 0)
                {
                    Q("#suite_select_list").UnselectAll();
                    Element selectRow = Q(string.Format("#suite_select_list > tr[rec_id={0}]", anim));
                    selectRow.SetState(ElementState.STATE_CHECKED, 0u, true).ScrollToView(false, false);
                }
            }
            else
            {
                // Otherwise the dialog returns a result. Multi mode collects every checked row
                // into SuiteInfoList; single mode fills SuiteInfo from the first checked row.
                // Length, width and height are converted to decimal.
                if (args.Multiple)
                {
                    List<GoodsSuiteBriefInfo> suiteInfoList = new List<GoodsSuiteBriefInfo>();
                    ForEach(delegate(Element element)
                    {
                        suiteInfoList.Add(new GoodsSuiteBriefInfo()
                        {
                            SuiteId = element.RecId(),
                            SuiteNO = element.Field("suite_no").StringValue,
                            SuiteName = element.Field("suite_name").StringValue,
                            ShortName = element.Field("short_name").StringValue,
                            Barcode = element.Field("barcode").StringValue,
                            Length = element.Field("length").GetValue().ToDecimal(),
                            Width = element.Field("width").GetValue().ToDecimal(),
                            Heigth = element.Field("height").GetValue().ToDecimal(),
                        });
                    }, "#goodssuite_list >tr:checked");
                    args.SuiteInfoList = suiteInfoList;
                }
                else
                {
                    args.SuiteInfo = new GoodsSuiteBriefInfo()
                    {
                        SuiteId = suiteListSelectedElement.RecId(),
                        SuiteNO = suiteListSelectedElement.Field("suite_no").StringValue,
                        SuiteName = suiteListSelectedElement.Field("suite_name").StringValue,
                        ShortName = suiteListSelectedElement.Field("short_name").StringValue,
                        Barcode = suiteListSelectedElement.Field("barcode").StringValue,
                        Length = suiteListSelectedElement.Field("length").GetValue().ToDecimal(),
                        Width = suiteListSelectedElement.Field("width").GetValue().ToDecimal(),
                        Heigth = suiteListSelectedElement.Field("height").GetValue().ToDecimal(),
                    };
                }
                // A return code of 1 tells the caller that args now holds a result.
                EndDialog(1);
            }
        }

        /// <summary>
        /// 设置左侧货品列表行背景色
        /// </summary>
        private void setSelectedColor()
        {
            // Walks the right list and sets selected on the left row with the same rec_id, so
            // freshly bound left rows show which suites are already chosen. Right rows whose suite
            // is not on the current left page are skipped by the null check.
            ForEach(delegate(Element element)
            {
                int recid = element.RecId();
                Element suiteListElement = Q(string.Format("#goodssuite_list > tr[rec_id={0}]", recid));
                if (suiteListElement != null)
                {
                    suiteListElement.SetAttr("selected", string.Empty, true);
                }
            }, "#suite_select_list > tr:not(.header)");
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Builds the query from the [qp] inputs inside .flat_bar, then adds fixed filters:
            // non-deleted suites only, type only when it is 1, is_fenxiao only when true,
            // goods_type only when non-zero, and exclude_goods_types only when given.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            //只搜索出启用的记录
            param["deleted"] = false;
            if (args.type == 1)
            {
                param["type"] = args.type;
            }
            if (args.isFxRelation)
            {
                param["is_fenxiao"] = args.isFxRelation;
            }
            if (args.GoodsType != 0) 
            {
                param["goods_type"] = args.GoodsType;
            }
            if (args.ExcludeGoodsTypes != null) 
            {
                param["exclude_goods_types"] = args.ExcludeGoodsTypes;
            }
            // Binds a paged result, then marks the chosen rows again.
            Q("#goodssuite_list").DbPageBind("goods.Suite.query", param);
            //标记已经被选中的货品
            setSelectedColor();
        }

        /// <summary>
        /// Searches suites by an imported list of merchant codes instead of the search bar. The
        /// import dialog caps input at 100 rows of 39 characters, and the row count is checked
        /// again after it returns.
        /// </summary>
        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            ExcelColumnImportParams excelColumnImportParam = new ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
                MaxRowCount = 100,
            };
            int retCode = DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(
                null, excelColumnImportParam);
            if (retCode == 1)
            {
                // no_list carries the imported codes. The same fixed filters as OnClickSearch are
                // added, but the search bar inputs are not used.
                var param = new Dictionary<string, object> { { "no_list", excelColumnImportParam.ColumnData } };
                // More than 100 codes stops the search with an alert, before anything is bound.
                if (excelColumnImportParam.ColumnData.Length > 100)
                {
                    Alert("最多录入条数，不得多于100条", false, "云仓管家");
                    return;
                }
                if (args.type == 1)
                {
                    param["type"] = args.type;
                }
                if (args.isFxRelation)
                {
                    param["is_fenxiao"] = args.isFxRelation;
                }
                if (args.GoodsType != 0)
                {
                    param["goods_type"] = args.GoodsType;
                }
                if (args.ExcludeGoodsTypes != null)
                {
                    param["exclude_goods_types"] = args.ExcludeGoodsTypes;
                }
                param["deleted"] = false;
                Q("#goodssuite_list").DbPageBind("goods.Suite.query", param);
                setSelectedColor();
            }
        }

        /// <summary>
        /// Loads the checked suite's component lines into the detail list through
        /// goods.Suite.getDetailAdapter; a missing or invalid checked row does nothing.
        /// </summary>
        [ClickTR("#goodssuite_list")]
        private void OnClickSuiteList()
        {
            Element suiteListSelectedElement = Q("#goodssuite_list > tr:checked");
            if (suiteListSelectedElement == null || !suiteListSelectedElement.IsValid())
            {
                return;
            }
            Q("#goodssuite_detail_list").DbBind("goods.Suite.getDetailAdapter", suiteListSelectedElement.RecId());
        }

        /// <summary>
        /// Returns everything in the right list: SuiteInfoList carries only id, number and name.
        /// Numbers and Remarks are filled in row order when enabled, so index i in each list refers
        /// to the same row; when a feature is off, its list is returned empty.
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            List<GoodsSuiteBriefInfo> suiteInfoList = new List<GoodsSuiteBriefInfo>();
            List<decimal> nums = new List<decimal>();
            List<string> remarks = new List<string>();
            ForEach(delegate(Element element)
            {
                suiteInfoList.Add(new GoodsSuiteBriefInfo()
                {
                    SuiteId = element.RecId(),
                    SuiteNO = element.Field("suite_no").StringValue,
                    SuiteName = element.Field("suite_name").StringValue
                });
                if (args.WithNumber)
                {
                    nums.Add(element.Field("goods_num").DecimalValue);
                }
                if (args.WithRemark)
                {
                    remarks.Add(element.Field("remark").StringValue);
                }
            }, "#suite_select_list >tr:not(.header)");
            args.SuiteInfoList = suiteInfoList;
            args.Numbers = nums;
            args.Remarks = remarks;
            EndDialog(1);
        }

        /// <summary>
        /// Clears the selected marks on the matching left rows first, because once the right list
        /// is cleared there are no ids left to look up.
        /// </summary>
        [Click("#btn_clear")]
        private void OnClickClear()
        {
            ForEach(delegate(Element element)
            {
                int recid = element.RecId();
                Element goodsTrElement = Q(string.Format("#goodssuite_list > tr[rec_id={0}]", recid));
                if (goodsTrElement != null)
                {
                    goodsTrElement.RemoveAttr("selected", true);
                }
            }, "#suite_select_list > tr:not(.header)");
            Q("#suite_select_list").ListViewClear();
        }

        /// <summary>
        /// Removes the checked right rows, triggered by the Delete button or a double-click. The
        /// left rows with those ids lose their selected mark first, so the left list stops showing
        /// them as chosen.
        /// </summary>
        [Click("#btn_delete")]
        [DblClickTR("#suite_select_list")]
        private void OnClickDelete()
        {
            List<int> suiteIds = Q("#suite_select_list").SelectedRowsId();
            if (suiteIds.Count == 0)
            {
                Alert("请选择要删除的记录", false, "云仓管家");
                return;
            }
            suiteIds.ForEach(delegate(int suiteId)
            {
                Element goodsTrElement = Q(string.Format("#goodssuite_list > tr:not(.header)[rec_id={0}]", suiteId));
                if (goodsTrElement != null)
                {
                    goodsTrElement.RemoveAttr("selected", true);
                }
            });
            A("#suite_select_list > tr:checked").ForEach(delegate(Element e) { e.Destroy(true, true); });
        }

        /// <summary>
        /// Sends every suite id in the right list to
        /// fenxiao.goods.InProviderGoods.relationProviderSuite and closes with 1. The ids are also
        /// left in SelectedSuiteIdList for the caller. An empty list shows an alert and keeps the
        /// dialog open.
        /// </summary>
        [Click("#btn_save_relation")]
        private void OnClickSaveRelation()
        {
            List<int> suiteIdList = new List<int>();
            ForEach(delegate(Element element)
            {
                suiteIdList.Add(element.RecId());
            }, "#suite_select_list >tr:not(.header)");
            if (suiteIdList.Count == 0)
            {
                Alert("请选择货品", false, "云仓管家");
                return;
            }
            args.SelectedSuiteIdList = suiteIdList;
            DB.Call("fenxiao.goods.InProviderGoods.relationProviderSuite", suiteIdList);  
            EndDialog(1);
        }
    }
}
