/*
 * Two dialogs for distribution logistics fees. FenxiaoLogisticsFeeWindow builds a province, city
 * and district tree. For the node picked and the current warehouse or shop, it lists fee cards
 * with their postage templates. It also lets the user switch warehouse pattern, pick a warehouse,
 * edit fees, add default fees, enable or disable logistics and open FenxiaoLogsiticsPointWindow,
 * which saves a point setting for one target. The fields curMatchMode, curMatchPattern and
 * targetId are shared state: OnLoad fills them from values read under keys such as
 * logistics_match_mode, the pattern and warehouse handlers update them, and checkBaseData re-reads
 * those keys and compares them before any enable, disable or point action. When the new-interface
 * flag is on, OnLoad hands off to OnClickDataDiv and builds nothing.
 */
using Htmlayout;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.Text.RegularExpressions;
using CommonUtil;


namespace LorreZo.Control
{
    /// <summary>
    /// args is an object here; OnLoad treats only a dictionary argument as a request to stay in
    /// this layout.
    /// </summary>
    [Window(View = "fenxiao/fenxiao/logistics/logistics_match_fee.html", Title = "物流资费", Style = (Htmlayout.Style)0x52010000, Width = 950, Height = 600)]
    class FenxiaoLogisticsFeeWindow : BaseWindow<object>
    {

        /// <summary>
        /// Pricing mode read under logistics_match_mode, forced to 3 when fx_logistics_fee_by_fx is
        /// true. GetTargetID uses the warehouse list for 1, the shop list for 2, and returns 0 for
        /// any other value.
        /// </summary>
        int curMatchMode;
        /// <summary>
        /// Saved warehouse id (single-warehouse pattern) or saved shop id. It is set in OnLoad and
        /// when a warehouse is chosen or reset, and checkBaseData blocks shop-mode actions while it
        /// is 0.
        /// </summary>
        int targetId;
        /// <summary>
        /// Warehouse pattern: 0 none, 1 single, 2 multi, as the switch comments mark. checkBaseData
        /// compares it with the value under fx_logistics_pattern_id to notice a change made after
        /// loading.
        /// </summary>
        int curMatchPattern;

