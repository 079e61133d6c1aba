// Stand-in for the CAD host's API: the failures that opening a model raises, handed to the
// registered processor.
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
  /// <summary>
  /// In order of severity.
  /// </summary>
  public enum FailureSeverity
  {
    Warning,
    Error
  }

  public enum FailureResolutionType
  {
    Default
  }

  public enum FailureProcessingResult
  {
    Continue,
    ProceedWithCommit,
    WaitForUserInput
  }

  public interface IFailuresProcessor
  {
    void Dismiss(Document doc);
    FailureProcessingResult ProcessFailures(FailuresAccessor failuresAccessor);
  }

  public class FailureMessageAccessor
  {
    internal FailureSeverity Severity;
    private string Description;
    private int FailingElementCount;
    internal int AttemptedResolutionCount;

    internal FailureMessageAccessor(FailureSeverity severity, string description, int failingElementCount, int attemptedResolutionCount)
    {
      Severity = severity;
      Description = description;
      FailingElementCount = failingElementCount;
      AttemptedResolutionCount = attemptedResolutionCount;
    }

    public string GetDescriptionText()
    {
      return Description;
    }

    public ICollection<ElementId> GetFailingElementIds()
    {
      // These ids are simply 0 to count-1 and point to no real failing elements. Revit returns the
      // ids of the elements that fail.
      return Enumerable.Range(0, FailingElementCount).Select(i => new ElementId(i)).ToList();
    }
  }

  public class FailuresAccessor
  {
    private List<FailureMessageAccessor> Messages;

    internal FailuresAccessor(IEnumerable<FailureMessageAccessor> messages)
    {
      Messages = messages.ToList();
    }

    public IList<FailureMessageAccessor> GetFailureMessages()
    {
      return Messages.ToList();
    }

    public IList<FailureResolutionType> GetAttemptedResolutionTypes(FailureMessageAccessor message)
    {
      return Enumerable.Repeat(FailureResolutionType.Default, message.AttemptedResolutionCount).ToList();
    }

    /// <summary>
    /// The highest severity among the messages.
    /// </summary>
    public FailureSeverity GetSeverity()
    {
      return Messages.Max(message => message.Severity);
    }

    public void DeleteAllWarnings()
    {
      Messages.RemoveAll(message => FailureSeverity.Warning == message.Severity);
    }
  }
}
