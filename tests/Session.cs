using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace QCA_ROTATE_NOT.Tests
{
    /// <summary>
    /// The built QCA_Rotate.exe, copied with the shipped Not-normal into a fresh folder and run there
    /// as a user runs it: under xvfb-run and Mono with MONO_IOMAP=all, on the pseudo-terminal that
    /// script makes, since the menu reads single keys with Console.ReadKey.
    /// </summary>
    sealed class Session : IDisposable
    {
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "qca_" + Guid.NewGuid().ToString("N"));
        readonly Process process;
        readonly StringBuilder screen = new StringBuilder();
        int seen;

        public Session(bool layout = true)
        {
            Directory.CreateDirectory(Dir);
            foreach (string f in new[] { "QCA_Rotate.exe", "libuser32.so", "Not-normal" }.Take(layout ? 3 : 2))
                File.Copy(Path.Combine(AppContext.BaseDirectory, f), this[f]);
            var start = new ProcessStartInfo("xvfb-run", "-a script -qfec \"mono QCA_Rotate.exe\" /dev/null")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            };
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["TERM"] = "xterm";
            process = Process.Start(start);
            new Thread(() =>
            {
                char[] b = new char[4096];
                for (int n; (n = process.StandardOutput.Read(b, 0, b.Length)) > 0; )
                    lock (screen) screen.Append(b, 0, n);
            }) { IsBackground = true }.Start();
        }

        public string this[string path] => Path.Combine(Dir, path);

        /// <summary>Waits for text after what was seen last, and returns the screen from there to its end.</summary>
        public string Expect(string text, int seconds = 60)
        {
            for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(100))
                lock (screen)
                {
                    int at = screen.ToString().IndexOf(text, seen, StringComparison.Ordinal);
                    if (at < 0) continue;
                    string shown = screen.ToString(seen, at + text.Length - seen);
                    seen = at + text.Length;
                    return shown;
                }
            lock (screen) throw new TimeoutException("\"" + text + "\" not shown in:\n" + screen);
        }

        public void Type(string keys)
        {
            process.StandardInput.Write(keys);
            process.StandardInput.Flush();
        }

        /// <summary>Answers "Arc Size:", then presses key at the menu.</summary>
        public void Start(string arc, char key)
        {
            Expect("Arc Size:");
            Type(arc + "\r");
            Next(key);
        }

        /// <summary>Presses key at the next menu.</summary>
        public void Next(char key)
        {
            Expect("F: Create Folders");
            Type(key.ToString());
        }

        /// <summary>Writes a simulator-style result: 10,987 lines of four fields, or what the first of lines gives for a line.</summary>
        public void Result(string name, params Func<int, string>[] lines)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(this[name]));
            File.WriteAllLines(this[name], Enumerable.Range(0, 10987)
                .Select(i => lines.Select(l => l(i)).FirstOrDefault(l => l != null) ?? "0 0 0 0"));
        }

        public void Dispose()
        {
            // Ending script ends the program with its terminal, and lets xvfb-run stop its X server.
            Process.Start("pkill", "-x -P " + process.Id + " script").WaitForExit();
            process.WaitForExit(10000);
            Directory.Delete(Dir, true);
        }
    }
}
