using System.Security.Cryptography;
using System.Text;

namespace Dalveto.Desktop.Core.Tests;

/// <summary>A signing key made for the test, as the release tooling signs catalogs and feeds.</summary>
internal sealed class Signing : IDisposable
{
    /// <summary>
    /// Each instance holds a fresh 2048-bit key. Tests that need a signature from a foreign key
    /// create a second instance.
    /// </summary>
    private readonly RSA key = RSA.Create(2048);
    public string PublicKey => key.ExportSubjectPublicKeyInfoPem();
    /// <summary>
    /// This is a PKCS#1 v1.5 signature over SHA-256, encoded as base64. Verify and VerifyFeed take
    /// signatures in this form.
    /// </summary>
    public string Sign(byte[] body) => Convert.ToBase64String(key.SignData(body, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1));
    public static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);
    public void Dispose() => key.Dispose();
}
