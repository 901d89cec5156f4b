/*
 * Shows the stock-exchange rules in a paged list filtered by the .flat_bar inputs. Selecting a
 * rule binds its detail rows and log into the bottom tabs. Adding or modifying opens
 * GoodsStockExchangeEditWindow and rebinds the list when the editor returns IDOK. Delete removes
 * the selected rules through the database, then drops their rows from the list. A second search
 * adds merchant codes imported from an Excel column.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View="goods/goods_exchange/goods_stock_exchange_query.html", Title="根据库存换货货品", Width=970, Height=600)]
    class GoodsStockExchangeWindow: BaseWindow<object>
    {

        protected ErrorListWindow errorWin;

        public GoodsStockExchangeWindow():base()
        {
        }

        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string>() {{ "#goods_rule_list", "goods.goodsExchange.GoodsStockExchange.query" },
                                                        { "#goods_detail_list", "goods.goodsExchange.GoodsStockExchange.getExchangeDetailList" },
                                                         { "#goods_log_list", "goods.goodsExchange.GoodsStockExchange.getGoodsLog" },
            });
            // Loads the first page as soon as the window opens.
            OnClickSearch();   
        }

        protected override void OnUnload()
        {
            if(errorWin != null)
                errorWin.EndDialog(1);
        }

        //点击列表信息，查看子列表
        [ClickTR("#goods_rule_list")]
        [Expanded("#bottom_tabs")]
        void OnSelectOrder()
        {
            var el = Q("#goods_rule_list > tr:checked");
            if(el == null) return;
            // BindTab hands OnBindTab the tab name and the selected rule's rec id.
            this.BindTab("#bottom_tabs", OnBindTab, el.RecId());
        }

        void OnBindTab(string name, Element el, int recId)
        {
            // Only the goods_detail and goods_log tabs bind data; any other tab name is ignored.
            switch(name)
            {
                case "goods_detail":
                    el.Q("#goods_detail_list").DbBind("goods.goodsExchange.GoodsStockExchange.getExchangeDetailList", new object[] { recId });
                    break;
                 case "goods_log":
                    el.Q("#goods_log_list").DbBind("goods.goodsExchange.GoodsStockExchange.getGoodsLog", new object[] { recId });
                    break;
            }
        }

        [DblClickTR("#goods_rule_list")]
        void OnDbGoodsRemark()
        {
            OnUpdateRule();
        }

        //新建策略
        [Htmlayout.Click("#btn_add")]
        void OnAddRule()
        {
            DB.Call("goods.goodsExchange.GoodsStockExchange.checkRuleMaxCount");
            // Opened without an id, so the editor starts as a new rule.
            if(DoModal<GoodsStockExchangeEditWindow, int>()  == IDOK)
                Q("#goods_rule_list").DbRefresh();
        }

        [Command("#mnu_modify")]
        [Htmlayout.Click("#btn_modify")]
        void OnUpdateRule()
        {
            // With no selected row the user is told and no editor opens.
            if(Q("#goods_rule_list").SelectedRow()  == null)
            {
                Alert("请选择要修改的记录");
                return;
            }
            int ruleId = Q("#goods_rule_list").SelectedRow().RecId();
            // The rule id becomes the editor's args, which puts it in modify mode.
            if(DoModal<GoodsStockExchangeEditWindow, int>(null, ruleId) == IDOK)
                Q("#goods_rule_list").DbRefresh();
        }

        [Command("#mnu_del")]
        [Htmlayout.Click("#btn_del")]
        void OnDeleteRule()
        {
            var list = Q("#goods_rule_list");
            var idList = list.SelectedRowsId();
            if(idList.Count <= 0)
            {
                Alert("请选择要删除的记录");
                return;
            }

            if(!Confirm("确定删除选中的策略吗？"))
                return;

            // All selected ids go to one delete call; if it throws, no row leaves the list.
            DB.Exec("goods.goodsExchange.GoodsStockExchange.delete", new object[]{idList});
            foreach(var recId in idList)
            {
                // Each deleted rule's row is found by its rec_id attribute and removed, and the
                // list is redrawn once afterwards.
                list.Q(string.Format(":root > tr[rec_id={0}]", recId)).Destroy(false, true);
            }
            list.Update(true);
        }

        //查询
        [Htmlayout.Click("#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> qp = this.ToQueryParam(".flat_bar");
            Q("#goods_rule_list").DbPageBind("goods.goodsExchange.GoodsStockExchange.query", new object[]{qp});
        }

        //按规格商家编码查询
        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            // Filter values are read before the import dialog opens, so later edits to the bar are
            // not used.
            var qp = this.ToQueryParam(".flat_bar");
            var p = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount =  39
            };
            if(DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, p) == IDOK)
            {
                // The query gets the imported codes as a second argument next to the usual
                // filters.
                Q("#goods_rule_list").DbPageBind("goods.goodsExchange.GoodsStockExchange.query", new object[]{qp, p.ColumnData});
            }    
        }
    
    }
}
