/*
 * Shows combo-suite stock and cost statistics that the server gathers asynchronously, grouped
 * either by suite (type 1) or by suite spec (type 2). The chosen grouping is kept in local config,
 * and changeType adjusts the view to it. Each grouping has a header row from #gather_model, moved
 * into the result grid with its matching row template and query. The analyse button starts the
 * server-side gathering through SuiteStaWindow and stores a per-user status message. A search runs
 * automatically only when such a message already exists.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(
    Title = "组合装库存与成本价查询",
    Width = 900, Height = 700,
    View = "goods/goods_suite/stock_and_price_search.html",
    Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZE | Style.WS_MAXIMIZEBOX)]
    public class StockAndPriceSearchWindow : BaseWindow<bool>
    {
        /// <summary>
        /// 1 groups by suite and 2 groups by suite spec. changeType resets any other value to 1.
        /// </summary>
        private int type;
        /// <summary>
        /// Header rows for each grouping, taken once from #gather_model on load and moved between
        /// that container and the grid.
        /// </summary>
        private Element bySuite;
        private Element bySuiteSpec;
        private bool isMultiWarehouse = true;

        protected override void OnLoad()
        {
            Q("#btn_analyse").SetAttr("title", "此为异步统计，查看数据时需先点击开始统计，统计完成点击搜索即可进行数据查询。");
            type = LDB.Cfg.Get("stock_and_price_search_type", 1);
            changeType();
            // The per-user key holds the message stored by the last started gathering. Null means
            // nothing was ever started, so no search is run.
            var lastSta = DB.Call("setting.SysSetting.get", "sta_suite_gather_query_message_" + Service.Session.UID());
            Q("#span_sta_time").SetValue(lastSta);
            bySuite = Q("#gather_model > tr[mode='by_suite']");
            bySuiteSpec = Q("#gather_model > tr[mode='by_suite_spec']");
            switch (type)
            {
                case 1:
                    Q("#suite_gather").SetAttr("row_template", "#gather_by_suite > tr");
                    Q("#suite_gather").Append(bySuite);
                    Q("#suite_gather").Xcall("attach", "goods.Suite.getSuiteStaInfoBySuite");
                    break;
                case 2:
                    Q("#suite_gather").SetAttr("row_template", "#gather_by_suite_spec > tr");
                    Q("#suite_gather").Append(bySuiteSpec);
                    Q("#suite_gather").Xcall("attach", "goods.Suite.getSuiteStaInfoBySpec");
                    break;
                default:
                    Q("#suite_gather").SetAttr("row_template", "#gather_by_suite > tr");
                    Q("#suite_gather").Append(bySuite);
                    Q("#suite_gather").Xcall("attach", "goods.Suite.getSuiteStaInfoBySuite");
                    break;
            }
            if (lastSta != null)
                OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var form = Q(".flat_bar").ToQueryParam();
            // Moves both header rows back into #gather_model before the grid is cleared, so Clear
            // can't discard them and they can be reused.
            Q("#gather_model").Append(bySuite);
            Q("#gather_model").Append(bySuiteSpec);
            Q("#suite_gather").Clear();
            switch (type)
            {
                case 1:
                    Q("#suite_gather").SetAttr("row_template", "#gather_by_suite > tr");
                    Q("#suite_gather").Append(bySuite);
                    Q("#suite_gather").DbPageBind("goods.Suite.getSuiteStaInfoBySuite", form);
                    break;
                case 2:
                    Q("#suite_gather").SetAttr("row_template", "#gather_by_suite_spec > tr");
                    Q("#suite_gather").Append(bySuiteSpec);
                    Q("#suite_gather").DbPageBind("goods.Suite.getSuiteStaInfoBySpec", form);
                    break;
                default:
                    Q("#suite_gather").SetAttr("row_template", "#gather_by_suite > tr");
                    Q("#suite_gather").Append(bySuite);
                    Q("#suite_gather").DbPageBind("goods.Suite.getSuiteStaInfoBySuite", form);
                    break;
            }
        }

        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            type = e.AttrInt("mode");
            // The clicked mode is saved to config before changeType checks it.
            LDB.Cfg["stock_and_price_search_type"] = type;
            changeType();
            var lastSta = DB.Call("setting.SysSetting.get", "sta_suite_gather_query_message_" + Service.Session.UID());
            if (lastSta != null)
                OnClickSearch();
        }

        /// <summary>
        /// 修改查询方式
        /// </summary>
        private void changeType()
        {
            Element btnChangeType = Q("#btn_query_type");
            switch (type)
            {
                case 1:
                    btnChangeType.SetText("组合装维度");
                    // Grouping by suite marks the spec columns deleted and tags the grid. Type 2
                    // removes those attributes again.
                    Q("#suite_spec1").SetAttr("deleted", string.Empty);
                    Q("#suite_spec2").SetAttr("deleted", string.Empty);
                    Q("#suite_gather").SetAttr("suite", string.Empty);
                    break;
                case 2:
                    btnChangeType.SetText("组合装单品维度");
                    Q("#suite_spec1").RemoveAttr("deleted");
                    Q("#suite_spec2").RemoveAttr("deleted");
                    Q("#suite_gather").RemoveAttr("suite");
                    break;
                default:
                    // An unknown stored type falls back to 1, but only the button text is updated
                    // here.
                    type = 1;
                    btnChangeType.SetText("组合装维度");
                    break;
            }
        }

        [Click("#btn_analyse")]
        private void OnClickCollect()
        {
            if (isMultiWarehouse)
            {
                var param = new SuiteStaParams();
                this.DoModal<SuiteStaWindow, SuiteStaParams>(null, param);
                // Only SuiteStaWindow's save sets status to 1. Cancel also ends that dialog with
                // 1, so status, not the return code, decides whether gathering starts.
                if (param.status == 1)
                {
                    string result = "连接超时";
                    result = (string)DB.Call("goods.Suite.startSuiteSta", param);
                    // The server answers "ok" when gathering has started. Any other string is
                    // shown to the user as the error.
                    if (result == "ok")
                    {
                        // Stores the message under the same per-user key that OnLoad and
                        // OnClickQueryMode read, which enables their automatic search.
                        DB.Call("setting.SysSetting.set", "sta_suite_gather_query_message_" + Service.Session.UID(), param.msg, "suite_gather");
                        Alert("服务器已开始数据统计，此操作较为耗时，请注意消息提示！");
                    }
                    else
                    {
                        Alert(result);
                    }
                }
            }
            else
            {
                var param = new SuiteStaParams();
                var now = Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Builds the same "time   warehouse: name" message as SuiteStaWindow, but from the
                // params' default warehouseId.
                var wareName = (string)DB.Call("goods.Suite.getStaWarehouseById", param.warehouseId);
                param.msg = now + "   仓库：" + wareName;
                string result = "连接超时";
                result = (string)DB.Call("goods.Suite.startSuiteSta", param);
                if (result == "ok")
                {
                    DB.Call("setting.SysSetting.set", "sta_suite_gather_query_message_" + Service.Session.UID(), param.msg, "suite_gather");
                    Alert("服务器已开始数据统计，此操作较为耗时，请注意消息提示！");
                }
                else
                {
                    Alert(result);
                }
            }
        }
    }

    /// <summary>
    /// Carries the chosen warehouse and the status message between SuiteStaWindow and the caller.
    /// </summary>
    class SuiteStaParams
    {
        public string msg;
        /// <summary>
        /// Stays 0 unless the dialog is saved.
        /// </summary>
        public int status = 0;
        public int warehouseId = -1;
    }

    [Window(
    Title = "选择统计方式",
    Width = 460, Height = 300,
    View = "goods/goods_suite/stock_and_price_sta.html",
    Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN)]
    class SuiteStaWindow : BaseWindow<SuiteStaParams>
    {

        protected override void OnLoad()
        {

        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            var now = Session.Now.ToString("yyyy-MM-dd HH:mm:ss");
            args.status = 1;
            // The cast throws unless the widget's value is a boxed int.
            args.warehouseId = (int)Q("widget[qp='warehouse_id']").GetValue();
            var wareName = (string)DB.Call("goods.Suite.getStaWarehouseById", args.warehouseId);
            // The message looks like "2024-01-05 09:30:00   仓库：name", a time in yyyy-MM-dd
            // HH:mm:ss followed by the warehouse name.
            args.msg = now + "   仓库：" + wareName;
            EndDialog(1);
        }

        [Click("#btn_cancle")]
        private void OnClickCancle()
        {
            EndDialog(1);
        }
    }
}
