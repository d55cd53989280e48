/*
 * Reads and writes id/value rows of the t_sys_system table, either in a local SQLite database or
 * on a SQL Server. Connection strings, terminal id, branch number and operator id come from the
 * shared McContext settings object. Load methods bind the requested ids as an IN list, fill a
 * DataTable and fold it into an id-to-value dictionary in which the first row seen for an id wins.
 * Save methods open one transaction and run one upsert per entry, with parameter names suffixed by
 * a running index. They commit only after every row succeeds; otherwise they roll back, log the
 * error and return false. The S_ file methods only check that the file named by the local
 * connection setting exists.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.Data.SqlClient;
using System.IO;
using System.Text;
using MemoryCard.SQLHelper_2012_11;

namespace MemoryCard
{
    /// <summary>
    /// 数据库辅助类
    /// </summary>
    internal class ZM9_DbHelper : IDbHelper
    {
        /// <summary>
        /// zm9存储参数值专用数据库
        /// </summary>
        private String B_GetInsertSqlForLocalDb(int index)
        {
            // Builds the SQLite upsert for one entry. INSERT OR REPLACE lets the table's key
            // constraints decide whether an existing row is overwritten or a new one is added.
            StringBuilder insertSql = new StringBuilder();
            insertSql.Append("INSERT OR REPLACE INTO t_sys_system (sys_var_id,sys_var_name,sys_var_value,");
            insertSql.Append("memo,branch_no,oper_id) ");
            insertSql.Append("values (@sys_var_id{0},@sys_var_name{0},@sys_var_value{0},");
            insertSql.Append("@memo{0},@branch_no{0},@oper_id{0}) ");

            // The {0} placeholders become "_" plus the index, so index 3 yields @sys_var_id_3 and
            // so on; the names must match those made by B_GetParameteForLocalDb for the same
            // index.
            return String.Format(insertSql.ToString(), "_" + index);
        }

        private SQLiteParameter[] B_GetParameteForLocalDb(String sys_var_id, String sys_var_value,
            String posId, String operId, int index)
        {
            // Parameter names carry the same "_" + index suffix as the SQL text. sys_var_name and
            // memo are always bound as empty strings, and branch_no takes the caller's posId.
            SQLiteParameter[] parameters = {
					new SQLiteParameter("@sys_var_id_" + index, sys_var_id),					
					new SQLiteParameter("@sys_var_name_" + index, ""),					
					new SQLiteParameter("@sys_var_value_" + index, sys_var_value),					
					new SQLiteParameter("@is_changed_" + index, "否"),					
					new SQLiteParameter("@sys_var_desc_" + index, DBNull.Value),					
					new SQLiteParameter("@sys_ver_flag_" + index, "1"),					
					new SQLiteParameter("@sys_inited_" + index, DBNull.Value),					
					new SQLiteParameter("@memo_" + index, ""),					
					new SQLiteParameter("@branch_no_" + index,posId),					
					new SQLiteParameter("@oper_id_" + index, operId)};
            return parameters;
        }

        /// <summary>
        /// zm9存储参数值专用数据库
        /// </summary>
        private String B_GetInsertSqlForServerDb(int index)
        {
            // T-SQL upsert keyed on branch_no plus sys_var_id. When the row exists, only
            // sys_var_value and oper_id are updated, so an existing name and memo stay as they
            // are; otherwise a full row is inserted.
            StringBuilder insertSql = new StringBuilder();
            insertSql.Append("if exists(SELECT sys_var_id FROM t_sys_system where branch_no = @branch_no{0} and sys_var_id =@sys_var_id{0}) ");
            insertSql.Append(" begin ");
            insertSql.Append("Update t_sys_system set sys_var_value = @sys_var_value{0},oper_id = @oper_id{0} where sys_var_id = @sys_var_id{0} and branch_no = @branch_no{0}");
            insertSql.Append(" end ");
            insertSql.Append("else ");
            insertSql.Append(" begin ");
            insertSql.Append("insert into t_sys_system(sys_var_id,sys_var_name,sys_var_value,");
            insertSql.Append("memo,branch_no,oper_id");
            insertSql.Append(") values (");
            insertSql.Append("@sys_var_id{0},@sys_var_name{0},@sys_var_value{0},");
            insertSql.Append("@memo{0},@branch_no{0},@oper_id{0}");
            insertSql.Append(") ");
            insertSql.Append(" end ");

            // Same suffix scheme as the local builder, for example index 0 gives @branch_no_0,
            // matching B_GetParameteForServerDb.
            return String.Format(insertSql.ToString(), "_" + index);
        }

        private SqlParameter[] B_GetParameteForServerDb(String sys_var_id, String sys_var_value,
            String posId, String operId, int index)
        {
            // Supplies exactly the six names used by B_GetInsertSqlForServerDb; name and memo are
            // inserted as empty strings.
            SqlParameter[] parameters = {
					new SqlParameter("@sys_var_id_" + index, sys_var_id),					
					new SqlParameter("@sys_var_name_" + index, ""),					
					new SqlParameter("@sys_var_value_" + index, sys_var_value),					
					new SqlParameter("@memo_" + index, ""),					
					new SqlParameter("@branch_no_" + index,posId),					
					new SqlParameter("@oper_id_" + index, operId)};
            return parameters;
        }

        /// <summary>
        /// zm9存储参数值专用数据库
        /// </summary>
        /// <param name="posParamList">存放终端需要的参数名称</param>
        /// <param name="commParamList">公用参数</param>
        /// <returns>已经存取的内容</returns>
        public Dictionary<String, String> B_LoadParamFromLocalDb(List<String> posParamList, List<String> commParamList)
        {
            // Settings are read from the shared context on each call, so a change to the
            // connection string or PosId takes effect on the next load.
            SettingParam settingParam = McContext.GetMcContext().SParam;
            DataTable paramData = new DataTable();

            Dictionary<string, string> dicParams = new Dictionary<string, string>();
            // If posParamList is null or empty, no query runs and an empty dictionary is returned,
            // even when commParamList has entries.
            if (posParamList != null && posParamList.Count > 0)
            {
                try
                {
                    using (SQLiteConnection cn = new SQLiteConnection(settingParam.LocalConnStr))
                    {
                        cn.Open();
                        using (SQLiteCommand cmd = cn.CreateCommand())
                        {
                            // paramIndex is shared by both loops so the common-parameter
                            // placeholders continue the numbering. With two terminal ids and one
                            // common id, the names are @var_id_0, @var_id_1 and @var_id_2.
                            int paramIndex = 0;
                            StringBuilder sql = new StringBuilder();
                            sql.Append("select * from t_sys_system where branch_no = @branch_no and sys_var_id in (");
                            foreach (string paramId in posParamList)
                            {
                                string paramName = "@var_id_" + paramIndex++;
                                sql.Append(paramName);
                                sql.Append(",");
                                // Ids are bound as parameters rather than concatenated into the
                                // SQL, and a null id is bound as an empty string.
                                cmd.Parameters.Add(new SQLiteParameter(paramName, paramId ?? String.Empty));
                            }
                            // Drops the trailing comma left by the loop; the list is known to be
                            // non-empty here, so a comma is always present.
                            sql.Remove(sql.Length - 1, 1);
                            sql.Append(") ");

                            if (commParamList != null && commParamList.Count > 0)
                            {
                                // Common parameters are selected without the branch_no filter, so
                                // rows from any branch can match. UNION removes only rows that are
                                // identical in every column.
                                sql.Append(" union select * from t_sys_system where sys_var_id in (");
                                foreach (string paramId in commParamList)
                                {
                                    string paramName = "@var_id_" + paramIndex++;
                                    sql.Append(paramName);
                                    sql.Append(",");
                                    cmd.Parameters.Add(new SQLiteParameter(paramName, paramId ?? String.Empty));
                                }
                                sql.Remove(sql.Length - 1, 1);
                                sql.Append(")");
                            }
                            // CommandTimeout is in seconds, so this allows a very long wait.
                            cmd.CommandTimeout = 30000;
                            cmd.CommandText = sql.ToString();
                            // @branch_no is bound to the terminal's PosId, which the save methods
                            // also write into branch_no.
                            cmd.Parameters.Add(new SQLiteParameter("@branch_no", settingParam.PosId));
                            SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
                            da.Fill(paramData);
                        }
                    }

                    // Rows from the terminal part come first in the SQL. A duplicate id from
                    // another row is ignored rather than overwriting the value, and rows with an
                    // empty id are skipped.
                    foreach (DataRow item in paramData.Rows)
                    {
                        string sys_var_id = StringHelper.TryToString(item["sys_var_id"], String.Empty);
                        string sys_var_value = StringHelper.TryToString(item["sys_var_value"], String.Empty);
                        if (!String.IsNullOrEmpty(sys_var_id) && !dicParams.ContainsKey(sys_var_id))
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
        /// zm9存储参数值专用数据库
        /// </summary>
        /// <param name="posParamList">存放终端需要的参数名称</param>
        /// <param name="commParamList">公用参数</param>
        /// <returns>已经存取的内容</returns>
        public Dictionary<String, String> B_LoadParamFromServerDb(List<String> posParamList, List<String> commParamList)
        {
            // Server counterpart of B_LoadParamFromLocalDb with the same SQL shape and PosId
            // branch filter, but it has no try/catch. Connection and query errors propagate to the
            // caller.
            SettingParam settingParam = McContext.GetMcContext().SParam;
            DataTable paramData = new DataTable();

            Dictionary<string, string> dicParams = new Dictionary<string, string>();
            if (posParamList != null && posParamList.Count > 0)
            {
                using (SqlConnection cn = new SqlConnection(settingParam.ServerConnStr))
                {
                    cn.Open();
                    using (SqlCommand cmd = cn.CreateCommand())
                    {
                        int paramIndex = 0;
                        StringBuilder sql = new StringBuilder();
                        sql.Append("select * from t_sys_system where branch_no = @branch_no and sys_var_id in (");
                        foreach (string paramId in posParamList)
                        {
                            string paramName = "@var_id_" + paramIndex++;
                            sql.Append(paramName);
                            sql.Append(",");
                            cmd.Parameters.Add(new SqlParameter(paramName, paramId ?? String.Empty));
                        }
                        // Removes the final comma; posParamList is non-empty here, so one exists.
                        sql.Remove(sql.Length - 1, 1);
                        sql.Append(")");
                        if (commParamList != null && commParamList.Count > 0)
                        {
                            sql.Append(" union select * from t_sys_system where sys_var_id in (");
                            foreach (string paramId in commParamList)
                            {
                                string paramName = "@var_id_" + paramIndex++;
                                sql.Append(paramName);
                                sql.Append(",");
                                cmd.Parameters.Add(new SqlParameter(paramName, paramId ?? String.Empty));
                            }
                            sql.Remove(sql.Length - 1, 1);
                            sql.Append(")");
                        }

                        cmd.CommandText = sql.ToString();
                        // Terminal rows are matched on PosId, the same value B_SaveParamToServerDb
                        // stores in branch_no.
                        cmd.Parameters.Add(new SqlParameter("@branch_no", settingParam.PosId));
                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        da.Fill(paramData);
                    }
                }

                // The first value seen for an id is kept and empty ids are dropped, as in the
                // local loader.
                foreach (DataRow item in paramData.Rows)
                {
                    string sys_var_id = StringHelper.TryToString(item["sys_var_id"], String.Empty);
                    string sys_var_value = StringHelper.TryToString(item["sys_var_value"], String.Empty);
                    if (!String.IsNullOrEmpty(sys_var_id) && !dicParams.ContainsKey(sys_var_id))
                    {
                        dicParams.Add(sys_var_id, sys_var_value);
                    }
                }
            }

            return dicParams;
        }

        public bool B_SaveParamToLocalDb(Dictionary<String, String> paramData)
        {
            // The dictionary key is written as sys_var_id and the value as sys_var_value, while
            // branch and operator come from the current settings.
            SettingParam settingParam = McContext.GetMcContext().SParam;
            bool haveSave = false;
            SQLiteTransaction tran = null;
            try
            {
                using (SQLiteConnection cn = new SQLiteConnection(settingParam.LocalConnStr))
                {
                    cn.Open();
                    SQLiteCommand cmd = cn.CreateCommand();
                    // All upserts share one transaction, so either every entry is stored or none
                    // is.
                    tran = cn.BeginTransaction();
                    cmd.Connection = cn;
                    cmd.Transaction = tran;

                    int index = 0;
                    SQLiteParameter[] parms;
                    string posId = settingParam.PosId;
                    string operId = settingParam.OperId;
                    foreach (var item in paramData)
                    {
                        // The SQL text is rebuilt each iteration because its parameter names
                        // change with index.
                        cmd.CommandText = B_GetInsertSqlForLocalDb(index);
                        parms = B_GetParameteForLocalDb(item.Key, item.Value,
                            posId, operId, index);

                        // Clearing is needed because the previous row's parameters have different
                        // names; they would otherwise pile up on the command.
                        cmd.Parameters.Clear();
                        foreach (SQLiteParameter p in parms)
                        {
                            cmd.Parameters.Add(p);
                        }

                        cmd.ExecuteNonQuery();
                        index++;
                    }

                    // Commit happens only after every ExecuteNonQuery call has succeeded. An empty
                    // dictionary commits nothing and still returns true.
                    tran.Commit();
                }

                haveSave = true;
            }
            catch (Exception ex)
            {
                if (tran != null)
                {
                    try
                    {
                        // Rollback errors are swallowed so the original exception is still the one
                        // that gets logged.
                        tran.Rollback();
                    }
                    catch (Exception)
                    {
                    }
                }

                LogWriter.WriteErrLog(ex);
            }

            return haveSave;
        }

        /// <summary>
        /// Same transactional flow as B_SaveParamToLocalDb against SQL Server, using the if-exists
        /// update/insert statement per entry.
        /// </summary>
        public bool B_SaveParamToServerDb(Dictionary<String, String> paramData)
        {
            SettingParam settingParam = McContext.GetMcContext().SParam;
            bool haveSave = false;
            SqlTransaction tran = null;
            try
            {
                using (SqlConnection cn = new SqlConnection(settingParam.ServerConnStr))
                {
                    cn.Open();
                    SqlCommand cmd = cn.CreateCommand();
                    tran = cn.BeginTransaction();
                    cmd.Connection = cn;
                    cmd.Transaction = tran;

                    int index = 0;
                    SqlParameter[] parms;
                    string posId = settingParam.PosId;
                    string operId = settingParam.OperId;
                    foreach (var item in paramData)
                    {
                        // The builder and parameter factory must get the same index so placeholder
                        // names line up, for example @oper_id_2 with @oper_id_2.
                        cmd.CommandText = B_GetInsertSqlForServerDb(index);
                        parms = B_GetParameteForServerDb(item.Key, item.Value,
                            posId, operId, index);

                        cmd.Parameters.Clear();
                        foreach (SqlParameter p in parms)
                        {
                            cmd.Parameters.Add(p);
                        }

                        cmd.ExecuteNonQuery();
                        index++;
                    }

                    // Commit is reached only when every entry has executed. Any exception skips it
                    // and leads to the rollback below.
                    tran.Commit();
                }

                haveSave = true;
            }
            catch (Exception ex)
            {
                if (tran != null)
                {
                    try
                    {
                        // A failed rollback is ignored so that the logged error is the one that
                        // stopped the save.
                        tran.Rollback();
                    }
                    catch (Exception)
                    {
                    }
                }

                LogWriter.WriteErrLog(ex);
            }

            return haveSave;
        }

        #region 文件存储参数值

        /// <summary>
        /// LocalConnStr is used here as a file path. When that file exists and dicParams has
        /// entries, the result has the same keys with every value set to an empty string.
        /// </summary>
        public Dictionary<string, string> S_LoadParamFromLocalFile(Dictionary<string, string> dicParams)
        {
            SettingParam settingParam = McContext.GetMcContext().SParam;
            Dictionary<string, string> dicParams2 = null;
            try
            {
                // Returns null, not an empty dictionary, when the file is missing, the input is
                // null or empty, or an exception occurs.
                if (File.Exists(settingParam.LocalConnStr) && dicParams != null && dicParams.Count > 0)
                {
                    dicParams2 = new Dictionary<string, string>();

                    foreach (var item in dicParams)
                    {
                        // The remove-then-add step keeps one entry per key; each key ends up with
                        // String.Empty.
                        if (dicParams2.ContainsKey(item.Key))
                        {
                            dicParams2.Remove(item.Key);
                        }
                        dicParams2.Add(item.Key, String.Empty);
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
        /// Loads only the given ids for one branch, with no common-parameter union. It filters on
        /// BranchNo rather than PosId, unlike the B_ loaders, and exceptions propagate to the
        /// caller.
        /// </summary>
        public Dictionary<string, string> S_LoadParamFromServerDb(List<string> posParamList)
        {
            SettingParam settingParam = McContext.GetMcContext().SParam;
            DataTable paramData = new DataTable();

            Dictionary<string, string> dicParams = new Dictionary<string, string>();
            if (posParamList != null && posParamList.Count > 0)
            {
                using (SqlConnection cn = new SqlConnection(settingParam.ServerConnStr))
                {
                    cn.Open();
                    using (SqlCommand cmd = cn.CreateCommand())
                    {
                        int paramIndex = 0;
                        StringBuilder sql = new StringBuilder();
                        sql.Append("select * from t_sys_system where branch_no = @branch_no and sys_var_id in (");
                        foreach (string paramId in posParamList)
                        {
                            string paramName = "@var_id_" + paramIndex++;
                            sql.Append(paramName);
                            sql.Append(",");
                            cmd.Parameters.Add(new SqlParameter(paramName, paramId ?? String.Empty));
                        }
                        // Drops the trailing comma; posParamList is non-empty in this branch.
                        sql.Remove(sql.Length - 1, 1);
                        sql.Append(")");

                        cmd.CommandText = sql.ToString();
                        cmd.Parameters.Add(new SqlParameter("@branch_no", settingParam.BranchNo));
                        SqlDataAdapter da = new SqlDataAdapter(cmd);
                        da.Fill(paramData);
                    }
                }

                // Keeps the first value per id and skips empty ids.
                foreach (DataRow item in paramData.Rows)
                {
                    string sys_var_id = StringHelper.TryToString(item["sys_var_id"], String.Empty);
                    string sys_var_value = StringHelper.TryToString(item["sys_var_value"], String.Empty);
                    if (!String.IsNullOrEmpty(sys_var_id) && !dicParams.ContainsKey(sys_var_id))
                    {
                        dicParams.Add(sys_var_id, sys_var_value);
                    }
                }
            }

            return dicParams;
        }

        /// <summary>
        /// The result reports only whether the file named by LocalConnStr exists and paramData is
        /// non-empty. No entry from paramData is written anywhere.
        /// </summary>
        public bool S_SaveParamToLocalFlie(Dictionary<string, string> paramData)
        {
            SettingParam settingParam = McContext.GetMcContext().SParam;
            bool haveSave = false;
            try
            {
                if (File.Exists(settingParam.LocalConnStr) && paramData != null && paramData.Count > 0)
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
        /// Writes full t_sys_system objects in one SQL Server transaction, one upsert per item, and
        /// returns false after a rollback on any error. A null list throws inside the try and also
        /// returns false.
        /// </summary>
        public bool S_SaveParamToServerDb(List<t_sys_system> paramData)
        {
            SettingParam settingParam = McContext.GetMcContext().SParam;
            bool haveSave = false;
            SqlTransaction tran = null;
            try
            {
                using (SqlConnection cn = new SqlConnection(settingParam.ServerConnStr))
                {
                    cn.Open();
                    SqlCommand cmd = cn.CreateCommand();
                    tran = cn.BeginTransaction();
                    cmd.Connection = cn;
                    cmd.Transaction = tran;

                    int index = 0;
                    SqlParameter[] parms;
                    // The item's own branch_no and oper_id are stored, not the values from the
                    // current settings.
                    foreach (t_sys_system item in paramData)
                    {
                        cmd.CommandText = S_GetInsertSqlForServerDb(index);
                        parms = S_GetParameteForServerDb(item, index);

                        cmd.Parameters.Clear();
                        foreach (SqlParameter p in parms)
                        {
                            cmd.Parameters.Add(p);
                        }

                        cmd.ExecuteNonQuery();
                        index++;
                    }

                    // Commits once all items have run; an empty list commits nothing and returns
                    // true.
                    tran.Commit();
                }

                haveSave = true;
            }
            catch (Exception ex)
            {
                if (tran != null)
                {
                    try
                    {
                        // Rollback errors are swallowed so the original exception is the one
                        // logged.
                        tran.Rollback();
                    }
                    catch (Exception)
                    {
                    }
                }

                LogWriter.WriteErrLog(ex);
            }

            return haveSave;
        }

        /// <summary>
        /// zm9存储参数值专用数据库
        /// </summary>
        private String S_GetInsertSqlForServerDb(int index)
        {
            // When a row for the branch and id exists, only the value and operator change. The
            // extra columns, from is_changed through sys_inited, are written only when a new row
            // is inserted.
            StringBuilder insertSql = new StringBuilder();
            insertSql.Append("if exists(SELECT sys_var_id FROM t_sys_system where branch_no = @branch_no{0} and sys_var_id =@sys_var_id{0}) ");
            insertSql.Append(" begin ");
            insertSql.Append("Update t_sys_system set sys_var_value = @sys_var_value{0},oper_id = @oper_id{0} where sys_var_id = @sys_var_id{0} and branch_no = @branch_no{0}");
            insertSql.Append(" end ");
            insertSql.Append("else ");
            insertSql.Append(" begin ");
            insertSql.Append("insert into t_sys_system(sys_var_id,sys_var_name,sys_var_value,is_changed,sys_var_desc,sys_ver_flag,sys_inited,");
            insertSql.Append("memo,branch_no,oper_id");
            insertSql.Append(") values (");
            insertSql.Append("@sys_var_id{0},@sys_var_name{0},@sys_var_value{0},@is_changed{0},@sys_var_desc{0},@sys_ver_flag{0},@sys_inited{0},");
            insertSql.Append("@memo{0},@branch_no{0},@oper_id{0}");
            insertSql.Append(") ");
            insertSql.Append(" end ");

            // The placeholder suffix must match S_GetParameteForServerDb for the same index.
            return String.Format(insertSql.ToString(), "_" + index);
        }

        private SqlParameter[] S_GetParameteForServerDb(t_sys_system item, int index)
        {
            // Null desc, sys_inited and memo values are sent as DBNull so they become SQL NULLs.
            // Other fields are passed as they are.
            SqlParameter[] parameters = {
					new SqlParameter("@sys_var_id_" + index, item.sys_var_id),					
					new SqlParameter("@sys_var_name_" + index, item.sys_var_name),					
					new SqlParameter("@sys_var_value_" + index, item.sys_var_value),					
					new SqlParameter("@is_changed_" + index, item.is_changed),					
					new SqlParameter("@sys_var_desc_" + index, item.sys_var_desc ?? (object)DBNull.Value),					
					new SqlParameter("@sys_ver_flag_" + index, item.sys_ver_flag),					
					new SqlParameter("@sys_inited_" + index, item.sys_inited ?? (object)DBNull.Value),					
					new SqlParameter("@memo_" + index, item.memo ?? (object)DBNull.Value),					
					new SqlParameter("@branch_no_" + index, item.branch_no),					
					new SqlParameter("@oper_id_" + index, item.oper_id)};
            return parameters;
        }
        #endregion

    }
}
