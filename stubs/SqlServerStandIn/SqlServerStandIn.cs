// A plain stand-in for SQL Server, for the tests and the example; it is not SQL Server.
// It listens on 127.0.0.1 and speaks just enough TDS 7.4 (MS-TDS) for System.Data.SqlClient to
// log in (any user and password), send SQL batches, sp_executesql RPC requests, transaction
// manager requests and attention. It records the text of each statement in the order it came. A
// statement holding the text of an Answer is answered with that answer's rows, the rows its caller
// put in its database; any other with DONE alone. It parses no SQL and computes nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class SqlServerStandIn : IDisposable
    {
        private const byte Response = 0x04;
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly List<string> statements = new List<string>();
        private readonly List<(string Text, string[] Columns, object[][] Rows)> answers = new List<(string, string[], object[][])>();
        private long transactionCount;

        public SqlServerStandIn()
        {
            listener.Start();
            Task.Run(AcceptAsync);
        }

        private int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public string ConnectionString => $"Server=127.0.0.1,{Port};Database=StandIn;User ID=sa;Password=any;Encrypt=false;Pooling=false";

        /// <summary>The text of each statement received so far, oldest first.</summary>
        public IReadOnlyList<string> Statements
        {
            get { lock (statements) return statements.ToList(); }
        }

        /// <summary>
        /// From now on, a statement whose text contains text is answered with these columns and
        /// rows. Where several answers match, the first one set wins.
        /// </summary>
        public void Answer(string text, string[] columns, params object[][] rows)
        {
            lock (answers) answers.Add((text, columns, rows));
        }

        public void Dispose()
        {
            listener.Stop();
            lock (clients) clients.ForEach(c => c.Dispose());
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await listener.AcceptTcpClientAsync(); }
                catch (Exception) { return; }
                lock (clients) clients.Add(client);
                _ = Task.Run(() => ServeAsync(client));
            }
        }

        private async Task ServeAsync(TcpClient client)
        {
            try
            {
                var stream = client.GetStream();
                while (true)
                {
                    var (type, message) = await ReadMessageAsync(stream);
                    await stream.WriteAsync(Answer(type, message));
                }
            }
            catch (Exception)
            {
                client.Dispose();
            }
        }

        /// <summary>Reads packets until one carries the end-of-message status bit.</summary>
        private static async Task<(byte, byte[])> ReadMessageAsync(NetworkStream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var body = new byte[(header[2] << 8 | header[3]) - 8];
                await stream.ReadExactlyAsync(body);
                message.Write(body);
                if ((header[1] & 0x01) != 0)
                    return (header[0], message.ToArray());
            }
        }

        private byte[] Answer(byte type, byte[] message)
        {
            switch (type)
            {
                case 0x12: return Packet(PreLogin());
                case 0x10: return Packet(Login());
                case 0x01:
                    return Packet(Reply(Encoding.Unicode.GetString(message, AllHeadersLength(message), message.Length - AllHeadersLength(message))));
                case 0x03: return Packet(Reply(RpcStatement(message, AllHeadersLength(message))));
                case 0x0E: return Packet(Concat(Transaction(BitConverter.ToUInt16(message, AllHeadersLength(message))), Done(0)));
                case 0x06: return Packet(Done(0x0020));
                default: throw new InvalidDataException($"TDS packet type {type} is not served by the stand-in.");
            }
        }

        /// <summary>
        /// Records the statement and answers it with COLMETADATA, a ROW per row and DONE with its
        /// count, or DONE alone when no answer matches. A column's type follows its first non-null
        /// value.
        /// </summary>
        private byte[] Reply(string statement)
        {
            lock (statements) statements.Add(statement);
            (string Text, string[] Columns, object[][] Rows) answer;
            lock (answers) answer = answers.FirstOrDefault(a => statement.Contains(a.Text));
            if (answer.Text == null)
                return Done(0);
            var samples = answer.Columns.Select((_, i) => answer.Rows.Select(r => r[i]).FirstOrDefault(v => v != null)).ToArray();
            var columns = answer.Columns.Select((name, i) =>
                Concat(BitConverter.GetBytes(samples[i] is byte[] ? 80 : 0), new byte[] { 0x01, 0 }, TypeInfo(samples[i]), BVarChar(name)));
            var rows = answer.Rows.Select(r => Concat(new byte[] { 0xD1 }, Concat(r.Select((v, i) => Value(samples[i], v)).ToArray())));
            return Concat(new byte[] { 0x81 }, BitConverter.GetBytes((ushort)answer.Columns.Length), Concat(columns.ToArray()),
                Concat(rows.ToArray()), Done(0x0010, answer.Rows.Length));
        }

        /// <summary>TYPE_INFO: INTN, BITN, GUIDTYPE, DECIMALN(38), DATETIMN, BIGBINARY(8) or NVARCHAR.</summary>
        private static byte[] TypeInfo(object sample) => sample switch
        {
            int => new byte[] { 0x26, 4 },
            long => new byte[] { 0x26, 8 },
            bool => new byte[] { 0x68, 1 },
            Guid => new byte[] { 0x24, 16 },
            decimal d => new byte[] { 0x6A, 17, 38, d.Scale },
            DateTime => new byte[] { 0x6F, 8 },
            byte[] => new byte[] { 0xAD, 8, 0 },
            _ => Concat(new byte[] { 0xE7, 0x40, 0x1F }, Collation)
        };

        private static byte[] Value(object sample, object value)
        {
            if (sample is byte[] || sample is string || sample == null)
            {
                var bytes = value is byte[] binary ? binary : value == null ? null : Encoding.Unicode.GetBytes(value.ToString());
                return bytes == null ? new byte[] { 0xFF, 0xFF } : Concat(BitConverter.GetBytes((ushort)bytes.Length), bytes);
            }
            if (value == null)
                return new byte[] { 0 };
            var data = value switch
            {
                int i => BitConverter.GetBytes(i),
                long l => BitConverter.GetBytes(l),
                bool b => new[] { (byte)(b ? 1 : 0) },
                Guid g => g.ToByteArray(),
                decimal d => DecimalData(d, ((decimal)sample).Scale),
                DateTime t => Concat(BitConverter.GetBytes((t.Date - new DateTime(1900, 1, 1)).Days), BitConverter.GetBytes((uint)(t.TimeOfDay.Ticks * 3 / 100000))),
                _ => throw new InvalidDataException($"{value.GetType()} is not served by the stand-in.")
            };
            return Concat(new[] { (byte)data.Length }, data);
        }

        /// <summary>A sign byte (1 when positive) and the value at the column's scale as a 16-byte integer.</summary>
        private static byte[] DecimalData(decimal value, int scale)
        {
            var bits = decimal.GetBits(value);
            var magnitude = new BigInteger((uint)bits[2]) << 64 | new BigInteger((uint)bits[1]) << 32 | (uint)bits[0];
            var shift = scale - (bits[3] >> 16 & 0xFF);
            magnitude = shift >= 0 ? magnitude * BigInteger.Pow(10, shift) : magnitude / BigInteger.Pow(10, -shift);
            var integer = new byte[16];
            magnitude.TryWriteBytes(integer, out _, isUnsigned: true);
            return Concat(new[] { (byte)(value < 0 ? 0 : 1) }, integer);
        }

        private static int AllHeadersLength(byte[] message) => BitConverter.ToInt32(message, 0);

        /// <summary>
        /// The statement of sp_executesql: its first parameter, NVARCHAR up to 4000 characters and
        /// NTEXT beyond, which is what SqlClient sends.
        /// </summary>
        private static string RpcStatement(byte[] message, int offset)
        {
            var nameLength = BitConverter.ToUInt16(message, offset);
            offset += 2 + (nameLength == 0xFFFF ? 2 : nameLength * 2) + 2;
            offset += 1 + message[offset] * 2 + 1;
            if (message[offset] == 0x63)
                return Encoding.Unicode.GetString(message, offset + 14, BitConverter.ToInt32(message, offset + 10));
            return Encoding.Unicode.GetString(message, offset + 10, BitConverter.ToUInt16(message, offset + 8));
        }

        private byte[] Transaction(ushort request)
        {
            var descriptor = BitConverter.GetBytes(request == 5 ? ++transactionCount : transactionCount);
            switch (request)
            {
                case 5: return EnvChange(8, Concat(new byte[] { 8 }, descriptor, new byte[] { 0 }));
                case 7: return EnvChange(9, Concat(new byte[] { 0, 8 }, descriptor));
                case 8: return EnvChange(10, Concat(new byte[] { 0, 8 }, descriptor));
                default: throw new InvalidDataException($"Transaction request {request} is not served by the stand-in.");
            }
        }

        private static byte[] PreLogin()
        {
            // Options: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; then their data.
            var options = new (byte Token, byte[] Data)[]
            {
                (0, new byte[] { 16, 0, 0, 0, 0, 0 }), (1, new byte[] { 0x02 }), (2, new byte[] { 0 }),
                (3, new byte[4]), (4, new byte[] { 0 })
            };
            var offset = options.Length * 5 + 1;
            var table = new List<byte>();
            foreach (var option in options)
            {
                table.AddRange(new[] { option.Token, (byte)(offset >> 8), (byte)offset, (byte)(option.Data.Length >> 8), (byte)option.Data.Length });
                offset += option.Data.Length;
            }
            table.Add(0xFF);
            return Concat(table.ToArray(), Concat(options.Select(o => o.Data).ToArray()));
        }

        private static byte[] Login()
        {
            var name = BVarChar("SqlServerStandIn");
            var loginAck = Concat(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 }, name, new byte[] { 16, 0, 0, 0 });
            return Concat(
                EnvChange(1, Concat(BVarChar("StandIn"), BVarChar("master"))),
                EnvChange(7, Concat(new byte[] { 5 }, Collation, new byte[] { 0 })),
                EnvChange(4, Concat(BVarChar("4096"), BVarChar("4096"))),
                Concat(new byte[] { 0xAD }, BitConverter.GetBytes((ushort)loginAck.Length), loginAck),
                Done(0));
        }

        private static byte[] EnvChange(byte type, byte[] values) =>
            Concat(new byte[] { 0xE3 }, BitConverter.GetBytes((ushort)(values.Length + 1)), new[] { type }, values);

        private static byte[] Done(ushort status, long count = 0) =>
            Concat(new byte[] { 0xFD }, BitConverter.GetBytes(status), new byte[2], BitConverter.GetBytes(count));

        private static byte[] BVarChar(string text) => Concat(new[] { (byte)text.Length }, Encoding.Unicode.GetBytes(text));

        /// <summary>Splits a message into packets of the 4096-byte packet size; the last one ends it.</summary>
        private static byte[] Packet(byte[] data)
        {
            var chunks = data.Chunk(4096 - 8).ToArray();
            return Concat(chunks.Select((chunk, i) => Concat(
                new byte[] { Response, (byte)(i == chunks.Length - 1 ? 1 : 0), (byte)((chunk.Length + 8) >> 8), (byte)(chunk.Length + 8), 0, 0, (byte)(i + 1), 0 },
                chunk)).ToArray());
        }

        private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    }
}
