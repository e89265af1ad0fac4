/*
 * Produces SQL Server T-SQL text for keeping a partitioned production table and its partitioned
 * archive in a sliding window; nothing here connects to a server or runs SQL.
 * GenerateProcedureScript returns a stored procedure that adds a boundary one window past each
 * table's rightmost boundary and switches production partition 2 into the archive. That procedure
 * then merges the production table's lowest boundary and, when asked, the archive's. The two
 * function scripts convert between style-21 date strings and strings laid out by a date mask; the
 * procedure calls them from msdb when the partition key is not datetime. GenerateJobScript returns
 * a transactional batch that calls the procedure with the current property values, so those
 * properties must be set before it is called.
 */
using System;
using System.Text;




namespace Quest.DBAdmin.MsSql.TablePartitioning.PL {
    public class SlidingWindowScriptGenerator2 {


        /// <summary>
        /// Equals the name of the temporary procedure that the procedure script creates, calls and
        /// drops; that script spells the name out in its own text rather than reading this
        /// constant.
        /// </summary>
        private const string ADD_WINDOW_SIZE = "#AddWindowSize";


        #region Private Fields

        /// <summary>
        /// Each schema and name pair is passed to the stored procedure, which brackets it with its
        /// database into a three-part name and uses the pair to find the table's object_id in that
        /// database's sys.tables.
        /// </summary>
        private string m_archTableSchema;
        private string m_archTableName;

        private string m_prodTableSchema;
        private string m_prodTableName;

        /// <summary>
        /// Both start null, and none of the scripts built here reads them.
        /// </summary>
        private string m_prodServer;
        private string m_archServer;

        /// <summary>
        /// Both default to the same database; every catalog query in the procedure is prefixed with
        /// these names, so they decide which sys views are searched.
        /// </summary>
        private string m_prodDatabase;
        private string m_archDatabase;


        /// <summary>
        /// Chooses the dateadd datepart; only the seven units handled in Unit2String map to a real
        /// datepart name.
        /// </summary>
        private SlidingWindowUnits m_unit;
        /// <summary>
        /// Number of units each run moves the new rightmost boundary past the current one; it
        /// reaches SQL as a bare integer literal.
        /// </summary>
        private int m_windowSize;

        /// <summary>
        /// The procedure reads this column's system_type_id from the archive table to choose
        /// between direct datetime handling and masked-string handling.
        /// </summary>
        private string m_partitonKeyName;
        /// <summary>
        /// Starts false; when true, the procedure also merges the archive's lowest boundary after
        /// the switch.
        /// </summary>
        private bool m_mergeArchiveTable;
        /// <summary>
        /// Uses the tokens yyyy or yy, mm, dd and optional hh, mi, ss, nnn to describe how a
        /// non-datetime key stores its date; the procedure ignores it when the key is datetime.
        /// </summary>
        private string m_dateMask;


        #endregion

