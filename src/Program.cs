using System;
using System.Linq;
using Autodesk.Revit;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Events;
using OneClickRevit;
using RevitAssemblyResolver;
using System.Reflection;
using System.Collections.Generic;

namespace RevitHelperApplication
{
  /// <summary>
  /// Headless entry point: loads Revit assemblies, starts Revit without a UI, then polls the
  /// OneClick queue until told to stop.
  /// </summary>
  class Program
  {
    /// <summary>
    /// Revit requires a single-threaded apartment on the calling thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
      bool good = true;
      OneClickManaged oneClickMng = new OneClickManaged();
      // Revit assemblies are expected in the Rx folder beside this executable's parent directory.
      string revitAssemblyDir = System.IO.Path.GetFullPath(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "../Rx"));
 
      Resolver r = null;
      try
      {
        r = new Resolver(revitAssemblyDir); // resolves *ALL* Revit assemblies...
      }
      catch
      {
        good = false;
      }
      finally
      {
        if (true == good)
        {
          Start(oneClickMng);
        }
        else
        {
          // The loop still runs without Revit so that the first incoming message gets a connection
          // error instead of silence.
          Loop(oneClickMng, null, false);
        }

        if (null != r) // always dispose
          r.Dispose();
      }
    }

    /// <summary>
    /// Polls every 100 ms. A loopCount of 3000 or more ends the loop, so it exits after about 300 s
    /// with no requests, or at once after a quit, an export or a failed connection.
    /// </summary>
    private static void Loop(OneClickManaged oneClickMng, RevitDocumentCache revitDoc, bool revitConnected)
    {
      // Setup the loop information.
      int loopCount = 0;
      int waitTime = 100;
      bool revitAlive = true;

      do
      {
        // Sleep the thread between loop iterations
        System.Threading.Thread.Sleep(waitTime);
        loopCount++;

        // Check to see if there is a message to process.
        bool retVal = oneClickMng.HasMessage();

        // If there is a valid message, do something interesting with it.
        if (true == retVal)
        {
          if (false == revitConnected)
          {
            oneClickMng.ReportError(OneClickManaged.Message.ERROR_REVIT_CONNECTION, -1);
            // Without Revit nothing can be served, so the first message ends the helper.
            loopCount = 3000;
          }
          else
          {
            //if this is the first connection, let the OneClick helper know we are alive.
            if (revitAlive)
            {
              revitAlive = false;
              // Sent once, on the first message handled, as the alive signal; 10000 is the
              // progress scale's full value.
              oneClickMng.ReportProgress(OneClickManaged.Message.STATUS_3DSMAX_OPEN, -1, 10000);
            }

            OneClickManaged.Message retMessage = OneClickManaged.Message.AVAILABLE;
            int requesterID = 0;
            string fileName = "";
            string saveLoc = "";
            string viewName = "";
            int levelofDetail = 10;

            oneClickMng.PopMessage(ref retMessage, ref requesterID, ref fileName, ref saveLoc, ref viewName, ref levelofDetail);

            if (OneClickManaged.Message.AVAILABLE == retMessage)
            {
              revitDoc.RequestViews(requesterID, fileName);
              // A view request resets the idle counter so the helper stays up for a later export.
              loopCount = 0;
            }
            else if (OneClickManaged.Message.EXPORT == retMessage)
            {
              revitDoc.ExportView(requesterID, fileName, saveLoc, viewName, levelofDetail);
              // One export per process run; the helper exits afterwards.
              loopCount = 3000;
            }
            else if (OneClickManaged.Message.QUIT == retMessage)
            {
              loopCount = 3000;
            }
          }
        }


      } while (loopCount < 3000);
    }

    /// <summary>
    /// Starts Revit and builds the document cache. Any failure leaves good false, and Loop then
    /// reports connection errors.
    /// </summary>
    private static void Start(OneClickManaged oneClickMng)
    {
      bool good = true;
      Product product = null;
      RevitDocumentCache revitDoc = null;

      try
      {
        if (true == good)
        {
          product = Product.GetInstalledProduct();
          if (null == product)
          {
            throw new Exception();
          }

          // use any the valid for App GUIDs , the will not be checked by Revit.
          ClientApplicationId clId = new ClientApplicationId(new Guid("8D48DA32-F3A3-4343-A78C-B795A76D1339"), "RevitInteropFor3dsMax", "adsk");
          // The version string given to Revit for this client id.
          clId.SetClientApplicationVer("2013");
          product.Init(clId, "I am authorized by Autodesk to use this UI-less functionality.");
          Autodesk.Revit.ApplicationServices.Application revitApp = product.Application;
          // Subscribed before any document is opened, so quit requests can cancel long opens and
          // exports.
          revitApp.ProgressChanged += RevitDocumentCache.RevitApp_ProgressChanged;

          // Register the failure handling was Revit errors encounter problems.
          Autodesk.Revit.ApplicationServices.Application.RegisterFailuresProcessor(new RevitHelperFailureProcessor(oneClickMng));

          if (null == revitApp)
          {
            throw new Exception();
          }

          revitDoc = new RevitDocumentCache(revitApp, oneClickMng);
        }
      }
      catch
      {
        // It failed to connect to Revit, so mark false so this will be known
        good = false;
      }
      finally
      {
        // Start the loop checking for incoming messages
        Loop(oneClickMng, revitDoc, good);

        // The loop runs before disposal, so Revit stays alive for the helper's whole lifetime.
        if (null != product) // always dispose
          product.Dispose();
      }
    }

    /// <summary>
    /// 
    /// Revit Document Cache
    /// 
    /// Much of this is to manage only loading the document if
    /// a new document is requested, but does not need to be repeatedly
    /// loaded for multiple requests.  This will increase the responsiveness
    /// when re-exporting or exporting additional views.
    /// 
    /// </summary>
    private class RevitDocumentCache
    {
      private Autodesk.Revit.ApplicationServices.Application RevitApp = null; // only reference to revit app, needed to do anything
      /// <summary>
      /// Static because the static progress handler also needs it.
      /// </summary>
      private static OneClickManaged OneClickMng = null; // required for messaging back to max.
      private Document RevitDocument = null; // only references the current targeted document
      private bool DocumentOpen = false; // need to know if one is open.
      private ViewSet DocumentViews = null; // Views of the current document

      /// <summary>
      /// -1 means no requester's file is loaded, which forces PrepareDocument to reopen.
      /// </summary>
      private int CurrentRequester = -1; // Used to identify the current active document.
      private FBXExportOptions FBXExportOptions = new FBXExportOptions(); // Options used to help control the FBX export,
      /// <summary>
      /// Maps each requester to the file it last asked for; the cached document belongs to
      /// CurrentRequester only.
      /// </summary>
      private Dictionary<int, string> Requesters = new Dictionary<int, string>();

      public RevitDocumentCache(Autodesk.Revit.ApplicationServices.Application revitApp, OneClickManaged oneClickMng)
      {
        this.RevitApp = revitApp;
        RevitDocumentCache.OneClickMng = oneClickMng;
      }

      /// <summary>
      /// Sends nothing when no linked .rvt is missing; other reference types are ignored.
      /// </summary>
      public void SendMissingReferences(int requesterID)
      {
        List<string> missingFiles = new List<string>();

        ICollection<ElementId> collect = ExternalFileUtils.GetAllExternalFileReferences(RevitDocument);

        for (int i = 0; i < collect.Count; i++)
        {

          var extFile = ExternalFileUtils.GetExternalFileReference(RevitDocument, collect.ElementAt(i));
          LinkedFileStatus status = extFile.GetLinkedFileStatus();

          // Linked file status: missing
          //
          if (status == LinkedFileStatus.Missing)
          {
            // Get defined absolute path
            //
            ModelPath path = extFile.GetAbsolutePath();

            // Convert model path to user visible path
            //
            string missFilePath = ModelPathUtils.ConvertModelPathToUserVisiblePath(path);

            // Append path with missing file name and path
            //
            if (missFilePath.Length > 4 && missFilePath.EndsWith(".rvt", StringComparison.OrdinalIgnoreCase))
            {
              missingFiles.Add(missFilePath);
            }
          }
        }

        if (0 == missingFiles.Count)
          return;

        // build an array
        string[] missingReferenceList = new string[missingFiles.Count];
        int index = 0;
        foreach(string missingFile in missingFiles)
        {
          missingReferenceList[index] = missingFile;
          index++;
        }

        OneClickMng.SendMissingExternalReferences(requesterID, missingReferenceList);
       }

      // use this to allow cancel.
      public static void RevitApp_ProgressChanged(object sender, ProgressChangedEventArgs e)
      {
        // Peeks rather than pops, so the quit message stays queued and the main loop then consumes
        // it and exits.
        bool retVal = OneClickMng.HasMessage();

        // If there is a valid message, do something interesting with it.
        if (true == retVal)
        {
          OneClickManaged.Message retMessage = OneClickManaged.Message.AVAILABLE;
          int requesterID = 0;
          string fileName = "";
          string saveLoc = "";
          string viewName = "";
          int levelofDetail = 10;

          // Only the message type matters here; the other fields are discarded.
          OneClickMng.Peekmessage(ref retMessage, ref requesterID, ref fileName, ref saveLoc, ref viewName, ref levelofDetail);

          if (OneClickManaged.Message.QUIT == retMessage)
          {
            e.Cancel();
          }
        }
      }

      private ViewSet GetViewsForFBX()
      {
        OneClickMng.ReportProgress(OneClickManaged.Message.STATUS_REQUEST_VIEWS, CurrentRequester, 0);
        // Filter only document 3D views
        ViewSet views = new ViewSet();

        try
        {

          FilteredElementCollector viewCollector = new FilteredElementCollector(RevitDocument);
          FilteredElementIterator iter = viewCollector.OfClass(typeof(View)).GetElementIterator();

          while (iter.MoveNext())
          {
            View v = iter.Current as View;

            if (v != null)
            {
              // Only printable non-template 3D views are offered, since these are the ones
              // exported to FBX.
              if (false == v.IsTemplate && true == v.CanBePrinted && ViewType.ThreeD == v.ViewType)
                views.Insert(v);
            }
          }
          OneClickMng.ReportProgress(OneClickManaged.Message.STATUS_REQUEST_VIEWS, CurrentRequester, 10000);
        }
        catch (Exception)
        {
          throw;
        }

        return views;
      }

      /// <summary>
      /// Returns true when the requester's file is open and its views are collected; each failure
      /// is reported to the OneClick side and returns false.
      /// </summary>
      private bool PrepareDocument(int requesterID)
      {
        bool retVal = false;
        // Only bother preparing the document if it isn't the one requested.
        if (CurrentRequester == requesterID)
        {
          retVal = true;
        }
        else
        {
          

          OneClickMng.ReportProgress(OneClickManaged.Message.STATUS_OPEN_FILE, requesterID, 0);
          try
          {
            string fileName = Requesters[requesterID];
            if (DocumentOpen)
            {
              // Only one document is kept open at a time; the old one is closed unsaved before the
              // next opens.
              RevitDocument.Close(false);      // this closes the document.
              RevitDocument.Dispose();         // this releases the ref for the program so Revit will clean up the document.
              DocumentOpen = false;
              CurrentRequester = -1;           // no requester's file is loaded until the next open succeeds.

            }

            try
            {

              OpenOptions options = new OpenOptions();
              // Detaching keeps workshared central files from being locked or changed by this
              // helper.
              options.DetachFromCentralOption = DetachFromCentralOption.DetachAndPreserveWorksets;

              FilePath modelPath = new FilePath(fileName);
              RevitDocument = RevitApp.OpenDocumentFile(modelPath, options);
              OneClickMng.ReportProgress(OneClickManaged.Message.STATUS_OPEN_FILE, requesterID, 10000);

              // We do this second try an catch statement so that we can distinguish the failure it causes.
              // This is only important when determining file version and Revit files become deleted (for example)
              try
              {
                // Set before collecting views, so even if that fails the open document is recorded
                // and later closed.
                CurrentRequester = requesterID;
                DocumentOpen = true;
                DocumentViews = GetViewsForFBX();
                retVal = true;
              }
              catch
              {
                CurrentRequester = -1;       // the views are not collected, so the next request reopens.
                OneClickMng.ReportError(OneClickManaged.Message.ERROR_FILE_VIEW_PROCESSING, requesterID);
              }
            }
            catch
            {
              OneClickMng.ReportError(OneClickManaged.Message.ERROR_FILE_LOAD, requesterID);
            }
          }
          // This is only used to indentify when the RevitXXX hasn't been handled.
          // This shouldn't happen, but is kept around for debugging purposes.
          catch (KeyNotFoundException)
          {
            OneClickMng.ReportError(OneClickManaged.Message.ERROR_REQUESTER_NOT_FOUND, requesterID);
          }
          
        }

        return retVal;
      }

      public void RequestViews(int requesterID, string fileName)
      {
        // Add the Requester (but replace any open ones).
        if (Requesters.ContainsKey(requesterID) && Requesters[requesterID] == fileName)
        {
          // Do nothing.
        }
        else
        {
          // A new file for a known requester clears the cache match so PrepareDocument reopens it.
          Requesters[requesterID] = fileName;
          if (CurrentRequester == requesterID)
            CurrentRequester = -1;
        }
        
        // Must run before PrepareDocument, so the OneClick side knows the requester before
        // progress reports arrive.
        OneClickMng.SetRequesterID(requesterID);

        // only send information if internal request
        if (PrepareDocument(requesterID))
        {
          // Copy only the names of the 3D views, so we can create a point helper for each one of them.
          string[] viewNames = new string[DocumentViews.Size];

          DocumentViews.ForwardIterator();
          int index = 0;
          foreach (View viewIter in DocumentViews)
          {
            viewNames[index] = viewIter.ViewName;
            index++;
          }

          // check for missing references
          SendMissingReferences(requesterID);

          // Build and send the response message.
          OneClickMng.SendViews(requesterID, viewNames);
        }
        
      }

      public void ExportView(int requesterID, string fileName, string exportTo, string viewName, int levelofDetail)
      {


        if (Requesters.ContainsKey(requesterID) && Requesters[requesterID] == fileName)
        {
          // Do nothing.
        }
        else
        {
          Requesters[requesterID] = fileName;
          if (CurrentRequester == requesterID)
            CurrentRequester = -1;
        }
        if (PrepareDocument(requesterID))
        {
          OneClickMng.ReportProgress(OneClickManaged.Message.STATUS_EXPORT, requesterID, 0);
          // find view name
          bool foundView = false;
          foreach (View viewIter in DocumentViews)
          {
            // An empty view name exports the first 3D view found.
            if (string.IsNullOrEmpty(viewName) || viewName == viewIter.ViewName)
            {
              // Setup the views to export
              ViewSet exportView = new ViewSet();
              exportView.Insert(viewIter);

              // Setup the export options
              if (levelofDetail > 0)
              {
                FBXExportOptions.LevelsOfDetailValue = levelofDetail;
                FBXExportOptions.UseLevelsOfDetail = true;
              }

              // The export target is split into folder and file name, as Export takes them
              // separately. A failed or cancelled export is reported as an error, not as a
              // processed view.
              bool exported;
              try
              {
                exported = RevitDocument.Export(
                  System.IO.Path.GetDirectoryName(exportTo),
                  System.IO.Path.GetFileName(exportTo),
                  exportView,
                  FBXExportOptions);
              }
              catch
              {
                exported = false;
              }
              if (false == exported)
              {
                OneClickMng.ReportError(OneClickManaged.Message.ERROR_FILE_VIEW_PROCESSING, requesterID);
                return;
              }
              
              // Notify the OneClick manager that we finished processing the view.
              OneClickMng.ProcessView(requesterID);
              foundView = true;
              OneClickMng.ReportProgress(OneClickManaged.Message.STATUS_EXPORT, requesterID, 10000);
              break;
            }
          }

          // Send not found message
          if (false == foundView)
          {
            OneClickMng.ReportError(OneClickManaged.Message.ERROR_VIEW_NOT_FOUND, requesterID);
          }
        }
      }
    }
  }
}
