/*
 * Sets up the state an extractor needs. The static constructor fills three string-to-string lookup
 * tables once for the whole type. The instance constructor gives each extractor its own result
 * list, data-access object, default values and table of field mappings. Every key and value in
 * these tables comes from StringResources.StringDecoder.GetText, called with an integer built from
 * arithmetic on constants, so the text exists only at run time. The runtime finishes the static
 * tables before the first instance constructor runs, so instance code can read them as soon as an
 * extractor exists.
 */
using System;
using System.Collections.Generic;

namespace App.Immunization
{
    partial class ImmunizationExtractor : MilleExtractor.IExtractor
    {
        /// <summary>
        /// Takes no arguments and assigns every instance field afresh, so two extractors never
        /// share a result list, data-access object or mapping table. Only the static maps from the
        /// type constructor are common to all instances.
        /// </summary>
        public ImmunizationExtractor()
        {
            // Starts empty, so a new extractor holds no ImmunizationView rows until something adds
            // them.
            immunizationViews = new List<MilleExtractor.ImmunizationView>();
            // The extractor builds its own DAO.Millewin.Millewin instead of receiving one. Any
            // setup that object needs happens in its own constructor, and a failure there stops
            // this extractor from being created.
            millewin = new DAO.Millewin.Millewin();
            // Unlike the injection-site default on the next line, the route default is non-empty
            // text, the literal "Export Errore". Code that reads defaultAdministrationRoute gets
            // this text until something assigns another value, so editing the literal changes
            // every place the default is used.
            defaultAdministrationRoute = "Export Errore";
            // The injection-site default is an empty string rather than null, so string methods
            // called on it work without a NullReferenceException.
            defaultInjectionSite = "";
            // Maps each decoded key to a pair of decoded strings, read back as Item1 and Item2.
            // The collection initializer inserts entries through Dictionary.Add, so if two key
            // expressions decode to the same text, construction throws ArgumentException and no
            // extractor is produced. Some entries pass the same GetText argument for Item1, for
            // example -1715055053 ^ 1186948035 ^ -545715572 and -449916207 ^ -645818748 ^
            // 1018133289, so different keys can share a first element. Lookups use the default
            // case-sensitive ordinal string comparer, and a missing key makes the indexer throw
            // KeyNotFoundException.
            fieldMappings = new Dictionary<string, Tuple<string, string>>()
            {
                { StringResources.StringDecoder.GetText(2049035959 ^ 2049016037), new Tuple<string, string>(StringResources.StringDecoder.GetText(1384192966 << 4 ^ 672236316), StringResources.StringDecoder.GetText(~-1194919076 ^ 1194937087)) },
                { StringResources.StringDecoder.GetText(389390839 ^ -368896418 ^ -46728715), new Tuple<string, string>(StringResources.StringDecoder.GetText(-1715055053 ^ 1186948035 ^ -545715572), StringResources.StringDecoder.GetText(580331266 << 6 ^ -1513517348)) },
                { StringResources.StringDecoder.GetText(1774406310 ^ 1774388418), new Tuple<string, string>(StringResources.StringDecoder.GetText(~2011954514 ^ -2011939375), StringResources.StringDecoder.GetText(-1896151945 ^ -1896134119)) },
                { StringResources.StringDecoder.GetText(unchecked(733476156 + -811958510) ^ -78497226), new Tuple<string, string>(StringResources.StringDecoder.GetText(1914414010 >> 4 ^ 119637319), StringResources.StringDecoder.GetText(702515460 ^ -48136646 ^ -721503812)) },
                { StringResources.StringDecoder.GetText(1238438599 >> 3 ^ 154823892), new Tuple<string, string>(StringResources.StringDecoder.GetText(-2069061909 ^ -2069061225), StringResources.StringDecoder.GetText(unchecked(-2063351997 - 122480649) ^ 2109118892)) },
                { StringResources.StringDecoder.GetText(1103725019 ^ 1103744891), new Tuple<string, string>(StringResources.StringDecoder.GetText(-1603184488 ^ -1603180572), StringResources.StringDecoder.GetText(unchecked(-(-1690996967)) ^ 1691016781)) },
                { StringResources.StringDecoder.GetText(-2008100727 ^ -2008113603), new Tuple<string, string>(StringResources.StringDecoder.GetText(-449916207 ^ -645818748 ^ 1018133289), StringResources.StringDecoder.GetText(-232188783 ^ -1995218635 ^ 2067413786)) },
                { StringResources.StringDecoder.GetText(-1924692078 >> 2 ^ -481186004), new Tuple<string, string>(StringResources.StringDecoder.GetText(580331266 << 6 ^ -1513488388), StringResources.StringDecoder.GetText(-2039775095 ^ -2039755173)) },
                { StringResources.StringDecoder.GetText(583919670 ^ 583902954), new Tuple<string, string>(StringResources.StringDecoder.GetText(-1715055053 ^ 1186948035 ^ -545715572), StringResources.StringDecoder.GetText(unchecked(41300812 - 127308084) ^ -85988098)) },
                { StringResources.StringDecoder.GetText(518443752 >> 6 ^ 8115643), new Tuple<string, string>(StringResources.StringDecoder.GetText(unchecked(1874045711 - 1509116340) ^ 364928551), StringResources.StringDecoder.GetText(-188834014 ^ -188821032)) },
                { StringResources.StringDecoder.GetText(unchecked(16505531 - 1481217963) ^ -1464726508), new Tuple<string, string>(StringResources.StringDecoder.GetText(-903325803 ^ -903341925), StringResources.StringDecoder.GetText(646971472 ^ 646991530)) },
                { StringResources.StringDecoder.GetText(512327493 ^ 464766318 ^ 87749939), new Tuple<string, string>(StringResources.StringDecoder.GetText(-2012770518 ^ -2012758008), StringResources.StringDecoder.GetText(-1548022260 ^ -1548009226)) },
                { StringResources.StringDecoder.GetText(unchecked(41300812 - 127308084) ^ -85988044), new Tuple<string, string>(StringResources.StringDecoder.GetText(583919670 ^ 583902976), StringResources.StringDecoder.GetText(389390839 ^ -368896418 ^ -46728877)) },
                { StringResources.StringDecoder.GetText(-2081370564 ^ -2081390212), new Tuple<string, string>(StringResources.StringDecoder.GetText(~2011954514 ^ -2011935257), StringResources.StringDecoder.GetText(-1559982737 ^ -1559968875)) },
                { StringResources.StringDecoder.GetText(-2008100727 ^ -2008113187), new Tuple<string, string>(StringResources.StringDecoder.GetText(1296118472 << 4 ^ -736926754), StringResources.StringDecoder.GetText(458708231 >> 2 ^ 114662331)) },
                { StringResources.StringDecoder.GetText(unchecked(-(-1841220229)) ^ 1841202669), new Tuple<string, string>(StringResources.StringDecoder.GetText(-2013121487 ^ -2013103293), StringResources.StringDecoder.GetText(1445282058 ^ 1445269488)) },
                { StringResources.StringDecoder.GetText(-268778304 >> 4 ^ -16784592), new Tuple<string, string>(StringResources.StringDecoder.GetText(1615266745 ^ -2012212199 ^ -396928986), StringResources.StringDecoder.GetText(2086403107 << 6 ^ 385828410)) },
                { StringResources.StringDecoder.GetText(unchecked(-1392751251 - 1978854523) ^ 923348834), new Tuple<string, string>(StringResources.StringDecoder.GetText(1774406310 ^ 1774388540), StringResources.StringDecoder.GetText(~-1987624560 ^ 1987637397)) },
                { StringResources.StringDecoder.GetText(unchecked(517556498 - -1233293890) ^ 1750832368), new Tuple<string, string>(StringResources.StringDecoder.GetText(-60836364 ^ -1252009448 ^ 1224745026), StringResources.StringDecoder.GetText(2049035959 ^ 2049015885)) },
                { StringResources.StringDecoder.GetText(824046174 ^ 824032742), new Tuple<string, string>(StringResources.StringDecoder.GetText(646971472 ^ 646991730), StringResources.StringDecoder.GetText(unchecked(1874045711 - 1509116340) ^ 364916641)) },
                { StringResources.StringDecoder.GetText(1026082460 ^ 1026066782), new Tuple<string, string>(StringResources.StringDecoder.GetText(-1450788476 >> 3 ^ -181364674), StringResources.StringDecoder.GetText(~2011954514 ^ -2011935657)) },
                { StringResources.StringDecoder.GetText(unchecked(-(-1690996967)) ^ 1691017003), new Tuple<string, string>(StringResources.StringDecoder.GetText(unchecked(1092594531 + 359812886) ^ 1452389807), StringResources.StringDecoder.GetText(169754595 ^ 169767193)) },
                { StringResources.StringDecoder.GetText(-759667596 ^ -759682156), new Tuple<string, string>(StringResources.StringDecoder.GetText(unchecked(41300812 - 127308084) ^ -85987854), StringResources.StringDecoder.GetText(-1243387684 ^ 1752658274 ^ -577480892)) },
                { StringResources.StringDecoder.GetText(512327493 ^ 464766318 ^ 87750111), new Tuple<string, string>(StringResources.StringDecoder.GetText(646971472 ^ 646991718), StringResources.StringDecoder.GetText(unchecked(388487315 + 1998858126) ^ -1907601701)) },
                { StringResources.StringDecoder.GetText(unchecked(1798684269 - 1290779822) ^ 507924033), new Tuple<string, string>(StringResources.StringDecoder.GetText(702515460 ^ -48136646 ^ -721508554), StringResources.StringDecoder.GetText(-566839692 ^ -566822770)) },
                { StringResources.StringDecoder.GetText(518443752 >> 6 ^ 8112985), new Tuple<string, string>(StringResources.StringDecoder.GetText(-1403674375 ^ -1505463636 ^ 168919625), StringResources.StringDecoder.GetText(1689820287 ^ 1689834117)) },
                { StringResources.StringDecoder.GetText(~-963248371 ^ 963268820), new Tuple<string, string>(StringResources.StringDecoder.GetText(580331266 << 6 ^ -1513516880), StringResources.StringDecoder.GetText(514153870 >> 5 ^ 16081942)) },
                { StringResources.StringDecoder.GetText(1296118472 << 4 ^ -736920390), new Tuple<string, string>(StringResources.StringDecoder.GetText(1103725019 ^ 1103745439), StringResources.StringDecoder.GetText(-713839751 ^ -713824893)) },
                { StringResources.StringDecoder.GetText(-440946334 ^ -440934100), new Tuple<string, string>(StringResources.StringDecoder.GetText(unchecked(185069933 + -641386814) ^ -456300687), StringResources.StringDecoder.GetText(unchecked(1359944587 - 1537204376) ^ -177245175)) },
                { StringResources.StringDecoder.GetText(-232188783 ^ -1995218635 ^ 2067408380), new Tuple<string, string>(StringResources.StringDecoder.GetText(389390839 ^ -368896418 ^ -46728989), StringResources.StringDecoder.GetText(-1603184488 ^ -1603201438)) },
                { StringResources.StringDecoder.GetText(unchecked(-2063351997 - 122480649) ^ 2109114200), new Tuple<string, string>(StringResources.StringDecoder.GetText(unchecked(-1987798044 + 1576459346) ^ -411359142), StringResources.StringDecoder.GetText(720798922 ^ 720816688)) },
                { StringResources.StringDecoder.GetText(458708231 >> 2 ^ 114656567), new Tuple<string, string>(StringResources.StringDecoder.GetText(2002574487 ^ 2002553879), StringResources.StringDecoder.GetText(unchecked(511588910 + 1860197735) ^ -1923163793)) },
                { StringResources.StringDecoder.GetText(2094370642 ^ 2094391256), new Tuple<string, string>(StringResources.StringDecoder.GetText(-449916207 ^ -645818748 ^ 1018133289), StringResources.StringDecoder.GetText(799525459 ^ 799513287)) }
            };
        }

