/*
 * Drives a stock count entry screen: it loads a count order and its detail rows into a list view,
 * lets the user fill counted quantities by typing, barcode scan or serial scan, assigns positions
 * and batches, and saves the rows through DB calls. OnLoad reads configuration into fields and,
 * when args carries a nonzero order id, calls LoadPdOrder, which sets the args, warehouseID, mode
 * and defectMode values most handlers read. Each row keeps new_num in base units, num2 as new_num
 * divided by unit_ratio, stock_num, and yk_num as new_num minus stock_num; handlers that change
 * one recompute the others, the row color and #goods_count. When stock_pd_hidestock is 1, stock
 * lookup, coloring and most yk_num updates are skipped. Save checks every row before a single
 * entrySave call and, for the confirm button, also runs calcExecute and opens an execute dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;
using LorreZo.Control;

namespace LorreZo.Control
{
	/// <summary>
	/// The int argument is the type of args, which holds the loaded count order id; 0 means no
	/// order, and handlers that need an order test for that.
	/// </summary>
	[WindowAttribute(View = "stock/stock_pd/stock_pd_entry.html", Title = "盘点录入", 
		Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX , 
		Width = 1024, Height = 768)]
	class StockPdEntryWindow : BaseWindow<int>
	{
		/// <summary>
		/// Set only when the window opened with an order id; then a successful save ends the dialog
		/// with 1.
		/// </summary>
		private bool popup;
		/// <summary>
		/// Gates the audio cues on barcode and save paths; toggling the checkbox writes it back to
		/// LDB.Cfg.
		/// </summary>
		private bool openVoicePrompt;
		/// <summary>
		/// When true, a scanned barcode whose spec has no row is rejected instead of being added
		/// through getSpecPdOrderAdapter.
		/// </summary>
		private bool checkGoodsInOrder;
		/// <summary>
		/// May be null, so every Play call checks it first; closed in OnUnload.
		/// </summary>
		private CommonUtil.WaveOut audio;
		/// <summary>
		/// Cached from #defect_mode on each load; nonzero disables the defect checkbox on loaded
		/// and cloned rows.
		/// </summary>
		private int defectMode;
		/// <summary>
		/// Cached from #stock_pd_mode on each load; 0 disables position, batch and expiry fields,
		/// sets body show to 0, and is passed to the stock query. Save reads a separate local mode
		/// from the "mode" field.
		/// </summary>
		private int mode;
		/// <summary>
		/// The detail list view; each tr is one count line carrying data-spec_id, and most loops
		/// walk its Rows().
		/// </summary>
		[Bind("#stock_pd_detail_list")]
		Element selector;
		/// <summary>
		/// Zone used by the default-position lookup; refZone resets it to 0.
		/// </summary>
		private int zoneID;
		/// <summary>
		/// Taken from the loaded order's warehouse_id; used for stock queries, default positions
		/// and the serial scan guard (values of 0 or less block scanning).
		/// </summary>
		private int warehouseID;
		/// <summary>
		/// From pd_qc_date_type; 1 turns on the expiry/production date conversion, 0 disables
		/// production_date on rows.
		/// </summary>
		protected int type;
		/// <summary>
		/// When 1, Save enforces the batch/expiry rule chosen by checkBatchAndExpireType.
		/// </summary>
		protected int isOpenCheckBatchAndExpire;
		/// <summary>
		/// Save acts on 0 (batch required), 1 (expiry required) and 2 (both); the default -1
		/// requires neither.
		/// </summary>
		protected int checkBatchAndExpireType = -1;//盘点录入-批次效期提醒
		/// <summary>
		/// When 1, stock lookups, row colors and most yk_num updates are skipped, and setting
		/// new_num from stock is refused.
		/// </summary>
		private int stockPdHideStock;
		/// <summary>
		/// Starts true and is not changed in this class; gates the serial list handlers.
		/// </summary>
		protected bool haveSN = true;
		/// <summary>
		/// When 1, day-based date conversion adds one extra day in either direction.
		/// </summary>
		protected int expireProductionDateType;
		/// <summary>
		/// With serialLimitBegin and serialLimitEnd this forms an inclusive length range: for 10
		/// and 20, a 9-character serial is rejected and a 20-character one passes.
		/// </summary>
		protected bool serialLimit;
		protected int serialLimitBegin;
		protected int serialLimitEnd;
		
		/// <summary>
		/// Configuration is read before the order loads because LoadPdOrder reads type while
		/// disabling row fields.
		/// </summary>
		protected override void OnLoad()
		{
			this.stockPdHideStock = DB.Cfg.Get("stock_pd_hidestock", 0);
			this.type = DB.Cfg.Get("pd_qc_date_type", 0);
		    this.expireProductionDateType = DB.Cfg.Get("expire_production_date_type", 0);
            this.isOpenCheckBatchAndExpire = DB.Cfg.Get("stock_pd_check_batch_expire", 0);
            this.checkBatchAndExpireType = DB.Cfg.Get("stock_pd_check_batch_expire_type", -1);
			this.openVoicePrompt = LDB.Cfg.Get("stockpd_entry_open_voice_prompt", false);
			this.checkGoodsInOrder = DB.Cfg.Get("stock_pd_check_goodsinorder", false);
			// Can yield null; all Play calls test for that.
			this.audio = ControlUtils.LoadStdWave(this, "sfn");
            this.serialLimit = DB.Cfg.Get("stock_enter_serial_limit", false);
            this.serialLimitBegin = DB.Cfg.Get("stock_enter_serial_limit_begin", 0);
            this.serialLimitEnd = DB.Cfg.Get("stock_enter_serial_limit_end", 0);
			// A nonzero args means the caller passed an order id, so the window acts as a popup
			// and loads it at once.
			if (args != 0)
			{
				this.popup = true;
				LoadPdOrder(this.args);
				this.Maximize();
			}
		}

		#region 释放资源
        /// <summary>
        /// Releases the wave player opened in OnLoad.
        /// </summary>
        protected override void OnUnload()
        {
            if (this.audio != null)
                this.audio.Close();
        }
		#endregion

		/// <summary>
		/// Returns false and clears the header fields, the row list and args when the order status
		/// is not 30 or 31; otherwise sets args, binds the detail rows and prepares each row.
		/// refZone runs before the status test, so the zone menu follows the order's warehouse even
		/// when the order is rejected.
		/// </summary>
		private bool LoadPdOrder(int pdId)
		{
			Element div = Q("#pd_info");
			// The header is bound first because warehouse_id and status are read from it.
			div.DbBind("wms.StockPd.get", pdId);
			warehouseID = div.Field("warehouse_id").IntegerValue;
			this.refZone(warehouseID);
			// A missing status reads as 0, which fails the check.
			int status = div.GetData("status", 0);
			if (status != 30 && status != 31)
			{
				Alert("该盘点单的状态不是待盘点/盘点中", false, "旺店通ERP旗舰版");
				// Resetting args makes every handler that tests args == 0 treat the window as
				// having no order.
				this.args = 0;
				Q("#pd_info").ForEach((e) => e.SetValue(string.Empty), "[field]");
				selector.ListViewClear();
				return false;
			}

			this.args = pdId;
			try
			{
				// If binding throws, the error is shown and the dialog ends with 1.
				selector.DbBind("wms.StockPd.getEntryDetail", this.args);
			}
			catch ( Exception ex )
			{
				ShowException(ex);
				this.EndDialog(1);
			}

			// Both values are cached here and reused by later handlers without re-reading the
			// page.
			defectMode = Q("#defect_mode").IntegerValue;
			mode = Q("#stock_pd_mode").IntegerValue;
            decimal totalCount = 0;
			// For each row: disables fields by configuration, adds new_num to the total, and
			// colors the row against stock.
			foreach (Element tr in selector.Rows())
			{
				int base_unit_id = tr.GetData("base_unit_id", 0);
				// A row with no base unit cannot use an auxiliary unit.
				if (base_unit_id == 0)
				{
					tr.Field("aux_unit_id").SetState(ElementState.STATE_DISABLED, 0, true);
				}
				// production_date stays editable only when both type and mode are nonzero.
				if (type == 0 || mode == 0)
				{
					tr.Field("production_date").SetState(ElementState.STATE_DISABLED, 0, true);
				}
				if (defectMode != 0)
				{
					tr.Field("defect").SetState(ElementState.STATE_DISABLED, 0, true);
				}
				int sn_type = tr.GetData("sn_type", 0);
				// Empties the serial list; it is refilled when a row with sn_type 1 is clicked.
				Q("#stock_pd_sn_list").ListViewClear();
				//盘点方式为快捷盘点的时候做的特殊处理
				if (mode == 0)
				{
					tr.Q("#position_no").SetState(ElementState.STATE_DISABLED, 0, true);
					tr.Field("expire_date").SetState(ElementState.STATE_DISABLED, 0, true);
					tr.Q("#batch_no").SetState(ElementState.STATE_DISABLED, 0, true);
				}
				totalCount += tr.Field("new_num").DecimalValue;
				this.RefreshRowColor(tr);
			}

			// Writes the sum gathered in the loop, the same figure CalcGoodsTotal computes later.
			Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(totalCount));
			// The body show attribute is 0 for mode 0 and 1 for any other mode.
			if (mode == 0)
			{
				Q("body").SetAttr("show", 0);
			}
			else
			{
				Q("body").SetAttr("show", 1);
			}
			return true;
		}


		/// <summary>
		/// Rebuilds the zone menu: the first fixedrows options are kept, the rest are destroyed,
		/// then one option per zone of the warehouse is appended. With fixedrows 2 and five
		/// options, the first two stay and three go. A warehouseId of 0 leaves only the fixed
		/// options.
		/// </summary>
		protected void refZone(int warehouseId)
		{
			Element container = Q("#zone_popup");
			if (container == null) return;
			this.zoneID = 0;
			int fixedRows = container.AttrInt("fixedrows", 0);
			// fixedRows counts down as options are visited, so only the leading options survive.
			container.A("option").ForEach(element =>
			{
				if (fixedRows > 0) fixedRows--;
				else element.Destroy();
			});

			if (warehouseId == 0) return;
			RowSet dt = DB.Rows( "setting.WarehousePosition.getZoneList", warehouseId );
			foreach (Row row in dt)
			{
				// Each option carries data-zone_id, which the click handler's selector requires.
				var item = new Element("option").SetData("zone_id", (int)row["zone_id"])
								.SetText("使用 " + row["zone_no"] + " 的默认货位");
				container.Append(item);
			}
		}

		/// <summary>
		/// Only options with data-zone_id match, so the fixed options do not fire this.
		/// </summary>
		[MouseClick("#zone_popup>option[data-zone_id]")]
		private void OnClickUseDefaultPosition(Element e, MouseArguments evt)
		{
			int zoneId = e.GetData("zone_id", 0);
			// A zone_id of 0 means the option lost its data.
			if (zoneId == 0)
			{
				Alert("货区信息异常，请重新加载单据", false, "旺店通ERP旗舰版");
				return;
			}
			if (!Confirm("确定将所有录入货位都设置成默认货位吗?","旺店通ERP旗舰版")) return;
			this.UseDefeultPosition(zoneId);
		}

		/// <summary>
		/// Records the zone, clears every row's position, and sends each row's spec_id and defect
		/// flag to UseSomeDefeultPosition.
		/// </summary>
		protected void UseDefeultPosition(int useZoneId)
		{
			zoneID = useZoneId;
			
			List<Dictionary<string,object>> specList = new List<Dictionary<string,object>>();
			foreach (Element tr in selector.Rows())
			{
				// Each entry holds spec_id plus the defect flag, so the lookup can return
				// different positions for good and defect lines of one spec.
				Dictionary<string, object> specObj = tr.Fields(true, "spec_id");
				specObj["defect"] = tr.Field("defect").BoolValue;
				specList.Add(specObj);
				// Updates pass false to skip redraws; selector.Update at the end of
				// UseSomeDefeultPosition repaints once.
				tr.SetData("position_id", 0, false);
				tr.Field("position_no").SetValue(string.Empty, false);
			}

			this.UseSomeDefeultPosition(specList);
		}

		/// <summary>
		/// Looks up default positions for the cached warehouse and zone and writes each result into
		/// every row with that spec_id and the same defect flag. Afterwards rows still lacking a
		/// position are tinted pink, the rest cleared, and each row's stock is re-queried because
		/// stock depends on position.
		/// </summary>
		protected void UseSomeDefeultPosition(List<Dictionary<string, object>> specList)
		{
			RowSet dt = DB.Rows( "wms.PositionCapacity.getDefaultPosition", new object[] {warehouseID, zoneID, specList} );
			foreach (Row row in dt)
			{
				int specId = (int)row["spec_id"];
				bool defect = row["defect"].ToBool();
				int positionId = (int)row["position_id"];
				string positionNO = (string)row["position_no"];

				// Only rows with this spec_id are visited, and the defect test keeps good and
				// defect lines apart.
				selector.ForEach((tr) =>
				{
					if (tr.Field("defect").BoolValue == defect)
					{
						tr.SetData("position_id", positionId, false);
						tr.Field("position_no").SetValue(positionNO, false);
						tr.SetAttr("changed", string.Empty, false);
					}
				}, string.Format("[data-spec_id={0}]", specId));
			}

			// Runs after all assignments so the tint reflects the final positions.
			foreach (Element tr in selector.Rows())
			{
				string posNo = tr.Field("position_no").StringValue;
				if (string.IsNullOrEmpty(posNo))
					tr.Q("#position_no").SetStyleAttr("background-color", "#FFB5C5", false);
				else
					tr.Q("#position_no").SetStyleAttr("background-color", "transparent", false);

				// Position is part of the stock query key, so stock_num and yk_num change with it.
				this.RefreshRowStockNum(tr);
			}
			selector.Update();
		}

		/// <summary>
		/// After confirmation clears every row's position and tint and re-queries stock, which then
		/// no longer uses a position.
		/// </summary>
		[MouseClick("#btn_no_shelve_up")]
		private void OnClickNoShelveUp()
		{
			if (!Confirm("确定清空所有货位吗? 同意将清除页面中的所有货位信息!","旺店通ERP旗舰版"))
				return;

			foreach (Element tr in selector.Rows())
			{
				tr.SetData("position_id", 0, false);
				tr.Field("position_no").SetValue(string.Empty, false);
				tr.Q("#position_no").SetStyleAttr("background-color", "transparent", false);
				tr.SetAttr("changed", string.Empty, false);
				this.RefreshRowStockNum(tr);
			}
			selector.Update();
		}

		/// <summary>
		/// Only resets the position cell backgrounds; position data stays.
		/// </summary>
		[MouseClick("#btn_clear_color")]
		private void OnClickClearColorFlag()
		{
			if (!Confirm("确定清空所有货位的颜色标记？","旺店通ERP旗舰版"))
				return;

			foreach (Element tr in selector.Rows())
			{
				tr.Q("#position_no").SetStyleAttr("background-color", "transparent", false);
			}
			selector.Update();
		}

		/// <summary>
		/// Keeps the field and the stored setting in step with the checkbox.
		/// </summary>
		[Click("#open_voice_prompt")]
		private void OnClickChangeVoice()
		{
			this.openVoicePrompt = Q("#open_voice_prompt").BoolValue;
			LDB.Cfg["stockpd_entry_open_voice_prompt"] = this.openVoicePrompt;
		}

		/// <summary>
		/// The picker is limited to statuses 30 and 31, the same ones LoadPdOrder accepts; PdID is
		/// filled in by the dialog.
		/// </summary>
		[Click("#btn_pd_select")]
		private void OnClickPdSelect()
		{
			StockPdSelectParams p = new StockPdSelectParams
			{
				Status = new int[] { 30, 31 }
			};
			if (this.DoModal<StockPdSelectWindow,StockPdSelectParams>( initParams: p ) != IDOK) return;
			int pdId = p.PdID;
			this.LoadPdOrder(pdId);
		}

		/// <summary>
		/// The warehouse comes from #sel_warehouse_list, not the cached warehouseID; on OK the row
		/// gets the chosen position, its tint is cleared, it is marked changed and its stock
		/// re-queried.
		/// </summary>
		[Click(".sel_pos")]
		private void OnClickPositionSelect(Element e)
		{
			Element tr = e.SelectParent("tr");
			if (tr == null) return;
			
			int warehouseId = Q("#sel_warehouse_list").IntegerValue;
			int specID = tr.GetData("spec_id", 0);

			PositionSelectParams p = new PositionSelectParams { WarehouseId = warehouseId, SpecId = specID, isDisplayNoZone = false };
			if (this.DoModal<PositionSelectWindow, PositionSelectParams>( initParams: p ) != IDOK) return;

			tr.SetData("position_id", p.PositionId);
			tr.Field("position_no").SetValue(p.PositionNO);
			tr.Q("#position_no").SetStyleAttr("background-color", "transparent");
			tr.SetAttr("changed", "1");
			this.RefreshRowStockNum(tr);
		}

		/// <summary>
		/// Writes the chosen batch to the row; when the dialog also returns a position (nonzero id
		/// and non-null number), that position replaces the row's, then stock is re-queried.
		/// </summary>
		[Click(".sel_batch")]
		protected void OnClickBatchSelect(Element e)
		{
			Element tr = e.SelectParent("tr");
			if (tr == null) return;

			int warehouseId = Q("#sel_warehouse_list").IntegerValue;
			int specId = tr.GetData("spec_id", 0);
			string specNo = tr.Field("spec_no").StringValue;
            bool defect = tr.Field("defect").BoolValue;
            
            var p = new StockBatchSelectParams {WarehouseId = warehouseId, SpecId = specId, OtherBatch = false, SpecNo = specNo, Defect = defect};
			if (this.DoModal<StockBatchSelectWindow, StockBatchSelectParams>( initParams: p ) != IDOK) return;
            tr.SetData("batch_id", p.BatchId);
            tr.Field("batch_no").SetValue(p.BatchNO);
            if (p.PositionId != 0 && p.PositionNo != null)
            {
                tr.SetData("position_id", p.PositionId);
                tr.Field("position_no").SetValue(p.PositionNo);
                tr.Q("#position_no").SetStyleAttr("background-color", "transparent");
            }
            tr.SetAttr("changed", "1");
            this.RefreshRowStockNum(tr);
		}

		/// <summary>
		/// Keeps the time of day. For day 15 of a 30-day month: AddDays(-14) gives day 1,
		/// AddMonths(1) the first of the next month, AddDays(-1) day 30.
		/// </summary>
		private System.DateTime LastDayOfMonth(System.DateTime datetime)
		{
			//当月的最后一天: 用月份加1，天数设置为1，然后减去1天，得到的就是当月的最后一天
			return datetime.AddDays(1 - datetime.Day).AddMonths(1).AddDays(-1);
		}

		/// <summary>
		/// When pd_qc_date_type is 1, the production date is derived from the expiry date. With
		/// validity_type 0, validity_days counts days. For example, 30 days before the expiry gives
		/// the production date, and one more day is taken off when expire_production_date_type is 1.
		/// With any other validity_type, the value counts months. A validity of 0 leaves the
		/// production date unchanged.
		/// </summary>
		[SelectChanged("[field='expire_date']")]
		protected void OnExpireChange(Element e)
		{
			// Stock is re-queried before the parse test because expire_date is part of the stock
			// key, so a cleared expiry still updates stock.
			Element tr = e.SelectParent("tr");
			System.DateTime expire_date;
			bool hasExpireDate = System.DateTime.TryParse(e.Field("expire_date").StringValue, out expire_date);
			int validity_type = tr.Q("widget[field='validity_type']").IntegerValue;
			this.RefreshRowStockNum(tr);
			if (!hasExpireDate) return;

			if (type == 1)
			{
				// The date conversion needs a validity; 0 stops here.
				int days = tr.Q("td[field='validity_days']").IntegerValue;
				if (days == 0) return;

				System.DateTime production_date = new System.DateTime();
				if (validity_type == 0)
				{
				    // Expiry day D with 30 validity days gives D minus 30, or D minus 31 when
				    // expireProductionDateType is 1.
				    production_date = expire_date.Add(-TimeSpan.FromDays(days));
				    if (this.expireProductionDateType == 1)
				    {
				        production_date = production_date.Add(-TimeSpan.FromDays(1));
				    }
                }
				else
				{
                    // Here validity_days counts months; AddMonths clamps to month length, so day
                    // 31 minus one month into a 30-day month gives day 30.
                    production_date = expire_date.AddMonths(-days);
				    production_date = System.TimeZone.CurrentTimeZone.ToLocalTime(production_date);
				}
				tr.Q("[field='production_date']").SetValue(production_date);
			}
		}

		/// <summary>
		/// This is the reverse of OnExpireChange. The expiry is the production date plus the
		/// validity, in days or in months, with one extra day when expire_production_date_type
		/// is 1.
		/// </summary>
		[SelectChanged("[field='production_date']")]
		protected void OnProductChange(Element e)
		{
			// Unlike OnExpireChange, a production date that does not parse returns before any
			// stock refresh.
			Element tr = e.SelectParent("tr");

			System.DateTime production_date;
			if (!System.DateTime.TryParse(e.Field("production_date").StringValue, out production_date)) return;
			int validity_type = tr.Q("widget[field='validity_type']").IntegerValue;

			if (type == 1)
			{
				int days = tr.Q("td[field='validity_days']").IntegerValue;
				if (days == 0) return;

				System.DateTime expire_date = new System.DateTime();
				if (validity_type == 0)
				{
				    // Production day P with 30 validity days gives P plus 30, or P plus 31 when
				    // expireProductionDateType is 1.
				    expire_date = production_date.Add(TimeSpan.FromDays(days));
				    if (this.expireProductionDateType == 1)
				    {
				        expire_date = expire_date.Add(TimeSpan.FromDays(1));
				    }
                }
				else
				{
                    // Month-based validity, with the same month-length clamping as in
                    // OnExpireChange.
                    expire_date = production_date.AddMonths(days);
				    expire_date = System.TimeZone.CurrentTimeZone.ToLocalTime(expire_date);
                }
				tr.Q("[field='expire_date']").SetValue(expire_date);

				// Stock is re-queried because the expiry written above is part of the stock key.
				this.RefreshRowStockNum(tr);
			}
		}

		[ButtonStateChanged("[field='defect']")]
		protected void OnDefectChange(Element e)
		{
			// The defect flag is part of the stock key, so toggling it re-queries stock.
			Element tr = e.SelectParent("tr");
			this.RefreshRowStockNum(tr);
		}

		[Click("[import_code='pd_goods2'] button")]
		private void OnImportGoods(Element e)
		{
			// Import needs a loaded order id.
			if (this.args == 0)
			{
				Alert("请选择盘点单", false, "旺店通ERP旗舰版");
				return;
			}
			Dictionary<string, object> importParams = new Dictionary<string, object>();
			importParams["pd_id"] = this.args;
			
			importParams["pdType"] = 2;
			
			importParams["warehouse_id"] = Q("#sel_warehouse_list").IntegerValue;
			importParams["pd_mode"] = Q("#stock_pd_mode").IntegerValue;
			// After the import the order is reloaded, which rebinds the rows and re-applies field
			// states.
			Q("[import_code=pd_goods2]").Import(importParams);
			this.LoadPdOrder(this.args);
		}

		[Command("#mnu_clone")]
		private void OnCloneRow()
		{
			// Copies the selected row and inserts it right after the original with rec_id set to
			// 0.
			Element origin = selector.SelectedRow();
			if (origin == null) return;
			Element clone = origin.Clone();
			clone.SetAttr("rec_id", 0);
			selector.Insert(clone, origin.Index + 1);
			if (type == 0)
				clone.Field("production_date").SetState(ElementState.STATE_DISABLED);
			// The clone keeps the original's defect value and, like loaded rows, is locked when
			// defectMode is nonzero.
			if (defectMode != 0)
				clone.Field("defect").SetValue(origin.Field("defect").IntegerValue).SetState(ElementState.STATE_DISABLED);
			// The clone duplicates new_num, so the total is recomputed.
			this.CalcGoodsTotal();
		}

		[EditValueChanged("[field='new_num']")]
		private void OnEditValueChange( Element e )
		{
			// Derives num2 and yk_num from the edited new_num. With new_num 24 and unit_ratio 12,
			// num2 is 2; with stock_num 30, yk_num is -6. A ratio of 0 is treated as 1.
			Element tr = e.SelectParent("tr");
			decimal newNum = tr.Field("new_num").DecimalValue;
			decimal unit_ratio = tr.Field("unit_ratio").DecimalValue;
			if (unit_ratio == 0) unit_ratio = 1;

			tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(newNum / unit_ratio));
			// num2 was already written above; a blank new_num overwrites it with empty text.
			if (string.IsNullOrEmpty(tr.Field("new_num").StringValue))
			{
				tr.Field("num2").SetValue(string.Empty);
				if (this.stockPdHideStock != 1)
				    tr.Field("yk_num").SetValue(string.Empty);
			}
            else
            {
                if (this.stockPdHideStock != 1)
				        tr.Field("yk_num").SetValue(ModelUtils.ToGoodsNum(newNum - tr.Field("stock_num").DecimalValue));
            }
			this.RefreshRowColor(tr);
			this.CalcGoodsTotal();
		}

		/// <summary>
		/// Queries stock for the row's spec, position, batch, expiry and defect in the cached
		/// warehouse and mode, writes stock_num, recomputes yk_num (empty when new_num is blank)
		/// and recolors the row.
		/// </summary>
		private void RefreshRowStockNum(Element selectTr)
		{
			if (this.stockPdHideStock == 1)
			    return;

			Dictionary<string, object> param = selectTr.Fields(true, "spec_id", "position_id", "batch_id", "expire_date");
			param["warehouse_id"] = this.warehouseID;
			int defect = selectTr.Field("defect").IntegerValue;
			param["defect"] = defect;
			// 在查询的时候就会根据盘点模式给出num
			object stockNum = DB.Call("wms.StockSpec.queryWareHouseSkuNum", param, this.mode);
			selectTr.Field("stock_num").SetValue(stockNum);
			if (string.IsNullOrEmpty(selectTr.Field("new_num").StringValue))
			{
				selectTr.Field("yk_num").SetValue(string.Empty);
			}
			else
			{
				selectTr.Field("yk_num").SetValue(
					ModelUtils.ToGoodsNum(selectTr.Field("new_num").DecimalValue - selectTr.Field("stock_num").DecimalValue));
			}

			this.RefreshRowColor(selectTr);
		}

		/// <summary>
		/// Colors the row by count versus stock: blank or equal is white, above is green, below is
		/// red; for new_num 12 and stock_num 10 the row turns green. update goes to SetStyleAttr,
		/// so loops pass false and redraw later.
		/// </summary>
		private void RefreshRowColor(Element selectTr, bool update = true)
		{
			if (this.stockPdHideStock == 1)
			    return;

			string newNumStr = selectTr.Field("new_num").StringValue;
			if (newNumStr == null || string.Empty.Equals(newNumStr))
			{
				selectTr.SetStyleAttr("background", "white", update);
				return;
			}

			decimal newNum = selectTr.Field("new_num").DecimalValue;
			decimal skuNum = selectTr.Field("stock_num").DecimalValue;

			int compareResult = newNum.CompareTo(skuNum);
			if (compareResult == 0)
			{
				selectTr.SetStyleAttr("background", "white", update);
			}
			else if (compareResult > 0)
			{
				selectTr.SetStyleAttr("background", "green", update);
			}
			else if (compareResult < 0)
			{
				selectTr.SetStyleAttr("background", "red", update);
			}
		}

		[Click("#btn_barcode")]
		private void OnClickBarcode()
		{
			// Scanning needs a loaded order.
			if (this.args == 0)
			{
				if (this.openVoicePrompt && this.audio != null) audio.Play("f");
				Alert("没有选择盘点单,不允许添加货品", false, "旺店通ERP旗舰版");
				return;
			}
			string barcode = Q("#edt_barcode").StringValue.Trim();
			// The input is cleared before lookup so the next scan starts empty.
			Q("#edt_barcode").SetValue(string.Empty);
			if (string.IsNullOrEmpty(barcode)) return;

			GoodsBriefInfo info;
			try
			{
				info = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, true);
				if (info == null)
				{
					if (this.openVoicePrompt && this.audio != null) audio.Play("f");
					Alert("没找到该条码对应的货品", false, "旺店通ERP旗舰版");
					Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
					return;
				}
			}
			catch (DbException dbEx)
			{
				if (this.openVoicePrompt && this.audio != null) audio.Play("f");
				ShowException(dbEx);
				return;
			}

			if (info.IsSuite)
			{
				if (this.openVoicePrompt && this.audio != null) audio.Play("f");
				Alert("暂不支持组合装", false, "旺店通ERP旗舰版");
				Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
				return;
			}

			// TargetId is the spec id used to find the row.
			int specId = info.TargetId;
			Element rowTemplate = Q(this.selector.Attr("row_template"));
			Element selectTr = null;
			//选择 tr
			string selector = "#stock_pd_detail_list > tr[data-spec_id={0}]";
			// Returns an error text and a row; the error must be checked first, because several
			// matches can yield a null row with an error.
			Dictionary<string, object> spcResult = this.findSelectSpecElement(selector, specId);
			string errMsg = spcResult["errMsg"].ToString();
			if (!errMsg.Equals(string.Empty))
			{
				Alert(errMsg, false, "旺店通ERP旗舰版");
				return;
			}
			Element element = (Element)spcResult["element"];
			// No row for this spec: with checkGoodsInOrder set the scan is rejected; otherwise a
			// row from the order adapter is added.
			if (element == null && this.checkGoodsInOrder)
			{
				Alert("货品不属于该盘点单!", false, "旺店通ERP旗舰版");
				return;
			}
			else if (element == null)
			{
				Row pdData = DB.Row("wms.StockPd.getSpecPdOrderAdapter", specId);
				if (pdData != null)
				{
					Element cloned = rowTemplate.Clone();
					// The template clone is appended and bound to the adapter row. This branch
					// checks the new row and returns without adding 1 to new_num or recomputing
					// the total.
					cloned.AppendTo(this.selector).Bind(pdData, "rec_id", "wms.StockPd.getEntryDetail");
					cloned.Field("remark").SetValue("该货品手动添加到盘点单");
					int base_unit_id = cloned.GetData("base_unit_id", 0);
					if (base_unit_id == 0) cloned.Field("aux_unit_id").SetState(ElementState.STATE_DISABLED);
					selectTr = cloned;
					this.RefreshRowColor(cloned);
					this.selector.UnselectAll();
					selectTr.SetState(ElementState.STATE_CHECKED).ScrollToView();
					if (this.openVoicePrompt && this.audio != null) audio.Play("s");
					return;
				}
				else
				{
					if (this.openVoicePrompt && this.audio != null) audio.Play("f");
					Alert("对应仓库不存在此货品", false, "旺店通ERP旗舰版");
				}
			}
			else
			{
				// An existing row gains one base unit: new_num 4 with unit_ratio 2 becomes 5 and
				// num2 2.5.
				Element newNumField = element.Field("new_num");
				newNumField.SetValue(ModelUtils.ToGoodsNum(newNumField.DecimalValue + 1));
				decimal unit_ratio = element.Field("unit_ratio").DecimalValue;
				if (unit_ratio == 0) unit_ratio = 1;
				element.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(newNumField.DecimalValue / unit_ratio));
				this.RefreshRowColor(element);
				this.selector.UnselectAll();
				element.SetState( ElementState.STATE_CHECKED ).ScrollToView();
				if (this.openVoicePrompt && this.audio != null) audio.Play("s");
			}
			this.CalcGoodsTotal();
		}

		/// <summary>
		/// Resolves the row for a spec: exactly one match is used; with several, the single checked
		/// one is used, and none or several checked gives an error text. No match gives a null row
		/// with an empty error.
		/// </summary>
		private Dictionary<string, object> findSelectSpecElement(string selector, int specId)
		{
			string selectSpecelector = string.Format(selector, specId);
			List<Element> elements = this.FindAll(selectSpecelector);
			Element findElemt = null;
			string errMsg = string.Empty;
			if (elements.Count == 1)
				findElemt = elements[0];
			else if (elements.Count > 1)
			{
				List<Element> checkElemts = elements.FindAll(e => e.GetState(ElementState.STATE_CHECKED));
				if (checkElemts.Count == 0)
					errMsg = "该货品在页面中存在多条，请选中要添加数量的行";
				else if (checkElemts.Count > 1)
					errMsg = "请不要同时选中多行货品";
				else
					findElemt = checkElemts[0];
			}
			return new Dictionary<string, object> {{"errMsg", errMsg}, {"element", findElemt}};
		}

		[Click("#btn_set_zero")]
		private void OnClickSetZero()
		{
			// Only rows with a blank count are set to 0, with num2 0 and yk_num equal to minus
			// stock_num; stock 7 gives -7 and a red row.
			foreach ( Element tr in selector.Rows() )
			{
				if (tr.Field("new_num").StringValue.Trim() == string.Empty)
				{
					tr.Field("new_num").SetValue(0, false);
					tr.Field("num2").SetValue(0, false);
					if (this.stockPdHideStock != 1)
					    tr.Field("yk_num").SetValue(0 - tr.Field("stock_num").DecimalValue, false);
					this.RefreshRowColor(tr);
				}
			}
			selector.Update();
		}

		[MouseClick("#btn_set_stock_num")]
		private void OnClickSetStock()
		{
			// Copying stock needs visible stock values.
			if (this.stockPdHideStock == 1)
			{
			    Alert("开启了“盘点录入时隐藏原始库存”配置，无法置库存", false, "旺店通ERP旗舰版");
			    return;	
			}

			// Blank rows receive the stock figure as their count, so yk_num is 0 and the row turns
			// white; num2 is stock_num divided by unit_ratio, a ratio of 0 counting as 1.
			foreach ( Element tr in selector.Rows() )
			{
				if (tr.Field("new_num").StringValue.Trim() == string.Empty)
				{
					decimal stockNum = tr.Field("stock_num").DecimalValue;
					decimal unit_ratio = tr.Field("unit_ratio").DecimalValue;
					if (unit_ratio == 0) unit_ratio = 1;
					tr.Field("new_num").SetValue(stockNum, false);
					tr.Field("num2").SetValue(stockNum / unit_ratio, false);
					tr.Field("yk_num").SetValue(0, false);
					this.RefreshRowColor(tr);
				}
			}
			selector.Update();
			this.CalcGoodsTotal();
		}

		/// <summary>
		/// Builds one detail entry per row and returns false at the first row that fails a check,
		/// checking and scrolling to it. Passing rows go to entrySave in one call; with confirm,
		/// calcExecute runs and the execute dialog opens.
		/// </summary>
		private bool Save( bool confirm )
		{
			if ( this.args == 0 )
			{
				if (this.openVoicePrompt && this.audio != null) audio.Play("f");
				Alert("请先选择盘点单", false, "旺店通ERP旗舰版");
				return false;
			}

			int mode = this.Field("mode").IntegerValue;
			List<Object> details = new List<object>();
			foreach ( Element tr in selector.Rows() )
			{
				Dictionary<string, object> detail = tr.Fields( true, "rec_id", "spec_id", "position_id", "batch_id", "expire_date", "new_num", "remark");
				int defect = tr.Field("defect").IntegerValue;
				detail["defect"] = defect;

				string newNumStr = (string)detail["new_num"];
				if (string.IsNullOrEmpty(newNumStr))
				{
					// A blank count is sent as -1 rather than left empty.
					detail["new_num"] = -1;
				}

				// A new_num cell marked invalid stops the save.
				if (tr.Exists("td[field='new_num'][invalid]"))
				{
					Alert("实际盘点量格式错误", false, "旺店通ERP旗舰版");
					tr.SetState( ElementState.STATE_CHECKED ).ScrollToView();
					return false;
				}

				// Position and batch/expiry rules apply only to rows with a count when the form's
				// mode is not 0.
				if (!string.IsNullOrEmpty(newNumStr) && mode != 0)
				{
					if (!detail.ContainsKey("position_id") || detail["position_id"].ToInteger() == 0)
					{
						Alert("货位未指定", false, "旺店通ERP旗舰版");
						tr.SetState( ElementState.STATE_CHECKED ).ScrollToView();
						return false;
					}

                    //批次过期检查
                    if (this.isOpenCheckBatchAndExpire == 1)
                    {
                        if (this.checkBatchAndExpireType == 0)
                        {
                            if (!detail.ContainsKey("batch_id") || detail["batch_id"].ToInteger() == 0)
                            {
                                Alert("批次号不能为空", false, "旺店通ERP旗舰版");
                                tr.SetState(ElementState.STATE_CHECKED).ScrollToView();
                                return false;
                            }
                        }

                        if (this.checkBatchAndExpireType == 1)
                        {
                            // An expiry of "0000-00-00" counts as empty.
                            if (!detail.ContainsKey("expire_date") || detail["expire_date"].ToString() == "0000-00-00")
                            {
                                Alert("有效期不能为空", false, "旺店通ERP旗舰版");
                                tr.SetState(ElementState.STATE_CHECKED).ScrollToView();
                                return false;
                            }
                        }

                        if (this.checkBatchAndExpireType == 2)
                        {
                            if (!detail.ContainsKey("batch_id") || detail["batch_id"].ToInteger() == 0 || !detail.ContainsKey("expire_date") || detail["expire_date"].ToString() == "0000-00-00")
                            {
                                Alert("批次号、有效期不能为空", false, "旺店通ERP旗舰版");
                                tr.SetState(ElementState.STATE_CHECKED).ScrollToView();
                                return false;
                            }
                        }
                    }

                }

				details.Add(detail);
			}

			if ( details.Count != selector.RowCount() )
			{
				Alert("存在未录入的货品", false, "旺店通ERP旗舰版");
				return false;
			}

			// Sends the order id, the header remark and all detail entries together.
			DB.Call( "wms.StockPd.entrySave", args, Q("[field=remark]").StringValue, details );

			if ( confirm )
			{
				DB.Call( "wms.StockPd.calcExecute", args );
				// If the execute dialog does not return OK, Save returns false, so the caller
				// shows no completion message and does not close.
				if ( this.DoModal<StockPdExecuteWindow, int>( initParams: args ) != IDOK )
				{
					Alert("已生成盈亏", false, "旺店通ERP旗舰版");
					return false;
				}
			}
			return true;
		}

		[Click("#btn_save,#btn_confirm")]
		private void OnClickSave( Element e )
		{
			// The shared handler tells the two buttons apart by id; only btn_confirm executes the
			// count.
			bool confirm = e.Attr("id") == "btn_confirm";
			if (!this.Save(confirm)) return;
			Alert((confirm ? "盘点完成" : "保存盘点"), false, "旺店通ERP旗舰版");
			if ( this.popup ) this.EndDialog( 1 );
		}

		[GotFocus("#stock_pd_detail_list [delay_fill]")]
		private void OnLoadAuxUnit(Element e)
		{
			// On focus the auxiliary unit list is filled lazily for the row's base unit.
			Element tr = e.SelectParent("tr");
			int unit_id = tr.GetData("base_unit_id", 0);
			e.FillDelay(unit_id);
		}

		[SelectChanged("[field=aux_unit_id]")]
		private void OnUnitSelectChanged( Element e )
		{
			// Sets unit_ratio from the chosen auxiliary unit's base_ratio, or 1 when none is
			// chosen, then recomputes num2 unless new_num is blank.
			Element tr = e.SelectParent("tr");
			int aux_unit_id = e.IntegerValue;

			Element unitRatioField = tr.Field("unit_ratio");
			Element num2Field = tr.Field("num2");
			if ( aux_unit_id == 0 )
			{
				unitRatioField.SetValue( 1 );
				tr.SetStyleAttr("color", "black");
			}
			else
			{
				Row row = DB.Row( "setting.MeasureUnit.getAux", aux_unit_id );
				unitRatioField.SetValue(( row["base_ratio"] ));
			}
			if ( string.IsNullOrEmpty( tr.Field("new_num").StringValue ) ) return;
			num2Field.SetValue( ModelUtils.ToGoodsNum( tr.Field("new_num").DecimalValue / unitRatioField.DecimalValue ));
		}

		[EditValueChanged("[field='num2']")]
		private void OnEditAxuValueChange(Element e)
		{
			// The reverse of OnEditValueChange: num2 3 with unit_ratio 12 gives new_num 36; a
			// blank num2 clears new_num and yk_num.
			Element tr = e.SelectParent("tr");
			if (string.IsNullOrEmpty(tr.Field("num2").StringValue))
			{
				tr.Field("new_num").SetValue(string.Empty);
				if (this.stockPdHideStock != 1)
				    tr.Field("yk_num").SetValue(string.Empty);
				this.RefreshRowColor(tr);
				return;
			}
			tr.Field("new_num").SetValue(ModelUtils.ToGoodsNum(tr.Field("num2").DecimalValue * tr.Field("unit_ratio").DecimalValue));
			if (this.stockPdHideStock != 1)
			    tr.Field("yk_num").SetValue(ModelUtils.ToGoodsNum(tr.Field("new_num").DecimalValue - tr.Field("stock_num").DecimalValue));
			this.RefreshRowColor(tr);
			this.CalcGoodsTotal();
		}

		private void CalcGoodsTotal()
		{
			decimal goodsCount = 0;
			// Sums new_num over rows that lack the header class.
			selector.ForEach(tr => goodsCount += tr.Field("new_num").DecimalValue, "tr:not(.header)");
			Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
		}

        #region  串号录入

        /// <summary>
        /// Clicking a row whose sn_type is 1 loads its serial list and replaces its count with the
        /// serial total.
        /// </summary>
        [ClickTR("#stock_pd_detail_list")]
        protected void selectGoodsListChange()
        {
            if (!this.haveSN)
                return;

            Element tr = Q("#stock_pd_detail_list > tr:checked");
            if (tr == null) return;

            int recId = tr.RecId();
            if (tr.GetData("sn_type", 0).ToInteger() != 1)
            {
                //不需自动匹配串号
                return;
            }

            Q("#stock_pd_sn_list").DbPageBind("wms.StockPd.getSNDetail", recId, string.Empty);
            // #total_count is read after the page bind; a value that does not convert becomes 0.
            decimal total_count = Q("#total_count").Value.ToDecimal(0);
            tr.Field("new_num").SetValue(ModelUtils.ToGoodsNum(total_count));
            decimal unit_ratio = tr.Field("unit_ratio").DecimalValue;
            if (unit_ratio == 0) unit_ratio = 1;
            tr.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(total_count/unit_ratio));
        }

        [Click("#btn_serial")]
        protected void OnScanSerial()
        {
            // A serial scan needs the warehouse of a loaded order.
            if (this.warehouseID <= 0)
            {
                Alert("请选择入库仓库", false, "旺店通ERP旗舰版");
                return;
            }
            Element serial = Q("#serial_number");
            string serialNo = serial.StringValue.Trim();
            if (string.IsNullOrEmpty(serialNo))
            {
                Alert("序列号编码不能为空", false, "旺店通ERP旗舰版");
                serial.SetState(ElementState.STATE_FOCUS);
                return;
            }

            if (this.serialLimit)
            {
                // The limits are inclusive.
                if ((serialNo.Length < this.serialLimitBegin) || (serialNo.Length > this.serialLimitEnd))
                {
                    Alert("序列号长度不满足系统设置区间范围", false, "旺店通ERP旗舰版");
                    serial.SetValue(string.Empty).SetState(ElementState.STATE_FOCUS);
                    return;
                }
            }
            serial.SetValue(string.Empty);
            Element element = null;
            // The serial is looked up first to find which spec's row should receive it.
            var snDetail = (IDictionary<string, object>) DB.Call("wms.StockPd.getSN", serialNo);
            int specOldId = snDetail["spec_id"].ToInteger();
            // Live rows are matched first; several matches fall back to the checked row, as in
            // findSelectSpecElement.
            List<Element> elements = this.FindAll(string.Format("#stock_pd_detail_list>tr:not([deleted])[data-spec_id={0}]", specOldId));
            if (elements.Count == 1)
            {
                element = elements[0];
            }
            else if (elements.Count > 1)
            {
                elements = elements.FindAll(e => e.GetState(ElementState.STATE_CHECKED));
                if (elements.Count == 0)
                {
                    Alert("该货品在页面中存在多条，请选中要添加数量的行", false, "旺店通ERP旗舰版");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    if (audio != null) audio.Play("f");
                    return;
                }
                else if (elements.Count > 1)
                {
                    Alert("请不要同时选中多行货品", false, "旺店通ERP旗舰版");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    if (audio != null) audio.Play("f");
                    return;
                }
                else
                {
                    element = elements[0];
                }
            }
            else if (elements.Count == 0)
            {
                // With no live row, a row marked deleted for the spec is restored and used.
                elements = this.FindAll(string.Format("#stock_pd_detail_list>tr[deleted][data-spec_id={0}]", specOldId));
                if (elements.Count >= 1)
                {                    
                    element = elements[0];
                    element.RemoveAttr("deleted");
                }
            }

            if (element == null)
            {
                Alert("请选择对应货品", false, "旺店通ERP旗舰版");
                serial.SetState(ElementState.STATE_FOCUS);
                return;
            }

            // A row with an invalid num cell is skipped silently.
            if (element.Exists("td[field='num'][invalid]")) return;

            int recId = element.RecId();

            // Rows whose RecId is not positive are refused.
            if (recId <= 0)
            {
                Alert("货品不存在", false, "旺店通ERP旗舰版");
                serial.SetState(ElementState.STATE_FOCUS);
                return;
            }
            try
            {
                DB.Call("wms.StockPd.insertSNDetail", recId, serialNo);
            }
            catch (DbException dbEx)
            {
                ShowException(dbEx);
                serial.SetState(ElementState.STATE_FOCUS);
                return;
            }

            // The row is checked first because OnSerialQuery works on the checked row.
            this.listViewItemSetChecked(element);
            this.OnSerialQuery();
            RefreshRowColor(element);
            CalcGoodsTotal();
        }

        [Click("[import_code='pd_sn'] button")]
        private void OnImportSN(Element btn)
        {
            if (this.args == 0)
            {
                Alert("请选择盘点单", false, "旺店通ERP旗舰版");
                return;
            }

            // A dictionary result is shown as an error; the order is reloaded either way.
            var sn = Q("[import_code=pd_sn]").Import(this.args);
            if (sn is Dictionary<string, object>)
            {
                ShowException(sn);
            }


            this.LoadPdOrder(this.args);
        }

        #endregion

        /// <summary>
        /// Makes the given row the only checked row of its table; a null row or a missing table
        /// does nothing.
        /// </summary>
        protected void listViewItemSetChecked(Element tr)
        {
            if (tr != null)
            {
                Element table = tr.SelectParent("table");
                if (table != null)
                {
                    table.UnselectAll();
                    tr.SetState(ElementState.STATE_CHECKED);
                }
            }
        }

        [Click("#btn_sn_delete")]
        private void OnClickSnDelete()
        {
            if (!this.haveSN)
                return;

            // Deletion needs a checked detail row and at least one selected serial.
            Element element = Q("#stock_pd_detail_list>tr:checked");
            if (element == null)
            {
                Alert("请选择对应货品", false, "旺店通ERP旗舰版");
                return;
            }
            List<int> selected = Q("#stock_pd_sn_list").SelectedRowsId();
            if (selected.Count <= 0)
            {
                Alert("请选择要删除的序列号编码", false, "旺店通ERP旗舰版");
                return;
            }
            if (!Confirm("确定删除所选序列号吗?","旺店通ERP旗舰版")) return;

            DB.Call("wms.StockPd.deleteSNDetail", selected);
            // Re-querying refreshes the serial list and the row's count.
            this.OnSerialQuery();
        }

        [Click("#btn_serial_query")]
        protected void OnSerialQuery()
        {
            // Binds the checked row's serials, filtered by #edt_serial_number, and sets new_num to
            // the serial total and num2 to that total divided by unit_ratio, a ratio of 0 counting
            // as 1.
            Element element = Q("#stock_pd_detail_list>tr:checked");
            if (element == null)
            {
                Alert("请选择要查询的货品", false, "旺店通ERP旗舰版");
                return;
            }
            int recId = element.RecId();
            string serialNo = Q("#edt_serial_number").StringValue;
            serialNo = serialNo.Trim();
            Q("#stock_pd_sn_list").DbPageBind("wms.StockPd.getSNDetail", recId,serialNo);
            decimal total_count = Q("#total_count").GetValue().ToDecimal(0);
            element.Field("new_num").SetValue(ModelUtils.ToGoodsNum(total_count));
            decimal unit_ratio = element.Field("unit_ratio").DecimalValue;
            if (unit_ratio == 0) unit_ratio = 1;
            element.Field("num2").SetValue(ModelUtils.ToGoodsTrimNum(total_count / unit_ratio));
            // The row is marked changed; color and total are left to the caller.
            element.SetAttr("changed", "1");
        }
	}
}
