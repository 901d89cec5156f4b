/*
 * Drives one window's order video: the constructor fetches the window's IVideo, reads the
 * recording plan and subtitle settings once, and for plan 0 or 1 shows the matching .spv or .hik
 * elements and picks the preview element. RecordVideo puts the subtitle on the video and then
 * starts recording with a 150x100 preview, running the caller's action only if that start throws.
 * SetVideoMix and SetVideoMax move the floating #video_show box between that small size and
 * 940x520, swap the close and max buttons, and re-preview into the same element. Every video call
 * is null-conditional, so a window without a video instance turns them into no-ops.
 */
using Htmlayout;
using System;
using LorreZo.Service;
using CommonUtil;
using LorreZo.Model;
using fastJSON;

namespace CommonUtil
{
    public class VideoHelper
    {
        /// <summary>
        /// Null when VideoService returns none for this window; RecordVideo then exits early and
        /// the other calls skip the device.
        /// </summary>
        private IVideo video = null;
        /// <summary>
        /// Set only in the constructor; SubtitleShowTypeContains does a substring test on it.
        /// </summary>
        private readonly string openSubtitleShowType = string.Empty;
        /// <summary>
        /// 0 selects the .spv elements and #dv, 1 the .hik elements and the PlaybackVideoWindow
        /// widget; any other value leaves previewArea null.
        /// </summary>
        private int videoRecordPlan = 0;
        private bool isOpenSubtitleShow = false;
        /// <summary>
        /// Row count passed to SetSubTitle, looked up per order type.
        /// </summary>
        private int subtitleRow = 0;
        private int orderType = 0;
        private Element previewArea;
        private Window window;

        public VideoHelper(Window window, int orderType)
        {
            this.window = window;
            this.video = VideoService.GetVideoInstance(window);
            this.orderType = orderType;

            // One batch read of the three settings; each is read below with its own default.
            var curValue = DB.Cfg.GetBatch(new string[] {
                        "sys_video_plan", "open_other_subtitle_show",
                        "open_other_subtitle_show_type"
                    });
            isOpenSubtitleShow = curValue.GetValue("open_other_subtitle_show", false).ToBool();
            openSubtitleShowType = curValue.GetValue("open_other_subtitle_show_type", string.Empty).ToString();
            subtitleRow = (int)DB.Call("setting.Video.videoShowSubtitleCountGet", orderType);
            videoRecordPlan = curValue.GetValue("sys_video_plan", 0).ToInteger();

            // Each plan shows one set of controls and hides the other, so only one player's
            // elements are visible.
            if (videoRecordPlan == 0)
            {
                window.A(".hik").ForEach(e => e.SetStyleAttr("display", "none"));
                window.A(".spv").ForEach(e => e.SetStyleAttr("display", "block"));


                // 显示svonet控件
                previewArea = window.Q("#dv");
            }
            else if (videoRecordPlan == 1)
            {
                window.A(".hik").ForEach(e => e.SetStyleAttr("display", "block"));
                window.A(".spv").ForEach(e => e.SetStyleAttr("display", "none"));
                // 海康威视控件
                previewArea = window.Q("widget[wnd_class=PlaybackVideoWindow]");
            }
        }

        /// <summary>
        /// 设置字幕
        /// </summary>
        /// <param name="subtitle">内容</param>
        private void SetSubtitleVideo(string subtitle)
        {
            // The subtitle is applied only when open_other_subtitle_show is on, regardless of
            // plan, unlike GetIsOpenSubtitleShow.
            if (isOpenSubtitleShow)
            {
                this.video?.SetSubTitle(subtitleRow, subtitle);
            }
        }

        /// <summary>
        /// 订单视频录制
        /// </summary>
        /// <param name="orderId">订单号</param>
        private void BeginRecordVideo(long orderId, Action action, string logMessage, string remark = "")
        {
            LocalLog.Log(string.Format("{0}：视频处理调用 开始。orderId={1}", logMessage, orderId));
            try
            {
                // The preview opens at 150x100, the same size SetVideoMix gives the small box.
                this.video?.RecordAndPreviewVideo(new VideoParam
                {
                    orderType = this.orderType,
                    orderId = orderId,
                    remark = remark,
                },
                new PreviewVideoParam
                {
                    previewElement = previewArea,
                    width = 150,
                    height = 100
                });

            }
            catch (Exception)
            {
                // The action is a failure fallback: it runs only when the call throws, the
                // exception is swallowed, and the end line is still logged.
                action();
            }

            LocalLog.Log(string.Format("{0}：视频处理调用 结束。orderId={1}", logMessage, orderId));
        }

        /// <summary>
        /// 视频录制
        /// </summary>
        /// <param name="orderId">订单号</param>
        /// <param name="action">回调函数</param>
        /// <param name="subtitle">字幕</param>
        /// <param name="logMessage">日志处理</param>
        public void RecordVideo(long orderId, Action action, string subtitle = "", string logMessage = "", string remark = "")
        {
            // Without a video instance nothing is logged and action is never run.
            if (this.video is null)
            {
                return;
            }
            // Subtitle first, so it is set before recording starts.
            SetSubtitleVideo(subtitle);
            BeginRecordVideo(orderId, action, logMessage, remark);
        }

