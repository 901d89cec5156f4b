/*
 * A dialog orders the user's warehouses. Checked rows move up or down, and saving sends each
 * ticked warehouse with a rank taken from its position. The first two children are skipped as
 * non-data rows, so moving up never crosses them and ranking starts at index 2.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using System;
    using System.Collections.Generic;
    using LorreZo.Model;
    using LorreZo.Service;

    [Window(Style = Style.WS_THICKFRAME, Width=600, Height=400, View="setting/personal_warehouse.html", Title="我的仓库", ExStyle = ExStyle.WS_EX_TOPMOST)]
    internal class PersonalWarehouseWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
        }

        [Click("#btn_moveup")]
        private void OnMoveUpWarehouse()
        {
            Element r = base.Q("#warehouse_list > tr:checked");
            if (r != null)
            {
                Element prevTr = r.Prev();
                if (prevTr != null)
                {
                    // Stops a row from moving above index 2, so the two leading children keep
                    // their place.
                    if (prevTr.Index >= 2)
                    {
                        r.Swap(prevTr);
                        base.Q("#warehouse_list").Update(true);
                    }
                }
            }
        }

        [Click("#btn_movedown")]
        private void OnMoveDownWarehouse()
        {
            Element r = base.Q("#warehouse_list > tr:checked");
            if (r != null)
            {
                Element nextTr = r.Next();
                if (nextTr != null)
                {
                    r.Swap(nextTr);
                    base.Q("#warehouse_list").Update(true);
                }
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            Element e = base.Q("#warehouse_list");
            int len = e.ChildrenCount;
            List<object> data = new List<object>();
            // Ranks count down from len - 2 over ticked rows only. With five children and rows 2,
            // 3 and 4 all ticked, they get 3, 2 and 1. If row 3 is unticked, rows 2 and 4 get 3
            // and 2, and the unticked row is not sent.
            int i = 2;
            for (int j = 2; j < len; j++)
            {
                // The row's widget holds the tick; only ticked rows are saved.
                if (e.Child(j).Q("widget").BoolValue)
                {
                    data.Add(new KeyValueItem<int, int>(e.Child(j).RecId(), len - i));
                    i++;
                }
            }
            DB.Call("setting.Warehouse.updateMyWarehouse", new object[] { data });
            base.EndDialog(1);
        }

        protected override void OnUnload()
        {
        }
    }
}
