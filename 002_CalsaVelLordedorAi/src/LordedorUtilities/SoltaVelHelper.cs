/*
 * Shares one running SoldaRia (the AI tray app) between the modules that use it. The first user
 * starts it on a free local port and waits until its gRPC port answers; later users only raise
 * the reference count and reuse that port. The last user to release it stops the process.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using CalsaVel.Lordedor;

namespace LordedorUtilities;

public static class SoltaVelHelper
{
    private const string TrayAppName = "SoldaRia.exe";
    private const int StartTimeoutMs = 30000;

    private static readonly object _lock = new object();
    private static Process? _process;

    /// <summary>
    /// Number of users holding the service; it is stopped when this drops back to zero.
    /// </summary>
    public static int ReferenceCount { get; private set; }

    /// <summary>
    /// Port the running service listens on, 0 while none runs.
    /// </summary>
    public static int ActivePort { get; private set; }

    /// <summary>
    /// Returns the first port from startPort to endPort that can be bound on the loopback
    /// address, or -1 when all are taken.
    /// </summary>
    public static int FindAvailablePort(int startPort, int endPort, Lordedor lordedor)
    {
        for (int port = startPort; port <= endPort; port++)
        {
            var listener = new TcpListener(IPAddress.Loopback, port);
            try
            {
                listener.Start();
                return port;
            }
            catch (SocketException)
            {
                // In use; try the next one.
            }
            finally
            {
                listener.Stop();
            }
        }
        lordedor?.LogEvent($"SoltaVel: No free port between {startPort} and {endPort}");
        return -1;
    }

    /// <summary>
    /// Looks for SoldaRia beside this module, then in its SoldaRia subfolder; empty when absent.
    /// </summary>
    public static string ResolveTrayAppPath(Lordedor lordedor)
    {
        string moduleFolder = Path.GetDirectoryName(typeof(SoltaVelHelper).Assembly.Location) ?? "";
        foreach (string candidate in new[] { Path.Combine(moduleFolder, TrayAppName), Path.Combine(moduleFolder, "SoldaRia", TrayAppName) })
        {
            if (File.Exists(candidate))
                return candidate;
        }
        lordedor?.LogEvent("SoltaVel: " + TrayAppName + " not found in " + moduleFolder);
        return "";
    }

    /// <summary>
    /// Takes a reference on the service, starting it with the given arguments when it does not
    /// run yet. True once its gRPC port answers.
    /// </summary>
    public static bool AcquireService(string trayAppPath, string appArgs, int port, Lordedor lordedor)
    {
        lock (_lock)
        {
            if (ReferenceCount > 0 && _process != null && !_process.HasExited)
            {
                ReferenceCount++;
                return true;
            }

            try
            {
                _process = Process.Start(new ProcessStartInfo(trayAppPath, appArgs) { UseShellExecute = false });
            }
            catch (Exception ex)
            {
                lordedor?.LogEvent("SoltaVel: Failed to start " + trayAppPath + ": " + ex.Message);
                return false;
            }

            if (!WaitForPort(port))
            {
                lordedor?.LogEvent($"SoltaVel: Service did not answer on port {port}");
                StopProcess();
                return false;
            }

            ActivePort = port;
            ReferenceCount++;
            return true;
        }
    }

    /// <summary>
    /// Drops one reference; the last one stops the service.
    /// </summary>
    public static void ReleaseService(Lordedor lordedor)
    {
        lock (_lock)
        {
            if (ReferenceCount == 0)
                return;
            if (--ReferenceCount > 0)
                return;

            try
            {
                StopProcess();
            }
            catch (Exception ex)
            {
                lordedor?.LogEvent("SoltaVel: Failed to stop the service: " + ex.Message);
            }
        }
    }

    private static bool WaitForPort(int port)
    {
        var watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < StartTimeoutMs)
        {
            if (_process == null || _process.HasExited)
                return false;
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return true;
            }
            catch (SocketException)
            {
                Thread.Sleep(250);
            }
        }
        return false;
    }

    private static void StopProcess()
    {
        ActivePort = 0;
        if (_process != null && !_process.HasExited)
            _process.Kill(true);
        _process?.Dispose();
        _process = null;
    }
}