        #region private methods
        /// <summary>
        /// The switch reads the Unit property, so the result follows that property whatever value
        /// is passed in. A unit outside the seven cases yields the literal placeholder text, which
        /// would then reach the procedure's dateadd as its datepart.
        /// </summary>
        string Unit2String(SlidingWindowUnits unit) {
            switch (this.Unit) {
                case SlidingWindowUnits.Day: {
                        
                        return "day";
                    }
                case SlidingWindowUnits.Month: {
                        
                        return "month";
                    }
                case SlidingWindowUnits.Week: {
                        return "week";
                    }
                case SlidingWindowUnits.Year: {
                        return "year";
                    }
                case SlidingWindowUnits.Hour: {
                        return "hour";
                    }
                case SlidingWindowUnits.Minute: {
                        return "minute";
                    }
                case SlidingWindowUnits.Second: {
                        return "second";
                    }
                default: {
                        return "<unknown>";
                    }
            }
        }
        private string GenerateAddWindowSizeProc(string name) {
            string unit = string.Empty;

            switch (this.Unit) {
                case SlidingWindowUnits.Day: {
                        unit = "day";
                        break;
                    }
                case SlidingWindowUnits.Month: {
                        unit = "month";
                        break;
                    }
                case SlidingWindowUnits.Week: {
                        unit = "week";
                        break;
                    }
                case SlidingWindowUnits.Year: {
                        unit = "year";
                        break;
                    }
                case SlidingWindowUnits.Hour: {
                        unit = "hour";
                        break;
                    }
                case SlidingWindowUnits.Minute: {
                        unit = "minute";
                        break;
                    }
                case SlidingWindowUnits.Second: {
                        unit = "second";
                        break;
                    }
            }

            // Placeholders: {0} is the procedure name, {1} the datepart and {2} the window size.
            // The body has no other braces, so String.Format needs no escaping.
            string sqlScriptMask = @"
create procedure {0}
@srcdate datetime,
@dstdate datetime output
as
	begin
	set @dstdate = dateadd({1}, {2}, @srcdate);
	end
";

            string sqlScript = String.Format(sqlScriptMask, name, unit, this.m_windowSize);

            return sqlScript;
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Defaults target dbo.archTable and dbo.prodTable in one database with a one-month window.
        /// Merging stays off, and the partition key and mask start as empty strings rather than
        /// null.
        /// </summary>
        public SlidingWindowScriptGenerator2() {
            this.m_archTableName = "archTable";
            this.m_archTableSchema = "dbo";
            this.m_prodTableName = "prodTable";
            this.m_prodTableSchema = "dbo";
            this.m_prodDatabase = "partitioning";
            this.m_archDatabase = "partitioning";
            this.m_windowSize = 1;
            this.m_unit = SlidingWindowUnits.Month;
            this.m_partitonKeyName = string.Empty;
            this.m_dateMask = string.Empty;

        }
        #endregion Constructors

        #region Public fields
        /// <summary>
        /// Plain accessors with no validation. The string values reach SQL only through
        /// GenerateJobScript, which passes them through Common.EscapeString and wraps them in
        /// quotes.
        /// </summary>
        public string ArchTableSchema {
            get { return this.m_archTableSchema; }
            set { this.m_archTableSchema = value; }
        }
        public string ArchTableName {
            get { return this.m_archTableName; }
            set { this.m_archTableName = value; }
        }
        public string ProdTableName {
            get { return this.m_prodTableName; }
            set { this.m_prodTableName = value; }
        }
        public string ProdTableSchema {
            get { return this.m_prodTableSchema; }
            set { this.m_prodTableSchema = value; }
        }

        public string ProductionDatabase {
            get { return this.m_prodDatabase; }
            set { this.m_prodDatabase = value; }
        }

        public string ArchiveDatabase {
            get { return this.m_archDatabase; }
            set { this.m_archDatabase = value; }
        }

        public string ProductionServer {
            get { return this.m_prodServer; }
            set { this.m_prodServer = value; }
        }
        public string ArchiveServer {
            get { return this.m_archServer; }
            set { this.m_archServer = value; }
        }

        public Int32 WindowSize {
            get { return this.m_windowSize; }
            set { this.m_windowSize = value; }
        }
        public SlidingWindowUnits Unit {
            get { return this.m_unit; }
            set { this.m_unit = value; }
        }
        public string PartitionKeyName {
            get { return this.m_partitonKeyName; }
            set { this.m_partitonKeyName = value; }
        }

        public bool MergeArchiveTable {
            get { return this.m_mergeArchiveTable; }
            set { this.m_mergeArchiveTable = value; }
        }

        /// <summary>
        /// May be null; GenerateJobScript substitutes an empty string for it.
        /// </summary>
        public string DateMask {
            get { return this.m_dateMask; }
            set { this.m_dateMask = value; }
        }

        #endregion


        #region Public methods

        /// <summary>
        /// Builds a batch that calls the procedure in msdb inside an explicit transaction and a TRY
        /// block, passing every setting as a named argument. Any error is raised again with its
        /// original message, severity and state, and the transaction is rolled back; otherwise the
        /// trailing check commits it.
        /// </summary>
        public string GenerateJobScript() {
            string res;
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append(@"
begin transaction;
    
begin try

    exec msdb.dbo.usp_questtoadpartitioningsliding ");

            // Each argument is named, so their order here does not matter, but every name must
            // match a parameter of the procedure script.
            s.Append("@ArchTableName='");
            s.Append(Common.EscapeString(this.ArchTableName));
            s.Append("', ");

            s.Append("@ArchTableSchema='");
            s.Append(Common.EscapeString(this.ArchTableSchema));
            s.Append("', ");

            s.Append("@ProdTableName='");
            s.Append(Common.EscapeString(this.ProdTableName));
            s.Append("', ");

            s.Append("@ProdTableSchema='");
            s.Append(Common.EscapeString(this.ProdTableSchema));
            s.Append("', ");

            s.Append("@ProdDatabase='");
            s.Append(Common.EscapeString(this.ProductionDatabase));
            s.Append("', ");

            s.Append("@ArchDatabase='");
            s.Append(Common.EscapeString(this.ArchiveDatabase));
            s.Append("', ");

            s.Append("@PartitionKeyName='");
            s.Append(Common.EscapeString(this.PartitionKeyName));
            s.Append("', ");

            // The datepart name comes from the fixed set in Unit2String, so it is quoted without
            // going through EscapeString.
            s.Append("@Unit='");
            s.Append(Unit2String(this.Unit));
            s.Append("', ");

            // StringBuilder's int overload writes a plain integer literal, such as 1 for the
            // default.
            s.Append("@WindowSize=");
            s.Append(this.WindowSize);
            s.Append(", ");

            // The bool becomes 1 or 0 for the procedure's bit parameter.
            s.Append("@MergeArchiveTable=");
            s.Append((this.MergeArchiveTable ? 1 : 0));
            s.Append(", ");

            s.Append("@DateMask='");
            // Only DateMask is null-coalesced; the other string properties are handed to
            // EscapeString exactly as they are.
            s.Append(Common.EscapeString(this.DateMask ?? string.Empty));
            s.Append("'");

            s.Append(Environment.NewLine);


            // The procedure's RAISERROR calls use severity 18, which moves control into this CATCH
            // block, so a missing boundary stops the whole run. Both rollback and commit are
            // guarded by @@trancount so that neither runs when no transaction is open.
            s.Append(@"
end try

begin catch
	DECLARE @ErrorMessage NVARCHAR(4000);
    DECLARE @ErrorSeverity INT;
    DECLARE @ErrorState INT;
	SELECT 
        @ErrorMessage = ERROR_MESSAGE(),
        @ErrorSeverity = ERROR_SEVERITY(),
        @ErrorState = ERROR_STATE();

    RAISERROR (@ErrorMessage, 
               @ErrorSeverity,
               @ErrorState
               );
    if @@trancount > 0
        rollback transaction;
end catch;

if @@trancount > 0
    commit transaction;

");

            res = s.ToString();

            return res;
        }

        /// <summary>
        /// Returns fixed text; none of this instance's properties is used, and their values arrive
        /// at run time as procedure parameters from the job script. The procedure first reads both
        /// tables' object ids and their heap or clustered-index data spaces (index_id&lt;2), then
        /// their partition schemes and functions. Next it extends the archive, switches production
        /// partition 2 into it and, if requested, merges the archive's lowest boundary. Last, it
        /// extends the production table and merges its lowest boundary.
        /// </summary>
        public string GenerateProcedureScript() {

            // #AddWindowSize wraps dateadd in dynamic SQL because dateadd cannot take its datepart
            // from a variable; it is created first, used twice and dropped at the end. Catalog
            // reads go through sp_executesql, so the database name is spliced into the text while
            // lookup values stay parameters. A key of type 61 is converted directly with style 21.
            // Any other key is parsed with fn_questcapacitymanager_CustomString2DateString and
            // @DateMask, then written back with fn_questcapacitymanager_DateString2Custom, so both
            // functions must exist in msdb when the procedure runs.
            string res = @"

    create procedure [dbo].[usp_questtoadpartitioningsliding]
        @ArchTableName nvarchar(128)
        ,@ArchTableSchema nvarchar(128)
        ,@ProdTableName	nvarchar(128)
        ,@ProdTableSchema nvarchar(128)	
        ,@Unit nvarchar(128)	
        ,@windowSize int
        ,@ProdDatabase nvarchar(128)	
        ,@ArchDatabase nvarchar(128)	
        ,@PartitionKeyName nvarchar(128)
        ,@MergeArchiveTable bit
		,@DateMask nvarchar(128)
    as
    
    begin

    declare @ParmDefinition as nvarchar(4000);
	declare @archTableID as int;
	declare @prodTableID as int;
	declare @archTableDataSpaceID as int;
	declare @prodTableDataSpaceID as int;
	declare @archTableFunctionID as int;
	declare @prodTableFunctionID as int;
	declare @SqlScript as nvarchar(4000);
	declare @LeftmostRangeValue as sql_variant;
	declare @LeftmostStringRangeValue as nvarchar(4000);
	declare @RightmostRangeValue as sql_variant;
	declare @RightmostStringRangeValue as nvarchar(4000);
	declare @RightmostProdRangeValue as sql_variant;
	declare @RightmostDateRangeValue as datetime;
	declare @archTablePartitionScheme as nvarchar(128);
	declare @prodTablePartitionScheme as nvarchar(128);
	declare @archTablePartitionFunction as nvarchar(128);
	declare @prodTablePartitionFunction as nvarchar(128);
	declare @ArchTableMaxPartitionNumber as int;
	declare @ArchTableFullName as nvarchar(400);
	declare @ProdTableFullName as nvarchar(400);
	declare @firstPartitionProductionFileroupName as nvarchar(128);
	declare @secondPartitionProductionFileroupName as nvarchar(128);
	declare @thirdPartitionProductionFileroupName as nvarchar(128);
	declare @PartitionKeyTypeId as tinyint;
    set @ArchTableFullName = '[' + @ArchDatabase + '].[' + @ArchTableSchema + '].[' + @ArchTableName + ']'
    set @ProdTableFullName = '[' + @ProdDatabase + '].[' + @ProdTableSchema + '].[' + @ProdTableName + ']'

	print 'Begin.';
	print ''

    -- Generate #AddWindowSize procedure
    set @SqlScript = '
create procedure #AddWindowSize
@srcdate datetime,
@unit nvarchar(128),
@windowSize int,
@dstdate datetime output
as
	begin
	declare @ParmDefinition as nvarchar(4000);
	declare @SqlScript as nvarchar(4000);
	set @ParmDefinition=''@srcdate datetime, @Unit nvarchar(128), @WindowSize int, @DstDate datetime output'';
	set @SqlScript = ''set @dstdate = dateadd('' + @Unit +'', '' + convert(nvarchar, @windowSize) + '', @srcdate)'';
	print @SqlScript
	exec sp_executesql @SqlScript, @ParmDefinition, @srcdate, @unit, @windowSize, @dstdate output;
	end
'
    exec sp_executesql @SqlScript

	-- Get object_id of the archive table
	set @ParmDefinition='@archTableID int output, @ArchTableName nvarchar(128), @ArchTableSchema nvarchar(128)'
    set @SqlScript = 'select @archTableID=t.object_id from [' + @ArchDatabase + '].[sys].[tables] t, [' + @ArchDatabase + '].[sys].[schemas] s where t.name=@ArchTableName and s.name=@ArchTableSchema and s.schema_id=t.schema_id';
    exec sp_executesql @SqlScript, @ParmDefinition, @archTableID output, @ArchTableName, @ArchTableSchema

	-- Get dataspace_id of the archive table
	set @ParmDefinition='@archTableID int, @archTableDataSpaceID int output'    
	set @SqlScript = '	select @archTableDataSpaceID=ds.data_space_id from [' + @ArchDatabase + '].[sys].[indexes] i, [' + @ArchDatabase + '].[sys].[data_spaces] ds where object_id=@archTableID and ds.data_space_id=i.data_space_id and i.index_id<2;'
    exec sp_executesql @SqlScript, @ParmDefinition, @archTableID, @archTableDataSpaceID output

	set @ParmDefinition='@archTablePartitionScheme nvarchar(128) output, @archTableFunctionID int output, 
		@archTableDataSpaceID int';
	-- Get partition scheme of the archive table
    set @SqlScript = '	select @archTablePartitionScheme=name,@archTableFunctionID=function_id 
		from [' + @ArchDatabase + '].[sys].[partition_schemes] 
		where data_space_id=@archTableDataSpaceID;'
    exec sp_executesql @SqlScript, @ParmDefinition, @archTablePartitionScheme output, @archTableFunctionID output, @archTableDataSpaceID

	set @ParmDefinition='@archTablePartitionFunction nvarchar(128) output,@archTableFunctionID int';
	-- Get partition function of the archive table
    set @SqlScript = '	select @archTablePartitionFunction=name from [' + @ArchDatabase + 
			'].[sys].[partition_functions] where function_id=@archTableFunctionID;'
    exec sp_executesql @SqlScript, @ParmDefinition, @archTablePartitionFunction output, @archTableFunctionID

	-- Get object_id of the production table
	set @ParmDefinition='@prodTableID int output, @ProdTableName nvarchar(128), @ProdTableSchema nvarchar(128)';
    set @SqlScript = '	select @prodTableID=t.object_id from [' + @ProdDatabase + '].sys.tables t, [' + @ProdDatabase + '].sys.schemas s where t.name=@ProdTableName and s.name=@ProdTableSchema and s.schema_id=t.schema_id;'    
	exec sp_executesql @SqlScript, @ParmDefinition, @prodTableID output, @ProdTableName, @ProdTableSchema

	-- Get dataspace_id of the production table
	set @ParmDefinition='@prodTableDataSpaceID int output, @prodTableID int';
    set @SqlScript = '   select @prodTableDataSpaceID=ds.data_space_id from [' + @ProdDatabase + '].sys.indexes i, [' + @ProdDatabase + '].sys.data_spaces ds 
		where object_id=@prodTableID and ds.data_space_id=i.data_space_id and i.index_id<2';
    exec sp_executesql @SqlScript, @ParmDefinition, @prodTableDataSpaceID output, @prodTableID;

	-- Get the second filegroup of production table
	set @ParmDefinition='@secondPartitionProductionFileroupName nvarchar(128) output, @prodTableDataSpaceID int';
    set @SqlScript = '    select @secondPartitionProductionFileroupName=ds.name from [' + @ProdDatabase + '].sys.destination_data_spaces dds, [' + @ProdDatabase + '].sys.data_spaces ds where partition_scheme_id=@prodTableDataSpaceID
		and dds.data_space_id=ds.data_space_id and dds.destination_id=2';
    exec sp_executesql @SqlScript, @ParmDefinition, @secondPartitionProductionFileroupName output, @prodTableDataSpaceID;

	-- Get the third filegroup of production table
	set @ParmDefinition='@thirdPartitionProductionFileroupName nvarchar(128) output, @prodTableDataSpaceID int';
	set @SqlScript = 'select @thirdPartitionProductionFileroupName=ds.name from ['
		+ @ProdDatabase + '].sys.destination_data_spaces dds, [' + @ProdDatabase 
		+ '].sys.data_spaces ds where partition_scheme_id=@prodTableDataSpaceID
		and dds.data_space_id=ds.data_space_id and dds.destination_id=3';
	exec sp_executesql @SqlScript, @ParmDefinition, 
			@thirdPartitionProductionFileroupName output, @prodTableDataSpaceID;

	set @ParmDefinition='@prodTablePartitionScheme nvarchar(128) output, @prodTableFunctionID int output, @prodTableDataSpaceID int';
	-- Get partition scheme of the production table
	set @SqlScript = 'select @prodTablePartitionScheme=name,@prodTableFunctionID=function_id from ['
		+ @ProdDatabase + '].sys.partition_schemes where data_space_id=@prodTableDataSpaceID';
	exec sp_executesql @SqlScript, @ParmDefinition, 
			@prodTablePartitionScheme output, @prodTableFunctionID output, @prodTableDataSpaceID;

	set @ParmDefinition='@prodTablePartitionFunction nvarchar(128) output, @prodTableFunctionID int';
	-- Get partition function of the production table
	set @SqlScript = 'select @prodTablePartitionFunction=name from ['
			+ @ProdDatabase + '].sys.partition_functions where function_id=@prodTableFunctionID';
	exec sp_executesql @SqlScript, @ParmDefinition, 
			@prodTablePartitionFunction output, @prodTableFunctionID;

    -- Select the rightmost boundary value of the archive table
	set @ParmDefinition='@RightmostRangeValue sql_variant output, @archTableDataSpaceID int';
	set @SqlScript = 'select @RightmostRangeValue=prv.value from ['
			+ @ArchDatabase + '].[sys].[partition_range_values] prv, ['
			+ @ArchDatabase + '].[sys].[partition_schemes] ps
			where ps.data_space_id=@archTableDataSpaceID and prv.function_id=ps.function_id and parameter_id=1
				and prv.boundary_id=
			(select max(prv.boundary_id) from [' + @ArchDatabase + '].[sys].[partition_range_values] prv, ['
			+ @ArchDatabase + '].[sys].[partition_schemes] ps
			where ps.data_space_id=@archTableDataSpaceID and prv.function_id=ps.function_id and parameter_id=1)';

	exec sp_executesql @SqlScript, @ParmDefinition, 
			@RightmostRangeValue output, @archTableDataSpaceID;
	print ''
	if @RightmostRangeValue is null
		begin
		raiserror ('Rightmost range value is null',18,1)
		end

	-- Determine the datatype of the partition key
	set @ParmDefinition='@PartitionKeyTypeId tinyint output, @archTableID int, @PartitionKeyName nvarchar(4000)';
	set @SqlScript = 'select @PartitionKeyTypeId=system_type_id from [' + @ArchDatabase + '].[sys].[columns] where object_id=@archTableID and name=@PartitionKeyName';
	exec sp_executesql @SqlScript, @ParmDefinition, 
			@PartitionKeyTypeId output, @archTableID, @PartitionKeyName;
	-- 61 is a datetime
	print '@PartitionKeyTypeId is '
	print @PartitionKeyTypeId
	print '@PartitionKeyName is '
	print @PartitionKeyName
	if @PartitionKeyTypeId=61
		begin
		set @RightmostDateRangeValue = convert(datetime, @RightmostRangeValue);
		end
	else
		begin
		set @RightmostDateRangeValue = convert(datetime, msdb.dbo.fn_questcapacitymanager_CustomString2DateString(convert(nvarchar, @RightmostRangeValue), @DateMask));
		end
		
	-- Add one period of time
	exec #AddWindowSize @RightmostDateRangeValue, @Unit, @windowSize, @RightmostDateRangeValue output;
    set @SqlScript = 'use [' + @ArchDatabase + ']; alter partition scheme [' + @archTablePartitionScheme + '] next used [' + @thirdPartitionProductionFileroupName + ']';
	print @SqlScript;
    exec sp_executesql @SqlScript;
	if @PartitionKeyTypeId=61
		set @RightmostStringRangeValue = convert(nvarchar, @RightmostDateRangeValue, 21);
	else
		set @RightmostStringRangeValue = msdb.dbo.fn_questcapacitymanager_DateString2Custom(convert(nvarchar, @RightmostDateRangeValue, 21), @DateMask);
    set @SqlScript = 'use [' + @ArchDatabase + ']; alter partition function [' + @archTablePartitionFunction + ']() split range(''' + @RightmostStringRangeValue + ''')';
	print @SqlScript;
    exec sp_executesql @SqlScript;
    
	-- Calculate the order number of the last partition of the archive table
	set @ParmDefinition='@ArchTableMaxPartitionNumber int output, @archTableDataSpaceID int';
	set @SqlScript = 'select @ArchTableMaxPartitionNumber=max(dds.destination_id) from ['
		+ @ArchDatabase + '].[sys].[destination_data_spaces] dds, ['
		+ @ArchDatabase + '].[sys].[data_spaces] ds 
		where partition_scheme_id=@archTableDataSpaceID and dds.data_space_id=ds.data_space_id';
	print @SqlScript;
    exec sp_executesql @SqlScript, @ParmDefinition, 
			@ArchTableMaxPartitionNumber output, @archTableDataSpaceID;;

	print 'Max partition number of archive table is ' + convert(nvarchar, @ArchTableMaxPartitionNumber);
            
	-- Switch the production table partition 2 to the archive table last-1 partition 
	set @SqlScript = N'alter table ' + @ProdTableFullName 
	            + ' switch partition 2 to ' + @ArchTableFullName + ' partition ' + convert(nvarchar, @ArchTableMaxPartitionNumber-1);
	print @SqlScript;
	exec sp_executesql @SqlScript;

    if @MergeArchiveTable=1
        begin
		print 'Merging archive table';
	    -- Now merge first two partitions of the archive table.
            
        -- Select the leftmost boundary value of the archive table
		set @ParmDefinition='@LeftmostRangeValue sql_variant output, @archTableDataSpaceID int';
        set @SqlScript = 'select @LeftmostRangeValue=prv.value from ['
			+ @ArchDatabase + '].[sys].[partition_range_values] prv, ['
			+ @ArchDatabase + '].[sys].[partition_schemes] ps 
            where ps.data_space_id=@archTableDataSpaceID and prv.function_id=ps.function_id 
                and parameter_id=1 and boundary_id=1';
	    exec sp_executesql @SqlScript, @ParmDefinition, 
				@LeftmostRangeValue output, @archTableDataSpaceID;;
	    print ''
	    if @LeftmostRangeValue is null
		    begin
		    raiserror ('Leftmost range value is null',18,1)
		    end
		print '@LeftmostRangeValue range value is:' 
		print convert(nvarchar, @LeftmostRangeValue)
		if @PartitionKeyTypeId=61
			set @LeftmostStringRangeValue = convert(nvarchar, @LeftmostRangeValue, 21);
		else
			set @LeftmostStringRangeValue = convert(nvarchar, @LeftmostRangeValue);
		print '@LeftmostStringRangeValue value is:' 
		print @LeftmostStringRangeValue
        set @SqlScript = 'use [' + @ArchDatabase + ']; alter partition function [' + @archTablePartitionFunction + ']() merge range(''' + @LeftmostStringRangeValue + ''')';

	    print @SqlScript;
        exec sp_executesql @SqlScript;
        end

	print 'Merging production table';
	-- Select the rightmost boundary value of the production table
	set @ParmDefinition='@RightmostRangeValue sql_variant output, @prodTableDataSpaceID int';
	set @SqlScript = 'select @RightmostRangeValue=prv.value from ['
			+ @ProdDatabase + '].[sys].[partition_range_values] prv, ['
			+ @ProdDatabase + '].[sys].[partition_schemes] ps
			where ps.data_space_id=@prodTableDataSpaceID and prv.function_id=ps.function_id and parameter_id=1
				and prv.boundary_id=
			(select max(prv.boundary_id) from [' + @ProdDatabase + '].[sys].[partition_range_values] prv, ['
			+ @ProdDatabase + '].[sys].[partition_schemes] ps
			where ps.data_space_id=@prodTableDataSpaceID and prv.function_id=ps.function_id and parameter_id=1)';
    exec sp_executesql @SqlScript, @ParmDefinition, 
			@RightmostRangeValue output, @prodTableDataSpaceID;

	print ''
	if @RightmostRangeValue is null
		begin
		raiserror ('Rightmost range value is null',18,1)
		end
	if @PartitionKeyTypeId=61
		set @RightmostDateRangeValue = convert(datetime, @RightmostRangeValue, 21);
	else
		set @RightmostDateRangeValue = convert(datetime, msdb.dbo.fn_questcapacitymanager_CustomString2DateString(convert(nvarchar, @RightmostRangeValue), @DateMask));
	-- Add one period of time
	exec #AddWindowSize @RightmostDateRangeValue, @Unit, @windowSize, @RightmostDateRangeValue output;
    set @SqlScript = 'use [' + @ProdDatabase + ']; alter partition scheme [' + @prodTablePartitionScheme + '] next used [' + @secondPartitionProductionFileroupName + ']';
	print @SqlScript;
    exec sp_executesql @SqlScript;
	if @PartitionKeyTypeId=61
		set @RightmostStringRangeValue = convert(nvarchar, @RightmostDateRangeValue, 21);
	else
		set @RightmostStringRangeValue = msdb.dbo.fn_questcapacitymanager_DateString2Custom(convert(nvarchar, @RightmostDateRangeValue, 21), @DateMask);
    set @SqlScript = 'use [' + @ProdDatabase + ']; alter partition function [' + @prodTablePartitionFunction + ']() split range(''' + @RightmostStringRangeValue + ''')';
	print @SqlScript;
    exec sp_executesql @SqlScript;
    
    
    -- Now merge first two partitions of the production table.
     
    -- Select the leftmost boundary value of the production table
	set @ParmDefinition='@LeftmostRangeValue sql_variant output, @prodTableDataSpaceID int';
    set @SqlScript = 'select @LeftmostRangeValue=prv.value from ['
		+ @ProdDatabase + '].[sys].[partition_range_values] prv, ['
		+ @ProdDatabase + '].[sys].[partition_schemes] ps 
        where ps.data_space_id=@prodTableDataSpaceID and prv.function_id=ps.function_id 
            and parameter_id=1 and boundary_id=1';
	print @SqlScript;
    exec sp_executesql @SqlScript, @ParmDefinition, 
			@LeftmostRangeValue output, @prodTableDataSpaceID;
	print ''
	if @LeftmostRangeValue is null
		begin
		raiserror ('Leftmost range value is null',18,1)
		end
	if @PartitionKeyTypeId=61
		set @LeftmostStringRangeValue = convert(nvarchar, @LeftmostRangeValue, 21)
	else
		set @LeftmostStringRangeValue = convert(nvarchar, @LeftmostRangeValue);
    set @SqlScript = 'use [' + @ProdDatabase + ']; alter partition function [' + @prodTablePartitionFunction + ']() merge range(''' + @LeftmostStringRangeValue + ''')';

	print @SqlScript;
    exec sp_executesql @SqlScript;
    drop procedure #AddWindowSize
	

    print 'Done.';
    
end    
";

            // Step order inside the returned script matters. The archive split uses the production
            // table's third filegroup as next used, and the production split uses its second. The
            // switch targets archive partition max(destination_id)-1, read after the split: for
            // example, 6 destinations means partition 5. The merges use boundary_id 1, the lowest
            // boundary, and for non-datetime keys they pass the stored value as text without
            // applying the mask.
            return res;


        }
        /// <summary>
        /// Returns the text of a scalar function that rewrites a style-21 string (yyyy-mm-dd
        /// hh:mi:ss.mmm) into a mask's layout, filling each token from fixed source positions: year
        /// 1-4, or 3-4 for yy, month 6-7, day 9-10, hour 12-13, minute 15-16, second 18-19 and
        /// milliseconds 21-23. It returns null when the mask lacks a year, mm or dd. For example,
        /// mask yyyymmdd yields source characters 1-4, 6-7 and 9-10 with no separators.
        /// </summary>
        public string GenerateDateString2CustomFunctionsScript() {
            // @Res starts as the mask, so separators and other literal characters carry through.
            // Because replace changes every occurrence, any literal mask text that contains one of
            // the token letter pairs is rewritten too.
            string res = @"
create function fn_questcapacitymanager_DateString2Custom
	(
	@SrcDate as nvarchar(100),
	@Mask as nvarchar(100)
	)
returns nvarchar(100)
as 
begin
	declare @Res as nvarchar(100)
	declare @Temp as nvarchar(4)
	declare @i as int

	set @Res = @Mask

	-- Year
	set @i = patindex('%yyyy%', @Mask)		
	if @i=0
		begin
		set @i = patindex('%yy%', @Mask)		
		if @i=0
			return null
		set @Res = replace(@Res, 'yy', substring(@SrcDate, 3, 2))
		end
	else
		set @Res = replace(@Res, 'yyyy', substring(@SrcDate, 1, 4))

	-- Month
	set @i = patindex('%mm%', @Mask)
	if @i=0
		return null
	set @Res = replace(@Res, 'mm', substring(@SrcDate, 6, 2))

	-- Day
	set @i = patindex('%dd%', @Mask)
	if @i=0
		return null
	set @Res = replace(@Res, 'dd', substring(@SrcDate, 9, 2))

	-- Hour
	set @Temp = substring(@SrcDate, 12, 2)
	set @i = patindex('%hh%', @Mask)
	if @i=0
		set @Temp = '00'
	set @Res = replace(@Res, 'hh', @Temp)

	-- Minute
	set @Temp = substring(@SrcDate, 15, 2)
	set @i = patindex('%mi%', @Mask)
	if @i=0
		set @Temp = '00'
	set @Res = replace(@Res, 'mi', @Temp)

	-- Second
	set @Temp = substring(@SrcDate, 18, 2)
	set @i = patindex('%ss%', @Mask)
	if @i=0
		set @Temp = '00'
	set @Res = replace(@Res, 'ss', @Temp)

	-- Millisecond
	set @Temp = substring(@SrcDate, 21, 3)
	set @i = patindex('%nnn%', @Mask)
	if @i=0
		set @Temp = '000'
	set @Res = replace(@Res, 'nnn', @Temp)

	return @Res
end
";
            // The procedure calls this function by its msdb.dbo name, so this script has to be run
            // in msdb for those calls to resolve.
            return res;
        }

        /// <summary>
        /// Returns the text of the inverse function. It reads each field of a masked source string
        /// at the position of that field's token in the mask and fills the template yyyy-mm-dd
        /// hh:mi:ss.nnn, which the procedure then converts to datetime. The year, mm and dd are
        /// required, or the result is null; missing time fields become 00 and 000. For example,
        /// mask ddmmyyyy takes the day from characters 1-2, the month from 3-4 and the year from
        /// 5-8.
        /// </summary>
        public string GenerateCustomString2DateStringFunctionsScript() {
            // The source must match the mask position for position, because each substring starts
            // at its token's index in the mask. With only yy, the two digits plus 0101 are
            // converted with style 12 (yymmdd), and datename(year) supplies four digits, so the
            // century follows the server's two-digit year cutoff.
            string res = @"
create function fn_questcapacitymanager_CustomString2DateString
	(
	@SrcDate as nvarchar(100),
	@Mask as nvarchar(100)
	)
returns nvarchar(100)
as 
begin
	declare @Res as nvarchar(100)
	declare @Temp as nvarchar(4)
	declare @i as int
	declare @DateStringMask as nvarchar(100)

	set @DateStringMask = 'yyyy-mm-dd hh:mi:ss.nnn'
	set @Res = @Mask

	set @Res = @DateStringMask

	-- Year
	set @i = patindex('%yyyy%', @Mask)		
	if @i=0
		begin
		set @i = patindex('%yy%', @Mask)		
		if @i=0
			return null
		set @Res = replace(@Res, 'yyyy', datename(year, convert(datetime, substring(@SrcDate, @i, 2) + '0101', 12)))
		end
	else
		set @Res = replace(@Res, 'yyyy', substring(@SrcDate, @i, 4))

	-- Month
	set @i = patindex('%mm%', @Mask)
	if @i=0
		return null
	set @Res = replace(@Res, 'mm', substring(@SrcDate, @i, 2))

	-- Day
	set @i = patindex('%dd%', @Mask)
	if @i=0
		return null
	set @Res = replace(@Res, 'dd', substring(@SrcDate, @i, 2))

	-- Hour
	set @i = patindex('%hh%', @Mask)
	if @i=0
		set @Temp = '00'
	else
		set @Temp = substring(@SrcDate, @i, 2)
	set @Res = replace(@Res, 'hh', @Temp)

	-- Minute
	set @i = patindex('%mi%', @Mask)
	if @i=0
		set @Temp = '00'
	else
		set @Temp = substring(@SrcDate, @i, 2)
	set @Res = replace(@Res, 'mi', @Temp)

	-- Second
	set @i = patindex('%ss%', @Mask)
	if @i=0
		set @Temp = '00'
	else
		set @Temp = substring(@SrcDate, @i, 2)
	set @Res = replace(@Res, 'ss', @Temp)

	-- Millisecond
	set @i = patindex('%nnn%', @Mask)
	if @i=0
		set @Temp = '000'
	else
		set @Temp = substring(@SrcDate, @i, 3)
	set @Res = replace(@Res, 'nnn', @Temp)

	return @Res
end
";
            // The template holds exactly one of each token, so each replace here fills a single
            // field, unlike the mask-driven output of the other function.
            return res;
        }

        #endregion public methods

    }


}
