/*
 * Shows the about page, fills #version with the session's version on load, and hands the website
 * address to Utils.ShellExec when #website_url is clicked.
 */
using LorreZo.Service;
using CommonUtil;
using System.IO.Compression;
using Htmlayout;
using LorreZo.Model;
using EH = LorreZo.Control.ElementExtension;

namespace LorreZo.Control
{
    [Window(
        View = "help/about.html",
        Title = "",
        Style = Style.WS_BORDER | Style.WS_VISIBLE,
        Width = 848,
        Height = 436)]
    class AboutWindow : BaseWindow<object>
    {
        public AboutWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            Q("#version").SetValue(Session.GetVersion());
            
        }

        [Click("#website_url")]
        void OnClickUrl()
        {
            Utils.ShellExec("https://www.vendor.example");
        }



    }
}
