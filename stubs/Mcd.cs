// Stand-in for the Mathcad engine (Mcd): matrices of numbers, strings and nested matrices,
// numbers, types with units, units and unit systems, and the worksheet's runtime options.
// Only the members that this project's files call, doing the work their callers expect.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Mcd
{
    /// <summary>A number, with its imaginary part.</summary>
    public class NumVal
    {
        public readonly double Real;
        public readonly double Imag;

        public NumVal(double real) : this(real, 0) { }

        public NumVal(double real, double imag)
        {
            Real = real;
            Imag = imag;
        }
    }

    /// <summary>
    /// A column-major matrix. A string or nested matrix element stands in a table of pointers,
    /// its slot in m_rarr holding a marker NaN.
    /// </summary>
    public class MatVal
    {
        static readonly double PtrNan = BitConverter.Int64BitsToDouble(0x7FF84D4344505452);

        public double[] m_rarr;
        public double[] m_iarr;
        readonly object[] ptrs;
        readonly int rows, cols;

        public MatVal(int rows, int cols) : this(rows, cols, false) { }

        public MatVal(uint rows, uint cols) : this((int)rows, (int)cols, false) { }

        public MatVal(int rows, int cols, bool imag)
        {
            this.rows = rows;
            this.cols = cols;
            m_rarr = new double[rows * cols];
            m_iarr = imag ? new double[rows * cols] : null;
            ptrs = new object[rows * cols];
        }

        /// <summary>A packed, mutable copy.</summary>
        public MatVal(MatVal m) : this(m.rows, m.cols, m.m_iarr != null)
        {
            setmatrix(0, 0, m);
        }

        public int Rows { get { return rows; } }
        public int Cols { get { return cols; } }

        /// <summary>This stand-in always keeps its numbers in one array.</summary>
        public bool Packed { get { return true; } }
        public bool Immutable { get; set; }

        /// <summary>The addresses of the string and matrix elements.</summary>
        public int[] m_parr
        {
            get {
                List<int> addrs = new List<int>();
                for (int a = 0; a < ptrs.Length; a++) {
                    if (ptrs[a] != null) {
                        addrs.Add(a);
                    }
                }
                return addrs.ToArray();
            }
        }

        public bool HasPtrs { get { return m_parr.Length > 0; } }
        public int RowOf(int addr) { return addr % rows; }
        public int ColOf(int addr) { return addr / rows; }

        public static bool IsPtrNan(ref double d)
        {
            return BitConverter.DoubleToInt64Bits(d) == BitConverter.DoubleToInt64Bits(PtrNan);
        }

        int Addr(int i, int j)
        {
            if (i < 0 || j < 0 || i >= rows || j >= cols) {
                throw new IndexOutOfRangeException();
            }
            return j * rows + i;
        }

        public double get_real(int i, int j) { return m_rarr[Addr(i, j)]; }
        public double get_imag(int i, int j) { return m_iarr == null ? 0 : m_iarr[Addr(i, j)]; }

        /// <summary>The element: a NumVal for a number, else the string or MatVal.</summary>
        public object mcd_get_2(int i, int j)
        {
            return ptrs[Addr(i, j)] ?? new NumVal(get_real(i, j), get_imag(i, j));
        }

        public object get___nd4735e3a265e16eee03f5971(int i, int j)
        {
            return mcd_get_2(i, j);
        }

        /// <summary>Sets an element in place: a double, NumVal, string or MatVal.</summary>
        public void set___nd4735e3a265e16eee03f5971(int i, int j, object value)
        {
            int a = Addr(i, j);
            NumVal n = value is double ? new NumVal((double)value) : value as NumVal;
            ptrs[a] = n == null ? value : null;
            m_rarr[a] = n == null ? PtrNan : n.Real;
            if (n != null && (n.Imag != 0 || m_iarr != null)) {
                set___nce238ef827ed91c0823e6167(i, j, n.Imag);
            }
        }

        /// <summary>Sets an imaginary part in place.</summary>
        public void set___nce238ef827ed91c0823e6167(int i, int j, double imag)
        {
            int a = Addr(i, j);
            if (m_iarr == null) {
                m_iarr = new double[m_rarr.Length];
            }
            m_iarr[a] = imag;
        }

        /// <summary>Returns the matrix with the element set, grown with zeros past its end.</summary>
        public MatVal mcd_set_2(int i, int j, object value)
        {
            MatVal m = this;
            if (i >= rows || j >= cols) {
                m = new MatVal(Math.Max(i + 1, rows), Math.Max(j + 1, cols), m_iarr != null);
                m.setmatrix(0, 0, this);
            }
            m.set___nd4735e3a265e16eee03f5971(i, j, value);
            return m;
        }

        /// <summary>The rows r0 to r1 and columns c0 to c1, ends exclusive.</summary>
        public MatVal SubMatrix(uint r0, uint r1, uint c0, uint c1)
        {
            MatVal m = new MatVal((int)(r1 - r0), (int)(c1 - c0), m_iarr != null);
            m.CopyBlock(0, 0, this, (int)r0, (int)c0, m.rows, m.cols);
            return m;
        }

        /// <summary>Copies a matrix in with its top-left element at r, c.</summary>
        public void setmatrix(int r, int c, MatVal m)
        {
            CopyBlock(r, c, m, 0, 0, m.rows, m.cols);
        }

        /// <summary>Copies n rows by k columns of another matrix, from fr, fc, in at r, c.</summary>
        void CopyBlock(int r, int c, MatVal from, int fr, int fc, int n, int k)
        {
            for (int j = 0; j < k; j++) {
                for (int i = 0; i < n; i++) {
                    int a = Addr(r + i, c + j), b = from.Addr(fr + i, fc + j);
                    m_rarr[a] = from.m_rarr[b];
                    ptrs[a] = from.ptrs[b];
                    if (m_iarr != null || from.m_iarr != null) {
                        set___nce238ef827ed91c0823e6167(r + i, c + j, from.get_imag(fr + i, fc + j));
                    }
                }
            }
        }
    }

    /// <summary>
    /// A type: Root 'M' is a matrix of this[1], 'V' a value with the units this[1].
    /// </summary>
    public class Type
    {
        readonly Type[] items = new Type[2];

        public Type(char root, Type item)
        {
            Root = root;
            items[1] = item;
        }

        public char Root { get; private set; }

        public Type this[int index]
        {
            get { return items[index]; }
            set { items[index] = value; }
        }

        /// <summary>Units: the powers of base dimensions, 60000 meaning power 1.</summary>
        public class Product : Type
        {
            public readonly Dictionary<string, int> Powers = new Dictionary<string, int>();

            public Product() : base('P', null) { }
        }
    }

    public class Unit
    {
        internal readonly string Dimension;
        internal readonly int Power;

        /// <param name="type">Names the unit's base dimension and its power, such as "V{Mass 60000}".</param>
        public Unit(string name, string symbol, string description, double factor, string type)
        {
            Match m = Regex.Match(type, @"\{(\w+)\s+(-?\d+)\}");
            Dimension = m.Groups[1].Value;
            Power = int.Parse(m.Groups[2].Value);
        }
    }

    public class UnitSystem
    {
        readonly Unit[] baseUnits;

        public UnitSystem(string name, int code, string description, Unit[] baseUnits, Unit[] derived)
        {
            Code = code;
            this.baseUnits = baseUnits;
        }

        public int Code { get; private set; }
        public int Rank { get { return baseUnits.Length; } }

        /// <summary>The powers of the base units in the units given, 60000 meaning power 1.</summary>
        public int[] GetCoordinates(Type.Product units)
        {
            return Array.ConvertAll(baseUnits, u => {
                int p;
                units.Powers.TryGetValue(u.Dimension, out p);
                return (int)((long)p * 60000 / u.Power);
            });
        }

        /// <summary>The units of the powers of the base units given.</summary>
        public Type.Product GetDimensions(int[] coordinates)
        {
            Type.Product units = new Type.Product();
            for (int i = 0; i < Rank; i++) {
                int p;
                units.Powers.TryGetValue(baseUnits[i].Dimension, out p);
                units.Powers[baseUnits[i].Dimension] = p + (int)((long)coordinates[i] * baseUnits[i].Power / 60000);
            }
            return units;
        }

        public double[] ChangeBasis(int[] coordinates)
        {
            return Array.ConvertAll(coordinates, c => c / 60000.0);
        }

        public int[] ChangeBasis(double[] powers)
        {
            return Array.ConvertAll(powers, p => (int)Math.Round(p * 60000));
        }
    }

    public static class RuntimeOptions
    {
        /// <summary>The worksheet's unit system: SI.</summary>
        public static UnitSystem the_unit_system = new UnitSystem("SI", 4, "",
            Array.ConvertAll(new[] { "Mass", "Length", "Time", "Current", "Temperature", "Luminosity", "Substance", "Money" },
                d => new Unit(d, "", "", 1, "V{" + d + " 60000}")),
            new Unit[0]);
    }
}
