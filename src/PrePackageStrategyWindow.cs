/*
 * Two pre-packaging dialogs share this file. The first creates or edits a strategy. With a nonzero
 * record id it loads the stored strategy into the form and locks the warehouse and zone; otherwise
 * it only prepares the zone list for the chosen warehouse. The user then adds or removes storage
 * positions and goods rows, and saving validates the form and sends the header, picking groups,
 * changed goods rows and all position ids in one server call. The second dialog searches goods
 * awaiting replenishment and passes the checked rows, with supply quantities and positions, to a
 * replenishment editor.
 */
using Htmlayout;
using CommonUtil;
using LorreZo.Model;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using WebSocketSharp;

namespace LorreZo.Control
{
    [Window(View = "stock/stock_sales/pre_package_add_strategy.html",
     Title = "预打包策略编辑窗口",
     Width = 1200, Height = 700)]
    internal class PrePackageAddStrategyWindow : BaseWindow<int>
    {
        /// <summary>
        /// Current warehouse id, read by OnClickAddGoods and AddSpecsToSpecList; loadZone refreshes
        /// it, and so does loading an existing strategy.
        /// </summary>
        private int warehouseId;

        public PrePackageAddStrategyWindow()
            : base()
        {
        }

        /// <summary>
        /// 函数调用入口，当页面加载时调用
        /// </summary>
        protected override void OnLoad()
        {
            // A nonzero args is the id of the strategy being edited; zero means a new strategy, so
            // only the zone list is prepared.
            if (args != 0)
            {
                initEditPanel(args);
            }
            else
            {
                loadZone();
            }
        }

        /// <summary>
        /// Fills every form section from one server call for the strategy. Goods rows are rebuilt
        /// from the template with rec_id 0 and flagged new and changed, so the changed-row selector
        /// used on save picks up every loaded row, not only the ones the user edits.
        /// </summary>
        private void initEditPanel(int recId)
        {
            IDictionary<string, object> strategyInfo = null;

            try
            {
                strategyInfo = ((IDictionary<string, object>)LorreZo.Model.DB.Call("wms.PrePackage.getPrePackageInfo", recId));
            }
            catch (Exception ex)
            {
            }

            string strategyNo = (string)strategyInfo["strategy_no"];
            string strategyName = (string)strategyInfo["strategy_name"];
            int warehouseId = (int)strategyInfo["warehouse_id"];
            int zoneId = (int)strategyInfo["zone_id"];
            // group_id arrives as one comma-separated string, e.g. "3,7" becomes the list
            // ["3","7"] handed to the group control.
            string groupIdStr = (string)strategyInfo["group_id"];
            string remark = (string)strategyInfo["remark"];

            //设置拣货分组
            List<string> groupIdList = new List<string>(groupIdStr.Split(','));
            // Split always returns at least one element, so this holds for any non-null string; an
            // empty group_id gives a single empty entry.
            if (groupIdList.Count > 0)
            {
                //设置值
                Q("#group_id").SetValue(groupIdList);
            }

            //给仓库赋值
            this.warehouseId = warehouseId;
            // Once a strategy exists its warehouse is fixed: the select is set and disabled, and
            // the field is then re-read from the control so later goods lookups use the value the
            // control holds.
            Q("#warehouse_id").SetValue(warehouseId, true);
            Q("#warehouse_id").SetState(ElementState.STATE_DISABLED, 0);
            this.warehouseId = Q("#warehouse_id").IntegerValue;

            //设置预打包货区
            Element zoneElement = Q("#zone_id");
            // Zone options are limited to this warehouse's pre-inbound zone type; the stored zone
            // is selected only when it is positive, and the select is then disabled.
            zoneElement.DbBindSelect("setting.WarehousePosition.getZoneList", this.warehouseId, (int)Constants.FPZoneType.PreInboundZoneType);
            if (zoneId > 0)
            {
                zoneElement.Value = zoneId;
            }

            zoneElement.SetState(ElementState.STATE_DISABLED, 0, true);

            //给策略赋值
            Q("#strategy_no").SetValue(strategyNo, true);
            Q("#strategy_name").SetValue(strategyName);
            Q("#remark").SetValue(remark, true);

            //给货位列表赋值
            IList positionList = (IList)strategyInfo["pre_package_position_info"];
            // Only position ids are taken from the stored detail; the position table is rebound
            // from a server query by those ids, so its columns come from current position data.
            List<int> positionIds = new List<int>();
            foreach (IDictionary<string, object> position in positionList)
            {
                int positionId = position.GetValue("position_id", 0).ToInteger();
                positionIds.Add(positionId);
            }

            Q("#position_list").DbBind("setting.WarehousePosition.queryPositionByIds", positionIds);

            //给单品赋值
            IList specList = (IList)strategyInfo["pre_package_spec_info"];

            Element goodsListContainer = Q("#goods_list");
            Element goodsTr = Q("#goods_list_temp > tr");

            for (var i = 0; i < specList.Count; i++)
            {
                IDictionary<string, object> specInfo = (IDictionary<string, object>)specList[i];
                int specId = specInfo["spec_id"].ToInteger();
                object num = specInfo["num"];

                // Each spec is looked up by warehouse and spec id; a spec with no returned row is
                // left out of the table.
                var dt = LorreZo.Model.DB.Row("wms.stockin.Base.getStockSpecInfoAdapter", this.warehouseId, specId);
                if (dt != null)
                {
                    var tr = goodsTr.Clone();
                    tr.AppendTo(goodsListContainer).Bind(dt, string.Empty, "wms.stockin.Base.getStockSpecInfoAdapter").SetAttr("rec_id", 0).SetAttr("data-is_suite", 0).SetAttr("changed", Constants.YES).SetAttr("new", Constants.YES);

                    // The quantity is set from the strategy's num after binding, formatted by
                    // ModelUtils.ToGoodsNum.
                    tr.Field("num").SetValue(ModelUtils.ToGoodsNum(num));
                }
            }
        }

