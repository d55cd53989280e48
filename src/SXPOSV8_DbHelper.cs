/*
 * Reads and writes named configuration values keyed by sys_var_id in two tables. Rows in
 * t_sys_system_branch belong to one branch_no, and rows in t_sys_system are shared by all. The B_
 * methods handle branch rows in a local SQLite database (SParam.LocalConnStr) or on SQL Server
 * (SParam.ServerConnStr), and their loads can also pull shared values through a UNION. The S_
 * methods handle shared rows, and their local-file variants touch no database. Every method reads
 * its settings from the McContext singleton, so SParam must already be stored there. Loads build
 * one parameterized IN query; saves run one update-or-insert per entry inside a single transaction
 * and return a bool.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SqlClient;
using System.Data;
using System.Data.SQLite;
using System.IO;
using MemoryCard.SQLHelper_2012_11;

namespace MemoryCard
{
    internal class SXPOSV8_DbHelper :IDbHelper
    {
        private string B_GetInsertSqlForLocalDb(int index)
        {
            StringBuilder sqlStr = new StringBuilder();

            // INSERT OR REPLACE replaces an existing row only when the new row violates one of the
            // table's unique or primary key constraints; otherwise it adds another row.
            sqlStr.Append(@"INSERT OR REPLACE INTO t_sys_system_branch (sys_var_id,sys_var_value,branch_no) ");
            sqlStr.Append(@"values (@sys_var_id{0},@sys_var_value{0},@branch_no{0}) ");

            return string.Format(sqlStr.ToString(), "_" + index.ToString());
        } 

        /// <summary>
        ///  获取sql参数集合（本地库）
        /// </summary>
        /// <param name="index">参数序号</param>
        /// <returns>参数集合</returns>
        private SQLiteParameter[] B_GetParameteForLocalDb(string sys_var_id, string sys_var_value, string branch_no, int index)
        {
            SQLiteParameter[] sp = new SQLiteParameter[]
                {
                    new SQLiteParameter("@sys_var_id_" + index.ToString(), sys_var_id),
                    new SQLiteParameter("@sys_var_value_" + index.ToString(), sys_var_value),
                    new SQLiteParameter("@branch_no_" + index.ToString(), branch_no)
                };
            return sp;
        }
        /// <summary>
        /// sql插入数据语句
        /// </summary>
        /// <param name="index">参数序号</param>
        /// <returns>sql语句</returns>
        private string B_GetInsertSqlForServerDb(int index)
        {
            // SQL Server update-or-insert for one branch row, matched on branch_no and sys_var_id
            // together. The value is updated when such a row exists and a row is inserted
            // otherwise. Suffixes follow the same index scheme as the local version.
            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append(@"if exists(SELECT sys_var_id FROM t_sys_system_branch where branch_no = @branch_no{0} and sys_var_id =@sys_var_id{0}) ");
            sqlStr.Append(@" begin ");
            sqlStr.Append(@"Update t_sys_system_branch set sys_var_value = @sys_var_value{0} where sys_var_id = @sys_var_id{0} and branch_no = @branch_no{0}");
            sqlStr.Append(@" end ");
            sqlStr.Append(@"else ");
            sqlStr.Append(@" begin ");
            sqlStr.Append(@"insert into t_sys_system_branch(sys_var_id,sys_var_value,branch_no");
            sqlStr.Append(@") values (");
            sqlStr.Append(@"@sys_var_id{0},@sys_var_value{0},@branch_no{0}");
            sqlStr.Append(@") ");
            sqlStr.Append(@" end ");
            return string.Format(sqlStr.ToString(),"_"+index.ToString());
        }

        /// <summary>
        ///  获取sql参数集合（网络库）
        /// </summary>
        /// <param name="index">参数序号</param>
        /// <returns>参数集合</returns>
        private SqlParameter[] B_GetParameteForServerDb(string sys_var_id, string sys_var_value, string branch_no, int index)
        {
            SqlParameter[] sp = new SqlParameter[]
                {
                    new SqlParameter("@sys_var_id_" + index.ToString(), sys_var_id),
                    new SqlParameter("@sys_var_value_" + index.ToString(), sys_var_value),
                    new SqlParameter("@branch_no_" + index.ToString(), branch_no)
                };
            return sp;
        }

        /// <summary>
        /// 加载集成参数值从本地库
        /// </summary>
        /// <param name="posParamList"> POS参数列表  </param>
        /// <param name="commParamList">公共参数 </param>
        /// <returns>参数值集合</returns>
        public Dictionary<string, string> B_LoadParamFromLocalDb(List<string> posParamList, List<string> commParamList)
        {
            // Returns an empty dictionary when posParamList is null or empty, even if
            // commParamList has entries. It also returns whatever was collected when the query
            // throws, because the exception is only logged here. Each list item becomes one
            // parameter, and the index keeps counting across both lists so that names never
            // collide.
            SettingParam setting = McContext.GetMcContext().SParam;
            DataTable dataTable = new DataTable();
            Dictionary<string, string> dicParams = new Dictionary<string, string>();
            if (posParamList != null && posParamList.Count > 0)
            {
                try
                {
                    using (SQLiteConnection connection = new SQLiteConnection(setting.LocalConnStr))
                    {
                        connection.Open();
                        using (SQLiteCommand command = connection.CreateCommand())
                        {
                            StringBuilder strSql = new StringBuilder();
                            int paramIndex = 0;

                            strSql.Append("select sys_var_id,sys_var_value from t_sys_system_branch where branch_no = @branch_no and sys_var_id in (");
                            // For posParamList [a, b] and commParamList [c], the text becomes "...
                            // sys_var_id in (@var_id_0,@var_id_1) union select ... sys_var_id in
                            // (@var_id_2)".
                            foreach (string s in posParamList)
                            {
                                string paramName = "@var_id_" + paramIndex.ToString();
                                strSql.Append(paramName);
                                strSql.Append(",");
                                command.Parameters.Add(new SQLiteParameter(paramName, s));
                                paramIndex++;
                            }
                            // Drops the comma after the last placeholder. The list is known to be
                            // non-empty here, so at least one comma exists.
                            strSql.Remove(strSql.Length - 1, 1);
                            strSql.Append(") ");
                            // 公共参数
                            if (commParamList != null && commParamList.Count > 0)
                            {
                                // UNION removes identical (id, value) rows. An id present in both
                                // tables with different values returns two rows, and the loop
                                // below keeps whichever row comes first.
                                strSql.Append(" union select sys_var_id,sys_var_value from t_sys_system where sys_var_id in (");
                                foreach (string s in commParamList)
                                {
                                    string paramName = "@var_id_" + paramIndex.ToString();
                                    strSql.Append(paramName);
                                    strSql.Append(",");
                                    command.Parameters.Add(new SQLiteParameter(paramName, s));
                                    paramIndex++;
                                }
                                strSql.Remove(strSql.Length - 1, 1);
                                strSql.Append(")");
                            }

                            // CommandTimeout is measured in seconds.
                            command.CommandTimeout = 30000;
                            command.CommandText = strSql.ToString();
                            // branch_no is the plain concatenation of BranchNo and PosId: "01" and
                            // "002" give "01002", the same key the save methods write.
                            command.Parameters.Add(new SQLiteParameter("@branch_no", setting.BranchNo + setting.PosId));

                            SQLiteDataAdapter dap = new SQLiteDataAdapter(command);
                            dap.Fill(dataTable);
                        }
                    }
                    foreach (DataRow dataRow in dataTable.Rows)
                    {
                        string sys_var_id = StringHelper.TryToString(dataRow["sys_var_id"], string.Empty);
                        string sys_var_value = StringHelper.TryToString(dataRow["sys_var_value"], string.Empty);
                        // Rows whose id converts to an empty string are skipped, and for a
                        // repeated id the first value read is kept.
                        if (!string.IsNullOrEmpty(sys_var_id) && !dicParams.ContainsKey(sys_var_id))
                        {
                            dicParams.Add(sys_var_id, sys_var_value);
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogWriter.WriteErrLog(ex);
                }
            }
            return dicParams;
        }

        /// <summary>
        /// 加载集成参数值从远程库
        /// </summary>
        /// <param name="posParamList"> POS参数列表  </param>
        /// <param name="commParamList">公共参数 </param>
        /// <returns>参数值集合</returns>
        public Dictionary<string, string> B_LoadParamFromServerDb(List<string> posParamList, List<string> commParamList)
        {
            // Same query shape as the local load, but against SQL Server with the command's
            // default timeout. Nothing is caught here, so connection or query errors reach the
            // caller instead of producing an empty dictionary.
            SettingParam setting = McContext.GetMcContext().SParam;
            DataTable dataTable = new DataTable();
            Dictionary<string, string> dicParams = new Dictionary<string, string>();
            if (posParamList != null && posParamList.Count > 0)
            {
                using (SqlConnection connection = new SqlConnection(setting.ServerConnStr))
                {
                    connection.Open();
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder strSql = new StringBuilder();
                        int paramIndex = 0;

                        strSql.Append("select sys_var_id,sys_var_value from t_sys_system_branch where branch_no = @branch_no and sys_var_id in (");
                        foreach (string s in posParamList)
                        {
                            string paramName = "@var_id_" + paramIndex.ToString();
                            strSql.Append(paramName);
                            strSql.Append(",");
                            // A null list item is sent as DBNull. It matches no row, because IN
                            // compares values with equality.
                            command.Parameters.Add(new SqlParameter(paramName, (object)s ?? DBNull.Value));
                            paramIndex++;
                        }
                        strSql.Remove(strSql.Length - 1, 1);
                        strSql.Append(")");
                        // 公共参数
                        if (commParamList != null && commParamList.Count > 0)
                        {
                            strSql.Append(" union select sys_var_id,sys_var_value from t_sys_system where sys_var_id in (");
                            foreach (string s in commParamList)
                            {
                                string paramName = "@var_id_" + paramIndex.ToString();
                                strSql.Append(paramName);
                                strSql.Append(",");
                                command.Parameters.Add(new SqlParameter(paramName, (object)s ?? DBNull.Value));
                                paramIndex++;
                            }
                            strSql.Remove(strSql.Length - 1, 1);
                            strSql.Append(")");
                        }
                        command.CommandText = strSql.ToString();
                        command.Parameters.Add(new SqlParameter("@branch_no", setting.BranchNo + setting.PosId));
                        SqlDataAdapter dap = new SqlDataAdapter(command);
                        dap.Fill(dataTable);
                    }
                }
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    string sys_var_id = StringHelper.TryToString(dataRow["sys_var_id"], string.Empty);
                    string sys_var_value = StringHelper.TryToString(dataRow["sys_var_value"], string.Empty);
                    if (!string.IsNullOrEmpty(sys_var_id) && !dicParams.ContainsKey(sys_var_id))
                    {
                        dicParams.Add(sys_var_id, sys_var_value);
                    }
                }
            }
            return dicParams;
        }

        /// <summary>
        ///保存参数值到本地库
        /// </summary>
        /// <param name="paramData">参数值集合</param>
        /// <returns>是否保存成功</returns>
        public bool B_SaveParamToLocalDb(Dictionary<string, string> paramData)
        {
            // Writes each entry as a branch row for BranchNo + PosId inside one SQLite
            // transaction. An empty dictionary commits nothing and still returns true. A null
            // dictionary throws inside the try, so the transaction is rolled back, the error is
            // logged and false is returned.
            bool haveSave = false;
            SettingParam setting = McContext.GetMcContext().SParam;
            SQLiteTransaction tr = null;
            try
            {
                using (SQLiteConnection connection = new SQLiteConnection(setting.LocalConnStr))
                {
                    connection.Open();

                    SQLiteCommand command = connection.CreateCommand();
                    tr = connection.BeginTransaction();
                    command.Connection = connection;
                    command.Transaction = tr;

                    int index = 0;

                    SQLiteParameter[] parameters;
                    string s_branchPos = setting.BranchNo + setting.PosId;
                    foreach (KeyValuePair<string, string> kv in paramData)
                    {
                        // The text and the parameters are built for the same index, so their
                        // suffixed names line up. Clearing the parameters first leaves only the
                        // current row's three on the command.
                        command.CommandText = B_GetInsertSqlForLocalDb(index);
                        parameters = B_GetParameteForLocalDb(kv.Key, kv.Value, s_branchPos, index);
                        command.Parameters.Clear();
                        foreach (SQLiteParameter sp in parameters)
                        {
                            command.Parameters.Add(sp);
                        }
                        command.ExecuteNonQuery();
                        index++;
                    }

                    // The commit sits inside the using block, so it happens before the connection
                    // is disposed. haveSave is only set after a commit that succeeded.
                    tr.Commit();
                }
                haveSave = true;
            }
            catch (Exception ex)
            {
                // tr stays null when opening the connection or beginning the transaction failed,
                // leaving nothing to roll back. A rollback error is swallowed so that the original
                // exception is the one logged.
                if (tr != null)
                {
                    try
                    {
                        tr.Rollback();
                    }
                    catch (Exception)
                    { }
                }
                LogWriter.WriteErrLog(ex);
            }
            return haveSave;
        }

        /// <summary>
        ///保存参数值到远程库
        /// </summary>
        /// <param name="paramData">参数值集合</param>
        /// <returns>是否保存成功</returns>
        public bool B_SaveParamToServerDb(Dictionary<string, string> paramData)
        {
            // Same flow as the local save, but against SQL Server with the if-exists
            // update-or-insert statement for each entry. Any failure leads to a rollback attempt,
            // a log entry and a false result.
            bool haveSave = false;
            SettingParam setting = McContext.GetMcContext().SParam;
            SqlTransaction tr = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(setting.ServerConnStr))
                {
                    connection.Open();

                    SqlCommand command = connection.CreateCommand();
                    tr = connection.BeginTransaction();
                    command.Connection = connection;
                    command.Transaction = tr;

                    int index = 0;

                    SqlParameter[] parameters;
                    string s_branchPos = setting.BranchNo+setting.PosId;
                    foreach (KeyValuePair<string, string> kv in paramData)
                    {
                        command.CommandText = B_GetInsertSqlForServerDb(index);
                        parameters = B_GetParameteForServerDb(kv.Key, kv.Value, s_branchPos, index);
                        command.Parameters.Clear();
                        foreach (SqlParameter sp in parameters)
                        {
                            command.Parameters.Add(sp);
                        }
                        command.ExecuteNonQuery();
                        index++;
                    }

                    tr.Commit();
                }
                haveSave = true;
            }
            catch (Exception ex)
            {
                if (tr != null)
                {
                    try
                    {
                        tr.Rollback();
                    }
                    catch (Exception)
                    { }
                }
                LogWriter.WriteErrLog(ex);
            }
            return haveSave;
        }

        /// <summary>
        /// 加载系统参数值从本地文件
        /// </summary>
        /// <param name="dicParams">参数集合</param>
        /// <returns>参数值集合</returns>
        public Dictionary<string, string> S_LoadParamFromLocalFile(Dictionary<string, string> dicParams)
        {
            // Treats SParam.LocalConnStr as a file path and only checks that the file exists;
            // nothing is read from the file.
            SettingParam setting = McContext.GetMcContext().SParam;
            Dictionary<string, string> dicParams2 = null;
            try
            {
                // On success each input key is mapped to an empty string and the input values are
                // dropped. A missing file, a null or empty input, or an exception returns null
                // rather than an empty dictionary, so callers must test for null.
                if (File.Exists(setting.LocalConnStr) && dicParams != null && dicParams.Count > 0)
                {
                    dicParams2 = new Dictionary<string, string>();
                    foreach (KeyValuePair<string, string> item in dicParams)
                    {
                        if (dicParams2.ContainsKey(item.Key))
                        {
                            dicParams2.Remove(item.Key);
                        }
                        dicParams2.Add(item.Key, string.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                dicParams2 = null;
                LogWriter.WriteErrLog(ex);
            }
            return dicParams2;
        }

        /// <summary>
        /// 加载系统参数值从远程库
        /// </summary>
        /// <param name="posParamList"> POS参数列表  </param>
        /// <returns>参数值集合</returns>
        public Dictionary<string, string> S_LoadParamFromServerDb(List<string> posParamList)
        {
            // Loads shared values for the given ids with no branch filter. A null or empty list
            // returns an empty dictionary, and database errors are not caught here, so they reach
            // the caller.
            SettingParam setting = McContext.GetMcContext().SParam;
            DataTable dataTable = new DataTable();
            Dictionary<string, string> dicParams = new Dictionary<string, string>();
            if (posParamList != null && posParamList.Count > 0)
            {
                using (SqlConnection connection = new SqlConnection(setting.ServerConnStr))
                {
                    connection.Open();
                    using (SqlCommand command = connection.CreateCommand())
                    {
                        StringBuilder strSql = new StringBuilder();
                        int paramIndex = 0;

                        // select * is used, so the returned rows must include sys_var_id and
                        // sys_var_value columns for the loop below.
                        strSql.Append("select * from t_sys_system where sys_var_id in (");
                        foreach (string s in posParamList)
                        {
                            string paramName = "@var_id_" + paramIndex.ToString();
                            strSql.Append(paramName);
                            strSql.Append(",");
                            command.Parameters.Add(new SqlParameter(paramName, (object)s ?? DBNull.Value));
                            paramIndex++;
                        }
                        strSql.Remove(strSql.Length - 1, 1);
                        strSql.Append(")");

                        command.CommandText = strSql.ToString();
                        SqlDataAdapter dap = new SqlDataAdapter(command);
                        dap.Fill(dataTable);
                    }
                }
                foreach (DataRow dataRow in dataTable.Rows)
                {
                    string sys_var_id = StringHelper.TryToString(dataRow["sys_var_id"], string.Empty);
                    string sys_var_value = StringHelper.TryToString(dataRow["sys_var_value"], string.Empty);
                    if (!string.IsNullOrEmpty(sys_var_id) && !dicParams.ContainsKey(sys_var_id))
                    {
                        dicParams.Add(sys_var_id, sys_var_value);
                    }
                }
            }
            return dicParams;
        }

        /// <summary>
        ///保存参数值到本地文件
        /// </summary>
        /// <param name="paramData">参数值集合</param>
        /// <returns>是否保存成功</returns>
        public bool S_SaveParamToLocalFlie(Dictionary<string, string> paramData)
        {
            // Writes nothing. It returns true only when the file at LocalConnStr exists and
            // paramData has at least one entry, and false otherwise.
            bool haveSave = false;
            SettingParam setting = McContext.GetMcContext().SParam;
            try
            {
                if (File.Exists(setting.LocalConnStr) && paramData != null && paramData.Count > 0)
                {
                    haveSave = true;
                }
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrLog(ex);
            }
            return haveSave;
        }

        /// <summary>
        ///保存参数值到远程库
        /// </summary>
        /// <param name="paramData">参数集合</param>
        /// <returns>是否保存成功</returns>
        public bool S_SaveParamToServerDb(List<t_sys_system> paramData)
        {
            // Update-or-insert of each t_sys_system item keyed on sys_var_id alone, inside one SQL
            // Server transaction. When the list repeats an id, the later item updates the row
            // written by the earlier one, so the last value wins. A null list throws inside the
            // try, is rolled back and logged, and returns false.
            bool haveSave = false;
            SettingParam setting = McContext.GetMcContext().SParam;
            SqlTransaction tr = null;
            try
            {
                using (SqlConnection connection = new SqlConnection(setting.ServerConnStr))
                {
                    connection.Open();

                    SqlCommand command = connection.CreateCommand();
                    tr = connection.BeginTransaction();
                    command.Connection = connection;
                    command.Transaction = tr;

                    int index = 0;

                    SqlParameter[] parameters;
                    foreach (t_sys_system item in paramData)
                    {
                        command.CommandText = S_GetInsertSqlForServerDb(index);
                        parameters = S_GetParameteForServerDb(item, index);
                        command.Parameters.Clear();
                        foreach (SqlParameter sp in parameters)
                        {
                            command.Parameters.Add(sp);
                        }
                        command.ExecuteNonQuery();
                        index++;
                    }

                    tr.Commit();
                }
                haveSave = true;
            }
            catch (Exception ex)
            {
                if (tr != null)
                {
                    try
                    {
                        tr.Rollback();
                    }
                    catch (Exception)
                    { }
                }
                LogWriter.WriteErrLog(ex);
            }
            return haveSave;
        }

        /// <summary>
        /// sql插入数据语句
        /// </summary>
        /// <param name="index">参数序号</param>
        /// <returns>sql语句</returns>
        private string S_GetInsertSqlForServerDb(int index)
        {
            // Same update-or-insert shape as the branch statement but without branch_no, so one
            // row is kept per sys_var_id.
            StringBuilder sqlStr = new StringBuilder();
            sqlStr.Append(@"if exists(SELECT sys_var_id FROM t_sys_system where sys_var_id =@sys_var_id{0}) ");
            sqlStr.Append(@" begin ");
            sqlStr.Append(@"Update t_sys_system set sys_var_value = @sys_var_value{0} where sys_var_id = @sys_var_id{0} ");
            sqlStr.Append(@" end ");
            sqlStr.Append(@"else ");
            sqlStr.Append(@" begin ");
            sqlStr.Append(@"insert into t_sys_system(sys_var_id,sys_var_value");
            sqlStr.Append(@") values (");
            sqlStr.Append(@"@sys_var_id{0},@sys_var_value{0}");
            sqlStr.Append(@") ");
            sqlStr.Append(@" end ");
            return string.Format(sqlStr.ToString(), "_" + index.ToString());
        }

        /// <summary>
        ///  获取sql参数集合
        /// </summary>
        /// <param name="item">对应实体类</param>
        /// <param name="index">参数序号</param>
        /// <returns>参数集合</returns>
        private SqlParameter[] S_GetParameteForServerDb(t_sys_system item, int index)
        {
            // Two parameters per item, named with the same _index suffix as the statement built
            // for that index.
            SqlParameter[] sp = new SqlParameter[]
                {
                    new SqlParameter("@sys_var_id_" + index.ToString(), item.sys_var_id),
                    new SqlParameter("@sys_var_value_" + index.ToString(), item.sys_var_value)
                };
            return sp;
        }
    }
}
