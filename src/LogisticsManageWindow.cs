/*
 * Lists logistics companies in a paged table and lets the user search, create, edit and reorder
 * them, and run online queries for one company. Searches bind #logistics_list from the query
 * parameters in .flat_bar, and clicking a row loads that company's shop settings into a separate
 * panel. Reordering swaps the priority data of two adjacent rows and marks both as changed; the
 * save button sends only the changed rows to the server and then reloads the list. Other commands
 * read the checked row's id or ebill_api and hand off to a modal window, the main window, an
 * external URL or a result table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Created as a child window that loads logistics_mgr.html and takes no typed argument.
    /// </summary>
    [WindowAttribute(View = "setting/logistics/logistics_mgr.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Title = "物流管理", Width = 900, Height = 600)]
    class LogisticsManageWindow : BaseWindow<object>
    {
        /// <summary>
        /// Holds the stored order_logistics_status setting, -1 when unset. OnLoad copies it into
        /// the is_disabled query field so the first search filters by it.
        /// </summary>
        string isDisabled = "-1";
        
        public LogisticsManageWindow()
        {
        }

        protected override void OnLoad()
        {
            // The shop-logistics list is attached to its data call here; OnClickLogistics later
            // binds it with a logistics_type.
            Q("#shop_logistics_list").Xcall("attach", "setting.Logistics.getShopLogistics");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.LOGISTICS_PROP, string.Empty, "#prop", string.Empty);
            isDisabled = LDB.Cfg.Get("order_logistics_status", "-1");
            Q("[qp=is_disabled]").SetValue(isDisabled);

            // Runs after the filter fields are set, so the first page reflects them.
            OnSearch();
        }

        protected override void OnUnload()
        {
        }

        /// <summary>
        /// Changing the service type re-runs the search at once.
        /// </summary>
        [SelectChanged("[qp='service_type']")]
        private void OnServiceTypeChanged()
        {
            OnSearch();
        }

        [Click("[import_code = 'logistics'] button")]
        void OnImportGoods(Element btn)
        {
            // The import receives the currently selected service type.
            object serviceType = Q("[qp=service_type]").Value;
            Q("[import_code=logistics]").Import(serviceType);
        }

        [ClickTR("#logistics_list")]
        void OnClickLogistics(Element e, BehaviorArguments evt)
        {
            // Rows without logistics_type data bind with 0.
            int logisticsType = evt.Target.GetData("logistics_type", 0);
            Q("#shop_logistics_panel").SetStyleAttr("display", "block");
            Q("#shop_logistics_list").DbBind("setting.Logistics.getShopLogistics", logisticsType);
        }

        [Click("#btn_new")]
        void OnClickNewLogistics()
        {
            // The new record is preset to the selected service type, and the list reloads only
            // when the editor returns IDOK.
            var serviceType = Q("[qp=\"service_type\"]").IntegerValue;
            LogisticsEditParams param = new LogisticsEditParams();
            param.ServiceType = serviceType;
            if (DoModal<LogisticsEditWindow, LogisticsEditParams>(null, param) == IDOK)
                Q("#logistics_list").DbRefresh();
        }

        [Click("#btn_chg"),DblClickTR("#logistics_list")]
        void OnClickChgLogistics()
        {
            // Only the checked row is edited; double-clicking a row also lands here.
            var changeEle = Q("#logistics_list > tr:checked");
            if (changeEle == null)
            {
                Alert("选择的物流无效,请重新选择!");
                return;
            }

            LogisticsEditParams param = new LogisticsEditParams();
            param.LogisticsId = changeEle.RecId();
            if (DoModal<LogisticsEditWindow, LogisticsEditParams>(null, param) == IDOK)
                Q("#logistics_list").DbRefresh();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            // Every [qp] element inside .flat_bar contributes one parameter.
            var qp = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#logistics_list").DbPageBind("setting.Logistics.query", qp);
        }

        //上移
        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            var curEle = Q("#logistics_list> tr:checked");
            if (curEle == null)
            {
                Alert("请选择物流公司！");
                return;
            }

            // A disabled row (is_disabled 1) can neither move nor be swapped with.
            int enable = curEle.GetData("is_disabled",0);
            if (enable == 1)
            {
                Alert("已停用的物流不可移动！");
                return;
            }

            var prevEle = curEle.Prev();
            if (prevEle == null)
            {
                return;
            }
            else
            {
                // Rows at index 0 and 1 are never swap targets, so a row at index 2 cannot move
                // any higher.
                if (prevEle.Index < 2)
                {
                    return;
                }
            }

            enable = prevEle.GetData("is_disabled", 0);
            if (enable == 1)
            {
                Alert("已停用的物流不可移动！");
                return;
            }

            // Priorities are exchanged before the rows swap, so display order and data stay
            // matched. Example: current 5 and previous 3 become current 3 and previous 5, then the
            // rows change places. Both rows get the changed mark that OnClickSave selects on.
            int priority = prevEle.GetData("priority", 0);
            prevEle.SetAttr("changed", true).SetData("priority", curEle.GetData("priority", 0));
            curEle.SetAttr("changed", true).SetData("priority", priority);
            curEle.Swap(prevEle);
            Q("#logistics_list").Update();
        }

        //下移
        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            var curEle = Q("#logistics_list> tr:checked");
            if (curEle == null)
            {
                Alert("请选择物流公司！");
                return;
            }

            int enable = curEle.GetData("is_disabled", 0);
            if (enable == 1)
            {
                Alert("已停用的物流不可移动！");
                return;
            }

            // Moving down has no index limit; only the end of the list or a disabled next row
            // stops it.
            var nextEle = curEle.Next();
            if (nextEle == null)
            {
                return;
            }

            enable = nextEle.GetData("is_disabled", 0);
            if (enable == 1)
            {
                Alert("已停用的物流不可移动！");
                return;
            }

            int priority = nextEle.GetData("priority", 0);
            nextEle.SetAttr("changed", true).SetData("priority", curEle.GetData("priority", 0));
            curEle.SetAttr("changed", true).SetData("priority", priority);
            curEle.Swap(nextEle);
            Q("#logistics_list").Update();
        }

        //保存优先级
        [Click("#btn_save")]
        void OnClickSave()
        {
            // Each changed row contributes an (id, priority) tuple, and nothing is sent when no
            // row was moved.
            List<object> detailParams = new List<object>();
            Q("#logistics_list").ForEach(element =>
            {
                int id = element.RecId();
                int priority = element.GetData("priority" , 0);
                detailParams.Add(new Tuple<int, int>(id, priority));
            }, "tr[changed]");

            if (detailParams.Count == 0)
            {
                return;
            }

            DB.Exec("setting.Logistics.changePriority", detailParams);            
            Alert("保存成功");
            // Reloading replaces the rows with the order stored on the server.
            Q("#logistics_list").DbRefresh();
        }

        // 在线查询电子面单余量
        [Click("#btn_search_waybill_count")]
        void OnClickTotalSearchCount()
        {
            // The summary window receives this window's own args.
            DoModal<LogisticsWaybillCountWindow, object>(null, args);
        }

        // 拉取发货网点
        [Click("#btn_search_logistics_address")]
        void OnClickSearchLogisticsAddress()
        {
            var selecEle = Q("#logistics_list> tr:checked");
            if (selecEle == null)
            {
                Alert("请选择物流公司！");
                return;
            }
            var logisticsId = selecEle.RecId();
            var ebillApi = selecEle.GetData("ebill_api", 0);
            // Only these thirteen ebill_api values support outlet lookup; any other value gets an
            // alert.
            if (ebillApi != 2 && ebillApi != 3 && ebillApi != 4 && ebillApi != 6 && ebillApi != 18
                && ebillApi != 20 && ebillApi != 21 && ebillApi != 22 && ebillApi != 26 && ebillApi != 27
                && ebillApi != 28 && ebillApi != 29 && ebillApi != 30)
            {
                Alert("只支持菜鸟(云栈)、京东无界、拼多多、云集、抖音、快手、美团、唯品会mp、华为商城、小红书、微信视频号、有赞、爱库存电子面单发货网点地址查询");
                return;
            }

            LogisticsOutletAddressParams param = new LogisticsOutletAddressParams
            {
                LogisticsId = logisticsId,
                EbillApi = ebillApi
            };
            // The query window returns its choice through the param object. Only on IDOK is the
            // address saved, with a null Town stored as empty.
            if (DoModal<LogisticsOutletAddressQueryWindow, LogisticsOutletAddressParams>(null, param) == IDOK)
            {
                Dictionary<string, object> addressList = new Dictionary<string, object>();
                addressList.Add("province", param.Province);
                addressList.Add("city", param.City);
                addressList.Add("district", param.District);
                addressList.Add("town", string.IsNullOrEmpty(param.Town) ? string.Empty : param.Town);
                addressList.Add("address", param.Address);
                addressList.Add("site_code", param.siteCode);
                addressList.Add("site_name", param.siteName);
                addressList.Add("account", param.account);
                addressList.Add("shop", param.shop);
                #region 更新发货地址
                DB.Call("setting.Logistics.updateAddress", logisticsId, addressList);
                #endregion
            }
            // The list reloads even when the query window was cancelled.
            Q("#logistics_list").DbRefresh();

        }

        // 在线查询电子面单余量
        [Command("#logistics_balance")]
        void OnClickSearchCount()
        {
            var selecEle = Q("#logistics_list > tr:checked");
            if (selecEle == null)
            {
                Alert("请选择物流公司！");
                return;
            }

            // The server reply is read as headers (key to column title) plus records. An empty
            // reply or null headers ends with an alert.
            IDictionary<string, object> response = (IDictionary<string, object>)DB.Call("setting.Logistics.queryWaybillBalance", selecEle.RecId());
            if (response == null || response.Count == 0)
            {
                Alert("无电子面单余量信息！");
                return;
            }

            IDictionary<string, object> headers = (IDictionary<string, object>)response["headers"];
            IList rows = (IList)response["records"];
            TupleList headerList = new TupleList();
            if (headers == null)
            {
                Alert("无电子面单余量信息！");
                return;
            }
            foreach (var item in headers)
            {
                // Each header value is cast to string and used as the column title.
                headerList.Add(item.Key, (string)item.Value);
            }
            ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title = "余额明细",
                Head = headerList,
                Rows = rows
            });
        }

        //在线打印网点模板
        [Command("#logistics_print_web")]
        void OnClickLogisticsPrintWeb()
        {
            var selecEle = Q("#logistics_list > tr:checked");
            // The selected row is checked before its data is read, as in the other commands.
            if (selecEle == null)
            {
                Alert("请选择物流公司！");
                return;
            }
            var ebillApi = selecEle.GetData("ebill_api", 0);
            var logisticsType = selecEle.GetData("logistics_type", 0);
            // ebill_api 0 or 19 opens the local print template window through the main window.
            // Other values ask the server for a URL, falling back to the same window for api 1 and
            // to an alert for the rest.
            if (ebillApi == 0 || ebillApi == 19)
            {
                Dictionary<string, object> arg = new Dictionary<string, object> { { "type", "logistics" }, { "float", 1 }, { "mask", 1 } };
                Window.FromName("MainWindow").Xcall("ReOpen", "PrintTemplateWindow", arg);
            }
            else
            {          
                string printUrl = (string)DB.Call("setting.Logistics.getLogisticsPrintUrl", ebillApi, logisticsType);
                if (string.IsNullOrEmpty(printUrl))
                {
                    if (ebillApi == 1)
                    {
                        Dictionary<string, object> arg = new Dictionary<string, object> { { "type", "logistics" }, { "float", 1 }, { "mask", 1 } };
                        Window.FromName("MainWindow").Xcall("ReOpen", "PrintTemplateWindow", arg);
                    }
                    else
                    {
                        Alert("当前平台暂未维护模板地址");
                    }
                }
                else
                {
                    // A non-empty URL is opened with the system shell.
                    Utils.ShellExec(printUrl);
                }
            }
        }

        //在线查询增值服务
        [Command("#logistics_value_added_service")]
        void OnClickSearchVas()
        {
            var selecEle = Q("#logistics_list > tr:checked");
            if (selecEle == null)
            {
                Alert("请选择物流公司！");
                return;
            }
            
            // Same flow as the balance query, with the value-added service call and its own title.
            IDictionary<string, object> response = (IDictionary<string, object>)DB.Call("setting.Logistics.queryWaybillVas", selecEle.RecId());
            if (response == null || response.Count == 0)
            {
                Alert("无增值服务信息！");
                return;
            }

            IDictionary<string, object> headers = (IDictionary<string, object>)response["headers"];
            IList rows = (IList)response["records"];
            TupleList headerList = new TupleList();
            if (headers == null)
            {
                Alert("无增值服务信息！");
                return;
            }
            foreach (var item in headers)
            {
                headerList.Add(item.Key, (string)item.Value);
            }
            ErrorListWindow.Show(this, new ErrorListParams()
            {
                Title = "增值服务明细",
                Head = headerList,
                Rows = rows
            });
        }
    }

    /// <summary>
    /// Plain holder for a logistics id, number and name.
    /// </summary>
    class LogisticsSelectParams
    {
        public int LogisticsId;
        public string LogisticsNo;
        public string LogisticsName;
    }
}
