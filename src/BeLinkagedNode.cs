/*
 * Parses a linkage rule string into a dictionary that maps each target assignment to the condition
 * tree LinkageNode builds from the rule's right side. Each target also gets an action that applies
 * it to an Htmlayout element. compile splits the text into rules on unescaped '#', splits each
 * rule into targets and condition on unescaped "<<", and splits the targets on '|'.
 * createBeLinkedNodeByStr turns one "handle.method=value" target into a node with its action. For
 * hide, show, able and disable targets, copyBeLinkedNode adds an inverse node, flagged reverse,
 * that maps to the same condition tree.
 */
using System;
using System.Collections.Generic;

namespace LorreZo.Control
{
    /**
     * 在输入某个值可以自动填写其他信息。
     */

    public class BeLinkagedNode
    {
        /// <summary>
        /// Second dot segment of a target's left side, e.g. "hide" from "a.hide=true"; the action
        /// switches on it case-insensitively.
        /// </summary>
        public String methodName;
        /// <summary>
        /// Trimmed text after '='; "$" makes the value action use the string passed in, and "true"
        /// in any case selects the set branch of the other cases.
        /// </summary>
        public String valueStr;
        /// <summary>
        /// The whole target text as written, e.g. "a.hide=true"; a generated inverse carries the
        /// text of the target it came from.
        /// </summary>
        public String rlink;
        /// <summary>
        /// True only on nodes made by copyBeLinkedNode, so a generated inverse can be told apart
        /// from a written target.
        /// </summary>
        public bool reverse;
        public Action<Htmlayout.Element, String> action;

