/*
 * Contract for listing the currently connected networks as NetworkProfile values.
 */
using System.Collections.Generic;

namespace ZenleNo.Server.App;

public interface INetworkProfileService
{
    IReadOnlyList<NetworkProfile> GetConnectedNetworks();
}
