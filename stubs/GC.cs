// Stand-in for GC.WaitForFullGCComplete(), which Mono does not implement (it throws
// NotImplementedException). Both services call GC.Collect() and GC.WaitForFullGCComplete() from
// namespace BLL.Workers, where this class is found before System.GC.
using System;

namespace BLL.Workers
{
    internal static class GC
    {
        public static void Collect()
        {
            System.GC.Collect();
        }

        /// <summary>
        /// What .NET Framework returns when nothing has registered for full-GC notification, as here.
        /// </summary>
        public static GCNotificationStatus WaitForFullGCComplete()
        {
            return GCNotificationStatus.NotApplicable;
        }
    }
}
