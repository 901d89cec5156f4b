using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
using System.Windows.Forms;

namespace LorreZo.Control
{
    /// <summary>
    /// Carries the trade id used by both the log query and the urge call, and the countdown text
    /// that is shown as-is in the window and in the urge confirmation.
    /// </summary>
    public class GxTradeLogParams
    {
        public int TradeId;
        public string ConsignTimeCountdown;
    }

    /// <summary>
    /// Shows a trade's shipping logs, colours a status step bar and offers an urge-to-ship button;
    /// OnLoad stores the numeric countdown that OnClickRush reads again later.
    /// </summary>
    [Window(View = "sales/trade_query/fenxiao_trade_log.html", Title = "查看供销商发货日志", Width = 1100, Height = 550)]
    class GxTradeLogWindow : BaseWindow<GxTradeLogParams>
    {
        /// <summary>
        /// Seconds left before shipping is due, from the log query result; it can differ from the
        /// text in args, which is only displayed.
        /// </summary>
        private int countDownTime;

        protected override void OnLoad()
        {
            var rs = (IDictionary<string, object>)DB.Call("fenxiao.sales.SalesTrade.queryGxTradeLog", args.TradeId);

            // Fallback for when no log entry matches: any current time is more than two hours past
            // it, so the urge button starts enabled.
            string orderCreated = "1997-01-01 00:00:00";
            if (rs.ContainsKey("log_list"))
            {
                var logs = (List<object>)rs["log_list"];
                foreach (IDictionary<string, object> item in logs)
                {
                    var content = item["content"].ToString();
                    // The last matching entry in list order wins, because each match overwrites
                    // orderCreated.
                    if (content.Contains("催发货"))
                    {
                        orderCreated = item["created"].ToString();
                    }
                    // Each log row is a copy of the hidden template row, appended first and then
                    // bound to the entry's fields.
                    var clone = Q("#log_list_temp > tr").Clone();
                    Q("#log_list").Append(clone);
                    clone.Bind(item);
                }
            }

            var stepList = (List<object>)rs["trade_status"];

            // With no status history the current status is 0; otherwise it is the last element,
            // cast directly to int.
            int nowSatus = stepList.Count == 0 ? 0 : (int)stepList[stepList.Count - 1];
            // Maps the current status to the step in progress: 0 gives 40, 40 gives 60, 60 gives
            // 80, and any other value, such as 80 or 100, gives 100.
            int doingStatus = nowSatus == 0 ? 40 : nowSatus == 40 ? 60 : nowSatus == 60 ? 80 : 100;

            // Steps before the one in progress are green, the one in progress is blue, and later
            // ones are gray; with doingStatus 60, step 40 is green, 60 is blue and 80 is gray.
            A(".status div[step]").ForEach(e =>
            {
                if (e.Attr("step").ToInteger() < doingStatus)
                {
                    e.Q(".color").SetStyleAttr("background-color", "green");
                }
                else if (e.Attr("step").ToInteger() == doingStatus)
                {
                    e.Q(".color").SetStyleAttr("background-color", "blue");
                }
                else
                {
                    e.Q(".color").SetStyleAttr("background-color", "gray");
                }
            });
            Q("#confirm_time").SetText(args.ConsignTimeCountdown);
            Q("#trade_no").SetText(rs["trade_no"].ToString());

            // ParseExact throws a FormatException if the created value does not match this exact
            // pattern.
            DateTime d1 = DateTime.ParseExact(orderCreated, "yyyy-MM-dd HH:mm:ss", null);
            DateTime d2 = DateTime.Now;
            // An urge is allowed only if more than two hours have passed since the last matching
            // log entry; otherwise the button is disabled and relabelled.
            if ((d2 - d1).TotalHours > 2)
            {
                Q("#rush").SetState(ElementState.STATE_CHECKED, 0, true);
            }
            else
            {
                Q("#rush").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#rush").SetText("已催供应商发货");
            }

            countDownTime = rs["consign_time_countdown"].ToInteger();

            var ts = TimeSpan.FromSeconds(countDownTime);
            // True when at least six hours remain: 21600 seconds turns the countdown red, 21599
            // does not.
            if (ts.Days > 0 || ts.Hours >= 6)
            {
                Q("#confirm_time").SetStyleAttr("color", "red");
            }
        }

