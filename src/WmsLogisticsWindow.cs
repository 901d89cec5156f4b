/*
 * WmsLogisticsWindow maps a warehouse's WMS logistics entries, identified by the window argument,
 * to system logistics. Rows hold a name, code, type and system logistics id. Each row's logistics
 * select is filtered by that row's type. A row's rec id tells saved rows (non-zero) from rows
 * added locally (zero). Save splits rows into updates and inserts and sends both lists in one
 * call.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
namespace LorreZo.Control
{
    [Htmlayout.Window(View = "setting/warehouse/wms_logistics.html", Title = "WMS物流管理", Width = 500, Height = 450, Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX)]
    internal class WmsLogisticsWindow : BaseWindow<int>
    {
        override protected void OnLoad()
        {
            Q("#logistics_list").DbBind("setting.Warehouse.getWmsLogisticsList", new object[] { args });
            // DbBind fills the rows before the per-row options are loaded. Each row's logistics
            // select is then bound for its type and set from the row's data-logistics_id, and an
            // id of 0 or less leaves the select unset.
            Q("#logistics_list").ForEach(delegate (Element tr)
            {
                Element element = tr.Q("td [field=logistics_id]");
                int wmsType = tr.Field("type").IntegerValue;
                element.DbBindSelect("setting.Logistics.wmsType", new object[] { wmsType });
                int recId = tr.GetData("logistics_id", 0);
                if (recId > 0)
                {
                    element.SetValue(recId);
                }
            }, ":root > tr:not(.header)");
        }
        [Htmlayout.Click("#btn_add")]
        private void OnAdd()
        {
            TextInput nameElement = new TextInput
            {
                Title = "WMS物流名称:"
            };
            TextInput logisticElement = new TextInput
            {
                Title = "WMS物流编码:"
            };
            // Only OK continues. Any other result adds no row.
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { nameElement, logisticElement }, null) != IDOK)
            {
                return;
            }
            Dictionary<string, object> logisticDic = new Dictionary<string, object>
            {
                {
                    "name"
       ,nameElement.Value},
                {
                    "logistics_code"
       ,logisticElement.Value}
            };
            // The new row is cloned from the template and has rec id 0. It stays local until save
            // inserts it, and its logistics select has no options bound yet.
            Element evlement = Q("#logistics_list_tmp >tr").Clone().AppendTo(Q("#logistics_list"));
            evlement.Bind(logisticDic);
        }
        [Htmlayout.Click("#btn_download")]
        private void OnDownload()
        {
            if (!Confirm("确定下载物流公司吗?"))
            {
                return;
            }
            DB.Exec("setting.Warehouse.downloadWmsLogistics", new object[] { args });
            Q("#logistics_list").DbRefresh();
        }
        [Htmlayout.Click("#btn_delete")]
        private void OnDelete()
        {
            Element tr = Q("#logistics_list >tr:checked");
            if (tr == null)
            {
                Alert("请选择要删除的WMS物流");
                return;
            }
            if (!Confirm("确定删除所选WMS物流吗?"))
            {
                return;
            }
            // An unsaved row with rec id 0 is only removed from the table. A saved row is deleted
            // in the database, and then the list is reloaded.
            if (tr.RecId() == 0)
            {
                tr.Destroy();
                return;
            }
            DB.Exec("setting.Warehouse.deleteWmsLogistics", new object[] { tr.RecId() });
            Q("#logistics_list").DbRefresh();
        }
        [Htmlayout.SelectChanged("td [field=type]")]
        private void OnWmsLogisticsChange(Element e)
        {
            Element element = e.SelectParent("tr").Q("td [field=logistics_id]");
            int type = e.IntegerValue;
            // Changing a row's type rebinds that row's logistics options to the new type.
            element.DbBindSelect("setting.Logistics.wmsType", new object[] { type });
        }
        [Htmlayout.Click("#btn_save")]
        private void OnSave()
        {
            List<Dictionary<string, int>> updateLogisticsList = new List<Dictionary<string, int>>();
            List<Dictionary<string, string>> newLogisticsList = new List<Dictionary<string, string>>();
            bool valid = true;
            Q("#logistics_list").ForEach(tr =>
            {
                string code = tr.Field("logistics_code").StringValue;
                int logisticsId = tr.Field("logistics_id").IntegerValue;
                int type = tr.Field("type").IntegerValue;
                string name = tr.Field("name").StringValue;
                // Any row without a system logistics id blocks the whole save. The lambda's return
                // only skips the current row, and the alert follows the loop.
                if (logisticsId == 0)
                {
                    valid = false;
                    return;
                }
                // New rows send code, logistics id, type and name as strings.
                if (tr.RecId() == 0)
                {
                    Dictionary<string, string> Logisticsinfo = new Dictionary<string, string>
                    {
                        {
                            "logistics_code",code},
                        {
                            "logistics_id",logisticsId.ToString()},
                        {
                            "type",type.ToString()},
                        {
                            "name",name}
                    };
                    newLogisticsList.Add(Logisticsinfo);
                    return;
                }
                // Existing rows send only rec_id, logistics_id and type as integers. Name and code
                // edits are not included.
                Dictionary<string, int> Info = new Dictionary<string, int>
                {
                    {
                        "rec_id",tr.RecId()},
                    {
                        "logistics_id",logisticsId},
                    {
                        "type",type}
                };
                updateLogisticsList.Add(Info);
            }, ":root > tr:not(.header)");
            if (!valid)
            {
                Alert("存在物流映射没有选择系统物流，请选择物流或者删除该映射");
                return;
            }
            // Both lists go with the window argument in one call, even when one of them is empty.
            DB.Call("setting.Warehouse.updateWmsLogistics", new object[] { args, updateLogisticsList, newLogisticsList });
            EndDialog(1);
        }
    }
}
