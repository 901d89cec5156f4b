/*
 * Sets a point value for the logistics ids and target passed in args. The point_type select
 * changes the input filter, and save checks the value and passes the form inputs to
 * addLogisticsFeePoint before closing with result 1.
 */
using Htmlayout;
using System.Text.RegularExpressions;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(
        View = "fenxiao/fenxiao/logistics/logistics_point_new.html",
        Title = "设置提点",
        Style = Style.WS_DLGFRAME,
        Width = 520,
        Height = 290)]
    class FenxiaoLogsiticsPointNewWindow : BaseWindow<LogisticsPointParams>
    {
        protected override void OnLoad()
        {
            ChangePointType();
        }

        [SelectChanged("[field='point_type']")]
        void ChangePointType()
        {
            var typeVal = this.Q("[field='point_type']").IntegerValue;
            // Type 1 accepts only digits and a dot; any other type also accepts a minus sign.
            if (typeVal == 1)
            {
                this.Q("[field='point_value']").SetAttr("filter", "0~9.");
            }
            else
            {
                this.Q("[field='point_value']").SetAttr("filter", "-.0~9.");
            }
        }

        [ Htmlayout.Click("#btn_save")]
        void save()
        {
            var Dic = this.Q("#pointDiv").Inputs("[field]:not([not_update]):not([not_insert])");

            var point_value = this.Q("[field='point_value']").DecimalValue;
            var type = this.Q("[field='point_type']").IntegerValue;
            // A zero value of type 2 skips the format check. Otherwise the text needs an optional
            // sign, digits and up to two decimals, so "-1.25" passes while "1.234" and ".5" fail.
            if (type == 2 && point_value == 0)
            {
                Dic["point_value"] = 0;
            }
            else if (!Regex.IsMatch(this.Q("[field='point_value']").StringValue, @"^(\-|\+)?\d+(\.\d{0,2})?$"))
            {
                Alert("请正确填写提点值(小数点后保留两位)");
                return;
            }
            try
            {
                DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.addLogisticsFeePoint", Dic, args.LogisticsIdList, args.TargetId);
            }
            catch
            {
                throw;
            }
            EndDialog(1);
        }
    }
}
