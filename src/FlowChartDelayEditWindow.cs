/*
 * Shows a popup dialog that creates or edits one scheduled-activation record for a strategy.
 * OnLoad fills the version list from the database, sets the date to the current time and selects
 * the passed strategy id. When EditRecId is nonzero, OnLoad then overwrites those defaults with
 * the stored record. OnSave validates, then either updates that record or adds a new one, and
 * closes with IDOK. FlowChartDelayParam carries the mode and ids from the calling window.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    public class FlowChartDelayParam
    {
        /// <summary>
        /// A value of 1 sets the "new" title and 2 sets the "edit" title; any other value keeps the
        /// title from the Window attribute.
        /// </summary>
        public int Type;
        public string StrategyCodeS;
        /// <summary>
        /// Zero means a new record; any other value is the id that OnLoad loads and that OnSave
        /// updates instead of adding.
        /// </summary>
        public int EditRecId;
        public int StrategyId;
    }
    [Htmlayout.Window(View = "setting/flow_chart_delay_edit.html",
                      Title = "新建定时启用",
                      Style = Htmlayout.Style.WS_POPUPWINDOW |
                              Htmlayout.Style.WS_TABSTOP |
                              Htmlayout.Style.WS_CAPTION |
                              Htmlayout.Style.WS_DLGFRAME |
                              Htmlayout.Style.WS_BORDER |
                              Htmlayout.Style.WS_MINIMIZEBOX,
                      Width = 581, Height = 260)]
    internal class FlowChartDelayEditWindow: BaseWindow<FlowChartDelayParam>
    {
        override protected void OnLoad()
        {
            Q("#flow_list").DbBindSelect("setting.strategy.Strategy.getVersionList", args.StrategyCodeS);
            if (args != null)
            {
                DateTime dt = DateTime.Now;

                // Formats the time as a 24-hour date with seconds; the same text is also stored in
                // the defval attribute.
                string defaultDate = dt.ToString("yyyy-MM-dd HH:mm:ss");
                Q("#date").SetValue(defaultDate, true).SetAttr("defval", defaultDate, true);
                Q("#flow_list").SetValue(args.StrategyId, true);
                if (args.Type == 1)
                {
                    this.SetTitle("新建定时启用");
                }
                else if (args.Type == 2)
                {
                    this.SetTitle("修改定时启用");
                }
                // This runs after the defaults, so the stored strategy_id, active_date and
                // delay_strategy_no replace them, with 0 or empty as the fallback values passed to
                // GetValue.
                if (args.EditRecId != 0)
                {
                    IDictionary<string, object> rec = (IDictionary<string, object>)DB.Call("setting.strategy.Strategy.getDelayStrageInfo", args.EditRecId);
                    Q("#flow_list").SetValue(rec.GetValue("strategy_id", 0), true);
                    Q("#date").SetValue(rec.GetValue("active_date", string.Empty), true);
                    Q("#strategy_no").SetValue(rec.GetValue("delay_strategy_no", string.Empty), true);
                }
            }
        }
        [Htmlayout.Click("#btn_save")]
        private void OnSave() 
        {
            if (!Validate())
            {
                return;
            }
            int Id = Q("#flow_list").IntegerValue;
            string Date = Q("#date").StringValue;
            string No = Q("#strategy_no").StringValue;
            // Uses the same EditRecId test as OnLoad: update passes the record id, while add
            // passes StrategyCodeS instead.
            if (args.EditRecId != 0)
            {
                var p = DB.Call("setting.strategy.Strategy.updateDelayStrage", args.EditRecId, Id, Date, No);
                Alert("修改成功");
            }
            else
            {
                var p = DB.Call("setting.strategy.Strategy.addDelayStrage", Id, Date, args.StrategyCodeS, No);
                Alert("添加成功");
            }
            // IDOK is what makes the list window refresh its rows.
            this.EndDialog(Window.IDOK);
        }
    }
}
