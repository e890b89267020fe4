/*
 * COM compression choices, cast by value to the library's own enum.
 */
namespace nsoftware.InEDI.COM
{
  public enum CompressionFormats
  {
    cfNone,
    cfZLIB
  }
}
