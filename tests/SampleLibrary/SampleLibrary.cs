// Test data: a minimal plug-in library with one library description and one component.
using System;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;

namespace SampleLibrary
{
  /// <summary>
  /// The tests expect these three values in the "Loaded" line and in the plug-in list.
  /// </summary>
  public class SampleLibraryInfo : GH_AssemblyInfo
  {
    public override string Name => "Sample Library";
    public override string AuthorName => "Sample Author";
    public override string Version => "1.2.3";
  }

  public class DoubleComponent : GH_Component
  {
    /// <summary>
    /// The component has one generic input "N" and one generic output "R".
    /// </summary>
    public DoubleComponent() : base("Double", "Dbl")
    {
      Params.Input.Add(new Param_GenericObject { NickName = "N" });
      Params.Output.Add(new Param_GenericObject { NickName = "R" });
    }

    /// <summary>
    /// This id matches the one the editor tests use to create the component in a document.
    /// </summary>
    public override Guid ComponentGuid => new Guid("5D0F4C2E-7B1A-4E3C-9F6D-2A8B1C3E4F50");

    protected override IGH_Goo[] SolveInstance(IGH_Goo[] inputs) =>
      new IGH_Goo[] { new GH_Number(2 * Convert.ToDouble(inputs[0].ScriptVariable())) };
  }
}
