/*
 * Lists goods flagged as invalid in a paged list filtered by the search bar. Clicking a row shows
 * the raw pick orders for that row's spec_no. Selected goods can be linked to a spec or a suite
 * chosen in a modal picker. Both links use the same manualGoodsMatch call, told apart by the
 * GOODS_SPEC or GOODS_SUIT type code, and the list is searched again after a successful link.
 */
using LorreZo.Model;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
     [Window(View = "sales/jit/jit_invalidgoods.html", Title = "无效货品", Style = Style.WS_OVERLAPPED, Width = 1000, Height = 600)]
    class JitPickInvalidGoodsWindow : BaseWindow<object>
    {
        private ErrorListWindow errorWin = null;

        /// <summary>
        /// Type codes passed as the last argument of manualGoodsMatch, saying whether the id before
        /// them is a spec id or a suite id.
        /// </summary>
        private const int GOODS_SPEC = 1;
        private const int GOODS_SUIT = 2;

        public JitPickInvalidGoodsWindow()
        {
        }

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        /// <summary>
        /// Closes the error list window, if one is open, together with this window.
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(IDOK);
            }
        }  

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Q("#raw_pick_list").Xcall("attach", "sales.jit.JitPo.getRawPicksByInvalidGoods");
            Dictionary<string, object> query_params = this.ToQueryParam(".flat_bar");
            Q("#invalidgoods_list").DbPageBind("sales.jit.JitPo.queryInvalidGoods", query_params);
        }

        [ClickTR("#invalidgoods_list>tr:not(.header)")]
        void OnClickTadeList(Element tr)
        {
            string spec_no = tr.GetData("spec_no", string.Empty);
            // The spec_no read from the clicked row's data selects which raw pick orders are
            // listed.
            Q("#raw_pick_list").DbBind("sales.jit.JitPo.getRawPicksByInvalidGoods", spec_no);
        }

        [Click("#btn_match_spec")]
        [Command("#mnu_match_spec")]
        [MouseClick("#btn_match_spec")]
        void OnMatchSpec()
        {
            List<int> ids = Q("#invalidgoods_list").SelectedRowsId();
            // An empty selection stops here, before the picker opens.
            if (ids.Count == 0)
            {
                Alert("请选择要关联的无效货品！");
                return;
            }
            var specParams = new GoodsSpecSelectParams();
            // The link is made only when the picker returns IDOK. The chosen spec is then read
            // from specParams, which the picker fills in.
            if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, specParams) == IDOK)
            {
                DB.Call("sales.jit.JitPo.manualGoodsMatch", ids, specParams.SpecInfo.SpecId, GOODS_SPEC);
                Alert("关联成功");
                OnClickSearch();
            }
        }

        [Click("#btn_match_suite")]
        [Command("#mnu_match_suite")]
        [MouseClick("#btn_match_suite")]
        void OnMatchSuite()
        {
            List<int> ids = Q("#invalidgoods_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要关联的无效货品！");
                return;
            }
            var suiteParams = new GoodsSuiteSelectParams();
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, suiteParams) == IDOK)
            {
                // Follows the same flow as OnMatchSpec, but sends the chosen suite id together
                // with GOODS_SUIT.
                DB.Call("sales.jit.JitPo.manualGoodsMatch", ids, suiteParams.SuiteInfo.SuiteId, GOODS_SUIT);
                Alert("关联成功");
                OnClickSearch();
            }
        }
    }
}
