/*
 * Runs Updater.exe under mono against throwaway working folders and checks the files it leaves
 * behind. Run builds a folder of current files and numbered __patch trees, writes a restart
 * script, and starts a short sleep process whose id is passed to the updater as the caller's. Each
 * test waits for the updater to exit, or for a fixed time, then asserts on file contents,
 * deletions, the restart marker or the error log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using Xunit;

namespace Updater.Tests
{
	public class UpdaterTests
	{
		// Lays out a working folder with the given path/content pairs and starts Updater.exe under mono, as the calling application does.
		static Process Run(string token, bool callerEnded, out string dir, params string[] files)
		{
			// The random segment keeps tests apart, and the extra "work" level leaves room for a
			// "../outside.txt" file that is still inside the temp area.
			dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName(), "work");
			Directory.CreateDirectory(dir);
			for (var i = 0; i < files.Length; i += 2) {
				var path = Path.Combine(dir, files[i]);
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				// Latin1 maps each char from 0 to 255 to one byte, so escape sequences in the
				// content strings are written as exact bytes.
				File.WriteAllText(path, files[i + 1], Encoding.Latin1);
			}
			var restart = Path.Combine(dir, "restart.sh");
			File.WriteAllText(restart, "#!/bin/sh\ntouch restarted\n");
			File.SetUnixFileMode(restart, UnixFileMode.UserRead | UnixFileMode.UserExecute);
			// With callerEnded set, the process is waited out, so the id handed over belongs to a
			// process that has already exited.
			var caller = Process.Start("sleep", "1");
			if (callerEnded)
				caller.WaitForExit();
			var exe = Path.Combine(AppContext.BaseDirectory, "Updater.exe");
			return Process.Start(new ProcessStartInfo("mono", new[] { exe, token, restart, caller.Id.ToString(), "0", "0" }) { WorkingDirectory = dir });
		}

		[Fact]
		public void WrongTokenDoesNotUpdate()
		{
			var updater = Run("x", false, out var dir, "a.txt", "old", "__patch/001/a.txt", "new");
			// A fixed wait is used because this case is not expected to restart; the updater may
			// still be running, so it is killed at the end.
			Thread.Sleep(5000);
			Assert.Equal("old", File.ReadAllText(Path.Combine(dir, "a.txt")));
			Assert.False(File.Exists(Path.Combine(dir, "restarted")));
			updater.Kill();
		}

		[Fact]
		public void AppliesPatchFoldersInOrderAndRestarts()
		{
			var updater = Run("CraftY", false, out var dir, "a.txt", "old", "sub/b.txt", "old", "gone.txt", "x", "../outside.txt", "x",
				"__patch/001/a.txt", "first", "__patch/001/sub/b.txt", "new", "__patch/001/__del", "gone.txt\n../outside.txt\n", "__patch/002/a.txt", "second");
			Assert.True(updater.WaitForExit(60000));
			Assert.Equal(0, updater.ExitCode);
			// The restart script may finish after the updater exits, so the marker is polled for
			// up to five seconds.
			Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(dir, "restarted")), 5000));
			Assert.Equal("second", File.ReadAllText(Path.Combine(dir, "a.txt")));
			Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "sub/b.txt")));
			Assert.False(File.Exists(Path.Combine(dir, "gone.txt")));
			// The deletion list names this path, but it lies outside the working folder, and the
			// test expects it to survive.
			Assert.True(File.Exists(Path.Combine(dir, "../outside.txt")));
		}

		[Fact]
		public void PdiffRewritesChunksAndSetsLength()
		{
			var updater = Run("CraftY", false, out var dir, "long.bin", "AAAABBBBCCCC", "short.bin", "0123456789",
				"__patch/001/long.bin", "PDIFF\x04\0\0\0\x0e\0\0\0\x01\0\0\0XYZW\x03\0\0\0DD",
				"__patch/001/short.bin", "PDIFF\x04\0\0\0\x06\0\0\0\0\0\0\0abcd");
			Assert.True(updater.WaitForExit(60000));
			Assert.Equal("AAAAXYZWCCCCDD", File.ReadAllText(Path.Combine(dir, "long.bin")));
			Assert.Equal("abcd45", File.ReadAllText(Path.Combine(dir, "short.bin")));
		}

		[Fact]
		public void FailedFileIsLoggedAndTheRestGoesOn()
		{
			var updater = Run("CraftY", false, out var dir, "__patch/001/missing/x.txt", "x", "__patch/001/ok.txt", "ok");
			Assert.True(updater.WaitForExit(60000));
			Assert.True(SpinWait.SpinUntil(() => File.Exists(Path.Combine(dir, "restarted")), 5000));
			// The patch entry under missing/ is expected to fail and be logged by its path, while
			// ok.txt is still applied.
			Assert.Contains("missing/x.txt", File.ReadAllText(Directory.GetFiles(dir, "*_error.txt")[0]));
			Assert.Equal("ok", File.ReadAllText(Path.Combine(dir, "ok.txt")));
		}

		[Fact]
		public void UpdatesWhenTheCallerHasAlreadyEnded()
		{
			var updater = Run("CraftY", true, out var dir, "__patch/001/a.txt", "new");
			Assert.True(updater.WaitForExit(60000));
			Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "a.txt")));
		}
	}
}
