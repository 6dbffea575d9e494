namespace Mathcad.Components
{
    // ValueFactory maps Mathcad.Automation types to their VS-Mathcad equivalents.
    public class VSValueFactory : Mathcad.Automation.ValueFactory
    {
        /// <summary>
        /// Every access creates a new instance; callers never share one.
        /// </summary>
        public static VSValueFactory Instance { get { return new VSValueFactory(); } }

        internal static VSDataValue AutomationToVSData(object obj, Mcd.UnitSystem unitSystem)
        {
            Mathcad.Automation.Value value_automation = obj as Mathcad.Automation.Value;
            // Anything that is not an automation Value yields null rather than throwing.
            if (value_automation == null)
                return null;
            // A non-matrix core is wrapped as a 1x1 matrix holding it at (0,0), so VSDataValue
            // always holds a MatVal.
            Mcd.MatVal mat_core = value_automation.Core as Mcd.MatVal;
            if (mat_core == null)
            {
                // Convert scalar to matrix.
                mat_core = new Mcd.MatVal(1, 1);
                mat_core.set___nd4735e3a265e16eee03f5971(0, 0, value_automation.Core);
            }
            return new VSDataValue(mat_core, value_automation.MplType, unitSystem);
        }

        internal static object VSDataToAutomation(object val, Mcd.UnitSystem unitSystem)
        {
            VSDataValue val_vsdata = val as VSDataValue;
            if (val_vsdata == null)
                return null;
            // A null unitSystem leaves the value's current unit system unchanged.
            if (unitSystem != null)
                val_vsdata.UnitSystem = unitSystem; // Set target unit.
            // Unwrapping scalars reverses the 1x1 wrapping done in AutomationToVSData.
            if (val_vsdata.IsScalar)
            {
                // Scalars are returned as core MathCAD type.
                return ((IMatrixValue)val_vsdata).GetElement(0, 0);
            }
            return val_vsdata;
        }

        // Overrides of the base class public methods.
        // Make sure pass Value objects only to this class!

        public override object AutomationToVSData(object obj)
        {
            return VSValueFactory.AutomationToVSData(obj, null);
        }

        public override object VSDataToAutomation(object val)
        {
            return VSValueFactory.VSDataToAutomation(val, null);
        }
    }
}
