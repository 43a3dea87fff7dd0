"""Chord sheet stand-in: a chord sheet is lines of chord symbols above lines of lyrics. Alignment
spreads the lyric lines and their words evenly over the vocals and puts each chord on the word
under it."""
import re
import wave

from . import WorkerError

CHORD = re.compile(r"^[A-G][#b]?(?:maj|min|dim|aug|sus|add|m|M|[0-9]|[+\-º°()#b])*(?:/[A-G][#b]?)?$")
WORD = re.compile(r"\S+")


def is_chord_line(line):
    tokens = [t for t in line.split() if t != "|"]
    return bool(tokens) and all(CHORD.match(t) for t in tokens)


def parse(path):
    """Lyric lines with the chord line just above each one, if any."""
    with open(path, encoding="utf-8") as f:
        lines = f.read().splitlines()
    parsed = []
    for i, line in enumerate(lines):
        text = line.strip()
        if not text or is_chord_line(line) or (text.startswith("[") and text.endswith("]")):
            continue
        above = lines[i - 1] if i > 0 and is_chord_line(lines[i - 1]) else ""
        parsed.append((line, above))
    return parsed


def validate(path):
    count = len(parse(path))
    if count == 0:
        raise WorkerError("INVALID_CIFRA", "No lyric lines found in cifra")
    return count


def tag(centis):
    return f"{centis // 6000:02d}:{centis // 100 % 60:02d}.{centis % 100:02d}"


def align(vocals_path, cifra_path, progress):
    try:
        with wave.open(vocals_path, "rb") as wav:
            duration = wav.getnframes() * 100 // wav.getframerate()  # centiseconds
    except (wave.Error, EOFError, OSError) as error:
        raise WorkerError("ALIGNMENT_FAILED", f"Could not read the vocals: {error}") from error
    lines = parse(cifra_path)
    if not lines:
        raise WorkerError("INVALID_CIFRA", "No lyric lines found in cifra")
    progress(10)
    lrc, chords = [], []
    slot = duration / len(lines)
    for index, (line, above) in enumerate(lines):
        words = list(WORD.finditer(line))
        start = round(index * slot)
        times = [start + round(j * slot / len(words)) for j in range(len(words))]
        lrc.append(f"[{tag(start)}]" + " ".join(f"<{tag(t)}>{w.group()}" for w, t in zip(words, times)))
        for chord in WORD.finditer(above):
            under = max((j for j, w in enumerate(words) if w.start() <= chord.start()), default=0)
            chords.append({"timestamp_ms": times[under] * 10, "symbol": chord.group()})
        progress(10 + 90 * (index + 1) // len(lines))
    return {"lrc": "\n".join(lrc) + "\n", "chords": chords}
