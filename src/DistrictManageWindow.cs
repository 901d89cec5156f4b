/*
 * Lists the districts of one warehouse in two modes picked by args["open_flag"]. "manage" shows
 * the add and change buttons; any other value shows the choose and clear buttons and locks the
 * type and zone filters. In choose mode the result goes back through args["choose_district_id"],
 * holding the picked row's id, or 0 for no district. Add and modify open DistrictEditWindow
 * modally and refresh the list only when it returns OK. args must carry open_flag, warehouse_id
 * and warehouse_name; zone_id is optional.
 */
using System;
using System.Collections.Generic;
using LorreZo.Control;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    [Window( View = "setting/cargo/district_manage.html", Title = "管理片区", Style = Style.WS_SYSMENU, Width = 850, Height = 600)]
    class DistrictManageWindow : BaseWindow<Dictionary<String,Object>>
    {
        public DistrictManageWindow() : base() { }

        protected override void OnLoad()
        {
            //新建/编辑片区
            if (args["open_flag"].ToString() == "manage")
            {
                Q("#btn_add_district").SetStyleAttr("display", "block", true);
                Q("#btn_chg_district").SetStyleAttr("display", "block", true);
                Q("#btn_choose_district").SetStyleAttr("display", "none", true);
                Q("#btn_no_choose").SetStyleAttr("display", "none", true);
            }else//选择片区
            {
                Q("#btn_add_district").SetStyleAttr("display", "none", true);
                Q("#btn_chg_district").SetStyleAttr("display", "none", true);
                Q("#btn_choose_district").SetStyleAttr("display", "block", true);
                Q("#btn_no_choose").SetStyleAttr("display", "block", true);

                // choose_supply fixes the type filter to 1, and every other choose flag fixes it
                // to 2.
                if (args["open_flag"].ToString() == "choose_supply")
                {
                    Q("#type").SetValue(1,true);
                }else
                {
                    Q("#type").SetValue(2,true);
                }
                Q("#type").SetAttr("disabled", "disabled", true);

            }

            ElementExtension.DbBindSelect(Q("#zone_list"), "setting.WarehousePosition.getZoneList", args["warehouse_id"]);
            // The zone is preset only when the caller supplies zone_id, and only after
            // DbBindSelect has filled the options it selects from.
            if (args.ContainsKey("zone_id"))
            {
                Q("#zone_list").SetValue(args["zone_id"],true);
            }
            if (args["open_flag"].ToString() != "manage")
            {
                Q("#zone_list").SetAttr("disabled", "disabled", true);
            }
            Q("#warehouse_id").SetValue(args["warehouse_id"], true);
            Q("#warehouse_name").SetValue(args["warehouse_name"], true);

            // The first search runs after all filters are set, so the initial list already
            // reflects the fixed type, zone and warehouse.
            OnClickSearch();

        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var query = this.ToQueryParam(".flat_bar", "[qp]");
            ElementExtension.DbBind(Q("#district_list"), "setting.WarehouseDistrict.query", query);

        }

        [Click("#btn_add_district")]
        void OnClickAdd()
        {
            // Passing this window's args, which hold warehouse_id and warehouse_name, lets the
            // edit dialog create a district in this warehouse.
            if (this.DoModal<DistrictEditWindow, Dictionary<String, Object>>(null, args, null) == ModalResult.OK)
            {
                Q("#district_list").DbRefresh();
            }
        }
        [Click("#btn_chg_district")]
        [DblClickTR("#district_list")]
        void OnClickModify()
        {
            // Only the first checked row is used, and null means no row is checked;
            // double-clicking a row also lands here.
            Element district_list = Q("#district_list>tr:checked");
            if (district_list == null)
            {
                Alert("请选择片区");
                return;
            }

            var district_id = district_list.RecId();
            var dic = new Dictionary<String, Object>
            {
                { "district_id", district_id }
            };
            if (this.DoModal<DistrictEditWindow, Dictionary<String, Object>>(null, dic, null) == ModalResult.OK)
            {
                Q("#district_list").DbRefresh();
            }
        }
        [Click("#btn_choose_district")]
        void OnClickChoose()
        {
            // Choosing needs exactly one selected row; zero or several selections stop with an
            // alert before the confirmation is asked.
            var selected = Q("#district_list").SelectedRowsId();
            if (selected.Count == 0)
            {
                Alert("请选择片区");
                return;
            }
            if (selected.Count > 1)
            {
                Alert("请指定一个片区");
                return;
            }
            if (!Confirm("确定使用该片区吗？"))
            {
                return;
            }

            Element tr = Q("#district_list>tr:checked");
            int district_id = tr.RecId();

            args["choose_district_id"] = district_id;
            EndDialog(ModalResult.OK);

        }

        [Click("#btn_no_choose")]
        void OnClickNoChoose()
        {
            if (!Confirm("确定清空片区吗？"))
            {
                return;
            }

            // Zero is the result for clearing the district and goes back through the same key as a
            // real choice.
            args["choose_district_id"] = 0;
            EndDialog(ModalResult.OK);

        }
    }
}
