/*
 * Writes Velopack messages at Information level or above to the local log file. Each entry is
 * tagged with its level, and any exception text follows the message.
 */
using System;
using Velopack.Logging;

namespace ZenleNo.Desktop.Servico;

///////////////////////////////////////
//Logger do Velopack, no arquivo     //
///////////////////////////////////////
public sealed class VelopackLogServico : IVelopackLogger
{
	public void Log(VelopackLogLevel logLevel, string? message, Exception? exception)
	{
		if (logLevel < VelopackLogLevel.Information)
			return;

		var texto = exception != null
			? $"{message}{Environment.NewLine}{exception}"
			: message ?? string.Empty;
		LogArquivo.Registrar(texto, $"Velopack/{logLevel}");
	}
}
