/*
 * Offline recharge dialog for distributors, where the user records a bank-transfer top-up to a
 * provider and submits it. OnLoad checks bit value 2 of FxUtils.roleMask and fills the provider
 * list. It preselects the provider passed in args, fixes the type field to 8 and locks both
 * fields, then calls OnFocusReceiptAccount with the dialog's cache key. On save, the form is
 * validated, the receipt account is cached and the provider identity is added to the submitted
 * fields. The dialog then closes with result 1.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "fenxiao/fenxiao/finance/recharge_edit.html", Title = "账款充值（线下打款）", Width = 400, Height = 480,
    Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX)]
    class FenxiaoRechargeEditWindow : RechargeEditWindow
    {
        /// <summary>
        /// The same key is given to OnFocusReceiptAccount on load and SaveReceiptAccountCache on
        /// save, so accounts entered here are stored and offered under one cache entry.
        /// </summary>
        private string accountCacheKey = "fx_beneficiary_account_list";
        /// <summary>
        /// 加载设置
        /// </summary>
        protected override void OnLoad()
        {
            //加载分销商角色状态
            FxUtils.loadRole();
            // 非分销商角色禁止访问
            if ((FxUtils.roleMask & 2) == 0)
            {
                throw new AlertException("未开通分销商模块");
            }
            Q("#provider_list").DbBindSelect("fenxiao.account.FenxiaoRelation.queryProviderList", new Dictionary<string, object>());
            if (args != null && args.providerNickNo != null)
            {
                string providerNickNo = args.providerNickNo;
                // Matches the option whose data-provider_nick_no equals the passed value; if no
                // option matches, the list keeps its default selection.
                Element def = Q(string.Format("#provider_list > popup > option[data-provider_nick_no=\"{0}\"]", providerNickNo));
                if (def != null)
                {
                    def.SetState(STATE_CHECKED, 0, true);
                }
            }
            Q("[field='type']").SetValue(8, true);
            // Disabled after preselection so the provider cannot be changed in this dialog.
            Q("#provider_list").SetState(STATE_DISABLED,0,true);
            Q("[field='type']").SetState(STATE_DISABLED, 0, true);
            OnFocusReceiptAccount(accountCacheKey);
        }

        [Click("#btn_save")]
        private void btnSave()
        {
            if(OrderSave())
            {
                // Result 1 is returned only when OrderSave reports success; on any validation
                // failure the dialog stays open.
                EndDialog(1);
            }
        }

        private bool OrderSave()
        {
            if (!Validate())
            {
                return false;
            }
            var info = Q("#recharge_info");
            // Collects every [field] input except those marked not_update or not_insert; these
            // keys are the payload sent on save.
            var datas = info.Inputs("[field]:not([not_update]):not([not_insert])");
            if(string.IsNullOrWhiteSpace(datas["beneficiary_account"].ToString()))
            {
                Alert("收款账号不能为空！");
                return false;
            }
            if (datas["remark"].ToString().Length > 255)
            {
                Alert("备注长度不能超过255");
                return false;
            }
            Element nameElement = Q("#provider_list > caption");
            // The account is cached before the create call, so it is remembered even if that call
            // throws.
            SaveReceiptAccountCache(datas["beneficiary_account"].ToString(), accountCacheKey);
            // Nick number and name come from data on the provider list caption and default to
            // empty strings when absent.
            string nickNo = nameElement.GetData("provider_nick_no", string.Empty);
            string nickName = nameElement.GetData("provider_nick_name", string.Empty);
            datas["provider_nick_no"] = nickNo;
            datas["provider_nick_name"] = nickName;
            DB.Call("fenxiao.finance.AccountRecharge.fxApplyCreateRecharge", datas);
            Alert("保存成功！");
            return true;
        }
    }
}
