/*
 * Lets the user pick up to ten symbols from a fixed character palette, shown in pages of
 * groupSize, into a selection panel. The result comes back as one string through the shared
 * GoodsWashingMarkParams. OnLoad must compute pageCount before any paging, then fill the selection
 * from the passed label and draw the first page. Clicking a palette symbol appends it unless it is
 * already selected, and clicking a selected symbol removes it. On OK the selection string and,
 * when not editing a group, the matching group id are written back into args.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Linq;
using LorreZo.Model;
using static CommonUtil.ExtensionMethods;

namespace LorreZo.Control
{
    /// <summary>
    /// The caller reads the result from the same instance after the dialog closes. The dialog
    /// overwrites washingLabel and may change washingLabelGroupId.
    /// </summary>
    class GoodsWashingMarkParams
    {
        /// <summary>
        /// When true, the group selector is hidden and the group id is left untouched on save.
        /// </summary>
        public bool editWashingLabelGroup = false;
        public int washingLabelGroupId = 0;
        public string washingLabel = string.Empty;
    }

    [Window(View = @"goods/goods_detail/washing_label.html", Style = Style.WS_POPUP, Title = "货品水洗标", Width = 640, Height = 540)]
    class GoodsWashingLabelWindow : BaseWindow<GoodsWashingMarkParams>
    {
        /// <summary>
        /// Number of symbols in the selection panel. addSelectPanel and OnDeleteWashingLabel keep
        /// it matched to the panel, and it enforces the limit of ten.
        /// </summary>
        private int selectedCount = 0;
        /// <summary>
        /// Zero-based page index. The page input shows page+1.
        /// </summary>
        private int page;
        private int pageCount;
        private int groupSize = 20;
        /// <summary>
        /// Palette of selectable symbols. Each character is one item, and show slices the string
        /// into pages of groupSize.
        /// </summary>
        private string washingString = "!\"#$%&'()*+,-./0123456789:;<=>?@ABCDEFGHIJKLMNOPQRSTUVWXYZ[\\]^_`abcdefghijklmnopqrstuvwxyz{|}~¡¢£¤¥¦§¨©ª«¬®¯°±²³´µ¶·¸¹º»¼½¾¿ÀÁÂÃÄÅÆÇÈÉÊËÌÍÎÏÐÑ";

        protected override void OnLoad()
        {
            // Must run first: pageCount stays 0 until it does, and the modulo in the paging
            // handlers would then divide by zero.
            LoadLocalConfiguration();
            addSelectPanel(args.washingLabel);
            show(page);
            LoadWashingLabelGroup();
        }

        private void LoadWashingLabelGroup()
        {
            /*加载水洗唛*/
            if (args.washingLabelGroupId > 0)
            {
                Q("#washing_label_group_list").SetValue(args.washingLabelGroupId,true);
                // After the stored group is selected, the stored label is applied again so the
                // selection panel shows args.washingLabel.
                addSelectPanel(args.washingLabel);
            }
        }

        #region Event of have selected wahsing label
        [MouseClick("#washing_panel span")]
        void OnSelectWashingLabel(Element e)
        {
            // selectedCount counts from 0, so a value above 9 means ten symbols are already selected.
            if (selectedCount > 9)
            {
                Alert("水洗标不能超过十个！");
                return;
            }

            string washing = e.GetValue().ToString();

            bool isHave = false;
            string current = string.Empty;

            // Walks the selected items in panel order, both to detect a duplicate and to rebuild
            // the current selection as a string.
            this.ForEach(o =>
            {
                if (o.GetValue().Equals(washing)){
                    isHave = true;
                }
                current += o.GetValue();
            }, "#select_washing_panel>div>ul>li");

            // Rebuilds the whole panel from the old selection plus the new symbol. Clicking a
            // symbol that is already selected changes nothing.
            if (!isHave) addSelectPanel(current + washing);
        }

        private void addSelectPanel(string selectString)
        {
            char[] selectChars = selectString.ToCharArray();

            Element itemTemplate = Q("#washing_panel_template > ul > li");
            Element table = Q("#select_washing_panel > div > ul");

            // A non-empty string replaces the whole selection, which is how a stored label or
            // group is loaded. A click passes the current selection with the new symbol added.
            if (selectChars.Length > 0)
            {
                // With an empty string nothing is cleared or added, so the panel and count stay as
                // they are.
                table.Clear(true);
                selectedCount = 0;
            }


            foreach (char c in selectChars)
            {
                Element newWashingItem = itemTemplate.Clone();

                newWashingItem.Field("washing_label").SetText(c,true);
                newWashingItem.Field("washing_label").SetValue(c, true);
                table.Append(newWashingItem, true);
                selectedCount++;
            }
        }
        #endregion Event of have selected wahsing label

        #region Event of delete selected washing label
        [MouseClick("#select_washing_panel li")]
        void OnDeleteWashingLabel(Element e)
        {
            e.Destroy(true,true);
            // Keeps the count matching the panel, so a removed symbol frees a place below the
            // limit.
            selectedCount--;
        }
        #endregion Event of delete selected washing label

        #region Event of click save button
        [Click("#btn_ok")]
        void OnClickSave() {
            args.washingLabel = string.Empty;
            // Concatenates the selected symbols in display order. An empty panel gives an empty
            // label.
            this.ForEach(e => args.washingLabel += e.GetValue(), "#select_washing_panel > div > ul > li");
            if (!args.editWashingLabelGroup)
            {
                /*获取水洗标ID*/
                int washingLabelGroupId = Q(" #washing_label_group_list").IntegerValue;
                // When no group is chosen, args.washingLabelGroupId keeps the value it came in
                // with.
                if (washingLabelGroupId != 0)
                {
                    Element groupOption = Q($"#washing_label_group_list > popup > option[value={washingLabelGroupId}]");
                    // The group id is kept only if the selection still equals that group's stored
                    // label exactly. Any change after choosing the group resets it to 0.
                    if (groupOption != null && groupOption.GetData("washing_label",string.Empty).Equals(args.washingLabel))
                    {
                        args.washingLabelGroupId = washingLabelGroupId;
                    }
                    else
                    {
                        args.washingLabelGroupId = 0;
                    }
                }
            }
            EndDialog(1);
        }
        #endregion Event of click save button

        #region Event of click prev panel of washing label
        [Click("#btn_prev_page")]
        void OnClickPrev() {
            page--;
            // Wraps below the first page. C# % keeps the sign, so -1 % n stays -1 and needs the
            // added pageCount.
            page %= pageCount;
            if (page < 0)
            {
                page += pageCount;
            }
            Q("#page").SetValue(page+1,true);
            show(page);
        }
        #endregion Event of click prev panel of washing label

        #region Event of click next panel of washing label
        [Click("#btn_next_page")]
        void OnClickNext() {
            page++;
            // Wraps from the last page to the first. For example, with 3 pages, page 2 becomes 3 %
            // 3 = 0.
            page %= pageCount;
            Q("#page").SetValue(page+1, true);
            show(page);
        }

        #endregion Event of click next panel of washing label

        #region Resolve Washing Panel
        private void show(int page)
        {
            int startPos = page * groupSize;
            int endPos = 0;

            // The last page may be short. With a 45-character palette, page 2 starts at 40, the
            // check 60 < 45 fails, and it takes 45 - 40 = 5 characters.
            if (startPos + groupSize < washingString.Length)
            {
                endPos = groupSize;
            }
            else
            {
                endPos = washingString.Length - startPos;
            }

            char[] washingChars = washingString.Substring(startPos,endPos).ToCharArray();

            Element itemTemplate = Q("#washing_panel_template > ul > li");
            Element table = Q("#washing_panel > div > ul");

            // The palette is cleared before each draw, so only one page's items are present.
            table.Clear(true);
            foreach (char c in washingChars)
            {
                Element newWashingItem = itemTemplate.Clone();
                newWashingItem.Field("washing_label").SetText(c,true);
                newWashingItem.Field("washing_label").SetValue(c, true);

                table.Append(newWashingItem,true);
            }
        }
        #endregion Resolve Washing Panel

        private void LoadLocalConfiguration()
        {
            Q("#page").SetValue(page+1, true);
            // Ceiling division: 40 characters give 2 pages, and 45 give 45 / 20 + 1 = 3.
            if (washingString.Length % groupSize == 0)
            {
                pageCount = washingString.Length / groupSize;
            }
            else
            {
                pageCount = washingString.Length / groupSize + 1;
            }

            if (args.editWashingLabelGroup)
            {
                Element washingOption = Q("#washing_label_group_list");
                if(washingOption != null) washingOption.SetStyleAttr("display", "none", true);
            }
        }

        #region Event of edit value changed
        [EditValueChanged("#page")]
        void OnPageChange()
        {
            int value = Q("#page").GetValue().ToInteger();
            // Values outside 1..pageCount leave page unchanged. Only values that are too large
            // show an alert.
            if (value > pageCount) {
                Alert("超过最大页数!");
                return;
            }
            if (value < 1)
            {
                return;
            }
            page = value - 1;
            show(page);
        }
        #endregion Event of edit value changed

        #region Event of select changed
        [SelectChanged("#washing_label_group_list")]
        void OnWashingLabelGroupSelectorChange(Element e)
        {
            int selectValue = e.IntegerValue;
            // Zero or negative values mean no group, and the selection is left as it is.
            if(selectValue <= 0)
            {
                return;
            }
            Element selectOption = Q($"#washing_label_group_list > popup > option[value={selectValue}]");
            if (selectOption == null)
            {
                return;
            }
            // Replaces the current selection with the group's stored label. An empty stored label
            // leaves the selection unchanged.
            addSelectPanel(selectOption.GetData("washing_label",string.Empty));
        }
        #endregion Event of select changed
    }
}
