namespace LorreZo.Model
{
    /// <summary>
    /// Two values sent to the server as one item; the second unit list sends its order (id,
    /// priority) as a list of them.
    /// </summary>
    public class fc<A, B>
    {
        public A Item1 { get; set; }
        public B Item2 { get; set; }

        public fc(A item1, B item2)
        {
            Item1 = item1;
            Item2 = item2;
        }
    }
}
