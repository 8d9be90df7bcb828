/*
 * Owns the serial link to a multi-position dock through the FTDI driver. A background thread finds
 * the dock, opens its COM port at 115200 baud and polls positions 4 down to 0 over and over,
 * publishing the dosimeters it finds through DosimeterListUpdated. ConnectAndPerform pauses that
 * polling, selects one position, may raise both ends to 460800 baud, runs the caller's operation
 * on the shared port, then restores 115200 and resumes polling. Two auto-reset events hand the
 * port between the scan thread and the connecting task, and Dispose waits for the connection slot
 * and stops the scan before it closes the port.
 */
using FTD2XX_NET;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using System.Threading.Tasks;


namespace pelmeDex
{
    public class Dock : IDisposable
    {
        /// <summary>
        /// Held around each single-position probe in ScanLoop and around shutdown in Dispose, so
        /// the port can't be closed halfway through a probe.
        /// </summary>
        private object serialPortLock = new object();
        /// <summary>
        /// CancelAsyncTask cancels and replaces this source whenever a new connection starts, so
        /// the operation that was running before sees its token cancelled.
        /// </summary>
        private CancellationTokenSource currentConnection = new CancellationTokenSource();
        /// <summary>
        /// Starts signalled so the first ConnectAndPerform can proceed; being auto-reset, it admits
        /// one waiter at a time until the outer finally sets it again.
        /// </summary>
        private AutoResetEvent connectionEvent = new AutoResetEvent(true);
        /// <summary>
        /// Starts signalled so polling begins as soon as the port opens; the scan loop sets it
        /// again after a pass that ended while scanning was still true.
        /// </summary>
        private AutoResetEvent startScanningEvent = new AutoResetEvent(true);
        /// <summary>
        /// Set by the scan loop once it leaves its polling loop with scanning false; StopScan
        /// blocks on it.
        /// </summary>
        private AutoResetEvent stopScanningEvent = new AutoResetEvent(false);
        private bool scanning = true;
        private SerialPort serialPort;
        private FTDI myFtdiDevice = null;
        private Thread scanThread;
        private bool scanInProgress;
        private bool scanSuccess;
        private bool shuttingDown;
        /// <summary>
        /// Default read timeout in milliseconds, restored after the 50 ms probes and after
        /// custom-timeout reads.
        /// </summary>
        const int TIMEOUT = 10000;
        /// <summary>
        /// Each scan pass replaces this list with a new one instead of changing it in place.
        /// </summary>
        List<DosimeterIdentifier> dosimeters = new List<DosimeterIdentifier>();

        public delegate void DosimeterListUpdatedEventHandler(List<DosimeterIdentifier> dosimeters);
        public event DosimeterListUpdatedEventHandler DosimeterListUpdated;

        public class ConnectFailedException : Exception
        {
            public ConnectFailedException() { }
        }

        /// <summary>
        /// Runs on a pool thread while it holds the port alone; it receives the connection's token
        /// so it can check for cancellation.
        /// </summary>
        public delegate object ConnectedDosimeterOperation(CancellationToken token);

        public Dock()
        {
            // Start scanning for Docks for the life of the application
            scanThread = new Thread(Run) { Name = "Scan Thread" };
            scanThread.Start();
        }

        /// <summary>
        /// Always returns true; a failed write surfaces as an exception from SerialPort.
        /// </summary>
        public bool WriteToDosimeter(string s)
        {
            serialPort.Write(s);
            return true;
        }

        public bool WriteToDosimeter(byte[] data)
        {
            serialPort.Write(data, 0, data.Length);
            return true;
        }

        public string ReadFromDosimeter()
        {
            return serialPort.ReadLine();
        }

        /// <summary>
        /// The finally block puts back the default timeout even when ReadLine throws a
        /// TimeoutException.
        /// </summary>
        public string ReadFromDosimeterWithTimeout(int timeout)
        {
            serialPort.ReadTimeout = timeout;

            try
            {
                return serialPort.ReadLine();
            }
            finally
            {
                serialPort.ReadTimeout = TIMEOUT;
            }
        }

        /// <summary>
        /// Reads byte by byte up to and including a CR (0x0d), then reads one more byte and drops
        /// it. For example, the bytes 41 42 0D 0A return [41, 42, 0D]. If no CR arrives, ReadByte
        /// throws once the read timeout expires.
        /// </summary>
        public List<Byte> ReadBinaryFromDosimeter()
        {
            byte lastByte = 0x00;
            List<Byte> result = new List<byte>();

            while (lastByte != 0x0d)
            {
                lastByte = (byte)serialPort.ReadByte();
                result.Add(lastByte);
            }

            // Read final LF
            serialPort.ReadByte();
            return result;
        }

