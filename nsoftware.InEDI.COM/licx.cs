/*
 * Holds the runtime license string that the COM sender and receiver facades assign.
 */
namespace nsoftware.InEDI.COM
{
  static class licx
  {
    internal const string RuntimeLicense = "YOUR_RUNTIME_LICENSE";
  }
}
