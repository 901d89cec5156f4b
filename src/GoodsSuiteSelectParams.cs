using System.Collections.Generic;
using CommonUtil;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    public class GoodsSuiteSelectParams
    {
        /// <summary>
        /// 是否允许选择多条记录
        /// </summary>
        public bool Multiple = false;
        /// <summary>
        /// 选择多条组合装时是否显示提示
        /// </summary>
        public bool ShowTip = false;
        /// <summary>
        /// Marks a batch operation; CountNum gives the required number of suites for it.
        /// </summary>
        public bool isBatchOperate=false;
        /// <summary>
        /// 进行批量续费操作时,组合装规定数目
        /// </summary>
        public int CountNum;

        /// <summary>
        /// 是否在左下角显示已选择的套装
        /// </summary>
        public bool ShowSelectedSuite = false;
        public bool ShowSuiteDetail = false;
        public List<int> SelectedSuiteIdList = null;

        /// <summary>
        /// 1、查询哪些货品是组合装
        /// 2、查询货品id数据源， {spec_id, is_suite, num }
        /// </summary>
        public int type;        
        //1、点击货品选择组合装 
        //2、查询和类型是1一样，需要在搜索条件中增加  是否组合装 放满
        //3、类型是2与类型1一样

        /// <summary>
        /// 是否需要输入数量
        /// </summary>
        public bool WithNumber = false;
        /// <summary>
        /// 是否需要备注
        /// </summary>
        public bool WithRemark = false;
        public int GoodsType = 0;

        /// <summary>
        /// 排除的组合装类型
        /// </summary>
        public List<int> ExcludeGoodsTypes;
        
        public GoodsSuiteBriefInfo SuiteInfo;
        
        public List<GoodsSuiteBriefInfo> SuiteInfoList;

        /// <summary>
        /// Quantities entered per chosen suite when WithNumber is set.
        /// </summary>
        public List<decimal> Numbers;

        public bool isFxRelation = false;

        /// <summary>
        /// Remarks entered per chosen suite when WithRemark is set.
        /// </summary>
        public List<string> Remarks;
        
    }
}
