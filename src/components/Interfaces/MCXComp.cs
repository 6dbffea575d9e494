/*
 * Declares a COM-visible, IUnknown-based component contract: the host hands over an executive
 * object, sets an error flag, and requests evaluation of input arrays.
 */
using System.Runtime.InteropServices;
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices.ComTypes;

namespace Mathcad.Components
{
    ////////////////////////////////////////////////////////////////////////
    /// @interface IMCXComponent
    /// @brief (IMCXComponent) An automation component interface.
    ////////////////////////////////////////////////////////////////////////
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("CFEFFB96-650A-42a7-965B-E179CC967A3F")]
    [ComVisible(true)]
    public interface IMcxComponent
    {
        /// <summary>
        /// The executive arrives marshaled as a raw IUnknown.
        /// </summary>
        void Initialize([MarshalAs(UnmanagedType.IUnknown)] object executive);

        void McError(System.Boolean bSet);

        /// <summary>
        /// Returns an object array of results; the unit system also arrives as IUnknown.
        /// </summary>
        Object[] Eval(object[] inputs, [MarshalAs(UnmanagedType.IUnknown)] object unitSystem);
    }
}
