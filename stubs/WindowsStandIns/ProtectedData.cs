// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), used when the code is
// built off Windows. It encrypts for the current user with AES and a random key kept in a file in the
// user's home folder, made on first use and readable by its owner only. The result is the IV
// followed by the ciphertext.
using System;
using System.IO;

namespace System.Security.Cryptography;

public enum DataProtectionScope
{
    CurrentUser = 0,
    LocalMachine = 1,
}

public static class ProtectedData
{
    private static readonly object _keyLock = new();

    private static string KeyFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".cydaria-protecteddata.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        using Aes aes = Aes.Create();
        aes.Key = userKey();
        aes.GenerateIV();
        byte[] cipher_text = aes.EncryptCbc(userData, aes.IV);

        byte[] result = new byte[aes.IV.Length + cipher_text.Length];
        aes.IV.CopyTo(result, 0);
        cipher_text.CopyTo(result, aes.IV.Length);
        return result;
    }

    private static byte[] userKey()
    {
        lock (_keyLock)
        {
            if (!File.Exists(KeyFile))
            {
                using FileStream stream = new FileStream(KeyFile, new FileStreamOptions
                {
                    Mode = FileMode.CreateNew,
                    Access = FileAccess.Write,
                    UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
                });
                stream.Write(RandomNumberGenerator.GetBytes(32));
            }
            return File.ReadAllBytes(KeyFile);
        }
    }
}
