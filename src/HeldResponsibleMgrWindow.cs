/*
 * Main management window for responsibility records, switching between plain and sales mode by an
 * order type taken from args. Searches page the list from the query bar, selecting a row fills the
 * bottom tabs from that row's data, and the context menu enables actions by record status. Batch
 * actions (status change, flag, remark, red reversal, dynamic operations) go through DB.Call, show
 * any returned failures in an error list window, then rebind only the affected rows through
 * RefreshSelectedOrders. Picture edits change only the on-screen image area until OnSave writes
 * every picture URL back to the selected record.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;
using LorreZo.Control;
using fastJSON;

namespace LorreZo.Control
{
    /// <summary>
    /// 追责管理查询主界面
    /// </summary>
    [WindowAttribute(
        View = "oa/held_responsible/held_responsible_query.html",
        Title = "追责管理",
        Width = 1024,
        Height = 768,
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME
    )]

    class HeldResponsibleMgrWindow : BaseWindow<Dictionary<string, object>>
    {
        //错误信息窗口
        protected ErrorListWindow errorWin;
        //0原始demo 1网店订单 2售后订单
        private int orderType;
        //是否使用分页导入
        private bool usePageParam;
        protected override void OnLoad()
        {
            // Maps tab elements to the queries bound for them; the sales override of #goods_list
            // must happen before BindAttach below reads this map.
            Dictionary<string, string> attachParams = new Dictionary<string, string>()
            {
                {"#goods_list", "oa.HeldResponsible.getGoodsList"},
                {"#held_responsible_log","oa.HeldResponsible.getLog"}
            };

            // The default creation range runs from six days ago to tomorrow, eight calendar days
            // in all, and each value is also stored in a defval attribute.
            DateTime now = DateTime.Now.AddDays(1);
            string from = now.AddDays(-7).ToString("yyyy-MM-dd");
            this.Q("#create_from").SetValue(from).SetAttr("defval", from, true);
            string to = now.ToString("yyyy-MM-dd");
            this.Q("#create_to").SetValue(to).SetAttr("defval", to, true);

            // A supplied order_type switches to sales mode: order type selector hidden, sales list
            // and goods queries, and a refund list attached; without it the logistics number field
            // and refund panel are hidden instead.
            if (args!=null && args.ContainsKey("order_type"))
            {
                orderType = (int)args["order_type"];
                Q("#order_type").SetStyleAttr("display", "none");
                this.Q("#responsible_list").Xcall("attach", "oa.HeldResponsible.querySales");
                attachParams["#goods_list"] = "oa.HeldResponsible.getSalesOrderGoodsList";
                this.Q("#refund_list").Xcall("attach", "sales.TradeQuery.getRefundDetailByTradeId");
            }
            else
            {
                Q("#logistics_no").SetStyleAttr("display", "none");
                this.Q("#responsible_list").Xcall("attach", "oa.HeldResponsible.query");
                this.Q("#panel_refund_list").SetStyleAttr("display", "none");
            }

            // A missing configuration entry falls back to false.
            var configs = DB.Cfg.GetBatch(new string[] { "batch_search_use_page_param" });
            usePageParam = configs.GetValue("batch_search_use_page_param", false).ToBool();

            this.BindAttach(attachParams);
            // Runs the first search only after the list query and attachments are in place.
            OnClickSearch();
        }
        protected override void OnUnload()
        {
            // Closes any error window still open so it does not outlive this window.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Inputs inside .flat_bar that carry the qp attribute become the query parameters;
            // order type 1 pages the sales query, any other value the plain one.
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            switch (orderType)
            {
                case 1:
                    this.Q("#responsible_list").DbPageBind("oa.HeldResponsible.querySales", queryParam);
                    break;
                default:
                    this.Q("#responsible_list").DbPageBind("oa.HeldResponsible.query", queryParam);
                    break;
            }
        }
        [MouseClick("#btn_search_by_logistics_no")]
        private void OnClickSearchByTid(Element e)
        {
            // Limits the import dialog to 500 values of at most 39 characters each.
            int row_limit = 500;
            //调用文本框窗口
            ExcelColumnImportParams textParam = new ExcelColumnImportParams()
            {
                Title = "导入物流单号",
                ColumnName = "物流单号",
                MaxCharCount = 39,
                MaxRowCount = row_limit,
            };
            if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, textParam) == IDOK)
            {
                // With usePageParam off the imported numbers are the only filter; the entered
                // values go as the third DbPageBind argument in either mode.
                Dictionary<string, object> queryParam = usePageParam ? this.ToQueryParam(".flat_bar", "[qp]") : new Dictionary<string, object>();
                switch (orderType)
                {
                    case 1:
                        this.Q("#responsible_list").DbPageBind("oa.HeldResponsible.querySales", queryParam, textParam.ColumnData);
                        break;
                    default:
                        this.Q("#responsible_list").DbPageBind("oa.HeldResponsible.query", queryParam, textParam.ColumnData);
                        break;
                }
            }
        }
        [ClickTR("#responsible_list")]
        private void OnClickResponsibleList()
        {
            // Nothing is bound when no row is checked, so the tabs keep their previous content.
            Element el = Q("#responsible_list > tr:checked");
            if (el == null)
            {
                return;
            }
            int prid = el.RecId();
            Dictionary<string, object> pars = new Dictionary<string, object>();
            // Row values the tab callback needs are copied into pars, with an empty string and 0
            // as defaults when the row lacks them.
            string info = el.Field("info").StringValue;
            pars["info"] = info;
            pars["image_urls"] = el.GetData("image_urls", string.Empty);
            pars["trade_id"] = el.GetData("trade_id", 0);
            //标记
            int flag_id = el.GetData("flag_id", 0);
            // Shows the row's current flag in the flag selector.
            Q("#responsible_flag").SetValue(flag_id, true);
            this.BindTab("#bottom_tabs", OnBindTab, prid, pars);
        }
        [Expanded("#bottom_tabs")]
        private void OnBottomTabsSwitch()
        {
            // Rebinds from the checked row so a newly expanded tab shows data for the current
            // selection.
            this.OnClickResponsibleList();
        }
        /// <summary>
        /// Called by BindTab with the name of the tab to fill; the record id goes to the DB queries
        /// and pars carries the row values gathered in OnClickResponsibleList.
        /// </summary>
        private void OnBindTab(string name, Element el, int responsibleID, Dictionary<string, object> pars)
        {
            switch (name)
            {
                case "held_responsible_info":
                    el.Q("#held_responsible_info").SetValue((string)pars["info"]);
                    break;
                case "goods_list":
                    // Order type 1 reads goods from the sales order query, any other value from
                    // the plain goods query.
                    if (orderType == 1)
                    {
                        el.Q("#goods_list").DbBind("oa.HeldResponsible.getSalesOrderGoodsList", responsibleID);
                    }
                    else
                    {
                        el.Q("#goods_list").DbBind("oa.HeldResponsible.getGoodsList", responsibleID);
                    }
                    break;
                case "held_responsible_log":
                    el.Q("#held_responsible_log").DbBind("oa.HeldResponsible.getLog", responsibleID);
                    break;
                case "held_responsible_image":
                    //滚动栏初始化
                    Q("#image_area").A(":root > div").ForEach(e => { e.Destroy(); });
                    if (!string.IsNullOrEmpty((string)pars["image_urls"]))
                    {
                        Element el_imagearea = Q("#image_area");
                        // URLs are stored space-separated with a trailing space by OnSave; for "a
                        // b " the split gives "a", "b" and an empty entry, and the empty one is
                        // skipped.
                        string[] image_url = ((string)pars["image_urls"]).Split(' ');
                        foreach (string url in image_url)
                        {
                            Element el_img = new Element("picture");
                            Element div = new Element("div");
                            if (!string.IsNullOrEmpty(url))
                            {
                                div.Append(el_img);
                                el_imagearea.Append(div);
                                ImageService.SetElement(el_img, url);
                            }
                        }
                    }
                    break;
                case "refund_list":
                    int trid = (int)pars["trade_id"];
                    // A record with no linked trade (trade_id 0) leaves the refund tab unbound.
                    if (trid == 0)
                    {
                        return;
                    }
                    el.Q("#refund_list").DbBind("sales.TradeQuery.getRefundDetailByTradeId", trid);
                    break;
            }
        }
        [Click("#btn_new")]
        private void OnClickNew()
        {
            HeldResponsibleParams pars = new HeldResponsibleParams();
            pars.tradeType = this.orderType;

            // The list is refreshed only when the new-record dialog returns IDOK.
            if (DoModal<HeldResponsibleNewWindow, HeldResponsibleParams>(null, pars) == IDOK)
            {
                this.Q("#responsible_list").DbRefresh();
            }
        }
        [Click("#btn_batch_new")]
        private void OnClickBatchNew()
        {
            HeldResponsibleBatchNewParams pars = new HeldResponsibleBatchNewParams();
            pars.orderType = this.orderType;

            if (DoModal<HeldResponsibleBatchNewWindow, HeldResponsibleBatchNewParams>(null, pars) == IDOK)
            {
                this.Q("#responsible_list").DbRefresh();
            }

            // Failed rows are shown whether or not the batch dialog returned IDOK, and the window
            // is kept in errorWin so unloading closes it.
            IList errRows = pars.errorRows;
            if (errRows != null && errRows.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "失败列表",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "关联单据" }, { "error", "错误信息" } },
                    Rows = errRows
                });
            }
        }
        /// <summary>
        /// Reached by double-clicking a row or the modify button; only the edited row is rebound
        /// after IDOK.
        /// </summary>
        [DblClickTR("#responsible_list"), Click("#btn_modify")]
        private void OnClickModify()
        {
            Element rowEl = this.Q("#responsible_list>tr:checked");

            if (rowEl == null)
            {
                Alert("请选择需要修改的追责记录");
                return;
            }

            var prid = rowEl.RecId();
            string imageUrls = rowEl.GetData("image_urls", string.Empty);
            List<int> refreshIds = new List<int>();
            refreshIds.Add(prid);

            HeldResponsibleParams pars = new HeldResponsibleParams();
            pars.responsibleID = prid;
            pars.tradeType = this.orderType;
            pars.imageUrls = imageUrls;

            if (DoModal<HeldResponsibleNewWindow, HeldResponsibleParams>(null, pars) == IDOK)
            {
                this.RefreshSelectedOrders(refreshIds);
            }
        }
        /// <summary>
        /// Rebuilds the context menu each time it pops up for the checked row.
        /// </summary>
        [UpdatePopupUI("#responsible_ctx_menu")]
        private void OnInitPopupMenu(Element e)
        {
            Element rowEl = Q("#responsible_list > tr:checked");
            if (rowEl == null)
            {
                Alert("请选中要操作的行!");
                return;
            }

            // All six status actions are disabled first, then only those allowed for the row's
            // status are enabled again; status 5 and unknown statuses leave all six disabled.
            e.ForEach(el => el.SetState(ElementState.STATE_DISABLED, 0, true),
                "#mnu_submit,#mnu_check,#mnu_revert,#mnu_revoke,#mnu_reedit,#mnu_red");

            /*
            追责状态
            5 新建
            8 提交中
            10待审核
            15审核未通过
            20已通过
            status 追责状态
             */
            switch (rowEl.GetData("status", 0))
            {
                // Passed records allow revert and red reversal.
                case 20:
                    e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true),
                        "#mnu_revert,#mnu_red");
                    break;
                // Records awaiting review allow check, revoke and return to editing.
                case 10:
                    e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true),
                        "#mnu_check,#mnu_revoke,#mnu_reedit");
                    break;
                case 15:
                    e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true),
                        "#mnu_revert");
                    break;
                case 5:
                    break;
                case 8:
                    e.ForEach(el => el.SetState(0, ElementState.STATE_DISABLED, true),
                        "#mnu_submit,#mnu_revoke");
                    break;
                default:
                    break;
            }

            Element dynamicEl = Q("#dynamic_handle");
            int rid = rowEl.RecId();
            // The record's dynamic operations come from the database; the submenu is hidden when
            // there are none, and its old items are always removed before new ones are appended.
            RowSet tb = DB.Rows("oa.HeldResponsible.queryDynamicOperation", rid);
            if (tb.Count == 0)
            {
                dynamicEl.SetStyleAttr("display", "none");
            }
            else
            {
                dynamicEl.SetStyleAttr("display", "block");
            }

            foreach (Element li in dynamicEl.A("li"))
            {
                li.Destroy();
            }

            foreach (Row row in tb)
            {
                // Each item shows the operation name and keeps its rec_id in the value attribute,
                // which OnDynamicHandle sends back as the operation id.
                dynamicEl.Append(
                    new Element("li", row["name"]).SetAttr("value", row["rec_id"])
                    );
            }
        }
        [Click("#btn_export")]
        private void OnClickExport()
        {
            // The export window receives the order type as its args, so 0 gives the plain detail
            // query and other values the sales one.
            DoModal<ExportHeldResponsibleWindow, int>(null, orderType);
        }
        [Command("#mnu_red"), Click("#btn_red")]
        private void OnRedRecord(Element element)
        {
            List<Element> rowsSelected = this.Q("#responsible_list").SelectedRows();
            if (rowsSelected.Count == 0)
            {
                return;
            }
            List<int> rowsTypeList = rowsSelected.Select(x => x.GetData("status", 0)).Distinct().ToList();
            // The first selected row whose status is not 20 stops the whole batch with an alert,
            // so no record is reversed unless all are in status 20.
            foreach (var row in rowsSelected)
            {
                //是否确认
                if (row.GetData("status", 0) != 20)
                {
                    this.Alert("单据状态不是已完成");
                    return;
                }
            }
            //询问是否确认要冲红
            if (!Confirm("确定要冲红所选单据吗？"))
            {
                return;
            }
            // Duplicate ids are removed before the reversal call; failures are listed, and the
            // full search is then re-run instead of a per-row refresh.
            List<int> refreshIds = rowsSelected.Select(r => r.RecId()).Distinct().ToList();
            IList<object> error = (IList<object>)DB.Call("oa.HeldResponsible.redRecord", refreshIds);
            if (error != null && error.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "冲红失败列表",
                    Key = "id",
                    Head = new TupleList() { { "no", "追责编号" }, { "error", "失败原因" } },
                    Rows = error
                });
            }
            //刷新
            this.OnClickSearch();
        }
        [Command("#mnu_remark")]
        private void OnAppendRemark(Element element)
        {
            // The remark prompt accepts up to 512 characters.
            List<int> rowsSelected = this.Q("#responsible_list").SelectedRowsId(false);
            if (rowsSelected.Count <= 0)
            {
                this.Alert("请选择追责记录！");
                return;
            }
            TextInput param = new TextInput()
            {
                Title = "请填写备注",
                MaxLength = 512
            };
            if (DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { param }) == IDOK)
            {
                // Selected rows are rebound after the call even when some of them failed.
                var err = (IList<object>)DB.Call("oa.HeldResponsible.appendRemark", rowsSelected, param.Value);
                if (err != null && 0 < err.Count)
                {
                    ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "处理失败列表",
                        Key = "id",
                        Head = new TupleList() { { "no", "追责编号" }, { "error", "失败原因" } },
                        Rows = err
                    });
                }
                this.RefreshSelectedOrders(rowsSelected);
            }
        }
        [Click("[change_status_to]"), Command("[change_status_to]")]
        private void OnClickResponsibleHandle(Element e)
        {
            List<int> rowsSelected = this.Q("#responsible_list").SelectedRowsId(false);
            if (rowsSelected.Count <= 0)
            {
                this.Alert("请选择追责记录！");
                return;
            }

            // The target status comes from the change_status_to attribute of the clicked button or
            // menu item; a value outside the six known statuses alerts and stops before any
            // confirmation.
            int changeTo = e.Attr("change_status_to").ToInteger();

            string info = string.Empty;
            switch (changeTo)
            {
                case (int)ResponsibleStatus.RESPONSIBLE_PASS:
                    info = "审核";
                    break;
                case (int)ResponsibleStatus.RESPONSIBLE_INIT:
                    info = "驳回审核";
                    break;
                case (int)ResponsibleStatus.RESPONSIBLE_REMOVE:
                    info = "撤销";
                    break;
                case (int)ResponsibleStatus.RESPONSIBLE_COMPLETE:
                    info = "完成";
                    break;
                case (int)ResponsibleStatus.RESPONSIBLE_SUBMIT:
                    info = "提交";
                    break;
                case (int)ResponsibleStatus.RESPONSIBLE_BACK_EDIT:
                    info = "返回编辑";
                    break;
                default:
                    Alert("错误的操作类型");
                    return;
            }

            // The confirmation text uses the action name chosen above, for example the pass status
            // asks to review the selected records.
            if (!Confirm("确定要" + info + "选中的追责记录吗？"))
                return;

            // Failures are shown in a window kept in errorWin, and every selected row is rebound
            // afterward.
            IList error = (IList)DB.Call("oa.HeldResponsible.changeStatus", rowsSelected, changeTo);
            if (error.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = "批量追责失败列表",
                    Key = "order_id",
                    Head = new TupleList() { { "order_no", "追责编号" }, { "error", "错误原因" } },
                    Rows = error
                });
            }
            this.RefreshSelectedOrders(rowsSelected);
        }
        [SelectChanged("#responsible_flag"), Command("#mnu_chg_flag > li")]
        private void OnChgFlag(Element e)
        {
            int flagID;
            // When the selector's checked option has the unuse attribute, the selector is reset to
            // 0 and no flag is changed.
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            // A menu item gives its flag from the value attribute (0 if absent); the selector
            // gives its integer value.
            flagID = (e.TagName == "li") ? e.AttrInt("value", 0) : e.IntegerValue;

            // Without selected rows the flag choice is ignored.
            List<int> ids = this.Q("#responsible_list").SelectedRowsId(false);
            if (ids.Count == 0)
            {
                return;
            }

            DB.Call("oa.HeldResponsible.changeFlag", ids, flagID);
            this.RefreshSelectedOrders(ids);
        }
        [Command("#dynamic_handle > li")]
        private void OnDynamicHandle(Element e)
        {
            int flagID;
            if (e.TagName != "li" && e.Q("option:checked").AttrExists("unuse"))
            {
                e.SetValue(0);
                return;
            }
            flagID = (e.TagName == "li") ? e.AttrInt("value", 0) : e.IntegerValue;
            string ops = e.Text;
            List<Element> rowsSelected = this.Q("#responsible_list").SelectedRows();
            if (rowsSelected.Count == 0)
            {
                return;
            }
            // Selected rows must all share one status; mixed statuses alert and stop.
            List<int> rowsTypeList = rowsSelected.Select(x => x.GetData("status", 0)).Distinct().ToList();
            if (rowsTypeList.Count > 1)
            {
                this.Alert("所选单据处理状态不一致！");
                return;
            }
            // The reason prompt is titled with the clicked operation's text and may be left empty,
            // up to 500 characters.
            TextInput param = new TextInput()
            {
                Title = "请填写" + ops + "原因",
                AllowEmpty = true,
                Wide = true,
                MaxLength = 500
            };
            if (DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { param }) == IDOK)
            {
                string value = param.Value;
                List<int> refreshIds = rowsSelected.Select(r => r.RecId()).Distinct().ToList();

                // flagID here is the operation rec_id taken from the menu item's value, sent with
                // the distinct record ids and the entered reason.
                IList<object> error = (IList<object>)DB.Call("oa.HeldResponsible.dynamicOperate", refreshIds, flagID, value);
                if (error != null && error.Count > 0)
                {
                    ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "处理失败列表",
                        Key = "id",
                        Head = new TupleList() { { "no", "追责编号" }, { "error", "失败原因" } },
                        Rows = error
                    });
                }
                this.RefreshSelectedOrders(refreshIds);
            }
        }
        [Click("#btn_flag")]
        private void OnClickFlag()
        {
            // After the flag dialog closes, the flag selector and the flag menu are reloaded so
            // changed flags appear.
            this.DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.HELD_RESPONSIBLE);
            this.Q("#responsible_flag").DbRefresh();
            this.Q("#mnu_chg_flag").Xcall("refresh", -2);
        }
        [Click("#btn_create_model")]
        private void OnClickCreateModel()
        {
            this.DoModal<HeldResponsibleModelWindow, object>(null, new object());
        }
        /// <summary>
        /// Order type 0 rebinds through the plain batch query and any other value through the sales
        /// one; ids are matched on the rec_id column.
        /// </summary>
        private void RefreshSelectedOrders(List<int> ids, bool force = true)
        {
            if (orderType == 0)
                this.RebindSelected("#responsible_list", "oa.HeldResponsible.batchQuery", "rec_id", ids, "oa.HeldResponsible.query", force);
            else
                this.RebindSelected("#responsible_list", "oa.HeldResponsible.batchQuerySales", "rec_id", ids, "oa.HeldResponsible.querySales", force);
        }

        #region 图片加载
        [Click("#btn_add_image")]
        private void OnAddImage()
        {
            Element rowSelected = Q("#responsible_list >tr:checked");
            if (rowSelected == null)
            {
                Alert("请选择追责");
                return;
            }
            TextInput param = new TextInput()
            {
                Title = "请输入图片URL："
            };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { param }) != IDOK)
            {
                return;
            }
            string url = param.Value;
            string s = url.Substring(0,url.Length>=7?7:url.Length);
            if (s!="http://" && s!="https:/")
            {
                Alert("URL只支持HTTP或HTTPS");
                return;
            }

            // The picture is only added on screen; it is stored when OnSave runs.
            Element el_img = new Element("picture");
            Element div = new Element("div");
            div.Append(el_img);
            Q("#image_area").Append(div);
            ImageService.SetElement(el_img, url);
        }
        [Click("#btn_upload_image")]
        private void OnUploadImage()
        {
            Element rowSelected = Q("#responsible_list >tr:checked");
            if (rowSelected == null)
            {
                Alert("请选择追责");
                return;
            }
            string resultFile = Utils.GetOpenFile(Hwnd(), "PNG,JPG,GIF|PNG;*.png;JPG;*.jpg;GIF;*.gif;|");
            if (string.IsNullOrEmpty(resultFile))
            {
                return;
            }
            // A null upload result means nothing is added.
            var json = ImageService.UploadToCOS(Hwnd(), resultFile);
            if (null == json)
            {
                return;
            }
            Element el_img = new Element("picture");
            Element div = new Element("div");
            div.Append(el_img);
            Q("#image_area").Append(div);
            ImageService.SetElement(el_img, json);
        }
        [Click("#btn_clean_image")]
        private void OnCleanImage()
        {
            Element rowSelected = Q("#responsible_list >tr:checked");
            if (rowSelected == null)
            {
                Alert("请选择追责");
                return;
            }
            // Confirmation comes before the stored-image check, and the check reads the row's
            // saved image_urls, not what the area currently shows.
            if (!Confirm("确定要清空此追责的图片？"))
            {
                return;
            }
            if (rowSelected.GetData("image_urls", string.Empty) == string.Empty)
            {
                Alert("无图片可删除");
                return;
            }
            // Only the on-screen area is cleared; the record keeps its images until OnSave writes
            // the empty list.
            Q("#image_area").Clear();
        }
        [Click("#btn_save")]
        private void OnSave()
        {
            Element rowSelected = Q("#responsible_list >tr:checked");
            if (rowSelected == null)
            {
                Alert("请选择追责");
                return;
            }
            string imageUrl = string.Empty;
            // Each picture's original_url plus a space is appended, so two 10-character URLs give
            // 22 characters.
            ForEach(element => {
                string url = element.Attr("original_url");
                imageUrl += url + " ";
            }, "#image_area > div > picture");
            // A total over 2048 characters stops the save and nothing is written.
            if (imageUrl.Length > 2048)
            {
                Alert("图片过多或URL过长(超过了2048字符)");
                return;
            }
            DB.Exec("oa.HeldResponsible.addImage", rowSelected.Attr("rec_id"), imageUrl);

            // The list and the log tab are reloaded after saving.
            Q("#responsible_list").DbRefresh();
            Q("#held_responsible_log").DbRefresh();
        }
        [MouseEvent("#image_area > div", 0x8003)]
        private void ClickDelIcon(Htmlayout.Element e, MouseArguments evt)
        {
            RECT icon_area = e.GetLocation(ElementAreas.FORE_IMAGE_AREA);
            // A click outside the element's foreground image area opens the picture's
            // original_image through the shell and returns; a click inside it removes the picture.
            if (evt.X > icon_area.Right || evt.X < icon_area.Left || evt.Y < icon_area.Top || evt.Y > icon_area.Bottom)
            {
                string imageUrl = e.Child(0).Attr("original_image");
                if (string.IsNullOrEmpty(imageUrl))
                {
                    return;
                }
                System.Diagnostics.Process.Start(imageUrl);
                return;
            }
            Element rowSelected = Q("#responsible_list >tr:checked");
            if (rowSelected == null)
            {
                Alert("请选择追责");
                return;
            }
            if (!Confirm("确定要删除此图片？"))
            {
                return;
            }
            // Deleting only removes the picture from the screen; OnSave must run to store the
            // change.
            e.Destroy();
        }
        #endregion
    }
}
