/*
 * Shows distribution goods in a paged list, with bottom tabs that load sync rules, sync records
 * and two log lists for the checked row. Menu commands send the selected goods or rule ids to
 * backend procedures through DB.Call, show any failures in an error-list window and then refresh
 * the rule list. FenxiaoSyncRuleEditWindow edits one rule. It binds the rule, spreads the
 * stock_syn_mask bits over threshold checkboxes, and on save rebuilds the mask and submits either
 * a template refresh or a custom update. The two classes share only FenxiaoSyncRuleEditParam,
 * which carries the goods id and rule record id into the dialog.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using System.Collections;

namespace LorreZo.Control
{
    [WindowAttribute(View = "fenxiao/provider/sync/fenxiao_goodsspec.html", Title = "分销货品详细", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX | Style.WS_MINIMIZEBOX | Style.WS_POPUP, Width = 1024, Height = 768)]
    internal class FenxiaoGoodsWindow : BaseWindow<object>
    {
        [BindAttribute("#syn_rule_list")]
        private Element syncRuleDetail;

        [BindAttribute("#fenxiao_goods_list")]
        private Element fenxiaoGoodsList;

        /// <summary>
        /// Non-modal child windows kept here so OnUnload can close them when this window goes away.
        /// </summary>
        private Window errorWin;
        private Window exportWin;

        /// <summary>
        /// Selection size above which OnRefreshGoods reloads the whole list instead of rebinding
        /// single rows.
        /// </summary>
        protected int DEFAULT_REFRESH_GOODS_MAX_COUNT = 100;

        protected override void OnLoad()
        {
            // Maps each list element to the query it attaches to, then runs the first search so
            // the goods list is filled on open.
            this.BindAttach(new Dictionary<string, string>
                {
                    {"#fenxiao_goods_list","fenxiao.sync.FenxiaoGoods.query"},
                    {"#syn_rule_list","fenxiao.sync.FenxiaoStockSyncRule.querySyncRules"},
                    {"#syn_record_list","fenxiao.sync.FenxiaoStockSyncRule.querySyncRecord"},
                    {"#syn_change_log_list","setting.SysMiscLog.query"},
                    {"#syn_goods_log_list","setting.SysMiscLog.query"}
                });

            OnClickSearch();
        }

        protected override void OnUnload()
        {
            if (errorWin != null)
                errorWin.EndDialog(1);
            if (exportWin != null)
                exportWin.EndDialog(1);
        }

        /// <summary>
        /// 分销库存同步
        /// </summary>
        [Command("#mnu_syn_stock")]
        private void OnSynStock()
        {
            // Uses every checked goods row; the distributors come from the modal picker, so both
            // lists must be non-empty before the call.
            List<long> ids = fenxiaoGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选中分销货品");
                return;
            }

            FenxiaoSelectParams arg = new FenxiaoSelectParams();
            if (DoModal<FenxiaoSelectWindow, FenxiaoSelectParams>(null, arg) == IDOK)
            {

                if (arg.Values == null || arg.Values.Count == 0)
                {
                    Alert("请选择分销商");
                    return;
                }
                // The procedure returns the failed rows; a null or empty list means every item
                // synced.
                IList list = (IList)DB.Call("fenxiao.sync.FenxiaoStockSyncRule.manualGoodsStockSync", ids, arg.Values);
                if (list != null && list.Count > 0)
                {
                    // Kept in errorWin so the window is closed in OnUnload if it is still open.
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams
                    {
                        Title = "库存同步失败列表",
                        Key = "order_id",
                        Head = new TupleList
                        {
                            {"order_no", "商家编码"},
                            {"error", "错误原因" }
                        },
                        Rows = list
                    });
                }
                else
                    Alert("同步完成");
            }
        }

        /// <summary>
        /// 按照左侧的同步策略进行库存同步
        /// </summary>
        [Command("#mnu_syn_stock_by_rules")]
        private void OnSynStockByRules()
        {
            // Unlike OnSynStock, this works from the checked rows of the rule list, not the goods
            // list, and needs no distributor choice.
            List<long> ids = syncRuleDetail.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选中分销库存同步策略");
                return;
            }

            IList list = (IList)DB.Call("fenxiao.sync.FenxiaoStockSyncRule.manualStockSyncByRules", ids);
            if (list != null && list.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "库存同步失败列表",
                    Key = "order_id",
                    Head = new TupleList
                        {
                            {"order_no", "商家编码"},
                            {"error", "错误原因" }
                        },
                    Rows = list
                });
            }
            else
                Alert("同步完成");
        }
        /// <summary>
        /// 分销库存同步健康度
        /// </summary>
        [Command("#mnu_syn_stock_calc_try")]
        private void OnStockCalcTry()
        {
            // Q returns only the first checked goods row, so with several checked the dialog works
            // on the first one alone.
            Element eSelected = Q("#fenxiao_goods_list > tr:checked:not(.header)");
            if (eSelected == null)
            {
                Alert("请选择要计算库存同步量的分销货品");
                return;
            }

            DoModal<StockSyncTryCalcWindow, long>(null, eSelected.LongRecId());
        }
        [Click("#btn_sync_template")]
        private void OnStockSyncTemplate(Element btn)
        {
            DoModal<StockSyncTemplateWindow, int>(null, 4); //以库存同步模版页面模式打开
            // The template list may have changed inside the modal, so it is rebound after the
            // dialog closes.
            Q("[name='stock_template_list']").DbRefresh();
        }
        [Command("#manual_delete")]
        private void OnCommandManualDelete()
        {
            if (!Confirm("确定删除选中的货品吗？(不会再主动发起库存同步)"))
                return;

            List<long> ids = fenxiaoGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要删除的货品");
                return;
            }

            // The confirm prompt comes before the selection check, so an empty selection still
            // asks first and then alerts.
            DB.Call("fenxiao.sync.FenxiaoGoods.manualDelete", ids);

            Alert("手动删除完成");

        }
        [Command("#manual_restore")]
        private void OnCommandManualRestore()
        {
            List<long> ids = fenxiaoGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要恢复的货品");
                return;
            }

            DB.Call("fenxiao.sync.FenxiaoGoods.manualRestore", ids);

            Alert("手动恢复完成");

        }

        private void OnRefreshGoods()
        {
            List<long> ids = fenxiaoGoodsList.SelectedLongRowsId();
            if (ids.Count == 0)
                return;
            // For example, 150 selected ids exceed the limit of 100 and trigger a full DbRefresh,
            // while 20 ids rebind only those rows.
            if (ids.Count > DEFAULT_REFRESH_GOODS_MAX_COUNT)
                fenxiaoGoodsList.DbRefresh();
            else
                RefreshSelected(ids);
        }

        /// <summary>
        /// Runs both when a bottom tab is expanded and when a goods row is clicked, so the open tab
        /// always follows the checked row.
        /// </summary>
        [Expanded("#bottom_tabs")]
        [ClickTR("#fenxiao_goods_list")]
        private void OnTabChanged()
        {
            Element tr = Q("#fenxiao_goods_list > tr:checked");
            if (tr == null)
                return;
            // BindTab calls OnBindTab with the active tab's name, its element and the checked
            // row's rec id.
            this.BindTab("#bottom_tabs", OnBindTab, tr.LongRecId());
        }

        /// <summary>
        /// Each case binds one tab's list to the goods rec id. The two log tabs use the same query
        /// with different numeric arguments, and they pass the id as a string.
        /// </summary>
        protected void OnBindTab(string name, Element el, long recId)
        {
            switch (name)
            {
                case "syn_rule":
                    el.Q("#syn_rule_list").DbPageBind("fenxiao.sync.FenxiaoStockSyncRule.querySyncRules", recId);
                    break;
                case "syn_record":
                    Q("#syn_record_list").DbPageBind("fenxiao.sync.FenxiaoStockSyncRule.querySyncRecord", recId);
                    break;
                case "syn_change_log":
                    Q("#syn_change_log_list").DbBind("setting.SysMiscLog.query", 29, recId.ToString());
                    break;
                case "syn_goods_log":
                    Q("#syn_goods_log_list").DbBind("setting.SysMiscLog.query", 28, recId.ToString());
                    break;
                default:
                    break;
            }
        }
        [Click("#btn_search")]
        protected void OnClickSearch()
        {
            // Gathers the [qp] inputs of .flat_bar into the query parameters; the trailing null
            // arguments stand for unused extra filters.
            var queryParams = this.ToQueryParam(".flat_bar","[qp]");
            fenxiaoGoodsList.DbPageBind("fenxiao.sync.FenxiaoGoods.query", queryParams, null, null, null);
        }

        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            // The imported codes go in the third DbPageBind argument, and search_by_spec_no=1 is
            // added to the query parameters along with them.
            ExcelColumnImportParams arg = new ExcelColumnImportParams { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39  /* 商家编码最大字符数 */ };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, arg) == IDOK)
            {
                var queryParams = this.ToQueryParam(".flat_bar","[qp]");
                queryParams.Add("search_by_spec_no",1);
                fenxiaoGoodsList.DbPageBind("fenxiao.sync.FenxiaoGoods.query", queryParams, arg.ColumnData, null, null);
            }
        }
        [MouseClick("#btn_search_by_goods_id")]
        void OnClickSearchByGoodsID()
        {
            ExcelColumnImportParams arg = new ExcelColumnImportParams { Title = "导入货品ID", ColumnName = "货品ID", MaxCharCount = 39 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, arg) == IDOK)
            {
                var queryParams = this.ToQueryParam(".flat_bar","[qp]");
                // Imported goods ids go in the fifth DbPageBind argument instead of the third, and
                // no flag is added.
                fenxiaoGoodsList.DbPageBind("fenxiao.sync.FenxiaoGoods.query", queryParams, null, null, arg.ColumnData);
            }
        }

        protected void RefreshSelected(List<long> ids)
        {
            // Rebinds only the rows whose rec_id is in ids, using the same query as the main list.
            this.RebindSelected("#fenxiao_goods_list", "fenxiao.sync.FenxiaoGoods.query", "rec_id", ids, "fenxiao.sync.FenxiaoGoods.query");
        }

        [Command("#mnu_rules_reference_template")]
        private void OnGoodsRefStockTemplate()
        {
            List<long> goods = fenxiaoGoodsList.SelectedLongRowsId();
            if (goods == null || goods.Count == 0)
            {
                Alert("请选择分销货品");
                return;
            }

            FenxiaoSelectParams arg = new FenxiaoSelectParams();
            //库存同步模版类型是 1
            arg.Type = 1;
            if (DoModal<FenxiaoSelectWindow, FenxiaoSelectParams>(null, arg) == IDOK)
            {

                if (arg.Values == null || arg.Values.Count == 0)
                {
                    Alert("请选择分销商");
                    return;
                }

                // A RuleId of 0 means no template was picked in the selector, so nothing is sent.
                if (arg.RuleId == 0)
                {
                    Alert("请选择引用的策略模版");
                    return;
                }
                DB.Call("fenxiao.sync.FenxiaoStockSyncRule.referenceTemplate", goods, arg.Values, arg.RuleId);
                RefreshRules();
            }
        }

        [Command("#mnu_reference_template")]
        private void OnRefStockTemplate(Element e, BehaviorArguments evt)
        {
            Element tr = Q("#fenxiao_goods_list > tr:checked");
            if(tr == null)
            {
                Alert("请选择要分销货品");
                return;
            }
            long goods = tr.LongRecId();
            List<long> rules = syncRuleDetail.SelectedLongRowsId();
            if (rules.Count == 0)
            {
                Alert("请选择需修改的同步策略");
                return;
            }

            // The template id is read from the value attribute of the menu item that fired the
            // command.
            int template =evt.Target.AttrInt("value");

            DB.Call("fenxiao.sync.FenxiaoStockSyncRule.referenceRulesByTemplate", goods, rules, template);

            RefreshRules();
        }

        private void FenxiaoGoodsIds(long apiGoodsId)
        {
            syncRuleDetail.DbRefresh();
        }
        /// <summary>
        /// Rebinds the rule list so changed rules show, then reports success; callers run it only
        /// after the backend call returns.
        /// </summary>
        private void RefreshRules()
        {
            syncRuleDetail.DbRefresh();
            Alert("设置成功");
        }

        [Command("#mnu_goods_chg_rule")]
        [DblClickTR("#syn_rule_list > tr")]
        private void OnChgSynRule()
        {
            Element currentTr = Q("#fenxiao_goods_list > tr:checked");
            if (currentTr == null)
            {
                Alert("请选择分销货品");
                return;
            }
            Element selected = Q("#syn_rule_list>tr:checked");
            if (selected == null)
            {
                Alert("请选择需要修改的记录");
                return;
            }
            int rec_id = selected.RecId();
            FenxiaoSyncRuleEditParam arg = new FenxiaoSyncRuleEditParam
            {
                FenxiaoGoodsId = currentTr.LongRecId(),
                SyncRecId= rec_id
            };
            if (DoModal<FenxiaoSyncRuleEditWindow, FenxiaoSyncRuleEditParam>(null, arg) == IDOK)
            {
                RefreshRules();
            }
        }

        /// <summary>
        /// 分销库存同步健康度
        /// </summary>
        [Command("#mnu_stock_calc_try")]
        private void OnAreaStockCalcTry()
        {
            Element eSelected = Q("#fenxiao_goods_list > tr:checked");
            if (eSelected == null)
            {
                Alert("请选择要计算同步量的分销货品");
                return;
            }


            string disabled = eSelected.Field("is_disable_syn").StringValue;
            if (disabled == "是")
            {
                Alert("分销货品已关闭库存同步");
                return;
            }

            DoModal<FenxiaoStockSyncTryCalcWindow, long>(null, eSelected.LongRecId());
        }


    }

    class FenxiaoSyncRuleEditParam
    {
        /// <summary>
        /// Rule record to edit; 0 makes the edit window skip loading any rule.
        /// </summary>
        public long SyncRecId;

        public long FenxiaoGoodsId;
    }

    [WindowAttribute(View = "fenxiao/provider/sync/syn_rules_edit.html", Title = "设置分销库存同步策略", Width = 1024, Height = 600)]
    internal class FenxiaoSyncRuleEditWindow : BaseWindow<FenxiaoSyncRuleEditParam>
    {
        protected override void OnLoad()
        {
            // Every field setup below depends on a bound rule, so with a SyncRecId of 0 the form
            // stays as the view defines it.
            if (args.SyncRecId != 0)
            {
                Q("#rule_info").DbBind("fenxiao.sync.FenxiaoStockSyncRule.getSynRule", args.SyncRecId);
                Q("[field='is_disable_syn']").SetState(ElementState.STATE_DISABLED, 0, true);
                int templateId = Q("#rule_info").GetData("stock_syn_rule_id",0);
                // A template id > 0 means the rule uses a template, so the detail controls are
                // disabled and the template option is selected.
                Q("#rule_detail").ChangeState(templateId > 0, ElementState.STATE_DISABLED);

                //设置自定义或引用模版 
                Q("widget[name=bUserRule][value=" + (templateId > 0 ? 0 : 1) + "]").SetValue(true);

                // Bit 19 has the opposite meaning to the other bits. When set, it leaves the
                // stock=20 box unchecked and is cleared before the loop; when clear, the box is
                // checked.
                int mask = Q("[field=stock_syn_mask]").IntegerValue;
                if ((mask & ( 1 << 19)) > 0)
                {
                    mask &= ~(1 << 19);
                }
                else
                {
                    Q("#condition>div>widget[stock=20]").SetState(ElementState.STATE_CHECKED,0, true);
                }

                // Bit k (from 0) maps to the checkbox with stock=k+1. For example, a mask of 5
                // (bits 0 and 2) checks stock=1 and stock=3.
                int bit = 1;
                while (mask > 0)
                {
                    if ((mask & 1) != 0)
                    {
                        Q("#condition>div>widget[stock=" + bit + "]").SetState(ElementState.STATE_CHECKED, 0, true);
                    }
                    bit++;
                    mask >>= 1;
                }
            }
        }


        [ButtonStateChanged("widget[name='bUserRule']")]
        void OnRadioChanged()
        {
            int radioValue = Q("widget[name=bUserRule]:checked").AttrInt("value");
            Q("#rule_detail").SetAttr("deleted", null);
            // Radio value 0 is the template choice, so the custom rule detail is disabled while it
            // is selected.
            Q("#rule_detail").ChangeState(radioValue == 0, ElementState.STATE_DISABLED);
        }

        [Click("#btn_save")]
        void OnSave()
        {

            if (!Validate()) return;
            if (Q("widget[field='stock_syn_warehouses']").Value == null)
            {
                Alert("仓库不能为空！");
                return;
            }

            decimal min = Q("[field='stock_syn_min']").DecimalValue;
            decimal max = Q("[field='stock_syn_max']").DecimalValue;

            // A max of 0 skips the range check. For example, min 10 with max 5 is rejected, while
            // min 10 with max 0 passes.
            if (max > 0 && min.CompareTo(max) >= 0)
            {
                Alert("最大库存必须大于最小库存");
                return;
            }
            //阀值 掩码
            int stockMask = 0;
            // Inverse of the decoding in OnLoad. Checked boxes set bit value-1, except stock=20,
            // which sets bit 19 only when unchecked. For example, stock=1 and 3 checked with
            // stock=20 unchecked gives 1|4|524288 = 524293.
            ForEach(
                    element =>
                    {
                        int value = element.AttrInt("stock");
                        //不同步的对应的bit   要设置为0
                        if (value == 20)
                        {
                            if (!element.BoolValue)
                            {
                                stockMask |= (1 << (value - 1));
                            }
                        }
                        else if (element.BoolValue)
                        {
                            stockMask |= (1 << (value - 1));
                        }
                    }, "#condition > div > widget[stock]");

            // The mask is written back into its field before Inputs reads the form, so the
            // submitted dictionary carries the new value.
            Q("[field=stock_syn_mask]").SetValue(stockMask);

            //提交参数解析
            var di = Q("#rule_info").Inputs("[field]:not([not_update]):not([not_insert])");
            di.Remove("stock_syn_rule_no");

            // rec_id and rule_no are forced to 0 and empty, and stock_syn_rule_no is dropped, so
            // the submitted row carries no rule identity of its own.
            di["rec_id"] = 0;
            di["rule_no"] = string.Empty;

            // suite_cal_type is submitted as byte 1 when its field reads true and 0 otherwise,
            // replacing the raw form value.
            byte suiteCalcType = 0;
            if (di["suite_cal_type"].ToBool()) //组合装的计算方式为 1
                suiteCalcType = 1;
            di.Remove("suite_cal_type");
            di.Remove("fenxiao_level");
            di.Remove("fenxiao_nick_name");
            di.Remove("fenxiao_nick_no");
            di.Remove("is_disable_syn");
            di.Add("suite_cal_type", suiteCalcType);
            // Tests only the first radio widget in the view; when it is checked the rule is
            // refreshed from its template, and otherwise the custom fields are saved.
            if (Q("widget[type=radio]").BoolValue)
            {
                DB.Exec("fenxiao.sync.FenxiaoStockSyncRule.refreshGoodsStockSynRule", args.SyncRecId);
            }
            else
            {
                if (args.SyncRecId != 0)
                {
                    DB.Call("fenxiao.sync.FenxiaoStockSyncRule.updateFenxiaoGoodsSync", args.FenxiaoGoodsId, args.SyncRecId, di);
                }
            }
            // The dialog closes with 1 on both paths, including when SyncRecId is 0 and nothing is
            // sent.
            EndDialog(1);
        }
    }
}
