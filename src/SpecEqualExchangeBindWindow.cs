/*
 * Two popup dialogs let the user pair a quantity of one source goods spec with a quantity of one
 * target goods spec. The edit dialog loads an existing pairing by its record id and lets the user
 * replace only the target spec. The add dialog lets the user pick both sides. Picking a spec opens
 * a modal selector, then replaces the list's content with one cloned template row bound to that
 * spec, so each list holds at most one row. Saving checks ids and positive quantities in a fixed
 * order, builds one parameter dictionary, runs an update or create statement and closes the dialog
 * with 1.
 */
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;


namespace LorreZo.Control 
{
    /// <summary>
    /// Edit dialog: args supplies the mapping's RecId and SourceSpecId, and the source spec id is
    /// taken from args rather than from any picked row.
    /// </summary>
    [Window( View = "goods/goods_exchange/goods_spec_exchange_bind.html", Title = "修改关联关系", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU, Width = 900, Height = 560 )]
    class SpecEqualExchangeBindEditWindow : BaseWindow<ExchangeSpecEditParams>
    {
        protected override void OnLoad()
        {
            // Nothing loads unless RecId is positive; the source block and the target list are
            // both bound from that same record id.
            if (args != null && args.RecId > 0)
            {
                Q("#spec_source_info").Bind("goods.goodsExchange.GoodsSpecExchangeMapping.getFromSpecAdapter", args.RecId);
                // Clearing before appending the cloned row keeps the list at a single row.
                Q("#spec_target_list").ListViewClear();
                Q("#spec_list_temp > tr").Clone().AppendTo(Q("#spec_target_list")).Bind("goods.goodsExchange.GoodsSpecExchangeMapping.getToSpecAdapterByRecId", args.RecId);
            }
        }

