namespace DalveNex;

/// <summary>
/// Thrown for a user-correctable problem (bad config, missing input, rejected snapshot); reported
/// as a plain message without a stack trace.
/// </summary>
public sealed class CliValidationException : Exception
{
    public CliValidationException(string message) : base(message)
    {
    }

    public CliValidationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