        [Click("#rush")]
        void OnClickRush()
        {
            // Uses the same six-hour threshold as OnLoad to pick which confirmation to show.
            var ts = TimeSpan.FromSeconds(countDownTime);
            if (ts.Days > 0 || ts.Hours >= 6)
            {
                // With six hours or more left, the prompt quotes the displayed countdown;
                // declining returns before any server call.
                if (!Confirm($"当前发货倒计时还有“{args.ConsignTimeCountdown}”，确定对供销商催发货吗？"))
                {
                    return;
                }
            }
            else
            {
                if (!Confirm($"催供应商发货成功，供应商将会收到您的提醒，并尽快发货"))
                {
                    return;
                }
            }

            // The button is disabled only after the urge call returns, so a failing call leaves it
            // enabled.
            DB.Call("fenxiao.sales.SalesTrade.urgeGxTrade", args.TradeId);
            Q("#rush").SetState(ElementState.STATE_DISABLED, 0, true);
            Q("#rush").SetText("已催供应商发货");
            Alert("已发送催发货通知给您的供销商");
        }

    }

    /// <summary>
    /// Adjusts either the postage or the actual amount of a distribution trade whose id is args;
    /// one row is bound to both the read-only and the editable panels, and the edit handlers keep
    /// the editable panel in step with the typed value.
    /// </summary>
    [Window(View = "sales/trade_query/fenxiao_price_adjust.html", Title = "供销结算调整", Width = 900, Height = 750)]
    class GxPriceAdjustWindow : BaseWindow<int>
    {
        /// <summary>
        /// 0 means no adjustment is chosen; set by the two adjust buttons and reset to 0 by the
        /// back button.
        /// </summary>
        int adjustType; // 1  - 调整邮费   2 - 调整订单实际金额  
        /// <summary>
        /// The row loaded in OnLoad, kept so the back button and each edit can restore the original
        /// values, and so save can read the trade status.
        /// </summary>
        Row originTradeInfo;
        protected override void OnLoad()
        {
            Q("#trade_info_adjust").SetStyleAttr("display", "none");

            var tradeInfo = DB.Row("sales.GxChargeAdjust.fxGetTradeByRawNo", args);

            // Both panels start with the same row; #trade_info stays as the original values that
            // save and the edit handlers subtract from.
            Q("#trade_info").Bind(tradeInfo);
            Q("#trade_info_adjust").Bind(tradeInfo);

            Q("#trade_info").Field("trade_no").SetValue(tradeInfo["trade_no"]);
            Q("#trade_info").Field("fenxiao_nick_name").SetValue(tradeInfo["fenxiao_nick_name"]);

            originTradeInfo = tradeInfo;
        }

        [Click("#btn_adjust_trade")]
        void OnClickAdjustTrade()
        {
            Q("#btn_adjust").SetStyleAttr("display", "none");
            Q("#trade_info_adjust").SetStyleAttr("display", "block");

            Q("#trade_actual_amount").SetStyleAttr("display", "block");
            Q("#post_actual_amount").SetStyleAttr("display", "none");
            adjustType = 2;
        }

        [Click("#btn_adjust_post")]
        void OnClickAdjustPost()
        {
            Q("#btn_adjust").SetStyleAttr("display", "none");
            Q("#trade_info_adjust").SetStyleAttr("display", "block");

            Q("#trade_actual_amount").SetStyleAttr("display", "none");
            Q("#post_actual_amount").SetStyleAttr("display", "block");
            adjustType = 1;
        }

