/*
 * Runs the signing program end to end through its entry point and reads the result back with
 * Package. Each test gets a fresh temporary folder holding a two-part package and an RSA-keyed PFX
 * built by the constructor, and Dispose deletes that folder with all its contents. Run passes
 * arguments as a command line would and returns the exit code. Validate reopens the package, lets
 * the test change it, then checks its signatures while the package is still open.
 */
namespace VsixSignTool.Tests
{
    using System;
    using System.IO;
    using System.IO.Packaging;
    using System.Security.Cryptography;
    using System.Security.Cryptography.X509Certificates;
    using Xunit;

    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so the folder already exists when
        /// the paths below are combined and written to.
        /// </summary>
        private string mFolder = Directory.CreateTempSubdirectory().FullName;
        private string mPfxPath;
        private string mPackagePath;

        // A package of two parts, and a self-signed PFX whose password is "secret".
        public ProgramTests()
        {
            mPackagePath = Path.Combine(mFolder, "package.vsix");
            using (Package lPackage = Package.Open(mPackagePath, FileMode.Create))
            {
                foreach (string lName in new[] { "/a.txt", "/b/c.txt" })
                {
                    using (Stream lStream = lPackage.CreatePart(new Uri(lName, UriKind.Relative), "text/plain").GetStream())
                    {
                        // Each part holds the bytes 1, 2, 3; any later change to one of them must
                        // alter that part's digest.
                        lStream.Write(new byte[] { 1, 2, 3 });
                    }
                }
            }

            mPfxPath = Path.Combine(mFolder, "cert.pfx");
            using (RSA lKey = RSA.Create(2048))
            {
                CertificateRequest lRequest =
                    new CertificateRequest("CN=Test", lKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (X509Certificate2 lCertificate = lRequest.CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)))
                {
                    File.WriteAllBytes(mPfxPath, lCertificate.Export(X509ContentType.Pfx, "secret"));
                }
            }
        }

        public void Dispose()
        {
            Directory.Delete(mFolder, true);
        }

        private static int Run(params string[] aArgs)
        {
            // The argument array is passed as the entry point's single parameter; the cast assumes
            // the entry point returns an int exit code.
            return (int)typeof(Program).Assembly.EntryPoint.Invoke(null, new object[] { aArgs });
        }

        private bool Validate(Action<Package> aChange)
        {
            using (Package lPackage = Package.Open(mPackagePath, FileMode.Open))
            {
                aChange(lPackage);
                // The check runs before the package is closed, so it sees whatever aChange did to
                // it.
                return VsixDigitalSigner.ValidateSignatures(lPackage);
            }
        }

        [Fact]
        public void SignedPackageVerifiesUntilAPartChanges()
        {
            Assert.Equal(0, Run("sign", "/f", mPfxPath, "/p", "secret", mPackagePath));
            Assert.True(Validate(lPackage => { }));
            Assert.False(Validate(lPackage =>
            {
                // GetStream starts at position 0, so writing 9 turns the bytes of /b/c.txt from 1,
                // 2, 3 into 9, 2, 3, which no longer match what was signed.
                using (Stream lStream = lPackage.GetPart(new Uri("/b/c.txt", UriKind.Relative)).GetStream())
                {
                    lStream.WriteByte(9);
                }
            }));
        }

        [Fact]
        public void FailuresExitOneAndLeaveThePackageUnsigned()
        {
            string lEcPfxPath = Path.Combine(mFolder, "ec.pfx");
            using (ECDsa lKey = ECDsa.Create())
            using (X509Certificate2 lCertificate = new CertificateRequest("CN=Test", lKey, HashAlgorithmName.SHA256)
                .CreateSelfSigned(DateTimeOffset.Now, DateTimeOffset.Now.AddDays(1)))
            {
                File.WriteAllBytes(lEcPfxPath, lCertificate.Export(X509ContentType.Pfx, "secret"));
            }

            // Cases in order: no sign verb, wrong password, a package that does not exist, no
            // value after /f, no value after /p, no /p at all, and a certificate with an ECDsa key
            // rather than an RSA one.
            Assert.Equal(1, Run("/f", mPfxPath, "/p", "secret", mPackagePath));
            Assert.Equal(1, Run("sign", "/f", mPfxPath, "/p", "wrong", mPackagePath));
            Assert.Equal(1, Run("sign", "/f", mPfxPath, "/p", "secret", Path.Combine(mFolder, "none.vsix")));
            Assert.Equal(1, Run("sign", "/f"));
            Assert.Equal(1, Run("sign", "/f", mPfxPath, "/p"));
            Assert.Equal(1, Run("sign", "/f", mPfxPath));
            Assert.Equal(1, Run("sign", "/f", lEcPfxPath, "/p", "secret", mPackagePath));
            // None of the failed runs may leave a valid signature on the package.
            Assert.False(Validate(lPackage => { }));
        }
    }
}
