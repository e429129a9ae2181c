// Stand-in for the EM2S platform's Aspose licensing: Aspose is not used here (documents are written with
// DocumentFormat.OpenXml), so there is no licence to set and these calls do nothing.
namespace Lordetro.Em2s.Application.AsposeLicense;

public static class AsposeLicense
{
    public static void SetAsposeLicense()
    {
    }
}

public static class AsposeWordsLicense
{
    public static void SetAsposeLicense()
    {
    }
}
