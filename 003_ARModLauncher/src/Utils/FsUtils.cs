/*
 * File-system helpers for the launcher. They copy files through shell32's SHFileOperation and
 * print a console message for its error codes. They open Explorer with one item selected, clear or
 * delete folder trees recursively, total folder sizes into readable text, and open files while
 * other handles may still write to or delete them. DeleteFolder relies on ClearFolderContent to
 * empty the tree first, and GetDirectorySize chains GetDirectoryLength into FormatSize. The
 * interop methods share the SHFILEOPSTRUCT layout and the PIDL functions declared at the top, and
 * OpenAndLocateFile must free each PIDL it creates.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Linq;

namespace ARModLauncher.Utils;

internal static class FsUtils {

    /// <summary>
    /// Fields are marshalled in declaration order as the shell32 structure, so their order and
    /// types must not change. The default packing matches the 64-bit structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEOPSTRUCT {
        public IntPtr hwnd;            // 父窗口
        public FO_Func wFunc;          // 操作
        /// <summary>
        /// pFrom and pTo are lists ended by an empty entry, so shell32 reads up to two consecutive
        /// nulls; ShellFileCopy appends one null and the marshalled string adds the final
        /// terminator.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pFrom;           // ‘源列表’
        [MarshalAs(UnmanagedType.LPWStr)]
        public string pTo;             // 目标路径
        /// <summary>
        /// Holds the option bits; ShellFileCopy picks one of two fixed values from its overWrite
        /// argument.
        /// </summary>
        public ushort fFlags;          // 设置操作选项
        /// <summary>
        /// Filled in by shell32 on return when an operation was aborted; ShellFileCopy does not
        /// read it back.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)]
        public bool fAnyOperationsAborted; // 外部指示
        public IntPtr hNameMappings;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string lpszProgressTitle;
    }

    /// <summary>
    /// Values are passed as wFunc and must match the shell32 operation codes.
    /// </summary>
    public enum FO_Func : uint {
        FO_MOVE = 0x0001,
        FO_COPY = 0x0002,
        FO_DELETE = 0x0003,
        FO_RENAME = 0x0004
    }


    /// <summary>
    /// The ref parameter with In and Out lets shell32 write fields such as fAnyOperationsAborted
    /// back into the caller's struct.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, ExactSpelling = false)]
    private static extern Int32 SHFileOperation([In, Out] ref SHFILEOPSTRUCT lpFileOp);

    // IL：抽象结构，所用函数取自shell32.dll

    [DllImport("shell32.dll", EntryPoint = "ILFree", ExactSpelling = true)]
    private static extern void ILFree(IntPtr pidlList);

    /// <summary>
    /// Returns a shell-allocated PIDL, or zero when the path cannot be resolved; each non-zero
    /// result must be released with ILFree.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "ILCreateFromPathW", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern IntPtr ILCreateFromPathW([MarshalAs(UnmanagedType.LPWStr)]string pszPath);

    /// <summary>
    /// With cild zero and children null, pidlList itself names the single item to select, and its
    /// parent folder is the one opened.
    /// </summary>
    [DllImport("shell32.dll", EntryPoint = "SHOpenFolderAndSelectItems", ExactSpelling = true)]
    private static extern int SHOpenFolderAndSelectItems(IntPtr pidlList, uint cild, IntPtr children, uint dwFlags);

    /// <summary>
    /// Copies srcPath to dstPath with SHFileOperation and no owner window. Returns 0 on success;
    /// any other result is returned unchanged after a line describing it is written to the console,
    /// so callers check the return value since no exception is thrown.
    /// </summary>
    [SuppressMessage("Interoperability", "CA1416:验证平台兼容性", Justification = "<挂起>")]
    public static int ShellFileCopy(string srcPath, string dstPath, bool overWrite) {
        var fileop = new SHFILEOPSTRUCT() {
            hwnd = IntPtr.Zero,
            wFunc = FO_Func.FO_COPY,
            pFrom = srcPath + "\0",
            pTo = dstPath + "\0",
            fFlags = (ushort)(overWrite ? 0x210 : 0x100), hNameMappings = IntPtr.Zero, fAnyOperationsAborted = false,
        };
        // The call returns only after shell32 has finished or abandoned the copy.
        int result = SHFileOperation(ref fileop);

        // Each listed code only selects a message; the same code is still returned at the end.
        // Unlisted codes are printed in decimal, e.g. 0x401 prints as 1025.
        switch (result) {
            case 0x0:
                return 0;
            case 0x71:
                Console.WriteLine("The source and destination files are the same file.");
                break;
            case 0x72:
                Console.WriteLine("Multiple file paths were specified in the source buffer, but only one destination file path.");
                break;
            case 0x73:
                Console.WriteLine("Rename operation was specified but the destination path is a different directory. Use the move operation instead.");
                break;
            case 0x74:
                Console.WriteLine("The source is a root directory, which cannot be moved or renamed.");
                break;
            case 0x75:
                Console.WriteLine("The operation was canceled by the user, or silently canceled if the appropriate flags were supplied to SHFileOperation.");
                break;
            case 0x76:
                Console.WriteLine("The destination is a subtree of the source.");
                break;
            case 0x78:
                Console.WriteLine("Security settings denied access to the source.");
                break;
            case 0x79:
                Console.WriteLine("The source or destination path exceeded or would exceed MAX_PATH.");
                break;
            case 0x7A:
                Console.WriteLine("The operation involved multiple destination paths, which can fail in the case of a move operation.");
                break;
            case 0x7C:
                Console.WriteLine("The path in the source or destination or both was invalid.");
                break;
            case 0x7D:
                Console.WriteLine("The source and destination have the same parent folder.");
                break;
            case 0x7E:
                Console.WriteLine("The destination path is an existing file.");
                break;
            case 0x80:
                Console.WriteLine("The destination path is an existing folder.");
                break;
            case 0x81:
                Console.WriteLine("The name of the file exceeds MAX_PATH.");
                break;
            case 0x82:
                Console.WriteLine("The destination is a read-only CD-ROM, possibly unformatted.");
                break;
            case 0x83:
                Console.WriteLine("The destination is a read-only DVD, possibly unformatted.");
                break;
            case 0x84:
                Console.WriteLine("The destination is a writable CD-ROM, possibly unformatted.");
                break;
            case 0x85:
                Console.WriteLine("The file involved in the operation is too large for the destination media or file system.");
                break;
            case 0x86:
                Console.WriteLine("The source is a read-only CD-ROM, possibly unformatted.");
                break;
            case 0x87:
                Console.WriteLine("The source is a read-only DVD, possibly unformatted.");
                break;
            case 0x88:
                Console.WriteLine("The source is a writable CD-ROM, possibly unformatted.");
                break;
            case 0xB7:
                Console.WriteLine("MAX_PATH was exceeded during the operation.");
                break;
            case 0x402:
                Console.WriteLine("An unknown error occurred. This is typically due to an invalid path in the source or destination. This error does not occur on Windows Vista and later.");
                break;
            default:
                Console.WriteLine("Unexpected error code: " + result + " ，please reference to: https://docs.microsoft.com/en-us/windows/win32/api/shellapi/nf-shellapi-shfileoperationa");
                break;
        }

        return result;
    }

    /// <summary>
    /// 打开资源管理器并选中该文件
    /// </summary>
    public static void OpenAndLocateFile(string filePath) {
        // GetFullPath makes a relative path absolute against the current directory before the
        // shell turns it into a PIDL.
        var pidl = ILCreateFromPathW(Path.GetFullPath(filePath));
        // Zero means the shell could not resolve the path; nothing was allocated, so no ILFree is
        // needed.
        if (pidl == IntPtr.Zero) {
            throw new FileNotFoundException("Cannot locate file", filePath);
        }

        try {
            // A failing HRESULT becomes an exception; success codes pass without throwing.
            Marshal.ThrowExceptionForHR(SHOpenFolderAndSelectItems(pidl, 0, IntPtr.Zero, 0));
        } finally {
            // The PIDL is freed whether the shell call succeeds or throws.
            ILFree(pidl);
        }
    }

    /// <summary>
    /// 递归删除某个目录及其目录下的全部文件
    /// </summary>
    /// <param name="directoryPath">要编辑的目录</param>
    public static void DeleteFolder(string directoryPath) {
        // A missing directory is treated as already deleted.
        if (!Directory.Exists(directoryPath)) {
            return;
        }

        // Keeping nothing empties the whole tree, so the non-recursive Directory.Delete below can
        // remove the now-empty folder. A reparse point anywhere inside makes ClearFolderContent
        // throw before this delete, and entries removed up to then stay removed.
        ClearFolderContent(directoryPath, _ => false);
        Directory.Delete(directoryPath);
    }

    /// <summary>
    /// 递归删除某个目录下的全部文件，保留判断函数选中的文件
    /// </summary>
    /// <param name="directoryPath">要编辑的目录</param>
    /// <param name="keep">判断函数，判断哪些文件保留</param>
    /// <exception cref="NotSupportedException">当目标是联接目录</exception>
    /// <exception cref="NotImplementedException">未知的文件类型</exception>
    public static void ClearFolderContent(string directoryPath, Func<FileSystemInfo, bool> keep) {
        App.Log($"Will clear content of `{directoryPath}`");
        var directory = new DirectoryInfo(directoryPath);

        // Entries are deleted while the enumeration runs; the folder passed in is never deleted
        // here, only its contents.
        foreach (var fileSystemInfo in directory.EnumerateFileSystemInfos()) {
            // The check runs first for files and folders alike, before keep is asked, so a
            // junction or symbolic link is neither followed nor deleted; the throw stops the walk
            // with earlier entries already removed.
            if (fileSystemInfo.Attributes.HasFlag(FileAttributes.ReparsePoint)) {
                throw new NotSupportedException("Attempting to delete a reparse point: " + fileSystemInfo.FullName);
            }

            switch (fileSystemInfo) {
                case DirectoryInfo folder:
                    // The subfolder is cleared first and then deleted only if empty, so a folder
                    // holding a kept file survives with that file. keep is never asked about
                    // folders.
                    ClearFolderContent(fileSystemInfo.FullName, keep);
                    if (!folder.EnumerateFileSystemInfos().Any()) {
                        folder.Delete();
                    }

                    break;

                case FileInfo file:
                    if (keep(fileSystemInfo)) {
                        break;
                    }

                    // FileInfo.Delete refuses read-only files, so the attribute is cleared first.
                    file.IsReadOnly = false;
                    file.Delete();
                    break;

                default:
                    throw new NotImplementedException($"Unexpected FileSystemInfo type {fileSystemInfo.GetType()}");
            }
        }
    }

    /// <summary>
    /// 获取一个文件夹的大小
    /// </summary>
    /// <returns>文件夹的大小，单位bytes</returns>
    public static long GetDirectoryLength(string directoryPath) {
        // A missing directory counts as 0 bytes; this also covers a subfolder removed between
        // listing and recursion.
        if (!Directory.Exists(directoryPath)) {
            return 0;
        }

        long length = 0;
        var directoryInfo = new DirectoryInfo(directoryPath);
        // Only the direct files are summed here; each subfolder's total comes from the recursive
        // call below.
        foreach (FileInfo file in directoryInfo.GetFiles()) {
            length += file.Length;
        }
        DirectoryInfo[] subDirectories = directoryInfo.GetDirectories();
        if (subDirectories.Length > 0) {
            for (int i = 0; i < subDirectories.Length; i++) {
                length += GetDirectoryLength(subDirectories[i].FullName);
            }
        }
        return length;
    }

    /// <summary>
    /// A missing folder yields "0B".
    /// </summary>
    public static string GetDirectorySize(string directoryPath) {
        return FormatSize(GetDirectoryLength(directoryPath));
    }

    /// <summary>
    /// The size is divided by 1024 at each step and shown with two decimals in the current culture.
    /// Values under 1 KB still show as KB: 500 gives 500/1024 = 0.49KB, and 1536 gives 1.50KB.
    /// 1048576 gives kb = 1024, which is not below 1024, so it prints 1.00MB. GB is the largest
    /// unit, so larger sizes print above 1024GB.
    /// </summary>
    public static string FormatSize(long size) {
        // Zero and negative sizes both print as 0B.
        if (size <= 0) {
            return "0B";
        }

        double kb = size / 1024.0;
        if (kb < 1024) {
            return $"{kb:0.00}KB";
        }

        double mb = kb / 1024;
        if (mb < 1024) {
            return $"{mb:0.00}MB";
        }

        double gb = mb / 1024;
        return $"{gb:0.00}GB";
    }

    /// <summary>
    /// FileShare.ReadWrite | FileShare.Delete lets the file be opened while other handles write to
    /// it, and lets them rename or delete it while this stream is open. The caller owns the
    /// returned stream and must dispose it.
    /// </summary>
    public static FileStream SharedReadFile(string path) => new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
    /// <summary>
    /// The StreamReader takes ownership of the shared stream, so disposing the reader closes the
    /// file.
    /// </summary>
    public static StreamReader SharedReadTextFile(string path) => new StreamReader(SharedReadFile(path));
    /// <summary>
    /// Reads the whole file into memory through the shared stream; both streams are disposed when
    /// the method returns.
    /// </summary>
    public static async Task<byte[]> SharedReadAllBytes(string path) {
        await using var fs = SharedReadFile(path);
        await using var ms = new MemoryStream();
        await fs.CopyToAsync(ms);
        return ms.ToArray();
    }
}
