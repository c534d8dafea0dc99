using System.Threading.Tasks;

namespace PriroTia.Common
{
    /// <summary>
    /// Shows dialogs to the user on a pack's behalf.
    /// </summary>
    public interface IGUIProvider
    {
        Task<DialogResponse> ShowDialog(DialogRequest request);

        void ShowErrorBox(string title, string content);
    }

    public class DialogRequest
    {
        public string Title { get; set; }
        public string Message { get; set; }
        public string[] Buttons { get; set; }
    }

    public class DialogResponse
    {
        /// <summary>The index of the chosen button; -1 if the dialog was closed.</summary>
        public int Button { get; set; } = -1;
    }
}
