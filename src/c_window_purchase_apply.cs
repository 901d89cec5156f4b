/*
 * Dialogs that let a user pick purchase requests and their goods lines, and pass the choice back
 * by filling the args object before closing with IDOK. The single-select window lists requests and
 * shows the lines of the checked one. On confirmation it fills parallel spec, quantity and remark
 * lists plus warehouse, provider and expected time. The multi-select window gathers requests into
 * a second list, then on save fetches all their lines in one database call. A split window edits a
 * request's lines per provider and saves them, and an export window searches and pages request
 * lines.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Control;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Single-request picker; the caller reads specIDs, numArr and remarkArr, which are filled in
    /// the same row order so index i of each list describes the same line.
    /// </summary>
    [Window(View = @"purchase/purchase_apply/purchase_apply_select.html", Title = "采购申请单选择", Style = Style.WS_SYSMENU, Width = 960, Height = 640)]
    class PurchaseApplySelectWindow : BaseWindow<PurchaseApplyParam>
    {
        public PurchaseApplySelectWindow()
        {
        }


        /// <summary>
        /// Prefills the warehouse and provider filters only when the caller supplied nonzero ids,
        /// so a zero id leaves the filter open, then runs the first search.
        /// </summary>
        protected override void OnLoad()
        {
            if (this.args.warehouseID != 0)
                this.Q("[qp=warehouse_id]").SetValue(this.args.warehouseID);

            if (this.args.providerId != 0)
                this.Q("[qp=provider_id]").SetValue(this.args.providerId);

            // Outside service mode the detail-only confirm button is shown, so the user can take
            // either every line or just the checked lines.
            if (!args.isService)
            {
                this.Q("#btn_ok").SetText("选择申请单");
                this.Q("#btn_detail_ok").SetStyleAttr("display", "block");
            }

            this.OnClickSearch();
        }

        [Click(@"#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> data = this.ToQueryParam(".flat_bar", "[qp]");
            // The default status filter "23,25" is used only when the filter bar supplies no
            // status of its own.
            if (!data.ContainsKey("status"))
            {
                data["status"] = "23,25";
            }
            this.Q("#purchase_apply_detail_list").Xcall("attach", "purchase.PurchaseApply.getDetail");
            // In service mode any status filter is dropped, including one the user chose on the
            // form.
            if (args.isService)
            {
                data.Remove("status");
            }
            this.Q("#purchase_apply_list").DbPageBind("purchase.PurchaseApply.query", data);
        }

        [ClickTR("#purchase_apply_list")]
        private void OnClickTr()
        {
            // Clicking a row reloads the detail list for the checked request; nothing happens when
            // no row is checked.
            Element select = this.Q("#purchase_apply_list>tr:checked");
            if (select == null)
                return;

            this.Q("#purchase_apply_detail_list").DbBind("purchase.PurchaseApply.getDetail", select.RecId(), true);
        }

        [Click(@"#btn_ok")]
        [DblClickTR("#purchase_apply_list")]
        private void OnSelectedDClick()
        {
            // Confirm and double-click take every non-header detail row of the checked request,
            // whether or not it is checked.
            this.OnSelected("#purchase_apply_detail_list>tr:not(.header)");
        }

        [Click(@"#btn_detail_ok")]
        private void OnSelectedDetailDClick()
        {
            // This button takes only the detail rows the user checked.
            this.OnSelected("#purchase_apply_detail_list>tr:checked:not(.header)");
        }

        /// <summary>
        /// Validates the checked request, reconciles warehouse and provider, and fills args from
        /// the detail rows matched by the selector; any early return keeps the dialog open.
        /// </summary>
        private void OnSelected(String selected)
        {
            Element purchaseApply = this.Q("#purchase_apply_list > tr:checked");
            if (purchaseApply == null)
            {
                this.Alert("请选择采购申请单！");
                return;
            }

            args.purchaseApplyNo = purchaseApply.Field("purchase_apply_no").StringValue;
            args.purchaseApplyRemark = purchaseApply.Field("remark").StringValue;

            int newWarehouseId = purchaseApply.GetData("warehouse_id", 0);
            // A warehouse mismatch asks for confirmation; confirming keeps the caller's warehouse.
            // Every other case, including a caller warehouse of 0 or isHeldResponsible, takes the
            // request's warehouse. Example: caller 3, request 5, not held responsible → prompt,
            // and args stays 3.
            if (args.warehouseID != 0 && newWarehouseId != args.warehouseID && !args.isHeldResponsible)
            {
                if (this.Confirm("申请单的仓库和采购开单的仓库不一致，是否继续？") == false)
                {
                    return;
                }
            } else
            {
                args.warehouseID = newWarehouseId;
            }
            args.purchaseApplyID = purchaseApply.RecId();
            args.expectedTime = purchaseApply.Field("expected_time").StringValue;

            List<int> specIds = new List<int>();
            List<string> remarkArr = new List<string>();
            List<decimal> numArr = new List<decimal>();
            int providerId = args.providerId;
            // isOne stays true while every nonzero row provider matches one provider; rows with
            // provider 0 never affect it.
            bool isOne = true;

            this.ForEach(
                    element =>
                {
                    specIds.Add(element.GetData("spec_id", 0));
                    remarkArr.Add(element.GetData("remark", String.Empty));
                    // Quantity is the remaining amount, real_num minus ref_num, and a missing or
                    // non-numeric value counts as 0. Example: real 10, ref 4 → 6.
                    numArr.Add(element.GetData("real_num", string.Empty).ToDecimal(0) - element.GetData("ref_num",string.Empty).ToDecimal(0));

                    int providerIdTmp = element.GetData("provider_id", 0).ToInteger();
                    // The first nonzero provider is adopted when none is known yet. Example,
                    // starting at 0: rows 7, 0, 7 → provider 7, isOne true; rows 7, 8 → isOne
                    // false.
                    if(providerId == 0 && providerIdTmp != 0) {
                        providerId = providerIdTmp;
                    } else if(providerId != providerIdTmp && providerIdTmp != 0) {
                        isOne = false;
                    }
                },
                    selected
                );
            // An empty selection, such as unchecked detail rows, aborts with an alert.
            if (specIds.Count == 0)
            {
                this.Alert("请选择货品");
                return;
            }

            // 采购入库供应商必选
            if (!args.isService)
            {
                // Outside service mode a provider is required: mixed or missing providers force
                // the user to pick one. In service mode args.providerId is left as passed in.
                if (!isOne ||  providerId == 0)
                {
                    var userInput = new SelectInput()
                    {
                        Title = "选择供应商:",
                        BindSQL = "setting.PurchaseProvider.listByRight",
                        Value = 0,
                    };
                    // Cancelling the provider picker leaves the dialog open and args line lists
                    // unset.
                    if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { userInput }) != IDOK)
                        return;
                    args.providerId = userInput.Value;
                } else
                {
                    args.providerId = providerId;
                }
            }

            // The lists are assigned only after all checks pass, so the caller never sees partial
            // line data.
            args.specIDs = specIds;
            args.remarkArr = remarkArr;
            args.numArr = numArr;

            this.EndDialog(IDOK);
        }

    }

    /// <summary>
    /// Result of the multi-select window; the line lists come from the database call on save, not
    /// from on-screen rows.
    /// </summary>
    class PurchaseApplyMultParam
    {
        public List<int> purchaseApplyIDs;
        public List<String> purchaseApplyRemarks;
        public int warehouseID;
        public List<Int32> specIDs;
        public List<String> remarkArr;
        public List<Decimal> numArr;
        public String expectedTime;
        public int providerId;
    }

    /// <summary>
    /// Multi-request picker: requests are copied into a selection list, and the saved ids drive one
    /// detail query.
    /// </summary>
    [Window(View = @"purchase/purchase_apply/purchase_apply_mult_select.html", Title = "采购申请单选择", Style = Style.WS_SYSMENU, Width = 960, Height = 640)]
    class PurchaseApplySelectMultWindow : BaseWindow<PurchaseApplyMultParam>
    {
        public PurchaseApplySelectMultWindow()
        {
        }


        protected override void OnLoad()
        {
            if (this.args.warehouseID != 0)
                this.Q("[qp=warehouse_id]").SetValue(this.args.warehouseID);

            if (this.args.providerId != 0)
                this.Q("[qp=provider_id]").SetValue(this.args.providerId);

            // The id and remark lists must exist before any add, delete or clear handler runs, so
            // they are created here on every load.
            args.purchaseApplyIDs = new List<Int32>();
            args.purchaseApplyRemarks = new List<String>();
            this.OnClickSearch();
        }

        [Click(@"#btn_search")]
        private void OnClickSearch()
        {
            Dictionary<string, object> data = this.ToQueryParam(".flat_bar", "[qp]");
            if (!data.ContainsKey("status"))
            {
                data["status"] = "23,25";
            }
            this.Q("#purchase_apply_list").DbPageBind("purchase.PurchaseApply.query", data);
        }

        [ClickTR("#purchase_apply_list")]
        private void OnClickTr()
        {
            Element select = this.Q("#purchase_apply_list>tr:checked");
            if (select == null)
                return;
        }

        [DblClickTR("#purchase_apply_list")]
        [Command(@"#mnu_select")]
        private void OnSelectedClick()
        {
            // Only the presence of a checked row is checked here; the ForEach below processes
            // every checked row.
            Element select = this.Q("#purchase_apply_list >tr:checked:not(.header)");
            if (select == null)
            {
                this.Alert("请选择采购申请单");
                return;
            }

            this.ForEach(
                    element =>
            {
                int recId = element.RecId();
                // Rows in the selection list carry rec_id, which lets a request already chosen be
                // detected; a duplicate alerts and returns from the callback for that row without
                // adding its id again.
                Element selected = this.Q(String.Format("#purchase_apply_select_list > tr[rec_id={0}]", recId));
                if (selected != null)
                {
                    this.Alert("申请单号：" + selected.Field("purchase_apply_no").StringValue + "  已选过！");
                    return;
                }
                this.args.purchaseApplyIDs.Add(recId);
                String remark = element.Field("remark").StringValue;
                // Empty remarks are skipped, so purchaseApplyRemarks can be shorter than
                // purchaseApplyIDs and is not index-aligned with it.
                if (!String.IsNullOrEmpty(remark))
                {
                    this.args.purchaseApplyRemarks.Add(remark);
                }
                var data = element.Inputs("[field]:not([not_update]):not([not_insert])");

                // A template row is cloned and bound with the source row's field inputs to build
                // the visible selection entry.
                Element temp = this.Q("#purchase_apply_select_temp >tr").Clone();
                Element row = temp.Clone().AppendTo(this.Q("#purchase_apply_select_list"), true);
                // rec_id is set on the new row so duplicate detection and deletion can find it by
                // request id.
                row.Bind(data).SetAttr("rec_id", recId, true);
            },
                    "#purchase_apply_list >tr:checked:not(.header)");

        }

        [DblClickTR("#purchase_apply_select_list")]
        [Click(@"#btn_delete")]
        private void OnClickDelete()
        {
            // Deletion removes the selected ids from args before destroying the checked rows,
            // keeping args in step with the list.
            List<int> recIds = this.Q("#purchase_apply_select_list").SelectedRowsId(false);
            if (recIds.Count == 0)
            {
                this.Alert("请选择要删除的记录");
                return;
            }

            foreach (int recId in recIds)
            {
                this.args.purchaseApplyIDs.Remove(recId);
            }

            this.A("#purchase_apply_select_list > tr:checked").ForEach(e => e.Destroy(true, true));
        }

        [Click(@"#btn_clear")]
        private void OnClickClear()
        {
            // Clearing resets both the visible list and both args lists.
            this.Q("#purchase_apply_select_list").ListViewClear();
            this.args.purchaseApplyIDs.Clear();
            this.args.purchaseApplyRemarks.Clear();
        }

        [Click(@"#btn_save")]
        private void OnClickSave()
        {
            // Lines come from the database for the collected ids. A result that is not an IList
            // makes the foreach below fail, and spec_id, num and remark must be boxed as int,
            // decimal and string for the unboxing casts to succeed.
            IList mainInfos = DB.Call("purchase.PurchaseApply.getDetailMult", args.purchaseApplyIDs) as IList;
            args.specIDs = new List<int>();
            args.remarkArr = new List<string>();
            args.numArr = new List<decimal>();

            int providerId = args.providerId;
            bool isOne = true;
            // DateTime.MaxValue, formatted as text, serves as the starting bound when searching
            // for the earliest expected time.
            DateTime maxValue = DateTime.MaxValue;
            String expectedTime = maxValue.ToString("yyyy-MM-dd HH:mm:ss");
            bool expectFlag = false;
            this.ForEach(
                    element =>
                    {
                        String expectedTimeTemp = element.Field("expected_time").StringValue;
                        // Keeps the earliest expected_time that is still in the future; empty or
                        // past dates are ignored, and an unparsable date makes Convert.ToDateTime
                        // throw. Example: past date, then future dates A and B with A earlier → A.
                        if(expectedTimeTemp!=null && expectedTimeTemp != String.Empty && DateTime.Compare(Convert.ToDateTime(expectedTimeTemp),DateTime.Now)>0 && DateTime.Compare(Convert.ToDateTime(expectedTimeTemp), Convert.ToDateTime(expectedTime))<0)
                        {
                            expectedTime = expectedTimeTemp;
                            expectFlag = true;
                        }
                    },
                    "#purchase_apply_select_list >tr:not(.header)"
                );

            // With no future date among the selected rows, expectedTime is null instead of the
            // starting bound.
            if(!expectFlag)
            {
                this.args.expectedTime = null;
            } else {
                this.args.expectedTime = expectedTime;
            }

            foreach (OrderedDictionary<string, object> mainInfo in mainInfos)
            {
                // Lines are appended in database result order, and the provider reconciliation
                // below follows the same rules as the single-select window.
                this.args.specIDs.Add((int)mainInfo.GetValue<string, object>("spec_id", 0));
                this.args.numArr.Add((decimal)mainInfo.GetValue<string, object>("num", 0m));
                this.args.remarkArr.Add((string)mainInfo.GetValue<string, object>("remark", String.Empty));

                int providerIdTmp = mainInfo.GetValue<string, object>("provider_id", 0).ToInteger();
                if (providerId == 0 && providerIdTmp != 0)
                {
                    providerId = providerIdTmp;
                }
                else if (providerId != providerIdTmp && providerIdTmp != 0)
                {
                    isOne = false;
                }
            }

            // This window always requires a provider, with no service-mode exception.
            if (!isOne || providerId == 0)
            {
                SelectInput userInput = new SelectInput()
                {
                    Title = "选择供应商:",
                    BindSQL = "setting.PurchaseProvider.listByRight",
                    Value = 0,
                };
                if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { userInput }) != IDOK)
                    return;
                args.providerId = userInput.Value;
            } else
            {
                args.providerId = providerId;
            }

            this.EndDialog(IDOK);
        }
    }

    /// <summary>
    /// Inputs to the split window: the request id, whether the detail query uses the master
    /// provider, and the warehouse and remark to prefill.
    /// </summary>
    class ApplySpliteParams
    {
        public bool isMasterProvider = true;
        public int recId;
        public int warehouseId;
        public string remark;
    }



    [Window(View = "purchase/purchase_apply/purchase_apply_split_provider.html", Title = "按供应商生成采购单", Style = Style.WS_POPUP | Style.WS_SYSMENU
        , Width = 900, Height = 500)]
    class PurchaseApplySplitByProviderWindow : BaseWindow<ApplySpliteParams>
    {
        public PurchaseApplySplitByProviderWindow() : base()
        {
        }

        /// <summary>
        /// Bound to the detail table before OnLoad runs, so OnLoad and the handlers can use it
        /// directly.
        /// </summary>
        [Bind("#purchase_detail_list")]
        private Element detailList;

        protected override void OnLoad()
        {
            // The request id and isMasterProvider are passed as query arguments to load the lines
            // grouped for splitting.
            detailList.DbBind("purchase.PurchaseApply.queryGoodsDetailSplitByProvider", args.recId, args.isMasterProvider);
            Q("#remark").SetValue(args.remark);
            Q("#sel_warehouse_list").SetValue(args.warehouseId);
        }

        [Click(@"#btn_save")]
        private void OnClickSave()
        {
            // Nothing is saved unless form validation passes.
            if (Validate() == false) return;
            Dictionary<string, object> data = Q("#purchase_baseinfo").Inputs("[field]:not([not_update]):not([not_insert])");
            // Rows marked deleted are excluded here, which is how deletions take effect on save;
            // each row contributes provider, spec, quantity and remark keyed by rec_id.
            List<Dictionary<string, object>> detailData = detailList.Fields("tr:not(.header):not([deleted])", "rec_id",  new string[] { "provider_id", "spec_id", "spec_no", "num" ,"remark" });

            // The header inputs, edited lines and source request id go to the database in one call
            // before the success alert and close.
            DB.Call("purchase.PurchaseApply.saveSplitPurchaseApply",data , detailData, args.recId);
            this.Alert("保存成功");
            this.EndDialog(IDOK);
        }

        [Click(@"#btn_delete")]
        [DblClickTR("#purchase_detail_list")]
        private void OnClickDelete()
        {
            if (this.detailList.NoneSelectedRow())
            {
                this.Alert("请选择要删除的申请单明细");
                return;
            }
            if (!this.Confirm("确定删除所选采购货品吗?"))
            {
                return;
            }

            this.detailList.ForEach(element =>
            {
                // Deletion marks checked rows with a deleted attribute and unchecks them, so they
                // stay in the table but drop out of the save selector.
                element.SetAttr("deleted", String.Empty, false).SetState(0, ElementState.STATE_CHECKED, true);
            }, "tr:not(.header):checked");
            // Rows carrying delayDeleted are destroyed outright rather than only marked.
            this.detailList.A(":root>tr[delayDeleted]").ForEach(o => o.Destroy(false, false));
            // The table is refreshed and "fix_seq" is called on it after rows change.
            this.detailList.Update(true).Xcall("fix_seq");
        }
    }


    /// <summary>
    /// Search-only window listing request lines for export; its int argument is not read by the
    /// shown code.
    /// </summary>
    [Window(View = "purchase/purchase_apply/purchase_apply_detail_export.html", Title = "导出采购申请单明细", Style = Style.WS_SYSMENU
        , Width = 1124, Height = 600)]
    class ExportPurchaseApplyDetailWindow : BaseWindow<int>
    {
        public ExportPurchaseApplyDetailWindow() : base()
        {
        }

        protected override void OnLoad()
        {
            this.OnClickSearch();
        }

        [Click(@"#btn_search")]
        private void OnClickSearch()
        {
            // Each search rebuilds the query from the filter bar with no default status, unlike
            // the selection windows.
            Dictionary<string, object> data = this.ToQueryParam(".flat_bar", "[qp]");
            this.Q("#purchase_apply_detail_list").DbPageBind("purchase.PurchaseApply.queryDetailExport", data);
        }


    }
}
