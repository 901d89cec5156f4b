/*
 * Shows the blacklist in a paged grid bound to the query procedure. The list can be filtered, and
 * entries can be added, edited and deleted. New and modify both open BlackListEditWindow modally
 * and refresh the grid only when it returns IDOK. Delete removes every selected row and re-runs
 * the search with the current filters.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View="setting/strategy/blacklist_query.html", Title="审单黑名单",
            Style=Style.WS_CAPTION | Style.WS_SYSMENU, Width=1024, Height=768)]
	class BlackListWindow : BaseWindow<object>
	{
        public BlackListWindow ()
		{	
		}
		
		protected override void OnLoad ()
		{
            // The grid is attached to the query before the first OnSearch binds it with
            // parameters.
            Q("#blacklist_query").Xcall("attach","setting.strategy.BlackList.query");
            OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch ()
        {
            // Gathers the filter values from elements marked [qp] inside the .flat_bar toolbar.
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#blacklist_query").DbPageBind("setting.strategy.BlackList.query", queryParam);
        }

        [Click("#btn_new_blacklist"), Command("#mnu_new")]
        void OnBlackListNew ()
        {
            // Default parameters leave blackId at 0, so the edit window starts empty and saves a
            // new entry.
            BlackListEditParams param = new BlackListEditParams();

            if (this.DoModal<BlackListEditWindow, BlackListEditParams>(null, param, null) == IDOK)
            {
                Q("#blacklist_query").DbRefresh();
            }

        }

        [DblClickTR("#blacklist_query"), Command("#mnu_modify")]
        void OnClickModify ()
        {
            // Works on the checked row, whether it was reached by double-click or by the menu.
            var row = Q("#blacklist_query > tr:checked");
            if (row == null)
            {
                Alert("请先选中黑名单!"); return;
            }

            BlackListEditParams param = new BlackListEditParams() {
                blackId = row.RecId(),
                type = row.GetData("type", 0),
                data = row.GetData("data", string.Empty),
                remark = row.GetData("remark", string.Empty),
                groupName = row.GetData("group_name", string.Empty)
            };

            if (this.DoModal<BlackListEditWindow, BlackListEditParams>(null, param, null) == IDOK)
            {
                Q("#blacklist_query").DbRefresh();
            }

        }

        [Click("#btn_del"), Command("#mnu_del")]
        void OnClickDel ()
        {
            // Collects the ids of all selected rows, and an empty selection stops before the
            // confirmation prompt.
            var selectRowIDs = Q("#blacklist_query").SelectedRowsId(false);
            if (selectRowIDs.Count == 0)
            {
                Alert("请先选中要删除的黑名单数据!");
                return;
            }

            if(!Confirm("确实要删除该黑名单吗？"))
                return;

            try {
                DB.Exec("setting.strategy.BlackList.delete", selectRowIDs);
            }
            catch (DbException err) {
                // On a database error the grid is not re-searched, so it still shows the rows as
                // they were.
                ShowException(err, "删除失败");
                return;
            }

            OnSearch();
        }


	}
}
