// Stand-in for the node-editor library's data types, written from their callers: paths, data trees,
// goo wrappers with their own serialization, conversions and reflection helpers.
using System;
using System.Collections.Generic;
using System.Globalization;
using GH_IO.Serialization;
using Grasshopper.Kernel.Types;
using Grasshopper.Kernel.Types.Transforms;
using Rhino.Geometry;

namespace Grasshopper
{
  /// <summary>
  /// Only six kinds of value become goo in this stub, and anything else gives null; the library's
  /// ToGoo also wraps many other kinds, such as vectors, colours and geometry, so data that gets a
  /// goo there gets null here.
  /// </summary>
  public static class Utility
  {
    public static object InvokeGetter(object target, string property)
    {
      var info = target.GetType().GetProperty(property) ?? throw new MissingMemberException(target.GetType().Name, property);
      return info.GetValue(target, null);
    }

    public static object InvokeMethod(object target, string method)
    {
      var info = target.GetType().GetMethod(method, Type.EmptyTypes) ?? throw new MissingMemberException(target.GetType().Name, method);
      return info.Invoke(target, null);
    }

    public static object InvokeGetterSafe(object target, string property)
    {
      try { return InvokeGetter(target, property); }
      catch { return null; }
    }
  }
}

namespace Grasshopper.Kernel.Data
{
  /// <summary>A branch address such as {0;1}.</summary>
  public class GH_Path
  {
    int[] indices;

    public GH_Path(params int[] indices) { this.indices = indices; }

    public bool FromString(string path)
    {
      if (path == null || !path.StartsWith("{") || !path.EndsWith("}"))
        return false;
      var parts = path.Substring(1, path.Length - 2).Split(';');
      var result = new int[parts.Length];
      for (int i = 0; i < parts.Length; i++)
        if (!int.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out result[i]))
          return false;
      indices = result;
      return true;
    }

    public override string ToString() => "{" + string.Join(";", indices) + "}";
  }

  public interface IGH_Structure
  {
    int PathCount { get; }
    IList<GH_Path> Paths { get; }
    System.Collections.IList get_Branch(int index);
  }

  /// <summary>A data tree: branches in order, each keyed by its path.</summary>
  public class GH_Structure<T> : IGH_Structure where T : class, IGH_Goo
  {
    readonly List<GH_Path> paths = new List<GH_Path>();
    readonly List<List<T>> branches = new List<List<T>>();

    public int PathCount => paths.Count;
    public IList<GH_Path> Paths => paths.AsReadOnly();
    public System.Collections.IList get_Branch(int index) => branches[index];

    List<T> Branch(GH_Path path)
    {
      var index = paths.FindIndex(p => p.ToString() == path.ToString());
      if (index >= 0)
        return branches[index];
      paths.Add(path);
      branches.Add(new List<T>());
      return branches[branches.Count - 1];
    }

    public void AppendRange(IEnumerable<T> data, GH_Path path) => Branch(path).AddRange(data);

    public void MergeStructure(GH_Structure<T> other)
    {
      for (int i = 0; i < other.PathCount; i++)
        AppendRange(other.branches[i], other.paths[i]);
    }

    public bool Write(GH_IWriter writer)
    {
      writer.SetInt32("PathCount", PathCount);
      for (int i = 0; i < PathCount; i++)
      {
        var chunk = writer.CreateChunk("Branch", i);
        chunk.SetString("Path", paths[i].ToString());
        chunk.SetInt32("Count", branches[i].Count);
        for (int j = 0; j < branches[i].Count; j++)
        {
          if (branches[i][j] == null)
            continue;
          var item = chunk.CreateChunk("Item", j);
          item.SetString("TypeName", branches[i][j].GetType().FullName);
          if (!branches[i][j].Write(item))
            return false;
        }
      }
      return true;
    }

    /// <summary>Rebuilds the tree that Write stored; false on anything it can't read.</summary>
    public bool Read(GH_IReader reader)
    {
      paths.Clear();
      branches.Clear();
      try
      {
        for (int i = 0; i < reader.GetInt32("PathCount"); i++)
        {
          var chunk = reader.FindChunk("Branch", i);
          var path = new GH_Path();
          if (!path.FromString(chunk.GetString("Path")))
            return false;
          var branch = Branch(path);
          for (int j = 0; j < chunk.GetInt32("Count"); j++)
          {
            var item = chunk.FindChunk("Item", j);
            T goo = item == null ? null : (T)Activator.CreateInstance(Type.GetType(item.GetString("TypeName"), true));
            if (goo != null && !goo.Read(item))
              return false;
            branch.Add(goo);
          }
        }
        return true;
      }
      catch
      {
        return false;
      }
    }
  }
}

namespace Grasshopper.Kernel.Types.Transforms
{
  public interface ITransform
  {
    Transform ToMatrix();
  }

  public class Generic : ITransform
  {
    readonly Transform matrix;

    public Generic(Transform matrix) { this.matrix = matrix; }
    public Transform ToMatrix() => matrix;
  }
}

namespace Grasshopper.Kernel.Types
{
  public interface IGH_Goo
  {
    object ScriptVariable();
    bool Write(GH_IWriter writer);
    bool Read(GH_IReader reader);
  }

