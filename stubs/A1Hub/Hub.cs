// Stand-in for the hardware that these machines lack: an A1 hub (concentrator) on 127.0.0.1
// port 1001 with one A1 device on its bus, answering as ../shared/hub-protocol.md says.
// Start: mono A1Hub.exe <bus address> <type code>, e.g. "3 113" for an A1T at address 3.
namespace A1Transform {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Threading;

    public class Hub {

        public byte[] Memory = new byte[65536];
        private TcpListener _listener;
        private byte _address;
        private byte _mode = 2;
        private byte[] _program = new byte[65536];
        private int _end;
        private int _load;
        private int _page = -1;
        private byte[] _programmed = new byte[2];
        private Queue<byte> _events = new Queue<byte>();

        public Hub(byte address, byte type) {
            this._address = this.Memory[253] = address;
            this.Memory[254] = type;
        }

        public static void Main(string[] args) {
            new Hub(byte.Parse(args[0]), byte.Parse(args[1])).Start();
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start() {
            this._listener = new TcpListener(IPAddress.Loopback, 1001);
            this._listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            this._listener.Start();
            new Thread(() => {
                try {
                    while (true) {
                        Socket client = this._listener.AcceptSocket();
                        new Thread(() => this.Serve(client)) { IsBackground = true }.Start();
                    }
                }
                catch (SocketException) {
                }
            }) { IsBackground = true }.Start();
        }

        public void Stop() {
            this._listener.Stop();
        }

        private void Serve(Socket client) {
            byte[] b = new byte[1500];
            int bc;
            try {
                while ((bc = client.Receive(b)) > 0) {
                    for (int at = 0; at < bc; ) {
                        byte[] f = b.Skip(at).Take(bc - at).ToArray();
                        f = f.Take(FrameLength(f)).ToArray();
                        at += f.Length;
                        byte[] answer;
                        lock (this) {
                            answer = this.Answer(f);
                        }
                        Console.WriteLine("{0} -> {1}", BitConverter.ToString(f), answer == null ? "-" : BitConverter.ToString(answer));
                        if (answer != null) {
                            client.Send(answer);
                        }
                    }
                }
            }
            catch (SocketException) {
            }
            client.Close();
        }

        // The length of the frame that a read starts with, as one read may hold several: a hub
        // command is 7 bytes, 11 for MPC and for MSC with four zero bytes that start no next
        // command; a bus frame is its length byte and 2.
        private static int FrameLength(byte[] f) {
            if (f.Length >= 7 && f.Take(4).All(x => x == 0)) {
                return f.Length >= 11 && (f[5] == 'P' || f[4] == 'M' && f.Skip(7).Take(4).All(x => x == 0) && (f.Length == 11 || f[11] < 'A')) ? 11 : 7;
            }
            return f.Length > 1 ? f[1] + 2 : f.Length;
        }

        private byte[] Answer(byte[] f) {
            if (f.Length >= 7 && f[0] == 0 && f[1] == 0 && f[2] == 0 && f[3] == 0) {
                string cmd = new string(f.Skip(4).Take(3).Select(c => (char)c).ToArray());
                if (cmd == "GST") {
                    if (this._events.Count == 0 && this._page >= 0) {
                        this._events.Enqueue(this.CheckPage());
                    }
                    if (this._events.Count > 0) {
                        byte code = this._events.Dequeue();
                        if (code >= 4) {
                            this._mode = 2;
                        }
                        return Frame(0x4E, this._programmed[0], this._programmed[1], 0x80, code, 0x00);
                    }
                    return Frame(0x43, 0, 0, 0, 0, 0x41, 0x02, this._mode, 0);
                }
                if (cmd == "MSC") {
                    this._mode = 2;
                }
                else if (cmd == "MPC") {
                    this._mode = 4;
                    this._programmed = f.Skip(7).Take(2).ToArray();
                    this._end = 0;
                    this._events.Enqueue(1);
                }
                return Frame(0x43, 0, 0, 0, 0, 0x41);
            }
            if (f.Length < 4 || f[0] != this._address || f.Aggregate((x, y) => (byte)(x ^ y)) != 0) {
                return null;
            }
            byte[] args = f.Skip(3).Take(f.Length - 4).ToArray();
            byte ack = f[f.Length - 1];
            switch (f[2]) {
                case 0x04:
                    int from = args[1] + (args.Length > 2 ? args[2] << 8 : 0);
                    List<byte> data = this.Memory.Skip(from).Take(args[0]).ToList();
                    data.Add(data.Aggregate((byte)0, (x, y) => (byte)(x ^ y)));
                    return Frame(0x41, data.ToArray());
                case 0x05:
                    args.Skip(2).ToArray().CopyTo(this.Memory, args[0] + (args[1] << 8));
                    return Frame(0x41, ack);
                case 0x07:
                    int at = args[0] + (args[1] << 8) + (args[2] << 16);
                    if (at + args.Length - 3 > this.Memory.Length) {
                        return Frame(0x41, 0x01, 0x01);
                    }
                    args.Skip(3).ToArray().CopyTo(this.Memory, at);
                    args.Skip(3).ToArray().CopyTo(this._program, at);
                    this._end = Math.Max(this._end, at + args.Length - 3);
                    return Frame(0x41, 0x00, 0x00);
                case 0xA4:
                    this._load = args[0] + (args[1] << 8) + (args[2] << 16);
                    this._page = 0;
                    return Frame(0x41, ack);
                case 0xA3:
                    this._address = this.Memory[253];
                    return Frame(0x41, ack);
            }
            return null;
        }

        // The check of one 4096-byte page from the load address, made when the next status poll
        // asks for it: the memory must still hold what was written there since MPC (3), till the
        // end of the highest block written (4).
        private byte CheckPage() {
            int from = this._load + this._page * 4096;
            int length = Math.Min(4096, this._end - from);
            if (length <= 0) {
                this._page = -1;
                return 4;
            }
            if (!this.Memory.Skip(from).Take(length).SequenceEqual(this._program.Skip(from).Take(length))) {
                this._page = -1;
                return 5;
            }
            this._page++;
            return 3;
        }

        private static byte[] Frame(byte type, params byte[] payload) {
            List<byte> f = new List<byte> { type, (byte)(payload.Length + 1), (byte)((payload.Length + 1) >> 8) };
            f.AddRange(payload);
            f.Add((byte)-f.Sum(x => x));
            return f.ToArray();
        }
    }
}
