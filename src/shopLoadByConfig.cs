/*
 * Builds a select-dropdown widget with field shop_list from the shops returned for a named
 * setting, then appends it, wrapped in a with_label div, to the given element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    public static class shopLoadByConfig
    {
        public static void shopLoad(Element containElement, string config)
        {
            IList shopList = (IList)DB.Call("setting.Shop.queryShopBySetting", new Object[] { config});

            Element normal_shop = new Element("widget");
            normal_shop.SetAttr("type", "select-dropdown");
            normal_shop.SetAttr("class", "dd_checks");
            normal_shop.SetAttr("field", "shop_list");

            // Each row becomes an option with shop_name as text and shop_id as value; an empty
            // result leaves the dropdown without options.
            foreach (IDictionary<string, Object> shopObj in shopList)
            {
                normal_shop.Append(new Element("option", shopObj["shop_name"]).SetAttr("value", shopObj["shop_id"]));
            }

            // 包装库存同步店铺
            Element e = new Element("div");
            e.SetAttr("class", "with_label");
            e.Append(normal_shop);

            containElement.Append(e);
        }
    }
}
