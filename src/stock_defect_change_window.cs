/*
 * Two value types whose equality and hash codes are built from their fields, so equal values match
 * as keys in hashed collections. GoodsSpec compares spec number and serial number. SpecSn compares
 * spec id, defect flag, batch, position and expiry date.
 */
using System.Collections.Generic;
using Htmlayout;
using CommonUtil;
using LorreZo.Service;
using LorreZo.Model;

namespace LorreZo.Control
{
    class GoodsSpec
    {
        public string specNo;
        public string sn;

        public override bool Equals(object obj)
        {
            // Objects of a different runtime type, subclasses included, never compare equal.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            GoodsSpec p = (GoodsSpec)obj;
            return specNo == p.specNo && sn == p.sn;
        }

        public override int GetHashCode()
        {
            int result = (specNo != null ? specNo.GetHashCode() : 0);
            // The hash mixes the fields with a factor of 31 in int arithmetic that wraps on
            // overflow by default. A null field counts as 0.
            result = 31 * result + (sn != null ? sn.GetHashCode() : 0);
            return result;
        }
    }

    class SpecSn
    {
        public int specId;
        public bool defect;
        public int batchId;
        public int positionId;
        public string expireDate = string.Empty;
        public List<GoodsSpec> snList = new List<GoodsSpec>();
        public override bool Equals(object obj)
        {
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            SpecSn p = (SpecSn)obj;
            // snList is left out, so two entries that differ only in their serial lists are equal.
            return specId == p.specId && defect == p.defect && batchId == p.batchId && expireDate == p.expireDate && positionId == p.positionId;
        }

        public override int GetHashCode()
        {
            int result = (specId != 0 ? specId.GetHashCode() : 0);
            // Example: specId 5, defect true, batchId 0 and positionId 0 give 156, then 4836, then
            // 149916, then 4647396 before the expiry date's hash is added.
            result = 31 * result + (defect ? 1 : 0);
            result = 31 * result + (batchId != 0 ? batchId.GetHashCode() : 0);
            result = 31 * result + (positionId != 0 ? positionId.GetHashCode() : 0);
            result = 31 * result + (expireDate != null ? expireDate.GetHashCode() : 0);
            return result;
        }
    }

}
