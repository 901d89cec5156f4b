/*
 * Lists stock sync rules in a paged grid and lets the user add, edit, delete, enable, disable and
 * apply them. args picks the rule family: 1 queries stock sync rules and shows the platform apply
 * buttons, while 4 queries distributor rules and shows the distributor apply button. Edits open
 * StockSynStrategyEditWindow with the same type. After each edit the grid is refreshed and the
 * user is reminded to press the apply button, whose label is read from the page. Applying selected
 * rules may return errors, which are shown in an ErrorListWindow kept in a field so it can be
 * closed when this window unloads.
 */
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using System.Collections;
using System.Collections.Generic;

namespace LorreZo.Control {
    /// <summary>
    /// Shares the page and all behaviour with StockSynStrategyWindow; only the title differs.
    /// </summary>
    [Window(View = "setting/strategy/stock_syn_strategy.html", Title = "分销货品默认同步策略", Style = (Style)0x52000000, Width = 900, Height = 700)]
    class FenxiaoStockSynStrategyWindow : StockSynStrategyWindow {
        public FenxiaoStockSynStrategyWindow() { }
    }

    [Window(View = "setting/strategy/stock_syn_strategy.html", Title = "货品默认同步策略", Style = (Style)0x52000000, Width = 900, Height = 700)]
    class StockSynStrategyWindow : BaseWindow<int> {
        ErrorListWindow errorWin;

        public StockSynStrategyWindow() { }
        protected override void OnLoad() {
            // Values other than 1 and 4 reveal no extra buttons, and OnSearch then binds nothing.
            switch(args) {
                case 1:
                    Q("#btn_api_syn").SetStyleAttr("display", "block");
                    A(".stock_sync_search").ForEach(e => {
                        e.SetStyleAttr("display", "block");
                    });
                    // The warehouse percent buttons also require the matching right.
                    if (ModelUtils.HasRight("setting_policy_stocksyn_warehouse_percent", true)) {
                        Q("#btn_warehouse_percent").SetStyleAttr("display","block");
                        Q("#btn_warehouse_percent_menu").SetStyleAttr("display", "block");
                    }
                    break;
                case 4:
                    Q("#btn_fenxiao_goods_syn").SetStyleAttr("display", "block");
                    break;
            }
            OnSearch();
        }

        [Click("#btn_add")]
        void OnAddRule() {
            // TYPE is passed so the editor switches to distributor fields when it is 4.
            StockSynStrategyEditParams args = new StockSynStrategyEditParams() { TYPE = this.args};
            if(DoModal<StockSynStrategyEditWindow, StockSynStrategyEditParams>(null, args) == IDOK) {
                Q("#rule_list").DbRefresh();
                // The reminder is skipped when the apply button label is empty.
                var syText=getSyncText();
                if (string.IsNullOrEmpty(syText)) {
                    return;
                }
                Alert("添加后的策略一定要点击[" + syText + "]功能才可生效");
            }
        }

        [Click("#btn_modify")]
        [DblClickTR("#rule_list")]
        void OnModifyRule() {
            // Also reached by double-clicking a row, which acts on the checked row.
            var row = Q("#rule_list > tr:checked");
            if (row == null) {
                Alert("请选择要修改的同步策略!");
                return;
            }
            int recId = row.RecId();

            StockSynStrategyEditParams args = new StockSynStrategyEditParams() { TYPE = this.args, RECID = recId };
            if (DoModal<StockSynStrategyEditWindow, StockSynStrategyEditParams>(null, args) == IDOK) {
                Q("#rule_list").DbRefresh();
                var syText = getSyncText();
                if (string.IsNullOrEmpty(syText)) {
                    return;
                }
                Alert("修改后的策略一定要点击[" + syText + "]功能才可生效");
            }
        }

        [Click("#btn_delete")]
        void OnDeleteRule() {

            var row = Q("#rule_list > tr:checked");
            if (row == null) {
                Alert("请选择要删除的同步策略!");
                return;
            }
            if (!Confirm("确定要删除此同步策略吗？")) {
                return;
            }   
            int recId = row.RecId();
            try {
                DB.Call("setting.strategy.StockSyncRule.delete", recId);
                Q("#rule_list").DbRefresh();
                var syText = getSyncText();
                if (string.IsNullOrEmpty(syText)) {
                    return;
                }
                Alert("删除后的策略一定要点击[" + syText + "]功能才可生效");
            } catch (DbException ex) {
                ShowException(ex, "使用中，无法删除！");
            }
        }

