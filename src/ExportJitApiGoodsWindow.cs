/*
 * Shows a paged list of JIT platform goods and hands the rec ids of the rows the user picks to a
 * callback supplied by the caller. The list can be searched with the filter bar or with a column
 * of merchant codes imported from Excel. The window is kept as one named instance: Show either
 * reuses it and calls Init again, or creates it with the callback as its argument, so that OnLoad
 * runs Init. Init stores the callback and then runs the default search.
 */
using System.Collections.Generic;

using LorreZo.Control;
using LorreZo.Model;

using Htmlayout;

using hg = System.Collections.Generic.Dictionary<string, object>;
using CommonUtil;

using System.Windows.Forms;

namespace LorreZo.Control
{
    /// <summary>
    /// 导出平台货品
    /// </summary>
    [Window(View = "sales/jit/export_api_goods.html",
        Title = "导出JIT平台货品",
        Width = 1024, Height = 600)]
    class ExportJitApiGoodsWindow : BaseWindow<OnSelectJitGoods>
    {
        private OnSelectJitGoods onSelectGoods;

        public ExportJitApiGoodsWindow()
        {
        }

        /// <summary>
        /// Reuses the window found under its name by swapping in the new callback, searching again
        /// and showing it; a new window is made from the owner only when none exists.
        /// </summary>
        public static ExportJitApiGoodsWindow Show(JitApiGoodsWindow owner, OnSelectJitGoods onSelectGoods)
        {
            ExportJitApiGoodsWindow window = (ExportJitApiGoodsWindow)ExportJitApiGoodsWindow.FromName("ExportJitApiGoodsWindow");
            if (window != null)
            {
                window.Init(onSelectGoods);
                window.ShowWindow(1);
                return window;
            }

            return owner.MakeWindow<ExportJitApiGoodsWindow, OnSelectJitGoods>(null, onSelectGoods);
        }

        public void Init(OnSelectJitGoods onSelectGoods)
        {
            this.onSelectGoods = onSelectGoods;
            OnClickSearch();
        }

        protected override void OnLoad()
        {
            Init(this.args);
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            hg queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#api_goods_list").DbPageBind("sales.jit.JitApiGoods.exportQuery", queryParam, null);
        }


        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            ExcelColumnImportParams importParams = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
            };
            // On OK the list is rebound with search_type 1, the current goods type and the
            // imported codes as extra data, without the filter-bar values.
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, importParams) == IDOK)
            {
                Q("#api_goods_list").DbPageBind("sales.jit.JitApiGoods.exportQuery", new { goods_type = Q("#goods_type").GetValue(), search_type = 1 }, importParams.ColumnData);
            }
        }

        [Command("#mnu_selected"), Click("#btn_seleted")]
        private void OnClickSelected()
        {
            List<long> recIdList = Q("#api_goods_list").SelectedLongRowsId();

            if (recIdList.Count == 0)
            {
                this.Alert("请选择要操作的货品");
                return;
            }

            // With a null callback the selection is not used.
            if (onSelectGoods != null)
            {
                this.onSelectGoods(recIdList);
            }
        }
    }
}
