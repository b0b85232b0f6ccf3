/*
 * Wraps the SQLite C library through the NativeMethods entry points. A connection opens or creates
 * a database file, runs SQL text, compiles statements and wraps work in a transaction. Each
 * statement binds parameters, steps through result rows and reads column values. Strings cross
 * into native code as UTF-8 copies in CoTaskMem memory, which are freed in finally blocks. A
 * statement keeps a reference to its connection so that its failures report the connection's
 * latest error text, and nonzero result codes become NativeSqliteException with the code and
 * operation name.
 */
using System.Runtime.InteropServices;
using System.Text;
using Sentinel.Core;

namespace Sentinel.Core.History;

internal sealed class NativeSqliteConnection : IDisposable
{
  /// <summary>
  /// These are SQLite's C API values: read-write plus create opens the file or makes it, and
  /// full-mutex serializes use of the handle across threads.
  /// </summary>
  private const int Ok = 0;
  private const int OpenReadWrite = 0x00000002;
  private const int OpenCreate = 0x00000004;
  private const int OpenFullMutex = 0x00010000;

  private IntPtr _handle;

  public NativeSqliteConnection(string databasePath)
  {
    ArgumentException.ThrowIfNullOrWhiteSpace(databasePath);

    IntPtr pathPointer = Marshal.StringToCoTaskMemUTF8(databasePath);
    try
    {
      // SQLite can return a handle even when opening fails, and that handle holds the error text,
      // so the message is read before the handle is closed.
      int result = NativeMethods.OpenV2(pathPointer, out _handle, OpenReadWrite | OpenCreate | OpenFullMutex, IntPtr.Zero);
      if (result != Ok)
      {
        string message = GetErrorMessage();
        if (_handle != IntPtr.Zero)
        {
          NativeMethods.CloseV2(_handle);
          _handle = IntPtr.Zero;
        }

        throw new NativeSqliteException(result, "open", message);
      }

      // A locked database is retried for up to 5000 ms before a busy code is returned, both here
      // and for every later statement on this handle.
      Check(NativeMethods.BusyTimeout(_handle, 5000), "busy_timeout");
    }
    finally
    {
      Marshal.FreeCoTaskMem(pathPointer);
    }
  }

  public void Execute(string sql)
  {
    ThrowIfDisposed();
    ArgumentException.ThrowIfNullOrWhiteSpace(sql);

    IntPtr sqlPointer = Marshal.StringToCoTaskMemUTF8(sql);
    IntPtr messagePointer = IntPtr.Zero;
    try
    {
      // Exec can run several semicolon-separated statements, and on error it allocates message
      // text that must be released with SQLite's own free, which the finally block does.
      int result = NativeMethods.Exec(_handle, sqlPointer, IntPtr.Zero, IntPtr.Zero, out messagePointer);
      if (result != Ok)
      {
        string message = messagePointer != IntPtr.Zero
          ? Marshal.PtrToStringUTF8(messagePointer) ?? "Erreur SQLite sans message."
          : GetErrorMessage();
        throw new NativeSqliteException(result, "exec", message);
      }
    }
    finally
    {
      if (messagePointer != IntPtr.Zero)
        NativeMethods.Free(messagePointer);
      Marshal.FreeCoTaskMem(sqlPointer);
    }
  }

  public NativeSqliteStatement Prepare(string sql)
  {
    ThrowIfDisposed();
    ArgumentException.ThrowIfNullOrWhiteSpace(sql);

    IntPtr sqlPointer = Marshal.StringToCoTaskMemUTF8(sql);
    try
    {
      // A length of -1 makes SQLite read the SQL up to its terminator. Only the first statement is
      // compiled, because the tail pointer is not requested.
      int result = NativeMethods.PrepareV2(_handle, sqlPointer, -1, out IntPtr statementHandle, IntPtr.Zero);
      Check(result, "prepare");
      return new NativeSqliteStatement(this, statementHandle);
    }
    finally
    {
      Marshal.FreeCoTaskMem(sqlPointer);
    }
  }

  public void RunInTransaction(Action action)
  {
    ArgumentNullException.ThrowIfNull(action);

    // IMMEDIATE takes the write lock at once, so a lock conflict fails here, after the busy
    // timeout, and not partway through the action.
    Execute("BEGIN IMMEDIATE;");
    try
    {
      action();
      Execute("COMMIT;");
    }
    catch
    {
      // A failing ROLLBACK is swallowed so that the action's original exception is the one
      // rethrown.
      try { Execute("ROLLBACK;"); } catch { }
      throw;
    }
  }

  /// <summary>
  /// This reports the rows changed by the most recent INSERT, UPDATE or DELETE on this connection,
  /// so call it right after stepping that statement.
  /// </summary>
  public int GetChangedRowCount()
  {
    ThrowIfDisposed();
    return NativeMethods.Changes(_handle);
  }

  internal void Check(int resultCode, string operation)
  {
    if (resultCode == Ok)
      return;

    throw new NativeSqliteException(resultCode, operation, GetErrorMessage());
  }

  /// <summary>
  /// This returns the exception and does not throw it, so Step can use it inside a throw
  /// expression.
  /// </summary>
  internal NativeSqliteException CreateException(int resultCode, string operation)
  {
    return new NativeSqliteException(resultCode, operation, GetErrorMessage());
  }

