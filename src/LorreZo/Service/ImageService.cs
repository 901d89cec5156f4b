/*
 * Image helpers implemented inside the host runtime: every method is an InternalCall extern, so
 * the C# side only declares their signatures. The calls cover loading an image URL into an
 * Htmlayout element, setting and reading the local image directory, mapping a URL to an image
 * name, two uploads that take a window handle and a path and return a string, pasting through a
 * window handle, and checking or downloading a URL.
 */
using Htmlayout;
using System;
using System.Runtime.CompilerServices;

namespace LorreZo.Service
{
    public static class ImageService
    {
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern void SetElement(Element e, string url, bool rawImage = false);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern bool SetImageDir(string dir);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string GetImageNameByURL(string url);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string GetImageDir();
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string UploadToCOS(IntPtr hwnd, string path);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string UploadToTb(IntPtr hwnd, string path);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern string ImagePaste(IntPtr hwnd);
        [MethodImpl(MethodImplOptions.InternalCall)]
        public static extern bool CheckOrDownloadImage(string url);
    }
}
