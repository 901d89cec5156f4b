/*
 * Runs the washing-label group window against two stored groups, 3 (AB) and 4 (CD), and checks the
 * single edit call that carries every change. Its arguments are, in order, a JSON list of new
 * groups, a JSON list of changed groups with their rec_id, a JSON list of deleted ids, and a sync
 * flag of 1 or 0. The last test opens the goods editor instead and checks how choosing a group
 * fills the goods' washing_label.
 */
using Xunit;

// Washing-label groups (水洗标组, setting/washing_label_group_manager.html): new, renamed and deleted groups sent in
// one save, and what the save refuses or leaves out.
public class SettingWashingLabelTests
{
    const string Groups = "{'calls': {'setting.WashingLabel.all': [{'rec_id': 3, 'name': '棉', 'washing_label': 'AB'}, {'rec_id': 4, 'name': '丝', 'washing_label': 'CD'}]}}";

    [Fact]
    public void NewRenamedAndDeletedGroupsAreSavedTogetherAndProductsSyncOnRequest()
    {
        // Adds 麻, renames group 3 to 纯棉 and deletes group 4, all in one save. The yes answer to
        // the sync confirm is what sets the trailing flag to 1.
        var output = HostRunner.Run(HostRunner.Json(Groups),
            "open WashingLabelGroupWindow", "click #btn_new", "set #washing_label_group_list>tr:last-child>td>[field=name] 麻",
            "set #washing_label_group_list>tr[rec_id=3]>td>[field=name] 纯棉", "check #washing_label_group_list>tr[rec_id=4]", "click #btn_del",
            "answer yes", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CONFIRM 该组的水洗标发生变更，是否同步更新全部货品？选是则全部更新；选否则忽略 -> yes\n"
            + "CALL setting.WashingLabel.edit [\"[{\\\"name\\\":\\\"\\\\u9ebb\\\",\\\"washing_label\\\":\\\"\\\"}]\","
            + "\"[{\\\"name\\\":\\\"\\\\u7eaf\\\\u68c9\\\",\\\"washing_label\\\":\\\"AB\\\",\\\"rec_id\\\":3}]\",\"[4]\",1]\n"
            + "CALL setting.WashingLabel.all []\nALERT 保存成功", output);
    }

    [Fact]
    public void DeletingNeedsARowABlankNameStopsTheSaveAndUnchangedGroupsAreNeitherSentNorSynced()
    {
        // Delete with nothing checked, a save while the new row's name is still blank, then a save
        // once the name is filled in.
        var output = HostRunner.Run(HostRunner.Json(Groups),
            "open WashingLabelGroupWindow", "click #btn_del", "click #btn_new", "click #btn_save",
            "set #washing_label_group_list>tr:last-child>td>[field=name] 麻", "click #btn_save", "quit");
        // Only ERROR at the start of a line fails the test, because the blank-name refusal writes
        // a LOG line that contains [ERROR].
        Assert.DoesNotContain("\nERROR", output);
        Assert.Contains("ALERT 请选择行", output);
        Assert.Contains("> click #btn_save\nLOG [ERROR] [名称不能为空]\nALERT 名称不能为空\n>", output);
        // Only the added group is sent, with empty changed and deleted lists and flag 0. No stored
        // group changed, so no sync confirm is asked.
        Assert.Contains("CALL setting.WashingLabel.edit [\"[{\\\"name\\\":\\\"\\\\u9ebb\\\",\\\"washing_label\\\":\\\"\\\"}]\",\"[]\",\"[]\",0]", output);
        Assert.DoesNotContain("CONFIRM", output);
        Assert.Equal(1, HostRunner.Count(output, "CALL setting.WashingLabel.edit"));
    }

    [Fact]
    public void TheGoodsEditorTakesAGroupsSymbolsAndAnAddedSymbolUnlinksTheGroup()
    {
        // Substring(11) drops the leading "{'calls': {" of Groups, so its replies join the goods
        // attribute reply inside one calls object.
        var output = HostRunner.Run(HostRunner.Json("{'calls': {'goods.Category.getGoodsAttr': {'json_value': '{`cat_id`:0}'}, " + Groups.Substring(11)),
            "open GoodsEditWindow {\"isNew\": true}", "set [field=goods_no] N1", "set [field=goods_name] 新", "click #btn_washing_label",
            "set #washing_label_group_list 3", "click #washing_panel li:nth-child(3) span", "click #btn_ok", "dump [field=washing_label]", "click #btn_save", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("OPEN GoodsWashingLabelWindow modal", output);
        // Group 3 supplies AB, and the symbol clicked in the panel adds # after it, leaving the
        // read-only field at AB#.
        Assert.Contains("widget[type=text][field=washing_label][readonly] = AB# {readonly}", output);
        // Because the symbols no longer equal group 3's, the saved goods carry
        // washing_label_group_id 0.
        Assert.Contains("\\\"washing_label\\\":\\\"AB#\\\",\\\"remark\\\":\\\"\\\",\\\"washing_label_group_id\\\":0}", output);
    }
}
