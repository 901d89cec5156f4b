/*
 * Two dialogs edit a list of goods for a sales condition, using the same TradeSelectGoodsParams
 * object for input and output. TradeSelectGoodsNewWindow keeps spec rows and suite rows in one
 * list, each row tagged with rec_id and is_suite; those two tags drive duplicate checks and the
 * save split. Rows can come from the spec selector, the suite selector or an imported list of
 * merchant codes, and each add path is capped by a config limit. TradeSelectGoodsNumWindow keeps
 * spec rows only, each with a quantity and a condition, and saves them as GoodsSearchParam
 * entries. Both windows write results back to args only on save, then close with EndDialog(1).
 */
using System;
using System.Collections;
using System.Collections.Generic;



using CommonUtil;
using LorreZo.Model;
using fastJSON;
using Htmlayout;

namespace LorreZo.Control
{
    // 活动 - 包含货品
    [Window(View = "sales/trade_check/trade_select_goods.html", Title = "包含货品", Style = Style.WS_POPUP, Width = 1000, Height = 600)]
    internal class TradeSelectGoodsNewWindow : BaseWindow<TradeSelectGoodsParams>
    {
        /// <summary>
        /// Row cap read once in OnLoad. Every add path checks it, and addGoodsByNo also passes it
        /// to the import dialog as MaxRowCount.
        /// </summary>
        private int maxCount;

        protected override void OnLoad()
        {
            // 1500 is the fallback passed with the config key "type_limit_of_spec_included".
            maxCount = DB.Cfg.Get("type_limit_of_spec_included", 1500);

            if (args.isContain)
            {
                SetTitle("包含货品");
            }
            else
            {
                SetTitle("不包含货品");
            }

            // Opened from the alarm daily report: hides the relevation selector and both
            // suite-conversion controls.
            if (args.isFromAlarmPerdayInto)
            {//从预警日报转化来
                Q("[qp=goods_relevation]").SetStyleAttr("display", "none");
                Q("#to_suite").SetStyleAttr("display", "none");
                Q("#to_suite_specno").SetStyleAttr("display", "none");
            }

            // Prefills the current specs. Each row is tagged is_suite=0 so that a spec and a suite
            // sharing a numeric id stay as separate rows.
            if (args.curSpecIds != null)
            {
                IList<object> rows = DB.Call("goods.GoodsSpec.getAdapter", args.curSpecIds) as IList<object>;
                foreach (Row r in rows)
                {
                    object rec_id = r["spec_id"];
                    Element e = Q("#goods_info_temp > tr").Clone();
                    e.AppendTo(Q("#goods_info")).Bind(r, "goods.GoodsSpec.getAdapter").SetData("rec_id", rec_id).SetData("is_suite", 0);
                    e.Field("is_suite").SetValue("否");
                }
            }

            if (args.curSuiteIds != null)
            {
                // The spec id list is null here and a code list is passed; addGoodsByNo does the
                // reverse, passing null for ids and a code list. The rows are keyed by their
                // spec_id column even though they are suites.
                IList<object> rows = DB.Call("goods.Suite.batchQueryForContain", args.curSuiteIds, null) as IList<object>;
                foreach (Row r in rows)
                {
                    object rec_id = r["spec_id"];
                    Element e = Q("#goods_info_temp > tr").Clone();
                    e.AppendTo(Q("#goods_info")).Bind(r, "goods.Suite.batchQueryForContain").SetData("rec_id", rec_id).SetData("is_suite", 1);
                    e.Field("is_suite").SetValue("是");
                }
            }

            // When hidden, the selector is not set from args, but OnClickSave still reads it back
            // into args.goodsRelevation.
            if (args.showOnly)
            {
                Q("[qp=goods_relevation]").SetStyleAttr("display", "none");
            }
            else
            {
                Q("[qp=goods_relevation]").SetValue(args.goodsRelevation);
            }

            // Spec-only mode hides the suite buttons and popups, so only spec rows can be added.
            if (args.onlySpec)
            {
                Q("#btn_add_suite").SetStyleAttr("display", "none");
                Q("#add_goods>popup").SetStyleAttr("display", "none");
                Q("#btn_search_by_suite_no").SetStyleAttr("display", "none");
                Q("#add_goods_by_no>popup").SetStyleAttr("display", "none");
            }
        }

