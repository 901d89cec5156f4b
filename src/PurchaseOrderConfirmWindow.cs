/*
 * Runs purchase-quantity confirmation for one purchase order, whose id is passed in as the window
 * argument. On load, the window refuses an id of 0 and any order whose status is not 40 or whose
 * stockin_status is not 0. Otherwise it binds the order header and the editable detail rows, and
 * disables the header inputs. Cell edits record the last edited cell and recompute the total of
 * confirm_num, and the apply buttons copy that cell's value to other rows. Barcode scans select
 * the matching detail row. Saving sends the changed rows to the confirmation call and, when the
 * returned version_id is -1, shows its error list instead of closing.
 */
using System;
using System.Collections.Generic;
using LorreZo.Control;
using LorreZo.Model;
using CommonUtil;
using Htmlayout;
using System.Collections;

namespace LorreZo.Control
{
    // 采购确认
    [Htmlayout.Window(View = "purchase/purchase_order/purchase_order_confirm.html",
        Style = Style.WS_OVERLAPPED, Title = "采购单确认", Width = 900, Height = 600)]
    class PurchaseOrderConfirmWindow : BaseWindow<Int32>
    {
        private CommonUtil.WaveOut audio; //播放器
        private Boolean openVoicePrompt;  //是否开启声音提示
        /// <summary>
        /// UID of the most recently edited detail cell. OnApply reads it to find the value and
        /// field to copy. It stays 0 until the first edit.
        /// </summary>
        private UInt32 lastChangeUid;
        /// <summary>
        /// Kept so that OnUnload can close the error list window together with this window.
        /// </summary>
        ErrorListWindow errorWin;

        /// <summary>
        /// The version_id value that the confirmation call returns when some rows failed. When it
        /// appears, the result's error_list is shown.
        /// </summary>
        private Int32 updateErrVersionId = -1;
        private Int32 purchaseID;
        protected override void OnLoad()
        {
            // An argument of 0 means there is no purchase order to work on, so the window closes
            // at once with result 2.
            if (args == 0)
            {
                Alert("采购单数据异常", false, "商务管理系统");
                EndDialog(2);
                return;
            }
            LoadLocalConfiguration();
            LoadAudioFile();
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "gs_prop", ".specprop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.PURCHASE_GOODS_PROP, "prop", ".purchaseprop");
            ControlUtils.LoadCustomCountName(this, ".sell_count", true);
            purchaseID = args;
            Htmlayout.Element purchase_order = Q("#purchase_order");
            purchase_order.Bind("purchase.PurchaseOrder.queryOneOrderInfoAdapter", purchaseID);

            Int32 status = purchase_order.GetData("status", 0);
            Int32 stockinStatus = purchase_order.GetData("stockin_status", 0);
            // Confirmation is allowed only when status is exactly 40 and stockin_status is 0. Any
            // other pair closes the window with result 2 before the detail rows are loaded.
            if (status != 40 || stockinStatus != 0)
            {
                Alert("采购单状态必须是已审核未入库才能进行采购量确认！", false, "商务管理系统");
                EndDialog(2);
                return;
            }
            Htmlayout.Element detail = Q("#purchase_order_detail");
            ControlUtils.LoadCustomPropName(detail, CustomAttrType.SPEC_PROP, "gs_prop", ".specprop");
            ControlUtils.LoadCustomPropName(detail, CustomAttrType.PURCHASE_GOODS_PROP, "prop", ".purchaseprop");
            detail.DbBind("purchase.PurchaseOrder.queryOrderDetail", purchaseID);
            // Only rows marked edit match the EditValueChanged handler's selector, so the header
            // row never triggers a recalculation.
            detail.ForEach(e => e.SetAttr("edit", string.Empty), ":root > tr:not(.header)");
            ForEach(e => e.SetState(ElementState.STATE_DISABLED), "#purchase_order > div");
            // 计算总量和总金额
            CalcGoodsTotal(0);
            // 最大化窗口
            this.Maximize();
        }

