/*
 * Holds the print-template data that the printing code shares. SalesTemplateTag defines bit flags
 * for template fields and for platform-exclusive templates. ExternalTemplate describes one
 * template: its URLs, custom fields, goods-line separators and table-print settings. It also
 * carries static lookup tables that rename older order and goods field names to newer ones, a set
 * of special field suffixes, and a TransformFields map that starts as null. oneSimpleListOnly
 * counts the goods-detail table fields once and caches the count in simpleTableCount.
 */
using System.Collections.Generic;
using System;
using CommonUtil;
using Htmlayout;

namespace LorreZo.Control
{
    /// <summary>
    /// Field flags take one low bit each, from 0x1 to 0x200, so they combine with bitwise OR; for
    /// example FIELD_PRICE | FIELD_BATCH_NO gives 0x24. MASK_NON_FIELDS covers the bits 0x70000000,
    /// which contain exactly the three platform masks 0x40000000, 0x20000000 and 0x10000000. The
    /// other platform masks, from 0x08000000 down to 0x00010000, lie outside that range, so
    /// MASK_FIELDS, being its complement, includes those bits.
    /// </summary>
    public class SalesTemplateTag
    {
        public int fieldMask;
        /// <summary>
        /// FIELD_ANY is bit 0; each following flag doubles the value.
        /// </summary>
        public const int FIELD_ANY = 0x00000001;
        public const int FIELD_DEFECT = 0x00000002;
        public const int FIELD_PRICE = 0x00000004;
        public const int FIELD_SALE_PRICE = 0x00000008;
        public const int FIELD_POSITION_NO = 0x00000010;
        public const int FIELD_BATCH_NO = 0x00000020;
        public const int FIELD_EXPIRE_DATE = 0x00000040;
        public const int FIELD_GIFT = 0x00000080;
        public const int FIELD_API_SPEC_NAME = 0x00000100;
        public const int FIELD_LOGISTICS_LIST = 0x00000200;

        /// <summary>
        /// 非字段标记，平台独占打印模板
        /// </summary>
        public const int MASK_NON_FIELDS = unchecked(0x70000000);

        /// <summary>
        /// 字段标记掩码
        /// </summary>
        public const int MASK_FIELDS = ~MASK_NON_FIELDS;

        /// <summary>
        /// 菜鸟打印模板
        /// </summary>
        public const int MASK_CAINIAO = 0x40000000;

        /// <summary>
        /// 京东打印模板
        /// </summary>
        public const int MASK_JD = 0x02000000;

        /// <summary>
        /// 抖音打印模板
        /// </summary>
        public const int MASK_DOUYIN = 0x08000000;

        /// <summary>
        /// 拼多多模板
        /// </summary>
        public const int MASK_PDD = 0x20000000;

        /// <summary>
        /// 云集模板
        /// </summary>
        public const int MASK_YUNJI = 0x10000000;

        /// <summary>
        /// 美团物流单
        /// </summary>
        public const int MASK_MEITUAN = 0x04000000;

        /// <summary>
        /// 快手物流单
        /// </summary>
        public const int MASK_KUAISHOU = 0x01000000;

        /// <summary>
        /// 唯品会物流单
        /// </summary>
        public const int MASK_WEIPIUHUI = 0x00200000;

        /// <summary>
        /// 唐小僧物流单
        /// </summary>
        public const int MASK_TXHJ = 0x00800000;

        /// <summary>
        /// 华为物流单
        /// </summary>
        public const int MASK_HUAWEI = 0x00400000;

        /// <summary>
        /// 小红书物流单
        /// </summary>
        public const int MASK_XIAOHONGSHU = 0x00100000;

        /// <summary>
        /// 视频号物流单
        /// </summary>
        public const int MASK_WXVIDEO = 0x00080000;

        /// <summary>
        /// 有赞电子面单
        /// </summary>
        public const int MASK_YOUZAN = 0x00040000;

