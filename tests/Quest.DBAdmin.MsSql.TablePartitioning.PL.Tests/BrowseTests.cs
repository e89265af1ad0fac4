using Quest.DBAdmin.MsSql.TablePartitioning;
using Xunit;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL.Tests
{
	/// <summary>Connect, browse the server and the database, inspect objects.</summary>
	public class BrowseTests : IDisposable
	{
		/// <summary>
		/// The field initializer runs once per test instance, so no test sees changes made by
		/// another.
		/// </summary>
		readonly Host h = new Host();
		public void Dispose() => h.Dispose();

		/// <summary>
		/// Each item is matched against the interfaces in turn and its Name is taken; anything else
		/// falls back to ToString. The joined text has no spaces and keeps the enumeration order.
		/// </summary>
		static string Names(System.Collections.IEnumerable items) =>
			string.Join(",", items.Cast<object>().Select(o => o is ITable t ? t.Name : o is IView v ? v.Name : o is IDatabase d ? d.Name
				: o is IPartitionFunction f ? f.Name : o is IPartitionScheme s ? s.Name : o is IIndex i ? i.Name : o is IColumn c ? c.Name : o is IFileGroup g ? g.Name : o is IDataType dt ? dt.Name : o.ToString()));

		[Fact]
		public void ConnectAndCheckTheServer()
		{
			Assert.Equal("16.0.1000.6", h.Server.Version);
			Assert.True(h.Server.IsValid);
			Assert.Equal("master,tempdb,msdb,Sales,SalesArchive", Names(h.Server.Databases));
			Assert.Equal("msdb", h.Server.GetDatabase("msdb").Name);
			Assert.Null(h.Server.GetDatabase("nope"));
			// ChangeDatabase swaps SelectedDatabase. The switch back to Sales is needed before
			// h.Table, because Host.Table looks tables up in the selected database.
			h.Server.ChangeDatabase("master");
			Assert.Equal("master", h.Server.SelectedDatabase.Name);
			h.Server.ChangeDatabase("Sales");
			Assert.Equal("Sales", h.Server.SelectedDatabase.Name);
			// Orders has three partitions in the sample.
			Assert.Equal(3, h.Table("Orders").Partitions.Count);
			Assert.Contains("datetime", Names(h.Server.SystemTypes).Split(','));
			// The system type list includes datetime but leaves sysname out.
			Assert.DoesNotContain("sysname", Names(h.Server.SystemTypes).Split(','));
			h.Server.Refresh();
			// After Refresh the count is still 5, so reloading does not add databases twice.
			Assert.Equal(5, h.Server.Databases.Count);
			// a connection handed in closed opens on the database of its connection string
			var closed = new Server(new System.Data.SqlClient.SqlConnection(h.Sql.ConnectionString()), () => new System.Data.SqlClient.SqlConnection(h.Sql.ConnectionString()));
			// The tuple compares the version and the selected database in one assertion.
			Assert.Equal(("16.0.1000.6", "Sales"), (closed.Version, closed.SelectedDatabase.Name));
		}

		[Fact]
		public void IsAllowedColumnRefusesLargeAndRowVersionTypes()
		{
			var orders = h.Table("Orders");
			// Columns 0 and 1 of Orders are OrderID int and OrderDate datetime, as InspectATable
			// shows; both are allowed.
			Assert.True(h.Server.IsAllowedColumn((IColumn)orders.Columns[0]));
			Assert.True(h.Server.IsAllowedColumn((IColumn)orders.Columns[1]));
			foreach (var type in new[] { "text", "ntext", "image", "xml", "timestamp" })
			{
				// The type name is passed as the assertion message, so a failure names the type
				// that was accepted.
				Assert.False(h.Server.IsAllowedColumn(ColumnOf(type, 16)), type);
			}
			// max types, as the column queries give them (the type's max length) and as stored (-1)
			foreach (var (type, length) in new[] { ("nvarchar", 8000), ("varbinary", -1) })
			{
				var column = ColumnOf(type, length);
				// Both lengths give the same "(max)" display and the same refusal for indexes.
				Assert.Equal((type + "(max)", false), (column.TypeDisplayName, column.IsValidForIndex));
			}
			// sql_variant is shown as its bare name, with no length suffix, even with a length of
			// 8016.
			Assert.Equal("sql_variant", ColumnOf("sql_variant", 8016).TypeDisplayName);
			var name = (Column)h.Table("Events").Columns[1];
			// A sized nvarchar keeps its length in the display and is valid for an index, unlike
			// the (max) forms above.
			Assert.Equal(("nvarchar(50)", true), (name.TypeDisplayName, name.IsValidForIndex));
		}

		/// <summary>
		/// The system type is looked up by name; Item uses First, so a name that is not listed
		/// throws InvalidOperationException.
		/// </summary>
		int TypeId(string name) => Host.Item<IDataType>(h.Server.SystemTypes, t => t.Name == name).SystemTypeID;

		/// <summary>
		/// This builds a free-standing Column on the server's connection, with the same id passed
		/// in both type positions and the remaining numbers zero and flags false. Only the type and
		/// the length vary between cases.
		/// </summary>
		Column ColumnOf(string type, int length) => new Column((Connection)h.Server.Connection, "c", "", TypeId(type), TypeId(type), length, 0, 0, false, false);

		[Fact]
		public void BrowseServerResources()
		{
			// The filegroups come in the order PRIMARY, FG2011, FG2012, FG2013, FGArchive.
			Assert.Equal("PRIMARY,FG2011,FG2012,FG2013,FGArchive", Names(h.Server.FileGroups));
			Assert.Single(h.Server.DriveList);
			// The only drive is given as a root path ending in ":\".
			Assert.EndsWith(@":\", (string)h.Server.DriveList[0]);
			string folder = Path.Combine(h.Sql.DataFolder, "browse");
			// The folder gets one subfolder and one empty file, so each BrowseFor mode below has
			// exactly one known entry.
			Directory.CreateDirectory(Path.Combine(folder, "sub"));
			System.IO.File.WriteAllText(Path.Combine(folder, "a.ndf"), "");
			// With true, BrowseFor lists files (a.ndf); with false, on the next line, it lists
			// folders (sub).
			Assert.Equal(new object[] { "a.ndf" }, h.Server.BrowseFor(folder, true).Cast<object>());
			Assert.Equal(new object[] { "sub" }, h.Server.BrowseFor(folder, false).Cast<object>());
			Assert.Equal(new object[] { "DBA Team", "On-call" }, h.Server.Operators.Cast<object>());
			// The default paths end with a backslash; the log path is the data folder plus "log".
			Assert.Equal(h.Sql.DataFolder + "\\", h.Server.DefaultDataPath);
			Assert.Equal(Path.Combine(h.Sql.DataFolder, "log") + "\\", h.Server.DefaultLogPath);
		}

		[Fact]
		public void BrowseADatabase()
		{
			var db = h.Database;
			// The seven tables are listed alphabetically.
			Assert.Equal("Customers,Events,Orders,Orders2011,Orders2012,OrdersStaging,Shipments", Names(db.Tables));
			Assert.Equal("vOrders", Names(db.Views));
			// The same vOrders appears as an IPartitionedView in PartitionedViews but not through
			// Views.
			Assert.IsAssignableFrom<IPartitionedView>(db.PartitionedViews[0]);
			Assert.IsNotAssignableFrom<IPartitionedView>(db.Views[0]);
			// Partitioned and unpartitioned tables split the seven tables into 2 and 5, with none
			// missing or repeated.
			Assert.Equal("Events,Orders", Names(db.GetPartitionedTables()));
			Assert.Equal("Customers,Orders2011,Orders2012,OrdersStaging,Shipments", Names(db.GetUnpartitionedTables()));
			Assert.Equal("Orders", db.GetPartitionedTable("Orders").Name);
			// Customers exists but is not partitioned, so GetPartitionedTable returns null rather
			// than throwing.
			Assert.Null(db.GetPartitionedTable("Customers"));
			Assert.Equal("vOrders", db.GetView("vOrders", "dbo").Name);

			var orders = Host.Item<PartitionFunction>(db.Functions, f => f.Name == "PF_Orders_OrderDate");
			// Orders' function is RANGE RIGHT on datetime, with length 8, precision 23 and scale
			// 3.
			Assert.Equal((PartitionFunctionTypes.Right, "datetime", 8, 23, 3), (orders.Type, orders.BoundaryType, orders.BoundaryLength, orders.BoundaryPrecision, orders.BoundaryScale));
			var events = Host.Item<PartitionFunction>(db.Functions, f => f.Name == "PF_Events_EventID");
			Assert.Equal((PartitionFunctionTypes.Left, "int", 4, 10, 0), (events.Type, events.BoundaryType, events.BoundaryLength, events.BoundaryPrecision, events.BoundaryScale));
			Assert.Equal("PS_Orders,PS_Events", Names(db.Schemes));

			// Only Events' function matches every given property; changing the range type to Right
			// yields none, so the range type is part of the match.
			Assert.Equal("PF_Events_EventID", Names(db.GetPartitionFunctions(4, PartitionFunctionTypes.Left, "int", 4, 10, 0)));
			Assert.Empty(db.GetPartitionFunctions(4, PartitionFunctionTypes.Right, "int", 4, 10, 0));
			Assert.True(db.PartitionFunctionExists("PF_Orders_OrderDate"));
			Assert.False(db.PartitionFunctionExists("PF_New"));
			Assert.True(db.PartitionSchemeExists("PS_Events"));
			Assert.False(db.PartitionSchemeExists("PS_New"));
			Assert.True(db.IsEnabled);
			// Sales is enabled and SalesArchive is not.
			Assert.False(((Database)h.Server.GetDatabase("SalesArchive")).IsEnabled);
		}

		[Fact]
		public void InspectATable()
		{
			var orders = h.Table("Orders");
			// decimal is displayed with its precision and scale and a space after the comma:
			// "decimal(10, 2)".
			Assert.Equal("OrderID int,OrderDate datetime,CustomerID int,Amount decimal(10, 2)",
				string.Join(",", orders.Columns.Cast<IColumn>().Select(c => c.Name + " " + c.TypeDisplayName)));
			// OrderID and OrderDate are the key columns; PK_Orders is built on both, as
			// UnpartitionATable's script shows.
			Assert.Equal("True,True,False,False", string.Join(",", orders.Columns.Cast<IColumn>().Select(c => c.IsKey)));
			Assert.Equal("PK_Orders,IX_Orders_CustomerID", Names(orders.Indexes));
			Assert.Equal(2, orders.GetPartitionedIndexes().Count);
			// Both Orders indexes sit on the scheme, so none is unpartitioned.
			Assert.Empty(orders.GetUnpartitionedIndexes());
			Assert.True(orders.IsPartitioned);
			// A datetime column has an empty collation, not null.
			Assert.Equal(("OrderDate", ""), (orders.PartitionedColumn.Name, orders.PartitionedColumn.Collation));
			Assert.Equal("PS_Orders", orders.Dataspace.Name);
			// -1 counts the whole table: 3 + 4 + 5 = 12. Partition 2 alone has 4 rows, and the
			// repeated -1 call returns 12 again, so the earlier per-partition call leaves nothing
			// behind.
			Assert.Equal(12, orders.GetNumRecords(-1));
			Assert.Equal(4, orders.GetNumRecords(2));
			Assert.Equal(12, orders.GetNumRecords(-1));

			var p = orders.Partitions.Cast<IPartition>().ToList();
			// Each entry reads number:rows:filegroup, one filegroup per year.
			Assert.Equal("1:3:FG2011,2:4:FG2012,3:5:FG2013", string.Join(",", p.Select(x => x.Number + ":" + x.Rows + ":" + x.FileGroup.Name)));
			// Under RANGE RIGHT, partition 2 holds dates from 2012-01-01 up to, but not including,
			// 2013-01-01.
			Assert.Equal(new DateTime(2012, 1, 1), p[1].LeftBoundary.Value);
			Assert.Equal(new DateTime(2013, 1, 1), p[1].RightBoundary.Value);

			var scheme = orders.PartitionScheme;
			Assert.Equal("FG2011,FG2012,FG2013", Names(scheme.FileGroups));
			Assert.Equal("PF_Orders_OrderDate", scheme.Function.Name);
			Assert.Equal(new object[] { new DateTime(2012, 1, 1), new DateTime(2013, 1, 1) }, scheme.Function.Boundaries.Cast<IBoundary>().Select(b => b.Value));
			Assert.Equal("PS_Orders", Names(scheme.Function.Schemes));
			Assert.Equal("Orders", Names(scheme.Tables));
			// The scheme lists its indexes in a different order from orders.Indexes.
			Assert.Equal("IX_Orders_CustomerID,PK_Orders", Names(scheme.Indexes));
			Assert.Equal(2, scheme.NumDependants);
			// Aligned objects of the table are its two indexes.
			Assert.Equal("PK_Orders,IX_Orders_CustomerID", Names(orders.AlignedObjects));

			orders.Refresh();
			// After Refresh the partition count is unchanged.
			Assert.Equal(3, orders.Partitions.Count);
		}

		[Fact]
		public void InspectAnIndexAndAFileGroup()
		{
			var index = h.Table("Orders").GetIndex("IX_Orders_CustomerID");
			Assert.Equal("Orders", index.Parent.Name);
			Assert.Equal("CustomerID", Names(index.Columns));
			// The included columns come as Amount, then OrderDate, which is not the table's column
			// order.
			Assert.Equal("Amount,OrderDate", Names(index.IncludedColumns));
			// An index's aligned objects are the table and the other index, never the index
			// itself.
			Assert.Equal("Orders,PK_Orders", Names(index.AlignedObjects));
			Assert.Equal("PS_Orders", index.Dataspace.Name);
			Assert.Equal("PS_Orders", index.PartitionScheme.Name);
			Assert.Equal(3, index.Partitions.Count);
			Assert.Equal((80, true), (index.FillFactor, index.IsPad));
			// Customers' key is stored on a filegroup, so its Dataspace is PRIMARY rather than a
			// scheme.
			Assert.Equal("PRIMARY", h.Table("Customers").GetIndex("PK_Customers_1").Dataspace.Name);

			// Single throws unless FG2012 has exactly one file.
			var files = h.FileGroup("FG2012").Files.Cast<IFile>().Single();
			// Growth is 10 percent, with size 256 and maximum 2560, all as long values.
			Assert.Equal(("Sales_2012", FileGrowthTypes.Percent, 10L, 256L, 2560L), (files.Name, files.FileGrowthType, files.FileGrowth, files.FileSize, files.MaximumFileSize));
			Assert.EndsWith("Sales_2012.ndf", files.Location);
		}

		[Fact]
		public void PartitionBoundariesUnderRangeLeftAndRight()
		{
			// RANGE RIGHT (Orders): the first partition has no left boundary, the last no right one.
			var orders = h.Table("Orders").Partitions.Cast<IPartition>().ToList();
			Assert.Equal((null, new DateTime(2012, 1, 1)), (orders[0].LeftBoundary.Value, orders[0].RightBoundary.Value));
			Assert.Equal((new DateTime(2013, 1, 1), null), (orders[2].LeftBoundary.Value, orders[2].RightBoundary.Value));
			// RANGE LEFT (Events): int boundaries, middle partitions bounded on both sides.
			var events = h.Table("Events").Partitions.Cast<IPartition>().ToList();
			// Events has 2 + 1 + 2 + 2 = 7 rows over four partitions.
			Assert.Equal("2,1,2,2", string.Join(",", events.Select(x => x.Rows)));
			// Under RANGE LEFT with boundaries 100, 200 and 300, partition 1 holds values up to
			// 100, partition 3 holds values above 200 up to 300, and partition 4 holds values
			// above 300.
			Assert.Equal((null, 100), (events[0].LeftBoundary.Value, events[0].RightBoundary.Value));
			Assert.Equal((200, 300), (events[2].LeftBoundary.Value, events[2].RightBoundary.Value));
			Assert.Equal((300, null), (events[3].LeftBoundary.Value, events[3].RightBoundary.Value));
			Assert.Equal("PRIMARY", events[0].FileGroup.Name);
			// Partition 3 counts 2 rows, the third value in the row list above.
			Assert.Equal(2, h.Table("Events").GetNumRecords(3));
			Assert.Equal("EventID", h.Table("Events").PartitionedColumn.Name);
		}
	}
}
