// Stand-in for the tax service's face recognition (人脸识别) dialog, which no file of the program
// holds and whose check is done outside the client: it shows its view and closes, nothing more.
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// 人脸识别: the invoice manager's face recognition dialog (opened from #face_recognition with no args).
    /// </summary>
    [Window(View = "finance/invoice/invoice_face_recognition.html", Title = "人脸识别", Style = Style.WS_CAPTION | Style.WS_SYSMENU, Width = 400, Height = 300)]
    class InvoiceFaceRecognition : BaseWindow<object>
    {
        [Click("#btn_close")]
        void OnClickClose()
        {
            EndDialog(IDCANCEL);
        }
    }
}
