/*
 * Two windows for offline import records. OfflineRecordWindow lists the records created in the
 * last 30 days, and each row's operate button does one of three things: it refreshes the record's
 * progress, opens OfflineRecordDetailWindow with the row's import number and record id, or
 * re-imports the whole record. The detail window copies those two values into fields used by every
 * query and import call. It shows success and failure counts and binds the fail and success lists
 * per tab. It offers retry and force import for one row, the selected rows or all failed rows,
 * each followed by rebinding the fail list. It also opens creation and recharge dialogs and totals
 * the amounts of the selected failed rows.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections;

namespace LorreZo.Control
{
    [Window(View = "fenxiao/provider/offlineFx/offline_record_task.html", Title = "线下分销导入任务", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_VISIBLE | Style.WS_SYSMENU, Width = 1200, Height = 800)]
    class OfflineRecordWindow : BaseWindow<string>
    {
        public OfflineRecordWindow() { }
        protected override void OnLoad()
        {
            OnClickSearch();
        }
        [Click("#btn_search")]
        protected void OnClickSearch()
        {
            Dictionary<string, object> ht = Q(".flat_bar").ToQueryParam();
            // The time range always covers Session.Now minus 30 days up to Session.Now, in 24-hour
            // yyyy-MM-dd HH:mm:ss text, and overrides any ct_from or ct_to taken from the flat
            // bar.
            DateTime now = Session.Now; DateTime s = now.AddDays(-30); string ss = s.ToString("yyyy-MM-dd HH:mm:ss");
            ht["ct_from"] = ss;
            ht["ct_to"] = now.ToString("yyyy-MM-dd HH:mm:ss");

            Q("#offline_fx_record_list").DbPageBind("fenxiao.offlineFx.OfflineFxRecord.queryRecord", ht);
            return;
        }

        [Click("#operate")]
        void OnClickOperate(Element e)
        {
            // The button's parent is taken as the record row; a null parent produces an alert and
            // nothing else.
            Element element = e.Parent;
            if (element == null)
            {
                Alert("请选择记录");
                return;
            }

            string importNo = element.Field("import_no").StringValue;
            int recordId = element.RecId();

            // The button's value picks the action, so a value that matches no case falls to
            // default and does nothing.
            switch (e.StringValue)
            {
                case "刷新进度":
                    {
                        // The refresh call runs inside a using scope opened with true and 3 * 60 *
                        // 1000 (180000), which is disposed when the call returns or throws.
                        using (DB.Protect(true, 3 * 60 * 1000))
                        {
                            DB.Call("fenxiao.offlineFx.OfflineFxRecord.queryOfflineFxTradeResult", recordId, importNo);
                        }
                        // If the call throws, neither the alert nor the list reload runs.
                        Alert("成功刷新进度");
                        OnClickSearch();
                        break;
                    }
                case "查看详情":
                    {
                        var param = new RecordDetailParams();
                        param.ImportNo = importNo;
                        param.RecordId = recordId;
                        // The detail window's result is not checked, and the list is not reloaded
                        // afterwards.
                        DoModal<OfflineRecordDetailWindow, RecordDetailParams>(null, param);
                        break;
                    }
                case "重新导入":
                    {
                        // An empty id list with the all-flag set is sent for the whole record.
                        DB.Call("fenxiao.offlineFx.OfflineFxRecord.importOfflineFxTradeAgain", recordId, importNo, new List<int>(), true);
                        Alert("重新导入完成");
                        OnClickSearch();
                        break;
                    }
                default:
                    return;
            }
        }

    }

    /// <summary>
    /// Hands the import number and record id from the list window to the detail window, which
    /// copies both in OnLoad.
    /// </summary>
    public class RecordDetailParams
    {
        public string ImportNo;
        public int RecordId;
    }

    [Window(View = "fenxiao/provider/offlineFx/offline_record_detail_result.html", Title = "线下分销导入任务明细", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_CAPTION | Style.WS_THICKFRAME | Style.WS_VISIBLE | Style.WS_SYSMENU, Width = 1200, Height = 800)]
    class OfflineRecordDetailWindow : BaseWindow<RecordDetailParams>
    {
        /// <summary>
        /// Together with recordId, passed unchanged to every result, count and import call in this
        /// window.
        /// </summary>
        string importNo = string.Empty;
        int recordId;
        public OfflineRecordDetailWindow() { }
        protected override void OnLoad()
        {
            recordId = args.RecordId;
            importNo = args.ImportNo;
            // Counts are loaded first, then the tabs are bound with the recordId already set.
            refreshCountInfo();
            OnSwitchBottomTabs();
        }


        /// <summary>
        /// Runs from OnLoad and on each expansion of #bottom_tabs; the callback receives a tab
        /// name, its element and the recordId given here.
        /// </summary>
        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            this.BindTab("#bottom_tabs", new Action<string, Element, int>(this.OnBindTab), recordId);
        }
        private void OnBindTab(string name, Element el, int recordId)
        {
            OnBindTabImpl(name, el, recordId);
        }
        /// <summary>
        /// Binds only the list inside the given tab element; tab names other than fail_result and
        /// success_result bind nothing.
        /// </summary>
        protected void OnBindTabImpl(string name, Element el, int recordId)
        {
            switch (name)
            {
                case "fail_result":
                    el.Q("#fail_result_list").DbPageBind("fenxiao.offlineFx.OfflineFxRecord.queryRecordFailDetail", recordId);
                    break;
                case "success_result":
                    el.Q("#success_result_list").DbPageBind("fenxiao.offlineFx.OfflineFxRecord.queryRecordSuccessDetail", recordId);
                    break;
                default:
                    break;
            }
        }
        /// <summary>
        /// Reads success_trade_count and fail_trade_count from the returned map and writes them
        /// into every element with the matching class, clearing each one first.
        /// </summary>
        protected void refreshCountInfo()
        {
            IDictionary counts = (IDictionary)DB.Call("fenxiao.offlineFx.OfflineFxRecord.queryCountInfo", recordId);
            int successCount = counts["success_trade_count"].ToInteger();
            int failCount = counts["fail_trade_count"].ToInteger();
            A(".success_count").ForEach((Element el) =>
            {
                el.Clear();
                el.SetText(successCount);
            });
            A(".fail_count").ForEach((Element el) =>
            {
                el.Clear();
                el.SetText(failCount);
            });
        }

        /// <summary>
        /// Both refresh buttons do the same work: refresh the results on the server side, then the
        /// counts, then both lists. The alert appears before the counts and lists are reloaded.
        /// </summary>
        [Click("#btn_refresh_success_result_detail,#btn_refresh_fail_result_detail")]
        void OnRefreshResultDetail()
        {
            DB.Call("fenxiao.offlineFx.OfflineFxRecord.queryOfflineFxTradeResult", recordId, importNo);
            Alert("刷新成功");
            refreshCountInfo();
            OnRefreshFail();
            OnRefreshSuccess();
        }


        /// <summary>
        /// The target row is three levels above the button; a missing ancestor or a RecId of zero
        /// or below counts as no selection.
        /// </summary>
        [Click("#again_import_operate")]
        void OnImportAgainOperate(Element e)
        {
            Element element = e.Parent.Parent.Parent;
            if (element == null)
            {
                Alert("请选择记录");
                return;
            }

            if (element.RecId() <= 0)
            {
                Alert("请选择记录");
                return;
            }
            else
            {
                if (!Confirm("确定导入失败结果中所有可重试导入的数据吗？"))
                {
                    return;
                }

            }
            // A single-id list with the all-flag false, so only this row is retried.
            IList detailIdList = new List<int>();
            detailIdList.Add(element.RecId());

            DB.Call("fenxiao.offlineFx.OfflineFxRecord.importOfflineFxTradeAgain", recordId, importNo, detailIdList, false);
            // Marks the retried row's solution cell before the fail list is rebound below.
            A("#fail_result_list > tr:not(.header)").ForEach((Element o) =>
            {
                if (detailIdList.Contains(o.RecId()))
                {
                    o.Field("solution").Clear();
                    o.Field("solution").SetText("已重试导入，请刷新结果");
                }
            });

            Alert("重新导入完成");

            OnRefreshFail();
        }

        [Click("#btn_import_again,#btn_all_import_again")]
        void OnImportAgain(Element e)
        {
            string id = e.Attr("id");
            bool allSelect = false;
            List<int> detailIdList = new List<int>();
            switch (id)
            {
                case "btn_import_again":
                   
                    detailIdList = Q("#fail_result_list").SelectedRowsId();
                    break;
                case "btn_all_import_again":
                    allSelect = true;
                    break;
                default:
                    break;
            }

            if (!allSelect && detailIdList.Count <= 0)
            {
                Alert("请选择记录");
                return;
            }
            else
            {
                if (!Confirm("确定导入失败结果中所有可重试导入的数据吗？"))
                {
                    return;
                }

            }

            DB.Call("fenxiao.offlineFx.OfflineFxRecord.importOfflineFxTradeAgain", recordId, importNo, detailIdList, allSelect);

            // In all mode, every failed row is marked; otherwise only the rows whose RecId is in
            // the sent list are marked.
            if (allSelect)
            {
                A("#fail_result_list > tr:not(.header)").ForEach((Element o) =>
                {
                    o.Field("solution").Clear();
                    o.Field("solution").SetText("已重试导入，请刷新结果");
                });
            }
            else
            {
                A("#fail_result_list > tr:not(.header)").ForEach((Element o) =>
                {
                    if (detailIdList.Contains(o.RecId()))
                    {
                        o.Field("solution").Clear();
                        o.Field("solution").SetText("已重试导入，请刷新结果");
                    }
                });
            }

            Alert("重新导入完成");

            OnRefreshFail();
        }


        [Click("#force_import_operate")]
        void OnForceImportOperate(Element e)
        {
            Element element = e.Parent.Parent.Parent;
            if (element == null)
            {
                Alert("请选择记录");
                return;
            }

            if (element.RecId() <= 0)
            {
                Alert("请选择记录");
                return;
            }
            else
            {
                if (!Confirm("确定导入失败结果中所有可强制导入的数据吗？"))
                {
                    return;
                }

            }
            IList detailIdList = new List<int>();

            detailIdList.Add(element.RecId());

            DB.Call("fenxiao.offlineFx.OfflineFxRecord.forceImportOfflineFxTrade", recordId, importNo, detailIdList, false);
            Alert("强制导入完成");
            OnRefreshFail();
        }

        [Click("#btn_force_import,#btn_all_force_import")]
        void OnForceImport(Element e)
        {
            string id = e.Attr("id");
            bool allSelect = false;
            List<int> detailIdList = new List<int>();
            switch (id)
            {
                case "btn_force_import":
                    detailIdList = Q("#fail_result_list").SelectedRowsId();
                    break;
                case "btn_all_force_import":
                    allSelect = true;
                    break;
                default:
                    break;
            }

            if (!allSelect && detailIdList.Count <= 0)
            {
                Alert("请选择记录");
                return;
            }
            else
            {
                if (!Confirm("确定导入失败结果中所有可强制导入的数据吗？"))
                {
                    return;
                }

            }
            DB.Call("fenxiao.offlineFx.OfflineFxRecord.forceImportOfflineFxTrade", recordId, importNo, detailIdList, allSelect);
            Alert("强制导入完成");
            OnRefreshFail();
        }

        [MouseDown(".edit_with_btn")]
        void OnMessageDetail(Element e)
        {
            Element element = e.Parent;
            if (element == null)
            {
                return;
            }
            string message = element.Field("message").GetValue().ToString();
            var param = new ExpandEditDisplayParams();
            param.Readonly = true;
            param.Text = message;
            DoModal<ExpandEditDisplayWindow, ExpandEditDisplayParams>(null, param);
        }


        [Click("#new_create_fx")]
        void OnCreateOfflineFx(Element e)
        {
            Element element = e.Parent.Parent.Parent;
            string nickName = string.Empty;
            if (element != null)
            {
                nickName = element.Field("fx_nick_name").GetValue().ToString();

            }
            DoModal<OfflineFenxiao, string>(null, nickName);
        }
        [Click("#new_create_recharge")]
        void OnCreateRecharge(Element e)
        {
            Element element = e.Parent.Parent.Parent;
            string fxNickNo = string.Empty;
            if (element != null)
            {
                if (element.Field("fx_nick_no") != null)
                {
                    fxNickNo = element.Field("fx_nick_no").GetValue().ToString();
                }
                else
                {
                    Alert("请选择记录");
                    return;
                }
            }
            var param = new RechargeInfo();
            param.fxNickNo = fxNickNo;
            if (DoModal<ProviderRechargeEditWindow, RechargeInfo>(null, param) != Window.IDOK)
            {
                return;
            }
            DoModal<ProviderRechargeCheckWindow, int>(null, 0);
        }

        [ClickTR("#fail_result_list>tr")]
        [MouseClick("#fail_result_list>.header")]
        void OnClickFailResultTr()
        {
            List<Element> selctRE = Q("#fail_result_list").SelectedRows();
            if (selctRE.Count == 0)
            {
                Q("#select_amount").SetText(ModelUtils.ToAmount(0m));
                return;
            }
            decimal fxAmount = 0;
            selctRE.ForEach(r =>
            {
                decimal price = r.Field("assign_price").GetValue().ToDecimal();
                decimal num = r.Field("num").GetValue().ToDecimal();
                fxAmount += ModelUtils.ToAmount(price.ToDecimal() * num).ToDecimal();
            });
            Q("#select_amount").SetText(fxAmount);

        }

        private PageInfo getPageInfo()
        {
            PageInfo pageInfo = new PageInfo()
            {
                pageNo = Q("#current_page2").GetText().ToInteger(),
                totalPage = Q("#total_page2").GetText().ToInteger()
            };
            return pageInfo;
        }

        /// <summary>
        /// Rebinds the window-level fail list with the same procedure and recordId that the fail
        /// tab uses.
        /// </summary>
        private void OnRefreshFail()
        {
            Q("#fail_result_list").DbPageBind("fenxiao.offlineFx.OfflineFxRecord.queryRecordFailDetail", recordId);
        }

        /// <summary>
        /// Rebinds the window-level success list the same way; only OnRefreshResultDetail calls it.
        /// </summary>
        private void OnRefreshSuccess()
        {
            Q("#success_result_list").DbPageBind("fenxiao.offlineFx.OfflineFxRecord.queryRecordSuccessDetail", recordId);
        }

        private void OnReloadSolution()
        {
            A("#fail_result_list > tr:not(.header)").ForEach((Element o) =>
            {
                string text = o.Field("solution").GetText();
                o.Field("solution").Clear();
                string ss = o.Field("solution").GetHtml(true);
                if (!string.IsNullOrEmpty(text))
                {
                    o.Field("solution").SetHtml(text);
                }
            });
        }
    }

    class PageInfo
    {
        public int totalPage;
        public int pageNo;
    }
}
