/*
 * Reads and writes matrices, results, biclusters and features in either a SQL Server or a SQL
 * Server Compact database, depending on the inherited Mode. Most methods get their own connection
 * from GetConnection and run their command inside a try block that logs and swallows errors. They
 * then close the connection and return what was gathered, or a null, zero or empty default.
 * Matrices are stored as the raw bytes of a double[,] (8 bytes per element) and bicluster index
 * lists as 4 bytes per int, both rebuilt with Buffer.BlockCopy. SaveResult chains the writers
 * (result row, biclusters, features, H and W matrices), while GetResult chains the readers.
 */
using BiClusteringCommon;
using Common;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Data.SqlServerCe;

namespace AspectAnalyzerCommon.Tools
{
    /// <summary>
    /// Class for databse operations. Inherits <see cref="DBCommon"/>.
    /// </summary>
    public class DBTools : DBCommon
    {
        #region Methods

        // Public Methods

        /// <summary>
        /// Creates an instance of <see cref="DBTools"/> class.
        /// </summary>
        /// <param name="source">IP Addres or Name of the server on which the database should be stored or is stored</param>
        /// <param name="DBName">Name of the database</param>
        /// <param name="user">Name of the user which wants to use <see cref="DBTools"/> class</param>
        /// <param name="password">User password</param>
        /// <param name="timeout">Timeout value for database operation</param>
        public DBTools(string source, string DBName, string user, string password, int timeout)
           : base(source, DBName, user, password, timeout)
        {
                
        }
        /// <summary>
        /// Creates an instance of <see cref="DBTools"/> class.
        /// </summary>
        /// <param name="SDFConnectionString">File name for SQLServer Compact Edition file (extension: .sdf)</param>
        public DBTools(string SDFConnectionString)
            : base(SDFConnectionString)
        {

        }
        /// <summary>
        /// Checks how many tasks should be made for a matrix with given identity
        /// </summary>
        /// <param name="ID">Identity of the matrix in database</param>
        /// <param name="NumOfResults">Threshold for request</param>
        /// <param name="aspect">Amount of biclusters to look after</param>
        /// <param name="Methods">All methods which should to be checked</param>
        /// <returns>a <see cref="List">List</see> of <see cref="ItemToCompute"/> items.</returns>
        public List<ItemToCompute> GetAllTasksForID(int ID, int NumOfResults, int aspect, List<int> Methods)
        {
            // Collects the work still needed for one matrix across several methods. Each method
            // goes through GetNumberOfResults with up_Threshold false, which yields an item only
            // when the stored result count is below NumOfResults. For example, with NumOfResults
            // 10, a method holding 7 results gives an item of 3, and a method holding 10 or more
            // gives null. Null items are left out, so the list can be shorter than Methods, or
            // empty.
            List<ItemToCompute> result = new List<ItemToCompute>();
            foreach (int method in Methods)
            {
                // aspect is passed straight through. A positive value limits the count to results
                // whose BicNum equals it, while zero or a negative value counts results of every
                // BicNum for that method and matrix. Every call opens and closes its own
                // connection, so a long Methods list means one round trip per method.
                ItemToCompute tempToCompute = GetNumberOfResults(ID, method, NumOfResults, false, aspect);
                if (tempToCompute != null)
                    result.Add(tempToCompute);
            }   
            return result;
        }
        /// <summary>
        /// Gets list of <see cref="DataListItem"/> detailed results
        /// </summary>
        /// <param name="Vmatrix">>Identity of the matrix in database</param>
        /// <param name="method">Identity of the method in database</param>
        /// <param name="k">Amount of aspects (biclusters)</param>
        /// <returns></returns>
        public List<DataListItem> GetDetailedResultsForVmatrix(int Vmatrix, int method, int k)
        {
            // Builds one DataListItem per result of the given matrix, method and bicluster count
            // k, carrying the minimum, average and maximum of ACV and of similarity over that
            // result's biclusters. The list stays empty when there is no connection, no matching
            // result or a failure.
            List<DataListItem> result = new List<DataListItem>();
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                string command = string.Format(" select r.id_result, MIN(b.ACV) as minimum, " +
                                               "AVG(b.ACV) as average, MAX(b.ACV) as maximium, MIN(b.similarity) as sminimum, " +
                                               "AVG(b.similarity) as saverage, MAX(b.similarity) as smaximium from RESULT r " +
                                               "left join BICLUSTER b on b.id_result = r.id_result where r.id_matrix = {0} " +
                                               "and id_method = {1} and r.BicNum = {2} group by r.id_result", Vmatrix, method, k);
                DbCommand comm = GetCommand(command, conn);
                
                try
                {
                    DbDataReader reader = comm.ExecuteReader();
                    // In SDF mode the HasRows test is skipped, but the while loop still stops as
                    // soon as Read returns false, so an empty result set gives an empty list in
                    // both modes.
                    if (Mode == SQLMode.SDF || reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            int id_result = Convert.ToInt32(reader["id_result"]);
                            double acv_avg = ToDoubleOrNaN(reader["average"]);
                            double acv_min = ToDoubleOrNaN(reader["minimum"]);
                            double acv_max = ToDoubleOrNaN(reader["maximium"]);
                            double sim_avg = ToDoubleOrNaN(reader["saverage"]);
                            double sim_min = ToDoubleOrNaN(reader["sminimum"]);
                            double sim_max = ToDoubleOrNaN(reader["smaximium"]);
                            result.Add(new DataListItem(id_result, method,acv_avg, acv_min,acv_max,sim_avg,sim_min,sim_max));
                        }
                    }
                    // The reader is closed here on the success path only. When ExecuteReader or a
                    // conversion throws, control jumps to the catch and then falls through to
                    // closing the connection, and the items added before the error are still
                    // returned.
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                catch (Exception ex)
                {
                    // The exception is logged with a timestamp and is not rethrown, so callers
                    // cannot tell a failure from an empty set except through the log.
                    Logger.Log(string.Format("{0} - GetVmatrixList: {1}", DateTime.Now, ex.Message), LogTypes.Error);
                }
                // The connection is closed on both the success and the failure path, because the
                // catch above does not rethrow.
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Gets list of <see cref="DataListItem"/> with groupped results
        /// </summary>
        /// <param name="Vmatrix">Identity of the matrix in database</param>
        /// <returns></returns>
        public List<DataListItem> GetGrouppedResultsForVmatrix(int Vmatrix)
        {
            // Summarises a matrix's results by method and bicluster count. The outer query yields
            // one row per (BicNum, id_method) pair with its result count. For each pair, a second
            // query computes the ACV minimum, average and maximum over all biclusters of those
            // results.
            List<DataListItem> result = new List<DataListItem>();
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                // Example: if method 2 has five results with BicNum 3 and two with BicNum 4, this
                // query returns the rows (2, 3, 5) and (2, 4, 2).
                string command = string.Format("select id_method, BicNum as k, COUNT(*) as num from RESULT where id_matrix = {0} group by BicNum, id_method", Vmatrix);
                DbCommand comm = GetCommand(command, conn);
                
                try
                {
                    DbDataReader reader = comm.ExecuteReader();
                    if (Mode == SQLMode.SDF || reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            int id_method = Convert.ToInt32(reader["id_method"]);
                            int k = Convert.ToInt32(reader["k"]);
                            int count = Convert.ToInt32(reader["num"]);
                            // The inner query selects the result ids through a subquery on the
                            // same method, matrix and BicNum as the outer row, so the ACV figures
                            // cover the biclusters of every result in the group together, not one
                            // result at a time.
                            string INcommand = string.Format("select AVG(ACV) as average, MIN(ACV) as minimum, MAX(ACV) as maximium from BICLUSTER where id_result in (select id_result from RESULT where id_method = {0} and id_matrix = {1} and BicNum = {2})", id_method, Vmatrix, k);
                            // The inner query runs on a fresh connection that the using blocks
                            // dispose after each group, so the outer reader keeps conn to itself
                            // while it is still being read.
                            using (DbConnection INconn = GetConnection())
                            using (DbDataReader INreader = GetCommand(INcommand, INconn).ExecuteReader())
                            {
                                // An aggregate without GROUP BY returns exactly one row, so a
                                // single Read is enough. When the group's results have no
                                // biclusters, the three values are NULL and become NaN.
                                INreader.Read();
                                double avg = ToDoubleOrNaN(INreader["average"]);
                                double min = ToDoubleOrNaN(INreader["minimum"]);
                                double max = ToDoubleOrNaN(INreader["maximium"]);
                                // This DataListItem overload receives the method id, the bicluster
                                // count k, the number of results in the group and the ACV average,
                                // minimum and maximum, in that order.
                                result.Add(new DataListItem(id_method, k, count, avg, min,max));
                            }
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                catch (Exception ex)
                {
                    Logger.Log(string.Format("{0} - GetVmatrixList: {1}", DateTime.Now, ex.Message), LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Gets a list of all matrices.
        /// </summary>
        /// <returns>a <see cref="List">List</see> of <see cref="DataListItem"/> items.</returns>
        public List<DataListItem> GetVmatrixList()
        {
            // Lists every matrix whose id_matrix_type equals MatrixType.V, with its dimensions,
            // name, group and number of stored results.
            List<DataListItem> result = new List<DataListItem>();
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                // This first assignment is replaced by one of the two branches below. In MSSQL
                // mode the result count comes from a correlated subquery in the same statement. In
                // the other mode the plain select is used and the count is fetched per row further
                // down.
                string command = "SELECT m.id_matrix, dim1, dim2, name, [group], ( SELECT COUNT(r.id_result) FROM RESULT r WHERE r.id_matrix = m.id_matrix ) as results FROM MATRIX m WHERE id_matrix_type = " + (int)MatrixType.V;
                if (Mode == SQLMode.MSSQL)
                    command = "SELECT m.id_matrix, dim1, dim2, name, [group], ( SELECT COUNT(r.id_result) FROM RESULT r WHERE r.id_matrix = m.id_matrix ) as results FROM MATRIX m WHERE id_matrix_type = " + (int)MatrixType.V;
                else
                    command = "SELECT m.id_matrix, dim1, dim2, name, [group] FROM MATRIX m WHERE id_matrix_type = " + (int)MatrixType.V;
                DbCommand comm = GetCommand(command, conn);
                
                try
                {
                    DbDataReader reader = comm.ExecuteReader();
                    if (Mode == SQLMode.SDF || reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            int id = Convert.ToInt32(reader["id_matrix"]);
                            int dim1 = Convert.ToInt32(reader["dim1"]);
                            int dim2 = Convert.ToInt32(reader["dim2"]);
                            string name = Convert.ToString(reader["name"]);
                            // The group column is read under the key "group". In the SQL it is
                            // bracketed as [group] because group is a reserved word.
                            string group = Convert.ToString(reader["group"]);
                            int resultsCNT = 0;
                            if(Mode == SQLMode.MSSQL)
                                resultsCNT = Convert.ToInt32(reader["results"]);
                            else
                            {
                                // In the non-MSSQL mode, a second reader is opened on the same
                                // connection while the outer reader is still open. It reads the
                                // single COUNT row, which is 0 for a matrix without results, and
                                // is closed at once. This costs one extra query per listed matrix.
                                command = "SELECT COUNT(id_result) as results FROM RESULT WHERE id_matrix = " + id;
                                DbDataReader INreader = GetCommand(command, conn).ExecuteReader();
                                INreader.Read();
                                resultsCNT = Convert.ToInt32(INreader["results"]);
                                INreader.Close();
                            }
                            // This DataListItem overload takes the id, name, group, both
                            // dimensions and the result count. Name and group are not trimmed
                            // here, unlike in GetMatrix.
                            result.Add(new DataListItem(id, name, group, dim1, dim2, resultsCNT));
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                catch (Exception ex)
                {
                    Logger.Log(DateTime.Now.ToString() + " - GetVmatrixList: " + ex.Message, LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Gets the NMF in form of <see cref="BiClusteringTask"/> for a given matrix and result ID.
        /// </summary>
        /// <param name="Vmatrix">matrix ID</param>
        /// <param name="id_result">Result ID</param>
        /// <returns><see cref="BiClusteringCommon.BiclusteringTask"/> object</returns>
        public BiclusteringTask GetNMF(int Vmatrix, int id_result)
        {
            // Rebuilds the factorisation stored for one result. It finds the ids of the W and H
            // matrices attached to id_result, then builds an NMF from the V matrix with
            // Methods.Unknown and loads H and W into it. It returns null when either factor is
            // missing, when the lookup fails or when no connection is available.
            NMFs.NMF result = null;
            // Nullable ids record whether a row of each type was seen. Rows of other matrix types
            // attached to the result are ignored.
            int? id_w = null, id_h = null;
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                string command = "SELECT id_matrix, id_matrix_type, dim1, dim2, data " +
                                 "FROM MATRIX " +
                                 "WHERE id_result = " + id_result;
                DbCommand comm = GetCommand(command, conn);
                
                try
                {
                    DbDataReader reader = comm.ExecuteReader();
                    if (Mode == SQLMode.SDF || reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            int Type = Convert.ToInt32(reader["id_matrix_type"]);
                            // If several rows share a type, the last one read wins, because each
                            // match overwrites the stored id.
                            if (Type == (int)MatrixType.W)
                                id_w = Convert.ToInt32(reader["id_matrix"]);
                            else if (Type == (int)MatrixType.H)
                                id_h = Convert.ToInt32(reader["id_matrix"]);
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                catch (Exception ex)
                {
                    Logger.Log(DateTime.Now.ToString() + " - GetNMF: " + ex.Message, LogTypes.Error);

                }
                // This step also runs after a logged failure, using whatever ids were gathered.
                // GetMatrix and GetMatrixData each open their own connections, so conn only stays
                // open until the end of this block.
                if (id_h.HasValue && id_w.HasValue)
                {
                    // The V matrix comes from Vmatrix as passed by the caller, not from the result
                    // row, so the caller must pass the matrix that the result belongs to.
                    result = new NMFs.NMF(GetMatrix(Vmatrix), Methods.Unknown);
                    result.AddHmatrix(GetMatrixData(id_h.Value));
                    result.AddWmatrix(GetMatrixData(id_w.Value));
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Gets ID's of all results
        /// </summary>
        /// <returns>List of <see cref="List">List</see> </returns>
        public List<int> GetAllResultsID()
        {
            // Returns the ids of every row in RESULT, in the order the database returns them. The
            // list is empty when there is no connection or the query fails.
            List<int> result = new List<int>();
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                string command = "SELECT id_result FROM RESULT";
                DbCommand comm = GetCommand(command, conn);
                
                try
                {
                    // CommandBehavior.SingleResult asks the provider for one result set only,
                    // which is all this single-statement query produces.
                    DbDataReader reader = comm.ExecuteReader(CommandBehavior.SingleResult);
                    if (Mode == SQLMode.SDF || reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            int id = Convert.ToInt32(reader["id_result"]);
                            result.Add(id);
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                catch (Exception ex)
                {
                    Logger.Log(DateTime.Now.ToString() + " - GetAllResultsID: " + ex.Message, LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }

        public BiclusteringTask GetSpecificResult()
        {
            return null;
        }
        /// <summary>
        /// Obtains a result from database.
        /// </summary>
        /// <param name="IDResult">>Identity of the result in database</param>
        /// <param name="VmatrixID">Identity of the matrix in database</param>
        /// <param name="WithMatrices">indicates if use should get the H and W matrices</param>
        /// <param name="Method">Method of decomposition</param>
        /// <returns>a <see cref="List">List</see> of <see cref="BiClusteringCommon.BiclusteringTask"/> items.</returns>
        public List<BiclusteringTask> GetResult( int? IDResult, int? VmatrixID, bool WithMatrices, Methods? Method, int? DbK)
        {
            // Loads results as NMF tasks. It reads one joined row per feature of each selected
            // result and groups consecutive rows by id_result into a task. Each task gets its V
            // matrix, its number of expected biclusters, its features, its found biclusters and
            // the matrix's expected biclusters. It optionally attaches the stored H and W
            // matrices.
            List<BiclusteringTask> result = new List<BiclusteringTask>();
            // The left outer join keeps results without features. Such a result yields a single
            // row whose FEATURE columns are NULL, and it is still turned into a task further down.
            string command = "SELECT " +
                                "RESULT.id_result as id_result, " +
                                "RESULT.id_method as id_method, " +
                                "RESULT.id_matrix as id_matrix, " +
                                "FEATURE.id_feature as id_feature, " +
                                "FEATURE.value as value, " +
                                "FEATURE.id_feature_type as id_type, " +
                                "FEATURE.[index] as [index] " +
                            "FROM (RESULT LEFT OUTER JOIN FEATURE ON RESULT.id_result = FEATURE.id_result)";
            // The filters have a fixed precedence. IDResult alone wins; otherwise matrix and
            // method together; otherwise either one of them; otherwise no filter. When IDResult is
            // given, VmatrixID and Method do not narrow the query.
            if (IDResult.HasValue)
                command += string.Format(" WHERE RESULT.id_result = {0}", IDResult.Value);
            else if (VmatrixID.HasValue && Method.HasValue)
                command += string.Format(" WHERE RESULT.id_matrix = {0} and RESULT.id_method = {1}", VmatrixID.Value, (int)Method.Value);
            else if (VmatrixID.HasValue)
                command += string.Format(" WHERE RESULT.id_matrix = {0}", VmatrixID.Value);
            else if (Method.HasValue)
                command += string.Format(" WHERE RESULT.id_method = {0}", (int)Method.Value);
            // The AND/WHERE choice mirrors the chain above, which writes a WHERE clause whenever
            // any of the three filters is set. Example: VmatrixID 5, no method and DbK 3 produce
            // "WHERE RESULT.id_matrix = 5 AND RESULT.BicNum = 3". With only DbK 3 set, the text is
            // "WHERE RESULT.BicNum = 3".
            if (DbK.HasValue)
                command += string.Format(" {0} RESULT.BicNum = {1}", IDResult.HasValue || VmatrixID.HasValue || Method.HasValue ? "AND" : "WHERE", DbK.Value);
            // The grouping loop depends on this ordering. It treats a change of id_result between
            // neighbouring rows as the end of a task, so unordered rows would split one result
            // into several tasks.
            command += " ORDER BY RESULT.id_result";
            // ExecuteSelectCommand comes from the base class and returns a DataTable. When it
            // returns null, the list stays empty and is returned as is.
            DataTable reader = ExecuteSelectCommand(command, "GetResult");
            BiclusteringTask newResult = null;
            if (reader != null)
            {
                for (int i = 0; i < reader.Rows.Count; i++)
                {
                    int id_result = Convert.ToInt32(reader.Rows[i]["id_result"]);
                    Methods id_method = (Methods)Convert.ToInt32(reader.Rows[i]["id_method"]);
                    int id_matrix = Convert.ToInt32(reader.Rows[i]["id_matrix"]);
                    // A new id_result means the previous task is complete. Its found biclusters
                    // (those with its result id) and its matrix's expected biclusters (those with
                    // a null result id) are loaded, and the task is added.
                    if (newResult != null && newResult.IdResult != id_result)
                    {
                        // The Count checks load biclusters only into lists that are still empty,
                        // so biclusters already present on the task are not added a second time.
                        if (newResult.FoundedBiclusters.Count == 0)
                            newResult.FoundedBiclusters.AddRange(GetBiclusters(newResult.DataMatrixID, newResult.IdResult));
                        if (newResult.ExpectedBiclusters.Count == 0)
                            newResult.ExpectedBiclusters.AddRange(GetBiclusters(newResult.DataMatrixID, null));
                        result.Add(newResult);
                        newResult = null;
                    }
                    if (newResult == null)
                    {
                        // The task is created on the first row of a result. GetMatrix fetches the
                        // V matrix on its own connection, and the NumberOfBiClusters parameter is
                        // set to the count of the matrix's expected biclusters.
                        newResult = new NMFs.NMF(GetMatrix(id_matrix), id_method);
                        (newResult as NMFs.NMF).ParseParameters(new List<Tuple<MethodsParameters,object>>() {new Tuple<MethodsParameters,object>(MethodsParameters.NumberOfBiClusters,GetNumberOfBiclusters(id_matrix).Value)});
                        // The id is set here so that the comparison at the top of the loop can
                        // recognise the next result's first row.
                        newResult.IdResult = id_result;
                    }
                    // A NULL value marks the placeholder row of a result without features, and a
                    // feature saved as NaN is also stored as NULL by SaveFeatures. These rows add
                    // no FeatureResult.
                    if (reader.Rows[i]["value"] != DBNull.Value)
                    {
                        double value = Convert.ToDouble(reader.Rows[i]["value"]);
                        int type = Convert.ToInt32(reader.Rows[i]["id_type"]);
                        int id_number = Convert.ToInt32(reader.Rows[i]["index"]);
                        int id_feature = Convert.ToInt32(reader.Rows[i]["id_feature"]);
                        // Each feature keeps its database id and index, so a later SaveFeatures
                        // call on the same objects updates these rows rather than inserting new
                        // ones.
                        newResult.Features.Add(new FeatureResult((FetureType)type, value) { IndexNbr = id_number, IdFeature = id_feature, IdResult = newResult.IdResult });
                    }
                }
                // The last result never sees an id change inside the loop, so it is completed here
                // in the same way.
                if (newResult != null)
                {
                    if (newResult.FoundedBiclusters.Count == 0)
                        newResult.FoundedBiclusters.AddRange(GetBiclusters(newResult.DataMatrixID, newResult.IdResult));
                    if (newResult.ExpectedBiclusters.Count == 0)
                        newResult.ExpectedBiclusters.AddRange(GetBiclusters(newResult.DataMatrixID, null));
                    result.Add(newResult);
                }

                // When nothing matched, the method returns before building any matrix query.
                if (result.Count == 0)
                    return result;
                if (WithMatrices)
                {
                    // The ids of the assembled tasks are queued for batched MATRIX queries. IDs
                    // starts empty, so the Trim on the next line leaves it unchanged.
                    Queue<int> IDsToSend = new Queue<int>();
                    string IDs = "";
                    for (int i = 0; i < result.Count; i++)
                    {
                        if (result[i].IdResult.HasValue)
                            IDsToSend.Enqueue(result[i].IdResult.Value);
                    }
                    IDs = IDs.Trim(new char[] { ',' });
                    DataTable matrices = null;
                    // With no filter at all, every matrix attached to any result is loaded in one
                    // query instead of through IN lists.
                    if (!VmatrixID.HasValue && !IDResult.HasValue && !Method.HasValue && !DbK.HasValue)
                        matrices = ExecuteSelectCommand("SELECT * FROM MATRIX WHERE id_result is not null", "GetResult");
                    else
                    {
                        // Ids are sent in batches of at most 10000 per IN list. A counter counts
                        // the ids appended to IDs, and when it reaches 10000 the next pass sends
                        // the batch and resets it instead of dequeuing. Example: 25000 ids produce
                        // two batches of 10000 inside the loop, and the remaining 5000 are sent
                        // after it. Each batch's table is merged into matrices.
                        int howManyToSend = 0;
                        while (IDsToSend.Count > 0)
                        {
                            if (howManyToSend < 10000)
                            {
                                IDs += IDsToSend.Dequeue() + ",";
                                howManyToSend++;
                            }
                            else
                            {
                                IDs = IDs.Trim(new char[] { ',' });
                                if(matrices == null)
                                    matrices = ExecuteSelectCommand(string.Format("SELECT * FROM MATRIX WHERE id_result IN ({0})", IDs), "GetResult");
                                else
                                    matrices.Merge(ExecuteSelectCommand(string.Format("SELECT * FROM MATRIX WHERE id_result IN ({0})", IDs), "GetResult"));
                                howManyToSend = 0;
                                IDs = "";
                            }
                        }
                        // Sends the last partial batch, or the only batch when there were 10000
                        // ids or fewer.
                        if (IDs.Length > 0)
                        {
                            IDs = IDs.Trim(new char[] { ',' });
                            if (matrices == null)
                                matrices = ExecuteSelectCommand(string.Format("SELECT * FROM MATRIX WHERE id_result IN ({0})", IDs), "GetResult");
                            else
                                matrices.Merge(ExecuteSelectCommand(string.Format("SELECT * FROM MATRIX WHERE id_result IN ({0})", IDs), "GetResult"));
                        }
                    }
                    
                    // For each matrix row, the task with the same id_result is looked up. The H or
                    // W blob is decoded only while that slot is still null, so the first row of
                    // each type for a result is used and later ones are skipped.
                    for (int i = 0; i < matrices.Rows.Count; i++)
                    {
                        MatrixType Type = (MatrixType)Convert.ToInt32(matrices.Rows[i]["id_matrix_type"]);
                        int ID = Convert.ToInt32(matrices.Rows[i]["id_result"]);
                        newResult = result.Find(find => find.IdResult == ID);
                        if (Type == MatrixType.H && (newResult as NMFs.NMF).Hmatrix == null)
                        {
                            int dim1 = Convert.ToInt32(matrices.Rows[i]["dim1"]);
                            int dim2 = Convert.ToInt32(matrices.Rows[i]["dim2"]);
                            byte[] data = (byte[])matrices.Rows[i]["data"];
                            double[,] Hmatrix = new double[dim1, dim2];
                            // The blob holds the doubles in row-major order, 8 bytes each, as
                            // SaveMatrixData writes them. A 2 x 3 matrix is 48 bytes. BlockCopy
                            // fills the array from its first element, so dim1 and dim2 must
                            // describe the stored data.
                            Buffer.BlockCopy(data, 0, Hmatrix, 0, data.Length);
                            (newResult as NMFs.NMF).AddHmatrix(Hmatrix);
                        }
                        else if (Type == MatrixType.W && (newResult as NMFs.NMF).Wmatrix == null)
                        {
                            int dim1 = Convert.ToInt32(matrices.Rows[i]["dim1"]);
                            int dim2 = Convert.ToInt32(matrices.Rows[i]["dim2"]);
                            byte[] data = (byte[])matrices.Rows[i]["data"];
                            double[,] Wmatrix = new double[dim1, dim2];
                            Buffer.BlockCopy(data, 0, Wmatrix, 0, data.Length);
                            (newResult as NMFs.NMF).AddWmatrix(Wmatrix);
                        }
                    }
                    
                }

            }
            return result;
        }
        /// <summary>
        /// Saves a list of <see cref="FeatureResult"/> in database under result indicated by <see cref="FeatureResult.IdResult"/>.
        /// </summary>
        /// <param name="Features">Features to save</param>
        /// <returns>a <see cref="List">List</see> of <see cref="Nullable">Int</see> items indicating wheter save was sucesfull or not.</returns>
        public List<int?> SaveFeatures(List<FeatureResult> Features)
        {
            // Writes each feature as an INSERT when IdFeature is unset and as an UPDATE when it is
            // set, all over one connection. For each processed feature it appends the new
            // identity, the existing IdFeature, or null when the command throws.
            List<int?> Indexes = new  List<int?>();
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                for (int i = 0; i < Features.Count; i++)
                {
                    // IdResult.Value is read for every feature, so each feature needs a result id
                    // before this call. SaveResult assigns it just before calling.
                    string command = "INSERT INTO [FEATURE] ([id_result], [index], [value], [id_feature_type]) VALUES (@idresult, @index, @value, @type);";
                    if (Features[i].IdFeature.HasValue)
                        command = "UPDATE FEATURE SET [id_result] = @idresult, [index] = @index, [value] = @value, [id_feature_type] = @type WHERE id_feature = @IdFeature;";
                    DbCommand comm;
                    if (Mode == SQLMode.MSSQL)
                    {
                        comm = new SqlCommand(command, conn as SqlConnection);
                        (comm as SqlCommand).Parameters.Add("@idresult", SqlDbType.Int, 4).Value = Features[i].IdResult.Value;
                        (comm as SqlCommand).Parameters.Add("@index", SqlDbType.Int, 4).Value = Features[i].IndexNbr;
                        // NaN is written as NULL. GetDetailedResultsForVmatrix and
                        // GetGrouppedResultsForVmatrix read NULL aggregates back as NaN, while
                        // GetResult skips NULL feature values.
                        if (double.IsNaN(Features[i].value))
                            (comm as SqlCommand).Parameters.Add("@value", SqlDbType.Real, 8).Value = DBNull.Value;
                        else
                            (comm as SqlCommand).Parameters.Add("@value", SqlDbType.Real, 8).Value = Features[i].value;
                        (comm as SqlCommand).Parameters.Add("@type", SqlDbType.Int, 4).Value = Features[i].type;
                        if (Features[i].IdFeature.HasValue)
                            (comm as SqlCommand).Parameters.Add("@IdFeature", SqlDbType.Int, 4).Value = Features[i].IdFeature.Value;
                        else
                        {
                            // For an insert on SQL Server, a SELECT of SCOPE_IDENTITY() is
                            // appended so the same batch returns the new id as a one-row result
                            // set named NewID. The command text is reassigned because comm was
                            // created with the text before this append.
                            command += " SELECT NewID = SCOPE_IDENTITY ();";
                            comm.CommandText = command;
                        }
                    }
                    else
                    {
                        // The Compact branch adds the same parameters but does not append the
                        // identity select. The new id is fetched by a separate statement after the
                        // insert.
                        comm = new SqlCeCommand(command, conn as SqlCeConnection);
                        (comm as SqlCeCommand).Parameters.Add("@idresult", SqlDbType.Int, 4).Value = Features[i].IdResult.Value;
                        (comm as SqlCeCommand).Parameters.Add("@index", SqlDbType.Int, 4).Value = Features[i].IndexNbr;
                        if (double.IsNaN(Features[i].value))
                            (comm as SqlCeCommand).Parameters.Add("@value", SqlDbType.Real, 8).Value = DBNull.Value;
                        else
                            (comm as SqlCeCommand).Parameters.Add("@value", SqlDbType.Real, 8).Value = Features[i].value;
                        (comm as SqlCeCommand).Parameters.Add("@type", SqlDbType.Int, 4).Value = Features[i].type;
                        if (Features[i].IdFeature.HasValue)
                            (comm as SqlCeCommand).Parameters.Add("@IdFeature", SqlDbType.Int, 4).Value = Features[i].IdFeature.Value;
                    }
                    
                    try
                    {
                        // The command timeout is taken from the connection's timeout, so writes
                        // have the same limit as the connection attempt.
                        comm.CommandTimeout = conn.ConnectionTimeout;
                        // ExecuteReader is used for updates as well, so that the SQL Server insert
                        // batch can hand back its NewID row.
                        DbDataReader reader = comm.ExecuteReader();
                        if (!Features[i].IdFeature.HasValue)
                        {
                            if (Mode == SQLMode.MSSQL)
                            {
                                if (Mode == SQLMode.SDF || reader.HasRows)
                                {
                                    reader.Read();
                                    Indexes.Add(Convert.ToInt32(reader["NewID"]));
                                }
                            }
                            else
                            {
                                // In Compact mode, SELECT @@IDENTITY runs as a new command on the
                                // same connection, right after the insert and while its reader is
                                // still open. It therefore reports the identity that insert
                                // generated.
                                command = "SELECT @@IDENTITY";
                                comm = new SqlCeCommand(command, conn as SqlCeConnection);
                                Indexes.Add(Convert.ToInt32(comm.ExecuteScalar()));
                            }
                        }
                        else
                        {
                            // An update returns the id it was given, so a caller can handle
                            // inserted and updated features alike.
                            Indexes.Add(Features[i].IdFeature.Value);
                        }
                        reader.Close();
                        reader.Dispose();
                        reader = null;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(string.Format("{0} - SaveFeatures: {1}", DateTime.Now, ex.Message), LogTypes.Error);
                        // The null entry keeps the failed feature's place in the returned list.
                        Indexes.Add(null);
                    }
                }
                // The connection is shared by the whole loop and closed once all features have
                // been tried.
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return Indexes;
        }
        /// <summary>
        /// Saves a given list of biclusters. If operation was sucessful method returns a list containing biclusters ID's
        /// </summary>
        /// <param name="biclusters">List of biclusters for saving</param>
        /// <param name="IdMatrix">Identity of the matrix in database</param>
        /// <param name="IdResult">Identity of the result in database</param>
        /// <returns>a <see cref="List">List</see> of <see cref="Nullable">Int</see> items indicating wheter save was sucesfull or not.</returns>
        public List<int?> SaveBiclusters(List<Bicluster> biclusters, int IdMatrix, int? IdResult)
        {
            // Writes each bicluster's two index lists as binary blobs, plus its similarity and
            // ACV, under the given matrix. IdResult null stores the rows with a NULL id_result,
            // which is how GetBiclusters and GetNumberOfBiclusters recognise a matrix's expected
            // biclusters.
            List<int?> Indexes = new List<int?>();
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                for (int i = 0; i < biclusters.Count; i++)
                {
                    // Each int becomes 4 bytes in machine byte order. Example: cluster1 holding 3,
                    // 7 and 9 gives a 12-byte blob, and GetBiclusters turns it back into three
                    // ints by dividing the length by 4.
                    byte[] cluster1 = new byte[4 * biclusters[i].cluster1.Count];
                    Buffer.BlockCopy(biclusters[i].cluster1.ToArray(), 0, cluster1, 0, 4 * biclusters[i].cluster1.Count);
                    byte[] cluster2 = new byte[4 * biclusters[i].cluster2.Count];
                    Buffer.BlockCopy(biclusters[i].cluster2.ToArray(), 0, cluster2, 0, 4 * biclusters[i].cluster2.Count);
                    string command = "INSERT INTO BICLUSTER ([id_matrix], [id_result], [index_nbr], [cluster1], [cluster2], [similarity], [ACV]) VALUES (@idmatrix, @idresult, @index, @cluster1, @cluster2, @simi, @ACV);";
                    // A bicluster that already has an id updates its row in place. All its columns
                    // are overwritten, including the matrix, the result and index_nbr.
                    if (biclusters[i].IdBicluster.HasValue)
                        command = "UPDATE BICLUSTER SET [id_matrix] = @idmatrix, [id_result] = @idresult, [index_nbr] = @index, [cluster1] = @cluster1, [cluster2] = @cluster2, [similarity] = @simi, [ACV] = @ACV WHERE id_bicluster = @IdBicluster;";
                    DbCommand comm;
                    if (Mode == SQLMode.MSSQL)
                    {
                        comm = new SqlCommand(command, conn as SqlConnection);
                        (comm as SqlCommand).Parameters.Add("@idmatrix", SqlDbType.Int, 4).Value = IdMatrix;
                        // A missing result id is sent as DBNull so the stored row has NULL in
                        // id_result.
                        if (IdResult.HasValue)
                            (comm as SqlCommand).Parameters.Add("@idresult", SqlDbType.Int, 4).Value = IdResult.Value;
                        else
                            (comm as SqlCommand).Parameters.Add("@idresult", SqlDbType.Int, 4).Value = DBNull.Value;
                        (comm as SqlCommand).Parameters.Add("@index", SqlDbType.Int, 4).Value = i;
                        // Null similarity or ACV values are stored as NULL. GetBiclusters maps
                        // them back to null.
                        if (biclusters[i].Similarity.HasValue)
                            (comm as SqlCommand).Parameters.Add("@simi", SqlDbType.Real, 8).Value = biclusters[i].Similarity.Value;
                        else
                            (comm as SqlCommand).Parameters.Add("@simi", SqlDbType.Real, 8).Value = DBNull.Value;
                        if (biclusters[i].ACV.HasValue)
                            (comm as SqlCommand).Parameters.Add("@ACV", SqlDbType.Real, 8).Value = biclusters[i].ACV.Value;
                        else
                            (comm as SqlCommand).Parameters.Add("@ACV", SqlDbType.Real, 8).Value = DBNull.Value;
                        (comm as SqlCommand).Parameters.Add("@cluster1", SqlDbType.VarBinary, cluster1.Length).Value = cluster1;
                        (comm as SqlCommand).Parameters.Add("@cluster2", SqlDbType.VarBinary, cluster2.Length).Value = cluster2;
                        if (biclusters[i].IdBicluster.HasValue)
                            (comm as SqlCommand).Parameters.Add("@IdBicluster", SqlDbType.Int, 4).Value = biclusters[i].IdBicluster.Value;
                        else
                        {
                            command += " SELECT NewID = SCOPE_IDENTITY ();";
                            comm.CommandText = command;
                        }
                    }
                    else
                    {
                        // The Compact branch sends the blobs as SqlDbType.Image, where the SQL
                        // Server branch uses VarBinary, and it appends no identity select.
                        comm = new SqlCeCommand(command, conn as SqlCeConnection);
                        (comm as SqlCeCommand).Parameters.Add("@idmatrix", SqlDbType.Int, 4).Value = IdMatrix;
                        if (IdResult.HasValue)
                            (comm as SqlCeCommand).Parameters.Add("@idresult", SqlDbType.Int, 4).Value = IdResult.Value;
                        else
                            (comm as SqlCeCommand).Parameters.Add("@idresult", SqlDbType.Int, 4).Value = DBNull.Value;

                        (comm as SqlCeCommand).Parameters.Add("@index", SqlDbType.Int, 4).Value = i;
                        if (biclusters[i].Similarity.HasValue)
                            (comm as SqlCeCommand).Parameters.Add("@simi", SqlDbType.Real, 8).Value = biclusters[i].Similarity.Value;
                        else
                            (comm as SqlCeCommand).Parameters.Add("@simi", SqlDbType.Real, 8).Value = DBNull.Value;
                        if (biclusters[i].ACV.HasValue)
                            (comm as SqlCeCommand).Parameters.Add("@ACV", SqlDbType.Real, 8).Value = biclusters[i].ACV.Value;
                        else
                            (comm as SqlCeCommand).Parameters.Add("@ACV", SqlDbType.Real, 8).Value = DBNull.Value;
                        (comm as SqlCeCommand).Parameters.Add("@cluster1", SqlDbType.Image, cluster1.Length).Value = cluster1;
                        (comm as SqlCeCommand).Parameters.Add("@cluster2", SqlDbType.Image, cluster2.Length).Value = cluster2;
                        if (biclusters[i].IdBicluster.HasValue)
                            (comm as SqlCeCommand).Parameters.Add("@IdBicluster", SqlDbType.Int, 4).Value = biclusters[i].IdBicluster.Value;
                    }
                    try
                    {
                        comm.CommandTimeout = conn.ConnectionTimeout;
                        DbDataReader reader = comm.ExecuteReader();
                        // Only inserts need a new id. Updates report the id they already carry.
                        if (!biclusters[i].IdBicluster.HasValue)
                        {
                            if (Mode == SQLMode.MSSQL)
                            {
                                if (Mode == SQLMode.SDF || reader.HasRows)
                                {
                                    reader.Read();
                                    Indexes.Add(Convert.ToInt32(reader["NewID"]));
                                }
                            }
                            else
                            {
                                // Same as in SaveFeatures: @@IDENTITY on the same connection
                                // returns the id of the insert just run.
                                command = "SELECT @@IDENTITY";
                                comm = new SqlCeCommand(command, conn as SqlCeConnection);
                                Indexes.Add(Convert.ToInt32(comm.ExecuteScalar()));
                            }
                        }
                        else
                        {
                            Indexes.Add(biclusters[i].IdBicluster.Value);
                        }
                        reader.Close();
                        reader.Dispose();
                        reader = null;
                    }
                    catch (Exception ex)
                    {
                        // Unlike SaveFeatures, a failed bicluster adds no null entry, so the
                        // returned list can be shorter than the input and its positions no longer
                        // match the input.
                        Logger.Log(string.Format("{0} - SaveBiclusters: {1}", DateTime.Now, ex.Message), LogTypes.Error);
                    }
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return Indexes;
        }
        /// <summary>
        /// Gets a list of <see cref="Bicluster"/> for given result
        /// </summary>
        /// <param name="IDVmatrix"></param>
        /// <param name="IdResult"></param>
        /// <returns></returns>
        public List<Bicluster> GetBiclusters(int IDVmatrix, int? IdResult)
        {
            // Reads the biclusters of a matrix. With IdResult set, it returns those found by that
            // result; with null, it returns the matrix's expected biclusters stored with no
            // result. The list is empty on failure or when there is no connection.
            List<Bicluster> result = new List<Bicluster>();
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                string command = "SELECT id_bicluster, cluster1, cluster2, similarity, ACV FROM BICLUSTER WHERE id_matrix = " + IDVmatrix;
                if (IdResult.HasValue)
                    command = string.Format("{0} and id_result = {1}", command, IdResult.Value);
                else
                    command = string.Format("{0} and id_result is null", command);
                DbCommand comm = GetCommand(command, conn);
                
                try
                {
                    DbDataReader reader = comm.ExecuteReader();
                    if (Mode == SQLMode.SDF || reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // The blob is cast straight to byte[], so a NULL cluster column would
                            // make the cast throw; the catch would then end the read with the
                            // items gathered so far.
                            byte[] cluster1 = (byte[])reader["cluster1"];
                            // The int count is the blob length divided by 4. Example: a 20-byte
                            // blob gives 5 indices.
                            int[] cluster1B = new int[cluster1.Length / 4];
                            Buffer.BlockCopy(cluster1, 0, cluster1B, 0, cluster1.Length);
                            byte[] cluster2 = (byte[])reader["cluster2"];
                            int[] cluster2B = new int[cluster2.Length / 4];
                            Buffer.BlockCopy(cluster2, 0, cluster2B, 0, cluster2.Length);
                            // Similarity and ACV stay null when the column is NULL, which keeps a
                            // missing value apart from a stored zero.
                            double? similarity = null;
                            double? ACV = null;
                            if (reader["similarity"] != DBNull.Value)
                                similarity = Convert.ToDouble(reader["similarity"]);
                            if (reader["ACV"] != DBNull.Value)
                                ACV = Convert.ToDouble(reader["ACV"]);
                            // The Bicluster constructor takes ACV before similarity, the reverse
                            // of the column order in the query.
                            Bicluster bic = new Bicluster(Convert.ToInt32(reader["id_bicluster"]), cluster1B, cluster2B, ACV, similarity);
                            result.Add(bic);
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                catch (Exception ex)
                {
                    Logger.Log(string.Format("{0} - GetBiclusters: {1}", DateTime.Now, ex.Message), LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;  
            }
            return result;
        }
        /// <summary>
        /// Deletes a matrix from database.
        /// </summary>
        /// <remarks>
        /// Deletes the matrix and all corresponding rows from tables MATRIX, FEATURE, RESULT, BICLUSTER and MATRIX_PROPERTIES
        /// </remarks>
        /// <param name="ID">Identity of the matrix in database</param>
        /// <returns>Number of removed rows, null if operation was unsucessful</returns>
        public int? DeleteVmatrix(int ID)
        {
            // Deletes a matrix and every row tied to it in one multi-statement batch. It returns
            // the affected-row count reported by ExecuteNonQuery, or null when the batch throws or
            // no connection is available.
            int? result = null;
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                // The deletes by id_result pick their rows through a subquery on RESULT, so they
                // must run before the RESULT rows are deleted; in the other order the subquery
                // would find nothing. The V matrix row itself goes last.
                string command = string.Format("DELETE FROM MATRIX WHERE id_result in (select id_result from RESULT where id_matrix = {0}); ", ID);
                command += string.Format("DELETE FROM FEATURE WHERE id_result in (select id_result from RESULT where id_matrix = {0}); ", ID);
                command += string.Format("DELETE FROM RESULT WHERE id_matrix = {0}; ", ID);
                // Matching on id_matrix removes both the found biclusters of every result and the
                // matrix's expected biclusters.
                command += string.Format("DELETE FROM BICLUSTER WHERE id_matrix = {0}; ", ID);
                command += string.Format("DELETE FROM MATRIX_PROPERTIES WHERE id_matrix = {0}; ", ID);
                command += string.Format("DELETE FROM MATRIX WHERE id_matrix = {0}; ", ID);
                DbCommand comm = GetCommand(command, conn);
                
                try
                {
                    result = comm.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Logger.Log(string.Format("{0} - DeleteVmatrix: {1}", DateTime.Now, ex.Message), LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Deletes a result from database.
        /// </summary>
        /// <param name="ID">Identity of the result in database</param>
        /// <returns>Number of removed rows</returns>
        public int DeleteResult(int ID)
        {
            // Deletes a result's attached matrices and features before the RESULT row itself, in
            // one batch. It returns the affected-row count from ExecuteNonQuery, or 0 when the
            // batch throws or no connection is available.
            int result = 0;
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                string command = string.Format("DELETE FROM MATRIX WHERE id_result = {0}; DELETE FROM FEATURE WHERE id_result = {0}; DELETE FROM RESULT WHERE id_result = {0}", ID);
                DbCommand comm = GetCommand(command, conn);
                
                try
                {
                    result = comm.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Logger.Log(DateTime.Now.ToString() + " - DeleteResult: " + ex.Message, LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Gets a matrix for given ID.
        /// </summary>
        /// <param name="IdMatrix">Identity of the matrix in database</param>
        /// <returns><see cref="Matrix"/> object representing a matrix from database</returns>
        public Matrix GetMatrix(int IdMatrix)
        {
            // Loads a matrix by id, decodes its blob into a double[dim1, dim2], trims name and
            // group, and attaches its expected biclusters. It returns null when no row matches or
            // reading fails.
            Matrix result = null;
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                string command = string.Format("SELECT * FROM MATRIX where id_matrix = {0}", IdMatrix);
                DbCommand comm = GetCommand(command, conn);
                
                try
                {
                    DbDataReader reader = comm.ExecuteReader(CommandBehavior.SingleResult);
                    if (Mode == SQLMode.SDF || reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            string name = reader["name"].ToString().Trim();
                            string group = reader["group"].ToString().Trim();
                            int dim1 = Convert.ToInt32(reader["dim1"]);
                            int dim2 = Convert.ToInt32(reader["dim2"]);
                            byte[] data = (byte[])reader["data"];
                            double[,] Vmatrix = new double[dim1, dim2];
                            // Example: a 3 x 4 matrix is stored as 96 bytes (12 doubles of 8
                            // bytes) and copied back into the array in row-major order.
                            Buffer.BlockCopy(data, 0, Vmatrix, 0, data.Length);
                            result = new Matrix(IdMatrix, name, group, Vmatrix);
                            // GetBiclusters opens its own connection, so this extra query runs
                            // while this method's reader is still open on conn.
                            result.ExpectedBiclusters.AddRange(GetBiclusters(IdMatrix, null));
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                catch (Exception ex)
                {
                    Logger.Log(string.Format("{0} - GetAllResultsID: {1}", DateTime.Now, ex.Message), LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Gets a matrix data as an array <see cref="double"/> values.
        /// </summary>
        /// <param name="ID">Identity of the matrix in database</param>
        /// <returns>a two-dimentional array of <see cref="double"/> items representing the matrix</returns>
        public double[,] GetMatrixData(int ID)
        {
            // Returns just the stored double[,] for a matrix id, without name, group or
            // biclusters. GetNMF uses it for the H and W factors. The result stays null when there
            // is no connection, no matching row or a failure.
            double[,] result = null;
            int dim2 = 0;
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                string command = "SELECT dim1, dim2, data FROM MATRIX WHERE id_matrix = " + ID;
                DbCommand comm = GetCommand(command, conn);
                try
                {
                    DbDataReader reader = comm.ExecuteReader();
                    if (Mode == SQLMode.SDF || reader.HasRows)
                    {
                        // A single Read is used because id_matrix selects one row.
                        reader.Read();
                        int dim1 = Convert.ToInt32(reader["dim1"]);
                        dim2 = Convert.ToInt32(reader["dim2"]);
                        byte[] data = (byte[])reader["data"];
                        result = new double[dim1, dim2];
                        Buffer.BlockCopy(data, 0, result, 0, data.Length);
                    }
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                catch (Exception ex)
                {
                    Logger.Log(string.Format("{0} - GetMatrixData: {1}", DateTime.Now, ex.Message), LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Updates a matrix data for a given matrix
        /// </summary>
        /// <param name="data">Data to update in table</param>
        /// <param name="ID">Identity of the matrix in database</param>
        /// <returns>Number of updateded elements, 0 if operation was unsuccessful</returns>
        public int UpdateMatrixData(double[,] data, int ID)
        {
            // Replaces only the data blob of an existing matrix. dim1 and dim2 are not changed, so
            // the new array must keep the stored dimensions for GetMatrix and GetMatrixData to
            // rebuild it. It returns the number of rows updated: 0 when the id is unknown or the
            // update fails.
            int result = 0;
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                // 8 bytes per element: a 2 x 2 array becomes a 32-byte blob.
                byte[] dataArray = new byte[8 * data.Length];
                Buffer.BlockCopy(data, 0, dataArray, 0, 8 * data.Length);
                string command = "UPDATE MATRIX SET data = @datavar WHERE id_matrix = @idmatrix";
                DbCommand comm;
                if (Mode == SQLMode.MSSQL)
                {
                    comm = new SqlCommand(command, conn as SqlConnection);
                    (comm as SqlCommand).Parameters.Add("@idmatrix", SqlDbType.Int, 4).Value = ID;
                    (comm as SqlCommand).Parameters.Add("@datavar", SqlDbType.VarBinary, dataArray.Length).Value = dataArray;
                }
                else
                {
                    comm = new SqlCeCommand(command, conn as SqlCeConnection);
                    (comm as SqlCeCommand).Parameters.Add("@idmatrix", SqlDbType.Int, 4).Value = ID;
                    (comm as SqlCeCommand).Parameters.Add("@datavar", SqlDbType.VarBinary, dataArray.Length).Value = dataArray;
                }
                try
                {
                    result = comm.ExecuteNonQuery();
                }
                catch (Exception ex)
                {
                    Logger.Log(string.Format("{0} - UpdateMatrixData: {1}", DateTime.Now, ex.Message), LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Checks how many tasks should be made for a matrix with given identity
        /// </summary>
        /// <remarks>
        /// Returns <see cref="ItemToCompute"/> singular object. Is used like filter.
        /// </remarks>
        /// <param name="id">Identity of the matrix in database</param>
        /// <param name="method">Identity of the method in database</param>
        /// <param name="Threshold">Threshold for request</param>
        /// <param name="up_Threshold">indicator of operator used (&lt; if false or &gt; if true)</param>
        /// <param name="aspects">Amount of aspects to look after</param>
        /// <returns><see cref="ItemToCompute"/> object or Null</returns>
        public ItemToCompute GetNumberOfResults(int id, int method , int Threshold, bool up_Threshold, int aspects)
        {
            // Counts results for one matrix and method, limited to BicNum = aspects when aspects
            // is positive, and compares the count with Threshold. If up_Threshold is true, it
            // returns the count when that count is above Threshold. If false, it returns the
            // shortfall Threshold minus count when the count is below Threshold. It returns null
            // otherwise.
            ItemToCompute result = null;
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                string command = @"SELECT        COUNT(id_result) AS NumberOfResults
                                    FROM            RESULT
                                    WHERE        id_method = @method AND id_matrix = @id";
                // The BicNum condition and the @k parameter are both added only when aspects is
                // positive. They have to stay in step, or the command would reference a parameter
                // that was never added.
                if (aspects > 0)
                    command += " AND BicNum = @k";

                DbCommand comm;
                if (Mode == SQLMode.MSSQL)
                {
                    comm = new SqlCommand(command, conn as SqlConnection);
                    (comm as SqlCommand).Parameters.Add("@id", SqlDbType.Int, 4).Value = id;
                    (comm as SqlCommand).Parameters.Add("@method", SqlDbType.Int, 4).Value = method;
                    if (aspects > 0)
                        (comm as SqlCommand).Parameters.Add("@k", SqlDbType.Int, 4).Value = aspects;
                }
                else
                {
                    comm = new SqlCeCommand(command, conn as SqlCeConnection);
                    (comm as SqlCeCommand).Parameters.Add("@id", SqlDbType.Int, 4).Value = id;
                    (comm as SqlCeCommand).Parameters.Add("@method", SqlDbType.Int, 4).Value = method;
                    if (aspects > 0)
                        (comm as SqlCeCommand).Parameters.Add("@k", SqlDbType.Int, 4).Value = aspects;
                }

                try
                {
                    comm.CommandTimeout = conn.ConnectionTimeout;
                    DbDataReader reader = comm.ExecuteReader();
                    if (Mode == SQLMode.SDF || reader.HasRows)
                    {
                        // COUNT returns one row. Example with Threshold 10: a count of 4 and
                        // up_Threshold false gives an item of 6; a count of 12 and up_Threshold
                        // true gives 12; a count of exactly 10 gives null in both cases.
                        while (reader.Read())
                        {
                            int results = Convert.ToInt32(reader["NumberOfResults"]);
                            if (up_Threshold)
                            {
                                if (results > Threshold)
                                    result = new ItemToCompute(id, results, method,aspects);
                            }
                            else
                                if (results < Threshold)
                                    result = new ItemToCompute(id, Threshold - results, method, aspects);
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                catch (Exception ex)
                {
                    Logger.Log(string.Format("{0} - GetNumberOfResults: {1}", DateTime.Now, ex.Message), LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Checks how many tasks should be made for a matrigces that are in a given group <see cref="ItemToCompute"/>
        /// </summary>
        /// <param name="group">Group name</param>
        /// <param name="method">Identity of the method in database</param>
        /// <param name="Threshold">Threshold for request</param>
        /// <param name="up_Threshold">indicator of operator used (&lt; if false or &gt; if true)</param>
        /// <returns>a <see cref="List">List</see> of <see cref="ItemToCompute"/> items.</returns>
        public List<ItemToCompute> GetNumberOfResults(string group, int method, int Threshold, bool up_Threshold)
        {
            // Does the same threshold test as the single-matrix overload, for every matrix in a
            // group, and returns one ItemToCompute per matrix that passes. Each item has aspects
            // 0, because no BicNum filter is applied here.
            List<ItemToCompute> result = new List<ItemToCompute>();
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                // The full join together with "id_method IS NULL" keeps matrices that have no
                // results at all. Their COUNT of id_result is 0, so with up_Threshold false and
                // Threshold 5 such a matrix yields an item of 5.
                string command = @"SELECT        MATRIX.id_matrix, COUNT(RESULT.id_result) AS NumberOfResults
                                    FROM            MATRIX FULL JOIN RESULT ON MATRIX.id_matrix = RESULT.id_matrix
                                    WHERE        (RESULT.id_method = @method OR RESULT.id_method IS NULL) AND ([group] = @groupname)
                                    GROUP BY MATRIX.id_matrix";
                DbCommand comm;
                if (Mode == SQLMode.MSSQL)
                {
                    comm = new SqlCommand(command, conn as SqlConnection);
                    (comm as SqlCommand).Parameters.Add("@groupname", SqlDbType.VarChar, group.Length).Value = group;
                    (comm as SqlCommand).Parameters.Add("@method", SqlDbType.Int, 4).Value = method;
                }
                else
                {
                    comm = new SqlCeCommand(command, conn as SqlCeConnection);
                    (comm as SqlCeCommand).Parameters.Add("@groupname", SqlDbType.VarChar, group.Length).Value = group;
                    (comm as SqlCeCommand).Parameters.Add("@method", SqlDbType.Int, 4).Value = method;
                }
                
                try
                {
                    comm.CommandTimeout = conn.ConnectionTimeout;
                    DbDataReader reader = comm.ExecuteReader();
                    if (Mode == SQLMode.SDF || reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            int id_matrix = Convert.ToInt32(reader["id_matrix"]);
                            int results = Convert.ToInt32(reader["NumberOfResults"]);
                            if (up_Threshold)
                            {
                                if (results > Threshold)
                                    result.Add(new ItemToCompute(id_matrix, results, method, 0));
                            }
                            else
                                if (results < Threshold)
                                    result.Add(new ItemToCompute(id_matrix, Threshold - results, method, 0));
                        }
                    }
                    reader.Dispose();
                    reader.Close();
                }
                catch (Exception ex)
                {
                    Logger.Log(string.Format("{0} - GetNumberOfResults: {1}", DateTime.Now, ex.Message), LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Gets number of biclusters expected to discover for a given matrix.
        /// </summary>
        /// <param name="id_matrix">Identity of the matrix in database</param>
        /// <returns> a <see cref="Nullable">Int</see> result</returns>
        public int? GetNumberOfBiclusters(int id_matrix)
        {
            // Counts a matrix's expected biclusters, those stored with a NULL id_result. GetResult
            // uses the count as each task's NumberOfBiClusters parameter. It returns 0 when there
            // are none and null on failure or without a connection.
            int? result = null;
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                string command = string.Format("SELECT COUNT(*) as NumOfBiclusters FROM BICLUSTER WHERE id_matrix = {0} and id_result is null;", id_matrix);
                DbCommand comm;
                if (Mode == SQLMode.MSSQL)
                    comm = new SqlCommand(command, conn as SqlConnection);
                else
                    comm = new SqlCeCommand(command, conn as SqlCeConnection);

                try
                {
                    comm.CommandTimeout = conn.ConnectionTimeout;
                    DbDataReader reader = comm.ExecuteReader();
                    if (Mode == SQLMode.SDF || reader.HasRows)
                    {
                        reader.Read();
                        result = Convert.ToInt32(reader["NumOfBiclusters"]);
                    }
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                catch (Exception ex)
                {
                    Logger.Log(DateTime.Now.ToString() + " - GetNumberOfBiclusters: " + ex.Message, LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Saves or updates information about result in database
        /// </summary>
        /// <param name="taskToSave"><see cref="BiclusteringTask"/> object to save</param>
        /// <returns><see cref="Nullable">Int</see> value, identity of the saved result or <see cref="Nullable">null</see> if save was unsucessful</returns>
        public int? SaveResult(BiclusteringTask taskToSave)
        {
            // Saves a task and returns its result id, or null when the RESULT insert fails or no
            // connection is available. When the task has no IdResult, a RESULT row is inserted
            // first; an existing id is reused without changing that row. After that come the
            // biclusters, the features and, for an NMF task, the H and W matrices.
            int? result = null;
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                if (!taskToSave.IdResult.HasValue)
                {
                    // BicNum is the number of found biclusters, the value that
                    // GetDetailedResultsForVmatrix, GetNumberOfResults and GetResult filter on.
                    // Example: a task with 4 found biclusters is saved with BicNum 4. desc is
                    // written as an empty string.
                    string command = string.Format("INSERT INTO RESULT ([id_method],[desc],[id_matrix],[BicNum]) VALUES ({0},'',{1},{2});", (int)taskToSave.Method, taskToSave.DataMatrixID, taskToSave.FoundedBiclusters.Count);
                    DbCommand comm;
                    if (Mode == SQLMode.MSSQL)
                    {
                        command += " SELECT NewID = SCOPE_IDENTITY ();";
                        comm = new SqlCommand(command, conn as SqlConnection);
                    }
                    else
                        comm = new SqlCeCommand(command, conn as SqlCeConnection);

                    try
                    {
                        comm.CommandTimeout = conn.ConnectionTimeout;
                        DbDataReader reader = comm.ExecuteReader();
                        // SQL Server returns the id through the appended SCOPE_IDENTITY select.
                        // Compact mode reads @@IDENTITY with a second command on the same
                        // connection.
                        if (Mode == SQLMode.MSSQL)
                        {
                            reader.Read();
                            result = Convert.ToInt32(reader["NewID"]);
                        }
                        else
                        {
                            command = "SELECT @@IDENTITY";
                            comm = new SqlCeCommand(command, conn as SqlCeConnection);
                            result = Convert.ToInt32(comm.ExecuteScalar());
                        }
                        reader.Close();
                        reader.Dispose();
                        reader = null;
                    }
                    catch (Exception ex)
                    {
                        Logger.Log(string.Format("{0} - SaveResult: {1}", DateTime.Now, ex.Message), LogTypes.Error);
                    }
                }
                else
                    result = taskToSave.IdResult;
                // The connection is closed before the follow-up saves, which each open their own
                // connection.
                conn.Close();
                conn.Dispose();
                conn = null;
                if (result.HasValue)
                {
                    // Found biclusters are stored under the result id. Expected biclusters are
                    // stored with a null result so that they stay attached to the matrix only.
                    // Biclusters without an IdBicluster are inserted as new rows.
                    SaveBiclusters(taskToSave.FoundedBiclusters, taskToSave.DataMatrixID, result);
                    SaveBiclusters(taskToSave.ExpectedBiclusters, taskToSave.DataMatrixID, null);
                    // Each feature is stamped with the result id first, because SaveFeatures reads
                    // IdResult.Value for every feature.
                    foreach (FeatureResult t in taskToSave.Features)
                        t.IdResult = result;
                    // The lists of ids returned by the bicluster and feature saves are not used,
                    // so the objects themselves do not get their new ids.
                    SaveFeatures(taskToSave.Features);
                    if (taskToSave is NMFs.NMF)
                    {
                        NMFs.NMF task = taskToSave as NMFs.NMF;
                        double[,] Hmatrix = task.GetHmatrix;
                        double[,] Wmatrix = task.GetWmatrix;
                        // H and W are inserted as new MATRIX rows linked through id_result, with
                        // empty name and group and dimensions taken from the arrays. This is how
                        // GetNMF and GetResult find them again by type.
                        SaveMatrixData(result.Value, MatrixType.H, "", "", Hmatrix.GetLength(0), Hmatrix.GetLength(1), Hmatrix);
                        SaveMatrixData(result.Value, MatrixType.W, "", "", Wmatrix.GetLength(0), Wmatrix.GetLength(1), Wmatrix);
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Saves or updates a matrix data in database.
        /// </summary>
        /// <param name="id_result">Identity of the result in database</param>
        /// <param name="type">Type of the matrix</param>
        /// <param name="name">Matrix name</param>
        /// <param name="group">Matrix group - used when matrix is a Vmatrix</param>
        /// <param name="dim1">Dimention 1 for data matrix</param>
        /// <param name="dim2">Dimention 2 for data matrix</param>
        /// <param name="data">Data to save</param>
        /// <returns><see cref="Nullable">Int</see> value, identity of the saved matrix or <see cref="Nullable">null</see> if save was unsucessful</returns>
        public int? SaveMatrixData(int? id_result, MatrixType type, string name, string group, int dim1, int dim2, double[,] data)
        {
            // Each call inserts a new MATRIX row and returns its identity, or null on failure or
            // without a connection. With id_result null, the column is left out of the INSERT, as
            // for V matrices saved by SaveMatrix. dim1 and dim2 are stored as given and should
            // match the array for reads to rebuild it.
            int? result = null;
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                // Example: a 5 x 2 array is serialised into 80 bytes in row-major order.
                byte[] dataArray = new byte[8 * data.Length];
                Buffer.BlockCopy(data, 0, dataArray, 0, 8 * data.Length);
                string command;
                if (id_result.HasValue)
                    command = "INSERT INTO MATRIX ([id_matrix_type], [id_result], [name], [group], [dim1], [dim2], [data]) VALUES (@type, @idresult, @name, @group, @dim1, @dim2, @datavar);";
                else
                    command = "INSERT INTO MATRIX ([id_matrix_type], [name], [group], [dim1], [dim2], [data]) VALUES (@type, @name, @group, @dim1, @dim2, @datavar);";
                DbCommand comm;
                if (Mode == SQLMode.MSSQL)
                {
                    comm = new SqlCommand(command, conn as SqlConnection);
                    (comm as SqlCommand).Parameters.Add("@type", SqlDbType.Int, 4).Value = (int)type;
                    if (id_result.HasValue)
                        (comm as SqlCommand).Parameters.Add("@idresult", SqlDbType.Int, 4).Value = id_result;
                    (comm as SqlCommand).Parameters.Add("@name", SqlDbType.NChar, name.Length).Value = name;
                    (comm as SqlCommand).Parameters.Add("@group", SqlDbType.NChar, group.Length).Value = group;
                    (comm as SqlCommand).Parameters.Add("@dim1", SqlDbType.Int, 4).Value = dim1;
                    (comm as SqlCommand).Parameters.Add("@dim2", SqlDbType.Int, 4).Value = dim2;
                    (comm as SqlCommand).Parameters.Add("@datavar", SqlDbType.VarBinary, dataArray.Length).Value = dataArray;
                    // The identity select is appended only after the parameters are in place. The
                    // command text must be reassigned because SqlCommand copied the string when it
                    // was created.
                    command += " SELECT NewID = SCOPE_IDENTITY ();";
                    comm.CommandText = command;
                }
                else
                {
                    comm = new SqlCeCommand(command, conn as SqlCeConnection);
                    (comm as SqlCeCommand).Parameters.Add("@type", SqlDbType.Int, 4).Value = (int)type;
                    if (id_result.HasValue)
                        (comm as SqlCeCommand).Parameters.Add("@idresult", SqlDbType.Int, 4).Value = id_result;
                    (comm as SqlCeCommand).Parameters.Add("@name", SqlDbType.NChar, name.Length).Value = name;
                    (comm as SqlCeCommand).Parameters.Add("@group", SqlDbType.NChar, group.Length).Value = group;
                    (comm as SqlCeCommand).Parameters.Add("@dim1", SqlDbType.Int, 4).Value = dim1;
                    (comm as SqlCeCommand).Parameters.Add("@dim2", SqlDbType.Int, 4).Value = dim2;
                    (comm as SqlCeCommand).Parameters.Add("@datavar", SqlDbType.Image, dataArray.Length).Value = dataArray;
                }
                try
                {
                    comm.CommandTimeout = conn.ConnectionTimeout;
                    DbDataReader reader = comm.ExecuteReader();
                    if (Mode == SQLMode.MSSQL)
                    {
                        if (Mode == SQLMode.SDF || reader.HasRows)
                        {
                            reader.Read();
                            result = Convert.ToInt32(reader["NewID"]);
                        }
                    }
                    else
                    {
                        // As in the other save methods, Compact mode fetches the new id with
                        // SELECT @@IDENTITY on the same connection.
                        command = "SELECT @@IDENTITY";
                        comm = new SqlCeCommand(command, conn as SqlCeConnection);
                        result = Convert.ToInt32(comm.ExecuteScalar());
                    }
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                catch (Exception ex)
                {
                    Logger.Log(DateTime.Now.ToString() + " - SaveMatrix: " + ex.Message, LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Gets a <see cref="Dictionary">Dictionary</see> of random generated matrices grouped by name.
        /// </summary>
        /// <returns>Dictonary indexed by <see cref="String"/> of random genrated matrices grouped by group name.</returns>
        public Dictionary<string,int> GetGroups()
        {
            // Maps each group name of V matrices to the number of results stored for matrices in
            // that group. The full join lets a group whose matrices have no results appear with a
            // count of 0. Keys are trimmed, and rows come ordered by group.
            Dictionary<string,int> result = new Dictionary<string,int>();
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                string command = string.Format("SELECT MATRIX.[group], COUNT(RESULT.id_result) AS NumberOfResults " +
                              "FROM  MATRIX FULL JOIN RESULT ON MATRIX.id_matrix = RESULT.id_matrix " +
                              "WHERE [id_matrix_type] = {0} " +
                              "GROUP BY MATRIX.[group] ORDER BY MATRIX.[group]", (int)MatrixType.V);
                DbCommand comm;
                if (Mode == SQLMode.MSSQL)
                    comm = new SqlCommand(command, conn as SqlConnection);
                else
                    comm = new SqlCeCommand(command, conn as SqlCeConnection);

                try
                {
                    comm.CommandTimeout = conn.ConnectionTimeout;
                    DbDataReader reader = comm.ExecuteReader();
                    if (Mode == SQLMode.SDF || reader.HasRows)
                    {
                        while (reader.Read())
                        {
                            // The ContainsKey test keeps a repeated group from making Add throw an
                            // ArgumentException.
                            if (!result.ContainsKey(Convert.ToString(reader["group"])))
                                result.Add(Convert.ToString(reader["group"]).Trim(), Convert.ToInt32(reader["NumberOfResults"]));
                        }
                    }
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                catch (Exception ex)
                {
                    Logger.Log(DateTime.Now.ToString() + " - GetGroups: " + ex.Message, LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            return result;
        }
        /// <summary>
        /// Computes an average value of a <see cref="FeatureResult"/> type from best result for a bicluster (result with chosen feature value minimally improved by next iteration).
        /// </summary>
        /// <param name="method">Identity of the method in database</param>
        /// <param name="startID">Identity of the start matrix in database</param>
        /// <param name="endID">Identity of the end matrix in database</param>
        /// <param name="type">Identity of the feature in in database</param>
        /// <param name="function">Function of <see cref="FeatureResult"/> type</param>
        /// <returns></returns>
        public double? ComputeAverageFromMin(int method,int startID, int endID, int type, string function)
        {
            // Picks, for one method and a range of matrix ids, the results whose diff equals the
            // chosen aggregate of diff among results with the same method, matrix and steps. Among
            // their features of the given type, it returns the largest value. Example: if such
            // results have diffs 0.5, 0.2 and 0.9 and function is "MIN", only the result with 0.2
            // is kept. The method returns -1 when nothing can be computed.
            double? result = null;
            // The aggregate name is formatted into the SQL text, not passed as a parameter, so it
            // is checked against the fixed list first. An unknown name returns -1 at once, without
            // connecting.
            if (!IsAggregateFunction(function))
                return (double)-1;
            DbConnection conn = GetConnection();
            if (conn != null)
            {
                string command = "SELECT MAX(value) as srednia " +
                "FROM [RESULT] r1 RIGHT JOIN [FEATURE] f1 ON f1.id_result = r1.id_result " +
                string.Format("WHERE r1.diff = (SELECT {0}(diff) FROM [RESULT] r2 WHERE r2.id_method = r1.id_method AND r2.id_matrix = r1.id_matrix AND r2.steps = r1.steps) ", function) +
                "AND r1.id_method = @method AND id_matrix >= @startID AND id_matrix <= @endID AND f1.id_feature_type = @type";
                DbCommand comm;
                if(Mode == SQLMode.MSSQL)
                {
                    comm = new SqlCommand(command, conn as SqlConnection);
                    (comm as SqlCommand).Parameters.Add("@method", SqlDbType.Int, 4).Value = method;
                    (comm as SqlCommand).Parameters.Add("@startID", SqlDbType.Int, 4).Value = startID;
                    (comm as SqlCommand).Parameters.Add("@endID", SqlDbType.Int, 4).Value = endID;
                    (comm as SqlCommand).Parameters.Add("@type", SqlDbType.Int, 4).Value = type;
                }
                else
                {
                    comm = new SqlCeCommand(command, conn as SqlCeConnection);
                    (comm as SqlCeCommand).Parameters.Add("@method", SqlDbType.Int, 4).Value = method;
                    (comm as SqlCeCommand).Parameters.Add("@startID", SqlDbType.Int, 4).Value = startID;
                    (comm as SqlCeCommand).Parameters.Add("@endID", SqlDbType.Int, 4).Value = endID;
                    (comm as SqlCeCommand).Parameters.Add("@type", SqlDbType.Int, 4).Value = type;
                }

                try
                {
                    comm.CommandTimeout = conn.ConnectionTimeout;
                    DbDataReader reader = comm.ExecuteReader();
                    if (Mode == SQLMode.SDF || reader.HasRows)
                    {
                        reader.Read();
                        result = Convert.ToDouble(reader["srednia"]);
                    }
                    reader.Close();
                    reader.Dispose();
                    reader = null;
                }
                catch (Exception ex)
                {
                    Logger.Log(DateTime.Now.ToString() + " - ComputeAverageFromMin: " + ex.Message, LogTypes.Error);
                }
                conn.Close();
                conn.Dispose();
                conn = null;
            }
            // -1 stands for every failure case: no connection, no matching data, a query error or
            // an invalid function name.
            if (!result.HasValue)
                result = (double)-1;
            return result;
        }
        /// <summary>
        /// Saves or updates a matrix data in database.
        /// </summary>
        /// <remarks>
        /// Also saves expected biclusters vector.
        /// </remarks>
        /// <param name="data">genrated matrix</param>
        /// <returns><see cref="Nullable">Int</see> value, identity of the saved matrix or <see cref="Nullable">null</see> if save was unsucessful</returns>
        public int? SaveMatrix(Matrix data)
        {
            // The V matrix is inserted first, with no result id. Only after its new id is known
            // are the expected biclusters saved under it, with a null result. When the matrix
            // insert fails, no biclusters are written and null is returned.
            int? result = SaveMatrixData(null, MatrixType.V, data.name, data.group, data.dim1, data.dim2, data.Vmatrix);
            if (result.HasValue)
                SaveBiclusters(data.ExpectedBiclusters, result.Value, null);
            return result;
        }

        // Private Methods

        /// <summary>
        /// Reads a NULL aggregate (a result without biclusters or values) as NaN, as SaveFeatures stores NaN as NULL.
        /// </summary>
        private static double ToDoubleOrNaN(object value)
        {
            // Example: a result without biclusters has NULL for AVG(ACV) in the left-joined query,
            // and this returns NaN for it instead of throwing on the conversion.
            return value == DBNull.Value ? double.NaN : Convert.ToDouble(value);
        }

        /// <summary>
        /// Checks whether the given text is a known SQL aggregate function name.
        /// </summary>
        /// <param name="function">Function name</param>
        /// <returns>true if the name may be used in a query</returns>
        private static bool IsAggregateFunction(string function)
        {
            if (string.IsNullOrEmpty(function))
                return false;
            // The check trims and ignores case, so " avg " and "Max" both pass.
            // ComputeAverageFromMin still inserts the function string exactly as the caller gave
            // it.
            switch (function.Trim().ToUpperInvariant())
            {
                case "MIN":
                case "MAX":
                case "AVG":
                case "SUM":
                    // Only these four names are accepted. Anything else, including null or an
                    // empty string, is rejected before it can reach the query text.
                    return true;
                default:
                    return false;
            }
        }
        #endregion Methods
    }
}
