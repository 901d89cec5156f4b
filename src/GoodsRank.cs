/*
 * Edits up to ten quantity ranges, stored in one string such as "(10-5);(4-1)". OnLoad splits that
 * string into the #beginN/#endN inputs by position, and OnClickSave checks the inputs and rebuilds
 * the string. Each range must be written with the larger number first, and each following range
 * must sit entirely below the one before it.
 */
using System;
using System.Collections.Generic;
using System.Text;


using fastJSON;
using CommonUtil;
using LorreZo.Model;

using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "goods/goods_select/goods_rank.html", Title = "货品数量拆分层级", Width = 470, Height = 445)]
    public class GoodsRankWindow: BaseWindow<GoodsRankParams>
    {
        protected override void OnLoad()
        {
            string countStr = args.countStr;
            if(!string.IsNullOrEmpty(countStr))
            {
                string[] poolArr = countStr.Split(';');
                if(poolArr.Length != 0)
                {
                    for(int i = 0; i < poolArr.Length; i++)
                    {
                        // Drops the first and last character, which are the parentheses, then
                        // splits at the first '-'. For example, "(10-5)" gives begin "10" and end
                        // "5". Entry i fills row i.
                        string str = poolArr[i].Substring(1, poolArr[i].Length - 2);
                        int index = str.IndexOf("-");
                        string begin = str.Substring(0, index);
                        string end = str.Substring(index + 1);
                        Q(string.Format("#begin{0}", i)).SetValue(begin);
                        Q(string.Format("#end{0}", i)).SetValue(end);
                    }
                }
            }
            
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            StringBuilder sb = new StringBuilder(string.Empty);
            List<Dictionary<string, object>> items = new List<Dictionary<string, object>>();
            // The view is read as exactly ten rows, #begin0..#begin9.
            const int count = 10;
            for(int i = 0; i < count; i++)
            {
                string begin = Q(string.Format("#begin{0}", i)).GetValue().ToString();
                string end = Q(string.Format("#end{0}", i)).GetValue().ToString();
                // A fully blank row is skipped; a row with only one side filled stops the save.
                if (string.IsNullOrEmpty(begin))
                {
                    if(!string.IsNullOrEmpty(end))
                    {
                        Alert("左区间不能为空");
                        return;
                    }
                    else if(string.IsNullOrEmpty(end))
                    {
                        continue;
                    }
                }
                else if(string.IsNullOrEmpty(end))
                {
                    Alert("右区间不能为空");
                    return;
                }
                int bInt =  int.Parse(begin);
                int eInt = int.Parse(end);
                // The left value must be at least the right one: begin 3 with end 8 is rejected,
                // and 8 with 3 is accepted.
                if (bInt < eInt)
                {
                    Alert("左区间必须大于等于右侧区间");
                    return;
                }
                if(bInt == 0)
                {
                    Alert("左区间值不能填写0");
                    return;
                }
                // items.Count equals i only if no earlier row was skipped, so a blank row followed
                // by a filled one is rejected.
                int index = items.Count;
                if (index != i)
                {
                    Alert("不能跳行输入");
                    return;
                }

                if (i != 0)
                {
                    // This reads the previous row's end, and this row's begin must be strictly
                    // below it. After (10-5), a begin of 5 is rejected and 4 is accepted.
                    int nextBegin = Q(string.Format("#end{0}", i - 1)).GetValue().ToInteger();
                    if(bInt >= nextBegin)
                    {
                        Alert("上下区间不能重叠");
                        return;
                    }
                    sb.Append(";");
                }

                items.Add(new Dictionary<string, object>() { { string.Format("begin{0}", i), begin }, { string.Format("end{0}", i), end } });

                sb.Append("(");
                sb.Append(begin);
                sb.Append("-");
                sb.Append(end);
                sb.Append(")");
            }

            // Every row blank is not accepted.
            if (items.Count == 0)
            {
                Alert("区间不合法");
                return;
            }

            args.countStr = sb.ToString();
            EndDialog(1);
        }

    }

    public class GoodsRankParams
    {
        public string countStr = string.Empty;
    }
}
