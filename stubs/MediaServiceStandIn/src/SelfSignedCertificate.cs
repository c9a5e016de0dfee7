// Stand-in for the media service: the certificate its HTTPS side shows. It is made anew in memory
// each time the stand-in starts (BouncyCastle), for the address the stand-in listens on.
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Operators;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Pkcs;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;

namespace MediaServiceStandIn
{
    internal static class SelfSignedCertificate
    {
        public static X509Certificate2 Create(string hostName)
        {
            SecureRandom random = new SecureRandom();
            RsaKeyPairGenerator generator = new RsaKeyPairGenerator();
            generator.Init(new KeyGenerationParameters(random, 2048));
            AsymmetricCipherKeyPair keys = generator.GenerateKeyPair();

            X509Name name = new X509Name("CN=" + hostName);
            X509V3CertificateGenerator builder = new X509V3CertificateGenerator();
            builder.SetSerialNumber(BigInteger.ValueOf(DateTime.UtcNow.Ticks));
            builder.SetIssuerDN(name);
            builder.SetSubjectDN(name);
            builder.SetNotBefore(DateTime.UtcNow.AddDays(-1));
            builder.SetNotAfter(DateTime.UtcNow.AddDays(30));
            builder.SetPublicKey(keys.Public);
            Org.BouncyCastle.X509.X509Certificate certificate = builder.Generate(new Asn1SignatureFactory("SHA256WITHRSA", keys.Private, random));

            // X509Certificate2 takes the key only from a PKCS#12 blob.
            Pkcs12Store store = new Pkcs12StoreBuilder().Build();
            store.SetKeyEntry("stand-in", new AsymmetricKeyEntry(keys.Private), new[] { new X509CertificateEntry(certificate) });
            char[] password = "stand-in".ToCharArray();
            using (MemoryStream stream = new MemoryStream())
            {
                store.Save(stream, password, random);
                return new X509Certificate2(stream.ToArray(), "stand-in", X509KeyStorageFlags.Exportable);
            }
        }
    }
}
