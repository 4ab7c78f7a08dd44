/*
 * Stores per-user key/value settings in a SQLite file, one table per component. Setup opens one
 * shared connection, and must run before any read or write. Every access then goes through a
 * reader/writer lock, where reads share it and writes take it exclusively. The component name
 * becomes the table name after punctuation and whitespace are replaced with underscores. A write
 * creates the table if needed and updates or inserts the row for the key and user, and errors are
 * logged, with reads returning null and writes false.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Text.RegularExpressions;
using System.Threading;
using Evritra.VantageService.Utilities;
using Evritra.VantageService.Utilities.Contract.LocalConfig;
using Evritra.VantageService.Utilities.LogUtil;

namespace Evritra.VantageService.LocalSettings
{
    public static class LocalSettingsDb
    {
        /// <summary>
        /// Rows are looked up by the Key and UserName pair; the schema does not make that pair
        /// unique, and UpdateOrInsertData is what keeps one row per pair.
        /// </summary>
        private const string SqlCreateTable = @"CREATE TABLE IF NOT EXISTS  '{0}' (
'Id' INTEGER NOT NULL CONSTRAINT 'PK_{0}' PRIMARY KEY AUTOINCREMENT,
    'Key' TEXT NULL,
    'Value' TEXT NULL,
 'UserName' TEXT NULL
);
";

        /// <summary>
        /// The update runs first, and the insert runs only when SQLite's changes() reports that it
        /// touched 0 rows. For example, the first write of key "A" for user "u" updates nothing and
        /// inserts, while a second write updates and skips the insert.
        /// </summary>
        private const string UpdateOrInsertData =
            "update {0} Set Value =@value where Key =@key and UserName=@username;\r\n" +
            "insert into {0} (Key,Value,UserName) select @key, @value, @username where (select changes() = 0);";
        
        private static SQLiteConnection _dbConnection;
        private static readonly ReaderWriterLockSlim RwLock = new ReaderWriterLockSlim();
        private static readonly object SetupLocker = new object();

        private const string QueryData = "select Value from {0} where Key=@key and UserName=@username";
        private const string QueryAll = "select * from {0} where UserName=@username";


        public static void Setup(string dbPath = null)
        {
            lock(SetupLocker)
            {
                // Further Setup calls do nothing, so a different dbPath has no effect until
                // Dispose clears the connection.
                if (_dbConnection != null) return;
                Init(dbPath);
            }
        }

        public static void Dispose()
        {
            lock (SetupLocker)
            {
                if (_dbConnection != null)
                {
                    _dbConnection.Close();
                    _dbConnection.Dispose();
                    _dbConnection = null;
                }
            }
        }

        private static void Init(string dbPth = null)
        {
            try
            {
                var dbPath = dbPth ?? VantageConfigUtil.ConfigurationRoot + @"\LocalSettings.db";

                // In exclusive locking mode SQLite holds the file locks it acquires instead of
                // releasing them after each transaction, for as long as this connection stays
                // open.
                _dbConnection = new SQLiteConnection("Data Source=" + dbPath + ";" + "Version=3;Locking Mode=EXCLUSIVE;");
                _dbConnection.Open();
            }
            catch (Exception exception)
            {
                Logger.Error(exception.Message);
            }
        }

        public static Dictionary<string,string> ReadAllSettings(LocalSetting localSetting)
        {
            Dictionary<string, string> returnValue = new Dictionary<string, string>();
            try
            {

                RwLock.EnterReadLock();
                // The lambda that exits the read lock is handed to a DisposeAction, which the
                // using block disposes when it ends.
                using(new DisposeAction(()=> { RwLock.ExitReadLock(); }))
                using (var cmd = _dbConnection.CreateCommand())
                {
                    // The cleaned name is written back into the caller's LocalSetting, so the
                    // caller sees the changed Component.
                    localSetting.Component = RemoveSpecialChar(localSetting.Component);
                    // The table name is formatted into the SQL because a parameter cannot name a
                    // table, and only the cleaned name is used for it.
                    cmd.CommandText = string.Format(QueryAll, localSetting.Component);
                    cmd.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;
                    using (var sdr = cmd.ExecuteReader())
                    {
                        while (sdr.Read())
                        {
                            if (sdr.HasRows)
                            {
                                returnValue[sdr["Key"].ToString()] = sdr["Value"].ToString();
                            }
                        }
                        // A user with no rows gives an empty dictionary, while a missing table
                        // makes ExecuteReader throw, so null is returned; a repeated key keeps the
                        // value of the last row read.
                        return returnValue;
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception.Message);
            }

            return null;
        }
        public static string ReadSetting(LocalSetting localSetting)
        {
            string returnVal = null;
            try
            {
                // Unlike ReadAllSettings, the name is cleaned before the lock is taken.
                localSetting.Component = RemoveSpecialChar(localSetting.Component);
                RwLock.EnterReadLock();
                using(new DisposeAction(()=> { RwLock.ExitReadLock(); }))
                using (var cmd = _dbConnection.CreateCommand())
                {
                    cmd.CommandText = string.Format(QueryData, localSetting.Component);
                    cmd.Parameters.Add("@key", DbType.String).Value = localSetting.Key;
                    cmd.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;
                    using (var sdr = cmd.ExecuteReader())
                    {
                        // Only the first matching row is read, and HasRows separates a missing
                        // row, which returns null, from a stored value.
                        sdr.Read();
                        if (sdr.HasRows)
                        {
                            returnVal = sdr["Value"].ToString();
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Logger.Error(exception.Message);
            }

            return returnVal;
        }

        public static bool WriteSetting(LocalSetting localSetting)
        {
            try
            {
                localSetting.Component = RemoveSpecialChar(localSetting.Component);
                RwLock.EnterWriteLock();
                using(new DisposeAction(()=> { RwLock.ExitWriteLock(); }))
                using (var cmd = _dbConnection.CreateCommand())
                {
                    var createTableStatement = string.Format(SqlCreateTable, localSetting.Component);
                    var insertDataStatement = string.Format(UpdateOrInsertData, localSetting.Component);
                    // Both statements share one command text, so the table is created and the row
                    // written in a single ExecuteNonQuery under the write lock.
                    var sqlCommandText = createTableStatement + ";" + insertDataStatement;

                    cmd.Parameters.Add("@key", DbType.String).Value = localSetting.Key;
                    cmd.Parameters.Add("@username", DbType.String).Value = localSetting.UserName;
                    cmd.Parameters.Add("@value", DbType.String).Value = localSetting.Value;
                   
                    cmd.CommandText = sqlCommandText;
                    cmd.ExecuteNonQuery();
                }
                return true;
            }
            catch (Exception exception)
            {
                Logger.Error(exception.Message);
            }
            return false;
           
        }

        private static string RemoveSpecialChar(string text)
        {
            // Every character in the class, including spaces, brackets, dots, quotes and
            // full-width punctuation, becomes '_'; for example "My Comp.v2" becomes "My_Comp_v2".
            var pattern = @"[\[ \] \^ \-_*×――(^)$%~!@#$…&%￥—+=<>《》!！??？:：•`·.、。，；,;\" + "\"" + "‘’“”'\\s-]";
            
            return Regex.Replace(text, pattern, "_");
        }
    }
}
