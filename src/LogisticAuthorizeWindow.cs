/*
 * Builds and runs a dialog where the user edits one logistics company's authorization parameters
 * and saves them as JSON. On load it fetches a parameter template through DB.Call, and
 * AuthUiBuilder renders widgets into #logistics_auther_info and fills four static maps. Rows are
 * then disabled or hidden according to prior use, platform values and the current selections.
 * Selection handlers keep dependent rows visible or editable as values change, and toLinkage
 * re-runs AuthUiBuilder's linkage rules over the shared maps. On save the [field] values are
 * collected and checked, written back into args["authorize_info"], passed to a server check, and
 * the dialog ends with 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [WindowAttribute(View = "setting/logistics/logistics_authorize.html", Style = Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX, Title = "物流授权", Width = 1000, Height = 600)]
    class LogisticAuthorizeWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// AuthUiBuilder.build fills these static maps, and the linkage and save handlers read
        /// them. OnLoad clears them first so that entries from an earlier instance of the window do
        /// not carry over.
        /// </summary>
        public static Dictionary<string, Element> handleMap = new Dictionary<string, Element>();
        public static Dictionary<string, Dictionary<BeLinkagedNode, LinkageNode>> eventMap = new Dictionary<string, Dictionary<BeLinkagedNode, LinkageNode>>();
        /// <summary>
        /// Verification rules read at save time, by key. A null value means the key needs no check,
        /// and the failure message is looked up in errorMsgMap under the same key.
        /// </summary>
        public static Dictionary<string, LinkageNode> verificationMap = new Dictionary<string, LinkageNode>();
        //错误提示信息
        public static Dictionary<string, string> errorMsgMap = new Dictionary<string, string>();
        /// <summary>
        /// Template JSON that decodes to a list of parameter descriptors. It is used to build the
        /// UI and, at save time, to find the items marked shop_type. "[]" stands for an empty list.
        /// </summary>
        public static string authTemplate = "[]";

        protected override void OnLoad()
        {
            // logistics_type and ebill_api are read with direct casts, while service_type falls
            // back to 0 when absent.
            int logisticsType = (int)args["logistics_type"];
            int ebillTpl = (int)args["ebill_api"];
            int serviceType = (int)args.GetValue("service_type", 0);
            // The maps must be cleared before build runs, because they are static and outlive a
            // single window.
            handleMap.Clear();
            eventMap.Clear();
            verificationMap.Clear();
            errorMsgMap.Clear();
            // The template is fetched from the server for this ebill_api and logistics_type. An
            // empty result skips building the auth panel, so the field queries below find no
            // widgets.
            authTemplate = (string)DB.Call("setting.Logistics.getAuthParamTemplate", ebillTpl, logisticsType);  //接口拉取保存至模板里
            if (!string.IsNullOrEmpty(authTemplate))
            {
                var container = Q("#logistics_auther_info");
                var authorizeInfo = (IDictionary<string, object>)JSON.SafeDecode((string)args["authorize_info"]);  //已授权信息
                // A local auth_json in args replaces the fetched template, but only when the
                // fetched one was non-empty. The value kept here is also what OnClickSave decodes
                // later.
                authTemplate = (string)args.GetValue("auth_json", authTemplate);  //本地拼多多认证JSON文件
                AuthUiBuilder.build(container, authTemplate, authorizeInfo, handleMap, eventMap, verificationMap, errorMsgMap, ebillTpl, !args.ContainsKey("auth_json"), serviceType);
            }

            int logisticsId = (int)args["logistics_id"];
            // Only an existing record (positive id) is checked for prior use, so a new record
            // keeps every row editable.
            if (logisticsId > 0)
            {
                // 从设置中心打开, 对已使用过的物流公司禁止修改附加参数
                bool ebillLogisticsUsed = (bool)DB.Call("setting.Logistics.ebillLogisticsUsed", logisticsId);
                if (ebillLogisticsUsed)
                {
                    var container = Q("#logistics_auther_info");
                    // SetState takes the bits to set first and the bits to clear second, so this
                    // disables every top-level row of the panel.
                    A("#logistics_auther_info > div").ForEach(e => e.SetState(ElementState.STATE_DISABLED, 0));

                    // 快递100打印数据格式是例外
                    var print_data = Q("#logistics_auther_info div widget[field=print_data]");
                    if (print_data != null)
                    {
                        // With a print_data widget present, the container itself is re-enabled,
                        // while its rows stay disabled unless the branch below applies.
                        container.SetState(0, ElementState.STATE_DISABLED);  // 取消认证面板的禁用状态
                        var shop_widget = Q("#logistics_auther_info div widget[field=shop_id]");
                        // If a shop_id widget also exists, every direct div row is re-enabled, and
                        // then only the shop_id widget is disabled again.
                        if (shop_widget != null)
                        {
                            // 拼多多需要设置拼多多店铺
                            container.ForEach(e => e.SetState(0, ElementState.STATE_DISABLED), ":root > div ");
                            Q("#logistics_auther_info div widget[field=shop_id]").SetState(ElementState.STATE_DISABLED, 0);
                        }
                    }

                    // Runs last, so any widget carrying a prohibit attribute ends with its parent
                    // row enabled, whatever the steps above did.
                    A("#logistics_auther_info > div > widget").FindAll(e => e.AttrExists("prohibit")).ForEach(e => e.Parent.SetState(0, ElementState.STATE_DISABLED));
                }
            }

            // Runs after the disabling steps and applies each selection-dependent show/hide rule
            // once for the loaded values. The change handlers otherwise fire only on user edits.
            hideSomeLabel();
            // 代销仓: customer_code 直营仓: exp_branch_code
            if (ebillTpl == 26)
            {
                // For ebill_api 26 the retail_or_chain row is hidden. Its value also picks a
                // second row to hide: 1 hides customer_code, and any other value hides
                // exp_branch_code.
                var retailOrChainStatus = Q("[field = 'retail_or_chain']");
                if (retailOrChainStatus != null)
                {
                    Q("[field = 'retail_or_chain']").Parent.SetStyleAttr("display", "none");
                    if (retailOrChainStatus.Value.ToInteger() == 1 ) //  代销仓: customer_code
                    {
                        Q("[field = 'customer_code']").Parent.SetStyleAttr("display", "none");
                    }
                    else
                    {
                        Q("[field = 'exp_branch_code']").Parent.SetStyleAttr("display", "none");
                    }
                }
            }
        }

        // 隐藏启用状态是否开启的显示文案
        void hideSomeLabel()
        {
            ChangeShop(Q("[field='shop_id']"));
            ChangeDeliveryType(Q("[field='delivery_type']"));
            ChangeInsuresType(Q("[field='insures_type']"));
            ChangeSFBrandCode(Q("[field='brand_code']"));
            ChangeTransmitGoods(Q("[field='transmit_goods']"));
        }

        // 联动控件监听
        [SelectChanged("[linkage='linkage']"), EditValueChanged("[linkage='linkage']")]
        void toLinkage(Element e)
        {
            // Re-evaluates the linkage rules over the shared static maps whenever any linked
            // widget changes. Which element fired does not matter.
            AuthUiBuilder.toLinkage(0, 30, handleMap, eventMap, verificationMap, errorMsgMap);
        }

        [SelectChanged("[field='brand_code']")]
        void ChangeSFBrandCode(Element e)
        {
            // Null arrives when hideSomeLabel finds no brand_code widget.
            if (e == null)
            {
                return;
            }
            var api = (int)args["ebill_api"];
            var logisticsType = (int)args["logistics_type"];
            // The two api/type pairs use different field names: hyphenated product_code-SF/-FOP in
            // this branch, underscored product_code_SF/_FOP/_FW in the next one. Any brand other
            // than SF shows the FOP product row here.
            if (api == 27 && logisticsType == 8)
            {
                switch (e.StringValue)
                {
                    case "SF":
                        Q("[field = 'product_code-SF']").Parent.SetStyleAttr("display", "block");
                        Q("[field = 'product_code-FOP']").Parent.SetStyleAttr("display", "none");
                        break;
                    default:
                        Q("[field = 'product_code-FOP']").Parent.SetStyleAttr("display", "block");
                        Q("[field = 'product_code-SF']").Parent.SetStyleAttr("display", "none");
                        break;
                }
            }
            else if (api == 2 && logisticsType == 8)
            {
                // Each known brand sets the dimension and weight controls, shows at most one
                // product_code row (none for "none"), and then filters the prefixed fields with
                // SfHideManage. Unknown brands change nothing. Example: FOP forces transmit_lwh to
                // 1, locks it, and hides transmit_weight.
                switch (e.StringValue)
                {
                    case "none":
                        setLwhValueAndEditStatus(0, true, false);
                        Q("[field = 'product_code_SF']").Parent.SetStyleAttr("display", "none");
                        Q("[field = 'product_code_FOP']").Parent.SetStyleAttr("display", "none");
                        Q("[field = 'product_code_FW']").Parent.SetStyleAttr("display", "none");
                        SfHideManage(e.StringValue);
                        break;
                    case "SF":
                        setLwhValueAndEditStatus(0, true, true);
                        Q("[field = 'product_code_SF']").Parent.SetStyleAttr("display", "block");
                        Q("[field = 'product_code_FOP']").Parent.SetStyleAttr("display", "none");
                        Q("[field = 'product_code_FW']").Parent.SetStyleAttr("display", "none");
                        SfHideManage(e.StringValue);
                        break;
                    case "FOP":
                        setLwhValueAndEditStatus(1, false, false);
                        Q("[field = 'product_code_SF']").Parent.SetStyleAttr("display", "none");
                        Q("[field = 'product_code_FOP']").Parent.SetStyleAttr("display", "block");
                        Q("[field = 'product_code_FW']").Parent.SetStyleAttr("display", "none");
                        SfHideManage(e.StringValue);
                        break;
                    case "FW":
                        setLwhValueAndEditStatus(0, true, false);
                        Q("[field = 'product_code_SF']").Parent.SetStyleAttr("display", "none");
                        Q("[field = 'product_code_FOP']").Parent.SetStyleAttr("display", "none");
                        Q("[field = 'product_code_FW']").Parent.SetStyleAttr("display", "block");
                        SfHideManage(e.StringValue);
                        break;
                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// When canEdit is true, transmit_lwh is only enabled and keeps its current value; value is
        /// written only in the locked case. showWeight toggles both the transmit_weight element and
        /// its parent row. Each part is skipped when its widget is absent.
        /// </summary>
        void setLwhValueAndEditStatus(int value, bool canEdit, bool showWeight)
        {
            var SF_transmit_lwh = Q("[field = 'transmit_lwh']");
            if (SF_transmit_lwh != null)
            {
                if (canEdit)
                {
                    Q("[field = 'transmit_lwh']").SetState(0, ElementState.STATE_DISABLED);
                }
                else
                {
                    Q("[field = 'transmit_lwh']").SetValue(value);
                    Q("[field = 'transmit_lwh']").SetState(ElementState.STATE_DISABLED, 0);
                }
            }

            var SF_transmit_weight = Q("[field = 'transmit_weight']");
            if (SF_transmit_weight != null)
            {
                if (showWeight)
                {
                    Q("[field = 'transmit_weight']").SetStyleAttr("display", "block");
                    Q("[field = 'transmit_weight']").Parent.SetStyleAttr("display", "block");
                }
                else
                {
                    Q("[field = 'transmit_weight']").SetStyleAttr("display", "none");
                    Q("[field = 'transmit_weight']").Parent.SetStyleAttr("display", "none");
                }
            }
        }

        /// <summary>
        /// Only fields whose name starts with $ or &amp; are touched; all others keep their
        /// display. A $ field is shown when it starts with "$"+prefix+"-", and an &amp; field when
        /// it starts with "&amp;"+prefix+"-value-". Example with prefix "SF": "$SF-x" and
        /// "&amp;SF-value-y" are shown, while "$FOP-x" and "&amp;SF-y" are hidden.
        /// </summary>
        void yzSfMarkDisplay(Element element, string fieldPrefix)
        {
            string field = element.Attr("field");
            if (!String.IsNullOrEmpty(field) && (field.StartsWith("$") || field.StartsWith("&")))
            {
                if (field.StartsWith("$" + fieldPrefix + "-") || field.StartsWith("&" + fieldPrefix + "-value-")) {
                    element.Parent.SetStyleAttr("display", "block");
                } else {
                    element.Parent.SetStyleAttr("display", "none");
                }
            }
        }

        /// <summary>
        /// Applies yzSfMarkDisplay to every widget and edit element in the window. It then shows
        /// the SF-insure_amount row only for prefix SF and the FOP-insure_amount row only for FOP,
        /// so both rows are hidden for none and FW.
        /// </summary>
        void SfHideManage(string fieldPrefix)
        {
            A("widget").ForEach(element => yzSfMarkDisplay(element, fieldPrefix));

            A("edit").ForEach(element => yzSfMarkDisplay(element, fieldPrefix));

            var SF_widget = Q("[field = 'SF-insure_amount']");
            if ("SF".Equals(fieldPrefix))
            {
                SF_widget.Parent.SetStyleAttr("display", "block");
            }
            else
            {
                SF_widget.Parent.SetStyleAttr("display", "none");
            }

            var FOP_widget = Q("[field = 'FOP-insure_amount']");
            if ("FOP".Equals(fieldPrefix))
            {
                FOP_widget.Parent.SetStyleAttr("display", "block");
            }
            else
            {
                FOP_widget.Parent.SetStyleAttr("display", "none");
            }
        }

        //是否选择自定义商品名称 
        [SelectChanged("[field='transmit_goods']")]
        void ChangeTransmitGoods(Element e)
        {
            // Does nothing unless both the selector and the custom_name field exist.
            if (e == null || Q("[field='custom_name']") == null)
            {
                return;
            }
            // Value 3 enables the custom name, and OnClickSave then requires it to be non-blank.
            // Any other value clears the name before disabling its row, so the value saved for it
            // is empty.
            if ((int)e.Value == 3)
            {
                Q("[field='custom_name']").Parent.SetState(0, ElementState.STATE_DISABLED);
            }
            else
            {
                Q("[field='custom_name']").SetValue(string.Empty);
                Q("[field='custom_name']").Parent.SetState(ElementState.STATE_DISABLED, 0);
            }
        }

        //整批零担对应的车型
        [SelectChanged("[field='delivery_type']")]
        void ChangeDeliveryType(Element e)
        {
            if (e == null)
            {
                return;
            }
            var api = (int)args["ebill_api"];
            var logisticsType = (int)args["logistics_type"];
            // Applies only to ebill_api 1 with logistics_type 110. The vehicle_typeNo row is shown
            // when the selected option's caption contains 整车 and hidden otherwise.
            if (api == 1 && logisticsType == 110)
            {
                if (e.Q("caption").Text.Contains("整车"))
                {
                    Q("[field = 'vehicle_typeNo']").Parent.SetStyleAttr("display", "block");
                }
                else
                {
                    Q("[field = 'vehicle_typeNo']").Parent.SetStyleAttr("display", "none");
                }
            }
        }

        //极速达投保金额是否选择了保价
        [SelectChanged("[field='insures_type']")]
        void ChangeInsuresType(Element e)
        {
            if (e == null)
            {
                return;
            }
            // Reads the insures_type widget again instead of using e. Value 2 shows the
            // insure_amount row; any other value, or a missing widget, hides it.
            var tInsure = Q("[field = 'insures_type']");
            if (tInsure != null && tInsure.IntegerValue == 2)
            {
                Q("[field = 'insure_amount']").Parent.SetStyleAttr("display", "block");
            }
            else
            {
                Q("[field = 'insure_amount']").Parent.SetStyleAttr("display", "none");
            }
        }

        [SelectChanged("[field='shop_id']")]
        void ChangeShop(Element e)
        {
            var api = (int)args["ebill_api"];
            // The web-authorize button appears only for ebill_api 4 when no shop is chosen (no
            // widget, or value 0). hideSomeLabel calls this with null when there is no shop_id
            // widget.
            if (api == 4 && (e == null || e.IntegerValue == 0))
            {
                Q("#btn_web_authorize").SetStyleAttr("display", "block");
            }
            else
            {
                Q("#btn_web_authorize").SetStyleAttr("display", "none");
            }
        }

        [Click("#btn_web_authorize")]
        void OnClickWebAuthorize()
        {
            // The state parameter is the SID, the MD5 of the SID plus a fixed suffix, and that
            // same suffix, joined by hyphens.
            string signStr = Utils.MD5String(Session.SID() + "pddwaybillv3");
            string url = "http://erp.vendor.example/waybill_auth_forward.php?state=" + Session.SID() + "-" + signStr + "-" + "pddwaybillv3";

            // 系统已有授权, 是否要重新进行授权
            if (checkPddWebAuth()) {
                if (Confirm("系统已有授权,是否要重新进行授权.", "示例软件"))
                {
                    Utils.ShellExec(url);
                }
            }
            else
            {
                Utils.ShellExec(url);
            }
        }

        /// <summary>
        /// Valid means a non-empty stored token and an expiry, in Unix seconds, that is not earlier
        /// than now. Example: expiry 1700 with now 1701 gives false, while an expiry equal to now
        /// still counts as valid. A missing expiry reads as 0 and is therefore expired.
        /// </summary>
        private bool checkPddWebAuth() {
            string accessToken = DB.Cfg.Get("logistics_pdd_web_auth", string.Empty);
            long expiresTime = DB.Cfg.Get("logistics_pdd_web_expires_in", "0").ToLong();

            TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, 0);
            long nowTime = Convert.ToInt64(ts.TotalSeconds);
            if (accessToken.Equals(string.Empty) || expiresTime < nowTime)
            {
                return false;
            }
            return true;
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Runs first: when value 3 is chosen and the selector offers a 自定义 option, custom_name
            // must be non-blank.
            if (Q("[field='transmit_goods']") != null)
            {
                int txValue = (int)Q("[field='transmit_goods']").Value;
                bool isExitWidget = Q("[field='transmit_goods']").A("option").Exists(e => e.Text.Contains("自定义"));
                if (txValue == 3 && isExitWidget)
                {
                    if (string.IsNullOrWhiteSpace(Q("[field='custom_name']")?.Value?.ToString()))
                    {
                        Alert("请输入自定义的商品名称！");
                        return;
                    }
                }
            }
            
            // The template is decoded up front so that its items can be checked for required shop
            // fields after the values are collected.
            var list = (List<object>)JSON.Decode(string.IsNullOrEmpty(authTemplate) ? "[]" : authTemplate);
            Dictionary<string, object> authorizeInfo = new Dictionary<string, object>();

            // Shows avalanche's notice, when its api/type pair matches, before any value is
            // collected.
            if (!avalanche())
                return;
            
            // With linkage data present, each [field] element is recorded only after the
            // verification rules pass. A failing rule throws AlertException with its message,
            // which leaves OnClickSave before EndDialog. Hidden rows are not skipped in this
            // branch.
            if (handleMap.Count > 0)
            {
                ForEach(element => {
                    bool isPass = true;
                    // The field value is written inside this loop, once per verification entry,
                    // each time with the same value.
                    foreach (KeyValuePair<string, LinkageNode> linkageNode in verificationMap)
                    {
                        // 校验可以为空, 不需要校验的, verification 为 null
                        if (linkageNode.Value != null)
                        {
                            isPass = AuthUiBuilder.calculationForList(handleMap, linkageNode.Value.andNodes);
                        }
                        else
                        {
                            isPass = true;
                        }
                        
                        if (!isPass)
                            throw new AlertException(errorMsgMap[linkageNode.Key]);
                        // When a widget reports Int64.MaxValue as its value, the value attribute
                        // of its first child is stored instead.
                        if (element.StringValue.Equals(Int64.MaxValue.ToString()))
                        {
                            authorizeInfo[element.Attr("field")] = element.Child(0).Attr("value");
                        }
                        else
                        {
                            authorizeInfo[element.Attr("field")] = element.Value;
                        }
                        // Null values are stored as empty strings, so the ToString checks below
                        // and the JSON output always have a value.
                        if (authorizeInfo[element.Attr("field")] == null)
                        {
                            authorizeInfo[element.Attr("field")] = string.Empty;
                        }

                        if (authorizeInfo[element.Attr("field")].ToString().Equals("-37"))
                        {
                            throw new AlertException("存在未选择的增值服务, 请选择后再保存"); //  由于下拉框选中0作为默认情况, 而-37是需手动选择的, 因此需要视为未选择
                        }
                    }
                }, "[field]");
            }
            else
            {
                // Without linkage data, fields whose parent row is display:none are left out of
                // authorizeInfo.
                ForEach(element => {
                    if ("none".Equals(element.Parent.StyleAttr("display")))
                    {
                        return;
                    }
                    if (element.StringValue.Equals(Int64.MaxValue.ToString()))
                    {
                        authorizeInfo[element.Attr("field")] = element.Child(0).Attr("value");
                    }
                    else
                    {
                        authorizeInfo[element.Attr("field")] = element.Value;
                    }
                    if (authorizeInfo[element.Attr("field")] == null)
                    {
                        authorizeInfo[element.Attr("field")] = string.Empty;
                    }
                    if (authorizeInfo[element.Attr("field")].ToString().Equals("-37"))
                    {
                        throw new AlertException("存在未选择的增值服务, 请选择后再保存"); //  由于下拉框选中0作为默认情况, 而-37是需手动选择的, 因此需要视为未选择
                    }
                }, "[field]");
            }
            var logisticsType = (int)args["logistics_type"];
            var ebillTpl = (int)args["ebill_api"];
            // This is only a warning; the save continues.
            if (ebillTpl > 0)
            {
                if (logisticsType == 8 || logisticsType == 2111)
                {
                    Alert("请务必再次确认选择的业务类型及其它服务，不同类型收费标准不同！！！");
                }
            }
            // For ebill_api 4 with no shop chosen, a valid stored web authorization is recorded as
            // shop_id -1. The check below treats only "0" or empty as unfilled, so -1 passes it.
            if (ebillTpl == 4 && authorizeInfo.GetValue("shop_id", 0).ToInteger() == 0)
            {
                if (checkPddWebAuth())
                {
                    authorizeInfo["shop_id"] = -1;
                }
            }
            // Each template item carrying shop_type needs a value other than "0" or empty in
            // authorizeInfo under the item's name. A missing entry defaults to 0 and fails, and
            // the alert names the item's title.
            foreach (IDictionary<string, object> item in list)
            {
                if (item.ContainsKey("shop_type"))
                {
                    var shopValue = authorizeInfo.GetValue(item["name"].ToString(), 0).ToString();
                    if (shopValue == "0" || shopValue == string.Empty)
                    {
                        Alert("请填写：" + item["title"]);
                        return;
                    }
                }
            }
                

            // The result goes back to the caller through args as JSON before the server check. The
            // return value of DB.Call is not inspected.
            args["authorize_info"] = JSON.Stringify(authorizeInfo);
            DB.Call("setting.LogisticsAppKey.check", ebillTpl, logisticsType, authorizeInfo);

            EndDialog(1);
        }

        // 【抖音京东快运 物流类型值 2350 ，tmall api 18】前端 必须保价
        public bool avalanche()
        {
            // Shows a notice for ebill_api 18 with logistics_type 2350 and returns true for every
            // input, so OnClickSave never stops at this call.
            var logisticsType = (int)args["logistics_type"];
            var ebillTpl = (int)args["ebill_api"];
            if (ebillTpl == 18 && logisticsType == 2350)
            {
                Alert("抖音京东快运要求必须保价,\n请联系快递服务商进行金额配置");
            }
            return true;
        }
    }
}
