/*
 * Edits one stock sync rule: a new one when RECID is 0, an existing one otherwise, with TYPE 4
 * switching the form to distributor fields. Stock conditions are widgets carrying a stock number.
 * They are packed into the stock_flag bit mask, bit n-1 for stock n, except stock 20 (bit
 * 0x80000), which is stored inverted: its bit is set when the widget is unchecked. OnLoad unpacks
 * the mask into checkbox states. OnSave packs it back into the field before reading the form
 * inputs, checks required fields and ranges, and inserts or updates. In the goods label select,
 * value 1048576 and the other options exclude each other.
 */
using Htmlayout;
using LorreZo.Model;
using System;
using System.Collections.Generic;

namespace LorreZo.Control {

    /// <summary>
    /// TYPE is the rule family passed from the list window (1 or 4); RECID 0 means a new rule.
    /// </summary>
    class StockSynStrategyEditParams {
        public int TYPE;
        public int RECID;
      
    }

    [Window(View = "setting/strategy/stock_syn_strategy_edit.html",
         Title = "货品同步策略--编辑",
         Style = Style.WS_SYSMENU,
         Width = 1024,
         Height = 700
    )]
    class StockSynStrategyEditWindow : BaseWindow<StockSynStrategyEditParams> {
       /// <summary>
       /// Makes the load-time loop disable the label of the first option only.
       /// </summary>
       private bool isFirst = true;

        protected override void OnLoad() {

            // The high frequency field appears only when the high_frequency_stock_sync setting is
            // on.
            bool highFrequencyStockSyncIsOpen = DB.Cfg.Get("high_frequency_stock_sync", false);
            if (!highFrequencyStockSyncIsOpen)
            {
                Q("[id=high_frequency_id]")
                    .SetStyleAttr("display", "none");
            }

            // Distributor rules show the distributor block and hide the shop, class and three
            // listing or sync switches.
            if (args.TYPE==4) {
                Q("#fenxiao_div").SetStyleAttr("display", "block");
                Q("#shop_div").SetStyleAttr("display", "none");
                Q("#class_div").SetStyleAttr("display", "none");
                Q("[field='is_disable_syn']").SetStyleAttr("display", "none");
                Q("[field='is_auto_delisting']").SetStyleAttr("display", "none");
                Q("[field='is_auto_listing']").SetStyleAttr("display", "none");
            }

            if (args.RECID != 0) {
                Q("#rule_info").DbBind("setting.strategy.StockSyncRule.get", args.RECID);
                int stockFlag = Q("[field=stock_flag]").IntegerValue;
                // The stock 20 bit is inverted: when set it is stripped and the widget stays
                // unchecked; when clear the widget is checked. For example, 0x80005 becomes 5,
                // checking stocks 1 and 3 and leaving 20 unchecked.
                if ((stockFlag & 0x80000)>0) {
                    stockFlag = (stockFlag & ~(0x80000));
                } else {
                    Q("#condition>div>widget[stock=20]").SetState(ElementState.STATE_CHECKED, 0);
                }
                int stockNo = 1;
                while (stockFlag > 0) {
                    if ((stockFlag & 1) != 0) {
                        Q("#condition>div>widget[stock=" + stockNo + "]").SetState(ElementState.STATE_CHECKED, 0);
                    }
                    stockNo += 1;
                    stockFlag >>= 1;
                }
                Q("[field=rule_no]").SetState(ElementState.STATE_READONLY, 0);
                // 回显选中分销商等级
                var fenxiaoLevelList = Q("[field=fenxiao_level_list]").StringValue;
                if (!string.IsNullOrEmpty(fenxiaoLevelList))
                {
                    // Levels are stored comma-separated; each one checks the widget with the
                    // matching fenxiao_level.
                    var fenxiaoLevels = fenxiaoLevelList.Split(',');
                    foreach (var item in fenxiaoLevels)
                    {
                        Q("widget[fenxiao_level=" + item + "]").SetState(ElementState.STATE_CHECKED, 0);
                    }
                }
            } else {
                Q("#condition>div>widget[stock=20]").SetState(ElementState.STATE_CHECKED, 0);
            }

            // Hides the buttons labelled "全选" and "反选" in the goods label popup.
            var labelSelectButton = Q("div[name=goods_label]").Q("popup[type=select]");
            labelSelectButton.ForEach(element => {
                if("全选".Equals(element.GetText()) || "反选".Equals(element.GetText())) {
                    element.SetStyleAttr("display", "none");
                }
            }, "button");

            Q("div[name=goods_label] >widget >[type=select]").ForEach(element => {
                if (isFirst) {
                    element.Q("label").SetState(ElementState.STATE_DISABLED, 0);
                    isFirst = false;
                }
            }, "option");
        }

       

