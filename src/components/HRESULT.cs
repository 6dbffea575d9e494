using System.Runtime.InteropServices;

namespace Mathcad.Components
{
    /// <summary>
    /// HRESULT values reported back to COM callers.
    /// </summary>
    internal static class HRESULT
    {
        /// <summary>
        /// Code 1 is S_FALSE; throwing this hands that result back to COM callers.
        /// </summary>
        public static readonly COMException S_FALSE = new COMException("", 1);
    }
}
