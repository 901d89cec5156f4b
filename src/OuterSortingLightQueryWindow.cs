/*
 * Lists sorting lights and lets a user open a light's admin URL, edit its remark, or open a grid
 * editor that maps the light's LEDs onto six rows of cells. The editor keeps the chosen LED
 * indexes in a fixed 500-slot array whose first ledCount entries are live. It draws them into the
 * grid through CordToIndex, lights them through DB calls on load and on each click, and writes
 * them back as a comma-separated string on save. All LEDs of the light are switched off on load,
 * on clear and on unload, and failures of those calls are swallowed by RunSlient.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    //分拣灯管理
    [WindowAttribute(View = "stock/stock_sales/pda/sorting_light_query.html", Title = "分拣灯管理", Style = Style.WS_THICKFRAME, Width = 1024, Height = 768)]
    class SortingLightQueryWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            // The row selected in this list supplies the record id and fields used by all three
            // buttons, and DbRefresh on the same element re-runs this query.
            Q("#light_list").DbBind("wms.stockout.SortingLight.all");
        }

        [Click("#btn_admin")]
        private void OnClickAdmin()
        {
            var lightEl = Q("#light_list").SelectedRow();
            if (lightEl == null)
            {
                Alert("请选择分拣灯");
                return;
            }
            // The admin URL is fetched per light from the database and handed to the shell, so the
            // system's default handler opens it.
            var url = (string)DB.Call("wms.stockout.SortingLight.getAdminUrl", lightEl.RecId());
            CommonUtil.Utils.ShellExec(url, null);
        }

        [Click("#btn_modify")]
        private void OnClickModify()
        {
            var lightEl = Q("#light_list").SelectedRow();
            if (lightEl == null)
            {
                Alert("请选择分拣灯");
                return;
            }
            var remark = new TextInput { Title = "备注", Value = lightEl.Field("remark").StringValue };
            // remark.Value is read after the dialog returns IDOK, so the edited text comes back
            // through the passed TextInput; any other result leaves the record untouched.
            if (this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { remark }) != IDOK) return;

            DB.Call("wms.stockout.SortingLight.update", lightEl.RecId(), remark.Value);
            // Re-running the bound query makes the list show the saved remark.
            Q("#light_list").DbRefresh();
        }

        [Click("#btn_led_index")]
        private void OnClickSetLedIndex()
        {
            var lightEl = Q("#light_list").SelectedRow();
            if (lightEl == null)
            {
                Alert("请选择分拣灯");
                return;
            }
            // The editor receives the record id as Key, used for config reads and writes, and the
            // light_no text as Value, used for every LED on/off call.
            this.DoModal<SortingLightEditWindow, KeyValuePair<int, string>>(null, new KeyValuePair<int, string>(lightEl.RecId(), lightEl.Field("light_no").StringValue));
        }

    }

    //分拣灯配置窗口
    [WindowAttribute(View = "stock/stock_sales/pda/sorting_light_edit.html", Title = "分拣灯配置", Style = Style.WS_DLGFRAME | Style.WS_THICKFRAME, Width = 800, Height = 600)]
    class SortingLightEditWindow : BaseWindow<KeyValuePair<int, string>>
    {
        /// <summary>
        /// Holds LED indexes in assignment order, and entry i is shown as label i+1 in the grid.
        /// Only the first ledCount slots count, since every search passes ledCount as its length,
        /// so slots past it may hold stale values after a clear.
        /// </summary>
        private int[] ledIndexArray = new int[500];
        private int ledCount = 0;

        [Bind("#led_list")]
        private Element ledListEl;

        protected override void OnLoad()
        {
            // #light keeps the record id, and OnClickSave reads it back from here rather than from
            // args.
            Q("#light").SetValue(args.Key);

            var config = (IDictionary<string, object>)DB.Call("wms.stockout.SortingLight.getConfig", args.Key);
            var ledIndexs = (string)config["leds"];
            // The stored config is a comma-separated list of LED indexes, e.g. "3,4,10" becomes
            // [3,4,10] with ledCount 3; an empty or null string gives no LEDs.
            var ledIndexArray0 = string.IsNullOrEmpty(ledIndexs) ? new int[0] : Array.ConvertAll<string, int>(ledIndexs.Split(','), s => CommonUtil.ExtensionMethods.ToInteger(s));
            ledCount = ledIndexArray0.Count();
            // The parsed indexes are copied into the fixed array, so the stored list must hold at
            // most 500 entries for this copy to fit.
            Array.Copy(ledIndexArray0, this.ledIndexArray, ledCount);

            var sdir = (bool)config["sdir"];
            Q("#sdir").SetValue(sdir);

            var width = (int)config["width"];
            // Widths above 100 are capped at 100 and negatives become 30; GetWidth applies the
            // same bounds, also turning 0 into 30, whenever the grid is rebuilt.
            if (width < 0) { width = 30; } else if (width > 100) { width = 100; }
            Q("#pwidth").SetValue(width);

            // All LEDs are switched off before the configured ones are lit, so only the saved
            // layout shows.
            RunSlient(() => DB.Call("wms.stockout.SortingLight.offa", args.Value));

            this.ReloadLedLayout();

            // Builds one batch command for all configured LEDs, e.g. indexes 3 and 4 give "3
            // #ffffff A:4 #ffffff A:", which mturn sends in a single call; nothing is sent when
            // there are no LEDs.
            var commandBuilder = new StringBuilder();
            for (int i = 0; i < ledCount; i++)
            {
                commandBuilder.Append(ledIndexArray[i]);
                commandBuilder.Append(" #ffffff A:");
            }
            if (commandBuilder.Length > 0)
            {
                var command = commandBuilder.ToString();
                RunSlient(() => DB.Call("wms.stockout.SortingLight.mturn", args.Value, command, true));
            }

            this.Maximize();
        }

        /// <summary>
        /// Rebuilds the ruler and the six LED rows from scratch from the current direction and
        /// width, so it must run after any change to either. Cells whose index is in the live part
        /// of ledIndexArray show their 1-based position there and are checked.
        /// </summary>
        private void ReloadLedLayout()
        {
            ledListEl.Clear();

            var sdir = Q("#sdir").BoolValue;
            var width = GetWidth();

            var hrule = Q("#hrule");
            hrule.Clear();
            // The ruler is framed by the same vl marker divs as each row, so its numbers 1..width
            // line up with the LED cells.
            hrule.Append(new Element("div").SetAttr("vl"));
            for (int i = 0; i < width; i++)
            {
                hrule.Append(new Element("div", i + 1));
            }
            hrule.Append(new Element("div").SetAttr("vl"));
            hrule.Update();

            for (int i = 0; i < 6; i++)
            {
                var row = new Element("div");
                ledListEl.Append(row);
                var vl = new Element("div");
                // The left marker gets "down" exactly on the rows that CordToIndex numbers right
                // to left; the right marker added below takes the opposite value.
                if ((sdir && (i & 1) == 0) || (!sdir && (i & 1) == 1))
                {
                    vl.SetAttr("vl", "down");
                }
                else
                {
                    vl.SetAttr("vl", "up");
                }
                row.Append(vl);
                for (int j = 0; j < width; j++)
                {
                    // A cell is tied to an LED only through this mapping, so changing width moves
                    // stored LEDs to other cells: with sdir off, index 31 sits in row 1, column 28
                    // at width 30 but in row 0, column 31 at width 40.
                    var index = CordToIndex(i, j, sdir, width);
                    var ledIndex = Array.IndexOf(ledIndexArray, index, 0, ledCount);
                    var led = new Element("div", ledIndex >= 0 ? (ledIndex + 1).ToString() : string.Empty);
                    if (ledIndex >= 0)
                    {
                        led.SetState(ElementState.STATE_CHECKED);
                    }
                    row.Append(led);
                }
                vl = new Element("div");
                if ((!sdir && (i & 1) == 0) || (sdir && (i & 1) == 1))
                {
                    vl.SetAttr("vl", "down");
                }
                else
                {
                    vl.SetAttr("vl", "up");
                }
                row.Append(vl);
            }

            ledListEl.Update();
        }

        //布局方向改变
        [ButtonStateChanged("#sdir")]
        private void OnSDirChanged()
        {
            ReloadLedLayout();
        }

        //列数改变
        [EditValueChanged("#pwidth")]
        private void OnWidthChanged(Element pwidth)
        {
            var width = pwidth.IntegerValue;
            // Out-of-range input is written back into the field before the rebuild, so GetWidth
            // reads the clamped value: 0 or less becomes 30, more than 100 becomes 100.
            if (width <= 0) { pwidth.SetValue(30); } else if (width > 100) { pwidth.SetValue(100); }
            ReloadLedLayout();
        }

        /// <summary>
        /// Runs an LED call and discards any exception, so database or hardware failures while
        /// lighting or switching off do not interrupt the editor.
        /// </summary>
        private void RunSlient(Action action)
        {
            try
            {
                action();
            }
            catch (Exception)
            {
                //吃掉异常
            }
        }

        protected override void OnUnload()
        {
            // Closing the editor switches off all LEDs of the light.
            RunSlient(() => DB.Call("wms.stockout.SortingLight.offa", args.Value));
        }

        /// <summary>坐标转索引</summary>
        private int CordToIndex(int row, int column, bool sdir, int width)
        {
            // Rows form a snake: with sdir set, even rows run right to left, otherwise odd rows
            // do. For width 30 with sdir off, row 0 column 0 is index 0 and row 1 column 0 is 59;
            // with sdir on, row 0 column 0 is 29 and row 1 column 0 is 30.
            if ((sdir && (row & 1) == 0) || (!sdir && (row & 1) == 1))
            {
                return width * row + width - column - 1;
            }
            else
            {
                return width * row + column;
            }
        }

        /// <summary>读取宽度</summary>
        private int GetWidth()
        {
            // The field can hold an out-of-range value between edits, so layout and index math use
            // this clamped width, always 1 to 100.
            var width = Q("#pwidth").IntegerValue;
            if (width <= 0) { width = 30; } else if (width > 100) { width = 100; }
            return width;
        }

        /// <summary>鼠标点击灯格</summary>
        [MouseClick("#led_list > div > div:not([vl])")]
        private void OnMouseClickLed(Element led)
        {
            // Each row's first child is the left vl marker, so the column is the cell's child
            // position minus one, and the row's position in #led_list is the row number.
            var column = led.Index - 1;
            var row = led.Parent;
            var rowIndex = row.Index;
            var sdir = Q("#sdir").BoolValue;
            var width = GetWidth();
            var index = CordToIndex(rowIndex, column, sdir, width);
            var ledIndex = Array.IndexOf(ledIndexArray, index, 0, ledCount);
            // Clicking an assigned cell only makes it current, taking the current state off any
            // other cell, so the next click on an empty cell moves that LED there.
            if (ledIndex >= 0)
            {
                var previous = ledListEl.Q("div:current");
                if (previous != null && previous != led)
                {
                    previous.SetState(0, ElementState.STATE_CURRENT);
                }
                led.SetState(ElementState.STATE_CURRENT);
            }
            else
            {
                var current = ledListEl.Q("div:current");
                if (current != null)
                {
                    if (current == led)
                    {
                        current.SetState(0, ElementState.STATE_CURRENT | ElementState.STATE_CHECKED);
                        return;
                    }
                    // Moving the current LED overwrites its slot in ledIndexArray with the new
                    // index, so it keeps its number and order, and its label moves to the clicked
                    // cell.
                    var oldColumn = current.Index - 1;
                    var oldrow = current.Parent;
                    var oldrowIndex = oldrow.Index;
                    var oldindex = CordToIndex(oldrowIndex, oldColumn, sdir, width);
                    ledIndex = Array.IndexOf(ledIndexArray, oldindex, 0, ledCount);
                    ledIndexArray[ledIndex] = index;

                    led.SetText(current.Text);
                    current.SetText(string.Empty);
                    current.SetState(0, ElementState.STATE_CURRENT | ElementState.STATE_CHECKED);
                }
                else
                {
                    // Assignment stops at 499 LEDs, one short of the array length.
                    if (ledCount == ledIndexArray.Length - 1)
                    {
                        Alert("灯过多");
                        return;
                    }
                    // A new LED is appended, so its label equals the new ledCount, e.g. the fourth
                    // assigned cell shows 4.
                    ledIndexArray[ledCount++] = index;
                    led.SetText(ledCount);
                }
                led.SetState(ElementState.STATE_CHECKED);
            }
            // Whichever branch ran, the LED at the clicked cell's index is lit.
            RunSlient(() => DB.Call("wms.stockout.SortingLight.turn", args.Value, index, "#ffffff", "A"));
            


        }

        //清除选择
        [Click("#btn_clear")]
        private void OnClickClear()
        {
            // Walks every row, skipping the first and last children, which are the vl markers, and
            // clears the label and states of each LED cell.
            for (int i = 0, rowc = ledListEl.ChildrenCount; i < rowc; i++)
            {
                var row = ledListEl.Child(i);
                for (int j = 1, columnc = row.ChildrenCount - 1; j < columnc; j++)
                {
                    var led = row.Child(j);
                    led.Text = string.Empty;
                    led.SetState(0, ElementState.STATE_CURRENT | ElementState.STATE_CHECKED);
                }
            }
            // Resetting ledCount empties the layout because all searches and the save stop at
            // ledCount.
            ledCount = 0;
            RunSlient(() => DB.Call("wms.stockout.SortingLight.offa", args.Value));
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Writes the live indexes in assignment order as "3,4,10", the format OnLoad parses.
            var leds = new StringBuilder();
            for (int i = 0; i < ledCount; i++)
            {
                if (i != 0)
                {
                    leds.Append(',');
                }
                leds.Append(ledIndexArray[i]);
            }
            var sdir = Q("#sdir").BoolValue;
            // The width stored is the clamped one from GetWidth.
            var config = new Dictionary<string, object> { { "leds", leds.ToString() }, { "sdir", sdir }, { "width", GetWidth() } };
            var light = Q("#light").IntegerValue;
            DB.Call("wms.stockout.SortingLight.setConfig", light, config);
            Alert("保存成功");
        }
    }

}
