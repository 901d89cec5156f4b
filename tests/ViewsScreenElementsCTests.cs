using Xunit;

// The goods editor's spec generation (goods/goods_detail/goods_spec_auto): the spec properties typed in
// its dialog go into the generated spec row.
public class ViewsScreenElementsCTests
{
    [Fact]
    public void GeneratedSpecTakesThePropertiesTypedInTheDialog()
    {
        var output = HostRunner.Run(@"{""calls"": {""setting.EmployeeRights.hasFieldRight"": {""json_value"": ""true""}, ""goods.Category.getGoodsAttr"": {""json_value"": ""{\""cat_id\"":0}""}}}",
            "open GoodsEditWindow {\"isNew\": true}", "set [field=goods_no] N1", "click #btn_spec_gen",
            "set [field=prop3] 棉", "set [field=prop6] 春", "click #btn_save", "dump #goods_spec_list>tr[changed]", "quit");
        Assert.DoesNotContain("ERROR", output);
        Assert.Contains("CLOSE GoodsSpecAutoWindow 1", output);
        Assert.Contains("widget[type=text][field=prop3] = 棉", output);
        Assert.Contains("widget[type=text][field=prop6]#sel_spec_prop6 = 春", output);
    }
}
