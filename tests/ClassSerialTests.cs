using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using WindowsFormsApplication1;
using Xunit;

// ClassSerial keeps its receive state in static fields, so all tests stay in this one class and run
// one at a time. Each socat pair is a null-modem cable: ClassSerial opens end A, the test plays the
// device on end B.
public class ClassSerialTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("classserial").FullName;
    readonly ClassSerial serial = new ClassSerial();
    Process socat;
    SerialPort device;
    string portA;

    public ClassSerialTests()
    {
        portA = Cable("1");
    }

    public void Dispose()
    {
        serial.Close();
        Unplug();
        Directory.Delete(dir, true);
    }

    // Closes the device and stops its socat pair, if any.
    void Unplug()
    {
        device?.Close();
        socat?.Kill();
        socat?.WaitForExit();
    }

    // Starts a socat pair, stopping the one before if any, opens the device on its end B and
    // returns end A.
    string Cable(string name)
    {
        string a = Path.Combine(dir, name + "A"), b = Path.Combine(dir, name + "B");
        Unplug();
        socat = Process.Start("socat", $"pty,raw,echo=0,link={a} pty,raw,echo=0,link={b}");
        for (int i = 0; i < 100 && !(File.Exists(a) && File.Exists(b)); i++)
        {
            Thread.Sleep(50);
        }
        device = new SerialPort(b, 115200) { ReadTimeout = 5000 };
        device.Open();
        return a;
    }

    // The device reads a request of the given length, then writes each chunk of its reply a few ms
    // apart. The task's result is the request it read.
    Task<byte[]> Answer(int requestLength, params byte[][] chunks)
    {
        return Task.Run(() =>
        {
            byte[] request = new byte[requestLength];
            for (int n = 0; n < requestLength;)
            {
                n += device.Read(request, n, requestLength - n);
            }
            foreach (byte[] chunk in chunks)
            {
                device.Write(chunk, 0, chunk.Length);
                Thread.Sleep(5);
            }
            return request;
        });
    }

    int Poll(byte[] request, ref byte[] reply, ref int count)
    {
        return serial.Polling(request, request.Length, ref reply, ref count);
    }

    [Fact]
    public void CheckAvailablePortListsTheMachinesPorts()
    {
        Assert.Equal(SerialPort.GetPortNames(), serial.CheckAvailablePort());
    }

    [Fact]
    public void OpenAndClose()
    {
        Assert.Equal(1, serial.Open(portA));
        Assert.Equal(1, serial.Close());
    }

    [Fact]
    public void OpenRules()
    {
        Assert.Equal(0, serial.Open(Path.Combine(dir, "missing")));
        Assert.Equal(1, serial.Open(portA));
        Assert.Equal(-1, serial.Open(portA));

        // Another name closes A and moves to the new port: the device on the new cable answers.
        string portC = Cable("2");
        Assert.Equal(1, serial.Open(portC));
        Answer(1, new byte[] { 0x06 });
        byte[] reply = new byte[8];
        int count = 0;
        Assert.Equal(1, Poll(new byte[] { 0x05 }, ref reply, ref count));
        Assert.Equal(new byte[] { 0x06 }, reply.Take(count));
    }

    [Fact]
    public void NothingOpenGivesZero()
    {
        byte[] reply = new byte[8];
        int count = 5;
        string rx = "stale";
        Assert.Equal(0, Poll(new byte[] { 0x05 }, ref reply, ref count));
        Assert.Equal(0, count);
        Assert.Equal(0, serial.PollingStr("AT\r", ref rx));
        Assert.Equal("", rx);
        Assert.Equal(0, serial.Close());
    }

    [Fact]
    public async Task PollingReturnsTheDevicesReply()
    {
        serial.Open(portA);
        Task<byte[]> answered = Answer(2, new byte[] { 0x01, 0x02, 0x03 });
        byte[] reply = new byte[16];
        int count = 0;
        Assert.Equal(1, Poll(new byte[] { 0xAA, 0x55 }, ref reply, ref count));
        Assert.Equal(new byte[] { 0x01, 0x02, 0x03 }, reply.Take(count));
        Assert.Equal(new byte[] { 0xAA, 0x55 }, await answered);
    }

    [Fact]
    public void PollingJoinsAReplySentInChunks()
    {
        serial.Open(portA);
        Answer(1, new byte[] { 1, 2 }, new byte[] { 3, 4 }, new byte[] { 5 });
        byte[] reply = new byte[16];
        int count = 0;
        Assert.Equal(1, Poll(new byte[] { 0x05 }, ref reply, ref count));
        Assert.Equal(new byte[] { 1, 2, 3, 4, 5 }, reply.Take(count));
    }

    [Fact]
    public void PollingCutsTheReplyToTheCallersBuffer()
    {
        serial.Open(portA);
        Answer(1, Enumerable.Range(1, 10).Select(i => (byte)i).ToArray());
        byte[] reply = new byte[4];
        int count = 0;
        Assert.Equal(1, Poll(new byte[] { 0x05 }, ref reply, ref count));
        Assert.Equal(4, count);
        Assert.Equal(new byte[] { 1, 2, 3, 4 }, reply);
    }

    [Fact]
    public void NoReplyGivesMinusOne()
    {
        serial.Open(portA);
        byte[] reply = new byte[8];
        int count = 5;
        string rx = "stale";
        Assert.Equal(-1, Poll(new byte[] { 0x05 }, ref reply, ref count));
        Assert.Equal(0, count);
        Assert.Equal(-1, serial.PollingStr("AT\r", ref rx));
        Assert.Equal("", rx);
    }

    [Fact]
    public async Task PollingStrReturnsTheReplyText()
    {
        serial.Open(portA);
        Task<byte[]> answered = Answer(3, Encoding.ASCII.GetBytes("OK\r\n"));
        string rx = "";
        Assert.Equal(1, serial.PollingStr("AT\r", ref rx));
        Assert.Equal("OK\r\n", rx);
        Assert.Equal("AT\r", Encoding.ASCII.GetString(await answered));
    }

    [Fact]
    public void FailedWriteGivesZeroUntilOpenSucceeds()
    {
        serial.Open(portA);
        string portC = Cable("2");
        byte[] reply = new byte[8];
        int count = 0;
        // The first cable is gone, so the write fails.
        Assert.Equal(0, Poll(new byte[] { 0x05 }, ref reply, ref count));
        Assert.Equal(0, Poll(new byte[] { 0x05 }, ref reply, ref count));

        Assert.Equal(1, serial.Open(portC));
        Answer(1, new byte[] { 0x06 });
        Assert.Equal(1, Poll(new byte[] { 0x05 }, ref reply, ref count));
        Assert.Equal(new byte[] { 0x06 }, reply.Take(count));
    }
}
