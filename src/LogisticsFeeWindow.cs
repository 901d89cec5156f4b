/*
 * Edits one logistics fee rule in a dialog and saves it through a single database call. OnLoad
 * fills the form from a stored rule when a record id is given. A rule is priced either per package
 * or by a table of weight brackets; each bracket row is a clone of a hidden template row. The add,
 * delete and weight-end handlers keep each row's start weight equal to the previous row's end
 * weight. OnSave checks the brackets, adds the caller's level, target and path, and sends the
 * header fields and bracket rows together as an insert or update.
 */
using CommonUtil;
using Htmlayout;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;

namespace LorreZo.Control
{
    /// <summary>
    /// Arguments passed in by the caller. RecId picks a stored rule to load and later update.
    /// TargetId, Level and Path are copied into the saved record. isQuote makes a loaded rule the
    /// starting point for a new one.
    /// </summary>
    class LogisticsFeeParams
    {
        public int RecId;
        public string Path;
        public int TargetId;
        public int Level;

        public bool isQuote;
    }

    [Window(View = "setting/logistics/logistics_postage.html", Title = "物流资费", Style = Style.WS_CAPTION | Style.WS_DLGFRAME | Style.WS_SYSMENU, Width = 800, Height = 600)]
    class LogisticsFeeWindow : BaseWindow<LogisticsFeeParams>
    {
        public LogisticsFeeWindow()
        {            
        }

        protected override void OnLoad()
        {
            // The postage method selector is disabled on every open, whatever the stored rule
            // holds.
            this.Field("postage_method").SetState(ElementState.STATE_DISABLED, 0);
            if (args != null && args.RecId > 0)
            {
                // For an existing rule the logistics company is locked, so an update cannot move
                // the rule to another company.
                this.Field("logistics_id").SetState(ElementState.STATE_DISABLED, 0);
                var Dict = DB.Call("setting.strategy.LogisticsFee.get", args.RecId) as IDictionary<string, object>;
                if (Dict.Count > 0)
                {
                    string[] info = new string[] { "postage_method", "logistics_id", "package_price","except_words_weight","trunc_mode" };
                    Q("#logistics_info").Bind(Dict, info);
                    // Each stored bracket becomes one cloned row appended to #logistics_fee, after
                    // the container is emptied.
                    var fee = (List<object>)Dict["weight_detail"];
                    var target = Q("#logistics_fee");
                    target.Clear();
                    if (fee.Count>0)
                    {                        
                        string[] keys = new string[] { "weight_begin", "weight_end", "first_weight", "first_fee", "additional_weight", "additional_fee" };
                        foreach (IDictionary<string, object> row in fee)
                        {
                            var one = Q("#postage_temp > div");
                            var newOne = one.Clone();
                            target.Append(newOne);                            
                            newOne.Bind(row, keys);
                        }
                    }
                    else {
                        // A stored rule with no weight brackets is a per-package rule, so the
                        // package price box is shown instead.
                        Q("#package_price").SetStyleAttr("display","block");                                              
                    }
                }             
            }
            // For a quoted copy, RecId is reset after the fields are loaded, so OnSave passes 0
            // and the copy is saved as a new record rather than overwriting the source.
            if (args.isQuote)
            {
                args.RecId = 0;
            }
            //设置物流费的默认值
            Q("[field='weight_begin']").SetValue(0);
        }

        //添加费用项
        [Click("#btn_add")]
        private void OnAdd()
        {
            // The new row is cloned from the hidden template under #postage_temp and appended
            // after the last row.
            var one = Q("#postage_temp > div");
            var newOne = one.Clone();
            Q("#logistics_fee").Append(newOne);
            var pre = newOne.Prev();//前一个节点
            if (pre == null)
            {
                return;//从0开始则不进行数值的设置
            }
            // This keeps brackets contiguous: if the previous row ends at 5, the new row starts at
            // 5.
            var preWeightEnd = pre.Field("weight_end").GetValue();
            newOne.Field("weight_begin").SetValue(preWeightEnd);
        }

        //重量到什么结束会动态改变之后的开始值
        [EditValueChanged("[field='weight_end']")]
        private void ChangeNextWeightBegin(Element e)
        {
            // Only the immediate next row is updated. Rows further down keep their start values
            // until their own predecessor changes.
            var weightEnd = e.GetValue();
            var oneTr = e.SelectParent("#oneTr", 0);
            if (oneTr.Next() == null)
            {
                return;
            }
            var nextTr = oneTr.Next();
            nextTr.Field("weight_begin").SetValue(weightEnd);
        }
        //删除
        [Click("#btn_delete")]
        private void OnDelete(Element e)
        {
            var oneTr = e.SelectParent("#oneTr", 0);
            // The first row is the bracket that starts at 0, so it cannot be deleted.
            if (oneTr.Prev() == null)
            {
                Alert("重量区间为0开始的，不可删除！", false, "示例管理系统");
                return;
            }
            // This closes the gap left by the removed row. For rows 0–2, 2–5 and 5–0, deleting the
            // middle row makes the last row start at 2.
            var prev = oneTr.Prev().Field("weight_end").GetValue();
            if (oneTr.Next() != null)
            {
                oneTr.Next().Field("weight_begin").SetValue(prev);
            }
            // A row that already has a record id is kept and only flagged with a deleted
            // attribute. A row that was never saved is removed outright.
            if (oneTr.RecId() != 0)
            {
                oneTr.SetAttr("deleted", string.Empty).SetState(0, ElementState.STATE_CHECKED);
            }
            else
            {
                oneTr.Destroy();
            }
        }

