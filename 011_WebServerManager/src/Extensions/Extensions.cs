using System;

namespace WebServerManager.Extensions
{
    #region "Extensions Class"

    public static class Extensions
    {

        #region "Common Converter extension method for all generic data type conversion"

        /// <summary>
        /// generic method to convert input data type x to output data type y
        /// </summary>
        /// <typeparam name="TInput">input data type</typeparam>
        /// <typeparam name="TOutput">output data type</typeparam>
        /// <param name="input">value of type x</param>
        /// <returns>value of type x to the given datatype</returns>
        public static TOutput Converter<TInput, TOutput>(TInput input)
            where TOutput : class
        {
            // Returns the input cast when it is already of the output type, otherwise null, since
            // TOutput is a class; it does no real conversion.
            if (input is TOutput)
                return input as TOutput;
            else
                return default(TOutput);
        }

        #endregion

    }

    #endregion
}
