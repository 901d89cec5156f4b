/*
 * Plain data record for pack printing: spec id, counts, box number and names, with no behavior.
 */
namespace LorreZo.Control
{
    public class StockPackPrintModel
    {
        public int specId;
        public int goodsNum;
        public int num;
        public int boxNum;
        public int boxNo;
        public string boxName;
        public string goodsName;
        public string specName;
    }
}
