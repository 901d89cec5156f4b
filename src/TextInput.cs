/*
 * Plain data classes, each adding to InputField's title and layout fields the value and options
 * for one kind of input: text, decimal, date, time, date-time, checkbox or dropdown. They hold
 * values only and have no behavior.
 */
using System.Collections.Generic;
using System.Drawing;

namespace LorreZo.Control
{
    /// <summary>
    /// 文本输入
    /// </summary>
    public class TextInput:InputField
    {
        //是否密文显示
        public bool Password;
        //是否允许空
        public bool AllowEmpty;
        public bool Trim;
        //输入过滤
        public string Filter;
        public bool Wide;
        //空白信息
        public string NoValue;
        public string Value;
        public string Color;
        public int MaxLength;
        /// <summary>
        /// 红色标题
        /// </summary>
        public bool RedTitle;

        public bool Readonly;
    }
    public class DecimalInput : InputField
    {
        public string NoValue;
        public decimal Value;
    }
    class DateInput : InputField
    {
        public string Value;
        /// <summary>
        /// CheckValid starts as true for the date, time and date-time inputs.
        /// </summary>
        public bool CheckValid = true;
    }
    class TimeInput : InputField
    {
        public string Value;
        public bool CheckValid = true;
    }
    class DateTimeInput : InputField
    {
        public string Value;
        public bool CheckValid = true;
    }
    public class CheckInput : InputField
    {
        public bool Value;
    }
    public class DropdownInput : InputField
    {
        /// <summary>
        /// Holds two sources of choices: a SQL string with its arguments, and a ready list of
        /// integer keys paired with text.
        /// </summary>
        public string BindSQL;
        public object[] BindArgs;
        public List<KeyValuePair<int, string>> Options;
    }
}
