/*
 * Lists export tasks, keeps their rows current from push messages, and downloads a finished export
 * to a file the user picks, converting the format when needed. OnLoad subscribes to push channel
 * 23, starts a 30-second timer that calls the server session method, syncs progress_val with
 * progress, may open LevitatedWindow, and brings the window to the front. OnUnload removes the
 * subscription and the timer. A finished row is marked with data-download=1, and the popup menu
 * and the URL download both check that mark. ExportTaskSettingWindow is a modal dialog opened from
 * the settings button that edits the download permission setting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;
using static Htmlayout.ElementState;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "common/export_task.html",
        Title = "导出任务", Width = 1000, Height = 500)]
    class ExportTaskWindow : BaseWindow<object>
    {
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hwnd);
        int exportMessageCookieId;
        [Htmlayout.Bind("#task_list")]
        Htmlayout.Element taskList;
        int keepAliveTimerId;
        protected override void OnLoad()
        {
            this.exportMessageCookieId = PushMessage.Advise(23, OnExportMessage);
            // 30000 ms, so the session call repeats every 30 seconds while the window is loaded;
            // OnUnload clears it with this id.
            this.keepAliveTimerId = Htmlayout.Window.SetInterval(KeepAliveHandle, 30000);
            taskList.ForEach((o) => {
                // 不先重置也可以，顺序bug！
                o.Field("progress_val").SetValue(o.Field("progress").GetValue());
            }, "tr:not(.header)");

            // levitated_auto_open defaults to true when the setting is absent.
            if (LDB.Cfg.Get("levitated_auto_open", true))
            {
                LevitatedWindow.Show(this, string.Empty, string.Empty);
            }
            this.Show();
        }

        private void KeepAliveHandle()
        {
            DB.Call("system.Core.session");
        }

        protected override void OnUnload()
        {
            PushMessage.Unadvise(this.exportMessageCookieId);
            Htmlayout.Window.ClearTimer(this.keepAliveTimerId);
            this.keepAliveTimerId = 0;
        }

        public void Show()
        {
            var hwnd = Hwnd(true);
            SetForegroundWindow(hwnd);
        }
        void OnExportMessage(Dictionary<string, object> msg)
        {
            // status chooses the handling: 2 reloads the whole list, 3 updates one row's total
            // rows, status and progress, and any other value updates the row's status and message,
            // with 5 and 6 also stored in the row data.
            var status = (int)msg["status"];
            switch(status)
            {
                //变动时同步修改ApiListWindow的OnExportMessage方法
                case 2:
                    // Reloaded rows come from the database, so progress_val has to be copied from
                    // progress again.
                    taskList.DbRefresh();
                    taskList.ForEach((o) => {
                        // 不先重置也可以，顺序bug！
                        o.Field("progress_val").SetValue(o.Field("progress").GetValue());
                    }, "tr:not(.header)");
                    break;
                case 3:
                    var recordId = (int)msg["id"];
                    var row = taskList.Q($"[rec_id={recordId}]");
                    if (row != null)
                    {
                        // In status 3 messages the msg entry holds the text shown in total_rows;
                        // in other statuses it goes to the message field.
                        row.Field("total_rows").SetValue((string)msg["msg"]);
                        row.Field("status").SetValue((string)msg["status_name"]);
                        row.Field("progress").SetValue((int)msg["progress"]);
                        row.Field("progress_val").SetValue((int)msg["progress"]);
                    } else
                    {
                        taskList.DbRefresh();
                    }
                    break;
                default:
                    var recordId2 = (int)msg["id"];
                    var row2 = taskList.Q($"[rec_id={recordId2}]");
                    // Unlike status 3, a missing row is left alone here and the list is not
                    // reloaded.
                    if (row2 != null)
                    {
                        row2.Field("status").SetValue((string)msg["status_name"]);
                        row2.Field("message").SetValue((string)msg["msg"]);
                        if (status == 5)
                        {
                            // Status 5 sets data-download=1, which OnInitPopupMenu and
                            // OnDownloadUrl require before they allow a download.
                            row2.SetData("download", "1").SetData("status", status);
                        }
                        if (status == 6)
                        {
                            row2.SetData("status", status);
                        }
                    }
                    break;
            }
        }

        [Htmlayout.MouseClick(".download_own")]
        void OnClickDownload(Htmlayout.Element btn)
        {
            // P walks up from the clicked button to its table row; a button outside a row does
            // nothing.
            var row = btn.P("tr", 0);
            if (row == null)
            {
                return;
            }
            var id = row.RecId();
            var img = row.Field("image_field");
            var imageField = img == null ? null : img.StringValue;
            var fileName = row.Field("created").StringValue;
            string saveAs;
            // A non-empty image_field limits the save dialog to xlsx; otherwise xlsx, csv and xls
            // are offered. In both cases the suggested name is the created text with each '-',
            // space and ':' replaced by '_' and .xlsx appended.
            if((imageField != null)&&!string.Empty.Equals(imageField))
            {
                fileName = fileName.Replace("-", "_").Replace(" ", "_").Replace(":", "_")  + ".xlsx";
                saveAs = Utils.GetSaveFile(Hwnd(true), "Excel(*.xlsx)|*.xlsx;|",null, fileName);
            }
            else
            {
                fileName = fileName.Replace("-", "_").Replace(" ", "_").Replace(":", "_")+ ".xlsx";
                saveAs = Utils.GetSaveFile(Hwnd(true), "EXCEL(*.xlsx)|*.xlsx;|EXCEL(*.csv)|*.csv;|EXCEL(*.xls)|*.xls;|", null, fileName);
            }
            if (saveAs == null || string.Empty.Equals(saveAs))
            {
                return;
            }
            // A row with an image field is refused unless the chosen path ends in .xlsx, compared
            // case-insensitively.
            if((imageField != null)&&!string.Empty.Equals(imageField) && System.IO.Path.GetExtension(saveAs).ToLower() != ".xlsx")
            {
                this.Alert("必须选择保存成xlsx文件格式");
                return;
            }
            var zipPath = (string)DB.Call("system.Data.getZipPath", id);
            // The server supplies a path that is combined with the chosen folder, so the download
            // is written next to the target before any rename or conversion.
            var tempPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(saveAs), zipPath);
            var url = (string)DB.Call("system.Data.getOssUrl2", id);
            // HttpDownload returns the path it wrote, or null, and null ends the handler without a
            // message.
            var result = Utils.HttpDownload(Hwnd(true), url, tempPath,false);
            if (result == null)
            {
                return;
            }
            var lastSaveAs = result;
            // When the download already sits at the chosen path, no move or conversion is needed.
            if (result != saveAs)
            {
                // An existing target is deleted first because File.Move throws when the
                // destination exists; if the delete fails, the user is alerted and nothing is
                // moved.
                if (System.IO.File.Exists(saveAs))
                {
                    try
                    {
                        System.IO.File.Delete(saveAs);
                    } catch(Exception ex)
                    {
                        this.Alert("删除文件失败：" + ex.Message);
                        return;
                    }
                }
                // A plain export saved as .xlsx only needs renaming into place; the follow-up
                // delete ignores errors.
                if (System.IO.Path.GetExtension(saveAs).ToLower() == ".xlsx" && ((imageField == null) || string.Empty.Equals(imageField)))
                {
                    System.IO.File.Move(result, saveAs);
                    try
                    {
                        System.IO.File.Delete(result);
                    } catch (Exception)
                    {
                        // 忽略错误
                    }
                    lastSaveAs = saveAs;
                }
                else
                {
                    // Every other case (csv, xls, or any row with an image field) converts the
                    // downloaded file into saveAs.
                    lastSaveAs = saveAs;
                    var saveOk = 0;
                    if (imageField != string.Empty)
                    {
                        // A result of 0 from the picture-aware conversion falls through to
                        // ExcelSaveAs, whose bool becomes 1 or -1; only a negative result is
                        // reported.
                        saveOk = Utils.ExcelPictureSaveAs(Hwnd(true), result, saveAs, imageField);
                    }
                    if (saveOk == 0)
                    {
                        saveOk = Utils.ExcelSaveAs(Hwnd(true), result, saveAs) ? 1 : -1;
                    }
                    try
                    {
                        // The downloaded intermediate file is removed whether or not the
                        // conversion succeeded.
                        System.IO.File.Delete(result);
                    }
                    catch (Exception)
                    {
                        // 忽略错误
                    }
                    if ( saveOk < 0)
                    {
                        this.Alert("文件转换为xls/xlsx格式失败！");
                        return;
                    }
                }
            }
            // lastSaveAs is the path offered for opening: the downloaded result when nothing was
            // moved, and saveAs otherwise.
            if (Confirm("导出成功，是否立即打开文件？"))
            {
                Utils.ShellExec(lastSaveAs);
            }
            return;
        }

        [Htmlayout.Click("#btn_refresh")]
        void OnClickRefresh(Htmlayout.Element btn)
        {
            var row = Q("#task_list>tr:not(.header):checked");
            if (row == null)
            {
                this.Alert("请选择要刷新的任务");
                return;
            }
            var id = row.RecId();
            // Server errors are shown as an alert instead of propagating, and the list reloads in
            // both cases.
            try
            {
                DB.Call("system.Data.refreshExportTask", id);
                this.Alert("刷新成功！");
            }catch(Exception ex)
            {
                this.Alert("刷新失败：" + ex.Message);
            }
            Q("#task_list").DbRefresh();
        }

        [Htmlayout.Click("#btn_end")]
        void OnClickEnd(Htmlayout.Element btn)
        {
            if (Q("#task_list>tr:not(.header):checked") == null)
            {
                this.Alert("请选择要终止的任务");
                return;
            }
            int id = Q("#task_list>tr:not(.header):checked").RecId();
            try
            {
                DB.Call("system.Data.stopExportTask", id);
                this.Alert("终止成功！");
            }
            catch (Exception ex)
            {
                this.Alert("终止失败：" + ex.Message);
            }
            Q("#task_list").DbRefresh();
        }

        [Htmlayout.Click("#btn_setting")]
        void OnClickOrderRemind()
        {
            // Opens the settings dialog modally and reloads the list once it closes, whatever it
            // returns.
            DoModal<ExportTaskSettingWindow, int>();
            Q("#task_list").DbRefresh();
        }

        [Htmlayout.UpdatePopupUI("#mnu_setting")]
        void OnInitPopupMenu(Htmlayout.Element e)
        {
            var row = Q("#task_list>tr:not(.header):checked");
            // The download menu item is enabled only when the checked row carries data-download=1,
            // and is disabled otherwise.
            if(row != null && row.Test("[data-download=1]"))
            {
                Q("#download").SetState(0, STATE_DISABLED);
            } else
            {
                Q("#download").SetState(STATE_DISABLED, 0);
            }
        }

        [Htmlayout.Command("#download")]
        [Htmlayout.MouseClick(".download_url")]
        void OnDownloadUrl()
        {
            var row = Q("#task_list>tr:not(.header):checked");
            if(row == null)
            {
                return;
            }
            // Rows without data-download=1 are refused with an alert, matching the state
            // OnInitPopupMenu gives the menu item.
            if(row.Test("[data-download=1]") == false)
            {
                this.Alert("无法下载未完成的导出或其他账号的导出");
                return;
            }
            var id = row.RecId();
            string url = (string)DB.Call("system.Data.getOssUrl2", id);
            // Here the URL from getOssUrl2 is passed to ShellExec instead of being downloaded
            // through HttpDownload.
            Utils.ShellExec(url);
        }

        [Htmlayout.Command("#open_levitated")]
        void OnOpenLevitated()
        {
            LevitatedWindow.Show(this, string.Empty, string.Empty);
        }
    }

    [Htmlayout.Window(View = "common/export_task_setting.html",
        Title = "下载权限配置", Width = 400, Height = 180)]
    public class ExportTaskSettingWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            // Fills the rule_info form from the server's stored setting, so the checkboxes start
            // from saved values.
            Q("#rule_info").DbBind("system.Data.getExportTaskSetting");
        }
        protected override void OnUnload()
        {
        }

        [Htmlayout.Click("#download_self")]
        void OnClickDownloadSelf()
        {
            // Checking one option unchecks the other, so at most one stays checked; unchecking
            // leaves both off, which OnClickSave rejects.
            if (Q("#download_self").GetState(STATE_CHECKED) == true)
            {
                Q("#download_custom").SetState(0, STATE_CHECKED);
            }
        }
        
        [Htmlayout.Click("#download_custom")]
        void OnClickDownloadCustom()
        {
            if (Q("#download_custom").GetState(STATE_CHECKED) == true)
            {
                Q("#download_self").SetState(0, STATE_CHECKED);
            }
        }

        [Htmlayout.Click("#btn_save")]
        void OnClickSave()
        {
            if((Q("#download_self").GetState(STATE_CHECKED) == false) && Q("#download_custom").GetState(STATE_CHECKED) == false)
            {
                this.Alert("请选择一个配置");
                return;
            }
            // Only inputs that have a field attribute and neither not_update nor not_insert are
            // sent to the server.
            var row = Q("#rule_info").Inputs("[field]:not([not_update]):not([not_insert])");
            DB.Call("system.Data.saveExportTaskSetting", row);

            // Result 1 closes the dialog; OnClickOrderRemind reloads the list regardless of the
            // result.
            this.EndDialog(1);
        }

    }
}
