/*
 * Lists recorded videos and acts on them through one of two back ends chosen by the sys_video_plan
 * config value: FTP (0) or Hikvision devices (any other value). OnLoad fixes the plan in the
 * disabled [qp=type] selector and calls changeSearchType, which shows the matching menu items and
 * runs OnSearch against the matching list procedure. FTP actions resolve a local or downloaded
 * file through GetVideoPath and FtpService. Hikvision playback, stop and download share
 * HikvisionVideo instances that getHikvisionInstance caches per server_id, and the hikvisionVideo
 * field holds the last one used.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using Utils = CommonUtil.Utils;
using Htmlayout;
using System.Security.Cryptography;
using fastJSON;
using System.Data;
using System.Security.Policy;
using System.Net.WebSockets;
using WebSocketSharp;

namespace LorreZo.Control
{
    // 视频管理
    [Window(View = "stock/video/video_manage.html", Title = "视频管理", Style = Style.WS_OVERLAPPED, Width = 900, Height = 600)]
    public class VideoManageWindow : BaseWindow<object>
    {
        /// <summary>
        /// Only closed and cleared in OnUnload; a DbException while closing it is swallowed so
        /// unloading continues.
        /// </summary>
        private ErrorListWindow errorWin;//记录错误信息窗体
        /// <summary>
        /// Mirrors [qp=type]: 0 selects the FTP branch in changeSearchType and OnSearch, and every
        /// other value selects the Hikvision branch.
        /// </summary>
        private int type = 0;//0:FTP 1:海康威视
        private HikvisionVideo hikvisionVideo;
        /// <summary>
        /// Read once in OnLoad; when it is false, changeSearchType never switches the FTP play,
        /// folder and upload items to visible.
        /// </summary>
        private bool openVideoFtp = false;
        /// <summary>
        /// Keyed by server_id and created in OnLoad, so getHikvisionInstance must not run before
        /// it.
        /// </summary>
        private Dictionary<int, HikvisionVideo> hikvisionVideoMap; //服务器键值对
        /// <summary>
        /// Toggled by OnClickChangeVideo to choose between the small and the enlarged playback
        /// size.
        /// </summary>
        private bool isMaxVideo = false; //是否最大化回放

        //窗口加载时执行
        protected override void OnLoad()
        {
            Q("#video_log_list").Xcall("attach", "setting.Video.queryVideoLog");
            hikvisionVideoMap = new Dictionary<int, HikvisionVideo>();
            // openVideoFtp is set before changeSearchType runs, because that call decides the FTP
            // menu items from it and also runs the first search.
            type = DB.Cfg.Get("sys_video_plan", 0);
            openVideoFtp = FtpService.isOpenFtp();
            Q("[qp=type]").SetValue(type);
            // Disabling the selector keeps the plan tied to the configured value instead of a user
            // choice.
            Q("[qp=type]").SetState(ElementState.STATE_DISABLED, 0);
            changeSearchType();
        }

        //窗口卸载时执行
        protected override void OnUnload()
        {
            try
            {
                if (errorWin != null)
                {
                    errorWin.EndDialog(1);
                }
            }
            catch (DbException)
            {
            }

            errorWin = null;
            hikvisionVideo = null;
        }

        //选中单个视频
        [ClickTR("#video_list")]
        private void OnClickVideoList()
        {
            Element tr = Q("#video_list>tr:checked");
            if (tr == null)
            {
                return;
            }
            int rec_id = tr.RecId();
            // Reloads the log list for the checked video's record id; a click that leaves no row
            // checked keeps the previous log list shown.
            Q("#video_log_list").DbBind("setting.Video.queryVideoLog", rec_id);
        }

        [SelectChanged("[qp=type]")]
        private void changeSearchType()
        {
            type = Q("[qp=type]").IntegerValue;

            //0:FTP 1:海康威视
            if (type == 0)
            {
                // With FTP off, the three FTP items keep whatever display the page gave them,
                // while the three Hikvision items are still hidden.
                if (openVideoFtp)
                {
                    //如果启用FTP,则显示以下功能按钮,否则不显示
                    Q("#mnu_play_video").SetStyleAttr("display", "block");
                    Q("#mnu_open_folder").SetStyleAttr("display", "block");
                    Q("#mnu_upload_video").SetStyleAttr("display", "block");
                }

                //隐藏的菜单项
                Q("#mnu_playback_video").SetStyleAttr("display", "none");
                Q("#mnu_stop_playback_video").SetStyleAttr("display", "none");
                Q("#mnu_download_video").SetStyleAttr("display", "none");

            }
            else
            {
                //隐藏的菜单项
                Q("#mnu_play_video").SetStyleAttr("display", "none");
                Q("#mnu_open_folder").SetStyleAttr("display", "none");
                Q("#mnu_upload_video").SetStyleAttr("display", "none");

                //显示的菜单项
                Q("#mnu_playback_video").SetStyleAttr("display", "block");
                Q("#mnu_stop_playback_video").SetStyleAttr("display", "block");
                Q("#mnu_download_video").SetStyleAttr("display", "block");
            }

            // Re-querying here keeps the list in step with the plan, since each plan uses its own
            // procedure.
            OnSearch();
        }

        //单击搜索按钮
        [Click("#btn_search")]
        private void OnSearch()
        {
            Dictionary<string, Object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");

            if (type == 0)
            {
                Q("#video_list").DbPageBind("setting.Video.query", queryParam);
            }
            else
            {
                Q("#video_list").DbPageBind("setting.Video.queryByHik", queryParam);
            }
        }

        //打开文件所在目录
        [Command("#mnu_open_folder")]
        private void OnClickOpenFolder()
        {
            string path = GetVideoPath(0);

            if (string.IsNullOrEmpty(path))
            {
                Alert("视频获取失败");
                return;
            }

            FtpService.OpenFileFolder(path);
        }

        //视频上传至视频服务器
        [Command("#mnu_upload_video")]
        private void OnClickUploadVideo()
        {
            Element tr = Q("#video_list > tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择视频");
                return;
            }
            // A positive server_id marks a video that already reached a video server, so upload is
            // refused for it.
            var serverID = tr.GetData("server_id", 0);
            if (serverID > 0)
            {
                Alert("选中视频已上传");
                return;
            }

            string fileName = tr.Field("file_name").StringValue;
            // Upload takes the name without its extension: "a.b.mp4" is passed as "a.b", since
            // only the text after the last dot is cut.
            int extIndex = fileName.LastIndexOf('.');
            FtpService.ManualUpload(fileName.Substring(0, extIndex));
            Q("#video_list").DbRefresh();
        }

        //调用播放器播放视频
        [Command("#mnu_play_video")]
        private void OnClickPlayVideo()
        {
            Element tr = Q("#video_list > tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择视频");
                return;
            }

            var serverID = tr.GetData("server_id", 0);
            if (serverID <= 0)
            {
                Alert("播放失败，视频未成功上传至服务器");
                return;
            }

            // With a positive server_id, GetVideoPath downloads the file through FtpService, and
            // that path is handed to Utils.ShellExec.
            string path = GetVideoPath(0);
            if (string.IsNullOrEmpty(path))
            {
                Alert("视频获取失败");
                return;
            }
            Utils.ShellExec(path);
        }

        //播放海康视频
        [Command("#mnu_playback_video")]
        private void OnClickPlaybackVideo()
        {
            Element tr = Q("#video_list >tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择视频");
                return;
            }
            var serverID = tr.GetData("server_id", 0);
            if (serverID <= 0)
            {
                Alert("播放失败，视频数据关联的服务器为空");
                return;
            }

            hikvisionVideo = getHikvisionInstance(serverID);
            if (hikvisionVideo == null)
            {
                return;
            }
            try
            {
                // Any playback already running on this server's instance is stopped first, with
                // failures ignored. The widget is hidden and refreshed before the new range
                // starts.
                hikvisionVideo.StopPlayback();
            }
            catch (Exception) { }

            Q("#playback_video").SetStyleAttr("display", "none");
            Q("widget[wnd_class='PlaybackVideoManageWindow']").Refresh();

            // Comes from the cache filled by the call above, so it is the same instance that was
            // just stopped.
            hikvisionVideo = getHikvisionInstance(serverID);

            if (hikvisionVideo == null)
            {
                return;
            }

            var channelId = tr.GetData("channel_id", 0);
            string start_time = tr.Field("created").StringValue;
            // The range runs from the row's created time to getEndTime's result; channel_id
            // defaults to 0 when the row has none.
            string end_time = getEndTime(tr);

            Element play_wnd = Q("widget[wnd_class=PlaybackVideoManageWindow]");

            // The widget is shown before Playback is called and stays visible if Playback throws;
            // only the message is reported.
            Q("#playback_video").SetStyleAttr("display", "block");

            try
            {
                hikvisionVideo.Playback(start_time, end_time, play_wnd, channelId);
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
            }
        }

        //调整视频大小
        [Click("#change_video")]
        private void OnClickChangeVideo()
        {
            Element play_wnd = Q("widget[wnd_class=PlaybackVideoManageWindow]");

            if (isMaxVideo)
            {
                // Clearing the inline style first drops the position and size of the other state
                // before the new size is set.
                play_wnd.RemoveAttr("style");
                play_wnd.SetStyleAttr("width", "384px").SetStyleAttr("height", "288px");
                isMaxVideo = false;
                Q("#change_video").SetText(" 放大视频 ");
            }
            else {
                play_wnd.RemoveAttr("style");
                play_wnd.SetStyleAttr("position", "fixed").SetStyleAttr("width", "940px").SetStyleAttr("height", "520px");
                isMaxVideo = true;
                Q("#change_video").SetText(" 缩小视频 ");
            }

        }

        private string getEndTime(Element tr)
        {
            // A stored end_time is returned unchanged; otherwise the end is created plus 10
            // minutes, capped at Session.Now. Example: created 09:00:00 gives 09:10:00, but if
            // Session.Now is 09:04:30 the end is 09:04:30.
            string end_time = tr.GetData("end_time", string.Empty);

            if (string.IsNullOrEmpty(end_time))
            {
                DateTime date = tr.Field("created").DateValue.Value; // 获取开始时间
                date = date.AddMinutes(10);

                date = date.CompareTo(Session.Now) > 0 ? Session.Now : date;

                end_time = date.ToString("yyyy-MM-dd HH:mm:ss");
            }

            return end_time;
        }

        //停止回放
        [Command("#mnu_stop_playback_video")]
        private void OnClickStopPlaybackVideo()
        {
            Element tr = Q("#video_list >tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择视频");
                return;
            }
            var serverID = tr.GetData("server_id", 0);
            if (serverID <= 0)
            {
                Alert("停止回放失败，视频数据关联的服务器为空");
                return;
            }
            hikvisionVideo = getHikvisionInstance(serverID);
            if (hikvisionVideo == null)
            {
                return;
            }
            try
            {
                // If stopping throws, the message is shown and the widget stays visible; it is
                // hidden and refreshed only after a successful stop.
                hikvisionVideo.StopPlayback();
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
                return;
            }

            Q("#playback_video").SetStyleAttr("display", "none");
            Q("widget[wnd_class='PlaybackVideoManageWindow']").Refresh();
            Alert("停止回放成功");
        }

        //下载海康视频
        [Command("#mnu_download_video")]
        private void OnCommondDownloadVideo()
        {
            Element tr = Q("#video_list >tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择视频");
                return;
            }
            var serverID = tr.GetData("server_id", 0);
            if (serverID <= 0)
            {
                Alert("播放失败，视频未成功上传至服务器");
                return;
            }

            string fileName = GetDownloadFilePath(tr);
            int serverId = tr.GetData("server_id", 0);
            try
            {
                hikvisionVideo = getHikvisionInstance(serverId);
                if (hikvisionVideo == null)
                {
                    return;
                }

                // The progress bar is shown before Download starts; OnProgress hides it at 100,
                // and the catch block hides it on failure.
                Q("#progress_div").SetStyleAttr("display", "block");
                hikvisionVideo.Download(tr.Field("created").StringValue, getEndTime(tr), fileName, tr.GetData("channel_id", 0), OnProgress);
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
                HideProgress();
            }
        }

        private void OnProgress(int pos)
        {
            // Called by Download with the current position; only exactly 100 shows the completion
            // message and resets the bar to 0.
            Q("#progress").SetValue(pos);
            if (pos == 100)
            {
                Alert("下载完成");
                HideProgress();
            }
        }

        private void HideProgress()
        {
            Q("#progress_div").SetStyleAttr("display", "none");
            Q("#progress").SetValue(0);
        }

        private string GetDownloadFilePath(Element element)
        {
            // The folder is video_tmp_path from local config, or FtpService.GetCurPath when that
            // is empty.
            string temp = LDB.Cfg.Get("video_tmp_path", string.Empty);

            if (String.IsNullOrEmpty(temp))
            {
                temp = FtpService.GetCurPath();
            }

            // Joins logistics_no, order_no and the end time with its spaces, colons and dashes
            // removed. A yyyy-MM-dd HH:mm:ss end time becomes 14 digits, giving
            // <folder>\<logistics>-<order>-<digits>.mp4.
            string name = element.Field("logistics_no").StringValue + "-"
                + element.Field("order_no").StringValue + "-"
                + getEndTime(element).Replace(" ", string.Empty).Replace(":", string.Empty).Replace("-", string.Empty);

            name = temp + "\\" + name + ".mp4";

            return name;
        }

        private HikvisionVideo getHikvisionInstance(int serverId = 0)
        {
            // A server_id of 0 means no server, so no instance is made.
            if (serverId == 0)
            {
                return null;
            }

            if (hikvisionVideoMap.ContainsKey(serverId))
            {
                return hikvisionVideoMap[serverId];
            }

            try
            {
                // The map entry is written only after the constructor succeeds. A server that
                // fails is alerted and returns null, and it is tried again on the next call.
                hikvisionVideoMap[serverId] = new HikvisionVideo(this, serverId);
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
                return null;
            }

            return hikvisionVideoMap[serverId];
        }

        //获取视频路径
        private string GetVideoPath(int type = 0)
        {
            // The type parameter hides the type field. With 1, the fails subfolder is checked
            // first; with 0, only the main folder is checked. Every call in this window passes 0.
            Element tr = Q("#video_list > tr:checked:not(.header)");
            if (tr == null)
            {
                return string.Empty;
            }
            var file_name = tr.Field("file_name").StringValue;
            var serverId = tr.GetData("server_id", 0);
            var file_size = tr.Field("file_size").IntegerValue;

            string path = string.Empty;
            string tmpPath = LDB.Cfg.Get("video_tmp_path", string.Empty);

            // A video without a server is looked up under video_tmp_path; a missing file yields an
            // empty string, which callers report as a failure.
            if (serverId <= 0)
            {
                if (type == 0)
                {
                    path = tmpPath + "\\" + file_name;
                }
                else
                {
                    path = tmpPath + "\\fails\\" + file_name;
                }

                //检查文件是否存在
                if (!VideoService.ExistsFile(path))
                {
                    path = string.Empty;
                }

                // With type 1, a file not found under fails is looked for again in the main
                // folder.
                if (type == 1 && string.IsNullOrEmpty(path))
                {
                    path = tmpPath + "\\" + file_name;

                    if (!VideoService.ExistsFile(path))
                    {
                        path = string.Empty;
                    }
                }
            }
            else
            {
                // Uploaded videos are fetched with the server row's host, user, password and port,
                // and the returned path is passed back as is.
                var row = DB.Row("setting.Video.queryVideoServerOne", serverId);

                path = FtpService.DownloadVideo(
                    serverId, 
                    file_size, 
                    file_name, 
                    row["host"].ToString(),
                    row["user"].ToString(), 
                    row["password"].ToString(), 
                    row["port"].ToInteger(), 
                    this.Hwnd()
                );
            }

            return path;
        }

        //添加视频备注信息
        [Command("#mnu_set_remark")]
        private void OnClickSetRemark()
        {
            Element tr = Q("#video_list > tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择视频");
                return;
            }
            TextInput remark = new TextInput
            {
                Title = "请输入视频备注"
            };
            // Anything but IDOK from the input dialog cancels without saving; on IDOK, the text
            // left in remark.Value is stored for the row's record id.
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { remark }) != IDOK)
            {
                return;
            }

            DB.Call("setting.Video.uploadVideoReamrk", tr.RecId(), remark.Value);
            Q("#video_list").DbRefresh();
        }

    }
}