        /// <summary>
        /// Closes any open error list window and releases the audio player, so neither outlives
        /// this window.
        /// </summary>
        protected override void OnUnload()
        {
            if (this.errorWin != null)
            {
                errorWin.EndDialog(2);
            }
            if (audio != null)
            {
                audio.Dispose();
            }
        }

        // 加载基本配置
        private void LoadLocalConfiguration()
        {
            this.openVoicePrompt = LDB.Cfg.Get("stockout_open_voice_prompt", false);     //是否开启声音提示配置
            //是否默认打开商品图片配置
            Boolean showGoodsPic = LDB.Cfg.Get("purchase_confirm_goodspic_show", false);
            // The nopic attribute is set only when the saved setting turns pictures off.
            // OnClickTarget later toggles the same attribute live.
            if (!showGoodsPic)
            {
                Q("body").SetAttr("nopic", "true");
            }
        }

        // 加载音频文件
        private void LoadAudioFile()
        {
            // 语音激活路径
            this.audio = ControlUtils.LoadStdWave(this, "sfn");
        }

        /// <summary>
        /// Handles controls that carry an lp_key. The key decides whether the live change applies
        /// to picture display or to voice prompts. The choice is applied only to this window's
        /// state here.
        /// </summary>
        [Htmlayout.Click("[lp_key]")]
        void OnClickTarget(Htmlayout.Element e)
        {
            String configKey = e.Attr("lp_key");
            if (configKey == "purchase_confirm_goodspic_show")
            {
                Boolean showGoodsPic = Q("#show_pic").BoolValue;
                if (!showGoodsPic)
                {
                    Q("body").SetAttr("nopic", true);
                }
                else
                {
                    Q("body").RemoveAttr("nopic", true);
                }
            }
            else if (configKey == "stockout_open_voice_prompt")
            {
                this.openVoicePrompt = this.Q("#open_voice_prompt").BoolValue;
            }
        }

        /// <summary>
        /// Saves the confirmed quantities and returns true only when the call succeeds without row
        /// errors. A negative confirm_num on any live row throws an AlertException out of this
        /// method before anything is sent. DbException is the only exception caught inside.
        /// </summary>
        private Boolean OrderSave()
        {
            CalcGoodsTotal(0);
            Htmlayout.Element purchaseOrder = Q("#purchase_order");
            Dictionary<String, Object> fields;
            // 采购单修改表头
            fields = purchaseOrder.Fields(true, "version_id");
            fields["purchase_id"] = purchaseID;
            Htmlayout.Element purchaseOrderDetail = Q("#purchase_order_detail");
            // Every non-deleted row is validated, including rows that were not changed. A value of
            // 0 is allowed.
            purchaseOrderDetail.ForEach(element =>
            {
                decimal num = element.Field("confirm_num").DecimalValue;
                if (num < 0)
                {
                    throw new AlertException("采购确认量应不小于0");
                }
           }, "tr:not([deleted]):not(.header)");
            // 采购单修改明度
            var details = purchaseOrderDetail.Fields("tr[changed]:not([deleted])", "rec_id", "confirm_num");

            // Only rows marked changed and not deleted are sent, and only their rec_id and
            // confirm_num. Header fields include version_id.
            Boolean success = false;
            try
            {
                // 处理编辑单据
                fields["purchase_id"] = purchaseID;
                IDictionary<String, Object> result = (IDictionary<String, Object>)DB.Call("purchase.PurchaseOrder.confirmPurchaseNum", fields, details);
                Int32 ver = result["version_id"].ToInteger();
                // A returned version_id of -1 means some rows failed. Their error_list is shown
                // with columns for the merchant code and the reason, and the save counts as
                // failed.
                if (ver == updateErrVersionId)
                {
                    IList errorlist = (IList)result["error_list"];
                    errorWin = ErrorListWindow.Show(this, new ErrorListParams()
                    {
                        Title = "采购单确认录入更新失败原因",
                        Head = new TupleList
                            {
                                { "no", "商家编码"},
                                { "error", "错误原因"}
                            },
                        Rows = errorlist
                    });
                    return false;
                }
                success = true;
              }
            catch (DbException e)
            {
                success = false;
                ShowException(e);
                return success;
            }
            return success;
        }

