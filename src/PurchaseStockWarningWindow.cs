/*
 * Slow-moving goods analysis window that shows one of three grouped views, chosen by mode, in a
 * mode-specific table fed by a mode-specific API. mode is persisted in local config; getTable,
 * getApi and changeType all read it, so it must be valid before the table is attached or searched.
 * A search records the warehouse filter in lastWarehouseIds and clears warehouseChanged; the flag
 * actions read the first and bulk purchase checks the second. Row actions for saving alarm stock,
 * batch alarm change, creating returns, left-over goods conversion and unmarketable flags work on
 * checked rows of #purchase_auto_spec_list.
 */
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
		/// <summary>
		/// Result list opened after bulk return creation; OnUnload closes it so it does not outlive
		/// this window.
		/// </summary>
		private ErrorListWindow showlist;

		/// <summary>
		/// 1 = by spec, 2 = by goods, 3 = by provider; any other value uses the by-spec table and
		/// API.
		/// </summary>
		private int mode;

		/// <summary>
		/// Set when the warehouse selection changes and cleared by every search; bulk purchase
		/// refuses while it is set, so its warehouse matches the shown results.
		/// </summary>
		private bool warehouseChanged;

		private Dictionary<string, string> specCustHeaders;

		/// <summary>
		/// Warehouse filter text of the last user search, or null when none was given; a comma
		/// after the first character is read as several warehouses.
		/// </summary>
		private string lastWarehouseIds = null;

		protected override void OnLoad()
		{
			// The custom headers go both to the table's attach call and, with the query, to every
			// page bind.
			specCustHeaders = ControlUtils.LoadCustomPropName(this, CustomAttrType.SPEC_PROP, string.Empty, ".spec_prop", string.Empty, true);
			specCustHeaders.Append(ControlUtils.LoadCustomCountName(this, ".sell_count", false, true));
			bool showPic = LDB.Cfg.Get("purchase_stock_warning_goodspic_show", false);
			if (!showPic)
			{
				this.Q("body").SetAttr("nopic", "true", true);
			}
			// Defaults to 1; changeType resets any mode without a matching option to 1 before
			// getTable and getApi are first used.
			this.mode = LDB.Cfg.Get("purchase_stock_warning_query_type_config", 1);
			this.changeType();
			this.getTable().Xcall("attach2", new object[]
			{
				this.getApi(),
				specCustHeaders
			});
			// Opens the suggestion dialog with argument 0 on load; the toolbar button opens the
			// same dialog with 1.
			if (LDB.Cfg.Get("cfg_fenxiao_left_over_goods_suggest_show", true))
			{
				this.DoModal<LeftOverGoodsSuggestWindow, int>(null, 0, null);
			}
		}

		protected override void OnUnload()
		{
			if (this.showlist != null)
			{
				this.showlist.EndDialog(1);
				this.showlist = null;
			}
		}

		/// <summary>
		/// Modes 1, 2 and 3 map to list, list2 and list3; any other mode falls back to list,
		/// matching getApi.
		/// </summary>
		private Element getTable()
		{
			Element result;
			if (this.mode != 1)
			{
				if (this.mode != 2)
				{
					if (this.mode != 3)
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

		/// <summary>
		/// Same mode mapping as getTable, so a table is always bound with the API of its own
		/// grouping.
		/// </summary>
		private string getApi()
		{
			string result;
			if (this.mode != 1)
			{
				if (this.mode != 2)
				{
					if (this.mode != 3)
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
			// Collects every [qp] input inside .flat_bar; group_by_type tells the server which
			// grouping to run.
			Dictionary<string, object> queryParams = WindowExtension.ToQueryParam(this, ".flat_bar", "[qp]");
			queryParams.Add("group_by_type", this.mode);
			Element noneOption = this.Q("[qp='goods_label'] option[value='0']");
			Element caption = this.Q("[qp='goods_label'] > caption");
			if ((object)caption != null)
			{
				// Keeps the none option of goods_label in step with the hidden temp_goods_label:
				// if temp is 1 and the caption is empty the option is checked and the caption
				// becomes "无"; otherwise the option is unchecked and "无," is stripped, so "无,A"
				// becomes "A".
				int length = caption.GetValue().ToString().Length;
				if (this.Q("[qp='temp_goods_label']").GetValue().ToInteger() == 1)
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
						caption.SetText(caption.GetText().ToString().Replace("无,", string.Empty), true);
					}
				}
			}
			// The none option is sent as a separate flag rather than as a label value of 0.
			if (noneOption != null && noneOption.GetState(ElementState.STATE_CHECKED))
			{
				queryParams["contain_no_goods_label"] = true;
			}
			// lastWarehouseIds is set only here, so searches run through webExcMethod leave it
			// unchanged.
			if (queryParams.ContainsKey("warehouse_id"))
			{
				this.lastWarehouseIds = queryParams["warehouse_id"].ToString();
			}
			else
			{
				this.lastWarehouseIds = null;
			}
			this.SearchImpl(queryParams);
		}

		/// <summary>
		/// Binds the current mode's table inside a DB.Protect scope, then clears warehouseChanged
		/// and alerts when no rows came back.
		/// </summary>
		private void SearchImpl(Dictionary<string, object> queryParams)
		{
			Element table = this.getTable();
			using (DB.Protect(true, 180000))
			{
				table.DbPageBind2(this.getApi(), new object[]
				{
					this.specCustHeaders,
					queryParams
				});
			}
			this.warehouseChanged = false;
			// The table's total_count attribute holds a selector for the element that shows the
			// row total.
			if (this.Q(table.Attr("total_count")).IntegerValue == 0)
			{
				this.Alert("没有找到滞销货品", false, "示例管理系统");
			}
		}

		[Htmlayout.SelectChanged("[qp=goods_label]")]
		private void changeTradeLable(Element e)
		{
			Element noneOption = this.Q("[qp='goods_label'] option[value='0']");
			if (noneOption != null && noneOption.GetState(ElementState.STATE_CHECKED))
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
			this.warehouseChanged = true;
		}

		[Htmlayout.Click("#btn_bulk_purchase")]
		private void OnBtnBulkPurchase()
		{
			Element table = this.getTable();
			if (this.mode != 1)
			{
				this.Alert("请在单品汇总查询下使用！", false, "示例管理系统");
			}
			else
			{
				int[] warehouseIds = (int[])this.Q("[qp=warehouse_id]").Value;
				if (warehouseIds == null || warehouseIds.Length > 1)
				{
					this.Alert("请选择一个仓库并重新计算", false, "示例管理系统");
				}
				else
				{
					if (this.warehouseChanged)
					{
						this.Alert("请重新计算", false, "示例管理系统");
					}
					else
					{
						if (table.SelectedRow() == null)
						{
							this.Alert("请选择要采购的货品", false, "示例管理系统");
						}
						else
						{
							if (this.Confirm("是否根据选中的货品批量生成采购退货单？", "示例管理系统"))
							{
								int warehouseID = warehouseIds[0];
								List<Dictionary<string, object>> specInfo = new List<Dictionary<string, object>>();
								this.ForEach(delegate (Element element)
								{
									// Rows whose provider_id is 0, the default when the data is
									// missing, are skipped; each kept row sends its available_num
									// as the quantity.
									int specId = element.RecId();
									decimal availableNum = element.Field("available_num").DecimalValue;
									int providerId = element.GetData<int>("provider_id", 0);
									if (providerId != 0)
									{
										specInfo.Add(new Dictionary<string, object>
										{
											{
												"provider_id",
												providerId
											},
											{
												"spec_id",
												specId
											},
											{
												"num",
												availableNum
											}
										});
									}
								}, "#purchase_auto_spec_list > tr:checked");
								// Reached when every checked row lacked a provider, so nothing is
								// sent.
								if (specInfo.Count == 0)
								{
									this.Alert("请选择有供应商信息的单品进行采购单生成", false, "示例管理系统");
								}
								else
								{
									// The server returns the created return orders; when there are
									// any they are listed in a result window kept in showlist.
									IList returnOrders = (IList)DB.Call("purchase.PurchaseAlarm.insertPurchaseReturn", new object[]
									{
										warehouseID,
										specInfo
									});
									if (returnOrders.Count > 0)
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
											Rows = returnOrders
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
			// Persists the choice so OnLoad applies the same nopic state next time.
			bool showPic = e.BoolValue;
			LDB.Cfg["purchase_stock_warning_goodspic_show"] = showPic;
			if (!showPic)
			{
				this.Q("body").SetAttr("nopic", true, true);
			}
			else
			{
				this.Q("body").RemoveAttr("nopic", true);
			}
		}

		/// <summary>
		/// Routes this event on any cell but the first of a spec-list row to the batch alarm
		/// change.
		/// </summary>
		[Htmlayout.Event(Code=1u, Cmd=5u, Target="#purchase_auto_spec_list>tr>td:not([first])")]
		private void OnDbProviderGoods(Element e)
		{
			this.OnClickBatchChangeAlarm();
		}

		[Htmlayout.SelectChanged("#purchase_auto_spec_list [field='alarm_type']")]
		private void onAlarmTypeSelectChanged(Element e)
		{
			Element checkedRow = this.Q("#purchase_auto_spec_list > tr:checked");
			e = ((e == null) ? checkedRow : e.Parent.Parent);
			// Only alarm type 3 makes cycle, max and min days editable; every other type marks
			// them readonly and disabled.
			bool editable = e.Field("alarm_type").IntegerValue == 3;
			e.Field("cycle_days").SetAttr("class", editable ? null : "readonly", true).ChangeState(!editable, ElementState.STATE_DISABLED, true);
			e.Field("max_days").SetAttr("class", editable ? null : "readonly", true).ChangeState(!editable, ElementState.STATE_DISABLED, true);
			e.Field("min_days").SetAttr("class", editable ? null : "readonly", true).ChangeState(!editable, ElementState.STATE_DISABLED, true);
		}

		/// <summary>
		/// An unknown mode is reset to 1 with the default label; the body's mode attribute is set
		/// either way.
		/// </summary>
		private void changeType()
		{
			Element modeOption = this.Q(string.Format("#opt_query_mode > [mode={0}]", this.mode));
			if (modeOption != null)
			{
				this.Q("#btn_query_type").SetText(modeOption.GetText(), true);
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
			// A missing mode attribute gives 0; the raw value is persisted before changeType
			// corrects it, and OnLoad corrects it again on the next open.
			this.mode = e.AttrInt("mode", 0);
			LDB.Cfg["purchase_stock_warning_query_type_config"] = this.mode;
			this.changeType();
			// Switching mode re-runs the search so the newly chosen table is filled.
			this.OnClickSearch();
		}

		[Htmlayout.Click("#btn_save")]
		private void OnClickSave()
		{
			if (this.Validate("#purchase_auto_spec_list > tr[changed]", true))
			{
				if (this.Confirm("确定保存，将会变更已选仓库对应已修改滞销品的警戒库存，请谨慎操作！", "示例管理系统"))
				{
					bool changed = false;
					this.ForEach(delegate (Element element)
					{
						try
						{
							Dictionary<string, object> rowValues = element.Inputs("[field]:not([not_update]):not([not_insert])");
							int cycleDays = element.Field("cycle_days").IntegerValue;
							int maxDays = element.Field("max_days").IntegerValue;
							int minDays = element.Field("min_days").IntegerValue;
							int specId = element.GetData<int>("spec_id", 0);
							int alarmType = element.Field("alarm_type").IntegerValue;
							int alarmDays = element.Field("alarm_days").IntegerValue;
							int alarmDaysUpper = element.Field("alarm_days_upper").IntegerValue;
							// The upper bound must be strictly greater, so equal values such as 7
							// and 7 are rejected.
							if (alarmDays >= alarmDaysUpper)
							{
								this.Alert("警戒天数上限需大于警戒天数下限", false, "示例管理系统");
							}
							else
							{
								// For type 3 the cycle must exceed max plus min: with max 2 and
								// min 2, a cycle of 4 is rejected and 5 passes.
								if (alarmType == 3 && cycleDays <= maxDays + minDays)
								{
									string specNo = element.Field("spec_no").StringValue;
									string goodsNo = element.Field("goods_no").StringValue;
									this.Alert("商家编码：" + specNo + ",货品编码：" + goodsNo + ", 计算周期天数需大于去掉的最高天数与去掉的最低天数之和", false, "示例管理系统");
								}
								else
								{
									// Every selected warehouse id goes with the row, so the update
									// applies to each selected warehouse.
									ArrayList warehouseList = new ArrayList((int[])this.Q("[qp='warehouse_id']").Value);
									rowValues.Add("warehouse_list", warehouseList);
									rowValues.Add("spec_id", specId);
									DB.Call("wms.StockSpec.updateAllAlarmStock", new object[]
									{
										rowValues
									});
									// Clearing changed and edit stops a later save from sending
									// this row again.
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
					// changed is true when at least one row passed and was sent.
					if (changed)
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
			if (this.mode != 1)
			{
				e.Q("#mnu_create_return").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
				e.Q("#mnu_update_stock_spec_alarm").SetState(ElementState.STATE_NONE, ElementState.STATE_DISABLED, true);
			}
		}

		[Htmlayout.Command("#mnu_update_stock_spec_alarm")]
		private void OnClickBatchChangeAlarm()
		{
			int[] warehouseIds = (int[])this.Q("[qp=warehouse_id]").Value;
			if (warehouseIds == null || warehouseIds.Length > 1)
			{
				this.Alert("请选择单一仓库(批量修改警戒库存仅允许修改单一仓库)", false, "示例管理系统");
			}
			else
			{
				StockAlarmParams stockAlarmParams = new StockAlarmParams();
				List<int> alarmIds = new List<int>();
				this.Q("#purchase_auto_spec_list").ForEach(delegate (Element element)
				{
					alarmIds.Add(element.GetData<int>("alarm_id", 0).ToInteger());
					stockAlarmParams.specIds.Add(element.GetData<int>("spec_id", 0).ToInteger());
					stockAlarmParams.warehouseIds.Add(warehouseIds[0]);
				}, "tr:not(.header):checked");
				if (alarmIds.Count == 0)
				{
					this.Alert("请选择要批量修改的记录", false, "示例管理系统");
				}
				else
				{
					stockAlarmParams.recIds = alarmIds;
					if (this.DoModal<SpecAlarmBatchChgWindow, StockAlarmParams>(null, stockAlarmParams, null) == IDOK)
					{
						this.Q("#purchase_auto_spec_list").DbRefresh();
					}
				}
			}
		}

		[Htmlayout.Command("#mnu_create_return")]
		private void OnClickCreateReturn()
		{
			// rows[0] assumes at least one row is checked. All checked rows must share the first
			// row's provider.
			List<Dictionary<string, object>> rows = this.Q("#purchase_auto_spec_list").Fields("tr:checked:not([hidden])", "rec_id", new string[]
			{
				"provider_id",
				"spec_id",
				"stock_num"
			});
			// The first row's provider is the reference every other checked row is compared with.
			int providerId = rows[0]["provider_id"].ToInteger();
			foreach (Dictionary<string, object> row in rows)
			{
				if (providerId != row["provider_id"].ToInteger())
				{
					this.Alert("请选择同一供应商", false, "示例管理系统");
					return;
				}
			}
			// Reads #warehouse_id directly, where the other actions use the [qp=warehouse_id]
			// input.
			int[] warehouseIds = (int[])this.Q("#warehouse_id").GetValue();
			if (warehouseIds.Length > 1)
			{
				this.Alert("请选择同一仓库", false, "示例管理系统");
			}
			else
			{
				int warehouseID = warehouseIds[0];
				Dictionary<int, decimal> specStockNums = new Dictionary<int, decimal>();
				foreach (Dictionary<string, object> row in rows)
				{
					// Keyed by spec_id, so a repeated spec keeps the last row's stock_num; a
					// missing stock_num becomes 0.
					specStockNums[row["spec_id"].ToInteger()] = row["stock_num"].ToDecimal(new decimal(0));
				}
				PurchaseOrderReturnParam parm = new PurchaseOrderReturnParam
				{
					warehouseID = warehouseID,
					providerID = providerId,
					specInfo = specStockNums
				};
				this.DoModal<PurchaseReturnNewWindow, PurchaseOrderReturnParam>(null, parm, null);
			}
		}

		/// <summary>
		/// Fills matching [qp] inputs from the given map, adds the current mode if none is given,
		/// and searches; a null map does nothing.
		/// </summary>
		public override void webExcMethod(Dictionary<string, object> param)
		{
			if (param != null)
			{
				foreach (KeyValuePair<string, object> current in param)
				{
					Element input = this.Q(string.Format("[qp={0}]", current.Key));
					if (input != null)
					{
						input.SetValue(current.Value, true);
					}
				}
				if (!param.ContainsKey("group_by_type"))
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
			List<Dictionary<string, object>> rows = this.Q("#purchase_auto_spec_list").Fields("tr:checked:not([hidden])", "spec_id", new string[0]);
			if (rows.Count == 0)
			{
				this.Alert("请选择要转化的货品", false, "示例管理系统");
			}
			else
			{
				// The cap comes from config, default 200, but drops to 50 when
				// FxUtils.isCanSetLeftOverGoods is false: 120 rows pass in the first case and are
				// rejected in the second.
				int maxCount = DB.Cfg.Get("gx_set_left_over_goods_max_count", 200);
				if (!FxUtils.isCanSetLeftOverGoods())
				{
					maxCount = 50;
				}
				if (rows.Count > maxCount)
				{
					this.Alert("一次最多操作" + maxCount + "个货品", false, "示例管理系统");
				}
				else
				{
					List<int> specIdList = new List<int>();
					rows.ForEach(delegate (Dictionary<string, object> e)
					{
						specIdList.Add(e["spec_id"].ToInteger());
					});
					// Both branches pass the same parameters and differ only in which dialog
					// opens.
					if (FxUtils.isCanSetLeftOverGoods())
					{
						FxSetLeftOverGoodsParams fxSetLeftOverGoodsParams = new FxSetLeftOverGoodsParams();
						fxSetLeftOverGoodsParams.TransformFx = true;
						fxSetLeftOverGoodsParams.SpecIdList = specIdList;
						this.DoModal<LeftOverGoodsSetWindow, FxSetLeftOverGoodsParams>(null, fxSetLeftOverGoodsParams, null);
					}
					else
					{
						FxSetLeftOverGoodsParams fxSetLeftOverGoodsParams = new FxSetLeftOverGoodsParams();
						fxSetLeftOverGoodsParams.TransformFx = true;
						fxSetLeftOverGoodsParams.SpecIdList = specIdList;
						this.DoModal<FxInfoAndLeftOverGoodsSetWindow, FxSetLeftOverGoodsParams>(null, fxSetLeftOverGoodsParams, null);
					}
				}
			}
		}

		[Htmlayout.Command("#mnu_unmarketable_flag_set")]
		private void OnSetUnmarketableFlag()
		{
			List<Element> rows = this.Q("#purchase_auto_spec_list").A("tr:checked:not([hidden])");
			if (rows.Count == 0)
			{
				this.Alert("请选择标记的货品", false, "示例管理系统");
			}
			else
			{
				// True only when several warehouses were searched and the user declines.
				bool cancelled = this.lastWarehouseIds != null && this.lastWarehouseIds.IndexOf(",") > 0 && !this.Confirm("当前选择多仓货品，将同时标记所有选中仓库中存在记录的信息，是否继续？", "示例管理系统");
				if (!cancelled)
				{
					List<int> specIdList = new List<int>();
					rows.ForEach(delegate (Element e)
					{
						specIdList.Add(e.GetData<int>("spec_id", 0).ToInteger());
					});
					// Returns text naming the goods that fail the sales check, or null when all
					// pass.
					string unfitGoods = (string)DB.Call("purchase.PurchaseAlarm.checkUnmarketableFlagSalesNum", new object[]
					{
						specIdList,
						this.lastWarehouseIds
					});
					bool cancelledForSales = unfitGoods != null && !this.Confirm(unfitGoods + " 销量不符合标记标准，是否继续？", "示例管理系统");
					if (!cancelledForSales)
					{
						DB.Call("purchase.PurchaseAlarm.batchSetUnmarketableFlag", new object[]
						{
							specIdList,
							this.lastWarehouseIds,
							2
						});
						// Updates the rows in place instead of re-querying, so the shown flag
						// matches what was sent.
						rows.ForEach(delegate (Element e)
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
			List<Element> rows = this.Q("#purchase_auto_spec_list").A("tr:checked:not([hidden])");
			if (rows.Count == 0)
			{
				this.Alert("请选择取消标记的货品", false, "示例管理系统");
			}
			else
			{
				if (this.ConfirmTwoBtn("是否取消当前选中货品的高优先级滞销货品标记？", "示例管理系统", "是(取消标记)", "取消"))
				{
					bool cancelled = this.lastWarehouseIds != null && this.lastWarehouseIds.IndexOf(",") > 0 && !this.Confirm("当前选择多仓货品，将同时取消所有选中仓库中存在记录的标记，是否继续？", "示例管理系统");
					if (!cancelled)
					{
						List<int> specIdList = new List<int>();
						rows.ForEach(delegate (Element e)
						{
							specIdList.Add(e.GetData<int>("spec_id", 0).ToInteger());
						});
						DB.Call("purchase.PurchaseAlarm.batchSetUnmarketableFlag", new object[]
						{
							specIdList,
							this.lastWarehouseIds,
							0
						});
						rows.ForEach(delegate (Element e)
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
