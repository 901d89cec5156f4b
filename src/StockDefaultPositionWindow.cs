/*
 * Provides a child window for managing default stock positions per warehouse and zone: pick
 * positions when the window argument is 2, and retention positions when it is 0. Changing the
 * warehouse or zone reloads the zone list and the goods-position grid. Each search also rebinds
 * the side list of unused positions. Rows added from that side list or from goods selection are
 * marked "changed" until saved. Save and position-change collect rows into the same update call,
 * flagged differently. The fields warehouseId, zoneId and showType mirror the current selectors so
 * that handlers can roll back a rejected selection and build query parameters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// The integer window argument, read as this.args throughout, chooses between the pick-position
    /// queries (2) and the retention-position queries (0).
    /// </summary>
    [Window(View = "stock/move/stock_default_position.html", Title = "拣货货位管理", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Width = 1024, Height = 768)]
    class StockDefaultPositionWindow : BaseWindow<int>
    {
        //仓库ID
        private int warehouseId;                                            

        //货区ID
        private int zoneId;
        
        //货位显示方式
        private int showType;
        
        public StockDefaultPositionWindow() : base() {}

        protected override void OnLoad() {
            
            // In pick mode a "pickzone" attribute is set on the window root, presumably so the
            // markup can style or show pick-only columns.
            if (this.args == 2)
            {
                this.SetAttr("pickzone", string.Empty, true);
            }

            // Restores the expanded state of the side position list that OnPositionListShow stores
            // under the same configuration key.
            if (LDB.Cfg.Get("stock_default_zone_show", false))
            {
                this.ShowZoneList();
            }

            Element sel = this.Q("[qp=warehouse_id]");
            // warehouseId is seeded before the handler runs, so that if CheckChangable is
            // declined, the rollback writes back the warehouse already shown rather than 0.
            this.warehouseId = sel.IntegerValue;
            this.OnWarehouseChange(sel);
        }

        protected override void OnUnload() { }

        //显示货区列表
        protected void ShowZoneList()
        {
            // Only unhides the container; the switch's background image and the list contents are
            // set later by OnPositionListShow.
            this.Q("#position_list_container").SetStyleAttr("display", "block", true);
        }

        /// <summary>
        /// Returns true when no grid row carries the "changed" attribute. It also returns true when
        /// the user accepts discarding the changes, in which case the grid is emptied first. It
        /// returns false when the user wants to keep the edits; callers then restore the previous
        /// selector value.
        /// </summary>
        private bool CheckChangable()
        {
            Element list = this.Q("#goods_position_list");
            if (list.Exists("tr[changed]")) 
            {
                if (!Confirm("默认货位设置有修改,如果要放弃保存请点击“是”"))
                    return false;
            
                //清空数据
                list.ListViewClear();
            }
            
            return true;
        }
        
        //仓库选择监听
        [SelectChanged("[qp=warehouse_id]")]
        private void OnWarehouseChange(Element e) {
            // On rejection the select is reset to the stored warehouseId, so the UI and the field
            // stay in step.
            if(!this.CheckChangable())
            {
                e.Value = this.warehouseId;
                return;
            }
            this.warehouseId = e.IntegerValue;
            //动态查询货区
            Element zoneSelect = this.Q("[qp=zone_id]");
            // A positive argument passes the mode to the zone query; argument 0 uses the separate
            // non-pick zone query with only the warehouse.
            if(this.args > 0)
            {
                zoneSelect.DbBindSelect("setting.WarehousePosition.getZoneList", this.warehouseId, this.args);
            }
            else
            {
                zoneSelect.DbBindSelect("setting.WarehousePosition.getNonpickZoneList", this.warehouseId);
            }
            // The last zone is read from a key built from mode and warehouse. For example, args 2
            // and warehouse 5 give "default_position_zone_id_2_5", and 0 is the fallback when no
            // key exists.
            zoneSelect.SetValue(LDB.Cfg.Get("default_position_zone_id_"+this.args+"_"+warehouseId, 0), true);
            this.zoneId = this.Q("[qp=zone_id]").IntegerValue;
            // With no zone selected (value 0), no search is run and the grid keeps whatever
            // CheckChangable left.
            if (this.zoneId == 0) return;
            this.OnSearch();
        }
        
        //货区选择监听
        [SelectChanged("[qp=zone_id]")]
        private void OnZoneChange(Element e) {
            // Same rollback pattern as the warehouse handler, using the stored zoneId.
            if(!this.CheckChangable())
            {
                e.Value = this.zoneId;
                return;
            }
            this.zoneId = e.IntegerValue;
            this.OnSearch();
        }
        
        //清查按钮
        [Click("#btn_search")]
        private void OnSearch() {
            // Aborts before any query if either numeric filter widget is flagged invalid.
            if(this.Q("#search_info").Exists("widget[qp='position_low_num'][invalid],widget[qp='low_num'][invalid]"))
            {
                this.Alert("录入数字不是有效数字");
                return;
            }                        

            Element list = this.Q("#goods_position_list");
            // Unlike CheckChangable, declining here only cancels the search, and accepting does
            // not clear the grid itself.
            if (list.Exists("tr[changed]"))
            {
                if (!Confirm("默认货位设置有修改,如果要放弃保存请点击“是”"))
                    return;
            }
            // Every element under .flat_bar that has a qp attribute becomes a query parameter, so
            // the filter set is defined by the markup.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            
            // Only arguments 2 and 0 bind the grid; any other value leaves it unchanged but still
            // refreshes the side list below.
            switch (this.args) {
                //拣货货位 
                case 2 :
                    list.DbPageBind("wms.PositionCapacity.queryPickDefaultPosition", param);
                    break;
                //留存货位
                case 0 :
                    list.DbPageBind("wms.PositionCapacity.queryPreserveDefaultPosition", param);
                    break;
            }
            this.OnPositionListShow(this.Q("#position_list_switch"));
        }
        
        //按商家编码搜索
        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo() {
            // Opens the column-import dialog; the imported codes come back in arg.ColumnData and
            // are passed as an extra bind argument.
            var arg = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39
            };                
            
            var dest_list = this.Q("#goods_position_list");
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, arg) == IDOK)
            {
                // The zone comes from the current filter bar, but the warehouse comes from the
                // stored field. All other filters are ignored for this import search.
                var dataMap_param = this.ToQueryParam(".flat_bar", "[qp]");
                // no_list_type 0 marks the imported list as merchant codes; the position-number
                // search sends 1.
                var src_para = new Dictionary<string, object> 
                {
                    {"warehouse_id", warehouseId}, 
                    {"zone_id", dataMap_param["zone_id"]},
                    {"no_list_type", 0}
                };
                switch (this.args) {
                    //拣货货位 
                    case 2 :
                        dest_list.DbPageBind("wms.PositionCapacity.queryPickDefaultPosition", src_para, arg.ColumnData);
                        break;
                    //留存货位
                    case 0 :
                        dest_list.DbPageBind("wms.PositionCapacity.queryPreserveDefaultPosition", src_para, arg.ColumnData);
                        break;
                }
            }
        }
        
        //按货位编号搜索
        [MouseClick("#btn_search_by_position_no")]
        private void OnClickSearchByPositionNo() {
            var arg = new ExcelColumnImportParams
            {
                Title = "导入货位编号",
                ColumnName = "货位编号",
                MaxCharCount = 39
            };                
            
            var dest_list = this.Q("#goods_position_list");
            if (this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, arg) == IDOK)
            {
                // Mirrors the merchant-code search, except that no_list_type is 1 so the imported
                // values are treated as position numbers.
                var dataMap_param = this.ToQueryParam(".flat_bar", "[qp]");
                var src_para = new Dictionary<string, object> 
                {
                    {"warehouse_id", this.warehouseId}, 
                    {"zone_id", dataMap_param["zone_id"]},
                    {"no_list_type", 1}
                };
                switch (this.args) {
                    //拣货货位 
                    case 2 :
                        dest_list.DbPageBind("wms.PositionCapacity.queryPickDefaultPosition", src_para, arg.ColumnData);
                        break;
                        //留存货位
                    case 0 :
                        dest_list.DbPageBind("wms.PositionCapacity.queryPreserveDefaultPosition", src_para, arg.ColumnData);
                        break;
                }
            }
        }

        //货位列表样式按钮切换监听
        [ButtonStateChanged("#position_list_switch")]
        private bool OnPositionListShow(Element e) {
            // The toggle's boolean state drives both the arrow image and the container visibility,
            // and it is persisted for OnLoad.
            if (!e.BoolValue)
            {
                this.Q("#position_list_switch").SetStyleAttr("background-image", 
                    "url(../../theme/arrow_right.png)", true);
                this.Q("#position_list_container").SetStyleAttr("display", "none", true);
            }
            else
            {
                this.Q("#position_list_switch").SetStyleAttr("background-image", 
                    "url(../../theme/arrow_left.png)", true);
                this.Q("#position_list_container").SetStyleAttr("display", "block", true);
            }
            
            LDB.Cfg["stock_default_zone_show"] = e.BoolValue;

            // The side list query uses the position_no filter, the stored warehouse and zone,
            // use_state 0 and the current showType. It runs even when the container is hidden.
            var position_no = this.Q("[qp=position_no]").StringValue;//货位编号
            var param = new Dictionary<string, object> 
            {
                {"warehouse_id", this.warehouseId}, 
                {"zone_id", this.zoneId}, 
                {"position_no", position_no}, 
                {"use_state", 0},
                {"show_type", this.showType}
            };
            this.Q("#position_list").DbPageBind("wms.PositionCapacity.queryDefaultPositionIsUsed", param);
            return false;
        }
        
        //删除按钮
        [Click("#btn_delete_position")]
        private void OnDeletePosition() {
            // The button path always asks for confirmation and rejects an empty selection.
            this.OnDeletePosition(true);
        }

        //删除货位 
        private void OnDeletePosition(bool isConfirm) {
            var list = this.Q("#goods_position_list");
            // With isConfirm false, neither the empty-selection check nor the confirmation runs,
            // and the checked rows are processed directly.
            var rows = list.FindAll("tr:checked");
            if (isConfirm)
            {
                if (rows.Count == 0)
                {
                    this.Alert("请选择要删除的行");
                    return;
                }
            
                if (!Confirm("确认删除选中的默认货位设置吗?"))
                    return;
            }
            
            var rec_ids = new List<int>();
            foreach (var tr in rows)
            {
                var rec_id = tr.RecId();
                // A rec_id of 0 marks a row that was never saved, so it is only removed from the
                // grid.
                if (rec_id == 0) 
                {
                    tr.Destroy();
                }
                else
                {
                    rec_ids.Add(rec_id);
                }
            }
            rows = null;
            if (rec_ids.Count > 0)
            {
                // Saved rows are deleted in one call with the warehouse. Each matching element is
                // then found by its rec_id attribute and destroyed; for example, ids [12, 40]
                // remove the rows [rec_id=12] and [rec_id=40].
                DB.Call("wms.PositionCapacity.deleteDefaultPosition", this.warehouseId, rec_ids);
                foreach (var rec_id in rec_ids)
                {
                    list.Q(string.Format("[rec_id={0}]", rec_id)).Destroy();
                }
            }
        }

        //选择规格
        [MouseClick("[field=spec_no]")]
        void OnSelectGoods(Element e, MouseArguments evt)
        {
            // Only a click on the field's icon opens the spec selector; clicks on the text are
            // ignored.
            if (!evt.IsOnIcon) return;

            var param = new GoodsSpecSelectParams() { Multiple = true };
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) != IDOK) return;

            // The adapter call returns one row per selected spec id, and each one becomes a new
            // grid row.
            var row = (IList<object>)DB.Call("goods.GoodsSpec.getAdapter", param.SpecIds);

            //每个选中规格一行数据，批量添加
            var template = this.Q("#goods_position_list").RowTemplate();

            // The position and sort number are copied from the checked grid row, so all new rows
            // share the checked row's position.
            var current_row = this.Q("#goods_position_list > tr:checked").SelectParent("tr");
            int position_id = current_row.GetData("position_id", 0);
            
            string position_no = current_row.Field("position_no").StringValue;
            string sort_no = current_row.Field("sort_no").StringValue;

            var isPick = args == 2;

            foreach (Row d in row)
            {
                var goods_position_list = this.Q("#goods_position_list");
                //添加新行数据
                var tr = template.Clone();
                tr.SetData("position_id", position_id);
                tr.Field("position_no").Text = position_no;
                tr.Field("sort_no").Text = sort_no;
                tr.SetAttr("changed");
                // New rows are inserted at the top and carry "changed", so OnClickSave treats them
                // as new records (rec_id 0) with this position_id.
                goods_position_list.Insert(tr, InsertPosition.InsertAfterBegin);

                //找出已经绑定货位的容量信息
                if (tr.Field("min_capacity") != null)
                {
                    // Defaults of -1 and 100 are set when the capacity columns exist; in pick mode
                    // they may be overwritten below.
                    tr.Field("min_capacity").SetValue("-1");
                    tr.Field("max_capacity").SetValue("100");
                }

                var spec_id = d["spec_id"];
                if (isPick)
                {
                    // In pick mode, an existing capacity for this position and spec replaces the
                    // defaults. A missing value in the returned row reads as 0.
                    var capacity = DB.Row("wms.PositionCapacity.getCapacityByPositionAndSpec", position_id, spec_id);
                    if (capacity != null)
                    {
                        tr.Field("min_capacity").SetText(capacity.GetValue("min_capacity", 0M).ToString(), true);
                        tr.Field("max_capacity").SetText(capacity.GetValue("max_capacity", 0M).ToString(), true);
                    }
                }
                
                tr.SetData("spec_id", spec_id).SetAttr("changed");
                
                tr.Field("spec_no").Text = d["spec_no"].ToString();
                tr.Field("goods_no").Text = d["goods_no"].ToString();
                tr.Field("goods_name").Text = d["goods_name"].ToString();
                tr.Field("short_name").Text = d["short_name"].ToString();
                tr.Field("spec_name").Text = d["spec_name"].ToString();
                tr.Field("spec_code").Text = d["spec_code"].ToString();
                tr.Field("barcode").Text = d["barcode"].ToString();
            }
            
            // The checked source row is deleted after its items are copied, after asking.
            if (this.Q("#goods_position_list").Exists("tr:checked"))
            {
                this.OnDeletePosition(true);
            }
        }

        //添加货位
        [Command("#mnu_add_position"), DblClickTR("#position_list")]
        private void OnAddPosition() {
            // Nothing happens unless at least one non-header row in the side list is checked.
            var source_tr = this.Q("#position_list>tr:not(.header):checked");
            if (source_tr == null) return;

            var template = this.Q("#goods_position_list").RowTemplate();
            var goods_position_list = this.Q("#goods_position_list");
            // One grid row is cloned per checked side-list row, using the row's rec id as
            // position_id. The grid rows start without a spec and with default capacities -1 and
            // 100.
            this.Q("#position_list").ForEach(tr =>
            {
                var position_id = tr.RecId();
                string position_no = tr.Field("position_no").StringValue;
                string sort_no = tr.Field("sort_no").StringValue;
                var clone = template.Clone();
                clone.SetData("position_id", position_id);
                clone.Field("position_no").Text = position_no;
                clone.Field("sort_no").Text = sort_no;
                clone.SetAttr("changed");
                goods_position_list.Insert(clone, InsertPosition.InsertAfterBegin);

                //默认值给和负荷
                if (clone.Field("min_capacity") != null)
                {
                    clone.Field("min_capacity").SetValue("-1");
                    clone.Field("max_capacity").SetValue("100");
                }
            }, "tr:checked");
            
            // The template is released once every checked position has been cloned.
            template.Dispose();
        }

        //选择显示货位来源的货品规格
        [Command("#mnu_show_position_spec")]
        private void showPositionSpec() {
            // Selected side-list ids are joined with commas, so ids 3 and 7 become "3,7" for the
            // position_ids filter.
            var riids = this.Q("#position_list").SelectedRowsId();
            if (riids.Count == 0) return;

            var position_ids = string.Join(",", riids);

            var param = new Dictionary<string, object> 
            {
                {"warehouse_id", this.warehouseId}, 
                {"zone_id", this.zoneId}, 
                {"position_ids", position_ids}
            };
            
            // Rebinds the grid to only the selected positions, again only for arguments 2 and 0.
            switch (this.args) {
                //拣货货位 
                case 2 :
                    this.Q("#goods_position_list").DbPageBind("wms.PositionCapacity.queryPickDefaultPosition", param);
                    break;
                //留存货位
                case 0 :
                    this.Q("#goods_position_list").DbPageBind("wms.PositionCapacity.queryPreserveDefaultPosition", param);
                    break;
            }
        }
        
        //保存默认货位设置
        [Click("#btn_save")]
        private void OnClickSave() {
            var newPositionList = new List<object>();
            var chgPositionList = new List<object>();
            //提交默认货位设置到数据库
            this.Q("#goods_position_list").ForEach(tr => {
                var rec_id = tr.RecId();
                var spec_id = tr.GetData("spec_id", 0);         //商品单品ID
                var min_capacity = 0M;       //最小容量
                var max_capacity = 0M;       //最大容量
                // Capacities are parsed and checked only in pick mode; in retention mode both stay
                // 0.
                if (args == 2)
                {
                    try
                    {                        
                        min_capacity = tr.Field("min_capacity").DecimalValue;   //最小容量
                        max_capacity = tr.Field("max_capacity").DecimalValue;   //最大容量
                    }
                    catch (FormatException)
                    {
                        // The failing row is checked so the user can find it. The exception then
                        // ends the whole save before any database call.
                        tr.SetState(ElementState.STATE_CHECKED, 0, true);
                        throw new AlertException("数值格式错误");
                    }

                    if (max_capacity <= 0)
                        throw new AlertException("“最大容量”不能为0");                    
                    // Equal values fail too; for example, min 5 and max 5 are rejected, while min
                    // 5 and max 6 pass.
                    if (max_capacity <= min_capacity)
                        throw new AlertException("“最大容量”必须大于“上架提示值”");                    
                }
                var defect = tr.Field("defect").BoolValue;  //是否残品
                if (rec_id > 0)
                {
                    chgPositionList.Add(new object[] { rec_id, spec_id, defect, min_capacity, max_capacity});
                }
                else
                {
                    var position_id = tr.GetData("position_id", 0);
                    newPositionList.Add(new object[] { position_id, spec_id, defect, min_capacity, max_capacity });
                }
            }, "tr[changed]");

            if (newPositionList.Count == 0 && chgPositionList.Count == 0)
            {
                this.Alert("没有修改数据");
                return;
            }

            // The final false separates a normal save from the position change in
            // OnChangePosition, which sends true with a differently shaped change list.
            DB.Call("wms.PositionCapacity.updateDefaultPosition", warehouseId, this.zoneId, newPositionList, chgPositionList, false);
            this.Q("#goods_position_list").DbRefresh();
            // Stores the zone under a key made of mode and warehouse joined without separators.
            LDB.Cfg["zone_id"+this.args+this.warehouseId] = this.zoneId;
            this.Alert("保存成功");
        }
        
        //导入默认货位设置
        [Click("[import_code=default_position] button")]
        private void OnImportData() {
            // The Yes/No answer is passed straight to the import as the overwrite flag.
            var overwriteDefaultPosition = this.Confirm("如果货品在指定货区已存在默认货位，是否直接覆盖");
            if ((_Import)this.Q("[import_code=default_position]").Import(
                    warehouseId, 
                    overwriteDefaultPosition) == _Import.RESULT_OK)
            {
                this.Alert("导入完成");
            }
            // The grid is refreshed whatever the import result is.
            this.Q("#goods_position_list").DbRefresh();
        }
        
        //显示类型监听
        [SelectChanged("#show_type")]
        private void OnPositionShowTypeChange(Element e)
        {
            // showType must be set before OnSearch, because OnSearch rebinds the side list through
            // OnPositionListShow using this field.
            this.showType = e.IntegerValue;
            this.OnSearch();
        }
        
        //右键修改货位
        [Command("#mnu_change_position")]
        private void OnChangePosition() {                        
            var source_tr = this.Q("#goods_position_list>tr:not(.header):checked");
            if (source_tr == null) return;

            // The position picker is locked to the current warehouse and zone, so checked rows can
            // only move within that zone.
            var position_arg = new PositionSelectParams { WarehouseId = warehouseId, ZoneId = zoneId, LockZoneId = true, isDisplayNoZone = false };
            if (DoModal<PositionSelectWindow, PositionSelectParams>(null, position_arg) != IDOK)
                return;

            var position_id = position_arg.PositionId;

            var newPositionList = new List<object>();           //要修改或添加的数据
            var chgPositionList = new List<object>();           //要修改或添加的数据
            //提交默认货位设置到数据库
            this.Q("#goods_position_list").ForEach(tr => {
                var rec_id = tr.RecId();
                var spec_id = tr.GetData("spec_id", 0);         //商品单品ID
                var defect = tr.Field("defect").BoolValue;      //是否残品
                if (rec_id > 0)
                {
                    // Entries carry the new position_id in place of capacities; newPositionList
                    // stays empty and the final true flags this shape.
                    chgPositionList.Add(new object[] { rec_id, spec_id, defect, position_id});
                }
                else
                {
                    throw new AlertException("未保存的记录不能右键修改货位");
                }
            }, "tr:not(.header):checked");
            
            if (chgPositionList.Count == 0)
            {
                this.Alert("没有修改数据");
                return;
            }

            DB.Call("wms.PositionCapacity.updateDefaultPosition", warehouseId, this.zoneId, newPositionList, chgPositionList, true);
            this.Q("#goods_position_list").DbRefresh();
            this.Alert("修改完成");
        }
    }
}
