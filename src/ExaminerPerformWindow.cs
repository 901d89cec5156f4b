/*
 * Shows examiner performance. The warehouse multi-select is restored from the comma-separated
 * setting "examiner_performance_warehouse_ids" and written back each time the selection changes. A
 * search picks one of four statements, based on the by-date flag and whether the parameters
 * contain shop_id. Without shop_id, the search also puts a question-mark icon and an explanatory
 * tooltip on the strategy total score header.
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
    [Window(
        Title = "验货员绩效",
        View = "statistic/sta_performance/examiner_performance.html",
        Style = Style.WS_CAPTION | Style.WS_BORDER | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 960, Height = 640)]
    class ExaminerPerformWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            //日期初始化
            DateTime now = Session.Now;
            string set_time = now.ToString("yyyy-MM-dd");
            Q("#examine_from").SetValue(set_time, true).SetAttr("defval", set_time, true);
            Q("#examine_end").SetValue(set_time, true).SetAttr("defval", set_time, true);

            //仓库ids
            string warehouse_Ids = LDB.Cfg.Get("examiner_performance_warehouse_ids", string.Empty);
            // A stored "3,5" becomes the list ["3", "5"]. An empty setting becomes a one-element
            // list holding an empty string.
            List<string> selecetedWarehouseIds = new List<string>(warehouse_Ids.Split(','));
            Q("#sel_warehouse").SetValue(selecetedWarehouseIds);

            Window.SetTimeout(() => {
                OnClickSearch();
            }, 10);
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            bool chkByDate = (bool)Q("#chk_by_date").Value;
            //查询条件
            var initParma = this.ToQueryParam();
            //查询数据
            using (var protect = DB.Protect(true, 180000))
            {
                // Example: by-date unchecked with shop_id present selects
                // staExaminerPerformByShopIds. Checked with no shop_id selects
                // staExaminerPerformByDate.
                if (!chkByDate)
                {
                    if (initParma.ContainsKey("shop_id"))
                        Q("#examiner_perform_list").DbBind("statistic.PerformStatistic.staExaminerPerformByShopIds", initParma);
                    else
                        Q("#examiner_perform_list").DbBind("statistic.PerformStatistic.staExaminerPerform", initParma);
                }
                else
                {
                    if (initParma.ContainsKey("shop_id"))
                        Q("#examiner_perform_list").DbBind("statistic.PerformStatistic.staExaminerPerformByDateAndShopIds", initParma);
                    else
                        Q("#examiner_perform_list").DbBind("statistic.PerformStatistic.staExaminerPerformByDate", initParma);
                }

                // Only lists bound without shop_id get the header decoration. It runs after DbBind
                // so the selector finds the header cell whose hf is strategy_total_score in the
                // list just bound.
                if(!initParma.ContainsKey("shop_id"))
                {
                    Element element = Q("#examiner_perform_list > tr[class='header'] > td[hf='strategy_total_score']");
                    Element image = new Element("img", string.Empty);
                    image.SetAttr("src", "/theme/question_mask.png", true);
                    image.SetAttr("style", "width: 1.05em; float:left; ", true);
                    // Inserting at index 0 puts the icon before the header text, and the title
                    // attribute supplies the hover text.
                    element.Insert(image, 0, true);
                    element.SetAttr("title", "策略汇总积分=单据积分+阶梯积分", true);
                }
            }
        }

        [SelectChanged("#sel_warehouse")]
        void OnWarehouseChanged()
        {
            IDictionary<string, object> qry_params = this.ToQueryParam();
            // The warehouse_id parameter is saved as a string, and an absent key saves an empty
            // string. Changing the selection only saves it; the search is not re-run.
            string warehouse_ids = qry_params.GetValue("warehouse_id", string.Empty).ToString();
            LDB.Cfg.Set("examiner_performance_warehouse_ids", warehouse_ids);
        }
    }
}