        protected override void OnLoad()
        {
            // Read before the argument check because the same flag both forces the new layout here
            // and forces mode 3 further down.
            bool isHit = DB.Cfg.Get("fx_logistics_fee_by_fx", false);
            // A dictionary argument skips the layout redirect, so this window builds itself even
            // when the new-UI key is set.
            Boolean isDict = base.args is IDictionary<string, object>;
            if (!isDict)
            {
                // The default of 1 means the new layout is used unless the key holds 0.
                int useNewUI = LDB.Cfg.Get("fenxiao_logistics_match_fee_ui_new", 1);
                if (isHit)
                {
                    useNewUI = 1;
                }
                if (useNewUI != 0)
                {                    
                    //如果是 打开物流资费窗口或者申请成为源头仓之后,到设置分销资费
                    OnClickDataDiv();                   
                    // Returning here leaves the tree, mode fields and log list unbuilt; the
                    // deferred callback set up in OnClickDataDiv asks MainWindow to close this
                    // window.
                    return;
                }                
                // Reached only in the old layout, so only this path offers the switch button.
                Q("#switch").SetStyleAttr("display", "block");
            }
            // Provinces become level-1 children of the tree's first option, which stays collapsed
            // while nodes are appended and is expanded after the cities are added.
            Element regionTree = Q("#region_tree > option:first-child");
            regionTree.SetState(ElementState.STATE_COLLAPSED);
            RowSet rs = LDB.Rows("select province_id,name from province");
            foreach (Row r in rs)
            {
                Element node = new Element("option", r["name"]);
                node.SetAttr("value", r["province_id"]);
                node.SetAttr("level", "1");
                node.SetAttr("cityName", r["name"]);
                node.SetState(ElementState.STATE_COLLAPSED);
                regionTree.Append(node);
            }

            // Ordering by province_id keeps each province's cities together, so the parent option
            // is looked up once per run rather than once per city. For example, cities of province
            // 8 followed by cities of province 9 cause two lookups.
            RowSet rsCity = LDB.Rows("select city_id,name,province_id from city ORDER BY province_id");
            int preProvinceId = 0;
            Element preNode = null;
            foreach (Row r in rsCity)
            {
                int provinceId = (int)r["province_id"];
                object cityId = r["city_id"];
                object cityName = r["name"];
                if (preProvinceId != provinceId)
                {
                    // Finds the province option appended in the loop above by its value attribute.
                    preNode = regionTree.Q(string.Format(":root > option[value='{0}']", provinceId));
                    preProvinceId = provinceId;
                }
                Element node = new Element("option", cityName);
                node.SetAttr("value", cityId);
                node.SetAttr("level", "2");
                node.SetAttr("cityName", cityName);
                // City nodes start collapsed; their districts are added only when the city is
                // selected, in OnDisplayDistrict.
                node.SetState(ElementState.STATE_COLLAPSED);
                preNode.Append(node);
            }
            regionTree.SetState(ElementState.STATE_EXPANDED);

            //初始化物流资费
            curMatchMode = DB.Cfg.Get("logistics_match_mode",0);
            if (isHit)
            {
                // The same rule is applied again in checkBaseData, so both places agree on mode 3.
                curMatchMode = 3;
            }
            // The mode is shown but cannot be changed from this window.
            Q("#logistics_match_mode").SetValue(curMatchMode).SetState(ElementState.STATE_DISABLED);
            Q("#header").SetAttr("type", curMatchMode);//根据不同资费模式，用不同的克隆节点，用来显示不同的数据

            // Loaded in every mode; OnSelectLogisticsStrategy and checkBaseData rely on it
            // matching the value under fx_logistics_pattern_id.
            curMatchPattern = DB.Cfg.Get("fx_logistics_pattern_id",0);

            FxUtils.loadRoleMask();

            // Bit 1 of the role mask must be set. Without it an AlertException stops loading after
            // the tree has already been filled.
            if ((FxUtils.roleMask & 1) == 0)
            {
                throw new AlertException("未开通供销商模块");
            }
            if (curMatchMode == 1)
            {
                int logisticsPatternId = DB.Cfg.Get("fx_logistics_pattern_id",0);
                switch (logisticsPatternId)
                {
                    case 0://未选择
                        Q("#logistics_match_pattern").SetValue(logisticsPatternId);
                        break;
                    case 1://单仓
                        Q("#logistics_match_pattern").SetValue(logisticsPatternId);
                        // Single-warehouse pattern: a saved warehouse becomes targetId, is shown
                        // locked, and only the reselect button is offered. With none saved (0),
                        // only the choose button shows.
                        int sourceWid = DB.Cfg.Get("fx_logistics_source_warehouse_id",0);
                        targetId = sourceWid;
                        if (sourceWid != 0)
                        {
                            //如果存在仓库，设置禁用
                            Q("[field='warehouse_id']").SetValue(sourceWid).SetState(ElementState.STATE_DISABLED);
                            Q("#btn_choose_new_warehouse").SetStyleAttr("display", "block");
                        }
                        else
                        {
                            Q("#btn_choose_warehouse").SetStyleAttr("display", "block");
                        }
                        break;
                    case 2://多仓
                        Q("#logistics_match_pattern").SetValue(logisticsPatternId);
                        break;
                    default:
                        // Any pattern id other than 0, 1 or 2 is shown as 0, the not-chosen entry.
                        Q("#logistics_match_pattern").SetValue(0);
                        break;
                }
                // The pattern selector and its help icon are shown only in warehouse mode.
                Q("#logistics_match_pattern").SetStyleAttr("display", "block");
                Q("#logistics_match_pattern_help").SetStyleAttr("display", "block");
            }
            else if (curMatchMode == 2)
            {
                // Shop mode: a saved fx_shop_id preselects the shop and becomes targetId, and the
                // field is locked either way. With 0, targetId stays 0 and checkBaseData refuses
                // the enable, disable and point actions.
                int shopId = DB.Cfg.Get("fx_shop_id", 0);
                if (shopId != 0)
                {
                    Q("[field='shop_id']").SetValue(shopId);
                    targetId = shopId;
                }
                else
                {
                    Q("[field='shop_id']").SetValue("0");
                }
                Q("[field='shop_id']").SetState(ElementState.STATE_DISABLED);
            }

            Dictionary<string, object> pars = new Dictionary<string, object>();
            pars.Add("type", 27);
            // The first log list uses only type 27 with no region path; LoadLogisticsMatch later
            // rebinds it with a path for the chosen node.
            Q("#logistics_opt_logs_list").Xcall("attach", new object[] { "setting.strategy.LogisticsMatch.queryLog", pars });

        }

        /// <summary>
        /// Records the selector's value when it is clicked. OnSelectLogisticsStrategy puts the
        /// selector back to curMatchPattern when the user declines a switch.
        /// </summary>
        [Click("#logistics_match_pattern")]
        private void OnChangeLogisticsStrategy()
        {
            curMatchPattern = Q("#logistics_match_pattern").Field("logistics_pattern_id").IntegerValue;
        }

