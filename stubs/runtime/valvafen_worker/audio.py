"""Separation stand-in: splits the input WAV into the six stems by one-pole filters and estimates
the key from the pitch-class energy of the audio."""
import array
import math
import os
import wave

from . import WorkerError

STEMS = ["vocals", "drums", "bass", "guitar", "piano", "other"]
KEY_NAMES = ["C", "C#", "D", "D#", "E", "F", "F#", "G", "G#", "A", "A#", "B"]
# Krumhansl–Kessler key profiles, tonic first.
MAJOR = [6.35, 2.23, 3.48, 2.33, 4.38, 4.09, 2.52, 5.19, 2.39, 3.66, 2.29, 2.88]
MINOR = [6.33, 2.68, 3.52, 5.38, 2.60, 3.53, 2.54, 4.75, 3.98, 2.69, 3.34, 3.17]
SILENCE_RMS = 1e-3  # below about -60 dBFS a stem counts as empty


def read_wav(path):
    try:
        with wave.open(path, "rb") as wav:
            if wav.getsampwidth() != 2:
                raise WorkerError("SEPARATION_FAILED", "Only 16-bit PCM WAV is supported")
            rate, channels = wav.getframerate(), wav.getnchannels()
            samples = array.array("h", wav.readframes(wav.getnframes()))
    except (wave.Error, EOFError, OSError) as error:
        raise WorkerError("SEPARATION_FAILED", f"Could not read {path}: {error}") from error
    return rate, [[s / 32768.0 for s in samples[c::channels]] for c in range(channels)]


def write_wav(path, rate, channels):
    frames = array.array("h", bytes(2 * len(channels[0]) * len(channels)))
    for c, data in enumerate(channels):
        frames[c::len(channels)] = array.array("h", (max(-32768, min(32767, round(s * 32767))) for s in data))
    with wave.open(path, "wb") as wav:
        wav.setnchannels(len(channels))
        wav.setsampwidth(2)
        wav.setframerate(rate)
        wav.writeframes(frames.tobytes())


def low_pass(data, cutoff, rate):
    a = 1 - math.exp(-2 * math.pi * cutoff / rate)
    out, y = [], 0.0
    for x in data:
        y += a * (x - y)
        out.append(y)
    return out


def split(channels, rate):
    """Bands by cumulative low-passes; the 300–3400 Hz band's centre is the vocals, its sides the
    guitar. The six stems add up to the input."""
    stems = {name: [] for name in STEMS}
    lows = [[low_pass(ch, f, rate) for f in (150, 300, 3400, 5000)] for ch in channels]
    for ch, (l150, l300, l3400, l5000) in zip(channels, lows):
        stems["bass"].append(l150)
        stems["piano"].append([b - a for a, b in zip(l150, l300)])
        stems["other"].append([b - a for a, b in zip(l3400, l5000)])
        stems["drums"].append([x - a for x, a in zip(ch, l5000)])
    bands = [[b - a for a, b in zip(l300, l3400)] for _, l300, l3400, _ in lows]
    centre = [sum(values) / len(bands) for values in zip(*bands)]
    stems["vocals"] = [centre for _ in bands]
    stems["guitar"] = [[b - c for b, c in zip(band, centre)] for band in bands]
    return stems


def rms(channels):
    total = sum(s * s for ch in channels for s in ch)
    count = sum(len(ch) for ch in channels)
    return math.sqrt(total / count) if count else 0.0


def estimate_key(channels, rate):
    mono = [sum(values) / len(channels) for values in zip(*channels)]
    size = 4096
    chroma = [0.0] * 12
    starts = range(0, max(1, len(mono) - size), max(size, (len(mono) - size) // 8 or 1))
    for start in list(starts)[:8]:
        frame = mono[start:start + size]
        for midi in range(36, 84):
            freq = 440.0 * 2 ** ((midi - 69) / 12)
            if freq >= rate / 2:
                break
            coeff = 2 * math.cos(2 * math.pi * freq / rate)
            s1 = s2 = 0.0
            for x in frame:  # Goertzel
                s1, s2 = x + coeff * s1 - s2, s1
            chroma[midi % 12] += s1 * s1 + s2 * s2 - coeff * s1 * s2
    if not any(chroma):
        return None
    best = max(((correlation(chroma, profile, tonic), tonic, suffix)
                for profile, suffix in ((MAJOR, ""), (MINOR, "m")) for tonic in range(12)))
    return KEY_NAMES[best[1]] + best[2]


def correlation(chroma, profile, tonic):
    rotated = [profile[(pc - tonic) % 12] for pc in range(12)]
    mc, mp = sum(chroma) / 12, sum(rotated) / 12
    num = sum((c - mc) * (p - mp) for c, p in zip(chroma, rotated))
    den = math.sqrt(sum((c - mc) ** 2 for c in chroma) * sum((p - mp) ** 2 for p in rotated))
    return num / den if den else 0.0


def separate(input_path, out_dir, progress):
    progress(5)
    rate, channels = read_wav(input_path)
    if not channels or not channels[0]:
        raise WorkerError("SEPARATION_FAILED", "The input audio is empty")
    progress(20)
    stems = split(channels, rate)
    progress(70)
    os.makedirs(out_dir, exist_ok=True)
    empty = []
    for name in STEMS:
        write_wav(os.path.join(out_dir, name + ".wav"), rate, stems[name])
        if rms(stems[name]) < SILENCE_RMS:
            empty.append(name)
    progress(90)
    return {"stems": STEMS, "empty_stems": empty, "key": estimate_key(channels, rate)}
