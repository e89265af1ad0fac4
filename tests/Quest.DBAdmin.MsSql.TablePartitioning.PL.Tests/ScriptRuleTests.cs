/*
 * Checks script rules of the partitioning classes that need no live server: a new filegroup's
 * ALTER DATABASE script, conversion of dates to and from custom masks, and the exec line of the
 * sliding window's job script. Server and Database are built on connections that are never opened,
 * so only their text-making code runs.
 */
using System.Data.SqlClient;
using Quest.DBAdmin.MsSql.TablePartitioning;
using Xunit;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL.Tests
{
	/// <summary>Rules that need no server: filegroup scripts, date masks, the sliding window's job script.</summary>
	public class ScriptRuleTests
	{
		readonly Server server = new Server(new SqlConnection(), null);

		[Fact]
		public void NewFileGroupScriptsItsFilesAndRefusesToBeEmpty()
		{
			var db = new Database(new Connection(new SqlConnection())) { Name = "Sales" };
			var fg = new FileGroup(null, "FG O'Neil");
			// A filegroup with no files cannot be scripted.
			Assert.Equal("The filegroup is empty.", Assert.Throws<ApplicationException>(() => fg.Script(db)).Message);

			// For f1, growth 1024 KB and size 2048 KB are scripted, a max of 0 gives no MAXSIZE
			// clause, and the quote in the path is doubled inside N'...'.
			fg.Files.Add("f1", @"C:\data\f'1.ndf", FileGrowthTypes.Kilobyte, 1024, 2048, 0);
			// For f2, a size of 0 gives no SIZE clause, with max 4096 KB and growth 10%.
			fg.Files.Add("f2", @"C:\data\f2.ndf", FileGrowthTypes.Percent, 10, 0, 4096);
			// The filegroup name keeps its single quote because it sits in brackets.
			Assert.Equal("ALTER DATABASE [Sales] ADD FILEGROUP [FG O'Neil]\r\nGO\r\n\r\n" +
				"ALTER DATABASE [Sales] ADD FILE\r\n (NAME = N'f1',\r\n FILENAME = N'C:\\data\\f''1.ndf',\r\n SIZE = 2048KB,\r\n FILEGROWTH=1024KB)\r\n TO FILEGROUP [FG O'Neil]\r\nGO\r\n\r\n" +
				"ALTER DATABASE [Sales] ADD FILE\r\n (NAME = N'f2',\r\n FILENAME = N'C:\\data\\f2.ndf',\r\n MAXSIZE = 4096KB,\r\n FILEGROWTH=10%)\r\n TO FILEGROUP [FG O'Neil]\r\nGO\r\n\r\n",
				fg.Script(db).Replace("\r\n", "\n").Replace("\n", "\r\n"));
		}

		[Fact]
		public void DateMasksRoundTrip()
		{
			var when = new DateTime(2014, 3, 9, 7, 5, 4, 321);
			Assert.Equal("20140309", server.Date2CustomString(when, "yyyymmdd"));
			// nnn is milliseconds and yy is the two-digit year.
			Assert.Equal("14-03-09 07:05:04.321", server.Date2CustomString(when, "yy-mm-dd hh:mi:ss.nnn"));
			// For the mask dd/yyyy, an empty string is expected.
			Assert.Equal(string.Empty, server.Date2CustomString(when, "dd/yyyy"));
			Assert.Equal(when, server.CustomString2Date("2014.03.09 07:05:04.321", "yyyy.mm.dd hh:mi:ss.nnn"));
			// A date-only mask parses to midnight.
			Assert.Equal(when.Date, server.CustomString2Date("20140309", "yyyymmdd"));
			Assert.Equal(when, server.CustomString2Date("14-03-09 07:05:04.321", "yy-mm-dd hh:mi:ss.nnn"));
			// For the mask yyyy-dd, DateTime.MinValue is expected.
			Assert.Equal(DateTime.MinValue, server.CustomString2Date("2014-09", "yyyy-dd"));
		}

		[Fact]
		public void SlidingWindowJobScriptEscapesItsValues()
		{
			var sg = new SlidingWindowScriptGenerator2
			{
				ArchTableName = "Orders'Archive", ProdTableName = "Orders", ProductionDatabase = "Sales", ArchiveDatabase = "Sales",
				PartitionKeyName = "OrderDate", Unit = SlidingWindowUnits.Week, WindowSize = 2, MergeArchiveTable = true, DateMask = null,
			};
			string script = sg.GenerateJobScript();
			// Quotes in values are doubled, the true flag becomes 1, a null mask becomes '', and
			// both schemas come out as dbo although neither was set.
			Assert.Contains("exec msdb.dbo.usp_questtoadpartitioningsliding @ArchTableName='Orders''Archive', @ArchTableSchema='dbo', " +
				"@ProdTableName='Orders', @ProdTableSchema='dbo', @ProdDatabase='Sales', @ArchDatabase='Sales', @PartitionKeyName='OrderDate', " +
				"@Unit='week', @WindowSize=2, @MergeArchiveTable=1, @DateMask=''", script);
		}
	}
}
