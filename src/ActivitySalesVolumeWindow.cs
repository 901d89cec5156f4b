/*
 * Main window for sales-volume strategies. The top list is filled page by page from a query built
 * from the filter bar. Checking a row, or switching tabs, rebinds the bottom tabs (shop, brand,
 * spec) to that row's event date. The tab buttons act on whichever tab is open, because
 * SalesBindTab passes the open panel's name to a callback that turns it into the list id
 * "#name_list". The popup menu acts on the checked row of the top list. Edits open the change
 * dialog and new strategies open the create dialog, and each refreshes the affected list only when
 * the dialog returns IDOK.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
namespace LorreZo.Control
{
    [Window(View = "setting/stock/activity_sales_volume_setting.html", Title = "销量波动平衡策略", Width = 900, Height = 600, Style = Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    internal class ActivitySalesVolumeWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // Registers each bottom-tab list with the query it is filled from.
            this.BindAttach(new Dictionary<string, string>()
            {
                {"#salse_activity_shop_list",    "setting.ActivitySales.queryShop"},
                {"#salse_activity_brand_list",   "setting.ActivitySales.queryBrand"},
                {"#salse_activity_spec_list",    "setting.ActivitySales.querySpec"}
            });
            // Fills the list once on open with the default filters.
            OnClickSearch();
        }
        //查询按钮显示数据结果在界面下方
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Syncs the filter panels to the type radio first, so the visible inputs match the
            // query being built.
            OnClickChgType();
            // Collects every [qp] element inside .flat_bar as a query parameter.
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#salse_activity_list").DbPageBind("setting.ActivitySales.query", queryParam);
        }
        //数据导入，设置import_code数据标记属性，HTMLayout框架系统内部使用
        [Click("[import_code='activity_sales_volume'] button")]
        void OnImportNew(Element e)
        {
            Q("[import_code='activity_sales_volume']").Import(false);
        }
        //新建活动，弹出新窗口
        [Click("#btn_new")]
        void OnClickNew()
        {
            // The create dialog closes with 1 (IDOK) only after a successful save, so a cancelled
            // dialog leaves the list as it is.
            if (DoModal("ActivitySalesVolumeNewWindow") == Window.IDOK)
            {
                Q("#salse_activity_list").Xcall("refresh");
            }
        }
        //单选按钮，点击事件
        [SelectChanged("#radio_type")]
        void OnClickChgType()
        {
            int changeType = Q("#radio_type_value").IntegerValue;
            // Brand (2) shows the brand filter; goods (3) and spec code (4) share one text filter
            // whose label is switched; any other value hides both.
            switch (changeType)
            {
                case 2://按品牌
                    Q("#brand_chg").SetStyleAttr("display", "block");
                    Q("#nonono").SetStyleAttr("display", "none");
                    break;
                case 3://按货品
                    Q("#brand_chg").SetStyleAttr("display", "none");
                    Q("#nonono").SetStyleAttr("display", "block");
                    Q("#biaoti").SetValue("货品编号:");
                    break;
                case 4://按商家编码
                    Q("#brand_chg").SetStyleAttr("display", "none");
                    Q("#nonono").SetStyleAttr("display", "block");
                    Q("#biaoti").SetValue("商家编码:");
                    break;
                default:
                    Q("#brand_chg").SetStyleAttr("display", "none");
                    Q("#nonono").SetStyleAttr("display", "none");
                    break;
            }
        }
        [ClickTR("#salse_activity_list")]
        void OnClickOrderList()
        {
            var current = Q("#salse_activity_list > tr:checked:not(.header)");
            // No checked data row means there is no date to bind the tabs to, so they are left
            // unchanged.
            if (current == null) return;
            // BindTab calls OnBindTab with the open panel's name, and the checked row's event date
            // is passed through as its last argument.
            this.BindTab("#bottom_tabs", this.OnBindTab, current.Field("event_date").StringValue);
        }
        [Expanded("#bottom_tabs")]
        void OnSwitchBottomTabs()
        {
            // Switching tabs binds the newly shown tab to the same checked row.
            OnClickOrderList();
        }
        //点停用
        [Click("#btn_disabled")]
        void OnClickDisabled()
        {
            SalesBindTab("#bottom_tabs", this.OnBindDisabled);
        }
        //点恢复
        [Click("#btn_regain")]
        void OnClickRegain()
        {
            SalesBindTab("#bottom_tabs", this.OnBindEnable);
        }
        //单击改  双击改
        [Click("#btn_edit"), DblClickTR("#bottom_tabs tr")]
        void OnChangeClick()
        {
            SalesBindTab("#bottom_tabs", this.OnBindChangeClick);
        }
        //弹出menu菜单   点击停用全局
        [Command("#mnu_query_is_disabled")]
        void OnClickGlobalDisabled()
        {
            OnGlableClick(true);
        }
        //弹出menu菜单   点击恢复全局
        [Command("#mnu_query_is_regain")]
        void OnClickGlobalRegain()
        {
            OnGlableClick(false);
        }
        //弹出menu菜单   点击修改全局
        [Command("#mnu_query_is_change"), DblClickTR("#salse_activity_list >tr:not(.header):checked")]
        void OnClickGlobalChange()
        {
            // The selector does not exclude the header row, unlike the double-click trigger above.
            Element current = Q("#salse_activity_list >tr:checked");
            if (current == null)
            {
                Alert("请选择要修改的全局策略");
                return;
            }
            ActivitySalesVolumeChangeParams param = new ActivitySalesVolumeChangeParams();
            param.recId = current.RecId();
            param.eventDate = current.Field("event_date").StringValue;
            // The top list holds global strategies, so the type is fixed at 1 and the name is
            // fixed as well.
            param.type = 1;
            param.name = "全局";
            param.ratio = current.Field("salse_ratio").DecimalValue;
            param.isIgnore = current.GetData("is_ignore", false);
            param.ignoreUseDay = current.GetData("ignore_use_day", 0);
            // A row with no shop_name field is shown as all shops.
            param.shopName = current.Field("shop_name") == null ? "全部" : current.Field("shop_name").StringValue;

            if (DoModal<ActivitySalesVolumeChangeWindow, ActivitySalesVolumeChangeParams>(null, param)
                == Window.IDOK)
            {
                Q("#salse_activity_list").DbRefresh();
            }
        }
        //弹出菜单初始化
        [UpdatePopupUI("#salse_activity_menu")]
        void OnInitPopupMenu(Element e)
        {
            // Only warns when no row is checked; it does not change the menu.
            Element current = Q("#salse_activity_list > tr:checked");
            if (current == null)
            {
                Alert("请选中要操作的行!");
                return;
            }
        }
        //绑定tab
        void OnBindTab(string name, Element el, string date)
        {
            // The name is the panel name of the open tab; any other name binds nothing.
            switch (name)
            {
                case "salse_activity_shop":
                    Q("#salse_activity_shop_list").DbPageBind("setting.ActivitySales.queryShop", date);
                    break;
                case "salse_activity_brand":
                    Q("#salse_activity_brand_list").DbPageBind("setting.ActivitySales.queryBrand", date);
                    break;
                case "salse_activity_spec":
                    Q("#salse_activity_spec_list").DbPageBind("setting.ActivitySales.querySpec", date);
                    break;
            }
        }
        //获取tab, 选中行
        void SalesBindTab(string name, System.Action<string> cb)
        {
            Element el = Q(name);
            // Finds the strip item of the open tab; without one the callback is not called.
            Element sel = el.Q(".strip > [panel]:current");
            if (sel == null) return;
            string panel = sel.Attr("panel");
            sel = el.Q(string.Format(":root > [name={0}]", panel));
            cb(panel);
        }
        //点击停用 停用销量波动平衡策略
        void OnBindDisabled(string name)
        {
            // The list id is built from the panel name, for example "salse_activity_brand" gives
            // "#salse_activity_brand_list".
            Element end = Q(string.Format("#{0}_list", name));
            if (end == null)
            {
                Alert("请重新选中");
                return;
            }

            // Nothing is sent when no rows are selected; otherwise all selected ids are disabled
            // in one call and the list reloads.
            List<int> select = end.SelectedRowsId();
            if (select.Count == 0) return;
            DB.Call("setting.ActivitySales.disable", select);
            end.Xcall("refresh");
        }
        //点击恢复 恢复销量波动平衡策略
        void OnBindEnable(string name)
        {
            Element end = Q(string.Format("#{0}_list", name));
            if (end == null)
            {
                Alert("请重新选中");
                return;
            }

            // Mirrors OnBindDisabled but calls the enable procedure.
            List<int> select = end.SelectedRowsId();
            if (select.Count == 0) return;
            DB.Call("setting.ActivitySales.enable", select);
            end.Xcall("refresh");
        }
        //全局停用或恢复策略
        void OnGlableClick(bool disable)
        {
            Element current = Q("#salse_activity_list >tr:checked");
            if (current == null)
            {
                Alert("请重新选中");
                return;
            }
            // The procedures take a list of ids, so the single checked row is wrapped in one.
            List<int> recIds = new List<int>();
            recIds.Add(current.RecId());
            if (disable)
            {
                DB.Call("setting.ActivitySales.disable", recIds);
            }
            else
            {
                DB.Call("setting.ActivitySales.enable", recIds);
            }
            Q("#salse_activity_list").DbRefresh();
        }
        //修改时修改几个界面共用的方法
        void OnBindChangeClick(string name)
        {
            Element currentShow;//要所在修改的界面
            // Uses the checked row of the open tab's list; the type and name filled in below
            // depend on which tab that is.
            Element current = Q(string.Format("#{0}_list >tr:checked", name));
            if (current == null)
            {
                Alert("请重新选中");
                return;
            }
            ActivitySalesVolumeChangeParams param = new ActivitySalesVolumeChangeParams();
            param.recId = current.RecId();
            param.eventDate = current.Field("event_date").StringValue;
            param.ratio = current.Field("salse_ratio").DecimalValue;
            param.isIgnore = current.GetData("is_ignore", false);
            param.ignoreUseDay = current.GetData("ignore_use_day", 0);
            param.shopName = current.Field("shop_name").StringValue;
            // The type codes 1, 2 and 4 match the ones the edit dialog switches on. Brands show
            // brand_name and specs show spec_no as the target name.
            switch (name)
            {
                case "salse_activity_shop"://按店铺
                    currentShow = Q("#salse_activity_shop_list");
                    param.type = 1;
                    break;
                case "salse_activity_brand"://按品牌
                    currentShow = Q("#salse_activity_brand_list");
                    param.type = 2;
                    param.name = current.Field("brand_name").StringValue;
                    break;
                case "salse_activity_spec"://按规格
                    currentShow = Q("#salse_activity_spec_list");
                    param.type = 4;
                    param.name = current.Field("spec_no").StringValue;
                    break;
                // An unknown panel returns without opening the dialog.
                default: return;
            }

            if (DoModal<ActivitySalesVolumeChangeWindow, ActivitySalesVolumeChangeParams>(null, param)
                == Window.IDOK)
            {
                // Only the tab list that was edited is refreshed, not the top list.
                currentShow.DbRefresh();
                return;
            }
        }

    }
}
