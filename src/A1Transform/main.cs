/*
 * Loads a program image from a file, finds a device on a bus reached through a TCP hub, and writes
 * the image into it while the form shows progress. LoadProgram checks the file and parses it on
 * the UI thread into _programdata and _loadaddress. ConnectHardware then starts a worker thread
 * that scans bus addresses with ProbeHardware; once a device answers, StartProgramming runs a
 * second worker that switches the hub into programming mode, sends the image in 64-byte chunks,
 * waits for verification and reads back the new device type. Every byte sent or received goes
 * through Send and Receive on the shared _link, and ExtractPackets splits the replies into frames.
 * The threads coordinate through the bool flags below, and UI updates from workers go back through
 * _isc.
 */
namespace A1Transform {
    using System;
    using System.IO;
    using System.Net;
    using System.Net.Sockets;
    using System.Linq;
    using System.Collections.Generic;
    using System.Windows.Forms;
    using System.Threading;
    using System.Reflection;

    internal partial class MainForm : Form {

        private string _localdir;
        /// <summary>
        /// UI synchronization context, captured in the constructor. Worker threads use Post to
        /// queue UI updates and Send when they must wait for the UI change, as when the search loop
        /// increments the bus address.
        /// </summary>
        private SynchronizationContext _isc;
        /// <summary>
        /// Host byte order. It decides whether multi-byte fields are copied as they are or
        /// reversed, so that both the file header and the outgoing address bytes end up in
        /// little-endian order.
        /// </summary>
        private bool _le = BitConverter.IsLittleEndian;
        /// <summary>
        /// Starts at 10 s for the first connect. Send then overwrites it with the measured connect
        /// time, at least 500 ms, and it is reused as the socket timeouts and as the unit of many
        /// Thread.Sleep pauses, so those pauses scale with link latency.
        /// </summary>
        private int _connecttimeout = 10000;
        /// <summary>
        /// The whole image file minus its trailing checksum byte, header included. StartProgramming
        /// sends it from offset 0.
        /// </summary>
        private byte[] _programdata;
        /// <summary>
        /// 24-bit device memory address taken from header bytes 57–59. The first write goes here,
        /// each later 64-byte chunk goes at this address plus its offset, and the verification
        /// command carries it.
        /// </summary>
        private uint _loadaddress;
        /// <summary>
        /// Number of receive attempts per request in ProbeHardware and SendArray before the request
        /// counts as unanswered.
        /// </summary>
        private int _attemptcount = 5;
        private bool _programloaded;
        /// <summary>
        /// Set when a search starts and cleared on abort or close. The search loop in
        /// ConnectHardware and every waiting loop in SendArray test it, so clearing it makes them
        /// exit.
        /// </summary>
        private bool _searchallowed;
        /// <summary>
        /// True while a search or programming session is active. It also decides whether
        /// ConnectHardware starts a session or stops the running one.
        /// </summary>
        private bool _hardwareinoperation;
        /// <summary>
        /// Set once ProbeHardware finds a device. The programming loops run only while both this
        /// and _hardwareinoperation are true.
        /// </summary>
        private bool _hardwareconnected;
        /// <summary>
        /// Reused flag. It is set while waiting for the device's programming-mode event, cleared
        /// when the event arrives, set again when the verify command is acknowledged, and cleared
        /// when verification ends.
        /// </summary>
        private bool _eventwait;
        /// <summary>
        /// Taken from bit 3 of status byte 5. SendArray refuses to continue when the bit is set.
        /// </summary>
        private bool _cryptomode;
        /// <summary>
        /// Set only after the whole write, verify and exit sequence succeeds. The UI uses it to
        /// choose between the success text and the failure text.
        /// </summary>
        private bool _complete;

        /// <summary>
        /// The one TCP connection to the hub. Send replaces it when it is missing, disconnected or
        /// points to another IP.
        /// </summary>
        private Socket _link;

        /// <summary>
        /// Description of the connected device type. It is set when probing and cleared after
        /// writing, then set again from the type the device reports.
        /// </summary>
        private DeviceTypeDesc _devicedesc;

        /// <summary>
        /// Fills FirmwareToDesc, which maps the type byte a device reports to the hub type byte and
        /// display name used in commands and messages. Adding a key twice would throw
        /// ArgumentException, so every key must be unique.
        /// </summary>
        internal MainForm() {
            this.InitializeComponent();
            this.FirmwareToDesc.Add(96, new DeviceTypeDesc(17, "A1G"));
            this.FirmwareToDesc.Add(112, new DeviceTypeDesc(7, "A1D"));
            this.FirmwareToDesc.Add(113, new DeviceTypeDesc(8, "A1T"));
            this.FirmwareToDesc.Add(120, new DeviceTypeDesc(8, "A1TC"));
            this.FirmwareToDesc.Add(114, new DeviceTypeDesc(9, "A1F"));
            this.FirmwareToDesc.Add(133, new DeviceTypeDesc(14, "A1U"));
            this.FirmwareToDesc.Add(125, new DeviceTypeDesc(18, "A1L"));
            this.FirmwareToDesc.Add(115, new DeviceTypeDesc(8, "A1С"));
            this.FirmwareToDesc.Add(255, new DeviceTypeDesc(14, "A1"));
            // Leading zeros do not make C# integer literals octal, so 086 is the decimal key 86.
            this.FirmwareToDesc.Add(086, new DeviceTypeDesc(07, "A1D-L56"));
            this.FirmwareToDesc.Add(083, new DeviceTypeDesc(07, "A1D-L53"));
            this.FirmwareToDesc.Add(034, new DeviceTypeDesc(09, "A1A"));
            this.FirmwareToDesc.Add(116, new DeviceTypeDesc(09, "A1Н"));
            this.FirmwareToDesc.Add(118, new DeviceTypeDesc(09, "A1НT"));
            this.FirmwareToDesc.Add(121, new DeviceTypeDesc(07, "A1DD"));
            this.FirmwareToDesc.Add(117, new DeviceTypeDesc(09, "A1DM"));
            this.FirmwareToDesc.Add(119, new DeviceTypeDesc(09, "A1FF"));
            this.FirmwareToDesc.Add(122, new DeviceTypeDesc(09, "A1DP"));
            this.FirmwareToDesc.Add(123, new DeviceTypeDesc(09, "A1DC"));
            this.FirmwareToDesc.Add(124, new DeviceTypeDesc(09, "A1DT"));
            this.FirmwareToDesc.Add(127, new DeviceTypeDesc(08, "A1TX"));
            this.FirmwareToDesc.Add(128, new DeviceTypeDesc(09, "A1DQ"));
            this.FirmwareToDesc.Add(129, new DeviceTypeDesc(09, "A1TEST"));
            this.FirmwareToDesc.Add(130, new DeviceTypeDesc(09, "A1FE"));
            this.FirmwareToDesc.Add(132, new DeviceTypeDesc(08, "A1TT"));
            this.FirmwareToDesc.Add(134, new DeviceTypeDesc(08, "A1TQ"));
            this.FirmwareToDesc.Add(135, new DeviceTypeDesc(08, "A1TCQ"));
            this.FirmwareToDesc.Add(136, new DeviceTypeDesc(09, "A1LQ"));
            this.FirmwareToDesc.Add(137, new DeviceTypeDesc(07, "A1DDQ"));
            this.FirmwareToDesc.Add(139, new DeviceTypeDesc(09, "A1S"));
            this.FirmwareToDesc.Add(140, new DeviceTypeDesc(09, "A1DMQ"));
            this._localdir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            // Read after InitializeComponent. Creating the form's controls installs the Windows
            // Forms synchronization context on this thread, so Current is not null here.
            this._isc = SynchronizationContext.Current;
        }

        /// <summary>
        /// Writes the bytes to a new temporary file and returns its path, or null when creating or
        /// writing the file fails.
        /// </summary>
        private string ResourceOffloadFile(byte[] p) {
            string r = null;
            try {
                // GetTempFileName already creates an empty file, which is why the stream below can
                // use FileMode.Open.
                r = Path.GetTempFileName();
                using (FileStream fs = new FileStream(r, FileMode.Open, FileAccess.Write)) {
                    fs.Write(p, 0, p.Length);
                    fs.Flush();
                }
            }
            catch (Exception) {
                r = null;
            }
            return r;
        }

        private void LoopProgramVideo(object o, EventArgs a) {
        }

        private void LoopHardwareVideo(object o, EventArgs a) {
        }

        private void LoopProgressVideo(object o, EventArgs a) {
        }

