// Stand-in for the node-editor library's editor side, written from its callers: no window, each
// command prints what it did; settings live in a file and plug-in libraries are real assemblies.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using GH_IO.Serialization;
using Grasshopper.GUI;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino;
using Rhino.Commands;

namespace Grasshopper
{
  public static class Instances
  {
    public static GH_ComponentServer ComponentServer { get; internal set; }
    public static GH_SettingsServer Settings { get; internal set; }
    public static GH_DocumentEditor DocumentEditor { get; internal set; }
    public static GH_Canvas ActiveCanvas { get; internal set; }
    public static GH_DocumentServer DocumentServer { get; internal set; } = new GH_DocumentServer();
    public static bool AutoShowBanner { get; set; } = true;
    public static bool AutoHideBanner { get; set; } = true;
    public static bool LoadOneByOne { get; set; }
    public static bool IsRemotePanelVisible { get; private set; }

    /// <summary>
    /// Showing or hiding the panel only sets IsRemotePanelVisible and prints a line in this stub,
    /// whereas the library opens or closes a real panel window.
    /// </summary>
    public static void ShowRemotePanel()
    {
      IsRemotePanelVisible = true;
      RhinoApp.WriteLine("Remote control panel shown.");
    }

    public static void HideRemotePanel()
    {
      IsRemotePanelVisible = false;
      RhinoApp.WriteLine("Remote control panel hidden.");
    }
  }

  public static class Folders
  {
    /// <summary>Where settings are kept; the library folder lies inside it.</summary>
    public static string AppDataFolder { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Grasshopper");
    public static string DefaultAssemblyFolder => Path.Combine(AppDataFolder, "Libraries");
  }

  public static class Versioning
  {
    public static string VersionString => typeof(Versioning).Assembly.GetName().Version.ToString();
    public static string BuildDate => File.GetLastWriteTime(typeof(Versioning).Assembly.Location).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
  }

  /// <summary>Settings kept in a file in the AppDataFolder: read when made, written by Save.</summary>
  public class GH_SettingsServer
  {
    readonly GH_LooseChunk values = new GH_LooseChunk("Settings");

    static string FilePath => Path.Combine(Folders.AppDataFolder, "grasshopper_settings.xml");

    internal GH_SettingsServer()
    {
      if (File.Exists(FilePath))
        values.Deserialize_Xml(File.ReadAllText(FilePath));
    }

    internal IEnumerable<GH_Item> Items => values.items;
    public bool GetValue(string key, bool defaultValue) => values.FindItem(key)?.Value is bool value ? value : defaultValue;
    public void SetValue(string key, bool value) => values.SetBoolean(key, value);

    internal void Save()
    {
      Directory.CreateDirectory(Folders.AppDataFolder);
      File.WriteAllText(FilePath, values.Serialize_Xml());
    }
  }

  public class GH_DocumentServer
  {
    readonly List<GH_Document> documents = new List<GH_Document>();

    public GH_Document this[int index] => documents[index];
    public int IndexOf(string path) => documents.FindIndex(d => d.FilePath == Path.GetFullPath(path));

    public void AddDocument(GH_Document document)
    {
      if (!documents.Contains(document))
        documents.Add(document);
    }

    public void RemoveDocument(GH_Document document)
    {
      documents.Remove(document);
      if (Instances.ActiveCanvas?.Document == document)
        Instances.ActiveCanvas.Document = documents.LastOrDefault();
    }
  }
}

namespace Grasshopper.GUI
{
  /// <summary>The editor window, without a window.</summary>
  public class GH_DocumentEditor
  {
    public bool Visible { get; set; }
    /// <summary>
    /// The handle is always zero in this stub, unlike the library's editor, which is a real window
    /// with a real handle.
    /// </summary>
    public IntPtr Handle => IntPtr.Zero;
    public bool Faded { get; private set; }
    public bool UIEnabled { get; private set; } = true;

    /// <summary>
    /// Fading and enabling only set flags here, where the library's editor changes how its window
    /// looks and whether it takes input.
    /// </summary>
    public void FadeOut() => Faded = true;
    public void FadeIn() => Faded = false;
    public void DisableUI() => UIEnabled = false;
    public void EnableUI() => UIEnabled = true;
  }
}

namespace Grasshopper.GUI.Canvas
{
  public class GH_Canvas
  {
    GH_Document document;

    public bool ModifiersEnabled { get; set; } = true;

    /// <summary>Showing a document solves it while solutions are enabled.</summary>
    public GH_Document Document
    {
      get => document;
      set
      {
        document = value;
        if (value != null && GH_Document.EnableSolutions)
          value.NewSolution(false);
      }
    }
  }
}

namespace Grasshopper.Plugin
{
  public static class GH_PluginUtil
  {
    public static bool LoadGrasshopper(ref string errorMessage)
    {
      try
      {
        Instances.Settings = new GH_SettingsServer();
        Instances.ComponentServer = new GH_ComponentServer();
        return true;
      }
      catch (Exception ex)
      {
        errorMessage = "Grasshopper could not be loaded: " + ex.Message;
        return false;
      }
    }

