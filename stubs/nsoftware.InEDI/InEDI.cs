// Replacement for the AS2 library nsoftware.InEDI (not served): the members the COM facade calls.
// MIME and S/MIME (sign, verify, encrypt, decrypt, compress) are handed on to MimeKit. The runtime
// license is stored and no key is checked.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using MimeKit;
using MimeKit.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using BcCertificate = Org.BouncyCastle.X509.X509Certificate;

namespace nsoftware.InEDI
{
   public enum CertStoreTypes { cstPEMKeyBlob }

   public enum CompressionFormats { cfNone, cfZLIB }

   /// <summary>A certificate, with its private key when loaded from a PEM key blob.</summary>
   public class Certificate
   {
      public Certificate(byte[] encoded)
      {
         X509 = new Org.BouncyCastle.X509.X509CertificateParser().ReadCertificate(encoded);
      }

      /// <summary>
      /// subject is ignored, so the last certificate and the last private key found in the blob are
      /// kept, whereas the library picks the certificate whose subject matches, or any certificate
      /// for "*".
      /// </summary>
      public Certificate(CertStoreTypes storeType, byte[] blob, string password, string subject)
      {
         var reader = new PemReader(new StreamReader(new MemoryStream(blob)), new Password(password));
         object item;
         while ((item = reader.ReadObject()) != null)
         {
            if (item is BcCertificate) X509 = (BcCertificate)item;
            else if (item is AsymmetricCipherKeyPair) PrivateKey = ((AsymmetricCipherKeyPair)item).Private;
            else if (item is AsymmetricKeyParameter) PrivateKey = (AsymmetricKeyParameter)item;
         }
      }

      public BcCertificate X509 { get; private set; }
      public AsymmetricKeyParameter PrivateKey { get; private set; }

      private class Password : IPasswordFinder
      {
         private readonly string password;
         public Password(string password) { this.password = password ?? ""; }
         public char[] GetPassword() { return password.ToCharArray(); }
      }

      /// <summary>A context that holds this certificate with its private key.</summary>
      internal TemporarySecureMimeContext Context()
      {
         var context = new TemporarySecureMimeContext();
         var store = new Pkcs12StoreBuilder().Build();
         store.SetKeyEntry("key", new AsymmetricKeyEntry(PrivateKey), new[] { new X509CertificateEntry(X509) });
         var pfx = new MemoryStream();
         store.Save(pfx, "p".ToCharArray(), new SecureRandom());
         pfx.Position = 0;
         context.Import(pfx, "p");
         return context;
      }
   }

   public class EDIData
   {
      public string EDIType { get; set; }
      public string Filename { get; set; }
   }

   public class EDIAttachment
   {
      public string Filename { get; set; }
      public string ContentType { get; set; }
   }

   public class Proxy
   {
      public string Server { get; set; }
      public int Port { get; set; }
      public string User { get; set; }
      public string Password { get; set; }
   }

   /// <summary>An MDN: its headers and content; Message is both.</summary>
   public class MDNReceipt
   {
      public MDNReceipt(string headers, byte[] content)
      {
         Headers = headers;
         ContentB = content;
      }

      public string Headers { get; private set; }
      public byte[] ContentB { get; private set; }
      public string Content { get { return Encoding.UTF8.GetString(ContentB); } }
      public string MICValue { get; internal set; }
      public string Message { get { return Headers.TrimEnd() + "\r\n\r\n" + Content; } }
   }

   /// <summary>What sender and receiver share: license, log folder, configuration and MIC rules.</summary>
   public abstract class As2Base
   {
      protected readonly Dictionary<string, string> config = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

      public string RuntimeLicense { get; set; }
      /// <summary>
      /// The folder is only stored and nothing is written to it, whereas the library logs each
      /// transmission there.
      /// </summary>
      public string LogDirectory { get; set; }
      public EDIData EDIData { get; set; } = new EDIData();
      public MDNReceipt MDNReceipt { get; set; }
      public CompressionFormats CompressionFormat { get; set; }

      /// <summary>"name=value" sets a setting; "name" reads it back.</summary>
      public string Config(string configurationString)
      {
         int eq = configurationString.IndexOf('=');
         if (eq >= 0)
         {
            config[configurationString.Substring(0, eq).Trim()] = configurationString.Substring(eq + 1).Trim();
            return "";
         }
         string value;
         return config.TryGetValue(configurationString.Trim(), out value) ? value : "";
      }

