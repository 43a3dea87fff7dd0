/*
 * Outcome of a firewall access request: allowed, declined or failed.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace ZenleNo.Desktop.Servico;

public enum ResultadoFirewall
{
    Liberado,
    Recusado,
    Falhou,
}
