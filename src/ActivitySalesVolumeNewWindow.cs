/*
 * Dialog for creating new sales-volume strategies for a date range and shop. The type radio picks
 * global (1), brand (2), goods (3) or spec (4), and the change handler rebuilds the form for it.
 * Global uses one ratio input, while the other types use a detail table. Rows are added from
 * hidden template rows, and spec rows come from a spec-selection dialog. The last edited cell is
 * remembered so its value can be copied down the column. Save turns the global inputs, or each
 * table row, into a parameter dictionary and keeps only the first error it finds. It sends all of
 * them in one create call and closes with 1 on success.
 */
using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;
namespace LorreZo.Control
{
    /// <summary>
    /// 销量波动平衡策略 新建界面
    /// </summary>
    [Window(View = "setting/stock/activity_sales_volume_new.html", Title = "新建销量波动平衡策略", Width = 900, Height = 450, Style = Style.WS_POPUP | Style.WS_CAPTION | Style.WS_SYSMENU | Style.WS_THICKFRAME)]
    internal class ActivitySalesVolumeNewWindow : BaseWindow<object>
    {
        /// <summary>
        /// Set by every cell edit in the detail table and read by the apply-all button; it is
        /// cleared on each type change, because the rows it pointed into are destroyed then.
        /// </summary>
        private uint lastChangeUid;         //批量修改明细，最近一次修改的控件编号
        protected override void OnLoad()
        {
            // Lays out the form for whatever type the view starts with; a value of 0 leaves the
            // view's own layout.
            OnClickChgType();
        }
        //单选按钮，点击事件
        [SelectChanged("#radio_type")]
        void OnClickChgType()
        {
            int changeType = Q("#radio_type_value").IntegerValue;
            // A value of 0 means no type is chosen, so nothing is rebuilt.
            if (changeType == 0) return;
            lastChangeUid = 0;
            switch (changeType)
            {
                case 1://全局
                    // Global removes every detail row except the header, shows the single ratio
                    // and ignore inputs, and hides the table and its buttons.
                    A("#sales_volume_radio_list  > tr:not(.header)").ForEach(o => o.Destroy(true, true));
                    Q("#sales_radio").SetStyleAttr("display", "block");
                    Q("#is_ignore").SetStyleAttr("display", "block");
                    Q("#sales_volume_radio_list").SetStyleAttr("display", "none");
                    Q("#btn_add_new").SetStyleAttr("display", "none");
                    Q("#btn_del").SetStyleAttr("display", "none");
                    Q("#btn_apply_all").SetStyleAttr("display", "none");
                    break;
                case 2://按品牌
                    // For brands the name and spec columns are hidden and the id column is
                    // relabelled. OnShowElements then empties the table and OnAddNew adds one
                    // blank brand row to start with.
                    Q("#sales_volume_radio_list > tr[class='header'] >td[hf='name']").SetStyleAttr("display", "none");
                    Q("#sales_volume_radio_list > tr[class='header'] >td[hf='spec_name']").SetStyleAttr("display", "none");
                    Q("#sales_volume_radio_list > tr[class='header'] >td[hf='spec_code']").SetStyleAttr("display", "none");
                    Q("#sales_volume_radio_list > tr[class='header'] >td[hf='id']").SetText("品牌名称");
                    OnShowElements();
                    OnAddNew();
                    break;
                case 4://按规格
                    Q("#sales_volume_radio_list > tr[class='header'] >td[hf='name']").SetStyleAttr("display", "block");
                    Q("#sales_volume_radio_list > tr[class='header'] >td[hf='spec_name']").SetStyleAttr("display", "block");
                    Q("#sales_volume_radio_list > tr[class='header'] >td[hf='spec_code']").SetStyleAttr("display", "block");
                    Q("#sales_volume_radio_list > tr[class='header'] >td[hf='id']").SetText("商家编码");
                    // Spec rows are not added here; the user adds them with the add button, which
                    // opens the spec picker.
                    OnShowElements();
                    break;
                default: break;
            }
        }
        //新增明细（当选择类型为品牌或者规格时显示新增）
        [Click("#btn_add_new")]
        void OnAddNew()
        {
            int changeType = Q("#radio_type_value").IntegerValue;
            if (changeType == 0) return;
            switch (changeType)
            {
                case 2: //按品牌
                    // Appends a copy of the hidden brand template row, so every brand row has the
                    // same fields.
                    Q("#sales_volume_radio_temp_new > tr").Clone().AppendTo(Q("#sales_volume_radio_list"), true);
                    break;
                // Goods rows have no add path here, so the button does nothing for type 3.
                case 3://按货品
                    break;
                case 4://按规格
                    OnClickAddSpec();
                    break;
                default:
                    return;
            }
        }
        //删除选中的明细
        [Click("#btn_del")]
        void OnClickProviderGoodsDel()
        {
            // Only the checked rows are destroyed; the header row stays.
            A("#sales_volume_radio_list > tr:checked").ForEach(o => o.Destroy(true, true));
        }
        //得到上次操作过的Element控件Element元素的uid值
        [EditValueChanged("#sales_volume_radio_list > tr[edit] > td:not(.readonly)")]
        void OnPropChanged(Element e)
        {
            // Only the UID is kept, so apply-all can find the element again later by looking it up
            // in this window.
            lastChangeUid = e.UID;
        }
        //批量修改按钮，将上次操作行的数据应用于所有行
        [Click("#btn_apply_all")]
        void OnClickAppyall()
        {
            // Null when no cell has been edited since the last type change, or when that cell's
            // row was deleted.
            Element el = Element.ElementByUID(this.Hwnd(), lastChangeUid);
            if (el == null) return;

            string name = el.Attr("field");
            // Copies the value to every row's cell with the same field. For example, after typing
            // 0.8 into a cell with field=radio, every row's radio cell is set to "0.8".
            A(string.Format("#sales_volume_radio_list > tr [field={0}]", name)).ForEach(o => o.SetValue(el.StringValue));
        }
        //保存
        [Click("#btn_save")]
        void OnClickSave()
        {
            int type = Q("#radio_type_value").IntegerValue;
            if (type == 0)
                Alert("类型异常，请检查！");
            Element model = Q("#sales_volume_type");//得到的策略类型一栏
            Element volumeList = Q("#sales_volume_radio_list");
            // Both dates come from the strategy-type panel and are passed unchanged to the create
            // call, whatever the type.
            string beginDate = model.Field("event_date").StringValue;
            string endDate = model.Field("event_end_date").StringValue;
            int shopId = Q("#shop").IntegerValue;
            List<object> detailParams = new List<object>();
            string errorMessage = string.Empty;
            #region
            switch (type)
            {
                case 1://全局
                    // Global produces exactly one detail with target_id 0, built from the single
                    // ratio and ignore inputs.
                    if (!model.Field("sales_radio").BoolValue)
                    {
                        Alert("占比不能为空");
                        return;
                    }
                    Dictionary<string, object> param = new Dictionary<string, object>();
                    param["is_ignore"] = model.Field("is_ignore").BoolValue;
                    param["target_id"] = 0;
                    param["salse_ratio"] = model.Field("sales_radio").DecimalValue;
                    param["ignore_use_day"] = model.Field("ignore_use_day").IntegerValue;
                    param["target_type"] = type;
                    param["shop_id"] = shopId;
                    detailParams.Add(param);
                    break;
                case 2:
                    // Holds every brand id already turned into a detail, so the same brand chosen
                    // in two rows, or twice in one row, is caught.
                    List<object> brand_id = new List<object>();//所选品牌id
                    volumeList.ForEach(
                    element =>
                    {
                        Dictionary<string, object> inputs = element.Inputs("[field]:not([not_update]):not([not_insert])");//获得每行明细要插入的值
                        string id = inputs["id"].ToString();
                        // Rows whose brand was never picked are skipped silently and add no
                        // detail.
                        if (string.IsNullOrEmpty(id)) return;
                        // Once errorMessage is set every later row returns at once, so only the first
                        // error is reported and nothing is saved.
                        if (!string.IsNullOrEmpty(errorMessage) || !inputs["radio"].ToBool())
                        {
                            if (string.IsNullOrEmpty(errorMessage))
                            {
                                errorMessage = "销售占比不能为空！";
                            }
                            return;
                        }
                        // One row can carry several brands as a comma-separated list, and each
                        // becomes its own detail sharing that row's ratio and settings. For
                        // example, "12,15" yields two details with target_id "12" and "15", stored
                        // as strings.
                        string[] ids = id.Split(',');
                        foreach (string mid in ids)
                        {
                            if (!string.IsNullOrEmpty(errorMessage) || brand_id.Contains(mid))
                            {
                                if (string.IsNullOrEmpty(errorMessage))
                                {
                                    errorMessage = "品牌重复选中，请检查!";
                                }
                                // This return leaves the lambda for the whole row, so any later
                                // ids in the same row are not processed.
                                return;
                            }
                            Dictionary<string, object> param1 = new Dictionary<string, object>();
                            param1["is_ignore"] = inputs["is_ignore"].ToBool();
                            param1["salse_ratio"] = inputs["radio"].ToDecimal();
                            param1["target_id"] = mid;
                            param1["ignore_use_day"] = inputs["ignore_use_day"].ToInteger();
                            param1["target_type"] = type;
                            param1["shop_id"] = shopId;
                            brand_id.Add(mid);
                            detailParams.Add(param1);
                        }
                    }, "tr:not(.header)");
                    break;
                case 3:
                    volumeList.ForEach(
                    element =>
                    {
                        Dictionary<string, object> inputs = element.Inputs("[field]:not([not_update]):not([not_insert])");//获得每行明细要插入的值
                        Dictionary<string, object> param1 = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(errorMessage) || !inputs["radio"].ToBool())
                        {
                            if (string.IsNullOrEmpty(errorMessage))
                            {
                                errorMessage = "销售占比不能为空！";
                            }
                            return;
                        }
                        param1["is_ignore"] = inputs["is_ignore"].ToBool();
                        param1["salse_ratio"] = inputs["radio"].ToDecimal();
                        // For goods and specs the target id is the row's record id, not an id read
                        // from its inputs.
                        param1["target_id"] = element.RecId();
                        param1["ignore_use_day"] = inputs["ignore_use_day"].ToInteger();
                        param1["target_type"] = type;
                        param1["shop_id"] = shopId;
                        detailParams.Add(param1);
                    }, "tr:not(.header)");
                    break;
                case 4:
                    volumeList.ForEach(
                    element =>
                    {
                        Dictionary<string, object> inputs = element.Inputs("[field]:not([not_update]):not([not_insert])");//获得每行明细要插入的值
                        Dictionary<string, object> param1 = new Dictionary<string, object>();
                        if (!string.IsNullOrEmpty(errorMessage) || !inputs["radio"].ToBool())
                        {
                            if (string.IsNullOrEmpty(errorMessage))
                            {
                                errorMessage = "销售占比不能为空！";
                            }
                            return;
                        }
                        // Unlike the brand and goods cases, these two values are stored as read
                        // from the row, without converting to bool or decimal.
                        param1["is_ignore"] = inputs["is_ignore"];
                        param1["salse_ratio"] = inputs["radio"];
                        param1["target_id"] = element.RecId();
                        param1["ignore_use_day"] = inputs["ignore_use_day"].ToInteger();
                        param1["target_type"] = type;
                        param1["shop_id"] = shopId;
                        detailParams.Add(param1);
                    }, "tr:not(.header)");
                    break;
                default:
                    Alert("类型异常，请检查！");
                    return;
            }
            #endregion
            // Any row error stops the whole save before the database is called, so no part of the
            // batch is created.
            if (!string.IsNullOrEmpty(errorMessage))
            {
                Alert(errorMessage);
                return;
            }
            if (detailParams == null) return;
            try
            {
                // All details go in one call with the shared dates. A table whose rows were all
                // skipped for an empty id reaches this call with an empty list.
                DB.Call("setting.ActivitySales.create", beginDate, endDate, detailParams);
                Alert("保存成功！");
                // 1 is the Win32 value of IDOK, which the list window checks before refreshing.
                EndDialog(1);
            }
            catch (DbException ex)
            {
                ShowException(ex);
            }
        }
        //添加选中的规格
        void OnClickAddSpec()
        {
            GoodsSpecSelectParams goodsSpec = new GoodsSpecSelectParams();
            // Lets the user pick several specs at once; SpecIds is read only after the picker
            // returns IDOK.
            goodsSpec.Multiple = true;
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, goodsSpec) == Window.IDOK)
            {
                Element volumeList = Q("#sales_volume_radio_list");
                Element specList = Q("#sales_volume_radio_spec_temp > tr");
                Element newRow = null;
                foreach (int ggId in goodsSpec.SpecIds)
                {
                    Element row = specList.Clone();
                    // A spec that already has a row is skipped, so choosing it again adds nothing.
                    Element curRow = Q(string.Format("#sales_volume_radio_list > tr:not(.header)[id={0}]", ggId));//判断是否已有选中数据 去重
                    if (curRow == null)
                    {
                        // The new row is filled from the spec's stored data, and its id attribute
                        // is set to the spec id so the duplicate check above can find it on later
                        // picks.
                        row.AppendTo(volumeList, true).Bind("goods.GoodsSpec.get", ggId).SetAttr("id", ggId);
                        if (newRow == null) { newRow = row; }

                    }
                }
            }
        }
        void OnClickAddGoods()
        {
        }
        //显示界面上id为sales_volume_radio_list   btn_add_new 一栏
        void OnShowElements()
        {
            // Shared by brand and spec: empties the detail table, shows it with its add, delete
            // and apply-all buttons, and hides the global-only inputs.
            A("#sales_volume_radio_list > tr:not(.header)").ForEach(o => o.Destroy(true, true));
            Q("#sales_volume_radio_list").SetStyleAttr("display", "block");
            Q("#btn_add_new").SetStyleAttr("display", "block");
            Q("#btn_del").SetStyleAttr("display", "block");
            Q("#sales_radio").SetStyleAttr("display", "none");
            Q("#is_ignore").SetStyleAttr("display", "none");
            Q("#btn_apply_all").SetStyleAttr("display", "block");
        }
    }
}
