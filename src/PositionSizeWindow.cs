/*
 * Dialog that edits the list of position sizes. Rows come from allSize, the add button appends a
 * blank template row, and save sends the id and name of each row marked changed to saveSize as one
 * list.
 */
using System;
using System.Collections.Generic;
using System.Data;
using LorreZo.Control;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "setting/cargo/position_size.html", Title = "货位型号", Style = Style.WS_SYSMENU, Width = 800, Height = 450)]
    class PositionSizeWindow : BaseWindow<Boolean>
    {
        public PositionSizeWindow() : base() { }

        protected override void OnLoad()
        {
            ElementExtension.DbBind(Q("#position_size_list"), "setting.WarehousePosition.allSize");

        }

        [Click("#btn_add")]
        void OnClickAdd()
        {
            var position_size_list = Q("#position_size_list");
            var row = position_size_list.RowTemplate();
            position_size_list.Append(row,true);

        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            //检查是否有修改
            var changedList = new List<Object>();
            // Only rows carrying the changed attribute are collected, and when there are none the
            // dialog stays open without calling the database.
            Q("#position_size_list").ForEach(tr => {
                changedList.Add(new Object[]{tr.RecId(), tr.Field("name").StringValue});
            }, "tr[changed]");

            if (changedList.Count == 0)
            {
                Alert("没有修改,无需保存");
                return;
            }

            DB.Call("setting.WarehousePosition.saveSize", changedList);

            EndDialog(ModalResult.OK);
        }
    }
}
