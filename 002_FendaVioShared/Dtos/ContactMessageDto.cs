/*
 * Declares a data class with no members, so it serializes as an empty JSON object.
 */
namespace FendaVio.Shared.Dtos;

public class ContactMessageDto
{
}
