/*
 * Edits stored logistics-trace credentials for one trace type, passed in as the integer args.
 * OnLoad reads the saved JSON for that type into the key, customer and callback inputs, then sets
 * each input's placeholder and read-only state by type. Save writes the three inputs back as JSON.
 * Cancel, after confirmation, writes empty values instead. Both close with 1, the result the
 * choice window tests against IDOK.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{

    /// <summary>
    /// 物流追踪授权窗口
    /// </summary>
    
    [Window(Title = "物流追踪授权", View = "statistic/sta_send/logistics_trace_authorize.html", Width = 400, Height = 300)]
    class LogisticsTraceAuthorizeWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // The saved authorization arrives as a JSON string for the given type. An empty string
            // means nothing is saved, and the inputs stay blank.
            string authStr = (string)DB.Call("statistic.GoodsSendStatistic.getLogisticsTraceAuth", args);
            if (authStr != string.Empty)
            {
                // The decoded object is used as a dictionary holding api_key, customer and
                // back_url, the same keys that save writes.
                var auth = (IDictionary<string, object>)JSON.Decode(authStr);
                Q("#apiKey").SetValue(auth["api_key"], true);
                Q("#customer").SetValue(auth["customer"], true);
                Q("#backUrl").SetValue(auth["back_url"], true);
            }
            // Type 1 uses all three fields. Type 2 locks customer and callback URL, type 3 locks
            // key and callback URL, and any other value leaves placeholders and states unchanged.
            if (args==1)
            {
                Q("#apiKey").SetAttr("novalue", "填写 key", true);
                Q("#customer").SetAttr("novalue", "填写 customer", true);
                Q("#backUrl").SetAttr("novalue", "回调url,联系实施填写", true);
            }
            else if (args == 2)
            {
                Q("#apiKey").SetAttr("novalue", "填写api_key", true);
                Q("#customer").SetAttr("novalue", "51tracking无需填写", true);
                Q("#backUrl").SetAttr("novalue", "回调url,追踪账号中设置,联系实施填写", true);
                Q("#customer").SetState(ElementState.STATE_READONLY, 0, true);
                Q("#backUrl").SetState(ElementState.STATE_READONLY, 0, true);
            }
            else if (args == 3)
            {
                Q("#apiKey").SetAttr("novalue", "无需填写", true);
                Q("#customer").SetAttr("novalue", "填写secret", true);
                Q("#backUrl").SetAttr("novalue", "无需填写", true);
                Q("#apiKey").SetState(ElementState.STATE_READONLY, 0, true);
                Q("#backUrl").SetState(ElementState.STATE_READONLY, 0, true);
            }
        }
        [Click("#btn_save")]
        void save()
        {
            var api_key = Q("#apiKey").GetValue();          
            var back_url = Q("#backUrl").GetValue();
            var customer = Q("#customer").GetValue();
            // Type 3 has its key field read-only, so only other types require a key. Customer and
            // callback URL are never checked.
            if (args != 3 && api_key.Equals(string.Empty))
            {
                Alert("请填写授权信息");
                return;
            }
            Dictionary<string, object> authPara = new Dictionary<string, object>
            {
                {"api_key", api_key },
                {"customer", customer},
                {"back_url",back_url },
            };
            // Serialised into the same JSON shape that OnLoad decodes.
            string authStr = JSON.Stringify(authPara);
            DB.Call("statistic.GoodsSendStatistic.saveLogisticsTraceAuth", authStr,args);
            Alert("保存成功");
            EndDialog(1);     
        }
        [Click("#btn_back")]
        void cancelAuth()
        {
            // Clearing only proceeds after the user confirms. Declining leaves the stored values
            // and the dialog open.
            bool CE = ConfirmTwoBtn("确定清除当前授权信息");
            if (CE)
            {
                Dictionary<string, object> authPara = new Dictionary<string, object>
                {
                    {"api_key", string.Empty },
                    {"customer", string.Empty},
                    {"back_url",string.Empty },
                };
                // Writes empty values for all three keys under the same type.
                DB.Call("statistic.GoodsSendStatistic.saveLogisticsTraceAuth", authPara, args);
                Alert("清除成功");
                EndDialog(1);
            }
        }
    }

}
