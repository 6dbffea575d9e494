// Does Mathcad's part: creates a component joined to a VisSim executive (the stand-in in
// stubs/) and evaluates it with Mathcad values, then prints each output's elements; saves the
// first output on the host's memory stream (the stand-in in stubs/) and prints it loaded back.
using System;
using Mathcad.Automation;
using Mathcad.Components;
using Mcd;
using VSINTERFACESLib;

static class Program
{
    // The component's diagram: output 0 is input 0 with input 1 appended as a new row,
    // output 1 is input 0's first column.
    static IVSDataType[] Diagram(IVSDataType[] inputs)
    {
        VSDATABOUNDS bounds = inputs[0].Bounds;
        IVSDataType appended = inputs[0].Clone();
        appended.Bounds = new VSDATABOUNDS { Rows = bounds.Rows + 1, Cols = bounds.Cols };
        appended.SetSubmatrix(bounds.Rows, 0, inputs[1]);
        IVSDataType column = inputs[0].GetSubmatrix(0, 0, new VSDATABOUNDS { Rows = bounds.Rows, Cols = 1 });
        return new[] { appended, column };
    }

    static MatrixValue Matrix(int rows, int cols, params double[] elements)
    {
        MatVal m = new MatVal(rows, cols);
        for (int i = 0; i < elements.Length; i++) {
            m.set___nd4735e3a265e16eee03f5971(i / cols, i % cols, elements[i]);
        }
        return new MatrixValue(m);
    }

    static string Show(MatrixValue value)
    {
        string text = "";
        for (int i = 0; i < value.Rows; i++) {
            for (int j = 0; j < value.Cols; j++) {
                text += (j == 0 ? (i == 0 ? "" : "; ") : " ") + value.Matrix.get_real(i, j);
            }
        }
        return "[" + text + "]";
    }

    static void Main()
    {
        McxComponent component = new McxComponent();
        component.Initialize(new VisSim.Executive(component, 2, 2, Diagram));
        component.Origin = 1;
        component.CWD = Environment.CurrentDirectory;

        MatrixValue a = Matrix(2, 3, 1, 2, 3, 4, 5, 6), b = Matrix(1, 3, 7, 8, 9);
        Console.WriteLine("inputs: " + Show(a) + " and " + Show(b));
        object[] outputs = component.Eval(new object[] { a, b }, Mcd.RuntimeOptions.the_unit_system);
        for (int i = 0; i < outputs.Length; i++) {
            Console.WriteLine("output " + i + ": " + Show((MatrixValue)outputs[i]));
        }

        // The host saves the first output on its memory stream and loads it into a new value.
        Ole32.ComStream saved = new Ole32.ComStream();
        ((VSDataValue)outputs[0]).Save(saved.Stream, true);
        VSDataValue loaded = new VSDataValue();
        loaded.Load(new Ole32.ComStream(saved.Bytes).Stream);
        Console.WriteLine("output 0 saved in " + saved.Bytes.Length + " bytes, loaded: " + Show(loaded));
    }
}
