/*
 * Defines two settings dialogs for automatic virtual warehouse transfer, plus a parameter class.
 * The outer window saves through its inherited save, but only when the percent field is at most
 * 100. Its settings button opens the priority dialog. That dialog loads warehouse rows using the
 * flat bar's filter and marks any row whose checkbox is toggled. On save it checks the priorities
 * across all rows, then sends only the changed rows, each with its id, two priorities and a
 * transfer bitmask.
 */
using System;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using System.Collections.Generic;

namespace LorreZo.Control
{
    [WindowAttribute( View = "setting/strategy/virtual_warehouse_stock_auto_transfer.html",
            Title = "虚拟仓自动调拨", Style = Style.WS_DLGFRAME,
            Width = 900, Height = 650 )]
    class VirtualWarehouseStockAutoTransfer : SimpleConfigWindow
    {
        protected override void OnLoad()
        {
            base.OnLoad();
        }

        [Click("#btn_save")]
        protected void OnClickSaveSetting()
        {
            // When the check fails, an alert has already been shown and nothing is saved.
            if( !SaveCheck() ) {
                return;
            }
            OnClickSave();
        }
        bool SaveCheck()
        {
            // CompareTo(100) > 0 rejects only values above 100: 100 passes, 100.5 fails.
            if( Q( "[key='virtual_warehouse_stock_auto_transfer_percent']" ).DecimalValue.CompareTo( 100 ) > 0 ) {
                Alert( "调出上限为虚拟仓中可用数的比例不能大于100", false, "示例管理系统" );
                return false;
            }
            return true;
        }

        [Click("#btn_sys_setting")]
        protected void OnClickSetting( )
        {
            int ret = DoModal<VirtualWarehouseStockAutoTransferSetting,object>( null, new object() );
            if( ret != 1 ) {
                return;
            }
        }
       
    }

    [WindowAttribute( View = "setting/strategy/virtual_warehouse_stock_auto_transfer_setting.html",
            Title = "设置虚拟仓调拨优先级", Style = Style.WS_DLGFRAME,
            Width = 900, Height = 600 )]
    class VirtualWarehouseStockAutoTransferSetting : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click( "[field=can_transfer_in],[field=can_transfer_out]" )]
        void valueChange( Element e )
        {
            // Toggling either checkbox marks its grandparent as changed. OnClickSave collects only
            // direct tr children that carry this attribute, so the checkbox has to sit two levels
            // below its row.
            e.Parent.Parent.SetAttr( "changed", string.Empty );
        }

        [Click( "#btn_search" )]
        protected void OnClickSearch()
        {
            // Search and the initial load share this filter, built from the .flat_bar container
            // and the [qp] selector.
            Dictionary<String, Object> queryParam = this.ToQueryParam( ".flat_bar", "[qp]" );
            Q( "#virtual_warehouse_list" ).DbBind( "setting.strategy.VirtualWarehouse.queryVirtualWarehouseTransferSetting", queryParam );
        }

        [Click( "#btn_save" )]
        protected void OnClickSave()
        {
            IEnumerable<Element> virtualWarehouseList = Q( "#virtual_warehouse_list" ).Rows();
            bool check = false;
            List<int> inPriority = new List<int>();
            List<int> outPriority = new List<int>();
            // Every row is validated, not just the changed ones. For each enabled direction, the
            // priority must be non-zero and not already used in that direction. Example: three
            // rows enabled for transfer-in with priorities 1, 2 and 2 trip the check on the third
            // row. A row with priority 2 that is not enabled for transfer-in would not count.
            virtualWarehouseList.ForEach( delegate ( Element o ) {
                if( o.Field( "can_transfer_in" ).IntegerValue == 1 ) {
                    if( inPriority.Contains( o.Field( "transfer_in_priority" ).IntegerValue ) || o.Field( "transfer_in_priority" ).IntegerValue == 0 ) {
                        check = true;
                    } else {
                        inPriority.Add( o.Field( "transfer_in_priority" ).IntegerValue );
                    }
                }

                if( o.Field( "can_transfer_out" ).IntegerValue == 1 ) {
                    if( outPriority.Contains( o.Field( "transfer_out_priority" ).IntegerValue ) || o.Field( "transfer_out_priority" ).IntegerValue == 0 ) {
                        check = true;
                    } else {
                        outPriority.Add( o.Field( "transfer_out_priority" ).IntegerValue );
                    }
                    
                }
            } );

            // One flag covers both directions, so any zero or duplicate priority stops the save
            // before anything is sent.
            if( check ) {
                Alert( "启用的优先级大于0且不能重复！", false, "示例管理系统" );
                return;
            }
            
            List<Element> rowList = A( "#virtual_warehouse_list > tr[changed]:not(.header)" );
            List<virtualWarehouseSetting> settingList = new List<virtualWarehouseSetting>();
            rowList.ForEach( delegate ( Element o ) {
                virtualWarehouseSetting setting = new virtualWarehouseSetting();
                setting.warehouseId = o.GetData( "warehouse_id", 0 );
                setting.transferInPriority = o.Field( "transfer_in_priority" ).IntegerValue;
                setting.transferOutPriority = o.Field( "transfer_out_priority" ).IntegerValue;
                // Bit 0 means transfer-in and bit 1 means transfer-out. A row enabled both ways
                // sends 3, out-only sends 2, and neither sends 0. Priorities are sent even when
                // their direction is off.
                int settingMask = 0;
                if( o.Field( "can_transfer_in" ).IntegerValue == 1 ) {
                    settingMask |= 1 << 0;
                }
                if( o.Field( "can_transfer_out" ).IntegerValue == 1 ) {
                    settingMask |= 1 << 1;
                }
                setting.settingMask = settingMask;
                settingList.Add(setting);
            } );
            
            DB.Call("setting.strategy.VirtualWarehouse.updateTransferSetting", settingList);
            EndDialog( 1 );
        }

        private class virtualWarehouseSetting
        {
            public int warehouseId;
            public int transferInPriority;
            public int transferOutPriority;
            public int settingMask;
        }
    }

    /// <summary>
    /// warehouseIdList and specStock start empty. WarehouseIds, SpecInfo, SpecIds, Defects,
    /// Numbers, Details and Remarks stay null until a caller sets them. specStock nests an
    /// int-to-int map under each int key.
    /// </summary>
    class VirtualGoodsSpecSelectParams
    {
        public bool Multiple;
        public bool WithNumber;
        public bool WithRemark;
        public int WarehouseId;
        public string SpecNo;
        public bool allowEmptySelect;
        public bool queryMyWhStockSpec;
        public int[] WarehouseIds;
        public List<int> warehouseIdList = new List<int>();
        public int CountNum;
        public bool isBatchOperate;
        public Dictionary<int, Dictionary<int, int>> specStock = new Dictionary<int, Dictionary<int, int>>();
        public GoodsSpecBriefInfo SpecInfo;
        public List<int> SpecIds;
        public List<bool> Defects;
        public List<decimal> Numbers;
        public List<Dictionary<String, Object>> Details;
        public List<string> Remarks;
        public int virtualWarehouseId;
    }
}
