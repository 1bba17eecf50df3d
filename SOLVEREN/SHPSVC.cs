/*
 * Service command codes; the only member starts at 1, leaving 0 unnamed.
 */
namespace SOLVEREN
{
	enum SHPSVC
	{
		EXECUTE_SHPIO = 1,
	}
}
