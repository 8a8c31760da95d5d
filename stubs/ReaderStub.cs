// リーダー装置の代役（スタブ）です。実機ではありません。
// 擬似端末を作ってコマンドラインで指定したパスにリンクし、../shared/reader-protocol.md のフレームに答えます。
// 使い方: ReaderStub <リンクするパス> <タグのEPC(16進)> ...
// 受信と送信の各フレームを標準出力に記録します。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace ReaderStub
{
    public class Program
    {
        [DllImport("libc", SetLastError = true)]
        private static extern int posix_openpt(int flags);
        [DllImport("libc", SetLastError = true)]
        private static extern int grantpt(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern int unlockpt(int fd);
        [DllImport("libc")]
        private static extern IntPtr ptsname(int fd);
        [DllImport("libc", SetLastError = true)]
        private static extern int read(int fd, byte[] buf, int count);
        [DllImport("libc", SetLastError = true)]
        private static extern int write(int fd, byte[] buf, int count);

        private const int O_RDWR = 2;
        private const int O_NOCTTY = 0x100;

        //タグ: バンク0 予備(キルパスワード,アクセスパスワード), 1 EPC(CRC,PC,EPC), 2 TID, 3 USER
        private class Tag
        {
            public byte[][] Bank = new byte[4][];
            public byte[] Rssi;
            public bool Killed;

            public byte[] Epc()
            {
                return Bank[1].Skip(4).ToArray();
            }
        }

        //設定の取得コードと既定値
        private static readonly Dictionary<byte, byte[]> DefaultSettings = new Dictionary<byte, byte[]>
        {
            { 0x0D, new byte[] { 0xC1, 0x28 } },
            { 0x11, new byte[] { 0x00, 0x00 } },
            { 0x13, new byte[] { 0x01, 0x90, 0x00, 0x64, 0x00, 0x0A, 0xFD, 0x08, 0x01, 0x02, 0x00 } },
            { 0x15, new byte[] { 0x00, 0xE6 } },
            { 0x34, new byte[] { 0x00, 0x05, 0x05, 0x05 } },
        };

        //設定コード → 取得コード
        private static readonly Dictionary<byte, byte> SetToGet = new Dictionary<byte, byte>
        {
            { 0x0E, 0x0D }, { 0x12, 0x11 }, { 0x14, 0x13 }, { 0x16, 0x15 }, { 0x35, 0x34 },
        };

        private readonly object lockObj = new object();
        private readonly int fd;
        private readonly List<Tag> tags = new List<Tag>();
        private Dictionary<byte, byte[]> settings;
        private volatile byte[] continuous = null;

        public static void Main(string[] args)
        {
            new Program(args).Run();
        }

        //Run しなければ、何も答えないリーダーになる
        public Program(string[] args)
        {
            for (int i = 1; i < args.Length; i++)
            {
                Tag tag = new Tag();
                byte[] epc = Convert.FromHexString(args[i]);
                tag.Bank[0] = new byte[8];
                tag.Bank[1] = new byte[] { 0x00, 0x00, (byte)((epc.Length / 2) << 3), 0x00 }.Concat(epc).ToArray();
                tag.Bank[2] = new byte[] { 0xE2, 0x80, 0x11, 0x00, 0x20, 0x00, 0x00, (byte)i };
                tag.Bank[3] = new byte[8];
                tag.Rssi = new byte[] { (byte)(0x30 + 0x10 * i), (byte)(0x20 + 0x10 * i), 0x10, 0x12 };
                tags.Add(tag);
            }
            settings = new Dictionary<byte, byte[]>(DefaultSettings);

            fd = posix_openpt(O_RDWR | O_NOCTTY);
            if (fd < 0 || grantpt(fd) != 0 || unlockpt(fd) != 0)
            {
                throw new IOException("posix_openpt failed: " + Marshal.GetLastWin32Error());
            }
            string slave = Marshal.PtrToStringAnsi(ptsname(fd));
            File.Delete(args[0]);
            File.CreateSymbolicLink(args[0], slave);
            Log("linked " + args[0] + " -> " + slave);
        }

        private static void Log(string text)
        {
            Console.WriteLine("[reader-stub] " + text);
        }

        private void Run()
        {
            List<byte> buffer = new List<byte>();
            byte[] chunk = new byte[4096];
            while (true)
            {
                int n = read(fd, chunk, chunk.Length);
                if (n <= 0)
                {
                    //ポートが閉じられている間は EIO になる。開き直されるまで待つ。
                    Thread.Sleep(20);
                    continue;
                }
                buffer.AddRange(chunk.Take(n));
                while (Consume(buffer))
                {
                }
            }
        }

        //バッファの先頭からフレームか文字列行を一つ取り出して処理する。取り出せたら true。
        private bool Consume(List<byte> buffer)
        {
            if (buffer.Count == 0)
            {
                return false;
            }
            if (buffer[0] != 0xBB)
            {
                int cr = buffer.IndexOf((byte)'\r');
                if (cr < 0)
                {
                    return false;
                }
                string line = Encoding.UTF8.GetString(buffer.Take(cr).ToArray());
                buffer.RemoveRange(0, cr + 1);
                Log("RX line " + line);
                if (line == "testbuzzer_on")
                {
                    Log("buzzer on");
                }
                else if (line == "testbuzzer_off")
                {
                    Log("buzzer off");
                }
                return true;
            }
            if (buffer.Count < 5)
            {
                return false;
            }
            int length = (buffer[3] << 8) | buffer[4];
            if (buffer.Count < length + 8)
            {
                return false;
            }
            byte[] frame = buffer.Take(length + 8).ToArray();
            buffer.RemoveRange(0, length + 8);
            Log("RX " + Convert.ToHexString(frame));
            ushort crc = Crc(frame, 1, length + 5);
            if (frame[length + 5] != 0x7E || frame[length + 6] != (crc >> 8) || frame[length + 7] != (crc & 0xFF))
            {
                Log("bad frame: CRC or end mark, dropped");
                return true;
            }
            lock (lockObj)
            {
                Answer(frame[2], frame.Skip(5).Take(length).ToArray());
            }
            return true;
        }

        //CRC-16 多項式 0x1021, 初期値 0xFFFF
        private static ushort Crc(byte[] data, int start, int count)
        {
            ushort crc = 0xFFFF;
            for (int i = start; i < start + count; i++)
            {
                crc ^= (ushort)(data[i] << 8);
                for (int j = 0; j < 8; j++)
                {
                    crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
                }
            }
            return crc;
        }

        private void Send(byte type, byte code, byte[] payload)
        {
            byte[] frame = new byte[] { 0xBB, type, code, (byte)(payload.Length >> 8), (byte)payload.Length }
                .Concat(payload).Concat(new byte[] { 0x7E, 0, 0 }).ToArray();
            ushort crc = Crc(frame, 1, payload.Length + 5);
            frame[frame.Length - 2] = (byte)(crc >> 8);
            frame[frame.Length - 1] = (byte)crc;
            Log("TX " + Convert.ToHexString(frame));
            write(fd, frame, frame.Length);
        }

        private void Ack(byte code)
        {
            Send(0x01, code, new byte[] { 0x00 });
        }

        private void Error(byte code, byte error)
        {
            Send(0x01, 0xFF, new byte[] { code, 0x00, error });
        }

        private void Answer(byte code, byte[] payload)
        {
            if (SetToGet.ContainsKey(code))
            {
                settings[SetToGet[code]] = payload;
                Ack(code);
            }
            else if (settings.ContainsKey(code))
            {
                Send(0x01, code, settings[code]);
            }
            else if (code == 0x08)
            {
                settings = new Dictionary<byte, byte[]>(DefaultSettings);
                Ack(code);
            }
            else if (code == 0x3A)
            {
                Inventory(payload);
            }
            else if (code == 0x37)
            {
                continuous = null;
                Ack(code);
            }
            else if (code == 0x29 || code == 0x46 || code == 0x65 || code == 0x82)
            {
                Access(code, payload);
            }
            else
            {
                //0x33, 0xAF, 0x8F, 0x8E など
                Ack(code);
            }
        }

        //3A: 読み取り種別, RSSIフラグ, 08/0F, 停止タグ数, 停止秒数, ラウンド数(2)
        private void Inventory(byte[] payload)
        {
            Ack(0x3A);
            int rounds = (payload[5] << 8) | payload[6];
            //新しいインベントリは動いているものに代わる
            continuous = rounds == 0 ? payload : null;
            if (rounds == 0)
            {
                new Thread(() =>
                {
                    while (continuous == payload)
                    {
                        lock (lockObj)
                        {
                            if (continuous == payload)
                            {
                                Round(payload);
                            }
                        }
                        Thread.Sleep(100);
                    }
                }) { IsBackground = true }.Start();
                return;
            }
            for (int i = 0; i < rounds; i++)
            {
                Round(payload);
            }
            Send(0x02, 0x3A, new byte[] { 0x1F });
        }

        private void Round(byte[] payload)
        {
            int bank = payload[0] == 0xA0 ? 2 : payload[0] == 0xB0 ? 3 : payload[0] == 0x80 ? 0 : -1;
            foreach (Tag tag in tags.Where(t => !t.Killed))
            {
                IEnumerable<byte> data = new byte[] { payload[0], payload[1], 0x01 }.Concat(tag.Bank[1].Skip(2));
                if (bank >= 0)
                {
                    data = data.Concat(tag.Bank[bank]);
                }
                if (payload[1] == 0x01)
                {
                    data = data.Concat(tag.Rssi);
                }
                Send(0x02, 0x3A, data.ToArray());
            }
        }

        //29/46/65/82: パスワード(4), EPC長(2), EPC, 残り
        private void Access(byte code, byte[] payload)
        {
            if (code == 0x82)
            {
                Log("lock data " + Convert.ToHexString(payload.Skip(payload.Length - 3).ToArray()));
            }
            byte[] password = payload.Take(4).ToArray();
            int n = (payload[4] << 8) | payload[5];
            byte[] epc = payload.Skip(6).Take(n).ToArray();
            byte[] rest = payload.Skip(6 + n).ToArray();
            Tag tag = tags.FirstOrDefault(t => !t.Killed && t.Epc().SequenceEqual(epc));
            if (tag == null)
            {
                Error(code, 0x80);
                return;
            }
            byte[] expected = tag.Bank[0].Skip(code == 0x65 ? 0 : 4).Take(4).ToArray();
            if (!password.SequenceEqual(expected))
            {
                Error(code, 0x82);
                return;
            }
            if (code == 0x65)
            {
                tag.Killed = true;
                Ack(code);
                return;
            }
            if (code == 0x82)
            {
                Ack(code);
                return;
            }
            byte[] memory = tag.Bank[rest[0]];
            int start = ((rest[1] << 8) | rest[2]) * 2;
            int count = ((rest[3] << 8) | rest[4]) * 2;
            byte[] data = rest.Skip(5).ToArray();
            if (code == 0x29)
            {
                if (count == 0)
                {
                    count = memory.Length - start;
                }
                if (start + count > memory.Length || count < 0)
                {
                    Error(code, 0x03);
                    return;
                }
                Send(0x01, code, memory.Skip(start).Take(count).ToArray());
                return;
            }
            if (start + data.Length > memory.Length)
            {
                Error(code, 0x03);
                return;
            }
            Array.Copy(data, 0, memory, start, data.Length);
            Ack(code);
        }
    }
}
