using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.CompilerServices;

namespace Mathcad.Components
{
    ////////////////////////////////////////////////////////////////////////
    /// @interface IPersist
    /// @brief (IPersist) An interface which allows components to provide
    ///                   their classID.
    ////////////////////////////////////////////////////////////////////////
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("0000010c-0000-0000-c000-000000000046")]
    public interface IPersist
    {
        /// <summary>
        /// Members map in order onto COM vtable slots, so this getter occupies IPersist's single
        /// method slot.
        /// </summary>
        Guid Clsid
        { get; }
    }

    ////////////////////////////////////////////////////////////////////////
    /// @interface IPersistStream
    /// @brief (IPersistStream) An interface which allows components to
    ///        save/load themselves to/from a stream.
    ////////////////////////////////////////////////////////////////////////
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("00000109-0000-0000-c000-000000000046")]
    public interface IPersistStream : IPersist
    {
        /// <summary>
        /// Redeclared with new because COM interop interfaces do not inherit base slots; inherited
        /// members must be repeated first, in base order.
        /// </summary>
        new Guid Clsid
        { get; }

        /// <summary>
        /// PreserveSig returns the raw HRESULT, so a nonzero success code comes back as a value
        /// instead of an exception.
        /// </summary>
        int IsDirty
        { [MethodImpl(MethodImplOptions.PreserveSig)] get; }

        void Load([In] IStream stream);

        /// <summary>
        /// The bool is marshaled as a 4-byte Win32 BOOL.
        /// </summary>
        void Save([In] IStream stream, [In, MarshalAs(UnmanagedType.Bool)] bool fClearDirty); //BOOL <-- bool

        long MaxSize
        { get; }
    }
}
