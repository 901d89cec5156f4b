/*
 * Lets the user pick goods specs for a live session, either directly or by expanding suites into
 * their component specs. OnLoad sets mode, mode_id and mode_no from args.type, and the search,
 * select and save handlers depend on them, so OnLoad must run first. Search pages the suite or
 * spec query into the result list. Selecting copies rows into the selection list keyed by spec_id,
 * and save returns parallel SpecIds and SpecNos lists through args.
 */
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using System.Web;
using LorreZo.Model;
using fastJSON;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// 商品显示、选择弹窗
    /// </summary>
    [Window(View = "setting/strategy/anchor_performance/studio_goods_spec_list.html", Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_MINIMIZEBOX, Title = "直播场次选择商品", Width = 950, Height = 600)]
    internal class StudioGoodsSpecSelectWindow : BaseWindow<StudioGoodsSpecSelectParam>
    {
        /// <summary>
        /// True only when args.type is 1; every other type runs in spec mode.
        /// </summary>
        public bool isSuite;
        public string mode;
        /// <summary>
        /// Data key used to read the id of a result row: "suite_id" in suite mode, "spec_id"
        /// otherwise.
        /// </summary>
        public string mode_id;
        public string mode_no;

        protected override void OnLoad()
        {
            this.isSuite = this.args.type == 1;
            this.mode = this.isSuite ? "suite" : "spec";
            this.Q("body").SetAttr("mode", this.mode);
            this.Q("#goods_spec_list").Append(this.Q("#header_temp > tr[mode=" + this.mode + "]"));
            this.mode_id = this.isSuite ? "suite_id" : "spec_id";
            this.mode_no = this.isSuite ? "suite_no" : "spec_no";

            if (this.args.display)
            {
                // When display is set, the previously chosen SpecIds are loaded into the selection
                // list before searching.
                this.Q("#goods_select_list").DbBind("setting.strategy.LiveBroadcast.queryGoodsSpecByIds", this.args.SpecIds);
            }
            this.OnClickSearch();
        }

        protected override void OnUnload()
        {
            this.EndDialog(1);
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar", "[qp]");
            string sql = this.isSuite ? "setting.strategy.LiveBroadcast.queryGoodsSuite" : "setting.strategy.LiveBroadcast.queryGoodsSpec";
            this.Q("#goods_spec_list").DbPageBind(sql, param);
        }

        [DblClickTR("#goods_spec_list")]
        [Command("#mnu_select")]
        private void OnDbClickGoodsList()
        {
            if (this.Q("#goods_spec_list > tr:checked") == null)
            {
                // 一个都没有选择
                return;
            }

            var selectGoodsList = this.Q("#goods_select_list");
            selectGoodsList.UnselectAll();
            var tempTr = this.Q("#goods_temp > tr");
            Element lastGoods = null;
            this.ForEach(element =>
            {
                // In suite mode this holds the suite id, read from the row's suite_id data.
                int specId = element.GetData(this.mode_id, 0);
                string specNo = element.GetData(this.mode_no, string.Empty);
                
                if(this.isSuite)
                {
                    // Each checked suite is expanded into its detail rows, and each row becomes
                    // its own selected spec.
                    var dt = DB.Rows("goods.Suite.getSuiteSimpleDetailAdapter", specId);
                    foreach (var obj in dt)
                    {
                        object row_specId = obj.GetValue("spec_id", 0);
                        object row_specNo = obj.GetValue("spec_no", string.Empty);

                        // Detail rows without a spec_id are skipped.
                        if(row_specId.ToInteger() == 0) continue;

                        // 取消已选列表中各行的选中状态
                        selectGoodsList.ForEach(o => o.ChangeState(false, ElementState.STATE_CHECKED, true), "tr:not([deleted]):not(.header)");
                        // Deduplication is by spec_id, so a spec found in two checked suites, or
                        // already selected, keeps a single row.
                        Element ck = selectGoodsList.Q(string.Format("tr[data-spec_id={0}]", row_specId));
                        if (ck != null)
                        {
                            ck.SetState(ElementState.STATE_CHECKED);
                            lastGoods = ck;
                            // Moves to the next detail row of the same suite, while return in spec
                            // mode moves to the next checked result row.
                            continue;
                        }
                        Element tr = tempTr.Clone().AppendTo(selectGoodsList);
                        // spec_id and spec_no are stored as row data because save reads only that
                        // data.
                        tr.Bind(obj).SetData("spec_id", row_specId).SetData("spec_no", row_specNo)
                            .SetState(ElementState.STATE_CHECKED);
                        lastGoods = tr;
                    }
                }
                else
                {
                    // Spec mode uses the same spec_id check as suite mode, against the spec id of
                    // the result row itself.
                    Element ck = selectGoodsList.Q(string.Format("tr[data-spec_id={0}]", specId));
                    if (ck != null)
                    {
                        ck.SetState(ElementState.STATE_CHECKED);
                        lastGoods = ck;
                        return;
                    }
                    var input = element.Inputs("[field]:not([not_update]):not([not_insert])");
                    Element tr = tempTr.Clone().AppendTo(selectGoodsList);
                    tr.Bind(input).SetData("spec_id", specId).SetData("spec_no", specNo)
                        .SetState(ElementState.STATE_CHECKED);
                    lastGoods = tr;
                }
            }, "#goods_spec_list > tr:checked");

            if (lastGoods != null)
            {
                lastGoods.ScrollToView();
            }
        }

        [Click("#btn_clear")]
        private void OnClickClear()
        {
            this.Q("#goods_select_list").ListViewClear();
        }

        [Click("#btn_delete")]
        [DblClickTR("#goods_select_list")]
        private void OnClickDelete()
        {
            var tr = this.Q("#goods_select_list > tr:checked");
            if (tr == null)
            {
                this.Alert("请选择要删除的记录");
                return;
            }
            // Destroys every checked row in the selection list.
            this.Q("#goods_select_list").A(":root > tr:checked").ForEach(e => e.Destroy());
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            int count = this.Q("#goods_select_list").ChildrenCount;

            List<string> SpecIds = new List<string>();
            List<string> SpecNos = new List<string>();

            this.ForEach(element =>
            {
                // Each non-header row adds to both lists at the same index, with "0" and empty
                // defaults; rows (101,"A") and (102,"B") give SpecIds ["101","102"] and SpecNos
                // ["A","B"].
                SpecIds.Add(element.GetData("spec_id", "0"));
                SpecNos.Add(element.GetData("spec_no", string.Empty));
            }, "#goods_select_list>tr:not(.header)");

            this.args.SpecIds = SpecIds;
            this.args.SpecNos = SpecNos;

            this.EndDialog(1);
        }

    }
}
