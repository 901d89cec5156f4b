/*
 * Child window that maintains the platform discount keywords, one record per platform. OnLoad
 * binds the table to all stored records. New clones a template row into the table, and a
 * double-click marks the checked row with an edit attribute. Save checks every non-header row,
 * requiring a non-empty keyword and unique platform ids across all rows. It sends only rows
 * carrying a changed attribute, then clears the markers and refreshes. Delete asks for
 * confirmation, removes the selected records by rec id and refreshes.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/finance/raw_discount_keyword.html",
        Title = "平台优惠关键词", Width = 650, Height = 560,
        Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX
     )]
    class FaRawDiscountKeywordWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q("#raw_discount_keyword").DbBind("finance.invoice.PlatformDiscountKeyword.all");
        }

        /* 1. 左键新建列表 */
        [Htmlayout.Click("#btn_new")]
        void OnClickNew()
        {
            var body = Q("#raw_discount_keyword");
            var newRow = Q("#raw_discount_keyword_temp_new > tr");
            var newInput = newRow.Clone();
            // Insert at index 1 puts the copy just below the table's first child row rather than
            // at the end.
            body.Insert(newInput, 1);
        }

        /* 2. 保存 */
        [Htmlayout.Click("#btn_save")]
        void OnSave()
        {
            var arrayList = new List<Dictionary<string, object>>();

            //tr的列表
            var rowArr = A("#raw_discount_keyword > tr:not(.header)");
            var platformIdArr = new List<int>();
            foreach (var tr in rowArr)
            {
                Dictionary<string, object> data;
                int recId = tr.RecId();
                // A rec id of 0 marks a row not yet stored, whose platform comes from its editable
                // field; stored rows take platform_id from row data, so only their keyword is read
                // from input.
                if (recId == 0)
                {
                    data = tr.Fields(false, "platform_id", "keyword");
                }
                else
                {
                    data = tr.Fields(false, "keyword");
                    data["platform_id"] = tr.GetData("platform_id", 0);
                }
                // Always set, so new rows are sent with rec_id 0.
                data["rec_id"] = tr.RecId();
                var keyword = data["keyword"].ToString();
                // Any empty keyword, even in an unchanged row, aborts the whole save before the
                // backend is called.
                if (string.Empty.Equals(keyword))
                {
                    Alert("请输入优惠关键词");
                    return;
                }
                var platformId = data["platform_id"].ToInteger();
                // The check covers all rows, not just changed ones; for example, a new row for
                // platform 3 fails when a stored row already has platform 3, and nothing is saved.
                if (platformIdArr.Contains(platformId)) {
                    Alert("一个平台只能维护一条优惠提取设置，不同关键词间请用','分隔");
                    return;
                }
                platformIdArr.Add(platformId);

                // Unchanged rows still took part in validation above but are not submitted.
                if (!tr.AttrExists("changed"))
                {
                    continue;
                }
                arrayList.Add(data);
            }
            // With no changed rows, Save returns silently without an alert.
            if (arrayList.Count <= 0)
            {
                return;
            }
            DB.Call("finance.invoice.PlatformDiscountKeyword.updatePlatformDiscount", arrayList);

            ForEach(element =>
            {
                // Clearing the markers keeps a later Save from resubmitting these rows.
                element.RemoveAttr("changed").RemoveAttr("edit");

            }, "#raw_discount_keyword > tr[changed]");

            Q("#raw_discount_keyword").DbRefresh();
            Alert("保存成功");
        }

        /* 双击修改某行 */
        [Htmlayout.DblClickTR("#raw_discount_keyword")]
        void OnModified()
        {
            var row = Q("#raw_discount_keyword > tr:checked");
            if (row == null)
            {
                return;
            }
            // The empty edit attribute marks the row as being edited; Save strips it again.
            row.SetAttr("edit", string.Empty);
        }


        //删除按钮
        [Htmlayout.Click("#btn_del")]
        void OnDelete()
        {
            var recIdArr = Q("#raw_discount_keyword").SelectedRowsId();
            if (recIdArr.Count == 0)
            {
                Alert("请选择要删除的平台优惠关键字配置");
                return;
            }
            // Declining the prompt leaves the records untouched.
            if (!Confirm("确定删除所选的平台优惠关键字配置吗？"))
            {
                return;
            }

            DB.Call("finance.invoice.PlatformDiscountKeyword.delete", recIdArr);
            Q("#raw_discount_keyword").DbRefresh();
            Alert("删除成功");
            return;
        }

    }
}
