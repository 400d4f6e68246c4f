/*
 * Tests for the plug-in's command-line host, each built on HostTest's Run, which takes command
 * names, prompt replies and inline actions in order and returns the printed output as one string.
 * Each test drives a short command sequence and then checks the printed lines or the files and
 * static state left behind. Library tests first install the sample library into the Libraries
 * folder under Folder, so later commands can find, load, list or ignore it. Tests that change
 * static state on Instances reset it themselves.
 */
using System;
using System.IO;
using System.Text.RegularExpressions;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Plugin;
using Xunit;

namespace GrasshopperPlugin.Tests
{
  public class EditorTests : HostTest
  {
    /// <summary>
    /// Regex.Escape makes the text match literally, so a dot or brace in the text is not read as a
    /// pattern. Matches do not overlap, so "aa" counts once in "aaa".
    /// </summary>
    static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

    [Fact]
    public void HostRunsCommandsByNameAndShutsThePlugInDown()
    {
      // Both the bare and the underscore-prefixed name must unload the plug-in, hence two
      // deactivations. The unknown name is reported and skipped. Nothing after Exit runs, so the
      // folders command prints nothing.
      var output = Run("GrasshopperUnloadPlugin", "_GrasshopperUnloadPlugin", "NoSuchCommand", "Exit", "GrasshopperFolders");
      Assert.Equal(2, Count(output, "has been deactivated"));
      Assert.Equal(2, Count(output, "GrasshopperUnloadPlugin result: Success"));
      Assert.Contains("Unknown command: NoSuchCommand", output);
      Assert.DoesNotContain("Settings folder", output);
      Assert.Null(Instances.ComponentServer);
      // The settings file must exist once the host has shut down.
      Assert.True(File.Exists(Path.Combine(Folder, "grasshopper_settings.xml")));
    }

    [Fact]
    public void LoadGivesInteropAndScriptInterfaceAndShutdownUnloads()
    {
      GrasshopperInterop before = null, after = null;
      GH_RhinoScriptInterface script = null;
      // The first action runs before any command has loaded the plug-in, so Interop is still null
      // there. The second runs after the folders command has loaded it.
      Run((Action)(() => before = Interop), "GrasshopperFolders", (Action)(() =>
      {
        after = Interop;
        Assert.True(GH_DocumentIO.DisableOverwriteProtection);
        Assert.False(Instances.AutoShowBanner);
        script = (GH_RhinoScriptInterface)PlugIn.GetPlugInObject();
        Assert.False(script.IsEditorLoaded());
        script.LoadEditor();
        Assert.True(script.IsEditorLoaded() && Instances.DocumentEditor.Visible);
        script.HideEditor();
        Assert.False(Instances.DocumentEditor.Visible);
      }));
      Assert.Null(before);
      Assert.NotNull(after);
      // After the run ends, shutdown has cleared Interop and unloaded the editor the script object
      // had loaded.
      Assert.Null(Interop);
      Assert.False(script.IsEditorLoaded());
    }

    [Fact]
    public void BannerShowsOutsideHeadlessRunsUntilDisabled()
    {
      // The banner only appears when the host is not headless.
      Headless = false;
      Assert.Contains("Grasshopper " + Versioning.VersionString, Run("Grasshopper"));
      // Here the folders command runs first. DisableBanner is then called before LoadEditor, so
      // loading the editor prints no version line.
      var output = Run("GrasshopperFolders", (Action)(() =>
      {
        var script = (GH_RhinoScriptInterface)PlugIn.GetPlugInObject();
        script.DisableBanner();
        script.LoadEditor();
      }));
      Assert.DoesNotContain("Grasshopper " + Versioning.VersionString, output);
    }

    [Fact]
    public void SettingTogglesHoldAfterRestart()
    {
      // The first run turns both toggles on. The second run, a fresh start, flips them off, which
      // only happens if the first values were saved and reloaded.
      var first = Run("TestClusterCache", "TestGrasshopperWindowStyle");
      Assert.Contains("Cluster cache enabled", first);
      Assert.Contains("separate app window = True", first);
      var second = Run("TestClusterCache", "TestGrasshopperWindowStyle", "GrasshopperDeveloperSettings");
      Assert.Contains("Cluster cache disabled", second);
      Assert.Contains("separate app window = False", second);
      Assert.Contains("ClusterCache = False", second);
    }

