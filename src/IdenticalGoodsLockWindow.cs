/*
 * Runs a dialog that collects either several goods specs or the contents of one goods suite, plus
 * one or more pick groups, and hands them back through its args object. OnLoad hides whichever add
 * button does not fit args.IsSuite. Each add handler clears the list, fills it with rows cloned
 * from a hidden template row, and writes parallel SpecIds, Defects and Numbers lists into args, so
 * a later add replaces the earlier selection. Save checks that the list has rows and a pick group
 * is chosen, stores the group ids in args, then ends the dialog with 1.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/identical_goods_lock.html", Title = "爆款锁定", Width = 1200, Height = 700)]

    class IdenticalGoodsLockWindow : BaseWindow<IdenticalGoodsLockParams>
    {
        public IdenticalGoodsLockWindow()
            : base()
        {
        }

        protected override void OnLoad()
        {
            // IsSuite decides which single selection route the user gets: suites hide the spec
            // button, otherwise the suite button is hidden.
            if (args.IsSuite)
            {
                Q("#btn_add_spec").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#btn_add_goods_suite").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// Strips everything from the first "\r\n" onward and copies the rest into the element two
        /// siblings after the dropdown. If the text has no "\r\n", the whole text is copied.
        /// </summary>
        [PopupDismissedAttribute("#sel_group_pick")]
        void OnChangeDropDown(Element e)
        {
            String bins_text = e.Text;
            // Example: "A\r\nB" gives pos 1, so only "A" is copied.
            int pos = bins_text.IndexOf("\r\n");
            if (pos >= 0) bins_text = bins_text.Substring(0, pos);
            Element div_bins = e.Next().Next();

            div_bins.SetValue(bins_text);
        }

        [Click("#btn_add_spec")]
        void OnClickAddSpec()
        {
            var param = new OmsGoodsSpecSelectParams()
            {
                Multiple = true,
                WarehouseId = args.WarehouseId,
                WithNumber = true,
            };

            // The list is emptied before the modal opens, so cancelling the selector leaves it
            // empty.
            Q("#spec_select_list").ListViewClear();

            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param) == IDOK)
            {
                List<Dictionary<string, object>> details = param.Details;

                foreach (var item in details)
                {
                    // Each selected detail clones the template row. The dictionary indexer throws
                    // if a detail lacks any of these keys.
                    var tr = Q("#spec_select_list_temp > tr").Clone().AppendTo(Q("#spec_select_list"));

                    tr.Q("[field=spec_no]").SetValue(item["spec_no"]);
                    tr.Q("[field=goods_no]").SetValue(item["goods_no"]);
                    tr.Q("[field=spec_code]").SetValue(item["spec_code"]);
                    tr.Q("[field=goods_name]").SetValue(item["goods_name"]);
                    tr.Q("[field=short_name]").SetValue(item["short_name"]);
                    tr.Q("[field=goods_label_names]").SetValue(item["goods_label_names"]);
                    tr.Q("[field=goods_brand]").SetValue(item["goods_brand"]);
                    tr.Q("[field=spec_name]").SetValue(item["spec_name"]);
                    tr.Q("[field=defect]").SetValue(item["defect"]);
                    tr.Q("[field=goods_num]").SetValue(item["goods_num"]);
                }
            }

            // These assignments run whether or not the selector returned IDOK, so args always
            // takes the selector's lists after this handler.
            List<int> spec_ids = param.SpecIds;
            List<bool> defects = param.Defects;
            List<decimal> numbers = param.Numbers;

            args.SpecIds = spec_ids;
            args.Defects = defects;
            args.Numbers = numbers;
        }

        [Click("#btn_add_goods_suite")]
        void OnClickAddSuite()
        {
            Q("#spec_select_list").ListViewClear();

            GoodsSuiteSelectParams param = new GoodsSuiteSelectParams();
            // On cancel this returns before args is touched, so args keeps its previous lists
            // while the list view is already empty.
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) != IDOK) return;

            List<int> spec_ids = new List<int>();
            List<bool> defects = new List<bool>();
            List<decimal> numbers = new List<decimal>();

            int suiteId = param.SuiteInfo.SuiteId;

            // A SuiteId of zero or less is treated as no suite chosen.
            if (suiteId > 0)
            {
                RowSet rows = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);
                foreach (Row row in rows)
                {
                    var tr = Q("#spec_select_list_temp > tr").Clone().AppendTo(Q("#spec_select_list"));
                    tr.Q("[field=spec_no]").SetValue(row["spec_no"]);
                    tr.Q("[field=goods_no]").SetValue(row["goods_no"]);
                    tr.Q("[field=spec_code]").SetValue(row["spec_code"]);
                    tr.Q("[field=goods_name]").SetValue(row["goods_name"]);
                    tr.Q("[field=spec_name]").SetValue(row["spec_name"]);
                    // Suite members are always recorded as non-defective. The same false value
                    // goes into defects so the three lists stay index-aligned with the rows.
                    tr.Q("[field=defect]").SetValue(false);
                    tr.Q("[field=goods_num]").SetValue(row["num"]);

                    decimal curr = row["num"].ToDecimal();

                    spec_ids.Add(row["spec_id"].ToInteger());
                    defects.Add(false);
                    numbers.Add(curr);
                }
            }
            else
            {
                Alert("请选择组合装");
                return;
            }

            args.SpecIds = spec_ids;
            args.Defects = defects;
            args.Numbers = numbers;
        }
        [Click("#btn_save")]
        void OnClickSave()
        {
            int num = Q("#spec_select_list").RowCount();

            if (num == 0)
            {
                Alert("请选择货品");
                return;
            }

            if (Q("#sel_group_pick").Value == null)
            {
                Alert("请选择拣货分组");
                return;
            }

            // The pick-group value is expected to be an int array. Any other type makes this cast
            // throw.
            var groupId = new List<int>((int[])Q("#sel_group_pick").Value);

            args.groupId = groupId;

            // Result 1 tells the caller that args now holds the selection and group ids.
            EndDialog(1);
        }
    }
}
