/*
 * Dialog that creates or edits a single storage position, driven by PositionSettingParams. A
 * nonzero PositionId means edit: the form is bound to the stored position, and the one-to-one
 * radio replaces the default when its goods type is 0. Saving collects the position fields from
 * the body and calls update with position_id, or create with the warehouse and zone ids when
 * PositionId is 0.
 */
using System.Data;
using LorreZo.Control;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// PositionId 0 selects create mode, and only create uses WarehouseId; ZoneId always fills the
    /// sub-zone list and is also stored when creating.
    /// </summary>
    class PositionSettingParams
    {
        public int PositionId;
        public int WarehouseId;
        public int ZoneId;
    }

    [Window(View = "setting/cargo/position_setting.html", Title = "货位设置", Style = Style.WS_SYSMENU, Width = 700, Height = 400)]
    class PositionSettingWindow : BaseWindow<PositionSettingParams>
    {
        public PositionSettingWindow() : base() { }

        protected override void OnLoad()
        {
            this.Field("sub_zone_id").DbBindSelect("setting.WarehousePosition.getSubZoneList", args.ZoneId);
            Q("#one_to_many").SetState(ElementState.STATE_CHECKED, 0, true);
            if (args.PositionId != 0)
            {
                Q("#position_detail").Bind("setting.WarehousePosition.getPosition", args.PositionId);

                // A missing goods type counts as 1, which keeps the preselected one_to_many
                // choice.
                int value = Q("[field='position_goods_type']").GetValue() != null ? Q("[field='position_goods_type']").GetValue().ToInteger() : 1;
                if (value == 0)
                {
                    Q("#one_to_many").SetState(0, ElementState.STATE_CHECKED, true);
                    Q("#one_to_one").SetState(ElementState.STATE_CHECKED, 0, true);
                }

            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }

            try
            {
                var paramDic = Q("body").Fields(false, "position_no", "sort_no", "sub_zone_id", "row", "column", "layer");
                if (args.PositionId != 0)
                {
                    paramDic["position_id"] = args.PositionId;
                    paramDic["position_goods_type"] = Q("input[name=release]:checked").AttrInt("value",0);
                    DB.Call("setting.WarehousePosition.update", paramDic);
                }
                else
                {
                    paramDic["warehouse_id"] = args.WarehouseId;
                    paramDic["zone_id"] = args.ZoneId;
                    paramDic["position_goods_type"] = Q("input[name=release]:checked").AttrInt("value", 0);
                    DB.Call("setting.WarehousePosition.create", paramDic);
                }
            }
            catch (DbException ex)
            {
                ShowException(ex);
                // After a database error the position number field gets focus so it can be
                // corrected.
                Q("[field='position_no']").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            Alert("保存成功！");
            EndDialog(ModalResult.OK);
        }
    }
}
