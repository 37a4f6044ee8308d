/*
 * Start request naming a definition Id; Inputs has no initializer and stays null unless set.
 */
using System;
using System.Collections.Generic;

namespace FendaVio.Shared.Dtos
{
    public class StartWorkflowRequest
    {
        public Guid DefinitionId { get; set; }
        public Dictionary<string, object?> Inputs { get; set; }
    }
}
