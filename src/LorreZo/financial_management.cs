/*
 * Popup dialogs for the distribution finance and settings screens: payment terms for distributors,
 * a base window for recharge-order lists, provider and distributor settings, and a shop-info
 * editor. Most of the windows load the role bits into FxUtils.roleMask and check them on load
 * before doing anything else. Data goes both ways through named DB.Call procedures and reaches the
 * HTML view through Q selectors. Save handlers check the input, call the backend, then Alert and
 * EndDialog. Failures that come back as a row list are shown in an ErrorListWindow, which OnUnload
 * closes.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using LorreZo.Model;

namespace LorreZo
{

	namespace Control
	{

		/// <summary>
		/// args maps distributor ids (keys) to their display names (values). The names fill the
		/// header, and the keys are what gets saved.
		/// </summary>
		[Window(View = "fenxiao/provider/finance/fenxiao_payment_days_strategy.html", Title = "账期设置", Style = Style.WS_POPUPWINDOW, Width = 400, Height = 300, ExStyle = ExStyle.WS_EX_DLGMODALFRAME)]
		public class PaymentDaysStrategyWindow : BaseWindow<Dictionary<string, string>>
		{
			public PaymentDaysStrategyWindow () : base () {}

			/// <summary>
			/// Holds the error list dialog opened by a failed save, so that OnUnload can close it
			/// along with this window.
			/// </summary>
			private ErrorListWindow errorWin;

			protected override void OnLoad ()
			{
				//检查授权
				FxUtils.loadRoleMask ();

				// An AlertException here ends the load, so the selects below are never built when
				// the provider bit is missing.
				if ((FxUtils.roleMask & FxConst.PROVIDER) == 0) {
					throw new AlertException ("未开通供销商模块");
				}

				// Every name is followed by "；", so the names A and B give "A；B；". An empty args
				// shows the label for all distributors instead.
				Dictionary<string, string>.ValueCollection values = args.Values;
				StringBuilder sb = new StringBuilder ();
				if (values.Count > 0) {
					foreach (var item in values) {
						sb.Append (item + "；");
					}
				}else {
					sb.Append ("全部分销商");
				}
				Q ("[field=fenxiao_nick_name]").SetText (sb, true);


				// Both option groups are emptied and rebuilt on each load, so stale options from
				// the view never stay.
				Element chanrge_select = Q ("[field=charge_off_day] > popup > optgroup");
				Element repayment_select = Q ("[field=repayment_delay_day]  > popup > optgroup");

				chanrge_select.Clear (true);
				repayment_select.Clear (true);

				// The charge-off day offers 1..28. The repayment delay also gets a leading 0
				// before the loop, so it offers 0..28: 29 options against 28.
				int days_no = 28;
				Element option_template = new Element ("option", null);
				Element option_0 = option_template.Clone ();
				option_0.SetText (0, true).SetAttr ("value", 0, true).AppendTo (repayment_select, true);
				for (int i = 1; i <= days_no; i++)
				{
					Element option1 = option_template.Clone ();
					option1.SetText (i, true).SetAttr ("value", i, true).AppendTo (chanrge_select, true);
					Element option2 = option_template.Clone ();
					option2.SetText (i, true).SetAttr ("value", i, true).AppendTo (repayment_select, true);
				}

				// Update is called once, after all the appends, to refresh both selects.
				chanrge_select.Update (true);
				repayment_select.Update (true);



				Dictionary<string, string>.KeyCollection keys = args.Keys;
				// Stored terms are loaded only when exactly one id is passed. The loop just picks
				// up that single key. With none or several ids, the selects keep their default.
				if (keys.Count == 1) {
					string sp_id = string.Empty;
					foreach (KeyValuePair<string, string> item in args) {
						sp_id = item.Key.ToString ();
					}

					// The procedure returns a JSON string. A null or empty result means nothing is
					// stored, and both fields stay unset.
					string result = (string)DB.Call ("fenxiao.finance.AccountRecharge.creditTermView", sp_id);
					if (!string.IsNullOrEmpty (result)) {
						IDictionary dic = (IDictionary)fastJSON.JSON.Parse (result);
						var charge_off_day = dic ["charge_off_day"];
						var repayment_delay_day = dic ["repayment_delay_day"];


						Q ("[field=charge_off_day]").SetValue (charge_off_day, true);
						Q ("[field=repayment_delay_day]").SetValue (repayment_delay_day, true);
					}
				}
			}

			protected override void OnUnload () {
				if (errorWin != null) {
					errorWin.EndDialog ();
				}
			}

			[Click ("#btn_save")]
			private void OnClickSave ()
			{
				var charge_off_day = Q ("[field=charge_off_day]").Value;
				var repayment_delay_day = Q ("[field=repayment_delay_day]").Value;

				// A null Value means no option was chosen. Either missing field stops the save
				// before any backend call.
				if (charge_off_day == null) {
					Alert("请设置出账日");
					return;
				}

				if (repayment_delay_day == null) {
					Alert("请设置还款日");
					return;
				}

				// All selected ids are sent in one call. A non-empty error list keeps this dialog
				// open behind the error window. A null or empty list counts as success and closes
				// with result 1.
				IList errors = (IList)DB.Call("fenxiao.finance.AccountRecharge.creditTermCreat", args.Keys, charge_off_day, repayment_delay_day);
				if (null != errors && errors.Count > 0) {
					errorWin = ErrorListWindow.Show (this,new ErrorListParams() {
						Title = "问题分销商列表",
						Head = new CommonUtil.TupleList() {
							{ "nick_name", "分销商名称" },
							{ "term_msg", "错误原因" }
						},
						RowTemplate = "#fenxiao_term_temp",
						Rows = errors
					});
				} else {
					Alert("保存成功");
					EndDialog(1);
				}
			}
		}//end of PaymentDaysStrategyWindow




		/// <summary>
		/// Subclasses supply the view and may set orderStatusToHandle. BatchProcess is their shared
		/// entry point for batch actions on the selected orders.
		/// </summary>
		public abstract class RechargeBaseOrderWindow : BaseWindow<int>
		{
			protected RechargeBaseOrderWindow() :base () {}

			/// <summary>
			/// When non-zero, this is the default status filter. It is used only if the query bar
			/// did not already give a status.
			/// </summary>
			public int orderStatusToHandle = 0;


			private ErrorListWindow errorWin;

			protected override void OnLoad() {
				// The log grid is attached to its procedure first. Then an immediate search fills
				// the order list.
				Q("#flow_order_log_list").Xcall("attach", "fenxiao.finance.AccountRecharge.getLog");
				OnClickSearch();
			}

			protected override void OnUnload()
			{
				if (errorWin != null)
				{
					errorWin.EndDialog();
				}
			}


			[Click("#btn_search")]
			protected void OnClickSearch() {
				var queryParams = this.ToQueryParam(".flat_bar", "[qp]");
				if (orderStatusToHandle != 0 && !queryParams.ContainsKey("status"))
				{
					queryParams.Add("status", orderStatusToHandle);
				}
				// The typed nickname is replaced by the value stored as fenxiao_nick_name on the
				// caption, or an empty string when none is stored.
				if (queryParams.ContainsKey("fenxiao_nick_name"))
				{
					var id_name = Q("[qp=fenxiao_nick_name] > caption").GetData("fenxiao_nick_name", string.Empty);
					queryParams["fenxiao_nick_name"] = id_name;
				}
				Q ("#flow_order_list").DbPageBind ("fenxiao.finance.AccountRecharge.query", queryParams);
			}

			/// <summary>
			/// sql names the procedure that gets the selected row ids. A non-empty tip is asked as
			/// a confirmation first. error is used as the title of the error window.
			/// </summary>
			public void BatchProcess (string sql, string tip, string error)
			{
				var cids = Q ("#flow_order_list").SelectedRowsId (false);
				if (cids.Count == 0) {
					Alert("请选择申请单！");
					return;
				}

				if (!string.IsNullOrEmpty(tip)) {
					if(!Confirm(tip)){
						return;
					}
				}

				IList errors;
				errors = (IList)DB.Call (sql, cids);
				if (errors.Count > 0) {
					errorWin = ErrorListWindow.Show (this,new ErrorListParams() {
						Title = error,
						Key   = "order_id",
						Head = new CommonUtil.TupleList() {
							{ "order_no" , "充值单号" },
							{ "error", "错误原因" }
						},
						Rows = errors
					});
				}

				// Both lists are refreshed whether or not errors came back, so rows that succeeded
				// show their new state.
				Q ("#flow_order_list").DbRefresh ();
				Q ("#flow_order_log_list").DbRefresh ();
			}


			[ClickTR("#flow_order_list")]
			[Expanded("#bottom_tabs")]
			void OnSelectOrder () {
				// The result is null when no row is checked, and then the tabs are not rebound.
				var tr = Q ("#flow_order_list > tr:checked");
				if (tr == null) {
					return;
				}
				// BindTab calls OnBindTab for the tabs, passing the record id of the checked row.
				this.BindTab ("#bottom_tabs", new Action<string, Element, int> (OnBindTab), tr.RecId ());
			}

			void OnBindTab (string name, Element el, int rechargeId  ) {
				// Only the log tab is handled. Other tab names bind nothing.
				switch (name) {
				case "flow_order_log":
					el.Q ("#flow_order_log_list").DbBind ("fenxiao.finance.AccountRecharge.getLog" ,rechargeId );
					break;
				}
			}


		}//end of RechargeBaseOrderWindow






		/// <summary>
		/// (供销商）配置
		/// </summary>
		[Window(View = "fenxiao/provider/account/fenxiao_config.html", Title = "分销-基本设置", Style = Style.WS_POPUPWINDOW, Width = 800, Height = 790, ExStyle = ExStyle.WS_EX_DLGMODALFRAME)]
		internal class FenxiaoSettingWindow : SimpleConfigWindow {

			/// <summary>
			/// 服务码
			/// </summary>
			string serviceCode = string.Empty;

			public FenxiaoSettingWindow () : base () {}

			protected override void OnLoad () {

				// With no nickNo, the company profile must be filled in first. Result 1 with a
				// nickNo now set grants the provider role. Any other result closes this window.
				FxUtils.loadRole ();
				if (FxUtils.nickNo.Length == 0) {
					int r = this.DoModal<CompanyEditWindow, int> (null, 1);
					if (r == 1) {
						if (FxUtils.nickNo.Length > 0) {
							FxUtils.addRole (FxConst.PROVIDER);
						} else {
							throw new AlertException ("请重新填写个人资料,个人资料保存失败");

						}

					} else {
						EndDialog ();
						return;
					}
				}

				// Without the provider bit, the user is asked to enable it. The mask is checked
				// again after addRole, and the service code is fetched only once the bit is really
				// set.
				if ((FxUtils.roleMask & FxConst.PROVIDER) == 0) {
					if (!Confirm ("是否开通我是供销商功能模块？")) {
						EndDialog ();
						return;
					}

					FxUtils.addRole (FxConst.PROVIDER);
					if ((FxUtils.roleMask & FxConst.PROVIDER) != 0) {
						serviceCode = DB.Call ("fenxiao.account.Account.getServiceCode").ToString ();

						Q ("[field='fx_service_code']").SetValue (serviceCode, true);

					} else {
						throw new AlertException ("没有开通我是供销商功能模块，请重进开通");
					}

				} else {
					serviceCode = DB.Call ("fenxiao.account.Account.getServiceCode").ToString ();
					Q ("[field='fx_service_code']").SetValue (serviceCode, true);
				}

				// Reached only when no early return or exception has ended the load.
				base.OnLoad ();
			}

			[Click ("#btn_fenxiao_code")]
			private void btnFenxiaoCode () {
				// Asks the backend for a new code and shows it in the field.
				var serviceCode = DB.Call ("fenxiao.account.Account.generateServiceCode").ToString ();
				Q ("[field='fx_service_code']").SetValue (serviceCode, true);
			}

			[Click ("#gx_logistics_fee_recompute")]
			private void btnRecomputeFee () {
				bool comp_fee = Q ("#gx_logistics_fee_recompute").GetValue ().ToBool ();
				if (comp_fee) {
					Alert ("如需发货后重算邮费必须设置分销物流资费模板，当没有设置订单对应的分销物流资费模板时，将仍会将推送时的邮费作为重算邮费，不进行调整");
				}
			}

			[MouseClick ("#btn_logistics_fee")]
			private void OnClickInterfereCode(Element e){
				// Clears this flag before the fee window opens. After that modal closes, the save
				// button's disabled state is cleared.
				LDB.Cfg.Set ("display_fenxiao_logisticsfee_new_switch_old",false);
				this.DoModal<FenxiaoLogisticsFeeNewWindow, object> ();
				Q ("#btn_save").SetState (0, STATE_DISABLED,true);
			}

			[ButtonStateChanged ("#fx_logistics_fee_by_fx")]
			private void OnCheckLogisticsByFx(Element e){
				bool fee_by_fx = e.BoolValue;

				// Declining puts the checkbox back to its value before the click.
				if (!Confirm ("将清除原有的设置，确定改变物流资费模式吗？")) {
					Q ("#fx_logistics_fee_by_fx").SetValue (!fee_by_fx, true);
					return;
				}
			}

			[Click ("#btn_save")]
			private void btnSave () {
				// 最终是否保存的标识
				bool is_save = true;
				// First pass over the changed keyed elements. A change to fx_logistics_fee_by_fx
				// needs two confirmations and ImplementChecklWindow returning 1. Any refusal
				// clears isCheck, and the save stops before any setConfig call. A return inside
				// the lambda only ends that element's callback.
				bool isCheck = true;
				ForEach ((element) => {
					var key = element.Attr ("key");
					if (key.Equals ("fx_logistics_fee_by_fx")) {
						if (!Confirm ("改变匹配模式将清除原有的分销物流资费设置，确定改变物流匹配模式吗？")) {
							isCheck = false;
							return;
						}
						if (!Confirm ("改变匹配模式将清除原有的分销物流资费设置，请再次确认！")) {
							isCheck = false;
							return;
						}

						// 看是否弹出确认窗口
						var logistics_type = this.DoModal<ImplementChecklWindow, bool> ();
						if (1 != logistics_type) {
							isCheck = false;
							return;
						}
						// This flag is written during the check pass, before the other keys are
						// saved.
						LDB.Cfg.Set ("fenxiao_logistics_match_fee_ui_new", 1);
						return;
					}
				}, "[key][changed]");
				if (!isCheck) {
					return;
				}

				// 1.获取填写的信息
				ForEach ((element) => {
					var key = element.Attr ("key");
					var val = element.GetValue ();
					DB.Call ("fenxiao.account.Account.setConfig", key, val);
					is_save = true;
				}, "[key][changed]");

				Alert ("保存成功");

				if (!is_save) {
					return;
				}

				EndDialog ();

			}//end of  btnSave


		}//end of FenxiaoSettingWindow 


		[Window(View = "fenxiao/fenxiao/account/fenxiao_config.html", Title = "我是分销商-基本设置", Style = Style.WS_POPUPWINDOW, Width = 900, Height = 600, ExStyle = ExStyle.WS_EX_DLGMODALFRAME)]
		internal class FenxiaoFxSettingWindow : SimpleConfigWindow {
			public FenxiaoFxSettingWindow () : base () {}
			protected override void OnLoad () {

				FxUtils.loadRole ();

				if ((FxUtils.roleMask & FxConst.DISTRIBUTION) == 0) {
					Alert ("未开通分销模块");
					EndDialog ();
					return;
				}

				// Uses the same rule as btnCheckBoxChange: a positive stored flag makes the warn
				// price editable when the window opens.
				int is_warn = DB.Cfg.Get ("fx_is_warn_state", 0);
				if(is_warn > 0){
					Q ("[key='fx_warn_price']").RemoveAttr ("readonly",true).SetState (0, STATE_DISABLED, true);
				}

				base.OnLoad ();

			}

			[Click ("#btn_save")]
			private void btnSave () {
				// All changed values go to the backend in one call. Two elements with the same key
				// attribute would make Add throw.
				Dictionary<string, object> setVal = new Dictionary<string, object> ();
				ForEach ((element) => {
					var key = element.Attr ("key");
					var val = GetValueForSave (element, key);
					setVal.Add (key, val);
				}, "[key][changed]");
				DB.Call ("fenxiao.account.Account.setFxConfig",setVal);
				Alert ("保存成功");
				EndDialog ();

			}//end of  btnSave


			[Click("[key='fx_is_warn_state']")]
			void btnCheckBoxChange(Element e){
				// A value of 1 makes the price field editable. Any other value sets it readonly
				// and disabled.
				int v = e.IntegerValue;
				if(v == 1){
					Q ("[key='fx_warn_price']").RemoveAttr ("readonly",true).SetState (0, STATE_DISABLED, true);
				} else {
					Q ("[key='fx_warn_price']").SetAttr("readonly",string.Empty,true).SetState(STATE_DISABLED,0,true);
				}
			}
		}//end of FenxiaoFxSettingWindow 





		/// <summary>
		/// (分销商）设置店铺信息
		/// </summary>
		[Window(View = "fenxiao/fenxiao_base_info_edit.html", Title = "请维护...", Style = Style.WS_POPUPWINDOW, Width = 500, Height = 230, ExStyle = ExStyle.WS_EX_DLGMODALFRAME)]
		internal class FenxiaoSetBaseInfoWindow : BaseWindow<int> {
			public FenxiaoSetBaseInfoWindow () : base () {}

			protected override void OnLoad () {

				FxUtils.loadRoleMask ();

				if ((FxUtils.roleMask & FxConst.PROVIDER) == 0) {
					EndDialog ();
				}

				// The merchant record is bound into the form as it comes from the backend.
				IDictionary<string, object> r_data = (IDictionary<string, object>)DB.Call ("fenxiao.account.Account.queryBusinessMerchant");
				Q ("#detail_info").Bind (r_data);
			}

			[Click ("#btn_save")]
			private void OnClickBtnSave () {
				if (!Validate ())
					return;
				// The category limit comes from config with a default of 3. With that default,
				// choosing 4 categories is rejected and choosing 0 is rejected too.
				int max_num = DB.Cfg.Get ("fx_base_category_max_count", 3);

				// Fields marked not_update or not_insert are left out of the saved inputs.
				Dictionary<string, object> inputs = Q ("#detail_info").Inputs ("[field]:not([not_update]):not([not_insert])");

				int[] category_ids = (int[])inputs ["category_id"];
				if (category_ids == null || category_ids.Length == 0) {
					Alert ("主营类名不允许为空");
					return;
				}
				if (category_ids != null && category_ids.Length > max_num) {
					Alert ("主营类名最多选" + max_num + "项");
					return;
				}

				DB.Call ("fenxiao.account.Account.setBusinessMerchant", inputs);
				Alert ("保存成功");
				EndDialog ();
			}
		}//end of FenxiaoSetBaseInfoWindow





	}//end of Control


}//end of LorreZo
