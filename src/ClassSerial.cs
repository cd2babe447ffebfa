/*
 * Wraps a SerialPort for request and reply exchanges. Polling writes a request and then blocks
 * until the reply ends or a timeout passes. Meanwhile the DataReceived handler, running on the
 * port's event thread, appends incoming bytes to the shared static RxPck buffer. A reply counts as
 * finished once 40 ms pass with no new data: each received chunk restarts that silence timer on a
 * fresh thread, and when the timer expires it sets whRcvRx, which releases the thread Polling
 * waits on. whLckTransferRx keeps Polling and the handler from using IndexRx, RxCount and RxPck at
 * the same time.
 */
using System;
using System.Threading;
using System.IO.Ports;

namespace WindowsFormsApplication1
{
    class ClassSerial
    {
        SerialPort SerialPort1 = new SerialPort();
        private string PortNameSelected;
        private int PortOpen;
        /// <summary>
        /// Milliseconds Polling waits for a reply to end before it gives up and returns -1; the
        /// constructor sets it to 1000.
        /// </summary>
        private int TimeoutRcvPck;

        /// <summary>
        /// Static, so every instance shares it. IndexRx is the next write position in it and
        /// RxCount the number of bytes received in the current transfer.
        /// </summary>
        private static Byte[] RxPck = new Byte[1024];
        /// <summary>
        /// Set means the current reply is finished or no transfer is waiting. It starts set so the
        /// first Polling is not blocked.
        /// </summary>
        private static ManualResetEvent whRcvRx = new ManualResetEvent(true);
        // The transfer lock resets itself as WaitOne lets one thread through, so Polling and the
        // receive handler cannot both pass it.
        private static AutoResetEvent whLckTransferRx = new AutoResetEvent(true);
        /// <summary>
        /// Setting whTimeoutFragmentRx cancels a pending silence timer. whTimeoutFragRxEnd is set
        /// once that timer thread has finished, and it starts set so the first chunk need not wait
        /// for it.
        /// </summary>
        private static ManualResetEvent whTimeoutFragmentRx = new ManualResetEvent(false);
        private static ManualResetEvent whTimeoutFragRxEnd = new ManualResetEvent(true);

        private static int IndexRx;
        private static int RxCount;
        /// <summary>
        /// Set to 1 while a transfer awaits its reply; only then does the handler start silence
        /// timers.
        /// </summary>
        private static Byte EnableRxFlagmentThread;
        /// <summary>
        /// Counts back-to-back DataReceived events that found no bytes; any event that reads data
        /// sets it back to 0.
        /// </summary>
        private static Byte TimeRcvZeroData;

        public ClassSerial()
        {
            SerialPort1.BaudRate = 115200;
            SerialPort1.Parity = Parity.None;
            SerialPort1.DataBits = 8;
            SerialPort1.StopBits = StopBits.One;
            SerialPort1.ReadTimeout = 500;
            SerialPort1.WriteTimeout = 500;
            SerialPort1.WriteBufferSize = 1024;
            SerialPort1.ReadBufferSize = 1024;
            SerialPort1.Handshake = Handshake.None;
            EnableRxFlagmentThread = 0;
            TimeRcvZeroData = 0;
            TimeoutRcvPck = 1000;
            SerialPort1.DataReceived += new SerialDataReceivedEventHandler(Serial_DataReceived);
            SerialPort1.ErrorReceived += new SerialErrorReceivedEventHandler(Serial_ErrorReceived);
            IndexRx = 0;
        }

        public string[] CheckAvailablePort()
        {
            return SerialPort.GetPortNames();
        }

