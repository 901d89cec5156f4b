/*
 * WarehouseAuthorizeWindow lets the user view, add, edit and save a warehouse's per-platform
 * authorization rows. The window argument is a dictionary that carries warehouse_id, type and
 * ext_warehouse_no in, and gets api_key, auth_rec_ids and authorize_infos written back on save. On
 * load, refreshAuthData builds the table from stored records, and getAddAuthInfo takes a snapshot
 * that records the starting shop of the platform-69 row. Save then runs three steps in order: it
 * checks for one default row, it re-reads and validates every row, and it asks for confirmation if
 * that platform-69 shop changed. Only then does it write all rows in one call and close with 1.
 */
using System;
using System.Collections.Generic;
using CommonUtil;
using LorreZo.Model;
using Htmlayout;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "setting/warehouse/warehouse_authorize.html", Title = "仓库授权", Width = 1046, Height = 600, Style = Htmlayout.Style.WS_VISIBLE
        | Htmlayout.Style.WS_CAPTION
        | Htmlayout.Style.WS_SYSMENU
        | Htmlayout.Style.WS_MAXIMIZEBOX)]
    class WarehouseAuthorizeWindow : BaseWindow<Dictionary<string, Object>>
    {
        /// <summary>
        /// Rec ids of the stored authorization records seen by the last refresh. Save hands them
        /// back to the caller through args["auth_rec_ids"].
        /// </summary>
        private List<long> authRecIds = new List<long>();

        /// <summary>
        /// One update entry per table row, each holding platform_id, warehouse_id, is_default and
        /// authorize_info. It is rebuilt from the table before each use and cleared first.
        /// </summary>
        private List<Dictionary<string, Object>> authorizeInfos = new List<Dictionary<string, Object>>();

        private Element emptyAuth;

        /// <summary>
        /// originShopId is the shop_id of the platform-69 row at load time, and newShopId is the
        /// one read at save. When they differ, save asks for extra confirmation. Both stay 0 when
        /// no such row exists.
        /// </summary>
        private int originShopId;
        private int newShopId;

        override protected void OnLoad()
        {
            emptyAuth = Q("#warehouse_auther_info");
            refreshAuthData();
            //新添加授权
            getAddAuthInfo();

        }

        private void createNewElement(List<IDictionary<string, Object>> dicList, string fieldName, string titleName)
        {
            IDictionary<string, Object> ele = new Dictionary<string, Object>();
            ele.Add("name", fieldName);
            ele.Add("title", titleName);
            dicList.Add(ele);
        }

        public void refreshAuthData()
        {
            // Records are fetched by warehouse_id. An empty or null result clears the table and
            // returns, leaving authRecIds as it was.
            List<Object> authList = (List<Object>)DB.Call("setting.Warehouse.getAuthApiKeyList", new Object[]{args["warehouse_id"]});
            if (authList == null || authList.Count == 0)
            {
                Q("#warehouse_auther_info").Clear(true); 
                return;
            }
            Element authTable = Q("#warehouse_auther_info");

            List<IDictionary<string, Object>> headerInfo = new List<IDictionary<string, Object>>();
            createNewElement(headerInfo, "platform_id", "平台");
            createNewElement(headerInfo, "is_default", "默认授权");
            createNewElement(headerInfo, "ext_warehouse_no", "外仓编号");

            IDictionary<string, Object> defaultRowInfo = new Dictionary<string, Object>();
            defaultRowInfo.Add("ext_warehouse_no", "temp");

            List<long> tempAuthRecIds = new List<long>();
            // The first pass only collects rec ids, skipping records whose rec_id is missing,
            // which the -1 default marks.
            foreach (Object info in authList)
            {
                int platformId = CommonUtil.ExtensionMethods.ToInteger(((IDictionary<string, Object>)info).GetValue("platform_id", -1));
                string tempApiKey = (string)((IDictionary<string, Object>)info).GetValue("api_key", string.Empty);
                IDictionary<string, Object> dataField = (IDictionary<string, Object>)CommonUtil.JSON.SafeDecode(tempApiKey, null);
                long recId = CommonUtil.ExtensionMethods.ToLong(((IDictionary<string, Object>)info).GetValue("rec_id", -1));
                if (recId != -1)
                {
                    tempAuthRecIds.Add(recId);
                }

           }
            // The new list is built separately and replaces the field only after the pass
            // finishes.
            authRecIds = tempAuthRecIds;

            String authParamHeaderList = (String)DB.Call("setting.Warehouse.getMaxAuthParamHeader", new Object[] { });

            authTable.Clear(true);
            authTable = emptyAuth;
            if (authList == null || authList.Count == 0) 
            {
                Element tableHeaderElement = new Element("tr");
                AuthUiBuilder.buildTableAndHeader(authParamHeaderList, authTable, headerInfo, tableHeaderElement, true, defaultRowInfo);
            }

            foreach (Object info in authList)
            {
                int platformId = CommonUtil.ExtensionMethods.ToInteger(((IDictionary<string, Object>)info).GetValue("platform_id", -1));
                int isDefault = CommonUtil.ExtensionMethods.ToInteger(((IDictionary<string, Object>)info).GetValue("is_default", 0));
                string tempApiKey = (string)((IDictionary<string, Object>)info).GetValue("api_key", string.Empty);
                // api_key holds a JSON object of the row's auth fields, and a null decode becomes
                // an empty dictionary. Dictionary.Add throws if that JSON already has a
                // platform_id or is_default key.
                IDictionary<string,Object> dataField = (IDictionary<string, Object>)CommonUtil.JSON.SafeDecode(tempApiKey, null) ?? new Dictionary<string, Object>();
                dataField.Add("platform_id", platformId);
                dataField.Add("is_default", isDefault);
                // Each record needs a parameter template for the window's warehouse type and its
                // platform. A record with no template is not drawn.
                string paramTemplate = (string)DB.Call("setting.Warehouse.getAuthParamTemplate", new Object[] { args["type"], platformId });
                if (string.IsNullOrEmpty(paramTemplate))
                {
                    continue;
                }
                AuthUiBuilder.buildTable(authTable, paramTemplate, dataField, headerInfo, authParamHeaderList,defaultRowInfo, true);
            }
        }

        /// <summary>
        /// Reads the single row marked default and stores its fields, minus platform_id and
        /// is_default, as JSON in args["api_key"]. It returns platform_id and warehouse_id, or null
        /// after an optional alert when no row or more than one row is default.
        /// </summary>
        private Dictionary<String, Object> updateWarehouseApiKey(bool showException)
        {
            Dictionary<string, Object> authorizeInfo = new Dictionary<string, Object>();
            List<Element> selects = A("[field='is_default']");
            if (selects == null) 
            {
                if (showException)
                {
                    Alert("请选择默认授权", false);
                }
               return null;
            }

            // FindAll returns an empty list rather than null, so the count checks below decide the
            // outcome.
            List<Element> defaultElements = selects.FindAll(el => el.BoolValue == true);

            if (defaultElements == null || defaultElements.Count == 0)
            {
                if (showException)
                {
                    Alert("请选择默认授权", false);
                }
               return null;
            }

            if (defaultElements.Count > 1)
            {
                if (showException)
                {
                    Alert("只能选择一个默认授权", false);
                }
                return null;
            }

            Element defaultElement = defaultElements[0];
            // The default flag's enclosing row supplies the fields copied into api_key.
            Element rowElement = defaultElement.SelectParent("tr", 0);
            rowElement
                .A("[field]:not([field=platform_id]):not([field=is_default])")
                .ForEach(element =>
                {
                    string field = element.Attr("field");
                    // shop_id is kept only when it is non-empty and parses to a positive integer,
                    // so a blank or 0 shop is left out of the JSON.
                    if (field.Equals("shop_id"))
                    {
                        if (!string.IsNullOrEmpty(element.StringValue) && element.IntegerValue > 0)
                        {
                            authorizeInfo[element.Attr("field")] = element.Value;
                        }
                    }
                    else
                    {
                        authorizeInfo[element.Attr("field")] = element.Value;
                    }
                });
            
            List<Element> platformElements = A("[field='platform_id']");
            // newShopId comes from the first row with platform id 69, whether or not it is the
            // default row.
            List<Element> qimenSelect = platformElements.FindAll(el => el.IntegerValue == 69);
            if (qimenSelect != null && qimenSelect.Count > 0)
            {
                newShopId = qimenSelect[0].SelectParent("tr", 0).Q("[field='shop_id']").IntegerValue;
            }

            // If no field was collected, api_key is set to an empty string instead of an empty
            // JSON object.
            if (authorizeInfo.Count == 0)
            {
                args["api_key"] = string.Empty;
            }
            else
            {
                args["api_key"] = CommonUtil.JSON.Stringify(authorizeInfo);
            }
           
            //修改外仓授权信息
            int platformId = rowElement.Field("platform_id").IntegerValue;
            Object warehouseId = args["warehouse_id"];
            // The caller only checks that this dictionary is non-null and non-empty. The useful
            // output is the write to args made above.
            return new Dictionary<string, object>()
            {
                {"platform_id", platformId},
                {"warehouse_id", warehouseId}
            };
        }

        [Htmlayout.Click("#btn_save")]
        private void OnClickPowerSave()
        {
            // Default-row checking comes first, and its alerts are shown. Full row validation only
            // runs if it passes, and it also rebuilds authorizeInfos from the current table.
            Dictionary<String, Object> authUpdateParams = updateWarehouseApiKey(true);
            if (authUpdateParams == null || authUpdateParams.Count <= 0)
            {
                return;
            }
            if (!getAddAuthInfoAndValid())
            {
                return;
            }
            // The shop ids are compared before anything is saved. Declining the prompt leaves the
            // database untouched, but args["api_key"] has already been updated.
            if (!originShopId.Equals(newShopId) && !Confirm("更改授权店铺会导致已推送的单据无法撤回, 请谨慎操作"))
            {
                return;
            }
            // These args entries let the caller that opened this dialog read the saved ids and
            // rows after EndDialog(1).
            args["auth_rec_ids"] = authRecIds;
            args["authorize_infos"] = authorizeInfos;
            // All rows go in a single call, and a positive result counts as success. A zero result
            // shows nothing and keeps the dialog open.
            int result = (int)DB.Call("setting.Warehouse.updateAuthPlatformWarehouse", new Object[] { authorizeInfos });

            if (result > 0)
            {
                Alert("保存成功", false);
                refreshAuthData();
                //传递参数回调
                EndDialog(1);
            }
        }

        [Htmlayout.Click("#btn_del_cache")]
        private void OnClickDelCache()
        {
            // Cache clearing is allowed only when warehouse_id equals 0. The alert refers to this
            // as a new warehouse.
            if (!args["warehouse_id"].Equals(0))
            {
                Alert("只能在新增仓库清除未关联的仓库授权", false);
                return;
            }

            if (!Confirm("将会清空未关联的仓库授权的缓存，是否继续？"))
            {
                return;
            }
            int result = (int)DB.Call("setting.Warehouse.deleteNoMatchWarehouseAuth", new Object[] { });
            if (result > 0)
            {
                refreshAuthData();
                // After a successful delete, local state is reset so nothing from the cleared
                // records is handed back through args.
                authRecIds = new List<long>();
                authorizeInfos.Clear();
                EndDialog(1);
            }
        }


        [Htmlayout.Click("#btn_edit")]
        private void OnClickPowerEdit(Element e)
        {
            // Only one checked row of #auth_table is edited. Unlike save, authorize_info is passed
            // as a dictionary rather than a JSON string.
            Element tableRowElement = Q("#auth_table tr:checked");
            if (tableRowElement == null)
            {
                Alert("请选择要修改的行", false);
                return;
            }

            Dictionary<String, Object> authorizeInfo = new Dictionary<string, Object>();
            int platformId = tableRowElement.Field("platform_id").IntegerValue;
            int isDefault = tableRowElement.Field("is_default").IntegerValue;
            int warehouseId = args["warehouse_id"].ToInteger();

            tableRowElement
                .A("[field]:not([field=platform_id]):not([field=is_default])")
                .ForEach(element =>
                {
                    if (!"platform_id".Equals(element.Attr("field")))
                    {
                        authorizeInfo[element.Attr("field")] = element.Value;
                    }
                });

            String authorizeStr = CommonUtil.JSON.Stringify(authorizeInfo);
            // Stringify of an empty dictionary still gives text, so this return happens only if
            // Stringify yields null or an empty string.
            if (authorizeStr == null || string.Empty.Equals(authorizeStr))
            {
                return;
            }
            Dictionary<String, Object> updateParam = new Dictionary<String, Object>()
            {
                {"platform_id", platformId},
                {"warehouse_id", warehouseId},
                {"is_default", isDefault},
                {"authorize_info", authorizeInfo}
            };
            int result = (int)DB.Call("setting.Warehouse.updateAuthPlatformWarehouse", new Object[] {updateParam});
            if (result > 0)
            {
                Alert("修改成功", false);
                refreshAuthData();
            }
        }

        /// <summary>
        /// A load-time snapshot of the table in the same shape save uses. Its main effect is
        /// setting originShopId from the platform-69 row's shop_id, which that row must contain, or
        /// the indexer throws.
        /// </summary>
        private void getAddAuthInfo()
        {
            Element authTable = Q("#warehouse_auther_info");
            int warehouseId = args["warehouse_id"].ToInteger(); 
            authorizeInfos.Clear();
            //遍历行
            authTable.A("tr:not(.header)").ForEach(element =>
            {
                int platformId = element.Field("platform_id").IntegerValue;
                int isDefault = element.Field("is_default").IntegerValue;
      
                Dictionary<String, Object> authorizeInfo = new Dictionary<string, Object>();
                element.A("[field]:not([field=platform_id]):not([field=is_default])").ForEach(tdElement =>
                {
                    authorizeInfo[tdElement.Attr("field")] = tdElement.Value;
                });
                if (platformId == 69)
                {
                    originShopId = CommonUtil.ExtensionMethods.ToInteger(authorizeInfo["shop_id"]);
                }
                String authorizeStr = CommonUtil.JSON.Stringify(authorizeInfo);
               
                Dictionary<String, Object> updateParam = new Dictionary<String, Object>()
                {
                    {"platform_id", platformId},
                    {"warehouse_id", warehouseId},
                    {"is_default", isDefault},
                    {"authorize_info", authorizeStr}
                };
                authorizeInfos.Add(updateParam);
            });
        }

        /// <summary>
        /// Chooses which fields must be non-empty. For platforms 1 and 3, owner_id and shop_id are
        /// exempt. For others, owner_id and customer_id are exempt. In both cases platform_id and
        /// is_default are never checked.
        /// </summary>
        private string getValidField(int platformId)
        {
            if (platformId == 1 || platformId == 3)
            {
                return "[field]:not([field=platform_id]):not([field=is_default]):not([field=owner_id]):not([field=shop_id])";
            }
            return "[field]:not([field=platform_id]):not([field=is_default]):not([field=owner_id]):not([field=customer_id]):not([field=owner_id])";
        }

        private bool getAddAuthInfoAndValid()
        {
            Element authTable = Q("#warehouse_auther_info");
            int warehouseId = args["warehouse_id"].ToInteger();
            authorizeInfos.Clear();
            // A single flag for all rows. Once any checked field is blank, that row and every
            // later row are left out of authorizeInfos, one alert is shown, and false is returned.
            bool validEmpty = true;
            //遍历行
            authTable.A("tr:not(.header)").ForEach(element =>
            {
                int platformId = element.Field("platform_id").IntegerValue;
                int isDefault = element.Field("is_default").IntegerValue;

                Dictionary<String, Object> authorizeInfo = new Dictionary<string, Object>();
                element.A(getValidField(platformId)).ForEach(tdElement =>
                {
                    authorizeInfo[tdElement.Attr("field")] = tdElement.Value;
                    // A field counts as empty when its text is empty, or when it is a widget whose
                    // integer value is 0. The value is stored before this test.
                    if (string.IsNullOrEmpty(tdElement.StringValue) || ("widget".Equals(tdElement.TagName) && tdElement.IntegerValue == 0))
                    {
                        validEmpty = false;
                        return;
                    }
                });
                if (!validEmpty)
                {
                    return;
                }
                String authorizeStr = CommonUtil.JSON.Stringify(authorizeInfo);
                Dictionary<String, Object> updateParam = new Dictionary<String, Object>()
                {
                    {"platform_id", platformId},
                    {"warehouse_id", warehouseId},
                    {"is_default", isDefault},
                    {"authorize_info", authorizeStr}
                };
                authorizeInfos.Add(updateParam);
            });
            if (!validEmpty)
            {
                Alert("仓库授权信息不能为空", false);
                return false;
            }
            return true;
        }

        [Htmlayout.Click("#btn_new")]
        private void OnClickAdd()
        {
            //选择授权的平台
            WarehousePlatformSelectParam param = new WarehousePlatformSelectParam();
            param.WarehouseId = CommonUtil.ExtensionMethods.ToInteger(args["warehouse_id"]);
            param.WarehouseType = CommonUtil.ExtensionMethods.ToInteger(args["type"]);
            param.ExtWarehouseNo = args["ext_warehouse_no"].ToString();
            // With no ext_warehouse_no in args, the first existing table row's value is used so
            // that a new platform row matches it.
            if (string.IsNullOrEmpty( args["ext_warehouse_no"].ToString()))
            {
                List<Element> authlist = A("#warehouse_auther_info tr:not(.header)");
                if (authlist != null && authlist.Count > 0)
                {
                    Element temp = authlist[0];
                    param.ExtWarehouseNo = temp.Field("ext_warehouse_no").StringValue;
                }
            }
            // Only result 1 from the platform picker triggers a table reload. Other results leave
            // the table unchanged.
            int result = DoModal<WarehouseAuthorizeSelectPlatformWindow, WarehousePlatformSelectParam>(null, param);
            if (result != 1)
            {
                return;
            }
            refreshAuthData();
        }

        override protected void OnUnload()
        {
        }
    }

}
