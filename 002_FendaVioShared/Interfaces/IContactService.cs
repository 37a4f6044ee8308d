/*
 * Declares reading all contact messages and marking one message as read by its Guid id.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using FendaVio.Shared.Dtos;

namespace FendaVio.Shared.Interfaces
{
    public interface IContactService
    {
        Task<List<ContactMessageDto>> GetMessagesAsync();
        Task MarkAsReadAsync(Guid id);
    }
}
