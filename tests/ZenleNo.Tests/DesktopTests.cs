using ZenleNo.Desktop.Servico;

namespace ZenleNo.Tests;

public class DesktopTests : IDisposable
{
    private readonly string _dados = Directory.CreateTempSubdirectory("zenleno-desktop-").FullName;

    public DesktopTests() => LogArquivo.Configurar(_dados);

    public void Dispose() => Directory.Delete(_dados, recursive: true);

    [Fact]
    public void Porta_salva_vem_primeiro_e_fora_da_faixa_volta_ao_padrao()
    {
        var portas = new PortaLocalServico(_dados);
        Assert.Equal(Enumerable.Range(47800, 10), portas.Candidatas());

        portas.RegistrarEfetiva(47803);
        Assert.Equal(47803, new PortaLocalServico(_dados).Obter());
        Assert.Equal([47803, 47800, 47801, 47802, 47804, 47805, 47806, 47807, 47808, 47809], portas.Candidatas());

        File.WriteAllText(Path.Combine(_dados, "PortaLocal.json"), "{\"PortaEfetiva\": 8080}");
        Assert.Equal(47800, portas.Obter());
    }

    [Fact]
    public void Faixa_de_portas_do_firewall()
    {
        Assert.True(FirewallServico.PortaCoberta(" 80, 443 ,47800-47809", 47805, programaEspecifico: false));
        Assert.True(FirewallServico.PortaCoberta("47800", 47800, programaEspecifico: false));
        Assert.False(FirewallServico.PortaCoberta("47809-47800", 47805, programaEspecifico: false));
        Assert.False(FirewallServico.PortaCoberta("+47800,47800-47805-47809", 47800, programaEspecifico: true));
        Assert.True(FirewallServico.PortaCoberta("*", 47800, programaEspecifico: true));
        Assert.False(FirewallServico.PortaCoberta("*", 47800, programaEspecifico: false));
        Assert.False(FirewallServico.PortaCoberta("", 47800, programaEspecifico: true));
        Assert.Equal("47800-47809", PortaLocalServico.FaixaFirewall);
    }
}
