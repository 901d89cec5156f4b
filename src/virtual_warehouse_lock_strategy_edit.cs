/*
 * Edits a virtual warehouse lock strategy: a header form plus a goods table in which each row
 * holds a spec, a main warehouse id and a lock quantity. args is the strategy id, with 0 meaning
 * new. Goods come from the spec selector, the suite selector or an import, and all of them go
 * through AddSpec or NewAddSpec. These clone a template row, or add the quantity to an existing
 * row with the same spec and warehouse. fromWarehouseId and mainWarehouseIdList are set by
 * FromWarehouseIdChange and are needed before adding goods or saving. SaveOrder sends the kept
 * rows as details and the soft-deleted rows as ids to remove.
 */
using System;
using System.Linq;
using System.Media;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;
using LorreZo.Control;
using fastJSON;
using CommonUtil;

namespace LorreZo.Control
{
	[Window(View = "setting/strategy/virtual_warehouse_lock_strategy_edit.html", Title = "虚拟仓锁定策略编辑", Width = 1200, Height = 800, Style = Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_CLIPCHILDREN | Style.WS_TABSTOP)]
	internal class VirtualWarehouseLockStrategyEditWindow : BaseWindow<int>
	{
		/// <summary>
		/// Holds the error list opened when an import has failed rows.
		/// </summary>
		private ErrorListWindow errorWin;

		/// <summary>
		/// Template row from #goods_list_new; every new goods row is a clone of it.
		/// </summary>
		private Element goodsTemp;
		private Element goodsList;

		/// <summary>
		/// Main warehouse ids linked to the selected virtual warehouse, loaded by
		/// FromWarehouseIdChange; ChoisMainWarehouse picks from this list.
		/// </summary>
		List<object> mainWarehouseIdList;
		/// <summary>
		/// Selected virtual warehouse id, refreshed by FromWarehouseIdChange and required by add,
		/// import and save.
		/// </summary>
		int fromWarehouseId;
		/// <summary>
		/// Main warehouse chosen by ChoisMainWarehouse; AddSpec uses it when no per-row warehouse
		/// list is given.
		/// </summary>
		int mainWarehouseId;

		protected override void OnLoad ()
		{
			goodsTemp = Q("#goods_list_new > tr");
			goodsList = Q("#goods_list");

			if (args != 0)
			{
				//绑定策略的字段
				IList info = (IList)DB.Call("setting.strategy.VirtualWarehouse.getLockStrategy", args);
				// The first row of the result holds the header fields of the strategy.
				IDictionary<string, object> formInfo = (IDictionary<string, object>)info [0];
				Q("#strategy_configure").Bind(formInfo, "rule_name", "virtual_warehouse_id", "start_time", "end_time", "remark", "stop_free");
				goodsList.DbBind("setting.strategy.VirtualWarehouse.getLockStrategyDetail", args);
				// Called directly so that fromWarehouseId and the main warehouse list match the
				// loaded strategy.
				FromWarehouseIdChange();
				// Any rule_status other than 0 locks the virtual warehouse and the start time;
				// status 2 also locks the end time and stop_free.
				if (formInfo ["rule_status"].ToInteger () != 0) {
					Q ("#virtual_warehouse_id").SetState (ElementState.STATE_DISABLED, 0, true);
					Q ("#start_time").SetState (ElementState.STATE_DISABLED, 0, true);
					if(formInfo ["rule_status"].ToInteger () == 2){
						Q ("#end_time").SetState (ElementState.STATE_DISABLED, 0, true);
						Q ("#stop_free").SetState (ElementState.STATE_DISABLED, 0, true);
					}
				}
			}
		}

