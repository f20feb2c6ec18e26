"""faster-whisper worker for FasterWhisperService.

Reads one JSON command per line on stdin (ping, init, transcribe, quit) and writes exactly one
JSON reply per line on stdout, shaped like WhisperResult. The first line is {"ready": ...}.
"""
import json
import sys

_out = sys.stdout
# Anything a library prints goes to stderr, so stdout carries only protocol lines.
sys.stdout = sys.stderr


def reply(obj):
    _out.write(json.dumps(obj, ensure_ascii=False) + "\n")
    _out.flush()


try:
    from faster_whisper import WhisperModel
except Exception as exc:  # noqa: BLE001 - any import failure means the worker cannot run
    reply({"ready": False, "error": f"无法导入 faster_whisper: {exc}"})
    sys.exit(1)

state = {"model": None, "device": None, "compute_type": None}


def handle(cmd):
    name = cmd.get("cmd")
    base = {"id": cmd.get("id"), "ok": True, "device": state["device"], "compute_type": state["compute_type"]}
    if name in ("ping", "quit"):
        return base
    if name == "init":
        device = cmd.get("device") or "auto"
        compute_type = cmd.get("compute_type") or "auto"
        state["model"] = WhisperModel(cmd.get("model") or "small", device=device, compute_type=compute_type)
        state.update(device=device, compute_type=compute_type)
        return dict(base, device=device, compute_type=compute_type)
    if name == "transcribe":
        if state["model"] is None:
            raise RuntimeError("模型尚未初始化")
        language = cmd.get("language")
        segments, info = state["model"].transcribe(
            cmd["file"],
            language=None if language in (None, "", "auto") else language,
            initial_prompt=cmd.get("initial_prompt"),
            vad_filter=bool(cmd.get("vad_filter", False)),
            beam_size=int(cmd.get("beam_size", 5)),
        )
        segs = [{"start": s.start, "end": s.end, "text": s.text.strip()} for s in segments]
        return dict(base, language=info.language, language_probability=info.language_probability,
                    duration=info.duration, text=" ".join(s["text"] for s in segs).strip(), segments=segs)
    raise ValueError(f"未知命令: {name}")


def main():
    reply({"ready": True})
    for line in sys.stdin:
        if not line.strip():
            continue
        cmd = {}
        try:
            cmd = json.loads(line)
            reply(handle(cmd))
        except Exception as exc:  # noqa: BLE001 - every failure becomes an error reply
            reply({"id": cmd.get("id") if isinstance(cmd, dict) else None, "ok": False, "error": str(exc)})
        if cmd.get("cmd") == "quit":
            break


if __name__ == "__main__":
    main()
