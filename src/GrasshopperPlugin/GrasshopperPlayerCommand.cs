/*
 * Lets the user pick a Grasshopper file and plays it inside Rhino. The file comes from a dialog in
 * interactive mode or a typed path in scripted mode. The file is opened, or a document already
 * loaded from it is reused, and made the canvas document. GH_RhinoScriptInterface then runs it in
 * the command's context. Editor visibility, UI lock, the global solution switch and remote panel
 * visibility are captured before anything changes, so they can be put back after the run or after
 * a failed open.
 */
using Rhino;
using Rhino.Commands;
using Grasshopper;
using Grasshopper.GUI;
using Grasshopper.Kernel;
using GH_IO.Serialization;
using Grasshopper.Plugin;
using System;
using System.IO;
using System.Windows.Forms;
using Rhino.Input;
using Rhino.Input.Custom;

namespace GrasshopperPlugin
{
  [System.Runtime.InteropServices.Guid("58299BD4-9461-40C5-9764-CF01C13E0AAE"), CommandStyle(Style.ScriptRunner | Style.NotUndoable)]
  public class GrasshopperPlayerCommand : Command
  {
    /// <summary>
    /// Static, so it outlives a single run. It is set only when a scripted path resolves to an
    /// existing file, and is offered as the default on the next scripted run.
    /// </summary>
    static string MostRecentUsedPath;

    #region Overrides
    /// <summary>
    /// The only constructor must be without arguments.
    /// </summary>
    public GrasshopperPlayerCommand()
    {
    }

    public override string EnglishName
    {
      get
      {
        return "GrasshopperPlayer";
      }
    }

    /// <summary>
    /// Returns Cancel or Failure straight from path selection; otherwise the result of running the
    /// document.
    /// </summary>
    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
      var rc = GetDocumentFilePath(mode, out string path);
      if (rc == Result.Success)
      {
        var runner = new GH_RhinoScriptInterface();
        runner.DisableBanner();
        runner.LoadEditor();


        // Snapshot taken before the editor is faded or locked, so the later restore steps know
        // what to undo.
        var visible_panel = Instances.IsRemotePanelVisible;
        var lock_controls = Instances.ActiveCanvas.ModifiersEnabled;
        var visible_doceditor = Instances.DocumentEditor.Visible;
        var solution_state = GH_Document.EnableSolutions;

        if (visible_doceditor)
        {
          Instances.DocumentEditor.FadeOut();
          doc.Views.Redraw();
        }
        if (lock_controls)
        {
          Instances.DocumentEditor.DisableUI();
        }

        // A document already loaded from this path is reused and only expired, not read again from
        // disk; only documents opened here are removed afterwards.
        var index = Instances.DocumentServer.IndexOf(path);
        var existing = index >= 0;

        GH_Document target = null;
        if (existing)
        {
          target = Instances.DocumentServer[index];
          target.ExpireSolution();
        }
        else
        {
          var io = new GH_DocumentIO();
          // The editor has been faded and locked by this point, so a failed open puts it back
          // before returning.
          if (!io.Open(path))
          {
            if (lock_controls)
            {
              Instances.DocumentEditor.EnableUI();
            }
            if (visible_doceditor)
            {
              Instances.DocumentEditor.FadeIn();
              doc.Views.Redraw();
            }
            return Result.Failure;
          }

          target = io.Document;
          Instances.DocumentServer.AddDocument(target);
        }

        // Solutions are switched off while the canvas document is swapped, then the global and
        // document switches are both turned on. If this throws, only the global switch returns to
        // its earlier value.
        if (Instances.ActiveCanvas.Document != target)
        {
          try
          {
            GH_Document.EnableSolutions = false;
            Instances.ActiveCanvas.Document = target;
            target.Enabled = false;
            if (!existing)
            {
              // A freshly opened document is marked unmodified after attaching to the canvas.
              target.IsModified = false;
            }
            GH_Document.EnableSolutions = true;
            target.Enabled = true;
          }
          catch
          {
            GH_Document.EnableSolutions = solution_state;
          }
        }

        // The remote panel is shown only for interactive runs, and only when the document defines
        // a panel layout.
        if (mode == RunMode.Interactive && target.RemotePanelLayout.Count > 0)
        {
          Instances.ShowRemotePanel();
        }

        rc = runner.RunInCommandContext(target, this, doc, mode);
        // Teardown runs unless the document asks to stay open and the run returned Success or
        // Nothing. The global switch goes back off only if it was off, the panel is hidden only if
        // it was hidden, and only a document this command opened is unloaded.
        if (!target.Properties.KeepOpen || (rc != Result.Success && rc != Result.Nothing))
        {
          if (!solution_state)
          {
            GH_Document.EnableSolutions = false;
          }
          if (!visible_panel)
          {
            Instances.HideRemotePanel();
          }
          if (!existing)
          {
            Instances.DocumentServer.RemoveDocument(target);
          }
        }

        // Unlocking and fading the editor back in happen whether or not the document stays open.
        if (lock_controls)
        {
          Instances.DocumentEditor.EnableUI();
        }
        if (visible_doceditor)
        {
          Instances.DocumentEditor.FadeIn();
          doc.Views.Redraw();
        }
      }

