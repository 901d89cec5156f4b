/*
 * Edits a text code per shop, stored as one JSON object in the database setting
 * shop_interfere_code and keyed by shop id strings. On load, each shop is cloned from a template
 * row into the list, and any saved value is written into its edit. Saving builds a new map from
 * the non-blank edits only, so cleared shops drop out, and replaces the whole setting.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/shop_interfere_code.html", Title = "店铺干扰码", Style = Style.WS_OVERLAPPED, Width = 800, Height = 580)]
    class ShopInterfereCodeWindow : BaseWindow<object>
    {
        public ShopInterfereCodeWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            var shopList = Q("#shop_interfere_list");
            var tempTr = Q("table.temp > tr");
            List<object> rows = (List<object>)DB.Call("setting.Shop.all");
            FillRows(shopList, tempTr, rows, "shop_id", "shop_name");

            string jsonStr = DB.Cfg.Get("shop_interfere_code", string.Empty);
            if (jsonStr != string.Empty)
            {
                var JsonMap = (IDictionary<string, object>)JSON.Decode(jsonStr);
                shopList.ForEach(tr =>
                {
                    // Ids are compared as strings because JSON object keys are strings; a row
                    // without shop_id is treated as 0.
                    string shopId = tr.AttrInt("shop_id", 0).ToString();
                    if (JsonMap.ContainsKey(shopId))
                    {
                        // The saved value goes into the edit inside the row's second cell, the
                        // same cell OnClickSave reads.
                        tr.Child(1).Q("edit").SetValue(JsonMap[shopId], true);
                    }
                }, "tr:not(.header)");
            }
        }

        protected override void OnUnload()
        {

        }

        //把NameableId/Name列表填充到shopList中
        private void FillRows(Element shopIntefereList, Element tempTr, List<object> list, String idKey, String nameKey)
        {
            // Insertion starts at position 1, in the order the shops are returned, leaving
            // position 0 in place.
            int pos = 1;
            foreach (IDictionary<String, object> row in list)
            {
                object id = row[idKey];
                object name = row[nameKey];
                Element clone = tempTr.Clone();
                clone.SetAttr("shop_id", id, true);
                clone.Child(0).SetText(name, true);
                shopIntefereList.Insert(clone, pos++, false);
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            var shopList = Q("#shop_interfere_list");

            Dictionary<String, String> intefereDict = new Dictionary<String, String>();
            shopList.ForEach(tr =>
            {
                string shopId = tr.AttrInt("shop_id", 0).ToString();
                // Values are trimmed before the blank check, so whitespace-only entries are not
                // saved.
                string intefereVal = tr.Child(1).Q("edit").StringValue.Trim();
                if (intefereVal != string.Empty)
                {
                    intefereDict[shopId] = intefereVal;
                }
            }, "tr:not(.header)");
            try
            {
                // A DbException while storing shows the error and returns, leaving the dialog
                // open.
                LorreZo.Model.DB.Cfg["shop_interfere_code"] = JSON.Stringify(intefereDict);
                Alert("保存成功");
                EndDialog();
            }
            catch (LorreZo.Model.DbException e)
            {
                ShowException(e, "保存失败");
                return;
            }
            EndDialog();
        }
    }
}
