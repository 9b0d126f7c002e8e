using System.ComponentModel.DataAnnotations;
using System.Text.Json.Serialization;

namespace DaltaDor.LogWriter
{
    public enum LogLevel
    {
        /// <summary>
        /// Nothing is to be logged at this level; the levels run from CONSOLE up to EXCEPTION in
        /// declared order.
        /// </summary>
        UNKNOWN, // 아무것도 기록이 되면 안됨
        CONSOLE,
        INFO,
        BENCHMARK,
        DEBUG,
        WARN,
        ERROR,
        FATAL,
        EXCEPTION
    }

    public delegate void ProgressStreamReportDelegate(object sender, ProgressStreamReportEventArgs args);
}
