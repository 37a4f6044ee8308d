/*
 * Empty public class in the shared namespace, with no members.
 */
namespace FendaVio.Shared;

public class Class1
{
}
