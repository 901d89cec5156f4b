/*
 * Carries area selection data down to district level: items pair province, city and district ids
 * with names, and params add a title, an allArea flag and the selection.
 */
using System;
using System.Collections.Generic;
using Htmlayout;
using LorreZo.Model;

namespace LorreZo.Control
{
    class AddressNewItem
    {
        public int ProvinceId;
        public int CityId;
        public int DistrictId;
        public String ProvinceName;
        public String CityName;
        public String DistrictName;
    }
    class AreaSelectNewParams
    {
        public String Title = null;
		public Boolean allArea = false;
        public List<AddressNewItem> SelectedArea = null;
    }
}