        /// <summary>
        /// Appends num as two little-endian bytes whatever the host order is: 0x1234 is added as 34
        /// 12.
        /// </summary>
        private static void AddTwoBytesFromInt(ref List<byte> bl, ushort num) {
            bl.AddRange(BitConverter.IsLittleEndian ? BitConverter.GetBytes(num) : BitConverter.GetBytes(num).Reverse());
        }

        /// <summary>
        /// Appends the low three bytes of num in little-endian order. On a big-endian host GetBytes
        /// gives b3 b2 b1 b0, Skip(1) drops b3, and Reverse yields b0 b1 b2. For 0x012345 both
        /// paths add 45 23 01.
        /// </summary>
        private static void AddThreeBytesFromInt(ref List<byte> bl, uint num) {
            bl.AddRange(BitConverter.IsLittleEndian ? BitConverter.GetBytes(num).Take(3) : BitConverter.GetBytes(num).Skip(1).Take(3).Reverse());
        }

        /// <summary>
        /// Reads a control's Text from any thread. Off the UI thread it calls itself again through
        /// Invoke and blocks until the UI thread returns the value.
        /// </summary>
        private string GetControlText(Control control) {
            if (this.InvokeRequired) {
                return (string)this.Invoke(new GetControlTextDelegate(GetControlText), new object[] { control });
            }
            else {
                return control.Text;
            }
        }

        /// <summary>
        /// After the user picks a file, the search button is disabled and any open hub connection
        /// is closed, so the next Send opens a fresh one. LoadProgram then validates the file.
        /// </summary>
        private void button1_Click(object sender, EventArgs e) {
            if (this.FD.ShowDialog() == DialogResult.OK) {
                this.button2.Enabled = false;
                try {
                    // Close errors are ignored, because the connection is being dropped in any
                    // case.
                    if (this._link != null && this._link.Connected) {
                        this._link.Close();
                    }
                }
                catch {
                }
                this.LoadProgram();
            }
        }

        /// <summary>
        /// Validates the chosen file and splits out its header fields. The search controls are
        /// enabled only after a 2 s delay thread posts back. On any failure the program state is
        /// cleared and the exception message goes to the status bar.
        /// </summary>
        private void LoadProgram() {
            try {
                // Blocks another file choice and clears the progress group while the file is
                // checked.
                this.button1.Enabled = this.ProgressUIBlock.Enabled = false;
                this._programloaded = false;
                // Queued instead of run directly, so the label is cleared after any UI work
                // already waiting in the queue.
                this._isc.Post((object a) => {
                    this.label4.Text = string.Empty;
                    this.ProgressUIBlock.Enabled = false;
                }, null);
                using (FileStream fs = new FileStream(this.FD.FileName, FileMode.Open, FileAccess.Read, FileShare.Read)) {
                    try {
                        this._programdata = new byte[fs.Length];
                        // One Read call must return the whole file. A short read is treated as an
                        // I/O error.
                        if (fs.Read(this._programdata, 0, (int)fs.Length) != fs.Length) {
                            throw new IOException();
                        }
                        // simple crc calculation (simple intel cs)
                        byte o = 0;
                        // The byte sum modulo 256 of the whole file, trailing checksum included,
                        // must be zero. For example, bytes 10 20 followed by checksum 226 add up
                        // to 256, which wraps to 0. An empty file also sums to 0 here and is
                        // rejected by the length check further down.
                        foreach (byte b in this._programdata) {
                            o += b;
                        }
                        if (o != 0) {
                            throw new InvalidDataException();
                        }
                        // remove crc
                        this._programdata = this._programdata.Take(this._programdata.Length - 1).ToArray();

                        // Header layout after the checksum is removed: a 3-byte load address at
                        // 57, a 2-byte program address at 60 and a 2-byte program size at 62, all
                        // little-endian in the file. Each is widened into a 4-byte buffer for
                        // BitConverter.
                        byte[] loadaddressbytes = new byte[4];
                        byte[] programaddressbytes = new byte[4];
                        byte[] programsizebytes = new byte[4];

                        if (this._le) {
                            this._programdata.Skip(57).Take(3).ToArray().CopyTo(loadaddressbytes, 0);
                            this._programdata.Skip(60).Take(2).ToArray().CopyTo(programaddressbytes, 0);
                            this._programdata.Skip(62).Take(2).ToArray().CopyTo(programsizebytes, 0);
                        }
                        else {
                            // On a big-endian host the bytes are reversed and copied into the low
                            // end of the buffer. BitConverter then reads the same value the
                            // little-endian branch produces.
                            this._programdata.Skip(57).Take(3).Reverse().ToArray().CopyTo(loadaddressbytes, 1);
                            this._programdata.Skip(60).Take(2).Reverse().ToArray().CopyTo(programaddressbytes, 2);
                            this._programdata.Skip(62).Take(2).Reverse().ToArray().CopyTo(programsizebytes, 2);
                        }

                        this._loadaddress = BitConverter.ToUInt32(loadaddressbytes, 0);
                        uint programaddress = BitConverter.ToUInt32(programaddressbytes, 0);
                        int programsize = (int)BitConverter.ToUInt32(programsizebytes, 0);

                        // Program address plus program size plus 65 must equal the file length,
                        // checksum byte included. For example, address 64 and size 1000 need a
                        // file of 1129 bytes. An empty file gives 0 + 0 + 65 against 0 and is
                        // rejected.
                        if ((int)programaddress + programsize + 65 != fs.Length) {
                            throw new InvalidDataException();
                        }

                        this.textBox2.Text = Path.GetFileName(this.FD.FileName);

                        this.toolStripStatusLabel1.Text = "Проверка программы...";
                        // The checked program is marked loaded and the search controls are enabled
                        // only after the 2 s pause, and then through the UI context.
                        new Thread(() => {
                            Thread.Sleep(2000);
                            this._isc.Post((object a) => {
                                try {
                                    this.toolStripStatusLabel1.Text = "Программа выбрана.";
                                    this._programloaded = true;
                                    this.button1.Enabled = this.button2.Enabled = true;
                                    this.HardwareUIBlock.Enabled = true;
                                }
                                catch (Exception e) {
                                    this.toolStripStatusLabel1.Text = e.Message;
                                }
                            }, null);
                        }).Start();
                        // ConnectHardware toggles. With a session running, this call stops it, so
                        // the new image is not written by the old session.
                        if (this._hardwareconnected) {
                            this.ConnectHardware();
                        }
                    } finally {
                        fs.Close();
                    }
                }
            }
            catch (Exception e) {
                // Failure path: blocks the search and progress groups, allows a new file choice,
                // stops a running session, and shows why the file was rejected.
                this.HardwareUIBlock.Enabled = this.ProgressUIBlock.Enabled = false;
                this.button1.Enabled = true;
                if (this._hardwareconnected) {
                    this.ConnectHardware();
                }
                this.toolStripStatusLabel1.Text = e.Message;
                this.textBox2.Text = string.Empty;
                this._programloaded = false;
            }
        }

