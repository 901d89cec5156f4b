/*
 * Popup dialog for per-shop delivery-timeout warning settings, filtered by a trade type. OnLoad
 * binds the #shop_list grid to the query call using the current tradeType and reads the
 * logistics-abnormal reminder flag from config. Changing the trade-type selector stores the new
 * value and reruns OnLoad. Add, delete and save call the backend; add and delete then rebind the
 * grid with the same tradeType, and save closes the dialog instead. The reminder checkbox writes
 * to config as soon as it is toggled, separate from Save.
 */
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "发货超时设置", View = "statistic/sta_sell/order_warning_setting.html", Width = 900, Height = 600, Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX)]
    class ConsignOutTimeWindow : BaseWindow<object>
    {
        /// <summary>
        /// Starts at 0 until the selector changes, and is passed to every query and to save, so
        /// grid contents and saved rows belong to the same trade type.
        /// </summary>
        int tradeType = 0;

        protected override void OnLoad()
        {
            Q("#shop_list").DbBind("statistic.OverdueOrderWarning.queryConsignSetting", tradeType);
            //新增是否提醒物流异常
            var is_remind = DB.Cfg.Get("is_remind_logistics_abnormal", true);
            Q("#is_remind_logistics_abnormal").SetValue(is_remind);
        }

        [SelectChanged("[qp=trade_type]")]
        private void OnChangeSelect(Element e)
        {
            tradeType = Q("[qp=trade_type]").IntegerValue;
            // Rerunning OnLoad also reloads the reminder checkbox from config, not just the grid.
            OnLoad();
        }

        [Click("#btn_add")]
        void ClickAddBtn()
        {
            var data = this.ToQueryParam(".cmdbar", "[qp]");
            DB.Call("statistic.OverdueOrderWarning.addConsignSetting", data);
            Alert("添加成功");
            Q("#shop_list").DbBind("statistic.OverdueOrderWarning.queryConsignSetting", tradeType);
        }

        [Click("#btn_del")]
        void ClickDelBtn()
        {
            // Only row ids are sent, so the delete call is not scoped by tradeType.
            var row_list = Q("#shop_list").SelectedRowsId();
            if (row_list.Count == 0)
            {
                Alert("请选择至少一条数据");
                return;
            }
            DB.Call("statistic.OverdueOrderWarning.deletedConsignSetting", row_list);
            Alert("删除成功");
            Q("#shop_list").DbBind("statistic.OverdueOrderWarning.queryConsignSetting", tradeType);
        }

        [Click("#btn_save")]
        void ClickSaveBtn()
        {
            var shop_list = Q("#shop_list");
            // Takes every data row, skipping the header and filter rows, so unchanged rows are
            // resubmitted too.
            var data = shop_list.Fields("tr:not(.header):not(.lv_filter)", "rec_id", "shop_id", "warning_time", "abnormal_time");
            DB.Call("statistic.OverdueOrderWarning.saveConsignSetting", data, tradeType);
            Alert("保存成功！");
            // Result 1 tells the opener that a save happened.
            EndDialog(1);
        }

        [ButtonStateChanged("#is_remind_logistics_abnormal")]
        void ButtonStateChanged()
        {
            var is_remind = Q("#is_remind_logistics_abnormal").BoolValue;
            // Persisted immediately, so closing without Save still keeps the toggle.
            DB.Cfg.Set("is_remind_logistics_abnormal", is_remind);

        }

        [Click("#btn_time")]
        void OnClickHelp()
        {
            this.DoModal<OrderWarningTimeTypeWindow, object>(null, new object(), null);
        }
    }
}
