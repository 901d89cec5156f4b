/*
 * Manages cold chain packaging rules through a paged, filterable rule list with add, edit, delete
 * and status commands, plus bottom tabs that show a selected rule's log and a preview of its
 * settings. Adding and editing both go through a modal PackageRuleEditNewWindow that receives a
 * PackageRuleEditParams. After a change to a single rule, RefreshPackageRule rebinds only that row
 * and reloads the log and preview. Adding a rule, or changing several rules at once, requeries the
 * whole list instead. The popup menu sets its status items from the checked row's status.
 */
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using CommonUtil;
using System.Dynamic;

namespace LorreZo.Control
{  
    [Window(View = "setting/strategy/package_for_coldchain.html", Title = "冷链包装推荐", Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 960, Height = 640)]
    class PackageForColdChainWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The list is filled once on load through the same path as the search button.
            OnClickSearch();
        }

        protected override void OnUnload()
        {
        }
 
        [Click("#btn_search")]
        void OnClickSearch()
        {
            // Filters are collected from the .flat_bar area with the "[qp]" selector.
            var paramData = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#coldchain_package_rule_list").DbPageBind("setting.strategy.ColdChainPackage.query", paramData);
            // The preview belongs to an earlier selected rule that the new query may no longer
            // return, so it is emptied.
            this.Q("#coldchain_package_rule_preview_list").ListViewClear();
        }

        [Click("#btn_add")]
        void OnAdd()
        {
            // Default parameters carry RuleId 0 and the edit status, and these are what the dialog
            // receives for a new rule.
            var par = new PackageRuleEditParams();
            if (DoModal<PackageRuleEditNewWindow, PackageRuleEditParams>(null, par) == IDOK)
            {
                // A new rule has no row in the list yet, so the whole list is requeried rather
                // than a single row rebound.
                this.Q("#coldchain_package_rule_list").DbRefresh();
            }
        }

        /// <summary>
        /// Runs from the edit button or from a double-click on a rule row, and in both cases it
        /// acts on the checked row.
        /// </summary>
        [Click("#btn_mdy"), DblClickTR("#coldchain_package_rule_list > tr")]
        void OnModify()
        {
            Element trRow = this.Q("#coldchain_package_rule_list > tr:checked");
            if (trRow == null)
            {
                Alert("请先选择要编辑的赠品规则");
                return;
            }
            int ruleId = trRow.RecId();
            // Missing row data falls back to spec 0 and the edit status, which match the parameter
            // defaults.
            int specId = trRow.GetData("spec_id", 0).ToInteger();
            int status = trRow.GetData("status", (int)PACKAGE_RULR_STATUS.STATUS_EDIT).ToInteger();
            var par = new PackageRuleEditParams { RuleId=ruleId,SpecId=specId,Status=status};
            if (DoModal<PackageRuleEditNewWindow, PackageRuleEditParams>(null, par) == IDOK)
            {
                // Only the edited row, the log and the preview are refreshed, not the whole list.
                this.RefreshPackageRule(ruleId);
            }        
        }

        [Click("#btn_del")]
        void OnDelete()
        {
            Element listView = this.Q("#coldchain_package_rule_list");
            // Takes the ids of all selected rows; an empty selection alerts and stops before the
            // confirmation prompt.
            List<int> selectRuleIds = listView.SelectedRowsId();
            if(selectRuleIds.Count == 0)
            {
                Alert("请先选择要删除的赠品规则", false);
                return;
            }
            if (!Confirm("确定删除所选赠品规则吗？"))
            {
                return;
            }
            // Rules are deleted through DB.Exec first. Then each matching tr is removed by its
            // rec_id and the view is updated once, so the list is not requeried.
            DB.Exec("setting.strategy.ColdChainPackage.delete",selectRuleIds);                        
            foreach (int ruleId in selectRuleIds)
            {
                listView.Q(string.Format(":root > tr[rec_id={0}]", ruleId)).Destroy();
            }
            listView.Update();
        }

        [UpdatePopupUI("#coldchain_package_rule_menu")]
        void OnInitPopupMenu(Element e)
        {
            // With no checked row, only an alert is shown and the menu item states are left
            // unchanged.
            Element trRow = this.Q("#coldchain_package_rule_list > tr:checked");
            if (trRow == null)
            {
                Alert("请选中要操作的行!");
                return;
            }
            //init
            e.ForEach(el => { el.SetState(ElementState.STATE_DISABLED, 0, true); }, "#mnu_use,#mnu_stop,#mnu_edit");
            // All three status items first get STATE_DISABLED set. Each case below then passes
            // STATE_DISABLED as the second SetState argument for the items it names. A missing
            // status reads as 10, and a status matching no case leaves all three items as first
            // set.
            int status = trRow.GetData("status", 10).ToInteger();
            switch (status)
            {
                //编辑中的规则，停用和编辑是灰色
                case (int)PACKAGE_RULR_STATUS.STATUS_EDIT:
                    e.ForEach(el => { el.SetState(0, ElementState.STATE_DISABLED, true); }, "#mnu_stop,#mnu_edit");
                    break;
                //使用中的规则，启用是灰色
                case (int)PACKAGE_RULR_STATUS.STATUS_USE:
                    e.ForEach(el => { el.SetState(0, ElementState.STATE_DISABLED, true); }, "#mnu_use");
                    break;
                // 停用中的规则，启用和编辑是灰色
                case (int)PACKAGE_RULR_STATUS.STATUS_STOP:
                    e.ForEach(el => { el.SetState(0, ElementState.STATE_DISABLED, true); }, "#mnu_use,#mnu_edit");
                    break;
                default:
                    break;
            }
        }

        [Command("#mnu_use")]
        void OnCommandUse()
        {
            // Enable, stop and back-to-edit follow one pattern: collect the selected ids, confirm,
            // run a single DB.Exec with the whole id list, then refresh.
            List<int> selectRuleIds = this.Q("#coldchain_package_rule_list").SelectedRowsId();
            if (selectRuleIds.Count == 0)
            {
                Alert("请选择要启用的策略");
                return;
            }
            if (!Confirm("确定要启用策略吗?"))
            {
                return;
            }
            DB.Exec("setting.strategy.ColdChainPackage.enable", selectRuleIds);
            // One id gets a row-level refresh along with its log and preview; more ids requery the
            // list, because several rows may have changed.
            if (selectRuleIds.Count == 1)
            {
                this.RefreshPackageRule(selectRuleIds[0]);
            }
            else
            {
                this.Q("#coldchain_package_rule_list").DbRefresh();
            }
        }

        [Command("#mnu_stop")]
        void OnCommandStop()
        {
            List<int> selectRuleIds = this.Q("#coldchain_package_rule_list").SelectedRowsId();
            if (selectRuleIds.Count == 0)
            {
                Alert("请选择要停用的策略");
                return;
            }
            if (!Confirm("确定要停用策略吗?"))
            {
                return;
            }
            DB.Exec("setting.strategy.ColdChainPackage.stopRule", selectRuleIds);
            if (selectRuleIds.Count == 1)
            {
                this.RefreshPackageRule(selectRuleIds[0]);
            }
            else
            {
                this.Q("#coldchain_package_rule_list").DbRefresh();
            }
        }

        [Command("#mnu_edit")]
        void OnCommandNoUsed()
        {
            List<int> selectRuleIds = this.Q("#coldchain_package_rule_list").SelectedRowsId();
            if (selectRuleIds.Count == 0)
            {
                Alert("请选择要返回编辑中状态的策略");
                return;
            }
            if (!Confirm("确定返回编辑中状态吗?"))
            {
                return;
            }
            // Moves the selected rules back to the edit status, and refreshes the same way as
            // enable and stop.
            DB.Exec("setting.strategy.ColdChainPackage.returnEditRule", selectRuleIds);
            if (selectRuleIds.Count == 1)
            {
                this.RefreshPackageRule(selectRuleIds[0]);
            }
            else
            {
                this.Q("#coldchain_package_rule_list").DbRefresh();
            }
        }

        /// <summary>
        /// Rebinds one list row in place. The rule is fetched by id and bound to the tr whose
        /// rec_id matches, using the list query's name so the columns map as in a full load. The
        /// log list is then refreshed with its current binding, and the preview is rebuilt for
        /// recId.
        /// </summary>
        protected void RefreshPackageRule(int recId)
        {
            //单行刷新
            Row record = DB.Row("setting.strategy.ColdChainPackage.get", recId);
            Element listItem = this.Q(string.Format("#coldchain_package_rule_list > tr[rec_id={0}]", recId));
            listItem.Bind(record, "rec_id", "setting.strategy.ColdChainPackage.query");
            //刷新日志
            this.Q("#coldchain_package_rule_log_list").DbRefresh();
            //刷新预览
            BuildPreview(recId);
        }

        /// <summary>
        /// Rebuilds the preview as six fixed label and value rows cloned from the template, all
        /// filled from one getAdapter row for the rule. Each cell is typed as string before its
        /// value is set.
        /// </summary>
        private void BuildPreview(int ruleId)
        {
            Element  previewList = Q("#coldchain_package_rule_preview_list");
            // Clearing first keeps repeated calls from stacking duplicate rows.
            previewList.ListViewClear();
            Row record = DB.Row("setting.strategy.ColdChainPackage.getAdapter",ruleId);
            Element previewRow;
            //包装物
            previewRow = Q("#coldchain_package_rule_preview_template > tr").Clone().AppendTo(previewList);
            // This rec_id is only the row's position in the preview, from 1 to 6, and not a
            // database id.
            previewRow.SetAttr("rec_id", "1", true);
            previewRow.Field("attr").SetAttr("data_type", "string", true).SetValue("包装物", true);
            previewRow.Field("attr_value").SetAttr("data_type", "string", true).SetValue(record["goods_name"], true);
            //仓库
            previewRow = Q("#coldchain_package_rule_preview_template > tr").Clone().AppendTo(previewList);
            previewRow.SetAttr("rec_id", "2", true);
            previewRow.Field("attr").SetAttr("data_type", "string", true).SetValue("仓库", true);
            previewRow.Field("attr_value").SetAttr("data_type", "string", true).SetValue(record["warehouse_list_name"], true);
            //物流
            previewRow = Q("#coldchain_package_rule_preview_template > tr").Clone().AppendTo(previewList);
            previewRow.SetAttr("rec_id", "3", true);
            previewRow.Field("attr").SetAttr("data_type", "string", true).SetValue("物流", true);
            previewRow.Field("attr_value").SetAttr("data_type", "string", true).SetValue(record["logistics_list_name"], true);
            //店铺
            previewRow = Q("#coldchain_package_rule_preview_template > tr").Clone().AppendTo(previewList);
            previewRow.SetAttr("rec_id", "4", true);
            previewRow.Field("attr").SetAttr("data_type", "string", true).SetValue("店铺", true);
            previewRow.Field("attr_value").SetAttr("data_type", "string", true).SetValue(record["shop_list_name"], true);
            //省市区
            previewRow = Q("#coldchain_package_rule_preview_template > tr").Clone().AppendTo(previewList);
            previewRow.SetAttr("rec_id", "5", true);
            previewRow.Field("attr").SetAttr("data_type", "string", true).SetValue("省市区", true);
            previewRow.Field("attr_value").SetAttr("data_type", "string", true).SetValue(record["receiver_district_list_name"], true);
            //包含货品
            previewRow = Q("#coldchain_package_rule_preview_template > tr").Clone().AppendTo(previewList);
            previewRow.SetAttr("rec_id", "6", true);
            previewRow.Field("attr").SetAttr("data_type", "string", true).SetValue("包含货品", true);
            previewRow.Field("attr_value").SetAttr("data_type", "string", true).SetValue(record["include_goods_list"], true);
        }

        /// <summary>
        /// Fires on a rule row click or when the bottom tabs expand; with no checked row, nothing
        /// is bound.
        /// </summary>
        [ClickTR("#coldchain_package_rule_list"), Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            Element trRow = this.Q("#coldchain_package_rule_list > tr:checked");
            if (trRow == null)
            {
                return;
            }
            // The checked row's rule id is passed to BindTab together with OnBindTab.
            this.BindTab("#bottom_tabs", OnBindTab, trRow.RecId());
        }

        private void OnBindTab(string name, Element el, int ruleId)
        {
            // The tab name picks the action: the log tab page-binds that rule's log, the preview
            // tab rebuilds its preview, and any other name does nothing.
            switch (name)
            {
                case "coldchain_package_rule_log":
                    el.Q("#coldchain_package_rule_log_list").DbPageBind("setting.strategy.ColdChainPackage.getLog",ruleId);
                    break;
                case "coldchain_package_rule_preview":
                    BuildPreview(ruleId);
                    break;
                default:
                    break;
            }
        }

    }
    /// <summary>
    /// Carries the edit dialog's inputs. OnAdd passes the defaults of RuleId 0 and the edit status,
    /// while OnModify overwrites RuleId, SpecId and Status from the checked row.
    /// </summary>
    class PackageRuleEditParams
    {
        public int RuleId = 0;
        public int SpecId = 0;
        public int SuiteId= 0;
        public int Status = (int)PACKAGE_RULR_STATUS.STATUS_EDIT;
    }
}