        /// <summary>
        /// Folds the three strings and the flag with multiplier 31, using 0 for a null string; all
        /// strings null and reverse true give 1.
        /// </summary>
        public override int GetHashCode()
        {
            int ret = methodName != null ? methodName.GetHashCode() : 0;
            ret = 31 * ret + (valueStr != null ? valueStr.GetHashCode() : 0);
            ret = 31 * ret + (rlink != null ? rlink.GetHashCode() : 0);
            ret = 31 * ret + (reverse == true ? 1 : 0);
            return ret;
        }
        /// <summary>
        /// Only methodName and valueStr are compared, case-sensitively; rlink, reverse and action
        /// are ignored.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is BeLinkagedNode)
            {
                BeLinkagedNode node = (BeLinkagedNode)obj;
                return methodName.Equals(node.methodName) && valueStr.Equals(node.valueStr);
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// For "a.hide=true|b.value='x'&lt;&lt;c.value=='1'" there is one rule and two targets,
        /// both mapped to one tree, plus a show copy of the hide target: three entries. Null or
        /// empty input gives an empty dictionary.
        /// </summary>
        public static Dictionary<BeLinkagedNode, LorreZo.Control.LinkageNode> compile(string str)
        {
            Dictionary<BeLinkagedNode, LorreZo.Control.LinkageNode> dict = new Dictionary<BeLinkagedNode, LorreZo.Control.LinkageNode>();

            if (str == null || str.Length == 0)
            {
                return dict;
            }

            // 转义# << 
            String[] rules = System.Text.RegularExpressions.Regex.Split(str, @"(?<!\\)#", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // A backslash before '#' or "<<" stops the split there but stays in the text; an empty
            // rule, as after a trailing '#', has one part and counts as malformed.
            for (int i = 0; i < rules.Length; i++)
            {
                String[] ruleParts = System.Text.RegularExpressions.Regex.Split(rules[i], @"(?<!\\)<<", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                if (ruleParts.Length == 0)
                {
                    return dict;
                }
                // A rule needs exactly one unescaped "<<"; here a plain Exception is thrown, while
                // the helpers throw AlertException.
                if (ruleParts.Length != 2)
                {
                    throw new Exception("物流模板配置错误");
                }
                // Targets are split on every '|' with no escape check.
                String[] beLinkedStrs = ruleParts[0].Split('|');

                // One condition tree per rule, shared by all of that rule's targets.
                LorreZo.Control.LinkageNode node = LinkageNode.buildLinkageNode(ruleParts[1]);

                for (int j = 0; j < beLinkedStrs.Length; j++)
                {
                    BeLinkagedNode beLinkaged = createBeLinkedNodeByStr(beLinkedStrs[j]);
                    if (beLinkaged != null && node != null)
                    {
                        // The inverse is added before the original; Dictionary.Add throws
                        // ArgumentException if the same target text appears twice.
                        if (beLinkaged.methodName.ToUpper().Equals("HIDE") || beLinkaged.methodName.ToUpper().Equals("ABLE") || beLinkaged.methodName.ToUpper().Equals("SHOW") || beLinkaged.methodName.ToUpper().Equals("DISABLE"))
                        {
                            dict.Add(copyBeLinkedNode(beLinkaged), node);
                        }
                        dict.Add(beLinkaged, node);
                    }
                }
            }
            return dict;
        }

        /// <summary>
        /// Swaps the method to its lower-case opposite and keeps valueStr, so "a.hide=true" gets a
        /// show=true copy whose action sets display to block where the original sets none.
        /// </summary>
        private static BeLinkagedNode copyBeLinkedNode(BeLinkagedNode node)
        {
            BeLinkagedNode copy = new BeLinkagedNode();
            string upper = node.methodName.ToUpper();
            if (upper.Equals("HIDE"))
            {
                copy.methodName = "show";
            }
            else if (upper.Equals("SHOW"))
            {
                copy.methodName = "hide";
            }
            if (upper.Equals("ABLE"))
            {
                copy.methodName = "disable";
            }
            else if (upper.Equals("DISABLE")) 
            {
                copy.methodName = "able";
            }

            copy.rlink = node.rlink;
            copy.valueStr = node.valueStr;
            copy.reverse = true;
            // The copy's action reads the copy's own fields, so its effect mirrors the original's
            // for the same valueStr.
            copy.action = (e, s) =>
            {
                switch (copy.methodName.Trim().ToUpper())
                {
                    case "VALUE":
                        if (s != null && node.valueStr.Equals("$"))
                        {
                            e.SetValue(s);
                        }
                        else
                        {
                            if(copy.valueStr.StartsWith("'") && copy.valueStr.EndsWith("'"))
                            {
                                copy.valueStr = copy.valueStr.Substring(1, copy.valueStr.Length - 2);
                            }
                            e.SetValue(copy.valueStr);
                        }
                        break;
                    case "HIDE":
                        e.Parent.SetStyleAttr("display", copy.valueStr.ToUpper().Equals("TRUE") ? "none" : "block");
                        break;
                    case "SHOW":
                        e.Parent.SetStyleAttr("display", copy.valueStr.ToUpper().Equals("TRUE") ? "block" : "none");
                        break;
                    case "DISABLE":
                        if (copy.valueStr.ToUpper().Equals("TRUE"))
                        {
                            e.SetState(Htmlayout.ElementState.STATE_DISABLED);
                        }
                        else
                        {
                            e.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                        }
                        break;
                    case "ABLE":
                        if (copy.valueStr.ToUpper().Equals("TRUE"))
                        {
                            e.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                        }
                        else
                        {
                            e.SetState(Htmlayout.ElementState.STATE_DISABLED);
                        }
                        break;
                    default:
                        throw new Htmlayout.AlertException("物流模板配置错误");
                }
            };
            return copy;
        }

        /// <summary>
        /// " a.disable = true " gives methodName "disable" and valueStr "true"; the handle before
        /// the dot survives only inside rlink. A target without exactly one '=' throws
        /// AlertException, and a left side without a dot throws IndexOutOfRangeException.
        /// </summary>
        private static BeLinkagedNode createBeLinkedNodeByStr(String str)
        {
            String[] sides = str.Split('=');
            if (sides.Length == 0)
            {
                return null;
            }
            if (sides.Length != 2)
            {
                throw new Htmlayout.AlertException("物流模板配置错误");
            }
            sides[0] = sides[0].Trim();
            sides[1] = sides[1].Trim();

            BeLinkagedNode node = new BeLinkagedNode();
            node.methodName = sides[0].Split('.')[1];
            node.valueStr = sides[1];
            node.rlink = str;

            node.action = (e, s) =>
            {
                switch (node.methodName.Trim().ToUpper())
                {
                    case "VALUE":
                        if (s != null && node.valueStr.Equals("$"))
                        {
                            e.SetValue(s);
                        }
                        else
                        {
                            // Stripping single or double quotes writes back to valueStr, so after
                            // the first call the node holds "x" instead of "'x'".
                            if ((node.valueStr.StartsWith("'") && node.valueStr.EndsWith("'")) || (node.valueStr.StartsWith("\"") && node.valueStr.EndsWith("\"")))
                            {
                                node.valueStr = node.valueStr.Substring(1, node.valueStr.Length - 2);
                            }
                            e.SetValue(node.valueStr);
                        }
                        break;
                    case "HIDE":
                        // Visibility is set on the element's parent: "true" gives display none,
                        // anything else block.
                        e.Parent.SetStyleAttr("display", node.valueStr.ToUpper().Equals("TRUE") ? "none" : "block");
                        break;
                    case "SHOW":
                        e.Parent.SetStyleAttr("display", node.valueStr.ToUpper().Equals("TRUE") ? "block" : "none");
                        break;
                    case "DISABLE":
                        // "true" sets STATE_DISABLED; otherwise SetState gets 0 and the flag, the
                        // same call able uses for "true", so able=true and disable=false act
                        // alike.
                        if (node.valueStr.ToUpper().Equals("TRUE"))
                        {
                            e.SetState(Htmlayout.ElementState.STATE_DISABLED);
                        }
                        else
                        {
                            e.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                        }
                        break;
                    case "ABLE":
                        if (node.valueStr.ToUpper().Equals("TRUE"))
                        {
                            e.SetState(0, Htmlayout.ElementState.STATE_DISABLED);
                        }
                        else
                        {
                            e.SetState(Htmlayout.ElementState.STATE_DISABLED);
                        }
                        break;
                    default:
                        // An unknown method name throws only when the action runs, not while
                        // compiling.
                        throw new Htmlayout.AlertException("物流模板配置错误");
                }
            };
            return node;
        }

        public override string ToString()
        {
            return "methodName= " + methodName + " & valueStr= " + valueStr + " & action= " + action;
        }
    }


}
