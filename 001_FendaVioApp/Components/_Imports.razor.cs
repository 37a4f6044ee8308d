/*
 * Empty placeholder class that declares no members or behavior.
 */
namespace FendaVio.App.Components;

public class _Imports
{
}
