// Stand-in for the node-editor library's serialization (GH_IO.*), written from its callers: a tree
// of named, indexed chunks holding typed items, saved as binary or XML in a format of its own.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GH_IO.Types;

namespace GH_IO.Types
{
  /// <summary>
  /// This stub has six item types, whose codes differ from the library's GH_Types, which has many
  /// more, such as points and colours.
  /// </summary>
  public enum GH_Types { gh_bool, gh_int32, gh_double, gh_string, gh_guid, gh_date }
}

namespace GH_IO.Serialization
{
  public class GH_Item
  {
    static readonly Type[] types = { typeof(bool), typeof(int), typeof(double), typeof(string), typeof(Guid), typeof(DateTime) };

    internal GH_Item(string name, int index, object value)
    {
      Name = name;
      Index = index;
      Value = value;
      Type = (GH_Types)Array.IndexOf(types, value.GetType());
    }

    public string Name { get; }
    public int Index { get; }
    public object Value { get; }
    public GH_Types Type { get; }
    public Guid _guid => (Guid)Value;

    internal string Text => Value is DateTime date ? date.Ticks.ToString(CultureInfo.InvariantCulture)
      : Value is double number ? number.ToString("R", CultureInfo.InvariantCulture)
      : Convert.ToString(Value, CultureInfo.InvariantCulture);

    internal static GH_Item Parse(string name, int index, GH_Types type, string text)
    {
      object value = type == GH_Types.gh_guid ? new Guid(text)
        : type == GH_Types.gh_date ? new DateTime(long.Parse(text, CultureInfo.InvariantCulture))
        : Convert.ChangeType(text, types[(int)type], CultureInfo.InvariantCulture);
      return new GH_Item(name, index, value);
    }
  }

  public interface GH_IReader
  {
    GH_IReader FindChunk(string name, int index = -1);
    bool GetBoolean(string name);
    int GetInt32(string name);
    double GetDouble(string name);
    string GetString(string name);
    Guid GetGuid(string name, int index = -1);
    DateTime GetDate(string name);
  }

  public interface GH_IWriter
  {
    GH_IWriter CreateChunk(string name, int index = -1);
    bool RemoveItem(string name);
    bool RemoveChunk(string name);
    void SetBoolean(string name, bool value);
    void SetInt32(string name, int value);
    void SetDouble(string name, double value);
    void SetString(string name, string value);
    void SetGuid(string name, Guid value);
    void SetGuid(string name, int index, Guid value);
    void SetDate(string name, DateTime value);
  }

  public class GH_Chunk : GH_IReader, GH_IWriter
  {
    internal readonly List<GH_Item> items = new List<GH_Item>();
    readonly List<GH_Chunk> chunks = new List<GH_Chunk>();

    public GH_Chunk(string name, int index = -1)
    {
      Name = name;
      Index = index;
    }

    public string Name { get; }
    public int Index { get; }
    public int ItemCount => items.Count;

    public GH_Item FindItem(string name, int index = -1) => items.Find(i => i.Name == name && i.Index == index);
    public GH_IReader FindChunk(string name, int index = -1) => chunks.Find(c => c.Name == name && c.Index == index);

    public GH_IWriter CreateChunk(string name, int index = -1)
    {
      var chunk = new GH_Chunk(name, index);
      chunks.Add(chunk);
      return chunk;
    }

    public bool RemoveItem(string name) => items.RemoveAll(i => i.Name == name) > 0;
    public bool RemoveChunk(string name) => chunks.RemoveAll(c => c.Name == name) > 0;

    void Set(string name, int index, object value)
    {
      items.RemoveAll(i => i.Name == name && i.Index == index);
      items.Add(new GH_Item(name, index, value));
    }

    T Get<T>(string name, int index = -1)
    {
      var item = FindItem(name, index) ?? throw new KeyNotFoundException($"Chunk '{Name}' has no item '{name}'.");
      return (T)item.Value;
    }