        /// <summary>
        /// Changing the warehouse refills the zone list; in edit mode the warehouse select is
        /// disabled.
        /// </summary>
        [SelectChanged("#warehouse_id")]
        private void OnWarehouseChanged()
        {
            this.loadZone();
        }

        /// <summary>
        /// Stores the selected warehouse in the field, rebinds the zone select to that warehouse's
        /// pre-inbound zones, and preselects a default zone from configuration. For example,
        /// warehouse 5 reads the key pre_package_zone_id_5; a missing key gives 0, which leaves the
        /// select as bound.
        /// </summary>
        private void loadZone()
        {
            warehouseId = Q("#warehouse_id").IntegerValue;
            Element zoneElem = Q("#zone_id");
            zoneElem.DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, (int)Constants.FPZoneType.PreInboundZoneType);
            int zoneId = LDB.Cfg.Get("pre_package_zone_id_" + warehouseId, 0);
            if (zoneId > 0)
            {
                zoneElem.Value = zoneId;
            }
        }

        [Click("#btn_new_position")]
        private void OnClickAddPosition()
        {
            // Existing row ids are captured before the picker opens. The table is rebound from the
            // server with the new picks followed by these ids; if the picker is cancelled, only
            // the old ids are rebound.
            List<int> oldPositionIds = Q("#position_list").AllRowsId();
            List<int> positionIds = new List<int>();

            if (Q("#zone_id").IntegerValue == 0)
            {
                this.Alert("请选择货区");
                return;
            }

            // The picker is restricted to the chosen warehouse and zone; ZoneType is passed as the
            // fixed value -6.
            PositionSelectParams positionGroup = new PositionSelectParams
            {
                WarehouseId = Q("#warehouse_id").IntegerValue,
                ZoneType = -6,
                ZoneId = Q("#zone_id").IntegerValue
            };

            if (this.DoModal<PositionMoreSelectWindow, PositionSelectParams>(null, positionGroup) == IDOK)
            {
                positionIds = positionGroup.PositionIds;
            }

            foreach (int id in oldPositionIds)
            {
                positionIds.Add(id);
            }

            Q("#position_list").DbBind("setting.WarehousePosition.queryPositionByIds", positionIds);
        }

        /// <summary>
        /// Double-clicking removes all checked position rows after confirmation; nothing is stored
        /// until OnClickSave reads the remaining row ids.
        /// </summary>
        [DblClickTR("#position_list")]
        private void OnDbClickPositionList()
        {
            Element positionListElement = Q("#position_list");

            if (positionListElement.NoneSelectedRow())
            {
                this.Alert("请选择货位");
                return;
            }

            if (!this.Confirm("确定要删除所选货位吗?"))
            {
                return;
            }

            Q("#position_list").A(":root > tr:checked").ForEach((e) =>
            {
                e.Destroy();
            });
        }

        /// <summary>
        /// Same removal for goods rows, but destroyed with the true argument; save collects only
        /// rows that match the changed-not-deleted selector.
        /// </summary>
        [DblClickTR("#goods_list")]
        private void OnDbClickGoodsList()
        {
            Element goodsListElement = Q("#goods_list");

            if (goodsListElement.NoneSelectedRow())
            {
                this.Alert("请选择单品");
                return;
            }

            if (!this.Confirm("确定要删除所选单品吗?"))
            {
                return;
            }

            Q("#goods_list").A(":root > tr:checked").ForEach((e) =>
            {
                e.Destroy(true);
            });
        }