        //选择不同的物流模式
        [SelectChanged("#logistics_match_pattern")]
        void OnSelectLogisticsStrategy(Element e)
        {
            // Each known pattern asks for confirmation because changeWarehousePattern removes
            // existing distribution fees and points. Declining restores the previous selection and
            // returns without saving or refreshing.
            int patternId = e.Field("logistics_pattern_id").IntegerValue;
            switch (patternId)
            {
                case 0://未选择
                    if(!Confirm("切换仓库模式，会删除已建立的分销物流和提点，确定继续吗？"))
                    {
                        Q("#logistics_match_pattern").SetValue(curMatchPattern);
                        return;
                    }
                    DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.changeWarehousePattern",new object[]{patternId});
                    // Clearing the disabled state lets a warehouse be picked again after the
                    // pattern changes.
                    Q("[field='warehouse_id']").SetState(default(ElementState),ElementState.STATE_DISABLED);
                    Q("#btn_choose_warehouse").SetStyleAttr("display", "none");
                    Q("#btn_choose_new_warehouse").SetStyleAttr("display", "none");
                    // The new pattern is written only after changeWarehousePattern has been called
                    // without throwing.
                    DB.Cfg.Set("fx_logistics_pattern_id", 0);
                    break;
                case 1://单仓
                    if (!Confirm("切换到单仓模式，会删除已建立的分销物流和提点，确定继续吗？"))
                    {
                        Q("#logistics_match_pattern").SetValue(curMatchPattern);
                        return;
                    }
                    DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.changeWarehousePattern", new object[] { patternId });
                    Q("[field='warehouse_id']").SetState(default(ElementState), ElementState.STATE_DISABLED);
                    Q("#btn_choose_warehouse").SetStyleAttr("display", "block");
                    DB.Cfg.Set("fx_logistics_pattern_id",1);
                    break;
                case 2://多仓
                    if (!Confirm("切换到多仓模式，会删除已建立的分销物流和提点，确定继续吗？"))
                    {
                        Q("#logistics_match_pattern").SetValue(curMatchPattern);
                        return;
                    }
                    DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.changeWarehousePattern", new object[] { patternId });
                    Q("[field='warehouse_id']").SetState(default(ElementState), ElementState.STATE_DISABLED);
                    //隐藏设定 && 隐藏重设
                    Q("#btn_choose_warehouse").SetStyleAttr("display", "none");
                    Q("#btn_choose_new_warehouse").SetStyleAttr("display", "none");
                    DB.Cfg.Set("fx_logistics_pattern_id", 2);
                    break;
                // Any other id makes no call and writes nothing, yet still reaches the update of
                // curMatchPattern and the refresh below.
                default:
                    break;
            }
            // Kept in step with the key written above, so checkBaseData's comparison passes after
            // a switch made in this window.
            curMatchPattern = patternId;
            refreshLogisticFee();
        }

        //仓库模式tips响应
        [MouseMove("#logistics_match_pattern_help")]
        void MouseOverHelp()
        {
            // The tooltip is rebuilt on every mouse move from the selector's current value; an
            // unknown id leaves the previous title in place.
            int patternId = Q("#logistics_match_pattern").Field("logistics_pattern_id").IntegerValue;
            switch (patternId)
            {
                case 0:
                    Q("#logistics_match_pattern_help").SetAttr("title", "未选择仓库模式");
                    break;
                case 1:
                    Q("#logistics_match_pattern_help").SetAttr("title", "单仓模式:所有分销订单都按照选择的这一个仓库的物流资费模板计算出资费");
                    break;
                case 2:
                    Q("#logistics_match_pattern_help").SetAttr("title", "多仓模式:按照分销单选择的仓库物流资费模板计算出资费");
                    break;
                default:
                    break;
            }
        }

        protected override void OnUnload()
        {
        }

        [Click("#btn_choose_warehouse")]
        void chooseWarehouse() {
            // CheckWarehouse fails when a non-zero warehouse is stored under
            // fx_logistics_source_warehouse_id and differs from the one in the field.
            if (!CheckWarehouse())
            {
                Alert("已经确认仓库了，请刷新页面");
                return;
            }
            int wid = Q("[field='warehouse_id']").IntegerValue; 
            // Only a non-zero choice is saved through changeWarehouse and locked; targetId then
            // points at it.
            if (wid!=0) {
                DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.changeWarehouse", new object[] { wid });
                Q("[field='warehouse_id']").SetState(ElementState.STATE_DISABLED);
                targetId = wid;
            }
            Q("#btn_choose_warehouse").SetStyleAttr("display","none");
            Q("#btn_choose_new_warehouse").SetStyleAttr("display","block");
        }

        [Click("#btn_choose_new_warehouse")]
        void chooseNewWarehouse()
        {
            int wid = Q("[field='warehouse_id']").IntegerValue; 
            if (wid!=0) {
                // Resetting clears targetId and passes 0 to changeWarehouse, then re-enables
                // #warehouse_list and offers the choose button again.
                if (!Confirm("重选仓库，会删除所有分销资费和提点，确定吗？")) {
                    return;
                }
                targetId = 0;
                DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.changeWarehouse", new object[] { 0 });
                Q("#warehouse_list").SetState(default(ElementState), ElementState.STATE_DISABLED);
                Q("#btn_choose_warehouse").SetStyleAttr("display", "block");
                Q("#btn_choose_new_warehouse").SetStyleAttr("display", "none");
            }
        }

