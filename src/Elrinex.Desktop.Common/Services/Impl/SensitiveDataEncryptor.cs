/*
 * Protects strings for the current Windows user with DPAPI and returns Base64 text. Encrypt
 * appends the UTF-8 salt bytes to the UTF-8 plaintext and also passes the salt as DPAPI entropy.
 * Decrypt reverses these steps, so it needs the same salt and the same user.
 */
using System.Security.Cryptography;
using System.Text;

namespace Elrinex.Desktop.Common.Services.Impl;

public static class SensitiveDataEncryptor
{
    public static string Encrypt(string plainText, string salt)
    {
        byte[] data = Encoding.UTF8.GetBytes(plainText);
        byte[] saltBytes = Encoding.UTF8.GetBytes(salt);

        // Combine the data with the salt
        var combined = Combine(data, saltBytes);

        // Encrypt the combined data
        byte[] encryptedData = ProtectedData.Protect(combined, saltBytes, DataProtectionScope.CurrentUser);
        return Convert.ToBase64String(encryptedData);
    }

    public static string Decrypt(string encryptedData, string salt)
    {
        byte[] data = Convert.FromBase64String(encryptedData);
        byte[] saltBytes = Encoding.UTF8.GetBytes(salt);

        // Decrypt the combined data
        byte[] decryptedData = ProtectedData.Unprotect(data, saltBytes, DataProtectionScope.CurrentUser);
        // Strips as many trailing bytes as the salt has. For example, a 5-byte plaintext plus a
        // 4-byte salt decrypts to 9 bytes, and the first 5 are kept.
        byte[] originalData = RemoveSalt(decryptedData, saltBytes.Length);
        return Encoding.UTF8.GetString(originalData);
    }

    private static byte[] Combine(byte[] data, byte[] salt)
    {
        var result = new byte[data.Length + salt.Length];
        Buffer.BlockCopy(data, 0, result, 0, data.Length);
        Buffer.BlockCopy(salt, 0, result, data.Length, salt.Length);
        return result;
    }

    private static byte[] RemoveSalt(byte[] dataWithSalt, int saltLength)
    {
        var result = new byte[dataWithSalt.Length - saltLength];
        Buffer.BlockCopy(dataWithSalt, 0, result, 0, result.Length);
        return result;
    }
}
