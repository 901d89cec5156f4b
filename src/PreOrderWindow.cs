/*
 * Drives a trade list window for pre-orders and its pending-handling subclass. On load, each
 * detail list is attached to a server API. A search builds query parameters from the filter bar,
 * or from trade numbers passed in args, and page-binds #trade_list through
 * sales.TradePreorder.query. The checked row feeds RefreshTradeInfo, which copies it into the
 * middle panel, while OnBindTabImpl loads one detail tab for one trade id. Batch actions gather
 * the checked trade ids through BatchProcess or BatchProcessWithForce and send them, with
 * tradeStatusToHandle, to sales.TradePreorder server methods.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using fastJSON;
using Htmlayout;
using LorreZo;
using LorreZo.Model;
using LorreZo.Service;
using CommonUtil;

namespace LorreZo.Control
{
	/// <summary>
	/// Base window for pre-order trade lists. Every query and move call below passes
	/// tradeStatusToHandle, so a subclass sets it before loading, as PreOrderHandingWindow does
	/// with 25.
	/// </summary>
	internal class PreOrderWindow : TradeEditableWindow
	{
		protected override void OnLoad()
		{
			base.OnLoad();
			this.notCheck = true;
			this.bTradeEdit = true;
			// Start-time auto-fill defaults to off, with 3 days as the default day count, when the
			// settings are absent.
			autoFillStartTime = DB.Cfg.Get("preorder_auto_fill_start_time", false);
			autoFillStartTimeDay = DB.Cfg.Get("preorder_auto_fill_start_time_day", 3);
			// Attaches each detail list selector to the server API that fills it; the goods and
			// stock lists take their API names from the orderAdapterApi and stockListApi fields
			// rather than fixed strings.
			this.BindAttach(new Dictionary<string, string>
			{
				{
					"#goods_list",
					this.orderAdapterApi
				},
				{
					"#note_list",
					"setting.CommonNote.queryByOrder"
				},
				{
					"#log_list",
					"sales.TradeQuery.getLog"
				},
				{
					"#apitrade_list",
					"sales.RawTrade.getByTradeId"
				},
				{
					"#discount_list",
					"sales.RawTrade.getDiscountByTradeId"
				},
				{
					"#stock_list",
					this.stockListApi
				},
				{
					"#refund_list",
					"aftersales.refund.Refund.getByTradeId"
				},
				{
					"#spec_lack_list",
					"sales.TradePreorder.getLackSpecAdapter"
				},
				{
					"#remark_history",
					"sales.RawTrade.getRemarkHistoryByTradeId"
				},
				{
					"#fx_provider_list",
					"sales.TradeQuery.queryProviderList"
				},
				{
					"#fx_detail_list",
					"sales.RawTrade.getRawTradeOrderExtend"
				}
			});
			RefreshInvalidGoodsNum();
			RefreshDelayToTimeTaskNum();
		}
		/// <summary>
		/// Search handler, also run at the end of PreOrderHandingWindow.OnLoad. Args passed to the
		/// window override the filter bar: a single trade_no becomes the only query parameter, and
		/// a trade_no_list switches to import_no_type 3 with the comma-separated numbers sent as a
		/// separate list, so "T1,T2" becomes ["T1","T2"]. When both keys are present, trade_no
		/// wins.
		/// </summary>
		[Click("#btn_search")]
		protected void OnClickSearch()
		{
			Dictionary<string, object> queryParams = getTradeQueryParams();
			string typeName = base.GetType().Name;
			// Start-time auto-fill applies only when the runtime type name is one of these two
			// window classes; any other subclass searches with the filter bar as it stands.
			if (typeName.Equals("PreOrderHandingWindow") || typeName.Equals("PreOrderQueueWindow"))
			{
				autoFillQueryStartTime(queryParams);
			}
			string[] tradeNoList = null;
			Dictionary<string, object> args = base.args;
			if (args != null)
			{
				if (args.ContainsKey("trade_no"))
				{
					queryParams = new Dictionary<string, object>();
					queryParams.Add("trade_no", args.GetValue("trade_no", string.Empty));
				}
				else
				{
					if (args.ContainsKey("trade_no_list"))
					{
						queryParams = new Dictionary<string, object>();
						queryParams.Add("import_no_type", 3);
						tradeNoList = ((string)args.GetValue("trade_no_list", string.Empty)).Split(new char[]
						{
							'\u002c'
						});
					}
				}
			}
			// Binding replaces the page, so RefreshTradeInfo(null) then reloads the middle panel
			// from whichever row is checked, or clears it when none is.
			this.BindTradeQuery(queryParams, tradeNoList);
			this.RefreshTradeInfo(null);
		}
		/// <summary>
		/// Mirrors the trade label selector into #temp_trade_label: "1" when the option with value
		/// -1 exists and is checked, otherwise "0".
		/// </summary>
		[SelectChanged("[qp=trade_label]")]
		private void changeTradeLable(Element e)
		{
			Element element = this.Q("[qp='trade_label'] option[value='-1']");
			if (element != null && element.GetState(ElementState.STATE_CHECKED))
			{
				this.Q("#temp_trade_label").SetValue("1", true);
				return;
			}
			this.Q("#temp_trade_label").SetValue("0", true);
		}
		/// <summary>
		/// Moves the checked trades to check with splitType 0, and extract true, which reaches the
		/// server as false. The dialog offers three extra buttons: force, split by goods and split
		/// by quantity. BatchProcessWithForce handles them.
		/// </summary>
		[Command("#mnu_to_check")]
		[Click("#btn_to_check")]
		private void OnTradeToCheck()
		{
			List<ButtonParams> extraButtons = new List<ButtonParams>();
			extraButtons.Add(new ButtonParams
			{
				ButtonName = "btn_force",
				ButtonTitle = "强制转审核"
			});
			extraButtons.Add(new ButtonParams
			{
				ButtonName = "btn_split_goods",
				ButtonTitle = "按货品拆分转审核"
			});
			extraButtons.Add(new ButtonParams
			{
				ButtonName = "btn_split_num",
				ButtonTitle = "按数量拆分转审核"
			});
			base.BatchProcessWithForce<string>(delegate(List<int> tradeIds, string forcePwd)
			{
				return this.moveToCheck(tradeIds, forcePwd, 0, true);
			}, new Func<Window, string>(this.GetForceCheckPwd), string.Empty, "转审核失败", false, null, extraButtons, true, true);
		}
		/// <summary>
		/// Splits by goods and moves the trades to check, using splitType 1. splitNeedExtract
		/// returning -1 aborts, 1 sets extract to true and any other value sets it to false;
		/// moveToCheck later sends the negation, so a choice of 1 reaches the server as false.
		/// </summary>
		[Command("#mnu_splitbygoods_tocheck")]
		[MouseClick("#btn_splitbygoods_tocheck")]
		private void OnTradeSplitByGoodsToCheck()
		{
			int extractChoice = base.splitNeedExtract(4);
			if (extractChoice == -1)
			{
				return;
			}
			bool extract = (extractChoice == 1) ? true : false;
			base.BatchProcessWithForce<string>(delegate(List<int> tradeIds, string forcePwd)
			{
				return this.moveToCheck(tradeIds, forcePwd, 1, extract);
			}, new Func<Window, string>(this.GetForceCheckPwd), null, "转审核(按货品库存不足拆分)失败", true, "强制转审核", null, true, true);
		}
		/// <summary>
		/// Same flow as the goods split, with splitType 2 for the quantity split.
		/// </summary>
		[Command("#mnu_splitbynum_tocheck")]
		[MouseClick("#btn_splitbynum_tocheck")]
		private void OnTradeSplitByNumToCheck()
		{
			int extractChoice = base.splitNeedExtract(5);
			if (extractChoice == -1)
			{
				return;
			}
			bool extract = (extractChoice == 1) ? true : false;
			base.BatchProcessWithForce<string>(delegate(List<int> tradeIds, string forcePwd)
			{
				return this.moveToCheck(tradeIds, forcePwd, 2, extract);
			}, new Func<Window, string>(this.GetForceCheckPwd), null, "转审核(按数量库存不足拆分)失败", true, "强制转审核", null, true, true);
		}
		/// <summary>
		/// Asks for the force password in a masked input and stops unless the dialog returns IDOK.
		/// The delegate captures the typed value and sends it as the force password for every batch
		/// of trade ids, with splitType 0.
		/// </summary>
		[Click("#btn_force_check")]
		private void OnClickTradeForceCheck()
		{
			TextInput textInput = new TextInput
			{
				Title = "请输入强制审核的密码:",
				Password = true
			};
			if (DoModal<TextInputWindow, InputField[]>(null, new InputField[]
			{
				textInput
			}, null) != IDOK)
			{
				return;
			}
			string forceCheckPwd = textInput.Value;
			this.BatchProcess(delegate(List<int> tradeIds)
			{
				return this.moveToCheck(tradeIds, forceCheckPwd, 0, true);
			}, string.Empty, "预订单审核失败", false, true, true, false);
		}
		/// <summary>
		/// Enables menu items by checked row count: modify and split need exactly one row, and
		/// merge needs two or more. With 2 checked, modify and split are disabled and merge is
		/// enabled; with 0, all three are disabled.
		/// </summary>
		[UpdatePopupUI("#trade_menu")]
		private void OnInitPopupMenu(Element e)
		{
			int count = this.Q("#trade_list").SelectMultipleCheck();
			e.ForEach(delegate(Element el)
			{
				el.ChangeState(count != 1, ElementState.STATE_DISABLED, true);
			}, "#mnu_modify,#mnu_split");
			e.Q("#mnu_merge").ChangeState(count < 2, ElementState.STATE_DISABLED, true);
		}
		/// <summary>
		/// Shared by the to-check handlers. It shows a loading state sized to the batch and runs
		/// the server call inside DB.Protect, using the configured delay (300000 by default). It
		/// returns the server's result list to the batch helper. The caller picks splitType as 0, 1
		/// or 2.
		/// </summary>
		protected IList moveToCheck(List<int> tradeIds, string forcePwd, int splitType, bool extract)
		{
			this.onLoading(tradeIds.Count);
			bool ignoreQueryTime = DB.Cfg.Get("sales_presell_auto_reserve_ignore_query_time", false);
			IList result;
			using (DB.Protect(true, DB.Cfg.Get("message_pump_delay_exec_time", 300000)))
			{
				try
				{
					// The last argument is the negation of extract. ignoreQueryTime is read from
					// configuration on every call and defaults to false.
					result = (IList)DB.Call("sales.TradePreorder.moveToCheck", new object[]
					{
						this.tradeStatusToHandle,
						tradeIds,
						forcePwd,
						splitType,
						ignoreQueryTime,
						!extract
					});
				}
				finally
				{
					// Sits in finally so the loading state is removed even when the server call
					// throws; the exception still propagates to the batch helper.
					this.unLoading();
				}
			}
			return result;
		}
		/// <summary>
		/// Refreshes changed rows after a batch. Up to 50 ids are rebound row by row through
		/// batchQuery; above that, the whole id set goes to one DbBindIds call, so 50 ids take the
		/// first path and 51 the second. On an empty list, the large path returns early and skips
		/// RefreshTradeInfo.
		/// </summary>
		protected override void RefreshSelectedTrades(string tradeListSelector, List<int> ids)
		{
			if (ids.Count <= 50)
			{
				this.RebindSelected(tradeListSelector, "sales.TradeQuery.batchQuery", "trade_id", ids, "sales.TradePreorder.query", true);
			}
			else
			{
				Element element = this.Q(tradeListSelector);
				if (element.AllRowsId().Count == 0)
				{
					return;
				}
				element.DbBindIds("sales.TradePreorder.batchQuery", new object[]
				{
					ids
				});
			}
			this.RefreshTradeInfo(null);
		}
		/// <summary>
		/// Fetches one trade again and rebinds the row whose rec_id equals tradeId, then reloads
		/// the middle panel.
		/// </summary>
		protected override void RefreshTrade(int tradeId)
		{
			Row row = DB.Row("sales.TradeQuery.get", new object[]
			{
				tradeId
			});
			Element e = this.Q(string.Format("#trade_list > tr[rec_id={0}]", tradeId));
			e.Bind(row, "trade_id", "sales.TradePreorder.query", (string[])null);
			this.RefreshTradeInfo(null);
		}
		/// <summary>
		/// The second argument carries the trade numbers from a trade_no_list search, or null for a
		/// normal search.
		/// </summary>
		protected override void BindTradeQuery(Dictionary<string, object> qps, string[] tidOrLogisticsList)
		{
			this.Q("#trade_list").DbPageBind("sales.TradePreorder.query", new object[]
			{
				this.tradeStatusToHandle,
				qps,
				tidOrLogisticsList
			});
		}
		/// <summary>
		/// Fills the middle panel from a row, defaulting to the checked row. With no row, every
		/// widget field is reset to 0, every edit field and remark box is set to empty, and null is
		/// returned. Otherwise tradeId and versionId are taken from the row and the row is
		/// returned.
		/// </summary>
		protected override Element RefreshTradeInfo(Element tr = null)
		{
			if (tr == null)
			{
				tr = this.Q("#trade_list > tr:checked");
			}
			if (tr == null)
			{
				Element element = this.Q("#mid_bar");
				element.ForEach(delegate(Element e)
				{
					e.SetValue(0, true);
				}, ":root>div>widget[field]");
				element.ForEach(delegate(Element e)
				{
					e.SetValue(string.Empty, true);
				}, ":root>div>edit[field]");
				this.Q("#note_count").SetValue(string.Empty, true);
				this.Q("#buyer_message").SetValue(string.Empty, true);
				this.Q("#cs_remark").SetValue(string.Empty, true);
				this.Q("#print_remark").SetValue(string.Empty, true);
				// #invoice_content is looked up before use because the view may not contain it.
				if (this.Q("#invoice_content") != null)
				{
					this.Q("#invoice_content").SetValue(string.Empty, true);
				}
				this.Q("#trade_flag").SetValue(0, true);
				return null;
			}
			this.tradeId = tr.RecId();
			this.versionId = tr.GetData("version_id", 0);
			// Only fields marked neither not_update nor not_insert are read. The remark keys
			// indexed below must be among them, because the Dictionary indexer throws on a missing
			// key.
			Dictionary<string, object> inputs = tr.Inputs("[field]:not([not_update]):not([not_insert])");
			this.OnLoadMidInfo(inputs);
			this.Q("#buyer_message").SetValue(inputs["buyer_message"], true);
			this.Q("#cs_remark").SetValue(inputs["cs_remark"], true);
			this.Q("#print_remark").SetValue(inputs["print_remark"], true);
			if (this.Q("#invoice_content") != null)
			{
				this.Q("#invoice_content").SetValue(inputs["invoice_content"], true);
			}
			this.Q("#trade_logistics").SetValue(tr.GetData("logistics_id", 0), true);
			this.Q("#trade_salesman").SetValue(tr.GetData("salesman_id", 0), true);
			// A note count of 0 leaves the badge empty; 3 shows "3".
			int noteCount = tr.GetData("note_count", 0).ToInteger();
			this.Q("#note_count").SetValue((noteCount > 0) ? noteCount.ToString() : string.Empty, true);
			int flagId = tr.GetData("flag_id", 0);
			this.Q("#trade_flag").SetValue(flagId, true);
			return tr;
		}
		/// <summary>
		/// Loads one detail tab by name for the given trade. Most names bind a list to a server
		/// call with tradeId as the only argument, and note_list passes 1 before it. Unlisted names
		/// and null do nothing, and warehouseId is not read here.
		/// </summary>
		protected override void OnBindTabImpl(string name, Element el, int tradeId, int warehouseId)
		{
			if (name != null)
			{
				if (!(name == "goods_list"))
				{
					if (!(name == "trade_detail"))
					{
						if (!(name == "apitrade_list"))
						{
							if (!(name == "discount_list"))
							{
								if (!(name == "spec_lack_list"))
								{
									if (!(name == "stock_list"))
									{
										if (!(name == "reserve_list"))
										{
											if (!(name == "refund_list"))
											{
												if (!(name == "remark_history"))
												{
													if (!(name == "note_list"))
													{
														if (!(name == "trade_log"))
														{
															if (!(name == "unmerge_list"))
															{
																if (!(name == "fx_provider"))
																{
																	if (!(name == "fx_detail"))
																	{
																		if (name == "virtual_trade_list")
																		{
																			el.Q("#virtual_trade_list").DbBind("setting.strategy.VirtualWarehouse.queryVirTradeByTradeId", new object[]
																			{
																				tradeId
																			});
																		}
																	}
																	else
																	{
																		el.Q("#fx_detail_list").DbBind("sales.RawTrade.getRawTradeOrderExtend", new object[]
																		{
																			tradeId
																		});
																	}
																}
																else
																{
																	el.Q("#fx_provider_list").DbBind("sales.TradeQuery.queryProviderList", new object[]
																	{
																		tradeId
																	});
																}
															}
															else
															{
																el.Q("#unmerge_list").DbBind("sales.TradeQuery.queryUnmerge", new object[]
																{
																	tradeId
																});
															}
														}
														else
														{
															el.Q("#log_list").DbBind("sales.TradeQuery.getLog", new object[]
															{
																tradeId
															});
														}
													}
													else
													{
														el.Q("#note_list").DbBind("setting.CommonNote.queryByOrder", new object[]
														{
															1,
															tradeId
														});
													}
												}
												else
												{
													el.Q("#remark_history").DbBind("sales.RawTrade.getRemarkHistoryByTradeId", new object[]
													{
														tradeId
													});
												}
											}
											else
											{
												el.Q("#refund_list").DbBind("aftersales.refund.Refund.getByTradeId", new object[]
												{
													tradeId
												});
											}
										}
										else
										{
											el.Q("#reserve_list").DbBind("sales.TradeQuery.getAvailableReserve", new object[]
											{
												tradeId
											});
										}
									}
									else
									{
										el.Q("#stock_list").DbBind(this.stockListApi, new object[]
										{
											tradeId
										});
									}
								}
								else
								{
									el.Q("#spec_lack_list").DbBind("sales.TradePreorder.getLackSpecAdapter", new object[]
									{
										tradeId
									});
								}
							}
							else
							{
								el.Q("#discount_list").DbBind("sales.RawTrade.getDiscountByTradeId", new object[]
								{
									tradeId
								});
							}
						}
						else
						{
							el.Q("#apitrade_list").DbBind("sales.RawTrade.getByTradeId", new object[]
							{
								tradeId
							});
						}
					}
					else
					{
						// The trade_detail tab reads from the list row already on screen instead
						// of the server, and stops when that row is not present.
						Element element = this.Q(string.Format("#trade_list > tr[rec_id={0}]", tradeId));
						if (element == null)
						{
							return;
						}
						Dictionary<string, object> inputs = element.Inputs("[field]:not([not_update]):not([not_insert])");
						el.Bind(inputs, null, null, (string[])null);
						el.SetData("trade_id", tradeId, true);
						this.UpdatePhoneFuzzy();
					}
				}
				else
				{
					// The goods_list tab passes showTradeOrderBySuite to the server. When that
					// flag is set, rows with suite_id above 0 show "--" in place of their
					// quantity.
					el.Q("#goods_list").DbBind(this.orderAdapterApi, new object[]
					{
						tradeId,
						this.showTradeOrderBySuite
					});
					if (this.showTradeOrderBySuite)
					{
						this.ForEach(delegate(Element element)
						{
							if (element.GetData("suite_id", 0) > 0)
							{
								element.Field("num").SetValue("--", true);
							}
						}, "#goods_list:not(.header)>tr");
					}
				}
			}
		}
	}
	/// <summary>
	/// Handing subclass bound to its own view. It fixes the status to 25, hides elements according
	/// to configuration, attaches the reserve and unmerge lists, and runs an initial search.
	/// </summary>
	[WindowAttribute(View = "sales/preorder/preorder_handing.html", Title = "待处理", Style = (Style.WS_CHILD | Style.WS_VISIBLE | Style.WS_MAXIMIZEBOX), Width = 1024, Height = 768)]
	internal class PreOrderHandingWindow : PreOrderWindow
	{
		protected override void OnLoad()
		{
			// Set before base.OnLoad, so the status is in place for everything that follows,
			// including the initial search.
			this.tradeStatusToHandle = 25;
			base.OnLoad();
			InitRemarkMask();
			// #fenxiao_raw_no is hidden while sys_open_fenxiao_module is 0, which is also its
			// default.
			if (DB.Cfg.Get("sys_open_fenxiao_module", 0) == 0)
			{
				this.Q("#fenxiao_raw_no").SetStyleAttr("display", "none", true);
			}
			if (DB.Cfg.Get("sales_presell_mode", false))
			{
				this.Q("#btn_unsell_to_check").SetStyleAttr("display", "none", true);
			}
			this.Q("#reserve_list").Xcall("attach", new object[]
			{
				"sales.TradeQuery.getAvailableReserve"
			});
			this.Q("#unmerge_list").Xcall("attach", new object[]
			{
				"sales.TradeQuery.queryUnmerge"
			});

			// When the window is opened with a type argument, the warehouse filter is preset from
			// args. An empty or null warehouse_id becomes a comma list of every warehouse from
			// setting.Warehouse.mine: ids 1, 2 and 3 give "1,2,3,", trimmed to "1,2,3". With no
			// warehouses the value stays empty, which is why the trim is guarded.
			if (this.args != null && this.args.ContainsKey("type"))
			{
				string warehouseIds = (string)this.args["warehouse_id"];
				this.Q("[qp=warehouse_id]").FillDelay(new object[0]);
				this.Q("[qp=warehouse_id]").RemoveAttr("auto_bind", true);
				if (warehouseIds == null || warehouseIds == string.Empty)
				{
					warehouseIds = string.Empty;
					RowSet rowSet = DB.Rows("setting.Warehouse.mine", new object[0]);
					for (int i = 0; i < rowSet.Count; i++)
					{
						warehouseIds = warehouseIds + rowSet[i]["warehouse_id"] + ",";
					}
					if (rowSet.Count != 0)
					{
						warehouseIds = warehouseIds.Substring(0, warehouseIds.Length - 1);
					}
				}
				this.Q("[qp=warehouse_id]").SetValue(warehouseIds, true);
			}
			this.OnClickSearch();
		}
		/// <summary>
		/// Sets giftRightType to 3 before delegating to the shared modify, for double-click, menu
		/// and button alike.
		/// </summary>
		[DblClickTR("#trade_list>tr")]
		[Command("#mnu_modify")]
		[Click("#btn_modify,#mnu_modify")]
		public void OnNewModifyTrade(Element e)
		{
			base.giftRightType = 3;
			this.OnModifyTrade(e);
		}
		/// <summary>
		/// Sends the checked trades to presellCheck through PresellCheck, with a force-password
		/// prompt available.
		/// </summary>
		[Command("#mnu_next_step")]
		[Click("#btn_next_step")]
		private void OnTradeToNextStep()
		{
			base.BatchProcessWithForce<string>(delegate(List<int> tradeIds, string forcePwd)
			{
				return this.PresellCheck(tradeIds, forcePwd);
			}, new Func<Window, string>(this.GetForceCheckPwd), string.Empty, "预订单审核失败", false, "强制审核", null, true, true);
		}
		/// <summary>
		/// Asks for an activation time and stops unless the dialog returns IDOK. The chosen value
		/// is captured once and reused for every batch.
		/// </summary>
		[MouseClick("#btn_activate_to_time")]
		[Command("#mnu_activate_to_time")]
		private void OnTradeToActivateToTime()
		{
			DateTimeInput dateTimeInput = new DateTimeInput
			{
				Title = "请输入定时激活时间:"
			};
			if (DoModal<TextInputWindow, InputField[]>(null, new InputField[]
			{
				dateTimeInput
			}, null) != IDOK)
			{
				return;
			}
			string activateTime = dateTimeInput.Value;
			base.BatchProcessWithForce<string>(delegate(List<int> tradeIds, string forcePwd)
			{
				return this.toActivateToTime(tradeIds, activateTime, forcePwd);
			}, new Func<Window, string>(this.GetForceCheckPwd), string.Empty, "预订单审核失败", false, "强制审核", null, true, true);
		}
		/// <summary>
		/// Confirms first, then moves the checked trades into the retry logistics queue.
		/// </summary>
		[Command("#mnu_turnto_retry_logistics_queue")]
		private void OnTurntoRetryLogisticsQueue()
		{
			this.BatchProcess(delegate(List<int> tradeIds)
			{
				return this.TurntoRetryLogisticsQueue(tradeIds);
			}, "确定将订单转入自动重选物流队列吗?", "自动转入重选物流队列失败原因", true, true, true, false);
		}
		/// <summary>
		/// Same flow as timed activation, but captures a decimal number of days from the dialog.
		/// </summary>
		[Click("#btn_activate_delay_days")]
		[Command("#mnu_activate_delay_days")]
		private void OnTradeToActivateDelayDays()
		{
			DecimalInput decimalInput = new DecimalInput
			{
				Title = "请输入延时激活天数:"
			};
			if (DoModal<TextInputWindow, InputField[]>(null, new InputField[]
			{
				decimalInput
			}, null) != IDOK)
			{
				return;
			}
			decimal days = decimalInput.Value;
			base.BatchProcessWithForce<string>(delegate(List<int> tradeIds, string forcePwd)
			{
				return this.toActivateDelayDays(tradeIds, days, forcePwd);
			}, new Func<Window, string>(this.GetForceCheckPwd), string.Empty, "预订单审核失败", false, "强制审核", null, true, true);
		}
		/// <summary>
		/// Rebuilds the warehouse logistics submenu from the trade list each time the menu opens.
		/// </summary>
		[UpdatePopupUI("#mnu_chg_warehouse_logistics")]
		private void OnInitLogisticsMnu(Element e)
		{
			TradeUtils.AppendWarehouseBindLogisticsList(this.Q("#trade_list"), this.Q("#mnu_warehouse_logistics_list"));
		}
		/// <summary>
		/// After confirmation, one server call covers all handing trades. The call's return value
		/// is not read, and the alert appears as soon as DB.Call returns.
		/// </summary>
		[Click("#btn_all_to_check")]
		private void OnClickAllToCheck()
		{
			if (!Confirm("确认将全部到达计划发货时间的待处理订单转到待审核状态？", "示例ERP旗舰版"))
			{
				return;
			}
			DB.Call("sales.TradePreorder.allHandingTradeToCheck", new object[0]);
			Alert("开始执行一键转审核", false, "示例ERP旗舰版");
		}
		/// <summary>
		/// Same as the all-trades action, but sends the current filter bar parameters to limit the
		/// trades.
		/// </summary>
		[MouseClick("#btn_query_to_check")]
		private void OnClickQueryToCheck()
		{
			if (!Confirm("确认将满足筛选条件且到达计划发货时间的待处理订单转到待审核状态？", "示例ERP旗舰版"))
			{
				return;
			}
			DB.Call("sales.TradePreorder.queryHandingTradeToCheck", new object[]
			{
				this.getTradeQueryParams()
			});
			Alert("开始执行一键筛选转审核", false, "示例ERP旗舰版");
		}
		/// <summary>
		/// Follows the same loading and DB.Protect pattern as moveToCheck, with the status passed
		/// last.
		/// </summary>
		protected IList PresellCheck(List<int> tradeIds, string forcePwd)
		{
			this.onLoading(tradeIds.Count);
			IList result;
			using (DB.Protect(true, DB.Cfg.Get("message_pump_delay_exec_time", 300000)))
			{
				try
				{
					result = (IList)DB.Call("sales.TradePreorder.presellCheck", new object[]
					{
						tradeIds,
						forcePwd,
						this.tradeStatusToHandle
					});
				}
				finally
				{
					this.unLoading();
				}
			}
			return result;
		}
		/// <summary>
		/// Unlike PresellCheck, this method and toActivateDelayDays call the server directly,
		/// without a loading state or DB.Protect.
		/// </summary>
		protected IList toActivateToTime(List<int> tradeIds, string activateTime, string forcePwd)
		{
			return (IList)DB.Call("sales.TradePreorder.toActivateToTime", new object[]
			{
				tradeIds,
				activateTime,
				forcePwd,
				this.tradeStatusToHandle
			});
		}
		protected IList toActivateDelayDays(List<int> tradeIds, decimal days, string forcePwd)
		{
			return (IList)DB.Call("sales.TradePreorder.toActivateDelayDays", new object[]
			{
				tradeIds,
				days,
				forcePwd,
				this.tradeStatusToHandle
			});
		}
		/// <summary>
		/// Entry point for an external caller. fillParams completes the given parameters, which
		/// then serve directly as the query, without the args handling of OnClickSearch.
		/// </summary>
		public override void webExcMethod(Dictionary<string, object> param = null)
		{
			fillParams(param);
			BindTradeQuery(param, null);
		}
	}
}