        void selectGoodsSpec(string selector)
        {
            var ps = new GoodsSpecSelectParams() { GoodsId = 0, Multiple = false, GoodsType = 1 };
            // Any result other than IDOK leaves the list as it was; the chosen spec is then read
            // from ps.SpecInfo.
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, ps) != IDOK)
                return;
            Q(selector).ListViewClear();
            var specId = ps.SpecInfo.SpecId;
            // The rec_id attribute holds the spec id that OnClickSave reads back through RecId(),
            // and to_spec_num starts at 1.
            Q("#spec_list_temp_add > tr").Clone().AppendTo(Q(selector)).Bind("goods.GoodsSpec.get", specId).SetAttr("rec_id", specId).Field("to_spec_num").SetValue(1);
        }

        [Click("#btn_add_target_spec")]
        void OnClickAddSuite()
        {
            selectGoodsSpec("#spec_target_list");
        }

        /// <summary>
        /// The button and a double-click on a row both empty the whole list, because it holds at
        /// most one row.
        /// </summary>
        [Click("#btn_delete_target_spec"), DblClickTR("#spec_target_list")]
        void OnClickDelSuite()
        {
            Q("#spec_target_list").ListViewClear();
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var src2te = Q("#spec_target_list");
            // The saved row is read at Child(1), so child 0 does not count as a pick, and a count
            // of 1 or less means no target was chosen.
            if (src2te.ChildrenCount <= 1)
            {
                Alert("请选择目标单品");
                return;
            }
            // Only the source quantity is read from the form; the source id comes from args.
            var from_spec_id = args.SourceSpecId;
            var from_spec_num = Q("#spec_source_info edit[field=from_spec_num]");
            if (from_spec_num == null)
            {
                Alert("请输入源单品数量");
                return;
            }
            var fromSpecNum = from_spec_num.IntegerValue;
            // A quantity of 0 or below stops the save before any id is checked on the target side.
            if (fromSpecNum <= 0)
            {
                Alert("输入源单品数量必须大于零并且必须整数");
                return;
            }
            var src2ted = src2te.Child(1);
            int to_spec_id = src2ted.RecId();
            if (to_spec_id <= 0)
            {
                Alert("选择目标货品异常");
                return;
            }
            var toSpecNum1 = src2ted.Field("to_spec_num");
            if (toSpecNum1 == null)
            {
                Alert("请输入目标单品数量");
                return;
            }
            int toSpecNum = toSpecNum1.IntegerValue;
            if (toSpecNum <= 0)
            {
                Alert("输入目标单品数量必须大于零并且必须整数");
                return;
            }
            // The remark is looked up by its field attribute anywhere in the window.
            var remark = Q("[field='remark']").StringValue;
            int rec_id = 0;
            if (args != null)
                rec_id = args.RecId;
            // Example: RecId 15 with source quantity 2 and target quantity 3 sends rec_id 15,
            // source_spec_num 2 and target_spec_num 3.
            var ps = new Dictionary<string, object>()
            {
                {"rec_id", rec_id},
                {"source_spec_id", from_spec_id},
                {"target_spec_id", to_spec_id},
                {"source_spec_num", fromSpecNum},
                {"target_spec_num", toSpecNum},
                {"remark", remark},
            };
            if (args != null && args.RecId > 0)
            {
                DB.Exec("goods.goodsExchange.GoodsSpecExchangeMapping.updateRelation", ps);
            }
            EndDialog(1);
        }
    }

    /// <summary>
    /// Add dialog: both rows come from the same template, and each row keeps its quantity in a
    /// field named num.
    /// </summary>
    [Window(View = "goods/goods_exchange/goods_spec_exchange_add_bind.html", Title = "新建关联关系", Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU, Width = 900, Height = 560)]
    class SpecEqualExchangeBindAddWindow : BaseWindow<ExchangeSpecEditParams>
    {
        protected override void OnLoad()
        {
            // With a positive RecId, both lists are prefilled with one row each, from SourceSpecId
            // and TargetSpecId, so a save works without picking again.
            if (args != null && args.RecId > 0)
            {
                Q("#spec_source_list").ListViewClear();
                Q("#spec_list_temp > tr").Clone().AppendTo(Q("#spec_source_list")).Bind("goods.GoodsSpec.get", args.SourceSpecId).SetAttr("rec_id", args.SourceSpecId);
                Q("#spec_target_list").ListViewClear();
                Q("#spec_list_temp > tr").Clone().AppendTo(Q("#spec_target_list")).Bind("goods.GoodsSpec.get", args.TargetSpecId).SetAttr("rec_id", args.TargetSpecId);
            }
        }

        void selectGoodsSpec(string selector)
        {
            var ps = new GoodsSpecSelectParams() { GoodsId = 0, Multiple = false, GoodsType = 1 };
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, ps) != IDOK)
                return;
            Q(selector).ListViewClear();
            var specId = ps.SpecInfo.SpecId;
            // Unlike the edit dialog, this clones the plain #spec_list_temp row and sets its num
            // field to 1.
            Q("#spec_list_temp > tr").Clone().AppendTo(Q(selector)).Bind("goods.GoodsSpec.get", specId).SetAttr("rec_id", specId).Field("num").SetValue(1);
        }

        [Click("#btn_add_source_spec")]
        void OnClickAddSpec()
        {
            selectGoodsSpec("#spec_source_list");
        }

        [Click("#btn_add_target_spec")]
        void OnClickAddSuite()
        {
            selectGoodsSpec("#spec_target_list");
        }

        [Click("#btn_delete_source_spec"), DblClickTR("#spec_source_list")]
        void OnClickDelSpec()
        {
            Q("#spec_source_list").ListViewClear();
        }

        [Click("#btn_delete_target_spec"), DblClickTR("#spec_target_list")]
        void OnClickDelSuite()
        {
            Q("#spec_target_list").ListViewClear();
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            var src = Q("#spec_source_list");
            // As in the edit dialog, the picked row sits at Child(1), so a count of 1 or less
            // means the list is empty.
            if (src.ChildrenCount <= 1)
            {
                Alert("请选择源单品");
                return;
            }
            var src2te = Q("#spec_target_list");
            if (src2te.ChildrenCount <= 1)
            {
                Alert("请选择目标单品");
                return;
            }
            // Checks run in order (source id, source quantity, target id, target quantity), and
            // the first failure alerts and returns, so each click shows at most one message.
            var srcd = src.Child(1);
            int from_spec_id = srcd.RecId();
            if (from_spec_id <= 0)
            {
                Alert("选择源单品异常");
                return;
            }
            var from_spec_num = srcd.Field("num");
            if (from_spec_num == null)
            {
                Alert("请输入源单品数量");
                return;
            }
            var fromSpecNum = from_spec_num.IntegerValue;
            if (fromSpecNum <= 0)
            {
                Alert("输入源单品数量必须大于零并且必须整数");
                return;
            }
            var src2ted = src2te.Child(1);
            int to_spec_id = src2ted.RecId();
            if (to_spec_id <= 0)
            {
                Alert("选择目标货品异常");
                return;
            }
            var toSpecNum1 = src2ted.Field("num");
            if (toSpecNum1 == null)
            {
                Alert("请输入目标单品数量");
                return;
            }
            int toSpecNum = toSpecNum1.IntegerValue;
            if (toSpecNum <= 0)
            {
                Alert("输入目标单品数量必须大于零并且必须整数");
                return;
            }
            // This dialog reads the remark from the element with qp='remark', not field='remark'
            // as the edit dialog does.
            var remark = Q("[qp='remark']").StringValue;
            int rec_id = 0;
            if (args != null)
                rec_id = args.RecId;
            var ps = new Dictionary<string, object>()
            {
                {"rec_id", rec_id},
                {"source_spec_id", from_spec_id},
                {"target_spec_id", to_spec_id},
                {"source_spec_num", fromSpecNum},
                {"target_spec_num", toSpecNum},
                {"remark", remark},
            };
            // A positive RecId updates that record; otherwise, including when args is null and
            // rec_id stays 0, a new relation is created.
            if (args != null && args.RecId > 0)
            {
                DB.Exec("goods.goodsExchange.GoodsSpecExchangeMapping.updateRelation", ps);
            }
            else
            {
                DB.Exec("goods.goodsExchange.GoodsSpecExchangeMapping.createRelation", ps);
            }
            // The dialog closes with 1 only after all checks pass and the statement has run.
            EndDialog(1);
        }
    }
}
