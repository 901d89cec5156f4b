/*
 * Popup for per-shop invoice abnormal settings. It uses the same logistics-setting backend calls
 * as the logistics window, with a fixed link id of 5. Add and delete call the backend and then
 * rebind #shop_list. Save submits every data row and closes with result 1.
 */
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "发票异常设置", View = "statistic/sta_sell/invoice_abnormal_setting.html", Width = 900, Height = 600, Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MAXIMIZEBOX)]
    class InvoiceAbnormalWindow : BaseWindow<object>
    {
        /// <summary>
        /// Never changed, so every query, add and save is scoped to 5; delete sends only row ids.
        /// </summary>
        int linkId = 5;

        protected override void OnLoad()
        {
            Q("#shop_list").DbBind("statistic.OverdueOrderWarning.queryLogisticsSetting", linkId);
        }

        [Click("#btn_add")]
        void ClickAddBtn()
        {
            var data = this.ToQueryParam(".cmdbar", "[qp]");
            DB.Call("statistic.OverdueOrderWarning.addLogisticsSetting", data, linkId);
            Alert("添加成功");
            Q("#shop_list").DbBind("statistic.OverdueOrderWarning.queryLogisticsSetting", linkId);
            // OnLoad rebinds the same query again, so the grid is bound twice after an add.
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
            Q("#shop_list").DbBind("statistic.OverdueOrderWarning.queryLogisticsSetting", linkId);
        }

        [Click("#btn_save")]
        void ClickSaveBtn()
        {
            var shop_list = Q("#shop_list");
            // Every data row is sent, excluding the header and filter rows, with its over and
            // warning times.
            var data = shop_list.Fields("tr:not(.header):not(.lv_filter)", "rec_id", "shop_id", "over_time", "warning_time");
            DB.Call("statistic.OverdueOrderWarning.saveLogisticsSetting", data, linkId);
            Alert("保存成功！");
            EndDialog(1);
        }
    }
}
