/*
 * Dialog that creates or edits one district, sharing its argument dictionary with the database
 * calls. A district_id key selects edit mode: the stored district is fetched, its warehouse fields
 * are copied into args, and zone, type and number are filled in, with zone and type locked.
 * Without that key, the zone list is filled for the warehouse_id already in args. Saving copies
 * zone, type and district number into the same args dictionary and passes it whole to
 * createOrUpdate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Control;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "setting/cargo/district_edit.html", Title = "编辑片区", Style = Style.WS_SYSMENU, Width = 380, Height = 250)]
    class DistrictEditWindow : BaseWindow<Dictionary<String, Object>>
    {
        public DistrictEditWindow() : base() { }

        protected override void OnLoad()
        {
            if (args.ContainsKey("district_id"))
            {
                //编辑
                IDictionary<String, Object> district = (IDictionary<String, Object>)DB.Call("setting.WarehouseDistrict.getDistrict", args["district_id"]);
                // Edit callers pass only district_id, so warehouse id and name come from the
                // stored district and are written into args for the code after the branch.
                args["warehouse_id"] = district["warehouse_id"];
                args["warehouse_name"] = district["warehouse_name"];

                ElementExtension.DbBindSelect(Q("#zone_list"), "setting.WarehousePosition.getZoneList", args["warehouse_id"]);
                Q("#zone_list").SetValue(district["zone_id"], true);
                Q("#type").SetValue(district["district_type"], true);
                Q("#district_no").SetValue(district["district_no"], true);
                Q("#zone_list").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#type").SetState(ElementState.STATE_DISABLED, 0, true);

            }else
            {
                ElementExtension.DbBindSelect(Q("#zone_list"), "setting.WarehousePosition.getZoneList", args["warehouse_id"]);
            }

            Q("#warehouse_id").SetValue(args["warehouse_id"],true);
            Q("#warehouse_name").SetValue(args["warehouse_name"],true);
        }

        [Click("#btn_save")]
        void OnClickSave()
        {

            try
            {
                args["zone_id"] = Q("#zone_list").IntegerValue;
                args["type"] = Q("#type").IntegerValue;
                args["district_no"] = Q("#district_no").StringValue;


                DB.Call("setting.WarehouseDistrict.createOrUpdate", args);

            }
            catch (DbException ex)
            {
                ShowException(ex);
                return;
            }
            EndDialog(ModalResult.OK);

        }

    }
}
