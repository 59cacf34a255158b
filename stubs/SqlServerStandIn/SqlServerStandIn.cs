// A plain stand-in for SQL Server, for the tests and the example; it is not SQL Server.
// It listens on 127.0.0.1 and speaks just enough TDS 7.4 (MS-TDS) for System.Data.SqlClient to
// log in (any user and password), send SQL batches, sp_executesql RPC requests, transaction
// manager requests and attention. It records the text of each statement in the order it came and
// answers every request with DONE alone: it holds no data, returns no rows and parses no SQL.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace Stubs
{
    public sealed class SqlServerStandIn : IDisposable
    {
        private const byte Response = 0x04;
        private readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly List<TcpClient> clients = new List<TcpClient>();
        private readonly List<string> statements = new List<string>();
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
                    Record(Encoding.Unicode.GetString(message, AllHeadersLength(message), message.Length - AllHeadersLength(message)));
                    return Packet(Done(0));
                case 0x03:
                    Record(RpcStatement(message, AllHeadersLength(message)));
                    return Packet(Done(0));
                case 0x0E: return Packet(Concat(Transaction(BitConverter.ToUInt16(message, AllHeadersLength(message))), Done(0)));
                case 0x06: return Packet(Done(0x0020));
                default: throw new InvalidDataException($"TDS packet type {type} is not served by the stand-in.");
            }
        }

        private void Record(string statement)
        {
            lock (statements) statements.Add(statement);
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
                EnvChange(7, new byte[] { 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }),
                EnvChange(4, Concat(BVarChar("4096"), BVarChar("4096"))),
                Concat(new byte[] { 0xAD }, BitConverter.GetBytes((ushort)loginAck.Length), loginAck),
                Done(0));
        }

        private static byte[] EnvChange(byte type, byte[] values) =>
            Concat(new byte[] { 0xE3 }, BitConverter.GetBytes((ushort)(values.Length + 1)), new[] { type }, values);

        private static byte[] Done(ushort status) =>
            Concat(new byte[] { 0xFD }, BitConverter.GetBytes(status), new byte[2], new byte[8]);

        private static byte[] BVarChar(string text) => Concat(new[] { (byte)text.Length }, Encoding.Unicode.GetBytes(text));

        private static byte[] Packet(byte[] data)
        {
            var length = data.Length + 8;
            return Concat(new byte[] { Response, 0x01, (byte)(length >> 8), (byte)length, 0, 0, 1, 0 }, data);
        }

        private static byte[] Concat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
    }
}