		#region 添加商品
		/// <summary>
		/// 选择商品规格点击添加按钮
		/// </summary>
		[Click("#btn_add_spec")]
		void OnClickAddSpec ()
		{
			// In select mode 2 the user must first settle on a main warehouse, which is passed to
			// the selector. In other modes only a virtual warehouse is required and WarehouseId is
			// sent as 0.
			if (LDB.Cfg.Get("virtual_order_create_select_mode", 0) == 2) {
				if (!ChoisMainWarehouse()) {
					return;
				}
			} else {
				//选择货品后根据虚仓带出实体仓
				fromWarehouseId = Q ("#virtual_warehouse_id").IntegerValue;
				if (fromWarehouseId == 0) {
					Alert ("请选择虚拟仓库!");
					return;
				}
			}

			VirtualGoodsSpecSelectParams p = new VirtualGoodsSpecSelectParams {
				Multiple = true,
				virtualWarehouseId = fromWarehouseId,
				WithNumber = true,
				//需要传主仓id
				WarehouseId = LDB.Cfg.Get("virtual_order_create_select_mode", 0) == 2 ? mainWarehouseId : 0
			};
			if (DoModal<VirtualGoodsSpecSelectWindow, VirtualGoodsSpecSelectParams>(null, p) != IDOK)
				return;
			List<int> SpecIds = p.SpecIds;
			List<decimal> Numbers = p.Numbers;
			List<bool> Defects = p.Defects;
			// Each entry in p.Details supplies its own spec_id and warehouse_id, paired by index
			// with p.Numbers.
			NewAddSpec (p.Details, Numbers);
		}

		void addSpecList (IList specIdList)
		{
			IList specList = (IList)DB.Call ("setting.strategy.VirtualWarehouse.getGoodsList", specIdList);
			IList checkIdList = new ArrayList ();
			IDictionary<string, object> specInfos = new Dictionary<string, object> ();
			for (var n = 0; n < specIdList.Count; n++) {
				for (int m = 0; m < specList.Count; m++) {
					var specInfo = (IDictionary<string, object>)specList [m];
					if (specInfo ["spec_id"].ToInteger ().Equals (specIdList [n].ToInteger ())) {
						specInfos = specInfo;
					}
				}
				if (checkIdList != null && checkIdList.Count > 0) {
					for (int j = 0; j < checkIdList.Count; j++) {
						var check = (IDictionary<string, object>)checkIdList [j];
						if (check ["spec_id"].ToInteger ().Equals (specIdList [n].ToInteger ())) {
							Element goodsInfo = goodsTemp.Clone ();
							goodsInfo.AppendTo (goodsList, false).Bind (specInfos, string.Empty, "setting.strategy.VirtualWarehouse.getGoodsList").SetAttr ("data-spec_id", specIdList [n]).SetAttr ("data-rec_id", 0).SetAttr ("new", 1);
							goodsInfo.Field ("warehouse_id").SetValue (check ["order_id"]);
						}
					}
				} else {
					Element goodsInfo = goodsTemp.Clone ();
					goodsInfo.AppendTo (goodsList, false).Bind (specInfos, string.Empty, "setting.strategy.VirtualWarehouse.getGoodsList").SetAttr ("data-spec_id", specIdList [n]).SetAttr ("data-rec_id", 0).SetAttr ("new", 1);
				}
			}
		}
		[Click("#show_pic")]
		void OnClickTarget (Element e)
		{
			// When the checkbox is checked, nopic is removed from body; when unchecked, nopic is
			// set on body.
			bool fix = e.BoolValue;
			if (!fix) {
				Q ("body").SetAttr ("nopic", true);
			} else {
				Q ("body").RemoveAttr ("nopic");
			}
		}
			
		/// <summary>
		/// 删除商品
		/// </summary>
		[Click("#btn_del_spec")]
		void OnClickDelSpec ()
		{
			delete(goodsList);
		}

		/// <summary>
		/// Rows that are already saved (rec id not 0) are only marked deleted and unchecked, so
		/// SaveOrder can send their ids for removal. Rows never saved are flagged delayDeleted and
		/// destroyed right after, and fix_seq then renumbers the table.
		/// </summary>
		public void delete(Element list){
			var e = list;
			var tr = e.Q ("tr:checked");
			if (tr == null) {
				Alert ("请选择要删除的记录");
				return;
			}
			if (!Confirm ("确定从列表中删除?"))
				return;
			e.ForEach ((checkedTr) => {
				if (checkedTr.RecId () != 0)
					checkedTr.SetAttr ("deleted", string.Empty).SetState (0, ElementState.STATE_CHECKED);
				else
					checkedTr.SetAttr ("delayDeleted", 1);
				// Clearing these markers keeps a removed row from still counting as new or
				// changed.
				checkedTr.RemoveAttr ("changed").RemoveAttr ("new");
			}, "tr:not(.header):checked");
			e.A (":root>tr[delayDeleted]").ForEach ((o) => {
				o.Destroy ();
			});
			e.Update ().Xcall ("fix_seq");
		}
		#endregion

