/*
 * Edits one activity session. A positive id loads the existing row into the form, and zero starts
 * a blank one. Saving runs field validation first. It then requires an execution time that is both
 * set and later than the session clock. Only then does it send the inputs plus the id to one
 * insert-or-update call and close with OK, so the caller can refresh its list.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using System.Web;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "setting/strategy/gift_pre/gift_pre_count_rule_session_edit.html", Title = "活动场次配置",
        Style = Style.WS_MAXIMIZEBOX, Width = 468, Height = 250)]
    class GiftPreCountRuleSessionCountEditWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // The caller passes 0 when adding. Only positive ids load a row, so a zero or negative
            // id leaves the form blank.
            if (this.args > 0)
            {
                Q("#session_info").DbBind("setting.strategy.PreGift.getTimeRound", this.args);
            }
        }
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }
            Dictionary<String, Object> inputs = Q("#session_info").Inputs("[field]:not([not_update]):not([not_insert])");
            // An unset date field arrives as this all-zero text. It is rejected here, before
            // Convert.ToDateTime, which cannot turn a year of zero into a DateTime.
            if (inputs["execute_time"].ToString().Equals("0000-00-00 00:00:00"))
            {
                this.Alert("请录入执行时间！", false, "云枢ERP旗舰版");
                return;
            }
            DateTime executeTime = Convert.ToDateTime(inputs["execute_time"]);
            DateTime nowTime = Session.Now; //今天时间,
            if (executeTime < nowTime)
            {
                this.Alert("执行时间需要比现在大！", false, "云枢ERP旗舰版");
                return;
            }
            // The id is added after the inputs are collected. Dictionary.Add throws if the form
            // already returned a rec_id entry.
            inputs.Add("rec_id", this.args);
            DB.Call("setting.strategy.PreGift.insertOrUpdateTimeRound", inputs);
            this.Alert("保存成功", false, "云枢ERP旗舰版");
            this.EndDialog(IDOK);
        }
    }
}
