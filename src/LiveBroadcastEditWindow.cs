/*
 * Edits, creates or copies one live broadcast session in a popup dialog. The caller passes
 * LiveBroadcastParams. A positive studioId loads an existing record into the form's [qp] fields
 * and its goods table, and isCopy decides which of the two shop fields is shown and what studio_id
 * is saved. Three panels hold the goods choice: normal specs or suites, platform (API) goods
 * filtered by shop, or a name keyword. The is_specify_goods switch and the select_goods_type radio
 * widgets decide which panels are visible. On save the form fields and the goods table row ids are
 * sent to insertOrUpdate, and the dialog closes only if that call succeeds.
 */
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo;
using LorreZo.Model;
using CommonUtil;

namespace LorreZo.Control
{
    /// <summary>
    /// Dialog arguments: studioId above zero loads that session; zero means a new one. isCopy loads
    /// the session's data but saves with studio_id 0.
    /// </summary>
    class LiveBroadcastParams
    {
        public int studioId;
        public bool isCopy = false;
    }

    [WindowAttribute(View = "setting/strategy/anchor_performance/live_broadcast_detail.html", Style = Style.WS_POPUPWINDOW | Style.WS_VISIBLE, Title = "直播场次设置", Width = 900, Height = 600)]
    class LiveBroadcastEditWindow : BaseWindow<LiveBroadcastParams>
    {
        /// <summary>
        /// The form whose [qp] elements map one-to-one to the session's column names, both when
        /// loading and when saving.
        /// </summary>
        Element selector;
        /// <summary>
        /// The goods table; its row ids become specify_goods_collection when saving.
        /// </summary>
        Element tableSelector;
        protected override void OnLoad()
        {
            selector = Q("#live_broadcast_info");
            tableSelector = Q("#goods_spec_list");

            // Registers on the table the same single-spec query that AddGoodsSpecToList binds each
            // new row with.
            tableSelector.Xcall("attach", "setting.strategy.LiveBroadcast.queryGoodsSpecById");
            int selectGoodsType = 0;
            if (args.studioId > 0)
            {
                // Editing shows shop_id2 in place of shop_id; the isCopy block below swaps them
                // back.
                Q("#shop_id").SetAttr("hidden");
                Q("#shop_id2").RemoveAttr("hidden");
                IDictionary<string, object> map = (IDictionary<string, object>)DB.Call("setting.strategy.LiveBroadcast.getDetail", args.studioId);
                // Writes each detail key into the [qp] field of the same name; keys with no
                // matching field are skipped.
                map.Keys.ForEach(delegate (string o)
                {
                    if (selector.Exists(string.Format("[qp={0}]", o)))
                    {
                        selector.Q(string.Format("[qp={0}]", o)).SetValue(map[o.ToString()]);
                        // The shop value is also written to whichever shop field is visible:
                        // shop_id when copying, shop_id2 when editing.
                        if ("shop_id".Equals(o))
                        {
                            if (args.isCopy == true)
                            {
                                selector.Q("[qp=shop_id]").SetValue(map[o.ToString()]);
                            }
                            else
                            {
                                selector.Q("[qp=shop_id2]").SetValue(map[o.ToString()]);
                            }

                        }
                    }
                });
                // Goods rows load only when is_specify_goods is true and the stored collection is
                // not empty. For example "12,15" becomes ["12","15"], which is the comma format
                // that OnBtnSave writes.
                if (map.ContainsKey("is_specify_goods") && map.ContainsKey("specify_goods_collection")
                    && (map.GetValue("is_specify_goods", 0)).ToBool() == true && (map.ContainsKey("specify_goods_collection")
                    && !string.Empty.Equals(map["specify_goods_collection"].ToString())))
                {
                    List<string> specNos = new List<string>(map["specify_goods_collection"].ToString().Split(','));
                    tableSelector.DbBind("setting.strategy.LiveBroadcast.queryGoodsSpecByIds", specNos);
                }

                // Defaults to 0 when the key is missing, so the first goods type widget gets
                // checked.
                selectGoodsType = (map.GetValue("select_goods_type", 0)).ToInteger();
            }
            else
            {
                // A new session starts with the strategy of whatever anchor is already selected.
                this.onAnchorChange(this.Q("#live_broadcast_info [qp=anchor_id]"));
            }
            if (args.isCopy == true)
            {


                Q("#shop_id2").SetAttr("hidden");
                Q("#shop_id").RemoveAttr("hidden");
            }

            //设置商品类型，编辑对话框打开时针对类型加载数据
            Element type = Q(string.Format("#select_goods_type > widget[value={0}]", selectGoodsType));
            // Checks the widget matching the stored type before the visibility handlers run, so
            // they read the right state.
            type.SetState(ElementState.STATE_CHECKED, 0);
            // Order matters: the specify switch first shows or hides the whole goods area, then
            // changeSelectType shows the panel for the checked type.
            OnChangeSpecGoods(Q("#is_specify_goods"));
            this.changeSelectType(type);

        }

