/*
 * Signs every part of a package file with a certificate loaded from a PFX file, then checks the
 * signatures it has just added. Main hands the arguments to CommandLineProcessor, checks that both
 * named files exist, and opens the package once. It then runs VsixDigitalSigner.SignAllParts and
 * ValidateSignatures on that same open package, and the order matters because an unsigned package
 * fails validation. The exit code is 0 on success and 1 on any failure, and the reason is written
 * only to debug output.
 */
namespace VsixSignTool
{
    using System.IO;
    using System.Collections.Generic;
    using System;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using System.IO.Packaging;
    using System.Collections.Specialized;
    using System.Diagnostics;

    class Program
    {
        static int Main(string[] args)
        {
            CommandLineProcessor lCommandLineProcessor = new CommandLineProcessor(args);
            if (!lCommandLineProcessor.ProcessCommandLine())
            {
                Debug.WriteLine("Unexpected arguments");
                return 1;
            }

            if (!File.Exists(lCommandLineProcessor.PfxPath) || !File.Exists(lCommandLineProcessor.PackagePath))
            {
                Debug.WriteLine("File not found");
                return 1;
            }

            // With only a FileMode given, Package.Open opens the file for reading and writing,
            // which signing needs. The signature parts are saved when the using block disposes the
            // package.
            using (Package lPackage = Package.Open(lCommandLineProcessor.PackagePath, FileMode.Open))
            {
                if (!VsixDigitalSigner.SignAllParts(lPackage, lCommandLineProcessor.PfxPath, lCommandLineProcessor.Password))
                {
                    Debug.WriteLine("SignAllParts failed");
                    return 1;
                }

                // Validation reads the signatures that signing added to this still-open package,
                // not a reloaded copy.
                if (!VsixDigitalSigner.ValidateSignatures(lPackage))
                {
                    Debug.WriteLine("ValidateSignatures failed");
                    return 1;
                }
            }

            return 0;
        }
    }

    class CommandLineProcessor
    {
        /// <summary>
        /// Switches are matched by exact, case-sensitive string equality and may appear anywhere in
        /// the arguments.
        /// </summary>
        static string kSignSwitch = @"sign";
        static string kPfxSwitch = @"/f";
        static string kPasswordSwitch = @"/p";

        private string mPackagePath;
        private string mPfxPath;
        private string mPassword;
        private string mTimeStamp;
        private StringCollection mArgsList = new StringCollection();

        public CommandLineProcessor(string[] aArgs)
        {
            mArgsList.AddRange(aArgs);
        }

        public string PackagePath
        {
            get { return mPackagePath; }
            set { mPackagePath = value; }
        }

        public string PfxPath
        {
            get { return mPfxPath; }
            set { mPfxPath = value; }
        }

        public string Password
        {
            get { return mPassword; }
            set { mPassword = value; }
        }

        public string TimeStamp
        {
            get { return mTimeStamp; }
            set { mTimeStamp = value; }
        }

        /// <summary>
        /// "sign" and "/f" are required; "/p" is optional, and the package path is always the last
        /// argument. For example, with "sign /f key.pfx /p pw app.vsix" (6 arguments), "/f" is at
        /// 1, so PfxPath becomes key.pfx; "/p" is at 3, so Password becomes pw; and PackagePath
        /// becomes app.vsix.
        /// </summary>
        public bool ProcessCommandLine()
        {
            if (!mArgsList.Contains(kSignSwitch))
                return false;

            if (!mArgsList.Contains(kPfxSwitch))
                return false;

            int lIndex = mArgsList.IndexOf(kPfxSwitch);
            // The value is whatever follows "/f"; a switch with nothing after it, or with only its
            // value and no package path after that, is unexpected.
            if (lIndex + 2 >= mArgsList.Count)
                return false;
            mPfxPath = mArgsList[lIndex + 1];

            // If "/p" is absent, Password stays null and that null is passed to the certificate
            // constructor.
            if (mArgsList.Contains(kPasswordSwitch))
            {
                lIndex = mArgsList.IndexOf(kPasswordSwitch);
                if (lIndex + 2 >= mArgsList.Count)
                    return false;
                mPassword = mArgsList[lIndex + 1];
            }

            mPackagePath = mArgsList[mArgsList.Count - 1];
            return true;
        }

    }

    /// <summary>
    /// Uses the platform's OPC digital signature manager both to sign a package and to verify it.
    /// </summary>
    class VsixDigitalSigner
    {
        /// <summary>
        /// Validates the package digital signatures.
        /// </summary>
        /// <param name="aPackage">Opened package containing origin, signature parts and all the 
        /// actual content parts.</param>
        /// <returns>True indicates that all signatures passed the verification otherwise false.</returns>
        public static bool ValidateSignatures(Package aPackage)
        {
            if (null == aPackage)
            {
                throw new ArgumentNullException("ValidateSignatures(package)");
            }

            PackageDigitalSignatureManager lPackageDigitalSignatureManager =
                new PackageDigitalSignatureManager(aPackage);

            // Check to see if any signatures exist then proceed to digital signature validation.
            if (lPackageDigitalSignatureManager.IsSigned)
            {
                // Passing false checks every signature instead of stopping at the first failure,
                // and Success means all of them verified.
                VerifyResult lVerificationResult =
                    lPackageDigitalSignatureManager.VerifySignatures(false);

                // does the package contain signatures that are valid
                return (lVerificationResult == VerifyResult.Success);
            }
            return false; //no signatures
        }

        /// <summary>
        /// Returns false for a null package or a CryptographicException. Other exceptions, such as
        /// file errors, reach the caller.
        /// </summary>
        public static bool SignAllParts(Package aPackage, string aPfxFile, string aPassword)
        {
            if (null == aPackage)
                return false;

            PackageDigitalSignatureManager lSignatureManager =
                new PackageDigitalSignatureManager(aPackage);

            // Embedding the certificate in the signature part lets verification run without any
            // outside certificate store.
            lSignatureManager.CertificateOption =
                CertificateEmbeddingOption.InSignaturePart;

            // Add the signature origin, the relationship part in the signature origin directory and the
            // relationship part in package directory.

            List<Uri> ltUrisToSign = new List<Uri>();
            foreach (PackagePart lPart in aPackage.GetParts())
            {
                ltUrisToSign.Add(lPart.Uri);
            }

            ltUrisToSign.Add(PackUriHelper.GetRelationshipPartUri(lSignatureManager.SignatureOrigin));

            ltUrisToSign.Add(lSignatureManager.SignatureOrigin);

            // The "/" URI maps to the package-level relationship part, /_rels/.rels.
            ltUrisToSign.Add(
                PackUriHelper.GetRelationshipPartUri(new Uri("/", UriKind.RelativeOrAbsolute)));

            try
            {
                // A wrong password or an unreadable PFX raises CryptographicException here, which
                // the catch turns into false. Sign then adds the signature parts to the package.
                X509Certificate2 lCertificate =
                    new X509Certificate2(aPfxFile, aPassword);

                lSignatureManager.Sign(ltUrisToSign, lCertificate);
            }
            catch (CryptographicException e)
            {
                Debug.WriteLine("SignAllParts - " + e.Message);
                return false;
            }

            // All parts (including origin and relationships) have been signed.
            return true;
        }
    }
}