        /// <summary>
        /// Returns -1 if this same port is already open, 1 if the port opened and 0 if it did not.
        /// Another open port is closed first, and exceptions from opening are only written to the
        /// console.
        /// </summary>
        public int Open(string PortName)
        {
            if (PortOpen == 1)
            {
                if (PortNameSelected == PortName)
                {
                    return -1;
                }
                else
                {
                    try
                    {
                        SerialPort1.Close();
                    }
                    catch (Exception)
                    {
                    }

                    PortOpen = 0;
                }
            }

            try
            {
                SerialPort1.PortName = PortName;
                SerialPort1.Open();
            }
            catch (Exception e)
            {
                Console.WriteLine("{0} Exception caught.", e);
            }

            if (SerialPort1.IsOpen == true)
            {
                PortNameSelected = PortName;
                PortOpen = 1;
                Console.WriteLine("Open Comport");
                return 1;
            }
            else
            {
                PortOpen = 0;
                return 0;
            }
        }

        /// <summary>
        /// Returns 1 when the port is closed (also when Close throws), -1 if it still reports open,
        /// and 0 if it was not open.
        /// </summary>
        public int Close()
        {
            if (PortOpen == 1)
            {
                try
                {
                    SerialPort1.Close();
                }
                catch (Exception)
                {
                    PortOpen = 0;
                    return 1;
                }

                if (SerialPort1.IsOpen == true)
                {
                    return -1;
                }
                else
                {
                    PortOpen = 0;
                    Console.WriteLine("Close Comport");
                    return 1;
                }
            }
            else
            {
                return 0;
            }
        }

        public int PollingStr(string Tx, ref string Rx)
        {
            if (PortOpen == 0)
            {
                Rx = "";
                return 0;
            }

            // The text is sent and its reply decoded in the port's Encoding, as SerialPort.Write(string)
            // does, and the transfer itself runs through Polling.
            Byte[] bufferTx = SerialPort1.Encoding.GetBytes(Tx);
            // Sized like RxPck, so a full 1024-byte reply fits.
            Byte[] bufferRx = new Byte[RxPck.Length];
            int countRx = 0;
            int status = Polling(bufferTx, bufferTx.Length, ref bufferRx, ref countRx);
            Rx = SerialPort1.Encoding.GetString(bufferRx, 0, countRx);
            return status;
        }

        /// <summary>
        /// Returns 1 with the reply copied out, 0 if the port is not open or the write failed, and
        /// -1 on timeout with ReturnCountRx set to 0.
        /// </summary>
        public int Polling(Byte[] bufferTx, int countTx, ref Byte[] ReturnBufferRx, ref int ReturnCountRx)
        {
            if (PortOpen == 0)
            {
                ReturnCountRx = 0;
                return 0;
            }

            whLckTransferRx.WaitOne();
            whLckTransferRx.Reset();
            // clear recieve thread wait
            whRcvRx.WaitOne();
            // Arming whRcvRx here makes the waiter thread block until the silence timer or the
            // timeout sets it.
            whRcvRx.Reset();

            // These are cleared before the write so the reply's first byte lands at RxPck[0]. The
            // lock is held, so the handler cannot append anything in between.
            IndexRx = 0;
            RxCount = 0;
            EnableRxFlagmentThread = 1;
            try
            {
                SerialPort1.Write(bufferTx, 0, countTx);
            }
            catch (Exception)
            {
                // A failed write closes the port, so later calls return 0 until Open succeeds.
                // whRcvRx is set again so the first transfer after that does not wait on it.
                whRcvRx.Set();
                whLckTransferRx.Set();
                Close();
                return 0;
            }

            // Releasing the lock lets the handler store reply bytes while this thread waits.
            whLckTransferRx.Set();

            if (RunThreadRcvRx() == 0)
            {
                ReturnCountRx = 0;
                whLckTransferRx.Set();
                // timeout 
                return -1;
            }

            // Retaking the lock keeps the handler from changing RxPck during the copy.
            whLckTransferRx.WaitOne();
            whLckTransferRx.Reset();

            // For example, 300 bytes received into a 256-byte buffer copies 256 and drops the
            // rest. A null buffer copies nothing but still returns 1.
            int copyCount = Math.Min(RxCount, ReturnBufferRx == null ? 0 : ReturnBufferRx.Length);
            for (int i = 0; i < copyCount; i++)
            {
                ReturnBufferRx[i] = RxPck[i];
            }
            ReturnCountRx = copyCount;
            IndexRx = 0;
            RxCount = 0;
            EnableRxFlagmentThread = 0;

            whLckTransferRx.Set();
            return 1;
        }

