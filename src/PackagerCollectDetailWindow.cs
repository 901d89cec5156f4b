/*
 * Shows the packager summary window, filling the packager list with paged results from a database
 * query that receives the window's dictionary arguments unchanged.
 */
using System.Collections.Generic;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// 打包员信息汇总
    /// </summary>
    [WindowAttribute(View = "statistic/sta_send/packager_collect_detail.html",
    Title = "打包员信息汇总",
    Style = (Htmlayout.Style)0x10010000u,
    Width = 960, Height = 640)]
    class PackagerCollectDetailWindow : BaseWindow<Dictionary<string, object>>
    {
        public PackagerCollectDetailWindow() { }
        protected override void OnLoad()
        {
            // The dictionary passed in when the window opens is handed straight to the paged query
            // as its parameters.
            Q("#packager_list").DbPageBind("statistic.GoodsSendStatistic.packagerDetailCollect", args);
        }
    }
}
