/*
 * Edits which brands and providers each employee may purchase and shows a log of those rights.
 * Searching, or importing employee numbers, binds the employee list; clicking a row shows that
 * employee's log and calls LoadRights for the brand and provider selects. Saving applies one brand
 * set and one provider set to every checked employee, where a single -1 stands for all. LoadRights
 * turns that -1 back into a checked is_all box with the select disabled. Context menus delete
 * rights, copy them from the selected employee to a menu-chosen one, or refer a menu-chosen
 * employee's rights onto all checked employees, each refreshing the lists afterwards.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using LorreZo.Control;

namespace LorreZo.Control
{
    [WindowAttribute(View = "purchase/purchase_rights/purchase_rights_mgr.html", Title = "采购权限管理", Style = Style.WS_OVERLAPPED, Width = 1024, Height = 768)]
    class PurchaseRightsMgrWindow : BaseWindow<object>
    {
        protected override void OnLoad()
        {
            Q("#purchase_right_log_list").Xcall("attach", "purchase.PurchaseRights.getLog");

            // The employee list is filled on open using the toolbar's default inputs.
            OnClickSearch();
        }

        /// <summary>
        /// 查询符合（根据用户名称，用户昵称，用户工号，用户手机）条件的用户列表
        /// </summary>
        [Click("#btn_search")]
        void OnClickSearch()
        {
            Dictionary<string, object> queryParam = this.ToQueryParam(".flat_bar", "[qp]");
            Q("#employee_list").DbPageBind("purchase.PurchaseRights.queryEmployee", queryParam);
        }

        /// <summary>
        /// 响应用户员工列表的“单行被选中事件
        /// </summary>
        [ClickTR("#employee_list")]
        void OnSelectedOrder()
        {
            // Q yields one row, so the panels show a single employee's rights even when several
            // rows are checked.
            Element e = Q("#employee_list > tr:checked");
            if (e != null)
            {
                Q("#prompt_info").SetValue("当前显示的是员工【" + e.Field("shortname").StringValue + "】的权限列表！", true);

                // The log and both rights panels are reloaded for the same record id so they
                // describe the same employee.
                Q("#purchase_right_log_list").DbBind("purchase.PurchaseRights.getLog", e.RecId());
                LoadRights(Q("#brand_list"), e.RecId(), "purchase.PurchaseRights.getBrandRights");
                LoadRights(Q("#provider_list"), e.RecId(), "purchase.PurchaseRights.getProviderRights");
            }
        }

        /// <summary>
        /// 响应“按照工号导入按钮的鼠标单击事件
        /// </summary>
        [MouseClick("#btn_search_by_employee_no")]
        void OnClickSearchByEmployeeNo()
        {
            // The combined-query choice is kept in LDB.Cfg, offered as the default here and
            // written back only after a confirmed import.
            bool isUnion = LDB.Cfg.Get("purchase_rights_query_isUnion", false);      //获取up配置，判断是否是组合条件查询
            ExcelColumnImportParams impParams = new ExcelColumnImportParams()
            {
                Title = "导入员工编号",
                ColumnName = "员工编号",
                MaxCharCount = 39,
                showUnion = true,
                isUnion = isUnion
            };
            int res = this.DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, impParams);                 //循环导入类
            if (res == Window.IDOK)
            {
                Dictionary<string, object> queryParam = new Dictionary<string, object>();
                // Without combined mode the toolbar conditions are ignored and only the imported
                // numbers filter the list.
                if (impParams.isUnion)      //如果选中了“组合导入”，则需要显示列头部的查询条件
                {
                    queryParam = this.ToQueryParam(".flat_bar", "[qp]");
                }
                Q("#employee_list").DbPageBind("purchase.PurchaseRights.queryEmployee", queryParam, impParams.ColumnData);   //查询结果显示到单据列表中
                LDB.Cfg["purchase_rights_query_isUnion"] = impParams.isUnion;
            }
        }

        /// <summary>
        /// 加载指定员工的各种权限
        /// </summary>
        private void LoadRights(Element el, int employeeId, string sql)
        {
            //清除以前状态
            foreach (Element item in el.Rows())
            {
                // Every row is first unchecked and stripped of its priv attribute so marks from
                // the previously shown employee do not remain.
                item.SetState(0, ElementState.STATE_CHECKED, true).RemoveAttr("priv", true);
            }
            RowSet rows = DB.Rows(sql, employeeId);
            // A single row whose right_id is -1 means all rights, matching the -1 that OnClickNew
            // saves when is_all is checked; the panel then gets the same state OnChangeAllState
            // gives a checked is_all box: options unchecked, select and both buttons disabled.
            if (rows.Count == 1 && rows[0]["right_id"].ToInteger() == -1)
            {
                el.A("option[value]").ForEach((e) =>
                {
                    e.SetState(ElementState.STATE_CHECKED, 0, false);
                });

                el.SetState(ElementState.STATE_DISABLED, 0, true);
                el.SelectParent("[name]").Q(".is_all").SetState(ElementState.STATE_CHECKED, 0, true);
                el.SelectParent("[name]").Q(".btn_sel_all").SetState(ElementState.STATE_DISABLED, 0, true);
                el.SelectParent("[name]").Q(".btn_rsel").SetState(ElementState.STATE_DISABLED, 0, true);
                return;
            }
            else
            {
                // Any other result re-enables the panel before the granted options are checked,
                // undoing a previous employee's all-rights state.
                el.SelectParent("[name]").Q(".is_all").SetState(0, ElementState.STATE_CHECKED, true);
                el.SetState(0, ElementState.STATE_DISABLED, true);
                el.SelectParent("[name]").Q(".btn_sel_all").SetState(0, ElementState.STATE_DISABLED, true);
                el.SelectParent("[name]").Q(".btn_rsel").SetState(0, ElementState.STATE_DISABLED, true);
            }

            foreach (Row item in rows)
            {
                int rightId = (int)item["right_id"];
                // Ids without a matching option are skipped, e.g. rights 4 and 9 read back while
                // only option 4 exists check just option 4.
                Element option = el.Q(string.Format("option[value={0}]", rightId));
                if (option == null)
                {
                    continue;
                }
                option.SetState(ElementState.STATE_CHECKED, 0, true);
            }
        }

        /// <summary>
        /// 响应按钮”的鼠标单击事件，保存选中员工的权限信息
        /// </summary>
        [Click("#btn_save")]
        void OnClickNew()
        {
            // Header rows are excluded, and the same brand and provider sets built below are
            // written for every checked employee.
            Element checkedEl = Q("#employee_list > tr:checked:not(.header)");

            if (checkedEl == null)
            {
                Alert("请选择要修改权限的员工", false);
                return;
            }
            List<int> employeeIds = new List<int>();
            ForEach((e) =>
            {
                int recId = e.RecId();
                employeeIds.Add(recId);


            }, "#employee_list > tr:checked:not(.header)");

            List<int> brandIds = new List<int>();
            if (Q("[name=brand] .is_all").BoolValue)
            {
                brandIds.Add(-1);                                       // -1 表示 全部品牌
            }
            else
            {
                //特定权限
                ForEach((element) =>
                {
                    // With is_all off and no option checked, an empty list is sent for this panel.
                    bool isChecked = element.GetState(ElementState.STATE_CHECKED);
                    if (isChecked)
                    {
                        brandIds.Add(element.AttrInt("value", 0));
                    }
                }, "#brand_list option");
            }

            List<int> providerIds = new List<int>();
            if (Q("[name=provider] .is_all").BoolValue)
            {
                // Same convention as brands: -1 alone stands for all providers, which LoadRights
                // recognises when reading the rights back.
                providerIds.Add(-1);
            }
            else
            {
                ForEach((element) =>
                {
                    bool isChecked = element.GetState(ElementState.STATE_CHECKED);
                    if (isChecked)
                    {
                        providerIds.Add(element.AttrInt("value", 0));
                    }
                }, "#provider_list option");
            }


            int insertCounts = (int)DB.Call("purchase.PurchaseRights.insertOrUpdate", employeeIds, brandIds, providerIds);
            if (insertCounts > 0)                                                    //注用Call函数返回的值为受影响的行数
            {
                // 有员工的权限被更新 

                this.RebindSelected("#employee_list", "purchase.PurchaseRights.queryList", "employee_id", employeeIds);

                Q("#purchase_right_log_list").DbRefresh();
            }
        }

        /// <summary>
        /// 删除指定员工的权限信息
        /// </summary>
        [Command("#mnu_delete")]
        void OnClickDel()
        {
            // Ids are taken before the confirm; afterwards the list is refreshed and the log is
            // cleared rather than rebound, since no employee is reselected.
            List<int> emplyeeIds = Q("#employee_list").SelectedRowsId(false);

            //确认
            if (!Confirm("确定删除选中员工的所有采购权限么？"))
                return;

            //删除 
            DB.Call("purchase.PurchaseRights.deleteAll", emplyeeIds);

            //刷新员工列表并清空日志
            Q("#employee_list").DbRefresh();
            Q("#purchase_right_log_list").ListViewClear();
        }


        /// <summary>
        ///复制员工采购品牌权限
        /// </summary>
        [Command("#mnu_copy_brand li")]
        void OnClickCopyBrand(Element e)
        {
            // cpyRightBase returns the selected employee's id at index 0 and the menu item's id at
            // index 1, or null when no employee is selected or the user declines.
            int[] checkMsg = this.cpyRightBase(e, "#employee_list", "品牌");
            if (checkMsg == null)
            {
                return;
            }

            // The menu target id is passed first and the selected employee's id second.
            DB.Call("purchase.PurchaseRights.copyBrandRight", checkMsg[1], checkMsg[0]);

            // The checked row is looked up again after the call to rebind its log and its brand
            // panel.
            Element checkedEmployee = Q("#employee_list > tr:checked");
            //拷贝完成后刷新复制到人员的采购日志信息
            Q("#purchase_right_log_list").DbBind("purchase.PurchaseRights.getLog", checkedEmployee.RecId());
            //拷贝完成后刷新员工列表
            Q("#employee_list").DbRefresh();

            //拷贝完成后刷新触发源人员的采购品牌信息
            LoadRights(Q("#brand_list"), checkedEmployee.RecId(), "purchase.PurchaseRights.getBrandRights");
        }

        /// <summary>
        ///复制员工采购供应商权限
        /// </summary>
        [Command("#mnu_copy_provider li")]
        void OnClickCopyProvider(Element e)
        {
            int[] checkMsg = cpyRightBase(e, "#employee_list", "供应商");
            if (checkMsg == null)
            {
                return;
            }

            // Same argument order as the brand copy: menu target first, selected employee second.
            DB.Call("purchase.PurchaseRights.copyProviderRight", checkMsg[1], checkMsg[0]);

            Element checkedEmployee = Q("#employee_list > tr:checked");
            //拷贝完成后刷新复制到人员的采购日志信息
            Q("#purchase_right_log_list").DbBind("purchase.PurchaseRights.getLog", checkedEmployee.RecId());
            //拷贝完成后刷新员工列表
            Q("#employee_list").DbRefresh();

            //拷贝完成后刷新触发源人员的采购品牌信息
            LoadRights(Q("#brand_list"), checkedEmployee.RecId(), "purchase.PurchaseRights.getBrandRights");
        }

        private int[] cpyRightBase(Element e, String elementListName, String rightTypeName)
        {
            int employeeId;

            Element checkedEmployee = Q(elementListName).SelectedRow();
            if (checkedEmployee == null)
            {
                Alert("请选择要复制的员工", false);
                return null;
            }
            employeeId = checkedEmployee.RecId();
            String employeeName = checkedEmployee.Field("shortname").StringValue;

            // A menu li carries the target employee id in its value attribute; other elements use
            // their own integer value, and StringValue supplies the name shown in the confirm.
            int provideredId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            string msg = e.StringValue;

            if (!Confirm("确定复制选中 员工 " + employeeName + " 的" + rightTypeName + " 权限 到 " + msg + " 么？"))
            {
                return null;
            }

            // Index 0 holds the source employee and index 1 the target, the order both copy
            // handlers read.
            int[] checkMsg = new int[2];
            checkMsg[0] = employeeId;
            checkMsg[1] = provideredId;

            return checkMsg;
        }

        /// <summary>
        /// 品牌或供应商选项全选
        /// </summary>
        [Click(".btn_sel_all")]
        void OnSelectAll(Element e)
        {
            // The select is found inside the nearest div[name] ancestor of the clicked button, so
            // one handler serves both the brand and the provider panel.
            Element selectContainer = e.SelectParent("div[name]").Q("widget[type=select]");
            if (selectContainer == null)
            {
                return;
            }
            // Every option is checked in this pass, and the next pass gives every option
            // changed=1.
            selectContainer.ForEach((el) =>
            {
                el.SetState(ElementState.STATE_CHECKED, 0, true);

            }, "option");

            selectContainer.ForEach((el) =>
            {
                el.SetAttr("changed", 1, true);

            }, "option");
        }

        /// <summary>
        /// 品牌或供应商选项反选
        /// </summary>
        [Click(".btn_rsel")]
        void OnRevSelect(Element e)
        {
            Element selectContainer = e.SelectParent("div[name]").Q("widget[type=select]");
            if (selectContainer == null)
            {
                return;
            }

            selectContainer.ForEach((element) =>
            {
                // Each option takes the opposite of its current checked state, e.g. A checked and
                // B unchecked become A unchecked and B checked.
                element.ChangeState(!element.GetState(ElementState.STATE_CHECKED), ElementState.STATE_CHECKED, true);
            }, "option");

            selectContainer.ForEach((el) =>
            {
                el.SetAttr("changed", 1, true);

            }, "option");
        }

        /// <summary>
        /// 处理响应全选按钮状态改变事件:左边的下拉列表将被禁用，左边的全选和反选按钮也将呗禁用,那么下拉列表中子元素
        /// 的选中状态将被清除
        /// </summary>
        [ButtonStateChanged(".is_all")]
        void OnChangeAllState(Element e)
        {
            // The select is the one in the same [name] container as the toggled is_all box.
            Element select = e.SelectParent("[name]").Q("[type=select]");

            // Checking is_all gives the panel the same state LoadRights sets for an all-rights
            // employee; unchecking re-enables it with every option left unchecked.
            if (e.BoolValue)
            {             
                select.A("option[value]").ForEach((o) =>
                {
                    o.SetState(ElementState.STATE_CHECKED, 0, false);
                });

                select.SetState(ElementState.STATE_DISABLED, 0, true);
                select.SelectParent("[name]").Q(".is_all").SetState(ElementState.STATE_CHECKED, 0, true);
                e.SelectParent("[name]").Q(".btn_sel_all").SetState(ElementState.STATE_DISABLED, 0, true);
                e.SelectParent("[name]").Q(".btn_rsel").SetState(ElementState.STATE_DISABLED, 0, true);
            }
            else
            {
                select.SelectParent("[name]").Q(".is_all").SetState(0, ElementState.STATE_CHECKED, true);
                select.SetState(0, ElementState.STATE_DISABLED, true);
                e.SelectParent("[name]").Q(".btn_sel_all").SetState(0, ElementState.STATE_DISABLED, true);
                e.SelectParent("[name]").Q(".btn_rsel").SetState(0, ElementState.STATE_DISABLED, true);
            }
        }

        /// <summary>
        /// 引用员工品牌权限
        /// </summary>
        [Command("#mnu_reference_brand li")]
        void OnClickReferBrand(Element e)
        {
            // referRightBase returns all checked employee ids and the menu item's employee id, or
            // null when none are checked or the user declines; it returns at least one id, so the
            // first checked employee always exists for the reload at the end.
            PurchaseRightsReferParams checkMsg = this.referRightBase(e, "品牌");
            if (checkMsg == null)
            {
                return;
            }
            //把被引用员工的权限引用到选中的员工 
            DB.Call("purchase.PurchaseRights.referBrandRight", checkMsg.employeeIDs, checkMsg.referencedEmployeeId);
            // The edited rows are re-queried first, then the whole list and the log are refreshed.
            this.RebindSelected("#employee_list", "purchase.PurchaseRights.queryList", "employee_id", checkMsg.employeeIDs);

            Element employee = Q("#employee_list");
            //引用完成后刷新员工列表
            employee.DbRefresh();

            //引用完成后刷新采购日志信息
            Q("#purchase_right_log_list").DbRefresh();

            //引用完成后刷新第一个选中员工的采购品牌信息
            LoadRights(Q("#brand_list"), checkMsg.employeeIDs[0], "purchase.PurchaseRights.getBrandRights");
        }

        /// <summary>
        ///引用员工采购供应商权限
        /// </summary>
        [Command("#mnu_reference_provider li")]
        void OnClickReferProvider(Element e)
        {
            PurchaseRightsReferParams checkMsg = referRightBase(e, "供应商");
            if (checkMsg == null)
            {
                return;
            }
            // Same flow as the brand reference, ending with the provider panel of the first
            // checked employee.
            DB.Call("purchase.PurchaseRights.referProviderRight", checkMsg.employeeIDs, checkMsg.referencedEmployeeId);
            this.RebindSelected("#employee_list", "purchase.PurchaseRights.queryList", "employee_id", checkMsg.employeeIDs);

            Element employee = Q("#employee_list");
            //引用完成后刷新员工列表
            employee.DbRefresh();

            //引用完成后刷新采购日志信息
            Q("#purchase_right_log_list").DbRefresh();

            //引用完成后刷新第一个选中员工的采购供应商信息
            LoadRights(Q("#provider_list"), checkMsg.employeeIDs[0], "purchase.PurchaseRights.getProviderRights");
        }

        private PurchaseRightsReferParams referRightBase(Element e, String rightTypeName)
        {
            // Uses the same selector as OnClickNew, so header rows are never counted among the
            // employees that receive rights.
            Element men = Q("#employee_list > tr:checked:not(.header)");
            if (men == null)
            {
                Alert("至少选择一名员工", false);
                return null;
            }

            List<int> employeeIds = new List<int>();
            ForEach((element) =>
            {
                int recId = element.RecId();
                employeeIds.Add(recId);

            }, "#employee_list > tr:checked:not(.header)");

            // The referenced employee is read from the menu item the same way cpyRightBase reads
            // its target.
            int referencedEmployeeId = e.TagName == "li" ? e.AttrInt("value", 0) : e.IntegerValue;
            string employeeName = e.StringValue;

            bool choice = Confirm("确定引用选中 员工 " + employeeName + " 的" + rightTypeName + " 权限 到选中员工吗？");
            if (!choice)
            {
                return null;
            }

            PurchaseRightsReferParams retVal = new PurchaseRightsReferParams(referencedEmployeeId, employeeIds);
            return retVal;
        }
    }

    /// <summary>
    /// 引用权限相关参数对象
    /// </summary>
    class PurchaseRightsReferParams
    {
        /// <summary>
        /// Carries the referenced employee's id and the ids that receive its rights from
        /// referRightBase to the refer handlers; the list reference is stored as given, not copied.
        /// </summary>
        public PurchaseRightsReferParams(int employeeId, List<int> employeeIDs)
        {
            this.referencedEmployeeId = employeeId;
            this.employeeIDs = employeeIDs;
        }

        /// <summary>
        /// 被引用的员工id
        /// </summary>
        public int referencedEmployeeId;

        /// <summary>
        /// 选中的员工id
        /// </summary>
        public List<int> employeeIDs;
    }
}
