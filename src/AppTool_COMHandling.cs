/*
 * Declares private interop types for the Windows shell file-operation API inside AppTool: a
 * function code, option bit flags, and a structure whose fields are laid out in declaration order
 * so that they line up with the native SHFILEOPSTRUCT.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace QuarkQlip
{
    public static partial class AppTool
    {
        [Flags]
        private enum FileFuncFlags : uint
        {
            FO_DELETE = 0x0003,
        }
        /// <summary>
        /// Backed by ushort because the native fFlags member is a 16-bit field; a wider type would
        /// shift the offset of every later field.
        /// </summary>
        [Flags]
        private enum FileOperationFlags : ushort
        {
            FOF_SILENT = 0x0004,          // 進捗ダイアログを表示しない
            FOF_NOCONFIRMATION = 0x0010,  // 「、、、確認しますか？」の確認メッセージを表示しない
            FOF_ALLOWUNDO = 0x0040,       // 削除内容を元に戻せるようにごみ箱に移動する
            FOF_WANTNUKEWARNING = 0x4000, // ゴミ箱を経由せず完全に削除される場合に警告を表示する
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)] // 関数の引数として指定する構造体
        private struct SHFILEOPSTRUCT
        {
            public IntPtr hwnd;                        // 進捗ダイアログの親ウィンドウのハンドル値
            public FileFuncFlags wFunc;                // 何の操作か
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pFrom;                       // 操作対象のファイルのパス、NULL終端の他に二重のNULL終端が必要
            [MarshalAs(UnmanagedType.LPTStr)]
            public string pTo;                         // 操作対象のファイルの移動先・コピー先のパス、NULL終端の他に二重のNULL終端が必要
            public FileOperationFlags fFlags;          // 操作のオプション
            /// <summary>
            /// A bool field marshals as a 4-byte Win32 BOOL by default, which matches the native
            /// member.
            /// </summary>
            public bool fAnyOperationsAborted;         // キャンセルボタンが押されたかどうかが入る
            public IntPtr hNameMappings;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpszProgressTitle;           // 進捗ダイアログのタイトル
        } 

    }
}
