/*
 * Provides a single non-modal search window that passes a search type and keyword to a callback
 * from the flow chart window. Show reuses an existing window found by name and re-initialises it;
 * otherwise it creates a new one, whose OnLoad runs Init. Init refuses while searchWindow still
 * holds a name. OnUnload clears that name after sending (0, empty) to the callback, which lets the
 * next Init succeed.
 */
using CommonUtil;
using Htmlayout;
namespace LorreZo.Control
{
    internal class FlowChartSearchParams
    {
        public OnFlowChartSearch onFlowChartSearch;
        public string searchWindowName;
    }

    [Htmlayout.Window(View = "setting/flow_chart_search.html", Title = "流程图搜索", Style = Htmlayout.Style.WS_SYSMENU | Htmlayout.Style.WS_CAPTION, Width = 360, Height = 120)]
    internal class FlowChartSearchWindow : BaseWindow<FlowChartSearchParams>
    {
        private OnFlowChartSearch onFlowChartSearch;
        private string searchWindow = string.Empty;

        public static FlowChartSearchWindow Show(FlowChartWindow owner, string searchWindowName, OnFlowChartSearch flowChartSearch)
        {
            // The lookup by name keeps one instance; if Init refuses, Show returns null and the
            // window is not re-shown.
            FlowChartSearchWindow old = Window.FromName("FlowChartSearchWindow") as FlowChartSearchWindow;
            if (old != null)
            {
                if (!old.Init(searchWindowName, flowChartSearch))
                {
                    return null;
                }
                old.ShowWindow(SW_SHOW);
                return old;
            }
            return owner.MakeWindow<FlowChartSearchWindow, FlowChartSearchParams>(null, new FlowChartSearchParams { searchWindowName = searchWindowName, onFlowChartSearch = flowChartSearch });
        }

        public bool Init(string searchWindowName, OnFlowChartSearch flowChartSearch)
        {
            // A second Init before unload is refused even for the same name, because only OnUnload
            // resets searchWindow.
            if (searchWindow != string.Empty)
            {
                Alert("一次只能搜索一个流程图，请先关闭上一搜索");
                return false;
            }
            searchWindow = searchWindowName;
            onFlowChartSearch = flowChartSearch;
            Element mainWndEl = Window.FromName("MainWindow");
            // Finds the main-window element whose args attribute equals the name, so its text can
            // be added to the title.
            Element targetEl = mainWndEl.Q("[args=" + searchWindow + "]");
            string title = "流程图搜索";
            if (targetEl != null)
            {
                title += "(" + targetEl.Text + ")";
            }
            SetTitle(title);
            return true;
        }
        override protected void OnLoad()
        {
            Init(args.searchWindowName, args.onFlowChartSearch);
        }
        override protected void OnUnload()
        {
            if (onFlowChartSearch != null)
            {
                // Sending type 0 with an empty keyword tells the chart that the search has ended.
                onFlowChartSearch(0, string.Empty);
            }
            searchWindow = string.Empty;
        }

        [Htmlayout.Click("#btn_search")]
        void OnClickSearch()
        {
            int type = Q("#search_type").IntegerValue;
            string keyword = Q("#search_edit").StringValue;
            onFlowChartSearch(type, keyword);
        }

    }
}
