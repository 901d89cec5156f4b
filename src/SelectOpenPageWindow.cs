/*
 * Opens a platform goods page for the system spec id passed in args, looking up platform goods
 * through goods.ApiGoods.getBySpecId. A single match launches its page at once and closes the
 * dialog. Several matches fill #link_list from a template row so the user can pick one, and no
 * match shows an alert and closes.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
namespace LorreZo.Control
{
    [Window(View = "goods/api_goods/select_open_page.html", Title = "页面选择", Width = 800, Height = 500)]
    class SelectOpenPageWindow : BaseWindow<int>
    {
        [Bind("#link_list")]
        Element linkList;
        /// <summary>
        /// Column names bound from each result row into the cells of a cloned template row.
        /// </summary>
        string[] fields = new string[] { "shop_name", "goods_name", "spec_name", "outer_id", "spec_outer_id", "goods_id", "spec_id" };
        public SelectOpenPageWindow()
            : base()
        {
        }
        protected override void OnLoad()
        {
            // Ends the dialog with 1 when args is zero or less.
            if (this.args <= 0)
            {
                this.EndDialog(1);
            }
            var rows = DB.Rows("goods.ApiGoods.getBySpecId", this.args);
            if (rows.Count == 1)
            {
                Row row = rows.CurrentRow;
                var shopId = row["shop_id"];
                var goodsId = row["goods_id"];
                GoodsFacade.LaunchGoodsPage(this, shopId.ToInteger(), goodsId.ToString(), row["spec_id"].ToString());
            }
            else if (rows.Count > 1)
            {
                rows.ForEach(i =>
                {
                    // Each result gets a clone of the hidden template row, bound to the fields
                    // above; shop_id is stored as data because it is not one of the bound fields.
                    this.Q("#link_list_temp > tr").Clone().AppendTo(this.linkList, true).Bind(i, fields) 
                        .SetData("shop_id", i["shop_id"]);
                });
                // Returning here keeps the dialog open so the user can choose among the matches.
                return;
            }
            else
            {
                this.Alert("没有对应平台货品");                
            }
            
            this.EndDialog(1);
        }
        
        [Click("#btn_ok")]
        [MouseDblClick("#link_list")]
        void OnClickOk()
        {
            // With no row selected nothing happens, and after a launch the dialog stays open for
            // further picks.
            Element e = this.linkList.SelectedRow();
            if (e == null)
            {
                return;
            }
            GoodsFacade.LaunchGoodsPage(this
                , e.GetData("shop_id", 0), e.Field("goods_id").StringValue, e.Field("spec_id").StringValue);
        }
    }



}
