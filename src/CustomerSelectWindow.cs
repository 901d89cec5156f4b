/*
 * A customer picker that is set up and answered through CustomerSelectParams. The caller sets
 * Multiple and fuzzy, and the dialog writes back the selected id, nickname, number and address, or
 * the id and nickname lists. In single mode, clicking a customer binds the address and contact
 * tabs, and a double-click or OK returns that customer. In multi mode, double-clicks copy rows
 * into a detail list and OK returns every row in it. The accurate-search setting decides which
 * filter inputs are shown and which query runs.
 */
using System.Collections.Generic;

using Htmlayout;
using CommonUtil;
using LorreZo.Model;

namespace LorreZo.Control
{
	internal class CustomerSelectParams
	{
		/// <summary>
		/// When true, the nickname is returned as the list shows it; when false, the unmasked
		/// nickname is fetched with getUnFuzzyInfo.
		/// </summary>
		public bool fuzzy = true;//默认含脱敏为true
		public bool Multiple;//单条或者多条
		public int CustomerId;
		public string CustomerNick;
		public string CustomerNo;
		public int AddressID;
		/// <summary>
		/// CustomerIDs and CustomerNicks are filled only in multi mode, in the order of the detail
		/// list rows.
		/// </summary>
		public List<int> CustomerIDs;
		public List<string> CustomerNicks;
	}

	#region 客户选择窗口 CustomerSelectWindow ------------------------------------------------

	/// <summary>
	/// 客户相关窗口
	/// </summary>
	[Window(Title = "选择客户", View = "crm/customer/customer_select.html", Width = 1000, Height = 750)]
	internal class CustomerSelectWindow : BaseWindow<CustomerSelectParams>
	{
		#region 界面代码

		/// <summary>
		/// 客户自定义属性 行政区域
		/// </summary>
		private Dictionary<string, string> customerCustHeaders;

		#endregion

		#region 初始化
		
		/// <summary>
		/// The setting is cached at load and read again on each search.
		/// </summary>
		int crm_archive_accurate_search;
		/// <summary>
		/// 第一次装载
		/// </summary>
		protected override void OnLoad()
		{
			//绑定附加函数 Tab
			this.BindAttach(new Dictionary<string, string>() { 
				{"#address_info", "crm.Customer.getAddress"}, 
				{"#contact_info", "crm.Customer.getTelno"}, 
				{"#customer_list", "crm.Customer.query"}});

			//单选时隐藏标签页
			if (args.Multiple)
			{
				// Multi mode hides the detail tabs, and single mode hides the selected-customers
				// list.
				Q("#bottom_tabs").SetStyleAttr("display", "none");
			}
			else
			{
				Q("#customer_multi").SetStyleAttr("display", "none");
			}

			//载入自定义字段
			ControlUtils.LoadCustomPropName(this, CustomAttrType.CRM_CUSTOMER_PROP, string.Empty, "#prop");
			// This second load returns the header map that DbPageBind2 uses for custom columns in
			// every search.
			customerCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.CRM_CUSTOMER_PROP, "prop", string.Empty);
						
			//精准搜索  json.system.setting  crm_archive_accurate_search
			crm_archive_accurate_search = Model.DB.Cfg.Get("crm_archive_accurate_search",(int)CrmArchiveAccurateSearch.off);
			//根据设置状态修改状态默认情况 
			if (crm_archive_accurate_search == (int)CrmArchiveAccurateSearch.on)
			{
				//表单项隐藏
				changeElementStatus(1);
			}
			else
			{
				//表单项显示
				changeElementStatus(2);
			}
		}

		/// <summary>
		/// 改变元素状态 隐藏还是显示 方法类
		/// </summary>
		/// <param name="judge">1隐藏2显示</param>
		public void changeElementStatus(int judge)
		{
			//精准查询 隐藏 显示 表单
			if (judge == 1)
			{
				Q("#name").SetStyleAttr("display", "none");//昵称
				Q("#customer_no").SetStyleAttr("display", "none");//编号
				Q("#customer_type").SetStyleAttr("display", "none");//客户类型
				Q("#modified").SetStyleAttr("display", "none");//更新时间
				Q("#created").SetStyleAttr("display", "none");//创建时间
				Q("#black_option").SetStyleAttr("display", "none");//客户状态
				Q("#is_disabled").SetStyleAttr("display", "none");//是否有效

				// The six custom-property filters are hidden together with the other inputs.
				Q("#prop1s").SetStyleAttr("display", "none");
				Q("#prop2s").SetStyleAttr("display", "none");
				Q("#prop3s").SetStyleAttr("display", "none");
				Q("#prop4s").SetStyleAttr("display", "none");
				Q("#prop5s").SetStyleAttr("display", "none");
				Q("#prop6s").SetStyleAttr("display", "none");
			}
			else
			{
				//精准查询 显示 隐藏 表单
				Q("#name").SetStyleAttr("display", "block");//昵称
				Q("#customer_no").SetStyleAttr("display", "block");//编号
				Q("#customer_type").SetStyleAttr("display", "block");//客户类型
				Q("#modified").SetStyleAttr("display", "block");//更新时间
				Q("#created").SetStyleAttr("display", "block");//创建时间
				Q("#black_option").SetStyleAttr("display", "block");//客户状态
				Q("#is_disabled").SetStyleAttr("display", "block");//是否有效

				Q("#prop1s").SetStyleAttr("display", "block");
				Q("#prop2s").SetStyleAttr("display", "block");
				Q("#prop3s").SetStyleAttr("display", "block");
				Q("#prop4s").SetStyleAttr("display", "block");
				Q("#prop5s").SetStyleAttr("display", "block");
				Q("#prop6s").SetStyleAttr("display", "block");
			}
			//更新页面
			Update(true);
		}

