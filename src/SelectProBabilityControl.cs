/*
 * Lets the user pick rows from a list bound to args.sql into #select_list and give each a
 * whole-number probability, then returns the chosen ids and probabilities as parallel lists.
 * selectList mirrors the record ids shown in #select_list so that no record is added twice. Saving
 * succeeds only when every probability is above zero and they add up to exactly 100.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;

namespace LorreZo.Control
{
    class SelectProBabilityParam
    {
        public string sql;
        public List<int> ids;
        /// <summary>
        /// Same length and order as ids; probabilitys[i] belongs to ids[i].
        /// </summary>
        public List<int> probabilitys;
        public int maxCount = 100;
    }
    //加载数据
    [Window(Title = "请选择", View = "common/select_probability.html", Style = Style.WS_VISIBLE | Style.WS_TABSTOP, Width = 760, Height = 540)]
    class SelectProBabilityWindow : BaseWindow<SelectProBabilityParam>
    {
        List<int> selectList = new List<int>();
        protected override void OnLoad()
        {
            Q("#max_count").SetText(args.maxCount);
            Q("#template_list").DbBind(args.sql);
            if (args.ids != null && args.ids.Count > 0)
            {
                int index = 0;
                foreach (int id in args.ids)
                {
                    Element ele = Q(string.Format("#template_list > tr[rec_id={0}]", id));
                    if (ele != null && ele.IsValid())
                        addTr(ele, args.probabilitys[index]);
                    // index advances even when a saved id has no row, so later probabilities stay
                    // paired with their own ids.
                    index++;
                }
            }
        }
        [DblClickTR("#template_list")]
        void OnDbClickTemplate()
        {
            // maxCount limits only double-click adds; rows restored in OnLoad are not counted
            // against it.
            if (selectList.Count >= args.maxCount)
                return;
            Element tr = Q("#template_list > tr:checked");
            if (tr == null || !tr.IsValid())
                return;
            // New rows start at probability 0, which OnSave rejects, so each one must be edited
            // before saving.
            addTr(tr, 0);
        }

        private void addTr(Element tr, int probability)
        {
            int id = tr.RecId();
            if (selectList.Contains(id))
                return;
            Element tr2 = Q("#template_temp > tr").Clone();
            Q("#select_list").Append(tr2);
            tr2.Field("name").SetText(tr.Field("name").StringValue);
            tr2.Field("probability").SetText(probability);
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
            selectList.Remove(id);
            tr.Destroy();
        }
        [Click("#btn_save")]
        void OnSave()
        {
            int totalProbability = 0;
            List<int> ids = new List<int>();
            List<int> probabilityList = new List<int>();
            ForEach(element =>
            {
                ids.Add(element.RecId());
                int probability = element.Field("probability").IntegerValue;
                probabilityList.Add(probability);
                // The throw aborts the save at the first row with 0 or less. With rows of 30 and
                // 70 the total is 100 and the dialog closes; with 30 and 60 the user sees an alert
                // and the dialog stays open.
                if (probability <= 0)
                    throw new AlertException("概率必须大于0");
                totalProbability += probability;
            }, "#select_list>tr:not(.header):not(.lv_filter)");
            if (totalProbability != 100)
            {
                Alert("总概率不为100");
                return;
            }
            args.ids = ids;
            args.probabilitys = probabilityList;
            EndDialog(1);
        }
    }
}
