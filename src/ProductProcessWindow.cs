/*
 * Manages product processes through a paged list and bottom tabs for procedure details and the
 * log. The display type is read from config on load. Choosing a query mode writes it back to
 * config, so edit and query windows created later read the new value. Selecting a row rebinds the
 * tabs with its id. New and edit open `ProductProcessEditWindow` modally and refresh the list when
 * it returns `IDOK`.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "goods/bom_process/product_process_mgr.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Title = "生产工序", Width = 900, Height = 600)]
    class ProductProcessWindow : BaseWindow<int>
    {

        /// <summary>
        /// The initial 1 is replaced from config in `OnLoad` before any binding.
        /// </summary>
        int type = 1;
        protected override void OnLoad()
        {
            type = LDB.Cfg.Get("product_process_type", 1);
            changeType();
            // Maps each list to its data source name, the same names used by the later binds.
            this.BindAttach(new Dictionary<string, string>()
                {
                    {"#product_process_list", "process.ext.ProductExt.queryProductProcess"},
                    {"#product_process_detail", "process.ext.ProductExt.getProcessDetail"},
                    {"#product_process_log", "process.ext.ProductExt.getLog"}
                }
                );
            OnClickSearch();

        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar");
            Q("#product_process_list").DbPageBind("process.ext.ProductExt.queryProductProcess", param, type);
        }
        protected override void OnUnload()
        {

        }
        [MouseClick("#opt_query_mode>option")]
        void OnClickQueryMode(Element e)
        {
            // The option's `mode` attribute becomes the type. It is saved, shown, and used for a
            // new search.
            type = e.AttrInt("mode");
            LDB.Cfg["product_process_type"] = type;
            changeType();
            OnClickSearch();
            // Rebinds the tabs with id 0 rather than the checked row's id.
            this.BindTab("#bottom_tabs", OnBindTab, 0);
        }

        void changeType()
        {
            switch (type)
            {
                case 1:
                    Q("#btn_query_type").SetText("按小时展示");
                    break;
                case 2:
                    Q("#btn_query_type").SetText("按天数展示");
                    break;
                default:
                    break;
            }
        }
        #region 导入生产工序
        [Click("[import_code = 'product_process_new'] button")]
        void OnImportProcess(Element e)
        {
            // Runs the import with argument 0, reports the returned result, then reloads the list.
            var rc = Q("[import_code=product_process_new]").Xcall("import", new object[] { 0 });
            ShowException(rc);
            Q("#product_process_list").DbRefresh();
        }

        #endregion
        #region 绑定新建生产工序环节

        /// <summary>
        /// Also runs when the tabs are expanded, so they bind to the checked row.
        /// </summary>
        [ClickTR("#product_process_list")]
        [Expanded("#bottom_tabs")]
        void OnClickGoodsDrp()
        {
            var el = Q("#product_process_list > tr:checked");
            if (el == null) return;
            var recId = el.RecId();
            this.BindTab("#bottom_tabs", OnBindTab, recId);
        }

        /// <summary>
        /// The tab name picks the target. Only the detail binding passes `type`; the log uses the
        /// id alone.
        /// </summary>
        void OnBindTab(string name, Element el, int recId)
        {
            switch (name)
            {
                case "product_process_detail":
                    
                    el.Q("#product_process_detail").DbBind("process.ext.ProductExt.getProcessDetail", recId, type);
                    break;
                case "product_process_log":
                    el.Q("#product_process_log").DbBind("process.ext.ProductExt.getLog", recId);
                    break;
            }

        }
        #endregion
        #region 新建生产环节

        [Click("#btn_new")]
        private void OnClickNewLogistics()
        {
            // Passing no id gives the edit window `args` 0, which takes its insert path.
            if (this.DoModal<ProductProcessEditWindow, int>() == IDOK)
            {
                Q("#product_process_list").DbRefresh();
            }
        }
        #endregion
        #region 编辑生产环节
        [Click("#btn_chg")]
        [DblClickTR("#product_process_list")]
        void OnClickChgProductProcess()
        {
            var el = Q("#product_process_list > tr:checked");
            if (el == null)
            {
                Alert("选择的生产工序无效,请重新选择!");
                return;
            }
            // Passing the row id makes the edit window load and update that record. Double click
            // takes the same route.
            if (this.DoModal<ProductProcessEditWindow, int>(null, el.RecId()) == IDOK)
            {
                Q("#product_process_list").DbRefresh();
            }
        }
        #endregion

    }
}
