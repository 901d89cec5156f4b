/*
 * Maintains brand rights. GoodsBrandRightsMgrWindow lists rights with paging, shows the change log
 * of the clicked row in a bottom tab, and opens GoodsBrandRightsEditWindow to create or change a
 * right. The two windows pass a dictionary of arguments in which is_new chooses between a blank
 * form and loading an existing record by rec_id. The right list and the log list are re-read only
 * when the edit dialog returns IDOK.
 */
using System.Collections.Generic;

using Htmlayout;
using LorreZo.Model;
using LorreZo.Control;


namespace LorreZo.Control
{
    [Window(View = "goods/goods_brand_rights/goods_brand_rights_mgr.html"
       , Title = "品牌权限管理", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_TABSTOP, Width = 1024, Height = 768)]
    class GoodsBrandRightsMgrWindow : BaseWindow<object>
    {

        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var args = this.ToQueryParam(".flat_bar");

            Q("#goods_brand_rightlist").DbPageBind("goods.BrandRight.query", args);

        }

        [ClickTR("#goods_brand_rightlist")]
        void OnSelectedOrder()
        {
            Element ele = Q("#goods_brand_rightlist > tr:checked");
            // The checked row is tested for validity as well as null before its id is used for the
            // tabs.
            if (ele == null || ele.IsValid() == false)
                return;
            this.BindTab("#bottom_tabs", OnBindTab, ele.RecId());
        }

        void OnBindTab(string name, Element el, int rightId)
        {
            // Only the log tab is handled, and any other tab name binds nothing.
            switch (name)
            {
                case "goods_brand_right_log"://权限变更日志
                    Q("#goods_brand_right_log_list").DbBind("goods.BrandRight.getLog", rightId);
                    break;
            }
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            // No rec_id is set for a new right. The edit window reads rec_id only when is_new is
            // false.
            args["is_new"] = true;
            if (DoModal<GoodsBrandRightsEditWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                Q("#goods_brand_rightlist").DbRefresh();
                Q("#goods_brand_right_log_list").DbRefresh();
            }
        }

        [Click("#btn_chg")]
        [DblClickTR("#goods_brand_rightlist")]
        void OnClickChg()
        {
            Element ele_o = Q("#goods_brand_rightlist > tr:checked");
            if (ele_o == null)
            {
                Alert("请选择要修改的权限");
                return;
            }

            Dictionary<string, object> args = new Dictionary<string, object>();
            args["is_new"] = false;
            args["rec_id"] = ele_o.RecId();
            if (DoModal<GoodsBrandRightsEditWindow, Dictionary<string, object>>(null, args) == IDOK)
            {
                Q("#goods_brand_rightlist").DbRefresh();
                Q("#goods_brand_right_log_list").DbRefresh();
            }

        }
    }


    [Window(View = "goods/goods_brand_rights/goods_brand_rights_edit.html"
       , Title = "品牌权限编辑", Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN | Htmlayout.Style.WS_TABSTOP, Width = 600, Height = 400)]
    class GoodsBrandRightsEditWindow : BaseWindow<Dictionary<string, object>>
    {

        protected override void OnLoad()
        {
            // The && short-circuits, so for a new record rec_id is never read. An existing record
            // whose rec_id is 0 also skips loading.
            if (!(bool)args["is_new"] && (int)args["rec_id"] != 0)
            {
                Q("#goods_brand_rights_list").DbBind("goods.BrandRight.getRight", args["rec_id"]);
            }
        }


        [Click("#btn_save")]
        void OnClickSave()
        {
            // An employee is required, and 0 counts as no selection.
            if (Q("[field=employee_id]").IntegerValue == 0)
            {
                Alert("请选择员工");
                return;
            }
            // Only fields without not_update or not_insert are collected. Employee and brand names
            // are taken from the pickers' captions so the record carries display names along with
            // the ids.
            Dictionary<string, object> data = Q("#goods_brand_rights_list").Inputs("[field]:not([not_update]):not([not_insert])");
            data["employee_name"] = Q("[field=employee_id] > caption").GetText();
            data["brand_name"] = Q("[field=brand_id] > caption").GetText();

            // rec_id 0 marks an insert for rightEdit, and otherwise the edited record's id is
            // sent.
            if ((bool)args["is_new"])
            {
                data["rec_id"] = 0;
            }
            else
            {
                data["rec_id"] = args["rec_id"];
            }
            try
            {
                DB.Call("goods.BrandRight.rightEdit", data);
            }
            catch (DbException ex)
            {
                // On a database error the dialog stays open so the input can be corrected.
                ShowException(ex);
                return;
            }
            // The dialog closes with result 1 only after a successful save, so the caller
            // refreshes its lists.
            this.EndDialog(1);
        }
    }
}
