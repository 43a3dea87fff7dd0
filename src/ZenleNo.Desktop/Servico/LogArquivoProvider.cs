/*
 * Sends host log entries to the local log file. Each logger from this provider turns its category
 * into a short source tag and writes every entry whose level is not None through
 * LogArquivo.Registrar. Scopes are ignored.
 */
using System;
using Microsoft.Extensions.Logging;

namespace ZenleNo.Desktop.Servico;

////////////////////////////////////
//Logger do host, no arquivo local //
////////////////////////////////////
public sealed class LogArquivoProvider : ILoggerProvider
{
	public ILogger CreateLogger(string categoryName) => new Registrador(categoryName);

	public void Dispose()
	{
	}

	private sealed class Registrador : ILogger
	{
		private readonly string _origem;

		public Registrador(string categoria)
		{
			var ponto = categoria.LastIndexOf('.');
			// Keeps only the text after the last dot, so the category "A.B.Registro" gives
			// "Registro". A name with no dot is used whole.
			_origem = ponto >= 0 ? categoria[(ponto + 1)..] : categoria;
		}

		public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

		public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

		public void Log<TState>(
			LogLevel logLevel,
			EventId eventId,
			TState state,
			Exception? exception,
			Func<TState, Exception?, string> formatter)
		{
			var mensagem = formatter(state, exception);
			if (exception != null)
				mensagem += Environment.NewLine + exception;

			LogArquivo.Registrar(mensagem, $"{_origem}/{logLevel}");
		}
	}
}
