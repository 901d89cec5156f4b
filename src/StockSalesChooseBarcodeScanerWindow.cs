/*
 * Registers a barcode scanner in two steps through the callback passed as args. When a complete
 * barcode arrives, raw input stops and the device path is checked with a null name. If the path is
 * accepted, the user types a name and confirms, which calls the callback again with the path and
 * the name. A non-null string from the callback is an error message to show.
 */
using Htmlayout;
using System;
using System.Linq;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/choose_barcode_scaner.html", Title = "添加扫码枪", Style = Style.WS_OVERLAPPED, Width = 600, Height = 400)]
    class StockSalesChooseBarcodeScanerWindow : BaseWindow<Func<string, string, string>>
    {
        string devicePath;
        BarcodeBuffer buffer = new BarcodeBuffer();

        protected override void OnLoad()
        {
            this.EnableRawInput(OnInputChar);
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_confirm")]
        void OnConfirm()
        {
            string Barcode = Q("#scaner_name").StringValue;
            string result = args(devicePath, Barcode);
            if (result != null)
            {
                Alert(result);
            }
            else
            {
                Q("#tip").SetText("请扫任意条码添加扫码枪", true);
                // After a successful registration the form goes back to the scanning step and
                // listens for the next scanner.
                Q("body").RemoveAttr("input", true);
                this.EnableRawInput(OnInputChar);
            }
        }

        void OnInputChar(IntPtr device, char code)
        {
            string barcode = buffer.Append(device, code);
            // Null means the buffer has not yet completed a barcode for this device.
            if (barcode == null) return;
            Window.DisableRawInput();
            devicePath = Window.GetRawInputDeviceName(device);
            string result = args(devicePath, null);
            if (result != null)
            {
                Alert(result);
                // When a device is rejected, raw input is turned back on so another scanner can be
                // tried.
                this.EnableRawInput(OnInputChar);
            }
            else
            {
                Q("#tip").SetText("请给扫码枪起一个名字",true);
                Q("#scaner_name").SetText(string.Empty, true);
                Q("body").SetAttr("input", string.Empty, true);
            }
        }
    }
}
