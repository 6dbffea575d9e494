using System;
using System.Runtime.InteropServices;
using Mathcad.Automation;
using Mathcad.Components;
using Mcd;
using VisSim;
using VSINTERFACESLib;
using Xunit;

public class ComponentTests
{
    /// <summary>
    /// Elements are listed row by row but stored column-major: element i goes to row i / cols,
    /// column i % cols, so Matrix(2, 2, 1, 2, 3, 4) gives m_rarr {1, 3, 2, 4}, and unlisted
    /// elements stay zero.
    /// </summary>
    internal static MatrixValue Matrix(int rows, int cols, params double[] elements)
    {
        MatVal m = new MatVal(rows, cols);
        for (int i = 0; i < elements.Length; i++) {
            m.set___nd4735e3a265e16eee03f5971(i / cols, i % cols, elements[i]);
        }
        return new MatrixValue(m);
    }

    static McxComponent Component(uint nInputs, uint nOutputs, Func<IVSDataType[], IVSDataType[]> diagram, out Executive executive)
    {
        McxComponent component = new McxComponent();
        executive = new Executive(component, nInputs, nOutputs, diagram);
        component.Initialize(executive);
        return component;
    }

    static object[] Eval(McxComponent component, params object[] inputs)
    {
        return component.Eval(inputs, RuntimeOptions.the_unit_system);
    }

    /// <summary>
    /// Output 1 is the 1x1 block at row 0, column 1 of [5 6]; it comes back as a value whose core
    /// is the NumVal 6.
    /// </summary>
    [Fact]
    public void EvalRunsTheDiagramOnTheInputs()
    {
        Executive executive;
        McxComponent component = Component(2, 2, inputs => new[] {
            inputs[0].Clone(), inputs[1].GetSubmatrix(0, 1, new VSDATABOUNDS { Rows = 1, Cols = 1 }) }, out executive);
        component.Origin = 3;
        component.CWD = "/work";
        Assert.Equal(3, executive.Origin);
        Assert.Equal("/work", component.CWD);

        object[] outputs = Eval(component, Matrix(2, 2, 1, 2, 3, 4), Matrix(1, 2, 5, 6));

        VSDataValue first = Assert.IsType<VSDataValue>(outputs[0]);
        Assert.Equal(new double[] { 1, 3, 2, 4 }, first.Matrix.m_rarr);
        Assert.Same(RuntimeOptions.the_unit_system, first.UnitSystem);
        Assert.Equal(6.0, ((NumVal)((Value)outputs[1]).Core).Real);
    }

    [Fact]
    public void EvalFitsTheInputsToThePorts()
    {
        Executive executive;
        McxComponent split = Component(2, 1, inputs => new[] { inputs[1] }, out executive);
        Assert.Equal(6.0, ((NumVal)((Value)Eval(split, Matrix(1, 2, 5, 6))[0]).Core).Real);
        Assert.Equal("Wrong number of Arguments", Assert.Throws<Exception>(() => Eval(split, Matrix(1, 3, 5, 6, 7))).Message);

        int seen = 0;
        McxComponent grown = Component(1, 1, inputs => { seen = inputs.Length; return new[] { inputs[2] }; }, out executive);
        Assert.Equal(7.0, ((NumVal)((Value)Eval(grown, Matrix(1, 1, 5), Matrix(1, 1, 6), Matrix(1, 1, 7))[0]).Core).Real);
        Assert.Equal(3, seen);
        uint nInputs = 0, nOutputs = 0;
        executive.GetNumPorts(ref nInputs, ref nOutputs);
        Assert.Equal(1u, nInputs);
    }

    [Fact]
    public void EvalThrowsWhatTheDiagramReports()
    {
        Executive executive;
        McxComponent failing = Component(1, 1, inputs => { throw new InvalidOperationException("diagram failed"); }, out executive);
        Assert.Equal("diagram failed", Assert.Throws<Mpl.Run.AppException>(() => Eval(failing, Matrix(1, 1, 5))).Message);
        Assert.Equal(1, executive.ErrorFlag);

        McxComponent silent = Component(1, 1, inputs => new IVSDataType[0], out executive);
        Assert.Throws<Exception>(() => Eval(silent, Matrix(1, 1, 5)));
    }

    [Fact]
    public void QueuesHoldOneValueAtATime()
    {
        IVSDataType value = (IVSDataType)VSValueFactory.Instance.AutomationToVSData(Matrix(1, 1, 5));
        McxInput input = new McxInput { Data = value };
        input.IsReady();
        Assert.Same(value, input.Recv());
        Assert.False(input.IsValid);
        Assert.Same(HRESULT.S_FALSE, Assert.Throws<COMException>(() => input.IsReady()));

        McxOutput output = new McxOutput();
        output.IsReady();
        output.Send(value);
        Assert.Same(HRESULT.S_FALSE, Assert.Throws<COMException>(() => output.IsReady()));
    }
}
