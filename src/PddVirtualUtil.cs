/*
 * Fetches the plain value of a protected order field and shows it in the UI. GetOrderInfoPlain
 * picks a stored procedure by order type and calls it with a fresh event id. When pdd_decode is
 * false it uses the returned pwd directly; otherwise it passes the returned shop_id, tid, pwd,
 * field and account to Utils.CallPddGetPlain. OnShowStockoutPlain is the click handler that writes
 * that value into the element.
 */
using CommonUtil;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    //京东、拼多多虚拟敏感信息相关处理
    public static class PddVirtualUtil
    {
        public static Dictionary<string, object> GetOrderInfoPlain(int orderId, int orderType, string field, int decryptType, int expireDate)
                {
            var retDictionary = new Dictionary<string, object>();
            // Used for order type 0, and also for any value other than 1, 2 or 3.
            var procName = "sales.TradeQuery.getTradePlain";
            switch (orderType)
            {
                case 1:
                    procName = "wms.stockout.Base.getStockoutPlain";
                    break;
                case 2:
                    procName = "sales.HisTradeQuery.getHisTradePlain";
                    break;
                case 3:
                    procName = "wms.stockout.Base.getHisStockoutPlain";
                    break;
            }
            var plainText = string.Empty;
            var eventId = Utils.CallFxgEventId();
            var decodeInfo = (IDictionary<string, object>)DB.Call(procName, new object[] { orderId, field, decryptType, expireDate, eventId });
            if (!ExtensionMethods.ToBool(decodeInfo["pdd_decode"]))
            {
                plainText = decodeInfo["pwd"].ToString();
            }
            else
            {
                plainText = Utils.CallPddGetPlain(decodeInfo["shop_id"].ToString(),
                                                  decodeInfo["tid"].ToString(),
                                                  decodeInfo["pwd"].ToString(),
                                                  decodeInfo["field"].ToString(),
                                                  decodeInfo["account"].ToString(),
                                                  "0");
            }
            // Callers get both the text and which path produced it; pdd_decode is converted the
            // same way as in the test above.
            retDictionary.Add("plain_text", plainText);
            retDictionary.Add("pdd_decode", ExtensionMethods.ToBool(decodeInfo["pdd_decode"]));
            return retDictionary;
        }

        /// <summary>
        /// 查看出库单内明文lab的单击事件
        /// </summary>
        /// <param name="evt"></param>
        /// <param name="orderId">订单或者订单的rec_id</param>
        /// <param name="orderType">订单的类型，0:订单 1:出库单 2:历史订单 3:历史出库单</param>
        public static void OnShowStockoutPlain(Htmlayout.Element e, Htmlayout.MouseArguments evt, int orderId, int orderType, int decryptType, int expireDate)
        {
            // Only a click on the element's icon reveals the value; clicks elsewhere on it do
            // nothing.
            if (!evt.IsOnIcon)
            {
                return;
            }
            var field = e.Attr("field");
            var result = GetOrderInfoPlain(orderId, orderType, field, decryptType, expireDate);
            var plainText = result["plain_text"].ToString();
            // The field name comes from the element's own field attribute; after the value is set,
            // the fuzzy attribute is dropped.
            e.SetValue(plainText).RemoveAttr("fuzzy");
        }

        //判断店铺是否是二次加密店铺
        public static bool isSecondEncryptShop(int shopId)
        {
            // The list is fetched from the database on every call. Contains uses object equality,
            // so an item matches only when it is a boxed int equal to shopId; a boxed long 5 would
            // not match 5.
            var secondList = (System.Collections.IList)DB.Call("sales.TradeQuery.getSecondEncryptShop");
            return secondList.Contains(shopId);
        }
    }
}
