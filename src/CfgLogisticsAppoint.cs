/*
 * Holds two public integer fields, a record id and an order type.
 */
namespace LorreZo.Control
{
    class CfgLogisticsAppoint
    {
        public int RecId;
        public int OrderType;
    }
}
