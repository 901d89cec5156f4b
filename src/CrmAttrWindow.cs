/*
 * Manages custom CRM attribute definitions. CustomerAttrWindow lists them, opens
 * CustomerAttrEditWindow to create or edit one, and deletes the checked row directly through
 * crm.Customer.deleteCrmAttr. The edit dialog takes an attribute id as its argument, where 0 means
 * a new attribute. After saving it ends with 1, which the list compares against IDOK before
 * calling DbRefresh, so every change path re-queries #crm_prop_attributes_list.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using System.Text;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    [Window(View = "crm/customer/customer_attr.html", Title = "自定义crm属性", Style=Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 700, Height = 620)]
    public class CustomerAttrWindow : BaseWindow<bool>
    {
        protected override void OnLoad()
        {
            // Binds the list through crm.Customer.queryCrmAttr with a single true argument, and
            // each later DbRefresh re-runs this same binding.
            Q("#crm_prop_attributes_list").DbBind("crm.Customer.queryCrmAttr", new Object[] { true});
        }   

        protected override void OnUnload()
        { 

        }
        
        [Click("#btn_add")]
        public void AddAttributeInfo()
        {
            if (DoModal<CustomerAttrEditWindow, int>() == IDOK)
            {
                Q("#crm_prop_attributes_list").DbRefresh();
            }
        }

        [Click("#btn_modify")]
        void OnModify()
        {
            Element tr = Q("#crm_prop_attributes_list > tr:checked");
            if(tr==null)
            {
                Alert("请选中要修改的属性");
                return;
            }
            // The checked row's record id becomes the dialog's argument, so the dialog loads that
            // attribute instead of starting blank.
            if (DoModal<CustomerAttrEditWindow, int>(null, tr.RecId()) == IDOK)
            {
                Q("#crm_prop_attributes_list").DbRefresh();
            }
        }


        [Click("#btn_delete")]
        void OnClickDelete()
        {
            Element tr = Q("#crm_prop_attributes_list > tr:checked");
            if (tr == null)
            {
                Alert("请选中要删除的属性");
                return;
            }
            if (!Confirm("是否删除所选属性？\n删除后客户信息中的数据将保存到下一次编辑或推送\n如果发生误删，请在修改客户信息前将对应属性加回"))
            {
                return;
            }
            // Deletion runs right after confirmation without checking any return value, and the
            // list is refreshed in every case.
            DB.Call("crm.Customer.deleteCrmAttr", tr.RecId());
            Q("#crm_prop_attributes_list").DbRefresh();
        }

        [MouseDblClick("#crm_prop_attributes_list > tr")]
        void ModifyAttributeInfo(Element e)
        {
            // Double-clicking edits that row directly, so unlike the modify button it does not
            // need a checked row.
            int attr_id = e.RecId();
            if (DoModal<CustomerAttrEditWindow, int>(null, attr_id)==IDOK)
            {
                Q("#crm_prop_attributes_list").DbRefresh();
            }
        }
    }

    [Window(View = "crm/customer/customer_attr_edit.html", Title = "crm属性编辑", Style = Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 550, Height = 500)]
    class CustomerAttrEditWindow : BaseWindow<int>
    {
        static int PROP_NAME_LENGTH_LIMIT = 40;

        protected override void OnLoad()
        {
            // Only a positive id loads stored data; 0 leaves the form empty for a new attribute.
            if(args>0)
            {
                Q("#content").Bind("crm.Customer.getCrmAttr",args);
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            Element edt_attr_name = Q("#edt_attr_name");
            // The text is trimmed first, so a name made only of spaces is rejected as empty.
            string prop_name = edt_attr_name.GetText().Trim ();   
            if(prop_name.Equals(string.Empty))
            {
                Alert("属性名称不可以为空!");
                return;
            }

            // The limit counts bytes in Encoding.Default, not characters. A 40-character ASCII
            // name passes, while a name whose characters take two bytes each reaches the limit at
            // 20 characters.
            if (Encoding.Default.GetByteCount(prop_name) > PROP_NAME_LENGTH_LIMIT)
            {
                Alert("属性名过长");
                return;
            }

            // The same collected fields serve both paths, and attr_id is added only when updating
            // an existing attribute.
            Dictionary<string, Object> data = Q("#content").Fields(false,"prop_key", "prop_name", "prop_type", "default_prop_value", "prop_values", "is_disabled");
            if (args > 0)
            {
                data["attr_id"] = args;
                DB.Call("crm.Customer.updateCrmAttr",data);
            }
            else
            {
                DB.Call("crm.Customer.createCrmAttr", data);
            }
            EndDialog(1);
        }

        [Click("#btn_comma")]
        void OnClickComma()
        {
            Element edt_default_prop_value = this.Field("default_prop_value");
            Element default_prop_values = this.Field("prop_values");
            // Replaces full-width commas with ASCII commas in both value fields, because
            // CustomerAttrInfoWindow splits prop_values and stored values on ',' only.
            edt_default_prop_value.SetValue(edt_default_prop_value.StringValue.Replace("，", ","));
            default_prop_values.SetValue(default_prop_values.StringValue.Replace("，", ","));
        }

    }

}
