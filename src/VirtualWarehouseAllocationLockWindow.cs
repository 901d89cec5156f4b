/*
 * Shows a paged query of virtual warehouse allocation lock records. On load it sets the
 * creation-time range to the current month so far and attaches #rule_list to the lock query. The
 * search button reruns that query with the form's parameters and drops any bound left at the
 * all-zero date.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using LorreZo;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/virtual_warehouse_allocation_lock.html",
        Title = "虚拟仓库存分配查询",
        Style = Htmlayout.Style.WS_CHILD | Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN,
        Width = 900, Height = 600)]
    class VirtualWarehouseAllocationLockWindow : BaseWindow<object>
    {
        public VirtualWarehouseAllocationLockWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            var now = Session.Now;
            // 默认起始时间为当月第一天
            var from = now.AddDays(1 - now.Day).ToString("yyyy-MM-dd 00:00:00");
            Q("#ct_from").SetValue(from, true).SetValue(from, true);
            var to = now.ToString("yyyy-MM-dd 23:59:59");
            Q("#ct_to").SetValue(to, true).SetValue(to, true);
            Q("#rule_list").Xcall("attach", "setting.strategy.VirtualWarehouse.stockQueryAllocationLock");
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            var qp = this.ToQueryParam();
            Q("#purchase_id").DbRefresh();
            Q("#rule_no").DbRefresh();
            // An all-zero timestamp marks an empty date field; removing the key means the query
            // gets no value for that side of the range.
            if (Equals(qp["ct_from"], "0000-00-00 00:00:00"))
            {
                qp.Remove("ct_from");
            }
            if (Equals(qp["ct_to"], "0000-00-00 00:00:00"))
            {
                qp.Remove("ct_to");
            }
            Q("#rule_list").DbPageBind("setting.strategy.VirtualWarehouse.stockQueryAllocationLock",qp);
        }
    }
}