    public void SetBoolean(string name, bool value) => Set(name, -1, value);
    public void SetInt32(string name, int value) => Set(name, -1, value);
    public void SetDouble(string name, double value) => Set(name, -1, value);
    public void SetString(string name, string value) => Set(name, -1, value ?? string.Empty);
    public void SetGuid(string name, Guid value) => Set(name, -1, value);
    public void SetGuid(string name, int index, Guid value) => Set(name, index, value);
    public void SetDate(string name, DateTime value) => Set(name, -1, value);
    public bool GetBoolean(string name) => Get<bool>(name);
    public int GetInt32(string name) => Get<int>(name);
    public double GetDouble(string name) => Get<double>(name);
    public string GetString(string name) => Get<string>(name);
    public Guid GetGuid(string name, int index = -1) => Get<Guid>(name, index);
    public DateTime GetDate(string name) => Get<DateTime>(name);

    protected void WriteBody(BinaryWriter writer)
    {
      writer.Write(items.Count);
      foreach (var item in items)
      {
        writer.Write(item.Name);
        writer.Write(item.Index);
        writer.Write((int)item.Type);
        writer.Write(item.Text);
      }
      writer.Write(chunks.Count);
      foreach (var chunk in chunks)
      {
        writer.Write(chunk.Name);
        writer.Write(chunk.Index);
        chunk.WriteBody(writer);
      }
    }

    protected void ReadBody(BinaryReader reader)
    {
      items.Clear();
      chunks.Clear();
      for (int n = reader.ReadInt32(); n > 0; n--)
        items.Add(GH_Item.Parse(reader.ReadString(), reader.ReadInt32(), (GH_Types)reader.ReadInt32(), reader.ReadString()));
      for (int n = reader.ReadInt32(); n > 0; n--)
      {
        var chunk = new GH_Chunk(reader.ReadString(), reader.ReadInt32());
        chunk.ReadBody(reader);
        chunks.Add(chunk);
      }
    }

    static XAttribute IndexAttribute(int index) => index < 0 ? null : new XAttribute("index", index);

    protected XElement ToXml() => new XElement("chunk", new XAttribute("name", Name), IndexAttribute(Index),
      items.Select(i => new XElement("item", new XAttribute("name", i.Name), IndexAttribute(i.Index), new XAttribute("type", i.Type), i.Text)),
      chunks.Select(c => c.ToXml()));

    /// <summary>
    /// Only direct "item" and "chunk" children are read, so a .ghx saved by the library, which
    /// groups them under "items" and "chunks" elements, gives an empty chunk here.
    /// </summary>
    protected void FromXml(XElement element)
    {
      items.Clear();
      chunks.Clear();
      foreach (var item in element.Elements("item"))
        items.Add(GH_Item.Parse((string)item.Attribute("name"), (int?)item.Attribute("index") ?? -1,
          (GH_Types)Enum.Parse(typeof(GH_Types), (string)item.Attribute("type")), item.Value));
      foreach (var child in element.Elements("chunk"))
      {
        var chunk = new GH_Chunk((string)child.Attribute("name"), (int?)child.Attribute("index") ?? -1);
        chunk.FromXml(child);
        chunks.Add(chunk);
      }
    }
  }

  /// <summary>The root chunk of an archive.</summary>
  public class GH_LooseChunk : GH_Chunk
  {
    const string Magic = "GH_IO archive";

    public GH_LooseChunk(string name) : base(name) { }

    public byte[] Serialize_Binary()
    {
      var stream = new MemoryStream();
      using (var writer = new BinaryWriter(stream))
      {
        writer.Write(Magic);
        WriteBody(writer);
      }
      return stream.ToArray();
    }

    /// <summary>
    /// A binary archive saved by the library does not begin with this stub's marker string, so it
    /// throws InvalidDataException here instead of loading.
    /// </summary>
    public void Deserialize_Binary(byte[] data)
    {
      using (var reader = new BinaryReader(new MemoryStream(data)))
      {
        if (reader.ReadString() != Magic)
          throw new InvalidDataException("The data is not a GH_IO archive.");
        ReadBody(reader);
      }
    }

    public string Serialize_Xml() => ToXml().ToString();
    public void Deserialize_Xml(string xml) => FromXml(XElement.Parse(xml, LoadOptions.PreserveWhitespace));
  }

  public static class GH_Archive
  {
    /// <summary>Asks for a Grasshopper file; false when the answer is empty or cancelled.</summary>
    public static bool OpenFileDialog(string title, ref string path)
    {
      var dialog = new Rhino.UI.OpenFileDialog { Title = title, Filter = "Grasshopper Files|*.gh;*.ghx" };
      if (!dialog.ShowOpenDialog())
        return false;
      path = dialog.FileName;
      return true;
    }
  }
}
