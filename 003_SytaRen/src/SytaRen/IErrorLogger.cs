/*
 * Declares how exceptions and named errors are reported.
 */
using System;
using UnityEngine;

namespace SytaRen
{
    /// <summary>
    /// Reports errors and exceptions.
    /// </summary>
    public interface IErrorLogger
    {
        void LogException(Exception e);

        /// <summary>
        /// Called with only a name and description, logType is Exception and both flags are false.
        /// </summary>
        void LogError(string name, string description, LogType logType = LogType.Exception, bool bypassSpamFilter = false, bool nonCritical = false);
    }
}
