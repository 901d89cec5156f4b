/*
 * Edits shop SKU paid-amount rules: a rule list (shop list, time range, priority) and, for the
 * selected rule, detail rows with an alert price and a dynamic price per spec. Edits stay in the
 * view until save. The status field records whether a rule is being added or modified and whether
 * rule deletions are pending. Deleted rule and detail ids are queued in two lists, and detail rows
 * to send carry a changed attribute. OnClickSave validates, sends everything in one call, then
 * resets status and queues and reloads. detailSpecEleDict maps spec ids to detail rows, so
 * re-adding a spec overwrites its row.
 */
namespace LorreZo.Control {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Htmlayout;
    using LorreZo.Model;
    using CommonUtil;

    /**
     * 店铺订单sku实收金额窗口
     */
    [Window(Title = "店铺订单sku实收金额设置", View = "setting/strategy/shop_sku_paid_condition.html", 
        Style = (Style)0x52010000, Width = 1024, Height = 768)]
    public class ShopSkuPaidRuleWindow : BaseWindow<object>
    {
        // 控制状态
        private static byte STATUS_READ = 0;            // 浏览（可新增、修改、删除）
        /// <summary>
        /// Every state above STATUS_READ blocks searching. Every state except READ and DELETE makes
        /// switching rules ask to discard and blocks adding a rule.
        /// </summary>
        private static byte STATUS_ADD = 1;             // 新增（可新增、修改、保存）
        private static byte STATUS_MODIFY = 2;          // 修改（可新增、修改、保存）
        private static byte STATUS_DELETE = 3;          // 删除（可保存）
        private static byte STATUS_DELETE_ADD = 4;      // 删除、新增（可保存）
        private static byte STATUS_DELETE_MODIFY = 5;   // 删除、修改（可修改、保存）

        [Bind("#shop_sku_paid_rule_list")]
        Element ruleList;               // 规则列表

        [Bind("#shop_sku_paid_rule_detail_list")]
        Element ruleDetailList;         // 规则详细列表

        Element selectedRule;           // 选中规则TR

        List<int> deleteRuleIdList = new List<int>();    // 要删除的规则id列表    
        List<int> deleteDetailIdList = new List<int>(); // 要删除的规则详细id列表

        byte status = STATUS_READ;      // 当前页面状态，控制按钮状态
        /// <summary>
        /// Also holds the detail row last touched by AddSpec, which OnClickAddRuleDetail checks and
        /// scrolls to.
        /// </summary>
        Element newTr;                                      // 新增的tr
        /// <summary>
        /// Rebuilt whenever the detail list is rebound, cleared when a new rule is added, and
        /// trimmed when detail rows are deleted.
        /// </summary>
        Dictionary<int, Element> detailSpecEleDict = new Dictionary<int, Element>();  // specId和对应tr的映射

        protected override void OnLoad()
        {
            // Opening the window runs the same search as the button; status starts at STATUS_READ,
            // so the search is not blocked.
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // 有修改时禁止查询
            if (status > STATUS_READ)
            {
                // Pending deletions count too, because rebinding the rule list replaces all its
                // rows, unsaved ones included.
                Alert("请先保存修改");
                return;
            }

            var queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            ruleList.DbBind("setting.strategy.ShopSkuPaidRule.query", queryParam);
        }

        [ClickTR("#shop_sku_paid_rule_list")]
        private void OnClickRule()
        {
            Element ele = ruleList.SelectedRow();
            // Clicking the rule that is already selected does nothing.
            if (selectedRule == ele)
            {
                return;
            }

            if (status != STATUS_READ && status != STATUS_DELETE)
            {
                if (Confirm("存在编辑中的策略，是否舍弃当前修改"))
                {
                    // 当前规则已保存则重新加载，否则删除
                    if (selectedRule != null)
                    {
                        // A rule never saved (rec id 0) is removed, while a saved one is
                        // re-fetched and locked again, dropping its edits. Queued detail deletions
                        // are discarded, but queued rule deletions are kept.
                        if (selectedRule.RecId() == 0)
                        {
                            selectedRule.Destroy();
                        }
                        else
                        {
                            RefreshRule(selectedRule);
                        }

                        deleteDetailIdList.Clear();
                    }
                }
                else
                {
                    // Declining puts the selection back on the rule being edited and leaves its
                    // state unchanged.
                    SelectThisRow(selectedRule);
                    return;
                }
            }
            else
            {
               
                if (selectedRule != null)
                {
                    // In browsing or delete state, the previous rule's cells are disabled again
                    // before another rule is selected.
                    selectedRule.ForEach(o => o.SetState(ElementState.STATE_DISABLED, 0), "td");
                }
            }

            // 选中规则
            // 根据删除按钮是否按下来控制规则明细表和策略表的显示控制，规则删除按钮按下后策略明细表全为只读状态
            selectedRule = ele;
            // For example, discarding from STATUS_DELETE_MODIFY with one rule queued for deletion
            // lands in STATUS_DELETE, so that deletion can still be saved.
            status = deleteRuleIdList.Count > 0 ? STATUS_DELETE : STATUS_READ;
            RefreshRuleDetailList(selectedRule);
        }

