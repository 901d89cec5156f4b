/*
 * Shows counts of undelivered orders by status and the undelivered goods quantity, loaded from one
 * statistics call on open and on refresh. Clicking a data block asks the main window to reopen a
 * target view, passing at most one argument taken from the block's attributes.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 发货计划-- 未发货订单与商品
    /// </summary>
    [Window(View = "statistic/sta_undelivered_order.html", Title = "未发货订单与货品",
    Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
    Width = 1024, Height = 768)]
    internal class UndeliveredOrderWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            LoadData();
        }

        protected override void OnUnload()
        {
        }

        private void LoadData()
        {
            Element panel = Q("#panel");
            try
            {
                // Any failure, including a missing key in the result, clears every field in #panel
                // instead of leaving partial values.
                var ret = (IDictionary<string,object>)DB.Call("statistic.StaSchedulesStatistic.staUndelivered");
                Q("[field=sales_pay_count]").SetValue(ret["sales_pay_count"]);
                Q("[field=sales_peorder_count]").SetValue(ret["sales_peorder_count"]);
                Q("[field=sales_check_count]").SetValue(ret["sales_check_count"]);
                Q("[field=sales_fa_check_count]").SetValue(ret["sales_fa_check_count"]);
                Q("[field=sales_checked_count]").SetValue(ret["sales_checked_count"]);
                Q("[field=sales_exception_count]").SetValue(ret["sales_exception_count"]);
                Q("[field=undelivered_goods_num]").SetValue(ret["undelivered_goods_num"]);
            }
            catch (Exception)
            {
                panel.ForEach((Element el) => { el.SetValue(string.Empty); }, "[field]");
            }
        }
        /// <summary>
        /// 刷新按钮
        /// </summary>
        [Click("#refresh")]
        private void OnClickRefresh()
        {
            LoadData();
        }

        /// <summary>
        /// 点击跳转到对应窗口
        /// </summary>
        /// <param name="e"></param>
        [Click(".div_data")]
        private void OnClickDataDiv(Element e)
        {
            string target = e.Attr("target");
            string targetArgKey = e.Attr("target-arg-key");
            string targetArgVal = e.Attr("target-arg-val");
            Dictionary<string, object> args = new Dictionary<string, object>();
            // A block without a target-arg-key attribute opens its target with an empty argument
            // map.
            if (targetArgKey != null)
            {
                args.Add(targetArgKey, targetArgVal);
            }
            // The window is looked up by name, so the main window must be registered as
            // MainWindow.
            Window mainWin = Window.FromName("MainWindow");
            mainWin.Xcall("ReOpen", target, args);
        }
    }
}
