/*
 * Holds the merchant number passed to the logistics-add dialog, plus an update flag read back
 * afterwards.
 */
using LorreZo.Control;
using Htmlayout;
using LorreZo.Model;
using CommonUtil;
using System.Security.Cryptography;

namespace LorreZo.Control
{
    class GxmdLogisticsAddParams
    {
        public string userMerchantNo;
        public bool updateStatus;
    }

   
}
