/*
 * Wraps a video service behind IVideo so a window can preview and record video, with each
 * recording logged as a database row. RecordVideo ends any open row, checks that capture is
 * working or has the user configure it in a modal, and inserts a new row. It then starts recording
 * to a file named by that row and keeps the row's id in currentVideoId. CloseRecordVideo stops
 * recording, ends the stored row and resets the id, so the two calls bracket a recording. Failures
 * are shown through the window's Alert, not thrown.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace CommonUtil
{
        /// <summary>
        /// Identifies what a recording belongs to: orderType and orderId go into the inserted row,
        /// and remark is written when the previous row is ended.
        /// </summary>
        public class VideoParam
        {
            public int orderType = 0;
            public long orderId = 0;
            public string remark = string.Empty;
        }

        /// <summary>
        /// Target element and size for the live preview; a null element makes PreviewVideo do
        /// nothing.
        /// </summary>
        public class PreviewVideoParam
        {
            public Element previewElement;
            public int width = 0;
            public int height = 0;
        }

        public class SubTitlePositionParam
        {
            public int width = 0;
            public int height = 0;
        }

        public class ZalnozaVideo : IVideo
        {

            /// <summary>
            /// Database id of the open recording row; 0 means none, and both RecordVideo and
            /// CloseRecordVideo skip the endVideo call in that case.
            /// </summary>
            private int currentVideoId = 0;
            private readonly Window window;
            public ZalnozaVideo(Window window)
            {
                this.window = window;
            }

            /// <summary>
            /// Stop failures are caught; with isErrorAlert false nothing is shown.
            /// </summary>
            public void ClosePreviewVideo(bool isErrorAlert = true)
            {
                try
                {
                    VideoService.StopPreviewVideo();
                }
                catch (Exception e)
                {
                    if (isErrorAlert)
                    {
                        window.Alert(e.Message, false);
                    }
                }
            }

            public void PreviewVideo(PreviewVideoParam param)
            {
                Element previewElement = param.previewElement;
                if (null != previewElement)
                {
                    VideoService.PreviewVideo(previewElement, param.width, param.height);
                }
            }

        /// <summary>
        /// 录制视频和预览视频
        /// </summary>
        public int RecordAndPreviewVideo(VideoParam videoParam, PreviewVideoParam previewVideoParam)
            {
                // Preview starts whether or not RecordVideo succeeded, and the result is
                // currentVideoId as RecordVideo left it.
                RecordVideo(videoParam);
                PreviewVideo(previewVideoParam);
                return currentVideoId;
            }

            public void RecordVideo(VideoParam param)
            {
                // Only the database row is ended here, with this call's remark, before the new row
                // is inserted.
                if (currentVideoId != 0)
                {
                    DB.Row("setting.Video.endVideo", currentVideoId, param.remark);
                }
                Dictionary<string, object> row = new Dictionary<string, object>();
                row["order_type"] = param.orderType;
                row["order_id"] = param.orderId;
                // Server, channel and type are fixed at 0 for every inserted row.
                row["server_id"] = 0;
                row["channel_id"] = 0;
                row["type"] = 0;
                try
                {
                    bool workState = IsWorking();
                    // When capture isn't running the config dialog opens; unless it returns IDOK,
                    // the user is asked to finish configuration and nothing is inserted.
                    if (!workState && window.DoModal("VideoConfigWindow", false) != Window.IDOK)
                    {
                        window.Alert("请配置视频，点击视频配置界面的【确定】按钮完成配置！", false);
                        return;
                    }
                    Row rdata = DB.Row("setting.Video.insertVideo", row);
                    // The path joins the video_tmp_path setting (default ".") and the inserted
                    // row's file_name with a backslash, e.g. "." + "\\" + file_name.
                    VideoService.VideoNewRecord(LDB.Cfg.Get("video_tmp_path", ".") + '\\' + rdata["file_name"].ToString());
                    currentVideoId = rdata["video_id"].ToInteger();
                }
                catch (Exception)
                {
                    // Any failure in the block, database calls included, shows the service's last
                    // message.
                    window.Alert(VideoService.VideoGetMsg() + " 请重试！", false);
                }
            }

        /// <summary>
        /// Teardown variant: silent by default, stops preview before recording, and ends the row
        /// with an empty remark.
        /// </summary>
        public void CloseRecordAndPreviewVideo(bool isErrorAlert = false)
        {
            ClosePreviewVideo(isErrorAlert);
            CloseRecordVideo(string.Empty, isErrorAlert);
        }

        private bool BindMsgFuncOnVideo(System.Action<string> cb)
            {
                return window.VideoNotify(cb);
            }

            private void UnBindMsgFuncOnVideo()
            {
                window.UnVideoNotify();
            }

            /// <param name="remark">录制时的备注</param>
            public void CloseRecordVideo(string remark = "", bool isErrorAlert = true)
            {
                try
                {
                    VideoService.VideoCloseRecord();
                    // If VideoCloseRecord throws, the row is not ended and currentVideoId keeps
                    // its value.
                    if (currentVideoId != 0)
                    {
                        DB.Row("setting.Video.endVideo", currentVideoId, remark);
                        currentVideoId = 0;
                    }
                }
                catch (Exception)
                {
                    if (isErrorAlert)
                    {
                        window.Alert(VideoService.VideoGetMsg() + " 请重试！", false);
                    }
                }
            }

            public void SetSubTitle(string subTitle, SubTitlePositionParam position)
            {

            }

            public void SetSubTitle()
            {

            }

            public void SetSubTitle(RowSet rows)
            {

            }

            public void SetSubTitle(int orderType, long orderId)
            {

            }

            public void SetSubTitle(int count, string subtitle)
            {

            }

            public int TrySubTitleMaxCount(int maxCount)
            {
                return 0;
            }

            public bool IsWorking()
            {
                return VideoService.VideoGetIsWorking();
            }
        }

}
