/*
 * Checks VSDataValue, the VisSim data that VSValueFactory makes from Mathcad matrices: data type,
 * dimensions, resizing, element kinds, submatrices, cloning, locks and unit powers. Elements are
 * listed row by row, but m_rarr is read in column-major order.
 */
using System;
using System.Runtime.InteropServices;
using Mathcad.Components;
using Mcd;
using VSINTERFACESLib;
using Xunit;

public class DataValueTests
{
    /// <summary>
    /// Assumes the factory turns a matrix into a VSDataValue; Data(1, 1) with no elements holds a
    /// single zero.
    /// </summary>
    internal static VSDataValue Data(int rows, int cols, params double[] elements)
    {
        return (VSDataValue)VSValueFactory.Instance.AutomationToVSData(ComponentTests.Matrix(rows, cols, elements));
    }

    static VSDATABOUNDS Bounds(uint rows, uint cols)
    {
        return new VSDATABOUNDS { Rows = rows, Cols = cols };
    }

    /// <summary>
    /// A string element gives VT_STRING and an imaginary part gives VT_MATRIX_COMPLEX; a 1x1 value
    /// counts one dimension and a 2x2 value two.
    /// </summary>
    [Fact]
    public void DataTypeAndDimensionsFollowTheContents()
    {
        IVSDataType scalar = Data(1, 1, 5), text = Data(1, 1), complex = Data(2, 2);
        text.SetStringValue(0, 0, "abc");
        complex.IsComplex = true;
        Assert.Equal(VSDATATYPE.VT_MATRIX_REAL, scalar.DataType);
        Assert.Equal(VSDATATYPE.VT_STRING, text.DataType);
        Assert.Equal(VSDATATYPE.VT_MATRIX_COMPLEX, complex.DataType);
        Assert.Equal(1u, scalar.Dimensions);
        Assert.Equal(2u, complex.Dimensions);
    }

    /// <summary>
    /// [1 2 3; 4 5 6] cut to 1x2 keeps the top-left {1, 2}; grown back to 2x3 it holds 1 and 2 in
    /// row 0 and zeros elsewhere, {1, 0, 2, 0, 0, 0}, so the cut elements are lost.
    /// </summary>
    [Fact]
    public void BoundsShrinkToTheTopLeftAndGrowWithZeros()
    {
        VSDataValue value = Data(2, 3, 1, 2, 3, 4, 5, 6);
        ((IVSDataType)value).Bounds = Bounds(1, 2);
        Assert.Equal(new double[] { 1, 2 }, value.Matrix.m_rarr);
        ((IVSDataType)value).Bounds = Bounds(2, 3);
        Assert.Equal(new double[] { 1, 0, 2, 0, 0, 0 }, value.Matrix.m_rarr);
        Assert.Equal(3u, ((IVSDataType)value).Bounds.Cols);
    }

    /// <summary>
    /// A string element is an object but not a matrix, a nested matrix is not a string, and a
    /// number is not an object; GetElement wraps the number 4 at (1, 1) in a 1x1 value.
    /// </summary>
    [Fact]
    public void ElementsHoldNumbersStringsAndMatrices()
    {
        IVSDataType value = Data(2, 2, 1, 2, 3, 4);
        value.SetStringValue(0, 1, "abc");
        value.SetElement(1, 0, Data(1, 2, 7, 8));
        Assert.Equal("abc", value.GetStringValue(0, 1));
        Assert.True(value.IsString(0, 1) && value.IsObject(0, 1) && !value.IsMatrix(0, 1));
        Assert.True(value.IsMatrix(1, 0) && !value.IsString(1, 0));
        Assert.False(value.IsObject(1, 1));
        Assert.Equal(new double[] { 7, 8 }, ((VSDataValue)value.GetElement(1, 0)).Matrix.m_rarr);
        Assert.Equal(4.0, ((VSDataValue)value.GetElement(1, 1)).Matrix.get_real(0, 0));
    }

