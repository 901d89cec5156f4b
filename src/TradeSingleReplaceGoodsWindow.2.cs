/*
 * Base window for replacing goods on a single trade. On load it groups the old order lines by
 * src_oid plus platform_id, sums their share amounts, and loads custom column and spec property
 * names. Handlers search specs and suites either by filter bar or by an imported list of up to 100
 * merchant codes, and bind the results into paged lists. Replace closes the dialog with OK only
 * when a suite row and a spec row with a positive rec id are both checked. The fast variant
 * inherits this class and points specListContainer and specList at its own elements.
 */
namespace LorreZo.Control
{
    using System.Collections.Generic;
    using CommonUtil;
    using Htmlayout;
    using LorreZo.Model;

    /** 订单换货。 */
	[Window(View = "sales/trade_check/trade_replace.html",
		Title = "订单换货", Style = Style.WS_POPUP, Width = 1024, Height = 768)]
	partial class TradeSingleReplaceGoodsWindow : BaseWindow<TradeReplaceParams>
	{
		/// <summary>
		/// The key is src_oid + "##" + platform_id; the value is the rec ids of the old rows that
		/// share it.
		/// </summary>
		private Dictionary<string, List<int>> oidDict = new Dictionary<string, List<int>>();
		/// <summary>
		/// Sum of share_amount over every row of the old goods list, built in OnLoad.
		/// </summary>
		private decimal oldAmount;
		[Htmlayout.Bind("#spec_list_container")]
		protected Element specListContainer;
		[Htmlayout.Bind("#spec_list")]// 规格列表
		protected Element specList;
		[Htmlayout.Bind("#suite_list")]// 组合装列表
		protected Element suiteList;
        List<Dictionary<string, string>> detailColoum;//订单明细列
        Dictionary<string, string> specCustHeaders;

        protected override void OnLoad()
		{
			// Reads whatever rows #old_goods_list holds at the moment OnLoad runs.
			foreach (Element element in Q("#old_goods_list").Rows())
			{
				string srcOid = element.Field("src_oid").StringValue + "##"
					+ element.GetData("platform_id", string.Empty);
				if (oidDict.ContainsKey(srcOid))
				{
					List<int> idLists = oidDict[srcOid];
					idLists.Add(element.RecId());
				}
				else
				{
					List<int> idLists = new List<int>();
					idLists.Add(element.RecId());
					oidDict.Add(srcOid, idLists);
				}
				oldAmount += element.Field("share_amount").DecimalValue;
			}
            detailColoum = FlatControlUtil.GetCustGirdHeaders((Element)this, CustomAttrType.ORDER_DETAIL_COLUMN, "");//订单明细自定义列
            //规格自定义列表
            specCustHeaders = ControlUtils.LoadCustomPropName(this, 
                LorreZo.Model.CustomAttrType.SPEC_PROP, "prop", "#specprop", string.Empty, true);
            // custom_price1 and custom_price2 take the names loaded for prop7 and prop8, or an
            // empty name when those are missing.
            specCustHeaders.Add("custom_price1",
                specCustHeaders.GetValue("prop7", ""));//自定义价位1
            specCustHeaders.Add("custom_price2",
                specCustHeaders.GetValue("prop8", ""));//自定义价位2
		}

		[Click("#btn_search")]
		void OnClickSearch()
		{
			var qp = ToQueryParam("#spec > .flat_bar");

			using (DB.Protect(true, (int)(3 * Model.Constants.MILLIS_PER_MINUTE)))
            {
                Q("#goods_list").DbPageBind("sales.TradeQuery.querySpec", specCustHeaders, qp);
            }
		}

        [Click("#btn_search_suite")]
        void OnClickSearchSuite()
        {
            var qp = ToQueryParam("#suite > .flat_bar");
            qp["deleted"] = false;//不查询删除的组合装

            Q("#suite").Q("#goodssuite_list").DbPageBind("goods.Suite.query", qp);
        }

		[Click("#btn_replace")]
		void OnClickReplace()
		{
            // Every check must pass: the dialog ends only when a suite row and a spec row are
            // checked and the spec row's rec id is positive.
            Element sourceSuite = Q("#suite").Q("#goodssuite_list").Q("tr:checked");
            if (sourceSuite == null)
            {
                Alert("请选择一条换出套装记录");
                return;
            }

            Element sourceSpec = Q("#spec").Q("#goods_list").Q("tr:checked");
            if (sourceSpec == null)
            {
                Alert("请选择一条换出货品记录");
                return;
            }

            if (sourceSpec.RecId() <= 0)
            {
                Alert("请选择一条换出货品记录");
                return;
            }

            EndDialog(Htmlayout.DLGSTATE.DIALOG_OK);
            return;
		}

		[Click("#btn_search_by_spec_no")]
		void OnClickSearchBySpecNo()
        {
            var qp = ToQueryParam("#spec > .flat_bar");
            ExcelColumnImportParams param = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
                MaxRowCount = 100,
            };
            // The code count is checked after the import; more than 100 codes stop the search with
            // an alert.
            if (DoModal<ExcelColumnImportWindow>(param) == Htmlayout.DLGSTATE.DIALOG_OK)
            {
                if(param.ColumnData.Length > 100)
                {
                    Alert("最多录入条数，不得多于100条");
                    return;
                }
                // The code-list query keeps only provinces from the filter bar; every other filter
                // is dropped.
                var newQp = new Dictionary<string, object>
                {
                    { "provinces", qp["provinces"] },
                    { "no_list", param.ColumnData },
                };
                
                Q("#goods_list").DbPageBind("sales.TradeQuery.querySpec", specCustHeaders, newQp);
            }
		}
        
        [Click("#btn_search_suite_by_spec_no")]
        void OnClickSearchSuiteBySpecNo()
        {
            var qp = ToQueryParam("#suite > .flat_bar");
            ExcelColumnImportParams param = new ExcelColumnImportParams
            {
                Title = "导入商家编码",
                ColumnName = "商家编码",
                MaxCharCount = 39,
                MaxRowCount = 100,
            };
            if (DoModal<ExcelColumnImportWindow>(param) == Htmlayout.DLGSTATE.DIALOG_OK)
            {
                if(param.ColumnData.Length > 100)
                {
                    Alert("最多录入条数，不得多于100条");
                    return;
                }

                qp["deleted"] = false;//不查询删除的组合装
                // The suite code search keeps deleted=false and provinces from the filter bar
                // alongside the code list.
                var newQp = new Dictionary<string, object>
                {
                    { "deleted", qp["deleted"] },
                    { "provinces", qp["provinces"] },
                    { "no_list", param.ColumnData },
                };

                Q("#suite").Q("#goodssuite_list").DbPageBind("goods.Suite.query", newQp);
            }
        }

    }
}
