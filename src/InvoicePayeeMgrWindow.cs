/*
 * Manages invoice payees. The list window binds rows from finance.invoice.Payee.query and deletes
 * a selected payee directly. It opens InvoicePayeeEditWindow modally to create, modify or copy
 * one. InvoicePayeeParam carries the choice to the editor: payeeId 0 means new, a positive id with
 * copy false means edit, and copy true means load that payee but save it with payee_id 0. After a
 * dialog returns IDOK, the list reloads with DbRefresh.
 */
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/invoice/payee_mgr.html", Title = "开票方管理", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    class InvoicePayeeMgrWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Element wrapper = Q("#payee_list");
            wrapper.DbBind("finance.invoice.Payee.query");
        }

        [Click("#btn_new")]
        void OnClickNew()
        {
            InvoicePayeeParam param = new InvoicePayeeParam() { payeeId = 0 };
            int ret = DoModal<InvoicePayeeEditWindow, InvoicePayeeParam>(null, param);
            if (ret == IDOK)
            {
                Q("#payee_list").DbRefresh();
            }
        }

        [Click("#btn_delete")]
        void OnClickDelete()
        {
            Element wrapper = Q("#payee_list");
            // Delete, modify and copy each need one selected row; RecId() of that row is the payee
            // id passed on.
            Element selectRow = wrapper.SelectedRow();
            if (selectRow == null)
            { 
                base.Alert("请选择要删除的开票方", false, /*Alert_Caption*/ "示例ERP旗舰版");
                return;
            }
            // The confirmation names the payee by the row's payee_name field.
            if (!base.Confirm("确定删除开票方" + selectRow.Field("payee_name").StringValue + "?", /*Alert_Caption*/ "示例ERP旗舰版"))
            {
                return;
            }
            // The delete call runs right after confirmation, with no editor dialog. The refresh
            // then drops the removed row from the list.
            DB.Call("finance.invoice.Payee.delete",selectRow.RecId());
            wrapper.DbRefresh();
        }

        /// <summary>
        /// A double click on a list row takes the same path as the modify button.
        /// </summary>
        [DblClickTR("#payee_list"), Click("#btn_modify")]
        void OnClickModify()
        {
            Element wrapper = Q("#payee_list");
            Element selectRow = wrapper.SelectedRow();
            if (selectRow == null)
            {
                base.Alert("请选择开票方", false, /*Alert_Caption*/ "示例ERP旗舰版");
                return;
            }
            InvoicePayeeParam param = new InvoicePayeeParam() { payeeId = selectRow.RecId() };
            int ret = DoModal<InvoicePayeeEditWindow, InvoicePayeeParam>(null, param);
            if (ret == IDOK)
            {
                Q("#payee_list").DbRefresh();
            }
        }

        [Click("#btn_copy"), Command("#mnu_copy")]
        void OnCopy()
        {
            Element wrapper = Q("#payee_list");
            Element selectRow = wrapper.SelectedRow();
            if (selectRow == null)
            {
                base.Alert("请选择要复制的开票方", false, /*Alert_Caption*/ "示例ERP旗舰版");
                return;
            }
            // Copy sends the existing id so its fields are loaded, and sets copy so the editor
            // keeps its own payeeId at 0.
            InvoicePayeeParam param = new InvoicePayeeParam() { payeeId = selectRow.RecId(),copy = true };
            int ret = DoModal<InvoicePayeeEditWindow, InvoicePayeeParam>(null, param);
            if (ret == IDOK)
            {
                Q("#payee_list").DbRefresh();
            }
        }
    }

    /// <summary>
    /// Argument for InvoicePayeeEditWindow. With the defaults (0, false), the editor opens an empty
    /// form for a new payee.
    /// </summary>
    class InvoicePayeeParam
    {
        public int payeeId = 0;
        public bool copy = false;
    }

    [Window(View = "finance/invoice/payee_edit.html", Title = "编辑开票方", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX, Width = 800, Height = 350)]
    class InvoicePayeeEditWindow : BaseWindow<InvoicePayeeParam>
    {
        [Bind("#payee_info")]
        Element payeeInfo;

        /// <summary>
        /// Id sent as payee_id on save. It stays 0 for new and copied payees and is set to the
        /// existing id only on the modify path.
        /// </summary>
        private int payeeId = 0;

        protected override void OnLoad()
        {
            // A positive args.payeeId preloads that payee's fields through
            // finance.invoice.Payee.get. For a copy, the title still says new, because the save
            // sends payee_id 0.
            if (args != null && args.payeeId > 0)
            {
                
                //修改/复制
                payeeInfo.DbBind("finance.invoice.Payee.get", args.payeeId);
                if (args.copy)
                {
                    SetTitle("新建开票方");
                }
                else {
                    payeeId = args.payeeId;
                    SetTitle("修改开票方");
                }
            }
            else {
                SetTitle("新建开票方");
            }
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            // Form validation failures stop the save before any data is read.
            if (!Validate(null, true))
                return;
            //获取表单输入数据
            var data = payeeInfo.Inputs("[field]:not([not_update]):not([not_insert])");
            data.Add("payee_id", payeeId);
            //提交表单且修改
            DB.Call("finance.invoice.Payee.save", data);
            //关闭窗口
            EndDialog(IDOK);
        }
    }
}