        public int GetNumDosimeters()
        {
            return dosimeters.Count;
        }

        /// <summary>
        /// Returns the list from the latest finished pass; a later pass replaces the field, so a
        /// list already handed out doesn't change.
        /// </summary>
        public List<DosimeterIdentifier> GetDosimeters()
        {
            return dosimeters;
        }

        /// <summary>
        /// Clears scanning so the polling loop ends after its current pass, then blocks until the
        /// loop confirms it has stopped.
        /// </summary>
        private void StopScan()
        {
            if (serialPort != null)
            {
                scanning = false;
                stopScanningEvent.WaitOne();
            }
        }

        /// <summary>
        /// Cancels the previous connection's token before creating a fresh source; the token
        /// returned belongs to the new caller.
        /// </summary>
        public CancellationToken CancelAsyncTask()
        {
            currentConnection.Cancel();
            currentConnection = new CancellationTokenSource();
            return currentConnection.Token;
        }

        // Called when the dosimeter is reset by the user
        public void OnDosimeterReset()
        {
            // Return baud rate to 115200
            serialPort.BaudRate = 115200;
        }

        /// <summary>
        /// The returned task completes with the operation's result. The baud-rate exchange sends a
        /// bare CR and discards the reply line, then sends the baudrate command; any answer other
        /// than "?" switches the meter and then the port to 460800. Failure to select the position
        /// throws ConnectFailedException.
        /// </summary>
        public async Task<object> ConnectAndPerform(DosimeterIdentifier id, ConnectedDosimeterOperation operation)
        {
            // Cancel any currently running task
            var token = CancelAsyncTask();

            return await Task.Run(() =>
            {
                object result = null;
                var hiBaud = false;

                // The wait happens inside the task, so the calling thread isn't blocked. A task
                // queued behind another may already be cancelled by then, and the check below ends
                // it before it touches the port.
                connectionEvent.WaitOne();
                id.IsBusy = true;
                try
                {
                    token.ThrowIfCancellationRequested();

                    StopScan();
                    try
                    {
                        if (!SelectDevice(id.DockPosition))
                        {
                            throw new ConnectFailedException();
                        }

                        WriteToDosimeter("\r");
                        ReadFromDosimeter();
                        WriteToDosimeter("baudrate\r");

                        hiBaud = ReadFromDosimeter().TrimEnd() != "?";

                        if (hiBaud)
                        {
                            WriteToDosimeter("baudrate 460800\r");
                            ReadFromDosimeter();
                            serialPort.BaudRate = 460800;
                        }

                        result = operation(token);
                    }
                    finally
                    {
                        try
                        {
                            // The meter is asked to return to 115200 only while the port is still
                            // at the high rate; after OnDosimeterReset has set the port back to
                            // 115200, the command is skipped.
                            if (hiBaud && serialPort.BaudRate != 115200)
                            {
                                WriteToDosimeter("baudrate 115200\r");
                                ReadFromDosimeter();
                            }
                        }
                        finally
                        {
                            // The port goes back to 115200 and scanning resumes even when the
                            // meter no longer answers.
                            if (hiBaud)
                                serialPort.BaudRate = 115200;
                            // Resume background scanning when finished
                            StartScan();
                        }
                    }

                    // A cancellation that arrived during the operation surfaces here as an
                    // OperationCanceledException after cleanup, and the result is discarded.
                    token.ThrowIfCancellationRequested();

                }
                finally
                {
                    // Clears the busy flag and frees the connection slot after success, failure or
                    // cancellation alike.
                    id.IsBusy = false;
                    connectionEvent.Set();
                }
                return result;
            });
        }

        /// <summary>
        /// The order matters: cancel, wait for the connection slot so no operation is using the
        /// port, stop the scan, then, under the lock, set shuttingDown, select position 0 and close
        /// the port. Setting startScanningEvent wakes the scan loop if it is waiting, so it finds
        /// the port null and returns; Run then sees shuttingDown and ends.
        /// </summary>
        public void Dispose()
        {
            CancelAsyncTask();

            connectionEvent.WaitOne();

            StopScan();
            lock (serialPortLock)
            {
                shuttingDown = true;

                if (serialPort != null)
                {
                    if (serialPort.IsOpen)
                    {
                        Console.WriteLine("Shutting down; trying to select position 0");
                        SelectDevice(0);
                        serialPort.Close();
                    }

                    serialPort = null;

                    startScanningEvent.Set();
                }
            }
        }

