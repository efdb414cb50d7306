"""Stand-in for the conversion engine that MainForm runs; ffmpeg and Python's standard library only.

The voice model is the part that stays a stand-in: a converted clip is the clip's audio, cleaned
(ffmpeg's afftdn denoiser) when the job says clean, as mono 16-bit WAV at the quality's rate.
Lines that start with @ carry one JSON object of progress for the window; the rest is log.
"""
import hashlib, json, os, shutil, subprocess, sys, uuid, wave

HOME = os.environ.get("FVC_HOME") or os.path.join(os.path.expanduser("~"), ".local", "share", "FreeVoiceConvert")
PROFILES = os.path.join(HOME, "profiles")
CACHE = os.path.join(HOME, "cache")
RATES = {"speech": 22050, "studio": 44100}


def say(**kv):
    print("@" + json.dumps(kv), flush=True)


def fail(msg):
    say(error=msg)
    sys.exit(1)


def probe(path):
    """The clip's duration in seconds and, where it has a video stream, its frame rate."""
    r = subprocess.run(["ffprobe", "-v", "error", "-show_entries", "format=duration:stream=codec_type,avg_frame_rate",
                        "-of", "json", path], capture_output=True, text=True)
    info = json.loads(r.stdout or "{}")
    if r.returncode != 0 or "duration" not in info.get("format", {}):
        fail("cannot read %s: %s" % (path, r.stderr.strip() or "no duration"))
    fps = None
    for s in info.get("streams", []):
        num, _, den = s.get("avg_frame_rate", "0/0").partition("/")
        if s.get("codec_type") == "video" and float(den or 0) > 0 and float(num) > 0:
            fps = float(num) / float(den)
    return float(info["format"]["duration"]), fps


def check():
    missing = [t for t in ("ffmpeg", "ffprobe") if shutil.which(t) is None
               or subprocess.run([t, "-version"], capture_output=True).returncode != 0]
    print("missing: " + ", ".join(missing) if missing else "the engine's parts are there")
    return 1 if missing else 0


def profiles():
    found = []
    for pid in sorted(os.listdir(PROFILES)) if os.path.isdir(PROFILES) else []:
        try:
            with open(os.path.join(PROFILES, pid, "profile.json"), encoding="utf-8") as f:
                p = json.load(f)
        except (OSError, ValueError):
            continue
        found.append(dict(id=p["id"], name=p["name"], source=p["source"], dir=os.path.join(PROFILES, pid)))
    print(json.dumps(found))
    return 0


def profile(source, name):
    pid = uuid.uuid4().hex[:12]
    folder = os.path.join(PROFILES, pid)
    os.makedirs(folder)
    r = subprocess.run(["ffmpeg", "-v", "error", "-nostdin", "-y", "-i", source, "-vn", os.path.join(folder, "voice.wav")],
                       capture_output=True, text=True)
    if r.returncode != 0:
        shutil.rmtree(folder, ignore_errors=True)
        fail("cannot read the recording %s: %s" % (source, r.stderr.strip()))
    with open(os.path.join(folder, "profile.json"), "w", encoding="utf-8") as f:
        json.dump(dict(id=pid, name=name, source=source), f)
    say(msg="voice profile saved: " + name)
    return 0


def convert(clip, duration, job, dest, done, total):
    """Converts one clip to dest through a temporary file, reporting ffmpeg's progress."""
    part = dest + ".part"
    cmd = ["ffmpeg", "-v", "error", "-nostdin", "-y", "-i", clip, "-vn"]
    cmd += ["-af", "afftdn"] if job["clean"] else []
    cmd += ["-ac", "1", "-ar", str(RATES[job["quality"]]), "-c:a", "pcm_s16le", "-f", "wav", "-progress", "pipe:1", part]
    p = subprocess.Popen(cmd, stdout=subprocess.PIPE, stderr=subprocess.PIPE, text=True)
    for line in p.stdout:
        key, _, value = line.strip().partition("=")
        if key == "out_time_us" and value.isdigit():
            now = done + min(duration, int(value) / 1e6)
            say(clip=clip, done_s=now, pct=100 * now / total)
    err = p.stderr.read()
    if p.wait() != 0:
        fail("cannot convert %s: %s" % (clip, err.strip()))
    os.replace(part, dest)


def run(job_path):
    with open(job_path, encoding="utf-8") as f:
        job = json.load(f)
    if not os.path.isdir(job["profile"]):
        fail("the voice profile is missing: " + job["profile"])
    clips = job["clips"]
    probes = [probe(c) for c in clips]
    total = sum(d for d, _ in probes)
    rates = [r for _, r in probes if r]
    say(total_s=total, **(dict(fps=rates[0]) if rates else {}))
    os.makedirs(CACHE, exist_ok=True)
    done, converted = 0.0, []
    for n, (clip, (duration, _)) in enumerate(zip(clips, probes), 1):
        st = os.stat(clip)
        key = [os.path.abspath(clip), st.st_size, st.st_mtime] + [job[k] for k in ("profile", "voice", "quality", "clean", "steps")]
        dest = os.path.join(CACHE, hashlib.sha256(json.dumps(key).encode()).hexdigest() + ".wav")
        converted.append(dest)
        if os.path.exists(dest):
            done += duration
            say(msg="clip %d of %d was converted before" % (n, len(clips)), clip=clip, cached=True, done_s=done, pct=100 * done / total)
            continue
        say(msg="converting clip %d of %d: %s" % (n, len(clips), os.path.basename(clip)))
        convert(clip, duration, job, dest, done, total)
        done += duration
        say(clip=clip, done_s=done, pct=100 * done / total)
    outputs = []
    if job["export"] in ("individual", "both"):
        for clip, dest in zip(clips, converted):
            outputs.append(os.path.splitext(clip)[0] + ".converted.wav")
            shutil.copyfile(dest, outputs[-1])
    if job["export"] in ("stitched", "both"):
        outputs.append(os.path.splitext(clips[0])[0] + ".stitched.wav")
        with wave.open(outputs[-1], "wb") as out:
            for n, dest in enumerate(converted):
                with wave.open(dest, "rb") as w:
                    if n == 0:
                        out.setparams(w.getparams())
                    out.writeframes(w.readframes(w.getnframes()))
    say(msg="done", pct=100, outputs=outputs)
    return 0


if __name__ == "__main__":
    commands = dict(check=check, profiles=profiles, profile=profile, run=run)
    if len(sys.argv) < 2 or sys.argv[1] not in commands:
        print("usage: fvc.py check | profiles | profile <recording> <name> | run <job.json>")
        sys.exit(2)
    sys.exit(commands[sys.argv[1]](*sys.argv[2:]))
