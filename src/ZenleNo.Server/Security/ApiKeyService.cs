using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace ZenleNo.Server.Security;

/// <summary>
/// Chave de API persistida em data/api_key.txt, criada na 1ª execução e reaproveitada nas
/// seguintes. Regenerar invalida todos os clientes anteriores.
/// </summary>
public sealed class ApiKeyService
{
    private readonly string _path;
    private readonly Lock _lock = new();
    private string? _key;

    public ApiKeyService(ServerOptions options) => _path = Path.Combine(options.DataDirectory, "api_key.txt");

    public string FilePath => _path;

    public string GetKey()
    {
        lock (_lock)
        {
            if (_key is not null) return _key;
            if (File.Exists(_path))
            {
                // An empty or whitespace-only file is treated as absent, so a new key is written
                // over it.
                var key = File.ReadAllText(_path, Encoding.UTF8).Trim();
                if (key.Length > 0) return _key = key;
            }

            return _key = WriteNewKey();
        }
    }

    public string Regenerate()
    {
        // The old key is overwritten on disk and in memory. Earlier clients fail IsValid from then
        // on.
        lock (_lock) return _key = WriteNewKey();
    }

    /// <summary>Comparação em tempo constante (hash comum dos dois lados, evita vazar o tamanho da chave).</summary>
    public bool IsValid(string? candidate)
    {
        if (string.IsNullOrEmpty(candidate)) return false;
        // Hashing both sides gives equal 32-byte inputs, which FixedTimeEquals needs to compare in
        // constant time.
        var a = SHA256.HashData(Encoding.UTF8.GetBytes(GetKey()));
        var b = SHA256.HashData(Encoding.UTF8.GetBytes(candidate));
        return CryptographicOperations.FixedTimeEquals(a, b);
    }

    public static bool IsLoopback(IPAddress? address)
        => address is not null && IPAddress.IsLoopback(address.IsIPv4MappedToIPv6 ? address.MapToIPv4() : address);

    private string WriteNewKey()
    {
        // 24 random bytes encode to exactly 32 Base64 characters with no padding.
        var key = Convert.ToBase64String(RandomNumberGenerator.GetBytes(24))
            .TrimEnd('=').Replace('+', '-').Replace('/', '_'); // URL/QR-safe
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        File.WriteAllText(_path, key, new UTF8Encoding(false));
        return key;
    }
}