        protected override void OnUnload()
        {
            EndDialog(1);
        }
        /// <summary>
        /// Copies the chosen anchor's strategy_id into the strategy field. It falls back to 0 when
        /// no anchor is chosen, the anchor row is missing, or the row has no strategy_id.
        /// </summary>
        [SelectChanged("#live_broadcast_info [qp=anchor_id]")]
        void onAnchorChange(Element e)
        {

            Element anchorStrategyElement = this.Q("#live_broadcast_info [qp=strategy_id]");
            if (null == e || e.IntegerValue <= 0)
            {
                anchorStrategyElement.SetValue(0);
                return;
            }
            Row anchorInfo = DB.Row("setting.strategy.anchor.Anchor.queryOne", e.IntegerValue);
            anchorStrategyElement.SetValue(null == anchorInfo || !anchorInfo.ContainsKey("strategy_id") ? "0" : anchorInfo["strategy_id"].ToString());
        }
        #region 删除商品
        /// <summary>
        /// Removes every selected row from the goods table, so those ids are left out when
        /// OnBtnSave reads the table's row ids.
        /// </summary>
        [Click("#btn_delete")]
        void OnBtnDelete(Element e)
        {
            List<Element> trs =  tableSelector.SelectedRows();
            trs.ForEach(delegate (Element o) {
                o.Destroy();
            });
        }
        #endregion
        #region 切换是否是指定商品
        /// <summary>
        /// Turning the switch off hides all four goods sections and resets the type radio to value
        /// 0 by checking widget 0 and unchecking widget 2. Turning it on only unhides them.
        /// </summary>
        [SelectChanged("#is_specify_goods")]
        void OnChangeSpecGoods(Element e)
        {
            if (e.Value.ToBool() == false )
            {
                Q("#select_goods_type").SetAttr("hidden2");
                Q("#normat_spec_setting").SetAttr("hidden2");
                Q("#div_spec").SetAttr("hidden2");
                Q("#api_goods_name_key").SetAttr("hidden2");



                Q("#select_goods_type > widget[value=0]").SetState(ElementState.STATE_CHECKED, 0);
                Q("#select_goods_type > widget[value=2]").SetState(0, ElementState.STATE_CHECKED);


            }
            else
            {
                Q("#select_goods_type").RemoveAttr("hidden2");
                Q("#normat_spec_setting").RemoveAttr("hidden2");
                Q("#div_spec").RemoveAttr("hidden2");
                Q("#api_goods_name_key").RemoveAttr("hidden2");


            }
        }
        #endregion

