/*
 * Signs a release manifest with a freshly generated Ed25519 key through BouncyCastle, then checks
 * that ReleaseVerifier accepts that signature for the matching public key and refuses it when the
 * hash, the version number or the key differs.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Xunit;

namespace MyVpnWindows.Tests
{
    public class ReleaseVerifierTests
    {
        [Fact]
        public void SignatureOfTheReleaseKeyIsAcceptedAndAChangedHashRefused()
        {
            var privateKey = new Ed25519PrivateKeyParameters(new SecureRandom());
            string publicKeyHex = ReleaseVerifier.ToHex(privateKey.GeneratePublicKey().GetEncoded());
            string hash = new string('a', 64);

            var signer = new Ed25519Signer();
            signer.Init(true, privateKey);
            // The signed bytes are the manifest text built from "Windows", 112 and the hash;
            // VerifySignature must rebuild the same text from its own arguments for the check to
            // pass.
            byte[] manifest = Encoding.UTF8.GetBytes(ReleaseVerifier.BuildManifest("Windows", 112, hash));
            signer.BlockUpdate(manifest, 0, manifest.Length);
            string signature = Convert.ToBase64String(signer.GenerateSignature());

            // Passing "windows" and an uppercased hash still verifies, so case differences in
            // platform name and hash are expected not to change the manifest.
            Assert.True(ReleaseVerifier.VerifySignature(publicKeyHex, "windows", 112, hash.ToUpperInvariant(), signature));
            Assert.False(ReleaseVerifier.VerifySignature(publicKeyHex, "windows", 112, new string('b', 64), signature));
            // Changing only the version from 112 to 113 must already break the signature.
            Assert.False(ReleaseVerifier.VerifySignature(publicKeyHex, "windows", 113, hash, signature));
            Assert.False(ReleaseVerifier.VerifySignature(new string('0', 64), "windows", 112, hash, signature));
        }
    }
}
