// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws off Windows.
// Compiled into the agent only when it is not built on Windows. It seals data with AES-GCM under a key
// derived from this machine's identity (/etc/machine-id): every account on the machine can unprotect a
// blob, a blob copied to another machine can't be read, and a changed blob throws CryptographicException.
namespace System.Security.Cryptography;

public enum DataProtectionScope { LocalMachine = 1 }

public static class ProtectedData
{
    const int NonceSize = 12, TagSize = 16;

    static AesGcm Cipher(DataProtectionScope scope) => new(HKDF.DeriveKey(HashAlgorithmName.SHA256, File.ReadAllBytes("/etc/machine-id"), 32, info: BitConverter.GetBytes((int)scope)), TagSize);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] blob = new byte[NonceSize + TagSize + userData.Length];
        RandomNumberGenerator.Fill(blob.AsSpan(0, NonceSize));
        using AesGcm cipher = Cipher(scope);
        cipher.Encrypt(blob.AsSpan(0, NonceSize), userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The protected data is too short.");
        byte[] userData = new byte[encryptedData.Length - NonceSize - TagSize];
        using AesGcm cipher = Cipher(scope);
        cipher.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize), encryptedData.AsSpan(NonceSize, TagSize), userData, optionalEntropy);
        return userData;
    }
}
