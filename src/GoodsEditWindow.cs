/*
 * Runs the goods detail window, where one goods header and its spec rows in #goods_spec_list are
 * loaded, edited and saved. OnLoad binds the header, spec rows, units and category attributes; the
 * click and change handlers then edit the page. Rows carry "edit", "changed" and "deleted"
 * attributes, and OnClickSave reads them to choose which specs go to goods.Goods.insert or
 * goods.Goods.update. Fields shared across calls tie the handlers together: the priority counter
 * is decremented for every created row, lastChangeUid feeds the apply-to-rows buttons, and
 * washingLabelGroupId travels from load through the label dialog to save. The goods type decides
 * whether three warehouse-process options are locked and which tip #goods_tips shows.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using CommonUtil;
using Htmlayout;
using LorreZo.Control;
using LorreZo.Model;
using LorreZo.Service;
using Encoding = System.Text.Encoding;
using Object = System.Object;

namespace LorreZo.Control
{
    /// <summary>
    /// The window is declared at 1024x768, but OnLoad maximizes it once it has loaded.
    /// </summary>
    [Window(View = "goods/goods_detail/goods_detail.html", Title = "货品详细", Style = Style.WS_TABSTOP, Width = 1024, Height = 768)]
    public class GoodsEditWindow : BaseWindow<GoodsEditParams>
    {
        /// <summary>
        /// Lets OnClickGoodsProp6 pre-check options on its first click only; OnUnload sets it back
        /// to true.
        /// </summary>
        private bool firstEnter = true;
        /// <summary>
        /// Kept so a click on a memo field reloads the expand editor while it is visible instead of
        /// opening a second one.
        /// </summary>
        private ExpandEditDisplayWindow remarkPopWindow;
        /// <summary>
        /// UID of the spec field last left or last edited; OnApply copies that field's value into
        /// other rows.
        /// </summary>
        private uint lastChangeUid;
        /// <summary>
        /// Starts at 0 and is pre-decremented for every added, copied or generated row, so those
        /// rows get priority -1, -2 and so on. It is reset to 0 after a save with no errors.
        /// </summary>
        private int priority;
        /// <summary>
        /// Static, so every instance shares it; OnUnload clears the window timer with this id.
        /// </summary>
        protected static int imgTimeId = 0;
        /// <summary>
        /// Header names of the custom spec columns, passed to the spec list bindings; OnLoad adds
        /// custom_price1/2 entries to it.
        /// </summary>
        private Dictionary<string, string> specCustHeaders;
        /// <summary>
        /// Read from the loaded header, replaced by the washing label dialog and written into the
        /// goods dictionary on save.
        /// </summary>
        private int washingLabelGroupId;
        /// <summary>
        /// Config string tested with Contains for "32" (large_type) and "33" (sn_type); when empty
        /// neither check matches.
        /// </summary>
        private string requieredFields = string.Empty;
        /// <summary>
        /// Bit order used when OnChgGoodsType builds a mask caption; each value is a key of
        /// goodsTypeDic.
        /// </summary>
        private List<int> goodsTypeMask = new List<int>() { 2, 8, 16, 32, 64, 128, 256, 512, 1024 };
        /// <summary>
        /// Label shown for each warehouse-process bit when a caption is rebuilt from a mask.
        /// </summary>
        private Dictionary<int, string> goodsTypeDic = new Dictionary<int, string>()
        {
            {2, "无需验货"},
            {8, "需质检"},
            {16, "无需拣货"},
            {32, "无需唯一码"},
            {64, "无需自动打印吊牌"},
            {128, "不计结构"},
            {256, "电子面单不打印"},
            {512, "不计绩效"},
            {1024, "管理克重"},
        };
        /// <summary>
        /// Shown in #goods_tips whenever the goods type is 5.
        /// </summary>
        private string virtualGoodsTips = "虚拟货品的仓库流程会自动勾选“无需验货”、“无需拣货”、“不计结构”";
        /// <summary>
        /// Shown in #goods_tips when the goods type is 1 and some spec row has bit 128 set.
        /// </summary>
        private string salesGoodsTips = "销售货品请谨慎开启“不计结构”";

        /// <summary>
        /// Last category id handled by ChangeCategory; it starts at -1 so the first dismissal
        /// always rebuilds the attributes.
        /// </summary>
        int LAST_SELECT_ID = -1;
        /// <summary>
        /// Builds the page in a set order: custom column names first, then the header and spec
        /// data, the goods-type state, view-mode locking and finally the category attributes. When
        /// goodsId is 0 it starts a blank goods with one new spec row.
        /// </summary>
        protected override void OnLoad()
        {
            // The first two calls fill the header and spec property labels; the third returns the
            // spec header map that the list bindings use.
            ControlUtils.LoadCustomPropName(this, CustomAttrType.GOODS_PROP, "", "#prop");
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "", "#specprop");
            specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, "prop", "");
            // The custom price columns reuse the header names stored under prop7 and prop8.
            // Dictionary.Add throws if the map already holds these keys.
            specCustHeaders.Add("custom_price1", specCustHeaders.GetValue("prop7", ""));
            specCustHeaders.Add("custom_price2", specCustHeaders.GetValue("prop8", ""));

            // Binds the six per-row property selects #sel_spec_prop1 through #sel_spec_prop6,
            // passing the loop index as the property number.
            for (int i = 1; i <= 6; i++)
            {
                Q("#sel_spec_prop" + i).DbBindSelect("setting.CustomAttr.getValues", 2, i, 1);
            }

            // In view mode only, the goods_type popup gets an extra option with value 9, so stored
            // goods of that type can display.
            if (args.view)
            {
                Q("[field=goods_type] popup")
                    .Append(new Element("option", "周期送货品").SetAttr("value", 9));
            }

            // A missing setting gives an empty string, so neither required-field check matches.
            requieredFields = DB.Cfg.Get("goods_spec_required_fields", String.Empty);

            // A non-zero goodsId means an existing goods or one being copied (isNew); zero means a
            // blank new goods.
            if (args.goodsId != 0)
            {
                Element eleHead = Q("#goods_baseinfo");
                eleHead.DbBind("goods.Goods.get", args.goodsId);
                // For a copy, the header and every row get rec_id 0, as a new record has.
                // OnClickSave then finds goodsId 0 and takes the insert path.
                if (args.isNew) eleHead.SetAttr("rec_id", 0);
                washingLabelGroupId = eleHead.GetData("washing_label_group_id", 0);

                //绑定辅计量单位
                int unitId = Q("#sel_unit").IntegerValue;
                // The aux unit list depends on the base unit, so it is bound only when a unit is
                // set, and its value is set after binding so the option exists.
                int auxUnitId = eleHead.GetData("aux_unit", 0);
                if (unitId != 0)
                {
                    Q("#sel_aux_unit").Xcall("bind_select", "setting.MeasureUnit.getAuxByBaseId", unitId);
                    Q("#sel_aux_unit").SetValue(auxUnitId);
                }

                int goodsType = eleHead.GetData("goods_type", 0);

                Element eleBody = Q("#goods_spec_list");
                // The spec rows come from the same query as the header, together with the custom
                // column headers.
                eleBody.DbBind2("goods.Goods.getSpecList", specCustHeaders, args.goodsId);

                // Copied rows are also given a "changed" attribute, so OnClickSave sends every row
                // of the copy.
                foreach (Element ele in eleBody.Rows())
                {
                    if (args.isNew)
                    {
                        ele.SetAttr("rec_id", 0);
                        ele.SetAttr("changed", "");
                    }
                }

                // Virtual goods (type 5): options 2, 16 and 128 are disabled in every row's mask
                // and the mask buttons are hidden. Unlike OnChgGoodsType, the options are not
                // checked here; the stored masks are kept as loaded.
                if (goodsType == 5)
                {
                    ForEach(element => { element.SetState(ElementState.STATE_DISABLED); }, "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask] option[value='2']," +
                                                                                          "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask] option[value='16']," +
                                                                                          "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask] option[value='128']");
                    Q("#goods_tips").SetText(virtualGoodsTips)
                        .SetStyleAttr("display", "block");
                    ForEach(element => { hiddenWmsProcessMaskBtn(element); }, "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask]");
                }
                else if (goodsType == 1) //判断销售界面货品设置的类型是销售货品
                {
                    bool isNotJoinOrder = false; //判断销售页面货品设置的类型是销售货品 的前提下，规格设置的类型是否存在 不计结构
                    // Any row whose mask has bit 128 sets the flag. For example, mask 130 (128|2)
                    // shows salesGoodsTips, while mask 18 hides the tip.
                    ForEach(element =>
                    {
                        int mask = element.GetValue().ToInteger();
                        if ((mask & (128)) != 0)
                        {
                            isNotJoinOrder = true;
                        }
                    }, "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask]");
                    if (isNotJoinOrder) //如果规格存在 不计结构 则会提示销售均需谨慎操作
                    {
                        Q("#goods_tips").SetText(salesGoodsTips)
                            .SetStyleAttr("display", "block");
                    }
                    else Q("#goods_tips").SetStyleAttr("display", "none");
                }
                else
                    Q("#goods_tips").SetStyleAttr("display", "none");


                // In view mode header edits become read-only, non-editable widgets are disabled,
                // and editable widget captions are read-only; body gets show_mode=view.
                if (args.view)
                {
                    Element eleView = Q("#goods_baseinfo");

                    eleView.ForEach(el => { el.SetState(ElementState.STATE_READONLY); }, "edit");
                    eleView.ForEach(el => { el.SetState(ElementState.STATE_DISABLED); }, "widget:not([editable])");
                    eleView.ForEach(el => { el.SetState(ElementState.STATE_READONLY); }, "widget[editable]>caption");
                    Q("body").SetAttr("show_mode", "view");
                }
            }
            else
            {
                // In the new-goods branch the aux units are bound for a default base unit, the
                // list is attached without data, and OnClickAddSpec adds the first spec row.
                int unitId = Q("#sel_unit").IntegerValue;
                if (unitId != 0) {
                    Q("#sel_aux_unit").Xcall("bind_select", "setting.MeasureUnit.getAuxByBaseId", unitId);
                }
                Q("#goods_spec_list").Xcall("attach2", "goods.Goods.getSpecList", specCustHeaders); //再绑定，加载自定义属性
                OnClickAddSpec();
            }
            // Runs in both branches; when goodsId is 0 the attribute query gets 0.
            OnLoadAttributes();
            this.Maximize();
        }

        /// <summary>
        /// Clears the image timer and resets the first-click flag and the header map, so a new load
        /// starts from the same state.
        /// </summary>
        protected override void OnUnload()
        {
            Window.ClearTimer(imgTimeId);
            firstEnter = true;
            specCustHeaders = null;
        }

        /// <summary>
        /// The query returns cat_id together with saved attribute values keyed by name. cat_id is
        /// taken out so only attribute values reach LoadAttributes as old data. A null or empty
        /// result leaves #div_attribute untouched.
        /// </summary>
        private void OnLoadAttributes()
        {
            IDictionary<String, Object> goodsAttr =
                (IDictionary<String, Object>)DB.Call("goods.Category.getGoodsAttr", args.goodsId);
            if (goodsAttr == null || goodsAttr.Count == 0) return;
            int catId = goodsAttr["cat_id"].ToInteger();
            goodsAttr.Remove("cat_id");
            LoadAttributes(goodsAttr, catId);
        }

        /// <summary>
        /// Runs when the category popup closes. The current attribute captions are collected by
        /// prop_name, so values of attributes that the new category shares are kept after the
        /// rebuild.
        /// </summary>
        [PopupDismissed("#goods_category")]
        void ChangeCategory(Element e)
        {
            //当选项无变化时直接返回
            int selectId = e.GetValue().ToInteger();
            // Closing the popup without changing the category does nothing.
            if (selectId == LAST_SELECT_ID) return;
            LAST_SELECT_ID = selectId;//重新赋值
            Dictionary<string, Object> oldData = new Dictionary<string, object>();
            if (Q("#div_attribute").ChildrenCount > 0)
            {
                ForEach(ele =>
                {
                    string key = ele.Attr("prop_name");
                    string value = ele.Q("widget > caption").Text;
                    // Dictionary.Add throws if two attribute rows carry the same prop_name.
                    oldData.Add(key, value);
                }, "#div_attribute > div");
            }
            // Old attribute rows are removed before the new category's rows are appended, so no
            // duplicates remain.
            Q("#div_attribute").Clear();

            LoadAttributes(oldData, selectId);
        }

        /// <summary>
        /// Creates one labeled select per attribute row of the category. On a DbException the error
        /// is shown and no rows are created.
        /// </summary>
        private void LoadAttributes(IDictionary<String, Object> oldData, int catId)
        {
            //查询数据库中attr的值,如果为select，则根据属性值生成对应的select标签
            RowSet RowSet = null;
            try
            {
                RowSet = DB.Rows("goods.Category.getAttributeList", catId, false);
            }
            catch (DbException e)
            {
                ShowException(e);
                return;
            }

            foreach (Row row in RowSet) BindAttrInfo(oldData, Q("#div_attribute"), row);
        }

        /// <summary>
        /// Goods type 5 checks and locks options 2, 16 and 128 in every row and hides the mask
        /// buttons. Other types unlock those options but leave them checked, and show the buttons.
        /// Type 1 then shows the sales tip if any row has bit 128.
        /// </summary>
        [SelectChanged("#goods_type")]
        void OnChgGoodsType(Element e)
        {
            int goodsType = e.GetValue().ToInteger();
            if (goodsType == 5)//虚拟货品：自动勾选 无需验货、无需拣货、不计结构
            {
                ForEach(element =>
                {
                    element.SetState(ElementState.STATE_CHECKED).SetState(ElementState.STATE_DISABLED);
                }, "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask] option[value='2']," +
                "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask] option[value='16']," +
                "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask] option[value='128']");

                // An empty caption is rebuilt from the mask bits in goodsTypeMask order. For
                // example, mask 146 (2+16+128) becomes "无需验货,无需拣货,不计结构".
                ForEach(element =>
                {
                    int mask = element.GetValue().ToInteger();
                    Element caption = element.Q("caption");
                    string captionText = caption.Text;
                    if (captionText == null || captionText.Length == 0)
                    {
                        List<string> txtlist = new List<string>();
                        foreach (int value in goodsTypeMask)
                        {
                            if ((mask & value) != 0)
                            {
                                txtlist.Add(goodsTypeDic.GetValue(value, String.Empty));
                            }
                        }
                        caption.SetText(String.Join(",", txtlist));
                    }
                    // The mask widget sits in a td inside the row, so Parent.Parent is the tr.
                    // Marking it changed makes the new mask part of the save.
                    element.Parent.Parent.SetAttr("changed", true);

                    // 虚拟货品不显示规格仓库流程的输入框
                    hiddenWmsProcessMaskBtn(element);
                }, "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask]");
                Q("#goods_tips").SetText(virtualGoodsTips)
                    .SetStyleAttr("display", "block");
            }
            else //如果不是虚拟货品
            {
                // Only the disabled state is cleared; checked options stay checked, so a switch
                // away from type 5 keeps those bits.
                ForEach(element =>
                {
                    element.SetState(0, ElementState.STATE_DISABLED);
                }, "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask] option[value='2']," +
                "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask] option[value='16']," +
                "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask] option[value='128']");

                ForEach(element =>
                {
                    showWmsProcessMaskBtn(element);
                }, "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask]");

                // Same rule as OnLoad and OnChgWmsProcessMask: the sales tip appears only while
                // some row has bit 128.
                if (goodsType == 1)
                {
                    bool isNotJoinOrder = false;
                    ForEach(element =>
                    {
                        int mask = element.GetValue().ToInteger();
                        if ((mask & (128)) != 0)
                        {
                            isNotJoinOrder = true;
                        }
                    }, "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask]");
                    if (isNotJoinOrder)
                    {
                        Q("#goods_tips").SetText(salesGoodsTips)
                                .SetStyleAttr("display", "block");
                    }
                    else Q("#goods_tips").SetStyleAttr("display", "none");
                }
                else
                    Q("#goods_tips").SetStyleAttr("display", "none");
            }
        }

        //虚拟货品隐藏规格仓库流程的输入框
        void hiddenWmsProcessMaskBtn(Element element)
        {
            // Targets the second and third buttons in the mask widget's div; they are both
            // disabled and hidden.
            Element openBtn = element.Q("div button:nth-child(2)");
            openBtn.SetAttr("disabled", "disabled");
            openBtn.SetStyleAttr("display", "none");
            Element closeBtn = element.Q("div button:nth-child(3)");
            closeBtn.SetAttr("disabled", "disabled");
            closeBtn.SetStyleAttr("display", "none");
        }
        //非虚拟货品显示规格仓库流程的输入框
        void showWmsProcessMaskBtn(Element element)
        {
            // Reverses hiddenWmsProcessMaskBtn: the disabled attribute is removed and the buttons
            // are shown as blocks.
            Element openBtn = element.Q("div button:nth-child(2)");
            openBtn.RemoveAttr("disabled");
            openBtn.SetStyleAttr("display", "block");
            Element closeBtn = element.Q("div button:nth-child(3)");
            closeBtn.RemoveAttr("disabled");
            closeBtn.SetStyleAttr("display", "block");
        }

        /// <summary>
        /// Re-evaluates the tip after any row's mask changes, reading the goods type from the
        /// header inputs. A missing goods_type counts as 0 and hides the tip.
        /// </summary>
        [SelectChanged("[field=wms_process_mask]")]
        void OnChgWmsProcessMask(Element e)
        {
            int goodsType = 0;
            //获取页面上货品类型
            Element header = Q("#goods_baseinfo");
            Dictionary<String, Object> goods = header.Inputs("[field]:not([not_update]):not([not_insert])");
            if (goods["goods_type"] != null) goodsType = goods["goods_type"].ToInteger();

            if (goodsType == 1)//判断销售界面货品设置的类型是销售货品
            {
                bool isNotJoinOrder = false;//判断销售货品的规格是否填写为不计结构
                ForEach(element =>
                {
                    int mask = element.GetValue().ToInteger();
                    if ((mask & (128)) != 0)
                    {
                        isNotJoinOrder = true;
                    }
                }, "#goods_spec_list > tr:not(.header) > td > [field=wms_process_mask]");
                if (isNotJoinOrder)//如果规格有存在设置不计结构
                {
                    Q("#goods_tips").SetText(salesGoodsTips)
                            .SetStyleAttr("display", "block");
                }
                else
                {
                    Q("#goods_tips").SetStyleAttr("display", "none");
                }
            }
            else if (goodsType == 5)//判断是虚拟货品
            {
                Q("#goods_tips").SetText(virtualGoodsTips)
                        .SetStyleAttr("display", "block");
            }
            else
            {
                Q("#goods_tips").SetStyleAttr("display", "none");
            }


        }

        /// <summary>
        /// Uploads one image file and puts its URL in every checked spec row. Nothing changes if no
        /// row is checked, the file dialog is cancelled, or the upload returns null.
        /// </summary>
        [Click("#btn_upload_image")]
        void OnUploadImage()
        {
            List<Element> rows = A("#goods_spec_list > tr:checked");
            if (rows.Count == 0) {
                Alert("请选择规格");
                return;
            }
            string filePath = Utils.GetOpenFile(Hwnd(), "PNG,JPG,GIF|PNG;*.png;JPG;*.jpg;GIF;*.gif;|");
            //如果用户未选择任何文件直接点击确定的话是不会选择到的
            if (string.IsNullOrEmpty(filePath))
            {
                return;
            }
            string url = ImageService.UploadToCOS(Hwnd(), filePath);
            if(url == null) {
                return;
            }
            string urlPath = url;
            //URL加载图片
            Element picEle = new Element("picture");
            ImageService.SetElement(picEle, urlPath);

            // Each row gets the same URL and a "changed" attribute, so the image is saved with the
            // row.
            foreach (Element rowEle in rows) {
                rowEle.Field("img_url").SetValue(urlPath);
                rowEle.SetAttr("changed", "");
            }
        }

        /// <summary>
        /// resultMap holds a single entry built from the row, so the loop creates exactly one
        /// attribute row. The shown value comes from old data (looked up by the lowercased
        /// prop_name), else from a trimmed non-empty default_prop_value, else "无". Old data is only
        /// matched when its key equals the lowercased prop_name.
        /// </summary>
        private void BindAttrInfo(IDictionary<String, Object> oldData, Element ToEle, IDictionary<String, Object> row)
        {
            Dictionary<string, Object> resultMap = new Dictionary<string, Object>();
            //设置值
            string setValue = "无";
            resultMap.Add(row["prop_name"].ToString(), row["prop_values"].ToString());
            string key = row["prop_name"].ToString().ToLower();
            if (oldData != null && oldData.ContainsKey(key))
            {
                setValue = oldData[key].ToString();
            }
            else
            {
                //设置默认值
                String defaultPropValue = row["default_prop_value"].ToString().Trim();
                if (!String.IsNullOrEmpty(defaultPropValue)) setValue = defaultPropValue;
            }
            foreach (KeyValuePair<string, Object> entry in resultMap)
            {
                // The template is cloned and its id removed, so repeated calls do not create
                // duplicate ids.
                Element tr = Q("#div_attribute_template.temp").Clone().SetAttr("id");
                Element widget = tr.Q("widget");
                Element caption = widget.Q("caption");
                Element select = widget.Q("popup");

                tr.SetText(entry.Key, false);
                int selectIndex = -1;
                // prop_values is comma-separated. Sorting and then reversing gives descending
                // order, for example "L,M,S" becomes S, M, L with option values 0, 1, 2.
                string[] values = entry.Value.ToString().Split(',');
                Array.Sort(values);
                Array.Reverse(values);
                select.Q("optgroup").Clear();
                // "无" is always the first option, with value -1.
                select.Append(new Element("option", "无").SetAttr("value", -1, false), false);
                for (int x = 0; x < values.Length; x++)
                {
                    // selectIndex stays -1 when setValue matches no option, so "无" or a value not
                    // in the list maps to -1.
                    if (values[x].Equals(setValue)) selectIndex = x;

                    select.Append(new Element("option", values[x])
                        .SetAttr("value", x, false), false);
                }

                widget.SetAttr("prop_values", entry.Value);
                tr.SetAttr("prop_name", entry.Key);
                tr.SetAttr("class", "with_label");
                widget.SetAttr("editable", false);
                tr.Append(widget, false);
                ToEle.Append(tr, false);
                // The caption is set after the widget is appended and updated. Its text is
                // setValue even when no option matched.
                widget.Update(true);
                caption.SetAttr("value", selectIndex, true).SetText(setValue, true);
            }
        }

        #region 单品

        /// <summary>
        /// On the first click only, checks each option of #sel_prop6 whose text appears in the
        /// field's comma-separated value, for example "red,blue" checks the options with those
        /// texts.
        /// </summary>
        [Click("#sel_prop6")]
        void OnClickGoodsProp6()
        {
            if (!firstEnter)
            {
                return;
            }
            firstEnter = false;
            string propValues = Q("#sel_prop6").StringValue;
            string[] propSplit = propValues.Split(',');
            Dictionary<string, int> propDic = new Dictionary<string, int>();
            Q("#sel_prop6").ForEach(element =>
                {
                    string popupText = element.GetText();
                    int popupValue = element.AttrInt("value");
                    // Maps option text to its value attribute; Dictionary.Add throws if two
                    // options have the same text.
                    propDic.Add(popupText, popupValue);
                },
                "popup[type=select] option"
            );
            foreach (string propVal in propSplit)
            {
                if (propDic.ContainsKey(propVal))
                {
                    int index = propDic[propVal];
                    Element optionEle = Q(String.Format("#sel_prop6 popup[type=select] option[value='{0}']", index));
                    if (optionEle != null)
                    {
                        optionEle.SetState(ElementState.STATE_CHECKED);
                    }
                }
            }
        }

        /// <summary>
        /// Swaps priority data between the checked row and the one above, then swaps the rows. Both
        /// rows are marked changed so the new priorities get saved; with priorities 3 and 5 the
        /// rows leave holding 5 and 3.
        /// </summary>
        [Click("#btn_moveup")]
        void OnClickMoveUp()
        {
            Element chkd = Q("#goods_spec_list> tr:checked");
            if (chkd == null)
            {
                Alert("请选择行！");
                return;
            }
            Element prev = chkd.Prev();
            // The row at index 0 is the header, so a previous row below index 1 means the checked
            // row is already first.
            if (prev == null || prev.Index < 1)
            {
                return; //如果是第一行
            }
            int priorityData = prev.GetData("priority", 0);
            prev.SetAttr("changed", true).SetData("priority", chkd.GetData("priority", 0));
            chkd.SetAttr("changed", true).SetData("priority", priorityData);
            chkd.Swap(prev);
            Q("#goods_spec_list").Update(true);
        }

        /// <summary>
        /// Mirrors OnClickMoveUp downward; only the last row has no next sibling.
        /// </summary>
        [Click("#btn_movedown")]
        void OnClickMoveDown()
        {
            Element chkd = Q("#goods_spec_list> tr:checked");
            if (chkd == null)
            {
                Alert("请选择行！");
                return;
            }
            Element next = chkd.Next();
            if (next == null)
            {
                return; // 如果是最后一行
            }
            int priorityData = next.GetData("priority", 0);
            next.SetAttr("changed", true).SetData("priority", chkd.GetData("priority", 0));
            chkd.SetAttr("changed", true).SetData("priority", priorityData);
            chkd.Swap(next);
            Q("#goods_spec_list").Update(true);
        }

        /// <summary>
        /// Sends recId and priority of every changed row in one call, then reloads the list from
        /// the database. When no row is changed, nothing is sent.
        /// </summary>
        [Click("#btn_save_priority")]
        void OnClickSavePriority()
        {
            List<Object> detailParams = new List<Object>();
            Q("#goods_spec_list").ForEach(element =>
                {
                    int recId = element.RecId();
                    int priority = element.GetData("priority", 0);
                    detailParams.Add(new { recId, priority });
                },
                "tr[changed]"
            );
			if(detailParams.Count == 0)
			{
				return;
			}
            DB.Call("goods.Goods.updatePriority", detailParams);
            Alert("保存成功");
            Q("#goods_spec_list").DbRefresh();
        }

        /// <summary>
        /// A click on the button at index 2 in the last div of the #sel_spec_prop6 popup sets
        /// canRest on the widget. From then on OnClickSpecProp6 skips that widget;
        /// OnClickCopyAddSpec removes the attribute on copies.
        /// </summary>
        [Click("#sel_spec_prop6 popup > div:last-child > button")]
        void OnResetButtin(Element e)
        {
            Element parent = e.SelectParent("#sel_spec_prop6");
            if (parent != null && !parent.AttrExists("canRest") && e.Index == 2)
            {
                parent.SetAttr("canRest", "");
            }
        }

        /// <summary>
        /// Per-row form of OnClickGoodsProp6: options are looked up inside the clicked row only,
        /// and the canRest attribute turns the pre-check off.
        /// </summary>
        [Click("#sel_spec_prop6")]
        void OnClickSpecProp6(Element e)
        {
            if (e.AttrExists("canRest"))
            {
                return;
            }
            Element tr = e.SelectParent("tr");
            string propValues = e.StringValue;
            string[] propSplit = propValues.Split(',');
            Dictionary<string, int> propDic = new Dictionary<string, int>();
            tr.Q("#sel_spec_prop6").ForEach(element =>
                {
                    string popupText = element.GetText();
                    int popupValue = element.AttrInt("value");
                    propDic.Add(popupText, popupValue);
                },
                "popup[type=select] option"
            );
            foreach (string propVal in propSplit)
            {
                if (propDic.ContainsKey(propVal))
                {
                    int index = propDic[propVal];
                    Element optionEle = tr.Q(String.Format("#sel_spec_prop6 popup[type=select] option[value='{0}']", index));
                    if (optionEle != null)
                    {
                        optionEle.SetState(ElementState.STATE_CHECKED);
                    }
                }
            }
        }

        #endregion

        /// <summary>
        /// Fills a header field's options when it first gets focus, with the source number taken
        /// from its src attribute.
        /// </summary>
        [GotFocus("#goods_baseinfo [delay_fill]")]
        void OnClickGetGoodsProp(Element e)
        {
            //编码、属性1到属性6 (type=0)
            e.FillDelay(CustomAttrType.GOODS_PROP, e.AttrInt("src"));
        }

        /// <summary>
        /// Rebinding the aux units for the new base unit does not restore an earlier aux selection.
        /// </summary>
        [SelectChanged("#sel_unit")]
        void OnSelectedChanged()
        {
            int unit = Q("#sel_unit").IntegerValue;
            Q("#sel_aux_unit").Xcall("bind_select", "setting.MeasureUnit.getAuxByBaseId", unit);
        }

        /// <summary>
        /// Per-row form: the row's aux unit list follows that row's base unit.
        /// </summary>
        [SelectChanged("[field=unit]")]
        void OnSpecSelectedChanged(Element e)
        {
            Element tr = e.SelectParent("tr");
            int unit = tr.Field("unit").IntegerValue;
            tr.Field("aux_unit").Xcall("bind_select", "setting.MeasureUnit.getAuxByBaseId", unit);
        }

        /// <summary>
        /// Aux unit fields in spec rows are filled on focus from the row's current base unit.
        /// </summary>
        [GotFocus("#goods_spec_list [delay_fill]")]
        void OnLoadAuxUnit(Element e)
        {
            Element tr = e.SelectParent("tr");
            int unit = tr.Field("unit").IntegerValue;
            e.FillDelay(unit);
        }

        /// <summary>
        /// Validates, then builds the goods dictionary and a spec list and calls insert or update.
        /// Each check that fails ends the method with a message before any database call. The
        /// dialog closes with 1 after any call, whether or not errors came back.
        /// </summary>
        [Click("#btn_save")]
        void OnClickSave()
        {
            if (!Validate(false))
            {
                return;
            }

            Element header = Q("#goods_baseinfo");
            Element body = Q("#goods_spec_list");
            //检查是否有无效命名
            Element invalide = body.Q("tr>td[invalid]");
            // A no_right cell that is also marked changed means a column the user may not edit was
            // edited; the save is blocked below.
            Element no_right = body.Q("tr>td[no_right][changed]");
            //不应该执行的先清空
            var nonRight = body.A("tr>td[no_right]");
            var noRightPriceFields = new HashSet<string>();
            foreach (Element d in nonRight)
            {
                d.SetValue(null);
                if (d.Field("retail_price") != null) noRightPriceFields.Add("retail_price");
                if (d.Field("wholesale_price") != null) noRightPriceFields.Add("wholesale_price");
                if (d.Field("market_price") != null) noRightPriceFields.Add("market_price");
                if (d.Field("member_price") != null) noRightPriceFields.Add("member_price");
                if (d.Field("lowest_price") != null) noRightPriceFields.Add("lowest_price");
                if (d.Field("custom_price1") != null) noRightPriceFields.Add("custom_price1");
                if (d.Field("custom_price2") != null) noRightPriceFields.Add("custom_price2");
            }
            if (no_right != null)
            {
                // Child(0) is the header row; its cell at the same index gives the column caption
                // for the message.
                string col_name = body.Child(0).Child(no_right.Index).GetText();
                Alert("无" + col_name + "字段权限");
                return;
            }
            if (invalide != null && invalide.GetValue().ToString() != String.Empty)
            {
                string col_name = body.Child(0).Child(invalide.Index).GetText();
                Alert(col_name + "数据无效");
                return;
            }
            bool volumeOutLimit = false;
            int count = 0;
            int zeroPriceSpecCounter = 0;
            bool barcodeLengthLimit = false;
            // Only live data rows are scanned. A retail_price of 0 or less marks the row
            // zero_price_warn unless the cell is no_right. Any dimension of 10000 or more, or a
            // barcode over 50 characters, sets a flag.
            body.ForEach(element =>
                {
                    count++;
                    if (!element.Field("retail_price").AttrExists("no_right") &&
                        element.Field("retail_price").DecimalValue <= 0)
                    {
                        element.SetAttr("zero_price_warn");
                        zeroPriceSpecCounter++;
                    }
                    else
                    {
                        element.RemoveAttr("zero_price_warn");
                    }

                    if (element.Field("length").DecimalValue >= 10000 ||
                        element.Field("width").DecimalValue >= 10000 ||
                        element.Field("height").DecimalValue >= 10000)
                    {
                        volumeOutLimit = true;
                    }
                    if (element.Field("barcode").Value.ToString().Length > 50)
                    {
                        barcodeLengthLimit = true;
                    }
                }, "tr:not([deleted]):not(.header)");
            // The checks run in this order, so a user can confirm zero prices and still be stopped
            // by the barcode length check.
            if (count == 0)
            {
                Alert("货品至少需要一个规格!");
                return;
            }
            if (volumeOutLimit)
            {
                Alert("长、宽、高均不可达到10000cm(即100米)");
                return;
            }
            if (zeroPriceSpecCounter > 0 && !Confirm("红色背景的单品零售价为 0，确定要这么做？"))
            {
                return;
            }
            if (barcodeLengthLimit)
            {
                Alert("货品条码长度不能超过50个字符");
                return;
            }
            int goodsId = header.RecId();
            Dictionary<String, Object> goods = header.Inputs("[field]:not([not_update]):not([not_insert])");
            if (goods["goods_no"] != null) goods["goods_no"] = goods["goods_no"].ToString().Trim();
            goods["washing_label_group_id"] = washingLabelGroupId;
            List<Dictionary<String, Object>> specParams = new List<Dictionary<string, object>>();
            // Deleted rows send only spec_id with deleted 1. Unsaved rows never get here, since
            // OnClickDelSpec destroys them.
            body.ForEach(element =>
            {
                Dictionary<String, Object> spec = new Dictionary<string, object>
                {
                    {"spec_id", element.RecId()},
                    {"deleted", 1}
                };
                specParams.Add(spec);
            }, "tr[deleted]");
            body.ForEach(element =>
            {
                Dictionary<String, Object> spec = element.Inputs("[field]:not([not_update]):not([not_insert])");
                if (spec["spec_no"] != null) spec["spec_no"] = spec["spec_no"].ToString().Trim();
                spec["spec_id"] = element.RecId();
                spec["deleted"] = 0;
                // When large_type or sn_type is required and its caption still holds the -9
                // placeholder from OnClickAddSpec, -9 is sent instead of the widget value.
                if (requieredFields.Contains("32") && element.Q("[field='large_type'] > caption").Attr("value") == "-9")
                {
                    spec["large_type"] = -9;
                }
                if (requieredFields.Contains("33") && element.Q("[field='sn_type'] > caption").Attr("value") == "-9")
                {
                    spec["sn_type"] = -9;
                }
                specParams.Add(spec);
            }, "tr:not([deleted])[changed]");

            //修改优先级的部分
            body.ForEach(element =>
            {
                int recId = element.RecId();
                Object specNo = element.Field("spec_no").GetValue();
                Dictionary<String, Object> spec = specParams.Find(m => m["spec_id"].Equals(recId)
                    && m.ContainsKey("spec_no") && m["spec_no"].Equals(specNo));
                if (spec == null)
                {
                    spec = element.Inputs("[field]:not([not_update]):not([not_insert])");
                }
                spec["priority"] = element.GetData("priority", 0);
            }, "tr[changed]");

           // Category attributes are sent as prop_name to caption text, with the category id taken
           // from the first child of #goods_category.
           Dictionary<String, Object> catDict = new Dictionary<string, object>();
            ForEach(ele =>
            {
                string key = ele.Attr("prop_name");
                string value = ele.Q("widget > caption").Text;
                catDict.Add(key, value);
            }, "#div_attribute > div");
            string catId = Q("#goods_category").Child(0).Attr("value");

            //检查商家备注是否存在换行符，如果存在，则提示用户，让用户检查商家备注是否正确
            string noticeMsg = string.Empty;
            // spec_no values of rows whose remark contains CRLF are joined with no separator, for
            // example "A1" and "B2" give "A1B2".
            specParams.ForEach(s =>
            {
                if (s.ContainsKey("remark") && s["remark"].ToString().Contains("\r\n"))
                {
                    noticeMsg += s["spec_no"].ToString();
                }
            });
            // The prompt appears when no suppression time is stored or that time has passed.
            // Ticking the box stores the next midnight, for example on day D it stores D+1
            // 00:00:00, so it stays quiet for the rest of D.
            if (noticeMsg != String.Empty)
            {
                //填写”今日到期提醒判断时间“
                if (string.IsNullOrEmpty(LDB.Cfg.Get("goods_remark_today_will_notice", String.Empty)) ||
                    DateTime.Compare(DateTime.Parse(LDB.Cfg.Get("goods_remark_today_will_notice", String.Empty)), System.DateTime.Now) <= 0)
                {
                    RemarkInput msgInput = new RemarkInput() { Title = "", Value = "商家编码" + noticeMsg + "商品备注中存在换行符，可能造成订单、货品库存页面的行高度变大，是否继续保存？" };
                    //增加勾选 今日不再提醒
                    CheckInput doNotRemind = new CheckInput()
                    {
                        Title = "今日不再提醒",
                        Value = false // 初始值是未勾选
                    };
                    // Cancelling the dialog stops the save; confirming without the box ticked
                    // saves but stores nothing.
                    if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { msgInput, doNotRemind }) == IDOK)
                    {
                        if (doNotRemind.Value)
                        {
                            string cacheValue = System.DateTime.Now.AddDays(1).ToString("yyyy-MM-dd") + " 00:00:00";
                            LDB.Cfg["goods_remark_today_will_notice"] = cacheValue;
                        }
                    }
                    else
                    {
                        return;
                    }
                }
            }
            IList errorList = new ArrayList();
            // Insert sends the category with the goods; update sends the fields the user had no
            // right to and then saves the category in a separate call keyed by args.goodsId.
            if (goodsId == 0) //新增
            {
                errorList = (IList)DB.Call("goods.Goods.insert", goods, specParams, true, catId, catDict);
            }
            else //修改
            {
                goods["goods_id"] = goodsId;
                errorList = (IList)DB.Call("goods.Goods.update", goods, specParams, true, noRightPriceFields);
                DB.Call("goods.Category.updateGoodsCatInfo", args.goodsId, catId, catDict);
            }

            // An empty error list means success. Otherwise the errors are shown in a table using
            // the order_no and error columns of each entry.
            if (errorList.Count == 0)
            {
                priority = 0;
                Alert("保存成功！");
            }
            else
            {
                //格式化导入结果
                GoodsErrorListParam param = new GoodsErrorListParam()
                {
                    Title = "解析失败原因列表",
                    Key = "order_id",
                    Head = new CommonUtil.TupleList()
                    {
                        {"order_no", "供应商/商家编码"},
                        {"error", "错误原因"},
                    },
                    Rows = errorList,
                };
                DoModal<GoodsErrorListWindow, GoodsErrorListParam>(null, param);
            }

            EndDialog(1);
        }

        #region 创建规格行

        /// <summary>
        /// Adds a blank spec row from the template, with an editable state and the next negative
        /// priority. Its warehouse mask defaults to the configured value, 0 when unset.
        /// </summary>
        [Click("#btn_spec_new")]
        void OnClickAddSpec()
        {
            int wms_process_mask = DB.Cfg.Get("goods_spec_wms_process_mask", 0);
            Element tr = Q("#goods_spec_template > tr").Clone().SetAttr("edit")
                .SetData("priority", --priority).AppendTo(Q("#goods_spec_list"));

            tr.Field("wms_process_mask").SetValue(wms_process_mask);
            tr.ForEach(e => { e.SetState(0, ElementState.STATE_DISABLED); }, "td > widget");

            // Required large_type and sn_type get the -9 placeholder with an empty caption and no
            // selection; OnClickSave passes the -9 on.
            if (requieredFields.Contains("32"))//等级
            {
                tr.Q("[field='large_type'] > caption").SetAttr("value", -9).RemoveAttr("selected").SetText("");
            }
            if (requieredFields.Contains("33"))//SN
            {
                tr.Q("[field='sn_type'] > caption").SetAttr("value", -9).RemoveAttr("selected").SetText("");
            }
        }

        #endregion

        #region 修改规格信息

        /// <summary>
        /// Opened by a double-click or the button; makes the checked row editable by enabling its
        /// widget, edit and plaintext cells. In view mode nothing changes.
        /// </summary>
        [DblClickTR("#goods_spec_list")]
        [Click("#btn_spec_chg")]
        void OnCickUpdateSpec()
        {
            Element chkd = Q("#goods_spec_list > tr:checked");
            if (chkd == null)
            {
                Alert("请选择要修改的单品!");
                return;
            }

            if (!args.view)
            {
                chkd.SetAttr("edit").ForEach(e => { e.SetState(0, ElementState.STATE_DISABLED); }, "td > widget");
                chkd.SetAttr("edit").ForEach(e => { e.SetState(0, ElementState.STATE_DISABLED); }, "td > edit");
                chkd.SetAttr("edit").ForEach(e => { e.SetState(0, ElementState.STATE_DISABLED); }, "td > plaintext");
            }
        }

        #endregion

        #region 修改商品图片

        /// <summary>
        /// Lets the user type an image URL for a row's picture outside view mode. OK stores the
        /// entered text (even empty) and marks the row changed; cancel leaves the row as it was.
        /// </summary>
        [Click("#goods_spec_list picture")]
        void OnChgPicture(Element e)
        {
            if (args.view)
            {
                return;
            }
            TextInput picUrl = new TextInput
            {
                Title = "请输入图片URL："
            };
            if (DoModal<TextInputWindow, InputField[]>(null, new InputField[] { picUrl }) == IDOK) //确定状态
            {
                e.Value = picUrl.Value;
                e.SelectParent("tr").SetAttr("changed", "");
            }
        }

        /// <summary>
        /// Records which spec field in an edit row was last left, for OnApply.
        /// </summary>
        [LostFocus("#goods_spec_list > tr[edit] [field]")]
        void OnLostFocus(Element el)
        {
            lastChangeUid = el.UID;
        }

        /// <summary>
        /// Editing a remark also records it for OnApply and marks its row changed.
        /// </summary>
        [EditValueChanged("#goods_spec_list > tr plaintext[field='remark']")]
        void OnRemarkEditChanged(Element e)
        {
            lastChangeUid = e.UID;
            e.SelectParent("tr").SetAttr("changed", "");
        }

        [Click("#btn_apply_all")]
        void OnApplyAll()
        {
            // Targets every live data row, whether it is in edit mode or not.
            string selector = "#goods_spec_list>tr:not([deleted]):not(.header)";
            OnApply(selector);
        }

        [MouseClick("#btn_apply_selected")]
        void OnApplySelected()
        {
            // Applies only to checked data rows and warns when none is checked.
            string selector = "#goods_spec_list>tr:checked:not(.header)";
            if (Q(selector) == null) {
                Alert("请先选中行！");
                return;
            }
            OnApply(selector);
        }

        /// <summary>
        /// Copies the value of the last recorded field into the same field of every row the
        /// selector matches, and marks those rows changed. For example, after setting retail_price
        /// to 9.9 in one row, apply-all sets 9.9 in every live row. Nothing happens if that element
        /// no longer exists.
        /// </summary>
        void OnApply(string selector)
        {
            Element el = Element.ElementByUID(Hwnd(), lastChangeUid);
            if (el == null)
            {
                return;
            }
            Element goodsListEle = Q("#goods_spec_list");
            string field = el.Attr("field");
            var val = el.Value;
            goodsListEle.ForEach(e => { e.SetValue(val); }, $"{selector} [field={field}]");
            goodsListEle.ForEach(e => { e.SetAttr("changed", ""); }, selector);
        }

        #endregion

        #region 设置主条码

        /// <summary>
        /// Fills the barcode of each checked live row according to the configured rule, after a
        /// confirmation.
        /// </summary>
        [Click("#btn_set_barcode")]
        void OnClickSetBarcode()
        {
            int barcodeCreateMode = DB.Cfg.Get("goods_barcode_create_rule", 0);
            //1、检查是否有已选择的货品
            var specIds = Q("#goods_spec_list").SelectedRowsId();
            int selectedCount = specIds.Count;
            if (specIds.Count == 0)
            {
                Alert("请选择要设置主条码的单品");
                return;
            }
            else
            {
                if (!Confirm("确定要设置所选单品主条码"))
                {
                    return;
                }
            }
            //3、获取基本信息中的商家编码
            String goodsNo = Q("#goods_baseinfo").Field("goods_no").StringValue;
            
            // Mode 1 joins goods_no and spec_code, for example "G100" and "01" give "G10001".
            // Modes 2 and 4 ask the database once per row. An unknown mode gives an empty barcode.
            ForEach(element =>
            {
                string barcode = "";
                switch (barcodeCreateMode)
                {
                    case 0:   // 规格编码
                        barcode = element.Field("spec_code").StringValue;
                        break;
                    case 1:   // 货品编码 + 规格编码 
                        barcode = goodsNo + element.Field("spec_code").StringValue;
                        break;
                    case 2:   // 系统全局主键
                        barcode = DB.Call("setting.SysNoCfg.getSysNO", "barcode") as string;
                        break;
                    case 3:  // 商家编码
                        var spec_no = element.Field("spec_no").StringValue;
                        barcode = spec_no;
                        break;
                    case 4:  // 调用接口生产： 首位数字 + 唯一数(数据库生成)+ 检验码（12位）
                        barcode = DB.Call("goods.Barcode.generate") as string;
                        if (String.IsNullOrEmpty(barcode)) {
                            Alert("请检查条码设置是否正确");
                            // This return leaves only the lambda, so that row is skipped and the
                            // loop goes on with the next checked row after the alert.
                            return;
                        }
                        break;
                }
                element.SetAttr("changed").Field("barcode").SetValue(barcode);
            }, "#goods_spec_list>tr:checked:not([deleted]):not(.header)");
        }

        #endregion

        #region 复制新建规格行

        /// <summary>
        /// Appends a copy of the checked row as a new spec: rec_id 0, editable, marked changed,
        /// with the next negative priority. Dropdown values are copied again from the source row.
        /// </summary>
        [Click("#btn_spec_cpnew")]
        void OnClickCopyAddSpec()
        {
            Element elSelect = Q("#goods_spec_list > tr:checked");
            if (elSelect == null)
            {
                Alert("请先选择单品!");
                return;
            }
            string name = "";
            string url = elSelect.Q("[field=img_url]").Attr("original_url");
            Element cloneEl = elSelect.Clone();
            cloneEl.SetAttr("rec_id", 0);
            cloneEl.SetAttr("edit").SetAttr("changed")
                .SetData("priority", --priority)
                .AppendTo(Q("#goods_spec_list"))
                .ForEach(e =>
                {
                    e.SetState(0, ElementState.STATE_DISABLED, false);
                    if (e.Attr("type").Equals("select-dropdown"))
                    {
                        name = e.Attr("field");
                        var cloneField = cloneEl.Q("[field= " + name + "]");
                        cloneField.SetState(0, ElementState.STATE_DISABLED, false);
                        cloneField.SetValue(elSelect.Q("[field= " + name + "]").GetValue(), false);
                        // Removing canRest lets the copied row's prop6 dropdown pre-check its
                        // options again on click.
                        cloneField.RemoveAttr("canRest", false);
                    }
                }, "td > widget");
            // The copy's cells lose the current-cell markers taken over from the source row.
            cloneEl.ForEach(e =>
            {
                e.RemoveAttr("current", false);
                e.RemoveAttr("current-top", false);
                e.RemoveAttr("current-bottom", false);
                e.RemoveAttr("current-left", false);
                e.RemoveAttr("current-right", false);
            }, "td");
            // The picture is set from the source row's original_url.
            cloneEl.Q("[class=pic] > picture").Value = url;
            cloneEl.Update(true);
        }

        #endregion

        #region 删除选中的规格行

        /// <summary>
        /// Deletes the checked spec rows while keeping at least one live row. For example, with 3
        /// live rows and 3 selected, 3 - 3 = 0 and the delete is refused.
        /// </summary>
        [Click("#btn_spec_del")]
        void OnClickDelSpec()
        {
            Element body = Q("#goods_spec_list");
            var selRecId = body.SelectedRowsId();
            var allRow = A("#goods_spec_list > tr:not(.header):not([deleted])");
            if (allRow.Count - selRecId.Count < 1)
            {
                Alert("货品至少要有一个规格");
                return;
            }
            if (selRecId == null || selRecId.Count == 0)
            {
                Alert("请先选择单品!");
                return;
            }
            if (!Confirm("确定删除所选单品吗？"))
            {
                return;
            }
            List<Element> deletingList = new List<Element>();
            // Saved rows (RecId > 0) are only marked deleted and unchecked, so OnClickSave sends
            // deleted 1 for them. Unsaved rows are gathered and destroyed after the walk, so the
            // list does not change while it is being walked.
            body.ForEach(element =>
            {
                if (element.RecId() > 0)
                {
                    element.SetAttr("deleted").SetState(0, ElementState.STATE_CHECKED);
                }
                else
                {
                    deletingList.Add(element);
                }
            }, "tr:not(.header):checked");
            deletingList.ForEach(e => { e.Destroy(); });
            body.Xcall("fix_seq");
        }

        #endregion

        #region 自动生成规格

        /// <summary>
        /// Creates spec rows for every combination of the attribute values picked in the generator
        /// dialog, after first saving custom attribute values.
        /// </summary>
        [Click("#btn_spec_gen")]
        void OnClickSpecGen()
        {
            int specCreateMode = DB.Cfg.Get("goods_spec_no_create_rule", 0);
            int barcodeCreateMode = DB.Cfg.Get("goods_barcode_create_rule", 0);
            // Mode 3 makes each number copy the other, so both set to 3 is refused.
            if (specCreateMode == 3 && barcodeCreateMode == 3)
            {
                Alert("商家编码和主条码生成方式设置错误，不能全部设置为等于对方！");
                return;
            }
            Element body = Q("#goods_spec_list");
            string goodsNo = Q("[field=goods_no]").StringValue;
            if (goodsNo == String.Empty && !Confirm("编号为空，是否继续生成？"))
            {
                return;
            }
            bool specNoIsNull = false;
            // The return only ends the lambda for that row; the flag already records that some
            // spec_no is empty.
            ForEach(element =>
            {
                var specNoValue = element.Field("spec_no").StringValue;
                if (string.IsNullOrEmpty(specNoValue))
                {
                    specNoIsNull = true;
                    return;
                }
            }, "#goods_spec_list > tr:not(.header)");
            if (specNoIsNull && !Confirm("存在商家编码未填写的行，是否继续添加？"))
            {
                return;
            }
            // 1. prop1 - prop6 当固定数组
            // 2. 可选属性列表 一组是属性类型和属性名称构成 一组是规格编码后缀，主条码后缀 规格名称后缀 
            List<List<object>> paramList = new List<List<object>>();
            // Even entries of paramList hold each attribute's value list, odd entries a custom
            // {type, "name&code"} pair, and the last entry the prop1 to prop6 values.
            if (DoModal<GoodsSpecAutoWindow, List<List<object>>>(null, paramList) == IDOK)
            {
                int specNum = 1;
                int paramListCount = paramList.Count;
                // specNum is the product of the list sizes. For example, 3 colors and 2 sizes give
                // 6 specs.
                for (int i = 0; i < paramListCount - 1; i = i + 2)
                {
                    specNum = specNum * paramList[i].Count;
                }
                var prop1 = paramList[paramListCount - 1][0];
                var prop2 = paramList[paramListCount - 1][1];
                var prop3 = paramList[paramListCount - 1][2];
                var prop4 = paramList[paramListCount - 1][3];
                var prop5 = paramList[paramListCount - 1][4];
                var prop6 = paramList[paramListCount - 1][5];    

                int addCount = 0;
                int[] listTypes = new int[paramListCount / 2];
                string[] listCodes = new string[paramListCount / 2];

                // Custom entries of a non-zero type must split on "&" into exactly two non-blank
                // parts. Valid ones are stored at the front of the arrays; all are checked before
                // any insert, so a bad entry saves nothing.
                for (int i = 1; i < paramListCount - 1; i = i + 2)
                {
                    listTypes[addCount] = paramList[i][0].ToInteger();
                    listCodes[addCount] = paramList[i][1].ToString();
                    if (listTypes[addCount] != 0)
                    {
                        var split = listCodes[addCount].Split('&');
                        // 长度等于2 并且不是&开头，结尾不是&
                        if (split.Length != 2||split[0].Trim()==string.Empty|| split[1].Trim() == string.Empty)
                        {
                            Alert("请检查是否符合输入格式-->属性名称&属性编号，\n且属性名称、属性编号中不包含&！");
                            return;
                        }
                        addCount++;
                    }
                }
                for (int i = 0; i < addCount; i++)
                {
                    var split = listCodes[i].Split('&');
                    IDictionary<string, Object> propMap = new Dictionary<string, Object>();
                    propMap.Add("prop_id", listTypes[i]);
                    propMap.Add("prop_code", split[1]);
                    propMap.Add("prop_value", split[0]);
                    DB.Call("goods.GoodsProp.insertProp", propMap);
                }

                // Each i is decoded in mixed radix from the last list backward and the parts are
                // prepended, so names read in list order. With sizes 3 and 2, i=5 gives size index
                // 1 and color index 2. i counts down, so the last combination is added first.
                for (int i = specNum - 1; i >= 0; i--)//循环生成规格
                {
                    string specNo = string.Empty;
                    string barcode = string.Empty;
                    string specCode = string.Empty;
                    string specName = string.Empty;
                    int index = i;
                    for (int j = paramListCount - 3; j >= 0; j = j - 2)
                    {
                        
                        int paramSize = paramList[j].Count;
                        int paramIndex = index % paramSize;
                        string[] specInfo = (string[])paramList[j][paramIndex];

                        //添加字符，仅在手动输入模式下才可用"&"拆成2个,否则添加默认名
                        if (specInfo[0].Length == 13 && specInfo[0] == "货品详细界面自动生成时添加")
                        {
                            var customInfo= specInfo[1]; 
                            var infos = customInfo.Split('&');
                            if(infos.Length == 2)
                            {
                                specName = specName.Insert(0, infos[0]);
                                specCode = specCode.Insert(0, infos[1]);      
                            }                            
                        }
                        else
                        {
                            specName = specName.Insert(0, specInfo[1]);
                            specCode = specCode.Insert(0, specInfo[0]);
                        }
                        index = index / paramSize;
                    }
                    switch (specCreateMode)
                    {
                        case 0:
                            specNo = specCode;
                            break;
                        case 1:
                            specNo = goodsNo + specCode;
                            break;
                        case 2:
                            specNo = DB.Call("setting.SysNoCfg.getSysNO", "spec") as String;
                            break;
                    }
                    switch (barcodeCreateMode)
                    {
                        case 0:   // 规格编码
                            barcode = specCode;
                            break;
                        case 1:   // 货品编码 + 规格编码 
                            barcode = goodsNo + specCode;
                            break;
                        case 2:   // 系统全局主键
                            barcode = DB.Call("setting.SysNoCfg.getSysNO", "barcode") as String;
                            break;
                        case 3:  // 商家编码
                            barcode = specNo;
                            break;
                        case 4:  // 调用接口生产： 首位数字 + 唯一数(数据库生成)+ 检验码（12位）
                            barcode = (String)DB.Row("goods.Barcode.generate")["auto_no"];
                            break;
                    }
                    // Mode 3 takes the spec number from the barcode, which is why the barcode is
                    // built first.
                    if (specCreateMode == 3)
                    {
                        specNo = barcode;
                    }
                    // Generated rows are marked changed and get decreasing priorities, so
                    // OnClickSave sends them. A single Update(true) follows, whether or not the
                    // dialog was confirmed.
                    Element ele = Q("#goods_spec_template > tr").Clone()
                        .SetAttr("changed").AppendTo(body, false);
                    ele.Q("[field=spec_no]").SetValue(specNo, false);
                    ele.Q("[field=barcode]").SetValue(barcode, false);
                    ele.Q("[field=spec_code]").SetValue(specCode, false);
                    ele.Q("[field=spec_name]").SetValue(specName, false);
                    ele.Q("[field=prop1]").SetValue(prop1, false);
                    ele.Q("[field=prop2]").SetValue(prop2, false);
                    ele.Q("[field=prop3]").SetValue(prop3, false);
                    ele.Q("[field=prop4]").SetValue(prop4, false);
                    ele.Q("[field=prop5]").SetValue(prop5, false);
                    ele.Q("[field=prop6]").SetValue(prop6, false);
                    ele.SetData("priority", --priority, false);
                    ele.ForEach(e => { e.SetState(0, ElementState.STATE_DISABLED, false); }, "td > widget");
                }
            }
            Update(true);
        }

        #endregion

        #region 设置水洗标

        /// <summary>
        /// Opens the washing label dialog with the current label and group. On OK both values are
        /// written back; the group is only stored when the goods is saved.
        /// </summary>
        [Click("#btn_washing_label")]
        void OnSelectGoodsWashingMark()
        {
            GoodsWashingMarkParams param = new GoodsWashingMarkParams()
            {
                washingLabel = Q("[field=washing_label]").GetValue().ToString().Trim(),
                washingLabelGroupId = washingLabelGroupId
            };
            if (DoModal<GoodsWashingLabelWindow, GoodsWashingMarkParams>(null, param) == IDOK)
            {
                Q("[field=washing_label]").SetValue(param.washingLabel);
                washingLabelGroupId = param.washingLabelGroupId;
            }
        }

        #endregion

        /// <summary>
        /// The class list is refreshed after the dialog closes whatever its result, so new classes
        /// show up; the brand and unit buttons below work the same way.
        /// </summary>
        [Click("#btn_new_clz")]
        void OnClickNewClass()
        {
            DoModal("GoodsClassWindow");
            Q("#sel_class").DbRefresh();
        }

        [Click("#btn_new_brand")]
        void OnClickNewBrand()
        {
            DoModal("GoodsBrandWindow");
            Q("#sel_brand").DbRefresh();
        }

        [Click("#btn_new_unit")]
        void OnClickNewUnit()
        {
            DoModal("BasicUnitWindow");
            Q("#sel_unit").DbRefresh();
        }

        [Click("#btn_new_aux_unit")]
        void OnClickNewAuxUnit()
        {
            DoModal("SecondUnitWindow");
            Q("#sel_aux_unit").DbRefresh();
        }

        /// <summary>
        /// Changes the cursor over a single-line memo: within 28 units of its right edge the cursor
        /// type is 13, elsewhere 1. For example, right 300 and X 280 give 20, so type 13.
        /// </summary>
        [MouseEvent("plaintext.single", 0x10002u)]
        bool OnMouseMoveOnMemo(Element el, MouseArguments evt)
        {
            if (el.GetLocation(ElementAreas.VIEW_RELATIVE).Right - evt.X < 28)
            {
                evt.CursorType = 13;
            }
            else
            {
                evt.CursorType = 1;
            }
            return true;
        }

        /// <summary>
        /// A click in the same right-edge zone opens the expand editor with the memo text. Only a
        /// writable memo gets a callback, which stores the edited text, marks the row changed (or
        /// the element when it has no row) and posts EDIT_VALUE_CHANGED so the edit handlers run.
        /// </summary>
        [MouseEvent("plaintext.single", 0x10004u)]
        bool OnMouseClickOnMemo(Element el, MouseArguments evt)
        {
            if (el.GetLocation(ElementAreas.VIEW_RELATIVE).Right - evt.X < 28)
            {
                bool readOnly = el.GetState(ElementState.STATE_READONLY);
                string val = el.StringValue;
                Action<string> callback = null;
                if (!readOnly)
                {
                    callback = msg =>
                    {
                        el.SetValue(msg);
                        if (el.SelectParent("tr") == null)
                        {
                            el.SetAttr("changed");
                        }
                        else
                        {
                            el.SelectParent("tr").SetAttr("changed");
                        }
                        el.PostEvent(BehaviorEvents.EDIT_VALUE_CHANGED);
                    };
                }
                ExpandEditDisplayParams param = new ExpandEditDisplayParams
                {
                    Text = val,
                    Readonly = readOnly,
                    PersistPosition = true,
                    Callback = callback
                };
                // A visible editor is reloaded with the new memo; otherwise a new editor window is
                // made and kept in remarkPopWindow.
                if (remarkPopWindow != null && remarkPopWindow.IsVisible())
                {
                    remarkPopWindow.Load(param);
                    return true;
                }
                remarkPopWindow = MakeWindow<ExpandEditDisplayWindow, ExpandEditDisplayParams>(null, param);
            }
            return true;
        }

    }
}
