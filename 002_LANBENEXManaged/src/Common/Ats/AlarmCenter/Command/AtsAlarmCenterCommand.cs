/*
 * Turns an exception from a panel command into an AtsResult and logs it. GetExceptionResult picks
 * a code and message by exception type. Each HandleException overload calls it, writes one error
 * line through Main.DoError naming the caller and method, and returns that result for the
 * command's Execute to pass back.
 */
using System;
using System.Net.Sockets;
using Ace.Ats;
using LANBENEX.Managed.Ats;

namespace LANBENEX.Managed.Common.Ats.AlarmCenter.Command
{
    /// <summary>Provides methods for handling AlarmCenterCommand exceptions.</summary>
    internal class AtsAlarmCenterCommand : AlarmCenterCommand
    {
        #region Methods

        /// <summary>
        /// Types are tried in order and the first match wins. An AtsFaultException keeps its own
        /// code and message, and a SocketException gives its socket error code and message. A
        /// NullReferenceException gets the generic Exception code with its Source as the message,
        /// and any other exception gets the generic code with its Message.
        /// </summary>
        private static AtsResult GetExceptionResult(Exception exception)
        {
            AtsResult result = new AtsResult();

            var fe = exception as AtsFaultException;
            if (fe != null)
            {
                result.resultCode = fe.Code;
                result.errorMessage = fe.Message;
            }
            else
            {
                var se = exception as SocketException;
                if (se != null)
                {
                    result.resultCode = se.ErrorCode;
                    result.errorMessage = se.Message;
                }
                else
                {
                    var ne = exception as NullReferenceException;
                    if (ne != null)
                    {
                        result.resultCode = AtsResult.Exception;
                        result.errorMessage = ne.Source;
                    }
                    else if (exception != null)
                    {
                        Exception otherException = exception;

                        result.resultCode = AtsResult.Exception;
                        result.errorMessage = otherException.Message;
                    }
                    else
                    {
                        result.resultCode = AtsResult.Exception;
                        result.errorMessage = exception.Message;
                    }
                }
            }

            return result;
        }

        internal static AtsResult HandleException(string callerClassName, string procName, Exception exception)
        {
            AtsResult result = GetExceptionResult(exception);

            Main.DoError(callerClassName + "." + procName, string.Format("[EXCEPTION] Type=\"{0}\", resultCode={1}, errorMessage=\"{2}\"", exception.GetType().Name, result.resultCode, result.errorMessage));

            return result;
        }

        /// <summary>
        /// Uses the caller's runtime type name, so a subclass instance logs under the subclass
        /// name.
        /// </summary>
        internal static AtsResult HandleException(object caller, string procName, Exception exception)
        {
            return HandleException(caller.GetType().Name, procName, exception);
        }

        /// <summary>
        /// Builds the same result as the other overloads; the log line also carries the object id.
        /// </summary>
        internal static AtsResult HandleException(object caller, string procName, Exception exception, int objectId)
        {
            AtsResult result = GetExceptionResult(exception);

            Main.DoError(caller.GetType().Name + "." + procName, string.Format("[EXCEPTION] Type=\"{0}\", objectId={1}, resultCode={2}, errorMessage=\"{3}\"", exception.GetType().Name, objectId, result.resultCode, result.errorMessage));

            return result;
        }

        /// <summary>
        /// Adds the object type and command to the log line, so one line identifies what was being
        /// done. The returned result is still built only from the exception.
        /// </summary>
        internal static AtsResult HandleException(object caller, string procName, Exception exception, ExternalAlarmObjectType externalAlarmObjectType, ExternalAlarmCommand command, int objectId)
        {
            AtsResult result = GetExceptionResult(exception);

            Main.DoError(caller.GetType().Name + "." + procName, string.Format("[EXCEPTION] Type=\"{0}\", externalAlarmObjectType={1}, command={2}, objectId={3}, resultCode={4}, errorMessage=\"{5}\"", exception.GetType().Name, externalAlarmObjectType, command, objectId, result.resultCode, result.errorMessage));

            return result;
        }
        #endregion
    }
}
