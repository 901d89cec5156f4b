/*
 * Dialogs for spreadsheet imports that pass results to the caller through a shared args
 * dictionary. The record list shows past imports and refreshes each record's completion count, at
 * most once a minute per record. It opens error details in the result window and, on closing with
 * IDOK, reports whether to resume, re-import or commit. The field window maps spreadsheet columns
 * to database fields and restores a saved mapping from LDB.Cfg when the header titles hash the
 * same. The sheet window returns the chosen sheet name, and the result window lists and deletes
 * detail rows.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Service;
using System.Collections;

namespace LorreZo.Control {
    [WindowAttribute(View = "common/import/import_record.html", Title = "导入记录", Width = 700, Height = 350)]
    class ImportRecordWindow : BaseWindow<Dictionary<string, object>> {
        /// <summary>
        /// Maps a record id to the time its count was last refreshed; it drives the one-minute
        /// throttle.
        /// </summary>
        private Dictionary<int, DateTime> time = new Dictionary<int, DateTime>();
        protected override void OnLoad() {
            this.Q("#record_list").DbPageBind("system.Data.queryImport", args["type"]);
        }

        [Command("#mnu_refalsh")]
        bool OnCommandrefalsh(Element e) {
            Element el = null;
            el = this.Q("#record_list > tr:checked");
            if (el == null) {
                this.Alert("请选中要操作的行!");
                return false;
            }
            int recid = el.RecId();
            DateTime date = DateTime.Now;
            if (time.ContainsKey(recid)) {
                DateTime oldTime = date.AddMinutes(-1);
                DateTime value = time[recid];
                // The seconds left in the minute: a record refreshed 20 seconds ago gives 60 - 20
                // = 40, so the alert says 40 seconds.
                long diff = (long)((value - oldTime).TotalSeconds);                
                if (diff > 0) {
                    this.Alert("单条刷新间隔为1分钟，请" + diff + "秒稍后再试");
                    return false;
                }
            }
            object countObj = DB.Call("system.Data.getCompleteCount", recid);
            el.Field("count").SetValue(countObj);
            time[recid] = date;
            string count = countObj.ToString();
            string[] counts = count.Split('/');
            // A count such as "15/15", where both halves match, drops the timestamp, so a finished
            // import can be refreshed again at once.
            if (counts.Length == 2 && counts[0].Equals(counts[1])) {
                time.Remove(recid);
            }
            return true;
        }

        [Command("#mnu_show_error")]
        void OnCommandShowError(Element e) {
            Element el = this.Q("#record_list > tr:checked");
            // Opening the errors goes through the refresh first, so having no row checked or a
            // throttled refresh also blocks the result window.
            if (!OnCommandrefalsh(e)) {
                return;
            }
            var prarm = new Dictionary<string, object>();
            prarm.Add("nImportID", el.RecId());
            this.DoModal<ImportResultWindow, Dictionary<string, object>>(null, prarm);
        }

        [Click("#btn_import,#btn_resume_import,#btn_commit"), DblClickTR("#record_list")]
        void OnImport(Element e) {

            Element el = this.Q("#record_list > tr:checked");
            if (el == null) {
                this.Alert("请选择记录");
                return;
            }
            int recid = el.RecId();
            //继续导入
            var cmd = e.Attr("id");
            // The double-click on the list arrives with the list's id and counts as resume. Commit
            // sets only the commit flag and leaves continue as it was.
            switch (cmd) {
                case "btn_resume_import":
                case "record_list":
                    args["continue"] = true;
                    break;
                case "btn_import":
                    if (!this.Confirm("重新导入将清除之前的导入数据，是否要重新导入？")) {
                        return;
                    }
                    args["continue"] = false;
                    break;
                case "btn_commit":
                    if (!this.Confirm("确定立即提交已导入的数据？")) {
                        return;
                    }
                    args["commit"] = true;
                    break;
            }

            args["importId"] = recid;
            this.EndDialog(IDOK);
        }

        [Click("#btn_delete")]
        void OnClickDelete() {
            if (!this.Confirm("确定删除导入记录？")) {
                return;
            }
            // Each checked record is deleted in its own call, then the list is re-queried.
            this.ForEach(element => DB.Exec("system.Data.deleteImportRecord", element.RecId()), "#record_list > tr:checked");

            this.Q("#record_list").DbRefresh();
        }
    }

    [WindowAttribute(View = "common/import/import_field.html", Title = "导入字段选择", Width = 700, Height = 350)]
    class ImportFieldWindow : BaseWindow<Dictionary<string, object>> {
        protected override void OnLoad() {
            // The saved mapping is stored per import type under "import_<type>_map", as the JSON
            // written by OnClickOK.
            var strMap = (string)LDB.Cfg["import_" + args["type"] + "_map"];

            IDictionary<string, object> map = null;
            if (!string.IsNullOrEmpty(strMap)) {
                map = (IDictionary<string, object>)JSON.SafeDecode(strMap, null);
            }
            var tempOption = this.Q(".temp > menu > div");
            List<string> allTitle = new List<string>();
            // Without options the dialog alerts and closes with IDCANCEL before any row is built.
            if (!args.ContainsKey("options")) {
                this.Alert("请检查表头信息！\n第一列表头不能为空。", true);
                this.EndDialog(IDCANCEL);
                return;
            }
            foreach (Dictionary<string, object> o in (object[])args["options"]) {
                tempOption.Append(new Element("li", o["title"]).SetAttr("value", o["id"]));
                allTitle.Add((string)o["title"]);
            }
            if (map != null) {
                // The hash covers the comma-joined header titles in order; if the headers differ
                // from the saved ones, the saved mapping is discarded.
                if (map.ContainsKey("hash") && Utils.MD5String(string.Join(",", allTitle)) != (string)map["hash"]) {
                    map = null;
                }
            }

            var field_list = this.Q("#field_list");
            var tempRow = this.Q(".temp > table > tr");
            foreach (Dictionary<string, object> e in (object[])args["cols"]) {
                var tr = tempRow.Clone().SetAttr("rec_id", e["field"]);
                // A required flag of 1 or 0 is stored on the first cell, and unmapping and
                // validation read that flag.
                tr.Q("td:first-child").SetText(e["title"]).SetData("require", (e["require"].ToBool() ? 1 : 0));
                field_list.Append(tr);
                // A column first defaults to the option whose title matches its own exactly. A
                // saved entry such as f5 = 3 then overrides that, so field 5 maps to option 3.
                foreach (Dictionary<string, object> o in (object[])args["options"]) {
                    if ((string)e["title"] == (string)o["title"]) {
                        tr.Q("button").SetValue(o["id"]);
                        break;
                    }
                }
                if (map != null && map.ContainsKey("f" + e["field"])) {
                    tr.Q("button").SetValue(map["f" + e["field"]]);
                }
            }
        }

        [Click("#btn_unmap")]
        void OnClickUnmap() {
            this.ForEach(delegate (Element element) {
                // Only rows whose first cell has require 0 are reset to 0, so required columns
                // keep their mapping.
                element.Parent.Q("button").SetValue(0);
            }, "#field_list td[data-require=0]");
        }

        [Click("#btn_ok")]
        void OnClickOK() {

            List<object> map = new List<object>();
            Dictionary<string, object> record = new Dictionary<string, object>();
            foreach (Element tr in this.Q("#field_list").Rows()) {
                int nField = tr.Q("button").IntegerValue;
                int current = tr.RecId();
                // A value of 0 means unmapped. That is allowed for optional fields, but any
                // required field stops the save.
                if (nField > 0) {
                    map.Add(new Dictionary<string, object>() { { "db", current }, { "xls", nField } });
                }
                else {
                    Element td = tr.Q("td:first-child");
                    if (td.GetData("require", 0) > 0) {
                        this.Alert("字段“" + td.GetText() + "”是必选项，请选择！", true);
                        return;
                    }
                }
                // Every field is stored, 0s included, so the next load restores unmapped choices
                // too; for example {"f5":3,"f6":0,"hash":...}.
                record["f" + current] = nField;
            }
            if (map.Count == 0) {
                this.Alert("请选择要导入的字段！", true);
                return;
            }

            args["map"] = map;
            List<string> allTitle = new List<string>();

            foreach (Dictionary<string, object> o in (object[])args["options"]) {
                allTitle.Add((string)o["title"]);
            }
            record["hash"] = Utils.MD5String(string.Join(",", allTitle));
            LDB.Cfg["import_" + args["type"] + "_map"] = JSON.Stringify(record);

            this.EndDialog(IDOK);
        }
    }

    [WindowAttribute(View = "common/import/select_sheet.html", Title = "选择工作表", Width = 400, Height = 200)]
    class SelectExcelSheetWindow : BaseWindow<Dictionary<string, object>> {
        protected override void OnLoad() {
            this.Q("#sheet_list").FillOptions(OptionList.FromArray((IEnumerable)args["options"]), true);
        }

        [Click("#btn_ok")]
        void OnOK() {
            args["activeSheet"] = this.Q("#sheet_list").Value;
            this.EndDialog(IDOK);
        }
    }

    [WindowAttribute(View = "common/import/import_result.html", Title = "导入记录", Style = Style.WS_DLGFRAME, Width = 960, Height = 640, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class ImportResultWindow : BaseWindow<Dictionary<string, object>> {
        protected override void OnLoad() {
            this.onClickSearch();
        }

        [Click("#btn_delete")]
        void OnClickDelete() {
            // The selected row is only checked to confirm that something is chosen; every checked
            // row is then deleted from the database and the view.
            var e = this.Q("#result_list").SelectedRow();
            if (e == null) {
                this.Alert("请选择要删的行");
                return;
            }
            if (!this.Confirm("确定删除导入结果？")) {
                return;
            }
            var els = this.FindAll("#result_list > tr:checked");
            foreach(var el in els) {
                DB.Exec("system.Data.deleteImportDetail", el.RecId());
                el.Destroy();
            }
              
        }

        [Click("#btn_refresh")]
        void onClickSearch() {
            // The import id in args is converted to an integer because the dictionary holds
            // untyped values.
            this.Q("#result_list").DbPageBind("system.Data.queryImportDetail", args["nImportID"].ToInteger());
        }
    }
}