  /// <summary>
  /// Both callers and the finalizer run this method, and zeroing the handle makes every later call
  /// a no-op.
  /// </summary>
  public void Dispose()
  {
    if (_handle == IntPtr.Zero)
      return;

    NativeMethods.CloseV2(_handle);
    _handle = IntPtr.Zero;
    GC.SuppressFinalize(this);
  }

  ~NativeSqliteConnection()
  {
    Dispose();
  }

  private string GetErrorMessage()
  {
    if (_handle == IntPtr.Zero)
      return "Handle SQLite indisponible.";

    IntPtr messagePointer = NativeMethods.ErrorMessage(_handle);
    return Marshal.PtrToStringUTF8(messagePointer) ?? "Erreur SQLite sans message.";
  }

  private void ThrowIfDisposed()
  {
    if (_handle == IntPtr.Zero)
      throw new ObjectDisposedException(nameof(NativeSqliteConnection));
  }
}

internal sealed class NativeSqliteStatement : IDisposable
{
  /// <summary>
  /// These are SQLite's step codes for a row and for completion, and its column type code for NULL.
  /// </summary>
  private const int Row = 100;
  private const int Done = 101;
  private const int SqliteNull = 5;
  /// <summary>
  /// A destructor value of -1 makes SQLite copy the bound text, so the UTF-8 buffer can be freed
  /// right after binding.
  /// </summary>
  private static readonly IntPtr Transient = new(-1);

  private readonly NativeSqliteConnection _connection;
  private IntPtr _handle;

  public NativeSqliteStatement(NativeSqliteConnection connection, IntPtr handle)
  {
    _connection = connection;
    _handle = handle;
  }

  public void Bind(int index, string? value)
  {
    ThrowIfDisposed();
    if (value is null)
    {
      _connection.Check(NativeMethods.BindNull(_handle, index), "bind_null");
      return;
    }

    IntPtr textPointer = Marshal.StringToCoTaskMemUTF8(value);
    try
    {
      // The exact byte length is passed without the terminator. For example, "été" binds 5 bytes:
      // 2 for each é and 1 for t.
      _connection.Check(
          NativeMethods.BindText(_handle, index, textPointer, Encoding.UTF8.GetByteCount(value), Transient),
          "bind_text");
    }
    finally
    {
      Marshal.FreeCoTaskMem(textPointer);
    }
  }

  public void Bind(int index, long value)
  {
    ThrowIfDisposed();
    _connection.Check(NativeMethods.BindInt64(_handle, index, value), "bind_int64");
  }

  public void Bind(int index, double? value)
  {
    ThrowIfDisposed();
    if (value is null)
    {
      _connection.Check(NativeMethods.BindNull(_handle, index), "bind_null");
      return;
    }

    if (!double.IsFinite(value.Value))
      throw new ArgumentOutOfRangeException(nameof(value));

    _connection.Check(NativeMethods.BindDouble(_handle, index, value.Value), "bind_double");
  }

  public SqliteStepResult Step()
  {
    ThrowIfDisposed();
    int result = NativeMethods.Step(_handle);
    // Any code other than row or done becomes an exception, including busy once the timeout has
    // passed.
    return result switch
    {
      Row => SqliteStepResult.Row,
      Done => SqliteStepResult.Done,
      _ => throw _connection.CreateException(result, "step")
    };
  }

  public string? GetString(int column)
  {
    ThrowIfDisposed();
    // The type is checked first so that SQL NULL stays null and is not confused with empty text.
    if (NativeMethods.ColumnType(_handle, column) == SqliteNull)
      return null;

    IntPtr textPointer = NativeMethods.ColumnText(_handle, column);
    return textPointer == IntPtr.Zero ? null : Marshal.PtrToStringUTF8(textPointer);
  }

  public long GetInt64(int column)
  {
    ThrowIfDisposed();
    // SQLite returns a NULL column as 0 here.
    return NativeMethods.ColumnInt64(_handle, column);
  }

  public double? GetNullableDouble(int column)
  {
    ThrowIfDisposed();
    return NativeMethods.ColumnType(_handle, column) == SqliteNull
      ? null
      : NativeMethods.ColumnDouble(_handle, column);
  }

  public void Dispose()
  {
    if (_handle == IntPtr.Zero)
      return;

    NativeMethods.FinalizeStatement(_handle);
    _handle = IntPtr.Zero;
    GC.SuppressFinalize(this);
  }

  ~NativeSqliteStatement()
  {
    Dispose();
  }

  private void ThrowIfDisposed()
  {
    if (_handle == IntPtr.Zero)
      throw new ObjectDisposedException(nameof(NativeSqliteStatement));
  }
}

/// <summary>
/// The message combines the operation, the numeric code and SQLite's text, and ResultCode lets
/// callers branch on specific codes.
/// </summary>
public sealed class NativeSqliteException : Exception
{
  public NativeSqliteException(int resultCode, string operation, string message)
      : base($"SQLite {operation} a échoué ({resultCode}) : {message}")
  {
    ResultCode = resultCode;
    Operation = operation;
  }

  public int ResultCode { get; }
  public string Operation { get; }
}
