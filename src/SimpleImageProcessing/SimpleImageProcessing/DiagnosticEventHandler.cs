namespace Common.SimpleImageProcessing
{
    /// <summary>
    /// Receives the diagnostic messages of the library.
    /// </summary>
    /// <param name="level">INF, WRN or ERR.</param>
    /// <param name="originator">Who sends the message.</param>
    /// <param name="messageFormat">Format of the message.</param>
    /// <param name="args">Arguments of the format.</param>
    public delegate void DiagnosticEventHandler(string level, string originator, string messageFormat, params object[] args);
}
