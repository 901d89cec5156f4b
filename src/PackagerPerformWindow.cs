/*
 * Shows packager performance. The warehouse multi-select is persisted under
 * "packager_performance_warehouse_ids", and each search picks one of four statements based on the
 * by-date flag and the presence of shop_id. After binding, question-mark icons and tooltips are
 * added to the package count and weight header cells. The strategy total score header gets them
 * too when there is no shop filter.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using System.Windows.Forms;
using System.Collections.Generic;

namespace LorreZo.Control
{
    /// <summary>
    /// Only caption and system menu styles are set, so this window has no sizing frame or minimize
    /// and maximize boxes.
    /// </summary>
    [Window(Title = "打包员绩效", View = "statistic/sta_performance/packager_performance.html",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU,
        Width = 960, Height = 640)]
    class PackagerPerformWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            string now = Session.Now.ToString("yyyy-MM-dd");
            Q("#package_from").SetValue(now, true).SetAttr("defval", now, true);
            Q("#package_end").SetValue(now, true).SetAttr("defval", now, true);

            //仓库ids
            string warehouse_Ids = LDB.Cfg.Get("packager_performance_warehouse_ids", string.Empty);
            // A stored "1,4" becomes ["1", "4"]. An empty setting becomes [""].
            List<string> selecetedWarehouseIds = new List<string>(warehouse_Ids.Split(','));
            Q("#sel_warehouse").SetValue(selecetedWarehouseIds);

            Window.SetTimeout(() =>
            {
                OnClickSearch();
            }, 10);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            bool packageByDate = (bool)Q("#chk_by_date").Value;
            //查询条件
            var initParma = this.ToQueryParam();
            //查询数据
            using (var protect = DB.Protect(true, 180000))
            {
                // Example: by-date checked with shop_id present selects
                // packagePerformByDateAndShopIds. Unchecked with no shop_id selects
                // packagePerform.
                if (!packageByDate)
                {
                    if (initParma.ContainsKey("shop_id"))
                        Q("#packager_perform_list").DbBind("statistic.PerformStatistic.packagePerformByShopIds", initParma);
                    else
                        Q("#packager_perform_list").DbBind("statistic.PerformStatistic.packagePerform", initParma);
                }
                else
                {
                    if (initParma.ContainsKey("shop_id"))
                        Q("#packager_perform_list").DbBind("statistic.PerformStatistic.packagePerformByDateAndShopIds", initParma);
                    else
                        Q("#packager_perform_list").DbBind("statistic.PerformStatistic.packagePerformByDate", initParma);
                }

                // These header cells are looked up by their hf attribute after DbBind, so they
                // belong to the list just bound.
                Element element_0 = Q("#packager_perform_list > tr[class='header'] > td[hf='package_count']");
                Element element_1 = Q("#packager_perform_list > tr[class='header'] > td[hf='refund_package_count']");
                Element element_2 = Q("#packager_perform_list > tr[class='header'] > td[hf='total_weight']");
                Element element_3 = Q("#packager_perform_list > tr[class='header'] > td[hf='refund_weight']");

                // A single img element is built here and then passed to every Insert call below.
                Element image = new Element("img", string.Empty);
                image.SetAttr("src", "/theme/question_mask.png", true);
                image.SetAttr("style", "width: 1.05em; float:left; ", true);

                // The strategy total score header is decorated only when the parameters lack
                // shop_id, which matches the statements chosen without a shop filter.
                if (!initParma.ContainsKey("shop_id"))
                {
                    Element element = Q("#packager_perform_list > tr[class='header'] > td[hf='strategy_total_score']");
                    element.Insert(image, 0, true);
                    element.SetAttr("title", "策略汇总积分=单据积分+阶梯积分", true);
                }
                element_0.Insert(image, 0, true);
                element_2.Insert(image, 0, true);
                element_1.Insert(image, 0, true);
                element_3.Insert(image, 0, true);
                // The title attributes supply hover text explaining that the counts and weights
                // include packages whose logistics changed after shipping, and that those are also
                // recorded separately.
                element_0.SetAttr("title", "有效包裹数+发货后物流变更包裹数", true);
                element_1.SetAttr("title", "发货后物流变更的物流单，单独记录。", true);
                element_2.SetAttr("title", "有效包裹重量+发货后物流变更包裹数量", true);
                element_3.SetAttr("title", "发货后物流变更的物流单，单独记录。", true);
            }
        }

        [SelectChanged("#sel_warehouse")]
        void OnWarehouseChanged()
        {
            IDictionary<string, object> qry_params = this.ToQueryParam();
            string warehouse_ids = qry_params.GetValue("warehouse_id", string.Empty).ToString();
            // The warehouse_id parameter is saved as a string, or as an empty string when it is
            // absent. The search is not re-run.
            LDB.Cfg.Set("packager_performance_warehouse_ids", warehouse_ids);
        }
    }
}
