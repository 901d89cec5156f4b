/*
 * Shows the shop list as a table bound to the "setting.NewShop.query" call, with three tabs (all,
 * waiting to expire, expired) that add auth filters to the query. OnClickSearch learns which tab
 * is active from a current_select attribute on it. Every search and tab change also calls
 * ShopsNumNotice, which shows the counters and caches sysShopMaxCount. OnClickNewShop and
 * ChangeIsDisabled compare that cached limit against the displayed enabled count, so OnLoad has to
 * run the first tab change before those buttons work. Row buttons are routed by element id, either
 * to dialogs or to database calls. Drag-and-drop and the context menu reorder rows by building
 * record_id/priority pairs, sending them to "setting.Shop.updatePriority" and reloading the list.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
namespace LorreZo.Control
{
    /// <summary>
    /// 2.0店铺管理
    /// </summary>
    [WindowAttribute(View = "setting/shop/shop_mgr_new.html", Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN, Title = "店铺管理（新）", Width = 900, Height = 600)]
    class ShopManageNewWindow : BaseWindow<object>
    {
        /// <summary>
        /// Row index captured on mouse-down and read by DropTableRow; ChangePriorityMenu also
        /// overwrites it with the checked row's index.
        /// </summary>
        int startIndex;
        /// <summary>
        /// Shop limit read from config by ShopsNumNotice (default 500); it stays 0 until that
        /// method has run once.
        /// </summary>
        int sysShopMaxCount;

        protected override void OnLoad()
        {
            // Removes the .clear_search elements, then opens the all-shops tab, which runs the
            // first query and fills the counters.
            Q(".clear_search").Destroy(true, true);
            ChangeSearch(Q("#all_shop"));
            var d = this.Html;
        }

        protected override void OnUnload()
        {
            
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Collects the values of the [qp] elements inside .flat_bar. The active tab then adds
            // auth_state: 1 plus wait_expire_shop for the waiting tab, 2 for the expired tab, and
            // nothing for the all tab.
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            if (Q("#wait_expire_shop").AttrExists("current_select"))
            {
                qp.Add("auth_state", 1);
                qp.Add("wait_expire_shop", true);
            }
            else if(Q("#expire_shop").AttrExists("current_select"))
            {
                qp.Add("auth_state", 2);
            }
            // Rebinds the table with the new filters, then refetches the counters, because they
            // are independent of the filters.
            Q("#shop_list").DbBind("setting.NewShop.query", qp);
            ShopsNumNotice();
        }

        [Click("#clear_search")]
        void Reset()
        {
            // Only the filter inputs are reset; the current_select tab marker stays, so the search
            // keeps the active tab's auth filter.
            Resetqp();
            OnClickSearch();
        }

        void Resetqp()
        {
            // The shop name is cleared, and each dropdown is restored to its defval attribute, or
            // 0 when that attribute is absent.
            Q("[qp =shop_name]").SetValue(string.Empty, true);
            var platform_id = Q("[qp =platform_id]").AttrInt("defval", 0);
            Q("[qp =platform_id]").SetValue(platform_id, true);
            var is_disabled = Q("[qp =is_disabled]").AttrInt("defval", 0);
            Q("[qp =is_disabled]").SetValue(is_disabled, true);
            var auth_state = Q("[qp =auth_state]").AttrInt("defval", 0);
            Q("[qp =auth_state]").SetValue(auth_state, true);
        }

        [Click("#pay_auth")]
        void TryPayAuth()
        {
            // Works on the checked row of the table; null means no shop is selected.
            Element shopelement = Q("#shop_list > tr:checked");
            if (shopelement == null)
            {
                Alert("请选择店铺!");
                return;
            }
            int shop_id = shopelement.RecId();
            // A non-null dictionary means authorization is still needed: its "error" text is shown
            // and, when present, its "url" is opened. A null result is read as already authorized.
            IDictionary<string, object> alipay_auth_result = DB.Call("setting.Shop.checkAlipayAuth", shop_id) as IDictionary<string, object>;
            if (alipay_auth_result != null)
            {
                // The Confirm answer is not checked, so the url opens whichever button the user
                // presses.
                Confirm((string)alipay_auth_result["error"]);
                if (alipay_auth_result.ContainsKey("url"))
                {
                    Utils.ShellExec((string)alipay_auth_result["url"]);
                }
            }
            else
            {
                Alert("该店铺支付宝已授权");
            }
        }

        [Click("#service_center")]
        void OpenServiceCenter()
        {
            this.DoModal<RedirectPageWindow, string>(null, "fwzxLogin", null);
        }

        [MouseClick("#return_old")]
        void ReturnOld()
        {
            // Asks the main window to open the older ShopManageWindow tab.
            Htmlayout.Window.FromName("MainWindow").Xcall("Open", "ShopManageWindow");            
        }

        

        [Click("#all_shop,#wait_expire_shop,#expire_shop")]
        void ChangeSearch(Element e)
        {
            // Filters are reset before the query is built, so each tab switch starts from default
            // values.
            Resetqp();
            string current_tab = e.Attr("id");
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            // The chosen tab gets current_select and the other two lose it. The auth state filter
            // is hidden on the expiry tabs because auth_state is already fixed there.
            if (current_tab == "expire_shop")
            {
                qp.Add("auth_state", 2);
                Q("#expire_shop").SetAttr("current_select", string.Empty, true);
                ForEach((el)=>el.RemoveAttr("current_select", true), "#all_shop ,#wait_expire_shop");                    
                Q("#auth_state_qp").SetStyleAttr("display", "none", true);
                
            }
            else if (current_tab == "wait_expire_shop")
            {
                qp.Add("auth_state", 1);
                qp.Add("wait_expire_shop", true);
                Q("#wait_expire_shop").SetAttr("current_select", string.Empty, true);
                ForEach((el)=>el.RemoveAttr("current_select", true), "#all_shop ,#expire_shop");                    
                Q("#auth_state_qp").SetStyleAttr("display", "none", true);
                
            }
            else
            {
                // The all tab limits the list to enabled shops and sets the disabled-state filter
                // to match, and the auth state filter becomes visible again.
                qp.Add("is_disabled", 0);
                Q("[qp=is_disabled]").SetValue("0", true);
                Q("#all_shop").SetAttr("current_select", string.Empty, true);
                ForEach((el)=> el.RemoveAttr("current_select", true), "#wait_expire_shop ,#expire_shop");                    
                Q("#auth_state_qp").SetStyleAttr("display", "block", true);
                
            }
            Q("#shop_list").DbBind("setting.NewShop.query", qp);
            ShopsNumNotice();
        }

        /// <summary>
        /// 已启用店铺数量通知
        /// </summary>
        void ShopsNumNotice()
        {
            // Each counter is a fresh database call, so every caller gets current numbers.
            int enable_shops_num =(int)DB.Call("setting.NewShop.getEnableShopsNum");

            // The limit is re-read on every call and cached for the new-shop and enable checks.
            sysShopMaxCount = DB.Cfg.Get("sys_shop_max_count", 500);
            Q("#enable_shops_num").SetValue(enable_shops_num, true);
            Q("#sys_shop_max_count").SetValue(sysShopMaxCount, true);
            // The warning is shown once the enabled count reaches the limit; for example, 500
            // enabled with a limit of 500 shows it, and 499 hides it.
            Q("#limit_warning").SetStyleAttr("display",enable_shops_num >= sysShopMaxCount ? "inline" : "none",true);


            //外部店铺待失效数
            int wait_shops_num = (int)DB.Call("setting.NewShop.getWaitExpireShopsNum");
            Q("#wait_expire_shop_num").SetValue(wait_shops_num, true);
            //已失效店铺数
            int invalid_shops_num = (int)DB.Call("setting.NewShop.getInvalidShopsNum");
            Q("#expire_shop_num").SetValue(invalid_shops_num, true);
        }


        /// <summary>
        /// 其他编辑操作
        /// </summary>
        [Click("#shop_edit,#shop_order,#shop_con_order,#shop_auth,#shop_re_auth,#logistics_company,#disable_auth,#install_company,#distribe_manage,#set_latest_delivery_time,#shop_refresh")]
        void OnClickOperate(Element e)
        {
            // The buttons sit inside a table row; the nearest tr ancestor supplies the shop id and
            // its platform ids, which default to 0 when missing.
            Element el = e.SelectParent("tr", 0);
            if (el == null)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }
            var shop_id = el.RecId();
            var platform_id = el.GetData("platform_id", 0);
            var sub_platform_id = el.GetData("sub_platform_id", 0);
            // Dispatches on the clicked button's id; the attribute list above must name every id
            // handled here.
            switch (e.Attr("id"))
            {
                case "shop_edit":
                    // The list and counters are reloaded only when the edit dialog returns IDOK.
                    if (!ModelUtils.HasRight("setting_basic_shop_modify"))
                    {
                        Alert("权限不足！");
                        return;
                    }
                    if (this.DoModal<NewShopEditWindow, int>(null, shop_id) == IDOK)
                    {
                        Q("#shop_list").DbRefresh();
                        ShopsNumNotice();
                    }
                    break;
                case "shop_order":
                case "shop_con_order":
                    if (!ModelUtils.HasRight("setting_basic_shop_ordering"))
                    {
                        Alert("权限不足！");
                        return;
                    }
                    // The ordering page depends on platform and sub-platform; a null or empty url
                    // means none is configured.
                    string url = (string)DB.Call("setting.NewShop.getOrderUrl", platform_id, sub_platform_id);
                    if (string.IsNullOrEmpty(url))
                    {
                        Alert("暂无服务市场信息");
                    }
                    else
                    {
                        Utils.ShellExec(url);
                    }
                    break;
                case "shop_auth":
                case "shop_re_auth":
                    if (!Confirm("确认对店铺【" + el.Field("shop_name").Value + "】授权？"))
                    {
                        return;
                    }
                    // The state is the session id followed by -shop-platform-, e.g. "-12-1-" for
                    // shop 12 on platform 1. The signature is the MD5 of the shop secret plus that
                    // state. It is appended right after the escaped state, followed by
                    // "-sub_platform_id-v3", and the address is opened in the browser.
                    var secret = DB.Call("setting.Shop.getSecret", shop_id);                    
                    var state = Session.SID() + string.Format("-{0}-{1}-", shop_id, platform_id);
                    var origSign = Utils.MD5String(secret + state);  //签名
                    var target = "https://erp.example/auth_forward.php?p=" + platform_id + "&sp=" + sub_platform_id + "&state=" + Uri.EscapeDataString(state) + origSign + "-" + sub_platform_id + "-v3";
                    Utils.ShellExec(target);
                    break;
                case "logistics_company":
                    // Logistics setup is offered only when the row's auth_state is 1.
                    if (el.GetData("auth_state", 0) != 1)
                    {
                        Alert("店铺未授权");
                        return;
                    }
                    this.DoModal<LogisticsCompanyWindow, int>(null, shop_id);
                    break;
                case "disable_auth":
                    if (!Confirm("确定停用【" + el.Field("shop_name").Value + "】授权吗？"))
                    {
                        return;
                    }
                    // Only the list is reloaded after disabling authorization; the counters are
                    // left as they are.
                    DB.Exec("setting.Shop.disableAuth", shop_id);
                    Q("#shop_list").DbRefresh();
                    break;
                case "install_company":
                    this.DoModal<HomeDecorationWindow, int>(null, shop_id);
                    break;                
                case "distribe_manage":
                    this.DoModal<NewDaiFaInfoWindow, int>(null, shop_id);
                    break;
                case "set_latest_delivery_time"://设置最晚付款时间、最晚发货时间
                    // Only platform_id 1 is supported. NewDateWindow fills lastPayTime and
                    // lastDeliveryTime in p, and the call counts as successful only when it
                    // returns "1".
                    if (platform_id == 1)
                    {
                        NewDateParams p = new NewDateParams { Title = "设置仓库作业截单规则" };
                        if (this.DoModal<NewDateWindow, NewDateParams>(null, p) != IDOK)
                            return;
                        var result = DB.Call("setting.Shop.sentLastDateForShop", shop_id, p.lastPayTime, p.lastDeliveryTime);
                        if (result.Equals("1"))
                            Alert("淘宝催发货调用成功");
                        else
                            Alert("淘宝催发货调用失败");
                    }
                    else
                    {
                        Alert("仅支持淘宝平台，请选择淘宝店铺");
                        break;
                    }
                    break;
                case "shop_refresh": //刷新页面
                    Q("#shop_list").DbRefresh();
                    break;
            }            
        }

        /// <summary>
        /// 新建店铺入口
        /// </summary>
        [Click("#btn_new")]
        void OnClickNewShop()
        {
            // The creation right is checked before anything else.
            if (!ModelUtils.HasRight("setting_basic_shop_create"))
            {
                Alert("权限不足！");
                return;
            }
            // pg is an already open progress tab in the main window. unfinishedShop is a shop left
            // incomplete in the database; it is fetched even when a tab exists.
            Element pg = Htmlayout.Window.FromName("MainWindow").Q(".strip>div[tabid='ShopProgressNewWindow']");
            var unfinishedShop = DB.Call("setting.NewShop.getMyPrevUnfinishedShop") as IDictionary<string, object>;
            if (pg != null)
            {
                // With a tab open, declining closes it and falls through to a fresh creation,
                // while accepting switches to that tab.
                if (!Confirm("您上次添加店铺未完成，继续之前的操作吗？")) //需要关闭之前的页面再重新开新tab
                    Htmlayout.Window.FromName("MainWindow").Xcall("Close", "ShopProgressNewWindow");
                else
                {                                           
                    Htmlayout.Window.FromName("MainWindow").Xcall("open", "ShopProgressNewWindow");
                    return;
                }
            }
            else if (unfinishedShop != null)
            {
                // Without a tab, accepting reopens the progress tab with the unfinished shop's id
                // and extra info mask; declining falls through to a fresh creation.
                if (Confirm("您上次添加店铺未完成，继续之前的操作吗？"))
                {
                    Htmlayout.Window.FromName("MainWindow").Xcall("Open", "ShopProgressNewWindow",
                                                                  new ProgressNewParams
                                                                  {
                                                                      shopId = unfinishedShop["shop_id"].ToInteger(),
                                                                      extraInfoMask = unfinishedShop["extra_info_mask"].ToInteger()
                                                                  });
                    return;
                }                
            }
            // Compares the displayed enabled count with the cached limit, so it depends on
            // ShopsNumNotice having run.
            if (Q("#enable_shops_num").GetValue().ToInteger() >= sysShopMaxCount)
            {
                Alert("启用店铺已达到上限，可以对不用的店铺进行停用后再添加店铺!");
                return;
            }
            
            //没有上一次的未完成的话则新建
            this.DoModal<ShopsPlatformSelectWindow, object>(null, null);
        }

        #region 拖动排序
        /// <summary>
        /// 记录初始位置
        /// </summary>
        /// <param name="ele"></param>        
        [MouseDown("#shop_list > tr:not(.header)")]
        void MouseDownTableRow(Element ele)
        {
            // Kept for the following Drop event, which needs the dragged row's original position.
            startIndex = ele.Index;
        }


        /// <summary>
        /// 拖动改变优先级
        /// </summary>
        /// <param name="ele"></param>
        [Drop("#shop_list > tr:not(.header)")]
        void DropTableRow(Element ele)
        {
            // Index 0, the list's first child, is not a valid drop position; the list is just
            // reloaded.
            int endIndex = ele.Index;
            if (endIndex == 0)
            {
                Q("#shop_list").DbRefresh();
                return;
            }
            // The check uses the drop target row's is_disabled value.
            int is_disabled = ele.GetData("is_disabled", 0);
            if (is_disabled == 1)  //已停用店铺不可拖动
            {
                Alert("已停用的店铺不可移动！");
                return;
            }
            // Returns null when the row is dropped where it started, and nothing is saved.
            var priority = BubblingMovement1(startIndex, endIndex, ele);
            if (priority == null)
                return;
            DB.Call("setting.Shop.updatePriority", priority);
            Q("#shop_list").DbRefresh();
        }

        #endregion





        /// <summary>
        /// 右击菜单排序
        /// </summary>
        [Command("#topping,#bottoming,#move_up,#move_down")]
        void ChangePriorityMenu(Element operation)
        {
            Element el = Q("#shop_list > tr:checked"); //被右键点击时选择的元素
            // The context menu acts on the checked row, and disabled shops cannot be moved.
            if (el == null || el.GetData("is_disabled", 0) == 1)
            {
                Alert("选择的店铺无效,请重新选择!");
                return;
            }
            // With at most one child there is nothing to reorder.
            if (el.Parent.ChildrenCount <= 1)
                return;
            startIndex = el.Index;
            List<object> priority = new List<object>();
            switch (operation.Attr("id"))
            {
                case "topping":
                    // Index 1 is the first row after the list's first child.
                    priority = BubblingMovement2(startIndex, 1, el);
                    break;
                case "bottoming":
                    // Enabled rows are expected to come before disabled ones. The last enabled row
                    // is the one just before the first disabled row, or the last child when no row
                    // is disabled.
                    Element unChecked = el.Parent.Q("tr[data-is_disabled=1]"); 
                    Element lastEnalbe;//最后一个未禁用的选项
                    if (unChecked == null)
                    {
                        lastEnalbe = el.Parent.Child(el.Parent.ChildrenCount - 1);
                    }
                    else
                    {
                        lastEnalbe = unChecked.Prev();
                    }
                    // If that row is at index 1 or earlier, there is no lower position to move to.
                    if (lastEnalbe.Index <= 1) //自身或者已停用的店铺在上面，不能降到最低
                        return;

                    priority = BubblingMovement2(startIndex, lastEnalbe.Index, el);
                    break;
                case "move_up":
                    // A row at index 1 is already at the top.
                    if (el.Index == 1)
                        return;
                    priority = BubblingMovement2(startIndex, startIndex - 1, el);
                    break;
                case "move_down":
                    // A row cannot move down past the end or into a disabled row.
                    if (el.Next() == null || el.Next().GetData("is_disabled", 0) == 1)
                        return;
                    priority = BubblingMovement2(startIndex, startIndex + 1, el);
                    break;
                default:
                    Alert("操作异常");
                    return;
            }
            if (priority == null)
                return;
            DB.Call("setting.Shop.updatePriority", priority);
            Q("#shop_list").DbRefresh();
        }

        /// <summary>
        /// 排序冒泡1
        /// </summary>
        /// <param name="startIndex">最初位置</param>
        /// <param name="endIndex">最终位置</param>
        /// <param name="ele">当前店铺元素</param>
        /// <returns></returns>
        List<object> BubblingMovement1(int startIndex, int endIndex, Element ele)
        {
            // ele is the drop target at endIndex, and each record takes the priority of its
            // neighbour toward startIndex. For a drag from 2 to 5: rows 5, 4 and 3 take the
            // priorities of 4, 3 and 2, and row 2, the dragged row, takes row 5's priority.
            // Dragging upward walks with Next instead.
            bool isAsc = startIndex > endIndex ? true : false; //是否升序
            int times = Math.Abs(startIndex - endIndex) + 1;
            // times is 1 only when start and end are equal, e.g. |3-3|+1.
            if (times < 2)
                return null;
            Element parent = ele;
            Element temp = parent;
            var priority = new List<object>();
            for (int i = 0; i < times - 1; i++)
            {
                temp = isAsc ? parent.Next() : parent.Prev();
                priority.Add(new { record_id = parent.RecId(), priority = temp.GetData("priority", 0) });
                parent = temp;
            }
            priority.Add(new { record_id = temp.RecId(), priority = ele.GetData("priority", 0) });
            return priority;
        }
        /// <summary>
        /// 排序冒泡2
        /// </summary>
        /// <param name="startIndex">最初位置</param>
        /// <param name="endIndex">最终位置</param>
        /// <param name="ele">当前店铺元素</param>
        /// <returns></returns>
        List<object> BubblingMovement2(int startIndex, int endIndex, Element ele)
        {
            // Starts from the moved row ele at startIndex and walks toward endIndex, giving each
            // passed row the previous row's priority. For move_up from 4 to 3 this produces (row 3
            // gets 4's priority) and (row 4 gets 3's): a swap. For topping from 4 to 1, rows 3, 2
            // and 1 take the priorities of 4, 3 and 2, and row 4 takes row 1's priority.
            bool isAsc = startIndex > endIndex ? true : false; //是否升序
            int times = Math.Abs(startIndex - endIndex) + 1;
            if (times < 2)
                return null;
            Element parent = ele;
            Element temp = parent;
            var priority = new List<object>();
            for (int i = 0; i < times - 1; i++)
            {
                temp = isAsc ? parent.Prev() : parent.Next();
                priority.Add(new { record_id = temp.RecId(), priority =parent.GetData("priority",0)});
                parent = temp;
            }
            priority.Add(new { record_id = ele.RecId(), priority = temp.GetData("priority", 0) });
            return priority;
        }

        /// <summary>
        /// 弹出菜单状态切换
        /// </summary>
        /// <param name="e"></param>
        [UpdatePopupUI("#shop_sort_menu")]
        void OnInitPopupMenu(Element e)
        {
            // Every menu item is enabled first, and then only the moves that do not apply are
            // disabled.
            ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#shop_sort_menu > li");
            Element current_shop = Q("#shop_list > tr:checked:not([hidden])"); //当前选择的店铺
            if (current_shop == null)
            {
                return;
            }
            // A disabled shop, or a list with only two children (so a single row), disables every
            // item.
            if (current_shop.GetData("is_disabled", 0) == 1 || current_shop.Parent.ChildrenCount==2)
            {
                ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true), "#shop_sort_menu > li");
            }
            else if(current_shop.Index == 1) //第一个不能上移
            {
                Q("#topping").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#move_up").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            else if (((current_shop.Next() != null && current_shop.Next().GetData("is_disabled", 0) == 1) )|| current_shop.Index == current_shop.Parent.ChildrenCount - 1)
            {
                Q("#bottoming").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#move_down").SetState(ElementState.STATE_DISABLED, 0, true);
            }
        }
        #region 新增的按钮事件
        /// <summary>
        /// 刷新下单时间
        /// </summary>
        [Click("#refresh_time")]
        void RefreshTime(Element ele)
        {
            Element el = ele.SelectParent("tr", 0);
            if (el == null)
            {
                Alert("请选择店铺");
                return;
            }
            
            int shop_id = el.RecId();
            // A null result means the platform does not support the field, an empty string means
            // the authorization is expired or unusable, and any other value counts as success and
            // reloads the list.
            string vipcheckMsg = (string)DB.Call("setting.NewShop.refreshOrderExpireTime",shop_id);
            switch (vipcheckMsg)
            {
                case null:
                    Alert("刷新失败，平台不支持该字段");
                    break;
                case "":
                    Alert("刷新失败，授权过期或授权不可用");
                    break;
                default:
                    Alert("刷新成功");
                    Q("#shop_list").DbRefresh();
                    break;
            }
        }

        /// <summary>
        /// 启用、停用店铺
        /// </summary>
        /// <param name="ele"></param>
        [Click("#btn_disabled")]
        void ChangeIsDisabled(Element ele)
        {
            if (!ModelUtils.HasRight("setting_basic_shop_disable"))
            {
                Alert("权限不足！");
                return;
            }
            Element el = ele.SelectParent("tr", 0);
            // The row's is_disabled is the switch's state: open means the shop is currently
            // enabled, so sw 1 asks to disable it.
            string isDisabled = el.GetData("is_disabled", 0) == 0 ? "open" : "close";
            var sw = isDisabled == "open" ? 1 : 0;
            // Only enabling (sw 0) is blocked at the limit; disabling a shop is always allowed.
            if (sw == 0 && Q("#enable_shops_num").GetValue().ToInteger() >= sysShopMaxCount)
            {
                Alert("启用店铺已达到上限，可以对不用的店铺进行停用后再添加店铺!");
                return;
            }
            string shopName = el.Field("shop_name").StringValue;
            var title = isDisabled == "open" ? "停用" : "启用";
            if (!Confirm("确定要" + title + shopName + "店铺吗?"))
            {
                return;
            }
            // The database call is made only after the confirmation.
            DB.Call("setting.NewShop.changeIsDisabled", el.RecId(), sw);
            // The row and its switch are flipped locally without a reload. The counters are
            // refetched afterwards.
            el.SetData("is_disabled", sw, true);
            ele.SetAttr("green_switch", isDisabled == "open" ? "close" : "open", true);
            ShopsNumNotice();
        }

        /// <summary>
        /// 设置不从抓单 
        /// </summary>
        /// <param name="ele"></param>
        [Click("#btn_undownload_trade")]
        void ChangeUndownloadTrade(Element ele)
        {
            if (!ModelUtils.HasRight("setting_basic_shop_modify"))
            {
                Alert("权限不足！");
                return;
            }
            Element el = ele.SelectParent("tr", 0);
            // The row's undownload_trade is the switch's state: open means downloading is on, and
            // sw 1 asks to stop it.
            string isDisabled = el.GetData("undownload_trade", 0) == 0 ? "open" : "close";
            var sw = isDisabled == "open" ? 1 : 0;
            string shopName = el.Field("shop_name").StringValue;
            int shop_id = el.RecId();
            var title = isDisabled == "open" ? "停用" : "启用";
            if (!Confirm("确定要" + title + shopName + "店铺抓单状态吗?"))
            {
                return;
            }
            // Only the row data and the switch are updated here; ShopsNumNotice is not called.
            DB.Call("setting.NewShop.changeUndownloadTrade", shop_id, sw);
            el.SetData("undownload_trade", sw, true);
            ele.SetAttr("green_switch", isDisabled == "open" ? "close" : "open", true);
        }
        #endregion
    }
}
