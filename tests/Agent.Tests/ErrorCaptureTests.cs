/*
 * Checks that an exception thrown by a delegate compiled from an expression tree, once caught and
 * handed to CaptureError, is stored in the transaction metadata under its full type name.
 */
using System;
using System.Linq.Expressions;
using DotNetAgent.Transactions;
using Xunit;

namespace Agent.Tests
{
    /// <summary>
    /// A request's error as the transaction captures it.
    /// </summary>
    public class ErrorCaptureTests
    {
        [Fact]
        public void ErrorThrownInCompiledCodeIsStillRecorded()
        {
            // Expression.Throw typed as int lets the body fit Func<int>, so every call throws.
            Func<int> compiled = Expression.Lambda<Func<int>>(
                Expression.Throw(Expression.New(typeof(InvalidOperationException)), typeof(int))).Compile();
            Transaction transaction = new Transaction(false, new DotNetAgent.Util.Timer());
            try
            {
                compiled();
            }
            catch (InvalidOperationException e)
            {
                transaction.CaptureError(e);
            }

            Assert.Equal("System.InvalidOperationException", transaction.TransactionMetaData.Exception.ExceptionType);
        }
    }
}
