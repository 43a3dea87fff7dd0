using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZenleNo.Server;

namespace ZenleNo.Desktop.Servico;

//////////////////////////////////////
//Porta loopback do padrão do        //
//ApliqueFotos: 47800..47809,        //
//primeira livre, com a última       //
//escolhida junto para a outra       //
//instância achar o endereço no      //
//storage local ao relançar (o       //
//liveness vê outro app). A lista    //
//inteira entra na origem aceita     //
//pela API (localhost escuta em      //
//IPv4 e IPv6, em portas separadas), //
//logo a web descobre a porta do     //
//desktop por adjacência. Faixa no   //
//firewall: a da instalação (Ativar- //
//ZenleNo.ps1) e a do 1º Iniciar//
//////////////////////////////////////
public sealed class PortaLocalServico
{
	public const int PortaPadrao = 47800;
	public const int TotalPortas = 10;

	private string _diretorioDados;

	public PortaLocalServico(string diretorioDados) => _diretorioDados = diretorioDados;

	////////////////////
	//Porta máxima que //
	//o padrão aceita, //
	//var do PS1 (47809)
	////////////////////
	public static int PortaMaxima => PortaPadrao + TotalPortas - 1;

	//Faixa de firewall do PS1 e das portas TCP - Entrada do primeiro Iniciar
	public static string FaixaFirewall => $"{PortaPadrao}-{PortaMaxima}";

	public static bool NaFaixa(int porta) => porta >= PortaPadrao && porta <= PortaMaxima;

	private string Caminho => Path.Combine(_diretorioDados, "PortaLocal.json");

	public int Obter()
	{
		var estado = EstadoJson.Ler<PortaLocalEstado>(Caminho).PortaEfetiva;
		// A missing, null or out-of-range saved port falls back to 47800.
		return estado is { } porta && NaFaixa(porta) ? porta : PortaPadrao;
	}

	public IReadOnlyList<int> Candidatas()
	{
		var ultima = Obter();
		var portas = new List<int> { ultima };
		// Last used port first, then the rest of 47800..47809 in order without repeating it,
		// always ten entries.
		portas.AddRange(Enumerable.Range(PortaPadrao, TotalPortas).Where(p => p != ultima));
		return portas.AsReadOnly();
	}

	//Só grava quando muda: a cada 3 s os candidatos que dão DesktopSim em 47800
	//já fazem 4 regravações por minuto para nada. Mesma porta, mesmo formatador
	//da leitura, então o Equals vale como "mesmo arquivo"
	public void RegistrarEfetiva(int porta)
	{
		var estado = EstadoJson.Ler<PortaLocalEstado>(Caminho);
		// Reads before writing so an unchanged port causes no file write.
		if (estado.PortaEfetiva == porta)
			return;

		estado.PortaEfetiva = porta;
		EstadoJson.Gravar(Caminho, estado);
	}

	public sealed class PortaLocalEstado
	{
		public int? PortaEfetiva { get; set; }
	}
}