      /// <summary>
      /// The MIC of RFC 4130 and RFC 5402: over the MIME entity (headers and content, CRLF line ends)
      /// when withHeaders, over the content alone otherwise; "base64, algorithm".
      /// </summary>
      internal static string ComputeMic(MimeEntity entity, bool withHeaders, string algorithm)
      {
         var data = new MemoryStream();
         if (withHeaders)
         {
            var options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Dos;
            entity.WriteTo(options, data);
         }
         else
            ((MimePart)entity).Content.DecodeTo(data);
         HashAlgorithm hash = algorithm == "sha-256" ? (HashAlgorithm)SHA256.Create() : SHA1.Create();
         return Convert.ToBase64String(hash.ComputeHash(data.ToArray())) + ", " + algorithm;
      }

      /// <summary>True when the message carries at least one signature and each verifies and was made by one of the signers.</summary>
      internal static bool Verifies(MultipartSigned multipart, IList<Certificate> signers)
      {
         try
         {
            using (var context = new TemporarySecureMimeContext())
            {
               foreach (Certificate signer in signers)
                  context.Import(signer.X509);
               DigitalSignatureCollection signatures = multipart.Verify(context);
               return signatures.Count > 0 && signatures.All(signature => signature.Verify(true) &&
                  signature.SignerCertificate is SecureMimeDigitalCertificate certificate && signers.Any(signer => signer.X509.Equals(certificate.Certificate)));
            }
         }
         catch (Exception)
         {
            return false;
         }
      }

      internal static string MicAlgorithm(string text)
      {
         // A value that names neither sha-256 nor sha256, such as sha-384, sha-512 or md5, falls
         // back to sha1 here, whereas the library computes the MIC with the algorithm the partner
         // asked for.
         return text != null && (text.IndexOf("sha-256", StringComparison.OrdinalIgnoreCase) >= 0 || text.IndexOf("sha256", StringComparison.OrdinalIgnoreCase) >= 0) ? "sha-256" : "sha1";
      }
   }

   public class As2receiver : As2Base
   {
      // ScanResult after ProcessRequest, with the RFC 4130 reason that the MDN reports for each failure.
      private const int Processed = 0, AuthenticationFailed = 1, DecryptionFailed = 2, DecompressionFailed = 3, UnexpectedProcessingError = 4;
      private static readonly string[] Reasons = { "", "authentication-failed", "decryption-failed", "decompression-failed", "unexpected-processing-error" };
      private readonly Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      private string mic;

      public Certificate Certificate { get; set; }
      public Certificate SignerCert { get; set; }
      public string IncomingDirectory { get; set; }
      public byte[] RequestB { get; set; }
      public string Request { set { RequestB = Encoding.UTF8.GetBytes(value); } }
      public List<EDIAttachment> Attachments { get; } = new List<EDIAttachment>();
      public int ScanResult { get; private set; }
      public string MessageId { get { return Header("Message-ID"); } }
      public string AS2From { get { return Header("AS2-From"); } }
      public string AS2To { get { return Header("AS2-To"); } }
      public string MDNTo { get { return Header("Disposition-Notification-To"); } }
      public string ReceiptDeliveryOption { get { return Header("Receipt-Delivery-Option"); } }

      /// <summary>"Name: value" lines; a line starting with white space continues the one before.</summary>
      public string RequestHeadersString
      {
         set
         {
            headers.Clear();
            string last = null;
            foreach (string line in value.Replace("\r\n", "\n").Split('\n'))
            {
               if (line.Length > 0 && char.IsWhiteSpace(line[0]) && last != null)
                  headers[last] += " " + line.Trim();
               else if (line.IndexOf(':') > 0)
               {
                  last = line.Substring(0, line.IndexOf(':')).Trim();
                  headers[last] = line.Substring(line.IndexOf(':') + 1).Trim();
               }
            }
         }
      }

      private string Header(string name)
      {
         string value;
         return headers.TryGetValue(name, out value) ? value.Trim('"') : "";
      }

      public void ParseRequest()
      {
         if (Header("AS2-From") == "" || Header("AS2-To") == "" || Header("Content-Type") == "")
            throw new InvalidOperationException("Not an AS2 request: AS2-From, AS2-To and Content-Type are required");
      }

