/*
 * Dialog for picking anchors. The caller's AnchorSelectParams arrive as args and carry the result
 * back before EndDialog(IDOK). In single mode, one checked row of #anchor_list (by button or
 * double-click) fills AnchorId and AnchorName. In multiple mode, checked rows are copied from
 * #anchor_list into #anchor_select_list, which starts pre-filled from the comma-separated
 * args.Value, and the save button writes every kept id to AnchorIds. The optional all button
 * returns AnchorId 0 with an empty name.
 */
using CommonUtil;
using fastJSON;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    //页面名称：选择主播
    [Window(View = "setting/strategy/anchor/anchor_select.html", Style = Style.WS_OVERLAPPED, Title = "选择主播", Width = 900, Height = 600)]
    class AnchorSelectWindow : BaseWindow<AnchorSelectParams>
    {
        protected override void OnLoad()
        {
            if (args.AllowSelectAll)
            {
               Q("#btn_all").SetStyleAttr("display","block");
            }
            if (args.Multiple)
            {
                // Multiple mode lets the list check several rows, and the ids already in
                // args.Value are loaded so the dialog reopens showing the earlier selection.
                Q("#anchor_list").SetAttr("multiple", string.Empty);
                if (!string.IsNullOrEmpty(args.Value))
                {
                    // args.Value is split on commas as it stands, e.g. "12,15" becomes
                    // ["12","15"], and one batch call returns a dictionary per anchor.
                    IList anchorList = (IList)DB.Call("setting.strategy.anchor.Anchor.getBatchAnchor",  new List<string>(args.Value.Split(',')));
                    foreach (IDictionary<string, Object> anchor in anchorList) 
                    {
                        string roleText = string.Empty;
                        // Role codes 0 to 4 map to display labels; any other code leaves roleText
                        // empty.
                        switch (anchor["role"].ToInteger())
                        {
                            case 0:
                                roleText = "主播";
                                break;
                            case 1:
                                roleText = "其他";
                                break;
                            case 2:
                                roleText = "助播";
                                break;
                            case 3:
                                roleText = "场控";
                                break;
                            case 4:
                                roleText = "运营";
                                break;
                        }

                        // Each row is cloned from the hidden template and tagged with rec_id,
                        // which the duplicate check in OnDbSelectList and the id collection in
                        // OnClickSave read back.
                        Element tr = Q("#anchor_list_temp > tr").Clone().AppendTo(Q("#anchor_select_list"))
                            .SetAttr("rec_id", anchor["anchor_id"]);
                        tr.Field("anchor_name").SetValue(anchor["anchor_name"]);
                        tr.Field("role").SetValue(roleText);
                        tr.Field("platform_anchor_id").SetValue(anchor["platform_anchor_id"]);
                        tr.Field("platform_name").SetValue(anchor["platform_name"]);
                    }
                }
            }
            else
            {
                // Single mode hides the chosen-list pane and its splitter, since the result comes
                // straight from #anchor_list.
                Q(".hide_multi").SetStyleAttr("display","none");
                Q(".vsplitter").SetStyleAttr("display","none");
            }
            OnSearch();
        }

        #region 查询
        [Click("#btn_search")]
        void OnSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#anchor_list").DbBind("setting.strategy.anchor.Anchor.query", param);
        }
        #endregion

        #region 确定主播
        [Click("#btn_all")]
        void OnClickAll()
        {
            // AnchorId 0 with an empty name is how the caller learns that all anchors were chosen.
            args.AnchorId = 0;
            args.AnchorName = string.Empty;
            EndDialog(IDOK);
        }
        [Click("#btn_ok"), DblClickTR("#anchor_list")]
        void OnClickOK()
        {
            // In multiple mode, OK and double-click only move rows into the chosen list; the
            // dialog closes through OnClickSave.
            if (args.Multiple)
            {
                OnDbSelectList();
                return;
            }

            Element tr = Q("#anchor_list > tr:checked");
            if (tr == null)
            {
                this.Alert("请选择主播");
                return;
            }

            args.AnchorId = tr.RecId();
            args.AnchorName = tr.Field("anchor_name").StringValue;
            EndDialog(IDOK);
        }
        #endregion

        #region 主播列表:选择
        [Command("#mnu_select")]
        void OnDbSelectList()
        {
            int anchor_id = 0;
            // Rows already in the chosen list, matched by rec_id, are not added again, so each
            // anchor appears once; anchor_id ends as the id of the last checked row.
            List<Element> row_list = A("#anchor_list > tr:not(.header):checked");
            foreach (var row in row_list)
            {
                int anchorId = row.RecId();
                Element select_tr = Q(string.Format("#anchor_select_list > tr[rec_id={0}]", anchorId));
                if (select_tr == null)
                {
                    Element tr = Q("#anchor_list_temp > tr").Clone().AppendTo(Q("#anchor_select_list"))
                        .SetAttr("rec_id", anchorId);
                    tr.Field("anchor_name").SetValue(row.Field("anchor_name").StringValue);
                    tr.Field("role").SetValue(row.Field("role").StringValue);
                    tr.Field("platform_anchor_id").SetValue(row.Field("platform_anchor_id").StringValue);
                    tr.Field("platform_name").SetValue(row.Field("platform_name").StringValue);
                }
                anchor_id = anchorId;
            }

            // The last added or matched row is checked and scrolled into view; 0 means no row was
            // checked, so a prompt is shown instead.
            if (anchor_id != 0)
            {
                Q("#anchor_select_list").UnselectAll();
                Element select_tr = Q(string.Format("#anchor_select_list > tr[rec_id={0}]", anchor_id));
                select_tr.SetState(ElementState.STATE_CHECKED, 0).ScrollToView();
            }
            else
            {
                this.Alert("请选择主播");
            }
            // When reached from the context menu in single mode, this hands off to OnClickOK,
            // which closes the dialog. OnClickOK calls back here only in multiple mode, so the two
            // never loop.
            if (!args.Multiple)
            {
                OnClickOK();
            }
        }
        #endregion

        #region 选择的主播：清空
        [Click("#btn_clear")]
        void OnClickClear()
        {
            Q("#anchor_select_list").ListViewClear();
        }
        #endregion

        #region 选择的主播：删除
        [Click("#btn_delete"), DblClickTR("#anchor_select_list")]
        void OnClickDelete()
        {
            // At least one checked row is required; then every checked row is removed, not just
            // the first.
            Element current_row = Q("#anchor_select_list > tr:checked");
            if (current_row == null)
            {
                this.Alert("请选择要删除的记录");
                return;
            }

            Q("#anchor_select_list").A(":root > tr:checked").ForEach(e => e.Destroy());
        }
        #endregion

        #region 选择完成
        [Click("#btn_save")]
        void OnClickSave()
        {
            int total = Q("#anchor_select_list").ChildrenCount;

            List<int> anchorIds = new List<int>();
            List<string> anchorNames = new List<string>();
            ForEach(element => {
                anchorIds.Add(element.RecId());
                anchorNames.Add(element.Field("anchor_name").StringValue);
            }, "#anchor_select_list>tr:not(.header)");

            // Ids are joined in list order, e.g. rows 3 and 7 give "3,7". The name is a fixed
            // multi-select label for two or more rows, the single name for one row, and empty for
            // none.
            args.AnchorIds = string.Join(",", anchorIds);
            args.AnchorName = anchorNames.Count>1?"多选": anchorNames.Count==1? anchorNames[0]:string.Empty;
            EndDialog(IDOK);
        }
        #endregion
    }
}