		#region 导入数据
		[Click("[import_code=virtual_warehouse_lock_strategy_goods] button")]
		void OnImportData (Element btn)
		{
			// An import needs a virtual warehouse, because it is passed to the import query.
			if (fromWarehouseId == 0)
			{
				Alert ("请选择出库仓库");
				return;
			}
			RowSet rs = Q ("[import_code=virtual_warehouse_lock_strategy_goods]").importQuery ("setting.strategy.VirtualWarehouse.importStrategyDetailGoods", fromWarehouseId);
			if (rs == null)
				return;
			
			List<int> specIds = new List<int> ();
			List<decimal> numArr = new List<decimal> ();
			List<Dictionary<string,object>> errors = new List<Dictionary<string, object>> ();
			List<int> mainWarehouseIdArr = new List<int>();
			// Rows with an empty error_msg are passed to AddSpec as spec, quantity and per-row
			// warehouse; the rest go to the error window. For example, with 3 imported rows of
			// which 1 has an error, AddSpec gets 2 entries, the window lists 1, and no completion
			// alert is shown.
			foreach (Row row in rs) {
				string err = row ["error_msg"].ToString ();
				if (string.IsNullOrEmpty (err)) {
					specIds.Add (row ["spec_id"].ToInteger ());
					numArr.Add (row ["num"].ToDecimal (0));
					mainWarehouseIdArr.Add (row ["warehouse_id"].ToInteger ());
				} else {
					Dictionary<string, object> error = new Dictionary<string, object> ();
					error.Add ("spec_id", row.GetValue ("spec_id", 0).ToInteger ());
					error.Add ("spec_no", row.GetValue ("spec_no", String.Empty).ToString ());
					error.Add ("error_msg", err);
					errors.Add (error);
				}
			}
			if (specIds.Count > 0)
				AddSpec (specIds, numArr, mainWarehouseIdArr);
			if (errors.Count > 0)
				errorWin = ErrorListWindow.Show (this, new ErrorListParams () {Title = "导入失败", Head = new TupleList () {	{ "spec_no", "商家编码" },{ "error_msg", "错误原因" }}, Rows = errors });
			else
				Alert ("导入完成");
		}
		#endregion 导入数据
		#region 确认
		[Click("#btn_save_submit")]
		void OnClickSaveSubmit ()
		{
			// Save-and-submit and plain save differ only in the submit flag; each closes with 1
			// when saving succeeds.
			if (SaveOrder (true))
				EndDialog (1);
		}
		[Click("#btn_save")]
		void OnClickSave ()
		{
			if (SaveOrder (false))
				EndDialog (1);
		}

		bool SaveOrder (bool submit)
		{
			if (!Validate ()) {
				return false;
			}
			if (fromWarehouseId == 0)
			{
				Alert ("请指定仓库");
				return false;
			}

			var startTime = Q ("#start_time").Value;
			var endTime = Q ("#end_time").Value;

			var ruleName = Q ("#rule_name").StringValue;

			// A null value means the time field was left empty.
			if (startTime == null) {
				Alert ("请填写预计启用时间");
				return false;
			}
			if (endTime == null) {
				Alert ("请填写预计停用时间");
				return false;
			}
			List<VirtualWarehouseLockStrategyDetailParams> details = new List<VirtualWarehouseLockStrategyDetailParams> ();
			List<int> delDetails = new List<int> ();
			var rows = Q("#goods_list").Rows();
			int count = 0;
			foreach (Element goods in rows) {
				count++;
				if (count - 1 == rows.Count()) {
					break;
				}
				// Rows marked deleted contribute only their rec id; every other row becomes a
				// detail with integer lock quantity and its data-warehouse_id, defaulting to 0.
				if (!goods.AttrExists ("deleted")) {
					var detail = new VirtualWarehouseLockStrategyDetailParams {
						specId = goods.Field ("spec_id").IntegerValue,
						lockNum = goods.Field ("num").IntegerValue,
						warehouseId = goods.GetData ("warehouse_id", 0)
					};
					details.Add (detail);
				} else {
					delDetails.Add (goods.RecId ());
				}
			}
			string remark = Q ("#remark").StringValue;
			bool freeStop = Q ("#stop_free").BoolValue;

			// A single call covers both insert (args 0) and update, and carries the removed ids,
			// the submit flag and stop_free.
			DB.Call ("setting.strategy.VirtualWarehouse.lockStrategyInsertAndUpdate", args, fromWarehouseId, ruleName, details, delDetails, startTime, endTime, remark, submit, freeStop);
			return true;
		}
		#endregion

