/*
 * Lets the user edit several serial-number records at once in an editable table filled from the
 * record ids passed in args. Per-row buttons bind a row to a goods spec or clear that binding.
 * Every edit stores the UID of the edited element in lastChangeUid, and the apply buttons read
 * that element back to copy its value to all data rows or only to the checked ones. Save sends
 * every data row to wms.GoodsSN.batchUpdate, then either closes the dialog or lists the rows the
 * server rejected.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
namespace LorreZo.Control
{
    [Window(View = "stock/stock_sn/stock_sn_batch_edit.html", Title = "序列号修改",
        Style = (Style)0x10010000, Width = 1024, Height = 768)]
    class StockSnBatchEditWindow : BaseWindow<Dictionary<string, object>>
    {   
        /// <summary>
        /// Read from config in OnLoad. When true, the weight inputs are read-only and OnApplyNew
        /// refuses to copy weight values to other rows.
        /// </summary>
        protected bool openActualWeightMange = false;
        /// <summary>
        /// Column labels for the custom properties, handed to the table binding so it can title
        /// those columns.
        /// </summary>
        private Dictionary<string, string> specCustHeaders;

        /// <summary>
        /// UID of the field element edited last. It is set by the spec and unbind buttons and
        /// whenever focus leaves a list field, and OnApplyNew uses it as the source of the value to
        /// copy. It stays 0 until the first edit.
        /// </summary>
        protected uint lastChangeUid;

        [Bind("#stock_sn_list")]
        private Element snInfo;

        [Bind("body")]
        private Element body;

        private static Action<Element> dwc;
        /// <summary>
        /// Error list opened by a failed save, kept so OnUnload can close it together with this
        /// window.
        /// </summary>
        private ErrorListWindow errorWin = null;


        #region 构造函数

        public StockSnBatchEditWindow()
        {
        }

        protected override void OnLoad()
        {
            openActualWeightMange = DB.Cfg.Get("show_stock_actual_weight_manage_rules", false);

            //加载自定义属性列
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.STOCK_GOODS_SN, "prop", "#prop");
            // The two price columns reuse the labels loaded for prop5 and prop6, with an empty
            // label when those are not defined.
            specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop5", string.Empty));
            specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop6", string.Empty));
            // Fills the table with the records whose ids the caller passed as recIds.
            snInfo.DbBind2("wms.GoodsSN.batchQuery", specCustHeaders, args["recIds"]);

            //开启实际重量管控后，重量字段的输入框设置为只读，不能手动录入序列号的重量，必须根据称重记录的实时重量去修改
            if (openActualWeightMange)
            {
                body.SetAttr("weight_only_read", true);
            }
        }

        protected override void OnUnload()
        {
            CloseErrorList();
        }

        private void CloseErrorList()
        {
            // Ending the dialog and then clearing the field makes a second call do nothing.
            if (errorWin != null)
            {
                errorWin.EndDialog(1);
                errorWin = null;
            }
        }
        #endregion

        #region 选择规格
        [Click(".btn_sel_spec")]
        private void OnClickSpecSelect(Element e)
        {
            // The button sits inside a table row, and that row carries spec_id as data and holds
            // the spec_no field.
            Element bindEl = e.SelectParent("tr");
            if (bindEl == null)
            {
                return;
            }
            var args = new GoodsSpecSelectParams { GoodsType = 1 };
            // The picker fills args.SpecInfo before returning IDOK, so the same object carries the
            // chosen spec back.
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, args) == IDOK)
            {
                GoodsSpecBriefInfo info = args.SpecInfo;
                bindEl.SetData("spec_id", info.SpecId);
                bindEl.Field("spec_no").SetValue(info.SpecNO);

                //对当前行添加修改属性，用于判断当前是点击哪行操作
                bindEl.SetAttr("changed", "1");

                // Pointing lastChangeUid at spec_no lets the apply buttons copy this spec to other
                // rows straight away.
                lastChangeUid = bindEl.Field("spec_no").UID;
            }
        }
        #endregion

        #region 解除绑定货品
        [Click(".btn_unbind")]
        private void OnClickUnbind(Element e)
        {
            Element bindEl = e.SelectParent("tr");
            if (bindEl == null)
            {
                return;
            }
            // A spec_id of 0, or no spec_id data at all, means the row is not bound to any goods.
            if (0.Equals(bindEl.GetData("spec_id", 0)))
            {
                Alert("未和货品绑定，无需解绑", false, "仓储管理系统");
                return;
            }
            //判断序列号是否为已出库的，只有已出库的序列号可以解绑
            if (!40.Equals(bindEl.GetData("status", 0)))
            {
                Alert("只有已出库状态的序列号支持解绑", false, "仓储管理系统");
                return;
            }
            // Zero and an empty code are the unbound state that Save then sends for this row.
            bindEl.SetData("spec_id", 0);
            bindEl.Field("spec_no").SetValue(string.Empty);

            //对当前行添加修改属性，用于判断当前是点击哪行操作
            bindEl.SetAttr("changed", "1");

            lastChangeUid = bindEl.Field("spec_no").UID;
        }
        #endregion

        #region 保存按钮
        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Page validation runs first, and a false result stops the save.
            if (!Validate(false))
            {
                return;
            }
            // Finds the first cell marked invalid. An invalid cell that is empty does not block
            // saving; only one that holds a value does.
            Element emptyEl = snInfo.Q("tr>td[invalid]");
            if (emptyEl != null && emptyEl.GetValue().ToString() != string.Empty)
            {
                // The header row is child 0, so the cell at the same index in that row gives the
                // column title for the message.
                var head = snInfo.Child(0).Child(emptyEl.Index).GetText();
                Alert(head + "数据无效", false, "仓储管理系统");
                return;
            }
            var snInfos = new List<Dictionary<string, Object>>();
            // Every data row is sent, not only the rows marked changed. The selector skips the
            // header and filter rows.
            snInfo.ForEach(element => {
                var info = new Dictionary<string, Object>()
                {
                    {"rec_id", element.RecId()},
                    {"sn", element.Field("sn").GetValue()},
                    {"second_sn", element.Field("second_sn").GetValue()},
                    {"spec_id", element.GetData("spec_id", 0)},
                    {"weight", element.Field("weight").GetValue()},
                    {"prop1", element.Field("prop1").GetValue()},
                    {"prop2", element.Field("prop2").GetValue()},
                    {"prop3", element.Field("prop3").GetValue()},
                    {"prop4", element.Field("prop4").GetValue()},
                    {"custom_price1", element.Field("custom_price1").GetValue()},
                    {"custom_price2", element.Field("custom_price2").GetValue()},
                };
                snInfos.Add(info);
            },"tr:not(.header):not(.lv_filter)");
            // The server returns the rows that failed, so an empty list means every row was saved.
            IList errorData = (IList)DB.Call("wms.GoodsSN.batchUpdate", snInfos);
            if (errorData.Count == 0)
            {
                Alert("保存成功！", false, "仓储管理系统");
                EndDialog(1);
            }
            else
            {
                // On failure the dialog stays open, and the rejected serial numbers are listed
                // with their reasons.
                errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "保存失败原因列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no","序列号"},
                        {"error", "失败原因"},
                    },
                    Rows = errorData,
                });
            }
        }

        #endregion

        #region 应用到全部按钮
        [Click("#btn_apply_all")]
        private void OnApplyAllNew()
        {
            string selector = "#stock_sn_list>tr:not(.header):not(.lv_filter)";
            OnApplyNew(selector);
        }
        #endregion

        #region 应用到选中行
        //应用到选中行
        [MouseClick("#btn_apply_selected")]
        private void OnApplySelectedNew()
        {
            string selector = "#stock_sn_list>tr:not(.header):not(.lv_filter):checked";
            //是否选中行
            if (Q(selector) == null)
            {
                Alert("请先选中行！", false, "仓储管理系统");
                return;
            }
            OnApplyNew(selector);
        }

        /// <summary>
        /// Copies the value of the element named by lastChangeUid into the same field of every row
        /// matched by selector, then marks those rows changed. For example, typing 1.5 into one
        /// row's weight and pressing apply-to-all sets the weight of every data row to 1.5.
        /// </summary>
        private void OnApplyNew(string selector)
        {
            // The element is looked up by UID in this window. If it no longer exists, nothing is
            // applied.
            Element el = Element.ElementByUID(this.Hwnd(true), lastChangeUid);
            if (el == null)
            {
                return;
            }
            // Only elements with a field attribute can be copied, because that name selects the
            // target inputs in the other rows.
            string field = el.Attr("field");
            if (field == null)
            {
                return;
            }
            switch (field)  
            {   
                case "sn":
                    //不允许修改全部条码
                    return;
                case "weight":
                    // With actual weight management on, weights are not copied to other rows.
                    if (openActualWeightMange)
                    {
                        return;
                    }
                    break;
                case "spec_no":   //当前编辑货品编码时，只有已出库的才可以应用到全部
                    // The status filter is added before the spec id is copied, so rows with any
                    // other status keep both their spec_id and their code.
                    selector += "[data-status=40]";
                    {
                        // The spec id is taken from the row that holds the source element.
                        int specId = el.SelectParent("tr").GetData("spec_id", 0);
                        ForEach(o =>
                        {
                            o.SetData("spec_id", specId);
                        }, selector);
                    }
                    break;
            }
            // The targets are the elements with the same field attribute inside each matched row,
            // which can include the source row itself.
            ForEach(o =>
            {
                o.SetValue(el.Value);
            }, String.Format("{0} [field={1}]", selector, field));

            // Rows are marked changed using the same selector, so for spec_no only rows with
            // status 40 get the mark.
            ForEach(o =>
            {
                o.SetAttr("changed", "1");
            }, selector);
            
        }

        #endregion

        #region 获取当前修改行元素
        //当<input>获取焦点或失去焦点时判断操作是否合法
        [LostFocus("#stock_sn_list > tr [field]")]
        private void updateUID(Element e)
        {
            // Any list field that loses focus becomes the source for the apply buttons, so the
            // input the user last left before clicking apply is the one copied.
            lastChangeUid = e.UID;
        }

        #endregion
    }
}
