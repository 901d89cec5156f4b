/*
 * Maintains the pick-group settings table and, for one special group, a list of hot-item tied-sell
 * compositions. Rows are edited in place, and each edit or move marks its row with a "changed"
 * attribute. Save collects only those marked rows, validates them, packs their flag lists into one
 * integer per row and sends them to the server in a single call. Selecting the row with id
 * GROUP_ID_BAOKUAN_TIED_SELL shows a bottom tab with its own add, analyse, delete and save cycle.
 * That tab gives new rows temporary negative ids. The bool argument decides whether a successful
 * save also closes the window.
 */
namespace LorreZo.Control
{
    using Htmlayout;
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using CommonUtil;
    using LorreZo.Model;

    [Window(View="setting/pick_group.html", Title="拣货分组", Style= Style.WS_POPUP | Style.WS_CAPTION, Width=1200, Height=600)]
    internal class StockoutQueuePickGroupWindow: BaseWindow<bool>
    {
        const string TITLE = "示例ERP旗舰版";
        /// <summary>
        /// Row id of the tied-sell group: selecting it shows the bottom tab, and editing it leaves
        /// pick_type and sort_type untouched.
        /// </summary>
        const int GROUP_ID_BAOKUAN_TIED_SELL = -5;
        /// <summary>
        /// Row id of the group that save restricts to pick_type 1 and sort_type 1.
        /// </summary>
        const int GROUP_ID_SC = -6;
        /// <summary>
        /// Binds the list first, then adds a horizontal row of three buttons to the flag selector.
        /// It is inserted at a child index equal to the number of flag items. Each button's class
        /// matches one of the Click selectors below.
        /// </summary>
        protected override void OnLoad() {
            OnClickRefresh();

            var e = new Element("div");
            e.SetAttr("style", "flow: horizontal", true);
            Q("#flag_selector").Insert(e, A("#flag_selector >div >li").Count, true);
            var selectAllBtn = new Element("button", "全选");
            selectAllBtn.SetAttr("class", "selectAll", true);
            e.Insert(selectAllBtn, 0, true);
            var resetBtn = new Element("button", "重置");
            resetBtn.SetAttr("class", "selectReset", true);
            e.Insert(resetBtn, 1, true);
            var selectReverse = new Element("button", "反选");
            selectReverse.SetAttr("class", "selectReverse", true);
            e.Insert(selectReverse, 2, true);
        }

        [Click("[class=selectAll]")]
        void OnClickSearch()
        {
            // Checks every flag item; Update(true) redraws the selector so the new states show.
            var flags = A("#flag_selector >div >li");
            for (int i = 0; i< flags.Count; i++)
            {
                Element flag = flags[i];
                flag.SetState(ElementState.STATE_CHECKED, 0, true);
            }
            Q("#flag_selector").Update(true);
        }

        [Click("[class=selectReset]")]
        void OnClickReset()
        {
            // Clears the checked state on every flag item.
            var flags = A("#flag_selector >div >li");
            for (int i = 0; i < flags.Count; i++)
            {
                Element flag = flags[i];
                flag.SetState(0, ElementState.STATE_CHECKED, true);
            }
            Q("#flag_selector").Update(true);
        }
        
        [Click("[class=selectReverse]")]
        void OnClickReverse()
        {
            // Toggles each item on its own, so a mixed selection becomes its exact complement.
            var flags = A("#flag_selector >div >li");
            for (int i = 0; i < flags.Count; i++)
            {
                Element flag = flags[i];
                if (flag.GetState(ElementState.STATE_CHECKED)) {
                    flag.SetState(0, ElementState.STATE_CHECKED, true);
                }
                else {
                    flag.SetState(ElementState.STATE_CHECKED, 0, true);
                }
                
            }
            Q("#flag_selector").Update(true);
        }

        /// <summary>
        /// 刷新
        /// </summary>
        [Click("#btn_refresh")]
        void OnClickRefresh()
        {
            // Rebinding reloads every row from the server, so unsaved edits in the table are
            // replaced.
            Q("#pick_flag_list").DbBind("setting.CommonFlag.queryPickGroup");
        }

