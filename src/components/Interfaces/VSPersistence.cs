/*
 * Declares a COM-visible stream persistence contract whose Load and Save take an extra flag named
 * old.
 */
using System.Runtime.InteropServices;

namespace Mathcad.Components
{
    [ComVisible(true)]
    [Guid("3734FBD8-2ECD-4b3c-9701-DF7BB42067F3")]
    public interface IVSPersistStream
    {
        void Load(System.Runtime.InteropServices.ComTypes.IStream pStm, System.Boolean old);
        void Save(System.Runtime.InteropServices.ComTypes.IStream pStm,
                     System.Boolean fClearDirty,
                     System.Boolean old);
        /// <summary>
        /// Mirrors MaxSize from IPersistStream.
        /// </summary>
        long MaxSize { get; }
    }
}
