/*
 * Dialog that applies one stock relationship setting to the list of position ids passed as args.
 * It preselects the one_to_many option, and on save sends the value attribute of the checked
 * release radio, falling back to 0, to batchModifyPositionRelationship.
 */
using System.Collections.Generic;
using LorreZo.Control;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(Title = "修改库存关系", View = "setting/cargo/position_batch_modify_release.html", Style = Style.WS_SYSMENU, Width = 230, Height = 150)]
    class PositionBatchModifyRelationshipWindow : BaseWindow<List<int>>
    {
        public PositionBatchModifyRelationshipWindow() : base() { }

        protected override void OnLoad()
        {
            Q("#one_to_many").SetState(ElementState.STATE_CHECKED, 0, true);

        }
        protected override void OnUnload()
        {

        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            int release = Q("input[name=release]:checked").AttrInt("value",0);
            DB.Call("setting.WarehousePosition.batchModifyPositionRelationship", args, release);

            Alert("保存成功！");
            EndDialog(ModalResult.OK);

        }

    }
}
