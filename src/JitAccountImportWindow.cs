/*
 * Lists imported JIT account statements with paged search, and shows the detail lines of the
 * checked statement. Importing runs the `jit_accounts_detail` import and refreshes the list unless
 * the import returns a dictionary, which is shown as an exception. Checking and deleting act only
 * on a checked row whose status is 10. A check rebinds just that row from a fresh read, while a
 * delete refreshes the whole list.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// JIT结账单导入
    /// </summary>
    [Window(View = "sales/jit/jit_account_import.html", Title = "账款明细导入", Width = 1024, Height = 768,
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    class JitAccountImportWindow : BaseWindow<object>
    {
        
        protected override void OnLoad()
        {
            // Attaches the detail list to its query so detail binds work from the first row click.
            Q("#accounts_detail_list").Xcall(Elements.ATTACH, "jit_accounts_detail_get");
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#accounts_list").DbPageBind("jit_accounts_query", param);
        }

        [ClickTR("#accounts_list")]
        void OnClickAccountListTr()
        {
            Element select = Q("#accounts_list > tr:checked");
            if(select == null)
            {
                return;
            }
            int rec_id = select.RecId();
            // A row with record id 0 leaves the detail list unchanged.
            if(rec_id != 0)
            {
                Q("#accounts_detail_list").DbBind("jit_accounts_detail_get", rec_id);
            }
        }
        

        /// <summary>
        /// 导入
        /// </summary>
        [Click("[import_code = jit_accounts_detail] button")]
        void OnClickImport()
        {
            // A dictionary result is treated as an error and shown. Any other result counts as a
            // completed import.
            object result = Q("[import_code=jit_accounts_detail]").Xcall(Elements.IMPORT, 0);
            if (result is Dictionary<string, object>)
            {
                ShowException(result);
            }
            else
            {
                Alert("导入完成");

                Q("#accounts_list").DbRefresh();
            }
        }

        /// <summary>
        /// 结账
        /// </summary>
        
        [Click("#btn_check")]
        [Command("#mnu_check")]
        void OnClickCheck()
        {
            Element select = Q("#accounts_list >tr:checked");
            if(select == null)
            {
                Alert("请选择结账单");
                return;
            }
            // Both check and delete accept only rows whose status data is 10; a missing status
            // reads as 0 and is rejected.
            int status = select.GetData("status", 0);
            if(status != 10)
            {
                Alert("单据状态不正确");
                return;
            }
            int rec_id = select.RecId();
            
            // After the check runs, the row is re-read by id and rebound in place, so its new
            // status shows without a full refresh.
            DB.Exec("jit_accounts_check",new object[] { rec_id });
            //刷新页面

            Row r = DB.Row("jit_accounts_get_by_id", new object[] { rec_id });
            select.Bind(r, "rec_id", "jit_accounts_query");
        }

        /// <summary>
        /// 删除
        /// </summary>
        
        [Click("#btn_delete")]
        [Command("#mnu_delete")]
        void OnClickDelete()
        {
            Element select = Q("#accounts_list > tr:checked");
            if (select == null)
            {
                Alert("请选择单据");
                return;
            }
            int status = select.GetData("status", 0);
            if (status != 10)
            {
                Alert("单据状态不正确");
                return;
            }

            // Deletion asks for confirmation, then re-queries the whole list, since the row no
            // longer exists.
            if (!Confirm("确定删除记录？"))
            {
                return;
            }
            int rec_id = select.RecId();
            DB.Exec("jit_accounts_delete",  new object[] { rec_id });
            Q("#accounts_list").DbRefresh();
        }
    }
}
