/*
 * Shows shop-owner mappings in a searchable list and opens newShopOwnerMapWindow to add or change
 * one. OnClickEdit tells the two buttons apart by element id and fills a ShopOwnerParams from the
 * selected mapping for modify. It refreshes the list when the dialog returns IDOK. ShopOwnerParams
 * carries the mapping's id, shop id and owner number into that dialog.
 */
using System;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "setting/shop/shop_owner_map.html", Title = "店铺货主", Width = 1024, Height = 768,
    Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX)]
    public class ShopOwnerMapWindow : BaseWindow<Object>
    {
        public ShopOwnerMapWindow()
        {
        }

        //初始化窗口
        protected override void OnLoad()
        {
            Q("#shop_owner_map_list").Xcall("attach", "setting.Shop.queryShopOwnerMap");
        }

        //查询按钮
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var args = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#shop_owner_map_list").DbBind("setting.Shop.queryShopOwnerMap", args);
        }

        //添加、修改按钮
        [Click("#btn_modify,#btn_new")]
        void OnClickEdit(Element e)
        {
            var id = e.Attr("id");
            
            var row = new Element("tr");

            // The values come from a blank row, so a new mapping starts with id 0 and an empty
            // shop id and owner number.
            ShopOwnerParams para = new ShopOwnerParams
            {
                id = row.GetData("rec_id", 0).ToInteger(),
                shopId = row.GetData("shop_id", string.Empty).ToString(),
                ownerNo = row.GetData("owner_no", string.Empty).ToString(),
            };

            if ("btn_new".Equals(id))
            {
                row = new Element("tr");
            }
            else if ("btn_modify".Equals(id))
            {
                row = Q("#shop_owner_map_list").SelectedRow();
                if (row == null)
                {
                    Alert("未选择行！", titleCaption);
                    return;
                }

                // Modify reloads the mapping from the database by the row's id, instead of reading
                // the row's displayed cells.
                int id1 = row.RecId();
                Row rec = DB.Row("setting.Shop.getShopOwnerMap", id1);

                para = new ShopOwnerParams
                {
                    id = id1,
                    shopId = rec["shop_id"].ToString(),
                    ownerNo = rec["owner_no"].ToString(),
                };
            }


            if (DoModal<newShopOwnerMapWindow, ShopOwnerParams>(null, para, null) == IDOK)
            {
                Q("#shop_owner_map_list").DbRefresh();
            }
        }

    }

    /// <summary>
    /// id is 0 for a new mapping and the selected row's record id for a change.
    /// </summary>
    class ShopOwnerParams
    {
        public int id;
        public String shopId;
        public String ownerNo;
    }
}
