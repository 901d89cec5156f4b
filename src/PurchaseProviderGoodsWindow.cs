/*
 * Maintains the supplier-goods list, where each row pairs a provider with a system spec, and the
 * platform goods linked to the selected row. Rows open for editing carry an "edit" attribute and
 * have their widgets enabled. Rows that must be written carry "changed". Saving gathers only
 * changed rows and splits them into inserts (rec_id 0) and updates, then clears both markers. The
 * rightsField bits set in OnLoad gate adding and editing. editMap holds the last numeric cell left
 * by the user so apply-all can copy it. Clicking a row rebinds the bottom tabs through OnBindTab.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using CommonUtil;
using Htmlayout;
using LorreZo.Model;
using System.Collections;
namespace LorreZo.Control
{
    [Window(
        View = "purchase/purchase_provider/purchase_provider.html",
        Style = Style.WS_SYSMENU | Style.WS_THICKFRAME,
        Title = "供应商货品",
        Width = 900,
        Height = 600)]
    class PurchaseProviderGoodsWindow : BaseWindow<Object>
    {
        /// <summary>
        /// Holds the error-list window opened after a save or delete, so OnUnload can close it with
        /// this window.
        /// </summary>
        protected ErrorListWindow errorWin;
        /// <summary>
        /// Count column headers loaded in OnLoad and passed to every paged query of the main list.
        /// </summary>
        private Dictionary<string, string> sellCountHeaders;
        /// <summary>
        /// Bit mask of granted rights built from the two flags below, for example 3 when both
        /// adding and editing are allowed.
        /// </summary>
        private int rightsField;
        /// <summary>
        /// The "edit" key holds the name of the last numeric field edited, or an empty string. Each
        /// other key holds the last value typed into the field of that name.
        /// </summary>
        protected Dictionary<string, object> editMap = new Dictionary<string, object>();
        #region Message
        /// <summary>
        /// These values are combined with |= and tested with &amp;, so each must be a distinct bit.
        /// </summary>
        public int purchase_progoods_new = 1; // 新增
        public int purchase_progoods_update = 2; // 修改
        #endregion

        protected override void OnLoad()
        {
            // Maps the two bottom-tab lists to their query names.
            this.BindAttach(new Dictionary<string, string>{
                {"#platform_goodslist","purchase.ProviderGoods.queryPlatformGoodsList"},
                {"#log_list" , "purchase.ProviderGoods.queryLog"}
            });
            ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP,string.Empty,".spec_prop", string.Empty);
            this.sellCountHeaders = ControlUtils.LoadCustomCountName(this, ".sell_count");
            // Pictures are hidden unless the saved setting is true. The setting defaults to false
            // and is written by OnClickTarget.
            bool showPic = LDB.Cfg.Get("purchasemodify_goodspic_show", false);
            if (!showPic)
            {
                this.Q("body").SetAttr("nopic", "true");
            }
            // Seeded before any cell loses focus, so that OnClickAppyall's lookup of "edit" finds
            // the key and sees no pending value.
            editMap["edit"] = string.Empty;
            // Fills the list at once with the default toolbar filters.
            OnClickSearch();
            PurchasePriceRight();
            // Either right makes the save button visible by removing its inline style. Only the
            // matching bit allows the add or edit action itself.
            if (ModelUtils.HasRight("purchase_progoods_new"))
            {
                this.rightsField |= purchase_progoods_new;
                this.Q("#btn_save").RemoveAttr("style");
            }
            if (ModelUtils.HasRight("purchase_progoods_update"))
            {
                this.rightsField |= purchase_progoods_update;
                this.Q("#btn_save").RemoveAttr("style");
            }
        }
        /// <summary>
        /// Closes a still-referenced error list so it does not outlive this window.
        /// </summary>
        protected override void OnUnload()
        {
            if (this.errorWin != null)
            {
                this.errorWin.EndDialog(IDOK);
            }
        }

        private void PurchasePriceRight()
        {
            // Without the purchase-price field right, every .price element on the page is
            // disabled.
            if (!ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE))
            {
                this.ForEach(element =>
                {
                    element.SetState(ElementState.STATE_DISABLED);
                }, ".price");
            }
        }

        #region 事件方法
        [MouseClick("#btn_search_by_spec_no")]
        private void OnClickSearchBySpecNo()
        {
            // The import dialog fills ColumnData with the codes read from one spreadsheet column.
            var columnImportParams = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39
            };
            int result = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, columnImportParams);
            if (result == IDOK)
            {
                // This filter holds only the imported codes and the enabled flag, so the toolbar
                // filters used by OnClickSearch are not applied here.
                var filterMap = new Dictionary<string, object> {
                    { "is_disabled",false },
                    { "query_spec_no",columnImportParams.ColumnData }
                };

                this.Q("#purchase_providerlist").DbPageBind("purchase.ProviderGoods.query", filterMap);
            }
        }

        [GotFocus("#purchase_providerlist [delay_fill]")]
        private void OnLoadAuxUnit(Element e)
        {
            // The auxiliary-unit list is filled only when the cell first gets focus, keyed by the
            // row's base unit id (0 if the row has none).
            var baseUnitId = e.SelectParent("tr").GetData("base_unit_id", 0);
            e.FillDelay(baseUnitId);
        }

        [SelectChanged("[field=unit]")]
        private void OnUnitSelectChanged(Element e)
        {
            var tr = e.SelectParent("tr");
            var unitId = e.IntegerValue;
            Element unitRatio = tr.Field("unit_ratio");
            if (unitId == 0)   // 通过业务逻辑关系，辅助单位为0，说明基本单位是辅助单位，那么换算系数为1
            {
                unitRatio.SetValue(1);
                return;
            }
            // Any other unit is looked up, and its base_ratio becomes the row's conversion factor.
            var row = DB.Row("setting.MeasureUnit.getAux", unitId);
            unitRatio.SetValue(row["base_ratio"]);
        }

        /// <summary>
        /// 添加
        /// </summary>
        [Click("#btn_new")]
        private void OnClickNewProviderGoods()
        {
            var providerSelectParams = new ProviderSelectParams();
            // The flow is: pick a provider, check the add right, read the provider's name, then
            // pick one or more specs. Each spec becomes a new row.
            int result = this.DoModal<ProviderSelectWindow, ProviderSelectParams>(null, providerSelectParams);
            if (result != IDOK)
            {
                return;
            }
            var providerId = providerSelectParams.ProviderId;
            if (providerId <= 0)
            {
                Alert("请选择供应商");
                return;
            }
            // The add right is checked only after a provider has been chosen.
            if ((this.rightsField & this.purchase_progoods_new) == 0)
            {
                Alert("没有添加权限");
                return;
            }
            var provider = (IDictionary<string, object>)DB.Call("setting.PurchaseProvider.get", providerId);
            var providerName = (string)provider["provider_name"];
            GoodsSpecSelectParams win = new GoodsSpecSelectParams()
            {
                Multiple = true,
            };
            int ret = this.DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, win);
            if (IDOK == ret)
            {
                Element tbody = this.Q("#purchase_providerlist");
                Element template = this.Q("#purchase_provider_temp_new > tr");
                Element firstRow = null;
                var specIds = win.SpecIds;
                bool haveRight = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE);
                if (specIds.Count > 0)
                {
                    // One row of stock data is returned per selected spec.
                    IList<Object> response = (IList<Object>)DB.Call("wms.StockSpec.getBySpecForPurprovider", specIds);
                    foreach (Row resultRow in response)
                    {
                        //放到前面
                        Element clone = template.Clone();
                        // Every clone goes in at index 1, so each later result lands above the
                        // earlier ones.
                        tbody.Insert(clone, 1);

                        var specId = resultRow["spec_id"];

                        // rec_id is set to 0 so that saving treats the row as an insert; the row is
                        // editable and changed, as a row given a new supplier is.
                        clone.Bind(resultRow, "spec_id", "wms.StockSpec.getBySpecForPurprovider", attrs: null)
                             .SetAttr("rec_id", 0)
                             .SetAttr("spec_id", specId)
                             .SetAttr("edit", string.Empty).SetAttr("changed", string.Empty).ForEach(o => o.SetState(0, ElementState.STATE_DISABLED), "td > widget,td button");
                        // The new row's master flag follows the page's purchasemodify_set_master
                        // option.
                        clone.Field("is_master").SetValue(this.Q("[lp_key='purchasemodify_set_master']").BoolValue);
                        clone.SetData("provider_id", providerId);
                        clone.Field("provider_name").SetValue(providerName);
                        // The discount starts at 1.
                        clone.Field("discount").SetValue(1);

                        // The first clone is kept so the list can scroll to it once all rows are
                        // in.
                        if (firstRow == null)
                        {
                            firstRow = clone;
                        }
                        // Without the price right, eight price cells show a placeholder and are
                        // locked. The filter is removed so the cells accept the text. Saving later
                        // drops the placeholder keys that it reads.
                        if (!haveRight)
                        {
                            clone.Q("[field=price]").RemoveAttr("filter").SetValue("无权限").SetState(ElementState.STATE_DISABLED);
                            clone.Q("[field=return_price]").RemoveAttr("filter").SetValue("无权限").SetState(ElementState.STATE_DISABLED);
                            clone.Q("[field=tax_rate]").RemoveAttr("filter").SetValue("无权限").SetState(ElementState.STATE_DISABLED);
                            clone.Q("[field=discount]").RemoveAttr("filter").SetValue("无权限").SetState(ElementState.STATE_DISABLED);
                            clone.Q("[field=last_price]").RemoveAttr("filter").SetValue("无权限").SetState(ElementState.STATE_DISABLED);
                            clone.Q("[field=lowest_price]").RemoveAttr("filter").SetValue("无权限").SetState(ElementState.STATE_DISABLED);
                            clone.Q("[field=retail_price]").RemoveAttr("filter").SetValue("无权限").SetState(ElementState.STATE_DISABLED);
                            clone.Q("[field=last_second_price]").RemoveAttr("filter").SetValue("无权限").SetState(ElementState.STATE_DISABLED);
                        }
                    }
                }
                if (firstRow != null)
                {
                    firstRow.ScrollToView(false);
                }
            }
        }

        /// <summary>
        /// 左边菜单修改
        /// </summary>
        [Command("#mnu_edit_select")]
        private void OnClickEditSelect(Element e)
        {
            // Opens every checked row for editing. It sets only "edit", so these rows are saved
            // only after something also marks them "changed".
            if ((this.rightsField & this.purchase_progoods_update) == 0)
            {
                Alert("没有修改权限");
                return;
            }
            this.ForEach(tr =>
            {
                tr.SetAttr("edit", string.Empty).ForEach(o => o.SetState(0, ElementState.STATE_DISABLED), "td > widget,td button");
            }, "#purchase_providerlist > tr:checked");
        }

        /// <summary>
        /// 双击行事件
        /// </summary>
        [DblClickTR("#purchase_providerlist")]
        private void OnDbProviderGoods()
        {
            if ((this.rightsField & this.purchase_progoods_update) == 0)
            {
                Alert("没有修改权限");
                return;
            }
            // Q returns one element, so double-click opens only the current checked row.
            Q("#purchase_providerlist > tr:checked").SetAttr("edit", string.Empty).ForEach(o => o.SetState(0, ElementState.STATE_DISABLED), "td > widget,td button");
        }
        [LostFocus("#purchase_providerlist > tr > td")]
        private void editChanged(Element e)
        {
            // Only these numeric fields are remembered for apply-all.
            var keys = new string[] { "price", "return_price", "min_purchase_num", "tax_rate", "discount", "lowest_price", "purchase_cycle_day" };
            List<string> keysList = new List<string>(keys);
            var field = e.Attr("field");
            if (!keysList.Contains(field))
            {
                // Leaving any other cell clears the pending field, so apply-all does nothing. For
                // example, leaving a price cell at 12.5 sets editMap["price"] = 12.5 and "edit" =
                // "price". Leaving the remark cell afterwards clears "edit".
                editMap["edit"] = string.Empty;
                return;
            }
            var value = e.GetValue();
            editMap[field] = value;
            editMap["edit"] = field;
        }
        /// <summary>
        /// 应用到所有行事件
        /// </summary>
        [Click("#btn_apply_all")]
        private void OnClickAppyall()
        {
            string key = editMap["edit"].ToString();
            if (key == string.Empty)
            {
                return;
            }
            object updateValue = editMap[key];
            // Writes the remembered value into that column of every row open for editing, and
            // marks each such row changed. For key "discount" the selector is
            // "#purchase_providerlist > tr[edit] > td[field=discount]".
            this.ForEach(td =>
            {
                td.SetValue(updateValue);
                td.Parent.SetAttr("changed", string.Empty);
            }
            , "#purchase_providerlist > tr[edit] > td[field=" + key + "]");
        }
        /// <summary>
        /// 保存修改事件
        /// </summary>
        [Click("#btn_save")]
        private void OnClickSaveProviderGoods()
        {
            // Only changed rows are validated and saved.
            if (!this.Validate("#purchase_providerlist > tr[changed]"))
            {
                return;
            }
            bool success = true;
            bool haveRight = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE);
            List<Dictionary<string, object>> insertList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> updateList = new List<Dictionary<string, object>>();

            // ForEach takes a lambda that cannot break out, so the success flag makes the
            // remaining rows return at once after the first failure.
            this.ForEach(element =>
            {
                if (!success)
                {
                    return;
                }
                Dictionary<string, object> tuple = element.Fields(false, "provider_goods_no", "price", "return_price", "unit", "min_purchase_num", "remark", "tax_rate", "discount", "is_disabled", "lowest_price", "is_master", "purchase_cycle_day");
                // provider_id and spec_id come from row data, defaulting to 0. A row with no
                // provider stops the save.
                tuple["provider_id"] = (element.GetData("provider_id", 0)).ToInteger();
                tuple["spec_id"] = element.GetData("spec_id", 0).ToInteger();
                if (Convert.ToInt32(tuple["provider_id"]) == 0)
                {
                    Alert("请选择供应商");
                    success = false;
                    return;
                }
                // Without the price right, the price keys are dropped so the placeholder text is
                // never sent. The invalid-cell check is then skipped, because those cells hold
                // placeholder text.
                if (!haveRight)
                {
                    tuple.Remove("price");
                    tuple.Remove("return_price");
                    tuple.Remove("tax_rate");
                    tuple.Remove("discount");
                    tuple.Remove("lowest_price");
                }
                else if (element.Exists(
                    "td[field=min_purchase_num][invalid],td[field=tax_rate][invalid],td[field=discount][invalid],td[field=price][invalid],td[field=return_price][invalid],td[field=lowest_price][invalid]"
                ))
                {
                    Alert("输入无效数据");
                    success = false;
                    return;
                }

                // A rec id of 0 marks a row added in this window, as set in
                // OnClickNewProviderGoods, so it goes to the insert call.
                int recId = element.RecId();
                tuple["rec_id"] = recId;
                if (tuple["unit"] == null)
                {
                    // An empty unit is sent as 0.
                    tuple["unit"] = 0;
                }
                if (recId == 0)
                {
                    insertList.Add(tuple);
                }
                else
                {
                    updateList.Add(tuple);
                }

                // Clears both markers and locks the row's widgets again, reversing the SetState(0,
                // STATE_DISABLED) used when a row is opened for editing.
                element.RemoveAttr("changed").RemoveAttr("edit")
                            .ForEach(o => o.SetState(ElementState.STATE_DISABLED, 0), "td > widget,td button");
            }, "#purchase_providerlist > tr[changed]");

            if (!success)
            {
                return;
            }

            //保存
            IList errorList = new List<Object>();
            if (insertList.Count > 0)
            {
                // Each call returns its list of failed rows. Update failures are appended to the
                // insert failures.
                errorList = (IList)DB.Call("purchase.ProviderGoods.insert", insertList);
            }
            if (updateList.Count > 0)
            {
                IList updateError = (IList)DB.Call("purchase.ProviderGoods.Update", updateList);
                foreach (var item in updateError)
                {
                    errorList.Add(item);
                }

            }
            // The list is reloaded from the server, and the bottom tabs are unbound until a row is
            // clicked again.
            this.Q("#purchase_providerlist").DbRefresh();
            this.UnbindTab("#bottom_tabs");
            if (errorList.Count > 0)
            {
                // The error rows are expected to carry order_id, order_no and error.
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "保存失败原因列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no","供应商"},
                        {"error","错误原因" }
                    },
                    Rows = errorList
                });
            }
            else
            {
                Alert("保存成功");
            }
        }

        /// <summary>
        /// 是否显示图片
        /// </summary>
        [Click("#show_pic")]
        private void OnClickTarget(Element e)
        {
            var flag = e.BoolValue;
            // The choice is stored so that OnLoad applies it the next time the window opens.
            LDB.Cfg["purchasemodify_goodspic_show"] = flag;
            if (!flag)
            {
                this.Q("body").SetAttr("nopic", true);
                return;
            }
            this.Q("body").RemoveAttr("nopic");
        }
        [Click("#btn_execute_time")]
        private void OnClickOrderRemind()
        {
            // Opening the price execution dialog requires the purchase-price field right.
            bool haveRight = ModelUtils.HasFieldRight(FIELD_RIGHT.PURCHASE_PRICE);
            if (!haveRight)
            {
                Alert("权限不足");
                return;
            }
            this.DoModal<PurchasePriceExecuteWindow, bool>(null, false);
        }

        /// <summary>
        /// 查询事件
        /// </summary>
        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // The search is refused while the stock or available-number inputs are invalid.
            if (this.Exists("#stock_num[invalid],#available_num[invalid]"))
            {
                Alert("录入数字不是有效数字");
                return;
            }
            // Filters come from the [qp] inputs in the toolbar. Disabled goods are always
            // excluded.
            var filterMap = this.ToQueryParam(".flat_bar", "[qp]");
            filterMap["is_disabled"] = false;
            this.Q("#purchase_providerlist").DbPageBind2("purchase.ProviderGoods.query", sellCountHeaders, filterMap);
        }

        [Click("#btn_del")]
        private void OnClickProviderGoodsDel()
        {
            // Ids and checked rows are read before the confirmation dialog.
            var recordIds = this.Q("#purchase_providerlist").SelectedRowsId();
            var trList = this.Q("#purchase_providerlist").A(":root>tr:checked");
            if (recordIds.Count == 0)
            {
                Alert("请选择要删除的供应商货品");
                return;
            }
            if (!Confirm("确定删除所选供应商货品吗？"))
            {
                return;
            }
            // The server returns one entry per row it could not delete, with that row's rec id in
            // order_id.
            IList response = (IList)DB.Call("purchase.ProviderGoods.delete", recordIds);

            //有失败数据,删除成功数据
            if (response.Count > 0)
            {
                this.errorWin = ErrorListWindow.Show(this, new ErrorListParams
                {
                    Title = "删除失败原因列表",
                    Key = "order_id",
                    Head = new TupleList
                    {
                        {"order_no","供应商"},
                        {"error","错误原因" }
                    },
                    Rows = response
                });
                List<int> notDeleteIdList = new List<int>();
                foreach (IDictionary<string, Object> item in response)
                {
                    notDeleteIdList.Add(item["order_id"].ToInteger());
                }
                // Only rows absent from the failure list are removed. For example, deleting ids 5,
                // 6 and 7 with a failure for 6 removes rows 5 and 7 and keeps 6.
                trList.ForEach(o =>
                {
                    if (!notDeleteIdList.Contains(o.RecId()))
                    {
                        o.Destroy(true);
                    }
                });
            }
            else
            {
                trList.ForEach(o =>
                {
                    o.Destroy(true);
                });
                Alert("删除成功！");
            }
        }

        /// <summary>
        /// 更改供应商
        /// </summary>
        /// <param name="e"></param>
        [Command("#mnu_chg_provider")]
        private void OnClickChgPrivoder(Element e)
        {
            Element trs = Q("#purchase_providerlist > tr:checked");
            if (trs == null)
            {
                Alert("请选择列表");
                return;
            }
            // Checked rows get the new provider id and name and are marked for editing and saving.
            // The provider's name is fetched once per checked row.
            int providerId = 0;
            ProviderSelectParams win = new ProviderSelectParams();
            int ret = this.DoModal<ProviderSelectWindow, ProviderSelectParams>(null, win);
            if (IDOK != ret)
            {
                return;
            }
            providerId = win.ProviderId;
            if (providerId == 0)
            {
                Alert("请选择供应商");
                return;
            }
            #region 货品转换
            this.ForEach(element =>
            {
                element.SetAttr("edit", string.Empty).SetAttr("changed", string.Empty).ForEach(o => o.SetState(0, ElementState.STATE_DISABLED), "td > widget,td button");
                element.SetData("provider_id", providerId);
                //为供应商名称赋值
                var providerInfo = (IDictionary<String, Object>)DB.Call("setting.PurchaseProvider.get", providerId);
                element.Field("provider_name").SetValue((string)providerInfo["provider_name"]);
            }, "#purchase_providerlist > tr:checked");
            #endregion
        }


        [Command("#mnu_purchase_disable")]
        private void OnClickPurchaseDisable(Element e)
        {
            Element purchaseInfo = Q("#purchase_providerlist > tr:checked");
            if (purchaseInfo == null)
            {
                Alert("选择要停用的供应商货品");
                return;
            }
            #region 停用
            this.ForEach(element =>
            {
                // Disabling a row also clears its master flag, and the row is marked to be saved.
                element.SetAttr("edit", string.Empty)
                       .SetAttr("changed", string.Empty)
                       .ForEach(o => o.SetState(0, ElementState.STATE_DISABLED), "td > widget,td button");
                element.Field("is_disabled").SetValue(true);
                element.Field("is_master").SetValue(false);
            }, "#purchase_providerlist > tr:checked");
            #endregion
        }

        [ButtonStateChanged("[field='is_master']")]
        private void OnMasterChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            // Any state change of the master switch, checking or unchecking, clears the disabled
            // switch.
            tr.Field("is_disabled").SetValue(false);
        }
        [ButtonStateChanged("[field='is_disabled']")]
        private void OnDisabledChange(Element e)
        {
            Element tr = e.SelectParent("tr");
            // Any state change of the disabled switch, checking or unchecking, clears the master
            // switch.
            tr.Field("is_master").SetValue(false);
        }

        [Command("#mnu_purchase_master")]
        private void OnClickPurchaseMaster(Element e)
        {
            Element purchaseInfo = Q("#purchase_providerlist > tr:checked");
            if (purchaseInfo == null)
            {
                Alert("选择设置主供应商的货品");
                return;
            }
            #region 主供应商
            this.ForEach(element =>
            {
                // Setting a row as master also re-enables it, and the row is marked to be saved.
                element.SetAttr("edit", string.Empty)
                       .SetAttr("changed", string.Empty)
                       .ForEach(o => o.SetState(0, ElementState.STATE_DISABLED), "td > widget,td button");
                element.Field("is_disabled").SetValue(false);
                element.Field("is_master").SetValue(true);
            }, "#purchase_providerlist > tr:checked");
            #endregion
        }
        #endregion

        #region 供应商关联平台货品
        [ClickTR("#purchase_providerlist")]
        private void OnClickPrividerGoodsList()
        {
            var tr = Q("#purchase_providerlist > tr:checked");
            if (tr == null) return;
            // The row's rec id, provider id and spec id are handed to BindTab, which calls
            // OnBindTab with them for each tab it binds.
            var providerId = tr.GetData("provider_id", 0).ToInteger();
            var specId = tr.GetData("spec_id", 0);
            var recId = tr.RecId().ToString();
            this.BindTab("#bottom_tabs", new Action<string, Element, string, int, int>(this.OnBindTab), recId, providerId, specId);
        }

        [Click("#btn_down_platform_goods")]
        private void OnDownloadPlatformGoods()
        {
            var tr = Q("#purchase_providerlist > tr:checked");
            if (tr == null)
            {
                Alert("请先选择供应商货品！");
                return;
            }
            // An account of 0 means none was chosen.
            var accountId = PurchaseAccountWindow.Select(this);
            if (accountId == 0)
            {
                return;
            }
            var inputGoodsNoParams = new TextInput { Title = "请输入平台货品链接:" };
            int result1 = this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { inputGoodsNoParams });
            if (result1 != IDOK)
            {
                return;
            }
            var providerId = (tr.GetData("provider_id", 0)).ToInteger();
            var specId = (tr.GetData("spec_id", 0));
            // The server downloads the product behind the entered link and reports the provider it
            // belongs to. A product of another provider is rejected.
            var data = (IDictionary<string, Object>)DB.Call("purchase.ProviderGoods.downloadPlatformGoods", accountId, inputGoodsNoParams.Value);
            // 通过供应商关联的平台货品信息查询供应商
            var collProductId = (data["provider_id"]).ToInteger();
            if (providerId != collProductId)
            {
                Alert("下载的货品不属于当前供应商");
                return;
            }
            // 多规格，弹出页面选择规格
            IList<object> specList = (IList<object>)data["spec_list"];
            IDictionary<string, Object> selectSpec = null;
            // A single spec is taken directly. Otherwise the choose window lists spec_list and
            // writes select_spec_id back into data.
            if (specList.Count == 1)
            {
                data.Remove("spec_list");
                selectSpec = (IDictionary<string, Object>)specList[0];
            }
            else
            {
                int result2 = this.DoModal<PurchasePlatformGoodsChooseWindow, IDictionary<string, object>>(null, data);
                if (result2 != IDOK)
                {
                    return;
                }
                data.Remove("spec_list");
                // Specs are matched by string comparison of spec_id, so both values must be
                // strings for the casts to succeed.
                var selectSpecId = (string)data["select_spec_id"];
                foreach (IDictionary<string, Object> item in specList)
                {
                    var specId1 = (string)item["spec_id"];
                    if (specId1 == selectSpecId)
                    {
                        selectSpec = item;
                        break;
                    }
                }
            }
           
            // The chosen spec's keys are merged into the product data and overwrite top-level keys
            // of the same name.
            foreach (KeyValuePair<string, object> pair in selectSpec)
            {
                data[pair.Key] = pair.Value;
            }
            // The selected row's system spec id, the entered link and the row's rec id are sent
            // with the product data for the insert.
            data["sys_spec_id"] = specId;
            data["product_url"] = inputGoodsNoParams.Value;
            // 插入记录
            data.Add("purchase_provider_id", tr.RecId());
            DB.Call("purchase.ProviderGoods.addPlatformGoods", data);
            this.Q("#platform_goodslist").DbRefresh();
        }
        [Click("#btn_add_none_goods")]
        private void OnAddNonePlatformGoods()
        {
            var tr = Q("#purchase_providerlist > tr:checked");
            if (tr == null)
            {
                Alert("请先选择供应商货品！");
                return;
            }

            // The platform dropdown offers a single option, with key 1. Its Value is that key once
            // the dialog returns IDOK.
            var apiParams = new SelectInput
            {
                Title = "采购平台：",
                Center = true,
                Options = new List<KeyValuePair<int, string>>{
                        new KeyValuePair<int, string>(1,"阿里巴巴")
                     }
            };
            int result1 = this.DoModal<TextInputWindow, InputField[]>(null, new InputField[] { apiParams });
            if (result1 != IDOK)
            {
                return;
            }
            // The link record is created with no product, for the selected row and the chosen
            // platform.
            DB.Call("purchase.ProviderGoods.addNonePlatformGoods", tr.RecId(), apiParams.Value);
            //reload
            this.Q("#platform_goodslist").DbRefresh();
        }

        #region 平台货品信息管理
        [Click("#btn_del_platform_goods")]
        private void OnClickDelPlatformGoods()
        {
            Element listView = this.Q("#platform_goodslist");
            // The row to delete comes from the list's selection, and the confirmation shows its
            // subject.
            Element tr = listView.SelectedRow();
            if (tr == null)
            {
                Alert("请先选择平台货品！");
                return;
            }
            if (!Confirm("确定删除平台货品“" + tr.Field("subject").StringValue + "”吗?"))
            {
                return;
            }
            DB.Call("purchase.ProviderGoods.deletePlatformGoods", tr.RecId());
            listView.DbRefresh();
        }

        [Click("#btn_set_goods_rate")]
        private void OnSetPlatformGoodsRate()
        {
            var tr = this.Q("#platform_goodslist > tr:checked");
            if (tr == null)
            {
                Alert("请先选择货品链接！");
                return;
            }
            var ratios = new StringBuilder();
            // The dialog edits the ratio text in this shared builder, and its content is read back
            // only after IDOK.
            ratios.Append(tr.Field("ratio").StringValue);
            if (this.DoModal<PurchasePlatformGoodsRatioWindow, StringBuilder>(null, ratios) != IDOK)
            {
                return;
            }
            DB.Call("purchase.ProviderGoods.setPlatformGoodsRatio", tr.RecId(), ratios.ToString());
            this.Q("#platform_goodslist").DbRefresh();
        }

        [DblClickTR("#platform_goodslist")]
        private void OnDblClickPlatformGoodsList()
        {
            var tr = this.Q("#platform_goodslist > tr:checked");
            if (tr == null)
            {
                return;
            }
            var platformId = tr.GetData("platform_id", 0);
            var productId = tr.Field("product_id").StringValue;
            // A product page is opened only for platform 1. Other platforms do nothing.
            if (platformId == 1)
            {
                Utils.ShellExec(string.Format("https://detail.1688.com/offer/{0}.html", productId));
            }
        }
        #endregion

        [Expanded("#bottom_tabs")]
        private void OnSwitchBottomTabs()
        {
            // Expanding a tab rebinds it for the current checked row.
            this.OnClickPrividerGoodsList();
        }

        /// <summary>
        /// name is the tab being bound, and unknown names are ignored. Platform goods are queried
        /// by provider and spec, and the log by the row's rec id.
        /// </summary>
        private void OnBindTab(string name, Element el, string recId, int providerId, int specId)
        {
            switch (name)
            {
                case "platform_goodslist":
                    el.Q("#platform_goodslist").DbBind("purchase.ProviderGoods.queryPlatformGoodsList", providerId, specId);
                    break;
                case "log_list":
                    el.Q("#log_list").DbBind("purchase.ProviderGoods.queryLog", recId);
                    break;
            }
        }
        #endregion
    }
}
