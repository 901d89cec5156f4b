/*
 * Wires the trade window's search-filter pickers, its batch order-split menu commands and its SMS
 * command to modal dialogs. Each filter picker reads a comma-separated id list from a hidden field
 * and fills a TradeSelectGoodsParams object. The dialog edits that object, and on OK the handler
 * writes the ids, a count label and mode or relation values back into the page. Split commands
 * gather their options from a dialog, then pass a lambda over the selected trade ids to
 * BatchProcess. Some of them are wrapped in BatchForce, which supplies forcePwd, and most then
 * refresh #trade_list. The area picker, the area clearing, the clear-all handler and the search
 * handlers share the receiverArea, allArea and goodsRelation fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Control;
using LorreZo.Model;
using fastJSON;


namespace LorreZo.Control
{
	internal abstract partial class TradeEditableWindow : BaseWindow<Dictionary<string, object>>
	{
		#region 搜索
		/// <summary>
		/// Exclusion picker: the ids stored in #not_contain_spec, such as "3,7,12", become
		/// curTargetIds and are sent to TradeSelectGoodsWindow with isContain false.
		/// </summary>
		[Htmlayout.Click( "#btn_not_contain_spec" )]
		private void OnClickNotContainSpec()
		{
			string curTargetIdScript = this.Q( "#not_contain_spec" ).Value.ToString();
			int notContainMode = this.Q( "[qp=not_contain_mode]" ).IntegerValue;
			List<int> curTargetIds = new List<int>();
			// RemoveEmptyEntries drops blank pieces, so "3,,7" parses to [3,7]. Int32.Parse throws
			// FormatException on any non-numeric piece.
			if( curTargetIdScript != string.Empty )
			{
				foreach( var curTargetId in curTargetIdScript.Split( new char[]{ ',' }, StringSplitOptions.RemoveEmptyEntries ) )
				{
					curTargetIds.Add( Int32.Parse( curTargetId ) );
				}
			}
			var goodsSelectparam = new TradeSelectGoodsParams()
			{
				curTargetIds = curTargetIds,
				showOnly = true,
				onlySpec = false,
				mode = notContainMode,
				isContain = false
			};
            // The dialog works on goodsSelectparam itself, so after OK its curTargetIds and mode
            // hold the user's new choice.
            if( DoModal<TradeSelectGoodsWindow,TradeSelectGoodsParams>( null, goodsSelectparam ) == IDOK )
			{
				var targetIds = String.Join( ",", goodsSelectparam.curTargetIds );
				var notSpecText = string.Empty;
				// The label is the id count plus "种", so three ids show "3种". An empty selection
				// leaves the label blank.
				if( goodsSelectparam.curTargetIds.Count > 0 )
				{
					notSpecText = goodsSelectparam.curTargetIds.Count.ToString()+"种";
				}
				this.Q( "#not_spec_txt" ).SetValue( notSpecText );
				this.Q( "#not_contain_spec" ).SetValue( targetIds );
				this.Q( "[qp=not_contain_mode]" ).SetValue( goodsSelectparam.mode );
			}
			else if( this.Q( "#not_contain_spec" ).GetValue().ToString() == string.Empty )
			{
				// The label and mode are reset only when no ids are stored, so cancelling the
				// dialog leaves an existing exclusion filter untouched.
				this.Q( "#not_spec_txt" ).SetValue( string.Empty );
				this.Q( "[qp=not_contain_mode]" ).SetValue( 0 );
			}		
		}

		/// <summary>
		/// Inclusion picker that keeps single-item ids in #contain_spec and suite ids in
		/// #contain_suite. It passes the stored goods relation to TradeSelectGoodsNewWindow and, on
		/// OK, writes back both lists, the mode, and the count and relation fields.
		/// </summary>
		[Htmlayout.Click( "#btn_contain_spec_new" )]
		void OnClickContainSpecNew()
		{
			string curSpecScript = this.Q( "#contain_spec" ).Value.ToString();
			string curSuiteScript = this.Q( "#contain_suite" ).Value.ToString();
			List<int> curSpecIds = new List<int>();
			List<int> curSuiteIds = new List<int>();
			int classificationCount = this.Q( "[qp=contain_goods_count]" ).IntegerValue;
			int goodsRelation = this.Q( "[qp=goods_relation]" ).IntegerValue;
			// Each hidden field is parsed on its own. An empty field gives an empty list, not
			// null, so the dialog always gets two lists.
			if( curSpecScript != string.Empty )
			{
				foreach( var curSpecId in curSpecScript.Split( new char[]{ ',' }, StringSplitOptions.RemoveEmptyEntries ) )
				{
					curSpecIds.Add( Int32.Parse( curSpecId ) );
				}
			}
			if( curSuiteScript != string.Empty )
			{
				foreach( var curSuiteId in curSuiteScript.Split( new char[]{ ',' }, StringSplitOptions.RemoveEmptyEntries ) )
				{
					curSuiteIds.Add( Int32.Parse( curSuiteId ) );
				}
			}
			var goodsSelectparam = new TradeSelectGoodsParams()
			{
				curSpecIds = curSpecIds,
				curSuiteIds = curSuiteIds,
				goodsRelevation = goodsRelation,
				showOnly = false,
				onlySpec = false
			};
            if( DoModal<TradeSelectGoodsNewWindow,TradeSelectGoodsParams>( null, goodsSelectparam ) == IDOK )
			{
				var specIds = String.Join( ",", goodsSelectparam.curSpecIds );
				var suiteIds = String.Join( ",", goodsSelectparam.curSuiteIds );
				var specText = string.Empty;
				// Spec and suite ids are counted together: 2 specs and 1 suite give "3种".
				if( goodsSelectparam.curSpecIds.Count+goodsSelectparam.curSuiteIds.Count > 0 )
				{
					specText = (goodsSelectparam.curSpecIds.Count+goodsSelectparam.curSuiteIds.Count).ToString()+"种";
				}
				this.Q( "#spec_txt_new" ).SetValue( specText );
				this.Q( "#contain_spec" ).SetValue( specIds );
				this.Q( "#contain_suite" ).SetValue( suiteIds );

				// The mode is not set on the params before the dialog opens, so the value written
				// here is whatever the dialog left on the object.
				this.Q( "[qp=contain_mode]" ).SetValue( goodsSelectparam.mode );
				// A positive relation stores the two list sizes as counts. Otherwise the counts
				// are blanked and the relation is set to 0, so stale counts never outlive the
				// relation.
				if( goodsSelectparam.goodsRelevation > 0 )
				{
					this.Q( "[qp=contain_goods_count]" ).SetValue( goodsSelectparam.curSpecIds.Count );
					this.Q( "[qp=contain_suite_count]" ).SetValue( goodsSelectparam.curSuiteIds.Count );
					this.Q( "[qp=goods_relation]" ).SetValue( goodsSelectparam.goodsRelevation );
				}
				else
				{
					this.Q( "[qp=contain_goods_count]" ).SetValue( string.Empty );
					this.Q( "[qp=contain_suite_count]" ).SetValue( string.Empty );
					this.Q( "[qp=goods_relation]" ).SetValue( 0 );
				}
			}		
			else if( this.Q( "#contain_spec" ).GetValue().ToString() == string.Empty && this.Q( "#contain_suite" ).GetValue().ToString() == string.Empty )
			{
				// After a cancel, everything is reset only when both the spec and suite fields are
				// empty.
				this.Q( "#spec_txt_new" ).SetValue( string.Empty );
				this.Q( "[qp=contain_goods_count]" ).SetValue( string.Empty );
				this.Q( "[qp=contain_suite_count]" ).SetValue( string.Empty );
				this.Q( "[qp=goods_relation]" ).SetValue( 0 );
			}			
		}

		/// <summary>
		/// Exclusion counterpart of OnClickContainSpecNew. It uses separate spec and suite lists
		/// and sends isContain false with the stored mode. It has no count or relation fields to
		/// maintain.
		/// </summary>
		[Htmlayout.Click( "#btn_not_contain_spec_new" )]
		void OnClickNotContainSpecNew()
		{
			string curSpecScript = this.Q( "#not_contain_spec" ).Value.ToString();
			string curSuiteScript = this.Q( "#not_contain_suite" ).Value.ToString();
			int notContainMode = this.Q( "[qp=not_contain_mode]" ).IntegerValue;
			List<int> curSpecIds = new List<int>();
			List<int> curSuiteIds = new List<int>();
			if( curSpecScript != string.Empty )
			{
				foreach( var curSpecId in curSpecScript.Split( new char[]{ ',' }, StringSplitOptions.RemoveEmptyEntries ) )
				{
					curSpecIds.Add( Int32.Parse( curSpecId ) );
				}
			}
			if( curSuiteScript != string.Empty )
			{
				foreach( var curSuiteId in curSuiteScript.Split( new char[]{ ',' }, StringSplitOptions.RemoveEmptyEntries ) )
				{
					curSuiteIds.Add( Int32.Parse( curSuiteId ) );
				}
			}
			var goodsSelectparam = new TradeSelectGoodsParams()
			{
				curSpecIds = curSpecIds,
				curSuiteIds = curSuiteIds,
				showOnly = true,
				onlySpec = false,
				mode = notContainMode,
				isContain = false
			};
			// On OK, the joined spec and suite ids, the combined "N种" label and the mode are
			// written back.
			if( DoModal<TradeSelectGoodsNewWindow,TradeSelectGoodsParams>( null, goodsSelectparam ) == IDOK )
			{
				var specIds = String.Join( ",", goodsSelectparam.curSpecIds );
				var suiteIds = String.Join( ",", goodsSelectparam.curSuiteIds );
				var specText = string.Empty;
				if( goodsSelectparam.curSpecIds.Count+goodsSelectparam.curSuiteIds.Count > 0 )
				{
					specText = (goodsSelectparam.curSpecIds.Count+goodsSelectparam.curSuiteIds.Count).ToString()+"种";
				}
				this.Q( "#not_spec_txt_new" ).SetValue( specText );
				this.Q( "#not_contain_spec" ).SetValue( specIds );
				this.Q( "#not_contain_suite" ).SetValue( suiteIds );
				this.Q( "[qp=not_contain_mode]" ).SetValue( goodsSelectparam.mode );
			}	
			else if( this.Q( "#not_contain_spec" ).GetValue().ToString() == string.Empty && this.Q( "#not_contain_suite" ).GetValue().ToString() == string.Empty )
			{
				// The label and mode are cleared only when both exclusion fields are already
				// empty.
				this.Q( "#not_spec_txt_new" ).SetValue( string.Empty );
				this.Q( "[qp=not_contain_mode]" ).SetValue( 0 );
			}						
		}

		/// <summary>
		/// Quantity-based inclusion picker. Each entry in #contain_spec_num is encoded as
		/// "targetId-num-condition", and entries are joined by commas.
		/// </summary>
		[Htmlayout.Click( "#btn_contain_spec_num" )]
		void OnClickContainSpecNum()
		{
			string curSpecScript = this.Q( "#contain_spec_num" ).Value.ToString();
			int classificationCount = this.Q( "[qp=contain_goods_count_num]" ).IntegerValue;
			int goodsRelation = this.Q( "[qp=goods_relation_num]" ).IntegerValue;
			int mode = this.Q( "[qp=contain_mode_num]" ).IntegerValue;
			// currentParams stays null when the field is empty, and is passed to the dialog as
			// null.
			List<GoodsSearchParam> curSpecParams = null;
			if( curSpecScript != string.Empty )
			{
				var curSpecScripts = curSpecScript.Split( new char[]{ ',' }, StringSplitOptions.RemoveEmptyEntries );
				if( curSpecScripts != null )
				{
					curSpecParams = new List<GoodsSearchParam>();
					foreach( var specParam in curSpecScripts )
					{
						// Example: "15-2-1,20-5-0" yields {15,2,1} and {20,5,0}. Each entry needs
						// three dash-separated integers, or the index or Parse calls throw.
						var param = specParam.Split( new char[]{ '-' }, StringSplitOptions.RemoveEmptyEntries );
						GoodsSearchParam goodsSearchParam = new GoodsSearchParam();
						goodsSearchParam.targetId = int.Parse( param[0] );
						goodsSearchParam.num = int.Parse( param[1] );
						goodsSearchParam.condition = int.Parse( param[2] );
						curSpecParams.Add( goodsSearchParam );
					}
				}
			}
			var goodsSelectparam = new TradeSelectGoodsParams()
			{
				currentParams = curSpecParams,
				goodsRelevation = goodsRelation,
				showOnly = false,
				mode = mode
			};
            if( DoModal<TradeSelectGoodsNumWindow,TradeSelectGoodsParams>( null, goodsSelectparam ) == IDOK )
			{
				string specIds = string.Empty;
				var specText = string.Empty;
				if( goodsSelectparam.currentParams.Count > 0 )
				{
					// Rebuilds the same encoding. The counter puts a comma before every entry
					// after the first, so two entries give "15-2-1,20-5-0", which the parse above
					// reads back unchanged.
					int currentCountNum = 0;
					foreach( var goodsSearchParam in goodsSelectparam.currentParams )
					{
						currentCountNum ++;
						if( currentCountNum > 1 )
						{
							specIds += ","+goodsSearchParam.targetId + "-" + goodsSearchParam.num + "-" + goodsSearchParam.condition;
						}
						else
						{
							specIds += goodsSearchParam.targetId + "-" + goodsSearchParam.num + "-" + goodsSearchParam.condition;
						}
					}
					// The label counts entries, not quantities: two entries give "2种" whatever
					// their num values are.
					specText = goodsSelectparam.currentParams.Count.ToString()+"种";
				}
				this.Q( "#spec_txt_num" ).SetValue( specText );
				this.Q( "#contain_spec_num" ).SetValue( specIds );
				this.Q( "[qp=contain_mode_num]" ).SetValue( goodsSelectparam.mode );
				// With a positive relation, the count field is set to the number of entries and
				// the relation is stored. Otherwise both are reset.
				if( goodsSelectparam.goodsRelevation > 0 )
				{
					classificationCount = goodsSelectparam.currentParams.Count;
					this.Q( "[qp=contain_goods_count_num]" ).SetValue( classificationCount );
					this.Q( "[qp=goods_relation_num]" ).SetValue( goodsSelectparam.goodsRelevation );
				}
				else
				{
					this.Q( "[qp=contain_goods_count_num]" ).SetValue( string.Empty );
					this.Q( "[qp=goods_relation_num]" ).SetValue( 0 );
				}
			}		
			else if( this.Q( "#contain_spec_num" ).GetValue().ToString() == string.Empty )
			{
				// A cancel with no stored entries resets the label, the count, the relation and
				// the mode.
				this.Q( "#spec_txt_num" ).SetValue( string.Empty );
				this.Q( "[qp=contain_goods_count_num]" ).SetValue( string.Empty );
				this.Q( "[qp=goods_relation_num]" ).SetValue( 0 );
				this.Q( "[qp=contain_mode_num]" ).SetValue( 0 );
			}
		}

		/// <summary>
		/// Sends the current receiverArea and allArea to the area dialog, and on OK takes both back
		/// from the params object.
		/// </summary>
		[Htmlayout.Click( "#btn_select_area" )]
		void OnClickSelectArea()
		{
			var areaParam = new AreaSelectNewParams(){ Title="省市区选择", SelectedArea=receiverArea, allArea=allArea };
			if( DoModal<AreaSelectNewWindow, AreaSelectNewParams>(null, areaParam) == IDOK )
			{
				receiverArea = areaParam.SelectedArea;
				allArea = areaParam.allArea;
				// The field shows "已选择" when all areas or at least one area is chosen. Otherwise
				// it is blanked.
				if( allArea || receiverArea.Count > 0 )
				{
					Q("#receiver_area_ext").SetValue( "已选择" );
					// The JSON copy of the selection is written only when the page has the
					// optional #receiver_area_ext_json element.
					if(Exists("#receiver_area_ext_json"))
					{
						Q("#receiver_area_ext_json").SetValue(CommonUtil.JSON.Stringify(receiverArea));
					}
				}
				else
				{
					Q("#receiver_area_ext").SetValue( string.Empty );
					if(Exists("#receiver_area_ext_json"))
					{
						Q("#receiver_area_ext_json").SetValue( string.Empty );
					}
				}
			}
		}

		/// <summary>
		/// Clears the area filter only when the click lands on the field's icon. Clicks on the rest
		/// of the field return at once.
		/// </summary>
		[Htmlayout.Event(Code = 0x0001, Cmd = 0x8003, Target = "#receiver_area_ext")]
		void OnMouseClearReceiverArea( Htmlayout.Element e, MouseArguments evt)
		{
			if( !evt.IsOnIcon )
				return;
			this.Q("#receiver_area_ext").SetValue( string.Empty );
			// The field gets a fresh empty list. OnClearAll instead empties the existing list in
			// place with Clear.
			receiverArea = new List<AddressNewItem>();
			allArea = false;
			if(Exists("#receiver_area_ext_json"))
			{
				Q("#receiver_area_ext_json").SetValue( string.Empty );
			}
		}

		/// <summary>
		/// Resets the area state and goodsRelation, then calls clearConditions. Only after that
		/// does it click #btn_search, so the reload runs with the cleared conditions.
		/// </summary>
		[MouseClick("[class=clear_search]")]
		void OnClearAll()
		{
			receiverArea.Clear();
			allArea = false;
            goodsRelation = 0;
			clearConditions();
			//搜索
			Q( "#btn_search" ).SendEvent( BehaviorEvents.BUTTON_CLICK, IntPtr.Zero, 0 );
		}

		/// <summary>
		/// One handler serves five import buttons. The button id picks importType and a row limit:
		/// tid gives 1 and tradenos gives 3, both with 3000 rows. buyernick gives 4, telno 5 and
		/// fenxiao_tid 6, each with 500 rows.
		/// </summary>
		[Htmlayout.MouseClick( "#btn_search_by_tid,#btn_search_by_buyernick,#btn_search_by_tradenos,#btn_search_by_telno,#btn_search_by_fenxiao_tid" )]
		private void OnClickSearchByTid( Htmlayout.Element e )
		{
			int rowLimit = 500;
			string btnName = e.Attr( "id" );
			int importType = 0;
			
			if( btnName == "btn_search_by_tid" )
			{
				importType = 1;
				rowLimit = 3000;
			}
			else if( btnName == "btn_search_by_tradenos" )
			{
				importType = 3;
				rowLimit = 3000;
			}
			else if( btnName == "btn_search_by_buyernick" )
			{
				importType = 4;
			}
			else if( btnName == "btn_search_by_telno" )
			{
				importType = 5;
			}
			else if( btnName == "btn_search_by_fenxiao_tid" )
			{
				importType = 6;
			}

			// When usePageParam is true, the current page conditions are carried over. The result
			// must not already hold "import_no_type", because Dictionary.Add throws on a duplicate
			// key.
			var queryParams = usePageParam ? getTradeQueryParams() : new Dictionary<string, object>();
			queryParams.Add( "import_no_type", importType );

			// Types 1, 3, 4 and 5 get their own title and column name, and any other type gets the
			// distributor labels. openType becomes 2 only when morePopupFlag is "trade_check".
			var columns = new ExcelColumnImportParams() 
			{ 
				Title = ( importType==1 ? "导入原始单号" : importType==3 ? "导入订单编号" : importType==4 ? "导入客户网名" : importType==5 ? "导入电话号码" : "导入分销原始单号" ),
				ColumnName = ( importType==1 ? "原始单号" : importType==3 ? "订单编号" : importType==4 ? "客户网名" : importType==5 ? "电话号码" : "分销原始单号"),
				MaxCharCount = 39,
				openType = morePopupFlag == "trade_check" ? 2 : 0,
				idType = importType,
				queryParams = queryParams,
				morePopupFlag = this.morePopupFlag,
				MaxRowCount = rowLimit
			};

			if( DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>( null, columns ) == IDOK )
			{
				//刷新条件页面
				var queryWnd = this.Q("widget[wnd_class=SearchConditionWindow]");
				// The condition window is found through its phwnd attribute, which is read as a
				// window handle. Its #btn_refresh is clicked so it reflects the import, and a zero
				// handle skips this step.
				if(queryWnd != null && queryWnd.IsValid())
				{
					IntPtr hwnd = new IntPtr(queryWnd.Attr("phwnd").ToInteger());
					if(hwnd != IntPtr.Zero)
					{
						var querywindow = Htmlayout.Window.FromHWND(hwnd);
						var element = querywindow.Q("#btn_refresh");
						if(element != null)
						{
							element.SendEvent( BehaviorEvents.BUTTON_CLICK, IntPtr.Zero, 0 );
						}
					}
				}
				
				//获取数据并绑定
				BindTradeQuery( queryParams, columns.ColumnData );
				// Only tid (1) and tradenos (3) imports go on to the missing-number check. Other
				// types stop after binding.
				int importNoType = queryParams["import_no_type"].ToInteger();
		        if( importNoType != 1 && importNoType != 3 ) 
		        	return;
        		// The check gets the imported column data, the type and tradeStatusToHandle. A
        		// non-empty message is shown in ImportSelectLackWindow.
        		string message = (string)DB.Call("sales.TradeQuery.checkBatchFindNo",columns.ColumnData,importNoType,tradeStatusToHandle);
				if( message != string.Empty )
				{
					var param = new ImportSelectLackParams();
                	param.msg = message;
                	if( DoModal<ImportSelectLackWindow, ImportSelectLackParams>( null, param ) == IDOK )
					{
                		// If that dialog is confirmed, the handler calls itself with the same
                		// button element and reopens the import. This repeats for as long as the
                		// user keeps confirming.
                		var importContent = this.Q( string.Format("[id={0}]", btnName) );
                		if( importContent != null )
                		{
                			OnClickSearchByTid( importContent );
                		}
					}
				}						
			}
		}
        
		#endregion
		#region 订单拆分
		/// <summary>
		/// The split handlers share one pattern: a lambda over the trade ids, a confirmation text,
		/// the error title "拆分失败原因", two flags and a refresh setting go to BatchProcess, and then
		/// #trade_list is refreshed.
		/// </summary>
		[Htmlayout.Command( "#mnu_split_api" )]
		void OnClickSplitApi(  )
		{
			BatchProcess( ( tradeIds ) =>
			{
				return SplitApi( tradeIds );
			}, "确认将订单按原始单全部拆开?", "拆分失败原因", false, false, this.isNeedRefreshSetting);
			this.Q( "#trade_list" ).DbRefresh();
		}		

		/// <summary>
		/// Cancelling TradeTripleSelectWindow aborts. On OK, the dialog must have put
		/// "tripleSplitGift" in dict, or the indexer throws KeyNotFoundException.
		/// </summary>
		[Htmlayout.Command( "#mnu_deep_split" )]
		void OnClickSplitDeep(  )
		{
			var dict = new Dictionary<string, object>();
			if( DoModal<TradeTripleSelectWindow,Dictionary<string, object>>(null, dict) != IDOK )
				return;
			bool tripleSplitGift = dict["tripleSplitGift"].ToBool();

			BatchProcess( ( tradeIds ) =>
			{
				return SplitDeep( tradeIds , tripleSplitGift);
			}, string.Empty, "拆分失败原因", false, false, this.isNeedRefreshSetting);
			this.Q( "#trade_list" ).DbRefresh();
		}		

		/// <summary>
		/// The result of isRefreshAfterSplit is passed as the last argument and also decides
		/// whether #trade_list is refreshed afterwards. The first boolean flag is true here, unlike
		/// in the other split calls.
		/// </summary>
		[Htmlayout.Command( "#mnu_stock_split_by_goods" )]
		void OnClickSplitStockLackByGoods()
		{
			bool openBatch = isRefreshAfterSplit(SalesSplitType.STOCK_LACK_SPLIT);

			var extract = splitNeedExtract(1);
			if(extract == -1) //为-1时表示客服取消操作
			{
				return;
			}

			// Only extract 1 turns extraction on. Any other non-cancel value means false.
			var extradeValue = extract == 1 ? true : false;

	        BatchProcess( ( tradeIds ) =>
	        {
	            return SplitStockLack( tradeIds, false, extradeValue );
	        },string.Empty,"拆分失败原因",true,false,openBatch);

        	if( openBatch )
        	{
        		this.Q( "#trade_list" ).DbRefresh();
        	}
	    }

		/// <summary>
		/// Returns -1 when the dialog is cancelled, and otherwise the extract value the dialog left
		/// on param. Callers pass 1 for split by goods and 2 for split by quantity.
		/// </summary>
		public int splitNeedExtract(int type)
		{
			tradeSplitNeedExtractParams param = new tradeSplitNeedExtractParams();
			param.type = type;
			if(DoModal<TradeSplitNeedExtractWindow, tradeSplitNeedExtractParams>(null, param) != IDOK)
			{
				return -1;
			}	

			return param.extract;		
		}

		/// <summary>
		/// Same flow as split by goods, but SplitStockLack gets true for its second argument. It
		/// uses isNeedRefreshSetting and always refreshes the list.
		/// </summary>
		[Htmlayout.Command( "#mnu_stock_split_by_num" )]
		void OnClickSplitStockLackByNum()
		{
			var extract = splitNeedExtract(2);
			if(extract == -1)
			{
				return;
			}

			var extradeValue = extract == 1 ? true : false;

	        BatchProcess( ( tradeIds ) =>
	        {
	            return SplitStockLack( tradeIds, true, extradeValue );
	        }, string.Empty, "拆分失败原因", false, false, this.isNeedRefreshSetting);
	        this.Q( "#trade_list" ).DbRefresh();
	    }

		[Htmlayout.Command( "#mnu_split_weight" )]
		void OnClickSplitStockWeight()
		{
			var weight = new DecimalInput()
			{
				Title = "输入拆分重量上限[KG]:"
			}; 
			// The split runs only after the weight dialog returns OK. The lambda reads
			// weight.Value, which holds what the user entered.
			if( DoModal<TextInputWindow, InputField[]>( null, new InputField[]{ weight } ) != IDOK )
				return;

			// BatchForce wraps the whole batch and hands the password it obtains to the split
			// call.
			this.BatchForce((forcePwd)=>{
				BatchProcess( ( tradeIds ) =>
				{
					return SplitStockWeight( tradeIds, weight.Value , forcePwd );
				}, string.Empty, "拆分失败原因", false, false, this.isNeedRefreshSetting);
			});
			this.Q( "#trade_list" ).DbRefresh();
		}
		
		[Htmlayout.Command( "#mnu_split_num" )]
		void OnClickSplitNum()
		{
			var param = new TradeSplitNumParam();
            // The dialog fills goodsType, mode and num. Both the split and the list refresh happen
            // only on OK.
            if( DoModal<TradeSplitNumWindow,TradeSplitNumParam>( null, param ) == IDOK )
            {
				this.BatchForce((forcePwd)=>{
				BatchProcess((tradeIds)=>{
						return SplitNum( tradeIds, param.goodsType, param.mode, param.num ,forcePwd);
					}, string.Empty, "拆分失败原因", false, false, this.isNeedRefreshSetting);
				});
				this.Q("#trade_list").DbRefresh();
			}
		}

		[Htmlayout.Command( "#mnu_change_print_split_num" )]
		void OnClickChangePrintSplitNum()
		{
			var param = new TradeSplitNumParam();
			// The same dialog is opened with changePrint set, and ChangePrintSplitNum is called
			// instead of SplitNum.
			param.changePrint = true;
            if( DoModal<TradeSplitNumWindow,TradeSplitNumParam>( null, param ) == IDOK )
            {
				this.BatchForce((forcePwd)=>{
				BatchProcess((tradeIds)=>{
						return ChangePrintSplitNum( tradeIds, param.goodsType, param.mode, param.num ,forcePwd);
					}, string.Empty, "拆分失败原因", false, false, this.isNeedRefreshSetting);
				});
				this.Q("#trade_list").DbRefresh();
			}
		}

		[Htmlayout.Command( "#mnu_split_volume" )]
		void OnClickSplitStockVolume()
		{
			var param = new TradeSplitVolumeParams(); 
			if(DoModal<TradeSplitVolumeWindow, TradeSplitVolumeParams>(null, param) != IDOK)
			{
				return;
			}	

			// The max and min volume are copied out of the dialog params before the batch runs.
			var maxVolume = param.maxVolume;
			var minVolune = param.minVolume;

			this.BatchForce((forcePwd)=>{
				BatchProcess( ( tradeIds ) =>
				{
					return SplitStockVolume( tradeIds, maxVolume, minVolune , forcePwd );
				}, string.Empty, "拆分失败原因", false, false, this.isNeedRefreshSetting);
			});
			this.Q( "#trade_list" ).DbRefresh();
		}
		
		[Htmlayout.Command( "#mnu_split_keyword" )]
		void OnClickSplitKeyword()
		{
			var tradelist = this.Q( "#trade_list" );
			var ids = tradelist.SelectedRowsId();
			// An empty selection shows an alert and stops before any password prompt or dialog.
			if( ids.Count == 0 )
			{
				Alert( "请选择要拆分的订单" );
				return;
			}

			this.BatchForce((forcePwd)=>{
				var param = new TradeAutoSplitParams()
				{
					TradeIds = ids,
					BatchForcePwd = forcePwd
				};
				// The keyword dialog gets the selected ids and forcePwd, and it reports failures
				// through param.ErrorList.
				if( DoModal<TradeKeywordSplitWindow,TradeAutoSplitParams>( null, param ) == IDOK )
				{
					// When there are failures, they are listed by order_id in ErrorListWindow and
					// the list is not refreshed. The list is refreshed only on OK with no
					// failures.
					if( param.ErrorList != null && param.ErrorList.Count > 0 )
					{
						errorWin = ErrorListWindow.Show( this, new ErrorListParams()
						{
							Title = "拆分失败原因",
							Key = "order_id",
							Head = new TupleList(){ { "order_no", "订单编号" }, { "error", "错误原因" } },
							DblClick = OnDblClickErrorList,
							Rows = param.ErrorList
						} );
					}
					else
						tradelist.DbRefresh();
				}
			});			
		}

		[Htmlayout.Command( "#mnu_allgoods_split" )]
		void OnClickSplitAllSpec( Htmlayout.Element e )
		{
			// The split type comes from the menu element's "type" attribute, defaulting to
			// AllGoodsSplit.Spec. Only Goods switches the confirmation wording to "货品".
			var type = e.AttrInt("type", (int)AllGoodsSplit.Spec);
			var typeName = ("单品");
			if(type == (int)AllGoodsSplit.Goods)
			{
				typeName = "货品";
			}

            BatchProcess( ( tradeIds ) =>
            {
                return SplitAllGoods( tradeIds, type );
            }, "确定按"+typeName+"全部拆分?", "拆分失败原因", false, false, this.isNeedRefreshSetting);
            this.Q( "#trade_list" ).DbRefresh();
        }		
		
		[Htmlayout.Command( "#mnu_split_spec_large_type" )]
		void OnClickSplitByLargeType( Htmlayout.Element e )
		{
			BatchProcess( ( tradeIds ) =>
			{
				// true selects the single-item large-size attribute. The suite handler below
				// passes false.
				return SplitByLargeType( tradeIds, true );
			}, "确定按单品大件属性拆分?", "拆分失败原因", false, false, this.isNeedRefreshSetting);
			this.Q( "#trade_list" ).DbRefresh();
		}
		
		[Htmlayout.Command( "#mnu_split_suite_large_type" )]
		void OnClickSuiteByLargeType( Htmlayout.Element e )
		{
			BatchProcess( ( tradeIds ) =>
			{
				return SplitByLargeType( tradeIds, false );
			}, "确定按组合装大件属性拆分?", "拆分失败原因", false, false, this.isNeedRefreshSetting);
			this.Q( "#trade_list" ).DbRefresh();
		}

		[Htmlayout.Command( "#mnu_split_spec_package_capacity" )]
		void OnClickSplitByPackageCapacity( Htmlayout.Element e )
		{
			// Of the three inputs, only the checkbox value is read. The two remarks are
			// display-only warnings.
			var NotAllowUnCapacityAlone = new CheckInput()
			{
				Title = "非箱规货品不单独拆出",
				Value = false
			};
			var remarkInput = new RemarkInput()
			{
				Title = "注意：",
				Value = "该配置开启时，如果按箱规拆分后，则非箱规不会单独拆分出来，跟随最后一个按箱规拆出的订单;",
				Color = "red",
			};
			var remarkInput2 = new RemarkInput()
			{
				Title = "举例：订单中包含10个货品A（箱规为5）和  1个货品B（无箱规），开启此配置时，则会拆分成5A ，5A+1B 两个订单。",
				Value = string.Empty,
				Color = "red"
			};
			if( BaseWindow<Dictionary<string, object>>.DoModal<TextInputWindow,InputField[]>( this, null, new InputField[]{ NotAllowUnCapacityAlone, remarkInput, remarkInput2 } ) != IDOK ) 
				return;
			bool notAllowUnCapacityAlone = NotAllowUnCapacityAlone.Value;
            
			var isMaxMultipleSplit = false;
			
            // Declining this question does not cancel the split. It runs with isMaxMultipleSplit
            // false.
            if (Confirm("是否按箱规最大倍数拆分？", "旺店通ERP旗舰版"))
            {
                isMaxMultipleSplit = true;
            }

            BatchProcess((tradeIds) =>
            {
                return SplitByPackageCapacity(tradeIds, isMaxMultipleSplit, notAllowUnCapacityAlone);
            }, null, "拆分失败原因", false, false, this.isNeedRefreshSetting);
			this.Q( "#trade_list" ).DbRefresh();
		}

		[Htmlayout.Command( "#mnu_split_goods_period" )]
		void OnClickSplitByGoodsPeriod()
		{
			// Only in the pre-preorder status is the user asked about moving trades to pending
			// preorders. In every other status, toPreorder stays false.
			bool isPreTradeStatus = tradeStatusToHandle == SalesTradeStatus.STATUS_PREV_PREORDER;
			bool toPreorder = isPreTradeStatus;

			//提示转预订单
			if( toPreorder && !Confirm("拆分后是否自动转待处理预订单?" ) ) 
			{
				toPreorder = false;
			}

			// When the preorder question was asked, BatchProcess gets an empty confirmation text,
			// so the user is not asked twice.
			string confirm = isPreTradeStatus ? string.Empty : "确定按周期送货品发货时间拆分吗?";
			
			BatchProcess( ( tradeIds ) =>
			{
				return SplitByGoodsPeriod( tradeIds, toPreorder );
			}, confirm, "拆分失败原因", false, false, this.isNeedRefreshSetting);
			this.Q( "#trade_list" ).DbRefresh();

		}
				
		[Htmlayout.Command( "#mnu_split_by_address_goods_converage" )]
		void OnClickSplitByAddressGoodsCoverage()
		{
			var tradelist = this.Q( "#trade_list" );
			// The selection is checked before the dialog opens, so nothing is shown when no rows
			// are selected.
			var ids = tradelist.SelectedRowsId();
			if( ids.Count == 0 )
			{
				Alert( "请选择要拆分的订单" );
				return;
			}
			var splitParams = new TradeAddressGoodsCoverageSplitParams();
			if( DoModal<TradeAddressGoodsCoverageSplitWindow,TradeAddressGoodsCoverageSplitParams>( null, splitParams ) == IDOK )
			{
				BatchProcess( ( tradeIds ) =>
				{
					// Goods priority, the nearest-warehouse and shop-warehouse choices and the
					// default warehouse id all come from the coverage dialog.
					return SplitByAddressGoodsCoverage( tradeIds,splitParams.goodsPriority,splitParams.nearestWarehouse,splitParams.shopWarehouse,splitParams.defaultWarehouseId );
				}, string.Empty, "拆分失败原因", false, false, this.isNeedRefreshSetting);
				this.Q( "#trade_list" ).DbRefresh();
			}
		}

		[Htmlayout.Command( "#mnu_split_goods_label" )]
		void OnClickSplitByGoodsLabel()
		{
			var tradelist = this.Q( "#trade_list" );
			var ids = tradelist.SelectedRowsId();
			if( ids.Count == 0 )
			{
				Alert( "请选择要拆分的订单" );
				return;
			}
			var splitParams = new TradeLabelSplitParams();
			if( DoModal<TradeLabelSplitWindow,TradeLabelSplitParams>( null, splitParams ) == IDOK )
			{
				BatchProcess( ( tradeIds ) =>
				{
					// The label mask, the reason id and the split-alone flag are taken from the
					// label dialog.
					return SplitByGoodsLabel( tradeIds,splitParams.labelMask ,splitParams.reasonId, splitParams.splitAlone);
				}, string.Empty, "拆分失败原因", false, false, this.isNeedRefreshSetting);
				this.Q( "#trade_list" ).DbRefresh();
			}
		}

		[Htmlayout.Command( "#mnu_split_apply_refund" )]
		void OnClickSplitApplyRefundGoods()
		{
			BatchProcess( ( tradeIds ) =>
			{
				// Splits out goods that have refund applications, after the confirmation prompt.
				return SplitApplyRefundGoods( tradeIds);
			}, "确定按申请退款拆分?", "拆分失败原因", false, false, this.isNeedRefreshSetting);
			this.Q( "#trade_list" ).DbRefresh();
		}
		#endregion

		#region 客服订单发送短信
		/// <summary>
		/// Bound both as a command and as a mouse click. It collects the checked non-header rows
		/// and skips any row where FxUtils.isFx returns true for its platform_id, which defaults to
		/// 0.
		/// </summary>
		[Htmlayout.Command( "#mnu_relate_sms" )]
		[Htmlayout.MouseClick("#mnu_relate_sms")]
		void OnCommandSms(  )
		{
			IList<int> tradeIds = new List<int>();
			this.Q( "#trade_list" ).ForEach( (element) =>
            {
				var tradeId = element.RecId();
				var platformId = element.GetData("platform_id", 0);
				if (!FxUtils.isFx(platformId))
				{
					tradeIds.Add( tradeId );
				}
			}, "tr:not(.header):checked" );
			// No eligible rows and more than 500 rows each stop with an alert before the send
			// dialog opens.
			if( tradeIds.Count == 0 )
			{
				Alert( "请选择订单（非系统供销订单）", false );
				return;
			}
			if( tradeIds.Count > 500 )
			{
				Alert( "一次最多选择500个订单发送短信", false );
				return;
			}
			Dictionary<string, object> data = new Dictionary<string, object>();
			// MsgSendWindow receives type 2 and the collected trade id list.
			data["type"] = 2;
			data["tradeIds"] = tradeIds;
			DoModal<MsgSendWindow,Dictionary<string, object>>( null, data );
		}
		#endregion
	}
}
