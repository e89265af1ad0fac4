/*
 * Accumulates operations in insertion order. Each Add returns the stored item so callers can keep
 * a reference to it.
 */
namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
	public class OperationCollection : System.Collections.CollectionBase, IOperationCollection
    {
        public OperationCollection()
        {
        }

        public IOperation Add(IOperation operation)
        {
            List.Add(operation);
            return operation;
        }

        /// <summary>
        /// Without estimations, the Operation is built with null in their place. Items go through
        /// CollectionBase's List, so its insert hooks run.
        /// </summary>
        public IOperation Add(string objectName, OperationTypes type, string script)
        {
            Operation operation = new Operation(objectName, type, script, null);
            this.List.Add(operation);
            return operation;
        }

        public IOperation Add(string objectName, OperationTypes type, string script, IEstimationUnitCollection estimations)
        {
            Operation operation = new Operation(objectName, type, script, estimations);
            this.List.Add(operation);
            return operation;
        }
	}
}