        /// <summary>
        /// Tries to reach the device at busaddress. If no connection is open, it first puts the hub
        /// into the required mode, and it then reads the device's type and passport. It returns
        /// true when both reads succeed. The whole sequence is tried twice, because an exception
        /// inside one try is swallowed and the loop repeats.
        /// </summary>
        private bool ProbeHardware(IPAddress iPAddress, decimal busaddress) {
            List<byte> b = new List<byte>();
            int attempts = 0;
            bool foundcollector = false;
            for (int j = 0; j < 2; j++) {
                try {
                    // several operations to ensure Concentrator mode enabled
                    if (this._link == null || !this._link.Connected) {
                        // Hub setup runs only when there is no live connection. Each of the three
                        // stages below sends one command and collects replies for up to
                        // _attemptcount receives 1.5 s apart. A stage that gets no matching reply
                        // closes the link and returns false.
                        this._cryptomode = false;
                        b.Clear();
                        // The first two commands are accepted on any 9-byte frame whose byte 7 is
                        // 0x41.
                        this.Send(iPAddress, HubSetWorkIPBytes);
                        for (; attempts < this._attemptcount; attempts++) {
                            try {
                                b.AddRange(this.Receive());
                            }
                            catch {
                            }
                            byte[][] rb = this.ExtractPackets(b.ToArray());
                            foreach (byte[] packet in rb) {
                                // Receives are appended to b before parsing, so a frame split over
                                // two reads is still found on a later pass.
                                if (packet.Length == 9 && packet[7] == 0x41) {
                                    foundcollector = true;
                                }
                            }
                            if (foundcollector) {
                                break;
                            }
                            Thread.Sleep(1500);
                        }
                        if (!foundcollector) {
                            this._link.Close();
                            return false;
                        }
                        foundcollector = false;
                        b.Clear();
                        this.Send(iPAddress, HubSetOperatingModeZeroArgs);
                        attempts = 0;
                        for (; attempts < this._attemptcount; attempts++) {
                            try {
                                b.AddRange(this.Receive());
                            }
                            catch {
                            }
                            byte[][] rb = this.ExtractPackets(b.ToArray());
                            foreach (byte[] packet in rb) {
                                if (packet.Length == 9 && packet[7] == 0x41) {
                                    foundcollector = true;
                                }
                            }
                            if (foundcollector) {
                                break;
                            }
                            Thread.Sleep(1500);
                        }
                        if (!foundcollector) {
                            this._link.Close();
                            return false;
                        }
                        foundcollector = false;
                        // Status is requested up to _attemptcount times. Any frame with byte 7
                        // equal to 0x41 ends the inner wait, but the hub counts as ready only when
                        // byte 9 of that frame is 2.
                        for (int i = 0; i < this._attemptcount; i++) {
                            b.Clear();
                            this.Send(iPAddress, HubGetStatusBytes);
                            bool foundopmode = false;
                            attempts = 0;
                            for (; attempts < this._attemptcount; attempts++) {
                                try {
                                    b.AddRange(this.Receive());
                                }
                                catch {
                                }
                                byte[][] rb = this.ExtractPackets(b.ToArray());
                                foreach (byte[] packet in rb) {
                                    if (packet.Length > 7 && packet[7] == 0x41) {
                                        foundopmode = true;
                                        if (packet[9] == 2) {
                                            foundcollector = true;
                                            break;
                                        }
                                        break;
                                    }
                                }
                                if (foundcollector || foundopmode) {
                                    break;
                                }
                                Thread.Sleep(1500);
                            }
                            if (foundcollector) {
                                break;
                            }
                            Thread.Sleep(1500);
                        }
                        if (!foundcollector) {
                            this._link.Close();
                            return false;
                        }
                    }
                    foundcollector = false;
                    b.Clear();
                    // Device query: the bus address, three fixed bytes and an XOR checksum
                    // appended by AddXorCS. For address 1 the frame is 01 04 04 01 FE FE.
                    byte[] probecmd = new byte[] { (byte)this.BusAddressUpDown.Value, 0x04, 0x04, 0x01, 0xFE };
                    this.Send(iPAddress, AddXorCS(probecmd));
                    attempts = 0;
                    for (; attempts < this._attemptcount; attempts++) {
                        try {
                            b.AddRange(this.Receive());
                        }
                        catch {
                        }
                        byte[][] rb = this.ExtractPackets(b.ToArray());
                        foreach (byte[] packet in rb) {
                            if (packet[0] == 0x41 && packet.Length == 6) {
                                // When the reanimate box is checked, the device's reported type
                                // byte is ignored and the entry stored under key 0x70 (112) is
                                // used instead.
                                byte desc = (byte)((this.ReanimateCheckBox.Checked) ? (0x70) : (packet[3]));
                                // A type byte missing from FirmwareToDesc throws
                                // KeyNotFoundException. The outer catch swallows it and the next
                                // attempt repeats the probe.
                                this._devicedesc = this.FirmwareToDesc[desc];
                                // Remembered so that RestoreDevicePassport and the final 0xA3
                                // command can address the device as it was before programming.
                                this._curraddr = (int)this.BusAddressUpDown.Value;
                                this._currtype = desc;
                                this.toolStripStatusLabel1.Text = (this.ReanimateCheckBox.Checked) ? "Подключено устройство." : string.Format("Подключено устройство {0}.", this._devicedesc.Name);
                                foundcollector = true;
                                break;
                            }
                        }
                        if (foundcollector) {
                            break;
                        }
                        // Shorter 500 ms pause, because the hub is already set up at this point.
                        Thread.Sleep(500);
                    }
                    if (!foundcollector) {
                        return false;
                    }
                    foundcollector = false;
                    b.Clear();
                    // Passport read request built by MakeLBusPacket: the length 5 is inserted
                    // after the address and an XOR checksum is appended.
                    this.Send(iPAddress, MakeLBusPacket(new byte[] { (byte)this.BusAddressUpDown.Value, 0x04, 0x05, 250, 0 }));
                    attempts = 0;
                    for (; attempts < this._attemptcount; attempts++) {
                        try {
                            b.AddRange(this.Receive());
                        }
                        catch {
                        }
                        byte[][] rb = this.ExtractPackets(b.ToArray());
                        foreach (byte[] packet in rb) {
                            if (packet[0] == 0x41 && packet.Length == 10) {
                                // The five bytes after the 3-byte frame header are kept as the
                                // passport. RestoreDevicePassport later writes them back.
                                this._currpass = packet.Skip(3).Take(5).ToList();
                                foundcollector = true;
                                break;
                            }
                        }
                        if (foundcollector) {
                            break;
                        }
                        Thread.Sleep(500);
                    }
                    if (!foundcollector) {
                        return false;
                    }
                    return true;
                }
                catch {
                }
            }
            // Reached only when both attempts ended in an exception.
            return false;
        }

        /// <summary>
        /// Sends data on _link and reconnects first when there is no link, it is disconnected, or
        /// it points to a different IP. The connection goes to TCP port 1001 and waits up to
        /// _connecttimeout. A failed connect or a partial send throws SocketException.
        /// </summary>
        private void Send(IPAddress iPAddress, byte[] data) {
            if (this._link == null || !this._link.Connected || !((IPEndPoint)this._link.RemoteEndPoint).Address.Equals(iPAddress)) {
                if (this._link != null && this._link.Connected) {
                    this._link.Close();
                }
                Socket link = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                DateTime bd = DateTime.Now;
                // Connect is started asynchronously so that the wait below can time out.
                // ConnectCallback completes or disposes the socket.
                IAsyncResult iar = link.BeginConnect(new IPEndPoint(iPAddress, 1001), new AsyncCallback(this.ConnectCallback), link);
                iar.AsyncWaitHandle.WaitOne(this._connecttimeout, true);
                if (link.Connected) {
                    DateTime ed = DateTime.Now;
                    int diff = (int)ed.Subtract(bd).TotalMilliseconds;
                    // The measured connect time becomes the new timeout for sends and receives,
                    // with 500 ms as the floor. A 120 ms connect gives 500 ms and an 800 ms
                    // connect gives 800 ms. The value also feeds every later
                    // Sleep(_connecttimeout).
                    link.SendTimeout = this._connecttimeout = (diff > 500) ? diff : 500;
                    link.ReceiveTimeout = this._connecttimeout;
                    this._link = link;
                }
                else {
                    link.Close();
                    throw new SocketException();
                }
            }
            if (this._link.Send(data, SocketFlags.None) != data.Length) {
                throw new SocketException();
            }
        }

        /// <summary>
        /// Finishes the asynchronous connect started in Send. If EndConnect throws, the socket is
        /// disposed, so Send sees Connected false and throws.
        /// </summary>
        private void ConnectCallback(IAsyncResult ar) {
            Socket so = null;
            try {
                so = (Socket)ar.AsyncState;
                so.EndConnect(ar);
            }
            catch {
                if (so != null) {
                    so.Dispose();
                }
            }
        }

        /// <summary>
        /// Performs one blocking read of at most 1500 bytes. A zero-byte read means the peer closed
        /// the connection and is reported as SocketException, and a receive timeout throws as well.
        /// Callers often swallow these errors and keep polling.
        /// </summary>
        private byte[] Receive() {
            byte[] b = new byte[1500];
            int bc = this._link.Receive(b, b.Length, 0);
            if (bc == 0) {
                throw new SocketException();
            }
            return b.Take(bc).ToArray();
        }

