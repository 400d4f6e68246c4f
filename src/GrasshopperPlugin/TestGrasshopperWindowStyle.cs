/*
 * Hidden test command that toggles the "DocumentEditor:AppWindow" setting and reports the new
 * value. On Windows it also applies the value at once to the document editor's extended window
 * style. SetWindowStyle reads the current style through GetWindowLongPtr, sets or clears only the
 * WS_EX_APPWINDOW bit, and writes the result back with SetWindowLongPtr.
 */
using Rhino;
using Rhino.Commands;
using Grasshopper;
using System;
using System.Runtime.InteropServices;

namespace GrasshopperPlugin
{
  [Rhino.Commands.CommandStyle(Rhino.Commands.Style.Hidden)]
  public class TestGrasshopperWindowStyle : Command
  {
    #region Overrides
    public override string EnglishName
    {
      get
      {
        return "TestGrasshopperWindowStyle";
      }
    }

    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
      var app_window = Instances.Settings.GetValue("DocumentEditor:AppWindow", false);
      app_window = !app_window;
      Instances.Settings.SetValue("DocumentEditor:AppWindow", app_window);
      RhinoApp.WriteLine($"Show grasshopper window as separate app window = {app_window}");
      // The user32 calls below only work on Windows, so other platforms just store the setting.
      if (Rhino.Runtime.HostUtils.RunningOnWindows)
      {
        SetWindowStyle(app_window);
      }

      return Rhino.Commands.Result.Success;
    }

    static void SetWindowStyle(bool useAppWindow)
    {
      var de = Instances.DocumentEditor;
      // With no editor window there is nothing to restyle, but the setting is still saved.
      if (de != null)
      {
        var current = GetWindowLongPtr(de.Handle, -20); // GWL_EXSTYLE

        const long WS_EX_APPWINDOW = 0x40000L;

        // Only the WS_EX_APPWINDOW bit changes; every other extended style bit is carried over
        // unchanged.
        var new_style = current.ToInt64();
        if (useAppWindow)
        {
          new_style = (new_style | WS_EX_APPWINDOW);
        }
        else
        {
          new_style = (new_style & (~WS_EX_APPWINDOW));
        }

        SetWindowLongPtr64(de.Handle, -20, new IntPtr(new_style));
      }
    }

    /// <summary>
    /// The GetWindowLongPtr entry point takes pointer-sized values, so the whole 64-bit style
    /// survives the round trip.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "GetWindowLongPtr")]
    private static extern IntPtr GetWindowLongPtr(IntPtr hWnd, int nIndex);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

    #endregion
  }
}
