/*
 * Shows a paged list of message card notice records and lets the user resend failed ones.
 * Searching binds the list to the record query using the filter bar's [qp] fields. Changing the
 * notice scene reloads the shop selector. Resend checks every checked row first, then hands the
 * record ids and the scene to a modal dialog, and refreshes the list when that dialog returns OK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using LorreZo.Service;
using Htmlayout;
using fastJSON;

namespace LorreZo.Control
{
    [Window(View = "crm/card_notice/message_card_notice_record.html", Title = "消息卡片通知记录", Width = 960, Height = 640, Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME)]
    class MsgCardNoticeRecordWindow : BaseWindow<object>
    {
        public MsgCardNoticeRecordWindow()
        {
            
        }

        protected override void OnLoad()
        {            
            DateTime now = Session.Now;

            var dataList = Q("#message_card_record_list");
            dataList.Xcall("attach", "crm.cardnotice.MsgCardNoticeRecord.query");
        }


        [Click("#btn_search")]
        private void OnClickSearch()
        {

            using (DB.Protect(true, 180000))
            {
                var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
                var recordList = Q("#message_card_record_list");
                // The query runs inside DB.Protect with a 180000 value, so the paged bind happens
                // under that protection scope.
                recordList.DbPageBind("crm.cardnotice.MsgCardNoticeRecord.query", queryParams);
            }

        }

        [SelectChanged("[qp=notice_scene]")]
        private void OnSelectChange(Element e)
        {
            // Changing the scene reloads the shop options for that scene and clears the shop
            // choice, so a shop from the previous scene is not left selected.
            int NoticeScene = Q("[qp=notice_scene]").IntegerValue;
            Q("[qp=shop_id]").DbBindSelect("setting.strategy.MsgCardNotice.getNoticeShopAll", NoticeScene);
            Q("[qp=shop_id]").SetValue("");
        }

        [Click("#btn_resend")]
        private void OnclickReSend()
        {
            List<Element> selectRows = A("#message_card_record_list > tr:checked");
            if (selectRows == null || selectRows.Count == 0)
            {
                Alert("请选中要发送的列");
                return;
            }
            var recordIds = new List<int>();
            int errorCount = 0;
            string closeShop = String.Empty; 
            selectRows.ForEach(element =>
            {
                // Every checked row's id is collected. Any row whose send_status is not 失败 makes
                // the whole resend stop, and rows with is_disabled set to 1 add their shop id to
                // the blocked-shop message.
                recordIds.Add(element.RecId());
                if (element.Field("send_status").StringValue != "失败")
                {
                    errorCount += 1;
                }
                int flag = element.GetData("is_disabled", 0);
                if (flag == 1)
                {
                    var shopId = element.Field("shop_id").StringValue;
                    // Shop ids are stored wrapped in commas so Contains matches a whole id and
                    // adds it only once: shops 7, 7 and 12 give ",7,,12,".
                    if (!closeShop.Contains("," + shopId + ","))
                    {
                        closeShop = closeShop + "," + shopId + ",";
                    }
                }
            });

            // Status is checked before shop permission, so a batch that fails both checks shows
            // only the status message.
            if (errorCount > 0)
            {
                Alert("只有发送状态为失败的订单才可以进行重新发送"); 
                return;
            }

            if(closeShop.Length > 0)
            {
                Alert(closeShop.TrimStart(',') + "权限关闭，无法重新发送"); 
                return; 
            }

            int noticeScene =  Q("[qp=notice_scene]").IntegerValue;
            var tempalte = new CardErrorRecordParams
            {
                recordIds = recordIds,
                noticeScene = noticeScene
            };
            // The list is refreshed only when the dialog returns OK.
            var result = this.DoModal<CardErrorRecordWindow, CardErrorRecordParams>(null,tempalte);
            if (result == IDOK)
            {
                var recordList = Q("#message_card_record_list");
                recordList.DbRefresh();
            }
        }
    }
}