      /// <summary>
      /// Opens the message (decrypts with Certificate, decompresses, checks the signature against
      /// SignerCert), then writes the EDI payload and attachments to IncomingDirectory. ScanResult
      /// tells CreateMDNReceipt what happened.
      /// </summary>
      public void ProcessRequest()
      {
         mic = "";
         ScanResult = UnexpectedProcessingError;
         ParseRequest();
         var raw = new MemoryStream();
         byte[] head = Encoding.ASCII.GetBytes("Content-Type: " + headers["Content-Type"] + "\r\n\r\n");
         raw.Write(head, 0, head.Length);
         raw.Write(RequestB, 0, RequestB.Length);
         raw.Position = 0;
         MimeEntity entity = MimeEntity.Load(raw);
         bool signed = false;
         MimeEntity micEntity = null;
         string algorithm = MicAlgorithm(Header("Disposition-Notification-Options"));
         CompressionFormat = CompressionFormats.cfNone;
         while (true)
         {
            var pkcs7 = entity as ApplicationPkcs7Mime;
            if (pkcs7 != null && pkcs7.SecureMimeType == SecureMimeType.EnvelopedData)
            {
               if (Certificate == null)
                  throw Refuse(DecryptionFailed, "The message is encrypted and no certificate is set", null);
               try
               {
                  using (var context = Certificate.Context())
                     entity = pkcs7.Decrypt(context);
               }
               catch (Exception e)
               {
                  throw Refuse(DecryptionFailed, "The message does not decrypt with the certificate", e);
               }
               // Encrypted and not signed: the MIC covers the decrypted headers and content (RFC 4130 7.3.1).
               if (micEntity == null)
                  micEntity = entity;
            }
            else if (pkcs7 != null && pkcs7.SecureMimeType == SecureMimeType.CompressedData)
            {
               try
               {
                  using (var context = new TemporarySecureMimeContext())
                     entity = pkcs7.Decompress(context);
               }
               catch (Exception e)
               {
                  throw Refuse(DecompressionFailed, "The message does not decompress", e);
               }
               CompressionFormat = CompressionFormats.cfZLIB;
               // Compressed only: the MIC covers the uncompressed headers and content (RFC 5402 4.1).
               if (micEntity == null)
                  micEntity = entity;
            }
            else if (entity is MultipartSigned)
            {
               var multipart = (MultipartSigned)entity;
               if (SignerCert == null)
                  throw Refuse(AuthenticationFailed, "The message is signed and no signer certificate is set", null);
               if (!Verifies(multipart, new[] { SignerCert }))
                  throw Refuse(AuthenticationFailed, "The signature of the message does not verify against the signer certificate", null);
               entity = multipart[0];
               // Signed: the MIC covers the signed headers and content, whatever else was applied.
               if (!signed)
                  micEntity = entity;
               signed = true;
               if (multipart.ContentType.Parameters.Contains("micalg"))
                  algorithm = MicAlgorithm(multipart.ContentType.Parameters["micalg"]);
            }
            else
               break;
         }
         var parts = entity is Multipart ? ((Multipart)entity).OfType<MimePart>().ToList() : new List<MimePart> { (MimePart)entity };
         string received = micEntity != null ? ComputeMic(micEntity, true, algorithm) : ComputeMic(parts[0], false, algorithm);
         // The payload and attachments are always written to files, so a null IncomingDirectory
         // fails here, whereas the library keeps the data in memory when no incoming folder is
         // set.
         Directory.CreateDirectory(IncomingDirectory);
         EDIData = new EDIData { EDIType = parts[0].ContentType.MimeType, Filename = Save(parts[0], 0) };
         Attachments.Clear();
         for (int i = 1; i < parts.Count; i++)
            Attachments.Add(new EDIAttachment { ContentType = parts[i].ContentType.MimeType, Filename = Save(parts[i], i) });
         mic = received;
         ScanResult = Processed;
      }

      private InvalidOperationException Refuse(int scanResult, string message, Exception cause)
      {
         ScanResult = scanResult;
         return new InvalidOperationException(message, cause);
      }

      private string Save(MimePart part, int index)
      {
         string name = part.FileName;
         if (string.IsNullOrEmpty(name))
            name = new string(MessageId.Where(char.IsLetterOrDigit).ToArray()) + (index == 0 ? "" : "_" + index) + ".edi";
         string path = Path.Combine(IncomingDirectory, Path.GetFileName(name));
         using (var file = File.Create(path))
            part.Content.DecodeTo(file);
         return path;
      }

