namespace LorreZo.Control
{
    /// <summary>
    /// Codes a dialog ends with (EndDialog) and DoModal returns: 1 is Window.IDOK, 2 the cancel code.
    /// </summary>
    public static class ModalResult
    {
        public const int Ok = Htmlayout.Window.IDOK;
        public const int OK = Ok;
        public const int MODAL_RESULT_OK = Ok;
        public const int MRES_OK = Ok;
        public const int RR_OK = Ok;
        public const int SS_OK = Ok;
        public const int Cancel = 2;
        public const int RR_CANCEL = Cancel;
    }
}
