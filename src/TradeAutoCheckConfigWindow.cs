/*
 * Subclass of SimpleConfigWindow for order auto-check settings. It repeats the base batch load and
 * also keeps the loaded sales_auto_check_delay_minute value, so an over-limit delay can be reset.
 * A button opens the per-shop auto-check window modally. Both delay fields are checked against
 * 4320 minutes as they change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;

namespace LorreZo.Control {
    [Window(View = "setting/simple/trade_auto_check.html", Title = "订单自动审核", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 430, Height = 450)]
    class TradeAutoCheckConfigWindow : SimpleConfigWindow {
        /// <summary>
        /// 取消时用于修改之前的值的延时时间
        /// </summary>
        int delayTime = 0;
        protected override void OnLoad() {
            List<string> keys = new List<string>();
            A("[key]").ForEach(el => {
                keys.Add(el.Attr("key"));
            });
            IDictionary<string, Object> dict = (IDictionary<string, Object>)DB.Call("setting.SysSetting.getBatch", keys);
            foreach (KeyValuePair<string, Object> pair in dict) {
                String key = pair.Key;
                Element element = Q(String.Format("[key={0}]", key));
                if (null == element) {
                    continue;
                }
                LoadValue(element, key, pair.Value);
                if (element.AttrExists("value_type_auto_dropdown")) {
                    //加载value_type_auto_dropdown类型组件时记录老的值方便保存时比较
                    element.SetAttr("old_value", element.Child(0).GetText());
                }
                if (key.Equals("sales_auto_check_delay_minute")) {
                    // Stored once at load; later valid edits do not update it.
                    delayTime = pair.Value.ToInteger();
                }
            }
        }
        /// <summary>
        /// 打开店铺自动审核设置
        /// </summary>
        [Click("#btn_shop_check_setting")]
        private void OnClickShopCheckSetting() {
            this.DoModal<ShopAutoCheckConfigWindow, Object>(null, null);
        }

        [EditValueChanged("[key='sales_auto_check_delay_minute'],[key='sales_auto_check_preorder_delay_minute']")]
        private void delayTimeCheck(Element e)
        {
            if(e.GetValue().ToInteger() > 4320)
            {
                Alert("延迟时间最多4320分钟(3天)");
                // Both watched fields reset to the same stored regular delay, including the
                // preorder field.
                e.SetValue(delayTime);
                return;
            }
        }

    }
}
