/*
 * Lets the user pick one task row from a searchable list and hands it back to the caller through
 * args. OnLoad first reads the order type, which toggles the nopcd attribute and can clear the
 * region fields, then runs the search. The search chooses between two queries by that same
 * orderType field, so the type must be read first. Choosing a row by the OK button or a
 * double-click copies its values into args and closes with IDOK.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using EH = LorreZo.Control.ElementExtension;

namespace LorreZo.Control
{
    /// <summary>
    /// Filled only by OnDclickTaskList; values read with GetData fall back to 0 when the row lacks
    /// them.
    /// </summary>
    class OaSelectParam
    {
        public int orderID;
        public string orderNo;
        public decimal orderAmount;
        public int objectType;
        public int objectID;
        public string objectName;
        public int WarehouseId;
        public int ShopId;
        public string ShopName;
    }

    [Window(
        View = "oa/oa_select.html",
        Title = "事务选择",
        Style = Style.WS_MINIMIZEBOX | Style.WS_SYSMENU | Style.WS_VISIBLE,
        Width = 960,
        Height = 640)]
    class OaSelectWindow : BaseWindow<OaSelectParam>
    {
        /// <summary>
        /// Cached from #order_type by OnClickOrderTypeChange; 1 selects the oa.Task.querySales
        /// query, anything else oa.Task.query.
        /// </summary>
        public int orderType;

        [Bind("body")]
        Element body;
        public OaSelectWindow() : base() { }

        protected override void OnLoad()
        {
            OnClickOrderTypeChange();
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            if (orderType == 1)
            {
                Q("#task_list").DbPageBind("oa.Task.querySales", qp);
            }
            else
            {
                Q("#task_list").DbPageBind("oa.Task.query", qp);
            }
        }

        [Click("#btn_ok")]
        [DblClickTR("#task_list")]
        void OnDclickTaskList()
        {
            Element selected = Q("#task_list > tr:checked");
            // With nothing checked the dialog stays open and args is left unchanged.
            if (selected == null)
            {
                Alert("请选择事务！");
                return;
            }

            // The picked row is copied into the caller's args object; the caller reads it after
            // IDOK.
            args.orderID = selected.RecId();
            args.orderNo = selected.Field("task_no").StringValue;
            args.orderAmount = selected.Field("order_amount").DecimalValue;
            args.objectID = selected.GetData("object_id", 0);
            args.objectType = selected.GetData("object_type", 0);
            args.objectName = selected.Field("object_name").StringValue;
            args.WarehouseId = selected.GetData("warehouse_id", 0);
            args.ShopId = selected.GetData("shop_id", 0);
            args.ShopName = selected.Field("shop_name").StringValue;
            EndDialog(IDOK);
        }

        [SelectChanged("#order_type")]
        void OnClickOrderTypeChange()
        {
            orderType = Q("#order_type").IntegerValue;
            if (orderType == 1)
            {
                body.RemoveAttr("nopcd");
            }
            else
            {
                // Any type other than 1 also resets province, city and district to 0, so stale
                // region choices don't carry into the next search.
                body.SetAttr("nopcd", string.Empty);
                Q("[field='province']").SetValue(0);
                Q("[field='city']").SetValue(0);
                Q("[field='district']").SetValue(0);
            }
        }
    }
}
