/*
 * Marketing screen with a plan list and, below it, a paged result list for the checked plan. Each
 * action reads the single checked row of #plan_list. Editing, disabling, enabling and starting
 * re-bind that one row from planGet and re-apply its rec_id instead of reloading the list. Adding
 * a plan refreshes the whole list, and deleting removes the row only after the server call
 * succeeds. The analyse button's caption and icon follow the stat_refresh_marketing_result
 * setting, which is read with a default of false.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "营销管理", View = "crm/marketing/marketing_plan.html", Style = Style.WS_OVERLAPPED, Width = 900, Height = 600)]
    class MarketingPlanWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The result list is only attached here. OnClickPlan later page-binds it with the
            // checked plan's id.
            Q("#marketing_result").Xcall("attach", "crm.marketingcenter.MarketingManage.resultQuery");
            Q("#plan_list").DbBind("crm.marketingcenter.MarketingManage.planQuery");
            //预约统计按钮状态
            bool isRe = DB.Cfg.Get("stat_refresh_marketing_result", false);
            // When the setting is true, the button shows the booked caption and the fix icon.
            // Otherwise it shows the unbooked caption and the delete icon.
            if (isRe)
            {
                Q("#btn_analyse").SetValue("已预约", true);
                Q("#btn_analyse").SetStyleAttr("background-image", "url(/theme/menu-ico/fix.png)");
            }
            else
            {
                Q("#btn_analyse").SetValue("未预约", true);
                Q("#btn_analyse").SetStyleAttr("background-image", "url(/theme/icon/delete.png)");
            }
        }

        /// <summary>
        /// 预约统计营销结果
        /// </summary>
        [Click("#btn_analyse")]
        void OnClickAnalyse()
        {
            bool isRe = DB.Cfg.Get("stat_refresh_marketing_result", false);
            // The setting is re-read on each click rather than taken from the button caption. When
            // it is already true, the click does nothing.
            if (!isRe)
            {
                DB.Call("crm.marketingcenter.MarketingManage.registerRefreshMarketingResult");
                Q("#btn_analyse").SetValue("已预约", true);
                Q("#btn_analyse").SetStyleAttr("background-image", "url(/theme/menu-ico/fix.png)");
            }
        }

        /// <summary>
        /// 新增营销方案
        /// </summary>
        [Click("#btn_new")]
        void OnNew()
        {
            var args = new Dictionary<string, object>();
            // An empty args dictionary carries no planId, so the edit dialog inserts a new plan.
            // The list is refreshed only when the dialog returns IDOK.
            if (DoModal<MarketingPlanEditWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                Q("#plan_list").Xcall("refresh");
            }
        }

        /// <summary>
        /// 修改营销方案
        /// </summary>
        [Click("#btn_modify"), DblClickTR("#plan_list")]
        void OnModifyPlan()
        {
            var args = new Dictionary<string, object>();

            // A null row means nothing is checked, so the handler alerts and stops before opening
            // the dialog.
            var tr = Q("#plan_list >tr:checked");
            if (tr == null)
            {
                Alert("请选择要修改的行！");
                return;
            }
            int id = tr.RecId();
            args["planId"] = id;
            if (DoModal<MarketingPlanEditWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                // After a successful edit only this row is re-bound from planGet, and the same id
                // is written back as its rec_id.
                tr.Bind("crm.marketingcenter.MarketingManage.planGet", id, true).SetAttr("rec_id", id, true);

            }
        }

        /// <summary>
        /// 删除营销方案
        /// </summary>
        [Click("#btn_delete"), Command("#mnu_delete")]
        void OnDeletePlan()
        {
            var tr = Q("#plan_list >tr:checked");
            if (tr == null)
            {
                Alert("请选择要删除的营销方案！");
                return;
            }
            if (!Confirm("确定要删除该营销方案吗？"))
            {
                return;
            }
            try
            {
                // If the delete throws, the exception is shown with the in-use message and the
                // handler returns before the row is destroyed, so the grid row stays.
                DB.Exec("crm.marketingcenter.MarketingManage.planDelete", tr.RecId());
            }
            catch (DbException ex)
            {
                ShowException(ex, "使用中无法删除");
                return;
            }
            tr.Destroy(true);

        }

        /// <summary>
        /// 停用营销方案
        /// </summary>
        [Click("#btn_disable"), Command("#mnu_disable")]
        void OnDisablePlan()
        {
            var tr = Q("#plan_list >tr:checked");
            if (tr == null)
            {
                Alert("请选择要营销的方案！");
                return;
            }
            if (!Confirm("确定要停用该营销方案吗？"))
            {
                return;
            }
            int id = tr.RecId();
            DB.Exec("crm.marketingcenter.MarketingManage.planDisable", id);
            // The row is re-bound from planGet right after the disable call, so its new state
            // shows without reloading the list.
            tr.Bind("crm.marketingcenter.MarketingManage.planGet", id, true).SetAttr("rec_id", id, true);

        }

        /// <summary>
        /// 恢复营销方案
        /// </summary>
        [Click("#btn_enabled"), Command("#mnu_enabled")]
        void OnEnabled()
        {
            var tr = Q("#plan_list >tr:checked");
            if (tr == null)
            {
                Alert("请选择要恢复的营销方案！");
                return;
            }
            if (!Confirm("确定要恢复该营销方案吗？"))
            {
                return;
            }
            int id = tr.RecId();
            DB.Exec("crm.marketingcenter.MarketingManage.planEnabled", id);
            tr.Bind("crm.marketingcenter.MarketingManage.planGet", id, true).SetAttr("rec_id", id, true);
        }

        /// <summary>
        /// 点击方案行
        /// </summary>
        [ClickTR("#plan_list")]
        void OnClickPlan()
        {
            var tr = Q("#plan_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            // The result grid is page-bound to the checked plan's id. With no checked row, the
            // previous results stay shown.
            Q("#marketing_result").DbPageBind("crm.marketingcenter.MarketingManage.resultQuery", tr.RecId());
        }

        /// <summary>
        /// 导入客户
        /// </summary>
        [Click("[import_code=marketing_import_customer] button")]
        void OnImportCustomer()
        {
            var tr = Q("#plan_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择要营销的方案！");
                return;
            }
            // Import is allowed only while the plan's status data is 0. A row without status data
            // also reads as 0.
            int status = tr.GetData("status", 0);
            if (status != 0)
            {
                Alert("营销方案状态不正确");
                return;
            }
            // The import receives the checked plan's id, and the result grid is refreshed right
            // after Import returns.
            Q("[import_code=marketing_import_customer]").Import(tr.RecId());
            Q("#marketing_result").Xcall("refresh");
        }

        /// <summary>
        /// 营销统计
        /// </summary>
        [Click("#btn_analysis_result")]
        void OnAnalysisResult()
        {
            var tr = Q("#plan_list >tr:checked");
            if (tr == null)
            {
                Alert("请选择营销方案");
                return;
            }
            // The statistics call runs inside a DB.Protect scope with the arguments true and
            // 180000, and the grid refresh happens only after that scope ends.
            using (DB.Protect(true, 180000))
            {
                DB.Exec("crm.marketingcenter.MarketingManage.marketingStatistics", tr.RecId());
            }
            Q("#marketing_result").Xcall("refresh");
        }

        /// <summary>
        /// 删除营销结果
        /// </summary>
        [Click("#btn_delete_result")]
        void OnDeleteResult()
        {
            var rows = new List<int>();
            // The rec_id of every checked result row is collected. A row without rec_id
            // contributes 0 instead of being skipped.
            Q("#marketing_result").ForEach(
            (tr) =>
            {
                int id = tr.GetData("rec_id", 0).ToInteger();
                rows.Add(id);
            }, ":root > tr:checked");
            if (rows.Count == 0)
            {
                Alert("请选择您要删除的记录！");
                return;
            }
            if (!Confirm("确定删除所选客户吗？"))
            {
                return;
            }
            // All collected ids go to deleteCustomer in one call, and then the result grid is
            // refreshed.
            DB.Exec("crm.marketingcenter.MarketingManage.deleteCustomer", rows);
            Q("#marketing_result").Xcall("refresh");
        }

        /// <summary>
        /// 开始营销
        /// </summary>
        [Click("#btn_start")]
        void OnStartMarketing()
        {
            var tr = Q("#plan_list >tr:checked");
            if (tr == null)
            {
                Alert("请选择营销方案");
                return;
            }
            if (!Confirm("确定要进行营销吗？"))
            {
                return;
            }
            int id = tr.RecId();
            // The completion alert follows the startMarketing call directly. The row is re-bound
            // from planGet afterwards to show its new state.
            DB.Exec("crm.marketingcenter.MarketingManage.startMarketing", id);
            Alert("营销完成");
            tr.Bind("crm.marketingcenter.MarketingManage.planGet", id, true).SetAttr("rec_id", id, true);
        }
    }
}
