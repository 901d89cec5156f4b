/*
 * Lists member levels and edits them in place. New rows are cloned from a template row and marked
 * changed and editable, and a double-click marks the checked row editable. Save walks every row
 * carrying the changed attribute and inserts or updates it. The shared RefValue argument is set to
 * true only after a save in which no row fails, so the opener can tell that levels changed.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Linq;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "crm/member/member_level.html", Title = "会员等级", Style = Style.WS_CAPTION | Style.WS_THICKFRAME, Width = 800, Height = 580)]
    class MemberLevelWindow : BaseWindow<RefValue<bool>>
    {
        protected override void OnLoad()
        {
            OnClickSearch();
        }

        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#level_list").DbBind("crm.Member.levelQuery", param);
        }

        //新建
        [Click("#btn_new")]
        void OnClickNew()
        {
            var tr = Q("#level_list_temp > tr").Clone();
            Q("#level_list").Append(tr.SetAttr(Attributes.CHANGED).SetAttr(Attributes.EDIT), true).SetAttr(Attributes.CHANGED, true);
        }
               
        //修改
        [DblClickTR("#level_list")]
        void OnDbProviderGoods()
        {
            Q("#level_list > tr:checked").SetAttr(Attributes.EDIT);
        }

        //保存
        [Click("#btn_save")]
        void OnClickSave()
        {
            bool success = true;
            if (!Validate())
            {
                return;
            }
            // Once one row fails the discount check, success turns false and every later row is
            // skipped, while rows already written stay saved.
            ForEach((element) =>
            {
                if (!success)
                {
                    return;
                }
                var item = element.Inputs("[field]:not([not_update]):not([not_insert])");
                int recId = element.RecId();
                var name = item["level_name"];
                decimal discount = item["discount"].ToDecimal();
                // A discount of 1.2 is rejected here, while exactly 1 passes.
                if (discount.CompareTo(1m) > 0)
                {
                    Alert("折扣不能大于1");
                    success = false;
                    return;
                }
                item["level_id"] = recId;
                if (recId == 0)
                {
                    recId = (int)DB.Call("crm.Member.insertLevel", item);
                    // Storing the returned id makes the next save update this row instead of
                    // inserting it again.
                    element.SetAttr("rec_id", recId);
                }
                else
                {
                    DB.Call("crm.Member.updateLevel", item);
                }
                // Clearing both marks keeps the row out of the next save.
                element.RemoveAttr(Attributes.CHANGED).RemoveAttr(Attributes.EDIT);
            }, "#level_list > tr[changed]");

            if (success)
            {
                args.Value = true;
                Alert("保存成功");
            }
        }

        //删除
        [Click("#btn_del")]
        void OnClickDelete()
        {
            var item = Q("#level_list >tr:checked");
            if (item == null)
            {
                Alert("请选择要删除的等级");
                return;
            }
            if (!Confirm("确定要删除此等级吗？"))
            {
                return;
            }
            int levelId = item.RecId();
            // A row that was never saved has a record id of 0 and is only removed from the list.
            if (levelId != 0)
            {
                DB.Exec("crm.Member.levelDelete", levelId);
            }
            item.Destroy(true, true);
        } 
    }
}
