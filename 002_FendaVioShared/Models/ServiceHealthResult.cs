/*
 * Declares a model class with no members, so it carries no data.
 */
namespace FendaVio.Shared.Models;

public class ServiceHealthResult
{
}
