/*
 * Shows gift stock for the rule whose id is args, filtered by warehouse. On load it preselects the
 * warehouse from config and attaches the stock list to its query. Search rebinds the list with the
 * rule id and the chosen warehouse.
 */
using System;

using LorreZo.Model;

using Htmlayout;

using CommonUtil;


namespace LorreZo.Control
{
    [Window(View = "setting/strategy/gift_rule_gift_stock.html", Title = "赠品库存",
        Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
         Width = 1200, Height = 600)]
    class GiftRuleGiftStockWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // Square brackets are stripped from the config value; for example, "[3,5]" becomes
            // "3,5" for the select.
            string warehouseStr = LDB.Cfg.Get("gift_stock_warehouse_id", string.Empty);
            //设置warehouse_id
            warehouseStr = warehouseStr.Replace("[", string.Empty).Replace("]", string.Empty);

            Q("#gift_stock_list").Xcall("attach", "setting.strategy.GiftRule.queryGiftStock");
            Element selEle = Q("#sel_warehouse");
            selEle.SetValue(warehouseStr);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            object warehouse_id = Q("#sel_warehouse").GetValue();

            Q("#gift_stock_list").DbBind("setting.strategy.GiftRule.queryGiftStock", args, warehouse_id);
        }
    }
}
