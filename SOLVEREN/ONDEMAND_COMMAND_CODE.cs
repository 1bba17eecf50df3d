/*
 * Commands numbered implicitly from zero: START is 0, STOP is 3.
 */
namespace SOLVEREN
{
	enum ONDEMAND_COMMAND_CODE
	{
		START,
		PAUSE,
		RESUME,
		STOP
	}
}
