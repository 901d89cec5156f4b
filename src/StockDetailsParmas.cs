/*
 * Carries arguments into the stock details dialog (warehouse, spec, defect flag) and, once a row
 * is picked, that row's position, batch and date values back out.
 */
using System;

namespace LorreZo.Control
{
    internal class StockDetailsParmas
    {
        public int warehouseID = 0;
        public int specID = 0;
        public bool defect = false;
        public int positionID = 0;
        public string positionNO = String.Empty;
        public string expireDate = String.Empty;
        public string day = String.Empty;
        public int batchID = 0;
        public string batchNO = String.Empty;
        public string productionDate;
    }
}