        /// <summary>
        /// The window closes with result 1 only after a successful save. Validation failures and
        /// save failures leave it open so the user can correct the input.
        /// </summary>
        [Htmlayout.Click("#btn_save")]
        void OnClickSave()
        {
            // 基础验证
            if (!Validate())
            {
                return;
            }

            if (OrderSave())
            { 
                Alert("保存成功！", false, "商务管理系统");
            }
            else
            {
                return;
            }
            EndDialog(1);
        }

        protected void LoadPurchaseOrder(int purchaseID)
        {
            // 绑定采购单表头
            Q("#purchase_order").Bind("purchase.PurchaseOrder.queryOneOrderInfoAdapter", purchaseID);
            // 绑定采购单明细
            Q("#purchase_order_detail").DbBind("purchase.PurchaseOrder.queryOrderAllDetail", purchaseID);
            // 设置查看控件禁用
            ForEach(e => e.SetState(ElementState.STATE_DISABLED), 
                "#sel_provider,#sel_warehouse_list,#sel_ware,[field=contact],[field=telno],[field=receive_address]");
        }

        /// <summary>
        /// Each edit in a non-readonly detail cell records that cell as the source for the apply
        /// buttons and refreshes the total.
        /// </summary>
        [Htmlayout.EditValueChanged("#purchase_order_detail > tr[edit] > td:not(.readonly)")]
        void OnValueChanged(Htmlayout.Element e)
        {
            this.lastChangeUid = e.UID;
            CalcGoodsTotal(0);
        }

        //回车键事件，手动触发自动完成事件
        [Htmlayout.Click("#btn_barcode")]
        void OnClickBarcode()
        {
            // 读取条码设置框
            String barcode = Q("#edt_barcode").StringValue.Trim();
            // 如果设置框中的条形码是空,提示音显示
            if (barcode == String.Empty)
            {
                // 错误框显示, 该条纹对应的提示音
                if (this.openVoicePrompt && audio != null)
                {
                    // Plays the failure sound only when voice prompts are on and a player was
                    // loaded.
                    audio.Play("f");
                }
                return;
            }
            // 查找该条纹所对应的条纹，如果没有找到则消息框提示
            GoodsBriefInfo gb = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode);
            // Unknown barcodes and suite goods are rejected before any row lookup.
            if (gb == null)
            {
                // 错误框显示, 该条纹对应的提示音
                if (this.openVoicePrompt && audio != null)
                {
                    audio.Play("f");
                } 
                Alert("没找到该条码对应的货品", false, "商务管理系统");
                return;
            }
            // 搜索到的条码对应的货品是组合装，也给出错误提示
            if (gb.IsSuite)
            {
                Alert("暂不支持组合装", false, "商务管理系统");
                return;
            }

            // Rows are matched on data-spec_id. With exactly one match, that row is used. With
            // several matches, exactly one of them must already be checked, or the scan is
            // rejected.
            int specID = gb.TargetId;
            Htmlayout.Element foundTr = null;
            // 根据货品规格ID查找单据中对应行
            List<Htmlayout.Element> trs = FindAll(String.Format("#purchase_order_detail>tr:not([deleted])[data-spec_id={0}]", specID));
            // 根据单据唯一规格ID，在当年单据明细列表中进行查找
            if (trs.Count == 1)
            {
                foundTr = trs[0];
            }
            // 如果找到多个单据唯一规格ID的单据明细
            if (trs.Count > 1)
            {
                // 在找到的单据明细列表中，再次进行过滤
                trs = trs.FindAll(e => e.GetState(ElementState.STATE_CHECKED));
                // 如果非该过滤，则没有找到该单据对应的唯一规格ID
                if (trs.Count == 0)
                {
                    // 消息框提示：该货品在页面中存在多条，请选中要比增加数量的行
                    Alert("该货品在页面中存在多条，请选中要添加数量的行", false, "商务管理系统");
                    // 扫描框获取焦点
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    // 如果开启声音提示开关，错误音提示
                    if (this.openVoicePrompt && audio != null)
                    {
                        // Several rows share this spec and none is checked. The scan stops here,
                        // and focus returns to the barcode box so the user can rescan after
                        // choosing a row.
                        audio.Play("f");
                    }
                    return;
                }
                // 找到条码，但是选择存在多条，则请不要同时选中多行货品
                if (trs.Count > 1)
                {
                    Alert("请不要同时选中多行货品", false, "商务管理系统");
                    Q("#edt_barcode").SetState(ElementState.STATE_FOCUS);
                    if (this.openVoicePrompt && audio != null)
                    {
                        audio.Play("f");
                    }
                    return;
                }
                // 选择了需要定位更改是数量的行
                foundTr = trs[0];
            }
            // 如果没有找到行，提示单据中未找到对应
            if (foundTr == null)
            {
                // Reached when no live row has this spec id.
                Alert("未找到对应货品", false, "商务管理系统");
                return;
            }

