/*
 * Edits one stock-exchange rule: a header form plus an ordered table of target rows, each either a
 * goods spec (data-type 1) or a suite (data-type 2). Modal pickers add rows, or raise num on a
 * matching row, or restore a row marked deleted. Deleting marks saved rows "deleted" and destroys
 * unsaved ones. New, moved and shifted rows get a "changed" attribute. Save walks the table, sends
 * only changed rows plus the rec ids of deleted saved rows to insert or update, and shows failed
 * rows or closes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Window(View="goods/goods_exchange/goods_stock_exchange_add.html", Title="新建", Style=Style.WS_VISIBLE|Style.WS_MAXIMIZEBOX,
    Width=970, Height=600)]
    class GoodsStockExchangeEditWindow: BaseWindow<int>
    {

        /// <summary>
        /// Kept so OnUnload can close the error list together with this window.
        /// </summary>
        private ErrorListWindow errorWin;

        public GoodsStockExchangeEditWindow():base()
        {
        }

        protected override void OnLoad()
        {
            // args is the rule id the caller passes; a positive id switches the caption to the
            // modify title.
            if (args > 0) SetTitle("修改");
            Load();
            // Runs after Load so the suite button's visibility matches the #check_short_stock
            // value just bound.
            OnChangedStockMode();
        }

        protected override void OnUnload()
        {
            if(errorWin != null)
                errorWin.EndDialog(1);
        }

        void Load()
        {
            Dictionary<string, object> qp =  new Dictionary<string, object>();
            qp.Add("rec_id", args);
            // The header form is queried with a dictionary keyed rec_id, while the detail list
            // gets the bare id.
            Q("#rule_info").DbBind("goods.goodsExchange.GoodsStockExchange.query",  new object[]{qp});
            Q("#spec_target_list").DbBind("goods.goodsExchange.GoodsStockExchange.getExchangeDetailList",  new object[]{args});
        }

        //库存不足不换模式下不允许添加组合装
        [Htmlayout.SelectChanged("#check_short_stock")]
        void OnChangedStockMode()
        {
            int type = Q("#check_short_stock").IntegerValue;
            // Mode 0 is the only mode that allows suites, so the add-suite button is shown only
            // then.
            if(type == 0)
            {
                Q("#btn_add_suite").SetStyleAttr("display", "block", true);
            }
            else
            {
                Q("#btn_add_suite").SetStyleAttr("display", "none", true);
            }
            
        }

        //新建组合装
        [Htmlayout.Click("#btn_add_suite")]
        void OnClickNewGoodsSuite()
        {
            int type = Q("#check_short_stock").IntegerValue;
            // Repeats the mode test so suites are refused outside mode 0 even if this handler is
            // reached while the button is hidden.
            if(type != 0)
            {
                Alert("只有适用功能选择：全部换模式，才允许添加组合装");
                return;
            }
            var p = new GoodsSuiteSelectParams(); 
            p.Multiple = true;
            p.type = 1;
            if(DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, p) == IDOK)
            {
                // Hidden template row; each picked suite gets its own clone, which is appended
                // only when no matching row exists yet.
                var temp = Q("#spec_list_temp > tr");
                foreach(var suiteInfo in p.SuiteInfoList)
                {
                    var el  = temp.Clone();
                    int suiteId = suiteInfo.SuiteId;
                    
                    //查询是否已经存在此记录，如果存在，增加数量
                    var existsEl = Q(string.Format("#spec_target_list > tr:not(.header)[data-target_id={0}][data-type=2]",  suiteId));
                    // The selector matches target id and data-type=2 together, so a suite and a
                    // spec with the same numeric id stay separate rows.
                    if (existsEl == null)   //如果不存在记录，要添加
                    {
                        el.AppendTo(Q("#spec_target_list"));
                        el.Field("goods_name").SetValue(suiteInfo.SuiteName);       //前端产品名称用的变量名是goods_name 
                        el.Field("goods_no").SetValue(string.Empty);
                        el.Field("spec_name").SetValue(string.Empty);
                        el.Field("merchant_no").SetValue(suiteInfo.SuiteNO);
                        el.Field("num").SetValue("1");
                        el.Field("is_suite").SetValue("是").SetState(ElementState.STATE_DISABLED);
                        // rec_id 0 marks the row as unsaved, so OnDelGoods destroys it instead of
                        // marking it, and changed makes save send it.
                        el.SetAttr("rec_id", 0)
                            .SetAttr("data-target_id", suiteInfo.SuiteId)
                            .SetAttr("data-type", 2)
                            .SetAttr("changed",  "1")
                            .SetAttr("edit", string.Empty);
                    }
                    else { //如果已经存在，检查是否被删除过，如果被删除过，恢复出来
                        // A restored row restarts at num 1; for example a row deleted at num 3 and
                        // picked again comes back as 1.
                        if(existsEl.AttrExists("deleted"))
                        {
                            existsEl.RemoveAttr("deleted")
                                    .Field("num").SetValue("1"); 
                        }
                        else {
                            // A live row is bumped by one per pick, so picking an existing suite
                            // at num 2 makes it 3.
                            existsEl.Field("num").SetValue(existsEl.Field("num").IntegerValue + 1);
                        }
                    }
                   
                }
            }
        }


        //新建货品规格
        [Htmlayout.Click("#btn_add_spec")]
        void OnClickNewGoodsSpec()
        {
        
            var p = new GoodsSpecSelectParams(); 
            p.Multiple = true;
            if(DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, p) == IDOK)
            {
                var temp = Q("#spec_list_temp > tr");
                // All picked spec ids are loaded in one query; spec_no from the result fills the
                // merchant_no field.
                RowSet rst = DB.Rows("goods.GoodsSpec.getAdapter", new object[] { p.SpecIds });
                foreach(Row r in rst)
                {
                    var el  = temp.Clone();
                    int specId = r["spec_id"].ToInteger();
                    
                    //查询是否已经存在此记录，如果存在，增加数量
                    var existsEl = Q(string.Format("#spec_target_list > tr:not(.header)[data-target_id={0}][data-type=1]",  specId));
                    // Same lookup as for suites but with data-type=1, so each spec id has at most
                    // one row.
                    if (existsEl == null)   //如果不存在记录，要添加
                    {
                        el.AppendTo(Q("#spec_target_list"));
                        el.Field("goods_name").SetValue(r["goods_name"].ToString());       //前端产品名称用的变量名是goods_name
                        el.Field("goods_no").SetValue(r["goods_no"].ToString());
                        el.Field("spec_name").SetValue(r["spec_name"].ToString());
                        el.Field("merchant_no").SetValue(r["spec_no"].ToString());
                        el.Field("num").SetValue(1);
                        el.Field("is_suite").SetValue("否").SetState(ElementState.STATE_DISABLED);
                        el.SetAttr("rec_id", 0)
                            .SetAttr("data-target_id", r["spec_id"].ToInteger())
                            .SetAttr("data-type", 1)
                            .SetAttr("changed",  "1")
                            .SetAttr("edit", string.Empty);
                    }
                    else { //如果已经存在，检查是否被删除过，如果被删除过，恢复出来
                        if(existsEl.AttrExists("deleted"))
                        {
                            existsEl.RemoveAttr("deleted")
                                    .Field("num").SetValue("1"); 
                        }
                        else {
                            existsEl.Field("num").SetValue(existsEl.Field("num").IntegerValue + 1);
                        }
                    }
                   
                }
            }
        }

        //删除货品
        [Click("#btn_del")]
        [DblClickTR("#spec_target_list>tr:not(.header)")]
        void OnDelGoods(Element e)
        {
            var list = Q("#spec_target_list");
            var active = list.Q("tr:checked");
            // Only checked rows are acted on; with none checked the user is told and nothing
            // changes.
            if(active == null)
            {
                Alert("请选择要删除的货品!");
                return;
            }
            
            int index = -1;
            int i=0;
            List<Element> deletingList = new List<Element> ();
            list.ForEach(element => 
            {
                // Saved rows (non-zero rec id) are only marked deleted and unchecked, so save can
                // send their ids in deletedDetails; unsaved rows are gathered for destruction.
                if(element.RecId() != 0)
                {
                    element.SetAttr("deleted", String.Empty).SetAttr("changed", String.Empty)
                        .SetState(0, ElementState.STATE_CHECKED);
                    // i is used as a one-time flag: index keeps the position of the first saved
                    // row met in the walk.
                    if(i==0)
                    {
                        index = element.Index;
                        i++;
                    }
                } else
                    deletingList.Add(element);            
            }, "tr:not(.header):checked");

            // Save numbers priority by position among kept rows, so each row after the first
            // deleted one is flagged changed. Example: rows 1 to 4, delete row 2, then rows 3 and
            // 4 are resent with priority 2 and 3.
            if(index != -1)
            {
                list.ForEach(tr1 =>
                {
                    if(tr1.Index <= index)    return;
                    tr1.SetAttr("changed", String.Empty);                  
                }, "tr");
            }
            // Unsaved rows are destroyed only after the ForEach has finished, so the walk does not
            // lose rows it is still visiting.
            deletingList.ForEach((el)=> el.Destroy(true, true));
        }

        [Click("#btn_moveup")]
        void OnMoveUpWarehouse()
        {
            var tr = Q("#spec_target_list > tr:checked");
            if(tr == null) return;
            var tr1 = tr.Prev();
  
            if(tr1 == null)  return;
            // Index 0 is the header row, so the first data row cannot be swapped above it.
            if (tr1.Index < 1)  return;

            // Both swapped rows are flagged changed so save resends them with their new
            // priorities.
            tr1.SetAttr("changed", String.Empty);

            tr.Swap(tr1);

            tr.SetAttr("changed", String.Empty);            
            // Redraws the table after the swap.
            Q("#spec_target_list").Update(true);
        }

        [Click("#btn_movedown")]
        void OnMoveDownWarehouse()
        {
            var tr = Q("#spec_target_list > tr:checked");
            if(tr == null) return;
            var tr1 = tr.Next();
            // Moving down needs no header check, because the row after a data row is never the
            // header.
            if(tr1 == null)  return;

            tr1.SetAttr("changed", String.Empty);

            tr.Swap(tr1);

            tr.SetAttr("changed", String.Empty);
            
            Q("#spec_target_list").Update(true);
        }

        [Htmlayout.Click("#btn_save")]
        void OnSaveGoods()
        {
            if(!Validate())
                return;
            // The form's inputs form the rule parameters, with rec_id from the form's data added;
            // 0 means the rule is new.
            var param = Q("#rule_info").Inputs();
            int ruleId = Q("#rule_info").GetData("rec_id" , 0).ToInteger();
            param.Add("rec_id", ruleId);
            
            var list = Q("#spec_target_list");
            var count = list.ChildrenCount;   //因为要查方案详情，所以选择HTMLayout对象快速遍历
            List<object> specList = new List<object>();
            int targetNum = 0;
            int suiteNum = 0;
            bool hasChanged = false;
            List<object> deletedDetails = new List<object>();
            // Starts at child 1 to skip the header row.
            for(int i=1; i<count; i++)
            {
                // A deleted saved row is only collected by id and skips every check and the count;
                // a deleted unsaved row would already be destroyed.
                if(list.Child(i).AttrExists("deleted") && list.Child(i).RecId() > 0 )
                {
                    deletedDetails.Add(list.Child(i).RecId());
                    continue;   //删掉的记录不需要检查数量
                }else
                    targetNum++;
                    
                if(list.Child(i).AttrExists("changed")) hasChanged = true;
                // Any kept row with num 0 aborts the whole save.
                if (list.Child(i).Field("num").IntegerValue == 0)
                {
                    {
                        Alert("货品数量不能填写0");
                        return;             
                    }
                } 
                
                if (list.Child(i).GetData("type", 0).ToInteger() == 2)
                    suiteNum++;
                
                // Unchanged rows still count toward targetNum and priority but are not sent.
                if(!list.Child(i).AttrExists("changed")) continue;

                var spec = new {
                        rec_id = list.Child(i).RecId(),
                        target_id = list.Child(i).GetData("target_id", 0).ToInteger(),
                        type = list.Child(i).GetData("type", 0).ToInteger(),
                        num = list.Child(i).Field("num").IntegerValue,
                        merchant_no = list.Child(i).Field("merchant_no").StringValue,
                        priority = targetNum};
                
                specList.Add(spec);
                
            }
            // A rule must hold from 2 to 10 kept rows; 11 or more, or 0 or 1, stop the save.
            if (targetNum > 10)
            {
                Alert("考虑到换货效率，单个策略不能超过10个货品");                
                return;
            }
            if (targetNum <= 1)
            {
                Alert("换货货品种类不能少于2个");
                return;
            }
            if(!hasChanged) specList = new List<object>();
            
            //检查是否合法
            int type = Q("#check_short_stock").IntegerValue;
            // The mode can be switched after suites were added, since OnChangedStockMode only
            // hides the button, so suites are checked again here.
            if(type > 0 && suiteNum > 0)
            {
                Alert("【缺货换】不允许添加组合装");  
                return;
            }

            IList failedRows = null;
            try
            {
                // An existing rule is updated together with the deleted detail ids; a new rule is
                // inserted with its rows only.
                if(ruleId > 0)
                    failedRows = (IList)DB.Call("goods.goodsExchange.GoodsStockExchange.update", new object[] { param, specList, deletedDetails });
                else
                    failedRows = (IList)DB.Call("goods.goodsExchange.GoodsStockExchange.insert", new object[] { param, specList });
            }catch(Exception ex)
            {
                throw ex;
            }
            
            // When rows come back, they are listed by order_no and error in an error window and
            // this window stays open.
            if(failedRows != null && failedRows.Count > 0)
            {
                
                errorWin = ErrorListWindow.Show(this, new ErrorListParams {
                    Title = "失败列表",
                    Key = "order_id",
                    Head = new TupleList { {"order_no", "商家编码"}, {"error", "错误原因"} },
                    Rows = failedRows
                });
            }
            else
            {
                Alert("保存成功");
                // Closing with 1 lets the list window refresh its rule list.
                EndDialog(1);
            }
        }


    }
}
