/*
 * Plain data holders for an effect request and the viewers behind it, with no logic of their own.
 */
namespace PriroTia
{
    public class CCViewer
    {
        public string Profile { get; set; }

        public string OriginId { get; set; }

        public string ccUID { get; set; }

        public string Name { get; set; }
    }

    public class CCEffect
    {
        public string Code { get; set; }

        public List<string> Parameters { get; set; }

        public string Viewer { get; set; }

        public List<CCViewer> Viewers { get; set; }

        public int Id { get; set; }

        public int Type { get; set; }

    }
}
