/*
 * Exception that carries a numeric status code alongside its message.
 */
namespace RalraVik.Windows;

sealed class ApiException(int status, string message) : Exception(message)
{
    internal int StatusCode { get; } = status;
}
