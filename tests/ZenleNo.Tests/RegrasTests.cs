/*
 * Unit tests for two helpers that need no server: LyricsPreview, which turns timed lyric text and
 * chord times into lines of words with chords, and LanAddressService.Filter, which picks the
 * adapter addresses to offer.
 */
using System.Net;
using System.Net.NetworkInformation;
using ZenleNo.Server.Api;
using ZenleNo.Server.App;
using ZenleNo.Server.Network;

namespace ZenleNo.Tests;

public class RegrasTests
{
    [Fact]
    public void LyricsPreview_places_each_chord_on_the_last_word_started_before_it()
    {
        // Lines carry a line time in square brackets and a time for each word in angle brackets.
        var lrc = "[00:05.00]<00:05.00>Eu <00:05.50>canto\r\n[00:01.00]<00:01.00>Quando <00:01.50>a <00:02.00>noite\nsem marca\n[00:09.00]   \n";
        var chords = new[]
        {
            new ChordEntry(5600, "D"), new ChordEntry(0, "G"), new ChordEntry(1600, "Em"), new ChordEntry(1700, "C"),
        };

        var lines = LyricsPreview.Build(lrc, chords);

        // Out-of-order lines are sorted, CRLF is trimmed, untagged and blank lines are dropped.
        Assert.Equal(["Quando a noite", "Eu canto"], lines.Select(l => l.Text));
        Assert.Equal([1000, 5000], lines.Select(l => l.StartMs));
        // A chord before every line lands on line 0, word 0; two chords on one word are joined in time order.
        Assert.Equal(["G", "Em C", null], lines[0].Words.Select(w => w.Chord));
        // D at 5600 falls after "canto", which starts at 5500.
        Assert.Equal([null, "D"], lines[1].Words.Select(w => w.Chord));
        // 83,999 ms truncates to 83 seconds, shown as 1:23.
        Assert.Equal("1:23", LyricsPreview.FormatTime(83_999));
    }

    [Fact]
    public void LanAddressService_keeps_real_lan_adapters_gateway_first()
    {
        IPAddress Ip(string s) => IPAddress.Parse(s);
        var adapters = new[]
        {
            new AdapterInfo("Ethernet", "Realtek", NetworkInterfaceType.Ethernet, OperationalStatus.Up, [Ip("10.1.0.5")], []),
            new AdapterInfo("vEthernet (WSL)", "Hyper-V", NetworkInterfaceType.Ethernet, OperationalStatus.Up, [Ip("172.20.0.1")], [Ip("172.20.0.254")]),
            new AdapterInfo("Wi-Fi", "Intel", NetworkInterfaceType.Wireless80211, OperationalStatus.Up,
                [Ip("169.254.3.4"), Ip("fe80::1"), Ip("192.168.0.7")], [Ip("192.168.0.1")]),
            new AdapterInfo("Desligada", "Intel", NetworkInterfaceType.Ethernet, OperationalStatus.Down, [Ip("192.168.5.2")], [Ip("192.168.5.1")]),
            new AdapterInfo("lo", "Loopback", NetworkInterfaceType.Loopback, OperationalStatus.Up, [Ip("127.0.0.1")], []),
            new AdapterInfo("Sem rota", "Intel", NetworkInterfaceType.Ethernet, OperationalStatus.Up, [Ip("10.9.0.2")], [Ip("0.0.0.0")]),
        };

        var result = LanAddressService.Filter(adapters);

        Assert.Equal(["192.168.0.7", "10.1.0.5"], result.Select(a => a.Address.ToString()));
        // The address with a gateway sorts ahead of the one without.
        Assert.True(result[0].HasGateway);
        Assert.False(result[1].HasGateway);
    }
}