        /// <summary>
        /// Type 1 reads the platform apply button label. Any other type reads the distributor
        /// button label.
        /// </summary>
        private string getSyncText() {
            if (args == 1) {
                return Q("#btn_api_syn").GetText();
            } else {
                return Q("#btn_fenxiao_goods_syn").GetText();
            }
      
        }

        [Click("#btn_api_syn")]
        void OnBtnApiSyn() {
            if (!Confirm("确定应用所有策略到平台货品吗?"))
                return;
            // Applies all rules to platform goods without reading a result, then refreshes the
            // grid.
            DB.Exec("setting.strategy.StockSyncRule.refreshStockSyncRule");
            Q("#rule_list").DbRefresh();
        }

        [Click("#btn_warehouse_percent")]
        [Command("#btn_warehouse_percent_menu")]
        void OnSetPercent() {
            var row = Q("#rule_list > tr:checked");
            if (row == null) {
                Alert("请选择同步策略!");
                return;
            }
            int ruleId = row.RecId();
            // The dialog result is not used; nothing is refreshed afterwards.
            StockSynWarehousePercentParams args = new StockSynWarehousePercentParams() { type = this.args ,ruleId = ruleId};
            if (DoModal<StockSynWarehousePercentWindow, StockSynWarehousePercentParams>(null, args) == IDOK) {

            }
        }

        [Click("#btn_api_select_syn")]
        void OnBtnApiSelectSyn() {
            if (!Confirm("确定应用选中策略到平台货品吗?")) {
                return;
            }
            // The confirmation comes first; only type 1 rules can be applied selectively.
            if (args!=1) {
                Alert("不是库存同步策略，无法应用");
                return;
            }
            var ids = Q("#rule_list").SelectedRowsId(false);
            if (ids.Count==0) {
                Alert("请选择策略！");
                return;
            }
            // The call returns a list of error rows. A non-empty list opens the error window with
            // rule number and reason columns. A null or empty list means the background job was
            // started.
            var errorList = (IList)DB.Call("setting.strategy.StockSyncRule.refreshSelectSynRule", ids);
            if (errorList != null && errorList.Count > 0) {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams() {
                    Title = "应用策略失败",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList() {
                        {"order_no","规则编号" },
                        {"error","错误原因" },
                    },
                    Rows = errorList,
                });
                return;
            }else {
                Alert("后台开始执行选中库存策略应用，请稍后");
            }

        }

        [Click("#btn_fenxiao_goods_syn")]
        void OnBtnFenxiaoGoods() {
            if (!Confirm("确定应用所有策略到分销货品吗?"))
                return;
            DB.Call("fenxiao.sync.FenxiaoStockSyncRule.refreshStockSyncRule");
            Alert("刷新任务已提交，请稍后");
            Q("#rule_list").DbRefresh();
        }

        [Click("#btn_search")]
        void OnSearch() {
            // Builds the query from the [qp] inputs in .flat_bar and adds the rule type.
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            param.Add("type", args);
            switch (args) {
                case 1:
                    Q("#rule_list").DbPageBind( "setting.strategy.StockSyncRule.query", param);
                    break;
                case 4:
                    Q("#rule_list").DbPageBind( "fenxiao.sync.FenxiaoStockSyncRule.query", param);
                    break;
            }
           
        }

        [Click("#btn_start")]
        void OnStart() {

            var ids = Q("#rule_list").SelectedRowsId(false);
            if (ids.Count == 0) {
                Alert("请选择策略！");
                return;
            }
            // Enabling always goes through the StockSyncRule calls, and the reminder always uses
            // the platform apply button label.
            DB.Call("setting.strategy.StockSyncRule.batchEnable", ids);
            
            var label = Q("#btn_api_syn").GetText();
            Alert("启用后的策略一定要点击[" + label + "]功能才可生效");
            Q("#rule_list").DbRefresh();
        }

        [Click("#btn_disabled")]
        void OnDisabled() {
            var ids = Q("#rule_list").SelectedRowsId(false);
            if (ids.Count == 0) {
                Alert("请选择策略！");
                return;
            }
            // Same pattern as OnStart, clearing the enabled state instead.
            DB.Call("setting.strategy.StockSyncRule.batchDisable", ids);
               
            var label = Q("#btn_api_syn").GetText();
            Alert("停用后的策略一定要点击[" + label + "]功能才可生效");
            Q("#rule_list").DbRefresh();
        }

        protected override void OnUnload() {
            // Closes the error window if one was opened during this session.
            if(errorWin != null) {
                errorWin.EndDialog(1);
            }
        }
    }
}
