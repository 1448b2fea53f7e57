using System.Globalization;
namespace GuitarVideoBuilder2.Localization;
// SKELETON
public sealed class LocalizationService
{
    public static LocalizationService Instance { get; } = new();
    public CultureInfo CurrentCulture { get; private set; } = CultureInfo.GetCultureInfo("ja-JP");
    public static string L(string key) => throw new NotImplementedException();
    public void SetCulture(CultureInfo culture) => throw new NotImplementedException();
}