    /// <summary>
    /// From [1 2 3; 4 5 6; 7 8 9] the 2x2 block at (1, 1) is [5 6; 8 9]; [10 11; 12 13] set at (2,
    /// 1) writes only 10 and 11 into row 2, its second row falling past the bottom of the 3x3
    /// matrix.
    /// </summary>
    [Fact]
    public void SubmatricesAreCutAndSetWithinTheMatrix()
    {
        IVSDataType value = Data(3, 3, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        VSDataValue corner = (VSDataValue)value.GetSubmatrix(1, 1, Bounds(2, 2));
        Assert.Equal(new double[] { 5, 8, 6, 9 }, corner.Matrix.m_rarr);
        value.SetSubmatrix(2, 1, Data(2, 2, 10, 11, 12, 13));
        Assert.Equal(new double[] { 1, 4, 7, 2, 5, 10, 3, 6, 11 }, ((VSDataValue)value).Matrix.m_rarr);
        value.SetSubmatrix(0, 0, Data(1, 1, 20));
        Assert.Equal(20.0, ((VSDataValue)value).Matrix.get_real(0, 0));
    }

    /// <summary>
    /// The clone keeps {1, 2} after the source changes; InitNew makes a 2x3 matrix whose imaginary
    /// part is all zeros when asked for and absent otherwise.
    /// </summary>
    [Fact]
    public void CloneAndInitNewMakeNewMatrices()
    {
        IVSDataType value = Data(1, 2, 1, 2);
        VSDataValue clone = (VSDataValue)value.Clone();
        value.SetStringValue(0, 0, "changed");
        Assert.Equal(new double[] { 1, 2 }, clone.Matrix.m_rarr);

        value.InitNew(2, 3, true);
        Assert.True(value.IsComplex);
        Assert.Equal(new double[6], ((VSDataValue)value).Matrix.m_iarr);
        value.InitNew(2, 3, false);
        Assert.False(value.IsComplex);
        Assert.Equal(VSDATATYPE.VT_MATRIX_REAL, value.DataType);
    }

    /// <summary>
    /// A read lock keeps an immutable matrix in place, and locking again before Unlock throws
    /// S_FALSE; a write lock swaps in a mutable copy, so writes leave the original alone. LockI
    /// throws until the value is complex.
    /// </summary>
    [Fact]
    public void LockPinsTheDataOnceAndCopiesAnImmutableMatrix()
    {
        VSDataValue value = Data(1, 2, 1, 2);
        MatVal original = value.Matrix;
        original.Immutable = true;
        value.Lock(false);
        Assert.Same(original, value.Matrix);
        Assert.Same(HRESULT.S_FALSE, Assert.Throws<COMException>(() => value.Lock(false)));
        value.Unlock();

        value.Lock(true);
        Assert.NotSame(original, value.Matrix);
        Assert.False(value.Matrix.Immutable);
        value.Matrix.m_rarr[0] = 9;
        Assert.Equal(1.0, original.get_real(0, 0));
        value.Unlock();

        Assert.Same(HRESULT.S_FALSE, Assert.Throws<COMException>(() => value.LockI(false)));
        value.IsComplex = true;
        value.LockI(false);
        value.UnlockI();
    }

    /// <summary>
    /// Indexes follow the SI list in RuntimeOptions, 1 being Length and 2 Time; a new value built
    /// from the same matrix and MplType reads back 1 and -2, with Mass 0, so the powers live in the
    /// type.
    /// </summary>
    [Fact]
    public void UnitPowersShowInTheTypeAndReadBack()
    {
        VSDataValue value = Data(1, 1, 5);
        Assert.True(value.IsDimensionless);
        value.SetUnitValue(1, 1);
        value.SetUnitValue(2, -2);
        Assert.False(value.IsDimensionless);

        VSDataValue typed = new VSDataValue(value.Matrix, value.MplType);
        double length = 0, time = 0, mass = 0;
        typed.GetUnitValue(1, ref length);
        typed.GetUnitValue(2, ref time);
        typed.GetUnitValue(0, ref mass);
        Assert.Equal(new double[] { 0, 1, -2 }, new[] { mass, length, time });
        Assert.False(typed.IsDimensionless);
    }

    /// <summary>
    /// SI has code 4 and eight base units, Mass at 0 through Money at 7, so index 4 is Temperature;
    /// setting code 4 again passes, code 2 throws, and indexes outside 0 to 7 throw
    /// ArgumentException.
    /// </summary>
    [Fact]
    public void UnitSystemIsSIWithNamedBaseUnits()
    {
        IVSUnitData value = Data(1, 1, 5);
        int code = 0, count = 0;
        string name = null;
        value.GetUnitSystem(ref code);
        value.GetNumBaseUnits(ref count);
        value.GetUnitName(4, ref name);
        Assert.Equal(new[] { 4, 8 }, new[] { code, count });
        Assert.Equal("Temperature", name);
        value.SetUnitSystem(4);
        Assert.Throws<InvalidOperationException>(() => value.SetUnitSystem(2));
        double power = 0;
        Assert.Throws<ArgumentException>(() => value.GetUnitValue(8, ref power));
        Assert.Throws<ArgumentException>(() => value.SetUnitValue(-1, 1));
        value.GetUnitName(7, ref name);
        Assert.Equal("Money", name);
        Assert.Throws<ArgumentException>(() => value.GetUnitName(8, ref name));
    }
}
