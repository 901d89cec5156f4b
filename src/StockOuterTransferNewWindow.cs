/*
 * Drives a window for creating, editing, viewing and submitting stock transfers from one warehouse
 * to another. On load it reads the remembered warehouses, zone and option flags from config, then
 * either opens an existing transfer (args != 0) or starts an empty one. Rows move from the stock
 * list on the left into #select_goods_list by button, double-click or barcode scan, and each
 * change passes through CheckStockAvalable and UpdateTransferCount. Saving goes through checkOrder
 * and OrderSave, which gather the header and row fields and create or update the transfer on the
 * server. Serial-number actions need saved rows, since they bind serials to row record ids and the
 * transfer id held in transferId.
 */
#region Imports

using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using LorreZo.Model;
using CommonUtil;
using Htmlayout;
using WX = Htmlayout.Window;
using WH = Htmlayout.ElementState;

#endregion

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "stock/stock_transfer/outer_transfer.html", Title = "外仓快速调拨", Style = Style.WS_OVERLAPPED, Width = 1200, Height = 640)]
    class StockOuterTransferNewWindow : BaseWindow<int>
    {
        /// <summary>
        /// Shape shared by OnNumChange and OnNum2Change, so OnApply can pick one of them and run it
        /// on every affected row.
        /// </summary>
        private delegate void NumChange(Element el);

        /// <summary>
        /// Id of the transfer being edited; 0 means a new, unsaved transfer. OrderSave sets it
        /// after create, OnImportGoods sets it after import, and OnReset sets it back to 0.
        /// </summary>
        int transferId = 0;
        /// <summary>
        /// Source warehouse last accepted by the selector. OnFromWarehouseChange restores this
        /// value when the user cancels a change that would clear the rows.
        /// </summary>
        int fromWarehouseId = 0;
        /// <summary>
        /// Target warehouse last accepted. Besides the selector handlers, OnZoneChange and
        /// OnClickAdd also refresh it from #to_warehouse_id.
        /// </summary>
        int toWarehouseId = 0;
        /// <summary>
        /// Target zone used by SetDefaultPositionNo. Only OnClickAdd and OnClickBarcode assign it;
        /// OnZoneChange declares its own local of the same name.
        /// </summary>
        int toZoneId = 0;
        /// <summary>
        /// Current transfer mode; it starts at 4. Modes 4 and 13 query stock by spec, 12 and 14 by
        /// detail, and 13 and 14 also switch the warehouse lists.
        /// </summary>
        int transferMode = 4;
        /// <summary>
        /// Type of the source warehouse, read in OnLoad and OnFromWarehouseChange. Barcode scanning
        /// is refused unless it equals 1.
        /// </summary>
        int type = 0; // 仓库类型
        /// <summary>
        /// Group-by-position flag loaded from config and shown in #group_by_position;
        /// OnSelectChangeGoodsLabels writes changes back.
        /// </summary>
        bool position = true;

        /// <summary>
        /// Non-modal error list opened after an import or a failed batch check; OnUnload closes it
        /// if it is still open.
        /// </summary>
        ErrorListWindow errorWin;
        string DLG_TITLE { get { return titleCaption; } }

        /// <summary>
        /// UID of the last row field that lost focus. OnApply uses it to find which field and value
        /// to copy to other rows.
        /// </summary>
        protected uint lastChangeUid = 0;
        protected bool allowInSameGoods; // 系统参数允许相同货品行存在
        protected bool allowOutSameGoods; // 系统参数允许相同货品行存在

        /// <summary>
        /// Loaded wave player. "f" is played on scan failures and "s" on success, and every use
        /// checks for null first.
        /// </summary>
        protected CommonUtil.WaveOut audio;

        /// <summary>
        /// Set from config in OnLoad; when true, modes 13 and 14 are added to the mode dropdown.
        /// </summary>
        bool openModeExt;
        /// <summary>
        /// Passed to the zalnozaWMS warehouse query for modes 13 and 14. It is 1 only when
        /// openModeExt is on, otherwise it stays 0.
        /// </summary>
        int warehouseSubType;

        /// <summary>
        /// Per-spec unit weight, taken from the row's weight field the first time
        /// CheckStockAvalable sees that spec_id. Later the row field holds the total, so the cached
        /// value must not be taken again.
        /// </summary>
        Dictionary<int, decimal> weightMap = new Dictionary<int, decimal>(); // 商品 - 重量 映射
        Dictionary<int, decimal> volumeMap = new Dictionary<int, decimal>(); // 商品 - 体积 映射

        /// <summary>
        /// Order matters below: the zone list is bound to the configured target warehouse before
        /// its remembered zone is applied, and the edit branch binds rows before it counts and
        /// checks them.
        /// </summary>
        protected override void OnLoad()
        {
            // The "sfn" sound set holds the "f" and "s" clips played by the barcode and serial
            // handlers.
            audio = ControlUtils.LoadStdWave(this, "sfn");  // 播放声音时较stock_in和stock_out场景都稍快

            // When this flag is on, the target list holds all warehouses instead of the default
            // list from the view.
            bool toWarehouseAll = DB.Cfg.Get("stock_transfer_to_warehouse_all", false);

            // Only the target list is widened; the source list keeps its default binding.
            if (toWarehouseAll)
            {
                Q("#to_warehouse_id").DbBindSelect("setting.Warehouse.list");
            }

            // 逻辑调出仓库
            fromWarehouseId = LDB.Cfg.Get("stock_outer_transfer_from_warehouse_id", 0);

            // 逻辑调入仓库
            toWarehouseId = LDB.Cfg.Get("stock_outer_transfer_to_warehouse_id", 0);

            // 库位管理
            position = LDB.Cfg.Get("stock_transfer_position", false);

            // Zone choices depend on the target warehouse, so they are bound using the configured
            // target id.
            Q("#to_zone_id").DbBindSelect("setting.WarehousePosition.getZoneList", toWarehouseId);

            // The zone is remembered per target warehouse under a key with the id appended, e.g.
            // warehouse 3 reads "fast_stock_transfer_zone_id3"; 0 is used when none is stored.
            Q("#to_zone_id").SetValue(LDB.Cfg.Get("fast_stock_transfer_zone_id" + toWarehouseId, 0));

            // 是否开启外仓快速调拨新方案
            openModeExt = LorreZo.Model.DB.Cfg.Get("wms_outer_transfer_mode_ext", false);
            // Adds modes 13 and 14 as extra options in the mode popup. OnTransferModeChange then
            // rebinds both warehouse lists for them.
            if (openModeExt)
            {
                var stockInOut = new Element("option").SetAttr("value", 13).SetText("外仓单品调拨(出+入+接口)");
                var specTransferExt = new Element("option").SetAttr("value", 14).SetText("外仓明细调拨(出+入+接口)");
                Q("#sel_fast_transfer_mode").Q("popup").Append(stockInOut).Append(specTransferExt);
                warehouseSubType = 1;
            }

            // A non-zero args is the id of an existing transfer to open; 0 starts a blank
            // transfer.
            if (args != 0)
            {
                transferId = args;

                var row = DB.Row("wms.stocktransfer.Edit.getTransfer", transferId);
                // Fills the header fields from the stored transfer. The source warehouse is then
                // read back from the bound control instead of from config.
                Q("#basic_info").Bind(row, "transfer_id", "wms.stocktransfer.Edit.getTransfer");

                fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
                Q("#select_goods_list").DbBind("wms.stocktransfer.Edit.getTransferDetail", transferId);
                // The stored mode replaces the default 4, so the stock query attached further down
                // matches the order. The mode and both warehouses are then locked, because
                // changing them would clear the rows.
                transferMode = row["mode"].ToInteger();
                Q("#sel_fast_transfer_mode").SetState(STATE_DISABLED);
                Q("#from_warehouse_id").SetState(STATE_DISABLED);
                Q("#to_warehouse_id").SetState(STATE_DISABLED);

                var status = row["status"].ToInteger();
                // Any status other than 20 opens the order read-only: inputs are disabled and the
                // .edit_show / .edit_not_show blocks are swapped.
                if (status != 20)
                {
                    SetTitle("查看调拨单");
                    ForEach(e => e.SetState(STATE_DISABLED), "#basic_info, #select_goods_list > *, #edt_barcode");
                    ForEach(e => e.SetStyleAttr("display", "none"), ".edit_show");
                    ForEach(e => e.SetStyleAttr("display", "block"), ".edit_not_show,.div_not_show");
                }
                else
                {
                    SetTitle("编辑调拨单");
                    ForEach(e => e.SetStyleAttr("display", "none"), ".edit_not_show");

                    // Rows whose unit is the placeholder "无" cannot change unit and use a ratio of
                    // 1.00, so num and num2 stay equal.
                    foreach (var tr in Q("#select_goods_list").Rows())
                    {
                        var unitName = tr.Field("unit_name").StringValue;
                        if (unitName == "无")
                        {
                            tr.Field("unit_id").SetState(STATE_DISABLED);
                            tr.Field("unit_ratio").SetValue("1.00");
                        }
                    }
                }
                Q("#transfer_count").SetValue(Q("#edt_goods_count").Value);
                // Colours rows whose stored quantity now exceeds available stock and caches each
                // spec's unit weight and volume.
                CheckStockAvalableByImport();
                Q("#btn_reset").SetStyleAttr("display", "none");
                // Reset is hidden for an opened order, and rows with sn_type 1 get their quantity
                // fields locked by GoodsListDisable.
                this.Maximize();
                GoodsListDisable();

                UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
            }
            else
            {
                // A new transfer has no rows to bind yet; attaching the detail query lets later
                // rebinds and cloned template rows use its field layout.
                Q("#select_goods_list").Xcall("attach", "wms.stocktransfer.Edit.getTransferDetail");
                // 两个仓库的默认选择
                Q("#from_warehouse_id").SetValue(fromWarehouseId);
                // Shows the configured warehouses without firing the change handlers'
                // confirm-and-clear logic.
                Q("#to_warehouse_id").SetValue(toWarehouseId);
            }

            // 是否允许相同货品行添加
            allowInSameGoods = LorreZo.Model.DB.Cfg.Get("stockin_same_goods", false);
            // Both flags must be on for OnClickAdd to match duplicates on batch, expiry, defect
            // and position; otherwise any row with the same spec is treated as a duplicate.
            allowOutSameGoods = LorreZo.Model.DB.Cfg.Get("stockout_same_goods", false);

            Q("#group_by_position").SetValue(position);

            // Reads the source warehouse's type for the barcode check. With no matching warehouse,
            // type stays 0 and scanning is refused.
            var warehouse = LorreZo.Model.DB.Row("setting.Warehouse.getSimple", fromWarehouseId);
            if (warehouse != null) type = warehouse["type"].ToInteger();

            // Attaches the stock query for the current mode so paging and refresh use the same
            // query that OnSearch binds.
            if (transferMode == 4 || transferMode == 13) Q("#stock_goods_list").Xcall("attach", "wms.stocktransfer.Edit.queryBySpec");
            else Q("#stock_goods_list").Xcall("attach", "wms.stocktransfer.Edit.queryByDetail");

            // The add button keeps this marker until a stock row is clicked
            // (OnClickStockGoodsList), and search and refresh set it again.
            Q("#btn_add").SetAttr("btn_add_not_show", string.Empty);

            // 调拨单中 in_price 可编辑标志

            // 外仓管理 调价限制开关
            if (DB.Cfg.Get("stock_transfer_diff_price", 0) == 0)
            {
                Q("#select_goods_list").Rows().ForEach(tr =>
                {
                    tr.Field("in_price").SetState(STATE_DISABLED);
                });
                Q("#select_goods_list_template edit[field='in_price']").SetAttr("disabled", "disabled");
            }
        }

        /// <summary>
        /// Runs when the window closes and also right after every successful OrderSave. It calls
        /// the serial clean-up with false (OnClickReset passes true) and closes any open error
        /// list.
        /// </summary>
        protected override void OnUnload()
        {
            DB.Call("wms.stocktransfer.Edit.cleanStockSrcDetailSN", transferId, false);
            if (errorWin != null)
                errorWin.EndDialog(WX.IDOK);
        }

        #region 事件

        /* 调拨方式切换 */
        
        [SelectChanged("#sel_fast_transfer_mode")]
        void OnTransferModeChange()
        {
            // ChildrenCount includes the header row, so a value above 1 means at least one goods
            // row exists.
            if(Q("#select_goods_list").ChildrenCount>1)// 带出来的表头也要被算作一行
            {
                if(Confirm("更改调拨方案之后, 需要重新选择调拨的货品, 是否继续?",DLG_TITLE))
                {
                    Q("#select_goods_list").ListViewClear();
                }
                else
                {
                    // On cancel the dropdown is put back to the stored mode and nothing else
                    // changes.
                    Q("#sel_fast_transfer_mode").SetValue(transferMode);
                    return;
                }
            }

            transferMode = Q("#sel_fast_transfer_mode").IntegerValue;

            // Modes 13 and 14 limit both warehouse lists to the zalnozaWMS query filtered by
            // warehouseSubType; other modes restore the default lists.
            if(transferMode == 13 || transferMode == 14)
            {
                Q("#from_warehouse_id").DbBindSelect("setting.Warehouse.zalnozaWMS", warehouseSubType);
                Q("#to_warehouse_id").DbBindSelect("setting.Warehouse.zalnozaWMS", warehouseSubType);
            }
            else
            {
                Q("#to_warehouse_id").DbBindSelect("setting.Warehouse.mine");
                Q("#from_warehouse_id").DbBindSelect("setting.Warehouse.mine");

                // Same widening of the target list as in OnLoad, applied again because the rebind
                // above replaced the list.
                bool toWarehouseAll = DB.Cfg.Get("stock_transfer_to_warehouse_all", false);
                if (toWarehouseAll)
                {
                    Q("#to_warehouse_id").DbBindSelect("setting.Warehouse.list");
                }
            }

            // 调出仓库已选中, 拖着所有的单品
            int warehousId = Q("#from_warehouse_id").IntegerValue;
            // With no source warehouse there is nothing to search. Otherwise the stock list is
            // reloaded with the query for the new mode, and the count is reset to match the
            // cleared rows.
            if (warehousId == 0) return;
            OnSearch();

            UpdateTransferCount(string.Empty, "reset");
        }

        [SelectChanged("#from_warehouse_id")]
        void OnFromWarehouseChange()
        {
            // Same guard as the mode change: changing the source after rows exist needs
            // confirmation, because the rows belong to the old warehouse.
            if (Q("#select_goods_list").ChildrenCount > 1)// 带出来的表头也要被算作一行
            {
                if (Confirm("更改调出仓库之后, 需要重新选择调拨的货品, 是否继续?", DLG_TITLE))
                {
                    Q("#select_goods_list").ListViewClear();
                }
                else
                {
                    Q("#from_warehouse_id").SetValue(fromWarehouseId);
                    return;
                }
            }

            fromWarehouseId = Q("#from_warehouse_id").IntegerValue;

            // The warehouse type is refreshed so the barcode handler checks the new source; no
            // matching row means an empty choice.
            var row = DB.Row("setting.Warehouse.getSimple", fromWarehouseId);

            if (row != null)
            {
                type = row["type"].ToInteger();
            }
            else
            {
                // This path returns before the search and before the config write, so an empty
                // source is never remembered.
                Alert("调出仓库不可为无！");
                return;
            }

            OnSearch();

            // Remembers the source for the next time the window opens. The count reset follows
            // because the row list is empty at this point.
            LDB.Cfg["stock_outer_transfer_from_warehouse_id"] = fromWarehouseId;
            UpdateTransferCount(string.Empty, "reset");
        }

        [SelectChanged("#to_warehouse_id")]
        void OnToWarehouseChange()
        {
            if (Q("#select_goods_list").ChildrenCount > 1)// 带出来的表头也要被算作一行
            {
                if (Confirm("更改调入仓库之后, 需要重新选择调拨的货品, 是否继续?", DLG_TITLE))
                {
                    Q("#select_goods_list").ListViewClear();
                }
                else
                {
                    Q("#to_warehouse_id").SetValue(toWarehouseId);
                    return;
                }
            }

            toWarehouseId = Q("#to_warehouse_id").IntegerValue;

            // Zones belong to the target warehouse, so the list is rebound and the zone remembered
            // for this warehouse is restored.
            Q("#to_zone_id").DbBindSelect("setting.WarehousePosition.getZoneList", toWarehouseId);

            Q("#to_zone_id").SetValue(LDB.Cfg.Get("fast_stock_transfer_zone_id" + toWarehouseId, 0));

            // Called directly so that rows still present after a cancelled confirm get default
            // positions for the new target and zone.
            OnZoneChange();
            LDB.Cfg["stock_outer_transfer_to_warehouse_id"] = toWarehouseId;
            UpdateTransferCount(string.Empty, "reset");
        }

        [SelectChanged("#to_zone_id")]
        void OnZoneChange()
        {
            // Re-reads the target from the control because this handler also fires alone when only
            // the zone changes.
            toWarehouseId = Q("#to_warehouse_id").IntegerValue;

            int toZoneId = Q("#to_zone_id").IntegerValue;

            // Remembers the zone per target warehouse; OnLoad and OnToWarehouseChange read it back
            // under the same key.
            LDB.Cfg["fast_stock_transfer_zone_id" + toWarehouseId] = toZoneId;

            // Recomputes positions for every row so they all point into the newly chosen zone.
            DefaultPosition();
        }

        /// <summary>
        /// Assigns each row its default target position in the chosen warehouse and zone through
        /// one server call for all rows. Without a warehouse or zone it does nothing, and rows keep
        /// their old positions.
        /// </summary>
        private void DefaultPosition()
        {
            int warehouseId = Q("#to_warehouse_id").IntegerValue;
            int zoneId = Q("#to_zone_id").IntegerValue;

            if (warehouseId == 0 || zoneId == 0) return;

            List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();

            foreach (Element tr in Q("#select_goods_list").Rows())
            {
                // Each request entry holds the row's spec_id with defect forced to 0, so the
                // default position never depends on the row's defect state.
                Dictionary<string, object> dict = tr.Fields(true, "spec_id");
                dict.Add("defect", 0);
                specList.Add(dict);

                // 清空库位
                tr.Field("to_position_no").SetValue(string.Empty);
                // Positions are cleared first, so a spec the server returns nothing for ends up
                // with an empty position instead of one from the old zone.
                tr.SetData("to_position_id", 0);
            }

            // 库位管理
            RowSet positionList = DB.Rows("wms.PositionCapacity.getDefaultPosition", warehouseId, zoneId, specList);

            // A returned row is applied to every goods row with the same data-spec_id, so
            // duplicate rows of one spec share a position.
            foreach (Row row in positionList)
            {
                int specId = (int) row["spec_id"];
                int positionId = (int)row["position_id"];
                string positionNO = (string)row["position_no"];

                Q("#select_goods_list").ForEach(tr =>
                {
                    tr.SetData("to_position_id", positionId);
                    tr.Field("to_position_no").SetValue(positionNO);
                }, string.Format("[data-spec_id={0}]", specId));
            }
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            // Query parameters come from the [qp] inputs inside .flat_bar and are sent along with
            // the source warehouse value.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            var result = Q("#from_warehouse_id").Value;
            if (result == null)
            {
                Alert("请选择仓库");
                return;
            }

            // Modes 4 and 13 list stock by spec, and 12 and 14 by detail. In case -1 both lists
            // are cleared, and any other mode leaves the list as it is.
            switch (transferMode)
            {
                case 4:
                case 13:
                    // 根据 warehouse 区分查询方法
                    Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryBySpec", param, result);
                    break;
                case 12:
                case 14:
                    Q("#stock_goods_list").DbPageBind("wms.stocktransfer.Edit.queryByDetail", param, result);
                    break;
                case -1:
                    Q("#stock_goods_list").ListViewClear();    // 清除上一个调出仓库的货品显示
                    Q("#select_goods_list").ListViewClear();
                    break;
            }
            // Any refresh clears the stock list selection, so the add button is marked again until
            // a row is clicked.
            Q("#btn_add").SetAttr("btn_add_not_show", string.Empty); // 刷新库存差异时清空右侧按钮状态
        }

        [LostFocus("#select_goods_list > tr  [field]")]
        void OnLostFocus(Element el)
        {
            // Records which row field was edited last, since clicking an apply button moves focus
            // away from it.
            lastChangeUid = el.UID;
        }

        [Click("#btn_apply_all")]
        void OnApplyToAll()
        {
            // Targets every goods row, the header excluded.
            string selector = "#select_goods_list>tr:not(.header)";
            OnApply(selector);
        }

        [MouseClick("#btn_apply_selected")]
        void OnApplySelected()
        {
            // 所有为checked状态的input元素
            string selector = "#select_goods_list>tr:checked:not(.header)";
            // Q returns null when no row is checked, so nothing is applied.
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }
            OnApply(selector);
        }

        /// <summary>
        /// Copies the value of the last edited field to the same field in each row matched by
        /// selector, then reruns the quantity logic and recounts. Only num, num2 and remark are
        /// copied; any other field, or a lost element, makes this a no-op.
        /// </summary>
        void OnApply(string selector)
        {
            Element el = Element.ElementByUID(Hwnd(), lastChangeUid);

            if (el == null) return;

            string fieldName = el.Attr("field");

            if (string.IsNullOrEmpty(fieldName)) return; // 空串

            if (fieldName != "num" && fieldName != "num2" && fieldName != "remark") return;

            object value = el.Value;

            ForEach(element =>
            {
                // The row is two parents up from the field; rows with sn_type 1 keep their own
                // quantity, which follows their serial numbers.
                int snType = element.Parent.Parent.GetData("sn_type", 0); // 内部调拨以仓库区分序列号, 故多选修改除外

                if (snType == 1) return;

                element.SetValue(value);

            }, string.Format("{0} [field={1}]", selector, fieldName));


            // 调拨数量修改, 触发 OnChange
            NumChange change = null;
            // Copying num or num2 bypasses the edit events, so the matching change handler is run
            // for each row to recompute the other quantity.
            switch (fieldName)
            {
                case "num":
                    change = OnNumChange;
                    break;
                case "num2":
                    change = OnNum2Change;
                    break;
            }

            if (change != null) ForEach(element =>
            {
                change(element);

                Element tr = element.SelectParent("tr");

                // Runs the stock check on the row so the red overload marking follows the copied
                // quantity.
                CheckStockAvalable(tr);

            }, selector);

            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }

        /// <summary>
        /// Keeps in_price equal across all rows with the same spec_id and defect, which the group
        /// check in OrderSave expects.
        /// </summary>
        [EditValueChanged("[field=in_price]")]
        void OnInPriceChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            decimal inPrice = tr.Field("in_price").DecimalValue;
            int specId = tr.GetData("spec_id",0);
            int defect = tr.GetData("defect",0);

            foreach (Element item in Q("#select_goods_list").Rows())
            {
                if(item.GetData("spec_id",0).Equals(specId))
                {
                    if(item.GetData("defect",0).Equals(defect))
                    {
                        // Only rows with a different price are written, so identical rows are not
                        // set again.
                        if (item.Field("in_price").DecimalValue.CompareTo(inPrice) != 0)
                        {
                            item.Field("in_price").SetValue(inPrice);
                        }
                    }
                }

                
            }
        }

        [EditValueChanged("[field=num]")]
        void OnNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");

            // Checked before num2 is recomputed; the check reads only num, weight and volume, so
            // the order does not change the result.
            CheckStockAvalable(tr);

            // Converts the base quantity into the auxiliary unit. For example, num 36 with
            // unit_ratio 12 gives num2 3; a row with no ratio takes 1.
            decimal base_ratio = tr.Field("unit_ratio").Value.ToDecimal();
            if (base_ratio == 0)
            {
                base_ratio = 1;
            }
            // ToGoodsTrimNum formats the divided value for the auxiliary field.
            tr.Field("num2").SetValue((tr.Field("num").Value.ToDecimal() / base_ratio).ToGoodsTrimNum());

            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }

        /// <summary>
        /// Inverse of OnNumChange: num is num2 times the ratio, e.g. num2 3 with ratio 12 gives num
        /// 36. Here a ratio of 0 is not replaced by 1, so it gives num 0.
        /// </summary>
        [EditValueChanged("[field=num2]")]
        void OnNum2Change(Element e)
        {
            Element tr = e.SelectParent("tr");

            tr.Field("num").SetValue((tr.Field("num2").Value.ToDecimal() * tr.Field("unit_ratio").Value.ToDecimal()).ToGoodsNum());

            CheckStockAvalable(tr);

            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }

        /// <summary>
        /// Returns false and marks the row when num exceeds either available or sendable stock. It
        /// also rewrites the row's weight and volume as num times the cached unit values. A null
        /// row counts as passing.
        /// </summary>
        bool CheckStockAvalable(Element tr)
        {
            if (tr == null) return true;

            decimal transferNum = tr.Field("num").Value.ToDecimal();

            decimal avalableNum = tr.Field("avaliable_num").Value.ToDecimal();

            decimal availableSendNum = tr.Field("available_send_num").Value.ToDecimal();

            int specId = tr.GetData("spec_id", 0);
            decimal goodsWeight = tr.Field("weight").DecimalValue;
            decimal goodsVolume = tr.Field("volume").DecimalValue;
            // First sight of a spec caches the row's current weight and volume as per-unit values.
            // Each later call multiplies from the cache, since the fields now hold totals.
            if (!weightMap.ContainsKey(specId))
            {
                weightMap.Add(specId, goodsWeight);
                volumeMap.Add(specId, goodsVolume);
            }
            decimal weight = weightMap[tr.GetData("spec_id", 0)];
            decimal volume = volumeMap[tr.GetData("spec_id", 0)];
            // Totals are rounded to 4 places, e.g. unit weight 0.3333 and num 3 give 0.9999.
            tr.Field("weight").SetValue(Decimal.Round((tr.Field("num").Value.ToDecimal() * weight),4));
            tr.Field("volume").SetValue(Decimal.Round((tr.Field("num").Value.ToDecimal() * volume),4));//保留4位小数

            // Either limit can trigger it. The overload_stock_num attribute marks the row for
            // OnClickUpdateNum, and the red background shows it to the user.
            if (transferNum > avalableNum || transferNum > availableSendNum)
            {
                tr.SetStyleAttr("background", "red");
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

        /// <summary>
        /// Runs the stock check on every goods row and reports whether all passed. Every row is
        /// visited even after a failure, so all overloads get marked.
        /// </summary>
        bool CheckStockAvalableByImport()
        {
            bool checkedSuc = true;
            var trs = A("#select_goods_list > tr:not(.header)");
            if (trs == null) return true;
            trs.ForEach(tr => {
                if (!CheckStockAvalable(tr)) checkedSuc = false;
            });

            return checkedSuc;
        }

        [MouseClick("#stock_goods_list")]
        void OnClickStockGoodsList()
        {
            // Shows the add button once a stock row is checked; it is never hidden here.
            var ele = Q("#stock_goods_list > tr:checked");
            if (ele != null) Q("#btn_add").RemoveAttr("btn_add_not_show");
        }

        [Command("#mnu_refresh")]
        void OnClickRefresh()
        {
            Q("#stock_goods_list").DbRefresh();
            Q("#btn_add").SetAttr("btn_add_not_show", string.Empty); // 刷新库存差异时清空右侧按钮状态
        }

        /// <summary>
        /// Double-click, the add button and the context menu all run the same add logic.
        /// </summary>
        [DblClickTR("#stock_goods_list")]
        [Click("#btn_add")]
        [Command("#mnu_add")]
        void OnClickAdd()
        {
            // Returns if no stock row is checked. Target warehouse and zone are read now because
            // SetDefaultPositionNo uses the fields.
            if (Q("#stock_goods_list > tr:checked") == null) return;

            toWarehouseId = Q("#to_warehouse_id").Value.ToInteger();
            toZoneId = Q("#to_zone_id").Value.ToInteger();

            if (toWarehouseId == 0)
            {
                Alert("请选择目标仓库");
                return;
            }

            // 用作定位
            Element lastTr = null;

            // 所有选中的元素
            ForEach(element =>
            {
                // 处理库存为0的数据信息
                if (element.Field("stock_num").Value.ToDecimal() <= 0)
                {
                    Alert("无库存，无法调拨");
                    return;
                }

                // Copies the row's columns so the new goods row starts with the same spec, batch,
                // stock and price data.
                var fields = element.Fields(true,
                    "spec_id", "batch_id", "batch_no", "weight",
                    "volume", "expire_date", "brand_id", "spec_no", "goods_no", "goods_name", "short_name", "goods_brand", 
                    "defect", "spec_code", "spec_name", "barcode", "stock_num", "avaliable_num", "available_send_num",
                    "base_unit_id", "unit_id", "unit_name", "aux_unit_name", "unit_ratio", "goods_brand", 
                    "from_position_id", "from_position_no", 
                    "out_price", "in_price"
                    );

                int snType = element.GetData("sn_type", 0);
                // 扫描后的字段
                int specId = element.GetData("spec_id", 0);
                int defect = element.GetData("defect", 0);
                int batchId = element.GetData("batch_id", 0);
                string expireDate = element.GetData("expire_date", string.Empty);
                // unit_ratio defaults to "1", so a row without one gives num2 equal to num.
                string unitRatio = element.GetData("unit_ratio", "1");
                int fromPositionId = element.GetData("from_position_id", 0);

                // 先查询货品列表中有无重复添加 (使用 批次 -> 保质期 -> 次品状态) 辨别单品叠加
                Element prevTr = null;
                // With both same-goods flags on, a duplicate needs the same spec, batch, expiry,
                // defect and source position, so different batches become separate rows. Otherwise
                // any existing row of the spec counts.
                if (allowInSameGoods && allowOutSameGoods)
                {
                    prevTr = Q("#select_goods_list").Q(
                                                string.Format(
                                                            "tr[data-spec_id='{0}'][data-batch_id='{1}'][data-expire_date='{2}'][data-defect='{3}'][data-from_position_id='{4}']",
                                                            specId, batchId, expireDate, defect, fromPositionId
                                                            )
                                                        );
                    
                    
                }
                else
                {
                    // 只检索货品ID
                    prevTr = Q("#select_goods_list").Q(String.Format("tr[data-spec_id='{0}']", specId));
                }

                // 若源仓库为序列号商品, 若有序列号则不需叠加
                if (prevTr != null)
                {
                    // A duplicate gets one more unit unless it has sn_type 1, whose quantity only
                    // changes through serial scans. Such a row is neither changed nor selected.
                    if (snType != 1)
                    {
                        Element numEl = prevTr.Q("edit[field='num']");

                        numEl.SetValue(numEl.IntegerValue + 1);
                        // num2 is recomputed from the new num, e.g. num 13 with ratio 12 gives
                        // 13/12.
                        prevTr.Field("num2").SetValue((numEl.Value.ToDecimal() / prevTr.Field("unit_ratio").Value.ToDecimal()).ToGoodsTrimNum());

                        CheckStockAvalable(prevTr);

                        lastTr = prevTr;
                    }
                }
                else
                {
                    // New rows are cloned from the template so they inherit its editors, including
                    // the in_price lock set in OnLoad.
                    Element tr = Q("#select_goods_list_template > tr").Clone().AppendTo(Q("#select_goods_list"));

                    Dictionary<string, object> bindDict = fields;

                    if (snType != 1)
                    {
                        bindDict["num"] = 1;
                        // One base unit expressed in the auxiliary unit, e.g. ratio "12" gives
                        // 1/12.
                        bindDict["num2"] = (1 / unitRatio.ToDecimal()).ToGoodsTrimNum();
                    }
                    else
                    {
                        // Serial-managed rows start at zero and are locked; OnScanSerial raises
                        // num as serials are added.
                        bindDict["num"] = 0;
                        bindDict["num2"] = 0M;
                        // 序列号货品禁止手动改变调拨数量
                        tr.Field("num").SetState(WH.STATE_DISABLED);
                        tr.Field("num2").SetState(WH.STATE_DISABLED);
                    }

                    // The bind passes queryBySpec as the field layout, whichever mode is active.
                    tr.Bind(bindDict, string.Empty, "wms.stocktransfer.Edit.queryBySpec");

                    string unitName = tr.Field("unit_name").StringValue;
                    if (unitName == "无") // 数据库行为, 新建单位为无时对应的数据
                    {
                        tr.Field("unit_id").SetState(STATE_DISABLED);
                        tr.Field("unit_ratio").SetValue("1.00");
                    }

                    #region 库位管理
                    // Looks up the default position for this spec in the target warehouse and zone
                    // read above.
                    SetDefaultPositionNo(tr, specId);
                    #endregion

                    lastTr = tr;
                }

                // Adds 1 to the counter for each non-serial row added or raised, whatever its unit
                // ratio.
                if (snType != 1) UpdateTransferCount(string.Empty, "scan");
            }, "#stock_goods_list > tr:checked");

            // The last added or raised row is selected and scrolled into view, so a user adding
            // several rows ends on the most recent one.
            if (lastTr != null)
            {
                Q("#select_goods_list").UnselectAll();
                lastTr.SetState(WH.STATE_CHECKED).ScrollToView(false);
            }
        }

        /// <summary>
        /// Fetches the default target position for one spec with defect 0 and writes its number and
        /// id to the row. When the server returns no row, both are cleared to empty and 0.
        /// </summary>
        private void SetDefaultPositionNo(Element tr, int specId)
        {
            // 库位管理
            List<Dictionary<string, object>> specList = new List<Dictionary<string, object>>();
            Dictionary<string, object> dictGoods = new Dictionary<string, object>();
            dictGoods.Add("spec_id", specId);
            dictGoods.Add("defect", 0);
            specList.Add(dictGoods);

            // Uses the toWarehouseId and toZoneId fields, so callers must refresh them first, as
            // OnClickAdd and OnClickBarcode do.
            Row positionInfo = DB.Row("wms.PositionCapacity.getDefaultPosition", toWarehouseId, toZoneId, specList);
            string defaultPositionNo = string.Empty;
            int defaultPositionId = 0;
            if (positionInfo != null)
            {
                defaultPositionNo = (string)positionInfo["position_no"];
                defaultPositionId = (int)positionInfo["position_id"];
            }
            tr.Field("to_position_no").SetValue(defaultPositionNo);
            tr.SetData("to_position_id", defaultPositionId);
        }

        [GotFocus("#select_goods_list [delay_fill]")]
        void OnLoadAuxUnit(Element e)
        {
            Element tr = e.SelectParent("tr");

            // The delayed unit list is filled using the row's base_unit_id, despite the local's
            // name.
            int specId = tr.GetData("base_unit_id", 0);
            e.FillDelay(specId);
        }

        [ButtonStateChanged("#group_by_position")]
        void OnSelectChangeGoodsLabels()
        {
            // Stores the toggle only when it has a value, so a null read does not overwrite the
            // saved setting.
            if (Q("#group_by_position").Value != null)
            {
                LDB.Cfg["stock_transfer_position"] = Q("#group_by_position").Value;
            }
        }

        [Click(".btn_sel_pos")]
        protected void OnClickPositionSelect(Element e)
        {
            Element tr = e.SelectParent("tr");

            var specId = tr.GetData("spec_id", 0);
            var warehouseId = Q("#to_warehouse_id").IntegerValue;

            // Opens the position picker for this row's spec in the current target warehouse. The
            // row is changed only when the picker ends with IDOK.
            var param = new PositionSelectParams()
            {
                WarehouseId = warehouseId,
                SpecId = specId,
            };
            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, param) == IDOK)
            {
                tr.SetData("to_position_id", param.PositionId);
                tr.Field("to_position_no").SetValue(param.PositionNO);
            }
        }

        #endregion

        #region 扫描条码

        [Click("#btn_barcode")]
        void OnClickBarcode()
        {
            // Scanning requires the source warehouse type to be 1; type is set in OnLoad and
            // OnFromWarehouseChange.
            if (type != 1)
            {
                Alert("委外仓不支持扫描条码！");
                return;
            }

            // This local shadows the transferMode field and reads the dropdown directly; only mode
            // 4 allows scanning.
            int transferMode = Q("#sel_fast_transfer_mode").IntegerValue;

            if(transferMode != 4)
            {
                Alert("条码扫描只支持外仓单品调拨(出+入)");
                Q("#edt_barcode").SetState(WH.STATE_FOCUS);
                return;
            }

            fromWarehouseId = Q("#from_warehouse_id").IntegerValue;
            if (fromWarehouseId == 0)
            {
                Alert("请选择源仓库");
                Q("#edt_barcode").SetState(WH.STATE_FOCUS);
                return;
            }

            // The target id is checked here, and the zone field is refreshed for
            // SetDefaultPositionNo below.
            var destroyId = Q("#to_warehouse_id").IntegerValue;
            toZoneId = Q("#to_zone_id").IntegerValue;

            if (destroyId == 0)
            {
                Alert("请选择目标仓库");
                Q("#edt_barcode").SetState(WH.STATE_FOCUS);
                return;
            }

            string barcode = Q("#edt_barcode").StringValue.Trim();
            // An empty scan plays the failure sound without an alert.
            if (barcode == string.Empty)
            {
                if (audio != null) audio.Play("f");
                return;
            }

            // The input is cleared and refocused before lookup, so the next scan can start even if
            // this one fails.
            Q("#edt_barcode").SetValue(string.Empty).SetState(WH.STATE_FOCUS);

            // The barcode is resolved to goods first. Combined goods (IsSuite) are rejected, and
            // the spec must then exist in the source warehouse with stock above zero.
            var goodsInfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false);

            if (goodsInfo == null)
            {
                if (audio != null) audio.Play("f");
                Alert("没找到该条码对应的货品");
                Q("#edt_barcode").SetState(WH.STATE_FOCUS);
                return;
            }

            if (goodsInfo.IsSuite)
            {
                if (audio != null) audio.Play("f");
                Alert("暂不支持组合装");
                Q("#edt_barcode").SetState(WH.STATE_FOCUS);
                return;
            }

            var spec = DB.Row("wms.stocktransfer.Edit.getSpecForNewOrderAdapter", fromWarehouseId, goodsInfo.TargetId);

            if (spec == null)
            {
                if (audio != null) audio.Play("f");
                Alert("选择货品不属于该仓库");
                Q("#edt_barcode").SetState(WH.STATE_FOCUS);
                return;
            }

            var snType = spec["sn_type"].ToInteger();

            decimal stockNum = spec["stock_num"].ToDecimal();

            if (stockNum <= 0)
            {
                if (audio != null) audio.Play("f");
                Alert("库存为空，无法调拨");

                Q("#edt_barcode").SetState(WH.STATE_FOCUS);

                return;
            }

            // 扫描后生成的单品行
            Element scanTr = null;

            int specId = spec["spec_id"].ToInteger();
            int batchId = spec["batch_id"].ToInteger();
            string expireDate = spec["expire_date"].ToString();

            // Scanned rows merge only with a row of the same spec, batch and expiry that has no
            // source position (from_position_id 0). Rows added from a positioned stock line never
            // merge with scans.
            var prevTr = Q(String.Format(
                            "#select_goods_list > tr[data-spec_id={0}][data-batch_id='{1}'][data-expire_date='{2}'][data-from_position_id=0]",
                            specId, batchId, expireDate));

            // 若源仓库为序列号商品, 若有序列号则不需叠加

            if (prevTr == null)
            {
                Element tr = Q("#select_goods_list_template > tr").Clone().AppendTo(Q("#select_goods_list"));

                tr.Bind(spec, string.Empty, "wms.stocktransfer.Edit.getSpecForNewOrderAdapter");

                // For serial-managed specs the row is created at 0; num is raised only by serial
                // scans.
                if (snType == 1)
                {
                    tr.Q("[field=num]").SetValue(0);
                    tr.Q("[field=num2]").SetValue(0M);
                    tr.SetAttr("scan_num", 0);
                }
                else
                {
                    tr.Q("[field=num]").SetValue(1);
                    // One scanned unit in the auxiliary unit, e.g. unit_ratio 6 gives 1/6.
                    tr.Q("[field=num2]").SetValue((1M / spec["unit_ratio"].ToDecimal()).ToGoodsTrimNum());
                    tr.SetAttr("scan_num", 1);
                }

                // 无辅助单位
                string unitName = tr.Field("unit_name").StringValue;
                // The placeholder unit locks the unit selector, and both branches set the ratio to
                // 1.00.
                if (unitName == "无") // 数据库行为, 新建单位为无时对应的数据
                {
                    tr.Field("unit_id").SetState(STATE_DISABLED);
                    if (snType == 1)
                    {
                        tr.Field("unit_ratio").SetValue("1.00");
                    }
                    else
                    {
                        tr.Field("unit_ratio").SetValue("1.00");
                    }

                }

                #region 库储管理

                SetDefaultPositionNo(tr, specId);

                #endregion

                scanTr = tr;
            }
            else
            {
                var numEl = prevTr.Field("num");
                // Adds one scanned unit to a non-serial row, written with no decimals. Serial rows
                // are selected and rechecked but not increased.
                if (snType != 1)
                {
                    numEl.SetValue((numEl.Value.ToDecimal() + 1).ToString(0, false));
                    prevTr.Field("num2").SetValue((numEl.Value.ToDecimal() / prevTr.Field("unit_ratio").Value.ToDecimal()).ToGoodsTrimNum());
                }

                CheckStockAvalable(prevTr);
                scanTr = prevTr;
            }

            // 放大声
            if (audio != null)
                audio.Play("s");

            if (scanTr != null)
            {
                Q("#select_goods_list").UnselectAll();
                scanTr.SetState(WH.STATE_CHECKED).ScrollToView(false);
            }

            // Only non-serial scans add 1 to the counter, matching the row increase above.
            if (snType != 1)
            {
                UpdateTransferCount(string.Empty, "scan"); // 更新已添加数量
            }
        }

        #endregion

        #region 商品列表右侧按钮
        /// <summary>
        /// Sets each non-serial row's quantity to its full stock_num, then rechecks and recounts.
        /// Rows with sn_type 1 are skipped.
        /// </summary>
        [Click("#btn_copy_stock")]
        void OnClickCopyStock()
        {
            foreach (var tr in Q("#select_goods_list").Rows())
            {
                int snType = tr.GetData("sn_type", 0);

                if (snType == 1) continue;

                tr.Field("num").SetValue(tr.Field("stock_num").Value);
                tr.Field("num2").SetValue((tr.Field("num").Value.ToDecimal() / tr.Field("unit_ratio").Value.ToDecimal()).ToGoodsTrimNum());
                CheckStockAvalable(tr);
            }
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }

        /// <summary>
        /// Sets each row's quantity to its available amount; unlike the stock copy above, rows with
        /// sn_type 1 are not skipped.
        /// </summary>
        [MouseClick("#opt_copy_avaliable")]
        void OnClickCopyAvaliableStock()
        {
            foreach( var tr in Q("#select_goods_list").Rows())
            {
                tr.Field("num").SetValue(tr.Field("avaliable_num").Value);
                tr.Field("num2").SetValue((tr.Field("num").Value.ToDecimal() / tr.Field("unit_ratio").Value.ToDecimal()).ToGoodsTrimNum());
                CheckStockAvalable(tr);
            }

            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }

        /// <summary>
        /// The count must be reduced before the rows are destroyed, because it sums num from the
        /// checked rows.
        /// </summary>
        [Click("#btn_delete")]
        [DblClickTR("#select_goods_list")]
        void OnClickDelete()
        {
            UpdateTransferCount("#select_goods_list > tr:checked", "delete");

            Q("#select_goods_list").A(":root > tr:checked").ForEach(e => e.Destroy());
        }

        [Click("#btn_clear")]
        void OnClickClear()
        {
            if (Confirm("确定要清空调拨货品列表吗？", DLG_TITLE))
            {
                Q("#select_goods_list").ListViewClear();

                UpdateTransferCount(string.Empty, "reset");
            }
        }

        [Click("#btn_chg_num")]
        void OnClickUpdateNum()
        {
            // Rows carry this attribute only while CheckStockAvalable finds them over available or
            // sendable stock.
            var overloadList = Q("#select_goods_list").A("[overload_stock_num]");

            if (overloadList == null || overloadList.Count == 0) return;

            if (Confirm("确定要将所有库存不足的单品的调拨数量变为库存数量吗？", DLG_TITLE))
            {
                overloadList.ForEach(e =>
                {
                    var stockNum = e.Field("stock_num").DecimalValue;

                    // Rows with no positive stock keep their quantity but still go through
                    // OnNumChange. That handler rechecks each row against available and sendable
                    // stock, so rows still over a limit stay marked.
                    if (stockNum > 0)
                    {
                        e.Field("num").SetValue(stockNum);

                        e.RemoveAttr("overload_stock_num");

                        e.SetStyleAttr("background", "white");
                    }
                    OnNumChange(e);
                });
            }
        }

        #endregion

        #region 单据操作
        // 内部保存检查
        bool checkOrder()
        {
            // Reads the warehouses fresh into locals; the fields of the same name are left
            // unchanged.
            var fromWarehouseId = Q("#from_warehouse_id").Value.ToInteger();
            var toWarehouseId = Q("#to_warehouse_id").Value.ToInteger();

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

            // Source and target must differ; the same rule is checked again in OnImportGoods.
            if (fromWarehouseId == toWarehouseId)
            {
                Alert("源仓库和目标仓库不能是同一个");
                return false;
            }

            var rows = Q("#select_goods_list").RowCount();
            if (rows == 0)
            {
                Alert("请选择需调拨货品");
                return false;
            }

            // Validate runs the view's field validation, e.g. numeric formats, after the
            // structural checks pass.
            if (!Validate(null, true)) return false;

            return true;
        }

        /// <summary>
        /// Validates, collects warnings, lets the user continue or stop, then creates or updates
        /// the transfer. isSubmit is sent as 1/0 to create and as bool to update. Returns false on
        /// a failed check, a declined warning or a server error.
        /// </summary>
        bool OrderSave(bool isSubmit)
        {

            if (!checkOrder()) return false;

            var dictOrder = Q("#basic_info").Fields(false, "from_warehouse_id", "to_warehouse_id", "flag_id", "remark");
            
            // The current window mode is saved with the header, so the server records which
            // transfer scheme applies.
            dictOrder.Add("mode", transferMode);// 必须转换外调拨单

            var detailEl = Q("#select_goods_list");

            // Rows are keyed by rec_id; unsaved rows are included with whatever rec_id the row
            // holds.
            var dictDetail = detailEl.Fields("tr:not(.header)", "rec_id", new string[] { "spec_id","defect","expect_num", "num", "num2", "batch_id", "stock_num",
            "base_unit_id", "unit_id", "unit_ratio", "expire_date","remark","to_position_id","from_position_id", "out_price","in_price"});

            // 出入库数量余额检查
            var foolFieldList = detailEl.Fields("tr:not(.header)", "rec_id", new string[] { "avaliable_num", "available_send_num","goods_name", "num" });

            var errorResultList = new List<Row>();
            foreach (var item in foolFieldList)
            {
                string msg = string.Empty;
                // Rows above available stock are flagged first; rows above sendable stock get a
                // separate message. Both compare values after ToInteger.
                if (item["avaliable_num"].ToInteger() < item["num"].ToInteger())
                {
                    msg = "调拨量大于可出库量";
                }
                else if (item["available_send_num"].ToInteger() < item["num"].ToInteger())
                {
                    msg = "调拨量大于可发库存量";
                }

                if (msg != string.Empty)
                {
                    string[] key = new string[2] { "goods_name", "error" };
                    var value = new string[2] { item["goods_name"].ToString(), msg };
                    Row row = new Row(key, value);
                    errorResultList.Add(row);
                }
            }

            // 价格处理
            var enumerable = Q("#select_goods_list").Rows().GroupBy(e => e.GetData("spec_id", 0) + "-" + e.GetData("defect", 0));
            // Groups rows by spec and defect, e.g. key "15-0". All rows in a group must share one
            // in_price.
            foreach (var per in enumerable)
            {
                //解决前台修改价格可能精度误差
                decimal firstPriceTotal = per.Count().ToDecimal() * per.First().Field("in_price").DecimalValue;
                // A group priced 10, 10 and 12 gives 3 × 10 = 30 against a sum of 32, so it is
                // listed as differing.
                decimal priceSum = per.Sum(e => e.Field("in_price").DecimalValue);

                //由于精度误差，去除元素相乘与元素相加相结合，Deciual不能直接比较，需要调用CompareTo
                if (firstPriceTotal.CompareTo(priceSum) != 0)
                {
                    var first = per.First();
                    
                    string[] key = new string[2] { "goods_name", "error" };
                    var value = new string[2] { first.Field("goods_name").GetValue().ToString(), "相同明细调入单价不同" };
                    Row row = new Row(key, value);
                    errorResultList.Add(row);
                }
            }

            // Warnings do not block saving on their own: the user can press continue, which ends
            // the dialog with IDOK.
            if (errorResultList.Count > 0)
            {
                //同一货品添加的单品并不相同，需要出现确认提示弹窗
                var param = new ErrorListParams
                {
                    Title = "列表",
                    Buttons = new TupleList
                    {
                        {"btn_continue","继续"},
                        {"btn_break","返回"}
                    },
                    Click = unblockErrorHandle,
                    Head = new TupleList
                    {
                        {"goods_name","货品名称"},
                        {"error","错误原因"}
                    },
                    Rows = errorResultList
                };
                
                int result = DoModal<ErrorListWindow, ErrorListParams>(null, param);

                if (result != IDOK) return false;
            }

            // 调拨单编辑/新增
            try
            {
                if (transferId == 0)
                {
                    // A new transfer's id comes back from create and is kept, so later saves take
                    // the update branch.
                    transferId = (int)DB.Call("wms.outer.OuterTransfer.create", dictOrder, dictDetail, isSubmit ? 1 : 0, string.Empty);
                }
                else
                {
                    dictOrder["transfer_id"] = transferId;
                    DB.Call("wms.outer.OuterTransfer.update", dictOrder, dictDetail, isSubmit);
                }

                // Runs the same clean-up as closing the window after each successful save.
                OnUnload(); // 去事件处理器
            }
            catch (DbException e)
            {
                ShowException(e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Button handler for the warning list: continue ends with IDOK, and any other button ends
        /// with a different code, which makes OrderSave return false.
        /// </summary>
        private void unblockErrorHandle(Htmlayout.Window self,string btnId)
        {
            if (btnId.Equals("btn_continue")) self.EndDialog(IDOK);
            else self.EndDialog(7);
        }

        [Click("#btn_reset")]
        void OnClickReset()
        {
            // Passes true to the serial clean-up, unlike the false used in OnUnload, before
            // clearing the form.
            DB.Call("wms.stocktransfer.Edit.cleanStockSrcDetailSN", transferId, true);
            OnReset();
        }

        /// <summary>
        /// Returns the form to a blank new transfer: clears the disabled state set by locking,
        /// empties header edits, both lists and the flag, sets transferId to 0 and resets the
        /// counter.
        /// </summary>
        void OnReset()
        {
            ForEach(e => e.SetState(0, STATE_DISABLED), "body>div:not(#basic_info)");
            ForEach(e => e.SetState(0, STATE_DISABLED), "#basic_info > div:not(.tool)");
            // Every button except reset has its disabled state cleared, including those disabled
            // in read-only view.
            ForEach(e => e.SetState(0, STATE_DISABLED), "div.tool >div:not(.tool),btn:not(#btn_reset)");

            // The mode and warehouse selectors are unlocked so the next transfer can pick them
            // again.
            ForEach(e => e.SetState(0, STATE_DISABLED), "#sel_fast_transfer_mode,#from_warehouse_id,#to_warehouse_id");
            ForEach(e => e.SetValue(string.Empty), "#basic_info edit");

            Q("#fast_transfer_sn_list").ListViewClear();
            Q("#select_goods_list").ListViewClear();
            Q("#transfer_flag").SetValue(0);
            transferId = 0;

            // 初始化已添加数量
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "reset");
        }

        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // After the flag dialog closes, the flag list is refreshed to show any edits.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.TRANSFER);
            Q("#transfer_flag").DbRefresh();
        }

        [Click("[import_code='transfer_goods'] button")]
        void OnImportGoods(Element btn)
        {
            // Locals shadow the fields; the same checks as checkOrder run before the import.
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
            if (!Validate(null, true)) return;

            var baseInfo = Q("#basic_info").Fields(false, "from_warehouse_id", "to_warehouse_id", "flag_id", "remark");
            baseInfo.Add("mode", transferMode);

            // The import sends the header and mode with the file. The server builds the transfer
            // and returns one row per line, each with an optional error_message.
            var result = Q("[import_code=transfer_goods]").importQuery("wms.stocktransfer.Edit.importTransferGoods", baseInfo);

            if (result == null) return;

            var errorResultList = new List<Dictionary<string, object>>();
            foreach (Row row in result)
            {
                string errorMessage = row["error_message"].ToString();
                // Only failed lines are collected; a line with no message is treated as imported.
                if (string.IsNullOrEmpty(errorMessage)) continue;

                Dictionary<string, object> dict = new Dictionary<string, object>();
                dict.Add("spec_id", row.GetValue("spec_id", 0).ToInteger());
                dict.Add("spec_no", row.GetValue("spec_no", string.Empty).ToString());
                dict.Add("error", errorMessage);

                errorResultList.Add(dict);
            }

            // The current result row carries the new transfer's id. The rows are then rebound from
            // the server and the mode and warehouses locked.
            transferId = result.CurrentRow.GetValue("rec_id", 0).ToInteger();

            Q("#select_goods_list").DbBind("wms.stocktransfer.Edit.getTransferDetail", transferId);
            ForEach(e => e.SetState(STATE_DISABLED), "#sel_fast_transfer_mode,#from_warehouse_id,#to_warehouse_id");

            // 初始化已添加数量
            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");

            // 验证库存
            CheckStockAvalableByImport();

            // Failures are shown in a non-modal list kept in errorWin, so OnUnload can close it.
            if (errorResultList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "导入失败货品",
                    Head = new TupleList {
                        { "spec_no", "商家编码" },
                        { "error", "错误原因" },
                    },
                    Rows = errorResultList,
                });
            }
            else
            {
                Alert("导入完成");
            }
        }
        #endregion

        #region 操作按钮

        [Click("#btn_save")]
        void OnClickSave()
        {
            // After a successful save the order is reloaded from the server and locked. A window
            // opened with an id closes with IDOK.
            if (OrderSave(false))
            {
                UpdateTransferCount(string.Empty, "reset");

                Alert("保存成功");

                LoadStockTransferOrder(transferId);
                GoodsListDisable();
            }
            else
            {
                return;
            }

            if (args != 0) EndDialog(IDOK);
        }


        [Click("#btn_submit")]
        void OnClickSubmit(Element e)
        {
            // Every goods row must have a quantity other than 0 before submitting.
            if (!checkSeletedGoodsList())
            {
                Alert("调拨数量必须大于0");
                return;
            }

            // A submitted transfer leaves the form, which is reset for a new one instead of being
            // reloaded.
            if (OrderSave(true))
            {
                UpdateTransferCount(string.Empty, "reset");

                Alert("提交成功");

                OnReset();
            }
            else
            {
                return;
            }

            if (args != 0) EndDialog(IDOK);
        }

        [Click("#fast_check")]
        void FastCheck(Element e)
        {
            // Saves and submits, then checks the order at once in a batch of one. The new id is
            // put into the list before OnReset sets transferId back to 0.
            if (Confirm("确定快速创建并审核调拨单吗？", DLG_TITLE))
            {
                if (!checkSeletedGoodsList())
                {
                    Alert("调拨数量必须大于0");
                    return;
                }

                List<Int32> transferIdList = new List<Int32>();

                if (OrderSave(true))
                {
                    transferIdList.Add(transferId);

                    UpdateTransferCount(string.Empty, "reset");

                    OnReset();
                }
                else
                {
                    return;
                }

                try
                {
                    // A non-empty result lists orders that failed the check; they are shown in the
                    // error window and the success alert is skipped.
                    IList errorList = (IList)DB.Call("wms.outer.OuterTransfer.batchCheck", transferIdList);
                    if (errorList.Count != 0)
                    {
                        ShowErrorList(errorList);
                        return;
                    }
                }
                catch (DbException e2)
                {
                    Alert(e2.ToString());
                    return;
                }

                Alert("调拨成功！");
            }
        }

        /// <summary>
        /// Returns false if any goods row has num 0. A row with num 0 is caught even if other rows
        /// are valid.
        /// </summary>
        private bool checkSeletedGoodsList()
        {
            bool result = true;

            Q("#select_goods_list").ForEach(tr =>
            {
                if (null == tr) return;

                decimal transferNum = tr.Field("num").DecimalValue;

                if (transferNum == 0)
                {
                    result = false;
                    return;
                }
            }, "tr:not(.header)");

            return result;
        }

        /// <summary>
        /// Shows check failures keyed by order_id with order number and reason columns. The window
        /// is kept in errorWin for OnUnload to close.
        /// </summary>
        private void ShowErrorList(IList errorList)
        {
            this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
            {
                Title = "调拨单审核失败列表",
                Key = "order_id",
                Head = new TupleList{
                {"order_no","调拨单编号"},
                {"error","错误原因"}},
                Rows = errorList
            });
        }

        /// <summary>
        /// Reloads header and rows for the saved id and locks mode and warehouses, which cannot
        /// change once rows are stored.
        /// </summary>
        protected void LoadStockTransferOrder(int transferId)
        {
            Q("#basic_info").DbBind("wms.stocktransfer.Edit.getTransfer", transferId);
            Q("#select_goods_list").DbBind("wms.stocktransfer.Edit.getTransferDetail", transferId);

            ForEach(e => e.SetState(STATE_DISABLED), "#sel_fast_transfer_mode,#from_warehouse_id,#to_warehouse_id");
        }

        /**
         * 调拨数量统计逻辑
         * selector 当前编辑的行
         */
        private void UpdateTransferCount(string selector, string type)
        {
            // "reset" sets the counter to 0. "all" sums num over selector. "part" adds 1 per
            // matched row to the truncated counter. "scan" adds 1. "delete" subtracts the matched
            // rows' num. An unknown type leaves the counter alone.
            if (type == "reset")
            {
                Q("#transfer_count").SetValue(0);
            }
            else if (type == "all")
            {
                decimal total = 0.0M;
                ForEach(element =>
                {
                    decimal count = element.Q("[field=num]").DecimalValue;

                    total += count;
                }, selector);

                Q("#transfer_count").SetValue(total);
            }
            else if (type == "part")
            {
                decimal total = Q("#transfer_count").DecimalValue;
                // The existing total is truncated before adding, e.g. 4.5 with two rows gives 6.
                total = total.ToInteger();
                ForEach(element =>
                {
                    total += 1;
                }, selector);

                Q("#transfer_count").SetValue(total);

            }
            else if (type == "scan")
            {
                int total = Q("#transfer_count").IntegerValue + 1;

                Q("#transfer_count").SetValue(total);
            }
            else if (type == "delete")
            {
                // IntegerValue drops any fraction, e.g. a counter of 7.5 minus rows of 2 gives 5.
                int totalNum = Q("#transfer_count").IntegerValue;

                decimal delCount = 0.0M;

                ForEach(element =>
                {
                    decimal count = element.Q("[field=num]").DecimalValue;

                    delCount += count;

                }, selector);

                Q("#transfer_count").SetValue(totalNum - delCount);
            }
        }

        [SelectChanged("[field=unit_id]")]
        void OnUnitSelectChanged(Element e)
        {
            // Stores the chosen unit on the row and sets its ratio, with 1 for no unit and
            // base_ratio otherwise. If num is non-zero, num2 is recomputed and the row recoloured
            // against stock_num.
            Element tr = e.SelectParent("tr");
            int unitId = e.IntegerValue;
            tr.SetData("unit_id", unitId);

            Element ratioEl = tr.Field("unit_ratio");
            if (unitId == 0)
            {
                ratioEl.SetValue(1);
                tr.SetStyleAttr("color", "black");
            }
            else
            {
                var unit = DB.Row("setting.MeasureUnit.getAux", unitId);
                ratioEl.SetValue(unit["base_ratio"]);
            }

            decimal transferNum = tr.Field("num").DecimalValue;
            // With a zero quantity nothing is recomputed and the counter is not updated.
            if (transferNum == 0) return;

            // E.g. num 24 with a new ratio of 6 gives num2 4.
            tr.Field("num2").SetValue((transferNum / ratioEl.DecimalValue).ToGoodsTrimNum());

            decimal stockNum = tr.Field("stock_num").DecimalValue;
            if (transferNum > stockNum)
            {
                tr.SetStyleAttr("background", "red");
            }
            else
            {
                tr.SetStyleAttr("background", "white");
            }

            UpdateTransferCount("#select_goods_list > tr:not(.header)", "all");
        }
        #endregion

        #region 序列号

        /// <summary>
        /// Deletes the checked serials of the selected row on the server, lowers num by their
        /// count, and refreshes the serial list and counter. Nothing happens while a checked serial
        /// row has an invalid quantity cell.
        /// </summary>
        [Click("#btn_delete_sn")]
        protected void OnClickSnDelete()
        {
            Element tr = Q("#select_goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择对应货品");
                return;
            }

            List<int> snIds = Q("#fast_transfer_sn_list").SelectedRowsId(false);
            if (snIds.Count <= 0)
            {
                Alert("请选择要删除的序列号编码");
                return;
            }

            bool invalidFlag = false;
            ForEach(element =>
            {
                if (element.Exists("td[field='num'][invalid],td[field='num2'][invalid]")) invalidFlag = true;
            }, "#fast_transfer_sn_list>tr:checked");

            if (invalidFlag) return;

            if (!Confirm("确定删除所选序列号吗?", DLG_TITLE)) return;

            DB.Call("wms.stocktransfer.Manage.deleteSnDetail", snIds);

            // E.g. num 5 with two serials removed gives 3; a ratio of 0 counts as 1, so num2 is
            // also 3.
            decimal newNum = tr.Field("num").DecimalValue - snIds.Count.ToDecimal();
            tr.Field("num").SetValue(newNum.ToGoodsNum());
            decimal ratio = tr.Field("unit_ratio").DecimalValue;
            if (ratio == 0)
            {
                ratio = 1;
            }
            tr.Field("num2").SetValue((newNum / ratio).ToGoodsTrimNum());
            // Marks the row as changed, since its quantity was edited outside the normal events.
            tr.SetAttr("changed", "1");

            Q("#fast_transfer_sn_list").DbBind("wms.stocktransfer.Manage.getSnDetail", transferId, tr.RecId());
            CalcGoodsTotal();
        }

        /// <summary>
        /// Lists serials for the selected row; rows never saved (rec id 0) have none to show.
        /// </summary>
        [Click("#btn_serial_query")]
        protected void OnSerialQuery()
        {
            Element tr = Q("#select_goods_list>tr:checked");
            if (tr == null)
            {
                Alert("请选择要查询的货品");
                return;
            }

            int recId = tr.RecId();
            if (recId == 0) return;

            Q("#fast_transfer_sn_list").DbBind("wms.stocktransfer.Manage.getSnDetail", transferId, recId);
        }

        /// <summary>
        /// Adds one serial to a saved row and raises that row's num by 1. It finds the row by the
        /// serial's spec or by the selection, and registers or binds the serial to it on the
        /// server.
        /// </summary>
        [Click("#btn_serial")]
        protected void OnScanSerial()
        {
            int warehouseId = Q("#from_warehouse_id").IntegerValue;
            if (warehouseId <= 0)
            {
                Alert("请选择调出仓库");
                return;
            }

            int destWarehouseId = Q("#to_warehouse_id").IntegerValue;
            if (destWarehouseId <= 0)
            {
                Alert("请选择目标仓库");
                return;
            }

            Element snEl = Q("#serial_number");
            string sn = snEl.StringValue.Trim();
            if (string.IsNullOrEmpty(sn))
            {
                Alert("序列号编码不能为空");
                snEl.SetState(WH.STATE_FOCUS);
                return;
            }

            // The input is cleared before validation, so a rejected serial has to be scanned
            // again.
            snEl.SetValue(string.Empty);

            // 未保存的货品行需先保存调拨单
            bool saveOrder = false;
            // Rows without a record id (RecId <= 0) cannot hold serials, so the order is saved
            // first; footer rows are skipped.
            Q("#select_goods_list").ForEach(element =>
            {
                if (element.Parent.Test("tfoot")) return;

                if (element.RecId() <= 0) saveOrder = true;
            }, "tr:not([deleted]):not(.header)");

            if (saveOrder)
            {
                if (!Confirm("需要先保存调拨单才可扫描，是否立即保存？", DLG_TITLE))
                {
                    snEl.SetState(WH.STATE_FOCUS);
                    return;
                }

                if (!saveOrderForSn(false)) return;
            }

            Element selectedTr = Q("#select_goods_list").SelectedRow();
            if (selectedTr != null)
            {
                int selectedSnType = selectedTr.GetData("sn_type", 0);
                // A selected row must have serial management on (sn_type other than 0).
                if (selectedSnType == 0)
                {
                    Alert("所选货品没有启用序列号管理");
                    snEl.SetState(WH.STATE_FOCUS);
                    return;
                }
            }

            Element tr = null;
            var snInfo = (IDictionary<string, object>)DB.Call("wms.stockout.Base.getSN", sn);
            // An unknown serial is accepted only for a selected row with sn_type 2, for which the
            // serial is created on the server. Other rows report that the serial does not exist.
            if (snInfo == null)
            {
                tr = Q("#select_goods_list").SelectedRow();
                if (tr == null)
                {
                    Alert("请选择货品");
                    return;
                }

                if (tr.GetData("sn_type", 0) == 2)
                {
                    var snDict = new Dictionary<string, object>
                    {
                        { "sn", sn },
                        { "sn_type", 2 },
                        { "spec_id", tr.GetData("spec_id", 0) },
                        { "defect", tr.GetData("defect", 0) },
                        { "warehouse_id", warehouseId },
                        { "src_order_detail_id", tr.RecId() },
                        { "src_order_id", transferId },
                        { "src_order_type", 2 },
                    };
                    DB.Call("wms.stockout.Base.insertSn", snDict);
                }
                else
                {
                    Alert("序列号不存在");
                    return;
                }
            }
            else
            {
                int specId = snInfo["spec_id"].ToInteger();
                // A known serial picks the row by its spec. With several rows of that spec,
                // exactly one must be checked.
                List<Element> rows = FindAll(string.Format("#select_goods_list>tr:not([deleted])[data-spec_id={0}]", specId));
                if (rows.Count == 1)
                {
                    tr = rows[0];
                }
                else if (rows.Count > 1)
                {
                    rows = rows.FindAll(row => row.GetState(WH.STATE_CHECKED));
                    if (rows.Count == 0)
                    {
                        Alert("该货品在页面中存在多条，请选中要添加数量的行");
                        Q("#edt_barcode").SetState(WH.STATE_FOCUS);
                        if (audio != null) audio.Play("f");
                        return;
                    }

                    if (rows.Count > 1)
                    {
                        Alert("请不要同时选中多行货品");
                        Q("#edt_barcode").SetState(WH.STATE_FOCUS);
                        if (audio != null) audio.Play("f");
                        return;
                    }

                    tr = rows[0];
                }

                if (tr != null)
                {
                    // The serial must already be in the source warehouse before it is bound to the
                    // row.
                    if (snInfo["warehouse_id"].ToInteger() != warehouseId)
                    {
                        Alert("序列号不属于调出仓库");
                        return;
                    }

                    var snDict = new Dictionary<string, object>
                    {
                        { "sn_id", snInfo["rec_id"].ToInteger() },
                        { "sn", sn },
                        { "sn_type", 2 },
                        { "spec_id", tr.GetData("spec_id", 0) },
                        { "defect", tr.GetData("defect", 0) },
                        { "warehouse_id", warehouseId },
                        { "src_order_detail_id", tr.RecId() },
                        { "src_order_id", transferId },
                        { "src_order_type", 2 },
                    };
                    DB.Call("wms.stockout.Base.bindSrcOrderDetailSn", snDict);
                }
            }

            if (tr == null)
            {
                Alert("请选择对应货品");
                snEl.SetState(WH.STATE_FOCUS);
                return;
            }

            // A row whose num cell is flagged invalid is not increased.
            if (tr.Exists("td[field='num'][invalid]")) return;

            int recId = tr.RecId();
            if (recId <= 0)
            {
                Alert("货品不存在");
                snEl.SetState(WH.STATE_FOCUS);
                return;
            }

            // The serial list is rebound to show the new entry before the row's num is raised by
            // 1.
            Q("#fast_transfer_sn_list").DbBind("wms.stocktransfer.Manage.getSnDetail", transferId, recId);

            decimal newNum = tr.Field("num").DecimalValue + 1;
            tr.Field("num").SetValue(newNum.ToGoodsNum());
            decimal ratio = tr.Field("unit_ratio").DecimalValue;
            if (ratio == 0)
            {
                ratio = 1;
            }
            // E.g. num 4 after the scan with ratio 2 gives num2 2; a ratio of 0 counts as 1.
            tr.Field("num2").SetValue((newNum / ratio).ToGoodsTrimNum());

            CalcGoodsTotal();
            SelectTableRow(tr);
            GoodsListDisable();
        }

        /// <summary>
        /// 序列号货品禁止手动修改调拨数量
        /// </summary>
        protected void GoodsListDisable()
        {
            // Locks num and num2 on every live row with sn_type 1, so their quantities change only
            // through serial actions. It runs again after each reload.
            Q("#select_goods_list").ForEach(tr =>
            {
                int snType = tr.GetData("sn_type", 0);
                if (snType == 1)
                {
                    tr.Field("num").SetState(STATE_DISABLED);
                    tr.Field("num2").SetState(STATE_DISABLED);
                }
            }, "tr:not([deleted]):not(.header)");
        }

        #endregion

        #region 导入序列号

        [Click("[import_code='fast_transfer_sn'] button")]
        protected void OnImportSn(Element btn)
        {
            // Importing serials needs saved rows, so the order is saved first; a failed save stops
            // the import.
            if (!saveOrderForSn(false)) return;

            object importResult = Q("[import_code=fast_transfer_sn]").Import(this.transferId);

            // A dictionary result means the import reported an error, which is shown. The order is
            // reloaded in any case to pick up imported quantities.
            if (importResult is Dictionary<string, Object>)
            {
                ShowException(importResult);
            }

            LoadStockTransferOrder(transferId);

            Q("#fast_transfer_sn_list").ListViewClear();// 清空序列号记录表

            CalcGoodsTotal();

            GoodsListDisable();
        }

        #endregion

        #region 调拨单编辑器通用方法

        /// <summary>
        /// 调拨商品列表选中 
        /// </summary>
        /// <param name="tr">选中的货品列表行元素</param>
        protected void SelectTableRow(Element tr)
        {
            // Selects only this row in its table and scrolls to it; a null row is ignored.
            if (tr == null) return;

            Element table = tr.SelectParent("table");

            table.UnselectAll();

            tr.SetState(WH.STATE_CHECKED);

            tr.ScrollToView(false);
        }

        /**
         * 序列号下的自动保存
         */
        private bool saveOrderForSn(bool submit)
        {
            // Always saves without submitting; submit changes only the alert text. The reload
            // gives rows the record ids that serial calls need.
            if (!OrderSave(false)) return false; // 只是单纯的保存 不用submit变量

            Alert(submit ? "提交成功" : "保存成功");

            LoadStockTransferOrder(transferId);

            GoodsListDisable();
            return true;
        }

        /// <summary>
        /// 计算列表数量
        /// </summary>
        private void CalcGoodsTotal()
        {
            // Leaves the counter unchanged while any row's num cell is invalid.
            if (!OnCheckDecimal()) return;

            decimal goodsCount = 0M;

            // Sums num over live goods rows, skipping deleted and header rows.
            ForEach(element => { goodsCount += element.Field("num").DecimalValue; }, "#select_goods_list > tr:not([deleted]):not(.header)");


            Q("#transfer_count").SetValue(goodsCount.ToGoodsNum());
        }

        /// <summary>
        /// Returns false if any live goods row has a num cell flagged invalid, otherwise true.
        /// </summary>
        private bool OnCheckDecimal()
        {
            var detailEl = Q("#select_goods_list");
            bool allValid = true;
            detailEl.ForEach(element =>
            {
                if (element.Exists("td[field='num'][invalid]"))
                {
                    allValid = false;
                    return true;
                }

                return false;
            }, "tr:not([deleted]):not(.header)");

            return allValid;
        }

        /**
         * 选择商品列表
         */
        [ClickTR("#select_goods_list")]
        protected void selectGoodsListChange()
        {
            // Shows the serials of the clicked row when it has a record id and the serial list
            // exists in the view.
            var tr = Q("#select_goods_list > tr:checked");

            if (tr == null || !tr.IsValid()) return;

            // Unsaved rows have rec id 0 and no serials yet, so the list is left as it is.
            int recId = tr.RecId();// 如果是导入序列号前没有保存自动保存 recId = 0
            if (recId == 0 || !Exists("#fast_transfer_sn_list")) return;

            Q("#fast_transfer_sn_list").DbBind("wms.stocktransfer.Manage.getSnDetail", transferId, recId);
        }

        #endregion
    }
}
