/*
 * A small dialog that picks logistics companies for an append import. OnLoad preselects
 * args.LogisticsId, and save splits the selector's comma-separated value into args.logisticsList
 * before closing with IDOK.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "setting/logistics/logistics_stop_deliver_area_update_import.html", Title = "追加导入", Width = 300, Height = 250)]
    class LogistcsStopDeliverAreaUpdateImportWindow : BaseWindow<LogistcsStopDeliverAreaUpdateImportParam>
    {
        public LogistcsStopDeliverAreaUpdateImportWindow()
        {
        }
        protected override void OnLoad()
        {
            Element elementLogisticsList = Q("#logistics_list");
            elementLogisticsList.SetValue(args.LogisticsId);
        }
        [Click("#btn_save")]
        void OnClick(Element e)
        {
            Element elementLogisticsList = Q("#logistics_list");
            // With no selection, the user gets an alert and the dialog stays open, leaving
            // args.logisticsList untouched.
            if(string.IsNullOrEmpty(elementLogisticsList.StringValue.ToString()))
            {
                Alert("请选择物流公司");
                return; 
            }
            // For example, a value of "3,7" becomes the list ["3", "7"]; the ids stay strings and
            // are not trimmed.
            string[] logisticsArray = elementLogisticsList.StringValue.ToString().Split(new char[] { ','});
            args.logisticsList=new List<string>(logisticsArray);  
            EndDialog(IDOK);
        }
    }
}
