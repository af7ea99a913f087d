/*
 * Marks device-access failures by message: IsKnownAccessError walks the exception and its
 * InnerException chain for a fixed range-error text, ignoring case, and the constructor keeps the
 * original message and exception as inner.
 */
namespace Melvalin.Avalonia.Audio
{
    internal sealed class AudioDeviceAccessException : InvalidOperationException
    {
        private const string ExpectedRangeError = "value does not fall within the expected range";

        public AudioDeviceAccessException(Exception innerException)
            : base(innerException.Message, innerException)
        {
        }

        public static bool IsKnownAccessError(Exception exception)
        {
            for (var current = exception; current is not null; current = current.InnerException!)
            {
                if (current.Message.Contains(ExpectedRangeError, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }
    }
}