        [Click("#btn_new_goods")]
        private void OnClickAddGoods()
        {
            // This is the field set by loadZone or initEditPanel, not a fresh read of the control.
            if (warehouseId == 0)
            {
                this.Alert("请选择出库仓库");
                return;
            }

            var param = new StockSpecSelectParams
            {
                Multiple = true,
                WarehouseId = warehouseId,
                WithNumber = true
            };

            if (this.DoModal<StockSpecSelectWindow, StockSpecSelectParams>(null, param) != IDOK)
            {
                return;
            }

            // SpecIds and Numbers are parallel lists: the quantity for SpecIds[i] is Numbers[i].
            List<int> specIds = param.SpecIds;
            List<decimal> numArr = param.Numbers;

            AddSpecsToSpecList(warehouseId, specIds, numArr);
        }

        /// <summary>
        /// Merges picked specs into the goods table. A spec not yet present gets a new template
        /// row, bound to the adapter query for this warehouse and flagged new and changed, holding
        /// the picked quantity. A spec already present is revived if it was marked deleted and its
        /// quantity is recomputed.
        /// </summary>
        private void AddSpecsToSpecList(int warehouseId, List<int> specIds, List<decimal> numArr)
        {
            Element table = Q("#goods_list");
            Element tr = Q("#goods_list_temp > tr");
            for (int i = 0; i < specIds.Count; i++)
            {
                int specId = specIds[i];
                Element curTr = null;
                // Rows carry their spec id as data-spec_id, so this finds an existing row for the
                // same spec; null means there is none.
                curTr = Q($"#goods_list > tr[data-spec_id={specId}]");
                List<Dictionary<string, object>> dt = new List<Dictionary<string, object>>();

                if (curTr == null)
                {  //还未存在于单据明细中
                    var row = LorreZo.Model.DB.Row("wms.stockin.Base.getStockSpecInfoAdapter", warehouseId, specIds[i]);
                    if (row != null)
                    {
                        Element spec_tr = tr.Clone();
                        spec_tr.AppendTo(table).Bind(row, string.Empty, "wms.stockin.Base.getStockSpecInfoAdapter").SetAttr("rec_id", 0).SetAttr("data-is_suite", 0).SetAttr("changed", Constants.YES).SetAttr("new", Constants.YES);

                        spec_tr.Field("num").SetValue(ModelUtils.ToGoodsNum(numArr[i]));
                    }
                }
                else
                {//已存在于单据明细中,就加上采购数量

                    // The deleted mark is read before it is removed, so a revived row does not
                    // keep its old quantity.
                    bool oldDeleted = curTr.AttrExists("deleted");
                    curTr.RemoveAttr("deleted");
                    int snType = curTr.GetData("sn_type", 0);
                    Element field = curTr.Field("num");
                    decimal sum = new decimal();
                    // For an existing row holding 3 and a pick of 2: a normal row gets 3 + 2 = 5,
                    // a row that had the deleted mark gets 2, and a row with sn_type 1 ignores
                    // both values and gets 0.
                    if (oldDeleted || snType == 1)
                    {
                        sum += 0;
                    }
                    else
                    {
                        sum += field.DecimalValue;
                    }
                    if (snType == 1)
                    {
                        sum += 0;
                    }
                    else
                    {
                        sum += numArr[i];
                    }
                    field.SetValue(ModelUtils.ToGoodsNum(sum));
                }
            }
        }

        [Click("#btn_save")]
        private void OnClickSave()
        {
            // Header inputs come from #strategy_info; group_id is cast to an int array only after
            // CheckStrategy has confirmed it is present.
            Dictionary<string, object> strategyInfo = Q("#strategy_info").Inputs(Constants.SELECTOR_INPUTS_ALL_INSERT);

            if (!CheckStrategy(strategyInfo))
            {
                return;
            }

            int[] groupIdArray = (int[])strategyInfo["group_id"];
            List<int> groupIdList = groupIdArray.ToList();

            //获取明细信息
            List<Dictionary<string, object>> speciItemList = Q("#goods_list").Fields(Constants.SELECTOR_CHANGED_NOT_DELETED, "rec_id", "num", "spec_id");

            //获取货位信息
            List<int> positionIds = Q("#position_list").AllRowsId();

            // In edit mode args is passed as the record id to the update call; otherwise the same
            // payload goes to the save call. Goods rows carry rec_id, num and spec_id, and
            // positions are every row id left in the table.
            if (args != 0)
            {
                LorreZo.Model.DB.Call("wms.PrePackage.updatePrePackageStrategy", args, strategyInfo, groupIdList, speciItemList, positionIds);
            }
            else
            {
                LorreZo.Model.DB.Call("wms.PrePackage.savePrePackageStrategy", strategyInfo, groupIdList, speciItemList, positionIds);
            }

            // EndDialog(1) is reached only if the server call returns without throwing.
            this.EndDialog(1);
        }

