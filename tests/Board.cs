using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;

namespace PRIDALIN.JalviRel.Tests
{
    /// <summary>
    /// The board stand-in stubs/board.py, started as its own process; what it keeps from a download
    /// is read from its folder.
    /// </summary>
    sealed class Board : IDisposable
    {
        public readonly string Folder = Helpers.TempFile("");
        public readonly int Port = FreePort();
        public readonly string Tty = Helpers.TempFile(".tty");
        readonly Process process;

        /// <summary>{0}: board.py, {1}: its folder, {2}: its TCP port, {3}: its pty link.</summary>
        Board(string program, string arguments)
        {
            Directory.CreateDirectory(Folder);
            ProcessStartInfo start = new ProcessStartInfo(program, string.Format(arguments,
                Path.Combine(Helpers.Root, "stubs", "board.py"), Folder, Port, Tty));
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            process = Process.Start(start);
            if (process.StandardOutput.ReadLine() != "ready")
                throw new InvalidOperationException("The board stand-in did not start: " + program + " " + start.Arguments);
        }

        /// <summary>TCP on 127.0.0.1.</summary>
        public static Board Tcp()
        {
            return new Board("python3", "{0} tcp {2} {1}");
        }

        /// <summary>The serial loader of a tk400 or tk5xx card on a pty, opened at Tty.</summary>
        public static Board Serial(string card)
        {
            return new Board("python3", "{0} serial {3} {1} " + card);
        }

        /// <summary>TCP and the UDP reset exchange, in a network namespace of its own.</summary>
        public static Board InNamespace(string mac)
        {
            return new Board("unshare", "-n sh -c \"ip link set lo up && exec python3 {0} tcp {2} {1} " + mac + "\"");
        }

        public static bool CanMakeNamespace()
        {
            try
            {
                Process unshare = Process.Start(new ProcessStartInfo("unshare", "-n ip link set lo up") { UseShellExecute = false });
                unshare.WaitForExit();
                return unshare.ExitCode == 0;
            }
            catch (Exception) { return false; }
        }

        public string Settings { get { return File.ReadAllText(Path.Combine(Folder, "settings.hex")); } }

        public string Code { get { return File.ReadAllText(Path.Combine(Folder, "code.hex")); } }

        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern int setns(int fd, int nstype);
        [DllImport("libc")] static extern int close(int fd);

        /// <summary>Runs a job on a thread of its own that has joined the board's network namespace.</summary>
        public void Inside(Action job)
        {
            Exception error = null;
            Thread thread = new Thread(() =>
            {
                try
                {
                    int fd = open("/proc/" + process.Id + "/ns/net", 0);
                    if (setns(fd, 0x40000000) != 0)
                        throw new InvalidOperationException("setns failed: errno " + Marshal.GetLastWin32Error());
                    close(fd);
                    job();
                }
                catch (Exception e) { error = e; }
            });
            thread.Start();
            thread.Join();
            if (error != null)
                throw error;
        }

        static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (!process.HasExited)
                process.Kill();
            process.WaitForExit();
            Directory.Delete(Folder, true);
            File.Delete(Tty);
        }
    }
}