        //物流费的计算方式选择事件
        [SelectChanged("[field='postage_method']")]
        private void OnSelectChange()
        {
            // Method 0 is weight-bracket pricing: it hides the package price and lifts the
            // disabled state from the bracket table. Any other value shows the price and disables
            // the table.
            var postageMethod = Q("[field='postage_method']").IntegerValue;
            if (postageMethod == 0)
            {
                Q("#package_price").SetStyleAttr("display", "none");
                Q("#logistics_fee").SetState(0, ElementState.STATE_DISABLED);
            }
            else
            {
                Q("#package_price").SetStyleAttr("display", "block");
                Q("#logistics_fee").SetState(ElementState.STATE_DISABLED, 0);
            }
        }

        //保存物流费用规则
        [Click("#btn_save")]
        private void OnSave()
        {
            // An edit with the invalid attribute anywhere in the form blocks the save.
            if (Q("edit[invalid]") != null)
            {
                Alert("请输入有效数据", false, "示例管理系统");
                return;
            }
            int logistics_id = Q("[field='logistics_id']").GetValue().ToInteger();
            if (logistics_id <= 0)
            {
                Alert("请选择物流公司", false, "示例管理系统");
                return;
            }
            if (Q("edit[invalid]") != null)
            {
                Alert("请输入有效数据", false, "示例管理系统");
                return;
            }
            var info = Q("#logistics_info").Inputs();
            var logistics_fee_data = new List<Dictionary<string, object>>();
            // For per-package pricing the price must parse to a positive amount. In both branches
            // postage_method is sent under the key type.
            if ((int)info["postage_method"] == 1)
            {
                if ((string)info["package_price"] == string.Empty || ((string)info["package_price"]).ToDecimal(0)<= 0)
                {
                    Alert("请输入正确的每个包裹价格", false, "示例管理系统");
                    return;
                }
                info.Remove("postage_method");
                info.Add("type", 1);
            }
            else {
                info.Remove("postage_method");
                info.Add("type", 0);
                // Every row under #logistics_fee, in screen order, becomes one dictionary of its
                // inputs.
                Q("#logistics_fee").A("#logistics_fee>div").ForEach((e) =>
                {
                    logistics_fee_data.Add(e.Inputs());//获取物流费
                });
                for (int i = 0; i < logistics_fee_data.Count; i++)
                {
                    var row = logistics_fee_data[i];
                    //校验
                    if ((string)row["weight_begin"] == string.Empty || (string)row["weight_end"] == string.Empty || (string)row["first_weight"] == string.Empty
                            || (string)row["first_fee"] == string.Empty || (string)row["additional_weight"] == string.Empty || (string)row["additional_fee"] == string.Empty)
                    {
                        Alert("不能跳行或者空格填写！", false, "示例管理系统");
                        return;
                    }
                    // Every row except the last needs an end above 0 and above the previous row's
                    // end. The last row must end at 0, which leaves it open-ended. Ends of 1, 3, 0
                    // pass; ends of 1, 1, 0 stop at the second row.
                    if (i != logistics_fee_data.Count - 1)
                    {
                        if (((string)row["weight_end"]).ToDecimal(0) <= 0)
                        {
                            Alert("重量结束范围不能为0或空!", false, "示例管理系统");
                            return;
                        }
                        //判断重量结束范围
                        if (i != 0)
                        {
                            if (((string)row["weight_end"]).ToDecimal(0) <= ((string)logistics_fee_data[i - 1]["weight_end"]).ToDecimal(0))
                            {
                                Alert("除最后一条，重量结束范围必须大于上一条!", false, "示例管理系统");
                                return;
                            }
                        }
                    }
                    else if (((string)row["weight_end"]).ToDecimal(0) != 0)
                    {
                        Alert("最后一条-重量结束范围必须为0!", false, "示例管理系统");
                        return;
                    }
                }
            }
            // recId stays 0 for a new rule or a quoted copy, which the save call receives as both
            // its first argument and postage_id.
            int recId = 0;
            if (args != null && args.RecId > 0)
            {
                recId = args.RecId;
            }
            info["level"] = args.Level;
            info["target_id"] = args.TargetId;
            info["postage_id"] = recId;            
            // The path extends the caller's path with the chosen company; a Path of "a" and
            // logistics id 5 gives "a,#5".
            info["path"] = args.Path + ",#" + info["logistics_id"];
            try
            {
                // The dialog closes with result 1 only after a successful save. On a DbException
                // it stays open and shows the error.
                recId = (int)DB.Call("setting.strategy.LogisticsFee.insertOrUpdate", recId, info, logistics_fee_data);
                Alert("保存成功！", false, "示例管理系统");
                EndDialog(1);
            }
            catch (DbException x)
            {
                ShowException(x);
            }
        }
    }
}
