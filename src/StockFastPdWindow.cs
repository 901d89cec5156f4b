/*
 * Runs a quick stock count for one spec in one warehouse, for either normal or defect stock.
 * OnLoad reads two config values and binds the spec header and per-position detail rows. The user
 * can add rows, pick positions and batches in sub-dialogs, and, when the date config is 1, set
 * production dates that fill in expiry dates. Save collects rows with a non-empty new_num and
 * sends them with a header in a single wms.StockPd.fastPd call. The fields set in OnLoad are read
 * by the later handlers.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Holds the warehouse, spec and defect flag that select which stock is counted.
    /// </summary>
    class FastPdParams
    {
        public int WarehouseId;
        public int SpecId;
        public bool Defect;
    }

    [Window( View = "stock/stock_pd/stock_fast_pd.html", Title = "库存快速盘点",
    Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
    Width = 1024, Height = 768 )]
    class StockFastPdWindow : BaseWindow<FastPdParams>
    {
        /// <summary>
        /// Comes from pd_qc_date_type. A value of 0 disables production date inputs; 1 makes date
        /// changes compute the expiry date.
        /// </summary>
        protected int type = 0;

        protected int expireProductionDateType = 0; //过期日期是否隔天, 0否 1是

        /// <summary>
        /// Display text written into each row's defect field; the saved value comes from
        /// args.Defect instead.
        /// </summary>
        protected string isDefect = "否";

        protected override void OnLoad()
        {

            try
            {
                type = DB.Cfg.Get("pd_qc_date_type", 0);
                expireProductionDateType = DB.Cfg.Get("expire_production_date_type", 0);
                isDefect = args.Defect ? "是" : "否";

                Q("#spec_info").DbBind("wms.StockSpec.get", args.WarehouseId, args.SpecId, args.Defect);
                Q("#goods_list").DbBind("wms.StockPd.getDetailForFastPdAdapter", args.WarehouseId, args.SpecId, args.Defect);

                ForEach(element =>
                {
                    int positionId = element.GetData("position_id", 0);
                    // Disables rows with a negative position_id other than -2, -5, -6, -9 and -12.
                    // Non-negative positions stay editable.
                    if (positionId < 0 && positionId != -2 && positionId != -5 && positionId != -6
                    && positionId != -9 && positionId != -12)
                    {
                        element.SetState(ElementState.STATE_DISABLED);
                    }

                    if(type == 0)
                    {
                        element.Field("production_date").SetState(ElementState.STATE_DISABLED);
                    }

                    element.Field("defect").SetValue(isDefect);

                }, "#goods_list > tr:not(.header)");
            }
            catch ( Exception e )
            {
                // Any failure while loading is shown and the dialog closes with IDNO.
                ShowException(e);
                EndDialog(IDNO);
            }
        }

        [Click("#btn_new_stock")]
        void OnClickNewRow()
        {
            var newRow = Q("#goods_list_temp > tr").Clone();
            var goodsList = Q("#goods_list");
            var selectedRow = goodsList.SelectedRow();

            // 将行插入在已选中的行的下一行
            if (selectedRow != null)
            {
                // A new row goes just below the selected row and copies its validity days and
                // type. That way OnProductChange can compute expiry for it; without a selection
                // the row is appended with no validity data.
                goodsList.Insert(newRow, selectedRow.Index + 1);
                newRow.Field("validity_days").SetValue(selectedRow.GetData("validity_days", 0).ToGoodsNum());
                newRow.Field("validity_type").SetValue(selectedRow.Q("widget[field='validity_type']").IntegerValue);
            }
            else
            {
                goodsList.Append(newRow);
            }

            // New rows start at position -6. Save also uses -6 when a position is 0.
            newRow.SetData("position_id", -6);
            newRow.Field("position_no").SetValue("其它未上架");

            if(type == 0)
            {
                newRow.Field("production_date").SetState(ElementState.STATE_DISABLED);
            }

            newRow.Field("defect").SetValue(isDefect);
        }

        [Click(".sel_pos")]
        void OnClickPositionSelect(Element e)
        {
            var row = e.SelectParent("tr");
            if ( row == null )
                return;
            // This local args shadows the window's args field, so the warehouse is read through
            // this.args.
            var args = new PositionSelectParams() { WarehouseId = this.args.WarehouseId };
            if ( this.DoModal<PositionSelectWindow, PositionSelectParams>( null, args ) == IDOK )
            {
                row.SetData( "position_id", args.PositionId );
                row.Field( "position_no" ).SetValue( args.PositionNO );
            }
        }

        [Click(".sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            var row = e.SelectParent("tr");
            if ( row == null )
                return;
            var spec_no = Q("#spec_no").GetValue().ToString();
            var args = new StockBatchSelectParams() { WarehouseId = this.args.WarehouseId, OtherBatch = false, SpecNo = spec_no , Defect = this.args.Defect};
            if ( this.DoModal<StockBatchSelectWindow, StockBatchSelectParams>( null, args ) == IDOK )
            {
                row.SetData( "batch_id", args.BatchId );
                row.Field( "batch_no" ).SetValue( args.BatchNO );
                // The batch dialog may also return a position. It is applied only when both the id
                // is non-zero and the number is non-null.
                if ( args.PositionId != 0 && args.PositionNo != null )
                {
                    row.SetData( "position_id", args.PositionId );
                    row.Field( "position_no" ).SetValue( args.PositionNo );
                }
            }
        }

        [Click("#btn_save")]
        void OnSave( Element e )
        {
            var elmList = Q("#goods_list");
            var details = new List<object>();

            foreach ( var row in elmList.Rows() )
            {
                // An invalid new_num in any row aborts the whole save before anything is sent.
                if(row.Exists( "[field=new_num][invalid]" ))
                {
                    Alert( "请输入有效数字" );
                    row.Field( "new_num" ).SetState( ElementState.STATE_FOCUS );
                    return;
                }

                var vals = row.Fields( true, "position_id", "batch_id", "expire_date", "defect", "new_num", "remark");
                string newNum = (string)vals["new_num"];
                // Rows left blank are not counted at all.
                if ( string.IsNullOrEmpty( newNum ) )
                { continue; }

                var positionId = vals.GetValue("position_id", 0).ToInteger();
                if(positionId == 0)
                {
                    vals["position_id"] = -6;
                }

                // Every detail takes its defect flag from args, whatever the row shows. The header
                // below maps defect to mode 2 and normal to mode 1.
                vals["defect"] = args.Defect ? 1 : 0;
                details.Add( vals );
            }
            var param = new Dictionary<string, object>()
            {
                {"warehouse_id",args.WarehouseId},
                {"spec_id",args.SpecId},
                {"defect_mode", args.Defect ? 2 : 1},
                {"remark", Q("#pd_info").Field("remark").StringValue}
            };
            // If this call throws, the success alert and EndDialog are never reached.
            DB.Call( "wms.StockPd.fastPd", param, details );
            Alert( "盘点完成" );
            EndDialog( IDOK );
        }

        [SelectChanged("[field='production_date']")]
        protected void OnProductChange(Element e)
        {
            var row = e.SelectParent("tr");
            DateTime productionDate;
            // Text that does not parse as a date leaves the expiry date unchanged.
            if (!DateTime.TryParse(e.StringValue, out productionDate))
            {
                return;
            }

            // Runs only when type is 1 and the row has non-zero validity days. Type 0 counts days:
            // 30 days gives production date plus 30, or plus 31 when expireProductionDateType is
            // 1. Any other type adds the same number as months, and only that branch goes through
            // ToLocalTime.
            if(type == 1)
            {
                var days = row.Q("td[field='validity_days']").IntegerValue;
                if(days == 0)
                {
                    return;
                }
                var validityType = row.Q("widget[field='validity_type']").IntegerValue;
                var expiryDate = new DateTime();
                if(validityType== 0)
                {
                    expiryDate = productionDate.Add(TimeSpan.FromDays(days));

                    if(expireProductionDateType == 1)
                    {
                        expiryDate = expiryDate.Add(TimeSpan.FromDays(1));
                    }
                }
                else
                {
                    expiryDate = productionDate.AddMonths(days);
                    expiryDate = TimeZone.CurrentTimeZone.ToLocalTime(expiryDate);
                }
                row.Q("[field='expire_date']").SetValue(expiryDate);
            }
        }
    }

    /// <summary>
    /// Plain holder of a position id, position number and warehouse id.
    /// </summary>
    class StockFastPosCheck
    {
        public int PositionId;

        public string PositionNo;

        public int WarehouseId;
    }

}
