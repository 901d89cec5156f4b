/*
 * Summarizes goods across trades, either for a given list of trade ids or for all trades matching
 * a status and query parameters, and can merge trades by the selected goods. Show reuses an
 * existing window of this name by resetting its parameters and reloading it; otherwise it makes a
 * new one whose OnLoad does the same with args. Init reads the merge settings, restores the saved
 * warehouse and sort choices, then binds the summary. The query and stock buttons rebind with the
 * same ids-or-all choice and save the sort mode or warehouses back to local config.
 */
using System;
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{
    class TradeGoodsCollectionParams
    {
        public List<int> tradeIds;
        public Dictionary<string, object> queryParams;
        public int status;
    }

    [Window(View = "sales/trade_check/trade_collection_analyse.html", Title = "订单货品汇总", Width = 1024, Height = 700)]
    class TradeGoodsCollecteWindow : BaseWindow<TradeGoodsCollectionParams>
    {
        private bool allowMerge;
        /// <summary>
        /// Copies of the arguments, kept so Show can replace them on a reused window without
        /// touching args.
        /// </summary>
        private List<int> tradeIds;
        private Dictionary<string, object> queryParams;
        private int status;
        /// <summary>
        /// Upper limit on goods picked for a merge; each Init replaces it with the configured
        /// value, which defaults to 10.
        /// </summary>
        private int maxGoodsCount = 10;

        protected override void OnLoad()
        {
            InitParams(args.tradeIds, args.queryParams, args.status);
            Init();
        }

        public static TradeGoodsCollecteWindow Show(TradeCheckWindow owner, List<int> curTradeIds, Dictionary<string, object> curQueryParams, int curStatus)
        {
            // A found window has its state overwritten and is shown instead of opening a second
            // one.
            TradeGoodsCollecteWindow window = (TradeGoodsCollecteWindow)Window.FromName("TradeGoodsCollecteWindow");
            if (window != null)
            {
                window.InitParams(curTradeIds, curQueryParams, curStatus);
                window.Init();
                window.ShowWindow(1);
                return window;
            }
            return owner.MakeWindow<TradeGoodsCollecteWindow, TradeGoodsCollectionParams>(null, new TradeGoodsCollectionParams
            {
                tradeIds = curTradeIds,
                queryParams = curQueryParams,
                status = curStatus
            });
        }

        public void Init()
        {
            // Merging is off unless the config says otherwise.
            allowMerge = Model.DB.Cfg.Get("sales_gather_allow_batch_merge", false);
            maxGoodsCount = Model.DB.Cfg.Get("sales_gather_allow_batch_merge_goods_count", 10);
 
            // Restored before orderByMode is read, so the first bind uses the saved sort mode.
            loadLocalConfig();
            int orderByMode = Q("#order_by_mode").IntegerValue;
            // A null or empty id list means all trades are summarized by status and queryParams.
            if (tradeIds != null && tradeIds.Count != 0)
            {
                SetTitle("选中订单货品汇总");
                Q("#trade_goods_gather").DbPageBind("sales.TradeCheck.tradeCollecte", tradeIds, null, orderByMode);
            }
            else
            {
                Q("#trade_goods_gather").DbPageBind("sales.TradeCheck.tradeCollecteAll", status, queryParams, null, orderByMode);
            }
            if (!allowMerge)
            {
                // When merging is off, the merge settings and every .need_hidden element are
                // hidden.
                Q("#merge_setting").SetStyleAttr("display", "none");
                this.A(".need_hidden").ForEach(o => o.SetStyleAttr("display", "none"));
            }
        }

        public void InitParams(List<int> curTradeIds, Dictionary<string, object> curQueryParams, int curStatus)
        {
            tradeIds = curTradeIds;
            queryParams = curQueryParams;
            status = curStatus;
        }

        [Htmlayout.Click("#btn_merge")]
        void OnClickMerge()
        {
            var gatherWindow = Q("#trade_goods_gather");
            var count = gatherWindow.ChildrenCount;
            var recIds = new List<int>();
            // Starts at child 1, skipping child 0; a row counts only when its widget is checked.
            for (var j = 1; j < count; j++)
            {
                if (!gatherWindow.Child(j).Q("widget").BoolValue)
                {
                    continue;
                }
                recIds.Add(gatherWindow.Child(j).RecId());
            }

            if (recIds.Count == 0)
            {
                Alert("请选择要合并订单的仅包含（或）的单品条件");
                return;
            }

            // With the default limit of 10, picking 11 goods is refused before any database call.
            if (recIds.Count > maxGoodsCount)
            {
                Alert("最多选择" + maxGoodsCount + "个单品");
                return;
            }

            // Only fields without not_update or not_insert are sent as merge settings.
            var valueSet = Q("#merge_setting").Inputs("[field]:not([not_update]):not([not_insert])");            

            // The count shown is the server's return value cast to int.
            var successCount = (int)Model.DB.Call("sales.TradeCheck.tradeCollecteMerge", valueSet, recIds);
            Alert("成功合并" + successCount + "个客户订单");
        }

        [Htmlayout.Click("#btn_query_available_stock")]
        void OnClickQueryAvailAbleStock()
        {
            string wareStrs = Q("#sel_warehouse").StringValue;
            int orderByMode = Q("#order_by_mode").IntegerValue;
            if (wareStrs == string.Empty)
            {
                Alert("请选择查看可发库存的仓库");
                return;
            }
            var wareArray = wareStrs.Split(
                new[] {','});
            // The string is split on commas, so "1,2,3,4,5,6" gives six entries and is refused.
            if (wareArray.Length > 5)
            {
                Alert("最多选择5个仓库");
                return;
            }

            // The header for the chosen warehouses is fetched first and passed to DbPageBind2
            // along with the same warehouse string.
            var collectHeader = Model.DB.Call("sales.TradeCheck.getCollectHeader", wareStrs);
            if (tradeIds != null && tradeIds.Count != 0)
            {
                Q("#trade_goods_gather").DbPageBind2("sales.TradeCheck.tradeCollecte", collectHeader, tradeIds, wareStrs,
                    orderByMode);
            }
            else
            {
                Q("#trade_goods_gather").DbPageBind2("sales.TradeCheck.tradeCollecteAll", collectHeader, status,
                    queryParams, wareStrs, orderByMode);
            }
            // Saved only after both checks pass, so refused selections are not remembered.
            Model.LDB.Cfg.Set("trade_collection_analyse_warehouse", wareStrs);
        }

        void loadLocalConfig()
        {
            Q("#sel_warehouse").SetValue(Model.LDB.Cfg.Get("trade_collection_analyse_warehouse", string.Empty), true);
            Q("#order_by_mode").SetValue(Model.LDB.Cfg.Get("trade_collection_order_by_mode", string.Empty), true);
        }

        [Htmlayout.Click("#btn_query")]
        void OnClickQuery()
        {
            int orderByMode = Q("#order_by_mode").IntegerValue;
            if (tradeIds != null && tradeIds.Count != 0)
            {
                Q("#trade_goods_gather").DbPageBind("sales.TradeCheck.tradeCollecte", tradeIds, null, orderByMode);
            }
            else
            {
                Q("#trade_goods_gather").DbPageBind("sales.TradeCheck.tradeCollecteAll", status, queryParams, null,
                    orderByMode);
            }
            // Saved so that the next Init restores the same sort mode.
            Model.LDB.Cfg.Set("trade_collection_order_by_mode", orderByMode);
        }
    }
}
