"""Stand-in for the faster-whisper package, whose model weights cannot be fetched here.

Only what tools/whisper_worker.py calls: WhisperModel(...).transcribe(...) -> (segments, info).
Recognition is real but English only: the audio goes to Debian's pocketsphinx with its en-us model.
"""
import audioop
import os
import wave
from collections import namedtuple

from pocketsphinx import Decoder, get_model_path

Segment = namedtuple("Segment", "id start end text")
TranscriptionInfo = namedtuple("TranscriptionInfo", "language language_probability duration")

_RATE = 16000
_FRAMES_PER_SECOND = 100


class WhisperModel:
    def __init__(self, model_size_or_path, device="auto", compute_type="default", **kwargs):
        self.model_size_or_path = model_size_or_path
        self.device = device
        self.compute_type = compute_type
        model = get_model_path()
        config = Decoder.default_config()
        config.set_string("-hmm", os.path.join(model, "en-us"))
        config.set_string("-lm", os.path.join(model, "en-us.lm.bin"))
        config.set_string("-dict", os.path.join(model, "cmudict-en-us.dict"))
        config.set_string("-logfn", os.devnull)
        self._decoder = Decoder(config)

    def transcribe(self, audio, language=None, initial_prompt=None, vad_filter=False, beam_size=5, **kwargs):
        with wave.open(audio, "rb") as w:
            raw = w.readframes(w.getnframes())
            width, channels, rate = w.getsampwidth(), w.getnchannels(), w.getframerate()
        if channels > 1:
            raw = audioop.tomono(raw, width, 0.5, 0.5) if channels == 2 else raw[:: channels]
        if width == 1:
            raw = audioop.bias(raw, 1, -128)
        if width != 2:
            raw = audioop.lin2lin(raw, width, 2)
        if rate != _RATE:
            raw, _ = audioop.ratecv(raw, 2, 1, rate, _RATE, None)

        self._decoder.start_utt()
        self._decoder.process_raw(raw, False, True)
        self._decoder.end_utt()

        segments, words, start = [], [], 0
        for seg in self._decoder.seg():
            word = seg.word.split("(")[0]
            if word.startswith("<") or word.startswith("["):
                if words:
                    segments.append(Segment(len(segments), start / _FRAMES_PER_SECOND, seg.start_frame / _FRAMES_PER_SECOND, " ".join(words)))
                    words = []
                continue
            if not words:
                start = seg.start_frame
            words.append(word)
        duration = len(raw) / 2 / _RATE
        if words:
            segments.append(Segment(len(segments), start / _FRAMES_PER_SECOND, duration, " ".join(words)))
        return iter(segments), TranscriptionInfo("en", 1.0, duration)
