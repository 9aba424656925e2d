using System;
using System.Text;

namespace ZENMETRA.Common.Utils.Extensions
{
    /// <summary>
    /// Texts made from exceptions.
    /// </summary>
    public static class ExceptionExtensions
    {
        /// <summary>
        /// The message and stack trace of the exception and of each inner exception, outermost
        /// first.
        /// </summary>
        public static string GetExceptionMessageWithStackTrace(this Exception ex)
        {
            var text = new StringBuilder();

            for (var current = ex; current.Assigned(); current = current.InnerException)
            {
                text.AppendLine(current.GetType().FullName + ": " + current.Message);
                text.AppendLine(current.StackTrace);
            }

            return text.ToString();
        }
    }
}
