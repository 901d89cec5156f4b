/*
 * Two input dialogs for invoice work. RawInvoiceWindow splits pasted source order numbers by a
 * chosen separator plus line breaks, keeps at most 100, and passes them with the shop id to
 * finance.invoice.InvoiceOrder.queryByRawInvoice. InvoiceTextInputWindow builds one block per
 * argument, with an email edit box for each TextInput. On OK, it checks the address through the
 * backend, asks for confirmation, stores the address back into the TextInput and may persist it to
 * local config.
 */
using System;
using System.Linq;

using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "finance/invoice/invoice_raw_invoice.html", Title = "请输入原始单号", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX | Style.WS_THICKFRAME, Width = 900, Height = 500)]
    class RawInvoiceWindow : BaseWindow<int>
    {
        [Click("#btn_save")]
        void OnClickConfirm()
        {
            //店铺ID
            int shopId = Q("#shop_id").IntegerValue;
            //分隔符
            int tidsSpliter = Q("[field='tids_separator']").IntegerValue;
            //原始单号
            string srcTIDs = Q("#src_tids").StringValue;
            // An empty box alerts and keeps the dialog open.
            if (string.IsNullOrEmpty(srcTIDs))
            {
                Alert("请输入数据", false, /*Alert_Caption*/ "示例ERP旗舰版");
                return;
            }
            // tids_separator is a 1-based index into this array: 1 newline, 2 space, 3 comma, 4
            // semicolon. Line breaks always split too, so separator 3 turns "A,B\r\nC" into A, B
            // and C. Empty pieces are dropped.
            char[] splitChar = new char[] { '\n', ' ', ',', ';', };
            var tidArray = srcTIDs.Split(new char[] { splitChar[tidsSpliter - 1], '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            int INVOICE_RAW_INVOICE_MAX_COUNT = 100;
            // More than 100 entries only triggers a warning; the call still goes ahead with the
            // first 100.
            if (tidArray.Count() > INVOICE_RAW_INVOICE_MAX_COUNT)
            {
                Alert("系统只会保存前" + INVOICE_RAW_INVOICE_MAX_COUNT + "个数据,超过部分忽略", false, /*Alert_Caption*/ "示例ERP旗舰版");
            }
            //保存至数据库
            DB.Call("finance.invoice.InvoiceOrder.queryByRawInvoice", shopId, tidArray.Skip(0).Take(INVOICE_RAW_INVOICE_MAX_COUNT).ToArray());
            EndDialog(IDOK);
        }
    }

    [Window(View = "common/text_input.html", Title = "请输入...", Width = 500, Height = 200)]
    public class InvoiceTextInputWindow : TextInputWindow
    {
        protected override void OnLoad()
        {
            Element body = Q("body");
            int pos = 0;
            foreach (var item in args)
            {
                // Every argument gets a div inserted at its own index in body, so OnSave pairs
                // item i with body.Child(i). Only TextInput items get the title, label and email
                // box.
                Element textField = new Element("div").SetAttr("class", "expand");
                if (item is TextInput)
                {
                    TextInput valueItem = (TextInput)item;
                    textField.SetAttr("class", "text");
                    textField.Append(new Element("font").SetText(item.Title));
                    textField.Append(new Element("p"));
                    Element titleField = new Element("div").SetAttr("class", "with_label").SetAttr("style", "margin-left:30px");
                    textField.Append(titleField);
                    titleField.SetText("指定发送邮箱");
                    //输入框
                    Element emailField = new Element("edit").SetAttr("def_btn", "#btn_ok")
                        .SetAttr("id", "mailAttr").SetAttr("style", "width:300px");
                    titleField.Append(emailField);
                }
                body.Insert(textField, pos);
                pos++;
            }
            ShowWindow(IDOK);
        }

        [Click("#btn_ok")]
        void OnSave()
        {
            Element body = Q("body");
            int pos = 0;
            foreach (var item in args)
            {
                Element textField = body.Child(pos);//文本框
                object val = null;
                if (item is TextInput)
                {
                    TextInput valueItem = (TextInput)item;
                    string email = Q("#mailAttr").StringValue;
                    //校验改邮箱是否合理
                    bool emailIsRight = (bool)DB.Call("finance.invoice.InvoiceOrder.checkEmail", email);
                    if (!emailIsRight)
                    {
                        base.Alert("指定发送邮箱的地址格式不正确，请检查", false, /*Alert_Caption*/ "示例ERP旗舰版");
                        return;
                    }
                    else
                    {
                        // The title is split on 中 and 条, and the second piece is shown as the
                        // invoice count. For example, a title "选中5条" gives "选", "5" and "", and
                        // the prompt shows 5.
                        string[] comfirmtext = item.Title.Split(new char[] { '中', '条' });
                        var confirm = Confirm("确定将这" + comfirmtext[1] + "张发票发送到邮箱" + email, "示例ERP旗舰版");
                        if (!confirm)
                        {

                            return;
                        }
                    }
                    // Writing into the TextInput hands the address back to the caller through
                    // args.
                    valueItem.Value = email;
                    val = email;
                }
                // The value is saved to local config as JSON only when the item has a PersistKey
                // and an address was taken, which happens only for TextInput items.
                if (!string.IsNullOrEmpty(item.PersistKey) && val != null)
                    LDB.Cfg.Set(item.PersistKey, JSON.Stringify(val));
            }
            EndDialog(IDOK);
            return;
        }
    }
}
