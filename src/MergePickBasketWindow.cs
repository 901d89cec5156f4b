/*
 * Dialog that edits three local picking settings: it fills the form from local config on load and
 * writes the edited values back when the create button is clicked, closing with result 1.
 */
using System.Linq.Expressions;
using System.Management;
using System.Timers;
using System.Windows.Forms;
using Htmlayout;
using fastJSON;

using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
using WebSocketSharp;
using System.Numerics;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "stock/stock_sales/stock_sales_merge_pick_basket.html", Title = "分筐成批", Width = 380, Height = 200)]
    class MergePickBasketWindow : BaseWindow<int>
    {       
        public MergePickBasketWindow()
        {
            
        }
        protected override void OnLoad()
        {
            int max_basket_count = LDB.Cfg.Get("stock_sales_max_basket_count", 0);
            // Zero, whether stored or the default for a missing key, means no local count yet, so
            // the count is fetched from the server instead.
            if (max_basket_count == 0)
            {
                max_basket_count = (int)DB.Call("wms.stockout.SalesPick.getBkPickGroupBasket");
            }
            Q("#max_basket_count").SetValue(max_basket_count);
            Q("#pick_count").SetValue(LDB.Cfg.Get("stock_sales_pick_count", 10));
            Q("#is_sort_by_identical_seq").SetValue(LDB.Cfg.Get("stock_sales_is_sort_by_identical_seq", false));
        }

        [Click("#btn_create_pick")]
        void OnCreatePick()
        {
            // Saving stores the entered count, so later loads skip the server call unless 0 was
            // saved.
            LDB.Cfg["stock_sales_max_basket_count"] = Q("#max_basket_count").Value.ToInteger();
            LDB.Cfg["stock_sales_pick_count"] = Q("#pick_count").Value.ToInteger();
            LDB.Cfg["stock_sales_is_sort_by_identical_seq"] = Q("#is_sort_by_identical_seq").Value.ToBool();
            EndDialog(1);
        }

    }
}