        /// <summary>
        /// 得物物流单
        /// </summary>
        public const int MASK_DEWU = 0x00020000;

        /// <summary>
        /// 爱库存物流单
        /// </summary>
        public const int MASK_AKC = 0x00010000;  // 爱库存物流单
    }
    /// <summary>
    /// Plain data holder for one template; only oneSimpleListOnly has logic, and it reads
    /// CustomFields.
    /// </summary>
    public class ExternalTemplate
    {
        public PrintTemplateType TemplateType;
        public string TemplateId;
        public string TemplateName;
        public string TemplateUrl;
        public string CustomAreaUrl;//自定义区域
        public string PerviewUrl;//自定义图片
        /// <summary>
        /// Field names placed on the template; oneSimpleListOnly scans this array for the
        /// goods-detail table entry.
        /// </summary>
        public string[] CustomFields;
        /// <summary>
        /// Bit set that pairs with the SalesTemplateTag constants.
        /// </summary>
        public int FieldsMask;
        public string SimpleGoodsFields = null;//商品单行字段
        public string FieldSeparator = null;//商品单行字段分割符
        public string GoodsSeparator = null;//商品字段之间分割符
        public int GoodsNumSeparator;//商品数量小数位 
        public string PageUrl;// 京东条码模板信息
        public int frem;
        public string simpleTableDataList = null;//表格打印明细

        public string goodsInterval = null; //商品间隔符
        public string fieldInterval = null;
        public bool lineBreak = false;
        public string simpleTableHighlightList = null;//表格打印高亮
        /// <summary>
        /// The value -1 means not counted yet; any other value is the cached result of
        /// oneSimpleListOnly.
        /// </summary>
        public int simpleTableCount = -1;//表格打印数量

        /// <summary>
        /// Returns true when CustomFields holds zero or one goods-detail table field. The count is
        /// worked out only on the first call and then cached, so later changes to CustomFields are
        /// not seen unless simpleTableCount is set back to -1.
        /// </summary>
        public bool oneSimpleListOnly()
        {
            if(this.simpleTableCount != -1)
            {
                return this.simpleTableCount <= 1;
            }
            // Resetting to 0 before counting turns the -1 sentinel into a real count.
            this.simpleTableCount = 0;
            foreach (var field in this.CustomFields)
            {        
                // This is an exact, case-sensitive match; two such entries give a count of 2 and a
                // false result.
                if (field.Equals("_data.simple_goods_detail_list"))
                {
                    this.simpleTableCount++;
                }
            }
            return this.simpleTableCount <= 1;
        }
        /// <summary>
        /// 淘系v2字段到v3字段的转换
        /// </summary>
        public static readonly Dictionary<string, string> OrderFieldFromV2 = new Dictionary<string, string>
        {
            { "account_nick", "shop_account_nick" },
            { "website", "shop_website" },
            { "mobile", "shop_mobile" },
            { "telno", "shop_telno" },
            { "contact", "shop_contact" },
            { "address", "shop_address" },
            { "zip", "shop_zip" },
            { "remark", "shop_remark" },
            { "picker_id", "picker_name" },
            { "so_flag_id", "so_flag_name" },
            { "package_id", "package_name" },
            { "st_flag_id", "st_flag_name" }
        };

        /// <summary>
        /// 特殊字段
        /// </summary>
        public static readonly HashSet<string> OrderFieldSuffix = new HashSet<string>
        {
            "_qrcode"     //二维码
        };

        /// <summary>
        /// v2->v3商品字段
        /// </summary>
        public static readonly Dictionary<string, string> GoodsFieldFromV2 = new Dictionary<string, string>
        {
            { "brand_id", "brand_name" },
            { "class_id", "class_name" },
            { "total_amount", "share_amount" },
            { "aux_unit", "aux_unit_name" },
            { "unit", "unit_name" }
        };

        /// <summary>
        /// 字段转换信息
        /// </summary>
        public static IDictionary<string, object> TransformFields = null;
    }
}
