/*
 * Plain holder of text, app name, company name and logo image.
 */
namespace Int.BELTALIA.SiteManagement.Client
{
    public class SimpleBrowserArguments
    {
        public string Text;
        public string AppName;
        public string CompanyName;
        public string LogoImage;
    }
}
