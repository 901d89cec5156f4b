/*
 * Main logistics-sync screen built from three parts: a paged #trade_list of sync records filtered
 * by the query fields, bottom tabs showing the checked record's goods and packages, and menu
 * commands that change sync state through database calls. Loading sets the modified-time range,
 * attaches the two tab lists and then runs the first search. Bulk commands take the selected row
 * ids, call a procedure, and rebind only those rows. The installer and logistics dialogs rebind
 * the single checked row when they return IDOK.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;

using Htmlayout;

using CommonUtil;

using LorreZo.Control;
using LorreZo.Model;
using LorreZo.Service;


namespace LorreZo.Control
{
    [Window(View = "sales/logistics_sync.html", Title = "物流同步", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 1024, Height = 768)]
    internal class LogisticsSyncWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the error list opened by OnEbillSync so that OnUnload can close it. Each new
        /// e-bill sync with errors overwrites it.
        /// </summary>
        private Window errorWin;

        public LogisticsSyncWindow( )
        {

        }

        protected override void OnLoad( )
        {
            // Null args is the ordinary opening and gets a default time window. Any non-null args
            // counts as a cross-screen query, so both time fields are cleared and do not narrow
            // it.
            if( args == null )
            {
                // The window runs from midnight 31 days back to 23:59:59 today, which covers 32
                // calendar days including today. The same value is also stored in the defval
                // attribute.
                String nowTime = Session.Now.AddDays( -31 ).ToString( "yyyy-MM-dd" ) + " 00:00:00";
                String nowTime2 = Session.Now.ToString( "yyyy-MM-dd" ) + " 23:59:59";
                this.Q( "[qp=modified_from]" ).SetValue( nowTime, true ).SetAttr( "defval", nowTime, true ); // 平常查询，修改时间为最近31天
                this.Q( "[qp=modified_to]" ).SetValue( nowTime2, true ).SetAttr( "defval", nowTime2, true );
            }
            else// 跨界面查询
            {
                this.Q( "[qp=modified_from]" ).SetValue( null, true );
                this.Q( "[qp=modified_to]" ).SetValue( null, true );
            }

            // Pairs each tab container with its query. OnBindTab binds them later with the ids of
            // the checked row.
            this.BindAttach( new Dictionary<String, String>( ) {
                { "#goods_list", "sales.TradeQuery.getTradeOrders" }, 
                { "#package_list", "sales.LogisticsSync.getLogisticsSyncExt" }
            } );

            // The first search runs only after the time fields are set, because OnSearch reads
            // them.
            OnSearch( );
        }

        protected override void OnUnload( )
        {
            // This is null unless an e-bill sync reported errors during this session of the
            // screen.
            if( errorWin != null )
            {
                errorWin.EndDialog( 1 );
            }
        }

        #region search
        [Click( "#btn_search" )]
        private void OnSearch( )
        {
            Dictionary<String, Object> queryParams = this.ToQueryParam( );

            // The time bounds are added by hand only when ToQueryParam has not already supplied
            // them, and the ContainsKey check keeps Add from throwing on a duplicate key. A field
            // holding the all-zero timestamp is left out of the query.
            if( !this.Q( "[qp=modified_from]" ).Value.Equals( "0000-00-00 00:00:00" ) && !queryParams.ContainsKey( "modified_from" ) )
            {
                queryParams.Add( "modified_from", this.Q( "[qp=modified_from]" ).Value );
            }
            if( !this.Q( "[qp=modified_to]" ).Value.Equals( "0000-00-00 00:00:00" ) && !queryParams.ContainsKey( "modified_to" ) )
            {
                queryParams.Add( "modified_to", this.Q( "[qp=modified_to]" ).Value );
            }

            this.Q( "#trade_list" ).DbPageBind( "sales.LogisticsSync.query", queryParams );
        }

        [MouseClick( "#btn_search_by_tid,#btn_search_by_logistics,#btn_search_by_tradenos,#btn_search_by_buyernick,#btn_search_by_telno" )]
        private void OnClickSearchByTid( Element e )
        {
            String id = e.Attr( "id" );

            // The tid button maps to 1, logistics to 2 and trade numbers to 3. The buyer-nick and
            // phone buttons keep 0, which the title and column text below handle the same way as
            // 3.
            int importNoType = 0;
            if ( id == "btn_search_by_tid" )
            {
                importNoType = 1;
            }
            else if ( id == "btn_search_by_logistics" )
            {
                importNoType = 2;
            }
            else if( id == "btn_search_by_tradenos" )
            {
                importNoType = 3;
            }

            ExcelColumnImportParams param = new ExcelColumnImportParams {
                Title = (importNoType == 1 ? "导入原始单号" : ( importNoType == 2 ? "导入物流单号" : "导入订单编号") ),
                ColumnName = (importNoType == 1 ? "原始单号" : ( importNoType == 2 ? "物流单号" : "订单编号") ),
                MaxCharCount = 100
             };

            // Only on IDOK is the trade list rebound. It then uses queryList with the import type
            // and the imported column values in param.ColumnData, instead of the filtered query.
            if( DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>( null, param ) == IDOK )
            {
                Dictionary<String, Object> pauseParams = new Dictionary<String, Object>( );
                pauseParams.Add( "import_no_type", importNoType );

                this.Q( "#trade_list" ).DbPageBind( "sales.LogisticsSync.queryList", pauseParams, param.ColumnData );
            }

        }
        #endregion

        #region tab
        [Expanded( "#bottom_tabs" )]
        [ClickTR( "#trade_list" )]
        private void OnTabChanged( )
        {
            // This runs both when the tab area expands and when a trade row is clicked. With no
            // checked row, nothing is bound.
            Element tr = this.Q( "#trade_list > tr:checked" );

            if( tr == null ) return;

            // Passes the row's trade_id data, or 0 when it is absent, and its record id through to
            // OnBindTab for the active tab.
            this.BindTab( "#bottom_tabs", OnBindTab, tr.GetData( "trade_id", 0 ), tr.RecId( ) );
        }
        /// <summary>
        /// The goods tab needs only the trade id, while the package tab takes the record id and the
        /// trade id. Any other tab name binds nothing.
        /// </summary>
        protected void OnBindTab( string name, Element el, int tradeId, int recId )
        {
            switch( name )
            {
                case "sys_goods":
                    {
                        Element container = this.Q( "#goods_list" );
                        container.DbBind( "sales.TradeQuery.getTradeOrders", tradeId );
                        break;
                    }
                case "package_list":
                    {
                        Element container = this.Q( "#package_list" );
                        container.DbBind( "sales.LogisticsSync.getLogisticsSyncExt", recId, tradeId );
                    }
                    break;
            }

        }

        #endregion

        #region sync related
        [Command( "#mnu_pkg_syn_again" )]
        private void OnPkgSyncLogisticsAgain( )
        {
            // Acts on the package-list selection rather than the trade list, and afterwards
            // refreshes the whole package list.
            List<int> ids = this.Q( "#package_list" ).SelectedRowsId( );
            if( ids.Count == 0 ) { this.Alert( "请选择要重新同步的物流记录" ); return; }

            LorreZo.Model.DB.Call( "sales.LogisticsSync.retryPackageSync", ids );
            this.Q( "#package_list" ).DbRefresh( );
        }

        [Command( "#mnu_syn_again" )]
        private void OnSyncLogisticsAgain( )
        {
            List<int> ids = this.Q( "#trade_list" ).SelectedRowsId( );
            if( ids.Count == 0 ) { this.Alert( "请选择要重新同步的物流记录" ); return; }

            // After a retry, only the affected trade rows are read again.
            LorreZo.Model.DB.Call( "sales.LogisticsSync.retrySync", ids );
            this.RefreshSelectedLogistics( ids );

        }

        [Command( "#mnu_syn_succ" )]
        private void OnSetSyncSuccess( )
        {
            List<int> ids = this.Q( "#trade_list" ).SelectedRowsId( );
            if( ids.Count == 0 ) { this.Alert( "请选择要设置同步成功的物流" ); return; }
            LorreZo.Model.DB.Call( "sales.LogisticsSync.setSuccess", ids );
            this.RefreshSelectedLogistics( ids );

        }

        [Command( "#mnu_syn_set_wait, #mnu_syn_set_fail" )]
        private void OnCancelSyncSuccess( Element e )
        {
            // One handler serves both menu items. The target status comes from each item's value
            // attribute and defaults to 0.
            int value = e.AttrInt( "value", 0 );
            List<int> ids = this.Q( "#trade_list" ).SelectedRowsId( );
            LorreZo.Model.DB.Call( "sales.LogisticsSync.changedSyncStatus", ids, value );
            this.RefreshSelectedLogistics( ids );
        }



        [Command( "#mnu_syn_cancel" )]
        private void OnSyncLogistics( )
        {
            List<int> ids = this.Q( "#trade_list" ).SelectedRowsId( );
            if( ids.Count == 0 ) { this.Alert( "请选择要设置取消同步的物流" ); return; }
            // The selected rows are refreshed afterwards so their new status shows.
            LorreZo.Model.DB.Call( "sales.LogisticsSync.cancelSync", ids );
            this.RefreshSelectedLogistics( ids );

        }
        #endregion

        #region 修改物流
        [Click( "#btn_chg_logsitics" )]
        [Command( "#mnu_syn_logistic" )]
        private void OnChangeLogistics( )
        {
            Element tr = this.Q( "#trade_list > tr:checked" );

            // Changing the logistics requires a checked row; a selection made without checking a
            // row is not enough.
            if( tr == null ) { this.Alert( "请选择要修改的订单！" ); return; }

            int id = tr.RecId( );
            // The record id is the dialog's args. On IDOK the row is rebound from the
            // single-record query and rec_id is set again, so later commands still find it.
            if( this.DoModal<LogisticsSyncChgLogisticsWindow, int>( null, id ) == IDOK )
            {
                tr.Bind( "sales.LogisticsSync.get", id ).SetAttr( "rec_id", id, true );
            }
        }

        #endregion

        #region 设置安装厂
        [Command( "#mnu_syn_set_install" )]
        private void OnChangeInstall( )
        {
            Element tr = this.Q( "#trade_list > tr:checked" );
            if( tr == null ) { this.Alert( "请选择要修改的订单！" ); return; }


            int shopId = tr.GetData( "shop_id", 0 );
            // A row without shop_id data gives 0 and is rejected, because the installer list is
            // queried per shop.
            if( shopId == 0 ) { this.Alert( "选择的店铺无效！" ); return; }

            int id = tr.RecId( );

            LogisticsSynInstallParams arg = new LogisticsSynInstallParams { ShopId = shopId, RecId = id };
            // The installer dialog closes with 1 even when it skipped the write, so the row is
            // reread after every save.
            if( this.DoModal<LogisticsSyncChgInstallWindow, LogisticsSynInstallParams>( null, arg ) == IDOK )
            {
                tr.Bind( "sales.LogisticsSync.get", id ).SetAttr( "rec_id", id, true );
            }
        }

        #endregion

        #region inner data 
        private void RefreshSelectedLogistics( List<int> ids )
        {
            // Reads only the given ids through the batch query, matching rows on rec_id, instead
            // of rebinding the whole paged list.
            this.RebindSelected( "#trade_list", "sales.LogisticsSync.batchQuery", "rec_id", ids, "sales.LogisticsSync.query", true );
        }
        #endregion

        [Command( "#mnu_ebill_sync" )]
        private void OnEbillSync( )
        {
            List<int> ids = this.Q( "#trade_list" ).SelectedRowsId( );
            // The call's result is cast to an IList of failures. When it is non-empty, an error
            // list keyed by id shows each tracking number and reason, and errorWin keeps it for
            // OnUnload.
            IList errors = (IList)LorreZo.Model.DB.Call( "wms.stockout.Sales.ebillSync", ids );

            if( errors.Count > 0 )
            {
                 errorWin = ErrorListWindow.Show( this, new ErrorListParams {
                     Title = "重新同步电子面单失败列表",
                     Key = "id",
                     Head = new TupleList { { "no", "物流单号" }, { "error", "错误原因" } },
                     Rows = errors
                 } );
            }

            // The selected rows are refreshed whether or not any errors came back.
            RefreshSelectedLogistics( ids );
        }

    }
}
