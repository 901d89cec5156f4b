/*
 * Lets the user pick a shop, optionally narrowed by platform or by a name search, choose a
 * download mode, and request a goods download for that shop. Platforms and shops are queried once
 * on load into platformList and shopList, and later filtering only rebuilds the <li> lists from
 * those cached rows. lastPlatformId carries the platform filter between the platform click handler
 * and the shop search. shopId holds the clicked shop until OnDownload sends it, with the mode and
 * its info, to goods.ApiGoods.downloadGoods.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "goods/api_goods/api_goods_download.html", Title = "下载店铺货品", Style = Style.WS_DLGFRAME, Width = 1400, Height = 600)]
    class ApiGoodsDownloadWindow : BaseWindow<object>
    {
        /// <summary>
        /// Rows cached by the first onloadShop call; every later shop list rebuild and shop search
        /// filters these instead of querying again.
        /// </summary>
        private RowSet shopList;
        private RowSet platformList;
        /// <summary>
        /// -2 means no platform filter, so onloadShop and the shop search keep shops of every
        /// platform; it also lets the first click on any real platform pass the same-platform check
        /// in OnPlatformChange.
        /// </summary>
        private int lastPlatformId = -2;
        /// <summary>
        /// Stays 0 until a shop row is clicked, and OnDownload refuses to run while it is 0.
        /// </summary>
        private int shopId;
        protected override void OnLoad()
        {
            onloadPLatform(init: true);
            onloadShop(init: true);
        }

        /// <summary>
        /// Appends one &lt;li&gt; per platform row, querying only when init is true and otherwise
        /// reusing platformList; rows with platform_id 0 are skipped, and callers clear old items
        /// before re-adding.
        /// </summary>
        private void onloadPLatform(bool init)
        {
            if (init)
            {
                platformList = DB.Rows("setting.Shop.platformList");
            }
            foreach (var item in platformList)
            {
                int platformId = item["platform_id"].ToInteger();
                if (platformId == 0) continue;
                Element e = new Element("li").SetAttr("platform_id", platformId).SetText(item["name"]);
                Q("#platform_list > ul").Append(e);
            }
        }

        /// <summary>
        /// With init true it queries all shops and lists them unfiltered; otherwise it removes the
        /// current items and re-adds cached shops whose platform_id equals platformId, or all of
        /// them when platformId is -2.
        /// </summary>
        private void onloadShop(bool init, int platformId=0)
        {
            if (init)
            {
                shopList = DB.Rows("setting.Shop.allShop");
                foreach (var item in shopList)
                {
                    Element e = new Element("li")
                        .SetAttr("platform_id", item["platform_id"])
                        .SetAttr("shop_id", item["shop_id"])
                        .SetText(item["shop_name"]);
                    Q("#shop_list > ul").Append(e);
                }
            }
            else
            {
                A("#shop_list > ul > li").ForEach(l =>
                {
                    l.Destroy();
                });
                foreach (var item in shopList)
                {
                    int shop_platform_id = item["platform_id"].ToInteger();
                    if (platformId != -2 && shop_platform_id != platformId) continue;
                    Element e = new Element("li").SetAttr("platform_id", shop_platform_id).SetAttr("shop_id", item["shop_id"])
                        .SetText(item["shop_name"]);
                    Q("#shop_list > ul").Append(e);
                }
            }
            
        }

        [Click("#platform_list > ul > li")]
        private void OnPlatformChange(Element e)
        {
            int platformId = e.AttrInt("platform_id");
            // Clicking the platform that is already selected does nothing, so the shop list and
            // the search box are left as they are.
            if (platformId == lastPlatformId)
            {
                return;
            }
            lastPlatformId = platformId;

            // Every platform item is reset to the plain colors before the clicked one is
            // highlighted, so only one item looks selected.
            A("#platform_list > ul > li").ForEach(l =>
            {
                l.SetStyleAttr("background-color", "white").SetStyleAttr("color", "grey");
            });
            e.SetStyleAttr("background-color", "#d9f7ff").SetStyleAttr("color", "#00ccff");
            // The shop search text is cleared because the list rebuilt below is filtered by
            // platform only.
            Q("[search=shop]").SetValue(string.Empty);
            onloadShop(init: false, platformId: platformId);
        }

        [Click("#shop_list > ul > li")]
        private void OnShopChange(Element e)
        {
            A("#shop_list > ul > li").ForEach(l =>
            {
                l.SetStyleAttr("background-color", "white").SetStyleAttr("color", "grey");
            });
            e.SetStyleAttr("background-color", "#d9f7ff").SetStyleAttr("color", "#00ccff");
            // Copies the shop name into #shop_name and keeps its id for OnDownload.
            Q("#shop_name").SetValue(e.GetText());
            shopId = e.AttrInt("shop_id");
        }

        [MouseEvent("[search=platform]", (uint)(MouseEvents.DOWN | MouseEvents.DRAGGING))]
        private void OnClickPlatformSearch(Element e, MouseArguments evt)
        {
            // Only a press on the field's icon runs the search; other presses and drags in the
            // field are ignored.
            if (!evt.IsOnIcon) return;
            string text = e.GetValue().ToString();
            // An empty search restores the full platform list and drops the platform filter, so
            // later shop searches again cover every platform.
            if (text == string.Empty)
            {
                lastPlatformId = -2;
                A("#platform_list > ul > li").ForEach(l => l.Destroy());
                onloadPLatform(init: false);
                return;
            }
            A("#platform_list > ul > li").ForEach(l =>
            {
                l.Destroy();
            });
            foreach (var item in platformList)
            {
                string name = item["name"].ToString();
                int platformId = item["platform_id"].ToInteger();
                // A case-sensitive substring match on the name, as string.Contains does; platform
                // 0 stays hidden here too.
                if (!name.Contains(text) || platformId == 0) continue;
                Element li = new Element("li").SetAttr("platform_id", platformId).SetText(name);
                Q("#platform_list > ul").Append(li);
            }
        }

        [MouseEvent("[search=shop]", (uint)(MouseEvents.DOWN | MouseEvents.DRAGGING))]
        private void OnClickSearch(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon) return;
            string text = e.GetValue().ToString();
            // An empty shop search rebuilds the list for the current platform filter; with
            // lastPlatformId at -2 that lists every cached shop.
            if (text == string.Empty)
            {
                onloadShop(init: false, platformId: lastPlatformId);
                return;
            }
            A("#shop_list > ul > li").ForEach(l =>
            {
                l.Destroy();
            });
            foreach (var item in shopList)
            {
                string name = item["shop_name"].ToString();
                int platformId = item["platform_id"].ToInteger();
                if (!name.Contains(text))
                {
                    continue;
                }
                // Besides matching the name, a shop must belong to the selected platform unless no
                // platform filter is set (-2).
                if (lastPlatformId != -2 && lastPlatformId != platformId)
                {
                    continue;
                }
                Element li = new Element("li").SetAttr("platform_id", platformId).SetAttr("shop_id", item["shop_id"])
                        .SetText(name);
                Q("#shop_list > ul").Append(li);
            }
        }

        [Click("[name=download_type]")]
        private void OnDownTypeChange(Element e)
        {
            int type = e.AttrInt("value");
            // Mode 4 shows the date range inputs in place of the free-text info box; every other
            // mode shows the info box.
            if (type == 4)
            {
                Q("#down_date").SetStyleAttr("display", "block");
                Q("#div_info").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#down_date").SetStyleAttr("display", "none");
                Q("#div_info").SetStyleAttr("display", "block");
            }
        }

        [Click("#btn_download")]
        private void OnDownload()
        {
            if (shopId == 0) { Alert("请选择要下载货品的店铺"); return; }
            Element checkType = Q("[name=download_type]:checked");
            if (checkType == null) { Alert("请选择下载方式"); return; }
            int type = checkType.AttrInt("value");
            if (type == 0) { Alert("请选择下载方式"); return; }
            string info;
            // 180 * 1000 by default for the DB.Protect scope below; modes 1 and 4 raise it to 600
            // * 1000.
            int timeout = 180 * 1000;
            if (type == 1)
            {
                // Mode 1 needs no user input, so a fixed non-empty info value is sent.
                info = "none";
                timeout = 600 * 1000;
            }
            else if(type == 4)
            {
                DateTime start = DateTime.Parse(Q("#down_start").StringValue);
                DateTime end = DateTime.Parse(Q("#down_end").StringValue);
                // TimeSpan.Days counts whole days, so a range of 30 days and some hours still
                // passes, while 31 days is refused.
                if ((end - start).Days > 30)
                {
                    Alert("选择天数大于30天");
                    return;
                }
                // Sent as the two dates' default string forms joined by a comma.
                info = start + "," + end;
                timeout = 600 * 1000;
            }
            else
            {
                info = Q("#download_info").GetValue().ToString().Trim();
            }
            // Only the free-text modes can reach this check with empty info, since modes 1 and 4
            // always set a value.
            if(info == string.Empty) { Alert("请输入要下载的货品信息"); return; }
            IDictionary<string, object> res;
            // The call runs inside the DB.Protect scope with the chosen timeout, and the scope is
            // disposed once the call returns or throws.
            using (DB.Protect(true, timeout))
            {
                res = (IDictionary<string, object>)DB.Call("goods.ApiGoods.downloadGoods", shopId, type, info);
            }
            // The result dictionary must hold the keys new and chg, whose counts are shown in the
            // completion alert.
            Alert("下载完成：新增数量" + res["new"] + " 更新数量" + res["chg"]);
        }
    }
}
