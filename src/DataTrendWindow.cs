using System.Windows.Forms;
using Ivony.Html;
using Ivony.Html.Parser;
using Ivony.Html.Web;
using Htmlayout;
using LorreZo;
using LorreZo.Control.Window;
using LorreZo.Model;
using Microsoft.KingdeeOpenApi.SDK.Common;
using LorreZo.Utils;
using LorreZo.Service.Models;
using System.Web;
using LorreZo.Service;
using CommonUtil;
using LorreZo.Service.Api;
using System.Diagnostics.Contracts;
using System.Linq.Expressions;
using fastJSON;

namespace LorreZo.Control
{
    /// <summary>
    /// View-only window; all content comes from the HTML page, so there is nothing to load here.
    /// </summary>
    [Htmlayout.Window(View = "setting/safety/data_trend.html", Title = "数据动向", Style = Style.WINDOW_SYSTEM_WINDOW | Style.WINDOW_ENABLE_DEBUG | Style.WINDOW_CAN_MAXIMIZE | Style.WINDOW_CAN_MINIMIZE | Style.WINDOW_CENTER_TO_SCREEN, Width = 1024, Height = 768)]
    class DataTrendWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {

        }
    }

    /// <summary>
    /// Same as the trend window: the page drives itself and OnLoad has no work.
    /// </summary>
    [Htmlayout.Window(View = "setting/safety/data_track.html", Title = "数据跟踪", Style = Style.WINDOW_SYSTEM_WINDOW | Style.WINDOW_ENABLE_DEBUG | Style.WINDOW_CAN_MAXIMIZE | Style.WINDOW_CAN_MINIMIZE | Style.WINDOW_CENTER_TO_SCREEN, Width = 1024, Height = 768)]
    class DataTrackWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {

        }
    }
}