        /// <summary>
        /// Returns 1 if whRcvRx is set within TimeoutRcvPck. Otherwise it sets whRcvRx itself to
        /// free the waiter, joins it and returns 0. Either way whRcvRx is left set, so the next
        /// Polling passes its WaitOne.
        /// </summary>
        private int RunThreadRcvRx()
        {
            Thread myThread = new Thread(ThreadWaitRcvRx);
            if (myThread == null)
            {
                return 0;
            }
            myThread.IsBackground = true;
            myThread.Start();
            if (myThread.Join(TimeSpan.FromMilliseconds(TimeoutRcvPck)))
            {
                return 1;
            }
            whRcvRx.Set();
            myThread.Join();

            return 0;
        }

        private void ThreadWaitRcvRx()
        {
            whRcvRx.WaitOne();
        }

        /// <summary>
        /// If 40 ms pass without whTimeoutFragmentRx being set, the reply is treated as complete
        /// and whRcvRx is set. In both cases whTimeoutFragRxEnd tells the handler this timer has
        /// exited.
        /// </summary>
        private void ThreadWaitFlagmentRx()
        {
            int Timeout_ms = 40;
            if (!whTimeoutFragmentRx.WaitOne(Timeout_ms, true))
            {
                whRcvRx.Set();
            }
            whTimeoutFragRxEnd.Set();
        }

        private void Serial_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            int rxcnt = 0;
            whLckTransferRx.WaitOne();
            whLckTransferRx.Reset();
            // get count in stream
            rxcnt = SerialPort1.BytesToRead;

            if (rxcnt == 0)
            {
                if (EnableRxFlagmentThread == 1)
                {
                    TimeRcvZeroData++;
                    // On the second empty event in a row, the pending timer is stopped without
                    // marking the reply finished, and the handler waits for that timer thread to
                    // exit.
                    if (TimeRcvZeroData == 2)
                    {
                        whTimeoutFragmentRx.Set();
                        whTimeoutFragRxEnd.WaitOne();
                    }
                }
                whLckTransferRx.Set();
                return;
            }
            TimeRcvZeroData = 0;

            // For example, with IndexRx at 1000 and 50 bytes waiting, the space is 24, so 24 bytes
            // are read and the other 26 are discarded.
            int space = RxPck.Length - IndexRx;
            int toRead = Math.Min(rxcnt, space);
            if (toRead > 0)
            {
                int readCount = SerialPort1.Read(RxPck, IndexRx, toRead);
                IndexRx += readCount;
                RxCount += readCount;
            }
            if (rxcnt > toRead)
            {
                // bytes beyond the receive buffer capacity are dropped
                SerialPort1.DiscardInBuffer();
            }

            // Restarts the silence timer: the running timer is cancelled, its exit is awaited, and
            // both events are rearmed before a new one starts. With chunks at 0 ms and 10 ms, the
            // second chunk cancels the first timer, so the reply ends at about 50 ms.
            if (EnableRxFlagmentThread == 1)
            {
                whTimeoutFragmentRx.Set();
                whTimeoutFragRxEnd.WaitOne();
                whTimeoutFragRxEnd.Reset();
                whTimeoutFragmentRx.Reset();
                Thread myThread = new Thread(ThreadWaitFlagmentRx);
                if (myThread == null)
                {
                    return;
                }
                myThread.IsBackground = true;
                myThread.Start();
            }
            whLckTransferRx.Set();
        }

        /// <summary>
        /// Serial errors change no state here.
        /// </summary>
        private void Serial_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
        }
    }
}
