using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using nsoftware.InEDI;
using Microsoft.Win32;

namespace nsoftware.InEDI.COM
{
	[Guid("00242CF5-9592-340C-9234-CA42DB1187FF")]
  [ClassInterface(ClassInterfaceType.AutoDual)]
  public class AS2Receiver
  {
    // Never define finalizers in the COM facade objects. A race condition may occur.
    // All clean-up must be handled by the AS2Cleaner object.

    object locker() { return FakeLocker.Instance; }

    /// <summary>
    /// The registry override is applied after licensing, so a missing key or value leaves the
    /// component's default log folder in place.
    /// </summary>
    public AS2Receiver() : base()
    {
      lock (locker())
      {
        m_receiver = new As2receiver();
        m_receiver.RuntimeLicense = licx.RuntimeLicense;
      }
      // Overriding settings in the Registry
      try
      {
        RegistryKey rkLocal = Registry.LocalMachine;
        using (RegistryKey rkAS2Settings = rkLocal.OpenSubKey("SOFTWARE\\CaldaVel Inc.\\EFT Server 5.0\\AS2"))
        {
          // If the key or value is absent, a NullReferenceException here is swallowed by the empty
          // catch below.
          string strSetting = rkAS2Settings.GetValue("LogDirectory").ToString();
          lock (locker())
          {
            m_receiver.LogDirectory = strSetting;
          }
        }
      }
      catch (Exception) { }
    }

    nsoftware.InEDI.As2receiver m_receiver = null;

    #region COM Properties (Write-Only)

    /// <summary>
    /// The certificate bytes are read as a PEM key blob, and "*" selects any subject in it.
    /// </summary>
    public void SetCertificate(byte[] certificate, String password)
    {
      lock (locker())
      {
        m_receiver.Certificate = new nsoftware.InEDI.Certificate(nsoftware.InEDI.CertStoreTypes.cstPEMKeyBlob, certificate, password, "*");
      }
    }

    public byte[] SignerCert
    {
      set
      {
        lock (locker())
        {
          // Each assignment replaces the previously set signer certificate.
          m_receiver.SignerCert = new nsoftware.InEDI.Certificate(value);
        }
      }
    }

    public String RequestHeaders
    {
      set
      {
        lock (locker())
        {
          m_receiver.RequestHeadersString = value;
        }
      }
    }

    public String Request
    {
      set
      {
        lock (locker())
        {
          // The request may be supplied as text here or as bytes through RequestB.
          m_receiver.Request = value;
        }
      }
    }

    public byte[] RequestB
    {
      set
      {
        lock (locker())
        {
          m_receiver.RequestB = value;
        }
      }
    }

    public String IncomingDir
    {
      set
      {
        lock (locker())
        {
          m_receiver.IncomingDirectory = value;
        }
      }
    }

    #endregion

    /// <summary>
    /// Gets Message ID of the AS2 request.
    /// </summary>
    public String MessageID
    {
      get
      {
        lock (locker())
        {
          return m_receiver.MessageId;
        }
      }
    }

    /// <summary>
    /// Gets AS2 ID of the partner that sends the request.
    /// </summary>
    public String AS2From
    {
      get
      {
        lock (locker())
        {
          return m_receiver.AS2From;
        }
      }
    }

    /// <summary>
    /// Gets AS2 ID where the request is sent to.
    /// </summary>
    public String AS2To
    {
      get
      {
        lock (locker())
        {
          return m_receiver.AS2To;
        }
      }
    }

    /// <summary>
    /// Gets EDI Type of the AS2 request.
    /// </summary>
    public String EDIType
    {
      get
      {
        lock (locker())
        {
          // EDIData is read without a null check, so this relies on the request having been parsed
          // or processed.
          return m_receiver.EDIData.EDIType;
        }
      }
    }

    /// <summary>
    /// Gets the name of the file where the EDI message is extracted in the local file system.
    /// </summary>
    public String EDIFile
    {
      get
      {
        lock (locker())
        {
          return m_receiver.EDIData.Filename;
        }
      }
    }

    /// <summary>
    /// Gets the number of attachments in the request.
    /// </summary>
    public int AttachmentCount
    {
      get
      {
        lock (locker())
        {
          return m_receiver.Attachments.Count;
        }
      }
    }

