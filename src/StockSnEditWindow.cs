/*
 * Edits one serial-number record, or applies one set of values to several records, depending on
 * args["isBatch"]. OnLoad sets the form up for the chosen mode. OnClickSave sends the form fields
 * to wms.GoodsSN.update or wms.GoodsSN.batchUpdate and then closes the dialog.
 */
using System;
using CommonUtil;
using System.Collections.Generic;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Model;
namespace LorreZo.Control
{
    [Window(View = "stock/stock_sn/stock_sn_edit.html", Title = "序列号修改", 
        Style = (Style)0x10010000, Width = 400,Height = 460)]
    class StockSnEditWindow : BaseWindow<Dictionary<string, object>>
    {   
        /// <summary>
        /// Set from args in OnLoad and read by OnClickSave to choose between a single update and a
        /// batch update.
        /// </summary>
        private bool isBatch;
        protected bool openActualWeightMange = false;

        #region 构造函数

        public StockSnEditWindow()
        {
           
        }

        protected override void OnLoad()
        {
            openActualWeightMange = DB.Cfg.Get("show_stock_actual_weight_manage_rules", false); 
            if (args != null)
            {
                isBatch = args["isBatch"].ToBool();
                if (isBatch)
                {
                    // In batch mode the sn field only shows the combined serial numbers as text
                    // and cannot be edited.
                    string totalSn = args["totalSn"].ToString();
                    Q("[field=warehouse_id]").SetValue(args["warehouse_id"]);
                    Q("[field=sn]").SetValue(totalSn);
                    Q("[field=sn]").SetAttr("title", totalSn);
                    Q("[field=sn]").SetState(ElementState.STATE_READONLY);
                }
                else
                {
                    // Single mode loads the record for recId into the form.
                    Q("#sn_info").DbBind("wms.GoodsSN.getOne", args["recId"]);
                    //判断状态，只有这几个状态可以编辑
                    var status = (int)args["status"];
                    // Any status other than 10, 15 or 20 disables the sn field.
                    if (status != 10 &&
                        status != 15 &&
                        status != 20)
                    {
                        Q("[field=sn]").SetState(ElementState.STATE_DISABLED);
                    } 
                }
                if (openActualWeightMange)
                {
                    Q("[field=weight]").SetState(ElementState.STATE_READONLY);
                }
            }
        }

        private void UnOnload()
        {
        }
        #endregion

        #region 保存按钮

        [Click("#btn_save")]
        private void OnClickSave()
        {
            Dictionary<String, Object> saveData = Q("#sn_info").Fields(false, "warehouse_id", "sn", "weight", "second_sn", 
                "prop1", "prop2", "prop3", "prop4", "custom_price1", "custom_price2");
            if (isBatch)
            {
                // A batch save sends the same field values for every id in recIds.
                var recIds = args["recIds"];
                DB.Exec("wms.GoodsSN.batchUpdate", recIds, saveData);
            }
            else
            {
                var recId = (int)args["recId"];
                // A single save adds the record id to the collected field values.
                saveData["rec_id"] = recId;
                DB.Exec("wms.GoodsSN.update", saveData);
            }
            
            // The dialog closes with 1 once the call returns, which lets the caller refresh its
            // list.
            EndDialog(1);
        }

        #endregion
    }
}
