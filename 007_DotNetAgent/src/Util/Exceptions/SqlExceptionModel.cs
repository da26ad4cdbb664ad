/*
 * Adds SQL Server details (procedure, line number, server and source) to the exception model and
 * appends them to its message in brackets.
 */
using System.Data.SqlClient;
using System.Text;
using DotNetAgent.BasicTypes.Exceptions;

namespace DotNetAgent.Util.Exceptions
{
	public class SqlExceptionModel : ExceptionModel, ISqlException
	{
		public string Procedure { get; private set; }
		public int LineNumber { get; private set; }
		public string Server { get; private set; }
		public string Source { get; private set; }
		public SqlExceptionModel(string message, string exceptionType) : base(message, exceptionType)
		{ }

		public SqlExceptionModel(SqlException ex, bool bCopyStack = true) : base(ex, bCopyStack)
		{
			Initialize(ex);
		}

		public SqlExceptionModel(string message, string exceptionType, string exceptionLevel) : base(message,exceptionType,exceptionLevel)
		{}
		
		public SqlExceptionModel(SqlException ex, string exceptionLevel , bool bCopyStack = true) : base(ex,exceptionLevel,bCopyStack)
		{
			Initialize(ex);
		}

        /// <summary>
        /// Runs after the base constructor has built the message, including any message taken from
        /// an inner exception, so the details are appended to that final text.
        /// </summary>
        public void Initialize(SqlException ex)
		{
			Procedure = ex.Procedure;
			LineNumber = ex.LineNumber;
			Server = ex.Server;
			Source = ex.Source;

			//Add to message
			SetMessage();
		}

		private void SetMessage()
		{
			if (!string.IsNullOrEmpty(Message))
			{
				var sb = new StringBuilder();
				sb.Append(Message);
				sb.Append(" [");
				if (!string.IsNullOrEmpty(Procedure))
				{
					sb.Append("Procedure : " + Procedure + ", ");
					sb.Append("LineNumber : " + LineNumber + ", ");
				}

				if (!string.IsNullOrEmpty(Server))
					sb.Append("Server : " + Server + ", ");
				sb.Append("Source : " + Source);
				sb.Append("]");

				Message = sb.ToString();
			}
		}
	}
}
