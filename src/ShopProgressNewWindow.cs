/*
 * Drives a wizard window that creates a shop record and then walks the user through up to five
 * setup steps, numbered 0 to 4, each with its own status marker, bottom bar, tip block and, for
 * some steps, an embedded browser page. InitStatusBlock picks the steps for the platform and
 * stores them as zero-based step numbers in determinedStepIndexList. currListIndex points at the
 * current position in that list, and NextStep and PrevStep move it and update finiedStepIndexList.
 * OnLoad either starts a new shop or, when a shop id is passed in, resumes by reading a bitmask of
 * finished steps and replaying NextStep calls. OnUnload writes the finished steps back as that
 * bitmask, or 0 once every chosen step is done.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using HWindow = Htmlayout.Window;

namespace LorreZo.Control
{
    /// <summary>
    /// Child window hosting the shop wizard; args carries the platform, sub-platform, default name
    /// and, when resuming, the shop id and the stored extra-info mask.
    /// </summary>
    [Window(Title = "添加店铺", Width = 1024, Height = 768, View = "setting/shop/shop_progress_new.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN)]
    class ShopProgressNewWindow : BaseWindow<ProgressNewParams>
    {
        /// <summary>
        /// Position inside determinedStepIndexList, not a step number; 0 means the first entry.
        /// ContinueProcess briefly stores a step number here before resetting it.
        /// </summary>
        private int currListIndex;
        /// <summary>
        /// Stays 0 until the shop row is inserted or a resumed id is loaded; FinishStepOne uses it
        /// to choose insert over update, and OnUnload skips saving while it is 0.
        /// </summary>
        private long shopId; // 店铺 ID
        /// <summary>
        /// The step, number, bottom and tip lists below are parallel and indexed by step number 0
        /// to 4, so each must keep five entries in the same order.
        /// </summary>
        private IList<string> stepSelectors = new List<string> { "#order_step", "#order_buy_step", "#order_confirm_step", "#order_refund_step", "#order_new_step" };
        private IList<string> numSelectors = new List<string> { "#num_one", "#num_two", "#num_three", "#num_four", "#num_five" };
        private IList<string> bottomSelectors = new List<string> { "#order_bottom", "#order_buy_bottom", "#order_confirm_bottom", "#order_refund_bottom", "#order_new_bottom" };
        // 需要增加web提示信息  订单申请的是web显示的Step  针对修改为了方便
        private IList<string> webMsgSelectors = new List<string> { "patch_one", "#msg_order", "#msg_order_confirm", "#msg_order_refund", "patch_one" };
        /// <summary>
        /// Zero-based step numbers for the current platform in display order; it is empty until
        /// InitStatusBlock fills it.
        /// </summary>
        private IList<int> determinedStepIndexList = new List<int>(); // 需要的步骤编号
        /// <summary>
        /// One flag per step number 0 to 4, set when the user moves past that step; OnUnload turns
        /// it into a bitmask with bit i for step i.
        /// </summary>
        private IList<bool> finiedStepIndexList = new List<bool> { false, false, false, false, false }; // 订阅订单必经步骤进度
        /// <summary>
        /// Ticket id returned by createTicket, used by every later status refresh.
        /// </summary>
        private string ticketId;
        /// <summary>
        /// Interval timer handle; 0 means no timer has been started yet, which keeps SubmitCheck
        /// from starting a second one.
        /// </summary>
        private int timerId;

        /// <summary>
        /// A nonzero shop id in args means an unfinished shop is being resumed. Otherwise the
        /// common layout is built and then either the offline layout (platform 0) or the step
        /// layout. The AG fields and the part-sync options are set up on both paths.
        /// </summary>
        protected override void OnLoad()
        {
            if (args.shopId != 0)
            {
                shopId = args.shopId;
                ContinueProcess(); // 延续上次未完成进度
            }
            else
            {
                OnLoadCommon();
                if (args.platformId == 0)
                {
                    OnLoadOfflineShop();
                }
                else
                {
                    OnLoadNormal();
                }
            }
            // Runs the select handler once so the delay fields start with the right enabled state
            // for the loaded value.
            OnAgSettingChange();
            OnPlatformChangeForPartSync();
        }

        /// <summary>
        /// Saves progress only when a shop row exists.
        /// </summary>
        protected override void OnUnload()
        {
            if (shopId != 0)
            {
                // 关闭定时器
                HWindow.ClearTimer(timerId);
                // 若后续步骤全部完成了那么记录extraInfoMask为0
                int newExtraInfoMask = 0;
                // Example: chosen steps {0,1,4} with steps 0 and 1 finished give mask 1|2 = 3 and
                // isFinished false, so 3 is stored. If step 4 is also finished, the mask is 19 but
                // 0 is stored instead.
                bool isFinished = true;
                determinedStepIndexList.ForEach((step) => {
                    if (finiedStepIndexList[step])
                    {
                        newExtraInfoMask |= (1 << step);
                    }
                    else
                    {
                        isFinished = false;
                    }
                });
                // This compares the computed mask, not the value that will be written, with the
                // mask the window was opened with.
                if (newExtraInfoMask != args.extraInfoMask)
                {
                    // extraInfoMask改变才调用db操作
                    DB.Call("setting.NewShop.updateExtraInfoMask", shopId, (isFinished ? 0 : newExtraInfoMask));
                }
            }
        }

        /// <summary>
        /// Hides every status, body and bottom block, so the later layout methods only need to show
        /// what they use. It also loads sub-platform choices for the platform and fixes both
        /// platform fields so they cannot be changed.
        /// </summary>
        private void OnLoadCommon()
        {
            ForEach((el) => { el.SetStyleAttr("display", "none"); }, "#status_block > div");
            ForEach((el) => { el.SetStyleAttr("display", "none"); }, "#step_body > div");
            ForEach((el) => { el.SetStyleAttr("display", "none"); }, "#bottom > div");

            ForEach((el) =>
            {
                el.DbBindSelect("setting.Shop.subPlatformList", args.platformId);
            }, "widget[field=sub_platform_id]");
            ForEach((el) =>
            {
                el.SetValue(args.platformId).SetState(ElementState.STATE_DISABLED, 0, true);
            }, "widget[field=platform_id]");
            ForEach((el) =>
            {
                el.SetValue(args.subPlatformId).SetState(ElementState.STATE_DISABLED, 0, true);
            }, "widget[field=sub_platform_id]");
            // 京东子平台出现表单
            A(".eclp").ForEach((el) => { el.SetStyleAttr("display", args.platformId == 3 && args.subPlatformId == 3 ? "block" : "none"); });
            // Only a new shop gets a default name, number and owner from the database; a resumed
            // shop is filled later by Bind in ContinueProcess.
            if (shopId == 0)
            {
                // 第一步进来的逻辑  只填充部分值及替换原页面值显示
                var nameDict = DB.Call("setting.NewShop.getDefaultName", args.name) as IDictionary<string, object>;
                ForEach((el) =>
                {
                    el.SetValue(nameDict["shop_name"]);
                }, "[field=shop_name]");
                ForEach((el) =>
                {
                    el.SetValue(nameDict["shop_no"]);
                }, "[field=shop_no]");
                ForEach((el) =>
                {
                    // The value is the string "1," followed by the current session user id.
                    el.SetValue("1," + Session.UID());
                }, "widget[field=employee_id]");
            }
        }

        /// <summary>
        /// Offline shops skip the step flow, so all children of the new-shop block are hidden and
        /// only the shop info form, the offline rights list and the offline bottom bar are shown.
        /// </summary>
        private void OnLoadOfflineShop()
        {
            ForEach((el) =>
            {
                el.SetStyleAttr("display", "none");
            }, "#shop_new > div");
            ForEach((el) =>
            {
                el.SetStyleAttr("display", "block");
            }, "#shop_new, #shop_info, #style_patch, #offline_right, #offline_shop_bottom");
        }

        /// <summary>
        /// Rebuilds the part-sync popup from the dictionary returned for the platform and
        /// sub-platform, adding one option per key/value pair.
        /// </summary>
        private void OnPlatformChangeForPartSync()
        {
            var platformId = args.platformId;
            var subPlatformId = args.subPlatformId;
            var partSyncOptions = DB.Call("setting.Shop.getPartSyncList", platformId, subPlatformId) as IDictionary<string, object>;
            var popup = Q("#shop_info").Field("logistics_part_sync");
            // Existing options are cleared first so that loading again does not leave options for
            // another platform behind.
            if (popup.Q("popup").ChildrenCount > 0)
            {
                // 适用于切换平台的情况
                var node = popup.Q("popup");
                node.Clear();
            }
            foreach (var item in partSyncOptions)
            {
                popup.FillOptions(new OptionList() { { item.Key, item.Value } });
            }
        }

        /// <summary>
        /// Picks the steps for the platform, then shows the short new-shop form with the detail
        /// form collapsed and only the first bottom bar visible.
        /// </summary>
        private void OnLoadNormal()
        {
            InitStatusBlock(); // 根据平台动态加载申请流程
            Q("#shop_new").SetStyleAttr("display", "block");
            ForEach((el) =>
            {
                el.SetStyleAttr("display", "none");
            }, " #shop_info, #offline_right, #style_patch, #submit_check_refresh");
            Q("#order_bottom").SetStyleAttr("display", "block");
        }

        /// <summary>
        /// Restores platform ids from the stored row before building the layout, because
        /// InitStatusBlock and the bindings depend on them.
        /// </summary>
        private void ContinueProcess()
        {
            var shop = DB.Row("setting.NewShop.get", shopId);
            args.platformId = shop["platform_id"].ToInteger();
            args.subPlatformId = shop["sub_platform_id"].ToInteger();

            OnLoadCommon();
            OnLoadNormal();

            // Bit i of the stored mask marks step i as finished.
            int extraInfoMask = shop["extra_info_mask"].ToInteger();
            for (int i = 0; i < 5; i++)
            {
                // Sets the finished flags and stores in currListIndex the first chosen step whose
                // bit is clear and that is not step 0; while currListIndex is still 0 the search
                // goes on.
                if ((extraInfoMask & (1 << i)) != 0)
                {
                    finiedStepIndexList[i] = true;
                }
                else if (currListIndex == 0 && determinedStepIndexList.Contains(i))
                {
                    // 记录第一个未完成的步骤
                    currListIndex = i;
                }
            }

            string[] fieldsUsed = { "platform_id", "sub_platform_id", "shop_name", "shop_no" };
            Q(".base_info").Bind(shop, fieldsUsed);
            Q("#shop_info").Bind(shop);
            IList<object> employees = DB.Call("setting.NewShop.getAuthorizedEmployeesByShopId", shopId) as IList<object>;
            // Employees who already hold rights are disabled in the list, so FinishStepOne drops
            // them from the ids it sends and does not grant them again.
            A("#right_auth option").ForEach((option) =>
            {
                if (employees.Contains(option.AttrInt("value", 0)))
                {
                    option.SetAttr("disabled", string.Empty);
                }
            });
            Q("#right_auth").SetValue(employees.ToArray());
            // 设置画面最顶配图
            A("#status_block div[finished]").ForEach((ele) =>
            {
                if (finiedStepIndexList[ele.Index])
                {
                    ele.SetAttr("finished", "2");
                }
            });

            // Keeps the step reached earlier, then resets the pointer so NextStep can replay from
            // the first entry, which is step 0 in every step list InitStatusBlock builds.
            int nextTimeIndex = currListIndex;
            currListIndex = 0; // 还原当前进度
            // Moves past step 0 (shop info) just as a first save would.
            NextStep(Q("#set_up"));

            ForEach((el) => { el.SetStyleAttr("display", "none"); }, "#quit, #shop_new");
            Q("#set_up").SetText("更新信息，下一步");

            // Replays steps 1 to 3 in order; each NextStep moves the pointer one entry, so the
            // checks must stay in this order. Step 1 is passed only when a later step was reached,
            // and its submit button is shown as already approved and disabled.
            if (nextTimeIndex > 1 && determinedStepIndexList.Contains(1))
            {
                // 如果某天用户在设置完购智支付后忘记付款了那下次点开的时候直接通过第二步
                Q("#next:disabled")?.RemoveAttr("disabled");
                NextStep(Q("#order_buy_bottom #next"));
                Q("#submit_check").SetText("已通过,去付款");
                Q("#submit_check").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            if (nextTimeIndex > 2 && determinedStepIndexList.Contains(2))
            {
                NextStep(Q("#order_confirm_bottom #next"));
            }
            if (nextTimeIndex > 3 && determinedStepIndexList.Contains(3))
            {
                NextStep(Q("#order_refund_bottom #next"));
            }
        }

        /// <summary>
        /// Maps the platform to one of six step lists written one-based, converts them to
        /// zero-based and then shows and numbers only those steps. Example: platform 7 gives case
        /// 2, {1,2,5}, then {0,1,4}; steps 0, 1 and 4 are shown numbered 1, 2 and 3, and the bodies
        /// and bottoms of steps 2 and 3 are hidden.
        /// </summary>
        private void InitStatusBlock()
        {
            var platformId = args.platformId;
            var platformsCalCz = new List<int> {1, 3};
            var platformsCalZh = new List<int> { 69, 75, 13, 90, 17, 37, 28 };
            var caseint = 0;
            // The order of checks matters: the platforms in the two lists are caught before the
            // checks that also need a sub-platform, and any platform that matches no rule falls to
            // case 6, {1,5}, which becomes steps 0 and 4.
            if (platformsCalCz.Contains(platformId))
            {
                caseint = 1;
            }
            else if (platformsCalZh.Contains(platformId))
            {
                caseint = 4;
            }
            else if (platformId == 7)
            {
                caseint = 2;
            }
            else if (platformId == 9 && args.subPlatformId == 0)
            {
                caseint = 3;
            }
            else if (platformId == 39 && args.subPlatformId == 0)
            {
                caseint = 4;
            }
            else if (platformId == 126 && args.subPlatformId == 1)
            {
                caseint = 5;
            }
            else
            {
                caseint = 6;
            }

            switch (caseint)
            {
                case 1:
                    determinedStepIndexList = new List<int> { 1, 2, 3, 4, 5 };
                    break;
                case 2:
                    determinedStepIndexList = new List<int> { 1, 2, 5 };
                    break;
                case 3:
                    determinedStepIndexList = new List<int> { 1, 2, 3, 4, 5 };
                    break; 
                case 4:
                    determinedStepIndexList = new List<int> { 1, 2, 4, 5 };
                    break;
                case 5:
                    determinedStepIndexList = new List<int> { 1, 2, 5 };
                    break;
                default:
                    determinedStepIndexList = new List<int> { 1, 5 };
                    break;
            }
            // 对于不使用能正常获取到的下标从0开始的需要将下标偏移1处理
            for (var i = 0; i < determinedStepIndexList.Count; i++)
            {
                determinedStepIndexList[i]--;
            }
            // Displayed step numbers count only the chosen steps, so they stay consecutive even
            // when steps are skipped.
            int stepNum = 1;
            for (int i = 0; i < 5; i++)
            {
               var selectorStr = stepSelectors[i];
               var numSelecterStr = numSelectors[i];
               var bottomSelectorStr = bottomSelectors[i];
               if (determinedStepIndexList.Contains(i))
               {
                   Q(selectorStr).SetStyleAttr("display", "block");
                   Q(numSelecterStr).SetValue(stepNum++);
                   // Hides the last child of the final chosen step's block unless that step is
                   // step 4.
                   if (i == determinedStepIndexList[determinedStepIndexList.Count - 1] && i != 4)
                   {
                       Q(selectorStr + ":last-child").SetStyleAttr("display", "none");
                   }
               }
               else
               {
                   Q(selectorStr).SetStyleAttr("display", "none");
                   Q(bottomSelectorStr).SetStyleAttr("display", "none");
               }
            }
        }


        /// <summary>
        /// The shop name appears both as an edit and as a widget; a change in either one is copied
        /// into the other so both forms send the same value.
        /// </summary>
        [EditValueChanged("[field='shop_name']")]
        private void ShopNameValueSync(Element ele)
        {
            var nameValue = ele.GetValue();
            if (ele.TagName == "edit")
            {
                Q("widget[field=shop_name]").SetValue(nameValue);
            }
            else
            {
                Q("edit[field=shop_name]").SetValue(nameValue);
            }
        }

        /// <summary>
        /// Same mirroring as the shop name, for the shop number.
        /// </summary>
        [EditValueChanged("[field='shop_no']")]
        private void ShopNoValueSync(Element ele)
        {
            var nameValue = ele.GetValue();
            if (ele.TagName == "edit")
            {
                Q("widget[field=shop_no]").SetValue(nameValue);
            }
            else
            {
                Q("edit[field=shop_no]").SetValue(nameValue);
            }
        }

        /// <summary>
        /// With AG support off (value 0) both delay fields are disabled; otherwise the disabled
        /// state is cleared.
        /// </summary>
        [SelectChanged("[field=is_ag_supported]")]
        private void OnAgSettingChange()
        {
            if (this.Field("is_ag_supported").IntegerValue == 0)
            {
                Q("edit[field=ag_delay_hour]").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("edit[field=ag_delay_minute]").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            else
            {
                Q("edit[field=ag_delay_hour]").SetState(0, ElementState.STATE_DISABLED, true);
                Q("edit[field=ag_delay_minute]").SetState(0, ElementState.STATE_DISABLED, true);
            }
        }

        /// <summary>
        /// Marks the minute field invalid above 60; FinishStepOne checks the same limit again
        /// before saving.
        /// </summary>
        [EditValueChanged("[field=ag_delay_minute]")]
        private void delayMintueChange(Element e)
        {
            if (e.IntegerValue > 60)
            {
                e.SetAttr("invalid", string.Empty);
            }
            else
            {
                e.RemoveAttr("invalid");
            }
        }

        /// <summary>
        /// Saves step 0: inserts the shop on the first save, updates it on a later one, grants
        /// employee rights and then advances. Offline shops end the wizard here.
        /// </summary>
        [Click("#set_up")]
        private void FinishStepOne(Element ele)
        {
            // 防止连续多次点击出现两个店铺的问题                   
            if (currListIndex != 0)
            {
                Alert("操作异常");
                return;
            }
            if (!Validate())
            {
                return;
            }
            // Collects every field under the shop info block except those marked not_update or
            // not_insert.
            Dictionary<string, object> dict = Q("#shop_info").Inputs("[field]:not([not_update]):not([not_insert])");
            if (dict["sub_platform_id"] == null)
            {
                dict["sub_platform_id"] = 0;
            }
            // A shop on the platform id held by FxUtils cannot be created here.
            if (dict["platform_id"].ToInteger() == FxUtils.platformId)
            {
                Alert("不可以手动创建系统供销店铺!");
                return;
            }
            if (dict["address"] != null && dict["address"].ToString().Length > 255)
            {
                Alert("地址超长!");
                return;
            }
            // When AG support is on, only a minute value above 60 is rejected. When it is off,
            // nonzero delays need the user to confirm and are then saved as 0.
            var auth = dict["is_ag_supported"].ToBool();
            var delayMinute = dict["ag_delay_minute"].ToInteger();
            if (auth)
            {
                if (delayMinute > 60)
                {
                    Alert("延迟分钟数需要介于0-60之间");
                    return;
                }
            }
            else
            {
                var delayHour = dict["ag_delay_hour"].ToInteger();
                if (delayHour > 0 || delayMinute > 0)
                {
                    if (!Confirm("未开启入库回传，输入的AG延时将无法生效，是否继续"))
                    {
                        return;
                    }
                }
                dict["ag_delay_hour"] = 0;
                dict["ag_delay_minute"] = 0;
            }

            // The WMS shop name is saved empty unless the push_wms_shop_name setting is on.
            if (!DB.Cfg.Get("push_wms_shop_name", false))
            {
                dict["wms_shop_name"] = string.Empty;
            }

            var isOfflineShop = dict["platform_id"].ToInteger() == 0;
            var authSelector = isOfflineShop ? "#offline_right_auth" : "#right_auth";
            // The rights list value is cast to int[], so the selected control must return that
            // type. Disabled options are employees who already hold rights and are removed,
            // leaving only new grants.
            object value = Q(authSelector).GetValue();
            IList<int> uids = new List<int>((int[])value);
            A(authSelector + " option").ForEach((option) =>
            {
                if (option.AttrExists("disabled"))
                {
                    uids.Remove(option.AttrInt("value", 0));
                }
            });
            if (shopId == 0)
            {
                // A return value of 0 from the insert is the failure case; shopId stays 0 so a
                // retry inserts again.
                shopId = (int)DB.Call("setting.Shop.insert", dict);
                if (shopId == 0)
                {
                    Alert("添加店铺失败");
                    return;
                }
                if (uids.Count != 0)
                {
                    // New shops call the general rights update before granting to the selected
                    // ids.
                    DB.Call("setting.EmployeeRights.changeEmpListShopRight", shopId);
                    DB.Call("setting.EmployeeRights.changeEmpListShopRightByIds", shopId, uids);
                }
                if (isOfflineShop)
                {
                    // The offline shop has no later steps, so the window closes right after
                    // saving.
                    HWindow.FromName("MainWindow").Xcall("Close", "ShopProgressNewWindow");
                    return;
                }
                else
                {
                    NextStep(ele);
                }
                // After the first save step 0 can only be updated, so the quit button and short
                // form are hidden and the button text changes to say it updates.
                ForEach((el) => { el.SetStyleAttr("display", "none"); }, "#quit, #shop_new");
                Q("#set_up").SetText("更新信息，下一步");
            }
            else
            {
                DB.Call("setting.NewShop.update", shopId, dict);
                if (uids.Count != 0)
                {
                    DB.Call("setting.EmployeeRights.changeEmpListShopRightByIds", shopId, uids);
                }
                NextStep(ele);
                Q("#shop_new").SetStyleAttr("display", "none");
            }
            // The ids just granted are disabled in the list so a later save through this step does
            // not send them again.
            if (uids.Count != 0)
            {
                A(authSelector + " option").ForEach((option) =>
                {
                    if (uids.Contains(option.AttrInt("value", 0)))
                    {
                        option.SetAttr("disabled", string.Empty);
                    }
                });
            }
        }

        /// <summary>
        /// Closes this window through the main window.
        /// </summary>
        [Click("#quit")]
        private void ExitProcess()
        {
            HWindow.FromName("MainWindow").Xcall("Close", "ShopProgressNewWindow");
        }

        /// <summary>
        /// Swaps the short form for the full shop form; offline shops already show the full form,
        /// so nothing happens for platform 0.
        /// </summary>
        [Click("#spread")]
        private void ShowMoreInfo()
        {
            if (args.platformId == 0)
            {
                return;
            }
            ForEach((el) => { el.SetStyleAttr("display", "none"); }, "#preface, #right, #spread");
            ForEach((el) => { el.SetStyleAttr("display", "block"); }, "#pack_up, #shop_info, #style_patch");
        }

        /// <summary>
        /// Reverse of ShowMoreInfo, again ignored for offline shops.
        /// </summary>
        [Click("#pack_up")]
        private void FoldMoreInfo()
        {
            if (args.platformId == 0)
            {
                return;
            }
            ForEach((el) => { el.SetStyleAttr("display", "block"); }, "#preface, #right, #spread");
            ForEach((el) => { el.SetStyleAttr("display", "none"); }, "#pack_up, #shop_info, #style_patch");
        }

        /// <summary>
        /// Moves one entry forward in the step list; the element argument is not used, which lets
        /// ContinueProcess call it with any element.
        /// </summary>
        [Click("#skip, #next")]
        private void NextStep(Element ele)
        {
            // At the last entry there is no next step, so it only alerts.
            if (currListIndex == determinedStepIndexList.Count - 1)
            {
                Alert("操作异常");
                return;
            }
            // Example with steps {0,1,4} and pointer 1: step 1 is marked done ("2"), step 4
            // becomes current ("1"), its browser page and tips load, bottom bar 1 is hidden and
            // bottom bar 4 shown, and the pointer becomes 2.
            int currStepIndex = determinedStepIndexList[currListIndex];
            int nextStepIndext = determinedStepIndexList[currListIndex + 1];
            Element currStatusEle = Q("#status_block").Child(currStepIndex);
            currStatusEle.SetAttr("finished", "2");
            finiedStepIndexList[currStepIndex] = true;
            Q("#status_block").Child(nextStepIndext).SetAttr("finished", "1");
            if (nextStepIndext != 2) // 除了第三步，后续在订阅确认之后进行web申请
            {
                ChangeWebBody(nextStepIndext);
            }
            ChangeWebTipsAndSubmitCheck(nextStepIndext);
            Q("#bottom").Child(currStepIndex).SetStyleAttr("display", "none");
            Q("#bottom").Child(nextStepIndext).SetStyleAttr("display", "block");
            currListIndex++;
        }

        /// <summary>
        /// Shows the browser area and loads the page for the given step into the embedded browser
        /// control; step 0 has no page and only alerts.
        /// </summary>
        private void ChangeWebBody(int webStepInd)
        {
            if (webStepInd == 0)
            {
                Alert("操作异常");
                return;
            }
            Q("#top_web_open").SetStyleAttr("display", "block");
            Q("#web_div").SetStyleAttr("display", "block");
            dynamic webCtrl = AxCtrl("#web_ctrl");
            // Turns off drag-and-drop onto the browser and sets Silent, which stops the WebBrowser
            // control from showing its own dialogs such as script errors.
            webCtrl.RegisterAsDropTarget = false;
            webCtrl.Silent = true;
            string url = GetWebURL(webStepInd);
            webCtrl.Navigate(url);
        }

        /// <summary>
        /// Builds the address for a step; step 0 and any other step without a branch return an
        /// empty string.
        /// </summary>
        private string GetWebURL(int webStepInd)
        {
            var url = string.Empty;
            var platformId = args.platformId;
            var subPlatformId = args.subPlatformId;
            if (webStepInd == 1)
            {
                url = DB.Call("setting.NewShop.getOrderUrl", platformId, subPlatformId) as string;
                // A reply containing the error marker falls back to a fixed page per platform. For
                // platforms 28 and 126 with a sub-platform that matches no branch, the reply
                // itself is kept.
                if (url.IndexOf("异常") != -1)
                {
                    switch (platformId)
                    {
                        case 1:
                            url = "https://fuwu.taobao.com/ser/detail.htm?service_code=FW_GOODS-1838864&code=FW_GOODS-1838864&tracelog=boothId-0-selectionId-0";
                            break;
                        case 3:
                            url = "https://fw.jd.com/main/detail/FW_GOODS-33011?rdct=true";
                            break;
                        case 7:
                            url = "http://fuwu.dangdang.com/appdetail?app_id=2100000800";
                            break;
                        case 9:
                            url = "https://pc.1688.com/product/detail.htm?productCode=k8Evtz3e%2B6olrXspLiA%2FSQgaLYOrMZalVQdz3PXe8As%3D&productType=GROUP";
                            break;
                        case 69:
                            url = "https://fuwu.jinritemai.com/detail?from=fuwu_market_home&service_id=35";
                            break;
                        case 75:
                            url = "https://fuwu.kwaixiaodian.com/detail?id=672030764850";
                            break;
                        case 13:
                            url = "http://fuwu.suning.com/detail/10002328.html";
                            break;
                        case 90:
                            url = "https://shop.weixin.qq.com/";
                            break;
                        case 17:
                            url = "https://app.youzanyun.com/cloud-app-detail/41917";
                            break;
                        case 37:
                            url = "https://marketplace.seller.aliexpress.com/detail.html?spm=188811111.188800000.shangpin.1.670f641dJrIbCW&&market=&code=FW_GOODS-1000761739&tracelog=search&from_key=%E6%97%BA%E5%BA%97%E9%80%9A";
                            break;
                        case 39:
                            url = "https://fuwu.pinduoduo.com/service-market/service-detail?detailId=180";
                            break;
                        case 28:
                            if (subPlatformId == 0)
                            {
                                url = "http://fuwu.weimob.com/product_250.html";
                            }
                            else if (subPlatformId == 1)
                            {
                                url = "http://fuwu.weimob.com/product_3070.html";
                            }
                            else if (subPlatformId == 2)
                            {
                                url = "http://fuwu.weimob.com/product_3074.html";
                            }
                            break;
                        case 126:
                            if (subPlatformId == 1)
                            {
                                url = "http://fuwu.qbyun.com/serviceMarket/serviceDetail/21";
                            }
                            break;
                        default:
                            url = "https://www.baidu.com/";
                            break;
                    }
                }
            }
            else if (webStepInd == 2)
            {
                // Only three platforms have a page for step 2; any other platform gets an empty
                // string.
                switch (platformId)
                {
                    case 1:
                        url = "https://fuwu.taobao.com/ser/detail.htm?service_code=FW_GOODS-1838864&code=FW_GOODS-1838864&tracelog=boothId-0-selectionId-0";
                        break;
                    case 3:
                        url = "https://fw.jd.com/main/detail/FW_GOODS-33011?rdct=true";
                        break;
                    case 9:
                        url = "https://pc.1688.com/product/detail.htm?productCode=k8Evtz3e%2B6olrXspLiA%2FSQgaLYOrMZalVQdz3PXe8As%3D&productType=GROUP";
                        break;
                }
            }
            else if (webStepInd == 3)
            {
                // tid is the MD5 of the session id joined to a fixed key. pid is 2 for platform 3,
                // 3 for platform 6, 5 for platform 9 and 1 otherwise.
                var sid = Session.SID();
                var tid = Utils.MD5String(sid + "YOUR_CRM_KEY");
                url = "http://crm.vendor.example/customer_rebates.php?sid=" + sid + "&tid=" + tid + "&pid=" + (platformId == 3 ? 2 : platformId == 6 ? 3 : platformId == 9 ? 5 : 1);
            }
            else if (webStepInd == 4)
            {
                // 添加参数，授权完之后需要回调验证参数是否一致 -sid -shopId -platformId -secret
                var secret = DB.Call("setting.Shop.getSecret", this.shopId);
                // Example: session "abc", shop 12, platform 1 give "abc-12-1-". The sign is the
                // MD5 of the shop secret followed by that string, and the state sent is the
                // escaped "abc-12-1-" plus sign, then "-", the sub-platform and "-v3".
                var sid = Session.SID() + $"-{shopId}-{platformId}-";
                var sign = Utils.MD5String(secret + sid);
                // 增加版本标识用于兼容低版本问题
                url = "http://erp.vendor.example/auth_forward.php?p=" + platformId + "&sp=" + subPlatformId + "&state=" + Uri.EscapeDataString(sid + sign) + "-" + subPlatformId + "-v3";
            }

            return url;
        }

        /// <summary>
        /// Moves one entry back; the step being left keeps "2" if it was finished before and
        /// otherwise goes back to "0".
        /// </summary>
        [Click("#last_step")]
        private void PrevStep()
        {
            if (currListIndex == 0)
            {
                Alert("操作异常");
                return;
            }
            int lastStepIndex = determinedStepIndexList[currListIndex - 1];
            int currStepIndex = determinedStepIndexList[currListIndex];

            Q("#status_block").Child(currStepIndex).SetAttr("finished", finiedStepIndexList[currStepIndex] ? "2" : "0");
            Q("#status_block").Child(lastStepIndex).SetAttr("finished", "1");

            // The page reloads when the previous step is 2 or 3, or when steps were skipped
            // between the two entries and the previous step is not 0. Going back to step 0
            // restores the short shop form and hides the browser and tips; any other case only
            // refreshes the tips.
            if ((lastStepIndex == 3 || lastStepIndex == 2) || ((currStepIndex - lastStepIndex > 1)) && lastStepIndex != 0)
            {
                ChangeWebBody(lastStepIndex);
                ChangeWebTipsAndSubmitCheck(lastStepIndex);
            }
            else if (lastStepIndex == 0)
            {
                ForEach((el) => { el.SetStyleAttr("display", "block"); }, "#shop_new ,#right, #spread, #preface");
                ForEach((el) => { el.SetStyleAttr("display", "none"); }, "#shop_info, #pack_up, #style_patch, #web_div, #msg");
            }
            else
            {
                ChangeWebTipsAndSubmitCheck(lastStepIndex);
            }
            Q("#bottom").Child(currStepIndex).SetStyleAttr("display", "none");
            Q("#bottom").Child(lastStepIndex).SetStyleAttr("display", "block");
            currListIndex--;
        }

        /// <summary>
        /// Hides every tip block and shows the one listed for this step, then applies per-step
        /// changes.
        /// </summary>
        private void ChangeWebTipsAndSubmitCheck(int currStepIndex)
        {
            ForEach((el) => { el.SetStyleAttr("display", "none"); }, "#msg > div");
            ForEach((el) => { el.SetStyleAttr("display", "block"); }, "#msg," + webMsgSelectors[currStepIndex]);
            var platformId = args.platformId;
            var subPlatformId = args.subPlatformId;
            switch (currStepIndex)
            {
                case 1:
                    Q("#need_change_price").SetStyleAttr("display", "block");
                    // For platforms other than 1, 3 and 7 step 1 needs no order number, so the
                    // order inputs are hidden and the next button is enabled at once.
                    if (platformId != 1 && platformId != 3 && platformId != 7)
                    {
                        ForEach((el) => { el.SetStyleAttr("display", "none"); }, "#submit, #order_no_input, #extraStr");
                        Q("#next:disabled")?.RemoveAttr("disabled");
                    }
                    break;
                case 2:
                    if (platformId == 9 && subPlatformId == 0)
                    {
                        Q("#confirm_msg").SetText("提示：请在服务市场→我的服务→服务列表，点击“确认完成”，否则将影响返款进度");
                    }
                    break;
            }
        }

        /// <summary>
        /// Both buttons end the wizard from step 4; only the success button records the download in
        /// the database.
        /// </summary>
        [Click("#sucess_download_trade, #sucess_undowndload_trade")]
        private void FinishdownloadTrade(Element ele)
        {
            if (determinedStepIndexList[currListIndex] != 4)
            {
                Alert("操作异常");
                return;
            }
            // 拉单对店铺还是要求的进行添加记录
            if (ele.Attr("id") == "sucess_download_trade")
            {
                DB.Call("setting.NewShop.UpdateDownloadTrade", shopId);
            }
            // Marks step 4 done so the mask computed in OnUnload counts it.
            finiedStepIndexList[4] = true;
            HWindow.FromName("MainWindow").Xcall("Close", "ShopProgressNewWindow");
        }

        /// <summary>
        /// Opens the current step's address in the system's default handler instead of the embedded
        /// browser.
        /// </summary>
        [Click("#top_web_open")]
        private void UseSysBrower()
        {
            string url = GetWebURL(determinedStepIndexList[currListIndex]);
            Utils.ShellExec(url);
        }

        /// <summary>
        /// Creates a review ticket for the order number, named by args.name or, when that is null,
        /// by the text of the selected special platform option.
        /// </summary>
        [Click("#submit_check")]
        private void SubmitCheck()
        {
            if (Q("#order_no").StringValue == null || Q("#order_no").StringValue.Trim() == string.Empty)
            {
                Alert("请输入正确格式的订单编号");
                return;
            }
            var orderNo = Q("#order_no").StringValue.Trim();
            Q("#submit_check_warning").SetText(string.Empty);
            this.ticketId = DB.Call("setting.NewShop.createTicket", orderNo, args.name != null ? args.name : Q("#special_platform_id").SelectedOption().GetText()) as string;
            Q("#submit_check").SetText("已提交，请稍后");
            Q("#submit_check_refresh").SetStyleAttr("display", "inline");
            Q("#submit_check").SetState(ElementState.STATE_DISABLED, 0, true);
            // Only one timer is started; every 6 * 60 * 1000 = 360000 ms it clicks the refresh
            // button, so the periodic check uses the same handler as a manual refresh.
            if (timerId == 0)
            {
                timerId = HWindow.SetInterval(() =>
                {
                    Q("#submit_check_refresh").SendEvent(BehaviorEvents.BUTTON_CLICK);
                }, 6 * 60 * 1000);
            }
        }

        /// <summary>
        /// Polls the ticket status. Error text or status 98/99 allows resubmitting, status 3
        /// approves the order and stops the timer, and any other status leaves it waiting.
        /// </summary>
        [Click("#submit_check_refresh")]
        private void refreshSubmitCheckStatus()
        {
            var submit_check_str = Q("#submit_check").GetText();
            // The button still has its initial label, so no ticket has been submitted yet.
            if (submit_check_str == "提交审核")
            {
                Alert("请先提交审核");
                return;
            }
            var status = DB.Call("setting.NewShop.getTicketProcessStatus", ticketId) as string;
            Q("#submit_check_warning").SetStyleAttr("display", "block");
            // Checked before the numeric codes, since an error reply is shown as text.
            if (status.Contains("异常"))
            {
                Q("#submit_check_warning").SetText(status);
                Q("#submit_check").SetText("重新提交");
                Q("#submit_check").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#submit_check_refresh").SetStyleAttr("display", "none");
                return;
            }
            if (status == "98" || status == "99")
            {
                Q("#submit_check_warning").SetText("工单已删除或已关闭");
                Q("#submit_check").SetText("重新提交");
                Q("#submit_check").SetState(0, ElementState.STATE_DISABLED, true);
                Q("#submit_check_refresh").SetStyleAttr("display", "none");
            }
            else if (status == "3")
            {
                Q("#submit_check").SetText("已通过,去付款");
                Q("#submit_check").SetState(ElementState.STATE_DISABLED, 0, true);
                ForEach((el) => { el.SetStyleAttr("display", "none"); }, "#submit_check_refresh, #submit_check_warning");
                // Approval enables the next button so the user can leave step 1.
                Q("#next:disabled")?.RemoveAttr("disabled");
                HWindow.ClearTimer(timerId);
            }
            else
            {
                Q("#submit_check_warning").SetText("工单处理中...");
                return;
            }
        }
    }
}
