"""Stand-in worker entry point: python -m valvafen_worker separate|validate-cifra|align."""
import argparse
import json
import sys

from . import WorkerError, audio, cifra


def emit(event, **fields):
    print(json.dumps({"event": event, **fields}), flush=True)


def main(argv=None):
    parser = argparse.ArgumentParser(prog="valvafen_worker")
    commands = parser.add_subparsers(dest="command", required=True)
    separate = commands.add_parser("separate")
    separate.add_argument("--input", required=True)
    separate.add_argument("--out", required=True)
    validate = commands.add_parser("validate-cifra")
    validate.add_argument("--cifra", required=True)
    align = commands.add_parser("align")
    align.add_argument("--vocals", required=True)
    align.add_argument("--cifra", required=True)
    args = parser.parse_args(argv)

    progress = lambda value: emit("progress", value=value)
    failure = {"separate": "SEPARATION_FAILED", "validate-cifra": "INVALID_CIFRA", "align": "ALIGNMENT_FAILED"}
    try:
        if args.command == "separate":
            result = audio.separate(args.input, args.out, progress)
        elif args.command == "validate-cifra":
            result = {"lyric_lines": cifra.validate(args.cifra)}
        else:
            result = cifra.align(args.vocals, args.cifra, progress)
    except WorkerError as error:
        emit("error", code=error.code, message=str(error))
        return 1
    except Exception as error:  # noqa: BLE001 - every failure becomes the command's error event
        print(repr(error), file=sys.stderr)
        emit("error", code=failure[args.command], message=str(error))
        return 1
    emit("done", **result)
    return 0


sys.exit(main())
