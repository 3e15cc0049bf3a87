namespace EvdeNia.Setup;

/// <summary>Bộ cài này cũ hơn hợp đồng mà kho phát hành yêu cầu.</summary>
internal sealed class OutdatedSetupException(string url) : Exception("Bộ cài này đã cũ.")
{
    /// <summary>Bộ cài mới nhất trong kho.</summary>
    public string Url { get; } = url;
}
