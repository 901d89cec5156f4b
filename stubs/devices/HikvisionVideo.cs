// Stand-in for the network camera SDK (a device that is not here): every call prints what it was
// sent; there is no camera, so it lists no channels and refuses preview, playback and recording.
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace CommonUtil
{
    public class HikvisionVideo : IVideo
    {
        private readonly int serverId;

        public HikvisionVideo(Window window, int serverId = 0)
        {
            this.serverId = serverId;
            Print("connect");
        }

        private void Print(string what, params object[] args)
        {
            Console.WriteLine("CAMERA " + serverId + " " + what + (args.Length > 0 ? " " + string.Join(" ", args) : ""));
        }

        private Exception NoCamera(string what, params object[] args)
        {
            Print(what, args);
            return new Exception("未连接摄像头");
        }

        public void Login(string ip, string user, string password, int port) { Print("login", ip, user, port); }
        public void Logout() { Print("logout"); }
        public List<Dictionary<string, object>> GetChannel() { Print("channels"); return new List<Dictionary<string, object>>(); }
        public void Preview(Element widget, int channelId) { throw NoCamera("preview", channelId); }
        public void StopPreview() { Print("stop-preview"); }
        public void Playback(string start, string end, Element widget, int channelId) { throw NoCamera("playback", start, end, channelId); }
        public void StopPlayback() { Print("stop-playback"); }
        public void Download(string start, string end, string file, int channelId, Action<int> onProgress) { throw NoCamera("download", start, end, file, channelId); }
        public void StopDownload() { Print("stop-download"); }
        public void Record(string file, int channelId) { throw NoCamera("record", file, channelId); }
        public void StopRecord() { Print("stop-record"); }
        public void GetSubTitle() { Print("subtitle"); }
        public bool GetImageParameter(ref int x, ref int y) { Print("image-parameter"); return false; }
        public void SetImageParameter(int showTime, int x, int y) { Print("set-image-parameter", showTime, x, y); }

        public int RecordAndPreviewVideo(VideoParam videoParam, PreviewVideoParam previewVideoParam) { throw NoCamera("record-and-preview"); }
        public void RecordVideo(VideoParam param) { throw NoCamera("record"); }
        public void CloseRecordVideo(string message = "", bool isErrorAlert = true) { Print("close-record", message); }
        public void PreviewVideo(PreviewVideoParam param) { throw NoCamera("preview"); }
        public void ClosePreviewVideo(bool isErrorAlert = true) { Print("close-preview"); }
        public void CloseRecordAndPreviewVideo(bool isErrorAlert = false) { Print("close-record-and-preview"); }
        public void SetSubTitle() { Print("subtitle"); }
        public void SetSubTitle(RowSet rows) { Print("subtitle", rows?.Count); }
        public void SetSubTitle(int orderType, long orderId) { Print("subtitle", orderType, orderId); }
        public void SetSubTitle(int count, string subtitle) { Print("subtitle", count, subtitle); }
        public int TrySubTitleMaxCount(int maxCount) { Print("subtitle-max", maxCount); return maxCount; }
        public bool IsWorking() { return false; }
    }
}