        /// <summary>
        /// Reads the id from the list control for the current mode, not from the targetId field. A
        /// 0 selection in mode 1 or 2 throws AlertException, which aborts the calling handler.
        /// Other modes return 0, which is what copyLogisticsFeeToFenxiao passes on in mode 0.
        /// </summary>
        int GetTargetID()
        {
            int CurTargetID = 0;
            if (curMatchMode == 1)
            {
                CurTargetID = Q("#warehouse_list").IntegerValue;
                if (CurTargetID == 0)
                {
                    throw new AlertException("请选择仓库");
                }
            }
            else if (curMatchMode == 2)
            {
                CurTargetID = Q("#shop_list").IntegerValue;

                if (CurTargetID == 0)
                {
                    throw new AlertException("请选择店铺");
                }
            }
            return CurTargetID;
        }

        /*选择店铺或者仓库之后，要调用这个函数*/
        [SelectChanged("#warehouse_list,#shop_list")]
        void OnTargetChanged()
        {
            int id = 0;
            if (curMatchMode == 1)
            {
                if (curMatchPattern == 2)
                {
                    id = Q("#warehouse_list").IntegerValue;
                }
            }
            else if (curMatchMode == 2)
            {
                // In shop mode the newly chosen shop is written under fx_shop_id.
                id = Q("#shop_list").IntegerValue;
                DB.Cfg.Set("fx_shop_id", id);
            }
            
            
            // The fee list depends on both the target and the region, so it is reloaded for the
            // selected tree node; nothing is reloaded while no node is selected.
            Element curModel = Q("#region_tree option:current");
            if (curModel!=null)
            {
                LoadLogisticsMatch(curModel);
            }


        }

        [SelectChanged("#region_tree")]
        void OnDisplayDistrict(Element e, BehaviorArguments evt)
        {
            Element option = evt.Source;
            try
            {
                // Only city nodes (level 2) load districts, and only once each: the loaded
                // attribute stops a second insert when the same city is selected again.
                if (option.AttrInt("level", 0) == 2)
                {
                    int cityId = option.AttrInt("value", 0);
                    if (option.AttrInt("loaded", 0) == 0)
                    {
                        option.SetAttr("loaded", "1");
                        RowSet rs = LDB.Rows("select district_id,name from district where city_id=:city_id", cityId);
                        foreach (Row r in rs)
                        {
                            Element node = new Element("option", r["name"]);
                            node.SetAttr("value", r["district_id"]);
                            node.SetAttr("level", "3");
                            node.SetAttr("cityName", r["name"]);
                            option.Append(node);
                        }
                        option.SetState(ElementState.STATE_EXPANDED);
                    }
                }
                // Runs for every level, including nodes whose level attribute is 0.
                LoadLogisticsMatch(option);
            }
            catch (Exception ex)
            {
                // Every exception is replaced by this one region message, including GetTargetID's
                // alert asking for a warehouse or shop.
                throw new AlertException("地区异常");
            }
        }

        /// <summary>
        /// Walks from the chosen node up through its parents to fill province, city and district,
        /// leaving the levels below the node at 0. A district 1234 under city 567 under province 8
        /// gives province 8, city 567 and district 1234; a province node gives only the province.
        /// </summary>
        void LoadLogisticsMatch(Element curOption)
        {
            int curLevel = curOption.AttrInt("level", 0);
            // The level entry keeps the node's own level, such as 3 for a district, because the
            // dictionary is filled before curLevel is lowered by the walk.
            Dictionary<string, object> pars = new Dictionary<string, object> { { "target_id", GetTargetID() }, { "province", 0 }, { "city", 0 }, { "district", 0 }, { "level", curLevel} };
            int curValue = curOption.AttrInt("value", 0);
            if (curLevel == 3)
            {
                pars["district"] = curValue;
                curOption = curOption.Parent;
                curValue = curOption.AttrInt("value", 0);
                curLevel = 2;
            }
            if (curLevel == 2)
            {
                pars["city"] = curValue;
                curOption = curOption.Parent;
                curValue = curOption.AttrInt("value", 0);
                curLevel = 1;
            }
            if (curLevel == 1)
            {
                pars["province"] = curValue;
            }
            // Fees are loaded first, and then the operation logs are rebound for the same node.
            LoadLogisticsFee(pars);
            //加载日志
            string path = GetPath(Q("#region_tree option:current"), GetTargetID() +"#");
            Dictionary<string, object> pars2 = new Dictionary<string, object>();
            pars2.Add("path", path);
            pars2.Add("type", 27);
            Q("#logistics_opt_logs_list").DbPageBind("setting.strategy.LogisticsMatch.queryLog", pars2);
        }

