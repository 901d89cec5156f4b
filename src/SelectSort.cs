/*
 * Lets the user pick rows from a list bound to args.sql into #select_list, arrange their order,
 * and get their record ids back in that displayed order through args.ids. selectList tracks the
 * ids added so far so that each record appears once. Previous selections from args.ids are
 * restored in the order given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;

namespace LorreZo.Control
{
    class SelectSortParam
    {
        public string sql;
        public List<int> ids;
        public int maxCount = 100;
    }
    //加载数据
    [Window(Title = "请选择", View = "common/select_sort.html", Style = Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 760, Height = 540)]
    class SelectSortWindow : BaseWindow<SelectSortParam>
    {
        List<int> selectList = new List<int>();
        protected override void OnLoad()
        {
            Q("#max_count").SetText(args.maxCount);
            Q("#template_list").DbBind(args.sql);
            if (args.ids != null && args.ids.Count > 0)
            {
                foreach (int id in args.ids)
                {
                    Element ele = Q(string.Format("#template_list > tr[rec_id={0}]", id));
                    // Ids with no matching row are dropped silently.
                    if (ele == null || !ele.IsValid())
                        continue;
                    addTr(ele);
                }
            }
        }
        [DblClickTR("#template_list")]
        void OnDbClickTemplate()
        {
            // maxCount caps double-click adds only; ids restored in OnLoad are not limited.
            if (selectList.Count >= args.maxCount)
                return;
            Element tr = Q("#template_list > tr:checked");
            if (tr == null || !tr.IsValid())
                return;
            addTr(tr);
        }

        private void addTr(Element tr)
        {
            int id = tr.RecId();
            // The clone of the #template_temp row gets the source row's name and rec_id, and the
            // id is recorded in selectList.
            if (selectList.Contains(id))
                return;
            Element tr2 = Q("#template_temp > tr").Clone();
            Q("#select_list").Append(tr2);
            tr2.Field("name").SetText(tr.Field("name").StringValue);
            tr2.SetAttr("rec_id", id);
            selectList.Add(id);
        }
        [DblClickTR("#select_list")]
        void OnDbClickSelect()
        {
            Element tr = Q("#select_list > tr:checked");
            if (tr == null || !tr.IsValid())
                return;
            int id = tr.RecId();
            // selectList must lose the id when the row goes, or the record could not be added
            // again.
            selectList.Remove(id);
            tr.Destroy();
        }
        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            Element ele = Q("#select_list> tr:checked");
            if (ele == null)
            {
                Alert("请选择行！");
                return;
            }
            Element prevEle = ele.Prev();
            // A row is never moved above index 2: when the row before it sits at index 0 or 1 the
            // click does nothing, so those leading rows keep their place.
            if (prevEle == null || prevEle.Index < 2)
                return;
            ele.Swap(prevEle);
        }
        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            Element ele = Q("#select_list> tr:checked");
            if (ele == null)
            {
                Alert("请选择行！");
                return;
            }
            Element nextEle = ele.Next();
            // The last row has no next sibling and stays where it is.
            if (nextEle == null)
                return;
            ele.Swap(nextEle);
        }
        [Click("#btn_save")]
        void OnSave()
        {
            // Ids are read from the rows as currently ordered, so the move buttons decide the
            // order returned.
            args.ids = Q("#select_list").AllRowsId();
            EndDialog(1);
        }
    }
}
