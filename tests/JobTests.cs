/*
 * Runs the built helper program as a child process through dotnet and checks the lines it prints
 * on standard output against expected protocol lines. Each test instance creates its own temporary
 * folder, writes two model files into it, and deletes the folder in Dispose. The program runs with
 * that folder as its working directory, which is where the relative model names in the messages
 * point. Run waits for a reply before sending the next message, so the replies to one message do
 * not mix with the next. A message that contains an embedded newline reaches the program as two
 * lines at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RevitHelperTests
{
  /// <summary>
  /// Runs the built program as its users do, with the host stand-in in bin/Rx and messages on
  /// standard input, and reads the lines it answers.
  /// </summary>
  public class JobTests : IDisposable
  {
    private static readonly string ProgramDir = FindProgramDir();
    private static readonly string Program = Path.Combine(ProgramDir, "RevitHelperApplication.dll");
    /// <summary>
    /// Of the five views, only {3D} and South are ThreeD, non-template and printable, and these are
    /// the two the tests expect in SendViews. Of the three links, only site.rvt is both Missing and
    /// an .rvt file, and it is the only one the tests expect in SendMissingExternalReferences.
    /// </summary>
    private const string House = "View|{3D}|ThreeD|false|true\nView|Level 1|FloorPlan|false|true\nView|Template|ThreeD|true|true\nView|Draft|ThreeD|false|false\nView|South|ThreeD|false|true\nLink|site.rvt|Missing\nLink|road.rvt|Loaded\nLink|photo.png|Missing\n";
    /// <summary>
    /// This is an instance field because xUnit builds a new instance for each test, so each test
    /// gets a fresh folder.
    /// </summary>
    private string Folder = Directory.CreateTempSubdirectory("revithelper").FullName;

    public JobTests()
    {
      File.WriteAllText(Path.Combine(Folder, "house.model"), House);
      File.WriteAllText(Path.Combine(Folder, "plain.model"), "View|{3D}|ThreeD|false|true\n");
    }

    public void Dispose()
    {
      Directory.Delete(Folder, true);
    }

    private static string FindProgramDir()
    {
      // Walks up from the test's base directory, one parent at a time, until it finds
      // bin/RevitHelper holding the program DLL. Because this runs in a static initializer, the
      // throw at the root surfaces as a TypeInitializationException.
      for (DirectoryInfo dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
      {
        string candidate = Path.Combine(dir.FullName, "bin", "RevitHelper");
        if (File.Exists(Path.Combine(candidate, "RevitHelperApplication.dll")))
          return candidate;
      }
      throw new FileNotFoundException("Build the solution first: bin/RevitHelper is missing.");
    }

    /// <summary>
    /// Sends each message once the one before it is answered (a SendViews or ReportError line),
    /// then reads until the program exits.
    /// </summary>
    private async Task<List<string>> Run(string program, params string[] messages)
    {
      using Process process = Process.Start(new ProcessStartInfo("dotnet", program) { RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = Folder });
      using CancellationTokenSource timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
      List<string> lines = new List<string>();
      try
      {
        for (int i = 0; i < messages.Length; i++)
        {
          await process.StandardInput.WriteLineAsync(messages[i]);
          await process.StandardInput.FlushAsync();
          string line;
          // Each read shares the one 60-second token, so a program that hangs fails the test. A
          // null line means the program closed its output.
          while (null != (line = await process.StandardOutput.ReadLineAsync(timeout.Token)))
          {
            lines.Add(line);
            // The last message never breaks, so the loop reads to the end of output. For example,
            // with AVAILABLE then QUIT, SendViews ends the first loop, QUIT is sent, and every
            // remaining line is read until null.
            if (i < messages.Length - 1 && (line.StartsWith("SendViews|") || line.StartsWith("ReportError|")))
              break;
          }
        }
        await process.WaitForExitAsync(timeout.Token);
      }
      finally
      {
        // Kills the child even when a read or the wait timed out, so no program outlives the test.
        process.Kill();
      }
      return lines;
    }

    [Fact]
    public async Task StartSendsAliveSignal()
    {
      // QUIT is the only message, so the only expected line is the start signal: requester -1,
      // progress 10000.
      Assert.Equal(new[] { "ReportProgress|STATUS_3DSMAX_OPEN|-1|10000" }, await Run(Program, "QUIT"));
    }

    [Fact]
    public async Task NoHostAnswersConnectionErrorAndExits()
    {
      string copy = Path.Combine(Folder, "RevitHelper");
      Directory.CreateDirectory(copy);
      foreach (string file in Directory.GetFiles(ProgramDir))
        File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));

      Assert.Equal(new[] { "ReportError|ERROR_REVIT_CONNECTION|-1" }, await Run(Path.Combine(copy, "RevitHelperApplication.dll"), "AVAILABLE|1|house.model"));
    }

    [Fact]
    public async Task AvailableListsViewsAndOpensOnlyNewFiles()
    {
      string[] open(int id) => new[]
      {
        $"ReportProgress|STATUS_OPEN_FILE|{id}|0", $"ReportProgress|STATUS_OPEN_FILE|{id}|10000",
        $"ReportProgress|STATUS_REQUEST_VIEWS|{id}|0", $"ReportProgress|STATUS_REQUEST_VIEWS|{id}|10000"
      };
      string[] houseViews = { "SendMissingExternalReferences|1|site.rvt", "SendViews|1|{3D}|South" };
      // Traces five messages. The repeat for house.model with requester 1 is expected to skip the
      // open lines but resend the references and views. plain.model with requester 1 opens again.
      // plain.model with requester 2 opens once more, even though the file is unchanged.
      IEnumerable<string> expected = new[] { "ReportProgress|STATUS_3DSMAX_OPEN|-1|10000", "SetRequesterID|1" }
        .Concat(open(1)).Concat(houseViews)
        .Append("SetRequesterID|1").Concat(houseViews)
        .Append("SetRequesterID|1").Concat(open(1)).Append("SendViews|1|{3D}")
        .Append("SetRequesterID|2").Concat(open(2)).Append("SendViews|2|{3D}");

      Assert.Equal(expected, await Run(Program, "AVAILABLE|1|house.model", "AVAILABLE|1|house.model", "AVAILABLE|1|plain.model", "AVAILABLE|2|plain.model", "QUIT"));
    }

    /// <summary>
    /// An empty view name is expected to export {3D}. An unknown name is expected to give
    /// ERROR_VIEW_NOT_FOUND and create no file.
    /// </summary>
    [Theory]
    [InlineData("South", "View|South")]
    [InlineData("", "View|{3D}")]
    [InlineData("Nowhere", null)]
    public async Task ExportWritesTheViewWithItsLevelOfDetail(string viewName, string viewLine)
    {
      string target = Path.Combine(Folder, "house.fbx");
      List<string> lines = await Run(Program, $"EXPORT|1|house.model|{target}|{viewName}|5");

      if (null == viewLine)
      {
        Assert.Equal("ReportError|ERROR_VIEW_NOT_FOUND|1", lines.Last());
        Assert.False(File.Exists(target));
      }
      else
      {
        Assert.Equal(new[] { "ProcessView|1", "ReportProgress|STATUS_EXPORT|1|10000" }, lines.TakeLast(2));
        Assert.Equal(new[] { viewLine, "UseLevelsOfDetail|True", "LevelsOfDetailValue|5" }, File.ReadAllLines(target));
      }
    }

    [Theory]
    [InlineData("nofolder", "")]
    [InlineData("", "\nQUIT")]
    public async Task FailedOrCancelledExportIsReportedAsAnError(string folder, string after)
    {
      string target = Path.Combine(Folder, folder, "house.fbx");
      List<string> lines = await Run(Program, "AVAILABLE|1|house.model", $"EXPORT|1|house.model|{target}|South|5{after}");

      Assert.Equal("ReportError|ERROR_FILE_VIEW_PROCESSING|1", lines.Last());
      Assert.DoesNotContain("ProcessView|1", lines);
    }

    [Fact]
    public async Task QueuedQuitCancelsTheOpenAndExits()
    {
      // The newline sends both lines in one write, so QUIT is already queued while the file opens.
      List<string> lines = await Run(Program, "AVAILABLE|1|house.model\nQUIT");

      Assert.Equal("ReportError|ERROR_FILE_LOAD|1", lines.Last());
      Assert.DoesNotContain(lines, line => line.StartsWith("SendViews"));
    }

    /// <summary>
    /// The cases are: two warnings, where the messages are forwarded and the views still come; a
    /// warning plus an error on two elements, where loading fails; an error on no elements, where
    /// the views still come; and a warning with three attempted resolutions, where nothing is
    /// forwarded and loading fails.
    /// </summary>
    [Theory]
    [InlineData("Failure|Warning|Wall slightly off axis|0|0\nFailure|Warning|Door too close|1|0", "SendErrorMessages|Wall slightly off axis|Door too close", "SendViews|1|{3D}")]
    [InlineData("Failure|Warning|Wall slightly off axis|0|0\nFailure|Error|Walls overlap|2|0", "SendErrorMessages|Wall slightly off axis|Walls overlap", "ReportError|ERROR_FILE_LOAD|1")]
    [InlineData("Failure|Error|Room not enclosed|0|0", "SendErrorMessages|Room not enclosed", "SendViews|1|{3D}")]
    [InlineData("Failure|Warning|Wall slightly off axis|0|3", null, "ReportError|ERROR_FILE_LOAD|1")]
    public async Task FailuresWhileOpeningAreForwarded(string failures, string errorLine, string reply)
    {
      File.WriteAllText(Path.Combine(Folder, "failing.model"), "View|{3D}|ThreeD|false|true\n" + failures);
      List<string> lines = await Run(Program, "AVAILABLE|1|failing.model", "QUIT");

      // The null errorLine of the last case is dropped from the expected lines.
      Assert.Equal(new[] { errorLine, reply }.Where(line => null != line), lines.Where(line => line.StartsWith("Send") || line.StartsWith("ReportError")));
    }

    [Fact]
    public async Task UnreadableModelIsReportedAndServingGoesOn()
    {
      List<string> lines = await Run(Program, "AVAILABLE|1|house.model", "AVAILABLE|2|nothere.model", "AVAILABLE|1|house.model", "QUIT");

      // The missing file gives ERROR_FILE_LOAD for requester 2. After that, the program is
      // expected to open house.model afresh for requester 1, even though requester 1 opened it
      // first.
      Assert.Equal(new[] { "ReportError|ERROR_FILE_LOAD|2", "SetRequesterID|1", "ReportProgress|STATUS_OPEN_FILE|1|0" }, lines.SkipWhile(line => !line.StartsWith("ReportError")).Take(3));
      Assert.Equal(new[] { "SendMissingExternalReferences|1|site.rvt", "SendViews|1|{3D}|South" }, lines.TakeLast(2));
    }
  }
}
