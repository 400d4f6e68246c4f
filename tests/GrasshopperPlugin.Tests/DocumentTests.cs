/*
 * Checks the Grasshopper plug-in's commands and interop helpers against the stub host. Most tests
 * pass Run a script of command names and prompt answers, with Actions placed between them, then
 * look for lines in the returned output and count the points baked into Host.Doc. Tests that
 * change shared state, such as GH_Document.EnableSolutions or the current folder, set it back
 * afterwards. The last two tests skip the host and call the interop object directly through
 * WithInterop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino.Geometry;
using Xunit;

namespace GrasshopperPlugin.Tests
{
  public class DocumentTests : HostTest
  {
    /// <summary>Saves the example as a binary .gh that asks to be kept open.</summary>
    Action SaveKeepOpenCopy(string path) => () =>
    {
      var doc = Interop.CreateDocumentFromFile(Example);
      doc.Properties.KeepOpen = true;
      Assert.True(new GH_DocumentIO(doc).SaveQuiet(path));
    };

    [Fact]
    public void HarvestBakesTheNamedObjects()
    {
      // The first harvest bakes 3 points for "pt" and skips "Nope". The second finds nothing and
      // bakes 0. The empty path cancels, and the missing file fails, so the document keeps only
      // the first 3.
      var output = Run("-GrasshopperHarvest", Example, "pt, Nope",
        "-GrasshopperHarvest", Example, "Nope",
        "-GrasshopperHarvest", "",
        "-GrasshopperHarvest", Path.Combine(Folder, "missing.gh"));
      Assert.Contains("3 object(s) were baked.", output);
      // The stub's Point3d prints X,Y,Z with invariant formatting, so this line is the point (2,
      // 5, 0.5).
      Assert.Contains("Added point 2,5,0.5", output);
      Assert.Contains("0 object(s) were baked.", output);
      Assert.Contains("GrasshopperHarvest result: Cancel", output);
      Assert.Contains("GrasshopperHarvest result: Failure", output);
      Assert.Equal(3, Host.Doc.Objects.Count);
    }

    [Fact]
    public void ScriptedPlayerTakesFullRelativeAndRememberedPaths()
    {
      var folder = Environment.CurrentDirectory;
      // The relative name points.ghx is resolved against the current folder, so the folder is
      // switched to the example's and restored in finally even when an assertion throws.
      Environment.CurrentDirectory = Path.GetDirectoryName(Example);
      try
      {
        var corrupt = Path.Combine(Folder, "corrupt.gh");
        File.WriteAllText(corrupt, "not a definition");
        // The 9 points are three from each accepted answer: the full path, the relative name, and
        // the empty answer, which RhinoGet.GetString lets keep a default when acceptNothing is
        // set. nothing.gh and the corrupt file add none.
        var output = Run("-GrasshopperPlayer", Example, "-GrasshopperPlayer", "points.ghx", "-GrasshopperPlayer", "", "-GrasshopperPlayer", "nothing.gh",
          "-GrasshopperPlayer", corrupt, (Action)(() =>
          {
            // Even after the corrupt file fails, the editor must not be left faded or with its UI
            // disabled.
            Assert.False(Instances.DocumentEditor.Faded);
            Assert.True(Instances.DocumentEditor.UIEnabled);
          }));
        Assert.Equal(9, Host.Doc.Objects.Count);
        Assert.Contains("Failed to found: \"nothing.gh\"", output);
        Assert.Contains("GrasshopperPlayer result: Failure", output);
      }
      finally
      {
        Environment.CurrentDirectory = folder;
      }
    }

    [Fact]
    public void InteractivePlayerShowsThePanelAndRestoresState()
    {
      // Solutions are switched off first so the check can see the player leave the setting as it
      // found it; they are switched back on after Run for later tests.
      GH_Document.EnableSolutions = false;
      var output = Run("GrasshopperPlayer", Example, (Action)(() =>
      {
        Assert.False(Instances.IsRemotePanelVisible);
        Assert.False(Instances.DocumentEditor.Faded);
        Assert.True(Instances.DocumentEditor.UIEnabled);
        Assert.False(GH_Document.EnableSolutions);
        // A negative index means the interactive play left the example out of the document server.
        Assert.True(Instances.DocumentServer.IndexOf(Example) < 0);
      }));
      GH_Document.EnableSolutions = true;
      Assert.Contains("Remote control panel shown.", output);
      Assert.Contains("GrasshopperPlayer result: Success", output);
    }

    [Fact]
    public void PlayerKeepsAKeepOpenDocumentAndResolvesItWhenPlayedAgain()
    {
      var path = Path.Combine(Folder, "keep.gh");
      GH_Document first = null;
      // Both plays use the saved keep-open copy. The second must resolve to the same document
      // instance and make it active, and each play bakes 3 points, giving 6.
      Run("GrasshopperFolders", SaveKeepOpenCopy(path), "-GrasshopperPlayer", path,
        (Action)(() => first = Instances.DocumentServer[Instances.DocumentServer.IndexOf(path)]),
        "-GrasshopperPlayer", path,
        (Action)(() =>
        {
          Assert.Same(first, Instances.DocumentServer[Instances.DocumentServer.IndexOf(path)]);
          Assert.Same(first, Instances.ActiveCanvas.Document);
        }));
      Assert.Equal(6, Host.Doc.Objects.Count);
    }

    [Fact]
    public void OpenReadsWithSolutionsOffAndRestoresThemAfterwards()
    {
      var path = Path.Combine(Folder, "copy.gh");
      // GrasshopperOpen succeeds with the example and cancels on an empty answer. Open then
      // succeeds for both the keep-open copy and the example, and Import of the copy fails.
      var output = Run("GrasshopperOpen", Example, "GrasshopperOpen", "", SaveKeepOpenCopy(path), "Open", path, (Action)(() =>
      {
        Assert.Equal(path, Instances.ActiveCanvas.Document.FilePath);
        var pt = (IGH_Component)Instances.ActiveCanvas.Document.Objects.Last();
        // The last object's output holds no data, showing the file was read with solutions off,
        // yet EnableSolutions is on again at this point.
        Assert.Equal(0, pt.Params.Output[0].VolatileData.PathCount);
        Assert.True(GH_Document.EnableSolutions);
      }), "Open", Example, "Import", path);
      Assert.Contains("GrasshopperOpen result: Success", output);
      Assert.Contains("GrasshopperOpen result: Cancel", output);
      // The split text starts with a line break, so GrasshopperOpen lines are not counted. Two
      // matches give three pieces, hence the minus one.
      Assert.Equal(2, output.Split(new[] { Environment.NewLine + "Open result: Success" }, StringSplitOptions.None).Length - 1);
      Assert.Contains("Import result: Failure", output);
    }

    [Fact]
    public void BakeAndPluginListWorkOnTheActiveDocument()
    {
      // With no document, Bake fails and the scripted list reports Nothing. After the example
      // opens, Bake bakes 3 and both lists report 4 objects. Adding the unregistered parameter
      // makes 5, still with no plug-in dependency.
      var output = Run("GrasshopperBake", "-GrasshopperPluginList", "GrasshopperOpen", Example, "GrasshopperBake", "-GrasshopperPluginList", "GrasshopperPluginList",
        (Action)(() => Instances.ActiveCanvas.Document.AddObject(new UnregisteredParam(), false)), "-GrasshopperPluginList");
      Assert.Contains("GrasshopperBake result: Failure", output);
      Assert.Contains("can only be used if there's a Grasshopper document loaded.", output);
      Assert.Contains("GrasshopperPluginList result: Nothing", output);
      Assert.Contains("3 object(s) baked.", output);
      Assert.Contains("GrasshopperBake result: Success", output);
      Assert.Contains("contains 4 objects, and does not depend on any plug-ins.", output);
      Assert.Contains("[Grasshopper Plug-in List]", output);
      Assert.Contains("contains 5 objects, and does not depend on any plug-ins.", output);
    }

    /// <summary>An object whose component no loaded library registers, as from a missing plug-in.</summary>
    class UnregisteredParam : Param_GenericObject
    {
      public override Guid ComponentGuid => new Guid("0B6C1A3E-55D2-4F7A-8E19-3C4D2B1A0F99");
    }

    /// <summary>
    /// Builds a single-branch tree under the path text "{0}", the shape the interop helpers take
    /// and return.
    /// </summary>
    static Dictionary<string, object[]> Tree(params object[] items) => new Dictionary<string, object[]> { { "{0}", items } };

    [Fact]
    public void ComponentsGoToXmlAndBackAndIterate()
    {
      WithInterop(interop =>
      {
        // An id no library registers gives null instead of throwing.
        Assert.Null(interop.CreateObjectFromId(Guid.NewGuid()));
        var component = (IGH_Component)interop.CreateObjectFromId(ConstructPoint);
        ((Param_GenericObject)component.Params.Input[0]).PersistentData.AppendRange(new[] { new GH_Number(7) }, new GH_Path(0));
        component.Params.Input[0].AddSource(new Param_GenericObject());
        var xml = interop.ComponentToXml(component);
        var copy = interop.XmlToComponent(xml);
        Assert.Equal(ConstructPoint, copy.ComponentGuid);
        Assert.Empty(copy.Params.Input[0].Sources);
        Assert.Equal(0, ((Param_GenericObject)copy.Params.Input[0]).PersistentData.PathCount);
        // XML whose id names no component also gives null.
        Assert.Null(interop.XmlToComponent("<chunk name=\"Interop\"><item name=\"InteropId\" type=\"gh_string\">x</item></chunk>"));

        // Inputs of lengths 2, 1 and 1 run twice, with the single values reused: (1,3,4.5) and
        // then (2,3,4.5).
        var outputs = interop.IterateComponent(xml, new[] { Tree(1.0, 2.0), Tree(3), Tree(4.5) });
        Assert.Equal(new object[] { new Point3d(1, 3, 4.5), new Point3d(2, 3, 4.5) }, outputs[0]["{0}"]);
        // Passing fewer trees than the component has inputs is rejected with ArgumentException.
        Assert.Throws<ArgumentException>(() => interop.IterateComponent(xml, new[] { Tree(1.0) }));
      });
    }

    [Fact]
    public void DocumentsGiveTheirWiresAndParameterData()
    {
      WithInterop(interop =>
      {
        var doc = interop.CreateDocumentFromFile(Example);
        Assert.Null(interop.CreateDocumentFromFile(Path.Combine(Folder, "missing.gh")));
        var x = (IGH_Param)doc.Objects[0];
        // Objects 0 and 3 are the example's x parameter and its point component.
        var pt = (IGH_Component)doc.Objects[3];
        var wires = interop.HarvestWires(doc);
        // The example has three wires, one of which runs from x into the component's first input.
        Assert.Equal(3, wires.Length);
        Assert.Contains((x.InstanceGuid, pt.Params.Input[0].InstanceGuid), wires);
        Assert.Equal(new object[] { 0.0, 1.0, 2.0 }, interop.ParameterPersistentData(x)["{0}"]);
        // Volatile data stays empty until NewSolution runs. Afterwards, x's values 0, 1 and 2 give
        // three points.
        Assert.Empty(interop.ParameterVolatileData(pt.Params.Output[0]));
        doc.NewSolution(false);
        Assert.Equal(new object[] { new Point3d(0, 5, 0.5), new Point3d(1, 5, 0.5), new Point3d(2, 5, 0.5) }, interop.ParameterVolatileData(pt.Params.Output[0])["{0}"]);
      });
    }
  }
}
