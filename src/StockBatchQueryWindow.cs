/*
 * Batch list window with two uses. With no arguments or ShowType 0 it manages batches: new, edit
 * and import, with a double-click opening the editor. With ShowType 1 or 2 it acts as a picker: a
 * double-click writes the chosen batch id and number into the argument object, and the no-batch
 * button returns id 0. Searching binds the list either to all batches or, when usedBatch is set,
 * to batches for one warehouse and spec.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// In/out arguments: ShowType picks the mode, WarehouseId, SpecId and usedBatch shape the
    /// search, and BatchId and BatchNo carry the picked batch back.
    /// </summary>
    class BatchSelectParams
    {
        public int ShowType;
        public int BatchId;
        public string BatchNo;
		public int WarehouseId;
		public int SpecId;
        public bool usedBatch;
    }

	[Window(View = "stock/stock_batch/stock_batch_query.html", Title = "批次管理", Style = Style.WS_POPUPWINDOW | Style.WS_CAPTION | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768, ExStyle = ExStyle.WS_EX_TRANSPARENT)]
	class StockBatchQueryWindow : BaseWindow<BatchSelectParams>
	{
		public StockBatchQueryWindow()
		{
		}

		protected override void OnLoad()
		{
			if (args != null)
			{
				if (args.ShowType == 1)
				{
					Q("#btn_no_batch").SetStyleAttr("display", "block");
				}
				else if (args.ShowType == 2)
				{
					// The hide list includes the no-batch button, so it is shown again afterwards;
					// this order leaves only the no-batch option among these buttons.
					ForEach(e => e.SetStyleAttr("display", "none"), "#btn_new,#btn_chg,#btn_import,#btn_no_batch");
					Q("#btn_no_batch").SetStyleAttr("display", "block");
				}
			}
			// Fills the list once on open using the default filter values.
			OnClickSearch();
		}

		protected override void OnUnload()
		{

		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			Dictionary<string, object> query_param = this.ToQueryParam(".flat_bar");
			if (args != null && args.usedBatch)
			{
                // The caller's warehouse and spec override any value taken from the filter bar.
                query_param["warehouse_id"] = args.WarehouseId;
                query_param["spec_id"] = args.SpecId;
                Q("#stock_goods_batch_list").DbPageBind("wms.GoodsBatch.queryPd", query_param);
				// Runs after binding so it colours the freshly bound rows; rows with data-flag 1
				// get a blue background.
				Q("#stock_goods_batch_list").ForEach(element =>
				{
					element.SetStyleAttr("background-color", "#86D1FC");
				}, "tr:not(.header)[data-flag=1]");
			}
			else
			{
				Q("#stock_goods_batch_list").DbPageBind("wms.GoodsBatch.query", query_param);
			}
		}

		[Click("#btn_new")]
		void OnClickNew()
		{
			if (DoModal<StockBatchNewWindow, int>() == IDOK)
			{
				Q("#stock_goods_batch_list").DbRefresh();
			}
		}

		[Click("#btn_chg")]
		void OnClickChg()
		{
			var selelcted = Q("#stock_goods_batch_list>tr:checked");
			// No checked row gives null, so editing is refused with a message.
			if (selelcted == null)
			{
				Alert("请选择修改的批次", false, "旺店通ERP旗舰版");
				return;
			}
			var id = selelcted.RecId();
			if (DoModal<StockBatchNewWindow, int>(null, id) == IDOK)
			{
                // Rebinds only the edited row rather than reloading the whole page.
                selelcted.Bind("wms.GoodsBatch.getBatch", id);
			}
		}

        [DblClickTR("#stock_goods_batch_list")]
        void OnDcLick()
        {
            // Management mode opens the editor; picker modes return the checked batch to the
            // caller instead.
            if (args == null || args.ShowType == 0)
            {
                OnClickChg();
            }
            else
            {
                var selected = Q("#stock_goods_batch_list>tr:checked");
                if (selected == null)
                {
                    return;
                }
                args.BatchId = selected.RecId();
                args.BatchNo = selected.Field("batch_no").StringValue;
                EndDialog(1);
            }        
        }

        [Click("#btn_no_batch")]
        void OnClickNoBatch()
        {
            // Reports "no batch" to the caller as id 0 and an empty number, still closing with
            // result 1.
            args.BatchId = 0;
            args.BatchNo = string.Empty;
            EndDialog(1);
        }

		[Click("[import_code='stock_batch'] button")]
		void OnImport(Element btn)
		{
			// Runs the import with argument 0, shows whatever it returns, then reloads the list.
			var val = Q("[import_code=stock_batch]").Xcall("import", new object[] { 0 });
			ShowException(val);
            Q("#stock_goods_batch_list").DbRefresh();
		}
	}
}