        [Click("#btn_add")]
        private void OnClicAddRule()
        {
            // 新增规则
            if (status != STATUS_READ && status != STATUS_DELETE)
            {
                // Adding is allowed only while browsing or with deletions pending, because save
                // sends a single rule.
                Alert("请先保存修改");
                return;
            }

            // The template row is cloned into the list with its cells enabled, and the detail list
            // is emptied because the new rule has no details yet.
            newTr = Q("#shop_sku_paid_rule_list_temp > tr").Clone().AppendTo(ruleList);
            newTr.ForEach(e => e.SetState(0, ElementState.STATE_DISABLED), "td");
            ruleDetailList.ListViewClear();
            SelectThisRow(newTr);
            status = deleteRuleIdList.Count > 0 ? STATUS_DELETE_ADD : STATUS_ADD;
            selectedRule = newTr;

            // The spec map is cleared to match the emptied detail list.
            detailSpecEleDict.Clear();
        }

        [DblClickTR("#shop_sku_paid_rule_list")]
        [Click("#btn_modify")]
        private void OnClickModify()
        {
            // 修改规则
            Element row = ruleList.SelectedRow();
            // Null when no rule row is selected.
            if (row == null)
            {
                Alert("请选中策略");
                return;
            }

            selectedRule = row;

            row.ForEach(e => e.SetState(0, ElementState.STATE_DISABLED), "td");
            SelectThisRow(row);
            // Moves READ to MODIFY or DELETE to DELETE_MODIFY; an add in progress keeps its add
            // state.
            ChangeModifyStatus();
        }

        [Click("#btn_delete")]
        private void OnClickDelete()
        {
            // 删除规则
            List<Element> rows = ruleList.SelectedRows();
            if (rows.Count == 0)
            {
                Alert("未选中策略");
                return;
            }

            // Saved rules (non-zero rec id) are queued for deletion at save, and unsaved ones are
            // only dropped. Every selected row disappears right away.
            rows.ForEach(o =>
            {
                if (o.RecId() != 0)
                {
                    deleteRuleIdList.Add(o.RecId());
                }
                o.Destroy();
            });

            // 策略明细也删除
            ruleDetailList.ListViewClear();

            // Status comes from the queue alone. Deleting only an unsaved new rule returns to
            // STATUS_READ with nothing to save, while any queued id gives STATUS_DELETE.
            status = deleteRuleIdList.Count > 0 ? STATUS_DELETE : STATUS_READ;
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // In browsing state nothing is pending, so save does nothing.
            if (status == STATUS_READ)
            {
                return;
            }

            Dictionary<string, object> ruleData = new Dictionary<string, object>();
            List<Dictionary<string, object>> detailListToSave = new List<Dictionary<string, object>>();        // 新增的策略明细列表
            List<Dictionary<string, object>> detailListToEdit = new List<Dictionary<string, object>>();        // 需修改的策略明细列表

            // In every state except STATUS_DELETE, the selected rule is validated and sent with
            // its details. In the combined delete states, the deletions and the rule edit go out
            // in the same call.
            if (status != STATUS_DELETE)
            {
                if (!validateRule(selectedRule))
                {
                    return;
                }

                // 需要保存的策略数据
                ruleData["rule_id"] = selectedRule.RecId();
                ruleData["rule_no"] = selectedRule.Field("rule_no").StringValue;
                ruleData["shop_list"] = selectedRule.Field("shop_list").StringValue;
                ruleData["start_time"] = selectedRule.Field("start_time").StringValue;
                ruleData["end_time"] = selectedRule.Field("end_time").StringValue;
                ruleData["priority"] = selectedRule.Field("priority").IntegerValue;

                foreach (var tr in ruleDetailList.Rows())
                {
                    // Only rows marked "changed" by AddSpec, bulk pricing or detail modify are
                    // sent; rows not marked are skipped.
                    if (!tr.AttrExists("changed"))
                    {
                        continue;
                    }

                    var detailData = new Dictionary<string, object>();
                    detailData["rec_id"] = tr.RecId();
                    detailData["rule_id"] = ruleData["rule_id"];
                    detailData["spec_id"] = tr.GetData("spec_id");
                    detailData["alert_price"] = tr.Field("alert_price").DecimalValue;
                    detailData["dynamic_price"] = tr.Field("dynamic_price").DecimalValue;

                    // Detail rows with rec id 0 were added in this session and go to the insert
                    // list; the others go to the update list.
                    if (tr.RecId() == 0)
                    {
                        detailListToSave.Add(detailData);
                    }
                    else
                    {
                        detailListToEdit.Add(detailData);
                    }
                }
            }
            else
            {
                // 删除的时候对策略本身的保存信息置空
                ruleData = null;
            }

            // One call carries queued rule deletions, the rule data (null when only deleting), new
            // and edited details, and queued detail deletions. It returns the rule's id, which is
            // cast to int below.
            var recId = DB.Call("setting.strategy.ShopSkuPaidRule.save", deleteRuleIdList, ruleData, detailListToSave, detailListToEdit, deleteDetailIdList);
            // In the delete-only path selectedRule may already be destroyed or null; the whole
            // list is reloaded right after, so the id is only stored when a rule was saved.
            if (ruleData != null)
            {
                selectedRule.SetAttr("rec_id", (int)recId);
            }

            // Status and both queues are reset only after the call returns, so an exception from
            // it leaves the pending changes in place.
            status = STATUS_READ;
            deleteRuleIdList.Clear();
            deleteDetailIdList.Clear();

            if (ruleData == null)
            {
                // 删除的情况下刷新全列表
                OnClickSearch();
            }
            else
            {
                // Reloading the saved rule and its details locks their cells and rebuilds the spec
                // map.
                RefreshRule(selectedRule);
                RefreshRuleDetailList(selectedRule);
            }

            Alert("保存成功");
        }

