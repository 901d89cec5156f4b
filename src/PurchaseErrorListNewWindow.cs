/*
 * Renders a result table from PurchaseErrorListNewParams. args.head defines the columns as
 * field/caption pairs, and each value of each result row is a JSON string decoded into a
 * dictionary that becomes one table line. When a column is missing or null in the decoded data,
 * its cell gets a message listing every key and value of the source row.
 */
using System.Collections.Generic;
using System.Linq;
using Htmlayout;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
    { 
    [Window(View = "common/error_list.html", Title = "采购详情列表", Width = 720, Height = 444, Style = Style.WS_BORDER | Style.WS_DLGFRAME)]
    class PurchaseErrorListNewWindow : BaseWindow<PurchaseErrorListNewParams>
	{
        protected override void OnLoad()
		{
            SetTitle(args.title);
            var table = Q("#error_list");
            
            // The table is cleared so the header and rows are rebuilt entirely from args.
            table.Clear();
            var headEle = new Element("tr").SetAttr("class", "header");
            foreach (var head in args.head)
            {
                headEle.Append(new Element("td", head[1]))
                    .SetAttr("hf", head[0]);
            }
            table.Append(headEle);

            foreach (var row in args.rows)
            {
                // Each column value of a result row produces its own table line, so a row with two
                // JSON columns adds two lines.
                foreach (var rowDetail in row)
                {
                    var rowDetailMap = (IDictionary<string, object>)CommonUtil.JSON.Decode((string)rowDetail.Value);
                    var newRow = new Element("tr");
                    foreach (var head in args.head)
                    {
                        var headField = head[0];
                        object headValue;
                        // TryGetValue leaves headValue null for a missing key, so missing and null
                        // values both take the message path.
                        rowDetailMap.TryGetValue(headField, out headValue);
                        if(headValue == null)
                        {
                            headValue = "！数据异常([" + headField + "]";
                            foreach (var debugInfo in row)
                            {
                                headValue = headValue + "[" + debugInfo.Key + ":" + (debugInfo.Value == null ? "NULL" : debugInfo.Value) + "]";
                            }
                            headValue = headValue + ")请向软件服务人员反馈以获得解决方案";
                        }
                        var td = new Element("td", headValue).SetAttr("field", headField);
                        newRow.Append(td);
                    }
                    table.Append(newRow);
                }
            }
			
		}
	}
}
