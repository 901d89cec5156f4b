/*
 * Dialog that adds one pack code (箱码) record, driven by a PackNoEditParams object that serves as
 * both input and output. OnLoad seeds the warehouse and, in type 1 mode, pre-fills the goods,
 * locks warehouse, status and goods, and reveals the save-and-print button. The status and
 * warehouse selectors keep the window's status, warehouseId and positionId fields in step with the
 * form. OnSave checks those fields, inserts the form's field inputs through wms.GoodsPack.insert
 * and, in type 1 mode, copies the entered values and the returned id back into args. The
 * save-and-print button then prints by args.packId and writes a print log.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Service;
using LorreZo.Model;
using Htmlayout;
using System.Collections;
using CommonUtil;
namespace LorreZo.Control
{
    /// <summary>
    /// Shared by the caller and the dialog: the caller fills the warehouse, type and expected
    /// goods, and in type 1 mode the dialog writes the saved values back.
    /// </summary>
    class PackNoEditParams
    {
        public int warehouseId;          //箱码所在的仓库id，用于筛选箱码所在仓库的区域
        public int type;                 //功能类型，0-箱码管理，1-关联订单添加箱码
        public int packId;               //箱码table中的主键id，与packNo一样唯一
        public string specNO;
        public int specId;
        public string goodsName;
        public int num;                 //货品数量
        public string packNo;
        public decimal expectNum;        //预期数量
        /// <summary>
        /// Pack codes the caller already holds; in type 1 mode OnSave rejects a new code that this
        /// list contains, and a null list skips the check.
        /// </summary>
        public IList packNos;
        public int status = -1;     //0未入库，2已入库
    }

    /**
    * 添加箱码
    */
    [Window(View = "stock/stock_pack/stock_pack_detail.html", Title = "添加箱码", Width = 450, Height = 530)]
    class PackNoEditWindow : BaseWindow<PackNoEditParams>
    {
        int warehouseId;              //仓库Id
        /// <summary>
        /// Stays 0 until goods are chosen or passed in, and OnSave refuses to save while it is 0.
        /// </summary>
        int specId;
        int positionId;                 //货位Id
        int status = -1;               //0未入库，2已入库
      

        public PackNoEditWindow()
            : base()
        {
        }

        /// <summary>
        /// Type 1 entry fixes the status to 0 (not stocked in) and the goods to those passed in, so
        /// the user can only fill in the code and the quantity.
        /// </summary>
        protected override void OnLoad()
        {
            warehouseId = args.warehouseId;
            Q("#warehouse_list").SetValue(warehouseId, true);
            if (args.type == 1)//如果是从添加箱码进入的
            {
                Q("#warehouse_list").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
                Q("#status").SetValue(0, true).SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
                Q("#btn_spec_no").SetState(ElementState.STATE_DISABLED, ElementState.STATE_NONE);
                Q("#spec_no").SetValue(args.specNO, true);
                Q("#tmp_src_spec_id").SetValue(args.specId, true);
                specId = args.specId;
                Q("#goods_name").SetValue(args.goodsName, true);
                Q("#btn_save_print").SetStyleAttr("display", "block", true);
            }
            // Read after the type 1 branch so a forced status of 0 is what OnSave later checks.
            status = Q("#status").Value.ToInteger();
            // The position area starts hidden and only OnSelectChangeStatus shows it, when status
            // 2 is chosen.
            Q("#position_div").SetStyleAttr("display", "none", true);
            
        }

        /**
        * 选择商品
        */
        [Click("#btn_spec_no")]
        private void OnChooseSpec()
        {
            // Single selection with quantity; on IDOK the chosen spec replaces the goods shown and
            // the specId field.
            GoodsSpecSelectParams param = new GoodsSpecSelectParams
            {
                Multiple = false, WithNumber = true
            };
            if (DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, param, null) == IDOK)
            {
                GoodsSpecBriefInfo spec_info = param.SpecInfo;
                Q("#spec_no").SetValue(spec_info.SpecNO, true);
                Q("#tmp_src_spec_id").SetValue(spec_info.SpecId, true);
                specId = spec_info.SpecId;
                Q("#goods_name").SetValue(spec_info.GoodsName, true);
            }
        }

        /**
        * 切换仓库查询区域
        */
        [SelectChanged("#warehouse_list")]
        void OnSelectChangeWarehouse()
        {
            // A warehouse change reuses the status handler so the position list is reset and
            // rebound against the new warehouse.
            OnSelectChangeStatus();
        }


        /**
         * 查询状态为已入库时可以选货位
         * 暂时先隐藏货位，如果以后需求要求必须选货位，则可更改此方法
        */
        [SelectChanged("#status")]
        void OnSelectChangeStatus()
        {
            // The position is cleared on every status or warehouse change so a position from the
            // previous warehouse or status is not carried into OnSave.
            positionId = 0;
            Q("#position_list").SetValue(positionId, true);
            status = Q("#status").Value.ToInteger();
            warehouseId = Q("#warehouse_list").Value.ToInteger();

            if (status == 2)
            {
                warehouseId = Q("#warehouse_list").Value.ToInteger();            
                Q("#position_list").Xcall("bind_select", "setting.WarehousePosition.query", warehouseId);
                Q("#position_div").SetStyleAttr("display", "block", true);       
            }
            else
            {
                Q("#position_div").SetStyleAttr("display", "none", true);       
            }
        }

        /// <summary>
        /// Shared by plain save and save-and-print; the clicked element's id decides whether
        /// printing follows the insert.
        /// </summary>
        [Click("#btn_save,#btn_save_print")]
        void OnSave(Element e)
        {
            // The checks run in order and stop at the first failure: warehouse, goods, status,
            // then the position rule, where status 0 must have no position and status 2 must have
            // one.
            positionId = Q("#position_list").Value.ToInteger();
            if (warehouseId == 0)
            {
                Alert("仓库不可为空！");
                return;
            }
            if (specId == 0)
            {
                Alert("货品不可为空！");
                return;
            }
            if (status == -1)
            {
                Alert("状态不合法！");
                return;
            }
            if (status == 0 && positionId != 0)
            {
                Alert("未入库状态不允许有货位！");
                return;
            }
            if (status == 2 && positionId == 0)
            {
                Alert("已入库状态必须要选择货位！");
                return;
            }

            Element editEl = Q("#packno_info");
            // Collects every [field] input not marked not_update or not_insert, and this
            // dictionary is what the insert call receives.
            var dict = editEl.Inputs("[field]:not([not_update]):not([not_insert])");
            //当是从添加箱码入口进去时，不判断是否重复，只赋值
            if (args.type == 1)
            {
                // Guards against exceeding the expected quantity, e.g. expectNum 10 with num 12 is
                // rejected, while num 10 passes.
                int num = Q("[field=num]").GetValue().ToInteger();
                if (num > args.expectNum)
                {
                    Alert("货品数量大于预期数量");
                    return;
                }
                string packNo = Q("[field=pack_barcode]").GetValue().ToString();
                if (args.packNos != null && args.packNos.Contains(packNo))
                {
                    Alert("箱码已存在");
                    return;
                }
                args.num = num;
                args.specId = specId;
                args.specNO = Q("#spec_no").GetValue().ToString();
                args.goodsName = Q("#goods_name").GetValue().ToString();
                args.status = status;
                args.packNo = packNo;
                // The insert's return value is cast to int and kept as args.packId, which the
                // print step below uses to load the saved row.
                args.packId = (int)DB.Call("wms.GoodsPack.insert", dict);
            }
            else
            {
                DB.Call("wms.GoodsPack.insert", dict);
            }

            // Printing loads the row by args.packId, takes its pack_no column, and prints that
            // single code with its id.
            if (e.Attr("id") == "btn_save_print")  //点击保存并打印按钮
            {
                //根据packId打印
                Row packNoRow = DB.Row("wms.GoodsPack.getPackByPackId", args.packId);
                List<string> packNoList = new List<string>();
                string packNo = packNoRow.GetValue("pack_no", 0).ToString();
                packNoList.Add(packNo);
                List<int> ids = new List<int>();
                ids.Add(args.packId);
                this.OnPrint(packNoList, ids);
            }
            // Closes with 1, so the caller's IDOK check sees success only after the insert, and
            // printing if requested, have run.
            EndDialog(1);
        }
        
        /*
         * 从库存查看对话框中选择批次号
         */
        [Click(".btn_sel_batch")]
        protected void OnClickBatchSelect(Element e)
        {
            // A local warehouseId taken from the warehouse_id field hides the class field here;
            // the batch dialog is limited to that warehouse and the current spec number.
            int warehouseId = Q("[field=warehouse_id]").GetValue().ToInteger();
            string specNO = Q("#spec_no").Field("src_spec_no").StringValue;
            StockBatchSelectParams param = new StockBatchSelectParams
            {
                WarehouseId = warehouseId,
                OtherBatch = false,
                SpecNo = specNO
            }; 

            if (DoModal<StockBatchSelectWindow, StockBatchSelectParams>(null, param, null) == IDOK)
            {              
                // The chosen batch number is shown in the batch_no field and its id is kept as
                // element data under batch_id.
                Element element_of_batchno = Q("[field=batch_no]");
                element_of_batchno.SetValue(param.BatchNO, true);
                element_of_batchno.SetData("batch_id", param.BatchId);
            }
        }

        
        /*
         * 添加成功后进行打印
         */
        private void OnPrint(List<string> packNoList, List<int> ids,bool slient=true)
        {
            if (packNoList == null || packNoList.Count == 0)
            {
                Alert("无可打印数据");
                return;
            }
            int warehouseId = Q("#warehouse_list").IntegerValue;
            Func<PrintTemplate, List<int>, object, IList> getPrintOrderData = (PrintTemplate template, List<int> orderIds, object ext) =>
            {   
                return (IList)DB.Call("wms.GoodsPack.getPrintData", warehouseId, packNoList);
            };

            if (PrintHelper.Print(this,
                "箱码", "stockin_pack",
                null, getPrintOrderData, slient))
            {
                // The print log is written only when PrintHelper.Print reports success.
                DB.Call("wms.GoodsPack.setPackLog", ids);     
            }
        }
    }
}
