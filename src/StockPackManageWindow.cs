/*
 * Management window for pack codes (箱码): search, add, import, print, delete, and a per-code print
 * log tab. A warehouse change rebinds the zone filter and reruns the search, and OnLoad starts by
 * doing the same. Adding opens PackNoEditWindow in its default mode, importing first asks for a
 * warehouse, and printing sends the selected codes to the shared print helper and then logs the
 * print for the selected row ids. Selecting a row or expanding a tab binds the log tab to that
 * row's id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Service;
using Htmlayout;
using LorreZo.Model;
using System.Collections;
using CommonUtil;
/*
 * 说明：箱码管理
 */
namespace LorreZo.Control
{
    /// <summary>
    /// A popup that takes no arguments and lists pack codes with a print log tab below.
    /// </summary>
    [Window(View = "stock/stock_pack/stock_pack_manage.html", Title = "箱码管理", Width = 900, Height = 600, Style = Style.WS_POPUP)]
    class StockPackManageWindow : BaseWindow<object>
    {
        public StockPackManageWindow() : base(){}

        /// <summary>
        /// The two lists are attached before the first search, and the hidden position field is
        /// cleared so no stale position filter goes into the initial query.
        /// </summary>
        protected override void OnLoad()
        {
            Q("#packno_list").Xcall("attach", "wms.GoodsPack.queryPackNo");
            Q("#pack_log_list").Xcall("attach", "wms.GoodsPack.queryPackLog");
            Q("[qp=position_no]").SetValue(string.Empty, true);   //清空货位框对应的隐藏域
            OnWarehouseChange();               
        }

        protected override void OnUnload()
        {
            
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            // An invalid entry in the low_num filter blocks the search, and so does a filter bar
            // that yields no query parameters at all.
            if (Q("#search_info").Exists("widget[qp='low_num'][invalid]"))
            {
                Alert("录入数字不是有效数字");
                return;
            }
            Dictionary<string, object> param = this.ToQueryParam(".flat_bar", "[qp]");
            if (param.Count <= 0)
            {
                Alert("请输入查询条件!");
                return;
            }

            Q("#packno_list").DbPageBind("wms.GoodsPack.queryPackNo", param);
        }
        
        /**
        * 切换仓库
        */
        [SelectChanged("#warehouse_list")]
        void OnWarehouseChange()
        {
            //根据当前仓库切换查询条件区域的sql
            int warehouseId = Q("#warehouse_list").IntegerValue;
            // The zone filter's choices come from the selected warehouse, so zones always match
            // the warehouse being searched.
            Q("[qp=zone_id]").DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId);

            //刷新数据列表
            OnClickSearch();
        }
        
