// Stand-in for the SQLite Kit plugin (SQLiteDB, SQLiteQuery): hands on to SQLitePCLRaw through the
// SQLite3MC bundle, whose sqlite3_key really encrypts. Only the members the project calls are here.
using System;
using System.Text;
using SQLitePCL;

/// <summary>
/// One connection to an SQLite database file.
/// </summary>
public class SQLiteDB
{
    private sqlite3 _db;

    static SQLiteDB()
    {
        Batteries_V2.Init();
    }

    public SQLiteDB()
    {
    }

    /// <summary>
    /// Opens the file read-write, creating it when missing.
    /// </summary>
    public void Open(string path)
    {
        sqlite3 db;
        int rc = raw.sqlite3_open_v2(path, out db, raw.SQLITE_OPEN_READWRITE | raw.SQLITE_OPEN_CREATE, null);
        if (rc != raw.SQLITE_OK)
        {
            // SQLite hands back a handle even on failure; it holds the message and must be closed.
            string message = db != null ? raw.sqlite3_errmsg(db).utf8_to_string() : raw.sqlite3_errstr(rc).utf8_to_string();
            if (db != null)
            {
                raw.sqlite3_close_v2(db);
            }

            throw new Exception(message);
        }

        _db = db;
    }

    /// <summary>
    /// Sets the encryption key (UTF-8 bytes of the password) on the open connection.
    /// </summary>
    public void Key(string password)
    {
        byte[] key = Encoding.UTF8.GetBytes(password ?? string.Empty);
        Check(raw.sqlite3_key(Handle, key));
    }

    public void Close()
    {
        if (_db != null)
        {
            raw.sqlite3_close_v2(_db);
            _db = null;
        }
    }

    /// <summary>
    /// The open handle, or null before Open and after Close.
    /// </summary>
    public object Connection()
    {
        return _db;
    }

    internal sqlite3 Handle
    {
        get
        {
            if (_db == null)
            {
                throw new Exception("database is not open");
            }

            return _db;
        }
    }

    internal void Check(int rc)
    {
        if (rc != raw.SQLITE_OK)
        {
            throw new Exception(raw.sqlite3_errmsg(_db).utf8_to_string());
        }
    }
}

/// <summary>
/// One prepared statement; columns are read by name from the current row.
/// </summary>
public class SQLiteQuery
{
    public const int SQLITE_INTEGER = 1;
    public const int SQLITE_FLOAT = 2;
    public const int SQLITE_TEXT = 3;
    public const int SQLITE_BLOB = 4;
    public const int SQLITE_NULL = 5;

    private readonly SQLiteDB _db;
    private sqlite3_stmt _stmt;
    private readonly string[] _names;
    private int _bindIndex;

    public SQLiteQuery(SQLiteDB db, string sql)
    {
        _db = db;
        sqlite3_stmt stmt;
        _db.Check(raw.sqlite3_prepare_v2(_db.Handle, sql, out stmt));
        _stmt = stmt;

        _names = new string[raw.sqlite3_column_count(_stmt)];
        for (int i = 0; i < _names.Length; i++)
        {
            _names[i] = raw.sqlite3_column_name(_stmt, i).utf8_to_string();
        }
    }

    /// <summary>
    /// The column names of the statement.
    /// </summary>
    public string[] Names
    {
        get { return _names; }
    }

    /// <summary>
    /// Binds the next ? as text, or NULL when value is null.
    /// </summary>
    public void Bind(string value)
    {
        _bindIndex++;
        int rc = value == null
            ? raw.sqlite3_bind_null(_stmt, _bindIndex)
            : raw.sqlite3_bind_text(_stmt, _bindIndex, value);
        _db.Check(rc);
    }

    /// <summary>
    /// True for each row, false when the statement is done.
    /// </summary>
    public bool Step()
    {
        int rc = raw.sqlite3_step(_stmt);
        if (rc == raw.SQLITE_ROW)
        {
            return true;
        }

        if (rc == raw.SQLITE_DONE)
        {
            return false;
        }

        throw new Exception(raw.sqlite3_errmsg(_db.Handle).utf8_to_string());
    }

    public void Release()
    {
        if (_stmt != null)
        {
            raw.sqlite3_finalize(_stmt);
            _stmt = null;
        }
    }

    /// <summary>
    /// The value type of the column in the current row (SQLite's own codes match the constants).
    /// </summary>
    public int GetFieldType(string column)
    {
        return raw.sqlite3_column_type(_stmt, IndexOf(column));
    }

    public int GetInteger(string column)
    {
        return raw.sqlite3_column_int(_stmt, IndexOf(column));
    }

    public double GetDouble(string column)
    {
        return raw.sqlite3_column_double(_stmt, IndexOf(column));
    }

    public string GetString(string column)
    {
        return raw.sqlite3_column_text(_stmt, IndexOf(column)).utf8_to_string();
    }

    public byte[] GetBlob(string column)
    {
        return raw.sqlite3_column_blob(_stmt, IndexOf(column)).ToArray();
    }

    private int IndexOf(string column)
    {
        int index = Array.IndexOf(_names, column);
        if (index < 0)
        {
            throw new Exception("no such column: " + column);
        }

        return index;
    }
}
