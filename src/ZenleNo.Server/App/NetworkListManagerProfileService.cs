/*
 * Lists the currently connected Windows network connections, each with its name, category and
 * adapter id, by creating a COM object from a fixed CLSID and reading it through late binding. On
 * non-Windows systems, when the CLSID does not resolve to a type, or when any call throws, it
 * returns an empty list, logging failures at debug level.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;

namespace ZenleNo.Server.App;

public sealed class NetworkListManagerProfileService : INetworkProfileService
{
    private readonly ILogger<NetworkListManagerProfileService> _logger;

    public NetworkListManagerProfileService(ILogger<NetworkListManagerProfileService> logger)
    {
        _logger = logger;
    }

    public IReadOnlyList<NetworkProfile> GetConnectedNetworks()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<NetworkProfile>();

        try
        {
            var type = Type.GetTypeFromCLSID(NetworkListManagerClsid, throwOnError: false);
            if (type is null) return Array.Empty<NetworkProfile>();

            // Members are resolved at runtime, so a missing or failing member throws here and is
            // caught below.
            dynamic manager = Activator.CreateInstance(type)!;
            var result = new List<NetworkProfile>();
            foreach (dynamic network in manager.GetNetworkConnections())
            {
                if (!(bool)network.IsConnected) continue;

                Guid id = network.GetAdapterId();
                dynamic net = network.GetNetwork();
                string name = net.GetName();
                int category = net.GetCategory();
                // A category value not defined in NetworkCategory falls back to Public, so an
                // unknown value such as 7 is reported as Public.
                result.Add(new NetworkProfile(
                    name,
                    Enum.IsDefined(typeof(NetworkCategory), category) ? (NetworkCategory)category : NetworkCategory.Public,
                    id));
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not read the Windows network profiles");
            return Array.Empty<NetworkProfile>();
        }
    }

    private static readonly Guid NetworkListManagerClsid = new("DCB00C01-570F-4A9B-8D69-199FDBA5723B");
}
