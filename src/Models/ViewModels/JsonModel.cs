/*
 * Reply to AJAX form posts: a validity flag, re-rendered HTML and a toast message.
 */
namespace MBFHI.Models.ViewModels
{
    public class JsonModel
    {
        public bool IsValid { get; set; }
        public string Html { get; set; }
        public string Toast { get; set; }
    }
}
