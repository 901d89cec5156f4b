/*
 * Lists spec exchange mappings, with a bottom tab strip that shows either the selected row's
 * target specs or its goods log. ExchangeSpecEditParams carries the record id and the source and
 * target spec ids into the add and edit dialogs. Selecting a row or switching tabs binds the
 * current tab using that row's rec id, spec id and goods id. Add, edit and delete each refresh the
 * main list afterwards, and a dropdown writes a system setting as soon as it changes.
 */
using System;
using System.Linq;
using LorreZo.Model;
using System.Collections.Generic;
using Htmlayout;
using System.Collections.Concurrent;
using CommonUtil;


namespace LorreZo.Control
{
    /// <summary>
    /// Filled with the selected row's ids when editing. Passed empty when adding, so every id
    /// starts at 0.
    /// </summary>
    internal class ExchangeSpecEditParams
    {
        /// <summary>
        /// 记录id
        /// </summary>
        public int RecId;

        /// <summary>
        /// 源单品id
        /// </summary>
        public int SourceSpecId;

        /// <summary>
        /// 目标单品id
        /// </summary>
        public int TargetSpecId;

    }
    /// <summary>
    /// 换货映射设置
    /// </summary>
    [Window(Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, View="goods/goods_exchange/goods_spec_exchange_mapping.html",Title = "单品列表", Width = 900, Height = 600)]
    internal class GoodsSpecExchangeMappingWindow : BaseWindow<object>
    {

        #region 重写方法

        protected override void OnLoad()
        {
            // Attaches each bottom tab grid to its data method so it can be bound later with
            // per-row arguments.
            this.BindAttach(new Dictionary<string, string>()
            {
                { "#spec_target_list", "goods.goodsExchange.GoodsSpecExchangeMapping.getToSpecAdapter"},
                { "#spec_log_list", "goods.GoodsLog.get"}
            });

            Q("#goods_spec_list").Xcall("attach", "goods.goodsExchange.GoodsSpecExchangeMapping.query");
            OnClickSearch();
        }

        #endregion 重写方法
       

        /// <summary>
        /// Stores the chosen integer straight into the system setting under the "system" scope.
        /// There is no separate save step.
        /// </summary>
        [SelectChanged("#diff_goods_alert")]
        private void OnSelectChangedDiffGoods(Element e)
        {
            var value = Q("#diff_goods_alert").IntegerValue;
            DB.Call("setting.SysSetting.set", "sys_dorredex_diff_goods_alert", value, "system");
        }

        /// <summary>
        /// 查询
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var qp = this.ToQueryParam(".flat_bar");
            this.Q("#goods_spec_list").DbPageBind("goods.goodsExchange.GoodsSpecExchangeMapping.query", qp);
        }