        /// <summary>
        /// 新增
        /// </summary>
        [Click("#btn_new")]
        void OnClickAddFlag()
        {
            // Counts rows per pick_type so the new row can default to the most common type. For
            // example, types 1, 2, 2 give counts {1:1, 2:2}, so the default is 2.
            Element listEl = Q("#pick_flag_list");
            //统计所有拣货方式
            Dictionary<int, int> pickTypeCnt = new Dictionary<int, int>();
            foreach (var tr in listEl.Rows())
            {
                int type = tr.Field("pick_type").IntegerValue;

                if (pickTypeCnt.ContainsKey(type))
                {
                    pickTypeCnt[type]++;
                }
                else
                {
                    pickTypeCnt[type] = 1;
                }
            }

            // The template row is cloned, given rec_id -1000, marked editable, and its checkable
            // cells are enabled.
            Element el = Q("#pick_flag_template > tr").Clone();
            listEl.Append(el, true);
            el.SetAttr("edit", string.Empty, true)
                .SetAttr("rec_id", -1000, true)
                .ForEach(e => e.SetState(0, ElementState.STATE_DISABLED, true), ".checkable_td");

            // With no existing rows the count map is empty, and the template's own defaults are
            // kept.
            if (pickTypeCnt.Count > 0)
            {
                //取最常用的
                int max = 0;
                int type = 0;
                foreach (var item in pickTypeCnt)
                {
                    // The comparison is strict, so on a tie the type enumerated first keeps the
                    // default.
                    if (item.Value > max)
                    {
                        max = item.Value;
                        type = item.Key;
                    }
                }

                el.Field("pick_type").SetValue(type, true);

                // For any type other than 1, print_time is locked at 2. Save rejects any other
                // print_time value for those types.
                if (type != 1)
                {
                    el.ForEach(e =>
                    {
                        if (e.Attr("field") == "print_time")
                        {
                            e.SetState(ElementState.STATE_DISABLED, 0, true);
                            e.SetValue(2, true);
                        }
                    }, "widget");
                }
                else
                {
                    el.ForEach(e => e.SetState(0, ElementState.STATE_DISABLED, true), "widget");
                }
            }
            el.ScrollToView(false, false);
        }

        /// <summary>
        /// 拣货方式改变
        /// </summary>
        [SelectChanged("[field=pick_type]")]
        void OnPickTypeChange(Element e)
        {
            // The widget sits two levels below its row, so Parent.Parent is the tr whose widgets
            // get updated.
            var type = e.IntegerValue;
            var tr = e.Parent.Parent;
            if (type != 1)
            {
                tr.ForEach(el =>
                {
                    if (el.Attr("field") == "print_time")
                    {
                        el.SetState(ElementState.STATE_DISABLED, 0, true);
                        el.SetValue(2, true);
                    }
                }, "widget");
            }
            else
            {
                // Switching back to type 1 re-enables every widget in the row, print_time
                // included.
                tr.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "widget");
            }
        }

        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            // Moving is refused when either the selected row or its neighbour is disabled.
            Element tr = Q("#pick_flag_list> tr:checked");
            if (tr == null)
            {
                Alert("请选择行！", false, TITLE);
                return;
            }
            int isDisabled = tr.GetData("is_disabled", 0);
            if (isDisabled == 1)
            {
                Alert("已停用的拣货分组不可移动！", false, TITLE);
                return;
            }
            Element pre = tr.Prev();
            // When the previous row is at child index 0 or 1, nothing moves, so rows never swap
            // into those positions.
            if (pre == null || pre.Index < 2)
            {
                return;
            }
            isDisabled = pre.GetData("is_disabled", 0);
            if (isDisabled == 1)
            {
                Alert("已停用的拣货分组不可移动！", false, TITLE);
                return;
            }
            // The two rows exchange sort_priority values and then positions, and both are marked
            // changed so save sends the new order. For example, a selected row with priority 5
            // under one with priority 4 ends up with 4 and the other with 5.
            int prePriority = pre.GetData("sort_priority", 0);
            pre.SetAttr("changed", true, true).SetData("sort_priority", tr.GetData("sort_priority", 0), true);
            tr.SetAttr("changed", true, true).SetData("sort_priority", prePriority, true);
            tr.Swap(pre);

