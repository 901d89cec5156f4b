/*
 * Collects JIT platform goods into an editable list and uploads a user-set quantity for each one
 * as stock, either overwriting it (type 0) or adding to it (type 1). Rows come from the rec ids
 * passed in as the argument or from an import; each is built by cloning the template row in
 * #goods_list_temp, and a rec_id already in the list is never added twice. The last edited cell is
 * remembered by its UID so that its value can be copied to all rows or to selected rows. The
 * warehouse stock and platform stock columns are filled from lookups keyed by rec_id, and the
 * upload reads manual_num from every non-header row.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Htmlayout;

using LorreZo.Control;
using LorreZo.Model;

using CommonUtil;

using hg = System.Collections.Generic.Dictionary<string, object>;
using System.Data;

namespace LorreZo.Control
{
    [Window(View = "sales/jit/jit_stock_manual_syn.html",
            Title = "自定义数量库存同步",
            Style = Style.WS_CHILD | Style.WS_CAPTION | Style.WS_THICKFRAME,
            Width = 1200, Height = 600)]

    class JitSynManualEditWindow : BaseWindow<List<long>>
    {
        /// <summary>
        /// UID of the last edited cell in an editable row; OnApply uses it to find both the value
        /// and the field to copy.
        /// </summary>
        private uint lastChangeUid;

        public JitSynManualEditWindow()
        {
        }

        protected override void OnLoad()
        {
            if (args.Count > 0)
            {
                AddGoodsSpec(args);
            }
        }

        private void AddGoodsSpec(List<long> recIdList)
        {
            Element bindRow = this.Q("#goods_list_temp >tr");
            for (int i = 0; i < recIdList.Count; i++)
            {
                long recId = recIdList[i];
                // A rec id that is already in the list is skipped, and one for which the lookup
                // returns no row is dropped.
                Element row = Q(string.Format("#goods_list > tr[data-rec_id={0}]", recId));

                if (row == null)
                {
                    Row clickRow = DB.Row("sales.jit.JitApiGoods.getStockManualInfoAdapter", recId);
                    if (clickRow != null)
                    {
                        Element clone = bindRow.Clone();
                        clone.AppendTo(Q("#goods_list")).Bind(clickRow, string.Empty, "sales.jit.JitApiGoods.getStockManualInfoAdapter", attrs: null);
                    }
                }
            }
        }

        [Click("[import_code=jit_stock_manual_import] button")]
        private void OnImportGoods(Element btn, BehaviorArguments evt)
        {
            // A null import result ends the handler with nothing changed.
            RowSet queryData = Q("[import_code=jit_stock_manual_import]").importQuery("sales.jit.JitApiGoods.queryImport");
            if (queryData == null)
                return;
            Element bindRow = this.Q("#goods_list_temp >tr");
            List<Row> errors = new List<Row>();
            foreach (Row row in queryData)
            {
                //清理非空的错误
                if (row["error_message"] != null && !row["error_message"].ToString().Equals(string.Empty))
                {
                    // Rows with a non-empty error_message are set aside for the error window and
                    // are not added to the list.
                    errors.Add(row);
                    continue;
                }
                // An imported rec_id that is already in the list only overwrites that row's
                // manual_num; otherwise a new row is bound from the imported data.
                object recId = row["rec_id"];
                Element targetRow = this.Q(string.Format("#goods_list > tr[data-rec_id={0}]", recId));
                if (targetRow == null)
                {
                    Element clone = bindRow.Clone();
                    clone.AppendTo(Q("#goods_list")).Bind(row, string.Empty, "sales.jit.JitApiGoods.getStockManualInfoAdapter", attrs: null);
                }
                else
                    targetRow.Field("manual_num").SetValue(row["manual_num"]);
                // Passing null makes SelectWarehouseChange refresh the stock column for all rows,
                // here after each imported row.
                SelectWarehouseChange(null);
            }

            // The failed rows are shown together once the whole import has been processed.
            if (errors.Count > 0)
            {
                ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "货品导入失败原因",
                    Head = new TupleList { { "error_message", "失败原因" } },
                    Rows = errors,
                });
            }
        }

        //批量获取平台库存
        private void GetStockNum(List<long> recIdList)
        {

            int warehouseId = this.Q("#warehouse_id").IntegerValue;
            if (warehouseId == 0)
            {
                return;
            }

        }

        [Click("#warehouse_id popup > div:last-child > button")]
        private void SelectWarehouseChange(Element e)
        {
            // The method acts when called with null or when the clicked button is the one at index
            // 3 in the warehouse popup; other buttons do nothing here.
            if (e == null || e.Index == 3)
            {
                var warehouseList = (System.Collections.IList)this.Q("#warehouse_id").Value;
                string rowSelector = string.Format("#goods_list>tr:not([deleted]):not(.header)");

                // With no warehouse chosen, the stock column is blanked instead of queried.
                if (warehouseList == null || warehouseList.Count == 0)
                {
                    ForEach((element) =>
                    {
                        element.Field("stock_num").SetValue(string.Empty);
                    }, rowSelector);

                    return;
                }

                List<int> recIdList = new List<int>();
                // Ids are gathered from every non-header row, but values are written only to rows
                // not marked deleted.
                var rowList = A("#goods_list > tr:not(.header)");
                foreach (var row in rowList)
                {
                    int recId = row.GetData("rec_id", 0);
                    recIdList.Add(recId);
                }

                var specInfo = DB.Call("sales.jit.JitApiGoods.getJitApiStockNum", recIdList, warehouseList) as IDictionary<string, object>;
                ForEach((element) =>
                {
                    int recId = element.GetData("rec_id", 0);
                    // The result is keyed by rec_id as a string, so a row with rec_id 15 reads the
                    // entry "15"; a row missing from the result gets an empty value.
                    var stockNum = specInfo.GetValue(recId.ToString(), string.Empty);
                    element.Field("stock_num").SetValue(stockNum);
                }, rowSelector);
            }
        }

        [EditValueChanged("#goods_list > tr[edit] > td:not(.readonly)")]
        private void OnValueChanged(Element e)
        {
            lastChangeUid = e.UID;
        }

        [Click("#btn_apply_all")]
        private void OnClickAppyall()
        {
            string rowSelector = string.Format("#goods_list>tr:not([deleted]):not(.header)");

            OnApply(rowSelector);
        }

        [Click("#btn_get_api_stock")]
        private void OnClickGetApiStock()
        {
            string rowSelector = string.Format("#goods_list>tr:not([deleted]):not(.header)");
            List<int> recIdList = new List<int>();
            var rowList = A("#goods_list > tr:not(.header)");
            foreach (var row in rowList)
            {
                int recId = row.GetData("rec_id", 0);
                recIdList.Add(recId);
            }

            // Fills the platform stock column (jit_leaving_num) the same way, keyed by the rec_id
            // string.
            var specInfo = DB.Call("sales.jit.JitApiGoods.getStockApiGoods", recIdList) as IDictionary<string, object>;
            ForEach((element) =>
            {
                int recId = element.GetData("rec_id", 0);
                var stockNum = specInfo.GetValue(recId.ToString(), string.Empty);
                element.Field("jit_leaving_num").SetValue(stockNum);
            }, rowSelector);
        }

        [MouseClick("#btn_apply_selected")]
        private void OnApplySelected()
        {
            // Only checked data rows are targets; the header and footer rows are excluded.
            string rowSelector = string.Format("#goods_list>tr:checked:not(.header):not(.tfoot)");
            if (Q(rowSelector) == null)
            {
                Alert("请先选中行！");
                return;
            }

            OnApply(rowSelector);
        }

        private void OnApply(string selector)
        {
            // If no element can be found for the stored UID, nothing is applied.
            Element elm = Element.ElementByUID(this.Hwnd(true), lastChangeUid);
            if (elm == null)
                return;
            string field = elm.Attr("field");
            object val = elm.Value;
            
            // The value is copied into the cell with the same field attribute in every target row.
            // For example, setting manual_num to 12 in one row and applying it to all rows sets 12
            // in each row.
            ForEach((e) => e.SetValue(val), string.Format("{0} [field={1}]", selector, field));
            // Quantities are then normalised by passing their decimal value through
            // ModelUtils.ToGoodsTrimNum.
            if (field == "manual_num")
            {
                ForEach((element) =>
                {
                    element.Field(field).SetValue(ModelUtils.ToGoodsTrimNum(element.Field(field).DecimalValue));
                }, selector);
            }
            
            // Each target row is given a changed attribute.
            ForEach((e) => e.SetAttr("changed", string.Empty), selector);
        }

        [Click("#btn_update")]
        private void BtnUpdateFull()
        {
            //1.全量
            BtnUpdateImpl(0);
        }

        [MouseClick("#btn_update_inc")]
        private void BtnUpdateInc()
        {
            //2.增量
            BtnUpdateImpl(1);
        }

        private void BtnUpdateImpl(int type)
        {
            // Maps each rec_id to the quantity to upload; one bad row stops the whole upload
            // before anything is sent.
            Dictionary<int, decimal> recStockDic = new Dictionary<int, decimal>();
            var rowList = A("#goods_list > tr:not(.header)");
            foreach (var row in rowList)
            {
                int recId = row.GetData("rec_id", 0);
                var numObj = row.Field("manual_num").Value;
                // An empty quantity in any row aborts the upload with an alert.
                if(numObj.Equals(string.Empty))
                {
                    Alert("存在同步数量为空的行!");
                    return;
                }

                decimal num = numObj.ToDecimal(0);
                // Quantities above int.MaxValue (2147483647) are refused.
                if(num.CompareTo(int.MaxValue.ToDecimal(0)) > 0)
                {
                    Alert("数据超限!");
                    return;
                }
                recStockDic.Add(recId, num);
            }

            if (recStockDic.Count > 0)
            {
                using (DB.Protect(true, 180000))
                {
                    // The user is told the upload has started before the call is made, because the
                    // results show up later in the sync records.
                    if(type == 0)
                        Alert("已触发自定义数量上传（覆盖），上传库存时间较长，请稍候在对应的库存同步记录查看同步情况");
                    else
                        Alert("已触发自定义数量上传（追加），上传库存时间较长，请稍候在对应的库存同步记录查看同步情况");
                    // The call's result is read as a list of failure rows with a platform code
                    // (no) and a reason (error), which are shown in an error window when the list
                    // is not empty.
                    var listFailReasons = DB.Call("sales.jit.JitApiGoods.updateManualStock", recStockDic, type) as IList;
                    if (listFailReasons.Count != 0)
                    {
                        ErrorListWindow.Show(this, new ErrorListParams
                        {
                            Title = "同步失败列表",
                            Head = new TupleList { { "no", "平台编码" }, { "error", "错误原因" } },
                            Rows = listFailReasons,
                        });
                    }
                }
                
            }
        }

        [DblClickTR("#goods_list")]
        private void OnClickDelete()
        {
            Element lvSpecList = Q("#goods_list");

            Element selected = lvSpecList.Q("tr:checked");
            if (selected == null)
            {
                Alert("请选择要删除的记录");
                return;
            }

            if (!Confirm("确定从列表中删除?"))
                return;

            // Checked rows are first marked delayDeleted and then destroyed in a second pass;
            // afterwards the list is updated and fix_seq is called on it.
            lvSpecList.ForEach((element) => element.SetAttr("delayDeleted", 1, false), "tr:not(.header):checked");
            lvSpecList.A(":root>tr[delayDeleted]").ForEach((o) => o.Destroy());
            lvSpecList.Update().Xcall("fix_seq");
        }
    }
}
