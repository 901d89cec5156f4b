/*
 * Loads and saves message-card notice settings for three scenes: 1 reissue, 2 address change, 3
 * delayed shipment. Each scene shares control names with a prefix ("", "address_", "delay_") and
 * has its own config keys. init reads the switch and content from config and the shop list from
 * the database. Switching a scene off or on resets its shop selection. OnSave writes the scenes in
 * order and stops at the first one that fails validation.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;

namespace LorreZo.Control
{
    //消息卡片通知
    [Window(View = "setting/strategy/reissue_message_card_notice.html", Title = "消息卡片通知", Style = Style.WS_OVERLAPPED, Width = 1200, Height = 300)]
    class ReissueMsgCardNoticeSettingWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            init(1, "");//补发场景
            init(2, "address_");//修改地址
            init(3, "delay_");//延迟发货
        }

        private void init(int noticeScene, string sceneName) 
        {
            string notice_open = "0";
            string send_message = string.Empty;

            // A scene number outside 1 to 3 leaves the switch at "0" and the content empty.
            switch (noticeScene)
            {
                case 1:
                    notice_open=DB.Cfg.Get("reissue_message_card_notice_open", "0");
                    // Each scene's default list matches the required ids that saveNotice adds back
                    // on save.
                    send_message = DB.Cfg.Get("reissue_message_card_notice_content", "1,2,3,4");
                    break;
                case 2:
                    notice_open = DB.Cfg.Get("update_address_message_card_notice_open", "0");
                    send_message = DB.Cfg.Get("update_address_message_card_notice_content", "1,2,3,4,5");
                    break;
                case 3:
                    notice_open = DB.Cfg.Get("delay_message_card_notice_open", "0");
                    send_message = DB.Cfg.Get("delay_message_card_notice_content", "1,2");
                    break;
            }            

            Q("[field='" + sceneName + "notice_status']").SetValue(notice_open, true);
            // The content is stored as "ids;previous text;current text" (see saveNotice); only the ids are the selection.
            Q("[field='" + sceneName + "send_message']").SetValue(send_message.Split(';')[0], true);
            // The first child's text at load time is kept as old_value; saveNotice stores it as
            // the previous text.
            Q("[field='" + sceneName + "send_message']").SetAttr("old_value",Q("[field='" + sceneName + "send_message']").Child(0).GetText());

            var rows = (List<object>)DB.Call("setting.strategy.MsgCardNotice.getNoticeShop", noticeScene);
            List<int> shop_ids =new List<int>();
            foreach (IDictionary<string, object> row in rows)
            {
                // The cast assumes that shop_id comes back as an int.
                int shop_id = (int)row["shop_id"];
                shop_ids.Add(shop_id);
            }
            Q("[qp=" + sceneName + "shop_id]").SetValue(shop_ids, true);
        }
        
        [SelectChanged("[field=notice_status]")]
        void OnReissueSelectChange(Element e) 
        {
            OnSelectChange("");
        }

        [SelectChanged("[field=delay_notice_status]")]
        void OnDelaySelectChange(Element e)
        {
            OnSelectChange("delay_");
        }

        [SelectChanged("[field=address_notice_status]")]
        void OnAddressSelectChange(Element e)
        {
            OnSelectChange("address_");
        }

        private void OnSelectChange(string sceneName)
        {
            int typeVal = Q("#" + sceneName + "notice_status").IntegerValue;
            // Off sets the shop picker to -1. On selects every shop returned for platform 1 by
            // getShopByTaobao.
            if (typeVal == 0)
            {
                Q("[qp=" + sceneName + "shop_id]").SetValue(-1, true);
            }
            else 
            {
                Q("[qp=" + sceneName + "shop_id]").SetValue(getShopByTaobao(), true);
            }            
        }

        private List<int> getShopByTaobao() 
        {
            // Only platform id 1 is queried, passed as a list of short.
            List<short> platfoms = new List<short>();
            platfoms.Add(1);
            var shop_rows = (List<object>)DB.Call("setting.strategy.MsgCardNotice.getShopByPlatformId", platfoms);
            var shop_ids = new List<int>();

            foreach (IDictionary<string, object> shop_row in shop_rows)
            {
                int shop_id = (int)shop_row["shop_id"];
                shop_ids.Add(shop_id);
            }
            return shop_ids;
        }

        [Click("#btn_save")]
        void OnSave()
        {
            // Scenes save in order 1, 2, 3 and stop at the first failure. If scene 2 fails, scene
            // 1 is already written and scene 3 is not.
            if (!saveNotice(1, "") || !saveNotice(2, "address_") || !saveNotice(3, "delay_"))
            {
                return;
            }
            Alert("保存成功！");
            EndDialog(IDOK);
        }

        private bool saveNotice(int noticeScene,string sceneName)
        {

            int notice_open = Q("#" + sceneName + "notice_status").IntegerValue;
            int[] shopIds = (int[])Q("[qp=" + sceneName + "shop_id]").Value;
            string send_message = Q("[field='" + sceneName + "send_message']").StringValue;
            string old_message = Q("[field='" + sceneName + "send_message']").Attr("old_value");
            old_message = string.IsNullOrEmpty(old_message) ? string.Empty : old_message;
            string deliveryMessage = Q("[field='" + sceneName + "send_message']").Child(0).GetText();
            deliveryMessage = string.IsNullOrEmpty(deliveryMessage) ? string.Empty : deliveryMessage;
            string sysRequireMsg = string.Empty;
            string sysConfigKey = string.Empty;

            switch (noticeScene)
            {
                case 1:
                    // An enabled scene needs a shop selection. A null selection returns before
                    // anything for this scene is written.
                    if (notice_open == 1 && shopIds == null)
                    {
                        Alert("请选择补发场景的店铺");
                        return false;
                    }
                    DB.Cfg.Set("reissue_message_card_notice_open", notice_open);
                    sysRequireMsg = "1,2,3,4";
                    sysConfigKey = "reissue_message_card_notice_content";
                    break;
                case 2:
                    if (notice_open == 1 && shopIds == null)
                    {
                        Alert("请选择修改地址场景的店铺");
                        return false;
                    }
                    DB.Cfg.Set("update_address_message_card_notice_open", notice_open);
                    sysRequireMsg = "1,2,3,4,5";
                    sysConfigKey = "update_address_message_card_notice_content";
                    break;
                case 3:
                    if (notice_open == 1 && shopIds == null)
                    {
                        Alert("请选择延迟发货场景的店铺");
                        return false;
                    }
                    DB.Cfg.Set("delay_message_card_notice_open", notice_open);
                    sysRequireMsg = "1,2";
                    sysConfigKey = "delay_message_card_notice_content";
                    break;
            }
            // The required ids are prepended when they do not appear as one substring. For scene
            // 3, "3,4" lacks "1,2" and becomes "1,2,3,4", while "1,2,3" already contains it and
            // stays as is.
            if (string.IsNullOrEmpty(send_message) || !send_message.Contains(sysRequireMsg))
            {
                string division = string.IsNullOrEmpty(send_message) ? string.Empty : ",";
                send_message = sysRequireMsg + division + send_message;
            }

            string messageConfig = send_message + ";" + old_message + ";" + deliveryMessage;
            DB.Call("setting.SysSetting.set", sysConfigKey, messageConfig, "system"); 
           
            // A null shop array is passed as null rather than as an empty list.
            List<int> shopIds_ = null;
            if (shopIds != null)
            {
                shopIds_ = new List<int>(shopIds);
            }
            DB.Call("setting.strategy.MsgCardNotice.saveNoticeShop", shopIds_, noticeScene);
            return true;
        }
    }
}
