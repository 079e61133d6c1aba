// Stand-in for the CAD host's API: the host is a whole program and is not rebuilt here. It starts
// at once, opens model files of plain text (see Document) and raises progress and failures.
using System;
using System.IO;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;

namespace Autodesk.Revit
{
  /// <summary>
  /// The installed host, started without a UI.
  /// </summary>
  public class Product : IDisposable
  {
    public ApplicationServices.Application Application { get; private set; }

    public static Product GetInstalledProduct()
    {
      return new Product();
    }

    public void Init(ClientApplicationId clientId, string text)
    {
      Application = new ApplicationServices.Application();
    }

    public void Dispose()
    {
      Application = null;
    }
  }

  /// <summary>
  /// Names the program that drives the host.
  /// </summary>
  public class ClientApplicationId
  {
    public ClientApplicationId(Guid id, string name, string vendor)
    {
    }

    public void SetClientApplicationVer(string version)
    {
    }
  }
}

namespace Autodesk.Revit.ApplicationServices
{
  public class Application
  {
    private static IFailuresProcessor FailuresProcessor = null;

    /// <summary>
    /// Raised as long work starts; a handler may cancel it.
    /// </summary>
    public event EventHandler<ProgressChangedEventArgs> ProgressChanged;

    public static void RegisterFailuresProcessor(IFailuresProcessor processor)
    {
      FailuresProcessor = processor;
    }

    /// <summary>
    /// Throws when cancelled, when the file cannot be read, or when its failures wait for a user.
    /// </summary>
    public Document OpenDocumentFile(ModelPath path, OpenOptions options)
    {
      if (IsCancelled())
        throw new OperationCanceledException("Opening was cancelled.");

      Document document = new Document(this, File.ReadAllLines(path.Path));
      if (document.Failures.Count > 0 && null != FailuresProcessor
        && FailureProcessingResult.WaitForUserInput == FailuresProcessor.ProcessFailures(new FailuresAccessor(document.Failures)))
        throw new InvalidOperationException("The failures wait for a user, and there is none.");

      return document;
    }

    /// <summary>
    /// Raises ProgressChanged and says whether a handler cancelled.
    /// </summary>
    internal bool IsCancelled()
    {
      ProgressChangedEventArgs e = new ProgressChangedEventArgs();
      ProgressChanged?.Invoke(this, e);
      return e.Cancelled;
    }
  }
}

namespace Autodesk.Revit.DB.Events
{
  public class ProgressChangedEventArgs : EventArgs
  {
    internal bool Cancelled { get; private set; }

    public void Cancel()
    {
      Cancelled = true;
    }
  }
}
