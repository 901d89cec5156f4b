/*
 * Appends one "name: value; " declaration per call to the element's inline style attribute and
 * returns the element for chaining.
 */
using System;

namespace Htmlayout
{
    public class StyleDisplayableElement : Element
    {
        public StyleDisplayableElement(string tag) : base(tag, null)
        {
        }
        public StyleDisplayableElement(string tag, object val) : base(tag, val)
        {
        }
        public override Element SetStyleAttr(string name, object val, bool update = true)
        {
            // Null values leave the style untouched.
            if (val == null) { return this; }
            string _style = Attr("style");
            _style = string.IsNullOrEmpty(_style) ? string.Empty : _style;
            // For style "color: red; ", name "width" and value " 10px ", this yields "color: red;
            // width: 10px; ".
            SetAttr("style", _style + name + ": " + val.ToString().Trim() + "; ",update);
            return this;
        }
        public override Element SetStyleAttr(string name, string val, bool update = true)
        {
            if (val == null) { return this; }
            string _style = Attr("style");
            _style = string.IsNullOrEmpty(_style) ? string.Empty : _style;
            // A repeated name is appended again rather than replacing the earlier declaration.
            SetAttr("style", _style + name + ": " + val.Trim() + "; ", update);

            return this;
        }

    }
}
