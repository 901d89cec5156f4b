namespace LorreZo.Model
{
    /// <summary>
    /// A key and its value, sent to the server as one pair; the custom attribute updates send a
    /// list of them.
    /// </summary>
    public class KeyValueItem<K, V>
    {
        public K Key { get; set; }
        public V Value { get; set; }

        public KeyValueItem(K key, V value)
        {
            Key = key;
            Value = value;
        }
    }
}
