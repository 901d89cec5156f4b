/*
 * Edits one product process, made of header fields and a table of procedure rows, inside a dialog.
 * A positive `args` is a record id to load; zero means a new record. Row edits only mark the
 * table's rows. New rows get `rec_id` 0, removed saved rows get a `deleted` attribute, and rows
 * that were touched get `changed`. `OnClickSave` then turns these marks into the insert or update
 * call. `procedureCount` is kept by hand alongside adds and deletes, and `calculate` writes it and
 * the summed estimate time back to the header after every table change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    [Window(View = "goods/bom_process/product_process_edit.html", Style = Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_CLIPCHILDREN, Title = "生产工序编辑", Width = 700, Height = 450)]
    class ProductProcessEditWindow : BaseWindow<int>
    {
        [Bind("#procedure_list")]
        Element detailList;
        /// <summary>
        /// Starts at 0 for a new record and is loaded from the `procedure_count` field when
        /// editing. Add and delete change it, and `calculate` writes it out. It is never recounted
        /// from the rows.
        /// </summary>
        int procedureCount;//生产环节数目
        /// <summary>
        /// Read from config once, when the window is created. It is passed to every data call and
        /// selects the button label in `changeType`.
        /// </summary>
        int type = LDB.Cfg.Get("product_process_type", 1);
        protected override void OnLoad()
        {
      
            changeType();
            // `args` holds the record id, so only a positive value loads stored data.
            if (args  > 0)
            {
                Q("#procedure_baseinfo").DbBind("process.ext.ProductExt.getProcedureAdapter",args, type);
                detailList.DbBind("process.ext.ProductExt.getProcessDetail", args, type);
                // Read after the base info is bound, so the counter starts from the stored count.
                procedureCount = Q("[field='procedure_count']").GetValue().ToInteger();
            }
            else
            {
                // With no record there is nothing to bind. The list is only given its detail
                // source name through the view's `attach` call.
                detailList.Xcall("attach", "process.ext.ProductExt.getProcessDetail");
            }

        }
        [Click("#btn_search")]
        void OnClickSearch()
        {
            var param = this.ToQueryParam(".flat_bar");
            Q("#product_process_list").DbBind("process.ext.ProcessExt.query", param, type);
        }
        protected override void OnUnload()
        {

        }
        [Click("#btn_new")]
        void OnClickNewProductProcess()
        {
                // `rec_id` 0 marks the row as unsaved, so delete destroys it and save sends 0. The
                // `changed` attribute puts it in save's `tr[changed]` set. Its widgets get
                // `SetState(0, STATE_DISABLED)`, the reverse argument order of the query window's
                // disabling call.
                Q("#procedure_list_temp > tr").Clone().SetAttr("rec_id", 0).SetAttr("changed", string.Empty).AppendTo(detailList,true).ForEach((e) => 
                {
                    e.SetState(0, ElementState.STATE_DISABLED);
                },"td > widget");
                procedureCount++;
                calculate();
        }
        /// <summary>
        /// Editing any row's estimate re-sums the total.
        /// </summary>
        [EditValueChanged("#procedure_list [field='estimate_time']")]
        void OnValueChanged(Element e)
        {
            calculate();
        }
        [Click("#btn_del")]
        void OnClickDelProcedure()
        {
            if (detailList.NoneSelectedRow())
            {
                Alert("请选择要删除的生产工序");
                return;
            }
            if (!Confirm("确定删除所选生产工序吗?"))
                return;
            var deletingList = new List<Element>();
            // Saved rows stay in the table, marked `deleted` and unchecked, so save can send their
            // ids and `calculate` skips them. Unsaved rows are gathered and destroyed only after
            // the traversal.
            detailList.ForEach((element) =>
            {
                if (element.RecId() != 0)
                {
                    element.SetAttr("deleted", string.Empty)
                        .SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    deletingList.Add(element);
                }

                // Decremented for both kinds of row. With 3 rows and one saved and one new row
                // checked, the count goes from 3 to 1.
                procedureCount--;
            }, "tr:not(.header):checked");
            deletingList.ForEach(format => format.Destroy());
            detailList.Update().Xcall("fix_seq");
            calculate();
        }

        [Click("#btn_reset")]
        void OnReset()
        {
            Q("[field=product_name]").SetValue(string.Empty);
            Q("[field=class_id]").SetValue(-1);
            Q("[field=use_time]").SetValue(string.Empty);
        }
        /// <summary>
        /// Sums `estimate_time` over non-header rows without `deleted`. For example, rows of 1.5, 2
        /// and a deleted 3 give `use_time` 3.5.
        /// </summary>
        void calculate()
        {
            decimal allTime = 0;
            ForEach((element)=>
            {
                var time = element.Field("estimate_time").DecimalValue;
                allTime += time;

            }, "#procedure_list >tr:not(.header):not([deleted])"
            );
            Q("[field='use_time']").SetValue(allTime);
            Q("[field='procedure_count']").SetValue(procedureCount);
        }
        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            var el = Q("#procedure_list> tr:checked");
            // `Q` gives the first checked row, or null when none is checked.
            if (el == null)
            {
                Alert("请选择工序环节！");
                return;
            }
            var preview = el.Prev();
            if (preview == null)
                return;
            // A previous row at index 0 is never swapped with, so nothing is moved into position
            // 0.
            if (preview.Index < 1)
                return;
            // Swaps the two rows' priority data and marks both `changed`, so save sends both new
            // priorities. For example, priorities 3 and 2 become 2 and 3.
            var priority = preview.GetData("priority", 0);
            preview.SetAttr("changed", true).SetData("priority", el.GetData("priority", 0));
            el.SetAttr("changed", true).SetData("priority", priority);
            el.Swap(preview);
            Q("#procedure_list_temp").Update();
        }
        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            var el = Q("#procedure_list> tr:checked");
            if (el == null)
            {
                Alert("请选择工序环节！");
                return;
            }
            var preview = el.Next();
            // The last row has no next row, so nothing happens.
            if (preview == null)
                return;
            var priority = preview.GetData("priority", 0);
            preview.SetAttr("changed", true).SetData("priority", el.GetData("priority", 0));
            el.SetAttr("changed", true).SetData("priority", priority);
            el.Swap(preview);
            Q("#procedure_list_temp").Update();
        }

        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate())
            {
                return;
            }

            var element = Q("#procedure_list");
            bool isEmpty = false;
            // The `return` inside the callback only ends that row's callback. The `isEmpty` flag
            // is what carries a blank name out of the traversal.
            element.ForEach((e)=>
            {
                if (e.Field("procedure_name").StringValue.Trim() == string.Empty)
                {
                    isEmpty = true;
                    return;
                }
            }, "tr:not(.header)"
            );
            if (isEmpty)
            {
                Alert("环节名称不能为空！");
                return;
            }
            var detailParams = new List<Dictionary<string, Object>>();
           
            // Only rows marked `changed` are sent. Blank names are skipped again here.
            element.ForEach(
                    (e) =>
                    {
                        if (e.Field("procedure_name").StringValue.Trim() == string.Empty)
                        {
                            return;
                        }
                        // Each row sends its fields, minus those marked `not_update` or
                        // `not_insert`, plus `rec_id` (0 for new rows) and its priority.
                        var param = e.Inputs("[field]:not([not_update]):not([not_insert])");
                        param.Add("rec_id", e.RecId());
                        param.Add("priority", e.GetData("priority", 0));
                        detailParams.Add(param);

                    }, "tr[changed]");
            var baseinfoEl = Q("#procedure_baseinfo");
            var recId = baseinfoEl.GetData("rec_id", 0);
            var baseParams = baseinfoEl.Inputs("[field]:not([not_update]):not([not_insert])");
            // A missing or empty product name stops the save before any call is made.
            var productName = (string)baseParams.GetValue("product_name", string.Empty);
            if (productName == null || productName == string.Empty)
            {
                Alert("工序名称不能为空！");
                return;
            }
            baseParams.Add("rec_id", recId);
            // Only saved rows carry `deleted`, so these ids are all non-zero.
            var deletedIds=new List<int>();
            detailList.ForEach((tr)=>
                {deletedIds.Add(tr.RecId());
                
                },"tr[deleted]");
            // A new record gets no deleted ids; an existing one is updated with them.
            if (args == 0)
            {
                DB.Call("process.ext.ProductExt.insertProductProcess", baseParams, detailParams, type);
            }
            else
            {
                DB.Call("process.ext.ProductExt.updateProductProcess", baseParams, detailParams, deletedIds, type);

            }
            Alert("保存成功");
            Q("#procedure_list").DbRefresh();
            // The opening window refreshes its list when `DoModal` returns `IDOK`.
            EndDialog(1);
        }




        /// <summary>
        /// Type 1 and type 2 each set their own button label. Any other value leaves the label as
        /// it is.
        /// </summary>
        void changeType()
        {
            switch (type)
            {
                case 1:
                    Q("#btn_query_type").SetText("按小时展示");
                    break;
                case 2:
                    Q("#btn_query_type").SetText("按天数展示");
                    break;
                default:
                    break;
            }
        }
    }
}
