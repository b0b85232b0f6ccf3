using System.Runtime.InteropServices;

namespace Sentinel.Core.History;

/// <summary>Outcome of one sqlite3_step that is not an error.</summary>
public enum SqliteStepResult { Row, Done }

/// <summary>
/// The sqlite3 C API calls the history store makes, bound to the e_sqlite3 native library
/// (package SQLitePCLRaw.lib.e_sqlite3).
/// </summary>
internal static class NativeMethods
{
    private const string Library = "e_sqlite3";

    [DllImport(Library, EntryPoint = "sqlite3_open_v2")]
    public static extern int OpenV2(IntPtr filename, out IntPtr db, int flags, IntPtr vfs);

    [DllImport(Library, EntryPoint = "sqlite3_close_v2")]
    public static extern int CloseV2(IntPtr db);

    [DllImport(Library, EntryPoint = "sqlite3_busy_timeout")]
    public static extern int BusyTimeout(IntPtr db, int milliseconds);

    [DllImport(Library, EntryPoint = "sqlite3_exec")]
    public static extern int Exec(IntPtr db, IntPtr sql, IntPtr callback, IntPtr argument, out IntPtr errorMessage);

    [DllImport(Library, EntryPoint = "sqlite3_free")]
    public static extern void Free(IntPtr pointer);

    [DllImport(Library, EntryPoint = "sqlite3_prepare_v2")]
    public static extern int PrepareV2(IntPtr db, IntPtr sql, int byteCount, out IntPtr statement, IntPtr tail);

    [DllImport(Library, EntryPoint = "sqlite3_changes")]
    public static extern int Changes(IntPtr db);

    [DllImport(Library, EntryPoint = "sqlite3_errmsg")]
    public static extern IntPtr ErrorMessage(IntPtr db);

    [DllImport(Library, EntryPoint = "sqlite3_bind_null")]
    public static extern int BindNull(IntPtr statement, int index);

    [DllImport(Library, EntryPoint = "sqlite3_bind_text")]
    public static extern int BindText(IntPtr statement, int index, IntPtr text, int byteCount, IntPtr destructor);

    [DllImport(Library, EntryPoint = "sqlite3_bind_int64")]
    public static extern int BindInt64(IntPtr statement, int index, long value);

    [DllImport(Library, EntryPoint = "sqlite3_bind_double")]
    public static extern int BindDouble(IntPtr statement, int index, double value);

    [DllImport(Library, EntryPoint = "sqlite3_step")]
    public static extern int Step(IntPtr statement);

    [DllImport(Library, EntryPoint = "sqlite3_column_type")]
    public static extern int ColumnType(IntPtr statement, int column);

    [DllImport(Library, EntryPoint = "sqlite3_column_text")]
    public static extern IntPtr ColumnText(IntPtr statement, int column);

    [DllImport(Library, EntryPoint = "sqlite3_column_int64")]
    public static extern long ColumnInt64(IntPtr statement, int column);

    [DllImport(Library, EntryPoint = "sqlite3_column_double")]
    public static extern double ColumnDouble(IntPtr statement, int column);

    [DllImport(Library, EntryPoint = "sqlite3_finalize")]
    public static extern int FinalizeStatement(IntPtr statement);
}