        private void StartScan()
        {
            if (serialPort != null)
            {
                scanning = true;
                startScanningEvent.Set();
            }
        }

        /// <summary>
        /// Retries once a second while no dock is found or the port won't open, and stops once
        /// shuttingDown is set.
        /// </summary>
        private void Run()
        {
            while (true && !shuttingDown)
            {
                ScanLoop();

                Thread.Sleep(1000);
            }
        }

        private void ScanLoop()
        {
            string port = FindDock();

            if (port == null)
            {
                Console.WriteLine("Could not initialize FTDI");
                return;
            }

            if (SerialInit(port) == false)
            {
                Console.WriteLine("Could not open serial port");
                return;
            }

            while (serialPort != null && serialPort.IsOpen)
            {
                startScanningEvent.WaitOne();
                try
                {
                    // Each pass probes every position under the lock with a 50 ms timeout, so
                    // empty positions fail fast. Any exception from one probe is swallowed, so the
                    // other positions are still tried.
                    while (scanning && serialPort != null && serialPort.IsOpen)
                    {
                        List<DosimeterIdentifier> newDosimeters = new List<DosimeterIdentifier>();

                        for (int i = 4; i >= 0; --i)
                        {
                            lock (serialPortLock)
                            {
                                serialPort.ReadTimeout = 50;

                                try
                                {
                                    if (SelectDevice(i))
                                    {
                                        DosimeterIdentifier id = DosimeterManager.Instance.CheckPresence(i);

                                        if (id != null)
                                        {
                                            newDosimeters.Add(id);
                                        }
                                    }
                                }
                                catch (Exception) { }

                                serialPort.ReadTimeout = TIMEOUT;
                            }
                        }

                        dosimeters = newDosimeters;

                        // Raised on the scan thread, and on every pass, even when the list hasn't
                        // changed.
                        DosimeterListUpdated?.Invoke(newDosimeters);

                        // Wait a little bit before starting next scan
                        Thread.Sleep(100);
                    }
                }
                catch (NullReferenceException e)
                {
                    Console.WriteLine("Scan thread exception: {0}", e);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Scan thread exception: {0}", e);
                }

                // The polling loop ended while still scanning, so it stopped because of an
                // exception; setting the event restarts polling at once. Otherwise a stop was
                // requested, and this acknowledges it to StopScan.
                if (scanning)
                {
                    startScanningEvent.Set();
                }
                else
                {
                    stopScanningEvent.Set();
                }
            }
        }

        public bool ScanInProgress()
        {
            return scanInProgress;
        }

        public bool ScanSuccess()
        {
            return scanSuccess;
        }

        /// <summary>
        /// The current position is read from the three modem-status lines, inverted and weighted CD
        /// 4, DSR 2, CTS 1. For example, CDHolding false, DsrHolding true and CtsHolding false give
        /// 4 + 0 + 1 = 5. While the position doesn't match, RTS is pulsed (toggled twice) and the
        /// lines are read again. The method fails after 9 pulses, and it succeeds at once without a
        /// pulse if the dock already shows s.
        /// </summary>
        public bool SelectDevice(int s)
        {
            int tries = 0;
            int Status = Convert.ToInt32(!serialPort.CDHolding) * 4 + Convert.ToInt32(!serialPort.DsrHolding) * 2 +
                        Convert.ToInt32(!serialPort.CtsHolding);


            while (Status != s)
            {
                serialPort.RtsEnable = !serialPort.RtsEnable;           // A lot of hacks around handshaking
                serialPort.RtsEnable = !serialPort.RtsEnable;

                Status = Convert.ToInt32(!serialPort.CDHolding) * 4 + Convert.ToInt32(!serialPort.DsrHolding) * 2 +
                            Convert.ToInt32(!serialPort.CtsHolding);
                tries++;


                if (tries > 8)
                    return false;

            }

            // Drops bytes left over from the previous position so that they can't be read as this
            // dosimeter's reply.
            serialPort.DiscardInBuffer();
            serialPort.DiscardOutBuffer();

            return true;
        }

