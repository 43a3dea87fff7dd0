/*
 * Builds the data for a pairing page. On each GET it reads the API key and turns every LAN address
 * into an http URL on the configured port. It packs the machine name, those URLs and the key into
 * a small JSON payload (v = 1) and renders that payload as an SVG QR code. It also lists the
 * connected networks marked Public that sit on one of those LAN interfaces. AdapterIds links
 * interface names to adapter GUIDs so the two sources can be matched.
 */
using System.Net.NetworkInformation;
using System.Text.Json;
using ZenleNo.Server.App;
using ZenleNo.Server.Network;
using ZenleNo.Server.Security;
using Microsoft.AspNetCore.Mvc.RazorPages;
using QRCoder;

namespace ZenleNo.Server.Pages;

public sealed class ParearModel(
    ServerOptions options,
    ApiKeyService apiKeys,
    LanAddressService lan,
    INetworkProfileService networks
) : PageModel
{
    private readonly ServerOptions _options = options;
    private readonly ApiKeyService _apiKeys = apiKeys;
    private readonly LanAddressService _lan = lan;
    private readonly INetworkProfileService _networks = networks;

    public string Key { get; private set; } = "";
    public IReadOnlyList<string> Urls { get; private set; } = Array.Empty<string>();
    public string MachineName => _options.MachineName;
    public int Port => _options.Port;
    public string Payload { get; private set; } = "";
    public string QrSvg { get; private set; } = "";

    /// <summary>Redes públicas conectadas por interfaces LAN, que podem impedir o acesso do celular.</summary>
    public IReadOnlyList<NetworkProfile> PublicNetworks { get; private set; } = Array.Empty<NetworkProfile>();

    /// <summary>Endereços exibidos na página, já sem o protocolo.</summary>
    public IEnumerable<string> HostPorts => Urls.Select(u => new Uri(u).Authority);

    public void OnGet()
    {
        Key = _apiKeys.GetKey();
        var lanAddresses = _lan.GetAddresses();
        Urls = lanAddresses
            .Select(a => $"http://{a.Address}:{_options.Port}")
            .ToList();
        Payload = BuildPayload(_options.MachineName, Urls, Key);
        QrSvg = RenderQrSvg(Payload);
        // Só redes públicas ligadas a uma interface LAN.
        var lanAdapters = AdapterIds(lanAddresses.Select(a => a.InterfaceName));
        // A network with no AdapterId is kept, since it cannot be excluded. DistinctBy keeps the
        // first profile for each name.
        PublicNetworks = _networks.GetConnectedNetworks()
            .Where(n => n.Category == NetworkCategory.Public && (n.AdapterId is null || lanAdapters.Contains(n.AdapterId.Value)))
            .DistinctBy(n => n.Name)
            .ToList();
    }

    /// <summary>GUIDs das interfaces a partir dos seus nomes, fazendo a ponte entre
    /// NetworkInterface (lista da máquina) e o perfil de rede.</summary>
    private static HashSet<Guid> AdapterIds(IEnumerable<string> interfaceNames)
    {
        // Interface names are matched case-insensitively.
        var names = interfaceNames.ToHashSet(StringComparer.OrdinalIgnoreCase);
        try
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(nic => names.Contains(nic.Name))
                .Select(nic => Guid.TryParse(nic.Id, out var g) ? g : Guid.Empty)
                .ToHashSet();
        }
        catch (NetworkInformationException)
        {
            // With an empty set, the filter in OnGet keeps only public networks that have no
            // adapter id.
            return [];
        }
    }

    /// <summary>Conteúdo do QR.</summary>
    public static string BuildPayload(string machineName, IReadOnlyList<string> urls, string key)
        => JsonSerializer.Serialize(new { v = 1, m = machineName, u = urls, k = key });

    public static string RenderQrSvg(string payload)
    {
        using var gen = new QRCodeGenerator();
        using var data = gen.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var qrCode = new SvgQRCode(data);
        // Each module is 8 units wide, black on white. ViewBox sizing lets the SVG scale to its
        // container.
        return qrCode.GetGraphic(8, "#000000", "#ffffff", sizingMode: SvgQRCode.SizingMode.ViewBoxAttribute);
    }
}
