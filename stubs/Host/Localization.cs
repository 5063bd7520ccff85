// Stand-in of the host's translations: the host's string tables aren't here, so a key translates to itself.
namespace Finkit.ManicTime.Common.Localization
{
    public class Translation
    {
        public static Translation Current { get; } = new();

        public string this[string key] => key;
    }
}
