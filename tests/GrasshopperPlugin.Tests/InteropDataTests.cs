/*
 * Tests for the interop layer that converts between plain values and native Grasshopper data, run
 * through WithInterop. Trees are dictionaries from path strings such as "{1;2}" to value arrays.
 * They are downgraded to native trees and upgraded back, and values and data-file bytes go through
 * the same round trips. Most checks compare the result with the input.
 */
using System;
using System.Collections.Generic;
using GH_IO.Serialization;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino.DocObjects;
using Rhino.Geometry;
using Xunit;

namespace GrasshopperPlugin.Tests
{
  public class InteropDataTests : HostTest
  {
    /// <summary>
    /// A fresh dictionary is built on every call, so comparisons check equal content, not the same
    /// object. The second key is a two-level path.
    /// </summary>
    static Dictionary<string, object[]> Sample() => new Dictionary<string, object[]>
    {
      { "{0}", new object[] { 1.5, 2, "text", true } },
      { "{1;2}", new object[] { false, -3 } },
    };

    [Fact]
    public void TreesRoundTripThroughNativeTrees()
    {
      WithInterop(interop =>
      {
        // Each key becomes one native path, so two keys give PathCount 2.
        var tree = interop.DowngradeTree(Sample());
        Assert.Equal(2, tree.PathCount);
        Assert.Equal(Sample(), interop.UpgradeTree(tree));
      });
    }

    [Fact]
    public void TreeConversionSkipsBadKeysAndKeepsNullAndEmpty()
    {
      WithInterop(interop =>
      {
        // The key "0" has no braces and "{a}" is not numeric, so both are dropped. "{3}" with a
        // null array is kept as an empty branch.
        var tree = interop.DowngradeTree(new Dictionary<string, object[]> { { "0", new object[] { 1 } }, { "{a}", new object[] { 2 } }, { "{3}", null } });
        Assert.Equal(new[] { "{3}" }, interop.UpgradeTree(tree).Keys);
        Assert.Null(interop.DowngradeTree(null));
        Assert.Null(interop.UpgradeTree(null));
        Assert.Empty(interop.UpgradeTree(interop.DowngradeTree(new Dictionary<string, object[]>())));
      });
    }

    [Fact]
    public void DatesTimesTransformsAndAnchorsComeBackAsTheyWentIn()
    {
      WithInterop(interop =>
      {
        // 29 February tests a leap day, and the span carries 250 milliseconds so sub-second
        // precision is checked too.
        var date = new DateTime(2024, 2, 29);
        var time = new TimeSpan(0, 13, 45, 10, 250);
        var xform = new Transform { M00 = 1, M03 = 5, M12 = -2, M33 = 1 };
        var anchor = new EarthAnchorPoint { EarthBasepointLatitude = 47.5, EarthBasepointLongitude = 8.25 };
        // The anchor converts to a longitude/latitude goo, and the reverse conversion must give
        // back both coordinates.
        var lonlat = (GH_LonLatCoordinate)interop.ValueToGoo(anchor);
        Assert.Equal(8.25, lonlat.Longitude);
        var back = (EarthAnchorPoint)interop.GooToValue(lonlat);
        Assert.Equal((47.5, 8.25), (back.EarthBasepointLatitude, back.EarthBasepointLongitude));

        // The date, time and transform go through a whole tree round trip and must keep both their
        // types and values.
        var values = interop.UpgradeTree(interop.DowngradeTree(new Dictionary<string, object[]> { { "{0}", new object[] { date, time, xform } } }))["{0}"];
        Assert.Equal(new object[] { date, time, xform }, values);
        Assert.Equal(time, interop.GooToValue(interop.ValueToGoo(time)));
      });
    }

    [Fact]
    public void DataFilesGiveBackNamesAndTrees()
    {
      WithInterop(interop =>
      {
        // A null name produces the "nameless" warning, yet the write still succeeds. Reading back
        // gives that slot the name "?" with an empty tree, so the count of three stays the same.
        Assert.True(interop.WriteDataFile(Guid.NewGuid(), new[] { "first", null, "empty" }, new[] { Sample(), Sample(), new Dictionary<string, object[]>() }, out var bytes, out var failure));
        Assert.Contains("Nameless trees will not be included.", failure);
        Assert.True(interop.ReadDataFile(bytes, out var names, out var trees, out failure));
        Assert.Equal(new[] { "first", "?", "empty" }, names);
        Assert.Equal(Sample(), trees[0]);
        Assert.Empty(trees[1]);
        Assert.Empty(trees[2]);
      });
    }

    [Fact]
    public void DataFilesRefuseMismatchedCountsAndEmptyArchives()
    {
      WithInterop(interop =>
      {
        // One name with zero trees is refused before any bytes are written.
        Assert.False(interop.WriteDataFile(Guid.Empty, new[] { "a" }, new Dictionary<string, object[]>[0], out var bytes, out var failure));
        Assert.Equal("An equal number of names and trees needs to be provided.", failure);
        // A chunk with the expected name but no content counts as corrupt. The message ends with a
        // newline and no trees come back.
        Assert.False(interop.ReadDataFile(new GH_LooseChunk("Grasshopper Data").Serialize_Binary(), out _, out var trees, out failure));
        Assert.Equal("Source data file is corrupt." + Environment.NewLine, failure);
        Assert.Null(trees);
      });
    }

    [Fact]
    public void VersionAndTypeQueriesAnswerFromTheLibrary()
    {
      WithInterop(interop =>
      {
        // The version must match the assembly that holds GH_Document, and the build date must
        // parse as a date.
        Assert.Equal(typeof(GH_Document).Assembly.GetName().Version.ToString(), interop.GetVersion());
        Assert.True(DateTime.TryParse(interop.GetBuildDate(), out _));
        Assert.Equal(new[] { typeof(IGH_DocumentObject), typeof(IGH_Component), typeof(IGH_Param) },
          new[] { interop.GetIGH_DocumentObjectType(), interop.GetIGH_ComponentType(), interop.GetIGH_ParameterType() });
      });
    }
  }
}
