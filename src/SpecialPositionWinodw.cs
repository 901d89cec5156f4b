/*
 * Two dialogs for the special positions of one warehouse. SpecialPositionWinodw receives a
 * warehouse id, locks it into the search filter and lists matching rows page by page. New and
 * modify open SpecialPositionEditWindow with a SpecialPositionEditParams built from the locked
 * warehouse and, for modify, the checked row's position_id and zone_type, then refresh the list
 * when it returns OK. The edit dialog saves warehouse, position and zone type through a single
 * update call, whether the entry is new or existing.
 */
using Htmlayout;
using System.Data;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/cargo/special_position.html", Title = "特殊货位", Style = Style.WS_SYSMENU, Width = 850, Height = 600)]
    class SpecialPositionWinodw : BaseWindow<int>
    {
        public SpecialPositionWinodw() : base() { }

        protected override void OnLoad()
        {
            Q("#warehouse_id").SetValue(args,true);
            Q("#warehouse_id").SetState(ElementState.STATE_DISABLED, 0, true);

            // The search runs only after the warehouse filter is filled and locked, so the first
            // page is limited to that warehouse.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var query = this.ToQueryParam(".flat_bar", "[qp]");
            ElementExtension.DbPageBind(Q("#special_position_info"), "setting.WarehouseSpecialPosition.query", query);

        }

        [Click("#btn_new_special_position")]
        void OnClickAdd()
        {
            var paramDic = new SpecialPositionEditParams { WarehouseId = Q("#warehouse_id").IntegerValue };
            if (this.DoModal<SpecialPositionEditWindow, SpecialPositionEditParams>(null, paramDic, null) == ModalResult.OK)
            {
                Q("#special_position_info").DbRefresh();
            }
        }

        [Click("#btn_chg_special_position")]
        [DblClickTR("#special_position_info")]
        void OnClickModify()
        {
            Element row = Q("#special_position_info>tr:checked");
            if (row == null)
            {
                Alert("请选择特殊货位");
                return;
            }

            // Row data that is missing falls back to 0 for both position_id and zone_type.
            var paramDic = new SpecialPositionEditParams { WarehouseId = Q("#warehouse_id").IntegerValue, SpecialPositionId = row.GetData("position_id", 0), ZoneType = row.GetData("zone_type", 0) };
            if (this.DoModal<SpecialPositionEditWindow, SpecialPositionEditParams>(null, paramDic, null) == ModalResult.OK)
            {
                Q("#special_position_info").DbRefresh();
            }
        }
    }

    class SpecialPositionEditParams
    {
        public int WarehouseId;
        public int SpecialPositionId;
        public int ZoneType;

    }

    [Window(View = "setting/cargo/special_position_edit.html", Title = "编辑特殊货位", Style = Style.WS_SYSMENU, Width = 380, Height = 250)]
    class SpecialPositionEditWindow : BaseWindow<SpecialPositionEditParams>
    {
        public SpecialPositionEditWindow() : base() { }

        protected override void OnLoad()
        {

            Q("#warehouse_id").SetValue(args.WarehouseId, true);
            Q("#warehouse_id").SetState(ElementState.STATE_DISABLED, 0, true);

            // The position field is prefilled and locked only for a negative id; zero or positive
            // ids leave it empty and editable.
            if(args.SpecialPositionId < 0)
            {
                Q("#position_id").SetValue(args.SpecialPositionId, true);
                Q("#position_id").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            
            // A zone type of 0 leaves the selector at its default value.
            if(args.ZoneType > 0)
            {
                Q("#zone_type").SetValue(args.ZoneType, true);
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {

            DB.Call("setting.WarehouseSpecialPosition.update",Q("#warehouse_id").IntegerValue, Q("#position_id").IntegerValue,Q("#zone_type").IntegerValue);
                

            EndDialog(ModalResult.OK);
        }
       

    }
}
