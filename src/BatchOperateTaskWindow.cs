/*
 * Shows the progress of batch trade operation tasks and keeps their rows current from push
 * messages. OnLoad subscribes OnExportMessage to push channel 38 and copies each row's progress
 * into progress_val. OnUnload releases that subscription with the stored cookie. Each message is
 * matched to a row by rec_id, and a message whose row is not in the list reloads the whole list
 * from the database. The stop and execute commands read the record id of the checked non-header
 * row and pass it to a server-side service call.
 */
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;
using System.Runtime.InteropServices;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "common/trade_batch_operate_task.html",
        Title = "批量处理进度", Width = 980, Height = 500)]
    class BatchOperateTaskWindow : BaseWindow<object>
    {
        [DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hwnd);
        /// <summary>
        /// Cookie returned by PushMessage.Advise in OnLoad; OnUnload needs it to unsubscribe, so
        /// OnLoad must have run first.
        /// </summary>
        int exportMessageCookieId;
        [Htmlayout.Bind("#task_list")]
        Htmlayout.Element taskList;
        protected override void OnLoad()
        {
            this.exportMessageCookieId = PushMessage.Advise(38, OnExportMessage);
            
            taskList.ForEach((o) => {
                // 不先重置也可以，顺序bug！
                o.Field("progress_val").SetValue(o.Field("progress").GetValue());
            }, "tr:not(.header)");
        }


        protected override void OnUnload()
        {
            PushMessage.Unadvise(this.exportMessageCookieId);
        }

        public void Show()
        {
            var hwnd = Hwnd(true);
            SetForegroundWindow(hwnd);
        }
        void OnExportMessage(Dictionary<string, object> msg)
        {
            // process_status picks the branch: 0 only checks that the row exists, 1 and 2 update
            // status and progress in place, and any other value marks the row finished.
            var processStatus = (int)msg["process_status"];
            switch(processStatus)
            {
                case 0:
                    int recordId = (int)msg["id"];
                    var row = taskList.Q($"[rec_id={recordId}]");
                    if (row == null)
                    {
                        taskList.DbRefresh();
                    }
                    break;
                case 1:
                case 2:
                    int progressRecordId = (int)msg["id"];
                    var progressRow = taskList.Q($"[rec_id={progressRecordId}]");
                    if (progressRow != null)
                    {
                        progressRow.Field("status").SetValue(msg["status_name"]);
                        progressRow.SetData("status", msg["status"]);
                        progressRow.Field("progress").SetValue(msg["progress"]);
                        // progress_val is set together with progress so both show the same value,
                        // as OnLoad does for rows loaded from the database.
                        progressRow.Field("progress_val").SetValue(msg["progress"]);
                    } else
                    {
                        taskList.DbRefresh();
                    }
                    break;
                default:
                    int finishedRecordId = (int)msg["id"];
                    var finishedRow = taskList.Q($"[rec_id={finishedRecordId}]");

                    if (finishedRow != null)
                    {
                        finishedRow.Field("status").SetValue(msg["status_name"]);
                        // Finished rows store status data 5 whatever status the message carries;
                        // for example, a message with process_status 3 still stores 5.
                        finishedRow.SetData("status", 5);
                    }
                    else
                    {
                        taskList.DbRefresh();
                    }
                    break;
            }
        }

        [Htmlayout.Click("#btn_end,#operate_stop")]
        [Htmlayout.Command("#stop_task")]
        void OnClickEnd(Htmlayout.Element e)
        {
            // The same query runs again below to read the id; nothing between the two calls
            // changes which row is checked.
            if (Q("#task_list>tr:not(.header):checked") == null)
            {
                this.Alert("请选择要终止的任务");
                return;
            }
            int id = Q("#task_list>tr:not(.header):checked").RecId();
            // Exceptions from this call are not caught here, so the success alert shows only if
            // the call returns.
            DB.Call("sales.TradeBatchOperateService.stopOperateTask", id);
            this.Alert("终止成功！");
        }

        [Htmlayout.Command("#excute_task")]
        void OnClickExcute(Htmlayout.Element e)
        {
            if (Q("#task_list>tr:not(.header):checked") == null)
            {
                this.Alert("请选择要执行的任务");
                return;
            }
            int id = Q("#task_list>tr:not(.header):checked").RecId();
            DB.Call("sales.TradeBatchOperateService.executeOperateTask", id);
            this.Alert("任务开始执行！");
        }
    }
    
}
