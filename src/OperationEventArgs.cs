/*
 * Carries an operation to event handlers, together with the exception raised while running it, if
 * any, and a Cancel flag handlers may set.
 */
using System;

namespace Quest.DBAdmin.MsSql.TablePartitioning.PL
{
    public class OperationEventArgs : IOperationEventArgs
    {
        private Operation m_operation;
        private Exception m_exception;
        private bool m_cancel;
        
        public OperationEventArgs(Operation operation)
        {
            m_operation = operation;
        }

        public OperationEventArgs(Operation operation, Exception ex) : this(operation)
        {
            m_exception = ex;
        }

        #region IOperationEventArgs Members

        public IOperation Operation
        {
            get { return m_operation; }
        }

        /// <summary>
        /// Null when built with the single-argument constructor.
        /// </summary>
        public Exception Exc
        {
            get { return m_exception; } 
        }

        /// <summary>
        /// Starts false and keeps whatever value is last set.
        /// </summary>
        public bool Cancel
        {
            get { return m_cancel; }
            set { m_cancel = value; }
        }

        #endregion
    }
}
