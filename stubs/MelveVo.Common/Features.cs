// Stand-in for the maker's MelveVo.Common library, which hides these strings: each member returns
// a neutral value of its own (the member's name), not the hidden text.
namespace MelveVo.Common;

/// <summary>
/// Names of the maker's products and folders, as PluginLog reads them
/// </summary>
public static class Features
{
    public static string BlueFx => nameof(BlueFx);

    public static string MelveVoFolder => nameof(MelveVoFolder);

    public static Feature Stripe { get; } = new(nameof(Stripe));

    public static Feature StripeTax { get; } = new(nameof(StripeTax));

    /// <summary>
    /// One product's names
    /// </summary>
    public class Feature(string id)
    {
        public string Id => id;

        public string DashIdStar => $"-{id}*";
    }
}
