/*
 * Holds include entries plus warning names to ignore or to raise as errors.
 */
namespace PriroTia.Games.Packs.BuildTool
{
    class CCPragma
    {
        public string[] include;
        public CCPragmaWarnings warnings;

        public struct CCPragmaWarnings
        {
            public string[] ignore;
            public string[] asError;
        }
    }
}
