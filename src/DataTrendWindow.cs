/*
 * Declares two windows, data trend and data tracking, only through their window attributes, which
 * give each a view page, a title, minimize and maximize buttons and a 1024 by 768 size. Neither
 * window runs any code of its own when it loads.
 */
using System.Windows.Forms;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using System.Web;
using LorreZo.Service;
using CommonUtil;
using System.Diagnostics.Contracts;
using System.Linq.Expressions;
using fastJSON;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "setting/safety/data_trend.html", Title = "数据动向", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class DataTrendWindow : BaseWindow<object>
    {
        /// <summary>
        /// The load override is empty, so this window binds nothing beyond what its page holds.
        /// </summary>
        protected override void OnLoad()
        {

        }
    }

    [Htmlayout.Window(View = "setting/safety/data_track.html", Title = "数据跟踪", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class DataTrackWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {

        }
    }
}
