/*
 * Exception whose default Turkish message says the app version is unsupported.
 */
using System;

namespace FendaVio.Shared.Exceptions;

public class UpdateRequiredException : Exception
{
    public UpdateRequiredException(string message = "Uygulama sürümünüz artık desteklenmiyor. Lütfen güncelleyin.") : base(message)
    {
    }
}
