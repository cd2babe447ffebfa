/*
 * Command-line check of ClassSerial: lists the serial ports, opens the port named by the first
 * argument, and sends the second argument twice, once as text through PollingStr and once as ASCII
 * bytes through Polling. It prints each status and reply, then closes the port.
 */
using System;
using System.Text;

namespace WindowsFormsApplication1
{
    static class Program
    {
        static int Main(string[] args)
        {
            ClassSerial serial = new ClassSerial();
            Console.WriteLine("Ports: {0}", string.Join(" ", serial.CheckAvailablePort()));
            if (args.Length < 2)
            {
                Console.WriteLine("usage: WindowsFormsApplication1 <port> <command>");
                return 2;
            }
            // Any result other than 1, whether the port is missing or already open, exits with
            // code 1.
            if (serial.Open(args[0]) != 1)
            {
                return 1;
            }

            string rx = "";
            int status = serial.PollingStr(args[1], ref rx);
            Console.WriteLine("PollingStr {0}: {1}", status, rx);

            Byte[] bufferTx = Encoding.ASCII.GetBytes(args[1]);
            Byte[] bufferRx = new Byte[1024];
            int countRx = 0;
            status = serial.Polling(bufferTx, bufferTx.Length, ref bufferRx, ref countRx);
            // countRx limits the hex dump to the bytes Polling reports, so a failed poll that sets
            // it to 0 prints nothing.
            Console.WriteLine("Polling {0}: {1}", status, BitConverter.ToString(bufferRx, 0, countRx));

            serial.Close();
            return 0;
        }
    }
}
