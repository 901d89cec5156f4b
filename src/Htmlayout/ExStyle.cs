/*
 * Extended window style bits as a uint enum, mostly single bits, with two members built by OR-ing
 * others.
 */
namespace Htmlayout
{
    public enum ExStyle : uint
    {
        /* extended window styles start */

        WS_EX_LTRREADING = 0x00000000,   /* not supported (en-us) */
        /// <summary>
        /// Zero members (this one, WS_EX_LTRREADING and WS_EX_LEFT) set no bit, so OR-ing them
        /// changes nothing and a mask test for them is always zero.
        /// </summary>
        WS_EX_RIGHTSCROLLBAR = 0x00000000,   /* not supported (en-us) */

        WS_EX_DLGMODALFRAME = 0x00000001,
        WS_EX_NOPARENTNOTIFY = 0x00000004,
        WS_EX_TOPMOST = 0x00000008,
        WS_EX_ACCEPTFILES = 0x00000010,
        WS_EX_TRANSPARENT = 0x00000020,
        WS_EX_TOOLWINDOW = 0x00000080,
        WS_EX_WINDOWEDGE = 0x00000100,
        WS_EX_CLIENTEDGE = 0x00000200,
        WS_EX_CONTEXTHELP = 0x00000400,
        WS_EX_RIGHT = 0x00001000,
        WS_EX_LEFT = 0x00000000,
        WS_EX_RTLREADING = 0x00002000,
        WS_EX_LEFTSCROLLBAR = 0x00004000,
        WS_EX_CONTROLPARENT = 0x00010000,
        WS_EX_STATICEDGE = 0x00020000,
        WS_EX_APPWINDOW = 0x00040000,
        /// <summary>
        /// 0x100 | 0x200 gives 0x300.
        /// </summary>
        WS_EX_OVERLAPPEDWINDOW = (WS_EX_WINDOWEDGE | WS_EX_CLIENTEDGE),
        /// <summary>
        /// 0x100 | 0x80 | 0x8 gives 0x188.
        /// </summary>
        WS_EX_PALETTEWINDOW = (WS_EX_WINDOWEDGE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST),

        WS_EX_COMPOSITED = 0x02000000, // not supported
        WS_EX_NOACTIVATE = 0x08000000,
    }
}
