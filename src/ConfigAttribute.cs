/*
 * Marks fields with a config key; BaseWindow.bindFieldHandle fills them from DB.Cfg for
 * ConfigAttribute and from LDB.Cfg for LocalConfigAttribute.
 */
using System;
using Htmlayout;

namespace LorreZo.Control
{
    [AttributeUsage(AttributeTargets.Field)]
    public class ConfigAttribute : BaseBindAttribute
    {
        public string Key;

        public ConfigAttribute(string key)
        {
            Key = key;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public class LocalConfigAttribute : BaseBindAttribute
    {
        public string Key;

        public LocalConfigAttribute(string key)
        {
            Key = key;
        }
    }
}
