/*
 * Field-only container for six integers, a query parameter dictionary, a list of
 * pickWallUnfoldDetail and a zone dictionary; it has no logic, so callers fill and read it
 * directly.
 */
using System.Collections.Generic;

namespace LorreZo.Control {
    public class pickWallUnfoldParams {
        public int subZoneId;
        public int row;
        public int wallPos;
        public int nowShelfDir;
        public int height;
        public int width;

        public Dictionary<string, object> queryParams;
        public List<pickWallUnfoldDetail> dataList;
        public IDictionary<string, object> zoneDist;
    }
}
