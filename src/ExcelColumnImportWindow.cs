/*
 * Modal dialog for entering a column of values (IDs, order numbers and the like) by typing or
 * pasting them, or by picking one column of a spreadsheet file; the result is left in
 * args.ColumnData. Text in #src_tids is split on the separator chosen in the tids_separator field,
 * trimmed, capped at args.MaxRowCount entries and checked against args.MaxCharCount. OnSave does
 * this check for the normal OK path. The two save-condition handlers also store the raw text,
 * separator and idType as JSON menu entries, both through a DB.Row call and as a replace into the
 * local user_data table. The spreadsheet import only fills #src_tids; the user still has to
 * confirm with one of the save buttons.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Service;
using LorreZo.Model;
using System.Linq;

namespace LorreZo.Control
{
    /// <summary>
    /// Window whose body attributes (show_mode, show_mode2, show_mode3) and #union state are set
    /// from args in OnLoad, so the same view serves several callers.
    /// </summary>
    [WindowAttribute(View = "common/import/import_excel_column.html", Title = "请输入...", Style = Style.WS_POPUPWINDOW | Style.WS_DISABLED | Style.WS_DLGFRAME | Style.WS_THICKFRAME, Width = 900, Height = 500)]
    public class ExcelColumnImportWindow:BaseWindow<ExcelColumnImportParams>
    {
        protected override void OnLoad()
        {
            if (args.Title != null) SetTitle(args.Title);
            if (!args.showUnion) Q("body").SetAttr("show_mode", "block");
            if (args.isUnion) Q("#union").SetState(ElementState.STATE_CHECKED);
            if (args.unionDisabled) Q("#union").SetState(ElementState.STATE_DISABLED);

            // openType 1 sets show_mode2 to "condition2"; openType 2 sets only show_mode2; any
            // other value sets show_mode2 to "condition" and show_mode3 to "condition3".
            if (args.openType == 1)
            {
                Q("body").SetAttr("show_mode2", "condition2");
                Q("body").SetAttr("show_mode3", "condition3");
            }
            else if (args.openType == 2)
            {
                Q("body").SetAttr("show_mode2", "condition");
            }
            else
            {
                Q("body").SetAttr("show_mode2", "condition");
                Q("body").SetAttr("show_mode3", "condition3");
            }

            
            // When the dialog is opened from an existing saved condition, its JSON "data"
            // attribute restores the saved separator and raw text; undecodable data is ignored.
            if (null != args.element)
            {
                var data = (IDictionary<string, object>)JSON.SafeDecode(args.element.Attr("data"), null);
                if (data != null)
                {
                    Q("[field='tids_separator']").SetValue((int)data["separator"],true);
                    Q("#src_tids").SetValue((string)data["list"],true);
                }            
            }
        }

        [Click("#save_search_condition")]
        void OnSaveSearchCondition()
        {
            Element element = args.element;
            if (null == element)
            {
                return;
            }
            // Keeps any keys already stored on the element and overwrites list, separator and
            // idType below.
            var data = (IDictionary<string, object>)JSON.SafeDecode(element.Attr("data"), null) ?? new Dictionary<string, object>();

            int separator = Q("[field='tids_separator']").IntegerValue;
            char[] defaultSplitter = new char[] { '\n', ' ', ',', ';' };

            string sIds = Q("#src_tids").StringValue;
            if (String.IsNullOrEmpty(sIds))
            {
                Alert("请输入数据", false, "示例管理系统");
                return;
            }
            // The separator field is 1-based into defaultSplitter; line breaks always split as
            // well. Example: separator 3 splits "a, b\r\nc" on ',', '\r' and '\n' into "a", " b",
            // "c", and the trim below turns " b" into "b".
            string[] sDataList = sIds.Split(new []{defaultSplitter[separator-1],'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
            // Separator 2 is the space, so entries already contain no spaces and are left
            // untrimmed.
            if (separator != 2)
            {
                for (int i = 0; i < sDataList.Count(); i++)
                {
                    sDataList[i] = sDataList[i].Trim();
                }
            }
            // Extra rows are dropped after the alert rather than rejected. With MaxRowCount 100,
            // 150 entries keep the first 100.
            if (sDataList != null && sDataList.Length > args.MaxRowCount)
            {
                Alert(String.Format("输入数据超过{0},超过部分忽略!",args.MaxRowCount), false, "示例管理系统");
                args.ColumnData = sDataList.Skip(0).Take(args.MaxRowCount).ToArray();
            }
            else
            {
                args.ColumnData = sDataList;
            }
            // A single over-long entry aborts the save, so nothing is written to either store.
            for (int i = 0; i < args.ColumnData.Length; i++)
            {
                if (args.ColumnData[i].Length > args.MaxCharCount)
                {
                    Alert(String.Format("第{0}个数据{1}超过{2}个字符!", i + 1, args.ColumnData[i],args.MaxCharCount), false, "示例管理系统");
                    return;
                }
            }

            // The raw text, not the split list, is stored, so reopening restores exactly what was
            // typed.
            data["list"] = sIds;
            data["separator"] = separator;
            data["idType"] = args.idType;
            string dataJs = JSON.Stringify(data);
            // The key combines idType and morePopupFlag, e.g. idType 1 and flag "x" give
            // "fixed1_qc_x".
            string key_name = "fixed" + args.idType + "_qc_" + args.morePopupFlag;
            string sMemo = element.Attr("value");
            int pTag = element.AttrInt("parent_tag");
            // The returned row supplies the tag and priority for the new entry, and the local copy
            // below reuses them.
            var m = DB.Row("setting.UserCfgData.insertMenu", 3, key_name, sMemo, pTag, dataJs, "private");
            int tag = CommonUtil.ExtensionMethods.ToInteger(m["tag"]);
            int priority = CommonUtil.ExtensionMethods.ToInteger(m["priority"]);
            // The local key gets "--3--" plus the tag, which OnSaveSearchCondition2 later parses
            // back out.
            key_name += "--3--" + tag;
            LDB.Exec("replace into user_data(key, data, parent_tag, user_id, is_builtin, priority) values(?, ?, ?, ?, ?,?)",
                key_name, dataJs, pTag, Session.UID(), 0, priority);
            EndDialog(1);
        }

        [Click("#save_search_condition2")]
        void OnSaveSearchCondition2()
        {
            // OnSave runs first so ColumnData and isUnion are set; the menu entry is saved only
            // when its validation passed.
            OnSave();
            // OnSave has already validated the input, filled ColumnData and called EndDialog(1) at
            // this point; the entries below are written only when that validation passed.
            if (!saveValid) return;
            int _idType = args.idType;
            // The label follows idType: 1, 3 and 4 each have their own name, and every other value
            // falls to the last one.
            string typeName = _idType == 1?"原始单号":
                _idType == 3?"订单编号":
                _idType == 4?"客户网名":
                "电话号码";
            string flag = "qc_" + args.morePopupFlag;

            int tag;
            string key_attr = "fixed" + _idType + "_" + flag;
            string key_pfx = key_attr + "--3--";
            string key_like = key_pfx + "%";
            // Looks for an existing parent menu for this idType and flag. It must have parent_tag
            // 0 and a positive user_id, and the lowest key wins.
            var _m = LDB.Row("select key,data,user_id from user_data where key like ? and parent_tag=? and user_id >0 order by key asc",
            key_like, 0);

            // With no parent yet, one is created with a memo-only JSON body. The returned tag
            // becomes the parent_tag of the entry saved below.
            if (_m == null)
            {
                string memo = typeName + "常用搜索";
                Dictionary<string, object> dicData = new Dictionary<string, object>
                {
                    {"memo",memo}
                };
                string jsData = JSON.Stringify(dicData);

                // 这里直接插入菜单
                var m = DB.Row("setting.UserCfgData.insertMenu2", 3, key_attr, -1, 0, jsData, "private");
                tag = CommonUtil.ExtensionMethods.ToInteger(m["tag"]);
                int priority = CommonUtil.ExtensionMethods.ToInteger(m["priority"]);

                string parent_key = key_pfx + tag;
                LDB.Exec("replace into user_data(key,data,parent_tag,user_id,is_builtin,priority) values(?,?,?,?,?,?)", parent_key, jsData, 0, Session.UID(), 0, priority);
            }
            else
            {
                // Recovers the parent tag from the key suffix, e.g. "fixed1_qc_x--3--42" gives 42.
                string key = (string)_m["key"];
                int pos = key.IndexOf("--3--");
                string _tag = key.Substring(pos + 5);
                tag = CommonUtil.ExtensionMethods.ToInteger(_tag);
            }
            
            string sFormatTime = DateTime.Now.ToString("yyyyMMdd");

            // The memo gets the date plus the session timestamp from its sixth character on, so
            // entries saved on the same day still get distinct names.
            string sMemo = typeName + "批量查询_" + sFormatTime + Session.Timestamp().ToString().Substring(5);
            Dictionary<string, object> data = new Dictionary<string, object>
            {
                { "memo", sMemo }
            };
            // Unlike OnSaveSearchCondition, this entry also stores the caller's queryParams under
            // "qps".
            data["qps"] = args.queryParams;

            string sIds = Q("#src_tids").StringValue;
            int separator = Q("[field='tids_separator']").IntegerValue;
            data["list"] = sIds;
            data["separator"] = separator;
            data["idType"] = _idType;
            string sData = JSON.Stringify(data);

            // The child entry is inserted under the parent tag. Its own returned tag forms the
            // local key, and the parent tag is stored as its parent_tag.
            var m2 = DB.Row("setting.UserCfgData.insertMenu2", 3, key_attr, 0, tag, sData, "private");

            int tag2 = CommonUtil.ExtensionMethods.ToInteger(m2["tag"]);
            int priority2 = CommonUtil.ExtensionMethods.ToInteger(m2["priority"]);

            string _key = key_attr + "--3--" + tag2;
            LDB.Exec("replace into user_data(key,data,parent_tag,user_id,is_builtin,priority) values(?,?,?,?,?,?)", _key, sData, tag, Session.UID(), 0, priority2);

        }

        /// <summary>
        /// Set only at the end of a successful OnSave, so OnSaveSearchCondition2 can tell whether
        /// to go on saving.
        /// </summary>
        private bool saveValid;

        [Click("#btn_save")]
        void OnSave()
        {
            // Reset first so that any early return from validation leaves it false.
            saveValid = false;
            args.isUnion = Q("#union").BoolValue;
            int separator = Q("[field='tids_separator']").IntegerValue;
            char[] defaultSplitter = new char[] { '\n', ' ', ',', ';' };
            
            string sIds = Q("#src_tids").StringValue;
            if (String.IsNullOrEmpty(sIds))
            {
                Alert("请输入数据", false, "示例管理系统");
                return;
            }
            string[] sDataList = sIds.Split(new[] {defaultSplitter[separator-1],'\r','\n' },StringSplitOptions.RemoveEmptyEntries);
            
            if (sDataList != null && sDataList.Length >args.MaxRowCount)
            {
                Alert(String.Format("输入数据超过{0},超过部分忽略!",args.MaxRowCount), false, "示例管理系统");
                args.ColumnData = sDataList.Skip(0).Take(args.MaxRowCount).ToArray();
            }
            else
            {
                args.ColumnData = sDataList;
            }
             // Here each entry is trimmed (except with the space separator) before its length is
             // checked, all in one loop.
             for (int i = 0; i < args.ColumnData.Length; i++)
             {
                 if (separator != 2)
                 {
                     args.ColumnData[i] = args.ColumnData[i].Trim();
                 }
                 if (args.ColumnData[i].Length > args.MaxCharCount)
                 {
                     Alert(String.Format("第{0}个数据{1}超过{2}个字符!", i + 1, args.ColumnData[i], args.MaxCharCount), false,"示例管理系统");
                     return;
                 }
             }

            saveValid = true;
            EndDialog(1);
        }

        [Click("#btn_import_excel")]
        void OnImportExcel()
        {
            string path = CommonUtil.Utils.GetOpenFile(Hwnd(true), "xls,xlsx,csv|XLS;*.xls;XLSX;*.xlsx;CSV;*.csv;|");
            if (string.IsNullOrEmpty(path)) return;
            // 指定调用Excel组件
            string[] c_exceles = {"new:Excel.Application","new:et.Application","new:ket.Application"};
            dynamic excel = null;
            for (int i = 0; i < c_exceles.Length; i++)
            {
                excel = CommonUtil.DynamicScriptObject.CreateObject(c_exceles[i]);
                if (excel != null) break;
            }
            if (excel == null)
            {
                Alert("访问Excel失败,请检查Excel是否正确安装", false, "示例管理系统");
                return;
            }
            try
            {
                ImportExcel(excel, path);
            }
            finally
            {
                // Quit runs even when the import throws or the user cancels the column picker, so
                // the automation process is not left running.
                excel.Quit();
            }
        }

        void ImportExcel(dynamic xls, string path)
        {
            // Some automation servers may reject DisplayAlerts; a failure there is ignored and the
            // import goes on.
            try
            {
                // 不显示alert
                xls.DisplayAlerts = false;
            }
            catch (Exception ex)
            { }
            xls.Visible = false;
            // The third argument opens the workbook read-only.
            xls.Workbooks.Open(path, 0, true);
            // 打开工作表
            dynamic rowCount = xls.ActiveSheet.UsedRange.Rows.Count;
            dynamic colCount = xls.ActiveSheet.UsedRange.Columns.Count;
            dynamic cells = xls.Cells;
            // 取所有第一行的值，提供选择用
            List<object> options = new List<object>();
            // Row 1 is treated as the header row. Each non-empty header is offered as an [index,
            // value] pair, so the picker can return the 1-based column index.
            for (int i = 1; i <= colCount; i++)
            {
                dynamic c1 = cells[1, i];
                if (c1 != null && c1.Value != null)
                {
                    options.Add(new object[]{i,c1.Value});    
                }
            }
            Dictionary<string, object> param = new Dictionary<string, object>
            {
                {"field", args.ColumnName},
                {"options",options}
            };
            // The picker writes the chosen column into param["value"]; any result other than 1
            // means cancel and leaves #src_tids unchanged.
            int r = DoModal<ExcelFieldSelectWindow,Dictionary<string, object>>(null, param, null);
            if (r!=1)
            {
                return;
            }
            int selectColumn = (int)param["value"];
            List<string> rows = new List<string>();
            // 读取所有值
            for (int i = 2; i <= rowCount; i++)
            {
                dynamic c1 = cells[i, selectColumn];
                if (c1 != null && c1.Value != null)
                {
                    string value = c1.Value.ToString().Trim();
                    // An over-long value stops reading, but the rows gathered so far are still
                    // written to the text box.
                    if (value.Length > args.MaxCharCount)
                    {
                        Alert(String.Format("{0}{1}超过{2}个字符!",args.ColumnName,value,args.MaxCharCount), false, "示例管理系统");
                        break;
                    }
                    rows.Add(value);
                    // Reading stops once MaxRowCount values are collected, so the list never
                    // exceeds the cap.
                    if (rows.Count >= args.MaxRowCount)
                    {
                        Alert(String.Format("所选行数超过{0},超过部分忽略!",args.MaxRowCount), false, "示例管理系统");
                        break;
                    }
                }
            }
            string[] defaultSplitter = new string[] { "\n", " ", ",", ";" };
            int separator = Q("[field='tids_separator']").IntegerValue;
            // Rows are joined with the currently selected separator, e.g. 3 gives "a,b,c", so that
            // the later split in OnSave gives back the same values.
            Q("#src_tids").SetValue(String.Join(defaultSplitter[separator-1], rows), true);
        }
    }
}
