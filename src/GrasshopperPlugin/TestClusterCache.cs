/*
 * Hidden test command that flips the stored "ClusterCache" setting and reports the new state.
 */
using Rhino;
using Rhino.Commands;
using Grasshopper;

namespace GrasshopperPlugin
{
  [Rhino.Commands.CommandStyle(Rhino.Commands.Style.Hidden)]
  public class TestClusterCache : Command
  {
    #region Overrides
    public override string EnglishName
    {
      get
      {
        return "TestClusterCache";
      }
    } 

    protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
    {
      // The setting defaults to false, so the first run enables the cache.
      var use_cache = Instances.Settings.GetValue("ClusterCache", false);
      use_cache = !use_cache;
      Instances.Settings.SetValue("ClusterCache", use_cache);
      if (use_cache)
      {
        RhinoApp.WriteLine("Cluster cache enabled");
      }
      else
      {
        RhinoApp.WriteLine("Cluster cache disabled");
      }

      return Rhino.Commands.Result.Success;
    }
    #endregion
  }
}
