// Stand-in for Mathcad's value objects (Mathcad.Automation, Mathcad.IMatrixValue) and the
// Mathcad runtime's error (Mpl.Run.AppException): only the members that this project's
// files call, over the engine stand-in (Mcd).
using System;
using System.Linq;
using Mcd;

namespace Mathcad
{
    public interface IMatrixValue
    {
        int Cols { get; }
        object GetElement(int row, int col);
        void SetElement(int row, int col, object value);
    }
}

namespace Mathcad.Automation
{
    /// <summary>A Mathcad value: its engine core (a MatVal, NumVal or string) and its type.</summary>
    public class Value
    {
        protected object core;
        readonly Mcd.Type type;

        public Value(object core, Mcd.Type type)
        {
            this.core = core;
            this.type = type;
        }

        public object Core { get { return core; } }
        public virtual Mcd.Type MplType { get { return type; } }

        internal static Mcd.Type Dimensionless() { return new Mcd.Type('V', new Mcd.Type.Product()); }
    }

    public class MatrixValue : Value, IMatrixValue
    {
        public MatrixValue() : this(null) { }
        public MatrixValue(MatVal mat) : this(mat, new Mcd.Type('M', Dimensionless())) { }
        public MatrixValue(MatVal mat, Mcd.Type type) : this(mat, type, null) { }

        public MatrixValue(MatVal mat, Mcd.Type type, UnitSystem unitSystem) : base(mat, type)
        {
            UnitSystem = unitSystem;
        }

        public MatVal Matrix { get { return core as MatVal; } }
        public int Rows { get { return Matrix.Rows; } }
        public int Cols { get { return Matrix.Cols; } }
        public UnitSystem UnitSystem { get; set; }

        public bool IsComplex
        {
            get { return Matrix.m_iarr != null; }
            set { Matrix.m_iarr = value ? Matrix.m_iarr ?? new double[Rows * Cols] : null; }
        }

        /// <summary>The units in MplType.</summary>
        public Mcd.Type.Product Product
        {
            get {
                Mcd.Type t = MplType;
                while (t.Root == 'M') {
                    t = t[1];
                }
                return t.Root == 'V' ? t[1] as Mcd.Type.Product : null;
            }
        }

        public virtual bool IsDimensionless
        {
            get { return Product == null || Product.Powers.Values.All(p => p == 0); }
        }

        /// <summary>An element as a Mathcad value: a MatrixValue for a nested matrix.</summary>
        public object GetElement(int row, int col)
        {
            object element = Matrix.mcd_get_2(row, col);
            if (element is MatVal) {
                return new MatrixValue((MatVal)element);
            }
            Mcd.Type t = MplType;
            return new Value(element, t.Root == 'M' ? t[1] : t);
        }

        public void SetElement(int row, int col, object value)
        {
            Matrix.set___nd4735e3a265e16eee03f5971(row, col, ((Value)value).Core);
        }
    }

    public abstract class ValueFactory
    {
        public abstract object AutomationToVSData(object obj);
        public abstract object VSDataToAutomation(object val);

        public object EngineToAutomation(object core)
        {
            if (core is MatVal) {
                return new MatrixValue((MatVal)core);
            }
            return new Value(core, Value.Dimensionless());
        }

        public object AutomationToEngine(object value)
        {
            Value v = value as Value;
            return v == null ? null : v.Core;
        }
    }
}

namespace Mpl.Run
{
    public class AppException : Exception
    {
        public AppException(string message) : base(message) { }
    }
}
