/*
 * Lists stock sync templates of the type given as the window argument and drives their upkeep.
 * OnLoad shows the buttons and search fields that type uses, then runs the first search. Add, edit
 * and batch edit open modal editors and refresh the list only when they return 1; delete and the
 * apply actions call the database directly. For type 2, add, edit and delete end with a reminder
 * naming the apply button by its own label. An error window opened while applying selected rules
 * is kept in errorWin, so unloading this window closes it.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System.Collections;

namespace LorreZo.Control
{
    [Window(View = "goods/api_goods/stock_sync_template.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Title = "库存同步-策略模版", Width = 1024, Height = 600)]
    class StockSyncTemplateWindow : BaseWindow<int>
    {
        #region 事件处理

        /// <summary>
        /// Set only when applying selected rules returns errors; OnUnload closes it with 1.
        /// </summary>
        ErrorListWindow errorWin;

        protected override void OnLoad()
        {
            // Types 1 and 3 show the warehouse percentage button only with the matching right;
            // type 2 adds the full apply button and area search, type 3 the JITX update button,
            // type 5 the remark search and batch edit.
            if (this.args == 1)
            {
                if (ModelUtils.HasRight("setting_policy_stocksyn_warehouse_percent", true))
                {
                    Q("#btn_warehouse_percent").SetStyleAttr("display", "block");
                }
            }
            else if (this.args == 2)
            {
                SetTitle("区域库存同步策略");
                Q("#btn_refresh_area_sync_rule").SetStyleAttr("display", "block");
                this.A(".stock_area_search").ForEach(e => { e.SetStyleAttr("display", "block"); });
            }
            else if (this.args == 3)
            {
                Q("#btn_refresh_jitx_warehouse").SetStyleAttr("display", "block");
                if (ModelUtils.HasRight("setting_policy_stocksyn_warehouse_percent", true))
                {
                    Q("#btn_warehouse_percent").SetStyleAttr("display", "block");
                }
            }
            else if (this.args == 5)
            {
                this.A(".stock_area_search").ForEach(e => { e.SetStyleAttr("display", "block"); });
                Q("#shop_search").SetStyleAttr("display", "none");
                Q("#remark_search").SetStyleAttr("display", "block");
                Q("#btn_batch_chg_template").SetStyleAttr("display", "block");
            }
            OnClickSearch();
        }
        protected override void OnUnload()
        {
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
            }
        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<String, Object> q = this.ToQueryParam(".flat_bar", "[qp]");
            // A zero or negative argument adds no type filter to the general query.
            if (this.args > 0)
            {
                q["type"] = this.args;
            }

            switch (this.args)
            {
                case 2:
                    Q("#template_list").DbBind("setting.strategy.StockSyncTemplate.areaQuery", new Object[] { q });
                    break;

                case 4:
                    Q("#template_list").DbBind("fenxiao.sync.FenxiaoStockSyncRule.templateQuery", new Object[] { q });
                    break;
                case 5:
                    Q("#template_list").DbBind("setting.strategy.StockSyncTemplate.areaTemplateQuery", new Object[] { q });
                    break;
                default:
                    Q("#template_list").DbBind("setting.strategy.StockSyncTemplate.query", new Object[] { q });
                    break;
            }

        }
        [Click("#btn_add_template")]
        private void OnClickAddTemplate()
        {
            if (!this.Validate())
            {
                return;
            }

            // 模态显示策略模版编辑窗口
            StockSyncTemplateEditParam param = new StockSyncTemplateEditParam() { Type = this.args };
            // RecId stays 0, so the editor opens a blank template of this window's type.
            int result = DoModal<StockSyncTemplateEditWindow, StockSyncTemplateEditParam>(null, param);

            // 刷新列表
            if (result == 1)
            {
                Q("#template_list").DbRefresh();

                if (this.args == 2)
                {
                    string refresh_name = Q("#btn_refresh_area_sync_rule").GetText();
                    // With an empty button label no reminder is shown.
                    if (string.IsNullOrEmpty(refresh_name)) return;
                    this.Alert("添加后的策略一定要点击[" + refresh_name + "]功能才可生效");
                }
            }
        }

        [Click("#btn_chg_template")]
        [DblClickTR("#template_list > tr")]
        private void OnModifyNote()
        {
            // 选中行
            Element selected = Q("#template_list > tr:checked:not([hidden])");

            // Runs for the button and for a row double-click; either way the first checked,
            // non-hidden row is edited.
            if (selected == null)
            {
                this.Alert("请选择一条模板");
                return;
            }

            int templateId = selected.RecId();

            // 模态显示策略模版编辑窗口
            StockSyncTemplateEditParam param = new StockSyncTemplateEditParam() { RecId = templateId, Type = this.args };
            int result = DoModal<StockSyncTemplateEditWindow, StockSyncTemplateEditParam>(null, param);

            // 刷新列表
            if (result == 1)
            {
                Q("#template_list").DbRefresh();

                if (this.args == 2)
                {
                    string refresh_name = Q("#btn_refresh_area_sync_rule").GetText();
                    if (string.IsNullOrEmpty(refresh_name)) return;
                    this.Alert("修改后的策略一定要点击[" + refresh_name + "]功能才可生效");
                }
            }
        }

        [Click("#btn_batch_chg_template")]
        private void OnBatchModifyNote()
        {
            // Batch edit exists for type 5 only; other types return silently.
            if(this.args != 5) return; //批量修改仅支持自定义区域库存

            // The selected row ids become the batch editor's argument unchanged.
            List<int> templateIdList = Q("#template_list").SelectedRowsId();

            if (templateIdList.Count == 0)
            {
                this.Alert("请选择要批量修改的记录");
                return;
            }

            // 模态显示批量修改窗口
            int result = DoModal<StockSyncTemplateBatchEditWindow, List<int>>(null, templateIdList);

            // 刷新列表
            if (result == 1)
            {
                Q("#template_list").DbRefresh();

            }
        }

        [Click("#btn_delete_template")]
        private void OnClickDelete()
        {
            // 获取表格所选ID
            Element element = Q("#template_list");
            List<int> templateIdList = element.SelectedRowsId();

            if (templateIdList.Count == 0)
            {
                this.Alert("请选择要删除的记录");
                return;
            }

            // 弹窗询问
            if (!this.Confirm("确定要删除所选记录吗？"))
            {
                return;
            }

            // 删除记录
            DB.Call("setting.strategy.StockSyncTemplate.delete", new Object[] { templateIdList, this.args });

            // 刷新列表
            element.DbRefresh();


            // Type 2 gets the same apply reminder after deletion, sent with ids and type to the
            // delete call, as after add and edit.
            if (this.args == 2)
            {
                string refresh_name = Q("#btn_refresh_area_sync_rule").GetText();
                if (string.IsNullOrEmpty(refresh_name)) return;
                this.Alert("删除后的策略一定要点击[" + refresh_name + "]功能才可生效");
            }

        }

        [Click("#btn_refresh_area_sync_rule")]
        private void OnRefreshSyncRule()
        {
            // Applies every rule in one call, for type 2 only and only after both confirmations;
            // nothing comes back to check.
            if (this.args != 2) return;

            // 弹窗询问
            if (!this.Confirm("区域零售货品请在平台货品界面针对货品单独设置，单仓货品无需设置多仓库存同步。是否继续操作？"))
            {
                return;
            }

            // 弹窗询问更多
            if (!this.Confirm("商品进行多仓库存同步后，对应的普通库存同步则不生效，且无法直接恢复普通库存同步，请谨慎操作！\n确定应用所有策略到平台货品吗？"))
            {
                return;
            }

            DB.Exec("setting.strategy.StockSyncTemplate.refreshAreaSynRule");
            this.Alert("后台开始执行区域库存策略应用，请稍后");
        }

        [Click("#btn_refresh_checked_area_sync_rule")]
        private void OnRefreshSelectSyncRule()
        {
            // 获取表格所选ID
            Element element = Q("#template_list");
            // Unlike the full apply, this one has no type check and returns a list of failures.
            List<int> templateIdList = element.SelectedRowsId();

            if (templateIdList.Count == 0)
            {
                this.Alert("请选择要应用的策略");
                return;
            }

            // 弹窗询问
            if (!this.Confirm("区域零售货品请在平台货品界面针对货品单独设置，单仓货品无需设置多仓库存同步。是否继续操作？"))
            {
                return;
            }

            // 弹窗询问更多
            if (!this.Confirm("商品进行多仓库存同步后，对应的普通库存同步则不生效，且无法直接恢复普通库存同步，请谨慎操作！\n确定应用所有策略到平台货品吗？"))
            {
                return;
            }

            IList errorLogList = (IList)DB.Call("setting.strategy.StockSyncTemplate.refreshSelectAreaSynRule", new Object[] { templateIdList });
            // A null or empty list counts as success; otherwise the rows are shown in
            // ErrorListWindow keyed by order_id, with order_no and error as columns.
            if (errorLogList != null && errorLogList.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams() { Title = "应用策略失败", Key = "order_id", Head = new TupleList { { "order_no", "规则编号" }, { "error", "错误原因" } }, Rows = errorLogList });
            }
            else
            {
                this.Alert("后台开始执行区域库存策略应用，请稍后");
            }
        }

        [Click("#btn_refresh_jitx_warehouse")]
        private void OnRefreshJitxWarehouseGoods()
        {
            Element element = Q("#template_list > tr:checked:not([hidden])");
            if (element == null)
            {
                this.Alert("请选择一条模板");
                return;
            }

            int templateId = element.RecId();

            // The input dialog asks for one choice from the coop column list and a multiple choice
            // from the JITX warehouse list.
            SelectInput selectInput = new SelectInput() { Title = "常态编码:", BindSQL = "sales.jit.JitApiGoods.getCoopColumnList" };

            MultipleSelectInput selectInput2 = new MultipleSelectInput() { Title = "唯品会省仓:", BindSQL = "sales.jit.JitWarehouse.getJitxWarehouseColumnList" };


            // Any result other than IDOK cancels before anything is read.
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { selectInput, selectInput2 }) != IDOK) return;

            int coopNo = selectInput.Value;
            int[] provinceId = selectInput2.Value;

            // 弹窗询问
            if (!this.Confirm("确认根据选中同步策略更新?"))
            {
                return;
            }

            // The null province check runs only after the confirmation.
            if (provinceId == null)
            {
                this.Alert("选择的省仓为空");
                return;
            }

            // The update runs inside DB.Protect(true, 180000), disposed when the using block ends.
            using (DB.Protect(true, 180000))
            {

               DB.Call("sales.jit.JitApiGoods.updateStockTemplateForJitx", new Object[] { templateId, coopNo, provinceId });
            }
            this.Alert("更新成功");
        }

        [Click("#btn_warehouse_percent")]
        private void OnSetPercent()
        {
            // Unlike edit, this selector takes the first checked row even if it is hidden.
            Element element = Q("#template_list > tr:checked");

            if (element == null)
            {
                this.Alert("请选择同步策略!");
                return;
            }

           int templateId = element.RecId();

           // For type 1 the id is negated, so template 12 reaches the percentage window as ruleId
           // -12 with type 1; other types pass it unchanged.
           if(this.args == 1)
           {
               templateId = -templateId;
           }
           StockSynWarehousePercentParams param = new StockSynWarehousePercentParams() { type = this.args, ruleId = templateId };
           int result = DoModal<StockSynWarehousePercentWindow, StockSynWarehousePercentParams>(null, param);
        }
        #endregion
    }
}
