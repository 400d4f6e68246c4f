using System;
using Grasshopper;
using Grasshopper.Plugin;
using Rhino.FileIO;
using Rhino.Input;
using Rhino.Runtime.InteropWrappers;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Rhino.Commands;
using Rhino.PlugIns;
using Rhino.UI;
using GH_DocumentIO = Grasshopper.Kernel.GH_DocumentIO;

namespace GrasshopperPlugin
{
  /// <summary>
  /// Registers as a file-import plug-in so the host's Open command can read .gh and .ghx files and
  /// hand them to the editor.
  /// </summary>
  public class GrasshopperPlugin : FileImportPlugIn
  {
    private bool EnableSolutions;

    public GrasshopperPlugin()
    {
      try
      {
        // Each resolver stays hooked until it succeeds; each is asked about every unresolved
        // assembly and answers only for its own name prefix.
        AppDomain.CurrentDomain.AssemblyResolve += ResolveGH_IO;
        AppDomain.CurrentDomain.AssemblyResolve += ResolveGH_Util;
        AppDomain.CurrentDomain.AssemblyResolve += ResolveGrasshopper;
      }
      catch (Exception ex)
      {
        Rhino.RhinoApp.WriteLine(@"Grasshopper construction exception: " + ex.Message);
        return;
      }
    }

    /// <summary>
    /// This function will ensure that the computer 
    /// will know where to look for the Grasshopper assembly if we need it later.
    /// </summary>
    private Assembly ResolveGrasshopper(object sender, ResolveEventArgs args)
    {
      var asm = ResolveGeneric(sender, args, @"Grasshopper");
      if (asm != null)
        AppDomain.CurrentDomain.AssemblyResolve -= ResolveGrasshopper;
      return asm;
    }

    /// <summary>
    /// This function will ensure that the computer 
    /// will know where to look for the GH_IO assembly if we need it later.
    /// </summary>
    private Assembly ResolveGH_IO(object sender, ResolveEventArgs args)
    {
      var asm = ResolveGeneric(sender, args, @"GH_IO");
      if (asm != null)
        AppDomain.CurrentDomain.AssemblyResolve -= ResolveGH_IO;
      return asm;
    }

    /// <summary>
    /// This function will ensure that the computer 
    /// will know where to look for the GH_Util assembly if we need it later.
    /// </summary>
    private Assembly ResolveGH_Util(object sender, ResolveEventArgs args)
    {
      var asm = ResolveGeneric(sender, args, @"GH_Util");
      if (asm != null)
        AppDomain.CurrentDomain.AssemblyResolve -= ResolveGH_Util; // Remove this function from the hook so it doesn't execute any more times
      return asm;
    }

