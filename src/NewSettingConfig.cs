/*
 * Builds or updates a string-keyed map. A null map becomes a new one, a null key or value returns
 * the map unchanged, and an existing key is replaced. For example, getMap(null, "k", 5) gives {k:
 * 5}.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
namespace LorreZo.Control
{
    class NewSettingConfig
    {
        public static IDictionary<string, object> getMap(IDictionary<string, object> map = null, string key = null, object value = null)
        {
            if (null == map)
            {
                map = new Dictionary<string, object>();
            }
            if (null == key || null == value)
            {
                return map;
            }
            if (map.ContainsKey(key))
            {
                map.Remove(key);
            }
            map.Add(key, value);
            return map;
        }
    }
}
