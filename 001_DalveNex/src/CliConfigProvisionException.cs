/*
 * Carries the message shown when generation stops after creating a config template.
 */
namespace DalveNex;

public sealed class CliConfigProvisionException : Exception
{
    public CliConfigProvisionException(string message) : base(message)
    {
    }
}
