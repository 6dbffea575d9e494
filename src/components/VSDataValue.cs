using System;
using System.Runtime.InteropServices;
using VSINTERFACESLib;
using Mcd;
using Mathcad.Automation;
using System.Runtime.InteropServices.ComTypes;

namespace Mathcad.Components
{
    /// <summary>
    /// The value of a VSData object (a component input or output).
    /// </summary>
    public class VSDataValue : MatrixValue, IVSDataType, IVSUnitData, IPersistStream, IPersist, IVSPersistStream
    {
        /// <summary>
        /// Written in place of a string after a pointer NaN. Its seven bytes read back through
        /// ReadStringLength as 0xffffffff, ReadString then returns null, and Load reads a nested
        /// record.
        /// </summary>
        static readonly byte[] MatrixMarker = new byte[] {0xff, 0xff, 0xff, 0xff, 0xff, 0xff, 0xff};

        #region Constructors  =============================================
        /// <summary>
        /// Initializes a new instance of the <see cref="VSDataValue"/> class.
        /// </summary>
        public VSDataValue() {}

        /// <summary>
        /// Initializes a new instance of the <see cref="VSDataValue"/> class.
        /// </summary>
        /// <param name="mat">The matrix to wrap.</param>
		public VSDataValue(MatVal mat) : base(mat) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="VSDataValue"/> class with the given type.
        /// </summary>
        /// <param name="mat">The matrix to wrap.</param>
        /// <param name="type">The type of the value.</param>
        public VSDataValue(MatVal mat, Mcd.Type type) : base(mat, type) { }

        /// <summary>
        /// Initializes a new instance of the <see cref="VSDataValue"/> class with the given type and unit system.
        /// </summary>
        /// <param name="mat">The matrix to wrap.</param>
        /// <param name="type">The type of the value.</param>
        /// <param name="unitSystem">The unit system of the value.</param>
        public VSDataValue(MatVal mat, Mcd.Type type, Mcd.UnitSystem unitSystem) : base(mat, type, unitSystem) { }

        /// <summary>
        /// Eight base units in a fixed order. GetUnitName uses the same order for indices 0 to 7,
        /// so the two must change together.
        /// </summary>
        static readonly Mcd.UnitSystem UnitSystemSI = new UnitSystem(
            "", 4, "",
            new Mcd.Unit[] {
                new Mcd.Unit("", "", "", 1, "V{Mass        60000}"),
                new Mcd.Unit("", "", "", 1, "V{Length      60000}"),
                new Mcd.Unit("", "", "", 1, "V{Time        60000}"),
                new Mcd.Unit("", "", "", 1, "V{Current     60000}"),
                new Mcd.Unit("", "", "", 1, "V{Temperature 60000}"),
                new Mcd.Unit("", "", "", 1, "V{Luminosity  60000}"),
                new Mcd.Unit("", "", "", 1, "V{Substance   60000}"),
                new Mcd.Unit("", "", "", 1, "V{Money       60000}"),
            }, new Mcd.Unit[0]);

        /// <summary>
        /// The powers of the base units of this value.
        /// </summary>
        protected double[] Powers
        {
            // Built on first use from the type's unit product and cached. A null product gives
            // all-zero powers. SetUnitValue edits this cached array in place.
            get {
                if (powers == null) {
                    Mcd.Type.Product units = Product;
                    if (units == null) {
                        powers = new double[UnitSystemSI.Rank];
                    } else {
                        int[] coordinates = UnitSystemSI.GetCoordinates(units);
                        this.powers = UnitSystemSI.ChangeBasis(coordinates);
                    }
                }
                return powers;
            }
        }

