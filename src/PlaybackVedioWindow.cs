/*
 * Declares a playback window loaded from its HTML view. It takes an int argument and does no work
 * on load.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "setting/video/haik_playback_vedio.html", Title = "回放视频", Style = Style.WS_THICKFRAME, Width = 700, Height = 350, ExStyle = ExStyle.WS_EX_TOPMOST)]
    class PlaybackVedioWindow : BaseWindow<int>
    {
        public PlaybackVedioWindow()
        {
        }

        protected override void OnLoad()
        {
        }
    }
}
