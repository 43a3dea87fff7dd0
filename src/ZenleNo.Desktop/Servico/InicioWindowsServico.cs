using System;
using Microsoft.Win32;

namespace ZenleNo.Desktop.Servico;

//////////////////////////////////
//Inicialização com o Windows   //
//(Run da HKCU, por utilizador: //
// sem assistente de instalação,//
// sem elevação, desliga num    //
// clique sem resquício)        //
//////////////////////////////////
public static class InicioWindowsServico
{
	public const string ArgumentoSegundoPlano = "--segundo-plano";

	private const string ChaveRun = @"Software\Microsoft\Windows\CurrentVersion\Run";
	private const string NomeValor = "VALVAFEN Decompose";

	public static bool Ativo
	{
		get
		{
			// Only a string value counts as enabled; a value of another registry type reads as
			// off.
			using var chave = Registry.CurrentUser.OpenSubKey(ChaveRun);
			return chave?.GetValue(NomeValor) is string;
		}
	}

	/////////////
	//Definir  //
	/////////////
	public static void Definir(bool ativo)
	{
		// CreateSubKey also opens the key when it exists; deleting a missing value is not an
		// error.
		using var chave = Registry.CurrentUser.CreateSubKey(ChaveRun);
		if (ativo)
			chave.SetValue(NomeValor, Comando());
		else
			chave.DeleteValue(NomeValor, throwOnMissingValue: false);

		LogArquivo.Registrar(
			ativo
				? $"Inicialização com o Windows ligada ({Comando()})."
				: "Inicialização com o Windows desligada.",
			"InicioWindows");
	}

	//////////////////
	//Reconciliar   //
	//A entrada do  //
	//Run fica fixa //
	//no EXE antigo //
	//depois da     //
	//atualização   //
	//////////////////
	public static void Reconciliar()
	{
		try
		{
			using var chave = Registry.CurrentUser.OpenSubKey(ChaveRun, writable: true);
			// Rewrites only an existing entry that differs from the current process path, so a
			// user who turned startup off is never re-enabled.
			if (chave?.GetValue(NomeValor) is string existente && existente != Comando())
				chave.SetValue(NomeValor, Comando());
		}
		catch (Exception ex)
		{
			LogArquivo.Registrar(ex, "InicioWindows");
		}
	}

	/////////////
	//Remover  //
	/////////////
	//No desinstalar do Velopack: sem o EXE, a entrada vira um atalho morto.
	public static void Remover()
	{
		try
		{
			using var chave = Registry.CurrentUser.OpenSubKey(ChaveRun, writable: true);
			chave?.DeleteValue(NomeValor, throwOnMissingValue: false);
		}
		catch
		{
			//Não há quem ouvir um erro de desinstalação.
		}
	}

	/// <summary>
	/// Quotes the path so a folder with spaces still parses as one executable, followed by the
	/// background flag.
	/// </summary>
	private static string Comando() =>
		$"\"{Environment.ProcessPath}\" {ArgumentoSegundoPlano}";
}
