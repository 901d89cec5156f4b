/*
 * Dialog that picks one replacement goods spec for a batch of trades and submits it to the server.
 * OnLoad caches the new-goods table and rebuilds its header. Specs arrive through the spec picker
 * or a scanned barcode, and both paths refuse once a data row exists, so the table holds at most
 * one spec. OnSave reads that row's record id and calls one of two batch services, chosen by
 * args.BatchReplceAllGoodsToOneSpec. Any errors returned are stored in args.ErrorList before the
 * dialog closes with result 1.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    [Htmlayout.Window(View = "sales/trade_check/trade_batch_replace_onespec.html", Title = "订单批量换一种", Width = 700, Height = 440)]
    class TradeBatchReplacOneSpecWindow : BaseWindow<TradeReplaceGoodsParams>
    {
        /// <summary>
        /// Table of chosen replacement specs. It is cached in OnLoad and every handler below reads
        /// it, so OnLoad must run first.
        /// </summary>
        protected Element newGoodsList;
        protected override void OnLoad()
        {
            newGoodsList = Q("#new_goods_list");
            CreateHeader();

            if (args.BatchReplceAllGoodsToOneSpec)
            {
                SetTitle("批量换货为整单数量为1");
            }
        }

        private void CreateHeader()
        {
            // fixedrows is dropped before clearing and set back to 1 after the cloned header is
            // appended, so the fresh header is the table's one fixed row.
            newGoodsList.RemoveAttr("fixedrows");
            newGoodsList.Clear();
            newGoodsList.Append(Q("#new_goods_list_header >tr").Clone());

            newGoodsList.SetAttr("fixedrows", "1");
            // Points the table at the same template row that AddTradeGoods clones.
            newGoodsList.SetAttr("row_template", "#goods_spec_temp >tr");
        }

        #region 添加订单单品

        [Htmlayout.Click("#btn_add_spec")]
        protected void OnAddSpec(Element e)
        {
            // Any non-header row means a spec is already chosen, and it must be deleted before
            // another can be added.
            if (Exists("#new_goods_list > tr:not(.header)"))
            {
                Alert("只能选一个货品"); return;
            }
            // Single-select picker, locked to the batch's warehouse and without a quantity input.
            OmsGoodsSpecSelectParams param = new OmsGoodsSpecSelectParams()
            {
                Multiple = false,
                WarehouseId = args.WarehouseId,
                WithNumber =false,
                LockWarehouse = true
            };

            // On OK the picker leaves the chosen spec in param.SpecInfo.
            if (DoModal<OmsGoodsSpecSelectWindow, OmsGoodsSpecSelectParams>(null, param) == IDOK)
            {
                int specId = param.SpecInfo.SpecId;
                AddTradeGoods(specId);
            }
        }

        [Htmlayout.Click("#btn_confirm")]
        protected void OnClickConfirm()
        {
            if (Exists("#new_goods_list > tr:not(.header)"))
            {
                Alert("只能选一个货品"); return;
            }
            Element edtConfirm = Q("#edt_confirm");
            String barcode = edtConfirm.StringValue;

            GoodsBriefInfo goodsInfo = GoodsFacade.GetGoodsBriefInfoByBarcode(this, barcode, false, true, 0, false);
            if (goodsInfo == null)
            {
                Alert("没有找到相应的货品");
                edtConfirm.SetState(ElementState.STATE_FOCUS).SetValue(String.Empty);
                return;
            }
            // Suites are rejected; only a single spec can be added by barcode.
            if (goodsInfo.IsSuite)
            {
                Alert("不支持换组合装");
                return;
            }
            AddTradeGoods(goodsInfo.TargetId);
            edtConfirm.SetState(ElementState.STATE_FOCUS).SetValue(String.Empty);
        }
        #endregion

        [Htmlayout.Click("#btn_delete")]
        protected void OnDelSpec(Element e)
        {
            if (!Confirm("删除所选货品?"))
                return;

            newGoodsList.A(":root>tr:checked").ForEach(o => o.Destroy());
        }

        [Htmlayout.DblClickTR("#new_goods_list")]
        protected void OnDblClickSpecList(Element e)
        {
            // Removes the checked rows like OnDelSpec, but without asking for confirmation.
            newGoodsList.A(":root > tr:checked").ForEach(o => o.Destroy());
        }

        /// <summary>
        /// Empty hook that a subclass can override. AddTradeGoods calls it with each newly appended
        /// row.
        /// </summary>
        protected virtual void SelectRow(Element list, Element row)
        {

        }

        #region 添加订单单品
        protected void AddTradeGoods(int specId)
        {
            Element existingTr = null;

            // 允许手动输入无重复货品的明细
            existingTr = newGoodsList.Q(string.Format(":root > tr[rec_id={0}]", specId));
            if (existingTr != null)
            {
                Alert("只能选择一个货品");
                return;
            }

            Element newTr = null;
            newTr = Q("#goods_spec_temp >tr").Clone();
            newTr.AppendTo(newGoodsList);
            SelectRow(newGoodsList, newTr);

            // The spec row is fetched after the table row is appended and is then bound with
            // spec_id as the key column.
            Row row = DB.Row("goods.GoodsSpec.get", new object[] { specId });

            newTr.Bind(row, "spec_id");
        }
        #endregion
        [Htmlayout.Click("#btn_save")]
        void OnSave()
        {
            Element specTr = Q("#new_goods_list > tr:not(.header)");
            if(specTr == null)
            {
                Alert("更换货品不能为空");
                return;
            }
            
            int specId = specTr.RecId();
            string service;
            // The args flag chooses between replacing all goods with this spec and replacing one
            // spec.
            if (args.BatchReplceAllGoodsToOneSpec)
            {
                service = "sales.TradeEdit.batchReplaceAllGoodsToOneSpec";
            }
            else
            {
                service = "sales.TradeEdit.batchReplaceOneSpec";
            }
            IList errList = (IList)DB.Call(service, args.TradeIds, specId);
            if (errList != null && errList.Count > 0)
            {
                args.ErrorList = errList;
            }

            EndDialog(1);
        }
    }
}
