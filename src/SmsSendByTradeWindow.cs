/*
 * Dialog that sends one SMS for the integer list passed as its argument. OnLoad fills the template
 * select and makes one database call for the receiver name, candidate mobiles and a
 * logistics-number list, which it keeps for sending. Picking a template puts its text, read-only,
 * into the message box and shows its length; picking none clears the box and makes it editable.
 * Send checks the text, its length and the chosen mobile, then makes one database call and closes
 * with result 1.
 */
using CommonUtil;
using Htmlayout;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        Title = "短信发送",
        View = "sales/trade_query/sms_send.html",
        Width = 900,
        Height = 600,
        Style = Style.WS_CHILD | Style.WS_CAPTION
    )]
    class SmsSendByTradeWindow : BaseWindow<List<int>>
    {
        private string logisticsNoList;//销售订单的logistics_no组合
        public SmsSendByTradeWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#sms_template").Xcall("bind_select", "setting.strategy.SmsRule.getTemplateByType", 0);
            var tradeInfo = (IDictionary<string, object>)DB.Call("sales.TradeQuery.getTradeForSmsAdapter",args);
            Q("#receiver_name").SetValue(tradeInfo["receiver_name"]);
            Q("#mobiles").FillOptions((IDictionary)tradeInfo["mobiles"], true);
            this.logisticsNoList = (string)tradeInfo["logistics_no_list"];
        }

        [SelectChanged("#sms_template")]
        void OnSelectChange()
        {
            Q("#message").SetValue(string.Empty);
            var template_id = Q("#sms_template").IntegerValue;
            if (template_id != -1)
            {
                var tpl = DB.Row("setting.strategy.SmsRule.getTemplate", template_id);
                // Read-only because OnSend blanks the content whenever a template id above 0 is
                // chosen, so edits here would not be sent.
                Q("#message").SetValue(tpl["content"]).SetState(ElementState.STATE_READONLY);
                Q("#message_num").SetValue(tpl["content"].ToString().Length);
            }
            else
            {
                Q("#message").SetValue(string.Empty).SetState(0, ElementState.STATE_READONLY);
            }
        }

        [LostFocus("#message")]
        void OnChange()
        {
            var content = Q("#message").StringValue;
            Q("#message_num").SetValue(content.Length);
        }

        [Click("#btn_send")]
        void OnSend()
        {
            var content = Q("#message").StringValue;
            if (string.IsNullOrEmpty(content))
            {
                Alert("短信内容不能为空！", false, "旺店通ERP旗舰版");
                return;
            }
            // This is checked before the template rule below, so a template's text must also fit
            // within 1023 characters.
            if(content.Length > 1023)
            {
                Alert("短信长度不能超过1023个字", false, "旺店通ERP旗舰版");
                return;
            }
            var sms_template = Q("#sms_template").IntegerValue;
            var revicerid = Q("#mobiles").IntegerValue;
            
            if (sms_template > 0)
            {
                content = string.Empty;
            }
            // A mobiles value of 0 means no valid number was offered.
            if(revicerid == 0)
            {
                Alert("不存在有效手机号", false, "旺店通ERP旗舰版");
                return;
            }       
            
            DB.Call("sales.TradeQuery.sendSmsByTrade", revicerid, sms_template, content, this.logisticsNoList);
            Alert("短信发送成功！", false, "旺店通ERP旗舰版");
            EndDialog(1);
        }
    }
}
