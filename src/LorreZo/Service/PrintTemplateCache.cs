/*
 * Caches loaded print templates per template id and printer name, loading each on its first
 * request and disposing them all on Clear or Dispose.
 */
using System;
using System.Collections.Generic;

namespace LorreZo.Service
{
    public class PrintTemplateCache : IDisposable
    {
        private Dictionary<string, PrintTemplate> templates = new Dictionary<string, PrintTemplate>();

        public PrintTemplateCache()
        {
        }

        public PrintTemplate Get(int templateId, string printerName, Action<PrintTemplate> init = null)
        {
            // For example, id 5 and printer "P1" give the key "5__P1".
            var key = templateId + "__" + printerName;
            if (templates.ContainsKey(key)) return templates[key];

            var t = PrintTemplate.Load(templateId, printerName);
            templates[key] = t;
            // The init callback runs only on a first load, after caching, so cache hits never run
            // it.
            if (init != null) init(t);
            return t;
        }

        public void Clear()
        {
            foreach (var t in templates)
                t.Value.Dispose();
            // Emptying after disposal keeps disposed templates from being returned by Get.
            templates.Clear();
        }

        public void Dispose()
        {
            this.Clear();
            GC.SuppressFinalize(this);
        }
    }
}
