/*
 * Saves VSDataValue objects to an in-memory ComStream and loads them back, in the new and old
 * formats, checking the contents that return, the header words, and that MaxSize is at least the
 * size written.
 */
using System;
using Mathcad.Components;
using Ole32;
using VSINTERFACESLib;
using Xunit;

public class PersistenceTests
{
    /// <summary>
    /// The third argument, old, picks the old format; the bytes come back as written.
    /// </summary>
    static byte[] Saved(VSDataValue value, bool old)
    {
        ComStream stream = new ComStream();
        value.Save(stream.Stream, false, old);
        return stream.Bytes;
    }

    /// <summary>
    /// Load is given the same format flag that Save used.
    /// </summary>
    static VSDataValue Loaded(byte[] bytes, bool old)
    {
        VSDataValue value = new VSDataValue();
        value.Load(new ComStream(bytes).Stream, old);
        return value;
    }

    /// <summary>
    /// Row 0 holds a nested 1x2 matrix and a string; row 1 keeps the numbers 3 and 4.
    /// </summary>
    static VSDataValue WithStringAndMatrix()
    {
        VSDataValue value = DataValueTests.Data(2, 2, 1, 2, 3, 4);
        value.SetStringValue(0, 1, "text");
        value.SetElement(0, 0, DataValueTests.Data(1, 2, 7, 8));
        return value;
    }

    /// <summary>
    /// The first 36 bytes, read as nine native-order 32-bit words, must match exactly, so any
    /// change to the header layout fails here.
    /// </summary>
    [Fact]
    public void SaveThenLoadBringsBackStringsAndNestedMatrices()
    {
        byte[] bytes = Saved(WithStringAndMatrix(), false);
        IVSDataType loaded = Loaded(bytes, false);
        Assert.Equal(new VSDATABOUNDS { Rows = 2, Cols = 2 }, loaded.Bounds);
        Assert.Equal("text", loaded.GetStringValue(0, 1));
        Assert.Equal(4.0, ((VSDataValue)loaded.GetElement(1, 1)).Matrix.get_real(0, 0));
        Assert.Equal(new double[] { 7, 8 }, ((VSDataValue)loaded.GetElement(0, 0)).Matrix.m_rarr);

        uint[] header = new uint[9];
        Buffer.BlockCopy(bytes, 0, header, 0, 36);
        Assert.Equal(new uint[] { 1, (uint)VSDATATYPE.VT_MATRIX_REAL, 8, 2, 0, 0, 1, 1, 4 }, header);
        Assert.True(WithStringAndMatrix().MaxSize >= bytes.Length);
    }

    /// <summary>
    /// A complex value has its own Clsid and round-trips {0, -3} as its imaginary part; the old
    /// format writes this one-element string in exactly 48 bytes, 12 past the 36-byte header.
    /// </summary>
    [Fact]
    public void SaveThenLoadBringsBackComplexValuesAndOldStyleStrings()
    {
        VSDataValue complex = DataValueTests.Data(1, 2, 1, 2);
        complex.IsComplex = true;
        complex.Matrix.set___nce238ef827ed91c0823e6167(0, 1, -3);
        Assert.NotEqual(DataValueTests.Data(1, 1).Clsid, complex.Clsid);
        byte[] saved = Saved(complex, false);
        Assert.True(complex.MaxSize >= saved.Length);
        VSDataValue loaded = Loaded(saved, false);
        Assert.Equal(new double[] { 1, 2 }, loaded.Matrix.m_rarr);
        Assert.Equal(new double[] { 0, -3 }, loaded.Matrix.m_iarr);

        VSDataValue text = DataValueTests.Data(1, 1);
        text.SetStringValue(0, 0, "old");
        byte[] bytes = Saved(text, true);
        Assert.Equal(36 + 8 + 1 + 3, bytes.Length);
        Assert.Equal("old", Loaded(bytes, true).GetStringValue(0, 0));
    }

    /// <summary>
    /// 300 and 70000 lie past 255 and 65535, the largest counts that one and two bytes can hold.
    /// </summary>
    [Fact]
    public void LongStringsKeepTheirLengths()
    {
        VSDataValue value = DataValueTests.Data(1, 2);
        value.SetStringValue(0, 0, new string('a', 300));
        value.SetStringValue(0, 1, new string('b', 70000));
        VSDataValue loaded = Loaded(Saved(value, false), false);
        Assert.Equal(new string('a', 300), loaded.GetStringValue(0, 0));
        Assert.Equal(new string('b', 70000), loaded.GetStringValue(0, 1));
    }
}
