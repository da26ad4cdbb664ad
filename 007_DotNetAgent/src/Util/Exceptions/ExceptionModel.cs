/*
 * Turns an exception and its chain of inner exceptions into nested models that carry the type
 * name, message, level and stack trace, or builds one model directly from given strings.
 * Initialize follows at most 30 links of the chain. It then builds the models from the innermost
 * outward, so each outer model can link the one below it and put that model's stack trace on top
 * of its own. The level defaults to "fatal".
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using DotNetAgent.BasicTypes.Exceptions;
using DotNetAgent.BasicTypes.StackTraces;
using DotNetAgent.Util.StackTraces;

namespace DotNetAgent.Util.Exceptions
{
    public class ExceptionModel : IException
    {
        private const string FATAL = "fatal";
        
        public string ExceptionType { get; private set; }
        public string Message { get; protected set; }
        public IException InnerException { get; private set; }
        public IStackTrace StackTraceModel { get; private set; }

        private string exceptionLevel = FATAL;

        public string ExceptionLevel
        {
            get { return exceptionLevel; }
        }

        private ExceptionModel()
        {
        }

        public ExceptionModel(string message, string exceptionType)
        {
            ExceptionType = exceptionType;
            Message = message;
        }

        public ExceptionModel(Exception ex, bool bCopyStack = true)
        {
            Initialize(ex, bCopyStack);
        }

        public ExceptionModel(string message, string exceptionType, string exceptionLevel) : this(message, exceptionType)
        {
            this.exceptionLevel = exceptionLevel;
        }

        public ExceptionModel(string message, string exceptionType, string exceptionLevel, IStackTrace stackTrace)
            : this(message, exceptionType, exceptionLevel)
        {
            StackTraceModel = stackTrace;
        }

        public ExceptionModel(Exception ex, string exceptionLevel, bool bCopyStack = true) : this(ex, bCopyStack)
        {
            this.exceptionLevel = exceptionLevel;
        }

        /// <summary>
        /// Limits the chain length and is also passed as the first argument to every
        /// StackTraceModel; with a chain of 40 exceptions only the outer 30 are modelled.
        /// </summary>
        private const int MAX_EXCEPTION_COUNT = 30;

        private void Initialize(Exception ex, bool bCopyStack = true)
        {
            
            if (ex != null)
            {
                List<Exception> all = new List<Exception>();

                ExceptionModel prevModel = null;

                for (Exception curException = ex; curException != null && all.Count < MAX_EXCEPTION_COUNT;
                    curException = curException.InnerException)
                    all.Add(curException);

                prevModel = null;
                // Walks backwards so that, for a chain A, B, C, the model for C is built first
                // with no inner model, then B wraps C, and this instance fills itself from A and
                // wraps B.
                for (int i = all.Count - 1; i >= 1; i--)
                {
                    var innerModel = new ExceptionModel();
                    innerModel.PopulateFrom(all[i], prevModel, bCopyStack);
                    prevModel = innerModel;
                }

                PopulateFrom(all[0], prevModel, bCopyStack);
            }
            // In the constructor that also takes a level, this runs first and the level argument
            // then overwrites the result, so an empty level passed there is stored as given.
            exceptionLevel = string.IsNullOrEmpty(exceptionLevel) ? FATAL : exceptionLevel;
        }

        private void PopulateFrom(Exception ex, ExceptionModel innerModel, bool bCopyStack)
        {
            ExceptionType = ex.GetType().FullName;
            Message = ex.Message;
            var stackTraceModel = bCopyStack ? new StackTraceModel(MAX_EXCEPTION_COUNT, ex) : new StackTraceModel(MAX_EXCEPTION_COUNT);

            if (innerModel != null)
            {
                InnerException = innerModel;
                stackTraceModel.AddInnerTraceAtTop(innerModel.StackTraceModel);
                // An outer model shows the message of its direct inner exception instead of its
                // own whenever that message is non-empty; for example, "Outer failed" wrapping
                // "Timeout" reports "Timeout".
                if (!string.IsNullOrEmpty(ex.InnerException?.Message))
                {
                    Message = ex.InnerException.Message;
                }
            }

            StackTraceModel = stackTraceModel;
        }

        public override string ToString()
        {
            return string.Format("{0} -> {1}", (string.IsNullOrEmpty(ExceptionType) ? "Unknown" : ExceptionType),
                Message);
        }

    }
}
