/*
 * Manages the list of live broadcast sessions. It binds a paged list from the search bar filters
 * and opens LiveBroadcastEditWindow to add, edit or copy a session, refreshing the list after OK.
 * It sends the selected row ids to the confirm, revert and delete calls and refreshes afterwards.
 * Rows can also be edited inline: double-clicking unlocks their cells, focusing a cell records its
 * UID in lastChangeUid for the apply-to-rows buttons, and saving posts each row marked changed one
 * at a time.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using CommonUtil;
using LorreZo;
using LorreZo.Model;
namespace LorreZo.Control
{
    [WindowAttribute(View = "setting/strategy/anchor_performance/live_broadcast_mgr.html", Style = Style.WS_OVERLAPPED, Title = "直播场次管理", Width = 900, Height = 600)]
    class LiveBroadcastWindow : BaseWindow<object>
    {
        Element selector;

        /// <summary>
        /// UID of the editable cell that last got focus; OnApply returns without doing anything if
        /// no element is found for it.
        /// </summary>
        uint lastChangeUid = 0;

        protected override void OnLoad()
        {
            selector = Q("#live_broadcast_mgr");

            //小于100选public_anchor_user 否则选input_anchor
            if ((int)DB.Call("setting.strategy.LiveBroadcast.checkAnchorNum") > 100)
            {
                // More than 100 anchors hides the dropdown in favour of the typed input. At
                // exactly 100 the dropdown still shows.
                Q("#select_anchor").SetStyleAttr("display", "none");

            }
            else
            {
                Q("#input_anchor").SetStyleAttr("display", "none");
            }

            OnClickSearch();
        }

        protected override void OnUnload()
        {
            EndDialog(1);
        }

        #region 增加场次
        /// <summary>
        /// Default params (studioId 0, isCopy false) open the editor for a new session.
        /// </summary>
        [Click("#btn_add")]
        void OnClickAdd()
        {
            if (DoModal<LiveBroadcastEditWindow, LiveBroadcastParams>(null, new LiveBroadcastParams()) == IDOK)
                selector.DbRefresh();
        }
        #endregion

        #region 刷新场次列表
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Filters come from the [qp] fields in the search bar and feed a paged bind.
            Dictionary<string, object> paras = this.ToQueryParam(".flat_bar", "[qp]");
            selector.DbPageBind("setting.strategy.LiveBroadcast.query", paras);
        }
        #endregion

        #region 修改场次列表
        [Click("#btn_chg")]
        void OnClickChg()
        {
            // Only one checked row is used, and its status must be 0. A missing status reads as 0.
            Element selected = selector.Q("tr:checked");
            if (null == selected)
            {
                Alert("未选择直播场次");
                return;
            }

            int status = selected.GetData("status", 0);
            if (status != 0)
            {
                Alert("场次状态不是待确认状态");
                return;
            }

            LiveBroadcastParams args = new LiveBroadcastParams();
            args.studioId = selected.RecId();
            if (DoModal<LiveBroadcastEditWindow, LiveBroadcastParams>(null, args) == IDOK)
                selector.DbRefresh();
        }
        #endregion

        #region 播主场次切换日志
        /// <summary>
        /// Clicking a row loads that session's log into the log list.
        /// </summary>
        [ClickTR("#live_broadcast_mgr")]
        void OnClickTR(Element e)
        {
            Element selected = selector.SelectedRow();
            if (null == selected)
                return;

            int studioId = selected.RecId();
            Q("#live_broadcast_log_list").DbBind("setting.strategy.LiveBroadcast.getLog",studioId);
        }
       
        #endregion


        #region 确认修改场次状态
        /// <summary>
        /// The DB result is an int; a positive value shows the success alert. Any exception from
        /// the call becomes an AlertException, which skips the refresh.
        /// </summary>
        [Click("#btn_confirm")]
        void OnBtnConfirm(Element e)
        {
            int result = 0;
            var recIds = selector.SelectedRowsId(false);
            if (recIds == null || recIds.Count == 0)
            {
                Alert("未选中行");
                return;
            }
            if (!Confirm("是否确认修改状态？"))
                return;
            try
            {
                result = (int)DB.Call("setting.strategy.LiveBroadcast.confirmStatus",
                    recIds);
            }
            catch (Exception)
            {
                throw new AlertException("修改状态异常");
            }
            if (result > 0)
                Alert("修改状态成功");
            selector.DbRefresh();
        }
        #endregion


        #region 驳回确认
        /// <summary>
        /// Unlike confirm, this call has no try block, so its exceptions propagate unchanged. The
        /// list is refreshed whatever the result.
        /// </summary>
        [Click("#revert_confirm")]
        void OnBtnRevertConfirm(Element e)
        {
            var recIds = selector.SelectedRowsId(false);
            if (recIds == null || recIds.Count == 0)
                {
                    Alert("未选中行");
                    return;
                }
                if (!Confirm("是否确认驳回确认？"))
                    return;
            
            int result = (int)DB.Call("setting.strategy.LiveBroadcast.revertConfirm",
                            recIds);
            if (result > 0)
                Alert("驳回成功，修改场次信息后请及时点击“佣金计算”按钮，保证场次数据准确性");
            selector.DbRefresh();
        }

        #endregion

        #region 删除场次
        /// <summary>
        /// Result 1 shows a plain success message and 2 asks for a commission recalculation. Other
        /// values show nothing, but the list still refreshes.
        /// </summary>
        [Click("#btn_delete")]
        void OnBtnDelete(Element e)
        {
            int result = 0;
            var recIds = selector.SelectedRowsId(false);
            if (recIds == null || recIds.Count == 0) 
            {
                Alert("未选中行");
                return;
            }
            if (!Confirm("是否确认删除？"))
                return; 
            result = (int)DB.Call("setting.strategy.LiveBroadcast.delete",
                            recIds);
            if (result == 1)
                Alert("删除成功");
            else if (result == 2)
                Alert("场次删除成功！为避免数据错误，请点击'佣金计算'按钮，将数据更新计算");
            selector.DbRefresh();
        }
        #endregion

        #region 更新场次佣金数据
        [Click("#btn_cal_commission")]
        void OnClickCalCommission()
        {
            if (!Confirm("是否确认更新近40天内的数据？"))
            {
                return;
            }

            // The refresh runs inside DB.Protect, with 300 * 1000 as its second argument, for the
            // length of the using block.
            using (DB.Protect(true, 300 * 1000))
            {
                DB.Call("statistic.StatAnchorSalesStatistic.refreshStatAnchorInfos", 7);
            }
        }
        #endregion
        #region 自动创建场次
        /// <summary>
        /// Refreshes the list only when the auto-create dialog returns IDOK.
        /// </summary>
        [Click("#btn_auto_create_window")]
        void OnAutoCreateWindow()
        {
            if (DoModal<AutoCreateLiveWindow, object>(null, new object()) == IDOK)
            {
                this.selector.DbRefresh();
            }
        }
        #endregion
        #region 复制按钮
        /// <summary>
        /// Opens the editor with isCopy set, so the selected session's data is saved as a new
        /// record.
        /// </summary>
        [Click("#btn_copy")]
        void OnCopy()
        {
            Element selected = selector.SelectedRow();
            if (null == selected)
            {
                Alert("未选中行");
                return;
            }
            LiveBroadcastParams args = new LiveBroadcastParams();
            args.studioId = selected.RecId();
            args.isCopy = true;
            if (DoModal<LiveBroadcastEditWindow, LiveBroadcastParams>(null, args) == IDOK)
            {
                this.selector.DbRefresh();
            }
        }
        #endregion
        #region 导入
        [Click("[import_code=live_broadcast] button")]
        void OnClickImport()
        {
            // A dictionary result is treated as an error and shown without refreshing. Result 1
            // shows an alert, and other results refresh silently.
            object result = Q("[import_code=live_broadcast]").Import(false);
            if (result is Dictionary<string, object>)
            {
                ShowException(result);
                return;
            }
            else
            {
                if (result.ToInteger() == 1)
                {
                    Alert("导入步骤完成");
                }
            }


            selector.DbRefresh();
        }
        #endregion

        #region 同步选中行
        [Click("#btn_apply_all")]
        void OnClickAppyall()
        {
            // Targets every row that is neither deleted nor the header.
            string iteamSelector = "#live_broadcast_mgr>tr:not([deleted]):not(.header)";
            this.OnApply(iteamSelector);
        }

        [MouseClick("#btn_apply_selected")]
        void OnApplySelected()
        {
            // Targets only checked rows; an alert stops the action when none is checked.
            string iteamSelector = "#live_broadcast_mgr>tr:checked:not(.header)";
            if (this.Q(iteamSelector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            this.OnApply(iteamSelector);
        }

        /// <summary>
        /// Copies the value of the last focused cell into the same field of every matched row and
        /// marks each row changed, so onBtnSave will post it. The parameter hides the selector
        /// field inside this method.
        /// </summary>
        void OnApply(string selector)
        {
            Element lastChangeElement = Element.ElementByUID(this.Hwnd(), this.lastChangeUid);
            if (lastChangeElement == null)
                return;

            string field = lastChangeElement.Attr("field");
            object val = lastChangeElement.Value;

            ForEach(delegate(Element element)
            {
                if (null == element)
                    return;
                if ("strategy_id".Equals(field))
                {
                    // A strategy dropdown is filled through its delayed loader first, so that the
                    // value being copied is available to select.
                    OnLoadCommissionStrategy(element.Field("strategy_id"));
                }
                element.Field(string.Format("{0}", field)).SetValue(val);
                element.SetAttr("changed", string.Empty);
            }, selector);
        }
        #endregion


        #region 可编辑
        [DblClickTR("#live_broadcast_mgr")]
        void OnDbLiveTable() 
        {

            // Marks checked rows as editable and clears DISABLED on their cell widgets and
            // buttons. The edit attribute also lets the focus handler below match these cells.
            Q("#live_broadcast_mgr > tr:checked").SetAttr("edit", string.Empty)
            .ForEach(
                (o) =>
                {
                    o.SetState(0, ElementState.STATE_DISABLED);
                }, "td > widget,td button");



        }
        #endregion
        #region 异步加载佣金策略
        [UpdatePopupUI("#live_broadcast_mgr [delay_fill]")]
        void OnLoadCommissionStrategy(Element e)
        {
            // Runs the element's delayed fill when its popup UI updates, and is also called
            // directly by OnApply.
            e.FillDelay();
        }
        #endregion
        #region 失去焦点
        /// <summary>
        /// Runs on focus, not on blur, and keeps only the UID for OnApply.
        /// </summary>
        [GotFocus("#live_broadcast_mgr > tr[edit] > td[field='estimate_refund_ratio'],#live_broadcast_mgr > tr[edit] > td[field='other_fee'],#live_broadcast_mgr > tr[edit] > td[field='strategy_name'],#live_broadcast_mgr > tr[edit] > td > widget[field='strategy_id']")]
        void onLostFocus(Element e)
        {
            lastChangeUid = e.UID;
        }
        #endregion
        #region 保存
        [Click("#btn_save")]
        void onBtnSave()
        {
            // If validation of the changed rows fails, the list reloads and nothing is posted.
            if (!Validate("#live_broadcast_mgr > tr[changed]"))
            {
                selector.DbRefresh();
                return;
            }
            var changed = false;
            ForEach(delegate(Element element)
            {
                try
                {
                    Dictionary<string, object> postData = new Dictionary<string, object>();
                    var strategyId = element.Field("strategy_id").IntegerValue;//佣金策略Id
                    var otherFee = element.Field("other_fee").DecimalValue;//其他费用
                    var estimateRefundRatio = element.Field("estimate_refund_ratio").StringValue;//预估退款率
                    var assistStrategyId = element.Field("assist_strategy_id").IntegerValue;//助理佣金策略Id
                    var controlStrategyId = element.Field("control_strategy_id").IntegerValue;//中控佣金策略Id
                    var operationStrategyId = element.Field("operation_strategy_id").IntegerValue;//运营佣金策略Id
                    // The refund ratio must parse as an integer from 0 to 100: "15" passes, while
                    // "15.5", "" or "120" throw.
                    if (int.TryParse(estimateRefundRatio, out int result))
                    {
                        result = int.Parse(estimateRefundRatio);
                        if (result < 0 || result > 100)
                        {
                            throw new AlertException("预估退款率为整数值且范围应在 0 到 100 之间");
                        }
                    }
                    else
                    {
                        throw new AlertException("预估退款率为整数值且范围应在 0 到 100 之间");
                    }
                    postData["estimate_refund_ratio"] = estimateRefundRatio;
                    postData["strategy_id"] = strategyId;
                    postData["other_fee"] = otherFee;
                    postData["studio_id"] = element.RecId();
                    postData["assist_strategy_id"] = assistStrategyId;
                    postData["control_strategy_id"] = controlStrategyId;
                    postData["operation_strategy_id"] = operationStrategyId;
                    DB.Call("setting.strategy.LiveBroadcast.updateLiveBraodcast", postData);
                    // After a successful post the row loses changed and edit, and its widgets are
                    // disabled again.
                    element.RemoveAttr("changed").RemoveAttr("edit").ForEach(
                        (o) =>
                        {
                            o.SetState(ElementState.STATE_DISABLED, 0);
                        }, "td > widget,td button");
                }
                catch (Exception error)
                {
                    // On any failure the failing row is checked and scrolled into view, then the
                    // exception is rethrown. This skips the alert and the refresh, while rows
                    // already posted stay saved.
                    selector.UnselectAll();
                    element.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
                    changed = false;
                    throw error;
                }
                changed = true;
            }, "#live_broadcast_mgr > tr[changed]");
            // With no changed rows nothing is posted and no alert shows, but the list still
            // refreshes.
            if (changed)
            {
                Alert("保存成功");
            }
            selector.DbRefresh();
        }
        #endregion
        #region 播主管理和佣金策略
        [Click("#btn_anchor_mgr,#btn_commission_strategy")]
        void OnOpenAnchorMgr(Element e)
        {
            // The button's target attribute is passed to the main window's Open call; a button
            // with no target does nothing.
            if (!string.IsNullOrEmpty(e.Attr("target")))
            {
                Window.FromName("MainWindow").Xcall("Open", e.Attr("target"));
            }
        }
        #endregion

    }

}
