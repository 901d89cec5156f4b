/*
 * Lists smart package recommendations per trade, shows details and logs for the chosen trade in
 * bottom tabs, and saves edited package choices in one batch. A package is picked either by
 * switching one detail row's is_packaged widget or by changing a package_id select, and either way
 * lastChangeUid remembers the edited field. OnApply copies that field's value into the same field
 * of all or only checked rows. Every edited row gets a "changed" attribute, and OnClickSave sends
 * exactly those rows' rec_id and package_id.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    //智能包装推荐
    [WindowAttribute(
        Title = "智能包装推荐",
        View = "sales/trade_package_smart.html",
        Style = Style.WS_OVERLAPPED,
        Width = 960,
        Height = 640
    )]
    class TradePackageSmartWindow : BaseWindow<Object>
    {
        /// <summary>
        /// UID of the last field edited through a switch or package select; OnApply finds the
        /// element by this UID and does nothing if it no longer exists.
        /// </summary>
        private uint lastChangeUid = 0;
        private ErrorListWindow errorWin;

        public TradePackageSmartWindow()
        {

        }

        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string> { 
                { "#trade_package_smart_detail", "sales.TradePackageSmart.details" },
                { "#trade_package_smart_detail_log", "sales.TradePackageSmart.logs" },
            });

            // When this setting is on, only the query is attached so the list is not filled on
            // open; otherwise a search runs at once.
            if (DB.Cfg.Get("sys_not_show_bigdata_onload", false))
            {
                //搜索
                Q("#trade_package_smart_list").Xcall("attach", "sales.TradePackageSmart.query");
            }
            else
            {
                OnClickSearch();
            }
        }

        #region

        protected override void OnUnload()
        {
            if (errorWin != null){
                errorWin.EndDialog(1);
            }
        }

        #endregion

        #region 查询

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            //查询
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // Query parameters come from the [qp] elements inside .flat_bar.
            Q("#trade_package_smart_list").DbPageBind("sales.TradePackageSmart.query", param);

        }

        #endregion

        #region 交互事件

        [GotFocus("#trade_package_smart_list [delay_fill]")]
        [UpdatePopupUI("#trade_package_smart_list [delay_fill]")]
        private void FillDelayPackage(Element e)
        {
            e.FillDelay();
        }


        #endregion

        #region 交互相关

        [ClickTR("#trade_package_smart_list>tr:not(.header)")]
        private void OnClickTrade(Element tr)
        {
            // OnClickBottom passes null when a tab is expanded, so the checked row is used
            // instead.
            if (tr == null)
                tr = Q("#trade_package_smart_list > tr:checked");

            if (tr == null)
                return;

            long tradeId = tr.LongRecId();
            short warehouseId = (short)tr.GetData("warehouse_id", 0);
            string stockoutMd5 = tr.GetData("stockout_md5", string.Empty);

            // The detail tab is keyed by warehouse and stockout md5, the log tab by trade id.
            this.BindTab("#bottom_tabs", new Action<string, Element, long, short, string>(OnBindTab), tradeId, warehouseId, stockoutMd5);
        }

        [Expanded("#bottom_tabs")]
        private void OnClickBottom()
        {
            OnClickTrade(null);
        }

        private void OnBindTab(string name, Element el, long recId, short warehouseId, string stockoutMd5)
        {
            switch (name)
            {
                case "trade_package_smart_detail":
                    el.Q("#trade_package_smart_detail").DbPageBind("sales.TradePackageSmart.details", warehouseId, stockoutMd5);
                    break;
                
                case "trade_package_smart_detail_log":
                    el.Q("#trade_package_smart_detail_log").DbBind("sales.TradePackageSmart.logs", recId);
                    break;
            }
        }

        [Click("#btn_export")]
        private void OnClickExport()
        {
            ExportListView("#trade_package_smart_list");
        }

        [ButtonStateChanged("widget[type=checkbox][field=is_packaged]")]
        private void OnSwitchChange(Element e)
        {
            Element ele = Q("#trade_package_smart_list > tr:checked");
            if (null == ele)
                return;

            var status = e.BoolValue;

            // Every is_packaged switch in the detail tab is turned off first, so at most one stays
            // on; a package_id of 0 leaves all switched off.
            ForEach((o) => { o.SetValue(false,true); }, "#trade_package_smart_detail > tr:not(.header) > td > widget[field=is_packaged]");
            if (status)
            {
                var par = e.Parent.Parent;
                int package_id = par.GetData("package_id", 0);
                if (package_id == 0)
                {
                    Alert("不能设为包装");
                    return;
                }
                e.SetValue(true, true);
                ele.Field("package_id").SetValue(package_id, true);
                

            }
            else
            {
                
                ele.Field("package_id").SetValue(0, true);
                
            }
            // The trade row's package_id field becomes the field OnApply copies, and "changed"
            // puts the row into the next save.
            lastChangeUid = ele.Field("package_id").UID;
            ele.SetAttr("changed", "");
        }


        /// <summary>
        ///保存
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSave()
        {

            List<Dictionary<string, object>> changePackages = new List<Dictionary<string, object>>();
            // Only rows carrying the "changed" attribute are collected, each with its rec_id and
            // current package_id.
            Q("#trade_package_smart_list").ForEach(e =>
                {
                    Dictionary<string, object> row = new Dictionary<string,object>()
                    {
                        {"rec_id",e.RecId()},
                        {"package_id",e.Field("package_id").GetValue()},
                    };
                    changePackages.Add(row);
                }, "tr[changed]");

            if (changePackages != null && changePackages.Count > 0)
            {
                DB.Call("sales.TradePackageSmart.batchUpdatePackages",changePackages);
                
            }
            Alert("保存成功！");
        }

        [SelectChanged("[field=package_id]")]
        private void OnPackageChange(Element e)
        {
            lastChangeUid = e.UID;
        }


        [Click("#btn_apply_all")]
        private void OnClickAppyall()
        {
            // Skips the header row and rows that have a deleted attribute.
            string selector = "#trade_package_smart_list>tr:not([deleted]):not(.header)";
            OnApply(selector);
        }

        [MouseClick("#btn_apply_selected")]
        private void OnApplySelected()
        {
            string selector = "#trade_package_smart_list>tr:checked:not(.header)";
            if (Q(selector) == null)
            {
                Alert("请先选中行！");
                return;
            }

            OnApply(selector);
        }
        private void OnApply(string selector)
        {
            Element e = Element.ElementByUID(Hwnd(), lastChangeUid);

            if (e == null)
                return;

            string field = e.Attr("field");
            object val = e.Value;

            // Each target field is delay-filled before its value is set, the same way
            // FillDelayPackage fills it on focus or popup.
            ForEach((element) =>
            {
                element.FillDelay();
                element.SetValue(val, true);
            }, string.Format("{0} [field={1}]", selector, field));

            // Every row that matched the selector is marked changed, so OnClickSave sends them
            // all.
            ForEach(tr => tr.SetAttr("changed", ""), selector);
        }

        #endregion
    }
}
