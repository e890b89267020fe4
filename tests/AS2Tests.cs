/*
 * Exercises an AS2 receive path end to end. Most tests build a MIME entity with MimeKit, either
 * plain, zlib-compressed, multipart-signed or enveloped, using RSA keys and certificates made with
 * BouncyCastle. Each test serializes that entity into an AS2Receiver's request headers and body,
 * processes it, and checks the saved EDI file, the attachments, the MIC and the MDN. Several tests
 * then give that MDN to an AS2Sender together with a copy of the sent EDI on disk, and expect
 * VerifyReceipt to succeed or to throw. Key pairs are generated anew in each test that needs them,
 * and every Receive call gets a fresh directory from NewDir. The last test expects that
 * constructing an AS2Cleaner collects a receiver that nothing references any more.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using MimeKit;
using MimeKit.Cryptography;
using nsoftware.InEDI.COM;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Cms;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Xunit;

namespace Caldavel.Tests
{
    public class AS2Tests
    {
        /// <summary>
        /// An X12 interchange of only an ISA header segment and an IEA trailer segment, each ended
        /// by CRLF. Tests compare the receiver's saved file against this exact text, and the sender
        /// tests write it back to disk so the sender can compute its MIC, so both sides must keep
        /// it identical.
        /// </summary>
        private const string Edi = "ISA*00*          *00*          *ZZ*PARTNER*ZZ*US*260101*1200*U*00401*000000001*0*P*>~\r\nIEA*0*000000001~\r\n";

        /// <summary>
        /// One trading party: its RSA key pair, its self-signed certificate, and the PEM text of
        /// the certificate followed by the private key, which is the form SetCertificate and
        /// SetSigningCert receive.
        /// </summary>
        private sealed class Party
        {
            public AsymmetricCipherKeyPair Keys;
            public X509Certificate Certificate;
            public byte[] Pem;
        }

        /// <summary>
        /// Generates a 2048-bit RSA pair and a self-signed SHA256withRSA certificate whose issuer
        /// and subject are both CN=name. The validity runs from one day back to one year ahead, so
        /// the certificate is already valid when used. The serial number is the current tick count.
        /// </summary>
        private static Party NewParty(string name)
        {
            var generator = new RsaKeyPairGenerator();
            generator.Init(new Org.BouncyCastle.Crypto.KeyGenerationParameters(new SecureRandom(), 2048));
            var party = new Party { Keys = generator.GenerateKeyPair() };
            var builder = new X509V3CertificateGenerator();
            builder.SetSerialNumber(BigInteger.ValueOf(DateTime.Now.Ticks));
            builder.SetIssuerDN(new X509Name("CN=" + name));
            builder.SetSubjectDN(new X509Name("CN=" + name));
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddYears(1));
            builder.SetPublicKey(party.Keys.Public);
            party.Certificate = builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", party.Keys.Private));
            var text = new StringWriter();
            var writer = new PemWriter(text);
            writer.WriteObject(party.Certificate);
            writer.WriteObject(party.Keys.Private);
            // Flushes the StringWriter beneath the PEM writer, so the certificate and key text are
            // complete before ToString.
            writer.Writer.Flush();
            party.Pem = Encoding.ASCII.GetBytes(text.ToString());
            return party;
        }

        private static MimePart Payload()
        {
            // Builds a new part over a new stream on every call, so packing one entity never
            // shares content with another. Binary transfer encoding keeps the EDI's CRLFs byte for
            // byte.
            return new MimePart("application", "edi-x12") { Content = new MimeContent(new MemoryStream(Encoding.ASCII.GetBytes(Edi))), ContentTransferEncoding = ContentEncoding.Binary };
        }

        /// <summary>Feeds the entity to a receiver as an AS2 request: Content-Type in the headers, the rest as the body.</summary>
        private static AS2Receiver Receive(MimeEntity entity, string dir, Party us, Party partner)
        {
            // Only a top-level MimePart is switched to binary, and that includes the pkcs7-mime
            // parts. Multiparts are left as built, because changing a signed child after signing
            // would break its signature.
            if (entity is MimePart)
                ((MimePart)entity).ContentTransferEncoding = ContentEncoding.Binary;
            var stream = new MemoryStream();
            var options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Dos;
            // With contentOnly set to true, WriteTo leaves out the entity's own headers, which the
            // receiver would otherwise read as part of the body. The Dos option writes CRLF line
            // ends.
            entity.WriteTo(options, stream, true);
            var receiver = new AS2Receiver();
            // MimeKit's ContentType.ToString includes the 'Content-Type: ' prefix. Cutting it off
            // leaves only the media type and parameters such as boundary, protocol or smime-type.
            // The AS2 identities and Message-ID are fixed, and the first test asserts them.
            receiver.RequestHeaders = "AS2-From: partner\r\nAS2-To: us\r\nMessage-ID: <m1@partner>\r\nDisposition-Notification-To: mdn@partner\r\nContent-Type: " + entity.ContentType.ToString().Substring("Content-Type: ".Length) + "\r\n";
            receiver.RequestB = stream.ToArray();
            receiver.IncomingDir = dir;
            // A null party means the message needs no key or certificate. 'us' supplies the PEM
            // key used to open messages encrypted to it, and 'partner' supplies the DER
            // certificate that signatures must match.
            if (us != null) receiver.SetCertificate(us.Pem, "");
            if (partner != null) receiver.SignerCert = partner.Certificate.GetEncoded();
            return receiver;
        }

        private static string NewDir()
        {
            // Returns a unique path that does not exist yet. The refused-signature test relies on
            // this to prove that nothing was written.
            return Path.Combine(Path.GetTempPath(), "as2-" + Guid.NewGuid().ToString("N"));
        }

        [Fact]
        public void PlainMessageIsSavedAndItsMdnVerifiesAtTheSender()
        {
            string dir = NewDir();
            AS2Receiver receiver = Receive(Payload(), dir, null, null);
            // The AS2 identities are already available after ParseRequest, before the body is
            // processed.
            receiver.ParseRequest();
            Assert.Equal("partner", receiver.AS2From);
            Assert.Equal("us", receiver.AS2To);
            Assert.Equal("<m1@partner>", receiver.MessageID);
            receiver.ProcessRequest();
            // Zero marks success here; the failure test expects nonzero values.
            Assert.Equal(0, receiver.ScanResult);
            Assert.Equal("application/edi-x12", receiver.EDIType);
            Assert.Equal(Edi, File.ReadAllText(receiver.EDIFile));
            receiver.CreateMDNReceipt("Received");
            // The MDN body must quote the same MIC value that the receiver exposes.
            Assert.Contains("Received-Content-MIC: " + receiver.MDNMICValue, receiver.MDNReceiptContent);

            // The sender works from its own copy of the EDI, written here into the receiver's
            // directory. The final step shows that VerifyReceipt depends on the content of this
            // file.
            string original = Path.Combine(dir, "sent.edi");
            File.WriteAllText(original, Edi);
            var sender = new AS2Sender { EDIType = "application/edi-x12", EDIFile = original };
            sender.SetMDNReceipt(receiver.MDNReceiptHeaders, receiver.MDNReceiptContentB);
            sender.VerifyReceipt();
            Assert.Contains("processed", sender.ReceiptMessage);

            // Appending text changes what the sender computes, so the same MDN no longer matches
            // and VerifyReceipt throws. The MDN is handed over again before this second check.
            File.WriteAllText(original, Edi + "changed");
            sender.SetMDNReceipt(receiver.MDNReceiptHeaders, receiver.MDNReceiptContentB);
            Assert.Throws<InvalidOperationException>(() => sender.VerifyReceipt());
        }

        [Fact]
        public void CompressedSignedAndEncryptedMessagesAreOpened()
        {
            Party us = NewParty("us"), partner = NewParty("partner"), stranger = NewParty("stranger");
            using (var context = new TemporarySecureMimeContext())
            {
                // A zlib-compressed pkcs7-mime body is expanded, and its format is reported
                // through CompressionFormat.
                AS2Receiver receiver = Receive(ApplicationPkcs7Mime.Compress(context, Payload()), NewDir(), null, null);
                receiver.ProcessRequest();
                Assert.Equal(CompressionFormats.cfZLIB, receiver.CompressionFormat);
                Assert.Equal(Edi, File.ReadAllText(receiver.EDIFile));

                // A signed multipart/mixed part holding the EDI and a PDF. The EDI becomes EDIFile
                // and the PDF the one attachment.
                var multipart = new Multipart("mixed") { Payload(), new MimePart("application", "pdf") { FileName = "invoice.pdf", Content = new MimeContent(new MemoryStream(new byte[] { 1, 2, 3 })) } };
                MimeEntity signed = MultipartSigned.Create(context, new CmsSigner(partner.Certificate, partner.Keys.Private) { DigestAlgorithm = DigestAlgorithm.Sha256 }, multipart);
                receiver = Receive(signed, NewDir(), null, partner);
                receiver.ProcessRequest();
                Assert.Equal(1, receiver.AttachmentCount);
                Assert.Equal("application/pdf", receiver.AttachmentType(1));
                Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(receiver.Attachment(1)));
                // Attachment indexes start at 1. An index past AttachmentCount yields an empty
                // string rather than an exception.
                Assert.Equal("", receiver.Attachment(2));

                // The body is encrypted to the certificate of 'us', so the receiver needs the PEM
                // key of 'us' to open it.
                MimeEntity encrypted = ApplicationPkcs7Mime.Encrypt(context, new CmsRecipientCollection { new CmsRecipient(us.Certificate) }, Payload());
                receiver = Receive(encrypted, NewDir(), us, null);
                receiver.ProcessRequest();
                Assert.Equal(Edi, File.ReadAllText(receiver.EDIFile));
            }
        }

        [Fact]
        public void SignedMessageMicMatchesTheSigningSender()
        {
            Party partner = NewParty("partner");
            string dir = NewDir();
            using (var context = new TemporarySecureMimeContext())
            {
                MimeEntity signed = MultipartSigned.Create(context, new CmsSigner(partner.Certificate, partner.Keys.Private) { DigestAlgorithm = DigestAlgorithm.Sha1 }, Payload());
                AS2Receiver receiver = Receive(signed, dir, null, partner);
                receiver.ProcessRequest();
                receiver.CreateMDNReceipt("ok");
                string original = Path.Combine(dir, "sent.edi");
                File.WriteAllText(original, Edi);
                var sender = new AS2Sender { EDIType = "application/edi-x12", EDIFile = original };
                // The sender receives the same PEM that signed the message with SHA-1, and must
                // arrive at exactly the MIC the receiver put into its MDN.
                sender.SetSigningCert(partner.Pem, "");
                sender.SetMDNReceipt(receiver.MDNReceiptHeaders, receiver.MDNReceiptContentB);
                sender.VerifyReceipt();
                Assert.Equal(sender.OriginalContentMIC, receiver.MDNMICValue);
            }
        }

        [Fact]
        public void SignedMessageWithoutAVerifyingSignatureIsRefused()
        {
            Party partner = NewParty("partner");
            var generator = new CmsSignedDataGenerator();
            generator.AddCertificate(partner.Certificate);
            // A SignedData that carries the partner's certificate but has no signer, so there is
            // nothing that could verify.
            byte[] noSigner = generator.Generate(new CmsProcessableByteArray(new byte[0])).GetEncoded();
            // Both the signerless SignedData and an empty signature part must make ProcessRequest
            // throw, and must leave the target directory uncreated.
            foreach (byte[] signature in new[] { noSigner, new byte[0] })
            {
                var multipart = new Multipart("signed") { Payload(), new ApplicationPkcs7Signature(new MemoryStream(signature)) };
                // protocol and micalg are set by hand, because this multipart/signed is assembled
                // directly rather than through MultipartSigned.Create.
                multipart.ContentType.Parameters["protocol"] = "application/pkcs7-signature";
                multipart.ContentType.Parameters["micalg"] = "sha1";
                string dir = NewDir();
                AS2Receiver receiver = Receive(multipart, dir, null, partner);
                Assert.Throws<InvalidOperationException>(() => receiver.ProcessRequest());
                Assert.False(Directory.Exists(dir));
            }
        }

        [Fact]
        public void UnsignedMicCoversTheDecryptedOrUncompressedHeadersAndContent()
        {
            Party us = NewParty("us");
            using (var context = new TemporarySecureMimeContext())
            {
                MimePart payload = Payload();
                AS2Receiver receiver = Receive(ApplicationPkcs7Mime.Encrypt(context, new CmsRecipientCollection { new CmsRecipient(us.Certificate) }, payload), NewDir(), us, null);
                receiver.ProcessRequest();
                receiver.CreateMDNReceipt("ok");
                // The expected MIC is taken over the inner part as it was before encryption, not
                // over the encrypted envelope.
                Assert.Equal(Mic(payload), receiver.MDNMICValue);

                payload = Payload();
                receiver = Receive(ApplicationPkcs7Mime.Compress(context, payload), NewDir(), null, null);
                receiver.ProcessRequest();
                receiver.CreateMDNReceipt("ok");
                // The same rule holds for compression: the MIC covers the uncompressed part.
                Assert.Equal(Mic(payload), receiver.MDNMICValue);
            }
        }

        /// <summary>The MIC of RFC 4130 over the entity's headers and content as it was packed: SHA-1 of its canonical form.</summary>
        private static string Mic(MimeEntity entity)
        {
            var data = new MemoryStream();
            var options = FormatOptions.Default.Clone();
            options.NewLineFormat = NewLineFormat.Dos;
            // Unlike Receive, this includes the headers, because the unsigned MIC covers them too.
            // The result is the base64 digest, a comma and 'sha1'. A 20-byte SHA-1 digest gives 28
            // base64 characters followed by ', sha1'.
            entity.WriteTo(options, data);
            using (var sha1 = System.Security.Cryptography.SHA1.Create())
                return Convert.ToBase64String(sha1.ComputeHash(data.ToArray())) + ", sha1";
        }

        [Fact]
        public void FailedMessageGetsAnErrorMdnThatTheSenderRefuses()
        {
            Party us = NewParty("us"), partner = NewParty("partner"), stranger = NewParty("stranger");
            using (var context = new TemporarySecureMimeContext())
            {
                // One message is signed by a stranger while the receiver trusts only the partner.
                // The other is encrypted to a stranger while the receiver holds only the key of
                // 'us'. This gives one authentication failure and one decryption failure.
                MimeEntity signed = MultipartSigned.Create(context, new CmsSigner(stranger.Certificate, stranger.Keys.Private), Payload());
                MimeEntity encrypted = ApplicationPkcs7Mime.Encrypt(context, new CmsRecipientCollection { new CmsRecipient(stranger.Certificate) }, Payload());
                AS2Receiver unauthenticated = Receive(signed, NewDir(), null, partner), undecrypted = Receive(encrypted, NewDir(), us, null);
                foreach (var failure in new[] { Tuple.Create(unauthenticated, "authentication-failed"), Tuple.Create(undecrypted, "decryption-failed") })
                {
                    AS2Receiver receiver = failure.Item1;
                    Assert.Throws<InvalidOperationException>(() => receiver.ProcessRequest());
                    Assert.NotEqual(0, receiver.ScanResult);
                    receiver.CreateMDNReceipt("failed");
                    // An MDN can still be created after a failed ProcessRequest. Its Disposition
                    // names the kind of failure and it carries no MIC, so a sender must refuse it.
                    Assert.Contains("Disposition: automatic-action/MDN-sent-automatically; processed/error: " + failure.Item2 + "\r\n", receiver.MDNReceiptContent);
                    Assert.Equal("", receiver.MDNMICValue);
                    var sender = new AS2Sender();
                    sender.SetMDNReceipt(receiver.MDNReceiptHeaders, receiver.MDNReceiptContentB);
                    Assert.Throws<InvalidOperationException>(() => sender.VerifyReceipt());
                }
                // The two failures must report different scan codes.
                Assert.NotEqual(unauthenticated.ScanResult, undecrypted.ScanResult);
            }
        }

        [Fact]
        public void SignedMdnMustVerifyAgainstThePartnerCertificate()
        {
            Party partner = NewParty("partner"), stranger = NewParty("stranger");
            string dir = NewDir();
            AS2Receiver receiver = Receive(Payload(), dir, null, null);
            receiver.ProcessRequest();
            receiver.CreateMDNReceipt("ok");
            string original = Path.Combine(dir, "sent.edi");
            File.WriteAllText(original, Edi);
            // RecipientCert is the certificate that a signed MDN must be signed with.
            var sender = new AS2Sender { EDIType = "application/edi-x12", EDIFile = original, RecipientCert = partner.Certificate.GetEncoded() };
            SetSignedReceipt(sender, receiver, partner, null, null);
            sender.VerifyReceipt();
            // The same MDN signed by a stranger is refused.
            SetSignedReceipt(sender, receiver, stranger, null, null);
            Assert.Throws<InvalidOperationException>(() => sender.VerifyReceipt());

            File.WriteAllText(original, Edi + "changed");
            // With the sent file changed, a receipt signed by the partner must still be refused,
            // even after its MIC text is replaced once the signing is done.
            SetSignedReceipt(sender, receiver, partner, receiver.MDNMICValue, sender.OriginalContentMIC);
            Assert.Throws<InvalidOperationException>(() => sender.VerifyReceipt());
        }

        /// <summary>Hands the sender the receiver's MDN signed by the party; "from" is replaced by "to" after signing.</summary>
        private static void SetSignedReceipt(AS2Sender sender, AS2Receiver receiver, Party signer, string from, string to)
        {
            // Trimming the trailing line breaks from the headers before adding CRLF CRLF leaves
            // exactly one blank line between headers and body, so Load splits them correctly.
            MimeEntity report = MimeEntity.Load(new MemoryStream(Encoding.UTF8.GetBytes(receiver.MDNReceiptHeaders.TrimEnd() + "\r\n\r\n" + receiver.MDNReceiptContent)));
            using (var context = new TemporarySecureMimeContext())
            {
                MultipartSigned signed = MultipartSigned.Create(context, new CmsSigner(signer.Certificate, signer.Keys.Private), report);
                var body = new MemoryStream();
                var options = FormatOptions.Default.Clone();
                options.NewLineFormat = NewLineFormat.Dos;
                signed.WriteTo(options, body, true);
                string content = Encoding.UTF8.GetString(body.ToArray());
                // As in Receive, the multipart's Content-Type with its boundary travels apart from
                // the content. The MIC text is replaced in the serialized, already signed bytes.
                sender.SetMDNReceipt("Content-Type: " + signed.ContentType.ToString().Substring("Content-Type: ".Length) + "\r\n",
                    Encoding.UTF8.GetBytes(from == null ? content : content.Replace(from, to)));
            }
        }

        [Fact]
        public void CleanerCollectsReleasedFacades()
        {
            // Release runs in its own frame that is never inlined, so no local variable here keeps
            // the receiver reachable.
            WeakReference released = Release();
            new AS2Cleaner();
            Assert.False(released.IsAlive);
        }

        /// <summary>
        /// NoInlining keeps the only strong reference inside this method's frame, which has ended
        /// before IsAlive is checked.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static WeakReference Release()
        {
            return new WeakReference(new AS2Receiver());
        }
    }
}
