using System;
using System.Runtime.CompilerServices;

namespace LorreZo.Service
{
    /// <summary>
    /// Every member is an InternalCall extern, implemented by the host process rather than in
    /// managed code. Renaming a method or changing its parameter list breaks the binding at
    /// runtime.
    /// </summary>
    public static class FtpService
    {
        /**下载视频
        * serverId 上传时存的服务器id
        * fileSize 文件大小
        * videoName 视频名称
        * host 服务器地址
        * user 登陆用户名
        * password 登陆密码
        * port 访问端口
        * hwnd 父窗口
        **/
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string DownloadVideo(int serverId, int fileSize, string videoName, string host, string user, string password, int port, IntPtr hwnd);

        /**
        * serverId 上传时存的服务器id
        * host 服务器地址
        * user 登陆用户名
        * password 登陆密码
        * port 访问端口
        */
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern bool ChangeUploadServer(int serverId, string host, string user, string password, int port);

        /**
            * 打开路径
            **/
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern bool OpenFileFolder(string path);

        /**
            * 手动上传
            **/
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern bool ManualUpload(string videoName);

        /**
            * 获取程序路径
            **/
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string GetCurPath();


        /**
            * 是否开启视频上传功能
            **/
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern bool isOpenFtp();
    }
}
