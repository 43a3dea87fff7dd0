using System.Globalization;
using System.Text.RegularExpressions;
using ZenleNo.Server.Api;

namespace ZenleNo.Server.App;

/// <summary>Uma palavra da letra com o instante em que começa e, opcionalmente, o acorde que cai nela.</summary>
public sealed record LyricsWord(int StartMs, string Text, string? Chord);

/// <summary>Uma linha da letra: o <c>StartMs</c> da linha vem do primeiro <c>[mm:ss.xx]</c>, e cada palavra carrega o próprio instante vindo das marcas <c>&lt;mm:ss.xx&gt;</c> no meio do texto.</summary>
public sealed record LyricsLine(int StartMs, IReadOnlyList<LyricsWord> Words)
{
    public string Text => string.Concat(Words.Select(w => w.Text)).Trim();
}

/// <summary>Prepara a letra sincronizada em linhas e palavras, com os acordes encaixados nas palavras. O parse aceita o <c>.lrc</c> com marcas por palavra e uma letra com um instante só por linha. Acorde nunca é sintetizado: só sai das entradas de cifra recebidas.</summary>
public static partial class LyricsPreview
{
    [GeneratedRegex(@"^\s*\[(\d+):(\d{1,2}(?:[.:]\d{1,3})?)\]")]
    private static partial Regex LineTag();

    [GeneratedRegex(@"<(\d+):(\d{1,2}(?:[.:]\d{1,3})?)>")]
    private static partial Regex WordTag();

    /// <summary>Letra em linhas e palavras, com cada acorde encaixado na última palavra que começa até o instante dele. Acordes na mesma palavra são juntados com espaço. Uma palavra que não tem acorde simplesmente não recebe <c>Chord</c>.</summary>
    public static List<LyricsLine> Build(string lrc, IReadOnlyList<ChordEntry>? chords)
    {
        var lines = Parse(lrc);
        if (lines.Count == 0 || chords is null || chords.Count == 0) return lines;

        // These lists run parallel to lines and words and collect the symbols before the records
        // are rebuilt.
        var placed = lines.Select(l => l.Words.Select(_ => new List<string>()).ToList()).ToList();

        // Sorting by time makes symbols that share a word join in chronological order.
        foreach (var chord in chords.OrderBy(c => c.TimestampMs))
        {
            // A chord that comes before every line start goes to line 0, because FindLastIndex
            // returns -1 there.
            var li = Math.Max(0, lines.FindLastIndex(l => l.StartMs <= chord.TimestampMs));
            var words = lines[li].Words;
            var wi = 0;
            // This takes the last word whose start is not after the chord. If every word starts
            // later, the chord stays on word 0.
            for (int i = 0; i < words.Count; i++) if (words[i].StartMs <= chord.TimestampMs) wi = i;
            placed[li][wi].Add(chord.Symbol);
        }

        return lines.Select((line, li) => line with
        {
            Words = line.Words.Select((w, wi) => placed[li][wi].Count == 0
                ? w
                : w with { Chord = string.Join(' ', placed[li][wi]) }).ToList(),
        }).ToList();
    }

    /// <summary>Lê o texto sincronizado como estrutura (linhas, depois palavras, cada uma com o próprio instante). Texto antes da primeira marca de palavra fica com o instante <c>[mm:ss.xx]</c> da linha inteira.</summary>
    public static List<LyricsLine> Parse(string lrc)
    {
        var lines = new List<LyricsLine>();
        if (string.IsNullOrWhiteSpace(lrc)) return lines;

        foreach (var raw in lrc.Split('\n'))
        {
            var lm = LineTag().Match(raw);
            if (!lm.Success) continue;

            int lineMs = ToMs(lm.Groups[1].Value, lm.Groups[2].Value);
            // TrimEnd removes the '\r' left by CRLF files, since the split is only on '\n'.
            var body = raw[lm.Length..].TrimEnd('\r');

            var words = new List<LyricsWord>();
            int cursor = 0;
            int wordMs = lineMs;

            foreach (Match wm in WordTag().Matches(body))
            {
                // Text before the first word tag keeps the line's time. Each later chunk takes the
                // time of the tag just before it.
                if (wm.Index > cursor) words.Add(new LyricsWord(wordMs, body[cursor..wm.Index], null));
                wordMs = ToMs(wm.Groups[1].Value, wm.Groups[2].Value);
                cursor = wm.Index + wm.Length;
            }

            if (cursor < body.Length) words.Add(new LyricsWord(wordMs, body[cursor..], null));

            // Whitespace-only words are kept so that LyricsLine.Text still has its spaces. A line
            // made only of whitespace is dropped.
            words.RemoveAll(w => w.Text.Length == 0);
            if (words.Count == 0) continue;
            if (!words.Any(w => w.Text.Trim().Length > 0)) continue;

            lines.Add(new LyricsLine(lineMs, words));
        }

        // Lines can come out of order in the file. OrderBy is stable, so lines with equal times
        // keep file order.
        return lines.OrderBy(l => l.StartMs).ToList();
    }

    /// <summary>
    /// Seconds are truncated, not rounded. Example: 83500 gives "1:23".
    /// </summary>
    public static string FormatTime(int ms) => $"{ms / 60000}:{ms / 1000 % 60:00}";

    /// <summary>
    /// Either '.' or ':' can separate the fraction. Example: "01" and "23.45" give 60000 + 23450 =
    /// 83450.
    /// </summary>
    private static int ToMs(string minutes, string seconds) =>
        (int)Math.Round(int.Parse(minutes, CultureInfo.InvariantCulture) * 60000 + double.Parse(seconds.Replace(':', '.'), CultureInfo.InvariantCulture) * 1000);
}
