/*
 * Builds and runs T-SQL for SQL Server table partitioning: partitioning and unpartitioning tables
 * and indexes, split and merge of partition schemes, partition switches and a sliding-window
 * archive job. Each builder returns the whole script text and fills an ordered operation list that
 * opens with an OpenLog marker and a USE step, adds the creation of any new filegroups, then a
 * Transaction marker and the object scripts, and ends with CloseLog. When a scheduler is supplied,
 * the list is replaced by one step that creates a SQL Server Agent job holding the whole script.
 * ExecuteScript runs such a list on a separate connection obtained from the supplied delegate and
 * reports progress for each UI operation through the Operation event; CancelScript can stop it
 * from another thread. Metadata lookups go through the shared Connection wrapper, which is opened
 * and closed around each query, and most results are cached until Refresh or ChangeDatabase.
 */
using System;
using System.Collections;
using System.Data.SqlClient;
using Quest.DBAdmin.MsSql.TablePartitioning;
namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	/// <summary>
	/// Holds one Connection wrapper, lazily loaded metadata caches, the last generated script and
	/// the shared operation list; only the command field used for cancelling is guarded by a lock.
	/// </summary>
	public class Server : IServer, IBase
	{
		#region  Member delegates & events
		/// <summary>
		/// Factory for a fresh SqlConnection; ExecuteScript opens one connection from it per run,
		/// separate from the Connection wrapper used for metadata queries.
		/// </summary>
		public delegate SqlConnection AdditionalConnectionDelegate();
		/// <summary>
		/// Static copy of the delegate that every constructor call overwrites, so
		/// CreateAdditionalConnectionStatic uses the delegate of whichever Server instance was
		/// built last.
		/// </summary>
		static AdditionalConnectionDelegate s_additionalConnectionDelegate;

		/// <summary>
		/// Raised through OnListServers with the list of registered servers.
		/// </summary>
		public delegate void ListServersEventHandler(object sender, IList registeredServers);
		public event ListServersEventHandler ListServers;

		#endregion
		#region  Fields

		/// <summary>
		/// Job-name prefixes: every generated Agent job name starts with m_jobPrefix followed by
		/// one operation-specific prefix, e.g. "qcm_mtp_" plus the table's full name for
		/// PartitionTable. GetJobPrefixes exposes the six combinations.
		/// </summary>
		const string m_jobPrefix="qcm_";
		const string m_jobPostfix="";
		const string m_alterSchemePrefix = "as_";
		const string m_makeIndexPartitionedPrefix = "mip_";
		const string m_makeTablePartitionedPrefix = "mtp_";
		const string m_makeTableUnpartitionedPrefix = "mtu_";
		const string m_makeIndexUnpartitionedPrefix = "miu_";
		const string m_slidingWindowPrefix = "mSlWSc_";

		private Connection m_connection;
		IDatabase m_selectedDatabase;
		FileGroupCollection m_fileGroups;
		IOperationCollection m_operations;
		/// <summary>
		/// Snapshot of the operation list last built by the split/merge, partition and unpartition
		/// builders. It is filled before modifyOperations replaces the main list, so estimation
		/// still sees the individual steps when a job script is returned instead.
		/// </summary>
		IOperationCollection m_operationsForEstimation;
		IList m_driveList;
		IList m_operators;
		IDataTypeCollection m_systemTypes;
		Actions m_action;
		bool m_generateMessages;
		DatabaseCollection m_databases;
		/// <summary>
		/// Text of the last split, merge or conversion script; ResetScript empties it.
		/// </summary>
		string m_script;
		/// <summary>
		/// Set by CancelScript. ExecuteScript clears it at the start of a run and checks it when a
		/// command fails, so that it can report the failure as a user termination.
		/// </summary>
		bool m_mustCancel;
		AdditionalConnectionDelegate m_AdditionalConnection;
        /// <summary>
        /// Command currently running inside ExecuteScript, written and read under lock(this) so
        /// that CancelScript on another thread can cancel it; it is null between runs.
        /// </summary>
        SqlCommand m_commandBeingExecuted;
		/// <summary>
		/// Per-instance procedure name made unique with a GUID; WrapExtraExec builds its exec call
		/// with it.
		/// </summary>
		string m_extraexecProcName;
		string m_defaultDataPath;
		string m_defaultLogPath;
        IToadInteroperate m_iToadInteroperate;
        
        #endregion
        #region  Construction
		public event OperationEventHandler Operation;

		public Server(SqlConnection sqlConn, AdditionalConnectionDelegate acDel) : this (sqlConn, acDel, null)
		{}

		/// <summary>
		/// Nothing here touches the database; metadata loads lazily on first access of each
		/// property. The delegate is stored both per instance and in the static field.
		/// </summary>
		public Server(SqlConnection sqlConn, AdditionalConnectionDelegate acDel, IToadInteroperate iToadInteroperate)
		{
			m_script = string.Empty;
			m_iToadInteroperate = iToadInteroperate;
			m_operationsForEstimation = new OperationCollection();
			m_connection = new Connection(sqlConn);
			m_AdditionalConnection = acDel;
			s_additionalConnectionDelegate = acDel;
			m_action = Actions.None;
			m_extraexecProcName = "extraexec_" + Guid.NewGuid().ToString();
		}
		#endregion

		#region  Private methods
		/// <summary>
		/// Passes the list to subscribers only when a handler is attached.
		/// </summary>
		void OnListServers(IList servers)
		{
			if(ListServers!=null) 
				ListServers(this, servers);
		}

		/// <summary>
		/// Invokes the delegate given to the constructor; ExecuteScript opens and closes the
		/// connection it returns.
		/// </summary>
		SqlConnection CreateAdditionalConnection()
		{
			return m_AdditionalConnection();
		}

		/// <summary>
		/// Delegates to the interop object passed to the constructor and creates the copy in the
		/// source table's schema; it only returns script text and executes nothing.
		/// </summary>
		string CreateTableLike(IDatabase srcDatabase, ITable srcTable, string newName, string newTableFilegroup)
		{
            return ToadInteroperate.GetCreateLikeTableScript(srcDatabase.Name, srcTable.Schema, srcTable.Name, srcTable.Schema, newName);
		}

		string GetSplitMergeScript(PartitionScheme scheme,  IScheduler scheduler)
		{
			return GetSplitMergeScript(scheme, scheduler, false);
		}

		/// <summary>
		/// Builds the split/merge script for a scheme and appends its steps to the shared
		/// Operations collection rather than to a new one, so entries from earlier calls stay
		/// unless ResetScript or Reset ran. The order is OpenLog, USE, the CloseTransaction marker
		/// and filegroup scripts when any filegroup is new, the Transaction marker, the scheme's
		/// split/merge steps, and CloseLog. With a scheduler the collection is replaced by a single
		/// job step, and the plain script is still returned.
		/// </summary>
		string GetSplitMergeScript(PartitionScheme scheme,  IScheduler scheduler, bool setQuotedIdentifier)
		{
			Operations.Add(string.Empty, OperationTypes.OpenLog, string.Empty);
			
			string resScript = string.Empty;
			string strOut = string.Empty;
			resScript = string.Format("USE {0}", Common.EscapeName(m_connection.ConnectionObject.Database));
			strOut = resScript;
			strOut += Common.STR_GO;
			Operations.Add(null, OperationTypes.UseDatabase, resScript);

			// Reading FileGroups loads the cache from sys.filegroups on first use. A single IsNew
			// entry is enough to add the CloseTransaction marker, and every IsNew entry
			// contributes its creation script below.
			IFileGroupCollection fileGroups = this.FileGroups;
			bool newFileGroupsPresent = false;
			foreach(IFileGroup i2 in fileGroups) 
			{
				FileGroup f = (FileGroup)i2;
				if(f.IsNew) 
				{
					newFileGroupsPresent = true;
					break;
				}
			}
			// The filegroup steps sit before the Transaction marker, so ExecuteScript runs them
			// before it opens its transaction.
			if(newFileGroupsPresent)
				this.Operations.Add(string.Empty, OperationTypes.CloseTransaction, string.Empty);

			resScript = string.Empty;
			foreach(IFileGroup i in fileGroups) 
			{
				FileGroup f = (FileGroup)i;
				if(f.IsNew) 
				{
					resScript += f.GetScriptInt(this.m_selectedDatabase, m_generateMessages, this.Operations);
					resScript += Common.STR_GO;
				}
			}
			strOut += resScript;

			// From this marker on, ExecuteScript runs every remaining step inside one
			// SqlTransaction.
			Operations.Add(null, OperationTypes.Transaction, string.Empty);

			resScript = scheme.GetSplitMergeScript(this.Operations);
			strOut += resScript;

			this.Operations.Add(string.Empty, OperationTypes.CloseLog, string.Empty);

			//********************Here small functions for estimation start*********************
			m_operationsForEstimation.Clear();
			// Copies the entries into the estimation list. modifyOperations clears only the list
			// it is given, so this copy still holds the detailed steps after scheduling.
			foreach (IOperation op in Operations)
			{
				m_operationsForEstimation.Add(op);
			}
			//********************Here small functions for estimation End*********************

			if(scheduler!=null) 
			{
				// generateJobName queries msdb for a free name based on this mask, e.g. "qcm_as_"
				// followed by the scheme name.
				string jobName = generateJobName(m_jobPrefix + m_alterSchemePrefix + scheme.Name);
				string jobDescr = Utils.GetStringFromResources("SplitMergeJobDescr");
				jobDescr = jobDescr + " (" + Utils.GetStringFromResources("PartitionScheme") + scheme.Name + ")";

				strOut = this.modifyOperations(scheduler, Operations, jobName, jobDescr, strOut, setQuotedIdentifier);
			}
			return strOut;
		}

		int DateTimeToIntDate(DateTime datetime)
		{
			int res = datetime.Year*10000;
			res += datetime.Month*100;
			res += datetime.Day;
			return res;
		}

		/// <summary>
		/// Same packing for time as hhmmss: hour 14, minute 5 and second 9 give 140509.
		/// </summary>
		int DateTimeToIntTime(DateTime datetime)
		{
			int res = datetime.Hour*10000;
			res += datetime.Minute*100;
			res += datetime.Second;
			return res;
		}
		
		/// <summary>
		/// Finds a job name that is not yet in msdb..sysjobs_view by trying the mask itself, then
		/// mask_1, mask_2 and so on, until no row matches. If that free name is longer than 128
		/// characters, the mask is shortened by the excess and the search restarts from count 0; a
		/// free candidate of 131 characters trims 3 characters from the mask. If trimming would
		/// leave no characters, a new GUID string is used instead. The shared connection is opened
		/// and closed here.
		/// </summary>
		string generateJobName(string origMaskName)
		{
			SqlDataReader reader=null;
			m_connection.Open();
			string result;
			bool tolerance = false;
			try
			{
				string maskNameToFind = origMaskName;
				bool examineAgain;
				do
				{
					examineAgain = false;
					int count = 0;
					while(true) 
					{
						result = maskNameToFind + (count==0 ? string.Empty : "_"+count.ToString());
						// A new command is built for each candidate, and the reader is closed on
						// both branches before the next candidate is queried on the same
						// connection.
						SqlCommand cmd = new SqlCommand("select name from msdb..sysjobs_view where name like @jobMaskName", m_connection.ConnectionObject);
						cmd.Parameters.AddWithValue("@jobMaskName", result);
						reader = cmd.ExecuteReader();
						if(reader.Read()) 
						{
							reader.Close();
						}
						else
						{
							reader.Close();
							// 128 characters is the length of a sysname, the type of Agent job
							// names.
							const int limit = 128;
							if(result.Length <= limit)
								break;
							int currNameToFindLength = maskNameToFind.Length - (result.Length - limit);
							if(currNameToFindLength <=0) 
							{
								tolerance = true;
								break;
							}
							maskNameToFind = maskNameToFind.Substring(0, currNameToFindLength);
							examineAgain = true;
							break;
						}
						count++;
					}
				} while(examineAgain);
			}
			finally
			{
				if(reader!=null && !reader.IsClosed)
					reader.Close();
				m_connection.Close();
			}
			if(tolerance)
				result = Guid.NewGuid().ToString();
			return result;
		}
		string getJobScript(string jobName, string jobDescr, string scheduleName, IScheduler scheduler, string script)
		{
			return getJobScript(jobName, jobDescr, scheduleName, scheduler, script, false);
		}

		string getJobScript(string jobName, string jobDescr, string scheduleName, IScheduler scheduler, string script, bool setQuotedIdentifier)
		{
			// Set when the index belongs to a view. It wraps the step in its own transaction with
			// QUOTED_IDENTIFIER ON, the setting that index operations on views require.
			if(setQuotedIdentifier) 
			{
				script  = "BEGIN TRANSACTION" + System.Environment.NewLine +
					"SET QUOTED_IDENTIFIER ON" + System.Environment.NewLine +
					script + System.Environment.NewLine + 
					"COMMIT TRANSACTION";
			}

			string jobOwner = string.Empty;
			string scheduleStartDate = this.DateTimeToIntDate(scheduler.RunDate).ToString();
			string scheduleStartTime = this.DateTimeToIntTime(scheduler.RunTime).ToString();
			// Caps the description at 512 characters, the width of the sp_add_job @description
			// parameter.
			if(jobDescr.Length > 512)
				jobDescr = jobDescr.Substring(0, 512);
			// Each notification operator adds its parameter pair only when a name is set. A null
			// or empty name leaves the text out, so that channel gets no notification.
			string mailOperatorString = scheduler.MailOperator==null || string.Compare(scheduler.MailOperator, string.Empty) == 0 ? string.Empty : ", @notify_level_email = 3, @notify_email_operator_name = '" + Common.EscapeString(scheduler.MailOperator) + "' ";
			string netOperatorString  = scheduler.NetOperator==null || string.Compare(scheduler.NetOperator, string.Empty) == 0 ? string.Empty : ", @notify_level_netsend = 3, @notify_netsend_operator_name = '" + Common.EscapeString(scheduler.NetOperator) + "' ";
			string pageOperatorString = scheduler.PageOperator==null || string.Compare(scheduler.PageOperator, string.Empty) == 0 ? string.Empty : ", @notify_level_page = 3, @notify_page_operator_name = '" + Common.EscapeString(scheduler.PageOperator) + "' ";

			string jobQuery =  "USE [msdb]" + System.Environment.NewLine + 
				"BEGIN TRANSACTION" + System.Environment.NewLine +
				"DECLARE @JobID BINARY(16)" + System.Environment.NewLine +
				"DECLARE @ReturnCode INT" + System.Environment.NewLine +
				"SELECT @ReturnCode = 0" + System.Environment.NewLine +
				"EXECUTE @ReturnCode = msdb..sp_add_job " + System.Environment.NewLine + 
				"    @job_id = @JobID OUTPUT," + System.Environment.NewLine +
				"    @job_name = N'" + Common.EscapeString(jobName) + "'," + System.Environment.NewLine +
				"    @description = N'" + Common.EscapeString(jobDescr) + "'," + System.Environment.NewLine +
				"    @enabled = 1," + System.Environment.NewLine +
				"    @owner_login_name = N'" + jobOwner + "'," + System.Environment.NewLine +
				"    @category_name = N'[Uncategorized (Local)]'," + System.Environment.NewLine +
				"    @delete_level = " + ((int)scheduler.DropJobCondition).ToString() + mailOperatorString + netOperatorString + pageOperatorString + System.Environment.NewLine +
				"IF (@@ERROR <> 0 OR @ReturnCode <> 0)" + System.Environment.NewLine +
				"    GOTO QuitWithRollback " + System.Environment.NewLine +
				"EXECUTE @ReturnCode = msdb.dbo.sp_add_jobstep " + System.Environment.NewLine + 
				"    @job_id = @JobID," + System.Environment.NewLine +
				"    @step_id = 1," + System.Environment.NewLine +
				"    @step_name = N'" + Common.EscapeString(jobName) + "'," + System.Environment.NewLine +
				"    @command = N'" + script + "'," + System.Environment.NewLine +
				"    @database_name = " + Common.EscapeName(this.m_connection.ConnectionObject.Database) + "," + System.Environment.NewLine +
				"    @server = N''," + System.Environment.NewLine +
				"    @database_user_name = N''," + System.Environment.NewLine +
				"    @subsystem = N'TSQL'," + System.Environment.NewLine +
				"    @cmdexec_success_code = 0," + System.Environment.NewLine +
				"    @flags = 0," + System.Environment.NewLine +
				"    @retry_attempts = 0," + System.Environment.NewLine +
				"    @retry_interval = 1," + System.Environment.NewLine +
				"    @on_success_step_id = 0," + System.Environment.NewLine +
				"    @on_success_action = 1," + System.Environment.NewLine +
				"    @on_fail_step_id = 0," + System.Environment.NewLine +
				"    @on_fail_action = 2" + System.Environment.NewLine +
				"IF (@@ERROR <> 0 OR @ReturnCode <> 0)" + System.Environment.NewLine +
				"    GOTO QuitWithRollback" + System.Environment.NewLine +
				"EXECUTE @ReturnCode = msdb.dbo.sp_update_job" + System.Environment.NewLine +
				"    @job_id = @JobID," + System.Environment.NewLine +
				"    @start_step_id = 1" + System.Environment.NewLine +
				"IF (@@ERROR <> 0 OR @ReturnCode <> 0)" + System.Environment.NewLine +
				"    GOTO QuitWithRollback" + System.Environment.NewLine +
				"EXECUTE @ReturnCode = msdb.dbo.sp_add_jobserver" + System.Environment.NewLine +
				"    @job_id = @JobID," + System.Environment.NewLine +
				"    @automatic_post = 0" + System.Environment.NewLine +
				"IF (@@ERROR <> 0 OR @ReturnCode <> 0)" + System.Environment.NewLine +
				"    GOTO QuitWithRollback" + System.Environment.NewLine;
			// The schedule is created separately with sp_add_schedule. Its id is captured in
			// @sch_id and attached to the job by the next call.
			jobQuery += System.Environment.NewLine;
			jobQuery += "declare @sch_id as int;";
			jobQuery += System.Environment.NewLine;

			jobQuery +=
				"EXECUTE @ReturnCode = " + System.Environment.NewLine +
				System.Environment.NewLine;

			// FreqType is passed as its integer value, and the start date and time use the packed
			// forms from DateTimeToIntDate and DateTimeToIntTime.
			jobQuery += 
				string.Format("msdb.dbo.sp_add_schedule @schedule_name = N'{0}', @enabled=1, @freq_type = {1}, @freq_interval = {2}, @active_start_date = {3}, @active_start_time = {4}, @freq_recurrence_factor={5}, @freq_subday_type = {6}, @freq_subday_interval = {7}, @schedule_id=@sch_id output", Common.EscapeString(scheduleName), (int)scheduler.FreqType, scheduler.FreqInterval, scheduleStartDate, scheduleStartTime, scheduler.FreqRecurrenceFactor, scheduler.FreqSubdayType, scheduler.FreqSubdayInterval);
			jobQuery +=	System.Environment.NewLine;
			jobQuery += "IF (@@ERROR <> 0 OR @ReturnCode <> 0)" + System.Environment.NewLine +
				"    GOTO QuitWithRollback" + System.Environment.NewLine;
			jobQuery += "EXECUTE @ReturnCode = msdb.dbo.sp_attach_schedule @job_id=@JobID"
				+ ", @schedule_id=@sch_id"
				+ System.Environment.NewLine;
 
			jobQuery +=	
				"IF (@@ERROR <> 0 OR @ReturnCode <> 0)" + System.Environment.NewLine +
				" GOTO QuitWithRollback" + System.Environment.NewLine +
				"COMMIT TRANSACTION" + System.Environment.NewLine + 
				"SELECT 1" + System.Environment.NewLine +
				"GOTO EndSave" + System.Environment.NewLine +
				"QuitWithRollback:" + System.Environment.NewLine +
				"IF (@@TRANCOUNT > 0)" + System.Environment.NewLine +
				"    ROLLBACK TRANSACTION" + System.Environment.NewLine +
				"SELECT -1 " + System.Environment.NewLine + 
				"EndSave: " + System.Environment.NewLine ;
			return jobQuery;
		}
		/// <summary>
		/// Reads the server's startup arguments SqlArg0, SqlArg1 and onward from the registry with
		/// xp_instance_regread until one is missing. It takes the -d (master data file) and -l
		/// (master log file) entries, strips the two-character switch and the file name, and
		/// returns the folders. Both defaults get a trailing backslash. If no row comes back, the
		/// fields stay null and the next property read queries again.
		/// </summary>
		void getDefaultPaths()
		{
			string query = 
				@"
				declare @RegPathParams sysname
				declare @Arg sysname
				declare @Param sysname
				declare @MasterPath nvarchar(512)
				declare @LogPath nvarchar(512)
				declare @ErrorLogPath nvarchar(512)
				declare @n int

				select @n=0
				select @RegPathParams=N'Software\Microsoft\MSSQLServer\MSSQLServer'+'\Parameters'
				select @Param='dummy'
				while(not @Param is null)
				begin
					select @Param=null
					select @Arg='SqlArg'+convert(nvarchar,@n)

					exec master.dbo.xp_instance_regread N'HKEY_LOCAL_MACHINE', @RegPathParams, @Arg, @Param OUTPUT
					if(@Param like '-d%')
					begin
						select @Param=substring(@Param, 3, 255)
						select @MasterPath=substring(@Param, 1, len(@Param) - charindex('\', reverse(@Param)))
					end
					else if(@Param like '-l%')
					begin
						select @Param=substring(@Param, 3, 255)
						select @LogPath=substring(@Param, 1, len(@Param) - charindex('\', reverse(@Param)))
					end
					else if(@Param like '-e%')
					begin
						select @Param=substring(@Param, 3, 255)
						select @ErrorLogPath=substring(@Param, 1, len(@Param) - charindex('\', reverse(@Param)))
					end
					
					select @n=@n+1
				end

SELECT
@MasterPath AS [MasterDBPath],
@LogPath AS [MasterDBLogPath]";
			SqlDataReader reader = null;
			try 
			{
				this.m_connection.Open();
				SqlCommand myCommand = new SqlCommand(query, this.m_connection.ConnectionObject);
				reader = myCommand.ExecuteReader();
				if(reader.Read()) 
				{
					this.m_defaultDataPath = (string)reader["MasterDBPath"] + "\\";
					this.m_defaultLogPath = (string)reader["MasterDBLogPath"] + "\\";
				}
                reader.Close();
			} 
			finally 
			{
				if(reader !=null && !reader.IsClosed) 
					reader.Close();
				this.m_connection.Close();
			}
		}
		
		/// <summary>
		/// Lists every job whose name starts with this table's sliding-window prefix and returns
		/// one sp_delete_job line per job, followed by a trailing newline; with no matching job the
		/// result is only that newline. The names are collected and the reader closed before the
		/// text is built.
		/// </summary>
		string GetDeleteSlidingJobScript(ITable table)
		{
			string script = string.Empty;
			ArrayList jobs = new ArrayList();
			SqlDataReader reader = null;
			this.m_connection.Open();
			try
			{
				string jobNameBeginning = this.GetSlidingJobNameBeginning(table);
				string nameToSearch = jobNameBeginning;
				SqlCommand cmd = new SqlCommand("select name from msdb..sysjobs_view where name like @jobMaskName", m_connection.ConnectionObject);
				nameToSearch = nameToSearch + '%';
				cmd.Parameters.AddWithValue("@jobMaskName", nameToSearch);
				reader = cmd.ExecuteReader();
				while(reader.Read()) 
				{
					jobs.Add((string)reader["name"]);
				}
				reader.Close();
				foreach(string s in jobs)
				{
					string str = "exec msdb..sp_delete_job @job_name='" + Common.EscapeString(s) + "'";
					str += System.Environment.NewLine;
					script += str;
				}
				script += System.Environment.NewLine;
			}
			finally
			{
				if(reader!=null && !reader.IsClosed)
					reader.Close();
				m_connection.Close();
			}
			return script;
		}

		#endregion

		#region  Public methods
		/// <summary>
		/// Raises Operation with the given args. Handlers may set Cancel, which ExecuteScript
		/// checks after each call.
		/// </summary>
		protected void OnOperation(OperationEventArgs evArgs)
		{
			if(Operation!=null) 
				Operation(this, evArgs);
		}
		/// <summary>
		/// Created on first access. The split/merge and conversion builders append to this same
		/// collection, while the partition, unpartition, switch and sliding-window builders return
		/// lists of their own.
		/// </summary>
		public IOperationCollection Operations
		{
			get
			{
				if(m_operations == null)
					m_operations = new OperationCollection();
				return m_operations;
			}
		}
		/// <summary>
		/// Created in the constructor, so it is never null; it holds whatever the last builder
		/// copied in.
		/// </summary>
		public IOperationCollection OperationsForEstimation
		{
			get
			{
				return m_operationsForEstimation;
			}
		}

		public void CheckConnection()
		{
			this.m_connection.Check();
		}
		public IConnection Connection
		{
			get{return m_connection;}
		}

		/// <summary>
		/// Loaded once for the current database from sys.filegroups, keeping only writable
		/// filegroups keyed by data_space_id. ChangeDatabase and Refresh drop the cache.
		/// </summary>
		public IFileGroupCollection FileGroups
		{
			get
			{
				if(m_fileGroups==null) 
				{
                    System.Data.SqlClient.SqlDataReader sqlDataReader = null;
                    this.m_connection.Open();
                    m_fileGroups = new FileGroupCollection(m_connection);
                    string query = "select data_space_id, name from sys.filegroups where is_read_only=0";
                    try
                    {
                        SqlCommand cmd = new SqlCommand(query, m_connection.ConnectionObject);
                        sqlDataReader = cmd.ExecuteReader();
                        while (sqlDataReader.Read())
                        {
                            string buffer = (string)sqlDataReader["name"];
                            int buffer2 = (int)sqlDataReader["data_space_id"];
                            this.m_fileGroups.Add(buffer2, buffer);
                        }
                    }
                    finally
                    {
                        if (sqlDataReader != null) sqlDataReader.Close();
                        this.m_connection.Close();
                    } 
				}
				return this.m_fileGroups;
			}
		}
		/// <summary>
		/// Created on first access for the connection's current database; ChangeDatabase sets it
		/// back to null.
		/// </summary>
		public IDatabase SelectedDatabase
		{
			get 
			{
				if(this.m_selectedDatabase == null) 
				{
					m_selectedDatabase = new Database(m_connection);
				}
				return m_selectedDatabase;
			}
		}
		/// <summary>
		/// Takes the first dotted component of Version as the major version and accepts 9 or
		/// higher, so a string starting "10." passes and one starting "8." fails. A non-numeric
		/// first part returns false. Each call queries the server.
		/// </summary>
		public bool IsValid
		{
			get
			{
				string serverVersion = Version;
				char[] delim = new char[1];
				delim[0] = '.';
				string[] splitted =  serverVersion.Split(delim);
				if(splitted.Length == 0) return false;
				int res;
				try 
				{
					res = System.Convert.ToInt32(splitted[0]);
				}
				catch 
				{
					return false;
				}
				return res >= 9;
			}
		}
		/// <summary>
		/// Runs xp_msver ProductVersion and returns its Character_Value column, or an empty string
		/// when no row comes back.
		/// </summary>
		public string Version
		{
			get
			{
				string version = string.Empty;
				SqlDataReader reader=null;
				try 
				{
					m_connection.Open();
					SqlCommand cmd = new SqlCommand("exec master.dbo.xp_msver ProductVersion" , m_connection.ConnectionObject);
					reader = cmd.ExecuteReader();
					if(reader.Read())
					{
						version = (string)reader["Character_Value"];
					}
					reader.Close();
					return version;
				}
				catch(Exception e)
				{
					throw e;
				}
				finally
				{
					if(reader!=null && !reader.IsClosed)
						reader.Close();
					m_connection.Close();
				}
			}
		}

		public string Script
		{
			get{return m_script;}
		}
		/// <summary>
		/// Runs a list built by the methods in this class on a fresh connection from the delegate.
		/// The first entry must be a UI operation, otherwise an ApplicationException is thrown.
		/// Each UI operation starts a group that includes the non-UI entries after it. When the
		/// group changes, the previous UI operation is marked Success and the new one Working, each
		/// announced through Operation, and a handler that sets Cancel stops the loop. The method
		/// returns true or throws.
		/// </summary>
		public bool ExecuteScript(IOperationCollection operations) 
		{
			this.m_mustCancel = false;
			if(!(((IList)operations)[0] as Operation).IsUI) 
			{
				string str = Utils.GetStringFromResources("UIOPerations");
				throw new ApplicationException(str);
			}

			Operation executedUIOperation = null;
			Operation currentUIOperation = null;
			// Begun at the first Transaction entry and used by every later command; entries before
			// that marker run without a transaction.
			SqlTransaction transaction = null;
			SqlConnection conn = CreateAdditionalConnection();
			bool succeed = true;
			try 
			{
				conn.Open();
				int k;
				for(k = 0; k<operations.Count; k++) 
				{
					Operation operation = (((IList)operations)[k] as Operation);
					if(operation.IsUI) 
						currentUIOperation = operation;
					// Closes out the previous group as soon as a new UI operation is reached.
					if(currentUIOperation != executedUIOperation) 
					{
						if(executedUIOperation!=null) 
						{
							executedUIOperation.StatusInt = OperationStatuses.Success;
							OperationEventArgs doneEv = new OperationEventArgs(executedUIOperation);
							OnOperation(doneEv);
							if(doneEv.Cancel) 
								break;
						}
					}
					if(currentUIOperation != executedUIOperation) 
					{
						currentUIOperation.StatusInt = OperationStatuses.Working;
						OperationEventArgs startedEv = new OperationEventArgs(currentUIOperation);
						OnOperation(startedEv);
						if(startedEv.Cancel) 
							break;
					}

					SqlCommand cmd;
					if(operation.Type == OperationTypes.Transaction && transaction == null)
						transaction = conn.BeginTransaction();
					if(transaction !=null) 
					{
						cmd = new SqlCommand(operation.Script, conn, transaction);
					} 
					else 
					{
						cmd = new SqlCommand(operation.Script, conn, transaction);
					}

					// Publishes the command under the lock that CancelScript also takes.
					lock(this) 
					{
						m_commandBeingExecuted = cmd;
					}
                    //Infinite timeout, so that operations on big tables don't fail with "Timeout expired" after 30 sec.
                    m_commandBeingExecuted.CommandTimeout = 0;
					// Marker entries such as OpenLog, Transaction and CloseLog carry empty scripts
					// and are not sent to the server, but they still take part in the grouping
					// above.
					if(operation.Script.Trim().Length > 0) 
					{
						try 
						{
							m_commandBeingExecuted.ExecuteNonQuery();
						} catch(Exception ex) 
						{
							// A cancelled command surfaces as an exception; m_mustCancel tells a
							// user cancel apart from a real error.
							if(m_mustCancel)
							{
								string errMsg = Utils.GetStringFromResources("TerminatedByUser");
								throw new ApplicationException(errMsg);
							}
							throw ex;
						}
					}
					executedUIOperation = currentUIOperation;
				}
				// k reaches Count only when no handler cancelled, and then the last group is
				// reported as Success; after a cancel the current group gets no final event.
				if(k >= operations.Count && executedUIOperation!=null)
				{
					executedUIOperation.StatusInt = OperationStatuses.Success;
					OperationEventArgs evArgs = new OperationEventArgs(executedUIOperation);
					this.OnOperation(evArgs);
				}
			}
			catch(Exception e) 
			{
				succeed = false;
				throw e;
			}
			finally 
			{
				// succeed turns false only when an exception escapes, so a loop ended by Cancel
				// still commits the work already run in the transaction. Rollback errors are
				// swallowed so that the original exception propagates.
				if(transaction != null) 
				{
					if(succeed) 
					{
						transaction.Commit();
					} else 
					{
						if(transaction.Connection != null) 
						{
   							try 
   							{
								transaction.Rollback();
							}
							catch {}
						}
					}
				}
				// Clears the command under the lock so that a late CancelScript finds nothing to
				// cancel.
				lock(this) 
				{
					this.m_commandBeingExecuted = null;
				}
				conn.Close();
			}
			return true;
		}
		
		/// <summary>
		/// Can be called from another thread while ExecuteScript runs. It sets the flag first and
		/// then cancels the current command, if any, under the same lock.
		/// </summary>
		public void CancelScript() 
		{
			this.m_mustCancel = true;
			lock(this) 
			{
				if(m_commandBeingExecuted!=null) 
				{
					m_commandBeingExecuted.Cancel();
				}
			}
		}

		/// <summary>
		/// Linear, case-sensitive search by exact name over the cached Databases list; it returns
		/// null when no name matches.
		/// </summary>
		public IDatabase GetDatabase(string databaseName)
		{
			foreach(Database db in Databases)
			{
				if(db.Name == databaseName)return db;
			}
			return null;
		}

		/// <summary>
		/// Lists one level of folderName through xp_dirtree with files included, skipping "." and
		/// "..". isFiles selects rows whose file column is 1, and false selects rows where it is 0
		/// (folders). A null folder is sent as an empty string, and the results are bare names, not
		/// full paths.
		/// </summary>
		public IList BrowseFor(string folderName, bool isFiles)
		{
			IList retList = new ArrayList();
			string cmdStr = "exec master.dbo.xp_dirtree @folderName, 1, 1";
			SqlDataReader reader = null;
			SqlCommand cmd = null;
			try 
			{
				m_connection.Open();
				cmd = new SqlCommand(cmdStr, m_connection.ConnectionObject);
				cmd.Parameters.AddWithValue("@folderName", folderName == null ? string.Empty : folderName);
				reader = cmd.ExecuteReader();
				while(reader.Read()) 
				{
					string subdir = (string)reader["subdirectory"];
					if(subdir=="." || subdir==".." )continue;
					if(isFiles && (int)reader["file"] == 1)
						retList.Add(subdir);
					if(!isFiles && (int)reader["file"] == 0)
						retList.Add(subdir);
				}
			}
			catch(Exception e)
			{
				throw e;
			}
			finally
			{
				if(reader!=null && !reader.IsClosed)
					reader.Close();
				cmd.Dispose();
				m_connection.Close();
			}
			return retList;
		}

		/// <summary>
		/// Cached after the first load: each drive letter from xp_fixeddrives with ":\" appended,
		/// so C becomes C:\.
		/// </summary>
		public IList DriveList
		{
			get
			{
				if(m_driveList == null) 
				{
					m_driveList = new ArrayList();
					string cmdStr = "exec master.dbo.xp_fixeddrives";
					SqlDataReader reader = null;
					SqlCommand cmd = null;
					try 
					{
						m_connection.Open();
						cmd = new SqlCommand(cmdStr, m_connection.ConnectionObject);
						reader = cmd.ExecuteReader();
						while(reader.Read()) 
						{
							m_driveList.Add((string)reader["drive"] + @":\");
						}
					}
					catch(Exception e)
					{
						throw e;
					}
					finally
					{
						if(reader!=null && !reader.IsClosed)
							reader.Close();
						cmd.Dispose();
						m_connection.Close();
					}
				}
				return m_driveList;
			}
		}
		/// <summary>
		/// Cached after the first load: names from msdb.dbo.sysoperators, sorted by name.
		/// </summary>
		public IList Operators
		{
			get
			{
				if(m_operators == null) 
				{
					m_operators = new ArrayList();
					string cmdStr = "SELECT name FROM msdb.dbo.sysoperators ORDER BY name";
					SqlDataReader reader = null;
					SqlCommand cmd = null;
					try 
					{
						m_connection.Open();
						cmd = new SqlCommand(cmdStr, m_connection.ConnectionObject);
						reader = cmd.ExecuteReader();
						while(reader.Read()) 
						{
							m_operators.Add((string)reader["name"]);
						}
					}
					catch(Exception e)
					{
						throw e;
					}
					finally
					{
						if(reader!=null && !reader.IsClosed)
							reader.Close();
						cmd.Dispose();
						m_connection.Close();
					}
				}
				return m_operators;
			}
		}

		public Actions Action 
		{
			get{return m_action;}
			set{m_action = value;}
		}

		public bool GenerateMessages
		{
			get{return m_generateMessages;}
			set{m_generateMessages = value;}
		}

		/// <summary>
		/// A read of either path loads both defaults; a null result triggers a new query on the
		/// next read.
		/// </summary>
		public string DefaultDataPath
		{
			get
			{
				if(m_defaultDataPath == null)
					this.getDefaultPaths();
				return m_defaultDataPath;
			}
		}

		public string DefaultLogPath
		{
			get
			{
				if(m_defaultLogPath == null)
					this.getDefaultPaths();
				return m_defaultLogPath;
			}
		}

		/// <summary>
		/// Keeps only the entries whose Operation has IsUI set, in their original order; these are
		/// the entries ExecuteScript reports progress on.
		/// </summary>
		public IOperationCollection GetUIOperations(IOperationCollection operations)
		{
			OperationCollection retCollection = new OperationCollection();
			foreach(IOperation op in operations)
			{
				if((op as Operation).IsUI) 
				{
					retCollection.Add(op);
				}
			}
			return retCollection;
		}

		public IOperationCollection GetUIOperations()
		{
			OperationCollection retCollection = new OperationCollection();
			foreach(IOperation op in this.Operations)
			{
				if((op as Operation).IsUI) 
				{
					retCollection.Add(op);
				}
			}
			return retCollection;
		}

		/// <summary>
		/// Clears the shared operation list and the script, then resets the table's partition
		/// scheme.
		/// </summary>
		public void Reset(ITable table)
		{
			this.ResetScript();
			PartitionScheme ps = (PartitionScheme)((IPartitionedObject)table).PartitionScheme;
			ps.Reset();
		}

		public void Reset(IIndex index)
		{
			this.ResetScript();
			PartitionScheme ps = (PartitionScheme)((IPartitionedObject)index).PartitionScheme;
			ps.Reset();
		}

		public void ResetScript()
		{
			Operations.Clear();
			m_script = string.Empty;
		}

		/// <summary>
		/// Forwards with no objects to align.
		/// </summary>
		public void PartitionIndex(IIndex ind, IPartitionScheme sch, IColumn partitionedColumn, IScheduler scheduler, 
			out IOperationCollection operations, out string resScript)
		{
			this.PartitionIndex(ind, sch, partitionedColumn, null, false, scheduler, out operations, out resScript);
		}

		/// <summary>
		/// Builds, in a new operation list, the script that partitions index ind on scheme sch by
		/// partitionedColumn. After the common head (USE, new filegroups, Transaction marker), it
		/// adds the creation of the function and the scheme when they are new, then the index step,
		/// then one step for each object in objectsForAlignment. Each step carries estimation
		/// units, one per filegroup of the scheme. With a scheduler the list is replaced by a
		/// single job step.
		/// </summary>
		public void PartitionIndex(IIndex ind, IPartitionScheme sch, IColumn partitionedColumn, IPartitionedObjectCollection objectsForAlignment,
			bool useSeparateAlignment, IScheduler scheduler, out IOperationCollection operations, out string resScript)
		{
			PartitionScheme ps = (PartitionScheme)sch;
			operations = new OperationCollection();
			resScript = string.Empty;
			
			operations.Add(string.Empty, OperationTypes.OpenLog, string.Empty);
			
			string t_res = string.Empty;
			string strOut = string.Empty;
			t_res = string.Format("USE {0}", Common.EscapeName(m_connection.ConnectionObject.Database));
			strOut = t_res;
			strOut += Common.STR_GO;
			operations.Add(null, OperationTypes.UseDatabase, t_res);

			IFileGroupCollection fileGroups = this.FileGroups;
			bool newFileGroupsPresent = false;
			foreach(IFileGroup i in fileGroups) 
			{
				FileGroup f = (FileGroup)i;
				if(f.IsNew) 
				{
					newFileGroupsPresent = true;
					break;
				}
			}
			if(newFileGroupsPresent)
				operations.Add(string.Empty, OperationTypes.CloseTransaction, string.Empty);

			t_res = string.Empty;
			foreach(IFileGroup i in fileGroups) 
			{
				FileGroup f = (FileGroup)i;
				if(f.IsNew) 
				{
					t_res += f.GetScriptInt(this.m_selectedDatabase, m_generateMessages, operations);
					t_res += Common.STR_GO;
				}
			}
			strOut += t_res;

			operations.Add(null, OperationTypes.Transaction, string.Empty);
			
			IPartitionFunction func = sch.Function;
			PartitionFunction f1 = (PartitionFunction)func;
			if(f1.IsNew) 
			{
				t_res = f1.GetScriptInt(operations);
				
				strOut += t_res;
			}

			if(ps.IsNew) 
			{
				t_res = ps.GetCreateScript(operations);
				strOut += t_res;
			}

			Index index = (Index)ind;
			// A new index is recorded as an Index operation and an existing one as Partition.
			OperationTypes operType = OperationTypes.Partition;
			if(index.IsNew) 
			{
				operType = OperationTypes.Index;
			}

			Operation operation = (Operation)operations.Add(string.Empty, operType, string.Empty, new EstimationUnitCollection());
			
			t_res = index.GetScriptInt(operations, ps, (Column)partitionedColumn);
			strOut += t_res;

			// Partition i lies between boundary i-1 and boundary i. With 3 boundaries and 4
			// filegroups the pairs are (none, b0), (b0, b1), (b1, b2) and (b2, none).
			for(int i=0; i<ps.FileGroups.Count; i++) 
			{
				IFileGroup fgr = ps.FileGroups[i] as IFileGroup;
				Boundary left   = i > 0                       ? f1.Boundaries[i-1] as Boundary : null;
				Boundary right  = i < f1.Boundaries.Count ? f1.Boundaries[i] as Boundary : null;
				EstimationUnitCollection curOpEstColl = operation.Estimations as EstimationUnitCollection;
				curOpEstColl.Add(fgr, index, f1.Type,  partitionedColumn, left, right);
			}

			// Aligned tables get a ClusteredIndex step built from the table's partition script,
			// and aligned indexes get a Partition step.
			if(objectsForAlignment!=null) 
			{
				ArrayList arrList = new ArrayList();
				ArrayList arrList2 = new ArrayList();
				foreach(IPartitionedObject pobj in objectsForAlignment) 
				{
					ps = (PartitionScheme)sch;
					// With useSeparateAlignment, each aligned object gets its own copy of the
					// function and scheme, created through CreateIdentical with the index name;
					// the same two lists are passed on every pass of the loop.
					if(useSeparateAlignment) 
					{
						PartitionFunction fNew = (ps.Function as PartitionFunction).CreateIdentical(index.Name, partitionedColumn.Datatype.Name, arrList);
						t_res = fNew.GetScriptInt(operations);
						strOut += t_res;
						PartitionScheme psNew = ps.CreateIdentical(index.Name, fNew, arrList2);
						t_res = psNew.GetCreateScript(operations);
						strOut += t_res;
						ps = psNew;
					}
					Operation op = null;
					if(pobj is ITable) 
					{
						op = (Operation)operations.Add(string.Empty, OperationTypes.ClusteredIndex, string.Empty, 
							new EstimationUnitCollection());
						Table tbl = (Table)pobj;
						t_res = tbl.GetPartitionScript(operations, partitionedColumn, ps);
						for(int i=0; i<ps.FileGroups.Count; i++) 
						{
							IFileGroup fgr = sch.FileGroups[i] as IFileGroup;
							Boundary left   = i > 0                       ? f1.Boundaries[i-1] as Boundary : null;
							Boundary right  = i < f1.Boundaries.Count ? f1.Boundaries[i] as Boundary : null;
							EstimationUnitCollection curOpEstColl = op.Estimations as EstimationUnitCollection;
							curOpEstColl.Add(fgr, tbl, f1.Type,  partitionedColumn, left, right);
						}
					} 
					else if(pobj is IIndex) 
					{
						op = (Operation)operations.Add(string.Empty, OperationTypes.Partition, string.Empty,
							new EstimationUnitCollection());
						Index ind2 = (Index)pobj;
						t_res = ind2.GetScriptInt(operations, ps, (Column)partitionedColumn);
						for(int i=0; i<ps.FileGroups.Count; i++) 
						{
							IFileGroup fgr = sch.FileGroups[i] as IFileGroup;
							Boundary left   = i > 0                       ? f1.Boundaries[i-1] as Boundary : null;
							Boundary right  = i < f1.Boundaries.Count ? f1.Boundaries[i] as Boundary : null;
							EstimationUnitCollection curOpEstColl = op.Estimations as EstimationUnitCollection;
							curOpEstColl.Add(fgr, ind2, f1.Type,  partitionedColumn, left, right);
						}
					}
					strOut += t_res;
				}
			}

			operations.Add(string.Empty, OperationTypes.CloseLog, string.Empty);

			resScript = strOut;

			//********************Here small functions for estimation start*********************
			m_operationsForEstimation.Clear();
			foreach (IOperation op in operations)
			{
				m_operationsForEstimation.Add(op);
			}
			//********************Here small functions for estimation End*********************

			if(scheduler!=null) 
			{
				string jobName = generateJobName(m_jobPrefix + m_makeIndexPartitionedPrefix + ind.FullName);
				string jobDescr = Utils.GetStringFromResources("PartitionIndexJobDescr");
				jobDescr = jobDescr + " (" + ind.FullName + ")";
				bool setQuotedIdentifier = false;
				// For an index on a view, the job script is wrapped with SET QUOTED_IDENTIFIER ON.
				if(ind.Parent!=null && ind.Parent is IView)
				{
					setQuotedIdentifier = true;
				}

				resScript = this.modifyOperations(scheduler, operations, jobName, jobDescr, strOut, setQuotedIdentifier);
			}
		}

		/// <summary>
		/// Forwards with no indexes to align.
		/// </summary>
		public void PartitionTable(ITable table, IPartitionScheme sch, IColumn partitionKey, IScheduler scheduler,
			out IOperationCollection operations, out string resScript)
		{
			this.PartitionTable(table, sch, partitionKey, null, false, scheduler, out operations, out resScript);
		}

		/// <summary>
		/// Same flow as PartitionIndex for a table: the common head, creation of a new function or
		/// scheme, a ClusteredIndex step from the table's GetPartitionScript, then a Partition step
		/// for each index in indexesForAlignment, each with estimation units for every filegroup.
		/// The job name uses the table prefix, and no quoted-identifier wrapper is applied.
		/// </summary>
		public void PartitionTable(ITable table, IPartitionScheme sch, IColumn partitionKey, 
			IPartitionedObjectCollection indexesForAlignment, bool useSeparateAlignment, IScheduler scheduler,
			out IOperationCollection operations, out string resScript)
		{
			IFileGroup firstgroup = sch.FileGroups[0] as IFileGroup;
			operations = new OperationCollection();
			resScript  = string.Empty;
			
			operations.Add(string.Empty, OperationTypes.OpenLog, string.Empty);
			
			string res = string.Empty;
			res = string.Format("USE {0}", Common.EscapeName(m_connection.ConnectionObject.Database));
			string strOut = res;
			strOut += Common.STR_GO;
			operations.Add(null, OperationTypes.UseDatabase, res);

			IFileGroupCollection fileGroups = this.FileGroups;
			bool newFileGroupsPresent = false;
			foreach(IFileGroup i in fileGroups) 
			{
				FileGroup f = (FileGroup)i;
				if(f.IsNew) 
				{
					newFileGroupsPresent = true;
					break;
				}
			}
			if(newFileGroupsPresent)
				operations.Add(string.Empty, OperationTypes.CloseTransaction, string.Empty);

			res = string.Empty;
			foreach(IFileGroup i in fileGroups) 
			{
				FileGroup f = (FileGroup)i;
				if(f.IsNew) 
				{
					res += f.GetScriptInt(this.m_selectedDatabase, m_generateMessages, operations);
					res += Common.STR_GO;
				}
			}
			strOut += res;
			
			operations.Add(null, OperationTypes.Transaction, string.Empty);

			IPartitionFunction func = sch.Function;
			PartitionFunction f1 = (PartitionFunction)func;
			if(f1.IsNew) 
			{
				res = f1.GetScriptInt(operations);
				strOut += res;
			}
			PartitionScheme ps = (PartitionScheme)sch;
			if(ps.IsNew) 
			{
				res = ps.GetCreateScript(operations);
				strOut += res;
			}

			EstimationUnitCollection ec = new EstimationUnitCollection();
			Operation op = (Operation)operations.Add(string.Empty, OperationTypes.ClusteredIndex, string.Empty,
				 ec);
			Table t = (Table)table;
			res = t.GetPartitionScript(operations, partitionKey, sch);
			strOut += res;
			firstgroup = sch.FileGroups[0] as IFileGroup;

			for(int i=0; i<ps.FileGroups.Count; i++) 
			{
				IFileGroup fgr = ps.FileGroups[i] as IFileGroup;
				Boundary left  = i > 0                       ? f1.Boundaries[i-1] as Boundary : null;
				Boundary right = i < f1.Boundaries.Count ? f1.Boundaries[i] as Boundary : null;
				EstimationUnitCollection curOpEstColl = op.Estimations as EstimationUnitCollection;
				curOpEstColl.Add(fgr, t, f1.Type, partitionKey, left, right);
			}

			if(indexesForAlignment!=null) 
			{
				ArrayList arrList = new ArrayList();
				ArrayList arrList2 = new ArrayList();
				foreach(IPartitionedObject pobj in indexesForAlignment) 
				{
					// Entries are cast with as, so each one is expected to be an IIndex.
					IIndex ind = pobj as IIndex;
					ps = (PartitionScheme)sch;
					if(useSeparateAlignment) 
					{
						PartitionFunction fNew = (ps.Function as PartitionFunction).CreateIdentical(ind.Name, partitionKey.Datatype.Name, arrList);

						res = fNew.GetScriptInt(operations);
						strOut += res;
						PartitionScheme psNew = ps.CreateIdentical(ind.Name, fNew, arrList2);
						res = psNew.GetCreateScript(operations);
						strOut += res;
						ps = psNew;
					}

					Operation op2 = (Operation)operations.Add(string.Empty, OperationTypes.Partition, string.Empty,
						new EstimationUnitCollection());
					res = ((Index)ind).GetScriptInt(operations, ps, (Column)partitionKey);
					strOut += res;
					for(int i=0; i<ps.FileGroups.Count; i++) 
					{
						IFileGroup fgr = sch.FileGroups[i] as IFileGroup;
						Boundary left   = i > 0                       ? f1.Boundaries[i-1] as Boundary : null;
						Boundary right  = i < f1.Boundaries.Count ? f1.Boundaries[i] as Boundary : null;

						EstimationUnitCollection curOpEstColl = op2.Estimations as EstimationUnitCollection;
						curOpEstColl.Add(fgr, ind, f1.Type,  partitionKey, left, right);
					}
				}
			}

			operations.Add(string.Empty, OperationTypes.CloseLog, string.Empty);

			resScript = strOut;

			//********************Here small functions for estimation start*********************
			m_operationsForEstimation.Clear();
			foreach (IOperation oper in operations)
			{
				m_operationsForEstimation.Add(oper);
			}
			//********************Here small functions for estimation End*********************

			if(scheduler!=null) 
			{
				string jobName = generateJobName(m_jobPrefix + m_makeTablePartitionedPrefix + t.FullName);
				string jobDescr = Utils.GetStringFromResources("PartitionTableJobDescr");
				jobDescr = jobDescr + " (" + t.FullName + ")";

				resScript = this.modifyOperations(scheduler, operations, jobName, jobDescr, strOut, false);
			}
		}

		/// <summary>
		/// Moves the table back onto fileGroup. A new fileGroup is created first, before the
		/// Transaction marker. The ClusteredIndex step gets one estimation unit for each partition
		/// of the current scheme, all targeting fileGroup. The table's sliding-window jobs are
		/// deleted in a ScriptJob step before the unpartition script.
		/// </summary>
		public void UnpartitionTable(ITable tbl, IFileGroup fileGroup, IScheduler scheduler, 
			out IOperationCollection operations, out string resScript)
		{
			Table table = (Table)tbl;
			operations = new OperationCollection();
			resScript = string.Empty;
			
			operations.Add(string.Empty, OperationTypes.OpenLog, string.Empty);
			
			string res = string.Empty;
			res = string.Format("USE {0}", Common.EscapeName(m_connection.ConnectionObject.Database));
			string strOut = res;
			strOut += Common.STR_GO;
			operations.Add(null, OperationTypes.UseDatabase, res);

			// Both the marker and the filegroup script come before the Transaction marker, so the
			// filegroup is created outside the transaction.
			if(fileGroup.IsNew) 
			{
				operations.Add(string.Empty, OperationTypes.CloseTransaction, string.Empty);
			}

			if(fileGroup.IsNew) 
			{
				res = ((FileGroup)fileGroup).GetScriptInt(this.m_selectedDatabase, m_generateMessages, operations);
				strOut += res;
				strOut += Common.STR_GO;
			}
			
			operations.Add(null, OperationTypes.Transaction, string.Empty);

			Operation operation = (Operation)operations.Add(string.Empty, OperationTypes.ClusteredIndex, string.Empty,
				new EstimationUnitCollection());
			for(int i=0; i<tbl.PartitionScheme.FileGroups.Count; i++) 
			{
				Boundary left   = i > 0                       ? tbl.PartitionScheme.Function.Boundaries[i-1] as Boundary : null;
				Boundary right  = i < tbl.PartitionScheme.Function.Boundaries.Count ? tbl.PartitionScheme.Function.Boundaries[i] as Boundary : null;
				EstimationUnitCollection curOpEstColl = operation.Estimations as EstimationUnitCollection;
				curOpEstColl.Add(fileGroup, tbl, tbl.PartitionScheme.Function.Type,  tbl.PartitionedColumn, left, right);
			}

			// Removes the table's sliding-window jobs as part of the same script.
			res = this.GetDeleteSlidingJobScript(tbl);
			operations.Add(null, OperationTypes.ScriptJob, res);
			strOut += res;

			res = table.GetUnpartitionScript(operations, fileGroup);
			strOut += res;
 
			operations.Add(string.Empty, OperationTypes.CloseLog, string.Empty);

			resScript = strOut;

			//********************Here small functions for estimation start*********************
			m_operationsForEstimation.Clear();
			foreach (IOperation op in operations)
			{
				m_operationsForEstimation.Add(op);
			}
			//********************Here small functions for estimation End*********************

			if(scheduler!=null) 
			{
				string jobName = generateJobName(m_jobPrefix + m_makeTableUnpartitionedPrefix + tbl.FullName);
				string jobDescr = Utils.GetStringFromResources("UnpartitionTableJobDescr");
				jobDescr = jobDescr + " (" + tbl.FullName + ")";

				resScript = this.modifyOperations(scheduler, operations, jobName, jobDescr, strOut, false);
			}
		}

		/// <summary>
		/// Replaces the step list with OpenLog, one ScriptJob named jobName whose script creates
		/// the Agent job, and CloseLog, so running the list only creates the job and the work runs
		/// when the schedule fires. The script is escaped once here for the job step literal, and
		/// the unescaped script is returned for display.
		/// </summary>
		string modifyOperations(IScheduler scheduler, IOperationCollection operations, string jobName, string jobDescr,
			string script, bool setQuotedIdentifier)
		{
			operations.Clear();
			string scriptTemp = Common.EscapeString(script);
			string jobScript = this.getJobScript(jobName, jobDescr, "schedule1", scheduler, scriptTemp, setQuotedIdentifier);
			operations.Add(string.Empty, OperationTypes.OpenLog, string.Empty);
			operations.Add(jobName, OperationTypes.ScriptJob, jobScript);
			operations.Add(string.Empty, OperationTypes.CloseLog, string.Empty);
			return script;
		}

		/// <summary>
		/// Index counterpart of UnpartitionTable: an optional new filegroup, a Partition step with
		/// one estimation unit per current partition targeting fileGroup, then the script from
		/// Index.GetCreateIndexScript on fileGroup. No sliding-job cleanup is added, and indexes on
		/// views get the quoted-identifier wrapper when scheduled.
		/// </summary>
		public void UnpartitionIndex(IIndex index, IFileGroup fileGroup, IScheduler scheduler,
			out IOperationCollection operations,  out string resScript)
		{
			Index ind = (Index)index;
			operations = new OperationCollection();
			resScript = string.Empty;
			
			operations.Add(string.Empty, OperationTypes.OpenLog, string.Empty);
			
			string res = string.Empty;
			res = string.Format("USE {0}", Common.EscapeName(m_connection.ConnectionObject.Database));
			string strOut = res;
			strOut += Common.STR_GO;
			operations.Add(null, OperationTypes.UseDatabase, res);

			if(fileGroup.IsNew) 
			{
				operations.Add(string.Empty, OperationTypes.CloseTransaction, string.Empty);
			}

			if(fileGroup.IsNew) 
			{
				res = ((FileGroup)fileGroup).GetScriptInt(this.m_selectedDatabase, m_generateMessages, operations);
				strOut += res;
				strOut += Common.STR_GO;
			}
			
			operations.Add(null, OperationTypes.Transaction, string.Empty);

			Operation operation = (Operation)operations.Add(string.Empty, OperationTypes.Partition, string.Empty,
				new EstimationUnitCollection());
			for(int i=0; i<ind.PartitionScheme.FileGroups.Count; i++) 
			{
				Boundary left   = i > 0 ? ind.PartitionScheme.Function.Boundaries[i-1] as Boundary : null;
				Boundary right  = i < ind.PartitionScheme.Function.Boundaries.Count ? ind.PartitionScheme.Function.Boundaries[i] as Boundary : null;
				EstimationUnitCollection curOpEstColl = operation.Estimations as EstimationUnitCollection;
				curOpEstColl.Add(fileGroup, ind, ind.PartitionScheme.Function.Type,  ind.PartitionedColumn, left, right);
			}

			res = Index.GetCreateIndexScript(ind, fileGroup, true, ind.IsClustered, operations, m_connection);
			strOut += res;

			operations.Add(string.Empty, OperationTypes.CloseLog, string.Empty);

			resScript = strOut;

			//********************Here small functions for estimation start*********************
			m_operationsForEstimation.Clear();
			foreach (IOperation op in operations)
			{
				m_operationsForEstimation.Add(op);
			}
			//********************Here small functions for estimation End*********************

			if(scheduler!=null) 
			{
				string jobName = generateJobName(m_jobPrefix + m_makeIndexUnpartitionedPrefix + index.FullName);
				string jobDescr = Utils.GetStringFromResources("UnpartitionIndexJobDescr");
				jobDescr = jobDescr + " (" + index.FullName + ")";
				bool setQuotedIdentifier = false;
				if(index.Parent!=null && index.Parent is IView)
				{
					setQuotedIdentifier = true;
				}

				resScript = this.modifyOperations(scheduler, operations, jobName, jobDescr, strOut, setQuotedIdentifier);
			}
		}

		/// <summary>
		/// Split, Merge, SplitIndex and MergeIndex all pass the object's partition scheme to
		/// GetSplitMergeScript, which asks the scheme for its split/merge steps; the result goes to
		/// Script and to the shared Operations list.
		/// </summary>
		public void Split(ITable table)
		{
			PartitionScheme ps = (PartitionScheme)table.PartitionScheme;
			m_script = this.GetSplitMergeScript(ps, null);
		}

		public void Merge(ITable table)
		{
			PartitionScheme ps = (PartitionScheme)table.PartitionScheme;
			m_script = this.GetSplitMergeScript(ps, null);
		}

		public void SplitIndex(IIndex index)
		{
			PartitionScheme ps = (PartitionScheme)index.PartitionScheme;
			m_script = this.GetSplitMergeScript(ps, null);
		}

		public void MergeIndex(IIndex index)
		{
			PartitionScheme ps = (PartitionScheme)index.PartitionScheme;
			m_script = this.GetSplitMergeScript(ps, null);
		}

		public void Split(ITable table, IScheduler scheduler)
		{
			PartitionScheme ps = (PartitionScheme)table.PartitionScheme;
			m_script = this.GetSplitMergeScript(ps, scheduler);
		}

		public void Merge(ITable table, IScheduler scheduler)
		{
			PartitionScheme ps = (PartitionScheme)table.PartitionScheme;
			m_script = this.GetSplitMergeScript(ps, scheduler);
		}

		/// <summary>
		/// An index on a view needs QUOTED_IDENTIFIER ON in the scheduled job.
		/// </summary>
		public void SplitIndex(IIndex index, IScheduler scheduler)
		{
			PartitionScheme ps = (PartitionScheme)index.PartitionScheme;
			bool setQuotedIdentifier = false;
			if(index.Parent!=null && index.Parent is IView)
			{
				setQuotedIdentifier = true;
			}

			m_script = this.GetSplitMergeScript(ps, scheduler, setQuotedIdentifier);
		}

		public void MergeIndex(IIndex index, IScheduler scheduler)
		{
			PartitionScheme ps = (PartitionScheme)index.PartitionScheme;
			bool setQuotedIdentifier = false;
			if(index.Parent!=null && index.Parent is IView)
			{
				setQuotedIdentifier = true;
			}

			m_script = this.GetSplitMergeScript(ps, scheduler, setQuotedIdentifier);
		}

		/// <summary>
		/// A column can serve as a partition key when its type name matches a system type, compared
		/// case-insensitively, and is none of ntext, text, image, xml or timestamp. varchar,
		/// nvarchar and varbinary columns whose Length equals the type's max_length from sys.types
		/// are rejected: the loop continues, no later type matches, and res stays false.
		/// </summary>
		public bool IsAllowedColumn(IColumn column)
		{
			bool res=false;
			foreach(IDataType dt in this.SystemTypes)
			{
				if(string.Compare(dt.Name, column.Datatype.Name, true)==0) 
				{
					if(string.Compare(dt.Name, "varchar", true)==0 && column.Length == dt.MaxLength) 
						continue;
					if(string.Compare(dt.Name, "nvarchar", true)==0 && column.Length == dt.MaxLength) 
						continue;
					if(string.Compare(dt.Name, "varbinary", true)==0 && column.Length == dt.MaxLength) 
						continue;
					res=true;
					break;
				}
			}
			return
				res &&
				string.Compare(column.Datatype.Name, "ntext", true)!=0 &&
				string.Compare(column.Datatype.Name, "text", true)!=0 &&
				string.Compare(column.Datatype.Name, "image", true)!=0 &&
				string.Compare(column.Datatype.Name, "xml", true)!=0 &&
				string.Compare(column.Datatype.Name, "timestamp", true)!=0;
		}
		/// <summary>
		/// Cached list of every name in sys.databases; GetDatabase searches it.
		/// </summary>
		public IDatabaseCollection Databases
		{
			get
			{
				if(m_databases == null) 
				{
					m_databases = new DatabaseCollection(this, m_connection);

					SqlDataReader reader = null;
					try 
					{
						m_connection.Open();
						SqlCommand cmd = new SqlCommand("select name from sys.databases", m_connection.ConnectionObject);

						reader = cmd.ExecuteReader();
						while(reader.Read()) 
						{
							string name = (string)reader["name"];
							m_databases.Add(name);
						}
						reader.Close();
					}
					finally 
					{
						if(reader !=null && !reader.IsClosed) 
							reader.Close();
						m_connection.Close();
					}
				}
				return m_databases;
			}
		}

		/// <summary>
		/// Cached. The filter keeps only rows whose system and user type ids match, which leaves
		/// out user-defined alias types; IsAllowedColumn compares against this list.
		/// </summary>
		public IDataTypeCollection SystemTypes
		{
			get
			{
				if(m_systemTypes == null) 
				{
					m_systemTypes = DataTypeCollection.CreateByQuery(
						this, m_connection,
						@"select system_type_id, user_type_id, name, max_length 
from sys.types where system_type_id = user_type_id ");
				}
				return m_systemTypes;
			}
		}
		/// <summary>
		/// Casts to TableForConverting; the steps go to the shared Operations list and the text to
		/// Script.
		/// </summary>
		public void ConvertPartitionedViewToTable(ITable table)
		{
			m_script = ((TableForConverting)table).GetConvertScript(this.Operations);
		}
		public IIndexCollection CreateIndexCollection()
		{
			return new IndexCollection(m_connection);
		}

		public IPartitionedObjectCollection CreatePartitionedObjectCollection()
		{
			return new PartitionedObjectCollection(this.m_connection);	
		}

		/// <summary>
		/// Builds an ALTER TABLE ... SWITCH from srcTable to dstTable. Partition numbers are
		/// 1-based and 0 means the whole table, so srcPartition 2 with dstPartition 0 gives SWITCH
		/// PARTITION 2 TO the destination table. When dstTable is null, a table named newTableName
		/// is created first in the source schema and used as the destination. Everything follows
		/// the Transaction marker, and OperationsForEstimation is left unchanged.
		/// </summary>
		public void Switch(ITable srcTable, int srcPartition, ITable dstTable, int dstPartition, IScheduler scheduler, string newTableName,
			out IOperationCollection operations,  out string resScript)
		{
			operations = new OperationCollection();
			resScript = string.Empty;
			
			operations.Add(string.Empty, OperationTypes.OpenLog, string.Empty);
			
			string res = string.Empty;
			res = "USE ";
			res += Common.EscapeName(m_connection.ConnectionObject.Database);
			System.Text.StringBuilder strOut = new System.Text.StringBuilder();
			strOut.Append(res);
			strOut.Append(Common.STR_GO);
			operations.Add(null, OperationTypes.UseDatabase, res);

			operations.Add(null, OperationTypes.Transaction, string.Empty);

			if(dstTable == null) 
			{
				IFileGroup fileGroup;
				// The filegroup of partition n is FileGroups[n-1] of the source scheme; partition
				// 0 takes the source's own dataspace as the filegroup.
				if(srcPartition == 0) 
				{
					fileGroup = ((IPartitionedObject)srcTable).Dataspace as IFileGroup;
				} 
				else
				{
					fileGroup = (IFileGroup)(((IPartitionedObject)srcTable).Dataspace as IPartitionScheme).FileGroups[srcPartition-1];
				}
				res = CreateTableLike(this.SelectedDatabase, srcTable, newTableName, fileGroup.Name);
				operations.Add(newTableName, OperationTypes.Table, res);
				strOut.Append(res);
				strOut.Append(Common.STR_GO);
				// In-memory Table carrying the name and schema of the table created above, used
				// for the SWITCH text.
				dstTable = new Table(m_connection, -1, newTableName, srcTable.Schema);
			}

			res = "ALTER TABLE ";
			res += Common.EscapeName(srcTable.Schema);
			res += '.';
			res += Common.EscapeName(srcTable.Name);
			res += " SWITCH";
			if(srcPartition>0) 
			{
				res += " PARTITION ";
				res += srcPartition;
			}
			res += " TO ";
			res += Common.EscapeName(dstTable.Schema);
			res += '.';
			res += Common.EscapeName(dstTable.Name);
			if(dstPartition>0) 
			{
				res += " PARTITION ";
				res += dstPartition;
			}
			strOut.Append(res);
			strOut.Append(Common.STR_GO);
			operations.Add(string.Empty, OperationTypes.Switch, res);

			operations.Add(string.Empty, OperationTypes.CloseLog, string.Empty);

			resScript = strOut.ToString();
		}

		public IPartitionFunction CreatePartitionFunction(string name, PartitionFunctionTypes type, string datatypeName, 
			string collation, int length, int precision, int scale, int systemTypeId)
		{
			return new PartitionFunction(m_connection, -1, name, type, datatypeName, collation, 
				length, precision, scale, systemTypeId);
		}
		
		public IPartitionScheme CreatePartitionScheme(IPartitionFunction function)
		{
			return  new PartitionScheme(this.m_connection, string.Empty, function, false);
		}

		/// <summary>
		/// Checks run in order. Matching name and schema (case-insensitive) give
		/// TablesAtSamePosition. An unpartitioned destination with any rows, or a partitioned one
		/// with rows in dstPartition, gives DestinationHasRows. Anything else gives AllIsOk.
		/// </summary>
		public ValidateSwitchResults ValidateSwitch(ITable sourceTable, ITable destinationTable, int dstPartition)
		{
			if(string.Compare(sourceTable.Name, destinationTable.Name, true)==0 && 
				string.Compare(sourceTable.Schema, destinationTable.Schema, true) == 0) 
			{
				return ValidateSwitchResults.TablesAtSamePosition;
			}
			
			if(!destinationTable.IsPartitioned && destinationTable.GetNumRecords(-1)>0) 
			{
				return ValidateSwitchResults.DestinationHasRows;
			}
			
			if(destinationTable.IsPartitioned && destinationTable.GetNumRecords(dstPartition)>0) 
			{
				return ValidateSwitchResults.DestinationHasRows;
			}
			return ValidateSwitchResults.AllIsOk;
		}

		/// <summary>
		/// Adds nPeriods units to startDate; negative counts move back in time. Week adds 7 days
		/// per period, and an unhandled unit returns DateTime.MinValue.
		/// </summary>
		DateTime AddPeriods(DateTime startDate, SlidingWindowUnits unit, int nPeriods)
		{
			DateTime result = startDate;
			switch(unit) 
			{
				case SlidingWindowUnits.Day:
					return result.AddDays(nPeriods);
				case SlidingWindowUnits.Month:
					return result.AddMonths(nPeriods);
				case SlidingWindowUnits.Week:
					return result.AddDays(7*nPeriods);
				case SlidingWindowUnits.Year:
					return result.AddYears(nPeriods);
				case SlidingWindowUnits.Hour:
					return result.AddHours(nPeriods);
				case SlidingWindowUnits.Minute:
					return result.AddMinutes(nPeriods);
				case SlidingWindowUnits.Second:
					return result.AddSeconds(nPeriods);
				default:
					return DateTime.MinValue;
			}
		}

		/// <summary>
		/// Wraps script in begin, use [archDatabase] and end, escapes the whole block as one string
		/// literal, and returns an exec of this instance's procedure in msdb under schema
		/// prodSchema. archDatabase and prodSchema are placed inside brackets exactly as given.
		/// </summary>
		string WrapExtraExec(string script, string prodSchema, string archDatabase)
		{
			string res = "begin" + System.Environment.NewLine;
			res += "use [" +
				archDatabase +
				"];" + System.Environment.NewLine;
			res += script;
			res += System.Environment.NewLine;
			res += "end"+ System.Environment.NewLine;
			
			string execScript = 
				"exec [msdb].[" + prodSchema + "].[" + this.m_extraexecProcName + "] '";
			execScript += Common.EscapeString(res);
			execScript += "'";

			return execScript;
		}

		/// <summary>
		/// Produces the partition script for an archive table that so far exists only in the
		/// generated script. It runs createLikeScript in a temporary transaction, loads the new
		/// table's metadata from sys.tables, and asks the table for its partition script plus
		/// aligned nonclustered indexes. The finally block restores the connection's previous
		/// transaction and rolls the temporary one back, so the table is never kept. It throws when
		/// the table cannot be found.
		/// </summary>
		string GetSpecialPartitionScript(string newArchiveTableName, string newArchiveTableScheme, string createLikeScript,
			IColumn partitionKey,
			IPartitionScheme partitionScheme)
		{
			string res = string.Empty;
			Transaction tmptr = null;
			Table tmptbl = null;
            Transaction old_transaction = m_connection.CurrentTransaction;
			m_connection.Open();
			try
			{
				tmptr = (Transaction)m_connection.BeginTransaction();
				SqlCommand cmd = new SqlCommand(createLikeScript, m_connection.ConnectionObject, tmptr.TransactionObject);
				cmd.ExecuteNonQuery();
				SqlDataReader sdr = null;
				string sqlStr = @"select t.object_id, t.name, s.name as schema_name 
from sys.tables t, sys.schemas s
where t.name=@TableName and s.name=@SchemeName and
s.schema_id=t.schema_id order by s.name, t.name";
				cmd = new SqlCommand(sqlStr, m_connection.ConnectionObject, tmptr.TransactionObject);
				cmd.Parameters.AddWithValue("@TableName", newArchiveTableName);
				cmd.Parameters.AddWithValue("@SchemeName", newArchiveTableScheme);
				TableCollection tblcoll = new TableCollection(this.m_connection);
				sdr = cmd.ExecuteReader();
				try
				{
					Table.AddTableFromReader(tblcoll, sdr);
				}
				finally
				{
					if(sdr != null) sdr.Close();
				}

				foreach(Table t in tblcoll)
				{
					tmptbl = t;
					break;
				}
				if(tmptbl == null) throw new ApplicationException(Utils.GetStringFromResources("CouldNotFindTable"));
                // Makes the temporary transaction current on the wrapper while the table's scripts
                // are generated.
                m_connection.CurrentTransaction = tmptr;
                res = tmptbl.GetPartitionScript2(partitionKey, partitionScheme);
				res += this.AlignNonclusteredIndexes(tmptbl, (PartitionScheme)partitionScheme, (Column)partitionKey);
			}
			finally
			{
				m_connection.CurrentTransaction = old_transaction;
				if(tmptr!=null) tmptr.Rollback();
				m_connection.Close();
			}

			return res;
		}
		/// <summary>
		/// Returns one create-index script per nonclustered index of table, each placed on
		/// schemeToCreate with partitionKey and separated by newlines; the result is empty when
		/// there are no nonclustered indexes.
		/// </summary>
		string AlignNonclusteredIndexes(ITable table, PartitionScheme schemeToCreate,
			Column partitionKey)
		{
			string res = string.Empty;
			foreach(IIndex ind in table.Indexes)
			{
				if(!ind.IsClustered)
				{
					res += Index.GetCreateIndexScript2(
						ind, schemeToCreate, partitionKey, true, ind.IsClustered);
					res += System.Environment.NewLine;
				}
			}
			return res;
		}

		/// <summary>
		/// Builds the sliding-window setup; startPoint must be a DateTime and windowSz an int,
		/// otherwise an ApplicationException is thrown. The script partitions the production table
		/// when needed, creates the archive table when archTable is null and partitions it when
		/// needed. Then, in msdb, it recreates the sliding-window procedure and adds a scheduled
		/// job that runs the generator's job script. The estimation list is not touched.
		/// </summary>
		public void MakeSlidingWindowScenario2(ITable prodTable, ITable archTable, IColumn partitionKey,
			IPartitionScheme prodPartScheme, object startPoint, object windowSz, SlidingWindowUnits unit,
			bool mergeArchiveTable, string newArchiveTableName, string dateMask,
			out IOperationCollection operations,  out string resScript, out string jobScript, out string jobName)
		{
			if(!(startPoint is DateTime) || !(windowSz is int)) 
			{
				throw new ApplicationException("Server: Currently, startPoint must be DateTime and period must be int (number of months).");
			}
			// numWindows is the number of units in one window; it drives both the archive boundary
			// and the job schedule.
			int numWindows = (int)windowSz;
			operations = new OperationCollection();
			resScript = string.Empty;
			jobScript = string.Empty;
			
			operations.Add(string.Empty, OperationTypes.OpenLog, string.Empty);
			
			System.Text.StringBuilder strOut = new System.Text.StringBuilder();
			string res = string.Empty;
			res = "USE ";
			res += Common.EscapeName(m_connection.ConnectionObject.Database);
			strOut.Append(res);
			strOut.Append(Common.STR_GO);
			operations.Add(null, OperationTypes.UseDatabase, res);

			IFileGroupCollection fileGroups = this.FileGroups;
			bool newFileGroupsPresent = false;
			foreach(IFileGroup i in fileGroups) 
			{
				FileGroup f = (FileGroup)i;
				if(f.IsNew) 
				{
					newFileGroupsPresent = true;
					break;
				}
			}
			if(newFileGroupsPresent)
				operations.Add(string.Empty, OperationTypes.CloseTransaction, string.Empty);

			res = string.Empty;
			foreach(IFileGroup i in fileGroups) 
			{
				FileGroup f = (FileGroup)i;
				if(f.IsNew) 
				{
					res += f.GetScriptInt(this.m_selectedDatabase, m_generateMessages, operations);
					res += Common.STR_GO;
				}
			}
			strOut.Append(res);
			
			
			operations.Add(null, OperationTypes.Transaction, string.Empty);

			// An unpartitioned production table is partitioned with the given scheme, whose
			// function and scheme are created through GetCreateScript2, and its nonclustered
			// indexes are aligned to it.
			if(!prodTable.IsPartitioned) 
			{
				PartitionScheme ps = (PartitionScheme)prodPartScheme;
				PartitionFunction f = (PartitionFunction)prodPartScheme.Function;
				res = f.GetCreateScript2();
				operations.Add(f.Name, OperationTypes.PartitionFunction, res);
				strOut.Append(res);
				strOut.Append(Common.STR_GO);

				res = ps.GetCreateScript2();
				operations.Add(ps.Name, OperationTypes.PartitionScheme, res);
				strOut.Append(res);
				strOut.Append(Common.STR_GO);

				operations.Add(string.Empty, OperationTypes.ClusteredIndex, string.Empty);
				Table tb = (Table)prodTable;
				res = tb.GetPartitionScript(operations, partitionKey, ps);
				strOut.Append(res);
				strOut.Append(Common.STR_GO);

				res = this.AlignNonclusteredIndexes(prodTable, ps, (Column)partitionKey);
				strOut.Append(res);
				operations.Add(null, OperationTypes.Partition, res);
				strOut.Append(Common.STR_GO);
			}

			{
				string lastMaskCreatedTableCreateLike=null;
				{
					bool needToCreateArchiveTable = archTable == null;
					if(needToCreateArchiveTable) 
					{
						// The create script is kept so that GetSpecialPartitionScript can replay
						// it, since the archive table is not yet in the database. The new table
						// goes into the production table's schema.
						res = lastMaskCreatedTableCreateLike = CreateTableLike(this.SelectedDatabase, prodTable, newArchiveTableName, "PRIMARY");
						operations.Add(newArchiveTableName, OperationTypes.Table, res);
						strOut.Append(res);
						strOut.Append(Common.STR_GO);
						archTable = new Table(m_connection, -1, newArchiveTableName, prodTable.Schema);
					}
				

				int len = partitionKey.Length;
				string coll = partitionKey.Collation;
					if(!archTable.IsPartitioned) 
					{
						string funcName = PartitionFunctionCollection.GenerateName(
							m_connection, archTable.Name, partitionKey.DatatypeName);

						// The archive function is range LEFT with a single boundary, so the
						// archive scheme takes exactly two filegroups, the production scheme's
						// first two.
						PartitionFunction f = new PartitionFunction(m_connection, -1, funcName, PartitionFunctionTypes.Left, 
							partitionKey.DatatypeName , coll , len , partitionKey.Precision , partitionKey.Scale , partitionKey.Datatype.SystemTypeID);
						
						// The boundary is startPoint moved back by numWindows*(production
						// filegroups - 2) units; with Month, windowSz 2 and 5 production
						// filegroups it is startPoint minus 6 months.
						DateTime bound = this.AddPeriods((DateTime)startPoint, unit, -1*(numWindows*(prodPartScheme.FileGroups.Count-2)));

						// A datetime key gets the DateTime boundary, and any other key type gets
						// the date formatted through dateMask.
						bool isdatetime = partitionKey.Datatype.SystemDataType.Name == "datetime";
						if(isdatetime) 
						{
							f.Boundaries.AddBoundaryValue(bound);
						}
						else
						{
							f.Boundaries.AddBoundaryValue(this.Date2CustomString(bound, dateMask));
						}
						res = f.GetCreateScript2();
						operations.Add(f.Name, OperationTypes.PartitionFunction, res);
						strOut.Append(res);
						strOut.Append(Common.STR_GO);

						string schemeName = PartitionSchemeCollection.GenerateName(
							m_connection, archTable.Name, partitionKey.DatatypeName);

						PartitionScheme ps = new PartitionScheme(m_connection, schemeName, f, false);

						ps.FileGroups.Add(prodPartScheme.FileGroups[0]);
						ps.FileGroups.Add(prodPartScheme.FileGroups[1]);

						res = ps.GetCreateScript2();
						operations.Add(ps.Name, OperationTypes.PartitionScheme, res);
						strOut.Append(res);
						strOut.Append(Common.STR_GO);

						// A table created in this script cannot be read yet, so its partition
						// script comes from GetSpecialPartitionScript; an existing archive table
						// is partitioned and aligned directly.
						if(needToCreateArchiveTable)
						{
							res = this.GetSpecialPartitionScript(newArchiveTableName, prodTable.Schema,
								lastMaskCreatedTableCreateLike, partitionKey, ps);
							operations.Add(string.Empty, OperationTypes.ClusteredIndex, res);
							strOut.Append(res);
							strOut.Append(Common.STR_GO);
						}
						else 
						{
							Table tb = (Table)archTable;
							operations.Add(string.Empty, OperationTypes.ClusteredIndex, string.Empty);
							res = tb.GetPartitionScript(operations, partitionKey, ps);
							strOut.Append(res);
							strOut.Append(Common.STR_GO);
							res = this.AlignNonclusteredIndexes(archTable, ps, (Column)partitionKey);
							strOut.Append(res);
							operations.Add(null, OperationTypes.ClusteredIndex, res);
							strOut.Append(Common.STR_GO);
						}
					}
				}
			}
			// Switches back to the connection's database after the archive steps.
			res = "USE ";
			res += Common.EscapeName(this.m_connection.ConnectionObject.Database);
			strOut.Append(res);
			strOut.Append(Common.STR_GO);
			operations.Add(null, OperationTypes.UseDatabase, res);

			// The generator gets the same server and database for production and archive, along
			// with the unit, the window size, the key name and the date mask.
			SlidingWindowScriptGenerator2 sg = new SlidingWindowScriptGenerator2();
			sg.ArchTableName = archTable.Name;
			sg.ArchTableSchema = archTable.Schema;
			sg.WindowSize = numWindows;
			sg.Unit = unit;
			sg.ProdTableName = prodTable.Name;
			sg.ProdTableSchema = prodTable.Schema;
			sg.ProductionServer = this.Name;
			sg.ArchiveServer = this.Name;
			sg.ProductionDatabase = this.SelectedDatabase.Name;
			sg.ArchiveDatabase = this.SelectedDatabase.Name;
			sg.PartitionKeyName = partitionKey.Name;
			sg.MergeArchiveTable = mergeArchiveTable;
			sg.DateMask = dateMask;

			jobScript = sg.GenerateJobScript();
			jobName = this.generateSlidingJobName(prodTable);

			string jobDescr = Utils.GetStringFromResources("SlidingWindowJobDescr");
			jobDescr = jobDescr + " (" + this.SelectedDatabase.Name + "." + prodTable.Schema + "." + prodTable.Name + ")";

			// The job first runs one full window after startPoint, numWindows units later.
			DateTime startTimeAndDate = this.AddPeriods((System.DateTime)startPoint, unit, numWindows);

			IScheduler sh = this.CreateScheduler();
			sh.RunDate = new DateTime(startTimeAndDate.Year, startTimeAndDate.Month, startTimeAndDate.Day);
			sh.RunTime = new DateTime(startTimeAndDate.Year, startTimeAndDate.Month, startTimeAndDate.Day,
				startTimeAndDate.Hour, startTimeAndDate.Minute, startTimeAndDate.Second);
			// Maps the unit onto the Agent schedule. Day repeats every numWindows days. Month runs
			// on the start day every numWindows months, and Year does the same every 12*numWindows
			// months, so 2 years become 24. Hour, Minute and Second run daily with a sub-day
			// repeat of numWindows units, coded 8, 4 and 2. Week repeats every numWindows weeks on
			// the start weekday.
			switch(unit) 
			{
				case SlidingWindowUnits.Day:
					sh.FreqType = FreqTypes.Recursive;
					sh.FreqInterval = numWindows;
					break;
				case SlidingWindowUnits.Month:
					sh.FreqType = FreqTypes.RecursivePerMonth;
					sh.FreqInterval = startTimeAndDate.Day;
					sh.FreqRecurrenceFactor = numWindows;
					break;
				case SlidingWindowUnits.Year:
					sh.FreqType = FreqTypes.RecursivePerMonth;
					sh.FreqInterval = startTimeAndDate.Day;
					sh.FreqRecurrenceFactor = 12 * numWindows;
					break;
				case SlidingWindowUnits.Hour:
				case SlidingWindowUnits.Minute:
				case SlidingWindowUnits.Second:
					sh.FreqType = FreqTypes.Recursive;
					sh.FreqInterval = 1;
					sh.FreqSubdayType = unit == SlidingWindowUnits.Hour ? 8 : unit == SlidingWindowUnits.Minute ? 4 : 2;
					sh.FreqSubdayInterval = numWindows;
					break;
				case SlidingWindowUnits.Week:
					sh.FreqType = FreqTypes.RecursivePerWeek;
					sh.FreqRecurrenceFactor = numWindows;
					// One bit per weekday, from Sunday 1 to Saturday 64, forming the weekday mask
					// used for weekly schedules.
					switch(startTimeAndDate.DayOfWeek) 
					{
						case DayOfWeek.Sunday:
							sh.FreqInterval = 1;
							break;
						case DayOfWeek.Monday:
							sh.FreqInterval = 2;
							break;
						case DayOfWeek.Tuesday:
							sh.FreqInterval = 4;
							break;
						case DayOfWeek.Wednesday:
							sh.FreqInterval = 8;
							break;
						case DayOfWeek.Thursday:
							sh.FreqInterval = 16;
							break;
						case DayOfWeek.Friday:
							sh.FreqInterval = 32;
							break;
						case DayOfWeek.Saturday:
							sh.FreqInterval = 64;
							break;
					}
					break;
			}

			res = "USE [msdb]";
			strOut.Append(res);
			strOut.Append(Common.STR_GO);
			operations.Add(null, OperationTypes.UseDatabase, res);

			// The procedure drop and creation are recorded as CommentedScript entries, and the job
			// creation as a ScriptJob entry.
			operations.Add(string.Empty, OperationTypes.CommentedScript, string.Empty);
			
			// Drops any existing copy of the procedure so that the create script below does not
			// fail when the procedure is already there.
			res = @"
    if (SELECT COUNT(*) FROM msdb.sys.procedures WHERE name='usp_questtoadpartitioningsliding') > 0
	    begin
	    drop procedure usp_questtoadpartitioningsliding
	    end
";
			strOut.Append(res);
			strOut.Append(Common.STR_GO);

			operations.Add(null, OperationTypes.CommentedScript, res);

			res = sg.GenerateProcedureScript();
			strOut.Append(res);
			strOut.Append(Common.STR_GO);
			operations.Add(null, OperationTypes.CommentedScript, res);

			// The job script is escaped once for the N'...' step command. jobScript is returned as
			// the complete job-creation batch, not the generator's own text.
			string jobScriptString = Common.EscapeString(jobScript);
			string jobScriptTemp = this.getJobScript(jobName, jobDescr, "schedule1", sh, jobScriptString);
			operations.Add(jobName, OperationTypes.ScriptJob, jobScriptTemp);
			jobScript = jobScriptTemp;

			operations.Add(string.Empty, OperationTypes.CloseLog, string.Empty);

			resScript = strOut.ToString();
		}

		public IScheduler CreateScheduler()
		{
			return new Scheduler();
		}

		/// <summary>
		/// Changing the database clears only the selected database and filegroup caches; Databases,
		/// SystemTypes, drives and operators stay cached.
		/// </summary>
		public void ChangeDatabase(string name)
		{
			if(name!=m_connection.Database) 
			{
				this.m_connection.ChangeDatabase(name);
				this.m_selectedDatabase = null;
				this.m_fileGroups = null;
			}
		}

		/// <summary>
		/// Data source of the underlying SqlConnection; the sliding-window generator receives it as
		/// both the production and the archive server.
		/// </summary>
		public string Name
		{
			get
			{
				return this.m_connection.ConnectionObject.DataSource;
			}
		}

		/// <summary>
		/// The sliding-window job mask is "qcm_mSlWSc_" plus the database name, a dot and the
		/// table's FullName. generateSlidingJobName adds a numeric suffix only when the plain name
		/// is already taken.
		/// </summary>
		public string GetSlidingJobNameBeginning(ITable table)
		{
			string jobName = m_jobPrefix + m_slidingWindowPrefix + this.SelectedDatabase.Name + '.' + table.FullName;
			return jobName;
		}

		public string generateSlidingJobName(ITable table)
		{
			string maskNameToFind = this.GetSlidingJobNameBeginning(table);
			return generateJobName(maskNameToFind);
		}

		/// <summary>
		/// True when msdb has any job whose name starts with the table's sliding-window prefix,
		/// matched with LIKE prefix%.
		/// </summary>
		public bool SlidingJobExistsForTable(ITable table)
		{
			SqlDataReader reader = null;
			this.m_connection.Open();
			try
			{
				string maskNameToFind = this.GetSlidingJobNameBeginning(table) + '%';
				SqlCommand cmd = new SqlCommand("select name from msdb..sysjobs_view where name like @jobMaskName", m_connection.ConnectionObject);
				cmd.Parameters.AddWithValue("@jobMaskName", maskNameToFind);
				reader = cmd.ExecuteReader();
				return reader.Read();
			}
			finally
			{
				if(reader!=null && !reader.IsClosed)
					reader.Close();
				m_connection.Close();
			}
		}

		public bool DateFormatValid(string dateFromat)
		{
			return true;
		}

		/// <summary>
		/// Parses src by the positions of tokens in mask. yyyy (or yy, expanded by the invariant
		/// calendar's two-digit-year rule), mm for month and dd for day are required, otherwise
		/// DateTime.MinValue is returned. hh, mi, ss and nnn (milliseconds) are optional and
		/// default to 0. With mask "yyyymmdd" the year comes from characters 0–3, the month from
		/// 4–5 and the day from 6–7. Non-digit text or an impossible date throws.
		/// </summary>
		public DateTime CustomString2Date(string src, string mask)
		{
			int year = 1900;
			int month = 1;
			int day = 1;
			int hour = 0;
			int minute = 0;
			int second = 0;
			int milliseconds = 0;

			int yearpos = mask.IndexOf("yyyy");
			if(yearpos == -1)
			{
				yearpos = mask.IndexOf("yy");
				if(yearpos == -1)
				{
					return DateTime.MinValue;
				}
				year = System.Globalization.CultureInfo.InvariantCulture.Calendar.ToFourDigitYear(System.Convert.ToInt32(src.Substring(yearpos, 2)));
			}
			else
			{
				year = System.Convert.ToInt32(src.Substring(yearpos, 4));
			}
			yearpos = mask.IndexOf("mm");
			if(yearpos == -1)
			{
				return DateTime.MinValue;
			}
			month = System.Convert.ToInt32(src.Substring(yearpos, 2));
			yearpos = mask.IndexOf("dd");
			if(yearpos == -1)
			{
				return DateTime.MinValue;
			}
			day = System.Convert.ToInt32(src.Substring(yearpos, 2));
			
			yearpos = mask.IndexOf("hh");
			if(yearpos != -1)
			{
				hour = System.Convert.ToInt32(src.Substring(yearpos, 2));
			}
			
			yearpos = mask.IndexOf("mi");
			if(yearpos != -1)
			{
				minute = System.Convert.ToInt32(src.Substring(yearpos, 2));
			}
			
			yearpos = mask.IndexOf("ss");
			if(yearpos != -1)
			{
				second = System.Convert.ToInt32(src.Substring(yearpos, 2));
			}
			yearpos = mask.IndexOf("nnn");
			if(yearpos != -1)
			{
				milliseconds = System.Convert.ToInt32(src.Substring(yearpos, 3));
			}

			DateTime res = new DateTime(year, month, day, hour, minute, second, milliseconds);
			return res;
		}

		/// <summary>
		/// Inverse of CustomString2Date: replaces each token in mask with a part of dt. yyyy gets
		/// four digits, or yy the year's last two; mm, dd, hh, mi and ss get two digits and nnn
		/// three. A null mask, or one lacking a year, mm or dd, yields an empty string. Mask
		/// "yyyy-mm-dd hh" with month 3, day 5 and hour 7 ends in "-03-05 07".
		/// </summary>
		public string Date2CustomString(DateTime dt, string mask)
		{
			string res = mask==null ? string.Empty : mask;
			int yearpos = res.IndexOf("yyyy");
			if(yearpos == -1)
			{
				yearpos = res.IndexOf("yy");
				if(yearpos == -1)
				{
					return string.Empty;
				}
				res = res.Replace("yy", dt.Year.ToString().Substring(2));
			}
			else
			{
				res = res.Replace("yyyy", dt.Year.ToString());
			}
			yearpos = res.IndexOf("mm");
			if(yearpos == -1)
				return string.Empty;
			res = res.Replace("mm", string.Format("{0:d2}", dt.Month));

			yearpos = res.IndexOf("dd");
			if(yearpos == -1)
				return string.Empty;
			res = res.Replace("dd", string.Format("{0:d2}", dt.Day));

			yearpos = res.IndexOf("hh");
			if(yearpos == -1)
				res = res.Replace("hh", "00");
			else
				res = res.Replace("hh", string.Format("{0:d2}", dt.Hour));
			yearpos = res.IndexOf("mi");
			if(yearpos == -1)
				res = res.Replace("mi", "00");
			else
				res = res.Replace("mi", string.Format("{0:d2}", dt.Minute));
			yearpos = res.IndexOf("ss");
			if(yearpos == -1)
				res = res.Replace("ss", "00");
			else
				res = res.Replace("ss", string.Format("{0:d2}", dt.Second));
			yearpos = res.IndexOf("nnn");
			if(yearpos == -1)
				res = res.Replace("nnn", "000");
			else
				res = res.Replace("nnn", string.Format("{0:d3}", dt.Millisecond));
			return res;
		}

		#endregion

		#region Server Members


		/// <summary>
		/// Swaps in a wrapper around the new connection; cached metadata is kept.
		/// </summary>
		public void SetConnection(SqlConnection conn)
		{
			m_connection = new Connection(conn);
		}

		#endregion

		#region IBase Members

		/// <summary>
		/// Drops the cached filegroups, databases, drives, operators and system types so that each
		/// reloads on next access; the selected database is refreshed in place instead.
		/// </summary>
		public void Refresh()
		{
			this.m_fileGroups = null;
			this.m_databases = null;
			if(this.m_selectedDatabase != null)
				this.m_selectedDatabase.Refresh();
			m_driveList = null;
			m_operators = null;
			m_systemTypes = null;
		}

		#endregion

		/// <summary>
		/// Uses the delegate stored by the most recently constructed Server instance.
		/// </summary>
		public static SqlConnection CreateAdditionalConnectionStatic()
		{
			return s_additionalConnectionDelegate();
		}

		/// <summary>
		/// One entry per job kind, each being m_jobPrefix plus that kind's prefix, the same strings
		/// the builders use in job names.
		/// </summary>
		public static string[] GetJobPrefixes()
		{
			return new string[]{m_jobPrefix + m_alterSchemePrefix, m_jobPrefix + m_makeIndexPartitionedPrefix, m_jobPrefix + m_makeTablePartitionedPrefix, m_jobPrefix + m_makeTableUnpartitionedPrefix, m_jobPrefix + m_makeIndexUnpartitionedPrefix, m_jobPrefix + m_slidingWindowPrefix};
		}

        #region IServer Members

        /// <summary>
        /// The interop object given to the constructor; it is null when the two-argument
        /// constructor was used, and CreateTableLike calls it.
        /// </summary>
        public IToadInteroperate ToadInteroperate
        {
            get { return m_iToadInteroperate; }
        }

        #endregion
    }
}
