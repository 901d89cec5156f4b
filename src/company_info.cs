/*
 * A merchant profile window, plus a static helper class holding distribution settings that other
 * windows share. The window first loads the nick number through FxUtils.loadNickNo. If one exists
 * it shows the stored profile read-only; if not, it lets the user register. A successful create
 * writes the new number to local config and to FxUtils.nickNo, so later checks see it without
 * another lookup. FxUtils caches the role mask and nick number in local config (LDB.Cfg) after a
 * first read from the shared DB config. It also validates five-level price rules and spaces out
 * reminder prompts.
 */
using System;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using static CommonUtil.ExtensionMethods;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(
        View = "fenxiao/company_info.html",
        Title = "个人资料",
        Style = Style.WS_SYSMENU | Style.WS_POPUP | Style.WS_CAPTION,
        Width = 710,
        Height = 520
    )]
    public class CompanyEditWindow : BaseWindow<int>
    {
        /// <summary>
        /// This is the collapsible detail section. It is hidden when no merchant is registered, and
        /// the record_detail_info checkbox toggles it.
        /// </summary>
        [Bind("#detail_info")]
        Element detailInfoElement;

        protected override void OnLoad()
        {
            // This must run before the length check so that nickNo reflects local config, or the
            // shared config when local config is empty.
            FxUtils.loadNickNo();
            if (FxUtils.nickNo.Length > 0) {
                var info = DB.Row("fenxiao.account.Account.getMerchantInfo");
                this.Q("#company_info").Bind(info);
                // For a registered merchant, every labelled field except the privacy-policy row is
                // disabled, the agreement box is checked and locked, and save is disabled, which
                // makes the profile view-only.
                this.A("#company_info .with_label:not(#div_privacy_policy)")
                    .ForEach(o => o.SetState(ElementState.STATE_DISABLED));
                this.Q("#company_info").Field("agree_privacy_policy").SetState(ElementState.STATE_DISABLED);
                this.Q("#btn_save").SetState(ElementState.STATE_DISABLED);
                this.Q("#company_info").Field("agree_privacy_policy").SetValue(true);
                this.Q("#show_privacy_policy").SetState(0, ElementState.STATE_DISABLED);
            }
            else {
                this.detailInfoElement.SetStyleAttr("display", "none");
            }
        }

        //修改
        [Click("#record_detail_info")]
        void OnClickRecordDetailInfo(Element e)
        {
            // The checkbox's boolean value decides visibility directly: checked shows the section
            // and unchecked hides it.
            if (e.BoolValue)
            {
                this.detailInfoElement.SetStyleAttr("display", "block");
            }
            else
            {
                this.detailInfoElement.SetStyleAttr("display", "none");
            }
        }

        //显示隐私保护
        [Click("#show_privacy_policy")]
        void showPrivacyPolicy()
        {
            ((Window)this).DoModal("PrivacyPolicyContentWindow", true);
        }

        //保存
        [Click("#btn_save")]
        void btnSave()
        {
            // Form validation runs first, so the privacy-policy check and the database calls are
            // only reached with valid inputs.
            if (Validate() == false) { 
                return;
            }

            Element ce = this.Q("#company_info");

            //是否勾选隐私政策
            bool agree_privacy_policy = ce.Field("agree_privacy_policy").BoolValue;
            if (!agree_privacy_policy)
            {
                Alert("必须勾选“我已阅读并同意《隐私政策》”才能保存");
                return;
            }

            var nickNo = ce.Field("nick_no").StringValue;
            var parameters = ce.Inputs("[field]:not([not_update]):not([not_insert])");
            var mobile = ce.Field("mobile").StringValue;
            try {
                // A non-empty nick_no means an existing merchant, which is updated and needs a
                // mobile number. An empty nick_no means a new merchant, which is created.
                if (nickNo.Length > 0)
                {
                    if (string.IsNullOrEmpty(mobile)) {
                        Alert("手机号不能为空");
                        return;
                    }
                    DB.Call("fenxiao.account.Account.updateMerchantInfo", parameters);
                }
                else {
                    // The new nick number is kept in three places, local config, the form field
                    // and FxUtils.nickNo, so a reopened window and other FxUtils callers treat the
                    // merchant as registered.
                    nickNo = DB.Call("fenxiao.account.Account.createMerchantInfo", parameters, args).ToString();
                    LDB.Cfg.Set("fx_nick_no", nickNo);
                    Q("[field='nick_no']").SetValue(nickNo);
                    FxUtils.nickNo = nickNo;
                    this.Alert("保存成功！");
                    Q("#company_info").SetState(ElementState.STATE_DISABLED);
                    Q("#btn_save").SetState(ElementState.STATE_DISABLED);
                }
                // When the window was opened with a positive argument, it closes with 1 after
                // saving. Otherwise it stays open, disabled after a create.
                if (args > 0) {
                    EndDialog(1);
                }

            }
            catch (DbException error)
            {
                // Database errors are shown to the user instead of propagating, and the window
                // stays open.
                ShowException(error);
            }
        }
    }

    /// <summary>
    /// The privacy policy that the merchant profile links to.
    /// </summary>
    [Window(
        View = "fenxiao/privacy_policy_content.html",
        Title = "隐私政策",
        Style = Style.WS_SYSMENU | Style.WS_POPUP | Style.WS_CAPTION,
        Width = 710,
        Height = 520
    )]
    public class PrivacyPolicyContentWindow : BaseWindow<bool>
    {
    }

    /// <summary>
    /// Shared distribution state. roleMask and nickNo are process-wide copies of values cached in
    /// LDB.Cfg, and the load methods below refresh them.
    /// </summary>
    public static class FxUtils
    {
        /// <summary>
        /// 分销平台 id
        /// </summary>
        public static int platformId = 125;
        /// <summary>
        /// 分销仓类型
        /// </summary>
        public static short warehouseType = 126;
        /// <summary>
        /// 线下自动创建订单分销平台id
        /// </summary>
        public static int offlinePlatformId = -125;
        /// <summary>
        /// 全局分销权限位
        /// </summary>
        public static int roleMask = 0;
        /// <summary>
        /// 全局分销手机号
        /// </summary>
        public static string nickNo = string.Empty;
        /// <summary>
        /// 正则校验两位小数点
        /// </summary>
        public static string RGX_2_DECIMAL = @"^(\-|\+)?\d+(\.\d{0,2})?$";
        /// <summary>
        /// 正则校验0~2的浮点数
        /// </summary>
        public static string RGX_LIMIT_2_DECIMAL = @"^(?=.*[1-9])([01](\.[0-9]{1,2})?|2(\.[0]{1,2})?)$";

        /// <summary>
        /// 读取分销权限
        /// </summary>
        public static void loadRole() {
            // Local config is read first. A zero mask or an empty nick number falls back to
            // DB.Cfg, and the fetched value is written back locally so the next call can skip the
            // remote read.
            roleMask = LDB.Cfg.Get("fx_role_mask", 0).ToInteger();
            nickNo = LDB.Cfg.Get("fx_nick_no", string.Empty);
            // Zero counts as unset, so a real mask of 0 is fetched again from DB.Cfg on every
            // call.
            if (roleMask == 0) {
                roleMask = DB.Cfg.Get("fx_role_mask", 0);
                LDB.Cfg.Set("fx_role_mask", roleMask);
            }
            if (nickNo.Length == 0)
            {
                nickNo = DB.Cfg.Get("fx_nick_no", string.Empty);
                LDB.Cfg.Set("fx_nick_no", nickNo);
            }
        }

        /// <summary>
        /// 读取分销权限
        /// </summary>
        public static void loadRoleMask()
        {
            // The same fallback as loadRole, but only for the role mask.
            roleMask = LDB.Cfg.Get("fx_role_mask", 0).ToInteger();
            if (roleMask == 0)
            {
                roleMask = DB.Cfg.Get("fx_role_mask", 0);
                LDB.Cfg.Set("fx_role_mask", roleMask);
            }
        }

        /// <summary>
        /// 读取分销手机号
        /// </summary>
        public static void loadNickNo()
        {
            // An empty local value triggers a DB.Cfg read and caches the result locally, even when
            // that result is also empty.
            nickNo = LDB.Cfg.Get("fx_nick_no", string.Empty).ToString();
            if (nickNo.Length == 0)
            {
                nickNo = DB.Cfg.Get("fx_nick_no", string.Empty);
                LDB.Cfg.Set("fx_nick_no", nickNo);
            }
        }

        /// <summary>
        /// 新增完下级分销商之后刷新
        /// </summary>
        /// <param name="addRoleType"></param>
        public static void addRole(int addRoleType)
        {
            // The backend returns the updated mask, which replaces both the local config copy and
            // the in-memory copy.
            int role = DB.Call("fenxiao.account.Account.addRole", addRoleType).ToInteger();
            LDB.Cfg.Set("fx_role_mask", role);
            FxUtils.roleMask = role;
        }

        /// <summary>
        /// 价格规则校验
        /// </summary>
        /// <param name="pars"></param>
        /// <param name="canBeNull"></param>
        /// <returns></returns>
        public static string checkFenxiaoPriceInfo(Dictionary<string, object> pars, bool canBeNull = true)
        {
            // Levels 1 to 5 are checked in turn, and the first failure returns its message. A
            // level is skipped only when its edit_lvN key exists and is false.
            for (int i = 1; i <= 5; i++)
            {
                if (!pars.ContainsKey("edit_lv" + i) || pars["edit_lv" + i].ToBool())
                {
                    bool is_base_price = pars["is_base_price_lv" + i].ToBool();
                    bool is_fixed_price = pars["is_fixed_price_lv" + i].ToBool();
                    if (!is_base_price && !is_fixed_price)
                    {
                        return i + "级分销价—基础价或固定价至少选择一个";
                    }

                    // Example: "12.5" and "-3" match RGX_2_DECIMAL and "1.234" does not. An empty
                    // value becomes 0 when canBeNull is true; when canBeNull is false, an empty
                    // value fails the regex and returns the error.
                    var add_price = pars["add_price_lv" + i].ToString();
                    if (string.IsNullOrEmpty(add_price) && canBeNull)
                    {
                        pars["add_price_lv" + i] = 0;
                    }
                    else if (!Regex.IsMatch(add_price, RGX_2_DECIMAL))
                    {
                        return "请正确填写" + i + "级分销价—固定加价(小数点后保留两位)";
                    }

                    var base_price = pars["base_price_dis_lv" + i].ToString();
                    // RGX_LIMIT_2_DECIMAL accepts 0 to 2 with at most two decimals and needs a
                    // non-zero digit: "0.85" and "2.00" pass, while "0", "2.5" and "1.234" fail.
                    // An empty discount defaults to 1 when nulls are allowed or that price type is
                    // not selected.
                    if (string.IsNullOrEmpty(base_price) && (canBeNull || !is_base_price))
                    {
                        pars["base_price_dis_lv" + i] = 1;
                    }
                    else if (!Regex.IsMatch(base_price, RGX_LIMIT_2_DECIMAL))
                    {
                        return "请正确填写" + i + "级分销价—基础价折扣(0~2之间的小数，小数点后保留两位)";
                    }

                    var fixed_price = pars["fixed_price_pct_lv" + i].ToString();
                    if (string.IsNullOrEmpty(fixed_price) && (canBeNull || !is_fixed_price))
                    {
                        pars["fixed_price_pct_lv" + i] = 1;
                    }
                    else if (!Regex.IsMatch(fixed_price, RGX_LIMIT_2_DECIMAL))
                    {
                        return "请正确填写" + i + "级分销价—固定价折扣(0~2之间的小数，小数点后保留两位)";
                    }
                }
            }
            // "succ" is the success marker that callers compare against. Any other string is a
            // user-facing error, and pars may have had empty prices replaced by defaults.
            return "succ";
        }

        public static bool isFx(int platformId)
        {
            // Both the online distribution platform id and its negative offline counterpart count
            // as distribution.
            return platformId == FxUtils.platformId || platformId == offlinePlatformId;
        }

        /// <summary>
        /// 是否极速供销商
        /// </summary>
        /// <returns></returns>
        public static bool isFxTopSpeed(int authMode)
        {
            // Auth modes 2 and 3 both count as top-speed.
            return authMode == 2 || authMode == 3;
        }

        /// <summary>
        /// 公共判断是否可以设置滞销机制菜单
        /// </summary>
        /// <returns></returns>
        public static bool isCanSetLeftOverGoods() {
            // loadRole refreshes nickNo and roleMask first, so all three conditions use current
            // config.
            loadRole();
            var isNickNoStatus = !string.IsNullOrEmpty(nickNo);
            // Bit 1 (the lowest bit) of the role mask must be set.
            var isRoleMaskGYStatus = (roleMask & 1) != 0;
            var hasSetPriceRuleStatus = hasSetPriceRule();
            return isNickNoStatus && isRoleMaskGYStatus && hasSetPriceRuleStatus;
        }

        //分销价格规则是否设置
        public static bool hasSetPriceRule()
        {
            bool has = false;
            // Either origin being non-zero counts as a configured price rule.
            int base_price_origin = DB.Cfg.Get("fx_base_price_origin", 0);
            int fixed_price_origin = DB.Cfg.Get("fx_fixed_price_origin", 0);
            if (base_price_origin != 0 || fixed_price_origin != 0)
            {
                has = true;
            }
            else
            {
                has = false;
            }
            return has;
        }

        //设置提示弹窗
        public static bool hasArriveTimeToAlert()
        {
            // The stored time marks when the next prompt is due, and the count records how many
            // prompts have been shown.
            var windowTime = LDB.Cfg.Get("fx_has_no_mobile_alert_window", string.Empty);
            var windowCount = LDB.Cfg.Get("fx_has_no_mobile_alert_count", 0);
            var now = DateTime.Now;
            var windowTimeValue = DateTime.Now;
            // On the first ever call, the prompt shows immediately and the next one is scheduled
            // one day later, with the count set to 1.
            if (string.IsNullOrEmpty(windowTime))
            {
                windowTimeValue = now.AddDays(1);
                LDB.Cfg.Set("fx_has_no_mobile_alert_window", windowTimeValue.ToString());
                LDB.Cfg.Set("fx_has_no_mobile_alert_count", ++windowCount);
                return true;
            }
            else
            {
                // Once the due time has passed, the gap grows with the count: with the count at 1
                // it becomes 7 days and then the count is 2, and after that it is 15 days each
                // time. The 3-day gap is only used if a time is stored while the count is still 0.
                if (DateTime.Parse(windowTime).CompareTo(now) < 0)
                {
                    if (windowCount == 0)
                    {
                        windowTimeValue = now.AddDays(3);
                    }
                    else if (windowCount == 1)
                    {
                        windowTimeValue = now.AddDays(7);
                    }
                    else
                    {
                        windowTimeValue = now.AddDays(15);
                    }
                    // The time is saved with DateTime.ToString and read back with DateTime.Parse,
                    // so both rely on the same current culture.
                    LDB.Cfg.Set("fx_has_no_mobile_alert_window", windowTimeValue.ToString());
                    LDB.Cfg.Set("fx_has_no_mobile_alert_count", ++windowCount);
                    return true;
                }
            }
            return false;
        }

        public static bool hasMobile()
        {
            // A null or empty mobile number from the backend counts as having no mobile.
            var mobile = (string)DB.Call("fenxiao.account.Account.getBusinessMerchantMobile");
            return !string.IsNullOrEmpty(mobile);
        }

        /// <summary>
        /// 急速供销商销售隔离背景，第一次点击读取的时候，读取一次交易平台信息
        /// </summary>
        public static void firstLoadGxMarketingClass()
        {
            // The shared DB.Cfg flag makes the backend load run only once, and it stays done even
            // when a later session calls this again.
            var flag = DB.Cfg.Get("gx_first_load_marketing_class", false);
            if (!flag)
            {
                DB.Call("fenxiao.account.Account.firstLoadMarketingClass");
                DB.Cfg.Set("gx_first_load_marketing_class", true);
            }
        }

    }
}
