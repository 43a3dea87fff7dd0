using System;
using System.Diagnostics;

namespace ZenleNo.Desktop.Servico;

////////////////////////////////
//Abrir o app web no navegador //
//padrão do usuário            //
////////////////////////////////
public static class NavegadorServico
{
	public static void Abrir(string url)
	{
		try
		{
			//UseShellExecute delega ao handler de URI http do Windows: é o
			//navegador padrão, mesmo que ele mude depois.
			var startInfo = new ProcessStartInfo(url) { UseShellExecute = true };
			// The returned process may be null when the shell hands the URL to an already running
			// browser.
			Process.Start(startInfo)?.Dispose();
			LogArquivo.Registrar($"Navegador aberto em {url}.", "Navegador");
		}
		catch (Exception ex)
		{
			LogArquivo.Registrar(ex, "Navegador");
		}
	}
}
