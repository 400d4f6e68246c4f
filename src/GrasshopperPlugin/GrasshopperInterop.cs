using System;
using System.Collections.Generic;
using GH_IO.Serialization;
using Grasshopper;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Types.Transforms;
using Rhino.Collections;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace GrasshopperPlugin
{
  /// <summary>
  /// Allows accessing Grasshopper structures in a way usable by other programming languages.
  /// </summary>
  public class GrasshopperInterop
  {
    /// <summary>
    /// Converts a GH_Structure into a dictionary.
    /// Paths are returned as strings.
    /// Goo types are mapped to the closest matching .net object type.
    /// </summary>
    /// <param name="tree">
    /// The tree that must be converted.
    /// If the tree is null, then null is returned.
    /// If the tree is empty, then an empty dictionary is returned.
    /// </param>
    public Dictionary<string, object[]> UpgradeTree(IGH_Structure tree)
    {
      if (tree == null)
      {
        return null;
      }
      
      var dic = new Dictionary<string, object[]>();
      if (tree.PathCount == 0)
      {
        return dic;
      }

      // Branches appear in the tree's own path order; paths are assumed unique because
      // Dictionary.Add throws on a duplicate key.
      for (int i = 0; i < tree.PathCount; i++)
      {
        GH_Path path = tree.Paths[i];
        System.Collections.IList branch = tree.get_Branch(i);
        object[] values = new object[branch.Count];
        for (int j = 0; j < branch.Count; j++)
        {
          values[j] = G2V(branch[j]);
        }
        dic.Add(path.ToString(), values);
      }
      return dic;
    }

    /// <summary>
    /// Converts a dictionary into a GH_Structure.
    /// Paths are read using <see cref="Grasshopper.Kernel.Data.GH_Path.FromString(string)"/>.
    /// .net object types will be wrapped by IGH_Goo types.
    /// </summary>
    /// <param name="dic">
    /// The tree that must be converted.
    /// If the dictionary is null, then null is returned.
    /// If the dictionary is empty, then an empty structure is returned.
    /// </param>
    public GH_Structure<IGH_Goo> DowngradeTree(Dictionary<string, object[]> dic)
    {
      if (dic == null)
      {
        return null;
      }

      var tree = new GH_Structure<IGH_Goo>();
      if (dic.Count == 0)
      {
        return tree;
      }
      
      foreach (var pair in dic)
      {
        var path = new GH_Path();
        // Keys that do not parse as paths are skipped without notice, and a null value still
        // creates an empty branch at that path.
        if (path.FromString(pair.Key))
        {
          if (pair.Value == null)
          {
            tree.AppendRange(new IGH_Goo[0], path);
          }
          else
          {
            var goo = new List<IGH_Goo>(pair.Value.Length);
            foreach(var item in pair.Value)
            {
              goo.Add(V2G(item));
            }
            tree.AppendRange(goo, path);
          }
        }
      }
      return tree;
    }

    /// <summary>
    /// Converts an IGH_Goo into a native .net object.
    /// </summary>
    public object GooToValue(object goo)
    {
      return G2V(goo);
    }

    /// <summary>
    /// Attempts to retrieve an exposed Value property on a GH_Goo object and if that fails return the object itself.
    /// </summary>
    static object G2V(object goo)
    {
      if (goo == null)
      {
        return null;
      }

      object value = null;

      // attempt to access Value property
      try
      {
        // Reflection is used because goo types expose Value with differing return types; any
        // failure just moves on to the next attempt.
        value = Utility.InvokeGetter(goo, "Value");
      }
      catch
      {
      }

      // attempt to access ScriptVariable on IGH_Variable
      if (value == null)
      {
        try
        {
          value = Utility.InvokeMethod(goo, "ScriptVariable");
        }
        catch
        {
        }
      }

      // deal with specific types

      if (value is ITransform transform)
      {
        value = transform.ToMatrix();
      }
      else if (value is GH_LonLatCoordinate lonlat)
      {
        value = new EarthAnchorPoint() { 
          EarthBasepointLatitude = lonlat.Latitude, 
          EarthBasepointLongitude = lonlat.Longitude 
        };
      }
      else if (value is DateTime date)
      {
        // Pure dates and pure times carry small tick offsets. Subtracting 1 and 2 ticks turns them
        // back into the plain value, the reverse of CreatePureDate and CreatePureTime in V2G.
        if (Grasshopper.Kernel.GH_Convert.IsPureDate(date))
        {
          value = date - new TimeSpan(1);
        }
        else if (Grasshopper.Kernel.GH_Convert.IsPureTime(date))
        {
          value = new TimeSpan(date.Ticks - 2);
        }
      }
      else if (value is Point3dList && goo.GetType().FullName.Contains("GH_TwistedBox"))
      {
        // The data is not directly accessible from Python.
        return goo;
      }

      // When no conversion applies, the original goo is returned rather than null, so callers
      // always get something for non-null input.
      return value ?? goo;
    }

    /// <summary>
    /// Converts a native .net object into a IGH_Goo object.
    /// </summary>
    public IGH_Goo ValueToGoo(object value)
    {
      return V2G(value);
    }

    /// <summary>
    /// Attempts to cast an object to IGH_Goo and if that fails it will use GH_Convert.ToGoo to attempt conversion.
    /// </summary>
    static IGH_Goo V2G(object value)
    {
      if (value is IGH_Goo goo)
      {
        return goo;
      }

      if (value is EarthAnchorPoint earth)
      {
        // GH_LonLatCoordinate takes longitude first; the argument order here is the reverse of the
        // property names.
        return new GH_LonLatCoordinate(earth.EarthBasepointLongitude, earth.EarthBasepointLatitude);
      }

      if (value is Transform xform)
      {
        return new GH_Transform(new Generic(xform));
      }

      if (value is TimeSpan span)
      {
        return new GH_Time(Grasshopper.Kernel.GH_Convert.CreatePureTime(new DateTime(span.Ticks)));
      }

      if (value is DateTime datetime)
      {
        // Only a midnight DateTime becomes a pure date; any other time of day goes through generic
        // conversion.
        if (datetime.Hour == 0 && datetime.Minute == 0 && datetime.Second == 0)
        {
          return new GH_Time(Grasshopper.Kernel.GH_Convert.CreatePureDate(datetime));
        }
      }

      return Grasshopper.Kernel.GH_Convert.ToGoo(value);
    }

    /// <summary>
    /// Reads 'raw' bytes into an array of trees.
    /// </summary>
    /// <param name="bytes">Raw byte data.</param>
    /// <param name="names">On success will be filled with the optional names of the trees.</param>
    /// <param name="trees">On success will be filled with the deserialized trees.</param>
    /// <param name="failure">On failure, the failure messages.</param>
    /// <retruns>True on success, false on failure.</retruns>
    public bool ReadDataFile(byte[] bytes, out string[] names, out Dictionary<string, object[]>[] trees, out string failure)
    {
      if (!ReadData(bytes, out names, out var nativeTrees, out failure))
      {
        trees = null;
        return false;
      }

      trees = new Dictionary<string, object[]>[nativeTrees.Length];
      for (int i = 0; i < trees.Length; i++)
      {
        trees[i] = UpgradeTree(nativeTrees[i]);
      }

      return true;
    }

    /// <param name="names">The user names of the trees, can contain null entries for nameless trees.</param>
    /// <param name="failure">On failure, the failure messages.</param>
    /// <retruns>True on success, false on failure.</retruns>
    public bool ReadData(byte[] bytes, out string[] names, out GH_Structure<IGH_Goo>[] trees, out string failure)
    {
      names = null;
      trees = null;
      failure = string.Empty;

      // Deserialize errors are not caught here; an item count of zero is the only corruption this
      // method checks itself.
      var io = new GH_LooseChunk("Grasshopper Data");
      io.Deserialize_Binary(bytes);

      if (io.ItemCount == 0)
      {
        failure += "Source data file is corrupt." + Environment.NewLine;
        return false;
      }

      int count = io.GetInt32("Count");
      names = new string[count];
      trees = new GH_Structure<IGH_Goo>[count];

      for (int i = 0; i < count; i++)
      {
        // A missing block still takes its slot, with the name "?" and an empty tree, so indices
        // stay aligned with Count.
        var block = io.FindChunk("Block", i);
        if (block == null)
        {
          names[i] = "?";
          trees[i] = new GH_Structure<IGH_Goo>();
          continue;
        }
        names[i] = block.GetString("Name");
        var datachunk = block.FindChunk("Data");
        if (datachunk == null)
        {
          trees[i] = new GH_Structure<IGH_Goo>();
          continue;
        }

        var structure = new GH_Structure<IGH_Goo>();
        // A tree that fails to read is replaced by an empty one and noted in failure, yet the
        // method still returns true.
        if (!structure.Read(datachunk))
        {
          failure += $"The tree named '{names[i]}' failed to correctly read itself from the file." + Environment.NewLine;
          trees[i] = new GH_Structure<IGH_Goo>();
          continue;
        }
        trees[i] = structure;
      }

      return true;
    }

    /// <summary>
    /// Writes a set of trees to raw byte.
    /// </summary>
    /// <param name="origin">An id representing the origin of the data.</param>
    /// <param name="names">User names for the trees.</param>
    /// <param name="trees">A set of trees that must be serialized.</param>
    /// <param name="bytes">When successfull will be filled with serialized data.</param>
    /// <param name="failure">When unsuccessfull will be filled with a failure message.</param>
    /// <returns>True on sucesss, false on failure.</returns>
    public bool WriteDataFile(Guid origin, string[] names, Dictionary<string, object[]>[] trees, out byte[] bytes, out string failure)
    {
      var nativeTrees = new GH_Structure<IGH_Goo>[trees.Length];
      for (int i = 0; i < trees.Length; i++)
      {
        nativeTrees[i] = DowngradeTree(trees[i]);
      }
      return WriteData(origin, names, nativeTrees, out bytes, out failure);
    }

    /// <param name="names">The user names of the trees, can contain null entries for nameless trees.</param>
    public bool WriteData(Guid origin, string[] names, GH_Structure<IGH_Goo>[] trees, out byte[] bytes, out string failure)
    {
      bytes = null;
      failure = string.Empty;
      if (names.Length != trees.Length)
      {
        failure = "An equal number of names and trees needs to be provided.";
        return false;
      }

      var output = new GH_LooseChunk("Grasshopper Data");
      output.SetGuid("OriginId", origin);
      // Count records every tree, including nameless ones that are skipped, so a reader sees gaps
      // as "?" blocks.
      output.SetInt32("Count", trees.Length);

      for (int i = 0; i < trees.Length; i++)
      {
        if (string.IsNullOrEmpty(names[i]))
        {
          failure += "Nameless trees will not be included." + Environment.NewLine;
          continue;
        }

        GH_Structure<IGH_Goo> tree = trees[i];
        // Null and path-less trees are written as a named block marked Empty, with no Data chunk.
        bool empty = tree == null || tree.PathCount == 0;

        var block = output.CreateChunk("Block", i);
        block.SetString("Name", names[i]);
        block.SetBoolean("Empty", empty);
        if (!empty)
        {
          if (!tree.Write(block.CreateChunk("Data")))
          {
            failure += $"The tree named '{names[i]}' could not be written." + Environment.NewLine;
            continue;
          }
        }
      }

      bytes = output.Serialize_Binary();
      return true;
    }

    /// <summary>Get the platform specific equivalent of Grasshopper.Kernel.IGH_DocumentObject.</summary>
    public Type GetIGH_DocumentObjectType()
    {
      return typeof(IGH_DocumentObject);
    }

    /// <summary>Get the platform specific equivalent of Grasshopper.Kernel.IGH_Component.</summary>
    public Type GetIGH_ComponentType()
    {
      return typeof(IGH_Component);
    }

    /// <summary>Get the platform specific equivalent of Grasshopper.Kernel.IGH_Param.</summary>
    public Type GetIGH_ParameterType()
    {
      return typeof(IGH_Param);
    }

    /// <summary>
    /// Get Grasshopper version string from same source as the about screen.
    /// </summary>
    public string GetVersion()
    {
      return Grasshopper.Versioning.VersionString;
    }

    /// <summary>
    /// Get Grasshopper build date from same source as the about screen.
    /// </summary>
    public string GetBuildDate()
    {
      return Grasshopper.Versioning.BuildDate;
    }

    /// <summary>
    /// Retrieve PersistentData via reflection.
    /// </summary>
    public Dictionary<string, object[]> ParameterPersistentData(IGH_Param parameter)
    {
      var tree = Utility.InvokeGetterSafe(parameter, "PersistentData") as IGH_Structure;
      if (tree != null)
      {
        return UpgradeTree(tree);
      }
      return null;
    }

    /// <summary>
    /// Retrieve VolatileData
    /// </summary>
    public Dictionary<string, object[]> ParameterVolatileData(IGH_Param parameter)
    {
      return UpgradeTree(parameter.VolatileData);
    }

    /// <summary>
    /// Get a list of unique ID's of every wire connection in a certain document.
    /// </summary>
    public (Guid src, Guid dest)[] HarvestWires(GH_Document doc)
    {
      var out_guids = new List<(Guid src, Guid dest)>();

      // Only parameters are visited, so a component's inputs take part only if its parameters
      // appear among the document attributes; each source adds one (source, destination) pair.
      foreach (var item in doc.Attributes)
      {
        IGH_DocumentObject dest = item.DocObject;
        if (dest is IGH_Param dest_p)
        {
          foreach (var src_p in dest_p.Sources)
          {
            // src --> dest
            out_guids.Add((src_p.InstanceGuid, dest.InstanceGuid));
          }
        }
      }

      return out_guids.ToArray();
    }

    /// <summary>
    /// Creates a new GH document based on a GH filename.
    /// </summary>
    public GH_Document CreateDocumentFromFile(string fileName)
    {
      var io = new GH_DocumentIO();
      // The result of Open is ignored, so a file that fails to open yields whatever Document the
      // reader holds.
      io.Open(fileName);
      return io.Document;
    }

    /// <summary>
    /// Creates a new document object on the back of the component ID.
    /// </summary>
    public IGH_DocumentObject CreateObjectFromId(Guid componentId)
    {
      var proxy = Instances.ComponentServer.EmitObjectProxy(componentId);
      if (proxy == null)
      {
        return null;
      }
      return proxy.CreateInstance();
    }

    /// <summary>
    /// Creates a copy of a component with all internal state information cleared.
    /// </summary>
    public IGH_Component XmlToComponent(string xml)
    {
      var io = new GH_LooseChunk("Interop");
      io.Deserialize_Xml(xml);

      var id_item = io.FindItem("InteropId");
      // Without a guid-typed InteropId the component type cannot be resolved, so null is returned.
      if (id_item == null || id_item.Type != GH_IO.Types.GH_Types.gh_guid)
      {
        return null;
      }

      if (Instances.ComponentServer.EmitObject(id_item._guid) is IGH_Component ghcomp 
        && ghcomp.Read(io))
      {
        return ghcomp;
      }
      return null;
    }

    /// <summary>
    /// Serializes a component with all internal state information cleared.
    /// </summary>
    public string ComponentToXml(IGH_Component component)
    {
      void StripDataStates(GH_IWriter writer)
      {
        writer.RemoveItem("Mapping");
        writer.RemoveItem("ReverseData");
        writer.RemoveItem("SimplifyData");
        writer.RemoveItem("WireDisplay");
        writer.RemoveItem("SourceCount");
        writer.RemoveItem("InternalExpression");
        // SourceCount is forced to zero so that reading the component back does not look for wires
        // that are no longer there.
        writer.SetInt32("SourceCount", 0);
        writer.RemoveItem("Unitize");
        writer.RemoveItem("InvertBooleans");
        writer.RemoveItem("ExpireOnFileEvent");
      }

      var io = new GH_LooseChunk("Interop");
      if (!component.Write(io))
      {
        return null;
      }

      io.SetGuid("InteropId", component.ComponentGuid);

      // Parameter chunks are numbered from zero, and the loop stops at the first missing index.
      // Inputs also lose their persistent data; outputs have none to strip.
      for (int i = 0; i < int.MaxValue; i++)
      {
        var param_chunk = io.FindChunk("param_input", i) as GH_IWriter;
        if (param_chunk == null)
        {
          break;
        }
        StripDataStates(param_chunk);
        param_chunk.RemoveChunk("PersistentData");
        param_chunk.RemoveChunk("Attributes");
      }
      for (int i = 0; i < int.MaxValue; i++)
      {
        var param_chunk = io.FindChunk("param_output", i) as GH_IWriter;
        if (param_chunk == null)
        {
          break;
        }
        StripDataStates(param_chunk);
        param_chunk.RemoveChunk("Attributes");
      }

      return io.Serialize_Xml();
    }

    /// <summary>
    /// Iterates a component with a new set of input values.
    /// </summary>
    public Dictionary<string, object[]>[] IterateComponent(string xml, Dictionary<string, object[]>[] inputTrees)
    {
      var component = XmlToComponent(xml);
      if (component == null)
      {
        throw new Exception("The Grasshopper 1 object could not be instantiated.");
      }

      var incoming = new GH_Structure<IGH_Goo>[inputTrees.Length];
      for (int i = 0; i < incoming.Length; i++)
      {
        incoming[i] = DowngradeTree(inputTrees[i]);
      }

      // The count check runs after every input has been converted, so a mismatch still pays for
      // those conversions.
      if (component.Params.Input.Count != incoming.Length)
      {
        throw new ArgumentException("The number of provided input trees does not match the component inputs.");
      }

      var doc = new GH_Document();
      doc.AddObject(component, false, int.MaxValue);

      for (int i = 0; i < incoming.Length; i++)
      {
        var param = new Grasshopper.Kernel.Parameters.Param_GenericObject();
        doc.AddObject(param, false, int.MaxValue);
        // Each input is fed by a fresh generic parameter holding the data as persistent data,
        // which replaces any existing wires.
        param.PersistentData.MergeStructure(incoming[i]);

        component.Params.Input[i].RemoveAllSources();
        component.Params.Input[i].AddSource(param);
      }

      var outgoing = new Dictionary<string, object[]>[component.Params.Output.Count];
      doc.Enabled = true;
      doc.Nested = true;
      // The document is enabled only for this one synchronous, nested solve and then disabled
      // again before its outputs are read.
      doc.NewSolution(true, GH_SolutionMode.CommandLine);
      doc.Enabled = false;
      for (int i = 0; i < outgoing.Length; i++)
      {
        outgoing[i] = UpgradeTree(component.Params.Output[i].VolatileData);
      }

      doc.Dispose();
      return outgoing;
    }
  }
}
