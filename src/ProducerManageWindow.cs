/*
 * Producer list window that binds #detail to a query built from the search bar's [qp] fields. It
 * opens ProducerEditWindow to add or change a row and deletes the checked row. A result of 1 from
 * the edit dialog triggers a refresh: the whole list after adding, only the edited row after
 * changing.
 */
namespace LorreZo.Control
{
    using System.Collections.Generic;
    using LorreZo.Model;
    using Htmlayout;
    [WindowAttribute(View = "setting/producer/producer_manage.html", Style = Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Title = "生产商管理", Width = 900, Height = 600)]
    class ProducerManageWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            this.OnSearch();
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            int res = this.DoModal<ProducerEditWindow, int>(null, 0);
            if (res == 1)
            {
                Q("#detail").DbRefresh();
            }
        }

        [Click("#btn_chg"), DblClickTR("#detail")]
        void OnModify()
        {
            Element tr = Q("#detail > tr:checked");
            if (tr == null)
            {
                this.Alert("请选择生产商");
                return;
            }
            int recId = tr.RecId();
            int res = this.DoModal<ProducerEditWindow, int>(null, recId);
            if (res == 1)
            {
                // Only the edited row is reloaded by its id, and rec_id is set again so later
                // edits and deletes still find it.
                tr.Bind("setting.Producer.queryOne", recId).SetAttr("rec_id", recId);
            }
        }

        [Click("#btn_delete")]
        void OnDelete()
        {
            Element tr = Q("#detail > tr:checked");
            if (tr == null)
            {
                this.Alert("请选择生产商");
                return;
            }
            if (!this.Confirm("确定删除该生产商吗?"))
            {
                return;
            }
            int recId = tr.RecId();
            // The delete runs only after confirmation, and the list is then queried again rather
            // than the row being removed locally.
            DB.Call("setting.Producer.delete", recId);
            Q("#detail").DbRefresh();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#detail").DbBind("setting.Producer.query", qp);
        }
    }
}
