using System.Collections.Generic;
using Autodesk.Revit.DB;
using OneClickRevit;

namespace RevitHelperApplication
{
  /// <summary>
  /// Registered application-wide in Start, so every failure raised while a document is opened or
  /// exported passes through here and is forwarded to the OneClick side.
  /// </summary>
  class RevitHelperFailureProcessor : IFailuresProcessor
  {
    /// <summary>
    /// Static, so the last constructed processor decides where every instance sends errors.
    /// </summary>
    private static OneClickManaged OneClickMng = null;

    public RevitHelperFailureProcessor(OneClickManaged oneClickMng)
    {
      OneClickMng = oneClickMng;
    }

    /// <summary>
    /// Implement this method to perform any additional operations just before a document is closed. 
    /// </summary>
    /// <param name="doc">
    /// The currently open document about to be closed.
    /// </param>
    public void Dismiss(Document doc)
    {

    }

    /// <summary>
    /// Implement this method to process in-session failures. 
    /// </summary>
    /// <param name="failuresAccessor">
    /// Allows clients to process failure information in the document modification session.
    /// </param>
    /// <returns>
    /// The processing result.
    /// </returns>
    public FailureProcessingResult ProcessFailures(FailuresAccessor failuresAccessor)
    {
      IList<FailureMessageAccessor> failureMessages = failuresAccessor.GetFailureMessages();
      bool isError = false;

      IList<FailureResolutionType> failureResolutionTypes;

      string[] exceptionMessages = new string[failureMessages.Count];
      int i = 0;

      foreach (FailureMessageAccessor failureMessage in failureMessages)
      {
        failureResolutionTypes = failuresAccessor.GetAttemptedResolutionTypes(failureMessage);
        // Once three or more resolutions have been tried for one message, stop and hand back to
        // Revit rather than loop; no errors are sent in that case.
        if (failureResolutionTypes.Count >= 3)
        {
          return FailureProcessingResult.WaitForUserInput;
        }

        // A failure tied to elements counts as an error that needs resolution, even when overall
        // severity is higher than warning.
        if (failureMessage.GetFailingElementIds().Count > 0)
        {
          isError = true;
        }

        exceptionMessages[i] = failureMessage.GetDescriptionText();
        i++;
      }

      // Send errors to OneClick
      OneClickMng.SendErrorMessages(exceptionMessages);

      // Only when the overall severity is Warning are all warnings dropped and the transaction
      // committed.
      if (failuresAccessor.GetSeverity() == FailureSeverity.Warning)
      {
        // Delete warnings and allow processing to continue.
        failuresAccessor.DeleteAllWarnings();

        return FailureProcessingResult.ProceedWithCommit;
      }
      else
      {
        if (isError)
        {
          // Allow for resolution attempt
          return FailureProcessingResult.WaitForUserInput;
        }
        else
        {
          // Backup in case current direct return has logic issue.
          return FailureProcessingResult.Continue;
        }

      }

    }
  }
}
