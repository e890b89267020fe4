/*
 * Exposes an AS2 sender component to COM callers through write-only settings, read-only results
 * and a few methods, each forwarding to one wrapped As2sender. The constructor creates that
 * component and gives it the runtime license, then tries to take a log directory from the machine
 * registry. Callers set addresses, files, certificates, compression and receipt options, can hand
 * back a receipt with SetMDNReceipt and check it with VerifyReceipt. Every property and method
 * body runs its forwarding inside lock(locker()).
 */
using System;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using nsoftware.InEDI;
using Microsoft.Win32;

namespace nsoftware.InEDI.COM
{
	/// <summary>
	/// AutoDual makes COM see a dual interface generated from the public members, so adding,
	/// removing or reordering public members changes the layout that early-bound COM clients depend
	/// on.
	/// </summary>
	[Guid("08BD4182-E93C-3935-BC6B-1D9B15C356C7")]
  [ClassInterface(ClassInterfaceType.AutoDual)]
  public class AS2Sender 
  {
    // Never define finalizers in the COM facade objects. A race condition may occur.
    // All clean-up must be handled by the AS2Cleaner object.

    object locker() { return FakeLocker.Instance; }

    public AS2Sender() : base()
    {
      lock (locker())
      {
        // The component is created and licensed before the registry step, so a failed registry
        // read still leaves a usable, licensed component.
        m_sender = new As2sender();
        m_sender.RuntimeLicense = licx.RuntimeLicense;
      }
      // Overriding settings in the Registry
      try
      {
        RegistryKey rkLocal = Registry.LocalMachine;
        // OpenSubKey returns null when the key is absent and GetValue returns null when the value
        // is absent; either way ToString throws, and the empty catch keeps the component's default
        // log directory.
        using (RegistryKey rkAS2Settings = rkLocal.OpenSubKey("SOFTWARE\\CaldaVel Inc.\\EFT Server 5.0\\AS2"))
        {
          string strSetting = rkAS2Settings.GetValue("LogDirectory").ToString();
          lock (locker())
          {
            m_sender.LogDirectory = strSetting;
          }
        }
      }
      catch (Exception) { }
    }

    /// <summary>
    /// Field initializers run before the constructor body, so this null is always replaced by the
    /// component created in the constructor.
    /// </summary>
    nsoftware.InEDI.As2sender m_sender = null;

    #region COM Properties (Write-Only)

    /// <summary>
    /// These settings are write-only for COM, so callers cannot read back what they assigned.
    /// </summary>
    public String URL
    {
      set
      {
        lock (locker())
        {
          m_sender.URL = value;
        }
      }
    }
    
    public String Subject
    {
      set
      {
        lock (locker())
        {
          m_sender.Subject = value;
        }
      }
    }

    public String AS2From
    {
      set
      {
        lock (locker())
        {
          m_sender.AS2From = value;
        }
      }
    }

    public String AS2To
    {
      set
      {
        lock (locker())
        {
          m_sender.AS2To = value;
        }
      }
    }

    public String EDIType
    {
      set
      {
        lock (locker())
        {
          m_sender.EDIData.EDIType = value;
        }
      }
    }
    public String EDIFile
    {
      set
      {
        lock (locker())
        {
          m_sender.EDIData.Filename = value;
        }
      }
    }

    public CompressionFormats CompressionFormat
    {
      set
      {
        lock (locker())
        {
          // The cast goes by numeric value, so cfNone (0) and cfZLIB (1) must stay in the same
          // order as the library's own CompressionFormats members.
          m_sender.CompressionFormat = (nsoftware.InEDI.CompressionFormats)value;
        }
      }
    }

    public String EncryptingAlgorithm
    {
      set
      {
        lock (locker())
        {
          m_sender.EncryptionAlgorithm = value;
        }
      }
    }

    public String MDNDeliveryOption
    {
      set
      {
        lock (locker())
        {
          m_sender.MDNDeliveryOption = value;
        }
      }
    }

    public String MDNTo
    {
      set
      {
        lock (locker())
        {
          m_sender.MDNTo = value;
        }
      }
    }

    public String MDNOptions
    {
      set
      {
        lock (locker())
        {
          m_sender.MDNOptions = value;
        }
      }
    }

    public void SetSigningCert(byte[] certificate, String password)
    {
      lock (locker())
      {
        // Builds the signing certificate from the bytes as a PEM key blob, opened with the given
        // password.
        m_sender.SigningCert = new nsoftware.InEDI.Certificate(nsoftware.InEDI.CertStoreTypes.cstPEMKeyBlob, certificate, password, "*");
      }
    }

    public byte[] RecipientCert
    {
      set
      {
        lock (locker())
        {
          // Each assignment appends another certificate instead of replacing one, so assigning
          // twice leaves two recipient certificates on the component.
          m_sender.RecipientCerts.Add(new nsoftware.InEDI.Certificate(value));
        }
      }
    }

    public String ProxyServer
    {
      set
      {
        lock (locker())
        {
          m_sender.Proxy.Server = value;
        }
      }
    }
    
    public int ProxyPort
    {
      set
      {
        lock (locker())
        {
          m_sender.Proxy.Port = value;
        }
      }
    }

    public String ProxyUser
    {
      set
      {
        lock (locker())
        {
          m_sender.Proxy.User = value;
        }
      }
    }

    public String ProxyPassword
    {
      set
      {
        lock (locker())
        {
          m_sender.Proxy.Password = value;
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
          return m_sender.MessageId;
        }
      }
    }

    /// <summary>
    /// Gets Local Host of the AS2 request.
    /// </summary>
    public String LocalHost
    {
      get
      {
        lock (locker())
        {
          return m_sender.LocalHost;
        }
      }
    }

    /// <summary>
    /// Gets the MIC value of original message.
    /// </summary>
    public String OriginalContentMIC
    {
      get
      {
        lock (locker())
        {
          return m_sender.OriginalContentMIC;
        }
      }
    }

    /// <summary>
    /// Gets the Receipt Message of the AS2 Sent Message, including headers and content.
    /// </summary>
    public String ReceiptMessage
    {
      get
      {
        lock (locker())
        {
          // Reads the receipt without a null check, unlike the receiver, so this throws when the
          // component holds no receipt.
          return m_sender.MDNReceipt.Message;
        }
      }
    }

    #region COM Methods

    public void SetMDNReceipt(String headers, byte[] content)
    {
      lock (locker())
      {
        // Wraps the raw header text and content bytes into a new receipt object, replacing
        // whatever receipt the component held.
        m_sender.MDNReceipt = new nsoftware.InEDI.MDNReceipt(headers, content);
      }
    }

    /// <summary>
    /// Verifies the receipt MDN.
    /// </summary>
    public void VerifyReceipt()
    {
      lock (locker())
      {
        m_sender.VerifyReceipt();
      }
    }

    public String Config(String strConfigurationString)
    {
      lock (locker())
      {
        // Passes the configuration string through unchanged and returns the component's answer as
        // is.
        return m_sender.Config(strConfigurationString);
      }
    }
    #endregion
  }

}
