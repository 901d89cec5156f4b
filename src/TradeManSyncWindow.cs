/*
 * Lets the user pick a shop and a sync mode, then asks the server through DB.Call to download raw
 * trades, exchanges, refunds or consign orders, writing each request and the returned counts into
 * #trade_log. OnLoad fills a default time range. The click handlers all pass an order type to
 * DownloadOrders, which reads the checked shop and mode, gets the server method name from
 * GetDownloadMethod and wraps the call in DB.Protect. OnBatchByTid instead takes a column of
 * source numbers from an Excel import dialog and calls the by-number method once for each, summing
 * the counts.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Windows.Forms;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 手工下载窗口
    /// </summary>
    [Window(View = "sales/trade_new/trade_man_sync.html", Title = "手工下载", Width = 1024, Height = 768, Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_THICKFRAME)]
    class TradeManSyncWindow : BaseWindow<object>
    {
        public TradeManSyncWindow()
            : base()
        { }

        protected override void OnLoad()
        {
            // A missing config key reads as false, so the #tip element is shown unless automatic
            // download is switched on.
            bool isAutoSyncTrade = DB.Cfg.Get("rawtrade_auto_download", false);
            if (!isAutoSyncTrade)
            {
                Q("#tip").SetStyleAttr("display", "block");
            }

            // dt1 only serves to derive the start of the range (one hour back, e.g. 10:30 gives
            // 09:30:00); the end of the range is taken from Session.Now instead.
            var dt1 = DateTime.Now;
            var dt0 = dt1.AddHours(-1);
            string timeFrom = dt0.ToString("yyyy-MM-dd HH:mm:ss");
            string timeTo = Session.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // These strings go to the server unchanged in modes 3 and 4, so the yyyy-MM-dd
            // HH:mm:ss format matters.
            this.Field("time_from").SetValue(timeFrom);
            this.Field("time_to").SetValue(timeTo);
        }

        /// <summary>
        /// 下载原始订单
        /// </summary>
        [Htmlayout.Click("#btn_download_trade")]
        [Htmlayout.DblClickTR("#shop_list")]
        private void OnClickDownloadTrades()
        {
            // Also bound to double-clicking a shop row, which downloads raw trades with whatever
            // mode is currently checked.
            DownloadOrders(CommonOrderType.RAW_TRADE);
        }

        /// <summary>
        /// 下载原始换货单
        /// </summary>
        [Htmlayout.Click("#btn_download_exchange")]
        private void OnClickDownloadExchanges()
        {
            DownloadOrders(CommonOrderType.EXCHANGE);
        }

        /// <summary>
        /// 下载原始退款单-退货退款
        /// </summary>
        [Htmlayout.Click("#btn_download_refund")]
        private void OnClickDownloadRefunds()
        {
            DownloadOrders(CommonOrderType.REFUND);
        }

        /// <summary>
        /// Consign orders only have a time-range method in the lookup table, so modes 1, 2 and 4
        /// are rejected for them.
        /// </summary>
        [Htmlayout.Click("#btn_download_consign_order")]
        private void OnClickDownloadConsigns()
        {
            DownloadOrders(CommonOrderType.CONSIGN);
        }

        /// <summary>
        /// 下载操作
        /// </summary>
        /// <param name="orderType">订单类型1-订单2-售后换货3-售后退款4-发货单</param>
        private void DownloadOrders(int orderType)
        {
            // The checked row of #shop_list is the shop; its RecId is the id sent to the server.
            var eleShop = this.Q("#shop_list > tr:checked");
            if (eleShop == null)
            {
                this.Alert("请选择店铺");
                return;
            }
            int shop_id = eleShop.RecId();
            // With no mode radio checked the method returns without any message.
            var eleSyncMode = this.Q("[name=sync_mode]:checked");
            if (eleSyncMode == null)
            {
                return;
            }
            int mode = eleSyncMode.AttrInt("value", 0);
            // Only for raw trades in time-range mode: a checked #status_download switches to mode
            // 4, so #trade_status is also sent; other order types stay in mode 3.
            if (mode == 3 && orderType == CommonOrderType.RAW_TRADE)//判断，卖家已经发货的订单，最多只能下载3日之内的
            {
                bool downloadSend = this.Q("#status_download").BoolValue;
                if (downloadSend == true)
                {
                    mode = 4;//如果勾选，则采用，根据订单状态下载（包含了卖家已经发货的订单）
                }
            }
            IDictionary<string, object> rst = null;
            string shop_name = eleShop.Field("shop_name").GetText();

            Element tradelog = this.Q("#trade_log");
            // Modes are 1 by number, 2 by buyer nick, 3 by time range, 4 by status. Each case
            // rejects the order types whose table entry is empty before GetDownloadMethod is
            // called.
            switch (mode)
            {
                case 1://按照指定原始订单号下载
                    if (orderType == CommonOrderType.CONSIGN)
                    {
                        this.Alert("不支持通过单号下载发货单");
                        return;
                    }
                    string tid = this.Field("tid").StringValue.Trim();
                    if (tid == string.Empty)
                    {
                        this.Alert("请输入原始单号");
                        return;
                    }

                    tradelog.Append(new Element("div", "准备开始下载,店铺:" + shop_name + " 原始单号:" + tid + " ......"), true);
                    // The second Protect argument is 180000 for single-number and nick lookups and
                    // 600000 for the two time-range modes.
                    using (DB.Protect(true, 180000))
                    {
                        rst = (IDictionary<string, object>)DB.Call(GetDownloadMethod(orderType, mode), shop_id, tid);
                    }

                    break;
                case 2://如果客户反馈订单号下载时查询不到订单，也可以通过客户的网名查询最近的订单
                    if (orderType != CommonOrderType.RAW_TRADE)
                    {
                        this.Alert("不支持通过网名下载原始单据");
                        return;
                    }
                    string nick = this.Field("nick").StringValue.Trim();
                    if (nick == string.Empty)
                    {
                        this.Alert("请输入客户网名");
                        return;
                    }
                    tradelog.Append(new Element("div", "准备开始下载,店铺:" + shop_name + " 客户网名:" + nick + " ......"), true);
                    using (DB.Protect(true, 180000))
                    {
                        rst = (IDictionary<string, object>)DB.Call(GetDownloadMethod(orderType, mode), shop_id, nick);
                    }
                    break;
                case 3: //按照时间段下载
                    string timeFrom = this.Field("time_from").StringValue;
                    string timeTo = this.Field("time_to").StringValue;
                    tradelog.Append(new Element("div", "准备开始下载,店铺:" + shop_name + " 时间从" + timeFrom + "到" + timeTo + " ......"), true);
                    using (DB.Protect(true, 600000))
                    {
                        rst = (IDictionary<string, object>)DB.Call(GetDownloadMethod(orderType, mode), shop_id, timeFrom, timeTo);
                    }
                    break;
                case 4: //按照订单状态下载
                    if (orderType != CommonOrderType.RAW_TRADE)
                    {
                        this.Alert("不支持通过订单状态下载原始单据");
                        return;
                    }
                    string timeFrom2 = this.Field("time_from").StringValue;
                    string timeTo2 = this.Field("time_to").StringValue;
                    // Only 10 and 40 get their own log label; every other value is logged as
                    // awaiting shipment. The raw integer is what goes to the server.
                    int tradeStatusInt = this.Q("#trade_status").GetValue().ToInteger();
                    string tradeStatusDesc = "待发货";
                    if (tradeStatusInt == 10)
                    {
                        tradeStatusDesc = "待付款";
                    }
                    else if (tradeStatusInt == 40)
                    {
                        tradeStatusDesc = "部分发货";
                    }

                    tradelog.Append(new Element("div", "准备开始下载,店铺:" + shop_name + " 状态:" + tradeStatusDesc + " 时间从" + timeFrom2 + "到" + timeTo2 + " ......"), true);
                    using (DB.Protect(true, 600000))
                    {
                        rst = (IDictionary<string, object>)DB.Call(GetDownloadMethod(orderType, mode), shop_id, timeFrom2, timeTo2, tradeStatusInt);
                    }
                    break;
                default:
                    this.Alert("参数错误");
                    return;
            }

            // A null result leaves the unknown-error text. Otherwise scan, new and chg are read
            // with the indexer, so a result missing one of them throws.
            string msg = "未知错误";
            if (rst != null)
            {
                msg = "本次扫描订单数-" + rst["scan"] + "  新订单数-" + rst["new"] + " 更新订单数-" + rst["chg"];
                if (rst.ContainsKey("error"))
                {
                    msg += "  错误信息-" + rst["error"];
                }
            }

            tradelog.Append(new Element("div", msg), true);
            // An empty div separates this run from the next one in the log.
            tradelog.Append(new Element("div", null), true);
        }

        private string GetDownloadMethod(int orderType, int mode)
        {
            // Rows follow order types 1 to 4 and columns follow modes 1 to 4, e.g. refund (3) with
            // time range (3) gives row 2, column 2, the RawRefund syncByTime method. Values out of
            // range raise an AlertException instead of an index error.
            if (orderType < CommonOrderType.RAW_TRADE || orderType > CommonOrderType.CONSIGN
                || mode < 1 || mode > 4)
            {
                throw new AlertException("参数异常");
            }
            string[,] DownloadMethodList = {
                { "sales.RawTrade.syncByTid", "sales.RawTrade.syncByBuyerNick", "sales.RawTrade.syncByTime", "sales.RawTrade.syncByStatus"},
                { "aftersales.refund.RawExchange.syncByExchangeNo", "", "aftersales.refund.RawExchange.syncByTime", ""},
                { "aftersales.refund.RawRefund.syncByRefundNo", "", "aftersales.refund.RawRefund.syncByTime", ""},
                { "", "", "sales.RawTrade.syncAxConsignByTime", ""},
            };

            return DownloadMethodList[orderType - 1, mode - 1];

        }

        /// <summary>
        /// 清空日志
        /// </summary>
        [Htmlayout.Click("#btn_clear")]
        private void OnClear()
        {
            if (!Confirm("确认清空日志？"))
            {
                return;
            }
            // The log is cleared only after the user confirms.
            this.Q("#trade_log").ListViewClear();
        }

        /// <summary>
        /// 批量通过原始单号下载订单
        /// </summary>
        [Htmlayout.Click("#btn_batch_by_tid")]
        private void OnBatchByTid()
        {
            var eleShop = this.Q("#shop_list > tr:checked");
            if (eleShop == null)
            {
                this.Alert("请选择店铺");
                return;
            }
            int shop_id = eleShop.RecId();
            IDictionary<string, object> rst = null;
            string shop_name = eleShop.Field("shop_name").GetText();

            Element tradelog = this.Q("#trade_log");
            // The import dialog accepts at most 100 numbers of up to 50 characters each. Anything
            // other than IDOK cancels with nothing logged.
            var p = new ExcelColumnImportParams()
            {
                Title = "导入原始单号",
                ColumnName = "原始单号",
                MaxCharCount = 50,
                MaxRowCount = 100,
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) != IDOK)
            {
                return;
            }

            int totalScanCount = 0, totalNewCount = 0, totalChgCount = 0, totalErrCount = 0;


            tradelog.Append(new Element("div", "准备按照原始单号批量下载,店铺:" + shop_name + " ......"), true);


            // Numbers are sent one at a time, each in its own Protect block. A null result is
            // skipped and not counted as an error.
            foreach (string tid in p.ColumnData)
            {
                using (DB.Protect(true, 180000))
                {
                    rst = (IDictionary<string, object>)DB.Call("sales.RawTrade.syncByTid", shop_id, tid);
                }

                if (rst == null)
                {
                    continue;
                }
                // Counts from each result are converted with ToInteger and added to the running
                // totals.
                totalScanCount += rst["scan"].ToInteger();
                totalNewCount += rst["new"].ToInteger();
                totalChgCount += rst["chg"].ToInteger();
                if (rst.ContainsKey("error"))
                {
                    object error = rst["error"];
                    // An error is counted and logged only when it is neither null nor an empty
                    // string.
                    if (error != null && !string.Empty.Equals(error))
                    {
                        tradelog.Append(new Element("div", "原始单号：" + tid + " 错误信息-" + error), true);
                        totalErrCount++;

                        // This one error text ends the whole batch, because later numbers would
                        // fail the same way. The totals gathered so far are still reported.
                        if (error.Equals("该平台目前不支持手工抓单"))
                        {
                            tradelog.Append(new Element("div", "停止手工抓单"), true);
                            break;
                        }

                    }
                }

            }

            // One summary line covers the whole batch, including the number of numbers that
            // returned an error.
            string msg = "本次扫描订单数-" + totalScanCount + "  新订单数-" + totalNewCount + " 更新订单数-" + totalChgCount + " 错误-" + totalErrCount;

            tradelog.Append(new Element("div", msg), true);
            tradelog.Append(new Element("div", null), true);
        }

    }

}
