/*
 * Handles the embedded browser's new-window event by cancelling it and opening the URL maximized
 * in a BrowserWindow.
 */
using System;
using Htmlayout;
using System.Runtime.InteropServices;

namespace LorreZo.Control
{
    [ClassInterface(ClassInterfaceType.AutoDispatch)]
    [ComVisible(true)]
    public class WebBrowserEvent
    {
        [DispId(0x111)]
        public void NewWindow3(ref object disp, ref object cancel, uint flags, string bstrUrlContext, string url)
        {
            // Setting cancel through the ref parameter stops the browser from opening its own
            // window.
            cancel = true;
            Window.MakeWindow(IntPtr.Zero, "BrowserWindow",
                new BrowserParam { Url = url, Maximize = true});
        }
    }
}
