/*
 * End-to-end xUnit checks of the goods archive windows: each test builds a JSON stub set with
 * Data, hands it with a script of UI steps to HostRunner.Run, and asserts on the text transcript
 * that comes back. The transcript is read as lines such as CALL with a server method and its JSON
 * arguments, ALERT and CONFIRM with the message shown, OPEN and CLOSE with a window and its
 * result, and the text written by dump steps. Stub keys are server method names, sometimes
 * followed by an exact argument list, so one method can answer differently per argument. Most
 * tests first trip a guard with nothing checked or with bad input, then repeat the step with valid
 * input and count the calls to prove the refused attempt sent nothing.
 */
using Xunit;

// The goods archive and its editors: goods and spec lists, the goods editor, categories, classes,
// properties, brand rights, assignment to warehouses and logistics, barcodes, mixed-colour and
// period goods, the goods query, quick import, remark exchange, recycle bins and weighing.
public class GoodsArchiveTests
{
    /// <summary>
    /// Builds the stub document: extra is spliced in right after the opening brace, so a non-empty
    /// extra must end with a comma and space (as every caller's does), and calls is appended after
    /// two default stubs with a joining comma only when it is non-empty. For example, Data("")
    /// yields {"calls": {...the two defaults...}} with no trailing comma, and Data("", local)
    /// yields {local, "calls": {...}}.
    /// </summary>
    static string Data(string calls, string extra = "")
    {
        // The two default stubs answer every field-right check with true and give the goods
        // attribute lookup a category id of 0, so no test has to stub them itself.
        return @"{" + extra + @"""calls"": {""setting.EmployeeRights.hasFieldRight"": {""json_value"": ""true""}, ""goods.Category.getGoodsAttr"": {""json_value"": ""{\""cat_id\"":0}""}" + (calls == "" ? "" : ", " + calls) + "}}";
    }

    /// <summary>
    /// Three archive rows shared by several tests; goods 6 is the only one with goods_type 9, and
    /// it is the row later opened in view mode and the one the delete stub reports as failed.
    /// </summary>
    const string GoodsRows = @"""goods.Goods.query"": [{""id"": 5, ""goods_no"": ""G5"", ""goods_name"": ""杯子"", ""goods_type"": 1}, {""id"": 6, ""goods_no"": ""G6"", ""goods_name"": ""碗"", ""goods_type"": 9}, {""id"": 7, ""goods_no"": ""G7"", ""goods_name"": ""盘"", ""goods_type"": 1}]";

    /// <summary>
    /// Covers the archive's filter query, the empty-selection guard on delete, and the
    /// partial-failure path where failed goods stay listed while the rest are removed.
    /// </summary>
    [Fact]
    public void ArchiveQueriesByTheFilterBarAndDeletesAllButTheGoodsThatFailed()
    {
        // The delete stub reports goods 6 as failed, so deleting 6 and 7 should leave 6 in the
        // list and drop 7.
        var output = HostRunner.Run(Data(GoodsRows + @", ""goods.Goods.delete"": [{""goods_id"": 6, ""goods_no"": ""G6"", ""error"": ""有库存""}]"),
            "open GoodsArchiveWindow", "set [qp=goods_no] G", "click #btn_search", "click #btn_del_goods",
            "check #goods_list>tr[rec_id=6]", "check #goods_list>tr[rec_id=7]", "click #btn_del_goods", "close", "dump #goods_list", "quit");
        // Each test first checks that no ERROR line follows a newline in the transcript, so a
        // script step that failed is caught before the specific checks.
        Assert.DoesNotContain("\nERROR", output);
        // Besides the typed goods_no, the query filter always carries temp_goods_label "0" and
        // deleted false; the filter goes as a JSON string inside the argument array, hence the
        // doubled escaping.
        Assert.Contains("CALL goods.Goods.query [\"{\\\"goods_no\\\":\\\"G\\\",\\\"temp_goods_label\\\":\\\"0\\\",\\\"deleted\\\":false}\"]", output);
        // The first delete click comes before anything is checked and must only alert.
        Assert.Contains("ALERT 请选择货品", output);
        // Both checked ids go in one call as a JSON array string, in the order they were checked.
        Assert.Contains("CALL goods.Goods.delete [\"[6,7]\"]", output);
        // A non-empty failure list from delete opens the error list window.
        Assert.Contains("OPEN ErrorListWindow", output);
        Assert.Contains("tr[rec_id=6]", output);
        // The search starts at the last dump echo because earlier echoed check commands also
        // contain tr[rec_id=7]; only the dumped list after the window is closed must lack it.
        Assert.DoesNotContain("tr[rec_id=7]", output.Substring(output.LastIndexOf("> dump")));
    }

    /// <summary>
    /// The auto-parse stub returns one failure, which the error list must show under the order_no
    /// column with its header text and its error.
    /// </summary>
    [Fact]
    public void AutoParsedSpecNumbersThatFailAreListedWithTheirReasons()
    {
        var output = HostRunner.Run(Data(GoodsRows + @", ""goods.Goods.autoParseSpecNo"": [{""order_id"": 1, ""order_no"": ""S5/供应商"", ""error"": ""格式不对""}]"),
            "open GoodsArchiveWindow", "check #goods_list>tr[rec_id=5]", "click #btn_auto_parse_spec_no", "dump #error_list", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Only checked goods 5 is sent, again as a JSON array string.
        Assert.Contains("CALL goods.Goods.autoParseSpecNo [\"[5]\"]", output);
        Assert.Contains("td[hf=order_no] \"商家编码/供应商\"", output);
        Assert.Contains("td[field=error] \"格式不对\"", output);
    }

    /// <summary>
    /// Goods 5 with two specs: spec 61 priced 5 and spec 62 priced 0, plus one selectable brand
    /// with id 3.
    /// </summary>
    const string EditData = @"""goods.Goods.get"": {""rec_id"": 5, ""goods_no"": ""G5"", ""goods_name"": ""碗"", ""goods_type"": 1, ""unit"": 0},
        ""goods.Goods.getSpecList"": [{""id"": 61, ""spec_no"": ""S61"", ""spec_name"": ""红"", ""retail_price"": 5, ""priority"": 1}, {""id"": 62, ""spec_no"": ""S62"", ""spec_name"": ""蓝"", ""retail_price"": 0, ""priority"": 2}],
        ""goods.Brand.getSelect"": [{""id"": 3, ""name"": ""B3""}]";

    /// <summary>
    /// Opens the editor from checked goods 5, edits spec 62 and the brand, and checks that the
    /// zero-price confirmation can stop a save.
    /// </summary>
    [Fact]
    public void GoodsEditorSavesTheChangedSpecsOfTheGoodsItOpenedFrom()
    {
        // The answer no step is queued before the first save, so the zero-price confirmation it
        // raises is refused and nothing is saved; the second save runs after spec 62 gets price 6.
        var output = HostRunner.Run(Data(GoodsRows + ", " + EditData),
            "open GoodsArchiveWindow", "check #goods_list>tr[rec_id=5]", "click #btn_chg_goods",
            "check #goods_spec_list>tr[rec_id=62]", "click #btn_spec_chg", "set #goods_spec_list>tr[rec_id=62]>td>[field=spec_name] 绿", "click #sel_brand", "click #sel_brand option[value=3]",
            "answer no", "click #btn_save", "set #goods_spec_list>tr[rec_id=62]>td>[field=retail_price] 6", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The confirmation fires because spec 62 still has retail_price 0 at the first save.
        Assert.Contains("CONFIRM 红色背景的单品零售价为 0，确定要这么做？ -> no", output);
        // Exactly one update proves the refused first save sent nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.Goods.update "));
        Assert.Contains("CALL goods.Goods.update [\"{\\\"goods_no\\\":\\\"G5\\\"", output);
        // The brand picked from its list (filled as it gets the focus) is saved.
        Assert.Contains("\\\"brand_id\\\":3", output);
        // Only spec 62, the row changed in the grid, is sent in the spec list; the typed name
        // appears as JSON unicode escapes because the serializer escapes non-ASCII text.
        Assert.Contains("[{\\\"spec_no\\\":\\\"S62\\\",\\\"spec_name\\\":\\\"\\\\u7eff\\\"", output);
        Assert.Contains("\\\"retail_price\\\":6", output);
        // Spec 61 was never changed, so it must not appear anywhere from the update call onward.
        Assert.DoesNotContain("S61", output.Substring(output.IndexOf("CALL goods.Goods.update")));
        // After the goods update the category info is saved for goods 5, and the editor then
        // closes with result 1.
        Assert.Contains("CALL goods.Category.updateGoodsCatInfo [5,", output);
        Assert.Contains("CLOSE GoodsEditWindow 1", output);
    }

    /// <summary>
    /// A new goods editor must refuse a barcode over 50 characters and a size of 10000 or more, and
    /// goods 6 from the archive must open in view mode.
    /// </summary>
    [Fact]
    public void GoodsEditorRefusesAnOverlongBarcodeOrTooLargeSizeAndOpensPeriodGoodsReadOnly()
    {
        // The barcode is 51 characters, one over the limit; the length of 10000 is the first value
        // the size rule refuses.
        var output = HostRunner.Run(Data(GoodsRows + ", " + EditData),
            "open GoodsEditWindow {\"isNew\": true}", "set [field=goods_no] N1", "set [field=goods_name] 新",
            "set #goods_spec_list>tr>td>[field=barcode] 123456789012345678901234567890123456789012345678901",
            "set #goods_spec_list>tr>td>[field=retail_price] 2", "click #btn_save",
            "set #goods_spec_list>tr>td>[field=length] 10000", "click #btn_save", "close",
            "open GoodsArchiveWindow", "check #goods_list>tr[rec_id=6]", "dblclick #goods_list>tr[rec_id=6]", "dump body", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 货品条码长度不能超过50个字符", output);
        Assert.Contains("ALERT 长、宽、高均不可达到10000cm(即100米)", output);
        // Neither refused save may reach the server, so no insert call appears at all.
        Assert.DoesNotContain("CALL goods.Goods.insert", output);
        // Double-clicking goods 6 opens its editor with show_mode=view on the body.
        Assert.Contains("body[show_mode=view]", output);
    }

    /// <summary>
    /// Tests the barcode sub-list of the spec window: a new barcode needs a selected spec, an
    /// overlong one is refused, and a valid one is inserted.
    /// </summary>
    [Fact]
    public void SpecListSavesANewBarcodeForTheCheckedSpecAndRefusesAnOverlongOne()
    {
        // The first barcode-new click comes before any spec is selected; selecting spec 51 loads
        // its barcode B1 from the barcode stub.
        var output = HostRunner.Run(Data(@"""goods.GoodsSpec.query"": [{""id"": 51, ""spec_id"": 51, ""goods_id"": 5, ""spec_no"": ""S51"", ""goods_name"": ""杯子""}],
            ""goods.Barcode.queryBarcodeBySpecId"": [{""id"": 7, ""barcode"": ""B1"", ""target_num"": 1}],
            ""goods.GoodsSpec.batchQueryRefresh"": [{""id"": 51, ""spec_id"": 51, ""goods_id"": 5, ""spec_no"": ""S51"", ""goods_name"": ""杯子""}]"),
            "open GoodsSpecWindow", "click #btn_barcode_new", "check #spec_list>tr[rec_id=51]", "click #spec_list>tr[rec_id=51]",
            "click #btn_barcode_new", "set #goods_barcode_list>tr:last-child>td>[field=barcode] 123456789012345678901234567890123456789012345678901",
            "click #btn_barcode_save", "set #goods_barcode_list>tr:last-child>td>[field=barcode] B2",
            "set #goods_barcode_list>tr:last-child>td>[field=target_num] 2", "click #btn_barcode_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The alert comes from the barcode-new click made with no spec selected.
        Assert.Contains("ALERT 请选择货品", output);
        Assert.Contains("CALL goods.Barcode.queryBarcodeBySpecId [51]", output);
        Assert.Contains("ALERT 条码超长!", output);
        // Only one insert happens: the 51-character attempt is stopped by the length alert.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.Barcode.insert"));
        // Every field of the new barcode goes as a string, rec_id "0" marks it as new, and
        // target_id is the selected spec 51.
        Assert.Contains("CALL goods.Barcode.insert [\"{\\\"is_suite\\\":\\\"0\\\",\\\"target_id\\\":\\\"51\\\",\\\"barcode\\\":\\\"B2\\\",\\\"target_num\\\":\\\"2\\\",\\\"rec_id\\\":\\\"0\\\"}\"]", output);
        // The existing barcode B1 was not edited, so no update call is made for it.
        Assert.DoesNotContain("CALL goods.Barcode.update", output);
        // After saving, the spec row is refreshed by id.
        Assert.Contains("CALL goods.GoodsSpec.batchQueryRefresh [\"[51]\"]", output);
    }

    /// <summary>
    /// Walks the category tree: attributes only on leaf categories, new categories only under group
    /// nodes, an attribute needs a name, and the selected leaf can be deleted.
    /// </summary>
    [Fact]
    public void CategoryAttributesBelongToLeafCategoriesAndNeedAName()
    {
        // Category 3 is a group (is_leaf 0) under the root; category 4 is a leaf under 3 carrying
        // cid C4 and washing_label W1.
        var output = HostRunner.Run(Data(@"""goods.Category.getTree2"": [{""rec_id"": 0, ""name"": ""全部"", ""is_leaf"": 0, ""path"": ""0,""}, {""rec_id"": 3, ""name"": ""服装"", ""parent_id"": 0, ""is_leaf"": 0}, {""rec_id"": 4, ""name"": ""T恤"", ""parent_id"": 3, ""is_leaf"": 1, ""cid"": ""C4"", ""washing_label"": ""W1""}],
            ""goods.Category.getAttributeList"": [{""id"": 9, ""prop_name"": ""颜色"", ""prop_values"": ""红,蓝""}]"),
            "open GoodsCategoryWindow", "click #category_tree option[value=3]", "click #btn_add_attribute_info", "click #btn_new_leaf_category",
            "click #category_tree option[value=4]", "dump [field=washing_label]", "click #btn_new_category", "click #btn_add_attribute_info", "click #btn_save",
            "set #edt_attr_name 尺码", "set [field=prop_values] S,M,L", "click #btn_save", "click #btn_delete", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Adding an attribute while group 3 is selected is refused.
        Assert.Contains("ALERT 请先选中一个叶子类目!", output);
        // Selecting leaf 4 fills the washing label field from its tree node.
        Assert.Contains("[field=washing_label] = W1", output);
        // Creating a category while leaf 4 is selected is refused.
        Assert.Contains("ALERT 只能在分组节点下创建类目！", output);
        // The first attribute save, made before a name is typed, is refused.
        Assert.Contains("ALERT 属性名称不可以为空!", output);
        // The insert targets category 4 and takes cid C4 from its tree node; the unset default
        // value and pid go as empty strings.
        Assert.Contains("CALL goods.Category.insertAttributeInfo [4,\"{\\\"prop_name\\\":\\\"\\\\u5c3a\\\\u7801\\\",\\\"default_prop_value\\\":\\\"\\\",\\\"prop_values\\\":\\\"S,M,L\\\",\\\"is_disabled\\\":false,\\\"pid\\\":\\\"\\\",\\\"cid\\\":\\\"C4\\\"}\"]", output);
        // The attribute list is fetched for category 3 or 4 three times in total across the steps;
        // the assertion adds both counts rather than fixing how many each gets.
        Assert.Equal(3, HostRunner.Count(output, "CALL goods.Category.getAttributeList [4,1]") + HostRunner.Count(output, "CALL goods.Category.getAttributeList [3,1]"));
        // Delete acts on the still-selected leaf 4.
        Assert.Contains("CALL goods.Category.deleteCategory [4]", output);
    }

    /// <summary>
    /// The commission factor of a platform category is refused above 1 and saved when it is within
    /// range.
    /// </summary>
    [Fact]
    public void PlatformCategoryCommissionIsSavedOnlyUpToOne()
    {
        // Download is clicked before a shop is chosen and must be refused; choosing shop 2 then
        // loads that shop's category tree.
        var output = HostRunner.Run(Data(@"""setting.Shop.getSelect"": [{""shop_id"": 2, ""shop_name"": ""天猫店""}], ""goods.Category.getTree"": [{""cid"": ""50"", ""name"": ""女装"", ""level"": 1}],
            ""goods.Category.getDetail"": {""commission_factor"": 0.05, ""is_inherit"": 0, ""level"": 1, ""inherit_cid"": ""50""}"),
            "open PlatfromCategoryWindow", "click #btn_download", "set #shop_list 2", "click #category_tree option[value=50]", "set #edit_factor 1.5", "click #btn_save",
            "set #edit_factor 0.2", "click #btn_save", "dump #txt_info", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 选择的店铺无效,请重新选择!", output);
        Assert.Contains("CALL goods.Category.getTree [2]", output);
        Assert.Contains("ALERT 佣金系数不能大于1", output);
        // The 1.5 attempt is refused, so one update call remains.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.Category.update "));
        // The factor goes as the string "0.2" while the shop id 2 goes as a number; the category
        // id "50" appears more than once because the stubbed detail also names 50 as the inherited
        // category.
        Assert.Contains("CALL goods.Category.update [\"50\",\"0.2\",0,2,\"\",\"50\",\"50\"]", output);
        Assert.Contains("span#txt_info \"保存成功\"", output);
    }

    /// <summary>
    /// A new group typed inline under the class tree root is inserted with the typed name and then
    /// shown under the id the server returns.
    /// </summary>
    [Fact]
    public void GoodsClassGroupIsInsertedUnderTheRootWithTheNameTyped()
    {
        // The insert stub returns 12; modify is clicked before anything is selected and must
        // alert.
        var output = HostRunner.Run(Data(@"""goods.GoodsClass.insert"": {""json_value"": ""12""}"),
            "open GoodsClassWindow", "click #btn_modify", "click #btn_new_group", "set #goods_class>option>option[edit]>edit 厨具",
            "key #goods_class>option>option[edit] Enter", "click #btn_new_group", "dump #goods_class", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择要修改的分组或分类！", output);
        // A group is inserted as is_leaf 0 with parent_id 0, that is directly under the root.
        Assert.Contains("CALL goods.GoodsClass.insert [\"{\\\"name\\\":\\\"\\\\u53a8\\\\u5177\\\",\\\"is_leaf\\\":0,\\\"parent_id\\\":0}\"]", output);
        // The new option takes the returned id 12 as its value.
        Assert.Contains("option[data-is_leaf=0][value=12]", output);
    }

    /// <summary>
    /// A property value is refused when empty or when it contains the arrow used as a separator,
    /// and checked values are deleted by id.
    /// </summary>
    [Fact]
    public void PropertyValuesNeedANameWithoutTheArrowAndAreDeletedByTheirIds()
    {
        var output = HostRunner.Run(Data(@"""goods.GoodsProp.query"": [{""id"": 21, ""prop_value"": ""红"", ""prop_code"": ""R""}]"),
            "open GoodsPropWindow", "click #btn_new", "click #btn_save", "set [field=prop_value] 红--->R", "click #btn_save",
            "set [field=prop_value] 蓝", "click #btn_save", "check #goods_value_list>tr[rec_id=21]", "click #btn_del", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The empty save only marks the required text field invalid; no alert is raised for it.
        Assert.Contains("INVALID widget[type=text][field=prop_value][required]", output);
        Assert.Contains("ALERT 属性名称中请勿包含 ' ---> ' 字符!", output);
        // Of the three saves only the one with a plain value reaches the server.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.GoodsProp.insertProp"));
        // Unlike most calls here, insertProp gets a JSON object, not a JSON string, so its quotes
        // are not escaped; a new value has prop_id 0 and an empty code.
        Assert.Contains("CALL goods.GoodsProp.insertProp [{\"prop_id\":0,\"prop_value\":\"蓝\",\"prop_code\":\"\"}]", output);
        Assert.Contains("CALL goods.GoodsProp.deleteProp [\"[21]\"]", output);
    }

    /// <summary>
    /// A brand right cannot be saved without an employee; a valid one is sent with the names looked
    /// up from the chosen ids.
    /// </summary>
    [Fact]
    public void BrandRightNeedsAnEmployeeAndIsSentWithTheChosenNames()
    {
        var output = HostRunner.Run(Data(@"""goods.BrandRight.query"": [{""id"": 4, ""employee_name"": ""张三"", ""brand_name"": ""品牌A""}],
            ""setting.Employee.allPerson"": [{""id"": 3, ""name"": ""张三""}], ""goods.Brand.getSelect"": [{""id"": 2, ""name"": ""品牌A""}]"),
            "open GoodsBrandRightsMgrWindow", "click #btn_new", "click #btn_save", "set [field=employee_id] 3", "set [field=brand_id] 2", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择员工", output);
        // The names come from the employee and brand lists for ids 3 and 2, and rec_id 0 marks a
        // new right.
        Assert.Contains("CALL goods.BrandRight.rightEdit [\"{\\\"employee_id\\\":3,\\\"brand_id\\\":2,\\\"employee_name\\\":\\\"\\\\u5f20\\\\u4e09\\\",\\\"brand_name\\\":\\\"\\\\u54c1\\\\u724cA\\\",\\\"rec_id\\\":0}\"]", output);
        // The list is queried once on opening and once more after the save.
        Assert.Equal(2, HostRunner.Count(output, "CALL goods.BrandRight.query"));
    }

    /// <summary>
    /// Province coverage for a logistics assignment sends only provinces whose state changed, and
    /// switching the goods type queries the suite list.
    /// </summary>
    [Fact]
    public void LogisticsAssignmentCoverageSendsOnlyTheProvincesThatChanged()
    {
        // The extra part puts two provinces into local data; the coverage stub says province 1 is
        // already covered for assignment 8.
        var output = HostRunner.Run(Data(@"""goods.GoodsAssign.queryByLogisticsSpec"": [{""id"": 8, ""spec_no"": ""S1"", ""logistics_name"": ""顺丰""}], ""goods.GoodsAssign.coverageGet"": [{""province_id"": 1}]",
            @"""local"": {""province"": [{""province_id"": 1, ""name"": ""北京""}, {""province_id"": 2, ""name"": ""上海""}]}, "),
            "open GoodsAssignLogisticsWindow", "click #mnu_set_area", "check #goods_assign_logistics_list>tr[rec_id=8]", "click #mnu_set_area",
            "check #area_tree>option>option[value=2]", "click #btn_save", "close", "set #goods_type 2", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择要指定范围记录!", output);
        Assert.Contains("CALL goods.GoodsAssign.coverageGet [8]", output);
        // Province 1 was already covered and left alone, so the single call carries only newly
        // checked province 2.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.GoodsAssign.coverageInsertOrUpdate"));
        // The changed province goes as a bare number after the assignment ids.
        Assert.Contains("CALL goods.GoodsAssign.coverageInsertOrUpdate [\"[8]\",2,0]", output);
        // After closing the coverage dialog, setting goods_type to 2 switches the list to the
        // suite query.
        Assert.Contains("CALL goods.GoodsAssign.queryByLogisticsSuite", output);
    }

    /// <summary>
    /// In the suite mode of warehouse assignment, clicking a row shows that suite's stock and cost,
    /// and checked rows can be deleted.
    /// </summary>
    [Fact]
    public void WarehouseAssignmentOfSuitesShowsTheSuiteStockAndCost()
    {
        // The stock stub reports 4 suites, a total amount of 20 and a suite cost price of 8.
        var output = HostRunner.Run(Data(@"""goods.GoodsAssign.querySuiteByWarehouse"": [{""id"": 5, ""spec_id"": 30, ""warehouse_id"": 2}], ""goods.Suite.getStock"": {""suite_stock_num"": 4, ""total_amount"": 20, ""suite_cost_price"": 8}"),
            "open GoodsAssignWarehouseWindow", "click #btn_del_assign_warehouse", "click #opt_query_mode>option[mode=2]", "check #goods_assign_warehouse_list>tr[rec_id=5]",
            "click #goods_assign_warehouse_list>tr[rec_id=5]", "dump #bottom_tabs", "click #btn_del_assign_warehouse", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The first delete click comes before any row is checked.
        Assert.Contains("ALERT 请选择要删除的指定方式", output);
        // The warehouse id goes as the string "2" and the spec id 30 as a number.
        Assert.Contains("CALL goods.Suite.getDetailStock [\"2\",30]", output);
        Assert.Contains("span#span_suite_single_cost \"2\"", output);
        // The delete sends the checked assignment ids and warehouse 2.
        Assert.Contains("CALL goods.GoodsAssign.deleteByWarehouse [\"[5]\",2]", output);
    }

    /// <summary>
    /// Stockout logistics for a goods are saved in list order with priorities, after an
    /// empty-selection guard.
    /// </summary>
    [Fact]
    public void StockoutLogisticsOfGoodsAreSentCheckedInTheirListOrder()
    {
        // Logistics 8 is already set for the goods; the sales list also offers logistics 9.
        var output = HostRunner.Run(Data(GoodsRows + @", ""goods.GoodsAssign.getLogisticsByWarehouseId"": [{""id"": 8, ""logistics_name"": ""顺丰""}],
            ""setting.Logistics.salesList"": [{""logistics_id"": 8, ""logistics_name"": ""顺丰""}, {""logistics_id"": 9, ""logistics_name"": ""圆通""}]"),
            "open GoodsArchiveWindow", "click #mnu_logistics_set", "check #goods_list>tr[rec_id=5]", "click #mnu_logistics_set",
            "check #logistics_list>tr[rec_id=9]", "click #btn_moveup", "click #logistics_list>tr[rec_id=9]>td>widget", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择货品", output);
        // The lookup is made for goods 5; the two trailing arguments are null in this flow.
        Assert.Contains("CALL goods.GoodsAssign.getLogisticsByWarehouseId [1,5,null,null]", output);
        // Moving 9 up puts it first; with two rows the top row gets priority 2 and the next gets
        // 1, so the priority counts down the list order.
        Assert.Contains("CALL goods.GoodsAssign.setLogistics [1,\"[{\\\"logisticsid\\\":9,\\\"priority\\\":2},{\\\"logisticsid\\\":8,\\\"priority\\\":1}]\",\"[5]\",null,null]", output);
    }

    /// <summary>
    /// The barcode editor closes without saving when nothing changed, refuses over 50 characters,
    /// updates a real change, needs a target for auto barcodes, and deletes by id.
    /// </summary>
    [Fact]
    public void BarcodeEditorUpdatesOnlyAChangedBarcodeOfAtMostFiftyCharacters()
    {
        // Barcode 7 is B1 for spec 51 with target_num 1.
        var output = HostRunner.Run(Data(@"""goods.Barcode.query"": [{""id"": 7, ""barcode"": ""B1"", ""spec_no"": ""S51"", ""target_num"": 1}],
            ""goods.Barcode.getByRecId"": {""rec_id"": 7, ""is_suite"": 0, ""target_id"": 51, ""barcode"": ""B1"", ""target_num"": 1}"),
            "open GoodsBarCodeWindow", "check #goods_barcode_info>tr[rec_id=7]", "click #btn_chg_goods_barcode", "click #btn_save",
            "click #btn_chg_goods_barcode", "set [field=barcode] 123456789012345678901234567890123456789012345678901", "click #btn_save",
            "set [field=barcode] B9", "click #btn_save", "click #btn_new_goods_barcode", "click #btn_auto_barcode", "close", "click #btn_del_goods_barcode", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The first save, with nothing changed, closes the edit window with result 2 and sends no
        // update.
        Assert.Contains("CLOSE GoodsBarCodeNewWindow 2", output);
        Assert.Contains("ALERT 条码超长!", output);
        // Only the change to B9 is saved; the 51-character attempt is refused by the length alert.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.Barcode.update"));
        // All fields go as strings, and rec_id "7" makes this an update of the existing barcode.
        Assert.Contains("CALL goods.Barcode.update [\"{\\\"is_suite\\\":\\\"0\\\",\\\"target_id\\\":\\\"51\\\",\\\"barcode\\\":\\\"B9\\\",\\\"target_num\\\":\\\"1\\\",\\\"rec_id\\\":\\\"7\\\"}\"]", output);
        // Auto barcode in the new-barcode window is refused while no spec or suite is picked.
        Assert.Contains("ALERT 请先选择单品/组合装", output);
        // The delete sends an empty string first and the checked id 7 as a JSON array string.
        Assert.Contains("CALL goods.Barcode.delete [\"\",\"[7]\"]", output);
    }

    /// <summary>
    /// Mixed-colour goods can only be saved when their detail quantities add up to their own
    /// quantity.
    /// </summary>
    [Fact]
    public void MixedColourGoodsNeedTheirDetailNumbersToAddUpToTheirOwn()
    {
        // Goods 3 has quantity 3 and two detail rows of 1 and 2, which add up to 3.
        var output = HostRunner.Run(Data(@"""goods.GoodsDrp.query"": [{""id"": 3, ""drp_no"": ""D3"", ""drp_name"": ""混色T"", ""drp_num"": 3}],
            ""goods.GoodsDrp.getDrpGoods"": {""drp_id"": 3, ""drp_no"": ""D3"", ""drp_name"": ""混色T"", ""drp_num"": 3},
            ""goods.GoodsDrp.getDrpDetail"": [{""id"": 31, ""spec_id"": 51, ""spec_no"": ""S51"", ""spec_num"": 1}, {""id"": 32, ""spec_id"": 52, ""spec_no"": ""S52"", ""spec_num"": 2}]"),
            "open GoodsDrpWindow", "check #goods_drp_list>tr[rec_id=3]", "click #btn_chg", "set [field=drp_num] 5", "click #btn_save",
            "check #drp_detail_list>tr[rec_id=31]", "click #btn_delete", "set [field=drp_num] 2", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Raising the quantity to 5 while the details still add up to 3 is refused.
        Assert.Contains("ALERT 明细数量之和与混色商品数量不相等", output);
        // After detail 31 is deleted, only detail 32 with 2 remains, so quantity 2 matches and the
        // single update goes through.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.GoodsDrp.updateDrpGoods"));
        // The call carries the goods with quantity 2 as a number, the remaining detail with its
        // values as strings, and the deleted detail id 31 in its own list.
        Assert.Contains("CALL goods.GoodsDrp.updateDrpGoods [\"{\\\"drp_no\\\":\\\"D3\\\",\\\"drp_name\\\":\\\"\\\\u6df7\\\\u8272T\\\",\\\"drp_num\\\":2,\\\"drp_id\\\":3}\",\"[{\\\"spec_no\\\":\\\"S52\\\",\\\"spec_num\\\":\\\"2\\\",\\\"spec_id\\\":\\\"52\\\",\\\"rec_id\\\":32}]\",\"[31]\"]", output);
        Assert.Contains("CLOSE GoodsDrpEditWindow 1", output);
    }

    /// <summary>
    /// Period goods refuse a goods group outside 0 to 9999 and a month day outside 1 to 31 before
    /// saving.
    /// </summary>
    [Fact]
    public void PeriodGoodsRefuseAMonthDayOutsideOneToThirtyOne()
    {
        // The only detail row has period_type 1 with period_value 40, which is out of the day
        // range.
        var output = HostRunner.Run(Data(@"""goods.GoodsPeriodDelivery.query"": [{""id"": 6, ""goods_no"": ""P6"", ""goods_name"": ""月送""}],
            ""goods.GoodsPeriodDelivery.getPeriodGoods"": {""rec_id"": 6, ""goods_id"": 60, ""goods_no"": ""P6"", ""goods_name"": ""月送"", ""goods_group"": 1, ""retail_price"": 99, ""start_type"": 0, ""consign_mode"": 0, ""end_date"": ""2027-01-01"", ""is_disabled"": 0},
            ""goods.GoodsPeriodDelivery.getPeriodDetailList"": [{""id"": 61, ""target_id"": 51, ""target_type"": 0, ""target_no"": ""S51"", ""num"": 1, ""period_type"": 1, ""period_value"": 40, ""period_count"": 3, ""not_share_price"": 0, ""priority"": 1}]"),
            "open GoodsPeriodDeliveryWindow", "click #btn_chg", "check #goods_period_list>tr[rec_id=6]", "click #btn_chg", "set [field=goods_group] 10000", "click #btn_save",
            "set [field=goods_group] 1", "click #btn_save", "set #period_detail_list>tr[rec_id=61]>td>[field=period_value] 15", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择要修改的货品", output);
        // A group of 10000 is one past the allowed 9999.
        Assert.Contains("ALERT 货品分组请填写0~9999之间的整数", output);
        // With the group fixed, the save is still refused because detail 61 asks for day 40.
        Assert.Contains("ALERT 指定每月几日时，日期必须在1~31之间", output);
        // Only the third save, with day 15, updates the goods.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.GoodsPeriodDelivery.updatePeriodGoods"));
        // The saved group goes as the number 1.
        Assert.Contains("\\\"goods_group\\\":1,", output);
        Assert.Contains("CLOSE GoodsPeriodDeliveryEditWindow 1", output);
    }

    // New detail rows all have rec_id 0; each is sent with its own priority, in the order they were added.
    [Fact]
    public void PeriodGoodsSendEachNewDetailRowWithItsOwnPriority()
    {
        // Existing detail 61 already holds priority 1; specs 5 and 7 come from the spec picker,
        // and their detail data come from stubs keyed by each spec id.
        var output = HostRunner.Run(Data(@"""goods.GoodsPeriodDelivery.query"": [{""id"": 6, ""goods_no"": ""P6"", ""goods_name"": ""月送""}],
            ""goods.GoodsPeriodDelivery.getPeriodGoods"": {""rec_id"": 6, ""goods_id"": 60, ""goods_no"": ""P6"", ""goods_name"": ""月送"", ""goods_group"": 1, ""retail_price"": 99, ""start_type"": 0, ""consign_mode"": 0, ""end_date"": ""2027-01-01"", ""is_disabled"": 0},
            ""goods.GoodsPeriodDelivery.getPeriodDetailList"": [{""id"": 61, ""target_id"": 51, ""target_type"": 0, ""target_no"": ""S51"", ""num"": 1, ""period_type"": 1, ""period_value"": 15, ""period_count"": 3, ""not_share_price"": 0, ""priority"": 1}],
            ""goods.GoodsSpec.batchQuery"": [{""rec_id"": 5, ""spec_no"": ""S5""}, {""rec_id"": 7, ""spec_no"": ""S7""}],
            ""goods.GoodsSpec.getAdapter"": [{""spec_id"": 5, ""spec_no"": ""S5""}, {""spec_id"": 7, ""spec_no"": ""S7""}],
            ""goods.GoodsPeriodDelivery.getSpecInfoAdapter [5]"": {""target_id"": 5, ""target_type"": 0, ""target_no"": ""S5"", ""period_type"": 1, ""period_value"": 10, ""period_count"": 2},
            ""goods.GoodsPeriodDelivery.getSpecInfoAdapter [7]"": {""target_id"": 7, ""target_type"": 0, ""target_no"": ""S7"", ""period_type"": 1, ""period_value"": 10, ""period_count"": 2}"),
            "open GoodsPeriodDeliveryWindow", "check #goods_period_list>tr[rec_id=6]", "click #btn_chg", "click #btn_add_spec",
            "check #goods_list > tr[rec_id=5]", "check #goods_list > tr[rec_id=7]", "dblclick #goods_list > tr[rec_id=7]", "click #btn_save", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The first new row continues after the existing priority 1; its target fields go as
        // strings while rec_id and priority are numbers.
        Assert.Contains("\\\"target_id\\\":\\\"5\\\",\\\"target_type\\\":\\\"0\\\",\\\"rec_id\\\":0,\\\"priority\\\":2}", output);
        Assert.Contains("\\\"target_id\\\":\\\"7\\\",\\\"target_type\\\":\\\"0\\\",\\\"rec_id\\\":0,\\\"priority\\\":3}", output);
        Assert.Contains("CLOSE GoodsPeriodDeliveryEditWindow 1", output);
    }

    /// <summary>
    /// The goods query alerts when a spec number has no match and fills the info panel when it has
    /// one.
    /// </summary>
    [Fact]
    public void GoodsQueryShowsTheSpecFoundOrSaysNoneWasFound()
    {
        // Only the exact argument list ["S51"] is stubbed, so searching S5 finds nothing.
        var output = HostRunner.Run(Data(@"""goods.GoodsSpec.queryBySpecNo [\""S51\""]"": {""json_value"": ""{\""spec_no\"":\""S51\"",\""goods_name\"":\""杯子\"",\""img_url\"":\""\""}""}"),
            "open GoodsQueryWindow", "set [qp=spec_no] S5", "click #btn_search", "set [qp=spec_no] S51", "click #btn_search", "dump #goods_info", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 没找到商家编码对应的货品", output);
        // The found spec's goods name is shown in the info panel.
        Assert.Contains("span[field=goods_name] \"杯子\"", output);
    }

    /// <summary>
    /// Quick import starts from settings kept in local data and passes the current choices to the
    /// import.
    /// </summary>
    [Fact]
    public void QuickImportKeepsItsChoicesLocallyAndHandsThemToTheImport()
    {
        // No calls are stubbed; the extra part stores update_goods as "1" in the local config.
        var output = HostRunner.Run(Data("", @"""local"": {""config"": [{""key"": ""update_goods"", ""value"": ""1""}]}, "),
            "open GoodsQuickImportWindow", "dump [name=spec_no_is_exist]", "click #update_plan_cost", "click [import_code=goods_import_quick]>button[import]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The radio option with value 0 is checked on opening.
        Assert.Contains("input[type=radio][name=spec_no_is_exist][value=0] = true", output);
        // update_goods is true from the stored "1", update_plan_cost is true from the click, and
        // update_real_cost stays false.
        Assert.Contains("import [[{\"update_goods\":true,\"update_plan_cost\":true,\"update_real_cost\":false}]]", output);
        Assert.Contains("ALERT 导入完成", output);
    }

    /// <summary>
    /// Remark exchange saves only the rows edited in the grid.
    /// </summary>
    [Fact]
    public void RemarkExchangeSavesTheEditedRows()
    {
        // The insertOrUpdate stub returns an empty list, which the window follows with its success
        // alert.
        var output = HostRunner.Run(Data(@"""goods.goodsExchange.GoodsRemarkExchange.query"": [{""id"": 11, ""spec_id"": 51, ""goods_id"": 5, ""spec_no"": ""S51"", ""exchange_name"": """", ""is_virtual_spec"": 0, ""num"": 1}, {""id"": 12, ""spec_id"": 52, ""goods_id"": 5, ""spec_no"": ""S52"", ""exchange_name"": """", ""is_virtual_spec"": 0, ""num"": 1}],
            ""goods.goodsExchange.GoodsRemarkExchange.insertOrUpdate"": []"),
            "open GoodsRemarkExchangeWindow", "check #goods_exchangelist>tr[rec_id=11]", "dblclick #goods_exchangelist>tr[rec_id=11]",
            "set #goods_exchangelist>tr[rec_id=11]>td>[field=exchange_name] 红杯", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // Only row 11, whose name was edited, is sent; is_virtual_spec 0 from the query goes as
        // false.
        Assert.Contains("CALL goods.goodsExchange.GoodsRemarkExchange.insertOrUpdate [\"[{\\\"exchange_name\\\":\\\"\\\\u7ea2\\\\u676f\\\",\\\"is_virtual_spec\\\":false,\\\"num\\\":1,\\\"goods_id\\\":5,\\\"spec_id\\\":51,\\\"rec_id\\\":11}]\"]", output);
        Assert.Contains("ALERT 保存成功", output);
    }

    /// <summary>
    /// Both recycle bins restore checked items: goods through a call whose failures open the error
    /// list, and specs one id at a time.
    /// </summary>
    [Fact]
    public void RecycleBinsRestoreTheCheckedGoodsAndSpecs()
    {
        // The restore stub reports spec 90 of goods 9 as failed.
        var output = HostRunner.Run(Data(@"""goods.Goods.query"": [{""id"": 9, ""goods_no"": ""D9""}], ""goods.Goods.restore"": [{""spec_id"": 90, ""spec_no"": ""S90"", ""error"": ""编码重复""}], ""goods.GoodsSpec.query"": [{""id"": 90, ""spec_no"": ""S90""}]"),
            "open GoodsArchiveWindow", "click #btn_deleted", "check #goods_list>tr[rec_id=9]", "click #btn_restore", "close", "close",
            "open GoodsSpecWindow", "click #btn_deleted", "click #btn_restore", "check #spec_list>tr[rec_id=90]", "click #btn_restore", "dump #spec_list", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // In the recycle bin the filter carries only deleted true.
        Assert.Contains("CALL goods.Goods.query [\"{\\\"deleted\\\":true}\"]", output);
        Assert.Contains("CALL goods.Goods.restore [\"[9]\"]", output);
        Assert.Contains("OPEN ErrorListWindow", output);
        // The first spec restore click comes before any spec is checked.
        Assert.Contains("ALERT 请选择单品", output);
        // A spec restore sends the bare id 90, not a JSON array string.
        Assert.Contains("CALL goods.GoodsSpec.restore [90]", output);
        // As in the first test, only the dump after the last restore is searched, and it must no
        // longer list spec 90.
        Assert.DoesNotContain("tr[rec_id=90]", output.Substring(output.LastIndexOf("> dump")));
    }

    /// <summary>
    /// Weighing needs a scanned barcode before saving, then saves the scale reading for the scanned
    /// spec.
    /// </summary>
    [Fact]
    public void WeighingSavesTheScaleWeightOfTheScannedSpec()
    {
        // The returns part makes the scale report 1250; the barcode scan resolves to spec 51.
        var output = HostRunner.Run(Data(@"""goods.Barcode.scan"": [{""target_id"": 51, ""is_suite"": 0, ""target_num"": 1, ""sn_type"": 0}],
            ""goods.Goods.getByTarget"": {""merchant_no"": ""S51"", ""goods_name"": ""杯子"", ""is_suite"": ""否"", ""target_id"": 51}", @"""returns"": {""ElectronicScale.Weight"": 1250}, "),
            "open GoodsWeighingWindow", "wait 20", "click #btn_save", "set #edt_barcode B1", "click #btn_input_barcode", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The save made before any barcode is scanned is refused.
        Assert.Contains("ALERT 请扫描货品条码", output);
        Assert.Contains("CALL goods.Goods.getByTarget [1,51]", output);
        // The reading 1250 is sent as the string "1.25", a thousandth of the raw value, for spec
        // 51.
        Assert.Contains("CALL goods.Weighing.updateSpec [51,\"1.25\"]", output);
    }

    /// <summary>
    /// A Tmall submission is refused without a brand, without a matching platform goods, and
    /// without a shop; with all three it uploads once.
    /// </summary>
    [Fact]
    public void TmallSubmitNeedsBrandGoodsAndShop()
    {
        // The count stub returns 0, so the platform goods lookup finds nothing.
        var output = HostRunner.Run(Data(GoodsRows + @", ""setting.Shop.getSelect"": [{""shop_id"": 2, ""shop_name"": ""天猫店""}], ""goods.Goods.queryTmallGoodsCount"": {""json_value"": ""0""}"),
            "open GoodsArchiveWindow", "check #goods_list>tr[rec_id=5]", "click #mnu_tmall_goods_submit", "click #btn_submit", "set [field=brand_id] 100",
            "set [field=brand_name] 杯牌", "click #btn_select_tmall_goods", "set [field=item_id] 77", "set [field=item_name] 天猫杯", "click #btn_submit",
            "set [field=shop_id] 2", "click #btn_submit", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The first submit comes before the brand id and name are filled in.
        Assert.Contains("ALERT 天猫品牌id和天猫品牌名称不能为空", output);
        // The lookup count of 0 raises the no-match alert.
        Assert.Contains("ALERT 未检索到匹配的天猫平台货品！", output);
        // The item fields are filled, but the submit is still refused until a shop is set.
        Assert.Contains("ALERT 天猫店铺不能为无", output);
        // Only the final submit, after shop 2 is set, uploads.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.Goods.uploadTmallGoods"));
        Assert.Contains("\\\"shop_id\\\":2,", output);
        Assert.Contains("\\\"goods_id\\\":5}", output);
        Assert.Contains("ALERT 提报成功", output);
    }

    /// <summary>
    /// The label dialog shows the current label when one spec is checked and applies the chosen
    /// mode to every checked spec.
    /// </summary>
    [Fact]
    public void SpecLabelsShowTheSingleSpecsLabelAndAreSentForEveryCheckedSpec()
    {
        // The spec stub returns goods_label 2, which matches the label with id 2 in the label
        // list.
        var output = HostRunner.Run(Data(@"""goods.GoodsSpec.query"": [{""id"": 51, ""spec_id"": 51, ""spec_no"": ""S51""}, {""id"": 52, ""spec_id"": 52, ""spec_no"": ""S52""}],
            ""goods.GoodsSpec.get"": {""json_value"": ""{\""goods_label\"":2}""}, ""setting.GoodsLabel.getSelect"": [{""id"": 1, ""name"": ""新品""}, {""id"": 2, ""name"": ""爆款""}]"),
            "open GoodsSpecWindow", "check #spec_list>tr[rec_id=51]", "click #mnu_chg_label", "dump #goods_label", "close",
            "check #spec_list>tr[rec_id=52]", "click #mnu_chg_label", "set #update_mode 1", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        // The spec is read only for the first opening with just spec 51 checked; the second
        // opening, with 51 and 52 checked, reads nothing.
        Assert.Equal(1, HostRunner.Count(output, "CALL goods.GoodsSpec.get [51]"));
        // Label 2 is shown as checked in the label list.
        Assert.Contains("option[value=2][data-id=2][data-name=爆款] {checked}", output);
        // Both checked specs go in one call with update mode 1, and both rows are then refreshed.
        Assert.Contains("CALL goods.Goods.updateGoodsLabel [\"[51,52]\",1,null,1]", output);
        Assert.Contains("CALL goods.GoodsSpec.batchQueryRefresh [\"[51,52]\"]", output);
    }

    /// <summary>
    /// A barcode that matches several specs opens a picker, and the spec picked there is the one
    /// looked up.
    /// </summary>
    [Fact]
    public void ABarcodeOfSeveralSpecsIsResolvedByTheSpecPickedInTheBarcodeDialog()
    {
        // The scan returns two targets, so the barcode rows are fetched and offered for choice;
        // row 2 is spec 52 with is_suite 1 and target_num 2.
        var output = HostRunner.Run(Data(@"""goods.Barcode.scan"": [{""target_id"": 51, ""is_suite"": 0}, {""target_id"": 52, ""is_suite"": 0}],
            ""goods.Barcode.get"": [{""id"": 1, ""target_id"": 51, ""is_suite"": 0, ""target_num"": 1, ""sn_type"": 0, ""spec_no"": ""S51""}, {""id"": 2, ""target_id"": 52, ""is_suite"": 1, ""target_num"": 2, ""sn_type"": 0, ""spec_no"": ""S52""}]"),
            "open GoodsWeighingWindow", "set #edt_barcode B1", "click #btn_input_barcode", "check #goods_barcode_list>tr[rec_id=2]", "dblclick #goods_barcode_list>tr[rec_id=2]", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("CALL goods.Barcode.get [\"B1\"]", output);
        // Double-clicking row 2 closes the picker with result 1.
        Assert.Contains("CLOSE GoodsBarcodeSelectWindow 1", output);
        // The lookup uses spec 52 from the picked row, not the first scanned target 51.
        Assert.Contains("CALL goods.Goods.getByTarget [2,52]", output);
    }

    /// <summary>
    /// The CRM upload button is shown when the CRM system setting is on, and an upload needs a shop
    /// chosen in its dialog.
    /// </summary>
    [Fact]
    public void ASpecIsUploadedToCrmOnlyWithAShopChosen()
    {
        // The setting stub is keyed by its name and returns "1", which makes the upload button
        // visible.
        var output = HostRunner.Run(Data(@"""setting.SysSetting.get [\""sys_open_crm_add_gift\""]"": {""value"": ""1""}, ""goods.GoodsSpec.query"": [{""id"": 51, ""spec_id"": 51, ""spec_no"": ""S51""}],
            ""setting.Shop.getSelect"": [{""shop_id"": 2, ""shop_name"": ""CRM店""}]"),
            "open GoodsSpecWindow", "dump #btn_upload_crm_goods", "check #spec_list>tr[rec_id=51]", "click #btn_upload_crm_goods", "click #btn_save",
            "set [field=shop_id] 2", "click #btn_save", "quit");
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("(display:block) \"上传CRM\"", output);
        // The first dialog save, before a shop is set, is refused.
        Assert.Contains("ALERT 请选择要上传的店铺", output);
        Assert.Contains("CLOSE CRMGoodsShop 1", output);
        // The upload sends shop 2 and the checked spec ids as a JSON array string.
        Assert.Contains("CALL goods.GoodsSpec.crmGoodsInfoUpload [2,\"[51]\"]", output);
    }
}
