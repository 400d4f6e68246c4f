/*
 * Defines the Rhino commands that open and manage Grasshopper. Most of them call a static method
 * on Grasshopper.Plugin.Commands and turn its bool into a Rhino Result. Three commands do the real
 * work themselves. One writes a marker file beside each chosen .gha so that plug-in is ignored.
 * One opens a file, solves it silently and bakes the objects picked by nickname into the Rhino
 * document. One lists the non-core plug-in assemblies the active Grasshopper document depends on.
 * Each class gets its identity from its Guid attribute and its command name from EnglishName, and
 * most carry CommandStyle flags.
 */
using System;
using Rhino;
using Rhino.Commands;
using System.IO;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Rhino.Input;
using Rhino.UI;
using GH_DocumentIO = Grasshopper.Kernel.GH_DocumentIO;

namespace GrasshopperPlugin
{
  #region Command _Grasshopper

  /// <summary>
  /// Rhino identifies each command by this Guid, so changing it makes Rhino treat the command as a
  /// new one.
  /// </summary>
  [Guid("CCE47239-FFD5-40ba-A086-6924FF58DBF5")]
  [CommandStyle(Style.ScriptRunner | Style.NotUndoable)]
  public class GrasshopperCommand : Command
  {
    public override string EnglishName
    {
      get { return "Grasshopper"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      bool success = false;
      // Interactive and scripted runs call different Grasshopper entry points. Any other mode only
      // prints a message and leaves success false, so the command reports Failure.
      switch (mode)
      {
        case RunMode.Interactive:
          {
            success = Grasshopper.Plugin.Commands.Run_Grasshopper();
            break;
          }
        case RunMode.Scripted:
          {
            success = Grasshopper.Plugin.Commands.Run_GrasshopperScripted();
            break;
          }
        default:
          {
            RhinoApp.WriteLine(string.Format("Unknown command context mode: {0}\n", mode));
            break;
          }
      }

      // The views are redrawn whether or not the launch succeeded.
      doc.Views.Redraw();
      if (success)
        return Result.Success;
      return Result.Failure;
    }
  }

  #endregion

  #region Command _GrasshopperLoadOneByOne

  [Guid("DB1D5E65-716E-43E9-9474-8AD26ECD4061")]
  [CommandStyle(Style.ScriptRunner | Style.NotUndoable)]
  public class GrasshopperLoadOneByOneCommand : Command
  {
    public override string EnglishName
    {
      get { return "GrasshopperLoadOneByOne"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // LoadOneByOne is a static flag that is set before the editor opens. This command never
      // resets it, so it stays set for the rest of the session.
      Instances.LoadOneByOne = true;
      bool success = Grasshopper.Plugin.Commands.Run_Grasshopper();
      doc.Views.Redraw();
      if (success)
        return Result.Success;
      return Result.Failure;
    }
  }

  #endregion

  #region Command GrasshopperOpen

  [Guid("1FF565B9-9ADB-44EF-8518-F0FBA294581B")]
  [CommandStyle(Style.Hidden | Style.ScriptRunner)]
  public class GrasshopperOpenCommand : Command
  {
    public override string EnglishName
    {
      get { return "GrasshopperOpen"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // A false result here maps to Cancel rather than Failure, unlike the other wrapper commands.
      return Grasshopper.Plugin.Commands.Run_GrasshopperOpen()
        ? Result.Success
        : Result.Cancel;
    }
  }

  #endregion

  #region Command GrasshopperIgnoreGhaFiles

  [Guid("526AA213-7DE4-47BB-AB16-19B64C187F57")]
  [CommandStyle(Style.ScriptRunner)]
  public class GrasshopperIgnoreGhaCommand : Command
  {
    public override string EnglishName
    {
      get { return "GrasshopperIgnorePlugin"; }
    }

