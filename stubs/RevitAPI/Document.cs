// Stand-in for the CAD host's API: models and their elements. A model file is plain UTF-8 text,
// one element a line, fields split by |:
//   View|<ViewName>|<ViewType>|<IsTemplate>|<CanBePrinted>
//   Link|<path>|<LinkedFileStatus>
//   Failure|<FailureSeverity>|<description>|<failing element count>|<attempted resolution count>
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Autodesk.Revit.DB
{
  public class ElementId
  {
    internal ElementId(int id)
    {
      IntegerValue = id;
    }

    internal int IntegerValue { get; }
  }

  public class Element
  {
  }

  public enum ViewType
  {
    FloorPlan,
    ThreeD
  }

  public class View : Element
  {
    public string ViewName { get; internal set; }
    public ViewType ViewType { get; internal set; }
    public bool IsTemplate { get; internal set; }
    public bool CanBePrinted { get; internal set; }
  }

  public enum LinkedFileStatus
  {
    Loaded,
    Missing
  }

  public class ModelPath
  {
    internal string Path { get; set; }
  }

  public class FilePath : ModelPath
  {
    public FilePath(string path)
    {
      Path = path;
    }
  }

  public static class ModelPathUtils
  {
    public static string ConvertModelPathToUserVisiblePath(ModelPath path)
    {
      return path.Path;
    }
  }

  public class ExternalFileReference : Element
  {
    internal ModelPath AbsolutePath { get; set; }
    internal LinkedFileStatus Status { get; set; }

    public ModelPath GetAbsolutePath()
    {
      return AbsolutePath;
    }

    public LinkedFileStatus GetLinkedFileStatus()
    {
      return Status;
    }
  }

  public static class ExternalFileUtils
  {
    public static ICollection<ElementId> GetAllExternalFileReferences(Document document)
    {
      // Ids here are positions in this stub's element list. They are not the document-wide element
      // ids that Revit assigns.
      return Enumerable.Range(0, document.Elements.Count)
        .Where(i => document.Elements[i] is ExternalFileReference)
        .Select(i => new ElementId(i))
        .ToList();
    }

    public static ExternalFileReference GetExternalFileReference(Document document, ElementId id)
    {
      return document.Elements[id.IntegerValue] as ExternalFileReference;
    }
  }

  public class ViewSet : IEnumerable
  {
    private List<View> Views = new List<View>();

    public int Size => Views.Count;

    public void Insert(View view)
    {
      Views.Add(view);
    }

    public IEnumerator ForwardIterator()
    {
      return GetEnumerator();
    }

    public IEnumerator GetEnumerator()
    {
      return Views.GetEnumerator();
    }
  }

  public class FilteredElementCollector
  {
    private IEnumerable<Element> Elements;

    public FilteredElementCollector(Document document)
    {
      Elements = document.Elements;
    }

    public FilteredElementCollector OfClass(Type type)
    {
      Elements = Elements.Where(type.IsInstanceOfType);
      return this;
    }

    public FilteredElementIterator GetElementIterator()
    {
      return new FilteredElementIterator(Elements.GetEnumerator());
    }
  }

  public class FilteredElementIterator
  {
    private IEnumerator<Element> Elements;

    internal FilteredElementIterator(IEnumerator<Element> elements)
    {
      Elements = elements;
    }

    public Element Current => Elements.Current;

    public bool MoveNext()
    {
      return Elements.MoveNext();
    }
  }

  public enum DetachFromCentralOption
  {
    DoNotDetach,
    DetachAndPreserveWorksets
  }

  public class OpenOptions
  {
    public DetachFromCentralOption DetachFromCentralOption { get; set; }
  }

  public class FBXExportOptions
  {
    public bool UseLevelsOfDetail { get; set; }
    public int LevelsOfDetailValue { get; set; }
  }

  public class Document : IDisposable
  {
    private ApplicationServices.Application Application;
    internal List<Element> Elements = new List<Element>();
    internal List<FailureMessageAccessor> Failures = new List<FailureMessageAccessor>();

    internal Document(ApplicationServices.Application application, string[] lines)
    {
      Application = application;
      foreach (string[] fields in lines.Where(line => line.Length > 0).Select(line => line.Split('|')))
      {
        if ("View" == fields[0])
          Elements.Add(new View { ViewName = fields[1], ViewType = Enum.Parse<ViewType>(fields[2]), IsTemplate = bool.Parse(fields[3]), CanBePrinted = bool.Parse(fields[4]) });
        else if ("Link" == fields[0])
          Elements.Add(new ExternalFileReference { AbsolutePath = new FilePath(fields[1]), Status = Enum.Parse<LinkedFileStatus>(fields[2]) });
        else if ("Failure" == fields[0])
          Failures.Add(new FailureMessageAccessor(Enum.Parse<FailureSeverity>(fields[1]), fields[2], int.Parse(fields[3]), int.Parse(fields[4])));
        else
          throw new InvalidDataException("Unknown element: " + fields[0]);
      }
    }

    /// <summary>
    /// Writes a line for each view, then the level of detail options, to &lt;folder&gt;/&lt;name&gt;;
    /// writes nothing and returns false when cancelled.
    /// </summary>
    public bool Export(string folder, string name, ViewSet views, FBXExportOptions options)
    {
      // Unlike Revit, which writes an FBX file, this stub writes plain text lines: one for each
      // view, then the two level-of-detail options.
      if (Application.IsCancelled())
        return false;

      List<string> lines = views.Cast<View>().Select(view => "View|" + view.ViewName).ToList();
      lines.Add("UseLevelsOfDetail|" + options.UseLevelsOfDetail);
      lines.Add("LevelsOfDetailValue|" + options.LevelsOfDetailValue);
      File.WriteAllLines(Path.Combine(folder, name), lines);
      return true;
    }

    /// <summary>
    /// saveModified is ignored here and the elements are only cleared. In Revit, Close closes the
    /// document and saves changes when the argument is true.
    /// </summary>
    public void Close(bool saveModified)
    {
      Elements.Clear();
    }

    public void Dispose()
    {
      Application = null;
    }
  }
}
