/*
 * Lists each pick group from queryPickGroupScore with its score formula and lets the user edit one
 * formula in FormulaWindow or apply a formula from #context_menu to every checked row. Each row
 * keeps the raw formula in the score_formula field's "formula" data and shows the text from
 * FormulaWindow.ToReadableFormula built with GetCustomFields. Each distinct formula seen gets one
 * context menu entry, newest first, and changes are written at once through SaveFormula.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control {
    [Window(
        View = @"setting/pick_group_score.html",
        Title = "拣货分组积分策略",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 600,
        Height = 500)]
    class PickGroupScoreWindow : BaseWindow<object> {
        [Bind("#context_menu")]
        private Element contextMenu;
        /// <summary>
        /// Maps raw formula to readable text; it is only consulted so each formula is added to the
        /// menu once.
        /// </summary>
        private Dictionary<string, string> formulaMenu = new Dictionary<string, string>();

        public PickGroupScoreWindow() {
        }

        protected override void OnLoad() {
            var customFields = GetCustomFields();
            var tbody = Q("#pick_flag_list");
            var tmpRow = (Element)tbody.Xcall("row_template");
            var pickFlags = DB.Rows("setting.CommonFlag.queryPickGroupScore");
            foreach (var pickFlag in pickFlags) {
                var tr = tmpRow.Clone();
                tr.SetAttr("rec_id", pickFlag["rec_id"]);
                tr.Field("name").SetText(pickFlag["name"]);
                var formula = (string)pickFlag["score_formula"];
                // Groups with a null or empty formula get no formula data, no text and no menu
                // entry.
                if (!string.IsNullOrEmpty(formula)) {
                    var elem = tr.Field("score_formula");
                    elem.SetData("formula", formula);
                    var readableString = FormulaWindow.ToReadableFormula(formula, customFields);
                    elem.SetText(readableString);
                    AddMenuItem(formula, readableString);
                }
                tbody.Append(tr);
            }
        }

        private void AddMenuItem(string formula, string readableString) {
            if (formulaMenu.ContainsKey(formula)) {
                return;
            }
            formulaMenu[formula] = readableString;
            var li = new Element("li", readableString);
            li.SetAttr("value", formula);
            contextMenu.Insert(li, 0);
        }

        [MouseClick("[field=score_formula]")]
        private void OnEditFormula(Element e, MouseArguments evt) {
            // A plain click does nothing unless it lands on the field's icon; the field's parent
            // is handed on as the row.
            if (!evt.IsOnIcon) {
                return;
            }
            EditFormula(e.Parent);
        }

        [DblClickTR("#pick_flag_list > tr")]
        private void OnDblClickTr(Element tr) {
            EditFormula(tr);
        }

        private void EditFormula(Element tr) {
            var groupId = tr.RecId();
            var field = tr.Field("score_formula");
            var formula = field.GetData("formula", string.Empty);
            var customFields = GetCustomFields();
            // ConfirmAction lets FormulaWindow save through SaveFormula with this row's group id;
            // after a SUCCESS return the row is updated from param.FormulaString, read back from
            // the same FormulaParams object.
            var param = new FormulaParams {
                CustomFields = customFields,
                FormulaString = formula,
                ConfirmAction = formulaStr => SaveFormula(groupId, formulaStr),
            };
            if (DoModal<FormulaWindow, FormulaParams>(null, param) != (int)DialogReturn.SUCCESS) {
                return;
            }
            field.SetData("formula", param.FormulaString);
            var readableString = FormulaWindow.ToReadableFormula(param.FormulaString, customFields);
            field.SetText(readableString);
            AddMenuItem(param.FormulaString, readableString);
        }

        private void SaveFormula(int groupId, string formula) {
            DB.Call("setting.CommonFlag.savePickGroupFormula", groupId, formula);
        }

        [Command("#context_menu > li")]
        private void OnChangeFormula(Element li) {
            // The li's value attribute holds the raw formula and its text the readable form; each
            // checked row is saved with its own SaveFormula call before its field is updated.
            var formula = li.Attr("value");
            var readable = li.Text;
            Q("#pick_flag_list").ForEach(tr => {
                var field = tr.Field("score_formula");
                var groupId = tr.RecId();
                SaveFormula(groupId, formula);
                field.SetData("formula", formula);
                field.SetText(readable);
            }, "tr:checked");
        }

        /// <summary>
        /// A fresh list on every call; the same six fields serve editing and readable conversion.
        /// </summary>
        private List<FormulaField> GetCustomFields() {
            return new List<FormulaField> {
                new FormulaField { Field = "goods_type_count", Name = "SKU种类数" },
                new FormulaField { Field = "goods_count", Name = "SKU数量" },
                new FormulaField { Field = "order_count", Name = "单数" },
                new FormulaField { Field = "pick_date", Name = "拣货日期" },
                new FormulaField { Field = "pick_time", Name = "拣货时间" },
                new FormulaField { Field = "receivable", Name = "应收金额" },
            };
        }
    }
}
