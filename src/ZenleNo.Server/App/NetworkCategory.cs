/*
 * Three categories a network can fall into: Public, Private and Domain.
 */
namespace ZenleNo.Server.App;

public enum NetworkCategory
{
    Public,
    Private,
    Domain
}
