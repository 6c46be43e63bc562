/*
 * Checks MetaData: parsing INI text into ordered sections, typed reads and serializing back to
 * INI. It also checks setting items of several types, and how missing sections, missing keys and
 * null values behave under the throwing Get and the non-throwing TryGet methods, at both the
 * metadata and the section level.
 */
using System;
using Common.SimpleImageProcessing;
using Xunit;

public class MetaDataTests
{
    [Fact]
    public void IniTextRoundTrips()
    {
        Culture.Initialize();
        // The comment line is dropped and keys before any section go to "__globalsecion". Spaces
        // around '=' are trimmed, and "[0, 255]" after '=' stays a value, not a section header.
        var metadata = MetaData.CreateFromStringINI("; comment\nGlobal=1\n[Image]\nWidth=20\nScale = 0.5\n[Flags]\nDone=true\nName=sample\nRange=[0, 255]\n");
        // Sections keep the order in which they appear in the text.
        Assert.Equal(new[] { "__globalsecion", "Image", "Flags" }, metadata.Sections.Keys);
        Assert.Equal(1, metadata.GetItemInt("__globalsecion", "Global"));
        Assert.Equal(20, metadata.GetItemInt("Image", "Width"));
        Assert.Equal(0.5, metadata.GetItemDouble("Image", "Scale"));
        Assert.True(metadata.GetItemBool("Flags", "Done"));
        Assert.Equal("sample", metadata.GetItemString("Flags", "Name"));
        Assert.Equal("sample", metadata.GetItem("Flags", "Name"));
        Assert.Equal("[0, 255]", metadata.GetItemString("Flags", "Range"));

        string nl = Environment.NewLine;
        string ini = metadata.SerializeToINI();
        // Each section is written as its header, one key=value line per item and a blank line,
        // using the platform newline.
        Assert.Equal("[__globalsecion]" + nl + "Global=1" + nl + nl + "[Image]" + nl + "Width=20" + nl + "Scale=0.5" + nl + nl
            + "[Flags]" + nl + "Done=true" + nl + "Name=sample" + nl + "Range=[0, 255]" + nl + nl, ini);
        // Parsing its own output and writing it again gives the same text.
        Assert.Equal(ini, MetaData.CreateFromStringINI(ini).SerializeToINI());
        Assert.Empty(MetaData.CreateFromStringINI("").Sections);
    }

    [Fact]
    public void ItemsAreSetAndReadInEachType()
    {
        var metadata = new MetaData();
        metadata.SetItem("A", "double", 2.5);
        metadata.SetItem("A", "int", 7);
        metadata.SetItem("A", "bool", true);
        metadata.SetItem("A", "string", "text");
        // SetItemIfExists replaces only keys already present, so the missing key is not added.
        metadata.SetItemIfExists("A", "double", 3.5);
        metadata.SetItemIfExists("A", "missing", 1);
        Assert.False(metadata.ContainsItem("A", "missing"));

        Assert.Equal(3.5, metadata.GetItemDouble("A", "double"));
        Assert.Equal(7, metadata.GetItemInt("A", "int"));
        Assert.True(metadata.GetItemBool("A", "bool"));
        Assert.Equal("text", metadata.GetItemString("A", "string"));
        // GetItem returns the stored object, here the int 7.
        Assert.Equal(7, metadata.GetItem("A", "int"));

        // The typed TryGets convert: the int 7 reads as double 7 and as the string "7", while the
        // text value fails as int, double or bool.
        Assert.True(metadata.TryGetItemDouble("A", "int", out double d));
        Assert.Equal(7, d);
        Assert.True(metadata.TryGetItemInt("A", "int", out int i));
        Assert.Equal(7, i);
        Assert.True(metadata.TryGetItemBool("A", "bool", out bool b));
        Assert.True(b);
        Assert.True(metadata.TryGetItemString("A", "int", out string s));
        Assert.Equal("7", s);
        Assert.True(metadata.TryGetItem("A", "string", out object o));
        Assert.Equal("text", o);
        Assert.False(metadata.TryGetItemInt("A", "string", out i));
        Assert.False(metadata.TryGetItemDouble("A", "string", out d));
        Assert.False(metadata.TryGetItemBool("A", "string", out b));
    }

    [Fact]
    public void MissingItemsThrowOnGetAndFailOnTryGet()
    {
        var metadata = new MetaData();
        metadata.SetItem("A", "x", 1);
        // Missing keys or sections throw exactly Exception, the type Assert.Throws requires.
        Assert.Throws<Exception>(() => metadata.GetItemDouble("A", "missing"));
        Assert.Throws<Exception>(() => metadata.GetItemInt("B", "x"));
        Assert.Throws<Exception>(() => metadata.GetItemString("A", "missing"));
        Assert.Throws<Exception>(() => metadata.GetItemBool("A", "missing"));
        Assert.Throws<Exception>(() => metadata.GetItem("A", "missing"));

        Assert.False(metadata.TryGetItemDouble("A", "missing", out double d));
        Assert.False(metadata.TryGetItemInt("B", "x", out int i));
        Assert.False(metadata.TryGetItemString("A", "missing", out string s));
        Assert.False(metadata.TryGetItemBool("A", "missing", out bool b));
        Assert.False(metadata.TryGetItem("A", "missing", out object o));
        // On failure the out values are 0, an empty string and null.
        Assert.Equal(0, d);
        Assert.Equal(0, i);
        Assert.Equal("", s);
        Assert.Null(o);

        // Sections can be used directly with the same TryGet methods.
        var section = metadata.Sections["A"];
        // A key holding null exists but still fails TryGetItemString.
        section.SetItem("none", null);
        Assert.False(section.TryGetItemDouble("missing", out d));
        Assert.False(section.TryGetItemInt("missing", out i));
        Assert.False(section.TryGetItemBool("missing", out b));
        Assert.False(section.TryGetItemString("missing", out s));
        Assert.False(section.TryGetItemString("none", out s));
    }
}
