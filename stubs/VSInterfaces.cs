// Stand-in for VisSim's COM interop library (VSINTERFACESLib): only the interfaces, enums and
// struct that this project's files use, as plain managed types.
namespace VSINTERFACESLib
{
    public enum VSAPPSTATE { VSA_STOP = 0, VSA_RUN = 1 }

    public enum VSDATATYPE { VT_STRING = 1, VT_MATRIX_REAL = 2, VT_MATRIX_COMPLEX = 3 }

    public struct VSDATABOUNDS
    {
        public uint Rows;
        public uint Cols;
    }

    public interface IVSDataType
    {
        object Core { set; }
        void InitNew(uint rows, uint cols, bool bImag);
        IVSDataType Clone();
        VSDATATYPE DataType { get; }
        uint Dimensions { get; }
        VSDATABOUNDS Bounds { get; set; }
        int Lock(bool writeLock);
        int LockI(bool writeLock);
        void Unlock();
        void UnlockI();
        bool IsString(uint row, uint col);
        bool IsMatrix(uint row, uint col);
        bool IsObject(uint row, uint col);
        string GetStringValue(uint row, uint col);
        void SetStringValue(uint row, uint col, string str);
        IVSDataType GetElement(uint row, uint col);
        void SetElement(uint row, uint col, IVSDataType elem);
        IVSDataType GetSubmatrix(uint srow, uint scol, VSDATABOUNDS bounds);
        void SetSubmatrix(uint drow, uint dcol, IVSDataType mat);
        bool IsComplex { get; set; }
    }

    public interface IVSUnitData
    {
        void SetUnitSystem(int unit_sys);
        void GetUnitSystem(ref int unit_sys);
        void GetNumBaseUnits(ref int res);
        void SetUnitValue(int index, double val);
        void GetUnitValue(int index, ref double result);
        void GetUnitName(int index, ref string result);
    }

    public interface IVSQueueInput
    {
        void IsReady();
        IVSDataType Recv();
    }

    public interface IVSQueueOutput
    {
        void Send(IVSDataType lppVSData);
        void IsReady();
    }

    public interface IVSObject
    {
    }

    public interface IVSItemContainerExec
    {
        void Stepped(IVSObject lpVSObject, ref int lpKey);
        void GetAppState(IVSObject lpVSObject, ref VSAPPSTATE pState);
        void Error(IVSObject lpVSObject, string pcszError);
        void SetAppState(IVSObject lpVSObject, VSAPPSTATE vsState);
    }

    public interface IVSObjectExec2 : IVSObject
    {
        void GetNumPorts(ref uint nInputs, ref uint nOutputs);
        void SetNumPorts(uint nInputs, uint nOutputs, bool notify);
        void SetInput(uint index, IVSQueueInput input);
        void SetOutput(uint index, IVSQueueOutput output);
        void StateChange(VSAPPSTATE state);
        void Step(ref int key);
        void Error(int set);
    }
}
