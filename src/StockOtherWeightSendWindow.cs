/*
 * Drives a package weighing screen. It subscribes to an electronic scale so each reported weight
 * is written into the change_weight field. It also lets the operator register a packager by
 * employee number or from a list, and shows the estimated weight of the selected package type. The
 * stockout_weight_register_packager setting, read at load, decides whether packager registration
 * is enabled and where focus starts. Scale connection status and errors appear in
 * #txt_stockouterror.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_other/stock_other_weight_send.html", Title = "包裹称重", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
    class StockOtherWeightSendWindow : BaseWindow<object>
    {
        /// <summary>
        /// The currently registered packager, set either by the number input or by the list
        /// selection.
        /// </summary>
        int packagerId;
        string packagerNO = string.Empty;

        protected override void OnLoad()
        {
            // Advise registers WeightChanged for this window's handle. On failure only the red
            // status text is shown, without the alert that ShowErrorMsg would raise.
            if (!ElectronicScale.Advise(Hwnd(), (Action<decimal>)WeightChanged))
            {
                Q("#txt_stockouterror").SetValue("电子称链接失败").SetStyleAttr("color", "red");
            }
            else
            {
                ShowErrorMsg("电子称链接成功", true);
            }

            if (DB.Cfg.Get("stockout_weight_register_packager", false))
            {
                Window.SetTimeout(() =>
                {
                    Q("#edt_packagerno").SetState(ElementState.STATE_FOCUS);
                }, 10);
            }
            else
            {
                // Without packager registration, both packager controls are disabled and focus
                // goes to the stockout number input.
                Q("#edt_packagerno").SetState(ElementState.STATE_DISABLED);
                Q("#packager_list").SetState(ElementState.STATE_DISABLED);
                Window.SetTimeout(() =>
                {
                    Q("#edt_stockout_no").SetState(ElementState.STATE_FOCUS);
                }, 10);
            }
        }

        protected override void OnUnload()
        {

        }

        void WeightChanged(decimal weight)
        {
            Q("[field='change_weight']").SetValue(weight);
        }


        [Click("#btn_escale_setting")]
        void OnClickEscaleSetting()
        {
            // The scale is advised again only when the settings dialog returns IDOK, so new
            // settings apply within the open window.
            if (DoModal<EScaleSettingWindow, bool>() == IDOK)
            {
                if (!ElectronicScale.Advise(Hwnd(), (Action<decimal>)WeightChanged))
                {
                    Q("#txt_stockouterror").SetValue("电子称链接失败").SetStyleAttr("color", "red");
                }
                else
                {
                    ShowErrorMsg("电子称链接成功", true);
                }
            }
        }

        [Click("#btn_input_packager")]
        void OnInputPackager()
        {
            // This local shadows the field; the field is set only from the found employee's NO.
            string packagerNO = Q("#edt_packagerno").StringValue.Trim();
            if (packagerNO == string.Empty)
            {
                Alert("打包员不能为空");
                return;
            }
            
            // The input is cleared before the lookup, so it is also empty after a failed lookup.
            Q("#edt_packagerno").SetValue(string.Empty);
            // A null lookup result for the PACKAGER role takes the error path, which shows the
            // message in red with an alert and refocuses the packager input.
            Employee employee = EmployeeModel.GetEmployee(packagerNO, EmployeeRole.PACKAGER);
            if (employee != null)
            {
                this.packagerId = employee.Id;
                this.packagerNO = employee.NO;
                Q("#packager_list").SetValue(this.packagerId);
                Q("#span_user_no_packager").SetValue("工号" + this.packagerNO);
                Q("#edt_stockout_no").SetState(ElementState.STATE_FOCUS);
            }
            else
            {
                ShowErrorMsg("工号:" + packagerNO + " 不为打包员或者不存在", false);
                Q("#edt_packagerno").SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                return;
            }
        }

        [SelectChanged("#packager_list")]
        void OnSelectChangePackager(Element e)
        {
            // A non-positive id clears the displayed number but leaves the stored packager
            // unchanged; an id whose lookup returns null changes nothing.
            int packagerId = e.IntegerValue;
            if (packagerId > 0)
            {
                Employee employee = EmployeeModel.GetEmployee(packagerId, EmployeeRole.PACKAGER);
                if (employee != null)
                {
                    Q("#span_user_no_packager").SetValue("工号" + employee.NO);
                    this.packagerId = packagerId;
                    this.packagerNO = employee.NO;
                }
            }
            else
            {
                Q("#span_user_no_packager").SetValue(string.Empty);
                return;
            }
        }

        [SelectChanged("[field='package_id']")]
        void OnSelectChangePackage(Element e)
        {
            // Package id 0 sets the estimate to 0. Any other id shows that package's weight from
            // goods_goods_get_package3, defaulting to 0 when the weight is missing.
            int packageId = e.IntegerValue;
            decimal packagerWeight = 0;
            if (packageId == 0)
            {
                Q("#edt_esti_weight").SetValue(0);
            }
            else
            {
                Row package = DB.Row("goods_goods_get_package3", new Dictionary<string, object> {
                    { "id" , packageId}
                });
                packagerWeight = package["weight"].ToDecimal(0);
            }
            Q("#edt_esti_weight").SetValue(packagerWeight);
        }

        /// <summary>
        /// Success messages are only shown in blue. Failures are shown in red, raised as an alert,
        /// and return focus to the stockout number input.
        /// </summary>
        void ShowErrorMsg(string errorMsg, bool bSucceed)
        {
            Element elem = Q("#txt_stockouterror");
            elem.SetValue(errorMsg);
            if (bSucceed)
            {
                elem.SetStyleAttr("color", "blue");
            }
            else
            {
                elem.SetStyleAttr("color", "red");
                Alert(errorMsg);
                Q("#edt_stockout_no").SetState(ElementState.STATE_FOCUS);
            }
        }

    }
}