		[Click("#btn_cancel")]
		void OnClickCancel ()
		{
			EndDialog (1);
		}

		/// <summary>
		/// An empty list means no virtual warehouse has been chosen. With exactly one entry, that
		/// warehouse is used after the checkWarehouseRight call. With several entries, a dialog
		/// offers a select limited to that list, and cancelling it returns false.
		/// </summary>
		bool ChoisMainWarehouse(){
			if (mainWarehouseIdList == null || mainWarehouseIdList.Count == 0) {
				Alert ("请选择虚拟仓库!");
				return false;
			}
			if (mainWarehouseIdList.Count == 1) {
				mainWarehouseId = mainWarehouseIdList [0].ToInteger ();
				//检查选择的主仓和当前用户是否有权限
				DB.Call ("setting.strategy.VirtualWarehouse.checkWarehouseRight", mainWarehouseId, false);
			} else {
				SelectInput selectField = new SelectInput {
					Title = "选择需要添加货品的实体仓:",
					BindSQL = "setting.Warehouse.getWarehouseColumnList",
					BindArgs = new object[] { mainWarehouseIdList }

				};
				if (DoModal<WarehouseTextInputWindow, InputField[]>(null, new InputField[] { selectField }) != IDOK) {
					return false;
				}
				mainWarehouseId = selectField.Value;
			}
			return true;
		}



		#region 组合装
		/// <summary>
		/// Each suite is expanded into its component specs, and each component quantity is
		/// multiplied by the suite count. For example, a component of 2 in a suite added 3 times
		/// gives 6. The components are then added through AddSpec under mainWarehouseId.
		/// </summary>
		void AddSuite (List<GoodsSuiteBriefInfo> suiteInfoList, List<decimal> numberList)
		{
			var infoCount = suiteInfoList.Count;
			//多选添加组合装
			for (var i = 0; i < infoCount; i++) {
				var suiteId = suiteInfoList [i].SuiteId;
				List<int> specIds = new List<int> ();
				List<decimal> nums = new List<decimal> ();
				List<bool> defects = new List<bool> ();
				if (suiteId > 0) {
					RowSet r = DB.Rows ("goods.Suite.getSuiteSimpleDetailAdapter", suiteId);
					foreach (Row row in r) {
						specIds.Add ((int)row ["spec_id"]);
						nums.Add (row ["num"].ToDecimal (0) * numberList [i]);
						defects.Add (false);
					}
					AddSpec (specIds, nums);
				} else if (infoCount == 1) {
					//单个选择添加组合装没选组合装时 （多选没选时直接过滤）
					Alert ("请选择组合装");
					return;
				}
			}
		}
		#endregion

		#region 根据实体仓或者商品规格序列查询库存
		[SelectChanged("#virtual_warehouse_id")]
		void FromWarehouseIdChange ()
		{
			// The main warehouse list is refetched only for a non-zero id, so clearing the select
			// leaves the previous list in place.
			fromWarehouseId = Q ("#virtual_warehouse_id").IntegerValue;
			if (fromWarehouseId != 0) {
				mainWarehouseIdList = (List<object>)DB.Call ("setting.strategy.VirtualWarehouse.getMainWarehouseId", fromWarehouseId);
			}
		}

