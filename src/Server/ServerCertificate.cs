using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WeldaTec.App.Server;

internal static class ServerCertificate
{
    /// <summary>
    /// Peers accept the server's self-signed certificate, so one is made on first start and saved as
    /// a .pfx; later starts load that file and keep the same certificate.
    /// </summary>
    public static X509Certificate2 LoadOrCreate(string path, string subjectName)
    {
        if (File.Exists(path))
            return X509CertificateLoader.LoadPkcs12FromFile(path, null);

        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=" + subjectName, key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        byte[] pfx = created.Export(X509ContentType.Pfx);
        File.WriteAllBytes(path, pfx);
        // Reloaded from the pfx bytes: on Windows SslStream cannot use the ephemeral key that
        // CreateSelfSigned leaves on the certificate.
        return X509CertificateLoader.LoadPkcs12(pfx, null);
    }
}
