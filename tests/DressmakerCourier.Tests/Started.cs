/*
 * Starts a built program under mono with its own HOME and collects stdout and stderr into one
 * shared buffer as lines arrive. Exit feeds standard input and waits for the end. Dispose kills a
 * program still running. Static helpers give tests built and checkout paths, temporary folders,
 * free ports, a polling wait and GAM save bytes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace DressmakerCourier.Tests
{
    // A program built beside the tests, started through Mono as its users start it, with its own HOME.
    internal sealed class Started : IDisposable
    {
        private readonly Process process;
        private readonly StringBuilder output = new StringBuilder();

        public Started(string home, string exe, string arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + Built(exe) + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.EnvironmentVariables["HOME"] = home;
            // Removing these variables makes the program derive its folders from HOME, which is
            // the path the tests read.
            foreach (string xdg in new[] { "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_DESKTOP_DIR" }) start.EnvironmentVariables.Remove(xdg);
            process = Process.Start(start);
            // Output and error events come on separate threads, so appends are locked.
            DataReceivedEventHandler keep = (s, e) => { lock (output) output.AppendLine(e.Data); };
            process.OutputDataReceived += keep;
            process.ErrorDataReceived += keep;
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
        }

        public string Output { get { lock (output) return output.ToString(); } }

        // Gives the program its input, then waits for its end.
        public int Exit(string input)
        {
            process.StandardInput.Write(input);
            // Closing input gives the program end of file after the given text.
            process.StandardInput.Close();
            Assert.True(process.WaitForExit(60000), "still running: " + Output);
            // The second, untimed wait lets the asynchronous readers finish, so Output is
            // complete.
            process.WaitForExit();
            return process.ExitCode;
        }

        public void Dispose()
        {
            // Killing the process stops a courier or relay that never exits on its own from
            // outliving the test.
            if (!process.HasExited) process.Kill();
            process.Dispose();
        }

        public static int Run(string home, string exe, string arguments, string input, out string output)
        {
            using (var started = new Started(home, exe, arguments))
            {
                int code = started.Exit(input);
                output = started.Output;
                return code;
            }
        }

        public static string Built(string name)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
        }

        // A file of the checkout, found upwards from the built tests.
        public static string Checkout(string path)
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(folder, "DressmakerCourier.sln"))) folder = Path.GetDirectoryName(folder);
            return Path.Combine(folder, path);
        }

        public static string Folder()
        {
            // A GUID-named folder under the temp directory, so parallel tests never share one.
            string folder = Path.Combine(Path.GetTempPath(), "dmcourier-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free loopback port. Stopping the listener releases the
            // port for the program under test.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void Until(Func<bool> condition, Func<string> what)
        {
            // Checks up to 300 times at 100 ms intervals, about 30 seconds, then asserts once more
            // with what() as the message.
            for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
            Assert.True(condition(), what());
        }

        // A GAM V2.0 file in the layout that SaveReader reads: the header, then 84 bytes a global.
        public static byte[] Gam(int gold, params object[] globals)
        {
            // Worked example: Gam(1000, three name/value pairs) gives 96 + 3 × 84 = 348 bytes.
            var gam = new byte[96 + globals.Length / 2 * 84];
            Encoding.ASCII.GetBytes("GAMEV2.0").CopyTo(gam, 0);
            BitConverter.GetBytes(gold).CopyTo(gam, 24);
            // Offset 56 holds where the globals start (96), and offset 60 holds how many there
            // are.
            BitConverter.GetBytes(96).CopyTo(gam, 56);
            BitConverter.GetBytes(globals.Length / 2).CopyTo(gam, 60);
            for (int i = 0; i < globals.Length / 2; i++)
            {
                Encoding.ASCII.GetBytes((string)globals[2 * i]).CopyTo(gam, 96 + i * 84);
                // Each global has its name at the start of its 84-byte record and its value 40
                // bytes in.
                BitConverter.GetBytes((int)globals[2 * i + 1]).CopyTo(gam, 96 + i * 84 + 40);
            }
            return gam;
        }
    }
}
