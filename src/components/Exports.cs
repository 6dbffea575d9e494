using System;
using System.Runtime.InteropServices;
using Mpl.Run;

namespace Mathcad.Components
{
    /// <summary>
    /// Class designed to facilitate object for access from COM.
    /// </summary>
    public class Exports
{
        #region SendMessage  ================================================
        /// <summary>
        /// Marshals the inputs as a SAFEARRAY of VARIANTs and the message struct by pointer.
        /// SendMessage blocks until the window has handled the message, so both only need to live
        /// for the call.
        /// </summary>
        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessage(int hWnd, int Msg,
            [MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_VARIANT)]
            object[] wParam, [MarshalAs(UnmanagedType.LPStruct)]CALLBACK_MSG lParam);

        //  typedef struct tagCALLBACK_INFO
        // {
        //      HWND hwnd; // hwnd uniquely identifies the process (Mathcad or MathScape)  that created this component 
        //      DWORD handle;
        // } CALLBACK_INFO, *PCALLBACK_INFO;

        [StructLayout(LayoutKind.Sequential)]
        private class CALLBACK_INFO
        {
            /// <summary>
            /// Sequential layout of two 32-bit fields; it must match the native CALLBACK_INFO field
            /// for field.
            /// </summary>
            public int hwnd;
            public int handle;
        }




        // typedef struct tagCALLBACK_MSG
        // {
        //     UINT msg;
        //    DWORD handle;
        // } CALLBACK_MSG, *PCALLBACK_MSG;

        [StructLayout(LayoutKind.Sequential)]
        private class CALLBACK_MSG
        {
            public int msg;
            public int handle;
        }


        //
        // Input is array of objects, generally input arguments to DLL Wrapper.
        // On inputs arriving here are $VSData ( as Mathcad Matrixes ) objects
        // RunTime should subscribed to COM event IVSMessage::SendMessage and
        // during this call process requests from DLL Wraper.
        // 
        /// <summary>
        /// Forwards a message with its inputs to the window that created the component.
        /// </summary>
        /// <param name="info">Pointer to the CALLBACK_INFO structure.</param>
        /// <param name="msg">The message.</param>
        /// <param name="inputs">The inputs.</param>
        /// <returns>The inputs.</returns>
        public static Object SendMessage(Int32 info, Int32 msg, Object[] inputs)
        {
            // info is the address of a native CALLBACK_INFO, and its fields are copied into a
            // managed object. An Int32 address can only hold a 32-bit pointer.
            CALLBACK_INFO s = (CALLBACK_INFO)Marshal.PtrToStructure(new IntPtr(info), typeof(CALLBACK_INFO));
            if (s != null) {
                CALLBACK_MSG m = new CALLBACK_MSG();
                m.msg = msg;
                // Only the component handle is forwarded; the window handle selects the receiver.
                m.handle = s.handle;
                GC.KeepAlive(inputs);
                SendMessage(s.hwnd, 0x5F5, inputs, m);
            }

            // The result of SendMessage is not used, and the array is returned as passed in.
            return inputs;
        }

        #endregion // SendMessage

        #region Static MCD and VS object manipulation methods  ====================
        /// <summary>
        /// Invoke a method on a component's underlying VS or MCD object ...
        /// </summary>
        /// <param name="comp">The object.</param>
        /// <param name="name">The property name.</param>
        /// <param name="val">The value to set.</param>
        public static void SetProperty(Object comp, String name, Object val)
        {
            // GetType is called outside the try, so a null comp throws instead of being ignored.
            Type t = comp.GetType();
            try {
                // DeclaredOnly limits the lookup to members declared on the runtime type itself,
                // so an inherited property is not found. Any failure, including a missing property
                // or a rejected value, is swallowed.
                t.InvokeMember(name,
                    System.Reflection.BindingFlags.DeclaredOnly |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.SetProperty,
                    null, comp, new Object[] { val });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Invoke a method on a component's underlying VS or MCD object ...
        /// </summary>
        /// <param name="comp">The object.</param>
        /// <param name="name">The property name.</param>
        /// <returns>The property value, or <see langword="null"/> on failure.</returns>
        public static Object GetProperty(Object comp, String name)
        {
            Type t = comp.GetType();
            try {
                return t.InvokeMember(name,
                    System.Reflection.BindingFlags.DeclaredOnly |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.GetProperty,
                    null, comp, null);
            }
            catch
            {
                // null is returned for any failure, so it cannot be told apart from a property
                // whose value is null.
                return null;
            }
        }
        #endregion //Static MCD and VS object manipulation methods

        #region Static Foreign method wrappers  ===========================

        /// <summary>
        /// Unwraps the specified COM object into an RCW.
        /// </summary>
        /// <param name="comp">The value of the IUnknown pointer to the COM object.</param>
        /// <returns>Conflated RCW to the underlying COM object.</returns>
        public static Object Unwrap(Int32 comp)
        {
            // The Int32 holds a raw IUnknown pointer. The returned RCW holds its own reference,
            // which Release or ReleaseAll gives back.
            IntPtr ptr = new IntPtr(comp);
            return Marshal.GetObjectForIUnknown(ptr);
        }

        /// <summary>
        /// Releases a COM object.
        /// </summary>
        /// <param name="comp">The COM interface to release.</param>
        public static void Release(Object comp)
        {
            // Decrements the RCW count by one; once the count reaches zero the RCW can no longer
            // be used.
            Marshal.ReleaseComObject(comp);
        }

        /// <summary>
        /// Releases all references to COM object.
        /// </summary>
        /// <param name="comp">The COM interface to release.</param>
        public static void ReleaseAll(Object comp)
        {
            while (Marshal.ReleaseComObject(comp) > 0);
        }


        /// <summary>
        /// Evaluates a Native Component.
        /// </summary>
        /// <param name="cwd">Current working directory to use for 
        /// resolution of relative paths.</param>
        /// <param name="origin">The origin passed to the component.</param>
        /// <param name="comp">The IUnknown pointer of the component.</param>
        /// <param name="inputs">Array of arguments to component.</param>
        /// <returns>The result of evaluating the Native Component.</returns>
        public static object EvalComponent(String cwd, Int32 origin, Int32 comp, Object[] inputs)
        {
            // Unwrap adds a reference, and the finally block gives it back on every path through
            // the try, including when Eval throws.
            IMcxComponent c = (IMcxComponent)Unwrap(comp);
            try {        
                // Origin and CWD are set before Eval so relative paths resolve against cwd.
                // SetProperty swallows errors, so a component without these properties still
                // evaluates.
                SetProperty(c, "Origin", origin);
                SetProperty(c, "CWD", cwd);                
                return c.Eval(inputs, Mcd.RuntimeOptions.the_unit_system);
            } catch (InvalidCastException) {
                // An InvalidCastException from Eval is replaced by the component's LastError. If
                // that property is missing, GetProperty yields null, and throwing null raises
                // NullReferenceException.
                throw (Exception)GetProperty(c, "LastError");
            } finally {
                Release(c);
            }
        }
        #endregion
	}
}
