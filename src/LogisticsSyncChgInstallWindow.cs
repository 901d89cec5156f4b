/*
 * Modal dialog for choosing the installer of one logistics-sync record. On load it fills
 * #install_list with the installers queried for the shop in args. On save it writes the chosen
 * installer against the record id and closes with result 1.
 */
using System.Windows;

using Htmlayout;

using CommonUtil;

using LorreZo.Control;
using LorreZo.Model;


namespace LorreZo.Control
{
    /// <summary>
    /// 修改家装服务商弹出框
    /// </summary>
    [Window( View = "sales/install_change.html", Title = "修改家装服务商", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 400, Height = 270 )]
    internal class LogisticsSyncChgInstallWindow : BaseWindow<LogisticsSynInstallParams>
    {
        public LogisticsSyncChgInstallWindow( )
        { }
        protected override void OnLoad( )
        {
            Element installList = this.Q( "#install_list" );

            installList.DbBindSelect( "sales.LogisticsSync.queryInstallerByShop", args.ShopId );
        }

        [Click( "#btn_save" )]
        private void OnSave( )
        {
            int installer = this.Q( "#install_list" ).IntegerValue;
           
            // A negative selection or a record id of 0 or less skips the database write, but the
            // dialog still closes with 1, so the caller rebinds the row either way.
            if( installer >= 0 && args.RecId > 0 )
            {
                LorreZo.Model.DB.Call( "sales.LogisticsSync.setInstaller", args.RecId, installer );
                this.Alert( "设置成功" );
            }

            this.EndDialog( 1 );
        }


    }

    /// <summary>
    /// 物流同步设置服务商的参数
    /// </summary>
    class LogisticsSynInstallParams
    {
        public int ShopId;
        public int RecId;
    }

}
