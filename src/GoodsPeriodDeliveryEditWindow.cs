/*
 * Edits one period-delivery goods record: a header form plus a table of detail rows, each a goods
 * spec or suite with a quantity, a period type and value, and a period count. A record id in args
 * loads existing data; otherwise the form starts blank. Rows carry marker attributes: "changed"
 * marks rows to send on save, and "deleted" hides saved rows the user removed. A "priority" data
 * value on each row holds its order, and the move buttons swap it. The field detailCount tracks
 * live rows and drives the alternate-consign rules, which copy the first row's period settings to
 * the other rows.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    [Window(View = "goods/goods_period/goods_period_edit.html", Style = Htmlayout.Style.WS_TABSTOP, Title = "编辑周期送货品", Width = 1024, Height = 768)]
    internal class GoodsPeriodDeliveryEditWindow : BaseWindow<int>
    {
        /// <summary>
        /// Table of detail rows; its first child is a header row, which selectors skip with
        /// :not(.header).
        /// </summary>
        [Bind("#period_detail_list")]
        private Element detailList;

        /// <summary>
        /// 交替发货
        /// </summary>
        private const int CONSIGN_MODE_ALTERNATE = 1;

        //货品零售价数据权限
        private bool hasRetailPriceRight = (ModelUtils.HasFieldRight(FIELD_RIGHT.GOODS_SUITE_RETAIL_PRICE, true));

        /// <summary>
        /// 最后一次发生变化的元素UID
        /// </summary>
        private uint lastChangeUid;

        /// <summary>
        /// 明细数量
        /// </summary>
        private int detailCount;

        /// <summary>
        /// Default start date, filled in when the start type switches to a chosen date.
        /// </summary>
        private string today = Session.Now.ToString("yyyy-MM-dd");

        public GoodsPeriodDeliveryEditWindow() { }

        protected override void OnLoad()
        {
            // args is the record id: positive means edit, otherwise a new record.
            if (this.args > 0) //更新
            {
                Q("#goods_period_baseinfo").DbBind("goods.GoodsPeriodDelivery.getPeriodGoods", this.args);
                this.detailList.DbBind("goods.GoodsPeriodDelivery.getPeriodDetailList", this.args);
                // Subtracting one leaves out the header row, so two bound rows give a count of 2.
                this.detailCount = this.detailList.ChildrenCount - 1;
            }
            else //新建
                Q("[field='goods_group']").SetValue(0);
            if (!this.hasRetailPriceRight)
                Q("[field='retail_price']").SetState(ElementState.STATE_DISABLED);

            if (Q("[field='start_type']").IntegerValue == 0) //从启用日期开始
                Q("[field='start_date']").SetValue(string.Empty).SetState(ElementState.STATE_DISABLED);

            // Applies the consign-mode rules to the loaded rows; it returns at once when there is
            // at most one row.
            this.OnChgAlternate(Q("[field='consign_mode']"));
            this.Maximize();
        }

        /// <summary>
        /// 添加货品
        /// </summary>
        [Click("#btn_add_spec")]
        private void OnClickAddSpec()
        {
            var param = new GoodsSpecSelectParams
            {
                Multiple = true,
                WithNumber = true,
                GoodsType = 1,
            };
            // SpecIds and Numbers pair by index. Each pair goes through AddOneGoods, so a spec
            // already in the table has its quantity raised instead of getting a second row.
            if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) == IDOK) //选择货品规格
            {
                var specIds = param.SpecIds;
                var numbers = param.Numbers;
                for (int i = 0; i < specIds.Count; i++)
                {
                    this.AddOneGoods(specIds[i], numbers[i], "goods.GoodsPeriodDelivery.getSpecInfoAdapter");
                }
            }
        }

        /// <summary>
        /// 添加组合装
        /// </summary>
        [Click("#btn_add_suite")]
        private void OnClickAddSuite()
        {
            var param = new GoodsSuiteSelectParams
            {
                Multiple = true,
                WithNumber = true,
                ShowSelectedSuite = true
            };
            if (this.DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, param) == IDOK) //选择组合装
            {
                var suiteInfoList = param.SuiteInfoList;
                var numbers = param.Numbers;
                for (int i = 0; i < suiteInfoList.Count; i++)
                {
                    // Suites use their SuiteId as the target id and a different adapter query.
                    this.AddOneGoods(suiteInfoList[i].SuiteId, numbers[i], "goods.GoodsPeriodDelivery.getSuiteInfoAdapter");
                }
            }
        }

        /// <summary>
        /// Adds a row for targetId or merges into an existing non-deleted row with the same
        /// data-target_id. Example: a row with num 2 plus num 3 becomes 5, passed through
        /// ModelUtils.ToGoodsNum and marked changed.
        /// </summary>
        private void AddOneGoods(int targetId, decimal num, string queryMethod)
        {
            var existsGoodsTr = Q(string.Format("#period_detail_list > tr:not([deleted])[data-target_id={0}]", targetId));
            if (existsGoodsTr == null)
            {
                var isAlternateMode = Q("#goods_period_baseinfo").Field("consign_mode").IntegerValue == CONSIGN_MODE_ALTERNATE;
                // Read before the new row is appended, so the first goods added in alternate mode
                // keeps editable period fields.
                var hasOtherGoods = isAlternateMode && detailCount >= 1; //交替发货，并且有其他添加的货品
                // Taken before the append, so it is the previous last row, which gives the base
                // for the new priority.
                var lastGoodsTr = Q("#period_detail_list > tr:not(.header):last-child");

                var goodsTr = Q("#period_detail_template > tr").Clone();

                // rec_id 0 marks an unsaved row, which delete destroys outright. The changed
                // attribute makes save send it.
                goodsTr.AppendTo(this.detailList)
                    .Bind(queryMethod, targetId)
                    .SetAttr("rec_id", 0)
                    .SetAttr("changed", string.Empty)
                    .Field("num").SetValue(num);

                // Example: a last row with priority 4 gives the new row 5; an empty table gives 1.
                if (lastGoodsTr != null)
                    goodsTr.SetData("priority", lastGoodsTr.GetData("priority", 0) + 1);
                else
                    goodsTr.SetData("priority", 1);

                if (hasOtherGoods)
                {
                    // Q returns the first matching row, so new rows copy and lock that row's
                    // period type and value.
                    var firstDetail = Q("#period_detail_list > tr:not(.header):not([deleted])");
                    goodsTr.Field("period_type").SetValue(firstDetail.Field("period_type").IntegerValue).SetState(ElementState.STATE_DISABLED);
                    goodsTr.Field("period_value").SetValue(firstDetail.Field("period_value").IntegerValue).SetStyleAttr("background-color", "#EEEEEE").SetState(ElementState.STATE_DISABLED);
                }

                // Only new rows raise the count; merged quantities leave it as it is.
                this.detailCount++;
            }
            else
            {
                var numElement = existsGoodsTr.Field("num");
                numElement.SetValue(ModelUtils.ToGoodsNum(numElement.DecimalValue + num));
                existsGoodsTr.SetAttr("changed", string.Empty);
            }
        }

        /// <summary>
        /// 删除货品明细
        /// </summary>
        [Click("#btn_delete"), DblClickTR("#period_detail_list")]
        private void OnClickDelGoods()
        {
            if (this.detailList.NoneSelectedRow())
            {
                Alert("请选择要删除的货品明细", false, "旺店通ERP旗舰版");
                return;
            }

            if (!Confirm("确定删除所选货品吗?", "旺店通ERP旗舰版"))
                return;

            var deletingList = new List<Element>();

            this.detailList.ForEach(
                element =>
                {
                    // Saved rows are only flagged deleted and unchecked, so save can send their
                    // ids; unsaved rows have nothing stored and are destroyed.
                    if (element.RecId() != 0)
                        element.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
                    else
                        deletingList.Add(element); //直接删除的tr

                    // Both kinds leave the live count.
                    this.detailCount--;
                },
                "tr:not(.header):checked");

            // Destroyed after ForEach has finished, so the list is not changed while it is being
            // walked.
            deletingList.ForEach(e => e.Destroy());
        }

        [SelectChanged("[field='start_type']")]
        private void OnChgStartType(Element e)
        {
            // Type 0 blanks and locks the start date; any other type fills in today and unlocks
            // it.
            if (e.IntegerValue == 0)
                Q("[field='start_date']").SetValue(string.Empty).SetState(ElementState.STATE_DISABLED);
            else
                Q("[field='start_date']").SetValue(today).SetState(0, ElementState.STATE_DISABLED);
        }

        [SelectChanged("[field='consign_mode']")]
        private void OnChgAlternate(Element e)
        {
            if (this.detailCount <= 1)
                return;

            if (e.IntegerValue == CONSIGN_MODE_ALTERNATE)
            {
                // The first non-deleted row is the source of the shared period settings.
                var firstTr = Q("#period_detail_list > tr:not(.header):not([deleted])");
                // Deleted rows match this selector too and are overwritten, but save leaves out
                // deleted rows.
                this.detailList.ForEach(
                    tr =>
                    {
                        if (tr == firstTr)
                            return;
                        tr.Field("period_type").SetValue(firstTr.Field("period_type").IntegerValue).SetState(ElementState.STATE_DISABLED);
                        tr.Field("period_value").SetValue(firstTr.Field("period_value").IntegerValue).SetStyleAttr("background-color", "#EEEEEE").SetState(ElementState.STATE_DISABLED);
                        tr.SetAttr("changed", string.Empty);
                    },
                    "tr:not(.header)");
            }
            else
            {
                // Leaving alternate mode unlocks every period type; the period value stays locked
                // only for type 3, which is forced to 0.
                this.detailList.ForEach(
                    tr =>
                    {
                        tr.Field("period_type").SetState(0, ElementState.STATE_DISABLED);
                        if (tr.Field("period_type").IntegerValue == 3)
                        {
                            tr.Field("period_value").SetValue("0").SetStyleAttr("background-color", "#EEEEEE").SetState(ElementState.STATE_DISABLED);
                        }
                        else
                        {
                            tr.Field("period_value").SetStyleAttr("background-color", "white").SetState(0, ElementState.STATE_DISABLED);
                        }
                    },
                    "tr:not(.header)");
            }
        }

        [EditValueChanged("#period_detail_list [field='num'],#period_detail_list [field='period_count']")]
        private void OnValueChanged(Element e)
        {
            // Remembers the last edited cell so the apply-all button knows which field and value
            // to copy.
            this.lastChangeUid = e.UID;
        }

        /// <summary>
        /// 修改周期类型时，联动修改周期
        /// </summary>
        [SelectChanged("#period_detail_list [field='period_type']"),
        EditValueChanged("#period_detail_list [field='period_value']")]
        private void OnPeriodChanged(Element e)
        {
            var tr = e.SelectParent("tr", 0);
            // Period type 3 takes no value: it is set to "0" and locked, which CheckDetailInfo
            // accepts for that type.
            if (tr.Field("period_type").IntegerValue == 3)
            {
                tr.Field("period_value").SetValue("0").SetStyleAttr("background-color", "#EEEEEE").SetState(ElementState.STATE_DISABLED);
            }
            else
            {
                tr.Field("period_value").SetStyleAttr("background-color", "white").SetState(0, ElementState.STATE_DISABLED);
            }

            this.lastChangeUid = e.UID;
            // In alternate mode the edit is copied to every row at once, so all rows keep the same
            // period.
            if (this.Field("consign_mode").IntegerValue != CONSIGN_MODE_ALTERNATE)
                return;

            this.OnClickAppyAll();
        }

        [Click("#btn_apply_all")]
        private void OnClickAppyAll()
        {
            // Looked up by UID at click time; if the cell no longer exists, nothing happens.
            var lastChangeEl = Element.ElementByUID(this.Hwnd(), this.lastChangeUid);
            if (lastChangeEl == null)
                return;

            // Example: setting num to 5 on one row sets num 5 on every non-deleted row and marks
            // each one changed.
            var field = lastChangeEl.Attr("field");
            if (field == null)
                return;

            var val = lastChangeEl.Value;

            this.A("#period_detail_list > tr:not(.header):not([deleted])").ForEach(tr => tr.SetAttr("changed", string.Empty).Field(field).SetValue(val));
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            if (!this.Validate())
                return;

            var headerBar = Q("#goods_period_baseinfo");
            var goodsGroupStr = headerBar.Field("goods_group").StringValue;
            var goodsGroup = 0;
            // The goods group must parse as a whole number from 0 to 9999: "12a" fails the first
            // check, "10000" the second.
            if (!int.TryParse(goodsGroupStr, out goodsGroup))
            {
                throw new AlertException("货品分组请填写整数");
            }
            if (goodsGroup > 9999 || goodsGroup < 0)
            {
                throw new AlertException("货品分组请填写0~9999之间的整数");
            }
            // Inputs marked not_update or not_insert are left out of the header values sent.
            var baseInfo = headerBar.Inputs("[field]:not([not_update]):not([not_insert])");
            var startType = (baseInfo["start_type"].ToInteger());
            // A start_date of "0000-00-00" counts as no date chosen.
            if (startType == 1 && baseInfo["start_date"].ToString() == "0000-00-00")
            {
                throw new AlertException("开始日期类型选择指定日期时，必须选择开始日期");
            }

            // The prompts appear only for records that are not disabled; declining either one ends
            // the save with nothing written.
            if (!baseInfo["is_disabled"].ToBool())
            {
                if (this.hasRetailPriceRight)
                {
                    var retailPrice = baseInfo["retail_price"].ToDecimal();
                    if (retailPrice == 0 && !Confirm("货品零售价为0，是否继续保存?", "旺店通ERP旗舰版"))
                        return;
                }

                if (baseInfo["end_date"].ToString() == "0000-00-00" && !Confirm("未设置失效日期，货品不会失效，是否继续保存?", "旺店通ERP旗舰版"))
                    return;
            }

            // Throws on the first bad row, after that row has been checked and scrolled into view.
            CheckDetailInfo();

            // Alternate consign mode (1) needs at least two live rows.
            if (this.detailCount < 2 && this.Field("consign_mode").IntegerValue == 1)
            {
                throw new AlertException("选择交替发货时，货品明细至少要添加两种货品");
            }

            baseInfo["rec_id"] = headerBar.RecId();
            baseInfo["goods_id"] = headerBar.GetData("goods_id", 0);
            baseInfo["goods_group"] = goodsGroup;

            // Only changed, non-deleted rows are sent; saved rows nobody touched are not sent
            // again.
            var detailList = this.detailList.Fields("tr[changed]:not([deleted])", "rec_id",
                "target_id", "target_type", "num", "period_type", "period_value", "period_count", "not_share_price", "remark");

            //被删除的货品
            var deletedIds = new List<int>();
            // Rec ids of flagged rows, passed only to the update call.
            this.detailList.ForEach(tr => deletedIds.Add(tr.RecId()), "tr[deleted]");

            //如果所有货品都没有勾选参与分摊，提示
            var allNotSharePrice = true;
            // Save stops with an alert unless at least one row has not_share_price equal to 0.
            this.detailList.Rows().ForEach(tr =>
            {
                if (tr.Field("not_share_price").IntegerValue == 0)
                    allNotSharePrice = false;
            });
            if (allNotSharePrice)
            {
                Alert("不允许所有货品都不参与金额分摊", false, "旺店通ERP旗舰版");
                return;
            }

            //同步数据中的顺序属性
            var changedTrs = new List<Element>();
            // Uses the same selector as the field query above, so both lists hold the same rows in
            // the same order.
            this.detailList.ForEach(e => changedTrs.Add(e), "tr[changed]:not([deleted])");
            var rowIndex = 0;
            foreach (var row in detailList)
            {
                // Priority lives in element data, not a field, so it is taken from the row at the
                // same position among the sent rows.
                var tr = changedTrs[rowIndex++];
                row["priority"] = tr.GetData("priority", 0);
            }

            // args 0 inserts the record; otherwise the update also receives the deleted ids.
            if (this.args == 0)
                DB.Call("goods.GoodsPeriodDelivery.insertPeriodGoods", baseInfo, detailList);
            else
                DB.Call("goods.GoodsPeriodDelivery.updatePeriodGoods", baseInfo, detailList, deletedIds);

            Alert("保存成功", false, "旺店通ERP旗舰版");
            // Result 1 is IDOK, which the list window checks before refreshing.
            EndDialog(1);
        }

        /// <summary>
        /// Checks every live row. The period value must suit the type: type 0 days 1–180, type 1
        /// day of month 1–31, type 2 weekday 1–7, type 3 none. Other types are rejected; for
        /// example, type 2 with value 8 fails.
        /// </summary>
        private void CheckDetailInfo()
        {
            if (this.detailCount == 0)
                throw new AlertException("货品明细不能为空");

            this.detailList.ForEach(
                tr =>
                {
                    var num = tr.Field("num").DecimalValue;
                    if (num <= 0)
                        this.ErrorHandle(tr, "数量必须大于0");

                    var periodType = tr.Field("period_type").IntegerValue;
                    var periodValue = tr.Field("period_value").IntegerValue;
                    switch (periodType)
                    {
                        case 0: //天
                            if (periodValue < 1 || periodValue > 180)
                                this.ErrorHandle(tr, "间隔天数必须大于0，且不能超过180天");
                            break;
                        case 1: //每月
                            if (periodValue < 1 || periodValue > 31)
                                this.ErrorHandle(tr, "指定每月几日时，日期必须在1~31之间");
                            break;
                        case 2: //每周
                            if (periodValue < 1 || periodValue > 7)
                                this.ErrorHandle(tr, "指定星期时，星期必须在1~7之间");
                            break;
                        case 3:
                            break;
                        default:
                            this.ErrorHandle(tr, "周期类型参数异常");
                            break;
                    }

                    if (tr.Field("period_count").IntegerValue == 0)
                        this.ErrorHandle(tr, "周期数必须大于0");
                },
                "tr:not([deleted]):not(.header)");
        }

        /// <summary>
        /// Selects only the bad row and scrolls it into view, then throws, so the caller's loop and
        /// the save stop there.
        /// </summary>
        private void ErrorHandle(Element currentTr, string msg)
        {
            this.detailList.UnselectAll();
            currentTr.ScrollToView().SetState(ElementState.STATE_CHECKED);
            throw new AlertException(msg);
        }
        // 向上移动 [a,b] => [b,a]
        [Click("#btn_move_up")]
        private void OnClickMoveUp()
        {
            // Acts on the first checked row only.
            var tr = Q("#period_detail_list > tr:checked");
            if (tr == null)
            {
                Alert("请选择行！", false, "旺店通ERP旗舰版");
                return;
            }

            var preTr = tr.Prev();
            // Index 0 is the header row, so the first data row cannot move above it.
            if (preTr == null || preTr.Index < 1)
                return;

            var priority = preTr.GetData("priority", 0);
            // Priorities are swapped and both rows marked changed, so save sends the new order.
            preTr.SetAttr("changed", true).SetData("priority", tr.GetData("priority", 0));
            tr.SetAttr("changed", true).SetData("priority", priority);

            tr.Swap(preTr);
            // Refreshes the table after the swap.
            Q("#period_detail_list").Update();
        }
        // 向下移动 [a,b]=>[b,a]
        [Click("#btn_move_down")]
        private void OnClickMoveDown()
        {
            var tr = Q("#period_detail_list> tr:checked");
            if (tr == null)
            {
                Alert("请选择行！", false, "旺店通ERP旗舰版");
                return;
            }

            var nextTr = tr.Next();
            // The last row has no next row, so nothing moves.
            if (nextTr == null)
                return;

            var priority = nextTr.GetData("priority", 0);
            nextTr.SetAttr("changed", true).SetData("priority", tr.GetData("priority", 0));
            tr.SetAttr("changed", true).SetData("priority", priority);

            tr.Swap(nextTr);
            Q("#period_detail_list").Update();
        }
    }
}
