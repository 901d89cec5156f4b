/*
 * Dialog that builds a batch of storage positions in the zone given by args from a four-row rule
 * table. Row 1 holds a letter range, and rows 2 to 4 hold numeric ranges with a zero-padding width
 * capped at 3; every row also has a prefix. GetSample renders a preview and a count into #tip on
 * every edit. OnClickSave validates the rows again, multiplies their range sizes into a total
 * capped at 10000, and sends one parameter array per row to batchCreate along with the chosen
 * position size.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Control;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;
using System.Text;

namespace LorreZo.Control
{
    [Window(Title = "批量生成货位", View = "setting/cargo/position_batch_create.html", Style = Style.WS_SYSMENU, Width = 430, Height = 300)]
    class PositionBatchCreateWindow : BaseWindow<Int32>
    {
        public PositionBatchCreateWindow() : base() { }

        protected override void OnLoad()
        {
            IDictionary<String, Object> position = (IDictionary<String, Object>)DB.Call("setting.WarehousePosition.getZone", args);

            Q("#zone_name").SetValue(position["name"], true);

        }

        protected override void OnUnload()
        {

        }


        /// <summary>
        /// Builds the preview for each filled row from its prefix, zero padding and end value (or
        /// start when end is empty), then adds the count. Example: row 1 from A to C, and row 2
        /// with prefix "-" from 1 to 12 and width 3, gives "C-012" and count 3 × 12 = 36.
        /// </summary>
        String GetSample()
        {
            Element rule = Q("#rule");
            int count = 1;
            StringBuilder total = new StringBuilder();
            for (int j = 1; j <= 4; j++)
            {
                Element tr = rule.Child(j);
                String spe = tr.Child(0).Q("widget").StringValue;
                String start = tr.Child(1).Q("widget").StringValue;
                String end = tr.Child(2).Q("widget").StringValue;
                if (spe == String.Empty && start == String.Empty)
                {
                    continue;
                }
                total.Append(spe);
                String endValue = end == String.Empty ? start : end;
                if (j != 1)
                {
                    int width = tr.Child(3).Q("widget").IntegerValue;
                    // Validation errors are returned as the preview text itself, so they appear in
                    // #tip in place of a sample.
                    if (width > 3)
                    {
                        return "宽度不能超过3";
                    }
                    if (end != String.Empty)
                    {
                        int startValue = start.ToInteger();
                        int val = end.ToInteger();
                        if (startValue > val)
                        {
                            return "终止数值必须大于起始数值";
                        }
                        count *= val - startValue + 1;
                    }
                    else
                    {
                        // A row without an end value has no defined range, so the count becomes 0
                        // and stays 0 through later rows, which drops the count from the preview.
                        count = 0;
                    }
                    // Padding goes before the end value, so with width 3 an end of 7 prints as
                    // 007; a width at or below the value's length adds nothing.
                    if (endValue.Length < width)
                    {
                        for (int i = endValue.Length; i < width; i++)
                        {
                            total.Append('0');
                        }
                    }
                }
                else
                {
                    if (end != String.Empty)
                    {
                        if (start == String.Empty)
                        {
                            return "请选择开始位置";
                        }
                        char startValue = start.ToUpper()[0];
                        char val = end.ToUpper()[0];
                        // Letters are counted by character code after uppercasing, so a to c
                        // counts 3; a start after the end gives this row a count of zero or below.
                        count *= val - startValue + 1;
                    }
                    else
                    {
                        count = 0;
                    }
                }

                total.Append(endValue);
            }

            if (total.Length == 0)
            {
                count = 0;
            }

            if (count > 0)
            {
                total.Append("　　　个数:");
                total.Append(count);
            }

            return total.ToString();
        }

        [SelectChanged("widget[type='select-dropdown']")]
        [EditValueChanged("widget[type=text]")]
        void OnValueChanged()
        {

            Q("#tip").SetText(GetSample(), true);


        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            Element rule = Q("#rule");

            List<object[]> param = new List<object[]>();
            int count = 1;
            bool more = false;
            // Rows are read from 4 down to 1, so the parameters list the last row first, and the
            // 10000 limit is checked on the running product after each row.
            for (int j = 4; j >= 1; j--)
            {
                Element tr = rule.Child(j);
                String spe = tr.Child(0).Q("widget").StringValue;
                String start = tr.Child(1).Q("widget").StringValue;
                String end = tr.Child(2).Q("widget").StringValue;
                int width = 0;
                if (j != 1)
                {
                    width = tr.Child(3).Q("widget").IntegerValue;
                    if (width > 3)
                    {
                        Alert("宽度不能超过3");
                        return;
                    }
                }
                if (spe == String.Empty && start == String.Empty)
                {
                    // An end value without a start is rejected, and a row empty in all three
                    // inputs is skipped.
                    if (end != String.Empty)
                    {
                        Alert("请设置起始值");
                        return;
                    }
                    else
                    {
                        continue;
                    }
                }
                if (start == String.Empty || end == String.Empty)
                {
                    Alert("第" + j + "行填写不全");
                    return;
                }
                if (j != 1)
                {
                    int startValue = start.ToInteger();
                    int val = end.ToInteger();
                    if (startValue > val)
                    {
                        Alert("第" + j + "行起始数值要小于终止数值");
                        return;
                    }
                    count *= val - startValue + 1;
                    // The last element of each parameter array is true for numeric rows and false
                    // for the letter row.
                    more = true;
                }
                else
                {
                    // Row 1 is compared as strings, then its first letters are sent as character
                    // codes, so A to C goes out as 65 to 67.
                    if (start.CompareTo(end) > 0)
                    {
                        Alert("第1行起始数值要小于终止数值");
                        return;
                    }
                    char startVal = start.ToUpper()[0];
                    char val = end.ToUpper()[0];
                    count *= val - startVal + 1;
                    start = ((int)startVal).ToString();
                    end = ((int)val).ToString();
                    more = false;
                }

                if (count > 10000)
                {
                    Alert("批量创建货位一次不能超过10000个");
                    return;
                }

                param.Add(new object[] { spe, start, end, width, more });
            }

            int ruleNum = param.Count;
            if (ruleNum == 0)
            {
                Alert("货架选择行数不得小于1");
                return;
            }

            // The count in the prompt is the product of the range sizes of all filled rows.
            if (!Confirm("即将生成" + count + "个货位，请仔细核查输入是否正确，确认立即生成?"))
            {
                return;
            }

            int positionSize = Q("#position_size").IntegerValue;
            DB.Call("setting.WarehousePosition.batchCreate", args, param, positionSize);

            Alert("保存成功！");
            EndDialog(ModalResult.OK);


        }

    }
}
