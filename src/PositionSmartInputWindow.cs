using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Htmlayout;
using CommonUtil;
using LorreZo.Control;

namespace LorreZo.Control
{
    /// <summary>
    /// Dialog arguments in and out: the caller supplies the first position and the existence check,
    /// and reads back SelectedPositions and Append after OK.
    /// </summary>
    public class PositionSmartInputParams
    {
        public string DefaultFirstPosition;
        public List<string> SelectedPositions = new List<string>();
        public Func<string, bool> PositionExits;
        public bool Append;
    }

    [Window(View = "setting/cargo/position_smart_input.html",
        Title = "批量选择货位", Width = 600, Height = 400, Style = Style.WS_OVERLAPPED)]
    public class PositionSmartInputWindow : BaseWindow<PositionSmartInputParams>
    {
        /// <summary>
        /// Parallel lists with one entry per part of a position code, always filled together by
        /// AddPart so that index i describes the same part in all four lists.
        /// </summary>
        public class PositionRule
        {
            public List<int> PartTypes = new List<int>();
            public List<int> NumPartLens = new List<int>();
            public List<int> PartSteps = new List<int>();
            /// <summary>
            /// Holds an int for a numeric part and a char for a letter or literal part, and is
            /// overwritten with the last generated value as NextPosition advances.
            /// </summary>
            public List<object> PartValues = new List<object>();
        }
    
        private const int PART_CHECK = 0;
        private const int PART_NUM = 1;
        private const int PART_ALPHABET = 2;

        protected override void OnLoad()
        {
            if (!string.IsNullOrEmpty(args.DefaultFirstPosition))
            {
                Q("#edit_first_position").SetValue(args.DefaultFirstPosition);
            }

            // Focus is set on a queued call, after the view has finished loading, rather than
            // directly in OnLoad.
            Queue(() =>
            {
                Q("#edit_first_position").SetState(ElementState.STATE_FOCUS);
            });
        }

        [Click("#btn_ok")]
        void OnClickOK()
        {
            args.Append = Q("#append_fill").BoolValue;
            EndDialog(ModalResult.OK);
        }

        [Click("#btn_find")]
        void OnFindPosition()
        {
            string firstPos = Q("#edit_first_position").StringValue.Trim();
            string secondPos = Q("#edit_second_position").StringValue.Trim();
            string lastPos = Q("#edit_last_position").StringValue.Trim();

            if (firstPos == string.Empty)
            {
                Alert("请填写第一个货位");
                Q("#edit_first_position").SetState(ElementState.STATE_FOCUS);
                return;
            }
            // Throws an AlertException when the position does not exist, which ends the search
            // before the list is cleared.
            AssertPosition(args.PositionExits, firstPos);

            if (secondPos == string.Empty)
            {
                Alert("请填写第二个货位");
                Q("#edit_second_position").SetState(ElementState.STATE_FOCUS);
                return;
            }

            AssertPosition(args.PositionExits, secondPos);

            var rule = ParsePosition(firstPos, secondPos);

            var curPos = secondPos;
            var positions = Q("#positions");
            positions.Clear();

            // A new list replaces the previous result, so each search starts over rather than
            // adding to the last one.
            args.SelectedPositions = new List<string>();
            args.SelectedPositions.Add(firstPos);
            positions.Append(new Element("div", firstPos));

            // Identical samples (compared case-insensitively) give a zero step, so there is no run
            // to extend and only one position is listed.
            if (string.Compare(firstPos, secondPos, true) == 0)
            {
                Q("#tip").SetValue("货位数: 1");
                return;
            }

            args.SelectedPositions.Add(secondPos);
            positions.Append(new Element("div", secondPos));
            // At most 1000 further positions are generated. The loop also stops at the first code
            // that is empty, repeats the current one, or does not exist, and after lastPos has
            // been added.
            for (int i = 0; i < 1000; i++)
            {
                var nextPos = NextPosition(rule);
                // A repeat happens when every step is zero; an empty string means some part has
                // run past its range.
                if (nextPos == curPos ||
                    nextPos == string.Empty ||
                    !args.PositionExits(nextPos))
                {
                    break;
                }

                curPos = nextPos;
                args.SelectedPositions.Add(nextPos);
                positions.Append(new Element("div", nextPos));

                // The comparison is exact and case-sensitive, so a lastPos written in a different
                // case never stops the run early.
                if (nextPos == lastPos)
                    break;
            }

            Q("#tip").SetValue("货位数: " + args.SelectedPositions.Count);
        }

        public static void AssertPosition(Func<string, bool> PositionExits, string positionNo)
        {
            if (PositionExits(positionNo))
                return;
            throw new AlertException("货位\"" + positionNo + "\"不存在");
        }

