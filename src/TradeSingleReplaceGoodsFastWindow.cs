/*
 * A faster variant of the single-trade replace window that searches specs or suites on one page,
 * switched by #select_change_type. Selected rows are added by double-click or menu command through
 * the inherited AddTradeGoods and AddTradeSuite. OnLoad swaps the base class list elements for the
 * ones bound here and presets the warehouse, class and brand filters. The shared search buttons
 * route to the spec or suite panel according to the current type.
 */
namespace LorreZo.Control
{
    using System.Collections.Generic;
    using CommonUtil;
    using Htmlayout;
    using LorreZo.Model;

    //订单换货极速版
    [Window(View = "sales/trade_check/trade_replace_fast.html",
        Title = "订单换货", Style = Style.WS_POPUP, Width = 1024, Height = 768)]
    class TradeSingleReplaceGoodsFastWindow : TradeSingleReplaceGoodsWindow
    {

        [Htmlayout.Bind("#spec_list_container")]
        private Htmlayout.Element specListContainer1;

        [Htmlayout.Bind("#spec_list")]// 规格列表
        private Htmlayout.Element specList1;
        /// <summary>
        /// This field is separate from the base class field of the same name; it is filled here
        /// after base.OnLoad and passed as the column headers of the paged spec search.
        /// </summary>
        Dictionary<string, string> specCustHeaders;//规格自定义列表

        protected override void OnLoad()
        {
            // Panel visibility is set from the select's current value before base.OnLoad runs.
            OnTypeChange();
            base.OnLoad();
            // The base class fields are pointed at the elements bound in this class, so inherited
            // code works on this page's lists.
            specListContainer = specListContainer1;//特殊处理 
            specList = specList1;
            //规格自定义列表
            specCustHeaders = ControlUtils.LoadCustomPropName(this,
                LorreZo.Model.CustomAttrType.SPEC_PROP, "prop", "#specprop", string.Empty, true);//规格自定义列表
            // Both price columns reuse the names loaded for prop7 and prop8, or an empty name when
            // those are absent.
            specCustHeaders.Add("custom_price1", 
				specCustHeaders.GetValue("prop7", ""));//自定义价位1
            specCustHeaders.Add("custom_price2",
				specCustHeaders.GetValue("prop8", ""));//自定义价位2
			Element warehouse = Q("#spec").Q("#warehouse_id");
			warehouse.SetValue(args.WarehouseId).SetAttr("defval", args.WarehouseId);
			// The class and brand filters start from local config, with -1 when no value is
			// stored.
			Q("[qp='class_id']").SetValue(LDB.Cfg.Get("trade_replace_fast_class_id", "-1"));
			Q("[qp='brand_id']").SetValue(LDB.Cfg.Get("trade_replace_fast_brand_id", "-1"));
		}

		[Htmlayout.SelectChanged("#select_change_type")]
		void OnTypeChange()
		{
			// 0:规格 1:组合装
			int type = Q("#select_change_type").IntegerValue;
			if (type == 0)
			{
				A("#spec").ForEach(o => { o.SetStyleAttr("display", "block"); });
				A("#suite").ForEach(o => { o.SetStyleAttr("display", "none"); });
			}
			else
			{
				A("#spec").ForEach(o => { o.SetStyleAttr("display", "none"); });
				A("#suite").ForEach(o => { o.SetStyleAttr("display", "block"); });
			}
		}

		[Htmlayout.DblClickTR("#goodssuite_list")]
		[Htmlayout.Command("#mnu_select1")]
		void OnDbClickSuiteList()
		{
			List<Element> lstSelected = Q("#goodssuite_list").SelectedRows();
			lstSelected.ForEach(o =>
			{
				AddTradeSuite(o.RecId(), 1);
			});
		}

		[Htmlayout.DblClickTR("#goods_list")]
		[Htmlayout.Command("#mnu_select")]
		void OnDbClickGoodsList()
		{
			List<Element> lstSelected = Q("#goods_list").SelectedRows();
			lstSelected.ForEach(o =>
			{
				// Spec rows supply spec_id from their data and suite rows supply their rec_id;
				// each selected row is added with quantity 1.
				AddTradeGoods(o.GetData("spec_id", 0), 1, false);
			});
		}

		[Htmlayout.Click("#btn_search")]
		void OnClickSearch()
		{
			int type = Q("#select_change_type").IntegerValue;
			if (type == 0)
			{
				OnClickSearchSpec();
			}
			else
			{
				OnClickSearchSuite();
			}

		}

		[Htmlayout.Click("#btn_search_spec")]
		void OnClickSearchSpec()
		{
			// Only the filter bar inside the spec panel feeds this query, and the paged bind runs
			// inside DB.Protect with a three-minute value.
			var qp = this.ToQueryParam("#spec > .flat_bar");
			using (DB.Protect(true, 3 * Model.Constants.MILLIS_PER_MINUTE))
			{
				Q("#goods_list").DbPageBind2("sales.TradeQuery.querySpec", specCustHeaders, qp);
			}
		}

		[Click("#btn_search_suite")]
		void OnClickSearchSuite()
		{
			var qp = this.ToQueryParam("#suite > .flat_bar");
			qp["deleted"] = false;//不查询删除的组合装
			Q("#goodssuite_list").DbPageBind("goods.Suite.query", qp);
		}

		/// <summary>
		/// 按编码批量查询货品
		/// </summary>
		[MouseClick("#btn_search_by_spec_no")]
		void OnClickSearchBySpecNo()
		{
			int type = Q("#select_change_type").IntegerValue;
			if (type == 0)
			{
				OnClickSearchByGoodsSpecNo();
			}
			else
			{
				OnClickSearchBySuiteSpecNo();
			}
		}

		/// <summary>
		/// 按编码批量查询套装
		/// </summary>
		void OnClickSearchBySuiteSpecNo()
		{
			ExcelColumnImportParams param = new ExcelColumnImportParams
			{
				Title = "导入商家编码",
				ColumnName = "商家编码",
				MaxCharCount = 39,
				MaxRowCount = 100,
			};
			if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
			{
				var qp = new Dictionary<string, object>
				{
					{ "no_list", param.ColumnData },
				};
				// The count is checked after the import dialog returns, so more than 100 codes are
				// rejected before any query runs.
				if (param.ColumnData.Length > 100)
				{
					Alert("最多录入条数，不得多于100条");
					return;
				}
				qp["deleted"] = false;
				Q("#goodssuite_list").DbPageBind("goods.Suite.query", qp);
			}
		}

		/// <summary>
		/// 按编码批量查询货品
		/// </summary>
		void OnClickSearchByGoodsSpecNo()
		{
			ExcelColumnImportParams param = new ExcelColumnImportParams
			{
				Title = "导入商家编码",
				ColumnName = "商家编码",
				MaxCharCount = 39,
				MaxRowCount = 100,
			};
			if (DoModal<ExcelColumnImportWindow, ExcelColumnImportParams>(null, param) == IDOK)
			{
				// Config batch_search_use_page_param decides whether the page's filter bars are
				// merged into the code-list query or whether the query holds only no_list.
				bool bUsePageParam = DB.Cfg.Get("batch_search_use_page_param", false);
				var qp = bUsePageParam ? this.ToQueryParam(".flat_bar") : new Dictionary<string, object> { };
				qp["no_list"] = param.ColumnData;
				if (param.ColumnData.Length > 100)
				{
					Alert("最多录入条数，不得多于100条");
					return;
				}
				// Unlike the filter search, this bind passes no custom headers.
				Q("#goods_list").DbPageBind("sales.TradeQuery.querySpec", qp);
			}
		}
	}
}
