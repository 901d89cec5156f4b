/*
 * Shows the records that failed to send for the given record ids and notice scene, and lets the
 * user resend them. OnLoad fills #error_list from the database. OnResend gathers the rec_id of
 * every listed row and passes them, with the same scene, to the resend call. It then reports the
 * ids that call returns as still failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{  
    class CardErrorRecordParams
    {
        public List<int> recordIds;
        /// <summary>
        /// Defaults to scene 1 when the caller leaves it unset, and is forwarded unchanged to both
        /// database calls.
        /// </summary>
        public int noticeScene = 1;
    }

    [Window(View = "crm/card_notice/card_error_record.html", Title = "发送失败错误列表", Style = Style.WS_DLGFRAME, Width = 1024, Height = 600)]
    class CardErrorRecordWindow : BaseWindow<CardErrorRecordParams>
    {
        protected override void OnLoad()
        {
            try
            {
                Q("#error_list").DbBind("crm.cardnotice.MsgCardNoticeRecord.getErrorList", args.recordIds, args.noticeScene);
            }
            catch (Exception ex)
            {
                ShowException(ex);
                // A load failure closes the dialog with IDABORT instead of leaving an empty list
                // open.
                EndDialog(IDABORT);
            }
        }

        /// <summary>
        /// 重新发送
        /// </summary>
        [Click("#btn_resend")]
        void OnResend(Element e)
        {
            Element elem = Q("#error_list");
            var listIds = new List<int>();
            foreach (Element recElem in elem.Rows())
            {
                listIds.Add(recElem.GetData("rec_id").ToInteger());
            }
            // Every listed row is resent, not only the checked ones. A null or empty result is
            // treated as all sent.
            var sendList = (IList)DB.Call("crm.cardnotice.MsgCardNoticeRecord.reSendRecord", listIds, args.noticeScene);
            if (sendList != null && sendList.Count > 0) 
            {
                string recIdStr = string.Empty;

                foreach (var rec_id in sendList) 
                {
                    // Each id gets a trailing comma, so ids 5 and 9 read "5,9," in the alert.
                    recIdStr = recIdStr + rec_id + ",";
                }
                Alert("订单" + recIdStr + "发送失败");
            }          
            else
            {
                Alert("发送成功");
            }           
            EndDialog(IDOK);
        }
    }
}
