/*
 * A dialog for replacing goods on a single trade, built on the batch replace window. Loading sets
 * single mode, fills the old goods list with the order's detail rows and sets the first focus.
 * Pressing D on an old row opens a spec list beside it. Enter or a double-click there adds the
 * chosen spec through AddTradeGoods, and D or Esc closes it. While the list is open, the old list
 * stays disabled, and that state is how the window knows it is open. Saving gathers both lists,
 * runs the price checks that apply, calls the server replace procedure and closes with result 1.
 */
using Htmlayout;
using System;
using System.Threading;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// 弹出窗口参数说明:ids订单Id,hid货品id,sid货品规格Id,num数量
    /// </summary>
    [Htmlayout.Window(View = "sales/trade_check/trade_replace.html", Title = "订单换货", Style = Htmlayout.Style.WS_VISIBLE | Htmlayout.Style.WS_CLIPCHILDREN | Htmlayout.Style.WS_MAXIMIZEBOX, Width = 1024, Height = 768)]
    class TradeSingleReplaceGoodsWindow : TradeBatchReplaceGoodsWindow
    {
        #region Inner Elements
        /// <summary>声明表头区按钮组</summary>
        [Htmlayout.Bind("#spec_list_container")]
        public Element specListContainer;

        [Htmlayout.Bind("#spec_list")]
        public Element specList;
        #endregion

        /// <summary>
        /// Goods id whose specs are currently bound in specList, so reopening the popup on the same
        /// goods skips a database rebind.
        /// </summary>
        int currentGoodsId;
        SpinLock sl;
        /// <summary>
        /// Set after a successful save so that later save requests return at once.
        /// </summary>
        bool isClosed;

        /// <summary>
        /// 窗口加载后的初始化操作
        /// </summary>
        protected override void OnLoad()
        {
            // Assigned before base.OnLoad is called, so any use of ChangeType during the base load
            // already sees the value 1.
            args.ChangeType = 1;    //1为单个换货模式
            base.OnLoad();

            oldGoodsList.DbBind("sales.TradeEdit.getOrderDetails", args.OrderIds);

            if (args.Fast)
            {//快速模式下，焦点在货品列表
                oldGoodsList.SetState(ElementState.STATE_FOCUS);
                // In fast mode every non-header row is marked current and checked, ready for
                // keyboard work.
                oldGoodsList.Q("tr:not(.header)").SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED);
            }
            else
            {//普通模式下，焦点在保存按钮
                Q("#edt_confirm").SetState(ElementState.STATE_FOCUS);
            }

            //有买家留言
            if (!string.IsNullOrEmpty(args.BuyerMessage))
            {
                Q("#buyer_message").SetValue(args.BuyerMessage, true);
            }
            //有客服备注
            if (!string.IsNullOrEmpty(args.CsRemark))
            {
                Q("#cs_remark").SetValue(args.CsRemark, true);
            }
            //是否显示备注
            if (!LDB.Cfg.Get("sales_trade_swapgoods_no_remark", true))
            {
                Q("#trade_remark").SetStyleAttr("display", "block");
                Q("#trade_remark_switch").Value = false;
            }

            // A fresh SpinLock for OnSave; it is a struct, so this assignment resets any earlier
            // state.
            sl = new SpinLock();
        }

        /// 支持多规格下的具体货品选择
        [Htmlayout.KeyDown("#old_goods_list")]
        bool OnGoodsListDown(Element el, Htmlayout.KeyArguments evt)
        {
            // Only a plain D with no modifier opens the spec popup; returning false lets other
            // handlers see every other key.
            if (evt.KeyCode != (uint)KeyCode.VK_D || evt.AltState != 0)
                return false;

            var tr = oldGoodsList.Q("tr:current");
            if (tr == null)
                return false;

            // The old row's current spec id, used below to preselect the matching spec row.
            var rec_id = tr.GetData("spec_id", 0);
            var num = tr.Field("num").StringValue;
            var spec_name = tr.Field("spec_name");
            var location = spec_name.GetLocation(ElementAreas.ROOT_RELATIVE);
            // Places the popup 10px right of the spec name cell, aligned with its bottom edge, in
            // root-relative coordinates.
            specListContainer.SetStyleAttr("left", location.Right + 10 + "px");
            specListContainer.SetStyleAttr("top", location.Bottom + "px");
            specListContainer.SetStyleAttr("display", "block");

            var goodsId = tr.GetData("goods_id", 0);
            if (goodsId != currentGoodsId)
            {
                specList.DbBind("goods.Goods.getSimpleSpecList2", tr.GetData("goods_id", 0));
                currentGoodsId = goodsId;
            }

            // Clears the earlier selection and prefills every quantity box with the old row's
            // quantity, so an old row with num 3 shows 3 on each spec row.
            specList.ForEach(r => r.SetState(ElementState.STATE_NONE, ElementState.STATE_CURRENT | ElementState.STATE_CHECKED), "tr");
            specList.ForEach(nf => nf.Value = num, "td.edit > text");

            //重设焦点
            oldGoodsList.SetState(ElementState.STATE_DISABLED);
            specList.SetState(ElementState.STATE_FOCUS);
            // Preselects the spec the old row already has; if it is not listed, no row is current
            // and Enter does nothing until one is picked.
            Element currentRow = specList.Q(string.Format("tr[rec_id={0}]", rec_id));
            if (currentRow != null)
            {
                currentRow.SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED);
                OnSelectSpecChanged(currentRow);
                currentRow.ScrollToView(false, false);
            }

            return true;
        }

        /// <summary>
        /// Adds the current spec row with its typed quantity. With no current row, or a quantity of
        /// zero or less, the popup stays open and nothing is added.
        /// </summary>
        private void ConfirmSpec()
        {
            var row = specList.Q("tr:current");
            if (row == null)
                return;

            int spec_id = row.RecId();
            decimal num = row.Q("td.edit > text").DecimalValue;
            if (num <= 0)
                return;

            //隐藏规格列表
            specListContainer.SetStyleAttr("display", "none");
            // Only the disabled state is cleared here; focus returns after the goods are added.
            oldGoodsList.SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED);

            //添加货品
            AddTradeGoods(spec_id, num, false);
            oldGoodsList.SetState(ElementState.STATE_FOCUS);
        }

        /// <summary>
        /// Inside the popup, D closes it without adding anything and Enter confirms the current
        /// spec.
        /// </summary>
        [Htmlayout.KeyDown("#spec_list")]
        bool OnSelectSpecKeyDown(Element el, Htmlayout.KeyArguments evt)
        {
            if (evt.KeyCode == (uint)KeyCode.VK_D && evt.AltState == 0)
            {
                specListContainer.SetStyleAttr("display", "none");
                oldGoodsList.SetState(ElementState.STATE_FOCUS, ElementState.STATE_DISABLED);
                return true;
            }
            else if (evt.KeyCode == (uint)KeyCode.VK_RETURN && evt.AltState == 0)
            {
                ConfirmSpec();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Closes the popup and returns true only if it was open. Callers use the result to decide
        /// whether a key is used up by closing the popup.
        /// </summary>
        bool HideSpecList()
        {
            if (oldGoodsList.GetState(ElementState.STATE_DISABLED))
            {
                specListContainer.SetStyleAttr("display", "none");
                oldGoodsList.SetState(ElementState.STATE_FOCUS, ElementState.STATE_DISABLED);
                return true;
            }
            return false;
        }

        [Htmlayout.KeyDown("body")]
        bool OnBodyKeyDown(Element el, Htmlayout.KeyArguments evt)
        {
            var target = evt.Target;
            // Keys typed in a search box pass through untouched.
            if (target.Test("edit.search_box"))
                return false;

            // Ctrl+Enter (AltState CONTROL_KEY_PRESSED) is the save shortcut.
            if (evt.KeyCode == (uint)KeyCode.VK_RETURN && evt.AltState == (uint)KeyboardStates.CONTROL_KEY_PRESSED)
            {//Ctrl + Enter保存
                OnSave();
                return true;
            }
            else if (evt.KeyCode == (uint)KeyCode.VK_ESCAPE && evt.AltState == 0)
            {//按ESC键统一关闭窗口
                // Esc first closes an open popup; only a second Esc ends the dialog with result 2.
                if (!HideSpecList())
                {
                    EndDialog(2);
                }
                return true;
            }
            else if (evt.KeyCode == (uint)KeyCode.VK_D && evt.AltState == 0 && HideSpecList())
            {
                return true;
            }

            return false;
        }

        [Htmlayout.ClickTR("#spec_list")]
        void OnSelectSpecChanged(Element list)
        {//选择具体规格时直接选中数量
            var el = list.Q("tr:current > td.edit > text");
            if (el == null)
                return;

            el.SetState(ElementState.STATE_FOCUS);
            el.Xcall("selectAll", true);
        }

        [Htmlayout.DblClickTR("#spec_list")]
        void OnDblClickSelectSpec(Element list)
        {
            ConfirmSpec();
        }

        /// <summary>
        /// Keeps at most one checked row: the earlier checked row loses current/checked before the
        /// new row gets both.
        /// </summary>
        protected override void SelectRow(Element list, Element row)
        {
            var oldRow = list.Q("tr:checked");
            if (oldRow != null && oldRow != row)
            {
                oldRow.SetState(ElementState.STATE_NONE, ElementState.STATE_CURRENT | ElementState.STATE_CHECKED);
            }

            row.SetState(ElementState.STATE_CURRENT | ElementState.STATE_CHECKED);
        }
        /// <summary>
        /// 导入货品或组合装
        /// </summary>
        [Htmlayout.Click("[import_code=import_goods1] button")]
        void OnImportGoods(Element btn, BehaviorArguments evt)
        {
            //使用售后换货的导入货品的界面
            RowSet list = Q("[import_code=import_goods1]").importQuery("sales.TradeEdit.queryImport", false);
            // A null result means there is nothing to import.
            if (list == null) return;
            foreach (var row in list)
            {
                // Type 1 rows are added as single goods; any other type is added as a suite.
                if (row["type"].ToInteger() == 1)
                {
                    AddTradeGoods(row["target_id"].ToInteger(), row["num"].ToDecimal(0), false);
                }
                else
                {
                    AddTradeSuite(row["target_id"].ToInteger(), row["num"].ToDecimal(0));
                }
            }
        }
        [Htmlayout.Click("#btn_save")]
        void OnSave()
        {
            // isClosed is checked once cheaply, then again under the lock, because another save
            // may have finished while this call waited. Exceptions from Save still release the
            // lock through finally.
            bool gotLock = false;
            if (isClosed)
                return;

            sl.Enter(ref gotLock);
            if (isClosed)
            {
                sl.Exit();
                return;
            }

            try
            {
                Save();
            }
            finally
            {
                sl.Exit();
            }
        }
        void Save()
        {
            // Old rows carry only rec_id. New rows carry spec_id, num and is_suite, plus
            // share_price when HeaderType is not 1.
            var fromGoodsList = new List<Dictionary<string, object>>();
            var toGoodsList = new List<Dictionary<string, object>>();

            oldGoodsList.ForEach(element =>
            {
                var row = new Dictionary<string, object>();
                row["rec_id"] = element.RecId();
                fromGoodsList.Add(row);
            }, "tr:not(.header):not(.lv_filter)");

            if (fromGoodsList.Count == 0)
            {
                Alert("原货品不能为空");
                return;
            }

            newGoodsList.ForEach(element =>
            {
                var row = new Dictionary<string, object>();
                row["spec_id"] = element.RecId();

                var num = element.Field("num").DecimalValue;
                // Throwing inside ForEach abandons the whole save, so the server is not called
                // when any quantity is zero or negative.
                if (num <= 0)
                    throw new AlertException("更换货品数量必须大于0");

                row["num"] = num;
                row["is_suite"] = element.GetData("is_suite", 0);
                if (args.HeaderType != 1)
                {//换货之后结果需要保留订单价格
                    row["share_price"] = element.Field("share_price").DecimalValue;
                }
                toGoodsList.Add(row);
            }, "tr:not(.header):not(.lv_filter)");

            if (toGoodsList.Count == 0)
            {
                Alert("更换货品不能为空");
                return;
            }
            //根据用户选择的表头展示,计算总价并判断总价是否相等,相等才能换货
            #region 判断总价
            if (args.HeaderType != 1)
            {
                decimal sumOldSharePrice = 0;
                decimal sumNewSharePrice = 0;
                //遍历租
                foreach (var oldElement in oldGoodsList.Rows())
                {
                    sumOldSharePrice += oldElement.Field("share_price").Value.ToDecimal(0) * oldElement.Field("num").Value.ToDecimal(0);
                }
                foreach (var newElement in newGoodsList.Rows())
                {
                    sumNewSharePrice += newElement.Field("share_price").Value.ToDecimal(0) * newElement.Field("num").Value.ToDecimal(0);
                }
                //计算两组总和差值,大于0.1报错
                if (Math.Abs(sumNewSharePrice - sumOldSharePrice) > 0.1M)
                {
                    Alert("新货品的分摊总价之和:" + sumNewSharePrice.ToString(4) + "与旧货品的分摊总价之和:" + sumOldSharePrice.ToString(4) + "的差值大于0.1");
                    return;
                }
            } 
            #endregion
            bool replace_goods_equal_price = DB.Cfg.Get("replace_goods_equal_price", false);
            #region 等价换货
            //如果系统开启了等价换货功能，判断换货总价是否相等。
            if (replace_goods_equal_price)
            {
                decimal oldTotal = 0;
                decimal newTotal = 0;

                // Old prices come from one spec lookup per row using data-spec_id; new prices come
                // from the row's retail_price field. The totals must be exactly equal, so old
                // 2×30=60 against new 3×20=60 passes.
                oldGoodsList.ForEach(element =>
                {
                    decimal maxRefundNum = element.Field("num").DecimalValue;
                    int specId = element.AttrInt("data-spec_id", 0);
                    var dbRow = DB.Row("goods.GoodsSpec.getSimple", specId);
                    oldTotal += (maxRefundNum * dbRow["retail_price"].ToDecimal(0));
                }, "tr:not(.header):not(.lv_filter)");

                newGoodsList.ForEach(element =>
                {
                    decimal maxRefundNum = element.Field("num").DecimalValue;
                    newTotal += (maxRefundNum * element.Field("retail_price").DecimalValue);
                }, "tr:not(.header):not(.lv_filter)");

                if (newTotal != oldTotal)
                {
                    Alert("系统开启了等价换货，换出总价：" + oldTotal.ToString(4) + "   和换入货品总价：" + newTotal.ToString(4) + "   的总零售价不相等，不能进行换货。");
                    return;
                }
            }
            #endregion


            // Only the first trade id is sent. The third argument is true when HeaderType is not
            // 1, meaning order prices are kept.
            DB.Call("sales.TradeEdit.singleReplaceGoods", args.TradeIds[0], args.VersionId, !(args.HeaderType == 1),
               fromGoodsList, toGoodsList);
            // Set before EndDialog, so a save call waiting on the lock returns without saving
            // twice.
            isClosed = true;
            EndDialog(1);
        }
    }
}
