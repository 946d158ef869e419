// Stand-in for Windows' DPAPI (System.Security.Cryptography.ProtectedData) off Windows: AES-GCM
// under a key of this user's, kept in a file only this user can read, "Windows stand-ins/dpapi.key"
// in the local application data folder. The entropy is bound in, so other entropy or damaged data
// throws, as DPAPI does. Only what WindowsPlatform calls.
namespace System.Security.Cryptography;

internal enum DataProtectionScope { CurrentUser, LocalMachine }

internal static class ProtectedData
{
    const int Nonce = 12, Tag = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var data = new byte[Nonce + Tag + userData.Length];
        RandomNumberGenerator.Fill(data.AsSpan(0, Nonce));
        using var aes = new AesGcm(Key(), Tag);
        aes.Encrypt(data.AsSpan(0, Nonce), userData, data.AsSpan(Nonce + Tag), data.AsSpan(Nonce, Tag), optionalEntropy);
        return data;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < Nonce + Tag)
        {
            throw new CryptographicException("The data is invalid.");
        }

        var text = new byte[encryptedData.Length - Nonce - Tag];
        using var aes = new AesGcm(Key(), Tag);
        aes.Decrypt(encryptedData.AsSpan(0, Nonce), encryptedData.AsSpan(Nonce + Tag), encryptedData.AsSpan(Nonce, Tag),
            text, optionalEntropy);
        return text;
    }

    static byte[] Key()
    {
        var file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Windows stand-ins", "dpapi.key");
        if (File.Exists(file))
        {
            return File.ReadAllBytes(file);
        }

        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var key = RandomNumberGenerator.GetBytes(32);
        using var stream = new FileStream(file, new FileStreamOptions
        {
            Mode = FileMode.CreateNew, Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        });
        stream.Write(key);
        return key;
    }
}
