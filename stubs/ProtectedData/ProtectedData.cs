// Stand-in for Windows' DPAPI (the System.Security.Cryptography.ProtectedData package), which throws on Linux.
// It really encrypts: AES-GCM under a key derived from the entropy, so data protected with one entropy is
// refused (CryptographicException) under another. Not a secret store: anyone with the entropy can read it back.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    private const int NonceBytes = 12;
    private const int TagBytes = 16;

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        byte[] sealedData = new byte[NonceBytes + TagBytes + userData.Length];
        Span<byte> nonce = sealedData.AsSpan(0, NonceBytes);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagBytes);
        aes.Encrypt(nonce, userData, sealedData.AsSpan(NonceBytes + TagBytes), sealedData.AsSpan(NonceBytes, TagBytes));
        return sealedData;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceBytes + TagBytes) throw new CryptographicException("The data is not protected data.");
        byte[] plain = new byte[encryptedData.Length - NonceBytes - TagBytes];
        using var aes = new AesGcm(Key(optionalEntropy, scope), TagBytes);
        aes.Decrypt(encryptedData.AsSpan(0, NonceBytes), encryptedData.AsSpan(NonceBytes + TagBytes),
            encryptedData.AsSpan(NonceBytes, TagBytes), plain);
        return plain;
    }

    private static byte[] Key(byte[]? entropy, DataProtectionScope scope) =>
        SHA256.HashData([.. Text.Encoding.UTF8.GetBytes($"{scope}:{Environment.UserName}:"), .. entropy ?? []]);
}
