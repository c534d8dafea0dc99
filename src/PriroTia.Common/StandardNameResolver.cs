using Newtonsoft.Json.Serialization;

namespace PriroTia.Common
{
    /// <summary>
    /// camelCase member names; dictionary keys are written as they are.
    /// </summary>
    public class StandardNameResolver : DefaultContractResolver
    {
        public StandardNameResolver()
        {
            NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false, OverrideSpecifiedNames = false };
        }
    }
}