        /// <summary>
        /// Rebuilds #logistics_fee_list from the query rows: one card per postage_id, and one
        /// postage-template line inside that card for each row kept.
        /// </summary>
        void LoadLogisticsFee(Dictionary<string, object> pars) {
            RowSet rows = DB.Rows("fenxiao.logistics.FenxiaoLogisticsFee.query", pars);
            //清空当前列表
            if (Q("#logistics_fee_list > div") != null)
            {
                // The list is cleared only when it already holds a card.
                Q("#logistics_fee_list").Clear();
            }
            //设置的物流ID
            List<int> logistics_arr = new List<int>();
            if (rows.Count > 0)
            {
                //绑定物流资费克隆节点
                Element logisticsTemp = Q("#logistics_fee_temp > div");
                //绑定物流资费物流模板克隆节点
                Element postageTemp = Q("#postage_temp > div");
                foreach (Row r in rows)
                {
                    int postage_id = r["postage_id"].ToInteger();
                    //检验是否存在
                    Element target = Q(string.Format(".logistics_fee[data-postage_id={0}]", postage_id));

                    //如果存在，对应的物流 资费模板只加入一次。只新建一次
                    int main_logistics_id = r["main_logistics_id"].ToInteger();
                    int logistics_id = r["logistics_id"].ToInteger();
                    if (target == null)
                    {
                        if (logistics_arr != null && 
                           logistics_arr.Count > 0 &&
                           logistics_arr.Contains(r["logistics_id"].ToInteger()))
                        {
                            continue;
                        }
                        target = logisticsTemp.Clone();
                        Q("#logistics_fee_list").Append(target);

                        // The postage, main and logistics ids are kept as element data on the
                        // card; OnClickChgFee reads postage_id and logistics_id back from it.
                        target.Bind(r).SetData("postage_id",postage_id)
                            .SetData("main_logistics_id",main_logistics_id)
                            .SetData("logistics_id",logistics_id);
                        //赋值参数
                        if (main_logistics_id == -1)
                        {
                            // A main_logistics_id of -1 shows the main-logistics tip on the card.
                            target.Q(".main_logistics_tip").SetStyleAttr("display", "block");
                        }
                        //保存资费添加过的物流 标记
                        logistics_arr.Add(r["logistics_id"].ToInteger());
                        //默认物流标签    判断方法也是如上
                        if (logistics_id == 0)
                        {
                            // A logistics_id of 0 marks the default fee; OnClickChgFee edits such
                            // a card under target -1.
                            target.Q(".main_logistics_def").SetStyleAttr("display", "block");
                        }
                    }
                    // Every row that was not skipped adds its own postage line, whether the card
                    // is new or was found.
                    Element tempClone = postageTemp.Clone();
                    target.Append(tempClone);
                    tempClone.Bind(r);

                }
             }
        }
        /// <summary>
        /// Ids are collected from the node upward, then the prefix is added last and the list is
        /// reversed, giving prefix, province, city and district joined by commas. With target 5 and
        /// city 567 in province 8 the result is "5#,8,567"; a node whose level is 0 gives only
        /// "5#".
        /// </summary>
        string GetPath(Element option, string prefix)
        {
            int curLevel = option.AttrInt("level", 0);
            List<object> strs = new List<object>();
            int curValue = option.AttrInt("value", 0);
            if (curLevel == 3)
            {
                strs.Add(curValue);
                option = option.Parent;
                curValue = option.AttrInt("value", 0);
                curLevel = 2;
            }
            if (curLevel == 2)
            {
                strs.Add(curValue);
                option = option.Parent;
                curValue = option.AttrInt("value", 0);
                curLevel = 1;
            }
            if (curLevel == 1)
            {
                strs.Add(curValue);
            }
            strs.Add(prefix);
            strs.Reverse();
            return string.Join(",", strs);
        }
        /// <summary>
        /// Same upward walk as GetPath but with the cityName attributes, joined with " / " from the
        /// top down. Province A with city B gives "A / B", and level 0 gives 全国.
        /// </summary>
        string GetRealPath(Element option)
        {
            int curLevel = option.AttrInt("level", 0);
            List<object> strs = new List<object>();
            string curValue = option.Attr("cityName");
            if (curLevel == 3)
            {
                strs.Add(curValue);
                option = option.Parent;
                curValue = option.Attr("cityName");
                curLevel = 2;
            }
            if (curLevel == 2)
            {
                strs.Add(curValue);
                option = option.Parent;
                curValue = option.Attr("cityName");
                curLevel = 1;
            }
            if (curLevel == 1)
            {
                strs.Add(curValue);
            }
            if (curLevel == 0)
            {
                strs.Add("全国");
            }
            strs.Reverse();
            return string.Join(" / ", strs);
        }

