/*
 * Shows a paged, filterable list of stock collect orders and runs the actions on them: search,
 * detail and log tabs, remarks, cancel, submit, finish, edit, print and create. Each batch action
 * takes the ids of the selected rows and confirms with the user. It then calls a database
 * procedure and hands the returned failure rows to ShowCheckErrorList. That method opens or hides
 * the shared errorWin and re-binds only the affected rows of #order_list. Clicking a row, or
 * switching the bottom tab, re-binds the active tab for the checked order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Control;
using LorreZo.Model;

namespace LorreZo.Control
{
	[Window(Title="归集单管理",View="stock/stock_collect/stock_collect_query.html",Style=Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CAPTION,Width=960, Height=640)]
	class StockCollectQueryWindow : BaseWindow<Object>
	{
	    //归集单状态
	    const string TITLE = "示例ERP旗舰版";
	    /// <summary>
	    /// Status codes read from each row's "status" data; OnInitPopupMenu and OnFinish compare
	    /// against them.
	    /// </summary>
	    private const int CANCEL = 10;//已取消
	    private const int EDITING = 20;//"编辑中"
	    private const int WAIT_COLLECT = 30;//"待归集"
	    private const int COLLECTING = 40;//"归集中"
	    private const int FINISH = 50;//"已完成"
	    
	    //错误详情分页面
	    private ErrorListWindow errorWin;

		override protected void OnLoad()
		{
			// Registers the procedures behind the two bottom tab lists before the first search
			// runs.
			this.BindAttach(new Dictionary<string, string>{
				{"#order_detail_list", "wms.StockCollect.getDetail"},
				{"#order_log_list", "wms.StockCollect.getLog"},
			});
			// Sets the help tooltip on the detail header at load; OnBindTab sets it again after
			// each detail bind.
			AddTitle ();

			//查询归集单
			OnClickSearch();
		}
		
		//归集单窗口关闭时同时关闭错误信息明细子窗内
	    override protected void OnUnload()
	    {
	        // Only set once a batch action has returned failures, so the check avoids ending a
	        // window that was never shown.
	        if (errorWin != null)
	        {
	            errorWin.EndDialog(1);
	        }
	    }

		[SelectChanged("[qp=warehouse_id]")]
		private void OnWarehouseChange()
		{
			OnClickSearch();
		}

		[Click("#btn_search")]
		private void OnClickSearch()
		{
			//查询
			var queryParam = this.ToQueryParam(".flat_bar","[qp]");
			// Gathers every [qp] field inside .flat_bar, the warehouse selector included, into the
			// paged query parameters.
			Q("#order_list").DbPageBind("wms.StockCollect.query", queryParam);
		}

		[ClickTR("#order_list")]
		private void OnClickOrderList()
		{
			// Only the checked row is used; with none checked the tabs keep their previous
			// content.
			var tr = Q("#order_list>tr:checked");
            if (tr == null)
                return;
            var id = tr.RecId();
            this.BindTab("#bottom_tabs", OnBindTab, id);
		}

		[DblClickTR("#order_list")]
		private void OnDblClickOrderList()
		{
			//双击，打开详情
            var tr = Q("#order_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择归集单", false, TITLE);
                return;
            }
            var orderId = tr.RecId();
            var orderIds = new List<int>();
            orderIds.Add(orderId);
            // Opens the order editor modally for one order. Only a result of 1 triggers a refresh
            // of that single row.
            int result = this.DoModal<StockCollectWindow, int>(null, orderId);
            if (result == 1)
            {
                RefreshSelectedStockCollectOrder(orderIds);
            }
		}
		
		[Command("#mnu_add_remark")]
        private void OnClickAddRemark()
        {
            //右键追加备注
            var orderIds = Q("#order_list").SelectedRowsId();
            if (orderIds.Count == 0)
            {
                Alert("请选择归集单", false, TITLE);
                return;
            }

            var addRemarkText = new TextInput { Title = "请输入追加备注:" };
            // Returns when the dialog is not confirmed with OK. Input that is empty after trimming
            // also adds nothing.
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[]{ addRemarkText })  != IDOK)
            {
                return;
            }
            var value = addRemarkText.Value.Trim();
            if (String.IsNullOrEmpty(value))
            {
                return;
            }
            
            //批量追加备注
            DB.Exec("wms.StockCollect.addRemark", orderIds, value);
            RefreshSelectedStockCollectOrder(orderIds);
        }

		[Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Switching tabs re-binds the newly shown tab for the currently checked order.
            OnClickOrderList();
        }

        /// <summary>
        /// name is the tab being bound. The detail list is paged, while the log list is bound in
        /// one call. Other tab names are ignored.
        /// </summary>
        private void OnBindTab(string name, Element el, int orderId)
        {
            switch (name)
            {
                case "order_detail":
                    //增加页签详情明细
                    el.Q("#order_detail_list").DbPageBind("wms.StockCollect.getDetail", orderId);
                    AddTitle ();
                    break;
                case "order_log":
                    //增加页签操作日志
                    el.Q("#order_log_list").DbBind("wms.StockCollect.getLog", orderId);
                    break;
            }
        }

        private void AddTitle(){
            //增加说明
            var td_title = Q("#order_detail_list> tr[class='header'] > td[hf='none_num']");
            // The header cell keyed by hf='none_num' gets a tooltip stating the derived quantity
            // and a question mark icon.
            td_title.SetAttr("title", "实际下架量-实际上架量", true);
            td_title.SetHtml("未上架量<img src=\"/theme/question_mask.png\" style=\"width: 1.05em\"/>");
        }
        
		[UpdatePopupUI("#order_list_menu")]
        private void OnInitPopupMenu(Element e)
        {
            var order = Q("#order_list > tr:checked");
            if (order == null)
            {
                Alert("请选中要操作的行!", false, TITLE);
                return;
            }

            //全部不可用
            e.ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true), "#mnu_do_finish,#mnu_do_cancel,#mnu_do_submit,#mnu_do_edit");
            var status = order.GetData("status");
            switch (status)
            {
                case CANCEL: //已取消
                	break;
                case EDITING: //编辑中
                    e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_do_submit,#mnu_do_cancel");
                    break;
                case WAIT_COLLECT: //待归集
                    e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_do_finish,#mnu_do_edit");
                    break;
                case COLLECTING: //归集中
                    e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true), "#mnu_do_finish");
                    break;
                case FINISH: //已完成
                	break;
            }
        }
        
		//打开新建归集单
        [Click("#btn_create")]
        private void OnCreateOrder()
        {
            // Creation is routed through the main window, which reopens the StockCollectWindow
            // view rather than opening a modal here.
            var win = Window.FromName("MainWindow");
            win.Xcall("ReOpen", "StockCollectWindow");
        }
        
		[Command("#mnu_do_cancel")]
		[Click("#btn_do_cancel")]
		private void OnCancelOrder()
		{
			//取消归集单
			var ids = Q("#order_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择归集单", false, TITLE);
				return;
			}
			if (!this.Confirm("确定取消归集单？"))
			{
				return;
			}
			// The procedure returns one row per order that could not be cancelled. An empty list
			// means all succeeded.
			var rows = (IList) DB.Call("wms.StockCollect.batchCancel", ids);

			ShowCheckErrorList(rows);
		}

		[Command("#mnu_do_submit")]
		[Click("#btn_submit")]
		private void OnSubmit()
		{
			//提交归集单
			var ids = Q("#order_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择归集单", false, TITLE);
				return;
			}
			if (!this.Confirm("确定提交归集单？"))
			{
				return;
			}
			var rows = (IList) DB.Call("wms.StockCollect.batchSubmit", ids);
			ShowCheckErrorList(rows);
		}

		[Command("#mnu_do_finish")]
		[Click("#btn_finish")]
		private void OnFinish()
		{
			//完成归集单
			var ids = Q("#order_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择归集单", false, TITLE);
				return;
			}
			
			//是否存在归集中的单
			var existCollecting = false;
			// Scans the visible checked rows. If any is still in COLLECTING status (40), the user
			// gets the force-finish prompt instead of the normal one, so exactly one confirmation
			// is shown.
			Q("#order_list").ForEach(element => {
			    if (element.GetData("status") == COLLECTING) {
			        existCollecting = true;
			    }
			}, "tr:checked:not([hidden])");
			if (existCollecting && !this.Confirm("归集单未完成，是否强制完成？"))
			{
				return;
			}

			if (!existCollecting && !this.Confirm("确定完成归集单？"))
			{
				return;
			}
			
			var rows = (IList) DB.Call("wms.StockCollect.batchFinish", ids);
			
			ShowCheckErrorList(rows);
		}
		
		[Command("#mnu_do_edit")]
		[Click("#btn_edit")]
		private void OnEdit()
		{
			//编辑归集单
			var ids = Q("#order_list").SelectedRowsId();
			var orderCount = ids.Count;
			if (orderCount == 0)
			{
				Alert("请选择归集单", false, TITLE);
				return;
			}
			if (!this.Confirm("确定返回编辑归集单？"))
			{
				return;
			}
			
			var rows = (IList) DB.Call("wms.StockCollect.batchEdit", ids);
			
			ShowCheckErrorList(rows);
		}

		//打印归集单
		[Click("#btn_print")]
		[MouseClick("#btn_print_more")]
		private void OnClickPrint(Element btn)
		{
			var ids = Q("#order_list").SelectedRowsId();
			if (ids.Count == 0)
			{
				Alert("请选择要打印的归集单");
                return;
			}
			
			// The print helper calls this to load data. It ignores the template and extra argument
			// and fetches by order ids only.
			Func<PrintTemplate, List<int>, Object, IList> printDataQuery = (template, orderIds, ext) =>
			{
                return (IList)DB.Call("wms.StockCollect.getPrintData", orderIds);
			};
			
			var printDirectly = true;
			
            // The plain print button prints directly. The "more" button clears printDirectly so
            // the helper does not print immediately.
            if (btn.Test("#btn_print_more"))
            {
                printDirectly = false;
            }
            PrintHelper.Print (this, "归集单", "stock_collect", ids, printDataQuery,printDirectly);
            
		}

		/// <summary>
		/// Returns true when failures were shown. With no failures it hides any earlier error list
		/// and refreshes the selection with force true. With failures it shows the no/error table
		/// keyed by "id", then refreshes with force false.
		/// </summary>
		private Boolean ShowCheckErrorList(IList rows)
        {
            //判断是否存在校验错误，存在时弹出列表框
            var ids = Q("#order_list").SelectedRowsId();

            if (rows.Count == 0)
            {
                HideErrorList();
                RefreshSelectedStockCollectOrder(ids); 
                return false;
            }

            // Replaces the errorWin reference with the new window, so OnUnload and HideErrorList
            // act on the latest one.
            errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
                Title = "归集单失败列表",
                Key = "id",
                Head = new CommonUtil.TupleList
                {
                    {"no", "归集单编号"},
                    {"error", "错误原因"}
                },
                Rows = rows
            });

            //手动刷新，需要保留已打开的错误列表
            RefreshSelectedStockCollectOrder(ids, false);

            return true;
        }
		
		private void HideErrorList()
		{
			if (errorWin != null)
			{
				errorWin.Hide();
			}
		}
		
		/// <summary>
		/// Re-binds only the given ids through batchQuery, matched on rec_id. The full query
		/// procedure and the force flag are passed along.
		/// </summary>
		private void RefreshSelectedStockCollectOrder(List<int> ids, Boolean force = true)
        {
        	//批量刷新归集单
        	this.RebindSelected("#order_list", "wms.StockCollect.batchQuery", "rec_id", ids, "wms.StockCollect.query", force);
        }
		
	}
}
