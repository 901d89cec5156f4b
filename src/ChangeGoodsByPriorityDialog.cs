/*
 * Two dialogs for strategies that exchange one goods spec for another by priority. The list window
 * pages query results built from the filter bar. It opens the editor modally with the checked
 * row's id, or 0 for a new strategy, and deletes up to 500 selected rows by id. The editor loads
 * the existing record when the id is positive and fills each spec from a spec picker. It validates
 * and saves, then ends with 1, which the list compares against IDOK before refreshing.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View = "setting/strategy/change_goods_by_priority.html", Title = "换货优先级策略", Width = 1200, Height = 600)]
    internal class ChangeGoodsByPrioritySelectWindow : BaseWindow<Object>
    {
        protected override void OnLoad()
        {
            // Binds the first page on open, using whatever the filter bar holds at that moment.
            OnClickSearch();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Collects the elements matching [qp] inside .flat_bar into one dictionary, which goes
            // in as the single argument of the paged query.
            Dictionary<String, Object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#goods_list").DbPageBind("sales.TradeEdit.getChangeGoodsPriority", new object[] { queryParam });
        }

        [Click("#btn_new")]
        private void OnBtnNew()
        {
            Element tr = Q("#goods_list > tr:checked");
            int id = 0; //表示新增
            // A checked row puts the editor into edit mode with that row's id; the editor loads
            // data only for ids greater than 0.
            if (tr != null) id = tr.RecId();
            if (DoModal<ChangeGoodsByPriorityEditWindow, int>(null, id) == IDOK)
            {
                // Refreshes only on IDOK, so a cancelled edit leaves the current page as it was.
                Q("#goods_list").DbRefresh();
            }
        }

        [Command("#mnu_delete_sel")]
        private void OnMnuDeleteSelect()
        {
            List<int> idList = Q("#goods_list").SelectedRowsId(false);
            if (idList.Count == 0)
            {
                Alert("请选择策略!", false, "旺店通ERP旗舰版");
                return;
            }
            // One delete call takes at most 500 ids; 501 selected rows are refused outright rather
            // than split into batches.
            if (idList.Count > 500)
            {
                Alert("选择条数不能超过500条", false, "旺店通ERP旗舰版");
                return;
            }
            // The rows are deleted and the list reloaded with no confirmation step.
            DB.Call("sales.TradeEdit.deleteChangeGoodsByPriority", new object[] { idList });
            Q("#goods_list").DbRefresh();
        }
    }

    [Window(View = "setting/strategy/change_goods_by_priority_edit.html", Title = "新增/修改换货优先级策略", Width = 650, Height = 260)]
    internal class ChangeGoodsByPriorityEditWindow : BaseWindow<int>
    {
        public ChangeGoodsByPriorityEditWindow() { }

        protected override void OnLoad()
        {
            // args is the record id; 0 leaves the form empty for a new strategy.
            if (this.args > 0)
            {
                IDictionary<string, object> dic = (IDictionary<string, object>)DB.Call("sales.TradeEdit.getChangeGoodsPriorityStrategy", new object[] { this.args });
                // An empty result keeps the form blank, the same as for a new record.
                if (dic.Count > 0)
                {
                    // Each spec appears twice: its code in the visible box and its id in the field
                    // element that is saved.
                    Q(".out_spec").SetValue(dic["out_spec_no"]);
                    Q("[field=out_spec]").SetValue(dic["out_spec_id"]);
                    Q(".in_spec").SetValue(dic["in_spec_no"]);
                    Q("[field=in_spec]").SetValue(dic["in_spec_id"]);
                    Q("[field=priority]").SetValue(dic["priority"]);
                    // is_disabled is only ever set to 1 here; a false value leaves the field at
                    // its page default.
                    if ( dic["is_disabled"].ToBool())
					{
						Q("[field=is_disabled]").SetValue(1);
					}
                }
            }
        }

        [Click("#btn_out_spec_new")]
        private void OnBtnOutSpecNew()
        {
            GoodsSpecSelectParams selectSpecArgs = new GoodsSpecSelectParams();
            // Single selection, so the picker hands back one spec in SpecInfo.
            selectSpecArgs.Multiple = false;
            //是1是保存状态
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, selectSpecArgs) == IDOK)
            {
                Q(".out_spec").SetValue(selectSpecArgs.SpecInfo.SpecNO);
                Q("[field=out_spec]").SetValue(selectSpecArgs.SpecInfo.SpecId);
            }
        }

        [Click("#btn_in_spec_new")]
        private void OnBtnOutSpecNew1()
        {
            GoodsSpecSelectParams selectSpecArgs = new GoodsSpecSelectParams();
            selectSpecArgs.Multiple = false;
            //是1是保存状态
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, selectSpecArgs) == IDOK)
            {
                Q(".in_spec").SetValue(selectSpecArgs.SpecInfo.SpecNO);
                Q("[field=in_spec]").SetValue(selectSpecArgs.SpecInfo.SpecId);
            }
        }

        [Click("#btn_save")]
        private void OnBtnSave()
        {
            Element strategyInfo = Q("#strategy_info");

            // Gathers field values from #strategy_info, skipping fields marked not_update or
            // not_insert; the keys are field names such as out_spec, in_spec and priority.
            Dictionary<string, object> ipair = strategyInfo.Inputs("[field]:not([not_update]):not([not_insert])");
            // Checks the visible code boxes, not the saved id fields, so each spec must have been
            // picked or loaded.
            if (Q(".out_spec").GetValue() == null || Q(".in_spec").GetValue() == null)
            {
                Alert("商家编码为空", false, "旺店通ERP旗舰版");
                return;
            }
            // Both null and an empty string count as a missing priority.
            if (ipair["priority"] == null || object.Equals(ipair["priority"], string.Empty))
            {
                Alert("请填写优先级", false, "旺店通ERP旗舰版");
                return;
            }
            //避免出现同用一个商品策略
            if (object.Equals(ipair["out_spec"], ipair["in_spec"]))
            {
                Alert("商家编码不能相同!", false, "旺店通ERP旗舰版");
                return;
            }
            // One call serves both insert and update, and the dictionary is sent whole.
            DB.Call("sales.TradeEdit.insertOrUpdateChangeGoodsByPriority", new object[] { ipair });
            
            Alert("添加成功！", false, "旺店通ERP旗舰版");
            this.EndDialog(1);
        }
    }
}