        /// <summary>
        /// Advances every part of the rule by its step and stores the new values back into the
        /// rule, so each call continues from the previous one. Example: the samples A01 and A02
        /// give A03, then A04.
        /// </summary>
        public static string NextPosition(PositionRule rule)
        {
            var sb = new StringBuilder();

            for (int i = 0; i < rule.PartTypes.Count; ++i)
            {
                var step = rule.PartSteps[i];
                var value = rule.PartValues[i];

                switch (rule.PartTypes[i])
                {
                    case PART_ALPHABET:
                        {
                            // A literal part, such as a shared separator, has a step of 0 and is
                            // copied unchanged.
                            var chValue = (char)value;
                            var newValue = (char)(chValue + step);
                            if (step > 0)
                            {
                                // A letter may not move past Z or z (or before A or a). Digits and
                                // symbols have no bound here.
                                if (char.IsUpper(chValue) && newValue > 'Z' ||
                                    char.IsLower(chValue) && newValue > 'z')
                                {
                                    return string.Empty;
                                }
                            }
                            if (step < 0)
                            {
                                if (char.IsUpper(chValue) && newValue < 'A' ||
                                   char.IsLower(chValue) && newValue < 'a')
                                {
                                    return string.Empty;
                                }
                            }

                            sb.Append(newValue);
                            rule.PartValues[i] = newValue;
                        }
                        break;
                    case PART_NUM:
                        {
                            var intValue = (int)value;
                            intValue += step;
                            // Stepping below 0 ends the sequence.
                            if (intValue < 0)
                                return string.Empty;

                            // The number is zero-padded to the width of the second sample. A
                            // result wider than that ends the sequence, so from 98 with a step of
                            // 1, 99 is produced and 100 is not.
                            var textValue = intValue.ToString("D" + rule.NumPartLens[i]);
                            if (textValue.Length > rule.NumPartLens[i])
                                return string.Empty;

                            sb.Append(textValue);
                            rule.PartValues[i] = intValue;
                        }
                        break;
                }
            }

            return sb.ToString();
        }

        private static void AddPart(PositionRule rule, int type, int len, object value, int step)
        {
            rule.PartTypes.Add(type);
            rule.NumPartLens.Add(len);
            rule.PartValues.Add(value);
            rule.PartSteps.Add(step);
        }

        /// <summary>
        /// Splits both samples into matching parts. A run of digits becomes a numeric part, and a
        /// letter or an identical character becomes a single-character part. Each step is second
        /// minus first, and the start value is the second sample. Example: give the
        /// parts A (step 0), - (step 0) and the number 03 (step 2).
        /// </summary>
        public static PositionRule ParsePosition(string firstPositionNo, string secondPositionNo)
        {
            var chars = firstPositionNo.ToCharArray();
            var charsSecond = secondPositionNo.ToCharArray();

            var rule = new PositionRule();

            var sb = new StringBuilder();
            var sbSecond = new StringBuilder();


            int status = PART_CHECK;

            int secondIdx = 0;
            for (int i = 0; i < chars.Length; ++i)
            {
                var ch = chars[i];

                // The second sample ended before the first did, so the two cannot be matched part
                // by part.
                if (secondIdx >= charsSecond.Length)
                {
                    throw new AlertException("货位格式不正确");
                }

                var chSecond = charsSecond[secondIdx];

                if (status == PART_CHECK)
                {
                    if (char.IsDigit(ch) && char.IsDigit(chSecond))
                    {
                        status = PART_NUM;
                    }
                    else if (char.IsLetter(ch) && char.IsLetter(chSecond))
                    {
                        status = PART_ALPHABET;
                    }
                    else if (ch == chSecond)
                    {
                        status = PART_ALPHABET;
                    }
                    else
                    {
                        throw new AlertException("货位格式不正确");
                    }
                }

                switch (status)
                {
                    case PART_NUM:
                        {
                            sb.Append(ch);
                            sbSecond.Append(chSecond);

                            ++secondIdx;

                            // The two digit runs are scanned separately and may differ in length.
                            // The width of the second run sets the padding.
                            for (++i; i < chars.Length; ++i)
                            {
                                ch = chars[i];
                                if (char.IsDigit(ch))
                                    sb.Append(ch);
                                else
                                    break;
                            }

                            for (; secondIdx < charsSecond.Length; ++secondIdx)
                            {
                                chSecond = charsSecond[secondIdx];
                                if (char.IsDigit(chSecond))
                                    sbSecond.Append(chSecond);
                                else
                                    break;
                            }

                            // Steps back one place so that the outer loop's ++i resumes at the
                            // first character after the digits.
                            --i;
                            status = PART_CHECK;

                            var str = sb.ToString();
                            var strSecond = sbSecond.ToString();

                            // A very long run of digits overflows int and makes int.Parse throw.
                            int value = int.Parse(str);
                            int valueSecond = int.Parse(strSecond);

                            AddPart(rule, PART_NUM, strSecond.Length, valueSecond, valueSecond - value);

                            sb.Clear();
                            sbSecond.Clear();
                        }
                        break;

                    case PART_ALPHABET:
                        {
                            AddPart(rule, PART_ALPHABET, 0, chSecond, chSecond - ch);
                            status = PART_CHECK;
                            ++secondIdx;
                        }
                        break;
                }
            }

            // Characters left over in the second sample mean the two samples have different
            // shapes.
            if (secondIdx < charsSecond.Length)
            {
                throw new AlertException("货位格式不正确");
            }

            return rule;
        }
    }
}
