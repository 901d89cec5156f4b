/*
 * Runs a popup window for creating, editing or viewing a held-responsible record, and fills its
 * fields from the window parameters, the stored record, a picked source order and a chosen
 * template. OnLoad fills the form, binds the template list for the current order type, applies a
 * template and finally calls switchDutyForm. The fields orderType, objectType, dutyType,
 * dutyListIds and unSelectOrder are shared between the handlers. switchDutyForm reads dutyType,
 * the order type and the selected template to decide whether the responsible party is picked from
 * a duty dropdown or typed into an edit box. The order-pick handlers fill the shop, warehouse and
 * goods rows and, for some order types, reapply the template through OnModelListChange. SaveOrder
 * validates the form, collects its fields, image URLs, changed goods rows and deleted row ids,
 * calls insert or update, and closes the dialog.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    using DataRow = IDictionary<string, object>; // 使用Dictionary做了数据行接口
    using BindData = IDictionary<string, object>; // 使用Dictionary作为杂项数据（bind数据）的接口
    using FieldMap = Dictionary<string, object>;

    // 新增追责
    [Window(
              View = "oa/held_responsible/held_responsible_new.html",
              Title = "新建追责",
              Style = Style.WS_POPUPWINDOW | Style.WS_VISIBLE | Style.WS_CAPTION,
              Width = 1100,
              Height = 600
           )]
    class HeldResponsibleNewWindow : BaseWindow<HeldResponsibleParams>
    {
        // 订单类型
        private int orderType;
        // 责任人类型
        private int objectType;
        // 默认责任人类型
        private int dutyType;

        // 用于调用不同api绑定不同单据类型的货品列表
        private string textarea = string.Empty;
        /// <summary>
        /// Holds the order number last looked up by OnInputOrderNo, or the number of the loaded
        /// record. OnInputOrderNo skips its query while the field text still equals this value.
        /// </summary>
        private string orderNo = String.Empty;
        /// <summary>
        /// The goods row list. For tradeType 1, OnLoad points its row_template attribute at the
        /// sales-order template.
        /// </summary>
        [Bind("#goods_list")]
        private Element goodsList;
        /// <summary>
        /// This row is cloned for every goods spec added by hand, from specIds or from a purchase
        /// order. OnLoad replaces it with the sales-order row when tradeType is 1.
        /// </summary>
        [Bind("#goods_list_template > tr")]
        private Element goodsListTemplate;
        /// <summary>
        /// Holds the template's duty_list value. doDutySelectShow passes it with dutyType to the
        /// duty dropdown query.
        /// </summary>
        private string dutyListIds = string.Empty;
        /// <summary>
        /// Set to true when a template is applied while no order is chosen. In that state, with an
        /// order id present, doDutySelectShow only toggles visibility and does not rebind the
        /// dropdown. The flag is cleared when OnModelListChange runs with an order id, and by
        /// OnReset.
        /// </summary>
        private bool unSelectOrder = false;

        // 操作
        int saveTypeSave = 1;
        /// <summary>
        /// The three save types are 1 for save, 2 for submit and 3 for check. SaveOrder passes the
        /// chosen one as the last argument of the insert or update call.
        /// </summary>
        int saveTypeSubmit = 2;
        int saveTypeCheck = 3;
        /// <summary>
        /// Steps run in this order: resolve the template id, choose the goods query, fill from the
        /// record or set new-record defaults, apply the passed source order, bind the template
        /// list, apply the template, then set the duty form. Later steps read widget values that
        /// earlier steps wrote.
        /// </summary>
        protected override void OnLoad()
        {
            // Maps the goods list selector to the query that BindAttach uses for it. The shipping
            // case swaps the query before BindAttach runs.
            Dictionary<string, string> bindAttachProps = new Dictionary<string, string>()
            {
                {"#goods_list", "oa.HeldResponsible.getGoodsList"}
            };

            // A modelID of 0 means no template was passed. It then falls back to the last template
            // stored under held_responsible_model_list, or to -1 if nothing is stored.
            // OnModelListChange writes that key whenever a template is applied.
            if (args.modelID == 0)
            {
                args.modelID = LDB.Cfg.Get("held_responsible_model_list", -1); // 默认最近使用的模板
            }

            // 发货追责
            if (args.tradeType == 1)
            {
                // Trade type 1 fixes the order type at 1 and disables the selector. It also swaps
                // the goods query, the row_template attribute and the cloned row to their
                // sales-order versions.
                Q("[field='order_type']").SetValue(args.tradeType).SetState(ElementState.STATE_DISABLED, 0, true);
                bindAttachProps["#goods_list"] = "oa.HeldResponsible.getSalesOrderGoodsList";
                goodsList.SetAttr("row_template", "#sales_order_goods_list_template >tr");
                goodsListTemplate = Q("#sales_order_goods_list_template >tr");
            }

            // Must run after the swap above, so that shipping responsibility binds the sales-order
            // goods query.
            this.BindAttach(bindAttachProps);

            // 如果是发货订单直接绑定清空绑定按钮
            if (Q("[field='order_type']").GetValue().ToInteger() == 1)
            {
                // Only order type 1 lets the number be typed. OnInputOrderNo then looks it up on
                // click or when focus leaves.
                Q("[field='order_no']").RemoveAttr("readonly");
            }

            // A positive responsibleID means an existing record is being edited or viewed, not
            // created.
            if (args.responsibleID > 0)
            {
                // 个人编辑
                SetTitle("修改追责");
                // Binds the stored row into #responsible_info. The info text, object_id and
                // order_id are set separately below because they live in the textarea and in
                // element attributes.
                var responsibleInfo = DB.Row("oa.HeldResponsible.get", args.responsibleID);
                Q("#responsible_info").Bind(responsibleInfo);
                Q("textarea").SetValue(responsibleInfo["info"]);
                Q("edit[field='object_name']").SetAttr("object_id", responsibleInfo["object_id"]);
                Q("edit[field='order_no']").SetAttr("order_id", responsibleInfo["order_id"]);
                // The record number cannot change once saved.
                Q("[field='responsible_no']").SetState(ElementState.STATE_READONLY);
                // Chooses the same goods query by tradeType as the BindAttach setup above, so the
                // rows match the row template in use.
                if (args.tradeType == 1)
                {
                    // 如果是发货订单则绑定相应的列表
                    goodsList.DbBind("oa.HeldResponsible.getSalesOrderGoodsList", args.responsibleID);
                }
                else
                {
                    goodsList.DbBind("oa.HeldResponsible.getGoodsList", args.responsibleID);
                }
                // Reset is hidden while editing a stored record.
                Q("#btn_reset").SetStyleAttr("display", "none");

                // 要在这里设定值！
                // 由于查看编辑能存在的字段不一样 不能merge 这样会导致个人版传值给团队版出错
                Q("[field='shop_name']").SetValue(responsibleInfo["shop_name"]).SetAttr("shop_id", responsibleInfo["shop_id"]);
                Q("#warehouse").SetValue(responsibleInfo["warehouse_id"]);
                // Overwrites args.objectType with the stored object type. OnModelListChange
                // restores this value in task mode.
                args.objectType = responsibleInfo["object_type"].ToInteger();
                // Recording the loaded number makes OnInputOrderNo skip a lookup when the
                // unchanged number is clicked or loses focus.
                orderNo = Q("[field='order_no']").GetValue().ToString();
                // Keeps the stored info text. Choosing the one-off template (-1) in
                // OnModelListChange puts this text back.
                textarea = Q("textarea").StringValue;

                // 重绑定图片位置
                Q("#image_area").A("div").ForEach((Element e) => e.Destroy());
                // Image URLs are separated by spaces, and SaveOrder writes them with a trailing
                // space. Empty pieces are skipped, so "a b " adds two pictures, for "a" and "b".
                if (!string.IsNullOrEmpty(args.imageUrls))
                {
                    Element imageArea = Q("#image_area");
                    string[] imageUris = args.imageUrls.Split(' ');
                    foreach (string imageUri in imageUris)
                    {
                        Element image = new Element("picture");
                        Element imageDiv = new Element("div");
                        if (!string.IsNullOrEmpty(imageUri))
                        {
                            imageDiv.Append(image);
                            imageArea.Append(imageDiv);
                            ImageService.SetElement(image, imageUri);
                        }
                    }
                }
                // 如果不是可编辑状态 则设置为查看
                if (responsibleInfo["status"].ToInteger() != 8)
                {
                    // Any status other than 8 opens the record read-only. The title changes,
                    // show_mode is set, and the info block, text and goods rows are disabled.
                    SetTitle("查看追责");
                    Q("body").SetAttr("show_mode", "show_view");
                    ForEach((it) => it.SetState(ElementState.STATE_DISABLED), "#responsible_info,#info,#goods_list>tr");
                }
            }
            else
            {
                // 个人创建
                var sysNO = DB.Call("setting.SysNoCfg.getSysNO", "held_responsible");
                // A new record takes its number from the system numbering service under the
                // held_responsible key.
                Q("[field='responsible_no']").SetValue(sysNO);
                // Seeds the new record with the warehouse, shop and order amount passed in, and a
                // deduct amount of zero.
                Q("[field='warehouse_id']").SetValue(args.WarehouseId);
                Q("edit[field='shop_name']").SetValue(args.shopName)
                                            .SetAttr("shop_id", args.shopId);
                Q("edit[field='loss_amount']").SetValue(args.OrderAmount);
                Q("edit[field='deduct_amount']").SetValue(0m);
                // With no template given or remembered, the no-template defaults go to the new
                // record. A template is applied below: the template list is not bound yet here.
                if (args.modelID <= 0)
                {
                    OnModelListChange();
                }
            }

            // 如果新增已有单据追责
            if (args.orderType > 0)
            {
                // 参数传入的类型会覆盖模板的类型
                orderType = args.orderType;
                // objectType is read back from the widget at the end of OnLoad, so this value only
                // lasts until then.
                objectType = args.orderType;
                // Counts the records already filed against this order and type. CountOrder shows
                // the warning with that number when it is positive.
                int orderExistsCount = (int)DB.Call("oa.HeldResponsible.exsitsCount", args.orderID, orderType);
                CountOrder(orderExistsCount);
                // 填充控件
                Q("[field='order_no']").SetValue(args.orderNO).SetAttr("order_id", args.orderID);
                // The order type is locked because the order is already fixed by the caller.
                Q("[field='order_type']").SetValue(args.orderType).SetState(ElementState.STATE_DISABLED, 0, true);
                // 隐藏模板绑定按钮
                Q("#btn_reset").SetStyleAttr("display", "none");
                if (orderType == 35)
                {
                    // Only order type 35 takes its object type from the parameters.
                    Q("[field='object_type']").SetValue(args.objectType);
                }
                
                // 进销存入库单订单类型为35时  以后选择责任模板 若模板comm未填写则以此处为准
                if(orderType == 35)
                {
                    // 但如果显示的货品类型错误 那么绑定列表 此处以类型35、责任人类型1为准
                    Q("edit[field='object_name']").SetValue(args.objectName).SetAttr("object_id", args.objectId);
                }

                // 根据不同类型的订单设定订单的信息绑定
                // 如果是已发货则设置货品状态未退货
                if (orderType == 1 && args.specIds == null)
                {
                    // A shipping order with no preselected specs loads all its goods. rec_id 0 and
                    // changed="1" make SaveOrder send every row as a new goods line.
                    goodsList.DbBind("oa.HeldResponsible.getGoodsInfoAdapterByTradeId", args.orderID);
                    goodsList.ForEach((o) => o.SetAttr("rec_id", 0)
                                              .SetAttr("changed", "1"),
                                              ":root > tr:not(.header)");
                }
                // 如果是已退货
                if (orderType == 12 && args.specIds == null)
                {
                    // A refund order (12) is handled the same way, with goods taken from the
                    // refund.
                    goodsList.DbBind("oa.HeldResponsible.getGoodsInfoAdapterByRefundId", args.orderID);
                    goodsList.ForEach((o) => o.SetAttr("rec_id", 0).SetAttr("changed", "1"),
                                              ":root > tr:not(.header)");
                }

                // When specIds is given, it decides the goods rows instead of the order's own
                // goods. A spec is added only if no non-deleted row already carries its
                // data-spec_id, so duplicate ids add one row.
                if (args.specIds != null) // 以args.specIds为准
                {
                    // 绑定订单货品后清除掉以前选定的货品 绑定出的时候选择的货品
                    foreach (var specId in args.specIds)
                    {
                        // Finds an existing live row for this spec. Rows marked deleted do not
                        // count, so a deleted spec can be added again as a new row.
                        Element currentElement = Q($"#goods_list > tr:not([deleted])[data-spec_id={specId}]");
                        if (currentElement == null)
                        {
                            goodsListTemplate.Clone().AppendTo(Q("#goods_list"))
                                              .Bind("oa.HeldResponsible.getGoodsInfoAdapter", specId)
                                              .SetAttr("rec_id", 0)
                                              .SetAttr("data-spec_id", specId)
                                              .SetAttr("changed", "1");
                        }
                    }
                }
            }

            // 如果是订单类型是进销存入库单
            orderType = Q("widget[field='order_type']").IntegerValue;

            // Binds the templates for the current order type: 35 uses category 1, 1 uses category
            // 2, and 12 (below) uses category 3. Other types leave the template button and list as
            // the view has them.
            if (orderType == 1 || orderType == 35)
            {
                Q("#btn_use_model").SetAttr("style", "display:block");
                Q("#model_list").DbBindSelect("oa.HeldResponsibleModel.getModelByType", (orderType == 35) ? 1 : 2);
            }
            if (orderType == 12)
            {
                Q("#btn_use_model").SetAttr("style", "display:block");
                Q("#model_list").DbBindSelect("oa.HeldResponsibleModel.getModelByType", 3);
            }

            // 选择模板不影响原本订单类型
            if (args.modelID > 0 && args.responsibleID <= 0)
            {
                // 个人版发货单和退货单的责任人要以订单为准
                DataRow model = DB.Call("oa.HeldResponsible.getInfoByModel", args.modelID, args.orderID, args.orderType) as DataRow;
                // Keeps the template's duty type and duty list ids for switchDutyForm and
                // doDutySelectShow.
                dutyType = (int)model["object_type"];
                dutyListIds = (string)model["duty_list"];

                // The template's info text replaces the form text.
                Q("[field='info']").SetValue(model["info"]);
                // 初始化责任人类型
                // 发货和退货单绑定superviorsor推荐人类型
                // 根据对象类型设定关联对象
                // 设定责任人类型为执行人
                int responsibleType = 0;
                // Maps a template object type to a widget object type. Values 1 to 5 add 6 (2
                // becomes 8), 6 becomes 4, and anything else stays 0. OnModelListChange and
                // switchDutyForm use the same mapping. The object name is cleared whenever a type
                // is given.
                if (model["object_type"].ToInteger() > 0)
                {
                    int TypeObjectType = model["object_type"].ToInteger();
                    if(TypeObjectType <= 5)
                    {
                        responsibleType = TypeObjectType + 6; // 责任人类型
                    }
                    else if (model["object_type"].ToInteger() == 6)
                    {
                        responsibleType = 4; // 快递公司
                    }
                    Q("edit[field='object_name']").SetValue(string.Empty).SetAttr("object_id", 0);
                }

                // Runs even when the mapping gives 0, so a template without an object type resets
                // the widget.
                Q("widget[field='object_type']").SetValue(responsibleType);

                // A template that names a specific object fills it in after the clearing above.
                if (model["object_id"].ToInteger() > 0)
                {
                    Q("edit[field='object_name']").SetValue(model["object_name"]).SetAttr("object_id", model["object_id"]);
                }

                Q("[field='responsible_type']").SetValue(model["responsible_type"]);
            }

            // 绑定完后再 设置下来框展现模板名称
            Q("#model_list").SetValue(args.modelID);
            // Reread after every step above has written the widget, so OnChoseObjectName opens the
            // selector for the type actually shown.
            objectType = Q("widget[field='object_type']").IntegerValue;


            // 如果是已经新增过的单据取消绑定模板 动态绑定以编辑单据时候为准
            if (args.responsibleID > 0)
            {
                // Templates are not offered for stored records, whatever the order type bound
                // above.
                Q("#btn_use_model").SetAttr("style", "display:none");
            }
            // Runs last, after dutyType, the order type and the template selection are final.
            switchDutyForm();
        }

        protected override void OnUnload()
        {
        }

        // 是否有已存在的追责
        private void CountOrder(int orderExistsCount = 0)
        {
            // A positive count shows the warning with the number, and zero or less hides it.
            // OnReset calls this with the default 0.
            if (orderExistsCount > 0)
            {
                Q("#sp_warning").SetAttr("style", "display:block");
                Q("#order_count").SetValue(orderExistsCount);
            }
            else
            {
                Q("#sp_warning").SetAttr("style", "display:none");
            }
        }

        [SelectChanged("widget[field='order_type']")]
        private void OnOrderTypeChange()
        {
            // Changing the order type clears the order number, order id, warning and goods,
            // because they belonged to an order of the old type.
            this.orderType = Q("widget[field='order_type']").IntegerValue;
            Q("edit[field='order_no']").SetValue(String.Empty).SetAttr("order_id", 0);
            Q("#sp_warning").SetAttr("style", "display:none");
            goodsList.ListViewClear();
            // Only type 1 can be typed in for lookup. Other types keep the field read-only and are
            // picked through #btn_order_no.
            if (this.orderType == 1)
            {
                Q("[field='order_no']").RemoveAttr("readonly");
                Q("[field='order_no']").SetState(0, ElementState.STATE_READONLY);
            }
            else
            {
                Q("[field='order_no']").SetState(ElementState.STATE_READONLY, 0);
            }
            if (this.orderType == 35 || this.orderType == 1 || this.orderType == 12)
            {
                // 债增加有已知类型的模板
                Q("#btn_use_model").SetAttr("style", "display:block");
                // Uses the same category mapping as OnLoad: 35 maps to 1, 1 to 2 and 12 to 3.
                Q("#model_list").DbBindSelect("oa.HeldResponsibleModel.getModelByType", (this.orderType == 35) ? 1 : ((this.orderType == 1) ? 2 : 3));
            }
            else
            {
                Q("#btn_use_model").SetAttr("style", "display:none");
            }
            switchDutyForm();
        }

        [SelectChanged("widget[field='object_type']")]
        private void OnObjectTypeChange()
        {
            // The stored object_id was picked for the previous type, so the name and id are
            // cleared when the type changes.
            objectType = Q("widget[field='object_type']").IntegerValue;
            Q("edit[field='object_name']").SetValue(string.Empty).SetAttr("object_id", 0);
            switchDutyForm();
        }

        [SelectChanged("#model_list")]
        private void OnModelListChange()
        {
            // Also called directly from OnLoad, OnChoseOrderNo and OnInputOrderNo after an order
            // is set, so the template is reapplied for that order. Order id 0 means no order is
            // chosen.
            int orderID = Q("edit[field='order_no']").Attr("order_id").ToInteger();
            int modelID = Q("#model_list").IntegerValue;

            // Captures the typed name so task-mode templates can restore it below.
            args.objectName = Q("edit[field='object_name']").StringValue; // 获取编辑框的结果

            // Stores the template id in local config. OnLoad reads it back when no template is
            // passed.
            LDB.Cfg.Set("held_responsible_model_list", modelID);

            // 获取模板的数据结果
            if (modelID == -1)
            {
                // The one-off template (-1) sets the current user as object type 5 and restores
                // the saved text. It returns before dutyType and dutyListIds change, so they keep
                // the last template's values.
                Q("[field='object_type']").SetValue(5);
                Q("[field='object_name']").SetValue(Session.Username());
                Q("edit[field='object_name']").SetAttr("object_id", Session.UID());
                Q("textarea").SetValue(textarea);
                switchDutyForm();
                return;
            }

            // 当不切换订单单号只更换模板时获取匹配的值
            DataRow modelInfo = null;

            // 如果没有选定订单则获取类型匹配的第一个模板信息
            if (orderID == 0)
            {
                // With no order, the query runs with -1 for both the order and its type, and the
                // unSelectOrder flag is raised.
                unSelectOrder = true;
                modelInfo = DB.Call("oa.HeldResponsible.getInfoByModel", modelID, -1, -1) as DataRow;
            }
            else // 选定指定订单后则根据订单类型分配模板
            {
                modelInfo = DB.Call("oa.HeldResponsible.getInfoByModel", modelID, orderID, orderType) as DataRow;
            }

            // These two values drive the duty dropdown in doDutySelectShow and the display choice
            // in switchDutyForm.
            dutyListIds = (string)modelInfo["duty_list"];
            // 责任人判断类型
            dutyType = (int)modelInfo["object_type"];

            Q("textarea").SetValue(modelInfo["info"]);

            // 如果没有绑责任人类型 根据责任人类型设定对象类型默认值
            // 手动模式设置重组责任人字段数据
            if (modelInfo["is_task"].ToInteger() == 0)
            {
                // Manual mode with no object type on the template falls back to the current user
                // as object type 5.
                if (modelInfo["object_type"].ToInteger() == 0)
                {
                    // 责任人为空则默认执行员
                    Q("[field='object_type']").SetValue(5);
                    Q("[field='object_name']").SetValue(Session.Username());
                    Q("edit[field='object_name']").SetAttr("object_id", Session.UID());
                }
                else
                {
                    // 初始化责任人类型
                    // 如果是推荐人
                    int responsibleType = 0;
                    // Same mapping as in OnLoad: 1 to 5 become 7 to 11, 6 becomes 4, and others
                    // become 0.
                    if (modelInfo["object_type"].ToInteger() > 0)
                    {
                        int objectTypes = modelInfo["object_type"].ToInteger();
                        if (objectTypes <= 5)
                        {
                            responsibleType = objectTypes + 6; // 责任人类型
                        }
                        else if (modelInfo["object_type"].ToInteger() == 6)
                        {
                            responsibleType = 4; // 快递公司
                        }
                    }
                    Q("widget[field='object_type']").SetValue(responsibleType);

                    Q("edit[field='object_name']").SetValue(modelInfo["object_name"]).SetAttr("object_id", modelInfo["object_id"]);
                }
            }
            else // 任务模式设置重组相应的责任人字段数据
             {
                // Task mode puts back the type and name held in args and leaves the object_id
                // attribute as it was.
                Q("[field='object_type']").SetValue(args.objectType);
                Q("edit[field='object_name']").SetValue(args.objectName);
            }

            Q("[field='responsible_type']").SetValue(modelInfo["responsible_type"]);
            Q("[field='warehouse_id']").SetValue(args.WarehouseId);

            // Reread so OnChoseObjectName opens the selector for the type just applied.
            this.objectType = Q("widget[field='object_type']").IntegerValue;

            switchDutyForm();

            // Once an order is present, the flag raised in the no-order case is cleared.
            if (orderID != 0)
            {
                unSelectOrder = false;
            }
        }

        // 显示绑定责任人下拉框
        private void doDutySelectShow()
        {
            // Shows the duty dropdown in place of the name edit box. getObjectName and getObjectId
            // read from whichever of the two is visible.
            Q("#duty_widget").SetStyleAttr("display", "block");
            Q("edit[field='object_name']").SetStyleAttr("display", "none"); // 隐藏编辑框

            // With an order set but unSelectOrder still raised, only the visibility changes and
            // the dropdown keeps its earlier options.
            int orderId = Q("edit[field='order_no']").Attr("order_id").ToInteger();
            if (orderId != 0 && unSelectOrder)
            {
                return;
            }

            // Lists the duty candidates for the template's duty_list ids and duty type.
            Q("#duty_list").DbBindSelect("oa.HeldResponsibleModel.getModelDutySelectListByIdsAndType", dutyListIds, dutyType);

            // 相应的另外一种情况： 1.只能选择发货精灵的推荐人（则默认选择推荐人） diy.
            Element widgetDutyList = Q("#duty_list > popup > optgroup");
            // If the group has more than one child, the value of the child at index 1 is selected.
            // With one child or none, nothing is preselected.
            if (widgetDutyList.ChildrenCount > 1)
            {
                int responsibleId = widgetDutyList.Child(1).Attr("value").ToInteger();
                Q("#duty_list").SetValue(responsibleId);
            }
        }

        // 显示编辑框可选责任人
        private void doDutyEditShow ()
        {
            Q("#duty_widget").SetStyleAttr("display", "none");
            Q("edit[field='object_name']").SetStyleAttr("display", "block"); // 恢复编辑框
        }


        // 当订单或者责任人类型都为五种类型就切换下拉框 确定类型切换下拉框即可
        // 1.订单类型为发货单
        // 2.订单类型为退货单 
        // 3.选择模板切换单号为发货单、退货单 
        // 4.切换订单为发货单、退货单
        private void switchDutyForm()
        {
           // Only order types 1 and 12 can switch to the dropdown. Every other type, and the
           // one-off template (-1), falls through to the edit box.
           switch(Q("[field='order_type']").GetValue().ToInteger())
            {
                case 1:
                case 12:
                    int selectedModelId = Q("#model_list").IntegerValue;
                    // 如果切换订单的时候选择了一次性模板跳出此函数无需更改条件
                    if (selectedModelId == -1)
                    {
                        break;
                    }
                    int selectObjectType = Q("widget[field='object_type']").IntegerValue;
                    int responsibleType = 0;
                    // Same mapping again: dutyType 2 gives 8, 6 gives 4, and 0 or 7 give 0.
                    if (dutyType > 0)
                    {
                        // 设定责任人类型为执行人
                        if (dutyType <= 5)
                        {
                            responsibleType = dutyType + 6;
                        }
                        else if (dutyType == 6)
                        {
                            responsibleType = 4;
                        }
                    }
                    // The dropdown appears only when the shown object type is at least 4 and
                    // equals the mapped duty type. For example, dutyType 3 with widget 9 shows the
                    // dropdown, but widget 5 does not. A mapped value of 0 can never match.
                    if (selectObjectType >= 4 && selectObjectType == responsibleType)
                    {
                        doDutySelectShow();
                        return;
                    }
                    break;
                default:
                    break;
            }
            doDutyEditShow();
        }

        [Click("#btn_order_no")]
        private void OnChoseOrderNo(Element e)
        {
            // Branches on orderType, which OnLoad or OnOrderTypeChange set. In each branch a
            // cancelled dialog changes nothing. On OK, the existing-record count is shown and the
            // order number and id are written.
            Element top = Q("[field='order_no']");
            if (orderType == 1)
            {
                // A shipping pick also fills the shop, warehouse and loss amount, resets the
                // deduct amount, reloads the goods as new rows, and reapplies the template for the
                // new order.
                TradeSelectParams param = new TradeSelectParams { fuzzy = false };
                if (this.DoModal<TradeSelectWindow, TradeSelectParams>(null, param) == IDOK)
                {
                    int orderExistsCount = (int)DB.Call("oa.HeldResponsible.exsitsCount", param.TradeId, orderType);
                    CountOrder(orderExistsCount);
                    top.SetValue(param.TradeNo).SetAttr("order_id", param.TradeId);

                    Q("edit[field='shop_name']").SetValue(param.ShopName).SetAttr("shop_id", param.ShopId);
                    Q("#warehouse").SetValue(param.WarehouseId);
                    Q("edit[field='loss_amount']").SetValue(param.GoodsAmount);
                    Q("edit[field='deduct_amount']").SetValue(0m);

                    goodsList.DbBind("oa.HeldResponsible.getGoodsInfoAdapterByTradeId", param.TradeId);
                    goodsList.ForEach((o) => o.SetAttr("rec_id", 0)
                                              .SetAttr("changed", "1"),
                                              ":root > tr:not(.header)");
                    OnModelListChange();
                }
            }
            else if (orderType == 2)
            {
                // Transfer orders fill only the number, id and count.
                StockTransferSelectParams param = new StockTransferSelectParams();
                if (this.DoModal<StockTransferSelectWindow, StockTransferSelectParams>(null, param) == IDOK)
                {
                    int orderExistsCount = (int)DB.Call("oa.HeldResponsible.exsitsCount", param.TransferId, orderType);
                    CountOrder(orderExistsCount);
                    top.SetValue(param.TransferNo).SetAttr("order_id", param.TransferId);
                }
            }
            else if (orderType == 4)
            {
                // Stock-count orders also set the warehouse.
                StockPdSelectParams param = new StockPdSelectParams();
                if (this.DoModal<StockPdSelectWindow, StockPdSelectParams>(null, param) == IDOK)
                {
                    int orderExistsCount = (int)DB.Call("oa.HeldResponsible.exsitsCount", param.PdID, orderType);
                    CountOrder(orderExistsCount);
                    top.SetValue(param.PdNO).SetAttr("order_id", param.PdID);
                    Q("#warehouse").SetValue(param.WarehouseId);
                }
            }
            else if (orderType == 10)
            {
                // Purchase orders rebuild the goods from the order detail after clearing the list.
                // Repeated spec ids add one row each, so details with specs 5, 5 and 7 give two
                // rows.
                PurchaseOrderSelectParams param = new PurchaseOrderSelectParams();
                if (this.DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, param) == IDOK)
                {
                    int orderExistsCount = (int)DB.Call("oa.HeldResponsible.exsitsCount", param.SinglePurchaseOrder.PurchaseId, orderType);
                    CountOrder(orderExistsCount);
                    Q("#goods_list").ListViewClear();
                    int id = param.SinglePurchaseOrder.PurchaseId;
                    RowSet rows = DB.Rows("purchase.PurchaseOrder.queryOrderDetail", id);
                    List<int> goodsIds = new List<int>();
                    foreach (Row row in rows)
                    {
                        int tempId = (row["spec_id"]).ToInteger();
                        goodsIds.Add(tempId);
                    }
                    foreach (var specId in goodsIds)
                    {
                        Element currentElement = Q($"#goods_list > tr:not([deleted])[data-spec_id={specId}]");
                        if (currentElement == null)
                        {
                            goodsListTemplate.Clone().AppendTo(Q("#goods_list"))
                                              .Bind("oa.HeldResponsible.getGoodsInfoAdapter", specId)
                                              .SetAttr("rec_id", 0)
                                              .SetAttr("data-spec_id", specId)
                                              .SetAttr("changed", "1");
                        }
                    }
                    top.SetValue(param.SinglePurchaseOrder.PurchaseNo).SetAttr("order_id", param.SinglePurchaseOrder.PurchaseId);
                    Q("#warehouse").SetValue(param.SinglePurchaseOrder.WarehouseId);
                }
            }
            else if (orderType == 14)
            {
                // Purchase returns fill the number, id and warehouse. The local orderNo hides the
                // field of the same name, so the field is not updated here.
                PurchaseReturnSelectParams param = new PurchaseReturnSelectParams();
                if (this.DoModal<PurchaseReturnSelectWindow, PurchaseReturnSelectParams>(null, param) == IDOK)
                {
                    // 采购退货单ID相同
                    int orderId = param.SinglePurchaseReturn.ReturnId;
                    string orderNo = param.SinglePurchaseReturn.ReturnNo;
                    int orderExistsCount = (int)DB.Call("oa.HeldResponsible.exsitsCount", orderId, orderType);
                    CountOrder(orderExistsCount);
                    top.SetValue(orderNo).SetAttr("order_id", orderId);
                    Q("#warehouse").SetValue(param.SinglePurchaseReturn.WarehouseId);
                }
            }
            else if (orderType == 16)
            {
                // The purchase-apply selector is opened with both flags set, one marking it as a
                // held-responsible query.
                PurchaseApplyParam param = new PurchaseApplyParam
                {
                    isService = true,
                    isHeldResponsible =true  // 是否追责单查询
                };

                if (this.DoModal<PurchaseApplySelectWindow, PurchaseApplyParam>(null, param) == IDOK)
                {
                    int orderExistsCount = (int)DB.Call("oa.HeldResponsible.exsitsCount", param.purchaseApplyID, orderType);
                    CountOrder(orderExistsCount);
                    top.SetValue(param.purchaseApplyNo).SetAttr("order_id", param.purchaseApplyID);
                    Q("#warehouse").SetValue(param.warehouseID);
                }
            }
            else if (orderType == 30)
            {
                // Stock-in and stock-out picks (30 and 31) fill the number, id and warehouse.
                StockInOrderSelectParams param = new StockInOrderSelectParams();
                if (this.DoModal<StockInOrderSelectWindow, StockInOrderSelectParams>(null, param) == IDOK)
                {
                    // 进销存出入库单ID相同
                    int orderExistsCount = (int)DB.Call("oa.HeldResponsible.exsitsCount", param.stockInId, orderType);
                    CountOrder(orderExistsCount);
                    top.SetValue(param.stockInNo).SetAttr("order_id", param.stockInId);
                    Q("#warehouse").SetValue(param.WarehouseId);
                }
            }
            else if (orderType == 31)
            {
                StockOutOrderSelectParams param = new StockOutOrderSelectParams();
                if (this.DoModal<StockOutOrderSelectWindow, StockOutOrderSelectParams>(null, param) == IDOK)
                {
                    // 进销存出入库单ID相同
                    int orderExistsCount = (int)DB.Call("oa.HeldResponsible.exsitsCount", param.stockOutId, orderType);
                    CountOrder(orderExistsCount);
                    top.SetValue(param.stockOutNo).SetAttr("order_id", param.stockOutId);
                    Q("#warehouse").SetValue(param.WarehouseId);
                }
            }
            else if (orderType == 12)
            {
                // Refund picks also fill the shop, reload the goods from the refund as new rows,
                // and reapply the template.
                TradeRefundSelectParams param = new TradeRefundSelectParams();
                if (this.DoModal<TradeRefundSelectWindow, TradeRefundSelectParams>(null, param) == IDOK)
                {
                    int orderExistsCount = (int)DB.Call("oa.HeldResponsible.exsitsCount", param.RefundId, orderType);
                    CountOrder(orderExistsCount);
                    top.SetValue(param.RefundNo).SetAttr("order_id", param.RefundId);

                    Q("#warehouse").SetValue(param.WarehouseId);
                    Q("edit[field='shop_name']").SetValue(param.ShopName).SetAttr("shop_id", param.ShopId);

                    goodsList.DbBind("oa.HeldResponsible.getGoodsInfoAdapterByRefundId", param.RefundId);
                    goodsList.ForEach((o) => o.SetAttr("rec_id", 0)
                                              .SetAttr("changed", "1"),
                                              ":root > tr:not(.header)");
                    OnModelListChange();
                }
            }
            else if (orderType == 35)
            {
                // Type 35 takes its responsible object, type, warehouse and shop from the picked
                // order.
                OaSelectParam param = new OaSelectParam();
                if (this.DoModal<OaSelectWindow, OaSelectParam>(null, param) == IDOK)
                {
                    // 进销存出入库单ID相同
                    int orderExistsCount = (int)DB.Call("oa.HeldResponsible.exsitsCount", param.orderID, orderType);
                    CountOrder(orderExistsCount);
                    top.SetValue(param.orderNo).SetAttr("order_id", param.orderID);

                    Q("[field='object_name']").SetValue(param.objectName).SetAttr("object_id", param.objectID);
                    Q("[field='object_type']").SetValue(param.objectType);
                    Q("#warehouse").SetValue(param.WarehouseId);
                    Q("edit[field='shop_name']").SetValue(param.ShopName).SetAttr("shop_id", param.ShopId);

                    if (!string.Empty.Equals(param.objectType))
                    {
                        // Keeps the picked type in args so a task-mode template restores it in
                        // OnModelListChange.
                        args.objectType = param.objectType;
                    }
                    OnModelListChange();
                }
            }
        }

        // 由于对于现在只可能选择供应商、客户、快递公司、员工
        // 所以this.typeSelect为2、3、4、5、6 其他已忽略 看看是否要后续选择其他类型操作
        [Click("#btn_object_name")]
        private void OnChoseObjectName(Element e)
        {
            // Branches on objectType: 2 opens providers with select-all allowed, 3 customers, 4
            // logistics companies, and 5 or more employees, which includes the mapped values 7 to
            // 11. Any other type clears the name and id. A cancelled dialog returns without
            // changes.
            if (objectType == 2)
            {
                var param = new ProviderSelectParams
                {
                    AllowSelectAll = true
                };
                if (this.DoModal<ProviderSelectWindow, ProviderSelectParams>(null, param) != IDOK) return;
                Q("edit[field='object_name']").SetValue(param.ProviderName).SetAttr("object_id", param.ProviderId);
            }
            else if (objectType == 3)
            {
                CustomerSelectParams param = new CustomerSelectParams
                {
                    fuzzy = false
                };
                if (this.DoModal<CustomerSelectWindow, CustomerSelectParams>(null, param) != IDOK) return;
                Q("edit[field='object_name']").SetValue(param.CustomerNick).SetAttr("object_id", param.CustomerId);
            }
            else if (objectType == 4)
            {
                LogisticsSelectParams param = new LogisticsSelectParams();
                if (this.DoModal<LogisticsSelectWindow, LogisticsSelectParams>(null, param) != IDOK) return;
                Q("edit[field='object_name']").SetValue(param.LogisticsName).SetAttr("object_id", param.LogisticsId);
                // After picking a logistics company or an employee, the edit box is shown again,
                // so getObjectName and getObjectId read the picked object rather than the
                // dropdown.
                doDutyEditShow();
            }
            else if(objectType >= 5)
            {
                EmployeeSelectParams param = new EmployeeSelectParams();
                if (this.DoModal<EmployeeSelectWindow, EmployeeSelectParams>(null, param) != IDOK) return;
                Q("edit[field='object_name']").SetValue(param.FullName).SetAttr("object_id", param.EmployeeId);
                doDutyEditShow();
            }
            else
            {
                Q("edit[field='object_name']").SetValue(string.Empty).SetAttr("object_id", 0);
            }
        }

        [Click("#btn_responsible_type")]
        private void OnClickFlag()
        {
            // Opens the reason editor for the held-responsible category. A result of 1 refreshes
            // the responsible type list so edited entries appear.
            if (this.DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.HELD_RESPONSIBLE)
                == 1)
            {
                Q("#responsible_type").DbRefresh();
            }
        }

        [MouseClick("edit[field='order_no']")]
        [LostFocus("edit[field='order_no']")]
        private void OnInputOrderNo()
        {
            // Purchase orders (10) are never looked up by typed number.
            if (orderType == 10)
            {
                return;
            }

            object tradeNo = Q("[field='order_no']").GetValue();
            // Empty text, or text equal to the last looked-up number, skips the query, so repeated
            // clicks on the same number do nothing.
            if (tradeNo == null || String.Empty.Equals(tradeNo) || orderNo.Equals(tradeNo))
            {
                return;
            }

            // Looks up the typed number for the current order type. No match alerts and clears the
            // field.
            DataRow param = DB.Call("sales.TradeQuery.getTradeInfoByOrderNo", tradeNo, orderType) as DataRow;
            if (param == null)
            {
                this.Alert("订单编号不正确");
                Q("[field='order_no']").SetValue(string.Empty);
            }
            else
            {
                // Records the matched number so the next click or focus loss with the same text
                // returns early.
                orderNo = param.GetValue("trade_no", string.Empty).ToString();

                Element top = Q("[field='order_no']");
                // Missing columns fall back to -1 for ids and an empty string for names and the
                // warehouse.
                int orderExistsCount = (int)DB.Call("oa.HeldResponsible.exsitsCount", param.GetValue("trade_id", -1), orderType);
                CountOrder(orderExistsCount);
                top.SetValue(tradeNo).SetAttr("order_id", param.GetValue("trade_id", -1));
                Q("edit[field='shop_name']").SetValue(param.GetValue("shop_name", string.Empty)).SetAttr("shop_id", param.GetValue("shop_id", -1));
                Q("#warehouse").SetValue(param.GetValue("warehouse_id", string.Empty));

                // Goods are reloaded from the matched trade as new rows, and the template is then
                // reapplied for this order.
                goodsList.DbBind("oa.HeldResponsible.getGoodsInfoAdapterByTradeId", param.GetValue("trade_id", -1));
                goodsList.ForEach((o) => o.SetAttr("rec_id", 0)
                                          .SetAttr("changed", "1"),
                                          ":root > tr:not(.header)");
                OnModelListChange();
            }
        }
        [Click("#btn_add_image")]
        private void OnAddImage()
        {
            TextInput urlInput = new TextInput { Title = "请输入图片URL：" };
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { urlInput }) != IDOK) return;
            // 验证URL是http还是https
            var inputUrl = urlInput.Value;
            var head = inputUrl.Substring(0, inputUrl.Length >= 7 ? 7 : inputUrl.Length);
            if (head != "http://" && head != "https:/")
            {
                this.Alert("URL只支持HTTP或HTTPS");
                return;
            }

            // The picture is wrapped in a div inside #image_area. SaveOrder reads original_url
            // from pictures at that path.
            Element image = new Element("picture");
            Element imageDiv = new Element("div");
            imageDiv.Append(image);
            Q("#image_area").Append(imageDiv);
            ImageService.SetElement(image, inputUrl);

        }

        [Click("#btn_upload_image")]
        private void OnUploadImage()
        {
            // The file dialog offers PNG, JPG and GIF. A cancelled dialog gives an empty name and
            // stops here.
            string fileName = Utils.GetOpenFile(this.Hwnd(true), "PNG,JPG,GIF|PNG;*.png;JPG;*.jpg;GIF;*.gif;|");
            if (string.IsNullOrEmpty(fileName)) return;

            // A null URL means the upload gave no address, and nothing is added.
            string url = ImageService.UploadToCOS(this.Hwnd(true), fileName);
            if (url == null) return;

            Element image = new Element("picture");
            Element imageDiv = new Element("div");
            imageDiv.Append(image);
            Q("#image_area").Append(imageDiv);
            ImageService.SetElement(image, url);
        }

        [KeyDown("#image_area")]
        private void MonitorImageCopy(Element e, KeyArguments evt)
        {
            // 监听V键粘贴事件
            if (evt.KeyCode == 0x56)
            {
                // An empty paste result stops the handler, and so does a null upload URL below.
                // The picture is appended and the alert shown only after both succeed.
                var pastImage = ImageService.ImagePaste(Hwnd(true));
                if (string.IsNullOrEmpty(pastImage))
                {
                    return;
                }
                string pastUrl = ImageService.UploadToCOS(Hwnd(true), pastImage);
                if (pastUrl == null)
                {
                    return;
                }
                Element image = new Element("picture");
                Element imageDiv = new Element("div");
                imageDiv.Append(image);
                Q("#image_area").Append(imageDiv);
                ImageService.SetElement(image, pastUrl);
                this.Alert("图片上传成功");
            }
        }

        [MouseEvent("#image_area > div", 0x8003)]
        private void clickDelIcon(Element e, MouseArguments evt)
        {
            // Only a click inside the div's foreground image area, its delete icon, counts. Clicks
            // elsewhere in the div return at once.
            RECT deleteArea = e.GetLocation(ElementAreas.FORE_IMAGE_AREA);
            if (evt.X > deleteArea.Right || evt.X < deleteArea.Left || evt.Y < deleteArea.Top ||
                evt.Y > deleteArea.Bottom)
            {
                return;
            }
            if (!Confirm("确定要删除此图片？"))
            {
                return;
            }
            // Destroying the div removes its URL from the list that SaveOrder builds.
            e.Destroy();
        }

        [Click("#btn_add_spec")]
        private void OnClickAddSpec()
        {
            // Multiple specs can be chosen, without quantities. Specs that already have a live row
            // are skipped.
            GoodsSpecSelectParams param = new GoodsSpecSelectParams
            {
                Multiple = true,
                WithNumber = false
            };
            if (this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param) == IDOK)
            {
                foreach (var specId in param.SpecIds)
                {
                    Element currentElement = Q($"#goods_list > tr:not([deleted])[data-spec_id={specId}]");
                    if (currentElement == null)
                    {
                        goodsListTemplate.Clone().AppendTo(Q("#goods_list"))
                                          .Bind("oa.HeldResponsible.getGoodsInfoAdapter", specId)
                                          .SetAttr("rec_id", 0)
                                          .SetAttr("data-spec_id", specId)
                                          .SetAttr("changed", "1");
                    }
                }
            }
        }

        [Click("#btn_del_spec")]
        [DblClickTR("#goods_list")]
        private void OnClickDelSpec()
        {
            // This local goodsList hides the field of the same name. The handler requires at least
            // one checked row and a confirmation.
            Element goodsList = Q("#goods_list");
            if (goodsList.Q("tr:checked") == null)
            {
                this.Alert("请选择单品");
                return;
            }
            if (!this.Confirm("确定要删除所选单品吗?"))
            {
                return;
            }

            var deletingList = new List<Element>();
            goodsList.ForEach((element) =>
            {
                // Saved rows (nonzero rec id) are marked deleted and unchecked so SaveOrder sends
                // their ids for deletion. Unsaved rows are destroyed. For example, checked rows
                // with rec ids 12 and 0 leave 12 marked and remove the other.
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty, false).SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");
            // Destroying happens after the loop, not inside it, so rows are not removed during the
            // walk.
            deletingList.ForEach((e) => e.Destroy());

            // 要2次删 checked是从客户端检查起的 id是从服务器请求的通知 有可能只有前端检查成功 后者还没响应
            goodsList.ForEach((e) =>
            {
                // Every remaining row is marked changed. SaveOrder still leaves deleted rows out
                // of the goods list.
                e.SetAttr("changed", "1");
            }, ":root > tr:not(.header)");
        }


        [Click("#btn_save")]
        private void OnClickSave()
        {
            SaveOrder(saveTypeSave);
        }

        [Click("#btn_submit")]
        private void OnClickSubmit()
        {
            SaveOrder(saveTypeSubmit);
        }

        [Click("#btn_check")]
        private void OnClickCheck()
        {
            SaveOrder(saveTypeCheck);
        }


        // 排除掉发货单状况下绑定的责任人信息
        private string getObjectName()
        {
            // When the edit box is hidden by switchDutyForm, the name comes from the checked duty
            // option instead of the edit box.
            string objectName = Q("edit[field='object_name']").StringValue;
            if(Q("edit[field='object_name']").StyleAttr("display").Equals("none"))
            {
                return Q("#duty_list option:checked").StringValue;
            }
            return objectName;
        }

        // 此处反取objectId用的是责任人里面的attr
        private int getObjectId()
        {

            // Defaults to 0 when object_id is missing. In dropdown mode, the selected duty value
            // is returned instead.
            int objectId = Q("edit[field='object_name']").AttrInt("object_id", 0);

            if (Q("edit[field='object_name']").StyleAttr("display").Equals("none"))
            {
                return Q("#duty_list").IntegerValue;
            }
            return objectId;
        }

        /// <summary>
        /// Checks run in order: form validation, invalid num cells, a missing responsible type, an
        /// empty object name, then info longer than 1024 characters. Each failure alerts and
        /// returns without saving.
        /// </summary>
        private void SaveOrder(int saveType)
        {
            if (!this.Validate(null, true))
            {
                return;
            }

            if (Q("#goods_list").Exists("td[field='num'][invalid]"))
            {
                Alert("货品相关数据录入不是有效数字");
                return;
            }

            object responsibleType = Q("#responsible_type").Value;
            if (responsibleType == null)
            {
                Alert("追责类型不能为空");
                return;
            }

            // Takes only the listed fields from #responsible_info. Info, responsible type and the
            // ids below are added or overwritten afterwards.
            FieldMap fields = Q("#responsible_info").Fields(false,
                                                            new string[] { 
                                                                    "responsible_no",
                                                                    "loss_amount",
                                                                    "deduct_amount",
                                                                    "order_type",
                                                                    "order_no",
                                                                    "object_type",
                                                                    "warehouse_id",
                                                                });
            fields["info"] = Q("textarea").StringValue;
            fields["responsible_type"] = responsibleType.ToInteger();

            if (getObjectName() == String.Empty)
            {
                Alert("请选择相应责任人名称！");
                return;
            }


            if (((string)fields["info"]).Length > 1024)
            {
                Alert("追责内容不能超过1024个字！");
                return;
            }

            // 数字域 不需要校验 如果绑定excel的时候 数字没有填 则默认为0
            if (string.IsNullOrEmpty((string)fields["loss_amount"]))
            {
                // Empty amounts are sent as 0, and the deduct amount below follows the same rule.
                fields["loss_amount"] = 0;
            }
            if (string.IsNullOrEmpty((string)fields["deduct_amount"]))
            {
                fields["deduct_amount"] = 0;
            }

            // 组合图片页面链接
            string imageUrl = string.Empty;
            // Each picture's original_url is followed by a space, so two pictures give "a b ".
            // OnLoad splits that string on spaces and skips empty pieces.
            ForEach((element) =>
            {
                var url = element.Attr("original_url");
                imageUrl = imageUrl + url + " ";
            }, "#image_area > div > picture");

            fields["image_urls"] = imageUrl;
            fields["object_name"] = getObjectName();

            // 其他一些相关的fields
            fields["rec_id"] = args.responsibleID;
            // getObjectId and getObjectName both follow whichever of the edit box and dropdown is
            // visible.
            fields["object_id"] = getObjectId();
            fields["order_id"] = Q("edit[field='order_no']").Attr("order_id");

            // 返回搜索编辑框属性中所绑定的值
            fields["shop_id"] = Q("edit[field='shop_name']").Attr("shop_id");

            // Overwrites the warehouse_id gathered above with the #warehouse selection.
            fields["warehouse_id"] = Q("#warehouse").GetValue(); // 所选值为list数据

            // Only rows marked changed and not deleted are sent, each with spec_id, num and
            // remark.
            List<object> goodsList = new List<object>();
            Element goods = Q("#goods_list");
            goods.ForEach((Element element) =>
                {
                    FieldMap goodsFields = element.Fields(true, new string[] {
                                                                                "spec_id",
                                                                                "num",
                                                                                "remark",
                                                                            });
                    goodsList.Add(goodsFields);
                },
                "tr[changed]:not([deleted])");

            // Deleted rows contribute only their rec ids, and only the update call receives them.
            List<int> deleteIDs = new List<int>();
            goods.ForEach((Element element) =>
            {
                deleteIDs.Add(element.RecId());
            },
                   "tr[deleted]");

            // A responsibleID of 0 means a new record, so the insert call is used.
            if (args.responsibleID == 0)
            {
                DB.Call("oa.HeldResponsible.insert", fields, goodsList, saveType);
            }
            else
            {
                DB.Call("oa.HeldResponsible.update", fields, goodsList, deleteIDs, saveType);
            }

            // Closes the dialog with result 1 after the call returns.
            EndDialog(1);
        }

        [Click("#btn_reset")]
        private void OnReset()
        {
            // Edits without the no_reset class are emptied, and each such dropdown goes to its
            // first option's value, or 0 when that is missing.
            ForEach((e) => e.SetValue(string.Empty), "edit:not(.no_reset)");
            ForEach((element) => element.SetValue(element.Q("option").GetData("value", 0)),
                   "widget[type='select-dropdown']:not(.no_reset)");
            Q("textarea").SetValue(string.Empty);
            Q("#goods_list").ListViewClear();
            Q("#image_area").A("div").ForEach((Element e) => e.Destroy());
            CountOrder(0); // 隐藏追责数量
            // 独立出去重设追责模板的订单号属性
            Q("edit[field='order_no']").SetAttr("order_id",0);

            // 若unSelectOrder为true 重设模板时就无法正常绑定责任人了
            // 某些绑类型引起模板变化事件先触发 如订单类型切换触发了切换模板事件而又没有选定新类型的订单（应该等订单选定之后触发）
            unSelectOrder = false;
            // dutyType and dutyListIds are not reset, so the display choice still uses the last
            // template's duty type.
            switchDutyForm();
        }

        /*处理货品区相关事件*/
        [EditValueChanged("#goods_list td[field='num']")]
        private void GoodsNumChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            // Rows without both price columns are left alone.
            if(!tr.Exists("td[field='share_price']") || !tr.Exists("td[field='total_price']"))
            {
                return;
            }
            decimal num = tr.Field("num").DecimalValue;
            decimal sharePrice = tr.Field("share_price").DecimalValue;
            // The total is recomputed as num times share_price, so 3 at 12.50 shows 37.50 after
            // ToAmount.
            tr.Field("total_price").SetValue((num * sharePrice).ToAmount());
        }
    }
}
