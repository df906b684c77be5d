/*
 * Wraps a SerialPort so that callers never see its exceptions: each operation catches errors and
 * records them in flags instead. fOpen tracks whether this object has the port open, while
 * fIsReadable and fIsWritable are cleared by a failed read or write or by Kill. Resuscitate then
 * closes and reopens the port to restore them. The constructor disposes any previous Port passed
 * in, so one instance replaces another.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace LanviVex
{
  public class Port
     : IDisposable
  {
    private bool       fOpen;
    public  string     cPortName;
    private bool       fIsReadable;
    private bool       fIsWritable;
    private SerialPort cSerialPort;
    public  int        nBaudrate;

    /// <summary>
    /// The line settings are fixed at 7 data bits, no parity and two stop bits, with DTR and RTS
    /// raised; a failure anywhere leaves all three flags false instead of throwing.
    /// </summary>
    public Port(Port cPort, string cPortName, int  nBaudrate)
    {
      try
      {
        // Close previous open
        // --------------------
        if (cPort != null)
          cPort.Dispose();

        // Setup portname & baudrate
        // --------------------
        this.cPortName = cPortName;
        this.nBaudrate = nBaudrate;

        // Setup SerialPort object
        // --------------------
        cSerialPort = new SerialPort(this.cPortName, this.nBaudrate, Parity.None, 7, StopBits.Two);
        cSerialPort.DtrEnable    = true;
        cSerialPort.RtsEnable    = true;
        // -1 is SerialPort.InfiniteTimeout; Read below only reads as many bytes as BytesToRead
        // reported.
        cSerialPort.WriteTimeout = -1;
        cSerialPort.ReadTimeout  = -1;

        // Open SerialPort
        // --------------------
        fOpen = false;

        Open();

      }
      catch
      {
        fOpen       = false;
        fIsReadable = false;
        fIsWritable = false;
      }
    }

    /// <summary>
    /// After disposing, forces a garbage collection and waits for finalizers; errors are swallowed
    /// and fOpen is cleared either way.
    /// </summary>
    public void Dispose()
    {
      try
      {
        cSerialPort.Dispose();
        GC.Collect();
        GC.WaitForPendingFinalizers();
      }
      catch
      {
      }
      fOpen = false;
    }

    /// <summary>
    /// The new rate is applied while the port is closed, then the port is reopened; if an exception
    /// occurs, the same sequence is tried once more.
    /// </summary>
    public void SetBaudRate(int nBaudrate)
    {
      this.nBaudrate = nBaudrate;
      try
      {
        Close();
        cSerialPort.BaudRate = this.nBaudrate;
        Open();
      }
      catch
      {
        Close();
        cSerialPort.BaudRate = this.nBaudrate;
        Open();
      }
    }

    public int GetBaudRate()
    {
      return nBaudrate;
    }

    public bool IsOpen()
    {
      return fOpen;
    }

    /// <summary>
    /// Does nothing when fOpen is already true, so it does not restore read or write flags cleared
    /// by Kill; Resuscitate calls Close first so that Open runs again.
    /// </summary>
    public bool Open()
    {
      if (!fOpen)
      {
        // Open SerialPort
        // --------------------
        try
        {
          cSerialPort.Open();
          fOpen = true;
          fIsReadable = true;
          fIsWritable = true;
        }
        catch
        {
          fOpen = false;
          fIsReadable = false;
          fIsWritable = false;
        }
      }
      return fOpen;
    }

    public void Write(byte[] lpBuffer, int nCount)
    {

      try
      {
        if (fIsWritable)
          cSerialPort.Write(lpBuffer, 0, nCount);
      }
      catch
      {
        fIsWritable = false;
      }
    }

    /// <summary>
    /// Reads the bytes present at the call into lpBuffer, starting at nOffset, and returns their
    /// count. No bound is checked, so the caller must make the buffer large enough. Sleeps 1 ms
    /// after a readable pass.
    /// </summary>
    public int Read(byte[] lpBuffer, int nOffset)
    {
      int  i;
      int  nCount;

      try
      {
        if (fIsReadable)
        {
          nCount = 0;
          for (i = cSerialPort.BytesToRead; i > 0; i--)
          {
            lpBuffer[nOffset] = (byte)cSerialPort.ReadByte();
            nOffset++; nCount++;
          }
          Thread.Sleep(1);
        }
        else
          nCount = 0;
      }
      catch
      {
        fIsReadable = false;
        nCount = 0;
      }

      return nCount;
    }

    public void  ClearQueues()
    {
      try
      {
        cSerialPort.DiscardInBuffer();
      }
      catch
      {}
    }

    public void  Close()
    {
      if (fOpen)
      {
        try
        {
          if (cSerialPort.IsOpen)
            cSerialPort.Close();
        }
        catch
        {}
        fOpen       = false;
      }
    }

    public void  Resuscitate()
    {
      try
      {
        if (!fIsReadable || !fIsWritable)
        {
          try
          {
            this.Close();
          }
          catch
          { }
          try
          {
            this.Open();
          }
          catch
          { }
        }
      }
      catch
      { }
    }

    /// <summary>
    /// Only clears the read and write flags, so Read and Write do nothing until Resuscitate, or a
    /// Close followed by Open, sets them again.
    /// </summary>
    public void  Kill()
    {
      try
      {
        fIsReadable = false;
        fIsWritable = false;
      }
      catch
      {
        fIsReadable = false;
        fIsWritable = false;
      }
    }

    /// <summary>
    /// ClearQueues swallows its own errors, so the finalizer still completes when the port was
    /// already disposed.
    /// </summary>
    ~Port()
    {
      ClearQueues();
      if (fOpen)
        Close();
    }
  }
}
