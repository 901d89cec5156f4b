/*
 * Shows a list of barcode scanners by serial port, built by merging the saved scanner
 * configuration with the COM ports present right now. LoadConfig reads a JSON array from the
 * LDB.Cfg key and appends one template row per entry. It then appends a default row for each
 * present port that has no saved entry. SaveConfig serialises the rows back under the same key.
 * Deleting only removes rows from the view, so the stored configuration changes only when Save is
 * pressed. When args.openMissingValidation is set, the list is shown with its editing controls
 * disabled.
 */
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using System.Linq;
using System.Collections.Generic;
using System;

namespace LorreZo.Control
{
    [Window(
        View = "stock/stock_sales/barcode_scanner_com.html",
        Title = "扫码枪列表串口模式",
        Style = Style.WS_OVERLAPPED,
        Width = 960,
        Height = 640
    )]
    class StockSalesBarcodeScannerUsbComList : BaseWindow<MissingValidation>
    {
        protected override void OnLoad()
        {
            this.Maximize();
            LoadConfig();
            if (args.openMissingValidation)
            {
                // In missing-validation mode, delete, save and the list itself are disabled, so
                // the window is view-only.
                Q("#btn_del").SetState(ElementState.STATE_DISABLED);
                Q("#btn_save").SetState(ElementState.STATE_DISABLED);
                Q("#barcode_scaner_list").SetState(ElementState.STATE_DISABLED);
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_refresh")]
        private void OnRefresh()
        {
            // The list is cleared first because LoadConfig only appends, and reloading without
            // clearing would duplicate every row.
            Q("#barcode_scaner_list").ListViewClear();
            LoadConfig();
        }

        [Click("#btn_save")]
        private void OnBtnSave()
        {
            if (Confirm("未填写名称和波特率的将不会被保存，是否继续", "仓储管理系统"))
            {
                SaveConfig();
                Alert("保存成功", false, "仓储管理系统");
            }
        }

        [Click("#btn_del")]
        private void OnDelScaner()
        {
            var barcodeScanerListView = Q("#barcode_scaner_list");
            if (barcodeScanerListView.NoneSelectedRow())
            {
                Alert("请选择要删除的扫码枪", false, "仓储管理系统");
                return;
            }
            if (!Confirm("确定要删除所选的扫码枪吗？", "仓储管理系统"))
            {
                return;
            }

            // Rows are removed from the view only; the saved configuration keeps them until
            // SaveConfig overwrites it.
            barcodeScanerListView.FindAll("tr:checked").ForEach(tr => {
                tr.Destroy();
            });
        }

        private Element AddScaner(string ownName, string scanerName, string baudRate)
        {
            // A row is cloned from the hidden template table and appended before its fields are
            // filled, and it is returned so the caller can set attributes on it.
            Element tr = Q("table.temp > tr").Clone();
            Element barcodeScanerList = Q("#barcode_scaner_list");

            barcodeScanerList.Append(tr);

            tr.Field("ownName").SetText(ownName);
            tr.Field("comName").SetText(scanerName);
            tr.Field("baudRate").SetText(baudRate);

            return tr;
        }

        private void LoadConfig()
        {
            string scanerJson = (string)LDB.Cfg["stock_sales_miss_validation_scaners_cominfo"];
            string[] comNames = ScanProvider.GetComNames();
            List<string> onlineComs = new List<string>();
            if (!String.IsNullOrEmpty(scanerJson))
            {
                // The stored value must be a JSON array of objects whose ownName, comName and
                // baudRate are strings; any other shape fails at these casts.
                List<object> scaners = (List<object>)CommonUtil.JSON.Decode(scanerJson);
                foreach (IDictionary<string, object> scaner in scaners)
                {
                    string ownName = (string)scaner["ownName"];
                    string comName = (string)scaner["comName"];
                    string baudRate = (string)scaner["baudRate"];

                    Element tr = AddScaner(ownName, comName, baudRate);
                    
                    // A saved entry whose port is present is marked online and remembered, so the
                    // loop below does not add that port a second time; a saved port that is absent
                    // stays listed without the mark.
                    if (comNames.Contains(comName))
                    {
                        tr.SetAttr("online", String.Empty);
                        onlineComs.Add(comName);
                    }
                }
            }

            foreach (string comName in comNames)
            {
                // Example: saved entry COM3 with ports COM3 and COM4 present gives the saved COM3
                // row plus a new COM4 row with an empty name and baud 19200.
                if (!onlineComs.Contains(comName))
                {
                    Element tr = AddScaner(String.Empty, comName, "19200");
                    // Unsaved ports are flagged as error in missing-validation mode, and otherwise
                    // marked online.
                    if (args.openMissingValidation)
                    {
                        tr.SetAttr("error", String.Empty);
                    }
                    else
                    {
                        tr.SetAttr("online", String.Empty);
                    }
                }
            }
        }

        private void SaveConfig()
        {
            List<Dictionary<string, object>> json = new List<Dictionary<string, object>>();

            ForEach(element =>
             {
                 Dictionary<string, object> scaner = new Dictionary<string, object>();

                 string ownName = element.Field("ownName").StringValue;
                 string baudRate = element.Field("baudRate").StringValue;
                 // Rows lacking a name or baud rate are dropped, as the confirm text warns, so
                 // auto-added port rows are saved only after they are given a name.
                 if (!(String.IsNullOrEmpty(ownName) || String.IsNullOrEmpty(baudRate)))
                 {
                     scaner["ownName"] = ownName;
                     scaner["comName"] = element.Field("comName").StringValue;
                     scaner["baudRate"] = baudRate;

                     json.Add(scaner);
                 }
                 
            }, "#barcode_scaner_list > tr:not(.header)");

            // The whole key is overwritten, so rows deleted from the view disappear from the
            // configuration here.
            LDB.Cfg["stock_sales_miss_validation_scaners_cominfo"] = CommonUtil.JSON.Stringify(json);
        }
    }
}
