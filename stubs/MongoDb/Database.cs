// Stands in for a MongoDB server's command side: the handshake and the commands of the blob store
// persistence (find, aggregate with $match/$project/$limit, update with upsert, $set, $setOnInsert
// and $inc), over collections kept in memory.
using MongoDB.Bson;

namespace MongoDb;

internal sealed class Database
{
    private readonly Dictionary<string, List<BsonDocument>> _collections = new();
    private int _connectionId;

    public BsonDocument Run(string db, BsonDocument command)
    {
        var name = command.GetElement(0).Name;
        try
        {
            lock (_collections)
            {
                return name switch
                {
                    "hello" or "isMaster" or "ismaster" => Hello(),
                    "ping" or "endSessions" => new BsonDocument("ok", 1.0),
                    "find" => Cursor(db, command, Find(db, command)),
                    "aggregate" => Cursor(db, command, Aggregate(db, command)),
                    "update" => Update(db, command),
                    _ => throw new NotSupportedException(name),
                };
            }
        }
        catch (NotSupportedException e)
        {
            return new BsonDocument { { "ok", 0.0 }, { "errmsg", $"not supported here: {e.Message}" }, { "code", 115 }, { "codeName", "CommandNotSupported" } };
        }
    }

    private BsonDocument Hello() => new()
    {
        { "helloOk", true }, { "isWritablePrimary", true }, { "ismaster", true },
        { "maxBsonObjectSize", 16 * 1024 * 1024 }, { "maxMessageSizeBytes", 48_000_000 }, { "maxWriteBatchSize", 100_000 },
        { "localTime", DateTime.UtcNow }, { "logicalSessionTimeoutMinutes", 30 }, { "connectionId", ++_connectionId },
        { "minWireVersion", 0 }, { "maxWireVersion", 21 }, { "readOnly", false }, { "ok", 1.0 },
    };

    private List<BsonDocument> Collection(string db, BsonDocument command)
    {
        var ns = $"{db}.{command[0].AsString}";
        if (!_collections.TryGetValue(ns, out var documents)) _collections[ns] = documents = [];
        return documents;
    }

    private static BsonDocument Cursor(string db, BsonDocument command, IEnumerable<BsonDocument> batch) => new()
    {
        { "cursor", new BsonDocument { { "firstBatch", new BsonArray(batch) }, { "id", 0L }, { "ns", $"{db}.{command[0].AsString}" } } },
        { "ok", 1.0 },
    };

    private IEnumerable<BsonDocument> Find(string db, BsonDocument command)
    {
        var found = Collection(db, command).Where(d => Matches(d, command.GetValue("filter", new BsonDocument()).AsBsonDocument));
        if (command.GetValue("limit", 0).ToInt32() is var limit and not 0) found = found.Take(Math.Abs(limit));
        return command.TryGetValue("projection", out var projection)
            ? found.Select(d => Project(d, projection.AsBsonDocument)).ToList()
            : found.Select(d => d.DeepClone().AsBsonDocument).ToList();
    }

    private IEnumerable<BsonDocument> Aggregate(string db, BsonDocument command)
    {
        IEnumerable<BsonDocument> documents = Collection(db, command);
        foreach (var stage in command["pipeline"].AsBsonArray.Select(s => s.AsBsonDocument.GetElement(0)))
        {
            documents = stage.Name switch
            {
                "$match" => documents.Where(d => Matches(d, stage.Value.AsBsonDocument)),
                "$project" => documents.Select(d => Project(d, stage.Value.AsBsonDocument)),
                "$limit" => documents.Take(stage.Value.ToInt32()),
                _ => throw new NotSupportedException(stage.Name),
            };
        }
        return documents.Select(d => d.DeepClone().AsBsonDocument).ToList();
    }

