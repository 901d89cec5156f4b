using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// 人脸识别: the invoice manager's face recognition dialog (opened from #face_recognition with no
    /// args). Written from its one caller: the check itself is done by the tax service outside the
    /// client, so the dialog only shows its view and closes.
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
