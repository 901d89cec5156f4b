/*
 * Lets the user re-plan the planned ship times of periodic-delivery trades, loaded either from a
 * list of trade ids or from a refresh task, and then save the changed times. Each row holds its
 * current time (delay_to_time), an editable new time (to_delay_to_time) and interval_days, which
 * is the whole days from the previous row's new time to its own. Shifting by days or months,
 * copying the current times, editing a new time and editing an interval all write new times. They
 * then recompute the intervals of the touched rows and of the rows just below them. Save sends
 * only the rows whose new time changed and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;


namespace LorreZo.Control
{
    /// <summary>
    /// Arguments for TradeModifyDeliverTimeWindow, which picks its trade query from whether
    /// TradeIds has any entries.
    /// </summary>
    class TradePeriodModifyParams
    {
        /// <summary>
        /// When non-null and non-empty, these trades are loaded and the first id is highlighted;
        /// otherwise TaskId selects the trades.
        /// </summary>
        public List<int> TradeIds;
        public int TaskId;
        /// <summary>
        /// Passed to the trade-id query together with TradeIds, and unused when loading by task.
        /// </summary>
        public int Type;
        public System.Collections.IList ErrorList;
        /// <summary>
        /// Also decides in Save whether the checkbox value is read at all; when false,
        /// autoToPreOrder stays false.
        /// </summary>
        public bool AutoToPreOrder;//是否显示加入预售订阅复选框
    }

    [Htmlayout.Window(View = "sales/trade_period/trade_modify_deliver_time.html", Title = "修改周期送计划发货时间",
        Style = Htmlayout.Style.WS_THICKFRAME | Htmlayout.Style.WS_POPUP | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CAPTION | Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_MAXIMIZEBOX,
        Width = 900, Height = 600)]
    class TradeModifyDeliverTimeWindow : BaseWindow<TradePeriodModifyParams>
    {
        /// <summary>
        /// 0 applies the shift to every row and 1 only to checked rows; it starts at 0 when the
        /// window opens and is changed by OnClickApply.
        /// </summary>
        int applyType;

        /// <summary>
        /// UID of the interval_days cell edited last; OnApply looks it up to get the value to copy
        /// to other rows.
        /// </summary>
        uint lastChangeUid;

        /// <summary>
        /// Read from configuration on load; when true, Save always asks whether to release reserved
        /// stock.
        /// </summary>
        bool openPreSellMode;

        [Htmlayout.Bind("#trade_list")]
        Htmlayout.Element tradeList;

        /// <summary>
        /// If binding throws or returns no rows, an alert is shown and the dialog ends with 1
        /// before any further setup.
        /// </summary>
        protected override void OnLoad()
        {
            int btn_checked_id = 0;
            try
            {
                if (args.TradeIds != null && args.TradeIds.Count > 0)
                {
                    btn_checked_id = args.TradeIds[0];
                    tradeList.DbBind("sales.TradePeriodDelivery.queryForChangeDeliverTime", args.TradeIds, args.Type);
                }
                else
                {
                    tradeList.DbBind("sales.TradePeriodDelivery.querySameGroupTradeByTask", args.TaskId);
                }
             }
            catch (Exception ex)
            {
                Alert(ex.Message);
                EndDialog(1);
                return;
            }

            if (tradeList.RowCount() == 0)
            {
                Alert("未找到符合条件的订单");
                EndDialog(1);
                return;
            }

            // Attaches the order-detail adapter to the detail tab before any row is clicked;
            // OnBindTab later binds it to a specific trade.
            Q("#trade_order_detail").Xcall("attach", "sales.TradePeriodDelivery.queryOrdersAdapter");
            
            tradeList.ForEach((Htmlayout.Element tr) =>
            {
                // A comma in goods_group marks a trade that spans several goods groups, and such
                // rows are shown in red.
                if (tr.Field("goods_group").StringValue.Contains(","))
                {
                    tr.SetStyleAttr("color", "red");
                }
            }, "tr:not(.header)");
            // btn_checked_id is only positive when trades were passed by id, so args.TradeIds is
            // non-null inside this block.
            if (btn_checked_id > 0)
            {
                var tr = Q(string.Format("#trade_list > tr[rec_id={0}]", btn_checked_id));
                if (tr != null)
                {
                    tr.SetStyleAttr("color", "blue");
                    // With a single requested trade, its row is swapped into the first data
                    // position, so the requested trade's dates head the chain of intervals.
                    if (args.TradeIds.Count == 1 && tr.Index != 1)
                    {
                        tr.Swap(tradeList.Child(1));
                    }
                }
            }
            Q("#day_or_month").SetValue(LDB.Cfg.Get("trade_period_refresh_time_day_or_month", 0), true);
            // applyType is still 0 here, so the delay button shows the "all rows" option's label
            // and that option is hidden.
            LoadApplyType();

            //第一行不允许修改间隔天数
            if (tradeList.RowCount() >= 1)
            {
                // The first row has no previous row to measure from, so its interval stays
                // read-only.
                tradeList.Child(1).Field("interval_days").SetState(ElementState.STATE_DISABLED);
            }

            if (args.AutoToPreOrder)
            {
                Q("#auto_to_preorder").SetStyleAttr("display", "block", true);
            }

            openPreSellMode = DB.Cfg.Get("sales_presell_mode", false);

            this.Maximize();
        }

        /// <summary>
        /// Copies the label of the option whose btn_apply_type matches applyType onto #btn_delay,
        /// stores the type in select_type and hides that option, so the drop-down lists only the
        /// other choices.
        /// </summary>
        private void LoadApplyType()
        {
            Q("#btn_delay").SetText(Q(string.Format("option[btn_apply_type={0}]", applyType)).GetText(), true)
                                   .SetAttr("select_type", applyType, true);
            Q(string.Format("option[btn_apply_type={0}]", applyType)).SetStyleAttr("display", "none", true);
        }

        [Htmlayout.ClickTR("#trade_list")]
        private void OnSelectOrder()
        {
            var el = Q("#trade_list > tr:checked");
            if (el == null)
            {
                return;
            }
            // Binds the bottom tabs to the checked row's trade id; OnBindTab handles only the
            // order-detail tab.
            this.BindTab("#bottom_tabs", OnBindTab, el.RecId());
        }

        private void OnBindTab(string name, Htmlayout.Element el, int tradeId)
        {
            switch (name)
            {
                case "trade_order_detail":
                    el.Q("#trade_order_detail").DbBind("sales.TradePeriodDelivery.queryOrdersAdapter", tradeId);
                    break;
            }
        }

        #region 应用于
        [Htmlayout.MouseClick("[btn_apply_type]")]
        private void OnClickApply(Htmlayout.Element e)
        {
            // All options are shown again before LoadApplyType hides the new choice, so exactly
            // one option is hidden at a time; the choice is also saved and the shift re-run at
            // once.
            applyType = e.Attr("btn_apply_type").ToInteger();
            A("[btn_apply_type]").ForEach((Htmlayout.Element o)=>{ o.SetStyleAttr("display", "block", true); });
            LDB.Cfg.Set("trade_modify_deliver_time_apply_type", applyType);
            LoadApplyType();
            OnClickDelay();
        }
        #endregion

        #region 刷新顺延时间
        [Htmlayout.SelectChanged("#day_or_month")]
        private void OnChgDayOrMonth()
        {
            // Remembers the day/month choice for the next time the window opens, then re-applies
            // the shift in the new unit.
            LDB.Cfg["trade_period_refresh_time_day_or_month"] = Q("#day_or_month").IntegerValue;//记住上次次的设定
            OnClickDelay();
        }


        [Htmlayout.LostFocus("#delay_days")]
        private void OnChgDelayDays()
        {
            OnClickDelay();
        }

        [Htmlayout.Click("#btn_delay")]
        private void OnClickDelay()
        {
            switch (applyType)
            {
                case 0:
                    RefreshByDelayDays("#trade_list>tr:not(.header)");
                    break;
                case 1:
                    RefreshChecked();
                    break;
            }
        }
        //刷新选定行
        private void RefreshChecked()
        {
            string selector = "#trade_list>tr:checked:not(.header)";
            // Shifting checked rows needs at least one checked data row, otherwise only a prompt
            // is shown.
            if (Q(selector) == null)
            {
                Alert("请选择订单");
                return;
            }
            RefreshByDelayDays(selector);
        }
        //刷新顺延时间
        private void RefreshByDelayDays(string selector)
        {
            int dateType = Q("#day_or_month").IntegerValue;
            int days = Q("#delay_days").IntegerValue;

            tradeList.ForEach((Htmlayout.Element tr) =>
            {
                var delay_to_time = tr.Field("delay_to_time").StringValue;

                if (CheckZeroDate(delay_to_time))
                {
                    return;
                }
                var time_old = Convert.ToDateTime(delay_to_time);

                if (dateType == 0)
                {
                    tr.Field("to_delay_to_time").SetValue(time_old.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss"), true);
                }
                else
                {
                    tr.Field("to_delay_to_time").SetValue(time_old.AddMonths(days).ToString("yyyy-MM-dd HH:mm:ss"), true);
                }
            }, selector);

            // New times changed, so the intervals of these rows and of the rows below them must
            // follow.
            RefreshIntervalDays(selector);
        }
        //刷新间隔天数
        private void RefreshIntervalDays(string selector)
        {
            int count = tradeList.RowCount();
            if (count == 0) return;
            // Sized count + 1 so that positions 1..count, and index + 1 of the last row, are
            // valid.
            bool[] refreshed = new bool[count + 1];

            tradeList.ForEach((Htmlayout.Element tr) =>
            {
                int index = tr.Index;
                if (index > 1 && !refreshed[index])
                {
                    RefreshOneIntervalDays(tr, tradeList.Child(index - 1));
                    refreshed[index] = true;
                }
                if (index < count && !refreshed[index + 1])
                {
                    RefreshOneIntervalDays(tradeList.Child(index + 1), tr);
                    refreshed[index + 1] = true;
                }
            }, selector);
        }
        //刷新单行
        private void RefreshOneIntervalDays(Htmlayout.Element tr, Htmlayout.Element lastTr)
        {
            var timeOld = lastTr.Field("to_delay_to_time").StringValue;
            if (CheckZeroDate(timeOld))
            {
                return;
            }

            var timeNew = tr.Field("to_delay_to_time").StringValue;
            if (CheckZeroDate(timeNew))
            {
                return;
            }

            // TimeSpan.Days truncates, so 36 hours gives 1, and a new time earlier than the
            // previous row's gives a negative interval.
            var days = (Convert.ToDateTime(timeNew) - Convert.ToDateTime(timeOld)).Days;
            tr.Field("interval_days").SetValue(days, true);
        }
        //修改间隔天数
        [Htmlayout.EditValueChanged("[field='interval_days']")]
        private void OnChgIntervalDays(Htmlayout.Element td)
        {
            // Recorded before any early return, so OnApply can reuse this cell's value even when
            // its date could not be recomputed.
            lastChangeUid = td.UID;
            int days = td.IntegerValue;

            var tr = td.SelectParent("tr");
            int index = tr.Index;
            // The first row has no predecessor; its interval is disabled on load and skipped by
            // OnApply.
            if (index <= 1) return;

            var last_time = tradeList.Child(index - 1).Field("to_delay_to_time").StringValue;
            if (CheckZeroDate(last_time))
            {
                return;
            }

            // This row's new time is rebuilt as the previous row's new time plus the interval, and
            // only the next row's interval is then updated, not its date. For example, a previous
            // time of day D and an interval of 7 gives D+7.
            tr.Field("to_delay_to_time").SetValue(Convert.ToDateTime(last_time).AddDays(days).ToString("yyyy-MM-dd HH:mm:ss"), true);
            if (index < tradeList.RowCount())
            {
                RefreshOneIntervalDays(tradeList.Child(index + 1), tr);
            }
        }

        //判断是否为空日期
        private bool CheckZeroDate(string time)
        {
            return time == string.Empty || time == "0000-00-00 00:00:00";
        }


        [Htmlayout.Click("#btn_copy")]
        private void CopyDelayToTime()
        {
            string selector = "#trade_list>tr:checked:not(.header)";
            if (Q(selector) == null)
            {
                Alert("请选择订单");
                return;
            }
            tradeList.ForEach((Htmlayout.Element tr) =>
            {
                // Resets each checked row's new time to its current time, undoing any shift for
                // those rows.
                tr.Field("to_delay_to_time").SetValue(tr.Field("delay_to_time").StringValue, true);
            }, selector);

            RefreshIntervalDays(selector);
        }

        [Htmlayout.LostFocus("[field='to_delay_to_time']")]
        private void OnChangedTime()
        {
            // Runs for any new-time cell, but only the checked rows and their next rows get their
            // intervals recomputed.
            RefreshIntervalDays("#trade_list>tr:checked:not(.header)");
        }


        #endregion

        #region 应用全部天数
        [Htmlayout.Click("#btn_apply_all")]
        private void ApplyAll()
        {
            OnApply("#trade_list>tr:not(.header)");
        }
        //根据选中行应用
        [Htmlayout.MouseClick("#btn_apply_checked")]
        private void ApplyChecked()
        {
            string selector = "#trade_list>tr:checked:not(.header)";
            if (Q(selector) == null)
            {
                Alert("请选择订单");
                return;
            }
            OnApply(selector);
        }

        /// <summary>
        /// Copies the value of the last edited interval cell to every matched row except the first,
        /// and re-runs the interval edit on each row. Each row's new time is built from the row
        /// above as it stands at that moment, so earlier rows' changes carry down the list. Nothing
        /// happens if no interval cell was edited or that cell no longer exists.
        /// </summary>
        private void OnApply(string selector)
        {
            var el = Htmlayout.Element.ElementByUID(Hwnd(true), lastChangeUid);
            if (el == null)
            {
                return;
            }
            var field = el.Attr("field");
            var val = el.Value;
            if (field != "interval_days")
            {
                return;
            }
            tradeList.ForEach((Htmlayout.Element tr) =>
            {
                if (tr.Index == 1)
                {
                    return;
                }
                var td = tr.Field("interval_days");
                td.SetValue(val, true);
                // This also resets lastChangeUid to the current cell, which holds the same value,
                // so a later apply behaves the same way.
                OnChgIntervalDays(td);
            }, selector);
        }
        #endregion

        [Htmlayout.Click("#btn_save")]
        private void Save()
        {
            bool autoToPreOrder = false;
            if (args.AutoToPreOrder)
            {
                autoToPreOrder = Q("#auto_to_preorder").BoolValue;
            }

            bool releaseReservedQty = false;
            // The question about releasing reserved stock is skipped only when presell mode is off
            // and the trades are moved to pre-order.
            if (openPreSellMode || !autoToPreOrder)
            {
                releaseReservedQty = Confirm("是否释放订单的占用库存?");
            }

            var tradeInfoList = new List<Dictionary<string, object>>();
            tradeList.ForEach((Htmlayout.Element tr) =>
            {
                var old_time = tr.Field("delay_to_time").StringValue;
                var new_time = tr.Field("to_delay_to_time").StringValue;
                // Unchanged rows are not sent, so a save without any edits sends an empty list.
                if (old_time == new_time)
                {
                    return;
                }
                // A zero new time is ignored for a trade that had no time before, and otherwise
                // aborts the save. The exception is thrown before DB.Call, so nothing is written.
                if (new_time == "0000-00-00 00:00:00")
                {
                    if (old_time == string.Empty)
                    {
                        return;
                    }
                    else
                    {
                        throw new Htmlayout.AlertException("请填写有效计划发货时间");
                    }
                }

                tradeInfoList.Add(new Dictionary<string, object> { 
                    {"trade_id", tr.RecId()},
                    {"trade_no", tr.Field("trade_no").StringValue},
                    {"delay_to_time", new_time}
                });

            }, "tr:not(.header)");

            // All changed rows go to the server in one call; the dialog then closes with 1, which
            // the task window treats as a reason to refresh its list.
            DB.Call("sales.TradePeriodDelivery.chgPeriodDeliverTime", args.TaskId, tradeInfoList, releaseReservedQty, autoToPreOrder);

             EndDialog(1);
        }
    }
}
