// Stands in for PCLCrypto: hashing through System.Security.Cryptography.
namespace PCLCrypto
{
    public enum HashAlgorithm { Sha256 }

    public static class WinRTCrypto
    {
        public static HashAlgorithmProviderFactory HashAlgorithmProvider { get; } = new HashAlgorithmProviderFactory();
    }

    public class HashAlgorithmProviderFactory
    {
        public HashAlgorithmProvider OpenAlgorithm(HashAlgorithm algorithm) => new HashAlgorithmProvider();
    }

    /// <summary>SHA-256, the one algorithm HashAlgorithm names.</summary>
    public class HashAlgorithmProvider
    {
        public byte[] HashData(byte[] data) => System.Security.Cryptography.SHA256.HashData(data);
    }
}
