/*
 * Holds a list of items, starting empty, together with a total count.
 */
using System.Collections.Generic;

namespace FendaVio.Shared.Dtos;

public class PagedResult<T>
{
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
}
