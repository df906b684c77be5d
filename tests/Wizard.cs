/*
 * Hosts the real form in the test process and, when arguments are given, the python device script
 * on a fixed port, and gives tests reflection access to the form's private fields. The form's
 * timer and events advance only while Until pumps the message loop, so every wait and every Pump
 * drives the program forward. The script's output lines are collected into a shared log that tests
 * read to see what the device received.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LanviVex.Tests
{
  /// <summary>
  /// The form as Program.Main creates it, with its timer ticking through DoEvents, and, when
  /// asked for, the device stand-in of stubs/device.py on its own serial port.
  /// </summary>
  public sealed class Wizard : IDisposable
  {
    public const string PortName = "/dev/ttyUSB7";
    public readonly LanviVex Form;
    private readonly Process cDevice;
    private readonly List<string> aDeviceLog = new List<string>();

    public Wizard(string cDeviceArguments = null)
    {
      if (cDeviceArguments != null)
      {
        // The script gets the test's arguments plus the fixed port, and both its stdout and stderr
        // are collected.
        cDevice = Process.Start(new ProcessStartInfo("python3", Path.Combine(Root, "stubs", "device.py") + " " + cDeviceArguments + " --port " + PortName)
        {
          UseShellExecute = false,
          RedirectStandardOutput = true,
          RedirectStandardError = true,
        });
        // The handlers run on reader threads, so adding to the log and copying it in DeviceLog
        // share one lock. Null data marks the end of a stream.
        cDevice.ErrorDataReceived += (s, e) => { if (e.Data != null) lock (aDeviceLog) aDeviceLog.Add(e.Data); };
        cDevice.BeginErrorReadLine();
        cDevice.OutputDataReceived += (s, e) => { if (e.Data != null) lock (aDeviceLog) aDeviceLog.Add(e.Data); };
        cDevice.BeginOutputReadLine();
        // The form is created only after the script reports it is ready on its port, so a search
        // never starts before the port exists.
        Until(() => DeviceLog.Contains("ready " + PortName), 10);
      }
      Form = new LanviVex();
      // Exceptions from any thread are routed to the form's own trap.
      AppDomain.CurrentDomain.UnhandledException += Form.UnhandledExceptionTrapper;
      Form.Show();
    }

    public static string Root
    {
      get
      {
        string cDir = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test binaries to the first directory that holds stubs/device.py.
        while (!File.Exists(Path.Combine(cDir, "stubs", "device.py")))
          cDir = Path.GetDirectoryName(cDir.TrimEnd('/'));
        return cDir;
      }
    }

    public List<string> DeviceLog
    {
      // Returns a copy, so callers can enumerate it while the reader threads keep adding lines.
      get { lock (aDeviceLog) return new List<string>(aDeviceLog); }
    }

    public T Field<T>(string cName)
    {
      // Looks up an instance field of any visibility by name. A misspelled name gives null and
      // fails with an exception.
      return (T)typeof(LanviVex).GetField(cName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(Form);
    }

    public void SetField(string cName, object oValue)
    {
      typeof(LanviVex).GetField(cName, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).SetValue(Form, oValue);
    }

    public string State
    {
      get { return Field<object>("eLoaderState").ToString(); }
    }

    public string Text(string cControl)
    {
      return Field<Control>(cControl).Text;
    }

    public void Click(string cButton)
    {
      Field<Button>(cButton).PerformClick();
    }

    /// <summary>Lets the form run until the condition holds; fails after the given seconds.</summary>
    public void Until(Func<bool> fCondition, int nSeconds)
    {
      Stopwatch oWatch = Stopwatch.StartNew();
      while (!fCondition())
      {
        // The timeout message carries the current state, the progress text and the whole device
        // log.
        if (oWatch.Elapsed.TotalSeconds > nSeconds)
          throw new TimeoutException("still " + (Form == null ? "starting" : State + " / " + Text("UpgradeProgress_TextBox")) + "; device: " + string.Join(" | ", DeviceLog));
        // DoEvents lets the form's timer and pending clicks run on this thread.
        Application.DoEvents();
        Thread.Sleep(1);
      }
    }

    public void Pump(int nMilliseconds)
    {
      Stopwatch oWatch = Stopwatch.StartNew();
      // Until is given five seconds more than the wanted time before it gives up.
      Until(() => oWatch.ElapsedMilliseconds >= nMilliseconds, nMilliseconds / 1000 + 5);
    }

    public void WaitFor(string cState, int nSeconds = 30)
    {
      Until(() => State == cState, nSeconds);
    }

    /// <summary>Picks the stand-in's port and presses "Search Device".</summary>
    public void Search()
    {
      WaitFor("PortSelection_Manual_Pending");
      // Typing the port name enables Next once the form recognises the port.
      Field<ComboBox>("PortName_ComboBox").Text = PortName;
      Until(() => Field<Button>("button_Next").Enabled, 5);
      Click("button_Next");
    }

    public void Dispose()
    {
      // The port is disposed before the form, and the script is killed last, so nothing holds the
      // port path when the next test starts.
      if (Form.cPort != null)
        Form.cPort.Dispose();
      Form.Dispose();
      if (cDevice != null)
      {
        cDevice.Kill();
        cDevice.WaitForExit();
      }
    }
  }
}
