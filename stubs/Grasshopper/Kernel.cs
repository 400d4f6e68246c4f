// Stand-in for the node-editor library's documents and components, written from their callers: a
// document of parameters and components that really reads files and computes outputs from inputs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using GH_IO.Serialization;
using Grasshopper.Kernel.Data;
using Grasshopper.Kernel.Parameters;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;

namespace Grasshopper.Kernel
{
  public enum GH_SolutionMode { Default, CommandLine, Silent }

  public interface IGH_DocumentObject
  {
    string Name { get; }
    string NickName { get; set; }
    Guid ComponentGuid { get; }
    Guid InstanceGuid { get; }
    GH_Attributes Attributes { get; }
    bool Write(GH_IWriter writer);
    bool Read(GH_IReader reader);
  }

  public interface IGH_Param : IGH_DocumentObject
  {
    IList<IGH_Param> Sources { get; }
    IGH_Structure VolatileData { get; }
    void AddSource(IGH_Param source);
    void RemoveAllSources();
  }

  public interface IGH_Component : IGH_DocumentObject
  {
    GH_ComponentParamServer Params { get; }
  }

  public interface IGH_BakeAwareObject
  {
    void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids);
  }

  public class GH_Attributes
  {
    public GH_Attributes(IGH_DocumentObject owner) { DocObject = owner; }
    public IGH_DocumentObject DocObject { get; }
  }

  public class GH_ComponentParamServer
  {
    public List<IGH_Param> Input { get; } = new List<IGH_Param>();
    public List<IGH_Param> Output { get; } = new List<IGH_Param>();
  }

  public abstract class GH_DocumentObject : IGH_DocumentObject
  {
    protected GH_DocumentObject(string name, string nickname)
    {
      Name = name;
      NickName = nickname;
      Attributes = new GH_Attributes(this);
    }

    public string Name { get; }
    public string NickName { get; set; }
    public abstract Guid ComponentGuid { get; }
    public Guid InstanceGuid { get; private set; } = Guid.NewGuid();
    public GH_Attributes Attributes { get; }

    public virtual bool Write(GH_IWriter writer)
    {
      writer.SetString("NickName", NickName);
      writer.SetGuid("InstanceGuid", InstanceGuid);
      return true;
    }

    public virtual bool Read(GH_IReader reader)
    {
      NickName = reader.GetString("NickName");
      InstanceGuid = reader.GetGuid("InstanceGuid");
      return true;
    }
  }

  /// <summary>A component computes each output item from one item of each input, branch by branch;
  /// shorter lists repeat their last item.</summary>
  public abstract class GH_Component : GH_DocumentObject, IGH_Component
  {
    protected GH_Component(string name, string nickname) : base(name, nickname) { }

    public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();

    /// <summary>One item for each output from one item of each input.</summary>
    protected abstract IGH_Goo[] SolveInstance(IGH_Goo[] inputs);

    /// <summary>
    /// Every input is taken one item at a time here, while the library's components can also take a
    /// whole list or tree for an input through their data-access object.
    /// </summary>
    internal void Compute()
    {
      var inputs = Params.Input.Select(p => p.VolatileData).ToList();
      var outputs = Params.Output.Cast<Param_GenericObject>().Select(p => p.volatileData = new GH_Structure<IGH_Goo>()).ToList();
      if (inputs.Count == 0 || inputs.Any(t => t.PathCount == 0))
        return;
      var main = inputs.OrderByDescending(t => t.PathCount).First();
      for (int b = 0; b < main.PathCount; b++)
      {
        var branches = inputs.Select(t => t.get_Branch(Math.Min(b, t.PathCount - 1))).ToList();
        if (branches.Any(items => items.Count == 0))
          continue;
        for (int i = 0; i < branches.Max(items => items.Count); i++)
        {
          var result = SolveInstance(branches.Select(items => (IGH_Goo)items[Math.Min(i, items.Count - 1)]).ToArray());
          for (int o = 0; o < outputs.Count; o++)
            outputs[o].AppendRange(new[] { result[o] }, main.Paths[b]);
        }
      }
    }

    public override bool Write(GH_IWriter writer)
    {
      bool ok = base.Write(writer);
      for (int i = 0; i < Params.Input.Count; i++)
        ok &= Params.Input[i].Write(writer.CreateChunk("param_input", i));
      for (int i = 0; i < Params.Output.Count; i++)
        ok &= Params.Output[i].Write(writer.CreateChunk("param_output", i));
      return ok;
    }

    public override bool Read(GH_IReader reader)
    {
      bool ok = base.Read(reader);
      for (int i = 0; i < Params.Input.Count; i++)
        ok &= reader.FindChunk("param_input", i) is GH_IReader chunk && Params.Input[i].Read(chunk);
      for (int i = 0; i < Params.Output.Count; i++)
        ok &= reader.FindChunk("param_output", i) is GH_IReader chunk && Params.Output[i].Read(chunk);
      return ok;
    }
  }

  public class GH_DocumentProperties
  {
    public bool KeepOpen { get; set; }
  }

  public class GH_Document : IDisposable
  {
    readonly List<IGH_DocumentObject> objects = new List<IGH_DocumentObject>();

    public static bool EnableSolutions { get; set; } = true;
    public bool Enabled { get; set; } = true;
    public bool Nested { get; set; }
    public bool RaiseEvents { get; set; } = true;
    public bool IsModified { get; set; }
    public string FilePath { get; set; }
    public GH_DocumentProperties Properties { get; } = new GH_DocumentProperties();
    /// <summary>The objects shown on the remote control panel.</summary>
    public List<Guid> RemotePanelLayout { get; } = new List<Guid>();
    public IList<IGH_DocumentObject> Objects => objects.AsReadOnly();
    public int ObjectCount => objects.Count;

    /// <summary>Every object with a component's parameters after it.</summary>
    internal IEnumerable<IGH_DocumentObject> AllObjects() => objects.SelectMany(o => o is IGH_Component c
      ? new[] { o }.Concat(c.Params.Input).Concat(c.Params.Output) : new[] { o });

    public IEnumerable<GH_Attributes> Attributes => AllObjects().Select(o => o.Attributes);

    public void AddObject(IGH_DocumentObject obj, bool update, int index = int.MaxValue)
    {
      objects.Insert(Math.Min(Math.Max(index, 0), objects.Count), obj);
      IsModified = true;
    }

    /// <summary>Solves when the document and solutions are enabled: a parameter takes its sources'
    /// data, else its persistent data, and a component computes once its inputs have.</summary>
    public void NewSolution(bool expireAllObjects, GH_SolutionMode mode = GH_SolutionMode.Default)
    {
      // Both arguments are ignored in this stub: each call recomputes every object, whereas in the
      // library expireAllObjects expires all objects and the mode shapes how the solution runs.
      if (!Enabled || !EnableSolutions)
        return;
      var owners = new Dictionary<IGH_Param, GH_Component>();
      foreach (var component in objects.OfType<GH_Component>())
        foreach (var output in component.Params.Output)
          owners[output] = component;
      var done = new HashSet<IGH_DocumentObject>();
      foreach (var obj in objects)
        Solve(obj, owners, done);
    }

    void Solve(IGH_DocumentObject obj, Dictionary<IGH_Param, GH_Component> owners, HashSet<IGH_DocumentObject> done)
    {
      if (obj is IGH_Param output && owners.TryGetValue(output, out var owner))
        obj = owner;
      if (!done.Add(obj))
        return;
      var component = obj as GH_Component;
      foreach (var param in (component?.Params.Input ?? new List<IGH_Param> { obj as IGH_Param }).OfType<Param_GenericObject>())
      {
        foreach (var source in param.Sources)
          Solve(source, owners, done);
        param.Collect();
      }
      try
      {
        component?.Compute();
      }
      catch (Exception ex)
      {
        // A failure is printed to the command line here; the library keeps such errors as runtime
        // messages on the component instead.
        RhinoApp.WriteLine(component.NickName + " failed: " + ex.Message);
      }
    }

    public void ExpireSolution() => NewSolution(false);

    public void Dispose() => objects.Clear();
  }

  /// <summary>Reads and writes documents: .ghx as XML, anything else as a binary archive.</summary>
  public class GH_DocumentIO
  {
    public static bool DisableOverwriteProtection { get; set; }

    public GH_DocumentIO() { }
    public GH_DocumentIO(GH_Document document) { Document = document; }

    public GH_Document Document { get; private set; }

    static bool IsXml(string path) => Path.GetExtension(path).Equals(".ghx", StringComparison.OrdinalIgnoreCase);

    public bool Open(string path)
    {
      try
      {
        var archive = new GH_LooseChunk("Archive");
        if (IsXml(path))
          archive.Deserialize_Xml(File.ReadAllText(path));
        else
          archive.Deserialize_Binary(File.ReadAllBytes(path));
        var definition = archive.FindChunk("Definition");
        var doc = new GH_Document { FilePath = Path.GetFullPath(path) };
        doc.Properties.KeepOpen = definition.GetBoolean("KeepOpen");
        for (int i = 0; i < definition.GetInt32("PanelCount"); i++)
          doc.RemotePanelLayout.Add(definition.GetGuid("Panel", i));
        for (int i = 0; i < definition.GetInt32("ObjectCount"); i++)
        {
          var chunk = definition.FindChunk("Object", i);
          var obj = Instances.ComponentServer.EmitObject(chunk.GetGuid("GUID"));
          if (obj == null)
          {
            RhinoApp.WriteLine("Unknown object '" + chunk.GetString("Name") + "' was left out.");
            continue;
          }
          if (!obj.Read(chunk.FindChunk("Container")))
            return false;
          doc.AddObject(obj, false);
        }
        var parameters = doc.AllObjects().OfType<Param_GenericObject>().ToList();
        foreach (var param in parameters)
          foreach (var source in param.sourceIds.Select(id => parameters.Find(p => p.InstanceGuid == id)).Where(p => p != null))
            param.AddSource(source);
        doc.IsModified = false;
        Document = doc;
        return true;
      }
      catch
      {
        return false;
      }
    }

    public bool SaveQuiet(string path)
    {
      try
      {
        var archive = new GH_LooseChunk("Archive");
        var definition = archive.CreateChunk("Definition");
        definition.SetBoolean("KeepOpen", Document.Properties.KeepOpen);
        definition.SetInt32("PanelCount", Document.RemotePanelLayout.Count);
        for (int i = 0; i < Document.RemotePanelLayout.Count; i++)
          definition.SetGuid("Panel", i, Document.RemotePanelLayout[i]);
        definition.SetInt32("ObjectCount", Document.ObjectCount);
        for (int i = 0; i < Document.ObjectCount; i++)
        {
          var obj = Document.Objects[i];
          var chunk = definition.CreateChunk("Object", i);
          chunk.SetGuid("GUID", obj.ComponentGuid);
          chunk.SetString("Name", obj.Name);
          if (!obj.Write(chunk.CreateChunk("Container")))
            return false;
        }
        if (IsXml(path))
          File.WriteAllText(path, archive.Serialize_Xml());
        else
          File.WriteAllBytes(path, archive.Serialize_Binary());
        return true;
      }
      catch
      {
        return false;
      }
    }
  }

  /// <summary>Describes a library of document objects; plug-in libraries subclass it.</summary>
  public abstract class GH_AssemblyInfo
  {
    public abstract string Name { get; }
    public virtual string AuthorName => string.Empty;
    public virtual string Version => string.Empty;
    public virtual bool IsCoreLibrary => false;
  }

  sealed class GH_CoreLibrary : GH_AssemblyInfo
  {
    public override string Name => "Grasshopper";
    public override string Version => Versioning.VersionString;
    public override bool IsCoreLibrary => true;
  }

  public class GH_ObjectProxy
  {
    readonly Type type;

    internal GH_ObjectProxy(Type type, GH_AssemblyInfo library)
    {
      this.type = type;
      Library = library;
      var sample = CreateInstance();
      Guid = sample.ComponentGuid;
      Name = sample.Name;
    }

    public GH_AssemblyInfo Library { get; }
    public Guid Guid { get; }
    public string Name { get; }
    public IGH_DocumentObject CreateInstance() => (IGH_DocumentObject)Activator.CreateInstance(type);
  }

  /// <summary>Knows every document object of the core library and of the loaded plug-in libraries.</summary>
  public class GH_ComponentServer
  {
    public const string NoLoadExtension = ".no_load";
    readonly Dictionary<Guid, GH_ObjectProxy> proxies = new Dictionary<Guid, GH_ObjectProxy>();

    public GH_ComponentServer() { Register(typeof(GH_ComponentServer).Assembly, new GH_CoreLibrary()); }

    internal IEnumerable<GH_ObjectProxy> ObjectProxies => proxies.Values;

    void Register(Assembly assembly, GH_AssemblyInfo library)
    {
      foreach (var type in assembly.GetExportedTypes())
        if (!type.IsAbstract && typeof(IGH_DocumentObject).IsAssignableFrom(type) && type.GetConstructor(Type.EmptyTypes) != null)
        {
          var proxy = new GH_ObjectProxy(type, library);
          proxies[proxy.Guid] = proxy;
        }
    }

    public GH_ObjectProxy EmitObjectProxy(Guid componentGuid) => proxies.TryGetValue(componentGuid, out var proxy) ? proxy : null;
    public IGH_DocumentObject EmitObject(Guid componentGuid) => EmitObjectProxy(componentGuid)?.CreateInstance();
    public GH_AssemblyInfo FindAssemblyByObject(Guid componentGuid) => EmitObjectProxy(componentGuid)?.Library;

    /// <summary>Loads each *.gha in the library folder that has no NoLoadExtension marker, asking
    /// first while Instances.LoadOneByOne is set; returns a line for each library loaded or failed.</summary>
    internal List<string> LoadLibraries()
    {
      var lines = new List<string>();
      if (!Directory.Exists(Folders.DefaultAssemblyFolder))
        return lines;
      // Only .gha files directly in the library folder are found here, since GetFiles searches the
      // top folder alone, whereas the library also loads them from its subfolders.
      foreach (var file in Directory.GetFiles(Folders.DefaultAssemblyFolder, "*.gha").OrderBy(f => f))
      {
        var name = Path.GetFileNameWithoutExtension(file);
        if (File.Exists(Path.Combine(Folders.DefaultAssemblyFolder, name + NoLoadExtension)))
          continue;
        string answer = "Yes";
        if (Instances.LoadOneByOne && (RhinoGet.GetString("Load " + name + ".gha? (Yes/No)", true, ref answer) != Result.Success
          || !answer.StartsWith("y", StringComparison.OrdinalIgnoreCase)))
          continue;
        try
        {
          var assembly = Assembly.LoadFrom(file);
          var info = (GH_AssemblyInfo)Activator.CreateInstance(assembly.GetExportedTypes().First(t => !t.IsAbstract && typeof(GH_AssemblyInfo).IsAssignableFrom(t)));
          Register(assembly, info);
          lines.Add("Loaded " + info.Name + " " + info.Version + " from " + file);
        }
        catch (Exception ex)
        {
          lines.Add("Failed to load " + file + ": " + ex.Message);
        }
      }
      return lines;
    }
  }
}

