/*
 * Shows the coordinated delivery records of one purchase order, whose id is the window argument.
 * For each record from queryDeliveryInfo, a cloned #delivery_info block is bound to the record's
 * fields. It is followed by a cloned #delivery_detail_list table with one cloned .temp row per
 * detail line. All clones are appended to #context in order.
 */
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "purchase/purchase_order/purchase_delivery_info.html", Title = "协同发货信息",
        Style = Htmlayout.Style.WS_BORDER | Htmlayout.Style.WS_VISIBLE, Width = 600, Height = 800)]
    class QueryPurchaseDeliveryWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            var deliverDetailList = Q("#delivery_detail_list");
            // The casts expect a list of ordered dictionaries, each holding its details under
            // purchase_order_delivery_detail_list.
            List<object> deliveryInfoList = (List<object>)DB.Call("purchase.PurchaseOrder.queryDeliveryInfo", args);
            foreach (OrderedDictionary<string, object> deliveryInfo in deliveryInfoList)
            {
                List<object> deliveryDetailList = (List<object>)deliveryInfo["purchase_order_delivery_detail_list"];
                // The nested detail list is removed before the record is bound, so Bind receives
                // only the record's own fields.
                deliveryInfo.Remove("purchase_order_delivery_detail_list");
                var deliverInfo = Q("#delivery_info").Clone();
                deliverInfo.AppendTo(Q("#context"), true).Bind(deliveryInfo).SetStyleAttr("display", "block", true);
                // A fresh clone of the template table is made for each record, so every record
                // gets its own visible table.
                var detailList = deliverDetailList.Clone().AppendTo(Q("#context"), true).SetStyleAttr("display", "block", true);
                foreach (OrderedDictionary<string, object> deliveryDetailInfo in deliveryDetailList)
                {
                    // Each detail line gets its own clone of the .temp row, bound to that line and
                    // appended to the current record's table.
                    var detailInfo = Q(".temp > tr").Clone();
                    detailInfo.AppendTo(detailList, true).Bind(deliveryDetailInfo);
                }
            }
        }
    }
}
