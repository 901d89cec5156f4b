/*
 * Shows combo suites that are flagged deleted and lets the user inspect, restore or strip them.
 * The search adds deleted=true to the filter-bar query and pages the results into the suite list.
 * Checking a row, or switching bottom tabs, binds only the active tab for that suite's id. Restore
 * and the class/brand clear actions work on the selected rows and then re-run the bound list
 * query.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "goods/goods_suite/goods_suite_deleted.html",
      Title = "组合装回收站",
      Style = Style.WS_TABSTOP,
      Width = 1024, Height = 768)]
    class GoodsSuiteDeleteWindow : BaseWindow<bool>
    {
        protected override void OnLoad()
        {
            // Searches before maximizing, so the list is filled when the window first shows.
            OnClickSearch();
            this.Maximize();
        }

        protected override void OnUnload()
        {

        }

        //【查询】--------------------------------
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var form = this.ToQueryParam(".flat_bar");
            // Overrides any filter-bar field of the same name, so this window only lists deleted
            // suites.
            form["deleted"] = true;
            Q("#goods_suite_list").DbPageBind("goods.Suite.query", form);
        }

        [ClickTR("#goods_suite_list")]
        private void OnClickSuiteList()
        {
            Element el = Q("#goods_suite_list>tr:checked");
            // Nothing is bound until a row is checked.
            if (el == null) return;
            this.BindTab("#bottom_tabs", OnBindTab, el.RecId());
        }

        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Expanding a different tab re-binds it for the currently checked suite, because
            // BindTab only fills the active tab.
            OnClickSuiteList();
        }

        private void OnBindTab(string name, Element el, int suiteId)
        {
            switch (name)
            {
                case "goods_spec":
                    // Detail stock uses the warehouse saved in local config, or an empty string
                    // when none is saved.
                    var warehouse_id = LDB.Cfg.Get("goods_suite_warehouse", string.Empty);
                    Q("#goods_spec_list").DbBind("goods.Suite.getDetailStock", warehouse_id, suiteId);
                    break;
                case "api_goods":
                    Q("#api_goods_list").DbBind("goods.ApiGoods.getBySysId", 2, suiteId);
                    break;
                case "suite_log":
                    Q("#suite_log_list").DbBind("goods.GoodsLog.get", 2, suiteId, 0);
                    break;
            }
        }

        [Click("#btn_restore")]
        [Command("#mnu_restore")]
        private void OnRestoreGoods()
        {
            List<int> ids = Q("#goods_suite_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择货品");
                return;
            }

            if (!Confirm("确定恢复该组合装？"))
                return;

            try
            {
                DB.Exec("goods.Suite.restore", ids);
            }
            catch (DbException ex)
            {
                // Unique-key violations are shown as readable messages keyed by constraint name.
                // On any database error the method returns before the lists are touched.
                ShowException(ex, new Dictionary<string, string>{
                    { "UX_goods_suite_no", "商家编码已被占用" },
                    { "UK_goods_merchant_no", "商家编码已被占用" },
                    { "UK_goods_barcode", "条码已被占用" }});
                return;
            }

            // Empties the three detail lists so they don't keep showing the previous selection's
            // data, then re-runs the list query.
            Q("#goods_spec_list").ListViewClear();
            Q("#api_goods_list").ListViewClear();
            Q("#suite_log_list").ListViewClear();
            Q("#goods_suite_list").DbRefresh();
        }

        [UpdatePopupUI("#goods_suite_ctx_menu")]
        private void OnMenuPopup(Element e)
        {
            Q("#mnu_refresh").SetState(ElementState.STATE_DISABLED, 0);
        }

        /// <summary>
        /// 清除组合装分类
        /// </summary>
        [Click("#btn_reset")]
        private void OnClearSuiteClass()
        {
            OnClearSuiteInfo(0);
        }

        /// <summary>
        /// 清除组合装品牌
        /// </summary>
        [Click("#btn_movedown")]
        private void OnClearSuiteBrand()
        {
            OnClearSuiteInfo(1);
        }

        /// <summary>
        /// 清除组合装分类和品牌
        /// </summary>
        [Click("#btn_revoke")]
        private void OnClearSuiteClassAndBrand()
        {
            OnClearSuiteInfo(2);
        }

        /// <summary>
        /// type 0：清除分类；1：清除品牌；2：清除分类和品牌
        /// </summary>
        private void OnClearSuiteInfo(int type)
        {
            // Rejects both a null and an empty selection.
            List<int> ids = Q("#goods_suite_list").SelectedRowsId(false);
            if (ids == null || ids.Count == 0)
            {
                Alert("请选择货品");
                return;
            }
            // The completion alert is shown once the call returns, whatever the call returned.
            DB.Call("goods.Suite.clearGoodsClassAndBrand", ids, type);
            Alert("清除完毕");
            Q("#goods_suite_list").DbRefresh();
        }
    }
}
