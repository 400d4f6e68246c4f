// Stand-in for the CAD host's SDK (Rhino.*): only the members the plug-in and the node-editor
// stand-in call. Output goes to the host's writer; every prompt reads the host's next input line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino
{
  public static class RhinoApp
  {
    internal static TextWriter Out = Console.Out;
    internal static TextReader In = Console.In;
    internal static bool Echo;

    public static bool IsRunningHeadless { get; internal set; }
    public static Version Version => typeof(RhinoApp).Assembly.GetName().Version;
    public static int ExeVersion => Version.Major;

    public static void Write(string text) => Out.Write(text);
    public static void WriteLine(string text) => Out.WriteLine(text);
    public static void WriteLine(string format, params object[] args) => Out.WriteLine(format, args);

    /// <summary>Prints the prompt and reads the next line; null at the end of input.</summary>
    internal static string Ask(string prompt)
    {
      Out.Write(prompt + ": ");
      var line = In.ReadLine();
      if (Echo || line == null)
        Out.WriteLine(line);
      return line;
    }
  }

  public class DocumentEventArgs : EventArgs { }

  public class RhinoDoc
  {
    public ViewTable Views { get; } = new ViewTable();
    public ObjectTable Objects { get; } = new ObjectTable();
    public static event EventHandler<DocumentEventArgs> ActiveDocumentChanged;

    internal void RaiseActiveDocumentChanged() => ActiveDocumentChanged?.Invoke(this, new DocumentEventArgs());
  }

  public class PersistentSettings
  {
    readonly Dictionary<string, string> values = new Dictionary<string, string>();

    /// <summary>
    /// Nothing in this stub stores a setting, so the default always comes back; RhinoCommon returns
    /// the saved value when the key has one.
    /// </summary>
    public string GetString(string key, string defaultValue) => values.TryGetValue(key, out var value) ? value : defaultValue;
  }
}

namespace Rhino.DocObjects
{
  public class ViewTable
  {
    /// <summary>
    /// Redraw does nothing here, unlike RhinoCommon, which redraws the document's views.
    /// </summary>
    public void Redraw() { }
  }

  /// <summary>Keeps what is baked and prints each object added: it stands for the viewport.</summary>
  public class ObjectTable
  {
    readonly List<Point3d> points = new List<Point3d>();

    public int Count => points.Count;

    public Guid AddPoint(Point3d point)
    {
      points.Add(point);
      RhinoApp.WriteLine("Added point " + point);
      // The id is random and kept nowhere, while in Rhino it names the object added to the
      // document.
      return Guid.NewGuid();
    }
  }

  public class EarthAnchorPoint
  {
    public double EarthBasepointLatitude { get; set; }
    public double EarthBasepointLongitude { get; set; }
  }
}

namespace Rhino.Geometry
{
  public struct Point3d
  {
    public Point3d(double x, double y, double z) { X = x; Y = y; Z = z; }
    public double X, Y, Z;
    public override string ToString() => FormattableString.Invariant($"{X},{Y},{Z}");
  }

  public struct Transform
  {
    public double M00, M01, M02, M03, M10, M11, M12, M13, M20, M21, M22, M23, M30, M31, M32, M33;
  }
}

namespace Rhino.Collections
{
  public class Point3dList : List<Point3d> { }
}

namespace Rhino.Commands
{
  public enum Result { Success, Cancel, Nothing, Failure }

  public enum RunMode { Interactive, Scripted }

  [Flags]
  public enum Style { Hidden = 1, ScriptRunner = 2, NotUndoable = 4 }

  [AttributeUsage(AttributeTargets.Class)]
  public sealed class CommandStyleAttribute : Attribute
  {
    /// <summary>
    /// The styles are dropped in this stub, so Hidden, ScriptRunner and NotUndoable change nothing.
    /// In Rhino they change how the command is listed, run and undone.
    /// </summary>
    public CommandStyleAttribute(Style styles) { }
  }

  public abstract class Command
  {
    public abstract string EnglishName { get; }
    public PersistentSettings Settings { get; } = new PersistentSettings();
    protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);
  }
}

namespace Rhino.PlugIns
{
  public enum LoadReturnCode { Success, ErrorShowDialog }

  public enum PlugInLoadTime { AtStartup, WhenNeeded }

