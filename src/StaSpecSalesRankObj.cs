using System;
using System.Runtime.InteropServices;

namespace LorreZo.Control
{
    /// <summary>
    /// The object a statistics chart page reaches as window.external: the page calls DrawOver
    /// when it has finished drawing, and the window may then load the next chart.
    /// </summary>
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDispatch)]
    public class StaSpecSalesRankObj
    {
        private Action drawOver;

        public StaSpecSalesRankObj(Action drawOver)
        {
            this.drawOver = drawOver;
        }

        public void DrawOver()
        {
            drawOver();
        }
    }
}
