import hashlib, json, os, signal, subprocess, sys, tempfile, time, unittest

LAUNCHER = os.path.realpath(os.path.join(os.path.dirname(__file__), "..", "build", "NativeWatchBootstrap"))
SETTINGS = LAUNCHER + ".json"
FAILURE = "Owned native launcher integrity/configuration failure.\n"


def digest(path):
    with open(path, "rb") as f:
        return hashlib.sha256(f.read()).hexdigest()


def running(pid):
    try:
        with open("/proc/%d/stat" % pid) as f:
            return f.read().rsplit(")", 1)[1].split()[0] not in "ZX"
    except FileNotFoundError:
        return False


class LauncherTest(unittest.TestCase):
    def setUp(self):
        self.folder = tempfile.TemporaryDirectory()
        self.addCleanup(self.folder.cleanup)
        self.original = os.path.join(self.folder.name, "original")
        with open(self.original, "w") as f:
            f.write("original\n")

    def configure(self, script_text, **changes):
        script = os.path.join(self.folder.name, "script.py")
        with open(script, "w") as f:
            f.write(script_text)
        settings = {}
        for field, path in (("original", self.original), ("python", os.path.realpath(sys.executable)), ("script", script)):
            settings[field], settings[field + "_sha256"] = path, digest(path)
        settings.update(changes)
        with open(SETTINGS, "w") as f:
            json.dump({k: v for k, v in settings.items() if v is not None}, f)

    def test_launch_relays_arguments_streams_and_exit_code(self):
        script = ("import json, sys\nprint(json.dumps(sys.argv[1:]))\nsys.stdout.write(sys.stdin.read())\n"
                  "sys.stderr.write('to stderr\\n')\nsys.exit(3)\n")
        self.configure(script, script_sha256=hashlib.sha256(script.encode()).hexdigest().upper())
        args = ["with space", 'with "quote"', "ends\\", ""]
        run = subprocess.run([LAUNCHER] + args, input=b"from stdin\n", capture_output=True, timeout=60)
        first, rest = run.stdout.decode().split("\n", 1)
        self.assertEqual(json.loads(first), [SETTINGS] + args)
        self.assertEqual(rest, "from stdin\n")
        self.assertEqual(run.stderr, b"to stderr\n")
        self.assertEqual(run.returncode, 3)
        self.configure("import sys\ntry:\n    while True: print('line')\nexcept BrokenPipeError:\n    sys.exit(4)\n")
        launcher = subprocess.Popen([LAUNCHER], stdin=subprocess.DEVNULL, stdout=subprocess.PIPE, stderr=subprocess.DEVNULL)
        launcher.stdout.readline()
        launcher.stdout.close()
        self.assertEqual(launcher.wait(timeout=60), 4)

    def test_refusals_end_in_78_before_the_script_runs(self):
        marker = os.path.join(self.folder.name, "ran")
        script = "open(%r, 'w').close()\n" % marker
        cases = {
            "no settings file": {},
            "missing digest key": {"python_sha256": None},
            "relative path": {"script": "script.py"},
            "pinned launcher": {"original": LAUNCHER, "original_sha256": digest(LAUNCHER)},
            "wrong digest": {"script_sha256": hashlib.sha256(b"other").hexdigest()},
        }
        for name, changes in cases.items():
            with self.subTest(name):
                self.configure(script, **changes)
                if name == "no settings file":
                    os.remove(SETTINGS)
                run = subprocess.run([LAUNCHER], stdin=subprocess.DEVNULL, capture_output=True, cwd=self.folder.name, timeout=60)
                self.assertEqual((run.returncode, run.stderr.decode()), (78, FAILURE))
                self.assertFalse(os.path.exists(marker))

    def test_killing_the_launcher_ends_the_script_and_its_children(self):
        self.configure("import os, subprocess, time\nchild = subprocess.Popen(['sleep', '60'])\n"
                       "print(os.getpid(), child.pid)\ntime.sleep(60)\n")
        launcher = subprocess.Popen([LAUNCHER], stdin=subprocess.DEVNULL, stdout=subprocess.PIPE)
        self.addCleanup(launcher.stdout.close)
        pids = [int(p) for p in launcher.stdout.readline().split()]
        self.assertEqual(len(pids), 2)
        launcher.send_signal(signal.SIGKILL)
        launcher.wait()
        deadline = time.time() + 5
        while any(map(running, pids)) and time.time() < deadline:
            time.sleep(0.1)
        self.assertFalse(any(map(running, pids)))


if __name__ == "__main__":
    unittest.main()
