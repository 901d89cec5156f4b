/*
 * Lets the user edit two purchase analysis settings stored in DB.Cfg, a price unit and a day
 * count. The saved day count goes back to the opening window through the
 * PurchaseAnalyseSettingParam argument. Save validates, persists and closes; cancel closes without
 * writing.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 定义采购设置窗口返回数据参数
    /// </summary>
    public class PurchaseAnalyseSettingParam
    {
        /// <summary>
        /// Set by the save handler to the stored day count; it keeps the value the opener gave it
        /// if the dialog is cancelled.
        /// </summary>
        public string newdayvalue;
    }

    /// <summary>
    /// 采购分析设置
    /// </summary>
    [Window(Title = "采购分析-设置", View = "purchase/purchase_analyse/purchase_analyse_setting.html", Width = 500, Height = 220)]
    class PurchaseAnalyseSettingWindow : BaseWindow<PurchaseAnalyseSettingParam>
    {
        /// <summary>
        /// 载入
        /// </summary>
        protected override void OnLoad()
        {
            var priceValue = DB.Cfg.Get("purchase_analyse_price_value");
            var dayValue = DB.Cfg.Get("purchase_analyse_day_value");
            this.Q("#purchase_analyse_price_value").SetValue(priceValue);
            this.Q("#purchase_analyse_day_value").SetValue(dayValue);
        }

        /// <summary>
        /// 保存采购分析参数数据
        /// </summary>
        [Click("#btn_save")]
        private void analyseSave()
        {
            object priceValue = this.Q("#purchase_analyse_price_value").Value;//分析金额单位
            object dayValue = this.Q("#purchase_analyse_day_value").Value;//统计最近天数量
            // Empty or non-numeric input is rejected. Only the upper bound of 999 is
            // checked.
            int dayNumber;
            // Example: "30" is saved and returned as "30"; "1000" stops at the next check with
            // nothing stored.
            if(!int.TryParse(dayValue.ToString(), out dayNumber))
            {
                Alert("请输入有效的天数");
                return;
            }
            if(dayNumber > 999)
            {
                Alert("设置最大值不能超过999");
                return;
            }
            // The raw input objects are stored, not dayNumber, so the text the user typed is what
            // OnLoad shows next time.
            DB.Cfg.Set("purchase_analyse_price_value", priceValue);
            DB.Cfg.Set("purchase_analyse_day_value", dayValue);
            args.newdayvalue = dayValue.ToString();
            Alert("保存成功");
            EndDialog(1);
        }

        /// <summary>
        /// 点击关闭设置窗口
        /// </summary>
        [Click("#btn_cancel")]
        private void OnClickCancel()
        {
            // Both buttons end the modal, but only the save path fills args.newdayvalue.
            EndDialog(7);
        }
    }
}
