// Stand-in for the CAD host program: a console program that loads a plug-in assembly, creates its
// plug-in and commands, and runs commands typed one a line. Prompts read the next line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino.Commands;
using Rhino.FileIO;
using Rhino.PlugIns;

namespace Rhino
{
  public class RhinoHost
  {
    readonly Dictionary<string, Command> commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
    bool loaded;

    public PlugIn PlugIn { get; }
    public RhinoDoc Doc { get; } = new RhinoDoc();

    /// <summary>Loads the plug-in named by the last argument; "-headless" runs without a user.</summary>
    public RhinoHost(string[] args, TextWriter output)
    {
      RhinoApp.Out = output;
      RhinoApp.IsRunningHeadless = args.Contains("-headless");
      var types = Assembly.LoadFrom(args.Last(a => a != "-headless")).GetExportedTypes()
        .Where(t => !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null).ToList();
      PlugIn = (PlugIn)Activator.CreateInstance(types.First(t => typeof(PlugIn).IsAssignableFrom(t)));
      foreach (var type in types.Where(t => typeof(Command).IsAssignableFrom(t)))
      {
        var command = (Command)Activator.CreateInstance(type);
        commands[command.EnglishName] = command;
      }
      if (PlugIn.LoadTime == PlugInLoadTime.AtStartup)
        Load();
    }

    void Load()
    {
      if (loaded)
        return;
      loaded = true;
      string errorMessage = string.Empty;
      if (PlugIn.OnLoad(ref errorMessage) != LoadReturnCode.Success)
        RhinoApp.WriteLine("Unable to load plug-in: " + errorMessage);
    }

    /// <summary>Runs one command a line until Exit or the end of input, then shuts the plug-in down.</summary>
    public void Run(TextReader input)
    {
      RhinoApp.In = input;
      RhinoApp.Echo = input != Console.In || Console.IsInputRedirected;
      string line;
      while ((line = RhinoApp.Ask("Command")) != null)
      {
        var name = line.Trim();
        var mode = RunMode.Interactive;
        while (name.StartsWith("_") || name.StartsWith("-"))
        {
          if (name[0] == '-')
            mode = RunMode.Scripted;
          name = name.Substring(1);
        }
        if (name.Length == 0)
          continue;
        if (name.Equals("Exit", StringComparison.OrdinalIgnoreCase))
          break;
        Result result;
        try
        {
          if (name.Equals("Open", StringComparison.OrdinalIgnoreCase) || name.Equals("Import", StringComparison.OrdinalIgnoreCase))
            result = ReadFile(name.Equals("Open", StringComparison.OrdinalIgnoreCase));
          else if (commands.TryGetValue(name, out var command))
          {
            Load();
            result = command.RunCommand(Doc, mode);
          }
          else
          {
            RhinoApp.WriteLine("Unknown command: " + name);
            continue;
          }
        }
        catch (Exception ex)
        {
          RhinoApp.WriteLine(ex.GetType().Name + ": " + ex.Message);
          result = Result.Failure;
        }
        RhinoApp.WriteLine(name + " result: " + result);
      }
      if (loaded)
        PlugIn.OnShutdown();
    }

    Result ReadFile(bool open)
    {
      // The file name is read as a line rather than chosen in Rhino's file dialog, and an empty
      // line cancels.
      var file = RhinoApp.Ask(open ? "File to open" : "File to import");
      if (string.IsNullOrEmpty(file))
        return Result.Cancel;
      var options = new FileReadOptions { OpenMode = open };
      var importer = PlugIn as FileImportPlugIn;
      var types = importer?.AddFileTypes(options);
      if (types == null || !types.Extensions.Contains(Path.GetExtension(file).TrimStart('.').ToLowerInvariant()))
      {
        RhinoApp.WriteLine("No plug-in can " + (open ? "open " : "import ") + file);
        return Result.Failure;
      }
      Load();
      if (!importer.ReadFile(Path.GetFullPath(file), 0, Doc, options))
        return Result.Failure;
      if (open)
        Doc.RaiseActiveDocumentChanged();
      return Result.Success;
    }

    static void Main(string[] args)
    {
      if (args.Length == 0)
        Console.WriteLine("usage: mono RhinoCommon.exe [-headless] PATH/PlugIn.dll");
      else
        new RhinoHost(args, Console.Out).Run(Console.In);
    }
  }
}
