/*
 * Pairs an exception message with a numeric status, which is zero when none is given.
 */
namespace WELVOLIA.Desktop;

public sealed class ApiException : Exception
{
    public ApiException(string message, int status) : base(message) => Status = status;
    public ApiException(string message) : this(message, 0) { }
    public int Status { get; }
}
