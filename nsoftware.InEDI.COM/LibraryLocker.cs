/*
 * Returns the same static object, created once with the class, on every access.
 */
using System;
using System.Runtime;
using System.Security.Permissions;
using nsoftware.InEDI;
using Microsoft.Win32;

namespace nsoftware.InEDI.COM
{
	class LibraryLocker
	{
		public static Object Instance { get { return ms_instance; } }

    static Object ms_instance = new Object();
	}
}