  public abstract class GH_Goo<T> : IGH_Goo
  {
    public T Value { get; set; }
    public virtual object ScriptVariable() => Value;
    public abstract bool Write(GH_IWriter writer);
    public abstract bool Read(GH_IReader reader);
  }

  public class GH_Number : GH_Goo<double>
  {
    public GH_Number() { }
    public GH_Number(double value) { Value = value; }
    public override bool Write(GH_IWriter writer) { writer.SetDouble("number", Value); return true; }
    public override bool Read(GH_IReader reader) { Value = reader.GetDouble("number"); return true; }
  }

  public class GH_Integer : GH_Goo<int>
  {
    public GH_Integer() { }
    public GH_Integer(int value) { Value = value; }
    public override bool Write(GH_IWriter writer) { writer.SetInt32("number", Value); return true; }
    public override bool Read(GH_IReader reader) { Value = reader.GetInt32("number"); return true; }
  }

  public class GH_String : GH_Goo<string>
  {
    public GH_String() { }
    public GH_String(string value) { Value = value; }
    public override bool Write(GH_IWriter writer) { writer.SetString("string", Value); return true; }
    public override bool Read(GH_IReader reader) { Value = reader.GetString("string"); return true; }
  }

  public class GH_Boolean : GH_Goo<bool>
  {
    public GH_Boolean() { }
    public GH_Boolean(bool value) { Value = value; }
    public override bool Write(GH_IWriter writer) { writer.SetBoolean("bool", Value); return true; }
    public override bool Read(GH_IReader reader) { Value = reader.GetBoolean("bool"); return true; }
  }

  public class GH_Time : GH_Goo<DateTime>
  {
    public GH_Time() { }
    public GH_Time(DateTime value) { Value = value; }
    public override bool Write(GH_IWriter writer) { writer.SetDate("date", Value); return true; }
    public override bool Read(GH_IReader reader) { Value = reader.GetDate("date"); return true; }
  }

  public class GH_Point : GH_Goo<Point3d>
  {
    public GH_Point() { }
    public GH_Point(Point3d value) { Value = value; }

    public override bool Write(GH_IWriter writer)
    {
      writer.SetDouble("X", Value.X);
      writer.SetDouble("Y", Value.Y);
      writer.SetDouble("Z", Value.Z);
      return true;
    }

    public override bool Read(GH_IReader reader)
    {
      Value = new Point3d(reader.GetDouble("X"), reader.GetDouble("Y"), reader.GetDouble("Z"));
      return true;
    }
  }

  public class GH_Transform : GH_Goo<ITransform>
  {
    public GH_Transform() { }
    public GH_Transform(ITransform value) { Value = value; }

    public override bool Write(GH_IWriter writer)
    {
      object matrix = Value.ToMatrix();
      foreach (var field in typeof(Transform).GetFields())
        writer.SetDouble(field.Name, (double)field.GetValue(matrix));
      return true;
    }

    public override bool Read(GH_IReader reader)
    {
      object matrix = new Transform();
      foreach (var field in typeof(Transform).GetFields())
        field.SetValue(matrix, reader.GetDouble(field.Name));
      Value = new Generic((Transform)matrix);
      return true;
    }
  }

  /// <summary>A longitude and latitude; it has no Value, so scripts get the coordinate itself.</summary>
  public class GH_LonLatCoordinate : IGH_Goo
  {
    public GH_LonLatCoordinate() { }
    public GH_LonLatCoordinate(double longitude, double latitude)
    {
      Longitude = longitude;
      Latitude = latitude;
    }

    public double Longitude { get; private set; }
    public double Latitude { get; private set; }
    public object ScriptVariable() => this;

    public bool Write(GH_IWriter writer)
    {
      writer.SetDouble("Longitude", Longitude);
      writer.SetDouble("Latitude", Latitude);
      return true;
    }

    public bool Read(GH_IReader reader)
    {
      Longitude = reader.GetDouble("Longitude");
      Latitude = reader.GetDouble("Latitude");
      return true;
    }
  }
}

namespace Grasshopper.Kernel
{
  public static class GH_Convert
  {
    /// <summary>A pure date is midnight plus one tick.</summary>
    public static DateTime CreatePureDate(DateTime date) => new DateTime(date.Date.Ticks + 1, date.Kind);
    public static bool IsPureDate(DateTime date) => date.TimeOfDay.Ticks == 1;

    /// <summary>A pure time is a time of day on the first day, plus two ticks.</summary>
    public static DateTime CreatePureTime(DateTime time) => new DateTime(time.TimeOfDay.Ticks + 2);
    public static bool IsPureTime(DateTime date) => date.Ticks >= 2 && date.Ticks < TimeSpan.TicksPerDay + 2;

    public static IGH_Goo ToGoo(object data)
    {
      switch (data)
      {
        case double number: return new GH_Number(number);
        case int integer: return new GH_Integer(integer);
        case string text: return new GH_String(text);
        case bool boolean: return new GH_Boolean(boolean);
        case DateTime date: return new GH_Time(date);
        case Point3d point: return new GH_Point(point);
        default: return null;
      }
    }
  }
}