        [Click("#btn_chg_fee")]
        void OnClickChgFee(Element e) {
            // The card's checkbox is checked while the editor is open and cleared after it closes.
            Element logisticsFee= e.SelectParent(".logistics_fee", 0);
            logisticsFee.Field("is_check").SetState(ElementState.STATE_CHECKED);
            if (logisticsFee.Field("is_inherit").BoolValue) {
                Alert("分销物流资费，只能到其层级进行修改");
                return;
            }

            // GetTargetID runs before the default check, so a missing warehouse or shop aborts
            // even for a default card.
            int CurTargetID = GetTargetID();
            int logisticsId = logisticsFee.GetData("logistics_id", 0);
            bool isDefault = false;
            // A card whose logistics_id is 0 is the default fee and is edited under target -1, the
            // same id OnSetDefaultFee uses.
            if (logisticsId == 0)
            {
                CurTargetID = -1;
                isDefault = true;
            }
            // The path carries the same target as TargetId, for example "-1#,8,567" for a default
            // fee under city 567.
            FenxiaoLogisticsFeeEditParams window2 = new FenxiaoLogisticsFeeEditParams()
            {
                RecId = logisticsFee.GetData("postage_id",0),
                TargetId = CurTargetID,
                Path = GetPath(Q("#region_tree option:current"), CurTargetID +"#"),
                isDefault = isDefault
            };
            // The list is refreshed only when the editor returns IDOK.
            if (DoModal<FenxiaoLogisticsFeeEditWindow, FenxiaoLogisticsFeeEditParams>(null, window2) == IDOK)
            {
                refreshLogisticFee();
            }
            logisticsFee.Field("is_check").SetState(default(ElementState), ElementState.STATE_CHECKED);
        }

        //检查仓库，主要防止重开窗口修改仓库
        bool CheckWarehouse()
        {
            // Passes when nothing is stored (0) or the stored id equals the field. Stored 12 with
            // field 12 passes; stored 12 with field 15 fails.
            int warehouse_id = Q("[field='warehouse_id']").IntegerValue;
            int store_warehouse_id = DB.Cfg.Get("fx_logistics_source_warehouse_id", 0);
            if (store_warehouse_id != 0 && store_warehouse_id != warehouse_id)
            {
                return false;
            }
            return true;
        }

        //设置成为默认物流资费
        [Click("#btn_set_default")]
        void OnSetDefaultFee(Element e)
        {
            // Without a selected node the tree element itself is used. If it has no level
            // attribute, AttrInt gives 0, the path becomes "-1#" and the shown name is 全国.
            Element curOption = Q("#region_tree option:current");
            if (curOption == null)
            {
                curOption = Q("#region_tree");
            }
            string curRealPath = GetRealPath(curOption);
            if (!Confirm("确认要在地区 [" + curRealPath + "] 添加默认物流资费吗？"))
            {
                return;
            }
            // This local value hides the field; -1 is the target used for default fees.
            int targetId = -1;
            string path = GetPath(curOption, targetId + "#");

            FenxiaoLogisticsFeeEditParams window2 = new FenxiaoLogisticsFeeEditParams()
            {
                Path = path,
                TargetId = targetId,
                Level = curOption.AttrInt("level", 0),
                isDefault = true
            };
            DoModal<FenxiaoLogisticsFeeEditWindow, FenxiaoLogisticsFeeEditParams>(null, window2);
        }

        [Click(".btn_sel_all")]
        void selectAll()
        {
            // Runs only when the template card holds a checkbox; every is_check field in the
            // window is then checked, the template's included.
            if (Q("#logistics_fee_temp [field='is_check']") != null)
            {
                A("[field='is_check']").ForEach(delegate(Element element)
                {
                    element.SetState(ElementState.STATE_CHECKED);
                });
            }
        }

        [Click(".btn_rsel")]
        void OnSelectAll()
        {
            if (Q("#logistics_fee_temp [field='is_check']") != null)
            {
                A("[field='is_check']").ForEach(delegate(Element element)
                {
                    // Inverts each checkbox rather than checking them all.
                    element.ChangeState(!element.GetState(ElementState.STATE_CHECKED), ElementState.STATE_CHECKED);
                });
            }
        }

        void refreshLogisticFee()
        {
            // Nothing is reloaded while no region node is selected.
            Element curModel = Q("#region_tree option:current");
            if (curModel != null)
            {
               LoadLogisticsMatch(curModel);
            }
        }