		/// <summary>
		/// 窗口退出前
		/// </summary>
		protected override void OnUnload()
		{
		}

		#endregion

		#region 表单类 搜索

		/// <summary>
		/// 点击查询按钮 方法
		/// </summary>
		[Click("#btn_search")]
		private void OnSearch()
		{
			var param = this.ToQueryParam(".flat_bar");

			// An is_disabled value of -1 is dropped so that the filter does not apply.
			if (param.GetValue("is_disabled",0).ToInteger() == -1)
			{
				param.Remove("is_disabled");
			}

			//筛选要先将客户类型改为线下批发后执行
			if (param.ContainsKey("prop1") || param.ContainsKey("prop2") || param.ContainsKey("prop3") 
				|| param.ContainsKey("prop4")|| param.ContainsKey("prop5") || param.ContainsKey("prop6"))
			{
				// Any custom-property filter requires customer_type to equal OFF_INFOMATION;
				// otherwise the search stops with an alert.
				if (!param.ContainsKey("customer_type") || param["customer_type"].ToInteger() != (int)CustomerType.OFF_INFOMATION)
				{
					Alert("此搜索项需要将客户类型修改为线下批发");
					return;
				}
			}

			// The setting is read again here, so a change made in another window picks the right
			// query without reopening the dialog.
			crm_archive_accurate_search = DB.Cfg.Get("crm_archive_accurate_search", (int)CrmArchiveAccurateSearch.off);

			if (crm_archive_accurate_search == (int)CrmArchiveAccurateSearch.on)
			{
				//精准搜索模式下仅查询生效的档案
				param.Remove("is_disabled");
			}
			if (crm_archive_accurate_search == (int)CrmArchiveAccurateSearch.on)
			{
				Q("#customer_list").DbPageBind2("crm.Customer.queryByAccurate", customerCustHeaders, param, null);
			}
			else
			{
				Q("#customer_list").DbPageBind2("crm.Customer.query", customerCustHeaders, param, null);
			}

			// In accurate mode, a list left with a single tr after binding is reported as no
			// match.
			if (A("#customer_list tr").Count == 1 && crm_archive_accurate_search == (int)CrmArchiveAccurateSearch.on)
			{
				Alert("未查询到匹配的信息");
				return;
			}

		}
		#endregion

		#region 搜索资料库字符串下拉

		/// <summary>
		/// 需要找到自定属性的字段
		/// </summary>
		[GotFocus("widget[delay_fill]")]
		private void OnLoadCustomerProp(Element e)
		{
			e.FillDelay(Model.CustomAttrType.CRM_CUSTOMER_PROP, e.AttrInt("src"));
		}

		#endregion

		#region 客户类

		/// <summary>
		/// 双击行返回客户头部信息
		/// </summary>
		[DblClickTR("#customer_list")]
		private void OnDClickTr(Element btn)
		{
			if (!args.Multiple)
			{
				Element el = Q("#customer_list > tr:checked");
				// Single mode returns immediately with the checked row's id, nickname and number.
				args.CustomerId = el.RecId();
				//含脱敏为true 则从缓存中取值
				if(!args.fuzzy)
				{
					args.CustomerNick = (string)DB.Call("crm.Customer.getUnFuzzyInfo", args.CustomerId, "nickname", 0, 0, string.Empty);
				}
				else
				{
					args.CustomerNick = el.Field("nickname").StringValue;
				}
				args.CustomerNo = el.Field("customer_no").StringValue;
				EndDialog(IDOK);
			}
			else
			{
				var el = Q("#customer_list >tr:checked");
				var rowData = new Dictionary<string, object>
				{
					{ "customer_no", el.Field("customer_no").Value },
					{ "nickname", el.Field("nickname").Value },
					{ "address", el.Field("address").Value },
					{ "telno", el.Field("telno").Value },
					{ "mobile", el.Field("mobile").Value },
					{ "zip", el.Field("zip").Value },
				};
				// Multi mode clones the template row, binds the copied fields and sets rec_id so
				// OnClickBtnOk can read the id back with RecId.
				Q("#customer_list_detil_temp >tr").Clone().AppendTo(Q("#customer_list_detail"))
								.Bind(rowData).SetAttr("rec_id",el.RecId());
			}
		}