    [Fact]
    public void EditorCommandsRunAndSayWhatTheyDid()
    {
      // The plain and dash-prefixed forms of the editor command must each show the editor and
      // report Success once.
      var output = Run("Grasshopper", "-Grasshopper", "GrasshopperFolders", "GrasshopperExportHelp", "GrasshopperGetSDKDocumentation");
      Assert.Equal(2, Count(output, "The Grasshopper editor is shown."));
      Assert.Equal(2, Count(output, "Grasshopper result: Success"));
      Assert.Contains("Library folder: " + Path.Combine(Folder, "Libraries"), output);
      Assert.Contains("Construct Point {" + ConstructPoint.ToString() + "}", output);
      Assert.Contains("SDK documentation", output);
      Assert.Contains("GrasshopperGetSDKDocumentation result: Success", output);
    }

    [Fact]
    public void LibraryLoadsWithTheEditorAndTheListNamesIt()
    {
      // The action puts a document holding the sample component, created by its id, on the canvas.
      // That is how the plug-in list finds the one dependency.
      InstallSampleLibrary();
      var id = new Guid("5D0F4C2E-7B1A-4E3C-9F6D-2A8B1C3E4F50");
      var output = Run("Grasshopper", (Action)(() =>
      {
        var doc = new GH_Document();
        doc.AddObject(Interop.CreateObjectFromId(id), false);
        Instances.ActiveCanvas.Document = doc;
      }), "-GrasshopperPluginList");
      Assert.Contains("Loaded Sample Library 1.2.3", output);
      Assert.Contains("depends on 1 plug-in:", output);
      // The listing pads the 14-character name with exactly 16 spaces before the author column.
      Assert.Contains("Sample Library" + new string(' ', 16) + " by Sample Author (1.2.3)", output);
    }

    [Fact]
    public void LoadOneByOneLoadsOnlyLibrariesAnsweredYes()
    {
      InstallSampleLibrary("A");
      InstallSampleLibrary("B");
      try
      {
        // Prompts come in the order A then B. "No" skips A and "Yes" loads B, so only B's path is
        // printed.
        var output = Run("GrasshopperLoadOneByOne", "No", "Yes");
        Assert.Contains("Load A.gha? (Yes/No)", output);
        Assert.Contains("from " + Path.Combine(Folder, "Libraries", "B.gha"), output);
        Assert.DoesNotContain(Path.Combine(Folder, "Libraries", "A.gha"), output);
      }
      finally
      {
        // LoadOneByOne is static and would leak into later tests if left on.
        Instances.LoadOneByOne = false;
      }
    }

    [Fact]
    public void IgnoredLibraryGetsItsMarkerAndIsNotLoadedNextStart()
    {
      var gha = InstallSampleLibrary();
      // The argument is split on semicolons. Only the .gha file gets a marker, and the second call
      // finds it already ignored.
      var output = Run("GrasshopperIgnorePlugin", "SampleLibrary.gha;notes.txt", "GrasshopperIgnorePlugin", "SampleLibrary.gha");
      Assert.Contains("Plug-in 'SampleLibrary.gha' will be ignored from now on.", output);
      Assert.Contains("File 'SampleLibrary.gha' is already ignored.", output);
      Assert.True(File.Exists(Path.ChangeExtension(gha, null) + GH_ComponentServer.NoLoadExtension));
      Assert.False(File.Exists(Path.Combine(Folder, "Libraries", "notes" + GH_ComponentServer.NoLoadExtension)));
      // On the next start the marked library is not loaded, so no "Loaded" line appears.
      Assert.DoesNotContain("Loaded", Run("Grasshopper"));
    }

    [Fact]
    public void ReloadAssembliesPrintsALinePerLibrary()
    {
      // With no libraries installed the reload reports Nothing. After an install it reports
      // Success, prints a line per library and gives a side-effect warning.
      Assert.Contains("GrasshopperReloadAssemblies result: Nothing", Run("GrasshopperReloadAssemblies"));
      InstallSampleLibrary();
      var output = Run("GrasshopperReloadAssemblies");
      Assert.Contains("Loaded Sample Library 1.2.3 from", output);
      Assert.Contains("complicated and unpredictable adverse side effects", output);
      Assert.Contains("GrasshopperReloadAssemblies result: Success", output);
    }
  }
}
