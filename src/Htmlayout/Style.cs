/*
 * Window style bits as a uint enum; several names share a bit, so a mask test cannot tell them
 * apart.
 */
namespace Htmlayout
{
    public enum Style : uint
    {
        WS_OVERLAPPED = 0x00000000, // not supported 

        WS_POPUP = 0x80000000,
        WS_CHILD = 0x40000000,
        WS_MINIMIZE = 0x20000000,
        WS_VISIBLE = 0x10000000,
        WS_DISABLED = 0x08000000,
        WS_CLIPSIBLINGS = 0x04000000,  // not supported
        WS_CLIPCHILDREN = 0x02000000,  // not supported
        WS_MAXIMIZE = 0x01000000,
        /// <summary>
        /// 0xC00000 is WS_BORDER | WS_DLGFRAME, so testing either bit also matches a caption style.
        /// </summary>
        WS_CAPTION = 0x00C00000,       // not supported
        WS_BORDER = 0x00800000,
        WS_DLGFRAME = 0x00400000,
        WS_VSCROLL = 0x00200000,
        WS_HSCROLL = 0x00100000,
        WS_SYSMENU = 0x00080000,       // not supported
        WS_THICKFRAME = 0x00040000,    // not supported
        WS_GROUP = 0x00020000,
        WS_TABSTOP = 0x00010000,
        /// <summary>
        /// WS_MINIMIZEBOX shares 0x20000 with WS_GROUP, and WS_MAXIMIZEBOX and WS_SIZABLE_DLG share
        /// 0x10000 with WS_TABSTOP.
        /// </summary>
        WS_MINIMIZEBOX = 0x00020000,
        WS_MAXIMIZEBOX = 0x00010000,

        /// <summary>
        /// 0x80000000 | 0x00800000 | 0x00080000 gives 0x80880000.
        /// </summary>
        WS_POPUPWINDOW = (WS_POPUP | WS_BORDER | WS_SYSMENU),
        WS_SIZABLE_DLG = 0x00010000,
    }
}
