/*
 * Edits one order-pool filter condition that belongs to a session. The params class carries ids
 * and settings from the parent window into this dialog and into the queue window. Load binds an
 * existing condition only for a positive RecId and presets time_type from TimeType. Save runs a
 * chain of checks: shops chosen, queue size within a configured cap, start and end set, end not
 * before start or now, and a span of at most 24 hours. It then sends the inputs with rec_id and
 * time_id to one insert-or-update call.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using System.Web;
using LorreZo.Service;
using CommonUtil;
using fastJSON;

namespace LorreZo.Control
{
    /**
     * 
     * 订单池配置
     */
    public class GiftPreCountRuleTradeConditionEditParams
    {
        /// <summary>
        /// Id of the condition. At 0 the edit dialog skips loading, and save sends 0 as rec_id.
        /// </summary>
        public int RecId;
        /// <summary>
        /// Id of the owning session, passed through on save as time_id.
        /// </summary>
        public int TimeId;
        public int TimeType;

        /// <summary>
        /// The queue window reads this: 0 hides its manual confirm button.
        /// </summary>
        public int ManualCheck;

        /// <summary>
        /// The target queue size that the queue window shows and compares against the current
        /// count.
        /// </summary>
        public int MaxTradeCount;
    }

    [Htmlayout.Window(View = "setting/strategy/gift_pre/gift_pre_count_rule_trade_condition_edit.html", Title = "筛选订单池配置",
        Style = Style.WS_MAXIMIZEBOX, Width = 642, Height = 365)]
    class GiftPreCountRuleTradeConditionEditWindow : BaseWindow<GiftPreCountRuleTradeConditionEditParams>
    {
        protected override void OnLoad()
        {
            if (args.RecId > 0)
            {
                Q("#condition_info").DbBind("setting.strategy.PreGift.getTradeCondition", args.RecId);
            }
            Q("[field='time_type']").SetValue(args.TimeType);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!this.Validate())
            {
                return;
            }
            Dictionary<String, Object> inputs = Q("#condition_info").Inputs("[field]:not([not_update]):not([not_insert])");
            // The cast assumes the shop field yields an int array. Any other type throws
            // InvalidCastException, and a missing key throws KeyNotFoundException.
            int[] defaultPlatformIds = (Int32[])inputs["shop_list"];
            if (defaultPlatformIds == null || defaultPlatformIds.Length == 0)
            {
                this.Alert("请选择店铺！", false, "云枢ERP旗舰版");
                return;
            }
            // The cap comes from config and falls back to 15000. A count of 0 or above the cap is
            // rejected. For example, 20000 fails under the default cap, and 15000 passes.
            int order_max_limit = DB.Cfg.Get("pre_gift_max_one_trade_condition_count", 15000);
            if (order_max_limit < Q("#max_trade_count").IntegerValue || Q("#max_trade_count").IntegerValue == 0)
            {
                this.Alert("执行前N策略排队订单数量需大于0/不能大于！" + order_max_limit, false, "云枢ERP旗舰版");
                return;
            }
            if (inputs["start_time"].ToString().Equals("0000-00-00 00:00:00") || inputs["end_time"].ToString().Equals("0000-00-00 00:00:00"))
            {
                this.Alert("请录入开始时间/结束时间", false, "云枢ERP旗舰版");
                return;
            }
            DateTime startTime = Convert.ToDateTime(inputs["start_time"]);
            DateTime endTime = Convert.ToDateTime(inputs["end_time"]);
            DateTime nowTime = Session.Now; //今天时间,
            // Equal start and end times pass. An end earlier than now fails even when the start is
            // valid.
            if (endTime < startTime || endTime < nowTime)
            {
                this.Alert("开始时间要小于结束时间/结束时间需要比现在大！", false, "云枢ERP旗舰版");
                return;
            }

            // The span is measured in ticks. For example, 08:00 to 09:00 the next day gives 25
            // hours and is rejected, while exactly 24 hours passes.
            TimeSpan intervalTime = new TimeSpan(endTime.Ticks - startTime.Ticks);
            if(intervalTime.TotalHours>24)
            {
                this.Alert("开始和结束时间不能超过24小时", false, "云枢ERP旗舰版");
                return;
            }
            try
            {
                inputs.Add("rec_id", args.RecId);
                inputs.Add("time_id", args.TimeId);
                DB.Call("setting.strategy.PreGift.insertOrUpdateTradeCondition", inputs);
                this.Alert("保存成功", false, "云枢ERP旗舰版");
            }
            catch (Exception ex)
            {

                throw ex;
            }
            this.EndDialog(IDOK);
        }
    }
}
