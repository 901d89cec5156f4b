/*
 * Manages pack orders. Searching and importing numbers page-bind #stockout_pack_list. Clicking a
 * row or switching tabs binds the detail tab for the checked row. Delete, print and add-remark act
 * on the selected row ids, and delete and add-remark refresh the list after their server call.
 * Delete errors returned by the server are shown in a non-modal ErrorListWindow kept in errorWin,
 * which OnUnload closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_out/stock_out_pack_query.html", Title = "装箱单管理", Style = Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX, Width = 700, Height = 350)]
    class StockOutPackQueryWindow : BaseWindow<Object>
    {        
        /// <summary>
        /// Holds the error list window shown most recently by a delete; it is replaced each time a
        /// delete returns errors.
        /// </summary>
        private ErrorListWindow errorWin;
        /// <summary>
        /// 出库单类型 1 普通销售订单
        /// </summary>
        public const Int32 ORDER_TYPE_SALES_TRADE = 1;

        /// <summary>
        /// 打印类型为装箱单
        /// </summary>
        public const Int32 PRINT_TYPE_PACK_ORDER = 1;

        /// <summary>
        /// Read from DB.Cfg on load, default false; when true, the number import also applies the
        /// current form filters.
        /// </summary>
        public Boolean usePageParam = false;

		protected override void OnLoad(){
            Q("#stockout_pack_detail_list").Xcall("attach","wms.stockout.Pack.queryPackDetail");
            Q("#stockout_pack_list").Xcall("attach", "wms.stockout.Pack.query");
            usePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
		}

		protected override void OnUnload(){
            if (errorWin != null){
				errorWin.EndDialog(1);
			}
		}
        
        private void HideErrorList(){
			if(errorWin!=null){
				errorWin.Hide();
			}
		}

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch(){
            Dictionary<String,Object> queryP = this.ToQueryParam();
            Q("#stockout_pack_list").DbPageBind("wms.stockout.Pack.query",queryP);
        }

        [MouseClick("#btn_search_by_stockout_no")]
        void OnClickSearchByStockoutNo(Element e)
        {
            String title = "出库单号";
            // Passed to the import window as the largest number of rows it may take.
            Int32 maxRowCount = 1000;
            ExcelColumnImportParams p = new ExcelColumnImportParams();
            p.Title = "导入" + title;
            p.ColumnName = title;
            p.MaxRowCount = maxRowCount;
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
            {
                foreach (String no in p.ColumnData)
                {
                    // Any single entry longer than 40 characters cancels the whole import, as when
                    // a wrong separator joins several numbers into one string.
                    if (no.Length > 40)
                    {
                        Alert(title + "过长，请检查分隔符是否正确。");
                        return;
                    }
                }

                // With usePageParam off, the query carries only no_list and ignores the form
                // filters.
                var parms = usePageParam ? this.ToQueryParam() : new Dictionary<String, Object>();
                parms.Add("no_list", p.ColumnData);
                Q("#stockout_pack_list").DbPageBind("wms.stockout.Pack.query", parms);
            }
        }


        /// <summary>
        /// 导出
        /// </summary>
        [Click("#btn_export")]
        void ExportWarehouseGoodsDetail()
        {
            Dictionary<String, Object> queryP = this.ToQueryParam();
            // Opens the detail export dialog modally with the current filters; its result changes
            // nothing here.
            if (DoModal<StockOutPackDetailQueryWindow, Dictionary<String, Object>>(null, queryP) == IDOK) { return; }
        }

        /// <summary>
        /// ClickList
        /// </summary>
        [ClickTR("#stockout_pack_list")]
        void OnClickStockoutPackList()
        {
            Element row = Q("#stockout_pack_list>tr:checked");
            // With no checked row, the detail tab is left as it was.
            if (row == null) { return; }

            Int32 recId = row.RecId();
            // Binds the tab through OnBindTab, which gets the row id of the checked pack order.
            this.BindTab("#bottom_tabs", OnBindTab, recId);
        }

        [Expanded("#bottom_tabs")]
        void OnBottomTabsSwitch()
        {
            // Rebinds the newly shown tab for the row that is currently checked.
            OnClickStockoutPackList();
        }

        void OnBindTab(String name, Element el, Int32 recId)
        {
            // Only the detail tab is bound; any other tab name does nothing.
            switch (name)
            {
                case "stockout_pack_order_detail":
                    el.Q("#stockout_pack_detail_list").DbBind("wms.stockout.Pack.queryPackDetail", recId);
                    break;
            }
        }
       
        /// <summary>
        /// 功能:删除包裹
        /// </summary>
        [Click("#btn_delete")]
        [Command("#mnu_delete")]
        void OnPackOrderDelete()
        {
            List<Int32> selectIdList = Q("#stockout_pack_list").SelectedRowsId();
            if (selectIdList.Count == 0)
            {
                Alert("请选择要删除的装箱单");
                return;
            }

            Boolean asn = Confirm("确定清空装箱单?");
            // Nothing is deleted unless the user confirms.
            if (asn == true)
            {
                object data = DB.Call("wms.stockout.Pack.deletePackDetail", selectIdList);
                // The server returns rows that failed to delete; if the result is null or empty,
                // no error window opens. The list is refreshed in every case after a confirmed
                // delete.
                if (data != null)
                {
                    IList rows = (IList)data;
                    if (rows.Count > 0)
                    {
                        TupleList heads = new TupleList();
                        heads.Add("order_no", "装箱单编号");
                        heads.Add("error", "错误原因");
                        ErrorListParams p = new ErrorListParams();
                        p.Title = "装箱单删除错误";
                        p.Head = heads;
                        // Error rows are identified by their order_id field.
                        p.Key = "order_id";
                        p.Rows = rows;
                        errorWin = ErrorListWindow.Show(this, p);
                    }
                }

                Q("#stockout_pack_list").DbRefresh();
            }
        }

        /// <summary>
        /// 打印装箱单
        /// </summary>
        [Click("#btn_print")]
        [Command("#mnu_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
           var selectIdList =  Q("#stockout_pack_list").SelectedRowsId();
           if (selectIdList.Count == 0)
           {
               Alert("请选择要打印的装箱单");
               return;
           }
           // The loader ignores the template and extra argument and fetches print data only by the
           // given order ids.
           Func<PrintTemplate, List<Int32>, Object, IList> loadData = delegate(PrintTemplate template, List<Int32> orderIds, Object ext)
           {
               return (IList)DB.Call("wms.stockout.Pack.getPrintData", orderIds);
           };

           Boolean autoPrint = true;
           // #btn_print_more turns automatic printing off; #btn_print and #mnu_print keep it on.
           if (btn.Test("#btn_print_more"))
           {
               autoPrint = false;
           }
            PrintHelper.Print(this, "装箱单", "stockout_pack", selectIdList, loadData, autoPrint, null, PRINT_TYPE_PACK_ORDER);
        }

        [Command("#mnu_add_remark")]
        void OnClickAddRemark()
        {
            List<Int32> orderIdList = Q("#stockout_pack_list").SelectedRowsId();
            if (orderIdList.Count == 0)
            {
                Alert("请选择装箱单");
                return;
            }

            TextInput remarkInput = new TextInput();
            remarkInput.Title = "请输入追加备注:";
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[]{remarkInput}) != IDOK)
            {
                return;
            }
            // The remark is trimmed, and a blank result returns without any server call.
            String remarkValue = remarkInput.Value.Trim();
            if (String.IsNullOrEmpty(remarkValue))
            {
                return;
            }
            // The same remark is added to every selected pack order before the list is refreshed.
            DB.Exec("wms.stockout.Pack.addRemark", orderIdList, remarkValue);
            Q("#stockout_pack_list").DbRefresh();
        }
    }
}
