/*
 * Plain data holder describing one field: its name and value, plus how to show the value. The
 * value is shown either by a Format string or by a FormatMap of value-to-label pairs. Optional
 * extras are a CSS name, a change callback, a disabled flag and an extra attribute.
 */
using System;
using System.Collections.Generic;
using Htmlayout;

namespace LorreZo.Control
{
	class FieldAttr
	{
		public string Name;
		public object Value;
		public string CssName;
		public string Format;
		public List<KeyValuePair<object, string>> FormatMap;
		public Action<object, Element> ValueChanged;

		// 扩展
		public bool Disabled;
		public string WithAttr;

		/// <summary>
		/// Sets Format only. FormatMap and ValueChanged stay null and Disabled stays false.
		/// </summary>
		public FieldAttr(string name, object val, string cssName, string format)
		{
			Name = name;
			Value = val;
			CssName = cssName;
			Format = format;
		}

		/// <summary>
		/// Sets FormatMap instead of Format, so Format stays null.
		/// </summary>
		public FieldAttr(string name, object val, string cssName, List<KeyValuePair<object, string>> formatMap)
		{
			Name = name;
			Value = val;
			CssName = cssName;
			FormatMap = formatMap;
		}

		/// <summary>
		/// Callback variant. It takes ValueChanged instead of a CSS name, so CssName stays null.
		/// Disabled and WithAttr are optional.
		/// </summary>
		public FieldAttr(string name, object val, Action<object, Element> valueChanged, string format, bool disabled = false, string withAttr = null)
		{
			Name = name;
			Value = val;
			Format = format;
			ValueChanged = valueChanged;
			Disabled = disabled;
			WithAttr = withAttr;
		}

		public FieldAttr(string name, object val, Action<object, Element> valueChanged, List<KeyValuePair<Object, string>> formatMap, bool disabled = false, string withAttr = null)
		{
			Name = name;
			Value = val;
			FormatMap = formatMap;
			ValueChanged = valueChanged;
			Disabled = disabled;
			WithAttr = withAttr;
		}


	}
}
