/*
 * Plain public-field data holders passed between goods lookups and windows. GoodsFacade fills
 * GoodsBriefInfo in one of two shapes. A single-target result sets TargetId, IsSuite, SnType,
 * TargetNum and possibly scCodeInfo, while a multi-spec fuzzy result sets isList and GoodsInfos
 * instead. The remaining classes carry spec, suite, provider, platform-goods, distribution and
 * containment details.
 */
using System.Collections.Generic;

namespace LorreZo.Model
{
    /// <summary>
    /// Callers should check isList first: when it is true, GoodsFacade fills only GoodsInfos, and
    /// the single-target fields keep their defaults.
    /// </summary>
    public class GoodsBriefInfo
    {
        public int TargetId;
        public bool IsSuite;
        public GoodsSnType SnType;
        public int TargetNum;
        /// <summary>
        /// Null unless the scanned row had scan_type 2.
        /// </summary>
        public ScCodeInfo scCodeInfo;
        public bool isList;
        /// <summary>
        /// Set only for list results, where each entry holds one chosen target and its suite flag.
        /// </summary>
        public List<ScanGoodsInfo> GoodsInfos;
    }

    public class ScanGoodsInfo
    {
        public int TargetId;
        public bool IsSuite;
    }

    /// <summary>
    /// Each id is 0 when the scanned row lacked that column or held null in it.
    /// </summary>
    public class ScCodeInfo
    {
        public int positionId;
        public int stockinId;
        public int stockoutId;
    }

    public class GoodsSpecBriefInfo
    {
        public int SpecId;
        public string SpecNO;
        public string SpecName;
        public string SpecCode;
        public string Barcode;
        public string GoodsNO;
        public string GoodsName;
        public string ShortName;
        public int GoodsId;
        public bool Defect;
        public int ValidityDays;
        public string ImgUrl;
        public decimal Length;
        public decimal Width;
        public decimal Heigth;
    }

    public class ApiGoodsBriefInfo
    {
        public int recId;
        public string ShopName;
        public string GoodsName;
        public string SpecName;
        public string OuterId;
        public string SpecOuterId;
        public string GoodsId;
        public string SpecId;
    }

    public class ProviderSpecBriefInfo
    {
        public int ProviderId;
        public int SpecId;
        public string SpecNO;
        public string SpecName;
        public string SpecCode;
        public string GoodsNO;
        public string GoodsName;
        public int GoodsId;
        public bool Defect;
    }

    public class GoodsDrpBriefInfo
    {
        public int DrpId;
        public string DrpNO;
        public decimal DrpNum;
    }

    public class GoodsSuiteBriefInfo
    {
        public int SuiteId;
        public string SuiteNO;
        public string SuiteName;
        public string ShortName;
        public string Barcode;
        public decimal Length;
        public decimal Width;
        public decimal Heigth;
    }

    public class GoodsSpecContainsInfo
    {
        public int SpecId;
        public int CompareType;
        public int Num;
    }

    public class GoodsGoodsBriefInfo
    {
        public int GoodsId;
        public string GoodsNO;
        public string GoodsName;
        public string ShortName;
        public string Alias;
        public string ClassName;
        public string BrandName;
        public string SpecCount;
    }
}
