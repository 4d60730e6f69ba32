/*
 * Declares the handler signature that receives one rendered log message string.
 */
namespace LogAppender
{
    public delegate void LogMessage(string Message);
}