        /// <summary>
        /// 选择商品
        /// </summary>
        [ClickTR("#goods_spec_list")]
        private void OnSelectFromSpecList()
        {
            // Returns quietly when no row is checked, so the tabs keep their last content.
            var spec = Q("#goods_spec_list > tr:checked");
            if (spec == null)
                return;
            var specId = spec.GetData("spec_id", 0);
            var goodsId = spec.GetData("goods_id", 0);
            var recId = spec.RecId();
            // BindTab hands the tab name and element to OnBindTab, followed by recId, specId and
            // goodsId in that order. This order must match the Action's type arguments.
            this.BindTab("#bottom_tabs", new Action<string, Element, int, int, int>(OnBindTab), recId, specId, goodsId);
        }

        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            var qp = this.ToQueryParam(".flat_bar");
            ExcelColumnImportParams p = new ExcelColumnImportParams() { Title = "导入商家编码", ColumnName = "商家编码", MaxCharCount = 39 };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
            {
                this.Q("#goods_spec_list").DbPageBind("goods.goodsExchange.GoodsSpecExchangeMapping.query", qp, p.ColumnData);
            }
        }

        /// <summary>
        /// Switching tabs repeats the selection logic so the newly shown tab is bound for the
        /// current row.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            OnSelectFromSpecList();
        }
        private void OnBindTab(string name, Element el, int recId, int specId, int goodsId)
        {
            // The target tab is keyed by the mapping record id. The log tab gets 1 with the goods
            // and spec ids. Any other tab name binds nothing.
            switch (name)
            {
                case "spec_target":
                    Q("#spec_target_list").DbBind("goods.goodsExchange.GoodsSpecExchangeMapping.getToSpecAdapter", recId);
                    break;
                case "spec_log":
                    Q("#spec_log_list").DbBind("goods.GoodsLog.get", 1, goodsId, specId);
                    break;
            }
        }

        private void OnRereshSelectBindTab()
        {
            // Finds the current panel in the strip and refreshes only the grid that belongs to it.
            // Returns if no panel is current.
            Element panel = Q(".strip > [panel]:current");
            if (panel == null)
                return;
            switch (panel.Attr("panel"))
            {
                case "spec_target":
                     Q("#spec_target_list").DbRefresh();
                    break;
                case "spec_log":
                    Q("#spec_log_list").DbRefresh();
                    break;
            }
        }

        /// <summary>
        /// 修改货品
        /// </summary>
        [Click("#btn_modify_goods")]
        [Command("#mnu_modify_goods")]
        [DblClickTR("#goods_spec_list")]
        private void OnClickModifyGoods()
        {
            // Opens the goods editor for the row's goods. On OK only this row is reloaded by rec
            // id and rebound, not the whole list.
            Element el = Q("#goods_spec_list>tr:checked");
            if (el == null)
            {
                Alert("请选择要修改的货品");
                return;
            }
            var recId = el.RecId();
            var goodsId = el.GetData("goods_id", 0);
            var p = new GoodsEditParams() { goodsId = goodsId, isNew = false };
            if(this.DoModal<GoodsEditWindow, GoodsEditParams>(null, p) == IDOK){
                Row row = DB.Row("goods.goodsExchange.GoodsSpecExchangeMapping.get", recId);
                el.Bind(row, "rec_id", "goods.goodsExchange.GoodsSpecExchangeMapping.query");
            }
            
        }

        /// <summary>
        /// 修改
        /// </summary>
        [Click("#btn_modify_bind")]
        [Command("#mnu_modify_bind")]
        private void OnClickModifyBind()
        {
            Element el = Q("#goods_spec_list>tr:checked");
            if (el == null)
            {
                Alert("请选择要修改的货品");
                return;
            }
            var recId = el.RecId();
            var sourceSpecId = el.GetData("spec_id", 0);
            // A row without target_spec_id passes 0 as the target.
            var targetSpecId = el.GetData("target_spec_id", 0);
            ExchangeSpecEditParams p = new ExchangeSpecEditParams() { RecId = recId, SourceSpecId = sourceSpecId, TargetSpecId = targetSpecId};

            if (DoModal<SpecEqualExchangeBindEditWindow, ExchangeSpecEditParams>(null, p) == IDOK)
            {
                Alert("修改成功");
                Q("#goods_spec_list").DbRefresh();
            }
        }

        /// <summary>
        /// 添加
        /// </summary>
        [Click("#btn_add_bind")]
        private void OnClickAddBind()
        {
            // Opens the add dialog with empty ids. The list is refreshed only when the dialog
            // returns OK.
            ExchangeSpecEditParams p = new ExchangeSpecEditParams();
            if (DoModal<SpecEqualExchangeBindAddWindow, ExchangeSpecEditParams>(null, p) == IDOK)
            {
                Alert("保存成功");
                Q("#goods_spec_list").DbRefresh();
            }
        }

        /// <summary>
        /// 删除平台映射
        /// </summary>
        [Click("#btn_del")]
        [Command("#mnu_delete_bind")]
        private void OnClickDel()
        {
            List<int> ids = Q("#goods_spec_list").SelectedRowsId();
            // Uses the "modify goods" prompt even though this is the delete action.
            if (ids==null || ids.Count <= 0)
            {
                Alert("请选择要修改的货品");
                return;
            }

            // Caps one delete at 50 relations, so selecting 51 is refused before the confirm.
            if (ids.Count > 50)
            {
                Alert("每次最多批量删除50个单品关系");
                return;
            }

            if (!Confirm("确定要删除所选映射吗?"))
                return;

            // The relations are deleted, the list is refreshed, and then both tab grids are
            // attached again as in OnLoad.
            DB.Call("goods.goodsExchange.GoodsSpecExchangeMapping.deleteRelation", ids);
            Q("#goods_spec_list").DbRefresh();
            this.BindAttach(new Dictionary<string, string>()
            {
                { "#spec_target_list", "goods.goodsExchange.GoodsSpecExchangeMapping.getToSpecAdapter"},
                { "#spec_log_list", "goods.GoodsLog.get"}
            });
        }
    }
}
