/*
 * Queue result codes, implicitly numbered from QM_SUCCESS at 0 to QM_SUCCESSPOP3 at 6.
 */
namespace Evneno.EmailAgent
{
	internal enum QueueError
	{
		QM_SUCCESS,
		QM_ERROR,
		QM_FAILURE,
		QM_RECEIVED,
		QM_SYSTEM,
		QM_DEBUG,
		QM_SUCCESSPOP3
	}
}
