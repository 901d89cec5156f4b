/*
 * Creates or edits one stock sync template in a form whose layout depends on the template type
 * passed in. OnLoad hides the sections a type does not use, loads the record when RecId is
 * non-zero and unpacks its stock_syn_mask into the #condition checkboxes. OnSave validates, packs
 * the checkboxes back into the mask, blanks fields the type does not own and saves. Widget stock=i
 * maps to bit i-1, except widget 20, whose bit is set when it is unchecked.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Window argument: RecId 0 starts a new template and any other value loads that record, while
    /// Type picks the OnLoad layout branch and the fields OnSave keeps.
    /// </summary>
    class StockSyncTemplateEditParam
    {
        public int RecId;
        public int Type;
    }

    [Window(View = "goods/api_goods/stock_sync_template_edit.html", Style = Style.WS_POPUP | Style.WS_CLIPCHILDREN | Style.WS_CLIPSIBLINGS | Style.WS_CAPTION | Style.WS_SYSMENU, Title = "新建库存同步-策略模版", Width = 1024, Height = 600)]
    class StockSyncTemplateEditWindow : BaseWindow<StockSyncTemplateEditParam>
    {
        #region 事件处理
        protected override void OnLoad()
        {
            shopLoadByConfig.shopLoad(Q("[field='shop_list']"), "platform_check_stock_sync_area_rule");

            bool flag = DB.Cfg.Get("high_frequency_stock_sync", false);
            // High-frequency sync stays hidden unless the config flag is on, and types 2, 3 and 5
            // hide it regardless.
            if (!flag) 
            {
                Q("[id=stock_syn_high_frequency_id]").SetStyleAttr("display", "none");
            }
            if (this.args.Type == 2)
            {
                SetTitle("编辑区域库存同步策略");
                Q("[id=stock_syn_high_frequency_id]").SetStyleAttr("display", "none");
                Q("#priority_edit").SetStyleAttr("display", "none");
                Q("#remark_edit").SetStyleAttr("display", "none");
            }
            else if (this.args.Type == 3)
            {
                SetTitle("jit库存同步策略");
                Q("#area_sync_rule").SetStyleAttr("display", "none");
                Q("[field=is_auto_delisting]").SetStyleAttr("display", "none");
                Q("[field=is_auto_listing]").SetStyleAttr("display", "none");
                Q("[id=stock_syn_high_frequency_id]").SetStyleAttr("display", "none");
                Q("#priority_edit").SetStyleAttr("display", "none");
                Q("#remark_edit").SetStyleAttr("display", "none");
              
            }else if(this.args.Type == 4)
            {
                SetTitle("分销库存同步策略模板");
                Q("#area_sync_rule").SetStyleAttr("display", "none");
                Q("[field=is_disable_syn]").SetStyleAttr("display", "none");
                Q("[field=is_auto_delisting]").SetStyleAttr("display", "none");
                Q("[field=is_auto_listing]").SetStyleAttr("display", "none");
                Q("[field=suite_cal_type]").SetStyleAttr("display", "none");
                Q("#priority_edit").SetStyleAttr("display", "none");
                Q("#remark_edit").SetStyleAttr("display", "none");
            }else if(this.args.Type ==5)
            {
                SetTitle("自定义区域库存同步策略模板");
                Q("#shop_edit").SetStyleAttr("display", "none");
                Q("[id=stock_syn_high_frequency_id]").SetStyleAttr("display", "none");
            }
            else
            {
                // Any other type hides the area rule, priority and remark sections, in line with
                // OnSave resetting priority and remark for every type but 5.
                Q("#area_sync_rule").SetStyleAttr("display", "none");
                Q("#priority_edit").SetStyleAttr("display", "none");
                Q("#remark_edit").SetStyleAttr("display", "none");
            }

            if (this.args.RecId != 0)
            {
                Q("#rule_info").DbBind("setting.strategy.StockSyncTemplate.get", this.args.RecId);

                // Bit 0x80000 is 1 << (20-1), the inverted flag of widget stock=20, where set
                // means unchecked; clearing it leaves only the ordinary flags for the loop.
                int flagStock = Q("[field=stock_syn_mask]").IntegerValue;
                if ((flagStock & 0x80000) > 0)
                {
                    flagStock &= ~0x80000;
                }
                else
                {
                    Q("#condition>div>widget[stock=20]").SetState(ElementState.STATE_CHECKED);
                }

                // Walks the mask from its lowest bit, checking widget i when bit i-1 is set; e.g.
                // 0x80005 leaves widget 20 unchecked and checks widgets 1 and 3, and the loop ends
                // once no bits remain.
                for (int i = 1; flagStock > 0; flagStock >>= 1,i+=1)
                {
                    if ((flagStock & 0x01) != 0)
                    {
                        Q(string.Format("#condition>div>widget[stock={0}]", i)).SetState(ElementState.STATE_CHECKED);
                    }

                }

                Q("[field=rule_no]").SetState(ElementState.STATE_READONLY);
            }
            else
            {
                // A new template starts with widget 20 checked, which OnSave stores as a clear bit
                // 19.
                Q("#condition>div>widget[stock=20]").SetState(ElementState.STATE_CHECKED);
            }
        }
        [Click("#btn_save")]
        private void OnSave()
        {
            // 验证必填项
            if (!Validate())
            {
                return;
            }

            // 验证仓库选择
            if (Q("widget[field='stock_syn_warehouses']").Value == null)
            {
                this.Alert("仓库不能为空！");
                return;
            }

            // 验证附加值不可为空
            if (Q("[field='stock_syn_plus']").AttrExists("invalid"))
            {
                this.Alert("附加值不合法！");
                return;
            }

            // 验证平台区域同步选择
            if (this.args.Type == 2 && Q("widget[field='shop_list']").Value ==null)
            {
                this.Alert("店铺不能为空");
                return;
            }

            // 验证平台仓库选择
            if (this.args.Type == 2 || this.args.Type == 5)
            {
                if (Q("widget[field='api_warehouse_list']").Value == null)
                {
                    this.Alert("平台仓库不能为空");
                    return;
                }

               
            }

            // 验证最大最小库存
            decimal minValue = Q("[field='stock_syn_min']").DecimalValue;
            decimal maxValue = Q("[field='stock_syn_max']").DecimalValue;
            // Same rule as the batch editor: min must be below max unless max is 0.
            if (minValue.CompareTo(maxValue) > -1 && !maxValue.Equals(0))
            {
                this.Alert("最小库存值不能大于或等于最大库存");
                return;
            }

            //验证高频库存同步的值
            decimal high_frequency_value = Q("[field='stock_syn_high_frequency']").DecimalValue;
            // Only the upper bound is checked here.
            if (high_frequency_value > 500)
            {
                this.Alert("高频同步可填写的数量范围在0-500之间");
                return;
            }

            // 库存标记
            int stockFlag = 0;
            // A checked widget i adds 1 << (i-1), but widget 20 adds 1 << 19 only when unchecked;
            // widgets 1 and 3 checked with 20 unchecked give 1 + 4 + 524288 = 0x80005, which
            // OnLoad decodes back to the same state.
            this.ForEach(element =>
            {
                int index = element.AttrInt("stock");
                if (index != 20)
                {
                    if (element.BoolValue)
                        stockFlag += (1 << (index - 1));
                }
                else
                {
                    if (!element.BoolValue)
                        stockFlag += (1 << (index - 1));
                }
            }, "#condition>div>widget[stock]");
            // Set before the inputs are collected, so the map from #rule_info carries the new mask
            // if that field lies inside it.
            Q("[field=stock_syn_mask]").SetValue(stockFlag);

            Dictionary<string, Object> inputs = Q("#rule_info").Inputs("[field]:not([not_update]):not([not_insert])");

            inputs["type"] = this.args.Type;

            //清空各类订单类型本身不具有的属性
            if (this.args.Type != 2)
            {
                // Blanks what the type does not show: shop_list survives only for type 2,
                // api_warehouse_list for types 2 and 5, and priority and remark only for type 5.
                inputs["shop_list"] = string.Empty;
            }

            if (this.args.Type != 2 && this.args.Type !=5)
            {
                inputs["api_warehouse_list"] = string.Empty;
            }

            if(this.args.Type != 5)
            {
                inputs["priority"] = 0;
                inputs["remark"] = string.Empty;
            }

            // RecId 0 goes to the same call as an existing id; closing with 1 tells the list
            // window to refresh.
            DB.Call("setting.strategy.StockSyncTemplate.insertOrUpdate", new Object[] { this.args.RecId, inputs });

            EndDialog(1);
        }
        #endregion

    }
}
