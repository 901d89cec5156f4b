/*
 * Declares a video recorder that records, previews or does both, with matching close calls,
 * subtitle setters and a working-state query; implementations hold all the state, and the
 * interface fixes only the signatures.
 */
using System;
using LorreZo.Model;

namespace CommonUtil
{
    public interface IVideo
    {
        int RecordAndPreviewVideo(VideoParam videoParam, PreviewVideoParam previewVideoParam);

        void RecordVideo(VideoParam param);

        /// <summary>
        /// The single close calls default isErrorAlert to true, while CloseRecordAndPreviewVideo
        /// defaults it to false.
        /// </summary>
        void CloseRecordVideo(string message = "", bool isErrorAlert = true);

        void PreviewVideo(PreviewVideoParam param);

        void ClosePreviewVideo(bool isErrorAlert = true);

        void CloseRecordAndPreviewVideo(bool isErrorAlert = false);//需要关闭视频时调用,如果没有相关操作不会启动弹窗逻辑

        void SetSubTitle();
        void SetSubTitle(RowSet rows);
        void SetSubTitle(int orderType, Int64 orderId);
        void SetSubTitle(int count, string subtitle);
        int TrySubTitleMaxCount(int maxCount);

        bool IsWorking();
    }
}
