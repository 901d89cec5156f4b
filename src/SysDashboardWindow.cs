/*
 * Shows a dashboard page in an embedded web control, passing a start date fourteen days before
 * now, and gives the page a callback object that asks MainWindow to open NotificationManageWindow.
 */
using System;
using Htmlayout;
using LorreZo.Model;
using System.Collections.Generic;
using CommonUtil;

namespace LorreZo.Control
{
	[Htmlayout.WindowAttribute(View="statistic/sta_schedules/dashboard.html", Title="仪表盘", Style=(Htmlayout.Style)1342242816u, Width=1024, Height=768)]
	internal class SysDashboardWindow : BaseWindow<object>
	{
		protected override void OnLoad()
		{
			Dictionary<string, object> dictionary = new Dictionary<string, object>();
			DateTime now = DateTime.Now;
			// Only the date part is sent; the yyyy-MM-dd format drops the time of day.
			DateTime t = now.AddDays(-14.0);
			dictionary.Add("start_date", t.ToString("yyyy-MM-dd"));
			((dynamic)this.AxCtrl("#web1")).Navigate(ControlUtils.GetInternalUrl("/stat/dashboard/show", dictionary, true));
		}

		/// <summary>
		/// The returned object is what the embedded page can call.
		/// </summary>
		protected override object GetExternal()
		{
			return new TestObj(delegate
			{
				Window.FromName("MainWindow").Xcall("Open", new object[]
				{
					"NotificationManageWindow"
				});
			});
		}
	}
}
