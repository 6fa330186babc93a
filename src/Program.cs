/*
 * Runs only when started with five arguments, the first being "CraftY", and waits for the process
 * with the given id to exit. It then shows the progress form while a worker thread applies each
 * folder under __patch in sorted order. Top-level __del files list paths to delete, files starting
 * with "PDIFF" overwrite chunks of their target, and other files replace their target outright.
 * Failures are logged per file. Afterwards the program in args[1] is restarted and the application
 * exits.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

namespace Updater
{
	class Program
	{
		static string tmp_patch_folder = "__patch";
		static string error_log = "crafty_error.txt";
		static string returnExecutable;
		private static bool debug, forceAdmin;
		public static ManualResetEvent wait;

		[STAThread]
		static void Main(string[] args)
		{
			if (args.Length != 5 || args[0] != "CraftY") {
				MessageBox.Show ("updater cannot run directly");
				return;
			}
			// The argument order is: executable to restart, caller pid, debug flag, admin flag.
			returnExecutable = args[1];
			debug = args [3] == "1";
			forceAdmin = args [4] == "1";
			int pid = int.Parse (args[2]);
			try {
				var process = Process.GetProcessById (pid);
				process.WaitForExit ();
			} catch (ArgumentException) {
				// The caller has already ended
			}
			Thread.Sleep (1000);
			wait = new ManualResetEvent (false);
			new Thread (ApplyPatches).Start ();
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.Run(new MainForm());
		}
		
		private static bool IsInsideFolder(string path, string baseFolder) {
			var full = Path.GetFullPath (path);
			// The trailing separator stops "C:\app" from matching "C:\application\x".
			var root = Path.GetFullPath (baseFolder).TrimEnd (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
			return full.StartsWith (root, StringComparison.OrdinalIgnoreCase);
		}
		
		private static void ApplyPatches() {
			wait.WaitOne ();
			var dirs = Directory.GetDirectories (tmp_patch_folder);
			Array.Sort (dirs);
			foreach (string patch_dir in dirs) {
				// Progress restarts at zero for each patch folder, measured in bytes of patch
				// files handled.
				long size_total = 0;
				long installed = 0;
				var files = Directory.GetFiles(patch_dir, "*", SearchOption.AllDirectories);
				foreach (var file in files) try {
					size_total += new FileInfo (file).Length;
				} catch {
				}
				foreach (var patch_path in files) try {
					var patch_file = new FileInfo(patch_path);
					if (patch_file.Name == "__del" && patch_file.Directory.Parent.Name == tmp_patch_folder) {
						// If the file is named __del, then delete all files listed in it
						using var reader = patch_file.OpenText ();
						var deleted = reader.ReadToEnd ().Split (new char[]{ '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
						foreach (var file in deleted) {
							// Listed paths outside the working directory are skipped.
							if (!IsInsideFolder (file, Directory.GetCurrentDirectory ())) {
								continue;
							}
							File.Delete (file);						
						}
						installed += patch_file.Length;
						MainForm.instance.percent = (double)installed / size_total;
						reader.Close ();
						patch_file.Delete ();
					} else {
						using var patch_file_stream = patch_file.OpenRead ();
						var header = new byte[5];
						patch_file_stream.Read (header, 0, 5);
						// Removing patch_dir maps "...\__patch\001\bin\a.dll" onto "...\bin\a.dll"
						// under the working directory.
						var patching = new FileInfo (patch_file.FullName.Replace (patch_dir, ""));
						if (System.Text.Encoding.UTF8.GetString(header).Equals ("PDIFF")) {
							using var stream = patching.OpenWrite ();
							// The 5-byte header is followed by a little-endian 32-bit chunk size
							// and final file size, then records of a 32-bit chunk index plus up to
							// chunksize bytes.
							var chunksize = patch_file_stream.ReadByte () | patch_file_stream.ReadByte () << 8 | patch_file_stream.ReadByte () << 16 | patch_file_stream.ReadByte () << 24;
							var filesize = patch_file_stream.ReadByte () | patch_file_stream.ReadByte () << 8 | patch_file_stream.ReadByte () << 16 | patch_file_stream.ReadByte () << 24;
							var chunk = new byte[chunksize];
							while (patch_file_stream.Position < patch_file_stream.Length) {
								var pos = patch_file_stream.ReadByte () | patch_file_stream.ReadByte () << 8 | patch_file_stream.ReadByte () << 16 | patch_file_stream.ReadByte () << 24;
								var read = patch_file_stream.Read (chunk, 0, chunksize);
								// Index 3 with chunksize 4096 writes at offset 12288.
								stream.Position = (long)pos * chunksize;
								stream.Write (chunk, 0, read);
							}
							installed += patch_file.Length;
							MainForm.instance.percent = (double)installed / size_total;
							patch_file_stream.Close ();
							// Truncates or extends the target to the recorded size once all chunks
							// are written.
							stream.SetLength (filesize);
							stream.Close ();
							patch_file.Delete ();
						} else {
							patch_file_stream.Close ();
							patching.Delete ();
							// Spins until the deletion is visible so that MoveTo does not hit the
							// old file.
							while (patching.Exists) {
								patching.Refresh ();
							}
							patch_file.MoveTo (patching.FullName);
							installed += patch_file.Length;
							MainForm.instance.percent = (double)installed / size_total;
						}
					}
				} catch (Exception e) {
					// An error skips the rest of that file's work, but the loop continues with the
					// next file.
					File.AppendAllText(error_log, "["+DateTime.Now.ToString()+"] "+e+"\n\n");
				}
			}
			Thread.Sleep (1000);
			var startInfo = new ProcessStartInfo (returnExecutable);
			if (forceAdmin) {
				// "runas" is the Windows shell verb for running elevated.
				startInfo.Verb = "runas";
			}
			Process.Start (startInfo);
			
			Application.Exit ();
		}
	}
}
