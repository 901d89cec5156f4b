/*
 * Edits the barcode extraction rules for one selected type in a table, and saves or test-runs them
 * through server calls. On load and on every type change, the table is rebound from
 * getSysExtractBarcode, and each row's inputs are greyed and disabled to match its extraction way.
 * Way 0 uses a regular expression and group; any other way uses barcode length, start position and
 * intercept length. GetConfigList turns the visible rows into dictionaries and throws an
 * AlertException on the first missing field or repeated priority, so both save and test stop
 * before their server call. The type field is shared state: it picks which rules are loaded and is
 * stamped on every row sent to the server.
 */
using System.Web;
using Htmlayout;
using LorreZo.Model;
using WebSocketSharp;
using System.Collections.Generic;
using CommonUtil;
using System.Resources;

namespace LorreZo.Control
{
    [Window(View = "setting/setting_extract_barcode.html", Title = "条/编码截取规则", Width = 865, Height = 500, Style = Style.WS_CAPTION)]
    class SysExtractBarcodeWindow : BaseWindow<string>
    {
        /// <summary>
        /// Rule type currently shown. It starts at 1, is replaced from the #type selector, is
        /// passed to the load query and is written into every saved or tested row.
        /// </summary>
        private int type = 1;

        public SysExtractBarcodeWindow()
        {
        }

        protected override void OnLoad()
        {
            refreshTable();
        }


        private void refreshTable()
        {
            var tbody = Q("#extract_barcode_list");

            // The rows are rebound for the current type. A child count of 1 is taken as an empty
            // list, and one blank row is then appended so there is something to edit.
            tbody.DbBind("setting.SysSetting.getSysExtractBarcode", type);
            if (tbody.ChildrenCount == 1)
            {
                OnClickAddExtractBarcode();                
            }
            else
            {
                // Loaded rows are marked for editing and their extraction way is locked, so a
                // stored rule keeps its way. The opposite group of inputs is then greyed according
                // to that stored way.
                tbody.ForEach((tr) =>
                {
                    tr.SetAttr("edit");
                    tr.Field("extract_way").SetState(ElementState.STATE_DISABLED);

                    var extract_way = tr.Field("extract_way").IntegerValue;
                    // Way 0 is the regex mode, so the fixed-position fields are disabled. For any
                    // other value, the regex fields are disabled instead.
                    if (extract_way == 0)
                    {
                        tr.ForEach((td) =>
                        {
                            td.SetState(ElementState.STATE_DISABLED).SetStyleAttr("background", "#D3D3D3");
                        }, "[field='barcode_length'],[field='start_intercept_position'],[field='intercept_length']");
                    }
                    else
                    {
                        tr.ForEach((td) =>
                        {
                            td.SetState(ElementState.STATE_DISABLED).SetStyleAttr("background", "#D3D3D3"); ;
                        }, "[field='regular_expression'],[field='regular_expression_group']");
                    }
                }, "tr:not([deleted]):not(.header)");
            }
        }

        [SelectChanged("#type")]
        void OnTypeChanged()
        {
            // The table is rebound from the server for the newly selected type.
            this.type = Q("#type").IntegerValue;
            this.refreshTable();
        }

        [Click("#btn_new_extract_barcode")]
        void OnClickAddExtractBarcode()
        {
            var count = Q("#extract_barcode_list");
            // The check reads the list's raw child count, so a new row is refused once that count
            // is above 40.
            if (count.ChildrenCount > 40)
            {
                this.Alert("最多可以添加40条!", false, "旺店通ERP旗舰版");
                return;
            }

            // A new row is cloned from the hidden template with its fixed-position fields greyed,
            // which matches regex mode. OnExtractWayEditChanged swaps the groups when the way is
            // changed.
            Q("#extract_barcode_list_template > tr")
                .Clone()
                .SetAttr("edit")
                .AppendTo(Q("#extract_barcode_list"))
                .ForEach(e =>
                {
                    e.SetState(ElementState.STATE_DISABLED).SetStyleAttr("background", "#D3D3D3");
                }, "[field='barcode_length'],[field='start_intercept_position'],[field='intercept_length']");

        }

        [Click("#btn_delete_extract_barcode")]
        void OnCickDeleteExtractBarcode()
        {
            // Q yields null when no row is checked, so this covers an empty selection before
            // asking for confirmation.
            var tr = Q("#extract_barcode_list > tr:checked");
            if (tr == null)
            {
                this.Alert("请选择要删除的配置!", false, "旺店通ERP旗舰版");
                return;
            }

            if (this.Confirm("确定要将选择的配置删除吗？", "旺店通ERP旗舰版"))
            {
                List<Element> deleteList = new List<Element>();
                List<int> deleteListForDB = new List<int>();
                // Every checked data row is removed from the table. Only rows with a positive
                // record id are sent for server deletion, because new unsaved rows have none. The
                // server delete runs right after confirmation, independent of Save.
                this.Q("#extract_barcode_list").ForEach((element) => {
                    if (element.RecId() > 0)
                    {
                        deleteListForDB.Add(element.RecId());
                    }

                    deleteList.Add(element);

                }, "tr:not(.header):checked");

                if (deleteList.Count > 0)
                {
                    deleteList.ForEach((e) => {
                        e.Destroy(delete: true);

                    });
                }

                if (deleteListForDB.Count > 0)
                {
                    DB.Call("setting.SysSetting.deleteSysExtractBarcode", deleteListForDB);

                }
            }
        }