        /// <summary>
        /// Splits a buffer into frames. Each frame has a lead byte of 0x41, 0x43 or 0x4E, a 16-bit
        /// length in host byte order, and that many more bytes. Parsing stops at the first unknown
        /// lead byte or incomplete frame, and any bytes after that point are dropped. A null buffer
        /// gives an empty array.
        /// </summary>
        private byte[][] ExtractPackets(byte[] rb) {
            int n = 0;
            List<byte[]> packets = new List<byte[]>();
            while (rb != null && n < rb.Length) {
                if (((rb[n] == 0x41) || (rb[n] == 0x43) || (rb[n] == 0x4E)) && (n + 3 < rb.Length)) {
                    int psize = BitConverter.ToUInt16(rb, n + 1);
                    // A frame needs psize + 3 bytes starting at n. For the 9-byte HubResponseOK,
                    // psize is 6 on a little-endian host, 6 + 0 + 2 < 9 holds, and all 9 bytes are
                    // taken.
                    if (psize + n + 2 < rb.Length) {
                        packets.Add(rb.Skip(n).Take(psize + 3).ToArray());
                        n = n + psize + 3;
                    }
                    else {
                        break;
                    }
                }
                else {
                    break;
                }
            }
            return packets.ToArray();
        }

        /// <summary>
        /// Returns true when the byte sum of data, modulo 256, is zero. An empty sequence leaves c
        /// at -1, which casts to 255, so it returns false.
        /// </summary>
        private bool IntelCSValid(IEnumerable<byte> data) {
            int c = -1;
            foreach (byte b in data) {
                if (c != -1) {
                    c += b;
                }
                else {
                    c = b;
                }
            }
            return (byte)c == 0;
        }

        /// <summary>
        /// Returns a copy of data with the XOR of all its bytes appended. The XOR of the result is
        /// therefore zero, which is what XorCSValid checks.
        /// </summary>
        private static byte[] AddXorCS(byte[] data) {
            byte[] r = new byte[data.Length + 1];
            byte c = 0;
            foreach (byte b in data) {
                c ^= b;
            }
            data.CopyTo(r, 0);
            r[r.Length - 1] = c;
            return r;
        }

        /// <summary>
        /// Inserts the original length as the second byte and appends an XOR checksum. For address
        /// 1 and command 0xA3, { 01 A3 } becomes 01 02 A3 A0.
        /// </summary>
        private static byte[] MakeLBusPacket(byte[] data) {
            List<byte> data_list = new List<byte>(data);
            data_list.Insert(1, (byte)data.Length);
            return AddXorCS(data_list.ToArray());
        }

        /// <summary>
        /// True when all bytes XOR to zero, as they do for a frame built by AddXorCS or for a value
        /// byte followed by its XOR checksum.
        /// </summary>
        private static bool XorCSValid(byte[] data) {
            byte c = 0;
            foreach (byte b in data) {
                c ^= b;
            }
            return c == 0;
        }

        /// <summary>
        /// Toggles a session. While one runs, it clears the flags so that the worker loops exit.
        /// Otherwise it locks the inputs and starts a worker that scans bus addresses from the
        /// current value up. When a device is found, the worker starts programming, waits for the
        /// session to end, and then restores the controls and reports the result.
        /// </summary>
        private void ConnectHardware() {
            try {
                this.ProgressUIBlock.Enabled = false;
                // Stopping only clears flags. The worker threads notice them at their next check
                // and do the UI cleanup themselves.
                if (this._hardwareinoperation) {
                    this._eventwait = false;
                    this._searchallowed = false;
                    this._hardwareinoperation = false;
                    this.button2.Enabled = this._hardwareconnected;
                    this.button1.Enabled = true;
                }
                else {
                    this.label4.Text = string.Empty;
                    this.ProgressUIBlock.Enabled = false;
                    this._searchallowed = true;
                    this._hardwareinoperation = true;
                    this.button1.Enabled = false;
                    this.IPTextBox.Enabled = this.BusAddressUpDown.Enabled = false;
                    this.button2.Enabled = true;
                    this.button2.Text = "Прервать";
                    this.ReanimateCheckBox.Enabled = false;
                    this.toolStripStatusLabel1.Text = "Поиск устройств...";
                    // Search worker. Everything it changes on screen goes through _isc, except
                    // where it writes the status label directly.
                    new Thread(() => {
                        try {
                            if (this._searchallowed) {
                                while (this._searchallowed) {
                                    // Each failed probe moves on to the next address. A success
                                    // stops the scan with the address box left on the found
                                    // address.
                                    if (this.ProbeHardware(IPAddress.Parse(this.IPTextBox.Text), this.BusAddressUpDown.Value)) {
                                        this._hardwareconnected = true;
                                        break;
                                    }
                                    // The address box allows at most 255, so the scan stops after
                                    // probing that address.
                                    if (this.BusAddressUpDown.Value > 254) {
                                        break;
                                    }
                                    else if (this._searchallowed) {
                                        // Send blocks until the UI thread has incremented the
                                        // value, so the next probe reads the new address.
                                        this._isc.Send((object a) => {
                                            this.BusAddressUpDown.Value++;
                                        }, null);
                                    }
                                }
                                if (this._hardwareconnected) {
                                    if (this._hardwareinoperation) {
                                        this._isc.Post((object a) => {
                                            try {
                                                this.button2.Text = "Отключить";
                                                this.ReanimateCheckBox.Enabled = this.button2.Enabled = false;
                                                this.label4.Text = "Подготовка...";
                                                this.ProgressUIBlock.Enabled = true;
                                                if (this._programloaded) {
                                                    this.ProgressUIBlock.Enabled = true;
                                                }
                                            }
                                            catch (Exception e) {
                                                this.button2.Enabled = true;
                                                this.toolStripStatusLabel1.Text = e.Message;
                                            }
                                        }, null);
                                        // The pause lets the posted UI changes appear before
                                        // StartProgramming starts its own thread.
                                        Thread.Sleep(2000);
                                        this.StartProgramming();
                                        // StartProgramming returns at once, so this thread polls
                                        // every 100 ms until programming clears one of the flags.
                                        while (this._hardwareinoperation && this._hardwareconnected) {
                                            Thread.Sleep(100);
                                        }
                                    }
                                }
                                else {
                                    this.toolStripStatusLabel1.Text = "Устройства не найдены.";
                                }
                                // Final cleanup on the UI thread: the inputs are unlocked and the
                                // label shows success or failure depending on _complete. _complete
                                // is then reset so the next session starts clean.
                                this._isc.Post((object a) => {
                                    try {
                                        this._searchallowed = this._hardwareconnected = false;
                                        this.IPTextBox.Enabled = true;
                                        if (!this.ReanimateCheckBox.Checked) {
                                            this.BusAddressUpDown.Enabled = true;
                                        }
                                        this.button2.Enabled = true;
                                        this.button2.Text = "Найти...";
                                        this.ReanimateCheckBox.Enabled = true;
                                        this.ProgressUIBlock.Enabled = false;
                                        // Success re-enables the progress group after it was
                                        // disabled a few lines up. Because _complete is still true
                                        // at that point, ProgressUIBlock_EnabledChanged does not
                                        // clear the result text.
                                        if (this._complete) {
                                            this.label4.Text = (this.ReanimateCheckBox.Checked) ? string.Format("Реанимирован {0}, адрес {1}.", this._devicedesc.Name, this.BusAddressUpDown.Value) : string.Format("Трансформирован в {0}, адрес {1}.", this._devicedesc.Name, this.BusAddressUpDown.Value);
                                            this.toolStripStatusLabel1.Text = "Операция выполнена.";
                                            this.ProgressUIBlock.Enabled = true;
                                            this._complete = false;
                                        }
                                        else {
                                            this.label4.Text = (this.ReanimateCheckBox.Checked) ? "Сбой реанимации." : "Сбой трансформации.";
                                            // Queued a second time so that it runs after posts
                                            // already waiting, such as the programming thread's
                                            // status messages. A status still saying a device is
                                            // connected is then replaced.
                                            this._isc.Post((object b) => {
                                                if (this.toolStripStatusLabel1.Text.StartsWith("Подключено устройство")) {
                                                    this.toolStripStatusLabel1.Text = "Устройство отключено.";
                                                }
                                            }, null);
                                        }
                                        this.label4.Visible = true;
                                        this.PB.Visible = false;
                                    }
                                    catch (Exception e) {
                                        this.toolStripStatusLabel1.Text = e.Message;
                                    }
                                }, null);
                            }
                            // Reached also when a search is aborted before any device is found, so
                            // the file button always comes back.
                            this._hardwareinoperation = false;
                            this._isc.Post((object a) => {
                                this.button1.Enabled = true;
                            }, null);
                        }
                        catch (Exception e) {
                            // Any exception in the search thread, including a bad IP in
                            // IPAddress.Parse, lands here. The exception is passed as the post
                            // state and its message is shown after the controls are reset.
                            this._isc.Post((object a) => {
                                this._hardwareinoperation = false;
                                this.button1.Enabled = true;
                                this.button2.Text = "Найти...";
                                this.IPTextBox.Enabled = this.ReanimateCheckBox.Enabled = true;
                                if (!this.ReanimateCheckBox.Checked) {
                                    this.BusAddressUpDown.Enabled = true;
                                }
                                this.toolStripStatusLabel1.Text = ((Exception)a).Message;
                                this.ProgressUIBlock.Enabled = false;
                                this.label4.Text = string.Empty;
                                this.label4.Visible = true;
                                this.PB.Visible = false;
                            }, e);
                        }
                    }).Start();
                }
            }
            catch (Exception e) {
                // Covers exceptions while starting the session on the UI thread. Controls are
                // restored directly because this already runs on that thread.
                this._hardwareinoperation = false;
                this.button1.Enabled = this.button2.Enabled = true;
                this.button2.Text = "Найти...";
                this.ReanimateCheckBox.Enabled = true;
                this.IPTextBox.Enabled = true;
                if (!this.ReanimateCheckBox.Checked) {
                    this.BusAddressUpDown.Enabled = true;
                }
                this.toolStripStatusLabel1.Text = e.Message;
                this.ProgressUIBlock.Enabled = false;
            }
        }

