/*
 * Two popup dialogs edit login-safety records. The first edits an IP whitelist or blacklist entry,
 * picked by args.isWhite: it loads an existing row when recId is nonzero, switches between
 * single-address and range inputs, checks the IPv4 text, and then updates or inserts. The second
 * edits an account whitelist entry. It binds existing data by id and locks the employee field, or,
 * when the id is 0, takes the employee id from the form. A successful save closes either dialog
 * with EndDialog(1); the IP dialog closes with 2 when the requested row is not found.
 */
using CommonUtil;
using fastJSON;
using Htmlayout;
using System;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/safety/login_ip_detail.html",
        Title = "登录IP编辑", Width = 440, Height = 240,
        Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU)]
    class LoginIpDetailWindow : BaseWindow<LoginIpDetailParams>
    {
        public LoginIpDetailWindow()
        {
        }

        protected override void OnLoad()
        {
            // A recId of 0 means a new entry, so the form keeps its defaults and the save step
            // later inserts instead of updating.
            if (args.recId == 0) { return; }
            var ip = args.isWhite ? Model.DB.Row("setting.LoginSafe.getIpWhitelist", args.recId)
                : Model.DB.Row("setting.LoginSafe.getIpBlacklist", args.recId);
            if(ip== null)
            {
                Alert("无效的参数传递");
                EndDialog(2);
                return;
            }
            string ipMin = (string)ip["ip_min"];
            string ipMax = (string)ip["ip_max"];
            bool isDisabled = ip["is_disabled"].ToBool();
            string remark = (string)ip["remark"];
            // Differing bounds mark a stored range. Equal bounds mean a single address, which is
            // shown in the ip_ipvalue box instead of the min and max boxes.
            if (ipMin != ipMax)
            {
                Q("#ip_range").SetState(ElementState.STATE_CHECKED);
                // The two-argument SetState with 0 first lifts the disabled flag on the inputs
                // that apply. The inputs of the other mode get the flag set, matching what
                // OnSelectIpType does.
                Q("#ip_minvalue").SetValue(ipMin).SetState(0, ElementState.STATE_DISABLED);
                Q("#ip_maxvalue").SetValue(ipMax).SetState(0, ElementState.STATE_DISABLED);
                Q("#ip_ipvalue").SetState(ElementState.STATE_DISABLED);
                Q("#ip_address").SetState(0, ElementState.STATE_CHECKED);
            }
            else
            {
                Q("#ip_address").SetState(ElementState.STATE_CHECKED);
                Q("#ip_ipvalue").SetValue(ipMin).SetState(0, ElementState.STATE_DISABLED);
                Q("#ip_minvalue").SetState(ElementState.STATE_DISABLED);
                Q("#ip_maxvalue").SetState(ElementState.STATE_DISABLED);
            }
            Q("#ip_disabled").SetValue(isDisabled);
            Q("#remark").SetValue(remark);
        }

        protected override void OnUnload()
        {
        }

        [ButtonStateChanged("[field='iptype']:checked")]
        void OnSelectIpType(Element e)
        {
            // Value 1 is the single-address option, and any other value is treated as a range.
            var tab = e.AttrInt("value");
            if (tab == 1)
            {
                Q("#ip_minvalue").SetState(Htmlayout.ElementState.STATE_DISABLED);
                Q("#ip_maxvalue").SetState(Htmlayout.ElementState.STATE_DISABLED);
                Q("#ip_ipvalue").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#ip_ipvalue").SetState(Htmlayout.ElementState.STATE_DISABLED);
                Q("#ip_minvalue").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                Q("#ip_maxvalue").SetState(0, Htmlayout.ElementState.STATE_DISABLED);
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            Int32 type = Q("[field='iptype']:checked").AttrInt("value");
            string ip_min;
            string ip_max
                ;
            if (type == 1)
            {
                // A single address is stored as a range whose bounds are equal. This is the case
                // that OnLoad detects with ipMin == ipMax.
                ip_min = ip_max = Q("#ip_ipvalue").StringValue;
                if (String.IsNullOrEmpty(ip_min))
                {
                    Alert("IP地址不能为空");
                    return;
                }
                if (!IsValidIp(ip_min))
                {
                    Alert("请输入正确的IP地址");return;
                }
            }
            else
            {
                ip_min = Q("#ip_minvalue").StringValue;
                ip_max = Q("#ip_maxvalue").StringValue;
                if (String.IsNullOrEmpty(ip_min) || String.IsNullOrEmpty(ip_max))
                {
                    Alert("IP地址不能为空");
                    return;
                }
                if (!IsValidIp(ip_min) || !IsValidIp(ip_max))
                {
                    Alert("请输入正确的IP地址");
                    return;
                }
                if (InetAton(ip_max) < InetAton(ip_min)) { Alert("起始IP不能大于结束IP!"); return; }
            }

            // An existing record is rewritten by its id through Exec, and a new record is added
            // through Call without an id.
            if (args.recId != 0)
            {
                if (args.isWhite)
                    Model.DB.Exec("setting.LoginSafe.updateIpWhitelist", args.recId, ip_min, ip_max, Q("#ip_disabled").BoolValue, Q("#remark").StringValue);
                else
                    Model.DB.Exec("setting.LoginSafe.updateIpBlacklist", args.recId, ip_min, ip_max, Q("#ip_disabled").BoolValue, Q("#remark").StringValue);
            }
            else
            {
                if (args.isWhite)
                    Model.DB.Call("setting.LoginSafe.insertIpWhitelist", ip_min, ip_max, Q("#ip_disabled").BoolValue, Q("#remark").StringValue);
                else
                    Model.DB.Call("setting.LoginSafe.insertIpBlacklist", ip_min, ip_max, Q("#ip_disabled").BoolValue, Q("#remark").StringValue);
            }
            Alert("保存成功！");
            EndDialog(1);
        }

        bool IsValidIp(string ipAddress)
        {
            // The text must split into exactly four dot-separated parts, and each part, converted
            // with ToInteger, must fall within 0 to 255.
            string[] dots = ipAddress.Split('.');

            // 检查是否有4部分
            int numDots = dots.Length;
            if (numDots != 4)
            {
                return false;
            }

            // 检查所有部分是否在0-255之间
            for (int i = 0; i < numDots; i++)
            {
                int num = dots[i].ToInteger();

                if (num < 0 || num > 255)
                {
                    return false;
                }
            }

            return true;
        }


        uint InetAton(string ipAddress)
        {
            string[] ipParts = ipAddress.Split('.');

            long result = ((uint)ipParts[0].ToInteger() << 24) + (ipParts[1].ToInteger() << 16) + (ipParts[2].ToInteger() << 8) + ipParts[3].ToInteger();

            return (uint)result;
        }
    }

    [Window(View = "setting/safety/login_user_detail.html",
        Title = "账号白名单编辑", Width = 490, Height = 300,
        Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU)]
    class LoginUserDetailWindow : BaseWindow<Int32>
    {
        public LoginUserDetailWindow()
        {
        }

        protected override void OnLoad()
        {
            // Here args is the account id, and 0 means a new whitelist entry, so nothing is bound.
            if (args == 0) { return; }
            Q("#user_info").Bind("setting.LoginSafe.getUserWhitelist", args);
            // For an existing entry the account cannot be changed; only its disabled flag and the
            // other bound fields can be edited.
            Q("[field='employee_id']").SetState(ElementState.STATE_DISABLED);
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            bool isDisabled = this.Field("is_disabled").BoolValue;
            var mainAcctId = args;
            // A new entry has no id yet, so the account id is read from the employee_id field
            // chosen in the form.
            if (mainAcctId == 0)
            {
                mainAcctId = this.Field("employee_id").IntegerValue;
            }
            DB.Call("setting.LoginSafe.setUserWhitelist", mainAcctId, isDisabled);
            Alert("保存成功！");
            EndDialog(1);
        }
    }
}