    private BsonDocument Update(string db, BsonDocument command)
    {
        var documents = Collection(db, command);
        int matched = 0, modified = 0;
        var upserted = new BsonArray();
        foreach (var (statement, index) in command["updates"].AsBsonArray.Select((s, i) => (s.AsBsonDocument, i)))
        {
            var filter = statement["q"].AsBsonDocument;
            var update = statement["u"].AsBsonDocument;
            var targets = documents.Where(d => Matches(d, filter));
            var hits = statement.GetValue("multi", false).ToBoolean() ? targets.ToList() : targets.Take(1).ToList();
            if (hits.Count == 0 && statement.GetValue("upsert", false).ToBoolean())
            {
                // A new document starts from the filter's equality fields, then takes the update.
                var document = new BsonDocument(filter.Where(e => !IsOperators(e.Value)));
                Apply(document, update, inserting: true);
                if (!document.Contains("_id")) document.InsertAt(0, new BsonElement("_id", ObjectId.GenerateNewId()));
                documents.Add(document);
                upserted.Add(new BsonDocument { { "index", index }, { "_id", document["_id"] } });
                continue;
            }
            foreach (var document in hits)
            {
                var before = document.DeepClone();
                Apply(document, update, inserting: false);
                if (!before.Equals(document)) modified++;
            }
            matched += hits.Count;
        }
        var reply = new BsonDocument { { "n", matched + upserted.Count }, { "nModified", modified } };
        if (upserted.Count > 0) reply["upserted"] = upserted;
        reply["ok"] = 1.0;
        return reply;
    }

    private static void Apply(BsonDocument document, BsonDocument update, bool inserting)
    {
        foreach (var (op, fields) in update.Select(e => (e.Name, e.Value.AsBsonDocument)))
        {
            foreach (var field in fields)
            {
                switch (op)
                {
                    case "$set":
                    case "$setOnInsert" when inserting:
                        document[field.Name] = field.Value;
                        break;
                    case "$setOnInsert":
                        break;
                    case "$inc":
                        document[field.Name] = document.TryGetValue(field.Name, out var value) ? Add(value, field.Value) : field.Value;
                        break;
                    default:
                        throw new NotSupportedException(op);
                }
            }
        }
    }

    private static BsonValue Add(BsonValue a, BsonValue b) =>
        a.IsDouble || b.IsDouble ? a.ToDouble() + b.ToDouble()
        : a.IsInt64 || b.IsInt64 ? a.ToInt64() + b.ToInt64()
        : (BsonValue)(a.ToInt32() + b.ToInt32());

    private static bool Matches(BsonDocument document, BsonDocument filter) =>
        filter.All(condition => Test(document.GetValue(condition.Name, BsonNull.Value), condition.Value));

    private static bool Test(BsonValue value, BsonValue condition)
    {
        if (!IsOperators(condition))
        {
            return Same(value, condition);
        }
        return condition.AsBsonDocument.All(o => o.Name switch
        {
            "$eq" => Same(value, o.Value),
            "$in" => o.Value.AsBsonArray.Any(v => Same(value, v)),
            _ => throw new NotSupportedException(o.Name),
        });
    }

    private static bool IsOperators(BsonValue condition) =>
        condition is BsonDocument operators && operators.ElementCount > 0 && operators.GetElement(0).Name.StartsWith('$');

    private static bool Same(BsonValue a, BsonValue b) => a.Equals(b) || (a.IsNumeric && b.IsNumeric && a.CompareTo(b) == 0);

    /// <summary>
    /// Inclusion (field: 1) and field references (name: "$field"); _id is kept unless excluded.
    /// </summary>
    private static BsonDocument Project(BsonDocument document, BsonDocument projection)
    {
        var result = new BsonDocument();
        if (!projection.Contains("_id") && document.Contains("_id")) result["_id"] = document["_id"];
        foreach (var e in projection)
        {
            if (e.Value is BsonString s && s.Value.StartsWith('$'))
            {
                if (document.TryGetValue(s.Value[1..], out var referenced)) result[e.Name] = referenced;
            }
            else if (e.Value.ToBoolean() && document.TryGetValue(e.Name, out var included))
            {
                result[e.Name] = included;
            }
        }
        return result;
    }
}
