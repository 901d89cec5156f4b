/*
 * Online recharge dialog that creates a payment for a provider, shows its payment code image and
 * polls for the outcome. OnLoad repeats the offline dialog's role check and provider setup. It
 * then checks whether the selected provider accepts online payment; if so, it sets the minimum
 * amount, otherwise it replaces the form with a notice. btnPay validates the amount, starts the
 * payment and polls its status by pay number until status 2, 3 or 4 arrives. The fields
 * payNumberTmp, amountTmp and timerId are shared by btnPay, the poll callback and OnUnload.
 * Closing the window therefore stops the poll and reports any payment still pending.
 */
using System.Collections;
using System.Collections.Generic;
using LorreZo;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using System;

namespace LorreZo.Control
{
    [Window(View = "fenxiao/fenxiao/finance/recharge_online_edit.html", Title = "账款充值（在线充值）", Width = 550, Height = 630,
    Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX)]
    class FenxiaoRechargeOnlineEditWindow : RechargeEditWindow
    {
        //充值金额临时变量
        private decimal amountTmp;
        //账号标识
        private string payNumberTmp = string.Empty;
        //定时任务
        private int timerId = 0;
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
                Element def = Q(string.Format("#provider_list > popup > option[data-provider_nick_no=\"{0}\"]", providerNickNo));
                if (def != null)
                {
                    def.SetState(STATE_CHECKED, 0, true);
                }
            }
            Q("[field='type']").SetValue(8, true);
            Q("#provider_list").SetState(STATE_DISABLED, 0, true);
            Q("[field='type']").SetState(STATE_DISABLED, 0, true);
            // Runs after the provider is preselected because the check reads the provider nick
            // number from the list caption.
            if (!checkGxAccount())
            {
                return;
            }
        }

        protected override void OnUnload()
        {
            // A timerId of 0 means no poll is running; clearing here keeps the callback from
            // firing after the window unloads.
            if (timerId != 0)
            {
                Window.ClearTimer(timerId);
            }
            // payNumberTmp is non-empty only while a payment started by btnPay has not been seen
            // at status 2, 3 or 4 by the poll, so one last status query reports its outcome on
            // close.
            if (!string.IsNullOrEmpty(payNumberTmp))
            {
                try
                {
                    // Any failure in this final check is swallowed so that closing still reaches
                    // base.OnUnload.
                    IDictionary returnDic = (IDictionary)DB.Call("fenxiao.finance.AccountRecharge.fxOnlineRechargeResult", payNumberTmp);
                    //1支付中，2支付取消，3支付成功，4支付失败
                    int status = returnDic["status"].ToInteger();
                    if (status == 3)
                    {
                        // 充值成功
                        Element nameDiv = Q("#provider_list > caption");
                        object name = nameDiv.GetValue();
                        Alert("供销商:" + name + " 充值金额:" + amountTmp + " 充值成功！");
                    }
                    else if (status == 4) //支付失败
                    {
                        string msg = returnDic["message"].ToString();
                        Alert("充值失败:" + msg);
                    }
                    else if (status == 2)
                    {
                        //支付取消
                        Alert("充值失败,充值已被取消");
                    }
                    else if (status == 1)
                    {
                        // Status 1 means the payment is still in progress; the user is told it
                        // must be redone after closing.
                        Alert("您本次支付尚未完成，关闭后需要重新操作");
                    }
                }
                catch (Exception)
                {
                }
            }
            // The base unload runs last, after the timer is cleared and the pending payment is
            // reported.
            base.OnUnload();
        }

        /// <summary>
        /// 检测分销商是否开通在线支付,未开通则禁止进入
        /// </summary>
        /// <returns></returns>
        private bool checkGxAccount()
        {
            // Nick number is read from the caption data set by the preselection in OnLoad, or an
            // empty string when nothing is selected.
            Element nameDiv = Q("#provider_list > caption");
            string nickNo = nameDiv.GetData("provider_nick_no", string.Empty);
            IDictionary returnDic = new Dictionary<string, object>();
            try
            {
                returnDic = (IDictionary)DB.Call("fenxiao.finance.AccountRecharge.fxOnlineRechargeCheckAccount", nickNo);
            }
            catch (Exception e)
            {
                Alert(e.Message);
                EndDialog(1);
            }
            // Only payAccountStatus 0 enables online recharge; any other value shows the notice
            // and returns false.
            int status = returnDic["payAccountStatus"].ToInteger();
            if (status == 0)
            {
                decimal miniAmount = returnDic["miniAmount"].ToDecimal();
                // The minimum is stored in the minvalue attribute, which btnPay reads back to
                // validate the amount.
                Q("[field=amount]").SetAttr("minvalue", miniAmount);
                Q("[field=amount]").SetAttr("novalue", "最低充值额度" + miniAmount + "元");
                return true;
            }
            // Replaces the whole recharge_info content, so the amount field and pay button are no
            // longer available.
            Q("#recharge_info").SetHtml("<div style=\"margin:200 auto\"><font style=\"font-size: 20px;\">您的供销商未开通在线收款暂时无法使用在线充值功能<br/>请联系供销商开通,开通后即可进行充值</font></div>");
            return false;
        }

        [Click("#btn_pay")]
        private void btnPay()
        {
            // Example: with minvalue 100, an amount of 0 or less gets the first alert, 50 gets the
            // second, and 100 or more proceeds.
            decimal amount = Q("[field=amount]").GetValue().ToDecimal();
            decimal minVal = Q("[field=amount]").Attr("minvalue").ToDecimal();
            if (amount.CompareTo(0) <= 0)
            {
                Alert("请输入支付金额，此处最低充值额度为" + minVal + "元");
                return;
            }
            if (amount.CompareTo(minVal) < 0)
            {
                Alert("此处最低充值额度为" + minVal + "元");
                return;
            }
            string nickNo = Q("#provider_list > caption").GetData("provider_nick_no", string.Empty);
            // The result supplies payCode, used as the image source of #bar_code, and payNumber,
            // which identifies the payment for every later status query.
            IDictionary returnDic = (IDictionary)DB.Call("fenxiao.finance.AccountRecharge.fxOnlineRecharge", nickNo, amount);
            string payCode = returnDic["payCode"].ToString();
            string payNumber = returnDic["payNumber"].ToString();
            // Kept in fields so OnUnload can report on a payment that is still pending when the
            // window closes.
            payNumberTmp = payNumber;
            amountTmp = amount;
            Q("#bar_code").SetAttr("src", payCode);
            Q("#bar_code_span").SetStyleAttr("display", "none");
            Q("#btn_pay").SetStyleAttr("display", "none");
            // The form stays disabled while the payment is open and is re-enabled only when the
            // user chooses to pay again after a result.
            Q("#recharge_info").SetState(STATE_DISABLED, 0, true);
            // Any earlier poll is stopped first so only one timer polls at a time.
            if (timerId != 0)
            {
                Window.ClearTimer(timerId);
                timerId = 0;
            }
            // Polls the result for this payNumber on an interval of 6000; status 1 matches no
            // branch, so polling simply continues.
            timerId = Window.SetInterval(delegate()
            {
                IDictionary returnDic1;
                try
                {
                    returnDic1 = (IDictionary)DB.Call("fenxiao.finance.AccountRecharge.fxOnlineRechargeResult", payNumber);
                }
                catch (Exception)
                {
                    // A failed query stops polling but leaves payNumberTmp set, so OnUnload still
                    // checks the payment on close.
                    Window.ClearTimer(timerId);
                    return;
                }
                //1支付中，2支付取消，3支付成功，4支付失败
                int status = returnDic1["status"].ToInteger();
                if (status == 3)
                {//充值成功
                    Window.ClearTimer(timerId);
                    // Resetting timerId to 0 tells OnUnload there is no timer left to clear.
                    timerId = 0;
                    //充值成功，清空当前支付账号
                    payNumberTmp = string.Empty;
                    Element nameDiv = Q("#provider_list > caption");
                    object name = nameDiv.GetValue();
                    // The message uses the local amount captured by this callback; if the dialog
                    // returns true, the window is reset for another payment, otherwise it closes
                    // with 1.
                    if (ConfirmTwoBtn("供销商:" + name + " 充值金额:" + amount + " 充值成功！", null, "再充一笔", "关闭"))
                    {
                        // Clearing the amount and code image, showing the code span and pay button
                        // again and re-enabling the form returns the window to its pre-payment
                        // state.
                        Q("[field=amount]").SetValue(string.Empty);
                        Q("#bar_code").SetAttr("src", string.Empty);
                        Q("#bar_code_span").SetStyleAttr("display", "block");
                        Q("#btn_pay").SetStyleAttr("display", "block");
                        Q("#recharge_info").SetState(0, STATE_DISABLED, true);
                    }
                    else
                    {
                        EndDialog(1);//将成功标识返回充值记录
                    }
                }
                else if (status == 4)
                {//支付失败 
                    // Payment failed; the server message from the result is shown in the prompt.
                    Window.ClearTimer(timerId);
                    timerId = 0;
                    //还原支付标识
                    payNumberTmp = string.Empty;
                    string msg = returnDic1["message"].ToString();
                    if (ConfirmTwoBtn("充值失败:" + msg + "，请确认后重新支付", null, "确认", "关闭"))
                    {
                        // Unlike the success branch, the amount is kept, so the same amount can be
                        // paid again.
                        Q("#bar_code").SetAttr("src", string.Empty);
                        Q("#bar_code_span").SetStyleAttr("display", "block");
                        Q("#btn_pay").SetStyleAttr("display", "block");
                        Q("#recharge_info").SetState(0, STATE_DISABLED, true);
                    }
                    else
                    {
                        EndDialog(1);//将成功标识返回充值记录
                    }
                }
                else if (status == 2)
                {//支付被取消
                    // A cancelled payment is handled like a failure but without a server message.
                    Window.ClearTimer(timerId);
                    timerId = 0;
                    //还原支付标识
                    payNumberTmp = string.Empty;
                    if (ConfirmTwoBtn("充值已被取消，请确认后重新支付", null, "确认", "关闭"))
                    {
                        Q("#bar_code").SetAttr("src", string.Empty);
                        Q("#bar_code_span").SetStyleAttr("display", "block");
                        Q("#btn_pay").SetStyleAttr("display", "block");
                        Q("#recharge_info").SetState(0, STATE_DISABLED, true);
                    }
                    else
                    {
                        EndDialog(1);//将成功标识返回充值记录
                    }
                }
            }, 6000);
        }
    }
}
