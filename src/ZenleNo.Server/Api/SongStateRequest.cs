/*
 * Request pairing Titulo and Artista strings with a SongMixRequest mix.
 */
namespace ZenleNo.Server.Api;

public sealed record SongStateRequest(string Titulo, string Artista, SongMixRequest Mix);