        /// <summary>
        /// Gets the mathcad type.
        /// </summary>
        /// <value>The mathcad type.</value>
        public override Mcd.Type MplType {
            // Once created, cached powers are written back into the type here. Nested 'M' levels
            // are walked down to the element type, and only a 'V' element gets the new units. The
            // cache is then cleared so the next Powers read rebuilds it from the updated type. A
            // read through GetUnitValue also creates the cache and so triggers this write-back.
            get {
                if (powers != null) {
                    // Powers must be converted before the cache is cleared below.
                    int[] my_powers = UnitSystemSI.ChangeBasis(Powers);
                    Mcd.Type.Product units = UnitSystemSI.GetDimensions(my_powers);
                    Mcd.Type t = base.MplType;
                    while (t.Root == 'M') {
                        t = t[1];
                    }
                    if (t.Root == 'V') {
                        t[1] = units;
                    }
                    powers = null;
                }
                return base.MplType;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the matrix holds a single element.
        /// </summary>
        public Boolean IsScalar
        {
            get {
                // A 0 by 0 matrix is not scalar.
                return Matrix.Rows == 1 && Matrix.Cols == 1;
            }
        }
        #endregion

        #region IVSDataType Implementation  ===============================

        /// <summary>
        /// Sets the underlying engine value.
        /// </summary>
        public object Core
        {
            // Replaces the wrapped value directly; cached powers are not reset.
            set { core = value; }
        }

        /// <summary>
        /// Creates a new matrix with the given dimensions.
        /// </summary>
        /// <param name="rows">The number of rows.</param>
        /// <param name="cols">The number of columns.</param>
        /// <param name="bImag">Whether the matrix has an imaginary part.</param>
        public void InitNew(uint rows, uint cols, bool bImag)
        {
            // The uint sizes are cast to int, so values above int.MaxValue become negative.
            core = new MatVal((int)rows, (int)cols, bImag);
        }

        /// <summary>
        /// Creates a copy of this value.
        /// </summary>
        /// <returns>The copy.</returns>
        public IVSDataType Clone()
        {
            // Copies the matrix so edits to the clone do not reach this value. MplType is read
            // before UnitSystem, which also flushes pending powers into the type the clone gets.
            MatVal m = new MatVal(Matrix);
            return new VSDataValue(m, MplType, UnitSystem);
        }

        /// <summary>
        /// Corresponds to the type of an input or output argument.
        /// </summary>
		public VSDATATYPE DataType {
			get {
            // Only a 1 by 1 matrix holding a string reports VT_STRING; a larger matrix with string
            // elements reports a matrix type.
            if (IsScalar && IsString(0, 0)) {
                return VSDATATYPE.VT_STRING;
            }
            if (IsComplex) {
                return VSDATATYPE.VT_MATRIX_COMPLEX;
            }
            return VSDATATYPE.VT_MATRIX_REAL;
			}
		}

        /// <summary>
        /// 1 for a scalar, 2 for an array.
        /// </summary>
        /// <value>The dimensions.</value>
		public uint Dimensions {
            // Only 1 by 1 gives 1; every other shape, including empty, gives 2.
            get {
                if (!IsScalar) {
                    return 2;
                }
        
                return 1;
			}
    }

        /// <summary>
        /// Represents the dimensions of the argument.
        /// </summary>
		public VSDATABOUNDS Bounds {
			get {
				return new VSDATABOUNDS { Rows = (uint)Matrix.Rows, Cols = (uint)Matrix.Cols };
			}
			set {
            // When either dimension shrinks, the kept top-left block is copied into a new matrix
            // of the requested size. For 3x4 set to 2x5, the 2x4 block goes into a new 2x5 matrix.
            if (value.Rows < Rows || value.Cols < Cols) {
                MatVal temp = Matrix;
                if (Rows > value.Rows || Cols > value.Cols) {
                temp = temp.SubMatrix(0, (uint)Math.Min(Rows, value.Rows), 0, (uint)Math.Min(Cols, value.Cols));
                }
                core = new MatVal(value.Rows, value.Cols);
                Matrix.setmatrix(0, 0, temp);
                return;
            }
            if (value.Rows > Rows || value.Cols > Cols) {
                // When the matrix only grows, setting the new bottom-right element extends it. For
                // example, 2x2 to 3x3 writes 0 at (2,2). Equal bounds change nothing.
                core = Matrix.mcd_set_2((int)(value.Rows - 1), (int)(value.Cols - 1), new NumVal(0));
            } 
			}
		}

        /// <summary>
        /// If the data object is packed, return a memory pointer to the  data.
        /// If not, make a packed copy of the data first. Maintain a pointer  
        /// to the memory and increment the lock count. You must eventually
        /// unlock the data by calling VSDataType::Unlock, or by calling the
        /// underlying OLE2 IUnknown::Release to release the data object.
        /// </summary>
        /// <param name="writeLock">
        /// If true, this memory block will be writed to.
        /// </param>
        /// <returns>Pointer to the real array of data.</returns>
        public int Lock(bool writeLock)
        {
            // Only one real-part lock may be outstanding. A second Lock before Unlock, or an empty
            // matrix, throws S_FALSE.
            lock (this) {
                if (handleR.IsAllocated || Matrix.Rows == 0 || Matrix.Cols == 0) {
                    throw HRESULT.S_FALSE;
                }
                // A non-packed matrix, or an immutable one locked for writing, is first replaced
                // by a private copy. The caller then gets one contiguous array, and writes stay
                // off the original.
                if (!Matrix.Packed || (writeLock && Matrix.Immutable)) {
                    core = new MatVal(Matrix);
                }

                // Pinning stops the garbage collector from moving the array, so the address stays
                // valid until Unlock frees the handle. ToInt32 works only where the address fits
                // in 32 bits.
                handleR = GCHandle.Alloc(Matrix.m_rarr, GCHandleType.Pinned);
                return handleR.AddrOfPinnedObject().ToInt32();
            }
        }

        /// <summary>
        /// If the data object is packed, return a memory pointer to the
        /// imaginary data. If not, make a packed copy of the data first. 
        /// </summary>
        /// <param name="writeLock">
        /// If true, this memory block will be writed to.
        /// </param>
        /// <returns>
        /// Pointer to the imaginary array of data.
        /// </returns>
        public int LockI(bool writeLock)
        {
            lock (this) {
                // Same rules as Lock for the imaginary array; a real-only matrix also throws
                // S_FALSE.
                if (handleI.IsAllocated || !IsComplex || Matrix.Rows == 0 || Matrix.Cols == 0) {
                    throw HRESULT.S_FALSE;
                }
                if (!Matrix.Packed || (writeLock && Matrix.Immutable)) {
                    core = new MatVal(Matrix);
                }
                handleI = GCHandle.Alloc(Matrix.m_iarr, GCHandleType.Pinned);
                return handleI.AddrOfPinnedObject().ToInt32();
            }
        }

        /// <summary>
        /// Unlocks the data object.
        /// </summary>
        public void Unlock()
        {
            lock (this) {
                // Freeing a handle that was never allocated throws InvalidOperationException, so
                // each Unlock must follow a successful Lock.
                handleR.Free();
            }
        }

        /// <summary>
        /// Unlocks the data object.
        /// </summary>
		public void UnlockI()
        {
            lock (this) {
                handleI.Free();
            }
        }

        private GCHandle handleR;
        private GCHandle handleI;

        /// <summary>
        /// Determines whether the element at the specified row and col is a string.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="col">The col.</param>
        /// <returns>
        /// 	<c>true</c> if the element at the specified row and col is a string; otherwise, <c>false</c>.
        /// </returns>
        public bool IsString(uint row, uint col)
        {
            object element = Matrix.mcd_get_2((int)row, (int)col);
            return element is string;
        }


        /// <summary>
        /// Determines whether the specified row and col is a matrix.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="col">The col.</param>
        /// <returns>
        /// 	<c>true</c> if the specifiedrow and col is a matrix; otherwise, <c>false</c>.
        /// </returns>
		public bool IsMatrix(uint row, uint col)
        {
            object element = Matrix.mcd_get_2((int)row, (int)col);
            return element is MatVal;
        }

        /// <summary>
        /// Determines whether the element at the specified row and col is not a number.
        /// </summary>
        /// <param name="row">The row.</param>
        /// <param name="col">The col.</param>
        /// <returns>
        /// 	<c>true</c> if the element at the specified row and col is not a number; otherwise, <c>false</c>.
        /// </returns>
        public bool IsObject(uint row, uint col)
        {
            object element = Matrix.mcd_get_2((int)row, (int)col);
            // Anything other than a NumVal counts, including strings and nested matrices.
            return !(element is NumVal);
        }


        /// <summary>
        /// This method rerieves a string from the current data object at the
        /// specified row and column indeces. If the data object is of
        /// incompatible type to retrieve a string, then the method will fail.
        /// </summary>
        /// <param name="row">Row index.</param>
        /// <param name="col">Column index.</param>
        /// <returns>The string with which to initialize.</returns>
        public string GetStringValue(uint row, uint col)
        {
            // The cast throws InvalidCastException when the element is not a string.
            return (string)Matrix.mcd_get_2((int)row, (int)col);
        }

        /// <summary>
        /// This method sets a string in the data object at the specified row
        /// and column indeces. If the data object is of incompatible type to
        /// set a string, then the method will fail.
        /// </summary>
        /// <param name="row">Row index.</param>
        /// <param name="col">Column index.</param>
        /// <param name="str">The string with which to initialize.</param>
        public void SetStringValue(uint row, uint col, string str)
        {
            // The matrix returned by mcd_set_2 replaces core.
            core = Matrix.mcd_set_2((int)row, (int)col, str);
        }

        /// <summary>
        /// This method rerieves a data object at the specified row and column
        /// indeces from a matrix containing data objects. If the data object
        /// is not a matrix of data object, then this method will fail.
        /// </summary>
        /// <param name="row">Row index.</param>
        /// <param name="col">Column index.</param>
        /// <returns>
        /// Data object (CVSDataValue) at the specified index.
        /// </returns>
        public IVSDataType GetElement(uint row, uint col)
        {
            // as yields null when the converted element is not an IVSDataType.
            object element = ((IMatrixValue)this).GetElement((int)row, (int)col);
            return VSValueFactory.Instance.AutomationToVSData(element) as IVSDataType;
        }

        /// <summary>
        /// This method sets a data object at the specified row and column 
        /// indeces into a matrix containing data objects. If the data object
        /// is not a matrix of data object, then this method will fail.
        /// </summary>
        /// <param name="row">Row index.</param>
        /// <param name="col">Column index.</param>
        /// <param name="elem">Data object (CVSDataValue) at the specified index.</param>
        public void SetElement(uint row, uint col, IVSDataType elem)
        {
            object e = VSValueFactory.Instance.VSDataToAutomation(elem);
            ((IMatrixValue)this).SetElement((int)row, (int)col, e);
        }
			

        /// <summary>
        /// This method retreives a submatrix from the current matrix given the
        /// row and column indices of the element to act as the upper-left
        /// corner of the retrieved submatrix and a VSDATABOUNDS structure which
        /// represents the dimensionality of the submatrix to be retrieved.
        /// </summary>
        /// <param name="srow">Row index of upper-left-most element.</param>
        /// <param name="scol">Column index of upper-left-most element.</param>
        /// <param name="bounds">Rows and Cols bounds of submatix to be returned.</param>
        /// <returns>A submatrix of the current data object.</returns>
        public IVSDataType GetSubmatrix(uint srow, uint scol, VSDATABOUNDS bounds)
        {
            // SubMatrix takes start and end, so the bounds are added to the start. For example,
            // srow 1 with 2 rows passes 1 and 3.
            MatVal m = Matrix.SubMatrix(srow, srow + (uint)bounds.Rows,
                scol, scol + (uint)bounds.Cols);
            object obj = VSValueFactory.Instance.EngineToAutomation(m);
            return VSValueFactory.Instance.AutomationToVSData(obj) as IVSDataType;
        }

        /// <summary>
        /// This method sets a submatrix into the current matrix given the
        /// row and column indices of the element to act as the upper-left
        /// corner of the submatrix to be set. The VSDataValue object to
        /// be set as the submatrix is passed as the third parameter.
        /// </summary>
        /// <param name="drow">Row index of target upper-left-most element.</param>
        /// <param name="dcol">Column index of target upper-left-most element.</param>
        /// <param name="mat">The submatrix to which to set.</param>
        public void SetSubmatrix(uint drow, uint dcol, IVSDataType mat)
        {
            MatVal m;
            // A scalar converts straight to engine form; larger values go through the automation
            // form first.
            if (mat.Dimensions == 1) {
                m = VSValueFactory.Instance.AutomationToEngine(mat) as MatVal;
            } else {
                object obj = VSValueFactory.Instance.VSDataToAutomation(mat);
                m = VSValueFactory.Instance.AutomationToEngine(obj) as MatVal;
            }
            // The source is cropped to what fits below and right of (drow, dcol). A 2x2 source
            // placed at (2,2) in a 3x3 target keeps only its top-left element.
            if (m.Rows > Rows - drow || m.Cols > Cols - dcol) {
                m = m.SubMatrix(0, (uint)Math.Min(m.Rows, Rows - drow), 0, (uint)Math.Min(m.Cols, Cols - dcol));
            }
            Matrix.setmatrix((int)drow, (int)dcol, m);
        }
        #endregion // IVSDataType Implementation

        #region IVSUnitData Implementation  ===============================
        /// <summary>
        /// Sets the unit system; only the international unit system is supported.
        /// </summary>
        /// <param name="unit_sys">The unit system code.</param>
        public void SetUnitSystem(Int32 unit_sys)
        {
            // The unit value API is only available for the international unit system
            if (unit_sys != (int)UnitSystemSI.Code) {
                throw new InvalidOperationException("deprecated method");
            }
        }

        /// <summary>
        /// Gets the unit system code.
        /// </summary>
        /// <param name="unit_sys">Receives the unit system code.</param>
        public void GetUnitSystem(ref Int32 unit_sys)
        {
            // The enum value (see SetUnitSystem) corresponding to the international unit system
            unit_sys = (int)UnitSystemSI.Code;
        }

        /// <summary>
        /// Gets the number of base units.
        /// </summary>
        /// <param name="res">Receives the number of base units.</param>
        public void GetNumBaseUnits(ref Int32 res)
        {
            res = UnitSystemSI.Rank;
        }

        /// <summary>
        /// Sets the value of the <c>index</c> base unit.
        /// </summary>
        /// <param name="index">The base unit index.</param>
        /// <param name="val">The power of the base unit.</param>
        public void SetUnitValue(Int32 index, double val)
        {
            if (index >= UnitSystemSI.Rank || index < 0) {
                throw new ArgumentException();
            }
            // The change reaches the type on the next MplType read.
            Powers[index] = val;
        }


        /// <summary>
        /// Gets the value of the <c>index</c> base unit.
        /// </summary>
        /// <param name="index">The base unit index.</param>
        /// <param name="result">Receives the power of the base unit.</param>
        public void GetUnitValue(Int32 index, ref double result)
        {
            if (index >= UnitSystemSI.Rank || index < 0) {
                throw new ArgumentException();
            }
            result = Powers[index];
        }

        /// <summary>
        /// Gets the name of the <c>index</c> base unit.
        /// </summary>
        /// <param name="index">The base unit index.</param>
        /// <param name="result">Receives the name of the base unit.</param>
        public void GetUnitName(Int32 index, ref String result)
        {
            switch (index) {
                case 0:
                    result = "Mass";
                    break;
                case 1:
                    result = "Length";
                    break;
                case 2:
                    result = "Time";
                    break;
                case 3:
                    result = "Current";
                    break;
                case 4:
                    result = "Temperature";
                    break;
                case 5:
                    result = "Luminosity";
                    break;
                case 6:
                    result = "Substance";
                    break;
                case 7:
                    result = "Money";
                    break;
                default:
                    throw new ArgumentException();
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is dimensionless.
        /// </summary>
        /// <value>
        /// 	<c>true</c> if this instance is dimensionless; otherwise, <c>false</c>.
        /// </value>
        public override bool IsDimensionless
        {
            get {
                // Cached powers may hold edits not yet written to the type, so they take
                // precedence.
                if (powers == null) {
                    return base.IsDimensionless;
                }
                foreach (double p in powers) {
                    if (p != 0) {
                        return false;
                    }
                }
                return true;
            }
        }
        #endregion // IVSUnitData Implementation


        #region IPersistStream Implementation  ============================

        /// <summary>
        /// CLSID for VSDataValue
        /// </summary>
        public Guid Clsid
        {
            get {
                // The class id depends on IsComplex, so complex and real values report different
                // classes.
                if (IsComplex) {
                    return new Guid("C98C5401-6331-11D0-A68D-00A024CF05D1");
                } else {
                    return new Guid("C98C5400-6331-11D0-A68D-00A024CF05D1");
                }
            }
        }

        /// <summary>
        /// Determines if the object has changed since the last save. 
        /// Return integer that simulates the HRESULT value.
        /// </summary>
        public int IsDirty
        {
            get {
                return Matrix.Immutable ? -1 : 0;
            }
        }

        /// <summary>
        /// Initializes an object from the stream where it was previously saved.
        /// </summary>
        /// <param name="pStm">The stream from which the object is to be loaded.</param>
        public void Load(IStream pStm)
        {
            Load(pStm, false);
        }

        /// <summary>
        /// Initializes an object from the stream where it was previously saved.
        /// </summary>
        /// <param name="pStm">The stream from which the object is to be loaded.</param>
        /// <param name="old"><see langword="true"/> if we are loading an old object.</param>
        public void Load(IStream pStm, bool old)
        {
            try {
                if (pStm == null) {
                    throw new ArgumentNullException();
                }

                BitStream s = new BitStream(pStm);
                // Nine 32-bit header fields, 36 bytes, read in the order Save writes them. Only
                // the type and the two sizes are used.
                s.ReadUInt();//dwVer - ignored; compat only
                uint type = s.ReadUInt();//dwType
                s.ReadUInt();//dwRealBytes
                s.ReadUInt();//dwDims
                s.ReadUInt();//dwExtType
                s.ReadUInt();//dwExtElements
                //dwRows & dwCols is actually M x N - 1, where 
                //M is the index of the highest row, and N is the index of the 
                //highest column.
                uint cols = s.ReadUInt() + 1;
                // Sizes are stored minus one, columns first. A stored 0 minus one wraps to
                // 0xffffffff, and adding 1 wraps it back to 0.
                uint rows = s.ReadUInt() + 1;
                s.ReadUInt();//dwElements        

                // The complex flag comes from the stored type, which decides whether the imaginary
                // section is read.
                InitNew(rows, cols, type == (uint)VSDATATYPE.VT_MATRIX_COMPLEX);
                // Elements are read column by column, matching the transposed loops in Save.
                for (int j = 0; j < cols; j++) {
                    for (int i = 0; i < rows; i++) { // read the real elemnts
                        double dd = s.ReadDouble();
                        // A pointer NaN is followed by either a string or the marker and a nested
                        // record.
                        if (MatVal.IsPtrNan(ref dd)) {
                            string str = s.ReadString(old);
                            if (str != null) {
                                Matrix.set___nd4735e3a265e16eee03f5971(i, j, str);
                            } else {
                                VSDataValue element = new VSDataValue();
                                IntPtr unknown = Marshal.GetIUnknownForObject(pStm); // the inner Load releases its own reference
                                element.Load((IStream)Marshal.GetObjectForIUnknown(unknown));
                                // Balances the reference taken by GetIUnknownForObject. The nested
                                // record shares the stream position, so it must be read in full
                                // before the loop continues.
                                Marshal.Release(unknown);
                                SetElement((uint)i, (uint)j, element);
                            }
                        } else {
                            Matrix.set___nd4735e3a265e16eee03f5971(i, j, dd);
                        }
                    }
                }

                if (IsComplex) { // and read the complex elemnts
                    // Skips the format value and element count that Save writes before the
                    // imaginary data.
                    s.ReadUInt();//dwExtType
                    s.ReadUInt();//dwExtElements

                    for (int k = 0; k < cols; k++) {
                        for (int l = 0; l < rows; l++) {
                            double dd = s.ReadDouble();
                            Matrix.set___nce238ef827ed91c0823e6167(l, k, dd);
                        }
                    }
                }
            } finally {
                // One reference to pStm is released on every path, including after a failed read.
                Marshal.ReleaseComObject(pStm);
            }
        }

        /// <summary>
        /// Saves an object to the specified stream.
        /// </summary>
        /// <param name="pStm">The stream to which the object is to be saved.</param>
        /// <param name="fClearDirty">
        /// if set to <see langword="true"/> [f clear dirty].
        /// </param>
        public void Save(IStream pStm, bool fClearDirty)
        {
            Save(pStm, fClearDirty, false);
        }

        /// <summary>
        /// Saves an object to the specified stream.
        /// </summary>
        /// <param name="pStm">The stream to which the object is to be saved.</param>
        /// <param name="fClearDirty">
        /// if set to <see langword="true"/> [f clear dirty].
        /// </param>
        /// <param name="old"><see langword="true"/> if we are saving old style.</param>
        public void Save(IStream pStm, bool fClearDirty, bool old)
        {
            try {
                if (pStm == null) {
                    throw new ArgumentNullException();
                }
                BitStream s = new BitStream(pStm);
                s.WriteUInt(1);//dwVer - writing always 1

                s.WriteUInt((uint)DataType);//dwTyp
                s.WriteUInt(8);//dwRealBytes
                s.WriteUInt(Dimensions);//dwDims
                s.WriteUInt(0);//dwExtType
                s.WriteUInt(0);//dwExtElements    
                // Despite its name, the first size field holds columns minus one, and Load reads
                // it as columns. For 2 rows and 3 columns, the fields hold 2, 1 and 6.
                s.WriteUInt((uint)Matrix.Cols - 1);//dwRows
                s.WriteUInt((uint)Matrix.Rows - 1);//dwCols
                s.WriteUInt((uint)(Matrix.Rows * Matrix.Cols));//dwElements

                //Note: The two indices (row,col) are transposed for correct disk storage.
                for (int i = 0; i < Matrix.Cols; i++) {
                    for (int j = 0; j < Matrix.Rows; j++) {
                        double dd = Matrix.get_real(j, i);
                        // The double is always written first; Load reads it before deciding
                        // whether a string or a nested record follows.
                        s.WriteDouble(dd);
                        if (MatVal.IsPtrNan(ref dd)) {
                            object element = Matrix.get___nd4735e3a265e16eee03f5971(j, i);
                            string str = element as string;
                            if (str != null) {
                                s.WriteString(str, old);
                            } else {
                                // In place of a string, the marker and then the element's own full
                                // record, header included, are written.
                                s.WriteSome(MatrixMarker);
                                object obj = GetElement((uint)j, (uint)i);
                                IntPtr unknown = Marshal.GetIUnknownForObject(pStm); // the inner Save releases its own reference
                                ((IPersistStream)obj).Save((IStream)Marshal.GetObjectForIUnknown(unknown), false);
                                Marshal.Release(unknown);
                            }
                        }
                    }
                }

                if (IsComplex) { // and write the complex elements
                    // Load skips these two fields.
                    s.WriteUInt(1); // dec complex format
                    s.WriteUInt((uint)(Matrix.Rows * Matrix.Cols));//dwRows * dwCols
                    for (int i = 0; i < Matrix.Cols; i++) {
                        for (int j = 0; j < Matrix.Rows; j++) {
                            //Note: The two indices (row,col) are transposed for correct disk storage.
                            s.WriteDouble(Matrix.get_imag(j, i));
                        }
                    }
                }
            } finally {
                Marshal.ReleaseComObject(pStm);
            }
        }

        #endregion //IPersistStream Implementation

        #region IVSPersistStream Implementation  ==========================
        /// <summary>
        /// The maximum number of bytes the saved value may take.
        /// </summary>
        public long MaxSize
        {
            get {
                // The header is the nine 32-bit fields Save writes, 36 bytes. A 2x3 complex matrix
                // without pointers gives 36 + 48 + 8 + 48 = 140.
                long size = 36 +                // header
                    Matrix.Rows * Matrix.Cols * 8;   // data
                if (IsComplex) {
                    size += 8 + Matrix.Rows * Matrix.Cols * 8; // complex format, count and data
                }
                if (Matrix.HasPtrs) { // needs exact bit array size
                    foreach (int addr in Matrix.m_parr) {
                        int i = Matrix.RowOf(addr);
                        int j = Matrix.ColOf(addr);
                        object element = Matrix.get___nd4735e3a265e16eee03f5971(i, j);
                        string str = element as string;
                        if (str != null) {
                            size += str.Length * 2; // + trailer
                        } else {
                            size += ((IVSPersistStream)GetElement((uint)i, (uint)j)).MaxSize + 7; // concatenated Clsid stream + trailer
                        }
                        size += 7; // row col marker
                    }
                }
                return size;
            }
        }
        #endregion //IVSPersistStream implementation

        #region IVSDataType2 implementation

        /// <summary>
        /// Forwards to the inherited IsComplex for callers using the interface.
        /// </summary>
        bool IVSDataType.IsComplex {
            get { return IsComplex; }
            set { IsComplex = value; }
        }
        #endregion

        private double[] powers;
    }
}
