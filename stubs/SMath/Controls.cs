// Stand-in for the host program's API (namespace SMath.Controls): only what src/ calls.
namespace SMath.Controls
{
    public class Language
    {
        /// <summary>ENG, RUS, UKR, BEL, ...</summary>
        public string Abbr { get; set; }
    }

    public class SessionProfile
    {
        public Language CurrentLanguage { get; set; }
    }
}
