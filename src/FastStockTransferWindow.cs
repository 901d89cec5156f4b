/*
 * Edits a stock transfer order: it opens a saved order (args is its id) or starts a new one, and
 * fills a selected-goods table from the source warehouse's stock list, barcode scans, serial scans
 * or spreadsheet imports. The order is then saved, submitted, or submitted and checked through DB
 * calls, and transferMode picks the stock query. Quantity edits go through CheckStockAvalable,
 * which caches per-piece weight and volume and marks rows over stock, while UpdateTransferCount
 * keeps #transfer_count in step. Serials bind to saved detail rows, so importing always saves
 * first and scanning saves first when a row is unsaved. A shortage warning can be passed once per
 * spec and defect, tracked in noShowList.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using STATE = Htmlayout.ElementState;

using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// 快速调拨
    /// </summary>
    /// 
    [Window(View = "stock/stock_transfer/fast_transfer.html", Title = "快速调拨", Style = Style.WS_OVERLAPPED, Width = 1200, Height = 640)]
    class FastStockTransferWindow : BaseWindow<int>
    {
        /// <summary>
        /// Modes share stock queries in pairs: 5 and 8 bind queryBySpec, 6 and 9 queryByPosition, 7
        /// and 10 queryByDetail, and -1 clears both lists. OnLoad takes the mode from the saved
        /// order or from the remembered fast_transfer_mode setting, and OnTransferModeChange writes
        /// it back.
        /// </summary>
        private int transferMode = 5;               //FastStockTransferMode
        /// <summary>
        /// Stays 0 until the first OrderSave creates an order and stores the returned id. OnReset
        /// sets it back to 0 so the next save creates a new order. Serial insert, bind and list
        /// calls pass it as the source order id.
        /// </summary>
        private int transferId = 0;
        /// <summary>
        /// Last accepted source warehouse, remembered through LDB. OnFromWarehouseChange puts the
        /// dropdown back on this value when the user declines to clear the selected goods.
        /// </summary>
        private int fromWarehouseId = 0;				//调出仓库Id
        /// <summary>
        /// SetDefaultPositionNo reads this field, so it must match the dropdown before a new row's
        /// default position is looked up. The dropdown handlers and OnClickAdd refresh it.
        /// </summary>
        private int toWarehouseId = 0;					//调入仓库Id
        /// <summary>
        /// Read by SetDefaultPositionNo. OnClickAdd and OnClickBarcode refresh it from #to_zone_id
        /// before adding rows.
        /// </summary>
        private int toZoneId = 0;               //调入仓库分区Id
        /// <summary>
        /// Holds the last modeless error list opened with Show, and each new Show replaces the
        /// reference. OnUnload ends it so it does not outlive this window.
        /// </summary>
        private ErrorListWindow errorWin;				//错误列表弹窗

        /// <summary>
        /// Holds the text of the last scan. handleErrorList writes it back into #serial_number to
        /// rerun OnScanSerial after the user continues past a shortage warning.
        /// </summary>
        private string serial = string.Empty;						//输入序列号编码
        /// <summary>
        /// Set when a selected-goods field loses focus or gets a picked position. OnApply looks the
        /// element up by this UID to copy its value to other rows, and does nothing while it is 0.
        /// </summary>
        private uint lastChangeUid = 0;					//Id
        /// <summary>
        /// Per-piece weight keyed by spec_id. It is filled from the row's weight field the first
        /// time CheckStockAvalable sees that spec, and later calls multiply it by num. Entries live
        /// as long as the window.
        /// </summary>
        private Dictionary<int, decimal> weightMap = new Dictionary<int, decimal>();					//货品总重量映射表
        /// <summary>
        /// Per-piece volume, filled together with weightMap and used the same way.
        /// </summary>
        private Dictionary<int, decimal> volumeMap = new Dictionary<int, decimal>();						//货品总体积映射表
        /// <summary>
        /// Maps seq_no in the OrderSave error list to the goods row that raised the error, so the
        /// 删除 button can destroy that row. OrderSave clears the map after the dialog closes.
        /// </summary>
        private Dictionary<int, Element> errorGoodsMap = new Dictionary<int, Element>();				//错误货品映射表
        /// <summary>
        /// When this and allowOutSameGoods are both true, added or imported goods merge only with a
        /// row of the same spec, batch, expiry, defect and source position. Otherwise spec and
        /// defect alone decide, so one spec and defect pair keeps a single row.
        /// </summary>
        protected bool allowInSameGoods = false;     //允许相同入库
        /// <summary>
        /// Read from stockout_same_goods. Only the pair together with allowInSameGoods selects the
        /// stricter matching rule.
        /// </summary>
        protected bool allowOutSameGoods = false;     //允许相同出库
        /// <summary>
        /// When false, fieldRightJudge writes 无权限 over out_price, in_price stays disabled, and
        /// OrderSave sends both prices as null.
        /// </summary>
        bool fieldRight = true;      //字段权限
        /// <summary>
        /// Restored in OnLoad from the stock_transfer_position local setting, which
        /// OnSelectChangeGoodsLabels keeps up to date.
        /// </summary>
        private bool position = true;            //前台显示没有以货位分组
        /// <summary>
        /// OnScanSerial sets this just before it adds a spec missing from the list. handleErrorList
        /// then adds the row with quantity 0 and reruns the scan, and either error-list button
        /// clears it.
        /// </summary>
        bool scanSerial = false;          //采购入库中---->标识是添加库存页面扫描序列号,而不是从添加的库存货品列表页面扫描序列号。

        /// <summary>
        /// Loaded in OnLoad. Every use checks it for null: "f" plays on a refused scan or add, and
        /// "s" on a successful addSpec.
        /// </summary>
        protected CommonUtil.WaveOut audio;
        /// <summary>
        /// Spec of the goods last passed to addSpec. checkTransferNum and handleErrorList read it,
        /// so addSpec sets it before calling checkTransferNum. OnReset zeroes it.
        /// </summary>
        private int specId = 0;
        /// <summary>
        /// Defect flag paired with specId. handleErrorList turns it back into a bool for addSpec,
        /// so any nonzero value is passed as defective.
        /// </summary>
        private int defect = 0;
        /// <summary>
        /// True unless stockout_transfer_uncheck_avaliable_num is set. When true, a quantity above
        /// avaliable_num is an error as well as one above available_send_num.
        /// </summary>
        private bool checkAvaliableNum = false;       //调拨检查冻结库存
        /// <summary>
        /// When true, OnScanSerial refuses serials whose length lies outside serialLimitBegin to
        /// serialLimitEnd inclusive. For example, with 8 and 12, a 7- or 13-character serial is
        /// refused.
        /// </summary>
        protected bool serialLimit = false;       //序列号输入限制
        protected int serialLimitBegin = 0;       //序列号位数列表起始区间
        protected int serialLimitEnd = 0;     //序列号位数列表末尾区间
        /// <summary>
        /// Set by inputStockoutPwd. After a prompt at most one of this and forcePositionPwd is
        /// nonempty, and ShowErrorList retries batchCheck only when one of them is.
        /// </summary>
        string forceCheckPwd = String.Empty;      //强条审核输入密码
        string forcePositionPwd = String.Empty;       //强制货位审核密码

        /// <summary>
        /// handleErrorList sets this false while it reruns addSpec after 继续, so that call to
        /// checkTransferNum cannot open another error list.
        /// </summary>
        bool showErrorList = true;        //显示错误列表
        /// <summary>
        /// Spec and defect pairs the user let through with 继续; checkTransferNum skips its checks
        /// for them. Entries leave when their rows are deleted (updateShowList 1), and all leave on
        /// clear or reset.
        /// </summary>
        List<Dictionary<string, object>> noShowList = new List<Dictionary<string, object>>();        //已经弹出过模态窗口的错误货品

        /// <summary>
        /// Decides whether ShowErrorList offers 继续 with a password prompt. It is false during the
        /// password retry, so a second failure shows a plain list, and is then set back to true.
        /// </summary>
        bool showForceBtn = true;     //强制制审核按钮

        /// <summary>
        /// Set when move_order_strong_reserve_open contains "2". It turns on OrderSave's
        /// position-stock check in modes 6 and 9, and makes the forced check ask for the position
        /// password instead of the check password.
        /// </summary>
        bool showPositionInput = false;       //前台显示货位输入框

        public FastStockTransferWindow()
        {
        }

        /// <summary>
        /// Reads the global settings in one batch and restores locally remembered choices. It then
        /// loads the order given by args, or prepares a new one when args is 0. Last, it attaches
        /// the stock query that matches transferMode and applies price masking.
        /// </summary>
        protected override void OnLoad()
        {
            audio = ControlUtils.LoadStdWave(this, "sfn", true);
            var cfg = DB.Cfg.GetBatch(new string[] { "stock_transfer_to_warehouse_all"
                , "stockin_same_goods", "stockout_same_goods"
                , "stockout_transfer_uncheck_avaliable_num"
                , "stock_enter_serial_limit", "stock_enter_serial_limit_begin", "stock_enter_serial_limit_end"
                , "move_order_strong_reserve_open"});
            // GetValue falls back to an empty string, so an unset setting leaves showPositionInput
            // false.
            var moveOrderStrongOpen = cfg.GetValue("move_order_strong_reserve_open", string.Empty).ToString();
            if (moveOrderStrongOpen.Contains("2"))
            {
                showPositionInput = true;
            }
            // The stored setting turns the check off, hence the negation.
            checkAvaliableNum = !cfg.GetValue("stockout_transfer_uncheck_avaliable_num", false).ToBool();
            // Only with this setting on is the target list rebound to every warehouse; otherwise
            // the page's own list binding stays.
            if (cfg.GetValue("stock_transfer_to_warehouse_all", false).ToBool())
            {
                Q("#to_warehouse_id").DbBindSelect("setting.Warehouse.list");
            }
            // The source and target warehouses are the values the change handlers last wrote back.
            // 0 leaves a dropdown unchosen.
            fromWarehouseId = LDB.Cfg.Get("fast_stock_transfer_from_warehouse_id", 0);
            toWarehouseId = LDB.Cfg.Get("fast_stock_transfer_to_warehouse_id", 0);
            position = LDB.Cfg.Get("stock_transfer_position", false);
            serialLimit = cfg.GetValue("stock_enter_serial_limit", false).ToBool();
            serialLimitBegin = cfg.GetValue("stock_enter_serial_limit_begin", 0).ToInteger();
            serialLimitEnd = cfg.GetValue("stock_enter_serial_limit_end", 0).ToInteger();
            // The zone list follows the target warehouse. The remembered zone key ends with the
            // warehouse id, so each warehouse keeps its own last zone.
            Q("#to_zone_id").DbBindSelect("setting.WarehousePosition.getZoneList", toWarehouseId);
            Q("#to_zone_id").SetValue(LDB.Cfg.Get("fast_stock_transfer_zone_id" + toWarehouseId, 0));    //设置常用分区
            // First attaches queryByDetail; the switch on transferMode further down reattaches the
            // query for the actual mode.
            Q("#stock_goods_list").Xcall("attach", "wms.stocktransfer.Edit.queryByDetail");	//读取何时的加载方式(单品、商家、明细)
            Q("body").SetAttr("show_sn", true);
            // The cost-price right controls price display and saving, see fieldRightJudge and
            // OrderSave.
            fieldRight = ModelUtils.HasFieldRight(FIELD_RIGHT.COST_PRICE);
            //单据编辑页面
            if (args != 0)
            {
                #region 修改状态,还原调拨单
                transferId = args;
                Row tr = DB.Row("wms.stocktransfer.Edit.getTransfer", transferId);
                Q("#basic_info").Bind(tr, "transfer_id", "wms.stocktransfer.Edit.getTransfer");//绑定基本信息
                Q("#select_goods_list").DbBind("wms.stocktransfer.Edit.getTransferDetail", transferId);//绑定货品列表
                // The mode comes from the saved order, and the mode and warehouse dropdowns are
                // locked while editing a saved order.
                transferMode = tr["mode"].ToInteger();	//调拨模式确定,以免数据没有保存下来
                Q("#sel_fast_transfer_mode").SetState(STATE.STATE_DISABLED);
                Q("#from_warehouse_id").SetState(STATE.STATE_DISABLED);
                Q("#to_warehouse_id").SetState(STATE.STATE_DISABLED);
                int status = tr["status"].ToInteger();	//当前单据状态，若不是20则只显示
                // Only status 20 stays editable. Any other status opens read-only: the basic info,
                // rows and barcode input are disabled, .edit_show blocks are hidden, and the
                // view-only blocks are shown.
                if (status != 20)	//20待审核,30审核不通过
                {
                    SetTitle("查看调拨单");
                    //列表中不存在的控件
                    ForEach(e => e.SetState(STATE.STATE_DISABLED), "#basic_info, #select_goods_list > *, #edt_barcode");
                    ForEach(e => e.SetStyleAttr("display", "none"), ".edit_show");	//不存在控件
                    ForEach(e => e.SetStyleAttr("display", "block"), ".edit_not_show,.div_not_show");//查看页面才存在控件
                }
                else
                {
                    SetTitle("编辑调拨单");
                    ForEach(e => e.SetStyleAttr("display", "none"), ".edit_not_show");//这里不补充货品
                    //还原数量
                    foreach (var el in Q("#select_goods_list").Rows())
                    {
                        //这个地方判断：无单位就强制不能选单位，且置1
                        string name = el.Field("unit_name").StringValue;
                        // Goods with the unit "无" cannot switch units and use ratio 1.00, so num2
                        // equals num.
                        if (name == "无")
                        {
                            el.Field("unit_id").SetState(STATE.STATE_DISABLED);
                            el.Field("unit_ratio").SetValue("1.00");
                        }
                    }
                }
                // Starts the total from the page's goods count; UpdateTransferCount with "all"
                // later recomputes it from the rows.
                Q("#transfer_count").SetValue(Q("#edt_goods_count").Value);
                // Colours loaded rows whose quantity exceeds stock and marks them for the
                // adjust-to-stock button.
                CheckStockAvalableByImport();
                Q("#btn_reset").SetStyleAttr("display", "none");
                this.Maximize();
                #endregion
                // Locks num and num2 on sn_type 1 rows, whose quantity comes from serial handling.
                GoodsListDisable();
                
            }
            else
            {
                // New order: attaches getTransferDetail to the selected list and restores the
                // remembered warehouses and mode.
                Q("#select_goods_list").Xcall("attach", "wms.stocktransfer.Edit.getTransferDetail");    //新建调拨单时,d 加载这个
                Q("#from_warehouse_id").SetValue(fromWarehouseId);//最近一次源仓库ID
                Q("#to_warehouse_id").SetValue(toWarehouseId);	//最近一次目标仓库ID
                transferMode = LDB.Cfg.Get("fast_transfer_mode", 5);  //调拨方案选择
            }
            allowInSameGoods = (cfg.GetValue("stockin_same_goods", false)).ToBool();//允许相同商品入库
            allowOutSameGoods = (cfg.GetValue("stockout_same_goods", false)).ToBool();//允许相同商品出库
            //若为空及新建调拨单,则不需要重新绑定货品列表
            Q("#sel_fast_transfer_mode").SetValue(transferMode);//切换至该方案相对应的列表
            Q("#group_by_position").SetValue(position);//是否以货位分组
            //================================================按照当前的状态读取方案================================================
            switch (transferMode)
            {
                case 5:
                case 8:
                    Q("#stock_goods_list").Xcall("attach", "wms.stocktransfer.Edit.queryBySpec");
                    break;
                case 6:
                case 9:
                    Q("#stock_goods_list").Xcall("attach", "wms.stocktransfer.Edit.queryByPosition");
                    break;
                case 7:
                case 10:
                    Q("#stock_goods_list").Xcall("attach", "wms.stocktransfer.Edit.queryByDetail");
                    break;
            }
            //================================================单品明细================================================
            if (transferMode == 7 || transferMode == 10)
            {
                Q("body").RemoveAttr("detail");
            }
            else
            {
                Q("body").SetAttr("detail", String.Empty);
            }
            Q("#btn_add").SetAttr("btn_add_not_show", String.Empty);	//隐藏添加工具栏
            // Recomputes the total as the sum of num over the loaded rows.
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
            //初始化隐藏成本行
            if (DB.Cfg.Get("stock_transfer_diff_price", 0) == 0 || !fieldRight)
            {
                Q("#select_goods_list").Rows().ForEach(p => p.Field("in_price").SetState(STATE.STATE_DISABLED));
            }
            fieldRightJudge();
        }

        protected override void OnUnload() 
        {
            // Passes false for the current transferId, which is 0 for an order that was never
            // saved. OrderSave also calls this method after every successful save.
            DB.Call("wms.stocktransfer.Edit.cleanStockSrcDetailSN", transferId, false);//兼容没有保存单据就关闭窗口的情况
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }

        /// <summary>
        /// 屏蔽非明细模式下的加价移库行成本列显示
        /// </summary>
        private void fieldRightJudge()
        {
            // Called again after each rebind of either list (search, refresh, reload after a
            // save), since fresh rows carry their bound out_price. With the right, nothing
            // changes.
            if (fieldRight)
            {
                return;
            }
            IEnumerable<Element> stockSpecTrEls = Q("#stock_goods_list").Rows();
            IEnumerable<Element> selectSpecTrEls = Q("#select_goods_list").Rows();
            if (stockSpecTrEls != null && stockSpecTrEls.Count() > 0)
            {
                stockSpecTrEls.ForEach(e => e.Field("out_price").SetValue("无权限"));
            }
            if (selectSpecTrEls != null && selectSpecTrEls.Count() > 0)
            {
                selectSpecTrEls.ForEach(e => e.Field("out_price").SetValue("无权限"));
            }
        }

        //-------------------------------------------------方案改变开始-------------------------------------------------//

        //------------------- 改变调拨方案 -------------------//
        [SelectChanged("#sel_fast_transfer_mode")]
        private void OnTransferModeChange()
        {
            int droplistMode = Q("#sel_fast_transfer_mode").IntegerValue;	//下拉选择
            // Modes 5 to 7 accept only a target warehouse of type 1. With any other type the
            // target is cleared, the dropdown goes back to the old mode and the change stops.
            if ((droplistMode >= 5) && (droplistMode <= 7))
            {
                toWarehouseId = Q("#to_warehouse_id").IntegerValue;
                if (toWarehouseId != 0)
                {
                    IDictionary dt = (IDictionary)DB.Call("setting.Warehouse.getWarehouseById", toWarehouseId);
                    int WhType = dt["type"].ToInteger();
                    if (WhType != 1)
                    {
                        toWarehouseId = 0;
                        Q("#to_warehouse_id").SetValue(0);
                        Q("#sel_fast_transfer_mode").SetValue(transferMode);	//还原
                        Alert("当前调拨方案下,目标仓库不支持选择非内仓仓库");
                        return;
                    }
                }
            }
            // ChildrenCount includes the header row, so a count above 1 means goods are selected.
            // With no goods, the new mode loads without asking.
            if (Q("#select_goods_list").ChildrenCount > 1)	//为空的话直接加载新的方案
            {
                if (Confirm("更改调拨方案之后, 需要重新选择调拨的货品, 是否继续?"))
                {
                    //清除已选货品
                    Q("#select_goods_list").ListViewClear();
                    // Mode -1 empties both lists and is saved without a search.
                    if (droplistMode == -1)
                    {
                        Q("#stock_goods_list").ListViewClear();	//其他的,先不加载任何货品算了,如何加载货品列表，修改这个地方
                        transferMode = droplistMode;	//调拨模式确定
                        LDB.Cfg.Set("fast_transfer_mode", transferMode);
                        return;
                    }
                }
                else
                {
                    // Declining puts the dropdown back on transferMode, which still holds the
                    // previous mode.
                    Q("#sel_fast_transfer_mode").SetValue(transferMode);	//还原
                    return;
                }
            }
            // Saved so the next window opens in this mode.
            transferMode = droplistMode;	//调拨模式确定
            LDB.Cfg.Set("fast_transfer_mode", transferMode);
            //================================================单品明细================================================
            if (transferMode == 7 || transferMode == 10)
            {
                Q("body").RemoveAttr("detail");
            }
            else
            {
                Q("body").SetAttr("detail", String.Empty);
            }
            // 根据拿不同的转换方案获取对应的货品列表
            int warehouseId = Q("#from_warehouse_id").IntegerValue;
            // With no source warehouse there is nothing to search, and the total keeps its value.
            if (warehouseId == 0)
            {
                return;
            }
            // OnSearch binds the stock list with the query for the new mode. The total resets
            // because the selected list is empty at this point.
            OnSearch();
            UpdateTransferCount(null, "reset");

        }
        //------------------- 改变源仓库 -------------------//
        [SelectChanged("#from_warehouse_id")]
        private void OnFromWarehouseChange()
        {
            // The same confirm-or-restore rule as the mode change applies here: fromWarehouseId
            // still holds the old value until the user accepts.
            if (Q("#select_goods_list").ChildrenCount > 1)
            {
                if (Confirm("更改调出仓库之后, 需要重新选择调拨的货品, 是否继续?"))
                {
                    Q("#select_goods_list").ListViewClear();			//清除已选货品
                }
                else
                {
                    Q("#from_warehouse_id").SetValue(fromWarehouseId);	//还原
                    return;
                }
            }
            // Only after acceptance does the field take the new id, rebind the stock list and
            // store the choice in LDB.
            fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
            OnSearch();
            LDB.Cfg["fast_stock_transfer_from_warehouse_id"] = fromWarehouseId;
            UpdateTransferCount(null, "reset");

        }
        //------------------- 改变目标仓库 -------------------//
        [SelectChanged("#to_warehouse_id")]
        private void OnToWarehouseChange()
        {
            // This local reads the dropdown and shadows the transferMode field. oldToWarehouseId
            // keeps the previous target so a declined confirm can restore it.
            int transferMode = Q("#sel_fast_transfer_mode").IntegerValue;
            int oldToWarehouseId = toWarehouseId;
            toWarehouseId = Q("#to_warehouse_id").IntegerValue;
            // The same type-1 rule as OnTransferModeChange, but here the mode stays and only the
            // target is cleared.
            if ((transferMode >= 5) && (transferMode <= 7))
            {
                if (toWarehouseId > 0)
                {
                    IDictionary dt = (IDictionary)DB.Call("setting.Warehouse.getWarehouseById", toWarehouseId);
                    int WhType = dt["type"].ToInteger();
                    if (WhType != 1)
                    {
                        toWarehouseId = 0;
                        Q("#to_warehouse_id").SetValue(toWarehouseId);
                        Alert("当前调拨方案下,目标仓库不支持选择非内仓仓库");
                        return;
                    }
                }
            }
            if (Q("#select_goods_list").ChildrenCount > 1)
            {
                if (Confirm("更改调入仓库之后, 需要重新选择调拨的货品, 是否继续?"))
                {
                    Q("#select_goods_list").ListViewClear();			//清除已选货品
                }
                else
                {
                    toWarehouseId = oldToWarehouseId;
                    Q("#to_warehouse_id").SetValue(toWarehouseId);	//还原
                    return;
                }
            }
            // Rebinds the zones for the new target and restores the zone last used there, 0 when
            // none. OnZoneChange then stores it and refills the default positions.
            Q("#to_zone_id").DbBindSelect("setting.WarehousePosition.getZoneList", Q("#to_warehouse_id").IntegerValue);
            Q("#to_zone_id").SetValue(LDB.Cfg.Get("fast_stock_transfer_zone_id" + toWarehouseId, 0));    //分区信息
            OnZoneChange();
            LDB.Cfg["fast_stock_transfer_to_warehouse_id"] = toWarehouseId;
            UpdateTransferCount(null, "reset");
        }

        [SelectChanged("#to_zone_id")]
        private void OnZoneChange()
        {
            // Stores the zone under a key ending in the warehouse id, e.g.
            // fast_stock_transfer_zone_id12 for warehouse 12. The local toZoneId shadows the
            // field, so the field keeps its value until OnClickAdd or OnClickBarcode reads the
            // dropdown.
            toWarehouseId = Q("#to_warehouse_id").IntegerValue;
            int toZoneId = Q("#to_zone_id").IntegerValue;
            LDB.Cfg["fast_stock_transfer_zone_id" + toWarehouseId] = toZoneId;
            // Recomputes every selected row's default target position for the new zone.
            DefaultPosition();
        }

        /// <summary>
        /// 默认目标货位
        /// </summary>
        private void DefaultPosition()
        {
            // Both target warehouse and zone are needed; with either at 0 the rows keep their
            // current positions.
            int toWarehouseId = Q("#to_warehouse_id").IntegerValue;
            int toZoneId = Q("#to_zone_id").IntegerValue;
            if (toWarehouseId == 0 || toZoneId == 0)
            {
                return;
            }

            // Builds one entry per selected row with defect forced to 0, so the lookup ignores
            // each row's defect flag.
            List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();
            foreach (var tr in Q("#select_goods_list").Rows())
            {
                var row = tr.Fields(true, "spec_id");
                row.Add("defect", 0);
                specList.Add(row);
                tr.Field("to_position_no").SetValue(string.Empty);//避免目标货位影响货位容量
                tr.SetData("to_position_id", 0);
            }
            // The result holds spec_id, position_id and position_no for each spec the query can
            // place. Each result is written to every row with that spec_id, and rows without a
            // result stay cleared.
            RowSet positionMap = DB.Rows("wms.PositionCapacity.getDefaultPosition",
                                        toWarehouseId, toZoneId, specList);
            foreach (Row row in positionMap)
            {
                int specId = (int)row["spec_id"];
                int positionId = (int)row["position_id"];
                string positionNO = (string)row["position_no"];
                Q("#select_goods_list").ForEach(tr =>
                                                    {
                                                        tr.SetData("to_position_id", positionId);
                                                        tr.Field("to_position_no").SetValue(positionNO);
                                                    }, string.Format("[data-spec_id={0}]", specId));
            }
        }

        //-------------------------------------------------方案改变结束-------------------------------------------------//

        //------------------- 删除序列号 -------------------//
        [Click("#btn_delete_sn")]
        protected void OnClickSnDelete()
        {
            // Needs a checked goods row and at least one checked serial.
            Element tr = Q("#select_goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择对应货品");
                return;
            }

            List<int> snIds = Q("#fast_transfer_sn_list").SelectedRowsId();
            if (snIds.Count <= 0)
            {
                Alert("请选择要删除的序列号编码");
                return;
            }

            bool invalidFlag = false;

            // A checked serial row with an invalid num or num2 cell stops the delete before any
            // confirmation.
            ForEach(element =>
            {
                if (element.Exists("td[field='num'][invalid],td[field='num2'][invalid]"))
                {
                    invalidFlag = true;
                    return;
                }
            }, "#fast_transfer_sn_list>tr:checked");
            if (invalidFlag)
            {
                return;
            }
            if (!Confirm("确定删除所选序列号吗?"))
            {
                return;
            }

            // Deletes the serial details, then lowers num by the number removed: num 5 with 2
            // serials deleted becomes 3. num2 becomes 3 divided by unit_ratio, e.g. 2 when the
            // ratio is 1.5.
            DB.Call("wms.stocktransfer.Manage.deleteSnDetail", snIds);
            //拿原来的数量 - 这次选中的长度
            decimal num = tr.Field("num").DecimalValue - snIds.Count.ToDecimal(0);
            tr.Field("num").SetValue(num.ToGoodsNum());
            tr.Field("num2").SetValue((num/tr.Field("unit_ratio").DecimalValue).ToGoodsTrimNum());
            // Marks the row changed, then reloads its serial list and the total.
            tr.SetAttr("changed", "1");
            Q("#fast_transfer_sn_list").DbBind("wms.stocktransfer.Manage.getSnDetail", transferId, tr.RecId());
            CalcGoodsTotal();
        }

        //------------------- 序列号查询 -------------------//
        [Click("#btn_serial_query")]
        protected void OnSerialQuery()
        {
            Element tr = Q("#select_goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择要查询的货品");
                return;
            }
            // A row with RecId 0 has not been saved and so has no serials to list.
            int srcOrderDetailId = tr.RecId();
            if (srcOrderDetailId == 0)
            {
                return;
            }

            Q("#fast_transfer_sn_list").DbBind("wms.stocktransfer.Manage.getSnDetail", transferId, srcOrderDetailId);
        }

        //------------------- 序列号扫描 -------------------//
        [Click("#btn_serial")]
        protected void OnScanSerial()
        {
            //********************校验开始********************//
            int outWarehouseId = Q("#from_warehouse_id").IntegerValue;
            // Both warehouses must be chosen before a serial is processed.
            if (outWarehouseId <= 0)
            {
                Alert("请选择调出仓库");
                return;
            }

            int inWarehouseId = Q("#to_warehouse_id").IntegerValue;
            if (inWarehouseId <= 0)
            {
                Alert("请选择目标仓库");
                return;
            }

            Element serialNumberEl = Q("#serial_number");
            string serialNumber = serialNumberEl.StringValue.Trim();
            // Kept in the serial field so handleErrorList can rerun this scan with the same text.
            serial = serialNumber;
            if (String.IsNullOrEmpty(serialNumber))
            {
                Alert("序列号编码不能为空");
                serialNumberEl.SetState(STATE.STATE_FOCUS);
                return;
            }

            if (serialLimit)
            {
                // The length limit includes both ends; on failure the input is cleared and
                // refocused.
                if (serialNumber.Length < serialLimitBegin || serialNumber.Length > serialLimitEnd)
                {
                    Alert("序列号长度不满足系统设置区间范围");
                    serialNumberEl.SetValue(String.Empty).SetState(STATE.STATE_FOCUS);
                    return;
                }
            }
            // The input is cleared once the checks pass, so the next scan starts empty.
            serialNumberEl.SetValue(String.Empty);
            //********************校验结束********************//

            bool saveOrder = false;
            // Any live row without a record id triggers a save first, because serials bind to a
            // saved detail id. Rows inside tfoot are skipped.
            Q("#select_goods_list").ForEach(element =>
            {
                if (element.Parent.Test("tfoot"))
                {
                    return;
                }
                if (element.RecId() <= 0)
                {
                    saveOrder = true;
                    return;
                }
            }, "tr:not([deleted]):not(.header)");
            //如果存在未保存过的订单明细,则先保存一下当前订单
            if (saveOrder && !saveOrderForSn(false))
            {
                return;
            }

            Element tr = null;

            //查询序列号是否已经存在
            var row = (IDictionary<string, object>)DB.Call("wms.stockout.Base.getSN", serial);
            // Unknown serial: only a checked row with sn_type 2 accepts it. A new serial record is
            // then inserted for that row's spec and defect, against the source warehouse and this
            // order. Other rows refuse with 序列号不存在.
            if (null == row)
            {
                //生成序列号
                tr = Q("#select_goods_list").SelectedRow();
                if (tr == null)
                {
                    Alert("请选择货品");
                    return;
                }
                if (tr.GetData("sn_type", 0) == 2)
                {
                    int specId = tr.GetData("spec_id", 0);
                    Dictionary<string, object> snMap = new Dictionary<string, object>() 
                    {
                        ///第一步:写数据
                        /// "sn_id" 就不需要了,因为是新生成的，得到的sn_id是一样的  
                        {"sn", serial},
                        {"sn_type", 2},
                        {"spec_id", specId},
                        {"defect", tr.GetData("defect", 0)},
                        {"warehouse_id", outWarehouseId},
                        {"src_order_detail_id", tr.RecId()},
                        {"src_order_id", transferId},
                        {"src_order_type", 2}
                    };
                    DB.Call("wms.stockout.Base.insertSn", snMap);
                }
                else
                {
                    Alert("序列号不存在");
                    return;
                }
            }
            else
            {
                // Known serial: the target row is found among non-deleted rows by the serial's
                // spec and defect.
                int specId = row["spec_id"].ToInteger();
                bool defect = row["defect"].ToBool();
                int sn_defect = row["defect"].ToInteger();
                //在关键字段相同的基础上,选择覆盖数量最少的行
                List<Element> findEl = FindAll("#select_goods_list>tr:not([deleted])[data-spec_id=" + specId + "][data-defect=" + sn_defect + "]");
                // No such row yet: in modes 5 and 8 the spec is added with quantity 0, the order
                // is saved and the search is repeated. scanSerial lets the 继续 button of a shortage
                // warning redo this scan.
                if (findEl.Count == 0)
                {
                    scanSerial = true;
                    int fastTransferMode = Q("#sel_fast_transfer_mode").IntegerValue;
                    if (fastTransferMode == 5 || fastTransferMode == 8)
                    {
                        if (addSpec(specId, defect, 0) && saveOrderForSn(false))
                        {
                            findEl = FindAll("#select_goods_list>tr:not([deleted])[data-spec_id=" + specId + "][data-defect=" + sn_defect + "]");
                        }
                    }
                }
                // A single match is used directly. Several matches need exactly one of them
                // checked, and none or several checked rows stop the scan with a sound.
                if (findEl.Count == 1)
                {
                    tr = findEl[0];
                }
                else if (findEl.Count > 1)
                { 
                    //从选中的相同记录搜索
                    findEl = findEl.FindAll(e => e.GetState(STATE.STATE_CHECKED));
                    if (findEl.Count == 0)
                    {
                        Alert("该货品在页面中存在多条，请选中要添加数量的行");
                        Q("#edt_barcode").SetState(STATE.STATE_FOCUS);
                        if (audio != null)
                        {
                            audio.Play("f");
                        }
                        return;
                    }
                    else if (findEl.Count > 1)
                    {
                        Alert("请不要同时选中多行货品");
                        Q("#edt_barcode").SetState(STATE.STATE_FOCUS);
                        if (audio != null)
                        {
                            audio.Play("f");
                        }
                        return;
                    }
                    else
                    {
                        tr = findEl[0];
                    }
                }

                if (tr != null)
                {
                    // A known serial is bound only when it is held in the source warehouse. Its
                    // record id, rec_id, is passed as sn_id.
                    int warehouseId = row["warehouse_id"].ToInteger();
                    if (warehouseId != outWarehouseId)
                    {
                        Alert("序列号不属于调出仓库");
                        return;
                    }
                    int trSpecId = tr.GetData("spec_id", 0);
                    Dictionary<string, object> snMap = new Dictionary<string, object>() {
                        {"sn_id", row["rec_id"].ToInteger()},
                        {"sn", serial},
                        {"sn_type", 2},
                        {"spec_id", trSpecId},
                        {"defect", tr.GetData("defect", 0)},
                        {"warehouse_id", outWarehouseId},
                        {"src_order_detail_id", tr.RecId()},
                        {"src_order_id", transferId},
                        {"src_order_type", 2}
                    };
                    DB.Call("wms.stockout.Base.bindSrcOrderDetailSn", snMap);
                }
            }
            // tr stays null when an unknown serial was refused or the missing spec could not be
            // added.
            if (tr == null)
            {
                Alert("请选择对应货品");
                serialNumberEl.SetState(STATE.STATE_FOCUS);
                return;
            }
            // A row whose num cell is invalid is not incremented.
            if (tr.Exists("td[field='num'][invalid]"))
            {
                return;
            }

            int srcOrderDetailId = tr.RecId();
            if (srcOrderDetailId <= 0)
            {
                Alert("货品不存在");
                serialNumberEl.SetState(STATE.STATE_FOCUS);
                return;
            }
            //--刷新序列号--//
            Q("#fast_transfer_sn_list").DbBind("wms.stocktransfer.Manage.getSnDetail", transferId, srcOrderDetailId);
            // Each accepted serial adds 1 to num: num 3 becomes 4, and with unit_ratio 2 num2
            // becomes 2.
            decimal num = tr.Field("num").DecimalValue + 1;
            tr.Field("num").SetValue(num.ToGoodsNum());
            tr.Field("num2").SetValue((num/tr.Field("unit_ratio").DecimalValue).ToGoodsTrimNum());
            CalcGoodsTotal();
            SelectTableRow(tr);
            GoodsListDisable();
        }

        /// <summary>
        /// 根据情况设置数量|辅数量是否可以修改
        /// </summary>
        protected void GoodsListDisable()
        {
            Q("#select_goods_list").ForEach(tr =>
                                                {
                                                    // sn_type 1 rows get their quantity from serial
                                                    // scans, imports and deletes, so their inputs are
                                                    // locked. Other rows are left in whatever state they
                                                    // have and are not re-enabled.
                                                    int snType = tr.GetData("sn_type", 0);
                                                    if (snType == 1)
                                                    {
                                                        tr.Field("num").SetState(STATE.STATE_DISABLED);
                                                        tr.Field("num2").SetState(STATE.STATE_DISABLED);
                                                    }
                                                }, "tr:not([deleted]):not(.header)");
        }

        /// <summary>
        /// 导入序列号信息
        /// </summary>
        [Click("[import_code='fast_transfer_sn'] button")]
        protected void OnImportSn(Element btn)
        {
            // The order must pass checkOrder and be saved before the import, because the import is
            // keyed on transferId.
            if (!checkOrder())
            {
                return;
            }
            if (!saveOrderForSn(false))
            {
                return;
            }
            // A dictionary result carries an error and is shown. The order is reloaded either way,
            // so the rows and counts reflect the database.
            var args = Q("[import_code=fast_transfer_sn]").Import(transferId);
            if (args is Dictionary<string, object>)
            {
                ShowException(args);
            }
            LoadStockTransferOrder(transferId);
            Q("#fast_transfer_sn_list").ListViewClear();
            CalcGoodsTotal();
            GoodsListDisable();
        }

        //------------------- 选择序列号|行 -------------------//
        protected void SelectTableRow(Element tr)
        {
            if (tr == null)
            {
                return;
            }

            // Unselects every row of the containing table first, so exactly one row ends up
            // checked, then scrolls it into view.
            Element container = tr.SelectParent("table");
            container.UnselectAll();
            tr.SetState(STATE.STATE_CHECKED);
            tr.ScrollToView(false, false);
        }

        /// <summary>
        /// 保存单据
        /// </summary>
        /// <param name="submit"></param>
        private bool saveOrderForSn(bool submit)
        {
            // Saves as a draft. On success it reloads the order so new rows get record ids, then
            // reapplies the sn_type locks and the price masking.
            bool ret = OrderSave(false);
            if (ret)
            {
                LoadStockTransferOrder(transferId);
                GoodsListDisable();
                fieldRightJudge();
            }
            return ret;
        }

        //------------------- 计算调拨数量 -------------------//
        private void CalcGoodsTotal()
        {
            // An invalid num on any live row leaves #transfer_count as it is.
            if (!OnCheckDecimal())
            {
                return;
            }
            decimal goodsCount = new decimal(0);
            ForEach(element =>
            {
                goodsCount += element.Field("num").DecimalValue;
            }, "#select_goods_list > tr:not([deleted]):not(.header)");
            Q("#transfer_count").SetValue(goodsCount.ToGoodsNum());
        }

        //------------------- 数量校验 -------------------//
        private bool OnCheckDecimal()
        {
            Element goodsList = Q("#select_goods_list");
            bool flag = true;
            // flag turns false when any non-deleted, non-header row has its num cell marked
            // invalid.
            goodsList.ForEach(element =>
            {
                if (element.Exists("td[field='num'][invalid]"))
                {
                    flag = false;
                    return true;
                }
                return false;
            }, "tr:not([deleted]):not(.header)");
            return flag;
        }

        #region ------------------- 点击已选货品列表 -------------------
        /// <summary>
        /// 点击已选货品列表获取对应的序列号列表
        /// </summary>
        [ClickTR("#select_goods_list")]
        protected void selectGoodsListChange()
        {
            Element srcOrderDetailEl = Q("#select_goods_list > tr:checked");
            if (srcOrderDetailEl == null || !srcOrderDetailEl.IsValid())
            {
                return;
            }

            // Unsaved rows (RecId 0), and pages without the serial list, show no serials.
            int srcOrderDetailId = srcOrderDetailEl.RecId();
            if (srcOrderDetailId == 0 || !Exists("#fast_transfer_sn_list"))
            {
                return;
            }
            Q("#fast_transfer_sn_list").DbBind("wms.stocktransfer.Manage.getSnDetail", transferId, srcOrderDetailId);
        }
        #endregion

        /// <summary>
        /// 按货品聚合成货位分组
        /// </summary>
        [ButtonStateChanged("#group_by_position")]
        private void OnSelectChangeGoodsLabels()
        {
            // Stores the checkbox value for OnLoad to restore; a null value leaves the stored
            // setting unchanged.
            if (Q("#group_by_position").Value != null)
            {
                LDB.Cfg["stock_transfer_position"] = Q("#group_by_position").Value;
            }
        }

        //------------------- 选择货位 -------------------//
        [Click(".btn_sel_pos")]
        protected void OnClickPositionSelect(Element e)
        {
            // The button sits in a cell of the goods row: the row supplies the spec, and the
            // cell's [field] input receives the chosen position number.
            Element tr = e.SelectParent("tr");
            if (tr == null)
            {
                return;
            }

            Element td = e.SelectParent("td");	//获取input
            if (td == null)
            {
                return;
            }

            int specId = tr.GetData("spec_id", 0);		//spec_id
            int warehouseId = Q("#to_warehouse_id").IntegerValue;
            PositionSelectParams prms = new PositionSelectParams()
            {
                WarehouseId = warehouseId,
                SpecId = specId,
            };

            // On OK the row's to_position_id data and visible number are updated. lastChangeUid
            // then points at to_position_no, so OnApply can copy this position to other rows.
            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, prms) == IDOK)	//输入货位信息
            {
                Element input = td.Q("[field]");
                tr.SetData("to_position_id", prms.PositionId);
                lastChangeUid = tr.Field("to_position_no").UID;		//处理状态
                input.SetValue(prms.PositionNO);
            }
        }

        //-------------------------------------------------------搜索，验证重复商品-------------------------------------------------------------//

        //------------------- 搜索 -------------------//
        [Click("#btn_search")]
        private void OnSearch()
        {
            // Query parameters come from [qp] fields inside .flat_bar; the source warehouse is
            // passed as a separate argument.
            var q = this.ToQueryParam(".flat_bar", "[qp]");
            var wh = Q("#from_warehouse_id").Value;
            if (wh == null)
            {
                Alert("请选择仓库");
                return;
            }
            // Mode -1 clears both lists instead of searching; other values outside 5 to 10 do
            // nothing.
            switch (transferMode)
            {
                case 5:
                case 8:
                    Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryBySpec", q, wh);
                    break;
                case 6:
                case 9:
                    Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryByPosition", q, wh);
                    break;
                case 7:
                case 10:
                    Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryByDetail", q, wh);
                    break;
                case -1:
                    Q("#stock_goods_list").ListViewClear();			//清除original列表
                    Q("#select_goods_list").ListViewClear();			//清除已选货品
                    break;
            }
            // Rebinding rewrites the rows, so prices are masked again and the add toolbar stays
            // hidden until a stock row is clicked.
            fieldRightJudge();
            Q("#btn_add").SetAttr("btn_add_not_show", string.Empty);	//隐藏添加工具栏
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            var p = new ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
            };
            var wh = Q("#from_warehouse_id").Value;
            if (wh == null)
            {
                Alert("请选择仓库");
                return;
            }

            var q = Q(".flat_bar").ToQueryParam("[qp]");
            // Every mode opens the same column-import dialog. On OK it adds no_list and
            // no_list_type spec_no to the normal query, and cancelling leaves the stock list as it
            // was.
            switch (transferMode)
            {
                case 5:
                case 8:
                    if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
                    {
                        q.Add("no_list", p.ColumnData);
                        q.Add("no_list_type", "spec_no");
                        Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryBySpec", q, wh);
                    }
                    break;
                case 6:
                case 9:
                    if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
                    {
                        q.Add("no_list", p.ColumnData);
                        q.Add("no_list_type", "spec_no");
                        Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryByPosition", q, wh);
                    }
                    break;
                case 7:
                case 10:
                    if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
                    {
                        q.Add("no_list", p.ColumnData);
                        q.Add("no_list_type", "spec_no");
                        Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryByDetail", q, wh);
                    }
                    break;
                case -1:
                    Q("#stock_goods_list").ListViewClear(); //清除original列表
                    Q("#select_goods_list").ListViewClear();    //清除已选货品
                    break;
            }
            fieldRightJudge();

        }

        //------------------- 处理货品列表中的状态 -------------------//
        [LostFocus("#select_goods_list > tr  [field]")]
        private void OnLostFocus(Element el)
        {
            // Every field in a selected row records its UID on blur, which feeds OnApply.
            lastChangeUid = el.UID;	//处理状态
        }

        //------------------- 应用到全部 -------------------// 
        [Click("#btn_apply_all")]
        private void OnApplyToAll()
        {
            string selector = "#select_goods_list>tr:not(.header)";
            OnApply(selector);
        }

        //------------------- 应用本行 -------------------//
        [MouseClick("#btn_apply_selected")]
        private void OnApplySelected()
        {
            string selector = "#select_goods_list>tr:checked:not(.header)";
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApply(selector);
        }

        //------------------- 应用 -------------------//
        private void OnApply(string selector)
        {
            // Resolves the last edited field by UID within this window and returns if that element
            // no longer exists.
            Element el = Htmlayout.Element.ElementByUID(Hwnd(true), lastChangeUid);	//获取到对应hwnd元素
            if (el == null)
            {
                return;
            }

            string fieldName = el.Attr("field");
            if (String.IsNullOrEmpty(fieldName))
            {
                return;
            }

            // Only num, num2, remark and to_position_no can be copied to other rows.
            if (fieldName != "num" && fieldName != "num2" && fieldName != "remark" && fieldName != "to_position_no")
            {
                return;
            }

            object val = el.Value;

            //设置
            ForEach(element => 
            {
                // The field's grandparent is taken as the row, and rows with sn_type 1 are
                // skipped.
                int snType = element.Parent.Parent.GetData("sn_type", 0);
                if (snType == 1)
                {
                    return;
                }
                element.SetValue(val);
            }, string.Format("{0} [field={1}]", selector, fieldName));
            //---目标货位，数据TAG设置---//
            if (fieldName == "to_position_no")
            {
                int positionID = el.SelectParent("tr").GetData("to_position_id", 0);
                ForEach(o => o.SetData("to_position_id", positionID), selector);
            }

            //-------------------数量改变事件------------------//
            NumChange proc = null;
            // num and num2 map to their change handlers so the linked quantity follows;
            // to_position_no maps to the position handler.
            switch (fieldName)
            {
                case "num":
                    proc = OnNumChange;
                    break;
                case "num2":
                    proc = OnNum2Change;
                    break;
                case "to_position_no":
                    proc = OnClickPositionSelect;
                    break;
            }
            if (proc != null)
            {
                // Each matched row runs the chosen handler, then a stock recheck.
                ForEach(element =>
                {
                    proc(element);
                    //计算数量重新赋值
                    Element tr = element.SelectParent("tr");
                    CheckStockAvalable(tr);
                }, selector);
            }

            // Recomputes the total from all rows, since several quantities may have changed.
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }

        //------------------- 输入数量 -------------------//
        [EditValueChanged("[field=num]")]
        private void OnNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            CheckStockAvalable(tr);
            // num2 = num / unit_ratio: num 12 with ratio 6 gives 2.
            tr.Field("num2").SetValue((tr.Field("num").Value.ToDecimal(0) / tr.Field("unit_ratio").Value.ToDecimal(0)).ToGoodsTrimNum());
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }

        //------------------- 输入辅助单位数量 -------------------//
        [EditValueChanged("[field=num2]")]
        private void OnNum2Change(Element e)
        {
            Element tr = e.SelectParent("tr");
            // num = num2 × unit_ratio: num2 2 with ratio 6 gives 12. The stock check runs after
            // num is updated, so it sees the new value.
            tr.Field("num").SetValue((tr.Field("num2").Value.ToDecimal(0) * tr.Field("unit_ratio").Value.ToDecimal(0)).ToGoodsNum());
            CheckStockAvalable(tr);

            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }

        //------------------- 检查货品数量有无超过可用库存 -------------------//
        private bool CheckStockAvalable(Element tr)
        {
            if (tr == null)
            {
                // A null row counts as passing.
                return true;
            }

            decimal num = tr.Field("num").Value.ToDecimal(0);
            decimal avaliable_num = tr.Field("avaliable_num").Value.ToDecimal(0);
            decimal available_send_num = tr.Field("available_send_num").Value.ToDecimal(0);

            //计算总重量总体积
            int specID = tr.GetData("spec_id", 0);
            // The first call for a spec reads the row's current weight and volume as per-piece
            // values; later calls for that spec reuse them.
            if (!weightMap.ContainsKey(specID))
            {
                decimal weight = tr.Field("weight").DecimalValue;
                decimal volume = tr.Field("volume").DecimalValue;
                weightMap.Add(specID, weight);
                volumeMap.Add(specID, volume);
            }
            decimal weightPerPiece = weightMap[tr.GetData("spec_id", 0)];
            decimal volumePerPiece = volumeMap[tr.GetData("spec_id", 0)];
            // Row totals are the per-piece value times num, rounded to 4 places: 0.25 × 3 = 0.75.
            tr.Field("weight").SetValue((decimal.Round(tr.Field("num").Value.ToDecimal()*weightPerPiece, 4)));
            tr.Field("volume").SetValue((decimal.Round(tr.Field("num").Value.ToDecimal()*volumePerPiece, 4)));		
            // A row is over the limit when num exceeds available_send_num, or also avaliable_num
            // when checkAvaliableNum is on. E.g. num 8 with available_send_num 5 turns red and
            // returns false.
            if ((checkAvaliableNum && num > avaliable_num) || num > available_send_num)
            {
                tr.SetStyleAttr("background", "red");
                // The marker attribute lets the adjust-to-stock button find the marked rows. A row
                // that goes back to white loses this attribute.
                tr.SetAttr("overload_stock_num", string.Empty);
                return false;
            }
            else
            {
                tr.SetStyleAttr("background", "white");
                tr.RemoveAttr("overload_stock_num");
                return true;
            }
        }

        //------------------- 检查货品数量有无超过可用库存 -------------------//
        private bool CheckStockAvalableByImport()
        {
            // Checks every non-header row even after a failure, so all rows get coloured; the
            // result is false if any row failed.
            var checkedSuc = true;
            var trs = A("#select_goods_list > tr:not(.header)");
            if (trs == null)
            {
                return true;
            }
            trs.ForEach(tr =>
                            {
                                if (!CheckStockAvalable(tr))
                                    checkedSuc = false;
                            });
            return checkedSuc;
        }

        //------------------- 点击待选列表 -------------------//
        [MouseClick("#stock_goods_list")]
        private void OnClickStockGoodsList()
        {
            // The add toolbar appears only once a stock row is checked; searches and refreshes
            // hide it again.
            Element el = Q("#stock_goods_list > tr:checked");
            if (el != null)
            {
                Q("#btn_add").RemoveAttr("btn_add_not_show");	//显示添加工具栏
            }
        }

        //------------------- 刷新 -------------------//
        [Command("#mnu_refresh")]
        private void OnClickRefresh()
        {
            // Refreshes with the current query and masks prices again.
            Q("#stock_goods_list").DbRefresh();	//刷新
            fieldRightJudge();
            Q("#btn_add").SetAttr("btn_add_not_show", string.Empty);	//隐藏添加工具栏
        }

        //------------------- 添加 双击 -------------------//
        [DblClickTR("#stock_goods_list")]
        [Click("#btn_add")]
        [Command("#mnu_add")]
        private void OnClickAdd()
        {
            // Needs at least one checked stock row and a target warehouse. The zone is read into
            // the field for SetDefaultPositionNo.
            if (Q("#stock_goods_list > tr:checked") == null)
            {
                return;
            }
            toWarehouseId = Q("#to_warehouse_id").Value.ToInteger();
            toZoneId = Q("#to_zone_id").Value.ToInteger();
            //没选目标仓库
            if (toWarehouseId == 0)
            {
                Alert("请选择目标仓库");
                return;
            }

            Element lastTr = null;
            ForEach(element =>
            {
                // A row without stock is reported and skipped; the loop moves on to the next
                // checked row.
                if (element.Field("stock_num").Value.ToDecimal(0) <= 0)
                {
                    Alert("无库存，无法调拨");
                    return;
                }

                var row = element.Fields(true, "spec_id", "batch_id", "batch_no", "expire_date",
                    "weight", "volume", "brand_id",
                    "spec_no", "goods_no", "goods_name", "short_name", "goods_brand",
                    "defect", "spec_code", "spec_name", "barcode",
                    "stock_num", "avaliable_num", "available_send_num",
                    "base_unit_id",
                    "unit_id",  "unit_name", "aux_unit_name", "unit_ratio",
                    "goods_brand", "from_position_id", "from_position_no", "sn_type",
                    "out_price", "in_price", "position_available_num");
                int snType = element.GetData("sn_type", 0);
                int specId = element.GetData("spec_id", 0);
                int defect = element.GetData("defect", 0);
                int batchId = element.GetData("batch_id", 0);
                string expireDate = element.GetData("expire_date", string.Empty);
                string unitRatio = element.GetData("unit_ratio", "1");
                int fromPositionId = element.GetData("from_position_id", 0);
                Element tr = null;
                // The matching rule depends on the same-goods settings (see allowInSameGoods). The
                // first matching selected row is used.
                if (allowInSameGoods && allowOutSameGoods)
                {
                    tr = Q("#select_goods_list").Q(string.Format("tr[data-spec_id='{0}'][data-batch_id='{1}'][data-expire_date='{2}'][data-defect='{3}'][data-from_position_id='{4}']", specId, batchId, expireDate, defect, fromPositionId));	//对同一个sku的不同货品要先进行区分
                }
                else
                {
                    tr = Q("#select_goods_list").Q(string.Format("tr[data-spec_id='{0}'][data-defect='{1}']", specId, defect));
                }
                //已经加入单品明细->加数量，没有加入，生成新行
                if (tr != null)
                {
                    // Matching row: num grows by 1 unless sn_type is 1, then num2 is recomputed
                    // and the stock rechecked.
                    if (snType != 1)
                    {
                        Element numInput = tr.Q("edit[field='num']");
                        decimal num = numInput.DecimalValue + 1;
                        numInput.SetValue(num);
                        tr.Field("num2").SetValue((numInput.Value.ToDecimal(0) / tr.Field("unit_ratio").Value.ToDecimal(0)).ToGoodsTrimNum());//辅助单位调拨数量
                    }
                    CheckStockAvalable(tr);
                    lastTr = tr;
                }
                else
                {
                    // No match: the template row is cloned. It starts at 1 with num2 = 1 /
                    // unit_ratio, e.g. 0.25 for ratio 4. sn_type 1 rows start at 0 with their
                    // inputs locked.
                    Element newTr = Q("#select_goods_list_template > tr").Clone().AppendTo(Q("#select_goods_list"));
                    Dictionary<string, object> preRow = row;                   
                    if (snType != 1)
                    {
                        preRow["num"] = 1;
                        preRow["num2"] = (1.ToDecimal() / unitRatio.ToDecimal(0)).ToGoodsTrimNum();
                    }
                    else
                    {
                        preRow["num"] = 0;
                        preRow["num2"] = 0.ToDecimal(); ;
                        newTr.Field("num").SetState(STATE.STATE_DISABLED);
                        newTr.Field("num2").SetState(STATE.STATE_DISABLED);
                    }
                    newTr.Bind(preRow, string.Empty, "wms.stocktransfer.Edit.queryBySpec");
                    // Goods with the unit "无" get the unit selector locked and ratio 1.00.
                    string name = newTr.Field("unit_name").StringValue;
                    if (name == "无")
                    {
                        newTr.Field("unit_id").SetState(STATE.STATE_DISABLED);
                        newTr.Field("unit_ratio").SetValue("1.00");
                    }
                    // Fills the target position from the default position of toWarehouseId and
                    // toZoneId.
                    SetDefaultPositionNo(newTr,specId);
                    lastTr = newTr;
                }
                // The total grows by 1 for each row added or incremented, matching the +1 above;
                // sn_type 1 rows add nothing.
                if (snType != 1)
                {
                    UpdateTransferCount(string.Empty, "scan");
                }
            }, "#stock_goods_list > tr:checked");
            // The last added or incremented row becomes the only checked row and is scrolled into
            // view.
            if (lastTr != null)
            {
                Q("#select_goods_list").UnselectAll();
                lastTr.SetState(STATE.STATE_CHECKED);
                lastTr.ScrollToView(false, false);
            }
        }

        /// <summary>
        /// 默认目标货位
        /// </summary>
        private void SetDefaultPositionNo(Element tr,int specId)
        {
            // Looks up one default position for the spec, with defect 0, in the toWarehouseId and
            // toZoneId fields. With no result the row gets an empty number and id 0.
            List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();
            var row = new Dictionary<string, object> { { "spec_id", specId }, { "defect", 0 } };
            specList.Add(row);
            var ret = DB.Row("wms.PositionCapacity.getDefaultPosition",
                                        toWarehouseId, toZoneId, specList);
            string positionNo = string.Empty;
            int positionId = 0;
            if (ret != null)
            {
                positionNo = (string)ret["position_no"];
                positionId = (int)ret["position_id"];
            }
            tr.Field("to_position_no").SetValue(positionNo);
            tr.SetData("to_position_id", positionId);
        }

        //------------------- 输入 进价 ------------------- 
        [EditValueChanged("[field=in_price]")]
        private void OnInPriceChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            // Copies the edited in_price to every row with the same spec and defect, so
            // OrderSave's same-detail price check passes.
            decimal inPrice = tr.Field("in_price").DecimalValue;
            int specID = tr.GetData("spec_id", 0);
            int defect = tr.GetData("defect", 0);
            foreach (Element stockListEl in Q("#select_goods_list").Rows())
            {
                if (stockListEl.GetData("spec_id", 0).Equals(specID))
                {
                    if (stockListEl.GetData("defect", 0).Equals(defect))
                    {
                        decimal inPriceTmp = stockListEl.Field("in_price").DecimalValue;
                        if (inPriceTmp.CompareTo(inPrice) != 0)
                        {
                            stockListEl.Field("in_price").SetValue(inPrice);
                        }
                    }
                }
            }
        }

        //------------------- 默认辅助单位(只加载一次)-------------------// 
        [GotFocus("#select_goods_list [delay_fill]")]
        private void OnLoadAuxUnit(Element e)
        {
            // Fills the unit list on first focus with the units for the row's base_unit_id.
            int baseUnitId = e.SelectParent("tr").GetData("base_unit_id", 0);
            e.FillDelay(baseUnitId);
        }

        //------------------- 扫描条码 -------------------// 
        [Click("#btn_barcode")]
        private void OnClickBarcode()
        {
            // Barcode entry works only in modes 5 and 8.
            int droplistMode = Q("#sel_fast_transfer_mode").IntegerValue;	//下拉选择
            if (droplistMode != 5 && droplistMode != 8)
            {
                Alert("条码扫描只支持单品调拨(出+入)和单品调拨(仅出库)");
                Q("#edt_barcode").SetState(STATE.STATE_FOCUS);
                return;
            }

            int fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
            if (fromWarehouseId == 0)
            {
                Alert("请选择源仓库");
                Q("#edt_barcode").SetState(STATE.STATE_FOCUS);
                return;
            }

            // This local shadows the toWarehouseId field. toZoneId, however, is stored in the
            // field for SetDefaultPositionNo.
            int toWarehouseId = Q("#to_warehouse_id").IntegerValue;
            toZoneId = Q("#to_zone_id").IntegerValue;
            if (toWarehouseId == 0)
            {
                Alert("请选择目标仓库");
                Q("#edt_barcode").SetState(STATE.STATE_FOCUS);
                return;
            }

            string barcode = Q("#edt_barcode").StringValue.Trim();
            if (barcode == string.Empty)
            {
                if (audio != null)
                {
                    audio.Play("f");
                }
                return;
            }

            // The input is cleared and focused before the lookup, so the scanner can send the next
            // code.
            Q("#edt_barcode").SetValue(string.Empty).SetState(STATE.STATE_FOCUS);

            GoodsBriefInfo gi = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode);
            if (gi == null)
            {
                if (audio != null)
                {
                    audio.Play("f");
                }
                Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(STATE.STATE_FOCUS);
                return;
            }
            // Suites are refused.
            if (gi.IsSuite)
            {
                if (audio != null)
                {
                    audio.Play("f");
                }
                Alert("暂不支持组合装");
                Q("#edt_barcode").SetState(STATE.STATE_FOCUS);
                return;//暂时不允许扫描条码添加组合装
            }
            // A barcode always adds the non-defective item with a starting quantity of 1.
            addSpec(gi.TargetId, false, 1);
        }

        private bool addSpec(int targetId, bool targetDefect, int addNum)
        {
            // Fetches stock for the spec and defect in the source warehouse; null means that
            // warehouse holds none of it.
            var row = DB.Row("wms.stocktransfer.Edit.getSpecForNewOrderAdapter", Q("#from_warehouse_id").IntegerValue, targetId, targetDefect);
            if (row == null)
            {
                if (audio != null)
                {
                    audio.Play("f");
                }
                Alert("选择货品不属于该仓库");
                Q("#edt_barcode").SetState(STATE.STATE_FOCUS);
                return false;
            }
            int snType = row["sn_type"].ToInteger();
            decimal availabelTotalNum = row["stock_num"].ToDecimal(0);
            decimal avaliableNum = row["avaliable_num"].ToDecimal(0);
            decimal availableSendNum = row["available_send_num"].ToDecimal(0);
            // A spec whose stock_num is 0 or less is refused.
            if (availabelTotalNum <= 0)
            {
                if (audio != null)
                {
                    audio.Play("f");
                }
                Alert("库存为空，无法调拨");
                Q("#edt_barcode").SetState(STATE.STATE_FOCUS);
                return false;
            }
            Element lastTr = null;
            int specId = row["spec_id"].ToInteger();
            int defect = row["defect"].ToInteger();
            int batchId = row["batch_id"].ToInteger();
            string expireDate = row["expire_date"].ToString();
            string goodsName = row["goods_name"].ToString();
            // An existing row must match spec, defect, batch and expiry and have from_position_id
            // 0. Rows carrying a source position never merge with this add.
            Element tr = Q(string.Format("#select_goods_list > tr[data-spec_id={0}][data-defect={1}][data-batch_id='{2}'][data-expire_date='{3}'][data-from_position_id=0]", specId, defect, batchId, expireDate));
            // specId and defect are stored before checkTransferNum, which reads them;
            // handleErrorList later uses them to retry this add.
            this.specId = specId;
            this.defect = defect;
            // Returns false when the shortage dialog opens; any retry comes from that dialog's 继续
            // button.
            if (!checkTransferNum(tr, goodsName, avaliableNum, availableSendNum))	//新建加行，累加in行
            {
                return false;
            }

            //已有该货品，只改数量即可,不存在，追加新行
            if (tr == null)
            {
                Element newTr = Q("#select_goods_list_template > tr").Clone().AppendTo(Q("#select_goods_list"));
                newTr.Bind(row, string.Empty, "wms.stocktransfer.Edit.getSpecForNewOrderAdapter");
                // addNum 0 is the serial path: the row starts at 0 and the scan that follows adds
                // 1. Any other addNum starts at 1 and records scan_num 1.
                if (addNum == 0)
                {
                    newTr.Q("[field=num]").SetValue(0);
                    newTr.Q("[field=num2]").SetValue(0.ToDecimal());
                    newTr.SetAttr("scan_num", 0);
                }
                else
                {
                    newTr.Q("[field=num]").SetValue(1);
                    newTr.Q("[field=num2]").SetValue((1.ToDecimal() / row["unit_ratio"].ToDecimal(0)).ToGoodsTrimNum());
                    newTr.SetAttr("scan_num", 1);
                }
                string name = newTr.Field("unit_name").StringValue;
                if (name == "无")
                {
                    newTr.Field("unit_id").SetState(STATE.STATE_DISABLED);
                    if (snType == 1)
                    {
                        // Serial-tracked goods (sn_type 1) without a unit get ratio 1.00, like
                        // other goods without a unit.
                        newTr.Field("unit_ratio").SetValue("1.00");
                    }
                    else
                    {
                        newTr.Field("unit_ratio").SetValue("1.00");
                    }
                }
                ///---默认目标货位---///
                SetDefaultPositionNo(newTr, specId);
                lastTr = newTr;
            }
            else
            {              
                // An existing row grows by 1 whatever addNum is, except for sn_type 1.
                if (snType != 1)
                {
                    Element numInput = tr.Field("num");      
                    numInput.SetValue((numInput.DecimalValue + 1).ToGoodsTrimNum());
                    tr.Field("num2").SetValue((numInput.Value.ToDecimal(0) / tr.Field("unit_ratio").Value.ToDecimal(0)).ToGoodsTrimNum());
                }
                CheckStockAvalable(tr);
                lastTr = tr;
            }
            // Success sound, then the added or updated row becomes the only checked row.
            if (audio != null)
            {
                audio.Play("s");
            }
            //更新光标
            if (lastTr != null)
            {
                Q("#select_goods_list").UnselectAll();
                lastTr.SetState(STATE.STATE_CHECKED);
                lastTr.ScrollToView(false, false);
            }
            // The total grows by 1 here even when a new row started at 0.
            if (snType != 1)
            {
                UpdateTransferCount(string.Empty, "scan");
            }
            return true;
        }

        [Click("#btn_copy_stock")]
        private void OnClickCopyStock()
        {
            // Sets num to stock_num on every row except sn_type 1, then recomputes num2, recolours
            // the row and totals.
            foreach (Element el in Q("#select_goods_list").Rows())
            {
                int snType = el.GetData("sn_type", 0);
                if (snType == 1)
                {
                    continue;
                }
                el.Field("num").SetValue(el.Field("stock_num").Value);
                el.Field("num2").SetValue((el.Field("num").Value.ToDecimal(0) / el.Field("unit_ratio").Value.ToDecimal(0)).ToGoodsTrimNum());
                CheckStockAvalable(el);
            }
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }

        [MouseClick("#opt_copy_avaliable")]
        private void OnClickCopyAvaliableStock()
        {
            // Same as the copy-stock button, but num takes avaliable_num.
            foreach (Element el in Q("#select_goods_list").Rows())
            {
                int snType = el.GetData("sn_type", 0);
                if (snType == 1)
                {
                    continue;
                }
                el.Field("num").SetValue(el.Field("avaliable_num").Value);
                el.Field("num2").SetValue((el.Field("num").Value.ToDecimal(0) / el.Field("unit_ratio").Value.ToDecimal(0)).ToGoodsTrimNum());
                CheckStockAvalable(el);
            }
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }

        //与自己输入不一样，库存数量少不让加入
        private bool checkTransferNum(Element tr, string goodsName, decimal avaliableNum, decimal availableSendNum)
        {
            //------------------- 显示过滤行 -------------------//
            List<Row> errorList = new List<Row>();
            string errorStr = string.Empty;
            // Pairs in noShowList pass without any check.
            for (int i = 0; i < noShowList.Count; i++)
            {
                Dictionary<string, object> map = noShowList[i];
                if (map["spec_id"].Equals(specId) && map["defect"].Equals(defect))
                {
                    return true;
                }
            }
            // A new row would hold 1 and an existing one num + 1. E.g. num 4 with avaliable_num 4
            // and the check on gives target 5 and the 可出库 error. The avaliable_num check is tried
            // before available_send_num.
            if (tr == null)
            {
                if (checkAvaliableNum && avaliableNum < 1)
                {
                    errorStr = "调拨量大于可出库量";
                }
                else if (availableSendNum < 1)
                {
                    errorStr = "调拨量大于可发库存量";
                }
            }
            else
            {
                Element numEl = tr.Field("num");
                decimal targetNum = numEl.Value.ToDecimal(0) + 1;
                if (checkAvaliableNum && avaliableNum < targetNum)
                {
                    errorStr = "调拨量大于可出库量";
                }
                else if (availableSendNum < targetNum)
                {
                    errorStr = "调拨量大于可发库存量";
                }
            }
            if (errorStr != string.Empty)
            {
                Row row = new Row(new string[] { "goods_name", "error" }, new string[] { goodsName.ToString(), errorStr });
                errorList.Add(row);
            }
            // The dialog is modeless: false is returned at once, and the user's choice arrives
            // later in handleErrorList.
            if (showErrorList && errorList.Count > 0)
            {
                if (audio != null)
                {
                    audio.Play("f");
                }
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "列表",
                    Buttons = new CommonUtil.TupleList(){
                        { "btn_break", "返回" },
                        { "btn_continue", "继续" }
                    },
                    Click = new Action<Window, string>((self, btn) => handleErrorList(self, btn)),
                    Head = new CommonUtil.TupleList(){
                        {"goods_name", "货品名称"},
                        {"error", "错误原因"}
                    },
                    Rows = errorList
                });
                return false;
            }

            return true;
        }

        private void handleErrorList(Window self, string btnId)
        {
            // 继续 records the pair in noShowList so the checks skip it. It then repeats the add
            // with the error list suppressed, at quantity 0 on the serial path, and for a serial
            // scan refills the serial and reruns OnScanSerial. 返回 drops the pending scan and
            // clears the serial input.
            if (btnId.Equals("btn_continue"))
            { 
                self.EndDialog(1);
                showErrorList = false;
                noShowList.Add(new Dictionary<string, object>()
                {
                    { "spec_id", specId },
                    { "defect", defect }
                });
                Q("#edt_barcode").SetState(STATE.STATE_FOCUS);
                addSpec(specId, defect.ToBool(), scanSerial ? 0 : 1);
                showErrorList = true;
                if (scanSerial)
                {
                    scanSerial = false;
                    Q("#serial_number").SetValue(serial);
                    OnScanSerial();
                }
            }
            else
            {
                scanSerial = false;
                Q("#serial_number").SetValue(string.Empty);
                self.EndDialog(1);
            }

        }

        //-------------------------------------------------------删除，清空，修改，标记-------------------------------------------------------------//

        //-------------------- 删除 -------------------//
        [Click("#btn_delete")]
        [DblClickTR("#select_goods_list")]
        private void OnClickDelete()
        {
            // The order matters: the total drops by the checked rows' num and noShowList loses
            // their pairs before the rows are destroyed. E.g. a total of 10 minus a deleted row of
            // 3 gives 7.
            UpdateTransferCount("#select_goods_list > tr:checked", "delete");
            updateShowList(1);
            Q("#select_goods_list").A(":root > tr:checked").ForEach(e=>e.Destroy());
        }

        //-------------------- 清空 -------------------//
        [Click("#btn_clear")]
        private void OnClickClear()
        {
            if (Confirm("确定要清空调拨货品列表吗？"))
            {
                updateShowList(2);
                Q("#select_goods_list").ListViewClear();
                UpdateTransferCount(null, "reset");
            }
        }

        private void updateShowList(int flag)
        {
            // 1 removes, for each checked row, the first noShowList entry with the same spec and
            // defect; 2 clears every entry; other values do nothing.
            switch (flag)
            {
                case 1:
                     string selector = "#select_goods_list > tr:checked:not(.header)";
                     ForEach(element =>
                     {
                         int specId = element.GetData("spec_id", 0);
                         int defect = element.GetData("defect", 0);
                         int i = 0;
                         for (; i < noShowList.Count; i++)
                         {
                             Dictionary<string, object> map = noShowList[i];
                             if (map["spec_id"].Equals(specId) && map["defect"].Equals(defect))
                             {
                                 break;
                             }

                         }
                         if (i < noShowList.Count)
                         {
                             noShowList.RemoveAt(i);
                         }
                     }, selector);
                     break;
                case 2:
                     noShowList.Clear();
                     break;
                default:
                    break;
            }
        }

        //-------------------- 库存不足调整为数量 -------------------//
        [Click("#btn_chg_num")]
        private void OnClickUpdateNum()
        {
            // Collects the rows CheckStockAvalable marked as over stock.
            List<Element> overStock = Q("#select_goods_list").A("[overload_stock_num]");	//属性有值，不能为空""，单引号=双引号
            if (overStock == null || overStock.Count == 0)
            {
                return;
            }
            if (Confirm("确定要将所有库存不足的单品的调拨数量变为库存数量吗？"))
            {
                //执行
                overStock.ForEach(e =>
                                    {
                                        // Rows with a positive stock_num take it as num.
                                        // OnNumChange then recomputes num2, rechecks the row (it
                                        // can be marked again if stock_num exceeds
                                        // available_send_num) and updates the total.
                                        decimal stock_num = e.Field("stock_num").DecimalValue;
                                        if (stock_num > 0)
                                        {
                                            e.Field("num").SetValue(stock_num);
                                            e.RemoveAttr("overload_stock_num");
                                            e.SetStyleAttr("background", "white");
                                        }
                                        OnNumChange(e);
                                    }
                                 );
            }
        }

        //-------------------------------------------------------保存订单，批量导入-------------------------------------------------------------//

        //------------------- 验证基本信息 -------------------//
        private bool checkOrder()
        {
            // Requires both warehouses, two different ones, at least one row and passing page
            // validation, checked in this order; the first failure alerts and returns false.
            int fromWarehouseId = Q("#from_warehouse_id").Value.ToInteger();
            int toWarehouseId = Q("#to_warehouse_id").Value.ToInteger();
            if (fromWarehouseId == 0)
            {
                Alert("请选择调出仓库");
                return false;
            }
            if (toWarehouseId == 0)
            {
                Alert("请选择调入仓库");
                return false;
            }
            if (fromWarehouseId == toWarehouseId)
            {
                Alert("源仓库和目标仓库不能是同一个");
                return false;
            } 
            int eleNum = Q("#select_goods_list").RowCount();
            if (eleNum == 0)
            {
                Alert("请选择需调拨货品");
                return false;
            }

            if (!Validate())
            {
                return false;
            }
            return true;
        }

        //------------------- 保存订单 -------------------//
        private bool OrderSave(bool isSubmit)
        {
            //验证必填项
            if (!checkOrder())
            {
                return false;
            }

            //基本信息
            Dictionary<string, object> orderRow = Q("#basic_info").Fields(false, "mode", "from_warehouse_id", "to_warehouse_id", "flag_id", "remark", "logistics_id", "logistics_no");

            Element els = Q("#select_goods_list");
            var detailList = els.Fields("tr:not(.header)", "rec_id", "spec_id", "defect", "expect_num", "num", "num2", "batch_id", "stock_num", "base_unit_id", "unit_id", "unit_ratio", "expire_date", "remark", "to_position_id", "from_position_id", "sn_type", "out_price", "in_price");
            // This local reads the dropdown and shadows the transferMode field.
            int transferMode = Q("#sel_fast_transfer_mode").IntegerValue;

            //可用库存不足检查
            List<Row> errorList = new List<Row>();
            int seqNo = 1; //错误行数 
            // Each row is checked against avaliable_num when checkAvaliableNum is on, then
            // available_send_num, then position_available_num (only in modes 6 and 9 with
            // showPositionInput). Values are converted to integers. Each failure gets the next
            // seq_no and is recorded in errorGoodsMap.
            ForEach(
                element =>
                  { 
                      string errorInfo = string.Empty;
                       int availableNum = ElementExtension.Field(element, "avaliable_num").GetValue().ToInteger();
                       int tranPerSpecNum = ElementExtension.Field(element, "num").GetValue().ToInteger();  //这里的tranPerSpecNum更准确认识应该是批次货品调拨总量
                       int availableSendNum = ElementExtension.Field(element, "available_send_num").GetValue().ToInteger();	 //可发库存检查              
                       int positionAvailable = ElementExtension.Field(element, "position_available_num").GetValue().ToInteger();
                       if (checkAvaliableNum && availableNum < tranPerSpecNum)
                       {
                           errorInfo = "调拨量大于可用库存量";
                       }
                       else if (availableSendNum < tranPerSpecNum)
                       {
                           errorInfo = "调拨量大于可发库存量";
                       }
                       else if (positionAvailable < tranPerSpecNum)
                       {
                           if (transferMode == 6 || transferMode == 9)
                           {
                               if (showPositionInput)
                               { errorInfo = "调拨量大于货位库存可用量"; }                             
                           }
                       }
                       if (errorInfo != string.Empty)
                       {
                           Row row = new Row(new string[] { "seq_no", "spec_no", "goods_name", "error" }, new string[] { seqNo.ToString(), ElementExtension.Field(element, "spec_no").GetValue().ToString(), ElementExtension.Field(element, "goods_name").GetValue().ToString(), errorInfo });
                           errorList.Add(row);
                           errorGoodsMap.Add(seqNo, element);
                           seqNo++;
                       }
                   },
                   "#select_goods_list > tr:not(.header)");

            //相同明细单价不同检查
            var groupBySpecIdAndDefect = Q("#select_goods_list").Rows().GroupBy(e => e.GetData("spec_id", 0) + "-" + e.GetData("defect", 0));
            foreach (var group in groupBySpecIdAndDefect)
            {
                decimal priceSum = group.Count().ToDecimal(0) * group.First().Field("in_price").DecimalValue;
                decimal targetSum = group.Sum(e => e.Field("in_price").DecimalValue);
                if (priceSum.CompareTo(targetSum) != 0)
                {
                    Element el = group.First();
                    Row row = new Row(new string[] { "seq_no", "spec_no", "goods_name", "error" }, new string[] { seqNo.ToString(), el.Field("spec_no").GetValue().ToString(), el.Field("goods_name").GetValue().ToString(), "相同明细调入单价不同" });
                    errorList.Add(row);
                    errorGoodsMap.Add(seqNo, el);
                    seqNo++;
                }                    
            }


            //提示库存不足
            if (errorList.Count > 0)
            {
                // Modal: 继续 ends with 1 and lets the save go on, and 返回 ends with 7. 删除 destroys
                // the checked error rows and their goods rows while the dialog stays open.
                int result = DoModal<ErrorListWindow, ErrorListParams>(null, new ErrorListParams()
                {
                    Title = "列表",
                    Buttons = new CommonUtil.TupleList(){
                        { "btn_continue", "继续" },
                        { "btn_break", "返回" },
                        { "btn_delete", "删除" }
                    },
                    Click = new Action<Window, string>((self, btn) => unblockErrorHandle(self, btn)),
                    Head = new CommonUtil.TupleList(){
                        {"seq_no", "错误编码"},
                        {"spec_no", "商家编码"},
                        {"goods_name", "货品名称"},
                        {"error", "错误原因"}
                    },
                    Rows = errorList
                });
                // The total and stock marks are recomputed, because 删除 may have removed rows.
                errorGoodsMap.Clear();
                UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
                CheckStockAvalableByImport();
                if (result != 1)
                {
                    return false;
                }
            }
            //继续，重载数据列表如果数据已经被删除也能过滤
            detailList = els.Fields("tr:not(.header)", "rec_id", "spec_id", "defect", "expect_num", "num", "num2", "batch_id", "stock_num", "base_unit_id", "unit_id", "unit_ratio", "expire_date", "remark", "to_position_id", "from_position_id", "sn_type", "out_price", "in_price");
            // Without the cost right, both prices are sent as null.
            if (!fieldRight)
            {
                detailList.ForEach(map =>
                                       {
                                           map["out_price"] = null;
                                           map["in_price"] = null;
                                       });
            }

            //保存数据
            try
            {
                // A transferId of 0 creates the order and stores the returned id; otherwise the
                // order with that id is updated.
                if (transferId == 0)
                {
                    // isSubmit goes to create as 1 or 0 and to update as a bool.
                    var res = DB.Call("wms.stocktransfer.Edit.create", orderRow, detailList, isSubmit ? 1 : 0, string.Empty);
                    transferId = (int)res;
                }
                else
                {
                    orderRow["transfer_id"] = transferId;
                    DB.Call("wms.stocktransfer.Edit.update", orderRow, detailList, isSubmit);
                }
                // After a save the close-time cleanup runs too: cleanStockSrcDetailSN with false,
                // and any open error list is closed.
                OnUnload();
            }
            catch (DbException de)
            {
                ShowException(de);
                return false;
            }
            return true;
        }

        private void unblockErrorHandle(Window self, string btnId)
        {
            if (btnId.Equals("btn_continue"))
            {
                self.EndDialog(1);
            }
            else if (btnId.Equals("btn_delete"))
            {
                List<Element> selectSpecEls = new List<Element>();
                selectSpecEls = self.A("#error_list > tr:checked");
                selectSpecEls.ForEach(el =>
                {
                    // The error row's seq_no selects the goods row OrderSave recorded for it, and
                    // both rows are destroyed.
                    errorGoodsMap[el.Field("seq_no").GetValue().ToInteger()].Destroy();
                    el.Destroy();
                });
            }
            else
            {
                self.EndDialog(7);
            }
        }

        //------------------- 重置 -------------------//
		[Click("#btn_reset")]
        private void OnClickReset()
        {
            // The cleanup here passes true, unlike the false passed on unload and after saves.
            DB.Call("wms.stocktransfer.Edit.cleanStockSrcDetailSN", transferId, true);
            OnReset();
        }

        private void OnReset()
        {
            // Changes the state of the page sections, tool blocks, buttons and the three dropdowns
            // with SetState(0, STATE_DISABLED). It then empties the basic info edits, both lists,
            // the flag and the total, and forgets the order id, noShowList and the last spec.
            ForEach(e => e.SetState(0, STATE.STATE_DISABLED), "body>div:not(#basic_info)");
            ForEach(e => e.SetState(0, STATE.STATE_DISABLED), "#basic_info > div:not(.tool)");
            ForEach(e => e.SetState(0, STATE.STATE_DISABLED), "div.tool >div:not(.tool),btn:not(#btn_reset)");
            ForEach(e => e.SetState(0, STATE.STATE_DISABLED), "#sel_fast_transfer_mode,#from_warehouse_id,#to_warehouse_id");
            ForEach(e => e.SetValue(string.Empty), "#basic_info edit");	//不是checkbox,id,不用reset
            Q("#fast_transfer_sn_list").ListViewClear();         //清空单品明细
            Q("#select_goods_list").ListViewClear();         //清空单品明细
            Q("#transfer_flag").SetValue(0);
            transferId = 0;	//reset之后，生成新单，transferId置0
            UpdateTransferCount(null, "reset");
            noShowList.Clear();
            specId = defect = 0;
        }
        //------------------- 标记 -------------------//
        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // Opens the flag editor for transfer flags, then reloads the flag list.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.TRANSFER);
            Q("#transfer_flag").DbRefresh();
        }

        /// <summary>
        /// 导入调拨货品
        /// </summary>
        [Click("[import_code='transfer_goods_old'] button")]
        private void OnImportGoodsOld(Element btn)
        {
            // Runs the same warehouse and validation checks as checkOrder, but does not need any
            // selected rows.
            int fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
            int toWarehouseId = Q("#to_warehouse_id").IntegerValue;
            if (fromWarehouseId == 0)
            {
                Alert("请选择调出仓库");
                return;
            }
            if (toWarehouseId == 0)
            {
                Alert("请选择调入仓库");
                return;
            }
            if (fromWarehouseId == toWarehouseId)
            {
                Alert("源仓库和目标仓库不能是同一个");
                return;
            }
            if (!Validate())
            {
                return;
            }
            var param = Q("#basic_info").Fields(false, "mode", "from_warehouse_id", "to_warehouse_id", "flag_id", "remark");
            // Imports through the server query. Each result row carries an error_message, and the
            // transfer id is read from rec_id of the result's current row.
            var retList = Q("[import_code=transfer_goods]").importQuery("wms.stocktransfer.Edit.importTransferGoods", param);
            if (retList == null)
            {
                return;
            }

            List<Dictionary<string, object>> errorList = new List<Dictionary<string, object>>();
            // Rows with a non-empty error_message are collected for the failure list.
            foreach (var row in retList)
            {
                string errorMessage = row["error_message"].ToString();
                if (string.IsNullOrEmpty(errorMessage))
                {
                    continue;
                }

                var errorRow = new Dictionary<string, object>();
                errorRow.Add("spec_id", row.GetValue("spec_id", 0).ToInteger());
                errorRow.Add("spec_no", row.GetValue("spec_no", string.Empty).ToString());
                errorRow.Add("error", errorMessage);
                errorList.Add(errorRow);
            }
            transferId = retList.CurrentRow.GetValue("rec_id", 0).ToInteger();
            // Rebinds the rows from the saved order and locks the mode and warehouses.
            Q("#select_goods_list").DbBind("wms.stocktransfer.Edit.getTransferDetail", transferId);
            ForEach(e => e.SetState(STATE.STATE_DISABLED), "#sel_fast_transfer_mode,#from_warehouse_id,#to_warehouse_id");
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
            CheckStockAvalableByImport();
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "导入失败货品",
                    Head = new CommonUtil.TupleList(){
                        {"spec_no", "商家编码"}, 
                        {"error", "错误原因"}
                    },
                    Rows = errorList
                });
            }
            else
            {
                Alert("导入完成");
            }
        }

        [Click("[import_code='transfer_goods'] button")]
        private void OnImportGoods(Element btn)
        {
            int fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
            int toWarehouseId = Q("#to_warehouse_id").IntegerValue;
            if (fromWarehouseId == 0)
            {
                Alert("请选择调出仓库");
                return;
            }
            if (toWarehouseId == 0)
            {
                Alert("请选择调入仓库");
                return;
            }
            if (fromWarehouseId == toWarehouseId)
            {
                Alert("源仓库和目标仓库不能是同一个");
                return;
            }
            if (!Validate())
            {
                return;
            }
            var param = Q("#basic_info").Fields(false, "mode", "from_warehouse_id", "to_warehouse_id", "flag_id", "remark");

            try
            {                 
                // When the JSON of param is longer than 255 characters, remark is cut so the whole
                // fits. Example: with empty-remark JSON of 100 characters, remark keeps 255 − 100
                // − 2 = 153 characters. Any exception in this step leaves param as it stands and
                // the import proceeds.
                string paramStr = CommonUtil.JSON.Stringify(param);//参数长度限制
                if (paramStr.Length > 255)
                {
                    string remark = param.GetValue("remark",string.Empty).ToString();//获取原始remark数据
                    param["remark"] = string.Empty;
                    string emptyRemarkParamStr = CommonUtil.JSON.Stringify(param);//参数为空时长度
                    param["remark"] = remark.Substring(0,255 - emptyRemarkParamStr.Length - 2);//长度之和限制
                }
            }
            catch (System.Exception e)
            { 
                
            }
            var ret = Q("[import_code=transfer_goods]").importQuery("wms.stocktransfer.Edit.importTransferGoodsNew", param);
            if (ret == null)
            {
                return;
            }

            List<Row> errorList = new List<Row>();
            // Rows with a non-empty error_message are listed. The user can still import the others
            // or stop here.
            foreach (var row in ret)
            {
                if (!row["error_message"].ToString().Equals(String.Empty))
                {
                    errorList.Add(row);
                }
            }
            if (errorList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()  
                {
                    Title = "货品导入失败原因",
                    Head = new CommonUtil.TupleList(){
                        {"spec_no", "商家编码"}, 
                        {"error_message", "失败原因"},
                        {"stock_num", "库存量"},
                        {"avaliable_num", "可用库存"},
                        {"num", "调拨数量"},
                        {"defect_value", "是否残品"},
                        {"from_position_no", "出库货位"},
                        {"to_position_no", "入库货位"},
                        {"batch_no", "批次"},
                        {"expire_date", "有效期"},
                        {"remark", "备注"}
                    },
                    RowTemplate = "#spec_error_num_temp",
                    Rows = errorList
                });
                if (!Confirm("导入数据存在错误，是否继续导入正确的部分？"))
                {
                    return;
                }
            }

            //---追加数据---
            Element selectGoodsListEl = Q("#select_goods_list");
            Element goodsListTemplateEl = Q("#select_goods_list_template > tr");
            foreach (var row in ret)
            {
                if (!row["error_message"].ToString().Equals(string.Empty))
                {
                    continue;
                }
                int specId = row["spec_id"].ToInteger();
                object batchId = row["batch_id"];
                // Expiry keeps only its first 10 characters, so it matches the row's
                // data-expire_date; a null expiry becomes empty.
                string expireDate = row["expire_date"] == null ? string.Empty : row["expire_date"].ToString().Substring(0, 10);	//有效期会有时分秒，不好对比
                object fromPositionId = row["from_position_id"];
                object defect = row["defect"];
                Element tr = null;
                // Same matching rule as OnClickAdd, driven by the two same-goods settings.
                if (allowInSameGoods && allowOutSameGoods)
                {
                    tr = Q("#select_goods_list").Q(string.Format("tr[data-spec_id='{0}'][data-defect='{1}'][data-batch_id='{2}'][data-expire_date='{3}'][data-from_position_id='{4}']", specId, defect, batchId, expireDate, fromPositionId));
                }
                else
                {
                    tr = Q("#select_goods_list").Q(string.Format("tr[data-spec_id='{0}'][data-defect='{1}']", specId, defect));
                }
                if (tr != null)
                {
                    // A matching row takes the imported num instead of adding to it, along with
                    // the target position and remark; num2 = num / ratio.
                    Element numEl = tr.Field("num");
                    decimal num = row["num"].ToDecimal(0);
                    decimal ratio = tr.Field("unit_ratio").DecimalValue;
                    numEl.SetValue(num.ToGoodsNum());
                    tr.Field("num2").SetValue((num / ratio).ToGoodsTrimNum());
                    tr.SetData("to_position_id", row["to_position_id"]);
                    tr.Field("to_position_no").SetValue(row["to_position_no"]);
                    tr.Field("remark").SetValue(row["remark"]);
                    // Under the spec-and-defect rule, the row also takes the imported batch,
                    // expiry and source position.
                    if (!allowInSameGoods || !allowOutSameGoods)
                    {
                        tr.SetData("batch_id", batchId);
                        tr.Field("expire_date").SetValue(expireDate);
                        tr.SetData("expire_date", expireDate);
                        tr.SetData("from_position_id", fromPositionId);
                        tr.Field("from_position_no").SetValue(row["from_position_no"]);
                    }
                    continue;
                }

                // New rows are marked rec_id 0, changed and new, and get their hidden ids, expiry
                // and defect filled from the import.
                Element newTr = goodsListTemplateEl.Clone();
                newTr.AppendTo(selectGoodsListEl).Bind(row, string.Empty, "wms.stockin.Base.getStockSpecInfoAdapter").SetAttr("rec_id", 0).SetAttr("data-is_suite", 0).SetAttr("changed", "1").SetAttr("new", "1");
                //绑定时删除了position_no
                newTr.SetData("to_position_id", row["to_position_id"]);
                newTr.SetData("from_position_id", row["from_position_id"]);
                // Shows the defect flag through the yes_no transform, while the data attribute
                // keeps the raw value used for matching.
                newTr.Field("defect").SetValue(Session.Transform("yes_no", row["defect"]));
                newTr.SetData("defect", row["defect"]);
                newTr.SetData("batch_id", batchId);
                newTr.SetData("expire_date", expireDate);
                newTr.Field("expire_date").SetValue(expireDate);
            }

            ForEach(e => e.SetState(STATE.STATE_DISABLED), "#sel_transfer_mode,#from_warehouse_id,#to_warehouse_id");
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
            CheckStockAvalableByImport();
        }

        /// <summary>
        /// 保存
        /// </summary>
		[Click("#btn_save")]
        private void OnClickSave()
        {
            // Saves as a draft. On success it resets the total, reloads the order so rows gain
            // record ids, and relocks the sn_type 1 rows.
            if (OrderSave(false))
            {
                UpdateTransferCount(null, "reset");
                Alert("保存成功");
                LoadStockTransferOrder(transferId);
                GoodsListDisable();
            }
            else
            {
                return;
            }
            // A window opened for an existing order closes with 1 after saving.
            if (args != 0)
            {
                EndDialog(1);
            }
        }

        /// <summary>
        /// 提交
        /// </summary>
        [Click("#btn_submit")]
        private void OnClickSubmit(Element e)
        {
            // Any row with num 0 blocks the submit before anything is saved.
            if (!checkSeletedGoodsList())
            {
                Alert("调拨数量必须大于0");
                return;
            }
            if (!OrderSave(true))
            {
                return;
            }
            UpdateTransferCount(null, "reset");
            Alert("提交成功");
            // After submitting, the form is reset for a new order.
            OnReset();
            if (args != 0)
            {
                EndDialog(1);
            }

        }

        /// <summary>
        /// 快速创建并审核
        /// </summary>
        [Click("#fast_check")]
        private void FastCheck(Element e)
        {
            if (Confirm("确定快速创建并审核调拨单吗？"))
            {
                // Checks for zero quantities first, then saves as submitted, remembers the id and
                // resets the form. Only after that is batchCheck asked to check the saved order.
                if (!checkSeletedGoodsList())
                {
                    Alert("调拨数量必须大于0");
                    return;
                }
                List<int> ids = new List<int>();
                if (OrderSave(true))
                {
                    ids.Add(transferId);
                    UpdateTransferCount(null, "reset");
                    OnReset();
                }
                else
                {
                    return;
                }
                try
                {
                    // A nonempty error list from batchCheck goes to ShowErrorList; a DbException
                    // is shown as text.
                    IList errorList = (IList)DB.Call("wms.stocktransfer.Manage.batchCheck", ids);
                    if (errorList.Count != 0)
                    {
                        ShowErrorList(errorList, ids, showForceBtn);
                        return;
                    }
                }
                catch (DbException de)
                {
                    Alert(de.ToString());
                    return;
                }
                Alert("调拨成功！");
            }
        }

        /// <summary>
        /// 检查当前货品列表是都存在0的调拨数量
        /// </summary>
        /// <returns></returns>
        private bool checkSeletedGoodsList()
        {
            bool result = true;
            // False when any non-header row has num of exactly 0.
            Q("#select_goods_list").ForEach(tr =>
            {
                if (null == tr)
                {
                    return;
                }
                decimal num = tr.Field("num").DecimalValue;
                if (num == 0)
                {
                    result = false;
                    return;
                }
            }, "tr:not(.header)");
            return result;
        }

        private void ShowErrorList(IList errorList, List<int> ids, bool showBtn)
        {
            // When the frozen-stock check is off and the force button is allowed, a modal list
            // offers 继续, which asks for a password. Otherwise a modeless list is shown, titled
            // according to checkAvaliableNum.
            if (!checkAvaliableNum && showBtn)
            {
                int result = DoModal<ErrorListWindow, ErrorListParams>(null, new ErrorListParams()  
                {
                    Title = "调拨单出库失败列表",
                    Buttons = new CommonUtil.TupleList(){
                        { "fast_stock_transfer_btn_back", "返回" },
                        { "fast_stock_transfer_btn_continue", "继续" }
                    },
                    Click = new Action<Window, string>((self, btn) => inputStockoutPwd(self, btn)),
                    Head = new CommonUtil.TupleList(){
                        {"order_no", "调拨单编号"},
                        {"error", "错误原因"}
                    },
                    Rows = errorList
                });
                if (result == 1)
                {
                    // An entered password means one retry of batchCheck with both passwords.
                    // showForceBtn is false during the retry, so a retry failure shows the plain
                    // list, and finally restores it.
                    if (!String.IsNullOrEmpty(forceCheckPwd) || !String.IsNullOrEmpty(forcePositionPwd))
                    {
                        showForceBtn = false;	//强制审核密码最多只能输入一次
                        try
                        {
                            IList retryErrorList = (IList)DB.Call("wms.stocktransfer.Manage.batchCheck", ids, forceCheckPwd, forcePositionPwd);
                            if (retryErrorList.Count != 0)
                            {
                                ShowErrorList(retryErrorList, ids, showForceBtn);
                            }
                            else
                            {
                                Alert("调拨成功！");
                            }
                        }
                        finally
                        {
                            showForceBtn = true;
                        }
                    }
                }
                showForceBtn = true;
            }
            else
            {
                string title = string.Empty;
                if (checkAvaliableNum)
                {
                    title = "调拨单审核失败列表";
                }
                else
                {
                    title = "调拨单出库失败列表";
                }
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()  
                {
                    Title = title,
                    Key = "order_id",
                    Head = new CommonUtil.TupleList(){
                        {"order_no", "调拨单编号"},
                        {"error", "错误原因"}
                    },
                    Rows = errorList
                });
            }
        }

        /// <summary>
        /// 强审密码框
        /// </summary>
        /// <returns></returns>
        private void inputStockoutPwd(Window self, string btnId)
        {
            // 继续 asks for one password: the position password when showPositionInput is set,
            // otherwise the check password. The other password stays empty, and a cancelled prompt
            // empties both. The list then ends with 1, while 返回 ends it with 7.
            if (btnId.Equals("fast_stock_transfer_btn_continue"))
            {
                TextInput tiw = new TextInput()
                {
                    heighTitle = " 请输入强制审核密码 ",
                    Title = "请输入强制审核密码",
                    Password = true
                };
                TextInput tilw = new TextInput()
                {
                    heighTitle = " 请输入货位强制审核密码 ",
                    Title = "请输入货位强制审核密码",
                    Password = true
                };
                if (showPositionInput)
                {                    
                    if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { tilw })  != IDOK)
                    {
                        forceCheckPwd = string.Empty;
                        forcePositionPwd = string.Empty;
                    }
                    else
                    {
                        forceCheckPwd = string.Empty;
                        forcePositionPwd = tilw.Value;
                    }

                }
                else
                {     
                    if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { tiw }) != IDOK)
                    {
                        forceCheckPwd = string.Empty;
                        forcePositionPwd = string.Empty;
                    }
                    else
                    {
                        forceCheckPwd = tiw.Value;
                        forcePositionPwd = string.Empty;
                    }
                }
                self.EndDialog(1);
            }
            else
            {
                self.EndDialog(7);
            }
        }


        //-------------------------------------------------------加载，计算-------------------------------------------------------------//

        //------------------- 加载已经保存过的调拨单 -------------------//
        protected void LoadStockTransferOrder(int transferId)
        {
            // Rebinds the header and rows from the saved order and locks the mode and warehouse
            // dropdowns.
            Q("#basic_info").DbBind("wms.stocktransfer.Edit.getTransfer", transferId);	//基本信息
            Q("#select_goods_list").DbBind("wms.stocktransfer.Edit.getTransferDetail", transferId);	//货品信息
            ForEach(e => e.SetState(STATE.STATE_DISABLED), "#sel_fast_transfer_mode,#from_warehouse_id,#to_warehouse_id");
        }
  
        //------------------- 调拨数量 -------------------//
        /// <summary>
        /// 更新总数量
        /// </summary>
        /// <param name="selector"></param>
        /// <param name="type">reset|all|part|scan|delete</param>
        private void UpdateTransferCount(string selector, string type)
        {
            // reset sets 0; all sums num over the selector; part adds 1 per matched row; scan adds
            // 1 and ignores the selector; delete subtracts the matched rows' num. E.g. 5 after a
            // scan becomes 6, and deleting a row with num 2 then gives 4.
            if (type == "reset")
            {
                Q("#transfer_count").SetValue(0);
            }
            else if (type == "all")
            {
                decimal total = new decimal(0);
                ForEach(element =>
                {
                    decimal num = element.Q("[field=num]").DecimalValue;
                    total += num;
                }, selector);
                Q("#transfer_count").SetValue(total);
            }
            else if (type == "part")
            {
                decimal total = Q("#transfer_count").DecimalValue;
                ForEach(element =>
                {
                    total += 1;
                }, selector);
                Q("#transfer_count").SetValue(total);
            }
            else if (type == "scan")
            {
                decimal total = Q("#transfer_count").DecimalValue + 1;
                Q("#transfer_count").SetValue(total);
            }
            else if (type == "delete")
            {
                decimal total = Q("#transfer_count").DecimalValue;
                decimal delCount = new decimal(0);
                ForEach(element =>
                {
                    decimal num = element.Q("[field=num]").DecimalValue;
                    delCount += num;
                }, selector);
                Q("#transfer_count").SetValue(total - delCount);
            }
        }

        /// <summary>
        /// 根据辅单位进行换算
        /// </summary>
        /// <param name="e"></param>
        [SelectChanged("[field=unit_id]")]
        private void OnUnitSelectChanged(Element e)
        {
            Element tr = e.SelectParent("tr");
            int unitId = e.IntegerValue;
            // Stores the chosen unit as row data as well as in the selector.
            tr.SetData("unit_id", unitId);
            Element ratioEl = tr.Field("unit_ratio");
            // Unit 0 means the base unit with ratio 1. Any other unit takes base_ratio from its
            // aux unit record.
            if (unitId == 0)
            {
                ratioEl.SetValue(1);
                tr.SetStyleAttr("color", "black");
            }
            else
            {
                var row = DB.Row("setting.MeasureUnit.getAux", unitId);
                ratioEl.SetValue(row["base_ratio"]);
            }
            decimal num = tr.Field("num").DecimalValue;
            // With num 0 only the ratio changes. Otherwise num2 = num / ratio, e.g. 12 / 6 = 2.
            if (num == 0)
            {
                return;
            }
            Element num2El = tr.Field("num2");
            num2El.SetValue((num / ratioEl.DecimalValue).ToGoodsTrimNum());
            decimal warningVal = tr.Field("stock_num").DecimalValue;
            // This colouring compares num with stock_num only and sets no overload_stock_num
            // marker.
            if (num > warningVal)
            {
                tr.SetStyleAttr("background", "red");
            }
            else
            {
                tr.SetStyleAttr("background", "white");
            }
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }
 
        /// <summary>
        /// OnNumChange, OnNum2Change and OnClickPositionSelect share this handler shape, so OnApply
        /// can pick one by field name.
        /// </summary>
        private delegate void NumChange(Element el);
    }
}
