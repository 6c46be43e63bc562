// Stand-in for BraroTec.ProcessingService.Common.Logging, a logging library of the maker's that can't be had:
// its IO logger, handed on to a Common.Logging logger.
namespace BraroTec.ProcessingService.Common.Logging
{
    /// <summary>
    /// Named loggers.
    /// </summary>
    public static class LogFactory
    {
        /// <summary>
        /// Logger for reading and writing files.
        /// </summary>
        public static global::Common.Logging.ILog IO { get; } = global::Common.Logging.LogManager.GetLogger("IO");
    }
}
