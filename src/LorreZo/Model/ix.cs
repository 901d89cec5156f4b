namespace LorreZo.Model
{
    /// <summary>
    /// A key and its value, as the custom attribute settings send them.
    /// </summary>
    public class ix<K, V>
    {
        public K key;
        public V value;

        public ix(K key, V value)
        {
            this.key = key;
            this.value = value;
        }
    }
}