        /// <summary>
        /// Checks run in this order and stop at the first failure with an alert: number, name,
        /// warehouse, zone, picking group, at least one changed non-deleted goods row, and at least
        /// one position row.
        /// </summary>
        private bool CheckStrategy(Dictionary<string, object> strategyInfo)
        {
            if (strategyInfo["strategy_no"].Equals(string.Empty))
            {
                this.Alert("请输入策略编号");
                return false;
            }

            if (strategyInfo["strategy_name"].Equals(string.Empty))
            {
                this.Alert("请输入策略名称");
                return false;
            }

            if ((int)strategyInfo["warehouse_id"] == 0)
            {
                this.Alert("请选择出库仓库");
                return false;
            }

            if ((int)strategyInfo["zone_id"] == 0)
            {
                this.Alert("请选择货区");
                return false;
            }

            if (strategyInfo["group_id"] == null)
            {
                this.Alert("请选择拣货分组");
                return false;
            }

            List<Dictionary<string, object>> goodsList = Q("#goods_list").Fields(Constants.SELECTOR_CHANGED_NOT_DELETED, "spec_id", "num");
            if (goodsList.Count == 0)
            {
                this.Alert("请选择货品");
                return false;
            }

            List<int> positionIds = Q("#position_list").AllRowsId();
            if (positionIds.Count == 0)
            {
                this.Alert("请选择货位");
                return false;
            }

            return true;

        }
    }

    [Window(View = "stock/stock_sales/pre_package_analyse.html",
    Title = "预打包策略待补分析",
    Width = 1200, Height = 700)]
    internal class PrePackageAnalyseWindow : BaseWindow<int>
    {
        private int warehouseId;

        public PrePackageAnalyseWindow()
            : base()
        {
        }

        /// <summary>
        /// The result list is attached to the supply query before any search; loadZone then fills
        /// the zones for the initial warehouse.
        /// </summary>
        protected override void OnLoad()
        {
            Q("#identical_goods_list").Xcall("attach", "wms.PrePackage.getSupplySpec");

            loadZone();
        }

        [SelectChanged("#warehouse_id")]
        private void OnWarehouseChanged()
        {
            this.loadZone();
        }

        [Click("#btn_search")]
        private void OnClickSearch()
        {
            // Inputs marked [qp] inside .flat_bar become the query parameters for a paged bind of
            // the results.
            Dictionary<string, object> qp = Q(".flat_bar").ToQueryParam("[qp]");
            Q("#identical_goods_list").DbPageBind("wms.PrePackage.getSupplySpec", qp);
        }

        private void loadZone()
        {
            warehouseId = Q("#warehouse_id").IntegerValue;
            Element zoneElem = Q("#zone_id");
            zoneElem.DbBindSelect("setting.WarehousePosition.getZoneList", warehouseId, (int)Constants.FPZoneType.PreInboundZoneType);
            int zoneId = LDB.Cfg.Get("pre_package_zone_id_" + warehouseId, 0);
            if (zoneId > 0)
            {
                zoneElem.Value = zoneId;
            }
        }

        /// <summary>
        /// Builds one SpecIdNumPair per checked result row from its supply_num field and its data
        /// ids, where a missing id defaults to 0. It then opens the replenishment editor for the
        /// chosen zone with isPrePackage set. warehouseId comes from the last loadZone, and with no
        /// rows checked the editor receives an empty list.
        /// </summary>
        [Click("#btn_new")]
        private void OnClickNew()
        {
            int toZoneId = Q("#zone_id").IntegerValue;

            List<LorreZo.Model.SpecIdNumPair> specNumPosition = new List<LorreZo.Model.SpecIdNumPair>();

            ForEach((element) =>
            {
                decimal num = element.Field("supply_num").DecimalValue;
                int specId = element.GetData("spec_id", 0);
                int positionId = element.GetData("position_id", 0);

                LorreZo.Model.SpecIdNumPair pair = new LorreZo.Model.SpecIdNumPair
                {
                    SpecId = specId,
                    Num = num,
                    PositionId = positionId
                };

                specNumPosition.Add(pair);
            }, "#identical_goods_list > tr:checked");

            StockSupplyPreEditParams stockSupplyPreEditParams = new StockSupplyPreEditParams
            {
                warehouseId = this.warehouseId,
                toZoneId = toZoneId,
                specNum = specNumPosition,
                isPrePackage = true
            };

            this.DoModal<StockSupplyPreEditWindow, StockSupplyPreEditParams>(null, stockSupplyPreEditParams);
        }
    }
}