        [Click("#btn_save")]
        void OnClickBtnSave()
        {
            // Save does nothing until one of the adjust buttons has been clicked.
            if (adjustType == 0)
            {
                return;
            }

            var remark = Q("#remark").Value;
            // Remarks longer than 200 characters are rejected before anything is sent.
            if (remark.ToString().Length > 200)
            {
                Alert("备注长度不能超过200");
                return;
            }

            Dictionary<string, object> param = new Dictionary<string, object>();
            param["remark"] = remark;
            param["adjust_type"] = adjustType;
            param["trade_id"] = args;

            // Original amounts come from the unedited panel; a non-numeric value becomes 0.
            decimal dataTradeAllAmount = Q("#trade_info").Field("trade_all_amount").Value.ToDecimal(0);
            decimal dataTradePostAmount = Q("#trade_info").Field("trade_post_amount").Value.ToDecimal(0);

            if (adjustType == 2)
            {
                var e = Q("[field='trade_actual_amount']");
                if (e.AttrExists("invalid"))
                {
                    Alert("订单实际金额不合法");
                    return;
                }

                if (e.Value.Equals(string.Empty))
                {
                    Alert("请填写订单实际金额");
                    return;
                }

                decimal actual = e.Value.ToDecimal(0);

                // Example: an original total of 100 and an entered amount of 120 send a trade
                // adjustment of 20, while the postage fields are sent unchanged with a zero
                // adjustment.
                decimal actualDifference = actual - dataTradeAllAmount;
                param["trade_actual_adjust_amount"] = actual;
                param["single_trade_adjust_amount"] = actualDifference;
                param["old_trade_all_amount"] = dataTradeAllAmount;

                param["trade_actual_amount"] = actual;
                param["post_actual_amount"] = dataTradePostAmount;
                param["single_post_adjust_amount"] = 0m;
                param["old_trade_post_amount"] = dataTradePostAmount;
            }

            if (adjustType == 1)
            {
                var e = Q("[field='post_actual_amount']");
                if (e.AttrExists("invalid"))
                {
                    Alert("实际邮费金额不合法");
                    return;
                }

                if (e.Value.Equals(string.Empty))
                {
                    Alert("请填写实际邮费金额");
                    return;
                }

                int midOpen = DB.Cfg.Get("gx_logistics_fee_recompute", 0);
                int status = originTradeInfo["trade_status"].ToInteger();

                if (midOpen == 1 && status < 95)
                {
                    // When recompute is on and the status is below 95, accepting this prompt
                    // cancels the save; only declining goes on to adjust the postage.
                    if (Confirm($"已开启邮费重算，建议在订单发货后再手动调整"))
                    {
                        return;
                    }
                }

                decimal actual = e.Value.ToDecimal(0);
                // Example: postage going from 10 to 15 sends a postage adjustment of 5 and a zero
                // trade adjustment.
                decimal actualDifference = actual - dataTradePostAmount;

                // Read from the editable panel, where OnEditPostAmount has already added the
                // postage difference to the total.
                decimal dataTradeAllAmount1 = Q("#trade_info_adjust").Field("trade_all_amount").Value.ToDecimal(0);
                param["post_actual_adjust_amount"] = actual;
                param["single_post_adjust_amount"] = actualDifference;
                param["old_trade_post_amount"] = dataTradePostAmount;

                param["post_actual_amount"] = actual;
                param["trade_actual_amount"] = dataTradeAllAmount1;
                param["single_trade_adjust_amount"] = 0m;
                param["old_trade_all_amount"] = dataTradeAllAmount;
            }

            DB.Call("sales.GxChargeAdjust.gxAdjustCharge", param);
            // Closes with 1 only after the adjustment call returns.
            EndDialog(1);
        }

        [Click("#btn_back")]
        void OnClickBtnBack()
        {
            // Rebinding the original row undoes any values the edit handlers wrote into the
            // editable panel.
            Q("#trade_info_adjust").Bind(originTradeInfo);
            Q("#trade_info_adjust").SetStyleAttr("display", "none");
            Q("#btn_adjust").SetStyleAttr("display", "block");
            Q("#remark").SetValue(string.Empty);
            adjustType = 0;
        }

