/*
 * Lists reseller goods restriction rules in pages and lets the user add, edit, enable, disable or
 * delete them. Loading requires bit 1 of FxUtils.roleMask after loadRoleMask; without it an
 * AlertException is thrown before any list is bound. Adding and editing open
 * FenxiaoGoodsRuleEditWindow with the rule id, 0 for a new rule, and the list is refreshed when
 * that returns IDOK. Selecting a row binds its log tab, and the context menu state follows the
 * row's enabled_type.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        View = "fenxiao/provider/goods/goods_restrict_rule.html",
        Title = "分销商品限定策略",
        Style = Style.WS_DLGFRAME,
        Width = 1024,
        Height = 768
    )]
    public class FenxiaoGoodsRuleMgrWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            //供销分销开关(禁止使用)
            FxUtils.loadRoleMask();
            // Bit 1 of the role mask is required; the throw ends OnLoad before the log list is
            // attached or a search runs.
            if ((FxUtils.roleMask & 1) == 0)
            {
                throw new AlertException("未开通供销商模块");
            }
            this.BindAttach(new Dictionary<string, string>
            {
                {"#rule_log_list", "fenxiao.goods.InProviderGoods.getRuleLog"}
            });
            OnClickSearch();
        }

        [UpdatePopupUI("#order_context_menu")]
        private void OnInitPopupMenu(Element e)
        {
            Element tr = Q("#rule_list >tr:checked");
            if (tr != null)
            {

                int authStatus = tr.GetData("enabled_type", -1); // 0待送审，10审核中，20审核通过，30审核未通过，40启用，60已停用
                
                // The change and disable items have their disabled state tied to status 20, and
                // the start item to status 10. When no row is checked, the menu is left unchanged.
                e.ForEach(el => el.ChangeState(authStatus == 20, ElementState.STATE_DISABLED), "#mnu_chg,#mnu_disabled");
                e.ForEach(el => el.ChangeState(authStatus == 10, ElementState.STATE_DISABLED), "#mnu_start");
            }
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Query parameters come from the [qp] inputs inside .flat_bar.
            var ps = this.ToQueryParam(".flat_bar", "[qp]");

            Q("#rule_list").DbPageBind("fenxiao.goods.InProviderGoods.queryRestrictGoodsRules", ps);
        }

        [Click("#btn_new")]
        private void onClickAdd()
        {
            int ruleId = 0;
            if (DoModal<FenxiaoGoodsRuleEditWindow, int>(null, ruleId) == IDOK)
            {
                Q("#rule_list").DbRefresh();
            }
        }

        [Click("#btn_chg")]
        [Command("#mnu_chg")]
        [DblClickTR("#rule_list")]
        private void onClickChg()
        {
            Element tr = Q("#rule_list").SelectedRow();
            if (tr == null)
            {
                Alert("请选中修改的行", false);
                return;
            }

            int authStatus = tr.GetData("enabled_type", -1);    // 0待送审，10审核中，20审核通过，30审核未通过，40启用，60已停用
            // Rules with status 20 cannot be edited, which matches the menu items greyed for that
            // status.
            if (authStatus == 20)
            {
                Alert("该状态不能编辑", false);
                return;
            }

            int ruleId = tr.RecId();
            if (DoModal<FenxiaoGoodsRuleEditWindow, int>(null, ruleId) == IDOK)
            {
                Q("#rule_list").DbRefresh();
            }
        }

        [Click("#btn_start")]
        [Command("#mnu_start")]
        private void onClickStart()
        {
            if (!Confirm("确定启用所选策略？"))
            {
                return;
            }

            // All selected ids go in one call. The list is refreshed only on success; a
            // DbException is shown instead.
            var idLst = Q("#rule_list").SelectedRowsId(false);

            try
            {
                DB.Call("fenxiao.goods.InProviderGoods.enableRestrictGoodsRules", idLst);
                Alert("启用成功", false);
                Q("#rule_list").DbRefresh();
            }
            catch (DbException ex)
            {
                ShowException(ex);
            }
        }

        [Click("#btn_disabled")]
        [Command("#mnu_disabled")]
        private void onClickDisabled()
        {
            if (!Confirm("确定停用所选策略？"))
            {
                return;
            }

            // Follows the same flow as enabling: one call for all selected ids, with a refresh
            // only on success.
            var idLst = Q("#rule_list").SelectedRowsId(false);

            try
            {
                DB.Call("fenxiao.goods.InProviderGoods.disableRestrictGoodsRules", idLst);
                Alert("停用成功", false);
                Q("#rule_list").DbRefresh();
            }
            catch (DbException ex)
            {
                ShowException(ex);
            }
        }

        [Click("#btn_delete")]
        [Command("#mnu_delete")]
        private void onClickDelete()
        {
            if (!Confirm("确定删除所选策略？"))
            {
                return;
            }
            // Follows the same flow as enabling: one call for all selected ids, with a refresh
            // only on success.
            var idLst = Q("#rule_list").SelectedRowsId(false);
            try
            {
                DB.Call("fenxiao.goods.InProviderGoods.deleteRestrictGoodsRules", idLst);
                Alert("删除成功", false);
                Q("#rule_list").DbRefresh();
            }
            catch (DbException ex)
            {
                ShowException(ex);
            }
        }

        /// <summary>
        /// A row click or an expansion of the bottom tabs rebinds the tabs for the checked row;
        /// with no checked row nothing happens.
        /// </summary>
        [ClickTR("#rule_list")]
        [Expanded("#bottom_tabs")]
        private void OnSelectOrder()
        {
            Element tr = Q("#rule_list > tr:checked");
            
            if (tr == null)
            {
                return;
            }
            // 防止重复查询loghost
            this.BindTab("#bottom_tabs", OnBindTab, tr.RecId());
        }

        private void OnBindTab(string name, Element el, int ruleId)
        {
            // Only the rule_log tab is handled; its list is bound by rule id with a second
            // argument of 0.
            switch (name)
            {
                case "rule_log":
                    el.Q("#rule_log_list").DbBind("fenxiao.goods.InProviderGoods.getRuleLog", ruleId, 0);
                    break;
            }
        }

    }
}
