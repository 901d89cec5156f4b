/*
 * Runs a popup window for handling service tasks: it binds a paged task list (the sales query when
 * opened with order_type 1, the general query otherwise), and checking a row binds that task's log
 * and whichever bottom tab is showing. Buttons, menus and the flag select act on the checked or
 * selected rows through DB calls or modal dialogs, then refresh the list and the log. Most actions
 * are allowed only for certain values of each row's "status" data, compared against the STATUS_*
 * fields. Image edits only change the #image_area elements until OnSave writes their URLs back as
 * one space-separated string. The file also defines the amount-change dialog and the parameter
 * classes passed to dialogs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// The dictionary argument is read only for its "order_type" key, in OnLoad.
    /// </summary>
    [Window(View = "oa/servicecase_handle.html", Title = "事务处理", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    class ServiceCaseHandleWindow : BaseWindow<Dictionary<string, Object>>
    {
        /// <summary>
        /// Set to 1 only when the window is opened with order_type 1; otherwise it stays 0. Search,
        /// import search and new tasks use it to choose between the sales and general handlers.
        /// </summary>
        int orderType;
        /// <summary>
        /// Holds the last failure list opened by a status change or accept, so OnUnload can close
        /// it along with this window.
        /// </summary>
        protected ErrorListWindow errorWin;
        /// <summary>
        /// Name of the list query handler chosen in OnLoad; RefreshSeletedTask compares it to pick
        /// the matching batch handler.
        /// </summary>
        string api;
        /// <summary>
        /// Custom property labels for tasks, passed to the list when it is attached to its query
        /// handler.
        /// </summary>
        Dictionary<string, string> TaskHeaders;
        /// <summary>
        /// Status codes as stored in each row's "status" data; the menu, image and status handlers
        /// below gate their actions on these values.
        /// </summary>
        protected int STATUS_WAIT_ACCEPT = 5;
        protected int STATUS_WAITING = 10;
        protected int STATUS_WAIT_CHECK = 20;
        protected int STATUS_COMPLETE = 30;
        protected int STATUS_CANCEL = 40;

        protected override void OnLoad()
        {
            // Loaded before either branch below, because both attach the list with these labels.
            TaskHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.TASK_LABEL, "prop", "#prop", string.Empty, true);
            // Sales mode: hides the order type filter and shows the logistics and trade number
            // import buttons.
            if (args != null && args.ContainsKey("order_type") && args["order_type"].ToInteger() == 1) {
                orderType = (int)args["order_type"];
                Q("#order_type").SetStyleAttr("display", "none");
                Q("#task_list").Xcall("attach2", "oa.Task.querySales", TaskHeaders);
                Q("#btn_search_by_logistics").SetStyleAttr("display", "block");
                Q("#btn_search_by_trade_no").SetStyleAttr("display", "block");
                api = "oa.Task.querySales";
            } else {
                // General mode: hides the sales-only fields and filters, and attaches the list to
                // the general query.
                Q("#pcd_list_info").SetStyleAttr("display", "none");
                Q("#logistics_no").SetStyleAttr("display", "none");
                Q("#task_list").Xcall("attach2", "oa.Task.query", TaskHeaders);
                Q("#receiver_name").SetStyleAttr("display", "none");
                Q("#receiver_mobile").SetStyleAttr("display", "none");
                api = "oa.Task.query";
            }
            Q("#loglist").Xcall("attach", "oa.Task.getLog");
            // Runs the first search only after the list has been attached to its handler.
            OnClickSearch();
        }
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                // Closes a still-open failure list so it does not outlive this window.
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }
        #region 事务

        [GotFocus(Target = "widget[delay_fill]")]
        void OnLoadGoodsProp(Element e)
        {
            // Fills the focused widget on demand with task labels, using its "src" attribute as
            // the id, defaulting to 0.
            e.FillDelay(CustomAttrType.TASK_LABEL, e.AttrInt("src", 0));
            Console.WriteLine(e.Html);
        }

        //编辑追责模板
        [Click(Target = "#btn_create_model")]
        void OnClickCreateModel()
        {
            this.DoModal<ServiceCaseModelWindow, object>(null, new object(), null);
        }
        //事务列表选项变换
        [ClickTR(Target = "#task_list")]
        void OnClickTaskListTr()
        {
            // Only the checked row is used; with none checked, nothing is rebound.
            Element taskTr = Q("#task_list >tr:checked");
            if (taskTr == null)
            {
                return;
            }
            int taskId = taskTr.RecId();
            string body = taskTr.GetData("body_item", String.Empty);
            // Collects the row's field values except those marked not_update or not_insert, then
            // adds the stored image URLs so the image tab can rebuild pictures from them.
            Dictionary<string, Object> pars =
                taskTr.Inputs("[field]:not([not_update]):not([not_insert])");
            pars["image_urls"] = taskTr.GetData("image_urls", String.Empty);

            // 服务事务日志
            Q("#loglist").DbBind("oa.Task.getLog", taskId);

            // Keeps the flag select in step with the checked row; a missing flag shows as 0.
            int flagId = taskTr.GetData("flag_id", 0);
            Q("#task_flag").SetValue(flagId);

            // 显示事务详情
            this.BindTab("#bottom_tabs", new Action<string, Element, int, Dictionary<string, Object>, string>(OnBindTab), taskId, pars, body);
        }
        /// <summary>
        /// Switching tabs re-runs the row handler so the newly shown tab gets bound for the checked
        /// row.
        /// </summary>
        [Expanded(Target = "#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            OnClickTaskListTr();
        }

        /// <summary>
        /// Called through BindTab with the active tab's name; only the content and image tabs are
        /// handled, and other names do nothing.
        /// </summary>
        void OnBindTab(string name, Element el, int taskId, Dictionary<string, Object> pars, string body)
        {
            switch (name)
            {
                case "task_content":
                    Q("#task_title").SetValue(pars["title"]);
                    Q("#task_content").SetValue(body);
                    break;
                case "task_image":
                    // Removes the previous task's pictures first, so switching rows does not pile
                    // up images.
                    Q("#image_area").A(":root > div").ForEach((e) => { e.Destroy(true, true); });
                    if (!String.IsNullOrEmpty((String)pars["image_urls"]))
                    {
                        Element image_area_element = Q("#image_area");
                        // The URLs are split on single spaces, matching OnSave, which adds a space
                        // after each URL. For example "a b " splits into "a", "b" and "", and the
                        // empty last entry is skipped by the check below.
                        string[] urls = ((String)pars["image_urls"]).Split(' ');
                        foreach (string url in urls)
                        {
                            Element img = new Element("picture");
                            Element piece = new Element("div");

                            if (!String.IsNullOrEmpty(url))
                            {
                                piece.Append(img);
                                image_area_element.Append(piece);
                                ImageService.SetElement(img, url);
                            }
                        }
                    }
                    break;
            }
        }
        [Click(Target="#image_area > div > picture")]
        void OnClickImg(Element e)
        {
            // Opens the picture's "original_image" URL in the default handler, but only when it is
            // non-empty and passes IsOpenableImage.
            string url = e.Attr("original_image");
            if (String.IsNullOrEmpty(url)) {
                return;
            }
            if (!IsOpenableImage(url)) {
                return;
            }
            Process.Start(url);
        }


        /// <summary>
        /// Returns true for absolute http or https URIs, and for file URIs whose full path lies
        /// inside the image directory; anything else is false. GetFullPath resolves ".." segments
        /// first, so a file URI that climbs out of the directory fails the prefix test.
        /// </summary>
        private static bool IsOpenableImage(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri))
            {
                return false;
            }
            if (uri.IsFile)
            {
                string baseDir = Path.GetFullPath(ImageService.GetImageDir());
                // The trailing separator stops a sibling folder from matching by prefix. For
                // example, base "C:\img\" does not match "C:\images\a.png", although "C:\img"
                // would.
                if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()))
                {
                    baseDir += Path.DirectorySeparatorChar;
                }
                string fullPath = Path.GetFullPath(uri.LocalPath);
                return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
            }
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps;
        }

        [DblClickTR(Target = "#task_list")]
        void OnDclickService()
        {
            // Double-click: a task waiting to be accepted opens the edit dialog; otherwise, for a
            // sales task with an order id, it opens that trade after checking that the trade still
            // exists.
            Element taskTr = Q("#task_list >tr:checked");
            if (taskTr == null)
            {
                return;
            }
            if(taskTr.GetData("status", 0) == STATUS_WAIT_ACCEPT)
            {
                modifyService();
                return;
            }
            // This local orderType is the row's own order type and shadows the window's field.
            int orderType = taskTr.GetData("order_type", 0);
            int orderId = taskTr.GetData("order_id", 0);

            if (orderType == 1 && orderId != 0)
            {
                Row trade = DB.Row("sales.TradeQuery.get", taskTr.GetData("order_id", 0));
                if (trade == null)
                {
                    Alert("该订单不存在或已经被删除", false, "示例管理系统");
                    return;
                }
                this.DoModal<TradeInfoWindow, int>(null, taskTr.GetData("order_id", 0), null);
            }
        }
        /// <summary>
        /// Editing is allowed only while the task waits to be accepted. The dialog gets the row's
        /// order, record id and image URLs, marked as a modification rather than a new case.
        /// </summary>
        [Click(Target = "#btn_task_modify")]
        void modifyService()
        {
            Element taskTr = Q("#task_list >tr:checked");
            if (taskTr == null)
            {
                return;
            }
            if (taskTr.GetData("status", 0) != STATUS_WAIT_ACCEPT)
            {
                Alert("非待接收事务，禁止修改", false, "示例管理系统");
                return;
            }
            TaskParams newTask = new TaskParams();
            newTask.orderType = taskTr.GetData("order_type", 0);
            newTask.orderID = taskTr.GetData("order_id", 0);
            newTask.isNewServiceCase = false;
            newTask.isModifiedServiceCase = true;
            newTask.recId = taskTr.RecId();
            newTask.imageUrls = taskTr.GetData("image_urls", String.Empty);

            if (this.DoModal<NewServiceCaseWindow, TaskParams>(null, newTask) != IDOK) {
                return;
            }
            // The list is refreshed only when the dialog returns IDOK.
            Q("#task_list").DbRefresh();
        }    


        [Click(Target = "#btn_search")]
        void OnClickSearch()
        {
            // Query parameters come from the inputs carrying a "qp" attribute inside .flat_bar;
            // the handler is chosen by the window's orderType.
            Dictionary<string, Object> qp = this.ToQueryParam(".flat_bar", "[qp]");
            switch (orderType)
            {
                case 1:
                    Q("#task_list").DbPageBind("oa.Task.querySales", qp);
                    break;
                default:
                    Q("#task_list").DbPageBind("oa.Task.query", qp);
                    break;
            }
        }
        [Click(Target = "#btn_new")]
        void OnNewSevice()
        {
            TaskParams newTask = new TaskParams();
            newTask.orderType = this.orderType;
            // A new task in sales mode gets object type 3; otherwise it gets 0.
            newTask.objectType = this.orderType == 1 ? 3 : 0;

            if (this.DoModal<NewServiceCaseWindow, TaskParams>(null, newTask) != IDOK) {
                return;
            }
            Q("#task_list").DbRefresh();
        }
        [Click(Target = "#btn_flag")]
        void OnClickFlag()
        {
            // After the flag editor closes, whatever its result, the flag select and the flag menu
            // are reloaded so new or renamed flags appear.
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.SERVICE, null);
            Q("#task_flag").DbRefresh();
            Q("#mnu_chg_flag").Xcall("refresh", -2);
        }
        [SelectChanged(Target = "#task_flag")]
        [Command(Target = "#mnu_chg_flag > li")]
        void OnChgTaskFlag(Element e)
        {
            // Reached both from the flag select and from a menu item. Choosing a select option
            // marked "unuse" resets the select to 0 and changes nothing.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            // A menu item carries the flag id in its "value" attribute; the select gives it as its
            // integer value.
            int flagId = e.TagName == "li" ? e.AttrInt("value") : e.IntegerValue;

            List<int> taskIds = Q("#task_list").SelectedRowsId();
            // With no rows selected, nothing is asked or sent.
            if (taskIds.Count == 0)
            {
                return;
            }
            if (!Confirm("确定要修改选定行的标记？", "示例管理系统")) {
                return;
            }
            DB.Call("oa.Task.changeFlag", taskIds, flagId);

            // Only the changed rows are re-queried, rather than the whole page.
            RefreshSeletedTask("#task_list", taskIds);

            // 刷新操作日志
            Q("#loglist").DbRefresh();
        }

        void RefreshSeletedTask(string taskList, List<int> taskIds)
        {
            // Uses the sales batch handler unless the window runs the general query, so rebound
            // rows have the same columns as the rest of the list.
            string handler = "oa.Task.batchQuerySales";
            if (api.Equals("oa.Task.query")) {
                handler = "oa.Task.batchQuery";
            }
            this.RebindSelected(taskList, handler, "rec_id", taskIds, api, true);
        }

        [Command("#mnu_chg_order_amount")]
        void OnChgOrderAmount()
        {
            // Changing the amount needs a checked row whose status is waiting to be accepted,
            // waiting or waiting for check.
            Element taskTr = Q("#task_list > tr:checked");
            if (taskTr == null) {
                Alert("请选择行", false, "示例管理系统");
                return;
            }

            int taskId = taskTr.RecId();
            int status = taskTr.GetData("status", 0).ToInteger();
            if (status != STATUS_WAIT_ACCEPT && status != STATUS_WAITING && status != STATUS_WAIT_CHECK)
            {
                Alert("事务状态不正确", false, "示例管理系统");
                return;
            }

            // The dialog gets the task id and the row's current order_amount to show as the
            // starting value.
            OaTaskChgAmountParams arg = new OaTaskChgAmountParams
            {
                TaskId = taskId,
                OrderAmount = taskTr.Field("order_amount").DecimalValue,
            };
            if(this.DoModal<SCOrderAmountChgWindow, OaTaskChgAmountParams>(null, arg, null) != IDOK)
            {
                return;
            }
            refreshTaskAndLog(taskId);
        }

        /// <summary>
        /// Refreshes the whole list and the log; recId is not used to narrow the refresh.
        /// </summary>
        void refreshTaskAndLog(int recId)
        {
            Element list = Q("#task_list");
            list.DbRefresh();
            Q("#loglist").DbRefresh();
        }

        [Event(Code = 1, Cmd = 0x10004, Target = "#task_class option")]
        void OnTaskClassChanged(Element e)
        {
            // Hides the class popup first, then asks for confirmation and applies the chosen
            // option's "value" to every selected row.
            Q("#task_class").HidePopup();

            List<int> taskIds = Q("#task_list").SelectedRowsId();
            if (!Confirm("确定要修改选定行的分类？", "示例管理系统")) {
                return;
            }
            DB.Call("oa.Task.changeClass", taskIds, e.AttrInt("value"));
            Q("#task_list").DbRefresh();

            // 刷新操作日志
            Q("#loglist").DbRefresh();
        }

        [Click(Target="[change_status_to]")]
        [Command(Target = "[change_status_to]")]
        void OnClickTaskHandle(Element e)
        {
            // One handler for every element with a change_status_to attribute; the attribute's
            // value picks the case below. The cases that reach the end refresh the list and the
            // log.
            List<int> taskIds = Q("#task_list").SelectedRowsId();
            if (taskIds.Count <= 0)
            {
                Alert("请选择事务！", false, "示例管理系统");
                return;
            }
            int status = e.Attr("change_status_to").ToInteger();
            switch (status)
            {
                case 0:
                    // Case 0 checks only the checked row's status, which must be waiting (-1 when
                    // missing). It passes all selected ids plus that row's responsible id to the
                    // dialog, whose result is not checked.
                    Element task = Q("#task_list >tr:checked");
                    int taskStatus = task.GetData("status", -1);
                    if(taskStatus != STATUS_WAITING)
                    {
                        Alert("事务非处理中！", false, "示例管理系统");
                        return;
                    }

                    OaTaskAppendHandleParams arg = new OaTaskAppendHandleParams
                    {
                        TaskIds = taskIds,
                        ResponsibleId = task.GetData("responsible_id", 0),
                    };
                    this.DoModal<OaTaskAppendHandleWindow, OaTaskAppendHandleParams>(null, arg, null);
                    break;
                case 3:
                    // Cancel needs a reason from the reason dialog; a reason id of 0 is refused.
                    // Only the checked row's rec_id is sent to the cancel call.
                    Element taskCancel = Q("#task_list > tr:checked");
                    int taskCancelStatus = taskCancel.GetData("status", -1);
                    if (taskCancelStatus != STATUS_WAIT_ACCEPT && taskCancelStatus != STATUS_WAITING && taskCancelStatus != STATUS_WAIT_CHECK)
                    {
                        Alert("事务状态不正确！", false, "示例管理系统");
                        return;
                    }
                    ReasonSelectParams args = new ReasonSelectParams
                    {
                        Title = "取消原因",
                        Type = OPER_REASON_TYPE.OA_TASK_CANCEL,
                    };
                    if (this.DoModal<ReasonSelectWindow, ReasonSelectParams>(null, args, null) != IDOK)
                    {
                        return;
                    }
                    int reasonId = args.ReasonID;
                    if (reasonId == 0)
                    {
                        Alert("请选择或者添加取消原因", false, "示例管理系统");
                        return;
                    }
                    DB.Exec("oa.Task.cancel", taskCancel.Attr("rec_id"), reasonId);
                    break;
                case 1:
                case 2:
                case 4:
                    // Builds the prompt from the status: 1 submits for check, 2 checks and 4
                    // rejects. For example, status 2 gives "确定要审核选定的事务吗？".
                    string cofMessage = "确定要";
                    cofMessage += status == 1 ? "提交审核" :
                        status == 2 ? "审核" : "驳回处理";
                    if(!Confirm(cofMessage + "选定的事务吗？", "示例管理系统"))
                    {
                        return;
                    }
                    // The call returns the rows that failed; an empty list means every selected
                    // task changed. Failures are shown keyed by order_id, and the window is kept
                    // in errorWin.
                    System.Collections.IList rows =
                        (System.Collections.IList)DB.Call("oa.Task.changeStatus", taskIds, status);
                    if (rows.Count == 0)
                    {
                        break;
                    }
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "失败列表",
                        Key = "order_id",
                        Head = new TupleList 
                    { 
                        {"order_no", "事务编号"},
                        {"error", "错误原因"}
                     },
                        Rows = rows,
                    });
                    break;
                case 5:
                    Element taskModify = Q("#task_list > tr:checked");
                    // Prefills the new-case dialog from the checked row's order, shop, object and
                    // warehouse. If the dialog is cancelled, the method returns without
                    // refreshing.
                    TaskParams modifyArg = new TaskParams
                    {
                        orderType = taskModify.GetData("order_type", 0),
                        orderID = taskModify.GetData("order_id", 0),
                        orderNO = taskModify.Field("order_no").StringValue,
                        shopID = taskModify.GetData("shop_id", 0),
                        shopName = taskModify.Field("shop_name").StringValue,
                        objectId = taskModify.GetData("object_id", 0),
                        objectName = taskModify.Field("object_name").StringValue,
                        objectType = taskModify.GetData("object_type", 0),
                        warehouseID = taskModify.GetData("warehouse_id", 0)
                    };
                    if(this.DoModal<NewServiceCaseWindow, TaskParams>(null, modifyArg) != IDOK)
                    {
                        return;
                    }
                    break;
                case 6:
                    if (!Confirm("接收选定的事务吗？", "示例管理系统"))
                    {
                        return;
                    }
                    // Accepting works like the status change above: the call returns the failed
                    // rows, and only a non-empty result opens the failure list.
                    System.Collections.IList content =
                        (System.Collections.IList)DB.Call("oa.Task.affectTask", taskIds);
                    if(content.Count == 0)
                    {
                        break;
                    }
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "失败列表",
                        Key = "order_id",
                        Head = new TupleList 
                    { 
                        {"order_no", "事务编号"},
                        {"error", "错误原因"}
                     },
                        Rows = content,
                    });
                    break;
            }
            Q("#task_list").DbRefresh();
            Q("#loglist").DbRefresh();
        }

        [UpdatePopupUI(Target = "#task_ctx_menu")]
        void OnInitPopupMenu(Element e)
        {
            // Sets menu states from the checked row's status; with no checked row the states are
            // left as they were. Append handle is enabled for waiting to be accepted or waiting,
            // submit for waiting only, check and reject for waiting or waiting for check, and
            // cancel and amount change for any of the three open statuses.
            Element task = Q("#task_list>tr:checked");
            if (task != null)
            {
                int status = task.GetData("status", 0).ToInteger();
                e.ForEach((el) =>
                {
                    el.ChangeState(!(status == STATUS_WAIT_ACCEPT || status == STATUS_WAITING), ElementState.STATE_DISABLED);
                }, "#mnu_task_append_handle");

                e.ForEach((el) =>
                {
                    el.ChangeState(!(status == STATUS_WAITING), ElementState.STATE_DISABLED);
                }, "#mnu_task_submit");

                e.ForEach((el) =>
                {
                    el.ChangeState(!(status == STATUS_WAIT_CHECK || status == STATUS_WAITING), ElementState.STATE_DISABLED);
                }, "#mnu_task_check,#mnu_task_revert");

                e.ForEach((el) =>
                {
                    el.ChangeState(!(status == STATUS_WAIT_ACCEPT || status == STATUS_WAITING || status == STATUS_WAIT_CHECK), ElementState.STATE_DISABLED);
                }, "#mnu_task_cancel,#mnu_chg_order_amount");

                e.ForEach((el) =>
                {
                    // Append handle also gets the visited state while the task waits to be
                    // accepted.
                    el.ChangeState(status == STATUS_WAIT_ACCEPT, ElementState.STATE_VISITED);
                }, "#mnu_task_append_handle");
            }
        }

        #region 责任方追责
        
        [Command("#mnu_new_held_responsible")]
        void OnClickNewHeldResponsible()
        {
            // Opens the responsibility dialog for the checked task, passing its rec id as the
            // order id, a fixed order type of 35, and task_no as the order number.
            Element task = Q("#task_list >tr:checked");
            if (task == null)
            {
                Alert("请选择要追责的事务", false, "示例管理系统");
                return;
            }
            HeldResponsibleParams arg = new HeldResponsibleParams();
            arg.orderID = task.RecId();
            arg.orderType = 35;
            arg.orderNO = task.Field("task_no").StringValue;
            arg.objectId = task.GetData("object_id", 0);
            arg.objectType = task.GetData("object_type", 0);
            arg.objectName = task.Field("object_name").StringValue;
            arg.WarehouseId = task.GetData("warehouse_id", 0);
            this.DoModal<HeldResponsibleNewWindow, HeldResponsibleParams>(null, arg);
        }

        [Command("#mnu_held_responsible_model > li")]
        void OnClickNewHeldResponsible(Element e)
        {
            // Same as the overload above, but also passes the template id taken from the chosen
            // menu item's "value" attribute.
            Element task = Q("#task_list >tr:checked");
            if (task == null)
            {
                Alert("请选择要追责的事务", false, "示例管理系统");
                return;
            }
            HeldResponsibleParams arg = new HeldResponsibleParams();
            arg.orderID = task.RecId();
            arg.orderType = 35;
            arg.orderNO = task.Field("task_no").StringValue;
            arg.objectId = task.GetData("object_id", 0);
            arg.objectType = task.GetData("object_type", 0);
            arg.objectName = task.Field("object_name").StringValue;
            arg.modelID = e.Attr("value").ToInteger();
            arg.WarehouseId = task.GetData("warehouse_id", 0);
            this.DoModal<HeldResponsibleNewWindow, HeldResponsibleParams>(null, arg);
        }

        #endregion

        #region 图片处理
        [MouseEvent("#image_area > div", 0x8003)]
        void clickDelIcon(Element e, MouseArguments evt)
        {
            // Acts only when the click falls inside the div's foreground image area, edges
            // included, so clicks elsewhere on the picture do nothing here.
            RECT delArea = e.GetLocation(ElementAreas.FORE_IMAGE_AREA);
            if(evt.X > delArea.Right || evt.X < delArea.Left 
                || evt.Y < delArea.Top || evt.Y > delArea.Bottom)
            {
                return;
            }
            Element task = Q("#task_list >tr:checked");
            if(task == null) {
                Alert("请选择事务", false, "示例管理系统");
                return;
            }
            // Removing a picture is allowed only while the task waits to be accepted or is
            // waiting.
            if(task.GetData("status", 0).ToInteger() != STATUS_WAIT_ACCEPT 
                && task.GetData("status", 0).ToInteger() != STATUS_WAITING)
            {
                Alert("事务状态不是待接收、处理中", false, "示例管理系统");
                return;
            }
            if(!Confirm("确定要删除此图片？", "示例管理系统")) {
                return;
            }
            // Removes the picture from the view only; the stored URLs change when OnSave runs.
            e.Destroy(true, true);
        }

        [Click(Target = "#btn_add_image")]
        void OnAddImage() 
        {
            Element task = Q("#task_list >tr:checked");
            if(task == null) {
                Alert("请选择事务", false, "示例管理系统");
                return;
            }

            TextInput input = new TextInput()
            {
                Title = "请输入图片URL："
            };
            if(this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { input }, null) != IDOK)
            {
                return;
            }

            string url = input.Value;
            string test = url.Substring(0, url.Length >= 7 ? 7 : url.Length);
            if(test != "http://" && test != "https:/") {
                Alert("URL只支持HTTP或HTTPS", false, "示例管理系统");
                return;
            }

            // Adds the picture to the view only; OnSave stores it.
            Element img = new Element("picture");
            Element piece = new Element("div");
            piece.Append(img);
            Q("#image_area").Append(piece);
            ImageService.SetElement(img, url);
        }
        [Click(Target = "#btn_upload_image")]
        void OnUploadImage()
        {
            Element task = Q("#task_list >tr:checked");
            if (task == null) {
                Alert("请选择事务", false, "示例管理系统");
                return;
            }
            // A cancelled file dialog gives an empty path, and a failed upload gives null; either
            // ends the method without adding a picture.
            string localPath = Utils.GetOpenFile(this.Hwnd(true),
                "PNG,JPG,GIF|PNG;*.png;JPG;*.jpg;GIF;*.gif;|");
            if (String.IsNullOrEmpty(localPath))
            {
                return;
            }
            string imageUrl = ImageService.UploadToCOS(this.Hwnd(true), localPath);
            if (imageUrl == null)
            {
                return;
            }
            Element img = new Element("picture");
            Element piece = new Element("div");
            piece.Append(img);
            Q("#image_area").Append(piece);
            ImageService.SetElement(img, imageUrl);
        }

        [Click(Target = "#btn_clean_image")]
        void OnCleanImage()
        {
            Element task = Q("#task_list >tr:checked");
            if (task == null) {
                Alert("请选择事务", false, "示例管理系统");
                return;
            }
            // Status is checked before the prompt, and the stored URL list after it. An empty
            // stored list is refused even if pictures were added in this session.
            if (task.GetData("status", 0).ToInteger() != STATUS_WAITING
                && task.GetData("status", 0).ToInteger() != STATUS_WAIT_ACCEPT)
            {
                Alert("事务状态不是待接收、处理中", false, "示例管理系统");
                return;
            }
            if (!Confirm("确定要清空此事务的图片？", "示例管理系统")) {
                return;
            }
            if (task.GetData("image_urls", String.Empty) == String.Empty)
            {
                Alert("无图片可删除", false, "示例管理系统");
                return;
            }
            // Clears the view only; OnSave must run to store the empty list.
            Q("#image_area").Clear(true);
        }
        [Click(Target = "#btn_download")]
        void OnDownload()
        {
            Element task = Q("#task_list >tr:checked");
            if (task == null)
            {
                Alert("请选择事务！", false, "示例管理系统");
                return;
            }
            // Copies each picture's cached file from the image directory's "cache" folder to the
            // chosen location.
            Element img = Q("#image_area > div > picture");
            if (img == null)
            {
                Alert("选中事务无图片！", false, "示例管理系统");
                return;
            }
            string savePath = Utils.GetSaveFile(Hwnd(true), "PNG,JPG,GIF|PNG;*.png;JPG;*.jpg;GIF;*.gif;|", null, null);
            // An empty file name means the save dialog was cancelled.
            string saveFile = Path.GetFileName(savePath);
            if (String.IsNullOrEmpty(saveFile))
            {
                return;
            }
            // 文件名
            string saveName = Path.GetFileNameWithoutExtension(saveFile);
            // 缓存目录
            string cacheDir = ImageService.GetImageDir()
                + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar;

            // Counts files copied. Names follow the chosen name with each image's own extension.
            // For example, choosing "C:\out\pic.png" for cached a.jpg and b.gif writes pic.jpg and
            // then pic-1.gif.
            int index = 0;
            ForEach((element) =>
            {
                String oriUrl = element.Attr("original_url");
                String jpgName = ImageService.GetImageNameByURL(oriUrl);
                // The extension is the text after the last dot of the cached file name.
                String suffix = jpgName == null ? null : jpgName.Substring(jpgName.LastIndexOf(".") + 1);

                // Pictures whose cache name cannot be resolved are skipped and do not advance the
                // index.
                if (jpgName != null)
                {
                    string jpgFile = cacheDir + jpgName;
                    String targetName = saveName + "." + suffix;
                    if (index > 0) {
                        targetName = saveName + "-" + index + "." + suffix;
                    }
                    saveFile = Path.GetFileName(savePath);
                    // Swaps the previous file name in savePath for the new one, so savePath always
                    // points at the last file written.
                    savePath = savePath.Replace(saveFile, targetName);
                    if (File.Exists(savePath))
                    {
                        try
                        {
                            File.Delete(savePath);
                        }
                        catch (Exception)
                        {
                            Alert("删除同名文件文件失败！", false, "示例管理系统");
                            // This return leaves only the lambda, so the loop goes on with the
                            // next picture and this one is not counted.
                            return;
                        }
                    }
                    File.Copy(jpgFile, savePath);
                    index++;
                }
            }, "#image_area > div > picture");
            // Reports the folder of the last file written, and only when at least one file was
            // copied.
            if (index != 0)
            {
                Alert("文件已保存到以下路径：" +  Path.GetDirectoryName(savePath), false, "示例管理系统");
            }
        }
        [Click(Target = "#btn_save")]
        void OnSave()
        {
            Element task = Q("#task_list >tr:checked");
            if (task == null) {
                Alert("请选择事务", false, "示例管理系统");
                return;
            }
            string imageUrl = string.Empty;
            // Joins each picture's original_url followed by a space, the format that OnBindTab
            // splits on spaces.
            ForEach((element) =>
            {
                String oriUrl = element.Attr("original_url");
                imageUrl += oriUrl + " ";
            }, "#image_area > div > picture");
            // The limit counts the separators too. For example, two 100-character URLs give 202
            // characters.
            if (imageUrl.Length > 2048)
            {
                Alert("图片过多或URL过长(超过了2048字符)", false, "示例管理系统");
                return;
            }
            // Saves the URL string for the checked row's rec_id, then refreshes the list and the
            // log.
            DB.Exec("oa.Task.addImage", task.Attr("rec_id"), imageUrl);
            Q("#task_list").DbRefresh();
            Q("#loglist").DbRefresh();
        }
        #endregion

        // 事务查询框的搜索
        [MouseClick(Target = "#btn_search_by_task,#btn_search_by_objectname,#btn_search_by_logistics,#btn_search_by_trade_no")]
        void OnClickSearchByTid(Element e)
        {
            // Maps the clicked button to an import type from 1 to 4 and its column label; an
            // unknown id keeps type 0 and an empty label.
            string id = e.Attr("id");
            int type = 0;
            string colName = string.Empty;
            switch (id)
            {
                case "btn_search_by_task":
                    type = 1;
                    colName = "事务编号";
                    break;
                case "btn_search_by_objectname":
                    type = 2;
                    colName = "对象名称";
                    break;
                case "btn_search_by_logistics":
                    type = 3;
                    colName = "物流单号";
                    break;
                case "btn_search_by_trade_no":
                    type = 4;
                    colName = "订单编号";
                    break;
                default:
                    break;
            }

            ExcelColumnImportParams args = new ExcelColumnImportParams
            {
                Title = "导入" + colName,
                ColumnName = colName
            };
            // Continues only on IDOK. Any imported value longer than 40 characters rejects the
            // whole import, as it suggests a wrong separator.
            if(this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, args, null) != IDOK)
            {
                return;
            }
            foreach(String col in args.ColumnData)
            {
                if(col.Length > 40) {
                    Alert(colName + "过长，请检查分隔符是否正确。", false, "示例管理系统");
                    return;
                }
            }
            // The import search uses only the status filter and the import type, not the other
            // .flat_bar filters. In general mode it adds the order type filter, with "-1" sent as
            // an empty string.
            int status = Q("[qp='status']").IntegerValue;
            Dictionary<string, object> qp = new Dictionary<string,object> 
            { 
                {"status", status}
            };
            qp.Add("import_to_type", type);
            if (orderType == 1)
            {
                Q("#task_list").DbPageBind("oa.Task.querySales", qp, args.ColumnData);
            }
            else
            {
                string serviceCaseType = Q("[qp='order_type']").StringValue;
                if ("-1".Equals(serviceCaseType))
                {
                    serviceCaseType = string.Empty;
                }
                qp.Add("order_type", serviceCaseType);
                Q("#task_list").DbPageBind("oa.Task.query", qp, args.ColumnData);
            }
        }

        #endregion


    }
    /// <summary>
    /// Carries the task id and its current order amount into the amount dialog.
    /// </summary>
    class OaTaskChgAmountParams
    {
        public int TaskId;
        public decimal OrderAmount;
    }

    [Window(View = "oa/servicecase_chg_order_amount.html", Title = "调整事务金额", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU, Width = 480, Height = 320)]
    class SCOrderAmountChgWindow : BaseWindow<OaTaskChgAmountParams>
    {
        protected ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            // Shows the current amount only when a task id above 0 was passed in.
            if (args != null && args.TaskId > 0)
            {
                decimal orderAmount = args.OrderAmount;
                Q("edit[field='order_amount']").SetValue(orderAmount);
            }
        }
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }

        [Click(Target = "#btn_save")]
        void OnClick()
        {
            // Rejects the save when form validation fails, when the change field is marked
            // invalid, or when its text is longer than 20 characters.
            if (!this.Validate())
            {
                return;
            }
            if (Q("#amount_info edit[field='chg_amount'][invalid]") != null)
            {
                Alert("金额输入不合法", false, "示例管理系统");
                return;
            }
            string changed = Q("edit[field='chg_amount']").StringValue;
            if (changed.Length > 20)
            {
                Alert("数据过长，请重新输入。", false, "示例管理系统");
                return;
            }

            // Sends the task id and the entered change converted by ToDecimal(0), then ends with
            // 1, the IDOK value that makes the caller refresh.
            DB.Call("oa.Task.changeCaseAmount", args.TaskId, changed.ToDecimal(0));
            EndDialog(1);
        }
    }

    // 事务追加服务
    class OaTaskAppendHandleParams
    {
        public int TaskId;
        public int ResponsibleId;
        /// <summary>
        /// Filled by OnClickTaskHandle with every selected task id, while ResponsibleId comes from
        /// the checked row only.
        /// </summary>
        public List<int> TaskIds;
    }
}
