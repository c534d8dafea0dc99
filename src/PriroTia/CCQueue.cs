/*
 * Code and id of an effect the connector retries later.
 */
namespace PriroTia
{
    public class CCQueue
    {
        public string code { get; set; }
        public int id { get; set; }

        public CCQueue(string _code, int _id)
        {
            code = _code;
            id = _id;
        }
    }
}
