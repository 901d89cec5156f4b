/*
 * Drives the purchase analysis screen. It has a paged list bound to purchase.PurchaseAnalyse.query
 * from the [qp] filters in .flat_bar, and a chart area that two embedded web controls fill when a
 * row is double-clicked. A settings dialog supplies the saved day count shown in #Statistics_time.
 * The picture toggle lives in local config (LDB.Cfg), while the day count is read from DB.Cfg, the
 * same store the settings dialog writes.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using System.Data;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "purchase/purchase_analyse/purchase_analyse_mgr.html", Title = "采购分析", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class PurchaseAnalyseMgrWindow : BaseWindow<object>
    {
        public PurchaseAnalyseMgrWindow()
        {
        }
        //载入列表内容
        protected override void OnLoad()
        {
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            // Only the first load sends spec_name; searches from the button send is_disabled
            // instead.
            queryParam["spec_name"] = "表头加载";
            this.Q("#purchase_analyselist").DbPageBind("purchase.PurchaseAnalyse.query", queryParam);
            // Defaults to false, so pictures start hidden until the #show_pic toggle has stored
            // true.
            bool show = LDB.Cfg.Get("purchasemodify_goodspic_show", false);
            if (!show)
            {
                this.Q("body").SetAttr("nopic", "true"); 
            }
            var newdayvalue = DB.Cfg.Get("purchase_analyse_day_value"); 
            Q("#Statistics_time").SetValue(newdayvalue); 
        }

        //是否显示商品图片
        [Click("#show_pic")]
        private void OnClickTarget(Element e)
        {
            var show = e.BoolValue;

            // Persisted at once, so the next OnLoad restores the same choice.
            LDB.Cfg["purchasemodify_goodspic_show"] = show;

            if (!show)
            {
                this.Q("body").SetAttr("nopic", true);
            }
            else
            {
                this.Q("body").RemoveAttr("nopic");
            }
        }

        //数据查询 => 搜索栏
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            //查询前隐藏图形分析区
            this.Q("#div_charts").SetStyleAttr("display", "none");
            // Hiding the chart area first keeps the charts of a previously double-clicked row out
            // of view until another row is double-clicked; is_disabled=false takes the place of
            // the first load's spec_name marker.
            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            queryParam["is_disabled"] = false;
            this.Q("#purchase_analyselist").DbPageBind("purchase.PurchaseAnalyse.query", queryParam);
        }

        //图形报表加载 => 数据双击
        [DblClickTR("#purchase_analyselist > tr:not(.header)")]
        private void OnPurchaseSpec()
        {
            // Falls back to a non-header row when no row is checked, so a double-click still has a
            // row to chart; a missing spec_id or provider_id goes out as an empty string.
            var tr = Q("#purchase_analyselist > tr:checked");
            if (tr == null)
            {
                tr = Q("#purchase_analyselist > tr:not(.header)");
            }

            var queryParam = new Dictionary<string, object>();
            string spec_id = tr.GetData("spec_id", string.Empty);
            string provider_id = tr.GetData("provider_id", string.Empty);
          
            queryParam["spec_id"] = spec_id;
            queryParam["provider_id"] = provider_id;

            //查询,图形分析前 => 先显示图形分析区   
            this.Q("#div_charts").SetStyleAttr("display", "block");
            //选项卡
            this.Q("#table_chart").SetState(Htmlayout.ElementState.STATE_NONE, Htmlayout.ElementState.STATE_CHECKED);//去除checked

            //加载分析图
            dynamic webCtrl = this.AxCtrl("#web_ctrl");
            // Both views receive the same spec_id/provider_id pair: the first web control loads
            // the pie view, the second the line view.
            webCtrl.Navigate(ControlUtils.GetInternalUrl("/stat/sales_send/purchase_Analyse_pie", queryParam));
            dynamic webCtrl_line = this.AxCtrl("#web_ctrl_line");
            webCtrl_line.Navigate(ControlUtils.GetInternalUrl("/stat/sales_send/purchase_Analyse", queryParam));
        }

        /// <summary>
        /// A command on a row only reveals the chart area; the charts themselves are loaded by the
        /// double-click handler above.
        /// </summary>
        [Command("#purchase_analyselist > tr:not(.header)")]
        private void OnPurchaseSpec1()
        { 
            this.Q("#div_charts").SetStyleAttr("display", "block");//查询,图形分析前 => 先显示图形分析区
        }

        /// <summary>
        ///采购分析设置按钮函数
        /// </summary>
        [Click("#btn_setting")]
        private void AnalyseSettingBtn()
        {
            PurchaseAnalyseSettingParam param = new PurchaseAnalyseSettingParam
            {
                newdayvalue = string.Empty,
            };

            // The dialog writes the saved day count into param.newdayvalue; the label changes only
            // when the dialog closes with IDOK, so a cancel leaves the shown value as it was.
            if (DoModal<PurchaseAnalyseSettingWindow, PurchaseAnalyseSettingParam>(null, param) == IDOK)
            {
                Q("#Statistics_time").SetValue(param.newdayvalue);
            }
        }
    }
}
