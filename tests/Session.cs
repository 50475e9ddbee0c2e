/*
 * Loads the client scene into Player with console output captured, runs typed command lines
 * against it, and wraps a python process that streams sensor frames on its own port. Tests create
 * a Sensor before the Session, so the session, disposed first, disconnects if still receiving and
 * aborts the device-update thread while the port still exists. Tests run one at a time because
 * GlobalData, the console and the scene are shared.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using UnityEngine;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The client's scene loaded by the player, driven by the commands a user types.</summary>
sealed class Session : IDisposable
{
    private readonly StringWriter _output = new StringWriter();

    public Session()
    {
        // Synchronized so that writes from more than one thread are serialized.
        Console.SetOut(TextWriter.Synchronized(_output));
        GlobalFunc.ClearAbortMessage();
        Player.Load(Scene.Build);
    }

    public string Output => _output.ToString();

    public void Run(params string[] lines)
    {
        foreach (var line in lines)
            Player.Execute(line);
    }

    public string Show()
    {
        // Show returns only what the "show" command printed, by cutting the output at its length
        // before.
        int start = Output.Length;
        Run("show");
        return Output.Substring(start);
    }

    public void Connect(Sensor sensor, int rows, int cols, int protocol = 0)
    {
        // A port missing from GetPortNames gives index -1.
        Run($"select PortDropdown {Array.IndexOf(SerialPort.GetPortNames(), sensor.Port)}", $"select ProtocolSelector {protocol}",
            $"type RowInput {rows}", $"type ColInput {cols}", "click ConnectButton");
    }

    public void Dispose()
    {
        if (GlobalData.IsDataRefresh)
            Run("click ConnectButton");
        PortSelect.deviceUpdataThread.Abort();
    }
}

/// <summary>The sensor stand-in streaming on its own port.</summary>
sealed class Sensor : IDisposable
{
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    private static int _next = 40;
    private readonly Process _process;
    /// <summary>
    /// The initializer runs before the constructor body, so _next advances even when a port is
    /// passed; names count up from /dev/ttyUSB40.
    /// </summary>
    public readonly string Port = "/dev/ttyUSB" + _next++;

    public Sensor(int rows, int cols, string protocol = "8", string port = null)
    {
        Port = port ?? Port;
        _process = Process.Start(new ProcessStartInfo("python3", $"{Root}/stubs/sensor.py --port {Port} --rows {rows} --cols {cols} --protocol {protocol}")
        { UseShellExecute = false, RedirectStandardOutput = true });
        // The first output line marks the process as started; the loop then waits until the port
        // path exists.
        _process.StandardOutput.ReadLine();
        while (!File.Exists(Port))
            Thread.Sleep(20);
    }

    public void Dispose()
    {
        Process.Start("kill", _process.Id.ToString()).WaitForExit();
        _process.WaitForExit();
    }

    /// <summary>
    /// Climbs from the base directory until it finds stubs/sensor.py; TrimEnd drops the trailing
    /// slash, without which GetDirectoryName would return the same directory.
    /// </summary>
    private static string FindRoot(string dir) => File.Exists(Path.Combine(dir, "stubs/sensor.py")) ? dir : FindRoot(Path.GetDirectoryName(dir.TrimEnd('/')));
}
