// Stand-in for SQL Server: the Service Broker queues and query-notification subscriptions that
// SqlDependency uses, kept in memory.
using System.Collections.Concurrent;
using System.Security;
using System.Text.RegularExpressions;

namespace SqlServerStandIn;

sealed class Broker
{
    const string QueryNotification = "http://schemas.microsoft.com/SQL/Notifications/QueryNotification";

    readonly ConcurrentDictionary<string, BlockingCollection<object[]>> queues =
        new ConcurrentDictionary<string, BlockingCollection<object[]>>(StringComparer.OrdinalIgnoreCase);
    readonly List<(string Table, string Service, string Message)> subscriptions = new List<(string, string, string)>();

    public static readonly Column[] ReceiveColumns =
    {
        new Column { Name = "message_type_name", Type = Column.NVarChar, Length = 0xFFFF },
        new Column { Name = "conversation_handle", Type = Column.Guid, Length = 16 },
        new Column { Name = "message_body", Type = Column.Xml },
    };

    public void CreateQueue(string name) => queues.TryAdd(name, new BlockingCollection<object[]>());

    /// <summary>A query sent with a notification request subscribes the table it reads.</summary>
    public void Subscribe(string table, string options, string message)
    {
        Match service = Regex.Match(options, "service=\"?([^;\"]+)", RegexOptions.IgnoreCase);
        lock (subscriptions) subscriptions.Add((table, service.Groups[1].Value, message));
    }

    /// <summary>A change to a table ends its subscriptions and queues one notification for each.</summary>
    public void Changed(string table, string info)
    {
        List<(string Table, string Service, string Message)> fired;
        lock (subscriptions)
        {
            fired = subscriptions.Where(s => s.Table == table).ToList();
            subscriptions.RemoveAll(s => s.Table == table);
        }
        foreach (var subscription in fired)
        {
            if (!queues.TryGetValue(subscription.Service, out var queue)) continue;
            string body = "<qn:QueryNotification xmlns:qn=\"" + QueryNotification + "\" id=\"1\" type=\"change\" source=\"data\" info=\"" + info
                + "\" database_id=\"1\"><qn:Message>" + SecurityElement.Escape(subscription.Message) + "</qn:Message></qn:QueryNotification>";
            queue.Add(new object[] { QueryNotification, Guid.NewGuid(), body });
        }
    }

    /// <summary>WAITFOR(RECEIVE …): the next message of the queue, or null when none came in time.</summary>
    public object[] Receive(string queueName, int milliseconds, CancellationToken stopping)
    {
        if (!queues.TryGetValue(queueName, out var queue)) return null;
        try
        {
            return queue.TryTake(out object[] message, milliseconds, stopping) ? message : null;
        }
        catch (OperationCanceledException)
        {
            return null;
        }
    }
}