        /// <summary>
        /// Runs the programming sequence on its own thread. The steps are: switch the hub to
        /// programming mode, ask the user to reset the device, wait for the device event, write the
        /// image in 64-byte chunks, wait for verification, leave programming mode, read the new
        /// device type, and return the hub to normal mode. Any exception restores the passport and
        /// ends the session.
        /// </summary>
        private void StartProgramming() {
            new Thread(() => {
                try {
                    this._complete = false;
                    // The IP is read through GetControlText because this code runs off the UI
                    // thread.
                    IPAddress iPAddress = IPAddress.Parse(this.GetControlText(this.IPTextBox));
                    if (this._hardwareinoperation && this._hardwareconnected) {
                        byte[] rb = null;
                        int lc = 0;
                        // With a live link, SendArray just sends the command and returns the first
                        // 0x43 frame. Only an exact match with HubResponseOK starts the status
                        // polling.
                        rb = this.SendArray(iPAddress, HubSetOperatingMode, 0x43);
                        if (rb.SequenceEqual(HubResponseOK)) {
                            bool waitforprogmode = false;
                            while (this._hardwareinoperation && this._hardwareconnected && !waitforprogmode) {
                                this.Send(iPAddress, HubGetStatusBytes);
                                rb = null;
                                try {
                                    rb = this.Receive();
                                }
                                catch {
                                }
                                foreach (byte[] packet in this.ExtractPackets(rb)) {
                                    // A status frame is 12 bytes plus twice byte 10. With byte 10
                                    // equal to 3, the frame must be 18 bytes long.
                                    if (packet.Length > 10 && packet[0] == 0x43 && packet.Length == 12 + (packet[10] << 1)) {
                                        if (packet[7] != 0x41) {
                                            throw new InvalidOperationException();
                                        }
                                        // Polling ends when byte 9 is not 4 and bit 1 of byte 8 is
                                        // set. The same test is used wherever the code waits for
                                        // this mode.
                                        waitforprogmode = (((packet[9] != 0x04) && ((packet[8] & 0x02) == 0x02)));
                                        if (waitforprogmode) {
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        // With the 500 ms floor this pause is 1.5 s.
                        Thread.Sleep(this._connecttimeout * 3);
                        this._isc.Post((object a) => {
                            this.button2.Enabled = true;
                            this.label4.Text = "Кратко замкните контакт сброса.";
                        }, null);
                        // Command with the bus address and this device type's HubType. The device
                        // event checked below must echo both values.
                        rb = this.SendArray(iPAddress, new byte[] { 0x00, 0x00, 0x00, 0x00, 0x4D, 0x50, 0x43, (byte)this.BusAddressUpDown.Value, this._devicedesc.HubType, 0x00, 0x00 }, 0x43);
                        if (rb.SequenceEqual(HubResponseOK)) {
                            // From here _eventwait means that the device has not yet signalled
                            // that it entered programming mode.
                            this._eventwait = true;
                            rb = null;
                            while (this._hardwareinoperation && this._hardwareconnected && this._eventwait) {
                                try {
                                    Thread.Sleep(this._connecttimeout);
                                    // A status request is sent only when nothing is already
                                    // waiting, so the following Receive does not block for a full
                                    // timeout on an idle link.
                                    if (this._link.Available == 0) {
                                        this.Send(iPAddress, HubGetStatusBytes);
                                    }
                                    rb = this.Receive();
                                }
                                catch {
                                }
                                foreach (byte[] packet in this.ExtractPackets(rb)) {
                                    // Accepted event: a 9-byte 0x4E frame with a valid byte-sum
                                    // checksum, the same bus address and HubType, and bit 7 of
                                    // byte 5 set. Byte 6 equal to 1 or 2 ends the wait.
                                    if (packet != null && this.IntelCSValid(packet) && packet.Length == 9 && packet[0] == 0x4E && packet[3] == (byte)this.BusAddressUpDown.Value && packet[4] == this._devicedesc.HubType && ((packet[5] & 0x80) == 0x80)) {
                                        if ((packet[6] == 0x01) || (packet[6] == 0x02)) {
                                            this._eventwait = false;
                                            // Drains leftover bytes without assigning rb, so rb
                                            // still holds the buffer with the event.
                                            while (this._link.Available > 0) {
                                                this.Receive();
                                                Thread.Sleep(this._connecttimeout);
                                            }
                                        }
                                    }
                                }
                            }
                            if (this._hardwareinoperation && this._hardwareconnected) {
                                this._isc.Post((object a) => {
                                    try {
                                        this.toolStripStatusLabel1.Text = "Программирование...";
                                        this.label4.Visible = false;
                                        this.PB.Maximum = this._programdata.Length;
                                        this.PB.Step = 64;
                                        this.PB.Value = 0;
                                        this.PB.Visible = true;
                                    }
                                    catch (Exception e) {
                                        this.toolStripStatusLabel1.Text = e.Message;
                                    }
                                }, null);
                                // Drains again so the first write reply is not mixed with older
                                // frames.
                                while (this._link.Available > 0) {
                                    this.Receive();
                                    Thread.Sleep(this._connecttimeout);
                                }
                            }
                            // Byte 6 of the buffer that carried the event decides the branch. 0x01
                            // leads to writing the image. Any other value, or no buffer, returns
                            // the hub to normal mode without writing. A buffer shorter than 7
                            // bytes throws into the catch.
                            if (this._hardwareinoperation && this._hardwareconnected && rb != null && rb[6] == 0x01) {
                                // lc is the offset into _programdata and moves forward only when
                                // the device accepts the chunk. A rejected or garbled reply
                                // resends the same chunk.
                                while (this._hardwareinoperation && this._hardwareconnected && lc < this._programdata.Length) {
                                    List<byte> writepacket = new List<byte>();
                                    writepacket.AddRange(new byte[] { (byte)this.BusAddressUpDown.Value, 0x07 });
                                    if (this._le) {
                                        // Target address is the load address plus the offset, sent
                                        // as three little-endian bytes, in the same way as
                                        // AddThreeBytesFromInt.
                                        writepacket.AddRange(BitConverter.GetBytes(this._loadaddress + lc).Take(3));
                                    }
                                    else {
                                        writepacket.AddRange(BitConverter.GetBytes(this._loadaddress + lc).Skip(1).Take(3).Reverse());
                                    }
                                    // Chunks are 64 bytes, and the last one may be shorter. A
                                    // 1000-byte image gives 15 full chunks and a 40-byte one, so
                                    // the frame's length byte is 69 for full chunks and 45 for the
                                    // last.
                                    writepacket.AddRange(this._programdata.Skip(lc).Take(0x40));
                                    byte[] writepacketa = MakeLBusPacket(writepacket.ToArray());
                                    this.Send(iPAddress, writepacketa);
                                    // Two read attempts. The first failure waits one timeout and
                                    // retries, and the second failure is rethrown.
                                    for (int i = 0; i < 2; i++) {
                                        try {
                                            rb = null;
                                            rb = this.Receive();
                                            i = 2;
                                        }
                                        catch {
                                            if (i > 0) {
                                                throw;
                                            }
                                            Thread.Sleep(this._connecttimeout);
                                        }
                                    }
                                    // Accepted reply: 6 bytes with a valid byte-sum checksum,
                                    // where byte 3 and byte 4 XOR to zero. Byte 3 must then be 0,
                                    // and any other value aborts with a write error.
                                    if (this.IntelCSValid(rb) && rb.Length == 6 && XorCSValid(rb.Skip(3).Take(2).ToArray())) {
                                        if (rb[3] == 0x00) {
                                            lc += 0x40;
                                            this._isc.Post((object a) => {
                                                this.PB.PerformStep();
                                            }, null);
                                        }
                                        else {
                                            throw new InvalidOperationException("Ошибка записи в память устройства.");
                                        }
                                    }
                                }
                                if (this._hardwareinoperation && this._hardwareconnected) {
                                    while (this._link.Available > 0) {
                                        this.Receive();
                                        Thread.Sleep(this._connecttimeout);
                                    }
                                    // Verification command: the bus address, 0xA4 and the 3-byte
                                    // little-endian load address, built with MakeLBusPacket.
                                    List<byte> crcpacket = new List<byte>();
                                    crcpacket.AddRange(new byte[] { (byte)this.BusAddressUpDown.Value, 0xA4 });
                                    if (this._le) {
                                        crcpacket.AddRange(BitConverter.GetBytes(this._loadaddress).Take(3));
                                    }
                                    else {
                                        crcpacket.AddRange(BitConverter.GetBytes(this._loadaddress).Skip(1).Take(3).Reverse());
                                    }
                                    byte[] crcpacketa = MakeLBusPacket(crcpacket.ToArray());
                                    this._isc.Post((object a) => {
                                        this.toolStripStatusLabel1.Text = "Проверка...";
                                        this.PB.Value = 0;
                                        // Progress maximum is the image length rounded down to
                                        // 4096 plus one more 4096 block. 5000 gives 4096 + 4096 =
                                        // 8192, and 4096 gives 8192 as well.
                                        this.PB.Maximum = this._programdata.Length - (this._programdata.Length % 4096) + 4096;
                                        this.PB.Step = 4096;
                                    }, null);
                                    this.Send(iPAddress, crcpacketa);
                                    // _eventwait is false after the event wait above. It becomes
                                    // true once the device acknowledges the verify command with a
                                    // 5-byte frame whose byte 3 equals the command's XOR checksum
                                    // byte.
                                    while (!this._eventwait && this._hardwareconnected && this._hardwareinoperation) {
                                        if (this._link.Available > 0) {
                                            for (int i = 0; i < 2; i++) {
                                                try {
                                                    rb = null;
                                                    rb = this.Receive();
                                                    i = 2;
                                                }
                                                catch {
                                                    if (i > 0) {
                                                        throw;
                                                    }
                                                    Thread.Sleep(this._connecttimeout);
                                                }
                                            }
                                            foreach (byte[] packet in this.ExtractPackets(rb)) {
                                                if (this.IntelCSValid(packet) && packet.Length == 5 && packet[3] == crcpacketa[crcpacketa.Length - 1]) {
                                                    this._eventwait = true;
                                                }
                                            }
                                        }
                                        Thread.Sleep(this._connecttimeout);
                                    }
                                    // If no acknowledgement arrives before the session is stopped,
                                    // the thread goes to the catch.
                                    if (!this._eventwait) {
                                        throw new InvalidOperationException();
                                    }
                                    // Polls every second until the device reports an end event.
                                    // Byte 6 equal to 3 advances the progress bar, 4 means
                                    // success, and 5 throws InvalidDataException.
                                    while (this._hardwareinoperation && this._hardwareconnected && this._eventwait) {
                                        try {
                                            Thread.Sleep(1000);
                                            if (this._link.Available == 0) {
                                                this.Send(iPAddress, HubGetStatusBytes);
                                            }
                                            // trying to prevent timeouts
                                            int j = 0;
                                            // Up to seven one-second checks for arrived data per
                                            // status request. The inner loop exits early once an
                                            // end event clears _eventwait.
                                            for (; j < 7; j++) {
                                                if (this._link.Available > 0) {
                                                    rb = null;
                                                    try {
                                                        rb = this.Receive();
                                                    }
                                                    catch {
                                                    }
                                                    foreach (byte[] packet in this.ExtractPackets(rb)) {
                                                        if (packet != null && this.IntelCSValid(packet) && packet.Length == 9 && packet[0] == 0x4E && packet[3] == (byte)this.BusAddressUpDown.Value && packet[4] == this._devicedesc.HubType && ((packet[5] & 0x80) == 0x80)) {
                                                            if ((packet[6] == 0x04) || (packet[6] == 0x05)) {
                                                                this._eventwait = false;
                                                                if (packet[6] == 0x05) {
                                                                    // The exception filter below lets only
                                                                    // InvalidDataException escape this loop, so a failed
                                                                    // check aborts programming, while timeouts and other
                                                                    // errors only lead to another poll.
                                                                    throw new InvalidDataException();
                                                                }
                                                                this._isc.Post((object a) => {
                                                                    this.PB.PerformStep();
                                                                }, null);
                                                            }
                                                            else if (packet[6] == 0x03) {
                                                                this._isc.Post((object a) => {
                                                                    this.PB.PerformStep();
                                                                }, null);
                                                            }
                                                        }
                                                    }
                                                }
                                                if (!this._eventwait) {
                                                    break;
                                                }
                                                Thread.Sleep(1000);
                                            }
                                            if (j == 5) {
                                                throw new InvalidOperationException();
                                            }
                                        }
                                        catch (Exception e) when (!(e is InvalidDataException)) {
                                            // it's ok
                                        }
                                    }
                                    // LEAVE PROGRAMMING MODE
                                    this._isc.Post((object a) => {
                                        // Status text for leaving programming mode.
                                        this.toolStripStatusLabel1.Text = "Выход из режима программирования...";
                                    }, null);
                                    // Pause before polling the hub status again, 1.5 s at the 500
                                    // ms timeout floor.
                                    Thread.Sleep(this._connecttimeout * 3);
                                    // Polls status until the hub reports the same mode condition
                                    // as before programming. A frame with byte 7 other than 0x41
                                    // aborts.
                                    while (this._hardwareinoperation && this._hardwareconnected) {
                                        this.Send(iPAddress, HubGetStatusBytes);
                                        bool nextstep = false;
                                        rb = null;
                                        try {
                                            rb = this.Receive();
                                        }
                                        catch {
                                        }
                                        foreach (byte[] packet in this.ExtractPackets(rb)) {
                                            if (packet.Length > 10 && packet[0] == 0x43 && packet.Length == 12 + (packet[10] << 1)) {
                                                if (packet[7] != 0x41) {
                                                    throw new InvalidOperationException();
                                                }
                                                nextstep = (((packet[9] != 0x04) && ((packet[8] & 0x02) == 0x02)));
                                                if (nextstep) {
                                                    break;
                                                }
                                            }
                                        }
                                        if (nextstep) {
                                            break;
                                        }
                                    }
                                    // Fills the bar completely regardless of how many steps were
                                    // counted.
                                    this._isc.Post((object a) => {
                                        this.PB.Value = this.PB.Maximum;
                                    }, null);
                                    while (this._link.Available > 0) {
                                        this.Receive();
                                        Thread.Sleep(this._connecttimeout);
                                    }
                                    // Cleared so that the type shown afterwards is the one the
                                    // device reports, not the one it was probed as.
                                    this._devicedesc = null;
                                    if (this._hardwareinoperation && this._hardwareconnected) {
                                        bool reverify = false;
                                        while (this._hardwareinoperation && this._hardwareconnected && !reverify) {
                                            // Type request to the current bus address, repeated
                                            // until a 7-byte 0x41 frame arrives whose bytes 3–5
                                            // XOR to zero.
                                            this.Send(iPAddress, MakeLBusPacket(new byte[] { (byte)this.BusAddressUpDown.Value, 0x04, 0x02, 253, 0 }));
                                            rb = null;
                                            try {
                                                rb = this.Receive();
                                            }
                                            catch {
                                            }
                                            foreach (byte[] packet in this.ExtractPackets(rb)) {
                                                if (packet[0] == 0x41 && packet.Length == 7) {
                                                    if (!XorCSValid(packet.Skip(3).Take(3).ToArray())) {
                                                        throw new InvalidOperationException();
                                                    }
                                                    if (packet[0] != 0x41) {
                                                        throw new InvalidOperationException();
                                                    }
                                                    this._isc.Post((object a) => {
                                                        try {
                                                            // Runs later on the UI thread. Byte 4 selects the
                                                            // new type and byte 3 becomes the shown bus address.
                                                            // An unknown type writes the old passport back and
                                                            // clears the session flags.
                                                            this._devicedesc = this.FirmwareToDesc[packet[4]];
                                                            this.BusAddressUpDown.Value = packet[3];
                                                        }
                                                        catch (Exception e) {
                                                            this.RestoreDevicePassport();
                                                            this._hardwareconnected = this._hardwareinoperation = this._complete = false;
                                                            this.toolStripStatusLabel1.Text = string.Format("Не удалось определить тип устройства: {0}", e.Message);
                                                        }
                                                    }, null);
                                                    // Set as soon as a frame passes the checks, before
                                                    // the posted lookup has run.
                                                    reverify = true;
                                                    break;
                                                }
                                            }
                                        }
                                        Thread.Sleep(this._connecttimeout * 3);
                                        while (this._link.Available > 0) {
                                            this.Receive();
                                            Thread.Sleep(this._connecttimeout);
                                        }
                                        // _curraddr is -1 until a probe succeeds. Otherwise
                                        // command 0xA3 is sent to the address the device had
                                        // before programming.
                                        if (this._curraddr != -1) {
                                            crcpacket = new List<byte>();
                                            crcpacket.AddRange(new byte[] { (byte)this._curraddr, 0xA3 });
                                            crcpacketa = MakeLBusPacket(crcpacket.ToArray());
                                            this.Send(iPAddress, crcpacketa);
                                            // Three read attempts: failures on the first two wait
                                            // one timeout, and a third failure is rethrown.
                                            for (int i = 0; i < 3; i++) {
                                                try {
                                                    rb = null;
                                                    rb = this.Receive();
                                                    i = 3;
                                                }
                                                catch {
                                                    if (i > 1) {
                                                        throw;
                                                    }
                                                    Thread.Sleep(this._connecttimeout);
                                                }
                                            }
                                        }
                                        Thread.Sleep(this._connecttimeout * 3);
                                        while (this._link.Available > 0) {
                                            this.Receive();
                                            Thread.Sleep(this._connecttimeout);
                                        }
                                        // Returns the hub to normal mode with a plain Send. The
                                        // link is still open, so SendArray's setup would not apply
                                        // anyway.
                                        this.Send(iPAddress, HubSetOperatingMode);
                                        for (int i = 0; i < 3; i++) {
                                            try {
                                                rb = null;
                                                rb = this.Receive();
                                                i = 3;
                                            }
                                            catch {
                                                if (i > 1) {
                                                    throw;
                                                }
                                                Thread.Sleep(this._connecttimeout);
                                            }
                                        }
                                        // Success is recorded before the link closes. Clearing
                                        // _hardwareconnected lets the search worker, polling every
                                        // 100 ms, go on to its cleanup.
                                        this._complete = true;
                                        this._hardwareconnected = false;
                                        this._link.Close();
                                    }
                                    else {
                                        // Reached when the session was stopped during writing. The
                                        // hub is returned to normal mode and the device is
                                        // reported as disconnected.
                                        rb = this.SendArray(iPAddress, HubSetOperatingMode, 0x43);
                                        this._hardwareconnected = false;
                                        this._isc.Post((object a) => {
                                            this.toolStripStatusLabel1.Text = "Устройство отключено.";
                                        }, null);
                                    }
                                }
                                else {
                                    // SWITCH TO NORMAL MODE
                                    rb = this.SendArray(iPAddress, HubSetOperatingMode, 0x43);
                                    // Reached when the device event did not select writing. The
                                    // hub goes back to normal mode without any write.
                                    this._hardwareconnected = false;
                                    this._isc.Post((object a) => {
                                        this.toolStripStatusLabel1.Text = "Устройство отключено.";
                                    }, null);
                                }
                            }
                            else {
                                // SWITCH TO NORMAL MODE
                                rb = this.SendArray(iPAddress, HubSetOperatingMode, 0x43);
                                // Reached when the programming-mode command was not answered with
                                // HubResponseOK.
                                this._hardwareconnected = false;
                                this._isc.Post((object a) => {
                                    this.toolStripStatusLabel1.Text = "Устройство отключено.";
                                }, null);
                            }
                        }
                    }
                }
                catch (Exception e) {
                    // Any failure in the sequence, including a null reply from SendArray hitting
                    // SequenceEqual, writes the saved passport back before the session ends.
                    this.RestoreDevicePassport();
                    this._hardwareconnected = false;
                    this._isc.Post((object a) => {
                        this.label4.Visible = this.button2.Enabled = true;
                        this.PB.Visible = false;
                        // The exception message is shown only if no other status text is present.
                        if (this.toolStripStatusLabel1.Text == string.Empty) {
                            this.toolStripStatusLabel1.Text = e.Message;
                        }
                    }, null);
                }
            }).Start();
        }

        /// <summary>
        /// Writes the passport saved by ProbeHardware back to the device at its original bus
        /// address, with its original type. Every exception is swallowed, including the one raised
        /// when no passport was ever read because _currpass is still null.
        /// </summary>
        private void RestoreDevicePassport() {
            try {
                // Header of the passport write. MakeLBusPacket inserts the total length, 9 here,
                // after the address.
                List<byte> passportpacket = new List<byte>(new byte[] { (byte)this._curraddr, 0x05, 250, 0 });
                // Clears bit 7 of the first passport byte and puts the original address and type
                // into bytes 3 and 4 before sending.
                this._currpass[0] = (byte)(this._currpass[0] & 0x7F);
                this._currpass[3] = (byte)this._curraddr;
                this._currpass[4] = this._currtype;
                passportpacket.AddRange(this._currpass);
                byte[] rb = MakeLBusPacket(passportpacket.ToArray());
                this.Send(IPAddress.Parse(this.GetControlText(this.IPTextBox)), rb);
                byte[] rs = this.Receive();
                foreach (byte[] packet in this.ExtractPackets(rs)) {
                    if (packet != null && packet.Length == 5) {
                        byte sg = packet[3];
                        byte cs = rb[rb.Length - 1];
                    }
                }
            }
            catch (Exception) {
                // not my problem
            }
        }

        /// <summary>
        /// Sends data and returns the first 0x43 frame received within _attemptcount reads, or null
        /// when none arrives. When there is no live link, it first sets up the hub completely: it
        /// waits for the mode condition, then sends and checks three setup commands, then waits for
        /// the mode again. The whole thing is tried twice, because exceptions are swallowed and the
        /// loop repeats.
        /// </summary>
        private byte[] SendArray(IPAddress iPAddress, byte[] data, byte expected) {
            byte[] lastPacket = null;
            List<byte> b = new List<byte>();
            bool foundpacketsize = false, waitforprogmode = false;
            for (int j = 0; j < 2; j++) {
                try {
                    // Setup runs only for a new connection. Every wait in it loops until a match
                    // is found or _searchallowed is cleared, so only an abort stops an
                    // unresponsive hub.
                    if (this._link == null || !this._link.Connected) {
                        waitforprogmode = false;
                        // several operations to ensure Concentrator mode enabled
                        while (this._searchallowed && !waitforprogmode) {
                            this.Send(iPAddress, HubGetStatusBytes);
                            b.Clear();
                            foundpacketsize = false;
                            while (this._searchallowed && !waitforprogmode && !foundpacketsize) {
                                try {
                                    b.AddRange(this.Receive());
                                }
                                catch {
                                }
                                foreach (byte[] packet in this.ExtractPackets(b.ToArray())) {
                                    if (packet.Length > 10 && packet[0] == 0x43 && packet.Length == 12 + (packet[10] << 1)) {
                                        foundpacketsize = true;
                                        if (packet[7] != 0x41) {
                                            throw new InvalidOperationException();
                                        }
                                        // Bit 3 of status byte 5 set means the unsupported mode
                                        // tracked by _cryptomode. NotSupportedException is caught
                                        // below and leads to the second attempt.
                                        this._cryptomode = ((packet[5] & 0x08) == 0x08);
                                        if (this._cryptomode) {
                                            throw new NotSupportedException();
                                        }
                                        // Same mode test as in StartProgramming: byte 9 is not 4
                                        // and bit 1 of byte 8 is set.
                                        waitforprogmode = (((packet[9] != 0x04) && ((packet[8] & 0x02) == 0x02)));
                                        break;
                                    }
                                }
                            }
                        }
                        // Each of the three setup commands must be answered by a 9-byte 0x43 frame
                        // with byte 7 equal to 0x41. Any other 9-byte 0x43 frame throws.
                        this.Send(iPAddress, HubSetWorkIPBytes);
                        b.Clear();
                        foundpacketsize = false;
                        while (this._searchallowed && !foundpacketsize) {
                            try {
                                b.AddRange(this.Receive());
                            }
                            catch {
                            }
                            foreach (byte[] packet in this.ExtractPackets(b.ToArray())) {
                                if (packet[0] == 0x43 && packet.Length == 9) {
                                    foundpacketsize = true;
                                    if (packet[7] == 0x41) {
                                        break;
                                    }
                                    throw new InvalidOperationException();
                                }
                            }
                        }
                        this.Send(iPAddress, HubClearDeviceList);
                        b.Clear();
                        foundpacketsize = false;
                        while (this._searchallowed && !foundpacketsize) {
                            try {
                                b.AddRange(this.Receive());
                            }
                            catch {
                            }
                            foreach (byte[] packet in this.ExtractPackets(b.ToArray())) {
                                if (packet[0] == 0x43 && packet.Length == 9) {
                                    foundpacketsize = true;
                                    if (packet[7] == 0x41) {
                                        break;
                                    }
                                    throw new InvalidOperationException();
                                }
                            }
                        }
                        this.Send(iPAddress, HubSetOperatingMode);
                        b.Clear();
                        foundpacketsize = false;
                        while (this._searchallowed && !foundpacketsize) {
                            try {
                                b.AddRange(this.Receive());
                            }
                            catch {
                            }
                            foreach (byte[] packet in this.ExtractPackets(b.ToArray())) {
                                if (packet[0] == 0x43 && packet.Length == 9) {
                                    foundpacketsize = true;
                                    if (packet[7] == 0x41) {
                                        break;
                                    }
                                    throw new InvalidOperationException();
                                }
                            }
                        }
                        // The mode is checked again after the setup commands, with the same frame
                        // rules as the first wait.
                        waitforprogmode = false;
                        while (this._searchallowed && !waitforprogmode) {
                            this.Send(iPAddress, HubGetStatusBytes);
                            b.Clear();
                            foundpacketsize = false;
                            while (this._searchallowed && !waitforprogmode && !foundpacketsize) {
                                try {
                                    b.AddRange(this.Receive());
                                }
                                catch {
                                }
                                foreach (byte[] packet in this.ExtractPackets(b.ToArray())) {
                                    if (packet.Length > 10 && packet[0] == 0x43 && packet.Length == 12 + (packet[10] << 1)) {
                                        foundpacketsize = true;
                                        if (packet[7] != 0x41) {
                                            throw new InvalidOperationException();
                                        }
                                        this._cryptomode = ((packet[5] & 0x08) == 0x08);
                                        if (this._cryptomode) {
                                            throw new NotSupportedException();
                                        }
                                        waitforprogmode = (((packet[9] != 0x04) && ((packet[8] & 0x02) == 0x02)));
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    // The actual request. The first frame with lead byte 0x43 is returned whatever
                    // its content is, and the caller compares it.
                    bool foundpacket = false;
                    b.Clear();
                    this.Send(iPAddress, data);
                    for (int i = 0; i < this._attemptcount; i++) {
                        try {
                            b.AddRange(this.Receive());
                        }
                        catch {
                        }
                        foreach (byte[] packet in this.ExtractPackets(b.ToArray())) {
                            if (packet[0] == 0x43) {
                                foundpacket = true;
                                lastPacket = packet.ToArray();
                                break;
                            }
                        }
                        if (foundpacket) {
                            break;
                        }
                        Thread.Sleep(500);
                    }
                    // Null here means no 0x43 frame arrived within the attempts.
                    return lastPacket;
                }
                catch {
                }
            }
            return lastPacket;
        }

        /// <summary>
        /// Commas in the address become dots, so an address typed with commas still parses with
        /// IPAddress.Parse when a search starts.
        /// </summary>
        private void IPTextBox_Leave(object sender, EventArgs e) {
            this.IPTextBox.Text = this.IPTextBox.Text.Replace(',', '.');
        }

        /// <summary>
        /// The search button both starts and stops a session, because ConnectHardware toggles.
        /// </summary>
        private void button2_Click(object sender, EventArgs e) {
            this.ConnectHardware();
        }

        /// <summary>
        /// Clearing the flags lets the background loops that test them end after the form closes.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e) {
            this._searchallowed = this._hardwareinoperation = this._hardwareconnected = this._eventwait = false;
        }

        /// <summary>
        /// Clears the result label whenever the progress group is disabled, unless a successful
        /// result is being shown.
        /// </summary>
        private void ProgressUIBlock_EnabledChanged(object sender, EventArgs e) {
            if (!this._complete && !this.ProgressUIBlock.Enabled) {
                this.label4.Text = string.Empty;
            }
        }

        private void ReanimateCheckBox_CheckedChanged(object sender, EventArgs e) {
            // Holding Shift while toggling leaves the address box enabled or disabled as it was,
            // for example to reanimate a device at a chosen address.
            if (!this._shiftheld) {
                this.BusAddressUpDown.Enabled = !this.ReanimateCheckBox.Checked;
            }
            if (this.ReanimateCheckBox.Checked) {
                // Minimum is assigned first, then Value. Reanimation starts at address 0 and a
                // normal search at address 1.
                this.BusAddressUpDown.Value = this.BusAddressUpDown.Minimum = 0;
            }
            else {
                this.BusAddressUpDown.Value = this.BusAddressUpDown.Minimum = 1;
            }
        }

        /// <summary>
        /// With KeyPreview on, the form sees Shift presses first, and the checkbox handler reads
        /// _shiftheld.
        /// </summary>
        private void MainForm_KeyDown(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.ShiftKey) {
                this._shiftheld = true;
            }
        }

        private void MainForm_KeyUp(object sender, KeyEventArgs e) {
            if (e.KeyCode == Keys.ShiftKey) {
                this._shiftheld = false;
            }
        }

        /// <summary>
        /// Delegate type used by GetControlText to call itself through Invoke.
        /// </summary>
        private delegate string GetControlTextDelegate(Control control);

        /// <summary>
        /// Hub type byte and display name for one device type. HubType goes into the
        /// programming-mode command and must match byte 4 of device events.
        /// </summary>
        private class DeviceTypeDesc {
            internal DeviceTypeDesc(byte ht, string n) {
                this.HubType = ht;
                this.Name = n;
            }
            internal byte HubType { get; set; }
            internal string Name { get; set; }
        }

        /// <summary>
        /// Fixed hub commands: four zero bytes followed by a three-byte command. They are sent as
        /// they are, without a checksum.
        /// </summary>
        private static byte[] HubGetStatusBytes = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x47, 0x53, 0x54 };
        private static byte[] HubSetWorkIPBytes = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x53, 0x56, 0x49 };
        private static byte[] HubClearDeviceList = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x46, 0x43, 0x4C };
        private static byte[] HubSetOperatingMode = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x4D, 0x53, 0x43 };
        /// <summary>
        /// Exact reply expected by StartProgramming from SendArray: lead byte 0x43, length 6, and
        /// 0x41 at byte 7.
        /// </summary>
        private static byte[] HubResponseOK = new byte[] { 0x43, 0x06, 0x00, 0x00, 0x00, 0x00, 0x00, 0x41, 0x76 };
        /// <summary>
        /// HubSetOperatingMode followed by four zero bytes. ProbeHardware sends it during hub
        /// setup.
        /// </summary>
        private static byte[] HubSetOperatingModeZeroArgs = new byte[] { 0x00, 0x00, 0x00, 0x00, 0x4D, 0x53, 0x43, 0x00, 0x00, 0x00, 0x00 };


        /// <summary>
        /// Filled in the constructor. Lookups with a type byte not in the map throw
        /// KeyNotFoundException, which the callers catch.
        /// </summary>
        private Dictionary<byte, DeviceTypeDesc> FirmwareToDesc = new Dictionary<byte, DeviceTypeDesc>();
        /// <summary>
        /// Bus address of the probed device, or -1 before any successful probe.
        /// </summary>
        private int _curraddr = -1;
        /// <summary>
        /// True while Shift is held, tracked by the form's key handlers.
        /// </summary>
        private bool _shiftheld = false;
        /// <summary>
        /// Type byte found by the probe, or 0x70 when reanimating. RestoreDevicePassport writes it
        /// back.
        /// </summary>
        private byte _currtype;
        /// <summary>
        /// Five passport bytes read by ProbeHardware, null until a probe succeeds.
        /// </summary>
        private List<byte> _currpass;
    }
}
