/*
 * Runs a demo window for a Hikvision video device, and each button calls one operation on a single
 * HikvisionVideo instance. OnLoad creates that instance, so every handler depends on OnLoad having
 * run first. Login and channel listing are the first steps; preview, playback, download and record
 * then act on the channel row the user has checked. Preview and playback draw into the widget
 * whose wnd_class is PlaybackVedioWindow, and the stop handlers refresh that widget. Download
 * reports its progress back through OnProgress.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "setting/video/haik_demo.html", Title = "海康威视视频demo", Style = Style.WS_THICKFRAME, Width = 800, Height = 400, ExStyle = ExStyle.WS_EX_TOPMOST)]
    public class HaikDemoWindow : BaseWindow<Dictionary<string, object>>
    {
        /// <summary>
        /// Built in OnLoad with this window passed in, then shared by all button handlers.
        /// </summary>
        private HikvisionVideo hikvisionVideo = null;

        public HaikDemoWindow()
        {
        }

        protected override void OnLoad()
        {
            // Start and end both default to the same instant, in the yyyy-MM-dd HH:mm:ss format
            // that is later passed unchanged to Playback and Download.
            Q("#start_day").SetValue(Session.Now.ToString("yyyy-MM-dd HH:mm:ss"), true);
            Q("#end_day").SetValue(Session.Now.ToString("yyyy-MM-dd HH:mm:ss"), true);
            this.hikvisionVideo = new HikvisionVideo(this);
        }

        [Click("#btn_login")]
        private void OnClickLogin()
        {
            try
            {
                // Each connection setting is read from config with a fallback, and the port is
                // read as an int. Success shows no message; only a thrown exception's text is
                // alerted.
                hikvisionVideo.Login(LDB.Cfg.Get("hikvision_demo_ip", "192.168.5.78"), LDB.Cfg.Get("hikvision_demo_user", "admin"), LDB.Cfg.Get("hikvision_demo_password", "<password>"), LDB.Cfg.Get("hikvision_demo_port", 8000));
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
            }
        }

        [Click("#btn_logout")]
        private void OnClickLogout()
        {
            try
            {
                hikvisionVideo.Logout();
                Alert("登出成功");
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
            }
        }

        [Click("#btn_show_channel")]
        private void OnClickShowChannel()
        {
            try
            {
                // For each channel, a copy of the template row in #channel_temp_list is appended
                // to #channel_list and bound to that channel. Rows from earlier clicks stay, so a
                // second click lists the channels again.
                var dataChannel = hikvisionVideo.GetChannel();
                foreach (var channel in dataChannel)
                {
                    var emlChild = Q("#channel_temp_list > tr").Clone();
                    emlChild.AppendTo(Q("#channel_list")).Bind(channel);
                }
                Alert("显示成功");
            }
            catch (Exception ex)
            {
                Alert(ex.Message);
            }
        }

        [Click("#btn_playback")]
        private void OnClickPlayback()
        {
            // A null result means no row is checked, so the handler stops before reading the
            // times.
            var eml = Q("#channel_list > tr:checked");
            if (eml == null)
            {
                Alert("请选择通道");
                return;
            }
            string startTime = Q("#start_day").StringValue;
            string endTime = Q("#end_day").StringValue;
            // The channel id comes from the checked row's channel_id field, which the channel
            // binding filled in.
            int channelId = eml.Field("channel_id").IntegerValue;
            var widget = Q("widget[wnd_class=PlaybackVedioWindow]");
            hikvisionVideo.Playback(startTime, endTime, widget, channelId);
        }

        [Click("#btn_stop_playback")]
        private void OnClickStopPlayBack()
        {
            hikvisionVideo.StopPlayback();
            Q("widget[wnd_class='PlaybackVedioWindow']").Refresh(); //刷新下视频窗口
            Alert("停止回放成功");
        }

        [Click("#btn_download")]
        private void OnClickDownload()
        {
            var eml = Q("#channel_list > tr:checked");
            if (eml == null)
            {
                Alert("请选择通道");
                return;
            }
            string startTime = Q("#start_day").StringValue;
            string endTime = Q("#end_day").StringValue;
            int channelId = eml.Field("channel_id").IntegerValue;
            // Writes to a fixed file path; OnProgress receives each position update.
            hikvisionVideo.Download(startTime, endTime, @"D:\1.mp4", channelId, OnProgress);
        }

        /// <summary>
        /// The position is written to #progress, and only a value of exactly 100 triggers the
        /// completion alert.
        /// </summary>
        private void OnProgress(int pos)
        {
            Q("#progress").SetValue(pos);
            if (pos == 100)
            {
                Alert("下载完成");
            }
        }

        [Click("#btn_stop_download")]
        private void OnClickStopDownload()
        {
            hikvisionVideo.StopDownload();
        }

        [Click("#btn_preview")]
        private void OnClickPreview()
        {
            // Preview needs only a channel; the time fields are not read here.
            Element eml = Q("#channel_list > tr:checked");
            if (eml == null)
            {
                Alert("请选择通道");
                return;
            }
            int channelId = eml.Field("channel_id").IntegerValue;
            var widget = Q("widget[wnd_class=PlaybackVedioWindow]");
            hikvisionVideo.Preview(widget, channelId);
        }

        [Click("#btn_stop_preview")]
        private void OnClickStopPreView()
        {
            hikvisionVideo.StopPreview();
            Q("widget[wnd_class='PlaybackVedioWindow']").Refresh(); //刷新下视频窗口
            Alert("停止录制成功");
        }

        [Click("#btn_record")]
        private void OnClickRecord()
        {
            Element eml = Q("#channel_list > tr:checked");
            if (eml == null)
            {
                Alert("请选择通道");
                return;
            }
            int channelId = eml.Field("channel_id").IntegerValue;
            // Recording writes to its own fixed path, separate from the download file.
            hikvisionVideo.Record(@"D:\2.mp4", channelId);
        }

        [Click("#btn_stop_record")]
        private void OnClickStopRecord()
        {
            hikvisionVideo.StopRecord();
        }
    }
}
