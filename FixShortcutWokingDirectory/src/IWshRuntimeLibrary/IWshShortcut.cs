using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IWshRuntimeLibrary
{
    /// <summary>
    /// Interop view of the WSH shortcut object that declares only the members this action calls.
    /// </summary>
    [Guid("F935DC23-1CF0-11D0-ADB9-00C04FD58A0B")]
    [ComImport]
    [DefaultMember("FullName")]
    [TypeIdentifier]
    public interface IWshShortcut
    {
        [DispId(0)]
        string FullName
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(0)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
        }

        /// <summary>
        /// Holds the 13 vtable slots of Arguments, Description, Hotkey, IconLocation, RelativePath,
        /// TargetPath and WindowStyle, so that the members below bind to their own slots.
        /// </summary>
        void _VtblGap1_13();

        /// <summary>
        /// Dispatch id 1007 must match the COM object's WorkingDirectory; strings cross as BSTR
        /// both ways.
        /// </summary>
        [DispId(1007)]
        string WorkingDirectory
        {
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1007)]
            [return: MarshalAs(UnmanagedType.BStr)]
            get;
            [MethodImpl(MethodImplOptions.InternalCall)]
            [DispId(1007)]
            [param: MarshalAs(UnmanagedType.BStr), In] set;
        }

        /// <summary>
        /// Holds the vtable slot of Load.
        /// </summary>
        void _VtblGap2_1();

        /// <summary>
        /// Writes the changed properties back to the shortcut file.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2001)]
        void Save();
    }
}
