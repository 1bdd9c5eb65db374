// Stand-in for WindowsBase's package signatures (PackageDigitalSignatureManager,
// CertificateEmbeddingOption, VerifyResult), which .NET on Linux does not serve: the
// System.IO.Packaging package has none. Sign takes a SHA-256 digest of each listed part and signs
// the list with SignedXml in one XML signature, stored with the certificate in a signature part
// that the origin part points to; VerifySignatures checks that signature and every digest against
// the parts as they are now. No certificate chain or trust check is made.
namespace System.IO.Packaging
{
    using System.Collections.Generic;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.Security.Cryptography.Xml;
    using System.Xml;

    public enum CertificateEmbeddingOption
    {
        InSignaturePart
    }

    public enum VerifyResult
    {
        Success,
        NotSigned,
        InvalidSignature,
        ReferenceNotFound
    }

    public class PackageDigitalSignatureManager
    {
        const string kRelationshipType =
            "http://schemas.openxmlformats.org/package/2006/relationships/digital-signature/";
        const string kObjectId = "idPackageObject";

        private Package mPackage;
        private CertificateEmbeddingOption mCertificateOption;

        public PackageDigitalSignatureManager(Package aPackage)
        {
            mPackage = aPackage;
        }

        // Only InSignaturePart exists, so the certificate always goes into the signature.
        public CertificateEmbeddingOption CertificateOption
        {
            get { return mCertificateOption; }
            set { mCertificateOption = value; }
        }

        public Uri SignatureOrigin
        {
            get { return new Uri("/package/services/digital-signature/origin.psdsor", UriKind.Relative); }
        }

        public bool IsSigned
        {
            get { return SignatureParts().Count > 0; }
        }

        public void Sign(IEnumerable<Uri> aParts, X509Certificate aCertificate)
        {
            // Only an RSA key can sign here; without one nothing is added to the package.
            RSA lKey = ((X509Certificate2)aCertificate).GetRSAPrivateKey();
            if (null == lKey)
                throw new CryptographicException("The certificate has no RSA private key.");

            if (!mPackage.PartExists(SignatureOrigin))
            {
                mPackage.CreatePart(SignatureOrigin, "application/vnd.openxmlformats-package.digital-signature-origin");
                mPackage.CreateRelationship(SignatureOrigin, TargetMode.Internal, kRelationshipType + "origin");
            }

            Uri lSignatureUri = new Uri("/package/services/digital-signature/xml-signature/"
                + Guid.NewGuid().ToString("N") + ".psdsxs", UriKind.Relative);
            PackagePart lSignaturePart = mPackage.CreatePart(lSignatureUri,
                "application/vnd.openxmlformats-package.digital-signature-xmlsignature+xml");
            mPackage.GetPart(SignatureOrigin).CreateRelationship(lSignatureUri, TargetMode.Internal,
                kRelationshipType + "signature");
            // Relationship parts are written only on Flush; after it they can be read and digested.
            mPackage.Flush();

            XmlDocument lDocument = new XmlDocument();
            XmlElement lManifest = lDocument.CreateElement("Manifest");
            foreach (Uri lUri in aParts)
            {
                XmlElement lPart = lDocument.CreateElement("Part");
                lPart.SetAttribute("Uri", lUri.ToString());
                lPart.SetAttribute("Digest", Digest(lUri));
                lManifest.AppendChild(lPart);
            }

            SignedXml lSignedXml = new SignedXml();
            lSignedXml.SigningKey = lKey;
            lSignedXml.AddObject(new DataObject(kObjectId, null, null, lManifest));
            lSignedXml.AddReference(new Reference("#" + kObjectId));
            lSignedXml.KeyInfo.AddClause(new KeyInfoX509Data(aCertificate));
            lSignedXml.ComputeSignature();
            using (Stream lStream = lSignaturePart.GetStream(FileMode.Create))
            using (XmlWriter lWriter = XmlWriter.Create(lStream))
            {
                lSignedXml.GetXml().WriteTo(lWriter);
            }
        }

        public VerifyResult VerifySignatures(bool aExitOnFailure)
        {
            List<PackagePart> ltSignatureParts = SignatureParts();
            VerifyResult lResult = ltSignatureParts.Count > 0 ? VerifyResult.Success : VerifyResult.NotSigned;
            foreach (PackagePart lSignaturePart in ltSignatureParts)
            {
                VerifyResult lPartResult = Verify(lSignaturePart);
                if (lPartResult != VerifyResult.Success)
                {
                    lResult = lPartResult;
                    if (aExitOnFailure)
                        break;
                }
            }
            return lResult;
        }

        private VerifyResult Verify(PackagePart aSignaturePart)
        {
            XmlDocument lDocument = new XmlDocument();
            lDocument.PreserveWhitespace = true;
            using (Stream lStream = aSignaturePart.GetStream(FileMode.Open, FileAccess.Read))
            {
                lDocument.Load(lStream);
            }

            // CheckSignature() takes the key of the certificate embedded in the signature.
            SignedXml lSignedXml = new SignedXml(lDocument);
            lSignedXml.LoadXml(lDocument.DocumentElement);
            if (!lSignedXml.CheckSignature())
                return VerifyResult.InvalidSignature;

            foreach (XmlElement lPart in lSignedXml.GetIdElement(lDocument, kObjectId).GetElementsByTagName("Part"))
            {
                Uri lUri = new Uri(lPart.GetAttribute("Uri"), UriKind.Relative);
                if (!mPackage.PartExists(lUri))
                    return VerifyResult.ReferenceNotFound;
                if (Digest(lUri) != lPart.GetAttribute("Digest"))
                    return VerifyResult.InvalidSignature;
            }
            return VerifyResult.Success;
        }

        private string Digest(Uri aPartUri)
        {
            using (Stream lStream = mPackage.GetPart(aPartUri).GetStream(FileMode.Open, FileAccess.Read))
            {
                return Convert.ToBase64String(SHA256.HashData(lStream));
            }
        }

        private List<PackagePart> SignatureParts()
        {
            List<PackagePart> ltParts = new List<PackagePart>();
            if (mPackage.PartExists(SignatureOrigin))
            {
                foreach (PackageRelationship lRelationship in
                    mPackage.GetPart(SignatureOrigin).GetRelationshipsByType(kRelationshipType + "signature"))
                {
                    ltParts.Add(mPackage.GetPart(PackUriHelper.ResolvePartUri(SignatureOrigin, lRelationship.TargetUri)));
                }
            }
            return ltParts;
        }
    }
}
