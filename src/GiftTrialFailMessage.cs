/*
 * Lists why a gift trial failed. args["fail_message"] maps each rule type name to its failure
 * message, and each pair becomes a cloned template row in #fail_message_list.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Htmlayout;

using LorreZo.Model;

using fastJSON;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/gift_trial_fail_message.html", Title = "赠品试算失败原因",
            Style = Style.WS_VISIBLE | Style.WS_CLIPCHILDREN,
            Width = 800, Height = 600)]
    class GiftTrialFailMessage : BaseWindow<Dictionary<string, Object>>
    {
        public GiftTrialFailMessage()
            : base()
        {
        }

        protected override void OnLoad()
        {
            Element el = Q("#fail_message_list_temp > tr");
            IDictionary<string, object> failMessage = (IDictionary<string, object>)args["fail_message"];
            // Rows follow the dictionary's enumeration order, and values are shown through
            // ToString, so a null message throws.
            foreach (KeyValuePair<string, object> kvp in failMessage)
            {
                Dictionary<string, Object> row =  Q("#fail_message_list").Fields(true, "rule_type_name", "fail_message");
                Element e = el.Clone();
                Q("#fail_message_list").Append(e);
                // 策略类型名称
                e.Field("rule_type_name").SetValue(kvp.Key.ToString());
                // 失败原因
                e.Field("fail_message").SetValue(kvp.Value.ToString());
            }
        }
    }
}
