namespace Htmlayout
{
    /// <summary>What an import control's import answers: RESULT_OK (1) when it imported the file.</summary>
    public enum _Import
    {
        RESULT_OK = 1,
    }
}
