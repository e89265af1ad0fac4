using System.Collections;
using Quest.DBAdmin.MsSql.TablePartitioning;
using Xunit;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL.Tests
{
	/// <summary>The scripts and operations of new storage, of partitioning, splitting, merging, switching, scheduling and of converting a view.</summary>
	public class OperationScriptTests : IDisposable
	{
		readonly Host h = new Host();
		public void Dispose() => h.Dispose();

		/// <summary>
		/// Operation types are joined in order, so the assertions also pin the order of the steps.
		/// </summary>
		static string Types(IOperationCollection ops) => string.Join(",", ops.Cast<IOperation>().Select(o => o.Type));

		[Fact]
		public void DesignNewStorage()
		{
			var fg = h.Server.FileGroups.Add("FGNew");
			// Traced through the script below, the arguments are growth type, growth 512, size
			// 1024 and maximum 8192, which come out as SIZE = 1024KB, MAXSIZE = 8192KB and
			// FILEGROWTH=512KB.
			fg.Files.Add("New1", "/data/New1.ndf", FileGrowthTypes.Kilobyte, 512, 1024, 8192);
			fg.Files.Add("New2", "/data/New2.ndf", FileGrowthTypes.Percent, 10, 1024, 0);
			string fgScript = Host.SameLineEnds(fg.Script(h.Database));
			Assert.Contains("ALTER DATABASE [Sales] ADD FILEGROUP [FGNew]", Host.SameLineEnds(fgScript));
			Assert.Contains("NAME = N'New1',\n FILENAME = N'/data/New1.ndf',\n SIZE = 1024KB,\n MAXSIZE = 8192KB,\n FILEGROWTH=512KB)\n TO FILEGROUP [FGNew]", Host.SameLineEnds(fgScript));
			Assert.Contains("SIZE = 1024KB,\n FILEGROWTH=10%)", Host.SameLineEnds(fgScript));

			var byDate = h.Server.CreatePartitionFunction("PF_Date", PartitionFunctionTypes.Right, "datetime", null, 8, 23, 3, 61);
			byDate.Boundaries.AddBoundaryValue(new DateTime(2014, 1, 1));
			// A datetime boundary is written as a quoted 'yyyyMMdd HH:mm:ss.fff' literal, so
			// 2014-01-01 becomes '20140101 00:00:00.000'. The script ends with GO and a blank
			// line.
			Assert.Equal("CREATE PARTITION FUNCTION [PF_Date](datetime)\nAS RANGE RIGHT\nFOR VALUES ('20140101 00:00:00.000')\nGO\n\n", Host.SameLineEnds(byDate.Script));
			var byName = h.Server.CreatePartitionFunction("PF_Name", PartitionFunctionTypes.Left, "nvarchar", "Latin1_General_CI_AS", 50, 0, 0, 231);
			byName.Boundaries.AddBoundaryValue("M'x");
			// The quote inside "M'x" is doubled to 'M''x', and the collation is written into the
			// type after the length.
			Assert.StartsWith("CREATE PARTITION FUNCTION [PF_Name](nvarchar (50) COLLATE Latin1_General_CI_AS )\nAS RANGE LEFT\nFOR VALUES ('M''x')", Host.SameLineEnds(byName.Script));
			// CreateIdentical and Clone both keep the collation in the type text.
			Assert.Contains("](nvarchar (50) COLLATE", ((PartitionFunction)byName).CreateIdentical("Name", "nvarchar", new ArrayList()).Script);
			Assert.Contains("](nvarchar (50) COLLATE", ((IPartitionFunction)((PartitionFunction)byName).Clone()).Script);
			var byAmount = h.Server.CreatePartitionFunction("PF_Amount", PartitionFunctionTypes.Left, "decimal", null, 9, 10, 2, 106);
			byAmount.Boundaries.AddBoundaryValue(100.5m);
			// A decimal boundary is written unquoted as 100.5, and the type shows precision and
			// scale as "decimal (10,2)".
			Assert.StartsWith("CREATE PARTITION FUNCTION [PF_Amount](decimal (10,2))\nAS RANGE LEFT\nFOR VALUES (100.5)", Host.SameLineEnds(byAmount.Script));

			// NewScheme with one boundary gives two partitions, matching the two filegroups FG2011
			// and FGNew.
			var scheme = h.NewScheme("Id", new[] { 10 }, h.FileGroup("FG2011"), fg);
			Assert.StartsWith("CREATE PARTITION SCHEME [PS_Id]\nAS PARTITION [PF_Id] \nTO ([FG2011], [FGNew])", Host.SameLineEnds(scheme.Script));
			var all = h.Server.CreatePartitionScheme(byDate);
			all.Name = "PS_All";
			// With all-to-same set, one filegroup suffices for both partitions of PF_Date and the
			// script says ALL TO.
			all.IsAllToSameFileGroup = true;
			all.FileGroups.Add(h.FileGroup("PRIMARY"));
			Assert.StartsWith("CREATE PARTITION SCHEME [PS_All]\nAS PARTITION [PF_Date] \nALL TO ([PRIMARY])", Host.SameLineEnds(all.Script));
		}

		[Fact]
		public void SchemeNeedsAFileGroupForEachPartition()
		{
			// Two boundaries make three partitions but only two filegroups are given. The error is
			// raised when Script is read, not when the scheme is built.
			var scheme = h.NewScheme("Id", new[] { 10, 20 }, h.FileGroup("FG2011"), h.FileGroup("FG2012"));
			var ex = Assert.Throws<ApplicationException>(() => scheme.Script);
			Assert.Equal("The number of filegroups cannot be less than the number of partitions.", ex.Message);
			scheme.IsAllToSameFileGroup = true;
			// With all-to-same set, the same scheme raises a different ApplicationException.
			Assert.Equal("Only one partition function allowed for AllToSame partition scheme type", Assert.Throws<ApplicationException>(() => scheme.Script).Message);
		}

		[Fact]
		public void GeneratedNamesSkipTakenAndProhibitedNames()
		{
			var connection = (Connection)h.Server.Connection;
			// With no clash, a generated name is the prefix, the table, the type and then _1.
			Assert.Equal("PF_Orders_datetime_1", h.Database.Functions.GenerateName("Orders", "datetime"));
			Assert.Equal("PS_Orders_int_1", h.Database.Schemes.GenerateName("Orders", "int"));
			var prohibited = new System.Collections.ArrayList { "PF_Orders_int_1", "PS_Orders_int_1" };
			Assert.Equal("PF_Orders_int_2", PartitionFunctionCollection.GenerateName(connection, "Orders", "int", prohibited));
			Assert.Equal("PS_Orders_int_2", PartitionSchemeCollection.GenerateName(connection, "Orders", "int", prohibited));
			Assert.Contains("PF_Orders_int_2", prohibited.Cast<string>());
			// PK_Customers_1 already exists on Customers, so the next free constraint name is
			// PK_Customers_2.
			Assert.Equal("PK_Customers_2", Constraint.GenerateName(connection, "PK_Customers"));
		}

		[Fact]
		public void PartitionATable()
		{
			var fg = h.Server.FileGroups.Add("FGNew");
			fg.Files.Add("New1", "/data/New1.ndf", FileGrowthTypes.Kilobyte, 512, 1024, 0);
			var customers = h.Table("Customers");
			var scheme = h.NewScheme("Customers", new[] { 3 }, h.FileGroup("FG2011"), fg);
			h.Server.PartitionTable(customers, scheme, (IColumn)customers.Columns[0], null, out var ops, out var script);
			// The filegroup steps sit between CloseTransaction and Transaction, outside the
			// transaction, because ALTER DATABASE cannot run inside one.
			Assert.Equal("OpenLog,UseDatabase,CloseTransaction,AddFilegroup,AddFileGroupFile,Transaction,CreatePartitionFunction,CreatePartitionScheme,ClusteredIndex,CreateIndex,CloseLog", Types(ops));
			Assert.Contains("ALTER DATABASE [Sales] ADD FILEGROUP [FGNew]", Host.SameLineEnds(script));
			Assert.Contains("CREATE PARTITION FUNCTION [PF_Customers](int)\nAS RANGE LEFT\nFOR VALUES (3)", Host.SameLineEnds(script));
			// The existing clustered key is rebuilt in place with DROP_EXISTING onto the new
			// scheme, keyed by CustomerID.
			Assert.Contains("CREATE UNIQUE CLUSTERED INDEX [PK_Customers_1]\nON [dbo].[Customers]([CustomerID] ASC)\nWITH DROP_EXISTING\nON [PS_Customers]([CustomerID])", Host.SameLineEnds(script));
		}

		[Fact]
		public void PartitionAHeapThroughATemporaryIndex()
		{
			var shipments = h.Table("Shipments");
			var scheme = h.NewScheme("Ship", new[] { 2 }, h.FileGroup("FG2011"), h.FileGroup("FG2012"));
			h.Server.PartitionTable(shipments, scheme, (IColumn)shipments.Columns[0], null, out var ops, out var script);
			// Shipments has no clustered index. It is moved by creating a temporary clustered
			// index whose name is index_ followed by hex digits and dashes; the regex captures
			// that name so the DROP below can be checked against it.
			var create = System.Text.RegularExpressions.Regex.Match(Host.SameLineEnds(script), @"CREATE  CLUSTERED INDEX \[(index_[0-9a-f-]+)\]\nON \[dbo\]\.\[Shipments\]\(\[ShipmentID\] ASC\)\nON \[PS_Ship\]\(\[ShipmentID\]\)");
			Assert.True(create.Success, Host.SameLineEnds(script));
			Assert.Contains("DROP INDEX [" + create.Groups[1].Value + "] ON [dbo].[Shipments]", Host.SameLineEnds(script));
			// The temporary index is dropped after it is created, so it is not left behind.
			Assert.EndsWith("CreateIndex,DropIndex,CloseLog", Types(ops));
		}

		[Fact]
		public void AlignIndexesTogetherOrSeparately()
		{
			var customers = h.Table("Customers");
			var key = (IColumn)customers.Columns[0];
			var align = h.Server.CreatePartitionedObjectCollection();
			align.Add(customers.GetIndex("IX_Customers_Name"));
			var scheme = h.NewScheme("Customers", new[] { 3 }, h.FileGroup("FG2011"), h.FileGroup("FG2012"));
			// With false, the aligned index goes onto the table's own scheme PS_Customers.
			h.Server.PartitionTable(customers, scheme, key, align, false, null, out var ops, out var script);
			Assert.Contains("CREATE  NONCLUSTERED INDEX [IX_Customers_Name]\nON [dbo].[Customers]([Name] DESC)\nWITH DROP_EXISTING\nON [PS_Customers]([CustomerID])", Host.SameLineEnds(script));

			// With true, the index gets its own generated function and scheme, which take the same
			// filegroups FG2011 and FG2012.
			h.Server.PartitionTable(customers, scheme, key, align, true, null, out ops, out script);
			Assert.Contains("CREATE PARTITION FUNCTION [PF_IX_Customers_Name_int_1](int)", Host.SameLineEnds(script));
			Assert.Contains("CREATE PARTITION SCHEME [PS_IX_Customers_Name_int_1]\nAS PARTITION [PF_IX_Customers_Name_int_1] \nTO ([FG2011], [FG2012])", Host.SameLineEnds(script));
			Assert.Contains("WITH DROP_EXISTING\nON [PS_IX_Customers_Name_int_1]([CustomerID])", Host.SameLineEnds(script));
		}

		[Fact]
		public void ClusteredIndexWithoutThePartitionColumnIsRefused()
		{
			var customers = h.Table("Customers");
			var scheme = h.NewScheme("Customers", new[] { 3 }, h.FileGroup("FG2011"), h.FileGroup("FG2012"));
			// Customers' clustered key does not include Name, so partitioning on Name is refused
			// before any script is made.
			var ex = Assert.Throws<ApplicationException>(() => h.Server.PartitionTable(customers, scheme, (IColumn)customers.Columns[1], null, out _, out _));
			Assert.Equal("The Customers already contains clustered index that does not include field Name. This case currently is not supported.", ex.Message);
		}

		[Fact]
		public void PartitionAnIndex()
		{
			var customers = h.Table("Customers");
			var scheme = h.NewScheme("Customers", new[] { 3 }, h.FileGroup("FG2011"), h.FileGroup("FG2012"));
			h.Server.PartitionIndex(customers.GetIndex("IX_Customers_Name"), scheme, (IColumn)customers.Columns[0], null, out var ops, out var script);
			Assert.Contains("CREATE  NONCLUSTERED INDEX [IX_Customers_Name]\nON [dbo].[Customers]([Name] DESC)\nWITH DROP_EXISTING\nON [PS_Customers]([CustomerID])", Host.SameLineEnds(script));
			// Partitioning a single index has a Partition step and no ClusteredIndex step, and the
			// DESC order of the key is kept.
			Assert.Equal("OpenLog,UseDatabase,Transaction,CreatePartitionFunction,CreatePartitionScheme,Partition,CreateIndex,CloseLog", Types(ops));
		}

		[Fact]
		public void UnpartitionATable()
		{
			h.Server.UnpartitionTable(h.Table("Orders"), h.FileGroup("FGArchive"), null, out var ops, out var script);
			script = Host.SameLineEnds(script);
			int delete = script.IndexOf("exec msdb..sp_delete_job @job_name='qcm_mSlWSc_Sales.dbo.Orders'");
			int rebuild = script.IndexOf("CREATE UNIQUE CLUSTERED INDEX [PK_Orders]\nON [dbo].[Orders]([OrderDate] ASC,[OrderID] ASC)\nWITH DROP_EXISTING\nON [FGArchive]");
			// delete > 0 means the job deletion was found after the USE header, and the clustered
			// rebuild onto FGArchive comes after it.
			Assert.True(delete > 0 && rebuild > delete, Host.SameLineEnds(script));
			// ScriptJob sits between ClusteredIndex and CreateIndex, matching the job deletion
			// that comes before the rebuild.
			Assert.Equal("OpenLog,UseDatabase,Transaction,ClusteredIndex,ScriptJob,CreateIndex,CloseLog", Types(ops));
		}

		[Fact]
		public void UnpartitionAnIndex()
		{
			h.Server.UnpartitionIndex(h.Table("Orders").GetIndex("IX_Orders_CustomerID"), h.FileGroup("FGArchive"), null, out var ops, out var script);
			// The rebuild onto FGArchive keeps the included columns, PAD_INDEX and FILLFACTOR=80
			// seen in InspectAnIndexAndAFileGroup.
			Assert.Contains("CREATE  NONCLUSTERED INDEX [IX_Orders_CustomerID]\nON [dbo].[Orders]([CustomerID] ASC) INCLUDE([Amount], [OrderDate])\nWITH PAD_INDEX, FILLFACTOR=80 , DROP_EXISTING\nON [FGArchive]", Host.SameLineEnds(script));
			Assert.Equal("OpenLog,UseDatabase,Transaction,Partition,CreateIndex,CloseLog", Types(ops));
		}

		[Fact]
		public void SplitAndMergeUnderRangeRight()
		{
			var orders = h.Table("Orders");
			// Split and Merge only queue changes on the scheme; h.Server.Split(orders) then
			// scripts both, first NEXT USED, then SPLIT, then MERGE.
			orders.PartitionScheme.Split(new DateTime(2014, 1, 1), h.FileGroup("FGArchive"));
			orders.PartitionScheme.Merge(new DateTime(2012, 1, 1));
			h.Server.Split(orders);
			Assert.Equal("USE [Sales]\nGO\n\nALTER PARTITION SCHEME [PS_Orders] NEXT USED[FGArchive]\nGO\n\n" +
				"ALTER PARTITION FUNCTION [PF_Orders_OrderDate]() SPLIT RANGE('20140101 00:00:00.000')\nGO\n\n" +
				"ALTER PARTITION FUNCTION [PF_Orders_OrderDate]() MERGE RANGE('20120101 00:00:00.000')\nGO\n\n", Host.SameLineEnds(h.Server.Script));
			var ops = h.Server.Operations;
			Assert.Equal("OpenLog,UseDatabase,Transaction,SplitPartition,AlterScheme,AlterScheme,MergePartition,AlterScheme,CloseLog", Types(ops));
			// split: rows from the new boundary on move to FGArchive; merge: the second partition's rows join FG2011
			var units = h.Database.GetEstimationUnits(ops);
			// Each entry of GetEstimationUnits is itself a list; the first unit of the first and
			// second entries belong to the split and the merge.
			var split = (EstimationUnit)((IList)units[0])[0];
			var merge = (EstimationUnit)((IList)units[1])[0];
			Assert.Equal(("FGArchive", "FG2011"), (split.Filegroup.Name, merge.Filegroup.Name));

			// After Reset the operations are empty, and a following Merge scripts only the USE
			// header, so Reset also drops the changes queued on the scheme.
			h.Server.Reset(orders);
			Assert.Empty(h.Server.Operations);
			h.Server.Merge(orders);
			Assert.Equal("USE [Sales]\nGO\n\n", Host.SameLineEnds(h.Server.Script));
		}

		[Fact]
		public void SplitAndMergeAnIndexUnderRangeLeft()
		{
			var events = h.Table("Events");
			events.PartitionScheme.Split(250, h.FileGroup("FGArchive"));
			events.PartitionScheme.Merge(100);
			h.Server.MergeIndex(h.Table("Orders").GetIndex("PK_Orders"));
			// Scripting PK_Orders does not pick up the changes queued on Events' scheme.
			Assert.DoesNotContain("RANGE", Host.SameLineEnds(h.Server.Script));
			// ResetScript clears the script text but keeps the queued Events changes, which the
			// Split call below still scripts.
			h.Server.ResetScript();
			h.Server.Split(events);
			// int boundaries are written unquoted.
			Assert.Contains("ALTER PARTITION FUNCTION [PF_Events_EventID]() SPLIT RANGE(250)", Host.SameLineEnds(h.Server.Script));
			Assert.Contains("ALTER PARTITION FUNCTION [PF_Events_EventID]() MERGE RANGE(100)", Host.SameLineEnds(h.Server.Script));
			var ops = h.Server.Operations;
			var merge = (EstimationUnit)((IList)h.Database.GetEstimationUnits(ops)[1])[0];
			Assert.Equal("FG2011", merge.Filegroup.Name);
		}

		[Fact]
		public void ValidateAndSwitchAPartition()
		{
			var orders = h.Table("Orders");
			Assert.Equal(ValidateSwitchResults.TablesAtSamePosition, h.Server.ValidateSwitch(orders, h.Table("Orders"), 0));
			Assert.Equal(ValidateSwitchResults.DestinationHasRows, h.Server.ValidateSwitch(orders, h.Table("Orders2011"), 0));
			Assert.Equal(ValidateSwitchResults.AllIsOk, h.Server.ValidateSwitch(orders, h.Table("OrdersStaging"), 0));
			Assert.Equal(ValidateSwitchResults.DestinationHasRows, h.Server.ValidateSwitch(h.Table("OrdersStaging"), h.Table("Events"), 3));

			// The script for a switch into an existing table is exactly the USE header plus one
			// ALTER TABLE statement.
			h.Server.Switch(orders, 1, h.Table("OrdersStaging"), 0, null, null, out var ops, out var script);
			Assert.Equal("USE [Sales]\nGO\n\nALTER TABLE [dbo].[Orders] SWITCH PARTITION 1 TO [dbo].[OrdersStaging]\nGO\n\n", Host.SameLineEnds(script));
			// With no target table and a name given, a table with the same columns is created
			// first and the switch goes into it; this is why Table comes before Switch in the
			// operation list.
			h.Server.Switch(orders, 2, null, 0, null, "Orders_2012", out ops, out script);
			Assert.Contains("CREATE TABLE [dbo].[Orders_2012] ([OrderID] int, [OrderDate] datetime, [CustomerID] int, [Amount] decimal(10, 2))", Host.SameLineEnds(script));
			Assert.Contains("ALTER TABLE [dbo].[Orders] SWITCH PARTITION 2 TO [dbo].[Orders_2012]", Host.SameLineEnds(script));
			Assert.Equal("OpenLog,UseDatabase,Transaction,Table,Switch,CloseLog", Types(ops));
		}

		[Fact]
		public void ScheduleAsAnAgentJob()
		{
			var scheduler = h.Server.CreateScheduler();
			scheduler.FreqType = FreqTypes.RecursivePerWeek;
			scheduler.FreqInterval = 2;
			scheduler.FreqRecurrenceFactor = 1;
			scheduler.RunDate = new DateTime(2014, 5, 6);
			scheduler.RunTime = new DateTime(2014, 5, 6, 22, 30, 0);
			scheduler.MailOperator = "DBA Team";
			scheduler.NetOperator = "On-call";
			scheduler.PageOperator = "On-call";
			// From the job text below: RecursivePerWeek gives freq_type 8, each operator gives a
			// notify level of 3, and OnSuccess gives delete_level 1.
			scheduler.DropJobCondition = AutoDropJobConditions.OnSuccess;
			h.Server.UnpartitionIndex(h.Table("Orders").GetIndex("IX_Orders_CustomerID"), h.FileGroup("FGArchive"), scheduler, out var ops, out var script);
			// With a scheduler, the work itself becomes one ScriptJob step between the log steps.
			Assert.Equal("OpenLog,ScriptJob,CloseLog", Types(ops));
			// The job name is qcm_miu_ followed by schema, table and index.
			Assert.Equal("qcm_miu_dbo.Orders.IX_Orders_CustomerID", ((IOperation)ops[1]).ObjectName);
			h.Server.ExecuteScript(ops);
			string job = h.Sql.Statements.Single();
			Assert.Contains("@job_name = N'qcm_miu_dbo.Orders.IX_Orders_CustomerID'", Host.SameLineEnds(job));
			Assert.Contains("@description = N'Unpartitions an index (dbo.Orders.IX_Orders_CustomerID)'", Host.SameLineEnds(job));
			Assert.Contains("@delete_level = 1, @notify_level_email = 3, @notify_email_operator_name = 'DBA Team' , @notify_level_netsend = 3, @notify_netsend_operator_name = 'On-call' , @notify_level_page = 3", Host.SameLineEnds(job));
			// The whole unpartition script is embedded as the job command, with its quotes
			// doubled.
			Assert.Contains(Host.SameLineEnds("@command = N'" + script.Replace("'", "''") + "'"), Host.SameLineEnds(job));
			// RunDate and RunTime become active_start_date 20140506 and active_start_time 223000.
			Assert.Contains("@freq_type = 8, @freq_interval = 2, @active_start_date = 20140506, @active_start_time = 223000, @freq_recurrence_factor=1", Host.SameLineEnds(job));

			var orders = h.Table("Orders");
			orders.PartitionScheme.Merge(new DateTime(2012, 1, 1));
			// A scheduler fresh from CreateScheduler gives freq_type 1 and freq_interval 1. The
			// job is named after the scheme and recorded as the second statement.
			h.Server.Merge(orders, h.Server.CreateScheduler());
			h.Server.ExecuteScript(h.Server.Operations);
			Assert.Contains("@job_name = N'qcm_as_PS_Orders'", h.Sql.Statements[1]);
			Assert.Contains("@freq_type = 1, @freq_interval = 1", h.Sql.Statements[1]);
		}

		[Fact]
		public void ConvertAPartitionedViewToATable()
		{
			var view = (IPartitionedView)h.Database.PartitionedViews[0];
			Assert.Equal("CREATE VIEW [dbo].[vOrders] AS\n    SELECT * FROM [dbo].[Orders2011]\nUNION ALL\n    SELECT * FROM [dbo].[Orders2012]\n", Host.SameLineEnds(view.Script));
			// Converting on OrderID yields a function, a scheme over FG2011 and FG2012, and a
			// table under the view's own name placed on that scheme.
			var table = view.ConvertToPartitionedTable((IColumn)view.Columns[0]);
			h.Server.ConvertPartitionedViewToTable(table);
			Assert.Equal("CREATE PARTITION FUNCTION [PF_vOrders_int_1](int)\nAS RANGE LEFT\nFOR VALUES (10)\nGO\n\n" +
				"CREATE PARTITION SCHEME [PS_vOrders_int_1]\nAS PARTITION [PF_vOrders_int_1] \nTO ([FG2011], [FG2012])\nGO\n\n" +
				"CREATE TABLE [dbo].[vOrders]([OrderID] int, [OrderDate] datetime, [CustomerID] int, [Amount] decimal(10, 2))\nON [PS_vOrders_int_1]([OrderID])\nGO\n\n",
				Host.SameLineEnds(h.Server.Script));

			// the view is altered to read Orders2011 alone
			using (var sys = new Microsoft.Data.Sqlite.SqliteConnection("Data Source=" + Path.Combine(h.Sql.DataFolder, "sys.db")))
			{
				sys.Open();
				new Microsoft.Data.Sqlite.SqliteCommand("delete from sql_dependencies where referenced_major_id = 1007", sys).ExecuteNonQuery();
			}
			view.Refresh();
			Assert.Equal("CREATE VIEW [dbo].[vOrders] AS\n    SELECT * FROM [dbo].[Orders2011]\n", Host.SameLineEnds(view.Script));
		}
	}
}
