/*
 * Edits one allocation rule in a modal dialog whose argument is the rule id, with 0 meaning a new
 * rule. Loading binds the rule form and its goods rows. It then runs the rule-type, batch-type,
 * goods-type and dropdown handlers so the form reflects the stored values. The two type handlers
 * show condition blocks by clearing a "deleted" attribute, and they remember the last value in
 * oldType and oldExpireType. Saving validates the form, flattens the list fields and encodes the
 * rule types as a bitmask. It then calls create or update with the spec ids of the goods rows and
 * closes with 1 only on success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    using Model;
    [Window(Title = "编辑分配策略", View = "setting/allocation_rule_edit.html",
     Style = Style.WS_POPUP | Style.WS_CAPTION, Width = 900, Height = 680)]
    public class AllocationRuleEditWindow : BaseWindow<int>
    {
        //上一次选择的规则类型
        protected string oldType = string.Empty;

        //上一次选择的批次类型
        protected string oldExpireType = string.Empty;

        public AllocationRuleEditWindow()
        {
        }

        protected override void OnLoad()
        {
            this.BindAttach(new Dictionary<string, string>
            {
                {
                    "#goods_list",
                    "setting.AllocationRuleQuery.getGoods"
                }
            });
            // A new rule (id 0) has no stored data to bind, so only the batch-type handler runs
            // for it.
            if(args != 0)
            {
                Q("#rule_info").DbBind("setting.AllocationRuleQuery.getAdapter", args);
                // These handlers run after the form binding so they read the stored selections.
                // The rule number is then made read-only, so an existing rule keeps its number.
                ChangeRuleType();
                ChangeExpireRuleType();
                Q("#goods_list").DbBind("setting.AllocationRuleQuery.getGoods", args);
                ChangeApiGoodsType();
                OnChangeDropDown(Q("#sel_shop"));
                OnChangeDropDown(Q("#sel_warehouse"));
                Q("[field=rule_no]").SetState(ElementState.STATE_READONLY, ElementState.STATE_NONE);
            }
			else
			{
				ChangeExpireRuleType();
			}
        }

        [PopupDismissed("#sel_shop,#sel_warehouse")]
        void OnChangeDropDown(Element e)
        {
            var text = e.Text;
            // Keeps the caption before the first CRLF; text with no CRLF is kept whole.
            var lineEnd = text.IndexOf("\r\n");
            if (lineEnd >= 0) text = text.Substring(0, lineEnd);

            // The caption goes into the element two siblings after the dropdown, not into the
            // dropdown itself.
            var valEl = e.Next().Next();
            valEl.SetValue(text);
        }

        [PopupDismissed("#sel_rule")]
        void ChangeRuleType()
        {
            string type = Q("#sel_rule").StringValue;
            // Choosing the same value again leaves the blocks as they are. Because oldType starts
            // empty, an empty first selection also returns here and leaves the blocks as loaded.
            if (oldType.Equals(type))
            {
                return;
            }
            oldType = type;
            // Every typed block is first marked deleted, and then only blocks whose type appears
            // in the comma-separated selection are unmarked. For example, "1,4" unmarks
            // div[type=1] and div[type=4], and a type with no matching block is skipped.
            Q("#condition").ForEach((Element e) => {
                e.SetAttr("deleted", " ");
            }, "div[type]");            
            if (type != string.Empty)
            {
                string[] ruleType = type.Split(',');
                foreach (var t in ruleType)
                {
                    Element target = Q($"#condition div[type={t}]");
                    if (target != null)
                    {
                        target.SetAttr("deleted", null);
                    }
                }
            }
        }

        [PopupDismissed("#expire_date_type")]
        void ChangeExpireRuleType()
        {
            string type = Q("#expire_date_type").StringValue;
            // Uses the same scheme as ChangeRuleType, applied to the batch condition blocks under
            // #condition_expirte and tracked in oldExpireType.
            if (oldExpireType.Equals(type))
            {
                return;
            }
            oldExpireType = type;
            Q("#condition_expirte").ForEach((Element e) => {
                e.SetAttr("deleted", " ");
            }, "div[type]");
            if (type != string.Empty)
            {
                string[] ruleType = type.Split(',');
                foreach (var t in ruleType)
                {
                    Element target = Q($"#condition_expirte div[type={t}]");
                    if (target != null)
                    {
                        target.SetAttr("deleted", null);
                    }
                }
            }
        }

        #region 选择货品
        [Click("#btn_add")]
        void OnNewGoodsSpec(Element e)
        {
            Element el = Q("#goods_list");
            var parms = new OmsGoodsSpecSelectParams { Multiple = true, queryMyWhStockSpec = true };
            // Spec ids are read from the params only when the picker returns OK, and each one is
            // added in order through AddGoods.
            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, parms) == IDOK)
            {
                for (int i = 0; i < parms.SpecIds.Count; i++)
                {
                    AddGoods(el, parms.SpecIds[i]);
                }
            }
        }
        void AddGoods(Element el, int specId)
        {
            // A row whose rec_id equals the spec id means the goods is already listed, so picking
            // it again adds nothing.
            Element existsTr = el.Q($"tr[rec_id={specId}]");
            if (existsTr != null)
                return;

            var row = DB.Row("setting.AllocationRuleQuery.getSpec",  specId);
            // A copy of the template row is appended and filled from the spec query keyed by
            // spec_id.
            Element tr = Q("#goods_template > tr").Clone().AppendTo(el);
            tr.Bind(row, "spec_id", "setting.AllocationRuleQuery.getSpec");
        }
        [Click("#btn_del")]
        [DblClickTR("#goods_list")]
        void OnDelGoods(Element e)
        {
            // This check only decides whether to warn. Deletion then gathers all checked
            // non-header rows first and destroys them afterwards, so the list is not changed while
            // it is walked.
            Element select = Q("#goods_list > tr:checked");
            if (select == null)
            {
                Alert("请选择要删除的单品!");
                return;
            }

            List<Element> deletingList = new List<Element>();
            Q("#goods_list").ForEach(element => deletingList.Add(element), "tr:not(.header):checked");
            deletingList.ForEach(el => el.Destroy());
        }
        #endregion

        #region 批次选择
        [Click("#batch_no_start,#batch_no_end")]
        protected void OnClickBatchSelect(Element e)
        {
            StockBatchSelectParams parm = new StockBatchSelectParams();
            if (DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, parm) == IDOK)
            {
                // One handler serves both batch buttons, and the clicked element decides which
                // field receives the chosen batch number.
                if (e.Test("#batch_no_start"))
                {
                    Q("[field='batch_no_start']").SetValue(parm.BatchNO);
                }
                else
                {
                    Q("[field='batch_no_end']").SetValue(parm.BatchNO);
                }
            }
        }
        #endregion

        /// <summary>
        /// 保存分配策略"
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
                return;
            // Priority must be an integer from 0 to 127 inclusive. Any exception while reading it
            // is reported as a non-integer entry.
            try
            {
                int ruleP = Q("#rule_info").Field("rule_priority").IntegerValue;
                if (ruleP > 127 || ruleP < 0)
                {
                    Alert("优先级范围0-127");
                    return;
                }                
            }
            catch (Exception)
            {
                Alert("优先级请填写整数");
                return;
            }
            // A null array means no rule condition was chosen. Condition value 4 also needs at
            // least one goods row that is not marked deleted.
            int[] ruleType = (int[])Q("[field=rule_type]").Value;
            if(ruleType == null)
            {
                Alert("请选择赠品规则条件");
                return;
            }
            if (Array.IndexOf(ruleType, 4) != -1 && !Exists("#goods_list>tr:not(.header):not([deleted])"))
            {
                Alert("请选择货品列表");
                return;
            }
            Element el = Q("#rule_info");
            var rec = el.RecId();
            var formParams = el.Inputs("[field]:not([not_update]):not([not_insert])");

            // Multi-select values arrive as int arrays and are stored as comma-joined text, so {3,
            // 7} becomes "3,7". A null list is passed on unchanged.
            if (((int[])formParams["shop_list"]) != null)
            {
                formParams["shop_list"] = string.Join(",", ((int[])formParams["shop_list"]));
            }

            if (((int[])formParams["warehouse_list"]) != null)
            {
                formParams["warehouse_list"] = string.Join(",", ((int[])formParams["warehouse_list"]));
            }

            List<int> specParams = new List<int>();
            // Spec ids are taken from every non-header goods row, in list order.
            ForEach(element => specParams.Add(element.RecId()), "#goods_list> tr:not(.header)");

            int ruleTypeInt = 0;
            // Each selected type t sets bit t, so types {1, 4} give 2 + 16 = 18. The array here
            // comes from the filtered form inputs, not from the earlier validation read.
            foreach (var rt in ((int[])formParams["rule_type"]))
            {
                ruleTypeInt = ruleTypeInt + (1 << rt);
            }
            formParams["rule_type"] = ruleTypeInt;
            try
            {
                // A record id of 0 means the form holds a new rule. Otherwise the id is added to
                // the parameters for the update.
                if (rec == 0)
                {
                    DB.Call("setting.AllocationRuleQuery.create", formParams, specParams);
                }
                else
                {
                    formParams["rec_id"] = rec;
                    DB.Call("setting.AllocationRuleQuery.update", formParams, specParams);
                }
                Alert("保存成功！");
            }
            catch (DbException ex)
            {
                // A database error is mapped to a message through the name of the unique index on
                // the rule number. The dialog stays open so the user can correct the entry.
                ShowException(ex, new Dictionary<string, string>
                {
                    {
                        "UX_cfg_gift_rule_no",
                        "同编号规则已经存在，请重新输入"
                    },
                });
                return;
            }
            // This line is reached only after a successful save, so callers get OK only when the
            // data was written.
            EndDialog(1);
        }

        //平台货品类型的选择变化时
        [SelectChanged("#api_goods_type")]
        void ChangeApiGoodsType()
        {
            // Sets the two keyword captions for platform goods type 1, 2 or 3. Any other value
            // leaves the captions unchanged.
            switch (Q("#api_goods_type").Value.ToInteger())
            {
                case 1:
                    Q("#goods_key_word").SetValue("平台货品ID");
                    Q("#spec_key_word").SetValue("平台规格ID");
                    break;
                case 2:
                    Q("#goods_key_word").SetValue("平台货品编码");
                    Q("#spec_key_word").SetValue("平台规格编码");
                    break;
                case 3:
                    Q("#goods_key_word").SetValue("平台货品名称关键字");
                    Q("#spec_key_word").SetValue("平台规格名称关键字");
                    break;
                default:
                    break;
            }
        }

    }
}
