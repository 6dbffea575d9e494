// Stand-in for ole32's memory stream (CreateStreamOnHGlobal): a real COM object over a byte
// buffer, its native vtable (QueryInterface, AddRef, Release, Read, Write) built from delegates,
// so that the IStream it hands out can be released with Marshal.ReleaseComObject.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Ole32
{
    public class ComStream
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int QueryInterfaceMethod(IntPtr self, ref Guid iid, out IntPtr result);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int RefCountMethod(IntPtr self);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        delegate int ReadWriteMethod(IntPtr self, IntPtr buffer, int count, IntPtr done);

        const int E_NOINTERFACE = unchecked((int)0x80004002);
        static readonly Guid[] Interfaces = {
            new Guid("00000000-0000-0000-C000-000000000046"), // IUnknown
            new Guid("0C733A30-2A1C-11CE-ADE5-00AA0044773D"), // ISequentialStream
            typeof(IStream).GUID,
        };

        readonly MemoryStream data;
        readonly Delegate[] methods;
        int references = 1;

        /// <summary>A stream over the bytes given, read from their start.</summary>
        public ComStream(params byte[] bytes)
        {
            data = new MemoryStream();
            data.Write(bytes, 0, bytes.Length);
            data.Position = 0;
            // The table holds only the IUnknown methods plus ISequentialStream's Read and Write,
            // so Seek, Stat, Clone and the other IStream methods are absent, though QueryInterface
            // still answers for IStream; a stream from CreateStreamOnHGlobal has them all. Release
            // here only counts down and frees nothing at zero, whereas the real stream frees
            // itself.
            methods = new Delegate[] {
                new QueryInterfaceMethod(QueryInterface),
                new RefCountMethod(self => ++references),
                new RefCountMethod(self => --references),
                new ReadWriteMethod(Read),
                new ReadWriteMethod(Write),
            };
            IntPtr vtable = Marshal.AllocHGlobal(IntPtr.Size * methods.Length);
            for (int i = 0; i < methods.Length; i++) {
                Marshal.WriteIntPtr(vtable, i * IntPtr.Size, Marshal.GetFunctionPointerForDelegate(methods[i]));
            }
            IntPtr unknown = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(unknown, vtable);
            Stream = (IStream)Marshal.GetObjectForIUnknown(unknown);
        }

        /// <summary>The stream as the host hands it to Save and Load.</summary>
        public IStream Stream { get; private set; }

        /// <summary>The bytes written.</summary>
        public byte[] Bytes { get { return data.ToArray(); } }

        int QueryInterface(IntPtr self, ref Guid iid, out IntPtr result)
        {
            result = Array.IndexOf(Interfaces, iid) < 0 ? IntPtr.Zero : self;
            if (result == IntPtr.Zero) {
                return E_NOINTERFACE;
            }
            references++;
            return 0;
        }

        int Read(IntPtr self, IntPtr buffer, int count, IntPtr done)
        {
            byte[] bytes = new byte[count];
            int read = data.Read(bytes, 0, count);
            Marshal.Copy(bytes, 0, buffer, read);
            if (done != IntPtr.Zero) {
                Marshal.WriteInt32(done, read);
            }
            return 0;
        }

        int Write(IntPtr self, IntPtr buffer, int count, IntPtr done)
        {
            byte[] bytes = new byte[count];
            Marshal.Copy(buffer, bytes, 0, count);
            data.Write(bytes, 0, count);
            if (done != IntPtr.Zero) {
                Marshal.WriteInt32(done, count);
            }
            return 0;
        }
    }
}
