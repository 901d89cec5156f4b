/*
 * Lists abnormal address entries in a paged grid and lets the user search, add, edit and delete
 * them through named database procedures. Each change calls the insertOrUpdate or delete procedure
 * and then refreshes the grid, so the grid shows what the database now holds.
 */
namespace LorreZo.Control
{
    using CommonUtil;
    using Htmlayout;
    using System.Collections.Generic;
    using LorreZo.Model;
    using LorreZo.Service;

    [Window(Title = "异常地址", View = "setting/strategy/abnormal_address.html", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768, ExStyle = ExStyle.WS_EX_TOOLWINDOW | ExStyle.WS_EX_TOPMOST)]
    internal class AbnormalAddressWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The query name is attached to the list before the first bind, so the grid's own
            // paging and refresh reuse the same procedure.
            Q("#abnormal_address_list").Xcall("attach", "setting.strategy.AbnormalAddress.query");
            this.OnSearch();
        }

        [Click("#btn_search")]
        private void OnSearch()
        {
            // Collects every element marked qp inside the flat bar as named parameters. A new
            // filter added to the view therefore needs no change here.
            Dictionary<string, object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#abnormal_address_list").DbPageBind("setting.strategy.AbnormalAddress.query", queryParams);
        }

        [Click("#btn_new_blacklist"), Command("#mnu_new")]
        private void OnBlackListNew()
        {
            TextInput item = new TextInput
            {
                Title = "异常地址",
                AllowEmpty = false
            };
            TextInput input2 = new TextInput
            {
                Title = "备注",
                AllowEmpty = true
            };
            // Only an OK result saves. item.Value and input2.Value are read after the dialog
            // closes, so the entered text is taken from these same objects.
            if (IDOK == base.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { item, input2 }, null))
            {
                // Passing 0 as the id here, instead of a row's RecId as in the modify handler, is
                // what separates a new entry from an edit in this shared procedure.
                DB.Call("setting.strategy.AbnormalAddress.insertOrUpdate", 0, item.Value, input2.Value);
                Q("#abnormal_address_list").DbRefresh();
            }
        }

        [DblClickTR("#abnormal_address_list"), Command("#mnu_modify")]
        private void OnClickModify()
        {
            // Edits act on the checked row. Without one, the user gets an alert and nothing is
            // sent to the database.
            Element element = Q("#abnormal_address_list > tr:checked");
            if (element == null)
            {
                base.Alert("请先选中黑名单!", false, "星海ERP旗舰版");
            }
            else
            {
                TextInput item = new TextInput
                {
                    Title = "异常地址",
                    AllowEmpty = false,
                    Value = element.GetData("abnormal_addr", string.Empty)
                };
                TextInput input2 = new TextInput
                {
                    Title = "备注",
                    AllowEmpty = true,
                    Value = element.GetData("remark", string.Empty)
                };
                if (IDOK == base.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { item, input2 }, null))
                {
                    DB.Call("setting.strategy.AbnormalAddress.insertOrUpdate", element.RecId(), item.Value, input2.Value);
                    Q("#abnormal_address_list").DbRefresh();
                }
            }
        }

        [Click("#btn_del"), Command("#mnu_del")]
        private void OnClickDel()
        {
            // Unlike modify, delete works on every selected row id at once. For example, three
            // selected rows send a list of three ids in one call.
            List<int> list = Q("#abnormal_address_list").SelectedRowsId(false);
            if (list.Count == 0)
            {
                base.Alert("请先选中要删除的异常地址数据!", false, "星海ERP旗舰版");
            }
            else if (base.Confirm("确实要删除该异常地址吗？", "星海ERP旗舰版"))
            {
                // On a database error the method returns before the refresh, so the grid still
                // shows the rows as they were before the attempt.
                try
                {
                    DB.Exec("setting.strategy.AbnormalAddress.delete", list);
                }
                catch (DbException exception)
                {
                    base.ShowException(exception, "删除失败");
                    return;
                }
                Q("#abnormal_address_list").DbRefresh();
            }
        }
    }
}
