/*
 * Dialog that takes a list of ids as args, reads the aisle number from the form after validation,
 * and passes both to the modifyAisleNo database call. It closes with OK only if that call raises
 * no DbException.
 */
using System;
using System.Collections.Generic;
using LorreZo.Control;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "setting/cargo/aisleno_modify.html", Title = "修改过道编号", Style = Style.WS_SYSMENU, Width = 380, Height = 250)]
    class AisleNoModifyWindow : BaseWindow<List<int>>
    {
        public AisleNoModifyWindow() : base() { }

        protected override void OnLoad()
        {

        }

        [Click("#btn_save")]
        void OnClickAdd()
        {
            if (!Validate())
            {
                return;
            }

            try
            {
                String aisle_no = Q("#aisle_no").StringValue;

                DB.Call("setting.WarehousePosition.modifyAisleNo", args, aisle_no);
            }
            catch (DbException ex)
            {
                ShowException(ex);
                // After a database error the dialog stays open and focus goes back to the aisle
                // number field.
                Q("[field='aisle_no']").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            EndDialog(ModalResult.OK);
        }

    }
}
