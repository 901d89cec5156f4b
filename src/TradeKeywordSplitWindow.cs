/*
 * Reads keywords from a text box, splits them on the separator chosen in the form, and sends the
 * trimmed keywords with the selected trades to the batch keyword split. OnLoad only warns when no
 * trades were passed in. OnSave validates the keywords, puts any returned error list on args for
 * the caller, and closes the dialog with 1.
 */
using System;
using System.Collections;
using Htmlayout;

using LorreZo.Model;


/* ResX Name: TradeKeywordSplitWin */
namespace LorreZo.Control
{
    [Window(View = "sales/trade_check/trade_keyword_split.html",
		Title = "请输入拆分关键字", Style = Style.WS_OVERLAPPED, Width = 1100, Height = 500)]
    class TradeKeywordSplitWindow : BaseWindow<TradeAutoSplitParams>
    {
        char[] separator = new char[] { '\n', ' ', ',', ';' };
        protected override void OnLoad()
        {
            if (args.TradeIds == null || args.TradeIds.Count == 0)
			{
				Alert("请选择要拆分的订单");
				return;
			}
        }
        
		#region 保存
		[Click("#btn_save")]
        void OnSave()
        {
			//生成多条拆分关键字
			string keyStr = Q("#keys").StringValue;
			int sepIdx = Q("[field=separator]").IntegerValue;
			// The separator field indexes the four-entry array, so it must be 0 to 3; for example,
			// index 2 splits "a, b" into "a" and " b", and the trim below gives "b".
			string[] strArray = keyStr.Split(new char[]{ separator[sepIdx] });
			ArrayList list = new ArrayList();
			
			foreach (string s in strArray)
			{
				string t = s.Trim();
				if (t == string.Empty)
					continue;
				
				// Any piece longer than 39 characters aborts the whole save rather than being
				// skipped.
				if (t.Length > 39)
				{
					Alert("信息过长，请检查分隔符是否正确");
					return;
				}
				list.Add(t);
				
			}
			if (list.Count == 0)
			{
				Alert("请输入有效关键字信息");
				return;
			}
			if (list.Count > 10)
			{
				Alert("平台关键字个数不能超过10个");
				return;
			}
			
			//拆分类型
			int type = Q("[field=keys_type]").IntegerValue;
			
			IList errorList = (IList)DB.Call("sales.TradeEdit.batchKeywordSplit", args.TradeIds, list, type, args.BatchForcePwd);
			//返回错误列表
			if (errorList != null && errorList.Count > 0)
			{
				args.ErrorList = errorList;
			}
			EndDialog(1);
			return;
		}
		#endregion
	}
}
