/*
 * Wraps an exception as event data and exposes its type and message through getters that tolerate
 * a null exception. Equality and hashing follow the wrapped exception instance, and implicit
 * conversions let an Exception and this wrapper stand in for each other.
 */
using System;

namespace WebServerManager.EventArgs
{
    public class ExceptionEventArgs:System.EventArgs
    {
        #region "Public Properties"
        public Exception Error { get; private set; }

        public Type ErrorType
        {
            get
            {
                // A null Error gives a null type instead of throwing.
                if (this.Error == null)
                {
                    return null;
                }
                else
                {
                    return this.Error.GetType();
                }
            }
        }

        public string ErrorMessage
        {
            get
            {
                if (this.Error == null)
                {
                    return string.Empty;
                }
                else
                {
                    return this.Error.Message;
                }
            }
        }
        #endregion

        #region "Constructor"
        public ExceptionEventArgs(Exception ex)
        {
            this.Error = ex;
        }
        #endregion

        #region "Override Methods"
        public override int GetHashCode()
        {
            // The hash follows the wrapped exception, so wrappers around the same instance hash
            // alike, which matches Equals.
            return this.Error == null ? base.GetHashCode() : this.Error.GetHashCode();
        }

        public override bool Equals(object obj)
        {
            ExceptionEventArgs exArg = obj as ExceptionEventArgs;
            if (exArg != null)
            {
                // Exception does not overload ==, so this is reference equality: two wrappers are
                // equal only when they hold the same exception object, or when both hold null.
                return this.Error == exArg.Error;
            }
            else
            {
                return base.Equals(obj);
            }
        }

        public override string ToString()
        {
            if (this.Error != null)
            {
                // The result is the type name, a semicolon and the message, then the stack trace
                // on a new line. For example, an InvalidOperationException with message "bad"
                // gives "InvalidOperationException;bad" followed by its trace.
                return string.Format("{1};{2}{0}{3}", Environment.NewLine, ErrorType.Name, ErrorMessage, Error.StackTrace);
            }
            else
            {
                return base.ToString();
            }
        }
        #endregion   

        #region "Implicit Operator Overload"
        public static implicit operator Exception(ExceptionEventArgs e)
        {
            if (e == null)
                return null;
            else return e.Error;
        }

        public static implicit operator ExceptionEventArgs(Exception e)
        {
            return new ExceptionEventArgs(e);
        }
        #endregion
    }
}
