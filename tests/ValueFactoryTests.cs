/*
 * Round-trips a scalar and a 2-by-3 matrix through the shared factory between engine, automation
 * and VS data forms, then checks that the static overload returns a VS data value as the same
 * object carrying the given unit system, and that mismatched inputs give null.
 */
using Mathcad.Automation;
using Mathcad.Components;
using Mcd;
using Xunit;

public class ValueFactoryTests
{
    [Fact]
    public void ConvertsMathcadValuesToVSDataAndBack()
    {
        VSValueFactory factory = VSValueFactory.Instance;

        // The scalar passes engine, then automation, then VS data, and 2.5 must appear at element
        // (0, 0).
        VSDataValue scalar = (VSDataValue)factory.AutomationToVSData(factory.EngineToAutomation(new NumVal(2.5)));
        Assert.True(scalar.IsScalar);
        Assert.Equal(2.5, scalar.Matrix.get_real(0, 0));
        Assert.Equal(2.5, ((NumVal)((Value)factory.VSDataToAutomation(scalar)).Core).Real);

        MatVal m = new MatVal(2, 3);
        m.set___nd4735e3a265e16eee03f5971(1, 2, 7.0);
        VSDataValue matrix = (VSDataValue)factory.AutomationToVSData(new MatrixValue(m));
        Assert.Equal(new[] { 2, 3 }, new[] { matrix.Rows, matrix.Cols });
        Assert.Equal(7.0, matrix.Matrix.get_real(1, 2));
        Assert.Same(matrix, VSValueFactory.VSDataToAutomation(matrix, RuntimeOptions.the_unit_system));
        Assert.Same(RuntimeOptions.the_unit_system, matrix.UnitSystem);

        // Each direction returns null, not an exception, when its input is not the expected kind.
        Assert.Null(factory.AutomationToVSData("no Mathcad value"));
        Assert.Null(factory.VSDataToAutomation(new MatrixValue(m)));
    }
}
