/*
 * Log error codes start at 1, so _ERROR_OPENLOG equals 3.
 */
namespace Evneno.Email
{
	internal enum LogErrors
	{
		_ERROR_PATHNOTFOUNDFORQ = 1,
		_ERROR_OUTOFRANGE,
		_ERROR_OPENLOG
	}
}