        /**
         * 按箱码查询
         */
        [MouseClick("#btn_search_by_pack_no")]
        void OnClickSearchByPackNo()
        {
            ExcelColumnImportParams arg = new ExcelColumnImportParams { 
                Title = "根据箱码批量筛选", 
                ColumnName = "箱码", 
                MaxCharCount = 39 
            };
            
            //都弹出批量导入页面
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, arg, null) == IDOK)
            {
               Q("#packno_list").DbPageBind("wms.GoodsPack.queryPackNo", null, arg.ColumnData); 
            }
        }
        
        /**
         * 添加箱码
         */
        [Click("#btn_new_packno")]
        private void OnClickAddPackNo()
        {
            int warehouseId = Q("#warehouse_list").IntegerValue;
            
            PackNoEditParams editInfo = new PackNoEditParams
            {
                warehouseId = warehouseId
            };

            if (DoModal<PackNoEditWindow, PackNoEditParams>(null, editInfo, null) == IDOK)
            {
                Alert("添加成功！");
                
                //刷新箱码列表
                Q("#packno_list").DbRefresh();
            }
        }


        /*
         * 导入箱码
         */
        [Click("[import_code='stock_pack_barcode'] button")]
        void OnImportPackNo(Element btn)
        {
            int warehouseId = getWarehouseId();
            if (warehouseId == 0)
            {
                return;
            }
            int res = (int)Q("[import_code='stock_pack_barcode']").Import(warehouseId);

            if (res == IDOK)
            {
                Alert("导入完成");
            }
        }

        /**
         * 打印箱码
         */
        [Click("#btn_print")]
        [MouseClick("#btn_print_more")]
        void OnClickPrint(Element btn)
        {
            // At most 50 codes print at once, e.g. 51 selected rows are rejected; each row's
            // pack_no field is collected into the list that gets printed.
            List<Element> pack_no_list = Q("#packno_list").SelectedRows();
            if (pack_no_list == null)
            {
                ShowErrMsg("请选择要打印的箱码", false);
                return;
            }
            else if (pack_no_list.Count > 50)
            {
                ShowErrMsg("一次打印的箱码数量不能超过50个!", false);
                return;
            }
            List<string> packNoList = new List<string>();
            foreach (Element el in pack_no_list)
            {
                string pack_no = el.Field("pack_no").StringValue;
                packNoList.Add(pack_no);
            }
            // The plain button prints silently; the more button turns silent off.
            bool slient = true;
            if (btn.Test("#btn_print_more"))
            {
                slient = false;
            }
            this.OnPrint(packNoList, slient);
        }


        /// <summary>
        /// The ids for the print log are read again from the current selection, not from
        /// packNoList, so both must come from the same selected rows.
        /// </summary>
        private void OnPrint(List<string> packNoList, bool slient=true)
        {
            //获取要打印的箱码的packNoId，后续更改打印次数和打印日志用
            List<int> ids = Q("#packno_list").SelectedRowsId();
            if (packNoList == null || packNoList.Count == 0)
            {
                ShowErrMsg("无可打印数据", false);
                return;
            }
            int warehouseId = Q("#warehouse_list").IntegerValue;
            
            Func<PrintTemplate, List<int>, object, IList> getPrintOrderData = (PrintTemplate template, List<int> orderIds, object ext) =>
            {
                   
                return (IList)DB.Call("wms.GoodsPack.getPrintData", warehouseId, packNoList);
            };
            if (PrintHelper.Print(this,
                "箱码", "stockin_pack",
                null, getPrintOrderData, slient))
            {
                  DB.Call("wms.GoodsPack.setPackLog", ids);     
            }
        }

        /**
         * 查看箱码查询结果和错误提醒
         */
        void ShowErrMsg(string messge, bool succ)
        {
            if (!succ)
            {
                Alert(messge);
            }
        }

        /*
         * 获取仓库（导入箱码时使用）
         */
        private int getWarehouseId()
        {
            SelectInput warehouseInput = new SelectInput { Title = "选择仓库:", BindSQL = "setting.Warehouse.list", Value = 0 };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { warehouseInput }, null) == IDOK)
            {
                int warehouseId = warehouseInput.Value;
                return warehouseId;
            }
            else
            {
                return 0;
            }
        }


        /**
         * 删除箱码
         */
        [Click("#btn_del_packno")]
        [Command("#mnu_delete")]
        private void OnClickDeletePackno()
        {
            List<int> ids = Q("#packno_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择箱码");
                return;
            }
            
            if (!Confirm("确定删除所选箱码吗？"))
            {
                return;
            }
        
            DB.Call("wms.GoodsPack.delete", ids);

            Alert("箱码删除成功！");
            
            Q("#packno_list").DbRefresh();
        }


        /*
         * 选中一行箱码查询结果中的数据行后进行相应操作
         */
        [ClickTR("#packno_list")]
        [Expanded("#bottom_tabs")]
        private void OnSelectSpec()
        {
            Element left_row = Q("#packno_list").SelectedRow();
            if (left_row == null)
            {
                return;
            }
            this.BindTab("#bottom_tabs", this.OnBindTab, left_row.RecId());
        }
        

        /// <summary>
        /// Only the pack_log tab has data to bind; any other tab name is ignored.
        /// </summary>
        void OnBindTab(string name, Element el, int recId)
        {
            switch (name)
            {
                case "pack_log":       
                    el.Q("#pack_log_list").DbBind("wms.GoodsPack.queryPackLog", recId);
                    break;
            }
        }
 
    }
}
