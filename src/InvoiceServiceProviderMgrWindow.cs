/*
 * Maintains invoice service providers with three windows. The list window binds
 * finance.invoice.InvoiceProvider.query and opens InvoiceServiceProviderEditWindow with a provider
 * id (0 for new), refreshing on IDOK. The edit window keeps the provider's credential JSON in
 * appKey and passes it to InvoiceProviderAuthorizeWindow inside a dictionary. It reads the updated
 * authorize_info back from that same dictionary when the authorize dialog returns IDOK. On save,
 * appKey is written as app_key; for platform types 403, 404 and 405 it is first converted by a
 * backend call.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;



namespace LorreZo.Control
{
    //发票服务商管理
    [Window(View = "finance/invoice/service_provider_mgr.html", Title = "服务商管理", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    class InvoiceServiceProviderMgrWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Element wrapper = Q("#provider_list");
            // The extra true argument is passed to DbBind along with the query name.
            wrapper.DbBind("finance.invoice.InvoiceProvider.query", true);
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            int ret = DoModal<InvoiceServiceProviderEditWindow,int>(null, 0);
            if (ret == IDOK)
            {
                Q("#provider_list").DbRefresh();
            }
        }

        /// <summary>
        /// #btn_confirm and a double click on a row open the same edit dialog as #btn_modify.
        /// </summary>
        [Click("#btn_modify,#btn_confirm"), DblClickTR("#provider_list")]
        private void OnClickModify()
        {
            Element wrapper = Q("#provider_list");
            Element selectRow = wrapper.SelectedRow();
            if (selectRow == null)
            {
                base.Alert("请选择服务商", false, /*Alert_Caption*/ "示例ERP旗舰版");
                return;
            }
            int ret = DoModal<InvoiceServiceProviderEditWindow, int>(null, selectRow.RecId());
            if (ret == IDOK)
            {
                Q("#provider_list").DbRefresh();
            }
        }
            
    }

    //发票服务商授权
    [Window(View = "finance/invoice/service_provider_authorize.html", Style = Style.WS_DLGFRAME | Style.WS_SYSMENU, Title = "发票服务商授权", Width = 500, Height = 300)]
    class InvoiceProviderAuthorizeWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Read from args in OnLoad; it decides both the field layout there and which fields
        /// OnClickSave requires.
        /// </summary>
        int platformType = 0;
        /// <summary>
        /// Mask that OnClickApply writes in place of each credential, and that OnClickSave compares
        /// against the session field.
        /// </summary>
        string fuzzyStrig = "*****";
        protected override void OnLoad()
        {
            platformType = (int)args["platform_type"];
            // Maps a platform type to a JSON field list for AuthUiBuilder; types mapped to an
            // empty string get no generated fields. A platform type missing from this table makes
            // the lookup throw KeyNotFoundException.
            var AuthorizeJson = new Dictionary<int, string> 
                {{1,"[{\"name\":\"shop_id\",\"shop_type\":\"1#2\",\"title\":\"店铺\"}]"}, 
                 {201,""},
                 {402,""},
                 {401,""},
                 {403,"[ { \"name\": \"identity\", \"title\": \"*登录名\" }, { \"name\": \"passward\", \"title\": \"*登录密码\" }, { \"name\": \"key\", \"title\": \"*AppKey\" }, { \"name\": \"key_secret\", \"title\": \"*AppSecret\" }, { \"name\": \"machine_code\", \"title\": \"机器编号\" }, { \"name\": \"salt\", \"title\": \"用户盐值\" }, { \"name\": \"session\", \"title\": \"session\" } ]"},
                 {404,"[{\"name\":\"key\",\"title\":\"*AppKey\"},"+"{\"name\":\"key_secret\",\"title\":\"*AppSecret\"}]"},
                 {405,"[ { \"name\": \"identity\", \"title\": \"*登录名\" }, { \"name\": \"passward\", \"title\": \"*登录密码\" }, { \"name\": \"key\", \"title\": \"*AppKey\" }, { \"name\": \"key_secret\", \"title\": \"*AppSecret\" }, { \"name\": \"machine_code\", \"title\": \"机器编号\" }, { \"name\": \"salt\", \"title\": \"用户盐值\" }, { \"name\": \"session\", \"title\": \"session\" } ]"}};
            string AuthorizeKind = AuthorizeJson[platformType];
            if (!String.IsNullOrEmpty(AuthorizeKind))
            {
                Element wrapper = Q("#auther_info");
                // The stored authorize_info JSON string is decoded with SafeDecode and passed to
                // the builder together with the field list.
                var AuthorizeInfo = (IDictionary<string, object>)JSON.SafeDecode((string)args["authorize_info"]);

                AuthUiBuilder.build(wrapper, AuthorizeKind, AuthorizeInfo);
            }
            // For 403, the session input is hidden and the apply button shown. For 404 and 405,
            // every field is hidden first and then only key and key_secret are shown again, so
            // these two statements must stay in this order.
            if (platformType == 403)
            {
                this.Field("session").Parent.SetStyleAttr("display", "none");
                Q("#btn_apply").SetStyleAttr("display", "block");
            }
            else if (platformType == 405 || platformType == 404)
            {
                A("[field]").ForEach(o => {o.Parent.SetStyleAttr("display", "none"); });
                ForEach(o => { o.Parent.SetStyleAttr("display", "block"); }, "[field='key'],[field='key_secret']");
                Q("#btn_apply").SetStyleAttr("display","block");                
            }
        }

        [Click("#btn_apply")]
        void OnClickApply()
        {
            // Apply keeps the field keys but overwrites every credential with the mask and clears
            // zalnoza_auth, so whatever was typed is not returned.
            Dictionary<string, object> authorizeInfo = new Dictionary<string,object>();
            // Fields other than the seven keys masked below keep the value entered here.
            ForEach(element =>
            {
                authorizeInfo[element.Attr("field")] = element.Value;

            }, "[field]");
            //所有值均用*号替代
            authorizeInfo["identity"] = fuzzyStrig;
            authorizeInfo["passward"] = fuzzyStrig;
            authorizeInfo["key"] = fuzzyStrig;
            authorizeInfo["key_secret"] = fuzzyStrig;
            authorizeInfo["machine_code"] =fuzzyStrig;
            authorizeInfo["salt"] = fuzzyStrig;
            authorizeInfo["session"] = fuzzyStrig;
            authorizeInfo["zalnoza_auth"] = String.Empty;
            args["authorize_info"] = JSON.Stringify(authorizeInfo);
            EndDialog(IDOK);

        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            //检查数据,key,secret必填
            Dictionary<string, object> authorizeInfo = new Dictionary<string, object>();
            // Key and secret are required for 403, 404 and 405, and login name and password only
            // for 403. The first empty one stops the save with an alert and leaves the dialog
            // open.
            if (platformType == 403 || platformType == 404 || platformType == 405)
            {
                if (this.Field("key").StringValue.Equals(string.Empty))
                {
                    Alert("AppKey必填!", false, /*Alert_Caption*/ "示例ERP旗舰版");
                    return;
                }
                if (this.Field("key_secret").StringValue.Equals(string.Empty))
                {
                    Alert("AppSecret必填!", false, /*Alert_Caption*/ "示例ERP旗舰版");
                    return;
                }
            }
            if (platformType == 403)
            {
                if (this.Field("identity").StringValue.Equals(string.Empty))
                {
                    Alert("登录名必填!", false, /*Alert_Caption*/ "示例ERP旗舰版");
                    return;
                }
                if (this.Field("passward").StringValue.Equals(string.Empty))
                {
                    Alert("密码必填!", false, /*Alert_Caption*/ "示例ERP旗舰版");
                    return;
                }
            }
            ForEach(element =>
            {
                // Keys come from each input's field attribute, so the JSON has one entry per
                // generated input; for 404 that is key and key_secret.
                authorizeInfo[element.Attr("field")] = element.Value;

            }, "[field]");
            // For 405, a session that still shows the mask means no new session was entered, so
            // zalnoza_auth is cleared.
            if (platformType == 405 && authorizeInfo["session"].ToString() == fuzzyStrig)
            {
                authorizeInfo["zalnoza_auth"] = string.Empty;
            }
            // The JSON replaces authorize_info in the caller's dictionary, which is how the edit
            // window receives it.
            args["authorize_info"] = JSON.Stringify(authorizeInfo);
            EndDialog(IDOK);
        }        
    }

    //发票服务商编辑
    [Window(View = "finance/invoice/service_provider_edit.html", Title = "编辑服务商", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 600, Height = 350)]
    public class InvoiceServiceProviderEditWindow : BaseWindow<int>
    {
        /// <summary>
        /// Config flag read on load; when false, provider type 401 hides the #digital_e_inovice
        /// block.
        /// </summary>
        bool showBaiwangDigitEInvoice = false;
        int providerId = 0;
        /// <summary>
        /// Credential JSON for the provider. It is loaded from app_key on edit, replaced by the
        /// authorize dialog's result, cleared when the provider type changes, and written back as
        /// app_key on save.
        /// </summary>
        string appKey = string.Empty;
        protected override void OnLoad()
        {
            // args is the provider id; a value above 0 loads an existing provider, otherwise the
            // form is for a new one.
            providerId = args;
            showBaiwangDigitEInvoice = DB.Cfg.Get("show_baiwang_digit_e_invoice", false);
            if (args > 0)
            {
                var provider = DB.Row("finance.invoice.InvoiceProvider.get", args);
                appKey = (string)provider["app_key"];
                Q("#provider_info").Bind(provider, (string)null);
                //修改,不能修改平台类型
                this.Field("platform_type").SetState(ElementState.STATE_DISABLED);
                int platformType = Q("[field='platform_type']").IntegerValue;
                //不能修改开票渠道
                if (platformType == 1 || platformType == 403 || platformType == 404 || platformType == 405)
                {
                    this.Field("invoice_kind").SetState(ElementState.STATE_DISABLED);
                }
                else if (platformType == 401 && !showBaiwangDigitEInvoice)
                {
                    Q("#digital_e_inovice").SetStyleAttr("display", "none");
                }
                SetTitle("修改服务商");
            }
            else
            {
                //新建默认不能修改Is_disabled
                this.Field("is_disabled").SetState(ElementState.STATE_DISABLED);
                Q("#invoice_kind").SetValue(1).SetState(ElementState.STATE_DISABLED);
                SetTitle("新建服务商");

            }
        }

        [Click("#btn_authorize")]
        void OnClickAuth()
        {
            //授权
            int platformType = this.Field("platform_type").IntegerValue;
            // The authorize window replaces authorize_info in this dictionary, so after IDOK the
            // new JSON is read back from the same object.
            var data = new Dictionary<string, object>
            {
                {"platform_type" , platformType},
                {"authorize_info" , appKey},
                {"provider_id" , providerId},
            };
            if (DoModal<InvoiceProviderAuthorizeWindow, Dictionary<string, object>>(null, data) == IDOK)
            {
                appKey = (string)data["authorize_info"];
            }

        }
        
        [Click("#btn_save")]
        void OnClickSave()
        {
            // Validation failures stop the save before any backend call.
            if (!Validate(null, true))
                return;
            //获取表单输入数据
            var data = Q("#provider_info").Inputs("[field]:not([not_update]):not([not_insert])");
            // provider_id is the id the window was opened with, 0 for a new provider.
            data.Add("provider_id", args);
            data["app_key"] = appKey;
            int platformType = this.Field("platform_type").IntegerValue;
            if (platformType == 403 || platformType == 405 || platformType == 404)
            {
                // For these three types, app_key is the JSON the backend returns from the current
                // appKey, provider id and type, not appKey itself.
                data["app_key"] = (string)DB.Call("finance.invoice.InvoiceProvider.getAppKeyJsonFromPlatform", appKey, providerId, platformType);
            }
            //提交表单且修改
            string errInfo = (string)DB.Call("finance.invoice.InvoiceProvider.update", data);
            if (!errInfo.Equals(string.Empty))
            {
                Alert(errInfo, false, /*Alert_Caption*/ "示例ERP旗舰版");
            }
            //关闭窗口
            EndDialog(IDOK);
        }

        [SelectChanged("#provider_type")]
        void OnKindChange()
        {
            //清空服务商key
            appKey = string.Empty;
            int platformType = this.Field("platform_type").IntegerValue;
            // The digital e-invoice block is shown again first, so a hide done for 401 does not
            // carry over to another type.
            Q("#digital_e_inovice").SetStyleAttr("display", "block");

            // Type 1 forces invoice_kind 1, and 403/404/405 force 2, both locked. Other types
            // unlock it; 401 without the config flag also resets it to 0 and hides the digital
            // block.
            if (platformType == 1)
                Q("#invoice_kind").SetValue(1).SetState(ElementState.STATE_DISABLED);
            else if (platformType == 403 || platformType == 404 || platformType == 405)
                Q("#invoice_kind").SetValue(2).SetState(ElementState.STATE_DISABLED);
            else
            {
                if (platformType == 401 && !showBaiwangDigitEInvoice)
                {
                    Q("#invoice_kind").SetValue(0);
                    Q("#digital_e_inovice").SetStyleAttr("display", "none");
                }
                this.Field("invoice_kind").SetState(0, ElementState.STATE_DISABLED);
            }
        }

    }
}
