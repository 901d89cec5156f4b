/*
 * Shows gift stock for the window's int argument, filtered by a warehouse chosen in a selector. On
 * load the selector is seeded from saved configuration and the list is attached to the stock
 * query. The search button binds that query with the argument and the chosen warehouse.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/gift_rule_gift_stock.html",
        Title = "赠品库存",
        Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_THICKFRAME,
        Width = 1200, Height = 600)]
    class LadderGiftRuleGiftStockWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            string warehouse = LDB.Cfg.Get("gift_stock_warehouse_id", string.Empty);
            // The stored value can hold square brackets, which are stripped, so "[3,5]" becomes
            // "3,5" before it is set on the selector.
            warehouse = warehouse.Replace("[", string.Empty).Replace("]", string.Empty);
            Q("#gift_stock_list").Xcall("attach", "setting.strategy.LadderGiftRule.queryGiftStock");
            Q("#sel_warehouse").SetValue(warehouse, true);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            object warehouse_id = Q("#sel_warehouse").GetValue();
            Q("#gift_stock_list").DbBind("setting.strategy.LadderGiftRule.queryGiftStock", this.args, warehouse_id);
        }
    }
}
