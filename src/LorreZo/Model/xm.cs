namespace LorreZo.Model
{
    /// <summary>
    /// Four values sent to the server as one item; the custom attribute value list sends its rows
    /// (id, priority, value, disabled) as a list of them.
    /// </summary>
    public class xm<A, B, C, D>
    {
        public A Item1 { get; set; }
        public B Item2 { get; set; }
        public C Item3 { get; set; }
        public D Item4 { get; set; }

        public xm(A item1, B item2, C item3, D item4)
        {
            Item1 = item1;
            Item2 = item2;
            Item3 = item3;
            Item4 = item4;
        }
    }
}