        /// <summary>
        /// Opens the port as 8 data bits, no parity, one stop bit at 115200 baud with the default
        /// timeout; on failure the field is left null and false is returned.
        /// </summary>
        private bool SerialInit(string port)
        {
            serialPort = new SerialPort();

            if (serialPort != null)
            {
                serialPort.PortName = port;
                serialPort.DataBits = 8;
                serialPort.Parity = Parity.None;
                serialPort.StopBits = StopBits.One;
                serialPort.BaudRate = 115200;
                serialPort.ReadTimeout = TIMEOUT;

                try
                {
                    serialPort.Open();
                    serialPort.DiscardOutBuffer();          // Make sure no random crap is in queues
                    serialPort.DiscardInBuffer();           // after we take control

                }
                catch (Exception)
                {
                    Console.WriteLine("ERROR! Could not open serial port.");
                    // No scan loop runs on this port, so StopScan must not wait for one.
                    serialPort = null;
                    return false;
                }
            }
            else
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A device with the first ID is accepted as soon as it opens by serial number. One with
        /// the second ID is accepted only if its X-series EEPROM manufacturer and description
        /// strings match; otherwise it is closed again. An accepted device stays open so that
        /// ConfigureDock and GetCOMPort can use it.
        /// </summary>
        private bool IsDock(FTDI.FT_DEVICE_INFO_NODE device)
        {
            if (device.ID == 0x04036001)        // Look for initial FTDI devices connect to Dock interface USB port
            {
                if (myFtdiDevice.OpenBySerialNumber(device.SerialNumber) == FTDI.FT_STATUS.FT_OK)
                {
                    return true;
                }
            }
            else
            {
                if (device.ID == 0x04036015)    // Secondary FTDI device, can it be the dock?
                {
                    if (myFtdiDevice.OpenBySerialNumber(device.SerialNumber) == FTDI.FT_STATUS.FT_OK)
                    {
                        FTDI.FT_XSERIES_EEPROM_STRUCTURE ee = new FTDI.FT_XSERIES_EEPROM_STRUCTURE();

                        if (myFtdiDevice.ReadXSeriesEEPROM(ee) == FTDI.FT_STATUS.FT_OK)
                        {
                            if (ee.Manufacturer.Trim() == "VELVEVIO" && ee.Description.Trim() == "NoiseChek Dock")
                            {
                                return true;
                            }
                        }
                        myFtdiDevice.Close();
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Resets the bit mode with a zero mask and sets 115200 baud on the device IsDock opened;
        /// any status other than FT_OK makes it fail.
        /// </summary>
        private bool ConfigureDock()
        {
            // Reset bit mode
            FTDI.FT_STATUS status = myFtdiDevice.SetBitMode(0, 0x00);

            if (status != FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }

            // Set baud rate to 115200
            status = myFtdiDevice.SetBaudRate(115200);

            if (status != FTDI.FT_STATUS.FT_OK)
            {
                return false;
            }

            return true;
        }



        /// <summary>
        /// The first enumerated device that passes IsDock and ConfigureDock and reports a COM port
        /// wins. Its driver handle is closed before SerialPort opens that COM port. Returns null
        /// when no device qualifies or enumeration fails.
        /// </summary>
        private string FindDock()
        {
            uint numDev = 0;
            string comPort = null;

            myFtdiDevice = new FTDI();

            // Find how many FTDI devices are attached
            if (myFtdiDevice.GetNumberOfDevices(ref numDev) == FTDI.FT_STATUS.FT_OK)
            {
                if (numDev > 0)
                {
                    // Allocate storage for device info list
                    FTDI.FT_DEVICE_INFO_NODE[] ftdiDeviceList = new FTDI.FT_DEVICE_INFO_NODE[numDev];

                    // Populate our device list
                    if (myFtdiDevice.GetDeviceList(ftdiDeviceList) == FTDI.FT_STATUS.FT_OK)
                    { 
                        foreach (FTDI.FT_DEVICE_INFO_NODE device in ftdiDeviceList)
                        {
                            if (IsDock(device) == true)
                            {
                                if (ConfigureDock() == true)
                                {
                                    if (myFtdiDevice.GetCOMPort(out comPort) == FTDI.FT_STATUS.FT_OK)
                                    {
                                        myFtdiDevice.Close();
                                        return comPort;
                                    }
                                }

                                myFtdiDevice.Close();
                            }
                        }
                    }
                }
            }
            return null;
        }
    }
}