        [Click("#btn_add_rule_detail")]
        private void OnClickAddRuleDetail()
        {
            // Details need a rule to attach to, either a new one or one clicked in the list.
            if (selectedRule == null)
            {
                Alert("请先添加策略");
                return;
            }

            GoodsSpecSelectParams param = new GoodsSpecSelectParams { IsShopSkuPaidSelect = true, Multiple = true };
            // 打开选货品窗口
            if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param, null) == IDOK && param.SpecIds.Count > 0)
            {
                // Spec rows for the chosen ids are fetched in one call. Each row then gets the
                // alert and dynamic prices entered in the dialog for its spec id.
                IList<object> rows = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", param.SpecIds);
                foreach (Row row in rows)
                {
                    var specId = row["spec_id"].ToInteger();
                    var d = (IDictionary<string, object>) row;
                    d["alert_price"] = param.AlertPriceDict[specId];
                    d["dynamic_price"] = param.DynamicPriceDict[specId];

                    // 此处相当于直接在界面中添加策略明细
                    AddSpec(row);
                }

                // newTr now holds the last row AddSpec touched, which is checked and scrolled into
                // view.
                newTr.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();

                // 状态改变
                ChangeModifyStatus();
            }
        }

        [DblClickTR("#shop_sku_paid_rule_detail_list")]
        [Click("#btn_modify_rule_detail")]
        private void OnClickModifyRuleDetail()
        {
            // 修改策略明细
            var rows = ruleDetailList.SelectedRows();
            if (rows.Count == 0)
            {
                Alert("未选择策略明细");
                return;
            }

            // Status moves into a modify state before the selected rows are unlocked.
            ChangeModifyStatus();

            foreach (var row in rows)
            {
                // Unlocked rows are marked "changed" so save picks up these edits.
                row.ForEach(o => o.SetState(0, ElementState.STATE_DISABLED), "tr > td");
                row.SetAttr("changed", string.Empty);
            }
        }

        [Click("#btn_delete_rule_detail")]
        private void OnClickDeleteRuleDetail()
        {
            // 删除策略明细
            var rows = ruleDetailList.SelectedRows();
            if (rows.Count == 0)
            {
                Alert("未选择策略明细");
                return;
            }

            // Saved details are queued for deletion at save. Each removed spec also leaves the
            // map, so adding it again creates a new row.
            rows.ForEach(o =>
            {
                if (o.RecId() != 0)
                {
                    deleteDetailIdList.Add(o.RecId());
                }
                // 从记录的specId和对应tr的map里面删除
                detailSpecEleDict.Remove(o.GetData("spec_id"));
                o.Destroy();
            });

            ChangeModifyStatus();
        }

        [Click("#btn_apply_selected")]
        private void OnClickApplySelectedRuleDetail()
        {
            // 应用选中货品到全部策略
            var appliedRows = ruleDetailList.SelectedRows();
            if (appliedRows.Count == 0)
            {
                Alert("未选择策略明细");
                return;
            }

            // Exactly one source row is required, since its prices are copied to all others.
            if (appliedRows.Count > 1)
            {
                Alert("请勿选中多条策略明细");
                return;
            }

            var srcRow = appliedRows[0];

            // All detail rows are validated before copying, so a malformed price anywhere stops
            // the apply.
            if (!validateRuleDetail())
            {
                return;
            }

            decimal alertPrice = srcRow.Field("alert_price").DecimalValue;
            decimal dynamicPrice = srcRow.Field("dynamic_price").DecimalValue;

            // 将选中明细的价格应用到全部策略明细
            ruleDetailList.ForEach(o =>
            {
                // For example, a source row with alert 10 and dynamic 12 sets 10 and 12 on every
                // non-header row. Each row is unlocked and marked changed, so save sends them all.
                o.Field("alert_price").SetValue(alertPrice);
                o.Field("dynamic_price").SetValue(dynamicPrice);
                // 策略明细设为可编辑
                o.ForEach(oo => oo.SetState(0, ElementState.STATE_DISABLED), "td");
                o.SetAttr("changed", string.Empty);
            }, "tr:not(.header)");
            ChangeModifyStatus();
        }

        [Click("#btn_import")]
        private void OnClickImportRuleDetail()
        {
            // 导入策略明细
            if (selectedRule == null)
            {
                Alert("请选择要修改的策略");
                return;
            }

            var rows = ruleList.SelectedRows();
            // With no rule row selected, rows is empty and the remembered rule is used.
            if (rows.Count > 1)
            {
                Alert("请勿选中多条策略");
                return;
            }

            Element selectedRow = rows.Count > 0 ? rows[0] : selectedRule;

            // 导入成功的数据
            RowSet ds = Q("[import_code=shop_sku_paid]").importQuery("setting.strategy.ShopSkuPaidRule.queryImport");
            // A null result from the import ends here, without touching the detail list or status.
            if (ds == null)
            {
                return;
            }

            List<Row> errRows = new List<Row>();
            foreach (Row row in ds)
            {
                // Rows with a non-empty error_message are collected for the error window. The rest
                // are added, or, for specs already listed, overwrite that row's prices.
                if (row["error_message"] != null && !row["error_message"].ToString().Equals(string.Empty))
                {
                    errRows.Add(row);
                }
                else
                {
                    // 根据spec_id做新增
                    AddSpec(row);
                }
            }

            if (errRows.Count > 0)
            {
                // Failed rows are listed with their spec number and error message after the
                // successful ones have been added.
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Head = new TupleList
                    {
                        {"spec_no", "商家编码"},
                        {"error_message", "失败原因"},
                    },
                    Rows = errRows,
                    Title = "货品导入失败原因"
                });
            }

            // Status changes whenever the import returned data, even if every row failed.
            ChangeModifyStatus();
        }

        /// <summary>
        /// 值改变事件
        /// </summary>
        [EditValueChanged("[field='shop_list'], [field='start_time'], [field='end_time'], [field='priority']," +
                          "[field='alert_price'],[field='dynamic_price']")]
        private void OnValueChanged()
        {
            // Any edit to a rule field or price field marks the page as modified, using the same
            // transitions as the buttons.
            ChangeModifyStatus();
        }

        /**
         * 校验策略列表参数
         */
        private bool validateRule(Element rule) 
        {
            // Checks stop at the first failure, which alerts, checks the rule row and scrolls it
            // into view.
            object shopList = rule.Field("shop_list").GetValue();
            string startTime = rule.Field("start_time").StringValue;
            string endTime = rule.Field("end_time").StringValue;

            if (shopList == null)
            {
                Alert("请选择店铺");
                rule.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
                return false;
            }
            // The all-zero datetime string counts as an unset time.
            if (startTime.Equals("0000-00-00 00:00:00"))
            {
                Alert("请填写开始时间");
                rule.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
                return false;
            }
            if (endTime.Equals("0000-00-00 00:00:00"))
            {
                Alert("请填写结束时间");
                rule.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
                return false;
            }
            // Times are compared as strings. In the fixed-width year-month-day hour:minute:second
            // layout of the zero value above, character order matches time order.
            if (startTime.ToString().CompareTo(endTime.ToString()) > 0)
            {
                Alert("开始时间不能晚于结束时间");
                rule.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
                return false;
            }

            return validateRuleDetail();
        }

        /**
         * 校验策略明细列表参数
         */
        private bool validateRuleDetail()
        {
            // A child count of 1 means only the header row is left. An empty detail list is
            // rejected only while adding or modifying.
            if (ruleDetailList.ChildrenCount == 1 && status != STATUS_READ && status != STATUS_DELETE)
            {
                Alert("策略明细不能为空");
                return false;
            }

            // 格式校验
            bool valid = true;
            // The valid flag stops checks after the first failing row, so only one alert appears;
            // each later row is then checked and scrolled into view.
            ruleDetailList.ForEach(o =>
            {
                if (valid)
                {
                    // A row passes when at least one price is set and both price texts pass
                    // Utils.IsNumeric.
                    if (o.Field("alert_price").GetValue() == null && o.Field("dynamic_price").GetValue() == null)
                    {
                        Alert("预警价和浮动价不能同时为空");
                        valid = false;
                    }
                    if (valid && !Utils.IsNumeric(o.Field("alert_price").StringValue))
                    {
                        Alert("预警价格式错误");
                        valid = false;
                    }
                    if (valid && !Utils.IsNumeric(o.Field("dynamic_price").StringValue))
                    {
                        Alert("浮动价格式错误");
                        valid = false;
                    }
                }
                else
                {
                    o.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
                }
            }, "tr:not(.header)");

            return valid;
        }

        
        /**
         * 刷新单个策略
         */
        private void RefreshRule(Element rule)
        {
            // Re-reads the row from the database by its rec id and disables every cell, making it
            // read-only again.
            rule.Bind("setting.strategy.ShopSkuPaidRule.get", rule.RecId());
            rule.ForEach(o => o.SetState(ElementState.STATE_DISABLED, 0), "td");
        }

        /**
         * 刷新策略明细列表
         */
        private void RefreshRuleDetailList(Element rule)
        {
            if (rule == null)
            {
                return;
            }

            // The map is rebuilt from the freshly bound rows, and every detail cell stays disabled
            // until a modify action unlocks it.
            ruleDetailList.DbBind("setting.strategy.ShopSkuPaidRule.getRuleDetailList", rule.RecId());
            detailSpecEleDict.Clear();
            ruleDetailList.ForEach(o =>
            {
                detailSpecEleDict.Add(o.GetData("spec_id"), o);
                o.A("td").ForEach(oo => oo.SetState(ElementState.STATE_DISABLED, 0));
            }, "tr");
        }

        /**
         * 选中一行
         */
        private void SelectThisRow(Element tr)
        {
            if (tr != null)
            {
                // Unselecting the siblings first leaves only this row checked.
                tr.Parent.UnselectAll();
                tr.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
            }
        }

        /**
         * 新增货品/明细行
         */
        private void AddSpec(Row row)
        {
            var specId = row["spec_id"].ToInteger();
            // For example, adding spec 7 when it is already listed reuses its row and only
            // overwrites the prices; no second row for spec 7 is appended.
            if (detailSpecEleDict.ContainsKey(specId))
            {
                // 数据库新增的时候不允许重复添加（逻辑问题）
                // 重复导入，直接覆盖原有的预警价和浮动价
                newTr = detailSpecEleDict[specId];
            }
            else
            {
                // A new row is cloned from the template, bound to the spec data, given rec_id 0 so
                // save inserts it, and registered in the map.
                newTr = Q("#shop_sku_paid_rule_detail_list_temp > tr").Clone().AppendTo(ruleDetailList).Bind(row, "spec_id", "goods.GoodsSpec.getAdapter").SetAttr("rec_id", 0);
                detailSpecEleDict.Add(specId, newTr);
            }
            newTr.ForEach(e => e.SetState(0, ElementState.STATE_DISABLED), "td");
            
            // A null price leaves the row's current value, so a reused row keeps any price the new
            // data does not supply.
            if (row["alert_price"] != null)
            {
                newTr.Field("alert_price").SetValue(row["alert_price"]);
            }
            if (row["dynamic_price"] != null)
            {
                newTr.Field("dynamic_price").SetValue(row["dynamic_price"]);
            }
            
            // The changed attribute is what makes OnClickSave send this row.
            newTr.SetAttr("changed", string.Empty);
        }

        /**
         * 改变页面按钮的可用状态（修改和删除相关）
         */
        private void ChangeModifyStatus()
        {
            // Only the two resting states move: READ to MODIFY and DELETE to DELETE_MODIFY. Add
            // and modify states already count as edits and stay as they are.
            if (status == STATUS_READ)
            {
                status = STATUS_MODIFY;
            }
            else if (status == STATUS_DELETE)
            {
                status = STATUS_DELETE_MODIFY;
            }
        }
    }
}
