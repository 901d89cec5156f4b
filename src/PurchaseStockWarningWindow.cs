using System;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace LorreZo.Control
{
	[Htmlayout.WindowAttribute(Title="滞销分析", View="purchase/purchase_auto/purchase_alarm_stock.html", Style=(Htmlayout.Style)1375731712u, Width=800, Height=580)]
	internal class PurchaseStockWarningWindow : BaseWindow<object>
	{
		private ErrorListWindow showlist;

		/// <summary>
		/// Query grouping mode. 1 is by spec, 2 by goods and 3 by provider. Any other value falls
		/// back to the spec table and API.
		/// </summary>
		private int mode;

		/// <summary>
		/// Set when the warehouse selection changes and cleared after each search. While set, bulk
		/// purchase asks the user to search again.
		/// </summary>
		private bool flag;

		private Dictionary<string, string> specCustHeaders;

		/// <summary>
		/// Comma-joined warehouse ids from the last search, or null when the search had no
		/// warehouse. Flag and unflag calls use this value rather than the current selection.
		/// </summary>
		private string lastWarehouseIds = null;

		protected override void OnLoad()
		{
			specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, string.Empty, ".spec_prop", string.Empty, true);
			specCustHeaders.Append(ControlUtils.LoadCustomCountName(this, ".sell_count", false, true));
			bool flag = LDB.Cfg.Get("purchase_stock_warning_goodspic_show", false);
			bool flag2 = !flag;
			if (flag2)
			{
				this.Q("body").SetAttr("nopic", "true", true);
			}
			// The saved mode is checked by changeType, which resets it to 1 when no menu option
			// exists for it. It must run before getTable and getApi are used.
			this.mode = LDB.Cfg.Get("purchase_stock_warning_query_type_config", 1);
			this.changeType();
			this.getTable().Xcall("attach2", new object[]
			{
				this.getApi(),
				specCustHeaders
			});
			bool flag3 = LDB.Cfg.Get("cfg_fenxiao_left_over_goods_suggest_show", true);
			if (flag3)
			{
				// The suggestion dialog opens on load unless that setting is turned off.
				this.DoModal<LeftOverGoodsSuggestWindow, int>(null, 0, null);
			}
		}

		/// <summary>
		/// Closes the result list from bulk purchase so it does not outlive this window.
		/// </summary>
		protected override void OnUnload()
		{
			bool flag = this.showlist != null;
			if (flag)
			{
				this.showlist.EndDialog(1);
				this.showlist = null;
			}
		}

		/// <summary>
		/// getTable and getApi must stay in step. Both map the same mode to the matching table and
		/// query name.
		/// </summary>
		private Element getTable()
		{
			int num = this.mode;
			Element result;
			if (num != 1)
			{
				if (num != 2)
				{
					if (num != 3)
					{
						result = this.Q("#purchase_auto_spec_list");
						return result;
					}
					result = this.Q("#purchase_auto_spec_list3");
					return result;
				}
				else
				{
					result = this.Q("#purchase_auto_spec_list2");
				}
			}
			else
			{
				result = this.Q("#purchase_auto_spec_list");
			}
			return result;
		}

		private string getApi()
		{
			int num = this.mode;
			string result;
			if (num != 1)
			{
				if (num != 2)
				{
					if (num != 3)
					{
						result = "purchase.PurchaseAlarm.stockWarningQueryBySpec";
						return result;
					}
					result = "purchase.PurchaseAlarm.stockWarningQueryByProvider";
					return result;
				}
				else
				{
					result = "purchase.PurchaseAlarm.stockWarningQueryByGoods";
				}
			}
			else
			{
				result = "purchase.PurchaseAlarm.stockWarningQueryBySpec";
			}
			return result;
		}

		[Htmlayout.Click("#btn_search")]
		private void OnClickSearch()
		{
			// temp_goods_label mirrors whether the "none" option (value 0) was chosen. Here it
			// puts that check state and the caption text back in line before reading the option.
			Dictionary<string, object> dictionary = WindowExtension.ToQueryParam(this, ".flat_bar", "[qp]");
			dictionary.Add("group_by_type", this.mode);
			Element element = this.Q("[qp='goods_label'] option[value='0']");
			Element caption = this.Q("[qp='goods_label'] > caption");
			bool flag = (object)caption != null;
			if (flag)
			{
				int length = caption.GetValue().ToString().Length;
				int num = this.Q("[qp='temp_goods_label']").GetValue().ToInteger();
				bool flag2 = num == 1;
				if (flag2)
				{
					this.Q("[qp='goods_label'] option[value='0']").SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true);
					if (length == 0)
					{
						caption.SetText("无", true);
					}
				}
				else
				{
					this.Q("[qp='goods_label'] option[value='0']").SetState(ElementState.STATE_NONE, ElementState.STATE_CHECKED, true);
					if (length > 0)
					{
						// Strips the leading "无," from a caption such as "无,A" once the none
						// option is unchecked.
						caption.SetText(caption.GetText().ToString().Replace("无,", string.Empty), true);
					}
				}
			}
			bool flag3 = element != null && element.GetState(ElementState.STATE_CHECKED);
			if (flag3)
			{
				dictionary["contain_no_goods_label"] = true;
			}
			bool flag4 = dictionary.ContainsKey("warehouse_id");
			if (flag4)
			{
				// Saved for the later flag and unflag calls.
				this.lastWarehouseIds = dictionary["warehouse_id"].ToString();
			}
			else
			{
				this.lastWarehouseIds = null;
			}
			this.SearchImpl(dictionary);
		}

		private void SearchImpl(Dictionary<string, object> queryParams)
		{
			Element table = this.getTable();
			// The query may run for up to 180000 ms, which is 3 minutes.
			using (DB.Protect(true, 180000))
			{
				table.DbPageBind2(this.getApi(), new object[]
				{
					this.specCustHeaders,
					queryParams
				});
			}
			this.flag = false;
			// The table's total_count attribute holds a selector. The element it names holds the
			// row count.
			int integer = this.Q(table.Attr("total_count")).IntegerValue;
			bool flag = integer == 0;
			if (flag)
			{
				this.Alert("没有找到滞销货品", false, "示例管理系统");
			}
		}

		[Htmlayout.SelectChanged("[qp=goods_label]")]
		private void changeTradeLable(Element e)
		{
			Element element = this.Q("[qp='goods_label'] option[value='0']");
			bool flag = element != null && element.GetState(ElementState.STATE_CHECKED);
			if (flag)
			{
				this.Q("#temp_goods_label").SetValue("1", true);
			}
			else
			{
				this.Q("#temp_goods_label").SetValue("0", true);
			}
		}

		[Htmlayout.SelectChanged("#warehouse_id")]
		private void OnSelectChangeWarehouse()
		{
			this.flag = true;
		}

		[Htmlayout.Click("#btn_bulk_purchase")]
		private void OnBtnBulkPurchase()
		{
			Element tabel = this.getTable();
			// Bulk purchase needs spec mode (1), exactly one warehouse, and a search that is
			// current for that warehouse.
			bool flag = this.mode != 1;
			if (flag)
			{
				this.Alert("请在单品汇总查询下使用！", false, "示例管理系统");
			}
			else
			{
				int[] array = (int[])this.Q("[qp=warehouse_id]").Value;
				bool flag2 = array == null || array.Length > 1;
				if (flag2)
				{
					this.Alert("请选择一个仓库并重新计算", false, "示例管理系统");
				}
				else
				{
					bool flag3 = this.flag;
					if (flag3)
					{
						this.Alert("请重新计算", false, "示例管理系统");
					}
					else
					{
						bool flag4 = tabel.SelectedRow() == null;
						if (flag4)
						{
							this.Alert("请选择要采购的货品", false, "示例管理系统");
						}
						else
						{
							bool flag5 = !this.Confirm("是否根据选中的货品批量生成采购退货单？", "示例管理系统");
							if (!flag5)
							{
								int warehouseID = array[0];
								// Rows with provider_id 0 are skipped. If every checked row lacks
								// a provider, nothing is sent to the server.
								List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();
								this.ForEach(delegate (Element element)
								{
									int num = element.RecId();
									decimal decimalValue = element.Field("available_num").DecimalValue;
									int data = element.GetData<int>("provider_id", 0);
									bool flag10 = data != 0;
									if (flag10)
									{
										specInfo.Add(new Dictionary<string, object>
										{
											{
												"provider_id",
												data
											},
											{
												"spec_id",
												num
											},
											{
												"num",
												decimalValue
											}
										});
									}
								}, "#purchase_auto_spec_list > tr:checked");
								bool flag6 = specInfo.Count == 0;
								if (flag6)
								{
									this.Alert("请选择有供应商信息的单品进行采购单生成", false, "示例管理系统");
								}
								else
								{
									IList list = (IList)DB.Call("purchase.PurchaseAlarm.insertPurchaseReturn", new object[]
									{
										warehouseID,
										specInfo
									});
									// Only a non-empty result list opens the result window. It is
									// kept so OnUnload can close it.
									bool flag7 = list.Count > 0;
									if (flag7)
									{
										this.showlist = ErrorListWindow.Show(this, new ErrorListParams
										{
											Title = "批量生成采购退货单明细——结果展示",
											Head = new TupleList
											{
												{
													"return_no",
													"采购退货单编号"
												},
												{
													"provider_name",
													"供应商名称"
												},
												{
													"provider_no",
													"供应商编号"
												},
												{
													"goods_type_count",
													"货品种类"
												},
												{
													"goods_count",
													"货品总数"
												},
												{
													"goods_fee",
													"货品总额"
												}
											},
											Rows = list
										});
									}
								}
							}
						}
					}
				}
			}
		}

		[Htmlayout.Click("#show_pic")]
		private void OnClickTarget(Element e)
		{
			bool boolValue = e.BoolValue;
			LDB.Cfg["purchase_stock_warning_goodspic_show"] = boolValue;
			bool flag = !boolValue;
			if (flag)
			{
				this.Q("body").SetAttr("nopic", true, true);
			}
			else
			{
				this.Q("body").RemoveAttr("nopic", true);
			}
		}

		[Htmlayout.Event(Code=1u, Cmd=5u, Target="#purchase_auto_spec_list>tr>td:not([first])")]
		private void OnDbProviderGoods(Element e)
		{
			this.OnClickBatchChangeAlarm();
		}

		[Htmlayout.SelectChanged("#purchase_auto_spec_list [field='alarm_type']")]
		private void onAlarmTypeSelectChanged(Element e)
		{
			Element element = this.Q("#purchase_auto_spec_list > tr:checked");
			// A null e means the event came from the checked row. Otherwise e.Parent.Parent is
			// taken as the row that holds the select.
			e = ((e == null) ? element : e.Parent.Parent);
			int integerValue = e.Field("alarm_type").IntegerValue;
			// Only alarm_type 3 makes cycle_days, max_days and min_days editable.
			bool flag = integerValue == 3;
			e.Field("cycle_days").SetAttr("class", flag ? null : "readonly", true).ChangeState(!flag, ElementState.STATE_DISABLED, true);
			e.Field("max_days").SetAttr("class", flag ? null : "readonly", true).ChangeState(!flag, ElementState.STATE_DISABLED, true);
			e.Field("min_days").SetAttr("class", flag ? null : "readonly", true).ChangeState(!flag, ElementState.STATE_DISABLED, true);
		}

		private void changeType()
		{
			Element element = this.Q(string.Format("#opt_query_mode > [mode={0}]", this.mode));
			bool flag = element != null;
			if (flag)
			{
				this.Q("#btn_query_type").SetText(element.GetText(), true);
			}
			else
			{
				this.mode = 1;
				this.Q("#btn_query_type").SetText("按单品汇总", true);
			}
			this.Q("body").SetAttr("mode", this.mode, true);
		}

		[Htmlayout.MouseClick("#opt_query_mode>option")]
		private void OnClickQueryMode(Element e)
		{
			// A missing mode attribute gives 0. changeType then turns it into 1, but 0 is what
			// gets saved to config.
			this.mode = e.AttrInt("mode", 0);
			LDB.Cfg["purchase_stock_warning_query_type_config"] = this.mode;
			this.changeType();
			this.OnClickSearch();
		}

		[Htmlayout.Click("#btn_save")]
		private void OnClickSave()
		{
			bool flag = !this.Validate("#purchase_auto_spec_list > tr[changed]", true);
			if (!flag)
			{
				bool flag2 = !this.Confirm("确定保存，将会变更已选仓库对应已修改滞销品的警戒库存，请谨慎操作！", "示例管理系统");
				if (!flag2)
				{
					bool changed = false;
					// Rows are saved one at a time. A row that fails validation only shows an
					// alert and is skipped, so earlier rows stay saved.
					this.ForEach(delegate (Element element)
					{
						try
						{
							Dictionary<string, object> dictionary = element.Inputs("[field]:not([not_update]):not([not_insert])");
							int integerValue = element.Field("cycle_days").IntegerValue;
							int integerValue2 = element.Field("max_days").IntegerValue;
							int integerValue3 = element.Field("min_days").IntegerValue;
							int data = element.GetData<int>("spec_id", 0);
							int integerValue4 = element.Field("alarm_type").IntegerValue;
							int integerValue5 = element.Field("alarm_days").IntegerValue;
							int integerValue6 = element.Field("alarm_days_upper").IntegerValue;
							bool flag5 = integerValue5 >= integerValue6;
							if (flag5)
							{
								this.Alert("警戒天数上限需大于警戒天数下限", false, "示例管理系统");
							}
							else
							{
								// With type 3 the cycle must be greater than the days removed at
								// the top and bottom, for example 30 > 5+5.
								bool flag6 = integerValue4 == 3 && integerValue <= integerValue2 + integerValue3;
								if (flag6)
								{
									string stringValue = element.Field("spec_no").StringValue;
									string stringValue2 = element.Field("goods_no").StringValue;
									this.Alert("商家编码：" + stringValue + ",货品编码：" + stringValue2 + ", 计算周期天数需大于去掉的最高天数与去掉的最低天数之和", false, "示例管理系统");
								}
								else
								{
									// Each row is updated for every selected warehouse, not just
									// one.
									ArrayList arrayList = new ArrayList((int[])this.Q("[qp='warehouse_id']").Value);
									dictionary.Add("warehouse_list", arrayList);
									dictionary.Add("spec_id", data);
									DB.Call("wms.StockSpec.updateAllAlarmStock", new object[]
									{
										dictionary
									});
									element.RemoveAttr("changed", true).RemoveAttr("edit", true).ForEach(delegate (Element o)
									{
										o.SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE, true);
									}, "td > widget,td button");
									changed = true;
								}
							}
						}
						catch (Exception ex)
						{
							this.Q("#purchase_auto_spec_list").UnselectAll();
							element.SetState(ElementState.STATE_CHECKED, ElementState.STATE_NONE, true).ScrollToView(false, false);
							changed = false;
							throw ex;
						}
					}, "#purchase_auto_spec_list > tr[changed]");
					bool flag7 = changed;
					if (flag7)
					{
						this.Alert("保存成功", false, "示例管理系统");
					}
					this.Q("#purchase_auto_spec_list").DbRefresh();
				}
			}
		}

		[Htmlayout.UpdatePopupUI("#purchase_menu")]
		private void OnInitPopupMenu(Element e)
		{
			// Create-return and batch-alarm need spec mode (1), so both menu items are disabled in
			// any other mode.
			bool flag = this.mode != 1;
			if (flag)
			{
				e.Q("#mnu_create_return").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
				e.Q("#mnu_update_stock_spec_alarm").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
			}
		}

		[Htmlayout.Command("#mnu_update_stock_spec_alarm")]
		private void OnClickBatchChangeAlarm()
		{
			int[] array = (int[])this.Q("[qp=warehouse_id]").Value;
			bool flag = array == null || array.Length > 1;
			if (flag)
			{
				this.Alert("请选择单一仓库(批量修改警戒库存仅允许修改单一仓库)", false, "示例管理系统");
			}
			else
			{
				StockAlarmParams stockAlarmParams = new StockAlarmParams();
				List<int> alarmIds = new List<int>();
				this.Q("#purchase_auto_spec_list").ForEach(delegate (Element element)
				{
					// One alarm id, one spec id and the single warehouse id are added per checked
					// row. The three lists stay index-aligned.
					alarmIds.Add(element.GetData<int>("alarm_id", 0).ToInteger());
					stockAlarmParams.specIds.Add(element.GetData<int>("spec_id", 0).ToInteger());
					stockAlarmParams.warehouseIds.Add(array[0]);
				}, "tr:not(.header):checked");
				bool flag2 = alarmIds.Count == 0;
				if (flag2)
				{
					this.Alert("请选择要批量修改的记录", false, "示例管理系统");
				}
				else
				{
					stockAlarmParams.recIds = alarmIds;
					bool flag3 = this.DoModal<SpecAlarmBatchChgWindow, StockAlarmParams>(null, stockAlarmParams, null) == 1;
					if (flag3)
					{
						this.Q("#purchase_auto_spec_list").DbRefresh();
					}
				}
			}
		}

		[Htmlayout.Command("#mnu_create_return")]
		private void OnClickCreateReturn()
		{
			// list[0] assumes at least one row is checked. All checked rows must share the first
			// row's provider.
			List<Dictionary<string, object>> list = this.Q("#purchase_auto_spec_list").Fields("tr:checked:not([hidden])", "rec_id", new string[]
			{
				"provider_id",
				"spec_id",
				"stock_num"
			});
			int num = list[0]["provider_id"].ToInteger();
			foreach (Dictionary<string, object> current in list)
			{
				int num2 = current["provider_id"].ToInteger();
				bool flag = num != num2;
				if (flag)
				{
					this.Alert("请选择同一供应商", false, "示例管理系统");
					return;
				}
			}
			int[] array = (int[])this.Q("#warehouse_id").GetValue();
			bool flag2 = array.Length > 1;
			if (flag2)
			{
				this.Alert("请选择同一仓库", false, "示例管理系统");
			}
			else
			{
				int warehouseID = array[0];
				Dictionary<int, decimal> dictionary = new Dictionary<int, decimal>();
				foreach (Dictionary<string, object> current2 in list)
				{
					// A repeated spec_id keeps the stock_num of the last row. A missing value
					// counts as 0.
					dictionary[current2["spec_id"].ToInteger()] = current2["stock_num"].ToDecimal(new decimal(0));
				}
				PurchaseOrderReturnParam parm = new PurchaseOrderReturnParam
				{
					warehouseID = warehouseID,
					providerID = num,
					specInfo = dictionary
				};
				this.DoModal<PurchaseReturnNewWindow, PurchaseOrderReturnParam>(null, parm, null);
			}
		}

		/// <summary>
		/// Copies each parameter into the matching [qp] input and then searches. group_by_type
		/// defaults to the current mode.
		/// </summary>
		public override void webExcMethod(Dictionary<string, object> param)
		{
			bool flag = param == null;
			if (!flag)
			{
				foreach (KeyValuePair<string, object> current in param)
				{
					string key = current.Key;
					Element element = this.Q(string.Format("[qp={0}]", key));
					bool flag2 = element == null;
					if (!flag2)
					{
						element.SetValue(current.Value, true);
					}
				}
				bool flag3 = !param.ContainsKey("group_by_type");
				if (flag3)
				{
					param.Add("group_by_type", this.mode);
				}
				this.SearchImpl(param);
			}
		}

		[Htmlayout.Click("#btn_fx_left_over_goods_suggest")]
		private void OnClickBtnFxTailSuggest()
		{
			this.DoModal<LeftOverGoodsSuggestWindow, int>(null, 1, null);
		}

		[Htmlayout.Click("#btn_set_gx_left_over_goods")]
		[Htmlayout.Command("#mnu_set_gx_left_over_goods")]
		private void OnSetGxLeftOverGoods()
		{
			List<Dictionary<string, object>> list = this.Q("#purchase_auto_spec_list").Fields("tr:checked:not([hidden])", "spec_id", new string[0]);
			bool flag = list.Count == 0;
			if (flag)
			{
				this.Alert("请选择要转化的货品", false, "示例管理系统");
			}
			else
			{
				// The batch limit comes from config, 200 by default. It is capped at 50 when the
				// left-over setting is not allowed, and that also chooses which dialog opens.
				int num = DB.Cfg.Get("gx_set_left_over_goods_max_count", 200);
				bool flag2 = !FxUtils.isCanSetLeftOverGoods();
				if (flag2)
				{
					num = 50;
				}
				bool flag3 = list.Count > num;
				if (flag3)
				{
					this.Alert("一次最多操作" + num + "个货品", false, "示例管理系统");
				}
				else
				{
					List<int> specIdList = new List<int>();
					list.ForEach(delegate (Dictionary<string, object> e)
					{
						int item = e["spec_id"].ToInteger();
						specIdList.Add(item);
					});
					bool flag4 = FxUtils.isCanSetLeftOverGoods();
					if (flag4)
					{
						FxSetLeftOverGoodsParams fxSetLeftOverGoodsParams = new FxSetLeftOverGoodsParams();
						fxSetLeftOverGoodsParams.TransformFx = true;
						fxSetLeftOverGoodsParams.SpecIdList = specIdList;
						this.DoModal<LeftOverGoodsSetWindow, FxSetLeftOverGoodsParams>(null, fxSetLeftOverGoodsParams, null);
					}
					else
					{
						FxSetLeftOverGoodsParams fxSetLeftOverGoodsParams2 = new FxSetLeftOverGoodsParams();
						fxSetLeftOverGoodsParams2.TransformFx = true;
						fxSetLeftOverGoodsParams2.SpecIdList = specIdList;
						this.DoModal<FxInfoAndLeftOverGoodsSetWindow, FxSetLeftOverGoodsParams>(null, fxSetLeftOverGoodsParams2, null);
					}
				}
			}
		}

		[Htmlayout.Command("#mnu_unmarketable_flag_set")]
		private void OnSetUnmarketableFlag()
		{
			List<Element> list = this.Q("#purchase_auto_spec_list").A("tr:checked:not([hidden])");
			bool flag = list.Count == 0;
			if (flag)
			{
				this.Alert("请选择标记的货品", false, "示例管理系统");
			}
			else
			{
				// If the last search covered more than one warehouse, the user must confirm,
				// because the flag is applied to all of them.
				bool flag2 = this.lastWarehouseIds != null && this.lastWarehouseIds.IndexOf(",") > 0 && !this.Confirm("当前选择多仓货品，将同时标记所有选中仓库中存在记录的信息，是否继续？", "示例管理系统");
				if (!flag2)
				{
					List<int> specIdList = new List<int>();
					list.ForEach(delegate (Element e)
					{
						int item = e.GetData<int>("spec_id", 0).ToInteger();
						specIdList.Add(item);
					});
					string text = (string)DB.Call("purchase.PurchaseAlarm.checkUnmarketableFlagSalesNum", new object[]
					{
						specIdList,
						this.lastWarehouseIds
					});
					// A non-null reply names goods whose sales fail the flag rule. The user may
					// still go on.
					bool flag3 = text != null && !this.Confirm(text + " 销量不符合标记标准，是否继续？", "示例管理系统");
					if (!flag3)
					{
						// Flag value 2 means manually flagged and 0 means unflagged. The rows are
						// then updated locally instead of being reloaded.
						DB.Call("purchase.PurchaseAlarm.batchSetUnmarketableFlag", new object[]
						{
							specIdList,
							this.lastWarehouseIds,
							2
						});
						list.ForEach(delegate (Element e)
						{
							e.Field("unmarketable_flag").SetValue("是(手动标记)", true);
							e.SetData("unmarketable_flag", 2, true);
						});
					}
				}
			}
		}

		[Htmlayout.Command("#mnu_unmarketable_flag_dis")]
		private void OnDisUnmarketableFlag()
		{
			List<Element> list = this.Q("#purchase_auto_spec_list").A("tr:checked:not([hidden])");
			bool flag = list.Count == 0;
			if (flag)
			{
				this.Alert("请选择取消标记的货品", false, "示例管理系统");
			}
			else
			{
				bool flag2 = !this.ConfirmTwoBtn("是否取消当前选中货品的高优先级滞销货品标记？", "示例管理系统", "是(取消标记)", "取消");
				if (!flag2)
				{
					bool flag3 = this.lastWarehouseIds != null && this.lastWarehouseIds.IndexOf(",") > 0 && !this.Confirm("当前选择多仓货品，将同时取消所有选中仓库中存在记录的标记，是否继续？", "示例管理系统");
					if (!flag3)
					{
						List<int> specIdList = new List<int>();
						list.ForEach(delegate (Element e)
						{
							int item = e.GetData<int>("spec_id", 0).ToInteger();
							specIdList.Add(item);
						});
						DB.Call("purchase.PurchaseAlarm.batchSetUnmarketableFlag", new object[]
						{
							specIdList,
							this.lastWarehouseIds,
							0
						});
						list.ForEach(delegate (Element e)
						{
							e.Field("unmarketable_flag").SetValue(string.Empty, true);
							e.SetData("unmarketable_flag", 0, true);
						});
					}
				}
			}
		}

		[Htmlayout.Click("#btn_unmarketable_flag_setting")]
		private void OnBtnUnmarketableFlagSetting()
		{
			this.DoModal<PurchaseStockWarningFlagSettingWindow, object>(null, new object(), null);
		}
	}
}
