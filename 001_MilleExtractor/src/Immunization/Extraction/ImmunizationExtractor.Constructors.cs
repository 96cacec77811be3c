/*
 * Constructors that fill the extractor's state from text looked up by numeric id through GetText.
 * The instance constructor gives each extractor its own empty immunization list, a data access
 * object, a default route, an empty default site and a table of key-to-pair mappings. The static
 * constructor builds one site code table shared by all instances. Every string is fetched once,
 * when the constructor runs, not each time it is used.
 */
using System;
using System.Collections.Generic;
using static StringResources.StringDecoder;

namespace Immunization.Extraction
{
    internal partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {
        /// <summary>
        /// Each new extractor starts with an empty immunization list and its own data access
        /// object, so no state carries over between instances.
        /// </summary>
        public ImmunizationExtractor()
        {
            immunizations = new List<MilleExtractor.ImmunizationView>();
            millewin = new DAO.Millewin.Millewin();

            // The default route is a decoded text, while the default site below is the empty
            // string.
            defaultRoute = GetText(12142);

            defaultSite = "";

            // The table is built with collection-initializer Add calls, so if two ids decode to
            // the same key, construction throws ArgumentException. Several keys share a pair: the
            // entries keyed by ids 20050 and 20060 both map to (text 16252, text 20060). Most
            // pairs after the 20208 entry end in text 20218.
            fieldMappings = new Dictionary<string, Tuple<string, string>>() {
                { GetText(20050), new Tuple<string, string>(GetText(16252), GetText(20060)) },
                { GetText(20060), new Tuple<string, string>(GetText(16252), GetText(20060)) },
                { GetText(20068), new Tuple<string, string>(GetText(16252), GetText(20078)) },
                { GetText(20088), new Tuple<string, string>(GetText(16252), GetText(20098)) },
                { GetText(20108), new Tuple<string, string>(GetText(16252), GetText(20118)) },
                { GetText(20128), new Tuple<string, string>(GetText(16252), GetText(20138)) },
                { GetText(20148), new Tuple<string, string>(GetText(16252), GetText(20158)) },
                { GetText(20168), new Tuple<string, string>(GetText(16252), GetText(20178)) },
                { GetText(20188), new Tuple<string, string>(GetText(16252), GetText(20198)) },
                { GetText(20208), new Tuple<string, string>(GetText(16252), GetText(20218)) },
                { GetText(20228), new Tuple<string, string>(GetText(20238), GetText(20218)) },
                { GetText(20248), new Tuple<string, string>(GetText(20258), GetText(20218)) },
                { GetText(20268), new Tuple<string, string>(GetText(20278), GetText(20218)) },
                { GetText(20288), new Tuple<string, string>(GetText(20298), GetText(20218)) },
                { GetText(20308), new Tuple<string, string>(GetText(20318), GetText(20218)) },
                { GetText(20328), new Tuple<string, string>(GetText(20338), GetText(20218)) },
                { GetText(20348), new Tuple<string, string>(GetText(20358), GetText(20218)) },
                { GetText(20368), new Tuple<string, string>(GetText(20378), GetText(20218)) },
                { GetText(20388), new Tuple<string, string>(GetText(20398), GetText(20218)) },
                { GetText(20408), new Tuple<string, string>(GetText(20258), GetText(20218)) },
                { GetText(20418), new Tuple<string, string>(GetText(20238), GetText(20218)) },
                { GetText(20428), new Tuple<string, string>(GetText(20438), GetText(20218)) },
                { GetText(20448), new Tuple<string, string>(GetText(20458), GetText(20218)) },
                { GetText(20468), new Tuple<string, string>(GetText(20278), GetText(20218)) },
                { GetText(20478), new Tuple<string, string>(GetText(20488), GetText(20218)) },
                { GetText(20498), new Tuple<string, string>(GetText(20508), GetText(20218)) },
                { GetText(20518), new Tuple<string, string>(GetText(20528), GetText(20218)) },
                { GetText(20538), new Tuple<string, string>(GetText(20548), GetText(20218)) },
                { GetText(20558), new Tuple<string, string>(GetText(20318), GetText(20218)) },
                { GetText(20568), new Tuple<string, string>(GetText(20298), GetText(20218)) },
                { GetText(20578), new Tuple<string, string>(GetText(20588), GetText(20218)) },
                { GetText(20598), new Tuple<string, string>(GetText(20608), GetText(20218)) },
                { GetText(20618), new Tuple<string, string>(GetText(16252), GetText(20628)) },
            };
        }

        /// <summary>
        /// This runs once, before the type is first used. If GetText throws here, the type fails to
        /// initialise and every later use of it fails.
        /// </summary>
        static ImmunizationExtractor()
        {
            // The last entry maps text 12192 to itself, so that key passes through unchanged. A
            // duplicate decoded key would throw during type initialisation.
            SiteCodeMap = new Dictionary<string, string>(){
                { GetText(12704), GetText(12370) },
                { GetText(12716), GetText(12402) },
                { GetText(12726), GetText(12386) },
                { GetText(12736), GetText(12378) },
                { GetText(12748), GetText(12410) },
                { GetText(12758), GetText(12394) },
                { GetText(12192), GetText(12192) }
            };
        }
    }
}
