namespace FendaVio.Shared.Resources;

/// <summary>
/// Paylaşılan çeviri kaynakları için yer tutucu sınıf.
/// </summary>
public class SharedResource
{
    private static readonly System.Resources.ResourceManager Resources = new(typeof(SharedResource).FullName!, typeof(SharedResource).Assembly);

    public static string ValidationError_Required => Resources.GetString(nameof(ValidationError_Required))!;
}
