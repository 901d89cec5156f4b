using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// Carries the server's decrypt report type in, and the decrypt type and expiry that the user
    /// picks out; the caller hands both on to the plain-text query.
    /// </summary>
    class DecryptSettingParam
    {
        public int ReportType;
        public int DecryptType;
        public int ExpireDate;
    }

    /// <summary>
    /// Asked before receiver details are shown in plain text when the server reports a decrypt
    /// setting for the order (ReportType above 0); cancelling shows nothing.
    /// </summary>
    [Window(View = "sales/decrypt_setting.html", Title = "解密设置", Style = Style.WS_CAPTION | Style.WS_SYSMENU, Width = 360, Height = 220)]
    class DecryptSettingWindow : BaseWindow<DecryptSettingParam>
    {
        [Click("#btn_ok")]
        void OnClickOk()
        {
            args.DecryptType = Q("#decrypt_type").IntegerValue;
            args.ExpireDate = Q("#expire_date").IntegerValue;
            EndDialog(IDOK);
        }
    }
}
