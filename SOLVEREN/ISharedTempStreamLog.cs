namespace SOLVEREN
{
    /// <summary>
    /// Callback for reporting an error message as a single string.
    /// </summary>
    public interface ISharedTempStreamLog
    {
        /// <summary>
        /// This function should be called when error message should by logged.
        /// </summary>
        /// <param name="strError">Message to be logged.</param>
        void LogError( string strError );
    }
}
