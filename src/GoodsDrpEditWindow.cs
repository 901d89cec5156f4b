/*
 * Edits one goods record and its detail rows in an HTML-bound dialog. An args of 0 means a new
 * record, and a positive args is the id of the record to load. Rows are added through a spec
 * selection dialog and removed or flagged as deleted. Every quantity change reruns Calculate, so
 * drp_num always holds the sum of the visible rows. detailCount and lastChangeUid are state that
 * the add, delete and change handlers keep in step. Saving checks the total against the details,
 * then inserts or updates through DB.Call and closes with EndDialog(1).
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "goods/goods_drp/goods_drp_edit.html", Style = Style.WS_DLGFRAME, Title = "编辑混色货品", Width = 1024, Height = 768)]
    class GoodsDrpEditWindow : BaseWindow<int>
    {
        [Bind("#drp_detail_list")]
        private Element detailList;

        /// <summary>
        /// UID of the last spec_num field edited. It stays 0 until OnValueChanged runs, and
        /// OnClickAppyAll copies that field's value to every row.
        /// </summary>
        private UInt32 lastChangeUid = 0;

        /// <summary>
        /// Number of live detail rows, which CheckDetailInfo uses to reject an empty list. It is
        /// never recounted from the rows, so every add and delete must raise or lower it.
        /// </summary>
        private int detailCount;

        protected override void OnLoad()
        {
            //编辑
            if (this.args > 0)
            {
                Q("#goods_drp_baseinfo").DbBind("goods.GoodsDrp.getDrpGoods", this.args);
                this.detailList.DbBind("goods.GoodsDrp.getDrpDetail", this.args);
                // Subtracts one child for the header row, which the row selectors leave out with
                // :not(.header).
                this.detailCount = this.detailList.ChildrenCount - 1;
            }
        }

        [Click("#btn_add_spec")]
        private void OnClickAddSpec()
        {
            GoodsSpecSelectParams param = new GoodsSpecSelectParams();
            param.Multiple = true;
            param.WithNumber = true;
            param.GoodsType = 1;
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) == IDOK)
            {
                var specIds = param.SpecIds;
                var nums = param.Numbers;
                // The loop reads index i of SpecIds and Numbers together, so the two lists must
                // have the same length.
                for (int i = 0; i < specIds.Count; i++)
                {
                    AddOneGoods(specIds[i], nums[i], "goods.GoodsDrp.getSpecInfoAdapter");
                }
            }
            // Runs even when the dialog is cancelled, in which case the total is recomputed
            // unchanged.
            Calculate();
        }

        private void AddOneGoods(int specId, decimal num, string queryMethod)
        {
            // Only rows without the deleted attribute are searched, so a spec whose saved row was
            // deleted gets a fresh row instead of reviving the old one.
            Element tr = Q($"#drp_detail_list > tr:not([deleted])[data-spec_id={specId}]");
            //列表中没有此货品
            if (tr == null)
            {
                // A new row gets rec_id 0, which marks it as unsaved for OnClickDelGoods and
                // OnClickSave. It also gets the changed attribute and the quantity picked in the
                // dialog.
                Q("#drp_detail_template > tr").Clone().AppendTo(detailList, true).Bind(queryMethod, specId)
                    .SetAttr("rec_id", 0, true)
                    .SetAttr("changed", string.Empty, true)
                    .SetData("spec_id", specId, true)
                    .Field("spec_num").SetValue(num, true);
                this.detailCount++;
            }
            else
            {
                //增加数量
                var el = tr.Field("spec_num");
                // Merges into the existing row: a row holding 3 that receives 2 more becomes 5.
                el.SetValue(ModelUtils.ToGoodsNum(el.DecimalValue + num), true);
                tr.SetAttr("changed", string.Empty, true);
            }
        }

        [Click("#btn_delete")]
        [DblClickTR("#drp_detail_list")]
        private void OnClickDelGoods()
        {
            if (this.detailList.NoneSelectedRow())
            {
                Alert("请选择要删除的货品明细");
                return;
            }
            if (!Confirm("确定删除所选货品吗?"))
            {
                return;
            }

            var deletingList = new List<Element>();
            this.detailList.ForEach(element =>
            {
                // Rows with rec_id 0 were never saved, so they are collected and destroyed after
                // the loop. Saved rows are only marked deleted and unchecked, so that OnClickSave
                // can send their ids.
                if (element.RecId() == 0)
                {
                    deletingList.Add(element);
                }
                else
                {
                    element.SetAttr("deleted", string.Empty, true)
                        .SetState(0, ElementState.STATE_CHECKED, true);
                }
                // Runs for both kinds of checked row, which keeps detailCount equal to the number
                // of rows that will be saved.
                this.detailCount--;
            }, "tr:not(.header):checked");

            deletingList.ForEach(e => e.Destroy(true, true));
            Calculate();
        }

        [EditValueChanged("#drp_detail_list [field='spec_num']")]
        private void OnValueChanged(Element e)
        {
            // Records which field changed, so that OnClickAppyAll knows where to take its value
            // from.
            this.lastChangeUid = e.UID;
            Calculate();
        }

        /// <summary>
        /// 计算整单的数量
        /// </summary>
        private void Calculate()
        {
            // Sums spec_num over non-deleted, non-header rows: rows of 2 and 3 put 5 into drp_num.
            decimal allNum = 0;
            base.ForEach(element =>
            {
                var num = element.Field("spec_num").DecimalValue;
                allNum = allNum + num;
            }, "#drp_detail_list>tr:not(.header):not([deleted])");

            Q("[field='drp_num']").SetValue(allNum, true);
        }

        /// <summary>
        /// 对所有货品应用当前一行
        /// </summary>
        [Click("#btn_apply_all")]
        private void OnClickAppyAll()
        {
            // Returns early when the lookup finds no element, as happens before any field has been
            // edited.
            var lastChangedElement = Element.ElementByUID(this.Hwnd(true), this.lastChangeUid);
            //没有任何修改过一行的情况
            if (lastChangedElement == null)
            {
                return;
            }
            var fieldName = lastChangedElement.Attr("field");
            if (fieldName == null)
            {
                return;
            }
            var fieldValue = lastChangedElement.Value;
            // Every live row is marked changed and receives the same value in the field of that
            // name.
            A("#drp_detail_list > tr:not(.header):not([deleted])").ForEach((tr) => tr.SetAttr("changed", string.Empty, true).Field(fieldName).SetValue(fieldValue, true));

            Calculate();
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            //验证
            if (!Validate(false))
            {
                return;
            }
            var masterForm = Q("#goods_drp_baseinfo");
            int drpId = masterForm.GetData("drp_id", 0);
            // Collects the master fields except those marked not_update or not_insert, then adds
            // drp_id, which is 0 when the form carries no drp_id data.
            var master = masterForm.Inputs("[field]:not([not_update]):not([not_insert])");
            master.Add("drp_id", drpId);
            decimal drpNum = masterForm.Field("drp_num").DecimalValue;
            if (drpNum <= 0)
            {
                throw new AlertException("数量必须大于0");
            }
            // Throws at the first invalid detail, so nothing below runs and nothing is sent.
            this.CheckDetailInfo(drpNum);
            var inserting_Detail = detailList.Fields("tr:not(.header):not([deleted])", "rec_id", "spec_id", "spec_no", "spec_num");
            var deleted_ids = new List<int>();
            // 已经被保存到数据库的明细
            detailList.ForEach(tr =>
            {
                // Only rows with the deleted attribute are listed, and OnClickDelGoods gives that
                // attribute only to rows with a nonzero rec_id.
                deleted_ids.Add(tr.RecId());
            }, "tr[deleted]");
            // An args of 0 means the dialog was opened for a new record, so no deleted ids are
            // sent.
            if (this.args == 0)
            {
                DB.Call("goods.GoodsDrp.insertDrpGoods", master, inserting_Detail);
            }
            else
            {
                DB.Call("goods.GoodsDrp.updateDrpGoods", master, inserting_Detail, deleted_ids);
            }
            Alert("保存成功");
            // GoodsDrpWindow compares this result with IDOK before refreshing its list.
            EndDialog(1);
        }

        private void CheckDetailInfo(decimal drpNum)
        {
            //明细的为空判断
            if (this.detailCount == 0)
            {
                throw new AlertException("货品明细不能为空");
            }
            //判断货品明细的
            decimal sum = 0;
            detailList.ForEach(tr =>
            {
                var detailNum = tr.Field("spec_num").DecimalValue;
                if (detailNum <= 0)
                {
                    this.ErrorHandle(tr, "数量必须大于0");
                }
                sum += detailNum;
            }, "tr:not([deleted]):not(.header)");

            // Uses decimal Equals, which compares values: details of 2 and 3 pass against 5.0 but
            // fail against 6.
            if (!sum.Equals(drpNum))
            {
                throw new AlertException("明细数量之和与混色商品数量不相等");
            }
        }

        private void ErrorHandle(Element currentTr, String msg)
        {
            this.detailList.UnselectAll();
            // Clears the other selections and checks only the offending row, scrolled into view,
            // then throws so the save stops there.
            currentTr.ScrollToView(false, false).SetState(ElementState.STATE_CHECKED, 0, true);
            throw new AlertException(msg);
        }
    }
}
