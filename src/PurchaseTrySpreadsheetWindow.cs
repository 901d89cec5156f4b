/*
 * Runs a trial calculation over goods rows handed in through args, and it only works in mode 1 or
 * mode 5. Each row carries spec_id, provider_id, unit_ratio and, in mode 5, warehouse_id as
 * element data, set when the row is loaded or added; the handlers read that data back. Editing
 * either quantity column keeps the other in step through unit_ratio and asks the database for a
 * days figure for the new quantity. The buttons take the checked rows (or all visible rows), sum
 * the absolute try_num per spec, merged per provider and per warehouse where the code groups them,
 * and pass the result to a DB.Call or a follow-up window. They can create purchase orders, BOM
 * purchase orders, purchase applications or production orders. Result windows opened without a
 * modal loop are kept in showlist so unloading this window closes them.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;

namespace LorreZo.Control
{
	[WindowAttribute( View = "purchase/purchase_auto/purchase_alarm_try_spreadsheet.html", Title = "采购试算", Width = 1100, Height = 600 )]
	class PurchaseTrySpreadsheetWindow : BaseWindow<PurchaseTrySpreadsheetParams>
	{
		private const string AlertTitle = "示例管理系统";

		/// <summary>
		/// The table whose rows are the trial lines; rows cloned from #purchase_list_temp are
		/// appended here, and the selectors used below skip its .header and .lv_filter rows.
		/// </summary>
		[Bind( "#purchase_list" )]
		private Element purchaseList;
		/// <summary>
		/// Custom column names loaded in OnLoad and handed to the list's attach2 call together with
		/// the query name.
		/// </summary>
		private Dictionary<string, string> specCustHeaders;
		/// <summary>
		/// The last result list opened with ErrorListWindow.Show; OnUnload closes it. Each later
		/// Show replaces the reference.
		/// </summary>
		private ErrorListWindow showlist;

		public PurchaseTrySpreadsheetWindow()
		{
		}

		/// <summary>
		/// Builds the initial table: it rejects modes other than 1 and 5, attaches the list, then
		/// appends one row per entry of args.rows.
		/// </summary>
		protected override void OnLoad()
		{
			// Only modes 1 and 5 are accepted; any other mode shows the alert and closes the
			// dialog with IDCANCEL before anything is loaded.
			if (args.mode != 1 && args.mode != 5)
			{
				Alert( "请在单品汇总、仓库+单品汇总下使用！", false, AlertTitle );
				EndDialog( IDCANCEL );
				return;
			}

			// Loads the custom names for the .sell_count columns before attach2, which needs them.
			specCustHeaders = ControlUtils.LoadCustomCountName( this, ".sell_count", false, true );

			// The list is attached even when args.rows is empty, so rows added later through
			// OnClickAddSpec bind against the same setup.
			this.purchaseList.Xcall( "attach2", "purchase.PurchaseAlarm.queryPurchaseTrySpreadsheetSpec", specCustHeaders );

			if (args.rows.Count == 0)
			{
				return;
			}

			// Each row is a clone of the hidden template row, so every row gets the same cells and
			// edit fields.
			Element purchase_temp = Q( "#purchase_list_temp >tr" );
			foreach (Dictionary<string, object> row in args.rows)
			{
				// The clone is appended first and then bound, so Bind fills a row that is already
				// inside the table.
				Element new_purchase = purchase_temp.Clone().AppendTo( this.purchaseList, true );
				new_purchase.Bind( row, null, "purchase.PurchaseAlarm.queryPurchaseTrySpreadsheetSpec", attrs: null );
				// The ids go into element data, not only into cells, because the purchase and
				// produce handlers read them with GetData; a missing key falls back to 0.
				new_purchase.SetData( "spec_id", row.GetValue( "spec_id", 0 ) );
				new_purchase.SetData( "provider_id", row.GetValue( "provider_id", 0 ) );
				// unit_ratio is stored as a decimal and later divides or multiplies the quantity.
				// For example, a ratio of 12 with try_num 24 gives try_num2 2.
				new_purchase.SetData( "unit_ratio", row.GetValue( "unit_ratio", "" ).ToDecimal() );

				// Only mode 5 rows carry their own warehouse_id. Mode 1 rows read 0, which the
				// later handlers treat as "use args.warehouseIdStr".
				if (args.mode == 5)
				{
					new_purchase.SetData( "warehouse_id", row.GetValue( "warehouse_id", 0 ) );
				}
			}
		}

		/// <summary>
		/// Closes the result window that is still open so it does not outlive this window, and
		/// clears the reference.
		/// </summary>
		protected override void OnUnload()
		{
			if (this.showlist != null)
			{
				this.showlist.EndDialog( IDOK );
				this.showlist = null;
			}
		}

		/// <summary>
		/// Fires for edit fields in non-readonly cells. It converts between the two quantity
		/// columns and then refreshes the days estimate.
		/// </summary>
		[EditValueChanged( "#purchase_list > tr > td:not(.readonly) > edit" )]
		private void OnValueChanged( Element e )
		{
			Element tr = e.SelectParent( "tr" );

			string fieldName = e.Attr( "field" );

			// If the edited field is flagged invalid, focus goes back to it and neither the
			// conversion nor the DB call runs.
			if (tr.Exists( "td> edit[field=" + fieldName + "][invalid]" ))
			{
				e.SetState( ElementState.STATE_FOCUS, 0, true );
				return;
			}

			switch (fieldName)
			{
				// try_num2 is try_num divided by the row's unit_ratio, trimmed by ModelUtils. For
				// example, try_num 30 with ratio 12 gives 2.5 before trimming.
				case "try_num":
				{
					decimal try_num = tr.Field( "try_num" ).DecimalValue;

					string val = ModelUtils.ToGoodsTrimNum( try_num / tr.GetData( "unit_ratio", "" ).ToDecimal() );


					tr.Field( "try_num2" ).SetValue( val );
					break;
				}
				// The reverse direction: try_num is try_num2 times unit_ratio. For example, 3 × 12
				// gives 36, formatted by ToGoodsNum.
				case "try_num2":
				{
					var t = tr.Field( "try_num2" ).DecimalValue * tr.GetData( "unit_ratio", "" ).ToDecimal();
					tr.Field( "try_num" ).SetValue( ModelUtils.ToGoodsNum( t ) );
					break;
				}
			}

			// Runs for both columns, passing the element that was edited, so the estimate uses the
			// integer value of whichever field changed.
			this.OnTryNumChange( e );
		}

		/// <summary>
		/// Asks the database for a days figure for the row's new quantity and writes it into
		/// try_days. The last_num cache skips repeat calls for the same quantity.
		/// </summary>
		private void OnTryNumChange( Element e )
		{
			int try_num = e.IntegerValue;
			Element tr = e.SelectParent( "tr" );
			// last_num is set only after a successful call. A quantity equal to the last answered
			// one returns early with no DB round trip.
			int lastNum = tr.GetData( "last_num", 0 );
			if (try_num == lastNum)
			{
				return;
			}

			//数量相同不需要再次计算 防止点击不计算拖动再次触发

			Dictionary<string, object> query = new Dictionary<string, object>();
			query.Add( "spec_id", tr.GetData( "spec_id", 0 ) );
			query.Add( "warehouse_id", tr.GetData( "warehouse_id", 0 ) );
			query.Add( "warehouse_ids", args.warehouseIdStr );
			query.Add( "mode", args.mode );
			query.Add( "try_num", try_num );
			// The query sends the row's spec and warehouse, the full warehouse list and the mode,
			// so the same call serves mode 1 rows (warehouse_id 0) and mode 5 rows.
			int? res = (int?)DB.Call( "purchase.PurchaseAlarm.trySalesDays", query );
			// A null result shows "--". last_num is left unchanged, so entering the same quantity
			// again queries once more.
			if (res == null)
			{
				tr.Field( "try_days" ).SetValue( "--" );
				return;
			}
			tr.SetData( "last_num", try_num, false );
			tr.Field( "try_days" ).SetValue( res );
		}

		/// <summary>
		/// Opens the 30-day window for the clicked row's spec, scoped to that row's warehouse when
		/// it has one.
		/// </summary>
		[Click( ".btn_30days" )]
		private void OnClick30Days( Element e )
		{
			Dictionary<string, object> specQueryParam = new Dictionary<string, object>();
			Element tr = e.SelectParent( "tr" );
			int warehouseId = tr.GetData( "warehouse_id", 0 );

			// A warehouse_id of 0 (every mode 1 row) falls back to the whole comma-separated
			// warehouse list from args. Mode 5 rows pass their single id instead.
			if (warehouseId == 0)
			{
				specQueryParam[ "warehouse_ids" ] = args.warehouseIdStr;
			}
			else
			{
				specQueryParam[ "warehouse_ids" ] = warehouseId;
			}

			specQueryParam[ "spec_id" ] = tr.GetData( "spec_id", 0 );

			DoModal<PurchaseTrySpreadsheet30daysWindow, Dictionary<string, object>>( null, specQueryParam );
		}

		/// <summary>
		/// Lets the user pick more specs in a selection dialog, loads their details and appends
		/// rows for ids not already in the table.
		/// </summary>
		[Click( "#btn_add_spec" )]
		private void OnClickAddSpec()
		{
			// Mode 1 keys rows by spec_id; any other mode keys them by ss_rec_id. The same name is
			// used to index the query results and to look up rows by their data attribute.
			string id_name = args.mode == 1 ? "spec_id" : "ss_rec_id";

			PurchaseTrySpreadsheetSelectParams p = new PurchaseTrySpreadsheetSelectParams();
			p.WarehouseIds = args.warehouseIdStr;
			p.mode = args.mode;
			int ret = DoModal<PurchaseTrySpreadsheetSelectWindow, PurchaseTrySpreadsheetSelectParams>( null, p );
			if (ret != IDOK)
			{
				return;
			}

			//根据spec_id获取要插入的明细数据
			Dictionary<int, IDictionary<string, object>> resSpecList = new Dictionary<int, IDictionary<string, object>>();
			// One query returns details for every selected id. The results are indexed by id so
			// the loop below can take them in the dialog's order.
			IList resAdd = DB.Call( "purchase.PurchaseAlarm.queryPurchaseTrySpreadsheetSpec", args.mode, p.ids, args.warehouseIdStr ) as IList;
			foreach (IDictionary<string, object> res in resAdd)
			{
				// Dictionary.Add throws if the query returns the same id twice.
				resSpecList.Add( res[ id_name ].ToInteger(), res );
			}

			Element purchase_temp = Q( "#purchase_list_temp >tr" );
			Element newUl;
			for (int i = 0; i < p.ids.Count; i++)
			{
				int spec_id = p.ids[ i ];

				// An id whose row already exists in the table is skipped, so adding the same spec
				// twice does not duplicate the line.
				newUl = purchaseList.Q( $"tr[data-{id_name}={spec_id}]" );
				if (newUl != null)
				{
					continue;
				}

				decimal num = p.Numbers[ i ];
				// The indexer throws if the query returned nothing for a selected id.
				IDictionary<string, object> row = resSpecList[ spec_id ];
				Element new_purchase = purchase_temp.Clone().AppendTo( this.purchaseList, true );
				new_purchase.Bind( row, null, "purchase.PurchaseAlarm.queryPurchaseTrySpreadsheetSpec", attrs: null );

				new_purchase.SetData( "spec_id", row.GetValue( "spec_id", 0 ) );
				new_purchase.SetData( "provider_id", row.GetValue( "provider_id", 0 ) );
				// Here unit_ratio is stored as it comes from the row, not converted with ToDecimal
				// as in OnLoad.
				new_purchase.SetData( "unit_ratio", row.GetValue( "unit_ratio", 0 ) );

				if (args.mode == 5)
				{
					new_purchase.SetData( "warehouse_id", row.GetValue( "warehouse_id", 0 ) );
				}
			}
		}



		/// <summary>
		/// Removes every checked data row from the table. Nothing is sent to the database.
		/// </summary>
		[Click( "#btn_del" )]
		private void OnClickDelete()
		{
			// Header rows are excluded so the column header cannot be destroyed with the data
			// rows.
			List<Element> checkes = purchaseList.A( "tr:checked:not(.header)" );
			int checkcount = checkes.Count;

			if (checkcount <= 0)
			{
				Alert( "请选择货品！", false, AlertTitle );
				return;
			}

			foreach (Element e in checkes)
			{
				e.Destroy( true, true );
			}
		}


		/// <summary>
		/// Creates a purchase order from the checked rows. It works out the warehouse and provider,
		/// lets the user confirm the provider, then opens the new-order window with per-spec
		/// quantities.
		/// </summary>
		[Click( "#btn_purchase" )]
		[MouseClick( "#opt_select_purchase" )]
		private void OnClickPurchase()
		{
			if (purchaseList.SelectedRow() == null)
			{
				Alert( "请选择要采购的货品", false, AlertTitle );
				return;
			}

			int warehouseId = 0;
			string warehouseIdStr = args.warehouseIdStr;

			// In mode 1 the first id in the comma-separated list is used. For example, "3,7" gives
			// warehouse 3.
			if (args.mode == 1)
			{
				warehouseId = warehouseIdStr.Split( new char[] { ',' } )[ 0 ].ToInteger();
			}
			else
			{
				// In mode 5 the warehouse list is rebuilt from the checked rows; the first row
				// with a non-zero warehouse_id sets warehouseId.
				HashSet<int> warehouseIds = new HashSet<int>();
				purchaseList.ForEach( delegate (Element element)
				{
					int warehouse_id = element.GetData( "warehouse_id", 0 );
					warehouseIds.Add( warehouse_id );

					if (warehouseId == 0)
					{
						warehouseId = warehouse_id;
					}
				}, "tr:checked:not(.header):not(.lv_filter)" );
				warehouseIdStr = string.Join( ",", warehouseIds );
			}

			// The provider is taken from the first checked row and only pre-fills the provider
			// dialog.
			int providerId = purchaseList.Q( "tr:checked" ).GetData( "provider_id", 0 );
			PurchaseAlarmParams warehouseInfo = new PurchaseAlarmParams { providerID = providerId, warehouseID = warehouseId, warehouseIDs = string.Join( ",", warehouseIdStr ) };
			// Nothing further happens unless the dialog returns IDOK. The provider and warehouse
			// are then read back from warehouseInfo after it closes.
			int i = DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>( null, warehouseInfo );
			if (i == IDOK)
			{
				Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
				// Sums try_num per spec_id over the checked rows; rows without a spec_id are
				// skipped.
				purchaseList.ForEach( delegate (Element element)
				{
					int spec_id = element.GetData( "spec_id", 0 );
					if (spec_id == 0)
					{
						return;
					}

					decimal num = element.Field( "try_num" ).DecimalValue;
					// Quantities are made positive, so a negative trial value still counts as that
					// many units to buy.
					num = Math.Abs( num );
					// Repeated specs add up. For example, two rows of spec 5 with -3 and 4 give 7.
					specInfo[ spec_id ] = num + specInfo.GetValue( spec_id, 0 );
				}, "tr:checked:not(.header):not(.lv_filter)" );

				PurchaseOrderParam purchaseOrderParam = new PurchaseOrderParam() { providerID = warehouseInfo.providerID, warehouseID = warehouseInfo.warehouseID, specInfo = specInfo };
				DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>( null, purchaseOrderParam );
			}
		}

		/// <summary>
		/// Does the same as OnClickPurchase, but for every visible data row rather than only the
		/// checked ones.
		/// </summary>
		[MouseClick( "#opt_all_purchase" )]
		private void OnClickPurchaseAll()
		{
			// At least one visible data row must exist; whether any row is checked does not matter
			// here.
			if (purchaseList.Q( "tr:not(.header):not(.lv_filter)" ) == null)
			{
				Alert( "请查询出要采购的货品列表", false, AlertTitle );
				return;
			}


			int warehouseId = 0;
			string warehouseIdStr = args.warehouseIdStr;

			if (args.mode == 1)
			{
				warehouseId = warehouseIdStr.Split( new char[] { ',' } )[ 0 ].ToInteger();
			}
			else
			{
				HashSet<int> warehouseIds = new HashSet<int>();
				// In mode 5 the warehouse ids still come from the checked rows only, while the
				// quantities below cover all visible rows.
				purchaseList.ForEach( delegate (Element element)
				{
					int warehouse_id = element.GetData( "warehouse_id", 0 );
					warehouseIds.Add( warehouse_id );
					if (warehouseId == 0)
					{
						warehouseId = warehouse_id;
					}
				}, "tr:checked:not(.header)" );
				warehouseIdStr = string.Join( ",", warehouseIds );
			}

			//如果此时未选择供应商提示如果先采购货品列表第一个的供应商
			int providerId = purchaseList.Q( "tr:not(.header):not(.lv_filter)" ).GetData( "provider_id", 0 );
			PurchaseAlarmParams warehouseInfo = new PurchaseAlarmParams { providerID = providerId, warehouseID = warehouseId, warehouseIDs = string.Join( ",", warehouseIdStr ) };
			int i = DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>( null, warehouseInfo );
			if (i == IDOK)
			{
				Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
				// Sums the absolute try_num per spec across all visible rows, not just the checked
				// ones.
				purchaseList.ForEach( delegate (Element element)
				{
					int spec_id = element.GetData( "spec_id", 0 );
					if (spec_id == 0)
					{
						return;
					}

					decimal num = element.Field( "try_num" ).DecimalValue;
					num = Math.Abs( num );
					specInfo[ spec_id ] = num + specInfo.GetValue( spec_id, 0 );
				}, "tr:not(.header):not(.lv_filter)" );

				PurchaseOrderParam purchaseOrderParam = new PurchaseOrderParam() { providerID = warehouseInfo.providerID, warehouseID = warehouseInfo.warehouseID, specInfo = specInfo };
				DoModal<PurchaseOrderNewWindow, PurchaseOrderParam>( null, purchaseOrderParam );
			}
		}

		/// <summary>
		/// Creates BOM purchase orders from the checked rows. It is mode 1 only, uses the first
		/// warehouse in the list and needs the provider dialog to return IDOK.
		/// </summary>
		[Click( "#btn_purchase_material" )]
		[MouseClick( "#opt_select_purchase_material" )]
		private void OnClickPurchaseMaterial()
		{
			// Only mode 1 is accepted, because the warehouse below always comes from the argument
			// list, not from the rows.
			if (this.args.mode != 1)
			{
				Alert( "请在单品汇总下使用！", false, AlertTitle );
				return;
			}

			if (purchaseList.SelectedRow() == null)
			{
				Alert( "请选择要采购的货品", false, AlertTitle );
				return;
			}

			string warehouseIdStr = args.warehouseIdStr;


			// The first id of the comma-separated warehouse list is used. A list with several
			// warehouses is not rejected here.
			int warehouseId = warehouseIdStr.Split( new char[] { ',' } )[ 0 ].ToInteger();


			//如果此时未选择供应商提示如果先采购货品列表第一个的供应商
			int providerId = purchaseList.Q( "tr:not(.header):not(.lv_filter)" ).GetData( "provider_id", 0 );
			PurchaseAlarmParams warehouseInfo = new PurchaseAlarmParams { providerID = providerId, warehouseID = warehouseId, warehouseIDs = string.Join( ",", warehouseIdStr ) };
			int i = DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>( null, warehouseInfo );
			if (i != IDOK)
				return;

			Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
			// Absolute try_num is summed per spec over the checked rows, the same way the plain
			// purchase handler does it.
			purchaseList.ForEach( delegate (Element element)
			{
				int spec_id = element.GetData( "spec_id", 0 );
				if (spec_id == 0)
				{
					return;
				}

				decimal num = element.Field( "try_num" ).DecimalValue;
				num = Math.Abs( num );
				specInfo[ spec_id ] = num + specInfo.GetValue( spec_id, 0 );
			}, "tr:checked:not(.header):not(.lv_filter)" );
			// The header carries the provider and warehouse chosen in the dialog. Each detail line
			// below repeats the provider with its spec and summed quantity.
			Dictionary<string, object> param = new Dictionary<string, object>();
			param.Add( "provider_id", warehouseInfo.providerID );
			param.Add( "warehouse_id", warehouseInfo.warehouseID );

            List<Dictionary<string, object>> productDetailList =
				new List<Dictionary<string, object>>();
			// Builds one detail per distinct spec from the summed dictionary.
			specInfo.Keys.ForEach(
				k =>
				{
                    Dictionary<string, object> detail = new Dictionary<string, object>();
                    detail.Add("spec_id", k);
                    detail.Add( "provider_id", warehouseInfo.providerID );
                    detail.Add( "num", specInfo.GetValue( k, 0 ) );

                    productDetailList.Add(detail);
				}
				);


			// The result must be a dictionary holding error_list and success_list. Both lists are
			// read without a presence check.
			IDictionary<string, object> res = DB.Call( "purchase.PurchaseOrder.createBomOrder", param, productDetailList ) as IDictionary<string, object>;
			List<object> errorList = (List<object>)res[ "error_list" ];
			List<object> successList = (List<object>)res[ "success_list" ];
			// Failures are shown in a modal list of code, name and reason first, so the success
			// view opens only after it is closed.
			if (errorList.Count != 0)
			{
				ErrorListParams p = new ErrorListParams();
				p.Title = "失败记录";
				p.Head = new TupleList
					{
						{ "no","商家编码"},
						{ "name","货品编号"},
						{ "error","错误原因"}
					};
				p.Rows = errorList;
				DoModal<ErrorListWindow, ErrorListParams>( null, p );
			}
			// Successful entries are passed back to the database to fetch display rows. The view
			// is shown without a modal loop and kept in showlist for OnUnload.
			if (successList.Count != 0)
			{
				List<object> showSuccessList = DB.Call( "purchase.PurchaseOrder.querySuccessPurchaseBomInfoForView", successList ) as List<object>;
				showlist = ErrorListWindow.Show( this, new ErrorListParams
				{
					Title = "生成采购单——结果展示",
					Head = new TupleList
					{
						{ "purchase_no","采购单编号"},
						{ "provider_name","供应商名称"},
						{ "provider_no","供应商编号"},
						{ "order_type","采购单类别"},
						{ "purchase_goods_type","货品类别"},
						{ "goods_type_count","货品种类"},
						{ "goods_count","货品总数"},
						{ "goods_fee","货品总金额"}
					},
					Rows = showSuccessList
				} );
			}
		}

		/// <summary>
		/// The all-rows version of OnClickPurchaseMaterial: the quantities come from every visible
		/// data row instead of the checked ones.
		/// </summary>
		[MouseClick( "#opt_all_purchase_material" )]
		private void OnClickPurchaseAllMaterial()
		{
			if (this.args.mode != 1)
			{
				Alert( "请在单品汇总下使用！", false, AlertTitle );
				return;
			}

			// The first visible data row must exist both for this check and for the provider
			// pre-fill below.
			if (purchaseList.Q( "tr:not(.header):not(.lv_filter)" ) == null)
			{
				Alert( "请查询出要采购的货品列表", false, AlertTitle );
				return;
			}

			string warehouseIdStr = args.warehouseIdStr;


			int warehouseId= warehouseIdStr.Split( new char[] { ',' } )[ 0 ].ToInteger();


			//如果此时未选择供应商提示如果先采购货品列表第一个的供应商
			int providerId = purchaseList.Q( "tr:not(.header):not(.lv_filter)" ).GetData( "provider_id", 0 );
			PurchaseAlarmParams warehouseInfo = new PurchaseAlarmParams { providerID = providerId, warehouseID = warehouseId, warehouseIDs = string.Join( ",", warehouseIdStr ) };
			int i = DoModal<PurchaseOrderSelectProviderWindow, PurchaseAlarmParams>( null, warehouseInfo );
			if (i != IDOK)
				return;

			// Sums the absolute try_num per spec over all visible rows; rows with spec_id 0 are
			// skipped.
			Dictionary<int, decimal> specInfo = new Dictionary<int, decimal>();
			purchaseList.ForEach( delegate (Element element)
			{
				int spec_id = element.GetData( "spec_id", 0 );
				if (spec_id == 0)
				{
					return;
				}

				decimal num = element.Field( "try_num" ).DecimalValue;
				num = Math.Abs( num );
				specInfo[ spec_id ] = num + specInfo.GetValue( spec_id, 0 );
			}, "tr:not(.header):not(.lv_filter)" );

            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("provider_id", warehouseInfo.providerID);
            param.Add("warehouse_id", warehouseInfo.warehouseID);
            List<Dictionary<string, object>> productDetailList =
                new List<Dictionary<string, object>>();
            specInfo.Keys.ForEach(
                k =>
                {
                    Dictionary<string, object> detail = new Dictionary<string, object>();
                    detail.Add("spec_id", k);
                    detail.Add("num", specInfo.GetValue(k, 0));
                    detail.Add("provider_id", warehouseInfo.providerID);

                    productDetailList.Add(detail);
                }
                );


            // The call and the handling of its two result lists match OnClickPurchaseMaterial.
            IDictionary<string, object> res = DB.Call("purchase.PurchaseOrder.createBomOrder", param, productDetailList) as IDictionary<string, object>;
			List<object> errorList = (List<object>)res[ "error_list" ];
			List<object> successList = (List<object>)res[ "success_list" ];
			if (errorList.Count != 0)
			{
				ErrorListParams p = new ErrorListParams();
				p.Title = "失败记录";
				p.Head = new TupleList
					{
						{ "no","商家编码"},
						{ "name","货品编号"},
						{ "error","错误原因"}
					};
				p.Rows = errorList;
				DoModal<ErrorListWindow, ErrorListParams>( null, p );
			}
			if (successList.Count != 0)
			{
				List<object> showSuccessList = DB.Call( "purchase.PurchaseOrder.querySuccessPurchaseBomInfoForView", successList ) as List<object>;
				showlist = ErrorListWindow.Show( this, new ErrorListParams
				{
					Title = "生成采购单——结果展示",
					Head = new TupleList
					{
						{ "purchase_no","采购单编号"},
						{ "provider_name","供应商名称"},
						{ "provider_no","供应商编号"},
						{ "order_type","采购单类别"},
						{ "purchase_goods_type","货品类别"},
						{ "goods_type_count","货品种类"},
						{ "goods_count","货品总数"},
						{ "goods_fee","货品总金额"}
					},
					Rows = showSuccessList
				} );
			}
		}

		/// <summary>
		/// Creates purchase orders in bulk from the checked rows. Lines are grouped by provider and
		/// spec, and per warehouse in mode 5, then inserted with insertPurchase.
		/// </summary>
		[Click( "#btn_bulk_purchase" )]
		private void OnBtnBulkPurchase()
		{
			string warehouseIdStr = args.warehouseIdStr;
			// Parsed before the mode check. Only the mode 1 path uses warehouseId.
			int warehouseId = warehouseIdStr.Split( new char[] { ',' } )[ 0 ].ToInteger();
			if (purchaseList.SelectedRow() == null)
			{
				Alert( "请选择要采购的货品", false, AlertTitle );
				return;
			}

			//要生成的采购明细，根据仓库区分开
			Dictionary<int, List<Dictionary<string, object>>> warehouseSpecInfo = new Dictionary<int, List<Dictionary<string, object>>>();
			// Mode 1 needs exactly one warehouse. A list with a comma is refused so that all lines
			// go to a single warehouse.
			if (args.mode == 1)
			{
				if (warehouseIdStr.Contains( "," ))
				{
					Alert( "请选择一个仓库并重新计算", false, AlertTitle );
					return;
				}
				warehouseSpecInfo.Add( warehouseId, new List<Dictionary<string, object>>() );
			}
			else
			{
				// Mode 5 creates one empty bucket per distinct non-zero warehouse_id among the
				// checked rows, before any line is added.
				purchaseList.ForEach( delegate (Element element)
				{
					int warehouse_id = element.GetData( "warehouse_id", 0 );
					if (warehouse_id != 0 && !warehouseSpecInfo.ContainsKey( warehouse_id ))
					{
						warehouseSpecInfo.Add( warehouse_id, new List<Dictionary<string, object>>() );
					}
				}, "tr:checked:not(.header):not(.lv_filter)" );
			}

			// The user confirms only after the warehouse checks pass, so a refusal leaves nothing
			// half built.
			if (!Confirm( "是否根据选中的货品批量生成采购单？", AlertTitle ))
			{
				return;
			}


			List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();
			purchaseList.ForEach( delegate (Element element)
			{
				int spec_id = element.GetData( "spec_id", 0 );
				if (spec_id == 0)
				{
					return;
				}

				// Rows without a provider are dropped, because lines are merged by provider and
				// spec.
				int provider_id = element.GetData( "provider_id", 0 );
				if (provider_id == 0)
				{
					return;
				}

				decimal num = element.Field( "try_num" ).DecimalValue;
				num = Math.Abs( num );

				// Mode 1 merges into one flat list. Mode 5 merges inside the row's warehouse
				// bucket, so the same spec and provider in two warehouses stays as two lines.
				if (args.mode == 1)
				{
					//查询判断是否存在相同的 供应商id 规格id 相同的合并一起
					bool ifExist = this.existsInList( specInfo, spec_id, provider_id, num );
					// existsInList has already added num to a matching line. A new entry is
					// created only when no line matched.
					if (!ifExist)
					{
						specInfo.Add( new Dictionary<string, object>()
							{
								{ "provider_id", provider_id },
								{ "spec_id", spec_id },
								{ "num", num},
                                { "purchase_page", "purchaseDayWarning"}
							} );
					}
				}
				else
				{

					int warehouse_id = element.GetData( "warehouse_id", 0 );
					// The bucket is looked up by the row's warehouse_id, which the first pass
					// registered for every non-zero id.
					bool ifExist = this.existsInList( warehouseSpecInfo.GetValue( warehouse_id, null ), spec_id, provider_id, num );
					if (!ifExist)
					{
						warehouseSpecInfo.GetValue( warehouse_id, null ).Add( new Dictionary<string, object>()
							{
								{ "provider_id", provider_id },
								{ "spec_id", spec_id },
								{ "num", num },
                                { "purchase_page", "purchaseDayWarning"}
                            } );
					}
				}

			}, "tr:checked:not(.header):not(.lv_filter)" );

			// Having no usable lines gets the same alert in both modes. In mode 5 this means every
			// warehouse bucket is empty.
			if (args.mode == 5)
			{
				// Despite its name, this flag turns true as soon as any bucket holds a line, and
				// the alert shows only while it stays false.
				bool ifDataEmpty = false;
				foreach (var v in warehouseSpecInfo.Values)
				{
					if (v.Count != 0)
					{
						ifDataEmpty = true;
					}
				}
				if (!ifDataEmpty)
				{
					Alert( "请选择有供应商信息的单品进行采购单生成", false, AlertTitle );
					return;
				}
			}
			else
			{
				if (specInfo.Count == 0)
				{
					Alert( "请选择有供应商信息的单品进行采购单生成", false, AlertTitle );
					return;
				}
			}

			// Mode 5 inserts once per warehouse and merges all returned rows into one result view.
			if (args.mode == 5)
			{
				List<IDictionary<string, object>> showRes = new List<IDictionary<string, object>>();
				foreach (var warehouse_id in warehouseSpecInfo.Keys)
				{
					// The warehouse name is fetched once per warehouse and added to each result
					// row as the warehouse column.
					object warehouseName = DB.Call( "setting.Warehouse.getWarehouseNameById", warehouse_id );
					IList res = DB.Call( "purchase.PurchaseAlarm.insertPurchase", warehouse_id, warehouseSpecInfo.GetValue( warehouse_id, null ) ) as IList;
					foreach (IDictionary<string, object> info in res)
					{
						info.Add( "warehouse", warehouseName );
						showRes.Add( info );
					}
				}
				if (showRes.Count > 0)
				{
					this.showlist = ErrorListWindow.Show( this, new ErrorListParams
					{
						Title = "批量生成采购单明细——结果展示",
						Head = new TupleList
						{
							{ "purchase_no","采购单编号"},
							{ "provider_name","供应商名称"},
							{ "provider_no","供应商编号"},
							{ "warehouse","预计入库仓库"},
							{ "goods_type_count","货品种类"},
							{ "goods_count","货品总数"},
							{ "goods_fee","货品总额"}
						},
						Rows = showRes
					} );
				}
			}
			else
			{
				// Mode 1 makes a single insert for the one warehouse checked above.
				IList res = DB.Call( "purchase.PurchaseAlarm.insertPurchase", warehouseId, specInfo ) as IList;
				if (res.Count > 0)
				{
					this.showlist = ErrorListWindow.Show( this, new ErrorListParams
					{
						Title = "批量生成采购单明细——结果展示",
						Head = new TupleList
						{
							{ "purchase_no","采购单编号"},
							{ "provider_name","供应商名称"},
							{ "provider_no","供应商编号"},
							{ "goods_type_count","货品种类"},
							{ "goods_count","货品总数"},
							{ "goods_fee","货品总额"}
						},
						Rows = res
					} );
				}
			}
		}


		/// <summary>
		/// Creates finished-goods and raw-material purchase orders through createBomOrder from the
		/// checked rows. It is mode 1 only and needs a single warehouse.
		/// </summary>
		[Click( "#btn_bulk_purchase_material" )]
		private void OnClickBatchPurchaseMaterial()
		{
			string warehouseIdStr = args.warehouseIdStr;
			int warehouseId = warehouseIdStr.Split( new char[] { ',' } )[ 0 ].ToInteger();
			if (purchaseList.SelectedRow() == null)
			{
				Alert( "请选择要采购的货品", false, AlertTitle );
				return;
			}

			//要生成的采购明细，根据仓库区分开
			if (args.mode == 1)
			{
				// The warehouse list may hold only one id. Any other mode is refused with the
				// alert in the else branch.
				if (warehouseIdStr.Contains( "," ))
				{
					Alert( "请选择一个仓库并重新计算", false, AlertTitle );
					return;
				}
			}
			else
			{
				Alert( "请在单品汇总查询下使用！", false, AlertTitle );
				return;
			}

			if (!Confirm( "本操作将根据选中货品批量生成一个或多个成品及对应原料的采购单，是否继续？", AlertTitle ))
			{
				return;
			}


			List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();
			// Merges checked rows by provider and spec into specInfo, skipping rows without a spec
			// or a provider. Unlike the bulk purchase lines, these have no purchase_page entry.
			purchaseList.ForEach( delegate (Element element)
			{
				int spec_id = element.GetData( "spec_id", 0 );
				if (spec_id == 0)
				{
					return;
				}

				int provider_id = element.GetData( "provider_id", 0 );
				decimal num = element.Field( "try_num" ).DecimalValue;
				num = Math.Abs( num );
				// The quantity is read before this check, but a row without a provider is still
				// dropped.
				if (provider_id == 0)
				{
					return;
				}

				//查询判断是否存在相同的 供应商id 规格id 相同的合并一起
				bool ifExist = this.existsInList( specInfo, spec_id, provider_id, num );
				// A new line is added only when existsInList found no match; on a match it has
				// already added this row's quantity.
				if (!ifExist)
				{
					specInfo.Add( new Dictionary<string, object>()
							{
								{ "provider_id", provider_id },
								{ "spec_id", spec_id },
								{ "num", num }
							} );
				}
			}, "tr:checked:not(.header):not(.lv_filter)" );

            if (specInfo.Count == 0)
            {
                Alert("请选择有供应商信息的单品进行采购单生成", false, AlertTitle);
                return;
            }

                    Dictionary<string, object> param = new Dictionary<string, object>();
                    param.Add("warehouse_id", warehouseId);
                    // The header here carries only the warehouse. The provider travels on each
                    // line in specInfo.
                    IDictionary<string, object> res = DB.Call("purchase.PurchaseOrder.createBomOrder", param, specInfo) as IDictionary<string, object>;
                    List<object> errorList = (List<object>)res["error_list"];
                    List<object> successList = (List<object>)res["success_list"];
            // Failures are listed modally, then successes are shown in a window without a modal
            // loop, as in OnClickPurchaseMaterial.
            if (errorList.Count != 0)
			{
				ErrorListParams p = new ErrorListParams();
				p.Title = "失败记录";
				p.Head = new TupleList
					{
						{ "no","商家编码"},
						{ "name","货品编号"},
                        { "error","错误原因"}
					};
				p.Rows = errorList;
				DoModal<ErrorListWindow, ErrorListParams>( null, p );
			}
			if (successList.Count != 0)
			{
				List<object> showSuccessList = DB.Call( "purchase.PurchaseOrder.querySuccessPurchaseBomInfoForView", successList ) as List<object>;
				showlist = ErrorListWindow.Show( this, new ErrorListParams
				{
					Title = "生成采购单——结果展示",
					Head = new TupleList
					{
						{ "purchase_no","采购单编号"},
						{ "provider_name","供应商名称"},
						{ "provider_no","供应商编号"},
						{ "order_type","采购单类别"},
						{ "purchase_goods_type","货品类别"},
						{ "goods_type_count","货品种类"},
						{ "goods_count","货品总数"},
						{ "goods_fee","货品总金额"}
					},
					Rows = showSuccessList
				} );
			}
		}

		/// <summary>
		/// Looks for an entry with the same provider_id and spec_id. If found, it adds num to that
		/// entry's num in place and returns true; otherwise it returns false and leaves the list
		/// unchanged.
		/// </summary>
		private bool existsInList( List<Dictionary<string, object>> specInfo, int specID, int providerId, decimal num )
		{
			bool ifExist = false;
			// Callers add an entry only when this returns false, so each provider and spec pair
			// appears at most once and at most one entry can match.
			specInfo.ForEach( delegate (Dictionary<string, object> info)
			{
				if (providerId == info.GetValue( "provider_id", 0 ).ToInteger()
					&& specID == info.GetValue( "spec_id", 0 ).ToInteger())
				{
					// The stored num is changed inside the caller's list. For example, an entry
					// holding 4 that meets num 3 ends up holding 7.
					info[ "num" ] = info.GetValue( "num", 0 ).ToDecimal() + num;
					ifExist = true;
				}
				if (ifExist)
				{
					// This return leaves only the current lambda call; ForEach still goes on
					// through the rest of the list.
					return;
				}
			} );

			return ifExist;
		}

		/// <summary>
		/// Creates purchase applications in bulk from the checked rows. It follows
		/// OnBtnBulkPurchase but calls batchCreatePurchaseApply and shows application numbers.
		/// </summary>
		[Click( "#btn_batch_create_purchase_apply" )]
		private void OnClickBatchCreatePurchaseApply()
		{
			string warehouseIdStr = args.warehouseIdStr;
			int warehouseId = warehouseIdStr.Split( new char[] { ',' } )[ 0 ].ToInteger();

			// A multi-warehouse list is refused only in mode 1. This handler does not reject other
			// modes itself.
			if (args.mode == 1 && warehouseIdStr.Contains( "," ))
			{
				Alert( "请选择一个仓库并重新计算", false, AlertTitle );
				return;
			}

			if (purchaseList.SelectedRow() == null)
			{
				Alert( "请选择要采购的货品", false, AlertTitle );
				return;
			}

			// The confirmation comes after the warehouse and selection checks, but before any
			// lines are built.
			if (!Confirm( "是否根据选中的货品批量生成采购申请单？", AlertTitle ))
			{
				return;
			}


			List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();

			//要生成的采购明细，根据仓库区分开
			Dictionary<int, List<Dictionary<string, object>>> warehouseSpecInfo = new Dictionary<int, List<Dictionary<string, object>>>();
			// Warehouse buckets are built in every mode, but only the mode 5 path reads them.
			purchaseList.ForEach( delegate (Element element)
			{
				int warehouse_id = element.GetData( "warehouse_id", 0 );
				if (warehouse_id != 0 && !warehouseSpecInfo.ContainsKey( warehouse_id ))
				{
					warehouseSpecInfo.Add( warehouse_id, new List<Dictionary<string, object>>() );
				}
			}, "tr:checked:not(.header):not(.lv_filter)" );

			purchaseList.ForEach( delegate (Element element)
			{
				int spec_id = element.GetData( "spec_id", 0 );
				if (spec_id == 0)
				{
					return;
				}
				int provider_id = element.GetData( "provider_id", 0 );
				if (provider_id == 0)
				{
					return;
				}
				decimal num = element.Field( "try_num" ).DecimalValue;
				num = Math.Abs( num );
				// Mode 1 merges into the flat list. Other modes merge per warehouse bucket through
				// existsInList.
				if (args.mode == 1)
				{
					//查询判断是否存在相同的 供应商id 规格id 相同的合并一起
					bool ifExist = this.existsInList( specInfo, spec_id, provider_id, num );
					if (!ifExist)
					{
						specInfo.Add( new Dictionary<string, object>()
							{
								{ "provider_id", provider_id },
								{ "spec_id", spec_id },
								{ "num", num},
                                { "purchase_page", "purchaseDayWarning"}
							} );
					}
				}
				else
				{

					int warehouse_id = element.GetData( "warehouse_id", 0 );
					bool ifExist = this.existsInList( warehouseSpecInfo.GetValue( warehouse_id, null ), spec_id, provider_id, num );
					if (!ifExist)
					{
						warehouseSpecInfo.GetValue( warehouse_id, null ).Add( new Dictionary<string, object>()
							{
								{ "provider_id", provider_id },
								{ "spec_id", spec_id },
								{ "num", num },
                                { "purchase_page", "purchaseDayWarning"}
                            } );
					}
				}

			}, "tr:checked:not(.header):not(.lv_filter)" );

			// The emptiness check and the alert text mirror the bulk purchase handler, but name
			// purchase applications.
			if (this.args.mode == 5)
			{
				bool ifDataEmpty = false;
				foreach (var v in warehouseSpecInfo.Values)
				{
					if (v.Count != 0)
					{
						ifDataEmpty = true;
					}
				}
				if (!ifDataEmpty)
				{
					Alert( "请选择有供应商信息的单品进行采购申请单生成", false, AlertTitle );
					return;
				}
			}
			else
			{
				if (specInfo.Count == 0)
				{
					Alert( "请选择有供应商信息的单品进行采购申请单生成", false, AlertTitle );
					return;
				}
			}

			// Mode 5 calls the database once per warehouse and labels each returned row with that
			// warehouse's name.
			if (this.args.mode == 5)
			{
				List<IDictionary<string, object>> showRes = new List<IDictionary<string, object>>();
				foreach (var warehouse_id in warehouseSpecInfo.Keys)
				{
					object warehouseName = DB.Call( "setting.Warehouse.getWarehouseNameById", warehouse_id );
					IList res = DB.Call( "purchase.PurchaseAlarm.batchCreatePurchaseApply", warehouse_id, warehouseSpecInfo.GetValue( warehouse_id, null ) ) as IList;
					foreach (IDictionary<string, object> info in res)
					{
						info.Add( "warehouse", warehouseName );
						showRes.Add( info );
					}
				}
				if (showRes.Count > 0)
				{
					this.showlist = ErrorListWindow.Show( this, new ErrorListParams
					{
						Title = "批量生成采购申请单明细——结果展示",
						Head = new TupleList
						{
							{ "purchase_apply_no","采购申请单编号"},
							{ "provider_name","供应商名称"},
							{ "provider_no","供应商编号"},
							{ "warehouse","预计入库仓库"},
							{ "goods_type_count","货品种类"},
							{ "goods_count","货品总数"}
						},
						Rows = showRes
					} );
				}
			}
			else
			{
				// Any mode other than 5 makes one call with the first warehouse id and the flat
				// list.
				IList res = DB.Call( "purchase.PurchaseAlarm.batchCreatePurchaseApply", warehouseId, specInfo ) as IList;
				if (res.Count > 0)
				{
					this.showlist = ErrorListWindow.Show( this, new ErrorListParams
					{
						Title = "批量生成采购申请单明细——结果展示",
						Head = new TupleList
						{
							{ "purchase_apply_no","采购申请单编号"},
							{ "provider_name","供应商名称"},
							{ "provider_no","供应商编号"},
							{ "goods_type_count","货品种类"},
							{ "goods_count","货品总数"}
						},
						Rows = res
					} );
				}
			}


		}



		/// <summary>
		/// Creates production orders from the checked rows with a non-zero quantity. It is mode 1
		/// with a single warehouse only, and reports how many orders were created.
		/// </summary>
		[Click( "#btn_batch_produce" )]
		private void OnClickBatchProduce()
		{
			if (args.mode != 1)
			{
				Alert( "请在单品汇总查询下使用！", false, AlertTitle );
				return;
			}

			string warehouseIdStr = args.warehouseIdStr;
			int warehouseId = warehouseIdStr.Split( new char[] { ',' } )[ 0 ].ToInteger();
			if (args.mode == 1)
			{
				if (warehouseIdStr.Contains( "," ))
				{
					Alert( "请选择一个仓库并重新计算", false, AlertTitle );
					return;
				}
			}

			// Production takes only checked, visible data rows.
			List<Element> trs = this.purchaseList.A( "tr:checked:not(.header):not(.lv_filter)" );
			int checkcount = trs.Count;

			if (checkcount <= 0)
			{
				Alert( "请选择货品！", false, AlertTitle );
				return;
			}

			List<Dictionary<string, object>> productDetailList = new List<Dictionary<string, object>>();
			foreach (Element element in trs)
			{
				int spec_id = element.GetData( "spec_id", 0 );
				decimal num = element.Field( "try_num" ).DecimalValue;
				num = Math.Abs( num );
				// Rows whose absolute quantity is 0 are skipped. spec_id is not checked here,
				// unlike the purchase handlers.
				if (num <= 0)
				{
					continue;
				}

				productDetailList.Add( new Dictionary<string, object>()
				{
					{ "spec_id", spec_id },
					{ "num", num },
				} );
			}

			if (productDetailList.Count == 0)
			{
				Alert( "没有需要生产的货品！", false, AlertTitle );
				return;
			}

			// The configured process_producer_id, 0 when unset, is passed straight to
			// createForAlert.
			int parInProcessCnt = LDB.Cfg.Get( "process_producer_id", 0 );
			// The call's result is cast to int as the number of orders created, and that number is
			// shown in the message below.
			int count = ( int )DB.Call( "process.Process.createForAlert", productDetailList, warehouseId, parInProcessCnt );

			this.Alert( "生产单成功创建" + count + "个", false, AlertTitle );
		}


		/// <summary>
		/// Gathers the checked rows with a non-zero quantity, fetches their BOM data in one call
		/// and opens a new process window pre-filled with it, instead of creating orders directly.
		/// </summary>
		[Click( "#btn_merge_produce" )]
		private void OnClickMergeProduce()
		{
			if (this.args.mode != 1)
			{
				Alert( "请在单品汇总查询下使用！", false, AlertTitle );
				return;
			}
			List<Element> trs = this.purchaseList.A( "tr:checked:not(.header):not(.lv_filter)" );
			int checkcount = trs.Count;

			if (checkcount <= 0)
			{
				Alert( "请选择货品！", false, AlertTitle );
				return;
			}

			List<Dictionary<string, object>> productDetailList = new List<Dictionary<string, object>>();
			foreach (Element element in trs)
			{
				int spec_id = element.GetData( "spec_id", 0 );
				decimal num = element.Field( "try_num" ).DecimalValue;
				num = Math.Abs( num );
				if (num <= 0)
				{
					continue;
				}

				productDetailList.Add( new Dictionary<string, object>()
				{
					{ "spec_id", spec_id },
					{ "num", num },
				} );
			}

			if (productDetailList.Count == 0)
			{
				Alert( "没有需要生产的货品！", false, AlertTitle );
				return;
			}

			// One call returns the BOM information for all the collected lines. It is passed on
			// unchanged under the "bom" key.
			object bomInfo = DB.Call( "process.Process.getBomInfo", productDetailList );
			Dictionary<string, object> param = new Dictionary<string, object>()
			{
				{ "bom", bomInfo }
			};
			// The window is modal and its return value is not checked, so nothing in this table
			// changes afterwards.
			this.DoModal<ProcessNewWindow, Dictionary<string, object>>( null, param );


		}
	}
}
