/*
 * Popup serving two pages: logistics timeout settings when opened without args (pageType 0), and
 * logistics abnormal settings when args are given (pageType 1). linkId is the query mode chosen
 * from #opt_query_mode. Page 0 reads it from LDB.Cfg; clicking an option stores it there and
 * reruns OnLoad. Every query, add and save passes both linkId and pageType. Apply-all copies one
 * reference row's times to all rows of the same platform. Save submits all rows, stores the
 * rule-time type in DB.Cfg and closes with result 1.
 */
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "物流超时设置", View = "statistic/sta_sell/logistics_out_time_setting.html", Width = 950, Height = 600, Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX)]
    class LogisticsOutTimeWindow : BaseWindow<object>
    {
        /// <summary>
        /// Page 1 never reads this from config, so it keeps its current value: 0 on first open, or
        /// the last clicked mode.
        /// </summary>
        int linkId = 0;
        int pageType = 0;    // 0:物流超时设置页面 1：物流异常设置页面

        protected override void OnLoad()
        {
            if (args == null)
            {
                pageType = 0;
                // Read from LDB.Cfg, a different store from the DB.Cfg used for the rule-time
                // type.
                linkId = LDB.Cfg.Get("logistics_abnormal_link", 0);
                // The mode button caption is copied from the matching option; for example, linkId
                // 2 shows the text of option mode=2.
                Q("#btn_query_type").SetText(Q($"#opt_query_mode>option[mode={linkId}]").GetText(), true);
            }
            else
            {
                pageType = 1;
                // Mode 4 is not offered on page 1: a stored 4 is mapped to 1, and option 4 is
                // hidden below.
                if (linkId == 4)
                {
                    linkId = 1;
                }
                // The rule-time widget is only relevant for mode 1.
                if (linkId != 1)
                {
                    Q("#rule_time").SetStyleAttr("display", "none");
                }
                Q($"#opt_query_mode>option[mode=4]").SetStyleAttr("display", "none");
                Q("#btn_query_type").SetText(Q($"#opt_query_mode>option[mode={linkId}]").GetText(), true);
            }
            // Falls back to 1 when no rule-time type has been saved.
            Q("#rule_time>widget").SetValue(DB.Cfg.Get("logistics_abnormal_rule_time_type", 1), true);
            Q("#shop_list").DbBind("statistic.OverdueOrderWarning.queryLogisticsSetting", linkId, pageType);
        }


        [Click("#btn_apply_all")]
        private void ClickApplyAll()
        {
            var checkedRows = Q("#shop_list").SelectedRows();
            if (checkedRows.Count == 0)
            {
                Alert("请选中【应用同平台所在行】的基准行！");
                return;
            }
            // Exactly one reference row is needed, since its values are copied to the others.
            if (checkedRows.Count > 1)
            {
                Alert("【应用同平台所在行】的基准行只能选中一行！");
                return;
            }
            var row = checkedRows[0];
            var platformId = row.GetData("platform_id", 0);
            var overTime = row.Field("over_time").IntegerValue;
            var warningTime = row.Field("warning_time").IntegerValue;

            // For example, a reference row with platform 7, over time 48 and warning time 24 sets
            // 48 and 24 on every platform-7 row and shades them green; other rows are reset to
            // white, clearing earlier highlights.
            foreach (var rowElement in A("#shop_list > tr:not(.header):not(.lv_filter)"))
            {
                // Rows without platform_id data read as 0, so they match only a reference row that
                // also lacks it.
                if (rowElement.GetData("platform_id", 0) == platformId)
                {
                    rowElement.Field("over_time").SetValue(overTime);
                    rowElement.Field("warning_time").SetValue(warningTime);
                    rowElement.SetStyleAttr("background-color", "#C8FFC8", true);
                }
                else
                {
                    rowElement.SetStyleAttr("background-color", "white", true);
                }
            }
        }

        [Click("#btn_add")]
        void ClickAddBtn()
        {
            var data = this.ToQueryParam(".cmdbar", "[qp]");
            DB.Call("statistic.OverdueOrderWarning.addLogisticsSetting", data, linkId, pageType);
            Alert("添加成功");
            Q("#shop_list").DbBind("statistic.OverdueOrderWarning.queryLogisticsSetting", linkId, pageType);
            // On page 0, OnLoad rereads linkId from config, overriding any unsaved change.
            OnLoad();
        }

        [Click("#btn_del")]
        void ClickDelBtn()
        {
            var row_list = Q("#shop_list").SelectedRowsId();
            if (row_list.Count == 0)
            {
                Alert("请选择至少一条数据");
                return;
            }
            DB.Call("statistic.OverdueOrderWarning.deleteLogisticsSetting", row_list);
            Alert("删除成功");
            Q("#shop_list").DbBind("statistic.OverdueOrderWarning.queryLogisticsSetting", linkId, pageType);
        }

        [Click("#btn_save")]
        void ClickSaveBtn()
        {
            var shop_list = Q("#shop_list");
            var data = shop_list.Fields("tr:not(.header):not(.lv_filter)", "rec_id", "shop_id", "over_time", "warning_time");
            DB.Call("statistic.OverdueOrderWarning.saveLogisticsSetting", data, linkId, pageType);
            // The rule-time type is stored after the row settings call.
            DB.Cfg.Set("logistics_abnormal_rule_time_type", Q("#rule_time>widget").GetValue());//保存是根据什么时间来判断的值
            Alert("保存成功！");
            EndDialog(1);
        }

        [MouseClick("#opt_query_mode>option")]
        void OnClickQueryMode(Element e)
        {
            // An option without a mode attribute yields 0.
            linkId = e.AttrInt("mode", 0);
            if (linkId == 1)
            {
                Q("#rule_time").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#rule_time").SetStyleAttr("display", "none");
            }
            // Stored before OnLoad, so page 0 reads the same value back instead of the old one.
            LDB.Cfg["logistics_abnormal_link"] = linkId;
            Q("#btn_query_type").SetText(e.GetText(), true);
            OnLoad();
        }
    }
}
