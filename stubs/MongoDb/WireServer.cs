// Stands in for a MongoDB server's network side: the wire protocol's message framing, OP_QUERY
// (the driver's first handshake) answered with OP_REPLY, and OP_MSG answered with OP_MSG.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace MongoDb;

public sealed class WireServer : IDisposable
{
    private const int OpReply = 1, OpQuery = 2004, OpMsg = 2013;
    private readonly TcpListener _listener;
    private readonly Database _database = new();
    private int _requestId;

    public WireServer(int port)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public void Dispose() => _listener.Stop();

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { return; }
            _ = ServeAsync(client);
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var header = new byte[16];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var length = BinaryPrimitives.ReadInt32LittleEndian(header);
                var requestId = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(4));
                var opCode = BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(12));
                var body = new byte[length - 16];
                await stream.ReadExactlyAsync(body);

                if (opCode == OpQuery)
                {
                    // flags, full collection name ("admin.$cmd"), skip, return count, query.
                    var nameEnd = Array.IndexOf(body, (byte)0, 4);
                    var db = Encoding.UTF8.GetString(body, 4, nameEnd - 4).Split('.')[0];
                    var query = ReadDocument(body, nameEnd + 9);
                    if (query.TryGetValue("$query", out var inner)) query = inner.AsBsonDocument;
                    var reply = _database.Run(db, query).ToBson();
                    var message = new byte[16 + 20 + reply.Length];
                    BinaryPrimitives.WriteInt64LittleEndian(message.AsSpan(20), 0);
                    BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(32), 1);
                    reply.CopyTo(message, 36);
                    await SendAsync(stream, message, requestId, OpReply);
                }
                else if (opCode == OpMsg)
                {
                    var flags = BinaryPrimitives.ReadUInt32LittleEndian(body);
                    var command = ReadSections(body, (flags & 1) != 0 ? body.Length - 4 : body.Length);
                    var reply = _database.Run(command["$db"].AsString, command).ToBson();
                    // moreToCome: the client wants no answer.
                    if ((flags & 2) != 0) continue;
                    var message = new byte[16 + 5 + reply.Length];
                    reply.CopyTo(message, 21);
                    await SendAsync(stream, message, requestId, OpMsg);
                }
                else
                {
                    return;
                }
            }
        }
        catch (Exception e) when (e is EndOfStreamException or IOException or ObjectDisposedException)
        {
        }
    }

    /// <summary>
    /// Kind 0 is the command itself; each kind 1 section is a document sequence that joins the
    /// command as an array under its identifier (e.g. the updates of an update command).
    /// </summary>
    private static BsonDocument ReadSections(byte[] body, int end)
    {
        BsonDocument? command = null;
        var sequences = new List<(string, BsonArray)>();
        var offset = 4;
        while (offset < end)
        {
            var kind = body[offset++];
            if (kind == 0)
            {
                command = ReadDocument(body, offset);
                offset += BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(offset));
                continue;
            }
            var sectionEnd = offset + BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(offset));
            var nameEnd = Array.IndexOf(body, (byte)0, offset + 4);
            var documents = new BsonArray();
            sequences.Add((Encoding.UTF8.GetString(body, offset + 4, nameEnd - offset - 4), documents));
            for (offset = nameEnd + 1; offset < sectionEnd; offset += BinaryPrimitives.ReadInt32LittleEndian(body.AsSpan(offset)))
            {
                documents.Add(ReadDocument(body, offset));
            }
        }
        foreach (var (name, documents) in sequences) command![name] = documents;
        return command!;
    }

    private static BsonDocument ReadDocument(byte[] buffer, int offset)
    {
        var length = BinaryPrimitives.ReadInt32LittleEndian(buffer.AsSpan(offset));
        return BsonSerializer.Deserialize<BsonDocument>(buffer.AsSpan(offset, length).ToArray());
    }

    private async Task SendAsync(NetworkStream stream, byte[] message, int responseTo, int opCode)
    {
        BinaryPrimitives.WriteInt32LittleEndian(message, message.Length);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(4), Interlocked.Increment(ref _requestId));
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(8), responseTo);
        BinaryPrimitives.WriteInt32LittleEndian(message.AsSpan(12), opCode);
        await stream.WriteAsync(message);
    }
}
