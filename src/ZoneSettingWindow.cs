/*
 * Dialog that creates or edits a warehouse zone, keyed by args["zoneId"] (nonzero means edit) or
 * by args["warehouseId"] for a new zone. The zone's stock relationship is stored as one id from 1
 * to 10. loadZonePositionRelationship turns that id into checked strategy radios and autobind
 * checkboxes, and getRelationshipId reads them back, so the two mappings must stay in step. On
 * save the id is written into the relationship_id field before the form's fields are collected,
 * then sent to insertZone or updateZone.
 */
using System;
using System.Collections.Generic;
using System.Data;
using LorreZo.Control;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "setting/cargo/zone_setting.html", Title = "货区", Style = Style.WS_SYSMENU, Width = 1030, Height = 670)]
    class ZoneSettingWindow : BaseWindow<Dictionary<String,Object>>
    {
        public ZoneSettingWindow() : base() { }

        protected override void OnLoad()
        {
            if (args.ContainsKey("zoneId") && (int)args["zoneId"] != 0)
            {
                //编辑
                Q("#zone_detail").Bind("setting.WarehousePosition.getZone", args["zoneId"]);

                // Type and warehouse are locked once the stored zone is bound, so an existing zone
                // cannot change them.
                Q("[field='type']").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("[field='warehouse_id']").SetState(ElementState.STATE_DISABLED, 0, true);

                // A zone without a stored relationship id is shown as 9, the same default a new
                // zone gets.
                int relationshipId = Q("[field='relationship_id']").GetValue()!=null ? Q("[field='relationship_id']").GetValue().ToInteger():9;
                loadZonePositionRelationship(relationshipId);


            }
            else if (args.ContainsKey("warehouseId"))
            {
                this.Field("warehouse_id").SetValue(args["warehouseId"], true);
                loadZonePositionRelationship(9);

            }

            // Runs after either branch so the zone_type attribute matches the type field as
            // loaded.
            changeType();


        }

        protected override void OnUnload()
        {

        }

        /// <summary>
        /// Maps the checked release and bind radios to a relationship id. Release 1, 2 and 3 each
        /// need a matching bind value (1 or 2, 3 or 4, 5 or 6) and throw AlertException otherwise;
        /// release 4 and 5 choose between 7/8 and 9/10 by their autobind checkbox. Any other
        /// release value, including the fallback 0, returns 9.
        /// </summary>
        private int getRelationshipId()
        {
            int relationshipId = 9;
            //按单入库，按单出库
            int release = Q("input[name=release]:checked").AttrInt("value",0);
            // A missing bind radio reads as 0, which makes release 1 to 3 throw.
            int bind = Q("input[name=bind]:checked") == null ? 0 : Q("input[name=bind]:checked").AttrInt("value", 0);
            switch (release)
            {
                case 1://按单入库
                    if (bind == 1)
                    {
                        relationshipId = 1;
                    }
                    else if (bind == 2)
                    {
                        relationshipId = 2;
                    }
                    else
                    {
                        throw new AlertException("请选择移位时默认货位配置");
                    }

                    break;
                case 2://按单出库
                    if (bind == 3)
                    {
                        relationshipId = 3;
                    }
                    else if (bind == 4)
                    {
                        relationshipId = 4;
                    }
                    else
                    {
                        throw new AlertException("请选择移位时默认货位配置");
                    }
                    break;
                case 3://按件入库
                    if (bind == 5)
                    {
                        relationshipId = 5;
                    }
                    else if (bind == 6)
                    {
                        relationshipId = 6;
                    }
                    else
                    {
                        throw new AlertException("请选择移位时默认货位配置");
                    }
                    break;
                case 4://按件出库
                    // OR-ing in STATE_CHECKED changes the state only when the box is unchecked, so
                    // unchecked gives 7 and checked gives 8.
                    if ((Q("#autobind1").GetState() | ElementState.STATE_CHECKED) != Q("#autobind1").GetState())
                    {
                        relationshipId = 7;
                    }
                    else
                    {
                        relationshipId = 8;
                    }

                    break;
                case 5://按件出入库
                    // Same test as above: an unchecked autobind2 gives 9, a checked one gives 10.
                    if ((Q("#autobind2").GetState() | ElementState.STATE_CHECKED) != Q("#autobind2").GetState())
                    {
                        relationshipId = 9;
                    }
                    else
                    {
                        relationshipId = 10;
                    }
                    break;
            }
            return relationshipId;
        }

        /// <summary>
        /// Inverse of getRelationshipId: checks the strategy radio for the id's pair, then the
        /// inner option, and for 7 to 10 clears or sets the autobind box instead. Ids outside 1 to
        /// 10 change nothing.
        /// </summary>
        private void loadZonePositionRelationship(int relationshipId)
        {
            switch (relationshipId)
            {
                case 1:
                    Q("#strategy12").SetState(ElementState.STATE_CHECKED,0,true);
                    Q("#strategy1").SetState(ElementState.STATE_CHECKED, 0, true);
                    break;
                case 2:
                    Q("#strategy12").SetState(ElementState.STATE_CHECKED, 0, true);
                    Q("#strategy2").SetState(ElementState.STATE_CHECKED, 0, true);
                    break;
                case 3:
                    Q("#strategy34").SetState(ElementState.STATE_CHECKED, 0, true);
                    Q("#strategy3").SetState(ElementState.STATE_CHECKED, 0, true);
                    break;
                case 4:
                    Q("#strategy34").SetState(ElementState.STATE_CHECKED, 0, true);
                    Q("#strategy4").SetState(ElementState.STATE_CHECKED, 0, true);
                    break;
                case 5:
                    Q("#strategy56").SetState(ElementState.STATE_CHECKED, 0, true);
                    Q("#strategy5").SetState(ElementState.STATE_CHECKED, 0, true);
                    break;
                case 6:
                    Q("#strategy56").SetState(ElementState.STATE_CHECKED, 0, true);
                    Q("#strategy6").SetState(ElementState.STATE_CHECKED, 0, true);
                    break;
                case 7:
                    Q("#strategy78").SetState(ElementState.STATE_CHECKED, 0, true);
                    Q("#autobind1").SetState(0,ElementState.STATE_CHECKED, true);
                    break;
                case 8:
                    Q("#strategy78").SetState(ElementState.STATE_CHECKED, 0, true);
                    Q("#autobind1").SetState(ElementState.STATE_CHECKED, 0, true);
                    break;
                case 9:
                    Q("#strategy910").SetState(ElementState.STATE_CHECKED, 0, true);
                    Q("#autobind2").SetState(0, ElementState.STATE_CHECKED, true);
                    break;
                case 10:
                    Q("#strategy910").SetState(ElementState.STATE_CHECKED, 0, true);
                    Q("#autobind2").SetState(ElementState.STATE_CHECKED, 0, true);
                    break;
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }

            if (args == null)
            {
                Alert("请选择仓库");
                return;
            }

            int aisleNoLen = Q("[field='aisle_no_len']").IntegerValue;
            // Values of 128 or more are refused, so the aisle number length tops out at 127.
            if(aisleNoLen>=128)
            {
                Alert("过道编号长度不能超过127");
                return;
            }

            try
            {
                int zoneId = 0;
                if (args.ContainsKey("zoneId") && (int)args["zoneId"] != 0)
                {
                    zoneId = (int)args["zoneId"];
                    // Editing asks for confirmation only when is_disabled is nonzero; a new zone
                    // instead confirms its type, which is locked afterwards.
                    if(Q("[field='is_disabled']").GetValue().ToInteger()!=0)
                    {
                        if (!Confirm("停用货区将停用该货区所有正在使用的货位！！"))
                        {
                            return;
                        }
                    }
                  
                }
                else
                {
                    if (!Confirm("请确认货区类型是否正确, 添加后不可修改！！"))
                    {
                        return;
                    }

                }

                // The id must be written before the fields are collected below so it is saved with
                // them; getRelationshipId throws AlertException for an incomplete choice before
                // any database call.
                Q("[field='relationship_id']").SetValue(getRelationshipId(), true);

                // Fields marked not_update or not_insert are left out of the saved values.
                var zoneChange = Q("#zone_detail").Inputs("[field]:not([not_update]):not([not_insert])");

                if (zoneId == 0)
                {
                    DB.Call("setting.WarehousePosition.insertZone", zoneChange);
                }else
                {
                    DB.Call("setting.WarehousePosition.updateZone", zoneId, zoneChange);
                }
            }
            catch (DbException ex)
            {
                ShowException(ex);
                // After a database error the zone number field gets focus.
                Q("[field='zone_no']").SetState(ElementState.STATE_FOCUS, 0, true);
                return;
            }

            Alert("保存成功！");
            EndDialog(ModalResult.OK);
        }

        [SelectChanged("[field='type']")]
        void changeType()
        {
            // Runs at load and on each type change, keeping the zone_type attribute of
            // #zone_detail equal to the selected type.
            int zone_type = Q("[field='type']").IntegerValue;
            Q("#zone_detail").SetAttr("zone_type", zone_type, true);
        }
    }
}