namespace Grasshopper.Kernel.Parameters
{
  /// <summary>A parameter of any data; its volatile data comes from its sources, else its persistent data.</summary>
  public class Param_GenericObject : GH_DocumentObject, IGH_Param
  {
    internal readonly List<Guid> sourceIds = new List<Guid>();
    internal GH_Structure<IGH_Goo> volatileData = new GH_Structure<IGH_Goo>();

    public Param_GenericObject() : base("Generic Data", "Data") { }

    public override Guid ComponentGuid => new Guid("8EC86459-BF01-4409-BAEE-174D0D2B13D0");
    public IList<IGH_Param> Sources { get; } = new List<IGH_Param>();
    public GH_Structure<IGH_Goo> PersistentData { get; } = new GH_Structure<IGH_Goo>();
    public IGH_Structure VolatileData => volatileData;

    public void AddSource(IGH_Param source) => Sources.Add(source);
    public void RemoveAllSources() => Sources.Clear();

    internal void Collect()
    {
      volatileData = new GH_Structure<IGH_Goo>();
      if (Sources.Count == 0)
        volatileData.MergeStructure(PersistentData);
      foreach (var source in Sources)
        volatileData.MergeStructure((GH_Structure<IGH_Goo>)source.VolatileData);
    }

    public override bool Write(GH_IWriter writer)
    {
      base.Write(writer);
      writer.SetInt32("SourceCount", Sources.Count);
      for (int i = 0; i < Sources.Count; i++)
        writer.SetGuid("Source", i, Sources[i].InstanceGuid);
      return PersistentData.Write(writer.CreateChunk("PersistentData"));
    }

