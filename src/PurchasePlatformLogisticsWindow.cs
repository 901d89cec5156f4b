/*
 * Shows the logistics mapping list for purchase platforms and saves only the rows marked changed.
 * The window-closing handler and the cancel button both use isChanged to ask before discarding
 * edits. Saving sends one dictionary per changed row and closes with result 1.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/provider/purchase_platform_logistics.html", Title = "采购平台物流映射", Style = Style.WS_OVERLAPPED, Width = 800, Height = 600)]
    class PurchasePlatformLogisticsWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q("#logistics_list").DbBind("setting.PurchasePlatform.logisticsList");
        }

        protected override bool OnWindowClosing()
        {
            if (isChanged())
            {
                if (!Confirm("有未保存的修改项，是否继续退出?")) return false;
            }
            return true;
        }

        [Click("#btn_save")]
        void OnSave()
        {
            List<Dictionary<string, object>> changeList = new List<Dictionary<string, object>>();
            Q("#logistics_list").ForEach(element =>
            {
                // Each entry holds only rec_id and system_logistics_id taken from the row.
                Dictionary<string, object> param = element.Fields(true, "rec_id", "system_logistics_id");
                changeList.Add(param);
            }, "tr[changed]:not(.header):not(.lv_filter)");
            DB.Call("setting.PurchasePlatform.updatelogistics", changeList);
            EndDialog(1);
        }

        [Click("#btn_cancel01")]
        void OnClickCancle()
        {
            if (isChanged())
            {
                if (!Confirm("有未保存的修改项，是否继续退出?"))
                {
                    return;
                }
            }
            EndDialog(1);
        }

        private Boolean isChanged()
        {
            // The selector leaves out header and filter rows, so an unedited list counts 0 and
            // closes without a prompt.
            var changeCount = Q("#logistics_list").Fields("tr[changed]:not(.header):not(.lv_filter)", "rec_id", "system_logistics_id").Count;
            return changeCount > 0;
        }
    }
}
