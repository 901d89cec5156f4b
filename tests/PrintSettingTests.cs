/*
 * Opens each settings window in a scripted session against canned server replies, local config or
 * a temporary directory, and checks the trace it leaves. The trace shows which server calls are
 * made and with what payload, which alerts and confirmations appear, and which fields are marked
 * invalid. Most tests run a refused attempt before an accepted one and then count the calls, which
 * shows that refused input sends nothing. Nested JSON arguments appear escaped in the trace, with
 * non-ASCII text as backslash-u escapes.
 */
using System.IO;
using Xunit;

// Print settings (templates and their designer, integrated print, print plans, printer offsets,
// sender info, print remark strategy, background images), custom property names and values,
// basic and second measure units and the platform discount keywords.
public class PrintSettingTests
{

    [Fact]
    public void BasicUnitsAreEditedByTheCheckedRowAndNewOnesStopAtTheEnabledLimit()
    {
        // The limit setting is 1 and only unit 1 is enabled (unit 2 has is_disabled 1), so the
        // count shows 1 in red and adding a unit is refused.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.MeasureUnit.all': [{'rec_id': 1, 'name': '个', 'remark': '', 'is_disabled': 0}, {'rec_id': 2, 'name': '箱', 'remark': '', 'is_disabled': 1}],
            'setting.MeasureUnit.get': {'rec_id': 1, 'name': '个', 'remark': 'r', 'is_disabled': 0},
            'setting.SysSetting.get [\'cfg_basic_unit_num_limit\']': {'value': '1'}}}"),
            "open BasicUnitWindow", "dump #cur_count", "click #btn_add", "click #btn_modify",
            "check #basic_unit>tr[rec_id=1]", "click #btn_modify", "set #name 只", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("span#cur_count (color:red) \"1\"", output);
        Assert.Contains("ALERT 您启用的基本单位数量已达上限，请停用部分基本单位后再继续新增", output);
        // Modify with no checked row alerts instead of opening the editor.
        Assert.DoesNotContain("OPEN BasicUnitEditWindow modal\n> click #btn_modify", output);
        Assert.Contains("ALERT 请选择要编辑的单位！", output);
        // The editor keeps the fetched remark r and sends is_disabled 0 as false; the unit id 1
        // goes as the first argument.
        Assert.Contains("CALL setting.MeasureUnit.insertOrUpdate [1,\"{\\\"name\\\":\\\"\\\\u53ea\\\",\\\"remark\\\":\\\"r\\\",\\\"is_disabled\\\":false}\"]", output);
        // Once the editor closes with result 1, unit 1 is fetched again.
        Assert.Contains("CLOSE BasicUnitEditWindow 1\nCALL setting.MeasureUnit.get [1]", output);
    }

    [Fact]
    public void SecondUnitsSaveSwappedPrioritiesAndAFractionalRatioIsRefused()
    {
        // Unit 3 has priority 1 and unit 4 has priority 2, so moving 4 up must swap them.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.MeasureUnit.all': [{'rec_id': 1, 'name': '个'}],
            'setting.MeasureUnit.auxAll': [{'rec_id': 3, 'name': '盒', 'base_ratio': 6, 'priority': 1, 'is_disabled': 0}, {'rec_id': 4, 'name': '件', 'base_ratio': 12, 'priority': 2, 'is_disabled': 0}]}}"),
            "open SecondUnitWindow", "check #second_unit>tr[rec_id=4]", "click #btn_moveup", "click #btn_save_priority",
            "click #btn_add", "set #name 包", "click #btn_save", "set #base_unit_id 1", "set #base_ratio 2.5", "click #btn_save",
            "set #base_ratio 3", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Priorities go as item1/item2 pairs of unit id and new priority: 4 becomes 1 and 3
        // becomes 2.
        Assert.Contains("CALL setting.MeasureUnit.updatePriority [\"[{\\\"item1\\\":4,\\\"item2\\\":1},{\\\"item1\\\":3,\\\"item2\\\":2}]\"]", output);
        // The first save has no base unit chosen and only marks the select invalid; the second is
        // refused because the ratio is 2.5.
        Assert.Contains("INVALID select#base_unit_id", output);
        Assert.Contains("ALERT 换算系数不能为小数", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.MeasureUnit.insertOrUpdateAux"));
        // Only the third save reaches the server, as a new record with id 0 and the ratio sent as
        // the string 3.
        Assert.Contains("CALL setting.MeasureUnit.insertOrUpdateAux [0,\"{\\\"name\\\":\\\"\\\\u5305\\\",\\\"base_unit_id\\\":1,\\\"base_ratio\\\":\\\"3\\\",\\\"is_disabled\\\":false}\"]", output);
    }

    [Fact]
    public void DiscountKeywordsRefuseAnEmptyKeywordAndARepeatedPlatformThenSaveAndDelete()
    {
        // One keyword row already exists, for platform 1.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'finance.invoice.PlatformDiscountKeyword.all': [{'rec_id': 5, 'platform_id': 1, 'platform_name': '淘宝', 'keyword': '店铺券,满减'}]}}"),
            "open FaRawDiscountKeywordWindow", "click #btn_new", "click #btn_save",
            "set #raw_discount_keyword>tr:nth-child(2)>td>input 红包", "set #raw_discount_keyword>tr:nth-child(2)>td>select 1", "click #btn_save",
            "set #raw_discount_keyword>tr:nth-child(2)>td>select 3", "click #btn_save",
            "check #raw_discount_keyword>tr[rec_id=5]", "click #btn_del", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The new row is saved three times: with an empty keyword, then with platform 1 again,
        // then with platform 3; only the last one passes.
        Assert.Contains("ALERT 请输入优惠关键词", output);
        Assert.Contains("ALERT 一个平台只能维护一条优惠提取设置，不同关键词间请用','分隔", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL finance.invoice.PlatformDiscountKeyword.updatePlatformDiscount"));
        // Only the new row is sent, with rec_id 0; the existing row 5 is not part of the save.
        Assert.Contains("CALL finance.invoice.PlatformDiscountKeyword.updatePlatformDiscount [\"[{\\\"platform_id\\\":3,\\\"keyword\\\":\\\"\\\\u7ea2\\\\u5305\\\",\\\"rec_id\\\":0}]\"]", output);
        // Delete sends the checked ids as a JSON array string.
        Assert.Contains("CALL finance.invoice.PlatformDiscountKeyword.delete [\"[5]\"]", output);
    }

    [Fact]
    public void PrinterOffsetLoadsTheSavedOffsetAndZeroOffsetsDeleteIt()
    {
        // The offset for template 7 on printer P1 is stored in local config under a key built from
        // both, as left 2 and top -1.
        var output = HostRunner.Run(HostRunner.Json(@"{'printers': ['P1', 'P2'], 'local': {'config': [{'key': 'print_temp_offset_7_P1', 'value': '{\'left\':\'2\',\'top\':\'-1\'}'}]}}"),
            "open PrinterOffsetWindow 7", "dump #printer_list", "set #printer_list>div>input[field=top_offset] 0",
            "set #printer_list>div>input[field=left_offset] 0", "click #btn_save", "open PrinterOffsetWindow 7", "dump #printer_list", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The first dump shows the stored values, including the negative top.
        Assert.Contains("[field=left_offset][filter=-.0~9.] = 2\n", output);
        Assert.Contains("[field=top_offset][filter=-.0~9.] = -1\n", output);
        // After both offsets are set to 0 and saved, reopening shows an empty left offset, so a
        // zero offset is not kept.
        Assert.Contains("[field=left_offset][filter=-.0~9.] = \n", output);
    }

    [Fact]
    public void PrintRemarkStrategyLoadsPrefixAndTailAndSavesBothKeys()
    {
        // The customer remark strategy is stored as prefix and tail joined by a semicolon; the
        // buyer message strategy is empty.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.SysSetting.getBatch': {'json_value': '{\'cs_remark_print_strategy\':\'[;]\',\'buyer_message_print_strategy\':\'\'}'}}}"),
            "open PrintRemarkStrategyWindow", "dump", "check [field=buyer_message_print_strategy]", "set [field=bm_prefix] <", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // A non-empty strategy loads as checked and is split at the semicolon into prefix [ and
        // tail ].
        Assert.Contains("input[type=checkbox][field=cs_remark_print_strategy] = true {checked}\n    input[type=text][field=cs_prefix] = [\n    input[type=text][field=cs_tail] = ]", output);
        // Both keys are saved, customer remark first; the buyer message strategy, checked with
        // prefix < and no tail, becomes <;.
        Assert.Contains("CALL setting.SysSetting.set [\"cs_remark_print_strategy\",\"[;]\",\"system\"]\nCALL setting.SysSetting.set [\"buyer_message_print_strategy\",\"<;\",\"system\"]\nALERT 更新成功!", output);
    }

    [Fact]
    public void BackgroundImagesListOnlyJpgGifAndPngAndOneMustBeChosen()
    {
        // A fresh temporary directory limits the listing to the four files made here.
        var dir = Path.Combine(Path.GetTempPath(), "bg-" + System.Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (var f in new[] { "a.png", "b.jpeg", "c.txt", "d.GIF" }) File.WriteAllText(Path.Combine(dir, f), "");
        var output = HostRunner.Run("{}", "open BgImageSelectWindow {\"dir\":\"" + dir + "\"}", "dump #image_list", "click #btn_ok",
            "click #image_list>option", "click #btn_ok", "quit");
        Directory.Delete(dir, true);
        Assert.DoesNotContain("ERROR", output);
        // The extension match ignores case, so d.GIF is listed, while both b.jpeg and c.txt are
        // left out.
        Assert.Contains("option \"a.png\"", output);
        Assert.Contains("option \"d.GIF\"", output);
        Assert.DoesNotContain("b.jpeg", output);
        Assert.DoesNotContain("c.txt", output);
        Assert.Contains("ALERT 请选择图片", output);
        // OK with nothing chosen alerts and keeps the window open; once an option is clicked, OK
        // closes it.
        Assert.Contains("ALERT 请选择图片\n> click #image_list>option\n> click #btn_ok\nCLOSE BgImageSelectWindow", output);
    }

    [Fact]
    public void PrintPlanReloadsItsQueuesAndANamelessOrDeclinedEmptyPlanIsNotSaved()
    {
        // Plan 3's stored queues hold two queues, the second with document types 3 then 2.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.PrintPlan.all': [{'rec_id': 3, 'plan_name': '默认', 'remark': ''}],
            'setting.PrintPlan.get': {'plan_name': '默认', 'remark': 'r', 'queues': '[[1],[3,2]]'}}}"),
            "open PrintPlanMgrWindow", "click #btn_chg", "check #print_plan_list>tr[rec_id=3]", "click #btn_chg", "dump #queues",
            "set #plan_name 方案A", "click #btn_save", "click #btn_add", "click #btn_save", "set #plan_name 空", "answer no", "click #btn_save",
            "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("ALERT 请选择打印方案", output);
        // Documents are shown in their stored order within each queue.
        Assert.Contains("div.queue\n      div.doc[type=3] \"拣货单\"\n      div.doc[type=2] \"物流单\"", output);
        // Saving the edited plan sends the fetched remark and queues, is_empty 0 and the plan id
        // 3.
        Assert.Contains("CALL setting.PrintPlan.insertOrUpdate [{\"plan_name\":\"方案A\",\"remark\":\"r\",\"queues\":\"[[1],[3,2]]\",\"is_empty\":0,\"plan_id\":3}]", output);
        // The new plan's first save has no name and only marks the name field invalid.
        Assert.Contains("INVALID input[type=text]#plan_name", output);
        // The second save asks whether to create an empty plan; answer no declines it and nothing
        // is sent.
        Assert.Contains("CONFIRM 没有打印单据,确定建立空方案? -> no\n> click #btn_save", output);
        // The third save reaches a confirmation about no logistics template being chosen, answered
        // yes; the new plan goes without plan_id, with empty queues and is_empty 1.
        Assert.Contains("CONFIRM 你未选择物流单模板,确定建立该方案? -> yes\nCALL setting.PrintPlan.insertOrUpdate [{\"plan_name\":\"空\",\"remark\":\"\",\"queues\":\"[]\",\"is_empty\":1}]", output);
        Assert.Equal(2, HostRunner.Count(output, "CALL setting.PrintPlan.insertOrUpdate"));
    }

    [Fact]
    public void SenderInfoSavesTheGlobalChoicesAndTheEditedLogisticsRows()
    {
        // The global choices come as the string 1,2,3 for sender, mobile and address.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.Logistics.getGlobalIspPrintSenderInfo': {'json_value': '\'1,2,3\''},
            'setting.SysSetting.get [\'print_info_use_print\']': {'value': '1'},
            'setting.Logistics.queryLogisticsOnSenderInfo': [{'rec_id': 1, 'logistics_id': 11, 'logistics_name': '顺丰', 'sender': 2, 'mobile': 2, 'address': 3}, {'rec_id': 2, 'logistics_id': 12, 'logistics_name': '圆通', 'sender': 1, 'mobile': 1, 'address': 1}]}}"),
            "open ExternalPrintSenderInfoWindows", "click #btn_sender_info_by_logistics", "click #btn_chg", "check #logistics_list>tr[rec_id=2]",
            "click #btn_chg", "set #logistics_list>tr[rec_id=2]>td>widget[field=sender] 3", "click #btn_save",
            "set [field=sender] 3", "set [key=cfg_use_get_waybill] 1", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Modify in the per-logistics view with no checked row alerts.
        Assert.Contains("ALERT 请选择要修改的物流!", output);
        // Only the edited row 2 is sent, keyed by its logistics_id 12, with sender changed to 3
        // and the other two values kept.
        Assert.Contains("CALL setting.Logistics.updateLogisticsOnSenderInfo [\"[{\\\"sender\\\":3,\\\"mobile\\\":1,\\\"address\\\":1,\\\"logistics_id\\\":12}]\"]", output);
        // The global save starts from 1,2,3 and replaces only the sender.
        Assert.Contains("CALL setting.Logistics.setGlobalIspPrintSenderInfo [\"{\\\"sender\\\":3,\\\"mobile\\\":2,\\\"address\\\":3}\"]", output);
        // The cfg_use_get_waybill field is saved under the key print_info_use_get_waybill,
        // followed by print_info_use_print with its loaded value 1.
        Assert.Contains("CALL setting.SysSetting.set [\"print_info_use_get_waybill\",1,\"system\"]\nCALL setting.SysSetting.set [\"print_info_use_print\",1,\"system\"]", output);
    }

    /// <summary>
    /// Template 21 is bound to logistics 11 with name as its only goods field; template 22 has no
    /// settings, and the delete reply names it as a template that failed to delete.
    /// </summary>
    const string IntegrateData = @"{'calls': {'setting.PrintTemplate.getIspPrintTemplates': [{'rec_id': 21, 'template_id': 't21', 'template_name': '菜鸟一联单', 'logistics_type': 0, 'logistics_ids': '11', 'simple_goods_details': 'name', 'field_separator': ' ', 'goods_separator': ';'}, {'rec_id': 22, 'template_id': 't22', 'template_name': '菜鸟二联单', 'logistics_type': 0, 'logistics_ids': '', 'simple_goods_details': '', 'field_separator': '', 'goods_separator': ''}],
        'setting.PrintTemplate.getSimpleGoodsFields': {'json_value': '[{\'key\':\'name\',\'name\':\'货品名\'},{\'key\':\'spec\',\'name\':\'规格\'},{\'key\':\'num\',\'name\':\'数量\'}]'},
        'setting.Logistics.salesList': [{'id': 11, 'name': '顺丰'}, {'id': 12, 'name': '圆通'}],
        'setting.PrintTemplate.printTemplateSettingForTm': {'json_value': '{\'url\':\'https://tm.example/edit\'}'},
        'setting.PrintTemplate.deleteIspTemplatesForTm': {'json_value': '[\'菜鸟二联单\']'}}}";

    [Fact]
    public void IntegratedPrintSavesTheCustomAreaInItsOrderAndReportsTemplatesThatFailToDelete()
    {
        var output = HostRunner.Run(HostRunner.Json(IntegrateData),
            "open IntegratePrintTemplateWindow", "click #btn_edit", "check #template_list>tr[rec_id=21]", "click #template_list>tr[rec_id=21]",
            "click ul>li>widget[field=num]", "set #custom_area>input[field=field_separator] -", "click #save", "dump [field=simple_goods_details]",
            "click #btn_edit", "check #template_list>tr[rec_id=22]", "click #btn_edit", "click #btn_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Opening fetches the templates with arguments 1 and 1, and the same fetch follows a
        // delete.
        Assert.Contains("CALL setting.PrintTemplate.getIspPrintTemplates [1,1]", output);
        Assert.Contains("ALERT 请选择模板", output);
        // Clicking num after the saved name appends it, giving name,num; the logistics ids and the
        // goods separator are kept.
        Assert.Contains("CALL setting.PrintTemplate.setIspPrintTemplateLogistics [\"{\\\"logistics_ids\\\":\\\"11\\\",\\\"simple_goods_details\\\":\\\"name,num\\\",\\\"rec_id\\\":21,\\\"field_separator\\\":\\\"-\\\",\\\"goods_separator\\\":\\\";\\\"}\"]", output);
        // After saving, the checked fields are listed in their saved order ahead of the unchecked
        // spec.
        Assert.Contains("[field=name] = true {checked} \"货品名\"\n    widget[data-type=simple][type=checkbox][checked=checked][field=num] = true {checked} \"数量\"\n    widget[data-type=simple][type=checkbox][field=spec] = false", output);
        // Edit with one checked template asks the server for an edit address for t21 and opens the
        // returned address in the shell.
        Assert.Contains("CALL setting.PrintTemplate.printTemplateSettingForTm [\"{\\\"type\\\":2,\\\"template_id\\\":\\\"t21\\\"}\"]\nSHELL https://tm.example/edit", output);
        Assert.Contains("ALERT 不支持批量选择", output);
        // Delete sends both checked ids; each name in the reply is listed in a failure alert
        // before the list reloads.
        Assert.Contains("CALL setting.PrintTemplate.deleteIspTemplatesForTm [\"[21,22]\"]\nALERT 模板：\n\n菜鸟二联单\n\n删除失败！\nCALL setting.PrintTemplate.getIspPrintTemplates [1,1]", output);
    }

    [Fact]
    public void TemplateSettingDialogShowsTheSavedFieldsFirstAndSavesTheTemplatesSettings()
    {
        var output = HostRunner.Run(HostRunner.Json(IntegrateData),
            "open IntegratePrintTemplateWindow", "check #template_list>tr[rec_id=21]", "click #btn_template_setting", "dump [field=simple_goods_details]",
            "set #panel>input[field=goods_separator] |", "click #btn_save", "check #template_list>tr[rec_id=22]", "click #btn_delete", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The setting dialog lists the saved goods field name first, checked.
        Assert.Contains("option[value=0][field=name] {checked} \"货品名\"", output);
        // The dialog keeps the saved logistics ids, field separator and goods field, and changes
        // only the goods separator to |.
        Assert.Contains("CALL setting.PrintTemplate.setIspPrintTemplateLogistics [\"{\\\"field_separator\\\":\\\" \\\",\\\"goods_separator\\\":\\\"|\\\",\\\"logistics_ids\\\":\\\"11\\\",\\\"simple_goods_details\\\":\\\"name\\\",\\\"rec_id\\\":21}\"]", output);
        // When the dialog closes with result 1, the template list is fetched again.
        Assert.Contains("CLOSE ExternalTemplateSettingWindows 1\nCALL setting.PrintTemplate.getIspPrintTemplates [1,1]", output);
    }

    [Fact]
    public void TemplateDesignerSavesTheChosenPaperSizeAndTestPrintsTheSavedTemplate()
    {
        // Template 7 is stored at 100 by 150 with page 256, and the insertOrUpdate reply gives the
        // id 7.
        var output = HostRunner.Run(HostRunner.Json(@"{'printers': ['P1'], 'calls': {'setting.SysSetting.getBatch': {'json_value': '{}'},
            'setting.PrintTemplate.getByType': [{'rec_id': 7, 'title': '顺丰面单'}],
            'setting.PrintTemplate.getGroupList': [{'group_no': '1', 'title': '订单'}],
            'setting.PrintTemplate.getFieldList': [{'group_no': '1', 'field': 'receiver_name', 'title': '收件人', 'dtype': 'string', 'transform': '', 'desc': '', 'is_nv': 1, 'is_abs_only': 0, 'cols': 0}],
            'setting.PrintTemplate.get': {'title': '顺丰面单', 'is_disabled': 0, 'logistics_ids': '', 'shop_ids': '', 'warehouse_ids': '', 'json': '{\'clip\':1,\'orient\':0,\'width\':100,\'height\':150,\'page\':256,\'nodes\':[]}'},
            'setting.PrintTemplate.insertOrUpdate': {'json_value': '7'}}}"),
            "open PrintTemplateWindow {\"type\":\"logistics\",\"float\":1,\"mask\":1}", "dump #toolbar", "click #btn_offset", "click #btn_print", "click #btn_save",
            "check #template_list>tr[rec_id=7]", "dblclick #template_list>tr[rec_id=7]", "set #prop_list>tr>td[type=dropdown] 9", "click #btn_save",
            "click #btn_offset", "close", "click #btn_print", "click #btn_print", "quit");
        Assert.DoesNotContain("ERROR", output);
        // The receiver_name field from the field list shows in the toolbar, with its title
        // followed by a colon as desc.
        Assert.Contains("div[field=receiver_name].sprite[dtype=string][t][nv][desc=收件人:] \"收件人\"", output);
        // Before any template is saved, both the offset and the test print are refused.
        Assert.Contains("ALERT 请先保存模板再设置偏移", output);
        Assert.Contains("ALERT 请先保存模板", output);
        // Save with no title only marks the required title invalid.
        Assert.Contains("INVALID input[type=text][field=title][required]", output);
        // Choosing paper 9 replaces the stored size with 210.0 by 297.0 and page 9; backslashes
        // are stripped because the template travels as escaped JSON.
        Assert.Contains("\"width\":\"210.0\",\"height\":\"297.0\",\"page\":9,", output.Replace("\\", ""));
        Assert.Contains("\"template_id\":7}\"]", output.Replace("\\", ""));
        Assert.Contains("OPEN PrinterOffsetWindow modal", output);
        Assert.Contains("PRINT P1 测试模板 page 1", output);
    }

    [Fact]
    public void CustomPropNamesLoadForTheirTypeAndAColumnIsClearedByItsKey()
    {
        // Each property type has its own reply: two names for type 2 and one for type 4.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.CustomAttr.getByType [2]': [{'attr_key': 1, 'attr_name': '产地'}, {'attr_key': 2, 'attr_name': '季节'}],
            'setting.CustomAttr.getByType [4]': [{'attr_key': 1, 'attr_name': '爱好'}]}}"),
            "open CustomPropNameWindow 2", "dump #div_prop>div[type=2]>div[attr_key=2]", "click #btn_save", "click #div_prop>div[type=2]>div[attr_key=2]>button", "close",
            "open CustomPropNameWindow", "set #prop_tree 4", "dump #div_prop>div[type=4]>div[attr_key=1]", "quit");
        Assert.DoesNotContain("ERROR", output);
        // attr_key 2 of type 2 loads into the input prop2.
        Assert.Contains("input[type=text]#prop2 = 季节", output);
        // Save with no edits is refused.
        Assert.Contains("ALERT 没有修改,无需保存", output);
        // A column's clear button sends the type and the key, here 2 and 2.
        Assert.Contains("CALL setting.CustomAttr.clearData [2,2]\nALERT 操作成功！", output);
        // Opened with no type, the window loads type 4 once the tree is set to 4.
        Assert.Contains("input[type=text]#prop1 = 爱好", output);
    }

    [Fact]
    public void CustomPropValuesSaveChangedRowsRefuseEmptyStoredValuesAndDisableChecked()
    {
        // The value limit is 2 and both fetched values are enabled, so adding one more is refused.
        var output = HostRunner.Run(HostRunner.Json(@"{'calls': {'setting.CustomAttr.getByType [1]': [{'attr_key': 1, 'attr_name': '颜色'}],
            'setting.CustomAttr.getValues': [{'rec_id': 8, 'attr_value': '红', 'is_disabled': 0, 'priority': 1}, {'rec_id': 9, 'attr_value': '蓝', 'is_disabled': 0, 'priority': 2}],
            'setting.SysSetting.get [\'cfg_custom_prop_num_limit\']': {'value': '2'}}}"),
            "open CustomPropValueWindow", "click #btn_add", "set #prop_tree 101", "dump #prop_tree>option[value=101]", "click #btn_add",
            "set #prop_list>tr[rec_id=8]>td>input[type=text] ", "click #btn_save", "set #prop_list>tr[rec_id=8]>td>input[type=text] 粉红", "click #btn_save",
            "check #prop_list>tr[rec_id=9]", "click #mnu_disable", "quit");
        Assert.DoesNotContain("ERROR", output);
        // Add before a property is chosen alerts.
        Assert.Contains("ALERT 请正确选择属性", output);
        Assert.Contains("{checked} \"颜色\"", output);
        Assert.Contains("ALERT 您启用的属性数量已达上限，请停用部分属性后再继续新增", output);
        // Emptying a stored value is refused on save.
        Assert.Contains("ALERT 修改内容不能为空", output);
        // Only the changed row 8 is sent, as item1 to item4: id, priority, new value and disabled
        // false.
        Assert.Contains("CALL setting.CustomAttr.updateValues [1,1,\"[{\\\"item1\\\":8,\\\"item2\\\":1,\\\"item3\\\":\\\"\\\\u7c89\\\\u7ea2\\\",\\\"item4\\\":false}]\"]", output);
        // Disabling the checked row 9 sends it alone with item4 true, then reports success.
        Assert.Contains("CALL setting.CustomAttr.updateValues [1,1,\"[{\\\"item1\\\":9,\\\"item2\\\":2,\\\"item3\\\":\\\"\\\\u84dd\\\",\\\"item4\\\":true}]\"]\nALERT 停用成功", output);
    }
}