    protected override Result RunCommand(RhinoDoc doc, RunMode mode)
    {
      // The start folder comes from the "IgnoreFolder" setting, falling back to
      // Folders.DefaultAssemblyFolder; this command reads that setting but never writes it.
      var dlg = new OpenFileDialog {
        MultiSelect = true,
        Filter = "Grasshopper plug-ins|*.gha",
        Title = "Select plug-ins to ignore from now on.",
        InitialDirectory = Settings.GetString("IgnoreFolder", Folders.DefaultAssemblyFolder)
      };

      if (!dlg.ShowOpenDialog())
        return Result.Cancel;

      string[] fileNames = dlg.FileNames;
      if (fileNames.Length == 0)
        return Result.Cancel;

      foreach (string gha in fileNames) {
        string extension = Path.GetExtension(gha);
        // The dialog filter alone does not stop other files being picked, so any name whose
        // extension is not .gha (compared case-insensitively) is skipped without a message.
        if (!String.Equals(extension, ".GHA", StringComparison.OrdinalIgnoreCase))
          continue;

        string directory = Path.GetDirectoryName(gha);
        if (String.IsNullOrEmpty(directory))
          continue;

        // A trailing separator is needed because the path below is built by plain concatenation.
        // For example, "C:\Libs" with "Foo.gha" becomes "C:\Libs\" + "Foo" + NoLoadExtension;
        // without the separator the marker would land in C:\ as "LibsFoo...".
        if (!directory.EndsWith(Path.DirectorySeparatorChar.ToString()))
          directory += Path.DirectorySeparatorChar.ToString();

        string file = Path.GetFileNameWithoutExtension(gha);
        string path = directory + file + GH_ComponentServer.NoLoadExtension;

        // An existing marker means the plug-in is already ignored, so it is reported and left
        // untouched.
        if (File.Exists(path)) {
          RhinoApp.WriteLine("File '{0}{1}' is already ignored.", file, extension);
          continue;
        }

        // The text written is only a note for a human reader. The messages that follow tell the
        // user that deleting this file restores the plug-in.
        File.WriteAllText(path, String.Format("This file prevents the GHA file of the same name from being loaded into Grasshopper 1.0 on Rhino{0}", RhinoApp.ExeVersion));
        RhinoApp.WriteLine("Plug-in '" + file + extension + "' will be ignored from now on.");
        RhinoApp.WriteLine("Delete the adjacent '" + file + GH_ComponentServer.NoLoadExtension + "' file to move it back onto the active list.");
      }

      // Success is returned even when every selected file was skipped.
      return Result.Success;
    }
  }
	#endregion

  #region Command _GrasshopperFolders

  [Guid("86C0C5E6-88AD-4c68-B884-D626E221111B")]
  [CommandStyle(Style.ScriptRunner)]
	public class GrasshopperFoldersCommand : Command
	{
		public override string EnglishName => "GrasshopperFolders";

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
          // Like the next few commands, this is a thin wrapper: true maps to Success and false to
          // Failure.
          return Grasshopper.Plugin.Commands.Run_GrasshopperFolders() ?
            Result.Success : Result.Failure;
      }
	}

    #endregion
    #region Command _GrasshopperDeveloperSettings

    [Guid("ab2d2aea-b69b-4503-9afd-754ad1c600af")]
    [CommandStyle(Style.ScriptRunner)]
    public class GrasshopperDeveloperSettingsCommand : Command
    {
        public override string EnglishName
        {
            get { return "GrasshopperDeveloperSettings"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            return Grasshopper.Plugin.Commands.Run_GrasshopperDeveloperSettings() ?
              Result.Success : Result.Failure;
        }
    }

    #endregion

    #region Command _GrasshopperUnloadPlugin

    [Guid("fc760140-ef99-42da-b2b4-2cdff7a4c8c4")]
    [CommandStyle(Style.ScriptRunner | Style.Hidden)]
    public class GrasshopperUnloadPluginCommand : Command
    {
      public override string EnglishName
      {
        get { return "GrasshopperUnloadPlugin"; }
      }

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        // The message is printed and Success is returned; nothing is unloaded.
        RhinoApp.Write("Dear expert user, the _GrasshopperUnloadPlugin command has been deactivated because reasons. "+ Environment.NewLine+
          "To be less facetious, it never really did what it claimed to do, and in the process of not-quite-doing-what-it-pretended-to-do caused more problems than it solved." + Environment.NewLine +
          "If you absolutely, positively need this feature in order to achieve and/or maintain a life worth living, please post something to this effect on https://forum.example/" + Environment.NewLine +
          "We apologise for the inconvenience." + Environment.NewLine);
        return Result.Success;
      }
    }

    #endregion

    #region Command _GrasshopperReloadAssemblies

    [Guid("6B0EEF26-3046-4F19-B4DE-FFE6539D60E7")]
    [CommandStyle(Style.ScriptRunner | Style.Hidden)]
    public class GrasshopperReloadAssembliesCommand : Command
    {
      public override string EnglishName => "GrasshopperReloadAssemblies";

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        List<string> reloaded = Grasshopper.Plugin.Commands.Run_GrasshopperReloadAssemblies();
        // A null or empty list returns Nothing and prints no side-effect warning at all.
        if (reloaded == null || reloaded.Count == 0)
          return Result.Nothing;

        // Every entry of the returned list is printed before the warning lines.
        foreach (string failure in reloaded)
          RhinoApp.WriteLine(failure);
        RhinoApp.WriteLine("This command may have complicated and unpredictable adverse side effects, ");
        RhinoApp.WriteLine("only use it if it *really* solves a problem you are having.");

        return Result.Success;
      }
    }

    #endregion
    #region Command _GrasshopperExportHelp

