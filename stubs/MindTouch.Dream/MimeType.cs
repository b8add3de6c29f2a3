// Stands in for the MindTouch Dream library's content types: only XML is read here.
namespace MindTouch.Dream
{
    public class MimeType
    {
        public static readonly MimeType XML = new MimeType("application/xml");

        private readonly string text;

        private MimeType(string text)
        {
            this.text = text;
        }

        public override string ToString()
        {
            return text;
        }
    }
}
