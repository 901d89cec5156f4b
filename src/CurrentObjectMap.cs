/*
 * Lists current-account counterparts and, when opened with parameters, lets the user pick one and
 * returns it through CurrentObjectMapParams. Without args the window only browses: OnClickSelect
 * returns at once. With args the select button is shown, and a nonzero ObjectType locks the type
 * filter to that value and hides the add block. The six add handlers share one pattern: open a
 * modal picker, and only on IDOK create an object of that type with the picked id and refresh the
 * list.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    /// <summary>
    /// Input and output of the picker: ObjectType goes in to lock the filter, and every field is
    /// filled from the chosen row on OK.
    /// </summary>
    class CurrentObjectMapParams
    {
        public int CurrentObjectId;
        public int CurrentObjectSrcId;
        public string CurrentObjectNo;
        public string CurrentObjectName;
        public int ObjectType;
        public decimal Received;
        public decimal Prepaid;
    }

    [Window(View = "finance/current/current_object.html", Title = "往来对象", Style = Style.WS_POPUPWINDOW, Width = 900, Height = 600)]
    class CurrentObjectMapWindow : BaseWindow<CurrentObjectMapParams>
    {
        protected override void OnLoad()
        {
            if (this.args != null)
            {
                this.Q("#btn_select").SetStyleAttr("display", "block", true);
                // Zero means no type was requested, so the filter stays editable and new objects
                // can still be added.
                if (this.args.ObjectType != 0)
                {
                    this.Q("#add_object").SetStyleAttr("display", "none", true);
                    this.Q("widget[qp='object_type']").Value = this.args.ObjectType;
                    this.Q("widget[qp='object_type']").SetState(ElementState.STATE_DISABLED, 0, true);
                }
            }

            // The first search runs after the type filter may have been locked, so the list opens
            // already limited to the requested type.
            this.OnSearch();
        }

        [Click("#btn_search")]
        void OnSearch()
        {
            Dictionary<string, object> par = this.ToQueryParam(".flat_bar");
            Q("#current_object_list").DbPageBind("finance.CurrentAccount.queryObjectMap", par);
        }

        [SelectChanged("[qp=object_type]")]
        void OnObjectTypeChange()
        {
            this.OnSearch();
        }

        [MouseClick("#btn_add_shop")]
        void OnAddShop()
        {
            ShopSelectParams shopParam = new ShopSelectParams();
            // Any result other than IDOK returns before createObject, so nothing is created and
            // the list is not refreshed.
            if (DoModal<ShopSelectWindow, ShopSelectParams>(null, shopParam) != IDOK)
            {
                return;
            }
            DB.Call("finance.CurrentAccount.createObject", ObjectTypeConst.SHOP, shopParam.ShopId);
            Q("#current_object_list").DbRefresh();
        }

        [Click("#btn_add_provider")]
        void OnAddProvider()
        {
            ProviderSelectParams provParam = new ProviderSelectParams();
            if (DoModal<ProviderSelectWindow, ProviderSelectParams>(null, provParam) != IDOK)
            {
                return;
            }
            DB.Call("finance.CurrentAccount.createObject", ObjectTypeConst.PROVIDER, provParam.ProviderId);
            Q("#current_object_list").DbRefresh();
        }

        [MouseClick("#btn_add_logistics")]
        void OnAddLogistics()
        {
            LogisticsSelectParams logParam = new LogisticsSelectParams();
            if (DoModal<LogisticsSelectWindow, LogisticsSelectParams>(null, logParam) != IDOK)
            {
                return;
            }
            DB.Call("finance.CurrentAccount.createObject", ObjectTypeConst.LOGISTICS, logParam.LogisticsId);
            Q("#current_object_list").DbRefresh();
        }

        [MouseClick("#btn_add_customer")]
        void OnAddCustomer()
        {
            CustomerSelectParams customerParams = new CustomerSelectParams();
            if (DoModal<CustomerSelectWindow, CustomerSelectParams>(null, customerParams) != IDOK)
            {
                return;
            }
            DB.Call("finance.CurrentAccount.createObject", ObjectTypeConst.CUSTOMER, customerParams.CustomerId);
            Q("#current_object_list").DbRefresh();
        }

        [MouseClick("#btn_add_employee")]
        void OnAddEmployee()
        {
            EmployeeSelectParams empParam = new EmployeeSelectParams();
            if (DoModal<EmployeeSelectWindow, EmployeeSelectParams>(null, empParam) != IDOK)
            {
                return;
            }
            DB.Call("finance.CurrentAccount.createObject", ObjectTypeConst.EMPLOYEE, empParam.EmployeeId);
            Q("#current_object_list").DbRefresh();
        }

        [MouseClick("#btn_add_producer")]
        void OnAddProducer()
        {
            ProducerSelectParams produParams = new ProducerSelectParams();
            if (DoModal<ProducerSelectWindow, ProducerSelectParams>(null, produParams) != IDOK)
            {
                return;
            }
            DB.Call("finance.CurrentAccount.createObject", ObjectTypeConst.PRODUCER, produParams.ProducerId);
            Q("#current_object_list").DbRefresh();
        }

        [Click("#btn_select")]
        [DblClickTR("#current_object_list")]
        void OnClickSelect()
        {
            // In browse mode a double-click on a row also lands here and does nothing.
            if (this.args == null)
            {
                return;
            }

            Element el = Q("#current_object_list").SelectedRow();
            if (el == null)
            {
                this.Alert("请选择往来对象");
                return;
            }
            // Ids and amounts come from the row's data, while the number and name come from its
            // displayed fields.
            this.args.CurrentObjectId = el.GetData<int>("object_id");
            this.args.CurrentObjectSrcId = el.GetData<int>("object_src_id");
            this.args.CurrentObjectNo = el.Field("object_no").StringValue;
            this.args.CurrentObjectName = el.Field("object_name").StringValue;
            this.args.Prepaid = el.GetData<decimal>("prepaid");
            this.args.Received = el.GetData<decimal>("received");
            // The type is taken from the filter widget, not the row; when OnLoad locked the filter
            // it equals the requested ObjectType.
            this.args.ObjectType = QP("object_type").GetValue().ToInteger();
            EndDialog(IDOK);
        }
    }
}
