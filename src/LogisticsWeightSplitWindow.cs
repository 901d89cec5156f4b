/*
 * Edits a table of warehouse split-weight rows and hands the result back as a JSON string in args.
 * On load, a template row is cloned for each object in the incoming JSON array and bound to it,
 * then blank rows numbered by priority pad the table to ten rows. With no input, ten numbered
 * blank rows are created. Saving walks the rows in table order, validates them, collects the
 * filled ones into dictionaries, serializes them back into args.str and closes the dialog with
 * IDOK.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Carries the split-weight JSON both ways: it is read on load and overwritten only on a
    /// successful save.
    /// </summary>
    public class LogisticsWeightSplitWindowParams
    {
        public string str;
    }

    [WindowAttribute(Title = "设置仓库拆分重量", View = "setting/logistics/logistics_split_weight.html", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_CLIPCHILDREN | Style.WS_CLIPSIBLINGS, Width = 675, Height = 428)]
    class LogisticsWeightSplitWindow : BaseWindow<LogisticsWeightSplitWindowParams>
    {
        /// <summary>
        /// Number of rows the table is padded up to on load; a stored list that is longer is shown
        /// in full with no padding.
        /// </summary>
        private int warehouseCount = 10;

        public LogisticsWeightSplitWindow()
            : base()
        {

        }
        protected override void OnLoad()
        {
            // The template row is cloned once here and cloned again for each row below, so every
            // table row starts from the same markup.
            Element warehousePostage = Q("#logistics_weight_temp > tr").Clone();
            if (!String.IsNullOrEmpty(args.str))
            {
                // The string must parse to a JSON array whose items are objects; any other shape
                // makes these casts throw.
                List<Object> weights = (List<Object>)fastJSON.JSON.Parse(args.str);
                weights.ForEach(item =>
                {
                    OrderedDictionary<string, Object> hashtable = (OrderedDictionary<string, Object>)item;

                    var power = warehousePostage.Clone();
                    Q("#logistics_weight").Append(power, true);
                    power.Bind(hashtable);
                });

                // Padding priorities continue after the stored rows: with 3 stored rows the loop
                // adds rows numbered 4 to 10.
                if (weights.Count < warehouseCount)
                {
                    for (int i = weights.Count + 1; i <= warehouseCount; i++)
                    {
                        var power = warehousePostage.Clone();
                        Q("#logistics_weight").Append(power, true);
                        // The field name "priorty" matches the name that OnSave reads back.
                        power.Field("priorty").SetValue(i.ToString(), true);
                    }
                }
            }
            else
            {
                for (int i = 1; i <= warehouseCount; i++)
                {
                    var power = warehousePostage.Clone();
                    Q("#logistics_weight").Append(power, true);
                    power.Field("priorty").SetValue(i.ToString(), true);
                }
            }
        }

        [MouseClick("#logistics_weight > tr:not(.header):not(.lv_filter)")]
        private void setTrChecked(Element e)
        {
            // Clicking a data row marks it checked; the selector excludes header and filter rows.
            e.SetState(ElementState.STATE_CHECKED, 0);
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            List<Dictionary<string, Object>> weights = new List<Dictionary<string, Object>>();
            List<int> ware_ids = new List<int>();
            List<int> verify_ids = new List<int>();
            List<int> orders_priorty = new List<int>();

            int standardCount = 0;

            List<Element> boxValues = A("#logistics_weight .ware_weight");

            int i = 0;
            foreach (Element el in boxValues)
            {
                var warehouseId = el.Field("warehouse_id").IntegerValue;
                var priorty = el.Field("priorty").IntegerValue;
                var weight = el.Field("weight").DecimalValue;
                var isStand = el.Field("is_stand").BoolValue;
                decimal floatValue = 0;
                // An empty float_value input counts as 0 and is not read as a decimal.
                if (el.Field("float_value").ToString().Length != 0)
                {
                    floatValue = el.Field("float_value").DecimalValue;
                }

                // Every row's id, including 0 for an unfilled row, is added so that ware_ids[i]
                // lines up with row position i for the skip check below.
                ware_ids.Add(warehouseId);
                // Only filled rows enter verify_ids, so a repeated nonzero warehouse id is
                // rejected while any number of empty rows is allowed.
                if (warehouseId != 0 && verify_ids.Contains(warehouseId))
                {
                    Alert("仓库不能重复");
                    return;
                }

                // Filled rows must be contiguous from the top: ids 0,5 fail at the second row,
                // while 5,7,0,0 pass.
                if (i != 0 && warehouseId != 0 && ware_ids[i - 1] == 0)
                {
                    Alert("不允许跳行填写");
                    return;
                }
                // Rows with warehouse id 0 skip validation and are left out of the saved list.
                if (warehouseId != 0)
                {
                    if (weight <= 0) // 允许重量设置为小数
                    {
                        // These checks throw AlertException instead of alerting and returning;
                        // either way args.str is not touched.
                        throw new AlertException("重量不合法" + weight);
                    }
                    if (floatValue < 0)
                    {
                        throw new AlertException("向下兼容重量必须大于等于0" + floatValue);
                    }
                    // Weight 3 with float 1 passes; weight 0.5 with float 0.5 fails because float
                    // is not below weight; float 1.2 fails whatever the weight.
                    if (floatValue >= weight || floatValue > 1)
                    {
                        throw new AlertException("向下兼容重量不能大于重量\n向下兼容重量不能大于1");
                    }
                    // The pattern accepts an optional sign, digits and at most four decimals, so
                    // 1.2345 passes and 1.23456 fails.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(weight.ToString(), @"^(\-|\+)?\d+(\.\d{0,4})?$") || !System.Text.RegularExpressions.Regex.IsMatch(floatValue.ToString(), @"^(\-|\+)?\d+(\.\d{0,4})?$"))
                    {
                        throw new AlertException("重量/向下兼容重量(小数点后最多保留四位)");
                    }
                    if (isStand)
                    {
                        standardCount++;
                    }
                    verify_ids.Add(warehouseId);
                    orders_priorty.Add(priorty);
                    Dictionary<string, Object> detailData = new Dictionary<string, Object>();
                    detailData.Add("priorty", priorty);
                    detailData.Add("warehouse_id", warehouseId);
                    detailData.Add("weight", weight);
                    detailData.Add("float_value", floatValue);
                    detailData.Add("is_stand", isStand);
                    weights.Add(detailData);
                }

                i++;
            }

            // At least one filled row is required.
            if (weights.Count == 0)
            {
                Alert("至少填写一个有效仓库");
                return;
            }

            // Exactly one filled row must be marked as standard; zero or two standard rows both
            // stop the save.
            if ((warehouseCount != 0) && (standardCount != 1))
            {
                Alert("必须设置一个标准仓库");
                return;
            }
            // The list keeps table order, and each entry carries the priority shown in its row.
            string str = fastJSON.JSON.ToJSON(weights ?? new List<Dictionary<string, Object>>());
            args.str = str;
            // IDOK tells the caller that args.str now holds the new JSON.
            this.EndDialog(IDOK);
        }



    }
}
