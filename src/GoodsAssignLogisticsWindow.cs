/*
 * Lists goods or suites with assigned logistics, chosen by the #goods_type selector (1 for spec
 * goods, 2 for suites). Every search reads its filters from the .flat_bar inputs marked [qp] and
 * page-binds the list through the query that the selector picks. The selector value therefore
 * decides both which query runs and which kind of ids a delete sends. Clicking a row or expanding
 * the bottom tabs binds the coverage and log tabs to the checked row's record id. Importing a
 * column of codes from Excel first forces the selector to match the imported kind, then searches.
 */
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [WindowAttribute(View = "goods/goods_assign/goods_assign_logistics.html",
            Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
            Title = "货品指定物流",
            Width = 900, Height = 600)]
    class GoodsAssignLogisticsWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Runs a search first, so the list is filled as soon as the window opens.
            OnClickSearch();
            // Maps each bottom-tab container to the query that fills it; OnBindTab later binds the
            // same queries with the checked row's record id.
            this.BindAttach(new Dictionary<string, string>
            {
                { "#goods_coverage_province", "goods.GoodsAssign.coverageGet" },   // 物流覆盖范围 
                { "#goods_coverage_log", "goods.GoodsAssign.coverageLog" },   // 操作记录 
            });
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // Any value other than 1 or 2 matches no case, so no query runs and the list keeps its
            // previous contents.
            switch (Q("#goods_type").IntegerValue)
            {
                case 1:
                    Q("#goods_assign_logistics_list").DbPageBind("goods.GoodsAssign.queryByLogisticsSpec", param);
                    break;
                case 2:
                    Q("#goods_assign_logistics_list").DbPageBind("goods.GoodsAssign.queryByLogisticsSuite", param);
                    break;
            }
        }

        [SelectChanged("#goods_type")]
        void OnSelectChanged(Element e)
        {
            // Type 1 shows the goods-number filter and uses goods captions; type 2 hides that
            // filter and switches both captions to suite wording.
            switch (Q("#goods_type").IntegerValue)
            {
                case 1:
                    Q("#goods_no").SetStyleAttr("display", "block", true);
                    Q("#goods_name > text:first-child").SetText("货品名称", true);
                    Q("#short_name > text:first-child").SetText("货品简称", true);
                    break;
                case 2:
                    Q("#goods_no").SetStyleAttr("display", "none", true);
                    Q("#goods_name > text:first-child").SetText("组合装名称", true);
                    Q("#short_name > text:first-child").SetText("组合装简称", true);
                    break;
            }

            // Re-queries at once, so the list, the captions and later deletes all follow the new
            // type.
            OnClickSearch();
        }

        [Click("#btn_del_assign_logistics")]
        [Command("#mnu_delete")]
        void OnClickDelSpec()
        {
            // Ids of the checked rows; when none are checked a warning is shown and nothing is
            // deleted.
            var ids = Q("#goods_assign_logistics_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要删除的指定方式！");
                return;
            }
            if (!Confirm("确定要删除所选择的指定方式吗？")) return;

            // The current type goes with the ids, so the delete targets spec or suite assignments
            // to match the list on screen.
            int type=Q("#goods_type").IntegerValue;
            DB.Call("goods.GoodsAssign.deleteByLogistics", ids,type);
            // Reloads the list so the deleted rows disappear.
            Q("#goods_assign_logistics_list").DbRefresh();
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Expanding a tab rebinds it to the currently checked row, if there is one.
            OnClickAssignLogistics();
        }

        [ClickTR("#goods_assign_logistics_list")]
        void OnClickAssignLogistics()
        {
            var tr = Q("#goods_assign_logistics_list > tr:checked");
            // With no checked row the tabs are left as they are.
            if (tr == null) return;

            int recId = tr.RecId();
            // BindTab calls OnBindTab for the tab and passes the record id through.
            this.BindTab("#bottom_tabs", OnBindTab, recId);
        }

        void OnBindTab(string name, Element el, int recId)
        {
            // A tab name without a case stays unbound.
            switch (name)
            {
                case "goods_coverage_province":
                    {
                        el.Q("#goods_coverage_province").DbBind("goods.GoodsAssign.coverageGet", recId);
                        break;
                    }
                case "goods_coverage_log":
                    {
                        el.Q("#goods_coverage_log").DbBind("goods.GoodsAssign.coverageLog", recId);
                        break;
                    }
            }
        }

        [Command("#mnu_set_area")]
        void OnCommandSetArea()
        {
            // Every selected id goes to the coverage editor; it shows the existing coverage of the
            // first id only, but saves to all of them.
            var selectedIds = Q("#goods_assign_logistics_list").SelectedRowsId(false);
            if (selectedIds.Count == 0)
            {
                Alert("请选择要指定范围记录!");
                return;
            }

            this.DoModal<GoodsLogisticsConverageWindow, List<int>>(null, selectedIds, null);
        }
        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            var param = new ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39
            };

            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param, null) == IDOK)
            {
                var queryParam = this.ToQueryParam(".flat_bar", "[qp]");

                // Each code has its single quotes doubled, then all codes are wrapped and joined
                // into one quoted list, so A1 and O'K become 'A1','O''K'.
                string spec_no_list = '\'' + string.Join("','", param.ColumnData.Select(s => s.Replace("'", "''"))) + '\'';
                queryParam.Add("spec_no_list", spec_no_list);

                // Forces the selector to spec goods, so the list type matches the spec query run
                // next.
                Q("#goods_type").SetValue("1", true);
                Q("#goods_assign_logistics_list").DbPageBind("goods.GoodsAssign.queryByLogisticsSpec", queryParam);
            }
        }

        [MouseClick("#btn_search_by_suite_no")]
        void OnClickSearchBySuiteNo()
        {
            var param = new ExcelColumnImportParams()
            {
                Title = "导入组合装编码",
                ColumnName = "商家编码",
                MaxCharCount = 39
            };

            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param, null) == IDOK)
            {
                var queryParam = this.ToQueryParam(".flat_bar", "[qp]");

                string suite_no_list = '\'' + string.Join("','", param.ColumnData.Select(s => s.Replace("'", "''"))) + '\'';
                queryParam.Add("suite_no_list", suite_no_list);
                // Drops spec_no, so a goods-number value left in the bar does not narrow the suite
                // search.
                queryParam.Remove("spec_no");
                // Forces the selector to suites, so the list type matches the suite query below.
                Q("#goods_type").SetValue("2", true);
                Q("#goods_assign_logistics_list").DbPageBind("goods.GoodsAssign.queryByLogisticsSuite", queryParam);
            }
        }
    }
}
