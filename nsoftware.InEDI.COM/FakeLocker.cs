/*
 * Hands out a newly created object on every access to Instance.
 */
using System;

namespace nsoftware.InEDI.COM
{
	class FakeLocker
	{
    public static Object Instance
    {
      get
      {
        return new Object();
      }
    }
  }
}
