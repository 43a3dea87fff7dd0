using System;
using System.IO;
using System.Text;
using System.Threading;
using ZenleNo.Server;

namespace ZenleNo.Desktop.Servico;

///////////////////////////////////////
//Instância única por mutex nomeado, //
//Local\ do escopo da sessão, no     //
//formato do Streaming: a segunda    //
//chamada devolve false              //
///////////////////////////////////////
public sealed class InstanciaUnicaServico : IDisposable
{
	internal static string NomeMutex = @"Local\ZenleNo.InstanciaUnica";

	//Ao iniciar com o Windows a antiga pode ainda estar no contra-relógio do
	//Fechar; esperar evita perder o disparo e evita dois EXEs sobre o mesmo
	//data em LocalAppData durante o SQLite e o motor.
	internal static TimeSpan PrazoEspera = TimeSpan.FromSeconds(15);

	private Mutex? _mutex;

	public bool Adquirir(bool esperar)
	{
		// Each call makes a new handle; on failure it is disposed so no handle leaks.
		var mutex = new Mutex(initiallyOwned: false, NomeMutex);
		try
		{
			// Without waiting the check is immediate; with waiting it blocks up to PrazoEspera (15
			// s) before giving up.
			if (!mutex.WaitOne(esperar ? PrazoEspera : TimeSpan.Zero))
			{
				mutex.Dispose();
				return false;
			}
		}
		catch (AbandonedMutexException)
		{
			//A instância anterior morreu segurando o mutex: ela é quem tinha a
			//porta e o data, então estar órfão é exatamente o cenário de subir.
			LogArquivo.Registrar(
				"A instância anterior encerrou sem liberar o mutex; assumindo.",
				"InstanciaUnica");
		}

		// Reached both on a normal acquire and after an abandoned mutex, which still grants
		// ownership.
		_mutex = mutex;
		return true;
	}

	public void Dispose()
	{
		if (_mutex == null)
			return;

		try
		{
			// Must run on the thread that acquired; otherwise ApplicationException is thrown and
			// only the handle is closed.
			_mutex.ReleaseMutex();
		}
		catch (ApplicationException)
		{
			//Sem posse a liberar.
		}
		_mutex.Dispose();
		_mutex = null;
	}
}

///////////////////////////////////////
//Logs em arquivo, 14 dias,          //
//no padrão do BuscadorDeLeads e do  //
//Streaming                          //
///////////////////////////////////////
public static class LogArquivo
{
	private static readonly object Trava = new();
	private static readonly TimeSpan Retencao = TimeSpan.FromDays(14);
	private static string _diretorio = Path.Combine(ServerOptions.DefaultDataDirectory, "logs");

	public static string Diretorio => _diretorio;

	public static void Configurar(string diretorioDados)
	{
		_diretorio = Path.Combine(diretorioDados, "logs");
		try
		{
			// Only cleans an existing folder; Gravar creates it on first write.
			if (!Directory.Exists(_diretorio))
				return;

			// Retention uses the file's last write time, so a file written 14 days ago or earlier
			// is deleted at startup.
			var limite = DateTime.Now - Retencao;
			foreach (var arquivo in new DirectoryInfo(_diretorio).GetFiles("zenleno-*.log"))
			{
				if (arquivo.LastWriteTime < limite)
					arquivo.Delete();
			}
		}
		catch
		{
			//Retenção é limpeza, e não existe onde reportar uma falha dela.
		}
	}

	public static void Registrar(string mensagem, string origem) =>
		Gravar(Formatar(mensagem, origem));

	public static void Registrar(Exception ex, string origem) =>
		Gravar(Formatar(ex?.ToString() ?? "Exceção não informada.", origem));

	internal static string Formatar(string detalhe, string origem) =>
		$"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{origem}] {detalhe}{Environment.NewLine}";

	private static void Gravar(string conteudo)
	{
		try
		{
			// The lock serialises appends within this process so lines from different threads do
			// not interleave.
			lock (Trava)
			{
				Directory.CreateDirectory(_diretorio);
				File.AppendAllText(
					Path.Combine(_diretorio, $"zenleno-{DateTime.Now:yyyy-MM-dd}.log"),
					conteudo,
					Encoding.UTF8);
			}
		}
		catch
		{
			//Nunca derruba a operação por causa do log.
		}
	}
}
