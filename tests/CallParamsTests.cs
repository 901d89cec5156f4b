/*
 * Pins down DBWraper.ConvertCallParams. Plain values come back in the caller's own array, with
 * enums as numbers. Any object among them yields a new array that holds the object as JSON and
 * leaves the caller's array untouched.
 */
using System.Collections.Generic;
using LorreZo.Model;
using Xunit;

public class CallParamsTests
{
    enum Kind { A = 0, B = 7 }

    [Fact]
    public void ValuesOnlyPassAsTheyAreWithEnumsAsNumbers()
    {
        var ps = new object[] { "x", 3, null, Kind.B };
        var res = DBWraper.ConvertCallParams(ps);
        // Returning the same array while it equals 7 means the enum value is overwritten in place
        // in the caller's array.
        Assert.Same(ps, res);
        Assert.Equal(new object[] { "x", 3, null, 7 }, res);
    }

    [Fact]
    public void ObjectsGoAsJsonWithoutTouchingTheCallersArray()
    {
        var dict = new Dictionary<string, object> { { "goods_id", 5 }, { "name", "a" } };
        var ps = new object[] { 1, dict, "s" };
        var res = DBWraper.ConvertCallParams(ps);
        Assert.NotSame(ps, res);
        Assert.Same(dict, ps[1]);
        Assert.Equal(1, res[0]);
        Assert.Equal("s", res[2]);
        Assert.Equal("{\"goods_id\":5,\"name\":\"a\"}", res[1]);
    }
}
