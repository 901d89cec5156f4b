/*
 * Windows for shop settings. ShopManageWindow lists shops in #shop_list and works on the checked
 * row: it calls named DB procedures, refreshes grids and opens external authorization pages. The
 * smaller dialogs pass data through their args object. Each handler queries the checked row again
 * on every call instead of keeping it. Priority moves are staged on the rows and written only when
 * the save-priority button collects them. DateWindow, ShopSelectWindow and ShopMultiSelectWindow
 * fill fields of their params object and finish with EndDialog(1), which callers check before
 * reading the results.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using fastJSON;

namespace LorreZo.Control
{
    [Window(View = "setting/shop/shop_mgr.html", Style = Style.WS_OVERLAPPED, Title = "店铺管理",  Width = 900, Height = 600, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class ShopManageWindow : BaseWindow<object>
    {
        /// <summary>
        /// Set only by OnClickAuthGuide from the checked row and read only there. Other handlers
        /// declare their own local shopId, which hides this field.
        /// </summary>
        int shopId;
        int shopType;
        int shopSubType;

        /// <summary>
        /// Binds the shop list with the current filter through the same path as the search button.
        /// It then passes the logistics list procedure name to #company_list through its attach
        /// script call.
        /// </summary>
        protected override void OnLoad()
        {
            OnSearch();
            Q("#company_list").Xcall("attach", "setting.Shop.getLogisticsList");
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            // Gathers the filter inputs under .flat_bar into a parameter dictionary. DbPageBind
            // runs the query procedure with those parameters and binds the result to the grid page
            // by page.
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar");
            Q("#shop_list").DbPageBind("setting.Shop.query", param);
        }

        [Command("#mnu_stop")]
        void ChangeIsDisabled(Element ele)
        {
            var el = Q("#shop_list > tr:checked");
            if (el == null)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }
            if (!ModelUtils.HasRight("setting_basic_shop_disable"))
            {
                Alert("权限不足！");
                return;
            }
            // This compares the displayed text of the is_disabled field with 是. The move handlers
            // instead read the numeric is_disabled data value, where 1 means disabled.
            string is_disabled = el.Field("is_disabled").StringValue;
            if (is_disabled == "是")
            {
                Alert("店铺已经停用");
                return;
            }
            // The shop id comes from row data and defaults to 0. The procedure is called with 1 as
            // the new disabled state.
            var shop_id = el.GetData("shop_id", 0);
            var shop_name = el.Field("shop_name").StringValue;
            string op = "停用";
            if (!Confirm("确定要" + op + shop_name + "店铺吗?"))
                return;
            DB.Call("setting.NewShop.changeIsDisabled", shop_id, 1);
            Alert("操作成功");
        
        }

        [Click("#btn_guide_auth")]
        [Command("#mnu_auth")]
        void OnClickAuthGuide(Element te)
        {
            var sel = Q("#shop_list > tr:checked");
            if (sel == null)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }
            if (!Confirm("确认对店铺【" + sel.Field("shop_name").Value + "】授权？"))
                return;
            // RecId gives the shop id. The platform and sub-platform ids default to 0 when the row
            // lacks them.
            shopId = sel.RecId();
            shopType = sel.GetData("platform_id", 0);
            shopSubType = sel.GetData("sub_platform_id", 0);
            var key = DB.Call("setting.Shop.getSecret", shopId);
            // The state is the session id followed by -shopId-shopType-. For example, shop 12 on
            // platform 3 gives the SID followed by -12-3-.
            string state = Session.SID() + string.Format("-{0}-{1}-", shopId, shopType);
            // The MD5 covers the shop secret followed by the state. The URL carries the escaped
            // state, then the digest directly after it, then -subType-v3. For example,
            // sub-platform 0 ends the URL with -0-v3.
            string md5 = Utils.MD5String(key + state);
            string url = "http://erp.vendor.example/auth_forward.php?p=" + shopType + "&sp=" + shopSubType + "&state=" + Uri.EscapeDataString(state) + md5 + "-" + shopSubType + "-v3";
            Utils.ShellExec(url);
        }

        [Command("#btn_auth_return")]
        void OnClickAuthReturn(Element te)
        {
            var sel = Q("#shop_list > tr:checked");
            if (sel == null)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }
            int ptid = sel.GetData("platform_id", 0);
            // Only platform ids 1, 3, 6 and 9 get past this check. Any other id shows the alert
            // and opens nothing.
            if (ptid != 1 && ptid != 3 && ptid != 6 && ptid != 9)
            {
                Alert("仅支持对淘宝、京东、1号店、阿里巴巴平台的店铺进行授权返款");
                return;
            }
            string sid = Session.SID();
            // tid is the MD5 of the session id joined with a fixed suffix. It is sent next to the
            // plain sid.
            string tid = Utils.MD5String(sid + "REBATE_SALT_PLACEHOLDER");
            // pid is derived from the platform id: 3 gives 2, 6 gives 3, 9 gives 5, and the
            // remaining accepted id, 1, gives 1.
            string url = "http://crm.vendor.example/customer_rebates.php?sid=" + sid + "&tid=" + tid + "&pid="
                + (ptid == 3 ? 2 : (ptid == 6 ? 3 : (ptid == 9 ? 5 : 1)));
            Utils.ShellExec(url);
        }

        [Click("#btn_manual_auth")]
        void OnClickManualAuth()
        {
            var sel = Q("#shop_list > tr:checked");
            if (sel == null)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }
            // Opens the manual authorization dialog with the checked shop id. The list is rebound
            // afterwards whatever the dialog returns.
            DoModal<ShopAuthInputWindow, int>(null, sel.RecId());
            Q("#shop_list").DbRefresh();
        }

        [ClickTR("#shop_list")]
        void OnClickShop()
        {
            // The header row is excluded, so a click on it leaves the bottom tabs as they are.
            var sel = Q("#shop_list >tr:checked:not(.header)");
            if (sel == null) return;
            var shopId = sel.RecId();
            var platformId = sel.GetData("platform_id", 0);
            // Hands OnBindTab and both ids to BindTab for #bottom_tabs. OnBottomTabsSwitch calls
            // this handler again when a tab is expanded.
            this.BindTab("#bottom_tabs", new Action<string, Element, int, int>(OnBindTab), shopId, platformId);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickShop();
        }

        /// <summary>
        /// Binds the grid that belongs to the tab name it receives, using the shop id. Any other
        /// tab name matches no case and nothing is bound.
        /// </summary>
        void OnBindTab(string name, Element el, int shopId, int platformId)
        {
            switch (name)
            {
                case "logistics_company":
                    Q("#company_list").DbBind("setting.Shop.getLogisticsList", shopId);
                    break;
                case "install_company":
                    Q("#install_list").DbBind("setting.Shop.getInstallerList", shopId);
                    break;
            }
        }

        [Click("#loaddown_install")]
        void OnClickLoadownInstall()
        {
            // An IntegerValue of 0 means no installer type is chosen, so the handler stops before
            // any other check.
            int installer_type = Q("#install_type").IntegerValue;
            if (installer_type == 0)
            {
                Alert("请选择家装服务商类型");
                return;
            }

            var sel = Q("#shop_list > tr:checked");
            if (sel == null)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }

            if (!Confirm("确定要下载家装服务"))
                return;

            int shop_id = sel.RecId();
            // A checked row whose record id is 0 is also rejected. This check runs only after the
            // user has confirmed.
            if (shop_id == 0)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }

            // Downloads the installers for the shop and the chosen type. It then refreshes
            // #install_list so the new rows appear.
            DB.Call("setting.Shop.downloadTopLogisticsInstall", shop_id, installer_type);
            Q("#install_list").DbRefresh();
            Alert("下载成功");
        }

        [Command("#set_install")]
        void OnSetInstall()
        {
            var sel = Q("#shop_list > tr:checked");
            if (sel == null)
            {
                Alert("请选择的店铺!");
                return;
            }
            // The shop id is read before sel is reused for the checked installer row.
            int shop_id = sel.RecId();
            sel = Q("#install_list>tr:checked:not(.header)");
            if (sel == null)
            {
                Alert("请选择要默认的安装服务商");
                return;
            }
            int id = sel.RecId();
            DB.Call("sales.LogisticsSync.setDefaultInstaller", shop_id, id);
            Q("#install_list").DbRefresh();
        }

        [Click("#btn_new")]
        void OnClickNewShop()
        {
            // Passes 0 as the shop id, where the edit handler passes the checked row's id. A
            // result of 1 reloads the list.
            var result = DoModal<ShopEditWindow, int>(null, 0);
            if (result == 1)
                Q("#shop_list").DbRefresh();
        }

        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            var el = Q("#shop_list> tr:checked");
            if (el == null)
            {
                Alert("请选择行！");
                return;
            }
            // A disabled shop (is_disabled data 1) may not move. An enabled shop may not move past
            // a disabled neighbour either.
            int is_disabled = el.GetData("is_disabled", 0);
            if (is_disabled == 1)
            {
                Alert("已停用的店铺不可移动！");
                return;
            }
            // 有筛选条件时子 tr 的 index 可能是不固定的， 顶部的筛选条件也是 tr
            // index 小于 2 的代表没有找到上一个
            var prev = el.Prev();
            if(prev == null || prev.Index< 2)
                return;
            is_disabled = prev.GetData("is_disabled", 0);
            if (is_disabled == 1)
            {
                Alert("已停用的店铺不可移动！");
                return;
            }
            int prevPriority = prev.GetData("priority", 0);
            // Swaps the priority data of the two rows and marks both with the changed attribute,
            // so OnClickSave picks up both. For example, priorities 5 and 4 become 4 and 5, and
            // then the rows trade places.
            prev.SetAttr("changed", true).SetData("priority", el.GetData("priority", 0));
            el.SetAttr("changed", true).SetData("priority", prevPriority);
            el.Swap(prev);
            // Only redraws the grid. The database is not touched until the save-priority button is
            // clicked.
            Q("#shop_list").Update(true);
        }

        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            var el = Q("#shop_list> tr:checked");
            if (el == null)
            {
                Alert("请选择行！");
                return;
            }
            int is_disabled = el.GetData("is_disabled", 0);
            if (is_disabled == 1)
            {
                Alert("已停用的店铺不可移动！");
                return;
            }
            // Unlike the move-up handler, there is no header index check here. A null next sibling
            // means the row is already last.
            var next = el.Next();
            if (next == null)
            {
                return;
            }
            is_disabled = next.GetData("is_disabled", 0);
            if (is_disabled == 1)
            {
                Alert("已停用的店铺不可移动！");
                return;
            }
            int nextPriority = next.GetData("priority", 0);
            // Same priority swap and changed marking as in the move-up handler, applied to the
            // next row.
            next.SetAttr("changed", true).SetData("priority", el.GetData("priority", 0));
            el.SetAttr("changed", true).SetData("priority", nextPriority);
            el.Swap(next);
            Q("#shop_list").Update(true);
        }

        [Click("#btn_save_priority")]
        void OnClickSave()
        {
            List<object> detailParams = new List<object>();

            // Collects one {id, priority} object for each row that carries the changed attribute.
            // If there are none, the handler returns without calling the procedure.
            Q("#shop_list").ForEach((Element element) =>
            {
                int id = element.RecId();
                int priority = element.GetData("priority", 0);
                detailParams.Add(new { id, priority });
            }, "tr[changed]");
            if (detailParams.Count == 0)
            {
                return;
            }
            DB.Call("setting.Shop.updatePriority", detailParams);
            Alert("保存成功");
            // Reloads the list from the database after all changed priorities have been sent in
            // one call.
            Q("#shop_list").DbRefresh();
        }

        [Click("#btn_chg")]
        [DblClickTR("#shop_list")]
        void OnClickChgShop()
        {
            var sel = Q("#shop_list > tr:checked");
            if (sel == null)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }
            int shopId = sel.RecId();
            // Uses the same edit window as the new-shop handler, but with the checked shop's id.
            // It is reached by the button or by double-clicking a row. A result of 1 reloads the
            // list.
            var result = DoModal<ShopEditWindow, int>(null, shopId);
            if (result == 1)
                Q("#shop_list").DbRefresh();
        }


        [Command("#mnu_disable_auth")]
        void OnClickDisableShop()
        {
            var sel = Q("#shop_list > tr:checked");
            if (sel == null)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }
            if (!Confirm("确定停用此店铺授权吗？"))
                return;
            // Runs the disable-authorization procedure for the checked shop's id, then rebinds the
            // list.
            DB.Exec("setting.Shop.disableAuth", sel.RecId());
            Q("#shop_list").DbRefresh();
        }

        [Click("#btn_down")]
        void OnClickDownLogistics()
        {
            var sel = Q("#shop_list > tr:checked");
            if (sel == null)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }
            int shopId = sel.RecId();
            DB.Call("setting.Shop.downloadLogistics", shopId);
            Q("#company_list").DbRefresh();
            Alert("下载成功");
        }

        /// <summary>
        /// Builds two parallel lists in which every type assigned to a company adds one entry to
        /// each list. For example, a row with code A and types 2,5 adds A, A to codes and 2, 5 to
        /// types.
        /// </summary>
        [Click("#btn_save")]
        void OnClickSaveLogistics()
        {
            var sel = Q("#shop_list > tr:checked");
            if (sel == null)
            {
                Alert("请选择店铺");
                return;
            }
            var shopId = sel.RecId();
            List<int> types = new List<int>();
            List<string> codes = new List<string>();
            // 判断列表中物流类别是否有重复的
            foreach (Element e in Q("#company_list").Rows())
            {
                var code = e.GetData("logistics_code", string.Empty);
                var logisticsType = e.Q("[field=logistics_type]").StringValue;
                // Rows with no type, or with type 0, add nothing to either list.
                if (string.IsNullOrEmpty(logisticsType) || logisticsType.Equals("0"))
                    continue;

                string[] types_ = logisticsType.Split(',');
                int i = 0;
                foreach (string type_ in types_)
                {
                    // int.Parse throws on any piece of the comma-separated value that is not
                    // numeric.
                    int type = int.Parse(type_);
                    // A type already taken by an earlier row or piece stops the whole save. The
                    // caption is split the same way, and name[i] is the caption piece at the same
                    // position as the duplicate.
                    if (types.Contains(type))
                    {
                        string name_ = e.Q("[field=logistics_type] > caption").GetText();
                        string[] name = name_.Split(',');
                        Alert("物流类别“" + name[i] + "”重复指定");
                        return;
                    }
                    else
                        types.Add(type);
                    codes.Add(code);
                    i++;
                }
            }
            // Sends the shop id and both parallel lists in a single call.
            DB.Call("setting.Shop.setLogisticsMap", shopId, codes, types);
            Alert("保存成功");
        }
    
        [Command("#mnu_pay_auth")]
        void OnClickPayAuth()
        {
            var sel = Q("#shop_list > tr:checked");
            if (sel == null) {
                Alert("请选择店铺!"); 
                return;
            }
            int shopId = sel.RecId();
            // A null result means the shop is already authorized. Otherwise the dictionary's error
            // text is shown with Confirm, and its url, if present, is opened whatever the answer.
            var dataDic = (IDictionary<string, object>)DB.Call("setting.Shop.checkAlipayAuth",shopId);
            if (dataDic != null) {
                Confirm((string)dataDic["error"]);
                if (dataDic.ContainsKey("url"))
                    Utils.ShellExec((string)dataDic["url"]);
            } else {
                Alert("该店铺支付宝已授权");
            }
        }

        [Command("#mnu_open_page")]
        void OnOpenPlatformServerPage() {
            var sel = Q("#shop_list > tr:checked");
            if (sel == null) {
                Alert("请选择店铺!"); 
                return;
            } 
            var platformId = sel.GetData("platform_id", 0); 
            var subPlatformId = sel.GetData("sub_platform_id", 0); 
            // The procedure returns a page URL for the platform and sub-platform pair. A null or
            // empty result shows the alert instead.
            var url = (string)DB.Call("setting.NewShop.getOrderUrl", platformId, subPlatformId);
            if (string.IsNullOrEmpty(url)) {
                Alert("暂无服务市场信息");
                return;
            }
            Utils.ShellExec(url);            
        }

        [Command("#mnu_set_last_send_date")]
        void OnCommandSetLastSendDate(Element e)
        {
            // Takes the row from SelectedRow rather than the checked-row selector the other
            // handlers use.
            var sel = Q("#shop_list").SelectedRow();
            if (sel == null)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }
            int shopId = sel.RecId();
            int platformId = sel.GetData("platform_id", 0);
            // Only platform id 1 continues. Any other platform only shows the alert.
            if (platformId == 1) {
                int rst;
                var param = new DateParams { Title = "设置仓库作业截单规则" };
                // DateWindow writes the two times into param. Any result other than 1 returns
                // without calling the procedure.
                rst = DoModal<DateWindow, DateParams>(null, param);
                if (rst != 1) return;

                var ret = DB.Call("setting.Shop.sentLastDateForShop", shopId, param.lastPayTime, param.lastDeliveryTime);
                // The result is compared with the string "1". Any other value is reported as a
                // failure.
                if(ret.Equals("1"))
                    Alert("淘宝催发货调用成功");  
                else
                    Alert("淘宝催发货调用失败");  
            } else {
                Alert("仅支持淘宝平台，请选择淘宝店铺");
            }
        }
    }



    /// <summary>
    /// Carries the dialog title into DateWindow and the two five-character cut-off times back out.
    /// </summary>
    class DateParams
    {
        public string Title;
        public string lastPayTime;
        public string lastDeliveryTime;
    }

    [Window(View = "setting/shop/set_date.html", Title = "设置仓库作业截单规则", Width = 480, Height = 150)]
    class DateWindow : BaseWindow<DateParams>
    {
        protected override void OnLoad()
        {
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Keeps the first five characters of each picker value, so 18:30:00 becomes 18:30. A
            // value shorter than five characters makes Substring throw.
            args.lastPayTime = Q("#last_pay_time").GetValue().ToString().Substring(0, 5);
            args.lastDeliveryTime = Q("#last_delivery_time").GetValue().ToString().Substring(0, 5);
            // 00:00 in either field counts as not filled in and keeps the dialog open.
            if (args.lastPayTime.Equals("00:00")||args.lastDeliveryTime.Equals("00:00")) {
                Alert("请填写合理的最晚接单时间/最晚发货时间");
                return;
            }
            EndDialog(1);
        }
    }
	
	
    /// <summary>
    /// settingLoad with setting, or the exclude ids, decide which query ShopSelectWindow runs.
    /// ShopId and ShopName are filled in when the user double-clicks a row.
    /// </summary>
    class ShopSelectParams
    {
        public int ExcludePlatformId;
        public List<int> ExcludePlatformIds;
        public int ShopId;
        public string ShopName;
        public bool settingLoad;
        public string setting;
    }

    [Window(View = "setting/shop/shop_select.html", Style = Style.WS_OVERLAPPED, Title = "店铺选择", Width = 600, Height = 500, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class ShopSelectWindow : BaseWindow<ShopSelectParams>
    {

        protected override void OnLoad()
        {
            if (args.settingLoad)
            {
                Q("#shop_list").DbBind("setting.Shop.queryByPlatformList", args.setting, true);
            }
            else
            {
                 if (args.ExcludePlatformIds != null && args.ExcludePlatformIds.Count > 0)
                 {
                    string str = string.Empty;
                    foreach (int platformId in args.ExcludePlatformIds)
                    {
                        // Joins the ids, each followed by #, so 3 and 9 give 3#9#.
                        str += platformId + "#";
                    }
                    Q("#shop_list").DbBind("setting.Shop.queryByPlatformList", str);
                 } else {
                    // With no id list, the single ExcludePlatformId is passed to the other query.
                    Q("#shop_list").DbBind("setting.Shop.queryByPlatform", args.ExcludePlatformId);
                 }
            }
        }

        [DblClickTR("#shop_list")]
        void OnDblClick()
        {
            var el = Q("#shop_list").SelectedRow();
            if (el == null)
                return;

            // Returns the shop's id and name through args. EndDialog(1) tells the caller that a
            // shop was picked.
            args.ShopId = el.RecId();
            args.ShopName = el.Field("shop_name").StringValue;
            EndDialog(1);
        }

    }

    class ShopMultiSelectParams
    {
        /// <summary>
        /// Both lists start empty and are appended together, so index n in each refers to the same
        /// shop.
        /// </summary>
        public List<int> shopIdList = new List<int>();
        public List<string> shopNameList = new List<string>();
    }

    [Window(View = "setting/shop/shop_multi_select.html", Style = Style.WS_OVERLAPPED, Title = "店铺选择", Width = 300, Height = 240, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class ShopMultiSelectWindow : BaseWindow<ShopMultiSelectParams>
    {

        protected override void OnLoad()
        {
        }

        [Click("#btn_save")]
        void OnSave()
        {
            // The selector value is cast to int[]. A null value means nothing was chosen and the
            // dialog stays open.
            var value = Q("[qp=shop_id]").GetValue();


            if (value != null)
            {
                List<int> shopIdList = new List<int>((int[])value);
                
                // Walks the popup options so each picked id is stored with its option text as the
                // name. The order follows the options, not the order in which they were picked.
                A("[qp=shop_id] > popup  > widget > option").ForEach(
                option =>
                { 
                    if (shopIdList.Contains(option.AttrInt("value", 0)))
                    {
                        args.shopIdList.Add(option.AttrInt("value", 0));
                        args.shopNameList.Add(option.GetValue().ToString());
                    }
                });
            }
            else
            {
                Alert("请先选择店铺");
                return;
            }
            EndDialog(1);
        }


        [Click("#btn_cancel")]
        void OnCancel()
        {
            // Closes with result 1, the same code save uses, and does not touch the lists.
            EndDialog(1);
        }

    }

    /// <summary>
    /// args is the shop id used for every call in this window.
    /// </summary>
    [Window(View = "setting/shop/shop_daifa_info.html", Style = Style.WS_OVERLAPPED, Title = "店铺代发信息", Width = 600, Height = 500, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class DaiFaInfoWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            refreshInfo();
        }
        [Click("#btn_download")]
        void OnlClickDownload()
        {
            // Downloads the DaiFa data, then calls refreshInfo so the fields and the list show it.
            DB.Call("setting.Shop.downloadDaiFaInfo", args);
            refreshInfo();
        }
        void refreshInfo(){
            // The four keys are read directly from the result, so each must be present. The same
            // shop id then binds #daifa_list.
            var info = (IDictionary<string,object>)DB.Call("setting.Shop.getShopRoleInfo", args);
            Q("[field=role_type]").SetValue(info["role_type"]);
            Q("[field=role_id]").SetValue(info["role_id"]);
            Q("[field=role_name]").SetValue(info["role_name"]);
            Q("[field=shop_name]").SetValue(info["shop_name"]);
            Q("#daifa_list").DbBind("setting.Shop.queryShopRoleRelation",args);
        }

    }

    [Window(View = "setting/shop/shop_select_platform.html", Title = "选择平台", Width = 480, Height = 150)]
    class ShopsPlatformSelectWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {

        }

        [EditValueChanged("#platform_name")]
        void OnValueChanged(Element e)
        {
            // Empty text shows every platform div. Otherwise all divs are hidden first and only
            // those whose text contains the typed name are shown again.
            string name = (string)e.GetValue();
            if (name == null || name == string.Empty) {
                Q(".shop_platform").A("div").ForEach(delegate(Element div) {
                    div.SetStyleAttr("display","inline");
                });
                return;
            }
            
            Q(".shop_platform").A("div").ForEach(delegate(Element div) {
                div.SetStyleAttr("display","none");
            });
            Q(".shop_platform").A("div").ForEach(delegate(Element ele) {
                if(ele.GetText().IndexOf(name) != -1)
                    ele.SetStyleAttr("display","inline");
            });
        }

        [Click("div[platform_id]")]
        void SelectPlatform(Element e)
        {
            // Attributes missing from the div give 0. The main window opens the progress window
            // with these values, and then this dialog closes.
            int platformId = e.AttrInt("platform_id", 0);
            int subPlatformId = e.AttrInt("sub_platform_id", 0);
            string name = e.Q("p").GetText();

            Window.FromName("MainWindow").Xcall("Open", "ShopProgressNewWindow", new ProgressNewParams { platformId = platformId, subPlatformId = subPlatformId, name = name });
            EndDialog(1);
        }
        [Click("#create_offline_shop")]
        void CreateOfflineShop()
        {
            // Opens the same progress window with platform id 0 and the label 线下.
            Window.FromName("MainWindow").Xcall("Open", "ShopProgressNewWindow", new ProgressNewParams { platformId = 0, name = "线下" });
            EndDialog(1);
        }
    }
		
    /// <summary>
    /// Same fields as DateParams, but used by NewDateWindow.
    /// </summary>
    class NewDateParams
    {
        public string Title;
        public string lastPayTime;
        public string lastDeliveryTime;
    }

    [Window(View = "setting/shop/set_date.html", Title = "设置仓库作业截单规则", Width = 480, Height = 150)]
    class NewDateWindow : BaseWindow<NewDateParams>
    {
        protected override void OnLoad()
        {
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Same five-character trim and 00:00 rejection as DateWindow.
            args.lastPayTime = Q("#last_pay_time").GetValue().ToString().Substring(0, 5);
            args.lastDeliveryTime = Q("#last_delivery_time").GetValue().ToString().Substring(0, 5);
            if (args.lastPayTime.Equals("00:00") ||args.lastDeliveryTime.Equals("00:00")) {
                Alert("请填写合理的最晚接单时间/最晚发货时间");
                return;
            }
            EndDialog(1);
        }
    }
}