  public abstract class PlugIn
  {
    public virtual PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;
    protected internal virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    protected internal virtual void OnShutdown() { }
    public virtual object GetPlugInObject() => null;
  }

  public abstract class FileImportPlugIn : PlugIn
  {
    protected internal abstract FileTypeList AddFileTypes(FileIO.FileReadOptions options);
    protected internal abstract bool ReadFile(string filename, int index, RhinoDoc doc, FileIO.FileReadOptions options);
  }

  public class FileTypeList
  {
    internal readonly List<string> Extensions = new List<string>();

    public int AddFileType(string description, string[] extensions)
    {
      Extensions.AddRange(extensions.Select(e => e.ToLowerInvariant()));
      return Extensions.Count - 1;
    }
  }
}

namespace Rhino.FileIO
{
  public class FileReadOptions
  {
    public bool OpenMode { get; set; }
  }
}

namespace Rhino.Input
{
  public enum GetResult { Cancel, String }

  public static class RhinoGet
  {
    /// <summary>An empty answer keeps outputString only when acceptNothing and it is set; else it cancels.</summary>
    public static Result GetString(string prompt, bool acceptNothing, ref string outputString)
    {
      var line = RhinoApp.Ask(string.IsNullOrEmpty(outputString) ? prompt : prompt + " <" + outputString + ">");
      if (line == null || (line.Length == 0 && !(acceptNothing && !string.IsNullOrEmpty(outputString))))
        return Result.Cancel;
      if (line.Length > 0)
        outputString = line;
      return Result.Success;
    }
  }
}

namespace Rhino.Input.Custom
{
  public class GetString : IDisposable
  {
    string prompt, defaultString, result;
    bool acceptNothing;
    GetResult last = GetResult.Cancel;

    public void SetCommandPrompt(string prompt) => this.prompt = prompt;
    public void SetDefaultString(string defaultValue) => defaultString = defaultValue;
    public void AcceptNothing(bool enable) => acceptNothing = enable;

    public GetResult Get()
    {
      result = defaultString;
      last = RhinoGet.GetString(prompt, acceptNothing, ref result) == Result.Success ? GetResult.String : GetResult.Cancel;
      return last;
    }

    public string StringResult() => result;
    public Result CommandResult() => last == GetResult.String ? Result.Success : Result.Cancel;
    public void Dispose() { }
  }
}

namespace Rhino.UI
{
  public class OpenFileDialog
  {
    public string Title { get; set; }
    public string Filter { get; set; }
    public string InitialDirectory { get; set; }
    public bool MultiSelect { get; set; }
    public string[] FileNames { get; private set; } = new string[0];
    public string FileName => FileNames.FirstOrDefault();

    /// <summary>Reads file names (';'-separated when MultiSelect), relative to InitialDirectory.</summary>
    public bool ShowOpenDialog()
    {
      var line = RhinoApp.Ask(Title + " (" + Filter + ")");
      if (string.IsNullOrWhiteSpace(line))
        return false;
      FileNames = (MultiSelect ? line.Split(';') : new[] { line })
        .Select(name => Path.GetFullPath(Path.Combine(InitialDirectory ?? "", name.Trim()))).ToArray();
      return true;
    }
  }

  public static class Dialogs
  {
    /// <summary>
    /// Writes the title and message to the host's output, where Rhino shows them in a window.
    /// </summary>
    public static void ShowTextDialog(string message, string title)
    {
      RhinoApp.WriteLine("[" + title + "]");
      RhinoApp.WriteLine(message);
    }
  }
}

namespace Rhino.Runtime
{
  public static class HostUtils
  {
    public static bool RunningOnWindows => Environment.OSVersion.Platform == PlatformID.Win32NT;
    public static Assembly LoadAssemblyFrom(string path) => Assembly.LoadFrom(path);
  }
}

namespace Rhino.Runtime.InteropWrappers
{
  public static class StringWrapper
  {
    public static string GetStringFromPointer(IntPtr pointer) => Marshal.PtrToStringUni(pointer);
  }
}

namespace Rhino.ApplicationSettings
{
  public static class FileSettings
  {
    /// <summary>The full path of a name found from the current folder, else empty.</summary>
    public static string FindFile(string fileName)
    {
      var path = Path.GetFullPath(fileName);
      return File.Exists(path) ? path : string.Empty;
    }
  }
}
