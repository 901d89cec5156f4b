namespace Htmlayout
{
    /// <summary>Where Element.Insert puts a child: the index it is inserted at.</summary>
    public static class InsertPosition
    {
        public const int InsertAfterBegin = 0;
    }
}
