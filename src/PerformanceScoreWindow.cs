/*
 * Edits the score formula of each work-role row and offers a context menu of formulas already
 * seen. Each row's record id picks which fields its formula may use. A formula is saved from
 * inside FormulaWindow through ConfirmAction, and the row's stored and readable text are updated
 * only on IDOK. Raw formulas are kept on the score_formula cell as data, while the cell text and
 * the menu show the readable form.
 */
namespace LorreZo.Control
{
	using Htmlayout;
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using LorreZo.Model;
	using LorreZo.Service;

	[Window(Title = "工种策略积分", Width = 600, Height = 500, View = "setting/performance_score.html", Style = Style.WS_OVERLAPPED)]
	class PerformanceScoreWindow : BaseWindow<object>
	{
		[Bind("#context_menu")]
		Element contextMenu;

		/// <summary>
		/// Maps each raw formula to its readable text and keeps menu entries unique.
		/// </summary>
		Dictionary<string, string> formulaMenu = new Dictionary<string, string>();

		/// <summary>
		/// Compared with row record ids in EditFormula.
		/// </summary>
		public const Byte PACKAGER_SCORE = 1;
		public const Byte SUPPLYER_SCORE = 2;
		public const Byte EXAMINER_SCORE = 3;

		protected override void OnLoad()
		{
			// The packager list holds every field of the supplier and examiner lists, so it is
			// used to render all rows here.
			List<FormulaField> customFields = GetPackagerCustomFields();
			var list = Q("#performance_score_list");
			var tr = (Element)list.Xcall("row_template");
			var data = DB.Rows("setting.PerformanceScore.queryScore");
			foreach (var r in data)
			{
				var e = tr.Clone();

				e.SetAttr("rec_id", Convert.ToString(r["rec_id"]));
				e.Field("roles_name").SetText(Convert.ToString(r["roles_name"]));

				//积分公式
				var formula = (string)r["score_formula"];
				// Rows with no formula keep an empty cell and add no menu item.
				if (!string.IsNullOrEmpty(formula))
				{
					var scoreFormula = e.Field("score_formula");
					scoreFormula.SetData("formula", formula);
					var readableFormula = FormulaWindow.ToReadableFormula(formula, customFields);
					scoreFormula.SetText(readableFormula);
					AddMenuItem(formula, readableFormula);
				}

				list.Append(e);
			}
		}

		private void AddMenuItem(string formula, string readableString)
		{
			if (formulaMenu.ContainsKey(formula))
				return;
			formulaMenu[formula] = readableString;
			var li = new Element("li", readableString);
			li.SetAttr("value", formula);
			// Inserting at index 0 puts the newest formula at the top of the menu.
			contextMenu.Insert(li, 0);
		}

		[MouseClick("[field=score_formula]")]
		void OnEditFormula(Element e, MouseArguments evt)
		{
			// Clicks on the cell outside its icon are ignored; the cell's parent row is what
			// EditFormula receives.
			if (!evt.IsOnIcon)
				return;
			EditFormula(e.Parent);
		}

		[DblClickTR("#performance_score_list > tr")]
		void OnDblClickTr(Element tr)
		{
			EditFormula(tr);
		}

		void EditFormula(Element tr)
		{
			var groupId = tr.RecId();
			var formulaField = tr.Field("score_formula");

			var formulaString = formulaField.GetData("formula", string.Empty);

			// A record id other than 1, 2 or 3 leaves this list empty.
			List<FormulaField> customFields = new List<FormulaField>();

			if (groupId == PACKAGER_SCORE)
				customFields = GetPackagerCustomFields();
			else if (groupId == SUPPLYER_SCORE)
				customFields = GetSupplyerCustomFields();
			else if (groupId == EXAMINER_SCORE)
				customFields = GetExaminerCustomFields();
			var param = new FormulaParams
			{
				CustomFields = customFields,
				FormulaString = formulaString,
				ConfirmAction = (formula) =>
				{
					// The database write is left to FormulaWindow calling this action; the code
					// after the dialog only updates the screen.
					SaveFormula(groupId, formula);
				}
			};
			if (DoModal<FormulaWindow, FormulaParams>(null, param) != IDOK)
				return;
			// The cell keeps the raw formula as data for the next edit and shows the readable form
			// as text.
			formulaField.SetData("formula", param.FormulaString);
			var readable = FormulaWindow.ToReadableFormula(param.FormulaString, customFields);
			formulaField.SetText(readable);
			AddMenuItem(param.FormulaString, readable);
		}

		void SaveFormula(int groupId, string formula)
		{
			DB.Call("setting.PerformanceScore.saveFormula", groupId, formula);
		}

		[Command("#context_menu > li")]
		void OnChangeFormula(Element li)
		{
			var formula = li.Attr("value");
			// The menu text is reused as the readable form, so no conversion is done here.
			var readable = li.Text;
			// The chosen formula is saved and shown on every checked row, with one saveFormula
			// call per row.
			Q("#performance_score_list").ForEach(tr =>
			{
				var forumlaField = tr.Field("score_formula");
				var groupId = tr.RecId();
				SaveFormula(groupId, formula);
				forumlaField.SetData("formula", formula);
				forumlaField.SetText(readable);
			}, "tr:checked");
		}

		List<FormulaField> GetPackagerCustomFields()
		{
			return new List<FormulaField> {
					new FormulaField{Field="goods_type_count", Name="SKU种类数"},
					new FormulaField{Field="goods_count", Name="SKU数量"},
					new FormulaField{Field = "volume", Name="体积"},
					new FormulaField{Field="weight", Name="预估重量"},
					new FormulaField{Field="receivable", Name="应收金额"},
					new FormulaField{Field="total_pack_score", Name="总积分"},
					new FormulaField{Field="box_pack_score", Name="箱装积分"},
					new FormulaField{Field = "bulk_pack_score", Name="散货积分"},
					new FormulaField{Field="post_cost", Name="预估邮资"},
					new FormulaField{Field="package_score", Name="包装积分"},
				};
		}

		List<FormulaField> GetSupplyerCustomFields()
		{
			return new List<FormulaField> {
					new FormulaField{Field="goods_type_count", Name="SKU种类数"},
					new FormulaField{Field="goods_count", Name="SKU数量"},
					new FormulaField{Field = "volume", Name="体积"},
					new FormulaField{Field="weight", Name="预估重量"}
				};
		}

		List<FormulaField> GetExaminerCustomFields()
		{
			return new List<FormulaField> {
					new FormulaField{Field="goods_type_count", Name="SKU种类数"},
					new FormulaField{Field="goods_count", Name="SKU数量"},
					new FormulaField{Field="receivable", Name="应收金额"},
					new FormulaField{Field="total_pack_score", Name="总积分"},
					new FormulaField{Field="box_pack_score", Name="箱装积分"},
					new FormulaField{Field = "bulk_pack_score", Name="散货积分"},
					new FormulaField{Field="post_cost", Name="预估邮资"},
				};
		}
	}
}