        [SelectChanged("widget[field=extract_way]")]
        void OnExtractWayEditChanged(Element e)
        {
            // Applies to the way selector in any row, new or loaded. It enables one field group
            // and disables the other within that row only, clearing the grey background on the
            // enabled fields.
            var extractWay = e.Value.ToInteger();
            var tr = e.SelectParent("tr");
            if (extractWay == 0)
            {
                tr.ForEach((td) =>
                {
                    td.SetState(ElementState.STATE_DISABLED).SetStyleAttr("background", "#D3D3D3");
                }, "[field='barcode_length'],[field='start_intercept_position'],[field='intercept_length']");

                tr.ForEach((td) =>
                {
                    td.SetState(0, ElementState.STATE_DISABLED, false).SetStyleAttr("background", null);
                }, "[field='regular_expression'],[field='regular_expression_group']");
            }
            else
            {
                tr.ForEach((td) =>
                {
                    td.SetState(0, ElementState.STATE_DISABLED, false).SetStyleAttr("background", null);
                }, "[field='barcode_length'],[field='start_intercept_position'],[field='intercept_length']");

                tr.ForEach((td) =>
                {
                    td.SetState(ElementState.STATE_DISABLED).SetStyleAttr("background", "#D3D3D3");
                }, "[field='regular_expression'],[field='regular_expression_group']");
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // GetConfigList throws on an invalid row, which leaves the dialog open and nothing
            // saved.
            var configList = this.GetConfigList();
            if (configList.Count == 0)
            {
                this.Alert("列表没有数据，无需保存", false, "旺店通ERP旗舰版");
                return;
            }

            DB.Call("setting.SysSetting.saveSysExtractBarcode", configList);
            this.Alert("保存成功！", false, "旺店通ERP旗舰版");
            this.EndDialog(1);
        }

        /// <summary>
        /// Builds one dictionary per visible data row with the same keys in every mode; unused
        /// fields are filled with an empty string or 0. Example: a way-1 row with length 13, start
        /// 3, intercept 6 and priority 2 yields regular_expression "", group 0, barcode_length 13,
        /// start_intercept_position 3, intercept_length 6, priority 2, plus rec_id and type.
        /// </summary>
        protected List<Dictionary<string, object>> GetConfigList()
        {
            var configList = new List<Dictionary<string, object>>();
            // Priorities must be unique across all rows. HashSet.Add returns false on a repeat, so
            // two rows with priority 2 stop the whole build.
            HashSet<int> prioritySet = new HashSet<int>();

            Q("#extract_barcode_list").ForEach((tr) =>
            {
                Dictionary<string, object> config = new Dictionary<string, object>();

                int extractWay = tr.Field("extract_way").IntegerValue;
                config.Add("extract_way", extractWay);
                if(extractWay == 0)
                {
                    string regular = tr.Field("regular_expression").Value.ToString();
                    if (string.IsNullOrEmpty(regular))
                    {
                        throw new AlertException("正则表达式不能为空，请检查");
                    }
                    config.Add("regular_expression", regular);

                    var group = tr.Field("regular_expression_group").Value.ToInteger();
                    config.Add("regular_expression_group", group);

                    config.Add("barcode_length", 0);
                    config.Add("start_intercept_position", 0);
                    config.Add("intercept_length", 0);
                }
                else
                {

                    config.Add("regular_expression", string.Empty);
                    config.Add("regular_expression_group", 0);

                    string barcode_length = tr.Field("barcode_length").Value.ToString();
                    if (string.IsNullOrEmpty(barcode_length))
                    {
                        throw new AlertException("条码长度不能为空，请检查");
                    }
                    config.Add("barcode_length", barcode_length.ToInteger());

                    string start_intercept_position = tr.Field("start_intercept_position").Value.ToString();
                    if (string.IsNullOrEmpty(start_intercept_position))
                    {
                        throw new AlertException("开始截取位不能为空，请检查");
                    }
                    config.Add("start_intercept_position", start_intercept_position.ToInteger());

                    string intercept_length = tr.Field("intercept_length").Value.ToString();
                    if (string.IsNullOrEmpty(intercept_length))
                    {
                        throw new AlertException("截取长度不能为空，请检查");
                    }
                    config.Add("intercept_length", intercept_length.ToInteger());
                }

                string priority = tr.Field("priority").Value.ToString();
                if (string.IsNullOrEmpty(priority))
                {
                    throw new AlertException("优先级不能为空，请检查");
                }

                if (!prioritySet.Add(priority.ToInteger())) {
                    throw new AlertException("优先级存在重复值，请检查");
                }

                config.Add("priority", priority.ToInteger());
                // rec_id ties the row to its stored record so the save call can tell existing
                // rules from new ones.
                config.Add("rec_id", tr.RecId());               
                config.Add("type", this.type);

                configList.Add(config);
            }, "tr:not([deleted]):not(.header)");
            return configList;
        }
       

        [Click("#btn_extract_barcode_test")]
        void OnClickExtractBarcodeTest(Element e)
        {
            // Runs the current, unsaved rules against the test barcode on the server, with the
            // same validation as Save. The returned value is shown in #barcode_value.
            var config_list = this.GetConfigList();
            if (config_list.Count == 0)
            {
                this.Alert("列表没有数据，请添加数据后测试", false, "旺店通ERP旗舰版");
                return;
            }

            string barcode = Q("#test_barcode").StringValue;
            object result = DB.Call("goods.Barcode.extractBarcodeTest", barcode, config_list);

            Q("#barcode_value").SetValue(result);
        }

    }
}
