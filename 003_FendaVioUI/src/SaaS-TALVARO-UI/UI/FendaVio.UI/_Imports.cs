using global::Microsoft.AspNetCore.Components;
using global::Microsoft.Extensions.Localization;
using global::FendaVio.Shared.Resources;

namespace FendaVio.UI {

    [global::Microsoft.AspNetCore.Authorization.Authorize]
    public class _Imports
    {
        protected void Execute()
        {
        }

        [global::Microsoft.AspNetCore.Components.InjectAttribute] private IStringLocalizer<SharedResource> Loc { get; set; } = default!;
    }
}
