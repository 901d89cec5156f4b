namespace LorreZo.Control
{
    /// <summary>
    /// Result codes that dialogs hand to EndDialog; SUCCESS is the 1 a dialog ends with when its
    /// work is confirmed.
    /// </summary>
    enum DialogReturn
    {
        SUCCESS = 1,
    }
}
