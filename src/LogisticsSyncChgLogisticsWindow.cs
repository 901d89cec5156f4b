/*
 * Modal dialog that edits the logistics company and tracking number of the record whose id arrives
 * as args. Saving stores both values through one database call and closes with result 1.
 */
using System;
using System.Windows;

using Htmlayout;

using CommonUtil;

using LorreZo.Control;
using LorreZo.Model;
using LorreZo.Service;


namespace LorreZo.Control
{
    [Window( View = "sales/logistics_sync_chg_logsitcs.html", Title = "修改物流", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 480, Height = 320 )]

    internal class LogisticsSyncChgLogisticsWindow : BaseWindow<int>
    {
        public LogisticsSyncChgLogisticsWindow( )
        {
            
        }

        protected override void OnLoad( )
        {
           
        }

        [Click( "#btn_save" )]
        private void OnSave( )
        {
            int logisticsId = this.Q( "#logistics_id" ).IntegerValue;
            String logisticsNo = this.Q( "#logistics_no" ).StringValue;

            // An empty tracking number keeps the dialog open so the user can correct it, and
            // nothing is written.
            if( String.IsNullOrEmpty( logisticsNo ) )
            {
                this.Alert( "物流单号不能为空" );
                return;
            }

            LorreZo.Model.DB.Call( "sales.LogisticsSync.chgLogistics", this.args, logisticsId, logisticsNo );
            this.EndDialog( 1 );
        }
      

    }
}
