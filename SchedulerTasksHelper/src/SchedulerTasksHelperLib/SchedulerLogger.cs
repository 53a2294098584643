using ZenleRen.YAP.Security;
using NLog;
using System;

namespace SchedulerTasksHelperLib
{
    /// <summary>
    /// Adapts the NLog "schedulerLog" logger to ISecurityLogger, so CertsVerifier logs to the same
    /// target as the scheduler.
    /// </summary>
    public class SchedulerLogger : ISecurityLogger
    {
        #region Private Members

        private readonly Logger _log;

        #endregion

        #region Constructors

        public SchedulerLogger()
        {
            _log = LogManager.GetLogger("schedulerLog");
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Log a debug message.
        /// </summary>
        /// <param name="message">Message to log.</param>
        public void Debug(string message)
        {
            _log.Debug(message);
        }

        /// <summary>
        /// Logs a debug string.
        /// </summary>
        /// <param name="baseString">String to log</param>
        /// <param name="args">Any parameters to insert into the string</param>
        public void Debug(string baseString, params object[] args)
        {
            // The message is formatted before it reaches NLog, so a brace in baseString that does
            // not match args throws FormatException here.
            _log.Debug(string.Format(baseString, args));
        }

        /// <summary>
        /// Logs an information message.
        /// </summary>
        /// <param name="message">Message to log</param>
        public void Info(string message)
        {
            _log.Info(message);
        }

        /// <summary>
        /// Logs a warning message.
        /// </summary>
        /// <param name="message">Message to log</param>
        public void Warning(string message)
        {
            _log.Warn(message);
        }

        /// <summary>
        /// Logs an error message.
        /// </summary>
        /// <param name="message">Message to log</param>
        public void Error(string message)
        {
            _log.Error(message);
        }

        /// <summary>
        /// Logs an error string.
        /// </summary>
        /// <param name="baseString">String to log</param>
        /// <param name="args">Any parameters to insert into the string</param>
        public void Error(string baseString, params object[] args)
        {
            // Same formatting rule as Debug: a brace that does not match args throws here.
            _log.Error(string.Format(baseString, args));
        }

        /// <summary>
        /// Logs a trace message.
        /// </summary>
        /// <param name="message">Message to log</param>
        public void Trace(string message)
        {
            _log.Trace(message);
        }

        #endregion
    }
}
