using System.Security.Cryptography;

namespace AlleLix.Engine.Licensing;

/// <summary>
/// AES-256-CBC for embedded Aspose.Email.lic.enc.
/// </summary>
internal static class LicenseEncryption
{
    private const int IvLength = 16;

    internal static byte[] Encrypt(byte[] plain)
    {
        ArgumentNullException.ThrowIfNull(plain);
        using var aes = Aes.Create();
        aes.Key = LicenseKeyMaterial.GetAesKey();
        aes.GenerateIV();
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var enc = aes.CreateEncryptor();
        var cipher = enc.TransformFinalBlock(plain, 0, plain.Length);
        var output = new byte[IvLength + cipher.Length];
        Buffer.BlockCopy(aes.IV, 0, output, 0, IvLength);
        Buffer.BlockCopy(cipher, 0, output, IvLength, cipher.Length);
        return output;
    }

    internal static byte[] Decrypt(byte[] encryptedPayload)
    {
        if (encryptedPayload == null || encryptedPayload.Length <= IvLength)
        {
            throw new InvalidOperationException("Encrypted license payload is too short.");
        }

        var iv = new byte[IvLength];
        Buffer.BlockCopy(encryptedPayload, 0, iv, 0, IvLength);
        var cipherLen = encryptedPayload.Length - IvLength;
        var cipher = new byte[cipherLen];
        Buffer.BlockCopy(encryptedPayload, IvLength, cipher, 0, cipherLen);

        using var aes = Aes.Create();
        aes.Key = LicenseKeyMaterial.GetAesKey();
        aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;

        using var dec = aes.CreateDecryptor();
        return dec.TransformFinalBlock(cipher, 0, cipher.Length);
    }
}
