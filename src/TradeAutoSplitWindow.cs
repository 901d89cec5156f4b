/*
 * Collects a list of goods rows (spec, quantity, remark) for the selected trades and submits it as
 * a split request. Submission goes to autoSplit, or to gxTradeSplit when isGX is set. Rows come
 * from the goods picker, a suite's detail rows, the goods shared by all selected trades, or a
 * saved strategy. Every source passes through AddTradeGoods, which adds quantities when a spec is
 * already listed. Strategies store the goods list plus a JSON object of split settings, which
 * OnSelectChangeStrategy restores before re-adding the goods. Errors returned by autoSplit are
 * handed back to the caller through args.ErrorList.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

#endregion

namespace LorreZo.Control
{
    /// <summary>
    /// Filled by the caller before the window opens; ErrorList is the one field written back by the
    /// window.
    /// </summary>
    internal class TradeAutoSplitParams
    {
        /// <summary>
        ///     要进行拆分的订单
        /// </summary>
        public List<int> TradeIds;

        /// <summary>
        ///     有些订单状态是不允许的
        /// </summary>
        public int TradeStatusToHandle;

        /// <summary>
        ///     有订单强制审核、黑名单订单时需要输入操作密码
        /// </summary>
        public string BatchForcePwd;

        /// <summary>
        /// Assigned only in the non-distribution path of OnSave, and only when autoSplit returns a
        /// non-empty list; otherwise it keeps whatever the caller put there.
        /// </summary>
        public IList ErrorList; // 发生失败的记录

        /// <summary>
        /// When true, OnLoad hides the split text, flag and reason controls, and OnSave sends the
        /// request to gxTradeSplit without the flag or the reason.
        /// </summary>
        public bool isGX = false; //是否是分销订单
    }

    [Window(View = "sales/trade_check/trade_auto_split.html", Title = "单品自定义拆分", Style = Style.WS_DLGFRAME | Style.WS_THICKFRAME | Style.WS_MAXIMIZEBOX, Width = 1100, Height = 500)]
    internal class TradeAutoSplitWindow : BaseWindow<TradeAutoSplitParams>
    {
        private ErrorListWindow errorWin;

        /// <summary>
        ///     打开窗口时加载订单数据
        /// </summary>
        protected override void OnLoad()
        {
            // Only alerts; OnLoad returns without closing the dialog, so later handlers that read
            // TradeIds can still run.
            if (args.TradeIds == null || args.TradeIds.Count == 0)
            {
                Alert("未选择要自定义拆分的订单");
                return;
            }
            if (args.isGX)
            {
                // These three controls are not sent by the distribution path in OnSave, so they
                // are hidden for it.
                Q("#split_text").SetStyleAttr("display", "none");
                Q("#trade_flag").SetStyleAttr("display", "none");
                Q("#split_reason").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        ///     关闭弹出窗口
        /// </summary>
        protected override void OnUnload()
        {
            if (errorWin != null)
                errorWin.EndDialog(IDOK);
        }

        /// <summary>
        ///     添加货品
        /// </summary>
        [Click("#btn_add_spec")]
        private void OnClickAddSpec()
        {
            // With Multiple and WithNumber set, SpecIds and Numbers are read as parallel lists, so
            // index i of each describes the same pick.
            var para = new GoodsSpecSelectParams {Multiple = true, WithNumber = true};
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, para) == IDOK)
                for (int i = 0; i < para.SpecIds.Count; i++)
                {
                    // A spec picked that is already in the list has its quantity added rather than
                    // getting a second row.
                    AddTradeGoods(para.SpecIds[i], para.Numbers[i]);
                }
        }

        /// <summary>
        ///     添加组合装
        /// </summary>
        [Click("#btn_add_suite")]
        private void OnClickAddSuite()
        {
            var para = new GoodsSuiteSelectParams {Multiple = false};
            if (DoModal<GoodsSuiteSelectWindow, GoodsSuiteSelectParams>(null, para) == IDOK)
            {
                // The single chosen suite is expanded into its component specs; for a suite
                // holding 2 of A and 1 of B, A gains 2 and B gains 1.
                var rs = DB.Rows("goods.Suite.getDetail", para.SuiteInfo.SuiteId);
                foreach (Row row in rs)
                {
                    AddTradeGoods((int) row["spec_id"], row["num"].ToDecimal());
                }
            }
        }

        /// <summary>
        ///     添加多笔订单的公共货品
        /// </summary>
        [Click("#btn_add_common_spec")]
        private void OnClickAddCommonSpec()
        {
            if (args.TradeIds.Count < 1)
            {
                Alert("请选择订单");
                return;
            }
            // The ids returned are the specs found in every selected trade; each is added with
            // quantity 1, so a spec already listed with 2 becomes 3.
            var commonSpecIds = DB.Call("sales.TradeEdit.getTradeCommonSpec", args.TradeIds) as IList;
            if (commonSpecIds.Count == 0)
            {
                Alert("没有公共货品");
                return;
            }
            for (int i = 0; i < commonSpecIds.Count; i++)
            {
                AddTradeGoods((int) commonSpecIds[i], 1);
            }
        }

        /// <summary>
        ///     删除已选择的商品.
        /// </summary>
        [Click("#btn_del")]
        [DblClickTR("#goods_list")]
        private void OnDelSpec(Element e)
        {
            if (!Confirm("删除所选货品?"))
                return;
            // Deletes the rows in checked state, not the element passed in, so a double-click
            // removes whatever rows are currently checked.
            Q("#goods_list").A(":root>tr:checked").ForEach(o => o.Destroy(true, true));
        }

        /// <summary>
        ///     根据拆分方式切换显示内容
        /// </summary>
        [SelectChanged("#split_type")]
        private void OnSelectChanged(Element e)
        {
            // Type 1 hides the split mode and every quantity field and shows the relation
            // selector; type 2 does the reverse. Any other value leaves the display unchanged.
            switch ((int) Q("#split_type").GetValue())
            {
                case 1: //复制拆分
                    Q("#split_mode").SetStyleAttr("display", "none");
                    Q("#split_relation").SetStyleAttr("display", "block");
                    Q(".temp_tr").SetStyleAttr("display", "none");
                    ForEach(f => { f.SetStyleAttr("display", "none"); }, "[field=num]");
                    break;
                case 2: //规则拆分
                    Q("#split_mode").SetStyleAttr("display", "block");
                    Q("#split_relation").SetStyleAttr("display", "none");
                    ForEach(f => { f.SetStyleAttr("display", "block"); }, "[field=num]");
                    Q(".temp_tr").SetStyleAttr("display", "block");
                    break;
            }
        }

        [Click("#add_flag")]
        private void OnClickAddflag()
        {
            // Refreshing the flag selector after the dialog lets flags created there be chosen at
            // once.
            DoModal<FlagWindow, COMMON_FLAG>(null, COMMON_FLAG.SALES_TRADE); //订单旗帜
            Q("#trade_flag").DbRefresh();
        }

        /// <summary>
        ///     确认
        /// </summary>
        [Click("#btn_ok")]
        private void OnSave()
        {
            // Header and filter rows are skipped. The quantity is read even when the quantity
            // fields are hidden in copy mode.
            var goodsList = new List<object>();
            Q("#goods_list").ForEach(element =>
            {
                var data = new Dictionary<string, object>();
                data["target_id"] = element.RecId();
                data["target_type"] = 1;
                data["num"] = element.Field("num").DecimalValue;
                data["remark"] = element.Field("remark").Value;
                goodsList.Add(data);
            }, "tr:not(.header):not(.lv_filter)");

            int goodsCount = goodsList.Count;
            if (goodsCount == 0)
            {
                Alert("请选择要拆分货品");
                return;
            }

            int splitType = Q("#split_type").IntegerValue;
            int splitRelation = Q("#split_relation").IntegerValue;
            int splitMode = Q("#split_mode").IntegerValue;
            int splitFlag = Q("#trade_flag").IntegerValue;
            string remark = Q("#split_reason").GetValue().ToString();
            // The distribution path sends the goods, type, relation and mode inside the async
            // parameter set for its menu entry, and does not inspect the call's return value.
            if (args.isGX)
            {
                var asyncOperateParams = TradeEditableWindow.getAsyncOperateParams("mnu_split_gx_trade_by_spec");
                asyncOperateParams.Add("goods_list", goodsList);
                asyncOperateParams.Add("split_type", splitType);
                asyncOperateParams.Add("split_relation", splitRelation); // 单品拆分,分销平台单号关
                asyncOperateParams.Add("split_mode", splitMode);
                DB.Call("fenxiao.sales.TradeGxEdit.gxTradeSplit", args.TradeIds, asyncOperateParams);
            }
            else
            {
                // The trade flag and the reason text are sent only on this path.
                var callback = (IList) DB.Call("sales.TradeEdit.autoSplit", args.TradeIds,
                    goodsList, splitType, splitRelation, splitMode, splitFlag, remark);
                if (callback != null && callback.Count > 0)
                {
                    args.ErrorList = callback;
                }
            }
            // The dialog closes with IDOK even when errors were returned; the caller finds them in
            // args.ErrorList.
            EndDialog(IDOK);
        }

        /// <summary>
        ///     添加拆分货品,如果存在则选择数量相加
        /// </summary>
        /// <param name="specId">货品Id</param>
        /// <param name="selNum">货品数量</param>
        private void AddTradeGoods(int specId, decimal selNum)
        {
            // Rows are found by rec_id, which Bind sets to spec_id below. For example, if spec 7
            // is listed with 2 and 3 more are added, it becomes 5 after ToGoodsNum and the row is
            // marked checked.
            var existedStarred = Q(string.Format("#goods_list > tr[rec_id={0}]", specId));
            if (existedStarred != null)
            {
                decimal orginalNum = existedStarred.Field("num").DecimalValue;
                existedStarred.Field("num").SetValue(ModelUtils.ToGoodsNum(orginalNum + selNum));
                existedStarred.SetState(ElementState.STATE_CHECKED);
            }
            else
            {
                // A new row is a clone of the hidden template row. It is bound with spec_id as its
                // key, so the lookup above finds it next time.
                var tr = Q("table.temp > tr").Clone().AppendTo(Q("#goods_list"));
                var row = DB.Row("goods.GoodsSpec.get", specId);
                row["num"] = ModelUtils.ToGoodsNum(selNum);
                row["remark"] = string.Empty;
                tr.Bind(row, "spec_id");
            }
        }

        /// <summary>
        ///     保存货品拆分策略
        /// </summary>
        [Click("#btn_save_strategy")]
        private void OnBtnSaveStrategy()
        {
            // Same collection as in OnSave, except the key is spec_id and no target_type is
            // stored; OnSelectChangeStrategy reads spec_id and num back.
            var goodsList = new List<object>();

            Q("#goods_list").ForEach(element =>
            {
                var data = new Dictionary<string, object>();
                data["spec_id"] = element.RecId();
                data["num"] = element.Field("num").DecimalValue;
                data["remark"] = element.Field("remark").Value;
                goodsList.Add(data);
            }, "tr:not(.header):not(.lv_filter)");
            int goodsCount = goodsList.Count;
            if (goodsCount == 0)
            {
                Alert("请选择货品");
                return;
            }

            // 准备数据
            var edtStrategyName = new TextInput {Title = "拆分策略名称", AllowEmpty = false, MaxLength = 40};
            // Cancelling the name prompt saves nothing.
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] {edtStrategyName}) != IDOK) return;
            var para = new Dictionary<String, Object>();
            para.Add("strategy_name", edtStrategyName.Value); //拆分策略名称
            // The raw control values are stored under the same keys that OnSelectChangeStrategy
            // reads back.
            string json = JSON.Stringify(new Dictionary<string, object>
            {
                {"split_type", Q("#split_type").GetValue()}, //拆分类型
                {"split_relation", Q("#split_relation").GetValue()}, //平台单号构成方式
                {"split_mode", Q("#split_mode").GetValue()}, //拆分方式
                {"split_reason", Q("#split_reason").GetValue()}, //拆分原因
                {"split_flag", Q("#trade_flag").GetValue()} //单据旗帜
            });
            para.Add("json", json);
            para.Add("sub_type", 1);//拆分单品策略
            para.Add("priority", 0); //默认拆分策略
            DB.Call("sales.TradeEdit.insertCustomSplitSTrategy", goodsList, para);
            Alert("保存成功");
            // Reloads the strategy selector so the new strategy can be picked.
            Q("#strategy_list").DbRefresh(); //重新加载下拉选择列表框
        }

        /// <summary>
        ///     选择对应拆分策略，在货品列表中添加对应关系
        /// </summary>
        [SelectChanged("#strategy_list")]
        private void OnSelectChangeStrategy(Element e)
        {
            // Clearing first makes a chosen strategy replace the current list instead of merging
            // into it; choosing 0 leaves the list empty.
            Q("#goods_list").ListViewClear();
            int strategyId = e.IntegerValue;
            if (strategyId == 0)
            {
                return;
            }
            var row = DB.Row("sales.TradeEdit.getCustomStrategy", strategyId);
            string json = (string) row["json"];
            // With no stored settings, both the settings and the goods list stay as they are after
            // clearing.
            if (json == string.Empty)
            {
                return;
            }
            var keyVals = (IDictionary<string, object>) JSON.Decode(json);
            // Missing keys fall back to 1, or to 0 for the flag.
            var value = keyVals.GetValue("split_type", 1);
            Q("#split_type").SetValue(value);
            // Run after restoring the type so field visibility matches it; the handler reads
            // #split_type rather than its argument.
            OnSelectChanged(e);
            Q("#split_relation").SetValue(keyVals.GetValue("split_relation", 1));
            Q("#split_mode").SetValue(keyVals.GetValue("split_mode", 1));
            Q("#split_reason").SetValue(keyVals.GetValue("split_reason", 1));
            Q("#trade_flag").SetValue(keyVals.GetValue("split_flag", 0));
            var goodsInfo = (string) row.GetValue("goods_list", string.Empty);
            // The goods JSON is a list of objects holding spec_id and num. Each goes through
            // AddTradeGoods, so a spec listed twice in a strategy ends up as one summed row.
            var list = (List<Object>) JSON.Decode(goodsInfo);
            foreach (object o in list)
            {
                var data = (OrderedDictionary<string, Object>) o;
                AddTradeGoods(data["spec_id"].ToInteger(), data["num"].ToDecimal());
            }
        }

        /// <summary>
        ///     设置删除拆分策略按钮的单击事件
        /// </summary>
        [MouseEvent("#strategy_list popup option", (uint)MouseEvents.DOWN)]
        private void OnDelStrategy(Element e, MouseArguments evt)
        {
            // Only a press on the option's icon deletes; any other press on the option is ignored
            // here.
            if (!evt.IsOnIcon)
                return;
            var tmp = e;
            // The option's value attribute holds the strategy id, and 0 means no strategy.
            int strategyId = tmp.AttrInt("value", 0);
            object strategyName = tmp.GetValue();
            if (strategyId == 0)
                return;
            if (!Confirm("确认删除 " + strategyName + " ?"))
                return;
            DB.Call("sales.TradeEdit.delSalesCustomStrategy", strategyId);
            // After the backend delete, the option is removed, the goods list is emptied and the
            // selector is reset to no strategy.
            tmp.Destroy(true, true);
            Q("#goods_list").ListViewClear(); //清空货品列表
            Alert("删除成功!");
            Q("#strategy_list").SetValue(0);
        }
    }
}
