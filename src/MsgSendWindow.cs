#region 文件信息
/**********************************************************
* 创建日期：2015年7月7日 10:31:08
* 功能说明：发送短信
*
*************************************************************/
#endregion
using Htmlayout;
using System;
using System.Collections;
using LorreZo.Model;
using System.Collections.Generic;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(
        Title = "短信发送",
        Style = Style.WS_OVERLAPPED,
        View = "crm/marketing/msg_send.html",
        Width = 900,
        Height = 600
    )]
    class MsgSendWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Holds the #customer receiver table named in the Bind attribute; the double-click handler
        /// removes rows through it, and OnSend reads the remaining row ids from it when sending to
        /// customers.
        /// </summary>
        [Bind("#customer")]
        private Element customerList;

        /// <summary>
        /// Set only by OnSend when the trade send reports failures, so OnUnload can close the error
        /// list together with this window.
        /// </summary>
        private Window errorWin = null;

        public MsgSendWindow()
        {
        }

        /// <summary>
        /// The "type" argument picks the mode: 2 sends to trades, reading "tradeIds", and any other
        /// value sends to customers, reading "customerIds". The ids are then turned into receiver
        /// rows in the #customer table, and the number of rows with a mobile is shown.
        /// </summary>
        protected override void OnLoad()
        {
            List<int> reveiver = new List<int>();//需转换成手机号的集合
            if (args["type"].ToInteger() == 2)   //特殊发送页面
            {
                // Only trade mode offers a template list; the trailing 0 is passed unchanged to
                // the template lookup.
                Q("#sms_template").Xcall("bind_select", "setting.strategy.SmsRule.getTemplateByType", 0);
                reveiver = (List<int>)args["tradeIds"];
                // Gives the #customer table an attribute naming the service that "reveal_fuzzy"
                // uses, so masked trade data can be revealed.
                Q("#customer").SetAttr("reveal_fuzzy", "sales.TradeQuery.getUnFuzzyInfo");
            }
            else
            {
                //隐藏短信类型和模板控件
                Q("#show_ctl").SetStyleAttr("display", "none");
                Q("#show_ctl2").SetStyleAttr("display", "none");
                reveiver = (List<int>)args["customerIds"];
            }
            // If the mobile lookup throws, the error is shown and the dialog closes at once,
            // before the counters are filled in.
            try
            {
                if (args["type"].ToInteger() == 2)   //特殊发送页面
                {
                    Q("#customer").DbBind("crm.Sms.getMobileByTradeId", reveiver);
                }
                else
                {
                    Q("#customer").DbBind("crm.Sms.getMobileByCustomerId", reveiver);    //根据客户ids获取客户信息
                } 
            }
            catch (Exception ex)
            {
                ShowException(ex);
                this.EndDialog();
                return;
            }
            // The mobiles are collected only so they can be counted for #receiver_num; the list is
            // not kept after OnLoad.
            List<object> mobiles = new List<object>();     //获得其中的手机号
            this.ForEach(delegate(Element element)
            {
                // Trade rows carry the number in "receiver_mobile", while customer rows carry it
                // in "mobile", so the field name follows the same type check as above.
                if (args["type"].ToInteger() == 2)   //特殊发送页面
                {
                    string mobile = element.Field("receiver_mobile").Value.ToString();
                    if (mobile == null)
                    {
                        return; 
                    }
                    mobiles.Add(mobile);
                }
                else
                {
                    string mobile = element.Field("mobile").Value.ToString();
                    if (mobile == null)
                    {
                        return;
                    }
                    mobiles.Add(mobile);  //每行（每个客户）的手机号
                }
            }, "#customer > tr:not(.header)");
            Q("#receiver_num").SetValue(mobiles.Count);
            // The message length counter starts at 0 because the message box is empty on load.
            Q("#message_num").SetValue(0);
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog();
            }
        }

        /// <summary>
        /// 双击客户删除一行
        /// </summary>
        [DblClickTR("#customer")]
        private void OnClickDelCustomer()
        {
            if (!Confirm("确定删除所选客户？"))
            {
                return;
            }
            // Every checked row is destroyed, but the receiver count drops by exactly one however
            // many rows were removed.
            customerList.A(":root > tr:checked")
                .ForEach(delegate(Element e)
                {
                    e.Destroy(true, true);
                });
            Q("#receiver_num").SetValue(Q("#receiver_num").Value.ToInteger() - 1);
        }

        /// <summary>
        /// 短信模板内容
        /// </summary>
        [SelectChanged("#sms_template")]
        void OnSelectChange()
        {
            // The message is cleared first, so a failed lookup or a switch to "no template" never
            // leaves old text behind.
            Q("#message").SetValue(string.Empty);
            int id = Q("#sms_template").Value.ToInteger();
            // A value of -1 means no template is chosen; any other id loads that template's
            // content.
            if (id != -1)
            {
                Row row = DB.Row("setting.strategy.SmsRule.getTemplate", id);
                // Template text is made read-only so it matches the template it came from, and its
                // length goes straight into the counter.
                Q("#message").SetValue(row["content"]).SetState(ElementState.STATE_READONLY, 0);
                Q("#message_num").SetValue(row["content"].ToString().Length);
            }
            else
            {
                // With no template, the read-only state is cleared so the user can type a free
                // message.
                Q("#message").SetValue(string.Empty).SetState(0, ElementState.STATE_READONLY);
            }
        }

        /// <summary>
        /// Runs on losing focus, not on each keystroke, so the counter only updates when the user
        /// leaves the message box.
        /// </summary>
        [LostFocus("#message")]
        void OnChange()
        {
            string str = Q("#message").StringValue;
            Q("#message_num").SetValue(str.Length);
        }

        /// <summary>
        /// 发送按钮
        /// </summary>
        [Click("#btn_send")]
        void OnSend()
        {
            string msg = Q("#message").Value.ToString();

            // The length checks run on the text shown in the box, before any template handling
            // below. For example, 1024 characters are rejected, and 1023 pass.
            if (msg.Length == 0)
            {
                Alert("短信内容不能为空！");
                return;
            }
            if (msg.Length > 1023)
            {
                Alert("短信长度不能超过1023个字");
                return;
            }
            int msg_template = Q("#sms_template").IntegerValue;
            // When a template is chosen, the text is sent as empty and only the template id
            // identifies the content.
            if (msg_template > 0)
            {
                msg = string.Empty;
            }
            int sms_sign = Q("#sms_sign").IntegerValue;

            if (args["type"].ToInteger() == 2) //订单的
            {
                List<int> reveiver = (List<int>)args["tradeIds"];
                // Returns the failed trades; an empty list means every trade was sent, and the
                // dialog then closes.
                IList errorRecords = (IList)DB.Call("crm.Sms.smsForTrades", reveiver, msg, msg_template,sms_sign);
                if (errorRecords.Count > 0)
                {
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "短信发送失败列表",
                        Key = "order_id",
                        Head = new TupleList
                        {
                            {"order_no", "订单编号"},
                            {"error", "错误原因"}
                        },
                        Rows = errorRecords
                    });
                }
                else
                {
                    Alert("短信发送成功！");
                    this.EndDialog();
                }
            }
            else
            {
                // In customer mode the ids come from the rows still in the table, so rows deleted
                // by double-click are left out; only the ids and the text are passed, without
                // template or sign.
                List<int> reveiver = customerList.AllRowsId();
                DB.Row("crm.Sms.smsForCustomers", reveiver, msg);
                Alert("短信发送成功！");
                this.EndDialog();
            }
        }
    }
}