		/// <summary>
		/// Each spec is looked up by spec id and warehouse. On a match, the deleted marker is
		/// cleared and the quantity added, so 5 existing plus 3 gives 8, passed through ToGoodsNum.
		/// Otherwise a new row is built from the stock info query. If that query returns null,
		/// nothing is added for that spec. The warehouse is taken per entry from mainWarehouseIdArr
		/// when given, otherwise from mainWarehouseId.
		/// </summary>
		void AddSpec (List<int> specIds, List<decimal> numArr, List<int> mainWarehouseIdArr = null)
		{
			Element goodsTmp = goodsTemp;
			//主仓id
			var type = mainWarehouseId;
			for (int i = 0; i < specIds.Count; i++) {
				int specId = specIds [i];
				int recc = 0;
				type = mainWarehouseIdArr == null ? type : mainWarehouseIdArr [i];
				Element tr = Q (string.Format ("#goods_list > tr[data-spec_id={0}][data-warehouse_id={1}]", specId, type));
				if (tr == null) {
					Row row = DB.Row ("setting.strategy.VirtualWarehouse.getStockSpecInfoAdapter", type, fromWarehouseId, specId, recc);
					if (row != null) {
						Element newTr = goodsTmp.Clone ();
						newTr.AppendTo (Q ("#goods_list"), true).Bind (row, string.Empty, "setting.strategy.VirtualWarehouse.getStockSpecInfoAdapter").SetAttr ("changed", "1").SetAttr ("new", 1);
						newTr.Field ("num").SetValue (ModelUtils.ToGoodsNum (numArr [i]));
					}
				} else {
					tr.RemoveAttr ("deleted");
					var e = tr.Field ("num");
					decimal newNum = new decimal (0);
					newNum += e.DecimalValue;
					newNum += numArr [i];
					e.SetValue (ModelUtils.ToGoodsNum (newNum));
				}
			}
		}

		/// <summary>
		/// Same merge-or-append logic as AddSpec, but the warehouse comes from each detail
		/// dictionary. The local mainWarehouseId hides the field and leaves it unchanged.
		/// </summary>
		void NewAddSpec (List<Dictionary<string, object>> specInfo, List<decimal> numArr){
			Element goodsTmp = goodsTemp;
			for (int i = 0; i < specInfo.Count; i++) {
				var specId = specInfo [i] ["spec_id"];
				int mainWarehouseId = specInfo [i] ["warehouse_id"].ToInteger();
				int recc = 0;
				Element tr = Q (string.Format ("#goods_list > tr[data-spec_id={0}][data-warehouse_id={1}]", specId, mainWarehouseId));
				if (tr == null) {
					Row row = DB.Row ("setting.strategy.VirtualWarehouse.getStockSpecInfoAdapter", mainWarehouseId, fromWarehouseId, specId, recc);
					if (row != null) {
						Element newTr = goodsTmp.Clone ();
						newTr.AppendTo (Q ("#goods_list"), true).Bind (row, string.Empty, "setting.strategy.VirtualWarehouse.getStockSpecInfoAdapter").SetAttr ("changed", "1").SetAttr ("new", 1);
						newTr.Field ("num").SetValue (ModelUtils.ToGoodsNum (numArr [i]));
					}
				} else {
					tr.RemoveAttr ("deleted");
					var e = tr.Field ("num");
					decimal newNum = new decimal (0);
					newNum += e.DecimalValue;
					newNum += numArr [i];
					e.SetValue (ModelUtils.ToGoodsNum (newNum));
				}
			}
		}

		#endregion

		#region 添加组合装
		/// <summary>
		/// 商品选择中选组合装进行添加.
		/// </summary>
		[Click("#btn_add_suite")]
		[MouseClick("#btn_add_suite_single")]
		void OnClickAddSuite ()
		{
			// Adding a suite always needs a main warehouse choice, whatever the select mode; the
			// chosen suite is added once, with count 1.
			if (!ChoisMainWarehouse ()) {
				return;
			}
			GoodsSuiteSelectParams p = new GoodsSuiteSelectParams ();
			if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, p) == IDOK) {
				List<GoodsSuiteBriefInfo> suiteInfoList = new List<GoodsSuiteBriefInfo> ();
				List<decimal> numberList = new List<decimal> ();
				suiteInfoList.Add (p.SuiteInfo);
				numberList.Add (1);
				AddSuite (suiteInfoList, numberList);
			}
		}
		#endregion


	}

	internal class VirtualWarehouseOrderDetailParams
	{
		public int specId;
		public int num;
		public decimal price;
		public int warehouseId;
		public int purchaseNum = 0;
		public int factoryNum = 0;

	}
	/// <summary>
	/// Built by SaveOrder: one per kept goods row, sent to lockStrategyInsertAndUpdate.
	/// </summary>
	internal class VirtualWarehouseLockStrategyDetailParams
	{
		public int specId;
		public int lockNum;
		public int warehouseId;
	}
}