      /// <summary>
      /// An unsigned MDN (multipart/report) that reports the message processed, with its MIC, or
      /// processed/error with the reason of the failure that ScanResult records.
      /// </summary>
      public void CreateMDNReceipt(string mdnHeaders, string mdnContent, string text)
      {
         // The receipt is never signed here, even when the sender asks for a signed receipt and
         // Certificate holds a private key, whereas the library signs the MDN in that case.
         string boundary = "mdn-" + Guid.NewGuid().ToString("N");
         string disposition = "Reporting-UA: AS2 receiver\r\nOriginal-Recipient: rfc822; " + AS2To + "\r\nFinal-Recipient: rfc822; " + AS2To +
            "\r\nOriginal-Message-ID: " + MessageId + "\r\nDisposition: automatic-action/MDN-sent-automatically; " +
            (ScanResult == Processed ? "processed\r\nReceived-Content-MIC: " + mic : "processed/error: " + Reasons[ScanResult]) + "\r\n";
         string content = "--" + boundary + "\r\nContent-Type: text/plain\r\n\r\n" + text + "\r\n--" + boundary +
            "\r\nContent-Type: message/disposition-notification\r\n\r\n" + disposition + "\r\n--" + boundary + "--\r\n";
         string mdn = "AS2-From: " + AS2To + "\r\nAS2-To: " + AS2From + "\r\nMessage-ID: <" + Guid.NewGuid().ToString("N") + "@" + System.Net.Dns.GetHostName() +
            ">\r\nMIME-Version: 1.0\r\nContent-Type: multipart/report; report-type=disposition-notification; boundary=\"" + boundary + "\"\r\n";
         MDNReceipt = new MDNReceipt(mdn, Encoding.UTF8.GetBytes(content)) { MICValue = mic };
      }
   }

   public class As2sender : As2Base
   {
      public As2sender()
      {
         LocalHost = System.Net.Dns.GetHostName();
         MessageId = "<" + Guid.NewGuid().ToString("N") + "@" + LocalHost + ">";
      }

      public string URL { get; set; }
      public string Subject { get; set; }
      public string AS2From { get; set; }
      public string AS2To { get; set; }
      public string EncryptionAlgorithm { get; set; }
      public string MDNDeliveryOption { get; set; }
      public string MDNTo { get; set; }
      public string MDNOptions { get; set; }
      public Certificate SigningCert { get; set; }
      public List<Certificate> RecipientCerts { get; } = new List<Certificate>();
      public Proxy Proxy { get; } = new Proxy();
      public string MessageId { get; private set; }
      public string LocalHost { get; private set; }

      /// <summary>The MIC of EDIData's file as this sender packs it (signed when SigningCert is set).</summary>
      public string OriginalContentMIC
      {
         get
         {
            var part = new MimePart(EDIData.EDIType) { Content = new MimeContent(new MemoryStream(File.ReadAllBytes(EDIData.Filename))), ContentTransferEncoding = ContentEncoding.Binary };
            if (SigningCert != null)
               part.Prepare(EncodingConstraint.SevenBit);
            return ComputeMic(part, SigningCert != null, MicAlgorithm(MDNOptions));
         }
      }

      /// <summary>
      /// Checks that a signed MDN verifies against the partner's certificate (RecipientCerts) and
      /// that the MDN reports the message processed with the original content's MIC.
      /// </summary>
      public void VerifyReceipt()
      {
         var raw = new MemoryStream();
         byte[] head = Encoding.UTF8.GetBytes(MDNReceipt.Headers.TrimEnd() + "\r\n\r\n");
         raw.Write(head, 0, head.Length);
         raw.Write(MDNReceipt.ContentB, 0, MDNReceipt.ContentB.Length);
         raw.Position = 0;
         MimeEntity entity = MimeEntity.Load(raw);
         if (entity is MultipartSigned)
         {
            if (!Verifies((MultipartSigned)entity, RecipientCerts))
               throw new InvalidOperationException("The signature of the receipt does not verify against the partner's certificate");
            entity = ((MultipartSigned)entity)[0];
         }
         var report = entity as Multipart;
         var notification = report == null ? null : report.OfType<MimePart>().FirstOrDefault(p => p.ContentType.MimeType == "message/disposition-notification");
         if (notification == null)
            throw new InvalidOperationException("The receipt holds no disposition notification");
         var text = new MemoryStream();
         notification.Content.DecodeTo(text);
         var fields = Encoding.UTF8.GetString(text.ToArray()).Replace("\r\n", "\n").Split('\n').Where(l => l.IndexOf(':') > 0)
            .ToDictionary(l => l.Substring(0, l.IndexOf(':')).Trim(), l => l.Substring(l.IndexOf(':') + 1).Trim(), StringComparer.OrdinalIgnoreCase);
         string disposition, received;
         fields.TryGetValue("Disposition", out disposition);
         if (disposition == null || !disposition.EndsWith("processed", StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The receipt reports a failure: " + disposition);
         MDNReceipt.MICValue = fields.TryGetValue("Received-Content-MIC", out received) ? received : "";
         if (MDNReceipt.MICValue.Replace(" ", "") != OriginalContentMIC.Replace(" ", ""))
            throw new InvalidOperationException("The MIC of the receipt does not match the original content: " + MDNReceipt.MICValue);
      }
   }
}
