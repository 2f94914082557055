/*
 * Shows the Windows shell's file-open dialog in folder-picking mode through COM interop. It
 * returns the chosen folder's file-system path, or null when the dialog does not end with success.
 * The dialog object is created from its class id, driven through the hand-declared IFileDialog and
 * IShellItem interfaces, and released in a finally block.
 */
using System;
using System.Runtime.InteropServices;

namespace dlss_updater.Services
{
    internal static class FolderPicker
    {
        /// <summary>
        /// Class id passed to Type.GetTypeFromCLSID to create the dialog's COM object.
        /// </summary>
        private static readonly Guid CLSID_FileOpenDialog = new Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7");
        /// <summary>
        /// PickFolder ORs these option bits together: pick folders, return only file-system items,
        /// and require the path to exist.
        /// </summary>
        private const uint FOS_PICKFOLDERS = 0x00000020;
        private const uint FOS_FORCEFILESYSTEM = 0x00000040;
        private const uint FOS_PATHMUSTEXIST = 0x00000800;
        private const int S_OK = 0;

        /// <summary>
        /// owner is the window handle the dialog is modal to; IntPtr.Zero shows it without an
        /// owner.
        /// </summary>
        public static string PickFolder(IntPtr owner)
        {
            object dialog = null;

            try
            {
                Type dialogType = Type.GetTypeFromCLSID(CLSID_FileOpenDialog);
                dialog = Activator.CreateInstance(dialogType);
                IFileDialog fileDialog = (IFileDialog)dialog;

                fileDialog.SetOptions(FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);

                // Show is declared with PreserveSig, so cancelling returns a failure code instead
                // of throwing; any code other than S_OK counts as no selection.
                int result = fileDialog.Show(owner);
                if (result != S_OK)
                {
                    return null;
                }

                // These methods lack PreserveSig, so a failure code is raised as an exception, and
                // the finally below still releases the dialog.
                fileDialog.GetResult(out IShellItem shellItem);
                shellItem.GetDisplayName(SIGDN.FILESYSPATH, out IntPtr pathPtr);

                try
                {
                    // GetDisplayName allocates the string with the COM task allocator, so it is
                    // copied into a managed string and then freed here.
                    return Marshal.PtrToStringUni(pathPtr);
                }
                finally
                {
                    Marshal.FreeCoTaskMem(pathPtr);
                }
            }
            finally
            {
                if (dialog != null)
                {
                    // Releases the dialog's COM object at once instead of waiting for garbage
                    // collection.
                    Marshal.ReleaseComObject(dialog);
                }
            }
        }

        /// <summary>
        /// Used only in the SetFileTypes signature; folder picking never calls it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct COMDLG_FILTERSPEC
        {
            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszName;

            [MarshalAs(UnmanagedType.LPWStr)]
            public string pszSpec;
        }

        /// <summary>
        /// Methods are bound by their position in the COM vtable, so their order must stay as
        /// declared, even for methods PickFolder never calls.
        /// </summary>
        [ComImport]
        [Guid("42F85136-DB7E-439C-85F1-E4075D135FC8")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [PreserveSig]
            int Show(IntPtr parent);

            void SetFileTypes(
                uint cFileTypes,
                [MarshalAs(UnmanagedType.LPArray)] COMDLG_FILTERSPEC[] filters
            );

            void SetFileTypeIndex(uint iFileType);
            uint GetFileTypeIndex();
            void Advise(IntPtr pfde, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint fos);
            uint GetOptions();
            void SetDefaultFolder(IShellItem psi);
            void SetFolder(IShellItem psi);
            void GetFolder(out IShellItem ppsi);
            void GetCurrentSelection(out IShellItem ppsi);

            void SetFileName(
                [MarshalAs(UnmanagedType.LPWStr)] string name
            );

            void GetFileName(
                [MarshalAs(UnmanagedType.LPWStr)] out string name
            );

            void SetTitle(
                [MarshalAs(UnmanagedType.LPWStr)] string title
            );

            void SetOkButtonLabel(
                [MarshalAs(UnmanagedType.LPWStr)] string text
            );

            void SetFileNameLabel(
                [MarshalAs(UnmanagedType.LPWStr)] string text
            );

            void GetResult(out IShellItem ppsi);
            void AddPlace(IShellItem psi, uint fdap);
            void Close(int hr);

            void SetDefaultExtension(
                [MarshalAs(UnmanagedType.LPWStr)] string extension
            );

            void SetClientGuid(ref Guid guid);
            void ClearClientData();
            void SetFilter(IntPtr pFilter);
        }

        /// <summary>
        /// Holds only the display-name form that PickFolder requests.
        /// </summary>
        private enum SIGDN : uint
        {
            FILESYSPATH = 0x80058000
        }

        /// <summary>
        /// Declaration order follows the vtable here as well, so methods must not be reordered.
        /// </summary>
        [ComImport]
        [Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem ppsi);
            void GetDisplayName(SIGDN sigdnName, out IntPtr ppszName);
            void GetAttributes(uint sfgaoMask, out uint psfgaoAttribs);
            void Compare(IShellItem psi, uint hint, out int piOrder);
        }
    }
}