		/// <summary>
		/// 双击行返回客户地址信息
		/// </summary>
		[DblClickTR("#address_info")]
		private void OnDClickAddressTr(Element btn)
		{
			if (!args.Multiple)
			{
				Element nickNameEl = Q("#customer_list > tr:checked");
				if(nickNameEl == null)
				{
					Alert("请选择客户");
					return;
				}
				Element addressEl = Q("#address_info > tr:checked");
				args.CustomerId = nickNameEl.RecId();
				args.CustomerNick = args.fuzzy ? nickNameEl.Field("nickname").StringValue : (string)DB.Call("crm.Customer.getUnFuzzyInfo", args.CustomerId, "nickname", 0, 0, string.Empty);
				// The customer and address come from two separate checked rows; a missing customer
				// row stops the dialog with an alert.
				args.AddressID = addressEl.RecId();
				EndDialog(IDOK);
			}
		}
		#endregion

		#region 确定(选择)按钮对客户的列表进行保存
		/// <summary>
		/// 选择/保存按钮
		/// </summary>
		[Click("#btn_save,#btn_ok")]
		private void OnClickBtnOk()
		{
			var customerIDs = new List<int>();
			var nickNames = new List<string>();
			if (args.Multiple)
			{
				// Multi mode returns every row of the detail list, checked or not.
				foreach (var el in Q("#customer_list_detail").Rows())
				{
					customerIDs.Add(el.RecId());
					nickNames.Add(el.Field("nickname").StringValue);
				}
				if (customerIDs.Count == 0)
				{
					Alert("请选择客户");
					return;
				}
				args.CustomerIDs = customerIDs;
				args.CustomerNicks = nickNames;
				EndDialog(IDOK);
			}
			else
			{
				Element el = Q("#customer_list >tr:checked");
				if(el == null)
				{
					Alert("请选择客户");
					return;
				}
				args.CustomerId = el.RecId();
				// Single mode returns only the id and nickname, unlike a double-click, which also
				// sets CustomerNo.
				args.CustomerNick = args.fuzzy ? el.Field("nickname").StringValue : (string)DB.Call("crm.Customer.getUnFuzzyInfo", args.CustomerId, "nickname", 0, 0, string.Empty);
				EndDialog(IDOK);
			}
		}
		#endregion

		#region 清除列表中的客户
		/// <summary>
		/// 清空按钮
		/// </summary>
		[Click("#btn_clear")]
		private void OnClickClear()
		{
			Q("#customer_list_detail").ListViewClear();
		}

		/// <summary>
		/// 删除按钮
		/// </summary>
		[Click("#btn_del")]
		private void OnClickDel()
		{
			if (null == Q("#customer_list_detail >tr:checked"))
			{
				Alert("请选择要清除的客户");
			}
			// Every checked row of the detail list is destroyed.
			Q("#customer_list_detail").A(":root >tr:checked").ForEach(e =>
			{
				e.Destroy();
			});
		}
		#endregion

		#region 点击客户昵称显示地址信息或者选择地址
		/// <summary>
		/// 筛选详细信息
		/// </summary>
		[ClickTR("#customer_list")]
		private void OnClickCustomerList()
		{
			if (!args.Multiple)
			{
				Element el = Q("#customer_list > tr:checked");
				if (el == null) return;
				var customerId = el.RecId();
				// OnBindTab is called back with the tab name, and the customer id is passed along
				// to bind that tab's table.
				this.BindTab("#bottom_tabs", OnBindTab, customerId);
			}
		}
		#endregion

		#region 在地址查询中按收货人查询

		/// <summary>
		/// 点击查询按钮 方法
		/// </summary>
		[Click("#btn_search_down")]
		private void OnClickSearchDownBtn()
		{
			Element el = Q("#customer_list > tr:checked");
			if (el == null)
			{
				Alert("请先选择要查询的客户！");
				return;
			}

			var customerId = el.RecId();
			var name = Q("#name_down").StringValue;
			Q("#address_info").DbBind("crm.Customer.getAddress", customerId, name);
		}

		#endregion

		#region 点击预设按钮，自动显示客户的
        /// <summary>
        /// 响应折叠展开
        /// </summary>
		[Expanded("#bottom_tabs")]
		private void OnBottomTabSwitch()
		{
			// Expanding the tabs rebinds them for the customer currently checked.
			OnClickCustomerList();
		}
		private void OnBindTab(string name, Element el, int customerId)
		{
			switch (name)
			{
				case "address":
					// The address tab applies the consignee filter typed in name_down, the same as
					// the search button.
					Q("#address_info").DbBind("crm.Customer.getAddress", customerId, Q("#name_down").StringValue);
					break;
				case "contact":
					Q("#contact_info").DbBind("crm.Customer.getTelno", customerId);
					break;
			}
		}
		#endregion
	}
	#endregion
}