    /// <summary>
    /// Gets compression format of the AS2 message.
    /// </summary>
    public CompressionFormats CompressionFormat
    {
      get
      {
        lock (locker())
        {
          return (CompressionFormats)m_receiver.CompressionFormat;
        }
      }
    }

    /// <summary>
    /// Gets MDNDeliveryOption of the AS2 message.
    /// </summary>
    public String ReceiptDeliveryOption
    {
      get
      {
        lock (locker())
        {
          return m_receiver.ReceiptDeliveryOption;
        }
      }
    }

    /// <summary>
    /// Gets MDN To URL of the AS2 message.
    /// </summary>
    public String MDNTo
    {
      get
      {
        lock (locker())
        {
          return m_receiver.MDNTo;
        }
      }
    }

    /// <summary>
    /// Gets Headers of the receipt MDN.
    /// </summary>
    public String MDNReceiptHeaders
    {
      get
      {
        lock (locker())
        {
          // Before a receipt exists this returns an empty string rather than null.
          return m_receiver.MDNReceipt != null ? m_receiver.MDNReceipt.Headers : "";
        }
      }
    }

    /// <summary>
    /// Gets Content of the receipt MDN.
    /// </summary>
    public String MDNReceiptContent
    {
      get
      {
        lock (locker())
        {
          return m_receiver.MDNReceipt != null ? m_receiver.MDNReceipt.Content : "";
        }
      }
    }

    /// <summary>
    /// Gets Content of the receipt MDN.
    /// </summary>
    public byte[] MDNReceiptContentB
    {
      get
      {
        lock (locker())
        {
          // Without a receipt this returns an empty array, so COM callers always get an array.
          return m_receiver.MDNReceipt != null ? m_receiver.MDNReceipt.ContentB : new byte[] { };
        }
      }
    }

    /// <summary>
    /// Gets MIC of the MDN.
    /// </summary>
    public String MDNMICValue
    {
      get
      {
        lock (locker())
        {
          return m_receiver.MDNReceipt != null ? m_receiver.MDNReceipt.MICValue : "";
        }
      }
    }

    /// <summary>
    /// Gets scanning result of the request.
    /// </summary>
    public int ScanResult
    {
      get
      {
        lock (locker())
        {
          // Returns whatever scan result the receiver reports after processing.
          return m_receiver.ScanResult;
        }
      }
    }

    /// <summary>
    /// Gets the filename of the specified attachment which gets extracted in local file system.
    /// </summary>
    public String Attachment(int index)
    {
      lock (locker())
      {
        // The index is one-based for COM callers; 1 maps to element 0, and out-of-range values
        // give an empty string.
        return index >= 1 && index <= m_receiver.Attachments.Count ? m_receiver.Attachments[index - 1].Filename : "";
      }
    }

    /// <summary>
    /// Gets the content type of the specified attachment.
    /// </summary>
    public String AttachmentType(int index)
    {
      lock (locker())
      {
        // Uses the same one-based indexing and empty-string fallback as Attachment.
        return index >= 1 && index <= m_receiver.Attachments.Count ? m_receiver.Attachments[index - 1].ContentType : "";
      }
    }

    #region COM Methods

    /// <summary>
    /// Parses the raw AS2 HTTP request fed in via the Request property.
    /// </summary>
    public void ParseRequest()
    {
      lock (locker())
      {
        // Call after setting Request or RequestB, and RequestHeaders, so the parsed fields become
        // readable.
        m_receiver.ParseRequest();
      }
    }

    /// <summary>
    /// Processes the AS2 request after RequestHeaders and Request have been set correctly.
    /// </summary>
    public void ProcessRequest()
    {
      lock (locker())
      {
        m_receiver.ProcessRequest();
      }
    }

    /// <summary>
    /// Creates a MDN receipt to the newly received request.
    /// </summary>
    public void CreateMDNReceipt(String text)
    {
      lock (locker())
      {
        // The first two arguments are passed empty, and only the caller's text reaches the
        // receipt.
        m_receiver.CreateMDNReceipt("", "", text);
      }
    }

    public String Config(String strConfigurationString)
    {
      lock (locker())
      {
        // Passes a configuration string straight through and returns the component's reply.
        return m_receiver.Config(strConfigurationString);
      }
    }
    #endregion
  }
}