        //选择物流列表进行提点
        [Click("#btn_logistics_point")]
        void setFenxiaoPonits()
        {
            // checkBaseData returns an empty string when the action may go ahead, and otherwise
            // the message to show.
            string msg = checkBaseData();
            if (msg.Length > 0)
            {
                Alert(msg);
                return;
            }
            int targetId = GetTargetID();

            //检查是否存在 已经启用了的物流
            bool hasEnbled = DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.isExistsEnable", new object[] { targetId }).ToBool();
            if(!hasEnbled)
            {
                Alert("没有已启用的分销物流");
                return;
            }
            // The point dialog receives the target id as its args.
            if (DoModal<FenxiaoLogsiticsPointWindow, int>(null, targetId) == IDOK)
            {
                Alert("提点成功");
                refreshLogisticFee();                
            }

        }
        //启用源头仓分销资费
        [Click("#btn_logistics_start")]
        void copyLogisticsFeeToFenxiao()
        {
            string msg = checkBaseData();
            if (msg.Length > 0)
            {
                Alert(msg);
                return;
            }
            // Warehouse or shop id for modes 1 and 2; in any other mode GetTargetID returns 0.
            int wareId = GetTargetID();

            // Mode 0 skips the per-target check and offers every logistics from
            // setting.Logistics.salesAll; other modes offer only those configured for the shop or
            // warehouse.
            if (curMatchMode != 0)
            {
                //检查是否存在 已经启用了的物流
                bool hasEnbled = DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.isExistsEnableByShopWar", new object[] { wareId }).ToBool();
                if (!hasEnbled)
                {
                    Alert("该店铺/仓库下，系统内未设置资费，无法选择物流列表");
                    return;
                }
            }
            
            // Already enabled ids preselect the dialog. Cast<int> needs each element to be a boxed
            // int and throws InvalidCastException otherwise.
            IList hasChecked = (IList)DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.queryEnableLogisticsList",new object[]{wareId});
            int[] hasCheckedArr = hasChecked.Cast<int>().ToArray();
            MultipleSelectInput input;

            if (curMatchMode == 0)
            {
                input = new MultipleSelectInput() 
                              { 
                                  Title = "选择启用的分销物流:",
                                  BindSQL = "setting.Logistics.salesAll",
                                 Value = hasCheckedArr
                              };
            }
            else
            {
                input = new MultipleSelectInput()
                              {
                                  Title = "选择启用的分销物流:",
                                  BindSQL = "fenxiao.logistics.FenxiaoLogisticsFee.queryShopWareLogisticsList",
                                  BindArgs = new object[] { wareId },
                                  Value = hasCheckedArr
                              };
            }
            if (DoModal<HeighTextInputWindow, InputField[]> (null, new InputField[] { input }, "启用分销物流") == IDOK) {
                // A null value means the user picked nothing; an empty list passes this check but
                // is ignored by the count test below.
                if (input.Value == null) {
                    Alert("未选择物流");
                    return;
                }
                List<int> selectedLogistics = new List<int>(input.Value);
                if (selectedLogistics.Count>0) {
                    // Copies fees for the selected logistics to the target and refreshes the list,
                    // so the new cards appear.
                    DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.copyToFenxiaoLogisticsFee",new object[]{selectedLogistics,wareId});
                    Alert("启用成功");
                    refreshLogisticFee();                
                }
                
            }
        }
        //禁用源头仓分销物理资费/提点
        [Click("#btn_logistics_stop")]
        void deleteFenxiaoFee()
        {
            
            string msg = checkBaseData();
            if (msg.Length > 0)
            {
                Alert(msg);
                return;
            }
            int wareId = GetTargetID();
            //检查是否存在 已经启用了(分销资费 && 分销提点都存在) 的物流
            bool hasEnbled = DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.isExistsEnable", new object[] { wareId }).ToBool();//true 存在  false 不存在
            // Disabling needs at least one logistics already enabled for the target.
            if (!hasEnbled)
            {
                Alert("没有已启用的分销物流");
                return;
            }
            // Lists only logistics enabled for the target, with none preselected.
            MultipleSelectInput input = new MultipleSelectInput()
            {
                Title = "选择禁用的分销物流:",
                BindSQL = "fenxiao.logistics.FenxiaoLogisticsFee.enableLogisticsList",
                BindArgs = new object[]{wareId}
            };
            if (DoModal<HeighTextInputWindow, InputField[]>(null, new InputField[] { input }, "禁用分销物流") == IDOK)
            {
                if (input.Value == null)
                {
                    Alert("未选择物流");
                    return;
                }
                List<int> selectedLogistics = new List<int>(input.Value);
                if (selectedLogistics.Count > 0)
                {
                    // Removes the distribution fees of the selected logistics for the target, then
                    // reloads the list.
                    DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.deleteFenxiaoLogisticsFee", new object[] { selectedLogistics, wareId });
                    Alert("禁用成功");
                    refreshLogisticFee();
                }

            }
        }

