/*
 * Edits a formula as a row of token elements. Each token is a clone of a template div in #elements
 * whose v attribute names it, and a caret div in #container marks where tokens go. OnLoad adds
 * custom-field templates and tokenizes args.FormulaString into cloned elements; OnConfirm turns
 * the container's divs back into a string, passes it to ConfirmAction and stores it in args.
 * ToReadableFormula runs the same tokenizer statically and swaps field codes for display names.
 * Mouse and key handlers move the caret, insert templates and delete tokens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using static Htmlayout.ElementState;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "common/formula_editor.html",
        Title = "公式编辑", Width = 600, Height = 400)]
    class FormulaWindow : BaseWindow<FormulaParams>
    {
        [Htmlayout.Bind("#elements")]
        Htmlayout.Element elements;
        [Htmlayout.Bind("#container")]
        Htmlayout.Element container;
        [Htmlayout.Bind("#caret")]
        Htmlayout.Element caret;

        protected override void OnLoad()
        {
            // Each custom field becomes a div whose text is the display name and whose v attribute
            // is the field code, the same shape that GetElement looks up by v.
            var el_custom = Q("#custom_fields");
            foreach (var i in args.CustomFields)
            {
                var node = new Htmlayout.Element("div", i.Name);
                node.SetAttr("v", i.Field);
                el_custom.Append(node);
            }
            ParseFormula(args.FormulaString);
        }

        /// <summary>
        /// Single left-to-right scan with four states: start, string, number and custom (the
        /// default branch). For example, a+12 opens a custom token at 'a'; '+' ends it, emits a and
        /// is re-read to emit +; '1' opens a number, and at end of input 12 is flushed.
        /// </summary>
        private void ParseFormula(string formulaString)
        {
            int length = formulaString.Length;
            string status = "start";
            int start = 0;
            for (int i = 0; i < length; i++)
            {
                char c = formulaString[i];
                switch (status)
                {
                    case "start":
                        switch (c)
                        {
                            case '%':
                            case '(':
                            case ')':
                            case '*':
                            case '+':
                            case ',':
                            case '-':
                            case '/':
                                AddElement(c.ToString());
                                break;
                            case '<':
                            case '>':
                                // i++ skips the '=' consumed as the second character of <= or >=.
                                if (i + 1 < length && formulaString[i + 1] == '=')
                                {
                                    string op = formulaString.Substring(i, 2);
                                    AddElement(op);
                                    i++;
                                }
                                else
                                {
                                    AddElement(c.ToString());
                                }
                                break;
                            case '=':
                                if (i + 1 < length && formulaString[i + 1] == '=')
                                {
                                    AddElement("==");
                                    i++;
                                }
                                else
                                {
                                    // A single '=' is rejected; only == is a valid token, and
                                    // likewise only doubled | and &.
                                    throw new Htmlayout.AlertException("公式格式不正确");
                                }
                                break;
                            case '|':
                                if (i + 1 < length && formulaString[i + 1] == '|')
                                {
                                    AddElement("||");
                                    i++;
                                }
                                else
                                {
                                    throw new Htmlayout.AlertException("公式格式不正确");
                                }
                                break;
                            case '&':
                                if (i + 1 < length && formulaString[i + 1] == '&')
                                {
                                    AddElement("&&");
                                    i++;
                                }
                                else
                                {
                                    throw new Htmlayout.AlertException("公式格式不正确");
                                }
                                break;
                            default:
                                // Whitespace between tokens is skipped without changing state.
                                if (string.IsNullOrWhiteSpace(c.ToString()))
                                {
                                    break;
                                }
                                // start marks the first character of the literal, and the closing
                                // state takes its Substring from here.
                                start = i;
                                if (c == '"')
                                {
                                    status = "string";
                                } else if ((char.IsDigit(c) || c == '.'))
                                {
                                    status = "number";
                                } else
                                {
                                    status = "custom";
                                }
                                break;
                        }
                        break;
                    case "string":
                        if (c == '"')
                        {
                            // The token text excludes both quotes and is then unescaped; for
                            // example, the source "x\"y" yields the text x"y.
                            string v = formulaString.Substring(start + 1, i - start - 1);
                            AddElement("str", v.Replace("\\\"", "\"").Replace("\\\\", "\\"));
                            status = "start";
                        } else if (c == '\\')
                        {
                            // A backslash skips the next character, so an escaped quote does not
                            // close the string.
                            i = i + 1;
                        }
                        break;
                    case "number":
                        if (!char.IsDigit(c) && c != '.')
                        {
                            string v = formulaString.Substring(start, i - start);
                            AddElement("num", v);
                            status = "start";
                            // i is stepped back so the character that ended the number is handled
                            // again in start state.
                            i = i - 1;
                        }
                        break;
                    default:
                        // Custom tokens run over letters, digits, '_' and ':', so e:IF stays one
                        // token.
                        if (!char.IsLetterOrDigit(c) && c != '_' && c != ':')
                        {
                            string v = formulaString.Substring(start, i - start);
                            AddElement(v);
                            status = "start";
                            i = i - 1;
                        }
                        break;
                }
            }
            // At end of input an unclosed string is an error, while a pending number or custom
            // token is flushed.
            if (status == "string")
            {
                throw new Htmlayout.AlertException("公式格式不正确");
            } else if (status == "number")
            {
                string v = formulaString.Substring(start, length - start);
                AddElement("num", v);
            } else if (status == "custom")
            {
                string v = formulaString.Substring(start, length - start);
                AddElement(v);
            }
        }

        /// <summary>
        /// For str and num tokens, t carries the literal and replaces the template's text;
        /// operators and fields keep the template text.
        /// </summary>
        private void AddElement(string v, string t = null)
        {
            var el = GetElement(v);
            if (!string.IsNullOrEmpty(t))
            {
                el.SetText(t);
            }
            container.Append(el, true);
        }

        private Htmlayout.Element GetElement(string v)
        {
            // Templates are found by v; an unknown token, such as a field code missing from the
            // custom list, throws an alert exception that ends the whole parse.
            var old_el = elements.Q($"div[v='{v}']");
            if (old_el == null)
            {
                throw new Htmlayout.AlertException("无效" + v);
            }
            // A clone is returned so the template stays in #elements for reuse.
            return old_el.Clone();
        }

        /// <summary>
        /// Tokenizes exactly like ParseFormula but does not fail on unknown field codes. It keeps
        /// string literals with their quotes and escapes and number text as written, and throws
        /// only on a lone =, |, &amp; or an unclosed string. With a field f1 named Price, f1*2
        /// becomes Price*2, with no spaces added.
        /// </summary>
        public static string ToReadableFormula(string formulaString, List<FormulaField> customFields)
        {
            var sb = new StringBuilder();
            int length = formulaString.Length;
            string status = "start";
            int start = 0;
            for (int i = 0; i < length; i++)
            {
                char c = formulaString[i];
                switch (status)
                {
                    case "start":
                        switch (c)
                        {
                            case '%':
                            case '(':
                            case ')':
                            case '*':
                            case '+':
                            case ',':
                            case '-':
                            case '/':
                                AddElementToSB(customFields, sb, c.ToString());
                                break;
                            case '<':
                            case '>':
                                if (i + 1 < length && formulaString[i + 1] == '=')
                                {
                                    string op = formulaString.Substring(i, 2);
                                    AddElementToSB(customFields, sb, op);
                                    i++;
                                }
                                else
                                {
                                    AddElementToSB(customFields, sb, c.ToString());
                                }
                                break;
                            case '=':
                                if (i + 1 < length && formulaString[i + 1] == '=')
                                {
                                    string op = formulaString.Substring(i, 2);
                                    AddElementToSB(customFields, sb, op);
                                    i++;
                                }
                                else
                                {
                                    throw new Htmlayout.AlertException("公式格式不正确");
                                }
                                break;
                            case '|':
                                if (i + 1 < length && formulaString[i + 1] == '|')
                                {
                                    AddElementToSB(customFields, sb, "||");
                                    i++;
                                }
                                else
                                {
                                    throw new Htmlayout.AlertException("公式格式不正确");
                                }
                                break;
                            case '&':
                                if (i + 1 < length && formulaString[i + 1] == '&')
                                {
                                    AddElementToSB(customFields, sb, "&&");
                                    i++;
                                }
                                else
                                {
                                    throw new Htmlayout.AlertException("公式格式不正确");
                                }
                                break;
                            default:
                                if (string.IsNullOrWhiteSpace(c.ToString()))
                                {
                                    break;
                                }
                                start = i;
                                if (c == '"')
                                {
                                    status = "string";
                                }
                                else if ((char.IsDigit(c) || c == '.'))
                                {
                                    status = "number";
                                }
                                else
                                {
                                    status = "custom";
                                }
                                break;
                        }
                        break;
                    case "string":
                        if (c == '"')
                        {
                            // This Substring includes both quotes, so the literal is copied
                            // exactly as written.
                            string v = formulaString.Substring(start, i - start + 1);
                            AddElementToSB(customFields, sb, v);
                            status = "start";
                        }
                        else if (c == '\\')
                        {
                            i = i + 1;
                        }
                        break;
                    case "number":
                        if (!char.IsDigit(c) && c != '.')
                        {
                            string v = formulaString.Substring(start, i - start);
                            AddElementToSB(customFields, sb, v);
                            status = "start";
                            i = i - 1;
                        }
                        break;
                    default:
                        if (!char.IsLetterOrDigit(c) && c != '_' && c != ':')
                        {
                            string v = formulaString.Substring(start, i - start);
                            AddElementToSB(customFields, sb, v);
                            status = "start";
                            i = i - 1;
                        }
                        break;
                }
            }
            if (status == "string")
            {
                throw new Htmlayout.AlertException("公式格式不正确");
            }
            else if (status == "number")
            {
                string v = formulaString.Substring(start, length - start);
                AddElementToSB(customFields, sb, v);
            }
            else if (status == "custom")
            {
                string v = formulaString.Substring(start, length - start);
                AddElementToSB(customFields, sb, v);
            }
            return sb.ToString();
        }

        /// <summary>
        /// e:IF is written as IF, a code that matches a custom field is written as that field's
        /// Name, and anything else is appended unchanged; if two fields share a code, the first in
        /// the list wins.
        /// </summary>
        private static void AddElementToSB(List<FormulaField> customFields, StringBuilder sb, string v)
        {
            if (v == "e:IF")
            {
                sb.Append("IF");
                return;
            }
            var field = customFields.Where(f => f.Field == v).FirstOrDefault();
            if (field == null)
            {
                sb.Append(v);
            }
            else
            {
                sb.Append(field.Name);
            }
        }
        
        [Htmlayout.Click("#btn_save")]
        void OnConfirm()
        {
            var sb = new StringBuilder();
            // Each direct div child becomes text in order. num uses DecimalValue in invariant
            // culture so the separator is always '.'. Every other token uses its v value, padded
            // with single spaces when the element has an sp attribute; a child without v and
            // without sp adds nothing, because StringBuilder.Append ignores a null string.
            this.container.ForEach((e) =>
            {
                var type = e.Attr("v");
                switch (type)
                {
                    case "num":
                        sb.Append(e.DecimalValue.ToString(System.Globalization.CultureInfo.InvariantCulture));
                        break;
                    case "str":
                        sb.Append('"');
                        // Escapes backslashes and quotes to match the unescaping done in ParseFormula.
                        sb.Append(e.StringValue.Replace("\\", "\\\\").Replace("\"", "\\\""));
                        sb.Append('"');
                        break;
                    default:
                        if (e.AttrExists("sp"))
                        {
                            sb.Append(' ');
                            sb.Append(type);
                            sb.Append(' ');
                        } else
                        {
                            sb.Append(type);
                        }
                        break;
                }
            }, ":root > div");
            var formulaString = sb.ToString();
            // ConfirmAction runs before args.FormulaString is overwritten, so the callback
            // receives the new string while args still holds the old one.
            if (args.ConfirmAction != null)
            {
                args.ConfirmAction(formulaString);
            }
            args.FormulaString = formulaString;
            this.EndDialog(1);
            return;
        }
        
        [Htmlayout.Click("#elements div[v]")]
        void OnAddElement(Htmlayout.Element e)
        {
            // Inserting the clone at the caret's index places it just before the caret, which
            // shifts the caret one place right.
            container.Insert(e.Clone(), caret.Index);
            container.SetState(STATE_FOCUS, 0);
            if (e.Attr("v") == "e:IF")
            {
                // The caret index is read after the IF insert. With IF at k and the caret at k+1,
                // the inserts at k+1, k+3, k+4 and k+5 produce IF ( caret , , ), leaving the caret
                // ready for the condition.
                var i = caret.Index;
                container.Insert(GetElement("("), i);
                container.Insert(GetElement(","), i + 2);
                container.Insert(GetElement(","), i + 3);
                container.Insert(GetElement(")"), i + 4);
            }
            
        }

        const uint HANDLE_MOUSE = 1;
        const uint MOUSE_DOWN_HANDLED = 65540;
        [Htmlayout.Event("#container > div", HANDLE_MOUSE, MOUSE_DOWN_HANDLED)]
        void OnMouseDown(Htmlayout.Element e, Htmlayout.MouseArguments evt)
        {
            // The click position picks the caret's side by the token's root-relative midpoint; for
            // a token spanning 100 to 140 the midpoint is 120, so a click at 125 puts the caret
            // after it and a click at 110 before it.
            if (e.AttrExists("v"))
            {
                var r = e.GetLocation(Htmlayout.ElementAreas.ROOT_RELATIVE);
                var i = e.Index;
                if (evt.X >= (r.Left + r.Right) / 2)
                {
                    container.Insert(caret, i + 1);
                } else
                {
                    container.Insert(caret, i);
                }
            }
        }

        [Htmlayout.Click("#btn_clear")]
        void OnClear()
        {
            // Removes every div with a v attribute, then returns focus to the container.
            container.A("div[v]").ForEach((e) => { e.Destroy(); });
            container.SetState(STATE_FOCUS, 0);
        }

        const uint VK_DELETE = 0x2E;
        const uint VK_ESCAPE = 0x1B;
        [Htmlayout.KeyDown("#container > div[v]")]
        bool OnElementKeyDown(Htmlayout.Element e, Htmlayout.KeyArguments evt)
        {
            // On a focused token, Delete removes it and focuses the next sibling. str and num
            // tokens return false so their own text editing gets the key, and Escape hands focus
            // back to the container.
            switch (evt.KeyCode)
            {
                case VK_DELETE:
                    if (e.AttrExists("v"))
                    {
                        var type = e.Attr("v");
                        if (type == "str" || type == "num")
                        {
                            return false;
                        }
                        var next = e.Next();
                        e.Destroy();
                        if (next != null)
                        {
                            next.SetState(STATE_FOCUS, 0);
                        }
                        return true;
                    }
                    break;
                case VK_ESCAPE:
                    container.SetState(STATE_FOCUS, 0);
                    break;
            }
            return false;
        }

        [Htmlayout.KeyDown("#container")]
        bool OnContainerKeyDown(Htmlayout.Element e, Htmlayout.KeyArguments evt)
        {
            switch (evt.KeyCode)
            {
                case 37:
                case 39:
                case 8:
                case 46:
                    // When the key's target is a str or num token these keys are left unhandled,
                    // so they edit its text instead of moving tokens.
                    var type = evt.Target.Attr("v");
                    if (type == "str" || type == "num")
                    {
                        return false;
                    }
                    switch (evt.KeyCode)
                    {
                        case 37:
                            // Reinserting the caret at its index minus one moves it one place
                            // left; at index 0 nothing moves.
                            var i = caret.Index;
                            if (i > 0)
                            {
                                container.Insert(caret, i - 1);
                                return true;
                            }
                            break;
                        case 39:
                            var j = caret.Index;
                            // The caret moves right only when it is not the last child. It is
                            // detached first, so j+1 is counted in the list without it and lands
                            // after the following token.
                            if (j < container.ChildrenCount - 1)
                            {
                                caret.Detach();
                                container.Insert(caret, j + 1);
                                return true;
                            }
                            break;
                        case 8:
                            // Key 8 destroys the token before the caret and key 46 detaches the
                            // token after it; with no such neighbour the key is left unhandled.
                            var prev = this.caret.Prev();
                            if (prev != null)
                            {
                                prev.Destroy();
                                return true;
                            }
                            break;
                        case 46:
                            var next = this.caret.Next();
                            if (next != null)
                            {
                                next.Detach();
                                return true;
                            }
                            break;
                    }
                    break;
            }
            return false;
        }

        const uint HANDLE_KEY = 2;
        const uint KEYCODE_DRAW_CARET = 32770;
        [Htmlayout.Event("#container", HANDLE_KEY, KEYCODE_DRAW_CARET)]
        bool OnContainerChar(Htmlayout.Element e, Htmlayout.KeyArguments evt)
        {
            // Typed keys insert a template at the caret: '=' gives ==, '|' and '&' the doubled
            // operators, 'i' e:IF, 'a' a string literal and '1' a number literal, and the other
            // listed characters use themselves as v.
            var code = evt.KeyCode;
            switch (code)
            {
                case '+':
                case '-':
                case '*':
                case '/':
                case '(':
                case ')':
                case '>':
                case '<':
                case '=':
                case ',':
                case 'i':
                case 'a':
                case '1':
                case '|':
                case '&':
                case '%':
                    var type = evt.Target.Attr("v");
                    if (type == "str" || type == "num")
                    {
                        return false;
                    }
                    if (code == '=')
                    {
                        type = "==";
                    } else if (code == 'i')
                    {
                        type = "e:IF";
                    } else if(code == 'a')
                    {
                        type = "str";
                    } else if(code == '1')
                    {
                        type = "num";
                    } else if (code == '|')
                    {
                        type = "||";
                    } else if (code == '&')
                    {
                        type = "&&";
                    } else
                    {
                        type = ((char)code).ToString();
                    }
                    // GetElement throws when no template has this v, so every mapped key must have
                    // a matching div in #elements.
                    var newNode = GetElement(type);
                    container.Insert(newNode, caret.Index);
                    // New str and num tokens are focused with their whole text selected, from 0 to
                    // uint.MaxValue, so the template text can be typed over.
                    if (code == 'a' || code == '1')
                    {
                        newNode.SetState(STATE_FOCUS, 0);
                        SELECTION_PARAMS tp = new SELECTION_PARAMS();
                        tp.MethodID.MethodID = 4;
                        tp.SelectionStart = 0;
                        tp.SelectionEnd = uint.MaxValue;
                        newNode.Call(ref tp.MethodID);
                    } else if(code == 'i')
                    {
                        // Same wrapping as in OnAddElement: the caret ends up as IF ( caret , , ).
                        var i = caret.Index;
                        container.Insert(GetElement("("), i);
                        container.Insert(GetElement(","), i + 2);
                        container.Insert(GetElement(","), i + 3);
                        container.Insert(GetElement(")"), i + 4);
                    }
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// FormulaString is read when the window loads and overwritten on confirm; CustomFields
    /// supplies the extra templates and the names for ToReadableFormula.
    /// </summary>
    class FormulaParams
    {
        public List<FormulaField> CustomFields;
        public string FormulaString;
        public Action<string> ConfirmAction;
    }
    /// <summary>
    /// Field is the code stored in formulas and matched against v attributes; Name is the text
    /// shown in its place.
    /// </summary>
    class FormulaField
    {
        public string Field;
        public string Name;
        public string Title = string.Empty;
    }
}