        /// <summary>
        /// The runtime runs this once per application domain, before the first instance is created
        /// or any static member is used, so PrimaryCodeMap, SecondaryCodeMap and SiteLookup are
        /// filled before any extractor reads them. If GetText throws here, the runtime wraps the
        /// error in a TypeInitializationException, and every later use of the type fails the same
        /// way without retrying.
        /// </summary>
        static ImmunizationExtractor()
        {
            // Maps one decoded string to another. The map is built once and shared by every
            // instance, so a change made to it through one extractor is seen by all of them. As
            // with the instance mappings, two keys that decode to the same text would make Add
            // throw, which here would fail the whole type initialisation.
            PrimaryCodeMap = new Dictionary<string, string>()
            {
                { StringResources.StringDecoder.GetText(-440946334 ^ -440958672), StringResources.StringDecoder.GetText(unchecked(-1392751251 - 1978854523) ^ 923349100) },
                { StringResources.StringDecoder.GetText(-1863454079 ^ -2138911307 ^ 275713862), StringResources.StringDecoder.GetText(unchecked(-1392751251 - 1978854523) ^ 923349082) },
                { StringResources.StringDecoder.GetText(-447974863 << 3 ^ 711172586), StringResources.StringDecoder.GetText(916371590 ^ 916383796) },
                { StringResources.StringDecoder.GetText(-1161352424 ^ 1644495979 ^ -658366679), StringResources.StringDecoder.GetText(unchecked(41300812 - 127308084) ^ -85986652) },
                { StringResources.StringDecoder.GetText(-2012770518 ^ -2012758192), StringResources.StringDecoder.GetText(583919670 ^ 583907568) },
                { StringResources.StringDecoder.GetText(-1108573971 >> 5 ^ -34646931), StringResources.StringDecoder.GetText(454451013 ^ 454430613) },
                { StringResources.StringDecoder.GetText(550250446 ^ 550242414), StringResources.StringDecoder.GetText(454451013 ^ 454455525) }
            };
            // A second code table with the same shape as PrimaryCodeMap but built separately.
            // Because the two are distinct dictionaries, the same key may appear in both with
            // different values, and neither table's contents affect the other.
            SecondaryCodeMap = new Dictionary<string, string>()
            {
                { StringResources.StringDecoder.GetText(unchecked(1783716308 + -1806736634) ^ -23030868), StringResources.StringDecoder.GetText(-414577081 >> 2 ^ -103633689) },
                { StringResources.StringDecoder.GetText(unchecked(-1392751251 - 1978854523) ^ 923357084), StringResources.StringDecoder.GetText(-1715055053 ^ 1186948035 ^ -545711458) },
                { StringResources.StringDecoder.GetText(-447974863 << 3 ^ 711179790), StringResources.StringDecoder.GetText(-440946334 ^ -440933960) },
                { StringResources.StringDecoder.GetText(586020034 ^ 586013628), StringResources.StringDecoder.GetText(1104297842 ^ 1104310160) },
                { StringResources.StringDecoder.GetText(1317445789 ^ 1317441341), StringResources.StringDecoder.GetText(-60836364 ^ -1252009448 ^ 1224752902) }
            };
            // The third static table, for site values, filled after the two code maps in the same
            // constructor. Its keys and values are independent of theirs, and like them it is
            // shared by every instance and fixed once the type is initialised.
            SiteLookup = new Dictionary<string, string>()
            {
                { StringResources.StringDecoder.GetText(-1603184488 ^ -1603180232), StringResources.StringDecoder.GetText(unchecked(-212670490 + 390110933) ^ 177452777) },
                { StringResources.StringDecoder.GetText(unchecked(-(135048538)) ^ -135044342), StringResources.StringDecoder.GetText(1689820287 ^ 1689824269) },
                { StringResources.StringDecoder.GetText(unchecked(16505531 - 1481217963) ^ -1464700250), StringResources.StringDecoder.GetText(2002574487 ^ 2002578677) },
                { StringResources.StringDecoder.GetText(-225839388 ^ -225851612), StringResources.StringDecoder.GetText(469491260 ^ -2130280225 ^ -1694667079) },
                { StringResources.StringDecoder.GetText(1774406310 ^ 1774418794), StringResources.StringDecoder.GetText(unchecked(517556498 - -1233293890) ^ 1750854446) },
                { StringResources.StringDecoder.GetText(-414577081 >> 2 ^ -103632313), StringResources.StringDecoder.GetText(1211925939 ^ 1211938265) },
                { StringResources.StringDecoder.GetText(-1715055053 ^ 1186948035 ^ -545711536), StringResources.StringDecoder.GetText(-1450788476 >> 3 ^ -181340016) }
            };
        }
    }
}