        //判断是否可以执行操作，以及提示语
        public string checkBaseData()
        {
            // Re-reads the mode and writes it into curMatchMode, so later GetTargetID calls follow
            // the current key value even if it changed after loading.
            curMatchMode = DB.Cfg.Get("logistics_match_mode",0);
            if (DB.Cfg.Get("fx_logistics_fee_by_fx", false))
            {
                curMatchMode = 3;
            }
            if (curMatchMode == 1)
            {
                int fx_logistics_pattern_id_new = DB.Cfg.Get("fx_logistics_pattern_id", 0);
                // The pattern under the key no longer matches what this window loaded or set, so
                // the page must be reloaded.
                if (fx_logistics_pattern_id_new != curMatchPattern)
                {
                    return "仓库模式已被修改，请刷新页面";
                }

                if (curMatchPattern == 0)
                {
                    return "请先选择仓库模式";
                }
                if (curMatchPattern == 1)
                {
                    // The single-warehouse pattern also needs a saved warehouse that still matches
                    // the field.
                    int sourceWid = DB.Cfg.Get("fx_logistics_source_warehouse_id",0);
                    if (sourceWid == 0)
                    {
                        return "需要先保存仓库";
                    }
                    //判断是否被修改
                    if (!CheckWarehouse())
                    {
                        return "仓库已被修改，请刷新页面";
                    }
                }
            }
            // Tests the targetId field, which is set from fx_shop_id in OnLoad, not the current
            // shop-list selection.
            if (targetId == 0 && curMatchMode == 2)
            {
                return "需要第一次同意分销商之后才创建分销店铺后，设置资费再提点";
            }
            return string.Empty;
        }

        [Click("#switch")]
        void OnClickDataDiv()
        {
            // Writing 1 makes later loads of this window redirect to the new layout.
            LDB.Cfg["fenxiao_logistics_match_fee_ui_new"] = 1;
             Action closeThis = delegate
             {
                 // Asks MainWindow to close this window by name; the new window opens only when
                 // that call returns true, and a result that is not a bool makes the cast throw.
                 object result = Window.FromName("MainWindow").Xcall("Close", new object[] { "FenxiaoLogisticsFeeWindow" });
                 if ((bool)result)
                 {
                     //打开新版物流资费窗口
                     Window.FromName("MainWindow").Xcall("Open", new object[] { "FenxiaoLogisticsFeeNewWindow" });
                 }
             };
             // Scheduling the close through Window.SetTimeout runs it after the current handler,
             // including OnLoad, has returned.
             Window.SetTimeout(closeThis, 1, false);       
        }
    }

    /// <summary>
    /// args carries the target id passed by setFenxiaoPonits.
    /// </summary>
    [Window(View = "fenxiao/fenxiao/logistics/logistics_point.html", Title = "设置提点", Style = (Htmlayout.Style)0x52000000, Width = 520, Height = 290)]
    class FenxiaoLogsiticsPointWindow : BaseWindow<int>
    {
        protected override void OnLoad()
        {
            Element li = Q("[field='logistics_id']");
            // The logistics choice lists only logistics enabled for the target, and
            // ChangePointType then sets the input filter for the initial point type.
            li.DbBindSelect("fenxiao.logistics.FenxiaoLogisticsFee.enableLogisticsList",new object[]{args});
            ChangePointType();
            
        }
        [SelectChanged("[field='point_type']")]
        void ChangePointType()
        {
            // Type 1 uses a filter without the leading '-' that the other filter has.
            int point_type = Q("[field='point_type']").IntegerValue;
            if (point_type == 1)
            {
                Q("[field='point_value']").SetAttr("filter", "0~9.");
            }
            else
            {
                Q("[field='point_value']").SetAttr("filter", "-.0~9.");
            }
        }

        [Click("#btn_save")]
        private void save()
        {          
            // Gathers every field not marked not_update or not_insert as the point data.
            Dictionary<string, Object> pars = Q("#pointDiv").Inputs("[field]:not([not_update]):not([not_insert])");//提点数据
            decimal pointValue = Q("[field='point_value']").DecimalValue;
            // With type 2 and a value of 0, the text check is skipped and point_value is stored as
            // 0. Otherwise the text must be an optional sign, digits and at most two decimals:
            // "-1.5" and "3." pass, "1.234" and ".5" fail.
            int pointType = Q("[field='point_type']").IntegerValue;

            //其他项验证不再做了
            if (pointType==2 && pointValue == 0)
            {
                pars["point_value"] = 0;//转换成标准的值
            }
            else if (!Regex.IsMatch(Q("[field='point_value']").StringValue, @"^(\-|\+)?\d+(\.\d{0,2})?$"))
            {
                Alert("请正确填写提点值(小数点后保留两位)");
                return;
            }
            // A missing logistics choice stops the save before any call is made.
            object logisticsId = pars["logistics_id"];
            if (logisticsId == null)
            {
                Alert("请选择物流");
                return;
            }

            // Exceptions from addLogisticsFeePoint are rethrown, so EndDialog(1) is reached only
            // after a successful save.
            try
            {
                //后台根据id值进行批量新增或者更新 
                DB.Call("fenxiao.logistics.FenxiaoLogisticsFee.addLogisticsFeePoint",new object[]{pars,logisticsId,args});//args赋值targetId

            }
            catch
            {
                throw;
            }
            EndDialog(1);
        }
    }
}
