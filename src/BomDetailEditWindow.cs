/*
 * Edits a bill of materials made of a header and two detail tables: one for material rows and one
 * for finished-product rows, each row cloned from a template. Rows come from the spec-selection
 * dialog or from an import. When a spec is already in the target table, its quantity and total
 * cost grow instead of a new row being added. Editing a quantity recomputes that row's total
 * unless its cost cell holds the no-permission text that CostPriceRight writes after every add.
 * OnSave runs OnCheckInputs, can look up an existing BOM with the same details, then creates or
 * updates according to args["type"].
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LorreZo.Model;
using Htmlayout;
using CommonUtil;
namespace LorreZo.Control
{
    /// <summary>
    /// 物料清单编辑窗口
    /// 编辑准则:
    ///  a.物料和成品的增删改操作相互独立,只保存作用相应列表的数据;
    ///  b.修改后要确保窗口数据的有效性,如无特殊说明,无效数据将不能保存;
    /// </summary>
    [Window(View = "goods/bom_process/bom_detail_edit.html",Title="物料详细", Style = Style.WS_CHILD, Width = 960, Height = 640)]
    internal class BomDetailEditWindow :BaseWindow< Dictionary<string, object> >
    {
        //是否允许创建相同清单
        private bool allowCreateSameBom = true;

        #region 构造函数 

        public BomDetailEditWindow()
        { 

        }
        #endregion

        #region 加载方法
        protected override void OnLoad()
        {
            //附加绑定数据库查询方法
            Q("#material_list").Xcall("attach", "process.Bom.getDetail");
            Q("#product_list").Xcall("attach", "process.Bom.getDetail");

            // Read once at load; when false, OnSave asks the database for a BOM with identical
            // details before saving.
            this.allowCreateSameBom = DB.Cfg.Get("bom_detail_same_allow_create", true);

            // Type 0 creates a new BOM with empty tables; 1 edits and any other positive value
            // copies, so only those bind the header and fill both tables from args["bom_id"],
            // where the second DbBind argument picks material rows (0) or product rows (1).
            if ((int)args["type"] > 0)
            {
                //XBind绑定清单数据
                Q("#header").Bind(args);

                //绑定物料明细数据
                Q("#material_list").DbBind("process.Bom.getDetail", 0, args["bom_id"]);

                //绑定成品明细数据
                Q("#product_list").DbBind("process.Bom.getDetail", 1, args["bom_id"]);    
            }
        }
        #endregion

        #region 添加物料列表或添加成品列表
        //添加或选择商品规格,绑定数据
        [Click("#btn_add_bom,#btn_add_product")]
        void OnAddMaterial(Element e)
        {   
            // The clicked button's id decides which table receives every selected spec.
            string clickName = e.Attr("id");
            var goodsSpec = new GoodsSpecSelectParams() { Multiple = true };
            //启动规格选择窗口
            if (IDOK == DoModal<GoodsSpecSelectWindow, GoodsSpecSelectParams>(null, goodsSpec))
            {
                // SpecIds and Numbers are parallel lists, so specIndex pairs each spec with the
                // quantity chosen for it.
                int specIndex = 0;
                foreach (int specId in goodsSpec.SpecIds)
                {
                    decimal commonNum = goodsSpec.Numbers[specIndex];
                    specIndex++;
                    if (clickName=="btn_add_bom")
                    {
                        // 选择的物料规格已存在,更新
                        var tr = Q("#material_list >tr[data-spec_id=" + specId + "]");
                        // Existing row: the chosen quantity is added to num and cost times
                        // quantity to all_cost, e.g. num 2, cost 5, all_cost 10, adding 3 gives
                        // num 5 and all_cost 25; continue skips creating a row.
                        if (tr!=null)
                        {
                            tr.Q("edit[field='num']").SetValue(ModelUtils.ToGoodsNum(tr.Q("edit[field='num']").DecimalValue + commonNum),true);
                            var all_cost = tr.Field("all_cost");
                            var cost = tr.Field("cost");
                            all_cost.SetValue(ModelUtils.ToAmount(all_cost.GetValue().ToDecimal(0) + cost.GetValue().ToDecimal(0) * commonNum),true);
                            continue;
                        }

                    }
                    else
                    {
                        // 选择的商品规格已存在,更新
                        var tr = Q("#product_list >tr[data-spec_id=" + specId + "]");
                        if (tr != null)
                        {
                            tr.Q("edit[field='num']").SetValue(ModelUtils.ToGoodsNum(tr.Q("edit[field='num']").DecimalValue + commonNum),true);
                            var all_cost = tr.Field("all_cost");
                            var cost = tr.Field("cost");
                            all_cost.SetValue(ModelUtils.ToAmount(all_cost.GetValue().ToDecimal(0) + cost.GetValue().ToDecimal(0) * commonNum), true);
                            continue;
                        }
                    }

                    // New row: num in the loaded data is set to 1 for binding, then overwritten
                    // below with the formatted chosen quantity.
                    Row dataItem = DB.Row("process.Bom.getSpec", specId);
                    dataItem["num"] = 1;
                    decimal unitCost = dataItem["cost"].ToDecimal(0);
                    if (clickName == "btn_add_bom")
                    {
                        //复制模板行
                        var tr = Q("#template > tr").Clone();
                        //添加到商品规格列表
                        tr.AppendTo(Q("#material_list"));
                        //绑定数据
                        tr.Bind(dataItem).SetAttr("data-spec_id",specId);
                        //特殊赋值,因为一些格式化的数据不是以原来的名字和值绑定到edit元素中;
                        tr.Field("num").SetValue(ModelUtils.ToGoodsNum(commonNum));
                        tr.Field("cost").SetValue(ModelUtils.ToAmount(unitCost));
                        tr.Field("all_cost").SetValue(ModelUtils.ToGoodsNum(unitCost * commonNum));
                    }
                    else
                    {
                        //复制模板行
                        var tr = Q("#template1 > tr").Clone();
                        //添加到商品规格列表
                        tr.AppendTo(Q("#product_list"));
                        //绑定数据
                        tr.Bind(dataItem).SetAttr("data-spec_id", specId);
                        //特殊赋值,因为一些格式化的数据不是以原来的名字和值绑定到edit元素中;
                        tr.Field("num").SetValue(ModelUtils.ToGoodsNum(commonNum));
                        tr.Field("cost").SetValue(ModelUtils.ToAmount(unitCost));
                        tr.Field("all_cost").SetValue(ModelUtils.ToGoodsNum(unitCost * commonNum));
                    }
                }
                // Runs after all rows are added, so new rows also get the placeholder when the
                // user lacks the cost-price right.
                CostPriceRight();
            }
        }

        /// <summary>
        /// 成本价无权限
        /// </summary>
        void CostPriceRight()
        {
            // Without the cost-price right, cost and all_cost in every non-header row of both
            // tables are replaced by a text placeholder; OnValueChanged looks for that text and
            // skips recomputing.
            if (!ModelUtils.HasFieldRight(FIELD_RIGHT.COST_PRICE, false))
            {
                Q("#material_list").ForEach(delegate(Element e)
                {
                    if (e == null)
                    {
                        return;
                    }
                    e.Field("cost").SetValue("无权限");
                    e.Field("all_cost").SetValue("无权限");

                }, "tr:not(.header):not(deleted)");

                Q("#product_list").ForEach(delegate(Element e)
                {
                    if (e == null)
                    {
                        return;
                    }
                    e.Field("cost").SetValue("无权限");
                    e.Field("all_cost").SetValue("无权限");

                }, "tr:not(.header):not(deleted)");

            }
        }

        /// <summary>
        /// Fires for num edits in either table and sets all_cost to cost times num, e.g. cost 4.50
        /// and num 3 give 13.50.
        /// </summary>
        [EditValueChanged("#material_list tr edit[field='num'], #product_list tr edit[field='num']")]
        void OnValueChanged(Element e)
        {
            var arow = e.SelectParent("tr");
            string name = e.Attr("field");
            //编辑的是数量,同时修改总价
            if ("num".Equals(name))
            {
                // A null or placeholder cost leaves all_cost as it is.
                string val = arow.Field("cost").StringValue;
                //当无权限情况下要判断下
                if (val == null || "无权限".Equals(val))
                {
                    return;
                }

                decimal num = arow.Field("num").DecimalValue;
                string cost = ModelUtils.ToAmount(val.ToDecimal(0) * num);
                arow.Field("all_cost").SetValue(cost);
            }
        }

        /// <summary>
        /// 添加物料列表或添加成品列表
        /// </summary>
        /// <param name="e">Element</param>
        /// <param name="rows">导入数据rows</param>
        /// <param name="isProd">成品列表:true, 物料列表:false</param>
        /// <param name="specIds">列表中已存在的规格ID</param>
        private void addMateOrProdGoods(Element e,RowSet rows,bool isProd,List<string> specIds)
        {
            //简单绑定,用于生成绑定数据集             
            string[] src =
            {
                "goods_no","goods_name","spec_no",
                "spec_name","retail_price","num","remark",  
                "barcode","sn_type","spec_code"
            };

            // Keeps only rows whose is_product flag matches isProd; a row without the flag counts
            // as false and goes to the material table.
            var list = rows.Where(o => o.GetValue<string, object>("is_product", false).ToBool() == isProd);
            
            //逐项添加绑定
            foreach (Row row in list)
            {
                // Imported rows are never master; OnSave reads is_master only for product rows.
                row["is_master"] = false;
                string spec_id = row["spec_id"].ToString();

                //判断存在于列表的额SpecId只修改下面的值,并将列表值相加
                if (specIds.Count > 0)
                {
                    // specIds is a snapshot taken before the import, so two imported rows with the
                    // same new spec each create their own row.
                    if (specIds.Contains(spec_id))
                    {
                        // Merge: cost is replaced by the imported cost, num is increased, and
                        // all_cost grows by imported cost times imported num, e.g. all_cost 20,
                        // num 2, importing cost 10 and num 1 gives num 3 and all_cost 30.
                        var costField =e.Q("tr[data-spec_id=" + spec_id + "]:not(.header):not(deleted)").Field("cost");
                        costField.SetValue(ModelUtils.ToAmount(row["cost"].ToDecimal(0)));

                        var allCostField = e.Q("tr[data-spec_id=" + spec_id + "]:not(.header):not(deleted)").Field("all_cost");

                        var num = e.Q("tr[data-spec_id=" + spec_id + "]:not(.header):not(deleted)").Field("num");
                        num.SetValue(ModelUtils.ToGoodsNum(num.GetValue().ToDecimal(0) + row["num"].ToDecimal(0)));

                        // The imported quantity goes through ToGoodsNum before multiplying, so the
                        // total uses the same rounding as the displayed quantity.
                        decimal costPrice = row["cost"].ToDecimal(0) * ModelUtils.ToGoodsNum(row["num"].ToDecimal(0)).ToDecimal(0);

                        allCostField.SetValue(ModelUtils.ToAmount(allCostField.GetValue().ToDecimal(0) + costPrice));

                        continue;
                    }
                }

                Element trGrid = null;
                if (isProd)
                {
                    // Products clone template1, materials clone template, and the clone is
                    // appended straight to the table passed in.
                    trGrid = Q("#template1 > tr").Clone().AppendTo(e);

                }
                else
                {
                    trGrid = Q("#template > tr").Clone().AppendTo(e);
                }
                //绑定数据到每一行
                var tr = trGrid.Bind(row, src);
                // Bind fills only the src fields; num, the spec_id data, cost and all_cost are set
                // afterwards with formatting.
                tr.Field("num").SetValue(ModelUtils.ToGoodsNum(row["num"]));
                tr.SetData("spec_id", spec_id);
                tr.Field("cost").SetValue(ModelUtils.ToAmount(row["cost"].ToDecimal(0)));
                tr.Field("all_cost").SetValue(ModelUtils.ToAmount(row["cost"].ToDecimal(0) * ModelUtils.ToGoodsNum(row["num"].ToDecimal(0)).ToDecimal(0)));
            }

            // Applied after both merges and new rows so every row hides cost when required.
            CostPriceRight();
        }

        /// <summary>
        /// 导入单品数据
        /// </summary>
        [Click("[import_code=bom_goods_detail] button")]
        void OnImportData()
        {
            //获取导入数据
            RowSet rows = Q("[import_code=bom_goods_detail]").importQuery("process.Bom.queryImport");
            // A null result means nothing was imported and neither table is touched.
            if (rows == null)
            {
                return;
            }

            // Spec ids of both tables are gathered before either table changes, so merging checks
            // rows that existed before this import.
            List<string> prodSpecIds = new List<string>();
            List<string> mateSpecIds = new List<string>();
            //每次导入数据的时候找下列表中存在的数据
            Q("#material_list ").ForEach(delegate(Element e)
            {
                mateSpecIds.Add(e.GetData("spec_id", string.Empty));

            }, "tr:not(.header):not(deleted)");

            Q("#product_list ").ForEach(delegate(Element e)
            {
                prodSpecIds.Add(e.GetData("spec_id", string.Empty));

            }, "tr:not(.header):not(deleted)");

            //先处理物料
            addMateOrProdGoods(Q("#material_list"), rows, false, mateSpecIds);

            //再处理成品
            addMateOrProdGoods(Q("#product_list"), rows, true, prodSpecIds);
        }
        #endregion
       
       #region 双击移除明细行
        //双击去除商品规格列表选中的行
        [DblClickTR("#material_list,#product_list")]
        void  OnDoubleClick(Element e)
        {
            // e is the table that was double-clicked, and its id scopes the checked-row query to
            // that table.
            string id = e.Attr("id");
            Element chk = Q("#" + id + " > tr:checked");
            if (chk == null)
            {
                Alert("请选择单品");
                return;
            }

            chk.Destroy(true,true);
            
        }
       #endregion

        #region 批量应用
        /// <summary>
        /// 物料数量批量应用
        /// </summary>
        [Command("#bom_num_to_all")]
        void BomNumToAll()
        {
            // Copies the checked material row's quantity, formatted by ToGoodsNum, into the num
            // edit of every row in the material table.
            object num = Q("#material_list > tr:checked edit[field='num']").Value;
            Q("#material_list").ForEach(delegate(Element e)
            {
                e.SetValue( ModelUtils.ToGoodsNum(num));
            },"tr edit[field='num']");
        }
        /// <summary>
        /// 成品数量批量应用
        /// </summary>
        [Command("#product_num_to_all")]
        void ProductNumToAll()
        {
            // Same as BomNumToAll, but for the product table.
            object num = Q("#product_list > tr:checked edit[field='num']").Value;
            Q("#product_list").ForEach(delegate(Element e)
            {
                e.SetValue(ModelUtils.ToGoodsNum(num));
            }, "tr edit[field='num']");
        }
       #endregion
        #region 保存数据
        
        /// <summary>
        /// 保存编辑的新建数据
        /// </summary>
        [Click("#btn_save")]
        void OnSave()
        {
            // OnCheckInputs returns true when something is invalid, which stops the save.
            if (OnCheckInputs())
            {
                return;
            }
            List<Dictionary<string,object>> detailbom = new List<Dictionary<string,object>>();

            // 0 creates, 1 updates, and any other value creates a copy.
            int type = (int)args["type"];

            Dictionary<string, object> result = Q("#header").Fields(false,"bom_name", "bom_no", "operator_id", "fee", "remark", "is_disabled");

            ForEach(delegate(Element element)
            {
                // Each non-header row gives spec_id, num and remark; is_product 0 marks material
                // rows and 1 marks product rows, and product rows also carry is_master.
                var values = element.Fields(true,"spec_id", "num", "remark");
                values["is_product"] = 0;
                detailbom.Add(values);
            }, "#material_list >tr:not(.header)");

            ForEach(delegate(Element element)
            {
                var values = element.Fields(true,"spec_id", "num", "remark", "is_master");
                values["is_product"] = 1;
                detailbom.Add(values);
            }, "#product_list >tr:not(.header)");

            if (!this.allowCreateSameBom)
            {
                // When editing, the current bom_id goes to the lookup; otherwise 0. A non-empty
                // result names the matching BOM, the user may copy its number to the clipboard,
                // and the save stops either way.
                int bomId = type == 1 ? (int)args["bom_id"] : 0;
                string sameBomNo=(string)DB.Call("process.Bom.querySameBom", bomId, detailbom);
                if(!string.IsNullOrEmpty(sameBomNo))
                {
                    if (ConfirmTwoBtn("保存失败，存在相同明细的物料清单【" + sameBomNo + "】", "旺店通ERP旗舰版", "复制清单编号","确定"))
                    {
                        Utils.SetClipboardText(sameBomNo);
                    }
                    return;
                }
            }

            if (type == 0)
            {
                //保存清单
                DB.Call("process.Bom.create", result, detailbom);
            }
            else if (type == 1)
            {
                //修改清单,传入修改的清单ID
                result["bom_id"] = args["bom_id"];
                // Update needs the BOM id, so it is added to the header fields first.
                DB.Call("process.Bom.update", result, detailbom);
            }
            else
            {
                //复制新建
                DB.Call("process.Bom.create", result, detailbom);
            }

            Alert("保存成功！");
            // Closes with result 1 only after a successful create or update.
            EndDialog(1);
        }
        #endregion

        /// <summary>
        /// 新增或编辑发生修改后,保存前要先检查
        /// </summary>
        bool OnCheckInputs()
        {
            // Returns true on the first failing check; the caller treats true as "do not save".
            if (!Validate())
            {
                return true;
            }
            // An invalid fee edit in the header blocks saving even when Validate passes.
            if (Q("#header").Q("div > edit[field=fee][invalid]") != null) 
            {
                Alert("输入数据无效");
                return true;
            }
            //物料列表不为空
            if (Q("#material_list").ChildrenCount <= 1)
            {
                // ChildrenCount includes the header row, so 1 or less means the table has no
                // detail rows.
                Alert("原料列表不能为空！");

                return true;
            }
            //成品列表不为空
            if (Q("#product_list").ChildrenCount <= 1)
            {
                Alert("成品列表不能为空！");
                return true;
            }
            //数量不能为0 或空
            bool error = false;
            // Every row is checked and shows its own alert when its num is 0 or less; error stays
            // true once any row fails.
            ForEach(delegate(Element element)
            {
                if (element.Field("num").DecimalValue <= 0)
                {
                    Alert("原料的数量不能为0或空");
                    error = true;
                }

            }, "#material_list >tr:not(.header)");

            ForEach(delegate(Element element)
            {
                if (element.Field("num").DecimalValue <= 0)
                {
                    Alert("成品的数量不能为0或空");
                    error = true;
                }

            }, "#product_list >tr:not(.header)");

            return error;
        }


        
    }
}
