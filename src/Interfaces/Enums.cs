using System;

namespace Quest.DBAdmin.MsSql.TablePartitioning
{
	/// <summary>
	/// Kinds of the steps an operation list is made of.
	/// </summary>
	public enum OperationTypes
	{
		OpenLog,
		CloseLog,
		UseDatabase,
		Transaction,
		CloseTransaction,
		AddFilegroup,
		AddFileGroupFile,
		CreatePartitionFunction,
		CreatePartitionScheme,
		PartitionFunction,
		PartitionScheme,
		CreateIndex,
		DropIndex,
		Index,
		ClusteredIndex,
		Partition,
		UnPartition,
		UnPartitionViaUnalign,
		UnAlign,
		AlignViaDrop,
		AlignViaTemp,
		TempTableCreate,
		TempTableCtas,
		IndexCtas,
		IndexCreate,
		Disable,
		SplitPartition,
		MergePartition,
		AlterScheme,
		Table,
		Switch,
		ScriptJob,
		CommentedScript
	}

	public enum OperationStatuses
	{
		Active,
		Working,
		Success
	}

	/// <summary>
	/// RANGE LEFT or RANGE RIGHT of a partition function.
	/// </summary>
	public enum PartitionFunctionTypes
	{
		Left,
		Right
	}

	public enum PartitioningTypes
	{
		Horizontal,
		Using_Value_Ranges
	}

	/// <summary>
	/// Values of sys.indexes.type; a new index is a b-tree (nonclustered unless set).
	/// </summary>
	public enum IndexTypes : byte
	{
		BTree = 2
	}

	public enum FileGrowthTypes
	{
		Kilobyte,
		Percent
	}

	/// <summary>
	/// SQL Server Agent's @freq_type of a schedule.
	/// </summary>
	public enum FreqTypes
	{
		Once = 1,
		Recursive = 4,
		RecursivePerWeek = 8,
		RecursivePerMonth = 16
	}

	/// <summary>
	/// SQL Server Agent's @delete_level of a job.
	/// </summary>
	public enum AutoDropJobConditions
	{
		Never = 0,
		OnSuccess = 1,
		OnFailure = 2,
		OnCompletion = 3
	}

	public enum Actions
	{
		None
	}

	public enum SlidingWindowUnits
	{
		Day,
		Week,
		Month,
		Year,
		Hour,
		Minute,
		Second
	}

	public enum ValidateSwitchResults
	{
		AllIsOk,
		TablesAtSamePosition,
		DestinationHasRows
	}

	public delegate void OperationEventHandler(object sender, IOperationEventArgs e);

	/// <summary>
	/// Thrown when the server connection is closed.
	/// </summary>
	public class NoConnectionException : ApplicationException
	{
		public NoConnectionException() : base("There is no connection to the server.")
		{
		}
	}
}