    public static void SaveSettings() => Instances.Settings?.Save();

    public static void UnloadGrasshopper()
    {
      Instances.ComponentServer = null;
      Instances.Settings = null;
      Instances.DocumentEditor = null;
      Instances.ActiveCanvas = null;
      Instances.DocumentServer = new GH_DocumentServer();
    }
  }

  /// <summary>The script interface that the host hands to scripts and commands.</summary>
  public class GH_RhinoScriptInterface
  {
    public bool IsEditorLoaded() => Instances.DocumentEditor != null;
    public void DisableBanner() => Instances.AutoShowBanner = false;

    /// <summary>Makes the editor and canvas, loads the plug-in libraries and shows the editor.</summary>
    public void LoadEditor()
    {
      if (!IsEditorLoaded())
      {
        Instances.DocumentEditor = new GH_DocumentEditor();
        Instances.ActiveCanvas = new GH_Canvas();
        foreach (var line in Instances.ComponentServer.LoadLibraries())
          RhinoApp.WriteLine(line);
        // The banner is a printed line here, while the library shows a splash window.
        if (Instances.AutoShowBanner)
          RhinoApp.WriteLine("Grasshopper " + Versioning.VersionString + " (" + Versioning.BuildDate + ")");
      }
      Instances.DocumentEditor.Visible = true;
    }

    public void HideEditor()
    {
      if (IsEditorLoaded())
        Instances.DocumentEditor.Visible = false;
    }

    /// <summary>Solves the document for the command and bakes its bake-aware objects.</summary>
    public Result RunInCommandContext(GH_Document document, Command command, RhinoDoc doc, RunMode mode)
    {
      var enabled = GH_Document.EnableSolutions;
      GH_Document.EnableSolutions = true;
      document.NewSolution(false, GH_SolutionMode.CommandLine);
      GH_Document.EnableSolutions = enabled;
      return Commands.Bake(document, doc) > 0 ? Result.Success : Result.Nothing;
    }
  }

  /// <summary>The editor's commands, each in one plain step.</summary>
  public static class Commands
  {
    static readonly GH_RhinoScriptInterface editor = new GH_RhinoScriptInterface();

    public static bool Run_Grasshopper()
    {
      editor.LoadEditor();
      RhinoApp.WriteLine("The Grasshopper editor is shown.");
      return true;
    }

    public static bool Run_GrasshopperScripted() => Run_Grasshopper();

    public static bool Run_GrasshopperOpen()
    {
      string path = null;
      return GH_Archive.OpenFileDialog("Open Grasshopper file", ref path) && Run_GrasshopperOpen(path);
    }

    public static bool Run_GrasshopperOpen(string path)
    {
      editor.LoadEditor();
      var io = new GH_DocumentIO();
      if (!io.Open(path))
      {
        RhinoApp.WriteLine("Could not open " + path);
        return false;
      }
      Instances.DocumentServer.AddDocument(io.Document);
      Instances.ActiveCanvas.Document = io.Document;
      RhinoApp.WriteLine("Opened " + io.Document.FilePath + " with " + io.Document.ObjectCount + " object(s).");
      return true;
    }

    public static bool Run_GrasshopperFolders()
    {
      RhinoApp.WriteLine("Settings folder: " + Folders.AppDataFolder);
      RhinoApp.WriteLine("Library folder: " + Folders.DefaultAssemblyFolder);
      return true;
    }

    public static bool Run_GrasshopperDeveloperSettings()
    {
      RhinoApp.WriteLine("Grasshopper settings:");
      foreach (var item in Instances.Settings.Items)
        RhinoApp.WriteLine("  " + item.Name + " = " + item.Value);
      return true;
    }

    public static List<string> Run_GrasshopperReloadAssemblies() => Instances.ComponentServer.LoadLibraries();

    /// <summary>Prints the help it would export: each object's name and id.</summary>
    public static bool Run_GrasshopperExportHelp()
    {
      foreach (var proxy in Instances.ComponentServer.ObjectProxies)
        RhinoApp.WriteLine(proxy.Name + " " + proxy.Guid.ToString("B"));
      return true;
    }

    public static bool Run_GrasshopperGetSDKDocumentation()
    {
      RhinoApp.WriteLine("This would open the Grasshopper SDK documentation; the stand-in library has none.");
      return true;
    }

    public static bool Run_GrasshopperBake(RhinoDoc doc, RunMode mode)
    {
      var document = Instances.ActiveCanvas?.Document;
      if (document == null)
      {
        RhinoApp.WriteLine("There is no Grasshopper document to bake.");
        return false;
      }
      document.NewSolution(false);
      RhinoApp.WriteLine(Bake(document, doc) + " object(s) baked.");
      return true;
    }

    internal static int Bake(GH_Document document, RhinoDoc doc)
    {
      var ids = new List<Guid>();
      foreach (var obj in document.Objects.OfType<IGH_BakeAwareObject>())
        obj.BakeGeometry(doc, ids);
      return ids.Count;
    }
  }
}