        // 调用结束录制
        public void CloseRecordVideo()
        {
            video?.CloseRecordVideo();
        }

        public void CloseRecordAndPreviewVideo()
        {
            video?.CloseRecordAndPreviewVideo();
        }
        
        public void SetVideoMix(string left, string right, string top, string bottom)
        {
            // Clearing style first drops anything SetVideoMax applied; SetVideoMax does not clear,
            // so the top and right set here stay in place after maximising.
            window.Q("#video_show").RemoveAttr("style");
            window.Q("#video_show").SetStyleAttr("margin-top", "0em");
            window.Q("#video_show").SetStyleAttr("width", "0em");
            window.Q("#video_show").SetStyleAttr("position", "fixed");
            window.Q("#video_show").SetStyleAttr("left", left);
            window.Q("#video_show").SetStyleAttr("right", right);
            window.Q("#video_show").SetStyleAttr("bottom", bottom);
            window.Q("#video_show").SetStyleAttr("top", top);
            // Plan 0 sizes #video_widget and passes the size in the preview call; other plans size
            // #hk_video_widget and previewArea itself and pass no size.
            if (videoRecordPlan == 0)
            {
                window.Q("#video_widget").SetStyleAttr("width", "150");
                window.Q("#video_widget").SetStyleAttr("height", "100");
                window.Q("#close_video").SetStyleAttr("display", "none");
                window.Q("#max_video").SetStyleAttr("display", "block");
                window.Q("#max_video").SetStyleAttr("margin-left", "0");

                this.video?.PreviewVideo(new PreviewVideoParam
                {
                    previewElement = previewArea,
                    width = 150,
                    height = 100
                });
            }
            else
            {
                window.Q("#hk_video_widget").SetStyleAttr("width", "150");
                window.Q("#hk_video_widget").SetStyleAttr("height", "100");
                window.Q("#close_video").SetStyleAttr("display", "none");
                window.Q("#max_video").SetStyleAttr("display", "block");
                window.Q("#max_video").SetStyleAttr("margin-left", "0");
                // This branch relies on previewArea, which the constructor sets only for plan 1.
                previewArea.SetStyleAttr("width", "150");
                previewArea.SetStyleAttr("height", "100");

                this.video?.PreviewVideo(new PreviewVideoParam { previewElement = previewArea });
            }
        }

        /// <summary>
        /// 视频窗口放大
        /// </summary>
        public void SetVideoMax()
        {
            window.Q("#video_show").SetStyleAttr("margin-top", "0em");
            window.Q("#video_show").SetStyleAttr("width", "0em");
            window.Q("#video_show").SetStyleAttr("position", "fixed");
            window.Q("#video_show").SetStyleAttr("left", "15%");
            window.Q("#video_show").SetStyleAttr("bottom", "10%");
            if (videoRecordPlan == 0)
            {
                // 940x520 here matches the width and height passed to PreviewVideo below.
                window.Q("#video_widget").SetStyleAttr("width", "940");
                window.Q("#video_widget").SetStyleAttr("height", "520");
                window.Q("#close_video").SetStyleAttr("display", "block");
                window.Q("#close_video").SetStyleAttr("margin-left", "0");
                window.Q("#max_video").SetStyleAttr("display", "none");

                this.video?.PreviewVideo(new PreviewVideoParam
                {
                    previewElement = previewArea,
                    width = 940,
                    height = 520
                });
            }
            else
            {
                window.Q("#hk_video_widget").SetStyleAttr("width", "940");
                window.Q("#hk_video_widget").SetStyleAttr("height", "520");
                window.Q("#close_video").SetStyleAttr("display", "block");
                window.Q("#close_video").SetStyleAttr("margin-left", "0");
                window.Q("#max_video").SetStyleAttr("display", "none");
                previewArea.SetStyleAttr("width", "940");
                previewArea.SetStyleAttr("height", "520");

                this.video?.PreviewVideo(new PreviewVideoParam { previewElement = previewArea });
            }
        }

        /// <summary>
        /// 获取视频工具
        /// </summary>
        /// <returns>视频工具</returns>
        public IVideo GetVideo()
        {
            return video;
        }

        /// <summary>
        /// 是否包含指定类型
        /// </summary>
        /// <param name="value">指定的类型</param>
        /// <returns>是否包含</returns>
        public bool SubtitleShowTypeContains(string value)
        {
            // Ordinal substring test: with a setting of "id,phone", both "phone" and "ph" match,
            // and an empty value always matches.
            return openSubtitleShowType.Contains(value);
        }

        /// <summary>
        /// 开启字幕
        /// </summary>
        /// <returns>判断是否开启</returns>
        public bool GetIsOpenSubtitleShow()
        {
            // True only when subtitles are on and the plan is 1; with plan 0 this is false even
            // though SetSubtitleVideo still applies subtitles.
            return isOpenSubtitleShow && videoRecordPlan == 1;
        }
    }
}
