/*
 * Dialog that creates or edits one goods batch, where the int argument is the batch id: a positive
 * id means edit, anything else means create. OnLoad adjusts the form for the mode. Save gathers
 * the form inputs and calls the update or insert procedure. A success closes the dialog with 1,
 * and a duplicate batch number shows a message and keeps the dialog open.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
	[Window(View = "stock/stock_batch/stock_batch_edit.html", Title = "编辑批次", Width = 320, Height = 220)]
	class StockBatchNewWindow : BaseWindow<int>
	{
		public StockBatchNewWindow()
		{
		}

		protected override void OnLoad()
		{
			// In edit mode the batch number is locked, the count input and its hint are hidden,
			// and the form is filled from the stored batch.
			if (args > 0)  // 编辑
			{
				this.Field("batch_no").SetState(ElementState.STATE_READONLY, 0);
				Q("#insert_num").SetStyleAttr("display", "none");
				Q("#insert_num_instruction").SetStyleAttr("display", "none");
				Q("#batch_info").DbBind("wms.GoodsBatch.getBatch", args);
			}
			else  // 新建
			{
				Q("#disable_con").SetStyleAttr("display", "none");
				SetTitle("新建批次");
			}
		}

		protected override void OnUnload()
		{

		}

		/// <summary>
		/// 保存批次
		/// </summary>
		[Click("#btn_save")]
		void OnClickSave()
		{
			try
			{
				// Fields marked not_update or not_insert are left out of the collected values.
				var info = Q("#batch_info").Inputs("[field]:not([not_update]):not([not_insert])");
				if (args > 0) //编辑
				{
                    DB.Call("wms.GoodsBatch.update", args, info);
				}
				else  //新建
				{
					// A blank count defaults to one batch; for example, an empty box inserts with
					// num = 1.
					if (this.Field("num").StringValue.Trim() == string.Empty)
                    {
                        info["num"] = 1;
                    }
                    else
                    {
                        // The count is left out of the update, so a new batch adds it itself.
                        info["num"] = this.Field("num").StringValue;
                    }
                    DB.Call("wms.GoodsBatch.insert", info);
				}
			}
			catch (DbException ex)
			{
				// Maps the batch-number unique key to a readable message; returning here skips
				// EndDialog so the user can correct the number.
				ShowException(ex, new Dictionary<string, string> { { "UK_stock_goods_batch_no", "批次编号不能重复" } });
				return;
			}
			EndDialog(1);
		}
	}
}
