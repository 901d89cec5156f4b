/*
 * Lets the user set sender information per logistics company. The grid is filled from the database
 * on load, and a row becomes editable once it is picked by double-click or the change button.
 * Saving writes back just the rows marked changed. The edit handler sets that changed attribute,
 * and the save handler's row selector relies on it, so rows that were never edited are not written
 * back.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
namespace LorreZo.Control
{
    [WindowAttribute(View = "setting/print/print_sender_info_logistics.html",
        Title = "按物流配置寄件人信息",
        Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 1024,
        Height = 768)]
    class ExternalPrintSenderInfoLogisticsWindows : BaseWindow<int>
    {
        public ExternalPrintSenderInfoLogisticsWindows() { }

        protected override void OnLoad()
        {
            Q("#logistics_list").DbBind("setting.Logistics.queryLogisticsOnSenderInfo");
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            Element logisticsListTxt = Q("#logistics_list");
            var logisticsParams = new List<Dictionary<String, Object>>();
            logisticsListTxt.ForEach(element =>
            {
                // Collects only fields that carry neither not_update nor not_insert, then tags
                // each map with the row's logistics_id, which is 0 if the row has no such data.
                var param = element.Inputs("[field]:not([not_update]):not([not_insert])");
                param.Add("logistics_id", element.GetData("logistics_id", 0));
                logisticsParams.Add(param);
            }, "tr:not([deleted])[changed]");
            DB.Call("setting.Logistics.updateLogisticsOnSenderInfo", logisticsParams);
            Alert("保存成功！");
            EndDialog(1);
        }

        [DblClickTR("#logistics_list")]
        [Click("#btn_chg")]
        void OnClickUpdateSpec()
        {
            Element tr = Q("#logistics_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择要修改的物流!");
                return;
            }
            tr.SetAttr("edit", string.Empty, true)
                .ForEach(e =>
                {
                    // Clears the disabled state on each widget cell of the row so its inputs
                    // accept edits.
                    e.SetState(0, ElementState.STATE_DISABLED, true);
                }, "td > widget");
            tr.SetAttr("changed", string.Empty, true);
        }
    }
}
