#region 文件信息
/**********************************************************
* 创建日期：2015年7月7日 10:31:08
*
*************************************************************/
#endregion
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [WindowAttribute(
        Title = "短信发送查询",
        Style = Style.WS_OVERLAPPED,
        View = "crm/marketing/msg_send_result.html",
        Width = 900,
        Height = 600
    )]
    class SmsRecordWindow : BaseWindow<Object>
    {
        public SmsRecordWindow()
        {
        }

        protected override void OnLoad()
        {
            OnSearch();
        }

        /// <summary>
        /// 短信发送记录查询
        /// </summary>
        [Click("#btn_search")]
        private void OnSearch()
        {
            // Each search also reloads the SMS balance, so the balance shown matches the time of
            // the query.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#sms_count").SetValue((int)DB.Call("crm.Sms.getBalance"));
            Q("#msg_result").DbPageBind("crm.marketingcenter.SmsSendRecord.query", param);        
        }

        /// <summary>
        /// 取消短信
        /// </summary>
        [Click("#btn_sms_record_cancel")]
        private void OnSmsRecordCancel()
        {
            // Cancelling works on every selected send record; the list is refreshed through its
            // own "refresh" call so the current query is kept.
            List<int> sendRecordId = Q("#msg_result").SelectedRowsId(false);

            if (sendRecordId.Count == 0)
            {
                Alert("请选择发送记录");
                return;
            }
            if (!Confirm("确定取消所选短信发送吗？"))
            {
                return;
            }
            DB.Exec("crm.marketingcenter.SmsSendRecord.cancel", sendRecordId);
            Q("#msg_result").Xcall("refresh"); 
        }

        /// <summary>
        /// 售后支持
        /// </summary>
        [Click("#btn_recharge")]
        private void OnClickBtnMore()
        {
           // The support address comes from the database at click time and is opened by the system
           // shell.
           string url=(string)DB.Call("oa.Notification.getAfterSalesSupportURL");
           Utils.ShellExec(url);
        }

        /// <summary>
        /// 重新发送短信
        /// </summary>
        [Command("#resend_meg")]
        private void OnCommandResend()
        {
            // Resend takes the selected records as they are; the prompt speaks of failed messages,
            // but this code does not filter the records by status.
            List<int> sendRecordId = Q("#msg_result").SelectedRowsId(false);
            if (sendRecordId.Count == 0)
            {
                Alert("请选择要重新发送的短信");
                return;
            }
             if (!Confirm("确定重新发送失败的短信吗？"))
            {
                return;
            }
            DB.Exec("crm.marketingcenter.SmsSendRecord.reSend", sendRecordId);
            Q("#msg_result").Xcall("refresh");
       }
    }
}