      return rc;
    }

    static Result GetDocumentFilePath(RunMode mode, out string path)
    {
      path = null;

      // Modes other than Interactive and Scripted fall through to Failure with a null path.
      switch (mode)
      {
        case RunMode.Interactive:
          {
            var rc = GH_Archive.OpenFileDialog("Play…", ref path);
            return rc ? Result.Success : Result.Cancel;
          }

        case RunMode.Scripted:
          {
            using (var gs = new GetString())
            {
              gs.SetCommandPrompt("Path of Grasshopper file to play");

              // Empty input is accepted only while the remembered file still exists to serve as
              // the default.
              if (File.Exists(MostRecentUsedPath))
              {
                gs.SetDefaultString(MostRecentUsedPath);
                gs.AcceptNothing(true);
              }
              else
              {
                gs.AcceptNothing(false);
              }

              string user_input = string.Empty;
              // Any result other than a string, such as Escape, cancels the command.
              if (gs.Get() == GetResult.String)
              {
                user_input = gs.StringResult();
              }
              else
              {
                return Result.Cancel;
              }

              var rc = gs.CommandResult();
              if (rc != Result.Success)
              {
                return rc;
              }

              // A path that does not resolve to an existing file is reported with the raw input
              // and ends as Failure through the break below.
              path = TuneUpPath(user_input);
              if (File.Exists(path))
              {
                MostRecentUsedPath = path;
                return Result.Success;
              }
              else
              {
                RhinoApp.WriteLine("Failed to found: \"" + user_input + "\"");
              }
            }

            break;
          }
      }

      return Result.Failure;
    }

    /// <summary>
    /// Expands environment variables, then sends relative names through Rhino's file search and
    /// normalizes absolute ones with GetFullPath.
    /// </summary>
    static string TuneUpPath(string path)
    {
      path = Environment.ExpandEnvironmentVariables(path);
      if (!IsFullyQualifiedPath(path))
      {
        path = Rhino.ApplicationSettings.FileSettings.FindFile(path);
      }
      else
      {
        path = Path.GetFullPath(path);
      }

      return path;
    }

    /// <summary>
    /// Accepts a path only when it starts with two separators, as in "\\server\share", or with
    /// drive letter, volume separator and separator, as in "C:\a.gh". "C:a.gh", "\a.gh" and
    /// one-character strings return false.
    /// </summary>
    static bool IsFullyQualifiedPath(string path)
    {
      bool IsValidDriveChar(char value)
      {
          return ('A' <= value && value <= 'Z') || ('a' <= value && value <= 'z');
      }

      bool IsDirectorySeparator(char c)
      {
          return (c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar);
      }

      if (path == null)
      {
        return false;
      }

      if (path.Length < 2)
      {
          return false;
      }

      if (IsDirectorySeparator(path[0]))
      {
          return IsDirectorySeparator(path[1]);
      }
      return (path.Length >= 3
        && path[1] == Path.VolumeSeparatorChar
        && IsDirectorySeparator(path[2])
        && IsValidDriveChar(path[0]));
    }

    #endregion
  }
}
