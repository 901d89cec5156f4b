/*
 * Lets the user pick stock sync templates of one type and hands the picked ids back through the
 * param object. OnLoad adapts the search bar to the type and runs a first search. Each search adds
 * the type to the .flat_bar query fields and binds #template_list through a query chosen by type.
 * Confirm stores the selected row ids and closes with 1.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// templateIdList is written only when the dialog ends with 1; otherwise it keeps whatever the
    /// caller set.
    /// </summary>
    class StockSyncTemplateSelectParam
    {
        public int type;
        public List<int> templateIdList;
    }

    /// <summary>
    /// 库存同步-策略模版
    /// </summary>
    [Window(View = "goods/api_goods/stock_sync_template_select.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Title = "库存同步-策略模版", Width = 1024, Height = 600)]
    class StockSyncTemplateSelectWindow : BaseWindow<StockSyncTemplateSelectParam>
    {
        #region 事件处理

        /// <summary>
        /// 私有变量
        /// </summary>
        private int type;

        /// <summary>
        /// 窗口加载
        /// </summary>
        protected override void OnLoad()
        {
            type = this.args.type;

            if (type == 2)
            {
                SetTitle("区域库存同步策略");
                this.A(".stock_area_search").ForEach(e => { e.SetStyleAttr("display", "block"); });
            }

            // Type 5 shows the area search fields but swaps the shop search for a remark search.
            if (type == 5)
            {
                this.A(".stock_area_search").ForEach(e => { e.SetStyleAttr("display", "block"); });
                Q("#shop_search").SetStyleAttr("display", "none");
                Q("#remark_search").SetStyleAttr("display", "block");
            }

            OnClickSearch();
        }

        /// <summary>
        /// 搜索
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<String, Object> q = this.ToQueryParam(".flat_bar", "[qp]");

            q["type"] = this.type;

            // Types 2, 4 and 5 each have their own list query; any other type, including 3, uses
            // the general query, still filtered by type.
            switch (this.type)
            {
                case 2:
                    Q("#template_list").DbBind("setting.strategy.StockSyncTemplate.areaQuery", new Object[] { q });
                    break;

                case 4:
                    Q("#template_list").DbBind("fenxiao.sync.FenxiaoStockSyncRule.templateQuery", new Object[] { q });
                    break;
                case 5:
                    Q("#template_list").DbBind("setting.strategy.StockSyncTemplate.areaTemplateQuery", new Object[] { q });
                    break;
                default:
                    Q("#template_list").DbBind("setting.strategy.StockSyncTemplate.query", new Object[] { q });
                    break;
            }
        }

        /// <summary>
        /// 选中
        /// </summary>
        [Click("#btn_confirm")]
        private void OnConfirm()
        {
            // 获取表格所选ID
            Element element = Q("#template_list");
            List<int> templateIdList = element.SelectedRowsId();

            // An empty selection keeps the dialog open.
            if (templateIdList.Count == 0)
            {
                this.Alert("请选择选中的策略");
                return;
            }


            this.args.templateIdList = templateIdList;

            EndDialog(1);
        }
        #endregion
    }
}