    public override bool Read(GH_IReader reader)
    {
      base.Read(reader);
      sourceIds.Clear();
      for (int i = 0; i < reader.GetInt32("SourceCount"); i++)
        sourceIds.Add(reader.GetGuid("Source", i));
      var data = reader.FindChunk("PersistentData");
      return data == null || PersistentData.Read(data);
    }
  }
}

namespace Grasshopper.Kernel.Components
{
  /// <summary>The core component: points from X, Y and Z numbers, baked as points.</summary>
  public class Component_ConstructPoint : GH_Component, IGH_BakeAwareObject
  {
    public Component_ConstructPoint() : base("Construct Point", "Pt")
    {
      // These inputs have no default value here, so a coordinate that is not connected and has no
      // persistent data leaves the output empty, unlike the library's Construct Point, where each
      // coordinate defaults to zero.
      foreach (var name in new[] { "X", "Y", "Z" })
        Params.Input.Add(new Param_GenericObject { NickName = name });
      Params.Output.Add(new Param_GenericObject { NickName = "Pt" });
    }

    public override Guid ComponentGuid => new Guid("3581F42A-9592-4549-BD6B-1C0FC39D067B");

    static double Number(IGH_Goo goo) => Convert.ToDouble(goo.ScriptVariable(), CultureInfo.InvariantCulture);

    protected override IGH_Goo[] SolveInstance(IGH_Goo[] inputs) =>
      new IGH_Goo[] { new GH_Point(new Point3d(Number(inputs[0]), Number(inputs[1]), Number(inputs[2]))) };

    public void BakeGeometry(RhinoDoc doc, List<Guid> obj_ids)
    {
      var points = Params.Output[0].VolatileData;
      for (int b = 0; b < points.PathCount; b++)
        foreach (GH_Point point in points.get_Branch(b))
          obj_ids.Add(doc.Objects.AddPoint(point.Value));
    }
  }
}
