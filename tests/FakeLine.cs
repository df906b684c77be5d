/*
 * Gives tests a real serial device path without hardware by opening a pseudo-terminal master and
 * handing its slave name to a Port. A background thread collects what the program writes until the
 * last byte equals the terminator, passes that text to the answer function and writes back what it
 * returns; null means stay silent. Answer builds the checksummed frame that device answers are
 * parsed from, and Dispose stops the thread before the master is closed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace LanviVex.Tests
{
  /// <summary>
  /// A pseudo-terminal whose far end the test plays itself: each time the program's bytes end
  /// with the given terminator, the answer function gets them and its bytes are sent back.
  /// </summary>
  public sealed class FakeLine : IDisposable
  {
    [DllImport("libc")] private static extern int posix_openpt(int nFlags);
    [DllImport("libc")] private static extern int grantpt(int nFd);
    [DllImport("libc")] private static extern int unlockpt(int nFd);
    [DllImport("libc")] private static extern IntPtr ptsname(int nFd);
    [DllImport("libc")] private static extern int read(int nFd, byte[] aBuffer, int nCount);
    [DllImport("libc")] private static extern int write(int nFd, byte[] aBuffer, int nCount);
    [DllImport("libc")] private static extern int close(int nFd);

    private readonly int nMaster;
    private readonly Thread oThread;
    private volatile bool fDisposed;
    public readonly Port cPort;

    public FakeLine(int nBaudrate, byte nTerminator, Func<string, byte[]> fAnswer)
    {
      // The master must be granted and unlocked before the Port can open the slave path that
      // ptsname returns.
      nMaster = posix_openpt(2 | 0x100 | 0x80000);
      grantpt(nMaster);
      unlockpt(nMaster);
      cPort = new Port(null, Marshal.PtrToStringAnsi(ptsname(nMaster)), nBaudrate);
      oThread = new Thread(() =>
      {
        byte[] aBuffer = new byte[4096];
        string cReceived = "";
        int nCount;
        // The loop ends when Dispose sets fDisposed or when read returns zero or an error.
        while (!fDisposed && (nCount = read(nMaster, aBuffer, aBuffer.Length)) > 0)
        {
          cReceived += System.Text.Encoding.GetEncoding(28591).GetString(aBuffer, 0, nCount);
          // Only the last byte of the collected text is compared, so a terminator in the middle of
          // a chunk does not end a frame.
          if (cReceived[cReceived.Length - 1] == nTerminator)
          {
            byte[] aAnswer = fAnswer(cReceived);
            // The text is cleared before the write, so bytes arriving after this point start a new
            // frame.
            cReceived = "";
            Thread.Sleep(5);
            if (aAnswer != null)
              write(nMaster, aAnswer, aAnswer.Length);
          }
        }
      }) { IsBackground = true };
      oThread.Start();
    }

    /// <summary>An answer frame as Device.cs parses it: '~'s, 12 characters, their sum, CR.</summary>
    public static byte[] Answer(UInt32 nValue, int nSumError = 0)
    {
      // Example: Answer(1) has the body "FF1000000001", whose hex digits add up to 15+15+1+1 = 32,
      // so the frame ends in "20\r". With nSumError = 1 it ends in "21" and is refused.
      string cBody = "FF10" + nValue.ToString("X8");
      int nSum = nSumError;
      foreach (char c in cBody)
        nSum += System.Convert.ToInt32(c.ToString(), 16);
      return System.Text.Encoding.ASCII.GetBytes("~~~~~~" + cBody + (nSum & 0xFF).ToString("X2") + "\r");
    }

    public void Dispose()
    {
      // The flag is set first so the read loop exits instead of handling another frame once the
      // port closes. The join waits at most one second before the master is closed.
      fDisposed = true;
      cPort.Dispose();
      oThread.Join(1000);
      close(nMaster);
    }
  }
}
