/*
 * Lists the entries of args.errorList and records which of three buttons the user pressed. On
 * load, a template row is cloned for each entry and filled with the order number, spec, goods
 * name, warehouse name, limit and out quantity. Each button stores its choice in args.clickBtn (0,
 * 1 or 2) and then closes with 1. Callers must therefore read clickBtn, not the dialog result.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;


namespace LorreZo.Control
{
    [WindowAttribute(View = "setting/strategy/virtual_warehouse_stock_limit_error.html",
                 Title = "审核提示", Style = Style.WS_DLGFRAME,
                 Width = 900, Height = 600 )]

    class VirtualWarehouseStockLimitError : BaseWindow<VirtualWarehouseOrderObj>
    {
        protected override void OnLoad()
        {
            foreach( IDictionary<string, Object> row in args.errorList ) {
                // Each entry gets a fresh clone of the #goods_list_temp row, appended to
                // #goods_list before its fields are set.
                Element test = Q( "#goods_list_temp >tr" );
                Element newRow = test.Clone();
                newRow.AppendTo( Q( "#goods_list" ) );
                newRow.Field( "order_no" ).SetValue( row[ "order_no" ] );
                newRow.Field( "spec_no" ).SetValue( row[ "spec_no" ] );
                newRow.Field( "goods_name" ).SetValue( row[ "goods_name" ] );
                newRow.Field( "virtual_warehouse_name" ).SetValue( row[ "virtual_warehouse_name" ] );
                newRow.Field( "limit_num" ).SetValue( row[ "limit_num" ] );
                newRow.Field( "out_num" ).SetValue( row[ "out_num" ] );
            }
        }

        [Click( "#btn_cancel_limit" )]
        void OnCancel()
        {
            args.clickBtn = 0;
            EndDialog( 1 );
        }

        [Click( "#btn_to_limit" )]
        void OnToLimit()
        {
            args.clickBtn = 1;
            EndDialog( 1 );
        }

        [Click( "#btn_force_check" )]
        void OnForceCheck()
        {
            args.clickBtn = 2;
            EndDialog( 1 );
        }
    }
}
