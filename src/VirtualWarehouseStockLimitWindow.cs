/*
 * Edits per-spec stock caps for virtual warehouses in a grid, tracking what should happen to each
 * row through attributes until save. Stored rows have a non-zero record id, while unsaved rows
 * have id 0 and are tagged new. Adding specs, importing a file and moving rows to another
 * warehouse all go through AddSpec, which creates, revives or repositions the row for a spec and
 * warehouse pair. Edits and moves set changed, and deleting a stored row sets deleted. OnClickSave
 * turns these marks into add, change and delete lists and sends them with the version id and time
 * window.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Control;

namespace LorreZo.Control
{
    [WindowAttribute( View = "setting/strategy/virtual_warehouse_stock_limit.html",
            Title = "设置商品分配上限", Style = Style.WS_OVERLAPPED,
            Width = 1200, Height = 800 )]
    class VirtualWarehouseStockLimitWindow : BaseWindow<object>
    {
        /// <summary>
        /// Maps a warehouse id, as a string, to the name shown in each row's virtual_warehouse_name
        /// cell. It is filled once in OnLoad and read by AddSpec and the import.
        /// </summary>
        IDictionary<string, Object> virtualWarehouseRelation = new Dictionary<string, object>();
        string versionId;
        
        protected override void OnLoad()
        {
            // Starting with nopic matches the #show_pic handler, which sets nopic whenever the box
            // is unchecked.
            Q( "body" ).SetAttr( "nopic", true );
            this.Q( "#goods_list" ).DbBind( "setting.strategy.VirtualWarehouse.getStockLimitList" );
            virtualWarehouseRelation = (IDictionary<string, Object>)DB.Call( "setting.strategy.VirtualWarehouse.getVirtualWarehouseRelation" );
            this.versionId = (string)DB.Call( "setting.SysSetting.get", "virtual_warehouse_stock_limit_version_id" );
            this.Q( "#begin_time" ).SetValue( (string)DB.Call( "setting.SysSetting.get", "virtual_warehouse_stock_limit_begin_time" ) );
            this.Q( "#end_time" ).SetValue( (string)DB.Call( "setting.SysSetting.get", "virtual_warehouse_stock_limit_end_time" ) );

        }

        [ Click("#btn_add_spec") ]
        void OnClickAddSpec()
        {
            // Two modal steps: pick one warehouse, then pick several specs. Cancelling either step
            // leaves the grid untouched.
            int virtualWarehouseId = 0;
            SelectInput virtualWarehouseSelect = new SelectInput { Title = string.Empty, BindSQL = "setting.strategy.VirtualWarehouse.mineAllAvailable" };
            int ret = DoModal<VirtualWarehouseTextInputWindow, InputField[]>( null, new InputField[] { virtualWarehouseSelect }, null );
            if( ret != 1 ) {
                return;
            }
            virtualWarehouseId = virtualWarehouseSelect.Value;
            GoodsSpecSelectParams args = new GoodsSpecSelectParams
            {
                Multiple = true
            };
            if( DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>( null, args ) == IDOK ) {
                // One call fetches rows for every chosen spec in the chosen warehouse. Each spec
                // takes its last matching row, with num reset to 0 so new caps start at zero.
                // Specs with no match are skipped.
                IList stockLimitByGoods = (IList)DB.Call( "setting.strategy.VirtualWarehouse.getStockLimitByGoods", args.SpecIds, virtualWarehouseId );
                for( int i = 0; i < args.SpecIds.Count; i++ ) {
                    IDictionary<string, Object> changeSpec = null;
                    for( int k = 0; k < stockLimitByGoods.Count; k++ ) {
                        IDictionary<string, Object> temp = (IDictionary<string, Object>)stockLimitByGoods[k];
                        if( temp[ "spec_id" ].ToInteger().Equals( args.SpecIds[ i ].ToInteger() ) ) {
                            changeSpec = temp;
                            changeSpec[ "num" ] = 0;
                        }
                    }
                    if( changeSpec == null ) {
                        continue;
                    }
                    // Only the last index passes lastTr, so scrolling and fix_seq run once per
                    // batch rather than once per row.
                    AddSpec( Convert.ToInt32( args.SpecIds[ i ] ), virtualWarehouseId, changeSpec, null, i == args.SpecIds.Count - 1 );
                }

            }
        }

        /// <summary>
        /// Has two modes, chosen by e. Given a row e, it moves that row to virtualWarehouseId.
        /// Without one, it adds or reuses the row for specId and virtualWarehouseId, filled from
        /// goodsSpec. It returns true when a row was added, revived or re-warehoused. It returns
        /// false when a live row for the pair already existed and was only repositioned; the import
        /// relies on this to spot duplicates.
        /// </summary>
        bool AddSpec( int specId, int virtualWarehouseId, IDictionary<string, Object> goodsSpec, Element e, bool lastTr )
        {
            Element historyTr = Q( string.Format( "#goods_list > tr[data-spec_id={0}][data-virtual_warehouse_id={1}]", specId, virtualWarehouseId ) );
            if( e != null ) {
                // A deleted row for the target pair is destroyed so the moved row can take its
                // place.
                if( historyTr != null && historyTr.AttrExists( "deleted" ) ) {
                    historyTr.Destroy();
                    historyTr = null;
                }
                if( historyTr == null ) {
                    // The moved row keeps its record id. Marking it changed makes OnClickSave send
                    // it as an update, using the warehouse id stored here through SetData.
                    e.SetAttr( "changed", 1 );
                    e.AppendToIndex( Q( "#goods_list" ), 2 );
                    e.SetData( "virtual_warehouse_id", virtualWarehouseId );
                    if( virtualWarehouseRelation[ virtualWarehouseId.ToString() ] == null ) {
                        Alert( "改仓失败，请关闭界面重试", false, "示例管理系统" );
                        return false;
                    }
                    e.Field( "virtual_warehouse_name" ).SetValue( virtualWarehouseRelation[ virtualWarehouseId.ToString() ] );
                    return true;
                } else {
                    // If the target pair already has a live row, e is left alone and the existing
                    // row is moved to index 2 instead.
                    historyTr.AppendToIndex( Q( "#goods_list" ), 2 );
                    return false;
                }
            } else {
                if( historyTr == null ) {
                    // New rows are cloned from the #goods_list_new template and tagged with record
                    // id 0 and new, which puts them in OnClickSave's add list.
                    Element newRow = Q( "#goods_list_new > tr" ).Clone();
                    newRow.AppendTo( Q( "#goods_list" ), false )
                          .Bind( goodsSpec )
                          .SetAttr( "data-spec_id", specId )
                          .SetAttr( "data-virtual_warehouse_id", virtualWarehouseId )
                          .SetAttr( "data-rec_id", 0 )
                          .SetAttr( "new", 1 );
                    newRow.Field( "num" ).SetValue( goodsSpec[ "num" ] );
                    newRow.Field( "virtual_warehouse_name" ).SetValue( virtualWarehouseRelation[ virtualWarehouseId.ToString() ] );
                    if( lastTr ) {
                        historyTr = Q( string.Format( "#goods_list > tr[data-spec_id={0}][data-virtual_warehouse_id={1}]", specId, virtualWarehouseId ) );
                        historyTr.ScrollToView( false, false );
                        Q( "#goods_list" ).Update().Xcall( "fix_seq" );
                    }
                    return true;
                } else {
                    // Reviving a deleted row clears deleted and sets changed. Save then sends an
                    // update on the same record id instead of a delete plus an insert.
                    if( historyTr.AttrExists( "deleted" ) ) {
                        historyTr.RemoveAttr( "deleted" );
                        historyTr.SetAttr( "changed", 1 );
                        historyTr.AppendTo( Q( "#goods_list" ), false );
                        historyTr.Field( "num" ).SetValue( goodsSpec[ "num" ] );
                        if( lastTr ) {
                            historyTr.ScrollToView( false, false );
                            Q( "#goods_list" ).Update().Xcall( "fix_seq" );
                        }
                        return true;
                    }
                    // An existing live row keeps its own num; only its position changes, and false
                    // tells the caller nothing was added.
                    historyTr.AppendTo( Q( "#goods_list" ), false );
                    if( lastTr ) {
                        historyTr.ScrollToView( false, false );
                        Q( "#goods_list" ).Update().Xcall( "fix_seq" );
                    }
                    return false;
                }
            }
        }

        [EditValueChanged( "#goods_list > tr:not(.header):not(.lv_filter) > td[field = num]" ) ]
        void OnValueChanged( Element e )
        {
            // OnClickSave checks this changed attribute before placing a stored row in the change
            // list.
            e.SetAttr( "changed", 1 );
        }

        [Click("#show_pic")]
        void OnClickTarget( Element e )
        {
            // Keeps nopic the inverse of the checkbox: unchecked sets it, checked removes it.
            bool value = e.BoolValue;
            if( value == false ) {
                Q( "body" ).SetAttr( "nopic", true );
            } else {
                Q( "body" ).RemoveAttr( "nopic" );
            }
        }

        [ Command( "#mnu_chg_virtual_warehouse li" ) ]
        private void OnClickChangeVirtualWarehouse( Element e, BehaviorArguments evt )
        {
            // Menu items carry the warehouse id in their value attribute. Any other element
            // supplies it as its integer value.
            Int32 virtualWarehouseId = e.TagName == "li" ? e.AttrInt( "value" ) : e.IntegerValue;
            List<Element> rows = Q( "#goods_list" ).SelectedRows();
            if( rows.Count == 0 ) {
                Alert( "请选择要更换的记录", false, "示例管理系统" );
                return;
            }
            foreach( Element row in rows ) {
                // Each selected row goes through AddSpec's move mode with lastTr false, so no
                // renumbering runs here.
                AddSpec( row.GetData( "spec_id", 0 ), virtualWarehouseId, null, row, false );
            }
        }

        [ Click( "#btn_del_spec" ) ]
        [ Command( "#mnu_delete" ) ]
        void OnClickDelete()
        {
            Element Order = Q( "#goods_list" );
            Element Rarget = Order.Q( "tr:checked" );
            if( Rarget == null ) {
                Alert( "请选择要删除的记录", false, "示例管理系统" );
                return;
            }
            if( !Confirm( "确定从列表中删除?", "示例管理系统" ) ) {
                return;
            }
            // Stored rows stay in the grid, marked deleted and unchecked, so save can send their
            // ids. Rows with id 0 exist only in the grid and are tagged delayDeleted. Clearing
            // changed and new on every checked row keeps them out of the change list.
            Order.ForEach( delegate ( Element element ) {
                if( element.RecId() != 0 ) {
                    element.SetAttr( "deleted", string.Empty, false )
                            .SetState( 0, Htmlayout.ElementState.STATE_CHECKED, true );
                } else {
                    element.SetAttr( "delayDeleted", 1, false );
                }
                element.RemoveAttr( "changed" )
                             .RemoveAttr( "new" );
            }, "tr:not(.header):checked" );
            // Unsaved rows are destroyed in a second pass. If they stayed, OnClickSave would still
            // send them as additions, because it adds every row with id 0.
            Order.A( ":root>tr[delayDeleted]" ).ForEach( delegate ( Element o ) {
                o.Destroy( false, false );
            } );

            Order.Update().Xcall( "fix_seq" );
        }
        
        [Click("#btn_del_spec" )]
        void OnClickDelSpec()
        {
            Element orderList = Q( "#goods_list" );
            // The count of selected row ids goes into the confirmation text; three selected rows
            // ask to delete 3 records.
            List<int> orderIdList = orderList.SelectedRowsId();
            int orderCount = orderIdList.Count;
            if( orderCount == 0 ) {
                Alert( "请选择要删除的货品", false, "示例管理系统" );
                return;
            }
            if( !Confirm( "确认删除选中的" + orderCount + "条记录?", "示例管理系统" ) ) {
                return;
            }
            // Checked rows are destroyed outright rather than tagged deleted, and then the list is
            // refreshed from its binding.
            Q( "#goods_list" ).A( ":root > tr:checked" ).ForEach( delegate ( Element e ) {
                e.Destroy();
            } );
            Q( "#goods_list" ).DbRefresh();
        }

        [Click( "[import_code=virtual_warehouse_stock_limit_import] button" )]
        void OnImportGoods( Element btn, BehaviorArguments evt )
        {
            bool TRUE = true;
            RowSet result = Q( "[import_code=virtual_warehouse_stock_limit_import]" ).importQuery( "setting.strategy.VirtualWarehouse.stockLimitImport" );
            if( result == null ) {
                return;
            }

            List<int> specIdList = new List<int>();
            
            // The first pass collects the distinct spec ids of rows with no error_message, so one
            // call can fetch all of them. Warehouse id 0 is passed here, not a chosen warehouse.
            foreach( Row row in result ) {
                if( row[ "error_message" ] != null && !row[ "error_message" ].ToString().Equals( string.Empty ) ) {
                    continue;
                }
                if( !specIdList.Contains( row[ "spec_id" ].ToInteger() ) ) {
                    specIdList.Add( row[ "spec_id" ].ToInteger() );
                }
            }
            IList stockLimitByGoods = (IList)DB.Call( "setting.strategy.VirtualWarehouse.getStockLimitByGoods", specIdList, 0 );
            // Holds the answer to the overwrite question in three states. It is null until the
            // first conflict; after that the user's answer is reused for every later conflict in
            // this import, so at most one prompt appears.
            bool? isOverFlow = null;
            List<Row> errorRow = new List<Row>();
            for( int i = 0; i < result.Count; i++) {
                Row row = result[ i ];
                if( row[ "error_message" ] != null && !row[ "error_message" ].ToString().Equals( string.Empty ) ) {
                    errorRow.Add( row );
                    continue;
                }
                IDictionary<string, Object> changeSpec = null;
                for( int k = 0; k < stockLimitByGoods.Count; k++ ) {
                    IDictionary<string, Object> temp = (IDictionary<string, Object>)stockLimitByGoods[ k ];
                    if( temp[ "spec_id" ].ToInteger().Equals( row["spec_id"] ) ) {
                        changeSpec = temp;
                        // The matched entry takes the imported num, so AddSpec creates or revives
                        // the row with the file's cap.
                        changeSpec[ "num" ] = row[ "num" ];
                    }
                }
                if( changeSpec == null ) {
                    continue;
                }
                int specId = row[ "spec_id" ].ToInteger();
                int virtualWarehouseId = row[ "virtual_warehouse_id" ].ToInteger();
                changeSpec[ "warehouse_name" ] = virtualWarehouseRelation[ virtualWarehouseId.ToString() ];
                bool addSpec = AddSpec( specId, virtualWarehouseId, changeSpec, null, i == result.Count - 1 );
                // False means a live row for this spec and warehouse already exists. Example: an
                // import with two such rows shows one prompt. A Yes answer writes both imported
                // nums into the existing rows and marks them changed. A No answer puts both rows
                // in the error list.
                if( !addSpec ) {
                    if( !isOverFlow.HasValue ) {
                        if( !Confirm("相同货品的库存分配上限值将覆盖修改,是否覆盖？", "示例管理系统" ) ) {
                            isOverFlow = false;
                        } else {
                            isOverFlow = true;
                        }
                    }
                    if( isOverFlow.GetValueOrDefault() == false && isOverFlow.HasValue ) {
                        row[ "error_message" ] = "导入失败，已存在对应数据，如需修改数量请手动修改";
                        errorRow.Add( row );
                    }
                    if( isOverFlow.GetValueOrDefault() == TRUE && isOverFlow.HasValue ) {
                        Element stockLimitRow = Q( string.Format( "#goods_list > tr[data-spec_id={0}][data-virtual_warehouse_id={1}]", specId, virtualWarehouseId ) );
                        if( stockLimitRow != null ) {
                            // The overwritten row is marked changed, so save sends its new cap.
                            stockLimitRow.Field( "num" ).SetValue( row[ "num" ] );
                            stockLimitRow.SetAttr( "changed", 1 );
                        }
                    }
                }
            }
            // Failed rows are shown together in one list with spec number and reason columns. This
            // covers both rows the file rejected and rows whose overwrite was declined.
            if( errorRow.Count > 0 ) {
                ErrorListWindow.Show( this, new ErrorListParams
                {
                    Title = "货品导入失败原因",
                    RowTemplate = "#spec_error_message_temp",
                    Head = new TupleList
                    {
                        { "spec_no", "商家编码" },
                        { "error_message", "失败原因" },
                    },
                    Rows = errorRow
                } );
            }
        }

        /// <summary>
        /// One grid row as it is sent on save: record id, spec, warehouse, cap, and two display
        /// values.
        /// </summary>
        private class VirtualWarehouseStockLimitParams
        {
            public int recId;
            public int specId;
            public int virtualWarehouseId;
            public int num;
            public string specNo;
            public string name;
        }
        
        [Click("#btn_save")]
        void OnClickSave()
        {
            Element stockLimitList = Q( "#goods_list" );
            List<VirtualWarehouseStockLimitParams> addList = new List<VirtualWarehouseStockLimitParams>();
            List <VirtualWarehouseStockLimitParams> changeList = new List<VirtualWarehouseStockLimitParams>();
            List<int> deleteList = new List<int>();
            // A row with a record id goes to the delete list if marked deleted, otherwise to the
            // change list if marked changed, otherwise nowhere; deleted wins over changed. Every
            // row with id 0 is added regardless of its marks, so entries in the add list always
            // have recId 0.
            stockLimitList.ForEach( delegate ( Element element ) {
            if( element.RecId() != 0 ) {
                if( element.AttrExists( "deleted" ) ) {
                    deleteList.Add( element.RecId() );
                }else if( element.AttrExists( "changed" ) ) {
                    VirtualWarehouseStockLimitParams changeItem = new VirtualWarehouseStockLimitParams();
                    changeItem.recId = element.RecId();
                    changeItem.specId = element.GetData( "spec_id", 0 );
                    changeItem.virtualWarehouseId = element.GetData( "virtual_warehouse_id", 0 );
                    changeItem.num = element.Field( "num" ).IntegerValue;
                    changeItem.specNo = element.Field( "spec_no" ).StringValue;
                    changeItem.name = element.Field( "virtual_warehouse_name" ).StringValue;
                    changeList.Add( changeItem );
                }
            } else {
                VirtualWarehouseStockLimitParams addItem = new VirtualWarehouseStockLimitParams();
                addItem.recId = element.RecId();
                addItem.specId = element.GetData( "spec_id", 0 );
                addItem.virtualWarehouseId = element.GetData( "virtual_warehouse_id", 0 );
                addItem.num = element.Field( "num" ).IntegerValue;
                addItem.specNo = element.Field( "spec_no" ).StringValue;
                addItem.name = element.Field( "virtual_warehouse_name" ).StringValue;
                addList.Add( addItem );
            }
        }, "tr:not(.header):not(.lv_filter)" );
            // The version id read in OnLoad travels back unchanged, together with the current
            // begin and end time inputs.
            IDictionary<string, object> additionalInfo = new Dictionary<string, object>();
            additionalInfo.Add( "version_id", this.versionId );
            additionalInfo.Add( "begin_time", this.Q("#begin_time").GetValue() );
            additionalInfo.Add( "end_time", this.Q("#end_time").GetValue() );
            DB.Call( "setting.strategy.VirtualWarehouse.saveVirtualWarehouseStockLimit", addList, changeList, deleteList ,additionalInfo);
           
            // The success alert and the close with 1 follow the call directly. Cancel also closes
            // with 1, so the dialog result does not tell the two apart.
            Alert( "保存成功！", false, "示例管理系统" );
            EndDialog( 1 );
        }

        [Click("#btn_cancel")]
        void OnClickCancel()
        {
            EndDialog( 1 );
        }
        [MouseClick("#btn_logs")]
        void OnClickLogs()
        {
            // Opens the log window modally; its result has no effect on this window.
            int ret = DoModal<VirtualWarehouseStockLimitLogWindow,object>( null, new object() );
            if( ret != 1 ) {
                return;
            }
        }
    }
}
