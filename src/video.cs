/*
 * Holds the video settings dialog, four playback windows and the static VideoService bridge to the
 * recording host. VideoConfigWindow reads the stored recording plan and builds one of two forms.
 * In the built-in camera form, device and resolution choices drive a release, configure, start and
 * preview sequence through VideoService. In the Hikvision form, a per-server HikvisionVideo
 * instance lists channels and previews one. Saving writes the chosen plan's values to LDB.Cfg and,
 * for the built-in plan, may point FtpService at the chosen upload server;
 * VideoService.GetVideoInstance picks the recorder type from the same stored plan setting.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using fastJSON;

namespace LorreZo.Control
{
    /// <summary>
    /// Settings dialog for the recording plan stored in "sys_video_plan": the built-in camera
    /// recorder when it equals ZALNOZA_PLAN, otherwise the Hikvision recorder channel. Ends with 1
    /// when saved.
    /// </summary>
    [WindowAttribute(
         View = "setting/video/video_setting.html",
         Title = "视频设置",
         Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_DLGFRAME,
         Width = 800,
         Height = 360
     )]
    class VideoConfigWindow : BaseWindow<bool>
    {
        #region 属性
        /// <summary>
        /// Passed to VideoService.VideoSetFps after the built-in camera is first set up and again
        /// on save.
        /// </summary>
        const int VIDEO_ENCODE_FPS = 999;
        /// <summary>
        /// This field is never assigned, so it stays 0. That matches VideoService.ZALNOZA_PLAN,
        /// which the default and the comparison in OnLoad both rely on.
        /// </summary>
        int ZALNOZA_PLAN; 
        /// <summary>
        /// Read once in OnLoad; it decides which form is built and which save routine OnClickSave
        /// runs.
        /// </summary>
        int videoRecordPlan;
        /// <summary>
        /// Device option value for which the resolution list was last built. Options are numbered
        /// from 1, so the starting 0 matches none and the first InitSolution always builds the
        /// list.
        /// </summary>
        int lastVideoDevId =0;
        /// <summary>
        /// Stored upload server id, or -1 when none is stored. The Hikvision form then replaces it
        /// with the server dropdown's current value, and OnSelectServer updates it on each change.
        /// </summary>
        int serverId;
        #endregion

        #region HikVision
        HikvisionVideo hikvisionVideo;
        /// <summary>
        /// Holds one HikvisionVideo per server id. getHikvisionInstance creates each entry on first
        /// use and reuses it afterwards, and OnUnload logs each one out.
        /// </summary>
        Dictionary<int, HikvisionVideo> hikvisionVideoMap;
        /// <summary>
        /// Channel used by OnClickPreview; it is set from the stored value in
        /// loadHikvisionVideoPlan and from the channel dropdown afterwards.
        /// </summary>
        int channelId;
        /// <summary>
        /// True only after a preview started without error; OnClickClosePreview calls StopPreview
        /// only while it is set.
        /// </summary>
        bool isPreview;
        /// <summary>
        /// Lets ReStart restore the stored resolution only while loadZalnozaVideoPlan runs; later
        /// restarts keep what the dropdown shows.
        /// </summary>
        bool firstLoad = true;
        #endregion

        protected override void OnLoad(){
            hikvisionVideoMap = new Dictionary<int, HikvisionVideo>();
            videoRecordPlan = DB.Cfg.Get("sys_video_plan", this.ZALNOZA_PLAN);
            serverId = LDB.Cfg.Get("video_server_id", -1);

            if (this.videoRecordPlan == this.ZALNOZA_PLAN){
                loadZalnozaVideoPlan();
            }else{
                loadHikvisionVideoPlan();
            }
        }

        #region common
        private void loadZalnozaVideoPlan(){
            // Shows the built-in camera controls and hides the Hikvision ones;
            // loadHikvisionVideoPlan does the reverse.
            A(".hik").ForEach((e) => { e.SetStyleAttr("display", "none"); });
            A(".spv").ForEach((e) => { e.SetStyleAttr("display", "block"); });

            // append server list
            this.Q("#server_id > popup").Append(new Element("option").SetAttr("value", 0).SetText("不上传"));
            // The default -1 leaves the dropdown as it is; a stored 0 selects the no-upload option
            // added just above.
            if (serverId >= 0){
                this.Q("#server_id").SetValue(serverId);
            }

            // 临时文件夹
            string path = LorreZo.Model.LDB.Cfg.Get("video_tmp_path", string.Empty);
            if (path == string.Empty){
                Q("#video_tmp_path").SetText(FtpService.GetCurPath());
            }else{
                Q("#video_tmp_path").SetText(path);
            }

            // 录像质量
            Q("#video_encode_preset").SetValue(LDB.Cfg.Get("video_encode_preset", 2));

            // device list
            System.Array arr = VideoService.GetVideoDeviceList();
            // Without a device list the method stops here, before the camera is started, so
            // firstLoad stays true.
            if (arr == null){
                Alert("未检测到录像设备");
                return;
            }

            Element option = this.Q("#video_devs > popup");
            int count = 0;
            // Option values are list positions counting from 1, so the stored device id is a
            // position: with three cameras the values are 1, 2 and 3.
            foreach (IDictionary<string, Object> dev in arr){
                count++;
                option.Append(
                    new Element("option").SetAttr("value", count).SetText(dev["name"])
                );
            }

            // set default value
            int cfgDevId = LDB.Cfg.Get("video_device_id", 0);
            // A stored id larger than the device count (for example 3 with 2 cameras), or none
            // (0), falls back to the first device.
            if (cfgDevId > 0 && count >= cfgDevId){
                this.Q("#video_devs").SetValue(cfgDevId);
            }else{
                this.Q("#video_devs").SetValue(1);
            }

            // open camera and set resolution
            this.ReStart();
            this.OnChangePreset();
            VideoService.VideoSetFps(VIDEO_ENCODE_FPS);

            firstLoad = false;
        }

        private void loadHikvisionVideoPlan(){
            A(".hik").ForEach((e) => { e.SetStyleAttr("display", "block"); });
            A(".spv").ForEach((e) => { e.SetStyleAttr("display", "none"); });

            if (this.serverId >= 0){ this.Q("#hik_server_id").SetValue(serverId); }

            string path = LorreZo.Model.LDB.Cfg.Get("video_tmp_path", string.Empty);
            if (string.IsNullOrEmpty(path)){
                Q("#video_tmp_path_hiv").SetText(FtpService.GetCurPath());
            }else{
                Q("#video_tmp_path_hiv").SetText(path);
            }

            // Read back from the dropdown so the field matches what is shown. Channels are loaded
            // only for a positive id, since 0 means no server.
            serverId = this.Q("#hik_server_id").IntegerValue;
            if (serverId > 0){
                this.refreshChannel(serverId);
            }

            // set defaul value
            channelId = LDB.Cfg.Get("video_channel_id", 0);
            // refreshChannel ended with channel 0 selected; the stored channel replaces it here.
            if (channelId >= 0){ this.Q("#channel").SetValue(channelId); }
        }

        [SelectChanged("#hik_server_id")]
        void OnSelectServer(Element e){
            // The preview is closed while serverId still names the old server, so StopPreview
            // reaches the instance that started it.
            OnClickClosePreview();
            serverId = e.IntegerValue;
            this.refreshChannel(serverId);
        }

        [Click("#btn_preview")]
        public void OnClickPreview(){
            // Null means no server is selected or creating the instance failed, which
            // getHikvisionInstance has already reported.
            hikvisionVideo = this.getHikvisionInstance(serverId);
            if (hikvisionVideo == null){
                return;
            }
            var previewParam = new PreviewVideoParam();
            previewParam.previewElement = this.Q("widget[wnd_class=PlaybackVideoSettingWindow]");//预览控件

            // An ArgumentException message is shown inside the preview widget itself, and any
            // other failure shows a fixed message. isPreview stays false in both cases.
            try{
                hikvisionVideo.Preview(previewParam.previewElement, channelId);
            }catch (ArgumentException errorMessage){
                previewParam.previewElement.SetValue(errorMessage.Message);
                return;
            }catch (Exception){
                Q("#video_msg").SetValue("此摄像头不支持预览");
                return;
            }
            this.isPreview = true;
            Q("#video_msg").SetValue("预览成功");
        }

        [Click("#btn_close_preview")]
        public void OnClickClosePreview(){
            // Runs on every server or channel change, on save and on closing, so it returns at
            // once when there is no instance.
            hikvisionVideo = this.getHikvisionInstance(serverId);
            if (hikvisionVideo == null){
                return;
            }
            if (isPreview){
                // If StopPreview throws, the method returns with isPreview still true and no
                // message, so a later call tries again.
                try{
                    hikvisionVideo.StopPreview();
                }catch (Exception){
                    return;
                }
            }
            this.isPreview = false;
            Q("#video_msg").SetValue("结束预览");
        }

        [Click("#btn_video_path_hik")]
        void OnClickHikVideoPath(){
            try{
                // A null path leaves the shown path unchanged; an exception shows the host's last
                // message.
                string savePath = VideoService.VideoGetSavePath(this.Hwnd());
                if (savePath != null){
                    this.Q("#video_tmp_path_hiv").SetText(savePath);
                }
            }catch (Exception){
                Alert(VideoService.VideoGetMsg() + " 请重试！");
            }
        }

        /// <summary>
        /// 通道改变时触发
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("#channel")]
        void OnSelectChannel(Element e){
            OnClickClosePreview();
            channelId = e.IntegerValue;
        }
        #endregion

        #region hikvision
        private void saveHikvisionVideoConfig(){
            // Values are stored as the elements return them, and the preview is closed last.
            LDB.Cfg["video_channel_id"] = this.Q("#channel").GetValue();
            LDB.Cfg["video_server_id"] = this.Q("#hik_server_id").GetValue();
            LDB.Cfg["video_tmp_path"] = this.Q("#video_tmp_path_hiv").GetText();
            this.OnClickClosePreview();
        }

        /// <summary>
        /// 获取海康威视SDK实例
        /// </summary>
        /// <param name="serverId"></param>
        /// <returns></returns>
        private HikvisionVideo getHikvisionInstance(int serverId = 0){
            // Server id 0 means no server, so null is returned without creating anything.
            if (serverId == 0){ return null; }
            //查询该字典是否存在serverId
            if (hikvisionVideoMap.ContainsKey(serverId)){
                return hikvisionVideoMap[serverId];
            }
            // A failed construction is alerted and not cached, so the next call with the same id
            // tries again.
            try{
                //不存在则创建实例,并存放字典
                hikvisionVideoMap[serverId] = new HikvisionVideo(this, serverId);
            }catch (Exception error){
                Alert(error.Message);
                return null;
            }
            return hikvisionVideoMap[serverId];
        }

        /// <summary>
        /// 通道下拉列表初始化
        /// </summary>
        /// <param name="serverId"></param>
        private void refreshChannel(int serverId){
            Element option = null;
            // The old channels are cleared first, so a server without an instance or a channel
            // list leaves the dropdown empty.
            Element channel = this.Q("#channel popup");
            channel.Clear();

            hikvisionVideo = getHikvisionInstance(serverId);
            if (hikvisionVideo == null){
                return;
            }

            List<Dictionary<string, Object>> channelList = null;
            try{
                channelList = hikvisionVideo.GetChannel();
            }catch (Exception e){
                // A failing channel query is alerted; channelList then stays null and the method
                // stops below.
                Alert(e.Message);
            }
            if (channelList == null){ return; }

            //添加选项:无
            option = new Element("option", "无").SetAttr("value", 0);
            channel.Append(option);
            foreach (var item in channelList){
                int tempChannelId = item["channel_id"].ToInteger(); //动态相机信息
                option = new Element("option", tempChannelId)
                    .SetAttr("value", tempChannelId);

                channel.Append(option);
            }
            this.Q("#channel").SetValue(0);
        }
        #endregion

        #region save
        [Click("#btn_save")]
        void OnClickSave(){
            // 0 and 1 are the two plan values in VideoService. Any other value saves nothing but
            // still ends the dialog with 1.
            if (this.videoRecordPlan == 0){
                saveZalnozaVideoConfig();
            }else if (this.videoRecordPlan == 1){
                saveHikvisionVideoConfig();
            }
            this.EndDialog(1);
        }

        /// <summary>
        /// 保存默认录像设置
        /// </summary>
        private void saveZalnozaVideoConfig(){
            // Closes any running recording before the settings change.
            this.OnClickClose();
            int serverId = Q("#server_id").IntegerValue;

            // Declining keeps every stored value as it was, but OnClickSave still ends the dialog
            // with 1.
            if (serverId == 0 && this.Confirm("录制的视频将保存在本地，不上传到服务器，确定吗？") == false){
                return;
            }

            // Set true when the stored server id (default 0) and temp path both equal the form's
            // values, checked before they are overwritten below. FtpService is notified only when
            // either of them differs.
            bool serverChanged = false;
            if (LDB.Cfg.Get("video_server_id", 0) == serverId
                && LDB.Cfg.Get("video_tmp_path", string.Empty) == Q("#video_tmp_path").GetText())
            {
                serverChanged = true;
            }

            LDB.Cfg.Set("video_device_id", Q("#video_devs").IntegerValue);
            LDB.Cfg.Set("video_server_id", Q("#server_id").IntegerValue);
            LDB.Cfg.Set("video_tmp_path", Q("#video_tmp_path").GetText());
            LDB.Cfg.Set("video_resolution", Q("#video_resolutions").IntegerValue);
            LDB.Cfg.Set("video_encode_preset", Q("#video_encode_preset").IntegerValue);
            // The preset and frame rate are applied again from the saved values before the preview
            // is stopped.
            this.OnChangePreset();
            VideoService.VideoSetFps(VIDEO_ENCODE_FPS);

            VideoService.StopPreviewVideo();
            VideoService.VideoSetIsWorking();


            if (serverChanged == false){
                // 通知FTPService
                if (serverId != 0){
                    Row row = DB.Row("setting.Video.queryVideoServerOne", serverId);
                    FtpService.ChangeUploadServer(
                        serverId,
                        row["host"].ToString(),
                        row["user"].ToString(),
                        row["password"].ToString(),
                        row["port"].ToInteger()
                    );
                }else{
                    FtpService.ChangeUploadServer(serverId, string.Empty, string.Empty, string.Empty, 0);
                }
            }
        }
        #endregion

        #region 视频
        void VideoCB(string msg){
            this.Q("#video_msg").SetText(msg);
        }

        void ReStart(){
            try{
                // Order matters: release the camera, choose the device and its resolution list,
                // set the resolution, then start and preview at 384x288. A false result from
                // SetVideoResolution stops before starting, and any exception shows one generic
                // alert.
                VideoService.ReleaseVideo();
                this.InitSolution();
                // InitSolution may have just selected the first resolution; on first load the
                // stored resolution overrides it.
                if (this.firstLoad){
                    this.Q("#video_resolutions").SetValue(LDB.Cfg.Get("video_resolution", 0));
                }
                int resolutionId = this.Q("#video_resolutions").IntegerValue;
                if (VideoService.SetVideoResolution(resolutionId) == false){
                    this.Alert("设置摄像头参数失败,请重试");
                    return;
                }
                VideoService.StartVideo();
                VideoService.PreviewVideo(this.Q("#dv"), 384, 288);
            }catch{
                Alert("摄像头重启错误");
            }
        }

        void InitSolution(){
            string name = this.Q("#video_devs option:checked").GetText();
            VideoService.SetVideoDevice(name);

            // The list is rebuilt only when the device changed, so a resolution change alone keeps
            // the user's choice. After a rebuild the first entry is selected: with ids 5 and 6, 5
            // is selected.
            if (lastVideoDevId != this.Q("#video_devs").IntegerValue){
                Element option = this.Q("#video_resolutions > popup");
                option.Clear();
                System.Array arr = VideoService.GetVideoResolutionList();

                // -1 marks that no entry was seen, so an empty list leaves the resolution dropdown
                // empty and unselected.
                int firstId = -1;
                foreach (IDictionary<string, Object> dev in arr){
                    if (firstId == -1){ firstId = dev["id"].ToInteger(); }
                    option.Append(
                        new Element("option").SetText(dev["name"]).SetAttr("value", dev["id"])
                    );
                }
                if (firstId != -1){ this.Q("#video_resolutions").SetValue(firstId); }
                this.lastVideoDevId = this.Q("#video_devs").IntegerValue;
            }
        }

        [SelectChanged("#video_devs,#video_resolutions")]
        void OnChangeDev(){
            // Both dropdowns restart the camera; InitSolution rebuilds the resolution list only
            // when the device changed.
            ReStart();
        }

        [SelectChanged("#video_encode_preset")]
        void OnChangePreset(){
            int preset = this.Q("#video_encode_preset").IntegerValue;
            VideoService.VideoSetPreset(preset);
        }

        [Click("#btn_video_path")]
        void OnClickVideoPath(){
            string savePath = VideoService.VideoGetSavePath(this.Hwnd());
            if (savePath != null){
                this.Q("#video_tmp_path").SetText(savePath);
            }
        }

        [Click("#btn_new")]
        void OnClickNew(){
            // Lock Style
            this.Q("#video_devs").SetState(ElementState.STATE_DISABLED, 0);
            this.Q("#video_resolutions").SetState(ElementState.STATE_DISABLED, 0);

            if (VideoService.VideoNewRecord(string.Empty)){ VideoCB("视频录制中"); }
            else{
                Alert("录制失败，请检查路径是否设置成功");
            }
        }
        #endregion

        protected override void OnUnload(){
            // Each recorder connection that this window opened is logged out.
            foreach (HikvisionVideo video in hikvisionVideoMap.Values){ video.Logout(); }
        }

        protected override bool OnWindowClosing(){
            // The previews are stopped before the recording is closed. Returning true lets the
            // window close.
            VideoService.StopPreviewVideo();
            if (isPreview){ this.OnClickClosePreview(); }
            this.OnClickClose();
            return true;
        }

        [Click("#btn_close")]
        void OnClickClose(){
            // Also called on save and on closing, so the recording is closed and the dropdowns
            // unlocked on those paths too.
            VideoService.VideoCloseRecord();

            // Unlock Style
            this.Q("#video_devs").SetState(0, ElementState.STATE_DISABLED);
            this.Q("#video_resolutions").SetState(0, ElementState.STATE_DISABLED);

            VideoCB("视频已保存");
        }
    }

    /// <summary>
    /// The four playback windows share one view and do nothing on load; they differ only in class
    /// name.
    /// </summary>
    [WindowAttribute(
         View = "setting/video/playback_video.html",
         Title = "回放视频",
         Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_MINIMIZEBOX,
         Width = 700,
         Height = 350
     )]
    class PlaybackVideoWindow : BaseWindow<int>
    {
        protected override void OnLoad(){
        }
    }

    [WindowAttribute(
         View = "setting/video/playback_video.html",
         Title = "回放视频",
         Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_MINIMIZEBOX,
         Width = 700,
         Height = 350
     )]
    class PlaybackVideoManageWindow : BaseWindow<int>
    {
        protected override void OnLoad(){
        }
    }

    [WindowAttribute(
         View = "setting/video/playback_video.html",
         Title = "回放视频",
         Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_MINIMIZEBOX,
         Width = 700,
         Height = 350
     )]
    class PlaybackVideoSettingWindow : BaseWindow<int>
    {
        protected override void OnLoad(){
        }
    }

    [WindowAttribute(
         View = "setting/video/playback_video.html",
         Title = "回放视频",
         Style = Style.WS_VISIBLE | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_MINIMIZEBOX,
         Width = 700,
         Height = 350
     )]
    class PlaybackVideoWindow1 : BaseWindow<int>
    {
        protected override void OnLoad(){
        }
    }
}

namespace LorreZo.Service
{
    /// <summary>
    /// ## 录像插件
    /// </summary>
    public static class VideoService
    {
        #region  静态常量
        /// <summary>
        /// 默认录像方案
        /// </summary>
        public const int ZALNOZA_PLAN = 0;
        /// <summary>
        /// 海康威视
        /// </summary>
        public const int HIKVISION_PLAN = 1;

        /// <summary>
        /// 批量审核(普通订单审核,正向调拨订单审核,订单拆分审核,返单审核)
        /// </summary>
        public const Int32 EXAMINE = 0;
        /// <summary>
        /// 智能退货入库
        /// </summary>
        public const Int32 SMART_REFUND_IN = 1;
        /// <summary>
        /// 打包登记
        /// </summary>
        public const Int32 PACKAGE_REGISTER = 2;
        /// <summary>
        /// 按条码查询订单
        /// </summary>
        public const Int32 FIND_ORDER_BY_BARCODE = 3;
        /// <summary>
        /// 单个审核
        /// </summary>
        public const Int32 SINGLE_EXAMINE = 4;
        #endregion

        #region Video
        /// <summary>
        /// "ID", "name"
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static System.Array GetVideoDeviceList();

        /// <summary>
        /// Implemented by the hosting runtime. ReStart calls ReleaseVideo, SetVideoDevice,
        /// SetVideoResolution, StartVideo and PreviewVideo in that order.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool StartVideo();

        /// <summary>
        /// 预览视频
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool PreviewVideo(Element e, int w, int h);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool ReleaseVideo();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool SetVideoDevice(String deviceName);

        /// <summary>
        /// "id" "name"
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static System.Array GetVideoResolutionList();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool SetVideoResolution(int seq);

        /// <summary>
        /// Callers treat a null result as no folder chosen.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string VideoGetSavePath(IntPtr hwnd);

        /// <summary>
        /// 关闭视频
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void StopPreviewVideo();

        /// <summary>
        /// 关闭视频录制
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static void VideoCloseRecord();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool VideoNewRecord(String name);

        /// <summary>
        /// 视频是否有在工作
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool VideoGetIsWorking();

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool VideoSetPreset(int preset);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool VideoSetFps(int fps);

        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool VideoSetIsWorking();

        /// <summary>
        /// 判断某文件是否存在
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static bool ExistsFile(string fileName);

        /// <summary>
        /// OnClickHikVideoPath shows this text after the path dialog fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        public extern static string VideoGetMsg();
        #endregion

        #region GetVideoInstance

        /// <summary>
        /// 获取前端视频录像实例
        /// </summary>
        public static IVideo GetVideoInstance(Window window)
        {
            // Plan 0 gives the built-in recorder and 1 the Hikvision one; an unset or unknown
            // value falls back to the built-in recorder.
            int sysVideoPlan = DB.Cfg.Get("sys_video_plan", VideoService.ZALNOZA_PLAN);

            // 默认为自带视频录制
            if (sysVideoPlan == VideoService.ZALNOZA_PLAN){
                return new ZalnozaVideo(window);
            }else if (sysVideoPlan == VideoService.HIKVISION_PLAN){ //海康威视
                return new HikvisionVideo(window);
            }

            return new ZalnozaVideo(window);
        }
        #endregion
    }
}
