/*
 * Edits a note for an order. A nonzero NoteRecId means an existing note: OnLoad prefills its text
 * and save updates it. Otherwise save inserts a note and stores the call's result in
 * args.NoteCount. Type 1 shows a quick-entry area whose option list and up to five buttons are
 * filled from a reason list. Choosing an option or clicking a button appends that text to the
 * message. Save requires trimmed text of 1 to 255 characters before it ends the dialog with OK.
 */
using Htmlayout;
using System.Windows.Forms;
using System;
using LorreZo.Model;

namespace LorreZo.Control
{
    class NoteEditParams
    {
        public int NoteRecId;
        public int Type;
        public int OrderId;
        public string Message;
        public int NoteCount;
    }

    [Window(View = "common/note.html", Title = "便签", Style = Style.WS_POPUPWINDOW | Style.WS_DLGFRAME, Width = 600, Height = 400)]
    class NoteEditWindow : BaseWindow<NoteEditParams>
    {
        protected override void OnLoad()
        {
            if (args.NoteRecId != 0)
            {
                Q("#message").SetValue(args.Message);
            }
            if (args.Type == 1)
            {
                loadAddBtn();
            }
        }

        [Click("#btn_save")]
        private void OnSave()
        {
            var msg = Q("#message").StringValue.Trim();
            // The text is trimmed first, so text of only spaces is rejected and the length check
            // applies to the trimmed text.
            if (msg == string.Empty)
            {
                Alert("请输入便签内容");
                return;
            }
            else if (msg.Length > 255)
            {
                Alert("便签内容过长");
                return;
            }
            if (args.NoteRecId != 0)
            {
                DB.Exec("setting.CommonNote.update", args.NoteRecId, msg);
            }
            else
            {
                // The insert call's result must be an int, or this cast throws
                // InvalidCastException.
                args.NoteCount = (int)DB.Call("setting.CommonNote.insert", args.Type, args.OrderId, msg);
            }
            EndDialog((int)DialogResult.OK);
        }

        [Click("#btn_more_note")]
        private void OnClickMore()
        {
            // The option list and buttons are reloaded only when the reason dialog ends with OK.
            if (this.DoModal<OperReasonWindow, OPER_REASON_TYPE>(null, OPER_REASON_TYPE.NOTE) != (int)DialogResult.OK)
                return;
            Q("#note").DbRefresh();
            loadAddBtn();

        }

        [Click(".btn_add_note")]
        [SelectChanged("#note")]
        private void OnClickAddNote(Element e)
        {
            string val;
            // A widget element means the #note select changed, so its checked option's text is
            // used. Otherwise the clicked button's own text is used.
            if (e.TagName == "widget")
            {
                val = Q("#note > popup > option:checked").Text;
            }
            else
            {
                val = e.Text;
            }
            // This matches the placeholder text that loadAddBtn writes on unfilled buttons, so
            // clicking one of them adds nothing.
            if (val == "无")
            {
                return;
            }
            var old_val = Q("#message").StringValue;
            // The separator goes only between entries. An empty message plus "A" gives "A", and
            // adding "B" then gives "A；B".
            if (old_val == string.Empty)
            {
                Q("#message").SetValue(old_val + val);
            }
            else
            {
                Q("#message").SetValue(old_val + "；" + val);
            }
        }

        private void loadAddBtn()
        {
            Q("#quick_options").SetStyleAttr("display", "block");
            Q("#quick_buttons").SetStyleAttr("display", "block");
            Q("hr").SetStyleAttr("display", "block");

            // Binds the select's options first, so the option query below reads the freshly loaded
            // list.
            Q("#note").Xcall("bind_select", "setting.OperationReason.queryByClassAdapter", "note");

            var opts = A("#note > popup > option");
            var btns = A(".btn_add_note");

            //先清空
            foreach (var btn in btns)
            {
                // Every button is reset to the placeholder first, so when there are fewer options
                // the buttons left over show the placeholder.
                btn.SetText("无").SetAttr("title", "无");
            }

            foreach (var opt in opts)
            {
                // Options with index 0 to 4 fill the button at the same index. Example: three
                // options fill buttons 0 to 2 and leave the rest as placeholders.
                if (opt.Index > 4) break;
                btns[opt.Index].SetText(opt.Text).SetAttr("title", opt.Text);
            }
        }
    }
}
