/*
 * Gives each test its own temporary settings folder, then runs the plug-in inside a RhinoHost
 * whose input is a scripted queue of steps and whose output is captured and returned as a string.
 * The nested Script reader feeds the host one line at a time and runs any queued Action inline.
 * xUnit parallelization is switched off for the whole assembly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rhino;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GrasshopperPlugin.Tests
{
  /// <summary>Starts the plug-in through the host stand-in's entry, with settings in a temporary folder.</summary>
  public abstract class HostTest : IDisposable
  {
    /// <summary>
    /// A fresh GUID per instance keeps each test's settings apart.
    /// </summary>
    protected readonly string Folder = Path.Combine(Path.GetTempPath(), "gh-test-" + Guid.NewGuid().ToString("N"));
    protected static readonly string Example = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "points.ghx");
    protected static readonly Guid ConstructPoint = new Guid("3581F42A-9592-4549-BD6B-1C0FC39D067B");
    protected RhinoHost Host;
    protected bool Headless = true;

    protected HostTest()
    {
      Directory.CreateDirectory(Folder);
      // This is set before any Run, so the plug-in keeps its settings in the temporary folder.
      Grasshopper.Folders.AppDataFolder = Folder;
    }

    /// <summary>
    /// The recursive delete also removes anything the plug-in wrote there.
    /// </summary>
    public void Dispose() => Directory.Delete(Folder, true);

    protected GrasshopperPlugin PlugIn => (GrasshopperPlugin)Host.PlugIn;
    protected GrasshopperInterop Interop => PlugIn.GetInteropObject();

    /// <summary>Runs the steps: a string is the next input line, an Action runs when it is reached.</summary>
    protected string Run(params object[] steps)
    {
      var output = new StringWriter();
      // When Headless is true, "-headless" comes before the plug-in assembly path.
      Host = new RhinoHost(Headless ? new[] { "-headless", typeof(GrasshopperPlugin).Assembly.Location } : new[] { typeof(GrasshopperPlugin).Assembly.Location }, output);
      Host.Run(new Script(steps));
      return output.ToString();
    }

    /// <summary>Loads the plug-in by running a command, then hands its interop object to the body.</summary>
    protected void WithInterop(Action<GrasshopperInterop> body) => Run("GrasshopperFolders", (Action)(() => body(Interop)));

    protected string InstallSampleLibrary(string name = "SampleLibrary")
    {
      var path = Path.Combine(Grasshopper.Folders.DefaultAssemblyFolder, name + ".gha");
      Directory.CreateDirectory(Grasshopper.Folders.DefaultAssemblyFolder);
      // Without overwrite, File.Copy throws if a file of that name already exists.
      File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SampleLibrary.gha"), path);
      return path;
    }

    class Script : TextReader
    {
      readonly Queue<object> steps;

      public Script(object[] steps) { this.steps = new Queue<object>(steps); }

      /// <summary>
      /// An Action between two strings runs when the host asks for the line after the first one. A
      /// null return marks the end of input.
      /// </summary>
      public override string ReadLine()
      {
        while (steps.Count > 0)
        {
          var step = steps.Dequeue();
          if (step is Action action)
            action();
          else
            return (string)step;
        }
        return null;
      }
    }
  }
}
