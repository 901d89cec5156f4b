/*
 * Dialog that edits three weight-section settings in the configuration store: the section width,
 * the number of sections and a value type. OnLoad reads the stored values into both the fields
 * below and the form. OnConfirm compares the form with those loaded copies, so a save happens only
 * when at least one value has changed. A successful save writes all three keys and closes the
 * dialog with result 1.
 */
using System;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(Title = "自定义区间",
        View = "statistic/sta_advance/custom_section_setting.html",
        Style = Style.WS_POPUP | Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 500, Height = 400)]
    class CustomSectionSettingWindow : BaseWindow<object>
    {
        /// <summary>
        /// Copies of the values shown at load time; OnConfirm compares against them to detect an
        /// unchanged form.
        /// </summary>
        private decimal originalWeightValue = 0;
        private int originalWeightNum = 0;
        private int originalWeightType = 0;

        protected override void OnLoad()
        {
            // decimal.Parse throws if the stored section value is missing or not a number, so this
            // key must already hold a number when the dialog opens.
            originalWeightValue = decimal.Parse(Model.DB.Cfg.Get("new_weight_section_value"));
            originalWeightNum = Model.DB.Cfg.Get("new_weight_section_num", 0);
            originalWeightType = Model.DB.Cfg.Get("new_weight_section_type", 0);
            this.Q("[qp=weight_value]").SetValue(this.originalWeightValue, true);
            this.Q("[qp=weight_num]").SetValue(this.originalWeightNum, true);
            this.Q("[qp=weight_type]").SetValue(this.originalWeightType, true);
       

        }

        protected override void OnUnload()
        {
            
        }
        [Click("#btn_save")]
        private void OnConfirm()
        {
           
            var hour= System.DateTime.Now.Hour;
            // The hour check is inclusive at both ends, so saving is allowed from 08:00 until
            // 20:59 local time and refused at any other time.
            if(hour >= 8 && hour <= 20)
            {
                var weightValue = this.Q("[qp=weight_value]").DecimalValue;
                var weightNum = this.Q("[qp=weight_num]").IntegerValue;
                var weightType = this.Q("[qp=weight_type]").IntegerValue;
                // Accepted width range is (0, 100]; for example, 0 or 120 is rejected and nothing
                // is saved.
                if (weightValue <= 0 || weightValue > 100)
                {
                    this.Alert("重量区间值需要大于0,小于等于100,请重新设置");
                }
                else
                {
                    if ((this.originalWeightValue.CompareTo(weightValue) == 0) && this.originalWeightNum == weightNum && this.originalWeightType == weightType)
                    {
                        this.Alert("重量区间值和重量区间的数量以及取值类型暂未修改，请重新设置新值！");
                        return;
                    }
                    DB.Cfg.Set("new_weight_section_value", weightValue);
                    DB.Cfg.Set("new_weight_section_num", weightNum);
                    DB.Cfg.Set("new_weight_section_type", weightType);
                    this.Alert("设置成功");
                    this.EndDialog(1);

                }

            }
            else
            {
                this.Alert("当前时间暂未开放设置，请等待");
            }
          
        }
    }
}
