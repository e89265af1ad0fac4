/*
 * Exercises the partitioning Server against a live test Host in three areas: building
 * sliding-window scripts with their agent job, estimating the space that queued operations need on
 * each filegroup, and executing operation lists. Each test takes tables and filegroups from the
 * Host. It then asks Server to fill an operation list and scripts through out parameters. Finally
 * it checks the script text, the job script, the estimation units or the statements the host
 * recorded. After a failure or a cancel, the tests expect no statement to remain recorded and no
 * table to exist, which they confirm by refreshing the database and looking the table up.
 */
using System.Collections;
using System.Data.SqlClient;
using Quest.DBAdmin.MsSql.TablePartitioning;
using Xunit;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL.Tests
{
	/// <summary>Sliding window, space estimation, executing operations.</summary>
	public class RunTests : IDisposable
	{
		readonly Host h = new Host();
		/// <summary>
		/// xUnit builds a new instance for every test, so each test gets its own Host and disposes
		/// it here.
		/// </summary>
		public void Dispose() => h.Dispose();

		[Fact]
		public void SlidingWindowWithANewArchiveTable()
		{
			var orders = h.Table("Orders");
			// Orders already has a sliding job and Events has none; the job made below for Orders
			// is expected with _1 appended to the name beginning, while Shipments later gets the
			// bare beginning.
			Assert.True(h.Server.SlidingJobExistsForTable(orders));
			Assert.False(h.Server.SlidingJobExistsForTable(h.Table("Events")));
			Assert.Equal("qcm_mSlWSc_Sales.dbo.Orders", h.Server.GetSlidingJobNameBeginning(orders));

			h.Server.MakeSlidingWindowScenario2(orders, null, orders.PartitionedColumn, orders.PartitionScheme, new DateTime(2014, 1, 1), 1,
				SlidingWindowUnits.Month, true, "Orders_Archive", null, out var ops, out var script, out var jobScript, out var jobName);
			// Line ends are made uniform so that the expected fragments can use \n.
			script = Host.SameLineEnds(script);
			Assert.Equal("qcm_mSlWSc_Sales.dbo.Orders_1", jobName);
			Assert.Contains("CREATE TABLE [dbo].[Orders_Archive] ([OrderID] int, [OrderDate] datetime, [CustomerID] int, [Amount] decimal(10, 2))", script);
			// A window of 1 month before the start point 2014-01-01 puts the archive function's
			// single RANGE LEFT boundary at 2013-12-01.
			Assert.Contains("CREATE PARTITION FUNCTION [PF_Orders_Archive_datetime_1](datetime)\nAS RANGE LEFT\nFOR VALUES ('20131201 00:00:00.000')", script);
			Assert.Contains("CREATE PARTITION SCHEME [PS_Orders_Archive_datetime_1]\nAS PARTITION [PF_Orders_Archive_datetime_1] \nTO ([FG2011], [FG2012])", script);
			// The clustered index name carries a generated hex-and-dash suffix, so it is matched
			// by a pattern.
			Assert.Matches(@"CREATE  CLUSTERED INDEX \[index_[0-9a-f-]+\]\nON \[dbo\]\.\[Orders_Archive\]\(\[OrderDate\] ASC\)\nON \[PS_Orders_Archive_datetime_1\]\(\[OrderDate\]\)", script);
			Assert.Contains("create procedure [dbo].[usp_questtoadpartitioningsliding]", script);
			Assert.Contains("@job_name = N'qcm_mSlWSc_Sales.dbo.Orders_1'", jobScript);
			// In SQL Server Agent, freq_type 16 is a monthly schedule; the first run is the start
			// point plus one month, 2014-02-01.
			Assert.Contains("@freq_type = 16, @freq_interval = 1, @active_start_date = 20140201, @active_start_time = 0, @freq_recurrence_factor=1", jobScript);
			// Values inside the job step's command appear with doubled quotes.
			Assert.Contains("@ArchTableName=''Orders_Archive''", jobScript);
			// the archive table was created on the server only inside a transaction that was rolled back
			h.Database.Refresh();
			Assert.Null(h.Database.GetTable("Orders_Archive", "dbo"));
		}

		[Fact]
		public void SlidingWindowWithAnExistingArchiveTableWeekly()
		{
			var orders = h.Table("Orders");
			// OrdersStaging is passed as the existing archive table, with null for a new archive
			// name.
			h.Server.MakeSlidingWindowScenario2(orders, h.Table("OrdersStaging"), orders.PartitionedColumn, orders.PartitionScheme, new DateTime(2014, 1, 1), 2,
				SlidingWindowUnits.Week, false, null, null, out var ops, out var script, out var jobScript, out var jobName);
			// Two weeks before 2014-01-01 is 2013-12-18, which becomes the archive boundary.
			Assert.Contains("FOR VALUES ('20131218 00:00:00.000')", Host.SameLineEnds(script));
			// The script for an existing archive table is expected to contain a DROP INDEX.
			Assert.Contains("DROP INDEX", script);
			// freq_type 8 is weekly and the recurrence factor 2 means every 2 weeks; the first run
			// is 2014-01-15, 14 days after the start.
			Assert.Contains("@freq_type = 8, @freq_interval = 8, @active_start_date = 20140115, @active_start_time = 0, @freq_recurrence_factor=2", jobScript);
		}

		[Fact]
		public void SlidingWindowOnADateMaskKeyAndItsRefusal()
		{
			var shipments = h.Table("Shipments");
			// The second column is used as the partition key, with dates written in text form by
			// the mask yyyymmdd passed below.
			var key = (IColumn)shipments.Columns[1];
			var f = h.Server.CreatePartitionFunction("PF_Ship", PartitionFunctionTypes.Right, "char", null, 8, 0, 0, 175);
			f.Boundaries.AddBoundaryValue("20120101");
			f.Boundaries.AddBoundaryValue("20130101");
			// The function and scheme are new and exist only in memory, so the script must create
			// them as well.
			var scheme = h.Server.CreatePartitionScheme(f);
			scheme.Name = "PS_Ship";
			foreach (var name in new[] { "FG2011", "FG2012", "FG2013" }) scheme.FileGroups.Add(h.FileGroup(name));
			h.Server.MakeSlidingWindowScenario2(shipments, null, key, scheme, new DateTime(2014, 1, 1), 1,
				SlidingWindowUnits.Year, false, "Shipments_Archive", "yyyymmdd", out var ops, out var script, out var jobScript, out var jobName);
			script = Host.SameLineEnds(script);
			// IndexOf checks the order: the production function must come before the archive
			// function, and the whole script is used as the failure message.
			int function = script.IndexOf("CREATE PARTITION FUNCTION [PF_Ship](char (8))\nAS RANGE RIGHT\nFOR VALUES ('20120101', '20130101')");
			// With a yearly window of 1, the archive boundary is 20130101, one year before the
			// start.
			int archive = script.IndexOf("CREATE PARTITION FUNCTION [PF_Shipments_Archive_char_1](char (8) COLLATE SQL_Latin1_General_CP1_CI_AS )\nAS RANGE LEFT\nFOR VALUES ('20130101')");
			Assert.True(function >= 0 && archive > function, script);
			Assert.Contains("CREATE PARTITION SCHEME [PS_Ship]", script);
			Assert.Contains("@DateMask=''yyyymmdd''", jobScript);
			// A yearly window is scheduled monthly with a recurrence factor of 12, first on
			// 2015-01-01.
			Assert.Contains("@freq_type = 16, @freq_interval = 1, @active_start_date = 20150101, @active_start_time = 0, @freq_recurrence_factor=12, @freq_subday_type = 0", jobScript);
			Assert.Equal("qcm_mSlWSc_Sales.dbo.Shipments", jobName);

			// an nvarchar key and a window of hours
			var events = h.Table("Events");
			var byHour = h.Server.CreatePartitionFunction("PF_Hour", PartitionFunctionTypes.Right, "nvarchar", "Latin1_General_CI_AS", 50, 0, 0, 231);
			byHour.Boundaries.AddBoundaryValue("2013123122");
			var hours = h.Server.CreatePartitionScheme(byHour);
			hours.Name = "PS_Hour";
			foreach (var name in new[] { "FG2011", "FG2012" }) hours.FileGroups.Add(h.FileGroup(name));
			h.Server.MakeSlidingWindowScenario2(events, null, (IColumn)events.Columns[1], hours, new DateTime(2014, 1, 1), 6,
				SlidingWindowUnits.Hour, false, "Events_Archive", "yyyymmddhh", out ops, out script, out jobScript, out jobName);
			// The archive function's type carries SQL_Latin1_General_CP1_CI_AS, not the collation
			// that was given to PF_Hour.
			Assert.Contains("[PF_Events_Archive_nvarchar_1](nvarchar (50) COLLATE SQL_Latin1_General_CP1_CI_AS )", script);
			// freq_type 4 with subday type 8 and interval 6 runs daily, every 6 hours;
			// active_start_time 60000 is 06:00:00, six hours after the start.
			Assert.Contains("@freq_type = 4, @freq_interval = 1, @active_start_date = 20140101, @active_start_time = 60000, @freq_recurrence_factor=0, @freq_subday_type = 8, @freq_subday_interval = 6", jobScript);

			// A string start point is refused with this message.
			var ex = Assert.Throws<ApplicationException>(() => h.Server.MakeSlidingWindowScenario2(shipments, null, key, scheme, "2014-01-01", 1,
				SlidingWindowUnits.Year, false, "Shipments_Archive", "yyyymmdd", out ops, out script, out jobScript, out jobName));
			Assert.Equal("Server: Currently, startPoint must be DateTime and period must be int (number of months).", ex.Message);
			// A period of 1 typed as long is refused too, because the period must be an int.
			Assert.Throws<ApplicationException>(() => h.Server.MakeSlidingWindowScenario2(shipments, null, key, scheme, new DateTime(2014, 1, 1), 1L,
				SlidingWindowUnits.Year, false, "Shipments_Archive", "yyyymmdd", out ops, out script, out jobScript, out jobName));
		}

		[Fact]
		public void EstimateSpaceOfAnExistingAndOfANewFileGroup()
		{
			var fg = h.Server.FileGroups.Add("FGNew");
			// With a max size of 0, the file may grow into the disk's free space, and the estimate
			// below relies on that.
			fg.Files.Add("New1", Path.Combine(h.Sql.DataFolder, "New1.ndf"), FileGrowthTypes.Kilobyte, 512, 1024, 0);
			var customers = h.Table("Customers");
			// A boundary at 3 on the first column splits Customers' rows between FG2011 and FGNew.
			h.Server.PartitionTable(customers, h.NewScheme("Customers", new[] { 3 }, h.FileGroup("FG2011"), fg), (IColumn)customers.Columns[0], null, out var ops, out _);
			// The estimation result is a list of groups; Single requires exactly one group here,
			// and its items are the per-filegroup units.
			var units = ((IList)h.Database.GetEstimationUnits(ops).Cast<IList>().Single()).Cast<IEstimationUnit>().ToList();
			// Customers: 5 rows in 16 KB; 3 rows up to the boundary on FG2011, 2 rows on FGNew
			Assert.Equal(("FG2011", 9L, "FGNew", 6L), (units[0].Filegroup.Name, units[0].RequiredSpace, units[1].Filegroup.Name, units[1].RequiredSpace));
			// FG2011: 26 free extents of 64 KB, and 1024 pages of 8 KB to grow to its max size
			Assert.Equal(26 * 64 + 1024 * 8, units[0].AvailableSpace);
			// FGNew: its file's size, and the free space of the disk it grows on
			var disk = new DriveInfo(Path.GetPathRoot(h.Sql.DataFolder));
			// All sizes are in KB, so the disk's free bytes are divided by 1024.
			long expected = 1024 + disk.AvailableFreeSpace / 1024;
			// A 10 MB margin allows for the disk's free space changing between the two readings.
			Assert.InRange(units[1].AvailableSpace, expected - 10240, expected + 10240);
			Assert.Equal(Path.GetPathRoot(h.Sql.DataFolder), units[1].DisksForGrowth[0]);
			h.Database.CancelEstimation();
		}

		[Fact]
		public void EstimateSpaceOfASplit()
		{
			var orders = h.Table("Orders");
			orders.PartitionScheme.Split(new DateTime(2013, 7, 1), h.FileGroup("FGArchive"));
			// The split is queued into Server.Operations, which is the list the estimation then
			// reads.
			h.Server.Split(orders);
			// The first unit of the first group is FGArchive, which receives the rows from
			// 2013-07-01 on.
			var unit = (IEstimationUnit)((IList)h.Database.GetEstimationUnits(h.Server.Operations)[0])[0];
			// two rows from 2013-07-01 on: table 40 KB / 12 rows, each index 24 KB / 12 rows
			Assert.Equal(("FGArchive", 15L), (unit.Filegroup.Name, unit.RequiredSpace));
		}

		[Fact]
		public void ExecuteOperationsInATransaction()
		{
			var customers = h.Table("Customers");
			h.Server.PartitionTable(customers, h.NewScheme("Customers", new[] { 3 }, h.FileGroup("FG2011"), h.FileGroup("FG2012")), (IColumn)customers.Columns[0], null, out var ops, out _);
			var events = new List<string>();
			// Records every Working and Success notification in the order it is raised.
			h.Server.Operation += (sender, e) => events.Add(e.Operation.Type + ":" + e.Operation.Status);
			Assert.True(h.Server.ExecuteScript(ops));
			Assert.Equal(new[] { "CREATE PARTITION FUNCTION [PF_Customers](int)", "CREATE PARTITION SCHEME [PS_Customers]", "CREATE UNIQUE CLUSTERED INDEX [PK_Customers_1]" },
				h.Sql.Statements.Select(s => s.Split('\n')[0].Trim()));
			// OpenLog and CloseLog bracket the three statements, and each operation reports
			// Working before Success.
			Assert.Equal(new[] { "OpenLog:Working", "OpenLog:Success", "CreatePartitionFunction:Working", "CreatePartitionFunction:Success",
				"CreatePartitionScheme:Working", "CreatePartitionScheme:Success", "ClusteredIndex:Working", "ClusteredIndex:Success", "CloseLog:Working", "CloseLog:Success" }, events);
			Assert.Equal(5, h.Server.GetUIOperations(ops).Count);
		}

		[Fact]
		public void FailingStatementRollsBackAndCancelStops()
		{
			var orders = h.Table("Orders");
			// Orders2011 already exists, so creating the switch target fails with the server's own
			// error.
			h.Server.Switch(orders, 1, null, 0, null, "Orders2011", out var ops, out _);
			var ex = Assert.Throws<SqlException>(() => h.Server.ExecuteScript(ops));
			Assert.Equal("There is already an object named 'Orders2011' in the database.", ex.Message);
			// The failed run leaves no statement recorded.
			Assert.Empty(h.Sql.Statements);

			h.Server.Switch(orders, 1, null, 0, null, "Orders_2011", out ops, out _);
			// Cancelling when the Table operation starts stops the run before the switch target is
			// created.
			h.Server.Operation += (sender, e) => e.Cancel = e.Operation.Type == OperationTypes.Table;
			h.Server.ExecuteScript(ops);
			Assert.Empty(h.Sql.Statements);
			h.Database.Refresh();
			Assert.Null(h.Database.GetTable("Orders_2011", "dbo"));

			var noUi = new OperationCollection();
			// The first and only item has no object name, so the list is refused before anything
			// runs.
			noUi.Add(null, OperationTypes.UseDatabase, "USE [Sales]");
			Assert.Equal("The operation list must begin with a UI operation (one with an object name).",
				Assert.Throws<ApplicationException>(() => h.Server.ExecuteScript(noUi)).Message);
		}
	}
}