    [Guid("93F629A4-1459-4367-ADB0-80D7864136AB")]
    [CommandStyle(Style.ScriptRunner | Style.Hidden)]
    public class GrasshopperExportHelpCommand : Command
    {
      public override string EnglishName
      {
        get { return "GrasshopperExportHelp"; }
      }

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        return Grasshopper.Plugin.Commands.Run_GrasshopperExportHelp() ?
          Result.Success : Result.Failure;
      }
    }

    #endregion

    #region Command _GrasshopperGetSdkDocumentation

    [Guid("121253CF-403D-4970-8675-1B51AB2D87F9")]
    [CommandStyle(Style.ScriptRunner)]
    public class GrasshopperGetSdkDocumentationCommand : Command
    {
      public override string EnglishName
      {
        get { return "GrasshopperGetSDKDocumentation"; }
      }

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        return Grasshopper.Plugin.Commands.Run_GrasshopperGetSDKDocumentation() ?
          Result.Success : Result.Failure;
      }
    }

    #endregion

    #region Command _GrasshopperBake

    [Guid("E132F554-A8CF-41f4-A1FB-D9384184ABE0")]
    [CommandStyle(Style.Hidden)]
    public class GrasshopperBakeCommand : Command
    {
      public override string EnglishName
      {
        get { return "GrasshopperBake"; }
      }

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        // The views are redrawn on both outcomes, so geometry added by a partial bake still shows.
        if (Grasshopper.Plugin.Commands.Run_GrasshopperBake(doc, mode))
        {
          doc.Views.Redraw();
          return Result.Success;
        }
        doc.Views.Redraw();
        return Result.Failure;
      }
    }

    #endregion

    #region Command _GrasshopperHarvest

    [Guid("E71BDE69-5791-4AA5-A654-65DFC1DFACD6")]
    [CommandStyle(Style.Hidden)]
    public class GrasshopperHarvestCommand : Command
    {
      public override string EnglishName
      {
        get { return "GrasshopperHarvest"; }
      }

      protected override Result RunCommand(RhinoDoc doc, RunMode mode)
      {
        OpenFileDialog dlg = new OpenFileDialog();
        dlg.Filter = "Grasshopper Files|*.gh;*ghx";
        dlg.MultiSelect = false;
        dlg.Title = "Grasshopper file to harvest";
        if (!dlg.ShowOpenDialog()) { return Result.Cancel; }
        var sFilename = dlg.FileName;
        // The chosen file is checked again after the dialog; a missing file gives Failure, not
        // Cancel.
        if (!File.Exists(sFilename)) { return Result.Failure; }
        const string prompt = "Comma separated list of object names to bake";
        string names = string.Empty;
        // If the string prompt ends with any result other than Success, the command stops with
        // Cancel before Grasshopper is touched.
        if (Rhino.Input.RhinoGet.GetString(prompt, false, ref names) != Result.Success)
          return Result.Cancel;

        // Names are split on commas, empty pieces are dropped and the rest are trimmed. For
        // example, " Pts, Crv ,," becomes "Pts" and "Crv".
        string[] targetNames = names.Split(",".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i <targetNames.Length; i++)
        {
          targetNames[i] = targetNames[i].Trim();
        }

        var mm = new Grasshopper.Plugin.GH_RhinoScriptInterface();
        // Opening and solving a document needs the editor loaded, so it is loaded without the
        // banner and then hidden, keeping the harvest invisible.
        if (!mm.IsEditorLoaded())
        {
          RhinoApp.WriteLine("Loading Grasshopper...");
          mm.DisableBanner();
          mm.LoadEditor();
          mm.HideEditor();
        }

        var io = new GH_DocumentIO();
        if (io.Open(sFilename))
        {
          // The opened document is disposed when baking ends; it is never added to the canvas.
          using (io.Document)
          {
            // EnableSolutions is a static, shared switch. It is saved, forced on for one silent
            // solve with this document's events off, and then restored, so the user's global
            // setting is unchanged afterward.
            bool enableSolutions = GH_Document.EnableSolutions;
            GH_Document.EnableSolutions = true;
            io.Document.Enabled = true;
            io.Document.RaiseEvents = false;
            io.Document.NewSolution(true, GH_SolutionMode.Silent);
            GH_Document.EnableSolutions = enableSolutions;

            List<Guid> baked = new List<Guid>();
            // Only bake-aware objects whose NickName matches some target (ignoring case) are
            // baked. The break makes sure an object is baked at most once, even if its name is
            // listed twice.
            foreach (IGH_DocumentObject obj in io.Document.Objects)
            {
              IGH_BakeAwareObject bakeObj = obj as IGH_BakeAwareObject;
              if (null == bakeObj)
                continue;
              foreach (var name in targetNames)
              {
                if (string.Equals(name, obj.NickName, StringComparison.OrdinalIgnoreCase))
                {
                  // BakeGeometry appends the ids it creates to baked, so the count printed below
                  // counts Rhino ids rather than Grasshopper objects.
                  bakeObj.BakeGeometry(doc, baked);
                  break;
                }
              }
            }
            RhinoApp.WriteLine("{0} object(s) were baked.", baked.Count);
          }

          doc.Views.Redraw();
          return Result.Success;
        }
        // Failure here means the file could not be opened as a Grasshopper document.
        return Result.Failure;
      }
    }

    #endregion

    #region Command _GrasshopperPluginList

    [System.Runtime.InteropServices.Guid("395F6D9E-5714-4E5D-B6B4-DA3A9501D921")]
    public class GrasshopperPluginListCommand : Rhino.Commands.Command {

      public override string EnglishName => "GrasshopperPluginList";

      protected override Rhino.Commands.Result RunCommand(
        RhinoDoc rhinoDocument,
        RunMode mode
      ) {
        // The command reads the document on the active canvas; with no canvas or no document, it
        // only prints a note and returns Nothing.
        GH_Document ghDoc = Grasshopper.Instances.ActiveCanvas?.Document;
        if (ghDoc == null) {
          Rhino.RhinoApp.WriteLine( "The " + EnglishName +
            " command can only be used if there's a Grasshopper document loaded." );
          return Rhino.Commands.Result.Nothing;
        }

        var dependencies = new HashSet<string>();
        foreach (var ghObject in ghDoc.Objects) {
          var componentID = ghObject.ComponentGuid;
          // An object whose component has no registered assembly, such as a placeholder for a
          // missing plug-in, has no library to list.
          var assembly = Grasshopper.Instances.ComponentServer.FindAssemblyByObject(componentID);
          // Core library components add no dependency and are skipped.
          if (assembly == null || assembly.IsCoreLibrary)
            continue;
          var assemblyName = assembly.Name;
          var assemblyAuthor = assembly.AuthorName;
          var assemblyVersion = assembly.Version;
          // Blank authors or versions are replaced by placeholder text so every line keeps the
          // same shape.
          if (string.IsNullOrWhiteSpace(assemblyAuthor)) assemblyAuthor = "'unknown author'";
          if (string.IsNullOrWhiteSpace(assemblyVersion)) assemblyVersion = "'unspecified version'";
          // add spaces to adjust for the maximum expected assembly name length
          const int maxExpectedLength = 30;
          // Names shorter than 30 characters are padded with spaces so the " by" parts line up in
          // a column. For example, "Foo" gets 27 spaces. Longer names are left as they are and
          // break the alignment.
          if (assemblyName.Length < maxExpectedLength)
            assemblyName += new string(' ', maxExpectedLength - assemblyName.Length);
          string dependency = assemblyName + " by " + assemblyAuthor + " (" + assemblyVersion + ")";
          // The HashSet collapses identical lines, so many components from one plug-in produce a
          // single entry.
          dependencies.Add(dependency);
        }

        var output = new System.Text.StringBuilder();
        
        // The object count counts every object, including core components that are not listed as
        // dependencies.
        switch (ghDoc.ObjectCount) {
          case 0:
            output.Append("The current document contains no objects, ");
            break;
          case 1:
            output.Append("The current document contains 1 object, ");
            break;
          default:
            output.Append("The current document contains " + $"{ghDoc.ObjectCount}" + " objects, ");
            break;
        }

        // The wording matches the number of distinct dependency lines, not the number of
        // components using them.
        switch (dependencies.Count) {
          case 0:
            output.AppendLine("and does not depend on any plug-ins."); break;
          case 1:
            output.AppendLine("and depends on 1 plug-in:"); break;
          default:
            output.AppendLine("and depends on " + $"{dependencies.Count}" + " plug-ins:"); break;
        }

        foreach (string dependency in dependencies) {
          output.AppendLine("  " + dependency);
        }
        output.AppendLine();
        if (dependencies.Count == 0) {
          output.Append("This file should load without issue on all versions of Grasshopper ");
          // The minimum version quoted is the major.minor of the Rhino that is running now.
          output.Append("running on Rhino " + $"{Rhino.RhinoApp.Version.Major}.{Rhino.RhinoApp.Version.Minor}" + " or higher.");
        } else {
          output.Append("This file will not load correctly unless the aforementioned plug-ins are installed.");
        }

        // Interactive runs show a text dialog and scripted runs print to the command line. Any
        // other mode shows nothing and returns Nothing even though the report was built.
        switch (mode) {
          case RunMode.Interactive:
            Rhino.UI.Dialogs.ShowTextDialog(output.ToString(), "Grasshopper Plug-in List");
            return Rhino.Commands.Result.Success;
          case RunMode.Scripted:
            Rhino.RhinoApp.WriteLine(output.ToString());
            return Rhino.Commands.Result.Success;
          default:
            return Rhino.Commands.Result.Nothing;
        }
      }
    }
		#endregion
	}
