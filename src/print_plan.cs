/*
 * Two dialogs for print plans. The manager lists plans from the database and opens the editor
 * modally, passing 0 for a new plan or the selected row's record id for a change, then reloads the
 * list when the editor returns IDOK. The editor rebuilds its queues from a stored JSON array of
 * arrays of document type numbers. On save it writes that shape back through
 * setting.PrintPlan.insertOrUpdate.
 */
namespace LorreZo.Control {
    using System;
    using System.Collections.Generic;
    using Htmlayout;
    using LorreZo.Model;

    //=================================================================================
    //
    //  打印方案
    //
    //=================================================================================
    [Window(View = "setting/print/print_plan.html", Title = "打印方案", Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
            Width = 800, Height = 600)]
    class PrintPlanWindow : BaseWindow<int> {
        #region 窗体加载

        protected override void OnLoad() {
            // An args of 0 marks a new plan, so nothing is loaded and the form stays blank.
            if (args != 0) {   // 修改设置加载数据
                var info = DB.Row("setting.PrintPlan.get", args);
                Q("#plan_info").Bind(info);
                // The i-th stored list fills the i-th child of #queues. For example, [[1,2],[3]]
                // puts types 1 and 2 in the first queue and type 3 in the second.
                var queues = (List<Object>)CommonUtil.JSON.Decode((string)info["queues"]);
                var queue_eles = Q("#queues");
                for (int i = 0; i < queues.Count; i++) {
                    var queue_ele = queue_eles.Child(i);
                    foreach (var docType in ((List<Object>)queues[i])) {
                        queue_ele.Append(Q("#panel > .doc[type=" + docType + "]"), true);      // 多选设置
                    }
                }
            }
        }

        protected override void OnUnload() { }

        #endregion

        #region 保存方案

        [Click("#btn_save")]
        private void OnClickSave() {
            if (!Validate(null, true)) return;
            bool isEmptyPlan = false;
            // A null result means no queue holds any .doc element.
            if (Q("#queues .doc") == null) {
                if (!Confirm("没有打印单据,确定建立空方案?", "示例ERP旗舰版")) return;
                isEmptyPlan = true;
            }
            bool containsLogistics = false;
            var queues = new List<Object>();
            ForEach((queue) => {
                var docs = new List<int>();
                queue.ForEach((doc) => {
                    var docType = doc.AttrInt("type", 0);
                    if (docType == 2) containsLogistics = true;     // 物流单
                    docs.Add (docType);
                }, ".doc");
                if (docs.Count > 0) queues.Add(docs);
            }, "#queues .queue");
            // This prompt also appears after the user has already accepted an empty plan.
            if (!containsLogistics && !Confirm("你未选择物流单模板,确定建立该方案?", "示例ERP旗舰版")) return;
            var row = Q("#plan_info").Inputs("[field]:not([not_update]):not([not_insert])");
            row["queues"] = CommonUtil.JSON.Stringify(queues);
            row["is_empty"] = isEmptyPlan;
            // Only edits send plan_id; new plans leave it out.
            if (args > 0) row["plan_id"] = args;
            DB.Exec("setting.PrintPlan.insertOrUpdate", row);
            // The manager compares this result with IDOK, which is 1, before refreshing its list.
            EndDialog(1);
        }

        #endregion
    }

    //=================================================================================
    //
    //  打印方案管理
    //
    //=================================================================================
    [Window(View = "setting/print/print_plan_mgr.html", Title = "打印方案", Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
            Width = 500, Height = 420)]
    class PrintPlanMgrWindow : BaseWindow<object> {
        #region 窗体加载

        protected override void OnLoad() {
            Q("#print_plan_list").DbBind("setting.PrintPlan.all");
        }

        protected override void OnUnload() { }

        #endregion

        #region 按扭事件

        [Click("#btn_add")]
        private void OnAddPlan() {
            if (DoModal<PrintPlanWindow, int>(null, 0) == IDOK) Q("#print_plan_list").DbRefresh();
        }

        [Click("#btn_chg"), DblClickTR("#print_plan_list")]
        private void OnChgPlan() {
            // The checked row supplies the record id passed as the editor's args.
            var item = Q("#print_plan_list > tr:checked");
            if (item == null) {
                Alert("请选择打印方案", false, "示例ERP旗舰版"); return;
            }
            if (DoModal<PrintPlanWindow, int>(null, item.RecId()) == IDOK) Q("#print_plan_list").DbRefresh();
        }

        #endregion
    }
}
