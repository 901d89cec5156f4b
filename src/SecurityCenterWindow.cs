/*
 * Security center window. Load points an embedded browser control at an internal page, passing a
 * start date six days before now. The risk list is filled by LoadRiskInfo, which clears its
 * container, sets the high, middle and low counts from one summary call, and clones a template row
 * for up to three risks. Each risk's data sits under its own "#riskN" key in that same result. A
 * risk button's type attribute decides whether a click writes a setting or only shows a message,
 * and the list is rebuilt afterwards. GetExternal gives the page an action that opens the
 * notification window through the main window.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using System.Web;
using LorreZo.Service;
using CommonUtil;
using System.Diagnostics.Contracts;
using System.Linq.Expressions;
using fastJSON;

namespace LorreZo.Control
{
    /// <summary>
    /// 安全中心
    /// </summary>
    [Htmlayout.Window(Title = "安全中心", View = "setting/safety/security_center.html", Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 350, Height = 235)]
    class SecurityCenterWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Dictionary<string, Object> param = new Dictionary<string, Object>();
            DateTime dt = DateTime.Now;  //获取当前时间  
            // Uses the local clock. Going back six days gives a seven-day span that includes
            // today, so on the 10th the start date is the 4th.
            DateTime endTime = dt.AddDays(-6);
            param.Add("start_date", endTime.ToString("yyyy-MM-dd"));
            dynamic web = AxCtrl("#web1");
            WebBrowserEvent wbevent = new WebBrowserEvent();
            IntPtr webevent = CommonUtil.Utils.GetIDispatchForObject(wbevent);
            web.Navigate(ControlUtils.GetInternalUrl("/security/center/show", param));
            Marshal.Release(webevent);
        }
        [Click(".risk_project_button")]
        void OnClickButton(Element e)
        {
            // Type comes from the attribute set by LoadRiskInfo. Types 0 and 1 write that number
            // to the setting named by setting_key after confirmation, and 2 shows a message. A
            // missing attribute reads as -1 and only triggers the reload.
            int type = e.AttrInt("type", -1);
            String settingKey = e.Attr("setting_key");
            if (type == 0 || type == 1)
            {
                if (!this.Confirm("确定要修改系统配置吗？", "云枢ERP旗舰版"))
                {
                    return;
                }
                DB.Cfg.Set(settingKey, type);
            }
            else if (type == 2)
            {
                this.Alert("跳转", false, "云枢ERP旗舰版");
            }
            // The list is rebuilt after every click except a declined confirmation, which returns
            // early.
            this.LoadRiskInfo();
        }

        private void LoadRiskInfo()
        {
            // Cleared first so repeated loads do not stack extra rows.
            Q("#risk_project").Clear(true);
            IDictionary<string, object> systemRiskBriefInfo = (IDictionary<string, object>)DB.Call("setting.LoginSafe.systemRiskBriefInfo");
            Q("#high_risk_count").SetValue(systemRiskBriefInfo["high_risk_count"], true);
            Q("#middle_risk_count").SetValue(systemRiskBriefInfo["middle_risk_count"], true);
            Q("#low_risk_count").SetValue(systemRiskBriefInfo["low_risk_count"], true);
            int row_len = systemRiskBriefInfo["risk_count"].ToInteger();
            int loop_len = row_len;
            // Capped at three rows. A risk_count of 5 shows risk1 to risk3, and 0 or a negative
            // count shows none.
            if (row_len > 3)
            {
                loop_len = 3;
            }
            for (var i = 1; i <= loop_len; i++)
            {
                // Each clone of the #risk template gets a row id. Its first three children become
                // type, name and button, renamed with that id (for example risk2_button) so the
                // lookups below find them.
                Element new_el = Q("#risk").Clone();
                string risk_name = "risk" + i;
                new_el.SetAttr("id", risk_name, true);
                new_el.Child(0).SetAttr("id", risk_name + "_type", true);
                new_el.Child(1).SetAttr("id", risk_name + "_name", true);
                new_el.Child(2).SetAttr("id", risk_name + "_button", true);
                //追加行
                Q("#risk_project").Append(new_el, true);
                // Row data sits under "#risk1", "#risk2" and so on. A missing key throws
                // KeyNotFoundException.
                IDictionary<string, Object> firstRow = (IDictionary<string, Object>)systemRiskBriefInfo["#" + risk_name];
                int risk_type = firstRow["risk_type"].ToInteger();
                int operateType = firstRow["operate_type"].ToInteger();
                Object name = firstRow["name"];
                Object settingKey = firstRow["setting_key"];
                // Any risk_type other than 1 or 2 is shown as low in green.
                if (risk_type == 1)
                {
                    Q("#" + risk_name + "_type").SetValue("【高】", true).SetStyleAttr("color", "red", true);
                }
                else if (risk_type == 2)
                {
                    Q("#" + risk_name + "_type").SetValue("【中】", true).SetStyleAttr("color", "orange", true);
                }
                else
                {
                    Q("#" + risk_name + "_type").SetValue("【低】", true).SetStyleAttr("color", "green", true);
                }
                Q("#" + risk_name + "_name").SetValue(name, true);
                // The operate type sets the button text and is also stored as the button's type
                // attribute, which OnClickButton reads back. Values other than 0 and 1 show a
                // details label.
                if (operateType == 0)
                {
                    Q("#" + risk_name + "_button").SetText("立即关闭", true);
                }
                else if (operateType == 1)
                {
                    Q("#" + risk_name + "_button").SetText("立即开启", true);
                }
                else
                {
                    Q("#" + risk_name + "_button").SetText("查看详情", true);
                }
                Q("#" + risk_name + "_button").SetAttr("type", operateType, true).SetAttr("setting_key", settingKey, true);
                // Each clone is set to block display only after it has been filled.
                new_el.SetStyleAttr("display", "block", true);
            }
        }

        protected override object GetExternal()
        {
            return new TestObj(new System.Action(() => {
                // The main window is looked up by name when the page calls the action, not when
                // the object is created.
                Htmlayout.Window MainWindow = Htmlayout.Window.FromName("MainWindow");
                MainWindow.Xcall("Open", new object[] { "NotificationManageWindow" });

                return;
            }));
        }
    }
}
