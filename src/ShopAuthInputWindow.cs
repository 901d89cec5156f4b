/*
 * Shows a dialog for viewing and editing the authorization credentials of one shop. OnLoad reads
 * the shop row and its stored auth JSON through DB and fills four edits: account, app key, app
 * secret and session key. It then switches on platform_id, and for some platforms on
 * sub_platform_id, to set each edit's hint text and lock the edits that platform does not use. An
 * unlisted platform closes the dialog. The save handler reads the four edits back and writes them
 * with one of two DB calls, chosen by the same platform pair that OnLoad gives its EDI layout.
 * shopInfo is the state the two share, so OnLoad must have loaded it before a save can do
 * anything.
 */
using System;
using System.Collections.Generic;
using Htmlayout;

using LorreZo.Model;

namespace LorreZo.Control {
    /// <summary>
    /// 浏览器店铺授权配置框
    /// </summary>
    [Window(View = "setting/shop/app_input.html",
        Title = "店铺授权信息",
        Style = Style.WS_VISIBLE | Style.WS_THICKFRAME,
        Width = 400,
        Height = 300)]
    class ShopAuthInputWindow : BaseWindow<int> {
        /// <summary>
        /// Row returned by setting.Shop.get for args. It is read for shop_name, account_nick,
        /// platform_id and sub_platform_id. It stays null when that query throws in OnLoad, and
        /// OnClickSaveBtn checks for exactly that before saving.
        /// </summary>
        private Row shopInfo;

        /// <summary>
        /// Empty: all loading happens in OnLoad, so shopInfo is null until that runs.
        /// </summary>
        public ShopAuthInputWindow() {
        }

