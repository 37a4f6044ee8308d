namespace FendaVio.Shared.Resources;

/// <summary>
/// Paylaşılan çeviri kaynakları için yer tutucu sınıf.
/// </summary>
public class SharedResource
{
}
