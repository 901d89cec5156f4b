/*
 * Lets the user reorder and tick logistics rows, then saves the ticked ones with descending sort
 * numbers. Children 0 and 1 of #logistics_list are never moved or saved; data rows start at index
 * 2.
 */
using System.Collections.Generic;
using System;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;
using EH = LorreZo.Control.ElementExtension;


namespace LorreZo.Control
{
    [Window(
           View = "setting/personal_logistics.html",
           Title = "我的物流",
           Style = Style.WS_VISIBLE | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
           Width = 600,
           Height = 400)]
    class PersonalLogisticsWindow : BaseWindow<object>
    {
        public PersonalLogisticsWindow() : base()
        {
        }

        protected override void OnLoad()
        {
           
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_moveup")]
        void OnMoveUpWarehouse()
        {
            Element ele = Q("#logistics_list > tr:checked");
            if (ele == null) { return; }
            Element prev = ele.Prev();
            if (prev == null) { return; }
            // Keeps a row at index 2 from swapping into the first two children.
            if (prev.Index < 2) { return; }
            ele.Swap(prev);
            Q("#logistics_list").Update();
        }


        [Click("#btn_movedown")]
        void OnMoveDownWarehouse()
        {
            Element ele = Q("#logistics_list > tr:checked");
            if (ele == null) { return; }
            Element next = ele.Next();
            if (next == null) { return; }
            ele.Swap(next);
            Q("#logistics_list").Update();
        }


        [Click("#btn_save")]
        void OnClickSave()
        {
            Element listEle = Q("#logistics_list");
            int logisticsCount = listEle.ChildrenCount;
            List<object> logisticsHideList = new List<object>();
            // newIndex advances only for ticked rows, so the numbers stay contiguous. Example:
            // five children, rows at 2, 3 and 4, with 3 unticked: row 2 gets 5-2=3, row 4 gets
            // 5-3=2.
            int newIndex = 2;
            for (int i = 2; i < logisticsCount; i++)
            {
                // Unticked rows are left out of the saved list entirely.
                if (!listEle.Child(i).Q("widget").BoolValue)
                {
                    continue;
                }
                logisticsHideList.Add(new KeyValueItem<int, int>(listEle.Child(i).RecId(), logisticsCount - newIndex));

                newIndex++;
            }
            // The list goes to the server as KeyValueItem pairs of record id and sort number, then
            // the dialog closes with IDOK.
            DB.Call("setting.Logistics.updateMyLogistics", logisticsHideList);
            EndDialog(IDOK);
        }
    }
}
