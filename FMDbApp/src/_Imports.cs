/*
 * Declares a class with no state whose only method, Execute, does nothing.
 */
namespace FMDbApp;

public class _Imports
{
	protected void Execute()
	{
	}
}
