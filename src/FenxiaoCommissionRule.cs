/*
 * Manages distributor commission rules. FxCommissionRuleMgrWindow requires bit 1 of
 * FxUtils.roleMask and pages rules by the filter bar. It enables, disables and deletes them
 * through BatchProcess, which shows per-rule failures in an ErrorListWindow and then refreshes the
 * rule list and the log. FxCommissionRuleEditWindow takes a rule id, with 0 meaning new, and
 * expands the stored fx_level_mask into five fx_lv checkboxes and the comma-separated fenxiao_list
 * into checked options. On save it validates dates, targets and the commission value, folds the
 * checkboxes back into the mask, and ends with 1 so the manager refreshes.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using LorreZo.Model;
using LorreZo.Service;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    [Window(View = "fenxiao/provider/commission/commission_rule_mgr.html", Title = "佣金策略", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 900, Height = 600) ]
    public class FxCommissionRuleMgrWindow : BaseWindow<int>
    {

        [Bind("#rule_list")]
        Element ruleList;
        /// <summary>
        /// Holds the most recently opened error window so that closing the manager also closes it;
        /// error windows opened before it are not tracked.
        /// </summary>
        ErrorListWindow errorWin;

        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        protected override void OnLoad()
        {
            FxUtils.loadRoleMask();
            // If bit 1 of the role mask is clear, an AlertException is thrown before any list is
            // bound.
            if ((FxUtils.roleMask & 1) == 0)
            {
                throw new AlertException("未开通供销商模块");
            }
            // Attaches #rule_log_list to the log query, which lets BatchProcess refresh it after
            // each batch.
            this.BindAttach(new Dictionary<string, string>(){
                {"#rule_log_list","fenxiao.commission.FenxiaoCommission.getLog" },
            });
            Q("#fenxiao_list").DbBindSelect("fenxiao.account.FenxiaoRelation.allFenxiaoList");
            // Runs an initial search so the list opens with rules matching the filter bar's
            // starting values.
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var qp = Q(".flat_bar").ToQueryParam();
            ruleList.DbPageBind("fenxiao.commission.FenxiaoCommission.queryCommissionRule", qp);
        }
        [Click("#btn_new")]
        void btnNew()
        {
            if (DoModal<FxCommissionRuleEditWindow, int>() == IDOK)
            {
                ruleList.DbRefresh();
            }
        }

        [Click("#btn_edit")]
        [Command("#mnu_edit")]
        [DblClickTR("#rule_list")]
        void btnEdit()
        {
            var tr = Q("#rule_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择要修改的记录");
                return;
            }
            // A checked row whose status data is 10 needs an extra confirmation. A row with no
            // status data reads as 0 and skips it.
            if (tr.GetData("status", 0) == 10 && !Confirm("是否确认修改正在启用中的策略？"))
            {
                    return;
            }
            if (DoModal<FxCommissionRuleEditWindow, int>(null, tr.RecId())==IDOK)
            {
                ruleList.DbRefresh();
            }
        }

        [Click("#btn_disable")]
        [Command("#mnu_disable")]
        void onClickDisable()
        {
            BatchProcess("fenxiao.commission.FenxiaoCommission.batchDisableRule", "确定停用选中策略？", "失败原因");
        }

        [Click("#btn_enable")]
        [Command("#mnu_enable")]
        void onClickEnable()
        {
            BatchProcess("fenxiao.commission.FenxiaoCommission.batchEnableRule", "确定启用选中策略？", "失败原因");
        }

        [Click("#btn_delete")]
        void onDelete()
        {
            BatchProcess("fenxiao.commission.FenxiaoCommission.batchDeleteRule", "确定删除选中策略？", "失败原因");
        }

        /// <summary>
        /// sql is the service name passed to DB.Call, tip is the confirmation text (null or empty
        /// skips confirmation), and error is the title of the error window. All selected row ids go
        /// in one call, which returns a list of failures; an empty list means no failures. Both
        /// lists refresh even when some rules failed.
        /// </summary>
        public void BatchProcess(string sql, string tip, string error)
        {
            var ids = Q("#rule_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择策略！");
                return;
            }
            if (!string.IsNullOrEmpty(tip) && !Confirm(tip))
            {
                return;
            }

            IList errorList = (IList)DB.Call(sql, ids);
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = error,
                    Key = "order_id",
                    Head = new TupleList() {
                        {"order_no","规则编号"},
                        {"error","错误原因"},
                    },
                    Rows = errorList
                });
            }
            Q("#rule_list").DbRefresh();
            Q("#rule_log_list").DbRefresh();
        }

        
        [ClickTR("#rule_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            Element tr = Q("#rule_list > tr:checked");
            if (tr == null)
            {
                return;
            }
            // Triggered by row clicks and by expanding the bottom tabs; OnBindTab does the actual
            // binding using the checked rule's id.
            this.BindTab("#bottom_tabs", OnBindTab, tr.RecId());
        }



        void OnBindTab(string name, Element el, int ruleId)
        {
            switch (name)
            {
                // Only the rule_log tab is handled, and any other tab name binds nothing.
                case "rule_log":
                    el.Q("#rule_log_list").DbBind("fenxiao.commission.FenxiaoCommission.getLog", ruleId);
                    break;
            }
        }

    }

    [Window(View = "fenxiao/provider/commission/commission_rule_edit.html", Title = "编辑佣金策略", Width = 660, Height = 520)]
    public class FxCommissionRuleEditWindow : BaseWindow<int>
    {
        [Bind("#rule_info")]
        Element ruleInfo;
        

        protected override void OnLoad()
        {
            // A nonzero id loads the stored rule; 0 leaves the form blank for a new one.
            if(args!=0)
            {
                IDictionary<string,object> data =(IDictionary<string, object>)DB.Call("fenxiao.commission.FenxiaoCommission.getCommissionRuleById",args);
                int lv_mask =data["fx_level_mask"].ToInteger();
                // Bit i-1 of fx_level_mask maps to checkbox fx_lv{i} for levels 1 to 5. For
                // example, mask 5 (binary 101) sets fx_lv1 and fx_lv3 and leaves the other three
                // unset; bits above the fifth are ignored.
                for (int i = 1; i <= 5; i ++)
                {
                    if((lv_mask & 0b1)==0b1)
                    {
                        data["fx_lv" + i] = true;
                    }
                    lv_mask >>= 1;
                }
                // The rec_id attribute lets btnSave tell an edit from a create through RecId.
                ruleInfo.Bind(data).SetAttr("rec_id", args);
                object ruleTypeObj=data["rule_type"];
                // Checks the radio button whose value equals the stored rule_type, and leaves the
                // radios unchanged when none matches.
                var ruleType = Q($"[name='rule_type'][value='{ruleTypeObj}']");
                if(ruleType!=null)
                {
                    ruleType.SetValue(true);
                }
                // Each stored nick number checks its matching option and adds that option's nick
                // name to the caption. Numbers with no matching option are skipped, and if none
                // match the caption shows 无.
                string[] fenxiaoList = data["fenxiao_list"].ToString().Split(',');
                List<string> fenxiaoNames = new List<string> ();
                foreach (string fenxiaoNickNo in fenxiaoList)
                {
                    var tr = Q($"#fenxiao_list > popup > widget > option[data-fenxiao_nick_no=\"{fenxiaoNickNo}\"]");
                    if(tr!=null)
                    {
                        tr.SetState(ElementState.STATE_CHECKED);
                        fenxiaoNames.Add(tr.GetData("fenxiao_nick_name", string.Empty));
                    }
                }
                Q("#fenxiao_list>caption").SetText(fenxiaoNames.Count == 0 ? "无" : string.Join(",", fenxiaoNames));
                
            }
        }

        [Click("#btn_save")]
        void btnSave()
        {
            if(!Validate(null))
            {
                return;
            }
            int rec_id = ruleInfo.RecId();
            Dictionary<string, object> data = ruleInfo.Inputs("[field]:not([not_update]):not([not_insert])");
            string start_time = data["start_time"].ToString();
            string end_time = data["end_time"].ToString();
            // The times are compared as strings, which follows time order only when both use the
            // same fixed-width, year-first format.
            if (start_time.CompareTo(end_time) > 0)
            {
                Alert("策略有效期开始时间不得晚于结束时间");
                return;
            }
            int fxlv = 0;
            // This is the reverse of the loading loop: checked fx_lv1 and fx_lv3 give 1 | 4 = 5.
            for (int i=1;i<=5;i++)
            {
                if(data["fx_lv" + i].ToBool())
                {
                    fxlv|= 1 << (i-1);
                }
            }
            data["fx_level_mask"] = fxlv;
            var sltrs = A("#fenxiao_list > popup > widget > option:checked");
            // A rule needs at least one target, either checked distributors or at least one level.
            // When no distributor is checked, fenxiao_list keeps whatever Inputs collected.
            if (sltrs.Count !=0)
            {
                string fenxiaoList  = string.Join(",",sltrs.Select(tr=>tr.GetData("fenxiao_nick_no", string.Empty)));
                data["fenxiao_list"] = fenxiaoList;
            }
            else
            {
                if(fxlv==0)
                {
                    Alert("分销商和分销商等级至少指定一个！");
                    return;
                }
            }
            int calcMethod = data["calc_method"].ToInteger();
            string calcValue = data["calc_value"].ToString();
            // calc_method 1 is a fixed amount, checked only against the two-decimal pattern. Any
            // other method is treated as a ratio that also may not exceed 1, so 0.50 passes and
            // 1.50 is rejected.
            if(calcMethod==1)
            {
                if (!Regex.IsMatch(calcValue, FxUtils.RGX_2_DECIMAL))
                {
                    Alert("固定金额可填写大于0的正数，小数点后保留两位！");
                    return ;
                }
            }
            else
            {
                if (!Regex.IsMatch(calcValue, FxUtils.RGX_2_DECIMAL) || calcValue.ToDecimal() > 1)
                {
                    Alert("固定百分比可填写大于0小于1的正数，小数点后保留两位！");
                    return;
                }
            }
            // The checked radio's value replaces whatever Inputs collected for rule_type.
            data["rule_type"] = ruleInfo.Q("[name='rule_type']:checked").Attr("value");
            string[] fields = new string[] { "rule_name", "rule_priority", "fx_level_mask", "fenxiao_list","time_type", "rule_type", "calc_method", "calc_value", "start_time", "end_time" };
            Dictionary<string, object> real_data = new Dictionary<string, object>();
            // Only these ten keys are sent to the service, so other collected inputs such as
            // fx_lv1 to fx_lv5 are dropped.
            foreach(string field in fields)
            {
                real_data[field] = data[field];
            }
            try
            {
                // rec_id 0 means a new rule, and the create call returns its new id.
                if (rec_id == 0)
                {
                    rec_id = (int)DB.Call("fenxiao.commission.FenxiaoCommission.createCommissionRule", real_data);
                }
                else
                {
                    DB.Call("fenxiao.commission.FenxiaoCommission.updateCommissionRule", rec_id, real_data);
                }
                Alert("保存成功！");
            }
            catch (DbException ex)
            {
                ShowException(ex);
                return ;
            }
            EndDialog(1);
        }

    }

}
