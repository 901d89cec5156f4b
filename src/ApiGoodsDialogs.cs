/*
 * Dialog windows for platform goods: a list of failed stock syncs, two editors for stock sync
 * rules (one for ordinary goods and one for area stock goods), a goods export picker, and two
 * windows that show trial stock calculations. Each window loads its page, fills it from named DB
 * procedures and writes changes back through DB.Call or DB.Exec. Both rule editors share one page
 * and keep the chosen stock sources in the stock_syn_mask field. Checkbox with stock attribute n
 * maps to bit n-1 of that field. Checkbox 20 is stored inverted: its bit is set when the box is
 * unchecked.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using CommonUtil;


namespace LorreZo.Control
{
    /// <summary>
    /// Lists stock sync failure records in pages, reloads them on search and deletes the selected
    /// ones.
    /// </summary>
    [Window(View = "goods/api_goods/stock_fail_record.html", Style = Style.WS_THICKFRAME,
        Title = "库存同步异常", Width = 900, Height = 600, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class StockFailRecordWindow : BaseWindow<object>
    {
        public StockFailRecordWindow() { }

        /// <summary>
        /// Runs a search on open, so the list is filled before the user clicks anything.
        /// </summary>
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Sends the window's query inputs to the paged procedure, so the current filters also
            // apply after a delete.
            Q("#stock_fail_list").DbPageBind("goods.ApiGoods.getStockFailRecord", this.ToQueryParam());
        }

        [Command("#mnu_del_fail_record")]
        void OnDelFailRecord()
        {
            // Uses the ids of the selected rows; an empty selection only shows a prompt and sends
            // nothing to the database.
            List<long> ids = Q("#stock_fail_list").SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择数据");
                return;
            }
            DB.Call("goods.ApiGoods.delStockFailRecord", ids);
            // Runs the search again after the delete, so removed rows leave the list with the
            // filters unchanged.
            OnClickSearch();
        }
    }
    /// <summary>
    /// Edits the stock sync rule of platform goods, where args holds their ids. With exactly one id
    /// the current rule is loaded; otherwise the form starts empty. It can also save the form as a
    /// named template and load or delete templates.
    /// </summary>
    [Window(View = "goods/api_goods/syn_rules_edit.html", Title = "库存同步策略", Style = Style.WS_THICKFRAME,
        Width = 1024, Height = 600, ExStyle = ExStyle.WS_EX_TOOLWINDOW)]
    class SynRuleEditWindow : BaseWindow<List<long>>
    {
        public SynRuleEditWindow() { }
        protected override void OnLoad()
        {
            // The high-frequency sync row is hidden unless that option is turned on in the config.
            if (!DB.Cfg.Get("high_frequency_stock_sync", false))
            {
                Q("[id=stock_syn_high_frequency_id]").SetStyleAttr("display", "none");
            }
            // Loads existing values only when exactly one goods id is given; with several ids the
            // form starts blank and is later written to all of them.
            if (args.Count == 1)
            {

                Q("#rule_info").DbBind("goods.ApiGoods.get", args[0]);

                int stock_syn_rule_id = Q("#rule_info").GetData("stock_syn_rule_id", 0);
                // A stock_syn_rule_id of zero or more locks the detail panel and selects radio
                // value 0; a negative id opens the panel and selects value 1.
                Q("#rule_detail").ChangeState(stock_syn_rule_id >= 0, ElementState.STATE_DISABLED);
                Q(string.Format("widget[name=bUserRule][value={0}]", stock_syn_rule_id >= 0 ? 0 : 1)).SetValue(true);

                // Decodes the mask into checkboxes. Bit 19 belongs to checkbox 20 and is stored
                // inverted, so it is cleared first and the box is checked only when the bit was
                // not set.
                int stock_mask = Q("[field=stock_syn_mask]").IntegerValue;
                if ((stock_mask & (1 << 19)) > 0)
                    stock_mask &= ~(1 << 19);
                else
                    Q("#condition>div>widget[stock=" + 20 + "]").SetState(ElementState.STATE_CHECKED, 0);

                // Example: mask 524293 (bits 0, 2 and 19). Bit 19 is set, so checkbox 20 stays
                // unchecked and the mask becomes 5. The loop then checks box 1, skips box 2,
                // checks box 3 and stops once the mask reaches 0.
                for (int i = 1; stock_mask > 0; ++i, stock_mask >>= 1)
                {
                    if ((stock_mask & 1) != 0)
                        Q(string.Format("#condition>div>widget[stock={0}]", i)).SetState(ElementState.STATE_CHECKED, 0);
                }
            }
            else
                Q("#rule_detail").SetAttr("deleted", String.Empty);
        }

        /// <summary>
        /// When the rule radio changes, the deleted attribute set in OnLoad for a multi-goods edit
        /// is removed, and the detail panel is disabled only when radio value 0 is chosen.
        /// </summary>
        [ButtonStateChanged("widget[name='bUserRule']")]
        void OnRadioChanged()
        {
            int enable_rule = Q("widget[name=bUserRule]:checked").AttrInt("value");
            Q("#rule_detail").SetAttr("deleted", null);
            Q("#rule_detail").ChangeState(enable_rule == 0, ElementState.STATE_DISABLED);
        }

        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate())
                return;

            // When the radio reads as true, the goods are returned to their rule with
            // restoreSynRule, and no form fields are checked or saved.
            if (Q("widget[type=radio]").BoolValue)
            {
                DB.Exec("goods.ApiGoods.restoreSynRule", args);
            }
            else
            {
                //库存参照仓库必须选择
                if (Q("[field=stock_syn_warehouses]").Value == null)
                {
                    Alert("请选择仓库");
                    return;
                }
                //最大最小库存控制
                decimal min = Q("[field=stock_syn_min]").DecimalValue;
                decimal max = Q("[field=stock_syn_max]").DecimalValue;
                // Rejects min >= max, but only when max is not zero. For example, min 10 and max 0
                // passes, while min 10 and max 10 is refused.
                if (min.CompareTo(max) > -1 && !max.Equals(0))
                {
                    Alert("最大库存不能小于或等于最小库存");
                    return;
                }
                decimal frequency = Q("[field='stock_syn_high_frequency']").DecimalValue;
                // Values over 500 are refused. No lower bound is checked here.
                if (frequency > 500)
                {
                    Alert("高频同步可填写的数量范围在0-500之间");
                    return;
                }
                // Builds the mask from the checkboxes. Checkbox n adds 1 << (n-1) when checked,
                // except checkbox 20, which adds 1 << 19 when unchecked. This is the inverse of
                // the decoding in OnLoad.
                int stockMask = 0;
                this.ForEach((Element element) =>
                {
                    int s = element.AttrInt("stock");
                    if (s != 20)
                    {
                        if (element.BoolValue)
                            stockMask += 1 << (s - 1);
                    }
                    else
                    {
                        if (!element.BoolValue)
                            stockMask += 1 << (s - 1);
                    }
                }, "#condition>div>widget[stock]");
                // The mask is written into its field before Inputs reads the form, so the saved
                // dictionary carries the new value.
                Q("[field=stock_syn_mask]").SetValue(stockMask);
                Q("[field=stock_syn_rule_no]").SetValue(String.Empty);
                // Collects every field not marked not_update or not_insert. It then replaces the
                // warehouse value with its string form and removes the rule number before the
                // update call.
                Dictionary<string, object> rule_info = Q("#rule_info").Inputs("[field]:not([not_update]):not([not_insert])");
                rule_info["stock_syn_warehouses"] = Q("[field=stock_syn_warehouses]").StringValue;
                rule_info.Remove("stock_syn_rule_no");
                // Writes the same rule to every goods id in args, then closes the dialog with IDOK
                // so the caller can refresh its list.
                DB.Call("goods.ApiGoods.updateSynRule", args, rule_info);
            }
            Alert("设置成功！");
            this.EndDialog(IDOK);
        }

        /// <summary>
        /// Saves the current form as a named template. A modal text input asks for the name, and
        /// canceling it saves nothing.
        /// </summary>
        [Click("#btn_add_rule")]
        void OnClickAddRule()
        {
            if (!Validate()) return;
            //库存参照仓库必须选择
            if (Q("[field=stock_syn_warehouses]").Value == null)
            {
                Alert("请选择仓库");
                return;
            }

            // Here the mask is the plain sum of the checked boxes. Checkbox 20 is not inverted,
            // unlike OnSave.
            int stockMask = 0;
            this.ForEach((Element element) =>
            {
                if (element.BoolValue)
                {
                    int s = element.AttrInt("stock");
                    stockMask += 1 << (s - 1);
                }
            }, "#condition>div>widget[stock]");
            Q("[field=stock_syn_mask]").SetValue(stockMask);
            Q("[field=stock_syn_rule_no]").SetValue(String.Empty);

            TextInput nameInput = new TextInput() { Title = "请输入名称:" };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { nameInput }) != IDOK)
                return;
            try
            {
                // Saves the form inputs as JSON with type 6. A DbException on the UK_cfg_user_data
                // key is shown as "name already exists", and the list is not refreshed.
                DB.Exec("setting.UserCfgData.insert", 6, nameInput.Value, 0, 0, JSON.Stringify(Q("#rule_info")
                    .Inputs("[field]:not([not_update]):not([not_insert])")));
            }
            catch (DbException dbe)
            {
                ShowException(dbe, new Dictionary<string, string>() { { "UK_cfg_user_data", "名称已经存在！" } });
                return;
            }
            Q("#rule_list").DbRefresh();
            Alert("保存成功");
        }

        /// <summary>
        /// Loads the selected template into the form. It clears the rule number so the loaded
        /// values are not tied to a stored rule.
        /// </summary>
        [SelectChanged("#rule_list")]
        void OnSelectChange(Element e)
        {
            int rec_id = e.IntegerValue;
            Row templateRow = DB.Row("setting.UserCfgData.get", rec_id);
            if (templateRow == null) return;
            // Binds the decoded JSON to the form, then reads stock_syn_mask back out of the form
            // to set the checkboxes.
            IDictionary<string, object> restoreData = (IDictionary<string, object>)JSON.SafeDecode((string)templateRow["data"], null);
            restoreData["stock_syn_rule_no"] = string.Empty;
            Q("#rule_info").Bind(restoreData);
            int stockMask = Q("[field=stock_syn_mask]").IntegerValue;
            // Walks checkboxes 1 to 31 and stops at the first number with no matching widget. Each
            // box is set from the lowest remaining bit, and the mask is shifted right once per
            // box. Unlike OnLoad, it clears boxes as well as checking them.
            for (int i = 1; i < 32; ++i)
            {
                Element checkbox = Q(string.Format("#condition>div>widget[stock={0}]", i));
                if (checkbox == null)
                    break;
                if ((stockMask & 0x1) != 0)
                    checkbox.SetState(ElementState.STATE_CHECKED, 0);
                else
                    checkbox.SetState(0, ElementState.STATE_CHECKED);
                stockMask >>= 1;
            }
        }

        [Click("#btn_rule_delete")]
        void OnRuleDelete()
        {
            // A list value of 0 means no template is selected. Deletion also needs confirmation
            // before the delete call is sent.
            int rec_id = Q("#rule_list").IntegerValue;
            if (rec_id == 0)
            {
                Alert("请选择策略");
                return;
            }
            if (Confirm("确定要删除吗?") == false) return;
            DB.Call("setting.UserCfgData.delete", rec_id);
            Q("#rule_list").DbRefresh();
        }

    }

    /// <summary>
    /// Targets for an area stock rule edit. When AreaRecIds is not null, it is used and the other
    /// two lists are ignored. When it is null, the goods ids and warehouse ids are used.
    /// </summary>
    class AreaSyncRuleEditParam
    {
        public List<long> ApiGoodsIds;
        public List<long> AreaRecIds;
        public List<int> ApiWarehouseIds;
    }

    /// <summary>
    /// Edits area stock sync rules on the same page as SynRuleEditWindow. The custom-rule radio is
    /// fixed, and the save goes to area-specific procedures.
    /// </summary>
    [Window(View = "goods/api_goods/syn_rules_edit.html",
    Title = "设置区域库存同步策略",
    Width = 1024, Height = 600)]
    class AreaSyncRuleEditWindow : BaseWindow<AreaSyncRuleEditParam>
    {
        public AreaSyncRuleEditWindow() { }
        protected override void OnLoad()
        {
            // The high-frequency option is always hidden in the area editor.
            Q("[id=stock_syn_high_frequency_id]").SetStyleAttr("display", "none");
            bool hasInit = false;
            if (args.AreaRecIds != null)
            {
                // Existing values are loaded only for a single area record, or for a single
                // goods-and-warehouse pair that already has a row. Any other case leaves hasInit
                // false.
                if (args.AreaRecIds.Count == 1)
                {
                    Q("#rule_info").DbBind("goods.AreaStockGoods.getSyncRuleAdapter", args.AreaRecIds[0]);
                    hasInit = true;
                }
            }
            else
            {
                if (args.ApiGoodsIds.Count == 1 && args.ApiWarehouseIds.Count == 1)
                {
                    Row row = DB.Row("goods.AreaStockGoods.getSyncRuleByGoods", args.ApiGoodsIds[0], args.ApiWarehouseIds[0]);
                    if (row != null)
                    {
                        Q("#rule_info").Bind(row);
                        hasInit = true;
                    }
                }
            }

            // Uses the same mask decoding as SynRuleEditWindow.OnLoad: bit 19 is cleared and, when
            // it was not set, checkbox 20 is checked.
            if (hasInit)
            {
                int stock_mask = Q("[field=stock_syn_mask]").IntegerValue;
                if ((stock_mask & (1 << 19)) > 0)
                    stock_mask &= ~(1 << 19);
                else
                    Q("#condition>div>widget[stock=" + 20 + "]").SetState(ElementState.STATE_CHECKED, 0);

                for (int i = 1; stock_mask > 0; ++i, stock_mask >>= 1)
                {
                    if ((stock_mask & 1) != 0)
                        Q(string.Format("#condition>div>widget[stock={0}]", i)).SetState(ElementState.STATE_CHECKED, 0);
                }
            }
            else
            {
                // With nothing loaded, checkbox 20 is checked by default, which matches an empty
                // mask under the inverted bit-19 rule.
                Q("#condition>div>widget[stock=" + 20 + "]").SetState(ElementState.STATE_CHECKED, 0);
            }
            // Forces radio value 0 and disables both radios, so the user cannot switch rule mode
            // here.
            Q("widget[name='bUserRule'][value=0]").SetValue(1);
            Q("widget[name='bUserRule']").SetState(ElementState.STATE_DISABLED, 0);
        }

        [Click("#btn_save")]
        void OnSave()
        {
            if (!Validate())
                return;
            //库存参照仓库必须选择
            if (Q("widget[field='stock_syn_warehouses']").Value == null)
            {
                Alert("仓库不能为空！");
                return;
            }
            //最大最小库存控制
            decimal min = Q("[field='stock_syn_min']").DecimalValue;
            decimal max = Q("[field='stock_syn_max']").DecimalValue;
            // Unlike the ordinary editor, this compares min and max only when max is positive. For
            // example, max 0 or a negative max skips the check.
            if (max > 0 && min.CompareTo(max) >= 0)
            {
                Alert("最大库存必须大于最小库存");
                return;
            }
            //计算库存策略掩码
            int stockMask = 0;
            // Same encoding as SynRuleEditWindow.OnSave, but with bitwise OR, so a checkbox
            // repeated in the page cannot add its bit twice.
            this.ForEach((Element element) =>
            {
                int s = element.AttrInt("stock");
                if (s != 20)
                {
                    if (element.BoolValue)
                        stockMask |= 1 << (s - 1);
                }
                else
                {
                    if (!element.BoolValue)
                        stockMask |= 1 << (s - 1);
                }
            }, "#condition > div > widget[stock]");
            Q("[field=stock_syn_mask]").SetValue(stockMask);
            Dictionary<string, object> rule_info = Q("#rule_info").Inputs("[field]:not([not_update]):not([not_insert])");
            rule_info.Remove("stock_syn_rule_no");
            // Sets rec_id to 0 and rule_no to empty on every save, so the dictionary never carries
            // the loaded record's id or number.
            rule_info["rec_id"] = 0;
            rule_info["rule_no"] = String.Empty;
            // Picks the procedure in the same way as OnLoad: area record ids when present,
            // otherwise the goods ids and warehouse ids.
            if (args.AreaRecIds != null)
            {
                DB.Call("goods.AreaStockGoods.changeSyncRuleByRecIds", args.AreaRecIds, rule_info);
            }
            else
            {
                DB.Call("goods.AreaStockGoods.updateAreaGoodsSync", args.ApiGoodsIds, args.ApiWarehouseIds, rule_info);
            }
            this.EndDialog(IDOK);
        }
    }

    /// <summary>
    /// Start-up data for the export window: the shops to preselect and the callback that receives
    /// chosen goods ids.
    /// </summary>
    class ExportApiGoodsParams
    {
        public int[] shopids;
        public OnSelectGoods onSelectGoods;
    }

    [Window(View = "goods/api_goods/export_api_goods.html",
        Title = "导出平台货品", Width = 1024, Height = 600)]
    class ExportApiGoodsWindow : BaseWindow<ExportApiGoodsParams>
    {
        /// <summary>
        /// Callback for OnClickSelected. It is set from args in OnLoad and can be replaced through
        /// Init when the open window is reused.
        /// </summary>
        private OnSelectGoods onSelectGoods;

        public ExportApiGoodsWindow() { }

        /// <summary>
        /// Returns the open export window if one exists and only swaps its callback. The shopids
        /// argument is then not applied. Otherwise it creates a new window owned by the given
        /// owner.
        /// </summary>
        public static ExportApiGoodsWindow Show(ApiGoodsWindow owner, OnSelectGoods onSelectGoods, int[] shopids)
        {
            ExportApiGoodsWindow openWindow = (ExportApiGoodsWindow)FromName(typeof(ExportApiGoodsWindow).Name);
            if (openWindow != null)
            {
                openWindow.Init(onSelectGoods);
                openWindow.ShowWindow(SW_SHOW);
                return openWindow;
            }
            return owner.MakeWindow<ExportApiGoodsWindow, ExportApiGoodsParams>(null, new ExportApiGoodsParams()
            {
                onSelectGoods = onSelectGoods,
                shopids = shopids
            });
        }

        public void Init(OnSelectGoods onSelectGoods)
        {
            this.onSelectGoods = onSelectGoods;
        }

        protected override void OnLoad()
        {
            // Starts with goods type 1 and fills the shop filter with the given ids joined by
            // commas.
            Q("#goods_type").SetValue(1);
            if (args.shopids != null)
            {
                Q("#shop_id").SetValue(string.Join<int>(",", args.shopids));
            }

            if (DB.Cfg.Get("is_open_export_api_goods_spec_calc_stock_num", false))
            {
                Q("#is_export_stock_num").SetStyleAttr("display", "block");
            }

            // Attaches the export query procedure to the list before any search runs.
            Q("#api_goods_list").Xcall("attach", "goods.ApiGoods.exportQuery");
            Init(args.onSelectGoods);
        }

        protected override void OnUnload()
        {

        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            Q("#api_goods_list").DbPageBind("goods.ApiGoods.exportQuery", this.ToQueryParam(), null);
        }

        [Htmlayout.Command("#mnu_selected")]
        [Htmlayout.Click("#btn_seleted")]
        void OnClickSelected()
        {
            List<long> ids = Q("#api_goods_list").SelectedLongRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择要操作的货品");
                return;
            }

            // Passes the selected ids to the callback; the window stays open and the selection is
            // kept.
            if (onSelectGoods != null)
                onSelectGoods(ids);

        }

        [MouseClick("[class=clear_search]")]
        void OnClickClearSearch()
        {
            // Clears the filters, then applies the goods-type rules before searching, so the
            // enabled fields match the reset type.
            clearConditions();
            OnGoodsTypeChange();
            OnClickSearch();
        }

        [SelectChanged("#goods_type")]
        void OnGoodsTypeChange()
        {
            // The selected goods types come back as an int array; null means no type is chosen.
            int[] goods_type = (int[])Q("#goods_type").GetValue();

            // 全部聚合货品
            if (goods_type == null)
            {
                Q("#btn_search_by_spec_no").SetState(ElementState.STATE_DISABLED, 0);
                Q("#btn_search_by_sys_goods_no").SetState(ElementState.STATE_DISABLED, 0);
                Q("[qp=class_id]").SetState(ElementState.STATE_DISABLED, 0);
                Q("[qp=brand_id]").SetState(ElementState.STATE_DISABLED, 0);
                Q("[qp=sys_spec_no]").SetState(ElementState.STATE_DISABLED, 0);
                Q("[qp=sys_barcode]").SetState(ElementState.STATE_DISABLED, 0);
                Q("[qp=sys_goods_name]").SetState(ElementState.STATE_DISABLED, 0);
                Q("[qp=sys_spec_name]").SetState(ElementState.STATE_DISABLED, 0);
                Q("[qp=sys_goods_no]").SetState(ElementState.STATE_DISABLED, 0);
                Q("[qp=sys_spec_code]").SetState(ElementState.STATE_DISABLED, 0);
                Q("#contain_picture").SetValue(-1).SetState(ElementState.STATE_DISABLED, 0);
                return;
            }

            // 普通货品
            if (goods_type.Length == 1)
            {
                // 组合装
                if (goods_type[0] == 0)
                {
                    Q("#contain_picture").SetValue(-1).SetState(ElementState.STATE_DISABLED, 0);

                    return;
                }

                // Any other single type enables every system-goods filter and both import-search
                // buttons.
                Q("#contain_picture").SetState(0, ElementState.STATE_DISABLED);
                Q("#btn_search_by_spec_no").SetState(0, ElementState.STATE_DISABLED);
                Q("#btn_search_by_sys_goods_no").SetState(0, ElementState.STATE_DISABLED);
                Q("[qp=class_id]").SetState(0, ElementState.STATE_DISABLED);
                Q("[qp=brand_id]").SetState(0, ElementState.STATE_DISABLED);
                Q("[qp=sys_spec_no]").SetState(0, ElementState.STATE_DISABLED);
                Q("[qp=sys_barcode]").SetState(0, ElementState.STATE_DISABLED);
                Q("[qp=sys_goods_name]").SetState(0, ElementState.STATE_DISABLED);
                Q("[qp=sys_spec_name]").SetState(0, ElementState.STATE_DISABLED);
                Q("[qp=sys_goods_no]").SetState(0, ElementState.STATE_DISABLED);
                Q("[qp=sys_spec_code]").SetState(0, ElementState.STATE_DISABLED);

                return;
            }

            // Several types selected: the same controls are disabled as in the null case, and the
            // picture filter is reset to -1.
            Q("#btn_search_by_spec_no").SetState(ElementState.STATE_DISABLED, 0);
            Q("#btn_search_by_sys_goods_no").SetState(ElementState.STATE_DISABLED, 0);
            Q("[qp=class_id]").SetState(ElementState.STATE_DISABLED, 0);
            Q("[qp=brand_id]").SetState(ElementState.STATE_DISABLED, 0);
            Q("[qp=sys_spec_no]").SetState(ElementState.STATE_DISABLED, 0);
            Q("[qp=sys_barcode]").SetState(ElementState.STATE_DISABLED, 0);
            Q("[qp=sys_goods_name]").SetState(ElementState.STATE_DISABLED, 0);
            Q("[qp=sys_spec_name]").SetState(ElementState.STATE_DISABLED, 0);
            Q("[qp=sys_goods_no]").SetState(ElementState.STATE_DISABLED, 0);
            Q("[qp=sys_spec_code]").SetState(ElementState.STATE_DISABLED, 0);
            Q("#contain_picture").SetValue(-1).SetState(ElementState.STATE_DISABLED, 0);
        }

        [MouseClick("#btn_search_by_spec_no")]
        void OnClickSearchBySpecNo()
        {
            // Lets the user import up to 3000 codes of at most 39 characters each from Excel, then
            // searches by that column. Closing the import without IDOK runs no search.
            ExcelColumnImportParams importParams = new ExcelColumnImportParams()
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
                MaxRowCount = 3000
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, importParams) == IDOK)
            {
                // This search passes only the goods type, a goods_id flag and the imported list,
                // so the other filters on the page are not applied.
                Q("#api_goods_list").DbPageBind("goods.ApiGoods.exportQuery", new { goods_type = Q("#goods_type").StringValue, goods_id = 1 }, importParams.ColumnData);
            }
        }

        [MouseClick("#btn_search_by_sys_goods_no")]
        void OnClickSearchBySysGoodgsNo()
        {
            ExcelColumnImportParams importParams = new ExcelColumnImportParams()
            {
                Title = "导入货品编号",
                ColumnName = "货品编号",
                MaxCharCount = 39,
                MaxRowCount = 3000
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, importParams) == IDOK)
            {
                // Same as the code search, with the sys_goods_no flag in place of goods_id.
                Q("#api_goods_list").DbPageBind("goods.ApiGoods.exportQuery", new { goods_type = Q("#goods_type").StringValue, sys_goods_no = 1 }, importParams.ColumnData);
            }
        }

        /// <summary>
        /// A second handler for the same select change: the goods-number import button is shown and
        /// enabled only when the type's integer value is 1.
        /// </summary>
        [SelectChanged("#goods_type")]
        void ChangeGoodsType()
        {
            if (Q("#goods_type").IntegerValue != 1)
            {
                Q("#btn_search_by_sys_goods_no").SetState(ElementState.STATE_DISABLED, 0);
                Q("#btn_search_by_sys_goods_no").SetStyleAttr("display", "none");
            }
            else
            {
                Q("#btn_search_by_sys_goods_no").SetState(0, ElementState.STATE_DISABLED);
                Q("#btn_search_by_sys_goods_no").SetStyleAttr("display", "block");
            }
        }

        [Command("#mnu_open_page")]
        void OnOpenPlatformPage()
        {
            // Uses the first checked row to get the shop id from row data and the goods and spec
            // ids from its fields, then opens the goods page.
            Element selected_tr = Q("#api_goods_list > tr:checked");
            if (selected_tr == null)
            {
                Alert("请选择货品");
                return;
            }
            int shop_id = selected_tr.GetData("shop_id", 0);
            string goods_id = selected_tr.Field("goods_id").StringValue;
            string spec_id = selected_tr.Field("spec_id").StringValue;

            GoodsFacade.LaunchGoodsPage(this, shop_id, goods_id, spec_id);
        }

        [DblClickTR("#api_goods_list > tr")]
        void OnSetSynSpec()
        {
            // Opens the rule editor for the double-clicked row only, so the editor loads that
            // row's current rule.
            Element selected_tr = Q("#api_goods_list").SelectedRow();
            if (selected_tr == null)
            {
                Alert("请选择需要修改的记录");
                return;
            }
            List<long> ids = new List<long>();
            ids.Add(selected_tr.RecId());
            // Asks for confirmation when any checked row is flagged as area stock goods. Note that
            // the check covers all checked rows, not only the row being edited.
            if (this.CheckAreaStockGoods())
            {
                if (!Confirm("包含区域库存货品，是否继续修改普通库存同步策略?"))
                    return;
            }

            // The list is refreshed only when the editor returns IDOK.
            if (DoModal<SynRuleEditWindow, List<long>>(null, ids) == IDOK)
            {
                Q("#api_goods_list").DbRefresh();
            }
        }

        /// <summary>
        /// Scans checked, visible rows for bit value 4 in their mask data. The first match sets the
        /// flag and returns true. After that, later rows return false at once without testing their
        /// mask.
        /// </summary>
        bool CheckAreaStockGoods()
        {
            bool isContainAreaGoods = false;
            Q("#api_goods_list").ForEach((Element tr) =>
            {
                int mask = tr.GetData("mask", 0);
                if (isContainAreaGoods)
                    return false;

                if ((mask & 4) != 0)
                {
                    isContainAreaGoods = true;
                    return true;
                }
                else
                    return false;
            }, ":root > tr:checked:not([hidden])");

            return isContainAreaGoods;
        }

        [Click("#btn_export")]
        void OnClickExport()
        {
            // When stock quantities are included, it only warns about the 20000-row limit and then
            // still exports.
            if (Q("#is_export_stock_num").GetValue().ToBool())
            {
                Alert("如果您导出平台货品时勾选了平台货品库存同步量，为保证系统效率不受影响，一次导出的平台货品不能超过20000条!");
            }
            ExportListView("#api_goods_list");
        }
    }

    /// <summary>
    /// Shows a trial stock sync calculation for the single id passed as args.
    /// </summary>
    [Window(View = "goods/api_goods/stock_sync_try_calc.html",
    Title = "试算库存同步", Width = 1024, Height = 600)]
    class StockSyncTryCalcWindow : BaseWindow<long>
    {
        public StockSyncTryCalcWindow() { }

        protected override void OnLoad()
        {
            // Binds with Bind rather than DbBind, so the whole section is filled from the one
            // call.
            Q("#syn_calc").Bind("sales.StockSync.tryCalcStock", args);
        }

        protected override void OnUnload()
        {

        }
    }

    /// <summary>
    /// Shows a trial area stock sync calculation for the id in args, filling the list from the area
    /// procedure.
    /// </summary>
    [Window(View = "goods/api_goods/area_stock_sync_try_calc.html",
        Title = "试算区域库存同步",
        Width = 1024, Height = 600)]
    class AreaStockSyncTryCalcWindow : BaseWindow<long>
    {
        public AreaStockSyncTryCalcWindow() { }

        protected override void OnLoad()
        {
            Q("#calc_list").DbBind("sales.StockSync.tryCalcAreaStock", args);
        }

        protected override void OnUnload()
        {

        }
    }


}
