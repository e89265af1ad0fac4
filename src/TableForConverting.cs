/*
 * Produces a script that creates a partitioned table from a prepared column list. It emits the
 * partition function, then the scheme, then a CREATE TABLE placed on the scheme over the
 * partitioned column.
 */
using System;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public class TableForConverting : Table
    {
        /// <summary>
        /// Must be set before GetConvertScript runs, because the CREATE TABLE column list is read
        /// from it.
        /// </summary>
        private IColumnCollection m_viewColumnsForCreating;
        public TableForConverting(Connection connection, int object_id, string name, string owner)
            : base(connection, object_id, name, owner)
        {
        }

        private string GenerateCreateTableScript()
        {
            System.Text.StringBuilder script = new System.Text.StringBuilder();
            script.Append("CREATE TABLE ");
            script.Append(Common.EscapeName(this.Schema));
            script.Append('.');
            script.Append(Common.EscapeName(this.Name));
            script.Append('(');
            
            // Each column is written as its escaped name, a space and its TypeDisplayName,
            // comma-separated in list order. For example, columns Id and Qty of type int give the
            // escaped Id int, then Qty int.
            for (int i = 0; i < this.ViewColumnsForCreating.Count; i++)
            {
                if( i>0 )
                    script.Append(", ");

                IColumn col = (IColumn)this.ViewColumnsForCreating[i];
                script.Append(Common.EscapeName(col.Name));
                script.Append(' ');
                script.Append(col.TypeDisplayName);
            }
            script.Append(')');
            script.Append(Environment.NewLine);
            script.Append("ON "); 
            script.Append(Common.EscapeName(this.PartitionScheme.Name));
            script.Append('(');
            script.Append(Common.EscapeName(this.PartitionedColumn.Name));
            script.Append(')');

            return script.ToString();
        }
        
        internal IColumnCollection ViewColumnsForCreating
        {
            get
            {
                return m_viewColumnsForCreating;
            }
            set
            {
                m_viewColumnsForCreating = value;
            }
        }

        internal string GetConvertScript(IOperationCollection operations)
        {
            System.Text.StringBuilder script = new System.Text.StringBuilder();

            // The order follows SQL Server dependencies: the scheme refers to the function, and
            // the table is created on the scheme.
            script.Append(this.PartitionScheme.Function.Script);
            script.Append(this.PartitionScheme.Script);
            script.Append(GenerateCreateTableScript());
            script.Append(Common.STR_GO);

            return script.ToString();
        }
    }
}
