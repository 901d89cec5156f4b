/*
 * Provides the modal form for creating or editing one daily payment record, where args is the
 * record id and 0 means a new record. OnLoad fills the two linked project selects and binds the
 * form, and OnChgMainProject keeps the second-level list in step with the first. OnSave checks the
 * form, calls savePayment, then closes the dialog with OK so the list window can refresh.
 */
using System;
using System.Media;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using LorreZo.Control;
using fastJSON;
using CommonUtil;

namespace LorreZo.Control
{
	[Window(View = ("finance/profit/daily_payment_edit.html"), Title = "新建记账", Width = 360,Height = 400,Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX)]
	class DailyPaymentEditWindow : BaseWindow<int>
	{
		protected override void OnLoad ()
		{
			//单子修改
			if(args > 0)
			{
				Row paymentInfo = DB.Row ("finance.DailyPayment.get", args);
				// A record with status 1 is read-only: the whole form is disabled and the save
				// button hidden.
				if (paymentInfo ["status"].Equals (1)) {
					Q ("#daily_payment").SetState (ElementState.STATE_DISABLED, 0, true);
					Q ("#btn_save").SetStyleAttr ("display", "none");
				}
				// The parent project is set first so that OnChgMainProject, called directly below,
				// can load the matching sub-project options before the form is bound.
				Q ("#project_name").SetValue (paymentInfo ["parent_id"]);
				Q ("#sub_project_name").SetValue (paymentInfo ["profit_project_id"]);
				OnChgMainProject ();
				Q ("#daily_payment").Bind (paymentInfo, "rec_id");
				SetTitle ("修改记账");
			}
		}
		[SelectChanged("#project_name")]
		void OnChgMainProject()
		{
			int parentId = ElementExtension.Field (this, "parent_id").IntegerValue;
			//清空二级
			if (parentId == 0) {
				// With no parent chosen, every sub-project option except value 0 is destroyed and
				// the select is reset to 0.
				Q ("#sub_project_name").A (":root option:not([value='0'])").ForEach ((o) => o.Destroy (true, true));
				Q ("#sub_project_name").SetValue (0, true);
			} else
				//绑定二级科目
				Q("#sub_project_name").Xcall ("bind_select", "finance.ProfitProject.getProjectsAdapter",parentId);
		}
		[Click("#btn_save")]
		void OnSave ()
		{
			var pay = Q ("#daily_payment").Inputs ("[field]:not([not_update]):not([not_insert])");
			// An unset time comes back as the all-zero timestamp string, so that value counts as
			// missing.
			if (pay ["pay_time"].ToString ().Equals ("0000-00-00 00:00:00")) {
				Alert ("收付时间不能为空!");
				return;
			}
			if (pay ["profit_project_id"].ToInteger ().Equals (0)) {
				Alert ("请选择项目!");
				return;
			}
			//修改单
			if (args > 0) {
				pay ["rec_id"] = args;
				DB.Call ("finance.DailyPayment.savePayment", pay, true);
				Alert ("修改成功");
			} else {
				pay ["rec_id"] = 0;
				DB.Call ("finance.DailyPayment.savePayment", pay, false);
				Alert ("保存成功");
			}
			EndDialog ((int)DialogResult.OK);

		}

	}
}