        #region 双击从列表删除
        /// <summary>
        /// Double-clicking a row deletes the selected rows through the same handler as the delete
        /// button.
        /// </summary>
        [DblClickTR("#goods_spec_list")]
        void OnDbClickApiTable(Element e)
        {
            OnBtnDelete(e);
        }
        #endregion
        #region 保存场次信息
        [Click("#btn_save")]
        void OnBtnSave()
        {
            // Every [qp] field in the form becomes a key in the parameter map.
            var paras = this.ToQueryParam("#live_broadcast_info", "[qp]");
            List<int> recIds = tableSelector.AllRowsId(); //唯一键的列表
            // Row ids [3,7] are joined as "3,7". An empty table gives an empty string.
            paras["specify_goods_collection"] = (String.Join(",", recIds));
            // studio_id is 0 for new sessions and for copies; only a plain edit sends the loaded
            // id.
            paras["studio_id"] = args.isCopy ? 0 : args.studioId;
            // On a plain edit the shop comes from shop_id2. A missing or zero value raises an
            // AlertException and nothing is saved.
            if (args.studioId > 0 && !args.isCopy)
            {
                if (paras != null && paras.GetValue("shop_id2", 0).ToInteger() > 0)
                {
                    paras["shop_id"] = paras["shop_id2"];
                }
                else
                {
                    throw new AlertException("直播店铺未选择");
                }
            }
            // The Value attribute of the checked type widget, converted to an integer.
            paras["select_goods_type"] = Q("#select_goods_type widget:checked").Attr("Value").ToInteger();
            if (paras.ContainsKey("is_specify_goods") && paras["is_specify_goods"].ToInteger() != 1)//非指定商品
            {
                paras["is_specify_goods"] = 0;
                paras["common_goods_setting"] = 1;//默认非指定商品用普通规格商品
            }
            // Only a DbException is caught; it is shown with the duplicate-name message and the
            // dialog stays open. Any other exception propagates.
            try
            {
                DB.Call("setting.strategy.LiveBroadcast.insertOrUpdate", paras);
                Alert("保存成功");
                EndDialog(1);
            }
            catch (DbException e)
            {
                ShowException(e, "同一个店铺和主播的场次名称已经存在！");
            }
        }
        #endregion

        #region 添加普通规格商品、套件
        /// <summary>
        /// Both buttons share this handler. The clicked button's id picks type 1 for suites and 0
        /// for specs, and every id the picker returns on IDOK goes into the table.
        /// </summary>
        [Click("#btn_add_goods_spec,#btn_add_goods_suite")]
        void AddGoodsSpec(Element e)
        {
            if (null == e)
            {
                return;
            }
            string elId = e.Attr("id");
            bool IsSuite = "btn_add_goods_suite".Equals(elId);
            var args = new StudioGoodsSpecSelectParam
            {
                SpecIds = new List<string>(),
                type = IsSuite ? 1 : 0
            };
            if (DoModal<StudioGoodsSpecSelectWindow, StudioGoodsSpecSelectParam>(null, args) == IDOK && args.SpecIds.Count > 0)
            {
                args.SpecIds.ForEach(delegate (string o)
                {
                    AddGoodsSpecToList(o);
                });
            }

        }

        /// <summary>
        /// Ids already in a non-deleted row are skipped. Otherwise the template row is cloned,
        /// bound with the spec query and tagged with data-spec_id so later duplicate checks find
        /// it.
        /// </summary>
        void AddGoodsSpecToList(string SpecId)
        {
            Element existedElement = Q(string.Format("#goods_spec_list > tr:not([deleted])[data-spec_id={0}]", SpecId));
            if (existedElement == null)
            {
                Element newLine = Q("#goods_spec_new > tr").Clone();
                newLine.AppendTo(tableSelector).Bind("setting.strategy.LiveBroadcast.queryGoodsSpecById", SpecId).SetAttr("data-spec_id", SpecId);
            }
        }
        #endregion
        #region 添加API关联商品
        /// <summary>
        /// Requires a nonzero shop id, read from the shop_id field, before the picker opens. The
        /// picker receives that shop id, and its returned ids are added one by one.
        /// </summary>
        [Click("#btn_add_api_goods_spec")]
        void AddApiGoodsSpec(Element e)
        {
            if (null == e)
            {
                return;
            }
            string elId = e.Attr("id");

            object shopIdObjct = Q("#shop_id [qp]").Value;
            if (shopIdObjct == null || (shopIdObjct.ToInteger() == 0)) {
                Alert("请先选择一个直播店铺");
                return;
            }
            var args = new StudioApiGoodsSpecSelectParam
            {
                ApiSpecIds = new List<string>(),
                shopId = shopIdObjct.ToInteger()
            };
            if (DoModal<StudioApiGoodsSpecSelectWindow, StudioApiGoodsSpecSelectParam>(null, args) == IDOK && args.ApiSpecIds.Count > 0)
            {
                args.ApiSpecIds.ForEach(delegate (string o)
                {
                    AddApiGoodsSpecToList(o);
                });
            }

        }

