using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using NORNEZO.Class.Ver5x;

namespace CYRITO.Tests;

/// <summary>
/// A Linux pseudo-terminal playing the controller: the app opens <see cref="SlavePath"/> as its serial port, and every MST
/// frame it writes is recorded in <see cref="Requests"/> and answered with the bytes <see cref="Respond"/> returns (none: no answer).
/// </summary>
internal sealed class PseudoTerminal : IDisposable
{
    /// <summary>
    /// These imports bind libc, so this class runs only on Linux.
    /// </summary>
    [DllImport("libc", SetLastError = true)] static extern int posix_openpt(int flags);
    [DllImport("libc", SetLastError = true)] static extern int grantpt(int fd);
    [DllImport("libc", SetLastError = true)] static extern int unlockpt(int fd);
    [DllImport("libc")] static extern IntPtr ptsname(int fd);
    [DllImport("libc")] static extern int tcgetattr(int fd, byte[] termios);
    [DllImport("libc")] static extern void cfmakeraw(byte[] termios);
    [DllImport("libc")] static extern int tcsetattr(int fd, int optionalActions, byte[] termios);

    readonly FileStream _master;
    public string SlavePath { get; }
    public List<(RequestType Type, byte[] Data)> Requests { get; } = new();
    public Func<RequestType, byte[], byte[]?> Respond { get; set; } = (_, _) => null;

    public PseudoTerminal()
    {
        // O_NOCTTY keeps the terminal from becoming the test process's controlling terminal.
        int fd = posix_openpt(0x2 | 0x100); // O_RDWR | O_NOCTTY
        if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
            throw new IOException("pseudo-terminal: errno " + Marshal.GetLastWin32Error());
        // termios is passed as an opaque 256-byte buffer. Raw mode stops line editing and echo
        // from altering binary frames. If tcgetattr fails, the default settings stay.
        var termios = new byte[256];
        if (tcgetattr(fd, termios) == 0) { cfmakeraw(termios); tcsetattr(fd, 0, termios); }
        SlavePath = Marshal.PtrToStringAnsi(ptsname(fd))!;
        // The handle owns the fd. A buffer size of 0 sends writes straight to the terminal.
        _master = new FileStream(new SafeFileHandle(fd, true), FileAccess.ReadWrite, 0);
        // A background thread does not keep the test process alive.
        new Thread(Serve) { IsBackground = true }.Start();
    }

    void Serve()
    {
        try
        {
            while (true)
            {
                // head[3] counts the bytes after the header. The CRC takes body[1..3], so the data
                // starts at body[3].
                byte[] head = Read(4);                 // "MRT", size
                byte[] body = Read(head[3]);           // type, CRC, data
                var type = (RequestType)body[0];
                byte[] data = body[3..];
                // Locked because test threads read Requests while this thread appends.
                lock (Requests) Requests.Add((type, data));
                if (Respond(type, data) is byte[] answer)
                    _master.Write(answer);
            }
        }
        catch (IOException) { } // the app closed its side
    }

    byte[] Read(int count)
    {
        var buffer = new byte[count];
        for (int done = 0; done < count;)
        {
            int n = _master.Read(buffer, done, count - done);
            // A read of 0 bytes means the stream closed. The exception ends Serve through its
            // catch.
            if (n <= 0) throw new IOException("closed");
            done += n;
        }
        return buffer;
    }

    public void Dispose() => _master.Dispose();
}