        [EditValueChanged("[field='trade_actual_amount']")]
        void OnEditTradeAmount()
        {
            // Each edit first restores the original values in this panel, so results are computed
            // from the originals rather than from earlier edits.
            Q("#trade_info_adjust_value").Bind(originTradeInfo);

            var valueStr = Q("[field='trade_actual_amount']").Value;
            if (valueStr.Equals(string.Empty))
            {
                return;
            }

            // Input with more than four decimal places, such as 12.34567, is replaced by its
            // rounded value 12.3457 and the handler stops; the totals below are updated only when
            // the value already has four places or fewer.
            decimal a = decimal.Round(valueStr.ToDecimal(0), 4);
            if (valueStr.ToDecimal(0) != a)
            {
                Q("[field='trade_actual_amount']").SetValue(a);
                return;
            }

            // Difference between the new amount and the original total; example: an original total
            // of 100 with an existing adjustment of 5, changed to 120, shows an adjustment of 25.
            decimal adjust1 = Q("[field='trade_actual_amount']").Value.ToDecimal(0) - Q("#trade_info").Field("trade_all_amount").Value.ToDecimal(0);

            Q("#trade_info_adjust").Field("trade_all_amount").SetValue(valueStr);

            decimal dataTradeAdjustAmount = Q("#trade_info").Field("trade_adjust_amount").Value.ToDecimal(0);
            Q("#trade_info_adjust").Field("trade_adjust_amount").SetValue(adjust1 + dataTradeAdjustAmount);
        }

        [EditValueChanged("[field='post_actual_amount']")]
        void OnEditPostAmount()
        {
            Q("#trade_info_adjust_value").Bind(originTradeInfo);

            var valueStr = Q("[field='post_actual_amount']").Value;
            if (valueStr.Equals(string.Empty))
            {
                return;
            }

            decimal a = decimal.Round(valueStr.ToDecimal(0), 4);
            if (valueStr.ToDecimal(0) != a)
            {
                Q("[field='post_actual_amount']").SetValue(a);
                return;
            }

            // Difference between the new postage and the original postage.
            decimal adjust1 = Q("[field='post_actual_amount']").Value.ToDecimal(0) - Q("#trade_info").Field("trade_post_amount").Value.ToDecimal(0);

            Q("#trade_info_adjust").Field("trade_post_amount").SetValue(valueStr);

            decimal dataTradeAllAmount = Q("#trade_info").Field("trade_all_amount").Value.ToDecimal(0);
            // Example: an original total of 100 with postage changed from 10 to 15 shows a new
            // total of 105.
            Q("#trade_info_adjust").Field("trade_all_amount").SetValue(adjust1 + dataTradeAllAmount);
            Q("#trade_info_adjust").Field("trade_post_amount").SetStyleAttr("color", "red");
        }
    }

    //物流追踪
    class LogisticsTrackParams
    {
        /// <summary>
        /// 0 loads the trace in the embedded browser control when no synced trace exists; any other
        /// value falls back to the server-side trace table.
        /// </summary>
        public int type;
        public int logisticsId;
        public string logisticsNo;
        public string phone;
        public int orderType = 1;
    }

    class OpenNewWindow : BaseWindow<object>
    {
        /// <summary>
        /// Reuses an open tracking window found by name, re-running Init with the new parameters
        /// and showing it; otherwise creates a new window owned by owner with param as its args.
        /// </summary>
        public static LogisticsTrackfastWindow Show<T>(BaseWindow<T> owner, LogisticsTrackParams param)
        {
            var win = (LogisticsTrackfastWindow)Window.FromName("LogisticsTrackfastWindow");
            if (win != null)
            {
                win.Init(param);
                win.ShowWindow(1);
                return win;
            }

            var window = owner.MakeWindow<LogisticsTrackfastWindow, LogisticsTrackParams>(null, param);
            return window;
        }
    }

