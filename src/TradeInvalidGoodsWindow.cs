/*
 * Lists goods from raw trades that could not be matched, with a search bar and a second table
 * showing the raw trades that contain the clicked goods. Load runs a search at once and, when a
 * config flag is on, shows and checks the virtual-goods option. It also reads whether
 * imported-number searches should carry the search bar filters. Selected goods can be bound
 * permanently to a single spec or a suite picked in a child window, after which the bound rows are
 * hidden locally. Submit asks the server to deliver all bound trades.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using System.Collections.Generic;

namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/trade_invalidgoods.html",
        Title = "无效货品", Style = Style.WS_DLGFRAME, Width = 900, Height = 600)]
    class TradeInvalidGoodsWindow : BaseWindow<object>
    {
        private ErrorListWindow errorWin;
        /// <summary>
        /// When true, OnClickBatch combines the search bar filters with the imported numbers.
        /// Otherwise it sends only the numbers.
        /// </summary>
        private bool usePageParam;

        /// <summary>
        /// Makes the shop-name tooltip load on the first hover only; later hovers keep the title
        /// already set.
        /// </summary>
        private bool isFirstHover = true;

        public TradeInvalidGoodsWindow()
        {
        }

        protected override void OnLoad()
        {
            // If this search throws, the remaining setup in OnLoad does not run.
            OnClickSearch();
            //单击列打开绑定那些订单里面有无效货品模块web数据
            Q("#apitrade_list").Xcall("attach", "sales.RawTrade.getRawTradeByInvalidGoods");
            if (DB.Cfg.Get("invalid_goods_delivery_by_virtual_goods", false))
            {
                Q("#virtual_goods_match").SetStyleAttr("display", "block");
                Q("#virtual_goods_match").SetState(ElementState.STATE_CHECKED, 0);
            }
            this.usePageParam = DB.Cfg.Get("batch_search_use_page_param", false).ToBool();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
                errorWin.EndDialog(IDOK);
        }

        #region 搜索
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar");
            // A date range needs a start, so an end alone raises an alert. A start alone gets
            // Session.Now as its end, formatted yyyy-MM-dd HH:mm:ss.
            if (!param.ContainsKey("pt_from") && param.ContainsKey("pt_to"))
            {
                throw new AlertException("请选择开始时间");
            }
            if (param.ContainsKey("pt_from") && !param.ContainsKey("pt_to"))
                param["pt_to"] = Service.Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
            Q("#invalidgoods_list").DbPageBind("sales.RawTrade.queryInvalidGoods", param, null);
        }
        #endregion

        #region 匹配已有的单品货品
        /// <summary>
        /// The same action is reachable by button click, context menu command and mouse click.
        /// </summary>
        [Click("#btn_match_spec")]
        [Command("#mnu_match_spec")]
        [MouseClick("#btn_match_spec")]
        private void OnMatchSpec()
        {
            List<int> apiTrades = Q("#invalidgoods_list").SelectedRowsId();
            if (apiTrades.Count == 0)
            {
                this.Alert("请选择要关联的无效货品！");
                return;
            }
            var args = new GoodsSpecSelectParams();
            var winResult = DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, args); //弹出window
            if (winResult == IDOK)
            {
                if (!this.Confirm("本次关联操作为永久绑定货品关系，确定执行？"))
                    return;
                // The confirmation comes after the selection window, so cancelling it binds
                // nothing. The spec id is the one the selection window wrote back into args.
                DB.Call("goods.ApiGoods.manualMatch", GoodsType.SPEC, args.SpecInfo.SpecId, apiTrades);
                // Matched rows are hidden rather than reloaded, so they disappear only until the
                // next search.
                Q("#invalidgoods_list > tr:checked:not([hidden])").SetAttr("hidden");
            }            
        }

        #endregion

        #region 匹配已有多品货
        [Command("#mnu_match_suite")]
        [MouseClick("#btn_match_suite")]
        private void OnClickManMatchSuite()
        {
            List<int> apiTrades = Q("#invalidgoods_list").SelectedRowsId();
            if (apiTrades.Count == 0)
            {
                this.Alert("请选择要关联的无效货品！");
                return;
            }
            var args = new GoodsSuiteSelectParams();

            var winResult = DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, args);
            if (winResult == IDOK)
            {
                if (!this.Confirm("本次关联操作为永久绑定货品关系，确定执行？"))
                    return;
                // Same flow as OnMatchSpec, but it passes GoodsType.SUITE and the suite id chosen
                // in the suite selector.
                DB.Call("goods.ApiGoods.manualMatch", GoodsType.SUITE, args.SuiteInfo.SuiteId, apiTrades);
                Q("#invalidgoods_list > tr:checked:not([hidden])").SetAttr("hidden");
            }
        }

        #endregion

        #region 递交已绑定货品订单
        [Click("#btn_submit")]
        private void OnSumbit()
        {
            DB.Call("sales.RawTrade.deliverAll");
            this.Alert("递交任务已提交,请稍后查看");
        }
        #endregion

        #region 单击显示相应订单
        //选中触发，表格中选中订单触发，绑定到另一个表格的相应记录中
        [Htmlayout.ClickTR("#invalidgoods_list>tr:not(.header)")]
        private void OnClickTadeList(Element tr)
        {
            // Both ids are passed as strings and are empty when the row lacks them. A missing
            // pic_url is passed as a single space instead of an empty string.
            var goodsId = tr.GetData("goods_id", "");
            var specId = tr.GetData("spec_id", "");
            Q("#apitrade_list").DbPageBind("sales.RawTrade.getRawTradeByInvalidGoods", goodsId, specId);
            var url = tr.GetData("pic_url", "");
            ImageService.SetElement(Q("picture"), url.Length > 0 ? url : " ");
        }
        [MouseEvent("#virtual_goods_match", (uint)MouseEvents.ENTER)]
        private void GodFocusVirtualMatchShop(Element e)
        {
            if (isFirstHover)
            {
                // Fetched once, on first hover, and stored as the element's title.
                var shopName = DB.Call("setting.Shop.getCanVailidDeliveryShopName");
                Q("#virtual_goods_match").SetAttr("title", shopName);
                this.isFirstHover = false;
            }
        }
        [Htmlayout.ButtonStateChanged("#virtual_goods_match")]
        private void virtualGoodsMatchChange(Element e)
        {
            this.Alert("该配置不支持修改，需要调整请联系技术支持!");
            // Sets the toggle back to its previous value right after the alert, so the option
            // cannot be changed here.
            e.SetValue(!e.BoolValue);
        }
        #endregion
        #region 原始单号批量操作
        [MouseClick("#btn_search_by_tid")]
        private void OnClickBatch()
        {
            var param = new ExcelColumnImportParams
            {
                Title = "导入原始单号",
                ColumnName = "原始单号",
                MaxCharCount = 39,
                MaxRowCount = 3000
            };
            // Up to 3000 imported numbers of at most 39 characters each are passed as an extra
            // argument to the same query the search button uses.
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
            {
                var queryParams = this.usePageParam ? this.ToQueryParam(".flat_bar") : new Dictionary<string, object>();
                Q("#invalidgoods_list").DbPageBind("sales.RawTrade.queryInvalidGoods", queryParams, param.ColumnData);
            }
        }
        #endregion
    }
}
