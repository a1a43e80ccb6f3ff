/*
 * Wraps one SQLite connection to a file in the application's Data folder, with both created when
 * missing. The constructor opens the connection and Close closes it, and the other methods need it
 * open. TableExists checks sqlite_master with a bound name. GetFields reads column names from a
 * one-row select. ExecuteNonQuery and ExecuteScalar catch errors and report false or null, while
 * ExecuteReader lets exceptions through and hands the open reader to the caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Data.Sqlite;

namespace Ava6627DFU.Models
{
    public class SQLiteHelper
    {
        SqliteConnection connection;
        public SQLiteHelper(string dbName)
        {
            string folderPath = App.BaseDirectory + "Data";
            // The folder is made on demand, and ReadWriteCreate below then creates the database
            // file inside it.
            if (!Directory.Exists(folderPath))
                Directory.CreateDirectory(folderPath);
            string sqlFile = folderPath + "/" + dbName;
            //连接字符串
            var builder = new SqliteConnectionStringBuilder
            {
                Mode = SqliteOpenMode.ReadWriteCreate,    //此选项确保数据库是使用 Create和ReadWrite 模式自动创建的
                DataSource = sqlFile,      //SQLite数据库文件存储的位置
                Pooling = false,         //不使用连接池，默认情况下为true，代表使用链接池
            };
            // With pooling off, Close releases the file, since no pooled handle stays behind.
            connection = new SqliteConnection(builder.ToString());
            // The connection stays open for the object's lifetime until Close is called.
            connection.Open();
        }

        public void Close()
        {
            connection.Close();
        }

        /// <summary>
        /// 判断表是否存在
        /// </summary>
        /// <param name="tbName"></param>
        /// <returns></returns>
        public bool TableExists(string tbName)
        {
            if (tbName == null || tbName.Length == 0)
                return false;            
            var cmd = connection.CreateCommand();
            // The name is bound as a parameter. count(*) always returns one row, which is 1 only
            // when a table of that name exists.
            cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE type='table' AND name=@name";
            cmd.Parameters.AddWithValue("@name", tbName);
            using (var reader = cmd.ExecuteReader())
            {
                while (reader.Read())
                {
                    int count = reader.GetInt32(0);
                    return count == 1;
                }
            }
            return false;
        }

        /// <summary>
        /// 查询所有字段
        /// </summary>
        /// <param name="tbName"></param>
        /// <returns></returns>
        public List<string> GetFields(string tbName)
        {
            // Null, not an empty list, comes back for a null name, a missing table, or a result
            // with no columns.
            List<string>? fieldNames = null;
            if (tbName == null)
                return fieldNames;
            if (!TableExists(tbName))
                return fieldNames;

            var cmd = connection.CreateCommand();
            // A table name cannot be a parameter, so it is quoted inline with embedded single
            // quotes doubled. LIMIT 1 is enough because column names come from the statement, not
            // from the rows.
            cmd.CommandText = "SELECT * FROM '" + tbName.Replace("'", "''") + "' LIMIT 1";
            using SqliteDataReader reader = cmd.ExecuteReader();
            if (reader.FieldCount > 0)
            {
                fieldNames = new List<string>();
                for (int i = 0; i < reader.FieldCount; i++)
                {
                    fieldNames.Add(reader.GetName(i));
                }
            }
            return fieldNames;
        }

        /// <summary>
        /// 执行非查询 sql 命令
        /// </summary>
        /// <param name="sql"></param>
        public bool ExecuteNonQuery(string sql)
        {
			try
			{
				SqliteCommand command = connection.CreateCommand();
				command.CommandText = sql;
				command.ExecuteNonQuery();
				return true;
			}
			catch(Exception ex) 
            {
                // Errors are written to debug output, and the caller only sees false.
                Debug.WriteLine(ex);
				return false;
			}
        }

		/// <summary>
		/// 执行命令 返回一个结果
		/// </summary>
		/// <param name="sql"></param>
		public object? ExecuteScalar(string sql)
		{
            try
            {
				SqliteCommand command = connection.CreateCommand();
				command.CommandText = sql;
				// Null stands both for an error and for a query with no rows.
				return command.ExecuteScalar();
			}
            catch
            { return null; }
		}

		/// <summary>
		/// 读取数据
		/// </summary>
		/// <param name="sql"></param>
		public SqliteDataReader ExecuteReader(string sql)
        {
            SqliteCommand command = connection.CreateCommand();
            command.CommandText = sql;
            // The reader stays open on the shared connection, and the caller must dispose it;
            // exceptions are not caught here.
            return command.ExecuteReader();
        }
    }

}
