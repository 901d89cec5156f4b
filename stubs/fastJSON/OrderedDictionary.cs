// Part of the fastJSON stand-in (see JSON.cs): the dictionary type that this program's fastJSON
// gives for each JSON object, under the name its callers use (CommonUtil.OrderedDictionary).
// Callers also use it as a Dictionary; it keeps the order in which keys were added while none is removed.
namespace CommonUtil
{
    public class OrderedDictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
    {
    }
}
