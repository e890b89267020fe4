/*
 * Certificate store kinds for COM callers, valued zero through four in order.
 */
namespace nsoftware.InEDI.COM
{
  public enum CertStoreTypes
  {
    sstUser,
    sstMachine,
    sstPFXFile,
    sstPFXBlob,
    sstPEMKey
  }
}
