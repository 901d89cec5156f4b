/*
 * Carries a platform goods id, image url and mode flag into GoodsSpecMatchWindow, which writes the
 * chosen spec's id, names and numbers back.
 */
using Htmlayout;
using LorreZo.Model;
using LorreZo.Service;

namespace LorreZo.Control
{
    class ApiGoodsMatchParams
    {
        public long apiGoodsId;
        public string url;
        public bool match;
        public int targetId;
        public string goodsName;
        public string goodsNo;
        public string specName;
        public string specNo;
    }
}
