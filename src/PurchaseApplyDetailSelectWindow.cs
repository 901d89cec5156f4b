/*
 * Lets the user search purchase application details, copy checked rows into a selection list, and
 * return the chosen details through args. OnLoad resets the shared args collections and runs the
 * first search. The add, delete and clear handlers keep args.purchaseApplyDetailIDs and the
 * per-application count map in step with the rows in the selection list. On save, details are
 * reloaded by those IDs into spec, quantity and remark lists, and the earliest future expected
 * time is taken from the selection rows. A provider is then settled, and the user is asked to pick
 * one when the details disagree or none is known.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using Htmlayout;
using fastJSON;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 采购申请单明细选择
    /// </summary>
    [Window(View = "purchase/purchase_apply/purchase_apply_detail_select.html", Title = "引用采购申请单明细", Width = 960, Height = 640)]
    class PurchaseApplyDetailSelectWindow : BaseWindow<PurchaseApplyDetailSelectParam>
    {
        /// <summary>
        /// Read from the purchase_rights_using setting when the window loads.
        /// </summary>
        private bool rights;//货商对应关系开关

        protected override void OnLoad()
        {
            // Zero means no preset, so the filter is left empty.
            if (args.warehouseID != 0)
            {
                this.Q("[qp=warehouse_id]").SetValue(args.warehouseID, true);
            }
            if (args.provider_id != 0)
            {
                this.Q("[qp=provider_id]").SetValue(args.provider_id, true);
            }

            rights = DB.Cfg.Get("purchase_rights_using").ToBool();
            // These are new on every load, so each opening starts with nothing selected; the other
            // handlers assume they are non-null.
            args.purchaseApplyDetailIDs = new List<int>();
            args.purchaseApplyIDMapDetailNum = new Dictionary<int, int>();
            OnClickSearch();
        }

        [Htmlayout.Click(@"#btn_search")]
        private void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            // Without a status filter the list defaults to statuses 23 and 25.
            if (!param.ContainsKey("status"))
            {
                param["status"] = "23,25";
            }
            Q("#purchase_apply_detail_select_list").Xcall("attach", "purchase.PurchaseApply.queryApplyDetail");
            Q("#purchase_apply_detail_list").DbPageBind("purchase.PurchaseApply.queryApplyDetail", param);
        }

        [Htmlayout.Click(@"#btn_save")]
        private void OnClickSave()
        {
            // The three lists below are filled in the same loop, so index i in each refers to the
            // same returned detail.
            IList list = DB.Call("purchase.PurchaseApply.queryApplyDetailMul", args.purchaseApplyDetailIDs) as IList;
            args.specIDs = new List<int>();
            args.remarkArr = new List<string>();
            args.numArr = new List<decimal>();
            int providerID = args.provider_id;
            bool sameProvider = true;
            // Starts at the latest possible time so any future date is earlier; e.g. rows dated
            // yesterday, in three days and tomorrow leave tomorrow's value.
            string expectedTime = DateTime.MaxValue.ToString("yyyy-MM-dd HH:mm:ss");
            bool expectFlag = false;
            this.ForEach(
                delegate(Htmlayout.Element element)
                {
                    string tmpExpectedTime = element.Field("expected_time").StringValue;
                    if (tmpExpectedTime != null && tmpExpectedTime != string.Empty
                        && DateTime.Compare(Convert.ToDateTime(tmpExpectedTime), DateTime.Now) > 0
                        && DateTime.Compare(Convert.ToDateTime(tmpExpectedTime), Convert.ToDateTime(expectedTime)) < 0)
                    {
                        expectedTime = tmpExpectedTime;
                        expectFlag = true;
                    }
                }, "#purchase_apply_detail_select_list >tr:not(.header)");
            // If no row had a future expected time, null is passed back instead of the MaxValue
            // string.
            if (!expectFlag)
            {
                args.expectedTime = null;
            }
            else
            {
                args.expectedTime = expectedTime;
            }
            foreach (OrderedDictionary<string, object> dic in list)
            {
                args.specIDs.Add((int)dic.GetValue<string, object>("spec_id", 0));
                args.numArr.Add((decimal)dic.GetValue<string, object>("num", 0M));
                args.remarkArr.Add((string)dic.GetValue<string, object>("remark", string.Empty));
                int tempProviderID = dic.GetValue<string, object>("provider_id", 0).ToInteger();
                // The first non-zero provider is adopted when none was preset, and a later,
                // different non-zero one marks the set as mixed; zero providers are ignored. E.g.
                // preset 0 with details 5, 0, 7 takes 5, then becomes mixed.
                if (providerID == 0 && tempProviderID != 0)
                {
                    providerID = tempProviderID;
                }
                else if (providerID != tempProviderID && tempProviderID != 0)
                {
                    sameProvider = false;
                }
            }
            if (!sameProvider || providerID == 0)
            {
                var selInput = new SelectInput() { Title = "选择供应商:", BindSQL = "setting.PurchaseProvider.listByRight", Value = 0 };
                // Cancelling leaves the dialog open with args.provider_id unchanged.
                if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { selInput }) != IDOK)
                {
                    return;
                }
                args.provider_id = selInput.Value;
            }
            else
            {
                args.provider_id = providerID;
            }
            EndDialog(1);
        }

        [Htmlayout.Click(@"#btn_detail_ok")]
        [Htmlayout.DblClickTR(@"#purchase_apply_detail_list")]
        [Htmlayout.Command(@"#mnu_select")]
        private void OnSelectedDetailDClick()
        {
            Htmlayout.Element tr = Q("#purchase_apply_detail_list >tr:checked:not(.header)");
            if (tr == null)
            {
                Alert("请选择采购申请单明细");
                return;
            }
            ForEach(delegate(Htmlayout.Element element)
            {
                int recId = element.RecId();
                Htmlayout.Element existElement = Q(string.Format("#purchase_apply_detail_select_list > tr[rec_id={0}]", recId));
                // The rec_id attribute set below is what this lookup matches, so the same detail
                // cannot be added twice; the return only leaves the delegate for this row.
                if (existElement != null)
                {
                    Alert("采购申请明细已经引用过，申请单号：" + existElement.Field("purchase_apply_no").StringValue);
                    return;
                }
                args.purchaseApplyDetailIDs.Add(recId);
                // Counts how many selected details belong to each application, starting from 0 for
                // a new apply_id.
                int times = args.purchaseApplyIDMapDetailNum.GetValue<int, int>(element.GetData("apply_id", 0), 0) + 1;
                args.purchaseApplyIDMapDetailNum[element.GetData("apply_id", 0)] = times;

                // Fields marked not_update or not_insert are left out of the bound data.
                Dictionary<string, object> dic = element.Inputs("[field]:not([not_update]):not([not_insert])");
                dic["class_id"] = element.GetData("class_id", "无");
                dic["brand_id"] = element.GetData("brand_id", "无");
                dic["apply_id"] = element.GetData("apply_id", 0);

                Htmlayout.Element temp = Q("#purchase_apply_detail_select_temp >tr").Clone();
                Htmlayout.Element row = temp.Clone().AppendTo(Q("#purchase_apply_detail_select_list"), true);
                row.Bind(dic).SetAttr("rec_id", recId);

            }, "#purchase_apply_detail_list >tr:checked:not(.header)");
        }

        [Htmlayout.Click(@"#btn_delete")]
        [Htmlayout.DblClickTR(@"#purchase_apply_detail_select_list")]
        private void OnClickDelete()
        {
            List<Htmlayout.Element> rows = Q("#purchase_apply_detail_select_list").SelectedRows();
            if (rows.Count == 0)
            {
                Alert("请选择要删除的记录");
                return;
            }
            foreach (Element row in rows)
            {
                args.purchaseApplyDetailIDs.Remove(row.RecId());
                // The default of 1 means an untracked apply_id drops to 0 and is removed rather
                // than stored as -1.
                int times = args.purchaseApplyIDMapDetailNum.GetValue<int, int>(row.GetData("apply_id", 0), 1) - 1;
                if (times == 0)
                {
                    args.purchaseApplyIDMapDetailNum.Remove(row.GetData("apply_id", 0));
                }
                else
                {
                    args.purchaseApplyIDMapDetailNum[row.GetData("apply_id", 0)] = times;
                }
            }
            // Rows are destroyed only after the args bookkeeping, which reads their rec_id and
            // apply_id.
            this.A("#purchase_apply_detail_select_list > tr:checked").ForEach(delegate(Htmlayout.Element e)
            {
                e.Destroy(true, true);
            });
        }
     
        [Htmlayout.Click(@"#btn_clear")]
        private void OnClickClear()
        {
            // Clears the visible rows and the detail ID list used on save.
            Q("#purchase_apply_detail_select_list").ListViewClear();
            args.purchaseApplyDetailIDs.Clear();
        }
    }
}
