/*
 * Manages external production orders in a paged list and binds a set of bottom tabs for the
 * selected order, one tab at a time. The display mode in type is read from local config at load,
 * written back when the user changes it, and passed to the list query and to the material and
 * product tab queries. Selecting a row sets processExtId, which save and arrive require to be
 * nonzero. The material tab enables or locks its edit buttons and row fields from the order status
 * and from whether any material still waits to arrive. Order state changes go through
 * BatchProcess, which sends the selected ids to a named server call and then either lists the
 * returned errors or refreshes the rows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Window(View = "goods/bom_process/process_ext_mgr.html", Title = "采购生产单管理", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class ProcessExtMgrWindow : BaseWindow<object>
    {
        /// <summary>
        /// Keeps the last error list window opened by BatchProcess.
        /// </summary>
        private ErrorListWindow errorWin;

        /// <summary>
        /// Display mode that changeType handles as 1 or 2. It is loaded from and saved to the
        /// config key process_ext_type, and it is passed as the trailing argument of the list and
        /// tab queries.
        /// </summary>
        private int type = 1;
        /// <summary>
        /// Record id of the order chosen in the list. It stays 0 until OnSelectProcess runs, and
        /// OnSave and OnArrive refuse to act while it is 0.
        /// </summary>
        private int processExtId = 0;

        //解决更新总金额问题
        private uint lastChangeUid;

        public ProcessExtMgrWindow()
        {
        }

        protected override void OnLoad()
        {            
            // Falls back to mode 1 when no mode is stored yet.
            type = Model.LDB.Cfg.Get("process_ext_type", 1);
            changeType();

            // Each tab list is only attached to its query here. The binding with arguments happens
            // in OnBindTab when a tab is shown.
            Q("#material_list").Xcall("attach", "process.ext.ProcessExt.getMaterialInfo");
            Q("#product_list").Xcall("attach", "process.ext.ProductExt.getProcessDetail");
            Q("#purchase_order_list").Xcall("attach", "process.ext.ProcessExt.getPurchaseInfo");
            Q("#stockin_list").Xcall("attach", "process.ext.ProcessExt.getStockInInfo");
            Q("#process_ext_log_list").Xcall("attach", "process.ext.ProcessExt.getLog");
            // Runs a first search so the order list is filled as soon as the window opens.
            OnClickSearch();
        }


        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Gathers every [qp] input in the filter bar as query parameters. The current mode is
            // passed after them as an extra argument.
            Dictionary<string, Object> queryParams = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#process_ext_list").DbPageBind("process.ext.ProcessExt.query", queryParams, type);
        }

        [MouseClick("#opt_query_mode>option")]
        private void OnClickQueryMode(Element e)
        {
            // The clicked option carries the mode in its mode attribute. A missing attribute gives
            // 0, which changeType does not handle, so the button label stays as it was.
            type = e.AttrInt("mode", 0);
            // Stores the mode so the next OnLoad starts with it.
            Model.LDB.Cfg["process_ext_type"] = type;
            changeType();
            OnClickSearch();
        }

        private void changeType()
        {
            // Only modes 1 and 2 change the button label. Any other value leaves it untouched.
            switch (type)
            {
                case 1:
                    Q("#btn_query_type").SetText("按小时展示", true);
                    break;
                case 2:
                    Q("#btn_query_type").SetText("按天数展示", true);
                    break;
            }
        }

        /// <summary>
        /// 添加物料
        /// </summary>
        [Click("#btn_new")]
        private void OnNew()
        {
            // Multiple lets the picker return several specs. On OK, SpecIds and SpecNos are read
            // below as parallel lists indexed by i.
            GoodsSpecSelectParams win_param = new GoodsSpecSelectParams() { Multiple = true };
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, win_param) == IDOK)
            {
                List<int> spec_ids = win_param.SpecIds;
                List<int> actual_spec_ids = new List<int>();
                List<string> spec_nos = win_param.SpecNos;
                for (int i = 0; i < spec_ids.Count; i++)
                {
                    // A spec counts as already added only if a row with that spec_id exists and is
                    // not marked deleted. A row removed in this session can therefore be added
                    // again as a new row.
                    Element row = Q(string.Format("#material_list >tr[data-spec_id={0}]:not([deleted])", spec_ids[i]));
                    if (row != null)
                    {
                        Alert("物料【" + spec_nos[i] + "]】已添加！");
                        continue;
                    }
                    else
                    {
                        actual_spec_ids.Add(spec_ids[i]);
                    }
                }
                if (actual_spec_ids.Count > 0)
                {
                    int rec_id = 0;
                    Element template = Q("#material_template > tr");
                    Element list = Q("#material_list");
                    // Details for all accepted specs are fetched in one call. Each returned row is
                    // cloned from the template and appended to the list.
                    Model.RowSet rows = Model.DB.Rows("process.ext.ProcessExt.getSpecs", actual_spec_ids);
                    foreach (Model.Row addRow in rows)
                    {
                        rec_id = (int)addRow["spec_id"];
                        Element elNew = template.Clone();
                        // rec_id 0 marks the row as unsaved, which is how OnSave later puts it in
                        // the insert list.
                        elNew.AppendTo(list).Bind(addRow, "spec_id", "process.ext.ProcessExt.getSpecs").SetAttr("rec_id", 0);
                        // The provider picker is set apart from Bind, to 0 when the spec row has
                        // no provider_id.
                        elNew.Q("[qp=provider_id]").Value = addRow.GetValue("provider_id", 0);
                    }                
                }
            }
        }

        [Click("#btn_del")]
        [DblClickTR("#material_list")]
        private void OnDeleteClick()
        {
            // Only checked data rows are affected. With none checked, nothing happens.
            List<Element> sels = A("#material_list > tr:not(.header):checked");
            if (sels.Count == 0)
            {
                return;
            }
            sels.ForEach((Element el) =>
            {
                // Rows are only marked deleted and unchecked, not removed. OnSave can then still
                // find saved ones and send their rec_id as deletes.
                el.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
            });

            // Refreshes the list after the attribute changes, then calls the list's fix_seq script
            // function.
            this.Q("#material_list").Update(true).Xcall("fix_seq");
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            // Saving needs an order chosen in the list, because every row sent carries
            // processExtId.
            if (processExtId == 0)
            {
                Alert("当前未选中外部生产单!");
                return;
            }
            Element list = Q("#material_list");

            // Rows are sorted into three batches that go to the server together in one
            // saveMaterial call.
            List<Dictionary<string, object>> insert = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> update = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> delete = new List<Dictionary<string, object>>();

            bool isNotCorrect = false;

            if (isNotCorrect)
            {
                return;
            }

            // First pass validates every row that is neither deleted nor a header, and queues only
            // those with rec_id 0 as inserts. Saved rows are checked here too, but they are sent
            // only by the third pass and only if changed.
            list.ForEach((Element element) =>
            {
                // After one row fails, the flag makes each remaining callback return at once.
                if (isNotCorrect)
                {
                    return;
                }

                Dictionary<string, object> p = element.Fields(true, "spec_no", "spec_id", "rate", "unit_id", "num", "price", "real_num", "material_remain_arrive_time", "estimate_arrive_date");

                // status is read from the row data, defaults to 0, and is sent only with inserts.
                p.Add("status", element.GetData("status", 0));
                Object objVal = element.Q("[qp=provider_id]").Value;
                // An empty provider picker is sent as 0.
                if (objVal == null)
                {
                    objVal = 0;
                }
                p.Add("provider_id", objVal);

                // checkFields shows its own alert, so the pass only records the failure.
                if (!checkFields(p))
                {
                    isNotCorrect = true;
                    return;
                }
                p.Add("process_ext_id", processExtId);

                int recId = element.RecId();
                if (recId == 0)
                {
                    insert.Add(p);
                }
            }, "tr:not([deleted]):not(.header)");

            if (isNotCorrect)
            {
                return;
            }

            // Second pass turns deleted rows with a nonzero rec_id into deletes. Deleted rows that
            // were never saved are dropped without any server call.
            list.ForEach((Element element) =>
            {
                int recId = element.RecId();
                if (recId != 0)
                {
                    Dictionary<string, object> p = element.Fields(true, "spec_no");
                    p.Add("rec_id", recId);
                    p.Add("process_ext_id", processExtId);
                    delete.Add(p);
                }
            }, "tr[deleted]:not(.header)");



            // Third pass: only changed rows that already exist on the server become updates.
            // Deleted rows are excluded, because the second pass already sends them as deletes.
            list.ForEach((Element element) =>
            {
                if (isNotCorrect)
                {
                    return;
                }

                // Same fields as the first pass but without status. process_ext_id and rec_id are
                // added below for the saved row.
                Dictionary<string, object> p = element.Fields(true, "spec_no", "spec_id", "rate", "unit_id", "num", "price", "real_num", "material_remain_arrive_time", "estimate_arrive_date");
                p.Add("provider_id", element.Q("[qp=provider_id]").Value);
                if (p["provider_id"] == null)
                {
                    p["provider_id"] = 0;
                }
                // A changed saved row that fails validation blocks the whole save, even when
                // inserts were already collected.
                if (!checkFields(p))
                {
                    isNotCorrect = true;
                    return;
                }
                int recId = element.RecId();
                if (recId != 0)
                {
                    p.Add("process_ext_id", processExtId);
                    p.Add("rec_id", recId);
                    update.Add(p);
                }
            }, "tr[changed]:not([deleted]):not(.header)");

            if (isNotCorrect)
            {
                return;
            }

            // Nothing is sent when all three lists are empty, and then no success message appears.
            if (insert.Count > 0 || update.Count > 0 || delete.Count > 0)
            {
                Model.DB.Call("process.ext.ProcessExt.saveMaterial", insert, update, delete, processExtId);
                // After saving, the order list is refreshed and the material tab is cleared and
                // rebound from the server, so the rows show what was stored.
                Q("#process_ext_list").DbRefresh();
                Q("#material_list").ListViewClear();
                Q("#material_list").DbBind("process.ext.ProcessExt.getMaterialInfo", processExtId, type);
                Alert("保存成功！");
            }
        }

        [Click("#btn_arrive")]
        private void OnArrive()
        {
            if (processExtId == 0)
            {
                Alert("当前未选中外部生产单!");
                return;
            }
            // Arrive acts on the checked material rows.
            List<Element> sels = A("#material_list > tr:not(.header):checked");
            if (sels == null || sels.Count == 0)
            {
                Alert("当前未选择物料");
                return;
            }
            List<Dictionary<string, object>> arriveList = new List<Dictionary<string, object>>();

            bool isNotCorrect = false;

            sels.ForEach((Element element) =>
            {
                if (isNotCorrect)
                {
                    return;
                }

                int recId = element.RecId();
                Dictionary<string, object> p = element.Fields(true, "spec_no");
                int status = element.GetData("status", 0);
                // A saved row is queued only while its status is WAIT_ARRIVE; saved rows in other
                // statuses are skipped silently. Any unsaved row aborts the whole action with an
                // alert.
                if (recId != 0)
                {
                    if (status == ProcessExtStatus.WAIT_ARRIVE)
                    {
                        p.Add("rec_id", recId);
                        p.Add("process_ext_id", processExtId);
                        arriveList.Add(p);
                    }
                }
                else
                {
                    Alert("物料【" + p.GetValue("spec_no", string.Empty) + "未被保存！请先保存，再执行【到货】操作");
                    isNotCorrect = true;
                    return;
                }
            });

            if (isNotCorrect)
            {
                return;
            }
            // If no checked row was waiting, no call is made and no alert is shown.
            if (arriveList.Count > 0)
            {
                Model.DB.Call("process.ext.ProcessExt.arriveSpec", arriveList, processExtId);
                // The list is rebound first so the statuses scanned next are the ones after
                // arrival.
                Q("#material_list").ListViewClear();
                Q("#material_list").DbBind("process.ext.ProcessExt.getMaterialInfo", processExtId, type);
                // isUpdate ends true only when no remaining row is still WAIT_ARRIVE. An empty
                // list also leaves it true.
                bool isUpdate = true;

                Q("#material_list").ForEach((Element element) =>
                {
                    int status = element.GetData("status", 0);

                    if (status == ProcessExtStatus.WAIT_ARRIVE)
                    {
                        isUpdate = false;
                    }
                }, "tr:not([deleted]):not(.header)");
                if (isUpdate)
                {
                    bool needAuto = true;
                    // With no checked order row, the method returns before the completion alert.
                    Element el = Q("#process_ext_list > tr:checked");
                    if (el == null)
                    {
                        return;
                    }
                    // Only an order in WAIT_PRODUCE asks whether to move into production, and
                    // declining sends needAuto false. Orders in any other status always send true.
                    int status = el.GetData("status", ProcessExtStatus.PRESTART);
                    if (status == ProcessExtStatus.WAIT_PRODUCE && !Confirm("物料已到齐，生产单是否要进入生产中？"))
                    {
                        needAuto = false;
                    }
                    // Only a result of 1 refreshes the list and locks the material tab, the same
                    // way OnBindTab locks it.
                    int ret = (int)Model.DB.Call("process.ext.ProcessExt.updateArriveDateAndStatus", processExtId, needAuto);
                    if (ret == 1)
                    {
                        Q("#process_ext_list").DbRefresh();
                        Q("#btn_arrive").SetAttr("disabled", string.Empty);
                        Q("#btn_save").SetAttr("disabled", string.Empty);
                        Q("#btn_new").SetAttr("disabled", string.Empty);
                        Q("#btn_del").SetAttr("disabled", string.Empty);
                        Q("#material_list").ForEach((Element element) =>
                        {
                            element.Field("provider_id").SetState(ElementState.STATE_DISABLED, 0);
                            element.Field("rate").SetState(ElementState.STATE_DISABLED, 0);
                            element.Field("num").SetState(ElementState.STATE_DISABLED, 0);
                            element.Field("price").SetState(ElementState.STATE_DISABLED, 0);
                            element.Field("real_num").SetState(ElementState.STATE_DISABLED, 0);
                            element.Field("estimate_arrive_date").SetState(ElementState.STATE_DISABLED, 0);
                            element.Field("real_arrive_date").SetState(ElementState.STATE_DISABLED, 0);
                        }, "tr:not([deleted]):not(.header)");
                    }
                }
                Alert("到货完成！");
            }
        }

        [ClickTR("#process_ext_list")]
        [Expanded("#bottom_tabs")]
        private void OnSelectProcess()
        {
            // Uses the checked order row. With none checked, the tabs keep their previous content.
            Element el = Q("#process_ext_list > tr:checked");
            if (el == null)
            {
                return;
            }
            // Sets the id that save, arrive and the tab bindings use.
            this.processExtId = el.RecId();
            int productId = el.GetData("product_id", 0);
            int productStatus = el.GetData("status", ProcessExtStatus.PRESTART);

            // BindTab hands the tab name and element, plus these three values, to OnBindTab. The
            // order status then decides the material tab's button states.
            this.BindTab("#bottom_tabs", new Action<string, Element, int, int, int>(OnBindTab), processExtId, productId, productStatus);
        }

        private void OnBindTab(String name, Element el, int processExtId, int productId, int productStatus)
        {
            switch (name)
            {
                case "material_list":
                    // Binding runs before the scan below, so isUpdate reflects the freshly loaded
                    // rows.
                    Q("#material_list").DbBind("process.ext.ProcessExt.getMaterialInfo", processExtId, type);
                    bool isUpdate = true;
                    List<Element> lstMaterial = A("#material_list > tr:not([deleted]):not(.header)");
                    lstMaterial.ForEach((Element element) =>
                    {
                        int status = element.GetData("status", 0);
                        if (status == ProcessExtStatus.WAIT_ARRIVE)
                        {
                            isUpdate = false;
                        }
                    });
                    // Up to SUBMITTED, arrive is disabled. Editing is locked only when rows exist
                    // and none waits to arrive. For example, two rows that are both not waiting
                    // lock every field, while an empty list keeps save, new and delete enabled.
                    if (productStatus <= ProcessExtStatus.SUBMITTED)
                    {
                        Q("#btn_arrive").SetAttr("disabled", string.Empty);
                        if (lstMaterial != null && lstMaterial.Count > 0 && isUpdate)
                        {
                            Q("#btn_save").SetAttr("disabled", string.Empty);
                            Q("#btn_new").SetAttr("disabled", string.Empty);
                            Q("#btn_del").SetAttr("disabled", string.Empty);
                            Q("#material_list").ForEach((Element element) =>
                            {
                                element.Field("provider_id").SetState(ElementState.STATE_DISABLED, 0);
                                element.Field("rate").SetState(ElementState.STATE_DISABLED, 0);
                                element.Field("num").SetState(ElementState.STATE_DISABLED, 0);
                                element.Field("price").SetState(ElementState.STATE_DISABLED, 0);
                                element.Field("real_num").SetState(ElementState.STATE_DISABLED, 0);
                                element.Field("estimate_arrive_date").SetState(ElementState.STATE_DISABLED, 0);
                                element.Field("real_arrive_date").SetState(ElementState.STATE_DISABLED, 0);
                            }, "tr:not([deleted]):not(.header)");
                        }
                        else
                        {
                            Q("#btn_save").RemoveAttr("disabled");
                            Q("#btn_new").RemoveAttr("disabled");
                            Q("#btn_del").RemoveAttr("disabled");
                        }
                    }
                    else if (productStatus <= ProcessExtStatus.PRODUCING)
                    {
                        Q("#btn_save").SetAttr("disabled", string.Empty);
                        Q("#btn_new").SetAttr("disabled", string.Empty);
                        Q("#btn_del").SetAttr("disabled", string.Empty);
                        Q("#btn_arrive").RemoveAttr("disabled");
                        if (isUpdate)
                        {
                            Q("#btn_arrive").SetAttr("disabled", string.Empty);
                        }
                    }
                    else
                    {
                        // Any later status locks every material action.
                        Q("#btn_save").SetAttr("disabled", string.Empty);
                        Q("#btn_new").SetAttr("disabled", string.Empty);
                        Q("#btn_del").SetAttr("disabled", string.Empty);
                        Q("#btn_arrive").SetAttr("disabled", string.Empty);
                    }
                    break;
                case "product_list":
                    // The product tab also needs productId and the mode.
                    Q("#product_list").DbBind("process.ext.ProductExt.getProcessSingleDetail", processExtId, productId, type);
                    break;
                case "purchase_order_list":
                    // These tabs find their list inside the passed tab element rather than
                    // searching the whole window.
                    el.Q("#purchase_order_list").DbBind("process.ext.ProcessExt.getPurchaseInfo", processExtId);
                    break;
                case "stockin_list":
                    el.Q("#stockin_list").DbBind("process.ext.ProcessExt.getStockInInfo", processExtId);
                    break;
                case "process_ext_log_list":
                    el.Q("#process_ext_log_list").DbBind("process.ext.ProcessExt.getLog", processExtId);
                    break;
            }
        }


        [Expanded("#bottom_tabs")]
        private void OnChangeTabs()
        {
            // Re-runs the selection logic so the newly shown tab is bound for the current order.
            OnSelectProcess();
        }

        /// <summary>
        /// 递交订单
        /// </summary>
        [Click("#btn_submit")]
        [Command("#mnu_submit")]
        private void OnClickSumbit()
        {
            // The menu and toolbar actions below differ only in the server call and the confirm
            // and error texts they pass to BatchProcess.
            BatchProcess("process.ext.ProcessExt.submit", "确定递交选中的生产单吗？", "生产单递交失败原因");
        }

        /// <summary>
        /// 审核订单
        /// </summary>
        [Click("#btn_check")]
        [Command("#mnu_check")]
        private void OnClickOrderCheck()
        {
            BatchProcess("process.ext.ProcessExt.check", "确定要审核选中的生产单吗？", "生产单审核失败原因");
        }

        /// <summary>
        /// 返回草稿
        /// </summary>
        [Click("#btn_toedit")]
        [Command("#mnu_toedit")]
        private void OnClickOrderToedit()
        {
            BatchProcess("process.ext.ProcessExt.toEdit", "确定要返回编辑选中的生产单吗？", "生产单返回编辑失败原因");
        }

        /// <summary>
        /// 生产单拆分
        /// </summary>
        [Click("#btn_split")]
        [Command("#mnu_split")]
        private void OnClickOrderSplit()
        {
            // Every selected order must have num of at least 2 and be PRODUCING. The first order
            // that fails either check stops the action with an alert, and no window opens.
            List<Element> process = Q("#process_ext_list").SelectedRows();
            List<int> ids = Q("#process_ext_list").SelectedRowsId();
            if (process.Count == 0)
            {
                Alert("请选择生产单");
                return;
            }
            foreach (Element el in process)
            {
                int num = el.Field("num").IntegerValue;
                if (num < 2)
                {
                    Alert("生产单中的货品数量＞1，才可拆分");
                    return;
                }
                int status = el.GetData("status", 0).ToInteger();
                if (status != ProcessExtStatus.PRODUCING)
                {
                    Alert("请拆分生产中的生产单");
                    return;
                }
            }
            Q("#process_ext_list").SelectedRowsId();

            // The split window receives the selected ids, and the list is refreshed only on OK.
            if (DoModal<ProcessExtSplitWindow, List<int>>(null, ids) == IDOK)
            {
                Q("#process_ext_list").DbRefresh();
            }
        }

        /// <summary>
        /// 开始生产
        /// </summary>
        [Command("#mnu_produce")]
        private void OnClickOrderProduce()
        {
            BatchProcess("process.ext.ProcessExt.produce", "确定要开始生产吗？", "生产单开始生产失败原因");
        }

        /// <summary>
        /// 上一工序
        /// </summary>
        [Click("#btn_moveup")]
        [Command("#mnu_moveup")]
        private void OnClickOrderMoveUp()
        {
            BatchProcess("process.ext.ProcessExt.previous", "确定要返回上一工序吗？", "生产单返回上一工序失败原因");
        }

        /// <summary>
        /// 下一工序
        /// </summary>
        [Click("#btn_movedown")]
        [Command("#mnu_movedown")]
        private void OnClickOrderMoveDown()
        {
            BatchProcess("process.ext.ProcessExt.next", "确定要进入下一工序吗？", "生产单进入下一工序失败原因");
        }

        /// <summary>
        /// 生产完成
        /// </summary>
        [Click("#btn_complete")]
        [Command("#mnu_complete")]
        private void OnClickOrderComplete()
        {
            BatchProcess("process.ext.ProcessExt.complete", "确定要生产完成吗？", "生产单生产完成失败原因");
        }

        /// <summary>
        /// 取消生产
        /// </summary>
        [Click("#btn_stop")]
        [Command("#mnu_stop")]
        private void OnClickOrderCancel()
        {
            BatchProcess("process.ext.ProcessExt.cancel", "确定要取消选中的生产单吗？", "生产单取消失败原因");
        }

        [Click("#btn_transform_material")]
        private void OnClickProcessFinish()
        {
            BatchProcess("process.ext.ProcessExt.transform", "确定要选中的生产单一键转换物料吗？", "生产单转换物料失败原因");
        }


        /// <summary>
        /// sql names the server call. tip is an optional confirmation text that is skipped when
        /// empty, and error becomes the title of the error list.
        /// </summary>
        private void BatchProcess(string sql, string tip, string error)
        {
            List<int> ids = Q("#process_ext_list").SelectedRowsId();
            if (ids.Count == 0)
            {
                Alert("请选择生产单");
                return;
            }
            if (!string.IsNullOrEmpty(tip) && Confirm(tip) == false)
            {
                return;
            }
            // The server returns a list of failures. A non-empty list opens the error window keyed
            // by order_id with order_no and error columns, and no rows are refreshed.
            IList rets = Model.DB.Call(sql, ids) as IList;
            if (rets.Count > 0)
            {
                errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                {
                    Title = error,
                    Key = "order_id",
                    Head = new CommonUtil.TupleList
                    {
                        {"order_no", "生产单编号"},
                        {"error", "错误原因"},
                    },
                    Rows = rets
                });
                return;
            }

            // On full success, the affected rows are rebound first and the search is then run
            // again.
            this.RefreshSelectedOrders(ids);
            OnClickSearch();
            Alert("操作成功");
        }

        [Click("#btn_all_collection")]
        private void OnClickLackStockGather()
        {
            if (Confirm("确定根据筛选条件进行物料汇总?") == false)
            {
                return;
            }

            // The status filter is a comma-separated string. An empty value splits into one empty
            // entry, which is rejected.
            Dictionary<String, Object> queryParams = Q(".flat_bar").ToQueryParam("[qp]");
            String[] statuses = ((String)queryParams["status"]).Split(',');
            if (statuses.Length == 1 && statuses.GetValue(0) == String.Empty)
            {
                Alert("生产状态请选择待采购物料、待生产、生产中");
                return;
            }
            // Every chosen status must lie between WAIT_PRODUCE and PRODUCING inclusive. A filter
            // that also holds a status above PRODUCING is rejected as a whole.
            for (int i = 0; i < statuses.Length; i++)
            {
                if (statuses.GetValue(i).ToInteger() < ProcessExtStatus.WAIT_PRODUCE || statuses.GetValue(i).ToInteger() > ProcessExtStatus.PRODUCING)
                {
                    Alert("生产状态请选择待采购物料、待生产、生产中");
                    return;
                }
            }
            ProcessExtCollectionParams winParams = new ProcessExtCollectionParams();
            // Here the ids stay null and the filter parameters are passed. The selection variant
            // below passes ids instead.
            winParams.processExtIds = null;
            winParams.queryParams = queryParams;
            DoModal<ProcessExtCollectWindow, ProcessExtCollectionParams>(null, winParams);
        }

        [MouseClick("#btn_select_collection")]
        private void OnClickSelectGather()
        {
            List<Element> process = Q("#process_ext_list").SelectedRows();
            List<int> ids = Q("#process_ext_list").SelectedRowsId();
            if (process.Count == 0)
            {
                Alert("请选择生产单");
                return;
            }
            foreach (Element el in process)
            {
                int status = el.GetData("status", 0).ToInteger();
                // Same inclusive status range as the filter check, applied to each selected order.
                if (status < ProcessExtStatus.WAIT_PRODUCE || status > ProcessExtStatus.PRODUCING)
                {
                    Alert("请选中待采购物料、待生产、生产中的生产单进行物料汇总");
                    return;
                }
            }
            ProcessExtCollectionParams winParams = new ProcessExtCollectionParams();
            winParams.processExtIds = ids;
            DoModal<ProcessExtCollectWindow, ProcessExtCollectionParams>(null, winParams);
        }

        /// <summary>
        /// 提醒设置
        /// </summary>
        [Click("#btn_remind")]
        private void OnClickOrderRemind()
        {
            // The list is refreshed after the reminder dialog closes, whatever its result.
            DoModal<ProcessExtFlagWindow, int>(null, 0);
            Q("#process_ext_list").DbRefresh();
        }

        /// <summary>
        /// 重新订单选择前的选中状态
        /// </summary>
        private void RefreshSelectedOrders(List<int> ids)
        {
            this.RebindSelected("#process_ext_list", "process.ext.ProcessExt.querySome", "rec_id", ids, "process.ext.ProcessExt.query", true);
        }

        #region 编辑列表

        [DblClickTR("#process_ext_list")]
        private void OnDoubleClickList()
        {
            Element row = Q("#process_ext_list>tr:checked");

            int rec_id = row.RecId();

            // Opens the edit window for the checked order and refreshes the list only on OK.
            if (DoModal<ProcessExtNewWindow, int>(null, rec_id) == IDOK)
            {
                Q("#process_ext_list").DbRefresh();
            }
        }

        #endregion 编辑列表

        #region 右键菜单

        [UpdatePopupUI("#process_ext_menu")]
        private void OnInitPopupMenu(Element e)
        {
            // Menu items are enabled by the checked order's status. With no checked row, their
            // states are left as they were.
            Element row = Q("#process_ext_list>tr:checked");
            if (row != null)
            {
                int status = row.GetData("status", 0).ToInteger();
                int productId = row.GetData("product_id", 0).ToInteger();

                e.ForEach((it) => { it.ChangeState(status != ProcessExtStatus.PRESTART, ElementState.STATE_DISABLED); }, "#mnu_submit");            //递交
                e.ForEach((it) => { it.ChangeState(status != ProcessExtStatus.SUBMITTED, ElementState.STATE_DISABLED); }, "#mnu_toedit,#mnu_check"); //返回，审核
                // Start production is allowed from WAIT_PRODUCE or ARRIVED.
                e.ForEach((it) => { it.ChangeState(status != ProcessExtStatus.WAIT_PRODUCE && status != ProcessExtStatus.ARRIVED, ElementState.STATE_DISABLED); }, "#mnu_produce"); //开始生产
                e.ForEach((it) => { it.ChangeState(status != ProcessExtStatus.PRODUCING, ElementState.STATE_DISABLED); }, "#mnu_complete"); //生产完成
                // Moving between process steps needs a nonzero product id.
                e.ForEach((it) => { it.ChangeState(productId == 0, ElementState.STATE_DISABLED); }, "#mnu_moveup,#mnu_movedown"); //上一工序，下一工序
            }
        }

        #endregion 右键菜单
        //判空
        private Boolean checkFields(Dictionary<string, object> pars)
        {
            // Rejects a row whose spec_id, num or price is 0 or missing, alerting with the spec
            // number. For example, num 0 produces the purchase quantity alert and returns false
            // before price is checked.
            if (pars.GetValue("spec_id", 0).ToInteger() == 0)
            {
                Alert("未选择物料");
                return false;
            }
            if (pars.GetValue("num", 0).ToDecimal(0) == 0)
            {
                Alert("物料【" + pars.GetValue("spec_no", string.Empty) + "】的【采购数量】不能为0!");
                return false;
            }
            if (pars.GetValue("price", 0).ToDecimal(0) == 0)
            {
                Alert("物料【" + pars.GetValue("spec_no", string.Empty) + "】的【采购单价】不能为0!");
                return false;
            }
            return true;
        }

        [EditValueChanged("#material_list > tr > td:not(.readonly)")]
        private void OnValueChanged(Element e)
        {
            // Stores the UID of the edited cell in lastChangeUid.
            lastChangeUid = e.UID;
            var row = e.SelectParent("tr", 0);
            // The field name comes from the field attribute of the cell's first child.
            var field = e.Child(0).Attr("field");
            // If the cell for this field is marked invalid, focus stays on it and no total is
            // recomputed.
            if (row.Exists($"td[field={field}][invalid]"))
            {
                e.SetState(ElementState.STATE_FOCUS, 0);
            }
            else
            {
                // Only num and price edits recompute the row amount.
                switch (field)
                {
                    case "num":
                        CalcRowTotal(row, 1);
                        break;

                    case "price":
                        CalcRowTotal(row, 2);
                        break;
                }
            }
        }

        private void CalcRowTotal(Element tr, int type)
        {
            decimal num = tr.Field("num").DecimalValue;
            decimal price = tr.Field("price").DecimalValue;
            // amount is num times price passed through ToAmount. For example, num 3 and price 2.5
            // give 7.5 before ToAmount.
            decimal total = Model.ModelUtils.ToAmount(num * price).ToDecimal(0);
            tr.Field("amount").SetValue(total);
        }
    }
}
