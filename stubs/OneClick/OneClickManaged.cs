// Stand-in for the requesting application's message queue. It carries the messages over standard
// input (one message a line) and standard output (one line a call).
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading;

namespace OneClickRevit
{
  /// <summary>
  /// Queues each line of standard input as a message:
  /// &lt;Message&gt;|&lt;requesterID&gt;|&lt;fileName&gt;|&lt;saveLoc&gt;|&lt;viewName&gt;|&lt;levelofDetail&gt;.
  /// Every other call prints its name and arguments, split by |.
  /// </summary>
  public class OneClickManaged
  {
    public enum Message
    {
      AVAILABLE,
      EXPORT,
      QUIT,
      STATUS_3DSMAX_OPEN,
      STATUS_OPEN_FILE,
      STATUS_REQUEST_VIEWS,
      STATUS_EXPORT,
      ERROR_REVIT_CONNECTION,
      ERROR_FILE_LOAD,
      ERROR_FILE_VIEW_PROCESSING,
      ERROR_REQUESTER_NOT_FOUND,
      ERROR_VIEW_NOT_FOUND
    }

    private ConcurrentQueue<string> Messages = new ConcurrentQueue<string>();

    public OneClickManaged()
    {
      Thread reader = new Thread(() =>
      {
        string line;
        while (null != (line = Console.ReadLine()))
        {
          if (line.Length > 0)
            Messages.Enqueue(line);
        }
      });
      reader.IsBackground = true;
      reader.Start();
    }

    public bool HasMessage()
    {
      return !Messages.IsEmpty;
    }

    /// <summary>
    /// Takes the first message; fields the line leaves off keep the caller's values.
    /// </summary>
    public void PopMessage(ref Message message, ref int requesterID, ref string fileName, ref string saveLoc, ref string viewName, ref int levelofDetail)
    {
      if (Messages.TryDequeue(out string line))
        Read(line, ref message, ref requesterID, ref fileName, ref saveLoc, ref viewName, ref levelofDetail);
    }

    /// <summary>
    /// Reads the first message and leaves it queued.
    /// </summary>
    public void Peekmessage(ref Message message, ref int requesterID, ref string fileName, ref string saveLoc, ref string viewName, ref int levelofDetail)
    {
      if (Messages.TryPeek(out string line))
        Read(line, ref message, ref requesterID, ref fileName, ref saveLoc, ref viewName, ref levelofDetail);
    }

    private static void Read(string line, ref Message message, ref int requesterID, ref string fileName, ref string saveLoc, ref string viewName, ref int levelofDetail)
    {
      string[] fields = line.Split('|');
      message = Enum.Parse<Message>(fields[0]);
      if (fields.Length > 1)
        requesterID = int.Parse(fields[1]);
      if (fields.Length > 2)
        fileName = fields[2];
      if (fields.Length > 3)
        saveLoc = fields[3];
      if (fields.Length > 4)
        viewName = fields[4];
      if (fields.Length > 5)
        levelofDetail = int.Parse(fields[5]);
    }

    public void SetRequesterID(int requesterID)
    {
      Send(nameof(SetRequesterID), requesterID);
    }

    public void ReportProgress(Message message, int requesterID, int progress)
    {
      Send(nameof(ReportProgress), message, requesterID, progress);
    }

    public void ReportError(Message message, int requesterID)
    {
      Send(nameof(ReportError), message, requesterID);
    }

    public void ProcessView(int requesterID)
    {
      Send(nameof(ProcessView), requesterID);
    }

    public void SendViews(int requesterID, string[] viewNames)
    {
      Send(nameof(SendViews), viewNames.Prepend<object>(requesterID).ToArray());
    }

    public void SendMissingExternalReferences(int requesterID, string[] missingFiles)
    {
      Send(nameof(SendMissingExternalReferences), missingFiles.Prepend<object>(requesterID).ToArray());
    }

    public void SendErrorMessages(string[] errorMessages)
    {
      Send(nameof(SendErrorMessages), errorMessages);
    }

    private static void Send(string name, params object[] fields)
    {
      Console.WriteLine(string.Join("|", fields.Prepend(name)));
    }
  }
}