            Q("#pick_flag_list").Update(true);
        }

        /// <summary>
        /// 下移
        /// </summary>
        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            Element tr = Q("#pick_flag_list> tr:checked");
            if (tr == null)
            {
                Alert("请选择行！", false, TITLE);
                return;
            }
            int isDisabled = tr.GetData("is_disabled", 0);
            if (isDisabled == 1)
            {
                Alert("已停用的拣货分组不可移动！", false, TITLE);
                return;
            }
            // Unlike moving up, the only limit here is having a next row.
            Element next = tr.Next();
            if (next == null)
            {
                return;
            }
            isDisabled = next.GetData("is_disabled", 0);
            if (isDisabled == 1)
            {
                Alert("已停用的拣货分组不可移动！", false, TITLE);
                return;
            }
            int nextPriority = next.GetData("sort_priority", 0);
            next.SetAttr("changed", true, true).SetData("sort_priority", tr.GetData("sort_priority", 0), true);
            tr.SetAttr("changed", true, true).SetData("sort_priority", nextPriority, true);
            tr.Swap(next);

            Q("#pick_flag_list").Update(true);
        }


        /// <summary>
        /// 修改
        /// </summary>
        [DblClickTR("#pick_flag_list")]
        [Click("#btn_chg")]
        void OnCickUpdateFlag()
        {
            // Uses the pick_type stored on the row's data, not the widget's current value, to
            // decide whether print_time stays locked.
            Element tr = Q("#pick_flag_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择要修改的分组!", false, TITLE);
                return;
            }

            int pickType = tr.GetData("pick_type", 0).ToInteger();
            // Ordinary rows get every widget enabled, then print_time is locked again when pick
            // type is not 1.
            if (tr.RecId() != GROUP_ID_BAOKUAN_TIED_SELL)
            {
                tr.SetAttr("edit", string.Empty, true).ForEach(e => e.SetState(0, ElementState.STATE_DISABLED, true), "widget");

                if (pickType != 1)
                {
                    tr.SetAttr("edit", string.Empty, true).ForEach(e =>
                    {
                        if (e.Attr("field") == "print_time")
                        {
                            e.SetState(ElementState.STATE_DISABLED, 0, true);
                        }
                    }, "widget");
                }
            }
            else
            {
                // The tied-sell row gets every widget enabled except pick_type and sort_type,
                // which keep their current state.
                tr.SetAttr("edit", string.Empty, true).ForEach(e =>
                {
                    if (e.Attr("field") != "pick_type"  && e.Attr("field") != "sort_type") {
                        e.SetState(0, ElementState.STATE_DISABLED, true);
                    }
                }, "widget");
            }
        }

        [Click("#btn_flags")]
        void OnClickFlags()
        {
            // Only an OK result refreshes the flag selector and the add-flag menu, so the new flag
            // definitions show up.
            if (DoModal<StockoutQueuePickGroupFlagWindow, bool>(null, false) != IDOK)
            {
                return;
            }
            Q("#flag_selector").DbRefresh();
            Q("#mnu_add_flag").DbRefresh();
        }

        [Command("#mnu_add_flag > li")]
        void OnAddFlag(Element li)
        {
            // Appends the flag id to the comma-separated flags text of each checked row. Repeats
            // are possible, but save ORs the values together, so "2,4,2" still saves as 6.
            int flagId = li.AttrInt("value", 0);
            Element oe = Q("#pick_flag_list");
            oe.ForEach(tr =>
            {
                Element field = tr.Field("flags");
                string flagStr = field.StringValue;
                if (string.IsNullOrEmpty(flagStr))
                {
                    flagStr = flagId.ToString();
                }
                else
                {
                    flagStr = flagStr + "," + flagId;
                }
                field.SetValue(flagStr, true);
                tr.SetAttr("changed", string.Empty, true);
            }, "tr:checked");
        }

        [Command("#mnu_clear_flag")]
        void OnClearFlags()
        {
            Element oe = Q("#pick_flag_list");
            oe.ForEach(tr =>
            {
                // An empty flags string becomes 0 on save.
                Element field = tr.Field("flags");
                field.SetValue(string.Empty, true);
                tr.SetAttr("changed", string.Empty, true);
            }, "tr:checked");
        }

        [Command("#mnu_disabled")]
        void OnDisabled()
        {
            // Between 1 and 50 ids are accepted per call; the list is then reloaded from the
            // server.
            List<int> ids = Q("#pick_flag_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择拣货分组", false, TITLE);
                return;
            }
            if (ids.Count > 50) 
            {
                Alert("每次最多停用50个拣货分组", false, TITLE);
                return;
            }
            DB.Call("setting.CommonFlag.disabled", ids);
            Q("#pick_flag_list").DbRefresh();
        }

        [Command("#mnu_enabled")]
        void OnEnabled()
        {
            // Same 1 to 50 limit as disabling.
            List<int> ids = Q("#pick_flag_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择拣货分组", false, TITLE);
                return;
            }
            if (ids.Count > 50)
            {
                Alert("每次最多启用50个拣货分组", false, TITLE);
                return;
            }
            DB.Call("setting.CommonFlag.enabled", ids);
            Q("#pick_flag_list").DbRefresh();
        }

        /// <summary>
        /// 保存
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            // Only rows carrying the changed attribute are gathered. A validation failure throws
            // from inside the loop, before the DB call is reached, so a single bad row stops the
            // whole save.
            Element oe = Q("#pick_flag_list");

            List<Dictionary<string, object>> groupList = new List<Dictionary<string, object>>();
            List<string> fields = new List<string>() { "stockout_order_count", "min_order_count", "max_goods_count", "max_goods_type_count", "max_case_count", "pick_order_upper_num" };


            oe.ForEach(element =>
            {
                // Inputs marked not_update or not_insert are left out of the payload.
                var group = element.Inputs("[field]:not([not_update]):not([not_insert])");
                for (int i = 0; i < fields.Count;i++)
                {
                    // A blank or whitespace-only numeric field is sent as 0, so "" or " " becomes
                    // 0.
                    if (((string)group[fields[i]]).Trim() == string.Empty) {
                        group[fields[i]] = 0;
                    }
                }
                // The wave size must be at least the minimum order count; for example, 10 against
                // 20 is rejected.
                if (group["stockout_order_count"].ToInteger() < group["min_order_count"].ToInteger()) {
                    throw new AlertException(group["name"] + "分组，波次最小订单数大于波次大小");
                }
                if ((int)group["pick_type"] != 1 && (int)group["print_time"] != 2) {
                    throw new AlertException(group["name"] + "分组，非‘先拣后分’不可使用‘打印时机’");
                }
                // Progress is a percentage, so 100 is the largest value accepted.
                if (group["min_pick_progress"].ToInteger() > 100)
                {
                    throw new AlertException(group["name"] + "分组，最小拣货进度不能超过100");
                }
                group["rec_id"] = element.RecId();
                // The priority comes from row data, which the move buttons keep updated.
                group["sort_priority"] = element.GetData("sort_priority", 0);

                if ((int)group["rec_id"] == GROUP_ID_SC && (int)group["pick_type"] != 1) {
                    throw new AlertException(group["name"] + "分组,拣货方式只能是先拣后分");
                }
                if ((int)group["rec_id"] == GROUP_ID_SC && (int)group["sort_type"] != 1) {
                    throw new AlertException(group["name"] + "分组,分货方式只能是普通分货");
                }
                // The group with id -2 cannot use pick type 5.
                if ((int)group["rec_id"] == -2 && (int)group["pick_type"] == 5)
                {
                    throw new AlertException(group["name"] + "分组,拣货方式不支持一筐一种单模式");
                }

                //标记
                int flagInt = 0;
                if (group["flags"] != null) {
                    string flags = group["flags"].ToString();
                    if (!string.IsNullOrEmpty(flags))
                    {
                        // Each comma-separated flag value is ORed into one integer; "1,4" gives 5,
                        // and a null or empty value gives 0.
                        string[] flagArr = flags.Split(',');
                        for (int i = 0; i < flagArr.Length; i++)
                        {
                            flagInt = flagInt | flagArr[i].ToInteger();
                        }
                    }
                }
                group["flags"] = flagInt;
                group["is_disabled"] = element.GetData("is_disabled", 0);
                groupList.Add(group);
            },
            "tr[changed]");

            // No changed rows means nothing is sent.
            if (groupList.Count == 0){
                Alert("没有修改", false, TITLE);
                return;
            }
            DB.Call("setting.CommonFlag.savePickGroup", groupList);
            Alert("保存成功！", false, TITLE);
            // The marks are cleared only after a successful call, so a second save right away
            // reports no changes.
            oe.ForEach(element => element.RemoveAttr("changed", true), "tr[changed]");

            // A true argument makes a successful save close the window with result 1.
            if (args)
            {
                EndDialog(1);
            }
        }


        /// <summary>
        /// 切换商品列表选项卡
        /// </summary>
        [ClickTR("#pick_flag_list > tr:not(.header)")]
        void OnClickTr(Element tr)
        {
            // Only the tied-sell row shows the bottom tab; every other row hides it.
            var RecId = tr.RecId();

            //显示爆款搭售组合设置
            if (RecId == GROUP_ID_BAOKUAN_TIED_SELL)
            {
                Q("#bottom_tabs").SetStyleAttr("display", "block", true);
                // The checkbox is only ever set to checked here, never cleared when the setting is
                // off.
                if (DB.Cfg.Get("bk_tied_sell_auto",false))
                {
                    Q("#bk_tied_sell_auto").SetState(ElementState.STATE_CHECKED, 0, true);
                }
                Q("#identical_list").DbBind("setting.CommonFlag.queryIdenticalTiedSellCompose");
                return;
            }
            Q("#bottom_tabs").SetStyleAttr("display", "none", true);
        }

        /// <summary>
        /// 相同订单查询
        /// 1.选择单据including全部单据
        /// 2.warehouse_id暂设0
        /// </summary>
        [Click("#btn_identical_select_analyse")]
        void OnClickIdenticalSelectAnalyse()
        {
            // Runs the analysis dialog with warehouse id 0. On OK it fetches the item summary for
            // the chosen order and adds it as a new, unsaved row.
            if (!Confirm("爆款货品分析效率较低,尽量避免高峰期使用,确定继续分析?", TITLE))
                return;
            IdenticalGoodsAnalyseParams param = new IdenticalGoodsAnalyseParams() { warehouseId = 0 };
            if (DoModal<IdenticalGoodsAnalyseWindow, IdenticalGoodsAnalyseParams>(null, param) == IDOK)
            {
                int order_type = param.orderType;
                int order_id = param.orderId;
                IDictionary<string, object> summaryRetBag = (IDictionary<string, object>)DB.Call("setting.CommonFlag.getSummaryByOrderId", order_type, order_id);
                // 取消最后的,
                string specId2NumValue = summaryRetBag["specId2Num"].ToString().Substring(0);
                specId2NumValue = specId2NumValue.Substring(0, specId2NumValue.Length - 1);
                Element finalTr = Q("#identical_list_temp > tr").Clone();
                // The cloned template row shows the three summary fields and is marked changed so
                // the tab's save includes it.
                finalTr = finalTr.AppendTo(Q("#identical_list")).Bind(summaryRetBag, "goods_name_summary", "spec_name_summary", "spec_no_summary").SetAttr("changed", true, true);
                // Stores the raw specId2Num on the row and gives it the next temporary id: -2
                // first, then -3, and so on.
                finalTr.SetData("specId2Num", summaryRetBag["specId2Num"], true).SetAttr("rec_id",lastIdenticalListRecId -= 1);
            }
        }

        /// <summary>
        /// Counter for temporary row ids. It is decremented before each use, and values of 0 or
        /// below mark rows that do not yet exist on the server.
        /// </summary>
        int lastIdenticalListRecId = -1;
        /// <summary>
        /// 单具体货品
        /// </summary>
        bool bkTiedSellGoodsNumIsOne(string item)
        {
            string[] specId2NumArr = item.Split(',');
            if (specId2NumArr.Length > 1)
            {
                return false;
            }
            if (specId2NumArr.Length == 0)
            {
                return false;
            }
            string specId2Num = specId2NumArr[0];
            string[] Num = specId2Num.Split(':');
            if (Num[1].ToInteger() > 1)
            {
                return false;
            }
            return true;
        }

        [Click("#btn_identical_select_save")]
        void OnClickIdenticalSelectSave()
        {
            // Sends the specId2Num of each new row together with the auto checkbox. Nothing is
            // sent if there are no new rows and the checkbox still matches the stored setting.
            List<string> newSpecId2NumList = new List<string>();
            Q("#identical_list").ForEach(e => newSpecId2NumList.Add(e.GetData("specId2Num", string.Empty)), "tr[changed]");
            bool isAutoChecked = Q("#bk_tied_sell_auto").BoolValue;
            bool cfgVal = DB.Cfg.Get("bk_tied_sell_auto", false);
            if (newSpecId2NumList.Count == 0 && isAutoChecked == cfgVal)
            {
                Alert("没有修改", false, TITLE);
                return;
            }
            DB.Call("setting.CommonFlag.addIdenticalTiedSellCompose", newSpecId2NumList, isAutoChecked);
            Q("#identical_list").ForEach(e => e.RemoveAttr("changed", true), "tr[changed]");
            // Rebinding replaces the rows that had temporary ids with rows from the server.
            Q("#identical_list").DbBind("setting.CommonFlag.queryIdenticalTiedSellCompose");
            Alert("保存成功", false, TITLE);
        }

        [Click("#btn_identical_select_delete")]
        void OnClickIdenticalSelectDelete()
        {
            // Rows with temporary ids are deleted on screen only; just the positive ids go to the
            // server.
            List<int> recIds = Q("#identical_list").SelectedRowsId();
            if (recIds.Count <= 0)
                return;

            List<Element> deleteTrList = new List<Element>();
            Q("#identical_list").ForEach(e =>
            {
                if(recIds.Contains(e.RecId()))
                {
                    deleteTrList.Add(e);
                }
            },"tr");
            //过滤爆款搭售分组
            for (int i = recIds.Count - 1; i >= 0; i--)
            {
                if (recIds[i] <= 0)
                    recIds.RemoveAt(i);
            }
            // If only new rows were selected, no server call is made.
            if (recIds.Count != 0)
            {
                DB.Call("setting.CommonFlag.deleteIdenticalTiedSellCompose", recIds);
            }
            foreach (var item in deleteTrList)
            {
                item.Destroy();
            }
            Alert("删除成功", false, TITLE);
        }

        [Click("#btn_identical_select_create")]
        void OnClickIdenticalSelectCreate()
        {
            // Same flow as the analysis, except the new row's items come from a multi-select specs
            // dialog with quantities.
            GoodsSpecSelectParams param = new GoodsSpecSelectParams() { Multiple = true , WithNumber=true};
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) == IDOK)
            {
                IDictionary<string, object> summaryRetBag = (IDictionary<string, object>)DB.Call("setting.CommonFlag.getSummaryBySpecId2Num", param.SpecId2Num);
                Element finalTr = Q("#identical_list_temp > tr").Clone();
                finalTr = finalTr.AppendTo(Q("#identical_list")).Bind(summaryRetBag, "goods_name_summary", "spec_name_summary", "spec_no_summary").SetAttr("changed", true, true);
                finalTr.SetData("specId2Num", summaryRetBag["specId2Num"], true).SetAttr("rec_id",lastIdenticalListRecId -= 1);
            }
        }

        /// <summary>
        /// 设置/修改停止领单时间
        /// </summary>
        [Click("#btn_set_pause_fetch_picklist_time")]
        void OnClickSetPauseFetchPicklistTime()
        {
            // With exactly one row selected, its current start and end times prefill the dialog;
            // with several, the dialog opens empty.
            List<int> ids = Q("#pick_flag_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要设置停止领单时间的拣货分组！", false, TITLE);
                return;
            }

            SetTimeParams param = new SetTimeParams();
            if (ids.Count == 1)//单个拣货分组设置时补充其原时间
            {
                var tr = Q("#pick_flag_list").SelectedRow();
                param.startTime = tr.Field("pause_fetch_picklist_start_time").StringValue;
                param.endTime = tr.Field("pause_fetch_picklist_end_time").StringValue;
            }
            if (DoModal<SetTimeWindow, SetTimeParams>(null, param) == IDOK)
            {
                // The trailing false sets the time window; the clear action passes empty times and
                // true.
                DB.Call("setting.CommonFlag.setPickGroupPauseFetchPicklistTime", ids, param.startTime, param.endTime, false);
                Q("#pick_flag_list").DbRefresh();
                Alert("设置成功", false, TITLE);
            }
        }

        /// <summary>
        /// 清除停止领单时间
        /// </summary>
        [Click("#btn_clear_pause_fetch_picklist_time")]
        void OnClickClearPauseFetchPicklistTime()
        {
            List<int> ids = Q("#pick_flag_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要清除停止领单时间的拣货分组！", false, TITLE);
                return;
            }

            if (!Confirm("是否要清除所选拣货分组的停止领单时间？", TITLE))
            {
                return;
            }

            // Empty start and end times with true clear the window for every selected group.
            DB.Call("setting.CommonFlag.setPickGroupPauseFetchPicklistTime", ids, string.Empty, string.Empty, true);
            Q("#pick_flag_list").DbRefresh();
            Alert("清除成功", false, TITLE);
        }
    } 
}