    [Window(View = "sales/trade_query/logistics_information_track.html", Title = "物流信息查询", Width = 450, Height = 700)]
    class LogisticsTrackfastWindow : BaseWindow<LogisticsTrackParams>
    {
        /// <summary>
        /// Result codes of jdProcess: CANCEL means no synced trace exists, SUCCESS means the trace
        /// table was bound, and UNOPEN means the lookup threw.
        /// </summary>
        const int CANCEL = 0;
        const int SUCCESS = 1;
        const int UNOPEN = -1;

        public int jdProcess(string ln, int logisticsId)
        {
            try
            {
                // The server returns a JSON string; a failure in the call, the parse, the casts or
                // the trace_id conversion lands in the catch block.
                IDictionary result = (IDictionary)fastJSON.JSON.Parse((string)DB.Call("statistic.GoodsSendStatistic.getLogisticsNoInClue", ln, logisticsId));
                if (result.Contains("ln"))
                {
                    //有同步信息
                    Q("#web1").SetStyleAttr("width", "0");
                    Q("#web1").SetStyleAttr("height", "0");
                    int trace_id = Convert.ToInt32(result["trace_id"]);
                    // The table is attached to the detail query before being bound with the trace
                    // id.
                    Q("#logistics_trace_tab").Xcall("attach", "statistic.GoodsSendStatistic.getLogisticsDetail");
                    Q("#logistics_trace_tab").DbBind("statistic.GoodsSendStatistic.getLogisticsDetail", trace_id);
                    return SUCCESS;
                }
                else
                {
                    return CANCEL;
                }
            }
            catch (Exception e)
            {
                Alert(e.Message);
                return UNOPEN;
            }
        }

        public void Init(LogisticsTrackParams param)
        {
            string logisticsNo = string.Empty;
            if (param.type == 0)
            {
                logisticsNo = param.logisticsNo;
                // A synced trace ends Init here; a failed lookup closes the window after the alert
                // has been shown.
                int ret = jdProcess(logisticsNo, param.logisticsId);
                if (ret != CANCEL)
                {
                    if (ret == UNOPEN)
                    {
                        EndDialog(1);
                    }
                    return;
                }
                // Taken before the type lookup so that the browser control is navigated after the
                // trace table is hidden.
                dynamic aq = AxCtrl("#web1");
                int logiType = (int)DB.Call("setting.Logistics.getLogisticsTypeById", param.logisticsId, param.logisticsNo);

                Q("#logistics_trace_tab").SetStyleAttr("display", "none");
                // Each query value is escaped, and null values are sent as empty strings.
                var url = $"https://api.logistics-help.example/client_help/v2-new/express/express_one_hundred.php?logistics_type={logiType}&logistics_no={Uri.EscapeDataString(logisticsNo ?? string.Empty)}&sid={Uri.EscapeDataString(Session.SID() ?? string.Empty)}&phone={Uri.EscapeDataString(param.phone ?? string.Empty)}";
                aq.Navigate(url);
            }
            else
            {
                logisticsNo = param.logisticsNo;
                // Same lookup as the type-0 branch; only the CANCEL result falls through to the
                // table query.
                int ret = jdProcess(logisticsNo, param.logisticsId);
                if (ret != CANCEL)
                {
                    if (ret == UNOPEN)
                    {
                        EndDialog(1);
                    }
                    return;
                }

                Q("#web1").SetStyleAttr("display", "none");

                // Binds the trace table by logistics number and id, with the browser control
                // hidden.
                Q("#logistics_trace_tab").DbBind("statistic.GoodsSendStatistic.getLogisticsDetailByLogisticsNo", param.logisticsNo, param.logisticsId);
            }
        }

        protected override void OnLoad()
        {
            // The window's first load uses the same path as a reuse through OpenNewWindow.Show.
            Init(args);
        }

        [KeyUp("body")]
        void OnKeyUp(Element e, KeyArguments evt)
        {
            // Pressing Esc closes the window with result 1.
            if (evt.KeyCode == 27) // Esc
            {
                EndDialog(1);
            }
        }
    }
}
