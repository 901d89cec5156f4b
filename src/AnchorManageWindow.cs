/*
 * Shows anchors in the paged #detail grid, filtered by the inputs in .flat_bar. New and modify
 * open AnchorEditWindow modally and reload the grid when it returns IDOK. Disable and delete send
 * the ids of the selected rows in one call. Double-clicking a row makes its cell widgets usable
 * and marks the row with edit. Save then writes strategy_id for every row carrying a changed
 * attribute and locks its widgets again.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using System;
using CommonUtil;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/anchor/anchor_manage.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Title = "主播管理", Width = 900, Height = 600)]
    class AnchorManageWindow : BaseWindow<object>
    {
        public AnchorManageWindow() { }

        protected override void OnLoad()
        {
            DateTime today = Session.Now;
            OnSearch();
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            // Passing 0 opens AnchorEditWindow in create mode.
            if (this.DoModal<AnchorEditWindow, int>(null, 0) == IDOK)
            {
                Q("#detail").DbRefresh();
            }
        }

        [Click("#btn_disable")]
        void OnClickDisable()
        {
            var anchorIds = Q("#detail").SelectedRowsId();
            if (anchorIds == null || anchorIds.Count == 0)
            {
                Alert("请选择要停用/启用的主播");
                return;
            }
            // Sends the whole id list in one call, then reloads the grid so the new state is
            // shown.
            DB.Call("setting.strategy.anchor.Anchor.disable", anchorIds);
            Q("#detail").DbRefresh();
        }

        [Click("#btn_chg")]
        void OnModify()
        {
            var row = Q("#detail > tr:checked");
            if (row == null)
            {
                Alert("请选择主播");
                return;
            }
            // The row's record id becomes the dialog argument, so the edit window loads and
            // updates that anchor.
            var anchorId = row.RecId();
            if (this.DoModal<AnchorEditWindow, int>(null, anchorId) == IDOK)
            {
                Q("#detail").DbRefresh();
            }
            Q("#detail").DbRefresh();
        }


        [Click("#btn_delete")]
        void OnDelete()
        {
            var anchorIds = Q("#detail").SelectedRowsId();
            if (anchorIds == null || anchorIds.Count == 0)
            {
                Alert("请选择主播");
                return;
            }

            if (!Confirm("确定删除选中的主播吗?")) return;
            DB.Call("setting.strategy.anchor.Anchor.delete", anchorIds);
            Q("#detail").DbRefresh();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            var qp = this.ToQueryParam(".flat_bar");
            Q("#detail").DbPageBind("setting.strategy.anchor.Anchor.query", qp);
        }

        [UpdatePopupUI("#detail [delay_fill]")]
        void OnLoadCommissionStrategy(Element e)
        {
            e.FillDelay();
        }
        [DblClickTR("#detail")]
        void OnDbLiveTable()
        {
            // The two-argument SetState with STATE_DISABLED second undoes the one-argument
            // SetState(STATE_DISABLED) that onBtnSave applies, so the widgets and buttons in the
            // checked row's cells become usable.
            Q("#detail > tr:checked").SetAttr("edit").ForEach(o => o.SetState(0, ElementState.STATE_DISABLED), "td > widget,td button");
        }

        [Click("#btn_save")]
        void onBtnSave()
        {
            // Only rows carrying the changed attribute are validated and saved; untouched rows are
            // skipped.
            if (!Validate("#detail > tr[changed]"))
            {
                return;
            }
            bool changed = false;
            this.ForEach(element =>
            {
                try
                {
                    var changedMessage = new Dictionary<string, object>();
                    var anchorId = element.GetData("anchor_id", 0);
                    var commissionStrategyId = element.Field("strategy_id").IntegerValue;
                    changedMessage["anchor_id"] = anchorId;
                    changedMessage["strategy_id"] = commissionStrategyId;
                    DB.Call("setting.strategy.anchor.Anchor.updateAnchor", changedMessage);

                    // After a successful write the row loses its changed and edit marks and its
                    // widgets are disabled again, so a later save does not send it twice.
                    element.RemoveAttr("changed").RemoveAttr("edit").ForEach(o => o.SetState(ElementState.STATE_DISABLED), "td > widget,td button");

                }
                catch (Exception ex)
                {
                    // On failure only the failing row is checked and scrolled into view, and then
                    // the exception is rethrown.
                    Q("#detail").UnselectAll();
                    element.SetState(ElementState.STATE_CHECKED).ScrollToView();
                    changed = false;
                    throw ex;
                }
                // Set after each row that saved, so the success alert appears only if at least one
                // row was written.
                changed = true;
            }, "#detail > tr[changed]");
            if (changed)
            {
                Alert("保存成功");
            }
            Q("#detail").DbRefresh();
        }
    }
}
