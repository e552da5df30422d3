// Stand-in for System.Diagnostics.Eventing.Reader, the Windows event log that the System.Diagnostics.EventLog
// package serves on Windows. The log is a folder: EVENTLOG_DIR (default eventlog under the temp folder), one
// subfolder per log (System/), one event per .xml file in Windows' event XML.
using System.Xml.Linq;
using System.Xml.XPath;

namespace System.Diagnostics.Eventing.Reader;

public enum PathType
{
    LogName = 1,
}

public class EventLogQuery
{
    /// <summary>
    /// The pathType argument is ignored here and the path is always read as a log name, unlike the
    /// real class, which can also open a saved log file when given PathType.FilePath.
    /// </summary>
    public EventLogQuery(string path, PathType pathType, string query)
    {
        Path = path;
        Query = query;
    }

    internal string Path { get; }

    internal string Query { get; }
}

public class EventRecord
{
    private readonly string xml;
    private readonly string? message;

    internal EventRecord(string xml, XElement root)
    {
        this.xml = xml;
        var system = root.Element("System")!;
        Id = int.Parse(system.Element("EventID")!.Value);
        Level = byte.TryParse(system.Element("Level")?.Value, out var level) ? level : null;
        message = root.Element("RenderingInfo")?.Element("Message")?.Value;
    }

    public int Id { get; }

    public byte? Level { get; }

    /// <summary>
    /// The text comes only from the record's RenderingInfo Message element, or null when there is
    /// none, whereas the real method renders the description from the event publisher's message
    /// resources.
    /// </summary>
    public string? FormatDescription() => message;

    public string ToXml() => xml;
}

public class EventRecordWrittenEventArgs : EventArgs
{
    internal EventRecordWrittenEventArgs(EventRecord record) => EventRecord = record;

    public EventRecord EventRecord { get; }
}

public class EventLogWatcher : IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(250);

    private readonly string query;
    private readonly string folder;
    private readonly HashSet<string> seen = new();
    private Timer? timer;

    public EventLogWatcher(EventLogQuery eventQuery)
    {
        query = eventQuery.Query;
        var logs = Environment.GetEnvironmentVariable("EVENTLOG_DIR") ?? Path.Combine(Path.GetTempPath(), "eventlog");
        folder = Path.Combine(logs, eventQuery.Path);
        Directory.CreateDirectory(folder);
    }

    public event EventHandler<EventRecordWrittenEventArgs>? EventRecordWritten;

    // Enabled, the watcher delivers the events written after that moment.
    public bool Enabled
    {
        get
        {
            lock (seen)
            {
                return timer is not null;
            }
        }

        set
        {
            lock (seen)
            {
                if (value == (timer is not null))
                {
                    return;
                }

                timer?.Dispose();
                timer = null;
                if (value)
                {
                    seen.Clear();
                    seen.UnionWith(Directory.GetFiles(folder, "*.xml"));
                    timer = new Timer(_ => Poll(), null, PollInterval, PollInterval);
                }
            }
        }
    }

    public void Dispose() => Enabled = false;

    private void Poll()
    {
        if (!Monitor.TryEnter(seen))
        {
            return;
        }

        try
        {
            foreach (var file in Directory.GetFiles(folder, "*.xml").Order())
            {
                if (timer is null || seen.Contains(file))
                {
                    continue;
                }

                try
                {
                    var text = File.ReadAllText(file);
                    var root = XDocument.Parse(text).Root!;
                    foreach (var element in root.DescendantsAndSelf())
                    {
                        element.Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
                        element.Name = element.Name.LocalName;
                    }

                    var record = new EventRecord(text, root);
                    seen.Add(file);
                    if (root.Document!.XPathSelectElements(query).Any())
                    {
                        EventRecordWritten?.Invoke(this, new EventRecordWrittenEventArgs(record));
                    }
                }
                catch (Exception)
                {
                    // Not written whole yet: tried again at the next poll.
                }
            }
        }
        catch (IOException)
        {
            // The folder is gone for now: looked at again at the next poll.
        }
        finally
        {
            Monitor.Exit(seen);
        }
    }
}