        /// <summary>
        /// Skips ids that already have a non-deleted row in the API table. Otherwise it clones the
        /// API template row, binds it with the API spec query and stores the id as rec_id.
        /// </summary>
        void AddApiGoodsSpecToList(string RecId)
        {
            Element existedElement = Q(string.Format("#api_goods_spec_list > tr:not([deleted])[data-rec_id={0}]", RecId));
            if (existedElement == null)
            {
                Element newLine = Q("#api_goods_spec_new > tr").Clone();
                newLine.AppendTo(Q("#api_goods_spec_list")).Bind("setting.strategy.LiveBroadcast.queryApiGoodsSpecById",RecId).SetData("rec_id",RecId);
            }
        }
        #endregion
        /// <summary>
        /// If the API table holds any non-header rows, declining the prompt keeps them. Accepting
        /// it, or an empty table, clears the list.
        /// </summary>
        [SelectChanged("#shop_id")]
        void changeShop(Element e) {
            if (A("#api_goods_spec_list >tr:not(.header)") != null && A("#api_goods_spec_list >tr:not(.header)").Count > 0) 
            {
                if (!Confirm("切换店铺，会删除已选择的平台货品，确定继续吗？"))
                    return;

            }
            Q("#api_goods_spec_list").ListViewClear();
        }
        #region 选中widget[name="select_goods_type"] 切换加载对应选择界面
        /// <summary>
        /// Value "0" shows the normal spec panel, "1" shows the API panel and attaches its query,
        /// and any other value shows the keyword input. Types 0 and 1 also clear the keyword edit's
        /// value.
        /// </summary>
        [ButtonStateChanged("widget[name='select_goods_type']")]
        void changeSelectType(Element e)
        {
            String type = e.Attr("Value");
            if (type.Equals("0"))
            {
                Q("#div_spec").RemoveAttr("hidden");
                Q("#div_api_spec").SetAttr("hidden");
                Q("#api_goods_name_key").SetAttr("hidden");
                Q("#api_goods_name_key edit[qp='api_goods_name_key']").SetValue(string.Empty);
            }
            else if (type.Equals("1"))
            {
                Q("#div_spec").SetAttr("hidden");
                Q("#div_api_spec").RemoveAttr("hidden");
                Q("#api_goods_spec_list").Xcall("attach", "setting.strategy.LiveBroadcast.queryApiGoodsSpecById");
                Q("#api_goods_name_key").SetAttr("hidden");
                Q("#api_goods_name_key edit[qp='api_goods_name_key']").SetValue(string.Empty);

            }
            else
            {
                Q("#div_spec").SetAttr("hidden");
                Q("#div_api_spec").SetAttr("hidden");
                Q("#api_goods_name_key").RemoveAttr("hidden");

            }
        }
        #endregion
    }

    /// <summary>
    /// Exchanged with the spec picker: SpecIds starts empty and holds the chosen ids after IDOK.
    /// type is 1 for suites and 0 for specs.
    /// </summary>
    class StudioGoodsSpecSelectParam
    {
        public List<string> SpecIds;
        public bool display;
        public List<string> SpecNos;
        public int type;
    }
    /// <summary>
    /// Exchanged with the API goods picker: ApiSpecIds holds the chosen ids after IDOK.
    /// </summary>
    class StudioApiGoodsSpecSelectParam
    {
        public List<string> ApiSpecIds;
        public int shopId;//店铺标识
    }
}
