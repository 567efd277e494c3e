/*
 * Keeps a table of SQLite databases keyed by an integer code, each wrapped in a private DBInfo
 * that owns the connection and builds the SQL for select, insert, update and delete. Callers
 * register paths with AddDBInfo and set the password with Init, then open connections before
 * querying. getRow returns null for a code that is not open. ParsedBase subclasses fetch one row
 * through the singleton Manager.Instance and map it with their own Convert. The static Direct
 * methods bypass the table: each opens an unencrypted connection to a path, runs one operation and
 * closes it.
 */
using UnityEngine;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace WeldaNex.Database
{
	public class Manager : SingletonBase<Manager>
	{
		//----------------------------------------------------------
		// Private Class
		//----------------------------------------------------------
		private class DBInfo
		{
			private int _dbCode;
			public SQLiteDB DB
			{
				get { return _db; }
			}
			private SQLiteDB _db;
			private string _path = string.Empty;
			public DBInfo(int dbCode, string path)
			{
				_dbCode = dbCode;
				_path = path;
			}

			public void Open(bool isEncrypt, string encryptPassward)
			{
				// An open connection is closed first. A missing file leaves _db null, which the
				// queries check before they run.
				Close();
				if (!File.Exists(_path))
				{
					Debug.LogErrorFormat("[WELDANEX DATABASE]datbase file not found. path={0}", _path);
					return;
				}

				SQLiteDB db = new SQLiteDB();

				// Connection() is checked on a brand-new object, and the file is opened only when
				// it reports none. Otherwise the error is logged and _db stays null.
				if (db.Connection() == null)
				{
					db.Open(_path);

					if (isEncrypt)
					{
						// The key is applied right after opening, before any query can run.
						db.Key(encryptPassward);
					}

					_db = db;
				}
				else
				{
					Debug.LogErrorFormat("[WeldaNex.Database]database file connect error. dbName={0}", _dbCode);
				}
			}

			public void Close()
			{
				if (_db != null)
				{
					_db.Close();
					_db = null;
				}
			}

			private void execCreateTableSQL(string table, string[] column)//table = "SOME_MASTER_T", column = {"MST_ID INTEGER PRIMARY KEY UNIQUE NOT NULL", "SOME_NAME TEXT"}//
			{
				// The column definitions are joined with commas into one CREATE TABLE IF NOT
				// EXISTS statement, so an existing table is left as it is.
				string sql = string.Format("CREATE TABLE IF NOT EXISTS {0} ({1})", table, string.Join(",", column));
				SQLiteQuery insert = new SQLiteQuery(_db, sql);
				insert.Step();
				insert.Release();
			}

			public void execInsertSQL(string table, string[] column, string[] value, bool replace = false)//table = "SOME_MASTER_T", column = {"MST_ID", "SOME_NAME"}, value = {1, "アイテム1"}
			{
                string columnStr = string.Join(",", column);
				// The placeholder count follows the number of values, not columns. Three values
				// give "?,?,?", because a comma follows every ? but the last.
				int columnCount = value.Length;
				string valueCountStr = string.Empty;

				for (int i = 1; i <= columnCount; i++)
				{
                    valueCountStr += "?";
					if (i <= columnCount - 1)
					{
                        valueCountStr += ",";
					}
				}

				// The default replace = false produces INSERT INTO and true produces REPLACE INTO.
				string sql = replace ? "REPLACE INTO " : "INSERT INTO ";
                sql += table;
                sql += " (" + columnStr + ") ";
                sql += "VALUES (" + valueCountStr + ");";

                // Example: table T, columns {"A","B"} and values {"1","x"} give "INSERT INTO T
                // (A,B) VALUES (?,?);" with "1" and "x" bound in that order.
                SQLiteQuery insert = new SQLiteQuery(_db, sql);
				foreach (string value_cell in value)
				{
					insert.Bind(value_cell);
				}

				try
				{
					insert.Step();
				}
				finally
				{
					// Release runs even if Step throws, so the statement is not left open.
					insert.Release();
				}
			}

			public void execInsertSQL(string table, Dictionary<string, string> table_value, bool replace = false)//Dictionary<column, value>//
			{
				// A Dictionary's Keys and Values enumerate in the same order, so each column stays
				// paired with its value.
				execInsertSQL(table, table_value.Keys.ToArray(), table_value.Values.ToArray(), replace);
			}

			public void execDeleteSQL(string table)//table = "SOME_MASTER_T"//
			{
				// This removes every row but keeps the table; execDropTableSQL below removes the
				// table itself.
				string sql = "DELETE FROM " + table;
				SQLiteQuery delete = new SQLiteQuery(_db, sql);
				delete.Step();
				delete.Release();
			}

			public void execDropTableSQL(string table)//table = "SOME_MASTER_T"//
			{
				string sql = "DROP TABLE IF EXISTS " + table + ";";
				SQLiteQuery delete = new SQLiteQuery(_db, sql);
				delete.Step();
				delete.Release();
			}

			public void execUpdateSQLWithPreparedStatement(string table, string[] column, string[] value, string[] where)
			{
                string updateWhere = string.Join(" AND ", where);
                // Columns {"A","B"} give "A=?, B=? ", and where parts {"X=1","Y=2"} give "X=1 AND
                // Y=2". The where text goes into the SQL verbatim.
                string columnQuery = string.Join("=?, ", column);
                columnQuery += "=? ";

                execUpdateSQLWithPreparedStatement(table, columnQuery, value, updateWhere);
			}

			public void execUpdateSQLWithPreparedStatement(string table, string queryColums, string[] value, string updateStatement)//table = "SOME_MASTER_T", columns = [{"ONE"}, {"TWO"}, {"THREE"}], value = {1, "2", "3"}, updateStatement = {"ONE = 'TEST' OR","UPDATE_FLAG = '0'"}//
			{
                string sql = "UPDATE " + table;
                sql += " SET " + queryColums;
                sql += " WHERE " + updateStatement + ";";

                SQLiteQuery update = new SQLiteQuery(_db, sql);
                // Values bind in order to the SET placeholders first, and any ? inside the where
                // text takes the values after them.
                foreach (string value_cell in value)
                {
                    update.Bind(value_cell);
                }

                update.Step();
                update.Release();
			}

            public List<Dictionary<string, string>> execSelectSQL(string query, string[] value = null)
			{//column = [column_name]//
				// Values bind by position to the query's ? marks, and a null array runs the query
				// with nothing bound. A query with no matches returns an empty list, not null.
				SQLiteQuery select = new SQLiteQuery(_db, query);
				List<Dictionary<string, string>> rowArray = new List<Dictionary<string, string>>();

				if (value != null)
				{
					foreach (string value_cell in value)
					{
						select.Bind(value_cell);
					}
				}

				while (select.Step())
				{
					int sqlFieldType;
					// Every column becomes a string; integers use the current culture's ToString,
					// doubles the invariant round-trip form, a blob Base64, and NULL becomes an
					// empty string as does an empty text.
					string[] columns = select.Names;
					string fieldValue = string.Empty;
					Dictionary<string, string> rowData = new Dictionary<string, string>();

					foreach (string columnCell in columns)
					{
						sqlFieldType = select.GetFieldType(columnCell);
						switch (sqlFieldType)
						{

						case SQLiteQuery.SQLITE_INTEGER:
							fieldValue = select.GetInteger(columnCell).ToString();
							break;
						case SQLiteQuery.SQLITE_FLOAT:
							fieldValue = select.GetDouble(columnCell).ToString("R", System.Globalization.CultureInfo.InvariantCulture);
							break;
						case SQLiteQuery.SQLITE_TEXT:
							fieldValue = select.GetString(columnCell);
							break;
						case SQLiteQuery.SQLITE_BLOB:
							fieldValue = System.Convert.ToBase64String(select.GetBlob(columnCell));
							break;
						case SQLiteQuery.SQLITE_NULL:
							fieldValue = string.Empty;
							break;
						default:
							fieldValue = string.Empty;
							break;
						}

						// Of duplicate column names in one row, such as from a join, the last one stays.
						rowData[columnCell] = fieldValue;
					}

					rowArray.Add(rowData);
				}

				select.Release();

				return rowArray;
			}
		}

		//----------------------------------------------------------
		// Private Parameter.
		//----------------------------------------------------------
		private bool _isEncrypt = false;
		private string _encryptPassward = string.Empty;
		/// <summary>
		/// There is one entry per registered code. AddDBInfo logs and ignores a second registration
		/// of the same code, so the first path stays.
		/// </summary>
		private Dictionary<int, DBInfo> _dbInfoDic = new Dictionary<int, DBInfo>();

		//----------------------------------------------------------
		// Static Function
		//----------------------------------------------------------
		/// <summary>
		/// DB直接クエリ発火.
		/// DBオブジェクトを使わずにクエリを発火したい場合使用.
		/// </summary>
        public static List<Dictionary<string, string>> DirectSelectQuery(string dbPath, string query)
		{
			// Opens an unencrypted connection only for this call and closes it afterwards, even when
			// the query throws; a missing file gives null.
			DBInfo dbinfo = new DBInfo(0, dbPath);
			// The connection always opens unencrypted here, whatever Init set.
			dbinfo.Open(false, string.Empty);
			if (dbinfo.DB == null)
			{
				return null;
			}
			List<Dictionary<string, string>> dataList;
			try
			{
				dataList = dbinfo.execSelectSQL(query, null);
			}
			finally
			{
				dbinfo.Close();
			}
			return dataList;
		}

		/// <summary>
		/// DB直接クエリ発火.
		/// DBオブジェクトを使わずにクエリを発火したい場合使用.
		/// </summary>
		public static void DirectInsertQuery<T>(string dbPath, List<T> objectList, string tableName, string[] columns, System.Action<T> convFunc, System.Action<int> progressFunc = null) where T : ParsedBase
		{
            DBInfo dbinfo = new DBInfo(0, dbPath);
            dbinfo.Open(false, string.Empty);
            if (dbinfo.DB == null)
            {
                return;
            }

            int i = 0;
            try
            {
                // For each object, convFunc may adjust it first, then one INSERT runs from its
                // getInsertString values, and progressFunc gets the running count (1, 2, 3 for
                // three objects). An exception stops the remaining rows, but the finally block
                // still closes the file.
                foreach (var o in objectList)
                {
                    if (convFunc != null)
                    {
                        convFunc(o);
                    }

                    dbinfo.execInsertSQL(tableName, columns, o.getInsertString());

                    if (progressFunc != null)
                    {
                        progressFunc(++i);
                    }
                }
            }
            finally
            {
                dbinfo.Close();
            }
		}

        /// <summary>
        /// DB直接クエリ発火.
        /// テーブル削除.
        /// </summary>
        /// <param name="dbPath">Db path.</param>
        /// <param name="tableName">Table name.</param>
        public static void DirectDeleteQuery(string dbPath, string tableName)
        {
            DBInfo dbinfo = new DBInfo(0, dbPath);
            dbinfo.Open(false, string.Empty);
            if (dbinfo.DB == null)
            {
                return;
            }
            try
            {
                dbinfo.execDeleteSQL(tableName);
            }
            finally
            {
                dbinfo.Close();
            }
        }

		//----------------------------------------------------------
		// Function
		//----------------------------------------------------------
		/// <summary>
		/// 初期化.
		/// </summary>
		public void Init(string encryptPassward, bool enableEncrypt)
		{
			// OpenDB and ReOpenAll read these values at open time, so Init must come first for the
			// password to apply. Connections that are already open are not re-keyed.
			_encryptPassward = encryptPassward;
			_isEncrypt = enableEncrypt;
		}

		/// <summary>
		/// データベースキーを設定.
		/// </summary>
		public void AddDBInfo(int dbCode, string path)
		{
			if (_dbInfoDic.ContainsKey(dbCode))
			{
				Debug.LogErrorFormat("[WeldaNex.Database]dbCode is already added. dbCode={0}", dbCode);
				return;
			}

			DBInfo dbinfo = new DBInfo(dbCode, path);
			_dbInfoDic.Add(dbCode, dbinfo);
		}

		/// <summary>
		/// DBオープン.
		/// </summary>
		/// <param name="dbCode">Db code.</param>
		public void OpenDB(int dbCode)
		{
			// An unregistered code is ignored without a log.
			if (_dbInfoDic.ContainsKey(dbCode))
			{
				_dbInfoDic[dbCode].Open(_isEncrypt, _encryptPassward);
			}
		}

		/// <summary>
		/// DBクローズ.
		/// </summary>
		/// <param name="dbCode">Db code.</param>
		public void CloseDB(int dbCode)
		{
			if (_dbInfoDic.ContainsKey(dbCode))
			{
				_dbInfoDic[dbCode].Close();
			}
		}

		/// <summary>
		/// 再オープン.
		/// </summary>
		public void ReOpenAll()
		{
			// Every registered database is closed and opened again with the current password
			// settings. A missing file leaves that entry closed.
			CloseAll();

			foreach (var dbinfo in _dbInfoDic.Values)
			{
				dbinfo.Open(_isEncrypt, _encryptPassward);
			}
		}

		/// <summary>
		/// 全DB接続クローズ.
		/// </summary>
		public void CloseAll()
		{
			foreach (var dbinfo in _dbInfoDic.Values)
			{
				dbinfo.Close();
			}
		}

		private void execUpdateSQLWithPreparedStatement(int dbCode, string table, string[] column, string[] value, string[] where)
		{
			if (_dbInfoDic.ContainsKey(dbCode))
			{
				_dbInfoDic[dbCode].execUpdateSQLWithPreparedStatement(table, column, value, where);
			}
		}

		/// <summary>
		/// １項目検索SQL発火.
		/// </summary>
		/// <returns>One row data.</returns>
		public Dictionary<string, string> getRow(int dbCode, string queryBase, string key)
		{
			// An unregistered code and one whose file failed to open or was closed both give null
			// here.
			if (!_dbInfoDic.ContainsKey(dbCode) || _dbInfoDic[dbCode].DB == null)
			{
				Debug.LogErrorFormat("[WeldaNex.Database]dbCode is not entried. dbCode={0}", dbCode);
				return null;
			}

			// The key binds to the single ? in the query, and when several rows match, only the
			// first is returned.
			List<Dictionary<string, string>> queryResult = _dbInfoDic[dbCode].execSelectSQL(queryBase, new[] { key });

			if (queryResult.Count > 0)
			{
				return queryResult[0];
			}
			else
			{
				// No match gives an empty dictionary; an unknown or unopened code gives null.
				// Parse treats both as failure.
				return new Dictionary<string, string>();
			}
		}

        /// <summary>
        /// 全件取得SQL発火.
        /// </summary>
        /// <returns>All row data in Dictionary multi array.</returns>
        private List<Dictionary<string, string>> getAll(int dbCode, string queryAll)
        {
            if (!_dbInfoDic.ContainsKey(dbCode) || _dbInfoDic[dbCode].DB == null)
            {
                Debug.LogErrorFormat("[WeldaNex.Database]dbCode is not entried. dbCode={0}", dbCode);
                return null;
            }

            // This returns every row of the query with nothing bound, or null for an unknown or
            // unopened code.
            return _dbInfoDic[dbCode].execSelectSQL(queryAll);
        }
	}

	////////////////////////////////////////////////////////////////
	/// @class	ParsedBase
	////////////////////////////////////////////////////////////////
	public abstract class ParsedBase
	{
		//------------------------------
		// Private Parameter
		//------------------------------
		private int _dbCode;

		//------------------------------
		// Abstract Parameter
		//------------------------------
		public abstract string TableName { get; }
		public abstract string[] Columns { get; }
		public abstract string PrimaryKeyColumn { get; }
		public abstract string KeyColumn { get; }

		//------------------------------
		// Virtual Function
		//------------------------------
		public ParsedBase(int dbCode)
		{
			// The code chooses which registered database the Parse methods query through
			// Manager.Instance.
			_dbCode = dbCode;
		}

		public virtual string[] getInsertString()
		{
			// The default is an empty array. DirectInsertQuery binds the returned values in order
			// against its columns argument, so an override must follow that order.
			return new string[] {};
		}

		//------------------------------
		// Abstract Function
		//------------------------------
		protected abstract void Convert(Dictionary<string, string> dbDic);

		protected abstract Dictionary<string, string> Revert();

		public abstract void UpdateDB();

		public string QUERY_ALL //キー指定無全件取得用.
		{
			get
			{
				return string.Format("SELECT * FROM {0};", this.TableName);
			}
		}

		public string QUERY_ROW //キー指定
		{
			get
			{
				// For TableName "ITEM_T" and KeyColumn "NAME" this gives "SELECT * FROM ITEM_T
				// WHERE NAME = ?;", with the key filling the ?.
				return string.Format("SELECT * FROM {0} WHERE {1} = ?;", this.TableName, this.KeyColumn);
			}
		}

		public string QUERY_ROW_PRIMARYKEY //ID指定
		{
			get
			{
				return string.Format("SELECT * FROM {0} WHERE {1} = ?;", this.TableName, this.PrimaryKeyColumn);
			}
		}

		public bool Parse(string key)
		{
			// The lookup goes through the singleton, so the Manager must have this code registered
			// and open. Otherwise getRow logs and this returns false.
			Dictionary<string, string> dic = WeldaNex.Database.Manager.Instance.getRow(_dbCode, QUERY_ROW, key);
			return Parse(dic);
		}

		public bool ParseByPK(string key)
		{
			Dictionary<string, string> dic = WeldaNex.Database.Manager.Instance.getRow(_dbCode, QUERY_ROW_PRIMARYKEY, key);
			return Parse(dic);
		}

		public bool Parse(Dictionary<string, string> dic)
		{
			// Convert runs only for a non-empty row, so a miss leaves the object's fields
			// untouched and returns false.
			if (dic != null && dic.Count > 0)
			{
				Convert(dic);
				return true;
			}

			return false;
		}
	}
}
