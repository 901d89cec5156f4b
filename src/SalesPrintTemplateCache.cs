/*
 * Caches print templates of two kinds and derives a field bit mask for each. LOCAL templates go
 * through the service-side template cache, which gets PrepareTemplate as a callback; it tests a
 * template's details table columns and stores the mask in a SalesTemplateTag. Every other type is
 * loaded from the database one type at a time, turned into ExternalTemplate objects, and given a
 * mask by ExternalFieldMask. One type also gets a built-in template added. GetFieldsMask reads the
 * mask back from either kind. Clear empties both caches, so the next Get reloads them.
 */
using CommonUtil;
using Htmlayout;
using System;
using System.Collections.Generic;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    public class SalesPrintTemplateCache
    {
        /// <summary>
        /// Holds LOCAL templates, keyed by numeric id and printer name inside the service cache.
        /// </summary>
        private LorreZo.Service.PrintTemplateCache internalTemplateCache = new LorreZo.Service.PrintTemplateCache();
        /// <summary>
        /// External templates keyed first by type, then by template id string.
        /// </summary>
        private Dictionary<PrintTemplateType, Dictionary<string, ExternalTemplate>> externalTemplateCache = new Dictionary<PrintTemplateType, Dictionary<string, ExternalTemplate>>();

        public SalesPrintTemplateCache()
        {
        }

        /// <summary>
        /// Returns a built-in PrintTemplate for LOCAL and an ExternalTemplate for every
        /// other type; GetFieldsMask relies on the result being one of these two.
        /// </summary>
        public object Get(PrintTemplateType templateType, string templateId, string printerName)
        {
            if (templateType == PrintTemplateType.LOCAL)
            {
                // The id string is converted to an integer, and PrepareTemplate is passed so the
                // cache can attach a SalesTemplateTag to the template.
                return internalTemplateCache.Get(templateId.ToInteger(), printerName, PrepareTemplate);
            }
            else
            {
                return GetExternalTemplate(templateType, templateId);
            }
        }

        public ExternalTemplate GetExternalTemplate(PrintTemplateType templateType, string templateId)
        {
            // TransformFields is static, so it is fetched once and shared by every instance. Clear
            // does not reset it.
            if (ExternalTemplate.TransformFields == null)
            {
                ExternalTemplate.TransformFields = DB.Call("wms.stockout.Sales.getTransformFields") as IDictionary<string, object>;
            }

            // A display name for the type, used only in the error messages below.
            var temp = BatchPrintUtils.GetNameFromType(templateType, true);
            // A type is loaded when it is absent or holds no entries, so a type with no templates
            // is queried again on every call.
            if (!externalTemplateCache.ContainsKey(templateType) || externalTemplateCache[templateType].Count == 0)
            {
                var templates = DB.Call("setting.PrintTemplate.getIspPrintTemplates", (int)templateType) as IList<object>;
                foreach (IDictionary<string, object> row in templates)
                {
                    var id = row["template_id"].ToString();
                    // custom_fields is a comma-separated list, which ExternalFieldMask scans for
                    // goods detail fields.
                    var fields = ((string)row["custom_fields"]).Split(',');
                    var t = new ExternalTemplate
                    {
                        TemplateId = id,
                        TemplateType = templateType,
                        TemplateName = (string)row["template_name"],
                        TemplateUrl = (string)row["template_url"],
                        CustomAreaUrl = (string)row["custom_area_url"],
                        PerviewUrl = (string)row["perview_url"],
                        CustomFields = fields,
                        SimpleGoodsFields = (string)row.GetValue("simple_goods_details", string.Empty),
                        FieldSeparator = (string)row.GetValue("field_separator", string.Empty),
                        GoodsSeparator = (string)row.GetValue("goods_separator", string.Empty),
                        GoodsNumSeparator = row.GetValue("goods_num_separator", 0) == null ? 0 : (int)row.GetValue("goods_num_separator", 0),
                        PageUrl = (string)row.GetValue("page_url", string.Empty),
                        simpleTableDataList = row.GetValue("simple_table_data_list", string.Empty) == null ? null : row.GetValue("simple_table_data_list", string.Empty).ToString(),
                        goodsInterval = (string)row.GetValue("goods_interval", string.Empty),
                        fieldInterval = (string)row.GetValue("field_interval", string.Empty),
                        lineBreak = row["line_break"].ToBool(),
                        frem = row["from"].ToInteger(),
                        simpleTableHighlightList = (string)row.GetValue("simple_table_highlight_list", string.Empty)
                    };
                    // Computes the template's FieldsMask from its custom fields, its simple goods
                    // list and its table data list.
                    ExternalFieldMask(fields, templateType, row["simple_goods_details"].ToString(), t);
                    if (!externalTemplateCache.ContainsKey(templateType))
                    {
                        externalTemplateCache.Add(templateType, new Dictionary<string, ExternalTemplate>());
                    }

                    // Dictionary.Add throws ArgumentException if the query returns the same
                    // template_id twice for one type.
                    externalTemplateCache[templateType].Add(id, t);                    
                }
                // Added after the database rows, so a type with no stored templates can still pass
                // the emptiness check below when it receives the built-in entry.
                addVirtualPrintingTemplate(templateType);
                if (!externalTemplateCache.ContainsKey(templateType) || externalTemplateCache[templateType].Count == 0)
                {
                    throw new Htmlayout.AlertException("系统内不存在" + temp + "打印模板,请下载并设置");
                }
            }

            // Ids that are not in the loaded set raise an alert exception rather than returning
            // null.
            var template = externalTemplateCache[templateType].GetValue(templateId, null);
            if (template == null)
            {
                throw new Htmlayout.AlertException(temp + "打印模板不存在");
            }
            return template;
        }

        /// <summary>
        /// Only one template type gets a built-in entry. The ContainsKey check lets repeated loads
        /// leave it in place without a duplicate-key error.
        /// </summary>
        private void addVirtualPrintingTemplate(PrintTemplateType templateType)
        {
            if (templateType == PrintTemplateType.WEIPINHUI)
            {
                if (!externalTemplateCache.ContainsKey(templateType))
                {
                    externalTemplateCache.Add(templateType, new Dictionary<string, ExternalTemplate>());
                }

                if (externalTemplateCache[templateType].ContainsKey("jitx_unified_id"))
                { return;
                }

                // FieldsMask is set directly. It matches what ExternalFieldMask computes for these
                // values: 2097152 is 1 << 21, this type's bit; 1 marks goods content; 16 is 1 << 4
                // for the position_no in SimpleGoodsFields.
                var t = new ExternalTemplate
                {
                    TemplateId = "jitx_unified_id",
                    TemplateType = PrintTemplateType.WEIPINHUI,
                    TemplateName = "平台模板",
                    TemplateUrl = "@url",
                    CustomAreaUrl = "@url",
                    PerviewUrl = "@url",
                    CustomFields = new string[] { "_data.simple_goods_detail_list" },
                    SimpleGoodsFields = "seq,position_no,spec_no,goods_name,num",
                    FieldSeparator = "-",
                    GoodsSeparator = "<br />",
                    GoodsNumSeparator = 0,
                    FieldsMask = 2097152 + 1 + 16,
                    PageUrl = string.Empty,
                    simpleTableDataList = string.Empty,
                    goodsInterval = string.Empty,
                    fieldInterval = string.Empty,
                    lineBreak = false,
                    frem = 1,
                    simpleTableHighlightList = string.Empty
                };
                
                externalTemplateCache[templateType].Add("jitx_unified_id", t);
            }           
        }

        /// <summary>
        /// Returns false only when frem is nonzero and oneSimpleListOnly reports false. It returns
        /// true in every other case.
        /// </summary>
        private bool processOldTableToNew(ExternalTemplate template)
        {            
            if (template.frem == 0) return true;
            if (!template.oneSimpleListOnly()) { return false; }          
            return true;
        }

        private string ExternalFieldMask(string[] fields, PrintTemplateType templateType, string simpleGoodsFields, ExternalTemplate template)
        {
            // An empty simple goods string splits into one empty entry, so none of the column
            // names below can match it.
            var simpleGoodsFieldsArray = simpleGoodsFields.Split(',');
            var simpleGoodsHashSet = new HashSet<string>(simpleGoodsFieldsArray);

            var tableGoodsHashSet = new HashSet<string>();
            if (template.simpleTableDataList != null)
            {
                tableGoodsHashSet = new HashSet<string>(template.simpleTableDataList.Split(','));
            }
            // High bits from 1 << 16 to 1 << 30 record the template type. Types missing from the
            // switch keep 0 there.
            var mask = 0;
            switch (templateType)
            {
                case PrintTemplateType.CAINIAO:
                    mask = 1 << 30;
                    break;
                case PrintTemplateType.PDD:
                    mask = 1 << 29;
                    break;
                case PrintTemplateType.YUNJI:
                    mask = 1 << 28;
                    break;
                case PrintTemplateType.JD:
                    mask = 1 << 25;
                    break;
                case PrintTemplateType.DOUYIN:
                    mask = 1 << 27;
                    break;
                case PrintTemplateType.MEITUAN:
                    mask = 1 << 26;
                    break;
                case PrintTemplateType.KUAISHOU:
                    mask = 1 << 24;
                    break;
                case PrintTemplateType.WEIPINHUI:
                    mask = 1 << 21;
                    break;
                case PrintTemplateType.TXHJ:
                    mask = 1 << 23;
                    break;
                case PrintTemplateType.HUAWEI:
                    mask = 1 << 22;
                    break;
                case PrintTemplateType.XIAOHONGSHU:
                    mask = 1 << 20;
                    break;
                case PrintTemplateType.WXVIDEO:
                    mask = 1 << 19;
                    break;
                case PrintTemplateType.YOUZAN:
                    mask = 1 << 18;
                    break;
                case PrintTemplateType.DEWU:
                    mask = 1 << 17;
                    break;
                case PrintTemplateType.AKC:
                    mask = 1 << 16;
                    break;
            }
            foreach (var field in fields)
            {
                // Only goods detail fields or the simple goods list field count. Without one, the
                // simple and table column sets are never applied and only the type bit remains.
                if (!field.StartsWith("_data.goods.detail[i]") && !field.Equals("_data.simple_goods_detail_list"))
                {
                    continue;
                }
                mask |= 1; // 包含已开打印机模板携带商品信息
                // Each check below is tested on its own, so one field may set several bits, and
                // the simple and table sets are tested on every pass.
                if (field == "_data.goods.detail[i].price" || simpleGoodsHashSet.Contains("price") || tableGoodsHashSet.Contains("price"))
                {
                    mask |= 1 << 2;
                }
                // The field name uses sales_price, while the simple and table lists are checked
                // for sale_price.
                if (field == "_data.goods.detail[i].sales_price" || simpleGoodsHashSet.Contains("sale_price") || tableGoodsHashSet.Contains("sale_price"))
                {
                    mask |= 1 << 3;
                }
                if (field == "_data.goods.detail[i].position_no" || simpleGoodsHashSet.Contains("position_no") || tableGoodsHashSet.Contains("position_no"))
                {
                    mask |= 1 << 4;
                }
                if (field == "_data.goods.detail[i].batch_no" || simpleGoodsHashSet.Contains("batch_no") || tableGoodsHashSet.Contains("batch_no"))
                {
                    mask |= 1 << 5;
                }
                if (field == "_data.goods.detail[i].expire_date" || simpleGoodsHashSet.Contains("expire_date") || tableGoodsHashSet.Contains("expire_date"))
                {
                    mask |= 1 << 6;
                }
                if (field == "_data.goods.detail[i].gift_type" || field == "_data.goods.detail[i].is_gift" || field == "_data.goods.detail[i].gift_num" ||
                            simpleGoodsHashSet.Contains("gift_type") || simpleGoodsHashSet.Contains("is_gift") || simpleGoodsHashSet.Contains("gift_num") ||
                            tableGoodsHashSet.Contains("gift_type") || tableGoodsHashSet.Contains("is_gift") || tableGoodsHashSet.Contains("gift_num"))
                {
                    mask |= 1 << 7;
                }
                if (field == "_data.goods.detail[i].api_goods_spec" || simpleGoodsHashSet.Contains("api_goods_spec") || tableGoodsHashSet.Contains("api_goods_spec"))
                {
                    mask |= 1 << 8;
                }
            }

            // The mask is stored on the template. The empty string returned is the same for every
            // input.
            template.FieldsMask = mask;
            return string.Empty;
        }

        /// <summary>
        /// Called by the service cache for each LOCAL template. Every template gets a tag, so
        /// GetFieldsMask can read one.
        /// </summary>
        public void PrepareTemplate(LorreZo.Service.PrintTemplate template)
        {
            SalesTemplateTag tag = null;
            // A template with neither goods table gets mask 0, with no goods bit set.
            if (!template.ContainTable("details") && !template.ContainTable("details_goods"))
            {
                tag = new SalesTemplateTag
                {
                    fieldMask = 0
                };
                template.Tag = tag;
                return;
            }
            // Only the details table is tested, so a template with only details_goods ends with
            // mask 1. A details table with price and batch_no columns gives 1 | 4 | 32 = 37.
            var fieldMask = 1; // 包含已开打印机模板携带商品信息
            if (template.TableRowTest("details", "[field='price']"))
            {
                fieldMask |= 1 << 2;
            }

            if (template.TableRowTest("details", "[field='defect']"))
            {
                // Bit 1 (defect) and bit 9 (logistics_no_list) are set only for LOCAL templates.
                // ExternalFieldMask never sets them.
                fieldMask |= 1 << 1;
            }

            if (template.TableRowTest("details", "[field='sale_price']"))
            {
                fieldMask |= 1 << 3;
            }

            if (template.TableRowTest("details", "[field='position_no']"))
            {
                fieldMask |= 1 << 4;
            }

            if (template.TableRowTest("details", "[field='batch_no']"))
            {
                fieldMask |= 1 << 5;
            }

            if (template.TableRowTest("details", "[field='expire_date']"))
            {
                fieldMask |= 1 << 6;
            }

            if (template.TableRowTest("details", "[field='gift_type'],[field='is_gift'],[field='gift_num']"))
            {
                fieldMask |= 1 << 7;
            }

            if (template.TableRowTest("details", "[field='api_goods_spec']"))
            {
                fieldMask |= 1 << 8;
            }

            if (template.TableRowTest("details", "[field='logistics_no_list']"))
            {
                fieldMask |= 1 << 9;
            }
            tag = new SalesTemplateTag
            {
                fieldMask = fieldMask
            };
            template.Tag = tag;
        }

        /// <summary>
        /// Unlike PrepareTemplate, this leaves bit 0 unset and checks only position, batch and
        /// expiry. position_no plus expire_date gives 16 + 64 = 80.
        /// </summary>
        public static int GetStockoutFieldMask(LorreZo.Service.PrintTemplate template)
        {
            if (!template.ContainTable("details") && !template.ContainTable("details_goods"))
            {
                return 0;
            }
            var fieldMask = 0;

            if (template.TableRowTest("details", "[field='position_no']"))
            {
                fieldMask |= 1 << 4;
            }

            if (template.TableRowTest("details", "[field='batch_no']"))
            {
                fieldMask |= 1 << 5;
            }

            if (template.TableRowTest("details", "[field='expire_date']"))
            {
                fieldMask |= 1 << 6;
            }
            return fieldMask;
        }

        public void Clear()
        {
            internalTemplateCache.Clear();
            externalTemplateCache.Clear();
        }

        /// <summary>
        /// Expects a LOCAL template's Tag to be a SalesTemplateTag, as PrepareTemplate sets it. Any
        /// object that is not a PrintTemplate is read as an ExternalTemplate.
        /// </summary>
        public static int GetFieldsMask(object template)
        {
            if (template is LorreZo.Service.PrintTemplate)
            {
                return ((template as LorreZo.Service.PrintTemplate).Tag as SalesTemplateTag).fieldMask;
            }
            else
            {
                return (template as ExternalTemplate).FieldsMask;
            }
        }

        public static bool IsValidTemplateId(string templateId)
        {
            // Null, empty and "0" are rejected. Any other string passes, including non-numeric
            // ones.
            if (string.IsNullOrEmpty(templateId)
               || templateId == "0")
            {
                return false;
            }
            return true;
        }
    }
}
