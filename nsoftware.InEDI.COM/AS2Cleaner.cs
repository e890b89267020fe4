/*
 * Creating an instance forces a full garbage collection, waits for pending finalizers, then
 * collects again to reclaim objects those finalizers released.
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Permissions;

namespace nsoftware.InEDI.COM
{
	[Guid("AEDB80CE-6313-3C32-9D52-193DB1773E71")]
  [ClassInterface(ClassInterfaceType.AutoDual)]
  public class AS2Cleaner
  {
    object locker() { return FakeLocker.Instance; }
    public AS2Cleaner()
    {
      lock (locker())
      {
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        System.GC.Collect();
      }
    }
  }

}
