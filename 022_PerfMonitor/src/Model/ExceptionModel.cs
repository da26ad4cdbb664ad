namespace PerfMonitor.Model
{
    /// <summary>
    /// ExceptionData model for set.
    /// </summary>
    internal class ExceptionModel
    {
        /// <summary>
        ///  Exception message about error.
        /// </summary>
        public string ExceptionMessage { get; set; }
        /// <summary>
        /// Exception Code
        /// </summary>
        public int ExceptionCode { get; set; }
        
        /// <summary>
        /// Initialize ExceptionData.
        /// </summary>
        /// <param name="exCode">error code of exception</param>
        /// <param name="exMsg">message from exception.</param>
        public ExceptionModel(int exCode, string exMsg)
        {
            this.ExceptionCode = exCode;
            this.ExceptionMessage = exMsg;
        }

        public override int GetHashCode()
        {
            // Hashes on the message alone, which agrees with Equals since equal objects share a
            // message; a null message throws here.
            return ExceptionMessage.GetHashCode();
        }

        /// <summary>
        /// Two models are equal only when both code and message match.
        /// </summary>
        public override bool Equals(object obj)
        {
            ExceptionModel model = obj as ExceptionModel;
            if (model == null) return false;

            return (ExceptionCode == model.ExceptionCode
                && ExceptionMessage == model.ExceptionMessage);
        }
    }
}
