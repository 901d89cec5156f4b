/*
 * Batch accountability dialog. The user picks an order type, a responsible party and a reason,
 * attaches several orders, and SaveOrder sends everything in one oa.HeldResponsible.batchInsert
 * call. For order type 1 a model can be picked from #model_list. OnModelListChange loads the model
 * into dutyType and dutyListIds, which switchDutyForm later uses to choose between a free edit box
 * and a duty dropdown for the responsible party. Most change handlers end in switchDutyForm, and
 * getObjectName and getObjectId read whichever of the two controls is visible. Rows that fail to
 * insert come back through args.errorRows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Passed in by the caller and read back afterwards. orderType 1 locks the dialog to that order
    /// type, and errorRows is set only when the batch insert reports failed rows.
    /// </summary>
    class HeldResponsibleBatchNewParams
    {
        public int orderType;
        public IList errorRows;
    }

    //页面名称：批量追责
    [Window(View = "oa/held_responsible/held_responsible_batch_new.html", Title = "批量追责", Style = Style.WS_OVERLAPPED,
        Width = 800, Height = 500)]
    class HeldResponsibleBatchNewWindow : BaseWindow<HeldResponsibleBatchNewParams>
    {
        /// <summary>
        /// Hold the responsible type and duty list ids of the last model loaded. OnModelListChange
        /// sets them and switchDutyForm reads them; they are not cleared when the order type or
        /// model changes to custom.
        /// </summary>
        private int dutyType = 0;
        private string dutyListIds = string.Empty;

        protected override void OnLoad()
        {
            // Locking the widget to 1 before OnOrderTypeChange runs makes the model button and the
            // model list appear.
            if (args.orderType == 1)
            {
                Q("widget[field='order_type']").SetState(ElementState.STATE_DISABLED);
                Q("widget[field='order_type']").SetValue(1);
            }

            // The last reason type is restored from local config, defaulting to 0.
            Q("#responsible_type").SetValue(LDB.Cfg.Get("held_responsible_type", 0));
            
            OnOrderTypeChange();
        }

        protected override void OnUnload()
        {
        }

        #region 单据类型改变

        [SelectChanged("widget[field='order_type']")]
        void OnOrderTypeChange()
        {
            int type = Q("widget[field='order_type']").IntegerValue;

            // Only type 1 uses models, and the model list is bound with argument 2. Other types
            // hide the button and clear the free text.
            if (type == 1)
            {
                Q("#btn_use_model").SetAttr("style", "display:block");
                Q("#model_list").DbBindSelect("oa.HeldResponsibleModel.getModelByType", 2);
            }
            else
            {
                Q("#btn_use_model").SetAttr("style", "display:none");
                Q("textarea").SetValue(string.Empty);
            }

            //清空单据列表
            Q("#order_list").ListViewClear();

            // 切换显示责任人窗口
            switchDutyForm();
        }

        #endregion

        #region 责任人类型改变
        [SelectChanged("widget[field='object_type']")]
        void OnObjectTypeChange()
        {
            // Changing the object type drops the previous name and resets object_id to 0, so an id
            // picked for the old type is not saved with the new one.
            Q("edit[field='object_name']").SetValue(string.Empty).SetAttr("object_id",0);
            switchDutyForm();
        }
        #endregion

        #region 切换显示责任人窗口

        void switchDutyForm()
        {
            // Order types other than 1, and the custom model -1, get the edit box.
            int type = Q("[field='order_type']").GetValue().ToInteger();
            //非定责批量追责无需切换责任人窗口
            if (type != 1)
            {
                doDutyEditShow();
                return;
            }

            //定责批量追责时 模型选择器的值为-1代表选自定义 则显示编辑框
            int model_id = Q("#model_list").IntegerValue;
            if (model_id == -1)
            {
                doDutyEditShow();
                return;
            }
            
            //获取基础责任人类型对应的定责追责类型
            int object_type = Q("widget[field='object_type']").IntegerValue;
            // dutyType maps onto an object type: values 1 to 5 add 6 (e.g. 3 becomes 9), 6 becomes
            // 4, and anything else gives 0. OnModelListChange uses the same mapping.
            int model_object_type = 0;
            if (dutyType > 0)
            {
                if (dutyType <= 5)
                {
                    model_object_type = dutyType + 6;
                }
                else if (dutyType == 6)
                {
                    model_object_type = 4;
                }
            }

            //当前追责类型与定责类型不符 则显示编辑框
            if (object_type >= 4 && object_type == model_object_type)
            {
                // The duty dropdown is used only when the chosen object type is 4 or more and
                // equals the model's mapped type; it is then rebound from dutyListIds and
                // dutyType.
                doDutySelectShow();
                Q("#duty_list").DbBindSelect("oa.HeldResponsibleModel.getModelDutySelectListByIdsAndType", dutyListIds, dutyType);
            }
            else
                doDutyEditShow();
        }

        /// <summary>
        /// Showing the dropdown hides the edit box, and getObjectName and getObjectId test that
        /// hidden state to choose their source.
        /// </summary>
        private void doDutySelectShow()
        {
            //显示责任人选择框
            Q("#duty_widget").SetStyleAttr("display", "block");

            //隐藏责任人文本框
            Q("edit[field='object_name']").SetStyleAttr("display", "none");
        }

        private void doDutyEditShow()
        {
            //隐藏责任人选择框
            Q("#duty_widget").SetStyleAttr("display", "none");
            
            //显示责任人文本框
            Q("edit[field='object_name']").SetStyleAttr("display", "block");
        }

        #endregion

        #region 选择责任人 框改变 而非单据下单选责任人
        [SelectChanged("#model_list")]
        void OnModelListChange()
        {
            int modelId = Q("#model_list").IntegerValue;
            // The chosen model id is written to local config on every change.
            LDB.Cfg.Set("held_responsible_model_list", modelId);
            // -1 is the custom choice: the responsible party becomes the current user with object
            // type 5, and dutyType and dutyListIds keep their previous values.
            if (modelId == -1)
            {
                Q("[field='object_type']").SetValue(5);
                Q("[field='object_name']").SetValue(Session.Username());
                Q("edit[field='object_name']").SetAttr("object_id", Session.UID());
            }
            else
            {
                // duty_list and model_object_type are read with direct casts, so the model record
                // has to hold a string and an int under those keys.
                var model = (IDictionary<string, object>)DB.Call("oa.HeldResponsibleModel.getModelByID", modelId);
                this.dutyListIds = (string)model["duty_list"];
                this.dutyType = (int)model["model_object_type"];

                int type = 0;
                if (dutyType > 0)
                {
                    if (dutyType <= 5)
                    {
                        type = dutyType + 6;
                    }
                    else if (dutyType == 6)
                    {
                        type = 4;
                    }
                }
                // Setting object_type to the mapped type, e.g. dutyType 6 to 4, lets
                // switchDutyForm pick the duty dropdown for this model.
                Q("widget[field='object_type']").SetValue(type);
                Q("[field='responsible_type']").SetValue(model["responsible_type"]);
            }

            //切换显示责任人窗口
            switchDutyForm();
        }

        #endregion

        #region 选择责任人
        [Click("#btn_object_name")]
        void OnChoseObjectName(Element e)
        {
            // Types 2 to 5 each open their own selector. Cancelling keeps the current name and id,
            // and any other type clears them.
            int type = Q("widget[field='object_type']").IntegerValue;
            //供应商
            if (type == 2)
            {
                var p = new ProviderSelectParams
                {
                    AllowSelectAll = true
                };
                if (DoModal<ProviderSelectWindow, ProviderSelectParams>(null, p) != IDOK)
                    return;

                Q("edit[field='object_name']").SetValue(p.ProviderName).SetAttr("object_id", p.ProviderId);
            }
            //客户
            else if (type == 3)
            {
                var c = new CustomerSelectParams
                {
                    fuzzy = false
                };
                if (DoModal<CustomerSelectWindow, CustomerSelectParams>(null, c) != IDOK)
                    return;

                Q("edit[field='object_name']").SetValue(c.CustomerNick).SetAttr("object_id", c.CustomerId);
            }
            //物流公司
            else if (type == 4)
            {
                var l = new LogisticsSelectParams();
                if (DoModal<LogisticsSelectWindow, LogisticsSelectParams>(null, l) != IDOK)
                    return;

                // Logistics and employee picks force the edit box visible, since that is where the
                // name and id are written.
                doDutyEditShow();
                Q("edit[field='object_name']").SetValue(l.LogisticsName).SetAttr("object_id", l.LogisticsId);
            }
            //员工
            else if (type == 5)
            {
                var employeeParams = new EmployeeSelectParams();
                if (DoModal<EmployeeSelectWindow, EmployeeSelectParams>(null, employeeParams) != IDOK)
                    return;

                doDutyEditShow();
                Q("edit[field='object_name']").SetValue(employeeParams.FullName).SetAttr("object_id", employeeParams.EmployeeId);
            }
            else
            {
                Q("edit[field='object_name']").SetValue(string.Empty).SetAttr("object_id", 0);
            }
        }
        #endregion

        #region 追责原因：用常用类型
        [Click("#btn_responsible_type")]
        void OnClickFlag()
        {
            if (DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.HELD_RESPONSIBLE) != IDOK)
                return;

            Q("#responsible_type").DbRefresh();
        }
        #endregion

        #region 添加关联单据
        [Click("#btn_add_order")]
        void onAddOrderNo()
        {
            // Order type 1 adds trades and type 10 adds purchase orders; any other type adds
            // nothing.
            int orderType = Q("[field='order_type']").GetValue().ToInteger();
            if (orderType == 1)
            {
                TradeSelectParams p = new TradeSelectParams { Multiple = true };
                if (DoModal<TradeSelectWindow, TradeSelectParams>(null, p) != IDOK)
                    return;

                List<TradeOrderInfo> selectList = p.tradeOrderList;

                //表格的DOM装换不了
                Element table = Q("#order_list");
                // New rows are cloned from the list's row template. Shop and warehouse ids go into
                // element data, which SaveOrder reads back with -1 when absent.
                Element tr = (Element)table.Xcall("row_template");
                // Trade rows are appended to the rows already listed, with no check for orders
                // already present; loss starts at the goods amount and deduction at 0.
                foreach (TradeOrderInfo tradeInfo in selectList)
                {
                    Element newTr = tr.Clone()
                        .SetAttr("rec_id", tradeInfo.TradeId);
                    newTr.Field("order_no").SetText(tradeInfo.TradeNo);
                    newTr.SetData("shop_id", tradeInfo.ShopId).Field("shop_name").SetText(tradeInfo.ShopName);
                    newTr.SetData("warehouse_id", tradeInfo.WarehouseId).Field("warehouse_name")
                        .SetText(tradeInfo.WarehouseName);
                    newTr.Field("loss_amount").SetText(tradeInfo.GoodsAmount);
                    newTr.Field("deduct_amount").SetText((decimal) 0);

                    table.Append(newTr);
                }
            }
            else if (orderType == 10)
            {
                PurchaseOrderSelectParams p = new PurchaseOrderSelectParams { Multiple = true };
                if (DoModal<PurchaseOrderSelectWindow, PurchaseOrderSelectParams>(null, p) != IDOK)
                    return;

                List<PurchaseOrderInfo> selectList = p.PurchaseOrderList;

                //表格的DOM装换不了
                Element table = Q("#order_list");
                Element tr = (Element)table.Xcall("row_template");

                // Purchase orders replace the current list. They carry no shop, so shop_id is -1
                // with a placeholder name, and loss starts at the total fee.
                Q("#order_list").ListViewClear();
                foreach (PurchaseOrderInfo purchaseInfo in selectList)
                {
                    Element newTr = tr.Clone()
                        .SetAttr("rec_id", purchaseInfo.PurchaseId);
                    newTr.Field("order_no").SetText(purchaseInfo.PurchaseNo);
                    newTr.SetData("shop_id", -1).Field("shop_name").SetText("无");
                    newTr.SetData("warehouse_id", purchaseInfo.WarehouseId).Field("warehouse_name").SetText(purchaseInfo.WarehouseName);
                    newTr.Field("loss_amount").SetText(purchaseInfo.TotalFee);
                    newTr.Field("deduct_amount").SetText((decimal) 0);

                    table.Append(newTr);
                }
            }
        }
        #endregion

        #region 删除关联单据
        [Click("#btn_del_order")]
        void onDelOrderNo()
        {
            List<Element> tableRows = A("#order_list > tr:checked");
            // With nothing checked, this returns without a prompt.
            if (tableRows == null || tableRows.Count == 0)
            {
                return;
            }

            tableRows.ForEach(e=> e.Destroy());
        }
        #endregion

        #region 重置
        [Click("#btn_reset")]
        void OnReset()
        {
            // Fields marked no_reset keep their values, and each dropdown falls back to the value
            // data of its first option, or 0.
            ForEach(e => e.SetValue(string.Empty), "edit:not(.no_reset)");
            ForEach((element =>
            {
                element.SetValue(element.Q("option").GetData("value", 0));
            }), "widget[type='select-dropdown']:not(.no_reset)");
            Q("textarea").SetValue(string.Empty);
            Q("#order_list").ListViewClear();

            // Runs again so the visible responsible-party control matches the reset fields.
            switchDutyForm();
        }
        #endregion

        #region 保存

        [Click("#btn_save")]
        void OnClickSave()
        {
            SaveOrder();
        }

        void SaveOrder()
        { 
            // Checks run in order and the first failure stops the save: form validation, reason
            // type, responsible name, text length over 1024, then at least one attached order.
            if (!Validate())
                return;

            var responsibleType = Q("#responsible_type").Value;
            if (responsibleType == null)
            {
                this.Alert("追责类型不能为空");
                return;
            }

            Dictionary<String, object> param = Q("#responsible_info").Fields(true,"order_type", "responsible_type", "object_type");
            param["info"] = Q("textarea").StringValue;
            // model_type is sent only while the model button is visible, which OnOrderTypeChange
            // ties to order type 1; otherwise it is -1.
            if (Q("#btn_use_model").StyleAttr("display") != "none")
            {
                param["model_type"] = Q("widget[field='model_type']").IntegerValue;
            }
            else
            {
                param["model_type"] = -1;
            }
            // Name and id come from whichever control switchDutyForm left visible.
            param["object_name"] = getObjectName();
            param["object_id"] = getObjectId();

            if ((string)param["object_name"] == string.Empty)
            {
                this.Alert("请选择相应责任人名称！");
                return;
            }

            if (((string)param["info"]).Length > 1024)
            {
                this.Alert("批量追责内容不能超过1024个字！");
                return;
            }

            if (A("#order_list > tr:not(.header)").Count == 0)
            {
                this.Alert("请选择关联单据！");
                return;
            }

            List<HeldResponsibleOrderParams> orderParamsList = new List<HeldResponsibleOrderParams>();
            // Each non-header row becomes one HeldResponsibleOrderParams, with rec_id as orderId.
            A("#order_list > tr:not(.header)").ForEach(e =>
            {
                HeldResponsibleOrderParams orderParam = new HeldResponsibleOrderParams();
                orderParam.orderId = e.RecId();
                orderParam.orderNo = e.Field("order_no").StringValue;
                orderParam.shopId = e.GetData("shop_id", -1);
                orderParam.warehouseId = e.GetData("warehouse_id", -1);
                orderParam.lossAmount = e.Field("loss_amount").DecimalValue;
                orderParam.deductAmount = e.Field("deduct_amount").DecimalValue;
                orderParamsList.Add(orderParam);
            });
            
            IList errorRows = (IList)DB.Call("oa.HeldResponsible.batchInsert", param, orderParamsList);
            
            // Failed rows are handed to the caller through args, but the dialog still closes with
            // IDOK, so callers tell a partial failure by errorRows being set.
            if (errorRows.Count != 0)
            {
                args.errorRows = errorRows;
            }

            this.EndDialog(IDOK);
        }

        string getObjectName()
        {
            string objectName = Q("edit[field='object_name']").StringValue;
            // A hidden edit box means the duty dropdown is in use, so the checked option's text
            // becomes the name.
            if (Q("edit[field='object_name']").StyleAttr("display").Equals("none"))
            {
                return Q("#duty_list option:checked").StringValue;
            }
            return objectName;
        }

        int getObjectId()
        {
            int objectId = Q("edit[field='object_name']").AttrInt("object_id", 0);
            // Same switch as getObjectName: the duty dropdown's value replaces the stored
            // object_id, which otherwise defaults to 0.
            if (Q("edit[field='object_name']").StyleAttr("display").Equals("none"))
            {
                return Q("#duty_list").IntegerValue;
            }
            return objectId;
        }
        #endregion
    }

    /// <summary>
    /// One attached order as sent to batchInsert. shopId and warehouseId are -1 when the row
    /// carries no such data; purchase rows always have shopId -1.
    /// </summary>
    class HeldResponsibleOrderParams
    {
        public int orderId;
        public string orderNo;
        public int shopId;
        public int warehouseId;
        public decimal lossAmount;
        public decimal deductAmount;
    }
}
