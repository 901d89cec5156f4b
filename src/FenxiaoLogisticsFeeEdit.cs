/*
 * A modal editor for tiered postage, whose parameter class carries the record id, target, level,
 * path and the default and quote flags. On load it fetches the fee record, binds the logistics
 * header and clones one template row into #logistics_fee for each weight band. Rows form a chain
 * in which each row's weight_begin copies the previous row's weight_end; add, delete and the
 * weight_end edit handler keep that chain intact. Save checks the bands and sends header and rows
 * to the update call, with target and level included only for new records.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    class FenxiaoLogisticsFeeEditParams
    {
        /// <summary>
        /// Replaced by the loaded record's rec_id when one exists, and reset to 0 in quote mode; a
        /// value of 0 makes save build a new-record payload.
        /// </summary>
        public int RecId = 0;
        public int TargetId = 0;
        public int Level = 0;
        /// <summary>
        /// 路径
        /// </summary>
        public string Path = string.Empty;

        public bool isDefault = false;

        //是否是资费模板
        public bool isQuote = false;
    }

    [Window(View = "fenxiao/fenxiao/logistics/logistics_postage.html",
        Title = "物流资费",
        Style = Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME | Style.WS_MINIMIZEBOX | Style.WS_MAXIMIZEBOX,
        Width = 800,
        Height = 600)]
    class FenxiaoLogisticsFeeEditWindow : BaseWindow<FenxiaoLogisticsFeeEditParams>
    {
        public FenxiaoLogisticsFeeEditWindow()
        { }

        protected override void OnLoad()
        {
            // With args present the logistics company field is always disabled, and a TargetId of
            // -1 also hides the logistics block.
            if (args != null)
            {
                this.Field("logistics_id").SetState(ElementState.STATE_DISABLED, 0, true);
                if (args.TargetId == -1)
                {
                    Q("#logisticsDiv").SetStyleAttr("display", "none");
                }
                else
                {
                    Q("#logisticsDiv").SetStyleAttr("display", "block");
                }

                IDictionary<string, object> resDt = (IDictionary<string, object>)DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.get", args.Path, args.RecId, args.TargetId);//运费详情
                // An empty result leaves the table exactly as the page defines it.
                if (resDt.Count > 0)
                {
                    string[] logisticsInfo = new string[] { "logistics_id", "trunc_mode" };
                    Q("#logistics_info").Bind(resDt, logisticsInfo);
                    List<object> detail = (List<object>)resDt["weight_detail"];
                    Element tableObj = Q("#logistics_fee");
                    // The table is cleared before cloning so only the loaded bands remain.
                    tableObj.Clear();
                    if (detail.Count > 0)
                    {
                        string[] pkArr = new string[] { "weight_begin", "weight_end", "first_weight", "first_fee", "additional_weight", "additional_fee" };
                        foreach (IDictionary<string, object> row in detail)
                        {
                            // Each band clones the hidden #postage_temp row and binds the six
                            // weight and fee fields into it.
                            Element oneTr = Q("#postage_temp > div");
                            Element newtree = oneTr.Clone();
                            tableObj.Append(newtree);
                            newtree.Bind(row, pkArr);
                        }
                    }
                    object rec_id = resDt["rec_id"];
                    // A null rec_id keeps the RecId the caller passed in.
                    if (rec_id != null)
                    {
                        this.args.RecId = (int)rec_id;
                    }

                }

            }
            // In quote mode the template's data is loaded but RecId becomes 0, so save sends
            // target_id and level and postage_id 0, not an update of the template's record.
            if (args != null && args.isQuote)
            {
                args.RecId = 0;
            }

            //从0开始
            Q("[field='weight_begin']").SetValue(0, true);
        }

        [Click("#btn_add")]
        void OnAdd()
        {
            Element newElement = Q("#postage_temp > div");
            Element cloneTr = newElement.Clone();//克隆
            Q("#logistics_fee").Append(cloneTr);//添加节点

            Element prevTr = cloneTr.Prev();//获取上一节点
            // The first row has no predecessor and keeps its template value.
            if (prevTr == null)
                return;

            // For example, if the previous row ends at 5, the new row begins at 5.
            var weightEnd = prevTr.Field("weight_end").GetValue();//获取前一节点的结束区间

            cloneTr.Field("weight_begin").SetValue(weightEnd);
        }

        [Click("#btn_delete")]
        void OnDelete(Element e)
        {
            Element oneTr = e.SelectParent("#oneTr");
            // The first row is kept so the chain always starts at weight 0.
            if (oneTr.Prev() == null)
            {
                Alert("重量区间为0开始的，不可删除！");
                return;
            }

            //重量区间数值重新替换
            var weightEnd = oneTr.Prev().Field("weight_end").GetValue();//获取结束区间
            // For bands 0–5, 5–10 and 10–0, deleting the middle band sets the last row's begin to
            // 5, which closes the gap.
            if (oneTr.Next() != null)
            {
                oneTr.Next().Field("weight_begin").SetValue(weightEnd);
            }

            // Rows with a non-zero RecId are only marked with a deleted attribute and unchecked,
            // so they stay in the table; unsaved rows are removed.
            if (oneTr.RecId() != 0)
            {
                oneTr.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
            }
            else
            {
                oneTr.Destroy(true, true);
            }
        }

        [EditValueChanged("[field='weight_end']")]
        void ChangeNextWeightBegin(Element e)
        {
            //改变下一节点的重量开始
            var weightEnd = e.GetValue();//获取改变后的重量区间结束
            Element curNode = e.SelectParent("#oneTr");
            if (curNode.Next() == null)
            {
                return;
            }
            // Only the next row is updated, so an edit moves one boundary and does not cascade.
            Element nextDiv = curNode.Next();//获取下一节点
            nextDiv.Field("weight_begin").SetValue(weightEnd);
        }

        [Click("#btn_save")]
        void OnSave()
        {
            if (Q("edit[invalid]") != null)
            {
                Alert("请输入有效数据");
                return;
            }
            int logistics_id = Q("[field='logistics_id']").GetValue().ToInteger();
            // A default postage may be saved without a logistics company.
            if (logistics_id <= 0 && !args.isDefault)
            {
                Alert("请选择物流公司");
                return;
            }
            if (Q("edit[invalid]") != null)
            {
                Alert("请输入有效数据");
                return;
            }
            var formData = Q("#logistics_info").Inputs();
            List<Dictionary<string, object>> detailList = new List<Dictionary<string, object>>();
            // One dictionary is collected per row in table order, so list index matches band order
            // in the checks below.
            Q("#logistics_fee").A("#logistics_fee>div").ForEach(e =>
            {
                detailList.Add(e.Inputs());
            });

            for (int i = 0; i < detailList.Count; i++)
            {
                var postageDetail = detailList[i];
                //验证信息是否填写完善
                if ((string)postageDetail["weight_begin"] == string.Empty || (string)postageDetail["weight_end"] == string.Empty || (string)postageDetail["first_weight"] == string.Empty
                    || (string)postageDetail["first_fee"] == string.Empty || (string)postageDetail["additional_weight"] == string.Empty || (string)postageDetail["additional_fee"] == string.Empty)
                {
                    Alert("不能跳行或者空格填写！");
                    return;
                }
                // For every row except the last, the end must be positive and, from the second row
                // on, greater than the previous row's end.
                if (i != detailList.Count - 1)
                {
                    //重量结束范围
                    if (postageDetail["weight_end"].ToDecimal(0) <= 0)
                    {
                        Alert("重量结束范围不能为0或空!");
                        return;
                    }

                    if (i != 0)
                    {
                        //除最后一行（重量结束区间为0），其余行重量结束区间必须大于上一行重量结束区间
                        if (postageDetail["weight_end"].ToDecimal(0).CompareTo(detailList[i - 1]["weight_end"].ToDecimal(0)) <= 0)
                        {
                            Alert("除最后一条，重量结束范围必须大于上一条!");
                            return;
                        }
                    }

                }
                else if (postageDetail["weight_end"].ToDecimal(0) != 0)
                {
                    Alert("最后一条-重量结束范围必须为0!");
                    return;
                }
            }

            // An existing record only needs its path, while a new record also carries target_id
            // and level.
            if (args != null && args.RecId > 0)
            {
                formData["path"] = args.Path;

            }
            else
            {
                formData["target_id"] = args.TargetId;
                formData["level"] = args.Level;
                formData["path"] = args.Path;
            }
            formData["postage_id"] = args.RecId;
            try
            {
                DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.update", formData, detailList, args.isDefault);
                Alert("保存成功！");
                EndDialog(1);
            }
            catch (DbException exp)
            {
                ShowException(exp);
            }
        }
    }
}
