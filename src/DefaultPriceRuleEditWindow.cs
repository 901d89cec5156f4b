/*
 * A child window for editing the default price rule, which opens only when bit 0x01 of the role
 * mask is set. If a base price origin is already stored, the base and fixed origin selectors are
 * locked and the rule from the server is shown; if not, they stay editable. Reset unlocks the
 * selectors, but only when no goods are related and the user confirms, and it sets
 * changeBasePrice. Save checks the form, sends it with that flag, reloads the settings and closes
 * with result 1.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "fenxiao/provider/goods/default_price_rule_edit.html",
        Title = "通用价格设置",
        Style = Style.WS_CHILD,
        Width = 872,
        Height = 594)]
    public class DefaultPriceRuleEditWindow : BaseWindow<int>
    {
        /// <summary>
        /// This stays false unless reset completed in this window instance, and it is passed as the
        /// second argument of setDefaultPriceRule on save.
        /// </summary>
        private bool changeBasePrice = false;
        public DefaultPriceRuleEditWindow()
        { }

        protected override void OnLoad()
        {
            FxUtils.loadRoleMask();
            // Only bit 0x01 of the mask is tested, and throwing here stops OnLoad before any
            // settings are loaded.
            if ((FxUtils.roleMask & 0x01) == 0)
            {
                throw new AlertException("未开通供销商模块");
            }

            LoadPriceRuleSetting();
        }

        private void LoadPriceRuleSetting()
        {
            int BasePriceOrigin = DB.Cfg.Get("fx_base_price_origin", 0);
            // A non-zero stored origin means a rule already exists, so both selectors are disabled
            // and the stored rule is bound into #price_setting; zero leaves them editable for a
            // first setup.
            if (BasePriceOrigin != 0)
            {
                Q("#base_price_origin").SetState(ElementState.STATE_DISABLED, 0, true);
                Q("#fixed_price_origin").SetState(ElementState.STATE_DISABLED, 0, true);
                IDictionary<string, object> dv = (IDictionary<string, object>)DB.Call("fenxiao.goods.InProviderGoods.getDefaultPriceRule");
                Q("#price_setting").Bind(dv);
            }
            else
            {
                // This only runs for a first setup: when the flag is true, the option with value 6
                // is removed from both selectors so it cannot be chosen.
                bool fa_calculate_cost_by_multiple_warehouse = DB.Cfg.Get("fa_calculate_cost_by_multiple_warehouse", false);
                if (fa_calculate_cost_by_multiple_warehouse)
                {
                    Q("#base_price_origin option[value=6]").Destroy(true, true);
                    Q("#fixed_price_origin option[value=6]").Destroy(true, true);
                }
            }
        }

        //重置
        [Click("#btn_reset")]
        void OnBtnReset()
        {
            // Reset is refused while related goods exist, so the origins cannot be unlocked under
            // existing relations.
            bool hasRelation = (bool)DB.Call("fenxiao.goods.InProviderGoods.hasGxGoods");
            if (hasRelation)
            {
                Alert("当前存在已经关联的供销商品，请在‘供销商品价格’页面操作取消关联供销商品后重新操作");
                return;
            }
            if (!Confirm("重置后，价格来源会重新变成可编辑状态，确定继续吗?"))
            {
                return;
            }
            //启用原价格配置可编辑状态
            Q("#base_price_origin").SetState(0, ElementState.STATE_DISABLED, true);
            Q("#fixed_price_origin").SetState(0, ElementState.STATE_DISABLED, true);
            changeBasePrice = true;//重置时，表示清除基础价格
        }

        [Click("#btn_save")]
        void btnSave()
        {
            // Only fields that carry neither a not_update nor a not_insert attribute are
            // collected.
            Dictionary<string, object> formData = Q("#price_setting").Inputs("[field]:not([not_update]):not([not_insert])");
            // An origin value of 0 counts as not selected, and each selector is checked separately
            // so the alert can name the missing one.
            if (formData["base_price_origin"].ToInteger() == 0)
            {
                Alert("请选择基础价");
                return;
            }
            if (formData["fixed_price_origin"].ToInteger() == 0)
            {
                Alert("请选择固定价");
                return;
            }

            // Any return value other than "succ" is taken as the error message and shown as it is.
            string res = FxUtils.checkFenxiaoPriceInfo(formData, true);
            if (res != "succ")
            {
                Alert(res);
                return;
            }

            DB.Call("fenxiao.goods.InProviderGoods.setDefaultPriceRule", formData, changeBasePrice);
            // The settings are reloaded before the dialog ends, so the selector state reflects the
            // stored config again.
            LoadPriceRuleSetting();
            Alert("设置成功！");
            EndDialog(1);
        }
    }
}
