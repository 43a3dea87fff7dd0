namespace ZenleNo.Server.App;

/// <summary>Perfil de rede de uma interface.</summary>
/// <param name="Name">Interface (ex.: Wi-Fi, Ethernet).</param>
/// <param name="Category">Categoria de rede.</param>
/// <param name="AdapterId">GUID da interface.</param>
public sealed record NetworkProfile(string Name, NetworkCategory Category, Guid? AdapterId = null);