        /// <summary>
        /// Loads in a fixed order: the shop row, then the name and account, then the saved
        /// credentials, then the per-platform hints and read-only states. Values are placed before
        /// the switch, so an edit the switch later locks still shows the stored value. The save
        /// handler then sends that value back unchanged. The switch touches only hints and states,
        /// never values, so reordering it above the fill would not change what the edits contain.
        /// </summary>
        protected override void OnLoad() {
            try {
                // args is passed through unchanged as the query argument. The same value goes to
                // getAuth and to both save calls, so every DB call in this window receives the
                // same argument.
                shopInfo = DB.Row("setting.Shop.get", args);
            } catch (DbException e) {
                // After this failure the dialog stays open with no values filled and shopInfo
                // still null. No EndDialog is called here, unlike the getAuth failure below, and
                // the save button then returns without writing.
                ShowException(e);
                return;
            }
            // Shop name and account nick come straight from the row columns. They are set before
            // any platform check, so even a shop whose platform is unsupported has them filled
            // just before the dialog ends.
            Q("#txt_shopname").SetValue(shopInfo["shop_name"], true);
            Q("#edt_account").SetValue(shopInfo["account_nick"], true);
            string authJSON;
            try {
                // The cast accepts only a string or null from DB.Call. A null or empty result is
                // treated below as no stored credentials.
                authJSON = (string)DB.Call("setting.Shop.getAuth", args);
            } catch (DbException e) {
                ShowException(e);
                // A failed credential read closes the dialog with result 1, the same value the
                // save handler ends with.
                EndDialog(1);
                return;
            }
            // A null or empty string means nothing is stored yet. The three credential edits then
            // keep whatever the view puts in them, and only the hints set below tell the user what
            // to type.
            if (!string.IsNullOrEmpty(authJSON)) {
                // The cast throws InvalidCastException if Decode returns a non-null object that
                // does not implement IDictionary<string, object>. A top-level JSON value must
                // therefore decode to a dictionary for this path to work.
                IDictionary<string, object> auth = (IDictionary<string, object>)CommonUtil.JSON.Decode(authJSON);
                // A null decode result leaves the credential edits unfilled, the same outcome as
                // an empty string.
                if (auth != null) {
                    // The keys key, secret and session must all be present: the IDictionary
                    // indexer throws KeyNotFoundException for a missing key rather than returning
                    // null. The JSON names map to the edits as key to app key, secret to app
                    // secret and session to session key, and the save handler passes them back in
                    // that same order.
                    Q("#edt_appkey").SetValue(auth["key"], true);
                    Q("#edt_appsecret").SetValue(auth["secret"], true);
                    Q("#edt_sessionkey").SetValue(auth["session"], true);
                }
            }
            // Picks the layout by platform_id. The unboxing cast needs the column to hold a boxed
            // int; a long or decimal there throws InvalidCastException. Each case only sets hint
            // text through the Htmlayout novalue attribute and adds the read-only state. No case
            // clears read-only, so an edit not locked here keeps the state the view gave it. For
            // example, platform_id 8 shows merchant ID and merchant Key hints and locks the app
            // key and session key edits.
            switch ((int)shopInfo["platform_id"]) {
                case 3:
                    // Platform 3 is split further by sub_platform_id, read with the same int cast.
                    // Only sub-platform 7 gets a layout of its own.
                    switch ((int)shopInfo["sub_platform_id"]) { // 子平台 Type
                        // For 3/7 the edits take supplier name, account and password hints, and
                        // the session key loses its hint and is locked. This pair is the one the
                        // save handler routes to setEDIAuth, so the two checks must be changed
                        // together.
                        case 7: // E电通,EDI
                            Q("#edt_account").SetAttr("novalue", "供货商名称", true);
                            Q("#edt_appkey").SetAttr("novalue", "账号", true);
                            Q("#edt_appsecret").SetAttr("novalue", "密码", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        // Any other sub-platform of 3 leaves only the app secret editable, with a
                        // "seesion" hint, and locks account, app key and session key. Example:
                        // platform 3 with sub-platform 2 lands here, and its save goes through
                        // setAuth.
                        default:
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appsecret").SetAttr("novalue", "seesion", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                    }
                    break;
                // Platform 5 sets hints on account, app key and session key. It locks app secret
                // without touching that edit's hint, so that edit shows whatever novalue the view
                // defines.
                case 5:
                    Q("#edt_account").SetAttr("novalue", "卖家编号,商城编号", true);
                    Q("#edt_appkey").SetAttr("novalue", "AWS 访问键编号", true);
                    Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetAttr("novalue", "密钥", true);
                    break;
                case 8:
                    Q("#edt_account").SetAttr("novalue", "商家ID", true);
                    Q("#edt_appkey").SetAttr("novalue", "无", true);
                    Q("#edt_appsecret").SetAttr("novalue", "商家Key", true);
                    Q("#edt_sessionkey").SetAttr("novalue", "无", true);
                    // Platform 8 locks the app key and session key, whose hints read none, and
                    // leaves account and app secret for input.
                    Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                // Platform 10 locks the account with an empty hint and uses app key as user name,
                // app secret as password and session key as the API URL.
                case 10:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "用户名", true);
                    Q("#edt_appsecret").SetAttr("novalue", "密码", true);
                    Q("#edt_sessionkey").SetAttr("novalue", "API URL", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                // Platform 14 keeps the account editable for a supplier id and locks only the
                // session key.
                case 14:
                    Q("#edt_account").SetAttr("novalue", "供应商Id", true);
                    Q("#edt_appkey").SetAttr("novalue", "ID", true);
                    Q("#edt_appsecret").SetAttr("novalue", "source", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                // Platform 16 locks the account and leaves three credential edits open, with the
                // session key used for a sign value.
                case 16:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "Client_ID", true);
                    Q("#edt_appsecret").SetAttr("novalue", "client_key", true);
                    Q("#edt_sessionkey").SetAttr("novalue", "sign", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                // Platforms 17, 23, 26, 27, 34, 35, 36, 39, 46, 48, 56, 57, 63, 64, 65, 67, 68, 74
                // and 80 share one shape. Account and session key are locked with empty hints, and
                // app key and app secret stay editable under that platform's credential names.
                // Only the hint strings differ between these cases.
                case 17:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "AppID", true);
                    Q("#edt_appsecret").SetAttr("novalue", "AppSecret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 19:
                    // Platform 19 uses the account for an optional merchant domain, left blank
                    // when there is none, and the session key for an authorization secret.
                    Q("#edt_account").SetAttr("novalue", "商家域名（无域名则不填）如:www.xx.com", true);
                    Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetAttr("novalue", "授权秘钥", true);
                    // This second novalue on #edt_appkey replaces the empty hint set three lines
                    // above, so the app key shows the POS store id hint. App secret is the only
                    // edit locked for this platform.
                    Q("#edt_appkey").SetAttr("novalue", "POS 门店ID(非POS店铺不填)", true);
                    Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 23:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "API URL", true);
                    Q("#edt_appsecret").SetAttr("novalue", "商家token", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                // Platforms 24, 29, 37, 66, 86 and 99 leave only the session key editable and lock
                // account, app key and app secret, each with an empty hint.
                case 24:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetAttr("novalue", "商家token", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                // Platforms 10, 16, 25, 33, 62, 73, 77, 108 and 112 lock only the account and
                // leave app key, app secret and session key editable, each with its own hint.
                case 25:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "应用Key值", true);
                    Q("#edt_appsecret").SetAttr("novalue", "应用密码", true);
                    Q("#edt_sessionkey").SetAttr("novalue", "授权码", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 26:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "merchantId", true);
                    Q("#edt_appsecret").SetAttr("novalue", "secret?key", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 27:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "Appkey", true);
                    Q("#edt_appsecret").SetAttr("novalue", "AppSecret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 29:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetAttr("novalue", "商户key", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 30:
                    // Platform 30 uses the account edit as an environment switch, as its hint
                    // states: blank selects the test environment and 1 selects production. The
                    // session key is locked.
                    Q("#edt_account").SetAttr("novalue", "此处不填为测试环境，填1为正式环境", true);
                    Q("#edt_appkey").SetAttr("novalue", "APP ID", true);
                    Q("#edt_appsecret").SetAttr("novalue", "APP KEY ", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 33:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "登录百度MALL的用户名称", true);
                    Q("#edt_appsecret").SetAttr("novalue", "登录百度MALL的用户密码", true);
                    Q("#edt_sessionkey").SetAttr("novalue", "API接口名称token", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 34:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "vendor_key", true);
                    Q("#edt_appsecret").SetAttr("novalue", "secret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 35:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "AppKey", true);
                    Q("#edt_appsecret").SetAttr("novalue", "secret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 36:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "商户编号", true);
                    Q("#edt_appsecret").SetAttr("novalue", "商户秘钥", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 37:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetAttr("novalue", "商家token", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 39:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "接入码", true);
                    Q("#edt_appsecret").SetAttr("novalue", "Secret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 46:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "appKey", true);
                    Q("#edt_appsecret").SetAttr("novalue", "appSecret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 48:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "appKey", true);
                    Q("#edt_appsecret").SetAttr("novalue", "token", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 55:
                    // Platform 55 takes a login name in the account and a token in the session
                    // key, locking the two middle edits. Platform 98 has the same shape with a
                    // shop ID and a session.
                    Q("#edt_account").SetAttr("novalue", "loginName登录账号", true);
                    Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetAttr("novalue", "Token", true);
                    Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 56:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "app-id", true);
                    Q("#edt_appsecret").SetAttr("novalue", "app-secret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 57:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "app-key", true);
                    Q("#edt_appsecret").SetAttr("novalue", "app-secret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 58:
                    // Platform 58 reads sub_platform_id, but sub-platform 1 and the default branch
                    // set the same hints and states. Every sub-platform of 58 therefore gets the
                    // single editable app secret edit, the same layout as the default branch under
                    // platform 3.
                    switch ((int)shopInfo["sub_platform_id"]) { // 子平台 Type
                        case 1: // 百城
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appsecret").SetAttr("novalue", "seesion", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        default:
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appsecret").SetAttr("novalue", "seesion", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                    }
                    break;
                case 62:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "partnerId-合作伙伴唯一标识", true);
                    Q("#edt_appsecret").SetAttr("novalue", "key", true);
                    Q("#edt_sessionkey").SetAttr("novalue", "卖家id", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 63:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "api_key", true);
                    Q("#edt_appsecret").SetAttr("novalue", "api_secret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 64:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "APP ID", true);
                    Q("#edt_appsecret").SetAttr("novalue", "privateKey私钥", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 65:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "key私钥", true);
                    Q("#edt_appsecret").SetAttr("novalue", "Partener", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 66:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetAttr("novalue", "supplier_id", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 67:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "app_key", true);
                    Q("#edt_appsecret").SetAttr("novalue", "app_secret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 68:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "appId", true);
                    Q("#edt_appsecret").SetAttr("novalue", "appkey", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 70:
                    // Platform 70 locks account, app key and app secret, and leaves the session
                    // key editable with an empty hint, so that edit carries no hint text.
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 72:
                    // Platforms 72 and 96 set a hint on all four edits and lock none, so every
                    // edit is open for input.
                    Q("#edt_account").SetAttr("novalue", "商户后台的米聊账号", true);
                    Q("#edt_appkey").SetAttr("novalue", "签名密钥（key）", true);
                    Q("#edt_appsecret").SetAttr("novalue", "加密密钥（aes_key）", true);
                    Q("#edt_sessionkey").SetAttr("novalue", "商户ID(partner_id)", true);
                    break;
                case 73:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "appkey", true);
                    Q("#edt_appsecret").SetAttr("novalue", "secret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", "token", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 74:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "店铺编号", true);
                    Q("#edt_appsecret").SetAttr("novalue", "密钥", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 77:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "申请Key", true);
                    Q("#edt_appsecret").SetAttr("novalue", "MD5 Key", true);
                    Q("#edt_sessionkey").SetAttr("novalue", "供应商/店铺标识", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 80:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "appkey", true);
                    Q("#edt_appsecret").SetAttr("novalue", "appSecret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 86:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetAttr("novalue", "merchantkey", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 87:
                    // Platform 87 uses the account and app key edits for a supplier id and a
                    // warehouse code, and locks the other two.
                    Q("#edt_account").SetAttr("novalue", "平台供应商ID", true);
                    Q("#edt_appkey").SetAttr("novalue", "平台仓库编码", true);
                    Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 96:
                    Q("#edt_account").SetAttr("novalue", "仓库编码", true);
                    Q("#edt_appkey").SetAttr("novalue", "AppID", true);
                    Q("#edt_appsecret").SetAttr("novalue", "Token", true);
                    Q("#edt_sessionkey").SetAttr("novalue", "AppSystem", true);
                    break;
                case 97:
                    // Platform 97 leaves account, app key and app secret open and locks the
                    // session key, the same shape as platforms 14 and 30.
                    Q("#edt_account").SetAttr("novalue", "平台店铺号", true);
                    Q("#edt_appkey").SetAttr("novalue", "appkey", true);
                    Q("#edt_appsecret").SetAttr("novalue", "appsecret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 98:
                    Q("#edt_account").SetAttr("novalue", "平台店铺ID", true);
                    Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetAttr("novalue", "session", true);
                    Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 99:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                    Q("#edt_sessionkey").SetAttr("novalue", "Token", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 103:
                    // Between sub-platform 1 and the rest, platform 103 differs only in the
                    // account hint. In both branches the account is the only editable edit.
                    switch ((int)shopInfo["sub_platform_id"]) { // 子平台 Type
                        case 1: // 美团外卖
                            Q("#edt_account").SetAttr("novalue", "APP_POI_CODE", true);
                            Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        default:
                            Q("#edt_account").SetAttr("novalue", "美团平台商家ID", true);
                            Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                    }
                    break;
                case 105:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "app_key", true);
                    Q("#edt_appsecret").SetAttr("novalue", "app_secret", true);
                    // Platform 105 sets no session key hint, so that edit keeps the view's novalue
                    // while being locked.
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 108:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "appId", true);
                    Q("#edt_appsecret").SetAttr("novalue", "appSecret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", "dataKey", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 112:
                    Q("#edt_account").SetAttr("novalue", string.Empty, true);
                    Q("#edt_appkey").SetAttr("novalue", "appkey", true);
                    Q("#edt_appsecret").SetAttr("novalue", "appsecret", true);
                    Q("#edt_sessionkey").SetAttr("novalue", "token", true);
                    Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                    break;
                case 126:
                    // Platform 126 has the largest sub-switch. Its default branch clears every
                    // hint and locks account and session key, so an unlisted sub-platform still
                    // opens with app key and app secret editable but without hint text.
                    switch ((int)shopInfo["sub_platform_id"]) {
                        case 1: // JOS
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", "app_key", true);
                            Q("#edt_appsecret").SetAttr("novalue", "app_secret", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 4:
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", "partner_id", true);
                            Q("#edt_appsecret").SetAttr("novalue", "partner_key", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 6: // 德邦
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", "key", true);
                            Q("#edt_appsecret").SetAttr("novalue", "partner", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 8: // 云栈-百世快递
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", "app_key", true);
                            Q("#edt_appsecret").SetAttr("novalue", "app_secret", true);
                            // Sub-platform 8 keeps the session key open for an order type value,
                            // alongside app key and app secret.
                            Q("#edt_sessionkey").SetAttr("novalue", "订单类型", true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 10: // E邮宝
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", "username", true);
                            Q("#edt_appsecret").SetAttr("novalue", "密码", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 11: // EDI
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                            // Sub-platforms 11 and 13 leave only the session key open, for an auth
                            // code and a supplier code respectively.
                            Q("#edt_sessionkey").SetAttr("novalue", "auth_code", true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 12:
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", "appKey", true);
                            Q("#edt_appsecret").SetAttr("novalue", "appSecret", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 13:
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                            Q("#edt_sessionkey").SetAttr("novalue", "supplierCode", true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_appkey").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_appsecret").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 15:
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", "appKey", true);
                            Q("#edt_appsecret").SetAttr("novalue", "secret", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 16:
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", "tpid", true);
                            Q("#edt_appsecret").SetAttr("novalue", "privateKey", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 19:
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", "APP_ID", true);
                            Q("#edt_appsecret").SetAttr("novalue", "SECRET_KEY", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 20:
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", "商家ID", true);
                            Q("#edt_appsecret").SetAttr("novalue", "接入码", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 21:
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", "appId", true);
                            Q("#edt_appsecret").SetAttr("novalue", "appsecret", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 25:
                            // Sub-platform 25 is the only branch under 126 that leaves the account
                            // editable, for a platform account. Branch 26 instead opens the
                            // session key for a warehouse code.
                            Q("#edt_account").SetAttr("novalue", "平台账号", true);
                            Q("#edt_appkey").SetAttr("novalue", "AppKey", true);
                            Q("#edt_appsecret").SetAttr("novalue", "AppSecret", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 26:
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", "app key", true);
                            Q("#edt_appsecret").SetAttr("novalue", "app secret", true);
                            Q("#edt_sessionkey").SetAttr("novalue", "仓库代码", true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        case 27:
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", "appId", true);
                            Q("#edt_appsecret").SetAttr("novalue", "app_secret", true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                        default:
                            Q("#edt_account").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_appsecret").SetAttr("novalue", string.Empty, true);
                            Q("#edt_sessionkey").SetAttr("novalue", string.Empty, true);
                            Q("#edt_account").SetState(ElementState.STATE_READONLY, 0, true);
                            Q("#edt_sessionkey").SetState(ElementState.STATE_READONLY, 0, true);
                            break;
                    }
                    break;
                default:
                    // Any platform_id not listed above ends up here, including one whose row was
                    // filled normally. The alert reports the platform as unsupported.
                    Alert("平台不支持", false, "示例管理系统旗舰版");
                    // Result 2 is used only for this case, distinct from the 1 returned for a save
                    // or for a failed credential read.
                    EndDialog(2);
                    break;
            }

        }

        /// <summary>
        /// Runs when #btn_save is clicked. It reads the four edits as they stand, locked ones
        /// included, writes them and closes with result 1. Locked edits therefore resend the values
        /// loaded from the stored JSON, or the view's defaults when none were stored.
        /// </summary>
        [Click("#btn_save")]
        void OnClickSaveBtn() {
            // shopInfo is null when OnLoad's first query failed. Returning here keeps the dialog
            // open and writes nothing, since platform_id cannot be read.
            if (shopInfo == null) {
                return;
            }
            // StringValue is read from every edit whatever its read-only state. The platform
            // layout only guides input and does not filter what is saved.
            string account = Q("#edt_account").StringValue;
            string appKey = Q("#edt_appkey").StringValue;
            string appSecret = Q("#edt_appsecret").StringValue;
            string session = Q("#edt_sessionkey").StringValue;
            // These casts repeat OnLoad's unboxing of the same row, so the routing here sees the
            // same ids the layout was built from.
            int platform_id = (int)shopInfo["platform_id"];
            int sub_platform_id = (int)shopInfo["sub_platform_id"];
            // Only platform 3 with sub-platform 7 goes to setEDIAuth, matching the EDI layout in
            // OnLoad. For example, platform 3 with sub-platform 1, or platform 126 with
            // sub-platform 11, goes to setAuth.
            if (platform_id == 3 && sub_platform_id == 7) {
                // Both calls take args first, then account, app key, app secret and session in
                // that order. EndDialog below is reached only when the chosen call returns
                // normally.
                DB.Call("setting.Shop.setEDIAuth", args, account, appKey, appSecret, session);
            } else {
                DB.Call("setting.Shop.setAuth", args, account, appKey, appSecret, session);
            }
            // Result 1 reports a completed save to whatever opened the dialog.
            EndDialog(1);
        }

    }
}