    /// <summary>
    /// Loads genericTarget.dll from beside this assembly, falling back to the first copy found in
    /// any subfolder. Returns null when the request is for another name or for satellite resources,
    /// so other handlers can answer.
    /// </summary>
    private Assembly ResolveGeneric(object sender, ResolveEventArgs args, string genericTarget)
    {
      // Resource-only requests are declined outright, otherwise a name like
      // "Grasshopper.resources, ..." would match the "Grasshopper" prefix.
      if (args.Name.Contains(@".resources,"))
        return null;
      // This is a prefix test, so a request for "GH_IO" also matches any assembly whose name
      // starts with those letters.
      if (args.Name.StartsWith(genericTarget, StringComparison.OrdinalIgnoreCase))
      {
        try
        {
          var directory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
          var expectedPath = Path.Combine(directory, genericTarget+@".dll");
          if (!File.Exists(expectedPath))
          {
            // Only the first file that the recursive search returns is used, and that order is not
            // defined. If nothing is found, expectedPath still points to the missing file and the
            // load below throws.
            string[] found = Directory.GetFiles(directory, genericTarget+".dll", SearchOption.AllDirectories);
            if (found.Length > 0) expectedPath = found[0];
            if (File.Exists(expectedPath))
            {
              MessageBox.Show(
                genericTarget+".dll could not be found in the expected location.\nHowever, I did manage to find another one here:\n" + expectedPath + "\n\nWe'll be using this one instead.",
                "Grasshopper loading snag",
                MessageBoxButtons.OK,
                MessageBoxIcon.Asterisk);
            }
          }

          // If the load throws, the catch below shows the failure and the method returns null.
          return Rhino.Runtime.HostUtils.LoadAssemblyFrom(expectedPath);
        }
        catch (Exception ex)
        {
          Rhino.RhinoApp.WriteLine(ex.Message + "\n");
          MessageBox.Show(genericTarget + ".dll could not be found in the expected location.\nGrasshopper will not be able to run. We're terribly sorry\nfor the inconvenience.", "Grasshopper loading failure", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
      }

      return null;
    }

    protected override FileTypeList AddFileTypes(FileReadOptions options)
    {
      // Offers the Grasshopper file types only to Open. Import and other read modes get no types
      // from this plug-in.
      if (!options.OpenMode)
        return null;
      var types = new FileTypeList();
      types.AddFileType("Grasshopper (*.gh, *.ghx)", new[] {"gh", "ghx"});
      return types;
    }

    protected override bool ReadFile(string filename, int index, Rhino.RhinoDoc doc, FileReadOptions options)
    {
      // Solutions stay off while the file opens. The previous setting is kept in EnableSolutions
      // and put back by EndReadFile once the active document changes.
      EnableSolutions = GH_Document.EnableSolutions;
      GH_Document.EnableSolutions = false;
      try {
        if (Grasshopper.Plugin.Commands.Run_GrasshopperOpen(filename)) {
          // The handler unhooks itself on its first call, so each successful read restores the
          // setting once.
          Rhino.RhinoDoc.ActiveDocumentChanged += EndReadFile;
          return true;
        }
      } catch {
        // we generally do NOT want to crash Rhino here, so just catch and note the failure
      }

      // On failure or an exception, the setting is restored at once and no handler is hooked.
      GH_Document.EnableSolutions = EnableSolutions;
      EnableSolutions = false;
      return false;
    }

    private void EndReadFile(object sender, Rhino.DocumentEventArgs e)
    {
      // Solutions are turned back on only if they were on before the read. If they were off, they
      // stay off.
      if (EnableSolutions)
        GH_Document.EnableSolutions = true;
      EnableSolutions = false;
      Rhino.RhinoDoc.ActiveDocumentChanged -= EndReadFile;
    }

    protected override LoadReturnCode OnLoad(ref string errorMessage)
    {
      // In headless runs the banner is not shown and overwrite protection is turned off, so
      // nothing waits on a prompt.
      Instances.AutoShowBanner = !Rhino.RhinoApp.IsRunningHeadless;
      Instances.AutoHideBanner = !Rhino.RhinoApp.IsRunningHeadless;
      GH_DocumentIO.DisableOverwriteProtection = Rhino.RhinoApp.IsRunningHeadless;
      if (GH_PluginUtil.LoadGrasshopper(ref errorMessage))
      {
        if (Rhino.Runtime.HostUtils.RunningOnWindows)
        {
          // The delegate is kept in a static field and pinned with a GCHandle, so native code can
          // still call it after this method returns. The handle is never freed here.
          _writeFileHook = OnSaveCurrentFileHook;
          _crashProcHandle = GCHandle.Alloc(_writeFileHook);
          // Only on Windows, because the callback entry point comes from the native rhcommon_c
          // library.
          GhNativeMethodsWin.RHC_SetGrasshopperCrashCallback(_writeFileHook);
        }
        return LoadReturnCode.Success;
      }
      return LoadReturnCode.ErrorShowDialog;
    }

    protected override void OnShutdown()
    {
      GH_PluginUtil.SaveSettings();
      GH_PluginUtil.UnloadGrasshopper();
    }

    public override object GetPlugInObject()
    {
      return new GH_RhinoScriptInterface();
    }

    /// <summary>
    /// Returns null until the component server exists, that is, before Grasshopper has loaded.
    /// </summary>
    public GrasshopperInterop GetInteropObject()
    {
      if (Instances.ComponentServer == null)
        return null;
      return new GrasshopperInterop();
    }

    public override PlugInLoadTime LoadTime => PlugInLoadTime.WhenNeeded;

    private static GhNativeMethodsWin.GhWriteFileCallback _writeFileHook;

    //we need to pin the callback or it will be garbage collected
    private static GCHandle _crashProcHandle;

    /// <summary>
    /// Attempts to save the currently open Grasshopper file to the supplied destination.
    /// </summary>
    /// <param name="destination">Fully qualified path to the destination save file.</param>
    /// <returns>true if save succeeded, false on any kind of failure.</returns>
    private static bool SaveCurrentFile(string destination)
    {
      GH_Canvas c = Instances.ActiveCanvas;
      if (c == null)
        return false;
      GH_Document doc = c.Document;
      if (doc == null)
        return false;
      var dio = new GH_DocumentIO(doc);
      return dio.SaveQuiet(destination);
    }

    /// <summary>
    /// Native callback from rhcommon_c that basically wraps SaveCurrentFile.
    /// </summary>
    /// <param name="ptrPath">Unicode path to save the file.</param>
    private static void OnSaveCurrentFileHook(IntPtr ptrPath)
    {
      SaveCurrentFile(StringWrapper.GetStringFromPointer(ptrPath));
    }

    private static class GhNativeMethodsWin
    {
      /// <summary>
      /// The signature must match what the native side calls: a cdecl function that takes one path
      /// pointer and returns nothing.
      /// </summary>
      internal delegate void GhWriteFileCallback(IntPtr ptrPath);

      [DllImport("rhcommon_c", CallingConvention = CallingConvention.Cdecl)]
      internal static extern void RHC_SetGrasshopperCrashCallback(GhWriteFileCallback callback);
    }
  }
}
