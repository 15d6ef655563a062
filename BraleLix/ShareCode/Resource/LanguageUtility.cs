using System.Globalization;
using System.Linq;
using System.Windows;

namespace ShareCode.Resource
{
    /// <summary>
    /// Texts by language; the key is a culture name, the user's own where it is supported.
    /// </summary>
    public class LanguageUtility : ResourceUtility
    {
        public static readonly string[] SupportedLanguages = { "en-US" };

        public LanguageUtility(ResourceDictionary resources) : base(resources, "Languages")
        {
        }

        public void ChangeLanguage()
        {
            var name = CultureInfo.CurrentUICulture.Name;
            ChangeResource(SupportedLanguages.Contains(name) ? name : SupportedLanguages[0]);
        }
    }
}
