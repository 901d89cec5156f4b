using System.Collections.Generic;

namespace LorreZo.Control
{
    public class InputField
    {
        /// <summary>
        /// 保持下拉框key
        /// </summary>
        public string PersistKey = string.Empty;

        /// <summary>
        /// 大标题
        /// </summary>
        public string heighTitle;
        /// <summary>
        /// 文本框标题
        /// </summary>
        public string Title;
        /// <summary>
        /// 是否横向
        /// </summary>
        public bool Hori;
        /// <summary>
        /// 标题栏文字是否居中
        /// </summary>
        public bool Center;
        /// <summary>
        /// Filled with validation errors for this field.
        /// </summary>
        public List<object> ErrorList;
    }
}
