/*
 * Shows an editable list of reminder flags that is filled from a query when the window loads. On
 * save, it validates the rows marked changed and sends them as one batch. It then closes with
 * result 1. The int value the window is opened with is not read here.
 */
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "goods/bom_process/process_ext_flag.html", Title = "提醒设置", Style = Style.WS_OVERLAPPED, Width = 670, Height = 200)]
    public class ProcessExtFlagWindow : BaseWindow<int>
    {
        public ProcessExtFlagWindow()
        {
        }

        protected override void OnLoad()
        {
            Q("#flag_list").DbBind("process.ext.ProcessExt.queryByClass");
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Only rows marked changed are validated. If any of them fails, the dialog stays open
            // and nothing is sent.
            if (!Validate("#flag_list > tr[changed]", true))
            {
                return;
            }
            List<Dictionary<string, object>> changeList = new List<Dictionary<string, object>>();
            ForEach((Element element) =>
            {
                // Each changed row becomes one dictionary of these seven fields. Unchanged rows
                // are never sent.
                Dictionary<string, object> p = element.Fields(true, "flag_id", "remind_name", "remind_time", "time_type", "bg_color", "font_color", "is_disabled");

                changeList.Add(p);
            }, "#flag_list > tr[changed]");
            Model.DB.Call("process.ext.ProcessExt.saveFlag", changeList);
            EndDialog(1);
        }
    }
}
