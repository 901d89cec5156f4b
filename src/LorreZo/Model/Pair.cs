namespace LorreZo.Model
{
    /// <summary>
    /// Two values sent together to the server (such as a record id and its new priority).
    /// </summary>
    public class Pair<T1, T2>
    {
        public T1 First { get; set; }
        public T2 Second { get; set; }

        public Pair(T1 first, T2 second)
        {
            First = first;
            Second = second;
        }
    }
}
