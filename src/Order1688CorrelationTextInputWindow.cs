/*
 * Dialog that binds a purchase order to a 1688 platform order number, or removes that binding.
 * OnLoad reads the current number from args[1]. When a number exists, it relabels the OK button
 * and inserts a #btn_delete button, which is the only way OnDelete becomes reachable. OnSave
 * checks the typed number and the chosen shop's authorised account, writes both back into args[0]
 * and args[1], and calls the binding service with the purchase id from args[2]. OnDelete calls the
 * unbinding service with the same id, and both close the dialog with result 1.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control {
	/// <summary>
	/// 文本输入框（支持多行输入）
	/// </summary>
	[Window(View = "common/text_input.html", Title = "请输入...", Width = 500, Height = 200)]
	public class Order1688CorrelationTextInputWindow : TextInputWindow {
		TextInput input;
		bool isInputEmpty = true;
		protected override void OnLoad() {
			base.OnPreLoad();
			base.OnLoad();
			input = (TextInput)args[1];
			isInputEmpty=input.Value.ToString()==string.Empty?true:false;
			if (input.Value != string.Empty) {
				Q("#btn_ok").SetValue("更新匹配", true);
				Element el = new Element("btn", "解除绑定");
				el.SetAttr("id", "btn_delete", true);
				Q(".space").Insert(el, 1, true);
			} else {
				Q("#btn_ok").SetValue("确认匹配", true);
			}
		}

		/// <summary>
		/// 保存更新匹配
		/// </summary>
		[Click("#btn_ok")]
		private void OnSave() {
			Element body = Q("body");
			Element textBox = Q("[class=text]");
			Element orderNoEdit = textBox.Child(1);
			if (orderNoEdit == null || orderNoEdit.GetValue() == null || orderNoEdit.GetValue().ToString() == string.Empty) {
				Alert("平台订单号不能为空");
				return;
			}
			string shopName = Q("[class=select]").Child(1).StringValue;
			IDictionary<string, object> info = (IDictionary<string, object>)DB.Call("setting.PurchasePlatform.getAccount", shopName);
			if (info == null || info.Count == 0) {
				Alert("授权帐号,不存在或已禁用！");
				return;
			}
			string memberid = info["member_id"].ToString();
			if (memberid == null || string.IsNullOrEmpty(memberid.ToString())) {
				Alert("帐号未授权,请先授权！");
				return;
			}
			// Writing into args lets the caller read the chosen shop and order number after the
			// dialog closes.
			var shopSelect = (SelectInput)args[0];
			shopSelect.Value = shopName.ToInteger();
			var textinput = (TextInput)args[1];
			textinput.Value = orderNoEdit.GetValue().ToString();
			var deliver = (DeliverArgInput)args[2];
			var purchaseId = deliver.args["purchaseId"];
			// input was taken from args[1] in OnLoad, the same slot whose Value was just set from
			// the edit box, so the new number is what gets bound.
			DB.Call("purchase.PurchaseOrder.binding1688OrderCorrelation", shopSelect.Value, purchaseId, input.Value);
			Alert("绑定成功");
			EndDialog(1);
		}

		/// <summary>
		/// 取消绑定1688
		/// </summary>
		[Click("#btn_delete")]
		private void OnDelete() {
			if (!Confirm("是否确定取消绑定？", "云商管理系统")) return;
			var deliver = (DeliverArgInput)args[2];
			var purchaseId = deliver.args["purchaseId"];
			DB.Call("purchase.PurchaseOrder.unbind1688OrderCorrelation", purchaseId);
			Alert("解除绑定成功");
			EndDialog(1);
		}
	}
}
