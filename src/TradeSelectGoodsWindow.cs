/*
 * Runs the include or exclude goods dialog used in trade checking. The list #goods_info holds
 * either specs (mode 1) or suites (mode 2), and switching to the other kind clears it first.
 * OnLoad titles the window from isContain, preloads curTargetIds for the current mode and hides
 * suite controls when onlySpec is set. The add handlers open the spec picker, the suite picker or
 * a code import, skip ids already listed, and stop with an alert when the room left under the
 * type_limit_of_spec_included setting is used up. Save returns the listed row ids in curTargetIds,
 * together with the relevance value, and closes with 1.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/trade_select_goods.html", Title = "包含货品",
        Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_MAXIMIZEBOX,
        Width = 1000, Height = 600)]
    class TradeSelectGoodsWindow : BaseWindow<TradeSelectGoodsParams>
    {
        /// <summary>
        /// Upper bound on the size of #goods_info, read from type_limit_of_spec_included with 1500
        /// passed as the fallback; addGoodsByNo also uses it as the import row cap.
        /// </summary>
        int maxCount ;
        protected override void OnLoad()
        {
            maxCount = DB.Cfg.Get("type_limit_of_spec_included", 1500);

            if (args.isContain)
            {
                SetTitle("包含货品");
            }
            else
            {
                SetTitle("不包含货品"); 
            }
            //如果有当前条件，则取出当前条件
            if (args.curTargetIds != null && args.curTargetIds.Count > 0)
            {
                //包含规格
                if (args.mode == 1)
                {
                    // Spec mode reloads the saved ids through goods.GoodsSpec.getAdapter. Each row
                    // keeps spec_id in its rec_id data attribute, which Save reads back and the
                    // add handlers use to spot duplicates.
                    IList<object> result = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", args.curTargetIds);
                    foreach (Row row in result)
                    {
                        object recId = row["spec_id"];
                        Element parentContainer = Q("#goods_info_temp > tr").Clone().AppendTo(Q("#goods_info"), true);
                        parentContainer.Bind(row, "goods.GoodsSpec.getAdapter").SetData("rec_id", recId, true);
                    }
                }
                //包含组合装
                else
                {
                    // Suite mode loads by id through goods.Suite.batchQueryForContain with the
                    // code-list argument null; the returned key column is spec_id here too.
                    IList<object> result = (IList<object>)DB.Call("goods.Suite.batchQueryForContain", args.curTargetIds, null);
                    foreach (Row row in result)
                    {
                        object recId = row["spec_id"];
                        Element parentContainer = Q("#goods_info_temp > tr").Clone().AppendTo(Q("#goods_info"), true);
                        parentContainer.Bind(row, "goods.Suite.batchQueryForContain").SetData("rec_id", recId, true);
                    }
                }

            }
            // showOnly hides the relevance input; otherwise the input shows the caller's
            // goodsRelevation. Save reads the input back in either case.
            if (args.showOnly)
            {
                Q("[qp=goods_relevation]").SetStyleAttr("display", "none", true);
            }
            else
            {
                Q("[qp=goods_relevation]").SetValue(args.goodsRelevation, true);
            }
            //如来货品匹配来源关系中选择的是只能按规格
            if (args.onlySpec)
            {
                // Spec-only mode hides every suite entry point: the button, its popup and the
                // import by suite code. Otherwise the search tip is shown.
                Q("#btn_add_suite").SetStyleAttr("display", "none", true);
                Q("#add_goods>popup").SetStyleAttr("display", "none", true);
                Q("#btn_search_by_suite_no").SetStyleAttr("display", "none", true);
                Q("#add_goods_by_no>popup").SetStyleAttr("display", "none", true);
            }
            else
            {
                Q("#search_tip").SetStyleAttr("display", "block", true);
            }
        }

        /// <summary>
        /// Switching from suites to specs empties the list first, so it holds one kind of row.
        /// Picks specs in the multi-select spec dialog and appends the ones not already listed.
        /// </summary>
        [Click("#btn_add")]
        private void OnAddGoods()
        {
            if (args.mode == 2)
            {
                Q("#goods_info").ListViewClear();
            }
            args.mode = 1;
            GoodsSpecSelectParams param = new GoodsSpecSelectParams
            {
                Multiple = true,
            };
            int retCode = DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param);
            if (retCode == 1)
            {
                IList<object> result = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", param.SpecIds);
                // last is the room left: with maxCount 1500 and a list Length of 1490, last is 10.
                // next counts rows added in this call and is compared with last before each new
                // row; going past it stops the loop with an alert and drops the rest.
                int index = Q("#goods_info").Length;
                int last = maxCount - index;
                int next = 0;
                foreach (Row row in result)
                {
                    object recId = row["spec_id"];
                    // A row already carrying this id is left alone, so picking it again adds
                    // nothing.
                    Element parentContainer = Q("#goods_info").Q(":root >tr[data-rec_id=" + recId + "]");
                    if (parentContainer == null)
                    {
                        if (next > last)
                        {
                            Alert("选择的货品种类不能超过" + maxCount + ",超过的部分忽略", false, "云仓管家");
                            break;
                        }
                        else
                        {
                            next++;
                            Element temp = Q("#goods_info_temp > tr").Clone();
                            parentContainer = temp.AppendTo(Q("#goods_info"), true);
                            parentContainer.Bind(row, "goods.GoodsSpec.getAdapter").SetData("rec_id", recId, true);
                        }
                    }
                }
            }
        }

        [MouseClick("#btn_add_suite")]
        private void OnAddGoodsSuite()
        {
            // Works like OnAddGoods, but for suites: switching from specs clears the list, and
            // AddSuite runs only when the picker returns OK with at least one suite chosen.
            if (args.mode == 1)
            {
                Q("#goods_info").ListViewClear();
            }
            args.mode = 2;
            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams() { Multiple = true };
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK && param.SuiteInfoList.Count > 0)
            {
                AddSuite(param.SuiteInfoList);
            }
        }

        /// <summary>
        /// Appends suites not yet listed, using the same room check as OnAddGoods. Rows are filled
        /// from the picker's SuiteNO and SuiteName into the spec_no and goods_name fields, with no
        /// server query.
        /// </summary>
        private void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList)
        {
            int sum = suiteInfoList.Count;
            int index = Q("#goods_info").Length;
            int last = maxCount - index;
            int next = 0;
            for (int i = 0; i < sum; i++)
            {
                object recId = suiteInfoList[i].SuiteId;
                Element parentContainer = Q("#goods_info").Q(":root >tr[data-rec_id=" + recId + "]");

                if (parentContainer == null)
                {
                    if (next > last)
                    {
                        Alert("选择的组合装种类不能超过" + maxCount + ",超过的部分忽略", false, "云仓管家");
                        break;
                    }
                    else
                    {
                        next++;
                        string goodsNo = suiteInfoList[i].SuiteNO;
                        string goodsName = suiteInfoList[i].SuiteName;
                        parentContainer = Q("#goods_info_temp > tr").Clone().SetData("rec_id", recId, true);
                        parentContainer.AppendTo(Q("#goods_info"), true).SetData("rec_id", recId, true);
                        parentContainer.Field("spec_no").SetValue(goodsNo, true);
                        parentContainer.Field("goods_name").SetValue(goodsName, true);
                    }
                }
            }
        }

        /// <summary>
        /// Both import handlers clear the list when the kind changes, set mode and then call
        /// addGoodsByNo with it.
        /// </summary>
        [Click("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            if (args.mode == 2)
            {
                Q("#goods_info").ListViewClear();
            }
            args.mode = 1;
            addGoodsByNo(args.mode);
        }

        [MouseClick("#btn_search_by_suite_no")]
        private void OnClickSearchBySuiteNo()
        {
            if (args.mode == 1)
            {
                Q("#goods_info").ListViewClear();
            }
            args.mode = 2;
            addGoodsByNo(args.mode);
        }

        /// <summary>
        /// Imports merchant codes (up to maxCount rows of 39 characters) and resolves them by mode:
        /// specs through goods.GoodsSpec.queryBySpecNos, suites through
        /// goods.Suite.batchQueryForContain with the id argument null. Found rows not already
        /// listed are appended under the same room check; a null or empty result shows an alert.
        /// </summary>
        private void addGoodsByNo(int mode)
        {
            ExcelColumnImportParams excelColumnImportParam = new ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
                MaxRowCount = maxCount,
            };
            int retCode = DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(
                null, excelColumnImportParam);
            if (retCode == 1)
            {
                List<string> specNos = new List<string>(excelColumnImportParam.ColumnData);
                IList<object> result=null;
                //包含规格
                if (mode == 1)
                {
                    result = (IList<object>)DB.Call("goods.GoodsSpec.queryBySpecNos", specNos);
                }
                //包含组合装
                else
                {
                    result = (IList<object>)DB.Call("goods.Suite.batchQueryForContain", null, specNos);
                }
                if (result != null && result.Count != 0)
                {
                    int index = Q("#goods_info").Length;
                    int last = maxCount - index;
                    int next = 0;
                    for (int i = 0; i < result.Count; i++)
                    {
                        IDictionary<string, object> row = (IDictionary<string, object>)result[i];
                        // spec_id is the duplicate key for both kinds of rows.
                        int specId = row["spec_id"].ToInteger();
                        Element parentContainer = Q("#goods_info").Q(":root >tr[data-rec_id=" + specId + "]");
                        if (parentContainer == null)
                        {
                            if (next > last)
                            {
                                Alert("选择的货品种类不能超过" + maxCount + ",超过的部分忽略", false, "云仓管家");
                                break;
                            }
                            else
                            {
                                next++;
                                object recId = row["spec_id"];
                                parentContainer = Q("#goods_info_temp > tr").Clone();
                                parentContainer.AppendTo(Q("#goods_info"), true).Bind(row, "goods.GoodsSpec.getAdapter").SetData("rec_id", recId, true);
                            }
                        }
                    }
                }
                else
                {
                    Alert("商家编码没找到货品", false, "云仓管家");
                }
            }

        }

        /// <summary>
        /// Removes the checked rows; with nothing checked it only shows an alert.
        /// </summary>
        [Click("#btn_delete")]
        [DblClickTR("#goods_info")]
        private void OnClickDelete()
        {
            List<int> specIds = Q("#goods_info").SelectedRowsId();
            if (specIds.Count == 0)
            {
                Alert("请选择要删除的记录", false, "云仓管家");
                return;
            }
            A("#goods_info > tr:checked").ForEach(delegate(Element e) { e.Destroy(true, true);});
        }

        /// <summary>
        /// Collects the rec_id data of every non-header row into curTargetIds in list order, with 0
        /// passed as the fallback, then stores the relevance value and closes with 1.
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {
            List<int> specIds = new List<int>();
            ForEach(delegate(Element element)
            {
                specIds.Add(element.GetData("rec_id", 0));
            }, "#goods_info>tr:not(.header)");

            args.goodsRelevation = Q("[qp=goods_relevation]").IntegerValue;
            args.curTargetIds = specIds;
            EndDialog(1);
        }

        /// <summary>
        /// Empties the list without changing mode.
        /// </summary>
        [Click("#btn_clear")]
        private void OnClickClear()
        {
            Q("#goods_info").ListViewClear();
        }
    }
}
