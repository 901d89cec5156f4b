/*
 * Parses a condition expression into a tree of LinkageNode objects and gives each leaf a predicate
 * that tests one Htmlayout element. buildLinkageNode wraps the text in brackets and passes it to
 * buildLinkageNodeList. That method walks it character by character: it copies quoted runs whole,
 * recurses into a child list at each opening bracket, and cuts a leaf at each '|' or '&'.
 * createLinkageNodeByStr reads a leaf's trailing connector into opt, splits the leaf at its
 * comparison operator, and asks buildAction for the predicate, which also fills methodName, eqOpt
 * and valueStr. Bracket groups get a null action and only hold children.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace LorreZo.Control
{
    public class LinkageNode
    {
        // 各个节点之间的关系0 or 1 and
        public int opt;
        // 句柄,指向dom的节点
        public string handle;
        /// <summary>
        /// Second dot segment of the leaf's left side as written, with ".length" appended whenever
        /// a value test has a third segment; it feeds hashing, equality and ToString, while the
        /// predicate reads its own captured parts.
        /// </summary>
        public String methodName;
        // 操作关系0 != 1 ==
        public int eqOpt;
        /// <summary>
        /// Trimmed right side of the comparison, quotes kept; the predicate strips quotes from its
        /// own captured copy.
        /// </summary>
        public String valueStr;

        // 条件. 返回真或者假
        public Func<Element, bool> action;

        /// <summary>
        /// Children of a bracket group in written order; a leaf keeps an empty list.
        /// </summary>
        public List<LinkageNode> andNodes;

        /// <summary>
        /// opt -1 means no connector follows; a trailing '|' or '&amp;' later sets 0 or 1.
        /// </summary>
        public LinkageNode()
        {
            opt = -1;
            andNodes = new List<LinkageNode>();
        }

        /// <summary>
        /// Reached through the "$" test: "a.$.method" finds this instance method by name and calls
        /// it on a new LinkageNode, giving true.
        /// </summary>
        private bool method()
        {
            return true;
        }

        /// <summary>
        /// eqOpt, opt and each child's hash are folded in recursively and in order, so the same
        /// leaves in another order usually hash differently.
        /// </summary>
        public override int GetHashCode()
        {
            int ret = methodName != null ? methodName.GetHashCode() : 0;
            ret = 31 * ret + (valueStr != null ? valueStr.GetHashCode() : 0);
            ret = 31 * ret + (handle != null ? handle.GetHashCode() : 0);
            ret = 31 * ret + eqOpt;
            ret = 31 * ret + opt;
            if (andNodes != null && andNodes.Count != 0)
            {
                for (int i = 0; i < andNodes.Count; i++)
                {
                    ret = 31 * ret + andNodes[i].GetHashCode();
                }
            }
            return ret;
        }

        /// <summary>
        /// Structural and order-sensitive: child counts must match first, then fields and each
        /// child pair are compared recursively; action delegates are not compared.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is LinkageNode)
            {
                LinkageNode node = (LinkageNode)obj;
                if (andNodes.Count != node.andNodes.Count)
                {
                    return false;
                }
                // A group node with a null methodName, valueStr or handle compares equal only to
                // one with the same nulls.
                bool res = string.Equals(methodName, node.methodName) && string.Equals(valueStr, node.valueStr) && string.Equals(handle, node.handle) && opt == node.opt && eqOpt == node.eqOpt;
                for (int i = 0; i < andNodes.Count; i++)
                {
                    res &= andNodes[i].Equals(node.andNodes[i]);
                }
                return res;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only a boxed char counts, so the string "(" returns false, and whitespace trims to empty
        /// and returns false. Any of ( [ { opens a group and any of ) ] } closes one, with no
        /// pairing check, so "(a]" parses.
        /// </summary>
        public static bool isLeftBrackets(object str)
        {
            if (!(str is char))
            {
                return false;
            }
            String s = str.ToString();
            s = s.Trim();
            if (s.StartsWith("(") || s.StartsWith("[") || s.StartsWith("{"))
            {
                return true;
            }
            return false;
        }
        public static bool isRightBrackets(object str)
        {
            if (!(str is char))
            {
                return false;
            }
            String s = str.ToString();
            s = s.Trim();
            if (s.StartsWith(")") || s.StartsWith("]") || s.StartsWith("}"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// '|' or '&amp;' ends a leaf; createLinkageNodeByStr maps '|' to opt 0 and '&amp;' to opt
        /// 1.
        /// </summary>
        public static bool isSplit(object str)
        {
            if (!(str is char))
            {
                return false;
            }
            String s = str.ToString();
            s = s.Trim();
            if (s.StartsWith("|") || s.StartsWith("&"))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// leftStrs is the left side split on '.', e.g. ["a","value","length"]; eq is 0 to 5 for
        /// !=, ==, &lt;=, &gt;=, &lt;, &gt;. The predicate captures these and runs the switch on
        /// every evaluation, so errors in the text throw only when it runs.
        /// </summary>
        public static Func<Element, bool> buildAction(String[] leftStrs, int eq, String rightStr, LinkageNode node)
        {
            rightStr = rightStr.Trim();
            node.methodName = leftStrs[1].Trim();
            // .VALUE特殊处理
            if (node.methodName.ToUpper().Equals("VALUE") && leftStrs.Length > 2)
            {
                node.methodName += ".length";
            }
            node.eqOpt = eq;
            node.valueStr = rightStr;
            return (e) =>
            {
                switch (leftStrs[1].Trim().ToUpper())
                {
                    case "HIDE":
                        {
                            String display = e.Parent.StyleAttr("display");
                            bool isTrue = rightStr.ToUpper().Equals("TRUE");
                            // "a.hide==true" and "a.hide!=false" hold when the parent's display is
                            // "none"; every other form, including eq 2 to 5, holds when it is
                            // anything else.
                            if ((eq == 0 && isTrue == false) || (eq == 1 && isTrue == true))
                            {
                                return display.Equals("none");
                            }
                            else
                            {
                                return !display.Equals("none");
                            }
                        }
                    case "SHOW":
                        {
                            String display = e.Parent.StyleAttr("display");
                            bool isTrue = rightStr.ToUpper().Equals("TRUE");
                            // The mirror of hide: "a.show==true" or "a.show!=false" holds when
                            // display is not "none".
                            if ((eq == 0 && isTrue == true) || (eq == 1 && isTrue == false))
                            {
                                return display.Equals("none");
                            }
                            else
                            {
                                return !display.Equals("none");
                            }
                        }
                    case "EMPTY":
                        {
                            // Like the value case, a missing value is treated as empty.
                            String val = e.GetValue() == null ? string.Empty : e.GetValue().ToString();
                            bool isTrue = rightStr.ToUpper().Equals("TRUE");
                            // "a.empty==true" holds for an empty or missing value; "a.empty!=true"
                            // holds for a non-empty one.
                            if ((eq == 0 && isTrue == false) || (eq == 1 && isTrue == true))
                            {
                                return val == null || val.Length == 0;
                            }
                            else
                            {
                                return val != null && val.Length != 0;
                            }
                        }
                    case "DISABLE":
                        {
                            bool isTrue = rightStr.ToUpper().Equals("TRUE");
                            // "a.disable==true" holds when STATE_DISABLED is set; the able case
                            // below flips this, so "a.able==true" holds when the flag is clear.
                            if ((eq == 0 && isTrue == false) || (eq == 1 && isTrue == true))
                            {
                                // The state must include the STATE_DISABLED flag; other state
                                // flags may be set as well.
                                return (e.GetState() & Htmlayout.ElementState.STATE_DISABLED) == Htmlayout.ElementState.STATE_DISABLED;
                            }
                            else
                            {
                                return !((e.GetState() & Htmlayout.ElementState.STATE_DISABLED) == Htmlayout.ElementState.STATE_DISABLED);
                            }
                        }
                    case "ABLE":
                        {

                            bool isTrue = rightStr.ToUpper().Equals("TRUE");
                            if ((eq == 0 && isTrue == true) || (eq == 1 && isTrue == false))
                            {
                                return (e.GetState() & Htmlayout.ElementState.STATE_DISABLED) == Htmlayout.ElementState.STATE_DISABLED;
                            }
                            else
                            {
                                return !((e.GetState() & Htmlayout.ElementState.STATE_DISABLED) == Htmlayout.ElementState.STATE_DISABLED);
                            }
                        }
                    case "$":
                        {
                            // The third segment names a public or non-public instance method of
                            // this class, matched case-insensitively; the first match runs with no
                            // arguments on a new LinkageNode and is cast to bool, and no match
                            // gives false. The element, operator and right side are not used.
                            if (leftStrs.Length > 2)
                            {
                                string methodName = leftStrs[2];
                                Type t = typeof(LorreZo.Control.LinkageNode);
                                MethodInfo[] methodInfos = t.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                                foreach (MethodInfo methodInfo in methodInfos)
                                {
                                    if (methodInfo.Name.ToUpper().Equals(methodName.ToUpper()))
                                    {
                                        LorreZo.Control.LinkageNode linkageNode = new LorreZo.Control.LinkageNode();
                                        return (bool)methodInfo.Invoke(linkageNode, null);
                                    }
                                }
                                return false;
                            }
                            else
                            {
                                throw new AlertException("物流模板配置错误");
                            }
                        }
                    case "VALUE":
                        {
                            String val = e.GetValue() == null ? string.Empty : e.GetValue().ToString();

                            // Assigning to the captured rightStr makes stripping happen once:
                            // after the first call "'abc'" is compared as "abc".
                            if ((rightStr.StartsWith("'") && rightStr.EndsWith("'")) || (rightStr.StartsWith("\"") && rightStr.EndsWith("\"")))
                            {
                                rightStr = rightStr.Substring(1, rightStr.Length - 2);
                            }
                            // A third segment selects length, start, end or like; any other word
                            // throws.
                            if (leftStrs.Length > 2)
                            {
                                String valOpe = leftStrs[2];
                                if (valOpe.Trim().ToUpper().Equals("LENGTH"))
                                {
                                    // "a.value.length<=3" gives eq 2, so a value "ab" yields 2 <=
                                    // 3, true. An eq outside 0 to 5 falls through to the throw
                                    // after this block.
                                    if (eq == 0)
                                    {
                                        return !(val.Length == rightStr.ToInteger());
                                    }
                                    else if (eq == 1)
                                    {
                                        return val.Length == int.Parse(rightStr);
                                    }
                                    else if (eq == 2)
                                    {
                                        return val.Length <= rightStr.ToInteger();
                                    }
                                    else if (eq == 3)
                                    {
                                        return val.Length >= rightStr.ToInteger();
                                    }
                                    else if (eq == 4)
                                    {
                                        return val.Length < rightStr.ToInteger();
                                    }
                                    else if (eq == 5)
                                    {
                                        return val.Length > rightStr.ToInteger();
                                    }
                                }
                                else if (valOpe.Trim().ToUpper().Equals("START"))
                                {
                                    // Start and end compare upper-cased text, so
                                    // "a.value.start=='ab'" holds for "ABC"; only != and == are
                                    // accepted.
                                    if (eq == 0)
                                    {
                                        return !val.ToUpper().StartsWith(rightStr.ToUpper());
                                    }
                                    else if (eq == 1)
                                    {
                                        return val.ToUpper().StartsWith(rightStr.ToUpper());
                                    }
                                    else
                                    {
                                        throw new Htmlayout.AlertException("物流模板配置错误");
                                    }
                                }
                                else if (valOpe.Trim().ToUpper().Equals("END"))
                                {
                                    if (eq == 0)
                                    {
                                        return !val.ToUpper().EndsWith(rightStr.ToUpper());
                                    }
                                    else if (eq == 1)
                                    {
                                        return val.ToUpper().EndsWith(rightStr.ToUpper());
                                    }
                                    else
                                    {
                                        throw new Htmlayout.AlertException("物流模板配置错误");
                                    }
                                }
                                else if (valOpe.Trim().ToUpper().Equals("LIKE"))
                                {
                                    // The right side is a regular expression matched
                                    // case-insensitively anywhere in the value unless anchored. It
                                    // is built on every call, and an invalid pattern throws
                                    // ArgumentException.
                                    System.Text.RegularExpressions.Regex r = new Regex(rightStr, System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                                    if (eq == 0)
                                    {
                                        return !r.IsMatch(val);
                                    }
                                    else if (eq == 1)
                                    {
                                        return r.IsMatch(val);
                                    }
                                    else
                                    {
                                        throw new Htmlayout.AlertException("物流模板配置错误");
                                    }
                                }
                                else
                                {
                                    throw new Htmlayout.AlertException("物流模板配置错误");
                                }
                            }
                            else
                            {
                                // With no third segment the whole value is compared ordinally and
                                // case-sensitively; operators other than != and == throw.
                                if (eq == 0)
                                {
                                    return !val.Equals(rightStr);
                                }
                                else if (eq == 1)
                                {
                                    return val.Equals(rightStr);
                                }
                                else
                                {
                                    throw new Htmlayout.AlertException("物流模板配置错误");
                                }
                            }
                            throw new Htmlayout.AlertException("物流模板配置错误");
                        }
                    default:
                        throw new Htmlayout.AlertException("物流模板配置错误");
                }
            };
        }

        /// <summary>
        /// For "a.value.length&lt;=3&amp;", the trailing '&amp;' sets opt 1 and is cut off, the
        /// split gives ["a.value.length","3"] with operate 2, and handle becomes "a". Empty or
        /// whitespace text returns null.
        /// </summary>
        public static LinkageNode createLinkageNodeByStr(String str)
        {
            str = str.Trim();
            int operate = 0;
            LorreZo.Control.LinkageNode linkageNode = new LorreZo.Control.LinkageNode();
            if (str.Length == 0)
            {
                return null;
            }
            if (str[str.Length - 1] == '|')
            {
                linkageNode.opt = 0;
            }
            else if (str[str.Length - 1] == '&')
            {
                linkageNode.opt = 1;
            }
            else
            {
                linkageNode.opt = -1;
            }

            if (linkageNode.opt != -1)
            {
                str = str.Substring(0, str.Length - 1);
            }

            // Operators are tried in this order so "<=" and ">=" win over "<" and ">"; otherwise
            // "x<=3" would split at '<' with right side "=3". An operator preceded by a backslash
            // does not split. If none matches, operate ends at 5 with an empty right side, and a
            // left side with no dot throws IndexOutOfRangeException in buildAction.
            String[] ss = System.Text.RegularExpressions.Regex.Split(str, @"(?<!\\)!=", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            if (ss.Length == 1)
            {
                operate = 1;
                ss = System.Text.RegularExpressions.Regex.Split(str, @"(?<!\\)==", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            if (ss.Length == 1)
            {
                operate = 2;
                ss = System.Text.RegularExpressions.Regex.Split(str, @"(?<!\\)<=", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            if (ss.Length == 1)
            {
                operate = 3;
                ss = System.Text.RegularExpressions.Regex.Split(str, @"(?<!\\)>=", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            if (ss.Length == 1)
            {
                operate = 4;
                ss = System.Text.RegularExpressions.Regex.Split(str, @"(?<!\\)<", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            if (ss.Length == 1)
            {
                operate = 5;
                ss = System.Text.RegularExpressions.Regex.Split(str, @"(?<!\\)>", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            }
            String[] strs = ss[0].Split('.');
            linkageNode.handle = strs[0];
            String right = string.Empty;
            if (ss.Length > 1)
            {
                right = ss[1];
            }
            linkageNode.action = buildAction(strs, operate, right, linkageNode);
            linkageNode.andNodes = new List<LinkageNode>();
            return linkageNode;
        }

        /// <summary>
        /// Empty text gives a childless node whose action always returns true. For balanced text
        /// the wrapping brackets give the root one group child, so "a.value=='1'&amp;b.hide==true"
        /// becomes root, group, then two leaves with opt 1 and -1.
        /// </summary>
        public static LinkageNode buildLinkageNode(String str)
        {
            str = str.Trim();
            if (str.Equals(string.Empty))
            {
                LorreZo.Control.LinkageNode linkageNode1 = new LorreZo.Control.LinkageNode();
                linkageNode1.action = (e) => { return true; };
                return linkageNode1;
            }

            str = "(" + str + ")";
            LorreZo.Control.LinkageNode root = new LorreZo.Control.LinkageNode();
            List<LorreZo.Control.LinkageNode> nodes = new List<LorreZo.Control.LinkageNode>();
            buildLinkageNodeList(str, 0, nodes);
            root.andNodes = nodes;
            return root;
        }

        /// <summary>
        /// Reads from idx up to the closing bracket of the current group, adding leaves and nested
        /// groups to arr, and returns the index just past that bracket. Leaf text gathers in retStr
        /// until a connector or closing bracket ends it.
        /// </summary>
        private static int buildLinkageNodeList(String str, int idx, List<LorreZo.Control.LinkageNode> arr)
        {
            String retStr = string.Empty;
            while (idx < str.Length && isRightBrackets(str[idx]) == false)
            {
                #region 字符串中出现括弧等特殊字符需要忽略，匹配到字符串的结束位置，避免在字符串中出现特殊字符导致异常。
                // The quoted run is copied into retStr so brackets, '|' and '&' inside it don't
                // split; the closing quote is then copied by the final else branch.
                if (str[idx] == '\'' || str[idx] == '"')
                {
                    char quote = str[idx];
                    do
                    {
                        retStr += str[idx];
                        idx++;
                        if (idx == str.Length)
                        {
                            break;
                        }
                        // The backslash is skipped and the next character copied without being
                        // tested as the closing quote, so \' stays inside the run and the
                        // backslash is dropped.
                        if (str[idx] == '\\')
                        {
                            idx++;
                            continue;
                        }
                        // Only the opening quote kind closes the run, so 'a"b' keeps the double quote.
                        if (str[idx] == quote)
                        {
                            break;
                        }
                    } while (idx != str.Length);
                    if (idx == str.Length)
                    {
                        throw new Htmlayout.AlertException("引号没有正确的关闭");
                    }
                }
                #endregion

                // The nested call returns the index after the group's closer, so parsing resumes
                // after the group.
                if (isLeftBrackets(str[idx]))
                {
                    LorreZo.Control.LinkageNode x = new LinkageNode();
                    idx = buildLinkageNodeList(str, idx + 1, x.andNodes);
                    arr.Add(x);
                }
                else if (isSplit(str[idx]))
                {
                    // The connector is appended to the leaf text so createLinkageNodeByStr can
                    // read it into opt.
                    if (retStr.Trim().Length > 0)
                    {
                        retStr += str[idx++];
                        LorreZo.Control.LinkageNode node = createLinkageNodeByStr(retStr);
                        retStr = string.Empty;
                        arr.Add(node);
                    }
                    else
                    {
                        // A connector straight after a group sets opt on the group; with nothing
                        // in arr yet this throws ArgumentOutOfRangeException.
                        arr[arr.Count - 1].opt = str[idx++] == '|' ? 0 : 1;
                    }
                }
                else
                {
                    retStr += str[idx++];
                }
            }
            // The top-level call normally ends here, after the nested call for the wrapping
            // bracket has consumed its closer.
            if (idx == str.Length)
            {
                return idx;
            }

            // The last leaf before a right bracket has no connector and keeps opt -1; an empty
            // retStr, as after "(a)&(b))", adds nothing.
            LorreZo.Control.LinkageNode node2 = createLinkageNodeByStr(retStr);
            if (node2 != null)
            {
                arr.Add(node2);
            }
            // Skips past the right bracket for the caller.
            return idx + 1;
        }

        /// <summary>
        /// Prints the tree recursively, with children in brackets and "end" for a node without
        /// children.
        /// </summary>
        public override string ToString()
        {
            string result = "opt= " + opt + " & handle= " + handle + " & methodName= " + methodName + " & eqOpt= " + eqOpt + " & valueStr= " + valueStr + " & action= " + action + " & andNodes= ";
            if (andNodes.Count != 0)
            {
                result += "(";
                andNodes.ForEach(e => result += e.ToString());
                result += ")";
            }
            else
            {
                result += "end";
            }
            return result;
        }
    }
}
