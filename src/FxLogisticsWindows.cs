/*
 * Two distributor logistics windows. FXLogisticsMgrWindow requires bit 1 of FxUtils.roleMask and
 * pages logistics orders between two dates that start at today. It computes totals only on demand:
 * each search hides the totals and keeps its parameters, so a later click on #total_click requests
 * totals for the same filter. FxLogisticsRelationWindow requires a distributor nick number and
 * lists the mapping from logistics codes to logistics types. It can download mappings from the
 * service, and it saves the whole list after checking that every type is set and used once.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using LorreZo.Service;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{

    [Window(View = "fenxiao/provider/finance/fx_logistics_mgr.html", Title = "分销物流单管理", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 540, Height = 320)]
    class FXLogisticsMgrWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Parameters of the latest search, which OnClickTotal reuses so the totals match the rows
        /// shown.
        /// </summary>
        private Dictionary<string, object> queryParams;
        protected override void OnLoad()
        {
            FxUtils.loadRoleMask();
            if ((FxUtils.roleMask & 1) == 0)
            {
                throw new AlertException("未开通供销商模块");
            }

            DateTime nowTime = Session.Now;
            string startDateStr = nowTime.ToString("yyyy-MM-dd");
            // Both date fields start at the session's current date, and the same string is also
            // stored in defval.
            Q("#start_date").SetValue(startDateStr).SetAttr("defval", startDateStr);
            string endDateStr = nowTime.ToString("yyyy-MM-dd");
            Q("#end_date").SetValue(endDateStr).SetAttr("defval", endDateStr);
            Q("#logistics_list").Xcall("attach", "finance.settle.Logistics.queryFxLogistics");
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            queryParams = Q(".flat_bar").ToQueryParam();
            if (queryParams.ContainsKey("fenxiao_nick_name"))
            {
                // The value sent for fenxiao_nick_name comes from the fenxiao_nick_name data on
                // the selector's caption, replacing the collected input.
                queryParams["fenxiao_nick_name"] = Q("[qp=fenxiao_nick_name] > caption").GetData("fenxiao_nick_name", string.Empty);
            }
            // Marks the request as a distributor query for the queryFxLogistics service.
            queryParams.Add("is_fenxiao", "1");
            Q("#logistics_list").DbPageBind("finance.settle.Logistics.queryFxLogistics", queryParams);
            // Earlier totals describe the previous filter, so they are cleared and hidden until
            // requested again.
            RefTotal();
        }

        [MouseUp("#total_click")]
        void OnClickTotal()
        {
            Q("#total_click").SetStyleAttr("display", "none");
            Q("#total_info").SetStyleAttr("display", "inline");
            // When the shown count is 0, all six totals are set to the zero amount without a
            // service call.
            if (Q("#total_count").IntegerValue == 0)
            {
                Q("#total_import_postage").SetValue(ModelUtils.ToAmount(0));
                Q("#total_postage").SetValue(ModelUtils.ToAmount(0));
                Q("#total_postage_diff").SetValue(ModelUtils.ToAmount(0));
                Q("#total_import_weight").SetValue(ModelUtils.ToAmount(0));
                Q("#total_weight").SetValue(ModelUtils.ToAmount(0));
                Q("#total_weight_diff").SetValue(ModelUtils.ToAmount(0));
                return;
            }
            // A single service call with the saved search parameters returns all six totals, and
            // each is formatted by ModelUtils.ToAmount.
            var totals = (IDictionary<string, object>)DB.Call("finance.settle.Logistics.queryTotalLogistics", queryParams);
            Q("#total_import_postage").SetValue(ModelUtils.ToAmount(totals["total_import_postage"]));
            Q("#total_postage").SetValue(ModelUtils.ToAmount(totals["total_postage"]));
            Q("#total_postage_diff").SetValue(ModelUtils.ToAmount(totals["total_postage_diff"]));
            Q("#total_import_weight").SetValue(ModelUtils.ToAmount(totals["total_import_weight"]));
            Q("#total_weight").SetValue(ModelUtils.ToAmount(totals["total_weight"]));
            Q("#total_weight_diff").SetValue(ModelUtils.ToAmount(totals["total_weight_diff"]));
        }

        private void RefTotal()
        {
            Q("#total_click").SetStyleAttr("display", "inline");
            Q("#total_info").SetStyleAttr("display", "none");
            Q("#total_import_postage").SetValue(string.Empty);
            Q("#total_postage").SetValue(string.Empty);
            Q("#total_postage_diff").SetValue(string.Empty);
            Q("#total_import_weight").SetValue(string.Empty);
            Q("#total_weight").SetValue(string.Empty);
            Q("#total_weight_diff").SetValue(string.Empty);
        }

    }

    [Window(View = "fenxiao/fx_logistics_relation.html", Title = "分销物流映射", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 540, Height = 320)]
    class FxLogisticsRelationWindow : BaseWindow<Object>
    {

        protected override void OnLoad()
        {
            FxUtils.loadNickNo();
            // An empty nick number aborts loading with an alert.
            if (FxUtils.nickNo.Length == 0)
            {
                throw new AlertException("未填写分销个人资料");
            }
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            Q("#logistics_list").DbBind("fenxiao.logistics.LogisticsRelation.getLogisticsRelation", Q(".flat_bar").ToQueryParam());
        }

        [Click("#btn_down")]
        void OnClickDown()
        {
            if (!Confirm("确定下载分销物流？"))
            {
                return;
            }
            // After the download the list is re-queried so it shows the new mappings.
            DB.Call("fenxiao.logistics.LogisticsRelation.downFxLogistics");
            Alert("下载完成");
            OnClickSearch();
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            List<int> updatedList = new List<int>();
            IEnumerable<Element> rows = Q("#logistics_list").Rows();
            List<Dictionary<string, string>> outList = new List<Dictionary<string, string>>();
            // Every row is checked before anything is saved, and the first problem aborts the
            // whole save, so nothing partial is written. For types 3, 5, 3 the third row stops
            // with the duplicate alert, and a type of 0 is refused as unknown.
            foreach (Element el in rows)
            {
                string logistics_code = el.GetData("logistics_code", string.Empty);
                int logistics_type = el.Q("[field=logistics_type]").IntegerValue;
                if (updatedList.Contains(logistics_type))
                {
                    Alert("物流类别重复指定");
                    return;
                }
                if (logistics_type == 0)
                {
                    Alert("物流类别不能指定为未知");
                    return;
                }
                updatedList.Add(logistics_type);
                Dictionary<string, string> relation = new Dictionary<string, string>();
                relation["logistics_type"] = logistics_type.ToString();
                relation["logistics_code"] = logistics_code;
                outList.Add(relation);
            }
            // All rows go in one call, each entry holding the type as a string and the row's
            // logistics code.
            DB.Call("fenxiao.logistics.LogisticsRelation.update", outList);
            Alert("保存成功!");
        }
    }
}
