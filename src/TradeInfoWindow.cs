/*
 * Shows one order's header and a set of tabs, keyed by the int trade id the window receives as
 * args. OnLoad attaches each tab list to its query, binds the header from sales.TradeQuery.get,
 * flags fields whose values contain an asterisk, and binds the tabs. Expanding the tabs calls
 * BindTab again, which hands each tab name to OnBindTab to bind that tab's list. Clicking a
 * flagged field's icon fetches its plain value, after an optional decrypt-settings dialog.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 查看订单详情
    /// </summary>
    [Window(View = "sales/trade_query/trade_info.html",
        Title = "订单明细",
        Style = Style.WS_POPUP | Style.WS_THICKFRAME | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN | Style.WS_CLIPSIBLINGS,
        Width = 1024,
        Height = 600
    )]
    class TradeInfoWindow : BaseWindow<int>
    {
        /// <summary>
        /// Taken from the header row in OnLoad and reused on every tab switch.
        /// </summary>
        private int warehouseId;

        protected override void OnLoad()
        {
            Q("#note_list").Xcall("attach", "setting.CommonNote.queryByOrder");
            Q("#log_list").Xcall("attach", "sales.TradeQuery.getLog");
            Q("#apitrade_list").Xcall("attach", "sales.RawTrade.getByTradeId");
            Q("#discount_list").Xcall("attach", "sales.RawTrade.getDiscountByTradeId");
            Q("#stock_list").Xcall("attach", "sales.TradeQuery.getDetailStock");
            Q("#refund_list").Xcall("attach", "aftersales.refund.Refund.getByTradeId");
            Q("#remark_history").Xcall("attach", "sales.RawTrade.getRemarkHistoryByTradeId");
            Q("#log_list").Xcall("attach", "sales.TradeQuery.getLog");
            Row query = DB.Row("sales.TradeQuery.get", args);

            // Bind receives trade_id and sales.TradeQuery.query along with the row; the fields
            // below are then checked on the same row.
            Q("#trade_detail").Bind(query, "trade_id", "sales.TradeQuery.query");
            string buyer_nick = (string)query["buyer_nick"];
            // A value containing * gets the fuzzy attribute on its field; the same test repeats
            // for each of the five fields below.
            if (buyer_nick.Contains("*"))
            {
                Q("#trade_detail").Field("buyer_nick").SetAttr("fuzzy", true, true);
            }
            string receiver_name = (string)query["receiver_name"];
            if (receiver_name.Contains("*"))
            {
                Q("#trade_detail").Field("receiver_name").SetAttr("fuzzy", true, true);
            }
            string receiver_mobile = (string)query["receiver_mobile"];
            if (receiver_mobile.Contains("*"))
            {
                Q("#trade_detail").Field("receiver_mobile").SetAttr("fuzzy", true, true);
            }
            string receiver_address = (string)query["receiver_address"];
            if (receiver_address.Contains("*"))
            {
                Q("#trade_detail").Field("receiver_address").SetAttr("fuzzy", true, true);
            }
            string receiver_telno = (string)query["receiver_telno"];
            if (receiver_telno.Contains("*"))
            {
                Q("#trade_detail").Field("receiver_telno").SetAttr("fuzzy", true, true);
            }

            warehouseId = (int)query["warehouse_id"];
            // Binding here fills the tabs when the window opens; OnSwitchBottomTabs repeats the
            // same call on each expansion.
            this.BindTab("#bottom_tabs", OnBindTab, args, warehouseId);
        }

        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            this.BindTab("#bottom_tabs", OnBindTab, args, warehouseId);
        }

        /// <summary>
        /// 加载Tab页
        /// </summary>
        /// <param name="name"></param>
        /// <param name="el"></param>
        void OnBindTab(string name, Element el, int tradeId, int warehouseId)
        {
            switch (name)
            {
                case "goods_list":
                    el.Q("#goods_list").DbBind("sales.TradeQuery.getTradeOrders", tradeId);
                    break;
                case "apitrade_list":
                    el.Q("#apitrade_list").DbBind("sales.RawTrade.getByTradeId", tradeId);
                    break;
                case "discount_list":
                    el.Q("#discount_list").DbBind("sales.RawTrade.getDiscountByTradeId", tradeId);
                    break;
                case "stock_list":
                    el.Q("#stock_list").DbBind("sales.TradeQuery.getDetailStock", tradeId);
                    break;
                case "refund_list":
                    el.Q("#refund_list").DbBind("aftersales.refund.Refund.getByTradeId", tradeId);
                    break;
                case "remark_history":
                    el.Q("#remark_history").DbBind("sales.RawTrade.getRemarkHistoryByTradeId", tradeId);
                    break;
                case "note_list":
                    el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", 1, tradeId);
                    break;
                case "trade_log":
                    el.Q("#log_list").DbBind("sales.TradeQuery.getLog", tradeId);
                    break;
                case "task_list":
                    el.Q("#task_list").DbBind("oa.Task.getBySales", false, tradeId);
                    break;
            }
        }

        /// <summary>
        /// Acts only on clicks on the field's icon and returns false on every path. When
        /// getDecryptReportInfo returns a positive report type, the decrypt settings dialog must be
        /// confirmed, and its type and expiry go to the request; otherwise both stay 0. The
        /// element's field attribute names which value is fetched, and the result replaces the
        /// element's value.
        /// </summary>
        [MouseUp("#buyer_nick, #receiver_name, #receiver_mobile, #receiver_address, #receiver_telno")]
        bool OnShowUnFuzzyInfo(Element e, MouseArguments evt)
        {
            if (!evt.IsOnIcon)
            {
                return false;
            }
            int reportType = (int)DB.Call("sales.Decrypt.getDecryptReportInfo", "trade", args);
            int decryptType = 0;
            int expireDate = 0;
            if (reportType > 0)
            {
                var decryController = new DecryptSettingParam() { ReportType = reportType };
                if (DoModal<DecryptSettingWindow, DecryptSettingParam>(null, decryController) == IDOK)
                {
                    decryptType = decryController.DecryptType;
                    expireDate = decryController.ExpireDate;

                }
                else
                {
                    //取消不查看
                    return false;
                }
            }
            // Each request to reveal a value sends a fresh event id from Utils.CallFxgEventId.
            string eventId = Utils.CallFxgEventId();
            string field = e.Attr("field");
            object fuzzyValue = DB.Call("sales.TradeQuery.getUnFuzzyInfo", args, field, decryptType, expireDate, eventId);
            e.SetValue(fuzzyValue, true);
            return false;
        }
    }
}