        [Click("#btn_save")]
        void OnSave() {
            if(!Validate()) {
                return;
            }

            if(Q("[field='rule_no']").StringValue == string.Empty) {
                Alert("规则编号不能为空！");
                return;
            }
            // Shops are required only for type 1; warehouses are required for every type.
            if(args.TYPE == 1 && Q("widget[field='shop_list']").Value == null) {
                Alert("店铺不能为空！");
                return;
            }
            if(Q("[field='plus_value']").AttrExists("invalid")) {
                Alert("附加值不合法！");
                return;
            }
            if(Q("widget[field='warehouse_list']").Value == null) {
                Alert("仓库不能为空！");
                return;
            }

            decimal min_stock = Q("[field='min_stock']").DecimalValue;
            decimal max_stock = Q("[field='max_stock']").DecimalValue;
            // Minimum must be below maximum unless maximum is 0, which skips the check. For
            // example, 10 and 10 is rejected, while 10 and 0 passes.
            if(min_stock.CompareTo(max_stock) > -1 && !max_stock.Equals(0m)) {
                Alert("最小库存值不能大于或等于最大库存");
                return;
            }

            var highFrequency = Q("[field='high_frequency']").DecimalValue;
            if (highFrequency > 500)
            {
                Alert("高频同步可填写的数量范围在0-500之间");
                return;
            }

          

            int stock_flag = 0;
            // Packs the widgets: for example, stocks 1 and 3 checked gives 5, and stock 20
            // unchecked then adds 0x80000.
            ForEach(element => {
                int stockNo = element.AttrInt("stock", 0);
                if(stockNo != 20) {
                    if(element.BoolValue) {
                        stock_flag += (1 << (stockNo - 1));
                    }
                } else {
                    if(!element.BoolValue) {
                        stock_flag += (1 << (stockNo - 1));
                    }
                }
             }, "#condition>div>widget[stock]");

             // Written into the field before Inputs is read so the packed mask is saved.
             Q("[field=stock_flag]").SetValue(stock_flag,true);

            var inputs = Q("#rule_info").Inputs("[field]:not([not_update]):not([not_insert])");
            //获取分销商等级
            if (args.TYPE == 4)
            {
                List<string> fenxiaoLevelList = new List<string>();
                ForEach(element =>
                {
                    // The checked levels are joined as sub_target_list.
                    var fenxiaoLevelStr = element.Attr("fenxiao_level").ToString();
                    fenxiaoLevelList.Add(fenxiaoLevelStr);
                }, "widget[fenxiao_level]:checked");

                string fenxiaoLevels = string.Join(",",fenxiaoLevelList);
                inputs.Add("sub_target_list", fenxiaoLevels);

                var sub_id_list = (int[])inputs["sub_id_list"];
                // More than 300 individually chosen distributors is rejected.
                if (sub_id_list != null && sub_id_list.Length > 300)
                {
                    Alert("单个分销商最多选择" + 300 + "个");
                    return;
                }

                //判断分销商等级不能为空
                if (fenxiaoLevelList.Count <= 0)
                {
                    // At least one level or one individual distributor is required.
                    if (sub_id_list == null || sub_id_list.Length <= 0)
                    {
                        var alert = "分销商等级和选择单个分销商不能全为空！";
                        Alert(alert);
                        return;
                    }
                }
            }
            inputs.Add("type", args.TYPE);

            if (args.RECID != 0) {
                DB.Call("setting.strategy.StockSyncRule.update", args.RECID, inputs);
            } else {
                DB.Call("setting.strategy.StockSyncRule.insert", inputs);
            }
            // IDOK is the result the list window checks before refreshing.
            this.EndDialog(IDOK);
        }

        [MouseClick("#goods_label option:not([label])")]
        void OnGoodsLabelChange(Element e) {
            // On each click, re-disables the first option's label and every other option's text
            // element.
            int i=0;
            Q("div[name=goods_label] >widget >[type=select]").ForEach(element => {
                if (i == 0) {
                    element.Q("label").SetState(ElementState.STATE_DISABLED, 0);
                } else {
                    element.Q("text").SetState(ElementState.STATE_DISABLED, 0);
                }
                i++;
            }, "option");

            // Finds the select widget in the clicked option's label group; without one nothing
            // more happens.
            var flagSelect = e.SelectParent("div[name=goods_label]").Q("widget[type=select]");
   
            if(flagSelect == null) {
                return;
            }

            // Checking 1048576 unchecks every other option, marks all options changed and redraws
            // the select.
            if(e.AttrInt("value", 0) == 1048576 && e.GetState(ElementState.STATE_CHECKED)) {
                flagSelect.ForEach(element => {
                    if(element.AttrInt("value", 0) != 1048576) {
                        element.ChangeState(false, ElementState.STATE_CHECKED);
                    }
                }, "option");
                flagSelect.ForEach(el => {
                    el.SetAttr("changed", 1);
                }, "option");

                flagSelect.Update(true);
            }
            // Checking any other option unchecks 1048576, so the two never stay checked together.
            flagSelect.ForEach(element => {
                if(element.AttrInt("value", 0) == 1048576 && element.GetState(ElementState.STATE_CHECKED)
                    && e.AttrInt("value", 0) != 1048576) {
                    element.ChangeState(false, ElementState.STATE_CHECKED);
                }
            }, "option");
        }

    }
}