        [Click("#btn_add")]
        private void OnAddGoods()
        {
            GoodsSpecSelectParams p = new GoodsSpecSelectParams();
            p.Multiple = true;
            // Cancelling the selector leaves the list untouched.
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, p) != IDOK)
            {
                return;
            }

            IList<object> rows = DB.Call("goods.GoodsSpec.getAdapter", p.SpecIds) as IList<object>;

            // Remaining capacity is computed once before the loop; Length counts the header row
            // too, so with maxCount 1500 and 1490 goods rows, remainCount is 9.
            int rowCount = Q("#goods_info").Length;
            int remainCount = maxCount - rowCount;
            int addCount = 0;
            foreach (Row r in rows)
            {
                object rec_id = r["spec_id"];
                // A spec already listed as a spec row (is_suite=0) is skipped silently and does
                // not count toward addCount.
                Element oldElement = Q("#goods_info").Q(string.Format(":root >tr[data-rec_id={0}][data-is_suite=0]", rec_id));
                if (oldElement == null)
                {
                    // The check runs before increment, so addCount reaches remainCount + 1 before
                    // it triggers; with remainCount 9, ten new rows are added before the alert,
                    // filling the list to maxCount.
                    if (addCount > remainCount)
                    {
                        Alert("选择的货品种类不能超过" + maxCount + ",超过的部分忽略");
                        break;
                    }
                    addCount++;
                    Element e = Q("#goods_info_temp > tr").Clone();
                    e.AppendTo(Q("#goods_info")).Bind(r, "goods.GoodsSpec.getAdapter").SetData("rec_id", rec_id).SetData("is_suite", 0);
                    e.Field("is_suite").SetValue("否");
                }
            }
        }

        [MouseClick("#btn_add_suite")]
        private void OnAddGoodsSuite()
        {
            GoodsSuiteSelectParams p = new GoodsSuiteSelectParams();
            p.Multiple = true;
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, p) != IDOK)
            {
                return;
            }
            if (p.SuiteInfoList.Count > 0)
            {
                this.AddSuite(p.SuiteInfoList);
            }
        }

        /// <summary>
        /// Builds suite rows straight from the selector's brief info, with no database call, so
        /// only the suite code and name cells are filled. The duplicate check and the row limit
        /// work as in OnAddGoods.
        /// </summary>
        private void AddSuite(List<GoodsSuiteBriefInfo> suiteInfoList)
        {
            int suitesCount = suiteInfoList.Count;

            int rowCount = Q("#goods_info").Length;
            int remainCount = maxCount - rowCount;
            int addCount = 0;

            for (int i = 0; i < suitesCount; i++)
            {
                int rec_id = suiteInfoList[i].SuiteId;
                // The is_suite=1 filter means a spec row with the same id does not block adding
                // this suite.
                Element oldElement = Q("#goods_info").Q(string.Format(":root >tr[data-rec_id={0}][data-is_suite=1]", rec_id));

                if (oldElement == null)
                {
                    string strSuiteNo = suiteInfoList[i].SuiteNO;
                    string strSuiteName = suiteInfoList[i].SuiteName;

                    if (addCount > remainCount)
                    {
                        Alert("选择的组合装种类不能超过" + maxCount + ",超过的部分忽略");
                        break;
                    }
                    addCount++;
                    Element e = Q("#goods_info_temp > tr").Clone();
                    e.SetData("rec_id", rec_id).SetData("is_suite", 1);
                    e.AppendTo(Q("#goods_info")).SetData("rec_id", rec_id).SetData("is_suite", 1);

                    e.Field("is_suite").SetValue("是");
                    e.Field("spec_no").SetValue(strSuiteNo);
                    e.Field("goods_name").SetValue(strSuiteName);
                }
            }
        }

        [Click("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            addGoodsByNo(1);
        }

        [MouseClick("#btn_search_by_suite_no")]
        private void OnClickSearchBySuiteNo()
        {

            addGoodsByNo(2);
        }

        /// <summary>
        /// Mode 1 looks up imported merchant codes as specs; any other value, which callers pass as
        /// 2, looks them up as suites. Import is limited to 39 characters per code and maxCount
        /// rows.
        /// </summary>
        private void addGoodsByNo(int mode)
        {
            ExcelColumnImportParams p = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
                MaxRowCount = maxCount
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) != IDOK)
            {
                return;
            }

            List<String> specNoList = new List<string>(p.ColumnData);

            IList<object> rows = null;
            int suiteFlag = 0;

            if (mode == 1)
            {
                rows = DB.Call("goods.GoodsSpec.queryBySpecNos", specNoList) as IList<object>;
            }
            else
            {
                rows = DB.Call("goods.Suite.batchQueryForContain", null, specNoList) as IList<object>;
                suiteFlag = 1;
            }

            // A null or empty result shows a not-found alert. When only some codes match, the
            // matched rows are added without mentioning the rest.
            if (rows != null && rows.Count > 0)
            {
                int rowCount = Q("#goods_info").Length;
                int remainCount = maxCount - rowCount;
                int addCount = 0;

                for (int i = 0; i < rows.Count; i++ )
                {
                    IDictionary<string, object> r = rows[i] as IDictionary<string, object>;

                    // The spec_id column is the key in both modes; suiteFlag makes the lookup
                    // match only rows of the same kind.
                    int specId = r["spec_id"].ToInteger();
                    Element oldElement = Q("#goods_info").Q(string.Format(":root >tr[data-rec_id={0}][data-is_suite={1}]", specId, suiteFlag));
                    if (oldElement == null)
                    {
                        // Same limit rule as OnAddGoods: the check runs before addCount is
                        // incremented.
                        if (addCount > remainCount)
                        {
                            Alert("选择的货品种类不能超过" + maxCount + ",超过的部分忽略");
                            break;
                        }
                        addCount++;
                        object rec_id = r["spec_id"];
                        if (mode == 1)
                        {
                            Q("#goods_info_temp > tr").Clone().AppendTo(Q("#goods_info")).Bind(r, "goods.GoodsSpec.getAdapter").SetData("rec_id", rec_id).SetData("is_suite", suiteFlag).Field("is_suite").SetValue("否");
                        }
                        else
                        {
                            Q("#goods_info_temp > tr").Clone().AppendTo(Q("#goods_info")).Bind(r, "goods.Suite.batchQueryForContain").SetData("rec_id", rec_id).SetData("is_suite", suiteFlag).Field("is_suite").SetValue("是");
                        }
                        
                    }
                }
            }
            else
            {
                Alert("商家编码没找到货品");
            }

        }

        [Click("#btn_delete")]
        [DblClickTR("#goods_info")]
        private void OnClickDelete()
        {
            // The selected ids are used only to detect an empty selection; the rows actually
            // removed are the checked ones. Double-clicking a row also lands here and deletes it.
            List<int> selectedIds = Q("#goods_info").SelectedRowsId(false);
            if (selectedIds.Count == 0)
            {
                Alert("请选择要删除的记录");
                return;
            }

            A("#goods_info > tr:checked").ForEach(e => { e.Destroy(); });
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            List<int> specIds = new List<int>();
            List<int> suiteIds = new List<int>();

            // The header row is skipped. A row whose is_suite data is missing reads as 0 and is
            // counted as a spec.
            ForEach(element =>
            {
                if (element.GetData<int>("is_suite", 0) == 0)
                {
                    specIds.Add(element.GetData<int>("rec_id", 0));
                }
                else
                {
                    suiteIds.Add(element.GetData<int>("rec_id", 0));
                }
            },
            "#goods_info>tr:not(.header)");

            args.goodsRelevation = Q("[qp=goods_relevation]").IntegerValue;

            // Two specs and one suite give mode 3; specs only give 1; suites only give 2. An empty
            // list leaves args.mode unchanged.
            if (specIds.Count > 0 && suiteIds.Count > 0)
            {
                args.mode = 3;
            }
            else if (specIds.Count > 0)
            {
                args.mode = 1;
            }
            else if (suiteIds.Count > 0)
            {
                args.mode = 2;
            }
            // Both lists are assigned even when empty, so the caller receives empty lists rather
            // than the prefilled ones.
            args.curSpecIds = specIds;
            args.curSuiteIds = suiteIds;

            // 1 is the IDOK value that callers compare the DoModal result against.
            EndDialog(1);
        }

        [Click("#btn_clear")]
        private void OnClickClear()
        {
            Q("#goods_info").ListViewClear();
        }
    }

    // 促销 - 包含货品
    [Window(View = "sales/trade_check/trade_select_goods_num.html", Title = "包含货品", Style = Style.WS_POPUP, Width = 1000, Height = 600)]
    internal class TradeSelectGoodsNumWindow : BaseWindow<TradeSelectGoodsParams>
    {
        /// <summary>
        /// Row cap for this window, read from a separate config key with a fallback of 100.
        /// </summary>
        private int maxCount;

        protected override void OnLoad()
        {
            maxCount = DB.Cfg.Get("type_and_num_limit_of_spec_included", 100);
            if (args.isContain)
            {
                SetTitle("包含货品");
            }
            else
            {
                SetTitle("不包含货品");
            }
            // Existing selections are bound through getAdapterNum, which supplies the quantity and
            // condition cells along with the goods fields.
            if (args.currentParams != null && args.currentParams.Count > 0)
            {
                Q("#goods_info").DbBind("goods.GoodsSpec.getAdapterNum", args.currentParams);
            }
            Q("[qp=goods_relevation]").SetValue(args.goodsRelevation);
        }

        [Click("#btn_add")]
        private void OnAddGoods()
        {
            // Clearing the list and setting mode to 1 both happen before the selector opens, so
            // they take effect even if it is cancelled.
            if (args.mode == 2) 
                Q("#goods_info").ListViewClear();
            
            args.mode = 1;
            GoodsSpecSelectParams p = new GoodsSpecSelectParams();
            p.Multiple = true;
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, p) != IDOK)
            {
                return;
            }
            IList<object> rows = DB.Call("goods.GoodsSpec.getAdapter", p.SpecIds) as IList<object>;

            int rowCount = Q("#goods_info").Length;
            int remainCount = maxCount - rowCount;
            int addCount = 0;
            foreach (Row r in rows)
            {
                object rec_id = r["spec_id"];
                // Duplicates are matched on data-spec_id alone. Choosing a spec already listed
                // with num 2 raises it to 3 instead of adding a row, and does not count toward
                // addCount.
                Element oldElement = Q("#goods_info").Q(string.Format(":root >tr[data-spec_id={0}]", rec_id));
                if (oldElement == null)
                {
                    if (addCount > remainCount)
                    {
                        Alert("选择的货品种类不能超过" + maxCount);
                        break;
                    }
                    addCount++;
                    // Uses a separate row template from the first window, and a new row's num
                    // starts at 1.
                    Element e = Q("#goods_info_new_temp > tr").Clone();
                    e.AppendTo(Q("#goods_info"));
                    e.Bind(r, "goods.GoodsSpec.getAdapter");
                    e.SetData("spec_id", rec_id);
                    e.Field("num").SetValue(1);
                    
                }else{
                    int num = oldElement.Field("num").IntegerValue;
                    oldElement.Field("num").SetValue(num + 1);
                }
            }
        }

        [Click("#btn_delete")]
        [DblClickTR("#goods_info")]
        private void OnClickDelete()
        {
            List<int> selectedIds = Q("#goods_info").SelectedRowsId(false);
            if (selectedIds.Count == 0)
            {
                Alert("请选择要删除的记录");
                return;
            }

            A("#goods_info > tr:checked").ForEach(e => { e.Destroy(); });
        }
        
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // One entry per non-header row: targetId is the spec id, with num and condition read
            // from the row's editable cells.
            List<GoodsSearchParam> selectParams = new List<GoodsSearchParam>();
            ForEach(element =>
            {
                int specId = element.GetData<int>("spec_id", 0);
                int num = element.Field("num").IntegerValue;
                int condition = element.Field("condition").IntegerValue;
                selectParams.Add(new GoodsSearchParam() { targetId = specId, num = num, condition = condition});
            },
            "#goods_info>tr:not(.header)");

            args.goodsRelevation = Q("[qp=goods_relevation]").IntegerValue;

            // Replaces the previous parameters entirely, so an empty list clears them; args.mode
            // is not touched here.
            args.currentParams = selectParams;

            EndDialog(1);
        }

        [Click("#btn_clear")]
        private void OnClickClear()
        {
            Q("#goods_info").ListViewClear();
        }
    }
}