            // 滚动到查找到的行位置
            foundTr.ScrollToView(false);

            // 扫描枪定位定位改变的行列，赋值选择状态
            listViewItemSetChecked(foundTr);

            // 操作成功提示
            if (this.openVoicePrompt && audio != null)
            {
                // Plays the success sound and clears the barcode box only after a row has been
                // found and selected.
                audio.Play("s");
            }
            Q("#edt_barcode").SetValue(String.Empty);
        }

        /// <summary>
        /// Makes the given row the only checked row in its table, because UnselectAll runs before
        /// the row is checked. This keeps a later scan of a repeated spec unambiguous, and it also
        /// limits which rows apply-selected covers.
        /// </summary>
        void listViewItemSetChecked(Htmlayout.Element tr)
        {
            if (tr != null)
            { 
                Htmlayout.Element table = tr.SelectParent("table");
                if (table != null)
                {
                    table.UnselectAll();
                    tr.SetState(ElementState.STATE_CHECKED);
                }
            }
        }
       
        [Htmlayout.Click("#btn_apply_all")]
        void OnClickAppyall()
        {
            // Apply-all covers every non-deleted, non-header detail row.
            string selector = "#purchase_order_detail>tr:not([deleted]):not(.header)";
            OnApply(selector);
        }

        [Htmlayout.MouseClick("#btn_apply_selected")]
        void OnApplySelected()
        {
            string selector = "#purchase_order_detail>tr:checked:not(.header)";
            // Apply-selected needs at least one checked row. Without one, the user is alerted and
            // nothing is copied.
            if (Q(selector) == null)
            {
                Alert("请先选中行！", false, "商务管理系统");
                return;
            }
            OnApply(selector);
        }

        /// <summary>
        /// Copies the current value of the last edited cell into the same field of every row that
        /// matches the selector. For example, after editing confirm_num in one row, apply-all sets
        /// that value in every live row and then recomputes the total. Nothing happens when no cell
        /// has been edited or the recorded element no longer exists.
        /// </summary>
        void OnApply(string selector)
        {
            Htmlayout.Element fromElement = Htmlayout.Element.ElementByUID(Hwnd(), lastChangeUid);
            if (fromElement == null)
                return;
            string fieldname = fromElement.Attr("field");
            object val = fromElement.Value;
            ForEach(e =>
            {
                e.SetValue(val);
            }, String.Format("{0} [field={1}]", selector, fieldname));
            CalcGoodsTotal(0);
        }

        // 计算明细Tr的总数量
        private void CalcGoodsTotal(int type)
        {
            // Sums confirm_num over all live detail rows, skipping deleted and header rows, and
            // writes the sum to #goods_count through ModelUtils.ToGoodsNum.
            decimal goodsCount = 0;
            this.ForEach((element) =>
            {
                goodsCount += element.Field("confirm_num").DecimalValue;
            }, "#purchase_order_detail > tr:not([deleted]):not(.header)");
            this.Q("#goods_count").SetValue(ModelUtils.ToGoodsNum(goodsCount));
        }
    }
}
